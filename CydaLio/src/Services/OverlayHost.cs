using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace CydaLio.Services
{
    // Cửa sổ nhỏ luôn nằm trên cùng cho StressOverlay; chạy trên luồng UI riêng của nó,
    // đọc lại các dòng từ provider khoảng mỗi giây.
    internal sealed class OverlayHost : Window
    {
        readonly Func<string[]> provider;
        readonly TextBlock text;
        readonly DispatcherTimer timer;

        public OverlayHost(bool compact, Func<string[]> provider)
        {
            this.provider = provider;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            ShowActivated = false;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;

            text = new TextBlock
            {
                Foreground = Brushes.White,
                FontFamily = new FontFamily("Consolas"),
                FontSize = compact ? 11 : 13,
            };
            Content = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(200, 15, 23, 42)),
                CornerRadius = new CornerRadius(6),
                Padding = compact ? new Thickness(6, 3, 6, 3) : new Thickness(10, 6, 10, 6),
                Child = text
            };

            // Góc trên bên phải vùng làm việc, sau khi đã biết kích thước.
            Loaded += (s, e) => { Refresh(); Place(); };
            SizeChanged += (s, e) => Place();

            timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += (s, e) => Refresh();
            timer.Start();
            Closed += (s, e) => timer.Stop();
        }

        void Refresh()
        {
            try { text.Text = string.Join(Environment.NewLine, provider?.Invoke() ?? Array.Empty<string>()); }
            catch { /* provider lỗi: giữ nội dung cũ */ }
        }

        void Place()
        {
            var wa = SystemParameters.WorkArea;
            Left = wa.Right - ActualWidth - 12;
            Top = wa.Top + 12;
        }
    }
}
