/*
 * Moves one file between two sessions in chunks, and the same class serves as either sender or
 * receiver. The sender opens the source file and announces the name, size and folder with a
 * FileTransferSetup message. It waits up to five seconds for the reply, then streams the file from
 * a background thread and ends with a FileTransferFinalize exchange. The receiver opens the target
 * file in ReceiveFile and writes each FileTransfer chunk the session passes to CommandHook. Both
 * sides register CommandHook with the session, share the running and canceled flags across
 * threads, and finish in Close, which raises the completion or error callback and ignores repeat
 * calls.
 */
using System;
using System.IO;
using System.Threading;
using static AbstractTcpLib.Core;

namespace AbstractTcpLib
{
    public class FileTransfer
    {
        /// <summary>
        /// Records which side started the transfer. SendBytes uses it to decide whether its first
        /// finalize message asks the peer to close, and whether a second finalize follows.
        /// </summary>
        public enum InitiatedBy
        {
            Sender,
            Receiver
        }
        /// <summary>
        /// Progress is raised on a thread-pool thread after each chunk, with a value clamped to
        /// 0..100. Completion or error is raised from Close, chosen by the canceled flag.
        /// </summary>
        public delegate void FileTransferProgress( ushort percentComplete );
        public delegate void FileTransferComplete();
        public delegate void FileTransferError( string errMsg );
        public FileTransferProgress transferProgress;
        public FileTransferComplete transferComplete;
        public FileTransferError transferError;
        public InitiatedBy initiatedBy;
        private ushort percentComplete = 0;
        private long fileSize = 0;
        private string sourceFilePath;
        private string targetFolder;
        private string targetFileName;
        private string lastError;
        private bool createTargetFolder;
        private FileStream fileStream;
        private bool sendingFile;
        private bool receivingFile;
        private Session session;
        private bool running;
        /// <summary>
        /// Kept as a float so that dividing by fileSize gives a fractional ratio instead of an
        /// integer division.
        /// </summary>
        private float totalBytesWritten;
        private bool canceled;
        /// <summary>
        /// Filled by CommandHook on the session's thread. SendFile and SendBytes poll these fields
        /// rather than waiting on an event.
        /// </summary>
        private XmlObject setupReply;
        private XmlObject finalizeReply;
        /// <summary>
        /// Serializes the chunk writes and the byte counting done in CommandHook.
        /// </summary>
        private object fileWriteLock = new object();
        /// <summary>
        /// Guards the closed flag so that Close runs its cleanup and callback only once, even if
        /// abort handling and the sending thread both call it.
        /// </summary>
        private object closer = new object();
        private bool closed = false;

        /// <summary>
        /// returns a boolean value dependent on if this FileTransfer instance is receiving a file.
        /// </summary>
        /// <returns>bool</returns>
        public bool RecievingAFile()
        {
            return receivingFile;
        }

        /// <summary>
        /// Returns a bool depending on if the file is currently being sent.
        /// </summary>
        /// <returns></returns>
        public bool SendingAFile()
        {
            return sendingFile;
        }

        /// <summary>
        /// Returns the target file name for this when this instance is receiving a file.
        /// </summary>
        /// <returns></returns>
        public string FileName()
        {
            return targetFileName;
        }

        /// <summary>
        /// Returns the destination folder for this file transfer when this instance is receiving a file.
        /// </summary>
        /// <returns></returns>
        public string DestinationFolder()
        {
            return targetFolder;
        }


        /// <summary>
        /// Only records the initiator. The role, sending or receiving, is chosen later by calling
        /// SendFile or ReceiveFile.
        /// </summary>
        public FileTransfer(InitiatedBy init)
        {
            initiatedBy = init;
        }

        /// <summary>
        /// Sets this instance up to be receiving a file.
        /// </summary>
        /// <param name="targetFolderPath"></param>
        /// <param name="targetFileName"></param>
        /// <param name="createTargetFolder"></param>
        /// <param name="fileSize"></param>
        /// <param name="session"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        public bool ReceiveFile(string targetFolderPath, string targetFileName, bool createTargetFolder, long fileSize, Session session, out string errMsg )
        {
            // Resets the per-transfer counters and the canceled flag before any check, so progress
            // on a reused instance starts from zero.
            string destinationPath = "";
            targetFolder = targetFolderPath;
            this.targetFileName = targetFileName;
            this.fileSize = fileSize;
            this.session = session;
            errMsg = "";
            totalBytesWritten = 0;
            canceled = false;
            try
            {
                destinationPath = Path.Combine( targetFolder, targetFileName );
            }
            catch ( Exception e )
            {
                errMsg = "There was a problem creating the final target file path. The error returned is: " + e.Message;
                return false;
            }
            // The folder is only created when asked. Otherwise a missing folder makes the
            // FileStream constructor below fail, and the method returns false.
            if ( createTargetFolder )
            {   
                try
                {
                    if ( Directory.Exists( targetFolder ) == false )
                    {
                        Directory.CreateDirectory( targetFolder );
                    }
                }
                catch ( Exception e )
                {
                    errMsg = "Could not create the directory '" + targetFolder + "'. The error returned is: " + e.Message;
                    return false;
                }
            }
            try
            {
                // FileMode.Create overwrites an existing file of the same name.
                fileStream = new FileStream( destinationPath, FileMode.Create, FileAccess.Write );
            }
            catch ( Exception e )
            {
                errMsg = "Could not create the target file. The error returnes is: " + e.Message;
                return false;
            }
            // The hook is registered last, so chunks are only accepted once the target file is
            // open.
            running = true;
            receivingFile = true;
            session.AddCommandHook( CommandHook );
            return true;
        }

        /// <summary>
        /// SetUps and initiates a file transfer to the specified session.
        /// </summary>
        /// <param name="sourceFilePath"></param>
        /// <param name="targetFolderPath"></param>
        /// <param name="targetFileName"></param>
        /// <param name="createTargetFolder"></param>
        /// <param name="session"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        public bool SendFile(string sourceFilePath, string targetFolderPath, string targetFileName, bool createTargetFolder, Session session, out string errMsg)
        {
            this.sourceFilePath = sourceFilePath;
            targetFolder = targetFolderPath;
            this.targetFileName = targetFileName;
            this.createTargetFolder = createTargetFolder;
            this.session = session;
            errMsg = "";
            percentComplete = 0;
            fileSize = 0;
            canceled = false;
            // The existence check and FileInfo run before opening, so each failure returns its own
            // message. FileShare.None keeps other processes from opening the file while it is
            // streamed.
            if ( File.Exists( sourceFilePath ) == false )
            {
                errMsg = "The file does not exist.";
                return false;
            }
            FileInfo fi;
            try
            {
                fi = new FileInfo(sourceFilePath);                
            }
            catch( Exception e )
            {
                errMsg = e.Message;
                return false;
            }
            try
            {
                fileStream = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch ( Exception e)
            {
                errMsg = e.Message;
                return false;
            }
            // The size comes from FileInfo and is sent as the FileSize attribute. SendBytes stops
            // once this many bytes have been read.
            fileSize = fi.Length;
            running = true;
            // The hook must be registered before the setup message goes out, otherwise a fast
            // reply could arrive before CommandHook can store it in setupReply.
            session.AddCommandHook( CommandHook );
            XmlObject xml = Utilities.GetInternalObj("FileTransferSetup", targetFolder);
            xml.AddAttribute("FileName", targetFileName);
            xml.AddAttribute("FileSize", fileSize.ToString() );
            xml.AddAttribute("CreateTargetFolder", createTargetFolder.ToString());
            sendingFile = true;
            if ( session.Send(xml, out errMsg) == false )
            {
                errMsg = "Could not send file data to the remote machine. The error message returned is: " + errMsg;
                running = false;
                fileStream.Close();
                session.RemoveCommandHook( CommandHook );
                return false;
            }
            // Polls every millisecond for up to five seconds while CommandHook sets setupReply on
            // the session's thread.
            DateTime timeout = DateTime.Now.AddSeconds(5);
            while ( setupReply == null && DateTime.Now < timeout )
            {
                Thread.Sleep(1);
            }
            if ( setupReply == null )
            {
                errMsg = "No reply from remote machine while setting up file transfer: The error message returned is: " + errMsg;
                running = false;
                fileStream.Close();
                session.RemoveCommandHook( CommandHook );
                return false;
            }
            else if ( setupReply.GetAttribute("", "state").Equals("false") )
            {
                errMsg = setupReply.GetAttribute("", "errorMessage");
                running = false;
                fileStream.Close();
                session.RemoveCommandHook( CommandHook );
                return false;
            }
            else
            {
                // Streaming runs on its own thread, so the caller returns as soon as setup
                // succeeds and later results arrive through the callbacks.
                new Thread( delegate () { SendBytes(); }).Start();
                return true;
            }            
        }

        /// <summary>
        /// Aborts a file transfer
        /// </summary>
        public void Cancel()
        {
            // Tells the remote side first, then clears running so SendBytes leaves its loop. The
            // canceled flag makes Close raise transferError with the message set here.
            string errMsg = "";
            lastError = "Canceled by user";
            XmlObject xml = Utilities.GetInternalObj("FileTransferAbort", "");
            xml.AddAttribute("errorMessage", lastError);
            running = false;
            canceled = true;
            session.Send(xml, out errMsg);
            session.RemoveTransfer();
            Close();
        }

        /// <summary>
        /// Used by the session to allow the file transfer to work with the session transparently. Makes sure the
        /// command pertains to this transfer then takes appropriate action.
        /// </summary>
        /// <param name="o"></param>
        private void CommandHook(XmlObject o)
        {
            // The session calls this for its internal messages. Each branch checks the internal
            // attribute, so unrelated commands pass through unchanged, and a consumed message gets
            // handled="true".
            if ( sendingFile )
            {
                if (o.GetAttribute("", "internal").Equals("FileTransferSetup"))
                {
                    setupReply = o;
                    o.AddAttribute("handled", "true");
                }
                // The finalize reply is stored for SendBytes but is not marked handled.
                if (o.GetAttribute("", "internal").Equals("FileTransferFinalize"))
                {
                    finalizeReply = o;
                }
                // An abort from the peer only clears running here. SendBytes notices on its next
                // loop check or finalize wait and then calls Close itself.
                if ( o.GetAttribute("", "internal").Equals("FileTransferAbort") )
                {
                    lastError = "Aborted by remote machine. The error returned is: " + o.GetAttribute("", "errorMessage");
                    running = false;
                    canceled = true;
                    o.AddAttribute("handled", "true");
                }
            }

            if ( receivingFile )
            {
                if ( o.GetAttribute("", "internal").Equals("FileTransferAbort") )
                {
                    lastError = "Aborted by remote machine. The error returned is: " + o.GetAttribute("", "errorMessage");
                    running = false;
                    canceled = true;
                    Close();
                    o.AddAttribute("handled", "true");
                }

                if (o.GetAttribute("", "internal").Equals("FileTransfer"))
                {
                    o.AddAttribute("handled", "true");
                    // Chunks that arrive after a cancel or abort are marked handled and dropped.
                    if (running == false)
                    {
                        return;
                    }
                    // A chunk carries exactly one content entry holding the raw bytes. Any other
                    // shape is ignored.
                    if (o.content.Count == 1)
                    {
                        byte[] bytes = null;
                        try
                        {
                            bytes = (byte[])o.content[0].Value;
                        }
                        catch (Exception e)
                        {
                            string err = "";
                            o.content.Clear();
                            o.EditAttribute("", "internal", "FileTransferAbort");
                            o.AddAttribute("errorMessage", "Synchronization error or bad data received as file bytes. (" + e.Message + ")");
                            session.Send(o, out err);
                            lastError = o.GetAttribute("", "errorMessage");
                            canceled = true;
                            Close();
                            o.AddAttribute("handled", "true");
                        }
                        if (bytes != null && bytes.Length > 0)
                        {
                            try
                            {
                                lock ( fileWriteLock )
                                {
                                    fileStream.Write(bytes, 0, bytes.Length);
                                    totalBytesWritten += bytes.Length;
                                    float temp = 0;
                                    try
                                    {
                                        // Example: 131070 of 300000 bytes gives 0.4369, which
                                        // becomes 43.69 and is stored as 43. The clamps keep the
                                        // value within 0..100.
                                        temp = totalBytesWritten / fileSize;
                                        temp *= 100;
                                        temp = temp < 0 ? 0 : temp;
                                        temp = temp > 100 ? 100 : temp;
                                        percentComplete = (ushort)temp;
                                    }
                                    catch (Exception)
                                    {
                                        ;
                                    }
                                    // Raised on the thread pool so that a slow progress handler
                                    // does not hold the write lock or delay the next chunk.
                                    ThreadPool.QueueUserWorkItem( delegate(object z) 
                                    { 
                                        transferProgress?.Invoke( percentComplete );
                                    });
                                }
                            }
                            catch (Exception e)
                            {
                                string err = "";
                                o.content.Clear();
                                o.EditAttribute("", "internal", "FileTransferAbort");
                                o.AddAttribute("errorMessage", "Could not write file bytes. (" + e.Message + ")");
                                session.Send(o, out err);
                                lastError = o.GetAttribute("", "errorMessage");
                                canceled = true;
                                Close();
                                o.AddAttribute("handled", "true");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Where the magic happens. Reads bytes from the soure file and sends them to the remote machine.
        /// </summary>
        private void SendBytes()
        {
            string errMsg = "";
            // The chunk size is 131070 bytes. For a 300000-byte file the reads are 131070, 131070
            // and 37860 bytes, reported as 43, 87 and 100 percent.
            int seq = (131072 - 2);
            float totalBytesSent = 0;
            long totalBytes = 0;
            int size = 0;
            byte[] buffer = new byte[ seq ];
            XmlObject send = null;
            float temp = 0;
            // Stops once fileSize bytes have been read, or when Cancel, a peer abort or a send
            // failure clears running.
            while ( totalBytes < fileSize && running)
            {
                // A short read shrinks the buffer, and this step restores the full size before the
                // next read.
                if ( seq != buffer.Length )
                {
                    Array.Resize(ref buffer, seq);
                }
                size = fileStream.Read(buffer, 0, buffer.Length);
                if ( size != buffer.Length)
                {
                    // session.Send is given the whole array, so the array length must equal the
                    // number of bytes read.
                    Array.Resize(ref buffer, size);
                }
                // A failed send clears running, so the loop exits after this pass and the else
                // branch below calls Close with the error.
                if ( session.Send(buffer, out errMsg, true) == false )
                {
                    errMsg = "Could not send file data to the remote machine. The error message returned is: " + errMsg;
                    lastError = errMsg;
                    canceled = true;
                    running = false;
                }
                try
                {
                    temp = (totalBytesSent + size) / fileSize;
                    temp *= 100;
                    temp = temp < 0 ? 0 : temp;
                    temp = temp > 100 ? 100 : temp;
                    percentComplete = (ushort)temp;
                }
                catch (Exception)
                {
                    ;
                }
                ThreadPool.QueueUserWorkItem(delegate (object z) 
                { 
                    transferProgress?.Invoke(percentComplete); 
                });
                totalBytesSent += size;
                totalBytes += size;
            }
            if ( running )
            {
                send = Utilities.GetInternalObj("FileTransferFinalize", "");
                // When the receiver started the transfer, the first finalize asks it not to close
                // yet. A second finalize with close="true" follows after the reply.
                if ( initiatedBy == InitiatedBy.Receiver )
                {
                    send.AddAttribute("close", "false");
                }
                else
                {
                    send.AddAttribute("close", "true");
                }
                if ( session.Send( send, out errMsg ) == false )
                {
                    errMsg = "Could not finalize this file transfer. The error message returned is: " + errMsg;
                    lastError = errMsg;
                    canceled = true;
                    running = false;
                }
                // There is no timeout here. The wait ends only when the finalize reply arrives or
                // running is cleared by an abort or by Cancel.
                while ( finalizeReply == null && running == true )
                {
                    Thread.Sleep(1);
                }
                if ( running == false )
                {
                    Close();
                    return;
                }
                // A refused finalize marks the transfer canceled and keeps the remote message in
                // lastError.
                if ( finalizeReply.GetAttribute("", "state").Equals("false") )
                {
                    lastError = finalizeReply.GetAttribute("", "errorMessage");
                    canceled = true;
                }
                if (initiatedBy == InitiatedBy.Receiver )
                {
                    send = Utilities.GetInternalObj("FileTransferFinalize", "");
                    send.AddAttribute("close", "true");
                    if (session.Send(send, out errMsg) == false)
                    {
                        errMsg = "Could not finalize this file transfer. The error message returned is: " + errMsg;
                        transferError?.Invoke(errMsg);
                        running = false;
                    }
                }
            }                        
            else
            {
                // Any stop with a recorded error counts as canceled, so Close raises transferError
                // rather than transferComplete.
                if ( lastError != null && lastError != "" )
                {
                    if ( canceled == false )
                    {
                        canceled = true;
                    }
                }
                Close();
            }
        }

        /// <summary>
        /// Closes filestreams and unregisters this filetransfer with the session it was created with.
        /// </summary>
        public void Close()
        {
            // The lock and the closed flag make repeat calls return at once. The stream close is
            // wrapped because the stream may already be closed or may never have been opened.
            lock ( closer )
            {
                if ( closed == true )
                    return;
                running = false;
                try
                {
                    fileStream.Close();
                }
                catch (Exception) { }
                session.RemoveCommandHook(CommandHook);
                session.RemoveTransfer();
                Thread.Sleep(5);
                // The canceled flag picks the callback: transferError with lastError, or
                // transferComplete.
                if (canceled)
                {
                    transferError?.Invoke(lastError);
                }
                else
                {
                    transferComplete?.Invoke();
                }
                closed = true;
            }
        }
    }
}
