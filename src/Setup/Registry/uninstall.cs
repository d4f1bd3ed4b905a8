/*
 * Maintains the Add/Remove Programs entry for an app, identified by its display name.
 * UpdateVersion creates or refreshes a machine-wide entry under HKLM, whose key name is the
 * display name. It then removes every per-user (HKCU) entry with the same display name, so only
 * the machine entry remains. DeleteAllUninstalls removes matching entries from both hives.
 * Matching in GetKeysToDelete uses the DisplayName value, not the key name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Setup
{
    public class UpdateUninstall
    {
        private const string DISPLAY_NAME = "DisplayName";
        private const string UNINSTALL_KEY = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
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

        private void DeleteUninstall(RegistryKey hRootKey)
        {
            foreach (string key in GetKeysToDelete(hRootKey))
            {
                hRootKey.DeleteSubKeyTree(key);
            }
        }

        /// <summary>
        /// Collects full subkey paths first and deletes them afterwards, so no key is removed while
        /// the Uninstall key is being enumerated. A null root or a missing Uninstall key gives an
        /// empty list. A subkey without DisplayName compares as an empty string.
        /// </summary>
        private List<string> GetKeysToDelete(RegistryKey hKey)
        {
            var toReturn = new List<string>();
            if (null != hKey)
            {
                RegistryKey regUninstallKey = hKey.OpenSubKey(UNINSTALL_KEY);
                if (regUninstallKey != null)
                {
                    var keynames = regUninstallKey.GetSubKeyNames();
                    foreach (string keyName in keynames)
                    {
                        RegistryKey subkey = hKey.OpenSubKey(UNINSTALL_KEY + @"\" + keyName);
                        if (subkey != null && subkey.GetValue(DISPLAY_NAME, "").ToString() == _displayName)
                        {
                            toReturn.Add(UNINSTALL_KEY + @"\" + keyName);
                        }
                        subkey?.Close();
                    }
                    regUninstallKey.Close();
                }
            }

            return toReturn;
        }

        public void UpdateVersion(string version)
        {
            // Size in whole kilobytes, truncated: a folder of 5,300,000 bytes gives 5175.
            long size = DirSize(new DirectoryInfo(_appDir)) / 1024;
            var hSubKEY = UNINSTALL_KEY + @"\" + _displayName;
            var rKey = Registry.LocalMachine.OpenSubKey(hSubKEY, true);
            // A new entry gets the full set of values. An existing one only has its version and
            // size refreshed, so its original InstallDate and paths stay.
            if (null == rKey)
            {
                rKey = Registry.LocalMachine.CreateSubKey(hSubKEY);
                rKey.SetValue("DisplayVersion", version, RegistryValueKind.String);
                rKey.SetValue("DisplayIcon", _appDir + @"\EnterpriseBI.FennotraApp", RegistryValueKind.String);
                rKey.SetValue(DISPLAY_NAME, _displayName, RegistryValueKind.String);
                rKey.SetValue("InstallDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm"), RegistryValueKind.String);
                rKey.SetValue("InstallLocation", _appDir, RegistryValueKind.String);
                rKey.SetValue("ModifyPath", _appDir + @"\Update.exe", RegistryValueKind.String);
                rKey.SetValue("Publisher", "Fennotra Construction Software Inc.", RegistryValueKind.String);
                rKey.SetValue("UninstallString", _appDir + @"\Uninstall.exe", RegistryValueKind.String);
                rKey.SetValue("EstimatedSize", size, RegistryValueKind.DWord);
            }
            else
            {
                rKey.SetValue("DisplayVersion", version, RegistryValueKind.String);
                rKey.SetValue("EstimatedSize", size, RegistryValueKind.DWord);
            }
            rKey.Close();

            DeleteUninstall(Registry.CurrentUser);
        }

        /// <summary>
        /// Recursive total of file lengths in bytes across all subfolders; an unreadable subfolder
        /// throws out of the whole sum.
        /// </summary>
        private long DirSize(DirectoryInfo df)
        {
            return df.GetFiles().Sum(fi => fi.Length) + df.GetDirectories().Sum(di => DirSize(di));
        }
    }
}
