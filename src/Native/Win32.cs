using System;
using System.Runtime.InteropServices;
using System.Text;

namespace BlockWorkspaceLE.Native;

/// <summary>
/// Fallbacks for behavior WPF can't express: click-through drop targets and window ordering.
/// </summary>
internal static class Win32
{
    public const int GWL_EXSTYLE = -20;
    public const int WS_EX_TRANSPARENT = 0x00000020;
    public const int WS_EX_TOOLWINDOW = 0x00000080;
    public const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010;
    public const int WM_WINDOWPOSCHANGING = 0x0046;
    public struct WINDOWPOS { public nint hwnd, hwndInsertAfter; public int x, y, cx, cy; public uint flags; }

    [DllImport("user32.dll")] public static extern int GetWindowLong(nint hWnd, int index);
    [DllImport("user32.dll")] public static extern int SetWindowLong(nint hWnd, int index, int value);
    [DllImport("user32.dll")]
    public static extern bool SetWindowPos(nint hWnd, nint after, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT p);

    /// <summary>
    /// HWND_* values are the special insert-after handles used by SetWindowPos for z-order
    /// placement.
    /// </summary>
    public static readonly nint HWND_BOTTOM = new(1);
    public static readonly nint HWND_TOPMOST = new(-1);
    public static readonly nint HWND_TOP = new(0);
    public static readonly nint HWND_NOTOPMOST = new(-2);

    /// <summary>True when the given key or mouse button is down.</summary>
    public static bool IsButtonDown(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;
    public const int VK_LBUTTON = 1, VK_RBUTTON = 2;
    [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int vk);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern nint FindWindow(string? className, string? windowName);
    [DllImport("user32.dll")] public static extern nint GetWindow(nint hWnd, uint cmd);
    [DllImport("user32.dll")] public static extern nint GetTopWindow(nint hWnd);
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(nint hWnd);
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(nint hWnd);
    [DllImport("user32.dll")] public static extern bool IsIconic(nint hWnd);
    [DllImport("user32.dll")] public static extern bool ShowWindow(nint hWnd, int cmd);
    public const uint GW_HWNDNEXT = 2, GA_ROOT = 2;
    public const int SW_SHOWNOACTIVATE = 4, SW_RESTORE = 9;

    /// <summary>True when the cursor is over one of our own windows.</summary>
    public static bool IsOwnWindowUnderCursor()
    {
        if (!GetCursorPos(out var p)) return false;
        nint h = WindowFromPoint(p);
        if (h == 0) return false;
        // Child controls are mapped to their top-level window before checking the owning process.
        h = GetAncestor(h, GA_ROOT);
        GetWindowThreadProcessId(h, out uint pid);
        // Any window of this process counts, including popups and tool windows.
        return (int)pid == Environment.ProcessId;
    }

    /// <summary>True when the window under the cursor is topmost, other than the
    /// Start menu or search.</summary>
    public static bool IsTopmostUnderCursor()
    {
        if (!GetCursorPos(out var p)) return false;
        nint h = WindowFromPoint(p);
        if (h == 0) return false;
        h = GetAncestor(h, GA_ROOT);
        // Non-topmost windows are rejected before the process lookup, which is the costlier step.
        if ((GetWindowLong(h, GWL_EXSTYLE) & WS_EX_TOPMOST) == 0) return false;
        GetWindowThreadProcessId(h, out uint pid);
        // The Start menu and search are topmost OS windows that don't count.
        try
        {
            // Process lookup can throw if the process has exited; then the window is counted as
            // topmost.
            string name = System.Diagnostics.Process.GetProcessById((int)pid).ProcessName;
            if (name is "StartMenuExperienceHost" or "SearchHost" or "SearchApp") return false;
        }
        catch { }
        return true;
    }

    /// <summary>True when a fullscreen topmost window of another process is in the
    /// foreground and covers the screen.</summary>
    public static bool IsFullScreenOverlayInFront()
    {
        nint h = GetForegroundWindow();
        if (h == 0) return false;
        GetWindowThreadProcessId(h, out uint pid);
        // Our own windows never count as an overlay, even when topmost and fullscreen.
        if ((int)pid == Environment.ProcessId) return false;        // our own
        if ((GetWindowLong(h, GWL_EXSTYLE) & WS_EX_TOPMOST) == 0) return false;
        if (!GetWindowRect(h, out var r)) return false;
        // Compared against the primary screen's size only; a window on another monitor does not
        // match.
        return r.Left <= 0 && r.Top <= 0 &&
               r.Right >= GetSystemMetrics(SM_CXSCREEN) &&
               r.Bottom >= GetSystemMetrics(SM_CYSCREEN);
    }

    /// <summary>True when the cursor is over the desktop itself — its window, or any icon
    /// on it.</summary>
    public static bool IsDesktopUnderCursor()
    {
        if (!GetCursorPos(out var p)) return false;
        nint h = WindowFromPoint(p);
        if (h == 0) return false;
        h = GetAncestor(h, GA_ROOT);
        // Class names are compared exactly; both desktop host classes count.
        var cls = new StringBuilder(64);
        // A failed call leaves the buffer empty, which matches neither class and yields false.
        GetClassName(h, cls, cls.Capacity);
        string name = cls.ToString();
        return name == "Progman" || name == "WorkerW";
    }

    /// <summary>True when a window is one of the desktop windows.</summary>
    public static bool IsDesktopWindowClass(nint h)
    {
        var cls = new StringBuilder(32);
        GetClassName(h, cls, cls.Capacity);
        string name = cls.ToString();
        return name == "Progman" || name == "WorkerW";
    }

    public const int SM_CXSCREEN = 0, SM_CYSCREEN = 1;
    [DllImport("user32.dll")] public static extern bool GetWindowRect(nint hWnd, out RECT r);
    [DllImport("user32.dll")] public static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] public static extern nint GetForegroundWindow();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetClassName(nint hWnd, StringBuilder name, int max);
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int Left, Top, Right, Bottom; }

    /// <summary>Moves the taskbar above topmost windows.</summary>
    public static void RaiseTaskbar()
    {
        nint tb = FindWindow("Shell_TrayWnd", null);
        // Only z-order changes; position and size are kept and focus is not taken.
        if (tb != 0) SetWindowPos(tb, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT { public int X, Y; }
    [DllImport("user32.dll")] public static extern nint WindowFromPoint(POINT p);
    [DllImport("user32.dll")] public static extern nint GetAncestor(nint hWnd, uint flags);
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(nint hWnd, out uint pid);

    /// <summary>Extended style bit of a topmost window.</summary>
    public const int WS_EX_TOPMOST = 0x00000008;

    // Keystrokes sent with keybd_event (Win+M).
    public const byte VK_LWIN = 0x5B, VK_M = 0x4D;
    /// <summary>
    /// Each key needs a matching key-up event or it stays logically pressed.
    /// </summary>
    public const uint KEYEVENTF_KEYUP = 0x0002;
    [DllImport("user32.dll")]
    public static extern void keybd_event(byte vk, byte scan, uint flags, nuint extra);
}
