/*
 * Runs the updater against the folder its own executable sits in. Once the window has loaded, it
 * fetches the server repository list, choosing it by whether the FennotraWebServer service exists,
 * and reads the local _repository.list. It then lets SetServerVersion decide whether to go on.
 * With /auto it updates at once or closes; otherwise it shows the Update button. An update passes
 * the .jz entries to UpdtControl2, records the JB|Version value, starts Uninstall.exe with TmpDir
 * and closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Windows;

namespace Update
{
   /// <summary>
   /// Checks the update server (UpdtControl1), updates the installation it runs from (UpdtControl2),
   /// records the version and hands over to Uninstall.exe, which moves the files Update could not replace.
   /// </summary>
   public partial class MainWindow : Window
   {
      private const string DISPLAY_NAME = "Fennotra Browser";
      private const string WEBSERVERNAME = "FennotraWebServer";
      private const string JB_VERSION = "JB|Version:";
      /// <summary>
      /// The folder comes from the running assembly's location, so the update always targets the
      /// installation it was started from.
      /// </summary>
      private readonly string _installationFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
      private readonly bool _auto;
      private readonly UpdtControl1 _updtControl1 = new UpdtControl1();

      public String[] ServerRepoList { get; set; }
      public String[] LocalRepoList { get; set; }
      public Dictionary<string, string> RepoUrl { get; } = new Dictionary<string, string>();
      /// <summary>
      /// A fixed folder under the user's temp path, which Uninstall.exe receives through
      /// /clear_tmp.
      /// </summary>
      public String TmpDir { get; } = Path.Combine(Path.GetTempPath(), "~JB~Update");
      public Boolean Downgrade { get; }

      public MainWindow()
      {
         InitializeComponent();
         var args = Environment.GetCommandLineArgs();
         // Array Contains compares whole arguments exactly, so "/Auto" or "/auto=1" does not
         // enable automatic mode.
         _auto = args.Contains("/auto");
         Downgrade = args.Contains("/downgrade");
         ucHost.Content = _updtControl1;
         // BeginInvoke queues the check after Loaded, so the window is already shown while the
         // server is contacted.
         Loaded += (s, e) => Dispatcher.BeginInvoke(new Action(CheckForUpdates));
      }

      private void CheckForUpdates()
      {
         _updtControl1.Init(this);
         // The flag passed in says whether a Windows service named FennotraWebServer is installed
         // on this machine.
         ServerRepoList = _updtControl1.GetServerRepoList(ServiceController.GetServices().Any(s => s.ServiceName == WEBSERVERNAME));
         var localRepo = Path.Combine(_installationFolder, "_repository.list");
         // LocalRepoList stays null when the installation has no _repository.list.
         LocalRepoList = File.Exists(localRepo) ? File.ReadAllLines(localRepo) : null;

         // When this check fails, an automatic run closes silently, while a manual run stays open
         // without the Update button.
         if (!_updtControl1.SetServerVersion())
         {
            if (_auto)
               Close();
            return;
         }

         if (_auto)
            PerformUpdate();
         else
            btnUpdate.Visibility = Visibility.Visible;
      }

      private void PerformUpdate()
      {
         btnUpdate.IsEnabled = false;
         btnClose.IsEnabled = false;
         var updtControl2 = new UpdtControl2();
         ucHost.Content = updtControl2;
         // Only lines containing ".jz|" are handed over as the entries to update.
         updtControl2.PerformUpdate(this, _installationFolder, ServerRepoList.Where(line => line.Contains(".jz|")).ToList());

         // For a line "JB|Version: x.y", the prefix is cut off and the trimmed "x.y" is recorded;
         // without such a line no version is written.
         var jbVersion = ServerRepoList.FirstOrDefault(line => line.StartsWith(JB_VERSION));
         if (jbVersion != null)
            new UpdateUninstall(DISPLAY_NAME, _installationFolder).UpdateVersion(jbVersion.Substring(JB_VERSION.Length).Trim());

         // TmpDir is quoted because the temp path may contain spaces; the process is started
         // directly, and the window closes without waiting for it.
         Process.Start(new ProcessStartInfo(Path.Combine(_installationFolder, "Uninstall.exe"), $"/clear_tmp \"{TmpDir}\"")
         {
            WorkingDirectory = _installationFolder,
            UseShellExecute = false
         });
         Close();
      }

      private void btnUpdate_Click(object sender, RoutedEventArgs e)
      {
         PerformUpdate();
      }

      private void btnClose_Click(object sender, RoutedEventArgs e)
      {
         Close();
      }
   }
}
