using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace CydaLio.Views
{
    /// <summary>Hỏi mật khẩu mở danh sách ISO. check (nếu có) chạy ngoài luồng giao diện: trả null = đúng, không thì lời báo lỗi.</summary>
    internal class IsoPasswordDialog : Window
    {
        /// <summary>
        /// Set only when OK accepts the password. It stays empty after Cancel or a rejected check.
        /// </summary>
        public string Password = "";
        readonly Func<string, string>? _check;
        readonly PasswordBox _box = new PasswordBox { Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(4) };
        readonly TextBlock _err = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        readonly Button _ok = new Button { Content = "Mở", Padding = new Thickness(18, 4, 18, 4), Margin = new Thickness(0, 0, 8, 0), IsDefault = true, FontWeight = FontWeights.Bold };

        /// <summary>
        /// A non-empty error is shown from the start, for example after an earlier wrong password.
        /// </summary>
        public IsoPasswordDialog(string? error, Func<string, string>? check)
        {
            _check = check;
            Title = "Danh sách ISO có mật khẩu";
            Width = 380;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
            SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
            _err.SetResourceReference(TextBlock.ForegroundProperty, "SystemFillColorCriticalBrush");
            _err.Text = error ?? "";
            _err.Visibility = string.IsNullOrEmpty(error) ? Visibility.Collapsed : Visibility.Visible;

            var cancel = new Button { Content = "Hủy", Padding = new Thickness(14, 4, 14, 4), IsCancel = true };
            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0), Children = { _ok, cancel } };
            Content = new StackPanel
            {
                Margin = new Thickness(16),
                Children = { new TextBlock { Text = "Nhập mật khẩu để xem danh sách ISO:", TextWrapping = TextWrapping.Wrap }, _box, _err, row }
            };
            _ok.Click += async (_, _) => await Ok();
            Loaded += (_, _) => _box.Focus();
        }

        private async Task Ok()
        {
            string pass = _box.Password;
            if (_check != null)
            {
                // The check may download links.json, so it runs off the UI thread with the buttons locked.
                _ok.IsEnabled = false;
                _err.Visibility = Visibility.Collapsed;
                string? err;
                // An exception from the check is shown as the error message, and the user can try
                // again.
                try { err = await Task.Run(() => _check(pass)); }
                catch (Exception ex) { err = ex.Message; }
                // Cancel stays enabled during the check, so the window may already be closed. In
                // that case nothing more is done and DialogResult is not set.
                if (!IsVisible) return;
                _ok.IsEnabled = true;
                if (err != null)
                {
                    _err.Text = err;
                    _err.Visibility = Visibility.Visible;
                    // Selecting all lets the next typing replace the rejected password.
                    _box.SelectAll();
                    _box.Focus();
                    return;
                }
            }
            Password = pass;
            // Setting DialogResult closes a window shown with ShowDialog.
            DialogResult = true;
        }
    }
}
