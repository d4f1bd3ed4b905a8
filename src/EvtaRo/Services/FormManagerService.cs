/*
 * Holds the main form, shows or hides it on the form's own thread, and passes file-selection
 * requests to it. A timer started in the constructor hides the form when it elapses and then stops
 * itself, and ShowProgress(true) starts that timer again. Until SetMainForm is called, showing and
 * hiding do nothing and selection returns an empty array.
 */
using System;
using System.Timers;

namespace EvtaRo.Services
{
    public class FormManagerService : IFormManagerService
    {
        private MainForm? _mainForm;
        private readonly System.Timers.Timer _hideTimer = new();

        public FormManagerService()
        {
            _hideTimer.Interval = 4096;
            _hideTimer.Elapsed += HideTimer_Elapsed;
            _hideTimer.Start();
        }

        public void SetMainForm(MainForm mainForm)
        {
            _mainForm = mainForm;
        }

        private void HideTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            if (_mainForm != null)
            {
                // Elapsed runs on a thread-pool thread, so Hide is marshalled onto the form's
                // thread through Invoke.
                _mainForm.Invoke(new Action(() =>
                {
                    _mainForm.Hide();
                }));
            }

            // Stopping here makes each start of the timer produce a single hide.
            _hideTimer.Stop();
        }

        public string[] SelectFilesOrFolder(string operation, string title, string folderPath, string winFilter, int filterIndex)
        {
            if (_mainForm != null)
            {
                return _mainForm.SelectFilesOrFolder(operation, title, folderPath, winFilter, filterIndex);
            }
            // With no form registered there is nothing to show a dialog on, so no paths are
            // returned.
            return [];
        }

        public void ShowProgress(bool bShow)
        {
            if (_mainForm != null)
            {
                if (bShow)
                {
                    _mainForm.Invoke(new Action(() =>
                    {
                        _mainForm.Show();
                    }));
                    // Starting the timer again means the shown form is hidden by HideTimer_Elapsed
                    // if nothing else hides it first.
                    _hideTimer.Start();
                }
                else
                {
                    _mainForm.Invoke(new Action(() =>
                    {
                        _mainForm.Hide();
                    }));
                }
            }
        }
    }
}
