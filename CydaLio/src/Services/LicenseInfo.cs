#nullable enable
using System;

namespace CydaLio.Services;

/// <summary>Trạng thái bản quyền Windows mà WinLicense.Query đọc được.</summary>
public sealed class LicenseInfo
{
    /// <summary>Key gốc OEM lưu trong BIOS (OA3xOriginalProductKey); "" khi máy không có.</summary>
    public string BiosKey { get; set; } = "";
    /// <summary>Mô tả của key BIOS, ví dụ "[4.0] Professional OEM:DM"; KeyEdition đổi sang tên dễ đọc.</summary>
    public string BiosKeyDesc { get; set; } = "";
    /// <summary>5 ký tự cuối của key đang cài.</summary>
    public string Partial { get; set; } = "";
    /// <summary>Mô tả giấy phép, ví dụ "Windows(R) Operating System, OEM_DM channel".</summary>
    public string Description { get; set; } = "";
    /// <summary>LicenseStatus của SoftwareLicensingProduct; -1 khi chưa đọc được.</summary>
    public int Status { get; set; } = -1;
    public int ProductCount { get; set; }
    public bool Activated { get; set; }
    /// <summary>False khi không truy vấn được WMI.</summary>
    public bool WmiOk { get; set; } = true;

    /// <summary>Giấy phép Volume KMS (kênh VOLUME_KMSCLIENT). MAK and other volume kinds are not KMS.</summary>
    public bool IsKms => Description.Contains("VOLUME_KMS", StringComparison.OrdinalIgnoreCase);
}
