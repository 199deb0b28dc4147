namespace CydaLio.Core;

/// <summary>Thông tin một bản CydaLio mới được đăng lên GitHub Releases.</summary>
public sealed record UpdateInfo(
    Version Version,
    string TagName,
    string PageUrl,
    DateTime? PublishedAt,
    string Notes,
    string? AssetName,
    string? AssetUrl,
    long AssetSize,
    IReadOnlyList<string> AssetUrls,
    string? Sha256 = null)
{
    /// <summary>So với bản đang chạy; chuỗi phiên bản không đọc được thì coi như không mới hơn.</summary>
    public bool IsNewerThan(string currentVersion)
        => System.Version.TryParse(currentVersion, out var current) && Version > current;
}

/// <summary>Kết quả một lần dò bản mới trên máy chủ.</summary>
public sealed record UpdateCheckResult(UpdateInfo? Info, string? Error);
