/*
 * Shows a view for a view model, either by its type alone or from a given instance.
 */
namespace CalbeTor.Client.App.Domain
{
    public interface IViewService
    {
        void ShowView<T>() where T : class, IViewModel;
        void ShowView<T>(T instance) where T : class, IViewModel;
    }
}
