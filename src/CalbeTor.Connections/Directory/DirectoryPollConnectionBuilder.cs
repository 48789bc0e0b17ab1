/*
 * Converts between DIR connection strings and the settings of a DirectoryPollConnection. Parsing
 * fills the properties from a DIR URI's local path and query options. Build writes the properties
 * back as a URI, emitting only the options that differ from the defaults. CreateConnection passes
 * the current properties to a new DirectoryPollConnection, whose constructor validates them.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using CalbeTor.Connections.Internal;

namespace CalbeTor.Connections.Directory
{
    public class DirectoryPollConnectionBuilder : DeviceConnectionBuilder
    {
        /// <summary>
        /// Holds the defaults: "Handled", "Failed", "*.*", a 10-second poll and a count of 0. It
        /// seeds new builders and decides which options Build leaves out. It uses the private
        /// constructor because the public one reads Default, which is still null while this
        /// initialiser runs.
        /// </summary>
        static private DirectoryPollConnectionBuilder Default = new DirectoryPollConnectionBuilder("Handled", "Failed", "*.*", 10, 0);

        internal const string InterfaceName = "DIR";

        public string BaseDir { get; set; }
        public string HandledDirName { get; set; }
        public string FailedDirName { get; set; }
        public int PollIntervalSec { get; set; }
        public string SearchPattern { get; set; }
        public int MaxFileCount { get; set; }

        public override string Interface => InterfaceName;

        public DirectoryPollConnectionBuilder() : base()
        {
            HandledDirName = Default.HandledDirName;
            FailedDirName = Default.FailedDirName;
            PollIntervalSec = Default.PollIntervalSec;
            SearchPattern = Default.SearchPattern;
            MaxFileCount = Default.MaxFileCount;
        }

        /// <summary>
        /// Defaults are applied first, then any options found in the string override them. A null
        /// or empty string keeps the defaults and leaves BaseDir null.
        /// </summary>
        public DirectoryPollConnectionBuilder(string connectionString) : this()
        {
            ParseConnection(connectionString);
        }

        private DirectoryPollConnectionBuilder(string handledDirName, string failedDirName, string searchPattern, int pollIntervalSec, int maxFileCount)
        {
            this.HandledDirName = handledDirName;
            this.FailedDirName = failedDirName;
            this.PollIntervalSec = pollIntervalSec;
            this.SearchPattern = searchPattern;
            this.MaxFileCount = maxFileCount;
        }

        public override string Build()
        {
            DirectoryInfo di = new DirectoryInfo(BaseDir);
            DriveInfo driveInfo = new DriveInfo(di.Root.FullName);
            StringBuilder url = new StringBuilder("DIR://" + di.FullName);
            var webParams = new List<string>();
            if (HandledDirName != Default.HandledDirName)
            {
                webParams.Add($"handled={HandledDirName}");
            }
            if (FailedDirName != Default.FailedDirName)
            {
                webParams.Add($"failed={FailedDirName}");
            }
            if (PollIntervalSec != Default.PollIntervalSec)
            {
                webParams.Add($"poll={PollIntervalSec}");
            }
            if (SearchPattern != Default.SearchPattern)
            {
                webParams.Add($"pattern={SearchPattern}");
            }
            if (MaxFileCount != Default.MaxFileCount)
            {
                webParams.Add($"count={MaxFileCount}");
            }
            if (webParams.Count > 0)
            {
                url.Append("?" + string.Join("&", webParams));
            }
            return url.ToString();
        }

        public override DeviceConnection CreateConnection()
        {
            return new DirectoryPollConnection(BaseDir, HandledDirName, FailedDirName, SearchPattern, PollIntervalSec, MaxFileCount);
        }

        protected override void ParseConnection(string connectionString)
        {
            if (string.IsNullOrEmpty(connectionString))
            {
                return;
            }
            var matches = UrlParser.Parse(connectionString);
            // A null result from UrlParser means the string could not be parsed as a URL at all.
            if (matches == null)
            {
                throw new ConnectionUriException("Invalid ConnectionUri", connectionString);
            }
            // The scheme is upper-cased before comparing, so "dir" and "DIR" are both accepted.
            if (matches.Scheme.ToUpper() != InterfaceName)
            {
                throw new ConnectionUriException("Scheme is not for DIR", connectionString);
            }

            Uri uri = new Uri(connectionString);
            // LocalPath turns the URI's path back into a file-system path for the base directory.
            BaseDir = uri.LocalPath;
            var queryOptions = uri.DecodeQueryParams();
            if (queryOptions.Count > 0)
            {
                if (queryOptions.ContainsKey("handled"))
                {
                    HandledDirName = queryOptions["handled"];
                }
                if (queryOptions.ContainsKey("failed"))
                {
                    FailedDirName = queryOptions["failed"];
                }
                // Options that are not integers are ignored, and the value already set is kept.
                if (queryOptions.ContainsKey("poll") && int.TryParse(queryOptions["poll"], out int pollIntervalSec))
                {
                    PollIntervalSec = pollIntervalSec;
                }
                if (queryOptions.ContainsKey("pattern"))
                {
                    SearchPattern = queryOptions["pattern"];
                }
                if (queryOptions.ContainsKey("count") && int.TryParse(queryOptions["count"], out int maxFileCount))
                {
                    MaxFileCount = maxFileCount;
                }
            }

        }
    }
}
