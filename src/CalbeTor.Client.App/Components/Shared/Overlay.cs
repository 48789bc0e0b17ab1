/*
 * Holds bindable overlay state: an on/off flag and a content object that is either a progress
 * caption or an error message. ShowProgress and ShowError put a fresh content instance in place
 * and activate the overlay. Inactivate only clears the flag. All three classes raise change
 * notifications through the shared Notifier base.
 */
using CalbeTor.Client.App.ViewModels;

namespace CalbeTor.Client.App.Components.Shared
{
    public class Overlay : Notifier
    {
        private bool _isActive;
        private object _content;

        public bool IsActive
        {
            get { return _isActive; }
            set { SetValue(ref _isActive, value); }
        }

        public object Content
        {
            get { return _content; }
            set { SetValue(ref _content, value); }
        }

        public Overlay()
        {
            // The overlay starts inactive but with empty progress content, so Content is not null
            // after construction.
            Content = new OverlayProgress();
        }

        public void ShowProgress(string text)
        {
            IsActive = true;
            Content = new OverlayProgress()
            {
                Caption = text,
            };
        }

        public void ShowError(string text)
        {
            IsActive = true;
            Content = new OverlayError()
            {
                Message = text,
            };
        }

        public void Inactivate()
        {
            // The last content is kept, so setting IsActive to true on its own would show the
            // previous caption or message again.
            IsActive = false;
        }
    }

    public class OverlayProgress : Notifier
    {
        private string _caption;

        public string Caption
        {
            get { return _caption; }
            set { SetValue(ref _caption, value); }
        }

    }

    public class OverlayError : Notifier
    {
        private string _message;

        public string Message
        {
            get { return _message; }
            set { SetValue(ref _message, value); }
        }
    }
}
