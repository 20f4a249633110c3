/*
 * Runs Datastore HTTP downloads and records diagnostics for each phase.
 * DatastoreHttpDownloadPipeline.Execute runs a caller-supplied request, opens a caller-supplied
 * destination stream and writes the payload to it. It times each phase and reports the results as
 * DatastoreHttpAttempt records through an optional callback. Each record scrubs its URI of
 * credentials and sensitive query keys. DatastoreHttpAttemptCounter supplies attempt numbers
 * starting at 1, which matches the record's rule that attempts are positive. Failures come back as
 * a one-line exception chain string, and success returns an empty string.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
namespace VMM65
{
    public sealed class DatastoreHttpAttempt
    {
        /// <summary>
        /// Short form for records that belong to no phase: phase and reason become empty and byte
        /// count becomes null.
        /// </summary>
        internal DatastoreHttpAttempt(string method, string uri, int attempt, string result, int productCode, int? httpStatus, long durationMs, string error) : this(method, uri, attempt, result, productCode, httpStatus, durationMs, error, null, null, null) { }
        internal DatastoreHttpAttempt(string method, string uri, int attempt, string result, int productCode, int? httpStatus, long durationMs, string error, string phase, long? byteCount, string reason)
        {
            if (string.IsNullOrWhiteSpace(method)) throw new ArgumentException("HTTP method is required.", "method");
            if (attempt <= 0) throw new ArgumentOutOfRangeException("attempt");
            // The method is normalized, e.g. " get " becomes "GET". Negative durations are clamped
            // to 0 and null text fields become empty, so only HttpStatus and ByteCount can be
            // null.
            Method = method.Trim().ToUpperInvariant(); Uri = SanitizeUri(uri); Attempt = attempt; Result = result ?? string.Empty; ProductCode = productCode; HttpStatus = httpStatus; DurationMs = Math.Max(0L, durationMs); Error = error ?? string.Empty;
            Phase = phase ?? string.Empty; ByteCount = byteCount; Reason = reason ?? string.Empty;
        }
        public string Method { get; private set; } public string Uri { get; private set; } public int Attempt { get; private set; }
        public string Result { get; private set; } public int ProductCode { get; private set; } public int? HttpStatus { get; private set; }
        public long DurationMs { get; private set; } public string Error { get; private set; }
        public string Phase { get; private set; }
        public long? ByteCount { get; private set; }
        public string Reason { get; private set; }
        /// <summary>
        /// Only the outermost exception is inspected. A status is returned only when it is a
        /// WebException carrying an HttpWebResponse, e.g. a 404 reply gives 404. Timeouts, or a
        /// WebException wrapped inside another exception, give null.
        /// </summary>
        internal static int? ReadHttpStatus(Exception error) { var w = error as WebException; var r = w == null ? null : w.Response as HttpWebResponse; return r == null ? (int?)null : (int)r.StatusCode; }
        private static string SanitizeUri(string value)
        {
            // Relative or unparsable values pass through unchanged, with null becoming empty, so
            // nothing is scrubbed from them.
            System.Uri parsed; if (!System.Uri.TryCreate(value, UriKind.Absolute, out parsed)) return value ?? string.Empty;
            // Requests to the SDK web service endpoint are refused outright, so these records only
            // describe datastore file requests.
            if (string.Equals(parsed.AbsolutePath, "/sdk/vimService", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("SDK endpoint is not a Datastore HTTP request.", "value");
            // Drops any user name and password embedded in the URI.
            var builder = new UriBuilder(parsed) { UserName = string.Empty, Password = string.Empty };
            var query = parsed.Query.TrimStart('?'); if (query.Length > 0) {
                var forbidden = new HashSet<string>(new[] { "authorization", "cookie", "password", "token", "session", "username", "user", "certificate" }, StringComparer.OrdinalIgnoreCase);
                // Each query pair is kept unless its unescaped key matches the forbidden list
                // case-insensitively, e.g. "?dsName=ds1&Token=abc" becomes "?dsName=ds1". A key
                // with no "=" is still checked. If every pair is dropped, the query ends up empty.
                builder.Query = string.Join("&", query.Split('&').Where(part => !forbidden.Contains(System.Uri.UnescapeDataString(part.Split('=')[0]))).ToArray());
            }
            return builder.Uri.AbsoluteUri;
        }
    }
    /// <summary>
    /// Interlocked keeps numbering consistent when several threads share one counter; the first
    /// Next returns 1.
    /// </summary>
    internal sealed class DatastoreHttpAttemptCounter { private int _attempt; internal int Next() { return System.Threading.Interlocked.Increment(ref _attempt); } }
    internal static class DatastoreHttpDownloadPipeline
    {
        private const string RequestPhase = "request";
        private const string DestinationOpenPhase = "destination-open";
        private const string DestinationWritePhase = "destination-write";

        /// <summary>
        /// Phases run strictly in order: request, destination-open, destination-write, and a
        /// failure stops the later ones. On failure, exactly three phase records are published:
        /// earlier phases as succeeded, the failed phase, and later phases as skipped with a
        /// "blocked-by-..." reason. The formatted exception chain is then returned. On success, one
        /// record with the total duration is published and an empty string is returned.
        /// </summary>
        internal static string Execute(string uri, int attempt, Func<byte[]> request, Func<Stream> openDestination, Action<DatastoreHttpAttempt> completed)
        {
            if (request == null) throw new ArgumentNullException(RequestPhase);
            if (openDestination == null) throw new ArgumentNullException("openDestination");
            var total = Stopwatch.StartNew(); var phase = Stopwatch.StartNew();
            byte[] payload; long requestDurationMs;
            try
            {
                // A null payload becomes an empty array, so the write phase then writes zero
                // bytes.
                payload = request() ?? new byte[0]; phase.Stop(); requestDurationMs = phase.ElapsedMilliseconds;
            }
            catch (Exception error)
            {
                phase.Stop(); var errorChain = FormatExceptionChain(error);
                PublishFailure(completed, RequestFailed(uri, attempt, phase.ElapsedMilliseconds, error, errorChain), Skipped(uri, attempt, DestinationOpenPhase, "blocked-by-request"), Skipped(uri, attempt, DestinationWritePhase, "blocked-by-request"));
                return errorChain;
            }

            phase.Restart(); Stream destination;
            long destinationOpenDurationMs;
            try
            {
                destination = openDestination();
                // A null stream is turned into an exception so it is reported as a
                // destination-open failure rather than failing later during the write.
                if (destination == null) throw new InvalidOperationException("Destination stream is required.");
                phase.Stop(); destinationOpenDurationMs = phase.ElapsedMilliseconds;
            }
            catch (Exception error)
            {
                phase.Stop(); var errorChain = FormatExceptionChain(error);
                PublishFailure(completed, Succeeded(uri, attempt, RequestPhase, requestDurationMs, payload.Length), Failed(uri, attempt, DestinationOpenPhase, phase.ElapsedMilliseconds, error, errorChain), Skipped(uri, attempt, DestinationWritePhase, "blocked-by-destination-open"));
                return errorChain;
            }

            phase.Restart();
            // The using block disposes the destination whether or not the write or flush throws,
            // and the measured write time includes that disposal.
            try { using (destination) { destination.Write(payload, 0, payload.Length); destination.Flush(); } phase.Stop(); }
            catch (Exception error) {
                phase.Stop(); var errorChain = FormatExceptionChain(error);
                PublishFailure(completed, Succeeded(uri, attempt, RequestPhase, requestDurationMs, payload.Length), Succeeded(uri, attempt, DestinationOpenPhase, destinationOpenDurationMs, null), Failed(uri, attempt, DestinationWritePhase, phase.ElapsedMilliseconds, error, errorChain));
                return errorChain;
            }
            // Per-phase success records are published only on failure; a fully successful run
            // reports just this aggregate record.
            total.Stop(); Publish(completed, new DatastoreHttpAttempt("GET", uri, attempt, "success", 0, null, total.ElapsedMilliseconds, string.Empty)); return string.Empty;
        }

        internal static string FormatExceptionChain(Exception error)
        {
            // Returns empty for null. Otherwise it walks the InnerException chain and writes one
            // entry per level, joined by " -> ".
            if (error == null) return string.Empty; var result = new StringBuilder(); var level = 0;
            for (var item = error; item != null; item = item.InnerException)
            {
                if (result.Length > 0) result.Append(" -> ");
                result.Append("level="); result.Append(level++);
                result.Append(",type="); result.Append(item.GetType().FullName);
                // The unchecked cast prints negative HResults as eight hex digits, e.g.
                // -2147467259 becomes 80004005.
                result.Append(",hresult=0x"); result.Append(unchecked((uint)item.HResult).ToString("X8"));
                var web = item as WebException;
                if (web != null) { result.Append(",webStatus="); result.Append(web.Status); }
                result.Append(",message="); result.Append(NormalizeMessage(item.Message));
            }
            return result.ToString();
        }

        private static DatastoreHttpAttempt RequestFailed(string uri, int attempt, long durationMs, Exception error, string errorChain) {
            // Failure records carry product code 4241 and the HTTP status when one can be read;
            // success and skipped records carry 0 and no status.
            return new DatastoreHttpAttempt("GET", uri, attempt, "failed", 4241, DatastoreHttpAttempt.ReadHttpStatus(error), durationMs, errorChain, RequestPhase, null, null);
        }
        private static DatastoreHttpAttempt Failed(string uri, int attempt, string phase, long durationMs, Exception error, string errorChain) {
            return new DatastoreHttpAttempt("GET", uri, attempt, "failed", 4241, DatastoreHttpAttempt.ReadHttpStatus(error), durationMs, errorChain, phase, null, null);
        }
        private static DatastoreHttpAttempt Succeeded(string uri, int attempt, string phase, long durationMs, long? byteCount) {
            return new DatastoreHttpAttempt("GET", uri, attempt, "success", 0, null, durationMs, string.Empty, phase, byteCount, null);
        }
        private static DatastoreHttpAttempt Skipped(string uri, int attempt, string phase, string reason) {
            // Skipped phases never ran, so they report zero duration and give their cause in
            // Reason.
            return new DatastoreHttpAttempt("GET", uri, attempt, "skipped", 0, null, 0L, string.Empty, phase, null, reason);
        }
        private static void PublishFailure(Action<DatastoreHttpAttempt> completed, DatastoreHttpAttempt request, DatastoreHttpAttempt destinationOpen, DatastoreHttpAttempt destinationWrite) {
            Publish(completed, request); Publish(completed, destinationOpen); Publish(completed, destinationWrite);
        }
        /// <summary>
        /// The callback is optional: with null, nothing is reported, but Execute still returns its
        /// result.
        /// </summary>
        private static void Publish(Action<DatastoreHttpAttempt> completed, DatastoreHttpAttempt attempt) { if (completed != null) completed(attempt); }
        /// <summary>
        /// Escapes CR and LF as literal backslash sequences so a multi-line message stays on one
        /// line of the chain.
        /// </summary>
        private static string NormalizeMessage(string message) { return (message ?? string.Empty).Replace("\r", "\\r").Replace("\n", "\\n"); }
    }
}
