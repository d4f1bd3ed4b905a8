/*
 * Declares window, process, shell and marshalling operations, most named after Win32 and Marshal
 * calls, so callers reach native window handling through one interface. It covers starting
 * processes with or without waiting, or with captured output under a timeout; finding and
 * enumerating windows; reading class names and titles; and showing, focusing and positioning
 * windows. It also covers resolving known folders and freeing the memory they return.
 */
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace EvtaRo.Helpers
{
    public interface IWinHelper
    {
        void ResizeWindow(IntPtr hWnd, int width, int height);
        Rectangle GetWindowRect(int width, int height);
        void WaitForStopMouseActivity();
        Process RunProcessReturnHandle(string cmd, string args, string workingDir, bool isHidden);
        IntPtr RunProcess(string cmd, string args, string workingDir);
        IntPtr RunProcessWithWait(string cmd, string args, string workingDir);
        /// <summary>
        /// The timeout is given in seconds, and the collected output comes back as a list of
        /// strings.
        /// </summary>
        List<string> RunProcessWithOutputAndTimeout(string cmd, string args, string workingDir, int timeoutInSeconds);
        IntPtr ShellExecute(string lpFile, string lpParameters);
        IntPtr ShellExecute(IntPtr hFrWnd, string jbDownloadFolder);
        IntPtr GetProcessHandle(Process process);
        /// <summary>
        /// Each window found is passed to the Win32.EnumWindowsProc callback.
        /// </summary>
        int EnumWindows(Win32.EnumWindowsProc enumProc, int lParam);
        bool PostMessage(IntPtr hWnd, uint Msg, int wParam, int lParam);
        int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);
        int GetWindowText(IntPtr hWnd, StringBuilder text, int count);
        IntPtr GetWindowLongPtrW(IntPtr hWnd, int nIndex);
        IntPtr FindWindow(string lpClassName, string lpWindowName);
        /// <summary>
        /// The path comes back as an unmanaged pointer in ppszPath; it is read with
        /// MarshalPtrToStringUni and must then be released with MarshalFreeCoTaskMem.
        /// </summary>
        int ShGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr ppszPath);
        IntPtr GetForegroundWindow();
        int ShowWindow(IntPtr hWnd, int nCmdShow);
        int SetForegroundWindow(IntPtr hWnd);
        IntPtr SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int Y, int cx, int cy, int wFlags);
        string MarshalPtrToStringUni(IntPtr ptr);
        void MarshalFreeCoTaskMem(IntPtr ptr);
    }
}
