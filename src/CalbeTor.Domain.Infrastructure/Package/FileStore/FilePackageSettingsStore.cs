/*
 * Keeps per-instance settings JSON strings in a dictionary keyed by instance name. The dictionary
 * is filled from a JSON file at construction and written back to it in full after every store.
 * SetSettingProperty reads the current string, has NewtonSerializer set one property in it and
 * stores the result, returning an ApiErrors code as an int.
 */
using CalbeTor.Communication.Serialization;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace CalbeTor.Domain.Infrastructure.Package.FileStore
{
    public class FilePackageSettingsStore : IPackageSettingsStore
    {

        /// <summary>
        /// In-memory copy of the file; after each StoreSettings the file holds exactly this
        /// content.
        /// </summary>
        private readonly Dictionary<string, string> _settings;
        private readonly string _storageFile;
        private readonly ILogger _logger;
        public FilePackageSettingsStore(string  filename, ILogFactory logFactory)
        {
            _storageFile = filename;
            _settings = new Dictionary<string, string>();
            _logger = logFactory.Create<FilePackageSettingsStore>();
            // Load throws on a bad file, so construction fails instead of starting empty.
            Load();
        }

        public string GetSettings(string instanceName)
        {

            // Returns null for an unknown instance name, and that null is what SetSettingProperty
            // passes on.
            if (!_settings.TryGetValue(instanceName, out string settings))
            {
                return null;
            }
            return settings;
        }
        public void StoreSettings(string instanceName, string settings)
        {
            // Replaces any existing entry for the name; keys compare case-sensitively with the
            // default comparer.
            _settings[instanceName] = settings;
            Commit();
        }

        public int SetSettingProperty(string instanceName, string propertyPath, object value)
        {
            var json = NewtonSerializer.SetJsonProperty(
                GetSettings(instanceName),
                propertyPath,
                value
                );

            // Null from SetJsonProperty counts as failure, and nothing is stored.
            if (json == null)
            {
                return (int)ApiErrors.SaveSettingFailed;
            }
            StoreSettings(instanceName, json);
            return (int)ApiErrors.Success;
        }

        private void Commit()
        {
            // The file is a JSON object mapping instance names to settings strings, overwritten
            // whole on each commit.
            var fileContent = JsonConvert.SerializeObject(_settings);
            System.IO.File.WriteAllText(_storageFile, fileContent);
        }
        private void Load()
        {
            try
            {
                // A missing file or an empty file leaves the dictionary empty; the file is created
                // at the first store.
                if (System.IO.File.Exists(_storageFile))
                {
                    var fileContent = System.IO.File.ReadAllText(_storageFile);
                    _settings.Clear();
                    if (!String.IsNullOrEmpty(fileContent))
                    {

                        foreach (var pkgInstallStorage in JsonConvert.DeserializeObject<Dictionary<string, string>>(fileContent))
                        {
                            _settings.Add(pkgInstallStorage.Key, pkgInstallStorage.Value);
                        }
                    }
                }

            }
            catch (Exception e)
            {
                _logger.Error(e, "Failed loading settings");
                // Going on empty would overwrite the file at the next store.
                throw;
            }
        }
    }
}
