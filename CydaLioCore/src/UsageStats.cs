using System.Net.Http;
using System.Text.Json;

namespace CydaLio.Core
{
    /// <summary>
    /// Đếm lượt cài/dùng CydaLio — GỬI TỐI THIỂU, KHÔNG định danh người dùng.
    ///
    /// Sau khi khởi động (và định kỳ sau đó), app gửi 1 gói JSON
    /// <code>{ id, app, os }</code> — mã ẩn danh ngẫu nhiên của máy, phiên bản app
    /// và phiên bản Windows. Không gửi serial máy, phần cứng hay tên người dùng.
    ///
    /// App thử lần lượt từng URL trong <see cref="Endpoints"/>; gói tin giống nhau
    /// ở mọi địa chỉ, một địa chỉ nhận là đủ.
    /// </summary>
    public static class UsageStats
    {
        /// <summary>
        /// Các endpoint thu thống kê. Header <c>Content-Type: application/json</c>
        /// và một JSON object chứa id ẩn danh, phiên bản app, OS.
        /// </summary>
        public static readonly string[] Endpoints =
        {
            "https://stats.sample-app.example/ping",
            "https://stats.sample-user.workers.dev/ping",
        };

        /// Đặt là 0 để tắt thu thập thống kê khi người dùng không muốn chia sẻ.
        private const string EnabledSetting = "SendUsage";
        private const string IdSetting = "UsageId";

        /// Khoảng cách giữa các lần gửi.
        private static readonly TimeSpan Interval = TimeSpan.FromHours(12);

        private static System.Threading.Timer? _timer;

        /// <summary>Người dùng có cho phép thu thập thống kê ẩn danh không
        ///   (mặc định có). Tắt từ Cài đặt có hiệu lực ngay cả ở phiên đang chạy.</summary>
        public static bool Enabled
        {
            // Any stored value other than "0", including no value at all, counts as enabled, so
            // collection is on by default.
            get => AppSettings.GetString(EnabledSetting) != "0";
            set => AppSettings.SetString(EnabledSetting, value ? "1" : "0");
        }

        /// <summary>Bật bộ đếm khi ứng dụng khởi động. Không làm được → bỏ qua lặng lẽ.</summary>
        public static void Start()
        {
            // A second call while the timer exists does nothing, and with no endpoints no timer is
            // created.
            if (_timer != null || Endpoints.Length == 0) return;
            // The first send comes 15 seconds after start, then every 12 hours; the returned task
            // is discarded, so failures never reach the timer.
            _timer = new System.Threading.Timer(_ => _ = SendAsync(), null,
                TimeSpan.FromSeconds(15), Interval);
        }

        /// <summary>Mã ẩn danh của máy — tạo một lần rồi lưu trong cài đặt (chỉ
        ///   GUID, không ghi serial phần cứng). Dùng để đếm theo máy riêng biệt.</summary>
        public static string MachineId()
        {
            var saved = AppSettings.GetString(IdSetting);
            // A stored ID is reused only if it is exactly 32 hex digits; anything else is replaced
            // and saved.
            if (saved != null && saved.Length == 32 && saved.All(Uri.IsHexDigit))
                return saved.ToLowerInvariant();
            saved = Guid.NewGuid().ToString("N"); // 32 ký tự hex
            AppSettings.SetString(IdSetting, saved);
            return saved;
        }

        /// <summary>
        /// Phiên bản Windows — chỉ string chung chung kiểu “Windows 11 23H2 (22631)”.
        /// Đọc từ registry local, không gửi request.
        /// </summary>
        public static string WindowsVersion()
        {
            try
            {
                using var key = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine,
                    Microsoft.Win32.RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                var build = key?.GetValue("CurrentBuildNumber") as string ?? "";
                var release = key?.GetValue("DisplayVersion") as string ?? key?.GetValue("ReleaseId") as string ?? "";
                int.TryParse(build, out var buildNum);
                // Builds from 22000 up are reported as Windows 11; an unparsable build stays 0 and
                // reads as Windows 10.
                var w11 = buildNum >= 22000;
                // With an empty release the double space collapses, e.g. "Windows 10  (19045)"
                // becomes "Windows 10 (19045)".
                return $"{(w11 ? "Windows 11" : "Windows 10")} {release} ({build})".Replace("  ", " ");
            }
            catch { return Environment.OSVersion.VersionString; }
        }

        private static async Task SendAsync()
        {
            // Checked on every tick, so turning the setting off stops later sends in the running
            // session.
            if (!Enabled || Endpoints.Length == 0) return;
            var body = JsonSerializer.Serialize(new { id = MachineId(), app = CrashLog.AppVersion, os = WindowsVersion() });
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            foreach (var url in Endpoints)
            {
                try
                {
                    using var resp = await http.PostAsync(url,
                        new StringContent(body, System.Text.Encoding.UTF8, "application/json")).ConfigureAwait(false);
                    // A non-success status falls through to the next endpoint, the same as an
                    // exception.
                    if (resp.IsSuccessStatusCode) return; // đạt 1 nguồn là đủ
                }
                catch { /* thử địa chỉ kế tiếp */ }
            }
        }
    }
}
