/*
 * Lets the user pick a start time and/or a stop time for batch downloads and returns them through
 * StartAt and StopAt, with DateTime.MinValue meaning "no time set". The constructor pre-fills the
 * checkboxes and text from the passed values. OK parses each checked box through Next, which turns
 * loose input into the next future occurrence, then moves the stop past the start. Clear returns
 * both unset, and the caller should read the fields only after DialogResult is true.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace CydaLio.Views
{
    /// <summary>Hẹn giờ tải hàng loạt: bắt đầu lúc ... / dừng lúc ...</summary>
    internal class ScheduleWindow : Window
    {
        /// <summary>
        /// Results of the dialog; MinValue means that side of the schedule is off, both after Clear
        /// and when its box was unchecked at OK.
        /// </summary>
        public DateTime StartAt = DateTime.MinValue;
        public DateTime StopAt = DateTime.MinValue;
        readonly CheckBox _chkStart = new CheckBox
        {
            Content = "Bắt đầu tải lúc",
            VerticalAlignment = VerticalAlignment.Center,
            Width = 140,
        };
        readonly CheckBox _chkStop = new CheckBox
        {
            Content = "Dừng tải lúc",
            VerticalAlignment = VerticalAlignment.Center,
            Width = 140,
        };
        readonly TextBox _txtStart = new TextBox { Width = 80, TextAlignment = TextAlignment.Center, Padding = new Thickness(2) };
        readonly TextBox _txtStop = new TextBox { Width = 80, TextAlignment = TextAlignment.Center, Padding = new Thickness(2) };
        readonly TextBlock _err = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

        public ScheduleWindow(DateTime startAt, DateTime stopAt)
        {
            Title = "Hẹn giờ tải";
            Width = 420;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
            SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
            _err.SetResourceReference(TextBlock.ForegroundProperty, "SystemFillColorCriticalBrush");
            _chkStart.IsChecked = startAt != DateTime.MinValue;
            _chkStop.IsChecked = stopAt != DateTime.MinValue;
            // The default texts of 23:00 and 06:00 are assigned before the TextChanged handlers
            // are attached, so pre-filling does not tick either checkbox.
            _txtStart.Text = (startAt != DateTime.MinValue
                ? startAt : DateTime.Today.AddHours(23)).ToString("HH:mm");
            _txtStop.Text = (stopAt != DateTime.MinValue
                ? stopAt : DateTime.Today.AddHours(6)).ToString("HH:mm");
            // tích tự động khi gõ giờ
            _txtStart.TextChanged += (_, _) => _chkStart.IsChecked = true;
            _txtStop.TextChanged += (_, _) => _chkStop.IsChecked = true;

            var hint = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 12, 0, 0),
                Text = "• Nhập giờ dạng 23:00. Giờ đã qua trong hôm nay thì tính là ngày mai."
                    + "\n• Bắt đầu: file đang tải vẫn tải tiếp; file đang chờ và file thêm sau đợi đến giờ mới tải."
                    + "\n• Dừng: đến giờ thì mọi file tạm dừng (bấm Tải tiếp để tải lại)."
                    + "\n• CydaLio phải đang chạy (có thể ẩn ở khay hệ thống).",
            };
            hint.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");

            var ok = new Button
            {
                Content = "Đặt hẹn giờ",
                Padding = new Thickness(14, 4, 14, 4),
                Margin = new Thickness(0, 0, 8, 0),
                IsDefault = true,
                FontWeight = FontWeights.Bold
            };
            var clear = new Button
            {
                Content = "Bỏ hẹn giờ",
                Padding = new Thickness(12, 4, 12, 4),
                Margin = new Thickness(0, 0, 8, 0)
            };
            var cancel = new Button { Content = "Hủy", Padding = new Thickness(14, 4, 14, 4), IsCancel = true };
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0),
                Children = { ok, clear, cancel }
            };
            var panel = new StackPanel
            {
                Margin = new Thickness(16),
                Children =
                {
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Children = { _chkStart, _txtStart }
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Margin = new Thickness(0, 8, 0, 0),
                        Children = { _chkStop, _txtStop }
                    },
                    _err, hint, row
                }
            };
            this.Content = panel;

            clear.Click += (_, _) =>
            {
                // Clearing still sets DialogResult true, so the caller can tell "remove the
                // schedule" apart from Cancel, which leaves DialogResult unset.
                StartAt = StopAt = DateTime.MinValue;
                DialogResult = true;
            };
            ok.Click += (_, _) =>
            {
                DateTime s = DateTime.MinValue, st = DateTime.MinValue;
                if (_chkStart.IsChecked == true && !Next(_txtStart.Text, out s))
                {
                    _err.Text = "Giờ bắt đầu không hợp lệ (ví dụ 23:00).";
                    // Returning without setting DialogResult keeps the dialog open with the error
                    // shown, so the user can correct the time.
                    return;
                }
                if (_chkStop.IsChecked == true && !Next(_txtStop.Text, out st))
                {
                    _err.Text = "Giờ dừng không hợp lệ (ví dụ 06:00).";
                    return;
                }
                // dừng phải SAU giờ bắt đầu; nếu ngắn hơn thì mang sang ngày mai
                if (s != DateTime.MinValue && st != DateTime.MinValue && st <= s)
                {
                    // Each time was already pushed to its next occurrence, so the stop can land
                    // before the start. For example, at 22:00 a start of 21:00 becomes tomorrow
                    // 21:00 while a stop of 23:00 stays today 23:00, so the stop moves to tomorrow
                    // 23:00.
                    st = st.AddDays(1);
                }
                StartAt = s;
                StopAt = st;
                DialogResult = true;
            };
        }

        /// <summary>Giờ hôm nay HH:mm; nếu đã qua thì ngày mai.</summary>
        static bool Next(string txt, out DateTime t)
        {
            t = DateTime.MinValue;
            // Normalising lets "23h30", "23.30" and "23:30" all read as "23:30", and trailing
            // separators are dropped, so "23h" becomes "23".
            string s = (txt ?? "").Trim().ToLowerInvariant().Replace("h", ":").Replace(".", ":").TrimEnd(':');
            int h, m = 0;
            var parts = s.Split(':');
            // Only a bare number of three or more digits is split into hours and minutes.
            // Examples: "2300" gives 23:00 and "930" gives 9:30, while "23" or "7" fall to the
            // branch below as hours with zero minutes.
            if (parts.Length == 1 && s.Length >= 3 && int.TryParse(s, out int n))
            {
                // 2300 -> 23:00
                h = n / 100;
                m = n % 100;
            }
            else if (!int.TryParse(parts[0], out h)
                || (parts.Length > 1 && parts[1] != "" && !int.TryParse(parts[1], out m)))
            {
                // Fails on empty input or a part that is not a number; an empty minute part such
                // as "7:" would already have been trimmed away.
                return false;
            }
            // Out-of-range values are rejected here. For example, "2399" gives minute 99, and
            // "-100" gives hour -1.
            if (h < 0 || h > 23 || m < 0 || m > 59)
            {
                return false;
            }
            t = DateTime.Today.AddHours(h).AddMinutes(m);
            // A time equal to the current moment also counts as passed, so the result is always
            // strictly in the future, and at most one day ahead.
            if (t <= DateTime.Now)
            {
                t = t.AddDays(1);
            }
            return true;
        }
    }
}
