using CydaLio.Core;

namespace CydaLio.Views;

/// <summary>
/// Thư mục nội bộ của CydaLio (bổ trợ tải video, bản cache links.json...): %LocalAppData%\CydaLio,
/// chế độ USB thì nằm trong CydaLio_Data cạnh CydaLio.exe.
/// </summary>
internal static class SetupDirs
{
    public static string DefaultRoot => Portable.IsOn
        ? Portable.DataDir
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CydaLio");

    /// <summary>Bổ trợ tải video (yt-dlp, ffmpeg, deno).</summary>
    public static string VideoTools => Path.Combine(DefaultRoot, "VideoTools");

    /// <summary>Bản cache links.json (danh sách ISO, phần đóng góp).</summary>
    public static string LinksCache => Path.Combine(DefaultRoot, "links.json");

    /// <summary>Ẩn các thư mục nội bộ đã có để người dùng khỏi xóa nhầm. Gọi từ luồng nào cũng được, không ném lỗi.</summary>
    public static void HideKnown()
    {
        // links.json stays visible: Windows refuses to overwrite a hidden file with File.Create,
        // which would break the cache refresh.
        try
        {
            var di = new DirectoryInfo(VideoTools);
            // Only an existing folder is touched; nothing is created here.
            if (di.Exists && (di.Attributes & FileAttributes.Hidden) == 0)
                di.Attributes |= FileAttributes.Hidden;
        }
        catch { }
    }
}
