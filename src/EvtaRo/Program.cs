using EvtaRo.Models;
using EvtaRo.Services;
using Microsoft.AspNetCore;
using Microsoft.Extensions.Options;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;

namespace EvtaRo
{
    public static class Program
    {
        /// <summary>
        /// Only upgrade requests on this path are held as sockets; everything else goes on to MVC.
        /// </summary>
        private const string WEB_SOCKET_PATH = "/ws";

        /// <summary>
        /// The WinForms UI run by Application.Run needs a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            // The port differs per run, so it is logged and handed to MainForm.
            var port = GetFreePort();
            var host = WebHost.CreateDefaultBuilder()
                .UseContentRoot(AppDomain.CurrentDomain.BaseDirectory)
                .UseUrls($"http://127.0.0.1:{port}")
                .ConfigureServices((context, services) =>
                {
                    services.Configure<AppSettings>(context.Configuration.GetSection(nameof(AppSettings)));
                    FennotraBrowserDependencyRegistry.RegisterServices(services);
                    services.AddCors();
                    services.AddMvc();
                })
                .Configure(app =>
                {
                    // Registered ahead of CORS and MVC so socket requests on /ws never reach
                    // routing.
                    app.UseWebSockets();
                    app.Use(async (context, next) =>
                    {
                        if (context.Request.Path == WEB_SOCKET_PATH && context.WebSockets.IsWebSocketRequest)
                        {
                            // next is not called: the request ends only when the socket loop ends.
                            await KeepWebSocket(context, app.ApplicationServices.GetRequiredService<IWebSocketService>());
                        }
                        else
                        {
                            await next();
                        }
                    });
                    var appSettings = app.ApplicationServices.GetRequiredService<IOptions<AppSettings>>().Value;
                    // Only the configured AppOrigin may call cross-origin; all headers and methods
                    // are then allowed.
                    app.UseCors(policy => policy.SetIsOriginAllowed(origin => origin == appSettings.AppOrigin).AllowAnyHeader().AllowAnyMethod());
                    app.UseMvc();
                })
                .Build();
            // Start returns at once, leaving this thread free for the WinForms message loop.
            host.Start();

            var services = host.Services;
            var logger = services.GetRequiredService<ILogger<MainForm>>();
            logger.LogInformation($"Fennotra Browser API listens on http://127.0.0.1:{port}");

            var shutdownService = services.GetRequiredService<IShutdownService>();
            // An absent or non-numeric --wait leaves the shutdown delay unchanged.
            if (int.TryParse(services.GetRequiredService<ICommandLineService>().GetAppWait(), out var wait))
            {
                shutdownService.SetDelay(wait);
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var mainForm = new MainForm(
                services.GetRequiredService<IStartChromeService>(),
                services.GetRequiredService<IHostApiService>(),
                services.GetRequiredService<Helpers.IEnvironmentHelper>(),
                logger,
                port);
            // Set before Application.Run, which blocks until the main form closes.
            services.GetRequiredService<IFormManagerService>().SetMainForm(mainForm);
            Application.Run(mainForm);
        }

        /// <summary>
        /// Port 0 makes the OS assign a free loopback port, which is released again for the web
        /// host.
        /// </summary>
        private static int GetFreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // the web app's socket stays registered while it is open
        private static async Task KeepWebSocket(HttpContext context, IWebSocketService webSocketService)
        {
            // A fresh id per socket, so removal affects only this connection.
            var connectionId = Guid.NewGuid().ToString();
            var webSocket = await context.WebSockets.AcceptWebSocketAsync();
            webSocketService.AddConnection(connectionId, webSocket);
            try
            {
                // Received payloads are discarded; the loop only watches for a close.
                var buffer = new byte[4096];
                while (webSocket.State == WebSocketState.Open)
                {
                    var received = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    // Answering the close moves the state off Open, which ends the loop.
                    if (received.MessageType == WebSocketMessageType.Close)
                    {
                        await webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
                    }
                }
            }
            catch (WebSocketException)
            {
                // the page went away without closing its socket
            }
            finally
            {
                // Runs after a clean close and after an abrupt disconnect alike.
                webSocketService.RemoveConnection(connectionId, webSocket);
            }
        }
    }
}
