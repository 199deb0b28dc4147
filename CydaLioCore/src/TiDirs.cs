namespace CydaLio.Core;

/// <summary>
/// Thư mục báo cáo/file tạm của CydaLio - đặt riêng vào một ổ dữ liệu
/// người dùng tự chọn, mặc định là ổ cứng D: nếu có, không thì ổ hệ thống.
/// </summary>
public static class TiDirs
{
    private const string DriveSetting = "OutputDrive";

    /// <summary>Ổ gốc hiện tại, ví dụ "D:\".</summary>
    public static string RootDrive
    {
        get
        {
            // A saved drive that is not ready (an unplugged disk, for example) falls back to the
            // default without changing the setting.
            var saved = AppSettings.GetString(DriveSetting);
            if (!string.IsNullOrWhiteSpace(saved) && IsUsable(saved))
            {
                return saved;
            }

            return DefaultDrive();
        }
        set
        {
            // Only ready drives are stored, so an unusable choice is rejected rather than saved.
            if (!IsUsable(value))
            {
                throw new InvalidOperationException($"Ổ {value} không sẵn sàng để lưu file.");
            }

            AppSettings.SetString(DriveSetting, value);
        }
    }

    /// <summary>Thư mục gốc CydaLio đặt tại ổ đã chọn, ví dụ "D:\CydaLio".</summary>
    public static string Root => System.IO.Path.Combine(RootDrive, "CydaLio");

    /// <summary>Trả về (và tạo mới nếu chưa có) thư mục con bên dưới Root.</summary>
    public static string Get(string subFolder)
    {
        var dir = System.IO.Path.Combine(Root, subFolder);
        System.IO.Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Thư mục lưu báo cáo. Chạy dạng Portable thì gom hết vào thư mục dữ liệu
    /// của bản Portable - không lưu ra ổ khác của máy đang dùng.
    /// </summary>
    public static string Report(string subFolder)
    {
        if (!Portable.IsOn)
        {
            return Get(subFolder);
        }

        var dir = System.IO.Path.Combine(Portable.DataDir, subFolder);
        System.IO.Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Danh sách ổ đĩa có thể lưu file (chỉ ổ cứng/ổ rời đã sẵn sàng).</summary>
    public static IReadOnlyList<string> AvailableDrives()
        => System.IO.DriveInfo.GetDrives()
            .Where(d => d.IsReady && (d.DriveType == System.IO.DriveType.Fixed || d.DriveType == System.IO.DriveType.Removable))
            .Select(d => d.Name)
            .ToList();

    private static string DefaultDrive()
    {
        const string dDrive = @"D:\";
        // D: is chosen only when it is a ready fixed disk; a removable or optical D: falls back to
        // the system drive.
        if (IsUsable(dDrive) && new System.IO.DriveInfo(dDrive).DriveType == System.IO.DriveType.Fixed)
        {
            return dDrive;
        }

        // Takes the root of the Windows system folder, for example "C:\". "C:\" is used only if
        // that has no root.
        return System.IO.Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
    }

    private static bool IsUsable(string drive)
    {
        try
        {
            // An invalid drive name makes DriveInfo throw ArgumentException, which counts as
            // unusable.
            return new System.IO.DriveInfo(drive).IsReady;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
