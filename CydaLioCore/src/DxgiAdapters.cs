/*
 * Lists the physical GPU adapters by calling DXGI's COM interfaces directly through their vtables.
 * Read creates a factory, walks its adapters by index, reads each one's description, and turns
 * every non-software adapter into a DxgiAdapter. Method turns a vtable slot into a callable
 * delegate, and Release frees each COM pointer in finally blocks.
 */
using System.Runtime.InteropServices;

namespace CydaLio.Core;

/// <summary>
/// Đọc danh sách GPU qua DXGI — gọi COM trực tiếp thay cho lớp WMI Win32_VideoController.
/// </summary>
public static class DxgiAdapters
{
    [DllImport("dxgi.dll", PreserveSig = true)]
    private static extern int CreateDXGIFactory1(ref Guid riid, out IntPtr factory);

    /// <summary>Liệt kê các adapter vật lý (bỏ qua adapter phần mềm WARP...).</summary>
    public static List<DxgiAdapter> Read()
    {
        var list = new List<DxgiAdapter>();
        var iid = new Guid("770aae78-f26f-4dba-a829-253c83d1b387"); // IDXGIFactory1
        // Any nonzero HRESULT or a null factory yields an empty list rather than an exception.
        if (CreateDXGIFactory1(ref iid, out var factory) != 0 || factory == IntPtr.Zero)
            return list;
        try
        {
            var enumAdapters1 = Method<EnumAdapters1Fn>(factory, 12); // slot 12 = EnumAdapters1
            // At most 16 adapters are read, and the loop stops at the first failed index, which is
            // also how the end of enumeration shows up.
            for (uint i = 0; i < 16; i++)
            {
                if (enumAdapters1(factory, i, out var adapter) != 0 || adapter == IntPtr.Zero) break;
                try
                {
                    var getDesc = Method<GetDesc1Fn>(adapter, 10); // slot 10 = GetDesc1
                    // The continue still runs the finally block, so a failed description call does
                    // not leak the adapter.
                    if (getDesc(adapter, out var d) != 0) continue;
                    if ((d.Flags & 0x2) != 0) continue; // cờ SOFTWARE — bỏ qua
                    list.Add(new DxgiAdapter(d.Description.Trim(), d.VendorId, d.DeviceId,
                        d.SubSysId, d.Revision,
                        (ulong)d.DedicatedVideoMemory, (ulong)d.DedicatedSystemMemory,
                        (ulong)d.SharedSystemMemory));
                }
                finally { Release(adapter); }
            }
        }
        finally { Release(factory); }
        return list;
    }

    private static T Method<T>(IntPtr comObject, int slot) where T : Delegate
    {
        var vtbl = Marshal.ReadIntPtr(comObject);
        // The vtable holds one pointer per method, so the offset is slot times pointer size; for
        // example, slot 12 on 64-bit is byte 96.
        var fn = Marshal.ReadIntPtr(vtbl, slot * IntPtr.Size);
        return Marshal.GetDelegateForFunctionPointer<T>(fn);
    }

    private static void Release(IntPtr comObject)
    {
        var release = Method<ReleaseFn>(comObject, 2); // slot 2 = Release
        release(comObject);
    }

    /// <summary>
    /// The fields are marshalled in declaration order, so this order and these sizes must match the
    /// native structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DXGI_ADAPTER_DESC1
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Description;
        public uint VendorId, DeviceId, SubSysId, Revision;
        public nuint DedicatedVideoMemory, DedicatedSystemMemory, SharedSystemMemory;
        public uint LuidLow;
        public int LuidHigh;
        public uint Flags;
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int EnumAdapters1Fn(IntPtr self, uint index, out IntPtr adapter);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetDesc1Fn(IntPtr self, out DXGI_ADAPTER_DESC1 desc);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate uint ReleaseFn(IntPtr self);
}
