using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CydaLio.Core;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace CydaLio.Views;

/// <summary>
/// Kiểm tra loa và micro: phát tiếng thử riêng loa trái / phải / cả hai, đàn piano 2 quãng tám
/// (chuột hoặc bàn phím) và khối micro như trang Camera / Micro (vạch mức, dB, ghi 5 giây phát lại).
/// Âm thanh qua NAudio (WaveOutEvent / WaveInEvent).
/// </summary>
public class SpeakerMicView : UserControl
{
    private const int RecordSeconds = 5;
    /// <summary>Mono 16-bit 16 kHz, như CamMicView: 32000 byte mỗi giây.</summary>
    private static readonly WaveFormat MicFormat = new(16000, 16, 1);
    /// <summary>
    /// 32000 bytes per second × 5 = 160000 bytes, the size at which a recording is finished.
    /// </summary>
    private static readonly int RecordBytes = MicFormat.AverageBytesPerSecond * RecordSeconds;

    // Hàng dưới Z..M là quãng tám thấp, hàng Q..U là quãng tám cao (phím đen: S D G H J / 2 3 5 6 7).
    private static readonly Key[] PianoKeys =
    [
        Key.Z, Key.S, Key.X, Key.D, Key.C, Key.V, Key.G, Key.B, Key.H, Key.N, Key.J, Key.M,
        Key.Q, Key.D2, Key.W, Key.D3, Key.E, Key.R, Key.D5, Key.T, Key.D6, Key.Y, Key.D7, Key.U
    ];
    /// <summary>
    /// Indexed by n % 12, so both octaves reuse the same twelve names.
    /// </summary>
    private static readonly string[] NoteNames = ["Đô", "Đô#", "Rê", "Rê#", "Mi", "Fa", "Fa#", "Sol", "Sol#", "La", "La#", "Si"];
    /// <summary>
    /// The canvas is 14 white keys × 44 = 616 px wide. White tiles are drawn 2 px narrower to leave
    /// a gap between them.
    /// </summary>
    private const double WW = 44, WH = 170, BW = 28, BH = 105;   // phím trắng / đen

    private readonly TextBlock speakerStatus;
    private readonly Border[] pianoTiles = new Border[PianoKeys.Length];
    private readonly ComboBox micBox = new() { Width = 320, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly Border levelBar;
    private readonly TextBlock dbText;
    private readonly Button recButton, playButton;
    private readonly TextBlock micStatus;
    private readonly DispatcherTimer meter = new() { Interval = TimeSpan.FromMilliseconds(50) };
    private Window? win;
    private bool loading;

    // Loa: một bộ trộn chạy suốt lúc trang mở, tiếng thử và nốt đàn cộng vào đó.
    private WaveOutEvent? output;
    /// <summary>
    /// The mixer is created together with output on the first Play and lives until Unloaded.
    /// </summary>
    private MixingSampleProvider? mixer;

    // Micro
    private WaveInEvent? mic;
    /// <summary>
    /// Guards rec, which the capture thread writes while the UI thread reads its length or swaps
    /// it.
    /// </summary>
    private readonly object recLock = new();
    /// <summary>
    /// Raised from the capture thread, then read and zeroed by the 50 ms meter tick on the UI
    /// thread.
    /// </summary>
    private volatile float latestPeak;
    private MemoryStream? rec;
    private byte[]? lastRec;
    private WaveOutEvent? player;

    public SpeakerMicView()
    {
        var stack = new StackPanel { Margin = new Thickness(16) };

        // ---- Loa ----
        var speaker = new StackPanel();
        speaker.Children.Add(new TextBlock { Text = "Loa trái / phải", Style = S("TiCardTitle") });
        speaker.Children.Add(new TextBlock { Text = "Bấm từng nút: tiếng phải phát ra đúng bên loa đã chọn, bên kia im hẳn. Tiếng rè, méo hay nhỏ hẳn một bên là loa có vấn đề.", Style = S("TiCardHint") });
        var row = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        row.Children.Add(SpeakerButton("◀  Loa trái", true, false));
        row.Children.Add(SpeakerButton("Cả hai loa", true, true));
        row.Children.Add(SpeakerButton("Loa phải  ▶", false, true));
        speaker.Children.Add(row);
        speakerStatus = new TextBlock { Style = S("TiCardHint") };
        speaker.Children.Add(speakerStatus);
        stack.Children.Add(Card(speaker));

        // ---- Piano ----
        var piano = new StackPanel();
        piano.Children.Add(new TextBlock { Text = "Piano", Style = S("TiCardTitle") });
        piano.Children.Add(new TextBlock { Text = "Bấm phím đàn bằng chuột, hoặc bàn phím: hàng Z X C V B N M (phím đen S D G H J) là quãng thấp, hàng Q W E R T Y U (phím đen 2 3 5 6 7) là quãng cao.", Style = S("TiCardHint") });
        piano.Children.Add(new Viewbox { Child = BuildPiano(), StretchDirection = StretchDirection.DownOnly, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) });
        stack.Children.Add(Card(piano));

        // ---- Micro ----
        var micPanel = new StackPanel();
        micPanel.Children.Add(new TextBlock { Text = "Micro", Style = S("TiCardTitle") });
        // Switching devices reopens the mic only when one is already open. loading stops ListMics'
        // own selection from triggering a reopen.
        micBox.SelectionChanged += (_, _) => { if (!loading && mic is not null) OpenMic(); };
        micPanel.Children.Add(micBox);
        var levelGrid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        levelGrid.ColumnDefinitions.Add(new ColumnDefinition());
        levelGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
        var track = new Grid { Height = 14 };
        track.Children.Add(new Border { Background = new SolidColorBrush(Color.FromArgb(0x33, 0x80, 0x80, 0x80)), CornerRadius = new CornerRadius(3) });
        levelBar = new Border { Width = 0, HorizontalAlignment = HorizontalAlignment.Left, Background = Brushes.ForestGreen, CornerRadius = new CornerRadius(3) };
        track.Children.Add(levelBar);
        levelGrid.Children.Add(track);
        dbText = new TextBlock { Text = "-∞ dB", Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        dbText.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
        Grid.SetColumn(dbText, 1);
        levelGrid.Children.Add(dbText);
        micPanel.Children.Add(levelGrid);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        recButton = new Button { Content = "Ghi âm 5 giây rồi phát lại", Padding = new Thickness(14, 6, 14, 6) };
        recButton.Click += (_, _) => Record();
        playButton = new Button { Content = "Phát lại", Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(8, 0, 0, 0), IsEnabled = false };
        playButton.Click += (_, _) => PlayBack();
        buttons.Children.Add(recButton);
        buttons.Children.Add(playButton);
        micPanel.Children.Add(buttons);
        micStatus = new TextBlock { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Gray };
        micPanel.Children.Add(micStatus);
        stack.Children.Add(Card(micPanel));

        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = stack };

        meter.Tick += (_, _) => OnMeterTick();
        Loaded += (_, _) =>
        {
            // Phím đàn nghe ở cả cửa sổ, khỏi phải bấm vào trang trước.
            win = Window.GetWindow(this);
            if (win is not null)
            {
                // Removing the handlers before adding them keeps a repeated Loaded from attaching
                // them twice, which would play every note twice.
                win.PreviewKeyDown -= OnKeyDown;
                win.PreviewKeyUp -= OnKeyUp;
                win.PreviewKeyDown += OnKeyDown;
                win.PreviewKeyUp += OnKeyUp;
            }
            ListMics();
            OpenMic();
        };
        Unloaded += (_, _) =>
        {
            if (win is not null)
            {
                win.PreviewKeyDown -= OnKeyDown;
                win.PreviewKeyUp -= OnKeyUp;
            }
            // Releases the devices. output and mixer are cleared so the next Play builds them
            // again.
            CloseMic();
            try { player?.Stop(); } catch (Exception) { }
            output?.Dispose();
            output = null;
            mixer = null;
        };
    }

    private Style S(string key) => (Style)FindResource(key);

    private Border Card(UIElement child) => new() { Style = S("TiCard"), Child = child };

    // ================================================================ loa / piano

    private Button SpeakerButton(string text, bool left, bool right)
    {
        var b = new Button { Content = text, Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(0, 0, 8, 8), MinWidth = 130 };
        b.Click += (_, _) =>
        {
            // Plays 440 Hz for 2 s. The status changes only on success; on failure Play has
            // already written the error.
            if (Play(new Tone(440, left, right, 2)))
                speakerStatus.Text = left && right ? "Đang phát ở cả hai loa." : left ? "Đang phát ở loa TRÁI." : "Đang phát ở loa PHẢI.";
        };
        return b;
    }

    /// <summary>Cộng một tiếng vào bộ trộn; mở thiết bị phát lần đầu cần đến.</summary>
    private bool Play(ISampleProvider tone)
    {
        try
        {
            if (output is null)
            {
                // Each Tone uses this same float stereo 44.1 kHz format, which the mixer needs
                // from its inputs. ReadFully keeps it returning silence when no tone is playing,
                // so playback does not end between clicks.
                mixer = new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(Tone.Rate, 2)) { ReadFully = true };
                output = new WaveOutEvent { DesiredLatency = 100 };
                output.Init(mixer, convertTo16Bit: true);
                output.Play();
            }
            mixer!.AddMixerInput(tone);
            return true;
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex, "Phát tiếng thử loa");
            // The failed device is dropped so the next click tries to open it from scratch.
            output?.Dispose();
            output = null;
            speakerStatus.Text = "Không phát được âm thanh: " + ex.Message;
            return false;
        }
    }

    private FrameworkElement BuildPiano()
    {
        // Two octaves hold 14 white keys.
        var canvas = new Canvas { Width = 14 * WW, Height = WH };
        var black = new List<Border>();
        for (var n = 0; n < PianoKeys.Length; n++)
        {
            var inOctave = n % 12;
            // Within an octave, positions 1, 3, 6, 8 and 10 are the sharps.
            var isBlack = inOctave is 1 or 3 or 6 or 8 or 10;
            // Số phím trắng đứng trước nốt này: 7 mỗi quãng tám.
            var white = n / 12 * 7 + new[] { 0, 1, 1, 2, 2, 3, 4, 4, 5, 5, 6, 6 }[inOctave];
            var label = new TextBlock
            {
                Text = NoteNames[inOctave] + "\n" + KeyText(PianoKeys[n]), FontSize = 11, TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 6),
                Foreground = isBlack ? Brushes.White : Brushes.Black
            };
            var tile = new Border
            {
                Width = isBlack ? BW : WW - 2, Height = isBlack ? BH : WH, CornerRadius = new CornerRadius(0, 0, 4, 4),
                BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Child = label
            };
            // A black key is centred on the line after `white` white keys. For n = 15 that line is
            // 9 × 44 = 396 px, so the tile's left edge is 396 − 14 = 382 px.
            Canvas.SetLeft(tile, isBlack ? white * WW - BW / 2 : white * WW);
            var note = n;
            // Capturing the mouse means the button-up still reaches this tile when the pointer
            // leaves it, so the key does not stay coloured.
            tile.MouseLeftButtonDown += (_, e) => { PressNote(note); tile.CaptureMouse(); e.Handled = true; };
            tile.MouseLeftButtonUp += (_, _) => { ReleaseNote(note); tile.ReleaseMouseCapture(); };
            pianoTiles[n] = tile;
            // Sets the tile's starting white or black background.
            ReleaseNote(n);
            if (isBlack) black.Add(tile); else canvas.Children.Add(tile);
        }
        // Phím đen vẽ sau để nằm đè lên phím trắng.
        foreach (var b in black) canvas.Children.Add(b);
        return canvas;
    }

    /// <summary>
    /// Shows "2" rather than "D2" for the number-row keys.
    /// </summary>
    private static string KeyText(Key k) => k >= Key.D0 && k <= Key.D9 ? (k - Key.D0).ToString() : k.ToString();

    private void PressNote(int n)
    {
        pianoTiles[n].SetResourceReference(Border.BackgroundProperty, "AccentFillColorDefaultBrush");
        // Index n counts semitones from C4: n = 9 gives 440 Hz and n = 12 gives about 523.25 Hz.
        Play(new Tone(Tone.NoteFrequency(n), true, true, 1.5, pluck: true));
    }

    private void ReleaseNote(int n)
    {
        var inOctave = n % 12;
        pianoTiles[n].Background = inOctave is 1 or 3 or 6 or 8 or 10 ? Brushes.Black : Brushes.White;
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Đang gõ trong ô chữ (ô tìm kiếm) hay đang giữ Ctrl / Alt thì để phím đi tiếp.
        if (Keyboard.FocusedElement is TextBox || Keyboard.Modifiers != ModifierKeys.None) return;
        var n = Array.IndexOf(PianoKeys, e.Key);
        if (n < 0) return;
        // Auto-repeat does not restart the note while a key is held, but the event is still marked
        // handled so the repeats do not reach other controls.
        if (!e.IsRepeat) PressNote(n);
        e.Handled = true;
    }

    private void OnKeyUp(object sender, KeyEventArgs e)
    {
        // Key-up skips the focus and modifier checks, so a tile always returns to its normal
        // colour.
        var n = Array.IndexOf(PianoKeys, e.Key);
        if (n >= 0) ReleaseNote(n);
    }

    // ================================================================ micro (như CamMicView)

    private void ListMics()
    {
        loading = true;
        micBox.Items.Clear();
        var count = 0;
        try { count = WaveInEvent.DeviceCount; } catch (Exception ex) { CrashLog.Write(ex, "Liệt kê micro"); }
        for (var i = 0; i < count; i++)
        {
            string name;
            // When the name cannot be read, the fallback label is numbered from 1.
            try { name = WaveInEvent.GetCapabilities(i).ProductName; }
            catch (Exception) { name = "Micro " + (i + 1); }
            micBox.Items.Add(name);
        }
        // This fires SelectionChanged while loading is still true, so the mic is not reopened from
        // here.
        if (count > 0) micBox.SelectedIndex = 0;
        loading = false;
        if (count == 0)
            SetMicStatus("Không tìm thấy micro nào. Kiểm tra driver âm thanh và Quyền riêng tư: Micro.", Brushes.IndianRed);
        recButton.IsEnabled = count > 0;
    }

    private void SetMicStatus(string text, Brush brush)
    {
        micStatus.Text = text;
        micStatus.Foreground = brush;
    }

    private void OpenMic()
    {
        // Closing first means switching devices never leaves two capture devices open.
        CloseMic();
        if (micBox.Items.Count == 0 || micBox.SelectedIndex < 0) return;
        try
        {
            // The box index is used as the device number because the box was filled in device
            // order.
            mic = new WaveInEvent { DeviceNumber = micBox.SelectedIndex, WaveFormat = MicFormat, BufferMilliseconds = 50 };
            mic.DataAvailable += (_, args) =>
            {
                // Đỉnh biên độ của lô mẫu PCM 16-bit vừa nhận; đồng hồ 50ms đọc rồi xóa về 0.
                var peak = 0f;
                // Reads 16-bit little-endian samples. The i + 1 bound skips a trailing odd byte,
                // and −32768 maps to 1.0.
                for (var i = 0; i + 1 < args.BytesRecorded; i += 2)
                {
                    var s = Math.Abs(BitConverter.ToInt16(args.Buffer, i) / 32768f);
                    if (s > peak) peak = s;
                }
                if (peak > latestPeak) latestPeak = peak;
                // rec is non-null only while recording, so the audio is kept only then.
                lock (recLock) rec?.Write(args.Buffer, 0, args.BytesRecorded);
            };
            mic.StartRecording();
            SetMicStatus("Đang nghe micro. Hãy nói thử.", Brushes.Gray);
            meter.Start();
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex, "Mở micro");
            // Resets the half-opened device and the meter.
            CloseMic();
            SetMicStatus("Không mở được micro. Micro bị tắt, đang bị ứng dụng khác chiếm, hoặc chưa có driver.", Brushes.IndianRed);
        }
    }

    private void CloseMic()
    {
        meter.Stop();
        if (mic is not null)
        {
            try { mic.StopRecording(); } catch (Exception) { }
            mic.Dispose();
            mic = null;
        }
        latestPeak = 0f;
        levelBar.Width = 0;
    }

    private void OnMeterTick()
    {
        var peak = latestPeak;
        // Reading and then zeroing the peak gives the loudest sample since the previous tick.
        latestPeak = 0f;
        // Thang -60 dB (rất khẽ) .. 0 dB (kịch biên); im lặng hẳn coi như -96 dB.
        var db = peak > 0 ? 20 * Math.Log10(peak) : -96;
        var fraction = Math.Clamp((db + 60) / 60, 0, 1);
        if (levelBar.Parent is FrameworkElement host) levelBar.Width = fraction * host.ActualWidth;
        dbText.Text = (peak > 0 ? db.ToString("0") : "-∞") + " dB";

        long recBytes;
        lock (recLock)
        {
            // Nothing further happens unless a recording is in progress.
            if (rec is null) return;
            recBytes = rec.Length;
        }
        // The count is a long, so the multiply does not overflow. 80000 bytes shows 50%.
        recButton.Content = $"Đang ghi... {(int)Math.Min(100, recBytes * 100 / RecordBytes)}%";
        // The recording can run past 160000 bytes by whatever arrived since the last tick.
        // FinishRecord keeps all of it.
        if (recBytes >= RecordBytes) FinishRecord();
    }

    private void Record()
    {
        if (mic is null)
        {
            OpenMic();
            // The mic is still null if opening failed, and OpenMic has already set the error text.
            if (mic is null) return;
        }
        // Stops the previous playback so it is not recorded through the mic.
        try { player?.Stop(); } catch (Exception) { }
        // A new stream starts capture. The meter tick finishes the recording once enough bytes
        // have arrived.
        lock (recLock) rec = new MemoryStream();
        recButton.IsEnabled = playButton.IsEnabled = false;
        SetMicStatus($"Đang ghi âm {RecordSeconds} giây. Hãy nói rõ vào micro.", Brushes.SteelBlue);
    }

    private void FinishRecord()
    {
        lock (recLock)
        {
            // Returns early if the recording was already finished, so it is never finished twice.
            if (rec is null) return;
            lastRec = rec.ToArray();
            rec = null;
        }
        recButton.Content = "Ghi âm 5 giây rồi phát lại";
        recButton.IsEnabled = playButton.IsEnabled = true;
        PlayBack();
    }

    private void PlayBack()
    {
        if (lastRec is null) return;
        try
        {
            player?.Stop();
            player?.Dispose();
            player = new WaveOutEvent();
            // The recording is raw PCM with no header, so it is played back in MicFormat.
            player.Init(new RawSourceWaveStream(new MemoryStream(lastRec), MicFormat));
            player.Play();
            SetMicStatus("Đang phát lại bản ghi qua loa. Nghe rõ, không rè, không nhỏ là micro tốt.", Brushes.ForestGreen);
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex, "Phát lại bản ghi micro");
            SetMicStatus("Không phát lại được: " + ex.Message, Brushes.IndianRed);
        }
    }
}

/// <summary>
/// Một tiếng sóng sin stereo float 44.1 kHz cho bộ trộn NAudio: kênh nào không chọn thì im hẳn.
/// pluck = tiếng đàn: thêm bồi âm và tắt dần. Đầu và cuối vuốt 10 ms cho khỏi tiếng "bụp".
/// </summary>
internal sealed class Tone : ISampleProvider
{
    public const int Rate = 44100;
    private const float Level = 0.3f;

    private readonly double freq;
    private readonly bool left, right, pluck;
    private readonly int total;
    private int pos;

    public Tone(double freq, bool left, bool right, double seconds, bool pluck = false)
    {
        this.freq = freq;
        this.left = left;
        this.right = right;
        this.pluck = pluck;
        // The length is in stereo frames: 2 s gives 88200.
        total = (int)(seconds * Rate);
    }

    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(Rate, 2);

    /// <summary>Tần số nốt thứ n tính từ Đô giữa (C4): La (n = 9) là 440 Hz, mỗi nửa cung nhân 2^(1/12).</summary>
    public static double NoteFrequency(int n) => 440 * Math.Pow(2, (n - 9) / 12.0);

    public int Read(float[] buffer, int offset, int count)
    {
        // Trả ít hơn count là hết tiếng: bộ trộn tự bỏ nguồn này ra.
        var frames = Math.Min(count / 2, total - pos);
        for (var i = 0; i < frames; i++, pos++)
        {
            var t = (double)pos / Rate;
            var ph = 2 * Math.PI * freq * t;
            var v = pluck
                ? (Math.Sin(ph) + 0.4 * Math.Sin(2 * ph) + 0.15 * Math.Sin(3 * ph)) / 1.55 * Math.Exp(-3 * t)
                : Math.Sin(ph);
            // The ramp takes 10 ms, which is 441 frames, at both ends. At pos 220 the gain is
            // about 0.5.
            var edge = Math.Min(1.0, Math.Min(pos, total - pos) / (Rate * 0.01));
            var s = (float)(v * edge * Level);
            buffer[offset + 2 * i] = left ? s : 0f;
            buffer[offset + 2 * i + 1] = right ? s : 0f;
        }
        // Returns the number of floats written.
        return frames * 2;
    }
}
