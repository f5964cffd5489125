using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using Prirenix.Core;

namespace Prirenix.Tests
{
    /// <summary>
    /// The operation server's stand-in (stubs/Server) run as its own process on a free loopback
    /// port, serving the test data under a new operation uid.
    /// </summary>
    public sealed class ServerStub : IDisposable
    {
        Process process;
        readonly string file;
        readonly int port;
        public string Uid { get; } = Guid.NewGuid().ToString("N");
        public string Root { get; }
        public string Address => Root + Uid + "/";

        public ServerStub(Action<JObject> edit = null)
        {
            var data = TestData.Load();
            data["configuration"]["Uid"] = Uid;
            file = Path.Combine(Globals.DataDir, Uid + ".json");
            File.WriteAllText(file, data.ToString());
            if (edit != null)
                Edit(edit);

            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            Root = string.Format("http://127.0.0.1:{0}/operations/", port);

            Start();
        }

        /// <summary>Starts the server (again, after Stop, with the scans it kept).</summary>
        public void Start()
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Prirenix.Server.exe");
            process = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\" {2}", exe, file, port))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            var line = process.StandardOutput.ReadLine();
            if (line == null || !line.StartsWith("Listening"))
                throw new InvalidOperationException("The server stand-in did not start: " + line);
            new Thread(() => process.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();
        }

        /// <summary>Changes the server's data file; the server takes it at its next request.</summary>
        public void Edit(Action<JObject> edit)
        {
            var data = JObject.Parse(File.ReadAllText(file));
            edit(data);
            File.WriteAllText(file, data.ToString());
        }

        /// <summary>A client of this server, as a device logged in as the given user.</summary>
        public Server Client(string username, string password) =>
            new Server(new Uri(Address)) { Username = username, PlainPassword = password };

        public void Dispose() => Stop();

        public void Stop()
        {
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit();
        }

        public static void Eventually(Func<bool> condition, int seconds = 20)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > until)
                    throw new TimeoutException("The condition was not met in time.");
                Thread.Sleep(100);
            }
        }
    }
}
