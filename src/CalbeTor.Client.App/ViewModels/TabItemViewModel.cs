/*
 * Base for tab content. It holds the header and the owning controller, and routes the explicit
 * ITabItemViewModel.Closed call to the overridable OnTabClosed hook.
 */
using CalbeTor.Client.App.Domain;

namespace CalbeTor.Client.App.ViewModels
{
    public abstract class TabItemViewModel : BaseViewModel, ITabItemViewModel
    {
        public string Header { get; protected set; }
        public ITabController CurrentController { get; set; }


        void ITabItemViewModel.Closed()
        {
            OnTabClosed();
        }

        protected virtual void OnTabClosed()
        {
        }
    }
}
