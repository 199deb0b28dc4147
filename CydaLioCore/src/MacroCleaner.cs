using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace CydaLio.Core;

/// <summary>
/// Detects macro projects in Excel workbooks and writes cleaned copies through a hidden Excel
/// instance with macros force-disabled.
/// </summary>
public static class MacroCleaner
{
    private static readonly string[] Extensions = [".xls", ".xlsm", ".xlam"];

    public static bool IsSupported(string path) =>
        Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    public static IEnumerable<string> ListFiles(string root, bool recursive)
    {
        // A path to a single file is returned only if its extension is supported. Any other file
        // yields nothing.
        if (File.Exists(root))
        {
            if (IsSupported(root)) yield return root;
            yield break;
        }
        if (!Directory.Exists(root)) yield break;
        var option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        foreach (var file in Directory.EnumerateFiles(root, "*.*", option))
            if (IsSupported(file)) yield return file;
    }

    public static MacroFileInfo Scan(string path)
    {
        try
        {
            return new MacroFileInfo(path,
                Path.GetExtension(path).ToLowerInvariant() switch
                {
                    ".xlsm" or ".xlam" => ZipHasVbaProject(path),
                    ".xls" => OleHasVbaStorage(path),
                    _ => false
                });
        }
        catch (Exception ex) { return new MacroFileInfo(path, false, ex.Message); }
    }

    private static bool ZipHasVbaProject(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        // GetEntry compares names ordinally, so only the exact lower-case part name matches.
        return zip.GetEntry("xl/vbaProject.bin") is not null;
    }

    // OLE compound file: full FAT parsing is overkill. "_VBA_PROJECT" is a directory
    // (storage) name, stored UTF-16LE so it shows up verbatim in the file bytes.
    private static bool OleHasVbaStorage(string path)
    {
        var needle = Encoding.Unicode.GetBytes("_VBA_PROJECT");
        return IndexOf(File.ReadAllBytes(path), needle) >= 0;
    }

    private static int IndexOf(byte[] data, byte[] needle)
    {
        // When data is shorter than the needle, the loop body never runs and -1 is returned.
        for (var i = 0; i <= data.Length - needle.Length; i++)
        {
            var j = 0;
            while (j < needle.Length && data[i + j] == needle[j]) j++;
            if (j == needle.Length) return i;
        }
        return -1;
    }

    // Opens the workbook read-only in a hidden Excel instance with macros disabled
    // and counts broken defined names and VeryHidden worksheets.
    public static JunkReport Inspect(string path)
    {
        var type = Type.GetTypeFromProgID("Excel.Application");
        if (type is null) return new JunkReport(0, 0, "Máy chưa cài Microsoft Excel.");
        dynamic app = Activator.CreateInstance(type)!;
        dynamic? workbook = null;
        try
        {
            app.DisplayAlerts = false;
            app.Visible = false;
            app.AutomationSecurity = 3; // msoAutomationSecurityForceDisable
            // The arguments are UpdateLinks 0 and ReadOnly true, so external links are not
            // refreshed and the source file stays unlocked for writing.
            workbook = app.Workbooks.Open(path, 0, true);

            var names = 0;
            for (var i = 1; i <= (int)workbook.Names.Count; i++)
                if (IsBrokenName(workbook.Names.Item(i))) names++;

            var hidden = 0;
            for (var i = 1; i <= (int)workbook.Worksheets.Count; i++)
                if (IsVeryHidden(workbook.Worksheets.Item(i))) hidden++;

            return new JunkReport(names, hidden);
        }
        catch (Exception ex)
        {
            return new JunkReport(0, 0, ex.Message);
        }
        finally
        {
            // Cleanup errors are swallowed so the report built above is still returned. Quit is
            // always attempted so no hidden Excel process is left running.
            try { workbook?.Close(false); } catch { }
            try { app.Quit(); } catch { }
        }
    }

    internal static bool IsBrokenName(dynamic name)
    {
        try
        {
            string reference = name.RefersTo;
            // A bracketed workbook name followed by a sheet part and '!' means the name points into
            // another workbook; table structured references have no '!' after the bracket. A name
            // whose RefersTo cannot be read counts as not broken.
            return reference.Contains("#REF!") || Regex.IsMatch(reference, @"\[[^\[\]]+\][^\[\]!,()]*!");
        }
        catch
        {
            return false;
        }
    }

    private static bool IsVeryHidden(dynamic sheet)
    {
        // 2 is xlSheetVeryHidden. Sheets whose Visible cannot be read count as visible.
        try { return (int)sheet.Visible == 2; } catch { return false; }
    }

    public static MacroCleanResult Clean(string source, bool overwrite, bool makeBackup, JunkOptions junk, bool removeMacro)
    {
        string? backup = null, destination = null, tempFile = null;
        try
        {
            var folder = Path.GetDirectoryName(source)!;
            var stem = Path.GetFileNameWithoutExtension(source);
            var extension = Path.GetExtension(source);
            // Removing a macro always lands on a fresh .xlsx; otherwise keep the
            // original format.
            var targetExtension = removeMacro ? ".xlsx" : extension;
            destination = overwrite ? Path.Combine(folder, stem + targetExtension) : UniquePath(Path.Combine(folder, stem + "_clean" + targetExtension));
            // With overwrite and a changed extension, an unrelated file with the new name would be
            // clobbered, so the run stops before anything is written.
            if (overwrite && !string.Equals(destination, source, StringComparison.OrdinalIgnoreCase) && File.Exists(destination))
                return new MacroCleanResult(source, null, null, $"Đã có file {Path.GetFileName(destination)} cùng tên, không ghi đè được. File gốc giữ nguyên.");

            // The backup is made before Excel touches anything. If it fails to verify, the
            // exception skips the whole clean.
            if (overwrite && makeBackup) backup = BackupZip(source);

            // The temp file goes in the source folder so the move to the destination is a rename
            // on the same volume. Its extension matches the format passed to SaveAs.
            tempFile = Path.Combine(folder, "~cydaLio_" + Guid.NewGuid().ToString("N") + targetExtension);
            SaveWithExcel(source, tempFile, junk, removeMacro);

            // Last line of defense: never replace the original if the saved
            // file still carries a workbook-level macro project.
            if (removeMacro && ZipHasVbaProject(tempFile))
                return new MacroCleanResult(source, null, backup, "File sau khi lưu vẫn còn macro, giữ nguyên file gốc.");

            // Only this branch may replace the original, when the cleaned copy keeps the source's
            // name and extension. Overwrite is allowed because the backup, if requested, already
            // exists.
            if (overwrite && string.Equals(destination, source, StringComparison.OrdinalIgnoreCase))
                File.Move(tempFile, destination, true);
            else
            {
                // The target name differs from the source here, for example Book.xlsm becoming
                // Book.xlsx. The move does not overwrite, so the source is deleted only after the
                // copy is in place.
                File.Move(tempFile, destination);
                if (overwrite) File.Delete(source);
            }
            // Cleared so the finally block does not delete the file that was just moved into
            // place.
            tempFile = null;
            return new MacroCleanResult(source, destination, backup, null);
        }
        catch (Exception ex)
        {
            return new MacroCleanResult(source, destination, backup, ex.Message);
        }
        finally
        {
            if (tempFile is not null) { try { File.Delete(tempFile); } catch { } }
        }
    }

    // Zipped and size-verified. Kept in the working folder so recovery doesn't
    // depend on %TEMP%.
    private static string BackupZip(string source)
    {
        var backup = UniquePath(Path.Combine(
            Path.GetDirectoryName(source)!,
            Path.GetFileName(source) + ".backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip"));
        using (var zip = ZipFile.Open(backup, ZipArchiveMode.Create))
            zip.CreateEntryFromFile(source, Path.GetFileName(source), CompressionLevel.Optimal);
        using var verify = ZipFile.OpenRead(backup);
        var entry = verify.GetEntry(Path.GetFileName(source))
            ?? throw new IOException("Sao lưu không hoàn tất, không xử lý file.");
        // ZipArchiveEntry.Length is the uncompressed size, so it must equal the source file's byte
        // count.
        if (entry.Length != new FileInfo(source).Length)
            throw new IOException("Sao lưu không khớp kích thước, không xử lý file.");
        return backup;
    }

    // Excel itself does the cleanup and writes the copy. AutomationSecurity=3
    // disables macro/add-in execution while the workbook is open.
    private static void SaveWithExcel(string source, string target, JunkOptions junk, bool removeMacro)
    {
        int format;
        if (removeMacro) format = 51; // xlOpenXMLWorkbook (.xlsx), no macro part
        else format = Path.GetExtension(source).ToLowerInvariant() switch
        {
            ".xlsm" => 52, // xlOpenXMLWorkbookMacroEnabled
            ".xlam" => 55, // xlOpenXMLAddIn
            _ => 56        // xlExcel8 (.xls)
        };
        var excelType = Type.GetTypeFromProgID("Excel.Application")
            ?? throw new InvalidOperationException("Máy chưa cài Microsoft Excel.");
        dynamic app = Activator.CreateInstance(excelType)!;
        dynamic? workbook = null;
        try
        {
            app.DisplayAlerts = false;
            app.Visible = false;
            app.AutomationSecurity = 3; // msoAutomationSecurityForceDisable
            workbook = app.Workbooks.Open(source, 0, true);

            if (junk.BrokenNames)
                // Deleting while iterating downward keeps the remaining indices valid.
                for (var i = (int)workbook.Names.Count; i >= 1; i--)
                    if (IsBrokenName(workbook.Names.Item(i))) workbook.Names.Item(i).Delete();

            // A VeryHidden sheet is made visible and then deleted. The last remaining
            // sheet is never deleted, since Excel refuses to remove it.
            if (junk.HiddenSheets)
                for (var i = (int)workbook.Worksheets.Count; i >= 1; i--)
                {
                    dynamic sheet = workbook.Worksheets.Item(i);
                    // Count is read again on each pass because deletions shrink it. The check
                    // stops the last sheet from being deleted.
                    if (IsVeryHidden(sheet) && (int)workbook.Worksheets.Count > 1)
                    {
                        // 2 is xlSheetVeryHidden, and the sheet is made visible before Delete is
                        // called.
                        sheet.Visible = -1; // xlSheetVisible
                        sheet.Delete();
                    }
                }

            workbook.SaveAs(target, format);
            workbook.Close(false);
            workbook = null;
        }
        finally
        {
            try { if (workbook is not null) workbook.Close(false); } catch { }
            try { app.Quit(); } catch { }
        }
    }

    private static string UniquePath(string path)
    {
        if (!File.Exists(path)) return path;
        var folder = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        // Numbering starts at 2, so Book_clean.xlsx becomes "Book_clean (2).xlsx", then "(3)", and
        // so on.
        for (var i = 2; ; i++)
        {
            var candidate = Path.Combine(folder, $"{stem} ({i}){extension}");
            if (!File.Exists(candidate)) return candidate;
        }
    }
}
