using System.Windows;
using CydaLio.Core;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

namespace CydaLio.Services;

/// <summary>
/// Chạy dưới nền: biểu tượng ở khay hệ thống, đóng cửa sổ thì thu xuống khay, tự chạy cùng
/// Windows (HKCU\...\Run với /tray). Chế độ USB không có tính năng này.
/// </summary>
public static class TrayService
{
    private const string Setting = "RunInBackground";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunName = "CydaLio";

    private static Forms.NotifyIcon? _icon;
    private static Forms.ToolStripMenuItem? _bgItem;
    /// <summary>Trang mở khi bấm vào thông báo đang hiện.</summary>
    private static string? _balloonNav;

    /// <summary>Bật/tắt "Chạy dưới nền" (đổi từ Cài đặt hoặc từ menu khay).</summary>
    public static event Action? Changed;

    public static bool Enabled
    {
        get => !Portable.IsOn && AppSettings.GetString(Setting) == "1";
        set
        {
            // Portable mode leaves nothing on the host machine, so the switch stays off there.
            if (Portable.IsOn) return;
            AppSettings.SetString(Setting, value ? "1" : "0");
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(RunKey);
                if (value) key.SetValue(RunName, StartupCommand);
                else key.DeleteValue(RunName, false);
            }
            catch (Exception ex) { CrashLog.Write(ex, "Đăng ký chạy cùng Windows"); }
            if (value) Ensure();
            else Remove();
            if (_bgItem != null) _bgItem.Checked = value;
            Changed?.Invoke();
        }
    }

    public static bool HasIcon => _icon != null;

    private static string StartupCommand => "\"" + Environment.ProcessPath + "\" /tray";

    /// <summary>CydaLio.exe đã đổi chỗ (chép sang thư mục khác, cập nhật): sửa lại lệnh tự chạy.</summary>
    public static void RefreshStartupPath()
    {
        if (!Enabled) return;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (key.GetValue(RunName) as string != StartupCommand) key.SetValue(RunName, StartupCommand);
        }
        catch (Exception ex) { CrashLog.Write(ex, "Cập nhật lệnh chạy cùng Windows"); }
    }

    /// <summary>Tạo biểu tượng khay nếu chưa có.</summary>
    public static void Ensure()
    {
        if (_icon != null) return;
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Mở CydaLio", null, (_, _) => ShowMain());
        menu.Items.Add("Mở TiDownload", null, (_, _) => ShowMain("tidownload"));
        _bgItem = new Forms.ToolStripMenuItem("Chạy dưới nền") { Checked = Enabled };
        // Both handlers below may dispose this menu (Remove), so they run after the click is done.
        _bgItem.Click += (_, _) => Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            // Turning it off from the tray removes the icon, so the window must come back first or
            // nothing would be left to reach the app.
            if (Enabled) ShowMain();
            Enabled = !Enabled;
        }));
        menu.Items.Add(_bgItem);
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Thoát", null, (_, _) => Application.Current?.Dispatcher.BeginInvoke(new Action(ExitApp)));

        System.Drawing.Icon? appIcon = null;
        try { appIcon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? ""); }
        catch { }
        _icon = new Forms.NotifyIcon
        {
            Icon = appIcon ?? System.Drawing.SystemIcons.Application,
            Text = "CydaLio",
            ContextMenuStrip = menu,
            Visible = true
        };
        _icon.MouseClick += (_, e) => { if (e.Button == Forms.MouseButtons.Left) ShowMain(); };
        _icon.BalloonTipClicked += (_, _) => ShowMain(_balloonNav);
    }

    /// <summary>Ẩn cửa sổ chính xuống khay và nhả bớt tài nguyên.</summary>
    public static void HideToTray(Window window)
    {
        Ensure();
        window.Hide();
        (window as MainWindow)?.ReleaseForTray();
    }

    /// <summary>Thông báo ở khay; bấm vào thì mở cửa sổ chính ở trang navKey.</summary>
    public static void Notify(string title, string text, string navKey)
    {
        if (_icon == null) return;
        _balloonNav = navKey;
        _icon.ShowBalloonTip(5000, title, text, Forms.ToolTipIcon.Info);
    }

    public static void Remove()
    {
        if (_icon == null) return;
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
        _icon = null;
        _bgItem = null;
    }

    /// <summary>Hiện lại cửa sổ chính (từ khay hoặc khi mở CydaLio lần nữa), tùy chọn mở trang navKey.</summary>
    public static void ShowMain(string? navKey = null)
    {
        if (Application.Current?.MainWindow is not MainWindow main) return;
        main.Show();
        if (main.WindowState == WindowState.Minimized) main.WindowState = WindowState.Normal;
        main.Activate();
        if (!string.IsNullOrEmpty(navKey)) main.NavigateTo(navKey);
    }

    private static void ExitApp()
    {
        if (Application.Current?.MainWindow is MainWindow main) main.ExitForReal();
        else Application.Current?.Shutdown();
    }
}
