/*
 * Non-generic shorthand for DelegateCommand<object>. It passes the execute action and the optional
 * can-execute predicate straight to the generic base.
 */
using System;

namespace CalbeTor.Client.App.ViewModels
{
    public class DelegateCommand : DelegateCommand<object>
    {
        public DelegateCommand(Action<object> onExecute) : base(onExecute)
        {
        }

        public DelegateCommand(Action<object> onExecute, Predicate<object> onCanExecute) : base(onExecute, onCanExecute)
        {
        }
    }
}
