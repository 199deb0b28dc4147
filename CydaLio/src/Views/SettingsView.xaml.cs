using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CydaLio.Core;
using CydaLio.Services;

namespace CydaLio.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Keeps the SelectionChanged handlers from saving the values the constructor assigns. It is
    /// cleared only after every control has been filled.
    /// </summary>
    private bool _loading = true;

    public SettingsView()
    {
        InitializeComponent();
        ThemeToggle.IsChecked = ThemeService.Current == Wpf.Ui.Appearance.ApplicationTheme.Dark;
        var choices = ThemeService.BackdropChoices
            .Select(c => new BackdropChoice(c.Item1, c.Item2)).ToList();
        BackdropBox.ItemsSource = choices;
        // Falls back to the first choice when the current backdrop is not in the list. This
        // assumes BackdropChoices is never empty.
        BackdropBox.SelectedItem = choices.FirstOrDefault(c => c.Type == ThemeService.Backdrop) ?? choices[0];

        // Công tắc "Chạy dưới nền" bám theo TrayService (có thể đổi từ khay).
        SyncBackgroundToggle();
        // Event handlers may run off the UI thread, so the toggle update is marshalled through the
        // Dispatcher before it touches BackgroundToggle.
        Action sync = () => Dispatcher.BeginInvoke(new Action(SyncBackgroundToggle));
        // Unsubscribing first keeps the handler from being added twice when the view is loaded
        // more than once. Syncing again catches changes made while the view was unloaded.
        Loaded += (_, _) => { TrayService.Changed -= sync; TrayService.Changed += sync; SyncBackgroundToggle(); };
        Unloaded += (_, _) => TrayService.Changed -= sync;
        UsageToggle.IsChecked = UsageStats.Enabled;

        var admin = AppSettings.GetString("AdminChoice") ?? "";
        // An empty or unknown stored value maps to index 0 ("ask every time"), matching the empty
        // Tag on that item.
        AdminChoiceBox.SelectedIndex = admin == "admin" ? 1 : admin == "normal" ? 2 : 0;

        DriveBox.ItemsSource = TiDirs.AvailableDrives();
        DriveBox.SelectedItem = TiDirs.RootDrive;
        RefreshRootPath();

        // Chế độ USB (CydaLio nằm trên USB mà chưa bật) phải rà ổ để xác nhận có phải USB không,
        // tạo nguy cơ WMI đứng giữa lúc vẽ card: khi đó giấu card đi (phần còn lại của tab vẫn dùng được, không kẹt),
        // xong viec rồi mới hiện sau.
        ShowUsbMode();

        // Theme có thể đổi từ nơi khác: mỗi lần tab hiện lại thì đồng bộ công tắc.
        Loaded += (_, _) => ThemeToggle.IsChecked = ThemeService.Current == Wpf.Ui.Appearance.ApplicationTheme.Dark;

        // Handlers run normally from here on, so only user changes are persisted.
        _loading = false;
    }

    private void SyncBackgroundToggle() => BackgroundToggle.IsChecked = TrayService.Enabled;

    private void ShowUsbMode()
    {
        if (Portable.IsOn)
        {
            BackgroundCard.Visibility = Visibility.Collapsed;
            UsbCard.Visibility = Visibility.Visible;
            UsbHint.Text = "Đang chạy chế độ USB. Cài đặt, lịch sử tải, Bổ trợ tải video và báo cáo lưu ở "
                           + Path.Combine(Portable.ExeDir, "CydaLio_Data")
                           + ". File tải về vẫn lưu vào ổ của máy (mục Thư mục lưu file). Không ghi gì vào registry của máy. "
                           + "Chế độ này không có Chạy dưới nền và Tích hợp trình duyệt.";
            UsbButton.Content = "Tắt chế độ USB";
            return;
        }

        var dir = Portable.ExeDir;
        // The WMI check runs on a pool thread. The continuation is scheduled on the UI context
        // because it sets control properties. A false result leaves the card collapsed.
        Task.Run(() => OnExternalDrive(dir)).ContinueWith(t =>
        {
            if (!t.Result) return;
            UsbCard.Visibility = Visibility.Visible;
            UsbHint.Text = "CydaLio đang chạy từ USB / ổ ngoài (" + Path.GetPathRoot(dir) + "). Bật chế độ USB để "
                           + "mang theo cài đặt sang máy khác và không để lại dấu vết trên máy đang dùng. "
                           + "Báo cáo lưu trên USB, file tải về vẫn lưu vào ổ của máy.";
            UsbButton.Content = "Chuyển sang chế độ USB";
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    // Ổ có phải USB. Ổ Removable thì chắc chắn; ổ Fixed vẫn có thể là ổ cứng/SSD gắn USB,
    // khi đó phải hỏi bus type của đĩa qua MSFT_Disk.
    private static bool OnExternalDrive(string dir)
    {
        try
        {
            // UNC paths and roots shorter than "X:" cannot be mapped to a drive letter, so they
            // count as not external.
            var root = Path.GetPathRoot(dir) ?? "";
            if (root.Length < 2 || root.StartsWith(@"\\")) return false;
            // A Removable drive answers immediately. A Fixed drive can still be an enclosure on
            // the USB bus, which needs the query below.
            if (new DriveInfo(root).DriveType == DriveType.Removable) return true;
            // Ổ hệ thống coi như không phải USB: khỏi rà WMI (chậm).
            if (string.Equals(root, Path.GetPathRoot(Environment.SystemDirectory),
                    StringComparison.OrdinalIgnoreCase)) return false;
            var letter = char.ToUpperInvariant(root[0]);
            // Tìm partition mang ký tự ổ này, lấy số đĩa rồi hỏi BusType của đĩa (7 = USB).
            using var parts = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage",
                "SELECT DriveLetter, DiskNumber FROM MSFT_Partition");
            foreach (System.Management.ManagementBaseObject part in parts.Get())
            {
                // Partitions without a letter, or with another letter, are skipped. Only the disk
                // holding this letter's partition is checked.
                if (part["DriveLetter"] is not char l || char.ToUpperInvariant(l) != letter) continue;
                var num = Convert.ToUInt32(part["DiskNumber"]);
                using var disks = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage",
                    $"SELECT BusType FROM MSFT_Disk WHERE Number = {num}");
                foreach (System.Management.ManagementBaseObject disk in disks.Get())
                    if (Convert.ToInt32(disk["BusType"]) == 7) return true;
            }
        }
        catch { }
        return false;
    }

    private void UsbButton_Click(object sender, RoutedEventArgs e)
    {
        var win = Window.GetWindow(this);
        // The current state is read before the marker file changes, so the message and the branch
        // below agree.
        var turningOff = Portable.IsOn;
        var path = Path.GetPathRoot(Portable.ExeDir);
        var msg = turningOff
            ? "Tắt chế độ USB?\n\nCydaLio sẽ dùng lại cài đặt của máy đang chạy. Thư mục CydaLio_Data trên USB "
              + "được giữ nguyên.\nCydaLio sẽ tự đóng và mở lại."
            : "Chuyển CydaLio trên " + path + " sang chế độ USB?\n\n"
              + "• Cài đặt đang có được chép sang USB (CydaLio_Data\\settings.ini)\n"
              + "• Cài đặt, lịch sử tải, Bổ trợ tải video, báo cáo lưu trên USB\n"
              + "• File tải về vẫn lưu vào ổ của máy đang dùng\n"
              + "• Không dùng Chạy dưới nền và Tích hợp trình duyệt\n\n"
              + "CydaLio sẽ tự đóng và mở lại.";
        if (MessageBox.Show(win, msg, "Chế độ USB",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            // Removing the marker file is what turns USB mode off. The CydaLio_Data folder is left
            // in place.
            if (turningOff) File.Delete(Portable.MarkerPath);
            else
            {
                // The settings are copied before the marker is written, so the restarted process
                // already finds its portable settings file.
                AppSettings.CopyRegistryToPortable(new[] { "RunInBackground", "UsageId", "VideoYtLocal", "VideoYtLatest", "VideoYtChecked" });
                File.WriteAllText(Portable.MarkerPath,
                    "CydaLio chạy chế độ USB khi có file này cạnh CydaLio.exe. Xóa file này để tắt.");
                Portable.HideMarker();
            }
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex, "Đổi chế độ USB");
            MessageBox.Show(win, "Không ghi được lên " + path + " (USB chống ghi hoặc đầy?):\n" + ex.Message,
                "Chế độ USB", MessageBoxButton.OK, MessageBoxImage.Warning);
            // On a write failure the app keeps running in its current mode and does not restart.
            return;
        }
        // Hẹn mở lại rồi thoát hẳn (không thu xuống khay).
        try { SelfRestart.StartRestart(); }
        catch (Exception ex) { CrashLog.Write(ex, "Mở lại CydaLio sau khi đổi chế độ USB"); }
        // MainWindow needs its own exit path so the close is not turned into minimising to the
        // tray.
        if (win is MainWindow mw) mw.ExitForReal();
        else Application.Current.Shutdown();
    }

    private void BackdropBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || BackdropBox.SelectedItem is not BackdropChoice b) return;
        ThemeService.SetBackdrop(b.Type);
    }

    private void BackgroundToggle_Click(object sender, RoutedEventArgs e)
        => TrayService.Enabled = BackgroundToggle.IsChecked == true;

    private void UsageToggle_Click(object sender, RoutedEventArgs e)
        => UsageStats.Enabled = UsageToggle.IsChecked == true;

    private void AdminChoiceBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || AdminChoiceBox.SelectedItem is not ComboBoxItem item) return;
        // A null Tag is stored as the empty string, the same value as "ask every time".
        AppSettings.SetString("AdminChoice", item.Tag as string ?? "");
    }
    private void ThemeToggle_Click(object sender, RoutedEventArgs e)
    {
        ThemeService.Apply(ThemeToggle.IsChecked == true
            ? Wpf.Ui.Appearance.ApplicationTheme.Dark
            : Wpf.Ui.Appearance.ApplicationTheme.Light,
            true);
        // Icon theme của cửa sổ chính vẽ theo theme lúc tạo: phải cập nhật lại sau khi đổi.
        (Window.GetWindow(this) as MainWindow)?.UpdateThemeIcon();
    }

    private void DriveBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The status text shows either success or the exception message when the setter rejects
        // the drive. The path is refreshed in both cases.
        if (_loading || DriveBox.SelectedItem is not string drive) return;
        try
        {
            TiDirs.RootDrive = drive;
            DriveStatus.Text = "Đã lưu.";
        }
        catch (Exception ex) { DriveStatus.Text = ex.Message; }
        RefreshRootPath();
    }

    private void RefreshRootPath() => RootPathText.Text = TiDirs.Root;

    private void OpenRoot_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The folder is created first so Explorer opens the folder itself even before anything
            // has been saved there.
            System.IO.Directory.CreateDirectory(TiDirs.Root);
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + TiDirs.Root + "\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            var log = CrashLog.Write(ex, "Mở thư mục CydaLio");
            // The log path is added only when CrashLog.Write returns one.
            DriveStatus.Text = "Không mở được thư mục: " + ex.Message + (log == null ? "" : " (chi tiết: " + log + ")");
        }
    }

    public sealed record BackdropChoice(Wpf.Ui.Controls.WindowBackdropType Type, string Name);
}
