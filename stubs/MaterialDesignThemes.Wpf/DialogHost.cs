// Stand-in for MaterialDesignThemes (not served here): the dialog host and snackbar types the
// client uses. A renderer: the host shows the dialog content in place of its own, nothing more.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf
{
    public delegate void DialogOpenedEventHandler(object sender, DialogOpenedEventArgs eventArgs);

    public delegate void DialogClosingEventHandler(object sender, DialogClosingEventArgs eventArgs);

    public class DialogOpenedEventArgs : EventArgs
    {
        public DialogOpenedEventArgs(DialogSession session) => Session = session;

        public DialogSession Session { get; }
    }

    public class DialogClosingEventArgs : EventArgs
    {
        public DialogClosingEventArgs(DialogSession session, object parameter)
        {
            Session = session;
            Parameter = parameter;
        }

        public DialogSession Session { get; }
        public object Parameter { get; }
    }

    public class DialogSession
    {
        private readonly DialogHost _host;
        private readonly DialogClosingEventHandler _closing;
        private readonly TaskCompletionSource<object> _result = new TaskCompletionSource<object>();

        internal DialogSession(DialogHost host, object content, DialogClosingEventHandler closing)
        {
            _host = host;
            Content = content;
            _closing = closing;
        }

        public object Content { get; }

        internal Task<object> Result => _result.Task;

        public void Close() => Close(null);

        public void Close(object parameter)
        {
            if (_result.Task.IsCompleted)
                return;
            _closing?.Invoke(_host, new DialogClosingEventArgs(this, parameter));
            _host.DialogContent = null;
            _host.IsOpen = false;
            _result.SetResult(parameter);
        }
    }

    /// <summary>
    /// Shows a dialog's content over its own content; Show finds the host by its Identifier.
    /// </summary>
    public class DialogHost : ContentControl
    {
        private static readonly List<WeakReference<DialogHost>> Hosts = new List<WeakReference<DialogHost>>();

        public static readonly DependencyProperty IdentifierProperty =
            DependencyProperty.Register(nameof(Identifier), typeof(object), typeof(DialogHost));

        public static readonly DependencyProperty IsOpenProperty =
            DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(DialogHost));

        public static readonly DependencyProperty DialogContentProperty =
            DependencyProperty.Register(nameof(DialogContent), typeof(object), typeof(DialogHost));

        public DialogHost()
        {
            lock (Hosts)
                Hosts.Add(new WeakReference<DialogHost>(this));

            // Its own content, with the dialog's content over it while open.
            var dialog = new FrameworkElementFactory(typeof(ContentPresenter));
            dialog.SetBinding(ContentPresenter.ContentProperty, new System.Windows.Data.Binding(nameof(DialogContent)) { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            dialog.SetBinding(UIElement.VisibilityProperty, new System.Windows.Data.Binding(nameof(IsOpen)) { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent, Converter = new BooleanToVisibilityConverter() });
            var grid = new FrameworkElementFactory(typeof(Grid));
            grid.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            grid.AppendChild(dialog);
            Template = new ControlTemplate(typeof(DialogHost)) { VisualTree = grid };
        }

        public object Identifier
        {
            get => GetValue(IdentifierProperty);
            set => SetValue(IdentifierProperty, value);
        }

        public bool IsOpen
        {
            get => (bool)GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }

        public object DialogContent
        {
            get => GetValue(DialogContentProperty);
            set => SetValue(DialogContentProperty, value);
        }

        /// <summary>
        /// This stub reopens an already open host by replacing its content, and takes the last
        /// match when several hosts share the identifier. MaterialDesignThemes throws in both
        /// cases.
        /// </summary>
        public static Task<object> Show(object content, object dialogIdentifier, DialogOpenedEventHandler openedEventHandler, DialogClosingEventHandler closingEventHandler)
        {
            DialogHost host = null;
            lock (Hosts)
                foreach (var reference in Hosts)
                    if (reference.TryGetTarget(out var candidate) && Equals(candidate.Identifier, dialogIdentifier))
                        host = candidate;
            if (host == null)
                throw new InvalidOperationException("No DialogHost with identifier " + dialogIdentifier);

            var session = new DialogSession(host, content, closingEventHandler);
            host.DialogContent = content;
            host.IsOpen = true;
            openedEventHandler?.Invoke(host, new DialogOpenedEventArgs(session));
            return session.Result;
        }
    }

    /// <summary>
    /// Holds the messages a Snackbar shows, newest last.
    /// </summary>
    public class SnackbarMessageQueue
    {
        public ObservableCollection<object> Messages { get; } = new ObservableCollection<object>();

        public void Enqueue(object content) => Enqueue(content, null, null);

        /// <summary>
        /// The action content and handler are ignored here, so no action button appears. The
        /// library's snackbar shows them as an action button.
        /// </summary>
        public void Enqueue(object content, object actionContent, Action actionHandler)
        {
            Action add = () => Messages.Add(content);
            if (Application.Current?.Dispatcher != null)
                Application.Current.Dispatcher.BeginInvoke(add);
            else
                add();
        }
    }

    /// <summary>
    /// Shows the newest message of its queue.
    /// </summary>
    public class Snackbar : ItemsControl
    {
        public static readonly DependencyProperty MessageQueueProperty =
            DependencyProperty.Register(nameof(MessageQueue), typeof(SnackbarMessageQueue), typeof(Snackbar),
                new PropertyMetadata((d, e) => ((Snackbar)d).ItemsSource = ((SnackbarMessageQueue)e.NewValue)?.Messages));

        public SnackbarMessageQueue MessageQueue
        {
            get => (SnackbarMessageQueue)GetValue(MessageQueueProperty);
            set => SetValue(MessageQueueProperty, value);
        }
    }
}
