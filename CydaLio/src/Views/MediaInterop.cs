/*
 * Declares managed views of DirectShow COM interfaces, each bound to its interface ID. They cover
 * graph building, capture-graph rendering, device-category enumeration, property-bag reading,
 * run/pause/stop control and video size queries. The runtime calls these methods by vtable slot in
 * declaration order, counted after IUnknown, or after IDispatch for the dual interfaces. Methods
 * must therefore keep their native order, and only trailing ones may be left out.
 */
using System.Runtime.InteropServices;

namespace CydaLio.Views;

[ComImport, Guid("56a868a9-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IGraphBuilder
{
	[PreserveSig] int AddFilter([In] IBaseFilter filter, [In, MarshalAs(UnmanagedType.LPWStr)] string name);
}

/// <summary>
/// A DirectShow filter. Only passed along to AddFilter and RenderStream, never called, so no
/// method is declared (the leading run here is empty).
/// </summary>
[ComImport, Guid("56a86895-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IBaseFilter
{
}

[ComImport, Guid("56a868b1-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
internal interface IMediaControl
{
	/// <summary>
	/// PreserveSig returns the raw HRESULT instead of throwing, so callers must test the result
	/// themselves; a negative value means failure.
	/// </summary>
	[PreserveSig] int Run();
	[PreserveSig] int Pause();
	[PreserveSig] int Stop();
}

[ComImport, Guid("29840822-5B84-11D0-BD3B-00A0C911CE86"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ICreateDevEnum
{
	[PreserveSig] int CreateClassEnumerator([In] ref Guid clsid, [Out] out System.Runtime.InteropServices.ComTypes.IEnumMoniker e, int flags);
}

[ComImport, Guid("56a868b5-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
internal interface IBasicVideo
{
	[PreserveSig] int get_AvgTimePerFrame(out double v);
	[PreserveSig] int get_BitRate(out int v);
	[PreserveSig] int get_BitErrorRate(out int v);
	[PreserveSig] int get_VideoWidth(out int v);
	[PreserveSig] int get_VideoHeight(out int v);
}

[ComImport, Guid("93E5A4E0-2D50-11d2-ABFA-00A0C9C6E38D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ICaptureGraphBuilder2
{
	[PreserveSig] int SetFiltergraph([In] IGraphBuilder graph);
	[PreserveSig] int GetFiltergraph([Out] out IntPtr graph);
	/// <summary>
	/// These two hold their vtable slots with bare pointer parameters; removing either would shift
	/// RenderStream onto the wrong native method.
	/// </summary>
	[PreserveSig] int SetOutputFileName(IntPtr type, IntPtr file, IntPtr mux, IntPtr sink);
	[PreserveSig] int FindInterface(IntPtr cat, IntPtr type, IntPtr filter, IntPtr riid, IntPtr obj);
	[PreserveSig] int RenderStream([In] ref Guid category, [In] ref Guid type, [In, MarshalAs(UnmanagedType.IUnknown)] object source, [In] IBaseFilter compressor, [In] IBaseFilter renderer);
}

[ComImport, Guid("55272A00-42CB-11CE-8135-00AA004BB851"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPropertyBag
{
	/// <summary>
	/// The value is marshaled from a VARIANT into an object.
	/// </summary>
	[PreserveSig] int Read([MarshalAs(UnmanagedType.LPWStr)] string name, [MarshalAs(UnmanagedType.Struct)] out object val, IntPtr errorLog);
}
