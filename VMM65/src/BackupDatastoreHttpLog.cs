/*
 * Turns one datastore HTTP attempt into a Backup V3 completion log entry. It first throws for an
 * unknown backup step, a blank operation or a null attempt. The fields it logs depend on the
 * attempt's phase, while result, product code, duration and error pass straight through to the
 * structured log.
 */
using System;
using System.Collections.Generic;
using VMHelper.Logging;

namespace VMM65
{
    internal static class BackupDatastoreHttpLog
    {
        internal static V3StructuredLogEntry Completed(string step, string operation, DatastoreHttpAttempt attempt)
        {
            if (!V3LogSteps.IsBackup(step)) throw new ArgumentException("Unknown Backup V3 Step.", nameof(step));
            if (string.IsNullOrWhiteSpace(operation)) throw new ArgumentException("Operation is required.", nameof(operation));
            if (attempt == null) throw new ArgumentNullException(nameof(attempt));
            // An empty phase counts as the request phase. Only request-phase entries carry method,
            // HTTP status and URI, so any other phase logs just attempt, phase, bytes and reason.
            bool request = string.IsNullOrWhiteSpace(attempt.Phase) || string.Equals(attempt.Phase, "request", StringComparison.OrdinalIgnoreCase);
            var fields = new List<V3LogField>();
            if (request) fields.Add(V3LogField.Value("method", attempt.Method));
            fields.Add(V3LogField.Value("attempt", attempt.Attempt));
            if (!string.IsNullOrWhiteSpace(attempt.Phase)) fields.Add(V3LogField.Value("phase", attempt.Phase));
            if (request && attempt.HttpStatus.HasValue) fields.Add(V3LogField.Value("httpStatus", attempt.HttpStatus.Value));
            if (attempt.ByteCount.HasValue) fields.Add(V3LogField.Value("bytes", attempt.ByteCount.Value));
            if (!string.IsNullOrWhiteSpace(attempt.Reason)) fields.Add(V3LogField.Value("reason", attempt.Reason));
            if (request) fields.Add(V3LogField.Value("uri", attempt.Uri));
            return V3StructuredLog.Backup.Completed(step, attempt.Result, attempt.ProductCode, null, operation, attempt.DurationMs, fields, attempt.Error);
        }
    }
}
