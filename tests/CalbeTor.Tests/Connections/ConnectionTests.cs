using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CalbeTor.Connections;
using CalbeTor.Connections.Directory;
using CalbeTor.Connections.TCP;
using CalbeTor.Connections.Test;
using Xunit;

namespace CalbeTor.Tests.Connections
{
    public class ConnectionTests
    {
        [Fact]
        public void Tcp_client_and_server_exchange_data_and_report_changes()
        {
            var port = TestUtil.FreePort();
            var server = (TcpServerConnection)DeviceConnectionBuilder.Parse($"TCP.Server://127.0.0.1:{port}").CreateConnection();
            var clientsChanged = 0;
            server.RegisterForClientsChanged(() => clientsChanged++);
            var atServer = new Collect<byte[]>();
            server.Subscribe(atServer);
            // The callback and the observer are attached before Open, so the first join and the
            // first data are counted.
            server.Open();

            var client = (TcpClientConnection)DeviceConnectionBuilder.Parse($"TCP://127.0.0.1:{port}?poll=100").CreateConnection();
            var stateChanged = false;
            client.RegisterStateChangedCallback(() => stateChanged = true);
            var atClient = new Collect<byte[]>();
            client.Subscribe(atClient);
            // Open on the server returns before its listener has bound the port, so the client's
            // Open is retried until it connects.
            Assert.True(TestUtil.WaitFor(() => { try { client.Open(); return true; } catch { return false; } }));
            try
            {
                // The callback runs just after the client joins the list.
                Assert.True(TestUtil.WaitFor(() => server.ConnectionCount == 1 && clientsChanged == 1));

                client.Send(Encoding.ASCII.GetBytes("ORDER"));
                Assert.True(TestUtil.WaitFor(() => atServer.Items.Any()));
                Assert.Equal("ORDER", Encoding.ASCII.GetString(atServer.Items.Single()));

                server.Send(Encoding.ASCII.GetBytes("RESULT"));
                Assert.True(TestUtil.WaitFor(() => atClient.Items.Any()));
                Assert.Equal("RESULT", Encoding.ASCII.GetString(atClient.Items.Single()));

                // Disposing the server drops the client, and the client reports this through its
                // state callback.
                server.Dispose();
                Assert.True(TestUtil.WaitFor(() => stateChanged));
            }
            finally
            {
                client.Dispose();
                // On the passing path the server is disposed a second time here, so Dispose must
                // allow repeated calls.
                server.Dispose();
            }
        }

        [Fact]
        public void Tcp_server_closed_at_once_and_client_without_polling_sees_the_peer_close()
        {
            var port = TestUtil.FreePort();
            var server = (TcpServerConnection)DeviceConnectionBuilder.Parse($"TCP.Server://127.0.0.1:{port}").CreateConnection();
            // Closed before its listener thread has bound the port.
            Assert.True(Task.Run(() => { server.Open(); server.Close(); }).Wait(5000));

            server.Open();
            // poll=0 turns polling off, so the close has to be seen from the socket alone.
            var client = (TcpClientConnection)DeviceConnectionBuilder.Parse($"TCP://127.0.0.1:{port}?poll=0").CreateConnection();
            var stateChanged = false;
            client.RegisterStateChangedCallback(() => stateChanged = true);
            Assert.True(TestUtil.WaitFor(() => { try { client.Open(); return true; } catch { return false; } }));
            try
            {
                Assert.True(TestUtil.WaitFor(() => server.ConnectionCount == 1));
                server.Dispose();
                Assert.True(TestUtil.WaitFor(() => stateChanged));
            }
            finally
            {
                client.Dispose();
                server.Dispose();
            }
        }

        private static DirectoryPollConnection OpenFolder(string dir, string query, Collect<byte[]> sink)
        {
            // The query always starts with poll=1, so any extra options are passed starting with
            // "&".
            var conn = (DirectoryPollConnection)DeviceConnectionBuilder.Parse($"DIR://localhost{dir}?poll=1{query}").CreateConnection();
            conn.Subscribe(sink);
            conn.Open();
            return conn;
        }

        [Fact]
        public void Folder_poll_hands_on_files_without_bom_and_moves_them()
        {
            var dir = TestUtil.NewTempDir();
            // The UTF-8 byte order mark is dropped, leaving "A".
            File.WriteAllBytes(Path.Combine(dir, "r1.txt"), new byte[] { 0xEF, 0xBB, 0xBF, (byte)'A' });
            // FF FE 00 00 is the UTF-32 little-endian mark. Only the mark is dropped and the
            // remaining bytes are passed on as they are.
            File.WriteAllBytes(Path.Combine(dir, "r2.txt"), new byte[] { 0xFF, 0xFE, 0, 0, (byte)'B', 0, 0, 0 });
            File.WriteAllText(Path.Combine(dir, "worklist.txt"), "keep");
            var sink = new Collect<byte[]>();
            using (var conn = OpenFolder(dir, "", sink))
            {
                Assert.True(TestUtil.WaitFor(() => sink.Items.Count == 2));
                // The two files may arrive in either order, hence the sort.
                Assert.Equal(new[] { "A", "B\0\0\0" }, sink.Items.Select(Encoding.ASCII.GetString).OrderBy(x => x));
                Assert.True(TestUtil.WaitFor(() => File.Exists(Path.Combine(dir, "Handled", "r2.txt"))));
                Assert.True(File.Exists(Path.Combine(dir, "Handled", "r1.txt")));
                // worklist.txt is neither handed on nor moved.
                Assert.True(File.Exists(Path.Combine(dir, "worklist.txt")));
                conn.Close();
            }
        }

        [Fact]
        public void Folder_poll_sends_failed_files_aside_and_prunes_handled()
        {
            var dir = TestUtil.NewTempDir();
            File.WriteAllText(Path.Combine(dir, "bad.txt"), "bad");
            // The sink fails on "bad". The file goes to Failed and the observer gets exactly one
            // error.
            var sink = new Collect<byte[]> { Fail = d => Encoding.ASCII.GetString(d) == "bad" };
            using (var conn = OpenFolder(dir, "&count=2", sink))
            {
                Assert.True(TestUtil.WaitFor(() => File.Exists(Path.Combine(dir, "Failed", "bad.txt"))));
                Assert.Single(sink.Errors);
                // Each file is waited for until it has moved. With count=2, only two of the four
                // stay in Handled.
                for (var i = 0; i < 4; i++)
                {
                    File.WriteAllText(Path.Combine(dir, $"ok{i}.txt"), "ok");
                    Assert.True(TestUtil.WaitFor(() => !File.Exists(Path.Combine(dir, $"ok{i}.txt"))));
                }
                Assert.Equal(2, Directory.GetFiles(Path.Combine(dir, "Handled")).Length);
                conn.Close();
            }
        }

        [Fact]
        public void Test_connection_is_found_by_name_and_carries_data_both_ways()
        {
            byte[] sent = null;
            using (var conn = DeviceConnectionBuilder.Parse("TEST://bench7").CreateConnection())
            {
                var found = TestConnection.FindInstance("bench7");
                // The connection is registered under its name until it is disposed; after that the
                // lookup returns null.
                Assert.Same(conn, found);
                var sink = new Collect<byte[]>();
                conn.Subscribe(sink);
                // An observer may unsubscribe inside its own callback.
                IDisposable once = null;
                // This observer disposes its own subscription during the first delivery. It gets
                // only { 1, 2 }, while the other observer gets both pushes.
                var first = new Collect<byte[]> { Fail = d => { once.Dispose(); return false; } };
                once = conn.Subscribe(first);
                found.SetSendCallback(d => sent = d);
                found.PushData(new byte[] { 1, 2 });
                found.PushData(new byte[] { 4 });
                conn.Send(new byte[] { 3 });
                // PushData delivers synchronously, so the checks need no waiting.
                Assert.Equal(new byte[] { 1, 2 }, first.Items.Single());
                Assert.Equal(new[] { new byte[] { 1, 2 }, new byte[] { 4 } }, sink.Items);
                Assert.Equal(new byte[] { 3 }, sent);
            }
            Assert.Null(TestConnection.FindInstance("bench7"));
        }
    }
}
