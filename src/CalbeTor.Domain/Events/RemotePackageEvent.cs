/*
 * Events about packages in the local catalogue rather than instances, keyed by package id with a
 * version string; remote synchronisation in PackageManager publishes added when it stores a new
 * remote version and removed when it deletes one the remote no longer lists.
 */
using System;

namespace CalbeTor.Domain.Events
{
    public class RemotePackageEvent : IServiceEvent
    {
        public RemotePackageEvent(string packageId)
        {
            this.PackageID = packageId;
        }

        public string PackageID {get;}
    }

    public class RemotePackageAddedEvent : RemotePackageEvent
    {
        public RemotePackageAddedEvent(string packageId, string version)
            :base(packageId)
        {
            this.Version = version;
        }

        public string Version {get;}
    }

    public class RemotePackageRemovedEvent : RemotePackageEvent
    {
        public RemotePackageRemovedEvent(string packageId, string version)
             :base(packageId)
        {
            this.Version = version;
        }

        public string Version {get;}
    }
}
