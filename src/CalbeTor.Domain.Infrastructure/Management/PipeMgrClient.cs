/*
 * Client half of the management pipe. Each call sends a request named after the method, with an
 * optional argument object, and hands the deserialized reply to the caller's callback. Most
 * replies are int outcome codes from the service, while the query methods return package,
 * settings, order or result data. Broadcasts from the server are turned into IServiceEvent values
 * and pushed to the base observable's subscribers. A lost pipe connection raises Disconnected.
 */
namespace CalbeTor.Domain.Infrastructure.Management
{
    using System;
    using System.Net.NetworkInformation;
    using CalbeTor.Communication;
    using CalbeTor.Communication.GenericService;
    using CalbeTor.Communication.IPC;
    using CalbeTor.Communication.IPC.IO;
    using CalbeTor.Communication.IPC.Objects;
    using CalbeTor.Communication.IPC.Pipes;
    using CalbeTor.Communication.Serialization;
    using CalbeTor.Package;
    using CalbeTor.Package.Observables;
    using CalbeTor.Domain.Infrastructure.Logging;

    public class PipeMgrClient : GenericServiceClient<IServiceEvent>, IManagementClient
    {
        public event EventHandler Disconnected;

        public PipeMgrClient(string pipeName)
            : base(pipeName)
        {
        }

        /// <summary>
        /// The route sent is the method's own name via nameof, which matches the service route of
        /// the same name, so renaming this method changes the request it sends.
        /// </summary>
        public bool GetAvailablePackages(Action<PackageInformation[]> onResult)
        {
            return Get<PackageInformation[]>(onResult, nameof(GetAvailablePackages));
        }

        public bool GetInstalledPackages(Action<InstalledPackageInformation[]> onResult)
        {
            // Sends no argument. The reply payload is deserialized as an
            // InstalledPackageInformation array before onResult sees it, and the bool returned is
            // whatever SendData returns.
            return SendData(nameof(GetInstalledPackages), null, (x) =>
            {
                onResult(Serializer.Deserialize<InstalledPackageInformation[]>(x));
            });
        }

        public bool InstallPackage(string instanceName, string packageName, string version, Action<int> onResult)
        {
            return SendData(nameof(InstallPackage), new InstallPackageArgs() { InstanceName = instanceName, PackageName = packageName, Version = version }, (x) =>
            {
                onResult(Serializer.Deserialize<int>(x));
            });
        }

        public bool UpdateSettings(string instanceName, string propertyPath, string value, Action<string> onResult)
        {
            // Arg1 carries the property path and Arg2 the new value. The service answers with the
            // instance's full settings string after the update, or with null if the update failed
            // or the args were null.
            return SendData(nameof(UpdateSettings), new GenericArgsInstance() { InstanceName = instanceName, Arg1 = propertyPath, Arg2 = value }, (x) =>
            {
                onResult(Serializer.Deserialize<string>(x));
            });
        }

        public bool GetSettings(string instanceName, Action<string> onResult)
        {
            return SendData(nameof(GetSettings), instanceName, (x) =>
            {
                onResult(Serializer.Deserialize<string>(x));
            });
        }


        public bool StartInstance(string instanceName, Action<int> onResult)
        {
            return SendData(nameof(StartInstance), instanceName, (x) =>
            {
                onResult(Serializer.Deserialize<int>(x));
            });
        }


        public bool StopInstance(string instanceName, Action<int> onResult)
        {
            return SendData(nameof(StopInstance), instanceName, (x) =>
            {
                onResult(Serializer.Deserialize<int>(x));
            });
        }


        public bool RestartInstance(string instanceName, Action<int> onResult)
        {
            return SendData(nameof(RestartInstance), instanceName, (x) =>
            {
                onResult(Serializer.Deserialize<int>(x));
            });
        }


        public bool SaveSettings(string instanceName, string jsonSettings, Action<int> onResult)
        {
            return SendData(nameof(SaveSettings), new GenericArgsInstance() { InstanceName = instanceName, Arg1 = jsonSettings }, (x) =>
            {
                onResult(Serializer.Deserialize<int>(x));
            });
        }


        public bool UninstallInstance(string instanceName, Action<int> onResult)
        {
            return SendData(nameof(UninstallInstance), instanceName, (x) =>
            {
                onResult(Serializer.Deserialize<int>(x));
            });
        }

        public bool UpdatePackage(string instanceName, string version, Action<int> onResult)
        {
            return SendData(nameof(UpdatePackage), new GenericArgsInstance() { InstanceName = instanceName, Arg1 = version }, (x) =>
            {
                onResult(Serializer.Deserialize<int>(x));
            });
        }


        public bool GetLatestOrders(Action<CalbeTor.Package.LabDeviceOrder[]> onResult)
        {
            // Uses a literal route name instead of nameof, so it has to stay equal to the
            // service's GetLatestOrders route by hand.
            return Get<LabDeviceOrder[]>(onResult, "GetLatestOrders");
        }

        public bool GetLatestResults(Action<CalbeTor.Package.LabDeviceResult[]> onResult)
        {
            return Get<LabDeviceResult[]>(onResult, nameof(GetLatestResults));
        }

        protected override void OnBroadcastMessage(string signature, GenericMessage data)
        {
            // Only signatures beginning with Broadcast.Event are handled; that is the signature
            // the service uses for service events. Any other broadcast is ignored.
            if (signature.StartsWith("Broadcast.Event"))
            {
                // The concrete event type is resolved from the type name carried in the message,
                // so the payload deserializes into its real class before being cast to
                // IServiceEvent.
                var t = Type.GetType(data.MessageType);
                var evt = (IServiceEvent)Serializer.Deserialize(data.SerializedData, t);
                if(evt != null)
                {
                    ProvideNext(evt);
                    return;
                }
                // A null deserialization result reaches subscribers as an error rather than as a
                // value.
                ProvideError(new Exception("Failed to parse Event"));
            }
        }

        protected override void OnDisconnected(CalbeTor.Communication.IPC.IO.PipeConnection<GenericMessage, GenericMessage> connection)
        {
            Disconnected?.Invoke(this, EventArgs.Empty);
        }
    }
}
