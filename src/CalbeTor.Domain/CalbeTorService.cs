/*
 * Runs a hub between device packages and provider packages, which each connect over their own
 * named pipe server. Both servers only enqueue incoming messages, and the two queue callbacks do
 * the routing: provider orders are cached, published as events and sent to the device instance
 * named in the order, while device results are cached, published and sent to the provider pipe.
 * Connection events, package exceptions and stop messages from either side update the matching
 * PackageInstance or publish an error event, and a provider order that stays queued too long
 * becomes a failed result for the instance that sent it. The same class manages install,
 * uninstall, update, start, stop, restart and settings over one in-memory list of PackageInstance
 * objects, and it answers management calls with integer return codes. Start must run before any
 * routing happens, and Stop undoes its steps in roughly reverse order.
 */
using CalbeTor.Communication;
using CalbeTor.Domain;
using CalbeTor.Domain.Events;
using CalbeTor.Domain.Internal;
using CalbeTor.Package;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CalbeTor.Domain
{
    /// <summary>
    /// Hosts the two named pipe servers, their queues and the running package instances, and routes
    /// orders from providers to devices and results back.
    /// </summary>
    public class CalbeTorService
    {
        public PackageManager PackageManager => _packageManager;
        public DomainSettings ActiveSettings => _settings;

        /// <summary>
        /// Subscribers see events from the package manager and from every PackageInstance, because
        /// all of them are given this one provider, as well as the order, result and error events
        /// this class publishes itself.
        /// </summary>
        public IObservable<IServiceEvent> ServiceEvents => _eventProvider;

        /// <summary>
        /// Servers only enqueue incoming data, and handling happens on the queue callbacks, so no
        /// pipe callback runs routing logic directly.
        /// </summary>
        public CalbeTorService(DomainSettings settings, IRemotePackageService remoteService, IPackageStore packageStore, IPackageSettingsStore packageSettingsStore, IManagementServer managementServer, ILogFactory logFactory)
        {
            // Created first because the PackageManager built a few lines below takes it as a
            // constructor argument.
            _eventProvider = new EventProvider();
            _settings = settings;
            _logFactory = logFactory;
            _logger = logFactory.Create<CalbeTorService>();
            _packageManager = new PackageManager(remoteService, packageStore, _eventProvider, logFactory);
            _packageSettingsStore = packageSettingsStore;
            _managementServer = managementServer;

            _labDeviceDataQueue = new AsyncQueue<PackageQueueItem>("LabDeviceData", null);
            _labProviderDataQueue = new AsyncQueue<PackageQueueItem>("LabProviderData", new ComWrapLogger(logFactory));
            // Orders are written only in OnProviderData and results only in
            // HandleOnLabDeviceResult, and the two caches are read only by LastOrders and
            // LastResults.
            _ordersCache = new CircularBuffer<LabDeviceOrder>(100);
            _resultCache = new CircularBuffer<LabDeviceResult>(100);
            // Every lookup in this class matches InstanceName with ==, which is ordinal and
            // case-sensitive and takes the first match. DomainSettings compares names
            // case-insensitively, so a disabled or traced name that differs only in case still
            // applies to an instance here.
            _createdInstances = new List<PackageInstance>();

            // Device packages connect on this pipe. Orders go out over it in OnProviderData and
            // OnRetryProviderData, addressed by the order's TargetInstance.
            _labDeviceServer = new PackageServer("CalbeTor.LabDevicePipe", (i, d) =>
            {
                _labDeviceDataQueue.Add(new PackageQueueItem(i, d));
            }, OnLabDeviceServerError);

            // Provider packages connect here. Results go out over it with no target name in
            // HandleOnLabDeviceResult, while the failure result built in OnDeviceOrderFailed is
            // addressed to the order's SourceInstance.
            _labProviderServer = new PackageServer("CalbeTor.LabProviderPipe", (i, d) =>
            {
                _labProviderDataQueue.Add(new PackageQueueItem(i, d));
            }, OnLabProviderServerError);
        }

        /// <summary>
        /// Queues start before the pipe servers so that the first message received already has a
        /// consumer.
        /// </summary>
        public void Start()
        {
            _queueCanceller = new CancellationTokenSource();
            // Each queue gets its own handler and retry handler, so device and provider traffic
            // follow different retry rules. Both queues share OnMaxQueueTimeExceeded, which tells
            // orders from results by their type.
            _labDeviceDataQueue.Start(OnDeviceData, OnRetryDeviceData, OnMaxQueueTimeExceeded);
            _labProviderDataQueue.Start(OnProviderData, OnRetryProviderData, OnMaxQueueTimeExceeded);
            _logger.Info("Starting Calbetor Services...");
            _labDeviceServer.Start();
            _labProviderServer.Start();

            // Instances start only after both pipe servers are running, so anything a package
            // sends over its pipe while starting has a server to receive it.
            foreach (InstanceEntity entity in _packageManager.GetInstalledPackages())
            {
                HandleStartInstance(entity);
            }
            // Synchronisation starts only after installed instances have been started.
            _packageManager.StartSynchronizePackages(_settings.AllowPreReleasePackages, _settings.RemoteUpdateIntervalMinutes);
            // Started last and handed this service, so management requests only arrive once
            // queues, servers and instances are up.
            _managementServer.Start(this);
            _logger.Info(".. started");
        }

        /// <summary>
        /// Order matters: stop synchronisation and management first so no install or update races
        /// the shutdown, then stop instances, then servers, then queues.
        /// </summary>
        public void Stop()
        {
            _logger.Info("Stopping CalbeTor Serivce ....");
            _packageManager.StopSynchronizePackages();
            _logger.Info("Stopping MgrService");
            _managementServer.Stop();
            

            // A failing instance is logged and skipped so the remaining ones are still stopped.
            foreach (var createdInstance in _createdInstances)
            {
                try
                {
                    _logger.Info("Stopping " + createdInstance.InstanceName);
                    createdInstance.Stop();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Failed to stop instance");
                }
            }
            // After this, GetInstalledPackages returns an empty array and every lookup by instance
            // name returns not found.
            _createdInstances.Clear();
            System.Threading.Thread.Sleep(10);
            _logger.Info("Stopping Device Server ....");
            _labDeviceServer.Stop();
            _logger.Info("Stopping Provider Server ....");
            _labProviderServer.Stop();
            _logger.Info("Closing queues ....");
            // Queues close after both servers, so no server callback can add an item to a queue
            // that is already stopped.
            _labDeviceDataQueue.Stop();
            _labProviderDataQueue.Stop();
            // Disposed last, so events raised while instances and queues shut down are still
            // published.
            _eventProvider.Dispose();
            _logger.Info("Stop Complete");

        }

        /// <summary>
        /// Filters with the same AllowPreReleasePackages flag that Start passes to synchronisation.
        /// </summary>
        public IEnumerable<PackageEntity> GetAllowedAvailablePackages()
        {
            return _packageManager.GetAvailablePackages(_settings.AllowPreReleasePackages);
        }

        /// <summary>
        /// Returns 0 on success, 22 if an instance with that name is already running, 21 on an
        /// exception, or the uninstall code when it is neither 0 nor 32.
        /// </summary>
        public int InstallPackage(string instanceName, string packageName, string version)
        {
            // Checked outside the try, so an empty version throws to the caller instead of
            // becoming return code 21.
            if (string.IsNullOrEmpty(version)) throw new ArgumentException("version");

            try
            {
                // Only instances held in memory are checked, whether they are running or stopped.
                // An instance listed here must go through UninstallPackage or UpdatePackage first,
                // because UninstallPackage is what removes it from the list.
                if (_createdInstances.FirstOrDefault(x => x.InstanceName == instanceName) != null)
                {
                    return ReturnCodes.INSTALL_DUP_INSTANCE;
                }
                // An existing installation under the same name is removed first; 32 means there
                // was none, which is not an error here.
                var result = UninstallPackage(instanceName);

                // Example: if the uninstall throws, it returns 31, and InstallPackage passes 31 on
                // instead of returning 21.
                if (result != ReturnCodes.SUCCESS && result != ReturnCodes.UNINSTALL_NOTFOUND)
                {
                    return result;
                }
                else if (result == ReturnCodes.UNINSTALL_NOTFOUND)
                {
                    _logger.Info("Instance {package} was not previously installed", instanceName);
                }

                // HandleStartInstance catches its own exceptions, so 0 is returned once the
                // package installs, even if its instance then fails to start. Only an install
                // error leads to 21.
                InstanceEntity entity = _packageManager.InstallPackage(instanceName, packageName, version, _settings.PackageInstallLocation);
                _logger.Info("Package Instance " + entity.InstanceName + " of package " + entity.PackageID + " installed");
                HandleStartInstance(entity);
                return ReturnCodes.SUCCESS;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to install package {name}", packageName);
                return ReturnCodes.INSTALL_FAILED;
            }
        }

        /// <summary>
        /// Returns 0 on success, 32 when the instance is not installed or the package manager
        /// reports failure, and 31 on an exception.
        /// </summary>
        public int UninstallPackage(string instanceName)
        {
            try
            {
                _logger.Info("Uninstalling package {package}...", instanceName);
                // Looks on disk through the package manager rather than in the in-memory list, so
                // an installed instance that was never created in this process can still be
                // removed.
                var selected = _packageManager.GetInstalledPackages().Where(x => x.InstanceName == instanceName).FirstOrDefault();
                if (selected == null)
                {
                    return ReturnCodes.UNINSTALL_NOTFOUND;
                }
                // An instance created in this process is stopped and taken off the list before its
                // package is removed.
                var existing = _createdInstances.FirstOrDefault(x => x.InstanceName == instanceName);

                if (existing != null)
                {
                    existing.Stop();
                    _createdInstances.Remove(existing);
                }

                // By the time this fails, the instance has already been stopped and removed from
                // the list, so it stays installed but is no longer listed until the service starts
                // again.
                if (!_packageManager.UninstallPackage(instanceName))
                {
                    return ReturnCodes.UNINSTALL_NOTFOUND;
                }

                _logger.Info("... Uninstalled", instanceName);
                return ReturnCodes.SUCCESS;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to uninstall package {instance}", instanceName);
                return ReturnCodes.UNINSTALL_FAILED;
            }
        }

        /// <summary>
        /// Returns 0 on success, 51 when the instance is not installed, and 1 when no update
        /// happened or an exception was thrown.
        /// </summary>
        public int UpdatePackage(string instanceName, string version)
        {
            // Declared outside the try so the catch block can put the stopped instance back into
            // the list.
            PackageInstance existing = null;
            try
            {
                // The running instance is stopped before the package manager touches it. The
                // stopped object is kept in existing so it can be restored.
                existing = _createdInstances.FirstOrDefault(x => x.InstanceName == instanceName);
                if (existing != null)
                {
                    existing.Stop();
                    _createdInstances.Remove(existing);
                }

                var entity = _packageManager.GetInstalledPackages().FirstOrDefault(x => x.InstanceName == instanceName);
                // This return comes after the in-memory instance has been stopped and removed, so
                // an instance that is listed but not installed on disk drops out of the list.
                if (entity == null) return ReturnCodes.INSTANCE_NOTFOUND;

                var updated = _packageManager.Update(entity, version);
                // No update was applied, so the previous instance is put back into the list,
                // though it stays stopped.
                if (updated == null)
                {
                    if (existing != null) _createdInstances.Add(existing);
                    return ReturnCodes.FAIL;
                }

                // A new PackageInstance built from the updated entity replaces the old object,
                // which is not reused.
                existing = new PackageInstance(updated, _eventProvider, _logFactory);
                _createdInstances.Add(existing);
                // Stored settings take precedence over the package defaults, and both are looked
                // up by the updated entity's instance name and package ID.
                string settingsJson = _packageSettingsStore.GetSettings(updated.InstanceName) ?? _packageManager.GetDefaultSettings(updated.PackageID);
                // Unlike HandleStartInstance, tracing is always off here and the disabled list is
                // not checked.
                existing.Start(settingsJson, false);
                return ReturnCodes.SUCCESS;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed update package");
                // As when no update was applied, the instance stays listed, though stopped.
                if (existing != null && !_createdInstances.Contains(existing)) _createdInstances.Add(existing);
                return ReturnCodes.FAIL;
            }
        }

        /// <summary>
        /// Lists only instances created in this process, not every package installed on disk.
        /// </summary>
        public RunningInstanceSnapshot[] GetInstalledPackages() => _createdInstances.Select(x => RunningInstanceSnapshot.FromInstance(x)).ToArray();

        public string GetInstanceSettings(string instanceName) => _packageSettingsStore.GetSettings(instanceName);

        public int SetInstanceSettings(string instanceName, string jsonObject)
        {
            // Stores the settings without checking that the instance exists, unlike ResetSettings.
            // A running instance keeps its old settings until it is started again, because each
            // Start is handed the settings read at that moment.
            _packageSettingsStore.StoreSettings(instanceName, jsonObject);
            return ReturnCodes.SUCCESS;
        }

        /// <summary>
        /// Returns 51 for an unknown instance, 1 on an exception; settings are reread so stored
        /// changes take effect.
        /// </summary>
        public int RestartInstance(string instanceName)
        {
            _logger.Info("[{Instance}] Restarting...", instanceName);
            try
            {
                var instance = _createdInstances.FirstOrDefault(x => x.InstanceName == instanceName);
                if (instance == null)
                    return ReturnCodes.INSTANCE_NOTFOUND;

                // No state check is done here, unlike StartInstance and StopInstance.
                instance.Stop();
                string settingsJson = _packageSettingsStore.GetSettings(instance.InstanceName) ?? _packageManager.GetDefaultSettings(instance.PackageID);
                // The trace flag comes from DomainSettings here, as in HandleStartInstance.
                instance.Start(settingsJson, _settings.IsTraceEnabled(instance.InstanceName));

                return ReturnCodes.SUCCESS;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to restart Instance {name}", instanceName);
                return ReturnCodes.FAIL;
            }
        }

        /// <summary>
        /// Returns 52 when the instance is already running.
        /// </summary>
        public int StartInstance(string instanceName)
        {
            _logger.Info("[{Instance}] StartInstance...", instanceName);
            try
            {
                var instance = _createdInstances.FirstOrDefault(x => x.InstanceName == instanceName);
                if (instance == null)
                    return ReturnCodes.INSTANCE_NOTFOUND;

                // Only Running is refused; Stopped, Failed and any other state go on to Start.
                if (instance.State == PackageState.Running)
                    return ReturnCodes.INSTANCE_RUNNING;

                string settingsJson = _packageSettingsStore.GetSettings(instance.InstanceName) ?? _packageManager.GetDefaultSettings(instance.PackageID);
                // Starts without trace logging, even for an instance listed in TraceInstances.
                instance.Start(settingsJson, false);

                return ReturnCodes.SUCCESS;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to start Instance {name}", instanceName);
                return ReturnCodes.FAIL;
            }
        }

        /// <summary>
        /// Returns 53 when the instance is already stopped or failed.
        /// </summary>
        public int StopInstance(string instanceName)
        {
            _logger.Info("[{Instance}] Stopping instance...", instanceName);
            try
            {
                var instance = _createdInstances.FirstOrDefault(x => x.InstanceName == instanceName);
                if (instance == null)
                    return ReturnCodes.INSTANCE_NOTFOUND;

                // Any other state, Running included, goes on to Stop.
                if (instance.State == PackageState.Stopped || instance.State == PackageState.Failed)
                    return ReturnCodes.INSTANCE_STOPPED;

                instance.Stop();
                return ReturnCodes.SUCCESS;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to stop Instance {name}", instanceName);
                return ReturnCodes.FAIL;
            }
        }

        public int UpdateInstanceSettings(string instanceName, string propertyPath, object value)
        {
            // The store's own return code is passed straight back, and the instance need not be in
            // the in-memory list.
            return _packageSettingsStore.SetSettingProperty(instanceName, propertyPath, value);
        }

        /// <summary>
        /// Storing null clears the saved settings, so the next start falls back to the package
        /// defaults.
        /// </summary>
        public int ResetSettings(string instanceName)
        {
            // Only instances in the in-memory list can be reset.
            var instance = _createdInstances.FirstOrDefault(x => x.InstanceName == instanceName);
            if (instance == null)
                return ReturnCodes.INSTANCE_NOTFOUND;
            
            _packageSettingsStore.StoreSettings(instanceName, null);
            return ReturnCodes.SUCCESS;
        }

        /// <summary>
        /// Both caches hold at most 100 entries, so only the most recent ones are returned.
        /// </summary>
        public LabDeviceOrder[] LastOrders()
        {
            return _ordersCache.Take(0);
        }

        public LabDeviceResult[] LastResults()
        {
            return _resultCache.Take(0);
        }

        /// <summary>
        /// Injects a sample order or result into the same queues real packages use, so it goes
        /// through the normal routing, caching and events.
        /// </summary>
        public int Debug(DebugOptions options)
        {
            // A null options object returns the generic failure code and queues nothing.
            if (options == null) return ReturnCodes.FAIL;

            if (options.GenerateOrder)
            {
                // Queued under the sender name "Debug", so OnProviderData routes the order to
                // options.InstanceName like any provider order. If sending keeps failing and the
                // item times out, OnDeviceOrderFailed sends a failed result back to SourceInstance
                // "Debug".
                _labProviderDataQueue.Add(new PackageQueueItem("Debug", new LabDeviceOrder()
                {
                    Header = new DeviceHeader()
                    {
                        OrderID = options.OrderID,
                        MessageCreated = DateTime.Now.ToEpoch(),
                        SourceInstance = "Debug",
                        SourcePackageID = "CalbeTor.Package.Debugger",
                        TargetInstance = options.InstanceName,
                    },
                    OrderedAt = DateTime.Now,
                    Patient = new Patient()
                    {
                        PatientID = "P1",
                        Name = "Djurnamnet",
                        Gender = AnimalGenders.Woman,
                    },
                    PatientOwner = new Owner()
                    {
                        FirstName = "OwnerFirstName",
                        LastName = "OwnerLastName",
                        OwnerID = "O1",
                    },
                    Vet = new Veterinarian()
                    {
                        VetID = "V1",
                        FirstName = "VetFirstName",
                        LastName = "VetLastName",
                    },
                    Services = new string[]
                    {
                        "GLU (debug)",
                        "MCN (debug)",
                    }
                }));
            }

            // An order and a result can both be generated in one call, and each goes into its own
            // queue.
            if (options.GenerateResult)
            {
                // Goes into the device queue, so OnDeviceData caches and publishes the result and
                // sends it to the provider pipe. TargetInstance is not used for addressing on that
                // path.
                _labDeviceDataQueue.Add(new PackageQueueItem("Debug", new LabDeviceResult()
                {
                    Header = new DeviceHeader()
                    {
                        OrderID = options.OrderID,
                        MessageCreated = DateTime.Now.ToEpoch(),
                        SourceInstance = "Debug",
                        SourcePackageID = "CalbeTor.Package.Debugger",
                        TargetInstance = options.InstanceName,
                    },
                    State = ResultState.Final,
                    SampleNo = null,
                    SampleRunAt = DateTime.Now.AddMinutes(-5),
                    OperatorId = "OP1",
                    Vet = new Veterinarian()
                    {
                        VetID = "V1",
                        FirstName = "VetFirstName",
                        LastName = "VetLastName",
                    },
                    PatientOwner = new Owner()
                    {
                        FirstName = "OwnerFirstName",
                        LastName = "OwnerLastName",
                        OwnerID = "O1",
                    },
                    Patient = new Patient()
                    {
                        PatientID = "P1",
                        Name = "Djurnamnet",
                        Gender = AnimalGenders.Woman,
                        Birth = DateTime.Parse("2018-01-10"),
                        WeightKg = 12.4M
                    },
                    Comment = "My Comment",
                    Instrument = new InstrumentInformation()
                    {
                        Name = "Debug.Instrument",
                        ProtocolName = "Debug.Protocol",
                        SerialNo = null,
                    },
                    Results = new InstrumentResult[]
                    {
                        new InstrumentResult()
                        {
                            Parameter = "HGB",
                            Value = "1020",
                            Unit = "ug/dL",
                            AbnormalFlag = null,
                            ReferenceRange = Range.BuildRef("1000", "30"),
                            CriticalRange = Range.BuildCrit("5000", "0"),
                            Comment = "Comment",
                        },
                    },
                    Attachments = null,
                    ExtendedValues = null,
                }));
            }

            // Success only means the samples were queued. They are delivered later by the queue
            // callbacks.
            return ReturnCodes.SUCCESS;
        }

        #region -- Private methods --
        /// <summary>
        /// A disabled instance is still added to the list so it can be started later by name;
        /// exceptions are logged and never propagated, so one bad package does not stop the others.
        /// </summary>
        private void HandleStartInstance(InstanceEntity entity)
        {
            try
            {
                // The instance is created and its settings resolved before it is added to the
                // list, so an exception here leaves nothing listed. An exception from Start, which
                // comes after the Add, leaves the instance listed but not running.
                var createdInstance = new PackageInstance(entity, _eventProvider, _logFactory);
                string settingsJson = _packageSettingsStore.GetSettings(entity.InstanceName) ?? _packageManager.GetDefaultSettings(entity.PackageID);

                _createdInstances.Add(createdInstance);

                // Matched case-insensitively by DomainSettings, so a differently cased name in
                // DisabledPackages still disables the instance.
                if (ActiveSettings.IsPackageDisabled(entity.InstanceName))
                {
                    _logger.Info("Package {Instance} was disabled", entity.InstanceName);
                }
                else
                {
                    _logger.Info("[{Instance}] Starting Instance of type {PackageType} ...", entity.InstanceName, entity.PackageID);
                    createdInstance.Start(settingsJson, _settings.IsTraceEnabled(entity.InstanceName));
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception starting package {name}", entity.PackageID);
            }
        }

        /// <summary>
        /// Returning false keeps the item queued for retry; unknown types return true, so they are
        /// dropped.
        /// </summary>
        private bool OnDeviceData(PackageQueueItem item)
        {
            try
            {
                // Dispatches on the payload's runtime type. For a result, the send outcome becomes
                // the return value, so only a failed or throwing send counts as a failure.
                if (item.Data is LabDeviceResult result)
                {
                    _logger.Info("[{Instance}] Got LabResult with OrderID: {OrderID}}", item.InstanceName, result.Header.OrderID);
                    return HandleOnLabDeviceResult(item.InstanceName, result);
                }

                else if (item.Data is EventMessage eventMessage)
                {
                    _logger.Info("[{Instance}] DeviceEvent Received {EventID}", item.InstanceName, eventMessage.EventID);
                    OnPackageEvent(item.InstanceName, eventMessage);
                    return true;
                }

                else if (item.Data is PackageExceptionMessage pkgException)
                {
                    _logger.Error("[{Instance}] DevicePackageException {Type}: {Message} {StackTrace}", item.InstanceName, pkgException.ExceptionType, pkgException.Message, pkgException.StackTrace);
                    _eventProvider.Publish(new PackageErrorEvent(item.InstanceName, pkgException.Message));
                    return true;
                }

                else if (item.Data is StopPackageMessage stopMsg)
                {
                    _logger.Info("[{Instance}] StopPackageMessage", item.InstanceName);
                    // The instance that sent the stop message is marked through StopError. If no
                    // listed instance has that name, the message has no effect.
                    var createdInstance = _createdInstances.FirstOrDefault(x => x.InstanceName == item.InstanceName);
                    createdInstance?.StopError(stopMsg.Error);
                    return true;
                }

                else
                {
                    // A null payload fails every type test, and GetType then throws, so the catch
                    // returns false for it.
                    _logger.Warn("Got Unknown package type from Device {Type}", item.Data.GetType().ToString());
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "OnDeviceData failed: {message}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// An order is cached and published before sending, so it appears in LastOrders even if
        /// delivery fails. Unknown types return false here, unlike the device side.
        /// </summary>
        private bool OnProviderData(PackageQueueItem item)
        {
            try
            {
                if (item.Data is LabDeviceOrder order)
                {
                    _logger.Info("[{Instance}] Got LabOrder with OrderID: {OrderID}, target: {target}", item.InstanceName, order.Header.OrderID, order.Header.TargetInstance);
                    _ordersCache.Add(order);
                    _eventProvider.Publish(new DeviceOrderEvent(item.InstanceName, order));
                    // Addressed by the order's TargetInstance, not by its sender. A false return
                    // leaves the order for OnRetryProviderData.
                    return _labDeviceServer.Send(order.Header.TargetInstance, order);
                }

                else if (item.Data is EventMessage eventMessage)
                {
                    _logger.Info("[{Instance}] ProviderEvent Received {EventID}", item.InstanceName, eventMessage.EventID);
                    OnPackageEvent(item.InstanceName, eventMessage);
                    return true;
                }

                else if (item.Data is PackageExceptionMessage pkgException)
                {
                    _logger.Error("[{Instance}] ProviderPackageException {Type}: {Message}{NewLine}{StackTrace}", item.InstanceName, pkgException.ExceptionType, pkgException.Message, Environment.NewLine, pkgException.StackTrace);
                    _eventProvider.Publish(new PackageErrorEvent(item.InstanceName, pkgException.Message));
                    return true;
                }

                else if (item.Data is StopPackageMessage stopMsg)
                {
                    _logger.Info("[{Instance}] StopPackageMessage", item.InstanceName);
                    var createdInstance = _createdInstances.FirstOrDefault(x => x.InstanceName == item.InstanceName);
                    createdInstance?.StopError(stopMsg.Error);
                    return true;
                }
                else
                {
                    _logger.Warn("Got Unknown package type from Provider {Type}", item.Data.GetType().ToString());
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "OnProviderData failed: {message}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Device data is never retried and is dropped after a failed first attempt.
        /// </summary>
        private bool OnRetryDeviceData(PackageQueueItem item)
        {
            return true; // remove from queue
        }

        /// <summary>
        /// Only orders are resent to their target; anything else is removed from the queue.
        /// </summary>
        private bool OnRetryProviderData(PackageQueueItem item)
        {
            var order = item.Data as LabDeviceOrder;
            if (order != null)
            {
                _logger.Info("[{Instance}] Retry LabOrder with OrderID: {OrderID}, target: {target}}", item.InstanceName, order.Header.OrderID, order.Header.TargetInstance);
                // Resends the same order without caching or publishing it again, so LastOrders
                // holds one entry per order however many retries happen.
                return _labDeviceServer.Send(order.Header.TargetInstance, order);
            }
            return true; // remove from queue
        }

        private bool HandleOnLabDeviceResult(string instanceName, LabDeviceResult result)
        {
            // Caching and publishing happen before the send, so a result appears in LastResults
            // and on ServiceEvents even if no provider receives it.
            _resultCache.Add(result);
            _eventProvider.Publish(new DeviceResultEvent(instanceName, result));
            // Sent without a target instance, unlike orders, which are addressed by
            // TargetInstance.
            return _labProviderServer.Send(result);
        }

        /// <summary>
        /// Event IDs are matched exactly and case-sensitively; Settings.Save stores the event
        /// arguments as that instance's settings.
        /// </summary>
        private void OnPackageEvent(string instanceName, EventMessage msg)
        {
            // The instance is looked up once. Connection events for an unknown name are ignored,
            // but Settings.Save is stored even when no instance with that name is listed.
            var instance = _createdInstances.FirstOrDefault(x => x.InstanceName == instanceName);
            if (msg.EventID == "Device.Connected") instance?.SetDeviceConnected(true);
            if (msg.EventID == "Device.Disconnected") instance?.SetDeviceConnected(false);
            if (msg.EventID == "Package.Connected") instance?.SetConnected(true);
            if (msg.EventID == "Package.Disconnected") instance?.SetConnected(false);

            if (msg.EventID == "Settings.Save") _packageSettingsStore.StoreSettings(instanceName, msg.EventArgs);
        }

        /// <summary>
        /// Builds a failed result that reuses the order's header, so it keeps the same OrderID, and
        /// addresses it to the provider instance that sent the order.
        /// </summary>
        private void OnDeviceOrderFailed(LabDeviceOrder order)
        {
            _logger.Error("Failed sending order {order} to {device}", order.Header.OrderID, order.Header.TargetInstance);
            var resultMessage = new LabDeviceResult()
            {
                Header = order.Header,
                State = ResultState.Failed,
                Error = new ErrorInformation()
                {
                    ErrorCode = 2,
                    ErrorMessage = "Unable to send order to any device named " + order.Header.TargetInstance,
                },
            };

            _labProviderServer.Send(order.Header.SourceInstance, resultMessage);
        }

        /// <summary>
        /// Only logs; nothing is sent anywhere for a result that timed out.
        /// </summary>
        private void OnDeviceResultFailed(LabDeviceResult result)
        {
            _logger.Error("Failed sending result {order} to any service", result.Header.OrderID);
        }

        private void OnLabDeviceServerError(Exception ex)
        {
            _logger.Error(ex, "Error in Device Server");
        }

        private void OnLabProviderServerError(Exception ex)
        {
            _logger.Error(ex, "Error in Provider Server");
        }

        /// <summary>
        /// Orders are turned into a failed result for their source, results are logged again, and
        /// any other type is only logged here.
        /// </summary>
        private void OnMaxQueueTimeExceeded(string queueName, PackageQueueItem item)
        {
            _logger.Error("Max Queue time exceeded in queue {name} of item {type}", queueName, item.Data.GetType().ToString());
            if (item.Data is LabDeviceOrder order) OnDeviceOrderFailed(order);
            if (item.Data is LabDeviceResult result) OnDeviceResultFailed(result);
        }
        #endregion

        #region -- Fields --
        private readonly ILogger _logger;
        private readonly ILogFactory _logFactory;
        private readonly IPackageSettingsStore _packageSettingsStore;
        private readonly IManagementServer _managementServer;
        private readonly PackageManager _packageManager;
        private readonly AsyncQueue<PackageQueueItem> _labDeviceDataQueue;
        private readonly AsyncQueue<PackageQueueItem> _labProviderDataQueue;
        private readonly PackageServer _labDeviceServer;
        private readonly PackageServer _labProviderServer;
        private readonly List<PackageInstance> _createdInstances;
        private CancellationTokenSource _queueCanceller;
        private readonly CircularBuffer<LabDeviceOrder> _ordersCache;
        private readonly CircularBuffer<LabDeviceResult> _resultCache;
        private readonly DomainSettings _settings;
        /// <summary>
        /// The same provider instance is passed to PackageManager and to each PackageInstance
        /// created at install, update or start, and this class publishes its own events on it too.
        /// </summary>
        private readonly EventProvider _eventProvider;
        #endregion
    }
}
