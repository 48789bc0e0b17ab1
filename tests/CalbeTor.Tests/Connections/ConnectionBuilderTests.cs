using System;
using System.IO.Ports;
using CalbeTor.Connections;
using CalbeTor.Connections.Directory;
using CalbeTor.Connections.Lorberex;
using CalbeTor.Connections.RS232;
using CalbeTor.Connections.TCP;
using CalbeTor.Connections.Test;
using Xunit;

namespace CalbeTor.Tests.Connections
{
    public class ConnectionBuilderTests
    {
        /// <summary>
        /// Parses, builds, and parses the built string again. The builder type must survive the
        /// round trip, and Build must give the same string both times. The second parse is
        /// returned, so the caller's checks run against the values that came back from the string.
        /// </summary>
        private static T ParsesBack<T>(string uri, params DeviceConnectionBuilder[] custom) where T : DeviceConnectionBuilder
        {
            var builder = Assert.IsType<T>(DeviceConnectionBuilder.Parse(uri, custom));
            var again = Assert.IsType<T>(DeviceConnectionBuilder.Parse(builder.Build(), custom));
            Assert.Equal(builder.Build(), again.Build());
            return again;
        }

        [Fact]
        public void Com_keeps_baud_rate_above_uri_port_range_and_options()
        {
            // 115200 is above the 65535 limit of a URI port, so the baud rate has to survive as
            // written. The lower-case "com3" comes back as "COM3".
            var b = ParsesBack<RS232ConnectionStringBuilder>("COM://com3:115200?parity=Even&databits=7&dtr=1");
            Assert.Equal("COM3", b.PortName);
            Assert.Equal(115200, b.BaudRate);
            Assert.Equal(Parity.Even, b.Parity);
            Assert.Equal(7, b.DataBits);
            Assert.True(b.DTR);
        }

        [Fact]
        public void Tcp_client_and_server()
        {
            var c = ParsesBack<TcpConnectionStringBuilder>("tcp://analyser.local:4001?poll=250");
            Assert.Equal("analyser.local", c.Host);
            Assert.Equal(4001, c.Port);
            Assert.Equal(250, c.PollInterval);
            // Without a port the default stays, and the string parses back.
            Assert.Equal(0, ParsesBack<TcpConnectionStringBuilder>("TCP://analyser.local").Port);

            var s = ParsesBack<TcpServerConnectionStringBuilder>("TCP.Server://127.0.0.1:5000");
            Assert.Equal("127.0.0.1", s.IPAddress);
            Assert.Equal(5000, s.Port);
            Assert.IsType<TcpServerConnection>(s.CreateConnection());

            // A server needs an IP address, so a host name is refused. The exception carries the
            // URI exactly as it was given.
            var ex = Assert.Throws<ConnectionUriException>(() => DeviceConnectionBuilder.Parse("TCP.Server://analyser.local:5000"));
            Assert.Equal("TCP.Server://analyser.local:5000", ex.ConnectionUri);
        }

        [Fact]
        public void Dir_reads_folder_and_options()
        {
            var b = Assert.IsType<DirectoryPollConnectionBuilder>(
                DeviceConnectionBuilder.Parse("DIR://localhost/tmp/in?handled=Done&poll=3&pattern=*.xml&count=5"));
            // The DIR builder is not round-tripped. Build is only checked to keep the options in
            // the given order, and FailedDirName, absent from the URI, stays at "Failed".
            Assert.Equal("/tmp/in", b.BaseDir);
            Assert.Equal("Done", b.HandledDirName);
            Assert.Equal("Failed", b.FailedDirName);
            Assert.Equal(3, b.PollIntervalSec);
            Assert.Equal("*.xml", b.SearchPattern);
            Assert.Equal(5, b.MaxFileCount);
            Assert.Contains("handled=Done&poll=3&pattern=*.xml&count=5", b.Build());
        }

        [Fact]
        public void Test_scheme_names_the_connection()
        {
            Assert.Equal("dev1", ParsesBack<TestConnectionBuilder>("TEST://dev1").Name);
        }

        [Fact]
        public void Custom_builder_is_parsed_in_place()
        {
            var ivls = new IVLSConnectionStringBuilder();
            // %5C and %20 are unescaped to "C:\in box". The builder passed in is the one that gets
            // filled.
            var b = ParsesBack<IVLSConnectionStringBuilder>("ivls://localhost:45600?ID=abc&hailinterval=5000&usehailserver=0&filedir=C:%5Cin%20box", ivls);
            Assert.Equal(45600, b.ServerPort);
            Assert.Equal("abc", b.SoftwareID);
            Assert.Equal(5000, b.HailingInterval);
            Assert.False(b.UsingHailingServer);
            Assert.Equal("C:\\in box", b.FileDirectory);
            Assert.Same(ivls, b);
            // A fresh builder with no options set builds to scheme and host only.
            Assert.Equal("IVLS://localhost", new IVLSConnectionStringBuilder().Build());
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("ftp://host/x")]
        [InlineData("not a uri")]
        public void Empty_unknown_or_invalid_uri_is_refused(string uri)
        {
            // Null, empty, an unknown scheme and text that is no URI all end in the same exception
            // type.
            Assert.Throws<ConnectionUriException>(() => DeviceConnectionBuilder.Parse(uri));
        }
    }
}
