/*
 * Generates an unpacked browser extension and registers the running executable as its native
 * messaging host, then listens on a named pipe for messages passed on from that host. Install
 * writes the manifest, minified background and content scripts and PNG icons into one folder. It
 * also writes host.json pointing at the running executable and stores that file's path as the
 * default value of a per-user registry key under every root in RegRoots. Installed and
 * RegisteredAt read the same file and keys back, and Uninstall removes only the registry keys.
 * StartPipeServer runs on its own thread, passing each received line to a caller-supplied callback
 * and writing the callback's reply back.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;
using System.Drawing.Imaging;

namespace CydaLio.Views;

/// <summary>Cài / gỡ TiDownload vào Chrome / Edge / Cốc Cốc / Brave / Chromium dưới dạng native messaging host.</summary>
internal static class BrowserExt
{
    /// <summary>
    /// The same string is used in three places, and all must match for the browser to find and
    /// launch the host: the "name" field in host.json, the registry subkey name under every root,
    /// and the HOST constant inside the generated background script, which hard-codes it
    /// separately.
    /// </summary>
    public const string HostName = "com.tellarix.cydalio";
    /// <summary>
    /// Only StartPipeServer uses this name here; any client that wants its line to reach the
    /// callback must open the pipe under exactly this name.
    /// </summary>
    public const string PipeName = "CydaLio_Download";
    public const string ExtId = "kafdadjbcjlaecbnnedjdhkpihghfchm";
    // khóa công khai (SPKI base64) giữ cho mọi lần mở bằng tải giải nén đều ra cùng ID tiện ích như bản cài sẵn
    private const string ExtKey = "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAnFj4RFGfi6twrKF3jD9jjX7C1hTzp/zfIf5iyd++B9VI7Re9aDxw8WT5J3M25p74nQzaQyYbzUxD05HYiJl0u8XJt8h0JGE3rYu2wVgCTljP8RduoZL6PHYClBHpsqV3xom8JKC41rgL1CHPtSzTkkmGVQ2wIeuLjoKOb7bwURLkEWNivWhNL/j4+dTOzu5hk0t9iKYRQ1vSSGRSEvNM+xo8Zj20C0MITHUSU/p3oRLHEmhaajLq9zPqefAwPMXerCa2Cf9M/4yY1/EzM5+yM7ZhTUsONbFpJcxaATdbdap5BYoles32uSDUrcyoeGOhKBUNYIz68g9AKdSHQSvUeQIDAQAB";

    /// <summary>
    /// Resolved again on every access; when the main module cannot be read it becomes an empty
    /// string, and that value is then what Install writes into host.json and what Installed
    /// searches for.
    /// </summary>
    public static string ExePath => Process.GetCurrentProcess().MainModule?.FileName ?? "";
    /// <summary>
    /// Holds both the extension files and host.json, so the registry entries point inside this
    /// folder and the unpacked extension is loaded from the same place.
    /// </summary>
    public static string Folder => Path.Combine(SetupDirs.DefaultRoot, "BrowserExtension");

    /// <summary>Đã cài ở ít nhất một trình duyệt và file host vẫn trỏ đúng file chạy hiện tại?</summary>
    public static bool Installed
    {
        // Returns true only if host.json exists, still names the current executable, and at least
        // one browser root's registry default value equals the host.json path ignoring case; a
        // registry value pointing at any other file also yields false.
        get
        {
            // Any exception from file or registry access, such as a denied read or a locked file,
            // becomes false instead of reaching the caller.
            try
            {
                var json = Path.Combine(Folder, "host.json");
                // When host.json was never written, the registry is not consulted at all.
                if (!File.Exists(json)) return false;
                // host.json stores the path JSON-escaped, so the check doubles each backslash
                // before searching for it. For example, C:\Apps\CydaLio.exe is looked up as
                // C:\\Apps\\CydaLio.exe. If the executable has moved since Install, this returns
                // false.
                if (!File.ReadAllText(json).Contains(ExePath.Replace("\\", "\\\\"))) return false;
                // Stops at the first root whose key exists and matches, so one registered browser
                // is enough; a default value that is not a string makes the 'as string' cast null
                // and counts as no match.
                foreach (var root in RegRoots)
                    using (var k = Registry.CurrentUser.OpenSubKey(root + HostName))
                        if (k != null && string.Equals(k.GetValue("") as string, json, StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
            catch { return false; }
        }
    }

    /// <summary>Host đã được đăng ký cho một trình duyệt cụ thể chưa?</summary>
    public static bool RegisteredAt(string regRoot)
    {
        // regRoot is concatenated directly with HostName, so it must end in a backslash like the
        // RegRoots entries, for example Software\Chromium\NativeMessagingHosts\. Unlike Installed,
        // this only checks that a string default value exists; it does not compare it with the
        // current host.json path or check that the file is there.
        try { using var k = Registry.CurrentUser.OpenSubKey(regRoot + HostName); return k != null && k.GetValue("") is string; }
        catch { return false; }
    }

    /// <summary>
    /// Rewrites every generated file on each call, so running it again replaces the scripts, icons
    /// and host.json in place. Nothing is caught here: an IO or registry exception propagates to
    /// the caller, and the steps already completed stay done.
    /// </summary>
    public static void Install()
    {
        var dir = Folder;
        // Does nothing if the folder already exists.
        Directory.CreateDirectory(dir);
        // UTF8Encoding(false) writes without a byte-order mark; every text file written here uses
        // the same encoding.
        File.WriteAllText(Path.Combine(dir, "manifest.json"), Manifest(), new UTF8Encoding(false));
        // Both scripts pass through Min before being written, while the manifest is written
        // unchanged.
        File.WriteAllText(Path.Combine(dir, "background.js"), Min(Background()), new UTF8Encoding(false));
        File.WriteAllText(Path.Combine(dir, "content.js"), Min(Content()), new UTF8Encoding(false));
        // These four sizes produce the icon16, icon32, icon48 and icon128 files that the
        // manifest's action and icons entries name, and MakeIcon chooses a different drawing style
        // for each size tier.
        foreach (var size in new[] { 16, 32, 48, 128 })
            MakeIcon(size).Save(Path.Combine(dir, "icon" + size + ".png"), ImageFormat.Png);

        var json = Path.Combine(dir, "host.json");
        var sb = new StringBuilder();
        // host.json is built by string concatenation rather than a JSON serializer, so the only
        // escaping applied is to the executable path on the next line.
        sb.Append("{\n  \"name\": \"" + HostName + "\",\n  \"description\": \"TiDownload - Sieu Tai\",\n");
        // Backslashes in the path are doubled to make a valid JSON string, which is the exact form
        // Installed later searches for; "type": "stdio" tells the browser to talk to the launched
        // executable over its standard input and output.
        sb.Append("  \"path\": \"" + ExePath.Replace("\\", "\\\\") + "\",\n  \"type\": \"stdio\",\n");
        // The origin uses the chrome-extension scheme with a trailing slash, and only this one
        // extension ID is listed.
        sb.Append("  \"allowed_origins\": [ \"chrome-extension://" + ExtId + "/\" ]\n}\n");
        File.WriteAllText(json, sb.ToString(), new UTF8Encoding(false));
        // Registers under all roots whether or not that browser is present. CreateSubKey creates
        // missing parent keys and opens the key if it already exists, and the default (unnamed)
        // value is set to the absolute host.json path.
        foreach (var root in RegRoots)
            using (var key = Registry.CurrentUser.CreateSubKey(root + HostName)) key!.SetValue("", json);
    }

    /// <summary>
    /// Deletes only the registry keys, so the generated folder and host.json stay on disk. A
    /// failure on one root, such as a missing key, is swallowed so the remaining roots are still
    /// processed, and afterwards Installed returns false because no key matches.
    /// </summary>
    public static void Uninstall()
    {
        foreach (var root in RegRoots)
            try { Registry.CurrentUser.DeleteSubKeyTree(root + HostName); } catch { }
    }

    /// <summary>
    /// Rút gọn javascript cho gọn file, không cần Node.js (máy người dùng không có). Chỉ lược khoảng trắng /
    /// chú thích theo từng ký tự, giữ nguyên chuỗi và biểu thức chính quy (không nhầm '//' trong chuỗi "https://").
    /// </summary>
    internal static string Min(string js)
    {
        var sb = new StringBuilder(js.Length);
        // last is the most recent character written, with whitespace excluded, and starts as a
        // newline so a '/' at the very start counts as a regex. prevToken collects the identifier
        // or keyword being written, so a '/' after return, typeof, case, in or of is also treated
        // as a regex.
        int i = 0, n = js.Length; char last = '\n'; string prevToken = "";
        bool space = false;
        while (i < n)
        {
            char c = js[i];
            // Newlines are kept rather than turned into spaces, so statements that end at a line
            // break stay separated. Runs of blank lines collapse into one newline, so "a;\n\n\nb"
            // becomes "a;\nb", and any pending whitespace is dropped.
            if (c == '\r' || c == '\n') { if (sb.Length > 0 && sb[^1] != '\n') { sb.Append('\n'); last = '\n'; prevToken = ""; } space = false; i++; continue; }
            // Whitespace is not written yet; it only sets a flag that the next real character
            // turns into one space or none.
            if (c == ' ' || c == '\t') { space = true; i++; continue; }
            if (c == '/' && i + 1 < n && js[i + 1] == '/') { while (i < n && js[i] != '\n') i++; continue; }
            if (c == '/' && i + 1 < n && js[i + 1] == '*') { int e = js.IndexOf("*/", i + 2, StringComparison.Ordinal); i = e < 0 ? n : e + 2; space = true; continue; }
            if (space)
            {
                space = false;
                // p is the last character actually written; at the very start it defaults to a
                // newline, which means leading whitespace is dropped.
                char p = sb.Length > 0 ? sb[^1] : '\n';
                const string punct = "{}()[];,=:+-*<>!&|?%^~";
                // Example: "x = 1" becomes "x=1" because '=' is in the list, while "return x"
                // keeps its space since neither 'n' nor 'x' is.
                bool drop = p == '\n' || punct.IndexOf(p) >= 0 || punct.IndexOf(c) >= 0;   // cạnh dấu câu / toán tử thì bỏ khoảng trắng
                // Without this, "a + +b" would become "a++b" and read as an increment; the kept
                // space gives "a+ +b". Two minus signs are handled the same way.
                if (p == '+' || p == '-') { if (c == p) drop = false; }                  // + +, - - phải giữ khoảng trắng giữa
                if (!drop) sb.Append(' ');
            }
            // The whole literal, quotes included, is copied verbatim. A backslash skips the
            // following character, so an escaped quote such as \" does not end the string, and an
            // unterminated literal is copied to the end of input through the Math.Min clamp.
            // Setting last to the quote makes a following '/' count as division.
            if (c == '\'' || c == '"' || c == '`')
            {   // chuỗi, giữ nguyên từng ký tự
                int s = i++;
                while (i < n && js[i] != c) { if (js[i] == '\\') i++; i++; }
                i++; sb.Append(js, s, Math.Min(i, n) - s); last = c; prevToken = "";
                continue;
            }
            // Example: in "a / b" last is 'a', so the '/' is division and is written as an
            // ordinary character. In "x = /re/g" last is '=', because spaces never update last, so
            // it is a regex. After ')' or ']' a '/' is always treated as division.
            bool regex = c == '/';
            if (regex)
            {   // '/' sau toán tử, mở ngoặc, return... là biểu thức chính quy; còn lại là phép chia
                regex = "(,=:[!&|?{};+-*%<>~^\n".IndexOf(last) >= 0
                     || prevToken == "return" || prevToken == "typeof" || prevToken == "case" || prevToken == "in" || prevToken == "of";
            }
            if (regex)
            {
                // The scan stops at the first '/' outside a character class, so the slash inside
                // [/] does not end the literal; an escape skips two characters at once, and the
                // scan never crosses a newline.
                int s = i++; bool inClass = false;
                while (i < n && js[i] != '\n')
                {
                    char x = js[i];
                    if (x == '\\') { i += 2; continue; }
                    if (x == '[') inClass = true;
                    else if (x == ']') inClass = false;
                    else if (x == '/' && !inClass) break;
                    i++;
                }
                // Skips the closing slash and any flag letters, such as the "i" in /x/i, then
                // copies the whole literal; last becomes 'a', so a '/' right after a regex is read
                // as division.
                i++; while (i < n && char.IsLetter(js[i])) i++;
                sb.Append(js, s, Math.Min(i, n) - s); last = 'a'; prevToken = "";
                continue;
            }
            // When c is an identifier character, prevToken is extended if the previously written
            // character was one too, otherwise it restarts with c. Any other character clears it.
            // Example: writing r, e, t, u, r, n after a '(' yields "return".
            prevToken = (char.IsLetterOrDigit(c) || c == '_' || c == '$') ? (char.IsLetterOrDigit(last) || last == '_' || last == '$' ? prevToken + c : c.ToString()) : "";
            sb.Append(c); last = c; i++;
        }
        // Trims leading and trailing whitespace and ends the output with exactly one newline; an
        // empty input yields "\n".
        return sb.ToString().Trim() + "\n";
    }

    /// <summary>
    /// The key field embeds ExtKey, and the script and icon file names it references are exactly
    /// the files Install writes next to it. It declares a Manifest V3 service worker and a content
    /// script injected into every frame of every URL at document_idle. It also requests the
    /// downloads, nativeMessaging, contextMenus, cookies and storage permissions the background
    /// script calls.
    /// </summary>
    private static string Manifest() => @"{
  ""manifest_version"": 3,
  ""name"": ""TiDownload - Siêu Tải"",
  ""version"": ""1.9"",
  ""description"": ""Chuyển file tải xuống sang TiDownload (CydaLio) để tải nhiều luồng, nút tải video khi rê chuột vào video."",
  ""key"": """ + ExtKey + @""",
  ""permissions"": [""downloads"", ""nativeMessaging"", ""contextMenus"", ""cookies"", ""storage""],
  ""host_permissions"": [""<all_urls>""],
  ""background"": { ""service_worker"": ""background.js"" },
  ""content_scripts"": [ { ""matches"": [""<all_urls>""], ""all_frames"": true, ""js"": [""content.js""], ""run_at"": ""document_idle"" } ],
  ""action"": { ""default_title"": ""TiDownload: bấm để tải video ở trang này · chuột phải: bật/tắt tự bắt tải xuống, nút tải trên video"", ""default_icon"": { ""16"": ""icon16.png"", ""32"": ""icon32.png"" } },
  ""icons"": { ""16"": ""icon16.png"", ""48"": ""icon48.png"", ""128"": ""icon128.png"" }
}
";

    /// <summary>
    /// Takes over each new browser download, meaning one in progress and started under 30000 ms
    /// ago, when the stored 'on' flag is set. The URL must be http(s) and look like a file: a
    /// listed extension, more than 20*1024*1024 = 20,971,520 bytes, or a matching MIME type. It
    /// pauses the download and asks the host with check: true. On success it cancels and erases the
    /// browser download; otherwise it resumes it, or restarts it with the URL added to skip so the
    /// next onCreated ignores it once. Menus and the icon send 'video' or 'download' messages with
    /// page cookies.
    /// </summary>
    private static string Background() => @"// TiDownload - Siêu Tải: bắt lượt tải file của trình duyệt và chuyển sang TiDownload (CydaLio)
const HOST = 'com.tellarix.cydalio';
const EXT = ['iso','zip','rar','7z','exe','msi','msu','cab','img','wim','esd','swm','gz','tar','xz','bz2','apk','dmg','bin',
             'mp4','mkv','avi','mov','wmv','flv','webm','mp3','flac','wav','m4a','pdf','docx','xlsx','pptx','torrent'];
const skip = new Set();
// Trang video: gửi link trang sang CydaLio, CydaLio tải bằng Bổ trợ tải video (yt-dlp).
// Phần này có sẵn trong tiện ích, nên cài Bổ trợ tải video sau cũng không phải nạp lại tiện ích.
const VIDEO_SITES = ['*://*.youtube.com/*', '*://youtu.be/*', '*://*.facebook.com/*', '*://fb.watch/*', '*://*.tiktok.com/*'];
// Địa chỉ của một video cụ thể (không phải trang chủ / bảng tin) - giống RE trong content.js
const VIDEO_RE = /(youtube\.com\/(watch\?|shorts\/|live\/)|youtu\.be\/|facebook\.com\/(watch\/?\?v=|reel\/|share\/[vr]\/|video\.php|story\.php|permalink\.php|[^?#]*\/(videos|posts|permalink)\/)|fb\.watch\/|tiktok\.com\/(@[^\/]*\/video\/|t\/))/i;
function isVideoPage(u) { return /^https?:\/\/([a-z0-9-]+\.)*(youtube\.com|youtu\.be|facebook\.com|fb\.watch|tiktok\.com)\//i.test(u || ''); }

async function isOn() { const r = await chrome.storage.local.get({ on: true }); return r.on; }
// Biểu tượng tiện ích: chuột trái = tải video ở trang đang xem; chuột phải = menu có mục bật / tắt tự bắt tải xuống
// (trình duyệt không cho tiện ích tự xử lý chuột phải, chỉ được thêm mục vào menu của biểu tượng)
function badge(on) {
  chrome.action.setBadgeText({ text: on ? '' : 'OFF' });
  chrome.action.setBadgeBackgroundColor({ color: '#c62828' });
  chrome.action.setTitle({ title: 'TiDownload: bấm để tải video ở trang này · chuột phải: ' + (on ? 'tắt' : 'bật') + ' tự bắt tải xuống, nút tải trên video' + (on ? '' : ' (tự bắt tải đang TẮT)') });
  try { chrome.contextMenus.update('cydalio-toggle', { title: on ? 'Tắt tự bắt tải xuống' : 'Bật tự bắt tải xuống' }, () => void chrome.runtime.lastError); } catch (e) {}
}
// Trang không có video: nháy dấu ✕ trên biểu tượng 2 giây
async function flash(text) {
  chrome.action.setBadgeBackgroundColor({ color: '#c62828' });
  chrome.action.setBadgeText({ text: '✕' });
  chrome.action.setTitle({ title: 'TiDownload: ' + text });
  setTimeout(async () => badge(await isOn()), 2000);
}
// Hiệu ứng khi gửi video sang TiDownload: mũi tên cam trong biểu tượng nhảy xuống khay 3 lần (vẽ khung hình bằng OffscreenCanvas,
// cùng hình với icon*.png), xong thì gắn nhãn ✓ xanh 3 giây (gửi được) hoặc ✕ đỏ kèm lý do (không gửi được)
function iconFrame(size, dy) {
  const c = new OffscreenCanvas(size, size), g = c.getContext('2d'), k = size / 128;
  g.scale(k, k);
  g.fillStyle = '#1E9BE9'; g.beginPath(); g.arc(64, 64, 64, 0, Math.PI * 2); g.fill();
  g.lineCap = 'round'; g.lineJoin = 'round';
  g.strokeStyle = '#fff'; g.lineWidth = 16;
  g.beginPath(); g.moveTo(26, 42); g.lineTo(64, 42); g.moveTo(45, 42); g.lineTo(45, 90); g.stroke();
  g.strokeStyle = '#FF7A1A'; g.lineWidth = 14;
  g.beginPath(); g.moveTo(85, 38 + dy); g.lineTo(85, 74 + dy); g.moveTo(72, 62 + dy); g.lineTo(85, 75 + dy); g.lineTo(98, 62 + dy); g.stroke();
  if (size >= 24) { g.lineWidth = 11; g.beginPath(); g.moveTo(72, 90); g.lineTo(98, 90); g.stroke(); }
  return g.getImageData(0, 0, size, size);
}
let fxRun = 0;
async function bounce() {
  const run = ++fxRun;
  try {
    for (const dy of [0, 6, 12, 4, 0, 8, 14, 5, 0, 8, 14, 5, 0]) {
      if (run !== fxRun) return;
      await chrome.action.setIcon({ imageData: { 16: iconFrame(16, dy), 32: iconFrame(32, dy) } });
      await new Promise(r => setTimeout(r, 70));
    }
  } catch (e) {}
  if (run === fxRun) try { await chrome.action.setIcon({ path: { 16: 'icon16.png', 32: 'icon32.png' } }); } catch (e) {}
}
function sentOk() {
  chrome.action.setBadgeBackgroundColor({ color: '#16a34a' });
  chrome.action.setBadgeText({ text: '✓' });
  chrome.action.setTitle({ title: 'TiDownload: đã nhận video, đang tải' });
  setTimeout(async () => badge(await isOn()), 3000);
}
// Gửi video / file sang TiDownload kèm hiệu ứng trên biểu tượng
async function sendFx(msg) {
  bounce();
  // Video: gửi kèm cookie của trang (phiên đăng nhập Facebook / YouTube / TikTok) để yt-dlp tải được video cần đăng nhập
  if (msg.cmd === 'video' && !msg.cookies) msg = Object.assign({}, msg, { cookies: await cookiesFor(msg.url) });
  const r = await sendEx(msg);
  if (r.ok) sentOk(); else flash('không gửi được (' + r.err + ')');
  return r;
}

// Nút tải nổi trên video (content.js): bật / tắt và thời gian tự ẩn, chọn ở menu chuột phải biểu tượng tiện ích
const HOVER_SECS = [3, 4, 5, 10];
async function hoverMenus() {
  const r = await chrome.storage.local.get({ hoverBtn: true, hoverSec: 4 });
  try {
    chrome.contextMenus.update('cydalio-hover', { checked: r.hoverBtn }, () => void chrome.runtime.lastError);
    for (const s of HOVER_SECS) chrome.contextMenus.update('cydalio-hover-' + s, { checked: r.hoverSec === s, enabled: r.hoverBtn }, () => void chrome.runtime.lastError);
  } catch (e) {}
}
chrome.runtime.onInstalled.addListener(async () => {
  chrome.contextMenus.removeAll(async () => {
    // 'Tải file bằng TiDownload': tải thẳng file của link / ảnh / âm thanh (ẩn ở trang video, ở đó dùng mục bên dưới)
    chrome.contextMenus.create({ id: 'cydalio', title: 'Tải file bằng TiDownload', contexts: ['link', 'audio', 'image'] });
    // 'Tải video này bằng TiDownload': tìm link trang của video rồi tải bằng Bổ trợ tải video (yt-dlp)
    chrome.contextMenus.create({ id: 'cydalio-video', title: 'Tải video này bằng TiDownload', contexts: ['page', 'link', 'video', 'image', 'frame'], documentUrlPatterns: VIDEO_SITES });
    chrome.contextMenus.create({ id: 'cydalio-toggle', title: 'Tắt tự bắt tải xuống', contexts: ['action'] });
    chrome.contextMenus.create({ id: 'cydalio-hover', type: 'checkbox', checked: true, title: 'Hiện nút tải khi rê chuột vào video', contexts: ['action'] });
    chrome.contextMenus.create({ id: 'cydalio-hover-time', title: 'Nút tải tự ẩn sau', contexts: ['action'] });
    for (const s of HOVER_SECS)
      chrome.contextMenus.create({ id: 'cydalio-hover-' + s, parentId: 'cydalio-hover-time', type: 'radio', checked: s === 4, title: s + ' giây', contexts: ['action'] });
    syncActive();
    badge(await isOn());
    hoverMenus();
  });
});
chrome.runtime.onStartup.addListener(async () => { badge(await isOn()); syncActive(); hoverMenus(); });

// Ở trang YouTube / Facebook / TikTok chỉ hiện 1 mục 'Tải video này bằng TiDownload' cho khỏi rối
function syncMenu(url) { try { chrome.contextMenus.update('cydalio', { visible: !isVideoPage(url) }, () => void chrome.runtime.lastError); } catch (e) {} }
function syncActive() { try { chrome.tabs.query({ active: true, lastFocusedWindow: true }, t => { if (t && t[0]) syncMenu(t[0].url); }); } catch (e) {} }
chrome.tabs.onActivated.addListener(i => { try { chrome.tabs.get(i.tabId, t => { if (!chrome.runtime.lastError && t) syncMenu(t.url); }); } catch (e) {} });
chrome.tabs.onUpdated.addListener((id, ch, t) => { if (t && t.active && (ch.url || ch.status === 'complete')) syncMenu(t.url); });
chrome.windows.onFocusChanged.addListener(() => syncActive());
async function toggle() { const on = !(await isOn()); await chrome.storage.local.set({ on }); badge(on); }
chrome.action.onClicked.addListener(tab => videoOfTab(tab, ''));

// Tải video ở tab đang xem (bấm biểu tượng, hoặc menu chuột phải)
async function videoOfTab(tab, linkUrl) {
  // Chuột phải vào link của một video cụ thể: gửi thẳng link đó
  if (VIDEO_RE.test(linkUrl || '')) { await sendFx({ cmd: 'video', url: linkUrl }); return; }
  const page = (tab && tab.url) || '';
  if (!isVideoPage(page)) { flash('trang này không có video để tải (chỉ hỗ trợ YouTube, Facebook, TikTok)'); return; }
  // Nhờ content.js trong trang tìm link của video đang xem (ở bảng tin, địa chỉ trang không phải link video)
  try { await chrome.tabs.sendMessage(tab.id, { cmd: 'cydalio-menu' }); }
  catch (e) {
    if (VIDEO_RE.test(page)) await sendFx({ cmd: 'video', url: page });
    else flash('chưa tìm thấy video ở trang này (tải lại trang rồi thử lại)');
  }
}

async function cookiesFor(url) {
  // s: chỉ gửi qua https, e: hạn dùng (giây, không có = cookie phiên) - để CydaLio ghi file cookie cho yt-dlp
  try { const c = await chrome.cookies.getAll({ url }); return c.map(x => ({ n: x.name, v: x.value, d: x.domain, p: x.path, s: x.secure, e: Math.floor(x.expirationDate || 0) })); }
  catch (e) { return []; }
}
function send(msg) {
  return new Promise(res => {
    try {
      chrome.runtime.sendNativeMessage(HOST, msg, r => { if (chrome.runtime.lastError || !r || !r.ok) res(false); else res(true); });
    } catch (e) { res(false); }
  });
}
async function toCydaLio(url, filename, referrer) {
  return send({ cmd: 'download', url, filename: filename || '', referrer: referrer || '', cookies: await cookiesFor(url) });
}
function extOf(s) { const m = /\.([a-z0-9]{1,8})$/i.exec((s || '').split(/[?#]/)[0]); return m ? m[1].toLowerCase() : ''; }

chrome.contextMenus.onClicked.addListener(async (info, tab) => {
  if (info.menuItemId === 'cydalio-toggle') { await toggle(); return; }
  if (info.menuItemId === 'cydalio-hover') { await chrome.storage.local.set({ hoverBtn: !!info.checked }); hoverMenus(); return; }
  if (/^cydalio-hover-\d+$/.test(info.menuItemId)) { await chrome.storage.local.set({ hoverSec: parseInt(info.menuItemId.split('-').pop(), 10) }); return; }
  if (info.menuItemId === 'cydalio-video') {
    if (tab && !tab.url && info.pageUrl) tab = Object.assign({}, tab, { url: info.pageUrl });
    await videoOfTab(tab, info.linkUrl);
    return;
  }
  const url = info.linkUrl || info.srcUrl;
  if (!url) return;
  // Link tới trang video (YouTube / Facebook / TikTok) thì tải bằng Bổ trợ tải video
  if (VIDEO_RE.test(url)) { await sendFx({ cmd: 'video', url }); return; }
  if (!(await toCydaLio(url, '', info.pageUrl))) { skip.add(url); chrome.downloads.download({ url }); }
});

// content.js tìm được link video (menu chuột phải ở bảng tin) gửi về đây
function sendEx(msg) {      // như send() nhưng trả kèm lý do khi lỗi
  return new Promise(res => {
    try {
      chrome.runtime.sendNativeMessage(HOST, msg, r => {
        if (chrome.runtime.lastError) res({ ok: false, err: 'Trình duyệt không gọi được CydaLio: ' + chrome.runtime.lastError.message });
        else if (!r || !r.ok) res({ ok: false, err: (r && r.err) || 'TiDownload không nhận link', browser: !!(r && r.browser) });
        else res({ ok: true });
      });
    } catch (e) { res({ ok: false, err: String(e) }); }
  });
}
chrome.runtime.onMessage.addListener((m, sender, reply) => {
  if (!m) return;
  // Nút tải trên video ở trang khác: video là file trực tiếp, TiDownload tải như file thường (kèm cookie, trang gửi)
  if (m.cmd === 'file') {
    if (!/^https?:/i.test(m.url || '')) { reply({ ok: false, err: 'Video này không tải trực tiếp được' }); return; }
    (async () => sendFx({ cmd: 'download', url: m.url, filename: '', referrer: (sender.tab && sender.tab.url) || '', cookies: await cookiesFor(m.url) }).then(reply))();
    return true;
  }
  if (m.cmd !== 'video') return;
  if (!isVideoPage(m.url)) { reply({ ok: false, err: 'Không nhận ra link video' }); return; }
  sendFx({ cmd: 'video', url: m.url }).then(reply);
  return true;
});

// Lúc cài tiện ích / mở trình duyệt, Chrome / Edge phát lại onCreated cho các mục trong lịch sử tải:
// chỉ bắt lượt tải đang chạy và vừa bắt đầu (trong 30 giây), mục cũ (xong, hỏng, dở từ trước) để nguyên, không xóa khỏi lịch sử
function isNewDownload(item) {
  if (item.state && item.state !== 'in_progress') return false;
  const st = Date.parse(item.startTime || '');
  return !st || Date.now() - st < 30000;
}
chrome.downloads.onCreated.addListener(async (item) => {
  if (!isNewDownload(item)) return;
  if (!(await isOn())) return;
  const url = item.finalUrl || item.url;
  if (!url || !/^https?:/i.test(url)) return;                 // bỏ qua blob:, data: (file tạo bởi trang web)
  if (skip.has(url)) { skip.delete(url); return; }
  const name = (item.filename || '').split(/[\\/]/).pop();
  const ext = extOf(name) || extOf(url);
  const mime = (item.mime || '').toLowerCase();
  const fileLike = EXT.includes(ext) || item.totalBytes > 20 * 1024 * 1024 ||
                   /^application\/(octet-stream|x-|zip|vnd\.|pdf)|^video\/|^audio\//.test(mime);
  if (!fileLike) return;
  // Tạm dừng lượt tải của trình duyệt (chưa hủy), hỏi CydaLio: CydaLio thử link (nhận được dữ liệu thật) rồi trả lời.
  // Tải được → hủy bên trình duyệt; không được (link lỗi, máy chủ treo, cần đăng nhập...) → trình duyệt tải tiếp từ chỗ đang dừng.
  let paused = false;
  try { await chrome.downloads.pause(item.id); paused = true; } catch (e) {}
  if (!paused) {
    const [cur] = await chrome.downloads.search({ id: item.id });
    if (!cur || cur.state !== 'in_progress') return;            // đã tải xong / đã hủy: để nguyên
    try { await chrome.downloads.cancel(item.id); } catch (e) {}
    try { await chrome.downloads.erase({ id: item.id }); } catch (e) {}
    if (!(await toCydaLio(url, name, item.referrer))) { skip.add(url); chrome.downloads.download({ url }); }
    return;
  }
  const r = await sendEx({ cmd: 'download', url, filename: name || '', referrer: item.referrer || '', cookies: await cookiesFor(url), check: true });
  if (r.ok) {
    try { await chrome.downloads.cancel(item.id); } catch (e) {}
    try { await chrome.downloads.erase({ id: item.id }); } catch (e) {}
    return;
  }
  try { await chrome.downloads.resume(item.id); }
  catch (e) { skip.add(url); chrome.downloads.download({ url }); }   // không tải tiếp được thì tải lại từ đầu
  // r.browser: link người dùng vừa bấm 'Tải bằng trình duyệt' trong CydaLio, không cần báo
  if (!r.browser) flash('không tải được (' + r.err + '), trình duyệt tải thay');
});
";

    /// <summary>
    /// Injected into every frame, with the window flag stopping a second run. A right-click records
    /// its coordinates. The background's 'cydalio-menu' message gets an immediate ok reply, so the
    /// background does not fall back to the page address, and then a video URL is resolved. Sources
    /// are the location, a YouTube embed, a TikTok id of 15+ digits, a Facebook data-video-id, or
    /// links in the enclosing post. On Facebook, synthetic hover events come first, then up to six
    /// rescans 150 ms apart. A closed-shadow-root button appears over hovered videos, rechecked at
    /// most every 120 ms, and hides after the chosen seconds plus a 260 ms fade.
    /// </summary>
    private static string Content() => @"// TiDownload - nút tải trên video và tìm link video khi chuột phải → 'Tải video này bằng TiDownload'
(() => {
  if (window.__cydalioVideo) return;
  window.__cydalioVideo = true;
  // Địa chỉ của một video cụ thể (không phải trang chủ / bảng tin) - giống VIDEO_RE trong background.js
  const RE = /(youtube\.com\/(watch\?|shorts\/|live\/)|youtu\.be\/|facebook\.com\/(watch\/?\?v=|reel\/|share\/[vr]\/|video\.php|story\.php|permalink\.php|[^?#]*\/(videos|posts|permalink)\/)|fb\.watch\/|tiktok\.com\/(@[^\/]*\/video\/|t\/))/i;
  const isFb = /facebook\.com$/i.test(location.hostname), isTt = /tiktok\.com$/i.test(location.hostname);
  const isSite = /(^|\.)(youtube\.com|youtube-nocookie\.com|facebook\.com|tiktok\.com)$/i.test(location.hostname);
  let mx = -1, my = -1;

  // Nhớ chỗ vừa bấm chuột phải để biết người dùng muốn tải video nào
  document.addEventListener('contextmenu', e => { mx = e.clientX; my = e.clientY; }, true);

  // Bỏ các tham số theo dõi của Facebook (__cft__, __tn__...) cho link gọn
  function clean(u) {
    try {
      const x = new URL(u, location.href);
      for (const k of [...x.searchParams.keys()]) if (k.startsWith('__') || k === 'ref' || k === 'mibextid') x.searchParams.delete(k);
      return x.toString();
    } catch (e) { return u; }
  }

  // Video ở chỗ bấm chuột phải; không có thì lấy video lớn nhất đang hiện trên màn hình
  function pick() {
    if (mx >= 0) {
      const v = document.elementsFromPoint(mx, my).find(el => el.tagName === 'VIDEO');
      if (v) return v;
    }
    let best = null, bestArea = 0;
    for (const v of document.querySelectorAll('video')) {
      const r = v.getBoundingClientRect();
      const w = Math.min(r.right, innerWidth) - Math.max(r.left, 0), h = Math.min(r.bottom, innerHeight) - Math.max(r.top, 0);
      if (w < 150 || h < 100) continue;
      if (mx >= r.left && mx <= r.right && my >= r.top && my <= r.bottom) return v;
      if (w * h > bestArea) { bestArea = w * h; best = v; }
    }
    return best;
  }

  // Khung bài chứa video: đi ngược lên tới trước khi gặp khung chứa nhiều video (tức là đã ra khỏi bài)
  function postOf(v) {
    let post = v;
    for (let n = v.parentElement, i = 0; n && i < 30; n = n.parentElement, i++) {
      if (n.querySelectorAll('video').length > 1) break;
      post = n;
      if (n.getAttribute('role') === 'article' || n.hasAttribute('aria-posinset')) break;
    }
    return post;
  }

  function scan(v) {
    if (RE.test(location.href)) return clean(location.href);
    // Video YouTube nhúng trong trang khác: địa chỉ khung là youtube.com/embed/<mã>
    const em = /youtube(-nocookie)?\.com\/embed\/([\w-]{11})/i.exec(location.href);
    if (em) return 'https://www.youtube.com/watch?v=' + em[2];
    // Bảng tin TikTok: khung chứa video có id mang mã video (dãy số dài)
    if (isTt)
      for (let n = v, i = 0; n && i < 8; n = n.parentElement, i++) {
        const m = /(\d{15,})/.exec(n.id || '');
        if (m) return 'https://www.tiktok.com/@/video/' + m[1];
      }
    // Facebook đôi khi ghi sẵn mã video trên khung chứa
    if (isFb)
      for (let n = v, i = 0; n && i < 15; n = n.parentElement, i++) {
        const id = n.getAttribute && (n.getAttribute('data-video-id') || n.getAttribute('data-videoid'));
        if (id && /^\d+$/.test(id)) return 'https://www.facebook.com/watch/?v=' + id;
      }
    for (const a of postOf(v).querySelectorAll('a[href]')) if (RE.test(a.href)) return clean(a.href);
    return '';
  }

  // Facebook chỉ điền link thật cho mốc thời gian / link bài khi rê chuột vào nó.
  // Giả lập rê chuột qua các link trong bài để Facebook điền link, rồi tìm lại.
  async function urlFor(v) {
    let u = scan(v);
    if (u || !isFb) return u;
    const links = [...postOf(v).querySelectorAll('a')].slice(0, 40);
    for (const a of links)
      for (const t of ['mouseover', 'mouseenter', 'focusin'])
        try { a.dispatchEvent(new MouseEvent(t, { bubbles: t !== 'mouseenter', cancelable: true, view: window })); } catch (e) {}
    for (let i = 0; i < 6 && !u; i++) { await new Promise(r => setTimeout(r, 150)); u = scan(v); }
    for (const a of links) try { a.dispatchEvent(new MouseEvent('mouseout', { bubbles: true, view: window })); } catch (e) {}
    return u;
  }

  // Video ở trang khác: chỉ tải được khi là file trực tiếp (không phải luồng blob: / .m3u8 / .mpd)
  function directSrc(v) {
    const s = v.currentSrc || v.src || ((v.querySelector('source[src]') || {}).src) || '';
    return /^https?:/i.test(s) && !/\.(m3u8|mpd)(\?|$)/i.test(s) ? s : '';
  }

  // Thông báo nhỏ ở góc video, tự ẩn
  let toast = null, toastTimer = 0;
  function say(v, text, ok) {
    if (!toast) {
      toast = document.createElement('div');
      toast.style.cssText = 'position:fixed;z-index:2147483647;max-width:420px;padding:8px 12px;border-radius:6px;color:#fff;' +
        'font:bold 12px Segoe UI,Arial,sans-serif;box-shadow:0 2px 8px rgba(0,0,0,.45);pointer-events:none;line-height:1.35';
    }
    const host = document.fullscreenElement || document.body || document.documentElement;
    if (toast.parentNode !== host) host.appendChild(toast);
    toast.textContent = text;
    toast.style.background = ok === false ? '#b91c1c' : '#1E9BE9';
    const r = v ? v.getBoundingClientRect() : { top: 10, right: innerWidth };
    toast.style.top = Math.max(8, r.top + 8) + 'px';
    toast.style.left = Math.max(8, Math.min(r.right, innerWidth) - toast.offsetWidth - 8) + 'px';
    toast.style.display = 'block';
    clearTimeout(toastTimer);
    toastTimer = setTimeout(() => { toast.style.display = 'none'; }, ok === false ? 7000 : 3000);
  }

  function post(v, msg) {
    if (!chrome.runtime || !chrome.runtime.id) { say(v, '✘ Tiện ích vừa được nạp lại: bấm F5 tải lại trang này', false); return; }
    say(v, 'Đang gửi sang TiDownload...');
    try {
      chrome.runtime.sendMessage(msg, r => {
        const le = chrome.runtime.lastError;
        if (!le && r && r.ok) say(v, '✔ Đã gửi sang TiDownload');
        else say(v, '✘ ' + ((le && le.message) || (r && r.err) || 'Chưa gửi được'), false);
      });
    } catch (err) { say(v, '✘ Tiện ích vừa được nạp lại: bấm F5 tải lại trang này', false); }
  }

  async function sendVideo(target) {
    const v = target || pick();
    // Trang khác YouTube / Facebook / TikTok: tải thẳng file video bằng TiDownload
    if (v && !isSite) {
      const s = directSrc(v);
      if (s) { post(v, { cmd: 'file', url: s }); return; }
    }
    const u = v ? await urlFor(v) : (RE.test(location.href) ? clean(location.href) : '');
    if (!u) { say(v, '✘ Chưa lấy được link video. Bấm vào video để mở lớn ra rồi thử lại.', false); return; }
    post(v, { cmd: 'video', url: u });
  }

  try {
    chrome.runtime.onMessage.addListener((m, sender, reply) => {
      if (!m || m.cmd !== 'cydalio-menu') return;
      if (!isSite) return;      // menu video chỉ có ở YouTube / Facebook / TikTok
      reply({ ok: true });     // báo đã nhận để background.js không tự gửi địa chỉ trang
      sendVideo();
    });
  } catch (err) {}

  // ---------- Nút tải nổi trên video ----------
  let on = true, sec = 4;
  try {
    chrome.storage.local.get({ hoverBtn: true, hoverSec: 4 }, r => { on = r.hoverBtn; sec = r.hoverSec; if (!on) hide(); });
    chrome.storage.onChanged.addListener(c => {
      if (c.hoverBtn) { on = c.hoverBtn.newValue; if (!on) hide(); }
      if (c.hoverSec) sec = c.hoverSec.newValue;
    });
  } catch (e) {}

  let box = null, btn = null, cur = null, hideTimer = 0, overBtn = false, lastMove = 0;
  const ICON = '<svg width=""18"" height=""18"" viewBox=""0 0 128 128""><circle cx=""64"" cy=""64"" r=""64"" fill=""#1E9BE9""/>' +
    '<path d=""M26 42h38M45 42v48"" stroke=""#fff"" stroke-width=""16"" stroke-linecap=""round""/>' +
    '<path d=""M85 38v36"" stroke=""#FF7A1A"" stroke-width=""14"" stroke-linecap=""round""/>' +
    '<path d=""M72 62l13 13 13-13"" stroke=""#FF7A1A"" stroke-width=""14"" fill=""none"" stroke-linecap=""round"" stroke-linejoin=""round""/>' +
    '<path d=""M72 90h26"" stroke=""#FF7A1A"" stroke-width=""11"" stroke-linecap=""round""/></svg>';

  // Nút nằm trong shadow DOM để CSS của trang web không làm hỏng giao diện nút
  function make() {
    box = document.createElement('div');
    box.style.cssText = 'all:initial;position:fixed;z-index:2147483647;display:none;';
    const sh = box.attachShadow({ mode: 'closed' });
    sh.innerHTML = '<style>button{all:initial;display:flex;align-items:center;gap:6px;padding:6px 11px 6px 7px;border-radius:999px;' +
      'background:rgba(20,20,24,.82);color:#fff;font:600 13px Segoe UI,Arial,sans-serif;cursor:pointer;box-shadow:0 2px 8px rgba(0,0,0,.4);' +
      'transition:opacity .25s,background .15s;opacity:1}button:hover{background:#1E9BE9}button.fade{opacity:0}</style>' +
      '<button type=""button"" title=""Tải video này bằng TiDownload"">' + ICON + '<span>Tải video</span></button>';
    btn = sh.querySelector('button');
    btn.addEventListener('click', e => { e.preventDefault(); e.stopPropagation(); const v = cur; hide(); if (v) sendVideo(v); }, true);
    btn.addEventListener('mouseenter', () => { overBtn = true; clearTimeout(hideTimer); });
    btn.addEventListener('mouseleave', () => { overBtn = false; arm(); });
  }

  function hide() {
    clearTimeout(hideTimer);
    if (box) box.style.display = 'none';
    cur = null;
    overBtn = false;          // nút ẩn lúc chuột đang trên nút thì trình duyệt không báo mouseleave
  }

  // Đếm ngược tự ẩn: mờ dần rồi ẩn hẳn; chuột đang nằm trên nút thì không ẩn
  function arm() {
    clearTimeout(hideTimer);
    hideTimer = setTimeout(() => {
      if (overBtn || !btn) return;
      btn.classList.add('fade');
      hideTimer = setTimeout(() => { if (!overBtn) hide(); }, 260);
    }, Math.max(1, sec) * 1000);
  }

  // Giữa cạnh trên của phần video đang thấy trên màn hình (góc phải hay có nút của trình phát / Facebook, đặt ở đó sẽ che)
  function place(v) {
    const r = v.getBoundingClientRect();
    const left = Math.max(r.left, 0), right = Math.min(r.right, innerWidth);
    box.style.top = Math.max(4, r.top + 10) + 'px';
    box.style.left = Math.max(4, left + (right - left - (btn.offsetWidth || 110)) / 2) + 'px';
  }

  function show(v) {
    if (!box) make();
    const host = document.fullscreenElement || document.body || document.documentElement;
    if (box.parentNode !== host) host.appendChild(box);
    cur = v;
    box.style.display = 'block';
    btn.classList.remove('fade');
    place(v);
    arm();
  }

  // Video dưới con trỏ (lớp phủ của trình phát che lên video nên tìm theo toạ độ), đủ lớn và tải được
  function videoAt(x, y) {
    const v = document.elementsFromPoint(x, y).find(el => el.tagName === 'VIDEO');
    if (!v) return null;
    const r = v.getBoundingClientRect();
    if (r.width < 200 || r.height < 120) return null;
    if (!isSite && !directSrc(v)) return null;
    return v;
  }

  document.addEventListener('mousemove', e => {
    if (!on) return;
    const now = Date.now();
    if (now - lastMove < 120) return;          // đỡ tốn: 8 lần / giây là đủ
    lastMove = now;
    if (box && e.composedPath().includes(box)) return;
    const v = videoAt(e.clientX, e.clientY);
    if (v) show(v);                             // rê chuột trên video: hiện lại, đếm lại thời gian ẩn
    else if (cur && !overBtn) hide();
  }, { passive: true, capture: true });
  addEventListener('scroll', () => { if (cur) hide(); }, { passive: true, capture: true });
  document.addEventListener('fullscreenchange', () => hide());
})();
";

    // ---------------- biểu tượng 128 / 48 / 32 / 16 px (chữ T trắng + mũi tên cam + khay) ----------------
    private static Bitmap MakeIcon(int s)
    {
        // All coordinates and pen widths are in a 128-unit design space scaled by k; for s = 16, k
        // = 0.125, so the centre 64 maps to 8 px and a width of 20 becomes a 2.5 px pen.
        var b = new Bitmap(s, s);
        float k = s / 128f;
        // Converts a design-space point to pixel coordinates for this size.
        PointF P(float x, float y) => new(x * k, y * k);
        // Every pen gets round caps and joins and a width scaled by k, and each one is created
        // inside a using block so it is disposed after drawing.
        Pen Stroke(Color c, float w) => new(c, w * k) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round, LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
        var orange = Color.FromArgb(255, 122, 26);
        using (var g = Graphics.FromImage(b))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            // The canvas starts fully transparent, so pixels outside the circle stay clear in the
            // saved PNG.
            g.Clear(Color.Transparent);
            using (var brush = new SolidBrush(Color.FromArgb(30, 155, 233)))
                g.FillEllipse(brush, 0, 0, s, s);               // CydaLio blue #1E9BE9
            // With the sizes Install passes, 48 and 128 take this branch, 32 takes the middle one
            // and 16 the last. The middle branch uses the same coordinates and widths as iconFrame
            // in the background script at dy = 0, so the animated frames line up with the static
            // icon at that size.
            if (s >= 48)
            {
                // chữ T trắng, mũi tên và khay cam; nét mảnh hơn một chút ở cỡ lớn
                float w1 = s >= 100 ? 13 : 14, w2 = s >= 100 ? 11 : 12, w3 = s >= 100 ? 8 : 9;
                using (var pen = Stroke(Color.White, w1))
                {
                    g.DrawLine(pen, P(28, 42), P(64, 42));      // ngang T
                    g.DrawLine(pen, P(46, 42), P(46, 88));      // dọc T
                }
                using (var pen = Stroke(orange, w2))
                {
                    g.DrawLine(pen, P(84, 40), P(84, 74));      // dọc mũi tên
                    g.DrawLines(pen, new[] { P(72, 63), P(84, 75), P(96, 63) });   // đầu mũi tên
                }
                // The tray is drawn as an open-topped U through four points, unlike the single
                // flat line used at mid size.
                using (var pen = Stroke(orange, w3)) g.DrawLines(pen, new[] { P(71, 84), P(71, 91), P(97, 91), P(97, 84) });   // khay
            }
            else if (s >= 24)
            {
                using (var pen = Stroke(Color.White, 16))
                {
                    g.DrawLine(pen, P(26, 42), P(64, 42));
                    g.DrawLine(pen, P(45, 42), P(45, 90));
                }
                using (var pen = Stroke(orange, 14))
                {
                    g.DrawLine(pen, P(85, 38), P(85, 74));
                    g.DrawLines(pen, new[] { P(72, 62), P(85, 75), P(98, 62) });
                }
                using (var pen = Stroke(orange, 11)) g.DrawLine(pen, P(72, 90), P(98, 90));
            }
            else
            {
                // At the smallest size strokes are thickened to 20 units so the shapes stay
                // visible when scaled down to a few pixels.
                using (var pen = Stroke(Color.White, 20))
                {
                    g.DrawLine(pen, P(24, 40), P(64, 40));
                    g.DrawLine(pen, P(44, 40), P(44, 92));
                }
                using (var pen = Stroke(orange, 20))
                {
                    g.DrawLine(pen, P(86, 36), P(86, 76));          // nét đậm, không có khay cho dễ nhận ở cỡ nhỏ
                    g.DrawLines(pen, new[] { P(70, 62), P(86, 78), P(102, 62) });
                }
            }
        }
        // The caller owns the returned bitmap.
        return b;
    }

    // =====================================================================
    //  thông điệp từ tiến trình host của trình duyệt -> chuyển cho onMessage
    // =====================================================================
    public static void StartPipeServer(Func<string, string> onMessage)
    {
        // Serves one client at a time. Each pass creates a fresh pipe instance, waits for a
        // connection, handles a single request line and disposes the instance before the next
        // pass. IsBackground keeps this thread from holding the process open on exit.
        new Thread(() =>
        {
            while (true)
            {
                // Any failure in a pass, from pipe creation through the callback, ends that pass
                // and pauses 2 seconds before the loop tries again, so repeated failures do not
                // spin the CPU.
                try
                {
                    // The access rule grants the current user's account SID full control of the
                    // pipe being created.
                    var ps = new PipeSecurity();
                    ps.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User!, PipeAccessRights.FullControl, AccessControlType.Allow));
                    // With a maximum of one server instance, creation throws while another
                    // instance with this name exists, for example one held by a second running
                    // copy, and the outer catch then waits 2 seconds and retries. Buffers are 64
                    // KiB in each direction.
                    using var server = NamedPipeServerStreamAcl.Create(PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.None, 65536, 65536, ps);
                    // Blocks this thread until a client connects.
                    server.WaitForConnection();
                    // Reads exactly one line as UTF-8 with byte-order-mark detection off. The
                    // reader is created with leaveOpen true, so it never closes the pipe, whose
                    // lifetime stays with the using declaration.
                    var line = new StreamReader(server, Encoding.UTF8, false, 4096, true).ReadLine();
                    if (!string.IsNullOrEmpty(line))
                    {
                        // The callback runs on this pipe thread, and an exception from it goes to
                        // the outer catch, which sleeps 2 seconds. A null reply writes nothing, so
                        // the client only sees the pipe close.
                        var reply = onMessage(line);
                        if (reply != null && server.IsConnected)
                        {
                            try
                            {
                                // Carriage returns and line feeds in the reply become spaces and a
                                // single '\n' is appended, keeping the one-line framing; for
                                // example "a\r\nb" is sent as "a  b\n".
                                var bytes = new UTF8Encoding(false).GetBytes(reply.Replace("\r", " ").Replace("\n", " ") + "\n");
                                server.Write(bytes, 0, bytes.Length);
                                server.Flush();
                                server.WaitForPipeDrain();       // chờ bên kia đọc hết trả lời rồi mới đóng ống
                            }
                            catch { }
                        }
                    }
                }
                catch { Thread.Sleep(2000); }
            }
        })
        { IsBackground = true, Name = "CydaLioPipe" }.Start();
    }

    /// <summary>
    /// Every entry ends with a backslash because HostName is appended directly. All of them live
    /// under HKEY_CURRENT_USER, so registration is per user and needs no elevation. Installed
    /// checks them in this order and stops at the first match.
    /// </summary>
    private static readonly string[] RegRoots = {
        @"Software\Google\Chrome\NativeMessagingHosts\",
        @"Software\Microsoft\Edge\NativeMessagingHosts\",
        @"Software\CocCoc\Browser\NativeMessagingHosts\",
        @"Software\BraveSoftware\Brave-Browser\NativeMessagingHosts\",
        @"Software\Chromium\NativeMessagingHosts\",
    };
}
