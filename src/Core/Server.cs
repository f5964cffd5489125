/*
 * Talks to one ticketing server over HTTP with JSON and also stores that server's sync state as a
 * SQLite row. The URI constructor splits an operation link into the stored base address, the
 * operation UID and the username. Every call builds its URL relative to that base and sends
 * Username and PlainPassword as network credentials. Reads go through Retrieve as GET and writes
 * through Send as POST, both ending in the private Request, while DownloadDatabase streams the
 * export into a file with progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using SQLite;

namespace Prirenix.Core
{
    public class Server
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string Uri { get; set; }
        public DateTime LastSynced { get; set; }
        public long LastPulledScan { get; set; }
        public long LastPushedScan { get; set; }

        [Ignore]
        public string Username { get; set; }

        [Ignore]
        public string PlainPassword { get; set; }

        [Ignore]
        public string OperationUid { get; set; }

        protected Formatting JsonFormatting = Formatting.Indented;
        protected JsonSerializerSettings JsonSerializerSettings = new JsonSerializerSettings();

        private Encoding encoding = new UTF8Encoding();

        public Server() {}

        /// <summary>
        /// Parses Uri on every read, so an invalid stored address throws here.
        /// </summary>
        [Ignore]
        public string Host { get { return new Uri(Uri).Host; } }

        protected Uri FormatUri(string relativeUri)
        {
            // Forces exactly one trailing slash so the relative part is appended rather than
            // replacing the last segment. A base ending in /op/x plus "scans" resolves to
            // /op/x/scans; without the slash it would resolve to /op/scans.
            var baseUri = new Uri(Uri.TrimEnd('/') + "/");
            return new Uri(baseUri, relativeUri);
        }

        /// <summary>
        /// Start is added only when positive, so the first page asks for just a limit. For example,
        /// "scans" with start 42 and limit 200 gives scans?limit=200&amp;start=42.
        /// </summary>
        protected Uri FormatUri(string path, long start, int limit)
        {
            var arguments = String.Format("?limit={0}", limit);

            if (start > 0)
                arguments += String.Format("&start={0}", start);

            return FormatUri(path + arguments);
        }

        public string Retrieve(Uri url)
        {
            return Request(url, null);
        }

        public string Send(Uri uri, string data, int timeout)
        {
            return Request(uri, data, timeout);
        }

        public string Send(Uri uri, string data)
        {
            return Request(uri, data);
        }

        private string Request(Uri uri, string data)
        {
            return Request(uri, data, 5000);
        }

        /// <summary>
        /// Request is declared outside the try so finally can abort it whether the call succeeded
        /// or threw. The whole response body is read into a string before returning.
        /// </summary>
        private string Request(Uri uri, string data, int timeout)
        {
            HttpWebRequest request = null;
            try
            {
                request = WebRequest.Create(uri) as HttpWebRequest;
                request.Timeout = timeout;
                request.Credentials = new NetworkCredential(Username, PlainPassword);
                request.PreAuthenticate = true;
                request.Accept = "application/json";
                request.ContentType = "application/json";

                // With a body, the request becomes a POST carrying the UTF-8 byte length. Without
                // one, it stays a GET.
                if (data != null)
                {
                    request.Method = "POST";

                    var bytes = encoding.GetBytes(data);
                    request.ContentLength = bytes.Length;

                    using (var requestStream = request.GetRequestStream())
                    {
                        requestStream.Write(bytes, 0, bytes.Length);
                    }
                }

                using (var response = request.GetResponse())
                {
                    using (var responseStream = response.GetResponseStream())
                    {
                        using (var sr = new StreamReader(responseStream))
                        {
                            return sr.ReadToEnd();
                        }
                    }
                }
            }
            finally
            {
                if (request != null) {
                    request.Abort();
                }
                request = null;
            }
        }

        public Configuration FetchConfiguration()
        {
            var uri = FormatUri("configuration");
            return JsonConvert.DeserializeObject<Configuration>(Retrieve(uri));
        }

        public TicketResponse FetchTickets(long start, int limit)
        {
            var uri = FormatUri("tickets", start, limit);
            return JsonConvert.DeserializeObject<TicketResponse>(Retrieve(uri));
        }

        public ScanResponse FetchScans(long start, int limit)
        {
            var uri = FormatUri("scans", start, limit);
            return JsonConvert.DeserializeObject<ScanResponse>(Retrieve(uri));
        }

        /// <summary>
        /// Uses a shorter 2500 ms timeout than the 5000 ms default. Entrance and session must be
        /// non-null because their UIDs are read.
        /// </summary>
        public ScanCodeResponse Scan(string uid, string code, Session session, Entrance entrance, bool ignoreTimeSlots)
        {
            var uri = FormatUri("scan");
            var data = JsonConvert.SerializeObject(new ScanCode {
                Uid = uid,
                Code = code,
                EntranceUid = entrance.Uid,
                SessionUid = session.Uid,
                IgnoreTimeSlots = ignoreTimeSlots
            }, Formatting.Indented, new JsonSerializerSettings { });
            return JsonConvert.DeserializeObject<ScanCodeResponse>(Send(uri, data, 2500));
        }

        public PushResponse PushScans(List<Scan> scans)
        {
            var uri = FormatUri("scans");
            // Sends the whole list in one POST; the reply carries a Merged count.
            var data = JsonConvert.SerializeObject(scans, Formatting.Indented, new JsonSerializerSettings { });
            return JsonConvert.DeserializeObject<PushResponse>(Send(uri, data));
        }

        public Server(Uri uri)
        {
            // Keeps scheme, host, port and path but drops user info, query and fragment, so only
            // the base address is stored.
            Uri = uri.GetComponents(UriComponents.Scheme | UriComponents.Host | UriComponents.Port | UriComponents.Path, UriFormat.SafeUnescaped);

            // The third path segment must parse as a GUID. For the path /a/<guid>/ the segments
            // are "/", "a/" and "<guid>/". The "N" format stores the GUID as 32 hex digits without
            // dashes.
            var operationUid = new Guid(uri.Segments[2].TrimEnd('/'));
            OperationUid = operationUid.ToString("N");

            // Username takes the link's whole user-info part. PlainPassword is not set here and
            // must be assigned before any request.
            Username = uri.UserInfo;

            LastPulledScan = 0;
            LastPushedScan = 0;
        }

        public void DownloadDatabase(string filename, ProgressDelegate progressCallback)
        {
            long totalLength = 0;

            var request = WebRequest.Create(FormatUri("export")) as HttpWebRequest;
            request.Credentials = new NetworkCredential(Username, PlainPassword);
            request.PreAuthenticate = true;

            try
            {
                using (var response = request.GetResponse())
                using (var responseStream = response.GetResponseStream())
                using (var fileStream = new FileStream(filename, FileMode.Create))
                {
                    // A missing length is reported by the server as -1. In that case totalLength
                    // stays at 0 and no progress is reported.
                    if (response.ContentLength > 0)
                        totalLength = response.ContentLength;

                    // Copies in 32 KB chunks and reports the fraction written so far. For example,
                    // 65536 of 262144 bytes reports 0.25.
                    var buffer = new byte[32 * 1024];
                    var bytesRead = 0;
                   
                    while ((bytesRead = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        fileStream.Write(buffer, 0, bytesRead);
                        if (totalLength > 0)
                            progressCallback((double)fileStream.Length / totalLength);
                    }
                }
            }
            catch (WebException exception)
            {
                // An HTTP 401 becomes Unauthorized, so callers can tell rejected credentials apart
                // from other failures; every other web error is rethrown.
                var response = exception.Response as HttpWebResponse;
                if (response != null && response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw new Unauthorized();
                }
                throw exception;
            }
            finally
            {
                if (request != null) {
                    request.Abort();
                }
                request = null;
            }
        }

        public class TrustAllCertificatePolicy : ICertificatePolicy
        {
            /// <summary>
            /// Accepts a certificate only when the reported problem code is 0; any non-zero code
            /// rejects it.
            /// </summary>
            public bool CheckValidationResult(ServicePoint sp, X509Certificate cert, WebRequest req, int problem)
            {
                return problem == 0;
            }
        }
    }
}
