/*
 * Stores each instance's settings JSON as one record in the PkgSettings collection of a LiteDB
 * file, opening a shared connection for each call. StoreSettings updates the record found by
 * instance name or inserts a new one. SetSettingProperty reads the current JSON, has
 * NewtonSerializer set one property in it and stores the result, returning an ApiErrors code as an
 * int.
 */
using CalbeTor.Communication.Serialization;
using LiteDB;
using System;

namespace CalbeTor.Domain.Infrastructure.Package.LiteDBStore
{
    public class LiteDBSettingsStore : IPackageSettingsStore
    {
        private const string tableName = "PkgSettings";
        private string _dbFile;

        public LiteDBSettingsStore(string dbFile)
        {
            // Shared, so the service's threads can open the file at the same time.
            _dbFile = $"Filename={dbFile};Connection=shared";
        }

        public string GetSettings(string instanceName)
        {
            using (var db = new LiteDatabase(_dbFile))
            {
                var col = db.GetCollection<SettingEntity>(tableName);
                var res = col.FindOne(x => x.InstanceName == instanceName);
                // Null when no record exists for the instance.
                return res?.JsonSettings;
            }
        }

        public int SetSettingProperty(string instanceName, string propertyPath, object value)
        {
            // The read and the later store each open their own connection.
            var json = NewtonSerializer.SetJsonProperty(
                GetSettings(instanceName),
                propertyPath,
                value
                );

            // Null from SetJsonProperty counts as failure, and nothing is written.
            if (json == null)
            {
                return (int)ApiErrors.SaveSettingFailed;
            }
            StoreSettings(instanceName, json);
            return (int)ApiErrors.Success;
        }

        public void StoreSettings(string instanceName, string jsonObject)
        {
            using (var db = new LiteDatabase(_dbFile))
            {
                var col = db.GetCollection<SettingEntity>(tableName);
                // When a record is found, Update keeps its Id and replaces only the JSON.
                var existing = col.FindOne(x => x.InstanceName == instanceName);
                if (existing != null)
                {
                    existing.JsonSettings = jsonObject;
                    col.Update(existing);
                }
                else
                {
                    col.Insert(new SettingEntity()
                    {
                        InstanceName = instanceName,
                        JsonSettings = jsonObject
                    });
                    // Created on the first insert; later calls do nothing.
                    col.EnsureIndex(x => x.InstanceName);
                }
            }
        }
    }

    /// <summary>
    /// One record per instance name, with Id as the LiteDB document key.
    /// </summary>
    public class SettingEntity
    {
        public Int32 Id { get; set; }
        public string InstanceName { get; set; }
        public string JsonSettings { get; set; }
    }
}
