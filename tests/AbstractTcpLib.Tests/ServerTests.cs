/*
 * Exercises the plain server path through Harness. One test connects, sends both ways and has a
 * duplicate id refused. Another writes two packets in a single socket send and expects the client
 * to split them apart. The last checks refusals that happen before any session exists: an id
 * containing a backslash, and a second server started on a port already in use.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using AbstractTcpLib;
using Xunit;
using static AbstractTcpLib.Core;

namespace AbstractTcpLib.Tests
{
    public class ServerTests
    {
        [Fact]
        public void ClientConnectsAndSendsAndDuplicateIdIsRefused()
        {
            using (Harness h = new Harness(23101))
            {
                BlockingCollection<CommData> received = new BlockingCollection<CommData>();
                Client client = h.Connect("alpha", received);
                // The connection callback's XmlObject names the new session's id.
                Assert.Contains("alpha", Harness.Next(h.connections).ToString(false));
                Assert.True(client.Send("hello", out string errMsg), errMsg);
                CommData data = Harness.Next(h.serverData);
                Assert.Equal("hello", data.deSerialized);
                Assert.Equal("alpha", data.sessionId);
                Assert.True(h.GetSession("alpha").Send("hello back", out errMsg), errMsg);
                // Filters for strings so other data on the client's collection is skipped.
                Assert.Equal("hello back", Harness.Next(received, d => d.deSerialized is string).deSerialized);

                Client duplicate = new Client(received.Add);
                Assert.False(duplicate.Connect("127.0.0.1", h.port, "alpha", out errMsg));
                Assert.Equal("Duplicate session.", errMsg);
                client.Close();
            }
        }

        [Fact]
        public void TwoPacketsInOneReceiveEachCarryTheirOwnData()
        {
            using (Harness h = new Harness(23103))
            {
                BlockingCollection<CommData> received = new BlockingCollection<CommData>();
                Client client = h.Connect("alpha", received);
                // The null encryptor and false give unencrypted packets. Sending them in one call
                // lets both arrive in a single receive.
                byte[] first = Utilities.CreatePacket("first", null, false), second = Utilities.CreatePacket("second", null, false);
                h.GetSession("alpha").GetConnectionSocket().Send(first.Concat(second).ToArray());
                // Each CommData's data equals its packet minus five leading header bytes, so a
                // payload never includes bytes of the neighbouring packet.
                Assert.Equal(first.Skip(5), Harness.Next(received, d => "first".Equals(d.deSerialized)).data);
                Assert.Equal(second.Skip(5), Harness.Next(received, d => "second".Equals(d.deSerialized)).data);
                client.Close();
            }
        }

        [Fact]
        public void BackslashIdIsRefusedAndAPortInUseReachesTheCallback()
        {
            using (Harness h = new Harness(23102))
            {
                Client client = new Client(data => { });
                // The backslash check refuses the id, and the client stays unconnected.
                Assert.False(client.Connect("127.0.0.1", h.port, "alpha\\sub", out string errMsg));
                Assert.Equal("Connection Ids (Session Ids) may not contain the character '\\'", errMsg);
                Assert.False(client.Connected());

                BlockingCollection<CommData> secondData = new BlockingCollection<CommData>();
                Server second = new Server(secondData.Add);
                // The port is held by the harness server, so Start fails. The failure arrives
                // through the data callback as an XmlObject named ListenerException, and Running
                // stays false.
                second.Start(IPAddress.Loopback, h.port);
                Assert.Equal("ListenerException", ((XmlObject)Harness.Next(secondData).deSerialized).Name);
                Assert.False(second.Running());
            }
        }
    }
}
