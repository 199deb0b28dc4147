namespace CydaLio.Services;

/// <summary>
/// Driver đồ họa bị reset / mất thiết bị GPU (TDR) trong lúc ép tải. <see cref="HResultCode"/>
/// giữ mã lý do của DXGI (GetDeviceRemovedReason) để ghi vào báo cáo.
/// </summary>
public sealed class GpuTdrException : Exception
{
    public int HResultCode { get; }

    public GpuTdrException(int hResultCode, string message) : base(message)
    {
        HResultCode = hResultCode;
    }
}
