using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using Vepa.Server.Config;

namespace Vepa.Server.Networking
{
    /// <summary>
    /// Accepts clients and starts one ServerThread for each.
    /// </summary>
    class TCPServer
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(TCPServer));

        private TcpListener listener = new TcpListener(IPAddress.Any, ConfigManager.config.TCPListenPort);
        private Thread mainThread;
        public int serverListenPort = ConfigManager.config.TCPListenPort;

        List<ServerThread> serverThreads = new List<ServerThread>();

        public TCPServer()
        {

        }
        public void Start()
        {
            log.Info("Starting Listern on Port " + serverListenPort);
            listener.Start();
            mainThread = new Thread(listen);
            mainThread.IsBackground = true;
            mainThread.Start();
        }

        /// <summary>
        /// Stops the listener and waits until the accept loop has ended, so that no client is added
        /// while the list is walked, then blocks until every client thread has cleared running.
        /// </summary>
        public void Stop()
        {
            log.Info("Killing all TCP connections");
            listener.Stop();
            mainThread.Join();
            foreach (ServerThread t in serverThreads)
            {
                t.stop = true;
                while (t.running)
                    Thread.Sleep(500);
            }

        }


        private void listen()
        {
            log.Info("Listining...");
            try
            {
                while (true)
                {
                    TcpClient newConnection = listener.AcceptTcpClient();
                    // Finished ServerThreads are never removed, so the list grows with every
                    // connection.
                    serverThreads.Add(new ServerThread(newConnection));
                }
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.Interrupted)
            {
                // Stop stopped the listener while it waited for a client.
            }
            catch (InvalidOperationException)
            {
                // Stop stopped the listener between two clients.
            }
        }
    }
}
