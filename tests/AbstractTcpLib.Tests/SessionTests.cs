/*
 * Exercises sessions end to end over loopback TCP, each test on its own port so parallel runs do
 * not collide. The Harness starts a server and connects named clients, and tests read what arrives
 * from its collections with Next. Subsessions are made, closed and linked from either end, while
 * the session list and disconnects are checked on both sides. Waits that cross the network use
 * Eventually. The last test builds its server and client directly so it can stall the server's
 * reads and then reset the socket.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using AbstractTcpLib;
using Xunit;
using static AbstractTcpLib.Core;

namespace AbstractTcpLib.Tests
{
    /// <summary>
    /// Subsessions, the session list, linked subsessions and disconnects.
    /// </summary>
    public class SessionTests
    {
        [Fact]
        public void SubSessionCarriesDataAndClosesOnBothEnds()
        {
            using (Harness h = new Harness(23141))
            {
                Client client = h.Connect("alpha", new BlockingCollection<CommData>());
                Session sub = Harness.CreateSubSession(client, "sub");
                Assert.True(sub.Send("on the side", out string errMsg), errMsg);
                // The server sees the subsession's data under the id "parent\name", so "sub" on
                // client "alpha" arrives as "alpha\sub".
                Assert.Equal("alpha\\sub", Harness.Next(h.serverData, d => "on the side".Equals(d.deSerialized)).sessionId);

                Session serverSession = h.GetSession("alpha");
                Assert.True(serverSession.GetSubSession("sub", out Session _, out errMsg), errMsg);
                // Closed at once after it is made, too: a close while the registration is still being handled.
                for (int round = 0; round < 20; round++)
                {
                    // Each round closes the subsession, waits until neither end still lists it,
                    // then recreates it. The next round's close therefore lands on a subsession
                    // made only just before.
                    Assert.True(client.CloseSubSession("sub", out errMsg), errMsg);
                    Assert.True(Harness.Eventually(() => !client.GetSubSession("sub", out Session _, out string _)));
                    Assert.True(Harness.Eventually(() => !serverSession.GetSubSession("sub", out Session _, out string _)));
                    Assert.True(client.CreateSubSession("sub", out errMsg), errMsg);
                }

                // Closing a name the client never registered returns false, with this exact
                // message in errMsg.
                Assert.False(client.CloseSubSession("unknown", out errMsg));
                Assert.Equal("Subsession not found in the collection.", errMsg);
                client.Close();
            }
        }

        [Fact]
        public void ServerAsksTheClientToOpenASubSession()
        {
            using (Harness h = new Harness(23142))
            {
                Client client = h.Connect("alpha", new BlockingCollection<CommData>());
                // The subsession is opened from the server's session object, yet it must appear on
                // the client. It is checked at once, without Eventually.
                Assert.True(h.GetSession("alpha").CreateSubSession("fromServer", out string errMsg), errMsg);
                Assert.True(client.GetSubSession("fromServer", out Session _, out errMsg), errMsg);
                client.Close();
            }
        }

        [Fact]
        public void SessionListHoldsTheOtherSessions()
        {
            using (Harness h = new Harness(23143))
            {
                Client alpha = h.Connect("alpha", new BlockingCollection<CommData>());
                Client beta = h.Connect("beta", new BlockingCollection<CommData>());
                // The list a client gets holds only the other connected sessions: alpha sees
                // "beta" and not its own name.
                Assert.Equal(new List<string> { "beta" }, alpha.GetSessionList());
                alpha.Close();
                beta.Close();
            }
        }

        [Fact]
        public void LinkedSubSessionsJoinTwoClients()
        {
            using (Harness h = new Harness(23144))
            {
                BlockingCollection<CommData> aReceived = new BlockingCollection<CommData>();
                BlockingCollection<CommData> bReceived = new BlockingCollection<CommData>();
                Client a = h.Connect("a", aReceived);
                Client b = h.Connect("b", bReceived);
                // One call from client a makes a subsession named "link" on both a and b. Data
                // sent on either end arrives in the other client's received collection.
                Assert.True(a.CreateLinkedSubSession("a", "b", "link", out string errMsg), errMsg);
                Assert.True(a.GetSubSession("link", out Session aLink, out errMsg), errMsg);
                Assert.True(b.GetSubSession("link", out Session bLink, out errMsg), errMsg);

                Assert.True(aLink.Send("from a", out errMsg), errMsg);
                Harness.Next(bReceived, d => "from a".Equals(d.deSerialized));
                Assert.True(bLink.Send("from b", out errMsg), errMsg);
                Harness.Next(aReceived, d => "from b".Equals(d.deSerialized));
                a.Close();
                b.Close();
            }
        }

        [Fact]
        public void DisconnectsReachTheOtherEnd()
        {
            using (Harness h = new Harness(23145))
            {
                Client alpha = h.Connect("alpha", new BlockingCollection<CommData>());
                Client beta = h.Connect("beta", new BlockingCollection<CommData>());
                alpha.Close();
                string text = "";
                // The disconnection notice carries its message as root text content, which the
                // empty path reads.
                Harness.Next(h.disconnections).GetTextContent("", ref text);
                Assert.Equal("alpha disconnected.", text);
                // After the notice, the server no longer finds the closed client's session.
                Assert.False(h.server.GetSession("alpha", out Session _, out string _));

                // The result is unused. The call only reaches beta's server session before the
                // server closes.
                h.GetSession("beta");
                h.server.Close();
                // Closing the server must end the remaining client's connection as well.
                Assert.True(Harness.Eventually(() => !beta.Connected()));
            }
        }

        [Fact]
        public void SendThatTheServerResetsReturnsFalse()
        {
            ManualResetEvent gate = new ManualResetEvent(false);
            // This processor blocks on the gate when it gets "stop reading", so the server stops
            // reading from this connection.
            Server server = new Server(data => { if ("stop reading".Equals(data.deSerialized)) gate.WaitOne(); });
            server.Start(IPAddress.Loopback, 23146);
            Assert.True(Harness.Eventually(server.Running));
            Client client = new Client(data => { });
            Assert.True(client.Connect("127.0.0.1", 23146, "alpha", out string errMsg), errMsg);
            Assert.True(client.Send("stop reading", out errMsg), errMsg);

            string sendErr = "";
            // A 20,000,000-byte send runs on another task because it blocks once the socket
            // buffers are full.
            Task<bool> send = Task.Run(() => client.Send(new byte[20000000], out sendErr));
            Thread.Sleep(200);   // the send fills the buffers of a server that reads no more
            Assert.True(server.GetSession("alpha", out Session session, out errMsg), errMsg);
            // A linger of (true, 0) makes Close reset the connection rather than end it
            // gracefully, so the blocked send fails.
            session.GetConnectionSocket().LingerState = new LingerOption(true, 0);
            session.GetConnectionSocket().Close();
            Assert.True(send.Wait(10000), "The send did not return.");
            // The send must come back within 10 seconds with false and a non-empty error.
            Assert.False(send.Result);
            Assert.NotEqual("", sendErr);
            // Releasing the gate unblocks the processor's thread before the server is closed.
            gate.Set();
            server.Close();
        }
    }
}
