/*
 * Checks request/response transactions. A named processor is registered on one side, and the other
 * side sends requests to it over a subsession or the main session. Each answer goes to the
 * response callback, and a missing answer goes to the timeout callback. Both callbacks feed one
 * collection, so Next returns whichever outcome came first.
 */
using System.Collections.Concurrent;
using AbstractTcpLib;
using Xunit;
using static AbstractTcpLib.Core;

namespace AbstractTcpLib.Tests
{
    public class TransactionTests
    {
        [Fact]
        public void RequestsAreAnsweredByTheOtherSidesProcessor()
        {
            using (Harness h = new Harness(23161))
            {
                Client client = h.Connect("alpha", new BlockingCollection<CommData>());
                Session clientSub = Harness.CreateSubSession(client, "rr");
                Assert.True(h.GetSession("alpha").GetSubSession("rr", out Session serverSub, out string errMsg), errMsg);
                // The server's "double" processor answers with twice the request, so 21 comes back
                // as 42.
                Assert.True(h.server.CreateRequestProcessor("double", (t, request) => t.Respond((int)request * 2), out errMsg), errMsg);
                // The client also gets a processor, so requests can run from server to client.
                Assert.True(client.CreateRequestProcessor("greet", (t, request) => t.Respond("hello " + request), out errMsg), errMsg);

                BlockingCollection<object> responses = new BlockingCollection<object>();
                Assert.True(client.SendRequest("double", clientSub, 21, responses.Add, () => responses.Add("timeout"), 5000));
                Assert.Equal(42, Harness.Next(responses));
                Assert.True(h.server.SendRequest("greet", serverSub, "server", responses.Add, () => responses.Add("timeout"), 5000));
                Assert.Equal("hello server", Harness.Next(responses));
                // Requests also work over the main session, not only over a subsession.
                Assert.True(h.server.SendRequest("greet", h.GetSession("alpha"), "main", responses.Add, () => responses.Add("timeout"), 5000));
                Assert.Equal("hello main", Harness.Next(responses));
                client.Close();
            }
        }

        [Fact]
        public void RequestWithNoProcessorTimesOut()
        {
            using (Harness h = new Harness(23162))
            {
                Client client = h.Connect("alpha", new BlockingCollection<CommData>());
                Session clientSub = Harness.CreateSubSession(client, "rr");
                BlockingCollection<object> responses = new BlockingCollection<object>();
                // SendRequest returns true even with no processor of that name on the server. The
                // outcome is the timeout callback after 300 ms.
                Assert.True(client.SendRequest("unknown", clientSub, 1, responses.Add, () => responses.Add("timeout"), 300));
                Assert.Equal("timeout", Harness.Next(responses));

                // A processor that answers one request and not the next: the next ends in its timeout too.
                Assert.True(h.server.CreateRequestProcessor("once", (t, request) => { if ((int)request == 1) t.Respond("one"); }, out string errMsg), errMsg);
                // Request 1 gets "one". Request 2 is never answered by the processor, so its 300
                // ms timeout fires instead.
                Assert.True(client.SendRequest("once", clientSub, 1, responses.Add, () => responses.Add("timeout"), 300));
                Assert.Equal("one", Harness.Next(responses));
                Assert.True(client.SendRequest("once", clientSub, 2, responses.Add, () => responses.Add("timeout"), 300));
                Assert.Equal("timeout", Harness.Next(responses));
                client.Close();
            }
        }
    }
}
