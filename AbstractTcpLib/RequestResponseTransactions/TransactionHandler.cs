/*
 * Matches requests to their responses over sessions. SendRequest stores each outgoing request in a
 * concurrent map under a new GUID. The entry stays there until a response with that id arrives, a
 * timeout fires or the send fails, and the response callback then runs on the thread pool.
 * Incoming requests are looked up by their type in a second map of registered processors and run
 * on the thread pool. Any response a processor sets goes back as an "ATcpLib" XML message with the
 * same id, session id and type, through the server's sessions if a server was given, otherwise
 * through the client.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace AbstractTcpLib.RequestResponseTransactions
{
    [Serializable]

    public class TransactionHandler
    {


        /// <summary>
        /// Registered request processors keyed by request type; TryAdd means only one processor can
        /// exist per type.
        /// </summary>
        private ConcurrentDictionary<string, Transaction> transactionQueue = new ConcurrentDictionary<string, Transaction>();
        public delegate void RequestProcessor(Transaction t, object request);
        public delegate void ResponseHandler(object o);
        public delegate void TimeoutHandler();

        /// <summary>
        /// Pending outgoing requests keyed by request id; an entry leaves on response, timeout or
        /// cancel.
        /// </summary>
        private ConcurrentDictionary<string, Request> RequestQueue;
        private Server server;
        private Client client;
        /// <summary>
        /// Shared by all SendRequest calls and overwritten through the out parameter of each send,
        /// so after a successful send it holds an empty string.
        /// </summary>
        private string requestFailureMsg;

        public TransactionHandler(Server server)
        {
            this.server = server;
            this.RequestQueue = new ConcurrentDictionary<string, Request>();
        }

        public TransactionHandler(Client client)
        {
            this.client = client;
            this.RequestQueue = new ConcurrentDictionary<string, Request>();
        }


        /// <summary>
        /// The request is added to the queue before it is sent, so a quick response can still find
        /// it by id. If timeoutMs is 0 or handleTimeout is null, no timeout runs and the entry
        /// stays until a response arrives. On send failure, Cancel wakes the timeout worker and
        /// removes the entry.
        /// </summary>
        public bool SendRequest(string type, Session session, object request, ResponseHandler handleResponse, TimeoutHandler handleTimeout = null, uint timeoutMs = 0)
        {
            Request req = new Request(type, handleResponse, handleTimeout, timeoutMs);
            if (!RequestQueue.TryAdd(req.GetRequestId(), req))
            {
                requestFailureMsg = "Could not add this new request to the RequestQueue!";
                return false;
            }
            // Gives the Request a way to take itself out of the handler's queue on timeout or
            // cancel without holding the handler.
            req.removeRequest = () => {
                Request reqOut;
                this.RequestQueue.TryRemove(req.GetRequestId(), out reqOut); };
            if (req.Send(session, request, out requestFailureMsg))
                return true;
            req.Cancel();
            return false;
        }

        [Serializable]
        private class Request
        {
            public delegate void RemoveRequest();
            public string errMsg;
            public RemoveRequest removeRequest;


            private string requestId;
            private string type;
            private ResponseHandler handleResponse;
            private TimeoutHandler handleTimeout;
            private uint timeoutMs;

            private object request;
            private string sessionId;
            private XmlObject q;
            private bool complete;
            private bool cancel;
            private object threadLock;
            private ManualResetEvent timeoutWait;

            /// <summary>
            /// Each request gets a new GUID as its id, which the response must echo in its "id"
            /// attribute.
            /// </summary>
            public Request(string type, ResponseHandler responseHandler, TimeoutHandler timeoutHandler = null, uint timeoutMs = 0)
            {
                this.timeoutWait = new ManualResetEvent(false);
                this.requestId = System.Guid.NewGuid().ToString();
                this.handleResponse = responseHandler;
                this.handleTimeout = timeoutHandler;
                this.timeoutMs = timeoutMs;
                this.type = type;
                this.complete = false;
                this.cancel = false;
                this.threadLock = new object();
            }

            public bool Send(Session session, object request, out string errMessag)
            {
                errMessag = "";
                this.request = request;
                // Uses the session id as is if it already has a backslash or the session has no
                // parent; otherwise builds "parent\child". For example, parentId "A" and id "B"
                // give "A\B", which HandleRequest splits back into session and sub-session.
                this.sessionId = session.GetSessionId().Contains("\\") || session.parentId == null ? session.GetSessionId() : session.parentId + "\\" + session.GetSessionId();

                this.q = new XmlObject("ATcpLib");
                this.q.AddAttribute("internal", "request");
                this.q.AddAttribute("id", this.requestId);
                this.q.AddAttribute("sessionId", this.sessionId);
                this.q.AddAttribute("type", this.type);
                this.q.content.Add(new KeyValuePair<XmlObjectType, object>(XmlObjectType.Text, request));

                // The timeout worker is queued before the send, so it is already counting even
                // when the send blocks.
                if (timeoutMs > 0 && this.handleTimeout != null)
                {
                    ThreadPool.QueueUserWorkItem(Timeout);
                }
                if (!session.Send(this.q, out errMessag, true))
                {
                    errMessag = "Could not send query: " + errMessag;
                    this.errMsg = errMessag;
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Waits up to timeoutMs, or less if a response or Cancel sets the event. Whichever of
            /// response, timeout or cancel first sets complete under the lock wins; a later one
            /// finds complete true and does nothing. Exceptions from the timeout callback are
            /// swallowed.
            /// </summary>
            private void Timeout(object o)
            {
                timeoutWait.Reset();
                timeoutWait.WaitOne((int)timeoutMs);
                lock(threadLock)
                {
                    if (!complete)
                    {
                        complete = true;
                        RemoveFromQueue();
                        try
                        {
                            if (!cancel)
                            {
                                this.handleTimeout();
                            }
                        } catch(Exception)
                        { }
                    }
                }
            }

            /// <summary>
            /// Under the lock, marks the request done and cancelled so the timeout worker neither
            /// fires nor calls handleTimeout, and releases its wait early.
            /// </summary>
            public void Cancel()
            {
                lock(threadLock)
                {
                    cancel = true;
                    complete = true;
                    timeoutWait.Set();
                    this.RemoveFromQueue();
                }
            }

            /// <summary>
            /// Does nothing when no removal hook has been set.
            /// </summary>
            private bool RemoveFromQueue()
            {
                if (this.removeRequest != null)
                    this.removeRequest();
                return true;
            }

            public string GetSessionId()
            {
                return this.sessionId;
            }

            public string GetRequestId()
            {
                return this.requestId;
            }

            /// <summary>
            /// A response arriving after the timeout has completed the request is dropped. The
            /// payload is the first content entry, and the user callback runs on the thread pool.
            /// Its exception message is kept in errMsg instead of propagating.
            /// </summary>
            public void ResponseHandler(XmlObject xml)
            {
                lock(threadLock)
                {
                    if (!complete)
                    {
                        complete = true;
                        timeoutWait.Set();
                    }
                    else
                        return;
                }
                object o = xml.content[0].Value;
                ThreadPool.QueueUserWorkItem(new WaitCallback(x => {
                    try
                    {
                        handleResponse(o); } catch (Exception t)
                     { errMsg = t.Message; } }), o);
            }
        }

        [Serializable]
        public class Transaction
        {
            public string type;
            public RequestProcessor processor;
            private object response;

            public Transaction(string type, RequestProcessor processor)
            {
                this.processor = processor;
                this.type = type;
            }

            public void Respond(object response)
            {
                this.response = response;
            }

            public object GetResponse()
            {
                return this.response;
            }
        }

        

        /// <summary>
        /// Takes the pending request out by the message's "id"; an unknown or already removed id
        /// (for example after a timeout) returns false. Completion then runs on the thread pool, so
        /// this returns before the callback runs.
        /// </summary>
        public bool HandleResponse(XmlObject xml, out string errMsg)
        {
            errMsg = "";
            string type = xml.GetAttribute("", "type");
            string sessionId = xml.GetAttribute("", "sessionId");
            string requestId = xml.GetAttribute("", "id");
            Request request;

            if (!this.RequestQueue.TryRemove(requestId, out request))
            {
                errMsg = "Request not found in the RequestQueue. The response can not be processed.";
                return false;
            }
            ThreadPool.QueueUserWorkItem(new WaitCallback(xmlo => request.ResponseHandler((XmlObject)xmlo)), xml);
            return true;
        }

        /// <summary>
        /// Returns true once the work is queued. Failures inside the worker (processor exception,
        /// null response, missing session, failed send) are silent, and the caller is not told.
        /// </summary>
        public bool HandleRequest(XmlObject xml, out string errMsg)
        {
            errMsg = "";
            string type = xml.GetAttribute("", "type");
            string sessionId = xml.GetAttribute("", "sessionId");
            string requestId = xml.GetAttribute("", "id");
            Session session = null;
            Transaction transaction;
            // The registered Transaction is only a template; the worker builds a fresh one per
            // request.
            if (!transactionQueue.TryGetValue(type, out transaction))
            {
                errMsg = "There is no Query Processor of this type (" + type + ") prepared. This query can not be handled, and will be ignored.";
                return false;
            }
            if (xml.content.Count == 0)
            {
                errMsg = "No query data found.";
                return false;
            }
            object request = xml.content[0].Value;
            ThreadPool.QueueUserWorkItem(new WaitCallback(x => {
                string errorMessage;
                Transaction reply = new Transaction(type, transaction.processor);   //one for each request, so that no other request's response is sent
                // An exception thrown by the processor ends the work without sending a reply.
                try
                {
                    reply.processor(reply, request);
                }
                catch (Exception)
                {
                    return;
                }
                if (reply.GetResponse() == null)
                    return;
                // The reply echoes the request id, session id and type so the sender's
                // HandleResponse can find its pending entry.
                XmlObject q = new XmlObject("ATcpLib");
                q.AddAttribute("internal", "response");
                q.AddAttribute("id", requestId);
                q.AddAttribute("sessionId", sessionId);
                q.AddAttribute("type", type);
                q.content.Add(new KeyValuePair<XmlObjectType, object>(XmlObjectType.Text, reply.GetResponse()));
                // Splits "A\B" into session "A" and sub-session "B"; an id without a backslash
                // gives sub-session "" and keeps the whole id as the session.
                string subSessionId = sessionId.Contains("\\") ? sessionId.Split('\\')[1] : "";
                sessionId = sessionId.Contains("\\") ? sessionId.Split('\\')[0] : sessionId;
                // The server side looks up the session by id, then the sub-session if one is
                // named. The client side sends directly, or through a sub-session.
                if (server != null)
                {
                    if (subSessionId.Equals(""))
                    {
                        if (server.GetSession(sessionId, out session, out errorMessage))
                        {
                            if (session.Send(q, out errorMessage, true))
                                return;
                        }
                    }
                    else
                    {

                        if (server.GetSession(sessionId, out session, out errorMessage))
                        {
                            if (session.GetSubSession(subSessionId, out session, out errorMessage))
                            {
                                if (session.Send(q, out errorMessage, true))
                                    return;
                            }
                        }
                    }
                }
                else
                {
                    if (subSessionId.Equals(""))
                    {
                        // With no sub-session, the client replies on its own connection and
                        // ignores the result.
                        client.Send(q, out errorMessage, true);
                    }
                    else
                    {

                        if (client.GetSubSession(subSessionId, out session, out errorMessage))
                        {
                            if (session.Send(q, out errorMessage, true))
                                return;
                        }
                    }
                }
            }), null);
            return true;
        }

        /// <summary>
        /// A second registration for the same type fails and leaves the first processor in place.
        /// </summary>
        public bool CreateRequestProcessor(string type, RequestProcessor processor, out string errMsg)
        {
            Transaction transaction = new Transaction(type, processor);
            errMsg = "";
            if (!transactionQueue.TryAdd(type, transaction))
            {
                errMsg = "Could not add this transaction to the queue!";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the message from the most recent SendRequest call, not necessarily the one the
        /// caller made.
        /// </summary>
        public string GetRequestFailureInfo()
        {
            return this.requestFailureMsg;
        }

    }



}
