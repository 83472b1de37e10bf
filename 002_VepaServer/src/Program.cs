/*
 * Starts the server: sets up console logging, takes an optional schedule URL, starts VepaManager's
 * timed checks and the TCP listener, then waits for a key, after which Main returns.
 */
using System;

using Vepa.Server.Config;
using Vepa.Server.Networking;


namespace Vepa.Server
{
    class Program
    {
        static TCPServer server;
        static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(Program));

        static void Main(string[] args)
        {
            log4net.Config.BasicConfigurator.Configure();

            // The schedule's URL may be given as the first argument; VepaManager reads it from the
            // config.
            if (args.Length > 0)
                ConfigManager.config.ServerUri = new Uri(args[0]);

            // Must precede UpdateInterval and AutoUpdate, whose setters use the timer Init
            // creates.
            VepaManager.Init();
            VepaManager.UpdateInterval = 10000;
            VepaManager.AutoUpdate = true;

            
            server = new TCPServer();
            server.Start();
            
            log.Info("Program end. Press a button to exit.");
            Console.ReadKey();
        }


    }


}
