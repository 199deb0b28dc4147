/*
 * Shows a modal quality picker for video downloads and reports the choice through public fields
 * once it closes with DialogResult true. With no URL it offers fixed height levels plus best and
 * MP3. With a URL it disables the download button and, once the window has loaded, probes the
 * video's formats on a worker thread and lists them. If probing yields fewer than two formats, it
 * falls back to the fixed levels. The OK handler turns the checked radio button's Tag into Result
 * and, when remembering is ticked, maps the choice onto a reusable level.
 */
using System.Windows.Controls;
using System.Windows;
using Wpf.Ui.Controls;
using System;
using System.Linq;

namespace CydaLio.Views
{
    /// <summary>Hỏi chất lượng tải video. url == null → mức chung.</summary>
    internal class VideoQualityWindow : Window
    {
        /// <summary>
        /// Stays empty unless OK is clicked with an option checked, and may end with a "|h264"
        /// suffix for generic choices.
        /// </summary>
        public string Result = "";
        public bool Remember;
        public bool RememberH264;
        /// <summary>
        /// Filled only when Remember is set: the generic Tag as picked, or for a probed format a
        /// level from Levels or "best" derived from its height.
        /// </summary>
        public string RememberLevel = "";
        // Mức chiều cao chung khi chỉ cho chọn tay (không đọc/bỏ qua).
        private static readonly int[] Levels = { 2160, 1440, 1080, 720, 480, 360 };

        private readonly string _url;
        private readonly StackPanel _opts = new();
        private readonly TextBlock _head = new() { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) };
        private readonly TextBlock _sub = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
        private readonly CheckBox _h264 = new() { Content = "Ưu tiên H.264 (phát được trên mọi máy)", Margin = new Thickness(0, 10, 0, 0) };
        private readonly CheckBox _remember = new() { Content = "Ghi nhớ lựa chọn này, lần sau không hỏi lại", Margin = new Thickness(0, 10, 0, 0), ToolTip = "Lần sau tự tải theo mức đã chọn (video không có đúng mức thì lấy mức cao nhất bên dưới).\nĐổi lại ở ô \"Chất lượng video\" trong TiDownload." };
        private readonly System.Windows.Controls.Button _ok = new() { Content = "Tải", Padding = new Thickness(18, 4, 18, 4), Margin = new Thickness(0, 0, 8, 0), IsDefault = true, FontWeight = FontWeights.Bold };

        public VideoQualityWindow(string url, int count, bool h264)
        {
            _url = url;
            Title = "Chọn chất lượng video";
            Width = 460;
            SizeToContent = SizeToContent.Height;
            MaxHeight = 620;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ShowInTaskbar = false;
            SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
            SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
            _sub.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            _h264.IsChecked = h264;
            var cancel = new System.Windows.Controls.Button { Content = "Hủy", Padding = new Thickness(14, 4, 14, 4), IsCancel = true };
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
            row.Children.Add(_ok);
            row.Children.Add(cancel);
            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(_head);
            panel.Children.Add(_sub);
            panel.Children.Add(new ScrollViewer { Content = _opts, MaxHeight = 380, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            panel.Children.Add(_h264);
            panel.Children.Add(_remember);
            panel.Children.Add(row);
            Content = panel;
            _ok.Click += (_, _) =>
            {
                // The shared group keeps at most one option checked, and with none checked the
                // click does nothing and the dialog stays open.
                System.Windows.Controls.RadioButton? sel = _opts.Children.OfType<System.Windows.Controls.RadioButton>().FirstOrDefault(x => x.IsChecked == true);
                if (sel == null) return;
                Result = (string)sel.Tag;
                // Tags starting with "f:" are treated as probed formats, and only the other tags
                // get the H.264 preference appended as a suffix.
                bool cap = !Result.StartsWith("f:", StringComparison.Ordinal);
                // The checkbox counts only while visible, so it is ignored for a successfully
                // probed list, and it never applies to MP3.
                bool h264 = _h264.Visibility == Visibility.Visible && _h264.IsChecked == true && Result != "mp3";
                if (cap && h264) Result += "|h264";
                if (_remember.IsChecked == true)
                {
                    Remember = true;
                    if (cap)
                    {
                        RememberLevel = (string)sel.Tag;
                        RememberH264 = h264;
                    }
                    else
                    {
                        int height = (int)sel.DataContext;
                        // Levels is in descending order, so the first entry not above the height
                        // is the nearest lower level. For example, 1200 gives 1080 and 2160 gives
                        // 2160. A height of 240 or 0 finds nothing and falls back to 360, and
                        // anything above 2160 is remembered as best.
                        RememberLevel = height <= Levels[0]
                            ? (Levels.FirstOrDefault(x => x <= height) is var lv && lv > 0) ? lv.ToString() : Levels[^1].ToString()
                            : "best";
                        // For probed formats the H.264 preference is read from the option's label,
                        // since the checkbox is hidden then.
                        RememberH264 = ((string)sel.Content).Contains("H.264");
                    }
                }
                DialogResult = true;
            };

            if (url == null)
            {
                _head.Text = "Chọn chất lượng cho " + count + " video";
                _sub.Text = "Video không có đúng mức đã chọn thì lấy mức cao nhất bên dưới.";
                ShowGeneric();
            }
            else
            {
                // Đọc chất lượng thật của đúng video.
                _head.Text = "Đang đọc thông tin video...";
                _sub.Text = url;
                _h264.Visibility = Visibility.Collapsed;
                // Kept disabled until probing finishes, so nothing can be confirmed before the
                // options exist.
                _ok.IsEnabled = false;
                // Probing starts on Loaded so the window first appears with the waiting text.
                Loaded += async (_, _) => await LoadFormats();
            }
        }

        private async System.Threading.Tasks.Task LoadFormats()
        {
            string title = "", err = null;
            // The lambda writes the out values on the worker thread, and they are read only after
            // the await has resumed.
            var list = await System.Threading.Tasks.Task.Run(() => VideoDl.Probe(_url, out title, out err));
            // If the window was closed while probing, the results are dropped.
            if (!IsVisible) return;
            _ok.IsEnabled = true;
            // One format or none counts as a failed probe, and the H.264 box is shown again
            // because the generic tags use it.
            if (list == null || list.Count <= 1)
            {
                _head.Text = "Không đọc được danh sách chất lượng của video này";
                _sub.Text = (err ?? "Không thấy định dạng video nào.") + "\nVẫn có thể chọn mức chung bên dưới.";
                _h264.Visibility = Visibility.Visible;
                ShowGeneric();
                return;
            }
            _head.Text = title != "" ? title : "Chọn chất lượng video";
            _sub.Text = "Dung lượng là ước tính. Bản H.264 phát được trên mọi máy; VP9 / AV1 nét hơn ở cùng dung lượng nhưng máy cũ có thể không phát được.";
            // The default pick is the first H.264 format with a known height up to 1080, or else
            // the first format.
            VideoDl.VideoFmt? def = list.FirstOrDefault(x => x.Height <= 1080 && x.Height > 0 && x.Label.Contains("H.264")) ?? list[0];
            // Casting to object forces a reference comparison, so only that exact instance is
            // pre-checked.
            foreach (VideoDl.VideoFmt f in list) Add(f.Label, f.Quality, (object)f == (object)def, f.Height);
        }

        private void ShowGeneric()
        {
            // Clearing first lets the fallback path call this again without duplicating options.
            _opts.Children.Clear();
            Add("Tốt nhất", "best", false);
            // 1080 is the pre-checked default among the generic levels.
            foreach (int lv in Levels) Add(lv + "p", lv.ToString(), lv == 1080);
            Add("Chỉ âm thanh (MP3)", "mp3", false);
        }

        private void Add(string text, string q, bool check, int height = 0)
        {
            // DataContext carries the format height, which is 0 for generic entries, and the OK
            // handler reads it back when remembering a probed format.
            _opts.Children.Add(new System.Windows.Controls.RadioButton { Content = text, Tag = q, IsChecked = check, GroupName = "q", Margin = new Thickness(0, 3, 0, 3), DataContext = height });
        }
    }
}
