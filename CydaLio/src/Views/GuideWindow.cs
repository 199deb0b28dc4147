using System.Windows;
using System.Windows.Controls;

namespace CydaLio.Views
{
    /// <summary>Cửa sổ hướng dẫn từng bước (mục "Hướng dẫn sử dụng" trong Cập nhật).</summary>
    internal class GuideWindow : Window
    {
        /// <summary>
        /// Private: windows are built only through static factories such as Telegram. Steps are
        /// numbered from 1 in array order. An empty array shows only the title, the intro and the
        /// Close button.
        /// </summary>
        private GuideWindow(string title, string intro, string[] steps)
        {
            Title = title;
            Width = 520;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
            SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");

            var panel = new StackPanel { Margin = new Thickness(18) };
            panel.Children.Add(new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            var sub = new TextBlock { Text = intro, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 8) };
            sub.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            panel.Children.Add(sub);
            for (int i = 0; i < steps.Length; i++)
            {
                var row = new Grid { Margin = new Thickness(0, 8, 0, 0) };
                // The number column has a fixed width of 28, so wrapped step text stays aligned.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var num = new TextBlock { Text = (i + 1) + ".", FontWeight = FontWeights.SemiBold };
                num.SetResourceReference(TextBlock.ForegroundProperty, "AccentTextFillColorPrimaryBrush");
                var text = new TextBlock { Text = steps[i], TextWrapping = TextWrapping.Wrap, LineHeight = 20 };
                Grid.SetColumn(text, 1);
                row.Children.Add(num);
                row.Children.Add(text);
                panel.Children.Add(row);
            }
            var close = new Button
            {
                Content = "Đóng",
                Padding = new Thickness(18, 4, 18, 4),
                Margin = new Thickness(0, 16, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                IsCancel = true,
                IsDefault = true
            };
            close.Click += (_, _) => Close();
            panel.Children.Add(close);
            Content = panel;
        }

        /// <summary>Hướng dẫn gửi AnyDesk ID của máy cần hỗ trợ qua Telegram.</summary>
        public static Window Telegram() => new GuideWindow(
            "Gửi AnyDesk ID về Telegram",
            "Cần hỗ trợ từ xa: gửi AnyDesk ID của máy này qua Telegram để kỹ thuật viên kết nối vào.",
            new[]
            {
                "Cài AnyDesk nếu máy chưa có (tải tại anydesk.com), rồi mở AnyDesk.",
                "Ở khung \"Chỗ làm việc này\" (This Desk) là dãy số AnyDesk ID của máy. Bấm vào dãy số để chép.",
                "Mở Telegram (ứng dụng hoặc web.telegram.org), vào cuộc trò chuyện với kỹ thuật viên (nút \"Nhắn qua Telegram\" ở mục Báo lỗi / góp ý).",
                "Dán AnyDesk ID (Ctrl+V) và mô tả ngắn lỗi đang gặp, rồi gửi.",
                "Giữ AnyDesk mở. Khi có yêu cầu kết nối, bấm \"Chấp nhận\" (Accept) để kỹ thuật viên vào máy.",
            });
    }
}
