/*
 * Events about one package instance, all keyed by instance name: install and uninstall carry a
 * version string, update carries both versions, a state change carries the new PackageState with
 * an optional failure message, and an error carries its message. PackageManager publishes the
 * install, uninstall and update events, and PackageInstance publishes the state changes.
 */
using System;

namespace CalbeTor.Domain.Events
{
    public class PackageEvent : InstanceEvent
    {
        public PackageEvent(string instanceName)
             :base(instanceName)
        {
        }
    }

    public class PackageInstalledEvent : PackageEvent
    {
        public PackageInstalledEvent(string instanceName, string version)
            :base(instanceName)
        {
            this.Version = version;
        }

        public string Version {get;}
    }

    public class PackageUninstalledEvent : PackageEvent
    {
        /// <summary>
        /// PackageManager passes the removed instance's SemVersion in string form.
        /// </summary>
        public PackageUninstalledEvent(string instanceName, string version)
            :base(instanceName)
        {
            this.Version = version;
        }

        public string Version {get;}
    }

    public class PackageUpdatedEvent : PackageEvent
    {
        /// <summary>
        /// PackageManager.Update passes the old entity's version string and the requested version
        /// exactly as given.
        /// </summary>
        public PackageUpdatedEvent(string instanceName, string fromVersion, string toVersion)
           :base(instanceName)
        {
            this.FromVersion = fromVersion;
            this.ToVersion = toVersion;
        }

        public string FromVersion {get;}
        public string ToVersion {get;}
    }

    public class PackageStateChangedEvent : PackageEvent
    {
        public PackageStateChangedEvent(string instanceName, PackageState currentState, string failMessage)
            : base(instanceName)
        {
            // PackageInstance passes a failure message only for Failed; Stopped and Running arrive
            // with null.
            this.CurrentState = currentState;
            this.FailMessage = failMessage;
        }

        public PackageState CurrentState { get; }
        public string FailMessage { get;  }
    }

    public class PackageErrorEvent : PackageEvent
    {
        public PackageErrorEvent(string instanceName, string errorMessage)
            :base(instanceName)
        {
            this.ErrorMessage = errorMessage;
        }

        public string ErrorMessage {get;}
    }
}
