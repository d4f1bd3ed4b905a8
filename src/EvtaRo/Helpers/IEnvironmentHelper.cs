/*
 * Puts environment access behind one interface: command-line arguments, user and folder paths,
 * environment variables at process, machine and user scope, account code storage, the assembly
 * version and thread sleep.
 */
namespace EvtaRo.Helpers
{
    public interface IEnvironmentHelper
    {
        string[] GetCommandLineArgs();
        string GetUsername();
        string GetUserProfileFolder();
        string GetApplicationDataFolder();
        string GetEnvironmentVariable(string key);
        /// <summary>
        /// The account code is read from an environment variable, and the matching setter writes it
        /// at user scope.
        /// </summary>
        string GetAccountCodeFromEnvironmentVariable();
        void SetAccountCodeToUserEnvironmentVariable(string accountCode);
        string GetMachineEnvironmentVariable(string key);
        string GetUserEnvironmentVariable(string key);
        void SetUserEnvironmentVariable(string key, string value);
        void ThreadSleep(int miliSeconds);
        Version GetAssemblyVersion();
        string GetUerProfileFolderPath();
    }
}
