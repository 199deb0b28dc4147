/*
 * Bridges a Chromium-family browser extension to CydaLio and hosts the window that walks the user
 * through setting it up. NativeHost reads one length-prefixed UTF-8 message from stdin and
 * forwards it as a single line over the "CydaLio_Download" named pipe. If no pipe answers, it
 * launches CydaLio with /taifile and retries, then writes a length-prefixed JSON reply to stdout.
 * Send and Forward report each attempt's outcome back to Run through the shared static fields
 * denied, connected, lastReply and lastErr. BrowserSetupWindow calls BrowserExt to register or
 * unregister, opens each browser's extensions page, and shows which browsers found on disk are
 * registered.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using CydaLio.Core;
using WpfApp = System.Windows.Application;

namespace CydaLio.Views
{
    /// <summary>Native messaging host của tiện ích trình duyệt: nhận một tin nhắn từ trình duyệt qua stdin,
    ///   chuyển sang CydaLio qua named pipe (tự mở CydaLio nếu chưa chạy) rồi trả lời qua stdout.</summary>
    internal static class NativeHost
    {
        private const int ASFW_ANY = -1;

        [DllImport("user32.dll", EntryPoint = "AllowSetForegroundWindow")]
        private static extern bool AllowSetForegroundWindow(int processId);

        /// <summary>
        /// Returns true as soon as one argument starts with either prefix, ignoring case; an empty
        /// array, or arguments such as /taifile, give false.
        /// </summary>
        public static bool IsHost(string[] args)
        {
            // Tham số của trình duyệt: "<origin chrome-extension:// của tiện ích>" và --parent-window=<hwnd>.
            foreach (var a in args)
            {
                if (a.StartsWith("chrome-extension://", StringComparison.OrdinalIgnoreCase)
                    || a.StartsWith("--parent-window", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Error text from the latest failed Send or Forward; Run puts it into the error reply
        /// after turning backslashes into slashes and double quotes into single quotes, so the
        /// hand-built JSON string stays well formed.
        /// </summary>
        private static string lastErr = "";

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked for; returns null if the
        /// stream ends first, e.g. asking for 4 bytes and getting 2 and then 0 gives null.
        /// </summary>
        private static byte[] ReadExact(System.IO.Stream s, int n)
        {
            var buf = new byte[n];
            int got = 0;
            while (got < n)
            {
                int k = s.Read(buf, got, n - got);
                if (k <= 0) return null;
                got += k;
            }
            return buf;
        }

        /// <summary>
        /// The browser writes the message to the host's standard input and reads the reply from its
        /// standard output, so the parameterless overload binds those two streams.
        /// </summary>
        public static void Run() => Run(Console.OpenStandardInput(), Console.OpenStandardOutput());

        internal static void Run(System.IO.Stream inS, System.IO.Stream outS)
        {
            try
            {
                // Each message is a 4-byte length in native byte order (read by BitConverter)
                // followed by that many UTF-8 bytes; only one message is handled per run.
                var hdr = ReadExact(inS, 4);
                if (hdr == null) return;                 // đóng ngay không gửi gì → bỏ qua trong im lặng
                int len = BitConverter.ToInt32(hdr, 0);
                // A zero or negative length (high bit set) or one above 4 MiB (4,194,304 bytes)
                // ends the run with no reply, so a bad header never triggers a huge allocation.
                if (len <= 0 || len > 4 * 1024 * 1024) return;
                var body = ReadExact(inS, len);
                if (body == null) return;
                string req = Encoding.UTF8.GetString(body);
                // A ping is answered "ok" right here, so checking whether the host exists never
                // starts CydaLio.
                bool ok = req.Contains("\"ping\"") || Forward(req);   // ping thì chưa cần chuyển
                // The log line holds the status tag and the request cut to 160 characters,
                // followed by the reply on success or by lastErr on failure.
                Log((ok ? "OK   " : "LOI  ") + (req.Length > 160 ? req[..160] : req) + (ok ? (lastReply != null ? "  →  " + lastReply : "") : "  →  " + lastErr));
                // A ping never calls Send, so lastReply stays null and the reply is {"ok":true}; a
                // check request that got a line from CydaLio returns that line unchanged.
                var rb = Encoding.UTF8.GetBytes(ok ? (lastReply ?? "{\"ok\":true}") : "{\"ok\":false,\"err\":\"" + lastErr.Replace("\\", "/").Replace("\"", "'") + "\"}");
                // The reply uses the same 4-byte length framing, and Flush pushes it out before
                // the process ends.
                outS.Write(BitConverter.GetBytes(rb.Length), 0, 4);
                outS.Write(rb, 0, rb.Length);
                outS.Flush();
            }
            catch (Exception ex)
            {
                // No reply is written on this path, so the browser sees the host end without an
                // answer.
                Log("LOI  " + ex.Message);
                CrashLog.Write(ex, "Native host (tiện ích trình duyệt)");
            }
        }

        /// <summary>
        /// Appends to host.log under LocalApplicationData\CydaLio and deletes the file once it
        /// passes 200 KB (204,800 bytes), so the log restarts instead of growing; logging errors
        /// are swallowed so they cannot block the reply.
        /// </summary>
        private static void Log(string line)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CydaLio");
                Directory.CreateDirectory(dir);
                string p = Path.Combine(dir, "host.log");
                if (File.Exists(p) && new FileInfo(p).Length > 200 * 1024) File.Delete(p);
                File.AppendAllText(p, DateTime.Now.ToString("dd/MM HH:mm:ss") + "  " + line + "\r\n", Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Set when the pipe exists but refuses the client; Forward then does not launch another
        /// CydaLio.
        /// </summary>
        private static bool denied;
        /// <summary>
        /// Reply line read back for check requests; cleared at the start of every Send.
        /// </summary>
        private static string lastReply;
        /// <summary>
        /// Send only ever sets this to true, so after one successful connect it stays true for the
        /// rest of the run, and Forward stops launching and retrying.
        /// </summary>
        private static bool connected;        // đã nối được với CydaLio rồi (kể cả chưa kịp nhận việc)

        /// <summary>
        /// Returns true once the message is written, and for check requests also once a non-empty
        /// reply line arrives. Only check requests open the pipe both ways.
        /// </summary>
        private static bool Send(string json, int timeout)
        {
            denied = false;
            lastReply = null;
            // Plain substring match, so the request must contain exactly "check":true with no
            // space after the colon.
            bool check = json.Contains("\"check\":true");
            try
            {
                using (var pipe = new System.IO.Pipes.NamedPipeClientStream(".", "CydaLio_Download", check ? System.IO.Pipes.PipeDirection.InOut : System.IO.Pipes.PipeDirection.Out))
                {
                    pipe.Connect(timeout);
                    connected = true;
                    // ASFW_ANY (-1) lets any process take the foreground, so the CydaLio window
                    // can come to the front.
                    try { AllowSetForegroundWindow(ASFW_ANY); } catch { }   // nhường cho CydaLio lên trên màn hình
                    // CR and LF become spaces so the whole message is one line, and the trailing
                    // \n ends it; e.g. {"a":1,\r\n"b":2} is sent as {"a":1,  "b":2} followed by
                    // \n.
                    var data = Encoding.UTF8.GetBytes(json.Replace("\r", " ").Replace("\n", " ") + "\n");
                    pipe.Write(data, 0, data.Length);
                    pipe.Flush();
                    // The message must reach CydaLio completely before we wait for its reply line.
                    pipe.WaitForPipeDrain();
                    if (check)
                    {
                        var rtask = new StreamReader(pipe, Encoding.UTF8).ReadLineAsync();
                        // The first open may include CydaLio starting up, so the reply gets up to
                        // 35 seconds.
                        if (!rtask.Wait(35000)) { lastErr = "CydaLio không trả lời kịp"; return false; }   // lần mở đầu (CydaLio tự khởi động) có thể tới vài chục giây
                        // A closed pipe (null) and an empty line are both treated as no reply.
                        if (string.IsNullOrEmpty(rtask.Result)) { lastErr = "CydaLio không trả lời"; return false; }
                        lastReply = rtask.Result;
                    }
                }
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                // UnauthorizedAccessException means a pipe server exists but rejected this client,
                // unlike the TimeoutException below, where no server appeared within the timeout.
                denied = true;
                lastErr = "CydaLio đang mở nhưng từ chối kết nối (khác quyền Admin?)";
                return false;
            }
            catch (TimeoutException) { lastErr = "CydaLio chưa mở hoặc không trả lời"; return false; }
            catch (Exception ex) { lastErr = ex.Message; return false; }
        }

        /// <summary>
        /// Delivers the message by making a quick attempt first, then launching CydaLio and polling
        /// the pipe until it answers or the attempts run out.
        /// </summary>
        private static bool Forward(string json)
        {
            // The first try waits only 1 second, so an CydaLio that is already running answers
            // quickly.
            if (Send(json, 1000)) return true;
            // Launching CydaLio makes sense only when no pipe could be reached at all.
            if (denied || connected) return false;   // pipe có đó mà bị từ chối, hoặc đã nối được nhưng lỗi khác
            // CydaLio chưa mở: tự mở rồi nối lại trong ~30 giây.
            string exe = BrowserExt.ExePath;
            // The path is quoted so a folder with spaces still forms one argument in the command
            // line.
            string arg = "\"" + exe + "\" /taifile";
            bool started = false;
            try
            {
                using (var cls = new ManagementClass("Win32_Process"))
                {
                    // WMI Win32_Process.Create gets the full command line and the exe's folder as
                    // working directory; a return value of 0 means the process was created.
                    var r = cls.InvokeMethod("Create", new object[] { arg, Path.GetDirectoryName(exe), null, null });
                    started = r != null && Convert.ToInt32(r) == 0;
                }
            }
            catch { }
            // If WMI threw or returned non-zero, the shell starts the exe instead; if that also
            // fails, the call gives up and lastErr keeps the text from the first Send.
            if (!started)
            {
                try { Process.Start(new ProcessStartInfo(exe, "/taifile") { UseShellExecute = true }); }
                catch { return false; }
            }
            // The sleeps add up to 30 seconds, and each Connect may wait up to another 500 ms, so
            // a CydaLio that never opens the pipe takes roughly 30–60 seconds to give up.
            for (int i = 0; i < 60; i++)             // ~30 giây
            {
                Thread.Sleep(500);
                if (Send(json, 500)) return true;
                if (connected) return false;         // nối được rồi là vấn đề khác (quyền / hết giờ chờ), khỏi đợi lặp
            }
            return false;
        }
    }

    /// <summary>Hướng dẫn cài tiện ích bắt file cho trình duyệt (Chrome/Edge/Cốc Cốc/Brave).</summary>
    public partial class BrowserSetupWindow : Window
    {
        /// <summary>
        /// Good colours the installed state; Warn colours the not-installed state and the paste
        /// hint shown by OpenExt.
        /// </summary>
        static readonly System.Windows.Media.Brush Good = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#00823C");
        static readonly System.Windows.Media.Brush Warn = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#B45309");

        // [tên, exe, đường tương đối dưới thư mục cài, khóa NativeMessagingHosts]
        static readonly string[][] Browsers = new[]
        {
            new[] { "Chrome", "chrome.exe", @"Google\Chrome\Application\chrome.exe", @"Software\Google\Chrome\NativeMessagingHosts\" },
            new[] { "Edge", "msedge.exe", @"Microsoft\Edge\Application\msedge.exe", @"Software\Microsoft\Edge\NativeMessagingHosts\" },
            new[] { "Cốc Cốc", "browser.exe", @"CocCoc\Browser\Application\browser.exe", @"Software\CocCoc\Browser\NativeMessagingHosts\" },
            new[] { "Brave", "brave.exe", @"BraveSoftware\Brave-Browser\Application\brave.exe", @"Software\BraveSoftware\Brave-Browser\NativeMessagingHosts\" },
        };

        /// <summary>
        /// Builds the step-by-step instructions, including the actual BrowserExt.Folder path the
        /// user must pick in Load unpacked.
        /// </summary>
        public BrowserSetupWindow()
        {
            InitializeComponent();
            TxtSteps.Text = "Sau khi tích hợp, khi bấm tải file trên trình duyệt, file sẽ tự chuyển sang CydaLio để tải nhiều luồng.\n" +
                "Chuột phải vào link → \"Tải file bằng TiDownload\". Chuột phải vào biểu tượng TiDownload trên thanh tiện ích → \"Tắt / Bật tự bắt tải xuống\"; bấm biểu tượng để tải video ở trang đang xem.\n" +
                "Video YouTube / Facebook / TikTok: chuột phải vào video → \"Tải video này bằng TiDownload\".\n" +
                "Cần cài \"Bổ trợ tải video\" trong TiDownload; cài trước hay sau khi nạp tiện ích đều được, không phải nạp lại.\n\n" +
                "CÁC BƯỚC (làm 1 lần cho mỗi trình duyệt):\n\n" +
                "  1.  Bấm nút \"1. Cài đặt\" bên dưới (tạo tiện ích + đăng ký với trình duyệt).\n\n" +
                "  2.  Bấm \"2. Mở trang tiện ích\" của trình duyệt anh dùng (mở trong cửa sổ mới).\n" +
                "        Nếu trình duyệt không tự nhảy tới trang Tiện ích (một số bản chặn mở trang nội bộ từ ngoài):\n" +
                "        bấm vào thanh địa chỉ → dán (Ctrl+V) → Enter (địa chỉ đã được chép sẵn khi bấm nút).\n\n" +
                "  3.  Bật công tắc \"Chế độ dành cho nhà phát triển\" (Developer mode) ở góc trang.\n\n" +
                "  4.  Bấm \"Tải tiện ích đã giải nén\" (Load unpacked) → chọn thư mục:\n" +
                "         " + BrowserExt.Folder + "\n" +
                "      (bấm \"Mở thư mục tiện ích\" để xem; đường dẫn đã được sao chép sẵn, chỉ cần dán)\n\n" +
                "  5.  Xong. Thử bấm tải 1 file bất kỳ trên web.\n\n" +
                "LƯU Ý:\n" +
                "  • KHÔNG xóa / di chuyển thư mục tiện ích ở trên, nếu không trình duyệt sẽ tắt tiện ích.\n" +
                "  • Nếu chuyển CydaLio.exe sang chỗ khác: mở lại cửa sổ này và bấm \"1. Cài đặt\" lại.\n" +
                "  • File cần đăng nhập (Google Drive riêng tư, web có tài khoản...) CydaLio dùng phiên đăng nhập của trình duyệt.\n" +
                "  • Nếu CydaLio không tải được, trình duyệt sẽ tự tải như bình thường.";
            // Status is filled on Loaded, and again after install or remove, so it reflects the
            // current registry.
            Loaded += (s, e) => ShowState();
        }

        /// <summary>
        /// Checks the App Paths default value under HKCU, then HKLM, with quotes and spaces
        /// trimmed. Next it tries each relative path under LocalAppData, Program Files and Program
        /// Files (x86). The first existing file wins; with no match it returns null, e.g.
        /// chrome.exe missing from App Paths but present under Program
        /// Files\Google\Chrome\Application returns that full path.
        /// </summary>
        static string? FindBrowserExe(string? exe, string[]? relPaths)
        {
            foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                try
                {
                    using (var k = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exe))
                    {
                        // A missing key or a non-string value becomes "" and is skipped.
                        string v = (k?.GetValue(null) as string ?? "").Trim().Trim('"');
                        if (v != "" && File.Exists(v)) return v;
                    }
                }
                catch { }
            }
            // When the ProgramFiles(x86) variable is absent, its entry is "" and the b != "" test
            // skips it.
            string[] bases = {
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? "" };
            if (relPaths != null)
                foreach (var rel in relPaths)
                    foreach (var b in bases)
                        if (b != "") { string p = Path.Combine(b, rel); if (File.Exists(p)) return p; }
            return null;
        }

        void OpenExt(string exe, string page, string[] relPaths)
        {
            // When the browser is not found, the bare exe name is handed to the shell, which may
            // still resolve it; a failed start shows the address to type by hand and leaves the
            // clipboard alone.
            string path = FindBrowserExe(exe, relPaths) ?? exe;
            // The browser opens about:blank, and the user reaches the extensions page by pasting
            // the address copied below.
            try { Process.Start(new ProcessStartInfo(path, "about:blank") { UseShellExecute = true }); }
            catch
            {
                System.Windows.MessageBox.Show(this, "Không mở được trình duyệt này.\n\nHãy tự mở trình duyệt rồi gõ vào thanh địa chỉ:\n\n" + page, Title,
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Setting the clipboard can throw while another process holds it, so failure is
            // ignored; the label still tells the user what to paste.
            try { System.Windows.Clipboard.SetText(page); } catch { }
            LblState.Text = "Đang mở trang Tiện ích. Nếu chưa thấy trang, bấm vào thanh địa chỉ, dán (Ctrl+V) \"" + page + "\" rồi Enter. (Địa chỉ đã được chép sẵn)";
            LblState.Foreground = Warn;
        }

        void BtnInstall_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // After registering, the extension folder path goes to the clipboard for the Load
                // unpacked step; ShowState runs whether Install succeeded or threw.
                BrowserExt.Install();
                try { System.Windows.Clipboard.SetText(BrowserExt.Folder); } catch { }
                System.Windows.MessageBox.Show(this, "Đã tạo tiện ích và đăng ký với trình duyệt.\n\nĐường dẫn thư mục tiện ích đã được sao chép - làm tiếp bước 2.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { System.Windows.MessageBox.Show(this, "Lỗi: " + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error); }
            ShowState();
        }

        void BtnChrome_Click(object sender, RoutedEventArgs e)
        {
            OpenExt("chrome.exe", "chrome://extensions/", new[] { @"Google\Chrome\Application\chrome.exe" });
        }

        void BtnEdge_Click(object sender, RoutedEventArgs e)
        {
            OpenExt("msedge.exe", "edge://extensions/", new[] { @"Microsoft\Edge\Application\msedge.exe" });
        }

        void BtnCoc_Click(object sender, RoutedEventArgs e)
        {
            OpenExt("browser.exe", "chrome://extensions/", new[] { @"CocCoc\Browser\Application\browser.exe" });
        }

        void BtnBrave_Click(object sender, RoutedEventArgs e)
        {
            OpenExt("brave.exe", "brave://extensions/", new[] { @"BraveSoftware\Brave-Browser\Application\brave.exe" });
        }

        void BtnDir_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The folder is created first, so Explorer can open it even before Install has
                // run; every error is ignored.
                Directory.CreateDirectory(BrowserExt.Folder);
                try { System.Windows.Clipboard.SetText(BrowserExt.Folder); } catch { }
                Process.Start("explorer.exe", "\"" + BrowserExt.Folder + "\"");
            }
            catch { }
        }

        void BtnRemove_Click(object sender, RoutedEventArgs e)
        {
            // The message reminds the user that the extension loaded in the browser must still be
            // removed from its extensions page.
            BrowserExt.Uninstall();
            System.Windows.MessageBox.Show(this, "Đã gỡ đăng ký. Vào trang tiện ích của trình duyệt và bấm \"Xóa\" tiện ích CydaLio để gỡ hẳn.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            ShowState();
        }

        /// <summary>
        /// Lists only browsers found on disk, marking each ✔ when BrowserExt.RegisteredAt reports
        /// its NativeMessagingHosts key and ✘ otherwise, e.g. Chrome registered and Edge not gives
        /// "✔ Chrome   ✘ Edge". With no browser found, the list line is left out.
        /// </summary>
        void ShowState()
        {
            bool inst = BrowserExt.Installed;
            var sb = new System.Text.StringBuilder();
            foreach (var b in Browsers)
            {
                if (FindBrowserExe(b[1], new[] { b[2] }) == null) continue;
                bool reg = BrowserExt.RegisteredAt(b[3]);
                sb.Append((reg ? "✔ " : "✘ ") + b[0] + "   ");
            }
            string list = sb.ToString().Trim();
            LblState.Text = (inst ? "✔ Đã cài đặt. Làm bước 2 → 4 để nạp tiện ích vào trình duyệt." : "Chưa cài đặt - bấm \"1. Cài đặt\".") + (list != "" ? "\nTrình duyệt trên máy:  " + list : "");
            LblState.Foreground = inst ? Good : Warn;
        }
    }
}
