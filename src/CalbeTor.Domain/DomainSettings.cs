using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace CalbeTor.Domain
{
    public class DomainSettings
    {
        /// <summary>
        /// Directory where packages are installed. Either absolute path or relative to the base dir of the process
        /// </summary>
        public string PackageInstallLocation { get; set; }
        /// <summary>
        /// The package store URL. Can be a file repository or a http repository
        /// </summary>
        public string RemotePackageStoreUrl { get; set; }
        /// <summary>
        /// Interval time (in minutes) interval to check remote repository, &lt; 0 disables synching
        /// </summary>
        public int RemoteUpdateIntervalMinutes { get; set; }
        /// <summary>
        /// Allow updating to prereleases
        /// </summary>
        public bool AllowPreReleasePackages { get; set; }
        /// <summary>
        /// When using file system repository, the package archive filename
        /// </summary>
        public string PackageStoreFilename { get; set; }
        /// <summary>
        /// List of instances that we should trace IN Addition to Info and above level messages
        /// </summary>
        public string[] TraceInstances { get; set; }
        /// <summary>
        /// List of instanceNames that should NOT be started
        /// </summary>
        public string[] DisabledPackages { get; set; }
        /// <summary>
        /// Log settings (including log file path)
        /// </summary>
        public LogSettings Log { get; set; }

        public DomainSettings()
        {
            // Defaults are resolved at construction, so a relative value assigned later is used as
            // given and not rebased.
            PackageInstallLocation = ResolveDirectoryPath("Packages"); // Default is in installation instance
            RemotePackageStoreUrl = "http://packages.example/calbetor/hub/packages";
            RemoteUpdateIntervalMinutes = 15;
            PackageStoreFilename = ResolveFilePath("packages.db");
            Log = new LogSettings() { Level = "Error", LogFile = ResolveFilePath("Error.log") };
        }

        /// <summary>
        /// Any other prefix, including a file path, is treated as a file repository.
        /// </summary>
        public bool RemotePackageStoreIsHttp() => RemotePackageStoreUrl.StartsWith("http");

        /// <summary>
        /// Case-insensitive match; a null or empty list means no instance gets trace logging.
        /// </summary>
        public bool IsTraceEnabled(string instance)
        {
            if (TraceInstances == null || TraceInstances.Length == 0) return false;

            return TraceInstances.FirstOrDefault(x => string.Compare(x, instance, true) == 0) != null;
        }

        /// <summary>
        /// Case-insensitive match; a null or empty list means every package may start.
        /// </summary>
        public bool IsPackageDisabled(string instanceName)
        {
            if (DisabledPackages == null || DisabledPackages.Length == 0) return false;

            return DisabledPackages.FirstOrDefault(x => string.Compare(x, instanceName, true) == 0) != null;
        }

        /// <summary>
        /// Appends without checking for duplicates, so the same name can appear more than once.
        /// </summary>
        public void DisablePackage(string instanceName)
        {
            if (DisabledPackages == null)
                DisabledPackages = new string[] { instanceName };
            else
                DisabledPackages = DisabledPackages.Concat(new string[] { instanceName }).ToArray();
        }

        public static string ResolveFilePath(string filepath) => ResolvePath(filepath, (x) => File.Exists(x));

        public static string ResolveDirectoryPath(string path) => ResolvePath(path, (x) => Directory.Exists(x));

        /// <summary>
        /// The condition delegate is never called, so a relative path is always rebased on the
        /// process base directory whether or not it exists.
        /// </summary>
        private static string ResolvePath(string path, Func<string, bool> condition)
        {
            string targetPath = path;
            if (!Path.IsPathRooted(targetPath))
            {
                targetPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
                System.Diagnostics.Trace.WriteLine("DomainDir: " + AppDomain.CurrentDomain.BaseDirectory);
            }

            return targetPath;
        }
    }
}
