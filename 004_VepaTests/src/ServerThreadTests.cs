/*
 * Drives the fixture's running server over raw TCP with hand-built JSON lines, and checks its
 * replies, its log and its shutdown. Each test opens its own Connection to the port in
 * ConfigManager.config.TCPListenPort. The fixture left that port pointing at the server itself, so
 * these requests bypass the splitting relay. The fixture and its server are shared across the
 * whole "Server" collection. So tests look for their own entries in shared state rather than exact
 * totals, and a test that repoints the config port puts it back before sending.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Vepa.Server.Config;
using Vepa.Server.Networking;
using Vepa.Shared.Networking;
using Xunit;

namespace Vepa.Tests
{
    [Collection("Server")]
    public class ServerThreadTests
    {
        readonly ServerFixture fixture;

        public ServerThreadTests(ServerFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// One client connection; the server ends no response with a newline, so each is read as
        /// the next JSON value on the stream.
        /// </summary>
        sealed class Connection : IDisposable
        {
            /// <summary>
            /// Connects on construction to whatever port the config names at that moment. The
            /// ten-second ReceiveTimeout makes a missing reply throw instead of hanging the test.
            /// </summary>
            readonly TcpClient client = new TcpClient("127.0.0.1", ConfigManager.config.TCPListenPort) { ReceiveTimeout = 10000 };
            readonly StreamWriter writer;
            readonly JsonTextReader reader;

            public Connection()
            {
                writer = new StreamWriter(client.GetStream());
                reader = new JsonTextReader(new StreamReader(client.GetStream())) { SupportMultipleContent = true };
            }

            public void Send(string line)
            {
                writer.WriteLine(line);
                writer.Flush();
            }

            public T Ask<T>(string line)
            {
                Send(line);
                // Advances to the start of the next JSON value, blocking until the server sends
                // its first token, so that Deserialize then consumes exactly that one value.
                reader.Read();
                return JsonSerializer.CreateDefault().Deserialize<T>(reader);
            }

            public void Dispose()
            {
                client.Dispose();
            }
        }

        [Fact]
        public void ListRequest_AnswersWithTheStoredVersions()
        {
            using Connection connection = new Connection();
            ListResponse response = connection.Ask<ListResponse>(JsonConvert.SerializeObject(new ListRequest()));

            Assert.Equal(PacketType.ListResponse, response.Type);
            // Uses Contains rather than a single entry, because UpdateTests may already have
            // stored version 1 on the shared server.
            Assert.Contains(response.List, info => info.Version == 0 && info.ReleaseDateTime == fixture.Version0Release && info.PdfHash != null);
        }

        [Fact]
        public void VepaRequest_SendsTheStoredPdfAndNoFileForAnUnknownVersion()
        {
            using Connection connection = new Connection();
            VepaResponse stored = connection.Ask<VepaResponse>("{\"Type\":0,\"Version\":0}");
            // Sent on the same connection after the first reply, so it also shows the connection
            // stays usable after a large Base64 reply.
            VepaResponse unknown = connection.Ask<VepaResponse>("{\"Type\":0,\"Version\":99}");

            Assert.Equal(PacketType.VepaResponse, stored.Type);
            Assert.Equal(0, stored.Vepa.Info.Version);
            Assert.True(stored.Vepa.FileAvailable);
            Assert.Equal(fixture.Version0Bytes, Convert.FromBase64String(stored.Vepa.Data));
            Assert.Null(unknown.Vepa.Info);
            Assert.False(unknown.Vepa.FileAvailable);
            Assert.Null(unknown.Vepa.Data);
        }

        /// <summary>
        /// Waits up to ten seconds for a log event of the level whose message starts so.
        /// </summary>
        bool Logged(log4net.Core.Level level, string start)
        {
            // Polls 100 times with a 100 ms sleep in the increment, so a sleep only follows a
            // failed check. The events come from the MemoryAppender the fixture configured for
            // log4net.
            for (int i = 0; i < 100; i++, Thread.Sleep(100))
                if (fixture.Log.GetEvents().Any(e => e.Level == level && e.RenderedMessage.StartsWith(start)))
                    return true;
            return false;
        }

        [Fact]
        public void InvalidLine_IsLoggedAndTheConnectionGoesOn()
        {
            using Connection connection = new Connection();
            connection.Send("no packet");
            // The server reads a line only when new bytes wait on the socket, so the next request
            // goes out once this one is logged.
            Assert.True(Logged(log4net.Core.Level.Warn, "Invalid packet"));
            ListResponse response = connection.Ask<ListResponse>("{\"Type\":2}");

            Assert.Equal(PacketType.ListResponse, response.Type);
        }

        [Fact]
        public void ResetConnection_IsLoggedAndTheServerGoesOn()
        {
            using (TcpClient client = new TcpClient("127.0.0.1", ConfigManager.config.TCPListenPort))
            {
                // Half a request, so that the server is reading the line when the reset comes.
                client.GetStream().Write("{"u8);
                // Gives the server time to start reading the unfinished line before the reset
                // arrives.
                Thread.Sleep(500);
                // A zero-second linger makes Close send a TCP reset instead of a normal close, so
                // the server sees an error rather than end of stream.
                client.LingerState = new LingerOption(true, 0);
                client.Client.Close();
            }
            Assert.True(Logged(log4net.Core.Level.Error, "Connection to"));

            using Connection connection = new Connection();
            // A fresh connection getting an answer shows the listener survived the failed one.
            Assert.Equal(PacketType.ListResponse, connection.Ask<ListResponse>("{\"Type\":2}").Type);
        }

        [Fact]
        public void Stop_EndsWhileAClientIsConnected()
        {
            int port = ConfigManager.config.TCPListenPort;
            // Starts a second server on its own free port, so stopping it leaves the fixture's
            // server running. The two Connections below are built while the config still names
            // this port.
            ConfigManager.config.TCPListenPort = ServerFixture.FreePort();
            TCPServer server = new TCPServer();
            server.Start();
            using Connection first = new Connection(), second = new Connection();
            // Restored before any request, so tests that run later connect to the fixture's server
            // again.
            ConfigManager.config.TCPListenPort = port;
            first.Ask<ListResponse>("{\"Type\":2}");
            // The second client is served only once the listener has taken on the first.
            second.Ask<ListResponse>("{\"Type\":2}");

            // Stop runs on a pool thread, so if it blocks on the connected clients the Wait times
            // out after ten seconds and the test fails instead of hanging.
            Assert.True(Task.Run(server.Stop).Wait(10000));
        }
    }
}
