using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace EvtaRo.Helpers
{
    public class WinHelper : IWinHelper
    {
        /// <summary>
        /// Window wait 30 s, mouse wait about 2 s, both polled every 128 ms.
        /// </summary>
        private const int WINDOW_WAIT_MILISECONDS = 30000;
        private const int MOUSE_WAIT_MILISECONDS = 2048;
        private const int POLL_MILISECONDS = 128;

        public void ResizeWindow(IntPtr hWnd, int width, int height)
        {
            var rect = GetWindowRect(width, height);
            SetWindowPos(hWnd, IntPtr.Zero, rect.X, rect.Y, rect.Width, rect.Height, Win32.SWP_SHOWWINDOW);
        }

        public Rectangle GetWindowRect(int width, int height)
        {
            // centered on the screen's working area, never larger than it
            var area = Screen.PrimaryScreen.WorkingArea;
            width = Math.Min(width, area.Width);
            height = Math.Min(height, area.Height);
            // Example: working area 1920x1040 at (0,0) with 1000x800 requested gives (460, 120,
            // 1000, 800). A width of 2500 is clamped to 1920 with x 0.
            return new Rectangle(area.X + (area.Width - width) / 2, area.Y + (area.Height - height) / 2, width, height);
        }

        /// <summary>
        /// Returns once the cursor has not moved across one 128 ms poll, or after roughly 2048 ms
        /// of continuous movement. There is always at least one sleep.
        /// </summary>
        public void WaitForStopMouseActivity()
        {
            var position = Cursor.Position;
            var stopwatch = Stopwatch.StartNew();
            do
            {
                Thread.Sleep(POLL_MILISECONDS);
                var newPosition = Cursor.Position;
                if (newPosition == position)
                {
                    return;
                }
                position = newPosition;
            }
            while (stopwatch.ElapsedMilliseconds < MOUSE_WAIT_MILISECONDS);
        }

        /// <summary>
        /// The process is started but not disposed here; the caller owns it.
        /// </summary>
        public Process RunProcessReturnHandle(string cmd, string args, string workingDir, bool isHidden)
        {
            var process = NewProcess(cmd, args, workingDir, isHidden);
            process.Start();
            return process;
        }

        public IntPtr RunProcess(string cmd, string args, string workingDir)
        {
            // Started hidden. The value returned is the process handle, not a window handle.
            return RunProcessReturnHandle(cmd, args, workingDir, true).Handle;
        }

        public IntPtr RunProcessWithWait(string cmd, string args, string workingDir)
        {
            var process = RunProcessReturnHandle(cmd, args, workingDir, true);
            // Blocks with no timeout until the process exits.
            process.WaitForExit();
            return process.Handle;
        }

        public List<string> RunProcessWithOutputAndTimeout(string cmd, string args, string workingDir, int timeoutInSeconds)
        {
            var output = new List<string>();
            using var process = NewProcess(cmd, args, workingDir, true);
            // Must be set before Start. Lines arrive on a thread-pool thread, hence the lock.
            process.StartInfo.RedirectStandardOutput = true;
            process.OutputDataReceived += (s, e) =>
            {
                // A null Data value marks the end of the stream and is dropped.
                if (e.Data != null)
                {
                    lock (output)
                    {
                        output.Add(e.Data);
                    }
                }
            };
            process.Start();
            process.BeginOutputReadLine();
            // For example, 30 gives 30000 ms. Values above about 2,147,483 seconds overflow int.
            if (!process.WaitForExit(timeoutInSeconds * 1000))
            {
                // Only this process is killed, not its children, and the output gathered so far is
                // lost with the exception.
                process.Kill();
                throw new TimeoutException($"{cmd} did not finish in {timeoutInSeconds} seconds");
            }
            process.WaitForExit(); // lets the output reader finish
            return output;
        }

        private static Process NewProcess(string cmd, string args, string workingDir, bool isHidden)
        {
            // UseShellExecute must be false for output redirection and for CreateNoWindow to work.
            // A null working directory becomes empty, which means the current directory.
            return new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = cmd,
                    Arguments = args,
                    WorkingDirectory = workingDir ?? string.Empty,
                    UseShellExecute = false,
                    CreateNoWindow = isHidden,
                    WindowStyle = isHidden ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal,
                }
            };
        }

        public IntPtr ShellExecute(string lpFile, string lpParameters)
        {
            return Win32.ShellExecute(IntPtr.Zero, "open", lpFile, lpParameters, null, Win32.SW_SHOWNORMAL);
        }

        public IntPtr ShellExecute(IntPtr hFrWnd, string jbDownloadFolder)
        {
            // The "explore" verb opens the folder in an Explorer window owned by hFrWnd.
            return Win32.ShellExecute(hFrWnd, "explore", jbDownloadFolder, null, null, Win32.SW_SHOWNORMAL);
        }

        public IntPtr GetProcessHandle(Process process)
        {
            // the process' first visible top-level window, once it has one
            var stopwatch = Stopwatch.StartNew();
            var hWnd = IntPtr.Zero;
            // Returns IntPtr.Zero if the process exits or 30 s pass with no visible window.
            while (hWnd == IntPtr.Zero && !process.HasExited && stopwatch.ElapsedMilliseconds < WINDOW_WAIT_MILISECONDS)
            {
                EnumWindows((h, l) =>
                {
                    Win32.GetWindowThreadProcessId(h, out var processId);
                    // The style is read as a 64-bit value, so the WS_VISIBLE mask works for either
                    // pointer width.
                    if (processId == process.Id && (GetWindowLongPtrW(h, Win32.GWL_STYLE).ToInt64() & Win32.WS_VISIBLE) != 0)
                    {
                        hWnd = h;
                        // Stops the enumeration at the first matching window.
                        return false;
                    }
                    return true;
                }, 0);
                if (hWnd == IntPtr.Zero)
                {
                    Thread.Sleep(POLL_MILISECONDS);
                }
            }
            return hWnd;
        }

        public int EnumWindows(Win32.EnumWindowsProc enumProc, int lParam) => Win32.EnumWindows(enumProc, lParam);

        public bool PostMessage(IntPtr hWnd, uint Msg, int wParam, int lParam) => Win32.PostMessage(hWnd, Msg, wParam, lParam);

        public int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount) => Win32.GetClassName(hWnd, lpClassName, nMaxCount);

        public int GetWindowText(IntPtr hWnd, StringBuilder text, int count) => Win32.GetWindowText(hWnd, text, count);

        public IntPtr GetWindowLongPtrW(IntPtr hWnd, int nIndex) => Win32.GetWindowLongPtrW(hWnd, nIndex);

        public IntPtr FindWindow(string lpClassName, string lpWindowName) => Win32.FindWindow(lpClassName, lpWindowName);

        public int ShGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr ppszPath) => Win32.SHGetKnownFolderPath(rfid, dwFlags, hToken, out ppszPath);

        public IntPtr GetForegroundWindow() => Win32.GetForegroundWindow();

        public int ShowWindow(IntPtr hWnd, int nCmdShow) => Win32.ShowWindow(hWnd, nCmdShow);

        public int SetForegroundWindow(IntPtr hWnd) => Win32.SetForegroundWindow(hWnd);

        public IntPtr SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int Y, int cx, int cy, int wFlags) => Win32.SetWindowPos(hWnd, hWndInsertAfter, x, Y, cx, cy, wFlags);

        public string MarshalPtrToStringUni(IntPtr ptr) => Marshal.PtrToStringUni(ptr);

        /// <summary>
        /// Pairs with ShGetKnownFolderPath to free the returned path buffer.
        /// </summary>
        public void MarshalFreeCoTaskMem(IntPtr ptr) => Marshal.FreeCoTaskMem(ptr);
    }
}
