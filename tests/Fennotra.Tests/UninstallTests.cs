/*
 * Runs the built Uninstall.exe as a separate process through stubs/mono-win and checks what it
 * leaves behind. Where the child's registry matters, HOME and MONO_REGISTRY_PATH point into the
 * test's scratch folder, so its user and machine keys are files the test writes beforehand and
 * inspects afterwards with TestEnvironment's helpers. Each test writes Applications.cfg inside an
 * AppsConfigBackup. The cases are a plain uninstall, /clear_tmp moving an update package into
 * place, /clear_tmp when one file cannot be moved, and an entry recorded by Update's UpdateVersion
 * that Uninstall then removes.
 */
extern alias UpdateExe;

using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;
using static Fennotra.Tests.TestEnvironment;

namespace Fennotra.Tests
{
    public class UninstallTests
    {
        /// <summary>
        /// Machine environment key; the tests write it into the child's machine store, not the real
        /// one.
        /// </summary>
        private const string EnvironmentKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";

        // Uninstall.exe from the app folder, started the README's way: stubs/mono-win
        private static (int ExitCode, string Output) RunUninstall(string appDir, string args, Dictionary<string, string> environment)
        {
            // Overwrites any earlier copy, so Uninstall.exe always runs from inside the folder it
            // works on.
            File.Copy(Output(@"src/Uninstall", "Uninstall.exe"), Path.Combine(appDir, "Uninstall.exe"), true);
            // The program path is quoted because the app folder may contain spaces, as "Fennotra
            // Browser" does.
            return Run(Path.Combine(Stubs, "mono-win"), $"\"{Path.Combine(appDir, "Uninstall.exe")}\" {args}", environment);
        }

        [Fact]
        public void PlainRunRemovesTheAppFolderItsVariableItsEntriesAndItsLine()
        {
            var test = NewFolder();
            var appDir = Path.Combine(test, "Fennotra Browser");
            Directory.CreateDirectory(Path.Combine(appDir, "utilities", "spool"));
            File.WriteAllText(Path.Combine(appDir, "FennotraBrowser.exe"), "exe");
            File.WriteAllText(Path.Combine(appDir, "utilities", "SendMail.exe"), "exe");
            // the child's own registry: HKCU under its HOME, HKLM under MONO_REGISTRY_PATH
            var environment = new Dictionary<string, string> { ["HOME"] = Path.Combine(test, "home"), ["MONO_REGISTRY_PATH"] = Path.Combine(test, "machine") };
            var machine = Path.Combine(test, "machine", "LocalMachine");
            var user = Path.Combine(test, "home", ".mono", "registry", "CurrentUser");
            // The app's variable holds its quoted executable path; Path is unrelated and must
            // survive the run.
            WriteRegistryValues(machine, EnvironmentKey, new Dictionary<string, string> { ["FennotraBrowserPath"] = $"\"{appDir}/FennotraBrowser.exe\"", ["Path"] = "/usr/bin" });
            WriteRegistryValues(machine, SetupTests.UninstallKey + @"\Fennotra Browser", new Dictionary<string, string> { ["DisplayName"] = "Fennotra Browser" });
            WriteRegistryValues(machine, SetupTests.UninstallKey + @"\Another App", new Dictionary<string, string> { ["DisplayName"] = "Another App" });
            // A user entry under a key not named after the app but with the app's DisplayName,
            // which is expected to be removed.
            WriteRegistryValues(user, SetupTests.UninstallKey + @"\{1234}", new Dictionary<string, string> { ["DisplayName"] = "Fennotra Browser" });

            using (new AppsConfigBackup())
            {
                Directory.CreateDirectory(Path.GetDirectoryName(AppsConfig));
                // The app's line sits between two others, which must keep their order.
                File.WriteAllLines(AppsConfig, new[] { "AnotherApp=/opt/another", $"FennotraBrowser={appDir}", "Zeta=/opt/zeta" });

                var (exitCode, output) = RunUninstall(appDir, "", environment);

                // The child's output becomes the failure message.
                Assert.True(exitCode == 0, output);
                Assert.Equal(new[] { "AnotherApp=/opt/another", "Zeta=/opt/zeta" }, File.ReadAllLines(AppsConfig));
            }
            // The test allows up to 10 seconds after the child returns for the app folder to
            // become empty.
            Assert.True(WaitFor(() => !Directory.EnumerateFileSystemEntries(appDir).Any(), 10), "the app folder is emptied");
            // Only the app's variable is removed; Path stays.
            Assert.Equal(new Dictionary<string, string> { ["Path"] = "/usr/bin" }, ReadRegistryValues(machine, EnvironmentKey));
            // Both same-named entries go, under machine and user roots, while Another App's entry
            // stays.
            Assert.False(Directory.Exists(RegistryKeyFolder(machine, SetupTests.UninstallKey + @"\Fennotra Browser")));
            Assert.False(Directory.Exists(RegistryKeyFolder(user, SetupTests.UninstallKey + @"\{1234}")));
            Assert.True(Directory.Exists(RegistryKeyFolder(machine, SetupTests.UninstallKey + @"\Another App")));
        }

        [Fact]
        public void ClearTmpMovesTheUpdatedPackagesInAndRemovesFilesNoLongerListed()
        {
            var test = NewFolder();
            var appDir = Path.Combine(test, "app");
            // The update folder holds the new files under Packages/JB.
            var tmpDir = Path.Combine(test, "~JB~Update");
            Directory.CreateDirectory(Path.Combine(appDir, "Logs"));
            Directory.CreateDirectory(Path.Combine(appDir, "utilities"));
            File.WriteAllText(Path.Combine(appDir, "utilities", "old.txt"), "old");
            File.WriteAllText(Path.Combine(appDir, "FennotraBrowser.exe"), "old");
            File.WriteAllText(Path.Combine(appDir, "kept.dll"), "kept");
            File.WriteAllText(Path.Combine(appDir, "dropped.dll"), "dropped");
            // the list names files as the file system does: utilities\new.txt on Windows
            File.WriteAllLines(Path.Combine(appDir, "_repofiles.list"), new[] { "FennotraBrowser.exe", "kept.dll", "_repofiles.list", Path.Combine("utilities", "new.txt") });
            Directory.CreateDirectory(Path.Combine(tmpDir, "Packages", "JB", "utilities"));
            File.WriteAllText(Path.Combine(tmpDir, "Packages", "JB", "FennotraBrowser.exe"), "new");
            File.WriteAllText(Path.Combine(tmpDir, "Packages", "JB", "utilities", "new.txt"), "new");

            using (new AppsConfigBackup())
            {
                Directory.CreateDirectory(Path.GetDirectoryName(AppsConfig));
                File.WriteAllLines(AppsConfig, new[] { $"FennotraBrowser={appDir}" });

                // No environment overrides, so the child uses the inherited registry.
                var (exitCode, output) = RunUninstall(appDir, $"/clear_tmp \"{tmpDir}\"", new Dictionary<string, string>());
                Assert.True(exitCode == 0, output);
            }

            Assert.Equal("new", File.ReadAllText(Path.Combine(appDir, "FennotraBrowser.exe")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(appDir, "utilities", "new.txt")));
            // The package's utilities folder replaces the old one as a whole rather than being
            // merged into it.
            Assert.False(File.Exists(Path.Combine(appDir, "utilities", "old.txt")), "the package's folder replaces the old one");
            Assert.False(Directory.Exists(tmpDir));
            Assert.True(File.Exists(Path.Combine(appDir, "kept.dll")));
            // Uninstall.exe stays although the list does not name it.
            Assert.True(File.Exists(Path.Combine(appDir, "Uninstall.exe")));
            Assert.False(File.Exists(Path.Combine(appDir, "dropped.dll")));
        }

        [Fact]
        public void ClearTmpKeepsTheUpdateFolderWhenAFileCannotBeMoved()
        {
            var test = NewFolder();
            var appDir = Path.Combine(test, "app");
            var package = Path.Combine(test, "~JB~Update", "Packages", "JB");
            Directory.CreateDirectory(Path.Combine(appDir, "data")); // the package's file "data" cannot replace this folder
            Directory.CreateDirectory(package);
            File.WriteAllText(Path.Combine(package, "data"), "new");
            File.WriteAllText(Path.Combine(package, "FennotraBrowser.exe"), "new");

            using (new AppsConfigBackup())
            {
                Directory.CreateDirectory(Path.GetDirectoryName(AppsConfig));
                File.WriteAllLines(AppsConfig, new[] { $"FennotraBrowser={appDir}" });
                var (exitCode, output) = RunUninstall(appDir, $"/clear_tmp \"{Path.Combine(test, "~JB~Update")}\"", new Dictionary<string, string>());
                // A file that cannot be moved still gives exit code 0.
                Assert.True(exitCode == 0, output);
            }

            // The file that could move was still moved.
            Assert.Equal("new", File.ReadAllText(Path.Combine(appDir, "FennotraBrowser.exe")));
            // The package file that could not move is still there, so the update folder was kept.
            Assert.Equal("new", File.ReadAllText(Path.Combine(package, "data")));
        }

        [Fact]
        public void UpdatesRecordedVersionIsTheEntryUninstallRemoves()
        {
            var test = NewFolder();
            var appDir = Path.Combine(test, "app");
            Directory.CreateDirectory(appDir);
            File.WriteAllBytes(Path.Combine(appDir, "FennotraBrowser.exe"), new byte[2048]);
            var entryKey = SetupTests.UninstallKey + @"\Fennotra Browser";
            // The store this test process's Mono writes HKLM to; it falls back to
            // /etc/mono/registry when the variable is unset.
            var machineStore = Path.Combine(System.Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") ?? "/etc/mono/registry", "LocalMachine");
            // The separate machine store the Uninstall child will be given.
            var uninstallStore = Path.Combine(test, "machine", "LocalMachine");
            using (SetupTests.BackupUninstallKeys())
            {
                // The Update program's copy of UpdateUninstall; 2048 bytes of files gives
                // EstimatedSize 2.
                new UpdateExe::Update.UpdateUninstall("Fennotra Browser", appDir).UpdateVersion("20.3");
                using (var entry = Registry.LocalMachine.OpenSubKey(entryKey))
                    Assert.Equal(new object[] { "Fennotra Browser", "20.3", 2 }, new[] { entry.GetValue("DisplayName"), entry.GetValue("DisplayVersion"), entry.GetValue("EstimatedSize") });

                // the entry as Mono writes it (lazily) is the machine registry Uninstall runs on, in a process of its own
                var written = Path.Combine(RegistryKeyFolder(machineStore, entryKey), "values.xml");
                // Allows up to 10 seconds for values.xml to appear.
                Assert.True(WaitFor(() => File.Exists(written), 10));
                Directory.CreateDirectory(RegistryKeyFolder(uninstallStore, entryKey));
                // Copied while the backup is still open, since disposing it deletes the entry.
                File.Copy(written, Path.Combine(RegistryKeyFolder(uninstallStore, entryKey), "values.xml"));
            }

            using (new AppsConfigBackup())
            {
                Directory.CreateDirectory(Path.GetDirectoryName(AppsConfig));
                File.WriteAllLines(AppsConfig, new[] { $"FennotraBrowser={appDir}" });
                var (exitCode, output) = RunUninstall(appDir, "", new Dictionary<string, string> { ["HOME"] = Path.Combine(test, "home"), ["MONO_REGISTRY_PATH"] = Path.Combine(test, "machine") });
                Assert.True(exitCode == 0, output);
            }
            // The entry Update wrote is gone from the child's store.
            Assert.False(Directory.Exists(RegistryKeyFolder(uninstallStore, entryKey)));
        }
    }
}
