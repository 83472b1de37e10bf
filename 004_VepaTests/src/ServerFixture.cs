using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using log4net.Appender;
using Vepa.Server;
using Vepa.Server.Config;
using Vepa.Server.Networking;
using Xunit;

namespace Vepa.Tests
{
    /// <summary>
    /// Joins the server as Program does, in a temporary working directory, against the schedule
    /// stand-in (python3 -m http.server) serving a copy of stubs/schedule; then runs the first
    /// timer tick, which stores version 0.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        // A day past the twelfth, so that a release written in another culture fails to parse;
        // compared as UTC, so that one read back as local time shows.
        public readonly DateTime Version0Release = new DateTime(2026, 11, 28, 9, 30, 15, DateTimeKind.Utc);
        public readonly byte[] Version0Bytes;
        public readonly string ServedPdf;
        public readonly MemoryAppender Log = new MemoryAppender();

        readonly string root = Directory.CreateTempSubdirectory("vepa").FullName;
        readonly Process standIn;
        readonly TcpListener relay;

        public ServerFixture()
        {
            string served = Path.Combine(root, "schedule");
            ServedPdf = Path.Combine(served, "vertretung", "vertretung.pdf");
            Directory.CreateDirectory(Path.GetDirectoryName(ServedPdf));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "schedule", "vertretung", "vertretung.pdf"), ServedPdf);
            File.SetLastWriteTimeUtc(ServedPdf, Version0Release);
            Version0Bytes = File.ReadAllBytes(ServedPdf);

            int port = FreePort();
            standIn = Process.Start("python3", new[] { "-m", "http.server", port.ToString(), "--bind", "127.0.0.1", "--directory", served });
            WaitForListener(port);

            log4net.Config.BasicConfigurator.Configure(Log);
            ConfigManager.config.ServerUri = new Uri("http://127.0.0.1:" + port + "/vertretung/vertretung.pdf");
            Directory.SetCurrentDirectory(NewDirectory());
            VepaManager.Init();
            // The test client's fixed port gets the relay, and the server a free one.
            relay = new TcpListener(IPAddress.Loopback, ConfigManager.config.TCPListenPort);
            ConfigManager.config.TCPListenPort = FreePort();
            new TCPServer().Start();
            WaitForListener(ConfigManager.config.TCPListenPort);
            relay.Start();
            _ = Relay(ConfigManager.config.TCPListenPort);

            VepaManager.UpdateTimerEvent(null, null);
        }

        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Passes each client's requests on to the server, and each reply back in two segments a
        /// moment apart, as a network does with larger replies.
        /// </summary>
        async Task Relay(int serverPort)
        {
            while (true)
            {
                TcpClient client = await relay.AcceptTcpClientAsync();
                TcpClient server = new TcpClient("127.0.0.1", serverPort);
                _ = client.GetStream().CopyToAsync(server.GetStream()).ContinueWith(t => server.Dispose());
                _ = Task.Run(async () =>
                {
                    byte[] buffer = new byte[1 << 20];
                    int read;
                    while ((read = await server.GetStream().ReadAsync(buffer)) > 0)
                    {
                        await client.GetStream().WriteAsync(buffer.AsMemory(0, read / 2));
                        await Task.Delay(200);
                        await client.GetStream().WriteAsync(buffer.AsMemory(read / 2, read - read / 2));
                    }
                }).ContinueWith(t => client.Dispose());
            }
        }

        public string NewDirectory()
        {
            return Directory.CreateDirectory(Path.Combine(root, Guid.NewGuid().ToString())).FullName;
        }

        static void WaitForListener(int port)
        {
            for (int i = 0; ; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Dispose();
                    return;
                }
                catch (SocketException) when (i < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            relay.Stop();
            standIn.Kill();
            standIn.WaitForExit();
        }
    }

    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
