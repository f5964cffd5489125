/*
 * A row in the operations index database describing one locally stored operation: an
 * auto-increment Id, the operation's Uid and its Name. Properties marked Ignore are not stored.
 * Filename maps the Uid to the operation's own SQLite file.
 */
using System;
using SQLite;
using IO = System.IO;

namespace Prirenix.Core
{
    public class OperationInfo
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [MaxLength(40)]
        public string Uid { get; set; }
        public string Name { get; set; }

        public OperationInfo() {}

        public OperationInfo(Operation operation)
        {
            Uid = operation.Uid;
            Name = operation.Name;
        }

        [Ignore]
        public string ForceUsername { get; set; }

        /// <summary>
        /// Reads DataDir on every call, so it follows the change made by InitializePDA. For
        /// example, Uid "abc" gives abc.sqlite inside DataDir.
        /// </summary>
        [Ignore]
        public string Filename { get { return IO.Path.Combine(Globals.DataDir, String.Format("{0}.sqlite", Uid)); } }

        public override string ToString()
        {
            return Name;
        }
    }
}
