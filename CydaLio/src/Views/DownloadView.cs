using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Threading;
using Microsoft.Win32;
using CydaLio.Core;

namespace CydaLio.Views;

/// <summary>TiDownload: tải file (nhiều luồng), video (yt-dlp), torrent; nhận link từ tiện ích trình duyệt, danh sách ISO có sẵn.</summary>
public sealed class DownloadView : UserControl, IKeepOnThemeChange
{
    /// <summary>Danh sách tải đang chạy nền, không dựng lại khi đổi giao diện.</summary>
    public bool KeepOnThemeChange => true;

    /// <summary>Tên (hoặc link) của mục vừa thêm bằng <see cref="AddExternal"/>, để báo ở khay hệ thống.</summary>
    public string LastAddedName { get; private set; } = "";

    /// <summary>Link người dùng vừa chọn "Tải bằng trình duyệt": lượt bắt tải kế tiếp của link đó để trình duyệt giữ.</summary>
    private static readonly Dictionary<string, DateTime> ToBrowser = new();
    private static bool _loaded;

    private readonly ObservableCollection<Row> _rows = new();
    private readonly ListView _list = new() { MinHeight = 260, SelectionMode = SelectionMode.Extended };
    private readonly TextBox _links = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 56, MaxHeight = 120, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly TextBox _speed = new() { Width = 70, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly ComboBox _after = new() { Width = 140, VerticalAlignment = VerticalAlignment.Center };
    private readonly ComboBox _quality = new() { Width = 170, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBlock _addonText = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
    private readonly Button _addonBtn = Btn("");
    private readonly Button _pause = Btn("Tạm dừng"), _resume = Btn("Tải tiếp"), _remove = Btn("Xóa"), _open = Btn("Mở file"),
        _hash = Btn("Kiểm tra mã hash"), _use = Btn("Dùng ISO này"), _browser = Btn("Tải bằng trình duyệt");
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private Action<string>? _reinstall, _winpe;
    private IsoListWindow? _isoWin;
    private DateTime _startAt = DateTime.MinValue, _stopAt = DateTime.MinValue, _sayUntil;
    private bool _busy, _addonBusy;

    private static readonly (string Label, string Act)[] AfterActs = { ("Không làm gì", ""), ("Tắt máy", "shutdown"), ("Ngủ", "sleep") };

    public DownloadView()
    {
        if (!_loaded)
        {
            _loaded = true;
            try { DlEngine.Load(DlEngine.ListPath); }
            catch (Exception ex) { CrashLog.Write(ex, "Đọc danh sách TiDownload"); }
            SpeedLimit.Kbps = int.TryParse(AppSettings.GetString("DlSpeedKbps"), out int k) && k > 0 ? k : 0;
        }
        lock (DlEngine.Items) foreach (var it in DlEngine.Items) _rows.Add(new Row(it));

        var root = new StackPanel { Margin = new Thickness(24, 16, 24, 24) };

        // ---- Thêm link ----
        var add = Card();
        var addPanel = new StackPanel();
        addPanel.Children.Add(Title("Thêm link tải"));
        addPanel.Children.Add(Hint("Dán một hoặc nhiều link (mỗi dòng một link): http(s), magnet, video YouTube / Facebook / TikTok. Lưu vào " + DownloadDir() + "."));
        _links.Margin = new Thickness(0, 8, 0, 8);
        addPanel.Children.Add(_links);
        var addRow = Row2();
        var btnAdd = Btn("Thêm vào danh sách");
        btnAdd.Click += (_, _) => AddLinks(_links.Text);
        var btnTorrent = Btn("Thêm file .torrent...");
        btnTorrent.Click += (_, _) => PickTorrent();
        var btnIso = Btn("ISO có sẵn...");
        btnIso.Click += (_, _) => OpenIsoList();
        var btnExt = Btn("Tích hợp trình duyệt...");
        btnExt.Click += (_, _) => new BrowserSetupWindow { Owner = Window.GetWindow(this) }.ShowDialog();
        var btnDir = Btn("Mở thư mục tải");
        btnDir.Click += (_, _) => Explore(DownloadDir(), null);
        foreach (var b in new[] { btnAdd, btnTorrent, btnIso, btnExt, btnDir }) addRow.Children.Add(b);
        addPanel.Children.Add(addRow);
        add.Child = addPanel;
        root.Children.Add(add);

        // ---- Tùy chọn ----
        var opt = Card();
        var optPanel = new StackPanel();
        optPanel.Children.Add(Title("Tùy chọn"));
        var optRow = Row2();
        optRow.Children.Add(Lbl("Giới hạn tốc độ (KB/s, 0 = không):"));
        _speed.Text = SpeedLimit.Kbps.ToString();
        _speed.Margin = new Thickness(0, 0, 16, 6);
        _speed.LostFocus += (_, _) => SetSpeed();
        optRow.Children.Add(_speed);
        var btnSchedule = Btn("Hẹn giờ...");
        btnSchedule.Click += (_, _) => Schedule();
        optRow.Children.Add(btnSchedule);
        optRow.Children.Add(Lbl("Khi tải xong hết:"));
        foreach (var a in AfterActs) _after.Items.Add(a.Label);
        _after.SelectedIndex = 0;
        _after.Margin = new Thickness(0, 0, 16, 6);
        optRow.Children.Add(_after);
        optRow.Children.Add(Lbl("Chất lượng video:"));
        _quality.Margin = new Thickness(0, 0, 0, 6);
        FillQuality();
        _quality.SelectionChanged += (_, _) =>
        {
            if (_quality.SelectedItem is ComboBoxItem ci) AppSettings.SetString("VideoQuality", (string)ci.Tag);
        };
        optRow.Children.Add(_quality);
        optPanel.Children.Add(optRow);
        var addonRow = Row2();
        _addonBtn.Click += async (_, _) => await AddonAction();
        addonRow.Children.Add(_addonBtn);
        addonRow.Children.Add(_addonText);
        optPanel.Children.Add(addonRow);
        opt.Child = optPanel;
        root.Children.Add(opt);

        // ---- Danh sách ----
        var listCard = Card();
        var listPanel = new StackPanel();
        listPanel.Children.Add(Title("Danh sách tải"));
        var tools = Row2();
        foreach (var b in new[] { _pause, _resume, _remove, _open, _hash, _use, _browser }) tools.Children.Add(b);
        _pause.Click += (_, _) => { foreach (var r in Selected()) Pause(r.It); };
        _resume.Click += (_, _) => { foreach (var r in Selected()) Resume(r.It); DlEngine.Pump(); };
        _remove.Click += (_, _) => RemoveSelected();
        _open.Click += (_, _) => { if (Selected().FirstOrDefault() is { } r) OpenFile(r.It); };
        _hash.Click += (_, _) => CheckHash();
        _use.Click += (_, _) => UseIso();
        _browser.Click += (_, _) => ToBrowserSelected();
        listPanel.Children.Add(tools);
        _list.Margin = new Thickness(0, 8, 0, 0);
        _list.ItemsSource = _rows;
        _list.View = Columns();
        _list.SelectionChanged += (_, _) => UpdateButtons();
        _list.MouseDoubleClick += (_, _) => { if (Selected().FirstOrDefault() is { It.State: 3 } r) OpenFile(r.It); };
        listPanel.Children.Add(_list);
        listPanel.Children.Add(_status);
        listCard.Child = listPanel;
        root.Children.Add(listCard);

        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        VideoDl.StateChanged += () => Dispatcher.BeginInvoke(new Action(ShowAddon));
        ShowAddon();
        UpdateButtons();
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
        DlEngine.Pump();
        // The weekly yt-dlp check runs in the background; no network just leaves the saved state.
        if (VideoDl.CheckDue) Task.Run(() => { try { VideoDl.CheckForUpdate(); } catch { } });
    }

    // ===== Dòng trong danh sách =====

    private sealed class Row : INotifyPropertyChanged
    {
        public readonly DlItem It;
        /// <summary>Mục đã chạy hoặc chờ từ lần cả danh sách dừng trước.</summary>
        public bool Queued;
        public Row(DlItem it) => It = it;

        public string Name => It.FileName != "" ? It.FileName : It.Urls.FirstOrDefault() ?? "";
        public string SizeText => It.Size > 0 ? DlEngine.Fmt(It.Size) : It.TorrentDone > 0 ? DlEngine.Fmt(It.TorrentDone) : "";
        public double Percent => It.State == 3 ? 100 : It.Size > 0 ? Math.Min(100, It.TorrentDone * 100.0 / It.Size) : 0;
        public string SpeedText => It.State == 1 && It.Speed > 0 ? DlEngine.Fmt((long)It.Speed) + "/s" : "";
        public string StatusText => It.State switch
        {
            0 => "Đang chờ",
            1 => It.Note != "" ? It.Note : It.Size > 0 ? Percent.ToString("0.0") + "%" + Left() : "Đang tải",
            2 => "Tạm dừng",
            3 => "Xong",
            _ => "Lỗi: " + It.Error,
        };

        /// <summary>Thời gian còn lại theo tốc độ hiện tại.</summary>
        private string Left()
        {
            if (It.Speed <= 0) return "";
            var t = TimeSpan.FromSeconds((It.Size - It.TorrentDone) / It.Speed);
            return " · còn " + (t.TotalHours >= 1 ? (int)t.TotalHours + " giờ " + t.Minutes + " phút" : t.TotalMinutes >= 1 ? t.Minutes + " phút" : t.Seconds + " giây");
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        public void Refresh() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    private static GridView Columns()
    {
        var bar = new FrameworkElementFactory(typeof(ProgressBar));
        bar.SetBinding(RangeBase.ValueProperty, new Binding(nameof(Row.Percent)) { Mode = BindingMode.OneWay });
        bar.SetValue(FrameworkElement.HeightProperty, 8.0);
        bar.SetValue(FrameworkElement.WidthProperty, 110.0);
        var g = new GridView();
        g.Columns.Add(new GridViewColumn { Header = "Tên", Width = 320, DisplayMemberBinding = new Binding(nameof(Row.Name)) });
        g.Columns.Add(new GridViewColumn { Header = "Dung lượng", Width = 90, DisplayMemberBinding = new Binding(nameof(Row.SizeText)) });
        g.Columns.Add(new GridViewColumn { Header = "Tiến độ", Width = 126, CellTemplate = new DataTemplate { VisualTree = bar } });
        g.Columns.Add(new GridViewColumn { Header = "Tốc độ", Width = 90, DisplayMemberBinding = new Binding(nameof(Row.SpeedText)) });
        g.Columns.Add(new GridViewColumn { Header = "Trạng thái", Width = 300, DisplayMemberBinding = new Binding(nameof(Row.StatusText)) });
        return g;
    }

    private List<Row> Selected() => _list.SelectedItems.OfType<Row>().ToList();

    // ===== Vòng cập nhật: tiến độ, hàng đợi, hẹn giờ, sau khi xong =====

    private void Tick()
    {
        DateTime now = DateTime.Now;
        if (_startAt != DateTime.MinValue && now >= _startAt) { _startAt = DateTime.MinValue; DlEngine.Hold = false; }
        if (_stopAt != DateTime.MinValue && now >= _stopAt)
        {
            _stopAt = DateTime.MinValue;
            foreach (var r in _rows) if (r.It.State <= 1) Pause(r.It);
        }
        DlEngine.Pump();
        foreach (var r in _rows) r.Refresh();
        UpdateButtons();

        foreach (var r in _rows) if (r.It.State <= 1) r.Queued = true;
        // Items held by the schedule still wait (state 0), so the list is busy until they have run.
        bool busy = _rows.Any(r => r.It.State <= 1);
        // Fires once when the last item ends, only if the items that ran or waited got done: a pause
        // or the stop time leaves them paused, and the action waits for the next end.
        if (_busy && !busy)
        {
            var work = _rows.Where(r => r.Queued).ToList();
            if (_after.SelectedIndex > 0 && work.Any(r => r.It.State == 3) && work.All(r => r.It.State != 2))
            {
                string act = AfterActs[_after.SelectedIndex].Act;
                _after.SelectedIndex = 0;
                new AfterDoneWindow(act).Show();
            }
            foreach (var r in work) r.Queued = false;
        }
        _busy = busy;

        int run = _rows.Count(r => r.It.State == 1), wait = _rows.Count(r => r.It.State == 0);
        double speed = _rows.Where(r => r.It.State == 1).Sum(r => r.It.Speed);
        var sb = new StringBuilder(_rows.Count + " mục · đang tải " + run + " · chờ " + wait);
        if (speed > 0) sb.Append(" · " + DlEngine.Fmt((long)speed) + "/s");
        if (SpeedLimit.Kbps > 0) sb.Append(" (giới hạn " + SpeedLimit.Kbps + " KB/s)");
        if (_startAt != DateTime.MinValue) sb.Append(" · bắt đầu lúc " + _startAt.ToString("HH:mm dd/MM"));
        if (_stopAt != DateTime.MinValue) sb.Append(" · dừng lúc " + _stopAt.ToString("HH:mm dd/MM"));
        // A message from Say stays a few seconds before the summary takes the line back.
        if (now >= _sayUntil) _status.Text = sb.ToString();
    }

    private void UpdateButtons()
    {
        var sel = Selected();
        _pause.IsEnabled = sel.Any(r => r.It.State <= 1);
        _resume.IsEnabled = sel.Any(r => r.It.State is 2 or 4);
        _remove.IsEnabled = sel.Count > 0;
        bool done = sel.Count == 1 && sel[0].It.State == 3;
        _open.IsEnabled = done;
        _hash.IsEnabled = done;
        _use.Visibility = done && sel[0].It.IsoKind != "" ? Visibility.Visible : Visibility.Collapsed;
        _browser.IsEnabled = sel.Count == 1 && sel[0].It.Kind == "http" && sel[0].It.State != 3;
    }

    // ===== Thêm mục =====

    private static string DownloadDir() => TiDirs.Get("Download");

    private void Add(DlItem it)
    {
        lock (DlEngine.Items) DlEngine.Items.Add(it);
        _rows.Add(new Row(it));
        DlEngine.Pump();
    }

    private static DlItem NewItem(string url, string? quality)
    {
        var it = new DlItem { Folder = DownloadDir() };
        it.Urls.Add(url);
        if (url.StartsWith("magnet:", StringComparison.OrdinalIgnoreCase)) it.Kind = "magnet";
        else if (quality != null) { it.Kind = "video"; it.Quality = quality; }
        return it;
    }

    private void AddLinks(string text)
    {
        var urls = text.Split(new[] { '\r', '\n', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(u => u.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                     || u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                     || u.StartsWith("magnet:", StringComparison.OrdinalIgnoreCase))
            .Distinct().ToList();
        if (urls.Count == 0) { Say("Không thấy link hợp lệ (http, https, magnet)."); return; }
        var videos = urls.Where(VideoDl.IsVideoUrl).ToList();
        string? q = null;
        if (videos.Count > 0)
        {
            q = AskQuality(videos.Count == 1 ? videos[0] : null, videos.Count);
            // Without a quality (add-on missing or dialog cancelled) the video links stay in the box.
            if (q == null) urls = urls.Except(videos).ToList();
        }
        foreach (var u in urls) Add(NewItem(u, VideoDl.IsVideoUrl(u) ? q : null));
        _links.Text = q == null && videos.Count > 0 ? string.Join(Environment.NewLine, videos) : "";
        if (urls.Count > 0) Say("Đã thêm " + urls.Count + " mục.");
    }

    private void PickTorrent()
    {
        var dlg = new OpenFileDialog { Title = "Chọn file torrent", Filter = "File torrent|*.torrent", Multiselect = true };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        foreach (var f in dlg.FileNames)
        {
            var it = new DlItem { Kind = "torrent", Folder = DownloadDir(), FileName = "" };
            it.Urls.Add(f);
            Add(it);
        }
    }

    /// <summary>Chất lượng cho video sắp thêm: mức đã ghi nhớ, không có thì hỏi. Null = không thêm.</summary>
    private string? AskQuality(string? url, int count)
    {
        if (!VideoDl.Installed)
        {
            var ask = MessageBox.Show(Window.GetWindow(this), "Tải video cần \"Bổ trợ tải video\" (yt-dlp + FFmpeg, tải từ GitHub, khoảng 150 MB).\n\nCài ngay bây giờ? Cài xong bấm thêm link lại.",
                "TiDownload", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (ask == MessageBoxResult.Yes) _ = AddonAction();
            return null;
        }
        string saved = AppSettings.GetString("VideoQuality") ?? "";
        if (saved != "") return saved;
        var w = new VideoQualityWindow(url, count, false) { Owner = Window.GetWindow(this) };
        if (w.ShowDialog() != true) return null;
        if (w.Remember)
        {
            AppSettings.SetString("VideoQuality", w.RememberLevel + (w.RememberH264 && w.RememberLevel != "mp3" ? "|h264" : ""));
            FillQuality();
        }
        return w.Result;
    }

    private void FillQuality()
    {
        string saved = AppSettings.GetString("VideoQuality") ?? "";
        var values = new List<string> { "", "best", "2160", "1440", "1080", "720", "480", "360", "mp3" };
        if (!values.Contains(saved)) values.Add(saved);
        _quality.Items.Clear();
        foreach (var v in values)
        {
            var ci = new ComboBoxItem { Content = v == "" ? "Hỏi mỗi lần" : VideoDl.QualityLabel(v), Tag = v };
            _quality.Items.Add(ci);
            if (v == saved) _quality.SelectedItem = ci;
        }
    }

    // ===== Từ tiện ích trình duyệt =====

    /// <summary>
    /// Chạy trên luồng của named pipe: thử link với cookie và trang gửi của trình duyệt.
    /// null = CydaLio tải được; "browser" = để trình duyệt giữ lượt tải; khác = lý do không tải được.
    /// </summary>
    public static string? CheckExternal(string line)
    {
        using var doc = JsonDocument.Parse(line);
        var r = doc.RootElement;
        string url = DlEngine.Str(r, "url");
        if (url == "") return "không có link";
        lock (ToBrowser)
            if (ToBrowser.Remove(url, out var at) && DateTime.Now - at < TimeSpan.FromMinutes(2)) return "browser";
        return DlEngine.Probe(url, DlEngine.Str(r, "referrer"), CookieHeader(r));
    }

    /// <summary>Thêm link tiện ích gửi sang ("download" hoặc "video"); chạy trên luồng giao diện.</summary>
    public bool AddExternal(string line)
    {
        using var doc = JsonDocument.Parse(line);
        var r = doc.RootElement;
        string cmd = DlEngine.Str(r, "cmd"), url = DlEngine.Str(r, "url");
        if (url == "") return false;
        if (cmd == "video")
        {
            if (r.TryGetProperty("cookies", out var ck) && ck.ValueKind == JsonValueKind.Array) VideoDl.SetCookies(url, Netscape(ck));
            string? q = AskQuality(url, 1);
            if (q == null) return false;
            Add(NewItem(url, q));
            LastAddedName = url;
            return true;
        }
        if (cmd != "download") return false;
        var it = NewItem(url, null);
        string name = DlEngine.Str(r, "filename");
        if (name != "") it.FileName = DlEngine.CleanName(name);
        it.Referrer = DlEngine.Str(r, "referrer");
        it.Cookies = CookieHeader(r);
        Add(it);
        LastAddedName = it.FileName != "" ? it.FileName : url;
        return true;
    }

    /// <summary>Cookie của tiện ích ({n, v, d, p, s, e}) thành header "a=1; b=2".</summary>
    private static string CookieHeader(JsonElement r)
    {
        if (!r.TryGetProperty("cookies", out var ck) || ck.ValueKind != JsonValueKind.Array) return "";
        return string.Join("; ", ck.EnumerateArray().Select(c => DlEngine.Str(c, "n") + "=" + DlEngine.Str(c, "v")).Where(x => x != "="));
    }

    /// <summary>Cookie của tiện ích thành file cookies định dạng Netscape cho yt-dlp.</summary>
    private static string Netscape(JsonElement ck)
    {
        var sb = new StringBuilder("# Netscape HTTP Cookie File\n");
        foreach (var c in ck.EnumerateArray())
        {
            string d = DlEngine.Str(c, "d");
            bool secure = c.TryGetProperty("s", out var s) && s.ValueKind == JsonValueKind.True;
            long exp = c.TryGetProperty("e", out var e) && e.ValueKind == JsonValueKind.Number ? e.GetInt64() : 0;
            string path = DlEngine.Str(c, "p");
            sb.Append(d).Append('\t').Append(d.StartsWith('.') ? "TRUE" : "FALSE").Append('\t')
              .Append(path == "" ? "/" : path).Append('\t').Append(secure ? "TRUE" : "FALSE").Append('\t')
              .Append(exp).Append('\t').Append(DlEngine.Str(c, "n")).Append('\t').Append(DlEngine.Str(c, "v")).Append('\n');
        }
        return sb.ToString();
    }

    // ===== ISO có sẵn =====

    /// <summary>Mở cửa sổ ISO có sẵn (links.json); ISO được tick thành mục tải.</summary>
    public void OpenIsoList()
    {
        _isoWin ??= new IsoListWindow(AddIsos) { Owner = Window.GetWindow(this) };
        _isoWin.Open();
    }

    private void AddIsos(List<IsoLink> links)
    {
        foreach (var l in links)
        {
            var it = new DlItem { Folder = DownloadDir(), Hash = l.Sha ?? "", IsoKind = l.Kind ?? "" };
            it.Urls.AddRange(l.Urls);
            if (!string.IsNullOrWhiteSpace(l.File)) it.FileName = DlEngine.CleanName(l.File);
            Add(it);
        }
        if (links.Count > 0) Say("Đã thêm " + links.Count + " ISO vào danh sách tải.");
    }

    /// <summary>Việc của nút "Dùng ISO này": cài lại Windows hoặc tạo WinPE với đường dẫn file đã tải.</summary>
    public void SetUseCallbacks(Action<string> reinstall, Action<string> winpe)
    {
        _reinstall = reinstall;
        _winpe = winpe;
    }

    private void UseIso()
    {
        if (Selected().FirstOrDefault() is not { It.State: 3 } r) return;
        (r.It.IsoKind == "winpe" ? _winpe : _reinstall)?.Invoke(r.It.FullPath);
    }

    // ===== Thao tác trên mục =====

    private static void Pause(DlItem it)
    {
        if (it.State == 0) { it.State = 2; return; }
        if (it.State == 1) it.Stop = true;
    }

    private static void Resume(DlItem it)
    {
        if (it.State is not (2 or 4)) return;
        it.Error = "";
        it.Stop = false;
        it.State = 0;
    }

    private void RemoveSelected()
    {
        var sel = Selected();
        if (sel.Count == 0) return;
        var ask = MessageBox.Show(Window.GetWindow(this), "Xóa " + sel.Count + " mục khỏi danh sách?\n\nYes: xóa cả phần đang tải dở · No: chỉ xóa khỏi danh sách (file đã tải xong luôn được giữ).",
            "TiDownload", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (ask == MessageBoxResult.Cancel) return;
        foreach (var r in sel)
        {
            var it = r.It;
            it.Stop = true;
            lock (DlEngine.Items) DlEngine.Items.Remove(it);
            _rows.Remove(r);
            if (ask != MessageBoxResult.Yes || it.State == 3) continue;
            // The worker may still hold the file for a moment after Stop, so deleting waits on a
            // background thread.
            Task.Run(async () =>
            {
                for (int i = 0; i < 20 && it.State == 1; i++) await Task.Delay(250);
                // A torrent writes straight into its file (or its folder when it has several).
                if (it.Kind is "torrent" or "magnet")
                {
                    if (it.FileName == "") return;
                    try { if (Directory.Exists(it.FullPath)) Directory.Delete(it.FullPath, true); else File.Delete(it.FullPath); } catch { }
                    return;
                }
                var files = it.Kind == "video" ? VideoDl.TempFiles(it) : it.FileName != "" ? new List<string> { it.PartPath } : new List<string>();
                foreach (var f in files) try { File.Delete(f); } catch { }
            });
        }
    }

    private void OpenFile(DlItem it)
    {
        if (!File.Exists(it.FullPath) && !Directory.Exists(it.FullPath)) { Explore(it.Folder, null); return; }
        Explore(it.Folder, it.FullPath);
    }

    private static void Explore(string folder, string? select)
    {
        try
        {
            Directory.CreateDirectory(folder);
            Process.Start("explorer.exe", select != null ? "/select,\"" + select + "\"" : "\"" + folder + "\"");
        }
        catch { }
    }

    private void CheckHash()
    {
        if (Selected().FirstOrDefault() is not { It.State: 3 } r || !File.Exists(r.It.FullPath)) return;
        new HashWindow(r.It.FullPath, r.It.Hash) { Owner = Window.GetWindow(this) }.Show();
    }

    private void ToBrowserSelected()
    {
        if (Selected().FirstOrDefault() is not { } r) return;
        string url = r.It.Urls[Math.Min(r.It.UrlIndex, r.It.Urls.Count - 1)];
        Pause(r.It);
        lock (ToBrowser) ToBrowser[url] = DateTime.Now;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { Say("Không mở được trình duyệt: " + ex.Message); }
    }

    private void SetSpeed()
    {
        int k = int.TryParse(_speed.Text.Trim(), out int v) && v > 0 ? v : 0;
        SpeedLimit.Kbps = k;
        _speed.Text = k.ToString();
        AppSettings.SetString("DlSpeedKbps", k.ToString());
    }

    private void Schedule()
    {
        var w = new ScheduleWindow(_startAt, _stopAt) { Owner = Window.GetWindow(this) };
        if (w.ShowDialog() != true) return;
        _startAt = w.StartAt;
        _stopAt = w.StopAt;
        DlEngine.Hold = _startAt != DateTime.MinValue;
        Tick();
    }

    // ===== Bổ trợ tải video =====

    private void ShowAddon()
    {
        if (_addonBusy) return;
        _addonBtn.Content = !VideoDl.Installed ? "Cài bổ trợ tải video" : VideoDl.UpdateAvailable ? "Cập nhật bổ trợ tải video" : "Kiểm tra cập nhật bổ trợ";
        _addonText.Text = !VideoDl.Installed ? "Chưa cài: cần để tải video YouTube / Facebook / TikTok."
            : "yt-dlp " + VideoDl.LocalVersionSaved + (VideoDl.YtNewer ? " · có bản mới " + VideoDl.LatestVersionSaved : "") + (VideoDl.NeedsDeno ? " · thiếu Deno" : "");
    }

    private async Task AddonAction()
    {
        if (_addonBusy) return;
        _addonBusy = true;
        _addonBtn.IsEnabled = false;
        Action<string> status = s => Dispatcher.BeginInvoke(new Action(() => _addonText.Text = s));
        string? done = null;
        try
        {
            await Task.Run(() =>
            {
                if (!VideoDl.Installed) { VideoDl.Install(status); done = "Đã cài xong bổ trợ tải video."; }
                else if (VideoDl.UpdateAvailable) { VideoDl.UpdateTools(status); done = "Đã cập nhật bổ trợ tải video."; }
                else done = VideoDl.CheckForUpdate() ? null : "Bổ trợ tải video đang là bản mới nhất.";
            });
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex, "Bổ trợ tải video");
            done = "Lỗi: " + ex.Message;
        }
        _addonBusy = false;
        _addonBtn.IsEnabled = true;
        ShowAddon();
        if (done != null) _addonText.Text = done;
    }

    // ===== Lưu khi thoát =====

    /// <summary>Dừng mọi lượt tải và lưu danh sách (MainWindow gọi khi thoát hẳn).</summary>
    public void SaveAll()
    {
        _timer.Stop();
        _isoWin?.ForceClose();
        try { DlEngine.Save(DlEngine.ListPath); }
        catch (Exception ex) { CrashLog.Write(ex, "Lưu danh sách TiDownload"); }
        // Saved first, so running items are stored as waiting and go on at the next start.
        lock (DlEngine.Items) foreach (var it in DlEngine.Items) if (it.State == 1) it.Stop = true;
        VideoDl.KillAll();
    }

    // ===== Giao diện =====

    private void Say(string s)
    {
        _status.Text = s;
        _sayUntil = DateTime.Now.AddSeconds(5);
    }

    private static Border Card() => new() { Style = (Style)Application.Current.FindResource("TiCard"), Margin = new Thickness(0, 0, 0, 12) };
    private static TextBlock Title(string t) => new() { Text = t, Style = (Style)Application.Current.FindResource("TiCardTitle") };
    private static TextBlock Hint(string t) => new() { Text = t, TextWrapping = TextWrapping.Wrap, Style = (Style)Application.Current.FindResource("TiCardHint") };
    private static TextBlock Lbl(string t) => new() { Text = t, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 6) };
    private static WrapPanel Row2() => new() { Margin = new Thickness(0, 8, 0, 0) };
    private static Button Btn(string t) => new() { Content = t, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 6) };
}
