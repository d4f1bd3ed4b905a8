using EvtaRo.Helpers;
using EvtaRo.Models;

namespace EvtaRo.Services
{
    public class CommandLineService : ICommandLineService
    {
        private readonly IEnvironmentHelper _environmentHelper;

        public CommandLineService(IEnvironmentHelper environmentHelper)
        {
            _environmentHelper = environmentHelper;
        }

        public string GetAppHeight() => GetArgument(StartArgs.HEIGHT);

        public string GetAppName() => GetArgument(StartArgs.APP);

        public string GetAppToClose() => GetArgument(StartArgs.CLOSE);

        public string GetAppUrl() => GetArgument(StartArgs.URL);

        public string GetAppWait() => GetArgument(StartArgs.WAIT);

        public string GetAppWidth() => GetArgument(StartArgs.WIDTH);

        // arguments come as --name=value (--path="%1" from the file association); empty when absent
        private string GetArgument(StartArgs startArg)
        {
            // Example: StartArgs.WAIT gives "--wait="; "--WAIT=30" also matches because the
            // comparison ignores case.
            var prefix = $"--{startArg.ToString().ToLowerInvariant()}=";
            // Only the first matching argument counts; later repeats are ignored.
            var argument = _environmentHelper.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            return argument?.Substring(prefix.Length).Trim('"') ?? string.Empty;
        }
    }
}
