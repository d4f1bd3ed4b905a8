/*
 * Receives the main form through SetMainForm and offers a file or folder dialog and a progress
 * toggle.
 */
namespace EvtaRo.Services
{
    public interface IFormManagerService
    {
        void SetMainForm(MainForm mainForm);
        /// <summary>
        /// The dialog results come back as an array of path strings.
        /// </summary>
        string[] SelectFilesOrFolder(string operation, string title, string folderPath, string winFilter, int filterIndex);
        void ShowProgress(bool bShow);
    }
}
