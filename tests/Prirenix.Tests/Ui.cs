using System;
using System.IO;
using Prirenix.Core;
using Prirenix.Host;
using Prirenix.Mobile;
using Xunit;

namespace Prirenix.Tests
{
    /// <summary>
    /// Drives the app through the host stand-in, as the console does: each command on this (the
    /// main) thread, then the main thread's work until it has been idle for a moment.
    /// </summary>
    public static class Ui
    {
        /// <summary>Starts the app on a data folder of its own, with the hardware scanner chosen.</summary>
        public static void Start(bool fresh = true)
        {
            if (fresh)
            {
                Globals.DataDir = Path.Combine(Path.GetTempPath(), "prirenix-ui-" + Guid.NewGuid().ToString("N"));
                Plugin.Settings.CrossSettings.FilePath = Path.Combine(Globals.DataDir, "settings.json");
            }
            Program.Start(new BaseSecurityChecker());
        }

        public static void Do(params string[] commands)
        {
            foreach (var command in commands)
            {
                Assert.Null(Program.Execute(command));
                while (Program.Platform.RunOne(200)) { }
            }
        }

        public static string Screen => Program.Screen();

        public static string Address(ServerStub server, string username) =>
            server.Address.Replace("http://", "http://" + username + "@");
    }
}
