using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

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

        public ServerFixture()
        {
            string served = Path.Combine(root, "schedule");
            ServedPdf = Path.Combine(served, "vertretung", "vertretung.pdf");
            Directory.CreateDirectory(Path.GetDirectoryName(ServedPdf));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "schedule", "vertretung", "vertretung.pdf"), ServedPdf);
            File.SetLastWriteTimeUtc(ServedPdf, Version0Release);
            Version0Bytes = File.ReadAllBytes(ServedPdf);

            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            standIn = Process.Start("python3", new[] { "-m", "http.server", port.ToString(), "--bind", "127.0.0.1", "--directory", served });
            WaitForListener(port);

            log4net.Config.BasicConfigurator.Configure(Log);
            ConfigManager.config.ServerUri = new Uri("http://127.0.0.1:" + port + "/vertretung/vertretung.pdf");
            Directory.SetCurrentDirectory(NewDirectory());
            VepaManager.Init();
            new TCPServer().Start();
            WaitForListener(ConfigManager.config.TCPListenPort);

            VepaManager.UpdateTimerEvent(null, null);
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
            standIn.Kill();
            standIn.WaitForExit();
        }
    }

    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
