using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using AbstractTcpLib;
using Xunit;
using static AbstractTcpLib.Core;

namespace AbstractTcpLib.Tests
{
    public class FileTransferTests
    {
        private static string TempFolder()
        {
            // A new folder per call, so no test meets another's files.
            string folder = Path.Combine(Path.GetTempPath(), "abstracttcplib-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static byte[] WriteFile(string path)
        {
            byte[] bytes = new byte[300000];   // more than two 128 KiB chunks
            // A fixed seed gives the same bytes on every run.
            new Random(7).NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            return bytes;
        }

        [Fact]
        public void SendFileDeliversTheWholeFile()
        {
            using (Harness h = new Harness(23151))
            {
                BlockingCollection<FileTransfer> receiving = new BlockingCollection<FileTransfer>();
                h.server.receivingFile = receiving.Add;
                Client client = h.Connect("alpha", new BlockingCollection<CommData>());
                Session sub = Harness.CreateSubSession(client, "files");
                string source = Path.Combine(TempFolder(), "source.bin"), target = TempFolder();
                byte[] bytes = WriteFile(source);

                ManualResetEvent complete = new ManualResetEvent(false);
                int progressCalls = 0;
                // Progress may be reported from other threads, hence the interlocked count.
                Assert.True(sub.SendFile(source, target, "copy.bin", () => complete.Set(), p => Interlocked.Increment(ref progressCalls), e => { }, out string errMsg), errMsg);
                Assert.Equal("copy.bin", Harness.Next(receiving).FileName());
                // The receiving callback fires when the transfer starts, so completion is awaited
                // on its own.
                Assert.True(complete.WaitOne(10000));
                Assert.True(progressCalls > 0);
                Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(target, "copy.bin")));

                // A missing source fails at once through errMsg, with no callback.
                Assert.False(sub.SendFile(Path.Combine(target, "missing.bin"), target, "x.bin", null, null, null, out errMsg));
                Assert.Equal("The file does not exist.", errMsg);

                // A target the receiver refuses: the source file is not left open.
                Assert.False(sub.SendFile(source, source, "x.bin", null, null, null, out errMsg));
                // The target is an existing file, so no directory can be made there.
                Assert.StartsWith("Could not create the directory", errMsg);
                // FileShare.None makes this open throw if any handle on the source is still open.
                File.Open(source, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
                client.Close();
            }
        }

        [Fact]
        public void GetFilePullsAFileFromTheServer()
        {
            using (Harness h = new Harness(23152))
            {
                Client client = h.Connect("alpha", new BlockingCollection<CommData>());
                BlockingCollection<FileTransfer> receiving = new BlockingCollection<FileTransfer>();
                client.receivingAFile = receiving.Add;
                Session sub = Harness.CreateSubSession(client, "files");
                string source = Path.Combine(TempFolder(), "source.bin"), target = TempFolder();
                byte[] bytes = WriteFile(source);

                ManualResetEvent complete = new ManualResetEvent(false);
                Assert.True(sub.GetFile(source, target, "pulled.bin", () => complete.Set(), null, null, out string errMsg), errMsg);
                Assert.Equal("pulled.bin", Harness.Next(receiving).FileName());
                Assert.True(complete.WaitOne(10000));
                Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(target, "pulled.bin")));

                Assert.False(sub.GetFile(Path.Combine(target, "missing.bin"), target, "x.bin", null, null, null, out errMsg));
                Assert.Equal("The file does not exist.", errMsg);
                client.Close();
            }
        }

        [Fact]
        public void CanceledAndFailedTransfersReachOnlyTheErrorCallbacks()
        {
            using (Harness h = new Harness(23153))
            {
                BlockingCollection<string> errors = new BlockingCollection<string>();
                h.server.receivingFile = transfer => { transfer.transferError = errors.Add; transfer.transferComplete = () => errors.Add("complete"); };
                Client client = h.Connect("alpha", new BlockingCollection<CommData>());
                string folder = TempFolder(), source = Path.Combine(folder, "big.bin");
                // Twenty million bytes keep the transfer running long enough to be canceled or to
                // fail mid-way.
                File.WriteAllBytes(source, new byte[20000000]);

                // Canceled by the sender: both ends report it.
                Session sub = Harness.CreateSubSession(client, "files");
                Assert.True(sub.SendFile(source, Path.Combine(folder, "target"), "big.bin", () => errors.Add("complete"), null, errors.Add, out string errMsg), errMsg);
                sub.GetCurrentFileTransfer().Cancel();
                // One error comes from each end, in either order.
                string[] both = { Harness.Next(errors), Harness.Next(errors) };
                Assert.Contains("Canceled by user", both);
                Assert.Contains("Aborted by remote machine. The error returned is: Canceled by user", both);
                // The short wait catches a "complete" that arrives after the errors.
                Assert.False(errors.TryTake(out string _, 500), "A canceled transfer was also reported complete.");

                // The receiver's disk is full: both ends report the write error.
                sub = Harness.CreateSubSession(client, "full");
                // On Linux, /dev/full rejects every write as if the disk were full, so the
                // receiver's write fails.
                Assert.True(sub.SendFile(source, "/dev", "full", () => errors.Add("complete"), null, errors.Add, out errMsg), errMsg);
                both = new[] { Harness.Next(errors), Harness.Next(errors) };
                Assert.Contains(both, e => e.StartsWith("Could not write file bytes."));
                Assert.Contains(both, e => e.StartsWith("Aborted by remote machine. The error returned is: Could not write file bytes."));
                Assert.False(errors.TryTake(out string _, 500), "A failed transfer was also reported complete.");

                // The sender's session closes while it sends.
                sub = Harness.CreateSubSession(client, "closed");
                Assert.True(sub.SendFile(source, folder, "copy.bin", () => errors.Add("complete"), null, errors.Add, out errMsg), errMsg);
                Assert.True(client.CloseSubSession("closed", out errMsg), errMsg);
                // Only the sender's error is expected, since its subsession is the one that
                // closed.
                Assert.StartsWith("Could not send file data to the remote machine.", Harness.Next(errors));
                Assert.False(errors.TryTake(out string _, 500), "A failed transfer was also reported complete.");
                client.Close();
                // Removes the twenty-million-byte file.
                Directory.Delete(folder, true);
            }
        }
    }
}
