/*
 * Contract for managing packages and instances from a client: it is an observable of
 * IServiceEvent, and each operation returns a bool and hands its answer to the onResult callback,
 * whether package lists, settings text, orders, results or an int status.
 */
using System;
using CalbeTor.Package;

namespace CalbeTor.Domain
{
    public interface IManagementClient : IObservable<IServiceEvent>
    {
        bool GetAvailablePackages(Action<PackageInformation[]> onResult);

        bool GetInstalledPackages(Action<InstalledPackageInformation[]> onResult);

        /// <summary>
        /// instanceName is the new instance; packageName and version pick the stored package to
        /// install.
        /// </summary>
        bool InstallPackage(string instanceName, string packageName, string version, Action<int> onResult);

        bool GetSettings(string instanceName, Action<string> onResult);

        bool UpdateSettings(string instanceName, string propertyPath, string value, Action<string> onResult);

        bool SaveSettings(string instanceName, string jsonSettings, Action<int> onResult);

        bool StartInstance(string instanceName, Action<int> onResult);

        bool StopInstance(string instanceName, Action<int> onResult);

        bool RestartInstance(string instanceName, Action<int> onResult);

        bool UninstallInstance(string instanceName, Action<int> onResult);

        bool UpdatePackage(string instanceName, string version, Action<int> onResult);

        bool GetLatestOrders(Action<LabDeviceOrder[]> onResult);

        bool GetLatestResults(Action<LabDeviceResult[]> onResult);
    }
}
