using System;
using System.IO;
using System.Net;
using AbstractTcpLib;
using MyObjects;

namespace CsAbstractTcpServer
{
    class Program
    {
        /// <summary>
        /// CsAbstractTcpServer.exe address [port] [--encrypt] [--login]: serves sessions until Enter is pressed.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: CsAbstractTcpServer.exe <address> [port] [--encrypt] [--login]");
                return;
            }
            // The second argument is the port unless it is an option. A value outside 0..65535, or
            // one that is not a number, throws before the server starts.
            ushort port = (args.Length > 1 && !args[1].StartsWith("--")) ? ushort.Parse(args[1]) : (ushort)22490;

            Server server = new Server(data =>
            {
                if (data.deSerialized is MyObject o)
                    Console.WriteLine("Received from " + data.sessionId + ": MyObject n1=" + o.n1 + " n2=" + o.n2 + " str=" + o.str);
                else
                    Console.WriteLine("Received from " + data.sessionId + ": " + ((data.deSerialized is XmlObject xml) ? xml.ToString(false) : data.ToString()));
            }, Array.IndexOf(args, "--encrypt") >= 0, Array.IndexOf(args, "--login") >= 0);
            server.connections = xml => Console.WriteLine("Connection: " + Text(xml));
            server.disconnections = xml => Console.WriteLine("Disconnection: " + Text(xml));
            server.notifications = xml => Console.WriteLine("Notification: " + Text(xml));
            server.receivingFile = transfer => Console.WriteLine("Receiving file: " + Path.Combine(transfer.DestinationFolder(), transfer.FileName()));

            server.Start(IPAddress.Parse(args[0]), port);
            Console.WriteLine("Listening on " + args[0] + ":" + port + ". Press Enter to stop.");
            // If standard input is closed, ReadLine returns null at once and the server is closed
            // immediately.
            Console.ReadLine();
            server.Close();
            Environment.Exit(0); // Mono can hang at exit while the listening thread ends
        }

        /// <summary>
        /// The message's text: the session id, or what happened. Its attributes can hold a login's password.
        /// </summary>
        static string Text(XmlObject xml)
        {
            // An element without text gives "" here.
            string text = "";
            xml.GetTextContent("", ref text);
            return text;
        }
    }
}
