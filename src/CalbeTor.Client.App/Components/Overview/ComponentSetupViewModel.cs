/*
 * A tab listing installed packages, split into lab devices and lab providers, each wrapped in a
 * PackageInstanceViewModel that can open its details in another tab. Two DynamicData pipelines
 * filter the service's InstalledPackages by type, switch to the main thread, transform and bind
 * into the observable collections. DisposeMany disposes each wrapper as it leaves the list. The
 * overlay starts in a progress state and is then driven by ServiceConnectionChanged: an error when
 * disconnected, hidden when connected. Errors on the service event stream are also shown on the
 * overlay.
 */
using CalbeTor.Client.App.Domain;
using CalbeTor.Client.App.ViewModels;
using DynamicData.Binding;
using System;
using CalbeTor.Client.App.Components.Shared;
using System.Reactive.Disposables;
using DynamicData;
using System.Reactive.Linq;
using CalbeTor.Domain;
using CalbeTor.Client.App.Components.Packages;
using CalbeTor.Package;

namespace CalbeTor.Client.App.Components.Overview
{
	public class ComponentSetupViewModel : TabItemViewModel
	{
		private ICalbeTorService _service;
		private IDisposable _cleanup;

		private readonly IObservableCollection<PackageInstanceViewModel> _devicePackages;
		private readonly IObservableCollection<PackageInstanceViewModel> _providerPackages;


		public IObservableCollection<PackageInstanceViewModel> LabDevices { get { return _devicePackages; } }
		public IObservableCollection<PackageInstanceViewModel> LabProviders { get { return _providerPackages; } }

		public Overlay Overlay { get; }

		public ComponentSetupViewModel(ICalbeTorService service, IJsonSerializer serializer, ISnackPublisher snack, ISchedulerProvider scheduler)
		{
			Header = "Components";

			_devicePackages = new ObservableCollectionExtended<PackageInstanceViewModel>();
			_providerPackages = new ObservableCollectionExtended<PackageInstanceViewModel>();
			Overlay = new Overlay();
			Overlay.ShowProgress("");
			_service = service;
			// ObserveOn comes before Transform, so each view model is both created and bound on
			// the main thread.
			var devicesSub = service.InstalledPackages.Connect()
								.Filter(x => x.TypeOfPackage == PackageTypes.LabDevice)
								.ObserveOn(scheduler.MainThread)
								.Transform(x => new PackageInstanceViewModel(x, service, serializer, snack, scheduler, OnOpenInstanceDetails))
								.Bind(_devicePackages)
								.DisposeMany().Subscribe();

			var providersSub = service.InstalledPackages.Connect()
								 .Filter(x => x.TypeOfPackage == PackageTypes.LabProvider)
								 .ObserveOn(scheduler.MainThread)
								.Transform(x => new PackageInstanceViewModel(x, service, serializer, snack, scheduler, OnOpenInstanceDetails))
								 .Bind(_providerPackages)
								 .DisposeMany().Subscribe();

			var connSub = _service.ServiceConnectionChanged.Subscribe(connected =>
				{
					if (!connected)
					{
						Overlay.ShowError("Unable to connect to the service, check that the service is up and running.");
						return;
					}
					Overlay.Inactivate();
				});

			var eventsSub = service.ServiceEvents.Subscribe(x =>
				{

				}, OnServiceError);

			// All four subscriptions are held in one CompositeDisposable so they can be released
			// together.
			_cleanup = new CompositeDisposable(devicesSub, providersSub, connSub, eventsSub);
		}


		private void OnOpenInstanceDetails(PackageInstanceViewModel vm)
		{
			CurrentController.ShowInNewOrFocusExistingTab(vm);
		}

		private void OnServiceError(Exception ex)
		{
			Overlay.ShowError("Management service error: " + ex.Message);
		}
	}
}
