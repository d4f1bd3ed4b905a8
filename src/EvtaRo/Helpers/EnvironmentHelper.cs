using Microsoft.Win32;
using System.Reflection;

namespace EvtaRo.Helpers
{
    public class EnvironmentHelper : IEnvironmentHelper
    {
        private const string ACCOUNT_CODE_KEY = "FennotraAccountCode";
        private const string USER_ENVIRONMENT_KEY = @"Environment";
        /// <summary>
        /// Registry keys that hold persisted environment variables: per user under HKCU,
        /// machine-wide under HKLM.
        /// </summary>
        private const string MACHINE_ENVIRONMENT_KEY = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";

        public string[] GetCommandLineArgs() => Environment.GetCommandLineArgs();

        public string GetUsername() => Environment.UserName;

        public string GetUserProfileFolder() => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        public string GetApplicationDataFolder() => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        public string GetEnvironmentVariable(string key) => Environment.GetEnvironmentVariable(key);

        /// <summary>
        /// Reads the registry rather than the process environment, so a value saved earlier in this
        /// session is found without a restart.
        /// </summary>
        public string GetAccountCodeFromEnvironmentVariable() => GetUserEnvironmentVariable(ACCOUNT_CODE_KEY);

        public void SetAccountCodeToUserEnvironmentVariable(string accountCode) => SetUserEnvironmentVariable(ACCOUNT_CODE_KEY, accountCode);

        public string GetMachineEnvironmentVariable(string key)
        {
            using var env = Registry.LocalMachine.OpenSubKey(MACHINE_ENVIRONMENT_KEY);
            // A missing key or value gives an empty string, never null.
            return env?.GetValue(key)?.ToString() ?? string.Empty;
        }

        public string GetUserEnvironmentVariable(string key)
        {
            using var env = Registry.CurrentUser.OpenSubKey(USER_ENVIRONMENT_KEY);
            return env?.GetValue(key)?.ToString() ?? string.Empty;
        }

        public void SetUserEnvironmentVariable(string key, string value)
        {
            using var env = Registry.CurrentUser.CreateSubKey(USER_ENVIRONMENT_KEY);
            // CreateSubKey opens the key, creating it if absent. The value is written as a plain
            // string, and the running process' own environment is not changed.
            env.SetValue(key, value, RegistryValueKind.String);
        }

        public void ThreadSleep(int miliSeconds) => Thread.Sleep(miliSeconds);

        public Version GetAssemblyVersion() => Assembly.GetExecutingAssembly().GetName().Version;

        public string GetUerProfileFolderPath() => GetUserProfileFolder();
    }
}
