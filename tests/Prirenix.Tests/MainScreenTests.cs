/*
 * Drives the app's main screen against a local ServerStub, one per test and disposed by its using
 * block. Covered are the menu, stats, health, background sync and support pages. Steps are given
 * as command strings, and the asserts read the screen text that results or, through server.Client,
 * what the server recorded. Tests that wait on pages filled in the background also require a
 * counter taken before the wait to read zero at the end.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xunit;

namespace Prirenix.Tests
{
    public class MainScreenTests
    {
        /// <summary>
        /// Moves the time slot of the first event's second product to two to three hours from now,
        /// so the current time lies outside it.
        /// </summary>
        static void SlotOutsideNow(JObject data) =>
            data["configuration"]["events"][0]["products"][1]["time_slot"] =
                JObject.FromObject(new { start_time = TestData.HoursFromNow(2), end_time = TestData.HoursFromNow(3) });

        [Fact]
        public void MenuChangesTheModeAndLetsManagersIgnoreTimeSlots()
        {
            using (var server = new ServerStub(SlotOutsideNow))
            {
                Ui.OpenInMode(server);
                Ui.Do("menu");
                Assert.Contains("Session (session): Saturday of Saturday", Ui.Screen);
                // The first mode offers one session and no Ignore time slots toggle. Answering No
                // to Operations keeps the mode, and answering Yes returns to the operations list.
                Assert.DoesNotContain("Ignore time slots", Ui.Screen);
                Ui.Do("tap Operations", "answer No");
                Assert.Contains("Session: Saturday", Ui.Screen);
                Ui.Do("menu", "tap Operations", "answer Yes", "wait * Test Festival");

                Ui.Do("tap Test Festival", "type username boss", "type password secret", "tap Log in", "wait <Start>",
                    "pick session Saturday", "pick entrance Main - North", "tap Start", "wait Entrance: Main - North");
                // Logged in as boss, both sessions are offered, and the SLOT code is refused while
                // its time slot still lies ahead.
                Ui.Scan("SLOT", "Not allowed");
                Ui.Do("menu");
                Assert.Contains("Session (session): Saturday of Saturday | Sunday", Ui.Screen);
                Assert.Contains("Entrance (entrance): Main - North of", Ui.Screen);
                Assert.Contains("Version 1.0.0.0", Ui.Screen);
                Ui.Do("pick session Sunday", "pick entrance Side - West", "tap Scan");
                Assert.Contains("Entrance: Side - West", Ui.Screen);
                Ui.Scan("OTHERDAY", "Valid");
                // The session and entrance picked in the menu must carry into the next scan: the
                // server's record of OTHERDAY names s-2 and e-west.
                Assert.Contains(server.Client("boss", "secret").FetchScans(0, 10).Scans, s => s.Code == "OTHERDAY" && s.SessionUid == "s-2" && s.EntranceUid == "e-west");

                Ui.Do("menu", "pick session Saturday", "pick entrance Main - North", "toggle Ignore time slots", "tap Scan");
                // With the toggle on, the same SLOT code that was refused above is accepted.
                Ui.Scan("SLOT", "Valid");
            }
        }

        [Fact]
        public void StatsCountSoldAndScannedTicketsOfTheChosenGroups()
        {
            using (var server = new ServerStub())
            {
                Ui.OpenInMode(server);
                Ui.Scan("VALID1", "Valid");
                // VALID1 is scanned first and VALID2 at Side - East, so the stats below show one
                // scan each at North and East.
                Ui.Do("menu", "pick entrance Side - East", "tap Scan");
                Ui.Scan("VALID2", "Valid");
                Ui.Do("menu", "tap Stats");
                // Taken before the wait, so the check at the end covers the totals being filled
                // in.
                var offMainThread = Ui.ChangesOffMainThread(Ui.Current);
                Ui.Do("wait Total sold: 6");
                var screen = Ui.Screen;
                Assert.Contains("Session: Saturday", screen);
                // Worked numbers: 2 scanned of 6 sold gives 33.3 %. The total sold is 6 while Main
                // shows 6 and Side 5, so the total is not the sum of the groups.
                Assert.Contains("Main\r\nSold: 6".Replace("\r\n", Environment.NewLine), screen);
                Assert.Contains("Side\r\nSold: 5".Replace("\r\n", Environment.NewLine), screen);
                Assert.Contains("* North: Scanned: 1", screen);
                Assert.Contains("* East: Scanned: 1", screen);
                Assert.Contains("* South: Scanned: 0", screen);
                Assert.Contains("Total scanned: 2", screen);
                Assert.Contains("Percentage: 33.3 %", screen);

                // Toggling Main off leaves Side alone: 5 sold and only the East scan, and 1 of 5
                // gives 20.0 %.
                Ui.Do("toggle Main", "wait Total sold: 5");
                Assert.Contains("Total scanned: 1", Ui.Screen);
                Assert.Contains("Percentage: 20.0 %", Ui.Screen);
                Assert.Equal(0, offMainThread());
            }
        }

        [Fact]
        public void HealthShowsEachServersState()
        {
            using (var server = new ServerStub())
            {
                Ui.OpenInMode(server);
                Ui.Do("menu", "tap Health", "wait Online");
                var screen = Ui.Screen;
                Assert.Contains("Last ticket: 10", screen);
                Assert.Contains("127.0.0.1", screen);
                Assert.Contains("Pending scans: 0", screen);
                Assert.Contains("Last synced: " + DateTime.Now.ToString("d"), screen);

                // With the server stopped, a scan stays pending, so the page must go Offline with
                // one pending scan, then drop to zero once the server starts again.
                server.Stop();
                Ui.Do("menu", "tap Scan");
                Ui.Scan("VALID1", "Valid");
                Ui.Do("menu", "tap Health");
                var rows = Ui.Current.FindByName<ListView>("servers").ItemsSource.Cast<BindableObject>();
                // The server rows are passed in along with the page, so their changes count toward
                // the check as well.
                var offMainThread = Ui.ChangesOffMainThread(rows.Append(Ui.Current).ToArray());
                Ui.Do("wait Offline", "wait Pending scans: 1");
                server.Start();
                Ui.Do("wait Pending scans: 0");
                Assert.Equal(0, offMainThread());
            }
        }

        [Fact]
        public void BackgroundSyncPullsScansAndConfigurationAndLogsOutOfAModeTakenAway()
        {
            using (var server = new ServerStub())
            {
                Ui.OpenInMode(server);
                // Anna scans VALID1 through the server rather than on the device, yet the Find
                // page later shows it with a Valid result.
                var ticket = server.Client("anna", "letmein").Scan(Guid.NewGuid().ToString("N"), "VALID1",
                    new Core.Session { Uid = "s-1" }, new Core.Entrance { Uid = "e-south", Group = new Core.EntranceGroup() }, false);
                // Raises the configuration sequence to 2 and renames the first session. The test
                // waits for the stored operation to reach sequence 2 before reading the menu.
                server.Edit(data =>
                {
                    data["configuration"]["sequence"] = 2;
                    data["configuration"]["sessions"][0]["name"] = "Saturday late";
                });
                ServerStub.Eventually(() => Core.Operation.Open(server.Uid).Configuration.Sequence == 2, 45);
                Ui.Do("menu");
                Assert.Contains("Session (session): Saturday late of Saturday late", Ui.Screen);
                Ui.Do("tap Find", "type search VALID1", "enter search", "tap Anna Smith");
                Assert.Contains("* Result: Valid", Ui.Screen);

                server.Edit(data =>
                {
                    data["configuration"]["sequence"] = 3;
                    // Emptying the first session's allowed users, at sequence 3, must log the
                    // device out and back to the operations list.
                    data["configuration"]["sessions"][0]["allowed_users"] = new JArray();
                });
                Ui.Do("wait You have been logged out!", "answer OK");
                Assert.StartsWith("== Operations ==", Ui.Screen);
            }
        }

        [Fact]
        public void SupportLinksGoToThePlatform()
        {
            using (var server = new ServerStub())
            {
                Ui.OpenInMode(server);
                var said = Ui.Said(() => Ui.Do("menu", "tap Support", "tap Call support", "tap Send an e-mail",
                    "tap Submit a request", "tap Terms and conditions", "tap Privacy policy"));
                // The five taps must give exactly five lines starting with (opens, among them a
                // tel: link and a mailto: link.
                Assert.Equal(5, said.Split('\n').Count(line => line.StartsWith("(opens ")));
                Assert.Contains("(opens tel:0123456789)", said);
                Assert.Contains("(opens mailto:", said);
            }
        }
    }
}
