using System;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using CalbeTor.Client.App.Domain;
using CalbeTor.Domain;
using CalbeTor.Domain.Events;
using CalbeTor.Domain.Infrastructure.Management;
using CalbeTor.Package;
using DynamicData;

namespace CalbeTor.Client.App.Infrastructure
{
    /// <summary>
    /// The service as the client sees it, over the management pipe: it keeps trying to connect,
    /// reports each connect and loss, fills the lists on connect and keeps them current from the
    /// service's events.
    /// </summary>
    public class ObservableCalbeTorService : ICalbeTorService
    {
        /// <summary>
        /// Each connect attempt waits up to 1 s, and attempts repeat every 2 s while not connected.
        /// </summary>
        private const int ConnectTimeoutMs = 1000;
        private const int RetryIntervalMs = 2000;

        private readonly PipeMgrClient _client;
        private readonly BehaviorSubject<bool> _connection = new BehaviorSubject<bool>(false);
        private readonly Subject<IServiceEvent> _events = new Subject<IServiceEvent>();
        private readonly SourceList<PackageInformation> _available = new SourceList<PackageInformation>();
        private readonly SourceList<InstalledPackageInformation> _installed = new SourceList<InstalledPackageInformation>();
        private readonly SourceList<LabDeviceResult> _results = new SourceList<LabDeviceResult>();
        private readonly SourceList<LabDeviceOrder> _orders = new SourceList<LabDeviceOrder>();
        private readonly Timer _connectTimer;
        /// <summary>
        /// 1 while an attempt runs. Timer callbacks run on pool threads and can overlap, so a
        /// second callback returns instead of connecting twice.
        /// </summary>
        private int _connecting;

        public ObservableCalbeTorService(PipeMgrClient client)
        {
            _client = client;
            // Subscribes before the timer starts so that no event from the first connection is
            // missed.
            _client.Subscribe(OnServiceEvent, ex => _events.OnError(ex));
            // Only reports the loss. The timer keeps trying, and the next successful connect
            // reports true and reloads every list.
            _client.Disconnected += (s, e) => _connection.OnNext(false);
            // A due time of 0 makes the first attempt at once, not after 2 s.
            _connectTimer = new Timer(x => TryConnect(), null, 0, RetryIntervalMs);
        }

        /// <summary>
        /// Repeated losses or connects reach subscribers only once each; a new subscriber first
        /// gets the current state.
        /// </summary>
        public IObservable<bool> ServiceConnectionChanged => _connection.DistinctUntilChanged();
        public IObservableList<PackageInformation> AvailablePackages => _available;
        public IObservableList<InstalledPackageInformation> InstalledPackages => _installed;
        public IObservableList<LabDeviceResult> LastResults => _results;
        public IObservableList<LabDeviceOrder> LastOrders => _orders;
        public IObservable<IServiceEvent> ServiceEvents => _events;

        public Task<int> InstallPackage(string instanceName, string packageId, string version) =>
            Call<int>(r => _client.InstallPackage(instanceName, packageId, version, r));

        public Task<string> GetInstanceSettings(string instanceName) => Call<string>(r => _client.GetSettings(instanceName, r));

        public Task<string> UpdateSettings(string instanceName, string propertyPath, string propertyValue) =>
            Call<string>(r => _client.UpdateSettings(instanceName, propertyPath, propertyValue, r));

        public Task<int> SaveSettings(string instanceName, string jsonSettings) => Call<int>(r => _client.SaveSettings(instanceName, jsonSettings, r));

        public Task<int> StopInstance(string instanceName) => Call<int>(r => _client.StopInstance(instanceName, r));

        public Task<int> RestartInstance(string instanceName) => Call<int>(r => _client.RestartInstance(instanceName, r));

        public Task<int> UninstallInstance(string instanceName) => Call<int>(r => _client.UninstallInstance(instanceName, r));

        public Task<int> UpdatePackage(string instanceName, string version) => Call<int>(r => _client.UpdatePackage(instanceName, version, r));

        /// <summary>
        /// Fetches the whole installed list and picks one instance from it; null when no instance
        /// has that name.
        /// </summary>
        public async Task<InstalledPackageInformation> GetInstalledPackage(string instanceName) =>
            (await Call<InstalledPackageInformation[]>(_client.GetInstalledPackages)).FirstOrDefault(x => x.InstanceName == instanceName);

        /// <summary>
        /// Completes with the service's answer; fails at once when the request cannot be sent.
        /// </summary>
        private static Task<T> Call<T>(Func<Action<T>, bool> request)
        {
            var answer = new TaskCompletionSource<T>();
            // The request returning false means it was never sent, so the task fails at once
            // instead of never completing.
            if (!request(x => answer.TrySetResult(x)))
                answer.SetException(new InvalidOperationException("The service cannot be reached"));
            return answer.Task;
        }

        private void TryConnect()
        {
            // Skips the attempt when already connected or when another attempt is still running.
            if (_client.IsConnected || Interlocked.Exchange(ref _connecting, 1) == 1)
                return;
            try
            {
                if (_client.Connect(ConnectTimeoutMs))
                {
                    // The connect is reported before the lists load, so subscribers learn of it
                    // before the lists are refilled.
                    _connection.OnNext(true);
                    LoadAll();
                }
            }
            finally
            {
                // Reset in finally so that a throwing Connect does not block every later attempt.
                _connecting = 0;
            }
        }

        private void LoadAll()
        {
            // Each list is replaced when its own reply arrives; the replies need not come in this
            // order.
            _client.GetAvailablePackages(x => Replace(_available, x));
            _client.GetInstalledPackages(x => Replace(_installed, x));
            _client.GetLatestOrders(x => Replace(_orders, x));
            _client.GetLatestResults(x => Replace(_results, x));
        }

        private static void Replace<T>(SourceList<T> list, T[] items)
        {
            // Clear and AddRange go out as one change set, so observers never see the empty list
            // in between.
            list.Edit(x =>
            {
                x.Clear();
                // A null reply leaves the list empty.
                x.AddRange(items ?? new T[0]);
            });
        }

        private InstalledPackageInformation Installed(string instanceName) =>
            _installed.Items.FirstOrDefault(x => x.InstanceName == instanceName);

        private void OnServiceEvent(IServiceEvent evt)
        {
            // The raw event is forwarded before the lists change, so its subscribers may still see
            // the old lists.
            _events.OnNext(evt);
            switch (evt)
            {
                case PackageInstalledEvent installed:
                    // Takes only the new instance, and only if it is not listed yet, so an event
                    // that overlaps a full reload adds no duplicate.
                    _client.GetInstalledPackages(x =>
                        _installed.AddRange(x.Where(y => y.InstanceName == installed.InstanceName && Installed(y.InstanceName) == null)));
                    break;
                case PackageUninstalledEvent uninstalled:
                    var removed = Installed(uninstalled.InstanceName);
                    if (removed != null)
                        _installed.Remove(removed);
                    break;
                case PackageUpdatedEvent updated:
                    // Updates, state changes and device connections change the listed item in
                    // place; the list itself gets no edit.
                    if (Installed(updated.InstanceName) is InstalledPackageInformation package)
                        package.Version = updated.ToVersion;
                    break;
                case PackageStateChangedEvent state:
                    if (Installed(state.InstanceName) is InstalledPackageInformation instance)
                    {
                        instance.State = state.CurrentState;
                        instance.LastFailedStateMessage = state.FailMessage;
                    }
                    break;
                case DeviceConnectionEvent device:
                    if (Installed(device.InstanceName) is InstalledPackageInformation connected)
                        connected.DeviceConnected = device.Connected;
                    break;
                // Any remote package event reloads the whole available list.
                case RemotePackageEvent _:
                    _client.GetAvailablePackages(x => Replace(_available, x));
                    break;
                case DeviceOrderEvent order:
                    _orders.Add(order.Order);
                    break;
                case DeviceResultEvent result:
                    _results.Add(result.Result);
                    break;
            }
        }
    }
}
