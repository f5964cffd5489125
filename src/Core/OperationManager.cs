/*
 * Keeps a local index of imported operations, plus per-user settings, in operations.sqlite under
 * Globals.DataDir. The connection opens lazily on first use of Db, and the tables are created only
 * when the file is new. ImportOperation clears old files, imports from the server, adds an index
 * row if none exists, then loads or creates settings. The shared connection is attached to each
 * settings object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using SQLite;

namespace Prirenix.Core
{
    public class OperationManager
    {
        protected SQLiteConnection db;
        protected string Filename { get { return Path.Combine(Globals.DataDir, "operations.sqlite"); } }

        public OperationManager()
        {
        }

        protected SQLiteConnection Db
        {
            get
            {
                if (db == null)
                {
                    // The existence check must come before the connection is opened, because
                    // opening the connection creates the file.
                    var createTables = !File.Exists(Filename);
                    db = new SQLiteConnection(Filename, false);

                    if (createTables)
                    {
                        db.CreateTable<OperationInfo>();
                        db.CreateTable<OperationSettings>();
                    }
                }
                return db;
            }
        }

        public void DeleteOperation(OperationInfo operationInfo)
        {
            Db.Delete(operationInfo);
            DeleteOperationFiles(operationInfo.Uid);
        }

        /// <summary>
        /// Deletes every file in the operation's directory whose name starts with the operation
        /// file name. For example, the pattern abc.sqlite* matches abc.sqlite and any file that
        /// extends that name.
        /// </summary>
        public void DeleteOperationFiles(string uid)
        {
            var filename = Operation.FormatFilename(uid);
            var directory = Path.GetDirectoryName(filename);
            var pattern = Path.GetFileName(filename) + "*";

            foreach (var file in Directory.GetFiles(directory, pattern))
            {
                if (File.Exists(file))
                    File.Delete(file);
            }
        }

        public Operation ImportOperation(Server server, ProgressDelegate progressCallback)
        {
            // Clears files left by any earlier import before starting, and again if the import
            // throws, before rethrowing.
            DeleteOperationFiles(server.OperationUid);

            Operation operation;
            try
            {
                operation = Operation.Import(server, progressCallback);
            }
            catch
            {
                DeleteOperationFiles(server.OperationUid);
                throw;
            }

            OperationInfo operationInfo;
            try
            {
                // Any exception here, including First finding no row, leads to inserting a new
                // row. Re-importing a known operation therefore keeps its existing row.
                operationInfo = Db.Table<OperationInfo>().Where(o => o.Uid == operation.Uid).First();
            }
            catch (Exception)
            {
                operationInfo = new OperationInfo(operation);
                Db.Insert(operationInfo);
            }

            // LoadSettings reads operation.User.Uid, so the imported operation must already have a
            // User.
            LoadSettings(operation);

            return operation;
        }

        public bool LoginOperation(Operation operation, string username, string password)
        {
            // Settings are loaded only after a successful login because they are keyed by the
            // logged-in user. A failure while loading them turns the result into false.
            var result = operation.Login(username, password);

            if (result)
            {
                try
                {
                    LoadSettings(operation);
                }
                catch
                {
                    result = false;
                }
            }
            return result;
        }

        public OperationInfo GetOperation(string uid)
        {
            try
            {
                // Returns null when no row matches or when any other exception occurs.
                return Db.Table<OperationInfo>().Where(i => i.Uid == uid).First();
            }
            catch (Exception)
            {
                return null;
            }
        }

        public List<OperationInfo> GetOperations()
        {
            // Ordering by the auto-increment Id lists operations in the order they were added.
            return Db.Table<OperationInfo>().OrderBy(v => v.Id).ToList();
        }

        public void LoadSettings(Operation operation)
        {
            try
            {
                // Settings are keyed by the pair of operation UID and user UID. The found row is
                // given the shared connection and then checked by ValidateSettings.
                operation.Settings = Db.Table<OperationSettings>().Where(
                    o => (o.OperationUid == operation.Uid) && (o.UserUid == operation.User.Uid)
                ).First();

                operation.Settings.Db = Db;
                operation.ValidateSettings();
            }
            catch (Exception)
            {
                // Any failure above, including no matching row, falls back to a fresh settings row
                // for this operation and user, inserted with the shared connection attached.
                operation.Settings = new OperationSettings();
                operation.Settings.Db = Db;
                operation.Settings.OperationUid = operation.Uid;
                operation.Settings.UserUid = operation.User.Uid;
                Db.Insert(operation.Settings);
            }
        }
    }
}
