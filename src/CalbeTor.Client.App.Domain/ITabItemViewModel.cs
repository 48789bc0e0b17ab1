/*
 * A view model shown as a tab, with a header, a settable controller and a Closed method.
 */
namespace CalbeTor.Client.App.Domain
{
    public interface ITabItemViewModel : IViewModel
    {
        string Header { get; }

        ITabController CurrentController { get; set; }

        void Closed();
    }
}
