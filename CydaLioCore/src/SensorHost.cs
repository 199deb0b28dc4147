using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

using System.Runtime.InteropServices;

using LibreHardwareMonitor.Hardware;

using System.Threading;
using System.Threading.Tasks;

namespace CydaLio.Core;

/// <summary>
/// Đọc cảm biến (nhiệt CPU, xung GPU…) qua LibreHardwareMonitor.
///
/// LHM phải có quyền Admin/SYSTEM mới đọc được một số cảm biến (nhiệt CPU, cảm
/// biến mainboard). Nên CydaLio không cấp quyền Admin cho chính nó (xem
/// app.manifest): chỉ khi người dùng muốn mới khởi một tiến trình phụ Admin,
/// gọi lại chính file .exe này với cờ --ti-sensor-host, rồi đọc số liệu qua
/// một file tạm.
/// </summary>
public static class SensorHost
{
    /// <summary>
    /// Passed to the helper as its first argument, followed by the parent process id, so RunHost
    /// can exit when the main process is gone.
    /// </summary>
    public const string HostSwitch = "--ti-sensor-host";

    /// <summary>Tên máy ảo / cầu nối mạng ảo - không phải phần cứng thật, lọc bỏ cho gọn.</summary>
    private static readonly string[] VirtualAdapterWords =
    [
        "virtual", "hyper-v", "vmware", "virtualbox", "vethernet", "tap-", "tap ",
        "wintun", "wireguard", "tunnel", "teredo", "isatap", "6to4", "loopback",
        "npcap", "zerotier", "tailscale", "vpn", "wi-fi direct",
        "kernel debug", "wan miniport", "miniport", "bluetooth", "pseudo", "ras async",
    ];

    // File tạm nằm trong LocalAppData; chạy dạng Portable thì đặt cạnh file .exe.
    private static string Dir => !Portable.IsOn
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CydaLio", "sensors")
        : Portable.TempDir("sensors");
    /// <summary>
    /// Written only by the helper and read by the main process; its last write time alone decides
    /// IsRunning.
    /// </summary>
    private static string SnapshotPath => Path.Combine(Dir, "snapshot.json");
    /// <summary>
    /// Only its presence and last write time matter to the helper; the text inside is never parsed.
    /// </summary>
    private static string HeartbeatPath => Path.Combine(Dir, "heartbeat");

    // Dữ liệu quá 4 giây coi như tiến trình phụ đã chết/treo.
    private static readonly TimeSpan Stale = TimeSpan.FromSeconds(4);

    /// <summary>
    /// MinValue makes the timer treat the viewer as idle until Keep or ReadSnapshot stamps a real
    /// time.
    /// </summary>
    private static DateTime _lastAsk = DateTime.MinValue;
    private static readonly TimeSpan Idle = TimeSpan.FromSeconds(10);

    // Nhịp "còn xem" phát mỗi giây lúc đang chọn Admin; ngừng xem quá 10 giây thì
    // nhịp ngừng và tiến trình phụ tự tắt cảm biến. Bộ đếm thời
    // gian này sống trong tiến trình chính - tách hẳn khỏi việc quét cảm biến.
    private static Timer? _beat;
    public static bool Wanted { get; private set; }

    // Tiến trình quản trị đang giữ cảm biến; giữ ở đây kể cả khi cảm biến tắt,
    // vì nó có thể vẫn đang dở bước dừng driver.
    private static Process? _hostProc;

    // Đọc số liệu không qua file: ngay trong tiến trình này (nó có quyền Admin),
    // khỏi phải mỗi giây ghi lại cả bộ cảm biến thành một file JSON trên ổ đĩa.
    private static readonly object _localLock = new();
    /// <summary>
    /// Order when both are held: _wantLock first, then _localLock (see LocalLoop). Taking them the
    /// other way round could deadlock.
    /// </summary>
    private static readonly object _wantLock = new();
    private static Computer? _local;
    /// <summary>
    /// Volatile so ReadSnapshot sees the latest snapshot the background thread published, without
    /// taking a lock.
    /// </summary>
    private static volatile SensorSnapshot? _localSnap;
    private static Thread? _localThread;
    /// <summary>
    /// Each ReadLocal call refreshes this. After 10 seconds with no reads, LocalLoop closes the
    /// Computer and ends itself.
    /// </summary>
    private static DateTime _localWanted = DateTime.MinValue;

    /// <summary>Ghi nhịp "còn xem"; hết nhịp thì tiến trình phụ thôi đọc cảm biến.</summary>
    public static void Heartbeat()
    {
        // The folder may not exist yet on the first beat, or after cleanup, and the write would
        // fail without it.
        Directory.CreateDirectory(Dir);
        File.WriteAllText(HeartbeatPath, DateTime.UtcNow.ToString("O"));
    }

    /// <summary>
    /// Starts a one-second timer that keeps the heartbeat fresh while _lastAsk is under 10 seconds
    /// old. After that it deletes the file, so the helper releases the sensors.
    /// </summary>
    public static void Keep()
    {
        Wanted = true;
        _lastAsk = DateTime.UtcNow;
        Heartbeat();
        // ??= keeps it to one timer however many times Keep is called. Abort disposes it and sets
        // it to null, so the next Keep can create a new one.
        _beat ??= new Timer(_ =>
        {
            try
            {
                // The file is kept fresh only while someone has asked within Idle. Otherwise it is
                // deleted, which the helper sees at once, sooner than the 4-second Stale window.
                if (DateTime.UtcNow - _lastAsk <= Idle)
                {
                    Heartbeat();
                }
                else if (File.Exists(HeartbeatPath))
                {
                    File.Delete(HeartbeatPath);
                }
            }
            catch (Exception)
            {
                // Tick bị bỏ lỡ thì tick sau thử lại.
            }
        }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    /// <summary>
    /// Ngừng xem cảm biến: xóa nhịp, tiến trình phụ sẽ tự tắt LHM vài
    /// giây sau (xem RunHost).
    /// </summary>
    public static void Stop()
    {
        // Moves the last ask far into the past, so a timer tick still pending does not write the
        // heartbeat again.
        _lastAsk = DateTime.MinValue;
        try
        {
            File.Delete(HeartbeatPath);
        }
        catch (IOException)
        {
            // Tiến trình phụ đang đọc để chốt.
        }
    }

    /// <summary>Tiến trình quản trị còn đang chạy hay không - dừng giữa chừng không được dọn driver.</summary>
    public static bool HostAlive
    {
        get
        {
            try
            {
                // Reading HasExited can throw, for example once the handle is gone, so any failure
                // is reported as not alive.
                return _hostProc is { HasExited: false };
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>Hủy mọi trạng thái và gia hạn (nhịp đếm thời gian) - dùng chung cho mọi đường hủy.</summary>
    private static void Abort()
    {
        Wanted = false;
        _beat?.Dispose();
        _beat = null;
        // Dispose the timer first, so no tick can write the heartbeat again after Stop deletes it.
        Stop();
    }

    /// <summary>Người dùng tắt ứng dụng: ngừng nhịp, đóng cảm biến trong tiến trình này và dọn file driver.</summary>
    public static void Shutdown()
    {
        Abort();
        lock (_wantLock)
        {
            // Makes LocalLoop see the request as expired on its next pass, so the thread ends
            // instead of opening the Computer again.
            _localWanted = DateTime.MinValue;
        }
        lock (_localLock)
        {
            CloseLocal();
        }

        // Deletes every .sys file in the app folder. It runs last, after both this process's
        // Computer and the helper have been told to stop.
        DeleteDriverFile();
    }

    private static void DeleteDriverFile()
    {
        // Tiến trình phụ vừa thoát có thể còn nhả tay khoảng một nhịp vòng lặp;
        // và đĩa cũng có thể còn giữ file vào lúc tắt. Thử lại cho tới khi xóa được.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            try
            {
                foreach (var sys in Directory.GetFiles(AppContext.BaseDirectory, "*.sys"))
                {
                    File.SetAttributes(sys, FileAttributes.Normal);
                    File.Delete(sys);
                }
            }
            catch (IOException) // File còn bị giữ, chờ một lát rồi thử lại
            {
                Thread.Sleep(300);
                continue;
            }
            catch (UnauthorizedAccessException)
            {
                Thread.Sleep(300);
                continue;
            }
            break;
        }
    }

    /// <summary>
    /// Nhiệt độ CPU tổng (không phải từng nhân) - ưu tiên cảm biến khớp tên trước, rồi mới
    /// lấy max trong các nhân. Dùng chung giữa giao diện hiển thị và logger.
    /// </summary>
    public static double? CpuTemperature(SensorSnapshot snap)
    {
        // Fixed preference order: an exact name match wins even when a core reads hotter. Only
        // when none of these names is present does it take the hottest "Core #" sensor.
        var temps = snap.Items.Where(i => i.Type == nameof(SensorType.Temperature)).ToList();
        string[] preferred = ["CPU Package", "Core (Tctl/Tdie)", "Tdie", "Tctl/Tdie", "Core Max"];
        foreach (var name in preferred)
        {
            var hit = temps.FirstOrDefault(t => t.Name == name);
            if (hit is not null)
            {
                return hit.Value;
            }
        }

        var cores = temps.Where(t => t.Name.Contains("Core #")).ToList();
        // No temperature sensors, or no per-core ones, gives null rather than 0.
        return cores.Count > 0 ? cores.Max(c => c.Value) : null;
    }

    /// <summary>Đóng Computer phía tiến trình này để lần đọc sau dựng lại.</summary>
    public static void Reopen()
    {
        lock (_localLock)
        {
            CloseLocal();
        }
    }

    public static bool IsRunning
    {
        get
        {
            try
            {
                // A missing file reports a very old time rather than throwing, so IsRunning is
                // false. A snapshot older than 4 seconds also counts as a dead helper.
                return File.GetLastWriteTimeUtc(SnapshotPath) > DateTime.UtcNow - Stale;
            }
            catch (IOException)
            {
                return false;
            }
        }
    }

    /// <summary>Số liệu cảm biến lấy từ file tạm; null nếu tiến trình phụ chưa chạy/không còn sống.</summary>
    public static SensorSnapshot? ReadSnapshot()
    {
        // Counts as viewer activity for the Keep timer on both paths, so reading snapshots is
        // enough to keep the helper alive.
        _lastAsk = DateTime.UtcNow;
        // An elevated process reads LHM itself, with no helper and no file.
        if (Elevation.IsAdmin)
        {
            return ReadLocal();
        }

        try
        {
            if (!IsRunning)
            {
                return null;
            }

            // The helper replaces the file by a rename, so a partly written file is never read
            // here. A failed read still returns null.
            return JsonSerializer.Deserialize<SensorSnapshot>(File.ReadAllText(SnapshotPath));
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return null;
        }
    }

    private static SensorSnapshot? ReadLocal()
    {
        lock (_wantLock)
        {
            _localWanted = DateTime.UtcNow;
            // Checking and starting under _wantLock means only one thread starts. LocalLoop clears
            // this field under the same lock when it ends.
            if (_localThread == null)
            {
                _localThread = new Thread(LocalLoop)
                {
                    IsBackground = true,
                    Name = "CydaLioSensors",
                    Priority = ThreadPriority.BelowNormal, // Nhường CPU cho việc khác của máy.
                };
                _localThread.Start();
            }
        }

        // Null on the first call until the thread finishes its first pass, and after any error
        // until the next pass.
        return _localSnap;
    }

    private static void LocalLoop()
    {
        var visitor = new UpdateVisitor();
        while (true)
        {
            lock (_wantLock)
            {
                // Holding _wantLock while clearing _localThread stops ReadLocal from seeing a
                // thread that is about to end.
                if (DateTime.UtcNow - _localWanted > TimeSpan.FromSeconds(10))
                {
                    lock (_localLock)
                    {
                        CloseLocal();
                    }

                    _localThread = null;
                    break;
                }
            }

            lock (_localLock)
            {
                try
                {
                    _local ??= OpenComputer();
                    _local.Accept(visitor);
                    var items = new List<SensorItem>();
                    foreach (var hw in _local.Hardware)
                    {
                        Collect(hw, hw.Name, items);
                    }

                    _localSnap = new SensorSnapshot(DateTime.UtcNow, items);
                }
                catch (Exception ex)
                {
                    CrashLog.Write(ex, "Đọc cảm biến trực tiếp (quyền Admin)");
                    // Dropping the Computer after an error means the next pass reopens it from
                    // scratch.
                    CloseLocal();
                }
            }

            Thread.Sleep(1000);
        }
    }

    private static Computer OpenComputer()
    {
        var c = new Computer
        {
            IsCpuEnabled = true,
            IsGpuEnabled = true,
            IsMotherboardEnabled = true,
            IsControllerEnabled = true,
            IsMemoryEnabled = true,
            IsNetworkEnabled = false,
            IsStorageEnabled = true,
            IsBatteryEnabled = true,
            IsPsuEnabled = true,
        };
        c.Open();
        return c;
    }

    private static void CloseLocal()
    {
        try
        {
            _local?.Close();
        }
        catch
        {
            // Dừng driver lỗi cũng không cản việc thả máy và dọn trạng thái.
        }

        _local = null;
        _localSnap = null;
    }

    /// <summary>
    /// Khởi tiến trình phụ quyền Admin (qua hộp UAC) và chờ tới khi có số liệu cảm biến đầu tiên.
    /// </summary>
    public static async Task<ElevatedResult> StartElevatedAsync()
    {
        Keep();
        try
        {
            // UseShellExecute with the "runas" verb shows the UAC prompt. The parent id lets the
            // helper exit if this process dies.
            var psi = new ProcessStartInfo(
                Environment.ProcessPath ?? throw new InvalidOperationException("Không xác định được đường dẫn CydaLio.exe."),
                HostSwitch + " " + Environment.ProcessId)
            {
                UseShellExecute = true,
                Verb = "runas",
            };

            var proc = Process.Start(psi) ?? throw new InvalidOperationException("Không khởi động được tiến trình quản trị.");
            // Any older helper handle is released; only the newest one is tracked by HostAlive.
            _hostProc?.Dispose();
            _hostProc = proc;

            // Polls every 300 ms for up to 15 seconds for the first snapshot, and stops early if
            // the helper exits.
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while (DateTime.UtcNow < deadline)
            {
                if (IsRunning)
                {
                    return new ElevatedResult(true, "Đã bật đọc cảm biến bằng quyền Admin.");
                }
                if (proc.HasExited)
                {
                    Abort();
                    return new ElevatedResult(false, $"Tiến trình đọc cảm biến thoát sớm (mã {proc.ExitCode}).");
                }
                await Task.Delay(300);
            }

            Abort();
            return new ElevatedResult(false, "Quá thời gian chờ cảm biến. Máy có thể không cho LibreHardwareMonitor đọc được.");
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            Abort();
            return new ElevatedResult(false, "Bạn đã từ chối cấp quyền quản trị.", Cancelled: true);
        }
        catch (Exception ex)
        {
            Abort();
            var log = CrashLog.Write(ex, "Bật đọc cảm biến bằng quyền Admin");
            return new ElevatedResult(false,
                "Không bật được đọc cảm biến: " + ex.Message + (log == null ? "" : "\nChi tiết: " + log));
        }
    }

    /// <summary>Vòng lặp của tiến trình phụ quyền Admin: đọc cảm biến mỗi giây và ghi ra file tạm.</summary>
    public static int RunHost(int parentPid = 0)
    {
        Computer? computer = null;
        try
        {
            Directory.CreateDirectory(Dir);
            var visitor = new UpdateVisitor();
            while (true)
            {
                // Tiến trình chính thoát thì cũng thoát luôn - khi sập, ứng dụng
                // không có cơ hội gọi Shutdown lẫn nhả nhịp.
                if (parentPid > 0 && !ProcessAlive(parentPid))
                {
                    break;
                }

                // The Computer is opened only while a viewer is active, and closed when the
                // heartbeat lapses, so the driver is not kept loaded while idle.
                if (HeartbeatAlive())
                {
                    computer ??= OpenComputer();
                    computer.Accept(visitor);
                    WriteSnapshot(computer);
                }
                else
                {
                    // Mở tay (không có tiến trình cha) mà hết nhịp thì thoát luôn;
                    // chạy từ tiến trình chính thì thả máy và chờ nhịp tiếp.
                    if (parentPid <= 0)
                    {
                        break;
                    }

                    if (computer != null)
                    {
                        computer.Close();
                        computer = null;
                        try
                        {
                            // Deleting the snapshot makes IsRunning false at once, rather than 4
                            // seconds later.
                            File.Delete(SnapshotPath);
                        }
                        catch
                        {
                            // Tiến trình chính vừa dừng đang đọc, thôi để vậy.
                        }
                    }
                }
                Thread.Sleep(1000);
            }
            return 0;
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex, "Tiến trình đọc cảm biến Admin");
            return 1;
        }
        finally
        {
            // Runs on every exit, including crashes, so the driver is released and its file
            // removed.
            computer?.Close();
            DeleteDriverFile();
        }
    }

    private static bool ProcessAlive(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            return !p.HasExited;
        }
        catch
        {
            return false;
        }
    }

    private static bool HeartbeatAlive()
    {
        try
        {
            // The 4-second window outlasts the one-second beat, so a single missed tick does not
            // stop the sensors.
            return File.Exists(HeartbeatPath)
                   && DateTime.UtcNow - File.GetLastWriteTimeUtc(HeartbeatPath) < Stale;
        }
        catch (IOException)
        {
            return false;
        }
    }

    private static void WriteSnapshot(Computer computer)
    {
        var items = new List<SensorItem>();
        foreach (var hw in computer.Hardware)
        {
            Collect(hw, hw.Name, items);
        }

        var json = JsonSerializer.Serialize(new SensorSnapshot(DateTime.UtcNow, items));
        // Write to a temp file, then rename over the target, so readers never see half-written
        // JSON.
        var tmp = SnapshotPath + ".tmp";
        try
        {
            File.WriteAllText(tmp, json);
            File.Move(tmp, SnapshotPath, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Tiến trình chính đang đọc file; nhịp sau ghi lại.
        }
    }

    /// <summary>
    /// "Card mạng" ảo (Hyper-V vEthernet, WAN Miniport, Bluetooth PAN, Wintun của VPN...)
    /// thường trả 0 B/s liên tục nhưng vẫn được LHM liệt kê cùng các card thật - lọc bỏ đi.
    /// Chỉ bỏ qua card mạng ảo, giữ nguyên Ethernet/Wi-Fi thật.
    /// </summary>
    private static bool IsVirtualAdapter(IHardware hw)
        => hw.HardwareType == HardwareType.Network
           && VirtualAdapterWords.Any(word => hw.Name.Contains(word, StringComparison.OrdinalIgnoreCase));

    private static void Collect(IHardware hw, string root, List<SensorItem> items)
    {
        if (IsVirtualAdapter(hw))
        {
            return;
        }

        foreach (var s in hw.Sensors)
        {
            // Sensors with no value or a NaN value are skipped.
            if (s.Value is float v && !float.IsNaN(v))
            {
                // root stays the top-level hardware name for nested sub-hardware too, so a
                // sub-device's readings are grouped under its parent.
                items.Add(new SensorItem(root, s.SensorType.ToString(), s.Name, v));
            }
        }
        foreach (var sub in hw.SubHardware)
        {
            Collect(sub, root, items);
        }
    }

    /// <summary>Bộ viếng thăm cập nhật số liệu cho mọi phần cứng và phần cứng con.</summary>
    private sealed class UpdateVisitor : IVisitor
    {
        public void VisitComputer(IComputer computer) => computer.Traverse(this);

        public void VisitHardware(IHardware hardware)
        {
            // Update runs before visiting sub-hardware, so a parent is always refreshed before its
            // children.
            hardware.Update();
            foreach (var sub in hardware.SubHardware)
            {
                sub.Accept(this);
            }
        }

        public void VisitSensor(ISensor sensor)
        {
        }

        public void VisitParameter(LibreHardwareMonitor.Hardware.IParameter parameter)
        {
        }
    }
}
