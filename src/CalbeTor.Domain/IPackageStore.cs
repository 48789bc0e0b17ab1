/*
 * Storage contract for the package catalogue, where versions are known by package id and version,
 * and for installed instances keyed by instance name, each pointing at a package version and its
 * install folder.
 */
using System.Collections.Generic;
using CalbeTor.Package;
using PackageInfo = CalbeTor.Package.PackageInfo;

namespace CalbeTor.Domain
{
    public interface IPackageStore
    {
        bool Exists(string packageId, string version);
        bool Exists(string instanceName);

        void Insert(string packageId, string packageVersion, PackageInfo info);

        int Delete(string packageId, string packageVersion);

        void SetInstalled(string packageId, string packageVersion, string instanceName, string installDir);

        void SetUninstalled(string instanceName);
        IEnumerable<PackageEntity> GetAvailable(bool preRelease = false);
        IEnumerable<InstanceEntity> GetInstalled();
    }
}
