/*
 * Wraps a Scan for display. It maps the scan's Result string to a label, colour and icon, shows
 * the creation time in local time, and falls back to the user uid when no user object is attached.
 * Feedback plays an embedded sound and vibrates for non-valid results. Each player is kept in a
 * static list so DisposePlayers can stop every one still playing. A valid scan of a ticket that
 * provided a membership gets blue and its own sound.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Plugin.SimpleAudioPlayer;
using Plugin.Vibrate;
using Xamarin.Forms;
using Plugin.EmbeddedResource;

using Prirenix.Core;

namespace Prirenix.Mobile
{
    public class ScanResult
    {
        public Scan Scan { get; set; }
        /// <summary>
        /// Shared by all instances. Feedback adds to it, and DisposePlayers and the PlaybackEnded
        /// handler remove from it.
        /// </summary>
        public static List<ISimpleAudioPlayer> Players = new List<ISimpleAudioPlayer>();

        public ScanResult(Scan scan)
        {
            Scan = scan;
        }

        public string Username
        {
            // When no User object is attached, the raw UserUid is shown instead.
            get { return Scan.User != null ? Scan.User.Username : Scan.UserUid; }
        }

        public DateTime Created
        {
            get { return Scan.Created.ToLocalTime(); }
        }

        /// <summary>
        /// Stops and disposes every player still tracked. Clearing the list makes a later
        /// PlaybackEnded Remove return false, so no player is disposed twice.
        /// </summary>
        public static void DisposePlayers()
        {
            foreach (var player in Players)
            {
                player.Stop();
                player.Dispose();
            }
            Players.Clear();
        }

        protected static Dictionary<string, string> ScanMessages = new Dictionary<string, string>
        {
            { "unknown", "Unknown" },
            { "valid", "Valid" },
            { "ticket_invalid", "Ticket invalid" },
            { "seen", "Already seen" },
            { "not_allowed", "Not allowed" },
        };

        /// <summary>
        /// A result with no entry is shown as its raw string. For example, "expired" displays as
        /// "expired".
        /// </summary>
        public string Name
        {
            get
            {
                try
                {
                    return ScanMessages[Scan.Result];
                }
                catch (KeyNotFoundException)
                {
                    return Scan.Result;
                }
            }
        }

        protected static Dictionary<string, Color> ScanColors = new Dictionary<string, Color>
        {
            { "unknown", Color.Red },
            { "valid", Color.Lime },
            { "ticket_invalid", Color.Red },
            { "seen", Color.Red },
            { "not_allowed", Color.Red },
        };

        public Color Color
        {
            get
            {
                // A valid membership scan shows Blue in place of the Lime used for other valid
                // scans.
                if (IsMembership && Scan.Result == "valid")
                {
                    return Color.Blue;
                }

                // Any result not in the table falls back to Red.
                return ScanColors.GetValueOrDefault(Scan.Result, Color.Red);
            }
        }

        protected static Dictionary<string, string> ScanIcons = new Dictionary<string, string>
        {
            { "unknown", "block" },
            { "valid", "succes" },
            { "ticket_invalid", "money_off" },
            { "seen", "visibility_off" },
            { "not_allowed", "pan_tool" },
        };

        public string Icon
        {
            // Results missing from the table get the fallback icon name.
            get { return ScanIcons.GetValueOrDefault(Scan.Result, "unsucces"); }
        }

        public void Feedback()
        {
            ISimpleAudioPlayer player = CrossSimpleAudioPlayer.CreateSimpleAudioPlayer();

            string feedback;
            // Vibration happens only for non-valid results. Valid scans only play a sound.
            if (Scan.Result != "valid")
            {
                CrossVibrate.Current.Vibration();
                feedback = ".Invalid.wav";
            }
            else if (IsMembership)
            {
                feedback = ".ValidMembership.wav";
            }
            else
            {
                feedback = ".Valid.wav";
            }

            // Added before playing, so DisposePlayers can also stop this one.
            Players.Add(player);
            // The resource is found by this name suffix within the executing assembly.
            player.Load(ResourceLoader.GetEmbeddedResourceStream(Assembly.GetExecutingAssembly(), feedback));
            player.PlaybackEnded += (sender, e) =>
            {
                // Disposal is moved to the main thread so the shared list is only changed there. Only
                // this player is disposed, unless DisposePlayers already did.
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (Players.Remove(player))
                    {
                        player.Dispose();
                    }
                });
            };

            player.Play();
        }

        public Boolean IsMembership
        {
            get
            {
                // A scan counts as a membership scan when its ticket has a ProvidedMembership.
                if (Scan.Ticket != null && Scan.Ticket.ProvidedMembership != null)
                {
                    return true;
                }

                return false;
            }
        }

        public Boolean IsNotMembership => !IsMembership;
    }
}
