using System.Net.Http;
using System.Text.Json;

namespace CydaLio.Core
{
    /// <summary>
    /// Kiểm tra bản mới từ các nguồn cập nhật công khai (<see cref="UpdateSources.BaseUrls"/>, chỉ đọc).
    ///
    /// Đọc `version.json` lần lượt từ từng nguồn (nguồn lỗi thì bỏ qua)
    /// → lấy version cao nhất → dựng URL tải từ các nguồn có version đó,
    /// theo thứ tự ưu tiên của danh sách nguồn.
    ///
    /// File `version.json`:
    /// <code>
    /// {
    ///   "version": "2.0.2",
    ///   "file":    "CydaLio-2.0.2.exe",
    ///   "sha256":  "…",
    ///   "notes":   "…",
    ///   "page":    "https://…/"   // tuỳ chọn
    /// }
    /// </code>
    /// </summary>
    public static class UpdateChecker
    {
        // HttpClient dùng chung cho kiểm tra và tải bản cập nhật (timeout 20 giây).
        private static readonly HttpClient Http = CreateClient();

        private static HttpClient CreateClient()
        {
            var h = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            h.DefaultRequestHeaders.UserAgent.ParseAdd("CydaLio-Updater");
            return h;
        }

        private sealed record Manifest(Version Version, string File, string? Sha256, string? Notes, string? Page);

        /// <summary>
        /// Đọc version.json từ <b>tất cả</b> nguồn, chọn version cao nhất,
        /// trả UpdateInfo với danh sách URL tải theo thứ tự ưu tiên.
        /// </summary>
        public static async Task<UpdateCheckResult> CheckLatestAsync(CancellationToken ct = default)
        {
            try
            {
                // Đọc manifest lần lượt từ từng nguồn.
                var found = new List<(string Base, Manifest M)>();
                Exception? lastError = null;

                foreach (var b in UpdateSources.BaseUrls)
                {
                    try
                    {
                        var m = await ReadManifestAsync(b + "version.json?t=" + DateTime.Now.Ticks, ct);
                        found.Add((b, m));
                    }
                    catch (Exception ex) when (!ct.IsCancellationRequested)
                    {
                        lastError = ex; // 1 nguồn offline → bỏ qua, thử nguồn khác
                    }
                }

                if (found.Count == 0)
                    return new UpdateCheckResult(null,
                        "Không kết nối được nguồn cập nhật nào" + (lastError is null ? "." : $": {lastError.Message}"));

                // Chọn version cao nhất.
                var best = found.Max(f => f.M.Version);
                var cands = found.Where(f => f.M.Version == best).ToList();

                // Dùng manifest của nguồn đầu tiên có version cao nhất (file + sha giống
                // nhau giữa các mirror). Dựng URL tải cho mọi nguồn có version đó để
                // DownloadAsync thử lần lượt khi 1 nguồn lỗi.
                var first = cands[0];
                var urls = cands.Select(f => f.Base + Uri.EscapeDataString(first.M.File)).ToList();
                var primary = urls[0];

                var info = new UpdateInfo(
                    Version: best,
                    TagName: "v" + best,
                    PageUrl: first.M.Page ?? first.Base,
                    PublishedAt: null,
                    Notes: first.M.Notes ?? "",
                    AssetName: first.M.File,
                    AssetUrl: primary,
                    AssetSize: 0,
                    AssetUrls: urls,
                    Sha256: first.M.Sha256);

                return new UpdateCheckResult(info, null);
            }
            catch (OperationCanceledException)
            {
                return new UpdateCheckResult(null, "Đã hủy kiểm tra.");
            }
        }

        /// <summary>Đọc + validate version.json từ một URL.</summary>
        private static async Task<Manifest> ReadManifestAsync(string url, CancellationToken ct)
        {
            using var resp = await Http.GetAsync(url, ct);
            resp.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;
            var versionStr = Str(root, "version") ?? "";
            if (!Version.TryParse(versionStr.TrimStart('v', 'V'), out var v))
                throw new FormatException($"version không hợp lệ: \"{versionStr}\"");
            var file = Str(root, "file") ?? "";
            if (file.Length == 0)
                throw new FormatException("version.json thiếu trường \"file\"");
            return new Manifest(v, file, Str(root, "sha256"), Str(root, "notes"), Str(root, "page"));
        }

        private static string? Str(JsonElement e, string name)
            => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        /// <summary>
        /// Tải file cài đặt vào thư mục con "Download" của CydaLio (<see cref="TiDirs"/>)
        /// và kiểm SHA-256 nếu version.json có ghi.
        /// </summary>
        public static async Task<string> DownloadAsync(
            UpdateInfo info,
            IProgress<double>? progress = null,
            CancellationToken ct = default)
        {
            if (info.AssetName is null || info.AssetUrls.Count == 0)
                throw new InvalidOperationException("Bản phát hành không có file cài đặt.");

            // Tải vào thư mục con "Download" của CydaLio.
            var dir = TiDirs.Get("Download");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, info.AssetName);

            // Thử lần lượt các nguồn; nguồn lỗi thì chuyển sang nguồn kế tiếp.
            var tmp = path + ".part";
            Exception? lastErr = null;
            foreach (var url in info.AssetUrls)
            {
                try
                {
                    await DownloadToAsync(url, tmp, info.AssetSize, progress, ct);

                    if (!string.IsNullOrWhiteSpace(info.Sha256))
                    {
                        var hash = await Sha256Async(tmp, ct);
                        if (!string.Equals(hash, info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("File tải về không khớp SHA-256 trong version.json.");
                    }

                    File.Move(tmp, path, overwrite: true);
                    return path;
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    lastErr = ex;
                    try { File.Delete(tmp); } catch { }
                }
            }

            throw new IOException("Không tải được từ nguồn nào: " + (lastErr?.Message), lastErr);
        }

        /// <summary>Tải một URL về file tạm (có báo tiến độ). Lỗi thì ném.</summary>
        private static async Task DownloadToAsync(
            string url, string tmp, long expectedSize,
            IProgress<double>? progress, CancellationToken ct)
        {
            using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();
            var total = resp.Content.Headers.ContentLength ?? expectedSize;

            await using var src = await resp.Content.ReadAsStreamAsync(ct);
            await using var dst = File.Create(tmp);
            var buffer = new byte[81920];
            long read = 0;
            int n;
            while ((n = await src.ReadAsync(buffer, ct)) > 0)
            {
                await dst.WriteAsync(buffer.AsMemory(0, n), ct);
                read += n;
                if (total > 0) progress?.Report((double)read / total);
            }
        }

        private static async Task<string> Sha256Async(string path, CancellationToken ct)
        {
            await using var fs = File.OpenRead(path);
            var hash = await System.Security.Cryptography.SHA256.HashDataAsync(fs, ct);
            return Convert.ToHexString(hash);
        }
    }
}
