/*
 * Hosts the application's main window. It builds a sidebar from NavCatalog, shows one page at a
 * time in PageHost and adds a global search, an update badge and tray-aware closing. Every way of
 * moving between pages (sidebar clicks, NavigateTo, OpenChild, OpenTool, OpenLocation, search
 * results, the back button) ends in ShowPage. ShowPage creates each page lazily through its
 * NavItem and keeps it in _pageCache under its key. RebuildPages trims that shared cache on a
 * theme change, and ReleaseForTray trims it when the window goes to the tray. Lines from the
 * browser pipe are checked on the calling thread and then handed to the download page on the UI
 * thread.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CydaLio.Core;
using CydaLio.Navigation;
using CydaLio.Services;
using CydaLio.Views;
using Wpf.Ui.Appearance;
using FluentWindow = Wpf.Ui.Controls.FluentWindow;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using Point = System.Windows.Point;
using RadioButton = System.Windows.Controls.RadioButton;
using SymbolIcon = Wpf.Ui.Controls.SymbolIcon;
using SymbolRegular = Wpf.Ui.Controls.SymbolRegular;
using WindowBackdropType = Wpf.Ui.Controls.WindowBackdropType;

namespace CydaLio;

public partial class MainWindow : FluentWindow
{
    /// <summary>
    /// Target widths of NavPane: SetCompact animates the pane to one of these two values.
    /// </summary>
    private const double NavWide = 260;
    private const double NavCompact = 56;

    /// <summary>
    /// Keys of pages that ReleaseForTray drops from the cache. Matching ignores case. Any key
    /// outside this set (other than "tidownload") counts as a heavy page that keeps SensorHost
    /// running.
    /// </summary>
    private static readonly HashSet<string> LightPages = new(StringComparer.OrdinalIgnoreCase)
    {
        "overview", "hardware", "keyboard", "screen", "speaker-mic", "cam-mic", "touchpad", "disk-health",
        "battery", "usb-charge", "security", "tweaks", "tool:crash-log", "tools", "update", "settings", "about"
    };

    /// <summary>
    /// One created page per key; tool pages are stored as "tool:" plus the tool key. Revisiting a
    /// key reuses the same instance, so page state survives navigation until RebuildPages, ShowPage
    /// or ReleaseForTray removes the entry.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _pageCache = new();
    /// <summary>
    /// Holds only the sidebar and footer buttons. _navItems also holds hidden items, so a hidden
    /// key can be shown with no button checked.
    /// </summary>
    private readonly Dictionary<string, RadioButton> _navButtons = new();
    private readonly Dictionary<string, NavItem> _navItems = new();
    private readonly List<TextBlock> _navHeaders = new();
    /// <summary>
    /// Keys of pages that were kept through a theme change. On the next ShowPage of such a key, the
    /// page is recreated if it no longer asks to be kept.
    /// </summary>
    private readonly HashSet<string> _staleTheme = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The first tick fires after 30 seconds and the tick handler then switches to hourly. The
    /// handler uses the sub-minute interval to recognise that first tick.
    /// </summary>
    private readonly DispatcherTimer _updTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Repeats the bell shake every 10 seconds while the update badge is shown, until StopBellShake
    /// stops it.
    /// </summary>
    private readonly DispatcherTimer _shakeTimer = new() { Interval = TimeSpan.FromSeconds(10) };
    private readonly List<SearchEntry> _searchIndex = new();

    /// <summary>
    /// _compact is the pane's current state. _userCompact is the user's own choice, which is
    /// restored when leaving the download page, where compact is forced.
    /// </summary>
    private bool _compact;
    private bool _userCompact;
    private bool _onDownload;
    /// <summary>
    /// The page being shown and, for child pages, the page that the back button returns to. Both
    /// are null before the first navigation.
    /// </summary>
    private NavItem? _current;
    private NavItem? _parent;
    /// <summary>
    /// Set by ExitForReal, and after a simulator stop, so that OnClosing really closes instead of
    /// hiding to the tray.
    /// </summary>
    private bool _exiting;
    /// <summary>
    /// Ensures the simulator is asked to stop only once. The second pass through OnClosing then
    /// goes on to the normal shutdown.
    /// </summary>
    private bool _simStopped;
    /// <summary>
    /// Version already announced by a tray notification, so the hourly checks do not repeat it.
    /// </summary>
    private string? _updNotified;

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FLASHWINFO fi);

    [DllImport("kernel32.dll")]
    private static extern bool SetProcessWorkingSetSize(nint process, nint min, nint max);

    /// <summary>
    /// Order matters here: named elements exist only after InitializeComponent, and NavigateTo
    /// needs _navItems filled by BuildNavigation. The saved compact state is applied with save set
    /// to true, so _userCompact starts with the stored choice.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        BrowserExt.StartPipeServer(OnExternalLine);
        if (TrayService.Enabled) TrayService.Ensure();
        UsageStats.Start();
        Task.Run(SetupDirs.HideKnown);
        WindowBackdropType = ThemeService.Backdrop;
        Title = "CydaLio " + CrashLog.AppVersion;
        VersionText.Text = CrashLog.AppVersion;
        if (Elevation.IsAdmin)
        {
            AdminBadge.Visibility = Visibility.Visible;
            // Shown only in an elevated process: the tooltip explains that dragging files from
            // Explorer into an elevated app is blocked.
            AdminBadge.ToolTip = "Windows chặn kéo thả từ Explorer vào ứng dụng chạy quyền Admin. Nên mở CydaLio bình thường.";
        }
        BuildNavigation();
        BuildSearchIndex();
        UpdateThemeIcon();
        ThemeService.ThemeChanged += RebuildPages;
        if (AppSettings.GetString("NavCompact") == "1") SetCompact(true, false, true);
        // Window_SizeChanged never reads its arguments, so passing null just reruns the header
        // layout once Brand and HeaderGrid have real sizes.
        ContentRendered += (_, _) => Window_SizeChanged(this, null!);
        NavigateTo("overview");
        StartUpdateWatch();
    }

    /// <summary>
    /// Handles one line from the browser pipe and returns the reply text. Lines marked as a check
    /// are validated right away, and the reply is built before the item is actually added, so
    /// "ok":true means the check passed, not that the download was queued. Adding always runs later
    /// on the UI thread through BeginInvoke. Non-check lines get null.
    /// </summary>
    private string? OnExternalLine(string line)
    {
        // A plain substring test on the raw text, so only this exact spelling without spaces
        // counts as a check.
        bool check = line.Contains("\"check\":true");
        if (check)
        {
            string? error;
            try { error = DownloadView.CheckExternal(line); }
            catch (Exception ex) { error = ex.Message; }
            if (error == "browser") return "{\"ok\":false,\"browser\":true}";
            // Backslashes become slashes and double quotes become apostrophes so the message
            // cannot break the hand-built JSON. For example, C:\a "b" is sent as C:/a 'b'.
            if (error != null) return "{\"ok\":false,\"err\":\"" + error.Replace("\\", "/").Replace("\"", "'") + "\"}";
        }
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // NavigateTo creates and caches the download page if needed, so the lookup below finds
            // it.
            NavigateTo("tidownload");
            bool added = false;
            string name = "";
            if (_pageCache.TryGetValue("tidownload", out var page) && page is DownloadView download)
            {
                try
                {
                    added = download.AddExternal(line);
                    name = download.LastAddedName;
                }
                catch { }
            }
            if (!added) return;
            // For example, a 150-character name becomes its first 120 characters plus an ellipsis.
            if (name.Length > 120) name = name.Substring(0, 120) + "…";
            // The tray balloon is preferred. Without a tray icon, the taskbar flashes only while
            // the window is visible.
            if (TrayService.HasIcon)
            {
                TrayService.Notify("Đã thêm vào danh sách tải", name + "\nBấm vào đây để xem danh sách tải.", "tidownload");
                return;
            }
            if (IsVisible) FlashTaskbar();
        }));
        return check ? "{\"ok\":true}" : null;
    }

    /// <summary>
    /// Does nothing when the window already has focus. Otherwise it asks Windows to flash this
    /// window's taskbar button five times.
    /// </summary>
    private void FlashTaskbar()
    {
        if (IsActive) return;
        var info = new FLASHWINFO { hwnd = new WindowInteropHelper(this).Handle, dwFlags = 14, uCount = 5 };
        // cbSize must hold the struct's own size, so it is filled after the struct exists;
        // FlashWindowEx expects that field set.
        info.cbSize = (uint)Marshal.SizeOf(info);
        try { FlashWindowEx(ref info); }
        catch { }
    }

    /// <summary>
    /// Closes the window even when the tray option would otherwise just hide it.
    /// </summary>
    public void ExitForReal()
    {
        _exiting = true;
        Close();
    }

    /// <summary>
    /// Closing passes three stages: hiding to the tray unless exiting for real, stopping a cached
    /// simulator and then re-entering Close from its callback, and finally saving downloads and
    /// removing the tray icon. The cleanup stage runs only if no Closing handler cancelled.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_exiting && TrayService.Enabled)
        {
            e.Cancel = true;
            TrayService.HideToTray(this);
            return;
        }
        // A running simulation is stopped first (it closes what it opened); the window closes
        // once it has ended.
        if (!_simStopped && _pageCache.TryGetValue("tool:simulator", out var sim) && sim is SimulatorView simView)
        {
            e.Cancel = true;
            _simStopped = true;
            simView.StopThen(() => Dispatcher.BeginInvoke(new Action(() => { _exiting = true; Close(); })));
            return;
        }
        // The base call raises the Closing event, so handlers can still set Cancel; a cancelled
        // close skips saving and tray removal.
        base.OnClosing(e);
        if (e.Cancel) return;
        if (_pageCache.TryGetValue("tidownload", out var page) && page is DownloadView download)
        {
            try { download.SaveAll(); }
            catch { }
        }
        // The GPU full test has no run window of its own to stop it on exit, as the burn test has.
        if (_pageCache.TryGetValue("gpu-stress", out var gpu) && gpu is GpuStressView gpuView) gpuView.StopFullTest();
        TrayService.Remove();
    }

    /// <summary>
    /// Runs on ThemeService.ThemeChanged. Pages that do not opt in are dropped so they are rebuilt
    /// with the new theme. Kept pages other than the download view are marked stale so ShowPage can
    /// check them again. _current is cleared so ShowPage's same-page guard does not skip re-showing
    /// the current page.
    /// </summary>
    private void RebuildPages()
    {
        var current = _current;
        var parent = _parent;
        foreach (string key in _pageCache.Keys.ToList())
        {
            if (_pageCache[key] is not IKeepOnThemeChange keep || !keep.KeepOnThemeChange) _pageCache.Remove(key);
            else if (_pageCache[key] is not DownloadView) _staleTheme.Add(key);
        }
        _current = null;
        if (current != null) ShowPage(current, parent);
    }

    /// <summary>
    /// Unknown keys are ignored. A hidden item has no button, so the sidebar selection is cleared
    /// instead.
    /// </summary>
    public void NavigateTo(string key)
    {
        if (!_navItems.TryGetValue(key, out var item)) return;
        if (_navButtons.TryGetValue(key, out var button)) button.IsChecked = true;
        else ClearNavSelection();
        ShowPage(item, null);
    }

    /// <summary>
    /// Checks the parent's button, and ShowPage then shows the child with a back button. Both keys
    /// must be known or nothing happens.
    /// </summary>
    public void OpenChild(string key, string parentKey)
    {
        if (!_navItems.TryGetValue(key, out var item) || !_navItems.TryGetValue(parentKey, out var parent)) return;
        if (_navButtons.TryGetValue(parentKey, out var button)) button.IsChecked = true;
        ShowPage(item, parent);
    }

    /// <summary>
    /// Encodes the current page as "key" or "key|parentKey", for example "tool:crash-log|tools". It
    /// is empty before any page is shown, and OpenLocation reads the same format.
    /// </summary>
    public string CurrentLocation =>
        _current != null ? _current.Key + (_parent == null ? "" : "|" + _parent.Key) : "";

    /// <summary>
    /// Tool keys are looked up by the text after the five-character "tool:" prefix. An unknown tool
    /// or an unknown parent is ignored, and an empty parent defaults to "tools".
    /// </summary>
    public void OpenLocation(string location)
    {
        string[] parts = location.Split('|');
        string key = parts[0];
        string parentKey = parts.Length > 1 ? parts[1] : "";
        if (key.StartsWith("tool:", StringComparison.Ordinal))
        {
            var tool = ToolCatalog.Tools.FirstOrDefault(t => t.Key == key.Substring(5));
            if (tool is not null && (parentKey == "" || _navItems.ContainsKey(parentKey)))
                OpenTool(tool, parentKey == "" ? "tools" : parentKey);
        }
        else if (parentKey != "") OpenChild(key, parentKey);
        else NavigateTo(key);
    }

    /// <summary>
    /// A tool with a MenuKey is just a sidebar page. A tool that needs admin rights in an
    /// unelevated process is handed to AdminRestart with a location string in CurrentLocation's
    /// format. Otherwise a new NavItem is built each call, but its "tool:" key lets ShowPage reuse
    /// the cached page. parentKey must be in _navItems, because the indexer throws for unknown
    /// keys.
    /// </summary>
    public void OpenTool(ToolInfo tool, string parentKey = "tools")
    {
        if (tool.MenuKey != null)
        {
            NavigateTo(tool.MenuKey);
            return;
        }
        if (tool.NeedsAdmin && !Elevation.IsAdmin)
        {
            AdminRestart.Ask(tool.Title, "tool:" + tool.Key + "|" + parentKey);
            return;
        }
        if (_navButtons.TryGetValue(parentKey, out var button)) button.IsChecked = true;
        // Tools without a factory get a placeholder page that shows their title and icon.
        Func<FrameworkElement> create = tool.Create ?? (() => new PlaceholderView(tool.Title, tool.Icon, null));
        ShowPage(new NavItem("tool:" + tool.Key, tool.Title, tool.Icon, create, tool.Description), _navItems[parentKey]);
    }

    /// <summary>
    /// Each group adds a header TextBlock followed by its buttons, and footer items go to
    /// FooterPanel. Hidden items get no button but are registered so NavigateTo and search can
    /// reach them.
    /// </summary>
    private void BuildNavigation()
    {
        var headerStyle = (Style)FindResource("TiNavHeader");
        foreach (NavGroup group in NavCatalog.Groups)
        {
            var header = new TextBlock { Text = group.Title, Style = headerStyle };
            _navHeaders.Add(header);
            NavPanel.Children.Add(header);
            foreach (NavItem item in group.Items) AddNavButton(NavPanel, item);
        }
        foreach (NavItem item in NavCatalog.Footer) AddNavButton(FooterPanel, item);
        foreach (NavItem item in NavCatalog.Hidden) _navItems[item.Key] = item;
    }

    private void ClearNavSelection()
    {
        foreach (RadioButton button in _navButtons.Values) button.IsChecked = false;
    }

    /// <summary>
    /// All buttons share the GroupName "TiNav", so checking one unchecks the rest. That includes
    /// buttons checked from code in NavigateTo, OpenChild and OpenTool.
    /// </summary>
    private void AddNavButton(Panel host, NavItem item)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        FrameworkElement icon = IconHelper.Create(item.Icon, 18);
        icon.Margin = new Thickness(0, 0, 14, 0);
        icon.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(icon);
        content.Children.Add(new TextBlock { Text = item.Title, VerticalAlignment = VerticalAlignment.Center });
        var button = new RadioButton
        {
            Style = (Style)FindResource("TiNavItem"),
            GroupName = "TiNav",
            Content = content,
            ToolTip = item.Title
        };
        // Click, not Checked, shows the page, so setting IsChecked from code does not show it
        // twice. Clicking the already checked parent button while a child is open returns to the
        // parent, because the parent argument differs.
        button.Click += (_, _) => ShowPage(item, null);
        button.Checked += (_, _) => { if (icon is SymbolIcon symbol) symbol.Filled = true; };
        button.Unchecked += (_, _) => { if (icon is SymbolIcon symbol) symbol.Filled = false; };
        // Tooltips repeat the title and are enabled only in compact mode, where the title text is
        // clipped away.
        ToolTipService.SetIsEnabled(button, _compact);
        _navButtons[item.Key] = button;
        _navItems[item.Key] = item;
        host.Children.Add(button);
    }

    /// <summary>
    /// The toggle is not saved while on the download page, where compact is forced, so the stored
    /// choice stays the user's.
    /// </summary>
    private void NavToggle_Click(object sender, RoutedEventArgs e)
    {
        SetCompact(!_compact, true, !_onDownload);
    }

    /// <summary>
    /// With save false, only the visible state changes, and _userCompact and the stored setting
    /// keep the user's choice. Durations of 0 apply the width and header opacity at once.
    /// </summary>
    private void SetCompact(bool compact, bool animate, bool save = true)
    {
        _compact = compact;
        if (save)
        {
            _userCompact = compact;
            AppSettings.SetString("NavCompact", compact ? "1" : "0");
        }
        double width = compact ? NavCompact : NavWide;
        double headerOpacity = compact ? 0 : 1;
        var motion = TimeSpan.FromMilliseconds(animate ? 240 : 0);
        var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
        NavPane.BeginAnimation(WidthProperty, new DoubleAnimation(width, motion) { EasingFunction = ease });
        foreach (TextBlock header in _navHeaders)
            header.BeginAnimation(OpacityProperty, new DoubleAnimation(headerOpacity, TimeSpan.FromMilliseconds(animate ? 160 : 0)));
        foreach (RadioButton button in _navButtons.Values) ToolTipService.SetIsEnabled(button, compact);
    }

    /// <summary>
    /// Fades the page in over 220 ms and slides it up 18 pixels over 320 ms. The slide runs only
    /// when PageRoot's RenderTransform is a TranslateTransform.
    /// </summary>
    private void PlayPageEntrance()
    {
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        PageRoot.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
        if (PageRoot.RenderTransform is TranslateTransform slide)
            slide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(18, 0, TimeSpan.FromMilliseconds(320)) { EasingFunction = ease });
    }

    private void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        StopBellShake();
        NavigateTo("update");
    }

    private void StartUpdateWatch()
    {
        // The timer is stopped while the async check runs so that ticks cannot overlap. The first
        // tick (interval under 60 seconds) always checks. Later hourly ticks check only when the
        // tray option is on and a day has passed since the last check.
        _updTimer.Tick += async (_, _) =>
        {
            _updTimer.Stop();
            if (_updTimer.Interval.TotalSeconds < 60 || (TrayService.Enabled && UpdateCheckDue()))
                await CheckUpdateQuietAsync();
            _updTimer.Interval = TimeSpan.FromHours(1);
            _updTimer.Start();
        };
        _shakeTimer.Tick += (_, _) => { if (IsVisible) ShakeBell(); };
        _updTimer.Start();
    }

    private async Task CheckUpdateQuietAsync()
    {
        try
        {
            // The check time is stored only when update info came back, and any failure is
            // swallowed so the quiet check never disturbs the user.
            var info = (await UpdateChecker.CheckLatestAsync(default)).Info;
            if (info == null) return;
            AppSettings.SetString("UpdChecked", DateTime.UtcNow.ToString("o"));
            if (info.IsNewerThan(CrashLog.AppVersion)) ShowUpdateBadge(info.Version.ToString());
        }
        catch { }
    }

    /// <summary>
    /// Missing or unparsable times count as due. A negative age, meaning the stored time is in the
    /// future, is also due. For example, 25 hours ago is due and 3 hours ago is not.
    /// </summary>
    private static bool UpdateCheckDue()
    {
        if (!DateTime.TryParse(AppSettings.GetString("UpdChecked"), null, DateTimeStyles.RoundtripKind, out var last)) return true;
        var age = DateTime.UtcNow - last.ToUniversalTime();
        return age < TimeSpan.Zero || age >= TimeSpan.FromHours(24);
    }

    /// <summary>
    /// The tooltip is refreshed on every call, but the dot, its pulse and the shake timer start
    /// only the first time the dot becomes visible.
    /// </summary>
    private void ShowUpdateBadge(string ver)
    {
        UpdateButton.ToolTip = "Có bản mới " + ver + ", bấm để cập nhật";
        if (UpdateDot.Visibility != Visibility.Visible)
        {
            UpdateDot.Visibility = Visibility.Visible;
            var pulse = new DoubleAnimation(1, 1.4, TimeSpan.FromMilliseconds(700))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            DotScale.BeginAnimation(ScaleTransform.ScaleXProperty, pulse);
            DotScale.BeginAnimation(ScaleTransform.ScaleYProperty, pulse);
            if (IsVisible) ShakeBell();
            _shakeTimer.Start();
        }
        // Only a hidden window with a tray icon notifies, and only once per version, tracked in
        // _updNotified.
        if (!IsVisible && TrayService.HasIcon && _updNotified != ver)
        {
            _updNotified = ver;
            TrayService.Notify("Có bản CydaLio mới " + ver, "Bấm vào đây để cập nhật.", "update");
        }
    }

    /// <summary>
    /// Nine keyframes at 125 ms steps end at 1000 ms, matching the Duration. The swing shrinks from
    /// -16 to 0 degrees so the bell settles.
    /// </summary>
    private void ShakeBell()
    {
        var shake = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(1000) };
        double[] angles = [0, -16, 14, -11, 9, -6, 4, -2, 0];
        for (int i = 0; i < angles.Length; i++)
        {
            shake.KeyFrames.Add(new EasingDoubleKeyFrame(angles[i], KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(i * 125)),
                new SineEase { EasingMode = EasingMode.EaseInOut }));
        }
        BellRotate.BeginAnimation(RotateTransform.AngleProperty, shake);
    }

    /// <summary>
    /// Passing null to BeginAnimation removes the animation and returns the property to its base
    /// value. The dot stays visible but stops pulsing.
    /// </summary>
    private void StopBellShake()
    {
        _shakeTimer.Stop();
        BellRotate.BeginAnimation(RotateTransform.AngleProperty, null);
        DotScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        DotScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
    }

    /// <summary>
    /// 332 pixels on the right are kept for the header buttons. The search box is 160 to 380 wide,
    /// centered if it fits between the brand and the buttons. For example, with width 1200 and
    /// Brand 150: minLeft is 182, maxRight is 856, width is 380 and left is 410. The margin is then
    /// made relative to HeaderGrid's own left edge.
    /// </summary>
    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        HeaderButtons.Margin = new Thickness(Math.Max(0, ActualWidth - 332), 0, 0, 0);
        double headerLeft = HeaderGrid.IsVisible ? HeaderGrid.TranslatePoint(new Point(0, 0), this).X : 0;
        double minLeft = 16 + Brand.ActualWidth + 16;
        double maxRight = ActualWidth - 332 - 12;
        SearchHost.Width = Math.Max(160, Math.Min(380, maxRight - minLeft));
        double left = Math.Min(Math.Max((ActualWidth - SearchHost.Width) / 2, minLeft), maxRight - SearchHost.Width);
        SearchHost.Margin = new Thickness(Math.Max(0, left - headerLeft), 0, 0, 0);
    }

    /// <summary>
    /// Every menu action works on the one captured file path in shot. A failed capture only shows a
    /// toast.
    /// </summary>
    private void ShotButton_Click(object sender, RoutedEventArgs e)
    {
        string? shot = WindowShot.Capture(this);
        if (shot == null)
        {
            Toast("Không chụp được cửa sổ CydaLio.");
            return;
        }
        var menu = new ContextMenu { PlacementTarget = ShotButton, Placement = PlacementMode.Bottom };

        var report = new MenuItem { Header = "Gửi báo lỗi kèm ảnh này...", Icon = new SymbolIcon { Symbol = (SymbolRegular)62931 } };
        report.Click += (_, _) => new FeedbackWindow(shot) { Owner = this }.Show();

        var copy = new MenuItem { Header = "Chép ảnh", Icon = new SymbolIcon { Symbol = (SymbolRegular)62252 } };
        copy.Click += (_, _) => Toast(WindowShot.CopyToClipboard(shot)
            ? "Đã chép ảnh. Dán (Ctrl+V) vào Zalo, Messenger, Word..."
            : "Không chép được ảnh.");

        var save = new MenuItem { Header = "Lưu ảnh", Icon = new SymbolIcon { Symbol = (SymbolRegular)63104 } };
        save.Click += (_, _) =>
        {
            try { Toast("Đã lưu: " + WindowShot.SaveCopy(shot)); }
            catch (Exception ex) { Toast("Không lưu được ảnh: " + ex.Message); }
        };

        var folder = new MenuItem { Header = "Mở thư mục ảnh đã lưu", Icon = new SymbolIcon { Symbol = (SymbolRegular)62511 } };
        folder.Click += (_, _) =>
        {
            try { Process.Start("explorer.exe", "\"" + WindowShot.SaveDir + "\""); }
            catch { }
        };

        menu.Items.Add(report);
        menu.Items.Add(copy);
        menu.Items.Add(save);
        menu.Items.Add(new Separator());
        menu.Items.Add(folder);
        menu.IsOpen = true;
    }

    /// <summary>
    /// A visible window shows a toast. A hidden one uses the tray, and clicking that notification
    /// opens the download page.
    /// </summary>
    public void Notify(string text)
    {
        if (IsVisible)
        {
            Toast(text);
            return;
        }
        TrayService.Notify("CydaLio", text, "tidownload");
    }

    /// <summary>
    /// Each toast is its own popup under the screenshot button with its own timer, closed after 3
    /// seconds. Resource references let the colors follow the current theme.
    /// </summary>
    private void Toast(string text)
    {
        var message = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 360 };
        message.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
        var card = new Border
        {
            Child = message,
            Padding = new Thickness(12, 8, 12, 8),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1)
        };
        card.SetResourceReference(Border.BackgroundProperty, "SolidBackgroundFillColorBaseBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        var popup = new Popup
        {
            Child = card,
            PlacementTarget = ShotButton,
            Placement = PlacementMode.Bottom,
            AllowsTransparency = true,
            StaysOpen = true,
            PopupAnimation = PopupAnimation.Fade,
            VerticalOffset = 4
        };
        popup.IsOpen = true;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            popup.IsOpen = false;
        };
        timer.Start();
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = SettingsButton, Placement = PlacementMode.Bottom };
        var settings = new MenuItem { Header = "Cài đặt..." };
        settings.Click += (_, _) => NavigateTo("settings");
        menu.Items.Add(settings);
        var update = new MenuItem { Header = "Kiểm tra cập nhật..." };
        update.Click += (_, _) => NavigateTo("update");
        menu.Items.Add(update);
        var about = new MenuItem { Header = "Thông tin phần mềm..." };
        about.Click += (_, _) => NavigateTo("about");
        menu.Items.Add(about);
        menu.IsOpen = true;
    }

    /// <summary>
    /// Any theme other than Dark switches to Dark, and Dark switches to Light. The icon is then
    /// refreshed to match.
    /// </summary>
    private void ThemeButton_Click(object sender, RoutedEventArgs e)
    {
        ThemeService.Apply(ThemeService.Current == ApplicationTheme.Dark ? ApplicationTheme.Light : ApplicationTheme.Dark, true);
        UpdateThemeIcon();
    }

    public void UpdateThemeIcon()
    {
        ThemeIcon.Symbol = ThemeService.Current == ApplicationTheme.Dark ? (SymbolRegular)63650 : (SymbolRegular)63614;
    }

    /// <summary>
    /// Sidebar items are listed under their group title, hidden items under a fixed app label, and
    /// tools under their tool group. Each lambda captures its own loop item, so every entry opens
    /// its own page.
    /// </summary>
    private void BuildSearchIndex()
    {
        foreach (NavGroup group in NavCatalog.Groups)
            foreach (NavItem item in group.Items)
                AddSearchEntry(item.Title, group.Title, item.Icon, item.Description, () => NavigateTo(item.Key));
        foreach (NavItem item in NavCatalog.Hidden)
            AddSearchEntry(item.Title, "Ứng dụng", item.Icon, item.Description, () => NavigateTo(item.Key));
        foreach (ToolInfo tool in ToolCatalog.Tools)
            AddSearchEntry(tool.Title, "Công cụ › " + tool.Group.Title, tool.Icon, tool.Description, () => OpenTool(tool, "tools"));
    }

    private void AddSearchEntry(string title, string sub, string icon, string desc, Action open)
    {
        // The folded text joins title, subtitle and description, so a query can match any of them.
        _searchIndex.Add(new SearchEntry(title, sub, icon, TextFold.Fold($"{title} {sub} {desc}"), open));
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only Ctrl+K with no other modifier moves focus to the search box.
        if (e.Key == Key.K && Keyboard.Modifiers == ModifierKeys.Control)
        {
            GlobalSearch.Focus();
            GlobalSearch.SelectAll();
            e.Handled = true;
        }
    }

    private void GlobalSearch_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (GlobalSearch.Text.Length > 0) RefreshSearch();
    }

    private void GlobalSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        RefreshSearch();
    }

    /// <summary>
    /// Ranks each entry: 0 if the folded title starts with the query, 1 if the title contains it, 2
    /// if only the subtitle or description contains it. For example, "pin" ranks "Pin" 0 and a
    /// title with "pin" in the middle 1. OrderBy is stable, so index order holds within a rank, and
    /// at most 8 hits are shown. An empty result still opens the popup with the empty message.
    /// </summary>
    private void RefreshSearch()
    {
        string query = TextFold.Fold(GlobalSearch.Text);
        if (query.Length == 0)
        {
            SearchPopup.IsOpen = false;
            return;
        }
        var hits = _searchIndex
            .Select(entry =>
            {
                string title = TextFold.Fold(entry.Title);
                int rank = title.StartsWith(query) ? 0 : title.Contains(query) ? 1 : entry.Folded.Contains(query) ? 2 : 9;
                return (Entry: entry, Rank: rank);
            })
            .Where(x => x.Rank < 9)
            .OrderBy(x => x.Rank)
            .Take(8)
            .Select(x => x.Entry)
            .ToList();
        SearchResults.Items.Clear();
        foreach (SearchEntry entry in hits) SearchResults.Items.Add(MakeResultItem(entry));
        SearchResults.SelectedIndex = hits.Count > 0 ? 0 : -1;
        SearchEmpty.Visibility = hits.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        SearchPopup.IsOpen = true;
    }

    private static ListBoxItem MakeResultItem(SearchEntry entry)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 4, 2, 4) };
        FrameworkElement icon = IconHelper.Create(entry.Icon, 18);
        icon.Margin = new Thickness(0, 0, 12, 0);
        icon.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(icon);
        var texts = new StackPanel();
        var title = new TextBlock { Text = entry.Title, FontSize = 14 };
        title.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
        var subtitle = new TextBlock { Text = entry.Subtitle, FontSize = 11 };
        subtitle.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        texts.Children.Add(title);
        texts.Children.Add(subtitle);
        row.Children.Add(texts);
        return new ListBoxItem { Content = row, Tag = entry };
    }

    /// <summary>
    /// Down and Up wrap around. With 5 items, Down from index 4 goes to 0 and Up from 0 goes to 4.
    /// Enter opens the selected row, if any.
    /// </summary>
    private void GlobalSearch_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        int count = SearchResults.Items.Count;
        switch (e.Key)
        {
            case Key.Enter:
                OpenSearchResult(SearchResults.SelectedItem as ListBoxItem);
                e.Handled = true;
                break;
            case Key.Escape:
                GlobalSearch.Text = "";
                SearchPopup.IsOpen = false;
                Keyboard.ClearFocus();
                e.Handled = true;
                break;
            case Key.Down when count > 0:
                SearchResults.SelectedIndex = (SearchResults.SelectedIndex + 1) % count;
                SearchResults.ScrollIntoView(SearchResults.SelectedItem);
                e.Handled = true;
                break;
            case Key.Up when count > 0:
                SearchResults.SelectedIndex = (SearchResults.SelectedIndex - 1 + count) % count;
                SearchResults.ScrollIntoView(SearchResults.SelectedItem);
                e.Handled = true;
                break;
        }
    }

    private void SearchResults_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Maps the clicked inner element to its ListBoxItem. A click outside any item gives null,
        // and OpenSearchResult then does nothing.
        OpenSearchResult(ItemsControl.ContainerFromElement(SearchResults, (DependencyObject)e.OriginalSource) as ListBoxItem);
    }

    private void OpenSearchResult(ListBoxItem? item)
    {
        // The popup and text are cleared before opening, so the new page is not covered by stale
        // results.
        if (item?.Tag is not SearchEntry entry) return;
        SearchPopup.IsOpen = false;
        GlobalSearch.Text = "";
        Keyboard.ClearFocus();
        entry.Open();
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // Returns to the parent as a top-level page. Without a parent the button is hidden and
        // does nothing.
        if (_parent != null) ShowPage(_parent, null);
    }

    /// <summary>
    /// Runs once, when a page is first created. It links the reinstall and WinPE pages to the ISO
    /// list of the download page, and links the download page's use actions back to those tools.
    /// </summary>
    private void WireIsoLinks(FrameworkElement page)
    {
        switch (page)
        {
            case ReinstallView reinstall:
                reinstall.OnDownloadIso = OpenIsoDownloads;
                break;
            case WinPEView winpe:
                winpe.OnDownloadIso = OpenIsoDownloads;
                break;
            case DownloadView download:
                download.SetUseCallbacks(path => ReturnWithIso("reinstall-windows", path), path => ReturnWithIso("winpe", path));
                break;
        }
    }

    private void OpenIsoDownloads()
    {
        NavigateTo("tidownload");
        if (_pageCache.TryGetValue("tidownload", out var page) && page is DownloadView download) download.OpenIsoList();
    }

    /// <summary>
    /// OpenTool creates and caches the tool page if needed, so the lookup finds it. If the tool
    /// needed an admin restart instead, no page is cached and the ISO is not passed on.
    /// </summary>
    private void ReturnWithIso(string toolKey, string path)
    {
        var tool = ToolCatalog.Tools.FirstOrDefault(t => t.Key == toolKey);
        if (tool is null) return;
        OpenTool(tool, "tools");
        if (!_pageCache.TryGetValue("tool:" + toolKey, out var page)) return;
        if (page is ReinstallView reinstall) reinstall.LoadIso(path);
        else if (page is WinPEView winpe) winpe.LoadIso(path);
    }

    /// <summary>
    /// The current page is never dropped. So a current top-level light page, or no page at all,
    /// first switches to the download page. Light pages are then removed. Sensors stop when only
    /// download and light pages remain cached.
    /// </summary>
    public void ReleaseForTray()
    {
        try
        {
            if (_current == null || (_parent == null && LightPages.Contains(_current.Key))) NavigateTo("tidownload");
            foreach (string key in _pageCache.Keys.ToList())
            {
                if (LightPages.Contains(key) && key != _current?.Key) _pageCache.Remove(key);
            }
            if (!_pageCache.Keys.Any(k => k != "tidownload" && !LightPages.Contains(k)) && SensorHost.Wanted) SensorHost.Stop();
            // Collect, wait for finalizers, then collect again, so memory held by finalizable
            // objects is freed before the working set is trimmed.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            using var process = Process.GetCurrentProcess();
            // Passing -1 for both sizes asks Windows to trim this process's working set.
            SetProcessWorkingSetSize(process.Handle, -1, -1);
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex, "Giảm tài nguyên khi ẩn xuống khay");
        }
    }

    /// <summary>
    /// Showing the same key with the same parent does nothing. Otherwise it updates the header,
    /// applies the forced compact mode of the download page, recreates stale pages and shows the
    /// cached or new page. If creating or showing the page throws, the error is logged and a
    /// placeholder page shows the message.
    /// </summary>
    private void ShowPage(NavItem item, NavItem? parent)
    {
        if (_current?.Key == item.Key && _parent?.Key == parent?.Key) return;
        _current = item;
        _parent = parent;
        PageTitle.Text = parent == null ? item.Title : parent.Title + "  ›  " + item.Title;
        BackButton.Visibility = parent == null ? Visibility.Collapsed : Visibility.Visible;
        PageDescription.Text = item.Description ?? "";
        PageDescription.Visibility = string.IsNullOrEmpty(item.Description) ? Visibility.Collapsed : Visibility.Visible;
        bool onDownload = item.Key == "tidownload" && parent == null;
        if (onDownload != _onDownload)
        {
            _onDownload = onDownload;
            bool compact = onDownload || _userCompact;
            // save is false so the user's stored choice survives. The change is animated only once
            // the window is loaded.
            if (compact != _compact) SetCompact(compact, IsLoaded, false);
        }
        if (_staleTheme.Contains(item.Key) && _pageCache.TryGetValue(item.Key, out var stale)
            && (stale is not IKeepOnThemeChange keep || !keep.KeepOnThemeChange))
        {
            _pageCache.Remove(item.Key);
            _staleTheme.Remove(item.Key);
        }
        try
        {
            if (!_pageCache.TryGetValue(item.Key, out var page))
            {
                page = item.Create();
                _pageCache[item.Key] = page;
                WireIsoLinks(page);
            }
            PageHost.Content = page;
            // The camera and microphone page turns off the window backdrop, and every other page
            // uses the theme's backdrop.
            WindowBackdropType = page is CamMicView ? WindowBackdropType.None : ThemeService.Backdrop;
            PlayPageEntrance();
        }
        catch (Exception ex)
        {
            string? log = CrashLog.Write(ex, "Mở trang \"" + item.Title + "\"");
            PageHost.Content = new PlaceholderView(item.Title, "Toolbox24",
                "Không mở được trang này: " + ex.Message + (log == null ? "" : "\nChi tiết đã ghi vào " + log));
        }
    }

    /// <summary>
    /// Folded holds the precomputed folded text of title, subtitle and description, used for rank 2
    /// matches.
    /// </summary>
    private sealed record SearchEntry(string Title, string Subtitle, string Icon, string Folded, Action Open);

    /// <summary>
    /// Field order and types follow the Win32 FLASHWINFO layout that FlashWindowEx reads. dwTimeout
    /// is left at 0.
    /// </summary>
    private struct FLASHWINFO
    {
        public uint cbSize;
        public nint hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }
}
