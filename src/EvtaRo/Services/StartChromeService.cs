/*
 * Finds the web app's address, builds the launch URL with the local API port and any stored id
 * token, and opens it in a Chrome app window. Without a URL on the command line, the address comes
 * from the host API for the account code kept in the environment. Along the way it sets AppOrigin
 * and HasMfa on the shared AppSettings, which are read later by other services, SessionService
 * among them. A missing server address, a missing Chrome and a failed launch are logged and return
 * false.
 */
using EvtaRo.Helpers;
using EvtaRo.Models;
using Microsoft.Extensions.Options;
using Microsoft.Win32;

namespace EvtaRo.Services
{
    public class StartChromeService : IStartChromeService
    {
        private const string CHROME_APP_PATH_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe";
        private readonly ICommandLineService _commandLineService;
        private readonly IHostApiService _hostApiService;
        private readonly IEnvironmentHelper _environmentHelper;
        private readonly IJwtService _jwtService;
        private readonly IIdentityProviderService _identityProviderService;
        private readonly IWinHelper _winHelper;
        private readonly IChromeHelper _chromeHelper;
        private readonly IOptions<AppSettings> _appSettings;
        private readonly ILogger<StartChromeService> _logger;

        public StartChromeService(ICommandLineService commandLineService, IHostApiService hostApiService, IEnvironmentHelper environmentHelper, IJwtService jwtService, IIdentityProviderService identityProviderService,
            IWinHelper winHelper, IChromeHelper chromeHelper, IOptions<AppSettings> appSettings, ILogger<StartChromeService> logger)
        {
            _commandLineService = commandLineService;
            _hostApiService = hostApiService;
            _environmentHelper = environmentHelper;
            _jwtService = jwtService;
            _identityProviderService = identityProviderService;
            _winHelper = winHelper;
            _chromeHelper = chromeHelper;
            _appSettings = appSettings;
            _logger = logger;
        }

        public async Task<bool> StartChrome(int port)
        {
            var accountCode = _environmentHelper.GetAccountCodeFromEnvironmentVariable();
            var appUrl = _commandLineService.GetAppUrl();
            // An empty command-line URL means the address is looked up, and this flag is also
            // passed to ResizeChromeWindow.
            var redirectToWebserverApp = string.IsNullOrEmpty(appUrl);
            if (redirectToWebserverApp)
            {
                var webServerInfo = await _hostApiService.GetWebserverInfo(accountCode);
                // A null answer and an empty WebServerUri both end in the failure below.
                appUrl = webServerInfo?.WebServerUri;
                if (string.IsNullOrEmpty(appUrl))
                {
                    _logger.LogError("No web server address for this Client ID");
                    return false;
                }
            }
            // the web app's origin, the only one whose pages may call the API
            _appSettings.Value.AppOrigin = Uri.TryCreate(appUrl, UriKind.Absolute, out var appUri) ? appUri.GetLeftPart(UriPartial.Authority) : null;

            // where the id token is kept depends on whether the Client ID uses MFA
            _appSettings.Value.HasMfa = await _identityProviderService.GetMfaFlag(accountCode);
            // This read comes after HasMfa is set, the same flag SessionService used to pick the
            // variable when it saved the token.
            var idToken = await _jwtService.ReadIdToken();
            // The port is appended with '?' or '&' depending on whether the URL already has a
            // query, so ".../app" becomes ".../app?port=5000" and ".../app?x=1" becomes
            // ".../app?x=1&port=5000".
            var url = $"{appUrl}{(appUrl!.Contains("?") ? "&" : "?")}port={port}";
            if (!string.IsNullOrEmpty(idToken))
            {
                // Escaping keeps characters such as '+', '/' or '=' in the token from breaking the
                // query string.
                url += $"&idToken={Uri.EscapeDataString(idToken)}";
            }

            var chromePath = GetChromePath();
            // A path taken from settings must exist too; when it does not, the registry is not
            // tried.
            if (string.IsNullOrEmpty(chromePath) || !File.Exists(chromePath))
            {
                _logger.LogError("Chrome is not found");
                return false;
            }

            try
            {
                // The URL is wrapped in quotes so that Chrome receives --app and the URL as one
                // argument, and Chrome's own folder is used as the working directory.
                var chromeProcess = _winHelper.RunProcessReturnHandle(chromePath!, $"--app=\"{url}\"", Path.GetDirectoryName(chromePath), false);
                // The non-short-circuit '|' runs both TryParse calls, so width and height are both
                // definitely assigned. The window is maximized when either value is missing or not
                // a number, for example when only --width=800 is given.
                var maximize = !int.TryParse(_commandLineService.GetAppWidth(), out var width) | !int.TryParse(_commandLineService.GetAppHeight(), out var height);
                // Rectangle.Empty supplies zero values when the window is maximized; otherwise
                // GetWindowRect supplies the position and size.
                var rect = maximize ? Rectangle.Empty : _winHelper.GetWindowRect(width, height);
                _chromeHelper.ResizeChromeWindow(chromeProcess, redirectToWebserverApp, maximize, rect.X, rect.Y, rect.Width, rect.Height);
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, without the stack trace.
                _logger.LogError("Chrome did not start: " + ex.Message);
                return false;
            }

            return true;
        }

        // where Windows registers Chrome, unless a setting names it
        private string? GetChromePath()
        {
            // A configured path wins over the registry even when no file exists at that path.
            if (!string.IsNullOrEmpty(_appSettings.Value.ChromePath))
            {
                return _appSettings.Value.ChromePath;
            }

            // The machine-wide App Paths key is tried first and the per-user key only when it is
            // absent; 'using var' disposes whichever key was opened.
            using var key = Registry.LocalMachine.OpenSubKey(CHROME_APP_PATH_KEY) ?? Registry.CurrentUser.OpenSubKey(CHROME_APP_PATH_KEY);
            // The path is the key's default (unnamed) value, and the result is null when neither
            // key exists.
            return key?.GetValue(string.Empty)?.ToString();
        }
    }
}
