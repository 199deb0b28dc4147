using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using CydaLio.Core;
using CydaLio.Views;
using Xunit;

namespace CydaLio.Tests;

/// <summary>TiDownload: HTTP engine against a loopback server, hashes, links.json, ISO lock, video and browser helpers.</summary>
[Collection("UpdateSources")]
public sealed class DownloadTests : IDisposable
{
    /// <summary>
    /// A fresh folder per test instance, so tests never see each other's files.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "cydalio-dl-" + Guid.NewGuid().ToString("N"));
    private readonly HttpListener _http = new();
    private readonly string _root;
    /// <summary>Range header of every request, in arrival order ("" when none).</summary>
    private readonly ConcurrentQueue<string> _ranges = new();
    /// <summary>
    /// Every request gets 404 until a test installs its own handler or calls Serve.
    /// </summary>
    private Action<HttpListenerContext> _handle = c => { c.Response.StatusCode = 404; c.Response.Close(); };

    public DownloadTests()
    {
        Directory.CreateDirectory(_dir);
        _root = $"http://127.0.0.1:{FreePort()}/";
        _http.Prefixes.Add(_root);
        _http.Start();
        _ = Task.Run(async () =>
        {
            while (_http.IsListening)
            {
                HttpListenerContext c;
                // GetContextAsync throws once Dispose closes the listener, which ends this loop.
                try { c = await _http.GetContextAsync(); } catch { return; }
                // The Range header is queued before the handler runs, so a handler that waits on
                // _ranges can count requests that have arrived but are still held.
                _ranges.Enqueue(c.Request.Headers["Range"] ?? "");
                // Each request gets its own task, so a held handler cannot block the next accept.
                // Exceptions from aborted clients are swallowed so the loop keeps running.
                _ = Task.Run(() => { try { _handle(c); } catch { } });
            }
        });
    }

    public void Dispose()
    {
        _http.Close();
        try { Directory.Delete(_dir, true); } catch { }
    }

    private static int FreePort()
    {
        // Port 0 makes the OS pick a free port. The listener is disposed on return, so
        // HttpListener can bind that port.
        using var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        return ((IPEndPoint)l.LocalEndpoint).Port;
    }

    /// <summary>Serves data at /file*, honouring "bytes=a-b" ranges when ranges is set; anything else is 404.</summary>
    private void Serve(byte[] data, bool ranges = true, string? disposition = null) => _handle = c =>
    {
        var res = c.Response;
        // Only /file paths are served, so /gone/... and /cut act as broken mirrors.
        if (!c.Request.Url!.AbsolutePath.StartsWith("/file")) { res.StatusCode = 404; res.Close(); return; }
        if (disposition != null) res.AddHeader("Content-Disposition", disposition);
        // With no Range header, the whole body is sent with status 200.
        long from = 0, to = data.Length - 1;
        string range = c.Request.Headers["Range"] ?? "";
        if (ranges && range.StartsWith("bytes="))
        {
            // "bytes=120000-199999" splits into "120000" and "199999". The open probe "bytes=0-"
            // leaves p[1] empty, so `to` stays at the last byte.
            var p = range[6..].Split('-');
            from = long.Parse(p[0]);
            if (p[1] != "") to = Math.Min(to, long.Parse(p[1]));
            res.StatusCode = 206;
            res.AddHeader("Accept-Ranges", "bytes");
            res.AddHeader("Content-Range", $"bytes {from}-{to}/{data.Length}");
        }
        // Ranges are inclusive, so 120000-199999 sends 80,000 bytes.
        res.ContentLength64 = to - from + 1;
        // If the client drops mid-write, Abort replaces Close so the handler task ends quietly.
        try { res.OutputStream.Write(data, (int)from, (int)(to - from + 1)); res.Close(); } catch { res.Abort(); }
    };

    /// <summary>
    /// Seeding with n gives the same bytes for the same size on every run.
    /// </summary>
    private static byte[] Data(int n) { var b = new byte[n]; new Random(n).NextBytes(b); return b; }

    private DlItem Item(params string[] paths)
    {
        // FileName starts empty, so the engine has to choose the name itself.
        var it = new DlItem { Folder = _dir, FileName = "" };
        foreach (var p in paths) it.Urls.Add(_root + p);
        return it;
    }

    [Fact]
    public void RangedDownload_InSeveralParts_IsByteExact()
    {
        // The size is not a whole number of MiB, so the split must also handle an uneven tail.
        var data = Data(3 * 1024 * 1024 + 12345);
        Serve(data);
        var it = Item("file/a.bin");
        DlEngine.RunHttp(it);
        // it.Error is the failure message shown when the item does not reach state 3.
        Assert.True(it.State == 3, it.Error);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(_dir, "a.bin")));
        // On success the .part file must be gone.
        Assert.False(File.Exists(Path.Combine(_dir, "a.bin.part")));
        // Three 1 MiB parts, each fetched with its own closed range after the open probe.
        Assert.Equal(3, _ranges.Count(r => r.StartsWith("bytes=") && !r.EndsWith("-")));
    }

    [Fact]
    public void PausedItem_ResumesFromItsPartialFile()
    {
        var data = Data(200_000);
        Serve(data);
        var it = Item("file/r.bin");
        it.FileName = "r.bin";
        it.Size = data.Length;
        // One segment spanning the whole file, with 120,000 bytes already done. The resume request
        // must start there.
        it.Segs = new[] { new long[] { 0, data.Length, 120_000 } };
        // The .part file already has the final length. Only its first 120,000 bytes are real data.
        var part = new byte[data.Length];
        Array.Copy(data, part, 120_000);
        File.WriteAllBytes(Path.Combine(_dir, "r.bin.part"), part);

        DlEngine.RunHttp(it);
        Assert.True(it.State == 3, it.Error);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(_dir, "r.bin")));
        Assert.Contains("bytes=120000-199999", _ranges);
        // Asking for the whole file again would mean the partial data was ignored.
        Assert.DoesNotContain("bytes=0-199999", _ranges);
    }

    [Fact]
    public void MissingMirror_IsSkippedForTheNext()
    {
        var data = Data(5000);
        Serve(data);
        var it = Item("gone/m.bin", "file/m.bin");
        DlEngine.RunHttp(it);
        Assert.True(it.State == 3, it.Error);
        // Index 1 shows the second URL did the download after /gone/ answered 404.
        Assert.Equal(1, it.UrlIndex);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(_dir, "m.bin")));
    }

    [Fact]
    public void EveryMirrorFailing_EndsInErrorWithTheStatus()
    {
        Serve(Data(10));
        var it = Item("gone/1", "gone/2");
        DlEngine.RunHttp(it);
        Assert.Equal(4, it.State);
        // The error text must carry the HTTP status of the failing mirror.
        Assert.Contains("404", it.Error);
    }

    [Fact]
    public void FileName_ComesFromContentDisposition_AndServerWithoutRangesStillWorks()
    {
        var data = Data(70_000);
        Serve(data, ranges: false, disposition: "attachment; filename=\"bao cao.iso\"");
        // The URL path gives only "file", so the name must come from the Content-Disposition
        // header, space included.
        var it = Item("file?id=7");
        DlEngine.RunHttp(it);
        Assert.True(it.State == 3, it.Error);
        Assert.Equal("bao cao.iso", it.FileName);
        // A server that ignores ranges leaves the item unsegmented.
        Assert.Null(it.Segs);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(_dir, "bao cao.iso")));
    }

    [Fact]
    public async Task ItemsWithOnePresetName_StartedTogether_FinishIntoTheirOwnFiles()
    {
        var data = Data(100_000);
        Serve(data);
        // The four first answers (and then the four parts) are held until every item asked, so the items
        // pick their names at the same moment.
        var serve = _handle;
        _handle = c =>
        {
            // Probes are open ranges ("bytes=N-"). Parts are closed ranges. Each kind waits until
            // four of its kind arrived, and the 10 s cap keeps a bug from hanging the run.
            bool first = (c.Request.Headers["Range"] ?? "").EndsWith("-");
            SpinWait.SpinUntil(() => _ranges.Count(r => r.EndsWith("-") == first) >= 4, 10_000);
            serve(c);
        };
        var items = Enumerable.Range(0, 4).Select(_ => Item("file/w.iso")).ToList();
        foreach (var it in items) it.FileName = "Win11.iso";
        await Task.WhenAll(items.Select(it => Task.Run(() => DlEngine.RunHttp(it))));
        foreach (var it in items) Assert.True(it.State == 3, it.Error);
        // Which item gets which suffix is not fixed, so the names are compared in ordinal order.
        Assert.Equal(new[] { "Win11 (1).iso", "Win11 (2).iso", "Win11 (3).iso", "Win11.iso" }, items.Select(i => i.FileName).Order(StringComparer.Ordinal));
        foreach (var it in items) Assert.Equal(data, File.ReadAllBytes(it.FullPath));
    }

    [Fact]
    public void SourceFailingBeforeItsFirstByte_LeavesTheItemItsName()
    {
        var data = Data(5000);
        Serve(data, ranges: false);
        var serve = _handle;
        // The first source sends its headers, then breaks before the body.
        _handle = c =>
        {
            // Every path but /cut goes to the normal server.
            if (c.Request.Url!.AbsolutePath != "/cut") { serve(c); return; }
            c.Response.ContentLength64 = data.Length;
            // A zero-length write plus Flush sends the headers with no body bytes.
            c.Response.OutputStream.Write(data, 0, 0);
            c.Response.OutputStream.Flush();
            // The pause lets the client read the headers before the connection is aborted.
            Thread.Sleep(200);
            c.Response.Abort();
        };
        var it = Item("cut", "file/c.iso");
        it.FileName = "c.iso";
        DlEngine.RunHttp(it);
        Assert.True(it.State == 3, it.Error);
        // The failed source must leave no .part file or suffixed copy, and the item keeps "c.iso".
        Assert.Equal(new[] { "c.iso" }, Directory.GetFiles(_dir).Select(Path.GetFileName));
    }

    [Fact]
    public void HashAll_GivesKnownDigests_AndNullWhenCancelled()
    {
        string f = Path.Combine(_dir, "abc.txt");
        File.WriteAllText(f, "abc");
        // A cancel callback that always returns false lets hashing finish. Progress reports are
        // ignored.
        var h = DlEngine.HashAll(f, () => false, _ => { })!;
        // These are the standard MD5, SHA-1 and SHA-256 digests of "abc".
        Assert.Equal(new[]
        {
            "900150983cd24fb0d6963f7d28e17f72",
            "a9993e364706816aba3e25717850c26c9cd0d89d",
            "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad",
        }, h);
        // HashLabel gets only the digest string, here 32, 40 and 64 hex characters, and must name
        // the algorithm from that.
        Assert.Equal(new[] { "MD5", "SHA-1", "SHA-256" }, h.Select(DlEngine.HashLabel));
        // A cancel callback that returns true must yield null, not partial digests.
        Assert.Null(DlEngine.HashAll(f, () => true, _ => { }));
    }

    [Fact]
    public void FetchLinks_TakesTheFirstWorkingSource_ThenFallsBackToTheCache()
    {
        const string body = """{"windows":[{"name":"Win 11","url":"http://127.0.0.1/w.iso"}]}""";
        _handle = c =>
        {
            // /html/ answers 200 with non-JSON, so a reply that is not JSON must be skipped like a
            // 404.
            var b = Encoding.UTF8.GetBytes(c.Request.Url!.AbsolutePath == "/ok/links.json" ? body : "<html>");
            if (!c.Request.Url.AbsolutePath.StartsWith("/ok/") && !c.Request.Url.AbsolutePath.StartsWith("/html/")) c.Response.StatusCode = 404;
            c.Response.OutputStream.Write(b);
            c.Response.Close();
        };
        string cache = Path.Combine(_dir, "cache", "links.json");
        // BaseUrls is a shared static array. It is restored in finally, and the "UpdateSources"
        // collection keeps tests that change it from running in parallel.
        string[] saved = UpdateSources.BaseUrls.ToArray();
        try
        {
            string[] bases = { _root + "none/", _root + "html/", _root + "ok/", _root + "none2/" };
            // CopyTo overwrites in place, so this needs BaseUrls to have at least four entries.
            bases.CopyTo(UpdateSources.BaseUrls, 0);
            Assert.Equal(body, DlEngine.FetchLinks(cache, out string updated));
            Assert.NotEqual("", updated);
            // A successful fetch also writes the cache.
            Assert.Equal(body, File.ReadAllText(cache));

            for (int i = 0; i < UpdateSources.BaseUrls.Length; i++) UpdateSources.BaseUrls[i] = _root + "none/";
            // With every source failing, the cached copy is returned.
            Assert.Equal(body, DlEngine.FetchLinks(cache, out _));
            File.Delete(cache);
            // With no working source and no cache, the result is null.
            Assert.Null(DlEngine.FetchLinks(cache, out _));
        }
        finally { saved.CopyTo(UpdateSources.BaseUrls, 0); }
    }

    [Fact]
    public void IsoLock_RoundTripThroughTheListParsing()
    {
        const string inner = """{"windows":[{"name":"Win 11","urls":["https://a/w.iso"]}]}""";
        // The locked format is PBKDF2-SHA256 producing 64 bytes. The first 32 are the AES-256-CBC
        // key, the last 32 the HMAC-SHA256 key over iv followed by ciphertext.
        byte[] salt = RandomNumberGenerator.GetBytes(16), iv = RandomNumberGenerator.GetBytes(16);
        var key = Rfc2898DeriveBytes.Pbkdf2("mật khẩu"u8.ToArray(), salt, 1000, HashAlgorithmName.SHA256, 64);
        using var aes = Aes.Create();
        aes.Key = key[..32];
        byte[] data = aes.EncryptCbc(Encoding.UTF8.GetBytes(inner), iv, PaddingMode.PKCS7);
        byte[] mac = HMACSHA256.HashData(key[32..], iv.Concat(data).ToArray());
        string locked = "{\"iso\":{\"salt\":\"" + Convert.ToBase64String(salt) + "\",\"iv\":\"" + Convert.ToBase64String(iv)
            + "\",\"data\":\"" + Convert.ToBase64String(data) + "\",\"mac\":\"" + Convert.ToBase64String(mac) + "\",\"iter\":1000}}";

        var root = JsonLite.ParseDict(locked)!;
        Assert.True(IsoLock.IsLocked(root));
        Assert.False(IsoLock.IsLocked(JsonLite.ParseDict(inner)!));
        // A wrong password gives null rather than an exception.
        Assert.Null(IsoLock.Decrypt(root, "sai"));
        string json = IsoLock.Decrypt(root, "mật khẩu");
        Assert.Equal(inner, json);
        // JsonLite returns arrays as List<object> and objects as Dictionary<string, object>.
        var win = (List<object>)JsonLite.ParseDict(json)!["windows"];
        Assert.Equal("Win 11", ((Dictionary<string, object>)win[0])["name"]);
    }

    [Fact]
    public void VideoDl_QualityStringsAndTempFiles()
    {
        // "720|h264" is height|codec and builds a fallback chain. "f:...#label" passes the format
        // string through as is, with a display label after '#'.
        var args = VideoDl.FormatArgs("720|h264");
        Assert.Contains("bv*[height<=720]+ba[audio_channels<=?2][format_id!*=drc]/bv*[height<=720]+ba/b[height<=720]/bv*+ba/b", args);
        Assert.Equal(new[] { "-S", "vcodec:h264,res,acodec:m4a" }, args[^2..]);
        Assert.Equal("≤720p H.264", VideoDl.QualityLabel("720|h264"));
        Assert.Equal("1080p VP9", VideoDl.QualityLabel("f:248+251/248+ba/b#1080p VP9"));
        Assert.Equal(new[] { "-f", "248+251/248+ba/b", "--merge-output-format", "mp4" }, VideoDl.FormatArgs("f:248+251/248+ba/b#1080p VP9"));

        // "Clip 2.mp4.part" belongs to another item, and the finished file is not a temp file. The
        // brackets must be matched literally.
        foreach (var n in new[] { "Clip [x1].mp4", "Clip [x1].mp4.part", "Clip [x1].f137.mp4", "Clip [x1].mp4.ytdl", "Clip 2.mp4.part" })
            File.WriteAllText(Path.Combine(_dir, n), "");
        var it = new DlItem { Folder = _dir, FileName = "Clip [x1].mp4" };
        Assert.Equal(new[] { "Clip [x1].f137.mp4", "Clip [x1].mp4.part", "Clip [x1].mp4.ytdl" },
            VideoDl.TempFiles(it).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void BrowserExtMin_DropsCommentsAndSpaces_KeepsStringsAndRegex()
    {
        const string js = "// đầu\nconst u = 'https://a/b'; /* c */ let r = /a\\/b/g;\n\n\nx = a + +b; return y / 2\n";
        // "a + +b" keeps one space so it cannot become "a++b". "y / 2" stays as written, and the
        // string and the regex keep their slashes.
        Assert.Equal("const u='https://a/b';let r=/a\\/b/g;\nx=a+ +b;return y / 2\n", BrowserExt.Min(js));
    }

    [Fact]
    public void NativeHost_RecognisesTheBrowsersArguments()
    {
        // A native messaging host is started with either the caller's extension origin or a
        // --parent-window argument.
        Assert.True(NativeHost.IsHost(["chrome-extension://abc/"]));
        Assert.True(NativeHost.IsHost(["--parent-window=1234"]));
        Assert.False(NativeHost.IsHost(["/tray"]));
    }

    [Fact]
    public void NativeHost_AnswersAFramedPing_AndIgnoresABadLength()
    {
        byte[] msg = Encoding.UTF8.GetBytes("{\"cmd\":\"ping\"}");
        // A frame is a 4-byte length in machine byte order followed by UTF-8 JSON.
        var input = new MemoryStream(BitConverter.GetBytes(msg.Length).Concat(msg).ToArray());
        var output = new MemoryStream();
        NativeHost.Run(input, output);
        byte[] o = output.ToArray();
        // The reply uses the same framing.
        Assert.Equal(o.Length - 4, BitConverter.ToInt32(o, 0));
        Assert.Equal("{\"ok\":true}", Encoding.UTF8.GetString(o, 4, o.Length - 4));

        var bad = new MemoryStream();
        // A ping padded past 4 MB, so only the length check keeps it unanswered.
        byte[] big = msg.Concat(Enumerable.Repeat((byte)' ', 4 * 1024 * 1024)).ToArray();
        NativeHost.Run(new MemoryStream(BitConverter.GetBytes(big.Length).Concat(big).ToArray()), bad);
        Assert.Equal(0, bad.Length);
    }
}
