using System.Windows.Controls;
using CalbeTor.Client.App.ViewModels;

namespace CalbeTor.Client.App.Views
{
    /// <summary>
    /// The store's packages; the view model's command bindings (install through
    /// ApplicationCommands.Open) are joined to the view.
    /// </summary>
    public partial class PackagesView : UserControl
    {
        public PackagesView()
        {
            InitializeComponent();
            DataContextChanged += (s, e) =>
            {
                CommandBindings.Clear();
                if (e.NewValue is BaseViewModel vm)
                    CommandBindings.AddRange(vm.CommandBindings);
            };
        }
    }
}
