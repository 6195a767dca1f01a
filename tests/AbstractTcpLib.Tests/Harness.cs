using System;
using System.Collections.Concurrent;
using System.Net;
using System.Threading;
using AbstractTcpLib;
using Xunit;
using static AbstractTcpLib.Core;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AbstractTcpLib.Tests
{
    /// <summary>
    /// A Server on 127.0.0.1 whose callbacks are collected, and clients whose callbacks are collected.
    /// </summary>
    public sealed class Harness : IDisposable
    {
        public readonly BlockingCollection<CommData> serverData = new BlockingCollection<CommData>();
        public readonly BlockingCollection<XmlObject> connections = new BlockingCollection<XmlObject>();
        public readonly BlockingCollection<XmlObject> disconnections = new BlockingCollection<XmlObject>();
        public readonly Server server;
        public readonly ushort port;

        static Harness()
        {
            // Mono's thread pool starts with one thread per core and adds more slowly; the library blocks pool
            // threads while it waits for replies that other pool threads deliver, as .NET's I/O threads would.
            ThreadPool.SetMinThreads(64, 64);
        }

        public Harness(ushort port, bool useEncryption = false, bool requireLogin = false)
        {
            this.port = port;
            server = new Server(serverData.Add, useEncryption, requireLogin);
            server.connections = connections.Add;
            server.disconnections = disconnections.Add;
            server.Start(IPAddress.Loopback, port);
            Eventually(server.Running);
            Thread.Sleep(50);
        }

        /// <summary>Whether the condition holds within five seconds.</summary>
        public static bool Eventually(Func<bool> condition)
        {
            // 500 tries of 10 ms make five seconds. The check after the loop counts a condition
            // that turns true on the last try.
            for (int i = 0; i < 500 && !condition(); i++)
                Thread.Sleep(10);
            return condition();
        }

        public Client Connect(string id, BlockingCollection<CommData> received, bool useEncryption = false)
        {
            Client client = new Client(received.Add);
            Assert.True(client.Connect("127.0.0.1", port, id, out string errMsg, useEncryption), errMsg);
            return client;
        }

        /// <summary>Creates the client's subsession and returns it.</summary>
        public static Session CreateSubSession(Client client, string name)
        {
            Assert.True(client.CreateSubSession(name, out string errMsg), errMsg);
            Assert.True(client.GetSubSession(name, out Session subSession, out errMsg), errMsg);
            return subSession;
        }

        public Session GetSession(string id)
        {
            Assert.True(server.GetSession(id, out Session session, out string errMsg), errMsg);
            return session;
        }

        /// <summary>The next item that matches, waiting up to ten seconds.</summary>
        public static T Next<T>(BlockingCollection<T> items, Func<T, bool> match = null)
        {
            // One deadline for the whole call, so skipped items do not extend the ten seconds.
            DateTime end = DateTime.Now.AddSeconds(10);
            // Clamped to zero because TryTake throws on a negative timeout other than -1 ms, which
            // would mean waiting forever.
            while (items.TryTake(out T item, end - DateTime.Now > TimeSpan.Zero ? end - DateTime.Now : TimeSpan.Zero))
            {
                // Items that do not match are taken and dropped.
                if (match == null || match(item))
                    return item;
            }
            throw new TimeoutException("Nothing arrived.");
        }

        /// <summary>
        /// Only the server is closed; each test closes its own clients.
        /// </summary>
        public void Dispose()
        {
            server.Close();
        }
    }
}
