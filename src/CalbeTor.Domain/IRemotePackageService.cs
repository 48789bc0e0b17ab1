/*
 * Lists remote packages with their versions, downloads one version as bytes and unpacks its
 * PackageInfo.
 */
namespace CalbeTor.Domain
{
    public interface IRemotePackageService
    {
        RemotePackage[] GetAvailablePackages();

        byte[] DownloadPackage(string name, string version);

        CalbeTor.Package.PackageInfo UnpackPackage(string name, byte[] data);
    }
}
