using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using CydaLio.Core;

namespace CydaLio.Views;

/// <summary>Một mục trong danh sách TiDownload: link http(s) (kèm link dự phòng), video, torrent hoặc magnet.</summary>
internal class DlItem
{
    public List<string> Urls = new();
    /// <summary>Nguồn đang dùng trong <see cref="Urls"/>; lần tải tiếp bắt đầu từ nguồn này.</summary>
    public int UrlIndex;
    /// <summary>"http" | "video" | "torrent" (Urls[0] là file .torrent) | "magnet".</summary>
    public string Kind = "http";
    public string Folder = "";
    public string FileName = "";
    public string Note = "";
    public string Error = "";
    /// <summary>Chuỗi chất lượng video (xem <see cref="VideoDl.FormatArgs"/>).</summary>
    public string Quality = "";
    public string Referrer = "";
    /// <summary>Header Cookie của trang đã gửi link (từ tiện ích trình duyệt).</summary>
    public string Cookies = "";
    /// <summary>Mã hash ghi sẵn (links.json / người dùng), để đối chiếu trong <see cref="HashWindow"/>.</summary>
    public string Hash = "";
    /// <summary>"windows" | "winpe" cho ISO lấy từ danh sách ISO có sẵn: tải xong thì có nút "Dùng".</summary>
    public string IsoKind = "";
    /// <summary>Dung lượng (byte), −1 = chưa biết.</summary>
    public long Size = -1;
    /// <summary>Số byte đã có (mọi loại mục, không riêng torrent).</summary>
    public long TorrentDone;
    /// <summary>Byte/giây.</summary>
    public double Speed;
    /// <summary>0 chờ, 1 đang tải, 2 tạm dừng, 3 xong, 4 lỗi.</summary>
    public volatile int State;
    public volatile bool Stop;
    /// <summary>Các đoạn tải song song { đầu, cuối (không tính), đã tải }; null = tải một luồng.</summary>
    public long[][]? Segs;
    /// <summary>Đã nhận tên và tạo file .part của mình: lần tải lại giữ tên đó.</summary>
    public bool Named;

    public string FullPath => Path.Combine(Folder, FileName);
    public string PartPath => FullPath + ".part";
}

/// <summary>Giới hạn tốc độ chung của mọi lượt tải (KiB/s, 0 = không giới hạn); yt-dlp nhận qua --limit-rate.</summary>
internal static class SpeedLimit
{
    public static volatile int Kbps;
    private static readonly object lk = new();
    private static long next;

    /// <summary>Chờ tới lượt của n byte vừa nhận, chia chung cho mọi luồng đang tải.</summary>
    public static void Take(int n)
    {
        int k = Kbps;
        if (k <= 0 || n <= 0) return;
        long wait;
        lock (lk)
        {
            long now = Stopwatch.GetTimestamp();
            // Idle time earns no credit, so a pause is not followed by a burst above the limit.
            if (next < now) next = now;
            next += (long)(n * (double)Stopwatch.Frequency / (k * 1024.0));
            wait = next - now;
        }
        if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds((double)wait / Stopwatch.Frequency));
    }
}

/// <summary>Hàng đợi và động cơ tải của TiDownload: nhiều kết nối (byte range), tải tiếp từ file .part, thử lần lượt các nguồn.</summary>
internal static class DlEngine
{
    /// <summary>Số kết nối tối đa cho một file.</summary>
    public const int Connections = 8;
    /// <summary>Số mục tải cùng lúc.</summary>
    public const int MaxActive = 3;
    /// <summary>Đoạn nhỏ hơn 1 MiB thì không chia thêm kết nối.</summary>
    private const long MinSeg = 1 << 20;

    public static readonly List<DlItem> Items = new();
    /// <summary>Hẹn giờ bắt đầu chưa tới: mục đang chờ chưa được chạy.</summary>
    public static volatile bool Hold;

    private static readonly HttpClient Http = MakeHttp();

    private static HttpClient MakeHttp()
    {
        var h = new SocketsHttpHandler
        {
            // Cookies come per item from the browser, so the handler keeps no jar of its own.
            UseCookies = false,
            // Byte ranges count bytes of the body as sent, so nothing is decompressed.
            AutomaticDecompression = DecompressionMethods.None,
            ConnectTimeout = TimeSpan.FromSeconds(20),
            MaxConnectionsPerServer = 64,
        };
        // No overall timeout: a large file takes long. Each request and each read has its own limit.
        var c = new HttpClient(h) { Timeout = Timeout.InfiniteTimeSpan };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) CydaLio");
        return c;
    }

    // ===== Hàng đợi =====

    /// <summary>Chạy các mục đang chờ cho tới khi đủ <see cref="MaxActive"/> mục.</summary>
    public static void Pump()
    {
        if (Hold) return;
        lock (Items)
        {
            int running = Items.Count(x => x.State == 1);
            foreach (var it in Items)
            {
                if (running >= MaxActive) break;
                if (it.State != 0) continue;
                Start(it);
                running++;
            }
        }
    }

    /// <summary>Chạy một mục ngay trên luồng riêng.</summary>
    public static void Start(DlItem it)
    {
        it.Stop = false;
        it.Error = "";
        it.State = 1;
        new Thread(() => Run(it)) { IsBackground = true, Name = "TiDownload" }.Start();
    }

    private static void Run(DlItem it)
    {
        try
        {
            switch (it.Kind)
            {
                case "video": VideoDl.Run(it); break;
                case "torrent":
                case "magnet": TorrentEngine.Run(it); break;
                default: RunHttp(it); break;
            }
        }
        catch (Exception ex)
        {
            if (it.Stop) it.State = 2;
            else { it.Error = ex.Message; it.State = 4; }
        }
        it.Speed = 0;
    }

    // ===== Tải http(s) =====

    /// <summary>Tải một mục http(s) tới khi xong, dừng hoặc lỗi (gọi trên luồng riêng). Nguồn lỗi thì thử nguồn kế tiếp.</summary>
    public static void RunHttp(DlItem it)
    {
        it.State = 1;
        it.Error = "";
        Directory.CreateDirectory(it.Folder);
        string err = "Không có link tải.";
        int n = it.Urls.Count;
        // Starts at the source that was in use, then goes round the others once.
        for (int k = 0; k < n && !it.Stop; k++)
        {
            int u = (it.UrlIndex + k) % n;
            try
            {
                it.UrlIndex = u;
                Fetch(it, it.Urls[u]);
                it.Note = "";
                it.State = 3;
                return;
            }
            catch (Exception ex)
            {
                err = ex is HttpRequestException { StatusCode: { } sc } ? "Máy chủ trả lỗi " + (int)sc + " (" + sc + ")"
                    : ex is OperationCanceledException ? "Máy chủ không trả lời" : ex.Message;
            }
            finally { it.Speed = 0; }
        }
        if (it.Stop) { it.State = 2; return; }
        it.Error = n > 1 ? err + " (đã thử " + n + " nguồn)" : err;
        it.State = 4;
    }

    private static void Fetch(DlItem it, string url)
    {
        using var stop = new CancellationTokenSource();
        // The first request asks for everything from byte 0. A 206 answer says the server takes
        // byte ranges and gives the full size in Content-Range.
        HttpResponseMessage? res = Send(it, url, 0, -1, stop.Token);
        try
        {
            res.EnsureSuccessStatusCode();
            bool partial = res.StatusCode == HttpStatusCode.PartialContent;
            long total = (partial ? res.Content.Headers.ContentRange?.Length : res.Content.Headers.ContentLength) ?? -1;
            bool ranges = total > 0 && (partial || res.Headers.AcceptRanges.Contains("bytes"));
            // A new item takes a name no file or .part in the folder holds, whether the server gave it or
            // it was preset (ISO list, browser), and creates its .part in the same step; a resumed or
            // retried item keeps the name of its own .part.
            if (!it.Named && (it.FileName == "" || it.Segs == null && it.TorrentDone == 0))
            {
                it.FileName = Unique(it.Folder, it.FileName != "" ? it.FileName : NameOf(res), true);
                it.Named = true;
            }
            // Another size (a mirror holding another build) or a lost .part file means starting over.
            if (!ranges || it.Size != total || !File.Exists(it.PartPath)) it.Segs = null;
            it.Size = total;

            var work = new List<Action<CancellationToken>>();
            if (!ranges)
            {
                var single = res;
                res = null;
                it.TorrentDone = 0;
                work.Add(tk =>
                {
                    using (single)
                    using (var fs = new FileStream(it.PartPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite, 1))
                        Copy(it, single, fs, total, _ => { }, tk);
                });
            }
            else
            {
                res.Dispose();
                res = null;
                if (it.Segs == null) Plan(it);
                foreach (var seg in it.Segs!)
                    if (seg[0] + seg[2] < seg[1]) work.Add(tk => Segment(it, url, seg, tk));
            }
            RunAll(it, work, stop);
        }
        finally { res?.Dispose(); }

        if (it.Size < 0) it.Size = it.TorrentDone;
        string part = it.PartPath;
        if (File.Exists(it.FullPath)) it.FileName = Unique(it.Folder, it.FileName, false);
        File.Move(part, it.FullPath);
        it.Segs = null;
    }

    /// <summary>Chia file thành tối đa <see cref="Connections"/> đoạn và tạo sẵn file .part đủ dung lượng.</summary>
    private static void Plan(DlItem it)
    {
        int parts = (int)Math.Clamp(it.Size / MinSeg, 1, Connections);
        long step = it.Size / parts;
        var segs = new long[parts][];
        // The last part takes the remainder, e.g. 10 bytes in 3 parts: 0-3, 3-6, 6-10.
        for (int i = 0; i < parts; i++)
            segs[i] = new[] { i * step, i == parts - 1 ? it.Size : (i + 1) * step, 0L };
        using (var fs = new FileStream(it.PartPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            fs.SetLength(it.Size);
        it.Segs = segs;
    }

    /// <summary>Chạy các phần việc song song, đo tốc độ, dừng tất cả khi người dùng dừng hoặc một phần lỗi.</summary>
    private static void RunAll(DlItem it, List<Action<CancellationToken>> work, CancellationTokenSource stop)
    {
        if (it.Segs != null) it.TorrentDone = it.Segs.Sum(s => s[2]);
        Exception? first = null;
        var threads = work.Select(w => new Thread(() =>
        {
            try { w(stop.Token); }
            catch (Exception ex)
            {
                // One part failing stops the others; the source loop then tries the next mirror,
                // and every part keeps what it already has.
                Interlocked.CompareExchange(ref first, ex, null);
                try { stop.Cancel(); } catch { }
            }
        }) { IsBackground = true, Name = "TiDownload part" }).ToList();
        foreach (var t in threads) t.Start();

        var sw = Stopwatch.StartNew();
        long lastBytes = it.TorrentDone;
        double lastT = 0;
        foreach (var t in threads)
            while (!t.Join(250))
            {
                if (it.Stop) try { stop.Cancel(); } catch { }
                double now = sw.Elapsed.TotalSeconds;
                if (now - lastT >= 1)
                {
                    long done = Interlocked.Read(ref it.TorrentDone);
                    it.Speed = (done - lastBytes) / (now - lastT);
                    lastBytes = done;
                    lastT = now;
                }
            }
        if (it.Stop) throw new OperationCanceledException();
        if (first != null) throw first;
    }

    /// <summary>Tải một đoạn { đầu, cuối, đã tải } vào đúng chỗ trong file .part; đứt thì nối lại tối đa 3 lần.</summary>
    private static void Segment(DlItem it, string url, long[] seg, CancellationToken stop)
    {
        // Unbuffered, so every byte counted in seg[2] is already handed to Windows even if the app
        // is closed in the middle.
        using var fs = new FileStream(it.PartPath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
        int fails = 0;
        while (seg[0] + Interlocked.Read(ref seg[2]) < seg[1])
        {
            try
            {
                long from = seg[0] + Interlocked.Read(ref seg[2]);
                using var res = Send(it, url, from, seg[1] - 1, stop);
                if (res.StatusCode != HttpStatusCode.PartialContent)
                {
                    res.EnsureSuccessStatusCode();
                    throw new IOException("Máy chủ không cho tải tiếp từ giữa file.");
                }
                fs.Position = from;
                Copy(it, res, fs, seg[1] - from, n => Interlocked.Add(ref seg[2], n), stop);
            }
            catch (Exception) when (!stop.IsCancellationRequested && ++fails < 4)
            {
                Thread.Sleep(1000 * fails);
            }
        }
    }

    /// <summary>Chép thân trả lời vào file: tối đa max byte (−1 = tới hết), theo giới hạn tốc độ chung.</summary>
    private static void Copy(DlItem it, HttpResponseMessage res, FileStream fs, long max, Action<int> add, CancellationToken stop)
    {
        using var src = res.Content.ReadAsStream(stop);
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(stop);
        var buf = new byte[1 << 16];
        while (max != 0)
        {
            int want = max < 0 ? buf.Length : (int)Math.Min(buf.Length, max);
            // A connection that sends nothing for 30 seconds counts as broken.
            idle.CancelAfter(30_000);
            int n = src.ReadAsync(buf.AsMemory(0, want), idle.Token).AsTask().GetAwaiter().GetResult();
            if (n <= 0)
            {
                if (max > 0) throw new IOException("Kết nối bị ngắt giữa chừng.");
                break;
            }
            SpeedLimit.Take(n);
            fs.Write(buf, 0, n);
            add(n);
            Interlocked.Add(ref it.TorrentDone, n);
            if (max > 0) max -= n;
        }
    }

    /// <summary>GET có Range bytes=from-to (to &lt; 0 = tới hết), kèm trang gửi và cookie của mục.</summary>
    private static HttpResponseMessage Send(DlItem it, string url, long from, long to, CancellationToken stop)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Range = new RangeHeaderValue(from, to < 0 ? null : to);
        if (it.Referrer != "" && Uri.TryCreate(it.Referrer, UriKind.Absolute, out var r)) req.Headers.Referrer = r;
        if (it.Cookies != "") req.Headers.TryAddWithoutValidation("Cookie", it.Cookies);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(stop);
        // The headers must arrive within 30 seconds; the body has its own limit per read.
        cts.CancelAfter(30_000);
        return Http.Send(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);
    }

    /// <summary>
    /// Thử link từ trình duyệt (cookie + trang gửi) trước khi nhận: null = tải được, không thì lý do
    /// để trình duyệt tự tải tiếp.
    /// </summary>
    public static string? Probe(string url, string referrer, string cookies)
    {
        var it = new DlItem { Referrer = referrer, Cookies = cookies };
        try
        {
            using var cts = new CancellationTokenSource(15_000);
            using var res = Send(it, url, 0, -1, cts.Token);
            if (!res.IsSuccessStatusCode) return "máy chủ trả lỗi " + (int)res.StatusCode;
            // A web page instead of a file is usually a login or confirmation page the browser
            // handles better.
            if (res.Content.Headers.ContentType?.MediaType == "text/html") return "link dẫn tới trang web, không phải file";
            if (res.Content.Headers.ContentLength == 0) return null;
            using var s = res.Content.ReadAsStream(cts.Token);
            var b = new byte[1];
            return s.ReadAsync(b, cts.Token).AsTask().GetAwaiter().GetResult() > 0 ? null : "máy chủ không gửi dữ liệu";
        }
        catch (OperationCanceledException) { return "máy chủ không trả lời"; }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>Tên file: Content-Disposition, không có thì phần cuối của địa chỉ (sau chuyển hướng).</summary>
    private static string NameOf(HttpResponseMessage res)
    {
        var cd = res.Content.Headers.ContentDisposition;
        string name = (cd?.FileNameStar ?? cd?.FileName ?? "").Trim().Trim('"');
        if (name == "") name = Uri.UnescapeDataString(Path.GetFileName(res.RequestMessage?.RequestUri?.AbsolutePath ?? ""));
        return CleanName(name);
    }

    /// <summary>Tên file hợp lệ (<see cref="SysTools.SafeName"/>); không còn gì thì "download".</summary>
    public static string CleanName(string name) => SysTools.SafeName(name) is { Length: > 0 } s ? s : "download";

    /// <summary>Tên chưa có trong thư mục: "a.iso" → "a (1).iso"… part = tính cả file .part đang tải dở.</summary>
    private static string Unique(string folder, string name, bool part)
    {
        string stem = Path.GetFileNameWithoutExtension(name), ext = Path.GetExtension(name);
        string p = Path.Combine(folder, name);
        for (int i = 1; File.Exists(p) || (part && !CreateNew(p + ".part")); i++)
        {
            name = stem + " (" + i + ")" + ext;
            p = Path.Combine(folder, name);
        }
        return name;
    }

    /// <summary>Tạo file rỗng nếu chưa có (một bước, hai mục tải cùng lúc không lấy chung một tên).</summary>
    private static bool CreateNew(string path)
    {
        try { new FileStream(path, FileMode.CreateNew).Dispose(); return true; }
        catch (IOException) when (File.Exists(path)) { return false; }
    }

    // ===== Danh sách lưu lại =====

    /// <summary>Danh sách tải lưu trong thư mục dữ liệu của app (CydaLio_Data khi chạy Portable).</summary>
    public static string ListPath => Path.Combine(SetupDirs.DefaultRoot, "downloads.json");

    public static void Save(string path)
    {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
        {
            w.WriteStartArray();
            lock (Items)
                foreach (var it in Items)
                {
                    w.WriteStartObject();
                    w.WriteString("kind", it.Kind);
                    w.WriteStartArray("urls");
                    foreach (var u in it.Urls) w.WriteStringValue(u);
                    w.WriteEndArray();
                    w.WriteNumber("url", it.UrlIndex);
                    w.WriteString("folder", it.Folder);
                    w.WriteString("file", it.FileName);
                    w.WriteString("quality", it.Quality);
                    w.WriteString("referrer", it.Referrer);
                    w.WriteString("cookies", it.Cookies);
                    w.WriteString("hash", it.Hash);
                    w.WriteString("iso", it.IsoKind);
                    w.WriteString("error", it.Error);
                    w.WriteNumber("size", it.Size);
                    w.WriteNumber("done", Interlocked.Read(ref it.TorrentDone));
                    // Running and waiting items are saved as waiting, so they go on by themselves
                    // at the next start.
                    w.WriteNumber("state", it.State <= 1 ? 0 : it.State);
                    w.WriteBoolean("named", it.Named);
                    // Read once: the worker sets Segs to null when the file is done.
                    if (it.Segs is { } segs)
                    {
                        w.WriteStartArray("segs");
                        foreach (var s in segs)
                        {
                            w.WriteStartArray();
                            w.WriteNumberValue(s[0]);
                            w.WriteNumberValue(s[1]);
                            w.WriteNumberValue(Interlocked.Read(ref s[2]));
                            w.WriteEndArray();
                        }
                        w.WriteEndArray();
                    }
                    w.WriteEndObject();
                }
            w.WriteEndArray();
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, ms.ToArray());
    }

    /// <summary>Đọc lại danh sách đã lưu vào <see cref="Items"/>. Không có file thì thôi.</summary>
    public static void Load(string path)
    {
        if (!File.Exists(path)) return;
        using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
        lock (Items)
            foreach (var e in doc.RootElement.EnumerateArray())
            {
                var it = new DlItem
                {
                    Kind = Str(e, "kind", "http"),
                    UrlIndex = (int)Num(e, "url"),
                    Folder = Str(e, "folder"),
                    FileName = Str(e, "file"),
                    Quality = Str(e, "quality"),
                    Referrer = Str(e, "referrer"),
                    Cookies = Str(e, "cookies"),
                    Hash = Str(e, "hash"),
                    IsoKind = Str(e, "iso"),
                    Error = Str(e, "error"),
                    Size = Num(e, "size"),
                    TorrentDone = Num(e, "done"),
                    State = (int)Num(e, "state"),
                    Named = e.TryGetProperty("named", out var nm) && nm.ValueKind == JsonValueKind.True,
                };
                if (e.TryGetProperty("urls", out var us))
                    foreach (var u in us.EnumerateArray()) it.Urls.Add(u.GetString() ?? "");
                if (e.TryGetProperty("segs", out var ss))
                    it.Segs = ss.EnumerateArray().Select(s => s.EnumerateArray().Select(x => x.GetInt64()).ToArray()).ToArray();
                if (it.Urls.Count > 0) Items.Add(it);
            }
    }

    public static string Str(JsonElement e, string k, string def = "")
        => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? def : def;

    private static long Num(JsonElement e, string k)
        => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;

    // ===== Tiện ích =====

    /// <summary>Dung lượng dạng chữ: 950 B, 1,50 MB, 4,7 GB…</summary>
    public static string Fmt(long b)
    {
        if (b < 0) return "?";
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double v = b;
        int i = 0;
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        return v.ToString(i == 0 || v >= 100 ? "0" : v >= 10 ? "0.0" : "0.00") + " " + units[i];
    }

    /// <summary>MD5, SHA-1, SHA-256 (chữ thường) của file trong một lượt đọc; null khi bị hủy.</summary>
    public static string[]? HashAll(string file, Func<bool> cancel, Action<double> progress)
    {
        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        using var sha1 = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        using var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20);
        long len = fs.Length, pos = 0;
        var buf = new byte[1 << 20];
        var sw = Stopwatch.StartNew();
        int n;
        while ((n = fs.Read(buf, 0, buf.Length)) > 0)
        {
            if (cancel()) return null;
            md5.AppendData(buf, 0, n);
            sha1.AppendData(buf, 0, n);
            sha256.AppendData(buf, 0, n);
            pos += n;
            // Progress goes out about ten times a second, not once per megabyte.
            if (sw.ElapsedMilliseconds >= 100) { sw.Restart(); progress(len > 0 ? (double)pos / len : 1); }
        }
        progress(1);
        return new[]
        {
            Convert.ToHexStringLower(md5.GetHashAndReset()),
            Convert.ToHexStringLower(sha1.GetHashAndReset()),
            Convert.ToHexStringLower(sha256.GetHashAndReset()),
        };
    }

    /// <summary>Tên loại mã theo độ dài chuỗi hex.</summary>
    public static string HashLabel(string hex) => (hex ?? "").Trim().Length switch
    {
        32 => "MD5",
        40 => "SHA-1",
        64 => "SHA-256",
        128 => "SHA-512",
        _ => "không rõ loại",
    };

    private static readonly HttpClient ListHttp = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// links.json (danh sách ISO, phần đóng góp) từ nguồn đầu tiên trả lời được trong
    /// <see cref="UpdateSources.BaseUrls"/>, rồi ghi lại bản cache; không nguồn nào được thì dùng bản cache.
    /// updated = lúc lấy được danh sách. Null khi không có cả hai.
    /// </summary>
    public static string? FetchLinks(string cachePath, out string updated)
    {
        updated = "";
        foreach (var b in UpdateSources.BaseUrls)
        {
            try
            {
                string body = ListHttp.GetStringAsync(b + "links.json?t=" + DateTime.Now.Ticks).GetAwaiter().GetResult();
                // A source that answers with something other than a JSON object (an error page) is skipped.
                using (var doc = JsonDocument.Parse(body))
                    if (doc.RootElement.ValueKind != JsonValueKind.Object) continue;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
                    File.WriteAllText(cachePath, body, new UTF8Encoding(false));
                }
                catch { }
                updated = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
                return body;
            }
            catch { }
        }
        try
        {
            if (!File.Exists(cachePath)) return null;
            updated = File.GetLastWriteTime(cachePath).ToString("dd/MM/yyyy HH:mm");
            return File.ReadAllText(cachePath, Encoding.UTF8);
        }
        catch { return null; }
    }
}
