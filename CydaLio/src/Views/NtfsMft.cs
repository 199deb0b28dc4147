/*
 * Reads an NTFS volume's Master File Table through a raw volume handle and fills parallel arrays
 * with each in-use record's name, parent record, directory flag and data size. Read gets the
 * volume geometry, loads record 0 to decode the MFT's own run list, then streams the table in 1
 * MiB chunks and passes each record to ParseRecord. ParseRecord applies the sector fixups, then
 * walks the attributes. Extension records only add sizes to ExtData, which Read merges into the
 * base records after every chunk is parsed. Failure returns null with err set; cancellation
 * returns null with err still null.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace CydaLio.Views;

// Đọc MFT của ổ NTFS để tra size gần như tức thì (giống công cụ phân tích ổ).
public class MftEntries
{
    public int Count;
    /// <summary>
    /// Arrays are indexed by MFT record number; Parent holds the parent's record number, or -1 when
    /// no resident $FILE_NAME was found.
    /// </summary>
    public int[] Parent;
    public bool[] Used, IsDir;
    public string[] Name;
    public long[] Size;
    /// <summary>
    /// Maps a base record number to the real data size found in one of its extension records.
    /// </summary>
    public Dictionary<int, long> ExtData = new();
}

public static class NtfsMft
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr sec,
        uint disp, uint flags, IntPtr tmpl);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle h, uint code, IntPtr inBuf, uint inSize,
        byte[] outBuf, uint outSize, out uint returned, IntPtr ov);

    private const uint GENERIC_READ = 0x80000000, FILE_SHARE_READ = 1, FILE_SHARE_WRITE = 2,
        OPEN_EXISTING = 3, FSCTL_GET_NTFS_VOLUME_DATA = 0x00090064;
    /// <summary>
    /// ChunkBytes is the size of each read from the MFT, 1 MiB; Sector is the alignment used for
    /// read lengths and fixup positions.
    /// </summary>
    private const int Sector = 512, ChunkBytes = 1 << 20;
    private const uint RootRecord = 5;

    /// <summary>Đọc bảng MFT. Trả về null nếu không mở được/không phải NTFS/lỗi.</summary>
    public static MftEntries Read(char letter, Func<bool> cancelled, Action<int> progress, out string err)
    {
        err = null;
        // Needs administrator rights; the share flags let the volume stay in use while it is read.
        using var h = CreateFile(@"\\.\" + letter + ":", GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE,
            IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
        if (h == null || h.IsInvalid) { err = "không mở được ổ (cần quyền Administrator)"; return null; }
        var vd = new byte[96];
        // The structure read here is NTFS_VOLUME_DATA_BUFFER, so this call fails on volumes that
        // are not NTFS.
        if (!DeviceIoControl(h, FSCTL_GET_NTFS_VOLUME_DATA, IntPtr.Zero, 0, vd, (uint)vd.Length, out _, IntPtr.Zero))
        { err = "ổ không phải NTFS"; return null; }
        // Offset 44 of the volume data buffer holds bytes per cluster, so bytesPerCluster scales
        // cluster numbers to byte positions below.
        int bytesPerCluster = BitConverter.ToInt32(vd, 44), recBytes = BitConverter.ToInt32(vd, 48),
            clusPerRec = BitConverter.ToInt32(vd, 52);
        // Offset 64 of the buffer is the first cluster of the MFT.
        long mftLcn = BitConverter.ToInt64(vd, 64);
        if (bytesPerCluster <= 0) { err = "thông tin ổ không hợp lệ"; return null; }
        // A negative clusters-per-record value means a size of 2 to that magnitude, so -10 gives 1
        // << 10 = 1024 bytes.
        if (recBytes <= 0) recBytes = clusPerRec > 0 ? clusPerRec * bytesPerCluster : 1 << -clusPerRec;
        // Kích thước bản ghi phải là luỹ thừa 2, từ 512B đến 64KB.
        if (recBytes < Sector || recBytes > 65536 || (recBytes & (recBytes - 1)) != 0)
        { err = "kích thước bản ghi MFT không hợp lệ"; return null; }

        // A buffer size of 1 turns off FileStream buffering, so every Read goes straight to the
        // volume.
        using var fs = new FileStream(h, FileAccess.Read, 1, false);
        // Đọc bản ghi $MFT (chỉ số 0) để có danh sách đoạn dữ liệu.
        var rec0 = new byte[recBytes];
        ReadAt(fs, mftLcn * bytesPerCluster, rec0, recBytes);
        if (!ApplyFixups(rec0) || !IsRecord(rec0)) { err = "không đọc được bản ghi $MFT"; return null; }
        int dataBase = FindUnnamedData(rec0, out long mftSize);
        if (dataBase < 0 || rec0[dataBase + 8] == 0) { err = "$MFT không có danh sách đoạn"; return null; }
        // Mapping pairs start at the offset stored at attribute byte 32 and end at the attribute
        // length stored at byte 4.
        var runs = DecodeRuns(rec0, dataBase + U16(rec0, dataBase + 32),
            dataBase + (int)U32(rec0, dataBase + 4));
        // For example, 262,144,000 bytes with 1024-byte records gives 256,000 records.
        long count = mftSize / recBytes;
        if (count <= 0 || count > 40_000_000) { err = "bảng MFT có kích thước bất thường"; return null; }

        var e = new MftEntries
        {
            Count = (int)count, Parent = new int[count], Used = new bool[count],
            IsDir = new bool[count], Name = new string[count], Size = new long[count]
        };
        // The extra sector gives room for rounding the read length up to a whole sector.
        var buf = new byte[ChunkBytes + Sector];
        var scratch = new byte[recBytes];
        long doneBytes = 0;
        foreach (var run in runs)
        {
            long lcn = run[0], len = run[1] * bytesPerCluster;
            // A sparse run is not read, but doneBytes still advances so later record numbers stay
            // aligned.
            if (lcn < 0) { doneBytes += len; continue; }
            long pos = lcn * bytesPerCluster;
            // Allocated clusters can go past the real size, so reading stops at mftSize.
            long left = Math.Min(len, mftSize - doneBytes);
            while (left > 0)
            {
                if (cancelled()) return null;
                int want = (int)Math.Min(ChunkBytes, left);
                // For example, want = 1000 is rounded up to toRead = 1024.
                int toRead = ((want + Sector - 1) / Sector) * Sector; // lượng đọc cần đủ sector đĩa
                ReadAt(fs, pos, buf, toRead);
                int n = want / recBytes;
                for (int k = 0; k < n; k++)
                {
                    // Record number comes from the byte offset in the MFT stream: doneBytes
                    // 1,048,576 with recBytes 1024 and k = 3 gives 1027.
                    long recNo = (doneBytes + (long)k * recBytes) / recBytes;
                    Buffer.BlockCopy(buf, k * recBytes, scratch, 0, recBytes);
                    // A record that throws is skipped, so one bad record does not stop the scan.
                    try { ParseRecord(scratch, (int)recNo, e); } catch { }
                }
                pos += want; doneBytes += want; left -= want;
                // Fires when a multiple of 50,000 records was crossed in this chunk: after 50,176
                // records with n = 1024, 176 < 1024, so it reports.
                if (progress != null && doneBytes / recBytes % 50_000 < n)
                    progress((int)(doneBytes / recBytes));
            }
        }
        // Gộp size luồng dữ liệu viết rời vào đúng tệp chính.
        foreach (var kv in e.ExtData)
            if (e.Used[kv.Key] && !e.IsDir[kv.Key] && e.Size[kv.Key] == 0) e.Size[kv.Key] = kv.Value;
        return e;
    }

    /// <summary>
    /// Seeks, then loops because Read can return fewer bytes than asked; a zero-byte read throws,
    /// and that exception leaves Read unhandled.
    /// </summary>
    private static void ReadAt(FileStream fs, long pos, byte[] buf, int count)
    {
        fs.Seek(pos, SeekOrigin.Begin);
        int got = 0;
        while (got < count)
        {
            int n = fs.Read(buf, got, count - got);
            if (n <= 0) throw new IOException("đọc ổ lỗi tại vị trí " + pos);
            got += n;
        }
    }

    private static bool IsRecord(byte[] r) => r[0] == 'F' && r[1] == 'I' && r[2] == 'L' && r[3] == 'E';

    // Khôi phục các "fixup" ở cuối mỗi sector; trả false nếu không hợp lệ.
    private static bool ApplyFixups(byte[] r)
    {
        if (!IsRecord(r)) return false;
        // Bytes 4 and 6 give the update sequence array's offset and entry count; the first entry
        // is the check value and each later entry is the original last two bytes of one sector.
        int usa = U16(r, 4), usn = U16(r, 6);
        if (usn < 2 || usa + usn * 2 > r.Length) return false;
        byte c0 = r[usa], c1 = r[usa + 1];
        for (int s = 1; s < usn; s++)
        {
            int sectorEnd = s * Sector - 2;
            // For a 1024-byte record with usn 3, sectors 1 and 2 end at bytes 510 and 1022.
            if (sectorEnd + 1 >= r.Length) break;
            if (r[sectorEnd] != c0 || r[sectorEnd + 1] != c1) return false; // chưa nguyên tử: bỏ qua bản này
            r[sectorEnd] = r[usa + 2 * s];
            r[sectorEnd + 1] = r[usa + 2 * s + 1];
        }
        return true;
    }

    private static void ParseRecord(byte[] r, int recNo, MftEntries e)
    {
        if (recNo < 0 || recNo >= e.Count) return;
        if (!ApplyFixups(r)) return;
        int flags = U16(r, 22);
        if ((flags & 0x1) == 0) return; // đã xoá
        // The low 48 bits of a file reference are the record number; the high 16 are the sequence
        // number.
        long baseRef = I64(r, 32) & 0xFFFFFFFFFFFFL;
        if (baseRef != 0) // bản ghi mở rộng: chứa thuộc tính bổ sung (vd nhiều đoạn $DATA)
        {
            int off2 = U16(r, 20);
            while (off2 + 8 <= r.Length)
            {
                uint ty = U32(r, off2); if (ty == 0xFFFFFFFF) break;
                int l2 = (int)U32(r, off2 + 4); if (l2 <= 0 || off2 + l2 > r.Length) break;
                // Only the first segment of unnamed non-resident $DATA is used, meaning starting
                // VCN (byte 16) is 0; its real size sits at byte 48.
                if (ty == 0x80 && r[off2 + 9] == 0 && r[off2 + 8] != 0 && I64(r, off2 + 16) == 0
                    && baseRef < e.Count)
                {
                    long rs = I64(r, off2 + 48);
                    // The lock serialises writes to the shared dictionary.
                    lock (e.ExtData) e.ExtData[(int)baseRef] = rs;
                }
                off2 += l2;
            }
            return;
        }

        bool isDir = (flags & 0x2) != 0;
        long dataSize = -1; int parent = -1;
        // Lower scores win, and 99 is beaten by any namespace, so the first $FILE_NAME is always
        // taken until a better one appears.
        int bestFn = 99;
        string fileName = null;

        int off = U16(r, 20);
        while (off + 8 <= r.Length)
        {
            uint type = U32(r, off);
            if (type == 0xFFFFFFFF) break;
            int alen = (int)U32(r, off + 4);
            if (alen <= 0 || off + alen > r.Length) break;
            bool nonRes = r[off + 8] != 0;
            int nameLen = r[off + 9];

            if (type == 0x30 && !nonRes) // $FILE_NAME thường trú
            {
                int vo = off + U16(r, off + 20);
                // Name length in UTF-16 characters is at byte 64 of the value, the namespace at
                // 65, and the name starts at 66.
                int fnLen = r[vo + 64], fnNs = r[vo + 65];
                int score = fnNs == 1 || fnNs == 3 ? 0 : (fnNs == 0 ? 1 : 2); // Win32 / Win32&DOS > POSIX > DOS
                if (score < bestFn && vo + 66 + fnLen * 2 <= r.Length)
                {
                    bestFn = score;
                    parent = (int)(I64(r, vo) & 0xFFFFFFFFFFFFL);
                    fileName = Encoding.Unicode.GetString(r, vo + 66, fnLen * 2);
                }
            }
            else if (type == 0x80 && nameLen == 0) // $DATA không tên
            {
                // Non-resident data keeps its real size at byte 48; resident data keeps its value
                // length at byte 16.
                dataSize = nonRes ? I64(r, off + 48) : U32(r, off + 16);
            }
            off += alen;
        }

        e.Used[recNo] = true;
        e.IsDir[recNo] = isDir;
        e.Parent[recNo] = parent;
        e.Name[recNo] = fileName ?? ("#" + recNo);
        // Directories and files without unnamed $DATA get size 0, which lets the ExtData merge
        // fill them later.
        e.Size[recNo] = isDir || dataSize < 0 ? 0 : dataSize;
    }

    // Vị trí thuộc tính $DATA không tên trong bản ghi $MFT
    private static int FindUnnamedData(byte[] r, out long realSize)
    {
        // Only the first unnamed $DATA is returned; realSize is set only when it is non-resident.
        realSize = 0;
        int off = U16(r, 20);
        while (off + 8 <= r.Length)
        {
            uint type = U32(r, off);
            if (type == 0xFFFFFFFF) break;
            int alen = (int)U32(r, off + 4);
            if (alen <= 0 || off + alen > r.Length) break;
            if (type == 0x80 && r[off + 9] == 0)
            {
                if (r[off + 8] != 0) realSize = I64(r, off + 48);
                return off;
            }
            off += alen;
        }
        return -1;
    }

    // Giải mã danh sách đoạn NTFS thành {[lcn, số-cụm]}; lcn=-1 là đoạn thưa.
    private static List<long[]> DecodeRuns(byte[] b, int p, int end)
    {
        var list = new List<long[]>();
        long lcn = 0;
        while (p < end && p < b.Length && b[p] != 0)
        {
            // The low nibble is the byte width of the run length and the high nibble the width of
            // the signed cluster offset; for example, 0x21 means a one-byte length and a two-byte
            // offset.
            byte head = b[p]; int lenSize = head & 0x0F, offSize = head >> 4; p++;
            if (p + lenSize + offSize > b.Length) break;
            long len = 0;
            for (int i = 0; i < lenSize; i++) len |= (long)b[p + i] << (8 * i);
            p += lenSize;
            bool sparse = offSize == 0;
            if (!sparse)
            {
                long o = 0;
                for (int i = 0; i < offSize; i++) o |= (long)b[p + i] << (8 * i);
                // Sign-extends the offset: a single byte 0xF0 gives 240 - 256 = -16 clusters
                // relative to the previous run.
                if ((b[p + offSize - 1] & 0x80) != 0) o -= (long)1 << (8 * offSize);
                lcn += o;
                p += offSize;
            }
            // Each LCN is cumulative, so every offset is added to the previous run's start.
            list.Add(new[] { sparse ? -1L : lcn, len });
        }
        return list;
    }

    /// <summary>
    /// Reads little-endian by hand; U32 and I64 rely on BitConverter, which follows the machine's
    /// byte order.
    /// </summary>
    private static int U16(byte[] b, int p) => b[p] | (b[p + 1] << 8);
    private static uint U32(byte[] b, int p) => BitConverter.ToUInt32(b, p);
    private static long I64(byte[] b, int p) => BitConverter.ToInt64(b, p);
}
