using System.Windows.Controls;
using CalbeTor.Client.App.ViewModels;

namespace CalbeTor.Client.App.Views
{
    /// <summary>
    /// The tabs of a tab controller; its CmdTabViewLoaded runs each time the view is shown.
    /// </summary>
    public partial class TabControllerView : UserControl
    {
        public TabControllerView()
        {
            InitializeComponent();
            Loaded += (s, e) => (DataContext as TabControllerViewModel)?.CmdTabViewLoaded.Execute(null);
        }
    }
}
