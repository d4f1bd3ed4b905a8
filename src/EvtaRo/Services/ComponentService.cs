using EvtaRo.Helpers;
using EvtaRo.Models.RequestDtos;

namespace EvtaRo.Services
{
    /// <summary>
    /// Window and shell actions on Chrome windows and on local utility programs.
    /// </summary>
    public class ComponentService : IComponentService
    {
        private const string UTILITIES_FOLDER = "utilities";
        private const string PDF_CREATOR = "FennotraPdfCreator.exe";
        private const string DISABLE_EXTENSION_TITLE = "Disable developer mode extensions";
        private const string NONE_URL_KEY = "FennotraNoneUrl";
        private readonly IWinHelper _winHelper;
        private readonly IFileSystemHelper _fileSystemHelper;
        private readonly IEnvironmentHelper _environmentHelper;
        private readonly IRemoteResourcesService _remoteResourcesService;
        private readonly ILogger<ComponentService> _logger;

        public ComponentService(IWinHelper winHelper, IFileSystemHelper fileSystemHelper, IEnvironmentHelper environmentHelper, IRemoteResourcesService remoteResourcesService, ILogger<ComponentService> logger)
        {
            _winHelper = winHelper;
            _fileSystemHelper = fileSystemHelper;
            _environmentHelper = environmentHelper;
            _remoteResourcesService = remoteResourcesService;
            _logger = logger;
        }

        // Chrome's prompt to disable developer mode extensions, closed for the user
        public void CloseDisableExtension()
        {
            // Looked up by window class and title; nothing happens when the prompt is not open.
            var hWnd = _winHelper.FindWindow(Win32.CHROME_WINDOW_CLASS, DISABLE_EXTENSION_TITLE);
            if (hWnd != IntPtr.Zero)
            {
                // PostMessage only queues WM_CLOSE and does not wait for the window to go away.
                _winHelper.PostMessage(hWnd, Win32.WM_CLOSE, 0, 0);
            }
        }

        public void CloseMe(FindMeRequestDto data)
        {
            var hWnd = FindChromeWindow(data.Title);
            if (hWnd != IntPtr.Zero)
            {
                _winHelper.PostMessage(hWnd, Win32.WM_CLOSE, 0, 0);
            }
        }

        public bool SetNoneUrl(SetNoneUrlRequestDto data)
        {
            // Always reports success; a null Url stores an empty string.
            _environmentHelper.SetUserEnvironmentVariable(NONE_URL_KEY, data.Url ?? string.Empty);
            return true;
        }

        public bool SetWndSize(SetWindowSizeRequestDto data)
        {
            var hWnd = FindChromeWindow(data.Title);
            if (hWnd == IntPtr.Zero)
            {
                return false;
            }

            // Width and Height are passed on without range checks.
            _winHelper.ResizeWindow(hWnd, data.Width, data.Height);
            return true;
        }

        public bool FindMe(FindMeRequestDto data)
        {
            var hWnd = FindChromeWindow(data.Title);
            if (hWnd == IntPtr.Zero)
            {
                return false;
            }

            // Restored first so a minimized window does not come to the front still minimized.
            _winHelper.ShowWindow(hWnd, Win32.SW_RESTORE);
            _winHelper.SetForegroundWindow(hWnd);
            return true;
        }

        public void ActionShowDownloads()
        {
            // The current foreground window is passed as the owner handle for the shell call.
            _winHelper.ShellExecute(_winHelper.GetForegroundWindow(), _remoteResourcesService.GetDownloadFolder());
        }

        public void ShowFennotraPdfCreator()
        {
            var pdfCreator = _fileSystemHelper.PathCombine(_fileSystemHelper.GetLocalFolder(), UTILITIES_FOLDER, PDF_CREATOR);
            // Started with the utilities folder that holds the executable as its working
            // directory.
            _winHelper.RunProcess(pdfCreator, string.Empty, _fileSystemHelper.GetDirectoryName(pdfCreator));
        }

        private IntPtr FindChromeWindow(string? title)
        {
            // A null title throws instead of reaching the window lookup.
            var windowTitle = title ?? throw new InvalidOperationException("Title parameter is missing");
            var hWnd = _winHelper.FindWindow(Win32.CHROME_WINDOW_CLASS, windowTitle);
            _logger.LogInformation($"Window '{windowTitle}' {(hWnd == IntPtr.Zero ? "is not found" : "is found")}");
            return hWnd;
        }
    }
}
