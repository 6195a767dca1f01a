/*
 * Each test points ABSTRACTTCPLIB_ACCOUNTS at a new temporary file of tab-separated user and group
 * lines. The login tests then connect Clients to a Harness server that requires login; the other
 * tests call UserAuthentication directly and check its results and errMsg texts. The variable is
 * process-wide, so these tests depend on the assembly's disabled parallelization.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using AbstractTcpLib;
using Xunit;
using static AbstractTcpLib.Core;

namespace AbstractTcpLib.Tests
{
    /// <summary>
    /// Login on connect and the user-account calls, on an account store file that each test writes.
    /// </summary>
    public class AccountTests
    {
        private static void UseStore(string name, params string[] lines)
        {
            // The Guid gives each call a new file, so nothing written by an earlier run or test is
            // read back; name only labels the file.
            string path = Path.Combine(Path.GetTempPath(), "abstracttcplib-" + name + "-" + Guid.NewGuid() + ".txt");
            File.WriteAllLines(path, lines);
            // From here on, every store read in this process uses the new file, including the
            // server's reads.
            Environment.SetEnvironmentVariable("ABSTRACTTCPLIB_ACCOUNTS", path);
        }

        [Fact]
        public void LoginOnConnectAcceptsAStoredUserAndRefusesAWrongPassword()
        {
            // Line formats are user, name, password and group, name, members.
            UseStore("login", "user\talice\tsecret", "group\tUsers\talice");
            using (Harness h = new Harness(23131, requireLogin: true))
            {
                BlockingCollection<CommData> received = new BlockingCollection<CommData>();
                Client client = new Client(received.Add);
                // Login comes before Connect so the connect carries the credentials; the test then
                // checks that the server records alice as the session's user.
                client.Login("alice", "secret");
                Assert.True(client.Connect("127.0.0.1", h.port, "alpha", out string errMsg), errMsg);
                Assert.Equal("alice", h.GetSession("alpha").GetUsername());

                Client intruder = new Client(received.Add);
                intruder.Login("alice", "guess");
                // A known name with the wrong password is refused at connect, and errMsg gets the
                // server's "Auth failure." text.
                Assert.False(intruder.Connect("127.0.0.1", h.port, "beta", out errMsg));
                Assert.Equal("Auth failure.", errMsg);
                client.Close();
            }
        }

        [Fact]
        public void EncryptedSubSessionThatTheServerRefusesReportsTheFailure()
        {
            UseStore("subsession", "user\talice\tsecret", "group\tUsers\talice");
            using (Harness h = new Harness(23132, useEncryption: true, requireLogin: true))
            {
                Client client = new Client(new BlockingCollection<CommData>().Add);
                client.Login("alice", "secret");
                Assert.True(client.Connect("127.0.0.1", h.port, "alpha", out string errMsg, true), errMsg);
                // Changing alice's stored password after the main session is up makes the
                // subsession's credentials, still "secret", fail the server's check.
                UseStore("subsession-changed", "user\talice\tchanged", "group\tUsers\talice");
                // Runs on a task with a twenty-second wait, so a hang fails the test instead of
                // blocking the run.
                Task<bool> create = Task.Run(() => client.CreateSubSession("sub", out errMsg));
                Assert.True(create.Wait(20000), "CreateSubSession did not return.");
                Assert.False(create.Result);
                Assert.NotEqual("", errMsg);
                client.Close();
            }
        }

        [Fact]
        public void AccountCallsAnswerFromTheStore()
        {
            UseStore("accounts", "group\tUsers", "group\tAdministrators");
            string errMsg = "";
            Assert.True(UserAuthentication.CreateLocalUserAccount("bob", "pw", "Bob", "a user", false, true, ref errMsg), errMsg);
            Assert.True(UserAuthentication.AddUserToLocalGroup("bob", "Administrators", ref errMsg), errMsg);

            // The new account is in Users as well as Administrators, in that order.
            Assert.Equal(new[] { "Users", "Administrators" }, UserAuthentication.GetLocalUserGroups("bob"));
            // Group names match regardless of case.
            Assert.True(UserAuthentication.IsInGroup("bob", "administrators", ref errMsg));
            Assert.False(UserAuthentication.IsInDomain());
            Assert.True(UserAuthentication.IsAuthenticated("bob", "pw"));
            // Passwords are compared case-sensitively.
            Assert.False(UserAuthentication.IsAuthenticated("bob", "PW"));
            Assert.False(UserAuthentication.IsAuthenticated("carol", "pw"));
            // An unknown user gives an empty group list, not an error.
            Assert.Empty(UserAuthentication.GetLocalUserGroups("carol"));
        }

        [Fact]
        public void AccountCallsReportWhatTheStoreRefuses()
        {
            UseStore("refusals", "user\tbob\tpw", "group\tUsers\tbob");
            string errMsg = "";
            Assert.False(UserAuthentication.CreateLocalUserAccount("bob", "other", "Bob", "", false, true, ref errMsg));
            Assert.Equal("The account already exists.", errMsg);
            // The refused create left the existing password unchanged.
            Assert.True(UserAuthentication.IsAuthenticated("bob", "pw"));
            // A group the store does not hold cannot be joined.
            Assert.False(UserAuthentication.AddUserToLocalGroup("bob", "Guests", ref errMsg));
            Assert.False(UserAuthentication.AddUserToLocalGroup("carol", "Users", ref errMsg));
            Assert.Equal("The user name could not be found.", errMsg);
            Assert.False(UserAuthentication.IsInGroup("bob", "Administrators", ref errMsg));
        }
    }
}
