/*
 * Builds the update page as two columns of cards. The left column checks the running version
 * against the latest release, offers download and install, and can show a donation card. The right
 * column opens the feedback and guide windows and can show a Telegram link. On each Loaded, the
 * about section of the links data is read on a background thread while CheckAsync queries the
 * latest release, and both then update controls on the UI thread. CheckAsync stores the release in
 * _info, which DownloadAndOpenAsync needs before it downloads, passes the file to
 * SelfRestart.StartReplace and exits the app.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media; using System.Windows.Media.Imaging;
using CydaLio.Core;
using WpfButton       = Wpf.Ui.Controls.Button;
using WpfSymbol       = Wpf.Ui.Controls.SymbolRegular;
using WpfSymbolIcon   = Wpf.Ui.Controls.SymbolIcon;
using WpfDynScroll    = Wpf.Ui.Controls.DynamicScrollViewer;

namespace CydaLio.Views;

/// <summary>
/// Card "Cập nhật": lấy phiên bản mới nhất, so với bản đang
/// chạy, hiện ghi chú phát hành và cho tải + cài đặt.
/// </summary>
public sealed class UpdateView : UserControl
{
    readonly TextBlock  _lastCheck;
    readonly WpfButton  _checkBtn;
    readonly Border     _resultCard;
    readonly StackPanel _resultBody;
    readonly WpfButton  _installBtn;
    readonly TextBlock  _progressText;

    readonly Border     _donateCard;
    readonly Image      _qr;
    readonly TextBlock  _donateNote;
    readonly WpfButton  _teleBtn;
    /// <summary>
    /// Stays null until LoadDonateAsync accepts a link, so the Telegram button's handler does
    /// nothing before then.
    /// </summary>
    string?             _teleUrl;

    /// <summary>
    /// Release data from the most recent check; the install handler reads it and returns early
    /// while it is null.
    /// </summary>
    UpdateInfo?              _info;
    /// <summary>
    /// Token source for the check in flight; it is replaced on every check, and the old one is
    /// cancelled first or when the view unloads.
    /// </summary>
    CancellationTokenSource? _cts;

    public UpdateView()
    {
        _lastCheck    = Hint("Chưa kiểm tra.");
        _checkBtn     = new WpfButton
        {
            Content = "Kiểm tra lại",
            Margin  = new Thickness(0, 12, 0, 0),
            Icon    = new WpfSymbolIcon { Symbol = WpfSymbol.ArrowClockwise24 },
        };
        _resultCard   = Card();
        _resultBody   = new StackPanel();
        _installBtn   = new WpfButton
        {
            Content   = "Tải và cài đặt",
            Appearance = Wpf.Ui.Controls.ControlAppearance.Primary,
            Icon      = new WpfSymbolIcon { Symbol = WpfSymbol.ArrowDownload24 },
            Margin    = new Thickness(0, 12, 0, 0),
        };
        _progressText = Hint("");

        _donateCard = Card();
        _qr = new Image
        {
            Width = 160, Height = 160, Stretch = Stretch.Uniform,
            Margin = new Thickness(0, 0, 0, 0), HorizontalAlignment = HorizontalAlignment.Center,
            Visibility = Visibility.Collapsed,
        };
        _donateNote = Hint("");
        _teleBtn = new WpfButton
        {
            Content = "Nhắn qua Telegram",
            Margin  = new Thickness(0, 10, 0, 0),
            Visibility = Visibility.Collapsed,
            Icon    = new WpfSymbolIcon { Symbol = WpfSymbol.Chat24 },
        };


        // Trái: cập nhật + đóng góp. Phải: báo lỗi + hướng dẫn.
        var leftCol = new StackPanel { Width = 420, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 16, 24) };
        // Each column takes 420 plus a 16 right margin, so 872 in all. Below that width the
        // WrapPanel moves the right column under the left one.
        var rightCol = new StackPanel { Width = 420, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 16, 24) };

        // WrapPanel + ItemWidth: cột rộng thì nằm 2 cạnh, hẹp quá thì tự xếp chồng lên nhau.
        var columns = new WrapPanel { Orientation = Orientation.Horizontal };
        columns.Children.Add(leftCol);
        columns.Children.Add(rightCol);

        // Trái, trên: trạng thái bản đang dùng + nút kiểm tra lại.
        var checkCard = Card();
        var check = new StackPanel();
        check.Children.Add(Title("Đang dùng CydaLio " + CrashLog.AppVersion));
        check.Children.Add(_lastCheck);
        check.Children.Add(_checkBtn);
        checkCard.Child = check;
        leftCol.Children.Add(checkCard);

        _resultCard.Visibility = Visibility.Collapsed;
        _resultCard.Child      = _resultBody;
        leftCol.Children.Add(_resultCard);

        // Phải, trên: báo lỗi & góp ý (mở popup riêng) và nút nhắn qua Telegram.
        var issueCard = Card();
        var issue = new StackPanel();
        issue.Children.Add(Title("Báo lỗi / góp ý"));
        issue.Children.Add(Hint("Gặp lỗi hoặc có ý tưởng? Gửi cho tác giả, kèm ảnh chụp hoặc file nếu có."));
        var feedbackBtn = new WpfButton
        {
            Content    = "Gửi báo lỗi / góp ý",
            Appearance = Wpf.Ui.Controls.ControlAppearance.Primary,
            Margin     = new Thickness(0, 10, 8, 0),
            Icon       = new WpfSymbolIcon { Symbol = WpfSymbol.Chat24 },
        };
        feedbackBtn.Click += (_, _) =>
        {
            // Owner ties the window to the hosting window. Show is non-modal, so the page stays
            // usable and several feedback windows can be open at once.
            var win = new FeedbackWindow(null) { Owner = Window.GetWindow(this) };
            win.Show();
        };
        _teleBtn.Click += (_, _) =>
        {
            if (_teleUrl == null) return;
            // The shell opens the URL with the system's default handler; any failure to launch is
            // ignored.
            try { Process.Start(new ProcessStartInfo(_teleUrl) { UseShellExecute = true }); } catch { }
        };
        var issueRow = new WrapPanel();
        issueRow.Children.Add(feedbackBtn);
        issueRow.Children.Add(_teleBtn);
        issue.Children.Add(issueRow);

        issueCard.Child = issue;
        rightCol.Children.Add(issueCard);

        // Phải, dưới: hướng dẫn sử dụng (popup WPF).
        var guideCard = Card();
        var guide = new StackPanel();
        guide.Children.Add(Title("Hướng dẫn sử dụng"));
        guide.Children.Add(Hint("Các bước thiết lập những tính năng cần chuẩn bị trước."));
        var guideRow = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        var anyDeskBtn = new WpfButton
        {
            Content = "Gửi AnyDesk ID về Telegram",
            Margin  = new Thickness(0, 0, 8, 0),
            Icon    = new WpfSymbolIcon { Symbol = WpfSymbol.DeviceDesktop24 },
        };
        anyDeskBtn.Click += (_, _) =>
        {
            var win = GuideWindow.Telegram();
            win.Owner = Window.GetWindow(this);
            win.Show();
        };
        guideRow.Children.Add(anyDeskBtn);
        guide.Children.Add(guideRow);
        guideCard.Child = guide;
        rightCol.Children.Add(guideCard);

        _donateCard.Visibility = Visibility.Collapsed;
        _donateNote.TextWrapping = System.Windows.TextWrapping.Wrap;
        _donateNote.MaxWidth = 420;
        _donateNote.TextAlignment = System.Windows.TextAlignment.Center;
        _donateNote.HorizontalAlignment = HorizontalAlignment.Center;
        _donateNote.Margin = new Thickness(0, 12, 0, 0);
        var donateBody = new StackPanel { Orientation = Orientation.Vertical };
        donateBody.Children.Add(_qr);
        donateBody.Children.Add(_donateNote);
        _donateCard.Child = donateBody;

        // Trái, dưới: đóng góp (mã QR + lời gửi, căn giữa).
        leftCol.Children.Add(_donateCard);

        _checkBtn.Click   += async (_, _) => await CheckAsync();
        _installBtn.Click += async (_, _) => await DownloadAndOpenAsync();

        var outer = new WpfDynScroll { Content = columns, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        Content  = outer;
        // Cancels a check still waiting for its result, so leaving the page does not leave that
        // request running.
        Unloaded += (_, _) => _cts?.Cancel();

        Loaded += async (_, _) =>
        {
            // Starting the links read before awaiting the check lets both run at once. The second
            // await still surfaces its completion before the handler ends.
            var donate = LoadDonateAsync();
            await CheckAsync();
            await donate;
        };
    }

    /// <summary>
    /// Đọc phần about (mã QR + lời gửi + Telegram) từ links.json và hiện phần đóng góp nếu có nội dung.
    /// Không có gì → giữ ẩn.
    /// </summary>
    async Task LoadDonateAsync()
    {
        string? qrUrl = null, note = null, tele = null;

        // Fetching and parsing run off the UI thread. Any exception, a null body or a missing
        // "about" object leaves all three values null, so the donation card stays hidden.
        await Task.Run(() =>
        {
            try
            {
                var body = DlEngine.FetchLinks(SetupDirs.LinksCache, out _);
                if (body is null) return;

                using var doc = JsonDocument.Parse(body);
                if (!doc.RootElement.TryGetProperty("about", out var about) || about.ValueKind != JsonValueKind.Object)
                    return;

                if (about.TryGetProperty("qr", out var qrEl) && qrEl.ValueKind == JsonValueKind.String)
                    qrUrl = qrEl.GetString()?.Trim();

                if (about.TryGetProperty("note", out var noteEl) && noteEl.ValueKind == JsonValueKind.String)
                    note = noteEl.GetString()?.Trim();

                if (about.TryGetProperty("telegram", out var teleEl) && teleEl.ValueKind == JsonValueKind.String)
                    tele = teleEl.GetString()?.Trim();
            }
            catch { }
        });

        if (tele is not null
            && Uri.TryCreate(tele, UriKind.Absolute, out var teleUri)
            && teleUri.Scheme == Uri.UriSchemeHttps
            && teleUri.Host.Equals("t.me", StringComparison.OrdinalIgnoreCase)
            && teleUri.AbsolutePath.Length > 1)
        {
            // AbsoluteUri is the normalised form of the parsed link, and it is also shown as the
            // tooltip.
            _teleUrl = teleUri.AbsoluteUri;
            _teleBtn.ToolTip = _teleUrl;
            _teleBtn.Visibility = Visibility.Visible;
        }

        var hasNote = !string.IsNullOrEmpty(note);
        if (hasNote)
        {
            _donateNote.Text = note;
            _donateNote.Visibility = Visibility.Visible;
        }
        else
            _donateNote.Visibility = Visibility.Collapsed;

        // The QR is attempted only for a well-formed absolute URI. If building the bitmap throws,
        // the image stays collapsed and the card depends on the note alone.
        if (!string.IsNullOrEmpty(qrUrl) && Uri.IsWellFormedUriString(qrUrl, UriKind.Absolute))
        {
            try
            {
                var img = new BitmapImage();
                img.BeginInit();
                img.UriSource   = new Uri(qrUrl, UriKind.Absolute);
                // OnLoad caches the full image when it loads, rather than reading from the source
                // on demand.
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.EndInit();
                _qr.Source     = img;
                _qr.Visibility  = Visibility.Visible;
            }
            catch { }
        }

        // Còn lời gửi hoặc mã QR thì hiện khung, không thì ẩn.
        _donateCard.Visibility = hasNote || _qr.Visibility == Visibility.Visible
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Runs one release check and rebuilds the result card. The card shows one of three outcomes:
    /// an error, already up to date, or a newer release with an install button.
    /// </summary>
    async Task CheckAsync()
    {
        // Cancelling the previous source stops an earlier check whose result would otherwise
        // arrive and overwrite this one.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();

        _checkBtn.IsEnabled    = false;
        _lastCheck.Text        = "Đang kiểm tra...";
        _resultCard.Visibility = Visibility.Collapsed;

        UpdateCheckResult checked_ = await UpdateChecker.CheckLatestAsync(_cts.Token);

        _checkBtn.IsEnabled = true;
        _lastCheck.Text     = $"Kiểm tra lần cuối: {DateTime.Now:dd/MM/yyyy HH:mm}";

        _resultBody.Children.Clear();
        // Assigned before the error branch, so a failed check replaces the previously stored
        // release.
        _info = checked_.Info;

        if (checked_.Error is not null)
        {
            _resultBody.Children.Add(Title("Chưa kiểm tra được"));
            _resultBody.Children.Add(Hint(checked_.Error));
            _resultCard.Visibility = Visibility.Visible;
            return;
        }

        // When Error is null, Info is taken as present.
        var release = checked_.Info!;
        var hasNewer = release.IsNewerThan(CrashLog.AppVersion);

        if (!hasNewer)
        {
            _resultBody.Children.Add(Title("Bạn đang dùng bản mới nhất"));
            _resultBody.Children.Add(Hint($"Phiên bản {CrashLog.AppVersion} là bản mới nhất hiện có."));
            _resultCard.Visibility = Visibility.Visible;
            return;
        }

        // The accent border marks that an update is available.
        _resultCard.SetResourceReference(Border.BorderBrushProperty, "AccentFillColorDefaultBrush");

        _resultBody.Children.Add(Title($"Có bản mới: CydaLio {release.Version}"));

        var meta = release.PublishedAt is { } d ? $"Phát hành {d:dd/MM/yyyy}" : "";
        // The size is shown in mebibytes; for example, 15728640 bytes gives 15728640 / 1048576.0 =
        // 15.0 MB. The result is then joined to the date as "Phát hành dd/MM/yyyy · 15.0 MB".
        if (release.AssetSize > 0)
            meta += (meta.Length > 0 ? " · " : "") + $"{release.AssetSize / 1048576.0:0.0} MB";
        if (meta.Length > 0)
            _resultBody.Children.Add(Hint(meta));

        if (!string.IsNullOrWhiteSpace(release.Notes))
        {
            var notes = new TextBlock
            {
                Text       = release.Notes.Length > 800 ? release.Notes[..800] + "…" : release.Notes.Trim(),
                Margin     = new Thickness(0, 10, 0, 0),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                LineHeight = 22,
            };
            notes.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
            _resultBody.Children.Add(notes);
        }

        // The same button and progress text are reused on every check. Children.Clear detaches
        // them, and here they are added back.
        _installBtn.IsEnabled    = release.AssetUrl is not null;
        // Card() bọc bằng Border, nên nếu nút cứ giữ Stretch thì nó kéo dãn ra hết khung thay vì
        // chỉ vừa đúng chữ "Tải và cài đặt". Ép về trái để giữ kích thước mặc định của nó.
        _installBtn.HorizontalAlignment = HorizontalAlignment.Left;
        _resultBody.Children.Add(_installBtn);
        _resultBody.Children.Add(_progressText);

        if (release.AssetUrl is null)
            _resultBody.Children.Add(Hint("Chưa tải được file cài đặt của bản này. Thử lại sau."));

        _resultCard.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Downloads the release stored in _info and reports progress in the card. When the download
    /// succeeds, it hands the file to the self-restart service and shuts the app down.
    /// </summary>
    async Task DownloadAndOpenAsync()
    {
        if (_info is null) return;

        // Both buttons stay disabled during the download so a second check or download cannot
        // start; the finally block enables them again.
        _installBtn.IsEnabled = false;
        _checkBtn.IsEnabled   = false;
        _progressText.Text    = "Đang tải... 0%";

        try
        {
            // Progress posts back to the UI thread it was created on, so the text can be set
            // directly. The value is formatted as a fraction, so 0.42 shows as 42%.
            var progress = new Progress<double>(p => _progressText.Text = $"Đang tải... {p:P0}");
            var path = await UpdateChecker.DownloadAsync(_info, progress);

            _progressText.Text = "Đã tải xong. CydaLio sẽ tự đóng, thay bản mới rồi mở lại...";
            // The short pause keeps the final message visible before the app exits.
            await Task.Delay(800);

            Services.SelfRestart.StartReplace(path);

            // Thoát hẳn để bản mới thay thế được bản đang chạy.
            if (Window.GetWindow(this) is MainWindow main)
                main.ExitForReal();
            else
                Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            // The failure is logged with a context label, and its message is shown in place of the
            // progress text.
            CrashLog.Write(ex, "Tải bản cập nhật");
            _progressText.Text = "Không tải được: " + ex.Message;
        }
        finally
        {
            _installBtn.IsEnabled = true;
            _checkBtn.IsEnabled   = true;
        }
    }

    /// <summary>
    /// FindResource throws if the TiCard style is missing from the application resources, so every
    /// card built in the constructor depends on it.
    /// </summary>
    static Border Card() => new()
    {
        Style = (Style)Application.Current.FindResource("TiCard"),
    };

    /// <summary>
    /// Title and Hint apply the same lookup to their own styles, so those resources must also exist
    /// when the view is built.
    /// </summary>
    static TextBlock Title(string t) => new()
    {
        Text  = t,
        Style = (Style)Application.Current.FindResource("TiCardTitle"),
    };

    static TextBlock Hint(string t) => new()
    {
        Text  = t,
        Style = (Style)Application.Current.FindResource("TiCardHint"),
    };
}
