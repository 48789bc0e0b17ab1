using System;
using System.Collections.Concurrent;
using System.Linq;
using CalbeTor.Domain;
using CalbeTor.Domain.Events;
using CalbeTor.Domain.Infrastructure.Management;
using CalbeTor.Domain.Internal;
using Xunit;

namespace CalbeTor.Tests.Service
{
    public class ManagementTests
    {
        /// <summary>
        /// Wraps a callback-style client call. The request must return true for having been sent,
        /// then the result is waited for.
        /// </summary>
        private static T Call<T>(Func<Action<T>, bool> request)
        {
            var done = false;
            var result = default(T);
            Assert.True(request(x => { result = x; done = true; }));
            Assert.True(TestUtil.WaitFor(() => done));
            return result;
        }

        [Fact]
        public void Client_manages_the_running_service_through_every_route()
        {
            using (var run = new ServiceRun(versions: new[] { "1.0.0", "1.1.0" }))
            {
                Assert.True(TestUtil.WaitFor(() => run.Service.GetAllowedAvailablePackages().Count() == 2));
                var client = new PipeMgrClient("Calbetor.AdminServer");
                Assert.True(client.Connect(5000));
                var events = new ConcurrentQueue<IServiceEvent>();
                client.Subscribe(events.Enqueue);
                var lost = false;
                client.Disconnected += (s, e) => lost = true;

                var available = Call<PackageInformation[]>(client.GetAvailablePackages).Single();
                Assert.Equal("ExampleDevice", available.PackageID);
                Assert.Equal("Example device", available.DisplayName);
                // One entry lists both versions of the package.
                Assert.Equal(new[] { "1.0.0", "1.1.0" }, available.Versions.OrderBy(x => x));

                Assert.Equal(0, Call<int>(r => client.InstallPackage("m1", "ExampleDevice", "1.0.0", r)));
                Assert.True(TestUtil.WaitFor(() => events.OfType<PackageInstalledEvent>().Any(x => x.InstanceName == "m1")));
                var installed = Call<InstalledPackageInformation[]>(client.GetInstalledPackages).Single();
                Assert.Equal("m1", installed.InstanceName);
                Assert.Equal(PackageState.Running, installed.State);
                Assert.Equal("1.0.0", installed.Version);

                Assert.Equal(0, Call<int>(r => client.SaveSettings("m1", "{\"a\":1}", r)));
                Assert.Equal("{\"a\":1}", Call<string>(r => client.GetSettings("m1", r)));
                // UpdateSettings merges the key into the stored JSON and returns the result.
                Assert.Equal("{\"a\":1,\"ConnectionString\":\"TEST://x\"}", Call<string>(r => client.UpdateSettings("m1", "ConnectionString", "TEST://x", r)));

                Assert.Equal(0, Call<int>(r => client.StopInstance("m1", r)));
                // 53 means already stopped, 52 already running, and 51 unknown instance.
                Assert.Equal(53, Call<int>(r => client.StopInstance("m1", r)));
                Assert.Equal(0, Call<int>(r => client.StartInstance("m1", r)));
                Assert.Equal(52, Call<int>(r => client.StartInstance("m1", r)));
                Assert.Equal(0, Call<int>(r => client.RestartInstance("m1", r)));
                Assert.Equal(51, Call<int>(r => client.RestartInstance("nobody", r)));
                // Two Stopped events are expected, one from the stop and one from the restart.
                Assert.True(TestUtil.WaitFor(() => events.OfType<PackageStateChangedEvent>().Count(x => x.CurrentState == PackageState.Stopped) == 2));

                Assert.Equal(0, Call<int>(r => client.UpdatePackage("m1", "1.1.0", r)));
                Assert.Equal("1.1.0", Call<InstalledPackageInformation[]>(client.GetInstalledPackages).Single().Version);
                Assert.True(TestUtil.WaitFor(() => events.OfType<PackageUpdatedEvent>().Any(x => x.ToVersion == "1.1.0")));

                // The debug order and its result both carry OrderID "o5".
                run.Service.Debug(new DebugOptions { GenerateOrder = true, InstanceName = "m1", OrderID = "o5" });
                Assert.True(TestUtil.WaitFor(() => events.OfType<DeviceResultEvent>().Any()));
                Assert.Equal("o5", Call<CalbeTor.Package.LabDeviceOrder[]>(client.GetLatestOrders).Single().Header.OrderID);
                Assert.Equal("o5", Call<CalbeTor.Package.LabDeviceResult[]>(client.GetLatestResults).Single().Header.OrderID);

                Assert.Equal(0, Call<int>(r => client.UninstallInstance("m1", r)));
                Assert.Empty(Call<InstalledPackageInformation[]>(client.GetInstalledPackages));

                run.Service.Stop();
                Assert.True(TestUtil.WaitFor(() => lost));
                // After the service stops, requests return false instead of being sent.
                Assert.False(client.GetInstalledPackages(_ => { }));
            }
        }
    }
}
