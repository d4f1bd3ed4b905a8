/*
 * Declares one operation that sizes and places the window of a given Chrome process.
 */
using System.Diagnostics;

namespace EvtaRo.Helpers
{
    public interface IChromeHelper
    {
        void ResizeChromeWindow(Process chromeProcess, bool redirectToWebserverApp, bool bMaximizeWindow, int x, int y, int width, int height);
    }
}
