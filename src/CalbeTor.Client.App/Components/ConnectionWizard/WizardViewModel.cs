/*
 * Drives a chain of wizard pages shown in an inline dialog. Content holds the current page;
 * setting it copies that page's caption, header and description into bindable properties. Next
 * asks the page for its successor and closes with true when there is none; Cancel closes with
 * false.
 */
using CalbeTor.Client.App.ViewModels;
using System;

namespace CalbeTor.Client.App.Components.ConnectionWizard
{
    public class WizardViewModel : BaseViewModel, IInlineDialogContent
    {
        /// <summary>
        /// Set by OnDialogOpened; Cancel and a final Next call it, so the dialog host must call
        /// OnDialogOpened first.
        /// </summary>
        Action<object> _closeHandle;

        public DelegateCommand CmdNext { get; }
        public DelegateCommand CmdPrev { get; }
        public DelegateCommand CmdCancel { get; }

        string _nextCaption;
        public string NextCaption
        {
            get => _nextCaption;
            set => SetValue(ref _nextCaption, value, OnContentChange);
        }

        string _header;
        public string Header
        {
            get => _header;
            set => SetValue(ref _header, value);
        }

        string _description;
        public string Description
        {
            get => _description;
            set => SetValue(ref _description, value);
        }

        WizardPage _content;
        public WizardPage Content
        {
            get => _content;
            set => SetValue(ref _content, value, OnContentChange);
        }

        public WizardViewModel(WizardPage startPage)
        {
            // Button enablement defers to the current page, e.g. a TCP page with an invalid port
            // disables Next.
            this.CmdNext = new DelegateCommand(p => OnCmdNext(), p => this.Content.AllowNext());
            this.CmdPrev = new DelegateCommand(p => OnCmdPrev(), p => this.Content.AllowPrev());
            this.CmdCancel = new DelegateCommand(p => _closeHandle(false));
            this.Content = startPage;
        }

        void OnCmdPrev()
        {
            // Goes to the page recorded in Prev; the connection-type page disables Prev.
            this.Content = this.Content.Prev;
        }

        void OnContentChange()
        {
            this.NextCaption = this.Content.NextButtonCaption();
            this.Header = this.Content.Header;
            this.Description = this.Content.Description;
        }

        void OnCmdNext()
        {
            var next = this.Content.GetNext();
            if(next == null)
            {
                _closeHandle(true);
                return;
            }
            this.Content = next;
        }

        public void OnDialogOpened(Action<object> closeHandle)
        {
            _closeHandle = closeHandle;
        }
    }
}
