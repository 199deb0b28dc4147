/*
 * Builds a WPF settings panel for an automated user-activity run covering video, typing, games,
 * CPU/RAM/GPU load, looping and the low-battery threshold. On start it turns those settings into a
 * SimSettings and hands them to a SimEngine running on its own STA background thread. The engine's
 * log and status callbacks are posted back to the dispatcher. The `engine` field is the one piece
 * of run state: StartSim sets it, StopSim only asks it to cancel, and Finished, posted by the
 * worker when Run returns, clears it, releases the global Ctrl+Alt+X hotkey, restores the window
 * and runs any pending afterStop callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using CydaLio.Services;

namespace CydaLio.Views
{
    // Giả lập người dùng: xem video, gõ Word / Excel, chơi game, ép hiệu năng (CPU, RAM, VGA);
    // Ctrl+Alt+X = dừng khẩn cấp.
    public class SimulatorView : UserControl, IKeepOnThemeChange
    {
        /// <summary>
        /// Identifies this registration for RegisterHotKey and UnregisterHotKey, and is compared
        /// with wParam in WndProc to recognise the hotkey.
        /// </summary>
        private const int HOTKEY_ID = 0x5A11;
        /// <summary>
        /// WM_HOTKEY is the Win32 message posted to a window when a hotkey registered on its handle
        /// is pressed.
        /// </summary>
        private const int WM_HOTKEY = 0x0312;
        /// <summary>
        /// Win32 modifier flags, combined with bitwise OR for RegisterHotKey; MOD_NOREPEAT stops
        /// repeated WM_HOTKEY messages while the keys stay held down.
        /// </summary>
        private const uint MOD_ALT = 0x0001, MOD_CONTROL = 0x0002, MOD_NOREPEAT = 0x4000;

        // URL mặc định (14 video)
        private const string DefaultUrls = "https://www.youtube.com/watch?v=LXb3EKWsInQ\r\nhttps://www.youtube.com/watch?v=kJQP7kiw5Fk\r\nhttps://www.youtube.com/watch?v=9bZkp7q19f0\r\nhttps://www.youtube.com/watch?v=dQw4w9WgXcQ\r\nhttps://www.youtube.com/watch?v=JGwWNGJdvx8\r\nhttps://www.youtube.com/watch?v=RgKAFK5djSk\r\nhttps://www.youtube.com/watch?v=OPf0YbXqDm0\r\nhttps://www.youtube.com/watch?v=fJ9rUzIMcZQ\r\nhttps://www.youtube.com/watch?v=hT_nvWreIhg\r\nhttps://www.youtube.com/watch?v=CevxZvSJLk8\r\nhttps://www.youtube.com/watch?v=60ItHLz5WEA\r\nhttps://www.youtube.com/watch?v=2Vv-BfVoq4g\r\nhttps://www.youtube.com/watch?v=YQHsXMglC9A\r\nhttps://www.youtube.com/watch?v=pRpeEdMmmQ0";

        private CheckBox cVideo, cMute, cMouse, cWord, cExcel, cGame, cCpu, cRam, cGpuOn, cGpuDis, cShuffle, cMin;
        private RadioButton rStressAlways, rStressRandom;
        /// <summary>
        /// Every box here is made by Num, which stores its allowed "min;max" range in Tag; Collect
        /// reads them through V, which clamps to that range.
        /// </summary>
        private TextBox nClips, nClipMin, nWordMin, nExcelMin, nGameMin, nCps, nLoops, nHours, nPause, nCpu, nRam, nStressMin, nBatt;
        private ComboBox cbBrowser, cbText, cbGame;
        private TextBox tUrls, tCustom, tLog;
        private Button bStart, bStop, bTryGame;
        private TextBlock status;
        /// <summary>
        /// Non-null exactly while a run is active: StartSim sets it before the worker starts and
        /// only Finished clears it.
        /// </summary>
        private SimEngine engine;
        private HwndSource hwndSrc;
        private bool hotkey;
        /// <summary>
        /// Callback queued by StopThen, run once either immediately or by Finished after the engine
        /// has really stopped.
        /// </summary>
        private Action afterStop;

        /// <summary>
        /// These two brushes are built once and frozen, so they can be shared by every instance.
        /// </summary>
        private static readonly Brush Red = Br(0xF8, 0x71, 0x71), Green = Br(0x4A, 0xDE, 0x80);
        /// <summary>
        /// Unlike Red and Green, these are looked up from application resources each time they are
        /// read, so they use whichever theme is active at that moment.
        /// </summary>
        private static Brush Blue => Theme("AccentTextFillColorPrimaryBrush");
        private static Brush Gray => Theme("TextFillColorSecondaryBrush");
        private static Brush LogBg => Theme("CardBackgroundFillColorDefaultBrush");
        /// <summary>
        /// FindResource throws if the key is absent from the application's resources.
        /// </summary>
        private static Brush Theme(string key) => (Brush)System.Windows.Application.Current.FindResource(key);
        /// <summary>
        /// The view asks to be kept across theme changes only while a run is active, so a rebuild
        /// cannot drop the running engine.
        /// </summary>
        public bool KeepOnThemeChange => IsRunning;
        public bool IsRunning => engine != null;
        /// <summary>
        /// Freezing makes the brush read-only and usable from any thread.
        /// </summary>
        private static Brush Br(byte r, byte g, byte b) { var x = new SolidColorBrush(Color.FromRgb(r, g, b)); x.Freeze(); return x; }

        // ---------------- giao diện ----------------
        private readonly List<Control> runLockable = new List<Control>();
        /// <summary>
        /// Filled in the constructor by the adapter's Discrete flag; used for the checkbox labels,
        /// their enabled state, and copied into the settings at start.
        /// </summary>
        private List<D3D.GpuAdapter> gpuOn = new List<D3D.GpuAdapter>();
        private List<D3D.GpuAdapter> gpuDis = new List<D3D.GpuAdapter>();
        public SimulatorView()
        {
            SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 13;

            // Any failure while listing adapters is swallowed, leaving the lists with whatever was
            // added before it, possibly empty, which disables the matching GPU checkboxes.
            try
            {
                foreach (var g in D3D.ListAdapters())
                    if (g.Discrete) gpuDis.Add(g); else gpuOn.Add(g);
            }
            catch { }

            // Four rows: the scrollable settings, the button footer, the status line, and the log,
            // which takes the remaining height.
            var root = new Grid { Margin = new Thickness(16) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var box = new StackPanel();

            // ---------- 1. XEM VIDEO ----------
            cVideo = Chk("Xem YouTube", true); cMute = Chk("Tắt tiếng YouTube", true);
            cbBrowser = Combo(200, "Microsoft Edge", "Google Chrome", "Trình duyệt mặc định"); cbBrowser.SelectedIndex = 0;
            // Num(default, min, max): this box starts at 2 and Collect clamps it to 1..50.
            nClips = Num(2, 1, 50);
            nClipMin = Num(60, 0, 600);
            cMouse = Chk("Di chuyển chuột ngẫu nhiên khi xem", true);
            tUrls = new TextBox { AcceptsReturn = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Height = 78, Text = DefaultUrls, FontFamily = new FontFamily("Consolas"), FontSize = 12, Margin = new Thickness(0, 4, 0, 0) };
            box.Children.Add(Group("1. XEM VIDEO",
                Row(cVideo, cMute, Lbl("Trình duyệt:"), cbBrowser),
                Row(Lbl("Số clip mỗi vòng:"), nClips, Lbl("Xem hết video, video dài hơn (phút) thì cắt:"), nClipMin),
                Row(cMouse),
                Row(Lbl("Danh sách link video (mỗi dòng 1 link, chọn ngẫu nhiên):")), tUrls));

            // ---------- 2. SOẠN THẢO VĂN BẢN ----------
            cWord = Chk("Gõ Word", true); nWordMin = Num(5, 1, 600);
            cExcel = Chk("Nhập Excel", true); nExcelMin = Num(5, 1, 600);
            nCps = Num(8, 1, 40);
            cbText = Combo(220, "Câu tiếng Việt ngẫu nhiên", "Ký tự ngẫu nhiên", "Văn bản tự nhập bên dưới"); cbText.SelectedIndex = 0;
            tCustom = new TextBox { AcceptsReturn = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Height = 52, IsEnabled = false,
                Text = "Nhập nội dung bạn muốn phần mềm gõ lặp lại vào đây...", Margin = new Thickness(0, 4, 0, 0) };
            // Keeps the custom-text box editable only when the third text mode is chosen.
            cbText.SelectionChanged += (s, e) => tCustom.IsEnabled = cbText.SelectedIndex == 2; // chọn mục "tự nhập" là mở luôn ô nhập
            box.Children.Add(Group("2. SOẠN THẢO VĂN BẢN  (máy không có Office sẽ gõ bằng Notepad)",
                Row(cWord, Lbl("Phút:"), nWordMin, cExcel, Lbl("Phút:"), nExcelMin, Lbl("Tốc độ gõ (ký tự/giây):"), nCps),
                Row(Lbl("Nội dung gõ (Word / Notepad):"), cbText), tCustom));

            // ---------- 3. CHƠI GAME ----------
            cGame = Chk("Chơi game (máy tự chơi)", true);
            cbGame = Combo(200, "Ngẫu nhiên mỗi vòng", "Phá gạch", "Rắn săn mồi"); cbGame.SelectedIndex = 0;
            nGameMin = Num(5, 1, 600);
            bTryGame = new Button { Content = "Chơi thử", Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(10, 0, 0, 0) };
            // Index 1 opens the brick game; any other index, including the random choice, opens
            // the snake game.
            bTryGame.Click += (s, e) => { if (cbGame.SelectedIndex == 1) new BreakoutWindow(false, 0, null, null).Show(); else new SnakeWindow(false, 0, null, null).Show(); };
            box.Children.Add(Group("3. CHƠI GAME", Row(cGame, cbGame, Lbl("Phút:"), nGameMin, bTryGame)));

            // ---------- 4. ÉP HIỆU NĂNG ----------
            int cores = Environment.ProcessorCount;
            // Only the total is used here, for the label; dividing by 1073741824 (2^30) turns
            // bytes into GB, so 17179869184 bytes shows as "16.0".
            BenchSystem.ReadMemory(out var totalMem, out _, out _);
            cCpu = Chk("Ép CPU", true); nCpu = Num(1, 1, cores);
            cRam = Chk("Ép RAM", true); nRam = Num(50, 10, 95);
            cGpuOn = Chk("Ép VGA onboard" + (gpuOn.Count > 0 ? "  (" + gpuOn[0].Name + ")" : "  (không có)"), false);
            cGpuDis = Chk("Ép VGA rời" + (gpuDis.Count > 0 ? "  (" + string.Join(" + ", gpuDis.Select(x => x.Name).ToArray()) + ")" : "  (máy không có VGA rời)"), false);
            cGpuOn.IsEnabled = gpuOn.Count > 0;
            cGpuDis.IsEnabled = gpuDis.Count > 0;
            rStressAlways = new RadioButton { Content = "Ép luôn chạy (song song suốt quá trình)", Margin = new Thickness(0, 5, 16, 0) };
            rStressRandom = new RadioButton { Content = "Chạy ngẫu nhiên cùng các tác vụ trên, mỗi lần ép (phút):", IsChecked = true, Margin = new Thickness(0, 5, 4, 0) };
            nStressMin = Num(5, 1, 600);
            // Only random mode uses the per-burst minutes, so the box is enabled with that option
            // and disabled when stress runs all the time.
            rStressRandom.Checked += (s, e) => { if (nStressMin != null) nStressMin.IsEnabled = true; };
            rStressAlways.Checked += (s, e) => { if (nStressMin != null) nStressMin.IsEnabled = false; };
            box.Children.Add(Group("4. ÉP HIỆU NĂNG",
                Row(rStressAlways, rStressRandom, nStressMin),
                Row(cCpu, Lbl("Số luồng chạy 100%:"), nCpu, Lbl("/ " + cores + " luồng của máy  (" + cores + " = ép toàn bộ CPU)")),
                Row(cRam, Lbl("Giữ mức sử dụng RAM ở:"), nRam, Lbl("%  tổng RAM (" + (totalMem / 1073741824.0).ToString("0.0") + " GB). Tự điều chỉnh khi các ứng dụng khác dùng thêm / bớt RAM")),
                Row(cGpuOn, cGpuDis, Lbl("  (chạy 100% bằng DirectX 11)"))));

            // ---------- 5. LẶP LẠI ----------
            nLoops = Num(0, 0, 100000); nHours = Num(0, 0, 720); nPause = Num(5, 0, 600);
            cShuffle = Chk("Chạy ngẫu nhiên các tác vụ đã tích", true);
            cMin = Chk("Thu nhỏ cửa sổ CydaLio khi chạy", true);
            box.Children.Add(Group("5. LẶP LẠI",
                Row(Lbl("Số vòng (0 = lặp mãi):"), nLoops, Lbl("Giới hạn tổng thời gian (giờ, 0 = không giới hạn):"), nHours, Lbl("Nghỉ giữa các bước (giây):"), nPause),
                Row(cShuffle, cMin)));

            // ---------- 6. CẢNH BÁO PIN ----------
            // Tự lưu khi rời ô nhập (LostFocus) hoặc nhấn Enter
            nBatt = Num(LowBatteryWatcher.Threshold, 5, 50);
            nBatt.LostFocus += (s, e) => SaveBattery();
            nBatt.KeyDown += (s, e) => { if (e.Key == Key.Enter) SaveBattery(); };
            box.Children.Add(Group("6. CẢNH BÁO PIN",
                Row(Lbl("Báo pin yếu khi dưới (%):"), nBatt, Lbl("(mặc định 25%. Chỉ là cảnh báo của CydaLio: hiện bảng và phát âm thanh, không thay đổi cài đặt Windows)"))));

            // ---------- khung chứa + nút + trạng thái + nhật ký ----------
            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 430, Content = box };
            Grid.SetRow(scroll, 0);
            root.Children.Add(scroll);

            bStart = new Button { Content = "▶  Bắt đầu", Padding = new Thickness(14, 3, 14, 3), Margin = new Thickness(0, 8, 8, 0) };
            bStop = new Button { Content = "■  Dừng", Padding = new Thickness(14, 3, 14, 3), Margin = new Thickness(0, 8, 14, 0), IsEnabled = false };
            bStart.Click += (s, e) => StartSim();
            // The Stop button, the hotkey and StopThen all go through StopSim, which only requests
            // cancellation.
            bStop.Click += (s, e) => StopSim("Đã bấm Dừng");

            var hotkeyInfo = new TextBlock
            {
                Text = "Dừng khẩn cấp bất kỳ lúc nào: nhấn  Ctrl + Alt + X",
                Foreground = Red, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 12, 0, 0)
            };

            var footer = new WrapPanel();
            footer.Children.Add(bStart); footer.Children.Add(bStop); footer.Children.Add(hotkeyInfo);
            Grid.SetRow(footer, 1);
            root.Children.Add(footer);

            status = new TextBlock
            {
                Text = "Sẵn sàng", Foreground = Gray, FontWeight = FontWeights.Bold, FontSize = 14,
                Margin = new Thickness(0, 4, 0, 4), TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetRow(status, 2);
            root.Children.Add(status);

            tLog = new TextBox
            {
                IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = LogBg,
                FontFamily = new FontFamily("Consolas"), FontSize = 12, MinHeight = 110
            };
            Grid.SetRow(tLog, 3);
            root.Children.Add(tLog);

            Content = root;

            // khóa trong lúc chạy
            runLockable.AddRange(new Control[] { cVideo, cMute, cMouse, cWord, cExcel, cGame, cShuffle, cMin,
                cbBrowser, cbText, nClips, nClipMin, nWordMin, nExcelMin, nGameMin, cbGame, bTryGame,
                cCpu, nCpu, cRam, nRam, cGpuOn, cGpuDis,
                rStressAlways, rStressRandom, nCps, nLoops, nHours, nPause, tUrls });
        }

        // ---------------- dựng giao diện ----------------
        private static CheckBox Chk(string t, bool on) => new CheckBox { Content = t, IsChecked = on, Margin = new Thickness(0, 5, 14, 0), VerticalAlignment = VerticalAlignment.Center };
        private static TextBlock Lbl(string t) => new TextBlock { Text = t, Margin = new Thickness(0, 7, 6, 0), VerticalAlignment = VerticalAlignment.Top };
        private static ComboBox Combo(double width, params string[] items)
        {
            var c = new ComboBox { Width = width, Margin = new Thickness(0, 3, 14, 0) };
            foreach (var i in items) c.Items.Add(i);
            return c;
        }
        /// <summary>
        /// Tag carries "min;max" for V; the input filter rejects typed text that is not all digits,
        /// so a minus sign cannot be typed.
        /// </summary>
        private static TextBox Num(int val, int min, int max)
        {
            var t = new TextBox { Text = val.ToString(), Width = 64, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 3, 14, 0), Tag = min + ";" + max };
            t.PreviewTextInput += (s, e) => { if (!Regex.IsMatch(e.Text, "^[0-9]+$")) e.Handled = true; };
            return t;
        }
        /// <summary>
        /// Returns def when the text does not parse (empty, or beyond int range), otherwise clamps
        /// to the Tag range. For nRam (10..95), "120" gives 95, "5" gives 10, and "" gives the
        /// default 50. The default itself is not clamped.
        /// </summary>
        private static int V(TextBox t, int def)
        {
            if (t == null || !int.TryParse(t.Text, out int v)) return def;
            var p = ((string)t.Tag).Split(';'); int min = int.Parse(p[0]), max = int.Parse(p[1]);
            return Math.Max(min, Math.Min(max, v));
        }
        private static WrapPanel Row(params UIElement[] items) { var w = new WrapPanel { Margin = new Thickness(0, 2, 0, 4) }; foreach (var i in items) w.Children.Add(i); return w; }
        private static GroupBox Group(string title, params UIElement[] rows)
        {
            var sp = new StackPanel { Margin = new Thickness(6, 2, 6, 6) };
            foreach (var r in rows) sp.Children.Add(r);
            // Blue is read once here, so the group header colour is fixed when the view is built.
            return new GroupBox { Header = title, Foreground = Blue, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8), Content = sp };
        }
        // Lưu ngưỡng Báo pin yếu: độc lập với Start/Stop, lưu ngay khi rời ô nhập.
        private void SaveBattery()
        {
            // Falls back to 25 on unparsable text, clamps to 5..50 and writes the value back, so
            // "80" is shown and stored as 50.
            int v = V(nBatt, 25);
            nBatt.Text = v.ToString();
            LowBatteryWatcher.Threshold = v;
        }

        public void Start() { }
        public void Stop() { }

        private void Log(string s)
        {
            // Once the log passes 300,000 characters it keeps only the text from index 150,000 on,
            // so its size drops by about half instead of growing without bound. Must run on the UI
            // thread; engine callbacks reach it through Ui.
            if (tLog.Text.Length > 300000) tLog.Text = tLog.Text.Substring(150000);
            tLog.AppendText(s + Environment.NewLine);
            tLog.ScrollToEnd();
        }
        /// <summary>
        /// Posts asynchronously with BeginInvoke so the worker thread never waits for the UI; any
        /// exception while posting is swallowed.
        /// </summary>
        private void Ui(Action a) { try { Dispatcher.BeginInvoke(a); } catch { } }

        // ---------------- thu cấu hình ----------------
        private SimSettings Collect()
        {
            // Snapshots every control into a SimSettings, using V's defaults for bad numbers.
            // Browser index 1 maps to "chrome", 2 to "default", and anything else, including 0 or
            // -1, to "edge". GameKind and TextMode are the raw combo indices.
            var s = new SimSettings
            {
                Video = cVideo.IsChecked == true, MuteYoutube = cMute.IsChecked == true,
                Word = cWord.IsChecked == true, Excel = cExcel.IsChecked == true,
                Game = cGame.IsChecked == true, GameMinutes = V(nGameMin, 5), GameKind = cbGame.SelectedIndex,
                StressCpu = cCpu.IsChecked == true, CpuThreads = V(nCpu, 1),
                StressRam = cRam.IsChecked == true, RamPercent = V(nRam, 50),
                StressRandom = rStressRandom.IsChecked == true, StressMinutes = V(nStressMin, 5),
                MouseMove = cMouse.IsChecked == true, Shuffle = cShuffle.IsChecked == true,
                Minimize = cMin.IsChecked == true,
                Browser = cbBrowser.SelectedIndex == 1 ? "chrome" : cbBrowser.SelectedIndex == 2 ? "default" : "edge",
                ClipsPerRound = V(nClips, 2), MaxClipMinutes = V(nClipMin, 60),
                WordMinutes = V(nWordMin, 5), ExcelMinutes = V(nExcelMin, 5), Cps = V(nCps, 8),
                TextMode = cbText.SelectedIndex, CustomText = tCustom.Text,
                Loops = V(nLoops, 0), MaxHours = V(nHours, 0), PauseSec = V(nPause, 5)
            };
            // Each non-empty line is trimmed and kept only if it is an absolute http or https URI,
            // stored in normalised AbsoluteUri form. A line without a scheme fails the absolute
            // parse and is dropped.
            foreach (var u in tUrls.Text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                if (Uri.TryCreate(u.Trim(), UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                    s.Urls.Add(uri.AbsoluteUri);
            return s;
        }
        private void SetRunning(bool run)
        {
            bStart.IsEnabled = !run; bStop.IsEnabled = run;
            foreach (var c in runLockable) c.IsEnabled = !run;
            // Whatever the run state, a GPU checkbox is enabled only if at least one adapter of
            // that kind was found.
            cGpuOn.IsEnabled = !run && gpuOn.Count > 0;
            cGpuDis.IsEnabled = !run && gpuDis.Count > 0;
            nStressMin.IsEnabled = !run && rStressRandom.IsChecked == true;
            tCustom.IsEnabled = !run && cbText.SelectedIndex == 2;
            // Only the running state sets the status here; on stop, Finished writes the final text
            // and colour itself.
            if (run) { status.Foreground = Blue; status.Text = "Đang chạy..."; }
        }

        private Window Owner() => Window.GetWindow(this);

        // ---------------- thao tác ----------------
        private void StartSim()
        {
            // A second start is ignored while a run exists.
            if (engine != null) return;
            var s = Collect();
            // Adapters are added here rather than in Collect because the lists belong to the view,
            // not to the controls.
            if (cGpuOn.IsChecked == true) s.GpuOnboard.AddRange(gpuOn);
            if (cGpuDis.IsChecked == true) s.GpuDiscrete.AddRange(gpuDis);
            // The run needs at least one activity or stress option; otherwise it warns and leaves
            // the state unchanged.
            if (!s.Video && !s.Word && !s.Excel && !s.Game && !s.AnyStress)
            { MessageBox.Show(Owner(), "Hãy chọn ít nhất 1 hoạt động (Xem video / Word / Excel / Game / Ép hiệu năng).", "Giả lập người dùng", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            if (s.Video && s.Urls.Count == 0)
            { MessageBox.Show(Owner(), "Danh sách link video đang trống hoặc không hợp lệ (link phải bắt đầu bằng http:// hoặc https://).", "Giả lập người dùng", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            var msg = "Trong khi chạy, phần mềm sẽ tự mở trình duyệt, Word, Excel, gõ phím"
                + (s.MouseMove ? " và di chuyển chuột" : "") + ".\n\n"
                + "• Âm lượng loa sẽ được đặt 50%.\n• Đừng thao tác lên máy trong lúc chạy.\n"
                + "• Hãy LƯU và ĐÓNG các file Word / Excel đang mở trước khi bắt đầu.\n• Dừng khẩn cấp: nhấn Ctrl + Alt + X.\n\nBắt đầu?";
            // Any answer except Yes cancels before anything has been registered or started.
            if (MessageBox.Show(Owner(), msg, "Giả lập người dùng", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes) return;

            // The hook and hotkey need the Win32 window hosting this view. If there is none,
            // hotkey stays false and the log tells the user to use the Stop button. 0x58 is the
            // virtual-key code for X.
            hwndSrc = PresentationSource.FromVisual(this) as HwndSource;
            if (hwndSrc != null) { hwndSrc.AddHook(WndProc); hotkey = RegisterHotKey(hwndSrc.Handle, HOTKEY_ID, MOD_CONTROL | MOD_ALT | MOD_NOREPEAT, 0x58 /* X */); }

            // The local eng is captured so callbacks and Finished refer to this run. The engine ==
            // eng test drops status messages posted after Finished has cleared the field, so a
            // late update cannot overwrite the final result.
            var eng = new SimEngine(s);
            eng.Log = x => Ui(() => Log(x));
            eng.Status = x => Ui(() => { if (engine == eng) status.Text = x; });
            // Set before the thread starts, so IsRunning is already true and StopSim can cancel at
            // once.
            engine = eng;
            // Paired with KeepAwake(false) in Finished.
            BenchSystem.KeepAwake(true);
            SetRunning(true);
            // Adds a blank line before the header only when the log already has text from an
            // earlier run.
            Log((tLog.Text.Length > 0 ? Environment.NewLine : "") + "===== BẮT ĐẦU GIẢ LẬP  -  " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " =====");
            if (!hotkey) Log("(Không đăng ký được phím tắt Ctrl+Alt+X - phím này đang bị phần mềm khác dùng. Hãy dùng nút Dừng.)");
            if (s.Minimize && Owner() is Window w) w.WindowState = WindowState.Minimized;

            // Run blocks until the engine ends or is cancelled. Any exception message is captured,
            // and Finished is posted in every case, so cleanup happens even on failure.
            var th = new Thread(() =>
            {
                string fail = null;
                try { eng.Run(); } catch (Exception ex) { fail = ex.Message; }
                Ui(() => Finished(eng, fail));
            }) { IsBackground = true, Name = "Simulator" };
            // Uses an STA apartment, which COM automation and WPF windows created on that thread
            // require; IsBackground keeps the thread from holding the process open on exit.
            th.SetApartmentState(ApartmentState.STA);
            th.Start();
        }

        // why = lý do hiển thị trên nhật ký.
        private void StopSim(string why)
        {
            // Does nothing when there is no run or it is already cancelled. It only requests
            // cancellation; the engine field is cleared later by Finished when Run returns.
            if (engine == null || engine.Cancelled) return;
            engine.Cancel();
            Log(DateTime.Now.ToString("HH:mm:ss") + "  " + why + " - đang đóng các ứng dụng đã mở...");
            status.Text = "Đang dừng...";
            // Start stays disabled until Finished re-enables the controls.
            bStop.IsEnabled = false;
        }

        // Dùng khi thoát ứng dụng: after chạy ngay nếu không còn engine, hoặc do Finished() gọi khi engine dừng thật.
        public void StopThen(Action after)
        {
            // Stored before StopSim so Finished can run it later. With no engine the callback runs
            // here at once; with an engine already cancelled, StopSim returns early but Finished
            // still runs it. Copying and nulling first ensures it runs only once.
            afterStop = after;
            StopSim("Đóng ứng dụng");
            if (engine == null && afterStop != null) { var c = afterStop; afterStop = null; c(); }
        }

        private void Finished(SimEngine eng, string fail)
        {
            // Cleared first so status callbacks still queued are ignored and IsRunning turns false
            // before the controls unlock.
            engine = null;
            // Unregisters only if registration succeeded, then resets the flag for the next run.
            if (hotkey && hwndSrc != null) { UnregisterHotKey(hwndSrc.Handle, HOTKEY_ID); hotkey = false; }
            BenchSystem.KeepAwake(false);
            SetRunning(false);
            // Restores the window whether it was minimized by StartSim or by the user.
            if (Owner() is Window w && w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;

            // For 3 loops, no errors and a cancelled run, this reads "Kết thúc: hoàn thành 3 vòng
            // trong …, không có lỗi (dừng theo yêu cầu)". A worker exception replaces the summary
            // entirely, and the status turns red on failure or any step errors.
            string result = "Kết thúc: hoàn thành " + eng.LoopsDone + " vòng trong " + SimEngine.Fmt(eng.Elapsed)
                + (eng.Errors > 0 ? ", " + eng.Errors + " bước bị lỗi" : ", không có lỗi")
                + (eng.Cancelled ? " (dừng theo yêu cầu)" : "");
            if (fail != null) result = "Dừng do lỗi: " + fail;
            status.Text = result;
            status.Foreground = fail != null || eng.Errors > 0 ? Red : Green;
            Log("===== " + result + " =====");

            // Runs the callback queued by StopThen exactly once, after all cleanup.
            if (afterStop != null) { var c = afterStop; afterStop = null; c(); }
        }

        [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr h, int id, uint mods, uint vk);
        [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr h, int id);
        /// <summary>
        /// Always returns zero. handled is set only for this view's hotkey id, so other messages
        /// continue to normal processing. The window is restored so the stopping progress is
        /// visible.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_HOTKEY && wParam.ToInt64() == HOTKEY_ID)
            {
                StopSim("Đã nhấn Ctrl + Alt + X");
                if (Owner() is Window w && w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
                handled = true;
            }
            return IntPtr.Zero;
        }
    }
}
