/*
 * Declares the client-side contract with the service. Live state comes through observables:
 * connection status, package lists, recent lab results and orders, and service events. Commands
 * are async calls that take an instance name.
 */
using DynamicData;
using CalbeTor.Domain;
using CalbeTor.Package;
using System;
using System.Threading.Tasks;

namespace CalbeTor.Client.App.Domain
{
    public interface ICalbeTorService
    {
        IObservable<bool> ServiceConnectionChanged { get; }
        /// <summary>
        /// These are DynamicData observable lists, so subscribers see additions and removals as
        /// they happen, not a single snapshot.
        /// </summary>
        IObservableList<PackageInformation> AvailablePackages { get; }
        IObservableList<InstalledPackageInformation> InstalledPackages { get; }
        IObservableList<LabDeviceResult> LastResults { get; }
        IObservableList<LabDeviceOrder> LastOrders { get; }

        IObservable<IServiceEvent> ServiceEvents { get; }

        /// <summary>
        /// Installs the given package id and version under the named instance. The int result is
        /// declared here, but its meaning is not.
        /// </summary>
        Task<int> InstallPackage(string instanceName, string packageId, string version);

        Task<string> GetInstanceSettings(string instanceName);
        Task<string> UpdateSettings(string instanceName, string propertyPath, string propertyValue);
        Task<int> SaveSettings(string instanceName, string jsonSettings);

        Task<int> StopInstance(string instanceName);
        Task<int> RestartInstance(string instanceName);
        Task<int> UninstallInstance(string instanceName);
        Task<int> UpdatePackage(string instanceName, string version);
        Task<InstalledPackageInformation> GetInstalledPackage(string instanceName);
    }
}
