/*
 * Declares a COM interface that managed code uses to drive a native video window: its caption,
 * styles, state, palette, visibility, position, size, owner handle, message drain, border colour
 * and full-screen mode. Calls go through the vtable in the order the members are declared, so the
 * sequence must not be changed. With PreserveSig, every member returns the raw HRESULT as an int
 * instead of throwing, and getters hand their value back through an out parameter.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CydaLio.Views
{
    /// <summary>
    /// ComImport plus this Guid lets the runtime cast a COM object to this interface by querying
    /// for this identifier. InterfaceIsDual places these members after the IDispatch slots.
    /// </summary>
    [ComImport, Guid("56a868b4-0ad4-11ce-b03a-0020af0ba770"),
     InterfaceType(ComInterfaceType.InterfaceIsDual)]
    interface IVideoWindow
    {
        /// <summary>
        /// Failure comes back as a negative return value rather than an exception, so callers must
        /// check it.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int put_Caption([MarshalAs(UnmanagedType.BStr)] string v);

        /// <summary>
        /// The marshaler converts the returned BSTR into a managed string and releases the native
        /// copy.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int get_Caption([MarshalAs(UnmanagedType.BStr)] out string v);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int put_WindowStyle(int v);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int get_WindowStyle(out int v);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int put_WindowStyleEx(int v);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int get_WindowStyleEx(out int v);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int put_AutoShow(int v);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int get_AutoShow(out int v);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int put_WindowState(int v);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int get_WindowState(out int v);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int put_BackgroundPalette(int v);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int get_BackgroundPalette(out int v);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int put_Visible(int v);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int get_Visible(out int v);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int put_Left(int v);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int get_Left(out int v);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int put_Width(int v);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int get_Width(out int v);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int put_Top(int v);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int get_Top(out int v);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int put_Height(int v);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int get_Height(out int v);

        /// <summary>
        /// IntPtr stays pointer-sized, so the handle fits in both 32-bit and 64-bit processes.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int put_Owner(IntPtr v);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int get_Owner(out IntPtr v);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int put_MessageDrain(IntPtr v);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int get_MessageDrain(out IntPtr v);

        /// <summary>
        /// Here the getter comes before the setter, unlike the pairs above. Swapping them would
        /// shift both vtable slots.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int get_BorderColor(out int v);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int put_BorderColor(int v);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int get_FullScreenMode(out int v);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int put_FullScreenMode(int v);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetWindowForeground(int v);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int NotifyOwnerMessage(IntPtr hwnd, int msg, IntPtr wp, IntPtr lp);

        /// <summary>
        /// Sets left, top, width and height in one call instead of four separate puts.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetWindowPosition(int left, int top, int width, int height);
    }
}
