using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Vepa.Shared;
using Vepa.Shared.Networking;

namespace Vepa.TestClient
{
    class Program
    {
        /// <summary>
        /// Shared by both request methods; each call replaces it with a new connection.
        /// </summary>
        static TcpClient client;
        static void Main(string[] args)
        {
            // "vepa" as the first argument saves version 0; otherwise the list is printed.
            if (args.Length > 0 && args[0] == "vepa")
                getVepa();
            else
                getList();

            // Each request method waits for Enter itself, so a second Enter is needed here before
            // the program ends.
            Console.ReadLine();
        }

        private static void getList()
        {
            try
            {
                //Client
                Console.WriteLine("Opening TCP Client..");
                client = new TcpClient("127.0.0.1", 7879);

                using NetworkStream ns = client.GetStream();

                StreamReader reader = new StreamReader(ns);
                StreamWriter writer = new StreamWriter(ns);

                Console.WriteLine("Sending ListRequest..");

                //Senden des Requests
                var request = new ListRequest();
                // WriteLine ends the JSON with a newline, so the request goes out as one line.
                writer.WriteLine(Newtonsoft.Json.JsonConvert.SerializeObject(request));
                // StreamWriter buffers its output, so without this flush the request would not be
                // sent and the read below would block.
                writer.Flush();

                Console.WriteLine("Receiving answer...");

                var bytes = new Byte[32];
                StringBuilder myCompleteMessage = new StringBuilder();
                int numberOfBytesRead = 0;

                // The reply has no end marker and may arrive in several segments, so the loop goes
                // on until what it read is a whole JSON value or the server closes the connection.
                do
                {
                    // Blocks until at least one byte arrives; a return of 0 means the server
                    // closed the connection, which ends the loop.
                    numberOfBytesRead = ns.Read(bytes, 0, bytes.Length);

                    myCompleteMessage.AppendFormat("{0}", Encoding.ASCII.GetString(bytes, 0, numberOfBytesRead));

                } while (numberOfBytesRead > 0 && (ns.DataAvailable || !IsComplete(myCompleteMessage)));


                // Any failure from here on, such as a null response or a missing List, is caught
                // below and printed.
                ListResponse response = Newtonsoft.Json.JsonConvert.DeserializeObject<ListResponse>(myCompleteMessage.ToString());

                foreach(VepaInfo info in response.List)
                {
                    Console.WriteLine(string.Format("Version: {0}   Release: {1}", info.Version, info.ReleaseDateTime.ToLongDateString()));
                }


                reader.Close();
                writer.Close();
                client.Close();
                Console.WriteLine("Finished...");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }

            // Pauses ten seconds after success or failure, then waits for Enter.
            Thread.Sleep(10000);
            Console.WriteLine("Press a key to exit.");
            Console.ReadLine();

        }

        /// <summary>
        /// Called from Main for the argument "vepa"; it requests version 0 and saves it as a PDF.
        /// </summary>
        private static void getVepa()
        {
            try
            {
                //Client
                Console.WriteLine("Opening TCP Client..");
                client = new TcpClient("127.0.0.1", 7879);

                using NetworkStream ns = client.GetStream();

                StreamReader reader = new StreamReader(ns);
                StreamWriter writer = new StreamWriter(ns);

                Console.WriteLine("Sending VepaRequest..");

                //Senden des Requests
                var request = new VepaRequest();
                // Always asks for version 0.
                request.Version = 0;
                writer.WriteLine(Newtonsoft.Json.JsonConvert.SerializeObject(request));
                writer.Flush();

                Console.WriteLine("Receiving answer...");

                var bytes = new Byte[32];
                StringBuilder myCompleteMessage = new StringBuilder();
                int numberOfBytesRead = 0;

                do
                {
                    numberOfBytesRead = ns.Read(bytes, 0, bytes.Length);

                    myCompleteMessage.AppendFormat("{0}", Encoding.ASCII.GetString(bytes, 0, numberOfBytesRead));

                } while (numberOfBytesRead > 0 && (ns.DataAvailable || !IsComplete(myCompleteMessage)));


                VepaResponse response = Newtonsoft.Json.JsonConvert.DeserializeObject<VepaResponse>(myCompleteMessage.ToString());

                Console.WriteLine("Writing file");

                // The name comes from the version in the reply, so version 0 gives "0.pdf" in the
                // working directory, and FileMode.Create overwrites an existing file.
                FileStream fs = new FileStream(response.Vepa.Info.Version + ".pdf", FileMode.Create);

                BinaryWriter fileWriter = new BinaryWriter(fs);

                // Invalid base64 throws a FormatException, which the catch below prints.
                fileWriter.Write(Convert.FromBase64String( response.Vepa.Data));


                fs.Close();


                reader.Close();
                writer.Close();
                client.Close();
                Console.WriteLine("Finished...");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }

            Thread.Sleep(10000);
            Console.WriteLine("Press a key to exit.");
            Console.ReadLine();

        }

        /// <summary>
        /// Whether the text read so far is a whole JSON value.
        /// </summary>
        static bool IsComplete(StringBuilder message)
        {
            try
            {
                // For example, a truncated reply such as {"List":[ throws and gives false, while
                // {"List":[]} parses and gives true. Exceptions other than JsonReaderException are
                // not caught here.
                Newtonsoft.Json.Linq.JToken.Parse(message.ToString());
                return true;
            }
            catch (Newtonsoft.Json.JsonReaderException)
            {
                return false;
            }
        }
    }
}
