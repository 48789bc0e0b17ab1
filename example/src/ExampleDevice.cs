using System;
using System.ComponentModel.Composition;
using System.Diagnostics;
using CalbeTor.Communication;
using CalbeTor.Communication.LabDevice;
using CalbeTor.Package;
using CalbeTor.Package.Observables;

namespace CalbeTor.Example.Device
{
    /// <summary>
    /// A lab device that answers every order with a final result for the same order.
    /// </summary>
    [Export(typeof(IRunnablePackage))]
    [Export(typeof(IPackageInfo))]
    public class ExampleDevice : IRunnablePackage, IPackageInfo
    {
        private LabDevicePackageHandler _handler;
        private string _instanceName;

        public PackageInfo GetPackageInfo()
        {
            return new PackageInfo
            {
                DisplayName = "Example device",
                Description = "Answers each order with a result",
                TypeOfPackage = PackageTypes.LabDevice,
                DefaultSettings = "{\"ConnectionString\":\"TEST://example\"}",
            };
        }

        /// <summary>
        /// Subscribes before Connect so that a message arriving right after the pipe opens already
        /// reaches OnMessage. Device.Connected goes out after the Package.Connected that Connect
        /// sends itself.
        /// </summary>
        public void Start(string instanceName, string settings)
        {
            _instanceName = instanceName;
            Trace.WriteLine($"Example device {instanceName} starting with {settings}");
            _handler = new LabDevicePackageHandler(instanceName);
            _handler.Subscribe(OnMessage, ex => Trace.WriteLine(ex.Message));
            _handler.Connect();
            _handler.Send(new EventMessage { EventID = "Device.Connected" });
        }

        /// <summary>
        /// A call before Start or a second call does nothing, because the handler is null then.
        /// </summary>
        public void Stop()
        {
            _handler?.Disconnect();
            _handler = null;
        }

        private void OnMessage(object message)
        {
            // Only orders are answered; every other message is ignored.
            if (message is LabDeviceOrder order)
            {
                // The handler is null after Stop, and the reply is then dropped instead of
                // throwing.
                _handler?.Send(new LabDeviceResult
                {
                    Header = new DeviceHeader
                    {
                        OrderID = order.Header.OrderID,
                        MessageCreated = DateTime.Now.ToEpoch(),
                        SourceInstance = _instanceName,
                        SourcePackageID = "ExampleDevice",
                        TargetInstance = order.Header.SourceInstance,
                    },
                    State = ResultState.Final,
                    Patient = order.Patient,
                    Results = new[] { new InstrumentResult { Parameter = "GLU", Value = "5.2", Unit = "mmol/L" } },
                });
            }
        }
    }
}
