using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace CalbeTor.Tests
{
    internal static class TestUtil
    {
        public static bool WaitFor(Func<bool> condition, int timeoutMs = 10000)
        {
            var sw = Stopwatch.StartNew();
            // The condition is polled every 50 ms.
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                if (condition())
                    return true;
                Thread.Sleep(50);
            }
            // One last check after the timeout counts a condition that turned true during the
            // final sleep.
            return condition();
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose a port. The listener stops before returning, so
            // another process may take the port before the caller binds it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static string NewTempDir()
        {
            // Each call gets its own folder under a shared parent. Nothing here deletes it.
            var dir = Path.Combine(Path.GetTempPath(), "calbetor-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    internal class Collect<T> : IObserver<T>
    {
        public readonly System.Collections.Concurrent.ConcurrentQueue<T> Items = new System.Collections.Concurrent.ConcurrentQueue<T>();
        public readonly System.Collections.Concurrent.ConcurrentQueue<Exception> Errors = new System.Collections.Concurrent.ConcurrentQueue<Exception>();
        /// <summary>
        /// Fail lets a test make OnNext throw for chosen items. Those items are then not added to
        /// Items.
        /// </summary>
        public Func<T, bool> Fail = _ => false;
        public void OnCompleted() { }
        public void OnError(Exception error) => Errors.Enqueue(error);
        public void OnNext(T value)
        {
            if (Fail(value))
                throw new InvalidOperationException("subscriber failed");
            Items.Enqueue(value);
        }
    }
}

namespace CalbeTor.Tests
{
    internal static class ExamplePackage
    {
        /// <summary>
        /// The store folder sits one level above the host folder. The version only selects the file
        /// name.
        /// </summary>
        public static string Zip(string version = "1.0.0") =>
            System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "store", $"ExampleDevice_{version}.zip");

        /// <summary>
        /// The example package unpacked into a new folder, as an install does.
        /// </summary>
        public static string Unpacked()
        {
            var dir = TestUtil.NewTempDir();
            System.IO.Compression.ZipFile.ExtractToDirectory(Zip(), dir);
            return dir;
        }
    }
}
