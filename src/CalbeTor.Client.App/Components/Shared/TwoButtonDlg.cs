/*
 * An inline dialog with a caption, arbitrary content and OK/Cancel commands. The commands report
 * true or false through a close callback that is supplied when the dialog opens. Subclasses can
 * override both the OK enable check and the OK action.
 */
using CalbeTor.Client.App.ViewModels;
using System;

namespace CalbeTor.Client.App.Components.Shared
{
    public class TwoButtonDlg : IInlineDialogContent
    {
        private Action<object> _closeHandle;

        public string Caption { get; set; }
        public string OKCaption { get; set; }
        public string CancelCaption { get; set; }
        public object Content { get; private set; }
        public DelegateCommand CmdCancel { get; }
        public DelegateCommand CmdOK { get; }

        public TwoButtonDlg(string caption, object content)
        {
            Caption = caption;
            Content = content;
            // Both commands call the handle stored by OnDialogOpened, and that handle is null
            // until OnDialogOpened has run.
            CmdCancel = new DelegateCommand((x) => { _closeHandle(false); });
            CmdOK = new DelegateCommand((x) => { OnCmdOK(); }, (x) => { return OnCanCmdOK(); });
            OKCaption = "OK";
            CancelCaption = "Cancel";
        }

        protected virtual bool OnCanCmdOK()
        {
            return true;
        }

        /// <summary>
        /// An override that skips this base call must close the dialog itself, or OK leaves it
        /// open.
        /// </summary>
        protected virtual void OnCmdOK()
        {
            _closeHandle(true);
        }

        public void OnDialogOpened(Action<object> closeHandle)
        {
            _closeHandle = closeHandle;
        }
    }
}
