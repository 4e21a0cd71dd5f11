/*
 * Runs the server on a free loopback port in a new temporary folder and talks SMTP to it over TCP.
 * One test checks reply codes and the .eml file written for a message, and another checks that a
 * stopped server refuses connections. A third checks that isRunning goes false when the port is
 * already taken. The last two check that saved settings load back and that ValidateConfig replaces
 * bad values with defaults.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace EmulatorLib.Tests
{
    public class EmulatorTests
    {
        private static string NewFolder()
        {
            // A new GUID in "N" format gives each test its own empty folder, so stored messages
            // from different tests never mix.
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static int FreePort()
        {
            // Port 0 lets the OS pick an unused port, which is read back and then released so the
            // server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static XServerSocket StartServer(string folder, int port)
        {
            var server = new XServerSocket(new AppConfig { outputDirectory = folder, listenInterface = "127.0.0.1", port = port });
            server.startServer();
            return server;
        }

        // The server binds on its own thread, so the first connection may have to wait for it.
        private static TcpClient Connect(int port)
        {
            // Failures are retried 50 times, 100 ms apart; the 51st SocketException is not caught
            // and reaches the test.
            for (int attempt = 0; ; attempt++)
            {
                try { return new TcpClient("127.0.0.1", port) { ReceiveTimeout = 5000 }; }
                catch (SocketException) when (attempt < 50) { Thread.Sleep(100); }
            }
        }

        [Fact]
        public void SmtpSessionStoresTheMessage()
        {
            var folder = NewFolder();
            int port = FreePort();
            var server = StartServer(folder, port);
            using (var client = Connect(port))
            {
                var reader = new StreamReader(client.GetStream());
                var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                // Each SMTP command gets exactly one reply line, so send pairs one write with one
                // read.
                Func<string, string> send = line => { writer.WriteLine(line); return reader.ReadLine(); };

                Assert.StartsWith("220 ", reader.ReadLine());
                Assert.Equal("250 Hello client.example, I am glad to meet you", send("HELO client.example"));
                // A HELO with no domain gets 501, and a NOOP gets 500 here.
                Assert.StartsWith("501 ", send("HELO"));
                Assert.StartsWith("500 ", send("NOOP"));
                Assert.Equal("250 Ok", send("MAIL FROM:<sender@example.org>"));
                Assert.Equal("250 Ok", send("RCPT TO:<rcpt@example.org>"));
                Assert.StartsWith("354 ", send("DATA"));
                writer.WriteLine("first line");
                writer.WriteLine("second line");
                // A lone "." ends the DATA body, and the reply carries the id used to name the
                // stored file.
                var queued = send(".");
                Assert.StartsWith("250 Ok: queued as ", queued);
                var id = queued.Substring("250 Ok: queued as ".Length);
                // The stored body holds only the lines sent after DATA, each ending in
                // Environment.NewLine rather than the CRLF sent on the wire.
                Assert.Equal("first line" + Environment.NewLine + "second line" + Environment.NewLine,
                    File.ReadAllText(Path.Combine(folder, id + ".eml")));
                Assert.StartsWith("221 ", send("QUIT"));
            }
            server.stopServer();
        }

        [Fact]
        public void StoppedServerRefusesConnections()
        {
            int port = FreePort();
            var server = StartServer(NewFolder(), port);
            Connect(port).Close();
            server.stopServer();
            // After stopServer nothing listens on the port, so the connection is refused.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));

            // Holding the port makes the server's bind fail on its own thread; the loop waits up
            // to about 5 s for isRunning to drop.
            var taken = new TcpListener(IPAddress.Loopback, port);
            taken.Start();
            var refused = StartServer(NewFolder(), port);
            for (int attempt = 0; attempt < 50 && refused.isRunning; attempt++) Thread.Sleep(100);
            taken.Stop();
            Assert.False(refused.isRunning);
        }

        [Fact]
        public void SavedPreferencesLoadBack()
        {
            var folder = NewFolder();
            int port = FreePort();
            ConfigLoader.SaveConfig(new AppConfig { outputDirectory = folder, listenInterface = "127.0.0.1", port = port });
            var config = ConfigLoader.LoadConfig();
            Assert.Equal(folder, config.outputDirectory);
            Assert.Equal("127.0.0.1", config.listenInterface);
            Assert.Equal(port, config.port);
        }

        [Fact]
        public void ValidateConfigFillsInDefaults()
        {
            var config = new AppConfig { outputDirectory = Path.Combine(NewFolder(), "missing"), listenInterface = "", port = 0 };
            config.ValidateConfig();
            Assert.Equal(Path.GetTempPath(), config.outputDirectory);
            Assert.Equal("0.0.0.0", config.listenInterface);
            Assert.Equal(25, config.port);

            // 70000 is above the TCP port maximum of 65535, so it is also reset to 25.
            config.port = 70000;
            config.ValidateConfig();
            Assert.Equal(25, config.port);

            var folder = NewFolder();
            var valid = new AppConfig { outputDirectory = folder, listenInterface = "127.0.0.1", port = 2525 };
            valid.ValidateConfig();
            Assert.Equal(folder, valid.outputDirectory);
            Assert.Equal("127.0.0.1", valid.listenInterface);
            Assert.Equal(2525, valid.port);
        }
    }
}
