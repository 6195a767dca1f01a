/*
 * Connects to a server given on the command line, optionally logs in first and asks for
 * encryption, then sends one MyObject built from the arguments and closes. It exits with 0 when
 * the send succeeds, 1 when the connect or the send fails, and 2 when there are too few arguments.
 */
using System;
using AbstractTcpLib;
using MyObjects;

namespace CsAbstractTcpClient
{
    class Program
    {
        /// <summary>
        /// CsAbstractTcpClient.exe address port connectionId n1 n2 str [--encrypt] [--login user password]:
        /// connects to a server and sends it one MyObject.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length < 6)
            {
                Console.WriteLine("Usage: CsAbstractTcpClient.exe <address> <port> <connectionId> <n1> <n2> <str> [--encrypt] [--login <user> <password>]");
                return 2;
            }
            Client client = new Client(data => { });
            // The two values after --login are read by position, so a --login near the end of args
            // throws IndexOutOfRangeException.
            int login = Array.IndexOf(args, "--login");
            if (login >= 0)
                client.Login(args[login + 1], args[login + 2]);

            // A port outside 0 to 65535 makes ushort.Parse throw OverflowException.
            bool connected = client.Connect(args[0], ushort.Parse(args[1]), args[2], out string errMsg, Array.IndexOf(args, "--encrypt") >= 0);
            Console.WriteLine("Connect: " + connected + (connected ? "" : " (" + errMsg + ")"));
            if (!connected)
                return 1;

            // n1 and n2 must parse as int, or this throws before anything is sent.
            MyObject myObject = new MyObject { n1 = int.Parse(args[3]), n2 = int.Parse(args[4]), str = args[5] };
            bool sent = client.Send(myObject, out errMsg);
            Console.WriteLine("Send: " + sent + (sent ? "" : " (" + errMsg + ")"));
            client.Close();
            return sent ? 0 : 1;
        }
    }
}
