/*
 * Drives a camera and microphone test page. On each load it lists cameras and microphones once,
 * opens the selected microphone and, if a camera was found, starts a shared read-only frame
 * reader. Camera frames are copied off the capture thread and painted into a WriteableBitmap on
 * the dispatcher. Microphone callbacks store the loudest sample in a shared peak field and, while
 * a recording runs, append PCM to a locked buffer. A 50 ms DispatcherTimer turns that peak into a
 * level bar, a dB readout and status hints, and ends each five-second recording, which is then
 * played back; a generation counter lets camera stops and restarts abandon stale starts.
 */
#pragma warning disable CS8632
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using NAudio.Wave;
using CydaLio.Core;
using MediaCapture = Windows.Media.Capture.MediaCapture;
using MediaCaptureInitializationSettings = Windows.Media.Capture.MediaCaptureInitializationSettings;
using MediaCaptureMemoryPreference = Windows.Media.Capture.MediaCaptureMemoryPreference;
using MediaCaptureSharingMode = Windows.Media.Capture.MediaCaptureSharingMode;
using MediaFrameArrivedEventArgs = Windows.Media.Capture.Frames.MediaFrameArrivedEventArgs;
using MediaFrameReader = Windows.Media.Capture.Frames.MediaFrameReader;
using MediaFrameReaderStartStatus = Windows.Media.Capture.Frames.MediaFrameReaderStartStatus;
using MediaFrameSourceGroup = Windows.Media.Capture.Frames.MediaFrameSourceGroup;
using MediaFrameSourceInfo = Windows.Media.Capture.Frames.MediaFrameSourceInfo;
using MediaFrameSourceKind = Windows.Media.Capture.Frames.MediaFrameSourceKind;
using MediaStreamType = Windows.Media.Capture.MediaStreamType;
using WaveFormat = NAudio.Wave.WaveFormat;

namespace CydaLio.Views;

/// <summary>
/// Kiểm tra camera và micro: chọn thiết bị từ
/// danh sách có tên, hình trực tiếp để soi lỗi hình, mức micro dạng vạch + con số dB và ghi âm
/// 5 giây phát lại để nghe xem có ồn, rè, nhỏ không.
///
/// Camera dùng Windows.Media.Capture của chính app (MediaFrameReader), KHÔNG mở Camera app được.
/// Camera app của Windows giữ độc quyền nên sẽ chiếm luôn camera — đó là lý do dùng API này.
/// Micro dùng NAudio (đồng bộ) kèm đồng hồ 20Hz cập nhật vạch và dB. Cả hai bị app khác đang
/// dùng chiếm thì không mở được, app sẽ báo thay vì treo.
/// </summary>
public partial class CamMicView : UserControl
{
    private const int RecordSeconds = 5;
    /// <summary>
    /// 16 kHz, 16-bit, mono PCM, used both for capture and for playback, so RawSourceWaveStream
    /// reads the recorded bytes with the same layout they were written in.
    /// </summary>
    private static readonly WaveFormat MicFormat = new(16000, 16, 1);
    /// <summary>
    /// Byte length that ends a recording: 16000 samples × 2 bytes × 1 channel = 32000 bytes per
    /// second, × 5 = 160000 bytes. OnMeterTick compares the buffer length against it.
    /// </summary>
    private static readonly int RecordBytes = MicFormat.AverageBytesPerSecond * RecordSeconds;

    /// <summary>
    /// Kept in the same order as CamBox items, so a combo index maps straight to a group. When no
    /// camera exists it stays empty while CamBox holds a placeholder, and StartCamAsync's bounds
    /// check rejects that index.
    /// </summary>
    private readonly List<MediaFrameSourceGroup> _groups = [];
    private MediaCapture? _mediaCapture;
    private MediaFrameReader? _reader;
    private WriteableBitmap? _bitmap;
    /// <summary>
    /// True from reader start until ShowFrame paints the first frame; WatchFirstFrameAsync reads it
    /// to detect a camera that opened but delivers nothing.
    /// </summary>
    private bool _firstFrame;
    /// <summary>
    /// Makes enumeration happen once per control instance, even though Begin runs on every Loaded.
    /// </summary>
    private bool _enumerated;
    /// <summary>
    /// Set while either combo box is being filled, so their SelectionChanged handlers don't reopen
    /// devices in the middle of population.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Generation counter: StopCamAsync and StartCamAsync each bump it, and a start that finds a
    /// different value after an await gives up.
    /// </summary>
    private int _camGen;

    // Micro
    private WaveInEvent? _mic;
    /// <summary>
    /// Guards _rec, which the capture callback thread writes and the UI thread swaps and measures.
    /// </summary>
    private readonly object _recLock = new();
    /// <summary>
    /// Highest absolute sample (0..1) seen since the last meter tick; the mic callback raises it
    /// and OnMeterTick reads it and resets it to 0.
    /// </summary>
    private volatile float _latestPeak;
    /// <summary>
    /// Non-null only while a recording is in progress; the mic callback appends raw PCM to it.
    /// </summary>
    private MemoryStream? _rec;
    private byte[]? _lastRec;
    private WaveOutEvent? _player;
    /// <summary>
    /// _openedAt and _lastSignal feed the "no signal" check in OnMeterTick.
    /// </summary>
    private DateTime _openedAt;
    private DateTime _lastSignal;
    /// <summary>
    /// 50 ms, i.e. 20 updates a second, the same length as the mic buffer in OpenMic.
    /// </summary>
    private readonly DispatcherTimer _meter = new() { Interval = TimeSpan.FromMilliseconds(50) };

    public CamMicView()
    {
        InitializeComponent();
        _meter.Tick += (_, _) => OnMeterTick();
        Loaded += (_, _) => Begin();
        // Leaving the page releases camera, microphone and playback; a later Loaded reopens them
        // through Begin.
        Unloaded += (_, _) =>
        {
            _ = StopCamAsync();
            CloseMic();
            try { _player?.Stop(); } catch (Exception) { }
        };
    }

    /// <summary>
    /// async void because it is called from an event; any exception is logged here instead of
    /// escaping.
    /// </summary>
    private async void Begin()
    {
        try
        {
            if (!_enumerated)
            {
                _enumerated = true;
                await ListCamsAsync();
                ListMics();
            }
            OpenMic();
            if (_groups.Count > 0)
            {
                await StartCamAsync();
            }
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex, "Khởi động trang Camera / Micro");
        }
    }

    // ================================================================ camera

    private async Task ListCamsAsync()
    {
        // Blocks CamBox_SelectionChanged while items are cleared and re-added.
        _loading = true;
        CamBox.Items.Clear();
        _groups.Clear();

        try
        {
            // Groups for which PickInfo finds no source at all are skipped, so every kept group
            // has a stream to open.
            var all = await MediaFrameSourceGroup.FindAllAsync();
            foreach (var group in all)
            {
                if (PickInfo(group) is null)
                {
                    continue;
                }
                _groups.Add(group);
                CamBox.Items.Add(group.DisplayName);
            }
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex, "Liệt kê camera");
            SetCamStatus("Lỗi liệt kê camera: " + ex.Message, Brushes.IndianRed);
        }

        if (_groups.Count == 0)
        {
            CamBox.Items.Add("(Không tìm thấy camera)");
            CamBox.SelectedIndex = 0;
            CamBox.IsEnabled = CamOnButton.IsEnabled = false;
            SetCamStatus(
                "Không tìm thấy camera. Kiểm tra phím tắt hoặc công tắc camera trên máy, driver trong Device Manager, và Quyền riêng tư: Camera.",
                Brushes.IndianRed);
        }
        else
        {
            // Ưu tiên loại camera thường chứ không chọn đèn IR hồng/đỏ (chỉ quay ra màu đỏ) —
            // đây là camera Windows Hello nên thường có cả hai.
            var index = 0;
            // Picks the first name that doesn't look infrared. Example: "Integrated IR Camera"
            // lowercased contains " ir " and is skipped. If every name looks infrared, index stays
            // 0.
            for (var i = 0; i < CamBox.Items.Count; i++)
            {
                var nameLower = CamBox.Items[i].ToString()!.ToLowerInvariant();
                if (!nameLower.Contains(" ir ") && !nameLower.EndsWith(" ir") && !nameLower.Contains("infrared"))
                {
                    index = i;
                    break;
                }
            }
            CamBox.SelectedIndex = index;
        }

        _loading = false;
    }

    /// <summary>
    /// Preference order: colour preview stream, colour record stream, any colour stream, then any
    /// stream. Returns null only for a group with no source infos.
    /// </summary>
    private static MediaFrameSourceInfo? PickInfo(MediaFrameSourceGroup g)
    {
        var infos = g.SourceInfos;
        return infos.FirstOrDefault(i => i.SourceKind == MediaFrameSourceKind.Color
                                         && i.MediaStreamType == MediaStreamType.VideoPreview)
               ?? infos.FirstOrDefault(i => i.SourceKind == MediaFrameSourceKind.Color
                                            && i.MediaStreamType == MediaStreamType.VideoRecord)
               ?? infos.FirstOrDefault(i => i.SourceKind == MediaFrameSourceKind.Color)
               ?? infos.FirstOrDefault();
    }

    private void SetCamStatus(string text, Brush brush)
    {
        CamStatus.Text = text;
        CamStatus.Foreground = brush;
    }

    private async void CamBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only switches a camera that is currently running; while it is off, a change just records
        // the choice for the next start.
        if (!_loading && _mediaCapture is not null)
        {
            await StartCamAsync();
        }
    }

    private async void CamOn_Click(object sender, RoutedEventArgs e) => await StartCamAsync();

    private async void CamOff_Click(object sender, RoutedEventArgs e) => await StopCamAsync();

    private async Task StartCamAsync()
    {
        var idx = CamBox.SelectedIndex;
        if (idx < 0 || idx >= _groups.Count)
        {
            return;
        }

        await StopCamAsync();
        // This start's generation; each later check compares against it to see whether a stop or a
        // newer start happened during an await.
        var gen = ++_camGen;
        var group = _groups[idx];
        var info = PickInfo(group)!;
        var capture = new MediaCapture();
        _mediaCapture = capture;

        try
        {
            // SharedReadOnly opens the device without taking control of it, and the CPU memory
            // preference asks for frames Reader_FrameArrived can read as a SoftwareBitmap.
            await capture.InitializeAsync(new MediaCaptureInitializationSettings
            {
                SourceGroup = group,
                SharingMode = MediaCaptureSharingMode.SharedReadOnly,
                StreamingCaptureMode = Windows.Media.Capture.StreamingCaptureMode.Video,
                MemoryPreference = MediaCaptureMemoryPreference.Cpu
            });

            if (gen != _camGen)
            {
                capture.Dispose();
                return;
            }

            // info.Id comes from PickInfo on this same group, choosing the stream the reader will
            // read.
            var source = capture.FrameSources[info.Id];
            var reader = await capture.CreateFrameReaderAsync(source,
                Windows.Media.MediaProperties.MediaEncodingSubtypes.Bgra8);
            if (gen != _camGen)
            {
                reader.Dispose();
                capture.Dispose();
                return;
            }
            _reader = reader;
            _reader.FrameArrived += Reader_FrameArrived;
            // Set before StartAsync so that even a frame arriving right away clears it in
            // ShowFrame.
            _firstFrame = true;
            var status = await reader.StartAsync();
            // The stop that bumped the generation already took this reader and capture from
            // _reader and _mediaCapture and cleans them up.
            if (gen != _camGen)
            {
                return;
            }
            if (status != MediaFrameReaderStartStatus.Success)
            {
                throw new InvalidOperationException("Không khởi động được luồng hình: " + status);
            }

            CamOnButton.IsEnabled = false;
            CamOffButton.IsEnabled = true;
            SetCamStatus("Camera đã bật, đang chờ khung hình đầu tiên...", Brushes.ForestGreen);
            // Không chờ hình sẽ báo "đang hoạt động" dù đen ngòm! Camera bị app khác giữ vẫn mở
            // được nhưng không nhận hình (E_ACCESSDENIED hoặc im lặng). Đợi vài giây rồi báo thật.
            _ = WatchFirstFrameAsync();
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex, "Bật camera");
            // A newer start or stop now owns the UI, so this stale attempt only releases its
            // capture.
            if (gen != _camGen)
            {
                capture.Dispose();
                return;
            }
            // Tears down partial state first; StopCamAsync leaves non-green status alone, and the
            // red message is set right after.
            await StopCamAsync();
            // This HResult is treated as access denied and gets the privacy hint; any other
            // failure gets the "close the other app" hint.
            var reason = ex.HResult == unchecked((int)0x80070005)
                ? "Bị chặn quyền truy cập. Mở Quyền riêng tư: Camera để cho phép."
                : "Đóng app đang dùng camera (Zoom, Teams...) rồi thử lại, hoặc kiểm tra Quyền riêng tư: Camera.";
            SetCamStatus("Không bật được camera. " + reason + "   (" + ex.Message + ")", Brushes.IndianRed);
        }
    }

    private async Task WatchFirstFrameAsync()
    {
        // Checks once, 3 s after a successful start: if no frame has cleared _firstFrame and the
        // camera is still on, the status turns red.
        await Task.Delay(3000);
        if (_firstFrame && _reader is not null)
        {
            SetCamStatus(
                "Camera đã bật nhưng chưa nhận được hình sau 3 giây. Hãy đóng app khác đang dùng camera rồi bấm Bật lại.",
                Brushes.IndianRed);
        }
    }

    /// <summary>
    /// Raised off the UI thread, so it touches no controls directly.
    /// </summary>
    private void Reader_FrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        try
        {
            using var frame = sender.TryAcquireLatestFrame();
            var bitmap = frame?.VideoMediaFrame?.SoftwareBitmap;
            if (bitmap is null)
            {
                return; // Khung GPU thuần (D3D) — SoftwareBitmap rỗng, bỏ qua khung này
            }

            // Normalised to 4-byte BGRA so the buffer size w × h × 4 and the stride in ShowFrame
            // hold.
            if (bitmap.BitmapPixelFormat != Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8
                || bitmap.BitmapAlphaMode != Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied)
            {
                bitmap = Windows.Graphics.Imaging.SoftwareBitmap.Convert(
                    bitmap,
                    Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                    Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);
            }

            var w = bitmap.PixelWidth;
            var h = bitmap.PixelHeight;
            // Example: a 640 × 480 frame needs 640 × 480 × 4 = 1228800 bytes. The pixels are
            // copied into a managed array, so the dispatcher callback never touches the frame,
            // which is disposed when this scope ends.
            var buffer = new Windows.Storage.Streams.Buffer((uint)(w * h * 4));
            bitmap.CopyToBuffer(buffer);
            var pixels = buffer.ToArray();

            // BeginInvoke queues the paint without blocking the capture thread on the UI.
            _ = Dispatcher.BeginInvoke(() => ShowFrame(pixels, w, h));
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex, "Nhận khung hình camera");
        }
    }

    private void ShowFrame(byte[] pixels, int w, int h)
    {
        // Frames already queued when the camera was stopped are dropped.
        if (_reader is null)
        {
            return;
        }

        // Reuses the bitmap between frames and recreates it only when the resolution changes.
        if (_bitmap is null || _bitmap.PixelWidth != w || _bitmap.PixelHeight != h)
        {
            _bitmap = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
            CamImage.Source = _bitmap;
        }

        // Stride is w × 4 bytes per row, matching the BGRA buffer built in Reader_FrameArrived.
        _bitmap.WritePixels(new Int32Rect(0, 0, w, h), pixels, w * 4, 0);

        if (_firstFrame)
        {
            _firstFrame = false;
            SetCamStatus(
                $"Camera đang hoạt động   •   {w} × {h}   •   Nhìn hình xem có rõ, đúng màu, không sọc hay đốm.",
                Brushes.ForestGreen);
        }
    }

    private async Task StopCamAsync()
    {
        // Invalidates any start still awaiting, so it disposes its own objects instead of
        // installing them.
        _camGen++;
        // Fields are cleared before awaiting StopAsync, so ShowFrame and WatchFirstFrameAsync
        // already treat the camera as off.
        var reader = _reader;
        _reader = null;
        var capture = _mediaCapture;
        _mediaCapture = null;
        if (reader is not null)
        {
            reader.FrameArrived -= Reader_FrameArrived;
            try { await reader.StopAsync(); } catch (Exception) { }
            reader.Dispose();
        }

        capture?.Dispose();
        _bitmap = null;
        CamImage.Source = null;
        CamOnButton.IsEnabled = _groups.Count > 0;
        CamOffButton.IsEnabled = false;
        // Only a green "running" status becomes "off"; red error messages stay visible.
        if (CamStatus.Foreground == Brushes.ForestGreen)
        {
            SetCamStatus("Camera đã tắt.", Brushes.Gray);
        }
    }

    // ---------------------------------------------------------------- micro

    private void ListMics()
    {
        _loading = true;
        MicBox.Items.Clear();
        var count = 0;
        try
        {
            // If the device query throws, count stays 0 and the page reports no microphone.
            count = WaveInEvent.DeviceCount;
        }
        catch (Exception) { }

        for (var i = 0; i < count; i++)
        {
            string name;
            // Falls back to a numbered name when a device's capabilities can't be read.
            try { name = WaveInEvent.GetCapabilities(i).ProductName; }
            catch (Exception) { name = "Micro " + (i + 1); }
            MicBox.Items.Add(name);
        }

        if (count > 0)
        {
            MicBox.SelectedIndex = 0;
        }
        _loading = false;

        if (count == 0)
        {
            SetMicStatus("Không tìm thấy micro nào. Kiểm tra driver âm thanh và Quyền riêng tư: Micro.", Brushes.IndianRed);
        }
        // Recording is only possible when at least one microphone was listed.
        RecButton.IsEnabled = count > 0;
    }

    private void SetMicStatus(string text, Brush brush)
    {
        MicStatus.Text = text;
        MicStatus.Foreground = brush;
    }

    private void MicBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_loading && _mic is not null)
        {
            OpenMic();
        }
    }

    private void OpenMic()
    {
        // Keeps a single capture open; CloseMic also stops the meter, which is restarted once
        // recording begins.
        CloseMic();
        if (MicBox.Items.Count == 0 || MicBox.SelectedIndex < 0)
        {
            return;
        }

        try
        {
            // DeviceNumber is the combo index, which matches the device order ListMics enumerated.
            _mic = new WaveInEvent
            {
                DeviceNumber = MicBox.SelectedIndex,
                WaveFormat = MicFormat,
                BufferMilliseconds = 50
            };
            _mic.DataAvailable += (_, args) =>
            {
                // PCM 16-bit: tìm đỉnh biên độ của lô mẫu vừa nhận, cập nhật vạch và dB gần như
                // tức thời (~50ms). Đồng hồ chỉ đọc biến này mỗi 50ms.
                var peak = 0f;
                // Each 50 ms buffer is about 1600 bytes = 800 samples. The i + 1 bound skips a
                // trailing odd byte. Example: sample −16384 gives 16384 / 32768 = 0.5.
                for (var i = 0; i + 1 < args.BytesRecorded; i += 2)
                {
                    var s = Math.Abs(BitConverter.ToInt16(args.Buffer, i) / 32768f);
                    if (s > peak)
                    {
                        peak = s;
                    }
                }
                // Keeps the maximum across callbacks until the next tick resets it, so a short
                // peak is not lost between ticks.
                if (peak > _latestPeak)
                {
                    _latestPeak = peak;
                }

                lock (_recLock)
                {
                    // Appends only while Rec_Click has set up a buffer.
                    _rec?.Write(args.Buffer, 0, args.BytesRecorded);
                }
            };
            _mic.StartRecording();
            _openedAt = DateTime.Now;
            _lastSignal = DateTime.Now;
            SetMicStatus("Đang nghe micro. Hãy nói thử.", Brushes.Gray);
            _meter.Start();
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex, "Mở micro");
            CloseMic();
            SetMicStatus("Không mở được micro. Micro bị tắt, đang bị ứng dụng khác chiếm, hoặc chưa có driver.", Brushes.IndianRed);
        }
    }

    private void CloseMic()
    {
        _meter.Stop();
        if (_mic is not null)
        {
            try { _mic.StopRecording(); } catch (Exception) { }
            _mic.Dispose();
            _mic = null;
        }
        _latestPeak = 0f;
        LevelBar.Width = 0;
    }

    private void OnMeterTick()
    {
        // Read-and-reset, so each tick shows the peak of the last ~50 ms.
        var peak = _latestPeak;
        _latestPeak = 0f;

        // Example: peak 0.1 → 20 × log10(0.1) = −20 dB → fraction (−20 + 60) / 60 ≈ 0.67 of the
        // bar. Silence gives −96 dB and an empty bar.
        var db = peak > 0 ? 20 * Math.Log10(peak) : -96;
        // Thang hiển thị: từ -60 dB (rất khẽ, gõ bàn phím) đến 0 dB (kịch biên, sắp méo).
        var fraction = Math.Clamp((db + 60) / 60, 0, 1);
        var host = LevelBar.Parent as FrameworkElement;
        if (host is not null)
        {
            LevelBar.Width = fraction * host.ActualWidth;
        }
        DbText.Text = (peak > 0 ? db.ToString("0") : "-∞") + " dB";

        // Any nonzero sample counts as signal for the silence check below.
        if (peak > 0)
        {
            _lastSignal = DateTime.Now;
        }

        bool recording;
        long recBytes;
        // Copies state under the lock, then works outside it.
        lock (_recLock)
        {
            recording = _rec is not null;
            recBytes = _rec?.Length ?? 0;
        }

        if (recording)
        {
            // Example: 80000 of 160000 bytes → 80000 × 100 / 160000 = 50%.
            var pct = (int)Math.Min(100, recBytes * 100 / RecordBytes);
            RecButton.Content = $"Đang ghi... {pct}%";
            // Recordings end on a tick, so the buffer can run slightly past RecordBytes; all of it
            // is kept.
            if (recBytes >= RecordBytes)
            {
                FinishRecord();
            }
            return;
        }

        // Chẩn đoán im lặng sau vài giây mở micro mà không đủ tiếng
        if (MicStatus.Foreground == Brushes.Gray || MicStatus.Foreground == Brushes.ForestGreen)
        {
            // 0.25 of the scale means louder than −45 dB.
            if (fraction > 0.25)
            {
                SetMicStatus("Micro nhận tiếng tốt.", Brushes.ForestGreen);
            }
            else if ((DateTime.Now - _openedAt).TotalSeconds > 3
                     && (DateTime.Now - _lastSignal).TotalSeconds > 3)
            {
                SetMicStatus("Không có tín hiệu. Micro có thể đang bị tắt (phím tắt micro), bị chặn trong Quyền riêng tư: Micro, hoặc chọn sai micro.", Brushes.IndianRed);
            }
        }
    }

    private void Rec_Click(object sender, RoutedEventArgs e)
    {
        // Opens the microphone first if it is closed; if that fails, OpenMic has already shown the
        // error.
        if (_mic is null)
        {
            OpenMic();
            if (_mic is null)
            {
                return;
            }
        }

        // Stops any playback before a new recording starts.
        try { _player?.Stop(); } catch (Exception) { }
        lock (_recLock)
        {
            // From here the mic callback appends to this buffer until OnMeterTick sees it is full.
            _rec = new MemoryStream();
        }
        RecButton.IsEnabled = false;
        PlayButton.IsEnabled = false;
        SetMicStatus($"Đang ghi âm {RecordSeconds} giây. Hãy nói rõ vào micro.", Brushes.SteelBlue);
    }

    private void FinishRecord()
    {
        // Swapping under the lock stops the callback from writing to the buffer being copied.
        lock (_recLock)
        {
            if (_rec is null)
            {
                return;
            }
            _lastRec = _rec.ToArray();
            _rec = null;
        }
        RecButton.Content = "Ghi âm 5 giây rồi phát lại";
        RecButton.IsEnabled = true;
        PlayButton.IsEnabled = true;
        PlayBack();
    }

    private void Play_Click(object sender, RoutedEventArgs e) => PlayBack();

    private void PlayBack()
    {
        // Does nothing until a recording has finished.
        if (_lastRec is null)
        {
            return;
        }
        try
        {
            // A new player is created for every playback; the previous one is stopped and disposed
            // first.
            _player?.Stop();
            _player?.Dispose();
            // The recording is headerless PCM, so it is wrapped with MicFormat to be playable.
            var wav = new RawSourceWaveStream(new MemoryStream(_lastRec), MicFormat);
            _player = new WaveOutEvent();
            _player.Init(wav);
            _player.Play();
            SetMicStatus("Đang phát lại bản ghi qua loa. Nghe rõ, không rè, không nhỏ là micro tốt.", Brushes.ForestGreen);
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex, "Phát lại bản ghi micro");
            SetMicStatus("Không phát lại được: " + ex.Message, Brushes.IndianRed);
        }
    }

    // ---------------------------------------------------------------- khác

    private static void OpenUri(string uri)
    {
        try
        {
            // Shell execution lets URI schemes open their registered handler; failures are
            // ignored.
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
        }
        catch (Exception) { }
    }

    private async void OpenCamApp_Click(object sender, RoutedEventArgs e)
    {
        // Camera app cần độc quyền camera — tắt feed của mình trước
        await StopCamAsync();
        OpenUri("microsoft.windows.camera:");
    }

    /// <summary>
    /// The ms-settings URIs open the matching Windows Settings pages.
    /// </summary>
    private void PrivacyCamera_Click(object sender, RoutedEventArgs e)
        => OpenUri("ms-settings:privacy-webcam");

    private void PrivacyMic_Click(object sender, RoutedEventArgs e)
        => OpenUri("ms-settings:privacy-microphone");

    private void Sound_Click(object sender, RoutedEventArgs e)
        => OpenUri("ms-settings:sound");
}
