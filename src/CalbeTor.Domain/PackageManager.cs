/*
 * Manages the package catalogue and installed instances over an IPackageStore and an
 * IRemotePackageService, publishing an event for each change. Installs download the zip from the
 * remote service and extract it into a folder named after the instance; updates move the old
 * folder aside and move it back if reinstalling fails. A one-shot timer drives remote
 * synchronisation and re-arms itself after each run. Only versions whose major equals the
 * PackageSandbox assembly's major are listed or synchronised.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using CalbeTor.Domain.Events;
using CalbeTor.Package.Runtime;
using System.Reflection;
using System.IO.Compression;
using CalbeTor.Package;

namespace CalbeTor.Domain
{
    public class PackageManager
    {
       private IRemotePackageService _remoteService;
       private IPackageStore _localStore;
       private ILogFactory _logFactory;
       private readonly ILogger _logger;

       private readonly IEventPublisher _eventPublisher;

       private readonly Timer _remoteSyncTimer;
       private volatile bool _includePreRelease;
       private int _remoteUpdateIntervalMin;

       private int _packageReferenceMajor;

       public PackageManager(IRemotePackageService service, IPackageStore store, IEventPublisher eventPublisher, ILogFactory logFactory )
       {
           _remoteService = service;
           _localStore  = store;
           _logFactory = logFactory;

           _eventPublisher = eventPublisher;

           // For example, a sandbox assembly at 3.x keeps only 3.* packages.
           _packageReferenceMajor = typeof(PackageSandbox).Assembly.GetName().Version.Major;
           _logger = logFactory.Create<PackageManager>();
           // Created disarmed; nothing runs until StartSynchronizePackages, and each run re-arms
           // it once instead of using a period.
           _remoteSyncTimer = new Timer(x => this.SynchronizeWithRemote(), null, Timeout.Infinite, Timeout.Infinite);
       }

       public IEnumerable<InstanceEntity> GetInstalledPackages()
       {
           return _localStore.GetInstalled();
       }

       public IEnumerable<PackageEntity> GetAvailablePackages(bool preRelease = false)
       {
            return _localStore.GetAvailable(preRelease).Where(x => x.Version.Major == this._packageReferenceMajor);
       }

       public InstanceEntity Update(InstanceEntity entity, string version)
       {
            // An unknown name fails before any file is moved.
            if (!this._localStore.Exists(entity.InstanceName))
                throw new Exception($"Instance {entity.InstanceName} does not exists");
            
            var dir = new DirectoryInfo(entity.InstallDir);
            DirectoryInfo tempLocation = null;
            // With no existing folder there is no backup, and a failure restores only the store
            // record.
            if (dir.Exists)
            {
                var tempDirName = Path.GetRandomFileName();
                tempLocation = new DirectoryInfo(Path.Combine(dir.Parent.FullName,tempDirName));
                dir.MoveTo(tempLocation.FullName);
            }

           try
           {
               // Dropping the record first lets the duplicate-instance check in DoInstall pass for
               // the same name.
               this._localStore.SetUninstalled(entity.InstanceName);
               this.DoInstall(entity.InstanceName, entity.PackageID, version, dir.Parent.FullName);
               
               var newEntity = this._localStore.GetInstalled().FirstOrDefault(x => x.InstanceName == entity.InstanceName);
               if (tempLocation != null)
               {
                   Directory.Delete(tempLocation.FullName, true);
               }

               this._eventPublisher.Publish(new PackageUpdatedEvent(newEntity.InstanceName, entity.Version.ToString(), version));
               
               return newEntity;
           }catch(Exception ex)
           {
                // dir now names the temporary folder: the old version goes back to the install dir.
                if (tempLocation != null && Directory.Exists(entity.InstallDir)) Directory.Delete(entity.InstallDir, true);
                tempLocation?.MoveTo(entity.InstallDir);
               this._logger.Error(ex, "Failed to upgrade to new package");
               //Restore old package settings
               this._localStore.SetInstalled(entity.PackageID, entity.Version.ToString(), entity.InstanceName,
                   entity.InstallDir);
                // Failures are logged and swallowed: callers get null, with the old folder and
                // store record back in place.
                return null;
           }

       }

       public InstanceEntity InstallPackage(string instanceName, string packageName, string version, string targetDir)
       {
           this.DoInstall(instanceName, packageName, version, targetDir);
           this._eventPublisher.Publish(new PackageInstalledEvent(instanceName, version));
           return this._localStore.GetInstalled().FirstOrDefault(x => x.InstanceName == instanceName);
       }

       public bool UninstallPackage(string instanceName)
       {
            var package = this._localStore.GetInstalled().FirstOrDefault(x => x.InstanceName == instanceName);
            // An unknown instance returns false without an event; a missing folder is tolerated
            // and only the record is cleared.
            if (package == null)return false;
            if (Directory.Exists(package.InstallDir))
            {
                Directory.Delete(package.InstallDir, true);
            }

            this._localStore.SetUninstalled(package.InstanceName);
             this._eventPublisher.Publish(new PackageUninstalledEvent(instanceName, package.Version.ToString()));
            return true;
       }

       public string GetDefaultSettings(string packageId)
       {
            // Uses the store's default preRelease=false listing and takes the first entry with
            // this id, whatever its version or major.
            var package = this._localStore.GetAvailable().FirstOrDefault(x => x.PackageID == packageId);
            if (package == null) return null;
            
            return package.MetaInfo.DefaultSettings;
       }

       //Remote Package Synchronizing
       public void StartSynchronizePackages(bool includePreRelease, int remoteUpdateIntervalMin)
       {
            this._remoteUpdateIntervalMin = remoteUpdateIntervalMin;
            this._includePreRelease = includePreRelease;
            // A negative interval stores the values but leaves the timer off; otherwise the first
            // run starts after 10 ms.
            if (remoteUpdateIntervalMin < 0) return;
            _remoteSyncTimer.Change(10, Timeout.Infinite);
       }

       /// <summary>
       /// A synchronisation still running does not re-arm the timer after this; Start arms it again.
       /// </summary>
       public void StopSynchronizePackages()
       {
            lock (_remoteSyncTimer)
            {
                // Shares the lock with the re-arm in the finally of SynchronizeWithRemote, so a
                // run ending now either re-arms first and is cancelled by the Change below, or
                // sees -1 and stays idle.
                this._remoteUpdateIntervalMin = -1;
                _remoteSyncTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
       }

       private void SynchronizeWithRemote()
       {
           // Keeps the timer off during the run; the finally arms it again.
           _remoteSyncTimer.Change(Timeout.Infinite, Timeout.Infinite);
           _logger.Info("Synchronizing packages...");
          
           try
           {
                var remotes = new List<RemotePackage>();
               var remotePackages = this._remoteService.GetAvailablePackages();

               foreach (var package in remotePackages)
               {
                   // Rewrites Versions in place; a version that fails to parse throws outside the
                   // per-package try, ending the run at the outer catch before the removal pass.
                   FilterOtherMajors(package);

                    remotes.Add(package);

                    try
                    {
                        foreach (var version in  package.Versions)
                        {
                            // Only versions missing from the store are fetched: download, unpack
                            // for the PackageInfo, insert, then announce.
                            if(!this._localStore.Exists(package.Name, version))
                            {
                                this._logger.Info("Found new Remote Package: {PackageID} {Version}", package.Name, version);
                                var zip = this._remoteService.DownloadPackage(package.Name, version);
                                var info = this._remoteService.UnpackPackage(package.Name, zip);
                                this._localStore.Insert(package.Name, version, info);
                                this._eventPublisher.Publish(new RemotePackageAddedEvent(package.Name, version));
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        // Only the remaining versions of this package are skipped; other packages
                        // still sync.
                        this._logger.Error(ex, "Failed to Parse Package");
                    }
               }
               
               //Check if we should remove deleted packages
               foreach (var package in this._localStore.GetAvailable(true).Where(x => !remotes.Exists(y => y.Name == x.PackageID && y.Versions.Contains(x.Version.ToString()))).ToArray())
               {
                   //verify its not installed
                   if (this._localStore.GetInstalled().Where(x => x.PackageID == package.PackageID && x.Version.CompareTo(package.Version) == 0)
                           .FirstOrDefault() != null)
                   {
                       //dont remove
                   }
                   else
                   {
                       // Stored versions, prerelease included, are matched as strings against the
                       // filtered remote lists, and installed ones are kept. For example,
                       // reference major 2 with remote versions 1.4.0 and 2.0.1 leaves only 2.0.1,
                       // so an uninstalled stored 1.4.0 is deleted here.
                       this._localStore.Delete(package.PackageID, package.Version.ToString());
                       this._logger.Info("RemotePackage removed {packageId} {version}", package.PackageID,
                           package.Version);
                       this._eventPublisher.Publish(new RemotePackageRemovedEvent(package.PackageID,
                           package.Version.ToString()));
                   }
               }
               
           }
           catch(Exception ex)
           {
                // A failure, including in the remote listing, is only logged; the finally still
                // re-arms.
                this._logger.Error(ex, "Failed to SynchronizeWithRemote");
           }finally
           {
               // The next run is due that many minutes after this one ends, so 5 gives 300000 ms;
               // 0 starts the next run at once, and -1 from StopSynchronizePackages leaves the
               // timer idle.
               lock (_remoteSyncTimer)
                   if (this._remoteUpdateIntervalMin >= 0) _remoteSyncTimer.Change(60000 * this._remoteUpdateIntervalMin, Timeout.Infinite);
           }
       }

       private void DoInstall(string instanceName, string packageName, string version, string targetDir)
       {
           // All checks run before the disk is touched.
           if (string.IsNullOrEmpty(version))
               throw new ArgumentException("version");

           if (!this._localStore.Exists(packageName, version))
               throw new Exception($"Package {packageName} with version {version} does not exist");
           
            
           if (this._localStore.Exists(instanceName))
               throw new Exception($"Instance {instanceName} already exists");

           var baseDir = new DirectoryInfo(targetDir);
           // The instance folder must lie inside the target folder: with target C:\pkgs the base
           // is C:\pkgs\, so ..\x resolving to C:\x and an empty name resolving to C:\pkgs both
           // fail the case-insensitive prefix test.
           var basePath = baseDir.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
           var instancePath = Path.GetFullPath(Path.Combine(baseDir.FullName, instanceName));
           if (!instancePath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
               throw new ArgumentException($"Instance name {instanceName} is not a valid directory name", "instanceName");

           if (!baseDir.Exists)
           {
                baseDir.Create();
           }

            var dir = baseDir.CreateSubdirectory(instanceName);
            if (!dir.Exists)
            {
                dir.Create();
            }else
            {
                // Clears top-level files left in an existing folder, as ExtractToDirectory throws
                // on a file that already exists; subfolders stay.
                dir.GetFiles().ForEach(x => x.Delete());
            }


            // The zip comes from the remote service again, not the local store, so installing
            // needs the remote to still offer the version.
            using(var mem = new MemoryStream(this._remoteService.DownloadPackage(packageName, version)))
            {   
                ZipFileExtensions.ExtractToDirectory(new ZipArchive(mem), dir.FullName);
            }

            // Recorded only once extraction has succeeded, with the full path of the instance
            // folder.
            this._localStore.SetInstalled(packageName, version, instanceName, dir.FullName);
       }

       private void FilterOtherMajors(RemotePackage package)
       {
            // The list is replaced only when some version has another major, keeping the matching
            // ones in the string form of SemVersion.
            var versions = package.Versions.Select(x => SemVersion.Parse(x, false)).ToArray();
            if(versions.Any(x => x.Major != this._packageReferenceMajor))
            {
                package.Versions = versions.Where(x => x.Major == this._packageReferenceMajor).Select(x => x.ToString()).ToArray();
            }
       }

    }
}
