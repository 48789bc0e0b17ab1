using System;
using System.IO;
using System.Linq;
using CalbeTor.Client.Svc;
using CalbeTor.Domain;
using StructureMap;

namespace CalbeTor.Tests.Service
{
    /// <summary>
    /// A service as the program builds it: appSettings.json beside the host points the store at a
    /// folder holding the example package, and ContainerRegistry builds the rest.
    /// </summary>
    internal sealed class ServiceRun : IDisposable
    {
        public readonly string Work = TestUtil.NewTempDir();
        public string Store => Path.Combine(Work, "store");
        public string Log => Path.Combine(Work, "service.log");
        public readonly CalbeTorService Service;

        public ServiceRun(string settings = null, bool start = true, params string[] versions)
        {
            Directory.CreateDirectory(Store);
            // With no versions given, one copy named 1.0.0 is made. Every copy is the same example
            // zip; only the file name carries the version.
            foreach (var version in versions.DefaultIfEmpty("1.0.0"))
                File.Copy(ExamplePackage.Zip(), Path.Combine(Store, $"ExampleDevice_{version}.zip"));
            // Caller settings are spliced in as raw JSON members after the store URL. They need no
            // leading or trailing comma.
            WriteSettings(Work, $"\"RemotePackageStoreUrl\": \"{Store}\"" + (settings == null ? "" : ", " + settings));
            Service = new Container(x => x.AddRegistry<ContainerRegistry>()).GetInstance<CalbeTorService>();
            // A constructor that throws gives a using block nothing to dispose. So a failed Start
            // stops the service and removes the settings file here before rethrowing.
            try
            {
                if (start)
                    Start();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public static void WriteSettings(string work, string settings, string dir = null)
        {
            // The settings file goes into the shared host folder by default, so two runs cannot
            // overlap. Dispose deletes it.
            File.WriteAllText(Path.Combine(dir ?? AppDomain.CurrentDomain.BaseDirectory, "appSettings.json"),
                $"{{ \"PackageInstallLocation\": \"{work}/Packages\", \"PackageStoreFilename\": \"{work}/packages.db\", " +
                $"\"Log\": {{ \"Level\": \"info\", \"LogFile\": \"{work}/service.log\" }}, {settings} }}");
        }

        public void Start()
        {
            Service.Start();
            // The WaitFor result is ignored. After 10 s without a listed package, Start returns
            // anyway.
            TestUtil.WaitFor(() => Service.GetAllowedAvailablePackages().Any());
        }

        /// <summary>
        /// Null when no instance has this name.
        /// </summary>
        public RunningInstanceSnapshot Instance(string name) =>
            Service.GetInstalledPackages().FirstOrDefault(x => x.InstanceName == name);

        public void Dispose()
        {
            Service.Stop();
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appSettings.json"));
        }
    }
}
