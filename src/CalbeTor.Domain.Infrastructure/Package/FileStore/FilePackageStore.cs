/*
 * Keeps the package catalog and the installed instances in two in-memory lists. Both are loaded
 * from one JSON file at construction and rewritten to it as a whole, indented UTF-8, after each
 * change. Packages are keyed by id plus parsed SemVersion, and instances by instance name; an
 * instance refers to its package by id plus version string. GetInstalled joins each instance to
 * its package to build InstanceEntity results. Commit and Load are virtual, so a subclass can
 * change how the lists are persisted.
 */
using CalbeTor.Package;
using CalbeTor.Domain.Infrastructure.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CalbeTor.Domain.Infrastructure.Package.FileStore
{
    public class FilePackageStore : IPackageStore
    {
        /// <summary>
        /// Catalog entries; Insert keeps each id and version pair unique.
        /// </summary>
        private readonly List<PackageEntity> _packages;
        /// <summary>
        /// Installed instances; the version is kept as the given string and parsed only when joined
        /// to a package.
        /// </summary>
        private readonly List<PackageInstanceStorage> _packageInstances;
        private readonly string _storageFile;
        /// <summary>
        /// Never null, because the constructor falls back to a NoOpLogger.
        /// </summary>
        ILogger _logger;

        public FilePackageStore(string filename, ILogFactory logFactory = null)
        {
           
            _storageFile = filename;
            _packages = new List<PackageEntity>();
            _packageInstances = new List<PackageInstanceStorage>();
            _logger = logFactory?.Create<FilePackageStore>() ?? new NoOpLogger();
            // Load is virtual and called here, so an override runs before any derived constructor
            // body has run.
            Load();
        }


        public bool Exists(string packageId, string version)
        {
            // The version is parsed once and compared with SemVersion equality.
            var desiredVer = SemVersion.Parse(version);
            // Ids match case-sensitively, as in Insert, Delete and GetInstalled.
            return _packages.Any(x => x.PackageID == packageId
                && x.Version == desiredVer);
        }

        public bool Exists(string instanceName)
        {
            return _packageInstances.Any(x => x.InstanceName == instanceName);
        }

        public IEnumerable<PackageEntity> GetAvailable(bool preRelease = false)
        {
            // Without preRelease, only versions with an empty prerelease tag pass: 1.2.0 is kept
            // and 1.2.0-beta is dropped.
            return _packages.Where(x => preRelease || string.IsNullOrEmpty(x.Version.Prerelease));
        }

        public IEnumerable<InstanceEntity> GetInstalled()
        {
            // Lazy iterator over the live list, so changing _packageInstances while a caller is
            // still enumerating throws from the List enumerator.
            foreach(var instance in _packageInstances)
            {
                // The stored version string is converted to SemVersion for the match. Instances
                // whose package was deleted are logged and skipped, because Delete leaves
                // instances in place.
                var pkg = _packages.FirstOrDefault(x => x.PackageID == instance.PackageID && x.Version == (SemVersion)instance.PackageVersion);
                if(pkg == null)
                {
                    _logger.Error("Missing package reference for installed packageId: {PackageID} ", instance.PackageID);
                    continue;
                }

                // The matched package supplies the entity's package fields, and the instance's
                // name and install directory are then set on it.
                InstanceEntity entity = Internal.Cloner.Clone<PackageEntity, InstanceEntity>(pkg);
                entity.InstanceName = instance.InstanceName;
                entity.InstallDir = instance.InstallDir;

                yield return entity;
            }
        }

        public void Insert(string packageId, string packageVersion, PackageInfo info)
        {
            // Adding an id and version pair that is already present throws before anything
            // changes.
            if (_packages.FirstOrDefault(
                x => x.PackageID == packageId &&
                x.Version == SemVersion.Parse(packageVersion)
                ) != null)
            {
                throw new Exception("Package " + packageId + " with version " + packageVersion + " is already added");
            }

            _packages.Add(new PackageEntity()
            {
                PackageID = packageId,
                Version = SemVersion.Parse(packageVersion),
                MetaInfo = info
            });
            Commit();
        }

        public int Delete(string packageId, string packageVersion)
        {
            // Removes every entry that matches. A count of 0 skips the write, and instances that
            // referred to a removed package stay stored.
            int count = _packages.RemoveAll(
                    x => x.PackageID == packageId &&
                    x.Version == SemVersion.Parse(packageVersion)
                    );
            if (count > 0)
            {
                Commit();
            }
            return count;
        }


        public void SetInstalled(string packageId, string packageVersion, string instanceName, string installDir)
        {
            // Instance names are unique across all packages, and this is checked before the
            // package lookup.
            if (_packageInstances.FirstOrDefault(
                x => x.InstanceName == instanceName) != null)
            {
                throw new Exception("there is already an instance named " + instanceName);
            }

            // The package must already be in the catalog, or the instance is refused.
            if (_packages.FirstOrDefault(
                x => x.PackageID == packageId &&
                x.Version == SemVersion.Parse(packageVersion)
                ) == null)
            {
                throw new Exception("Package " + packageId + " with version " + packageVersion + " not found");
            }

            _packageInstances.Add(new PackageInstanceStorage()
            {
                PackageID = packageId,
                PackageVersion = packageVersion,
                InstanceName = instanceName,
                InstallDir = installDir
            });
            Commit();
        }

        public void SetUninstalled(string instanceName)
        {
            // An unknown instance name does nothing and writes nothing.
            var storedInstance = _packageInstances.FirstOrDefault(x => x.InstanceName == instanceName);
            if (storedInstance != null)
            {
                _packageInstances.Remove(storedInstance);
                Commit();
            }
        }

        protected virtual void Commit()
        {
            // Arrays snapshot both lists into the single shape written to the file.
            var storageFile = new StorageFile()
            {
                Packages = _packages.ToArray(),
                PackageInstances = _packageInstances.ToArray()
            };

            var fileContent = JsonConvert.SerializeObject(storageFile, Formatting.Indented);
            // WriteAllText replaces the whole file on each commit.
            System.IO.File.WriteAllText(_storageFile, fileContent, System.Text.Encoding.UTF8);
        }

        protected virtual void Load()
        {
            try
            {
                // A missing file or an empty file leaves both lists empty, and the file is created
                // at the first change.
                if (System.IO.File.Exists(_storageFile))
                {
                    var fileContent = System.IO.File.ReadAllText(_storageFile);
                    // Both lists are cleared before the file content is added, so a reload does
                    // not append to stale entries.
                    _packages.Clear();
                    _packageInstances.Clear();
                    if (!string.IsNullOrEmpty(fileContent))
                    {
                        var storageFile = JsonConvert.DeserializeObject<StorageFile>(fileContent);
                        // A missing array counts as empty.
                        _packages.AddRange(storageFile.Packages ?? new PackageEntity[0]);
                        _packageInstances.AddRange(storageFile.PackageInstances ?? new PackageInstanceStorage[0]);
                    }
                }

            }
            catch (Exception e)
            {
                _logger.Error(e,"Failed to load package store");
                // Going on with empty lists would overwrite the file at the next change.
                throw;
            }
        }

        /// <summary>
        /// The JSON file's shape: one object holding a Packages array and a PackageInstances array.
        /// </summary>
        internal class StorageFile
        {
            public PackageEntity[] Packages { get; set; }
            public PackageInstanceStorage[] PackageInstances { get; set; }
        }
    }

    internal class PackageInstanceStorage
    {
        public string PackageID { get; set; }
        public string PackageVersion { get; set; }
        public string InstanceName { get; set; }
        public string InstallDir { get; set; }
    }
    internal class PackageVersionEntity
    {
        public string PackageID { get; set; }
        public string Version { get; set; }
    }
}
