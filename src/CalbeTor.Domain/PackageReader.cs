/*
 * Reads a package zip held in memory: Read keeps the bytes and gets the PackageInfo by extracting
 * them to a random temporary folder, opening a ComposableDomain on it and calling GetPackageInfo
 * of its IPackageInfo through RemoteFunc. ExtractPackage later unpacks the same bytes into a
 * chosen folder.
 */
using System.IO;
using System.IO.Compression;
using CalbeTor.Package;
using CalbeTor.Package.Runtime;

namespace CalbeTor.Domain
{
    public class PackageReader
    {
        private byte[] _zipFile;

        public PackageReader(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public PackageInfo Package { get; private set; }

        public static PackageReader Read(string name, byte[] zipFile)
        {
            var reader = new PackageReader(name);
            reader._zipFile = zipFile;
            reader.Package = reader.ReadPackage(zipFile);

            return reader;
        }

        /// <summary>
        /// Needs the bytes that only Read stores; a reader made with the constructor alone has
        /// none.
        /// </summary>
        public void ExtractPackage(string directory)
        {
            using (var mem = new MemoryStream(this._zipFile))
            {
                ZipFileExtensions.ExtractToDirectory(new ZipArchive(mem), directory);
            }
        }

        private PackageInfo ReadPackage(byte[] zipFile)
        {
            var dir = new DirectoryInfo(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            dir.Create();
            PackageInfo result;
            try
            {
                using (var mem = new MemoryStream(zipFile))
                {
                    ZipFileExtensions.ExtractToDirectory(new ZipArchive(mem), dir.FullName);
                }
                result = null;
                // The domain is disposed before the finally deletes the folder it was opened on.
                using (var domain = new ComposableDomain<IPackageInfo>(dir.FullName, true))
                {
                    result = domain.RemoteFunc<PackageInfo>(instance => instance.GetPackageInfo);
                }
            }
            finally
            {
                // The extracted files go whether or not the package could be read.
                try
                {
                    // Deletion errors are ignored, so a folder that cannot be removed is left
                    // behind without failing the read.
                    dir.Delete(true);
                }
                catch
                {
                }
            }

            return result;
        }
    }
}
