using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using CalbeTor.Communication;
using CalbeTor.Communication.LabDevice;
using CalbeTor.Domain;
using CalbeTor.Domain.Events;
using CalbeTor.Domain.Internal;
using CalbeTor.Package;
using Xunit;

namespace CalbeTor.Tests.Service
{
    public class ServiceTests
    {
        private static LabDeviceOrder Order(string id, string target) =>
            new LabDeviceOrder { Header = new DeviceHeader { OrderID = id, SourceInstance = "prov1", TargetInstance = target } };

        private static LabDevicePackageHandler Provider(ConcurrentQueue<object> received)
        {
            var provider = new LabDevicePackageHandler("prov1", LabDevicePackageHandler.LabProviderPipe);
            provider.Subscribe(received.Enqueue);
            provider.Connect();
            return provider;
        }

        [Fact]
        public void Installed_device_answers_provider_orders_through_the_service()
        {
            // The trace list names DEV1 while the instance is dev1. The log check below expects
            // trace lines for dev1.
            using (var run = new ServiceRun("\"TraceInstances\": [\"DEV1\"]"))
            {
                Assert.Equal(0, run.Service.InstallPackage("dev1", "ExampleDevice", "1.0.0"));
                Assert.True(Directory.Exists(Path.Combine(run.Work, "Packages", "dev1")));
                // Orders sent before the device connects would not reach it, so the test waits
                // first.
                Assert.True(TestUtil.WaitFor(() => run.Instance("dev1").DeviceConnected));
                Assert.Equal(PackageState.Running, run.Instance("dev1").State);

                var received = new ConcurrentQueue<object>();
                var provider = Provider(received);
                provider.Send(Order("o1", "dev1"));
                Assert.True(TestUtil.WaitFor(() => received.OfType<LabDeviceResult>().Any()));
                Assert.Equal("o1", received.OfType<LabDeviceResult>().Single().Header.OrderID);

                Assert.Equal(0, run.Service.Debug(new DebugOptions { GenerateOrder = true, InstanceName = "dev1", OrderID = "o2" }));
                Assert.True(TestUtil.WaitFor(() => run.Service.LastResults().Any(x => x.Header.OrderID == "o2")));
                // LastOrders holds both the provider's order and the one Debug generated, in
                // arrival order.
                Assert.Equal(new[] { "o1", "o2" }, run.Service.LastOrders().Select(x => x.Header.OrderID));
                // The provider also receives the result of the generated order.
                Assert.Equal(2, received.OfType<LabDeviceResult>().Count());
                Assert.Contains("[dev1][Trace] - Example device dev1 starting", File.ReadAllText(run.Log));
                provider.Disconnect();
            }
        }

        [Fact]
        public void Order_to_unknown_instance_is_retried_then_answered_as_failed()
        {
            using (var run = new ServiceRun())
            {
                // The private field is found by name, so renaming it breaks this test only at run
                // time.
                var queue = (AsyncQueue<PackageQueueItem>)typeof(CalbeTorService)
                    .GetField("_labProviderDataQueue", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(run.Service);
                // A 200 ms retry and 1 s queue limit make the order give up well inside the 10 s
                // WaitFor.
                queue.RetryInterval = TimeSpan.FromMilliseconds(200);
                queue.MaxQueueTime = TimeSpan.FromSeconds(1);
                var received = new ConcurrentQueue<object>();
                var provider = Provider(received);
                provider.Send(Order("o9", "nobody"));

                Assert.True(TestUtil.WaitFor(() => received.OfType<LabDeviceResult>().Any()));
                var failed = received.OfType<LabDeviceResult>().Single();
                Assert.Equal(ResultState.Failed, failed.State);
                Assert.Equal("o9", failed.Header.OrderID);
                Assert.Equal(2, failed.Error.ErrorCode);
                Assert.Contains("Retry LabOrder with OrderID: o9", File.ReadAllText(run.Log));
                provider.Disconnect();
            }
        }

        [Fact]
        public void Package_messages_store_settings_report_errors_and_stop_the_instance()
        {
            using (var run = new ServiceRun())
            {
                run.Service.InstallPackage("dev1", "ExampleDevice", "1.0.0");
                Assert.True(TestUtil.WaitFor(() => run.Instance("dev1").DeviceConnected));
                var events = new ConcurrentQueue<IServiceEvent>();
                run.Service.ServiceEvents.Subscribe(events.Enqueue);

                // The package's own pipe, as its code would use it.
                var device = new LabDevicePackageHandler("dev1");
                device.Connect();
                device.Send(new EventMessage { EventID = "Settings.Save", EventArgs = "{\"ConnectionString\":\"TEST://a\"}" });
                device.Send(new EventMessage { EventID = "Device.Disconnected" });
                device.Send(new PackageExceptionMessage { ExceptionType = "IOException", Message = "port gone" });
                // All four messages go over one pipe in order. The checks below assume the
                // settings save and the disconnect are handled by the time the error event
                // arrives.
                Assert.True(TestUtil.WaitFor(() => events.OfType<PackageErrorEvent>().Any()));
                Assert.Equal("{\"ConnectionString\":\"TEST://a\"}", run.Service.GetInstanceSettings("dev1"));
                Assert.False(run.Instance("dev1").DeviceConnected);
                Assert.Equal("port gone", events.OfType<PackageErrorEvent>().Single().ErrorMessage);

                device.Send(new StopPackageMessage { Error = "analyser fault" });
                Assert.True(TestUtil.WaitFor(() => run.Instance("dev1").State == PackageState.Failed));
                Assert.Equal("analyser fault", run.Instance("dev1").LastFailedStateMessage);
                device.Disconnect();
            }
        }

        [Fact]
        public void Failed_upgrade_keeps_the_old_version_where_it_was()
        {
            using (var run = new ServiceRun(versions: new[] { "1.0.0", "1.1.0" }))
            {
                Assert.True(TestUtil.WaitFor(() => run.Service.GetAllowedAvailablePackages().Count() == 2));
                run.Service.InstallPackage("dev1", "ExampleDevice", "1.0.0");
                // The 1.1.0 zip is removed after it was listed, so the update is offered but
                // cannot be fetched.
                File.Delete(Path.Combine(run.Store, "ExampleDevice_1.1.0.zip"));

                Assert.Equal(1, run.Service.UpdatePackage("dev1", "1.1.0"));
                var installed = run.Service.PackageManager.GetInstalledPackages().Single();
                Assert.Equal("1.0.0", installed.Version.ToString());
                Assert.Equal(Path.Combine(run.Work, "Packages", "dev1"), installed.InstallDir);
                Assert.True(File.Exists(Path.Combine(installed.InstallDir, "CalbeTor.Example.Device.dll")));
                // A single folder means the failed version left nothing behind.
                Assert.Single(Directory.GetDirectories(Path.Combine(run.Work, "Packages")));
                Assert.Equal(0, run.Service.RestartInstance("dev1"));
                Assert.Equal(PackageState.Running, run.Instance("dev1").State);
            }
        }

        [Fact]
        public void Json_file_store_keeps_instances_and_settings_across_restarts()
        {
            var cwd = Environment.CurrentDirectory;
            // The relative store file name resolves against the current directory, so each test
            // run gets a fresh one. The directory is process-wide and is restored in finally.
            Environment.CurrentDirectory = TestUtil.NewTempDir();
            try
            {
                string store;
                // This run only provides a store folder holding the package. Dispose leaves the
                // folder in place, so later runs reuse it.
                using (var run = new ServiceRun())
                {
                    store = run.Store;
                }
                var settings = $"\"RemotePackageStoreUrl\": \"{store}\", \"PackageStoreFilename\": \"packages.json\"";
                using (var run = new ServiceRun(settings))
                {
                    Assert.Equal(0, run.Service.InstallPackage("dev1", "ExampleDevice", "1.0.0"));
                    run.Service.SetInstanceSettings("dev1", "{\"a\":1}");
                }
                Assert.True(File.Exists("packages.json"));
                using (var run = new ServiceRun(settings))
                {
                    Assert.True(TestUtil.WaitFor(() => run.Instance("dev1")?.State == PackageState.Running));
                    Assert.Equal("{\"a\":1}", run.Service.GetInstanceSettings("dev1"));
                }
                // A store file that cannot be read stops the start and is left as it was.
                foreach (var file in new[] { "packages.json", "packageSettings.json" })
                {
                    var good = File.ReadAllText(file);
                    // Dropping the last two characters leaves the JSON unreadable.
                    File.WriteAllText(file, good.Substring(0, good.Length - 2));
                    // The constructor throws from Start and disposes itself. Dispose here runs
                    // only if construction succeeds.
                    Assert.ThrowsAny<Exception>(() => new ServiceRun(settings).Dispose());
                    Assert.Equal(good.Substring(0, good.Length - 2), File.ReadAllText(file));
                    // The good content is restored so the next file and the next run start from a
                    // readable store.
                    File.WriteAllText(file, good);
                }
                using (var run = new ServiceRun(settings))
                {
                    Assert.True(TestUtil.WaitFor(() => run.Instance("dev1")?.State == PackageState.Running));
                    Assert.Equal(0, run.Service.UninstallPackage("dev1"));
                    // A second uninstall of the same instance must return a code other than
                    // success.
                    Assert.Equal(32, run.Service.UninstallPackage("dev1"));
                }
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }
        }

        [Fact]
        public void Negative_sync_interval_disables_synchronisation()
        {
            // Without start: false, the wait in ServiceRun.Start would spend its 10 s on packages
            // that never appear.
            using (var run = new ServiceRun(start: false, settings: "\"RemoteUpdateIntervalMinutes\": -1, \"RemotePackageStoreUrl\": \"/nonexistent\""))
            {
                run.Service.Start();
                // Absence of a sync can only be shown by waiting, so a fixed pause is used.
                System.Threading.Thread.Sleep(500);
                Assert.Empty(run.Service.GetAllowedAvailablePackages());
                Assert.DoesNotContain("Synchronizing packages", File.ReadAllText(run.Log));
            }
        }
    }
}
