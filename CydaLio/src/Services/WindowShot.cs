using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CydaLio.Core;

namespace CydaLio.Services;

/// <summary>Chụp cửa sổ CydaLio thành PNG (để gửi báo lỗi, chép, lưu).</summary>
public static class WindowShot
{
    /// <summary>Thư mục lưu ảnh khi bấm "Lưu ảnh".</summary>
    public static string SaveDir => TiDirs.Report("AnhChup");

    /// <summary>Vẽ lại cửa sổ ra file PNG trong thư mục tạm. null nếu không chụp được.</summary>
    public static string? Capture(Window window)
    {
        try
        {
            if (window.ActualWidth < 1 || window.ActualHeight < 1) return null;
            var dpi = VisualTreeHelper.GetDpi(window);
            int w = (int)Math.Ceiling(window.ActualWidth * dpi.DpiScaleX);
            int h = (int)Math.Ceiling(window.ActualHeight * dpi.DpiScaleY);
            // The window is drawn over its theme background: with a Mica/Acrylic backdrop the
            // window itself is transparent and the PNG would have see-through areas.
            // Render accumulates, so the background goes in first and the window on top of it.
            var background = new DrawingVisual();
            using (var dc = background.RenderOpen())
                dc.DrawRectangle(window.TryFindResource("ApplicationBackgroundBrush") as Brush ?? Brushes.White, null,
                    new Rect(0, 0, window.ActualWidth, window.ActualHeight));
            var bmp = new RenderTargetBitmap(w, h, dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            bmp.Render(background);
            bmp.Render(window);

            var dir = Portable.TempDir("shots");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, $"CydaLio_{DateTime.Now:yyyyMMdd_HHmmss}.png");
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bmp));
            using (var fs = File.Create(path)) png.Save(fs);
            return path;
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex, "Chụp cửa sổ");
            return null;
        }
    }

    /// <summary>Chép ảnh vào clipboard (dán được vào Zalo, Word...). false nếu lỗi.</summary>
    public static bool CopyToClipboard(string path)
    {
        try
        {
            // OnLoad reads the whole file now, so the PNG is not kept open after this call.
            var img = new BitmapImage();
            img.BeginInit();
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.UriSource = new Uri(path, UriKind.Absolute);
            img.EndInit();
            Clipboard.SetImage(img);
            return true;
        }
        catch
        {
            return false; // clipboard đang bị ứng dụng khác giữ, hoặc file đã mất
        }
    }

    /// <summary>Chép ảnh sang <see cref="SaveDir"/>, trả về đường dẫn đã lưu. Lỗi thì ném.</summary>
    public static string SaveCopy(string path)
    {
        var dest = Path.Combine(SaveDir, Path.GetFileName(path));
        File.Copy(path, dest, true);
        return dest;
    }
}
