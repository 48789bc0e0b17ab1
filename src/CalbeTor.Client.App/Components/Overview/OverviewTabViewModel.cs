/*
 * A tab controller for the Overview section with one fixed tab. When its view loads and no tabs
 * exist yet, it creates a ComponentSetupViewModel through the factory and opens it.
 */
using CalbeTor.Client.App.Domain;
using CalbeTor.Client.App.ViewModels;

namespace CalbeTor.Client.App.Components.Overview
{
	public class OverviewTabViewModel : TabControllerViewModel
	{
		private IObjectFactory _vmFactory;

		public OverviewTabViewModel(IObjectFactory vmFactory)
		{
			_vmFactory = vmFactory;
			ShowDefaultCloseButton = true;
			FixedTabCount = 1;
		}


		protected override void OnTabViewLoaded()
		{
			if (Tabs.Count == 0)
			{
				var childCtrl = _vmFactory.Create<ComponentSetupViewModel>();
				ShowInNewTab(childCtrl);
			}
		}

	}
}
