/*
 * Covers the encrypted paths. AesEncryptor must decrypt across separate instances that share a
 * pass phrase, and LogIn must return its credentials. Sessions and subsessions must carry messages
 * both ways when the client asks for encryption, including against a server started without it. A
 * duplicate-id refusal must still reach an encrypting client.
 */
using System.Collections.Concurrent;
using AbstractTcpLib;
using Xunit;
using static AbstractTcpLib.Core;

namespace AbstractTcpLib.Tests
{
    public class EncryptionTests
    {
        [Fact]
        public void EveryMessageDecryptsAlsoThroughAnotherEncryptorWithTheSamePassword()
        {
            AesEncryptor sender = new AesEncryptor("pass phrase");
            // A second instance from the same pass phrase decrypts the first's output, so nothing
            // besides the pass phrase must be shared between the two ends.
            AesEncryptor receiver = new AesEncryptor("pass phrase");
            string first = sender.Encrypt("first message");
            string second = sender.Encrypt("second message");
            Assert.Equal("first message", sender.Decrypt(first));
            Assert.Equal("second message", sender.Decrypt(second));
            Assert.Equal("first message", receiver.Decrypt(first));
            Assert.Equal("second message", receiver.Decrypt(second));
            // A wrong pass phrase makes Decrypt return null instead of throwing.
            Assert.Null(new AesEncryptor("other").Decrypt(sender.Encrypt(new byte[] { 1, 2, 3 })));
        }

        [Fact]
        public void LogInGivesBackItsCredentials()
        {
            LogIn login = new LogIn("alice", "s3cret");
            Assert.Equal("alice", login.GetUsername());
            Assert.Equal("s3cret", login.GetPassword());
        }

        [Fact]
        public void EncryptedSessionAndSubSessionCarryEveryObject()
        {
            using (Harness h = new Harness(23111, useEncryption: true))
            {
                BlockingCollection<CommData> received = new BlockingCollection<CommData>();
                Client client = h.Connect("alpha", received, useEncryption: true);
                Session session = h.GetSession("alpha");
                foreach (string text in new[] { "one", "two" })
                {
                    Assert.True(client.Send(text, out string errMsg), errMsg);
                    Assert.Equal(text, Harness.Next(h.serverData).deSerialized);
                    Assert.True(session.Send(text + " back", out errMsg), errMsg);
                    // Only string payloads count; any other data the client callback collects is
                    // skipped.
                    Assert.Equal(text + " back", Harness.Next(received, d => d.deSerialized is string).deSerialized);
                }
                // An array-encoded packet that is no message of the library's: the session goes on.
                PacketOptions arrayOptions = new PacketOptions { dataFormat = PacketOptions.DataFormat.ByteArray, compression = PacketOptions.Compression.Disabled };
                // Builds an uncompressed ByteArray packet with the session's encryptor and writes
                // it straight to the socket, bypassing Send. The following Send must still arrive,
                // showing the client skips the packet and keeps the session.
                session.GetConnectionSocket().Send(Utilities.CreatePacket(new byte[] { 1, 2, 3 }, session.GetEncryptor(), true, arrayOptions));
                Assert.True(session.Send("after", out string afterErr), afterErr);
                Harness.Next(received, d => "after".Equals(d.deSerialized));

                // The subsession is opened over the already encrypted session.
                Session sub = Harness.CreateSubSession(client, "sub");
                foreach (string text in new[] { "three", "four" })
                {
                    Assert.True(sub.Send(text, out string errMsg), errMsg);
                    Assert.Equal(text, Harness.Next(h.serverData, d => d.deSerialized is string).deSerialized);
                }
                client.Close();
            }
        }

        [Fact]
        public void PlainServerServesAnEncryptedClient()
        {
            using (Harness h = new Harness(23113))
            {
                BlockingCollection<CommData> received = new BlockingCollection<CommData>();
                Client client = h.Connect("alpha", received, useEncryption: true);
                // The server marks the session encrypted although it was started without
                // encryption, so the client's request decides.
                Assert.True(h.GetSession("alpha").IsEncrypted());
                foreach (string text in new[] { "one", "two" })
                {
                    Assert.True(client.Send(text, out string errMsg), errMsg);
                    Assert.Equal(text, Harness.Next(h.serverData).deSerialized);
                }
                client.Close();
            }
        }

        [Fact]
        public void EncryptedConnectReportsTheRefusal()
        {
            using (Harness h = new Harness(23112, useEncryption: true))
            {
                BlockingCollection<CommData> received = new BlockingCollection<CommData>();
                Client client = h.Connect("alpha", received, useEncryption: true);
                Client duplicate = new Client(received.Add);
                // The refusal text comes back intact through the encrypted handshake.
                Assert.False(duplicate.Connect("127.0.0.1", h.port, "alpha", out string errMsg, true));
                Assert.Equal("Duplicate session.", errMsg);
                client.Close();
            }
        }
    }
}
