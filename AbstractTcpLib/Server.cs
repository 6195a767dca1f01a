/*
 * Runs a TCP server that accepts connections, registers each client as a named session or as a
 * subsession under a parent, and routes library-internal XML commands separately from application
 * data. Start sets up the listener, and a background thread binds it and loops on BeginAccept,
 * using the allDone event so only one accept is pending at a time. AcceptCallback turns on
 * keep-alive and queues SessionHandler, which reads the first packet as a RegisterSession message
 * and creates the Session. Each Session's callback sends ATcpLib XML to CommandHandler and
 * everything else to the user callBack. CommandHandler updates sessionCollection on disconnects,
 * answers session-list requests, builds linked subsessions and raises the connection,
 * disconnection, notification and file-transfer delegates.
 */
using static AbstractTcpLib.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace AbstractTcpLib
{
    /// <summary>
    /// Listening server holding settings, the listener socket and the table of live sessions;
    /// construct it with the data callback, call Start to begin accepting, and Close to stop
    /// listening and close every top-level session.
    /// </summary>
    public class Server
    {
        /// <summary>
        /// Set by Start(IPAddress, ushort) together with port, and combined into localEndPoint,
        /// which the listener binds to and every Session receives.
        /// </summary>
        private IPAddress address;
        /// <summary>
        /// Set true when ListeningThread begins and false by Close or when the listener fails; the
        /// accept loop tests it once per pass, so Running() reports whether that loop is active.
        /// </summary>
        private bool running = false;
        /// <summary>
        /// When true, every Session is created encrypted regardless of what the client asks for,
        /// and rejection replies sent on the raw socket are encrypted with encryptor.
        /// </summary>
        private bool useEncryption = false;
        /// <summary>
        /// When true, a RegisterSession message must carry a username and password that
        /// UserAuthentication accepts, otherwise the connection is answered "Auth failure." and
        /// closed.
        /// </summary>
        private bool requireLoginOnConnect = false;
        private ushort port;
        private Socket listener;
        private IPEndPoint localEndPoint;
        /// <summary>
        /// Built once in the constructor from psk; used here only for replies written straight to a
        /// socket before any Session exists for it.
        /// </summary>
        private AesEncryptor encryptor;
        private string psk;
        /// <summary>
        /// Holds the message of the exception that ended ListeningThread, since Start returns
        /// before binding happens and cannot report it.
        /// </summary>
        public string lastError = "";
        /// <summary>
        /// Captured in the constructor and handed to GetPackets and to every Session created here.
        /// </summary>
        public Assembly callingAssembly;
        /// <summary>
        /// Receives application data from every session, registration and disconnect messages that
        /// no delegate claimed, and the ListenerException object when listening fails.
        /// </summary>
        private ServerDataCallBack callBack;
        /// <summary>
        /// Created with a reference to this server; SendRequest and CreateRequestProcessor forward
        /// to it, and CommandHandler hands it every incoming "request" and "response" message.
        /// </summary>
        private RequestResponseTransactions.TransactionHandler transactionHandler;

        //--------Asyncchronous Handlers----------------//
        public delegate void ServerDataCallBack(CommData data);


        /// <summary>
        /// Top-level sessions keyed by the id text the client sent in RegisterSession; subsessions
        /// live in their parent's subSessionCollection instead. Written by SessionHandler and
        /// CommandHandler on thread-pool threads, hence the concurrent dictionary.
        /// </summary>
        private ConcurrentDictionary<string, Session> sessionCollection = new ConcurrentDictionary<string, Session>();
        /// <summary>
        /// Optional hooks raised from CommandHandler; when connections, disconnections or
        /// notifications is null, the message falls through to callBack, while a FileTransferSetup
        /// with a null receivingFile is not passed on.
        /// </summary>
        public SessionConnections connections;
        public SessionDisconnections disconnections;
        public GeneralNotifications notifications;
        public ReceivingAFile receivingFile;
        public delegate void SessionConnections(XmlObject xml);
        public delegate void SessionDisconnections(XmlObject xml);
        public delegate void GeneralNotifications(XmlObject xml);
        public delegate void ReceivingAFile(FileTransfer transfer);

        /// <summary>
        /// MemoryStream that records when it has been disposed, so a holder can test IsDisposed
        /// instead of touching a closed stream.
        /// </summary>
        public class MemoryStreamEx : MemoryStream
        {
            public bool IsDisposed { get; set; }

            protected override void Dispose(bool disposing)
            {
                IsDisposed = true;
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Per-connection receive state: a 65535-byte read buffer, a stream collecting incoming
        /// bytes, an expected packet size starting at -1, and a lock object for the data handler.
        /// </summary>
        public class StateObject
        {
            public Socket socket = null;
            public byte[] buffer = new byte[65535];
            public MemoryStreamEx dataIn = new MemoryStreamEx();
            public int expectedPacketSize = -1;
            public object dataHandlerLock = new object();
            public Utilities.HandleDataObject hdo = new Utilities.HandleDataObject();
        }

        /// <summary>
        /// Packs three 4-byte unsigned values (on flag, idle time, probe interval, at offsets 0, 4
        /// and 8 of a 12-byte array) in the layout IOControl expects for KeepAliveValues, with
        /// times in milliseconds. AcceptCallback passes 27500 and 250, so the first probe follows
        /// 27.5 s of silence and repeats every 0.25 s.
        /// </summary>
        private void SetKeepAlive(bool on, uint keepAliveTime, uint keepAliveInterval, ref Socket socket)
        {
            //https://stackoverflow.com/questions/193236/c-sharp-socket-how-to-detect-there-is-a-network-cable-plug-out-event/193671#193671
            int size = Marshal.SizeOf(new uint());

            byte[] keepAlive = new byte[size * 3];

            // Pack the byte array:
            // Turn keepalive on
            Buffer.BlockCopy(BitConverter.GetBytes((uint)(on ? 1 : 0)), 0, keepAlive, 0, size);
            // Set amount of time without activity before sending a keepalive
            Buffer.BlockCopy(BitConverter.GetBytes(keepAliveTime), 0, keepAlive, size, size);
            // Set keepalive interval
            Buffer.BlockCopy(BitConverter.GetBytes(keepAliveInterval), 0, keepAlive, size * 2, size);

            // Set the keep-alive settings on the underlying Socket
            socket.IOControl(IOControlCode.KeepAliveValues, keepAlive, null);

        }
        /// <summary>
        /// Looks only in the top-level sessionCollection; a subsession is reached by getting its
        /// parent here and then calling GetSubSession. The Keys check yields a "not found" message,
        /// while the TryGetValue check catches a session removed by another thread between the two
        /// calls.
        /// </summary>
        public bool GetSession(string sessionId, out Session session, out string errMsg)
        {
            session = null;
            errMsg = "";
            if(!sessionCollection.Keys.Contains(sessionId))
            {
                errMsg = "No session found with the sessionId '" + sessionId + "'";
                return false;
            }

            if(!sessionCollection.TryGetValue(sessionId, out session))
            {
                errMsg = "Could not retrieve the session from the session collection.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Records settings, builds encryptor from psk with fixed remaining parameters, and creates
        /// the transaction handler; nothing touches the network until Start is called.
        /// </summary>
        public Server(ServerDataCallBack callBack, bool useEncryption = false, bool requireLoginOnConnect = false, string psk = "123456789!AbCdEf")
        {
            this.callBack = callBack;
            this.psk = psk;
            this.useEncryption = useEncryption;
            this.requireLoginOnConnect = requireLoginOnConnect;
            // GetCallingAssembly returns the assembly containing the code that invoked this
            // constructor.
            callingAssembly = Assembly.GetCallingAssembly();
            encryptor = new AesEncryptor(psk, "Kosher", "SHA1", 1, "OFRna73m*aze01xY", 256);
            transactionHandler = new RequestResponseTransactions.TransactionHandler(this);
        }

        /// <summary>
        /// Picks a local address with Utilities.GetLocalIpAddress and listens on the default port
        /// 22490; throws immediately if no address is found.
        /// </summary>
        public bool Start()
        {
            IPAddress ip = null;
            Utilities.GetLocalIpAddress(ref ip);
            if(ip == null)
            {
                throw new Exception("No IP Addresses found to listen on!");
            }
            return Start(ip);
        }

        /// <summary>
        /// The socket is created for IPv4 (InterNetwork), so the address must be IPv4. Returns true
        /// as soon as the listening thread is started; Bind and Listen run on that thread, and
        /// their failures arrive later through callBack and lastError.
        /// </summary>
        public bool Start(IPAddress address, ushort port = 22490)
        {
            this.address = address;
            this.port = port;
            listener = new Socket(AddressFamily.InterNetwork,
                                      SocketType.Stream, ProtocolType.Tcp);
            localEndPoint = new IPEndPoint(address, port);

            new Thread(ListeningThread).Start();
            return true;
        }


        public bool Running()
        {
            return running;
        }
        /// <summary>
        /// Clears running before closing the listener so the accept loop exits once the pending
        /// accept completes; errors from closing the listener are ignored. Only top-level sessions
        /// are closed here, and the collection is emptied afterwards.
        /// </summary>
        public void Close()
        {
            running = false;
            try
            {
                listener.Close();
            }
            catch (Exception)
            {
            }
            foreach (Session s in sessionCollection.Values)
            {
                s.Close();
            }
            sessionCollection.Clear();
        }
        //Thread signal.
        public static ManualResetEvent allDone = new ManualResetEvent(false);
        /// <summary>
        /// Binds, listens with a backlog of 100, then each pass resets allDone, starts one
        /// BeginAccept and blocks until AcceptCallback sets allDone. Any exception ends the loop,
        /// stores the message in lastError and sends a ListenerException object marked
        /// internal="Exception" straight to callBack under session id "localServer", bypassing
        /// CommandHandler and the notifications delegate. Note allDone is static, so every Server
        /// instance in the process shares it.
        /// </summary>
        private void ListeningThread()
        {
            running = true;
            try
            {

                listener.Bind(localEndPoint);
                listener.Listen(100);

                while (running)
                {
                    // Set the event to nonsignaled state.
                    allDone.Reset();

                    // Start an asynchronous socket to listen for connections.
                    try
                    {
                        listener.BeginAccept(
                            new AsyncCallback(AcceptCallback),
                            listener);
                    }
                    catch (Exception e)
                    {
                        // Rethrown as a plain Exception carrying only the message, which the outer
                        // catch turns into the ListenerException callback.
                        throw new Exception(e.Message);
                    }


                    // Wait until a connection is made before continuing.
                    allDone.WaitOne();
                }
                // Reached only after Close has cleared running and a final accept has woken the
                // wait.
                running = false;
            }
            catch (Exception e)
            {
                lastError = e.Message;
                running = false;
                XmlObject o = new XmlObject("ListenerException");
                o.AddAttribute("internal", "Exception");
                o.AddTextContent("AbstractTcpLib encountered an error while listening for connections. The error message returned is: " + e.Message);
                callBack(new CommData(o, "localServer"));
            }
        }

        /// <summary>
        /// Sets allDone first so the listening thread can start the next accept while this
        /// connection is set up. If EndAccept throws, for example because Close disposed the
        /// listener, the connection attempt is dropped silently; otherwise keep-alive is enabled
        /// and SessionHandler runs on the thread pool.
        /// </summary>
        public void AcceptCallback(IAsyncResult ar)
        {
            // Signal the main thread to continue.
            allDone.Set();

            // Get the socket that handles the client request.
            Socket s;
            try
            {
                Socket listener = (Socket)ar.AsyncState;
                s = listener.EndAccept(ar);
            }
            catch (Exception e)
            {
                return;
            }
            SetKeepAlive(true, 27500, 250, ref s);
            ThreadPool.QueueUserWorkItem((o) => SessionHandler(s));

        }

        /// <summary>
        /// Dispatches internal ATcpLib XML for a session. Messages marked handled="true" are
        /// dropped, "request" and "response" go to transactionHandler, and the rest pass through a
        /// chain of independent type and cmd checks. A check that fully handles its message
        /// returns; otherwise the message continues to the final FileTransferSetup test, whose else
        /// branch is the only route to callBack.
        /// </summary>
        private void CommandHandler(string sessionId, XmlObject xml)
        {

            string type = xml.GetAttribute("", "internal");
            string cmd = xml.GetAttribute("", "cmd");
            bool handled = xml.GetAttribute("", "handled").ToLower().Equals("true");

            //requests and responses are a special internal type. AbstractTcpLib handles all of the logic associated with those, so rather than notify
            //the calling client about them, we just return.
            if(handled)
            {
                return;
            }
            if (type.Equals("request"))
            {
                string req;
                transactionHandler.HandleRequest(xml, out req);
            }
            else if (type.Equals("response"))
            {
                string res;
                transactionHandler.HandleResponse(xml, out res);
            }
            else
            {
                //Notify on host and client connection.
                if (type.Equals("SendSessionList"))
                {
                    //client should clear this session's session collection, and repopulate it with the sessionIds we put in the SendSessionList cmd.
                    foreach(string s in sessionCollection.Keys)
                    {
                        if(!sessionId.Equals(s))
                        {
                            xml.AddTextContent(s);
                        }
                    }
                    if (GetSession(sessionId, out Session session, out string errMsg))
                    {
                        session.Send(xml, out errMsg, true);
                        return;
                    }
                }
                if (type.Equals("disconnected"))
                {
                    //Special logic: if this thread is a subsession, don't remove this session from the session collection.
                    //Instead, close the individual subsession, but not the parent session.
                    if(sessionId.Contains("\\"))
                    {
                        string subSessionName = sessionId.Split('\\')[1];
                        string parentSessionId = sessionId.Split('\\')[0];
                        if(sessionCollection.TryGetValue(parentSessionId, out Session s))
                        {
                            s.CloseSubSession(subSessionName, out string err);
                        }
                    }
                    else
                    {
                        sessionCollection.TryRemove(sessionId, out Session removedSession);
                    }
                    // Rewrites the message as a Notification naming the id, so the disconnections
                    // delegate or callBack receives readable text.
                    xml.AddAttribute("cmd", "Notification");
                    xml.AddTextContent(sessionId + " disconnected.");
                }

                if (type.Equals("disconnected"))
                {
                    if (disconnections != null)
                    {
                        disconnections.Invoke(xml);
                        return;
                    }
                }

                // Tested on cmd rather than type; SessionHandler passes each RegisterSession
                // message here after registering, which is how the connections delegate is raised.
                if (cmd.Equals("RegisterSession"))
                {
                    if (connections != null)
                    {
                        connections.Invoke(xml);
                        return;
                    }
                }
                if (type.Equals("Exception"))
                {
                    if(notifications != null)
                    {
                        notifications.Invoke(xml);
                        return;
                    }
                }

                // Run on the thread pool because CreateLinkedSubSession blocks until both sessions
                // finish setting up. The outcome is written as status and errorMessage attributes
                // and sent back to the requesting session. No return follows, so the same message
                // also reaches callBack through the else below.
                if(type.Equals("CreateLinkedSubSession"))
                {

                    ThreadPool.QueueUserWorkItem((o) => {
                        bool result = CreateLinkedSubSession(xml, out string err3);
                        xml.AddAttribute("status", result.ToString());
                        xml.AddAttribute("errorMessage", err3);
                       if(!sessionCollection.TryGetValue(sessionId, out Session originatingSession))
                        {
                            xml.AddAttribute("status", "false");
                            xml.AddAttribute("errorMessage", "CreateLinkedSubSessionFailure: Could not get Session '" + sessionId + "' from the collection. Because" +
                                                             " of this, the remote machine could not be notified about the status of linked subsession " + xml.GetAttribute("", "SubSessionName") + "'s creation.");
                        }
                        else
                        {
                            //Let the calling machine know whether the subsession creation was successful.
                            originatingSession.Send(xml, out err3, true);
                        }
                     });
                }

                if (type.Equals("FileTransferSetup"))
                {
                    // The id has the form session\sub; the pattern matches one backslash, so
                    // "alpha\files" gives fSessionId "alpha" and id "files". The parent is looked
                    // up first, then its subsession, whose current file transfer is passed to
                    // receivingFile.
                    string id = xml.GetAttribute("", "id");
                    string fSessionId = Regex.Split(id, @"\\")[0];
                    id = Regex.Split(id, @"\\")[1];
                    if (GetSession(fSessionId, out Session originatingSession, out string errMsg))
                    {
                        if (originatingSession.GetSubSession(id, out originatingSession, out errMsg))
                        {
                            receivingFile?.Invoke(originatingSession.GetCurrentFileTransfer());
                        }
                    }
                }

                else callBack(new CommData(xml, sessionId));
            }
        }

        /// <summary>
        /// Creates a subsession named SubSessionName inside both Session1Name and Session2Name in
        /// parallel, using the message's text content as finalPsk, then links the two. Each worker
        /// closes any existing subsession of that name, creates a fresh one and fetches it. The
        /// caller polls until both workers report; if either failed, both error texts are joined by
        /// a newline and any subsession made is removed and closed.
        /// </summary>
        private bool CreateLinkedSubSession(XmlObject o, out string errMsg)
        {
            DateTime start = DateTime.Now;
            string session1em = "";
            string session2em = "";
            string Session1Name = o.GetAttribute("", "Session1Name");
            string Session2Name = o.GetAttribute("", "Session2Name");
            string subSessionName = o.GetAttribute("", "SubSessionName");
            string finalPsk = "";
            bool session1Status = true;
            bool session2Status = true;
            bool session1Complete = false;
            bool session2Complete = false;
            Session session1 = null;
            Session session2 = null;
            errMsg = "";

            o.GetTextContent("", ref finalPsk);
            //set up subsession
            ThreadPool.QueueUserWorkItem((z) => {
                if (!sessionCollection.TryGetValue(Session1Name, out session1))
                {
                    session1em = "CreateLinkedSubSession failed: " + Session1Name + " does not exist in the collection.";
                    session1Status = false;
                    session1Complete = true;
                }
                else
                {
                    session1.CloseSubSession(subSessionName, out string errMsg3);
                    // On success GetSubSession overwrites session1 with the new subsession, so
                    // from here on session1 no longer refers to the parent.
                    if (!session1.CreateSubSession(subSessionName, out session1em, finalPsk))
                    {
                        session1em = "Could not create subsession: " + subSessionName + " in " + session1.GetSessionId() + ". The error returned is: " + session1em;
                        session1Status = false;
                        session1Complete = true;
                    }
                    else if (!session1.GetSubSession(subSessionName, out session1, out session1em))
                    {
                        session1em = "Could not get the newly created SubSession: " + Session1Name + "\\" + subSessionName + ". The error returned is: " + session1em;
                        session1Status = false;
                        session1Complete = true;
                    }
                    else
                    {
                        session1Status = true;
                        session1Complete = true;
                    }

                }
    });
            ThreadPool.QueueUserWorkItem((z) =>
           {
               if (!sessionCollection.TryGetValue(Session2Name, out session2))
               {
                   session2em = "CreateLinkedSubSession failed: " + Session2Name + " does not exist in the collection.";
                   session2Status = false;
                   session2Complete = true;
               }
               else
               {
                   session2.CloseSubSession(subSessionName, out string errMsg3);
                   if (!session2.CreateSubSession(subSessionName, out session2em, finalPsk))
                   {
                       session2em = "Could not create subsession: " + subSessionName + " in " + session2.GetSessionId() + ". The error returned is: " + session2em;
                       session2Status = false;
                       session2Complete = true;
                   }
                   else if (!session2.GetSubSession(subSessionName, out session2, out session2em))
                   {
                       session2em = "Could not get the newly created SubSession: " + Session2Name + "\\" + subSessionName + ". The error returned is: " + session2em;
                       session2Status = false;
                       session2Complete = true;
                   }
                   else
                   {
                       session2Status = true;
                       session2Complete = true;
                   }

               }
           });
            // Polls every millisecond with no time limit; it ends only when both workers have set
            // their Complete flag, which every branch of each worker does.
            while (!session2Complete || !session1Complete)
            {
                Thread.Sleep(1);
            }
            if (!session1Status || !session2Status)
            {
                errMsg = session1em + Environment.NewLine + session2em;
                //Remove any leftover subsession Created.
                try
                {

                    // The parents are fetched again because session1 and session2 may by now hold
                    // the subsessions or be null; TryRemove then reuses the variable for the
                    // removed subsession before closing it.
                    if (sessionCollection.TryGetValue(Session1Name, out session1))
                    {
                        if (session1.subSessionCollection.TryRemove(subSessionName, out session1))
                        {
                            session1.Close();
                        }
                    }
                }
                catch (Exception) { }
                try
                {
                    if (sessionCollection.TryGetValue(Session2Name, out session2))
                    {
                        if (session2.subSessionCollection.TryRemove(subSessionName, out session2))
                        {
                            session2.Close();
                        }
                    }
                }
                catch (Exception) { }
                return false;
            }
            //link respective subsessions
            session1.Link(ref session2);
            session2.Link(ref session1);
            return true;
        }

        /// <summary>
        /// Handles one accepted socket on a thread-pool thread. GetPackets is given a callback that
        /// accepts only a RegisterSession message as the first packet, then either creates a
        /// Session or subsession, or sends an error reply and closes the socket. The method then
        /// waits up to 6 seconds for that callback to set sessionAccepted or sessionRejected.
        /// </summary>
        private void SessionHandler(Socket socket) // in its own thread.
        {

            bool sessionAccepted = false;
            bool sessionRejected = false;
            if (socket == null)
            {
                return;
            }
                // The first connect for each client should be a register session command. Read that.
            Utilities.GetPackets(socket,
                new ServerDataCallBack(
                    (CommData data) =>
                    {
                        if (data.deSerialized.GetType() == typeof(XmlObject))
                        {
                            XmlObject o = (XmlObject)data.deSerialized;
                            // Anything other than an ATcpLib RegisterSession message closes the
                            // socket with no reply.
                            if (o.Name.Equals("ATcpLib") && o.GetAttribute("", "cmd").Equals("RegisterSession"))
                            {
                                string sessionId = "";


                                string sessionType = o.GetAttribute("", "type");
                                // Only the exact text "True" counts; the session is encrypted if
                                // either the client asks for it or useEncryption is set.
                                bool sessionEncrypted = o.GetAttribute("", "EncryptSession").Equals("True");
                                o.GetTextContent("", ref sessionId);
                                data.sessionId = sessionId;
                                // An empty or whitespace id, or one already in sessionCollection,
                                // skips registration and ends in the "Duplicate session." reply
                                // below. A subsession id like "alpha\files" passes this test,
                                // because the table holds only top-level ids such as "alpha".
                                if (!sessionId.Trim().Equals("") && !sessionCollection.Keys.Contains(sessionId))
                                {
                                    // Credentials are read even when login is not required, and
                                    // are handed to the new Session either way.
                                    LogIn login = new LogIn(o.GetAttribute("", "username"), o.GetAttribute("", "password"));
                                    if (requireLoginOnConnect)
                                    {
                                        //Log in using supplied credentials
                                        if (login.GetUsername().Equals("") || !UserAuthentication.IsAuthenticated(login.GetUsername(), login.GetPassword(), true))
                                        {
                                            sessionRejected = true;
                                            // Each rejection sends its reply, waits 100 ms to give
                                            // the packet time to leave, then closes the socket.
                                            socket.Send(Utilities.CreatePacket(Utilities.GetInternalObj("Auth failure.", ""), encryptor, useEncryption));
                                            Thread.Sleep(100);
                                            socket.Close();
                                            return;
                                        }

                                    }
                                    // Set before the type is checked, so an invalid-type rejection
                                    // below does not also trigger the "Duplicate session." reply.
                                    sessionAccepted = true;
                                    if (sessionType.Equals("Session"))
                                    {
                                        // The new Session's callback sends ATcpLib XML to
                                        // CommandHandler under the id carried by each message and
                                        // passes all other data to callBack; the subsession below
                                        // uses the same routing.
                                        if (sessionCollection.TryAdd(sessionId, new Session(new ServerDataCallBack((CommData comm) =>
                                    {
                                        if (comm.deSerialized.GetType() == typeof(XmlObject) && ((XmlObject)comm.deSerialized).Name.Equals("ATcpLib"))
                                        {
                                            CommandHandler(comm.sessionId, (XmlObject)comm.deSerialized);
                                        }
                                        else
                                        {
                                            callBack(comm);
                                        }

                                    }), socket, localEndPoint, sessionId, callingAssembly, sessionEncrypted || useEncryption, psk, login, true)))
                                        {
                                            // After the SessionRegistered reply, the registration
                                            // message itself goes to CommandHandler so the
                                            // connections delegate, or callBack, learns of the new
                                            // session.
                                            sessionCollection[sessionId].Send(Utilities.GetInternalObj("SessionRegistered", ""), out string regErr, true);
                                            CommandHandler(data.sessionId, (XmlObject)data.deSerialized);
                                            return;
                                        }
                                    }
                                    else if (sessionType.Equals("SubSession"))
                                    {
                                        // For "alpha\files" the subsession name is "files" and
                                        // sessionId becomes "alpha", the parent to look up.
                                        string subSessionName = Regex.Split(sessionId, @"\\")[1];
                                        string finalPsk = "";
                                        sessionId = Regex.Split(sessionId, @"\\")[0];

                                        //Get the finalPsk from our remote machine, if a finalPsk non-null exists.
                                        if (o.GetXmlObject("ATcpLib/finalPsk", ref o))
                                        {
                                            o.GetTextContent("", ref finalPsk);
                                            o = o.parent;
                                        }

                                        if (sessionCollection.TryGetValue(sessionId, out Session originalSession))
                                        {
                                            // A subsession name already present under the parent
                                            // is rejected as a duplicate.
                                            if (originalSession.subSessionCollection.Keys.Contains(subSessionName))
                                            {
                                                sessionRejected = true;
                                                socket.Send(Utilities.CreatePacket(Utilities.GetInternalObj("Duplicate session.", ""), encryptor, useEncryption));
                                                Thread.Sleep(100);
                                                socket.Close();
                                                return;
                                            }
                                            // Registered under the full id parent\sub and given
                                            // finalPsk; the parent's collection and id are
                                            // recorded on it.
                                            Session newSession = new Session(new ServerDataCallBack((CommData comm) =>
                                        {
                                            if (comm.deSerialized.GetType() == typeof(XmlObject) && ((XmlObject)comm.deSerialized).Name.Equals("ATcpLib"))
                                            {
                                                CommandHandler(comm.sessionId, (XmlObject)comm.deSerialized);
                                            }
                                            else
                                            {
                                                callBack(comm);
                                            }

                                        }), socket, localEndPoint, sessionId + @"\" + subSessionName, callingAssembly, sessionEncrypted || useEncryption, psk, login, true, finalPsk)
                                            {
                                                parentSubSessionCollection = originalSession.subSessionCollection,
                                                parentId = originalSession.GetSessionId()
                                            };
                                            // If another thread added the same name first, the new
                                            // session is closed and the client told it could not
                                            // be added.
                                            if (!(originalSession.subSessionCollection.TryAdd(subSessionName, newSession)))
                                            {
                                                newSession.Close();
                                                sessionRejected = true;
                                                socket.Send(Utilities.CreatePacket(Utilities.GetInternalObj("Could not add to the subsession collection.", ""), encryptor, useEncryption));
                                                Thread.Sleep(100);
                                                socket.Close();
                                                return;
                                            }
                                            newSession.Send(Utilities.GetInternalObj("SessionRegistered", ""), out string regErr, true);
                                            sessionRejected = false;
                                            sessionAccepted = true;
                                            // Passed with the full parent\sub id so CommandHandler
                                            // reports the subsession's registration.
                                            CommandHandler(sessionId + @"\" + subSessionName, o);
                                        }
                                        else
                                        {
                                            sessionRejected = true;
                                            socket.Send(Utilities.CreatePacket(Utilities.GetInternalObj("Parent session doesn't exist.", ""), encryptor, useEncryption));
                                            Thread.Sleep(100);
                                            socket.Close();
                                        }
                                    }
                                    else
                                    {
                                        sessionRejected = true;
                                        socket.Send(Utilities.CreatePacket(Utilities.GetInternalObj("Communication error: Invalid type.", ""), encryptor, useEncryption));
                                        Thread.Sleep(100);
                                        socket.Close();
                                    }

                                }
                                if (!sessionAccepted)
                                {
                                    sessionRejected = true;
                                    socket.Send(Utilities.CreatePacket(Utilities.GetInternalObj("Duplicate session.", ""), encryptor, useEncryption));
                                    Thread.Sleep(100);
                                    socket.Close();
                                }
                            }
                            else
                            {
                                sessionRejected = true;
                                socket.Close();
                            }
                        }
                        else
                        {
                            sessionRejected = true;
                            socket.Close();
                        }

                    }), true, useEncryption, encryptor, callingAssembly);
            // Bounds the wait at 6 seconds; the loop only delays the return of this method.
            DateTime endtime = DateTime.Now.AddSeconds(6);
            while(!sessionAccepted && !sessionRejected && DateTime.Now < endtime)
            {
                Thread.Sleep(1);
            }

        }
        /// <summary>
        /// Forwards to transactionHandler; the reply arrives as a "response" message, which
        /// CommandHandler passes back to it for matching.
        /// </summary>
        public bool SendRequest(string type, Session session, object request, RequestResponseTransactions.TransactionHandler.ResponseHandler handleResponse, RequestResponseTransactions.TransactionHandler.TimeoutHandler handleTimeout = null, uint timeoutMs = 0)
        {
            return transactionHandler.SendRequest(type, session, request, handleResponse, handleTimeout, timeoutMs);
        }

        /// <summary>
        /// Registers a processor for one request type; incoming "request" messages reach it through
        /// CommandHandler and transactionHandler.HandleRequest.
        /// </summary>
        public bool CreateRequestProcessor(string type, RequestResponseTransactions.TransactionHandler.RequestProcessor processor, out string errMsg)
        {
            return transactionHandler.CreateRequestProcessor(type, processor, out errMsg);
        }
    }
}
