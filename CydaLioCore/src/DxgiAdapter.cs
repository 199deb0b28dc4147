namespace CydaLio.Core;

/// <summary>Thông tin card đồ họa từ DXGI: mã hãng, mã thiết bị và bộ nhớ.</summary>
public sealed record DxgiAdapter(string Name, uint VendorId, uint DeviceId, uint SubSysId, uint Revision,
    ulong DedicatedVideo, ulong DedicatedSystem, ulong SharedSystem);
