/*
 * Exits the process with code 0 once no open web socket has remained for a whole delay. Each
 * ConnectionRemoved event from IWebSocketService that leaves no open socket restarts a one-shot
 * timer. When the timer fires, the connections are checked again, so a socket opened during the
 * wait cancels the exit. StopMonitoring detaches the handler and stops any pending countdown.
 */
namespace EvtaRo.Services
{
    /// <summary>
    /// Ends the program a delay after the web app's last web socket closed, unless one opened meanwhile.
    /// </summary>
    public class ShutdownService : IShutdownService
    {
        private const int DEFAULT_DELAY_SECONDS = 10;
        private readonly IWebSocketService _webSocketService;
        private readonly ILogger<ShutdownService> _logger;
        /// <summary>
        /// AutoReset false makes the timer fire once per Start instead of repeating.
        /// </summary>
        private readonly System.Timers.Timer _shutdownTimer = new() { AutoReset = false };

        public ShutdownService(IWebSocketService webSocketService, ILogger<ShutdownService> logger)
        {
            _webSocketService = webSocketService;
            _logger = logger;
            SetDelay(DEFAULT_DELAY_SECONDS);
            _shutdownTimer.Elapsed += (s, e) =>
            {
                // This second check lets a socket that opened during the countdown keep the
                // program running.
                if (!_webSocketService.HasActiveConnections())
                {
                    _logger.LogInformation("No web app is connected, exiting");
                    Environment.Exit(0);
                }
            };
            _webSocketService.ConnectionRemoved += OnConnectionRemoved;
        }

        public void StopMonitoring()
        {
            _webSocketService.ConnectionRemoved -= OnConnectionRemoved;
            _shutdownTimer.Stop();
        }

        public void SetDelay(int seconds)
        {
            // Values below 1 are raised to 1 second, so 0 or -5 give 1000 ms and 2 gives 2000 ms.
            _shutdownTimer.Interval = Math.Max(seconds, 1) * 1000;
        }

        private void OnConnectionRemoved()
        {
            if (!_webSocketService.HasActiveConnections())
            {
                // Stop followed by Start restarts the countdown from the full interval, so a later
                // removal postpones the exit instead of shortening it.
                _shutdownTimer.Stop();
                _shutdownTimer.Start();
            }
        }
    }
}
