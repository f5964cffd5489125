/*
 * Keeps one operation in its own SQLite file, named from its uid, and holds the configuration as a
 * JSON column next to the ticket-pull cursor and master server id. The constructor that takes a
 * configuration creates the tables and inserts itself, while Open reads the stored row back and
 * reconnects lazily through Db. Login and ScanCode try the master server first and fall back to
 * local data and bcrypt hashes. Syncers drive PullTickets, PullScans and PushScans, which move
 * per-server sequence cursors, and their logout signals are folded into one StopSync followed by a
 * single Logout event.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Linq;
using System.Threading;
using System.Collections.Generic;

using SQLite;

using Newtonsoft.Json;

namespace Prirenix.Core
{
	public class Operation : IDisposable
	{
		#region Locks
		/// <summary>
		/// Static, so it is shared by every Operation; it makes the look-up-by-Uid and insert of
		/// scans in ScanCode and PullScans one step, so the same Uid is not inserted twice.
		/// </summary>
		protected static object scanLock = new object();
		protected static object readLock = new object();
		/// <summary>
		/// Serializes StopSync, so Dispose and the queued logout work item cannot walk and clear
		/// Syncers at the same time.
		/// </summary>
		protected static object stopLock = new object();
		#endregion

		#region Events
		public event EventHandler Logout;
		public event EventHandler ConfigurationChanged;
		public event ExceptionHandler SyncError;
		#endregion

		#region Column properties
		[PrimaryKey]
		[MaxLength(32)]
		public string Uid { get; set; }
		public long Sequence { get; set; }
		public string Name { get; set; }
		public string Username { get; set; }
		/// <summary>
		/// Cursor passed to FetchTickets; PullTickets advances it in memory only, so it reaches the
		/// database on the next Save.
		/// </summary>
		public long LastPulledTicket { get; set; }
		/// <summary>
		/// Row id of the master Server; a value of zero or less makes GetMasterServer take the
		/// first Server row.
		/// </summary>
		public int MasterServerId { get; set; }
		#endregion

		#region Other properties
		[Ignore]
		public User User { get; set; }
		[Ignore]
		public Server MasterServer { get; set; }
		[Ignore]
		public OperationSettings Settings { get; set; }
		[MaxLength(32768)]
		public string ConfigurationJson { get; set; }
		protected Configuration configuration;
		[Ignore]
		public Configuration Configuration {
			get {
				// Deserialized once and cached; later changes to ConfigurationJson are not seen
				// through this getter.
				if (configuration == null) {
					configuration = JsonConvert.DeserializeObject<Configuration>(ConfigurationJson);
				}
				return configuration;
			}
			// Copies Uid and Name, rebinds User to the matching user of the new configuration,
			// serializes it and raises ConfigurationChanged; it does not write to the database, so
			// callers follow with Save.
			set {
				configuration = value;
				Uid = value.Uid;
				Name = value.Name;
				if (User != null) {
					User user = Configuration.GetUserByUid(User.Uid);
					// The password hash is not part of the configuration, so it is carried over
					// from the previous User object.
					user.Password = User.Password;
					User = user;
				}
				ConfigurationJson = JsonConvert.SerializeObject(Configuration);
				if (ConfigurationChanged != null) {
					ConfigurationChanged(this, new EventArgs());
				}
			}
		}
		#endregion

		/// <summary>
		/// Filled by StartSync and emptied by StopSync; OnLogout uses its count to decide whether a
		/// logout is still pending.
		/// </summary>
		public List<Syncer> Syncers = new List<Syncer>();

		protected SQLiteConnection db;
		private object logoutLock = new object();
		/// <summary>
		/// True from the moment OnLogout queues its work item until that item has stopped the
		/// syncers.
		/// </summary>
		private bool loggingOut;

		public Operation()
		{
		}

		public Operation(Configuration configuration) : this()
		{
			// Must run before Db is touched, because Db builds the file name from Uid, which this
			// setter assigns.
			Configuration = configuration;
			Db.CreateTable<Operation>();
			Db.CreateTable<Server>();
			Db.CreateTable<Ticket>();
			Db.CreateTable<Scan>();
			Db.Insert(this);
		}

		/// <summary>
		/// Checks the saved session and entrance choices against those the current user may use; if
		/// either check fails the settings are saved and false is returned, and with no settings or
		/// no user it returns true.
		/// </summary>
		public bool ValidateSettings()
		{
			if (Settings != null && User != null) {
				var validSession = Settings.ValidateSession(Configuration.GetUserSessions(User));
				var validEntrance = Settings.ValidateEntrance(Configuration.GetUserEntrances(User));
				if (!validSession || !validEntrance) {
					Settings.Save();
					return false;
				}
			}
			return true;
		}

		protected void OnSyncError(Exception e)
		{
			if (SyncError != null) {
				SyncError(e);
			}
		}

		public void StartSync()
		{
			// Each call adds another syncer on MasterServer; both Logout and ModeInvalid end up in
			// OnLogout.
			var syncer = new Syncer(this, MasterServer);
			syncer.SyncError += OnSyncError;
			syncer.Logout += OnLogout;
			syncer.ModeInvalid += OnLogout;
			Syncers.Add(syncer);
			syncer.Start();
		}

		public void StopSync()
		{
			lock (stopLock) {
				foreach(var syncer in Syncers) {
					// Handlers are removed before Stop, so events raised while the syncers stop do
					// not come back into this object.
					syncer.ModeInvalid -= OnLogout;
					syncer.Logout -= OnLogout;
					syncer.SyncError -= OnSyncError;
				}
				foreach (var syncer in Syncers) {
					syncer.Stop();
				}
				Syncers.Clear();
			}
		}

		public void Dispose()
		{
			try {
				// GetInvocationList throws when no handler is attached; the empty catch lets
				// Dispose go on.
				foreach (Delegate d in Logout.GetInvocationList()) {
					Logout -= (EventHandler)d;
				}
			} catch {}
			try {
				foreach (Delegate d in ConfigurationChanged.GetInvocationList()) {
					ConfigurationChanged -= (EventHandler)d;
				}
			} catch {}
			StopSync();
			if (db != null) {
				db.Close();
				db.Dispose();
				// Setting db to null makes a second Dispose, such as the one from the finalizer,
				// skip closing it.
				db = null;
			}
		}

		~Operation()
		{
			Dispose();
		}

		public static Operation Open(string uid)
		{
			// The connection is closed on return, so the loaded operation has no open db; Db
			// reopens the file on first use.
			using (var database = new SQLiteConnection(FormatFilename(uid), false)) {
				var operation = database.Table<Operation>().FirstOrDefault();
				if (operation == null) {
					throw new OperationError();
				}
				return operation;
			}
		}

		public static string FormatFilename(string uid)
		{
			// For example, uid "abc" becomes "abc.sqlite" inside Globals.DataDir.
			return Path.Combine(Globals.DataDir, string.Format("{0}.sqlite", uid));
		}

		protected string Filename {
			get {
				return FormatFilename(Uid);
			}
		}

		public Server GetMasterServer()
		{
			if (MasterServer == null) {
				if (MasterServerId > 0) {
					// Single throws when no Server row has that id, and First throws when the
					// table is empty.
					MasterServer = Db.Table<Server>().Where(s => s.Id == MasterServerId).Single();
				} else {
					MasterServer = Db.Table<Server>().First();
				}
			}
			return MasterServer;
		}

		public void AddServer(Server server)
		{
			try {
				// Single throws when no row has this Uri, and the catch then inserts the given
				// server instead.
				server = Db.Table<Server>().Where(s => s.Uri == server.Uri).Single();
			} catch {
				Db.Insert(server);
			}
			MasterServerId = server.Id;
			// Cleared, so the next GetMasterServer loads the server by the new MasterServerId.
			MasterServer = null;
			Save();
		}

		public bool Login(string username, string password)
		{
			User = null;
			// Try to first find local offline user
			User user = Configuration.GetUser(username);
			// If online, fetch a new configuration
			Server server = GetMasterServer();
			server.Username = username;
			server.PlainPassword = password;
			// Any failure here, whether a network error or a user missing from the fetched
			// configuration, falls through to the offline check below.
			try {
				Configuration newConfiguration = server.FetchConfiguration();
				user = newConfiguration.GetUser(username);
				// NOTE: We have to override the password because it's not part the configuration
				user.Password = BCrypt.Net.BCrypt.HashPassword(password, BCrypt.Net.BCrypt.GenerateSalt(10, 'b'));
				Username = username;
				// User is set before Configuration, so the setter finds this user again and keeps
				// the new hash.
				User = user;
				Configuration = newConfiguration;
				Save();
				return true;
			} catch {}
			if (user == null || !user.IsPasswordValid(password)) {
				return false;
			}
			User = user;
			Username = user.Username;
			Save();
			return true;
		}

		public SQLiteConnection Db {
			get {
				if (db == null) {
					// FullMutex makes SQLite serialize calls on this single shared connection
					// across threads.
					db = new SQLiteConnection(Filename, SQLiteOpenFlags.FullMutex | SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create, false);
				}
				return db;
			}
		}

		public static Operation Import(Server server, ProgressDelegate progressCallback)
		{
			progressCallback(0);
			// Downloads the whole operation database to the path that Open reads next.
			server.DownloadDatabase(FormatFilename(server.OperationUid), progressCallback);
			var operation = Operation.Open(server.OperationUid);
			// NOTE: We have to override the password because it's not part the configuration
			var configuration = operation.Configuration;
			operation.User = configuration.GetUser(server.Username);
			operation.User.Password = BCrypt.Net.BCrypt.HashPassword(server.PlainPassword, BCrypt.Net.BCrypt.GenerateSalt(10, 'b'));
			operation.Username = server.Username;
			operation.MasterServer = operation.GetMasterServer();
			operation.MasterServer.Username = server.Username;
			operation.MasterServer.PlainPassword = server.PlainPassword;
			// The same object is assigned again, so the setter reserializes it with the new hash
			// and raises ConfigurationChanged.
			operation.Configuration = configuration;
			operation.Save();
			return operation;
		}

		public Ticket FindTicket(string code)
		{
			Ticket ticket = null;
			try {
				// Returns null when no row has this code, when more than one does, or when a
				// configuration lookup throws.
				ticket = Db.Table<Ticket>().Where(t => t.Code == code).Single();
				ticket.Product = Configuration.GetProduct(ticket.ProductUid);
				ticket.Subproduct = Configuration.GetSubproduct(ticket.SubproductUid);
				ticket.ProvidedMembership = Configuration.GetMembership(ticket.ProvidedMembershipUid);
			} catch { }
			return ticket;
		}

		public Ticket FindTicketByUid(string uid)
		{
			try {
				return Db.Table<Ticket>().Where(ticket => ticket.Uid == uid).Single();
			} catch {
				return null;
			}
		}

		/// <summary>
		/// Each term must match a substring of name, email or code, or an exact OrderId, and terms
		/// are joined with AND; for ["ann","42"] the query has two groups and eight arguments, and
		/// at most 100 tickets are returned.
		/// </summary>
		public List<Ticket> FindTickets(string[] terms)
		{
			// With no terms the SQL would end on a bare WHERE, so an empty list is returned.
			if (terms.Length == 0) {
				return new List<Ticket>();
			}
			var args = new List<object>();
			var sql = new StringBuilder("SELECT * from Ticket WHERE");
			// Terms are joined with AND.
			bool afterFirst = false;
			foreach(var term in terms) {
				if (afterFirst) {
					sql.AppendLine("AND");
				} else {
					afterFirst = true;
				}
				sql.AppendLine("(ConsumerName LIKE ? OR ConsumerEmail LIKE ? OR Code LIKE ? OR OrderId = ?)");
				args.Add(string.Format("%{0}%", term));
				args.Add(string.Format("%{0}%", term));
				args.Add(string.Format("%{0}%", term));
				args.Add(term);
			}
			sql.AppendLine("ORDER BY ConsumerName");
			var ticketsQuery = Db.Query<Ticket>(sql.ToString(), args.ToArray());
			List<Ticket> tickets;
			lock (readLock) {
				tickets = ticketsQuery.Take(100).ToList();
			}
			foreach (var ticket in tickets) {
				ticket.Product = Configuration.GetProduct(ticket.ProductUid);
				ticket.Subproduct = Configuration.GetSubproduct(ticket.SubproductUid);
				ticket.ProvidedMembership = Configuration.GetMembership(ticket.ProvidedMembershipUid);
			}
			return tickets;
		}

		/// <summary>
		/// Newest scans come first; with a null session every session's scans are returned, and
		/// each scan's Session is set to null.
		/// </summary>
		public List<Scan> FindScans(Ticket ticket, Session session)
		{
			var query = Db.Table<Scan>().Where(s => s.TicketUid == ticket.Uid);
			if (session != null) {
				query = query.Where(s => s.SessionUid == session.Uid);
			}
			var scans = query.OrderByDescending(s => s.Sequence).ToList();
			foreach (var scan in scans) {
				scan.Ticket = ticket;
				scan.Session = session;
				scan.Entrance = Configuration.GetEntrance(scan.EntranceUid);
				scan.User = Configuration.GetUserByUid(scan.UserUid);
			}
			return scans;
		}

		/// <summary>
		/// Checks run in order and the first failing one decides the result; the product, group and
		/// subproduct checks apply only to tickets without a membership.
		/// </summary>
		public string GetScanResult(Ticket ticket, Session session, Entrance entrance, bool ignoreTimeSlots)
		{
			if (ticket == null) {
				return "unknown";
			}
			if (!ticket.IsValid) {
				return "ticket_invalid";
			}
			if (ticket.ProvidedMembership == null) {
				if (!session.IsProductAllowed(ticket.ProductUid)) {
					return "not_allowed";
				}
				if (!entrance.Group.IsProductAllowed(ticket.ProductUid)) {
					return "not_allowed";
				}
				if (!entrance.IsSubproductAllowed(ticket.SubproductUid)) {
					return "not_allowed";
				}
			}
			if (ticket.ScannableUntil != null && ticket.ScannableUntil < DateTime.UtcNow) {
				return "ticket_invalid";
			}

			// This can be expensive when there are too many scans for a ticket
			var scans = FindScans(ticket, session);
			// A ticket that already has a valid scan in this session gives "seen", even if its
			// time slot has since ended.
			if (scans.Any(scan => scan.Result == "valid")) {
				return "seen";
			}
			// A membership ticket with no product is valid without any time-slot check.
			if (ticket.Product == null && ticket.ProvidedMembership != null) {
				return "valid";
			}
			if (ticket.Product == null)  {
				return "not_allowed";
			}
			var timeSlot = ticket.Product.TimeSlot;
			if (!ignoreTimeSlots && timeSlot != null && !timeSlot.IsWithinTimeSlot()) {
				return "not_allowed";
			}
			return "valid";
		}

		public Scan ScanCode(string code, Session session, User user, Entrance entrance, bool ignoreTimeSlots)
		{
			Scan scan = null;
			Ticket ticket = null;

			ScanCodeResponse response = null;
			Server server = MasterServer;
			// Made before the server call, so the server scan and the local fallback share one
			// Uid, and the duplicate check below can find a scan that was already stored.
			var uid = Guid.NewGuid().ToString("N");

			if (server != null) {
				var scanned = new ManualResetEvent(false);
				// We do it in a new Thread such that he aborting doesn't affect the current one
				var scanThread = new Thread(() => {
					try {
						response = server.Scan(uid, code, session, entrance, ignoreTimeSlots);
					} catch (WebException) {
						// Without network connection we might get "no route to host"
					} catch (ThreadAbortException) {
					} catch (Exception e) {
						OnSyncError(e);
					} finally {
						scanned.Set();
					}
				});
				scanThread.Start();

				// Wait for response to be received
				scanned.WaitOne(2000);

				scanThread.Abort();
				// Join waits for the finally block, so response is settled before it is read
				// below.
				scanThread.Join();
				scanned.Dispose();
			}

			if (response != null) {
				// The server's scan keeps its own Result, so GetScanResult only runs when that
				// Result is null.
				scan = response.Scan;
				scan.SourceServerId = server.Id;
				ticket = response.Ticket;
				if (ticket != null) {
					ticket.Product = Configuration.GetProduct(ticket.ProductUid);
					ticket.ProvidedMembership = Configuration.GetMembership(ticket.ProvidedMembershipUid);
					Db.Insert(ticket, "OR REPLACE");
				}
			} else {
				// Offline path: the scan is built here and the ticket comes from the local
				// database.
				scan = new Scan();
				scan.Code = code;
				scan.UserUid = user.Uid;
				scan.EntranceUid = entrance.Uid;
				scan.EntranceGroupUid = entrance.Group.Uid;
				scan.SessionUid = session.Uid;
				scan.Uid = uid;
				scan.Created = DateTime.UtcNow;
				scan.SourceServerId = null;
				ticket = FindTicket(code);
			}

			if (ticket != null) {
				scan.TicketUid = ticket.Uid;
				scan.Ticket = ticket;
			} else {
				scan.Ticket = null;
				scan.TicketUid = null;
			}

			lock (scanLock) {
				var existingScan = Db.Table<Scan>().Where(s => s.Uid == scan.Uid).SingleOrDefault();
				if (existingScan != null) {
					return existingScan;
				}
				if (scan.Result == null) {
					scan.Result = GetScanResult(ticket, session, entrance, ignoreTimeSlots);
				}
				Db.Insert(scan);
				foreach (var syncer in Syncers) {
					// Tells each syncer that there is a new scan to push.
					syncer.SetCanPush();
				}
			}

			return scan;
		}

		public TicketResponse PullTickets(Server server)
		{
			var response = server.FetchTickets(LastPulledTicket, Globals.PullTicketsLimit);
			if (response.Tickets.Count > 0) {
				foreach (var ticket in response.Tickets) {
					Db.Insert(ticket, "OR REPLACE");
					LastPulledTicket = ticket.Sequence;
					// Yields briefly after each row while the database is being written.
					Thread.Sleep(1);
				}
			}
			return response;
		}

		public ScanResponse PullScans(Server server)
		{
			long lastSequence = server.LastPulledScan;
			var response = server.FetchScans(lastSequence, Globals.PullScansLimit);
			foreach (var scan in response.Scans) {
				// The cursor follows the server's sequence, while the local Sequence of an
				// existing scan is kept below.
				lastSequence = scan.SequenceJson;
				scan.SourceServerId = server.Id;
				lock (scanLock) {
					var existingScan = Db.Table<Scan>().Where(s => s.Uid == scan.Uid).SingleOrDefault();
					if (existingScan != null) {
						scan.Sequence = existingScan.Sequence;
						if (existingScan.Result != scan.Result) {
							// Hard fork on cloud, keep the local result as a separate scan
							existingScan.SourceServerId = null;
							// The local result is kept as a new scan with a new Uid and no source
							// server, so it is pushed again.
							existingScan.Uid = Guid.NewGuid().ToString("N");
							Db.Insert(existingScan);
						}
						Db.Update(scan);
					} else {
						Db.Insert(scan);
					}
				}
				Thread.Sleep(1);
			}
			// Serializes cursor updates on this server object with PushScans.
			lock (server) {
				server.LastPulledScan = lastSequence;
				Db.Update(server);
			}
			return response;
		}

		/// <summary>
		/// Reads up to PushScansLimit scans after LastPushedScan and sends only those that did not
		/// come from this server; for cursor 10 and scans 11 to 15 where 12 came from the server,
		/// 11, 13, 14 and 15 are sent and the cursor becomes 15.
		/// </summary>
		public int PushScans(Server server)
		{
			List<Scan> scans;
			lock (readLock) {
				scans = Db.Table<Scan>().Where(s => s.Sequence > server.LastPushedScan).OrderBy(s => s.Sequence).Take(Globals.PushScansLimit).ToList();		
			}
			if (scans.Count == 0) {
				return 0;
			}
			var toPush = new List<Scan>();
			foreach (var scan in scans) {
				if (scan.SourceServerId != server.Id) {
					toPush.Add(scan);
				}
			}
			PushResponse response = null;
			if (toPush.Count > 0) {
				response = server.PushScans(toPush);
			}
			lock (server) {
				// Moves forward even when every scan in the batch was filtered out, so such
				// batches are skipped without a request.
				server.LastPushedScan = scans.Last().Sequence;
				Db.Update(server);
			}
			return response != null ? response.Merged : 0;
		}

		/// <summary>
		/// Counts valid tickets whose product is allowed both by one of the groups and by the
		/// session; for two such products the query uses "in (?, ?)" plus true for IsValid.
		/// </summary>
		public int GetTotalSold(Session session, List<EntranceGroup> groups)
		{
			List<string> productUids = new List<string>();
			foreach (var group in groups) {
				foreach (string productUid in group.AllowedProducts) {
					if (session.IsProductAllowed(productUid)) {
						productUids.Add(productUid);
					}
				}
			}
			if (productUids.Count == 0) {
				return 0;
			}
			var placeholdersCsv = string.Join(", ", productUids.Select(productUid => "?").ToArray());
			const string sqlTemplate = "SELECT count(*) FROM Ticket t WHERE t.ProductUid in ({0}) AND t.IsValid = ?";
			var sql = string.Format(sqlTemplate, placeholdersCsv);
			var args = new List<object>(productUids);
			args.Add(true);
			return Db.CreateCommand(sql, args.ToArray()).ExecuteScalar<int>();
		}

		public Dictionary<string, int> GetScannedPerEntrance(Session session)
		{
			const string sqlTemplate = 
				"SELECT s.EntranceUid, count(*) as Scanned"+
				" FROM Scan s"+
				" WHERE s.SessionUid = ? AND s.Result = 'valid'"+
				" GROUP BY s.EntranceUid"+
				" ORDER BY s.EntranceUid, s.EntranceGroupUid";
			var command = Db.CreateCommand(sqlTemplate, session.Uid);
			var output = new Dictionary<string, int>();
			foreach (var scannedPerEntrance in command.ExecuteQuery<ScannedPerEntrance>()) {
				// The query groups by EntranceUid, so each key is written once.
				output[scannedPerEntrance.EntranceUid] = scannedPerEntrance.Scanned;
			}
			return output;
		}

		public int GetTotalScanned(Session session, List<EntranceGroup> groups)
		{
			if (groups.Count == 0) {
				return 0;
			}
			var placeholdersCsv = string.Join(", ", groups.Select(g => "?").ToArray());
			// DISTINCT makes repeated valid scans of one ticket count once.
			var sqlTemplate =
				"SELECT count(DISTINCT s.TicketUid) FROM Scan s"+
				" WHERE s.Result = 'valid' AND "+
				"s.SessionUid = ? AND s.EntranceGroupUid in ({0})";
			var sql = string.Format(sqlTemplate, placeholdersCsv);
			var args = new List<object>();
			args.Add(session.Uid);
			args.AddRange(groups.Select(g => g.Uid));
			return Db.CreateCommand(sql, args.ToArray()).ExecuteScalar<int>();
		}

		public int GetUnsyncedScans(Server server)
		{
			var command = Db.CreateCommand(
				"SELECT count(*) FROM Scan s"+
				" WHERE s.Sequence > ? AND (s.SourceServerId != ? OR s.SourceServerId IS NULL)",
				server.LastPushedScan,
				server.Id
			);
			lock (readLock) {
				return command.ExecuteScalar<int>();
			}
		}

		void OnLogout(object sender, EventArgs e)
		{
			// NOTE: This lock is here because we want to make sure we only raise the Logout
			//       event once even if two syncer raise an event. This is to debounce multiple
			//       calls by different syncers.
			lock (logoutLock) {
				// Once a logout is queued, or StopSync has cleared the list, further calls do nothing.
				if (Syncers.Count > 0 && !loggingOut) {
					loggingOut = true;
					// NOTE: The stopping of Syncers should be done outside of lock, inside another thread.
					ThreadPool.QueueUserWorkItem(state => {
						StopSync();
						// Syncers is empty after StopSync, so further calls stay idle until
						// StartSync adds a syncer.
						loggingOut = false;
						if (Logout != null) {
							Logout(this, new EventArgs());
						}
					});
				}
			}
		}

		/// <summary>
		/// Updates the row by Uid, so the row must already exist, either from the constructor or in
		/// an imported file.
		/// </summary>
		public void Save()
		{
			Db.Update(this);
		}
	}
}
