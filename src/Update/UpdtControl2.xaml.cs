/*
 * Performs the download-and-install phase of an update inside a WPF control, running on the UI
 * thread and pumping the dispatcher so its progress bar repaints. PerformUpdate clears a temporary
 * folder, downloads each listed encoded package from its product's repository URL, and decodes it
 * to a .7z archive through the native FileCoder library. It then merges each product's file list
 * into _repofiles.list, extracts the archives, stops running programs named like an extracted
 * executable, and moves the package folders into place. Move failures are written back into
 * MainWindow.ServerRepoList, which is then saved as the local _repository.list. Progress is
 * appended to a daily log file under the installation folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace Update
{
   public partial class UpdtControl2 : UserControl
   {
      /// <summary>
      /// Daily log path, set partway through PerformUpdate; until it is set, log writes nothing.
      /// </summary>
      private string _logFile;
      private const string FILEBEATREPO = "ELKBeatInstaller";
      private const string WEBSERVERNAME = "FennotraWebServer";
      /// <summary>
      /// Decodes the encoded file at in_file into out_file. Callers judge success by whether
      /// out_file exists, not by the returned value.
      /// </summary>
      [DllImport("FileCoder.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
      public static extern int FileCoder_DecryptNoPwd(string in_file, string out_file);
      /// <summary>
      /// Files that may fail to move without failing the update; the list includes this program's
      /// own executable and the native library it loads.
      /// </summary>
      private List<string> _postUpdateFiles;


      /// <summary>
      /// Adds a directory to the process DLL search path, so FileCoder.dll can be found in the
      /// installation folder.
      /// </summary>
      [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
      private static extern bool SetDllDirectory(string lpPathName);

      public UpdtControl2()
      {
         InitializeComponent();
         _postUpdateFiles = new List<string>
         {
            "Update.exe",
            "FileCoder.dll",
            "autoupdate.bat"
         };
      }

      public bool PerformUpdate(MainWindow mw, string installationFolder, List<string> updateList)
      {
         bool bRet = true;
         DoEvents();
         // This must come before the first FileCoder call, because the native library is loaded on
         // first use and located through this search path.
         SetDllDirectory(installationFolder);
         this.uc2PrBar.Value = 0;
         // Maximum is four steps per package line plus one: two package lines give 9. Lines
         // without '.jz|' add nothing, and a null list gives 1.
         this.uc2PrBar.Maximum = (updateList?.Where(line => line.Contains(".jz|"))?.Count() ?? 0)*4+1;  // number of added repos

         string exe7z = installationFolder + "\\7zDec.exe";

         string tmpDir = mw.TmpDir;

         try
         {
            //Delete temp folder
            try
            {
               // A leftover temp folder from an earlier run is removed; a failure to delete it is
               // ignored and the update carries on.
               if (System.IO.Directory.Exists(tmpDir))
                  DeleteDirectory(tmpDir);
            }
            catch (Exception) { }

            MovePrBar();
            //Create Temp folder
            System.IO.Directory.CreateDirectory(tmpDir);
            System.IO.Directory.CreateDirectory(installationFolder + @"\Logs");  //create directory in all cases
            // There is one log file per day, so several runs on the same day append to the same
            // file.
            _logFile = string.Format("{0}\\Logs\\{1}.update.log", installationFolder, DateTime.Now.Date.ToString("yyyyMMdd"));

            log("***************************************\n\n\n");
            log("Update started.");
            using (WebClient webClient = new WebClient())
            {
               foreach (var line in updateList)
               {
                  var lRec = line.Split('|');
                  // Package lines need at least three '|' fields: the product key, then the file
                  // name. A product with no recorded repository URL falls back to the 'JB' URL.
                  if (lRec.Length > 2)
                  {
                     var productKey = lRec[0];
                     if (!mw.RepoUrl.ContainsKey(productKey))
                        productKey = "JB";
                     String fileName = lRec[1];

                     String tmpFile = Path.Combine(tmpDir, fileName);
                     // The decoded archive sits beside the download with '.jz' replaced by '.7z',
                     // so 'Viewer.jz' becomes 'Viewer.7z'. The extraction loop below finds it by
                     // that extension.
                     String tmp7zFile = tmpFile.Replace(".jz", ".7z");
                     log(string.Format("Downloading '{0}'", fileName));
                     webClient.DownloadFile(mw.RepoUrl[productKey] + "/" + fileName, tmpFile);
                     log(string.Format("Downloading '{0}' - done", fileName));
                     log(string.Format("Decoding '{0}'", fileName));
                     FileCoder_DecryptNoPwd(tmpFile, tmp7zFile);
                     // A failed decode is logged and marks the result false, but the loop
                     // continues with the remaining packages.
                     if (!File.Exists(tmp7zFile))
                     {
                        log(string.Format("*** Error decoding '{0}'", fileName));
                        bRet = false;
                     }
                     log(string.Format("Decoding '{0}' - done", fileName));
                  }
               }
            MovePrBar();
               var toDelete = new List<string>();
                  String tmpRepo = Path.Combine(tmpDir, "_repofiles.jzlist");
                  String tmpFileRepo = Path.Combine(installationFolder, "_repofiles.zlist");
                  String tmpList = Path.Combine(installationFolder, "_repofiles.list");
                  Boolean isSuccessful = true;
                  try
                  {
                     // The three working files are deleted at the start of each product. This way
                     // the existence checks and the read below see only this product's download,
                     // decode and extraction.
                     foreach (string product in mw.RepoUrl.Keys)
                     {
                        if (File.Exists(tmpRepo))
                           File.Delete(tmpRepo);
                        if (File.Exists(tmpFileRepo))
                           File.Delete(tmpFileRepo);
                        if (File.Exists(tmpList))
                           File.Delete(tmpList);

                        webClient.DownloadFile(mw.RepoUrl[product] + "/_repofiles.jzlist", tmpRepo);
                        if (File.Exists(tmpRepo))
                        {
                           FileCoder_DecryptNoPwd(tmpRepo, tmpFileRepo);
                           if (File.Exists(tmpFileRepo))
                              RunCmd(exe7z, string.Format("e \"{0}\"", tmpFileRepo), installationFolder);
                           var lines = File.ReadAllLines(tmpList);
                           toDelete.AddRange(lines);
                        }
                        else
                        {
                           isSuccessful = false;
                        }
                     }
                     // The merged list is written over _repofiles.list only when every product's
                     // list download produced a file and at least one line was gathered. Any
                     // exception abandons the merge silently.
                     if (isSuccessful && toDelete.Any())
                     {
                        File.WriteAllLines(tmpList, toDelete);
                     }
                  }
                  catch (Exception)
                  { }
            }
               MovePrBar();

            // The 'x' command keeps archive paths, so package contents land under tmpDir\Packages,
            // where the move loop below looks for them.
            foreach (string file in Directory.GetFiles(tmpDir, "*.7z"))
            {
               log(string.Format("Extracting files from '{0}'", file));
               // A nonzero exit code from the extractor counts as failure. Either way the bar
               // advances twice per archive, with a one-second pause between the two steps.
               if (RunCmd(exe7z, string.Format("x \"{0}\"", file), tmpDir) != 0)
               {
                  log(string.Format("*** Error extracting files from '{0}'", file));
                  bRet = false;
               }
                  MovePrBar();
                  Thread.Sleep(1024);
                  log(string.Format("Extracting files from '{0}' - done.", file));
               MovePrBar();
            }

            // Runs after extraction, since it scans the extracted executables, and before moving,
            // so running copies no longer hold the files about to be replaced.
            FindAndDeleteProc(tmpDir);  //Kill those processes still running

            foreach (var fld7z in Directory.GetDirectories(tmpDir + "\\Packages"))
            {
               Boolean bGrant = false;
               String installFolder = installationFolder;
               // The Common package goes to a shared folder under Program Files, and everyone is
               // granted access to it afterwards. Utils is installed only when
               // MainWindow.Downgrade is set, and every other package goes to the installation
               // folder.
               if (fld7z.EndsWith("\\Packages\\Common"))
               {
                  bGrant = true;
                  installFolder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Jonas Software Applications" + @"\Common";
               }
               else if (fld7z.EndsWith("\\Packages\\Utils") && !mw.Downgrade)
                  continue;

               if (!Directory.Exists(installFolder))
                  Directory.CreateDirectory(installFolder);
               log(string.Format("Moving files of '{0}' to {1} folder", fld7z, installFolder));
               foreach (var mvDir in Directory.GetDirectories(fld7z))
               {
                  try
                  {
                     var destDir = Path.Combine(installFolder, Path.GetFileName(mvDir));
                     // Folders are moved by copy then delete, so an existing destination is merged
                     // into and overwritten instead of causing an error.
                     MoveDirectory(mvDir, destDir);
                  }
                  catch (Exception)
                  {
                     // A failure on Common\bin is only logged and does not change the result.
                     if (mvDir.EndsWith(@"Packages\Common\bin"))
                        log(string.Format("*** cannot move folder '{0}' from '{1}' to Installation folder if run task scheduler", 
                           mvDir, fld7z));
                     else
                     {
                        log(string.Format("*** Error moving folder '{0}' from '{1}' to Installation folder", mvDir, fld7z));
                        bRet = false;   // only return FALSE when non-optional directories failed to update
                        Boolean deleteLine = false;
                        // Marks the package as damaged in the server list: the line ending in
                        // '<folder>.jz|' is blanked, and the next 'Version:' line after it gets '
                        // - corrupted.' appended. For example, 'Viewer.jz|' and
                        // 'Viewer|Version:3.2' become '' and 'Viewer|Version:3.2 - corrupted.', so
                        // the saved local version differs from the server's.
                        for (int i = 0; i < mw.ServerRepoList.Length; i++)
                        {
                           String prodName = Path.GetFileName(fld7z);
                           if (mw.ServerRepoList[i].EndsWith(prodName + ".jz|"))
                           {
                              mw.ServerRepoList[i] = "";
                              deleteLine = true;
                           }
                           else if (mw.ServerRepoList[i].Contains("Version:") && deleteLine)
                           {
                              mw.ServerRepoList[i] += " - corrupted.";
                              deleteLine = false;
                           }
                        }
                     }
                  }
               }
               foreach (var mvFile in Directory.GetFiles(fld7z))
               {
                  String fName = Path.GetFileName(mvFile);
                  try
                  {
                     var destFile = Path.Combine(installFolder, fName);
                     // The existing file is deleted first because File.Move does not overwrite a
                     // destination.
                     if (File.Exists(destFile))
                        File.Delete(destFile);
                     File.Move(mvFile, destFile);
                  }
                  catch (Exception)
                  {
                     // Failures on the listed post-update files are ignored entirely, without
                     // logging and without marking the list.
                     if (!_postUpdateFiles.Contains(fName))
                     {
                        bRet = false;   // only return FALSE when non-optional files failed to update
                        log(string.Format("*** Error moving file '{0}' from '{1}' to Installation folder", mvFile, fld7z));
                        Boolean deleteLine = false;
                        // Same marking as for folders, except that the version line is replaced
                        // whole by 'Version: corrupted.', which drops its product prefix.
                        for (int i = 0; i < mw.ServerRepoList.Length; i++)
                        {
                           String prodName = Path.GetFileName(fld7z);
                           if (mw.ServerRepoList[i].EndsWith(prodName + ".jz|"))
                           {
                              mw.ServerRepoList[i] = "";
                              deleteLine = true;
                           }
                           else if (mw.ServerRepoList[i].Contains("Version:") && deleteLine)
                           {
                              mw.ServerRepoList[i] = "Version: corrupted.";
                              deleteLine = false;
                           }
                        }
                     }
                  }
               }
               // Granting runs after all moves, so the rule reaches the newly placed files and
               // folders.
               if (bGrant)
                  GrantDirAccess(installFolder, FileSystemRights.ReadAndExecute);
               log(string.Format("Moving files of '{0}' to {1} folder - Done.", fld7z, installFolder));
               MovePrBar();
            }

            //update _repository.list
            var repoFile = installationFolder + @"\_repository.list";
            if (File.Exists(repoFile))
               File.Delete(repoFile);
            // Saves the possibly edited server list, including blanks and corrupted markers, as
            // the local repository list.
            File.WriteAllLines(repoFile, mw.ServerRepoList);
            // Everyone gets read and execute on the installation folder and full control on the
            // Logs folder, both applied recursively.
            GrantDirAccess(installationFolder, FileSystemRights.ReadAndExecute);
            GrantDirAccess(Path.GetDirectoryName(_logFile), FileSystemRights.FullControl);
         }
         catch (Exception ex)
         {
            // Any unhandled failure skips the remaining steps, is logged together with its inner
            // message if there is one, and makes the result false. The final log lines still run.
            log(ex.Message);
            if (ex.InnerException?.Message != null)
            {
               log(ex.InnerException.Message);
            }
            bRet = false;
         }
         MovePrBar();
         // Logging the final bar value records how many progress steps were reached before the
         // update finished or stopped.
         this.log(String.Format("Steps: {0}", this.uc2PrBar.Value));
         String s = bRet ? "Update completed successfully." : "*** Update completed with ERRORS!" ;
         log(s);
         return bRet;
      }

      private void FindAndDeleteProc(string tmpDir)
      {
         // This updater's own executables and the extractor are never killed; names are compared
         // with exact case.
         var NO_DELETE = new String[] { "Update", "Uninstall", "7zDec" };
         foreach (var sFile in Directory.GetFiles(tmpDir, "*.Exe", SearchOption.AllDirectories))
         {
            String sFileName = Path.GetFileNameWithoutExtension(sFile);
            if (!NO_DELETE.Contains(sFileName))
            {
               bool bDeleted = false;
               // Only processes whose name equals the extracted executable's name are matched, and
               // one named chrome is skipped. Kill failures are ignored, and after any match the
               // method waits about a second for the processes to exit.
               foreach (Process proc in Process.GetProcessesByName(sFileName))
               {
                  if (proc.ProcessName.Equals("chrome", StringComparison.InvariantCulture))
                     continue;
                  try
                  {
                     proc.Kill();
                  }
                  catch (Exception)
                  { }
                  bDeleted = true;
               }
               if (bDeleted)
                  Thread.Sleep(1024);
            }
         }
      }

      private void GrantDirAccess(string fullPath, FileSystemRights fsr)
      {
         var dInfo = new DirectoryInfo(fullPath);
         GrantDirInfoAccess(dInfo, fsr);
      }

      private void GrantDirInfoAccess(DirectoryInfo dInfo, FileSystemRights fsr)
      {
         var dSecurity = dInfo.GetAccessControl();
         // The rule grants the Everyone group (WorldSid) with object and container inheritance but
         // NoPropagateInherit, so it passes only to immediate children. The recursion below
         // therefore applies it explicitly to every subfolder and file.
         dSecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), fsr,
                                                          InheritanceFlags.ObjectInherit |
                                                          InheritanceFlags.ContainerInherit,
                                                          PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
         dInfo.SetAccessControl(dSecurity);
         dInfo.GetDirectories().ToList().ForEach(d => GrantDirInfoAccess(d, fsr));
         dInfo.GetFiles().ToList().ForEach(f => GrantFileInfoAccess(f, fsr));
      }

      private void GrantFileAccess(string fullPath, FileSystemRights fsr)
      {
         var dInfo = new FileInfo(fullPath);
         GrantFileInfoAccess(dInfo, fsr);
      }

      private void GrantFileInfoAccess(FileInfo dInfo, FileSystemRights fsr)
      {
         var dSecurity = dInfo.GetAccessControl();
         // Files carry no inheritance flags, so the rule is a plain allow entry on the file
         // itself.
         dSecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), fsr,
                                                          AccessControlType.Allow));
         dInfo.SetAccessControl(dSecurity);
      }

      private double MovePrBar()
      {
         // Each step raises the bar by one and pumps the dispatcher, so the new value is painted
         // while the update keeps the UI thread busy.
         this.uc2PrBar.Value++;
         DoEvents();
         return this.uc2PrBar.Value;
      }

      private void DoEvents()
      {
         // Invoking an empty action at Background priority blocks until the dispatcher has handled
         // pending work of higher priority, such as layout and rendering.
         Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => { }));
      }

      private void log(string txt)
      {
         // Each entry opens, appends to and closes the file, prefixed with a timestamp to the
         // second.
         if (!String.IsNullOrWhiteSpace(_logFile))
         {
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            File.AppendAllText(_logFile, String.Format("{0} {1}{2}", timestamp, txt, Environment.NewLine));
         }
      }

      private int RunCmd(string cmd, string args, string workingDir)
      {
         StringBuilder sbOutput = new StringBuilder();

         Process process = new System.Diagnostics.Process
         {
            StartInfo = new ProcessStartInfo()
            {
               CreateNoWindow = true,
               UseShellExecute = false,
               WindowStyle = ProcessWindowStyle.Hidden,
               FileName = cmd,
               WorkingDirectory = workingDir,
               Arguments = args,
               RedirectStandardError = true,
               RedirectStandardOutput = true,
            }
         };
         // Standard output is buffered and logged in one piece after exit, while error lines are
         // logged as they arrive. The end-of-stream callback, whose Data is null, adds an empty
         // line to the buffer.
         process.OutputDataReceived += (s, output) =>
            {
               sbOutput.AppendLine(output.Data);
            };

         process.ErrorDataReceived += (s, output) => log(output.Data);

         process.Start();
         process.BeginOutputReadLine();
         process.BeginErrorReadLine();
         // The parameterless WaitForExit also waits for the asynchronous output readers to finish,
         // so the buffer is complete before it is logged.
         process.WaitForExit();
         int exitCode = process.ExitCode;

         process.Close();
         log(sbOutput.ToString());
         return exitCode;
      }

      private void DeleteDirectory(String dir)
      {
         if (Directory.Exists(dir))
            Directory.Delete(dir, true);
         // Deletion can finish after Directory.Delete returns, so the method polls up to 128 times
         // at 256 ms, about 33 seconds in all, until the folder is gone. After that it returns
         // whether or not the folder still exists.
         for (int i = 0; i < 128; i++)
         {
            Thread.Sleep(256);
            if (!Directory.Exists(dir))
               break;
         }
      }

      private void CopyDirectory(string src, string dest)
      {
         Directory.CreateDirectory(dest);
         // Destination paths are formed by replacing the src text in each found path with dest.
         // Folders are created before files so every copy has a parent, and existing files are
         // overwritten.
         foreach (var direct in Directory.GetDirectories(src, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(direct.Replace(src, dest));
         foreach (var file in Directory.GetFiles(src, "*.*", SearchOption.AllDirectories))
            File.Copy(file, file.Replace(src, dest), true);
      }

      private void MoveDirectory(string src, string dest)
      {
         // The source is deleted only after the whole copy succeeds, so a copy failure leaves the
         // source in place.
         CopyDirectory(src, dest);
         DeleteDirectory(src);
      }

   }
}
