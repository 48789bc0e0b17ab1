/*
 * Declares tab operations: open a new tab, open one or focus an existing one, add, close, and show
 * the first tab.
 */
namespace CalbeTor.Client.App.Domain
{
    public interface ITabController
    {
        void ShowInNewTab(ITabItemViewModel newTab);
        void ShowInNewOrFocusExistingTab(ITabItemViewModel newTab);
        void AddTab(ITabItemViewModel newTab);
        void CloseTab(ITabItemViewModel oldTab);
        void ShowFirstTab();
    }
}
