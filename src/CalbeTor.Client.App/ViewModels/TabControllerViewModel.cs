/*
 * Base view model for a tab strip. It keeps an observable list of tab view models and the selected
 * tab, and sets itself as the controller of every tab added through ShowInNewTab or AddTab. Only
 * ShowInNewTab also selects the new tab. Closing follows two paths: CloseTab removes a tab and
 * selects the first one left, while the Dragablz closing callback only tells the tab it closed,
 * through OnTabItemClosed. Derived classes hook OnTabViewLoaded, which CmdTabViewLoaded runs, and
 * OnTabItemClosed.
 */
using CalbeTor.Client.App.Domain;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace CalbeTor.Client.App.ViewModels
{
    public abstract class TabControllerViewModel : BaseViewModel, ITabController
    {
        private ITabItemViewModel _selectedTab = null;
        public ObservableCollection<ITabItemViewModel> Tabs { get; }
        public DelegateCommand CmdTabViewLoaded { get; }

        public bool ShowDefaultCloseButton { get; protected set; }

        public int FixedTabCount { get; protected set; }

        public ITabItemViewModel SelectedTab
        {
            get { return _selectedTab; }
            set { SetValue(ref _selectedTab, value, null); }
        }

        public TabControllerViewModel()
        {
            Tabs = new ObservableCollection<ITabItemViewModel>();

            CmdTabViewLoaded = new DelegateCommand((p) => OnTabViewLoaded());
        }

        public void ShowFirstTab()
        {
            // First throws InvalidOperationException when Tabs is empty.
            SelectedTab = Tabs.First();
        }

        public void CloseTab(ITabItemViewModel oldTab)
        {
            Tabs.Remove(oldTab);
            // If the removed tab was the only one, Tabs is now empty and First throws
            // InvalidOperationException.
            SelectedTab = Tabs.First();
        }

        public void ShowInNewTab(ITabItemViewModel newTab)
        {
            newTab.CurrentController = this;
            Tabs.Add(newTab);
            SelectedTab = newTab;
        }

        public void ShowInNewOrFocusExistingTab(ITabItemViewModel newTab)
        {
            // == on an interface type compares references, so only the same instance is focused; a
            // distinct but equal object is opened as a new tab.
            var existing = Tabs.FirstOrDefault(x => x == newTab);
            if (existing != null)
            {
                SelectedTab = existing;
            }
            else
            {
                ShowInNewTab(newTab);
            }
        }

        public void AddTab(ITabItemViewModel newTab)
        {
            newTab.CurrentController = this;
            Tabs.Add(newTab);
        }

        public ExecutedRoutedEventHandler OnOpenCommand
        {
            get { return (OnOpenRoutedCommand); }
        }

        public Dragablz.ItemActionCallback ClosingTabItemHandler
        {
            get { return (ClosingTabItemHandlerImpl); }
        }

        /// <summary>
        /// Callback to handle tab closing.
        /// </summary>
        private void ClosingTabItemHandlerImpl(Dragablz.ItemActionCallbackArgs<Dragablz.TabablzControl> args)
        {
            // The cast assumes each Dragablz item's DataContext is a tab view model and throws
            // InvalidCastException otherwise.
            var docVm = (ITabItemViewModel)args.DragablzItem.DataContext;

            OnTabItemClosed(docVm);
        }

        private void OnOpenRoutedCommand(object sender, ExecutedRoutedEventArgs e)
        {
        }

        protected virtual void OnTabViewLoaded()
        {
        }

        protected virtual void OnTabItemClosed(ITabItemViewModel item)
        {
            item.Closed();
        }
    }
}
