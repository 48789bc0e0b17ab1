using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using CalbeTor.Communication;
using CalbeTor.Package;
using CalbeTor.Package.Observables;
using CalbeTor.Package.Protocols;
using CalbeTor.Package.Runtime;
using Xunit;

namespace CalbeTor.Tests.Package
{
    public class SdkTests
    {
        private class Lines : ProtocolBinder<byte[], string>
        {
            protected override void OnData(byte[] data) => ProvideNext(System.Text.Encoding.ASCII.GetString(data));
        }

        private class Upper : ProtocolBinder<string, string>
        {
            protected override void OnData(string data) => ProvideNext(data.ToUpper());
        }

        private class Source : Provider<byte[]>
        {
            public void Push(byte[] data) => ProvideNext(data);
        }

        [Fact]
        public void Protocol_chain_passes_data_up_and_sends_down()
        {
            var source = new Source();
            var sent = new List<byte[]>();
            // Each Bind adds a layer on top. Send on the top reaches the send action given to
            // AsSendable at the bottom.
            var chain = source.AsSendable(sent.Add).Bind(new Lines()).Bind(new Upper());
            var got = new List<string>();
            using (chain.Subscribe(new AnonymousObserver<string>(got.Add, null, null)))
            {
                source.Push(System.Text.Encoding.ASCII.GetBytes("glu"));
                chain.Send(new byte[] { 7 });
            }
            // Once the last subscriber has gone, pushes no longer reach the list.
            source.Push(System.Text.Encoding.ASCII.GetBytes("late"));
            Assert.Equal(new[] { "GLU" }, got);
            Assert.Equal(new byte[] { 7 }, sent.Single());

            // The chain keeps its upstream while any subscriber is left.
            var first = chain.Subscribe(new AnonymousObserver<string>(x => { }, null, null));
            var second = chain.Subscribe(new AnonymousObserver<string>(got.Add, null, null));
            // Disposing one subscriber keeps the upstream attached while the second remains.
            first.Dispose();
            source.Push(System.Text.Encoding.ASCII.GetBytes("mcn"));
            second.Dispose();
            Assert.Equal(new[] { "GLU", "MCN" }, got);
        }

        private static void TraceInDomain() => Trace.WriteLine("in sandbox");

        [Fact]
        public void Disposed_trace_marshaller_no_longer_hears_the_sandbox()
        {
            // ApplicationBase points at the test folder so the new domain can load this assembly
            // for DoCallBack.
            var domain = AppDomain.CreateDomain("trace1", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
            var traces = new System.Collections.Concurrent.ConcurrentQueue<string>();
            var tracer = new TraceMarshaller(traces.Enqueue);
            tracer.StartListening(domain);
            domain.DoCallBack(TraceInDomain);
            tracer.Dispose();
            domain.DoCallBack(TraceInDomain);
            AppDomain.Unload(domain);
            // Only the trace written before Dispose is heard.
            Assert.Single(traces, x => x.Contains("in sandbox"));
        }

        [Fact]
        public void Composable_domain_reads_package_info_from_its_folder()
        {
            using (var domain = new ComposableDomain<IPackageInfo>(ExamplePackage.Unpacked(), true))
            {
                var info = domain.RemoteFunc<PackageInfo>(x => x.GetPackageInfo);
                Assert.Equal("Example device", info.DisplayName);
                Assert.Equal(PackageTypes.LabDevice, info.TypeOfPackage);
            }
        }

        [Fact]
        public void Composable_domain_without_the_part_fails()
        {
            // Any exception type is accepted.
            Assert.ThrowsAny<Exception>(() => new ComposableDomain<IPackageSettings>(ExamplePackage.Unpacked(), false));
        }

        [Fact]
        public void Sandbox_runs_the_package_on_the_pipe_with_trace_and_ends_it()
        {
            var received = new System.Collections.Concurrent.ConcurrentQueue<Tuple<string, object>>();
            // The server is started before the sandbox, so the package's first events are
            // received.
            var server = new PackageServer("CalbeTor.LabDevicePipe", (i, m) => received.Enqueue(Tuple.Create(i, m)), e => { });
            server.Start();
            var traces = new System.Collections.Concurrent.ConcurrentQueue<string>();
            var sandbox = PackageSandbox.Create("box1", ExamplePackage.Unpacked());
            // Trace is redirected before Start, so the starting line is caught.
            sandbox.RedirectTrace(traces.Enqueue);
            sandbox.Start("box1", "{}");
            Assert.True(TestUtil.WaitFor(() => received.Count >= 2));
            // Events arrive in this order, each tagged with the instance id given to Start.
            Assert.Equal(new[] { "Package.Connected", "Device.Connected" },
                received.Select(x => ((EventMessage)x.Item2).EventID));
            Assert.All(received, x => Assert.Equal("box1", x.Item1));
            Assert.Contains(traces, x => x.Contains("Example device box1 starting"));

            sandbox.End();
            // After End, Send returns false once the package has left the pipe. The domain is
            // unloaded, so reading its name throws.
            Assert.True(TestUtil.WaitFor(() => !server.Send("box1", "ping")));
            Assert.Throws<AppDomainUnloadedException>(() => sandbox.Domain.FriendlyName);
            server.Stop();
        }
    }
}
