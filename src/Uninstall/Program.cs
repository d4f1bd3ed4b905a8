/*
 * Reads a shared key=value config under the common application data folder to find the install
 * directory, then works in one of two modes. With "/clear_tmp" and a staging folder, it moves
 * staged package contents into the install directory, grants the world SID read/execute (full
 * control on Logs), deletes the staging folder, and then either launches an Update.exe whose
 * version differs or prunes unlisted files and month-old logs. Otherwise it uninstalls: it empties
 * the install directory except Uninstall.exe, removes an environment variable, schedules a delayed
 * delete of Uninstall.exe, drops matching uninstall registry entries through UpdateUninstall, and
 * rewrites the config without this application. Both modes finish by removing empty
 * subdirectories.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Diagnostics;
using System.Text;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Threading;

namespace Uninstall
{
    class Program
    {
        /// <summary>
        /// APPLICAION is the key looked up in, and removed from, Applications.cfg; JONASAPP is the
        /// DisplayName matched against uninstall registry entries.
        /// </summary>
        const string APPLICAION = "FennotraBrowser";
        const string JONASAPP = "Fennotra Browser";
        const string DISPLAY_NAME = JONASAPP;

        /// <summary>
        /// SendNotifyMessage returns without waiting for the receiving windows, so broadcasting the
        /// environment change cannot block this process.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool SendNotifyMessage(IntPtr hWnd, uint Msg, UIntPtr wParam, string lParam);
        const int HWND_BROADCAST = 0xffff;
        const uint WM_SETTINGCHANGE = 0x001A;

        static void Main(string[] args)
        {
            const string RELATIVE_PATH = "Fennotra Software\\Applications.cfg";

            Dictionary<string, string> appCfg = new Dictionary<string, string>();
            string appPath = string.Empty;

            // If the config file is missing or has no entry for this application, appPath stays
            // empty and later steps work with an empty install path.
            string appCfgFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), RELATIVE_PATH);
            if (File.Exists(appCfgFile))
            {
                if (File.Exists(appCfgFile))
                {
                    foreach (string line in File.ReadAllLines(appCfgFile))
                    {
                        // Splitting into at most two parts lets values contain '=':
                        // "FennotraBrowser=C:\a=b" gives the key "FennotraBrowser" and the value
                        // "C:\a=b". Lines without '=' are ignored, and a repeated key keeps its
                        // last value.
                        string[] lines = line.Split(new char[] { '=' }, 2);
                        if (lines.Count() > 1)
                        {
                            appCfg[lines[0].Trim()] = lines[1].Trim();
                        }
                    }
                }

                if (appCfg.ContainsKey(APPLICAION))
                {
                    appPath = appCfg[APPLICAION];
                }
            }


            // Update mode needs both the flag and a second argument naming the staging folder; any
            // other arguments, including "/clear_tmp" alone, fall through to uninstall mode.
            if ((null != args) && (args.Length > 1) && (args[0] == "/clear_tmp"))
			{
                bool autoUpdate = false;
                string thisExeFileName = Assembly.GetExecutingAssembly().Location;
                string updateDirPath = Path.GetDirectoryName(thisExeFileName);
                string updateExeFileName = Path.Combine(updateDirPath, "Update.exe");
                // autoUpdate becomes true only when an Update.exe sits beside this exe and its
                // file version differs in either direction; without that file it stays false.
                string thisVersion = FileVersionInfo.GetVersionInfo(thisExeFileName).FileVersion;

                if (File.Exists(updateExeFileName))
                {
                    string updateVsersion = FileVersionInfo.GetVersionInfo(updateExeFileName).FileVersion;
                    autoUpdate = thisVersion != updateVsersion;
                }

                string updateFrom = args[1];
                bool allMoved = true;
                if (Directory.Exists(updateFrom))
                {
                    // Expected layout is updateFrom\Packages\<package>\<entries>. GetDirectories
                    // throws if Packages is absent. Each package's direct subdirectories and files
                    // are moved into appPath and replace any existing entry of the same name.
                    string[] parentDirs = Directory.GetDirectories(updateFrom + "\\Packages");
                    Thread.Sleep(4096);

                    foreach (string item in parentDirs)
                    {
                        foreach (string dir in Directory.GetDirectories(item))
                        {
                            try
                            {
                                // With an empty appPath, Path.Combine returns only the entry name,
                                // so the destination becomes relative to the current directory.
                                string destination = Path.Combine(appPath, Path.GetFileName(dir));
                                if (Directory.Exists(destination))
                                {
                                    Directory.Delete(destination, true);
                                }
                                Directory.Move(dir, destination);
                            }
                            catch (Exception) { allMoved = false; }
                        }

                        foreach (string file in Directory.GetFiles(item))
                        {
                            string fName = Path.GetFileName(file);
                            try
                            {
                                string dstFile = Path.Combine(appPath, fName);
                                if (File.Exists(dstFile))
                                {
                                    File.Delete(dstFile);
                                }
                                File.Move(file, dstFile);
                            }
                            catch (Exception) { allMoved = false; }
                        }
                    }
                }
                try
                {
                    // Both grants walk down to every file. The first exception, such as a missing
                    // Logs folder, ends the remaining grants silently.
                    GrantDirAccess(appPath, FileSystemRights.ReadAndExecute);
                    GrantDirAccess(Path.Combine(appPath, "Logs"), FileSystemRights.FullControl);
                }
                catch (Exception) { }

                try
                {
                    //Delete temporary Update directory, unless it still holds files that could not be moved
                    if (allMoved && Directory.Exists(updateFrom))
                    {
                        Directory.Delete(updateFrom, true);
                    }
                }
                catch (Exception) { }

                // When versions differ, pruning is skipped and Update.exe is started with "/auto"
                // from its own folder, without waiting for it.
                if (autoUpdate)
                {
                    StartProcess(updateExeFileName, "/auto", updateDirPath);
                }
                else
                {
                    try
                    {
                        string cleanupFile = Path.Combine(appPath, "_repofiles.list");
                        if (File.Exists(cleanupFile))
                        {
                            // _repofiles.list holds paths relative to appPath, and they are
                            // compared case-sensitively with the relative names built below. An
                            // empty list turns off both file and log pruning.
                            var cleanupPaths = File.ReadAllLines(cleanupFile).ToList();
                            if (cleanupPaths.Any())
                            {
                                // These tool files are kept whether or not the list names them.
                                cleanupPaths.AddRange(new string[] { "7zDec.exe", "FileCoder.dll", "Uninstall.exe", "Update.exe", "_repository.list", "wia.lock", "wia.disabled" });
                                List<string> deleteingFiles = new List<string>();
                                string[] fList = Directory.GetFiles(appPath, "*.*", SearchOption.AllDirectories);
                                // kskip strips appPath and one separator. For example, appPath
                                // "C:\App" and the file "C:\App\bin\a.dll" give "bin\a.dll". This
                                // assumes appPath has no trailing backslash.
                                int kskip = appPath.Length + 1;
                                foreach (string fName in fList)
                                {
                                    var fn = fName.Substring(kskip);
                                    // Everything under Logs is left out here because logs are
                                    // pruned by age below.
                                    if (!fn.StartsWith("Logs\\"))
                                    {
                                        if (!cleanupPaths.Contains(fn))
                                        {
                                            deleteingFiles.Add(fName);
                                        }
                                    }
                                }

                                //Logs
                                var logsDir = Path.Combine(appPath, "Logs");
                                var logsFiles = Directory.Exists(logsDir) ? Directory.GetFiles(logsDir, "*.log") : new string[0];
                                // Log names are compared as whole paths against the prefix
                                // "<Logs>\yyyyMMdd." for the day one month back. A log named for
                                // an earlier day sorts below the prefix and is deleted. A log
                                // named for the cutoff day itself is longer than the prefix, sorts
                                // above it and is kept.
                                var lastMonthLogString = DateTime.Now.Date.AddMonths(-1).ToString("yyyyMMdd");
                                var lastMonthLogFileName = logsDir + @"\" + lastMonthLogString + ".";
                                foreach (string logFile in logsFiles)
                                {
                                    //if logFile < lastMonthLogFileName delete
                                    if (string.Compare(logFile, lastMonthLogFileName, true) < 0)
                                    {
                                        deleteingFiles.Add(logFile);
                                    }
                                }

                                foreach (string filePath in deleteingFiles)
                                {
                                    try
                                    {
                                        // Entries are already full paths, and Path.Combine returns
                                        // a rooted second argument unchanged, so appPath adds
                                        // nothing here.
                                        File.Delete(Path.Combine(appPath, filePath));
                                    }
                                    catch (Exception) { }
                                }
                            }
                        }
                    }
                    catch (Exception) { }
                }
            }
            else
            {
                // Uninstall removes only the top-level entries. Each subdirectory is deleted
                // recursively, and each file is deleted except the one ending in "\Uninstall.exe",
                // which is matched case-sensitively.
                if (!string.IsNullOrEmpty(appPath) && Directory.Exists(appPath))
                {
                    foreach (string dir in Directory.GetDirectories(appPath))
                    {
                        try
                        {
                            Directory.Delete(dir, true);
                        }
                        catch (Exception) { }
                    }

                    foreach (string file in Directory.GetFiles(appPath))
                    {
                        try
                        {
                            if (!file.EndsWith("\\Uninstall.exe"))
                            {
                                File.Delete(file);
                            }
                        }
                        catch (Exception) { }
                    }

                    //Remove Environment
                    using (RegistryKey pEnvKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Environment", true))
                    {
                        // The Environment key is opened writable. If it cannot be found, both the
                        // value removal and the broadcast are skipped.
                        if (null != pEnvKey)
                        {
                            // Passing false means an absent value raises no exception.
                            pEnvKey.DeleteValue("FennotraBrowserPath", false);
                            //Notifies all top-level windows that a system parameter has changed.
                            SendNotifyMessage((IntPtr)HWND_BROADCAST, WM_SETTINGCHANGE, (UIntPtr)0, "Environment");
                        }
                    }

                    if (appCfg.ContainsKey(APPLICAION))
                    {
                        appCfg.Remove(APPLICAION);
                    }

                    // The short 8.3 form keeps spaces out of the cmd line. GetShortPathName falls
                    // back to the long path if the API call fails.
                    string uninstallShortPath = GetShortPathName(Path.Combine(appPath, "Uninstall.exe"));
                    // The ping with -n 5 delays the del by about four seconds, which gives this
                    // process time to exit, since a running exe cannot be deleted. The desktop
                    // working directory keeps cmd from holding appPath open.
                    string delCmd = string.Format(@"/c ""ping 127.0.0.1 -n 5 > nul & del /s /q ""{0}""""", uninstallShortPath);
                    StartProcess("cmd.exe", delCmd, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
                }

                // This runs even when appPath is empty, because entries are matched by display
                // name alone.
                UpdateUninstall upu = new UpdateUninstall(JONASAPP, appPath);
                upu.DeleteAllUninstalls();

                // The config is rewritten sorted and without this application. Blank lines, lines
                // without '=' and duplicate keys are dropped, and the file is created if it was
                // missing.
                List<string> listApps = appCfg.Select(p => p.Key + "=" + p.Value).OrderBy(p => p).ToList();
                File.WriteAllLines(appCfgFile, listApps);
            }

            //removing the empty subdirectories recursively.
            if (Directory.Exists(appPath))
            {
                removeEmptyDir(appPath);
            }
        }

        /// <summary>
        /// Children are processed before their parent is checked, so a directory that held only
        /// empty subdirectories is removed too. rootDir itself is never deleted.
        /// </summary>
        private static void removeEmptyDir(string rootDir)
        {
            foreach (string directory in Directory.GetDirectories(rootDir))
            {
                removeEmptyDir(directory);
                if (Directory.GetFiles(directory).Length == 0 &&
                    Directory.GetDirectories(directory).Length == 0)
                {
                    Directory.Delete(directory, false);
                }
            }
        }

        /// <summary>
        /// An allow rule for the world SID is added alongside the existing rules, which are not
        /// replaced.
        /// </summary>
        private static void GrantDirAccess(string fullPath, FileSystemRights fsr)
        {
            GrantDirInfoAccess(new DirectoryInfo(fullPath), fsr);
        }

        private static void GrantDirInfoAccess(DirectoryInfo dInfo, FileSystemRights fsr)
        {
            DirectorySecurity dSecurity = dInfo.GetAccessControl();
            // NoPropagateInherit limits inheritance to direct children. The method therefore walks
            // every subdirectory and file itself and sets the rule on each one.
            dSecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                fsr, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
            dInfo.SetAccessControl(dSecurity);
            dInfo.GetDirectories().ToList().ForEach(d =>
            {
                GrantDirInfoAccess(d, fsr);
            });
            dInfo.GetFiles().ToList().ForEach(f =>
            {
                GrantFileInfoAccess(f, fsr);
            });
        }

        private static void GrantFileAccess(string fullPath, FileSystemRights fsr)
        {
            GrantFileInfoAccess(new FileInfo(fullPath), fsr);
        }

        private static void GrantFileInfoAccess(FileInfo dInfo, FileSystemRights fsr)
        {
            FileSecurity dSecurity = dInfo.GetAccessControl();
            // File rules carry no inheritance flags because files have no children.
            dSecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), fsr, AccessControlType.Allow));
            dInfo.SetAccessControl(dSecurity);
        }


        /// <summary>
        /// The process is started hidden and without the shell, and this method does not wait for
        /// it to finish.
        /// </summary>
        private static void StartProcess(string cmd, string args, string workingDir)
        {
            Process cmdProcess = new Process();
            cmdProcess.StartInfo = new ProcessStartInfo()
            {
                FileName = cmd,
                Arguments = args,
                WorkingDirectory = workingDir,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            cmdProcess.Start();
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int GetShortPathName(string path, StringBuilder shortPath, int shortPathLength);

        /// <summary>
        /// A zero result from the API means failure, and in that case the original path is returned
        /// unchanged.
        /// </summary>
        public static string GetShortPathName(string longPath)
        {
            StringBuilder builder = new StringBuilder(longPath.Length + 1);
            int result = GetShortPathName(longPath, builder, builder.Capacity);
            return (result == 0) ? longPath : builder.ToString();
        }
    }

    /// <summary>
    /// Deletes uninstall registry entries whose DisplayName exactly equals the given name, first
    /// under the current-user hive and then under the local-machine hive.
    /// </summary>
    public class UpdateUninstall
    {
        private const string DISPLAY_NAME = "DisplayName";
        private const string UNINSTALL_KEY = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
        private string _displayName;
        private string _appDir;

        public UpdateUninstall(string displayName, string appDir)
        {
            _displayName = displayName;
            _appDir = appDir;
        }

        public void DeleteAllUninstalls()
        {
            DeleteUninstall(Registry.CurrentUser);
            DeleteUninstall(Registry.LocalMachine);
        }

        /// <summary>
        /// Key paths are collected first and deleted afterwards, so the Uninstall key is not
        /// changed while its subkeys are being listed.
        /// </summary>
        private void DeleteUninstall(RegistryKey hRootKey)
        {
            foreach (var path in GetKeysToDelete(hRootKey))
            {
                hRootKey.DeleteSubKeyTree(path);
            }
        }

        private List<string> GetKeysToDelete(RegistryKey hKey)
        {
            var result = new List<string>();
            if (hKey != null)
            {
                var uninstallKey = hKey.OpenSubKey(UNINSTALL_KEY);
                if (uninstallKey != null)
                {
                    var subKeysNames = uninstallKey.GetSubKeyNames();
                    foreach (var key in subKeysNames)
                    {
                        var productKey = hKey.OpenSubKey(UNINSTALL_KEY + "\\" + key);
                        if (productKey != null)
                        {
                            // A missing DisplayName reads as an empty string, so it never matches
                            // a non-empty name. The comparison is exact and case-sensitive.
                            string appDisplayNeme = productKey.GetValue(DISPLAY_NAME, "").ToString();
                            if (appDisplayNeme == _displayName)
                            {
                                // The path is stored relative to the hive root, which is the form
                                // DeleteSubKeyTree on that root expects.
                                result.Add(UNINSTALL_KEY + "\\" + key);
                            }
                            productKey.Close();
                        }
                    }
                    uninstallKey.Close();
                }
            }
            return result;
        }
    }
}
