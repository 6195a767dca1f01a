/*
 * Wraps one connected socket as a session that exchanges serialized objects and internal XML
 * commands with a peer, with optional AES encryption. The constructor can replace the initial
 * pre-shared key: it sends a new key encrypted under the old one and then swaps encryptors. It
 * then starts a reader thread that passes each incoming packet to Utilities.GetPackets. ATcpLib
 * XML and file-data packets go to CommandHandler; everything else goes to the callback. Request
 * methods such as GetFile and CreateSubSession send an internal command and then block on a
 * ManualResetEvent until a hook sees the peer's reply or a timeout expires. Each session holds at
 * most one file transfer, a concurrent map of named sub-sessions, and an optional linked partner
 * that is closed together with it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using static AbstractTcpLib.Core;
using System.Security.Cryptography;
using System.Reflection;

namespace AbstractTcpLib {
    public class Session {
        /// <summary>
        /// Invoked with every XML object that reaches CommandHandler, before any internal handling,
        /// including objects marked handled.
        /// </summary>
        public delegate void CommandHandlerHook(XmlObject xml);
        public delegate void EvtPskUpdated();
        /// <summary>
        /// CommandHandler invokes this with the new FileTransfer when a FileTransferSetup succeeds,
        /// or with null when a setup or SendFile request fails; GetFile uses it to learn the
        /// outcome.
        /// </summary>
        private delegate void ReceivingFileHook(FileTransfer transfer);
        /// <summary>
        /// Serializes the public GetFile and SendFile calls; the receiver-initiated SendFile path
        /// in CommandHandler calls the private overload without taking this lock.
        /// </summary>
        private object xferLock = new object();
        private string id;
        private string psk;
        private IPAddress address;
        private ushort port;
        /// <summary>
        /// On a child session, CreateSubSession sets this to the parent's subSessionCollection.
        /// </summary>
        public ConcurrentDictionary<string, Session> parentSubSessionCollection;
        /// <summary>
        /// Keyed by sub-session name. CommandHandler removes an entry when a disconnect arrives
        /// from an id containing a backslash, and Close closes every entry.
        /// </summary>
        public ConcurrentDictionary<string, Session> subSessionCollection = new ConcurrentDictionary<string, Session>();
        private Socket connection;
        private Session linkPartner;
        private IPEndPoint localEndPoint;
        private AesEncryptor encryptor;
        private bool useEncryption;
        private bool linked;
        private bool running;
        private LogIn logIn;
        /// <summary>
        /// The single active transfer. It is set by SendFile or FileTransferSetup and cleared by
        /// RemoveTransfer, FileTransferAbort or a failed setup; while it is non-null, new transfers
        /// are refused.
        /// </summary>
        private FileTransfer fileTransfer;
        private CommandHandlerHook commandHook;
        private bool pskUpdated;
        /// <summary>
        /// Written on the reader thread, from a failed registration or a failed SendFile reply, and
        /// read by GetFile when its request does not succeed.
        /// </summary>
        private string lastError;
        /// <summary>
        /// Starts false only when the constructor is asked to wait for registration.
        /// </summary>
        private bool registered;
        public Server.ServerDataCallBack callback;
        public EvtPskUpdated evtPskUpdated;
        private ReceivingFileHook receivingFileHook;
        public Assembly callingAssembly;
        public string parentId;
        /// <summary>
        /// The StateObject the reader thread passes to GetPackets; Close closes its dataIn.
        /// </summary>
        private Server.StateObject state;
        private object getFileLock = new object();
        private object sendLock = new object();

        public void AddCommandHook(CommandHandlerHook hook) {
            commandHook += hook;
        }

        public void RemoveCommandHook(CommandHandlerHook hook) {
            commandHook -= hook;
        }

        public bool PskUpdated() {
            return pskUpdated;
        }

        public FileTransfer GetCurrentFileTransfer() {
            return fileTransfer;
        }

        /// <summary>
        /// Removes the entry before closing it, so lookups stop finding the sub-session. If the
        /// name is absent, nothing is closed and errMsg explains why.
        /// </summary>
        public bool CloseSubSession(string subSessionName, out string errMsg) {
            errMsg = "";
            Session subSession;
            if (subSessionCollection.TryRemove(subSessionName, out subSession)) {
                subSession.Close();
                return true;
            }
            else {
                errMsg = "SubSession not found in the collection.";
                return false;
            }
        }

        /// <summary>
        /// Only empties the slot so another transfer may start; the transfer object itself is not
        /// closed here.
        /// </summary>
        public void RemoveTransfer() {
            fileTransfer = null;
        }

        /// <summary>
        /// Asks the peer to send a file to this side. The source path goes in the text content and
        /// the target folder and file name go in attributes. The peer answers with a
        /// FileTransferSetup, which CommandHandler turns into a receivingFileHook call; there the
        /// caller's callbacks are attached to the new transfer. Returns true only if a non-null
        /// transfer arrives within 5000 ms.
        /// </summary>
        public bool GetFile(string sourceFilePath, string targetFolderPath, string targetFileName, FileTransfer.FileTransferComplete complete, FileTransfer.FileTransferProgress progress, FileTransfer.FileTransferError transferError, out string errMsg) {
            lock (xferLock) {
                // Polls every millisecond for up to one second for the current transfer to clear
                // before refusing.
                if (fileTransfer != null) {
                    DateTime t = DateTime.Now.AddSeconds(1);
                    while (fileTransfer != null && DateTime.Now < t) Thread.Sleep(1);
                    if (fileTransfer != null) {
                        errMsg = "There is already a file transfer on this session. To send another file, create an additional SubSession for the transfer.";
                        return false;
                    }
                }

                    ManualResetEvent getComplete = new ManualResetEvent(false);
                    ReceivingFileHook rfh = null;
                    bool retval = false;
                    errMsg = "";
                    getComplete.Reset();
                    XmlObject xml = Utilities.GetInternalObj("SendFile", sourceFilePath);
                    xml.AddAttribute("TargetFolder", targetFolderPath);
                    xml.AddAttribute("FileName", targetFileName);


                    // Runs on the reader thread and writes retval and getComplete, which this
                    // thread reads after the wait.
                    rfh = new ReceivingFileHook((FileTransfer transfer) => {
                        if (transfer != null) {
                            transfer.transferComplete = complete;
                            transfer.transferProgress = progress;
                            transfer.transferError = transferError;
                            retval = true;
                        }
                        else {
                            retval = false;
                        }
                        getComplete.Set();
                    });

                    // Assigned rather than combined, so only the hook of the latest GetFile is
                    // live.
                    receivingFileHook = rfh;

                    // The result of Send is not checked. If no reply comes, the wait below ends
                    // after 5000 ms with retval still false.
                    Send(xml, out errMsg, true);
                    getComplete.WaitOne(5000);
                    // On failure, errMsg is replaced by whatever the reader thread last stored in
                    // lastError.
                    if (!retval) {
                        errMsg = lastError;
                    }
                    // Removing the delegate that is currently stored leaves the field null.
                    receivingFileHook -= rfh;
                    return retval;
            }
        }

        /// <summary>
        /// Sender-initiated transfer: this side pushes the file to the peer under xferLock.
        /// </summary>
        public bool SendFile(string sourceFilePath, string targetFolderPath, string targetFileName, FileTransfer.FileTransferComplete complete, FileTransfer.FileTransferProgress progress, FileTransfer.FileTransferError transferError, out string errMsg) {
            lock (xferLock) {
                return SendFile(sourceFilePath, targetFolderPath, targetFileName, complete, progress, transferError, FileTransfer.InitiatedBy.Sender, out errMsg);
            }
        }

        /// <summary>
        /// Waits up to one second for a running transfer to clear. It stores the new FileTransfer
        /// only after tempXfer.SendFile succeeds, so a start that fails leaves the slot empty.
        /// </summary>
        private bool SendFile(string sourceFilePath, string targetFolderPath, string targetFileName, FileTransfer.FileTransferComplete complete, FileTransfer.FileTransferProgress progress, FileTransfer.FileTransferError transferError, FileTransfer.InitiatedBy init, out string errMsg) {
            errMsg = "";
            if (fileTransfer != null) {
                DateTime t = DateTime.Now.AddSeconds(1);
                while (fileTransfer != null && DateTime.Now < t) Thread.Sleep(1);
                if (fileTransfer != null) {
                    errMsg = "There is already a file transfer on this session. To send another file, create an additional SubSession for the transfer.";
                    return false;
                }
            }
            FileTransfer tempXfer = new FileTransfer(init) { transferComplete = complete, transferProgress = progress, transferError = transferError };
            if (!tempXfer.SendFile(sourceFilePath, targetFolderPath, targetFileName, true, this, out errMsg)) {
                return false;
            }
            fileTransfer = tempXfer;
            return true;
        }

        /// <summary>
        /// Requires the LogIn passed to the constructor; it is null when none was given.
        /// </summary>
        public string GetUsername() {
            return logIn.GetUsername();
        }
        public string GetSessionId() {
            return id;
        }
        public AesEncryptor GetEncryptor() {
            return encryptor;
        }
        public Socket GetConnectionSocket() {
            return connection;
        }

        /// <summary>
        /// 12 random bytes encode in base64 to exactly 12 / 3 × 4 = 16 characters with no padding,
        /// which gives the length in the method's name.
        /// </summary>
        public static string GetRandom16CharacterString() {
            byte[] rBytes = new byte[12];
            using (RandomNumberGenerator rng = new RNGCryptoServiceProvider()) {
                rng.GetBytes(rBytes);
            }
            return Convert.ToBase64String(rBytes);
        }

        /// <summary>
        /// Sends a CreateSubSession request and waits up to 10 s for a reply with the same
        /// subSessionName and a non-empty status. It then polls up to 5 s for the sub-session to
        /// appear in subSessionCollection. On success it links the child to this session's parentId
        /// and collection.
        /// </summary>
        public bool CreateSubSession(string subSessionName, out string errMsg, string finalPsk = "") {
            string em = "";
            bool retVal = false;
            XmlObject xml = Utilities.GetInternalObj("CreateSubSession", "");
            ManualResetEvent createComplete = new ManualResetEvent(false);
            CommandHandlerHook cmdHook = null;
            xml.AddAttribute("subSessionName", subSessionName);
            // The optional finalPsk travels as a UTF-8 byte element only when it is non-empty.
            if (!finalPsk.Equals("")) {
                xml.content.Add(new KeyValuePair<XmlObjectType, object>(XmlObjectType.Element, Encoding.UTF8.GetBytes(finalPsk)));
            }
            createComplete.Reset();
            cmdHook = new CommandHandlerHook((XmlObject o) => {
                if (o.GetAttribute("", "internal").Equals("CreateSubSession") && o.GetAttribute("", "subSessionName").Equals(subSessionName) && !o.GetAttribute("", "status").Equals("")) {
                    // A status that is neither "true" nor "false" fails to parse and leaves retVal
                    // false.
                    bool.TryParse(o.GetAttribute("", "status"), out retVal);
                    em = o.GetAttribute("", "errorMessage");
                    createComplete.Set();
                }
            });
            commandHook += cmdHook;
            // The hook is detached on both paths, so no stale handler keeps matching later
            // replies.
            if (!Send(xml, out errMsg, true)) {
                commandHook -= cmdHook;
                return false;
            }
            // If no reply comes within 10 s, retVal stays false and errMsg becomes the empty em.
            createComplete.WaitOne(10 * 1000);
            errMsg = em;
            commandHook -= cmdHook;
            if (retVal) {
                DateTime t = DateTime.Now.AddSeconds(5);
                Session retSess = null;
                // Polls every millisecond, because the entry is added on another path, not by this
                // method.
                while (!subSessionCollection.TryGetValue(subSessionName, out retSess) && DateTime.Now < t) {
                    Thread.Sleep(1);
                }
                if (retSess == null) {
                    errMsg = "The subsession creation routine reports that this subsession was sucessfully created, but after 5 seconds it is still not retrievable from the collection.";
                    retVal = false;
                }
                else {
                    retSess.parentId = parentId;
                    retSess.parentSubSessionCollection = subSessionCollection;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Stores the socket and settings and builds an encryptor from initialPsk. When encryption
        /// and doPskUpdate are both set, it runs the key replacement, then starts the reader
        /// thread. If waitForRegistration is set, it blocks up to 10 s for the peer's registration
        /// reply.
        /// </summary>
        public Session(Server.ServerDataCallBack callback, Socket socket, IPEndPoint localEndPoint, string id, Assembly callingAssembly, bool useEncryption = false, string initialPsk = "123456789!AbCdEf", LogIn login = null, bool doPskUpdate = true, string finalPsk = "", EvtPskUpdated evtPskUpdated = null, bool waitForRegistration = false) {
            this.callback = callback;
            connection = socket;
            this.localEndPoint = localEndPoint;
            address = localEndPoint.Address;
            port = (ushort)localEndPoint.Port;
            this.id = id;
            this.useEncryption = useEncryption;
            psk = initialPsk;
            // The same fixed arguments are used at every AesEncryptor construction in this class;
            // only the key changes, so the three sites must stay in step.
            encryptor = new AesEncryptor(psk, "Kosher", "SHA1", 1, "OFRna73m*aze01xY", 256);
            running = true;
            linked = false;
            logIn = login;
            this.pskUpdated = false;
            this.evtPskUpdated = evtPskUpdated;
            this.callingAssembly = callingAssembly;
            string errMsg = "";
            // Without waitForRegistration the session counts as registered at once, and the reader
            // thread skips the registration check.
            registered = waitForRegistration ? false : true;

            ManualResetEvent conComplete = new ManualResetEvent(false);
            conComplete.Reset();
            connection.ReceiveBufferSize = 65535;
            connection.SendBufferSize = 65535;
            // The non-short-circuit & still needs both flags true before the key is replaced.
            if (useEncryption & doPskUpdate) {

                // The new key is a random 16-character string unless the caller supplies finalPsk.
                string pskToUse = finalPsk == "" ? GetRandom16CharacterString() : finalPsk;
                XmlObject xml = Utilities.GetInternalObj("updatepsk", "");
                xml.AddTextContent(pskToUse);
                // The updatepsk message is encrypted with the initial-key encryptor and built as
                // an internal packet. If sending fails, the session is marked stopped, the socket
                // is closed and the callback gets a disconnected object, but construction
                // continues.
                if (!SendObject(xml, out errMsg, true, null, useEncryption, this.encryptor,true)) {
                    running = false;
                    connection.Close();
                    callback.Invoke(new CommData(Utilities.GetInternalObj("disconnected", ""), id));
                }
                // The swap happens after the send, so the peer can still read the key message
                // under the old key.
                encryptor.Close();
                encryptor = new AesEncryptor(pskToUse, "Kosher", "SHA1", 1, "OFRna73m*aze01xY", 256);
                psk = pskToUse;
            }
            state = new Server.StateObject { socket = connection };
            // The reader thread loops in GetPackets and hands each decoded packet to the lambda
            // below.
            Thread dataInThread = new Thread(new ThreadStart(() => {
                Utilities.GetPackets(state, new Server.ServerDataCallBack((CommData comm) => {
                    if (comm.type == typeof(XmlObject) && ((XmlObject)comm.deSerialized).Name.Equals("ATcpLib")) {
                        XmlObject xmlTemp = (XmlObject)comm.deSerialized;
                        // A missing id is filled from the packet's session id, or else this
                        // session's id, so the id comparisons in CommandHandler work.
                        if (xmlTemp.GetAttribute("", "id").Equals("")) {
                            xmlTemp.AddAttribute("id", comm.sessionId != "" ? comm.sessionId : id);
                        }
                        string internalAttribVal = xmlTemp.GetAttribute("", "internal");

                        // While unregistered, each ATcpLib message decides the outcome. Only
                        // SessionRegistered sets registered; any other internal value is kept in
                        // lastError, registered stays false, and the next message is examined
                        // again.
                        if (!registered) {
                            if (internalAttribVal == "SessionRegistered") {
                                registered = true;
                                conComplete.Set();
                            }
                            else {
                                registered = false;
                                lastError = internalAttribVal;
                                conComplete.Set();
                            }
                        }

                        // Every ATcpLib message reaches CommandHandler, registration replies
                        // included.
                        CommandHandler((XmlObject)comm.deSerialized);
                    }
                    else {
                        // Raw byte arrays are file data; they are wrapped by GetFileTransferObj
                        // into a FileTransfer XML object for CommandHandler.
                        if (comm.deSerialized.GetType() == typeof(byte[])) {
                            //handle file data packet;
                            CommandHandler(Utilities.GetFileTransferObj("FileTransfer", (byte[])comm.GetObject()));
                        }
                        else callback.Invoke(comm);
                    }
                }), false, useEncryption, encryptor, callingAsmbly:callingAssembly,session:this);
            }));
            dataInThread.Start();
            // Without encryption there is no key exchange, so the key counts as updated at once
            // and the event fires inside the constructor.
            if (!useEncryption) {
                pskUpdated = true;
                evtPskUpdated?.Invoke();
            }
            // On timeout the constructor still returns, with registered false and lastError
            // holding any rejection value.
            if (waitForRegistration) {
                conComplete.WaitOne(10000);
            }
        }

        public bool IsLinked() {
            return linked;
        }

        public bool IsEncrypted() {
            return useEncryption;
        }

        /// <summary>
        /// Valid only after Link; before that linkPartner is null.
        /// </summary>
        public Socket LinkPartner() {
            return linkPartner.GetConnectionSocket();
        }

        /// <summary>
        /// Sets the linked flag on both sessions but stores a partner only on this one. The ref
        /// parameter is never reassigned.
        /// </summary>
        public void Link(ref Session partner) {
            linkPartner = partner;
            linkPartner.linked = true;
            linked = true;
        }

        public string GetPsk() {
            return psk;
        }

        public bool GetSubSession(string subSessionId, out Session session, out string errMsg) {
            errMsg = "";
            session = null;
            if (!subSessionCollection.TryGetValue(subSessionId, out session)) {
                errMsg = "'" + subSessionId + "' does not exist in the collection.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns null when the name is absent; errMsg then holds the reason.
        /// </summary>
        public Session GetSubSession(string subSessionId, out string errMsg) {
            Session retval = null;
            GetSubSession(subSessionId, out retval, out errMsg);
            return retval;
        }


        /// <summary>
        /// Runs on the reader thread for each ATcpLib or file-data object. Hooks run first; then
        /// state is updated for internal commands, and any message not consumed by a branch is
        /// forwarded to the callback with its sender id.
        /// </summary>
        private void CommandHandler(XmlObject xml) {
            commandHook?.Invoke(xml);
            string internalAttribVal = xml.GetAttribute("", "internal");
            string fromId = xml.GetAttribute("", "id");
            bool handled = xml.GetAttribute("", "handled").ToLower().Equals("true");
            // An abort empties the transfer slot even for handled messages; the transfer is not
            // closed here.
            if (internalAttribVal.Equals("FileTransferAbort")) {
                if (fileTransfer != null) {
                    fileTransfer = null;
                }
            }
            // Handled messages end here and never reach the callback.
            if (handled) {
                return;
            }
            // A disconnect for this session's own id stops further sends through SendObject and
            // closes any linked partner.
            if (internalAttribVal.Equals("disconnected") && fromId.Equals(id)) {
                running = false;
                if (linked) {
                    linked = false;
                    linkPartner.linked = false;
                    linkPartner.Close();
                }
            }
            // A sub-session id contains a backslash. The entry is removed and closed, and the
            // message is rewritten as a Notification reading "<id> disconnected." before it falls
            // through to the callback.
            if (internalAttribVal.Equals("disconnected") && fromId.Contains("\\")) {
                Session removed;
                subSessionCollection.TryRemove(fromId, out removed);
                xml.AddAttribute("cmd", "Notification");
                xml.AddTextContent(fromId + " disconnected.");
                removed?.Close();
            }
            // Installs the key from the text content. The psk field is not changed, and this
            // branch does not reach the callback. An updatepsk from another id falls through to
            // the final branch.
            if (internalAttribVal.Equals("updatepsk") && fromId.Equals(id)) {
                string temp = "";
                xml.GetTextContent("", ref temp);
                encryptor.Close();
                encryptor = new AesEncryptor(temp, "Kosher", "SHA1", 1, "OFRna73m*aze01xY", 256);
                pskUpdated = true;
                evtPskUpdated?.Invoke();
            }

            else if (internalAttribVal.Equals("SendFile") && xml.GetAttribute("", "state").Equals("false")) {
                lastError = xml.GetAttribute("", "errorMessage");
                receivingFileHook?.Invoke(null);
            }
            else {

                if (internalAttribVal.Equals("SendFile")) {
                    // The peer asks this side to send a file. The work runs on the thread pool, so
                    // the reader thread is not blocked by the one-second wait or the transfer
                    // start. If starting fails, the same object goes back with state false and the
                    // error.
                    ThreadPool.QueueUserWorkItem(new WaitCallback((object o) => {
                        string srcPath = "";
                        string trgtPath = "";
                        string fileName = "";
                        xml.GetTextContent("", ref srcPath);
                        trgtPath = xml.GetAttribute("", "TargetFolder");
                        fileName = xml.GetAttribute("", "FileName");
                        string placeHolderMessage;
                        if (!this.SendFile(srcPath, trgtPath, fileName, null, null, null, FileTransfer.InitiatedBy.Receiver, out placeHolderMessage)) {
                            xml.AddAttribute("state", "false");
                            xml.AddAttribute("errorMessage", placeHolderMessage);
                            this.Send(xml, out placeHolderMessage, true);
                        }
                    }));

                }
                // The peer announces a file it is sending. If a transfer is already running, the
                // reply echoes the attributes with state false and cleared content, and GetFile's
                // hook gets null.
                if (internalAttribVal.Equals("FileTransferSetup")) {
                    string tempMessage;
                    if (fileTransfer != null) {
                        xml.AddAttribute("state", "false");
                        xml.AddAttribute("errorMessage", "There is already a transfer on this session.");
                        xml.content.Clear();
                        receivingFileHook?.Invoke(null);
                        this.Send(xml, out tempMessage, true);
                        return;
                    }
                    string srcPath = "";
                    string fileName = xml.GetAttribute("", "FileName");
                    xml.GetTextContent("", ref srcPath);
                    long fileSize;
                    // A missing or malformed FileSize parses as 0.
                    long.TryParse(xml.GetAttribute("", "FileSize"), out fileSize);

                    fileTransfer = new FileTransfer(FileTransfer.InitiatedBy.Sender);
                    if (!fileTransfer.ReceiveFile(srcPath, fileName, true, fileSize, this, out tempMessage)) {
                        xml.AddAttribute("state", "false");
                        xml.AddAttribute("errorMessage", tempMessage);
                        xml.content.Clear();
                        this.Send(xml, out tempMessage, true);
                        fileTransfer = null;
                        receivingFileHook?.Invoke(null);
                        return;
                    }
                    xml.AddAttribute("state", "true");
                    xml.content.Clear();
                    // The hook runs before the acknowledgement goes out, so GetFile's callbacks
                    // are attached before the peer receives state true.
                    receivingFileHook?.Invoke(fileTransfer);
                    this.Send(xml, out tempMessage, true);
                }
                // When close is true, the transfer is closed; the fileTransfer slot is left as it
                // is. An acknowledgement is sent only when state is empty, so a reply carrying
                // state true is not echoed back again.
                if (internalAttribVal.Equals("FileTransferFinalize")) {
                    string tempMessage = "";
                    if (xml.GetAttribute("", "close").Equals("true")) {
                        fileTransfer?.Close();
                        if (xml.GetAttribute("", "state").Equals("")) {
                            xml.AddAttribute("state", "true");
                            Send(xml, out tempMessage, true);
                        }
                    }

                    else {
                        if (xml.GetAttribute("", "state").Equals("")) {
                            xml.AddAttribute("state", "true");
                            Send(xml, out tempMessage, true);
                        }
                    }
                }
                // Reached by every message not consumed above, including SendFile requests and
                // FileTransfer packets.
                callback.Invoke(new CommData(xml, fromId));
            }
        }

        public bool IsRunning() {
            return running;
        }

        /// <summary>
        /// Disconnects and closes the socket, ignoring errors, then closes and clears all
        /// sub-sessions and any linked partner, and finally closes the reader's input.
        /// </summary>
        public void Close() {
            if (connection.Connected) {
                try {
                    connection.Disconnect(false);
                }
                catch (Exception e) {

                }
            }
            try {
                connection.Close();
            }
            catch (Exception e) {

            }
            if (subSessionCollection.Count > 0) {
                foreach (Session subSession in subSessionCollection.Values) {
                    subSession.Close();
                }
            }
            subSessionCollection.Clear();
            // Both flags are cleared before the partner's Close, so the partner sees linked false
            // and does not call back into this session.
            if (linked) {
                linkPartner.linked = false;
                linked = false;
                linkPartner.Close();
            }
            try {
                state.dataIn.Close();
            }
            catch (Exception e) {

            }
        }

        /// <summary>
        /// Uses the session's current encryptor and encryption setting.
        /// </summary>
        public bool Send(object serializableObject, out string errMsg, bool blockUntilSent = true) {
            return SendObject(serializableObject, out errMsg, blockUntilSent, null, useEncryption, encryptor);
        }

        /// <summary>
        /// Refuses to send once running is false or the socket is disconnected. A null socket means
        /// the session connection. A null localCrypt means the session encryptor, and then encrypt
        /// is replaced by useEncryption. encodeAsArray applies only to XmlObject values, which are
        /// built with CreateInternalPacket.
        /// </summary>
        private bool SendObject(object serializableObject, out string errMsg, bool blockUntilSent = true, Socket socket = null, bool encrypt = false, AesEncryptor localCrypt = null, bool encodeAsArray = false) {
            if (!running) {
                errMsg = "This session is not running. Data can not be sent.";
                return false;
            }
            if (connection == null || !connection.Connected) {
                errMsg = "This session is not connected. Data can not be sent.";
                return false;
            }
            if (socket == null) {
                socket = connection;
            }
            if (localCrypt == null) {
                localCrypt = encryptor;
                encrypt = useEncryption;
            }
            errMsg = "";
            string sendErr = "";
            bool succeeded = true;
            byte[] buffer = null;
            ManualResetEvent sendComplete = new ManualResetEvent(false);
            sendComplete.Reset();

            if (encodeAsArray && serializableObject.GetType() == typeof(XmlObject)) {
                buffer = Utilities.CreateInternalPacket((XmlObject)serializableObject, localCrypt, encrypt);
            }
            else {
                buffer = Utilities.CreatePacket(serializableObject, localCrypt, encrypt);
            }

            try {
                // The completion callback records any EndSend exception and then signals
                // sendComplete.
                socket.BeginSend(buffer, 0, buffer.Length, SocketFlags.None, new AsyncCallback((ar) => {
                    try {
                        Socket soc = (Socket)ar.AsyncState;
                        int sent = soc.EndSend(ar);
                    }
                    catch (Exception ex) {
                        sendErr = ex.Message;
                        succeeded = false;
                    }
                    sendComplete.Set();
                }), socket);
            }
            catch (Exception e) {
                errMsg = e.Message;
                return false;
            }

            // The wait has no timeout. With blockUntilSent false the method returns true before
            // the send finishes, so later failures are not reported.
            if (blockUntilSent) sendComplete.WaitOne(); //wait for xfer complete
            if (!succeeded) {
                errMsg = sendErr;
            }
            return succeeded;
        }
    }
}
