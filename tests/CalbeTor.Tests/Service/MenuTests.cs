using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace CalbeTor.Tests.Service
{
    /// <summary>
    /// The service program as its users start it: mono CalbeTor.Client.Svc.exe SWITCH, the console
    /// menu driven through a pty (script).
    /// </summary>
    public class MenuTests
    {
        /// <summary>
        /// Runs the program under script so it has a terminal. Output is read on a background
        /// thread because Read blocks, and carriage returns from the terminal are stripped.
        /// </summary>
        private sealed class Program : IDisposable
        {
            private readonly Process _process;
            private readonly StringBuilder _output = new StringBuilder();
            private int _seen;

            public Program(string dir, string args)
            {
                var exe = Path.Combine(dir, "CalbeTor.Client.Svc.exe");
                // -q suppresses script's own messages, -f flushes each write, -e passes on the
                // child's exit code and -c gives the command. The typescript goes to /dev/null.
                _process = Process.Start(new ProcessStartInfo("script", $"-qfec \"mono {exe} {args}\" /dev/null")
                {
                    WorkingDirectory = dir,
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                });
                new System.Threading.Thread(() =>
                {
                    var buffer = new char[4096];
                    int n;
                    while ((n = _process.StandardOutput.Read(buffer, 0, buffer.Length)) > 0)
                        lock (_output) _output.Append(new string(buffer, 0, n).Replace("\r", ""));
                }) { IsBackground = true }.Start();
            }

            public string Output { get { lock (_output) return _output.ToString(); } }

            /// <summary>
            /// Waits for text after what was already seen, then types the keys.
            /// </summary>
            public Program Expect(string text, string keys = null)
            {
                // The search starts after the last match, so text seen earlier cannot satisfy a
                // later step.
                Assert.True(TestUtil.WaitFor(() => Output.IndexOf(text, _seen, StringComparison.Ordinal) >= 0, 20000), $"'{text}' not in:\n{Output.Substring(_seen)}");
                _seen = Output.IndexOf(text, _seen, StringComparison.Ordinal) + text.Length;
                if (keys != null)
                {
                    _process.StandardInput.Write(keys);
                    _process.StandardInput.Flush();
                }
                return this;
            }

            public void Exits()
            {
                Assert.True(_process.WaitForExit(20000));
            }

            public void Dispose()
            {
                if (!_process.HasExited)
                {
                    // Leaves any prompt and quits, so the service releases its pipes.
                    _process.StandardInput.Write("\nq");
                    _process.StandardInput.Flush();
                    if (!_process.WaitForExit(10000))
                        _process.Kill();
                }
            }
        }

        private static string Setup(out string store)
        {
            var dir = TestUtil.NewTempDir();
            // Each test gets its own copy of the service binaries, settings and Packages folder.
            foreach (var file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "CalbeTor.Client.Svc"))
                .Where(x => x.EndsWith(".dll") || x.EndsWith(".exe") || x.EndsWith(".config")))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            store = Path.Combine(dir, "store");
            Directory.CreateDirectory(store);
            File.Copy(ExamplePackage.Zip(), Path.Combine(store, "ExampleDevice_1.0.0.zip"));
            File.Copy(ExamplePackage.Zip(), Path.Combine(store, "ExampleDevice_1.1.0.zip"));
            // A local folder serves as the remote store.
            ServiceRun.WriteSettings(dir, $"\"RemotePackageStoreUrl\": \"{store}\"", dir);
            return dir;
        }

        /// <summary>
        /// The menu's last line shows that the menu is waiting for a key.
        /// </summary>
        private const string Menu = "u: for uninstall package";

        [Fact]
        public void Help_and_default_settings_switches()
        {
            var dir = Setup(out _);
            using (var help = new Program(dir, "h"))
            {
                help.Expect("dds, dump-default-settings").Expect("d, disable").Exits();
            }
            using (var dump = new Program(dir, "dds"))
            {
                dump.Expect("Dumping Settings..").Exits();
            }
            // dds writes defaultSettings.json into the working folder.
            Assert.Contains("\"RemoteUpdateIntervalMinutes\":15", File.ReadAllText(Path.Combine(dir, "defaultSettings.json")));
        }

        [Fact]
        public void Console_menu_installs_operates_and_uninstalls_an_instance()
        {
            var dir = Setup(out _);
            using (var p = new Program(dir, "c"))
            {
                // Synchronisation runs beside the menu: a non-numeric index answers until both
                // versions are listed.
                p.Expect(Menu, "i");
                while (!p.Expect("Select package to install: ", "x\n").Expect("Install failed").Output.Contains("[2] Package: 'ExampleDevice'"))
                    p.Expect(Menu, "i");
                // The list position of 1.0.0 is not fixed, so it is read from the output.
                var first = System.Text.RegularExpressions.Regex.Match(p.Output, @"\[(\d)\] Package: 'ExampleDevice' Version: '1.0.0'").Groups[1].Value;
                // An empty instance name fails first, and the install succeeds only with a name.
                p.Expect(Menu, "i").Expect("Select package to install: ", first + "\n").Expect("Type instance name", "\n").Expect("Install failed")
                 .Expect(Menu, "i").Expect("Select package to install: ", first + "\n").Expect("Type instance name", "dev1\n").Expect("Install Successful")
                 .Expect(Menu, "c").Expect("Instance: 'dev1' Package: 'ExampleDevice'")
                 .Expect(Menu, "s").Expect("Instance: 'dev1' State: 'Running'")
                 .Expect(Menu, "d").Expect("Select Debug option:", "1\n").Expect("InstanceName", "dev1\n").Expect("OrderID", "ord-77\n").Expect("Successful");
                // The device's result comes back after Debug returns: Results is asked until it lists it.
                Assert.True(TestUtil.WaitFor(() =>
                {
                    // Only output from this round is searched, so an older listing cannot count.
                    var from = p.Expect(Menu, "o").Output.Length;
                    return p.Expect("Select: ", "5\n").Expect("Successful").Output.IndexOf("OrderID: ord-77", from, StringComparison.Ordinal) >= 0;
                }), "no result for ord-77");
                p.Expect(Menu, "o").Expect("Select: ", "1\n").Expect("Select instance: ", "1\n").Expect("Successful")
                 .Expect(Menu, "o").Expect("Select: ", "2\n").Expect("Select instance: ", "1\n").Expect("Successful")
                 .Expect(Menu, "s").Expect("State: 'Stopped'")
                 .Expect(Menu, "o").Expect("Select: ", "3\n").Expect("Select instance: ", "1\n").Expect("Version:", "1\n").Expect("Successful")
                 .Expect(Menu, "c").Expect("Version: '1.1.0'")
                 .Expect(Menu, "o").Expect("Select: ", "6\n").Expect("Select instance: ", "1\n").Expect("Successful")
                 .Expect(Menu, "q").Exits();
            }
            Assert.True(File.Exists(Path.Combine(dir, "Packages", "dev1", "CalbeTor.Example.Device.dll")));

            // Started with the d switch for dev1, the instance reports State 'Unknown'.
            using (var p = new Program(dir, "d dev1"))
            {
                p.Expect(Menu, "s").Expect("Instance: 'dev1' State: 'Unknown'")
                 .Expect(Menu, "u").Expect("[1] Instance: 'dev1'").Expect("Select package to uninstall", "1\n").Expect("Uninstall Successful")
                 .Expect(Menu, "c").Expect("-- Installed Packages --\n").Expect(Menu, "q").Exits();
            }
            // Uninstalling removes the instance's package folder.
            Assert.False(Directory.Exists(Path.Combine(dir, "Packages", "dev1")));
        }
    }
}
