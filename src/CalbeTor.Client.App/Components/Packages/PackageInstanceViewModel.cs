/*
 * A tab view model for one installed package instance: it shows the instance's state, version,
 * upgrade choices, device connection and image, plus the latest lab results and orders that
 * concern it, and its commands ask the service to update, restart, stop, uninstall or edit
 * settings and connection. The constructor subscribes to the service's result and order caches and
 * to its event stream, and keeps all three subscriptions in _cleanup until Dispose. Initialize
 * loads the view from an InstalledPackageInformation snapshot and runs again whenever a
 * PackageUpdatedEvent arrives. A shared _usingPackage flag turns off most commands while one of
 * them is running.
 */
using DynamicData;
using DynamicData.Binding;
using CalbeTor.Client.App.Components.ConnectionWizard;
using CalbeTor.Client.App.Components.Shared;
using CalbeTor.Client.App.Domain;
using CalbeTor.Client.App.Helpers;
using CalbeTor.Client.App.ViewModels;
using CalbeTor.Domain;
using CalbeTor.Domain.Events;
using CalbeTor.Package;
using CalbeTor.Package.Runtime;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace CalbeTor.Client.App.Components.Packages
{
    public class PackageInstanceViewModel : TabItemViewModel, IDisposable
    {
        /// <summary>
        /// Current snapshot of the instance. Initialize replaces it, and ChangeState and device
        /// connection events change it in place; the read-only properties below read straight from
        /// it.
        /// </summary>
        private InstalledPackageInformation _instance;
        private ICalbeTorService _service;
        private IJsonSerializer _serializer;
        /// <summary>
        /// Holds the result, order and service-event subscriptions made in the constructor.
        /// </summary>
        private IDisposable _cleanup;
        private ISnackPublisher _snack;
        private ISchedulerProvider _scheduler;

        private bool _hasUpgrades;
        /// <summary>
        /// True while a command's service call is in flight. The CanExecute predicates of the
        /// settings, connection, restart, delete and update commands all read it.
        /// </summary>
        private bool _usingPackage;
        private BitmapImage _image;

        public string InstanceName { get { return _instance.InstanceName; } }
        public string DisplayName { get { return _instance.DisplayName; } }
        public string PackageID { get { return _instance.PackageId; } }
        public PackageState State { get { return _instance.State; } }
        public string Version { get { return _instance.Version; } }
        public bool HasUpgrades
        {
            get { return _hasUpgrades; }
            set
            {
                SetValue(ref _hasUpgrades, value);
            }
        }
        /// <summary>
        /// Initialize leaves the installed version out of PackageVersions, so any entry means
        /// another version exists. Example: available 1.0.0 and 1.1.0 with 1.0.0 installed gives a
        /// count of 1, so this is true.
        /// </summary>
        public bool HasMultipleVersions { get { return this.PackageVersions.Count > 0; } }

        public bool HasDeviceConnection { get { return _instance.HasDeviceConnection; } }
        public bool HasDeviceSettings { get { return _instance.HasSettings; } }
        public bool IsPackageRunning { get { return _instance.State == PackageState.Running; } }
        public bool IsDeviceConnected { get { return _instance.DeviceConnected; } }
        /// <summary>
        /// Index into PackageVersions. It is reset to 0, the newest entry, whenever the list is
        /// rebuilt or a version is added.
        /// </summary>
        private int _selectedUpdateVersionIndex;
        public int SelectionIndex
        {
            get { return _selectedUpdateVersionIndex; }
            set
            {
                SetValue(ref _selectedUpdateVersionIndex, value);
            }
        }

        public string LastStateFailMessage { get { return _instance.LastFailedStateMessage; } }
        public BitmapImage Image { get { return _image; } }

        private readonly IObservableCollection<LabDeviceResult> _labResults;
        private readonly IObservableCollection<LabDeviceOrder> _labOrders;
        public DynamicData.Binding.IObservableCollection<LabDeviceResult> LabResults { get { return _labResults; } }
        public DynamicData.Binding.IObservableCollection<LabDeviceOrder> LabOrders { get { return _labOrders; } }

        /// <summary>
        /// Both comparers sort descending on Header.MessageCreated, so the newest message comes
        /// first in the bound collections.
        /// </summary>
        private readonly OrderComparer<LabDeviceResult> _resultByMessageCreated;
        private readonly OrderComparer<LabDeviceOrder> _orderByMessageCreated;

        #region Commands

        public DelegateCommand CmdOpenSettings { get; }
        public DelegateCommand CmdOpenConnection { get; }
        public DelegateCommand CmdOpenPackage { get; }
        public DelegateCommand CmdRestartPackage { get; }
        public DelegateCommand CmdStartStop { get; }
        public DelegateCommand CmdDeletePackage { get; }
        public DelegateCommand<string> CmdUpdate { get; }
        public DelegateCommand<LabDeviceOrder> CmdOrdersDoubleClick { get; }
        public DelegateCommand<LabDeviceResult> CmdResultDoubleClick { get; }

        public ObservableCollection<PackageEventViewModel> PackageEvents { get; }
        public ObservableCollection<string> PackageVersions { get; }
        #endregion
        public PackageInstanceViewModel(InstalledPackageInformation instance, ICalbeTorService service, IJsonSerializer serializer, ISnackPublisher snack, ISchedulerProvider scheduler, Action<PackageInstanceViewModel> onOpen)
        {
            // Only instance and service are checked for null. The serializer, snack publisher and
            // scheduler are stored as given.
            _instance = instance ?? throw new ArgumentException("instance");
            _service = service ?? throw new ArgumentException("service");
            _serializer = serializer; 
            _snack = snack;
            _scheduler = scheduler;

            _resultByMessageCreated = new OrderComparer<LabDeviceResult>((x, y) => x.Header.MessageCreated.CompareTo(y.Header.MessageCreated)) 
                { Descending = true };
            _orderByMessageCreated = new OrderComparer<LabDeviceOrder>((x, y) => x.Header.MessageCreated.CompareTo(y.Header.MessageCreated)) 
                { Descending = true };


            // These predicates let WPF grey out the buttons while _usingPackage is set; they are
            // re-read when CommandManager requeries.
            CmdOpenSettings = new DelegateCommand(async p => await OnCmdOpenSettings(), p => !_usingPackage);
            CmdOpenConnection = new DelegateCommand(async p => await OnCmdOpenConnection(), p => !_usingPackage);
            CmdOpenPackage = new DelegateCommand(p => onOpen(this));
            // Enabled only while the package is running, because OnCmdStartStop only performs the
            // stop half.
            CmdStartStop = new DelegateCommand(async p => await OnCmdStartStop(), p => IsPackageRunning);
            CmdRestartPackage = new DelegateCommand(async p => await OnCmdRestartPackage(), p => !_usingPackage);
            CmdDeletePackage = new DelegateCommand(async p => await OnCmdDeletePackage(), p => !_usingPackage);
            CmdUpdate = new DelegateCommand<string>(async p => await OnCmdUpdate(p), x => !_usingPackage);

            CmdOrdersDoubleClick = new DelegateCommand<LabDeviceOrder>(OnCmdOrdersDoubleClick);
            CmdResultDoubleClick = new DelegateCommand<LabDeviceResult>(OnCmdResultDoubleClick);

            PackageEvents = new ObservableCollection<PackageEventViewModel>();
            PackageVersions = new ObservableCollection<string>();

            _labResults = new ObservableCollectionExtended<LabDeviceResult>();
            _labOrders = new ObservableCollectionExtended<LabDeviceOrder>();

            // Keeps the results relevant to this instance, sorts them newest first and switches to
            // the dispatcher, because the bound collection feeds the UI. The 25 is DynamicData's
            // reset threshold: a change batch larger than that resets the collection instead of
            // applying each change one by one.
            var results = service.LastResults.Connect()
                .Filter(x => OnlyThisInstanceResults(x.Header))
                .Sort(_resultByMessageCreated)
                .ObserveOnDispatcher()
                .Bind(_labResults, 25)
                .Subscribe();

            // Same pipeline for orders, but using the order-specific header filter.
            var orders = service.LastOrders.Connect()
                .Filter(x => FilterOrdersByHeader(x.Header))
                .Sort(_orderByMessageCreated)
                .ObserveOnDispatcher()
                .Bind(_labOrders, 25)
                .Subscribe();

            // Service events are moved to the main-thread scheduler before processing, because
            // ProcessServiceEvent changes PackageEvents and raises property notifications.
            var packageEvents = service.ServiceEvents
                .ObserveOn(scheduler.MainThread)
                .Subscribe( x => ProcessServiceEvent(x));
                
            _cleanup = new CompositeDisposable(new[] { results, orders, packageEvents });
            
            // Runs last so that PackageVersions and the commands already exist when Initialize
            // fills them and triggers requeries.
            Initialize(instance);
        }

        /// <summary>
        /// Sends the chosen version to the service and reports the return code. The view is not
        /// refreshed here; the refresh arrives later as a PackageUpdatedEvent, which calls
        /// Initialize. The finally clears the busy flag even if the call throws.
        /// </summary>
        private async Task OnCmdUpdate(string version)
        {
            _usingPackage = true;
            try
            {
                var result = await _service.UpdatePackage(_instance.InstanceName, version);
                if (result == ReturnCodes.SUCCESS)
                {
                    _snack.Publish(SnackMessage.BuildOK("Update Succefull"));
                }
                else
                {
                    _snack.Publish(SnackMessage.BuildFail($"Failed to update package ({result})"));
                }
            }
            catch (Exception ex)
            {
                _snack.Publish(SnackMessage.BuildFail(ex.Message));
            }
            finally
            {
                _usingPackage = false;
            }
        }

        /// <summary>
        /// Rebuilds the view state from a snapshot. If the package is in AvailablePackages,
        /// HasUpgrades is the negation of IsLatest for the installed version, and PackageVersions
        /// gets the other versions sorted by semantic version, newest first. Example: installed
        /// 1.1.0 with 1.0.0, 1.1.0 and 2.0.0 available gives the list [2.0.0, 1.0.0].
        /// </summary>
        private void Initialize(InstalledPackageInformation instance)
        {
            _instance = instance;
            Header = _instance.InstanceName.ToUpper();

            // If the package is not found, the earlier version list and HasUpgrades stay as they
            // were.
            var current = _service.AvailablePackages.Items.FirstOrDefault(x => x.PackageID == instance.PackageId);
            if (current != null)
            {
                var target = Package.SemVersion.Parse(instance.Version);
                HasUpgrades = !target.IsLatest(current.Versions);
                PackageVersions.Clear();
                PackageVersions.AddOrInsertRange(current.Versions.Where(x => x != _instance.Version).OrderByDescending( x => SemVersion.Parse(x)).ToArray(), 0);
                Notify(nameof(HasMultipleVersions));

            }
            SelectionIndex = 0;

            // LoadImage returns null for missing or empty image bytes, which leaves the view
            // without an image.
            _image = LoadImage(_instance.Image);
            Notify(nameof(Image));

            // Also raises the state notifications and, when the package is not running, marks the
            // device as disconnected.
            ChangeState(_instance.State);

            Notify(nameof(DisplayName));
            Notify(nameof(Version));
            Notify(nameof(LastStateFailMessage));
        }

        /// <summary>
        /// Asks for confirmation first. The dialog result is an object, and only a boolean true
        /// continues; null, false or any other value returns quietly. Closing the tab is left to
        /// the PackageUninstalledEvent that follows.
        /// </summary>
        private async Task OnCmdDeletePackage()
        {
            try
            {
                var res = await ShowInlineDialog(new TwoButtonDlg("Uninstall Package", "Are you sure you want to uninstall the package?"));
                if (!(res is bool yes) || !yes) return;

                var result = await _service.UninstallInstance(_instance.InstanceName);
                if (result == ReturnCodes.SUCCESS)
                {
                    _snack.Publish(SnackMessage.BuildOK("Uninstall Succefully"));
                }
                else
                {
                    _snack.Publish(SnackMessage.BuildFail($"Failed to uninstall package ({result})"));
                }
            }
            catch (Exception ex)
            {
                _snack.Publish(SnackMessage.BuildFail(ex.Message));
            }
        }

        /// <summary>
        /// Only stops the instance: if it is not running, nothing is sent. A success shows a snack,
        /// while non-success return codes produce no message. The WaitingCursor scope spans the
        /// awaited call.
        /// </summary>
        private async Task OnCmdStartStop()
        {
            _usingPackage = true;
            try
            {
                using (new WaitingCursor())
                {
                    if (IsPackageRunning)
                    {
                        var result = await _service.StopInstance(this.InstanceName);

                        if (result == ReturnCodes.SUCCESS)
                        {
                            _snack.Publish(SnackMessage.BuildOK("Package Stopped"));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _snack.Publish(SnackMessage.BuildFail(ex.Message));
            }
            finally
            {
                _usingPackage = false;
            }
        }

        private async Task OnCmdRestartPackage()
        {
            _usingPackage = true;
            try
            {
                var result = await _service.RestartInstance(_instance.InstanceName);
                if (result == ReturnCodes.SUCCESS)
                {
                    _snack.Publish(SnackMessage.BuildOK($"Package restarted"));
                }
                else
                {
                    _snack.Publish(SnackMessage.BuildFail($"Package restarted failed {result}"));
                }
            }
            catch (Exception ex)
            {
                _snack.Publish(SnackMessage.BuildFail(ex.Message));
            }
            finally
            {
                _usingPackage = false;
            }
        }

        /// <summary>
        /// Reads the stored settings JSON to prefill the connection wizard with its
        /// ConnectionString; missing or empty settings start the wizard with null. When the wizard
        /// returns true, only the ConnectionString key is written back, and a null reply from
        /// UpdateSettings is reported as a failure.
        /// </summary>
        private async Task OnCmdOpenConnection()
        {
            _usingPackage = true;
            try
            {
                var data = await _service.GetInstanceSettings(_instance.InstanceName);

                string connection = null;

                if (!String.IsNullOrEmpty(data))
                {
                    var settings = _serializer.Deserialize<PackageSettings>(data);
                    if (settings != null) connection = settings.ConnectionString;
                }

                var startPage = new SelectConnection(connection);
                var res = await this.ShowInlineDialog(new WizardViewModel(startPage));
                if ((bool)res)
                {
                    data = await _service.UpdateSettings(_instance.InstanceName, "ConnectionString", startPage.SelectedConnection.GetConnectionString());
                    if (data == null)
                    {
                        _snack.Publish(SnackMessage.BuildFail("Failed to update settings"));
                    }
                }
            }
            catch (Exception ex)
            {
                _snack.Publish(SnackMessage.BuildFail(ex.Message));
            }
            finally
            {
                _usingPackage = false;
                // Forces WPF to re-evaluate CanExecute now that the busy flag is cleared.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Sets the wait cursor and requeries first, so the buttons disable at once. It then loads
        /// the package's IPackageSettings implementation from its install directory and lets it
        /// edit the stored settings. The cursor is cleared before the settings window opens. A null
        /// or empty result means nothing is saved. The composable domain is disposed once the edit
        /// and save finish.
        /// </summary>
        private async Task OnCmdOpenSettings()
        {
            _usingPackage = true;
            Mouse.OverrideCursor = Cursors.Wait;
            CommandManager.InvalidateRequerySuggested();
            try
            {
                var data = await _service.GetInstanceSettings(this._instance.InstanceName);
                using (var factory = new ComposableDomain<IPackageSettings>(this._instance.InstallDir, true))
                {
                    Mouse.OverrideCursor = null;

                    var result = factory.RemoteFunc<string, string>(x => x.ShowSettingsWindow)(data);
                    if (!String.IsNullOrEmpty(result))
                    {
                        var saveResult = await _service.SaveSettings(this._instance.InstanceName, result);
                        if (saveResult != ReturnCodes.SUCCESS)
                        {
                            this._snack.Publish(SnackMessage.BuildFail($"Save Settings returned {saveResult}"));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this._snack.Publish(SnackMessage.BuildFail(ex.Message));
            }
            finally
            {
                Mouse.OverrideCursor = null;
                _usingPackage = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// A double-click can arrive with no row, hence the null guard. The order is shown as
        /// indented JSON without null fields in a new tab named after its order ID.
        /// </summary>
        private void OnCmdOrdersDoubleClick(LabDeviceOrder order)
        {
            if (order == null) return;
            var textTab = new TextTabViewModel($"Order: {order.Header.OrderID}")
            {
                Text = JsonConvert.SerializeObject(order, Formatting.Indented, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore })
            };
            CurrentController.ShowInNewTab(textTab);
        }

        private void OnCmdResultDoubleClick(LabDeviceResult result)
        {
            if (result == null) return;
            var textTab = new TextTabViewModel($"Result: {result.Header.OrderID}")
            {
                Text = JsonConvert.SerializeObject(result, Formatting.Indented, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore })
            };
            CurrentController.ShowInNewTab(textTab);
        }

        #region Processors
        
        /// <summary>
        /// Writes the new state into the snapshot and notifies both State and IsPackageRunning.
        /// Running clears the last failure message. Any other state is treated as a device
        /// disconnect through a synthetic DeviceConnectionEvent. This cannot recurse, because
        /// ProcessPackageEvent does not call ChangeState for connection events. The final requery
        /// keeps CmdStartStop in step with IsPackageRunning.
        /// </summary>
        private void ChangeState(PackageState state)
        {
            this._instance.State = state;
            Notify(nameof(State));
            Notify(nameof(IsPackageRunning));

            if (state == PackageState.Running) {
                _instance.LastFailedStateMessage = null;
                Notify(nameof(LastStateFailMessage));
            } else {
                this.ProcessPackageEvent(new CalbeTor.Domain.Events.DeviceConnectionEvent(this._instance.InstanceName, false));
            }

            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Instance events for other instance names are dropped. Matching ones are applied and then
        /// added to the PackageEvents log. Remote add or remove events for this package ID change
        /// the version list and recompute HasUpgrades against the list as it stands.
        /// </summary>
        private void ProcessServiceEvent(IServiceEvent evt)
        {
            if (evt is InstanceEvent instanceEvent)
            {
                if (instanceEvent.InstanceName != InstanceName) return;
                this.PackageEvents.Add(new PackageEventViewModel(ProcessPackageEvent(instanceEvent)));
            }
            else if (evt is RemotePackageEvent remoteEvent && remoteEvent.PackageID == _instance.PackageId)
            {
                if ( evt is RemotePackageAddedEvent added) {
                    this._scheduler.MainThread.Schedule(added, delegate (IScheduler s, RemotePackageAddedEvent a) {
                        var target = SemVersion.Parse(_instance.Version);

                        // The added version goes to the top, and SelectionIndex 0 selects it.
                        PackageVersions.Insert(0, a.Version);
                        this.HasUpgrades = !target.IsLatest(PackageVersions);
                         Notify(nameof(HasMultipleVersions));
                        SelectionIndex = 0;
                        return Disposable.Empty;
                    });
                    return;
                }
                if (evt is RemotePackageRemovedEvent removed) {
                    this._scheduler.MainThread.Schedule(removed, delegate (IScheduler s, RemotePackageRemovedEvent a) {
                        var target = SemVersion.Parse(_instance.Version);

                        PackageVersions.Remove(a.Version);
                        this.HasUpgrades = !target.IsLatest(PackageVersions);
                        Notify(nameof(HasMultipleVersions));
                        return Disposable.Empty;
                    });
                    return;
                }
            }
        }

        /// <summary>
        /// Each event type is tested separately rather than with else-if, and the event is returned
        /// unchanged so the caller can log it. An uninstall closes the tab only when a controller
        /// is attached.
        /// </summary>
        private InstanceEvent ProcessPackageEvent(InstanceEvent evt)
        {
            if (evt is PackageStateChangedEvent state)
            {
                ChangeState(state.CurrentState);
            }

            if (evt is PackageUninstalledEvent && this.CurrentController != null)
            {
                CurrentController.CloseTab(this);
            }

            if (evt is DeviceConnectionEvent connect)
            {
                this._instance.DeviceConnected = connect.Connected;
                Notify(nameof(IsDeviceConnected));
            }

            if (evt is PackageUpdatedEvent) {
                // Fetches a fresh snapshot after an update. A fault is reported from the
                // continuation. A success is passed back to the main-thread scheduler, because the
                // continuation may run off the UI thread and Initialize changes bound state.
                this._service.GetInstalledPackage(evt.InstanceName).ContinueWith(r =>
               {
                    if (r.IsFaulted)
                    {
                        _snack.Publish(SnackMessage.BuildFail(r.Exception.GetBaseException().Message));
                        return;
                    }
                    this._scheduler.MainThread.Schedule(r.Result, delegate (IScheduler s, InstalledPackageInformation a) {
                        this.Initialize(a);
                        return Disposable.Empty;
                    });
                });
            }

            return evt;
        }

        #endregion

        /// <summary>
        /// A lab device sees the results it produced. A lab provider sees results aimed at it or
        /// with no target. Example for provider "LIS1": an empty TargetInstance is shown, while
        /// "LIS2" is hidden. Any other package type sees no results.
        /// </summary>
        private bool OnlyThisInstanceResults(DeviceHeader header)
        {
            if (_instance.TypeOfPackage == PackageTypes.LabDevice) return header.SourceInstance == _instance.InstanceName;
            if (_instance.TypeOfPackage == PackageTypes.LabProvider) return string.IsNullOrEmpty(header.TargetInstance) || header.TargetInstance == _instance.InstanceName;
            return false;
        }

        /// <summary>
        /// This mirrors the result filter: a device sees orders aimed at it, and a provider sees
        /// the orders it sent. Other package types see none.
        /// </summary>
        private bool FilterOrdersByHeader(DeviceHeader header)
        {
            if (_instance.TypeOfPackage == PackageTypes.LabDevice) return header.TargetInstance == _instance.InstanceName;
            if (_instance.TypeOfPackage == PackageTypes.LabProvider) return header.SourceInstance == _instance.InstanceName;
            return false;
        }

        /// <summary>
        /// With BitmapCacheOption.OnLoad, the whole stream is decoded during EndInit, so the
        /// MemoryStream can be disposed straight after. Freeze makes the bitmap read-only and
        /// usable across threads.
        /// </summary>
        private static BitmapImage LoadImage(byte[] imageData)
        {
            if (imageData == null || imageData.Length == 0) return null;
            var image = new BitmapImage();
            using (var mem = new MemoryStream(imageData))
            {
                mem.Position = 0;
                image.BeginInit();
                image.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = null;
                image.StreamSource = mem;
                image.EndInit();
            }
            image.Freeze();
            return image;
        }

        /// <summary>
        /// Ends the three subscriptions, so service events and cache changes no longer reach this
        /// view model.
        /// </summary>
        public void Dispose()
        {
            _cleanup?.Dispose();
        }

    }
}
