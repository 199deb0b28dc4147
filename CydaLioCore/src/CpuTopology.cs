/*
 * Asks Windows for processor relationship records twice. The first call passes no buffer and only
 * learns the size. The second fills unmanaged memory of that size. The code then walks the
 * variable-length records, counting cores and adding up level 2 and level 3 cache sizes.
 */
using System.Runtime.InteropServices;

namespace CydaLio.Core;

public static class CpuTopology
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetLogicalProcessorInformationEx(int relationship, IntPtr buffer, ref uint length);

    // Đếm core vật lý (không phải số luồng ảo).
    // Trả về (core vật lý, tổng dung lượng L2, tổng dung lượng L3).
    public static (int Cores, long L2Kb, long L3Kb) Read()
    {
        uint len = 0;
        // This size-only call is expected to fail; only the length it writes back matters, and
        // zero ends the read.
        GetLogicalProcessorInformationEx(65535, IntPtr.Zero, ref len);
        if (len == 0)
            return (0, 0, 0);
        IntPtr buf = Marshal.AllocHGlobal((int)len);
        try
        {
            if (!GetLogicalProcessorInformationEx(65535, buf, ref len))
                return (0, 0, 0);
            int cores = 0;
            long l2 = 0, l3 = 0;
            int p = 0;
            while (p < (long)len)
            {
                int rel = Marshal.ReadInt32(buf, p);
                int sz = Marshal.ReadInt32(buf, p + 4);
                // Each record's own size moves the cursor to the next one, so a zero or negative
                // size would loop forever.
                if (sz <= 0)
                    break;
                if (rel == 0)
                    cores++;
                else if (rel == 2)
                {
                    byte cacheLevel = Marshal.ReadByte(buf, p + 8);
                    long cacheSize = (uint)Marshal.ReadInt32(buf, p + 12);
                    if (cacheLevel == 2)
                        l2 += cacheSize;
                    else if (cacheLevel == 3)
                        l3 += cacheSize;
                }
                p += sz;
            }
            return (cores, l2, l3);
        }
        finally { Marshal.FreeHGlobal(buf); }
    }
}
