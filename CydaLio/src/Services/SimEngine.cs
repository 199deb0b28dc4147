using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using CydaLio.Core;

namespace CydaLio.Services;

/// <summary>Cấu hình một lần giả lập, do SimulatorView.Collect() điền.</summary>
public sealed class SimSettings
{
    public bool Video, MuteYoutube, MouseMove, Word, Excel, Game, StressCpu, StressRam, StressRandom, Shuffle, Minimize;
    public string Browser = "edge";   // "edge" | "chrome" | "default"
    public int ClipsPerRound = 2, MaxClipMinutes = 60, WordMinutes = 5, ExcelMinutes = 5, Cps = 8, TextMode;
    public string CustomText = "";
    public int GameMinutes = 5, GameKind;  // GameKind: 0 ngẫu nhiên, 1 phá gạch, 2 rắn săn mồi
    public int CpuThreads = 1, RamPercent = 50, StressMinutes = 5;
    public int Loops, MaxHours, PauseSec = 5;
    public List<string> Urls = new();
    public List<D3D.GpuAdapter> GpuOnboard = new(), GpuDiscrete = new();

    public bool AnyStress => StressCpu || StressRam || GpuOnboard.Count > 0 || GpuDiscrete.Count > 0;
}

internal enum SimStep { Video, Word, Excel, Game, Stress }

/// <summary>
/// Máy giả lập người dùng: chạy từng vòng các tác vụ đã tích trên luồng STA của SimulatorView.
/// Run() chặn đến khi hết vòng / hết giờ / Cancel(); mọi thứ đã mở được đóng lại trước khi trả về.
/// </summary>
public sealed class SimEngine
{
    public Action<string>? Log;
    public Action<string>? Status;

    readonly SimSettings s;
    readonly Random rnd = new();
    readonly Stopwatch sw = new();
    volatile bool cancelled;
    // Các việc dọn dẹp (đóng trình duyệt, Word, Excel...) cho bước đang chạy.
    readonly List<Action> closers = new();

    StressLoad? load;
    GpuStress? gpu;
    DateTime stressUntil = DateTime.MaxValue;

    public SimEngine(SimSettings settings) { s = settings; }

    public bool Cancelled => cancelled;
    public int LoopsDone { get; private set; }
    public int Errors { get; private set; }
    public TimeSpan Elapsed => sw.Elapsed;

    public void Cancel() => cancelled = true;

    /// <summary>"m:ss" dưới 1 giờ, "h:mm:ss" từ 1 giờ trở lên (giờ có thể quá 24).</summary>
    public static string Fmt(TimeSpan t)
    {
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        return t.TotalHours >= 1
            ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}"
            : $"{t.Minutes}:{t.Seconds:00}";
    }

    // ---------------- kế hoạch vòng (thuần, không đụng Windows) ----------------

    /// <summary>Các bước của một vòng: tác vụ đã tích (xáo trộn nếu chọn), cộng một lượt ép ở vị trí ngẫu nhiên khi ép "ngẫu nhiên".</summary>
    internal static List<SimStep> Plan(SimSettings s, Random rnd)
    {
        var steps = new List<SimStep>();
        if (s.Video) steps.Add(SimStep.Video);
        if (s.Word) steps.Add(SimStep.Word);
        if (s.Excel) steps.Add(SimStep.Excel);
        if (s.Game) steps.Add(SimStep.Game);
        if (s.Shuffle)
            for (int i = steps.Count - 1; i > 0; i--) { int j = rnd.Next(i + 1); (steps[i], steps[j]) = (steps[j], steps[i]); }
        if (s.AnyStress && s.StressRandom) steps.Insert(rnd.Next(steps.Count + 1), SimStep.Stress);
        return steps;
    }

    /// <summary>Hết số vòng hoặc hết giới hạn giờ (0 = không giới hạn).</summary>
    internal static bool Finished(SimSettings s, int loopsDone, TimeSpan elapsed)
        => (s.Loops > 0 && loopsDone >= s.Loops) || (s.MaxHours > 0 && elapsed.TotalHours >= s.MaxHours);

    /// <summary>Thời gian xem một clip: cả video, cắt ở maxMinutes (0 = không cắt); không biết độ dài thì xem maxMinutes (hoặc 10 phút).</summary>
    internal static int ClipSeconds(int? lengthSec, int maxMinutes)
    {
        if (lengthSec is int len && len > 0) return maxMinutes > 0 ? Math.Min(len, maxMinutes * 60) : len;
        return maxMinutes > 0 ? maxMinutes * 60 : 600;
    }

    static string Name(SimStep st) => st switch
    {
        SimStep.Video => "Xem video", SimStep.Word => "Word", SimStep.Excel => "Excel",
        SimStep.Game => "Chơi game", _ => "Ép hiệu năng"
    };

    // ---------------- chạy ----------------

    bool End => cancelled || (s.MaxHours > 0 && sw.Elapsed.TotalHours >= s.MaxHours);

    void Write(string msg) => Log?.Invoke(DateTime.Now.ToString("HH:mm:ss") + "  " + msg);
    void Say(string msg) => Status?.Invoke(msg);

    public void Run()
    {
        sw.Restart();
        SetSpeaker50();
        try
        {
            if (s.AnyStress && !s.StressRandom) StartStress(TimeSpan.Zero);
            while (!End && !Finished(s, LoopsDone, sw.Elapsed))
            {
                var plan = Plan(s, rnd);
                if (plan.Count == 0)
                {
                    // Chỉ ép "luôn chạy": giữ tải đến khi dừng hoặc hết giờ.
                    Say("Đang ép hiệu năng...");
                    while (!End) Wait(1000);
                    break;
                }
                Write("--- Vòng " + (LoopsDone + 1) + (s.Loops > 0 ? "/" + s.Loops : "") + ": " + string.Join(" → ", plan.Select(Name)) + " ---");
                bool whole = true;
                for (int i = 0; i < plan.Count; i++)
                {
                    if (End) { whole = false; break; }
                    RunStep(plan[i], plan.Count == 1);
                    // Không nghỉ sau khi chỉ bật ép chạy nền.
                    if (plan[i] == SimStep.Stress && plan.Count > 1) continue;
                    if (s.PauseSec > 0 && !End)
                    {
                        Say("Nghỉ " + s.PauseSec + " giây...");
                        Wait(s.PauseSec * 1000);
                    }
                }
                if (whole && !cancelled) LoopsDone++;
            }
        }
        finally
        {
            CloseAll();
            StopStress();
            sw.Stop();
        }
    }

    void RunStep(SimStep step, bool only)
    {
        try
        {
            switch (step)
            {
                case SimStep.Video: WatchVideos(); break;
                case SimStep.Word: TypeDoc(false, s.WordMinutes); break;
                case SimStep.Excel: TypeDoc(true, s.ExcelMinutes); break;
                case SimStep.Game: PlayGame(); break;
                case SimStep.Stress:
                    StartStress(TimeSpan.FromMinutes(s.StressMinutes));
                    // Vòng chỉ có ép: chờ hết lượt ép.
                    if (only) while (!End && (load != null || gpu != null)) Wait(500);
                    break;
            }
        }
        catch (Exception ex)
        {
            Errors++;
            Write("  ✗ " + Name(step) + " lỗi: " + ex.Message);
        }
        finally { CloseAll(); }
    }

    /// <summary>Chờ ms (dừng sớm khi End), đồng thời tắt lượt ép ngẫu nhiên khi hết phút.</summary>
    void Wait(int ms)
    {
        var until = DateTime.Now.AddMilliseconds(ms);
        while (!End)
        {
            CheckStress();
            var left = until - DateTime.Now;
            if (left <= TimeSpan.Zero) break;
            Thread.Sleep((int)Math.Min(200, Math.Max(1, left.TotalMilliseconds)));
        }
    }

    void CloseAll()
    {
        lock (closers)
        {
            for (int i = closers.Count - 1; i >= 0; i--) { try { closers[i](); } catch { } }
            closers.Clear();
        }
    }

    void SetSpeaker50()
    {
        try
        {
            using var en = new NAudio.CoreAudioApi.MMDeviceEnumerator();
            using var dev = en.GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Render, NAudio.CoreAudioApi.Role.Multimedia);
            dev.AudioEndpointVolume.MasterVolumeLevelScalar = 0.5f;
            Write("Âm lượng loa: 50%");
        }
        catch (Exception ex) { Write("Không đặt được âm lượng loa: " + ex.Message); }
    }

    // ---------------- ép hiệu năng ----------------

    void StartStress(TimeSpan forTime)
    {
        // Một lượt đang chạy thì giữ hạn của nó, không kéo dài thêm.
        if (load != null || gpu != null) return;
        stressUntil = forTime > TimeSpan.Zero ? DateTime.Now + forTime : DateTime.MaxValue;
        if (s.StressCpu || s.StressRam)
        {
            load = new StressLoad();
            load.Start(s.StressCpu ? s.CpuThreads : 0, s.StressRam ? s.RamPercent : 0);
            Write("Ép hiệu năng: " + (s.StressCpu ? "CPU " + s.CpuThreads + " luồng" : "") + (s.StressCpu && s.StressRam ? ", " : "")
                  + (s.StressRam ? "RAM " + s.RamPercent + "%" : "") + (forTime > TimeSpan.Zero ? " trong " + Fmt(forTime) : ""));
        }
        var cards = s.GpuOnboard.Concat(s.GpuDiscrete).ToList();
        if (cards.Count > 0) { gpu = new GpuStress(cards, Write); gpu.Start(); }
        StressOverlay.Open(true, OverlayLines);
    }

    void CheckStress()
    {
        if ((load != null || gpu != null) && DateTime.Now >= stressUntil) { StopStress(); Write("Hết lượt ép hiệu năng"); }
    }

    void StopStress()
    {
        var l = load; var g = gpu;
        load = null; gpu = null;
        if (l == null && g == null) return;
        StressOverlay.CloseNow();
        l?.Stop();
        g?.Stop();
    }

    string[] OverlayLines()
    {
        var lines = new List<string> { "CydaLio - giả lập: " + Fmt(sw.Elapsed) };
        var l = load; var g = gpu;
        if (l != null) lines.Add(l.Info());
        if (g != null && g.Info().Length > 0) lines.Add(g.Info());
        if (stressUntil != DateTime.MaxValue) lines.Add("Ép còn " + Fmt(stressUntil - DateTime.Now));
        lines.Add("Ctrl+Alt+X: dừng");
        return lines.ToArray();
    }

    // ---------------- xem video ----------------

    void WatchVideos()
    {
        for (int i = 1; i <= s.ClipsPerRound && !End; i++)
        {
            string url = s.Urls[rnd.Next(s.Urls.Count)];
            int sec = ClipSeconds(VideoLength(url), s.MaxClipMinutes);
            Write("Xem video " + i + "/" + s.ClipsPerRound + " (" + Fmt(TimeSpan.FromSeconds(sec)) + "): " + url);
            OpenBrowser(url);
            var until = DateTime.Now.AddSeconds(sec);
            var nextMouse = DateTime.Now.AddSeconds(5);
            while (!End && DateTime.Now < until)
            {
                Say("Xem video " + i + "/" + s.ClipsPerRound + " - còn " + Fmt(until - DateTime.Now));
                if (s.MouseMove && DateTime.Now >= nextMouse)
                {
                    Input.MoveMouse(rnd);
                    nextMouse = DateTime.Now.AddSeconds(3 + rnd.Next(8));
                }
                Wait(1000);
            }
            CloseAll();
        }
    }

    /// <summary>Độ dài video (giây) đọc từ trang xem YouTube; null khi không đọc được.</summary>
    static int? VideoLength(string url)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64)");
            string html = http.GetStringAsync(url).GetAwaiter().GetResult();
            var m = Regex.Match(html, "\"lengthSeconds\":\"(\\d+)\"");
            return m.Success ? int.Parse(m.Groups[1].Value) : null;
        }
        catch { return null; }
    }

    void OpenBrowser(string url)
    {
        if (s.Browser == "default")
        {
            // Trình duyệt mặc định: mở bằng shell, không tắt tiếng được; đóng tab bằng Ctrl+W khi xem xong.
            IntPtr before = Input.Foreground();
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            if (s.MuteYoutube) Write("  (trình duyệt mặc định: không tự tắt tiếng được, chọn Edge/Chrome để tắt tiếng)");
            Wait(4000);
            IntPtr w = Input.Foreground();
            if (w != IntPtr.Zero && w != before) closers.Add(() => { if (Input.Focus(w)) Input.Chord(Input.VK_CONTROL, 0x57 /* W */); });
            return;
        }
        // Edge / Chrome chạy hồ sơ riêng: là tiến trình của mình (đóng được) và nhận --mute-audio.
        string exe = s.Browser == "chrome" ? "chrome.exe" : "msedge.exe";
        string profile = TiDirs.Get(Path.Combine("Temp", "SimBrowser_" + s.Browser));
        string args = "--user-data-dir=\"" + profile + "\" --no-first-run --no-default-browser-check --new-window"
                    + " --autoplay-policy=no-user-gesture-required" + (s.MuteYoutube ? " --mute-audio" : "") + " \"" + url + "\"";
        var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = true });
        if (p != null) closers.Add(() => CloseProcess(p));
    }

    static void CloseProcess(Process p)
    {
        try
        {
            if (p.HasExited) return;
            p.CloseMainWindow();
            if (!p.WaitForExit(3000)) p.Kill(true);
        }
        catch { }
        finally { p.Dispose(); }
    }

    // ---------------- soạn thảo ----------------

    void TypeDoc(bool excel, int minutes)
    {
        string what = excel ? "Excel" : "Word";
        IntPtr hwnd = IntPtr.Zero;
        var type = Type.GetTypeFromProgID(excel ? "Excel.Application" : "Word.Application");
        if (type != null)
        {
            dynamic app = Activator.CreateInstance(type)!;
            dynamic? doc = null;
            // Đóng tài liệu đã mở (không lưu); chỉ thoát hẳn Office khi không còn tài liệu nào khác.
            closers.Add(() =>
            {
                if (excel)
                {
                    app.DisplayAlerts = false;
                    if (doc is not null) doc.Close(false);
                    if (app.Workbooks.Count == 0) app.Quit();
                }
                else
                {
                    if (doc is not null) doc.Close(0);  // wdDoNotSaveChanges
                    if (app.Documents.Count == 0) app.Quit(0);
                }
                if (doc is not null) Marshal.FinalReleaseComObject(doc);
                Marshal.FinalReleaseComObject(app);
            });
            app.Visible = true;
            if (excel)
            {
                doc = app.Workbooks.Add();
                hwnd = new IntPtr((long)app.Hwnd);
            }
            else
            {
                doc = app.Documents.Add();
                app.Activate();
                // Window.Hwnd có từ Word 2013; bản cũ hơn thì lấy cửa sổ đang trên cùng.
                try { hwnd = new IntPtr((long)app.ActiveWindow.Hwnd); } catch { Wait(1500); hwnd = Input.Foreground(); }
            }
            Write("Mở " + what + ", gõ " + minutes + " phút (" + s.Cps + " ký tự/giây)");
        }
        else
        {
            // Máy không có Office: gõ bằng Notepad.
            var p = Process.Start("notepad.exe");
            Wait(2500);
            hwnd = Input.Foreground();
            if (p != null) closers.Add(() => CloseProcess(p));
            // Chỉ nhận cửa sổ đang trên cùng khi đúng là Notepad (Notepad mới của Windows 11 chạy tiến trình khác).
            if (!string.Equals(Input.OwnerName(hwnd), "notepad", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("không mở được Notepad");
            closers.Add(() => Input.KillOwner(hwnd));
            Write("Không có " + what + ": gõ bằng Notepad " + minutes + " phút (" + s.Cps + " ký tự/giây)");
        }

        Wait(1500);
        var until = DateTime.Now.AddMinutes(minutes);
        int row = 1;
        while (!End && DateTime.Now < until)
        {
            Say("Gõ " + what + " - còn " + Fmt(until - DateTime.Now));
            string text = excel ? ExcelRow(row++) : Paragraph();
            foreach (char c in text)
            {
                if (End || DateTime.Now >= until) break;
                // Chỉ gõ khi cửa sổ soạn thảo đang ở trên cùng, không gõ nhầm vào cửa sổ khác.
                while (!End && DateTime.Now < until && !Input.Focus(hwnd)) Wait(500);
                if (End || DateTime.Now >= until) break;
                Input.Char(c);
                Wait(Math.Max(1, (int)(1000.0 / s.Cps * (0.7 + rnd.NextDouble() * 0.6))));
            }
        }
    }

    static readonly string[] Subj = { "Hôm nay", "Công ty chúng tôi", "Phòng kỹ thuật", "Khách hàng", "Nhóm dự án", "Bộ phận kế toán", "Anh Minh", "Chị Lan" };
    static readonly string[] Verb = { "đã hoàn thành", "đang kiểm tra", "sẽ gửi lại", "cần xem xét", "vừa cập nhật", "đề nghị bổ sung", "đã thống nhất" };
    static readonly string[] Obj = { "báo cáo tháng này", "hợp đồng mua bán", "kế hoạch quý tới", "danh sách thiết bị", "bảng lương nhân viên", "biên bản cuộc họp", "đơn hàng số mới" };
    static readonly string[] Tail = { "trước thứ Sáu.", "theo đúng yêu cầu.", "trong buổi chiều nay.", "và báo lại cho cả nhóm.", "một cách cẩn thận.", "để trình giám đốc." };
    static readonly string[] Items = { "Bút bi", "Giấy A4", "Bìa hồ sơ", "Mực in", "Chuột máy tính", "Bàn phím", "Ổ USB", "Sổ tay" };

    string Paragraph()
    {
        var sb = new StringBuilder();
        int n = 3 + rnd.Next(4);
        for (int i = 0; i < n; i++)
        {
            if (s.TextMode == 1)
            {
                // Ký tự ngẫu nhiên: các "từ" chữ thường dài 2-8 ký tự.
                int w = 6 + rnd.Next(8);
                for (int k = 0; k < w; k++) { for (int l = 2 + rnd.Next(7); l > 0; l--) sb.Append((char)('a' + rnd.Next(26))); sb.Append(' '); }
            }
            else if (s.TextMode == 2 && !string.IsNullOrWhiteSpace(s.CustomText)) { sb.Append(s.CustomText.Replace("\r\n", "\n").Trim()); sb.Append(' '); break; }
            else sb.Append(Subj[rnd.Next(Subj.Length)]).Append(' ').Append(Verb[rnd.Next(Verb.Length)]).Append(' ')
                   .Append(Obj[rnd.Next(Obj.Length)]).Append(' ').Append(Tail[rnd.Next(Tail.Length)]).Append(' ');
        }
        return sb.ToString().TrimEnd() + "\n";
    }

    // Một dòng bảng: Tab sang ô kế, Enter xuống dòng; cột cuối là công thức.
    string ExcelRow(int row)
    {
        if (row == 1) return "Ngày\tMặt hàng\tSố lượng\tĐơn giá\tThành tiền\n";
        return DateTime.Today.AddDays(-rnd.Next(30)).ToString("dd/MM/yyyy") + "\t" + Items[rnd.Next(Items.Length)] + "\t"
             + (1 + rnd.Next(50)) + "\t" + (5 + rnd.Next(200)) * 1000 + "\t=C" + row + "*D" + row + "\n";
    }

    // ---------------- chơi game ----------------

    void PlayGame()
    {
        bool breakout = s.GameKind == 1 || (s.GameKind == 0 && rnd.Next(2) == 0);
        string name = breakout ? "Phá gạch" : "Rắn săn mồi";
        long ms = s.GameMinutes * 60000L;
        Write("Chơi " + name + " " + s.GameMinutes + " phút (máy tự chơi)");
        Func<bool> stop = () => { CheckStress(); return End; };
        Action<TimeSpan> tick = t => Say("Chơi " + name + " - còn " + Fmt(t));
        if (breakout)
        {
            var w = GameRun.Breakout(ms, stop, tick);
            Write("  " + name + ": điểm " + w.Score + ", kỷ lục " + w.Best + ", thua " + w.Deaths + " lần, FPS trung bình " + w.AvgFps.ToString("0"));
        }
        else
        {
            var w = GameRun.Snake(ms, stop, tick);
            Write("  " + name + ": điểm " + w.Score + ", kỷ lục " + w.Best + ", dài nhất " + w.MaxLength + ", thua " + w.Deaths + " lần, FPS trung bình " + w.AvgFps.ToString("0"));
        }
    }
}
