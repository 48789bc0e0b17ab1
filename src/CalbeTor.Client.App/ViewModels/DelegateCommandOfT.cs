using System;
using System.Windows.Input;

namespace CalbeTor.Client.App.ViewModels
{
    /// <summary>
    /// A command that runs a delegate with its parameter; CanExecute is asked again on WPF's
    /// requery.
    /// </summary>
    public class DelegateCommand<T> : ICommand
    {
        private readonly Action<T> _onExecute;
        private readonly Predicate<T> _onCanExecute;

        public DelegateCommand(Action<T> onExecute) : this(onExecute, null)
        {
        }

        public DelegateCommand(Action<T> onExecute, Predicate<T> onCanExecute)
        {
            _onExecute = onExecute ?? throw new ArgumentNullException(nameof(onExecute));
            _onCanExecute = onCanExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            // The event cannot be raised from here. CanExecute is asked again only when WPF's
            // CommandManager suggests a requery.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        /// <summary>
        /// Without a predicate the command can always execute.
        /// </summary>
        public bool CanExecute(object parameter) => _onCanExecute == null || _onCanExecute(Cast(parameter));

        public void Execute(object parameter) => _onExecute(Cast(parameter));

        /// <summary>
        /// A parameter that is not a T, null included, becomes default(T), so a value type gets 0
        /// or false instead of a cast exception.
        /// </summary>
        private static T Cast(object parameter) => parameter is T value ? value : default(T);
    }
}
