using System.Diagnostics;
using System.Runtime.InteropServices;

namespace CydaLio.Services;

/// <summary>Bàn phím / chuột giả lập cho SimEngine (SendInput, SetCursorPos).</summary>
internal static class Input
{
    public const ushort VK_CONTROL = 0x11;
    const ushort VK_RETURN = 0x0D, VK_TAB = 0x09;
    const uint INPUT_KEYBOARD = 1, KEYEVENTF_KEYUP = 0x0002, KEYEVENTF_UNICODE = 0x0004;

    // INPUT phải đủ cỡ của union lớn nhất (MOUSEINPUT), nếu không SendInput từ chối cbSize.
    [StructLayout(LayoutKind.Sequential)]
    struct INPUT { public uint type; public InputUnion u; }
    [StructLayout(LayoutKind.Explicit)]
    struct InputUnion { [FieldOffset(0)] public MOUSEINPUT mi; [FieldOffset(0)] public KEYBDINPUT ki; }
    [StructLayout(LayoutKind.Sequential)]
    struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public IntPtr dwExtraInfo; }
    [StructLayout(LayoutKind.Sequential)]
    struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public IntPtr dwExtraInfo; }

    [DllImport("user32.dll", SetLastError = true)] static extern uint SendInput(uint n, INPUT[] inputs, int size);
    [DllImport("user32.dll")] static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll")] static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hwnd);
    [DllImport("user32.dll")] static extern bool IsWindow(IntPtr hwnd);
    [DllImport("user32.dll")] static extern bool IsIconic(IntPtr hwnd);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hwnd, int cmd);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);

    static INPUT Key(ushort vk, ushort scan, uint flags)
        => new INPUT { type = INPUT_KEYBOARD, u = new InputUnion { ki = new KEYBDINPUT { wVk = vk, wScan = scan, dwFlags = flags } } };

    static void Send(params INPUT[] list) => SendInput((uint)list.Length, list, Marshal.SizeOf<INPUT>());

    /// <summary>Gõ một ký tự (Unicode, gõ được tiếng Việt); '\n' = Enter, '\t' = Tab.</summary>
    public static void Char(char c)
    {
        if (c == '\r') return;
        if (c == '\n' || c == '\t')
        {
            ushort vk = c == '\n' ? VK_RETURN : VK_TAB;
            Send(Key(vk, 0, 0), Key(vk, 0, KEYEVENTF_KEYUP));
            return;
        }
        Send(Key(0, c, KEYEVENTF_UNICODE), Key(0, c, KEYEVENTF_UNICODE | KEYEVENTF_KEYUP));
    }

    /// <summary>Tổ hợp phím, ví dụ Ctrl+W.</summary>
    public static void Chord(ushort mod, ushort vk)
        => Send(Key(mod, 0, 0), Key(vk, 0, 0), Key(vk, 0, KEYEVENTF_KEYUP), Key(mod, 0, KEYEVENTF_KEYUP));

    /// <summary>Đưa chuột tới một điểm ngẫu nhiên trên màn hình chính (không bấm).</summary>
    public static void MoveMouse(Random rnd)
    {
        int w = GetSystemMetrics(0), h = GetSystemMetrics(1);   // SM_CXSCREEN, SM_CYSCREEN
        if (w > 0 && h > 0) SetCursorPos(w / 8 + rnd.Next(w * 3 / 4), h / 8 + rnd.Next(h * 3 / 4));
    }

    public static IntPtr Foreground() => GetForegroundWindow();

    /// <summary>Đưa hwnd lên trên cùng; true khi nó đang là cửa sổ nhận phím.</summary>
    public static bool Focus(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero || !IsWindow(hwnd)) return false;
        if (GetForegroundWindow() == hwnd) return true;
        if (IsIconic(hwnd)) ShowWindow(hwnd, 9);   // SW_RESTORE
        if (!SetForegroundWindow(hwnd))
        {
            // Windows chỉ cho đổi cửa sổ trên cùng khi vừa có phím bấm: nhấn nhả Alt rồi thử lại.
            Send(Key(0x12, 0, 0), Key(0x12, 0, KEYEVENTF_KEYUP));   // VK_MENU
            SetForegroundWindow(hwnd);
        }
        return GetForegroundWindow() == hwnd;
    }

    /// <summary>Tên tiến trình sở hữu cửa sổ ("" nếu không đọc được).</summary>
    public static string OwnerName(IntPtr hwnd)
    {
        try
        {
            if (hwnd == IntPtr.Zero) return "";
            GetWindowThreadProcessId(hwnd, out uint pid);
            using var p = Process.GetProcessById((int)pid);
            return p.ProcessName;
        }
        catch { return ""; }
    }

    /// <summary>Tắt tiến trình sở hữu cửa sổ (Notepad đã mở để gõ, không lưu).</summary>
    public static void KillOwner(IntPtr hwnd)
    {
        try
        {
            if (hwnd == IntPtr.Zero || !IsWindow(hwnd)) return;
            GetWindowThreadProcessId(hwnd, out uint pid);
            using var p = Process.GetProcessById((int)pid);
            p.Kill();
        }
        catch { }
    }
}
