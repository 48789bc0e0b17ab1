/*
 * Serves packages from a local folder of zip files named Name_Version.zip, in place of a remote
 * package source. Listing groups the parsed file names by package name. Downloading picks the file
 * whose name matches and whose parsed version compares equal to the requested one, then returns
 * its bytes. Unpacking hands the bytes to PackageReader.
 */
using CalbeTor.Package;
using System;
using System.IO;
using System.Linq;

namespace CalbeTor.Domain.Infrastructure.Package
{
    public class DirectoryRemoteService : IRemotePackageService
    {
        private readonly string _packagesFolder;

        public DirectoryRemoteService(string folder)
        {
            _packagesFolder = folder;
        }

        public byte[] DownloadPackage(string name, string version)
        {
            var dirInfo = new DirectoryInfo(_packagesFolder);
            // Every zip in the folder is parsed, so one file not named Name_Version makes the
            // whole call throw once the sequence is enumerated.
            var packages = dirInfo.GetFiles("*.zip")
                .Select(x => PackageFile.FromPackageFilename(x.Name));

            var desiredVersion = SemVersion.Parse(version);
            // Versions are matched by SemVersion comparison rather than by comparing the strings.
            var pkg = packages.Where(x => x.Name == name && SemVersion.Compare(SemVersion.Parse(x.Version), desiredVersion) == 0).FirstOrDefault();

            // Null means no file matched the name and version.
            if (pkg == null) { return null; }
            var fileName = pkg.FileName;
            var filepath = Path.Combine(_packagesFolder, fileName);
            return File.ReadAllBytes(filepath);
        }

        public RemotePackage[] GetAvailablePackages()
        {
            var dirInfo = new DirectoryInfo(_packagesFolder);
            return dirInfo.GetFiles("*.zip")
                .Select(x => PackageFile.FromPackageFilename(x.Name))
                .GroupBy(x => x.Name)
                .Select(x => new RemotePackage() { Name = x.Key, Versions = x.Select(y => y.Version).ToArray() })
                .ToArray();
        }

        public PackageInfo UnpackPackage(string name, byte[] data)
        {
            var package = PackageReader.Read(name, data);
            return package.Package;
        }

        private class PackageFile
        {
            public string FileName { get; set; }
            public string Name { get; set; }
            public string Version { get; set; }

            public static PackageFile FromPackageFilename(string filename)
            {
                // Only Name is read from the FileInfo, so the bare file name is enough here.
                return FromPackageFile(new FileInfo(filename));
            }

            public static PackageFile FromPackageFile(FileInfo file)
            {
                // Splitting on '_' must give exactly two parts: "my_pkg_1.0.0.zip" gives three
                // parts and throws.
                var data = file.GetFileNameNoExtension().Split('_');
                if (data.Length != 2)
                {
                    throw new Exception("Package file has invalid naming: " + file.Name);
                }

                return new PackageFile() { FileName = file.Name, Name = data[0], Version = data[1] };
            }
        }
    }
}
