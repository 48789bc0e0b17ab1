namespace CalbeTor.Package
{
    /// <summary>
    /// Exported by a package so the service can read what it is without running it.
    /// </summary>
    public interface IPackageInfo
    {
        PackageInfo GetPackageInfo();
    }
}
