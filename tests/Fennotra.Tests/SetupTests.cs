/*
 * Exercises the Setup library's uninstall-entry and file-association code against the real
 * registry. Each registry test runs inside a RegistryBackup of the Uninstall key under both the
 * machine and user roots, so entries it creates, or that the code under test deletes, are put back
 * when the backup is disposed. The association test never runs anything: it passes a delegate in
 * place of starting a process and checks the command line and import file that would have been
 * used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Setup;
using Xunit;

namespace Fennotra.Tests
{
    public class SetupTests
    {
        /// <summary>
        /// Shared with UninstallTests, which builds Mono registry folder paths from the same key.
        /// </summary>
        internal const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// Snapshots both Uninstall trees now; the caller must dispose the result to restore them.
        /// </summary>
        internal static RegistryBackup BackupUninstallKeys() =>
            new RegistryBackup((Registry.LocalMachine, UninstallKey), (Registry.CurrentUser, UninstallKey));

        [Fact]
        public void UpdateVersionCreatesTheEntryThenUpdatesOnlyVersionAndSize()
        {
            var appDir = TestEnvironment.NewFolder();
            // 4096 bytes is what EstimatedSize 4 at the first check is derived from, counted in
            // units of 1024 bytes.
            File.WriteAllBytes(Path.Combine(appDir, "FennotraBrowser.exe"), new byte[4096]);
            using (BackupUninstallKeys())
            {
                // A user-root entry carrying the same DisplayName, under a key not named after the
                // app; the check after UpdateVersion expects it to be gone.
                using (var userCopy = Registry.CurrentUser.CreateSubKey(UninstallKey + @"\{user copy}"))
                    userCopy.SetValue("DisplayName", "Fennotra Browser");

                new UpdateUninstall("Fennotra Browser", appDir).UpdateVersion("20.1");
                using (var entry = Registry.LocalMachine.OpenSubKey(UninstallKey + @"\Fennotra Browser"))
                {
                    Assert.Equal("Fennotra Browser", entry.GetValue("DisplayName"));
                    Assert.Equal("20.1", entry.GetValue("DisplayVersion"));
                    Assert.Equal(appDir, entry.GetValue("InstallLocation"));
                    Assert.Equal(appDir + @"\Uninstall.exe", entry.GetValue("UninstallString"));
                    Assert.Equal(4, entry.GetValue("EstimatedSize"));
                    entry.Close();
                }
                Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey + @"\{user copy}"));

                // Adds 8192 bytes, so the folder now holds 4096 + 8192 = 12288 bytes, which the
                // second check expects as EstimatedSize 12.
                File.WriteAllBytes(Path.Combine(appDir, "more.dll"), new byte[8192]);
                // Marks InstallLocation so the second UpdateVersion can be shown to leave every
                // value except version and size alone.
                using (var entry = Registry.LocalMachine.OpenSubKey(UninstallKey + @"\Fennotra Browser", true))
                    entry.SetValue("InstallLocation", "unchanged");
                new UpdateUninstall("Fennotra Browser", appDir).UpdateVersion("20.2");
                using (var entry = Registry.LocalMachine.OpenSubKey(UninstallKey + @"\Fennotra Browser"))
                {
                    Assert.Equal("20.2", entry.GetValue("DisplayVersion"));
                    Assert.Equal(12, entry.GetValue("EstimatedSize"));
                    Assert.Equal("unchanged", entry.GetValue("InstallLocation"));
                }
            }
        }

        [Fact]
        public void DeleteAllUninstallsRemovesOnlyTheEntriesWithItsName()
        {
            using (BackupUninstallKeys())
            {
                // Two entries with the app's name under different roots and one with another name;
                // none of the key names contain the app name, so removal has to go by the
                // DisplayName value.
                foreach (var (root, key, name) in new[] { (Registry.LocalMachine, "{a}", "Fennotra Browser"), (Registry.CurrentUser, "{b}", "Fennotra Browser"), (Registry.LocalMachine, "{c}", "Another App") })
                    using (var entry = root.CreateSubKey(UninstallKey + @"\" + key))
                        entry.SetValue("DisplayName", name);

                new UpdateUninstall("Fennotra Browser", TestEnvironment.NewFolder()).DeleteAllUninstalls();

                Assert.Null(Registry.LocalMachine.OpenSubKey(UninstallKey + @"\{a}"));
                Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey + @"\{b}"));
                Assert.NotNull(Registry.LocalMachine.OpenSubKey(UninstallKey + @"\{c}"));
            }
        }

        [Fact]
        public void MakeAssociationHandsRegAnImportFileThatOpensTheProgramWithThePath()
        {
            var commands = new List<(string Cmd, string Args, string Content)>();
            // The last argument stands in for starting a process; it reads the import file at call
            // time, taking its path as the text between the first pair of quotes in the arguments.
            new MakeAssociation().Apply(".FennotraApp", "FennotraApplication", "Fennotra Application", @"C:\Fennotra\FennotraBrowser.exe",
                (cmd, args, dir) => commands.Add((cmd, args, File.ReadAllText(args.Split('"')[1]))));

            var (command, arguments, content) = Assert.Single(commands);
            Assert.Equal("reg.exe", command);
            Assert.StartsWith("import \"", arguments);
            Assert.EndsWith("\" /reg:64", arguments);
            // Carriage returns are stripped so the check holds whatever line endings the file was
            // written with.
            Assert.Contains("[HKEY_CLASSES_ROOT\\.FennotraApp]\n@=\"FennotraApplication\"", content.Replace("\r", ""));
            // In .reg syntax quotes and backslashes are escaped, so this is the value
            // "C:\Fennotra\FennotraBrowser.exe" --path="%1".
            Assert.Contains("[HKEY_CLASSES_ROOT\\FennotraApplication\\Shell\\open\\command]\n@= \"\\\"C:\\\\Fennotra\\\\FennotraBrowser.exe\\\" --path=\\\"%1\\\"\"", content.Replace("\r", ""));
            // The import file no longer exists once Apply returns.
            Assert.False(File.Exists(arguments.Split('"')[1]));
        }
    }
}
