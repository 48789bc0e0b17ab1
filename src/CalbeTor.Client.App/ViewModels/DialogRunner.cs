/*
 * Opens content in a MaterialDesign DialogHost chosen by id and exposes the task that completes
 * when that dialog closes. When the host reports the dialog open, content that implements
 * IInlineDialogContent is handed a callback that closes the session with a result. Disposing
 * closes the session only if the dialog task has not completed yet.
 */
using System;
using System.Threading.Tasks;

namespace CalbeTor.Client.App.ViewModels
{
    using MaterialDesignThemes.Wpf;
    public class DialogRunner : IDisposable
    {
        private Task<object> _dialogTask;
        private DialogSession _dlgSession;
        private string _dlgId;

        public DialogRunner(object content, string dlgId)
        {
            _dialogTask = DialogHost.Show(content, dlgId, OnDialogOpened, OnDialogClosing);
            _dlgId = dlgId;
        }

        public Task<object> WaitForCloseAsync()
        {
            return (_dialogTask);
        }

        private void OnDialogClosing(object sender, DialogClosingEventArgs eventArgs)
        {

        }

        private void OnDialogOpened(object sender, DialogOpenedEventArgs eventArgs)
        {
            // The session exists only after the host raises the opened event, so CloseDialog and
            // Dispose have nothing to close before then.
            _dlgSession = eventArgs.Session;
            if (_dlgSession.Content is IInlineDialogContent vm)
            {
                vm.OnDialogOpened(CloseDialog);
            }
        }

        private void CloseDialog(object parameter)
        {
            _dlgSession?.Close(parameter);
        }

        #region IDisposable Support

        public void Dispose()
        {
            if (!_dialogTask.IsCompleted)
            {
                _dlgSession?.Close();
            }
            _dlgSession = null;
        }

        #endregion IDisposable Support
    }
}
