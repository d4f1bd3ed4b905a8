using System.Diagnostics;

namespace EvtaRo.Helpers
{
    public class ChromeHelper : IChromeHelper
    {
        private readonly IWinHelper _winHelper;

        public ChromeHelper(IWinHelper winHelper)
        {
            _winHelper = winHelper;
        }

        /// <summary>
        /// Waits through GetProcessHandle for a visible window and changes nothing if none appears.
        /// Maximizing ignores x, y, width and height.
        /// </summary>
        public void ResizeChromeWindow(Process chromeProcess, bool redirectToWebserverApp, bool bMaximizeWindow, int x, int y, int width, int height)
        {
            var hWnd = _winHelper.GetProcessHandle(chromeProcess);
            if (hWnd == IntPtr.Zero)
            {
                return;
            }

            if (bMaximizeWindow)
            {
                _winHelper.ShowWindow(hWnd, Win32.SW_MAXIMIZE);
            }
            else
            {
                // Placed at x, y with the given size; the window is brought to the front in both
                // branches.
                _winHelper.SetWindowPos(hWnd, IntPtr.Zero, x, y, width, height, Win32.SWP_SHOWWINDOW);
            }
            _winHelper.SetForegroundWindow(hWnd);
        }
    }
}
