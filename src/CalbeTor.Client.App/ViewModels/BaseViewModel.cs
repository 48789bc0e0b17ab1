/*
 * Common base for view models. It captures the synchronization context of the constructing thread,
 * names the dialog host used for inline dialogs, holds command bindings, and shows dialogs through
 * DialogRunner.
 */
using CalbeTor.Client.App.Domain;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace CalbeTor.Client.App.ViewModels
{
    public abstract class BaseViewModel : Notifier, IViewModel
    {
        protected SynchronizationContext CreatedContext { get; private set; }
        public string DialogHostID { get; protected set; }
        public CommandBindingCollection CommandBindings { get; } = new CommandBindingCollection();

        public BaseViewModel()
        {
            // SynchronizationContext.Current is null on a thread that has no context, so a view
            // model built off the UI thread gets null here.
            CreatedContext = SynchronizationContext.Current;
            DialogHostID = "RootDlg";
        }

        protected async Task<object> ShowInlineDialog(object content)
        {
            using (var dlg = new DialogRunner(content, DialogHostID))
            {
                // The dialog host's task completes with the value passed when the dialog is
                // closed, and that value is returned here.
                return await dlg.WaitForCloseAsync();
            }
        }
    }
}
