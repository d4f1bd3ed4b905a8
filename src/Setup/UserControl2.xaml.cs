/*
 * Installation-folder page: it shows a default folder under Program Files, lets the user pick
 * another with a folder dialog, and hands back whatever the text box holds.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Setup
{
    /// <summary>
    /// Interaction logic for UserControl2.xaml
    /// </summary>
    public partial class UserControl2 : UserControl
    {
        public UserControl2()
        {
            InitializeComponent();

            var pfs = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            txtFPath.Text = pfs + @"\Jonas Software Applications\Fennotra Browser";
        }

        /// <summary>
        /// The dialog opens at the current text and its result is not checked; on cancel,
        /// SelectedPath keeps that seeded value, so the text stays as it was.
        /// </summary>
        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.FolderBrowserDialog openFileDialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                openFileDialog.SelectedPath = txtFPath.Text;
                openFileDialog.RootFolder = Environment.SpecialFolder.ProgramFiles;
                openFileDialog.ShowDialog();

                txtFPath.Text = openFileDialog.SelectedPath;
            }
        }

        /// <summary>
        /// Returns the text as typed, with no path validation.
        /// </summary>
        public string GetInstallationFolder()
        {
            return txtFPath.Text;
        }
    }
}
