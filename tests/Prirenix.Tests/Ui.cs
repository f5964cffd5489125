using System;
using System.IO;
using System.Threading;
using Prirenix.Core;
using Prirenix.Host;
using Prirenix.Mobile;
using Xamarin.Forms;
using Xunit;

namespace Prirenix.Tests
{
    /// <summary>
    /// Drives the app through the host stand-in, as the console does: each command on this (the
    /// main) thread, then the main thread's work until it has been idle for a moment.
    /// </summary>
    public static class Ui
    {
        /// <summary>A data folder of its own for the app, with the hardware scanner chosen.</summary>
        public static void FreshData()
        {
            Globals.DataDir = Path.Combine(Path.GetTempPath(), "prirenix-ui-" + Guid.NewGuid().ToString("N"));
            Globals.Initialize();
            Plugin.Settings.CrossSettings.FilePath = Path.Combine(Globals.DataDir, "settings.json");
        }

        /// <summary>Starts the app, on a fresh data folder unless said.</summary>
        public static void Start(bool fresh = true)
        {
            if (fresh)
                FreshData();
            Program.Start();
        }

        public static void Do(params string[] commands)
        {
            foreach (var command in commands)
            {
                var error = Program.Execute(command);
                Assert.True(error == null, command + ": " + error);
                while (Program.Platform.RunOne(200)) { }
            }
        }

        public static string Screen => Program.Screen();

        /// <summary>The server's operation open at Saturday's north entrance, as anna unless said.</summary>
        public static void OpenInMode(ServerStub server, bool fresh = true, string username = "anna", string password = "letmein")
        {
            if (fresh)
            {
                FreshData();
                new OperationManager().ImportOperation(server.Client(username, password), progress => { }).Dispose();
            }
            Start(fresh: false);
            Do("tap Test Festival", "type username " + username, "type password " + password, "tap Log in", "wait <Start>",
                "pick session Saturday", "pick entrance Main - North", "tap Start", "wait Entrance: Main - North");
        }

        public static Page Current => ((NavigationPage)((MasterDetailPage)Application.Current.MainPage).Detail).CurrentPage;

        public static ScanResult Result => ((ScanPageBase)Current).Result;

        /// <summary>Counts the property changes of the given objects that come off the main thread,
        /// where the device's views can't follow them.</summary>
        public static Func<int> ChangesOffMainThread(params BindableObject[] objects)
        {
            var count = 0;
            foreach (var item in objects)
                item.PropertyChanged += (sender, e) => { if (Device.IsInvokeRequired) Interlocked.Increment(ref count); };
            return () => count;
        }

        /// <summary>What the device's stand-ins say on the console while the action runs.</summary>
        public static string Said(Action action)
        {
            var console = Console.Out;
            var said = new StringWriter();
            Console.SetOut(said);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return said.ToString();
        }

        public static void Scan(string code, string shows) => Do("type code " + code, "enter code", "wait " + shows);

        public static string Address(ServerStub server, string username) =>
            server.Address.Replace("http://", "http://" + username + "@");
    }
}
