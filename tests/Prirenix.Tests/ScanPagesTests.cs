/*
 * Drives the mobile app end to end against a separate server process. Each test starts a
 * ServerStub and imports and opens its operation through Ui.OpenInMode. It then issues console
 * commands and checks the screen text, the colour of the scan result and what the server recorded.
 * Each command runs on the calling thread and then drains the queued main-thread work, so the
 * assertions after a command see its settled outcome.
 */
using System;
using System.IO;
using System.Linq;
using Prirenix.Core;
using Prirenix.Host;
using Prirenix.Mobile;
using Xamarin.Forms;
using Xunit;

namespace Prirenix.Tests
{
    public class ScanPagesTests
    {
        /// <summary>The app with the server's operation open as anna, at Saturday's north entrance.</summary>

        [Fact]
        public void ScanWithTheHardwareScanner()
        {
            // The using block stops the server process even when an assertion fails midway.
            using (var server = new ServerStub())
            {
                Ui.OpenInMode(server);
                // Hooked before any scan, so that a PropertyChanged raised from a worker thread
                // while the server answers is counted. The zero checked further down shows that
                // results reach the page only on the main thread.
                var offMainThread = Ui.ChangesOffMainThread(Ui.Current);
                // Said redirects Console.Out only while the action runs, so the lines counted
                // below are just what the device reported during these scans.
                var said = Ui.Said(() =>
                {
                    Ui.Scan("VALID1", "Valid");
                    Assert.Contains("(succes)", Ui.Screen);
                    Assert.Equal(Color.Lime, Ui.Result.Color);
                    // A second scan of the same code in the same session is reported as Already
                    // seen, not Valid.
                    Ui.Scan("VALID1", "Already seen");
                    Ui.Scan("NOSUCHCODE", "Unknown");
                    Ui.Scan("INVALID", "Ticket invalid");
                    Ui.Scan("OTHERDAY", "Not allowed");
                    Ui.Scan("MEMBER", "Valid");
                    // MEMBER is Valid like VALID1 but is shown in blue rather than lime.
                    Assert.Equal(Color.Blue, Ui.Result.Color);
                    // Entering an empty code must not fail as a command. The counts below show it
                    // adds no scan and no sound.
                    Ui.Do("type code", "enter code");
                });
                var lines = said.Split('\n');
                // Six scans give six sounds. Four vibrations fit the four refused results: Already
                // seen, Unknown, Ticket invalid and Not allowed.
                Assert.Equal(6, lines.Count(line => line.Contains("the speaker plays")));
                Assert.Equal(4, lines.Count(line => line.Contains("the device vibrates")));
                var client = server.Client("boss", "secret");
                // Six rows on the server means every scan reached it, refused ones included.
                Assert.Equal(6, client.FetchScans(0, 100).Scans.Count);
                Assert.Equal(0, offMainThread());

                // With the server stopped, VALID2 still shows Valid. Once the server restarts,
                // Eventually polls for up to 20 seconds until the scan has been pushed to it.
                server.Stop();
                Ui.Scan("VALID2", "Valid");
                server.Start();
                ServerStub.Eventually(() => client.FetchScans(0, 100).Scans.Any(s => s.Code == "VALID2"));
            }
        }

        [Fact]
        public void ScanWithTheCamera()
        {
            using (var server = new ServerStub())
            {
                Ui.OpenInMode(server);
                Ui.Do("tap Camera", "tap Scan", "wait (camera: reading codes)");
                // The next frame sees the code again before the main thread takes the first.
                Assert.Null(Program.Execute("camera VALID1"));
                // The repeat frame is turned down as a command, so the two frames yield one scan.
                Assert.NotNull(Program.Execute("camera VALID1"));
                Ui.Do("wait Valid");
                // A Hardware button on the page means camera mode is active.
                Assert.Contains("<Hardware>", Ui.Screen);
                Assert.Equal(Color.Lime, Ui.Result.Color);
                Ui.Do("tap Hardware");
                Assert.Contains("{code:", Ui.Screen);

                Ui.Do("tap Camera");
                // Without fresh data the same settings file is reused, so the app reopens still in
                // camera mode.
                Ui.OpenInMode(server, fresh: false);
                Assert.Contains("<Hardware>", Ui.Screen);
            }
        }

        [Fact]
        public void TicketDetailsAndLinkedTickets()
        {
            using (var server = new ServerStub())
            {
                Ui.OpenInMode(server);
                Ui.Scan("TARGET", "Valid");
                Ui.Scan("TARGET", "Already seen");
                Ui.Do("tap Details");
                var screen = Ui.Screen;
                Assert.Contains("* Code: TARGET", screen);
                Assert.Contains("* Product: Day ticket", screen);
                Assert.Contains("<Scan (off)>", screen);
                Assert.DoesNotContain("Scannable until", screen);
                // Scan history lists the newest first: after the "-- Scans" heading, Already seen
                // comes before the earlier Valid.
                Assert.True(screen.IndexOf("Already seen", screen.IndexOf("-- Scans")) < screen.LastIndexOf("Valid"));

                Ui.Do("tap Original ticket");
                Assert.Contains("* Code: ORIGINAL", Ui.Screen);
                Assert.Contains("* Target ticket: TARGET", Ui.Screen);
                // Two dismisses pop both detail pages, back to the scan page.
                Ui.Do("tap Dismiss", "tap Dismiss");
                Assert.StartsWith("== Scan ==", Ui.Screen);

                Ui.Scan("EXPIRED", "Ticket invalid");
                Ui.Do("tap Details");
                Assert.Contains("* Scannable until: ", Ui.Screen);
            }
        }

        [Fact]
        public void FindAConsumerAndScanFromTheirDetails()
        {
            using (var server = new ServerStub())
            {
                Ui.OpenInMode(server);
                // Both words must match, so Anna Jones is left out.
                Ui.Do("menu", "tap Find", "type search anna smith", "enter search");
                Assert.Contains("* Anna Smith: VALID1", Ui.Screen);
                Assert.DoesNotContain("Anna Jones", Ui.Screen);

                Ui.Do("tap Anna Smith");
                Assert.Contains("* Consumer: Anna Smith", Ui.Screen);
                Ui.Do("tap Scan", "wait Result: Valid");
                // After a successful scan from the details page, its Scan button turns off.
                Assert.Contains("<Scan (off)>", Ui.Screen);
                // An empty search clears the list.
                Ui.Do("tap Dismiss", "type search", "enter search");
                Assert.DoesNotContain("* Anna", Ui.Screen);
            }
        }
    }
}
