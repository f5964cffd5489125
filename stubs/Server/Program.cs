// Stand-in for the operation server that src/Core/Server.cs talks to: a small working replacement
// on an HttpListener bound to loopback, serving one operation from a JSON data file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Prirenix.Core;
using SQLite;

namespace Prirenix.Stubs
{
    public class Program
    {
        readonly string dataFile;
        DateTime loaded;
        Operation store;
        Dictionary<string, string> passwords;

        /// <summary>Usage: Prirenix.Server.exe DATA.json PORT</summary>
        public static void Main(string[] args)
        {
            new Program(args[0]).Serve(int.Parse(args[1]));
        }

        Program(string dataFile)
        {
            this.dataFile = dataFile;
            Load();
        }

        /// <summary>
        /// Reads the data file: the configuration, each user's password and the tickets. Run again
        /// whenever the file changes, so an edited configuration or password takes effect live.
        /// </summary>
        void Load()
        {
            loaded = File.GetLastWriteTimeUtc(dataFile);
            var data = JObject.Parse(File.ReadAllText(dataFile));
            var configuration = data["configuration"].ToObject<Configuration>();
            if (store == null)
            {
                // The server keeps its copy of the operation, with the scans it was given, in a
                // folder of its own for that operation, so they outlast a restart.
                Globals.DataDir = Path.Combine(Path.GetTempPath(), "prirenix-server-" + configuration.Uid);
                Globals.Initialize();
                store = File.Exists(Operation.FormatFilename(configuration.Uid)) ? Operation.Open(configuration.Uid) : new Operation(configuration);
            }
            store.Configuration = configuration;
            store.Save();
            passwords = data["passwords"].ToObject<Dictionary<string, string>>();
            foreach (var ticket in data["tickets"].ToObject<List<Ticket>>())
                store.Db.InsertOrReplace(ticket);
        }

        void Serve(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.AuthenticationSchemes = AuthenticationSchemes.Basic;
            listener.Start();
            Console.WriteLine("Listening: http://127.0.0.1:{0}/operations/{1}/", port, store.Uid);
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Handle(context);
                }
                catch (Exception e)
                {
                    Console.WriteLine("{0} {1}: {2}", context.Request.HttpMethod, context.Request.Url, e);
                    context.Response.StatusCode = 500;
                }
                try { context.Response.Close(); } catch { }
            }
        }

        void Handle(HttpListenerContext context)
        {
            if (File.GetLastWriteTimeUtc(dataFile) != loaded)
                Load();
            var request = context.Request;
            var response = context.Response;
            var segments = request.Url.Segments.Select(s => s.Trim('/')).Where(s => s != "").ToArray();
            Guid uid;
            if (segments.Length != 3 || !Guid.TryParse(segments[1], out uid) || uid.ToString("N") != store.Uid)
            {
                response.StatusCode = 404;
                return;
            }
            var identity = context.User?.Identity as HttpListenerBasicIdentity;
            var user = identity == null ? null : store.Configuration.GetUser(identity.Name);
            string password;
            if (user == null || !passwords.TryGetValue(user.Username, out password) || password != identity.Password)
            {
                response.StatusCode = 401;
                response.AddHeader("WWW-Authenticate", "Basic realm=\"operation\"");
                return;
            }
            Console.WriteLine("{0} {1} ({2})", request.HttpMethod, request.Url.PathAndQuery, user.Username);
            var route = request.HttpMethod + " " + segments[2];
            if (route == "GET export")
            {
                Export(response, new Uri(request.Url, "/" + segments[0] + "/" + segments[1] + "/"));
                return;
            }
            var limit = int.Parse(request.QueryString["limit"] ?? "100");
            var start = long.Parse(request.QueryString["start"] ?? "0");
            object answer;
            switch (route)
            {
                case "GET configuration":
                    answer = store.Configuration;
                    break;
                case "GET tickets":
                    answer = new { items = store.Db.Table<Ticket>().Where(t => t.Sequence > start).OrderBy(t => t.Sequence).Take(limit).ToList(), limit };
                    break;
                case "GET scans":
                    var scans = store.Db.Table<Scan>().Where(s => s.Sequence > start).OrderBy(s => s.Sequence).Take(limit).ToList();
                    scans.ForEach(s => s.SequenceJson = s.Sequence);
                    answer = new { items = scans, limit };
                    break;
                case "POST scans":
                    var merged = 0;
                    foreach (var scan in JsonConvert.DeserializeObject<List<Scan>>(ReadBody(request)))
                    {
                        if (Find(scan.Uid) == null)
                        {
                            store.Db.Insert(scan);
                            merged++;
                        }
                    }
                    answer = new PushResponse { Merged = merged };
                    break;
                case "POST scan":
                    answer = Scan(JsonConvert.DeserializeObject<ScanCode>(ReadBody(request)), user);
                    break;
                default:
                    response.StatusCode = 404;
                    return;
            }
            var json = JsonConvert.SerializeObject(answer);
            var bytes = Encoding.UTF8.GetBytes(json);
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        static string ReadBody(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        Scan Find(string uid) => store.Db.Table<Scan>().Where(s => s.Uid == uid).FirstOrDefault();

        /// <summary>
        /// Judges a code by the app's own rules, for the session and entrance the device is in, and
        /// keeps the scan under the uid the device gave it (a repeated request gets the same scan).
        /// </summary>
        ScanCodeResponse Scan(ScanCode request, User user)
        {
            var configuration = store.Configuration;
            var entrance = configuration.GetEntrance(request.EntranceUid);
            var ticket = store.FindTicket(request.Code);
            var scan = Find(request.Uid);
            if (scan == null)
            {
                scan = new Scan
                {
                    Uid = request.Uid,
                    Code = request.Code,
                    Result = store.GetScanResult(ticket, configuration.GetSession(request.SessionUid), entrance, request.IgnoreTimeSlots),
                    EntranceUid = entrance.Uid,
                    EntranceGroupUid = entrance.Group.Uid,
                    SessionUid = request.SessionUid,
                    UserUid = user.Uid,
                    TicketUid = ticket?.Uid,
                    Created = DateTime.UtcNow
                };
                store.Db.Insert(scan);
            }
            scan.SequenceJson = scan.Sequence;
            return new ScanCodeResponse { Scan = scan, Ticket = ticket };
        }

        /// <summary>
        /// The operation as an SQLite file in the app's own schema, with this server as its one
        /// server: its scans count as pulled from it, its tickets as pulled.
        /// </summary>
        void Export(HttpListenerResponse response, Uri address)
        {
            var file = Path.Combine(Globals.DataDir, "export-" + Guid.NewGuid().ToString("N") + ".sqlite");
            store.Db.Execute("VACUUM INTO ?", file);
            using (var export = new SQLiteConnection(file, false))
            {
                var server = new Prirenix.Core.Server(address);
                server.LastPulledScan = export.ExecuteScalar<long>("SELECT coalesce(max(Sequence), 0) FROM Scan");
                export.Insert(server);
                export.Execute("UPDATE Scan SET SourceServerId = ?", server.Id);
                export.Execute("UPDATE Operation SET LastPulledTicket = (SELECT coalesce(max(Sequence), 0) FROM Ticket)");
            }
            var bytes = File.ReadAllBytes(file);
            File.Delete(file);
            response.ContentType = "application/x-sqlite3";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
