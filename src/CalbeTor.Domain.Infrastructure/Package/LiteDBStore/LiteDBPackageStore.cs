/*
 * Implements the package store on a LiteDB file with two collections, PkgAvailable for packages
 * and PkgInstalled for instances. Each operation opens the database and disposes it when done,
 * through the PkgAvailable and PkgInstalled helpers. Versions are stored as strings and parsed to
 * SemVersion only on read. Package metadata is stored as JSON text from NewtonSerializer.
 * GetInstalled joins instances to packages by id and exact version string.
 */
using System;
using System.Collections.Generic;
using LiteDB;
using System.Linq;
using CalbeTor.Communication.Serialization;
using CalbeTor.Domain.Infrastructure.Logging;
using CalbeTor.Package;

namespace CalbeTor.Domain.Infrastructure.Package.LiteDBStore
{
    public class LiteDBPackageStore : IPackageStore
    {
        /// <summary>
        /// Holds a LiteDB connection string, not a bare path.
        /// </summary>
        private readonly string _dbFile;
        NewtonSerializer _serializer;
        ILogger _logger;

        public LiteDBPackageStore(string dbFile, ILogFactory logFactory = null)
        {
            // Shared, so the service's threads can open the file at the same time.
            _dbFile = $"Filename={dbFile};Connection=shared";
            _serializer = new NewtonSerializer();
            _logger = logFactory?.Create<LiteDBPackageStore>() ?? new NoOpLogger();
        }

        /// <summary>
        /// Matches the version string exactly, e.g. "1.0.0" does not match "1.0". Returns the
        /// number of removed records, and instance records are left untouched.
        /// </summary>
        public int Delete(string packageId, string packageVersion)
        {
            return PkgAvailable(y => y.DeleteMany(x=>x.PackageId == packageId && x.Version == packageVersion));
        }

        public bool Exists(string packageId, string version)
        {
            return PkgAvailable(x => x.Exists(y => y.PackageId == packageId && y.Version == version));
        }

        public IEnumerable<PackageEntity> GetAvailable(bool preRelease = false)
        {
            // ToList reads the records while the database is still open; the parsing and
            // deserializing in Select run lazily, when the caller enumerates.
            var results = PkgAvailable(x => x.FindAll().ToList()).Select(x => new PackageEntity()
            {
                PackageID = x.PackageId,
                Version = SemVersion.Parse(x.Version),
                MetaInfo = _serializer.Deserialize<PackageInfo>(x.PackageInfoJson)
            });
            if (preRelease) { return results; }
            // e.g. 2.0.0 is returned and 2.0.0-rc1 is dropped.
            return results.Where(x => string.IsNullOrEmpty(x.Version.Prerelease));
        }

        public bool Exists(string instanceName)
        {
            return PkgInstalled(x => x.Exists(y=>y.InstanceName == instanceName));
        }

        public IEnumerable<InstanceEntity> GetInstalled()
        {
            // All instances are read in one connection, then each package lookup opens its own
            // connection; every new enumeration queries again.
            foreach(var pkgInst in PkgInstalled(x => x.FindAll().ToList()))
            {
                // FindOne gives null when no package has this id and version string, and that
                // instance is logged and skipped.
                var instance = PkgAvailable(x => x.FindOne(y => y.PackageId == pkgInst.PackageId && y.Version == pkgInst.Version));
                if(instance == null)
                {
                    _logger.Error("Missing package reference for installed packageId: {PackageID} ", pkgInst.PackageId);
                    continue;
                }

                // Identity fields come from the instance record, and MetaInfo comes from the
                // package record.
                yield return new InstanceEntity()
                {
                    PackageID = pkgInst.PackageId,
                    Version = SemVersion.Parse(pkgInst.Version),
                    InstanceName = pkgInst.InstanceName,
                    InstallDir = pkgInst.InstallDir,
                    MetaInfo = _serializer.Deserialize<PackageInfo>(instance.PackageInfoJson)
                };
            }
        }

        public void Insert(string packageId, string packageVersion, PackageInfo info)
        {
            PkgAvailable(x =>
            {
                // Id is left at 0 for LiteDB to assign.
                x.Insert(new PackageInfoEntity()
                {
                    PackageId = packageId,
                    Version = packageVersion,
                    PackageInfoJson = _serializer.Serialize(info)
                });
                // EnsureIndex creates the PackageId index on the first insert and does nothing on
                // later calls.
                x.EnsureIndex(y => y.PackageId);
                // The helper needs a result, so a dummy value is returned.
                return 0;
            });
        }

        public void SetInstalled(string packageId, string packageVersion, string instanceName, string installDir)
        {
            PkgInstalled(x => x.Insert(new PackageInstEntity()
            {
                PackageId = packageId,
                Version = packageVersion,
                InstanceName = instanceName,
                InstallDir = installDir 
            }));
        }


        public void SetUninstalled(string instanceName)
        {
            // Removes every record with this name; an unknown name removes nothing.
            PkgInstalled(x => x.DeleteMany(y => y.InstanceName == instanceName));
        }

        /// <summary>
        /// Each call opens and disposes the database, so the action must read everything it needs
        /// before returning.
        /// </summary>
        private T PkgAvailable<T>(Func<ILiteCollection<PackageInfoEntity>, T> action)
        {
            using (var db = new LiteDatabase(_dbFile))
            {
                var col = db.GetCollection<PackageInfoEntity>("PkgAvailable");
                return action.Invoke(col);
            }
        }

        private T PkgInstalled<T>(Func<ILiteCollection<PackageInstEntity>, T> action)
        {
            using (var db = new LiteDatabase(_dbFile))
            {
                var col = db.GetCollection<PackageInstEntity>("PkgInstalled");
                return action.Invoke(col);
            }
        }
        /// <summary>
        /// Id serves as the LiteDB document key for these records.
        /// </summary>
        public class PackageInstEntity
        {
            public Int32 Id { get; set; }
            public string PackageId { get; set; }
            public string Version { get; set; }
            public string InstanceName { get; set; }
            public string InstallDir { get; set; }
        }

        public class PackageInfoEntity
        {
            public Int32 Id { get; set; }
            public string PackageId { get; set; }
            public string Version { get; set; }
            public string PackageInfoJson { get; set; }
        }
    }
}
