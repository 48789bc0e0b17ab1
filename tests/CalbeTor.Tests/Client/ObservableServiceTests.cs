using System;
using System.Collections.Concurrent;
using System.Linq;
using CalbeTor.Client.App.Infrastructure;
using CalbeTor.Domain;
using CalbeTor.Domain.Events;
using CalbeTor.Domain.Infrastructure.Management;
using CalbeTor.Tests.Service;
using Xunit;

namespace CalbeTor.Tests.Client
{
    public class ObservableServiceTests
    {
        [Fact]
        public void Client_service_follows_the_running_service()
        {
            var connection = new ConcurrentQueue<bool>();
            using (var run = new ServiceRun())
            {
                run.Service.InstallPackage("dev1", "ExampleDevice", "1.0.0");
                var service = new ObservableCalbeTorService(new PipeMgrClient("Calbetor.AdminServer"));
                service.ServiceConnectionChanged.Subscribe(connection.Enqueue);
                var events = new ConcurrentQueue<IServiceEvent>();
                service.ServiceEvents.Subscribe(events.Enqueue);
                var listedWhenUninstalled = new ConcurrentQueue<bool>();
                // Records whether the uninstalled instance is still listed when its event arrives.
                // The assertion below expects a single true, so subscribers see the event before
                // the list drops the instance.
                service.ServiceEvents.Subscribe(x =>
                {
                    if (x is PackageUninstalledEvent uninstalled)
                        listedWhenUninstalled.Enqueue(service.InstalledPackages.Items.Any(y => y.InstanceName == uninstalled.InstanceName));
                });

                // Connection state and package lists update asynchronously, so each check polls
                // until it holds.
                Assert.True(TestUtil.WaitFor(() => connection.Contains(true) && service.InstalledPackages.Count == 1 && service.AvailablePackages.Count == 1));
                Assert.Equal("ExampleDevice", service.AvailablePackages.Items.Single().PackageID);
                Assert.Equal("dev1", service.InstalledPackages.Items.Single().InstanceName);

                Assert.Equal(0, service.InstallPackage("dev2", "ExampleDevice", "1.0.0").Result);
                Assert.True(TestUtil.WaitFor(() => service.InstalledPackages.Items.Any(x => x.InstanceName == "dev2")));
                Assert.Equal(0, service.StopInstance("dev2").Result);
                Assert.True(TestUtil.WaitFor(() => service.InstalledPackages.Items.Single(x => x.InstanceName == "dev2").State == PackageState.Stopped));
                Assert.Equal("1.0.0", service.GetInstalledPackage("dev2").Result.Version);
                Assert.Contains(events, x => x is PackageInstalledEvent);

                run.Service.Debug(new CalbeTor.Domain.Internal.DebugOptions { GenerateOrder = true, InstanceName = "dev1", OrderID = "o3" });
                Assert.True(TestUtil.WaitFor(() => service.LastResults.Count == 1 && service.LastOrders.Count == 1));

                Assert.Equal(0, service.UninstallInstance("dev2").Result);
                Assert.True(TestUtil.WaitFor(() => service.InstalledPackages.Count == 1));
                Assert.Equal(new[] { true }, listedWhenUninstalled);

                run.Service.Stop();
                Assert.True(TestUtil.WaitFor(() => connection.Last() == false));
                // After the service stops, the call fails, and .Result wraps the failure in an
                // AggregateException.
                Assert.Throws<AggregateException>(() => service.RestartInstance("dev1").Result);
            }
            // Any false reported before the first connection is skipped. After that there must be
            // exactly one connect and one disconnect, even once the run is disposed.
            Assert.Equal(new[] { true, false }, connection.SkipWhile(x => !x));
        }
    }
}
