/*
 * Runs one installed package instance inside a PackageSandbox and tracks its lifecycle. Start
 * creates the sandbox from the entity's install folder when there is none and starts it; Stop,
 * StopError, a failed start and a lost server connection all go through ChangeState, which ends
 * and drops the sandbox for Stopped or Failed and publishes a PackageStateChangedEvent. The last
 * failure message and the device flag feed RunningInstanceSnapshot.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CalbeTor.Communication.LabDevice;
using CalbeTor.Package;
using CalbeTor.Package.Runtime;
using CalbeTor.Domain.Events;

namespace CalbeTor.Domain
{
    /*Package Instance*/
    public class PackageInstance
    {
       
        /// <summary>
        /// Null whenever the instance is not running, so the next Start builds a fresh sandbox
        /// instead of reusing an ended one.
        /// </summary>
        private CalbeTor.Package.Runtime.PackageSandbox _sandbox;
        private InstanceEntity _package;
        private ILogger _logger;
        private IEventPublisher _eventPublisher;

        private bool _deviceConnected = false;
        private string _lastFailedStateMessage;
        public PackageState State { get; private set; }
        public string InstanceName { get { return this._package.InstanceName; } }
        public string PackageID { get { return this._package.PackageID; } }
        public InstanceEntity Package { get { return this._package; } }
        public string LastStateFailedMessage { get { return this._lastFailedStateMessage; } }
        public bool DeviceConnected {get {return _deviceConnected;}}



        /// <summary>
        /// A null package throws; without a log factory a NoOpLogger is used, and a null publisher
        /// simply means no events are sent.
        /// </summary>
        public PackageInstance(InstanceEntity package, IEventPublisher eventPublisher = null, ILogFactory logFactory = null)
        {
            this._package = package ?? throw new ArgumentException("package cannot be null");
            this._logger = logFactory == null ?  new Internal.NoOpLogger() : logFactory.Create<PackageInstance>();
             this._eventPublisher = eventPublisher;
           
        }

        public void Start(string settings, bool redirectTrace = false)
        {
            try
            {
                // Calling Start while running starts the existing sandbox again and, the state
                // being Running already, publishes no new state event.
                if (this._sandbox == null)
                {
                    if (!Directory.Exists(this._package.InstallDir))
                        throw new Exception("Package InstallDir is missing");

                    this._sandbox = PackageSandbox.Create(this._package.InstanceName, this._package.InstallDir);
                    if (redirectTrace)
                    {
                        this._sandbox.RedirectTrace(x => this._logger.Info("[{instance}][Trace] - {message}", this._package.InstanceName, x));
                    }
                }

                // Missing settings only warn; the sandbox still starts with them.
                if (string.IsNullOrEmpty(settings))
                {
                    this._logger.Warn("[{instance}] Missing settings", this._package.InstanceName);
                }

                this._sandbox.Start(this.InstanceName, settings,
                    new[] {typeof(LabDevicePackageHandler).Assembly});
                this.ChangeState(PackageState.Running);
                // Cleared only after a successful start, so a failure message stays until the next
                // good run.
                this._lastFailedStateMessage = null;
            }
            catch (ReflectionTypeLoadException ex)
            {
                // LoaderExceptions holds the causes of a type-load failure; the first is logged,
                // stored and published, with the outer exception used when the list is empty.
                Exception inner = ex;
                if (ex.LoaderExceptions != null && ex.LoaderExceptions.Length != 0)
                {
                    inner = ex.LoaderExceptions.FirstOrDefault();
                }
                
                this._lastFailedStateMessage = inner.Message;
                this._logger.Error(inner, "Failed start package due to typeloader");
                this.ChangeState(PackageState.Failed, inner.Message);
            }
            catch (Exception ex)
            {
                // A ValidationException logs only its message, as a warning; any other exception
                // logs in full. Both leave the instance Failed with its sandbox ended.
                if(ex is ValidationException)
                    this._logger.Warn("[{Instance}] ValidationException: {message}", this._package.InstanceName, ex.Message);
                else 
                    this._logger.Error(ex, "Failed start package");

                this._lastFailedStateMessage = ex.Message;
                this.ChangeState(PackageState.Failed, ex.Message);
            }
        }

        public void Stop()
        {
            this._logger.Info("[{Instance}] got stop request", this._package.InstanceName);
            // If the instance is already Stopped with no sandbox, this does nothing and publishes
            // no event.
            this.ChangeState(PackageState.Stopped);
        }
        
        
        public void StopError(string error)
        {
            this._logger.Info("[{Instance}] stopped due to error: {message}", this._package.InstanceName, error);
            this._lastFailedStateMessage = error;
            this.ChangeState(PackageState.Failed, error);
        }

        public void SetConnected(bool connected)
        {
            // Losing the server connection fails the instance and ends its sandbox; reconnecting
            // only publishes the event, leaving the state for Start to change.
            if (!connected)
            {
                this._lastFailedStateMessage = "Package Disconnected from server";
                this.ChangeState(PackageState.Failed, this._lastFailedStateMessage);
            }
            this._eventPublisher?.Publish(new PackageConnectionEvent(this.InstanceName, connected));
        }

        public void SetDeviceConnected(bool connected)
        {
            this._deviceConnected = connected;
            this._eventPublisher?.Publish(new DeviceConnectionEvent(this.InstanceName, connected));
        }
        
        private void ChangeState(PackageState state, string failMessage = null)
        {
            // The same state again changes nothing, unless a sandbox is left to end: a start that
            // fails while already Failed still ends its new sandbox and reports the failure.
            if (this.State == state && (this._sandbox == null || state == PackageState.Running)) return;
            this._logger.Info("[{Instance}] Changinging state from {old} to {new}", this._package.InstanceName, this.State, state);
            this.State = state;

            // Both stop states end the sandbox before the event goes out, so subscribers hear of
            // the change once the sandbox is gone.
            if (state == PackageState.Stopped || state == PackageState.Failed)
            {
                this.DoStop();
            }
            this._eventPublisher?.Publish(new PackageStateChangedEvent(this._package.InstanceName, this.State, failMessage));
        }

        private void DoStop()
        {
            if (this._sandbox != null)
            {
                this._sandbox.End();
                this._sandbox = null;
                // Blocks the caller for 100 ms, which delays the state event by as much.
                Thread.Sleep(100);
            }
        }
           
    }
}
