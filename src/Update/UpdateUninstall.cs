/*
 * Maintains the application's Windows uninstall registry entry, keyed by its display name.
 * DeleteAllUninstalls removes every entry under the current-user and local-machine Uninstall keys
 * whose DisplayName equals that name. UpdateVersion writes or refreshes the local-machine entry
 * named after the display name, including the installed size measured from the application folder.
 * It then clears matching current-user entries, so only the machine-wide entry remains.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Update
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
         // Paths are gathered first and deleted afterwards, once every key opened during the
         // search has been closed.
         List<string> lstUins = GetKeysToDelete(hRootKey);
         foreach (string sKey in lstUins)
         {
            hRootKey.DeleteSubKeyTree(sKey);
         }
      }

      private List<string> GetKeysToDelete(RegistryKey hKey)
      {
         List<string> lstRet = new List<string>();
         if (hKey != null)
         {
            RegistryKey hUinstKey = hKey.OpenSubKey(UNINSTALL_KEY);
            if (hUinstKey != null)
            {
               string[] arrNames = hUinstKey.GetSubKeyNames();
               foreach (string sSubKey in arrNames)
               {
                  string sKey = UNINSTALL_KEY + @"\" + sSubKey;
                  RegistryKey hAppKey = hKey.OpenSubKey(sKey);
                  if (hAppKey != null)
                  {
                     // A missing DisplayName reads as an empty string, and the match is exact and
                     // case-sensitive. Returned paths are relative to the root key passed in,
                     // which is the form DeleteSubKeyTree on that root expects.
                     string sValue = hAppKey.GetValue(DISPLAY_NAME, "").ToString();
                     if (sValue == _displayName)
                        lstRet.Add(sKey);
                     hAppKey.Close();
                  }
               }
               hUinstKey.Close();

            }
         }
         return lstRet;
      }

      public void UpdateVersion(string version)
      {
         // Size is in kilobytes by integer division: files of 2048, 1024 and 512 bytes total 3584
         // bytes, which gives 3.
         long appSize = DirSize(new DirectoryInfo(_appDir))/1024;
         string sKeyPath = UNINSTALL_KEY + @"\" + _displayName;
         RegistryKey hAppKey = Registry.LocalMachine.OpenSubKey(sKeyPath, true);
         // A new entry gets the full set of uninstall values pointing into the application folder.
         // An existing entry only has its version and size refreshed.
         if (hAppKey == null)
         {
            hAppKey = Registry.LocalMachine.CreateSubKey(sKeyPath);
            hAppKey.SetValue("DisplayVersion", version, RegistryValueKind.String);
            hAppKey.SetValue("DisplayIcon", _appDir + @"\JonasBrowser.exe", RegistryValueKind.String);
            hAppKey.SetValue(DISPLAY_NAME, _displayName, RegistryValueKind.String);
            hAppKey.SetValue("InstallDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm"), RegistryValueKind.String);
            hAppKey.SetValue("InstallLocation", _appDir, RegistryValueKind.String);
            hAppKey.SetValue("ModifyPath", _appDir + @"\Update.exe", RegistryValueKind.String);
            hAppKey.SetValue("Publisher", "Fennotra Construction Software Inc.", RegistryValueKind.String);
            hAppKey.SetValue("UninstallString", _appDir + @"\Uninstall.exe", RegistryValueKind.String);
            hAppKey.SetValue("EstimatedSize", appSize , RegistryValueKind.DWord);
         }
         else
         {
            hAppKey.SetValue("DisplayVersion", version, RegistryValueKind.String);
            hAppKey.SetValue("EstimatedSize", appSize, RegistryValueKind.DWord);
         }
         hAppKey.Close();
         // Only the current-user root is cleared here, since the local-machine entry just written
         // would match the same display name.
         DeleteUninstall(Registry.CurrentUser);
      }
      /// <summary>
      /// Recursive sum of file lengths in bytes over the folder and all of its subfolders.
      /// </summary>
      private long DirSize(DirectoryInfo df)
      {
         return df.GetFiles().Sum(fi => fi.Length) +
             df.GetDirectories().Sum(di => DirSize(di));
      }

   }
}
