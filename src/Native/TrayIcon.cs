/*
 * Puts one icon in the notification area and reports clicks on it. A hidden HwndSource window owns
 * the icon and receives the shell's callbacks. The constructor registers the TaskbarCreated
 * message, hooks WndProc, takes the process's small icon and adds it. WndProc then turns the
 * callback into the LeftClick, DoubleClick and RightClick events and adds the icon again when the
 * taskbar is recreated. ShowMenu shows a native popup menu owned by the same window. Dispose
 * deletes the icon, then frees the icon handle and the window.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace BlockWorkspaceLE.Native;

/// <summary>Notification-area icon with left/right-click callbacks.</summary>
public sealed class TrayIcon : IDisposable
{
    /// <summary>
    /// The sequential Unicode layout mirrors the shell's structure, and cbSize, taken from
    /// Marshal.SizeOf, tells the shell how many fields are present.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATA
    {
        public int cbSize;
        public nint hWnd;
        public uint uID, uFlags, uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public uint dwState, dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public uint uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(uint msg, ref NOTIFYICONDATA data);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint ExtractIconEx(string file, int index, out nint large, out nint small, uint count);
    [DllImport("user32.dll")] private static extern bool DestroyIcon(nint h);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string name);

    private const int WM_APP = 0x8000;
    /// <summary>
    /// Values from WM_APP upward are private to the application, so this id can't clash with system
    /// messages. The shell sends it with the mouse message in lParam.
    /// </summary>
    private const int CallbackMessage = WM_APP + 1;
    private const int WM_LBUTTONUP = 0x0202, WM_LBUTTONDBLCLK = 0x0203, WM_RBUTTONUP = 0x0205;
    private const uint NIM_ADD = 0, NIM_DELETE = 2;
    private const uint NIF_MESSAGE = 1, NIF_ICON = 2, NIF_TIP = 4;

    private readonly HwndSource window;
    private readonly nint icon;
    private readonly string tip;
    /// <summary>
    /// RegisterWindowMessage gives the same id to every process that registers this name, which
    /// lets the shell's broadcast be recognised here.
    /// </summary>
    private readonly uint taskbarCreated;
    /// <summary>
    /// This is true only when NIM_ADD succeeded, so Dispose only deletes an icon that was added.
    /// </summary>
    private bool added;

    public event Action? LeftClick;
    public event Action? DoubleClick;
    public event Action? RightClick;

    public TrayIcon(string tooltip)
    {
        tip = tooltip;
        taskbarCreated = RegisterWindowMessage("TaskbarCreated");
        // A window with zero size and no style is never seen. It exists only to receive messages.
        window = new HwndSource(new HwndSourceParameters("BWShackTray") { Width = 0, Height = 0, WindowStyle = 0 });
        window.AddHook(WndProc);
        // The app's own small icon; the large one is not needed.
        ExtractIconEx(Environment.ProcessPath ?? "", 0, out nint large, out icon, 1);
        // Only the small handle is kept, in icon, and Dispose frees it. The large one is freed at
        // once.
        if (large != 0) DestroyIcon(large);
        Add();
    }

    public nint Handle => window.Handle;

    private void Add()
    {
        var nid = Data();
        nid.uFlags = NIF_ICON | NIF_TIP | NIF_MESSAGE;
        nid.uCallbackMessage = CallbackMessage;
        nid.hIcon = icon;
        nid.szTip = tip;
        added = Shell_NotifyIcon(NIM_ADD, ref nid);
    }

    /// <summary>
    /// hWnd together with uID 1 identifies this icon to the shell, so add and delete both build
    /// their data here.
    /// </summary>
    private NOTIFYICONDATA Data() => new()
    {
        cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
        hWnd = window.Handle,
        uID = 1,
    };

    private nint WndProc(nint h, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == CallbackMessage)
        {
            // The low word of lParam holds the mouse message. A double click's mouse sequence also
            // contains button-up messages, so LeftClick fires alongside DoubleClick.
            switch ((int)lParam & 0xFFFF)
            {
                case WM_LBUTTONUP: LeftClick?.Invoke(); break;
                case WM_LBUTTONDBLCLK: DoubleClick?.Invoke(); break;
                case WM_RBUTTONUP: RightClick?.Invoke(); break;
            }
            // Only the callback message is marked handled. Every other message goes on to default
            // processing.
            handled = true;
        }
        else if (msg == taskbarCreated)
            Add();     // explorer restarted — the tray forgot us, re-add
        return 0;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }
    [DllImport("user32.dll")] private static extern nint CreatePopupMenu();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool AppendMenu(nint menu, uint flags, nuint id, string? text);
    [DllImport("user32.dll")]
    private static extern int TrackPopupMenuEx(nint menu, uint flags, int x, int y, nint hwnd, nint tpm);
    [DllImport("user32.dll")] private static extern bool DestroyMenu(nint menu);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern bool PostMessage(nint hwnd, int msg, nint w, nint l);
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT p);
    private const uint MF_STRING = 0, MF_SEPARATOR = 0x0800, TPM_RETURNCMD = 0x100, TPM_RIGHTBUTTON = 0x2, TPM_BOTTOMALIGN = 0x20;
    private const int WM_NULL = 0;

    /// <summary>Shows a small popup menu at the cursor; item i calls actions[i]. The clicked
    /// window must be in the foreground or the menu won't close when clicking elsewhere.</summary>
    public void ShowMenu(params (string Text, Action Run)[] items)
    {
        var m = CreatePopupMenu();
        try
        {
            for (int i = 0; i < items.Length; i++)
            {
                if (i > 0) AppendMenu(m, MF_SEPARATOR, 0, null);
                // Command ids start at 1 because TrackPopupMenuEx returns 0 when the menu is
                // dismissed. Item i gets id i+1, and cmd-1 maps the id back to the item.
                AppendMenu(m, MF_STRING, (nuint)(i + 1), items[i].Text);
            }
            GetCursorPos(out var p);
            SetForegroundWindow(window.Handle);
            // TPM_RETURNCMD makes the call block until the menu closes and return the chosen id
            // instead of posting WM_COMMAND. TPM_BOTTOMALIGN puts the menu's bottom edge at the
            // cursor, so it opens upward.
            int cmd = TrackPopupMenuEx(m, TPM_RETURNCMD | TPM_RIGHTBUTTON | TPM_BOTTOMALIGN, p.X, p.Y, window.Handle, 0);
            PostMessage(window.Handle, WM_NULL, 0, 0);   // dismiss if it didn't close on its own
            // The action runs after the menu has closed. Because DestroyMenu is in finally, the
            // menu is freed even if the action throws.
            if (cmd >= 1 && cmd <= items.Length) items[cmd - 1].Run?.Invoke();
        }
        finally { DestroyMenu(m); }
    }

    public void Dispose()
    {
        // The icon is deleted before the window is disposed, because the delete is addressed by
        // that window's handle.
        if (added) { var nid = Data(); Shell_NotifyIcon(NIM_DELETE, ref nid); added = false; }
        if (icon != 0) DestroyIcon(icon);
        window.Dispose();
    }
}
