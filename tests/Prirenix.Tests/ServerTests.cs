/*
 * Tests how Operation works with a real server process: importing, logging in online, judging
 * scans with and without the server, background sync and how sync handles failures. LocalCopy
 * builds an operation from the test data under the server's uid, with anna as user and credentials
 * on its master server, as if it had been imported. The static editors change the server's data
 * before the process starts, so the server holds a ticket or configuration that the local copy
 * lacks.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Prirenix.Core;
using Xunit;

namespace Prirenix.Tests
{
    public class ServerTests
    {
        /// <summary>
        /// The local copy has no such ticket, so only the server can judge it or supply it.
        /// </summary>
        static void AddServerOnlyTicket(JObject data) =>
            ((JArray)data["tickets"]).Add(JObject.Parse(
                "{ 'uid': 't-11', 'sequence': 11, 'code': 'SERVERONLY', 'is_valid': true, 'product_uid': 'p-day' }"));

        static void RenameSaturday(JObject data)
        {
            // The local configuration stays at sequence 1, so sequence 2 and the new name show
            // that the server's copy was taken.
            data["configuration"]["sequence"] = 2;
            data["configuration"]["sessions"][0]["name"] = "Saturday late";
        }

        static Operation LocalCopy(ServerStub server, string username, string password)
        {
            var configuration = TestData.NewConfiguration();
            configuration.Uid = server.Uid;
            var operation = TestData.NewOperation(configuration, server.Root);
            operation.User = operation.Configuration.GetUser(username);
            // Has to come before MasterServer is used: it sets the server added by NewOperation as
            // master.
            operation.GetMasterServer();
            operation.MasterServer.Username = username;
            operation.MasterServer.PlainPassword = password;
            return operation;
        }

        [Fact]
        public void ImportDownloadsTheOperationAndKeepsThePasswordHash()
        {
            using (var server = new ServerStub())
            {
                var manager = new OperationManager();
                // The userinfo in the address supplies the username. A wrong password must throw
                // Unauthorized and leave no file and no registered operation behind.
                var wrong = new Server(new Uri(server.Root.Replace("//", "//anna@") + server.Uid)) { PlainPassword = "wrong" };
                Assert.Equal("anna", wrong.Username);
                Assert.Throws<Unauthorized>(() => manager.ImportOperation(wrong, progress => { }));
                Assert.False(File.Exists(Operation.FormatFilename(server.Uid)));
                Assert.Null(manager.GetOperation(server.Uid));

                double last = 0;
                var operation = manager.ImportOperation(server.Client("anna", "letmein"), progress => last = progress);
                // The progress callback ends at exactly 1.0.
                Assert.Equal(1.0, last);
                Assert.Equal("Test Festival", manager.GetOperation(server.Uid).Name);
                Assert.Equal("u-anna", operation.User.Uid);
                Assert.Equal(server.Address, operation.MasterServer.Uri);
                Assert.Equal(10, operation.LastPulledTicket);
                operation.Dispose();

                // Reading the file back proves that the password hash and the server address were
                // saved.
                var reopened = Operation.Open(server.Uid);
                Assert.True(reopened.Configuration.GetUser("anna").IsPasswordValid("letmein"));
                Assert.Equal(server.Address, reopened.GetMasterServer().Uri);
            }
        }

        [Fact]
        public void OnlineLoginTakesTheServersNewerConfiguration()
        {
            using (var server = new ServerStub(RenameSaturday))
            {
                var operation = LocalCopy(server, "anna", "letmein");
                var manager = new OperationManager();
                // A refused login keeps sequence 1. A successful one takes sequence 2 and writes
                // it to the file that Open reads.
                Assert.False(manager.LoginOperation(operation, "anna", "wrong"));
                Assert.Equal(1, operation.Configuration.Sequence);

                Assert.True(manager.LoginOperation(operation, "anna", "letmein"));
                Assert.Equal(2, operation.Configuration.Sequence);
                Assert.Equal("Saturday late", Operation.Open(server.Uid).Configuration.GetSession("s-1").Name);
                Assert.True(operation.User.IsPasswordValid("letmein"));
            }
        }

        [Fact]
        public void ScanIsJudgedByTheServerAndLocallyWhenItIsDown()
        {
            // No using block here, because the server is disposed midway to simulate an outage.
            var server = new ServerStub(AddServerOnlyTicket);
            var operation = LocalCopy(server, "anna", "letmein");
            var session = operation.Configuration.GetSession("s-1");
            var entrance = operation.Configuration.GetEntrance("e-north");

            // SERVERONLY is unknown locally. The server judges it valid, the scan carries the
            // server's id and the ticket is stored locally.
            var scan = operation.ScanCode("SERVERONLY", session, operation.User, entrance, false);
            Assert.Equal("valid", scan.Result);
            Assert.Equal(operation.MasterServer.Id, scan.SourceServerId);
            Assert.NotNull(operation.FindTicket("SERVERONLY"));
            Assert.Equal("u-anna", server.Client("boss", "secret").FetchScans(0, 10).Scans.Single().UserUid);

            server.Dispose();
            // With the server gone, the ticket and scan stored above are judged locally as seen,
            // with no server id.
            scan = operation.ScanCode("SERVERONLY", session, operation.User, entrance, false);
            Assert.Equal("seen", scan.Result);
            Assert.Null(scan.SourceServerId);
        }

        [Fact]
        public void SyncPullsTicketsScansAndConfigurationAndPushesLocalScans()
        {
            using (var server = new ServerStub(data => { AddServerOnlyTicket(data); RenameSaturday(data); }))
            {
                var operation = LocalCopy(server, "anna", "letmein");
                var session = operation.Configuration.GetSession("s-1");
                var entrance = operation.Configuration.GetEntrance("e-north");
                // A scan made on the server by another user, for sync to pull.
                var other = server.Client("boss", "secret").Scan(Guid.NewGuid().ToString("N"), "VALID1", session, entrance, false);
                var master = operation.MasterServer;
                // With no master during ScanCode, the scan stays local, so it counts as one
                // unsynced scan for that server.
                operation.MasterServer = null;
                var local = operation.ScanCode("VALID2", session, operation.User, entrance, false);
                operation.MasterServer = master;
                Assert.Equal(1, operation.GetUnsyncedScans(master));

                operation.StartSync();
                // Sync runs in the background. The poll waits until the push, the ticket pull, the
                // scan pull and the configuration pull are all done.
                ServerStub.Eventually(() => operation.GetUnsyncedScans(master) == 0
                    && operation.FindTicket("SERVERONLY") != null
                    && operation.Db.Table<Scan>().Where(s => s.Uid == other.Scan.Uid).Count() == 1
                    && operation.Configuration.Sequence == 2);
                operation.Dispose();

                Assert.Equal("Saturday late", Operation.Open(server.Uid).Configuration.GetSession("s-1").Name);
                Assert.Contains(server.Client("boss", "secret").FetchScans(0, 10).Scans, s => s.Uid == local.Uid);
            }
        }

        [Fact]
        public void ScanPullReportsADatabaseErrorAndGoesOn()
        {
            using (var server = new ServerStub())
            {
                var operation = LocalCopy(server, "anna", "letmein");
                var other = server.Client("boss", "secret").Scan(Guid.NewGuid().ToString("N"), "VALID1",
                    operation.Configuration.GetSession("s-1"), operation.Configuration.GetEntrance("e-north"), false);
                var reported = new ConcurrentQueue<Exception>();
                operation.SyncError += reported.Enqueue;
                // Dropping the Scan table makes PullScans fail. The stack trace ties the reported
                // error to that step.
                operation.Db.Execute("DROP TABLE Scan");
                operation.StartSync();
                ServerStub.Eventually(() => reported.Any(e => e is SQLite.SQLiteException && e.StackTrace.Contains(nameof(Operation.PullScans))));
                // Once the table is back, the same sync run pulls the scan, so the error did not
                // stop it.
                operation.Db.CreateTable<Scan>();
                ServerStub.Eventually(() => operation.Db.Table<Scan>().Where(s => s.Uid == other.Scan.Uid).Count() == 1);
                operation.Dispose();
            }
        }

        [Fact]
        public void RefusedCredentialsDuringSyncLogOut()
        {
            using (var server = new ServerStub())
            {
                // The server refuses this password. Sync then raises Logout and removes every
                // syncer.
                var operation = LocalCopy(server, "anna", "changed");
                var loggedOut = new ManualResetEvent(false);
                operation.Logout += (sender, e) => loggedOut.Set();
                operation.StartSync();
                Assert.True(loggedOut.WaitOne(TimeSpan.FromSeconds(20)));
                Assert.Empty(operation.Syncers);
            }
        }
    }
}
