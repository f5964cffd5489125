/*
 * Drives the pages for adding, opening, deleting and entering an operation, each against a
 * ServerStub. Import stores the server's operation through anna's client with a progress callback
 * that does nothing, so a test can begin with the operation already on the device.
 */
using System.IO;
using Prirenix.Core;
using Xunit;

namespace Prirenix.Tests
{
    public class OperationPagesTests
    {
        static Operation Import(ServerStub server) =>
            new OperationManager().ImportOperation(server.Client("anna", "letmein"), progress => { });

        [Fact]
        public void AddOperationByTypedAddress()
        {
            using (var server = new ServerStub())
            {
                Ui.Start();
                // Text that is not an address is refused, and a valid address for anna fills in
                // the user name.
                Ui.Do("tap Add", "type uri not an address", "enter uri");
                Assert.Contains("This is not a valid operation address.", Ui.Screen);

                Ui.Do("type uri " + Ui.Address(server, "anna"), "enter uri");
                Assert.Contains("{username: anna}", Ui.Screen);
                // An empty password is refused at once with no wait step, while a wrong one is
                // only shown after a wait.
                Ui.Do("type password", "tap Log in");
                Assert.Contains("Wrong user name or password.", Ui.Screen);
                Ui.Do("type password wrong", "tap Log in", "wait Wrong user name or password.");
                Assert.Contains("== Log in ==", Ui.Screen);

                Ui.Do("type password letmein", "tap Log in", "wait <Start>", "back");
                Assert.Contains("* Test Festival", Ui.Screen);
                Assert.True(File.Exists(Operation.FormatFilename(server.Uid)));
            }
        }

        [Fact]
        public void AddOperationByCamera()
        {
            using (var server = new ServerStub())
            {
                Ui.Start();
                Ui.Do("tap Add", "tap Camera", "tap Hardware");
                // Tapping Hardware must lead back to the Add operation page.
                Assert.StartsWith("== Add operation ==", Ui.Screen);

                Ui.Do("tap Camera", "tap Scan", "wait (camera: reading codes)", "camera " + Ui.Address(server, "anna"));
                Assert.Contains("{username: anna}", Ui.Screen);
                Ui.Do("type password letmein", "tap Log in", "wait <Start>");

                // After an add by camera, a restart makes Add open straight on the page for
                // scanning the address.
                Ui.Start(fresh: false);
                Ui.Do("tap Add");
                Assert.StartsWith("== Scan the operation's address ==", Ui.Screen);
            }
        }

        [Fact]
        public void OpenStoredOperationOnlineOfflineAndByItsAddress()
        {
            // Not in a using block, because the server is disposed partway and the last login must
            // still succeed with it gone.
            var server = new ServerStub();
            Ui.FreshData();
            Import(server).Dispose();
            Ui.Start(fresh: false);
            Ui.Do("tap Test Festival", "type password wrong", "tap Log in", "wait Wrong user name");
            Ui.Do("type password letmein", "tap Log in", "wait <Start>", "back");

            var stored = Operation.Open(server.Uid);
            // A scan stored on the device must survive adding the same operation again by its
            // address, and stay exactly one row.
            stored.Db.Insert(new Scan { Uid = "kept", Code = "VALID1" });
            stored.Dispose();
            Ui.Do("tap Add", "type uri " + Ui.Address(server, "anna"), "enter uri", "type password letmein", "tap Log in", "wait <Start>", "back");
            stored = Operation.Open(server.Uid);
            Assert.Equal(1, stored.Db.Table<Scan>().Where(s => s.Uid == "kept").Count());
            stored.Dispose();

            server.Dispose();
            Ui.Do("tap Test Festival", "type password wrong", "tap Log in", "wait Wrong user name");
            Ui.Do("type password letmein", "tap Log in", "wait <Start>");
        }

        [Fact]
        public void DeleteStoredOperation()
        {
            using (var server = new ServerStub())
            {
                Ui.FreshData();
                Import(server).Dispose();
                Ui.Start(fresh: false);
                Ui.Do("tap Delete Test Festival");
                Assert.DoesNotContain("Test Festival", Ui.Screen);
                Assert.False(File.Exists(Operation.FormatFilename(server.Uid)));

                Ui.Start(fresh: false);
                Assert.DoesNotContain("Test Festival", Ui.Screen);
            }
        }

        [Fact]
        public void ChooseTheModeAmongTheUsersSessionsAndEntrances()
        {
            using (var server = new ServerStub())
            {
                Ui.FreshData();
                Import(server).Dispose();
                Ui.Start(fresh: false);
                Ui.Do("tap Test Festival", "type password letmein", "tap Log in", "wait <Start>");
                // Stripping carriage returns and appending a newline makes the match end at a line
                // end, so Saturday must be the only session offered.
                Assert.Contains("Session (session): - of Saturday\n", Ui.Screen.Replace("\r", "") + "\n");
                Assert.Contains("Entrance (entrance): - of Main - North | Side - East", Ui.Screen);

                Ui.Do("pick session Saturday", "tap Start");
                // A session alone is not enough to start.
                Assert.Contains("Choose a session and an entrance.", Ui.Screen);
                Ui.Do("pick entrance Side - East", "tap Start");
                Assert.Contains("Entrance: Side - East", Ui.Screen);
                Ui.Do("menu", "tap Health", "wait Online");

                Ui.Start(fresh: false);
                Ui.Do("tap Test Festival", "type password letmein", "tap Log in", "wait <Start>");
                // After a restart and login, the session and entrance chosen before are shown
                // already picked.
                Assert.Contains("Session (session): Saturday of Saturday", Ui.Screen);
                Assert.Contains("Entrance (entrance): Side - East of", Ui.Screen);
            }
        }
    }
}
