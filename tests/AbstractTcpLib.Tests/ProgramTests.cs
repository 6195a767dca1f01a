/*
 * Starts the built server and example client as mono child processes and checks their console
 * lines. Run finds each program's path in an AssemblyMetadata attribute keyed by program name and
 * adds every output line to a BlockingCollection. Harness.Next then scans that collection with a
 * ten-second limit. StartServer waits for the server's Listening line; Stop sends the Enter press
 * the server waits for before closing.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using AbstractTcpLib;
using MyObjects;
using Xunit;

namespace AbstractTcpLib.Tests
{
    /// <summary>
    /// Runs the built programs under mono, as their users do.
    /// </summary>
    public class ProgramTests
    {
        private static Process Run(string program, string arguments, BlockingCollection<string> lines)
        {
            // First throws when the test assembly has no metadata entry for the program.
            string path = typeof(ProgramTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == program).Value;
            // The path is quoted so spaces survive. Standard input is redirected so Stop can press
            // Enter.
            Process process = new Process { StartInfo = new ProcessStartInfo("mono", "\"" + path + "\" " + arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true } };
            // A null line marks the end of the output stream and is not added.
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) lines.Add(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            return process;
        }

        private static Process StartServer(ushort port, BlockingCollection<string> lines)
        {
            Process server = Run("CsAbstractTcpServer", "127.0.0.1 " + port, lines);
            Assert.StartsWith("Listening on 127.0.0.1:" + port, Harness.Next(lines));
            // Gives the listener a moment after the Listening line before clients connect.
            Thread.Sleep(200);
            return server;
        }

        private static void Stop(Process server)
        {
            server.StandardInput.WriteLine();
            // The server must exit within ten seconds of Enter, or the test fails.
            Assert.True(server.WaitForExit(10000));
        }

        [Fact]
        public void ServerProgramPrintsTheMyObjectItReceives()
        {
            BlockingCollection<string> lines = new BlockingCollection<string>();
            Process server = StartServer(23121, lines);
            try
            {
                Client client = new Client(data => { });
                Assert.True(client.Connect("127.0.0.1", 23121, "alpha", out string errMsg), errMsg);
                Assert.True(client.Send(new MyObject { n1 = 7, n2 = 8, str = "seven" }, out errMsg), errMsg);
                Harness.Next(lines, line => line == "Received from alpha: MyObject n1=7 n2=8 str=seven");
                client.Close();
                // Closing the client makes the server print its disconnection text for the session
                // id.
                Harness.Next(lines, line => line == "Disconnection: alpha disconnected.");
            }
            finally
            {
                Stop(server);
            }
        }

        [Fact]
        public void ExampleSendsOneMyObjectToTheServerProgram()
        {
            BlockingCollection<string> serverLines = new BlockingCollection<string>();
            Process server = StartServer(23122, serverLines);
            try
            {
                BlockingCollection<string> exampleLines = new BlockingCollection<string>();
                // The arguments are address, port, id and then the object's n1, n2 and str, as the
                // line expected below shows.
                Process example = Run("CsAbstractTcpClient", "127.0.0.1 23122 beta 3 4 text", exampleLines);
                Assert.True(example.WaitForExit(20000));
                // The wait without a timeout also waits until the redirected output has been fully
                // read, so the line check that follows sees every line.
                example.WaitForExit(); // lets the output lines finish
                // The example must print exactly these two lines and nothing else.
                Assert.Equal(new[] { "Connect: True", "Send: True" }, exampleLines.ToArray());
                Assert.Equal(0, example.ExitCode);
                Harness.Next(serverLines, line => line == "Received from beta: MyObject n1=3 n2=4 str=text");
            }
            finally
            {
                Stop(server);
            }
        }
    }
}
