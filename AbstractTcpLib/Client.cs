using static AbstractTcpLib.Core;
using AbstractTcpLib.RequestResponseTransactions;
using static AbstractTcpLib.Server;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

namespace AbstractTcpLib
{
    public class Client
    { 
        private delegate void CommandHookHandler(XmlObject xml);
        public  delegate void DataInCallback(CommData data);
        public delegate void ReceivingAFile(FileTransfer transfer);
        private DataInCallback callback;
        private Socket connection;
        private IPAddress address;
        private ushort port;
        private string psk;
        private string defaultPsk;
        private bool useEncryption;
        private string connectionId;
        private ConcurrentDictionary<string, Session> SubSessionCollection = new ConcurrentDictionary<string, Session>();
        private bool registered;
        private AesEncryptor encryptor;
        private CommandHookHandler commandHook;
        private StateObject state;
        public ReceivingAFile receivingAFile;
        public Assembly callingAssembly;
        private LogIn login;
        private TransactionHandler transactionHandler;
        /// <summary>
        /// Client Constructor
        /// Callback to function hanadling incoming data when it is recieved.
        /// </summary>
        /// <param name="callback"></param>
        public Client(DataInCallback callback)
        {
            this.callback = callback;
            // Captured in the constructor so it names the assembly that created the client rather
            // than this library. It is passed to every packet reader and subsession.
            callingAssembly = Assembly.GetCallingAssembly();
            transactionHandler = new TransactionHandler(this);
        }

        /// <summary>
        /// Returns the encryptor in use by the client.
        /// </summary>
        /// <returns></returns>
        public AesEncryptor GetEncryptor()
        {
            return encryptor;
        }

        /// <summary>
        /// Returns a boolean value depending on if the client is connected.
        /// </summary>
        /// <returns></returns>
        public bool Connected()
        {
            if ( connection == null)
                return false;
            return connection.Connected;
        }

        /// <summary>
        /// Returns the connection ID of the client.
        /// </summary>
        /// <returns></returns>
        public string GetConnectionId()
        {
            return connectionId; 
        }

        /// <summary>
        /// Sets up a login to send during the registration process to connect to a session with a required login.
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        public void Login(string username, string password)
        {
            // This only stores the credentials. They are sent with the next Connect or subsession
            // registration.
            login = new LogIn(username, password);
        }

        /// <summary>
        /// Connect with a host name
        /// </summary>
        /// <param name="address"></param>
        /// <param name="port"></param>
        /// <param name="connectionId"></param>
        /// <param name="useEncryption"></param>
        /// <param name="psk"></param>
        /// <returns></returns>
        public bool Connect(string address, ushort port, string connectionId, out string errMsg, bool useEncryption = false, string psk = "123456789!AbCdEf" )
        {
            IPAddress ip = null;
            bool success = false;
            try
            {
                ip = IPAddress.Parse(address);
            } 
            catch ( Exception e )
            {
                errMsg = e.Message;
            }
            if (!success)
            {
                success = Utilities.GetIpAddress(address, out ip, out errMsg);
                if (!success)
                {
                    return false;
                }
            }
            return Connect(ip, port, connectionId, out errMsg, useEncryption, psk);
        }

        /// <summary>
        /// Attempts to connect to a server and sends a request to create a session based on 'connectionId'
        /// </summary>
        /// <param name="address"></param>
        /// <param name="port"></param>
        /// <param name="connectionId"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        public bool Connect(IPAddress address, ushort port, string connectionId, out string errMsg, bool useEncryption = false, string psk = "123456789!AbCdEf" )
        {
            // The backslash separates parent and subsession names in registration text
            // ("parent\sub"), so it cannot appear inside a name.
            if ( connectionId.Contains("\\") )
            {
                errMsg = "Connection Ids (Session Ids) may not contain the character '\\'";
                return false;
            }
            registered = false;
            errMsg = "";
            this.connectionId = connectionId;
            this.address = address;
            this.port = port;
            // The socket is IPv4 only (InterNetwork), so an IPv6 address fails at Connect.
            connection = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            this.psk = psk;
            // The starting key is kept separately because subsessions register with it, not with
            // the key later installed by 'updatepsk'.
            this.defaultPsk = psk;
            this.useEncryption = useEncryption;
            encryptor = new AesEncryptor(this.psk, "Kosher");
             
            ManualResetEvent conComplete = new ManualResetEvent(false);
            conComplete.Reset();
            try
            {
                connection.Connect(address, port);
            }
            catch(Exception e)
            {
                errMsg = e.Message;
                connection.Close();
                return false;
            }
                     
            if ( connection.Connected )
            {
                string registrationError = "";
                bool newPskStatus = false;
                // Registration message: root "ATcpLib", cmd and type attributes, optional
                // credentials, and the session id as text content.
                XmlObject xml = new XmlObject("ATcpLib");
                xml.AddAttribute("cmd", "RegisterSession");
                xml.AddAttribute("type", "Session");
                // Credentials are only sent if Login was called before Connect.
                if (login != null)
                {
                    xml.AddAttribute("username", login.GetUsername());
                    xml.AddAttribute("password", login.GetPassword());
                }
                xml.AddTextContent(connectionId);
                state = new StateObject();
                state.socket = connection;
                // The reader thread is started before the registration request is sent, so the
                // server's reply cannot arrive before anything is listening for it.
                new Thread(delegate () 
                {
                    Utilities.GetPackets( state, delegate (CommData data) {
                        // Packets with no session id are attributed to the main session before
                        // dispatch.
                        if (data.sessionId.Equals(""))
                        {
                            data.sessionId = connectionId;
                        }                        
                        if ( data.deSerialized.GetType() == typeof(XmlObject) && ((XmlObject)data.deSerialized).Name.Equals("ATcpLib") )
                        {
                            XmlObject o = (XmlObject)data.deSerialized;
                            // Messages without an id are stamped with this session's id, so
                            // CommandHandler's comparisons against connectionId (disconnect, key
                            // update) apply to the main session.
                            if (o.GetAttribute("", "id").Equals(""))
                            {
                                o.AddAttribute("id", data.sessionId == "" ? connectionId : data.sessionId);
                            }
                            string sys = o.GetAttribute("", "internal");
                            // The key update is handled before the registration check.
                            // CommandHandler replaces the main encryptor with the key carried in
                            // this message.
                            if ( sys == "updatepsk")
                            {
                                if (o.GetAttribute("", "id").Equals(""))
                                {
                                    o.AddAttribute("id", connectionId);
                                }
                                CommandHandler(o);
                                newPskStatus = true;
                                conComplete.Set();
                            }
                            else
                            {
                                // The first internal message after connecting, other than
                                // 'updatepsk', decides registration. Any 'internal' value except
                                // "SessionRegistered" counts as a failure, and that value becomes
                                // the error text. The message is still passed to CommandHandler
                                // afterwards.
                                if (registered == false )
                                {
                                    if ( sys == "SessionRegistered")
                                    {
                                        registered = true;
                                        conComplete.Set();
                                    }
                                    else
                                    {
                                        registered = false;
                                        registrationError = sys;
                                        conComplete.Set();
                                    }
                                }
                                CommandHandler(o);
                            }                            
                        }
                        else
                        {
                            callback.Invoke(data);
                        }
                    }, false, useEncryption, encryptor, callingAssembly, null, this );
                }).Start();

                // With encryption the handshake has two steps on the same event: first the
                // server's 'updatepsk' (up to 5 s), then 'SessionRegistered' (up to 10 s). The
                // event is reset between them so the second wait does not return at once on the
                // first signal.
                if ( useEncryption )
                {
                    this.SendObject(xml, out errMsg, true, encrypt: useEncryption, encodeAsArray: true, localCrypt: encryptor);
                    conComplete.WaitOne(5000);
                    // The result of WaitOne is not used; only the flag set by the reader decides
                    // success, so a late signal after the timeout still counts as failure here.
                    if ( newPskStatus == false )
                    {
                        errMsg = registrationError;
                        connection.Close();
                        return false;
                    }
                    conComplete.Reset();
                }
                else
                {
                    this.SendObject(xml, out errMsg, true, encrypt: useEncryption, encodeAsArray: true, localCrypt: encryptor);
                }
                // The registration reply may already have been handled by the reader thread, in
                // which case the wait is skipped.
                if ( registered == false )
                {
                    conComplete.WaitOne(10000);
                }
                if ( registered == false )
                {
                    errMsg = registrationError;
                    // On a timeout no reply text was recorded, so a generic message is used
                    // instead of an empty one.
                    errMsg = errMsg.Equals("") ? "Registration failure" : errMsg;
                    connection.Close();
                }
                return registered;
            }
            return false;
        }

        /// <summary>
        /// Creates a sub session of this client. Uses the random password generated by the server. 
        /// String after the last back slash ("\"</\")is the sub session name. 
        /// </summary>
        /// <param name="subsessionName"></param>
        /// <param name="errMsg"></param>
        /// <returns>boolean</returns>
        public bool CreateSubSession(string subsessionName, out string errMsg)
        {
            return CreateSubSession(subsessionName, out errMsg, "");
        }

        /// <summary>
        /// Cleanly closes and removes the SubSession passed in. Both ends of the communication are
        /// informed and you will not receive any data via the callback passed in to the subsession at creation.
        /// All resources are freed.
        /// </summary>
        /// <param name="subSessionId"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        public bool CloseSubSession(string subSessionId, out string errMsg)
        {
            bool found = false;
            // The lookup compares each session's own id rather than the dictionary key. Only the
            // session is closed here.
            foreach (Session s in SubSessionCollection.Values)
            {
                if (subSessionId.Equals(s.GetSessionId()))
                {
                    found = true;
                    s.Close();
                    break;
                }
            }
            errMsg = "";      
            if ( found == false )
            {
                errMsg = "Subsession not found in the collection.";
            }
            return found;
        }

        /// <summary>
        /// Used to create a new SubSession. Both during client creation and after the client is running. 
        /// Requring a connection to a session, a unique subsession a callback function to handle data in the new SubSession 
        /// and provide a unique final PSK. This should be the key that you wish to use to secure the data exchanged between the
        /// client and SubSession that you are creating.
        /// </summary>
        /// <param name="subsessionName"></param>
        /// <param name="errMsg"></param>
        /// <param name="finalPsk"></param>
        /// <returns></returns>
        private bool CreateSubSession(string subsessionName, out string errMsg, string finalPsk = "")
        {
            if ( connection == null || connection.Connected == false )
            {
                errMsg = "You must be connected to create subsesions.";
                return false;
            }
            if ( subsessionName.Contains("\\") )
            {
                errMsg = "Connection Ids (Session Ids) may not contain the character '\\'";
                return false;
            }
            if ( SubSessionCollection.Keys.Contains(subsessionName))
            {
                errMsg = "There is already a SubSession in the collection with that name.";
                return false;
            }
            errMsg = "";
            // Each subsession first registers on its own new socket with the starting key. The
            // server then sends a key update, which the Session reports through EvtPskUpdated.
            string localPsk = defaultPsk;
            Socket localConnection = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);           
            AesEncryptor localCrypt = new AesEncryptor(localPsk, "Kosher");
            ManualResetEvent pskComplete = new ManualResetEvent(false);
            pskComplete.Reset();
            try
            {
                localConnection.Connect(address, port);
            }
            catch (Exception e)
            {
                errMsg = e.Message;
                localConnection.Close();
                return false;
            }
            if (localConnection.Connected)
            {
                XmlObject reg = new XmlObject("ATcpLib");
                reg.AddAttribute("cmd", "RegisterSession");
                reg.AddAttribute("type", "SubSession");
                if ( finalPsk.Equals("") == false )
                {
                    // The finalPsk child is only added when a key was supplied. reg is moved back
                    // to the root so later attributes and text go on the root element.
                    reg = reg.CreateChildElement("finalPsk");
                    reg.AddTextContent(finalPsk);
                    reg = reg.parent;
                }
                if (login != null)
                {
                    reg.AddAttribute("username", login.GetUsername());
                    reg.AddAttribute("password", login.GetPassword());
                }
                // The server gets the full path "connectionId\subsessionName". The dictionary key
                // is the bare subsessionName.
                reg.AddTextContent(connectionId + "\\" + subsessionName);

                if ( SendObject(reg, out errMsg, true, socket: localConnection, encrypt: useEncryption, localCrypt: localCrypt, encodeAsArray: true) == false)
                {
                    errMsg = "Couldn't send data to the server!";
                    localConnection.Close();
                    return false;
                }
                else
                {
                    Session session = new Session(delegate (CommData data) {
                        if (data.deSerialized.GetType() == typeof(XmlObject) && ((XmlObject)data.deSerialized).Name.Equals("ATcpLib") )
                        {
                            CommandHandler((XmlObject)data.deSerialized);
                        }
                        else
                        {
                            callback.Invoke(data);
                        }
                    }, localConnection, new IPEndPoint(address, port), subsessionName, callingAssembly, useEncryption, localPsk, login, false, "", new Session.EvtPskUpdated( () => 
                    {
                        pskComplete.Set();
                    }), true);
                    // If the key update does not arrive within 5 s, the subsession is closed and
                    // never added to the collection.
                    if ( pskComplete.WaitOne(5000) == false )
                    {
                        errMsg = "The server did not complete this subsession's key update.";
                        session.Close();
                        return false;
                    }
                    session.parentId = connectionId;
                    // The ContainsKey check and TryAdd are separate steps, so a concurrent
                    // creation with the same name is rejected here.
                    if ( SubSessionCollection.TryAdd(subsessionName, session) == false )
                    {
                        errMsg = "Could not add this subsession to the collection!";
                        return false;
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns a list of subsession and the main session by their connectionIDs.
        /// </summary>
        /// <returns></returns>
        public List<string> GetSessionList( int timeoutMilliseconds = 7000)
        {
            if ( connection == null || connection.Connected == false )
            {
                return null;
            }
            string errMsg = "";
            List<string> localSessions = new List<string>();
            XmlObject xml = Utilities.GetInternalObj("SendSessionList", "");
            ManualResetEvent getSessions = new ManualResetEvent(false);
            bool sessionsReturned = false;
            getSessions.Reset();
            // The hook marks the reply as handled, so CommandHandler does not also pass it to the
            // data callback.
            CommandHookHandler hook = delegate (XmlObject xmlo)
            {
                string cmd = xmlo.GetAttribute("", "internal");
                if ( cmd.Equals("SendSessionList") )
                {
                    xmlo.AddAttribute("handled", "true");
                    xmlo.GetAllTextContent("", ref localSessions);
                    sessionsReturned = true;
                    getSessions.Set();
                }
            };
            // The hook is attached before sending so a fast reply is not missed. It is detached
            // after the wait whether or not a reply came.
            commandHook += hook;
            SendObject( xml, out errMsg, true, null, useEncryption, encryptor, true);
            getSessions.WaitOne(timeoutMilliseconds);
            commandHook -= hook;
            // The flag separates a real reply, which may hold an empty list, from a timeout. Both
            // a timeout and not being connected return null.
            if ( sessionsReturned )
            {
                return localSessions;
            }

            return null;
        }

        /// <summary>
        /// Asks the server to create a subsession that links the two named sessions. A random psk is sent along
        /// with the request. Waits up to ten seconds for the server to report the result.
        /// </summary>
        /// <param name="Session1Name"></param>
        /// <param name="Session2Name"></param>
        /// <param name="subSessionName"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        public bool CreateLinkedSubSession(string Session1Name, string Session2Name, string subSessionName, out string errMsg)
        {
            if ( connection == null || connection.Connected == false )
            {
                errMsg = "you must be connected to create linked subsessions.";
                return false;
            }
            errMsg = "";
            string linkError = "";
            string linkPsk = Session.GetRandom16CharacterString();
            XmlObject xml = Utilities.GetInternalObj("CreateLinkedSubSession", "");
            ManualResetEvent createComplete = new ManualResetEvent(false);
            CommandHookHandler hook = null;
            bool created = false;
            createComplete.Reset();
            xml.AddAttribute("Session1Name", Session1Name);
            xml.AddAttribute("Session2Name", Session2Name);
            xml.AddAttribute("SubSessionName", subSessionName);
            xml.AddTextContent(linkPsk);
            hook = delegate (XmlObject o)
            {
                // Replies are matched by subsession name and a non-empty status, so other traffic
                // and other concurrent link requests are ignored.
                if ( o.GetAttribute("", "internal").Equals("CreateLinkedSubSession") && o.GetAttribute("", "SubSessionName").Equals(subSessionName) && o.GetAttribute("", "status").Equals("") == false )
                {
                    // An unparsable status leaves created false.
                    bool.TryParse(o.GetAttribute("", "status"), out created);
                    linkError = o.GetAttribute("", "errorMessage");
                    createComplete.Set();
                }
            };
            commandHook += hook;
            SendObject(xml, out errMsg, true, null, useEncryption, encryptor, true);
            createComplete.WaitOne(10000);
            // On a timeout, errMsg ends up empty and the result is false.
            errMsg = linkError;
            commandHook -= hook;
            return created;
        }

        /// <summary>
        /// Looks up a subsession in the collection by its name.
        /// </summary>
        /// <param name="subSessionName"></param>
        /// <param name="subSession"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        public bool GetSubSession(string subSessionName, out Session subSession, out string errMsg)
        {
            errMsg = "";
            subSession = null;
            // The value is fetched again after the key check because the entry may be removed in
            // between.
            if ( SubSessionCollection.Keys.Contains(subSessionName) == false )
            {
                errMsg = "SubSession '" + subSessionName + "' was not found in the collection.";
                return false;
            }
            if ( SubSessionCollection.TryGetValue(subSessionName, out subSession) == false )
            {
                errMsg = "Could not get SubSession '" + subSessionName + "' from the collection.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Queries the server with a xmlObject passed in. The socket to use is passes in as well as the
        /// encryptor to use (if encrypting) and whether or not to encrypt the outgoing data.
        /// 
        /// returns a boolean value if the query completes. Completed can mean the server returned a timeout. 
        /// The data returned should be checked to ensure you got the correct data back from the server.
        /// the errorMsg variable is populated, but only if the function returns false.
        /// </summary>
        /// <param name="socket"></param>
        /// <param name="localCrypt"></param>
        /// <param name="query"></param>
        /// <param name="data"></param>
        /// <param name="errMsg"></param>
        /// <param name="encodeAsArray"></param>
        /// <returns></returns>
        private bool QueryServer(Socket socket, AesEncryptor localCrypt, object query, out CommData data, out string errMsg, int timeoutMilliseconds = 5000, bool encodeAsArray = false)
        {         
            // Only the reader thread clears this flag, so any received packet, whatever its
            // content, counts as a completed query.
            bool timmedOut = true;
            CommData returnData = null;
            ManualResetEvent queryComplete = new ManualResetEvent(false);
            errMsg = "";
            queryComplete.Reset();
            // The query is sent before the reader thread starts. The first packet read from the
            // socket is taken as the response.
            SendObject(query, out errMsg, true, socket, useEncryption, localCrypt, encodeAsArray);
            new Thread(delegate () { 
                Utilities.GetPackets(socket, delegate (CommData getPacketData) { 
                    returnData = getPacketData;
                    timmedOut = false;
                    queryComplete.Set();
                }, true, useEncryption, localCrypt, callingAssembly); 
            }).Start();
            queryComplete.WaitOne(timeoutMilliseconds); 
            data = returnData;
            if (timmedOut)
            {
                errMsg = "Query timmed out before receiving a response from the server.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Handles the commands sent by the server that involve sessions and subsessions.
        /// </summary>
        /// <param name="cmd"></param>
        private void CommandHandler(XmlObject cmd)
        {
            // Hooks run before normal dispatch. A hook can set handled="true" on the message so
            // the steps below skip it.
            if ( commandHook != null )
            {
                commandHook( cmd );
            }
            string command = cmd.GetAttribute("", "internal");
            string originId = cmd.GetAttribute("", "id");
            bool handled = cmd.GetAttribute("", "handled").ToLower().Equals("true");
            // These checks are not exclusive. Every command except 'updatepsk' for this session,
            // 'CreateSubSession' and 'FileTransferSetup' also reaches the final callback,
            // including request, response and disconnected.
            if ( handled == false )
            {
                if ( command.Equals("request"))
                {
                    transactionHandler.HandleRequest(cmd, out var errMsg);
                }
                if ( command.Equals("response"))
                {
                    transactionHandler.HandleResponse(cmd, out var errMsg);
                }
                // A disconnect for the main session's id closes the whole client. Any other id is
                // treated as a subsession name, removed and closed.
                if (command.Equals("disconnected") && originId.Equals(connectionId))
                {
                    Close();
                }
                else if (command.Equals("disconnected") && originId.Equals(connectionId) == false)
                {
                    foreach (string i in SubSessionCollection.Keys)
                    {
                        if (i.Equals(originId))
                        {
                            Session remove = null;
                            if (SubSessionCollection.TryRemove(i, out remove))
                            {
                                remove.Close();
                            }
                        }
                    }
                }
                // Only a key update addressed to the main session replaces the main encryptor. The
                // old one is closed first.
                if (command.Equals("updatepsk") && originId.Equals(connectionId))
                {
                    string psk = "";
                    cmd.GetTextContent("", ref psk);
                    encryptor.Close();
                    encryptor = new AesEncryptor(psk, "Kosher");
                }
                else if (command.Equals("CreateSubSession"))
                {
                    // Queued on the thread pool so the packet-reading thread that calls this
                    // handler is not held for the subsession's connect and up to 5 s key-update
                    // wait.
                    ThreadPool.QueueUserWorkItem(delegate (object o)
                    {
                        string errMsg = "";
                        string final = "";
                        string name = cmd.GetAttribute("", "subSessionName");
                        if (cmd.content.Count > 0)
                        {
                            // The optional final key arrives as the first content item and is
                            // decoded from UTF-8 bytes.
                            final = System.Text.Encoding.UTF8.GetString((byte[])cmd.content[0].Value);
                        }
                        bool status = CreateSubSession(name, out errMsg, final);
                        cmd.AddAttribute("status", status.ToString().ToLower());
                        if (status == false)
                        {
                            cmd.AddAttribute("errorMessage", errMsg);
                        }
                        // The status reply goes back on the same connection the request came from:
                        // the main session or the subsession named by originId.
                        if (connectionId.Equals(originId))
                        {
                            Send(cmd, out errMsg, true);
                        }
                        else
                        {
                            Session subSession = null;
                            if (SubSessionCollection.TryGetValue(originId, out subSession) == false)
                            {
                                cmd.AddAttribute("status", "false");
                                cmd.AddAttribute("errorMessage", "CreateSubSessionFailure: Could not get subSession '" + originId + "' from the collection. Because of this, the remote machine could noe be notified about the success of subSession " + name + "'s creation.");
                            }
                            else
                            {
                                subSession.Send(cmd, out errMsg, true);
                            }
                        }
                        callback.Invoke(new CommData(cmd, originId));
                    });
                }
                else if (command.Equals("FileTransferSetup"))
                {                    
                    string errMsg = "";                  
                    // For file transfers the message id is the subsession name used as the
                    // dictionary key.
                    string subSessionId = cmd.GetAttribute("", "id");
                    if (GetSubSession(subSessionId, out Session subSession, out errMsg) == true)
                    {
                        receivingAFile?.Invoke(subSession.GetCurrentFileTransfer());
                    }
                }
                else
                {
                    callback.Invoke(new CommData(cmd, originId));
                }
            }
        }       

        /// <summary>
        /// sends an serializable object over an established TCP connection.
        /// </summary>
        /// <param name="serializableObject"></param>
        /// <returns></returns>
        public bool Send(object serializableObject, out string errMsg, bool blockUntilSent = true)
        {
            return SendObject(serializableObject, out errMsg, blockUntilSent, null, useEncryption, encryptor);
        }

        /// <summary>
        /// Sends an object by serializing it and passing it to the connection socket with the specified encryptor.
        /// </summary>
        /// <param name="serializableObject"></param>
        /// <param name="errMsg"></param>
        /// <param name="blockUntilSent"></param>
        /// <param name="socket"></param>
        /// <param name="encrypt"></param>
        /// <param name="localCrypt"></param>
        /// <param name="encodeAsArray"></param>
        /// <returns></returns>
        private bool SendObject(object serializableObject, out string errMsg, bool blockUntilSent = true, Socket socket = null, bool encrypt = false, AesEncryptor localCrypt = null, bool encodeAsArray = false)
        {
            // This checks the main connection even when a subsession socket is passed in, so
            // nothing can be sent once the main connection is down.
            if ( Connected() == false)
            {
                errMsg = "This client is not connected. Data can not be sent.";
                return false;
            }
            if ( socket == null )
            {
                socket = connection;
            }
            // Without an explicit encryptor, the main encryptor and the client's own encryption
            // setting are used, and the encrypt argument is ignored.
            if ( localCrypt == null )
            {
                localCrypt = encryptor;
                encrypt = useEncryption;
            }
            errMsg = "";
            byte[] data = null;
            // encodeAsArray only has an effect for XmlObject, which is sent as an internal packet.
            // Everything else uses the normal packet format.
            if ( encodeAsArray == true && serializableObject.GetType() == typeof(XmlObject) )
            {
                data = Utilities.CreateInternalPacket( (XmlObject)serializableObject, localCrypt, encrypt );
            }
            else
            {
                data = Utilities.CreatePacket(serializableObject, localCrypt, encrypt, null);
            }
            ManualResetEvent sendComplete = new ManualResetEvent(false);
            string sendErr = "";
            bool succeeded = true;
            sendComplete.Reset();
            try
            {
                socket.BeginSend(data, 0, data.Length, 0, new AsyncCallback(delegate (IAsyncResult ar) {
                    try
                    {
                        Socket s = (Socket)ar.AsyncState;
                        int sent = s.EndSend(ar);
                    }
                    catch (Exception e)
                    {
                        sendErr = e.Message;
                        succeeded = false;
                    }
                    sendComplete.Set();
                }), socket);
            }
            catch (Exception e)
            {
                errMsg = e.Message;
                return false;
            }
            // When not blocking, the method returns true before the send finishes, and a later
            // send error is not reported to the caller.
            if ( blockUntilSent )
                sendComplete.WaitOne();
            if ( succeeded == false )
            {
                errMsg = sendErr;
            }
            return succeeded;
        }

        /// <summary>
        /// Disconnects and closes the connection, closes all subsessions and the incoming data stream.
        /// </summary>
        public void Close()
        {
            if (connection == null)
            {
                return;
            }
            // Each step swallows its own errors so that subsessions and the incoming data stream
            // are still closed if the socket calls fail.
            if (connection.Connected)
            {
                try
                {
                    connection.Disconnect(false);
                }
                catch (Exception) { }
            }
            try
            {
                connection.Close();
            }
            catch (Exception) { }
            foreach (Session session in SubSessionCollection.Values)
            {
                session.Close();
            }
            SubSessionCollection.Clear();
            // state is null if Connect never reached registration; the catch covers that as well.
            try
            {
                state.dataIn.Close();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Used to send a Request to the server in an attempt to initiate a transaction. The function passed
        /// in as callback is used to handle reporting the success or failure of the request and is a singleton. 
        /// </summary>
        /// <param name="request"></param>
        /// <param name="callback"></param>
        /// <returns></returns>
        public bool SendRequest(string type, Session session, object request, TransactionHandler.ResponseHandler handleResponse, TransactionHandler.TimeoutHandler handleTimeout = null, uint timeoutMs = 0)
        {
            return transactionHandler.SendRequest(type, session, request, handleResponse, handleTimeout, timeoutMs);
        }

        /// <summary>
        /// Used to create a permanent RequestProcessor for the provided type of request that the remote machine may initiate.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="request"></param>
        /// <param name="callback"></param>
        /// <returns></returns>
        public bool CreateRequestProcessor(string type, TransactionHandler.RequestProcessor processor, out string errMsg)
        {
            return transactionHandler.CreateRequestProcessor(type, processor, out errMsg);
        }
    }
}
