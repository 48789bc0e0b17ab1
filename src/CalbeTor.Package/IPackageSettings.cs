namespace CalbeTor.Package
{
    /// <summary>
    /// Exported by a package that has its own settings window.
    /// </summary>
    public interface IPackageSettings
    {
        /// <summary>
        /// Shows the window for the given settings; returns the new settings, or null when
        /// cancelled.
        /// </summary>
        string ShowSettingsWindow(string settings);
    }
}
