/*
 * Serves one connected client on its own background thread, started by the constructor. The thread
 * reads newline-terminated JSON packets, checks their Type, parses the same line again as the
 * matching request, and writes a JSON answer built from VepaManager. It loops while the socket
 * still looks connected and stop is false; running stays true for that time so that TCPServer.Stop
 * can set stop and wait for running to fall. A JSON error skips that line, while any other error
 * ends this client.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using Vepa.Shared.Networking;

using Newtonsoft.Json;

namespace Vepa.Server.Networking
{
    class ServerThread
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(ServerThread));

        /// <summary>
        /// Set from another thread to end the loop; it is checked at the top of each pass.
        /// </summary>
        public bool stop = false;
        /// <summary>
        /// True while doCommunication runs; TCPServer.Stop polls it after setting stop.
        /// </summary>
        public bool running = false;

        TcpClient connection = null;

        public ServerThread(TcpClient connection)
        {
            log.Info("New client connected. IP Adress: " + ((IPEndPoint)connection.Client.RemoteEndPoint).Address.ToString());
            this.connection = connection;
            // IsBackground lets the process exit without waiting for this client.
            new Thread(doCommunication) { IsBackground = true }.Start();

        }


        private void doCommunication()
        {
            running = true;
            NetworkStream n = connection.GetStream();
            StreamReader reader = new StreamReader(n);
            StreamWriter writer = new StreamWriter(n);




            while (IsConnected(connection) && !stop)
            {
                // ReadLine is called only once bytes have arrived, so between messages the loop
                // keeps rechecking the connection and stop instead of blocking in ReadLine.
                if (connection.Available > 0)
                {
                    try
                    {
                        string line = reader.ReadLine();
                        // A null line means the stream has ended, so the client is done.
                        if (line == null)
                            break;
                        Packet packet = JsonConvert.DeserializeObject<Packet>(line);
                        // A line holding the JSON literal null deserializes to null and is
                        // ignored.
                        if (packet == null)
                            continue;
                        switch (packet.Type)
                        {
                            case (PacketType.VepaRequest):
                                {
                                    // The line is parsed again as the concrete request type to get
                                    // its Version field; Type alone was read the first time.
                                    VepaRequest request = JsonConvert.DeserializeObject<VepaRequest>(line);
                                    VepaResponse vepaResponse = new VepaResponse();
                                    // For a version with no stored file, getVepa still returns an
                                    // object, with FileAvailable false and no Data.
                                    vepaResponse.Vepa = VepaManager.getVepa(request.Version);
                                    log.Info(String.Format("Sending Vepa version {0} to {1}", request.Version, ((IPEndPoint)connection.Client.RemoteEndPoint).Address.ToString()));

                                    writer.Write(JsonConvert.SerializeObject(vepaResponse, Formatting.Indented));
                                    writer.Flush();
                                }
                                break;
                            case (PacketType.ListRequest):
                                {
                                    ListResponse listResponse = new ListResponse();
                                    listResponse.List = VepaManager.getAllVepaInfos();
                                    log.Info(String.Format("Sending List to {0}", ((IPEndPoint)connection.Client.RemoteEndPoint).Address.ToString()));
                                    writer.Write(JsonConvert.SerializeObject(listResponse, Formatting.Indented));
                                    writer.Flush();
                                }
                                break;

                        }
                    }
                    catch (JsonException ex)
                    {
                        // The malformed line is dropped and the loop waits for the next one.
                        log.Warn("Invalid packet received from " + ((IPEndPoint)connection.Client.RemoteEndPoint).Address.ToString() + ": " + ex.Message);
                    }
                    catch (Exception ex)
                    {
                        // A reset connection or a failed answer ends this client only.
                        log.Error("Connection to " + ((IPEndPoint)connection.Client.RemoteEndPoint).Address.ToString() + " failed: " + ex.Message);
                        break;
                    }
                }

            }
            // Reached when the peer closed, stop was set, the stream ended or an error broke the
            // loop.
            log.Info("Client disconnected. IP Adress: " + ((IPEndPoint)connection.Client.RemoteEndPoint).Address.ToString());



            n.Close();
            n.Dispose();
            reader.Dispose();
            writer.Dispose();
            running = false;
        }

        public bool IsConnected(TcpClient client)
        {
            try
            {
                // Poll with SelectRead is true when data is waiting or the peer has closed; true
                // with nothing available means closed, giving false. A socket that throws, such as
                // a disposed one, also counts as disconnected.
                return !(client.Client.Poll(1, SelectMode.SelectRead) && client.Client.Available == 0);
            }
            catch
            {
                return false;
            }
        }


    }
}
