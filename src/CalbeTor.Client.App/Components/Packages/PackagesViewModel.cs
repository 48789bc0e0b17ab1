/*
 * A tab listing packages available to install, split into lab devices and lab providers. Two
 * DynamicData pipelines over AvailablePackages wrap each package in a PackageInfoViewModel and
 * bind on the dispatcher. Installing runs through ApplicationCommands.Open with the package as the
 * parameter: it asks for an instance name in an inline dialog, calls the service, and reports the
 * outcome as a snack message. Dispose releases both subscriptions.
 */
using DynamicData.Binding;
using System;
using CalbeTor.Client.App.ViewModels;
using CalbeTor.Client.App.Domain;
using CalbeTor.Domain;
using DynamicData;
using System.Reactive.Linq;
using CalbeTor.Client.App.Components.Shared;
using System.Threading.Tasks;
using System.Reactive.Disposables;
using System.Windows.Input;

namespace CalbeTor.Client.App.Components.Packages
{
	public class PackagesViewModel : TabItemViewModel, IDisposable
	{
		private readonly ICalbeTorService _service;
		private readonly ISnackPublisher _snack;
		private readonly IObservableCollection<PackageInfoViewModel> _devicePackages;
		private readonly IObservableCollection<PackageInfoViewModel> _providerPackages;
		private IDisposable _cleanup;

		public IObservableCollection<PackageInfoViewModel> LabDevices { get { return _devicePackages; } }
		public IObservableCollection<PackageInfoViewModel> LabProviders { get { return _providerPackages; } }
		public Overlay Overlay { get; }
       

		public PackagesViewModel(ICalbeTorService service, ISnackPublisher snack)
		{
			this._service = service;
			this._snack = snack;
			_devicePackages = new ObservableCollectionExtended<PackageInfoViewModel>();
			_providerPackages = new ObservableCollectionExtended<PackageInfoViewModel>();
			Header = "PACKAGES";

			var devPckgs = service.AvailablePackages.Connect()
								.Filter(x => x.TypeOfPackage == Package.PackageTypes.LabDevice)
								.Transform(x => new PackageInfoViewModel(x))
								.ObserveOnDispatcher()
								.Bind(_devicePackages).Subscribe();

			var providerPckgs = service.AvailablePackages.Connect()
							.Filter(x => x.TypeOfPackage ==Package.PackageTypes.LabProvider)
							.Transform(x => new PackageInfoViewModel(x))
							.ObserveOnDispatcher()
							.Bind(_providerPackages).Subscribe();

			_cleanup = new CompositeDisposable(devPckgs, providerPckgs);

			Overlay = new Overlay();

			// CanExecute is false while the overlay is active, so a second install cannot start
			// while one is in progress.
			CommandBindings.Add(new System.Windows.Input.CommandBinding(ApplicationCommands.Open,
				async (s, e) => await InstallPackage((PackageInfoViewModel)e.Parameter),
			    /* CanExecuteRoutedEventHandler */ (s, e) =>
				{
					e.CanExecute = !Overlay.IsActive;
				}));
		}

		private async Task InstallPackage(PackageInfoViewModel package)
		{
			var dlg = new  PackageNameDlg { Caption="Instance Name" };
			var dlgResult = await ShowInlineDialog(dlg);

			try
			{
				// Only a boolean true result continues. Any other result, such as a non-bool
				// dismissal value, returns here, and the finally block still runs
				// Overlay.Inactivate.
				if (!(dlgResult is bool)) return;
				if (((bool)dlgResult) == false) return;

				Overlay.ShowProgress("Installing");
				int installResult = await _service.InstallPackage(dlg.InstanceName, package.ID, package.SelectedVersion);
				// Return codes other than a duplicate instance or success produce no snack
				// message.
				if (installResult == ReturnCodes.INSTALL_DUP_INSTANCE)
				{
					_snack.Publish(SnackMessage.BuildFail($"There is already an instance named '{dlg.InstanceName}'"));
				}
				else if (installResult == ReturnCodes.SUCCESS)
				{
					_snack.Publish(SnackMessage.BuildOK("Installation Succeeded"));
				}
			}
			catch (Exception ex)
			{
				_snack.Publish(SnackMessage.BuildFail(ex.Message));
			}
			finally
			{
				Overlay.Inactivate();
			}
		}

		public void Dispose()
		{
			// Setting the field to null makes any later Dispose call do nothing.
			if (_cleanup != null)
			{
				_cleanup.Dispose();
				_cleanup = null;
			}
		}
	}
}
