using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CydaLio.Core;
using Microsoft.Win32;

namespace CydaLio.Views
{
    /// <summary>
    /// Cửa sổ "Gửi báo lỗi / góp ý": nội dung, liên hệ, file đính kèm (ảnh chụp cửa sổ nếu có),
    /// mã máy ngẫu nhiên, phiên bản CydaLio và Windows; để tick thì kèm thông tin máy và phần
    /// cuối nhật ký lỗi (xem trước được). Chỉ gửi khi bấm Gửi.
    /// </summary>
    public class FeedbackWindow : Window
    {
        /// <summary>
        /// Các địa chỉ nhận phiếu (multipart/form-data), thử lần lượt như <see cref="UsageStats.Endpoints"/>;
        /// một địa chỉ nhận là đủ.
        /// </summary>
        public static readonly string[] Endpoints =
        {
            "https://feedback.sample-app.example/report",
            "https://feedback2.sample-app.example/report",
        };

        /// <summary>Số ký tự cuối của crash.log gửi kèm.</summary>
        private const int LogTailChars = 6000;

        private readonly TextBox _message = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 120, MaxHeight = 240, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        private readonly TextBox _contact = new();
        private readonly ListBox _files = new() { MinHeight = 44, MaxHeight = 110 };
        private readonly CheckBox _withInfo = new() { Content = "Gửi kèm thông tin máy và nhật ký lỗi", IsChecked = true, Margin = new Thickness(0, 12, 0, 0) };
        private readonly TextBox _preview = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 200, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontFamily = new FontFamily("Consolas"), FontSize = 11 };
        private readonly Button _send = new() { Content = "Gửi", Padding = new Thickness(18, 4, 18, 4), Margin = new Thickness(0, 0, 8, 0), IsDefault = true, FontWeight = FontWeights.Bold };
        private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        /// <summary>
        /// Full paths of the attachments, kept in the same order as the rows of _files, so a list
        /// index points to the same file in both.
        /// </summary>
        private readonly List<string> _attached = new();
        /// <summary>
        /// Started once in the constructor. The preview and every send await this same task, so the
        /// machine info and log are read only once.
        /// </summary>
        private readonly Task<string> _info;

        public FeedbackWindow(string? screenshotPath)
        {
            Title = "Gửi báo lỗi / góp ý";
            Width = 580;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
            SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");

            var panel = new StackPanel { Margin = new Thickness(18) };
            panel.Children.Add(new TextBlock { Text = "Gửi báo lỗi / góp ý", FontSize = 18, FontWeight = FontWeights.SemiBold });
            panel.Children.Add(Hint("Mô tả lỗi gặp phải (đang làm gì, bấm vào đâu) hoặc ý tưởng của bạn."));
            panel.Children.Add(Label("Nội dung"));
            panel.Children.Add(_message);
            panel.Children.Add(Label("Liên hệ (email, Zalo, Telegram... không bắt buộc)"));
            panel.Children.Add(_contact);

            panel.Children.Add(Label("File đính kèm"));
            panel.Children.Add(_files);
            var add = new Button { Content = "Thêm file...", Padding = new Thickness(12, 3, 12, 3), Margin = new Thickness(0, 6, 8, 0) };
            var remove = new Button { Content = "Bỏ file đã chọn", Padding = new Thickness(12, 3, 12, 3), Margin = new Thickness(0, 6, 0, 0) };
            add.Click += (_, _) => AddFiles();
            remove.Click += (_, _) =>
            {
                if (_files.SelectedIndex < 0) return;
                // The index is valid here only because RefreshFiles rebuilds every row from
                // _attached in order.
                _attached.RemoveAt(_files.SelectedIndex);
                RefreshFiles();
            };
            panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { add, remove } });
            // The screenshot taken from the main window's camera button comes pre-attached.
            if (!string.IsNullOrEmpty(screenshotPath) && File.Exists(screenshotPath)) _attached.Add(screenshotPath);
            RefreshFiles();

            panel.Children.Add(_withInfo);
            panel.Children.Add(new Expander { Header = "Xem trước thông tin gửi kèm", Margin = new Thickness(0, 6, 0, 0), Content = _preview });
            // These three values go into every report, whether or not the checkbox is ticked.
            panel.Children.Add(Hint("Luôn gửi kèm: mã máy ngẫu nhiên " + UsageStats.MachineId() + ", CydaLio " + CrashLog.AppVersion
                                    + ", " + UsageStats.WindowsVersion() + "."));

            var close = new Button { Content = "Đóng", Padding = new Thickness(14, 4, 14, 4), IsCancel = true };
            close.Click += (_, _) => Close();
            _send.Click += async (_, _) => await SendAsync();
            var bottom = new DockPanel { Margin = new Thickness(0, 16, 0, 0), LastChildFill = true };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Children = { _send, close } };
            DockPanel.SetDock(buttons, Dock.Right);
            bottom.Children.Add(buttons);
            bottom.Children.Add(_status);
            panel.Children.Add(bottom);
            Content = panel;

            // Machine info and the log tail are read off the UI thread once, for the preview and
            // for sending.
            _preview.Text = "Đang đọc thông tin máy...";
            _info = Task.Run(BuildInfo);
            // If BuildInfo has already finished, the preview is filled at once.
            Loaded += async (_, _) => _preview.Text = await _info;
        }

        private void AddFiles()
        {
            var dlg = new OpenFileDialog { Title = "Chọn file đính kèm", Multiselect = true };
            if (dlg.ShowDialog(this) != true) return;
            foreach (var f in dlg.FileNames)
                if (!_attached.Contains(f, StringComparer.OrdinalIgnoreCase)) _attached.Add(f);
            RefreshFiles();
        }

        private void RefreshFiles()
        {
            _files.Items.Clear();
            // Only the file name is shown. Two files with the same name from different folders
            // look alike but stay separate entries.
            foreach (var f in _attached) _files.Items.Add(Path.GetFileName(f));
        }

        private async Task SendAsync()
        {
            // A message of only whitespace counts as empty.
            var message = _message.Text.Trim();
            if (message.Length == 0)
            {
                ShowStatus("Hãy nhập nội dung trước khi gửi.", true);
                _message.Focus();
                return;
            }
            // Disabled before the first await, so further clicks cannot start a second send while
            // this one runs.
            _send.IsEnabled = false;
            ShowStatus("Đang gửi...", false);
            // When ticked, this waits for BuildInfo if it is still running. When unticked, the
            // info is neither awaited nor sent.
            string? info = _withInfo.IsChecked == true ? await _info : null;
            var fields = new List<KeyValuePair<string, string>>
            {
                new("id", UsageStats.MachineId()),
                new("app", CrashLog.AppVersion),
                new("os", UsageStats.WindowsVersion()),
                new("message", message),
                new("contact", _contact.Text.Trim()),
            };
            if (info != null) fields.Add(new("info", info));
            // A copy, so the background send does not see files added or removed in the meantime.
            var files = _attached.ToList();

            // Runs on the thread pool. The await resumes on the UI thread, so the status and
            // button can be updated afterwards.
            string? error = await Task.Run(() => PostAsync(fields, files));
            if (error == null)
            {
                ShowStatus("Đã gửi. Cảm ơn bạn đã góp ý!", false);
                _send.Content = "Đã gửi";
                return; // giữ nút tắt: tránh gửi trùng
            }
            ShowStatus("Không gửi được: " + error, true);
            _send.IsEnabled = true;
        }

        /// <summary>Thử lần lượt từng địa chỉ; null khi một địa chỉ nhận phiếu, không thì lỗi cuối cùng.</summary>
        private static async Task<string?> PostAsync(List<KeyValuePair<string, string>> fields, List<string> files)
        {
            // Returned as is only when Endpoints is empty.
            string error = "không có địa chỉ nhận.";
            // The 60-second timeout applies to each request, so with two addresses a failing send
            // can take about two minutes.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            foreach (var url in Endpoints)
            {
                // The content is built again for each address, because a sent request disposes
                // its file streams.
                using var form = new MultipartFormDataContent();
                foreach (var f in fields) form.Add(new StringContent(f.Value, Encoding.UTF8), f.Key);
                try
                {
                    foreach (var path in files)
                        form.Add(new StreamContent(File.OpenRead(path)), "files", Path.GetFileName(path));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // An unreadable attachment stops the whole send instead of trying the next
                    // address, since every address would need the same file. Streams already added
                    // are disposed with the form.
                    return "không đọc được file đính kèm (" + ex.Message + ").";
                }
                try
                {
                    using var resp = await http.PostAsync(url, form).ConfigureAwait(false);
                    if (resp.IsSuccessStatusCode) return null;
                    // A non-success status is remembered, and the next address is tried.
                    error = "máy chủ trả lỗi " + (int)resp.StatusCode + ".";
                }
                catch (Exception ex)
                {
                    // HttpClient reports its timeout as a TaskCanceledException.
                    error = ex is TaskCanceledException ? "hết thời gian chờ." : ex.Message;
                }
            }
            // Only the error from the last address tried is reported.
            return error;
        }

        /// <summary>Hãng / model, CPU, RAM, độ phân giải màn hình và phần cuối crash.log.</summary>
        private static string BuildInfo()
        {
            var sb = new StringBuilder();
            // The BIOS lookup is best effort. A missing value gives an empty name, and a registry
            // error drops the line.
            try
            {
                using var bios = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
                sb.AppendLine("Máy: " + (bios?.GetValue("SystemManufacturer") as string ?? "").Trim()
                              + " " + (bios?.GetValue("SystemProductName") as string ?? "").Trim());
            }
            catch { }
            sb.AppendLine("CPU: " + LiveStats.CpuName);
            // Bytes are converted to GiB with one decimal: 17179869184 bytes gives "16 GB".
            sb.AppendLine($"RAM: {GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1073741824.0:0.#} GB");
            try
            {
                // If the displays cannot be read, this line is left out.
                sb.AppendLine("Màn hình: " + string.Join(", ", Displays.Read().Select(d => $"{d.Width}x{d.Height} {d.Hz}Hz")));
            }
            catch { }

            sb.AppendLine();
            sb.AppendLine("--- Nhật ký lỗi (phần cuối crash.log) ---");
            try
            {
                var log = Path.Combine(SetupDirs.DefaultRoot, "crash.log");
                string text = "";
                if (File.Exists(log))
                {
                    // The log may be appended to by this process at the same time, so it is
                    // opened with shared write access.
                    using var fs = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using var reader = new StreamReader(fs, Encoding.UTF8);
                    // The whole log is read into memory, and only the tail is kept.
                    text = reader.ReadToEnd();
                }
                if (text.Length > LogTailChars)
                {
                    // For example, a 10000-character log keeps its last 6000 characters, then
                    // drops everything up to and including the first line break. With no line
                    // break, the cut text is kept as is.
                    text = text.Substring(text.Length - LogTailChars);
                    // Starts at the next full line so the first entry shown is not cut mid-line.
                    int nl = text.IndexOf('\n');
                    if (nl >= 0) text = text.Substring(nl + 1);
                }
                // A missing or empty log shows "(trống)".
                sb.Append(text.Length == 0 ? "(trống)" : text);
            }
            catch (Exception ex) { sb.Append("(không đọc được: " + ex.Message + ")"); }
            return sb.ToString();
        }

        private void ShowStatus(string text, bool error)
        {
            _status.Text = text;
            // A resource reference is used so the colour follows a theme change.
            _status.SetResourceReference(TextBlock.ForegroundProperty, error ? "SystemFillColorCriticalBrush" : "TextFillColorSecondaryBrush");
        }

        private static TextBlock Label(string text)
            => new() { Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 4) };

        private static TextBlock Hint(string text)
        {
            var t = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
            t.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            return t;
        }
    }
}
