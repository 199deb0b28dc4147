using System.Runtime.InteropServices;

namespace CydaLio.Services;

/// <summary>
/// Tải CPU + RAM của giả lập: N luồng chạy 100%, và giữ mức dùng RAM của cả máy ở một % tổng RAM
/// (mỗi giây cấp thêm / trả bớt bộ nhớ theo lượng các ứng dụng khác đang dùng).
/// </summary>
internal sealed class StressLoad
{
    const long Chunk = 64L << 20;          // cấp / trả theo khối 64 MB
    const long MaxStepBytes = 1L << 30;    // mỗi giây cấp thêm tối đa 1 GB

    volatile bool running;
    readonly List<Thread> threads = new();
    readonly List<IntPtr> held = new();
    int cpuThreads, ramPercent;

    public void Start(int cpuThreads, int ramPercent)
    {
        this.cpuThreads = cpuThreads; this.ramPercent = ramPercent;
        running = true;
        for (int i = 0; i < cpuThreads; i++)
        {
            var t = new Thread(Spin) { IsBackground = true, Name = "EpCPU" + i, Priority = ThreadPriority.BelowNormal };
            threads.Add(t); t.Start();
        }
        if (ramPercent > 0)
        {
            var t = new Thread(HoldRam) { IsBackground = true, Name = "EpRAM" };
            threads.Add(t); t.Start();
        }
    }

    public void Stop()
    {
        running = false;
        foreach (var t in threads) t.Join(5000);
        threads.Clear();
    }

    public string Info()
    {
        var parts = new List<string>();
        if (cpuThreads > 0) parts.Add("CPU " + cpuThreads + " luồng 100%");
        if (ramPercent > 0)
        {
            BenchSystem.ReadMemory(out ulong total, out ulong avail, out _);
            long mine;
            lock (held) mine = held.Count * Chunk;
            string used = total > 0 ? ((total - avail) * 100 / total) + "%" : "?";
            parts.Add("RAM " + used + "/" + ramPercent + "% (giữ " + (mine / 1073741824.0).ToString("0.0") + " GB)");
        }
        return "ép " + string.Join(", ", parts);
    }

    void Spin()
    {
        double x = 1.0;
        while (running)
            for (int i = 0; i < 1_000_000; i++) x = x * 1.0000001 + 0.0000001;
        GC.KeepAlive(x);   // giữ phép tính khỏi bị trình biên dịch bỏ đi
    }

    /// <summary>
    /// Số byte cần cấp thêm (dương) hay trả bớt (âm) để máy dùng đúng percent% RAM; 0 khi lệch dưới một khối
    /// hoặc không đọc được RAM. Trả bớt không vượt quá phần đang giữ.
    /// </summary>
    internal static long RamStep(ulong total, ulong avail, int percent, long heldBytes)
    {
        if (total == 0 || avail > total) return 0;
        long diff = (long)(total / 100 * (ulong)percent) - (long)(total - avail);
        if (Math.Abs(diff) < Chunk) return 0;
        return diff > 0 ? Math.Min(diff, MaxStepBytes) : Math.Max(diff, -heldBytes);
    }

    void HoldRam()
    {
        try
        {
            while (running)
            {
                BenchSystem.ReadMemory(out ulong total, out ulong avail, out _);
                long step = RamStep(total, avail, ramPercent, held.Count * Chunk);
                for (; step >= Chunk && running; step -= Chunk)
                {
                    IntPtr p = Marshal.AllocHGlobal((IntPtr)Chunk);
                    lock (held) held.Add(p);
                    Touch(p);
                }
                for (; step <= -Chunk && held.Count > 0; step += Chunk)
                {
                    IntPtr p;
                    lock (held) { p = held[^1]; held.RemoveAt(held.Count - 1); }
                    Marshal.FreeHGlobal(p);
                }
                // Ghi lại từng trang để phần đang giữ luôn nằm trong RAM thật.
                lock (held) foreach (var p in held) Touch(p);
                for (int i = 0; i < 10 && running; i++) Thread.Sleep(100);
            }
        }
        catch (OutOfMemoryException) { }
        finally
        {
            lock (held) { foreach (var p in held) Marshal.FreeHGlobal(p); held.Clear(); }
        }
    }

    static unsafe void Touch(IntPtr p)
    {
        byte* b = (byte*)p;
        for (long i = 0; i < Chunk; i += 4096) b[i] = (byte)i;
    }
}
