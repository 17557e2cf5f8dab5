using System.Runtime.InteropServices;

namespace Solmeto
{
    /// <summary>
    /// The Win32 functions, constants and structures the app calls directly.
    /// </summary>
    internal static class OSInterop
    {
        /// <summary>
        /// GWL_EXSTYLE is the extended-style index. Setting WS_EX_TOOLWINDOW there keeps a window
        /// off the taskbar and out of Alt+Tab.
        /// </summary>
        internal const int GWL_EXSTYLE = -20;
        internal const int WS_EX_TOOLWINDOW = 0x00000080;
        internal const int WH_KEYBOARD_LL = 13;
        /// <summary>
        /// A point outside every monitor maps to the nearest monitor instead of a null handle.
        /// </summary>
        internal const uint MONITOR_DEFAULTTONEAREST = 2;
        internal const int MDT_EFFECTIVE_DPI = 0;

        /// <summary>
        /// The callback a low-level keyboard hook calls for each key message.
        /// </summary>
        internal delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// A rectangle in device pixels, as Win32 lays it out.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// A point in device pixels, as Win32 lays it out.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct POINT
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// The KBDLLHOOKSTRUCT a low-level keyboard hook receives.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct LowLevelKeyboardInputEvent
        {
            /// <summary>
            /// The field order and sizes must match KBDLLHOOKSTRUCT: four 32-bit fields, then one
            /// pointer-sized field. IntPtr keeps that layout right in 32- and 64-bit processes.
            /// </summary>
            public int VirtualCode;
            public int HardwareScanCode;
            public int Flags;
            public int TimeStamp;
            public IntPtr AdditionalInformation;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        internal static extern int SetCurrentProcessExplicitAppUserModelID(string appID);

        /// <summary>
        /// The extended style is a 32-bit value, so the non-Ptr form reads and writes all of it.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
        internal static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
        internal static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool ClipCursor(ref RECT lpRect);

        /// <summary>
        /// Called with IntPtr.Zero to free the cursor.
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool ClipCursor(IntPtr lpRect);

        [DllImport("user32.dll")]
        internal static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        internal static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr lpdwProcessId);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, [MarshalAs(UnmanagedType.Bool)] bool fAttach);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// The high bit, which makes the short negative, means the key is down right now.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern short GetAsyncKeyState(int vKey);

        /// <summary>
        /// The caller must keep the delegate referenced for as long as the hook is installed. If it
        /// is collected, the native callback has nothing to call.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW", SetLastError = true)]
        internal static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool UnhookWindowsHookEx(IntPtr hhk);

        [DllImport("user32.dll")]
        internal static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr GetModuleHandle(string lpModuleName);

        [DllImport("user32.dll")]
        internal static extern IntPtr MonitorFromPoint(POINT pt, uint dwFlags);

        /// <summary>
        /// Returns an HRESULT, which is 0 on success. 96 dpi is 100%, so 144 gives a scale of 1.5.
        /// </summary>
        [DllImport("shcore.dll")]
        internal static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);
    }
}
