using System.Runtime.InteropServices;
using System.Text;

namespace EvtaRo.Helpers
{
    /// <summary>
    /// P/Invoke declarations for user32 and shell32. The constants are the Windows API values
    /// passed to these calls.
    /// </summary>
    public static class Win32
    {
        public const int SW_SHOWNORMAL = 1;
        public const int SW_MAXIMIZE = 3;
        public const int SW_RESTORE = 9;
        public const int SWP_SHOWWINDOW = 0x0040;
        public const uint WM_CLOSE = 0x0010;
        public const int GWL_STYLE = -16;
        /// <summary>
        /// Masked against the GWL_STYLE bits to tell whether a window is visible.
        /// </summary>
        public const long WS_VISIBLE = 0x10000000L;
        public const string CHROME_WINDOW_CLASS = "Chrome_WidgetWin_1";

        /// <summary>
        /// Returning false stops the enumeration early; returning true continues it.
        /// </summary>
        public delegate bool EnumWindowsProc(IntPtr hWnd, int lParam);

        [DllImport("user32.dll")]
        public static extern int EnumWindows(EnumWindowsProc enumProc, int lParam);

        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr hWnd, uint Msg, int wParam, int lParam);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int count);

        /// <summary>
        /// The W entry point is exported only by 64-bit user32, so calling it requires a 64-bit
        /// process.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr GetWindowLongPtrW(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr FindWindow(string? lpClassName, string? lpWindowName);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        public static extern int ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        public static extern int SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int Y, int cx, int cy, int wFlags);

        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        /// <summary>
        /// A return value above 32 means success; smaller values are error codes.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr ShellExecute(IntPtr hwnd, string lpOperation, string lpFile, string? lpParameters, string? lpDirectory, int nShowCmd);

        /// <summary>
        /// ppszPath is allocated by the shell and must be freed with CoTaskMemFree after it is
        /// read.
        /// </summary>
        [DllImport("shell32.dll")]
        public static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr ppszPath);
    }
}
