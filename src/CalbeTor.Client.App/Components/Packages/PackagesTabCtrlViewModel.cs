/*
 * A tab controller for the Packages section with one fixed tab. When its view loads and no tabs
 * exist yet, it creates a PackagesViewModel through the factory and opens it.
 */
using CalbeTor.Client.App.Domain;
using CalbeTor.Client.App.ViewModels;

namespace CalbeTor.Client.App.Components.Packages
{
	public class PackagesTabCtrlViewModel : TabControllerViewModel
	{
		private IObjectFactory _objFactory;

		public PackagesTabCtrlViewModel(IObjectFactory factory) : base()
		{
			ShowDefaultCloseButton = true;
			FixedTabCount = 1;
			_objFactory = factory;
		}


		protected override void OnTabViewLoaded()
		{
			if (Tabs.Count == 0)
			{
				var vm = _objFactory.Create<PackagesViewModel>();
				ShowInNewTab(vm);
			}
		}
	}
}
