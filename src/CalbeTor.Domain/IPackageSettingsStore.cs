/*
 * Keeps each instance's settings as a JSON string and sets single properties by path, returning an
 * int.
 */
namespace CalbeTor.Domain
{
    public interface IPackageSettingsStore
    {
        string GetSettings(string instanceName);
        void StoreSettings(string instanceName, string jsonObject);
        int SetSettingProperty(string instanceName, string propertyPath, object value);
    }
}
