/*
 * Builds a detached copy of a PackageInstance for reporting: Cloner copies the entity's readable
 * and writable properties into a new snapshot, then the instance's state, failure message and
 * device flag are added, so later changes to the instance do not show in it.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.IO.Compression;
using CalbeTor.Communication.LabDevice;
using CalbeTor.Package;
using CalbeTor.Package.Observables;
using CalbeTor.Package.Runtime;

namespace CalbeTor.Domain
{
    public class RunningInstanceSnapshot : InstanceEntity
       {
           public PackageState State { get; set; }
           public string LastFailedStateMessage { get; set; }

           public bool DeviceConnected {get;set;}

           public static RunningInstanceSnapshot FromInstance(PackageInstance instance)
           {
               var snapshot = Internal.Cloner.Clone<InstanceEntity, RunningInstanceSnapshot>(instance.Package);
               snapshot.State = instance.State;
               snapshot.LastFailedStateMessage = instance.LastStateFailedMessage;
               snapshot.DeviceConnected = instance.DeviceConnected;
               snapshot.Version = instance.Package.Version;

               return snapshot;
           }
    }
}
