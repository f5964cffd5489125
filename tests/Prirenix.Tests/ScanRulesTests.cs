/*
 * Tests Operation's judging, lookup and counting directly, with no UI and no reachable server. The
 * server TestData adds refuses every connection, so each result comes from the local rules and the
 * stored scans. GetScanResult answers with a lowercase result key and stores nothing; ScanCode
 * stores a scan, which later judgements then see.
 */
using System;
using System.Linq;
using Prirenix.Core;
using Xunit;

namespace Prirenix.Tests
{
    public class ScanRulesTests
    {
        /// <summary>
        /// xUnit makes a new instance for each fact, so every test starts with unscanned tickets in
        /// its own operation file.
        /// </summary>
        readonly Operation operation = TestData.NewOperation();
        Session Saturday => operation.Configuration.GetSession("s-1");
        Session Sunday => operation.Configuration.GetSession("s-2");
        Entrance At(string uid) => operation.Configuration.GetEntrance(uid);
        User Anna => operation.Configuration.GetUser("anna");

        /// <summary>
        /// Looks the code up and judges the ticket as found. For NOSUCHCODE this passes on whatever
        /// FindTicket gives for a missing code.
        /// </summary>
        string Judge(string code, Session session, string entrance, bool ignoreTimeSlots = false) =>
            operation.GetScanResult(operation.FindTicket(code), session, At(entrance), ignoreTimeSlots);

        [Fact]
        public void RefusesUnknownInvalidAndExpiredTickets()
        {
            Assert.Equal("unknown", Judge("NOSUCHCODE", Saturday, "e-north"));
            Assert.Equal("ticket_invalid", Judge("INVALID", Saturday, "e-north"));
            // Expiry counts as ticket_invalid, the same as a ticket flagged invalid.
            Assert.Equal("ticket_invalid", Judge("EXPIRED", Saturday, "e-north"));
            Assert.Equal("valid", Judge("VALID1", Saturday, "e-north"));
        }

        [Fact]
        public void RefusesWhatTheSessionTheGroupOrTheEntranceDoesNotAllow()
        {
            // OTHERDAY passes only with both the Sunday session and e-east. Either one alone
            // fails, so the session and entrance checks both apply.
            Assert.Equal("not_allowed", Judge("OTHERDAY", Saturday, "e-east"));
            Assert.Equal("not_allowed", Judge("OTHERDAY", Sunday, "e-north"));
            Assert.Equal("valid", Judge("OTHERDAY", Sunday, "e-east"));
            // VIP on the same Saturday is refused at e-south but passes at e-north, so the
            // entrance alone decides this case.
            Assert.Equal("not_allowed", Judge("VIP", Saturday, "e-south"));
            Assert.Equal("valid", Judge("VIP", Saturday, "e-north"));
        }

        [Fact]
        public void MembershipTicketPassesEveryRestriction()
        {
            // MEMBER passes at e-south, where VIP fails, and on Sunday at e-west.
            Assert.Equal("valid", Judge("MEMBER", Saturday, "e-south"));
            Assert.Equal("valid", Judge("MEMBER", Sunday, "e-west"));
        }

        [Fact]
        public void ValidScanMakesTheTicketSeenInThatSessionOnly()
        {
            // Seen is tracked per session, not per entrance: the same session at another entrance
            // gives seen, while Sunday still gives valid.
            operation.ScanCode("VALID1", Saturday, Anna, At("e-north"), false);
            Assert.Equal("seen", Judge("VALID1", Saturday, "e-south"));
            Assert.Equal("valid", Judge("VALID1", Sunday, "e-east"));
        }

        [Fact]
        public void TimeSlotProductOutsideItsSlotIsAllowedOnlyWhenSlotsAreIgnored()
        {
            // A separate configuration is needed because the slot times are changed before the
            // operation is built from it.
            var configuration = TestData.NewConfiguration();
            var slot = configuration.GetProduct("p-slot").TimeSlot;
            // HoursFromNow adds the hours to the current hour modulo 24. At 14:xx this gives
            // 16:00–17:00, so now lies outside the slot. At 22:xx it gives 00:00–01:00.
            slot.Start = TestData.HoursFromNow(2);
            slot.End = TestData.HoursFromNow(3);
            var slotted = TestData.NewOperation(configuration);
            var ticket = slotted.FindTicket("SLOT");
            var session = slotted.Configuration.GetSession("s-1");
            var entrance = slotted.Configuration.GetEntrance("e-north");
            Assert.Equal("not_allowed", slotted.GetScanResult(ticket, session, entrance, false));
            // Passing true skips the slot check, and nothing else changes between the two calls.
            Assert.Equal("valid", slotted.GetScanResult(ticket, session, entrance, true));
        }

        [Fact]
        public void ScanWithoutServerIsJudgedLocallyAndStored()
        {
            // Makes the refusing server the master, so ScanCode has to judge locally.
            operation.GetMasterServer();
            var scan = operation.ScanCode("VALID2", Saturday, Anna, At("e-north"), false);
            Assert.Equal("valid", scan.Result);
            Assert.Equal("t-2", scan.TicketUid);
            var stored = operation.Db.Table<Scan>().Single();
            Assert.Equal(scan.Uid, stored.Uid);
            // No SourceServerId marks the scan as judged locally; server-judged scans carry the
            // server's id.
            Assert.Null(stored.SourceServerId);
            // The stored scan makes the next scan in the same session seen.
            Assert.Equal("seen", operation.ScanCode("VALID2", Saturday, Anna, At("e-north"), false).Result);
        }

        [Fact]
        public void FindTicketsMatchesEveryWordOverNameEmailCodeAndOrder()
        {
            // Sorted so the assertions don't depend on the order FindTickets returns.
            string[] Find(params string[] words) =>
                operation.FindTickets(words).Select(t => t.Code).OrderBy(c => c).ToArray();
            Assert.Equal(new[] { "VALID1", "VALID2" }, Find("anna"));
            Assert.Equal(new[] { "VALID1" }, Find("anna", "smith"));
            Assert.Equal(new[] { "VALID2" }, Find("jones@example"));
            // Matches VALID1 through its order, which the test name says is searched too.
            Assert.Equal(new[] { "VALID1" }, Find("42"));
            Assert.Equal(new[] { "TARGET" }, Find("targ"));
            Assert.Empty(Find("anna", "brown"));
            // With no words nothing matches, rather than everything.
            Assert.Empty(Find());
        }

        [Fact]
        public void CountsSoldAndScannedTickets()
        {
            operation.ScanCode("VALID1", Saturday, Anna, At("e-north"), false);
            operation.ScanCode("VALID2", Saturday, Anna, At("e-east"), false);
            operation.ScanCode("VALID1", Saturday, Anna, At("e-north"), false);
            operation.ScanCode("INVALID", Saturday, Anna, At("e-north"), false);
            // Of these five scans, two Saturday scans are valid. The repeat VALID1 is seen,
            // INVALID is refused and the last one is on Sunday.
            operation.ScanCode("VALID2", Sunday, Anna, At("e-west"), false);

            var main = operation.Configuration.EntranceGroups[0];
            var side = operation.Configuration.EntranceGroups[1];
            var perEntrance = operation.GetScannedPerEntrance(Saturday);
            Assert.Equal(2, perEntrance.Count);
            // Only the valid Saturday scans are counted, one at each entrance.
            Assert.Equal(1, perEntrance["e-north"]);
            Assert.Equal(1, perEntrance["e-east"]);
            // Main alone counts the north scan and adding side counts east too, so main holds
            // e-north and side holds e-east. An empty group list gives 0.
            Assert.Equal(1, operation.GetTotalScanned(Saturday, new[] { main }.ToList()));
            Assert.Equal(2, operation.GetTotalScanned(Saturday, new[] { main, side }.ToList()));
            Assert.Equal(0, operation.GetTotalScanned(Saturday, new System.Collections.Generic.List<EntranceGroup>()));
            Assert.Equal(6, operation.GetTotalSold(Saturday, new[] { main }.ToList()));
            Assert.Equal(5, operation.GetTotalSold(Saturday, new[] { side }.ToList()));
            // Main sells 6 and side 5, yet together they give 6, not 11, so a ticket sold for both
            // groups is counted once.
            Assert.Equal(6, operation.GetTotalSold(Saturday, new[] { main, side }.ToList()));
        }
    }
}
