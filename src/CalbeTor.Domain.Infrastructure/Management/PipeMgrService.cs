/*
 * Server half of the management pipe. It listens on a named pipe restricted by ACL, maps each
 * routed request onto the running CalbeTorService, and returns the result for serialization back
 * to the client. Start(service) has to be called first, because every route reads _runningService.
 * That call also subscribes to the service's event stream and forwards each event to clients as a
 * Broadcast.Event message. Stop shuts down the pipe service and then drops that subscription.
 */
namespace CalbeTor.Domain.Infrastructure.Management
{
    using CalbeTor.Domain.Internal;
    using CalbeTor.Communication;
    using CalbeTor.Communication.GenericService;
    using CalbeTor.Communication.IPC.Objects;
    using CalbeTor.Communication.Serialization;
    using CalbeTor.Package;
    using CalbeTor.Package.Observables;
    using static CalbeTor.Package.Observables.ObservableExtensions;
    using System;
    using System.Collections.Generic;
    using System.IO.Pipes;
    using System.Linq;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using CalbeTor.Domain.Infrastructure.Logging;

    public class PipeMgrService : GenericService<PipeMgrService>, IManagementServer
    {
        public PipeMgrService(ILogFactory factory)
            : base("Calbetor.AdminServer", CreateSecurity(), new NewtonSerializer(), new ComWrapLogger(factory))
        {
            // The base class gets a logger adapted from the same factory, while this class keeps
            // its own typed logger for route-level warnings and errors.
            _logger = factory.Create<PipeMgrService>();
        }

        static PipeSecurity CreateSecurity()
        {
            // Managing packages changes what the service runs, so only administrators get the pipe.
            var ps = new PipeSecurity();
            ps.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                PipeAccessRights.ReadWrite,
                AccessControlType.Allow));
            ps.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.CreatorOwnerSid, null),
                PipeAccessRights.FullControl,
                AccessControlType.Allow));
            ps.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                PipeAccessRights.FullControl,
                AccessControlType.Allow));
            return ps;
        }

        /// <summary>
        /// Set only by Start(service), and it has to be in place before any request arrives, since
        /// routes use it without a null check.
        /// </summary>
        CalbeTorService _runningService;
        public void Start(CalbeTorService service)
        {
            _runningService = service;
            // The subscription is made before this.Start() begins serving. Errors on the event
            // stream are logged here and are not forwarded to clients.
            _subscriber = _runningService.ServiceEvents.Subscribe(OnServiceEvent, (x) =>
            {
                _logger.Error(x, "ServiceEvents Error");
            });
            this.Start();
        }

        public override void Stop()
        {
            base.Stop();
            if (_subscriber != null)
                _subscriber.Dispose();
        }

        ILogger _logger;
        IDisposable _subscriber;

        [PipeRoute]
        public PackageInformation[] GetAvailablePackages()
        {
            var result = new List<PackageInformation>();
            // Packages are grouped by ID, and the entry with the highest Version supplies the
            // metadata, while Versions lists every version in the group in source order. For
            // example, versions 1.0, 2.1 and 1.5 give metadata from 2.1 and Versions [1.0, 2.1,
            // 1.5].
            foreach (var g in _runningService.GetAllowedAvailablePackages().GroupBy(x => x.PackageID))
            {
                // On equal versions cur > next is false, so the later entry of the pair wins.
                var latest = g.Aggregate((cur, next) => cur.Version > next.Version ? cur : next);
                var package = new PackageInformation()
                {
                    PackageID = latest.PackageID,
                    Description = latest.MetaInfo.Description,
                    DisplayName = latest.MetaInfo.DisplayName,
                    TypeOfPackage = latest.MetaInfo.TypeOfPackage,
                    Versions = g.Select(x => x.Version.ToString()).ToArray(),
                    Image = latest.MetaInfo.PackageImage,
                };
                result.Add(package);
            }
            return result.ToArray();
        }

        [PipeRoute]
        public InstalledPackageInformation[] GetInstalledPackages()
        {
            // Builds one record per installed instance, copying its state, failure message and
            // device-connection status along with the package metadata. Versions are sent as
            // strings.
            return _runningService.GetInstalledPackages().Select(x => new InstalledPackageInformation()
            {
                PackageId = x.PackageID,
                Description = x.MetaInfo.Description,
                DisplayName = x.MetaInfo.DisplayName,
                InstanceName = x.InstanceName,
                TypeOfPackage = x.MetaInfo.TypeOfPackage,
                State = x.State,
                Version = x.Version.ToString(),
                LastFailedStateMessage = x.LastFailedStateMessage,
                HasDeviceConnection = x.MetaInfo.HasDeviceConnection,
                DeviceConnected = x.DeviceConnected,
                HasSettings = x.MetaInfo.HasSettings,
                InstallDir = x.InstallDir,
                Image = x.MetaInfo.PackageImage
            }).ToArray();
        }

        [PipeRoute("InstallPackage")]
        public int InstallPackage(InstallPackageArgs args)
        {
            // Int results are return codes from CalbeTorService passed through unchanged;
            // UpdateSettings below compares them against ReturnCodes.SUCCESS.
            return _runningService.InstallPackage(args.InstanceName, args.PackageName, args.Version);
        }

        [PipeRoute("GetSettings")]
        public string GetSettings(string instanceName)
        {
            return _runningService.GetInstanceSettings(instanceName);
        }

        [PipeRoute("SaveSettings")]
        public int SaveSettings(GenericArgsInstance arg)
        {
            return _runningService.SetInstanceSettings(arg.InstanceName, arg.Arg1);
        }

        [PipeRoute("UpdateSettings")]
        public string UpdateSettings(GenericArgsInstance args)
        {
            // A null request body gets the same null reply as a failed update.
            if(args == null)
            {
                _logger.Warn("UpdateSettings called with null args");
                return null;
            }
            var error = _runningService.UpdateInstanceSettings(args.InstanceName, args.Arg1, args.Arg2);
            if(error != ReturnCodes.SUCCESS)
            {
                _logger.Error("UpdateSettings failed with error code: {code}", error);
                return null;
            }
            // On success the reply is the full settings re-read from the service, not just the
            // changed value.
            return _runningService.GetInstanceSettings(args.InstanceName);
        }


        [PipeRoute("StartInstance")]
        public int StartInstance(string instanceName)
        {
            return _runningService.StartInstance(instanceName);
        }


        [PipeRoute("StopInstance")]
        public int StopInstance(string instanceName)
        {
            return _runningService.StopInstance(instanceName);
        }


        [PipeRoute("RestartInstance")]
        public int RestartInstance(string instanceName)
        {
            return _runningService.RestartInstance(instanceName);
        }


        [PipeRoute("UninstallInstance")]
        public int UninstallInstance(string instanceName)
        {
            return _runningService.UninstallPackage(instanceName);
        }


        [PipeRoute("UpdatePackage")]
        public int UpdatePackage(GenericArgsInstance args)
        {
            return _runningService.UpdatePackage(args.InstanceName, args.Arg1);
        }


        [PipeRoute("GetLatestOrders")]
        public CalbeTor.Package.LabDeviceOrder[] GetLatestOrders()
        {
            return _runningService.LastOrders();
        }


        [PipeRoute("GetLatestResults")]
        public CalbeTor.Package.LabDeviceResult[] GetLatestResults()
        {
            return _runningService.LastResults();
        }

        void OnServiceEvent(IServiceEvent evt)
        {
            // Broadcast.Event is the prefix the client's broadcast handler checks for, so changing
            // it here stops clients from receiving events.
            SendAsGenericMessage("Broadcast.Event", evt);
        }
    }
}
