/*
 * Drives the install wizard by swapping user controls in ucHost. The first Next shows the folder
 * picker, and the second runs the install inside the click handler. After a successful install it
 * sets up the updater schedule, records this setup's version and starts the updater. Either way it
 * ends on a result page that leaves only the Close button.
 */
using System.Reflection;
using System.Windows;

namespace Setup
{
    /// <summary>
    /// The install wizard: welcome, installation folder, install, done.
    /// </summary>
    public partial class MainWindow : Window
    {
        private const string DISPLAY_NAME = "Fennotra Browser";
        /// <summary>
        /// The welcome and folder controls are kept in fields because btnNext_Click decides the
        /// current step by comparing ucHost.Content with them by reference.
        /// </summary>
        private readonly UserControl1 _welcome = new UserControl1();
        private readonly UserControl2 _folder = new UserControl2();

        public MainWindow()
        {
            InitializeComponent();

            _welcome.lblText.Content = "This will install Fennotra Browser on your computer.\nPress Next to choose the installation folder.";
            ucHost.Content = _welcome;
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            if (ucHost.Content == _welcome)
            {
                ucHost.Content = _folder;
                return;
            }

            var installationFolder = _folder.GetInstallationFolder();
            // Next and Cancel are disabled before the install so that neither can be pressed while
            // it runs.
            btnNext.IsEnabled = false;
            btnCancel.IsEnabled = false;

            var install = new UserControl3();
            ucHost.Content = install;
            var installed = install.PerformInstall(installationFolder, true);
            if (installed)
            {
                // These three steps run only when the install succeeded, and in this order, with
                // the updater started last.
                install.SetupUpdaterScheduler(installationFolder);
                // The recorded version is this setup executable's assembly version.
                new UpdateUninstall(DISPLAY_NAME, installationFolder).UpdateVersion(Assembly.GetExecutingAssembly().GetName().Version.ToString());
                install.ExecUpdater(installationFolder);
            }

            var done = new UserControl1();
            done.lblText.Content = installed
                ? $"Fennotra Browser is installed in {installationFolder}."
                : $"Fennotra Browser could not be installed. The log is in {installationFolder}\\Logs.";
            ucHost.Content = done;
            // Next and Cancel are hidden and Close is shown, so the result page can only be
            // closed.
            btnNext.Visibility = Visibility.Collapsed;
            btnCancel.Visibility = Visibility.Collapsed;
            btnClose.Visibility = Visibility.Visible;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
