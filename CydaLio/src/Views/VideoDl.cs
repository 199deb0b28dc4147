using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using CydaLio.Core;

namespace CydaLio.Views;

/// <summary>
/// Bổ trợ tải video (yt-dlp + ffmpeg).
/// Chạy & cài ở thư mục do <see cref="SetupDirs"/> quyết định.
/// Việc tải/ghép do CydaLio điều phối (hiển thị, dừng); yt-dlp là động cơ tải.
/// </summary>
internal static class VideoDl
{
    /// <summary>
    /// The host must be one of the listed sites or a subdomain of one, and it must be followed by a
    /// slash or the end of the string.
    /// </summary>
    private static readonly Regex SiteRe = new(
        @"^https?://([a-z0-9-]+\.)*(youtube\.com|youtu\.be|facebook\.com|fb\.watch|tiktok\.com)(/|$)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Nguồn tải + file mã hash để kiểm chứng.
    private const string YtBase = "https://github.com/yt-dlp/yt-dlp/releases/latest/download/";
    private const string YtFile = "yt-dlp.exe";
    private const string YtSums = "SHA2-256SUMS";

    private const string FfBase = "https://github.com/yt-dlp/FFmpeg-Builds/releases/latest/download/";
    private const string FfFile = "ffmpeg-master-latest-win64-gpl-shared.zip";
    private const string FfSums = "checksums.sha256";

    private const string DenoBase = "https://github.com/denoland/deno/releases/latest/download/";
    private const string DenoFile = "deno-x86_64-pc-windows-msvc.zip";

    public static string Dir => SetupDirs.VideoTools;
    public static string YtDlp => Path.Combine(Dir, YtFile);
    public static string Ffmpeg => Path.Combine(Dir, "ffmpeg.exe");
    public static string Deno => Path.Combine(Dir, "deno.exe");

    /// <summary>Đã cài đủ yt-dlp & ffmpeg (chưa tính Deno).</summary>
    public static bool Installed => File.Exists(YtDlp) && File.Exists(Ffmpeg);

    /// <summary>Đã cài nhưng thiếu deno.exe — cần tải bổ sung.</summary>
    public static bool NeedsDeno => Installed && !File.Exists(Deno);

    public static bool IsVideoUrl(string url) => !string.IsNullOrEmpty(url) && SiteRe.IsMatch(url);

    private static readonly HttpClient Http = MakeHttp();

    private static HttpClient MakeHttp()
    {
        // No timeout here, because a large archive download may take a long time. Calls that need
        // a limit bring their own token or process timeout.
        var c = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("CydaLio");
        return c;
    }

    private static void Hide() => SetupDirs.HideKnown();

    // ===== Cài: tải bản mới nhất từ GitHub, đối chiếu mã hash rồi mới dùng =====

    public static void Install(Action<string> status)
    {
        Directory.CreateDirectory(Dir);
        Hide();

        // 1) yt-dlp — file tải trực tiếp (exe), chỉ đối chiếu mã hash.
        string ytPart = Path.Combine(Dir, "yt-dlp.exe.part");
        Download(YtBase + YtFile, ytPart, p => status("Đang tải yt-dlp " + p + "%"));
        status("Đang kiểm tra yt-dlp...");
        Verify(ytPart, YtBase + YtSums, YtFile);
        // The file only replaces yt-dlp.exe after its hash has matched. On a mismatch, VerifyHash
        // has already deleted the .part file.
        File.Move(ytPart, YtDlp, true);

        // 2) ffmpeg — tải gói nén rồi chỉ giải bin\ (ffmpeg, ffprobe + DLL).
        string ffZip = Path.Combine(Dir, "ffmpeg.zip.part");
        Download(FfBase + FfFile, ffZip, p => status("Đang tải FFmpeg " + p + "%"));
        status("Đang kiểm tra FFmpeg...");
        Verify(ffZip, FfBase + FfSums, FfFile);
        status("Đang giải nén FFmpeg...");
        using (var z = ZipFile.OpenRead(ffZip))
        {
            foreach (var entry in z.Entries)
            {
                string full = entry.FullName.Replace('\\', '/');
                // Entries with an empty Name are directories. Only files under a bin/ folder are
                // taken, with backslashes normalised first so both separator styles match.
                if (string.IsNullOrEmpty(entry.Name) || !full.Contains("/bin/")) continue;
                // Files are extracted flat into Dir by name, so ffmpeg.exe, ffprobe.exe and their
                // DLLs sit beside yt-dlp.exe, and --ffmpeg-location Dir finds them.
                entry.ExtractToFile(Path.Combine(Dir, entry.Name), true);
            }
        }
        try { File.Delete(ffZip); } catch { }

        if (!Installed) throw new Exception("Giải nén xong nhưng không thấy ffmpeg.exe.");

        InstallDeno(status);

        // Vừa cài xong thì bản đang có cũng là bản mới nhất (vừa lấy từ GitHub).
        string v = LocalVersion();
        // An empty version means yt-dlp could not be run, so no version is saved. The check time
        // is still recorded.
        if (v != "") { Set(SetLocal, v); Set(SetLatest, v); }
        Set(SetChecked, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
    }

    // ===== Cập nhật yt-dlp trong chính Bổ trợ tải video =====

    public static event Action StateChanged;

    private const string YtLatestPage = "https://github.com/yt-dlp/yt-dlp/releases/latest";
    private const string SetLocal = "VideoYtLocal";
    private const string SetLatest = "VideoYtLatest";
    private const string SetChecked = "VideoYtChecked";

    private static string Get(string name) => AppSettings.GetString(name) ?? "";
    private static void Set(string name, string value) => AppSettings.SetString(name, value);

    public static string LocalVersionSaved => Get(SetLocal);
    public static string LatestVersionSaved => Get(SetLatest);

    /// <summary>Đã cài, và bản mới nhất đã lưu mới hơn bản đang có. Chỉ so với bản đã lưu — có thể là tin cũ tới 7 ngày.</summary>
    public static bool YtNewer => Installed && IsNewer(Get(SetLatest), Get(SetLocal));

    public static bool UpdateAvailable => NeedsDeno || YtNewer;

    /// <summary>Khoảng cách giữa hai lần tự kiểm tra, để không hỏi máy chủ liên tục.</summary>
    private static readonly TimeSpan CheckGap = TimeSpan.FromDays(7);

    public static bool CheckDue
    {
        get
        {
            if (!Installed) return false;
            // A missing or unreadable check time counts as due, so the first check happens at
            // once.
            return !DateTime.TryParse(Get(SetChecked), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t)
                || DateTime.UtcNow - t >= CheckGap;
        }
    }

    private static bool IsNewer(string latest, string local)
    {
        // An unknown version on either side never counts as an update.
        if (latest == "" || local == "") return false;
        // Dotted numeric tags compare as versions. Anything Version cannot parse falls back to
        // ordinal string order.
        return Version.TryParse(latest, out var a) && Version.TryParse(local, out var b)
            ? a > b : string.CompareOrdinal(latest, local) > 0;
    }

    /// <summary>Có bản cập nhật (yt-dlp mới hơn hoặc thiếu Deno) không.</summary>
    public static bool CheckForUpdate()
    {
        string latest = LatestVersion();
        string local = LocalVersion();
        Set(SetLatest, latest);
        if (local != "") Set(SetLocal, local);
        Set(SetChecked, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
        StateChanged?.Invoke();
        return UpdateAvailable;
    }

    /// <summary>Phiên bản mới nhất trên GitHub mà không qua API: /releases/latest chuyển hướng sang /releases/tag/VERSION.</summary>
    private static string LatestVersion()
    {
        // Http has no timeout of its own, so this token is the only limit on the version check.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var req = new HttpRequestMessage(HttpMethod.Head, YtLatestPage);
        using var res = Http.Send(req, cts.Token);
        // HttpClient follows redirects by default and updates RequestMessage.RequestUri to the
        // final address, so this path is the tag page and not /releases/latest.
        string path = res.RequestMessage?.RequestUri?.AbsolutePath ?? "";
        int i = path.LastIndexOf("/tag/", StringComparison.Ordinal);
        if (i < 0) throw new Exception("Không đọc được phiên bản mới nhất của yt-dlp.");
        // Skips the five characters of "/tag/" and decodes what is left. A final path of
        // ".../releases/tag/VERSION" gives "VERSION". A HEAD request is enough because only the
        // address after the redirect is read, never the body.
        return Uri.UnescapeDataString(path[(i + 5)..]).Trim();
    }

    private static string LocalVersion()
    {
        try
        {
            var psi = new ProcessStartInfo(YtDlp, "--version")
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
            };
            using var p = Process.Start(psi)!;
            string output = p.StandardOutput.ReadToEnd().Trim();
            // Chạy thì vài giây là xong. Nếu bị chặn/treo thì không chờ mãi.
            if (!p.WaitForExit(30_000)) { try { p.Kill(true); } catch { } return ""; }
            return output;
        }
        catch { return ""; }
    }

    private static readonly List<Process> running = new();
    private static readonly object updateLock = new();
    private static DateTime lastErrorCheck = DateTime.MinValue;

    /// <summary>Đang có video nào tải không. Cập nhật yt-dlp trong lúc tải là ghi đè chính file đang chạy.</summary>
    public static bool Busy
    {
        get { lock (running) return running.Count > 0; }
    }

    /// <summary>Cài bổ sung Deno nếu thiếu, rồi cập nhật yt-dlp nếu có bản mới hơn.</summary>
    public static void UpdateTools(Action<string> status)
    {
        // Monitor locks are reentrant, so TryUpdateAfterError can call this while it already holds
        // updateLock.
        lock (updateLock)
        {
            // Replacing yt-dlp.exe while a download uses it would overwrite the running file.
            if (Busy) throw new Exception("Đang có video đang tải. Đợi tải xong (hoặc tạm dừng) rồi cập nhật.");

            if (NeedsDeno) InstallDeno(status);
            if (!YtNewer) { StateChanged?.Invoke(); return; }

            string part = Path.Combine(Dir, "yt-dlp.exe.part");
            Download(YtBase + YtFile, part, p => status("Đang tải yt-dlp " + p + "%"));
            status("Đang kiểm tra yt-dlp...");
            Verify(part, YtBase + YtSums, YtFile);
            File.Move(part, YtDlp, true);

            string v = LocalVersion();
            if (v != "") Set(SetLocal, v);
            // If the installed binary reports a higher version than the saved "latest", the saved
            // value is raised so YtNewer does not stay false for the wrong reason.
            if (IsNewer(v, Get(SetLatest))) Set(SetLatest, v); // tự sửa nếu nguồn từng báo thấp hơn bản đang có
        }
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Khi tải lỗi: kiểm tra bản yt-dlp mới, có thì cập nhật để tải lại.
    /// Chỉ hỏi máy chủ nhiều nhất 8 giờ một lần, để yt-dlp hỏng hẳn không biến thành vòng lặp.
    /// </summary>
    private static readonly TimeSpan ErrorCheckGap = TimeSpan.FromHours(8);

    private static bool TryUpdateAfterError(Action<string> status)
    {
        lock (updateLock)
        {
            if (!Installed) return false;

            bool available;
            // Inside the 8-hour window, the saved versions are used without contacting GitHub.
            if (DateTime.UtcNow - lastErrorCheck < ErrorCheckGap) { available = UpdateAvailable; }
            else
            {
                lastErrorCheck = DateTime.UtcNow;
                try { available = CheckForUpdate(); } catch { return false; } // không có mạng thì thôi, không phá loạt tải vì thế
            }

            // Busy counts other downloads only: this item's process has already been removed from
            // running in RunOnce's finally block.
            if (!available || Busy) return false;

            try { UpdateTools(status); return true; } catch { return false; }
        }
    }

    private static void InstallDeno(Action<string> status)
    {
        Directory.CreateDirectory(Dir);
        string zip = Path.Combine(Dir, "deno.zip.part");
        Download(DenoBase + DenoFile, zip, p => status("Đang tải Deno " + p + "%"));
        status("Đang kiểm tra Deno...");

        string want;
        // If no hash can be found, the downloaded archive is removed before the error is passed
        // on, so an unchecked zip is never left behind.
        try { want = DenoHash(); }
        catch { try { File.Delete(zip); } catch { } throw; }
        VerifyHash(zip, want, "Deno");

        status("Đang giải nén Deno...");
        using (var z = ZipFile.OpenRead(zip))
            foreach (var entry in z.Entries)
                if (string.Equals(entry.Name, "deno.exe", StringComparison.OrdinalIgnoreCase))
                    entry.ExtractToFile(Deno, true);
        try { File.Delete(zip); } catch { }
        if (!File.Exists(Deno)) throw new Exception("Giải nén xong nhưng không thấy deno.exe.");
    }

    /// <summary>
    /// Mã hash SHA-256 của file Deno: ưu tiên file .sha256sum đi kèm bản phát hành,
    /// không có thì lấy trường digest trong API GitHub. Cả hai đều hỏng thì ghi log và báo lỗi.
    /// </summary>
    private static string DenoHash()
    {
        string got, api;
        try
        {
            byte[] raw = Http.GetByteArrayAsync(DenoBase + DenoFile + ".sha256sum").GetAwaiter().GetResult();
            // Có BOM FF FE là Unicode (UTF-16); không thì UTF-8.
            string body = raw.Length >= 2 && raw[0] == 0xFF && raw[1] == 0xFE
                ? Encoding.Unicode.GetString(raw)
                : Encoding.UTF8.GetString(raw);
            // Stray NUL characters are dropped before the search, so a file decoded the wrong way
            // can still yield its 64 hex digits.
            body = body.Replace("\0", "");
            var m = Regex.Match(body, @"[0-9A-Fa-f]{64}");
            if (m.Success) return m.Value;
            got = "file mã hash nhận được: \"" + Short(body) + "\"";
        }
        catch (Exception e1) { got = "file mã hash: " + e1.Message; }

        try
        {
            using var doc = JsonDocument.Parse(Http.GetStringAsync(
                "https://api.github.com/repos/denoland/deno/releases/latest").GetAwaiter().GetResult());
            foreach (var a in doc.RootElement.GetProperty("assets").EnumerateArray())
            {
                if (a.GetProperty("name").GetString() != DenoFile) continue;
                string d = a.TryGetProperty("digest", out var dg) ? dg.GetString() ?? "" : "";
                // A valid digest is "sha256:" (7 characters) plus 64 hex digits, so 71 characters
                // in all. d[7..] keeps only the hex part.
                if (d.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase) && d.Length == 71)
                    return d[7..];
            }
            api = "GitHub không ghi mã hash cho file Deno";
        }
        catch (Exception e2) { api = "GitHub: " + e2.Message; }

        var ex = new Exception("Không tìm thấy mã hash của Deno để đối chiếu ("
            + got + "; " + api + ").");
        CrashLog.Write(ex, "Cài Deno cho Bổ trợ tải video");
        throw ex;
    }

    /// <summary>Đưa phần trả lời về một dòng ngắn để ghi vào lời báo lỗi.</summary>
    private static string Short(string s)
    {
        s = Regex.Replace(s ?? "", @"\s+", " ").Trim();
        return s.Length <= 120 ? s : s[..120] + "…";
    }

    private static void VerifyHash(string file, string want, string name)
    {
        string got;
        // ToHexString gives upper-case hex, while checksum files usually use lower case, hence the
        // comparison that ignores case.
        using (var fs = File.OpenRead(file)) got = Convert.ToHexString(SHA256.HashData(fs));
        if (!string.Equals(got, want, StringComparison.OrdinalIgnoreCase))
        {
            try { File.Delete(file); } catch { }
            throw new Exception("Mã hash của " + name + " không khớp, đã hủy file vừa tải.");
        }
    }

    private static void Download(string url, string dest, Action<int> percent)
    {
        using var res = Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
        res.EnsureSuccessStatusCode();
        long total = res.Content.Headers.ContentLength ?? -1;
        long got = 0;
        int last = -1;
        using var src = res.Content.ReadAsStream();
        // FileMode.Create truncates any leftover .part file from an earlier attempt, so the data
        // is never appended to stale bytes.
        using var dst = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16);
        var buf = new byte[1 << 16];
        int n;
        while ((n = src.Read(buf, 0, buf.Length)) > 0)
        {
            dst.Write(buf, 0, n);
            got += n;
            // Percent is only reported when it changes. For example, 5,000,000 of 20,000,000 bytes
            // gives 25. With no Content-Length it stays at 0 for the whole download.
            int p = total > 0 ? (int)(got * 100 / total) : 0;
            if (p != last) { last = p; percent(p); }
        }
    }

    /// <summary>Đối chiếu mã hash với file mã hash trên GitHub (luôn bản mới nhất).</summary>
    private static void Verify(string file, string sumsUrl, string name)
    {
        string sums = Http.GetStringAsync(sumsUrl).GetAwaiter().GetResult();
        string want = "";
        foreach (var line in sums.Split('\n'))
        {
            var parts = line.Trim().Split(new[] { ' ', '\t', '*' }, StringSplitOptions.RemoveEmptyEntries);
            // '*' is a separator as well, so both "HASH  name" and "HASH *name" split into exactly
            // two parts. The name must match exactly.
            if (parts.Length == 2 && parts[1] == name) { want = parts[0]; break; }
        }
        if (want == "") throw new Exception("Không tìm thấy mã hash của " + name + " để đối chiếu.");

        VerifyHash(file, want, name);
    }

    /// <summary>
    /// Cookies (định dạng Netscape) cho link cần đăng nhập, theo từng URL. Mỗi tiến trình ghi ra
    /// file tạm riêng và chỉ xóa đúng file ấy khi xong, để nhiều lượt tải cùng lúc không xóa mất
    /// cookies của nhau.
    /// </summary>
    private static readonly Dictionary<string, string> cookieJar = new(StringComparer.Ordinal);

    public static void SetCookies(string url, string netscape)
    {
        if (string.IsNullOrEmpty(netscape)) return;
        // An empty value leaves any earlier cookies for this URL as they are. A new value replaces
        // them.
        lock (cookieJar) cookieJar[url] = netscape;
    }

    /// <summary>File cookies tạm cho URL; null nếu không có. Người gọi xóa đúng file vừa nhận.</summary>
    private static string CookieFile(string url)
    {
        string netscape;
        lock (cookieJar)
        {
            // URLs without saved cookies get null, and the caller passes no --cookies option.
            if (!cookieJar.TryGetValue(url, out netscape)) return null;
        }
        try
        {
            string file = Path.Combine(Path.GetTempPath(),
                "CydaLio_ck_" + Guid.NewGuid().ToString("N") + ".txt");
            // Written without a BOM so the cookie file starts directly with the Netscape header
            // text.
            File.WriteAllText(file, netscape, new UTF8Encoding(false));
            return file;
        }
        catch { return null; }
    }

    private static void DeleteFile(string f)
    {
        if (f is null) return;
        try { File.Delete(f); } catch { }
    }

    // ===== Tải một video (gọi trên luồng riêng) =====

    public static void Run(DlItem it)
    {
        RunOnce(it);

        // Lỗi: thử cập nhật yt-dlp (nếu có bản mới) rồi tải lại một lần.
        if (it.State != 4 || it.Stop) return;

        string err = it.Error;
        // Update progress is shown in the item's Note. Without an update, no retry happens and the
        // note is cleared.
        if (!TryUpdateAfterError(s => it.Note = s)) { it.Note = ""; return; }

        it.State = 1;
        RunOnce(it);
        // The retry clears Error at the start. If it fails without a new ERROR line, the first
        // message is restored.
        if (it.State == 4 && it.Error == "") it.Error = err; // lỗi mà không có lời báo mới thì giữ lời báo cũ
    }

    private static void RunOnce(DlItem it)
    {
        Process proc = null;
        string cookies = null;
        it.Error = "";

        try
        {
            if (!Installed) throw new Exception("Chưa cài Bổ trợ tải video.");
            Directory.CreateDirectory(it.Folder);
            Hide();
            it.Note = "Đang lấy thông tin video...";

            // Tiến độ in từng dòng trên stdout theo --progress-template (tiền tố TIDL|),
            // thông tin file theo --print (TITITLE|, TINAME|, TIFILE|).
            var psi = new ProcessStartInfo(YtDlp)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            // Tên file: tiêu đề (tối đa 120 byte) + [ID], để video trùng tiêu đề không ghi đè nhau.
            // --windows-filenames: thay các ký tự Windows không cho phép.
            // --no-simulate: cần khi có --print, nếu không yt-dlp chỉ in mà không tải.
            foreach (var a in new[] { "--no-playlist", "--newline", "--progress",
                                      "--no-simulate",
                                      "--color", "never", "--encoding", "utf-8",
                                      "--windows-filenames", "--no-mtime", "--ffmpeg-location", Dir,
                                      "-P", it.Folder,
                                      "-o", "%(title).120B [%(id)s].%(ext)s",
                                      "--progress-template",
                                      "download:TIDL|%(progress.downloaded_bytes)s|%(progress.total_bytes)s|%(progress.total_bytes_estimate)s|%(progress.speed)s",
                                      "--print", "before_dl:TITITLE|%(title)s",
                                      "--print", "before_dl:TINAME|%(filename)s",
                                      "--print", "after_move:TIFILE|%(filepath)s",
                                      it.Urls[0] })
                psi.ArgumentList.Add(a);

            var extra = new List<string>(FormatArgs(it.Quality));
            if (SpeedLimit.Kbps > 0) { extra.Add("--limit-rate"); extra.Add(SpeedLimit.Kbps + "K"); }
            if (File.Exists(Deno)) { extra.Add("--js-runtimes"); extra.Add("deno:" + Deno); }
            // Cookies riêng của URL này (file tạm, xóa khi xong).
            cookies = CookieFile(it.Urls[0]);
            if (cookies is not null) { extra.Add("--cookies"); extra.Add(cookies); extra.Add("--impersonate"); extra.Add("chrome"); }
            // Extra options go in just before the last argument, so the URL added at the end of
            // the fixed list always stays last on the command line.
            foreach (var x in extra) psi.ArgumentList.Insert(psi.ArgumentList.Count - 1, x);

            string final = "", err = "";
            int part = 1;
            long lastDone = 0;

            proc = Process.Start(psi);
            // From here on, Busy is true and KillAll can reach this process. The finally block
            // removes it again.
            lock (running) running.Add(proc);

            proc.ErrorDataReceived += (_, e) =>
            { if (e.Data != null && e.Data.StartsWith("ERROR", StringComparison.Ordinal)) err = e.Data; };
            proc.BeginErrorReadLine();

            // Dừng: luồng riêng theo dõi it.Stop và kill cả cây tiến trình (yt-dlp lẫn ffmpeg).
            var watcher = new Thread(() =>
            {
                // Polls every 200 ms. Kill(true) ends the whole tree, so an ffmpeg child started
                // by yt-dlp stops too. Any exception, such as the process having already exited,
                // simply ends the watcher.
                try { while (!proc.HasExited) { if (it.Stop) { proc.Kill(true); break; } Thread.Sleep(200); } }
                catch { }
            }) { IsBackground = true };
            watcher.Start();

            string line;
            while ((line = proc.StandardOutput.ReadLine()) != null)
            {
                if (line.StartsWith("TIDL|", StringComparison.Ordinal))
                {
                    var f = line.Split('|');
                    if (f.Length >= 5)
                    {
                        long done  = (long)Num(f[1]);
                        long total = (long)Num(f[2]);
                        // Some sites give no exact total_bytes. The estimate is then used, and if
                        // both are missing Size becomes -1.
                        if (total <= 0) total = (long)Num(f[3]);
                        // downloaded_bytes lùi lại = yt-dlp chuyển sang phần kế (hình → tiếng).
                        if (done < lastDone) part++;
                        lastDone = done;
                        it.Size = total > 0 ? total : -1;
                        it.TorrentDone = done;
                        it.Speed = Num(f[4]);
                        // Once all bytes of the last part have arrived, only ffmpeg's merge
                        // remains, so the note changes to say so.
                        it.Note = total > 0 && done >= total ? "Đang ghép hình và tiếng..."
                                                             : "Phần " + part;
                    }
                }
                else if (line.StartsWith("TITITLE|", StringComparison.Ordinal))
                {
                    string t = line.Substring(8).Trim();
                    // The title is only a placeholder name until TINAME arrives, so characters
                    // that are invalid in file names are replaced.
                    foreach (char c in Path.GetInvalidFileNameChars()) t = t.Replace(c, '_');
                    if (t != "") it.FileName = t;
                    it.Note = "";
                }
                else if (line.StartsWith("TINAME|", StringComparison.Ordinal))
                {
                    // GetFileName drops the -P folder from the printed path.
                    string n = Path.GetFileName(line.Substring(7).Trim());
                    if (n != "") it.FileName = n;
                }
                else if (line.StartsWith("TIFILE|", StringComparison.Ordinal))
                    final = line.Substring(7).Trim();
            }
            // Same reason as in Probe: the final error line from the asynchronous stderr reader
            // has arrived only after this wait.
            proc.WaitForExit();

            // A stop is checked before the exit code, because a killed process ends with an error
            // code that must not be shown as a failure.
            if (it.Stop) { it.State = 2; return; }
            // A zero exit code is not enough on its own. The after_move print must have named a
            // file, and that file must exist.
            if (proc.ExitCode != 0 || final == "" || !File.Exists(final))
            {
                string msg = err != ""
                    ? Regex.Replace(err, @"^ERROR:\s*", "")
                    : "yt-dlp báo lỗi (mã " + proc.ExitCode + ").";
                throw new Exception(msg);
            }

            // The path yt-dlp reports after the move is taken as the final name and folder.
            it.Folder = Path.GetDirectoryName(final);
            it.FileName = Path.GetFileName(final);
            it.Size = new FileInfo(final).Length;
            it.TorrentDone = it.Size;
            it.Note = "";
            it.State = 3;
        }
        catch (Exception ex)
        {
            if (it.Stop) it.State = 2;
            else { it.Error = ex.Message; it.State = 4; }
        }
        finally
        {
            it.Speed = 0;
            // Removed under the same lock that Busy and KillAll take.
            if (proc != null) { lock (running) running.Remove(proc); try { proc.Dispose(); } catch { } }
            DeleteFile(cookies);
        }
    }

    // ===== Chất lượng =====

    /// <summary>Tham số yt-dlp cho một chuỗi chất lượng.</summary>
    /// <param name="q">
    /// "240".."2160" (trần chiều cao) | "best" | "mp3" | "f:" + chuỗi -f chọn sẵn (sau dấu # là nhãn).
    /// Thêm hậu tố "|h264" để ưu tiên mã H.264, phát được trên mọi máy.
    /// </param>
    public static string[] FormatArgs(string q)
    {
        q = q ?? "";
        bool h264 = q.EndsWith("|h264", StringComparison.Ordinal);
        // "|h264" is 5 characters. The suffix is removed before the rest of the string is read.
        if (h264) q = q[..^5];

        if (q == "mp3")
            return new[] { "-f", "ba[audio_channels<=?2][format_id!*=drc]/ba/b", "-x", "--audio-format", "mp3", "--audio-quality", "0" };

        string f;
        if (q.StartsWith("f:", StringComparison.Ordinal))
        { f = q[2..]; int hash = f.IndexOf('#'); if (hash >= 0) f = f[..hash]; } // chuỗi -f chọn sẵn từ Probe
        else if (int.TryParse(q, out int height))
        {
            string cap = "[height<=" + height + "]";
            // Example for "720":
            // "bv*[height<=720]+ba[...]/bv*[height<=720]+ba/b[height<=720]/bv*+ba/b". The last
            // choice drops the cap, so a video with no stream under the limit still downloads.
            f = "bv*" + cap + "+ba[audio_channels<=?2][format_id!*=drc]/bv*" + cap
              + "+ba/b" + cap + "/bv*+ba/b";
        }
        else f = "bv*+ba[audio_channels<=?2][format_id!*=drc]/bv*+ba/b";

        var list = new List<string> { "-f", f, "--merge-output-format", "mp4" };
        // Sorting by codec makes H.264 video and m4a audio win among the streams the -f string
        // allows.
        if (h264) { list.Add("-S"); list.Add("vcodec:h264,res,acodec:m4a"); }
        return list.ToArray();
    }

    /// <summary>Nhãn hiển thị của một chuỗi chất lượng dùng trong <see cref="FormatArgs"/>.</summary>
    public static string QualityLabel(string q)
    {
        q = q ?? "";
        bool h264 = q.EndsWith("|h264", StringComparison.Ordinal);
        if (h264) q = q[..^5];
        string name;
        if (q.StartsWith("f:", StringComparison.Ordinal))
        { int hash = q.IndexOf('#'); name = hash >= 0 ? q[(hash + 1)..] : "tự chọn"; }
        else if (q == "mp3") name = "MP3";
        else name = int.TryParse(q, out int height) ? "≤" + height + "p" : "tốt nhất";
        return h264 ? name + " H.264" : name;
    }

    /// <summary>Một bản chọn được của video.</summary>
    public class VideoFmt
    {
        public int Height;
        /// <summary>Chuỗi chất lượng (xem <see cref="FormatArgs"/>).</summary>
        public string Quality = "";
        /// <summary>Nhãn hiển thị, kèm dung lượng ước tính.</summary>
        public string Label = "";
    }

    /// <summary>
    /// Đọc danh sách bản (yt-dlp -J) để người dùng chọn trước khi tải.
    /// Dùng cùng cookies của URL như khi tải.
    /// </summary>
    public static List<VideoFmt> Probe(string url, out string title, out string err)
    {
        title = ""; err = null;
        string cookies = CookieFile(url);
        try
        {
            var psi = new ProcessStartInfo(YtDlp)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            };
            foreach (var a in new[] { "-J", "--no-playlist", "--no-warnings", "--encoding", "utf-8" })
                psi.ArgumentList.Add(a);
            if (File.Exists(Deno)) { psi.ArgumentList.Add("--js-runtimes"); psi.ArgumentList.Add("deno:" + Deno); }
            if (cookies is not null)
                foreach (var a in new[] { "--cookies", cookies, "--impersonate", "chrome" })
                    psi.ArgumentList.Add(a);
            psi.ArgumentList.Add(url);

            // Đọc JSON (StandardOutput) và lỗi (StandardError) đồng thời, không tuần tự:
            // output có thể rất lớn, mà pipe chỉ giữ vài KB — đọc tuần tự dễ khiến
            // yt-dlp kẹt khi ghi vào pipe đã đầy mà không ai lấy.
            string stderrTxt = "";
            using var p = Process.Start(psi)!;
            p.ErrorDataReceived += (_, e) =>
            { if (e.Data != null && e.Data.StartsWith("ERROR", StringComparison.Ordinal)) stderrTxt = e.Data; };
            p.BeginErrorReadLine();
            var stdoutTask = p.StandardOutput.ReadToEndAsync();
            // stdout is being read by stdoutTask at the same time, so this timeout really measures
            // how long yt-dlp runs.
            if (!p.WaitForExit(90_000))
            {
                try { p.Kill(true); } catch { }
                err = "Đọc thông tin video quá lâu."; return null;
            }
            string json = stdoutTask.Result;
            // The parameterless WaitForExit also waits for the asynchronous stderr handler to
            // drain, so stderrTxt holds the last ERROR line before it is read.
            p.WaitForExit();
            if (p.ExitCode != 0 || json.Trim() == "")
            { err = stderrTxt != "" ? Regex.Replace(stderrTxt, @"^ERROR:\s*", "") : "yt-dlp báo lỗi (mã " + p.ExitCode + ")."; return null; }

            using var doc = JsonDocument.Parse(json);
            return ParseFormats(doc.RootElement, out title);
        }
        catch (Exception ex) { err = ex.Message; return null; }
        finally { DeleteFile(cookies); }
    }

    private static string JStr(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    private static double JNum(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;

    /// <summary>Tên mã video gọn từ chuỗi vcodec của yt-dlp.</summary>
    private static string Codec(string vc)
    {
        vc = vc.ToLowerInvariant();
        if (vc.StartsWith("avc") || vc.StartsWith("h264")) return "H.264";
        if (vc.StartsWith("vp9") || vc.StartsWith("vp09")) return "VP9";
        if (vc.StartsWith("av01") || vc.StartsWith("av1")) return "AV1";
        if (vc.StartsWith("hev") || vc.StartsWith("hvc") || vc.StartsWith("h265")) return "H.265";
        int dot = vc.IndexOf('.');
        return (dot > 0 ? vc[..dot] : vc).ToUpperInvariant();
    }

    /// <summary>Thứ tự ưu tiên mã trong cùng chiều cao: H.264 → VP9 → AV1 → mã khác.</summary>
    internal static int CodecRank(string lb) => lb.Contains("H.264") ? 0 : lb.Contains("VP9") ? 1 : lb.Contains("AV1") ? 2 : 3;

    /// <summary>
    /// Gom các bản máy chủ trả về thành một dòng cho mỗi cặp chiều cao + mã video,
    /// mỗi dòng mang chuỗi -f chọn đúng bản video đó và bản tiếng đi kèm, cùng dung lượng ước tính.
    /// </summary>
    private static List<VideoFmt> ParseFormats(JsonElement root, out string title)
    {
        title = JStr(root, "title");
        double dur = JNum(root, "duration");
        var all = new List<JsonElement>();
        if (root.TryGetProperty("formats", out var fa) && fa.ValueKind == JsonValueKind.Array)
            foreach (var f in fa.EnumerateArray()) all.Add(f);

        // Dung lượng: filesize, rồi filesize_approx, rồi tbr × thời lượng.
        double Est(JsonElement f)
        {
            double s = JNum(f, "filesize");
            if (s <= 0) s = JNum(f, "filesize_approx");
            // tbr is in kbit/s, so ×1000/8 gives bytes per second. For example, 1000 kbit/s over
            // 60 s gives 7,500,000 bytes.
            if (s <= 0 && dur > 0) s = JNum(f, "tbr") * 1000.0 / 8.0 * dur;
            return Math.Max(0, s);
        }

        Func<string, bool> none = c => c == "" || c == "none";

        // Tiếng tốt nhất để ghép: ưu tiên bản tối đa 2 kênh và bản không phải -drc (nếu có).
        // prefAudio: tốt nhất nói chung; audio: tốt nhất dạng m4a (ghép với H.264).
        Func<JsonElement, bool> isAudio = f => none(JStr(f, "vcodec")) && !none(JStr(f, "acodec"));
        // The 2-channel and non-drc filters apply only when at least one audio stream passes them.
        // Otherwise every audio stream stays a candidate.
        bool hasStd = all.Any(f => isAudio(f) && JNum(f, "audio_channels") is > 0 and <= 2);
        bool hasNormalAudio = all.Any(f => isAudio(f) && !JStr(f, "format_id").Contains("drc"));
        JsonElement? prefAudio = null, audio = null;
        foreach (var f in all)
            if (isAudio(f) && (!hasStd || JNum(f, "audio_channels") <= 2)
                && (!hasNormalAudio || !JStr(f, "format_id").Contains("drc")))
            {
                if (prefAudio == null || JNum(f, "abr") > JNum(prefAudio.Value, "abr")) prefAudio = f;
                if (JStr(f, "ext") == "m4a" && (audio == null || JNum(f, "abr") > JNum(audio.Value, "abr")))
                    audio = f;
            }

        // Gom video: mỗi cặp (chiều cao + mã) giữ một bản.
        // Trong cặp ưu tiên SDR, rồi fps cao, rồi bitrate.
        var best = new Dictionary<string, JsonElement>();
        Func<JsonElement, double> vrank = f =>
        {
            string dyn = JStr(f, "dynamic_range");
            // Weights keep the criteria in strict order. Any SDR bonus (1e9) outranks fps (60 fps
            // adds 6,000,000), and fps outranks tbr, which is only added in its own units. Two
            // 1080p VP9 streams at 30 and 60 fps: the 60 fps one wins whatever its bitrate.
            double dy = (dyn == "" || dyn == "SDR") ? 1e9 : 0;
            return dy + JNum(f, "fps") * 1e5 + JNum(f, "tbr");
        };
        foreach (var f in all)
        {
            string vc = JStr(f, "vcodec");
            int height = (int)JNum(f, "height");
            if (none(vc) || height <= 0) continue;
            if (JStr(f, "ext") == "mhtml") continue;
            // Key such as "1080|VP9". The height is parsed back from the text before the bar
            // further down.
            string key = height + "|" + Codec(vc);
            if (!best.TryGetValue(key, out var cur) || vrank(f) > vrank(cur)) best[key] = f;
        }

        // The tallest height among all kept video streams, or 0 when there are none.
        int topH = best.Keys.Select(x => int.Parse(x.Split('|')[0])).DefaultIfEmpty(0).Max();
        // Mỗi chiều cao chỉ giữ H.264 và một mã khác (VP9, rồi AV1, rồi mã đầu tiên còn lại);
        // dưới 360p thì bỏ hết nếu video có bản từ 360p trở lên.
        foreach (var lb in best.Keys.ToList())
        {
            var parts = lb.Split('|');
            int h = int.Parse(parts[0]);
            // Picks the one non-H.264 codec kept for this height: VP9 first, then AV1, then the
            // first other codec found. It is null when only H.264 exists.
            string other = best.ContainsKey(h + "|VP9") ? "VP9"
                         : best.ContainsKey(h + "|AV1") ? "AV1"
                         : best.Keys.Where(x => x.StartsWith(h + "|", StringComparison.Ordinal) && x != h + "|H.264")
                               .Select(x => x.Split('|')[1]).FirstOrDefault();
            // A row is dropped if it is neither H.264 nor the chosen other codec. Rows under 360p
            // are also dropped when the video reaches 360p or more, but a video that is only low
            // resolution keeps them.
            if ((parts[1] != "H.264" && parts[1] != other) || (h < 360 && topH >= 360))
                best.Remove(lb);
        }

        var list = new List<VideoFmt>();
        foreach (var kv in best)
        {
            var f = kv.Value;
            var p = kv.Key.Split('|');
            int h = int.Parse(p[0]); string vc = p[1];
            string vid = JStr(f, "format_id");
            // Any frame rate above 30 is labelled "60".
            bool hfr = JNum(f, "fps") > 30;
            bool hdr = JStr(f, "dynamic_range") is { Length: > 0 } dr && dr != "SDR";

            double sz = Est(f);
            string need = vid; // -f cho dòng này: đúng bản video đó, ghép với tiếng đã chọn
            if (none(JStr(f, "acodec")))
            {
                // H.264 rows are paired with the best m4a audio when there is one; other codecs
                // use prefAudio.
                var aud = vc == "H.264" && audio != null ? audio : prefAudio; // H.264 thì ghép m4a
                if (aud != null)
                {
                    sz += Est((JsonElement)aud);
                    // Asks for exactly the chosen video and audio. If that pair is not available,
                    // it falls back to this video with the best audio, then to the best single
                    // file.
                    need = vid + "+" + JStr((JsonElement)aud, "format_id") + "/" + vid + "+ba/b";
                }
                else need = vid + "+ba/b";
            }
            string lbl = h + "p" + (hfr ? "60" : "") + " · " + vc + (hdr ? " · HDR" : "");
            list.Add(new VideoFmt
            {
                Height = h,
                Label = lbl + (sz > 0 ? " · ~" + DlEngine.Fmt((long)sz) : ""),
                // "f:<chuỗi -f>#<nhãn>" — phần sau # là nhãn hiển thị (xem QualityLabel).
                Quality = "f:" + need + "#" + h + "p " + vc,
            });
        }
        // Tallest first. Within the same height the order is H.264, VP9, AV1, then others, by the
        // codec name in the label.
        list.Sort((a, b) => a.Height != b.Height ? b.Height.CompareTo(a.Height) : CodecRank(a.Label).CompareTo(CodecRank(b.Label)));
        double audioSize = prefAudio != null ? Est((JsonElement)prefAudio) : 0;
        // The MP3 row always comes last with height 0, sized by the best audio stream.
        list.Add(new VideoFmt { Height = 0, Label = "Chỉ âm thanh (MP3)" + (audioSize > 0 ? " · ~" + DlEngine.Fmt((long)audioSize) : ""), Quality = "mp3" });
        return list;
    }

    // ===== Tệp tạm =====

    /// <summary>File tạm yt-dlp để lại cho mục tải này (phần đang tải dở, mảnh, bản hình/tiếng chưa ghép).</summary>
    public static List<string> TempFiles(DlItem it)
    {
        var list = new List<string>();
        // Without a file name, every file in the folder would match, so nothing is returned.
        if (it.FileName == "" || !Directory.Exists(it.Folder)) return list;

        // Tên đã có đuôi " [ID].ext" thì bỏ phần mở rộng để lấy gốc chung.
        string stem = it.FileName;
        // An " [ID].ext" ending is only present once yt-dlp has reported the file name. Removing
        // the extension leaves the stem "Title [ID]".
        if (Regex.IsMatch(stem, @" \[[^\]]+\]\.\w+$"))
            stem = Path.GetFileNameWithoutExtension(stem);
        try
        {
            foreach (var path in Directory.GetFiles(it.Folder))
            {
                string name = Path.GetFileName(path);
                if (!name.StartsWith(stem, StringComparison.OrdinalIgnoreCase)) continue;

                string suffix = name[stem.Length..];
                // After the stem there may only be an optional " [ID]" and then a dot. For the
                // stem "Title", "Title 2.mp4" is therefore not matched.
                if (!Regex.IsMatch(suffix, @"^( \[[^\]]+\])?\.")) continue;

                if (suffix.EndsWith(".part", StringComparison.OrdinalIgnoreCase)
                    || suffix.EndsWith(".ytdl", StringComparison.OrdinalIgnoreCase)
                    || suffix.Contains(".part-Frag", StringComparison.OrdinalIgnoreCase)
                    || suffix.Contains(".temp.", StringComparison.OrdinalIgnoreCase)
                    || Regex.IsMatch(suffix, @"\.f\d[\w-]*\.\w+$"))
                    list.Add(path);
            }
        }
        catch { }
        return list;
    }

    // ===== Dừng toàn bộ =====

    public static void KillAll()
    {
        lock (running)
            foreach (var p in running)
            {
                try { p.Kill(true); } catch { }
            }
    }

    // ===== Đọc số =====

    /// <summary>Số dương đọc theo InvariantCulture; không đọc được hoặc ≤ 0 thì là 0.</summary>
    private static double Num(string s)
        => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) && n > 0 ? n : 0;
}
