/*
 * A node of the main navigation menu that pairs a display header with the view model shown when
 * the node is selected. Children is copied from the params array and is empty when no children are
 * passed.
 */
using System.Collections.ObjectModel;
using CalbeTor.Client.App.ViewModels;
using CalbeTor.Client.App.Domain;

namespace CalbeTor.Client.App.Components.Main
{
	public class MainMenuItem : BaseViewModel
	{
		public string Header { get; }
		public IViewModel ViewModel { get; }
		public ObservableCollection<MainMenuItem> Children { get; }

		public MainMenuItem(string header, IViewModel viewModel, params MainMenuItem[] children)
		{
			this.Header = header;
			this.ViewModel = viewModel;
			this.Children = new ObservableCollection<MainMenuItem>(children);
		}
	}
}
