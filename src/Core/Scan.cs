/*
 * Represents one ticket scan, stored as a SQLite row and exchanged with the server as JSON. The
 * local auto-increment Sequence is kept out of JSON, while the JSON "sequence" value travels in
 * SequenceJson. The creation time is held as UTC and serialized through CreatedJson as a
 * round-trip string. Properties marked both Ignore and JsonIgnore hold resolved objects that are
 * neither stored nor sent.
 */
using System;
using SQLite;
using Newtonsoft.Json;

namespace Prirenix.Core
{
    public class Scan
    {
        protected DateTime created;

        [PrimaryKey, AutoIncrement, JsonIgnore]
        public long Sequence { get; set; }

        [Ignore, JsonProperty("sequence")]
        public long SequenceJson { get; set; }

        [Indexed, MaxLength(32), JsonProperty("uid")]
        public string Uid { get; set; }

        [Indexed, MaxLength(255), JsonProperty("code")]
        public string Code { get; set; }

        [MaxLength(15), JsonProperty("result")]
        public string Result { get; set; }

        [MaxLength(32), JsonProperty("entrance_uid")]
        public string EntranceUid { get; set; }

        [Indexed, MaxLength(32), JsonProperty("entrance_group_uid")]
        public string EntranceGroupUid { get; set; }

        [MaxLength(32), JsonProperty("session_uid")]
        public string SessionUid { get; set; }

        [Indexed, MaxLength(32), JsonProperty("user_uid")]
        public string UserUid { get; set; }

        [MaxLength(32), JsonProperty("ticket_uid")]
        public string TicketUid { get; set; }

        /// <summary>
        /// Excluded from JSON but stored in the table, so it is kept only locally.
        /// </summary>
        [JsonIgnore]
        public int? SourceServerId { get; set; }

        [JsonIgnore]
        public DateTime Created
        {
            get { return created; }
            // Only relabels the kind as UTC without converting the value, so callers must pass a
            // time that is already UTC.
            set { created = DateTime.SpecifyKind(value, DateTimeKind.Utc); }
        }

        [Ignore, JsonProperty("created")]
        public string CreatedJson
        {
            // The "o" format is a round-trip format; for a UTC value it ends in "Z".
            get { return Created.ToString("o"); }
            // Parse gives local time for a string with an offset, and ToUniversalTime turns that
            // back into UTC. A string without an offset is treated as local time.
            set { Created = DateTime.Parse(value).ToUniversalTime(); }
        }

        [Ignore, JsonIgnore]
        public bool IsValid
        {
            // Only the exact string ScanResult.Valid counts; every other result, including null,
            // is not valid.
            get { return Result == ScanResult.Valid; }
        }

        [Ignore, JsonIgnore]
        public Ticket Ticket { get; set; }

        [Ignore, JsonIgnore]
        public User User { get; set; }

        [Ignore, JsonIgnore]
        public Session Session { get; set; }

        [Ignore, JsonIgnore]
        public Entrance Entrance { get; set; }

        public sealed class ScanResult
        {
            public const string Valid = "valid";
            public const string TicketInvalid = "ticket_invalid";
            public const string AlreadySeen = "seen";
            public const string NotAllowed = "not_allowed";
            public const string Unknown = "unknown";
        }
    }
}
