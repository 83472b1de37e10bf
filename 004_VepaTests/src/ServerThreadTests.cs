using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

using Newtonsoft.Json;
using Vepa.Server.Config;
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
            Assert.Contains(response.List, info => info.Version == 0 && info.ReleaseDateTime == fixture.Version0Release && info.PdfHash != null);
        }

        [Fact]
        public void VepaRequest_SendsTheStoredPdfAndNoFileForAnUnknownVersion()
        {
            using Connection connection = new Connection();
            VepaResponse stored = connection.Ask<VepaResponse>("{\"Type\":0,\"Version\":0}");
            VepaResponse unknown = connection.Ask<VepaResponse>("{\"Type\":0,\"Version\":99}");

            Assert.Equal(PacketType.VepaResponse, stored.Type);
            Assert.Equal(0, stored.Vepa.Info.Version);
            Assert.True(stored.Vepa.FileAvailable);
            Assert.Equal(fixture.Version0Bytes, Convert.FromBase64String(stored.Vepa.Data));
            Assert.Null(unknown.Vepa.Info);
            Assert.False(unknown.Vepa.FileAvailable);
            Assert.Null(unknown.Vepa.Data);
        }

        [Fact]
        public void InvalidLine_IsLoggedAndTheConnectionGoesOn()
        {
            bool warned() => fixture.Log.GetEvents().Any(e => e.Level == log4net.Core.Level.Warn && e.RenderedMessage.StartsWith("Invalid packet"));
            using Connection connection = new Connection();
            connection.Send("no packet");
            // The server reads a line only when new bytes wait on the socket, so the next request
            // goes out once this one is logged.
            for (int i = 0; i < 100 && !warned(); i++)
                Thread.Sleep(100);
            ListResponse response = connection.Ask<ListResponse>("{\"Type\":2}");

            Assert.True(warned());
            Assert.Equal(PacketType.ListResponse, response.Type);
        }
    }
}
