namespace CalbeTor.Package
{
    /// <summary>
    /// The part a package exports (MEF) for the service to run in its sandbox.
    /// </summary>
    public interface IRunnablePackage
    {
        void Start(string instanceName, string settings);
        void Stop();
    }
}
