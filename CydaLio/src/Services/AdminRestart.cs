using System;
using System.Windows;
using CydaLio.Core;

namespace CydaLio.Services
{
    /// <summary>
    /// Tính năng nào cần quyền Administrator (tool khôi phục, log Windows, dịch vụ, Defender...)
    /// thì hỏi người dùng rồi mở lại đúng chỗ đó bằng quyền Admin (kèm file đang tải — nếu có).
    /// </summary>
    public static class AdminRestart
    {
        /// <summary>Chưa là Admin → hỏi có mở lại bằng Admin không. true: đang mở lại bằng Admin, bên gọi KHÔNG nên tiếp tục. false: đã là Admin / bị hủy / lỗi.</summary>
        public static bool Ask(string what, string? location = null)
        {
            // Already elevated means nothing to restart; false tells the caller to go on with the
            // feature in this process.
            if (Elevation.IsAdmin) return false;

            var main = Application.Current?.MainWindow as MainWindow;
            var msg = $"\"{what}\" cần quyền Administrator.\n\n" +
                      "Mở lại CydaLio bằng quyền Administrator và quay lại đúng chỗ này?\n" +
                      "(Windows sẽ hỏi xác nhận. File đang tải được lưu và tải tiếp.)";
            // The prompt is owned by the main window only while it is visible; otherwise it is
            // shown unowned so it is not tied to a hidden window.
            var ans = main != null && main.IsVisible
                ? MessageBox.Show(main, msg, "Cần quyền Administrator", MessageBoxButton.YesNo, MessageBoxImage.Warning)
                : MessageBox.Show(msg, "Cần quyền Administrator", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (ans != MessageBoxResult.Yes) return false;

            try
            {
                // An explicit location wins over the main window's current place; with neither, an
                // empty location is passed on.
                if (!SelfRestart.StartRestartAsAdmin(location ?? main?.CurrentLocation ?? "")) return false; // bị hủy UAC
            }
            catch (Exception ex)
            {
                // A failed launch is logged and reported, and this instance keeps running, so the
                // caller gets false as if cancelled.
                CrashLog.Write(ex, "Mở lại CydaLio bằng quyền Admin");
                MessageBox.Show("Không mở lại được bằng quyền Administrator:\n" + ex.Message,
                    "Cần quyền Administrator", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            // Đóng bản hiện tại — bản Admin đang khởi động.
            if (main != null)
                main.Dispatcher.BeginInvoke(((Action)main.ExitForReal));
            else
                Application.Current?.Shutdown();
            // True only after the elevated copy was started; the caller must stop because this
            // instance is closing.
            return true;
        }
    }
}
