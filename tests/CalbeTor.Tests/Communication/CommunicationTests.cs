using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using CalbeTor.Communication;
using CalbeTor.Communication.GenericService;
using CalbeTor.Communication.IPC.IO;
using CalbeTor.Communication.IPC.Objects;
using CalbeTor.Communication.LabDevice;
using CalbeTor.Communication.Serialization;
using CalbeTor.Package;
using Xunit;

namespace CalbeTor.Tests.Communication
{
    public class CommunicationTests
    {
        [Fact]
        public void Queue_retries_failed_items_in_order_and_drops_them_past_max_time()
        {
            var queue = new AsyncQueue<int>("q", null) { RetryInterval = TimeSpan.FromMilliseconds(100), MaxQueueTime = TimeSpan.FromMilliseconds(600) };
            var handled = new ConcurrentQueue<int>();
            var retried = new ConcurrentQueue<int>();
            var expired = new ConcurrentQueue<string>();
            // Items 1 and 4 succeed. Item 2 fails, and its retry succeeds on the second attempt.
            // Item 3 throws, so it is retried every 100 ms until the 600 ms limit passes and it
            // expires as "q:3".
            queue.Start(
                i => { handled.Enqueue(i); if (i == 3) throw new Exception("boom"); return i != 2; },
                i => { retried.Enqueue(i); return i == 2 && retried.Count(x => x == 2) == 2; },
                (name, i) => expired.Enqueue(name + ":" + i));
            for (var i = 1; i <= 4; i++)
                queue.Add(i);

            Assert.True(TestUtil.WaitFor(() => expired.Count == 1));
            queue.Stop();
            // Each item reaches the first handler once, in the order added. Later attempts go only
            // to the retry delegate.
            Assert.Equal(new[] { 1, 2, 3, 4 }, handled);
            Assert.Equal(2, retried.Count(x => x == 2));
            // At least 3 retries of item 3 within 600 ms at a 100 ms interval, which leaves room
            // for timing jitter.
            Assert.True(retried.Count(x => x == 3) >= 3);
            Assert.Equal("q:3", expired.Single());
        }

        [Fact]
        public void Buffer_keeps_the_newest_items()
        {
            var buffer = new CircularBuffer<int>(3);
            for (var i = 1; i <= 5; i++)
                buffer.Add(i);
            // Capacity 3 after adding 1..5 keeps 3, 4, 5. Take(0) returns all of them, and Take(2)
            // returns the newest two.
            Assert.Equal(new[] { 3, 4, 5 }, buffer.Take(0));
            Assert.Equal(new[] { 4, 5 }, buffer.Take(2));
        }

        [Fact]
        public void Package_client_and_server_exchange_typed_messages_by_instance_name()
        {
            var atServer = new ConcurrentQueue<Tuple<string, object>>();
            // The server receives the sending instance's name with each message.
            var server = new PackageServer("CalbeTor.Test.PackagePipe", (i, m) => atServer.Enqueue(Tuple.Create(i, m)), e => { });
            server.Start();
            var client = new LabDevicePackageHandler("dev1", "CalbeTor.Test.PackagePipe");
            var atClient = new ConcurrentQueue<object>();
            client.Subscribe(atClient.Enqueue);
            try
            {
                client.Connect();
                Assert.True(TestUtil.WaitFor(() => atServer.Count == 1));
                // Connecting sends a Package.Connected event before anything else.
                Assert.Equal("Package.Connected", ((EventMessage)atServer.Single().Item2).EventID);

                client.Send(new LabDeviceResult { Header = new DeviceHeader { OrderID = "o1" } });
                Assert.True(TestUtil.WaitFor(() => atServer.Count == 2));
                var last = atServer.Last();
                Assert.Equal("dev1", last.Item1);
                Assert.Equal("o1", Assert.IsType<LabDeviceResult>(last.Item2).Header.OrderID);

                Assert.True(server.Send("dev1", new LabDeviceOrder { Header = new DeviceHeader { OrderID = "o2" } }));
                // Sending without an instance name goes to every connected client. Sending to an
                // unknown instance returns false.
                Assert.True(server.Send(new StopPackageMessage { Error = "stop" }));
                Assert.False(server.Send("dev2", new LabDeviceOrder()));
                Assert.True(TestUtil.WaitFor(() => atClient.Count == 2));
                Assert.Equal("o2", Assert.IsType<LabDeviceOrder>(atClient.First()).Header.OrderID);
                Assert.Equal("stop", Assert.IsType<StopPackageMessage>(atClient.Last()).Error);
            }
            finally
            {
                client.Disconnect();
                server.Stop();
            }
            // After Stop, sending returns false because no client is connected.
            Assert.False(server.Send(new EventMessage()));
        }

        public class EchoService : GenericService<EchoService>
        {
            public EchoService() : base("CalbeTor.Test.EchoPipe", null, new NewtonSerializer(), null) { }

            [PipeRoute]
            public int Length(string text) => text.Length;

            [PipeRoute("Instances")]
            public string[] ListInstances() => new[] { "a", "b" };
        }

        public class EchoClient : GenericServiceClient<string>
        {
            public readonly ConcurrentQueue<string> Broadcasts = new ConcurrentQueue<string>();
            public volatile bool Lost;

            public EchoClient() : base("CalbeTor.Test.EchoPipe") { }

            protected override void OnBroadcastMessage(string signature, GenericMessage data) =>
                Broadcasts.Enqueue(signature + "=" + Serializer.Deserialize(data.SerializedData, Type.GetType(data.MessageType)));

            protected override void OnDisconnected(PipeConnection<GenericMessage, GenericMessage> connection) => Lost = true;
        }

        [Fact]
        public void Generic_service_answers_routes_and_broadcasts()
        {
            var service = new EchoService();
            var client = new EchoClient();
            // Before the service starts there is no connection, so sending returns false.
            Assert.False(client.SendData("Length", "x", _ => { }));
            service.Start();
            try
            {
                Assert.True(client.Connect(5000));
                int? length = null;
                string[] names = null;
                Assert.True(client.SendData("Length", "four", x => length = client.Serializer.Deserialize<int>(x)));
                Assert.True(client.Get<string[]>(x => names = x, "Instances"));
                Assert.True(TestUtil.WaitFor(() => length != null && names != null));
                Assert.Equal(4, length);
                Assert.Equal(new[] { "a", "b" }, names);

                // The broadcast is resent on each poll until one arrives, so the test does not
                // depend on when the client starts listening.
                Assert.True(TestUtil.WaitFor(() => { service.SendAsGenericMessage("Broadcast.Event", 42L); return client.Broadcasts.Any(); }));
                Assert.Equal("Broadcast.Event=42", client.Broadcasts.First());
            }
            finally
            {
                service.Stop();
            }
            // The client's OnDisconnected runs once the service stops.
            Assert.True(TestUtil.WaitFor(() => client.Lost));
        }

        [Fact]
        public void Json_property_is_set_at_a_path()
        {
            // A dotted path creates nested objects, and null input starts from an empty object.
            // Null is returned when a value on the path is not an object (x is 3) or when the
            // input is not JSON.
            Assert.Equal("{\"a\":1,\"ConnectionString\":\"TCP://h:1\"}", NewtonSerializer.SetJsonProperty("{\"a\":1}", "ConnectionString", "TCP://h:1"));
            Assert.Equal("{\"x\":{\"y\":true}}", NewtonSerializer.SetJsonProperty(null, "x.y", true));
            Assert.Null(NewtonSerializer.SetJsonProperty("{\"x\":3}", "x.y", 1));
            Assert.Null(NewtonSerializer.SetJsonProperty("not json", "x", 1));
        }
    }
}
