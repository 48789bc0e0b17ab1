using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace CalbeTor.Tests.Service
{
    public class HubTests
    {
        [Fact]
        public void Service_synchronises_and_installs_from_the_http_hub()
        {
            var port = TestUtil.FreePort();
            var url = $"http://127.0.0.1:{port}/packages";
            // The service is started only after the hub is up, so its first synchronisation
            // reaches the hub.
            using (var run = new ServiceRun($"\"RemotePackageStoreUrl\": \"{url}\"", start: false))
            using (var hub = Process.Start(new ProcessStartInfo("python3",
                $"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "stubs", "package_hub.py")} {run.Store} {port} packages")
                { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                try
                {
                    // The stub's first output line is taken as its ready signal.
                    hub.StandardOutput.ReadLine();
                    run.Start();
                    Assert.Equal("1.0.0", run.Service.GetAllowedAvailablePackages().Single().Version.ToString());
                    // 0 is the success code.
                    Assert.Equal(0, run.Service.InstallPackage("dev1", "ExampleDevice", "1.0.0"));
                    Assert.True(TestUtil.WaitFor(() => run.Instance("dev1").DeviceConnected));

                    // A zip added to the hub comes with the next synchronisation; one removed goes,
                    // unless it is installed.
                    File.Copy(ExamplePackage.Zip(), Path.Combine(run.Store, "ExampleDevice_1.1.0.zip"));
                    run.Service.PackageManager.StartSynchronizePackages(false, 15);
                    Assert.True(TestUtil.WaitFor(() => run.Service.GetAllowedAvailablePackages().Count() == 2));
                    File.Delete(Path.Combine(run.Store, "ExampleDevice_1.1.0.zip"));
                    // 1.0.0 is removed from the hub but stays listed because dev1 has it
                    // installed.
                    File.Delete(Path.Combine(run.Store, "ExampleDevice_1.0.0.zip"));
                    // A synchronisation still running re-arms the timer at its end, so it is asked
                    // for until one has run.
                    Assert.True(TestUtil.WaitFor(() =>
                    {
                        run.Service.PackageManager.StartSynchronizePackages(false, 15);
                        return run.Service.GetAllowedAvailablePackages().Count() == 1;
                    }));
                    Assert.Equal("1.0.0", run.Service.GetAllowedAvailablePackages().Single().Version.ToString());

                    // The hub refuses the download now: the install fails, the service runs on.
                    Assert.Equal(21, run.Service.InstallPackage("dev2", "ExampleDevice", "1.0.0"));
                    Assert.Contains("DownloadPackage returned non-success response code: \"NotFound\"", File.ReadAllText(run.Log));
                    Assert.Equal(0, run.Service.RestartInstance("dev1"));
                    Assert.True(TestUtil.WaitFor(() => run.Instance("dev1").DeviceConnected));
                }
                finally
                {
                    // Kill runs even when an assertion fails, so the stub never outlives the test.
                    hub.Kill();
                }
            }
        }
    }
}
