/*
 * Declares the P/Invoke signatures and matching struct layouts the launcher uses from user32,
 * shell32, shcore and dwmapi. The class holds no state, and each method passes its arguments
 * straight to the Windows export of the same name.
 */
using System;
using System.Runtime.InteropServices;

// The Windows calls the launcher makes for its window and for the one already open.
static class Native
{
    /// <summary>
    /// These are the ShowWindow command values: 0 hides the window, and 9 brings a minimised or
    /// maximised window back to its normal size and place.
    /// </summary>
    public const int SW_HIDE = 0;
    public const int SW_RESTORE = 9;

    /// <summary>
    /// Sequential layout keeps the fields in declared order, so the marshalled struct matches the
    /// Win32 struct field for field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int Left, Top, Right, Bottom; }

    /// <summary>
    /// The five POINTs are in the order Windows fills them for WM_GETMINMAXINFO, so the order must
    /// not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MINMAXINFO { public POINT ptReserved, ptMaxSize, ptMaxPosition, ptMinTrackSize, ptMaxTrackSize; }

    /// <summary>
    /// Mirrors the WINDOWPOS that WM_WINDOWPOSCHANGING and WM_WINDOWPOSCHANGED point to.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WINDOWPOS
    {
        public IntPtr hwnd, hwndInsertAfter;
        public int x, y, cx, cy;
        public uint flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct APPBARDATA
    {
        /// <summary>
        /// SHAppBarMessage expects cbSize to hold Marshal.SizeOf of this struct before the call.
        /// </summary>
        public uint cbSize;
        public IntPtr hWnd;
        public uint uCallbackMessage, uEdge;
        public RECT rc;
        public IntPtr lParam;
    }

    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr hWnd);
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")] public static extern bool IsZoomed(IntPtr hWnd);
    [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr hWnd, int cmdShow);
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] public static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] public static extern bool ReleaseCapture();
    /// <summary>
    /// The high-order bit of the result is set while the key is down, so a negative short means
    /// pressed.
    /// </summary>
    [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr hWnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] public static extern IntPtr MonitorFromPoint(POINT pt, uint flags);
    /// <summary>
    /// Returns an HRESULT, where 0 is S_OK; the dpi values are only filled on success.
    /// </summary>
    [DllImport("shcore.dll")] public static extern int GetDpiForMonitor(IntPtr monitor, int dpiType, out uint dpiX, out uint dpiY);
    /// <summary>
    /// Returns an HRESULT; size is the byte size of value, which is 4 for an int.
    /// </summary>
    [DllImport("dwmapi.dll")] public static extern int DwmSetWindowAttribute(IntPtr hWnd, int attribute, ref int value, int size);
    [DllImport("shell32.dll")] public static extern IntPtr SHAppBarMessage(uint message, ref APPBARDATA data);
}
