using System.IO.Compression;
using System.Reflection;
using System.Text;
using CydaLio.Core;
using CydaLio.Views;
using Xunit;

namespace CydaLio.Tests;

public class MacroCleanTests
{
    /// <summary>
    /// Only the entry names matter here: an empty xl/vbaProject.bin entry is enough to count as a
    /// macro.
    /// </summary>
    private static string MacroBook(string dir, string name)
    {
        string path = Path.Combine(dir, name);
        using var z = ZipFile.Open(path, ZipArchiveMode.Create);
        z.CreateEntry("xl/workbook.xml");
        z.CreateEntry("xl/vbaProject.bin");
        return path;
    }

    [Fact]
    public void Scan_FindsVbaProjectInXlsm_AndReportsCorruptFile()
    {
        string dir = Directory.CreateTempSubdirectory("cydalio-macro").FullName;
        try
        {
            string withMacro = MacroBook(dir, "a.xlsm"), plain = Path.Combine(dir, "b.xlsm"), broken = Path.Combine(dir, "c.xlsm");
            using (var z = ZipFile.Open(plain, ZipArchiveMode.Create)) z.CreateEntry("xl/workbook.xml");
            // Five bytes are not a zip. Scan must report that in Error with HasMacro false rather
            // than throw.
            File.WriteAllBytes(broken, [1, 2, 3, 4, 5]);

            Assert.Equal(new MacroFileInfo(withMacro, true), MacroCleaner.Scan(withMacro));
            Assert.Equal(new MacroFileInfo(plain, false), MacroCleaner.Scan(plain));
            var bad = MacroCleaner.Scan(broken);
            Assert.False(bad.HasMacro);
            Assert.False(string.IsNullOrEmpty(bad.Error));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void Clean_Overwrite_MakesVerifiedBackupFirst_AndKeepsTheOriginal()
    {
        string dir = Directory.CreateTempSubdirectory("cydalio-clean").FullName;
        try
        {
            string src = MacroBook(dir, "Book.xlsm");
            byte[] before = File.ReadAllBytes(src);

            // The backup is written before Excel is needed. This book has no [Content_Types].xml, so
            // Excel, where installed, can't open it either: the original stays as it was.
            var r = MacroCleaner.Clean(src, overwrite: true, makeBackup: true, new JunkOptions(false, false), removeMacro: true);

            Assert.NotNull(r.Backup);
            // The backup is a zip named after the full original name plus ".backup-", holding the
            // original under its own file name, byte for byte.
            Assert.StartsWith(Path.Combine(dir, "Book.xlsm.backup-"), r.Backup);
            using (var zip = ZipFile.OpenRead(r.Backup!))
            using (var s = zip.GetEntry("Book.xlsm")!.Open())
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                Assert.Equal(before, ms.ToArray());
            }
            Assert.Equal(before, File.ReadAllBytes(src));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void Clean_Overwrite_RefusesWhenTheNewNameAlreadyExists_WithoutBackupOrChange()
    {
        string dir = Directory.CreateTempSubdirectory("cydalio-clean").FullName;
        try
        {
            string src = MacroBook(dir, "Book.xlsm");
            string other = Path.Combine(dir, "Book.xlsx");
            File.WriteAllText(other, "unrelated");

            var r = MacroCleaner.Clean(src, overwrite: true, makeBackup: true, new JunkOptions(false, false), removeMacro: true);

            Assert.False(r.Ok);
            Assert.Null(r.Output);
            Assert.Null(r.Backup);
            Assert.Contains("Book.xlsx", r.Error);
            Assert.Equal("unrelated", File.ReadAllText(other));
            Assert.Equal(2, Directory.GetFiles(dir).Length);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void Clean_NewFile_PicksNumberedNameWhenCleanCopyExists()
    {
        string dir = Directory.CreateTempSubdirectory("cydalio-clean").FullName;
        try
        {
            string src = MacroBook(dir, "Book.xlsm");
            File.WriteAllText(Path.Combine(dir, "Book_clean.xlsx"), "old");

            var r = MacroCleaner.Clean(src, overwrite: false, makeBackup: true, new JunkOptions(false, false), removeMacro: true);

            // Book_clean.xlsx is taken, so the next free name gets " (2)" and the old copy is left
            // alone.
            Assert.Equal(Path.Combine(dir, "Book_clean (2).xlsx"), r.Output);
            // Only the overwrite mode makes a backup.
            Assert.Null(r.Backup);
            Assert.Equal("old", File.ReadAllText(Path.Combine(dir, "Book_clean.xlsx")));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void BrokenNames_AreRefErrorsAndOtherWorkbooks_NotTableColumns()
    {
        static bool Broken(string refersTo)
        {
            // IsBrokenName takes a dynamic argument, so an ExpandoObject carrying RefersTo is
            // enough to call it.
            dynamic name = new System.Dynamic.ExpandoObject();
            name.RefersTo = refersTo;
            return MacroCleaner.IsBrokenName(name);
        }

        // #REF! and a bracketed reference to another workbook count as broken. A structured table
        // reference also uses brackets but must not.
        Assert.True(Broken("=Sheet1!#REF!"));
        Assert.True(Broken("='C:\\Data\\[Book2.xlsx]Sheet 1'!$A$1"));
        Assert.False(Broken("=Table1[[#This Row],[Price]]"));
    }
}

public class NtfsMftTests
{
    /// <summary>
    /// These private methods are found by name. After a rename GetMethod returns null and the tests
    /// fail with a NullReferenceException on Invoke.
    /// </summary>
    private static readonly MethodInfo ParseRecord =
        typeof(NtfsMft).GetMethod("ParseRecord", BindingFlags.NonPublic | BindingFlags.Static)!;
    private static readonly MethodInfo DecodeRuns =
        typeof(NtfsMft).GetMethod("DecodeRuns", BindingFlags.NonPublic | BindingFlags.Static)!;

    /// <summary>
    /// The $DATA attribute starts at 552, and its run list at offset 64 is written at 552 + 32
    /// below.
    /// </summary>
    private const int RunList = 552 + 64;

    /// <summary>
    /// A 1024-byte in-use file record: a Win32 $FILE_NAME whose name crosses the end of sector 1
    /// (so one name character lives in the update sequence array), then a non-resident unnamed
    /// $DATA with a real size of 123456789 and three runs (normal, sparse, negative offset).
    /// </summary>
    private static (byte[] Record, string Name) Record()
    {
        var r = new byte[1024];
        Encoding.ASCII.GetBytes("FILE").CopyTo(r, 0);
        BitConverter.GetBytes((ushort)48).CopyTo(r, 4);    // update sequence array offset
        BitConverter.GetBytes((ushort)3).CopyTo(r, 6);     // check value + 2 sectors
        BitConverter.GetBytes((ushort)56).CopyTo(r, 20);   // first attribute
        BitConverter.GetBytes((ushort)1).CopyTo(r, 22);    // in use, not a directory

        // The name starts at 80 + 66 = 146, so character 182 sits at 146 + 2 * 182 = 510, the last
        // two bytes of sector 1. That is exactly where the fixup stores 'Z'.
        string name = new string('a', 182) + "Z" + new string('b', 17);
        // $FILE_NAME, resident, value at +24
        BitConverter.GetBytes(0x30u).CopyTo(r, 56);
        // The attribute length ends $FILE_NAME at 56 + 496 = 552, where $DATA begins.
        BitConverter.GetBytes(496u).CopyTo(r, 60);
        BitConverter.GetBytes((ushort)24).CopyTo(r, 76);
        BitConverter.GetBytes(5L | (3L << 48)).CopyTo(r, 80); // parent: root record, sequence 3
        r[80 + 64] = (byte)name.Length;
        r[80 + 65] = 1;                                        // Win32 namespace
        Encoding.Unicode.GetBytes(name).CopyTo(r, 80 + 66);
        // $DATA, non-resident, unnamed
        BitConverter.GetBytes(0x80u).CopyTo(r, 552);
        BitConverter.GetBytes(80u).CopyTo(r, 556);
        // Non-resident flag.
        r[560] = 1;
        BitConverter.GetBytes((ushort)64).CopyTo(r, 552 + 32);
        // The real data size, which the test expects as the file size.
        BitConverter.GetBytes(123456789L).CopyTo(r, 552 + 48);
        new byte[] { 0x21, 0x10, 0x00, 0x01, 0x01, 0x04, 0x11, 0x08, 0xF0, 0x00 }.CopyTo(r, RunList);
        // End-of-attributes marker at 552 + 80, right after $DATA.
        BitConverter.GetBytes(0xFFFFFFFFu).CopyTo(r, 632);

        // Fixups: the last two bytes of each sector move to the array, the check value replaces them.
        r[48] = 0xCD; r[49] = 0xAB;
        // Sector ends are 510 and 1022. Their original bytes go to array slots 50–51 and 52–53.
        for (int s = 1; s <= 2; s++)
        {
            int end = s * 512 - 2;
            r[48 + 2 * s] = r[end]; r[49 + 2 * s] = r[end + 1];
            r[end] = 0xCD; r[end + 1] = 0xAB;
        }
        return (r, name);
    }

    private static MftEntries Entries(int n) => new()
    {
        Count = n, Parent = new int[n], Used = new bool[n], IsDir = new bool[n], Name = new string[n], Size = new long[n]
    };

    [Fact]
    public void ParseRecord_AppliesFixups_ReadsNameParentAndRealSize()
    {
        var (r, name) = Record();
        var e = Entries(10);
        ParseRecord.Invoke(null, [r, 7, e]);

        Assert.True(e.Used[7]);
        Assert.False(e.IsDir[7]);
        Assert.Equal(5, e.Parent[7]);
        Assert.Equal(name, e.Name[7]);
        Assert.Equal(123456789L, e.Size[7]);
    }

    [Fact]
    public void ParseRecord_SkipsTornRecord()
    {
        var (r, _) = Record();
        // Byte 1022 held the check value. Zeroing it must make the parser drop the record, so Used
        // stays false.
        r[1022] = 0; // sector 2 no longer ends with the check value
        var e = Entries(10);
        ParseRecord.Invoke(null, [r, 7, e]);
        Assert.False(e.Used[7]);
    }

    [Fact]
    public void DecodeRuns_RelativeOffsets_SparseRun_AndSignExtension()
    {
        var (r, _) = Record();
        // The list is bounded by RunList + 16 = 632, the end of the $DATA attribute.
        var runs = (List<long[]>)DecodeRuns.Invoke(null, [r, RunList, RunList + 16])!;
        // -1 marks the sparse run. The third run lands at 240, below the first, so offsets are
        // signed deltas from the previous real run and a sparse run does not move that base.
        Assert.Equal(new[] { new[] { 256L, 16L }, new[] { -1L, 4L }, new[] { 240L, 8L } }, runs);
    }
}
