/*
 * Registers the application's helpers and services with the dependency injection container in one
 * static call, which has to run before the service provider is built. Singleton services are
 * shared for the whole application, transient helpers are created anew on each resolve, and scoped
 * services get one instance per scope.
 */
using EvtaRo.Helpers;
using EvtaRo.Services;
using Microsoft.Extensions.DependencyInjection;

namespace EvtaRo
{
	public class FennotraBrowserDependencyRegistry
	{
		public static void RegisterServices(IServiceCollection services)
		{
			services.AddSingleton<IChromeHelper, ChromeHelper>();
			services.AddTransient<IEnvironmentHelper, EnvironmentHelper>();
			services.AddTransient<IFileSystemHelper, FileSystemHelper>();
			services.AddTransient<IHashingHelper, HashingHelper>();
			services.AddSingleton<IWinHelper, WinHelper>();
			services.AddSingleton<ICommandLineService, CommandLineService>();
			services.AddSingleton<IStartChromeService, StartChromeService>();
			services.AddSingleton<IHostApiService, HostApiService>();
			services.AddSingleton<IIdentityProviderService, IdentityProviderService>();
			services.AddSingleton<IFormManagerService, FormManagerService>();
			services.AddScoped<IComponentService, ComponentService>();
			services.AddScoped<IPrintService, PrintService>();
			services.AddScoped<IRemoteResourcesService, RemoteResourcesService>();
			services.AddScoped<IFileSystemService, FileSystemService>();
			services.AddSingleton<ISessionService, SessionService>();
			services.AddScoped<IMailService, MailService>();
			services.AddSingleton<IJwtService, JwtService>();
			services.AddSingleton<IWebSocketService, WebSocketService>();
			services.AddSingleton<IShutdownService, ShutdownService>();
			// Registers IHttpClientFactory, so services can take HttpClient instances from the
			// factory.
			services.AddHttpClient();
		}
	
    }
}
