/*
 * Runs a datastore HTTP PUT through a primary upload delegate and, only if that reports an error,
 * through a fallback delegate. Each delegate returns an error string where empty or null means
 * success, and a thrown exception is turned into its message. Both attempts draw numbers from one
 * counter and, when a callback is given, each is reported with its outcome, timing and error. The
 * file also wraps an HttpWebResponse behind the datastore response interface and holds a status
 * code with body text.
 */
using System;
using System.IO;
using System.Net;

namespace VMM65
{
    internal static class DatastoreHttpTransferDiagnostics
    {
        internal static string FormatFailure(string prefix, string error, string uri)
        {
            // Null parts become empty, so FormatFailure("x:", null, null) yields "x:, uri=".
            return (prefix ?? string.Empty) + (error ?? string.Empty) + ", uri=" + (uri ?? string.Empty);
        }

        internal static string UploadWithFallback(
            string uri,
            Func<string> primaryUpload,
            Func<string> fallbackUpload,
            Action<string> writeLog)
        {
            // Logging-only form: no per-attempt callback, a fresh counter and product code 0.
            return UploadWithFallback(uri, primaryUpload, fallbackUpload, writeLog, null, null, 0);
        }

        internal static string UploadWithFallback(
            string uri,
            Func<string> primaryUpload,
            Func<string> fallbackUpload,
            Action<string> writeLog,
            Action<DatastoreHttpAttempt> requestCompleted,
            DatastoreHttpAttemptCounter attempts,
            int productCode)
        {
            if (primaryUpload == null)
                throw new ArgumentNullException("primaryUpload");
            if (fallbackUpload == null)
                throw new ArgumentNullException("fallbackUpload");
            // At least one sink is required; writeLog may be null only when requestCompleted is
            // given.
            if (writeLog == null && requestCompleted == null)
                throw new ArgumentNullException("writeLog");

            // Passing a shared counter keeps attempt numbers running across several uploads;
            // otherwise numbering restarts for this call.
            var attemptCounter = attempts ?? new DatastoreHttpAttemptCounter();
            var error = InvokeAttempt(uri, primaryUpload, requestCompleted, attemptCounter, productCode);
            // A primary success returns at once and writes no log line.
            if (string.IsNullOrEmpty(error))
                return string.Empty;

            if (writeLog != null)
                writeLog(FormatFailure("datastore HTTP PUT attempt failed:", error, uri));

            // The fallback gets the same uri and callback and the next number from the same
            // counter.
            error = InvokeAttempt(uri, fallbackUpload, requestCompleted, attemptCounter, productCode);
            if (string.IsNullOrEmpty(error))
            {
                if (writeLog != null)
                    writeLog("datastore HTTP PUT request succeeded, uri=" + (uri ?? string.Empty));
                return string.Empty;
            }

            if (writeLog != null)
            {
                writeLog(FormatFailure("datastore HTTP PUT attempt failed:", error, uri));
            }
            // Only the fallback's error is returned; the primary's error survives only in the log.
            return error;
        }

        private static string InvokeAttempt(
            string uri,
            Func<string> operation,
            Action<DatastoreHttpAttempt> requestCompleted,
            DatastoreHttpAttemptCounter attempts,
            int productCode)
        {
            // The number is taken before running, so an attempt that throws is still numbered.
            var number = attempts.Next();
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            Exception exception = null;
            string error;
            try
            {
                // A null result counts as success, the same as an empty string.
                error = operation() ?? string.Empty;
            }
            catch (Exception ex)
            {
                exception = ex;
                // The exception is kept so its HTTP status can be read for the attempt report.
                error = ex.Message;
            }
            finally
            {
                stopwatch.Stop();
            }

            if (requestCompleted != null)
            {
                // Status text and product code follow the error: on success the product code is
                // reported as 0.
                requestCompleted(new DatastoreHttpAttempt(
                    "PUT",
                    uri,
                    number,
                    string.IsNullOrEmpty(error) ? "success" : "failed",
                    string.IsNullOrEmpty(error) ? 0 : productCode,
                    DatastoreHttpAttempt.ReadHttpStatus(exception),
                    stopwatch.ElapsedMilliseconds,
                    error));
            }
            return error;
        }
    }

    internal sealed class HttpWebDatastoreResponse : IDatastoreHttpResponse, IDisposable
    {
        private readonly HttpWebResponse _response;

        internal HttpWebDatastoreResponse(HttpWebResponse response)
        {
            // Disposing this wrapper disposes the wrapped response.
            _response = response ?? throw new ArgumentNullException("response");
        }

        public int StatusCode
        {
            get { return (int)_response.StatusCode; }
        }

        public Stream GetResponseStream()
        {
            return _response.GetResponseStream();
        }

        public void Dispose()
        {
            _response.Dispose();
        }
    }

    internal sealed class DatastoreHttpResponseContent
    {
        internal DatastoreHttpResponseContent(int statusCode, string content)
        {
            StatusCode = statusCode;
            Content = content;
        }

        internal int StatusCode { get; private set; }
        internal string Content { get; private set; }
    }
}
