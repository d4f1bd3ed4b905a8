/*
 * Drives the install progress page. PerformInstall runs every step synchronously on the UI thread
 * and calls MovePrBar after each one, so the bar advances and the dispatcher repaints. Bundled
 * resources are unpacked into a staging folder under the temp path. Each package folder may run
 * pre-install commands from its setup.json and is then moved into the install folder or the shared
 * Common folder. After that, the code records the install path in a machine environment variable
 * and a shared config file, widens folder permissions and registers a file association through
 * MakeAssociation. All external tools run through RunCmd, whose output reaches the day's log
 * through log once _logFile is set.
 */
using SetupUtilities;
using Setup.Properties;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using Microsoft.Win32;
using System;
using System.ServiceProcess;
using System.Linq;
using System.Text;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Threading;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace Setup
{
    /// <summary>
    /// Interaction logic for UserControl3.xaml
    /// </summary>
    public partial class UserControl3 : UserControl
    {
        /// <summary>
        /// Set by PerformInstall; until then log writes nothing, so output from ExecUpdater or
        /// SetupUpdaterScheduler on an instance that has not installed is dropped.
        /// </summary>
        private string _logFile;
        /// <summary>
        /// Broadcast handle and message used to tell top-level windows that the environment block
        /// changed.
        /// </summary>
        private const int HWND_BROADCAST = 0xffff;
        private const uint WM_SETTINGCHANGE = 0x001A;
        private const string FILEBEATSERVICE = "fennotra.filebeat";
        /// <summary>
        /// Matched as a substring of inner archive paths: an archive whose path contains it is
        /// skipped when the WEBSERVERNAME service already exists.
        /// </summary>
        private const string FILEBEATREPO = "ELKBeatInstaller";
        private const string WEBSERVERNAME = "FennotraWebServer";
        /// <summary>
        /// A destination subfolder with this name is not deleted before the move, so its existing
        /// files are merged and overwritten instead of replaced.
        /// </summary>
        private const string UTILITIES_FOLDER = "utilities";

        public UserControl3()
        {
            InitializeComponent();

            DoEvents(); // just to be able to see/show the control.
        }

        /// <summary>
        /// Lowers this thread's priority and yields before running Update.exe /auto in the install
        /// folder; RunCmd blocks until the updater exits, and the priority is not restored here.
        /// </summary>
        public void ExecUpdater(string installationFolder)
        {
            Thread.CurrentThread.Priority = ThreadPriority.Lowest;
            Thread.Yield();
            var jbUpdate = Path.Combine(installationFolder, "Update.exe");
            var cmdArgs = @"/auto";
            RunCmd(jbUpdate, cmdArgs, installationFolder);
        }

        /// <summary>
        /// Runs only when the shared process_update.exe exists; /set and /set_schedule run in that
        /// order, each waiting for the previous one to exit.
        /// </summary>
        public void SetupUpdaterScheduler(string installationFolder)
        {
            var pfs = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var commonApps = pfs + @"\Jonas Software Applications\Common";
            var process_update = commonApps + @"\bin\process_update.exe";
            if (File.Exists(process_update))
            {
                RunCmd(process_update, "/set", installationFolder);
                RunCmd(process_update, "/set_schedule", installationFolder);
            }
        }

        /// <summary>
        /// Returns false if any step inside the try throws. The remaining steps are then skipped,
        /// but the staging folder cleanup and the final bar step still run. installCommon decides
        /// whether the shared Common package is installed.
        /// </summary>
        public bool PerformInstall(string installationFolder, bool installCommon)
        {
            var installed = true;
            var moveFolder = true;
            DoEvents(); // just to be able to see/show the control.
            uc3PrBar.Value = 0; // The "Steps:" value below is dependent on this
            // Each MovePrBar adds 1. For example, with two inner archives and three packages the
            // count is 4 + 2×2 + 3 + 3 + 1 = 15, which is what the final Steps line logs.
            uc3PrBar.Maximum = 200;
            var tmpfph = Path.Combine(Path.GetTempPath(), "~JB~Tmp");
            try
            {
                if (Directory.Exists(tmpfph))
                {
                    try
                    {
                        DeleteDirectory(tmpfph);
                    }
                    catch (Exception ex)
                    {
                        // this is fine if the folder is not removed, next time it should be detected and executed
                    }
                }

                Directory.CreateDirectory(installationFolder);
                Directory.CreateDirectory(installationFolder + @"\Logs");
                MovePrBar();

                // The log is named by date and deleted first, so a second install on the same day
                // starts a fresh file; anything logged before this line is lost.
                _logFile = $@"{installationFolder}\Logs\{DateTime.Now.Date:yyyyMMdd}.install.log";
                File.Delete(_logFile);
                log("Extracting 7zDec.exe"); // in case some1 needs to manually de-compress
                var _7zDec = installationFolder + @"\7zDec.exe";
                File.Delete(_7zDec);
                // Overwrites any existing copy in the install folder with the bundled
                // decompressor.
                File.WriteAllBytes(_7zDec, Setup.Properties.Resources._7zDec);
                log("Extracting 7zDec.exe - done.");
                MovePrBar();

                Directory.CreateDirectory(tmpfph);

                log("Extracting Packages from resources");
                var tmpPackages = tmpfph + @"\Packages.7zip";
                File.WriteAllBytes(tmpPackages, Setup.Properties.Resources.Packages);
                log("Extracting Packages from resources - done.");
                MovePrBar();

                log("Extracting Packages from 'Packages.7zip'");
                // e extracts flat into the staging root, where the next step looks for the inner
                // *.7z archives; x below keeps folder paths, which produces the Packages
                // subfolders.
                RunCmd(_7zDec, $@"e ""{tmpPackages}""", tmpfph);
                log("Extracting Packages from  'Packages.7zip' - done.");
                MovePrBar();

                var tmpPackagesList = Directory.GetFiles(tmpfph, "*.7z");
                foreach (string compressedPackagesList in tmpPackagesList)
                {
                    // For example, an archive whose path contains FILEBEATREPO is extracted only
                    // while the WEBSERVERNAME service is absent; all other archives are always
                    // extracted.
                    if (!compressedPackagesList.Contains(FILEBEATREPO) || !IsServiceInstalled(WEBSERVERNAME))
                    {
                        log($@"Extracting files from '{compressedPackagesList}'");
                        RunCmd(_7zDec, $@"x ""{compressedPackagesList}""", tmpfph);
                        MovePrBar();
                        Thread.Sleep(1024);
                        log($@"Extracting files from '{compressedPackagesList}' - done.");
                        MovePrBar();
                    }
                }

                // Each folder under Packages is one package; the one ending in \Packages\Common is
                // the shared package.
                var tmpExtracted = Directory.GetDirectories(tmpfph + @"\Packages");
                ISerializer serializer = new JsonSerializer(new FileReader());
                foreach (var tmpExtractedProj in tmpExtracted)
                {
                    var isCommon = tmpExtractedProj.EndsWith(@"\Packages\Common");
                    // Reset per package. When a package has pre-install steps, the last step's
                    // IsMoveFolder decides whether its files are moved: steps [true, false] leave
                    // everything in staging.
                    moveFolder = true;
                    if (installCommon || !isCommon)
                    {
                        var destFolder = isCommon ? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Jonas Software Applications\Common" : installationFolder;
                        if (isCommon)
                        {
                            Directory.CreateDirectory(destFolder);
                        }

                        var tmpPreinstall = Path.Combine(tmpExtractedProj, "setup.json");
                        if (File.Exists(tmpPreinstall))
                        {
                            PackageSetupConfiguration tmpSetup = serializer.DeserializeFromFile<PackageSetupConfiguration>(tmpPreinstall);
                            if (tmpSetup.Preinstaller.Any())
                            {
                                foreach (ActionStep step in tmpSetup.Preinstaller)
                                {
                                    moveFolder = step.IsMoveFolder;
                                    if (step.ActionCommand != null)
                                    {
                                        // Arguments are the step's Params joined by spaces, then a
                                        // space, then the quoted /wsi switch. For example, Params
                                        // ["-a","-b"] and folder C:\App give -a -b "/wsi:C:\App";
                                        // empty Params give only "/wsi:C:\App". The command is
                                        // resolved inside the package folder, which is also its
                                        // working directory.
                                        string cmdArgs = null;
                                        StringBuilder stringBuilder = new StringBuilder();
                                        if (step.ActionCommand.Params.Any())
                                        {
                                            cmdArgs = string.Join(" ", step.ActionCommand.Params);
                                            stringBuilder.Append(cmdArgs);
                                        }
                                        if (cmdArgs != null)
                                        {
                                            stringBuilder.Append(" ");
                                        }
                                        stringBuilder.Append($@"""/wsi:{installationFolder}""");
                                        RunCmd(Path.Combine(tmpExtractedProj,step.ActionCommand.Name), stringBuilder.ToString(), tmpExtractedProj);
                                    }
                                }
                            }
                        }

                        log($@"Moving files of '{tmpExtractedProj}' to {destFolder} folder");

                        var tmpExtractedDirs = Directory.GetDirectories(tmpExtractedProj);
                        foreach (var dir in tmpExtractedDirs)
                        {
                            var tmpfinalPath = Path.Combine(destFolder, Path.GetFileName(dir));
                            // Existing destination subfolders are deleted and replaced, except the
                            // utilities folder, which CopyDirectory overwrites file by file.
                            if (moveFolder && Directory.Exists(tmpfinalPath) && Path.GetFileName(dir) != UTILITIES_FOLDER)
                            {
                                DeleteDirectory(tmpfinalPath);
                            }

                            if (moveFolder)
                            {
                                MoveDirectory(dir, tmpfinalPath);
                            }
                        }

                        var tmpExtractedFiles = Directory.GetFiles(tmpExtractedProj);
                        foreach (var file in tmpExtractedFiles)
                        {
                            var finalpth = Path.Combine(destFolder, Path.GetFileName(file));
                            if (moveFolder && File.Exists(finalpth))
                                File.Delete(finalpth);

                            if (moveFolder)
                            {
                                File.Move(file, finalpth);
                            }
                        }
                        // The shared folder gets read and execute for Everyone across its whole
                        // tree.
                        if (isCommon)
                        {
                            GrantDirAccess(destFolder, FileSystemRights.ReadAndExecute);
                        }
                        log($@"Moving files of '{tmpExtractedProj}' to {destFolder} folder - Done.");
                        MovePrBar();
                    }
                }

                // Moved from the staging root and replaces any existing list; if extraction did
                // not produce it, File.Move throws and the install reports failure.
                var repository = tmpfph + @"\_repository.list";
                string cfgrepo = installationFolder + @"\_repository.list";
                if (File.Exists(cfgrepo))
                    File.Delete(cfgrepo);

                File.Move(repository, cfgrepo);

                var fennotraBrowserEXE = Path.Combine(installationFolder, "FennotraBrowser.exe");
                // Stores the quoted executable path in a machine-wide environment variable. The
                // broadcast lets running processes such as Explorer reload the environment, and
                // SendNotifyMessage returns without waiting for them. If the key cannot be opened,
                // this step is silently skipped.
                using (RegistryKey env = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Environment", true))
                {
                    if (env != null)
                    {
                        var wrkDpath = $@"""{fennotraBrowserEXE}""";
                        env.SetValue("FennotraBrowserPath", wrkDpath);
                        SendNotifyMessage((IntPtr)HWND_BROADCAST, WM_SETTINGCHANGE, (UIntPtr)0, "Environment");
                    }
                }

                MovePrBar();

                // The shared config holds key=value lines. Each line is split on its first '=' and
                // both sides are trimmed, lines without '=' are dropped, and a later duplicate key
                // wins. The entry for this app is then set and all lines are written back sorted.
                // For example, "B = x" and "A=y=z" are written back as "A=y=z", "B=x" plus the new
                // entry in sorted position.
                var cacompany = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string cajonas = Path.Combine(cacompany, "Fennotra Software");
                string cfgmngr = Path.Combine(cacompany, @"Fennotra Software\Applications.cfg");
                Dictionary<string, string> keyVal = new Dictionary<string, string>();
                if (File.Exists(cfgmngr))
                {
                    var lines = File.ReadAllLines(cfgmngr);
                    foreach (var line in lines)
                    {
                        var splitedLine = line.Split(new char[] { '=' }, 2);
                        if (splitedLine.Count() > 1)
                        {
                            keyVal[splitedLine[0].Trim()] = splitedLine[1].Trim();
                        }
                    }
                }
                keyVal["FennotraBrowser"] = installationFolder;
                var newValues = keyVal.Select(p => p.Key + "=" + p.Value).OrderBy(p => p).ToList();

                Directory.CreateDirectory(cajonas);
                File.WriteAllLines(cfgmngr, newValues);

                // Everyone gets read and execute on the install folder and modify on the Logs
                // folder, so users other than the installer can write logs.
                GrantDirAccess(installationFolder, FileSystemRights.ReadAndExecute);
                GrantDirAccess(Path.GetDirectoryName(_logFile), FileSystemRights.Modify);
                MovePrBar();

                var appFPath = installationFolder + @"\JonasBrowser.exe";
                var association = new MakeAssociation();
                // The extension's open and edit commands point at this executable in the install
                // folder; reg.exe runs through RunCmd, so its output lands in the log.
                association.Apply(".FennotraApp", "FennotraApplication", "Fennotra Application", appFPath, RunCmd);

                MovePrBar();
            }
            catch (Exception ex)
            {
                // Only the exception message and its inner message are logged; the caller sees
                // just the false return value.
                installed = false;
                if (ex.Message != null)
                {
                    log(ex.Message);
                }
                if (ex.InnerException != null && ex.InnerException.Message != null)
                {
                    log(ex.InnerException.Message);
                }
            }

            // final move, for cleanUp all files
            if (Directory.Exists(tmpfph))
            {
                // Failure is ignored; a leftover staging folder is deleted at the start of the
                // next install.
                try
                {
                    DeleteDirectory(tmpfph);
                }
                catch (Exception ex)
                {
                    // this is final move, this would probably fail if there is anything else accessing this path
                }
            }

            MovePrBar();
            log($"Steps: {uc3PrBar.Value}");
            return installed;
        }


        /// <summary>
        /// Increments the bar, pumps the dispatcher so the change is drawn, and returns the new
        /// value.
        /// </summary>
        public double MovePrBar()
        {
            uc3PrBar.Value++;
            DoEvents();
            return uc3PrBar.Value;
        }

        /// <summary>
        /// Invoking an empty delegate synchronously at Background priority makes the dispatcher
        /// first process all pending higher-priority work, such as rendering and input, so the UI
        /// refreshes during long work on the UI thread.
        /// </summary>
        private void DoEvents()
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
        }


        private void log(string txt)
        {
            if (!string.IsNullOrWhiteSpace(_logFile)) { 
                File.AppendAllText(_logFile, txt + Environment.NewLine);
            }
        }

        /// <summary>
        /// Runs a hidden process and blocks until it exits. Stderr lines are logged as they arrive,
        /// while stdout is buffered and logged as one block afterwards. Reading both streams
        /// asynchronously keeps a full pipe buffer from stalling the child. The parameterless
        /// WaitForExit also waits for the redirected streams to finish, so the buffer is complete
        /// before it is logged. The exit code is not inspected, and Process.Start throws if the
        /// program cannot be found.
        /// </summary>
        private void RunCmd(string cmd, string args, string workingDir)
        {
            StringBuilder sbOutput = new StringBuilder();
            var process = new Process()
            {
                StartInfo = new ProcessStartInfo
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    FileName = cmd,
                    WorkingDirectory = workingDir,
                    Arguments = args,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true
                }
            };
            process.OutputDataReceived += (s, output) =>
            {
                sbOutput.AppendLine(output.Data);
            };
            process.ErrorDataReceived += (s, output) =>
            {
                log(output.Data);
            };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            process.WaitForExit();
            process.Close();

            log(sbOutput.ToString());
        }

        private void GrantDirAccess(string fullPath, FileSystemRights fsr)
        {
            DirectoryInfo dInfo = new DirectoryInfo(fullPath);
            GrantDirInfoAccess(dInfo, fsr);
        }

        /// <summary>
        /// Adds an Allow rule for Everyone to each directory, inheritable by subfolders and files
        /// with NoPropagateInherit. It then recurses into every subfolder and gives each file its
        /// own explicit rule, so the cost grows with the number of entries in the tree.
        /// </summary>
        private void GrantDirInfoAccess(DirectoryInfo dInfo, FileSystemRights fsr)
        {
            DirectorySecurity dSecurity = dInfo.GetAccessControl();
            dSecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), fsr, 
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, 
                PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
            dInfo.SetAccessControl(dSecurity);

            dInfo.GetDirectories().ToList().ForEach(d => { GrantDirInfoAccess(d, fsr); });
            dInfo.GetFiles().ToList().ForEach(f => { GrantFileInfoAccess(f, fsr); });
        }

        private void GrantFileInfoAccess(FileInfo dInfo, FileSystemRights fsr)
        {
            FileSecurity fSecurity = dInfo.GetAccessControl();
            fSecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), 
                fsr, 
                AccessControlType.Allow));
            dInfo.SetAccessControl(fSecurity);
        }

        /// <summary>
        /// Deletes recursively, then polls up to 128 times at 256 ms (about 32.8 s) until the
        /// folder is gone, because deletion can finish late while other handles are open. It
        /// returns either way without reporting, and it always sleeps at least once, even for a
        /// missing folder.
        /// </summary>
        private void DeleteDirectory(string dir)
        {
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, true);
            }
            for (var i = 0; i < 128; ++i)
            {
                Thread.Sleep(256);
                if (!Directory.Exists(dir))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Rebuilds the tree under dest by replacing src with dest in each path, creating all
        /// folders first and then copying files with overwrite.
        /// </summary>
        private void CopyDirectory(string src, string dest)
        {
            Directory.CreateDirectory(dest);

            foreach (string dir in Directory.GetDirectories(src, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(dir.Replace(src, dest));
            }

            foreach (string file in Directory.GetFiles(src, "*.*", SearchOption.AllDirectories))
            {
                File.Copy(file, file.Replace(src, dest), true);
            }
        }


        /// <summary>
        /// Copy then delete, unlike Directory.Move, works when staging and destination are on
        /// different volumes.
        /// </summary>
        void MoveDirectory(string src, string dest)
        {
            CopyDirectory(src, dest);
            DeleteDirectory(src);
        }

        /// <summary>
        /// Unlike SendMessage, this does not wait for windows owned by other threads, so a hung
        /// window cannot block the install.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool SendNotifyMessage(IntPtr hWnd, uint Msg,
            UIntPtr wParam, string lParam);


        /// <summary>
        /// Exact, case-sensitive comparison against the names of the installed services.
        /// </summary>
        private bool IsServiceInstalled(string serviceName)        {
            // get list of Windows services
            var services = ServiceController.GetServices().Where(s => s.ServiceName == serviceName);
            
            // try to find service name

            if (services == null)
                return false;

            return services.Any();
        }
    }
}
