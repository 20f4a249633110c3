/*
 * Runs a snapshot-removal callback without letting it change the caller's error information. It
 * turns a null result or a thrown exception into a failure with code 4244, writes one structured
 * log line for the outcome, and returns the result.
 */
using System;
using VMHelper.Logging;

namespace VMM65
{
    internal static class EsxiBackupSnapshotCleanup
    {
        internal static EsxiBackupControlResult ExecuteAndRecord(
            CErrorInfo errorInfo,
            int taskId,
            string vmIdentity,
            string provider,
            string snapshotId,
            Func<EsxiBackupControlResult> cleanup,
            Action<string> writeLog)
        {
            if (cleanup == null) throw new ArgumentNullException(nameof(cleanup));
            // The error code, type and text are saved here and restored in the finally block, so
            // anything the cleanup writes into errorInfo is discarded and the earlier error
            // remains.
            int previousCode = errorInfo?.GetErrorCode() ?? 0;
            int previousType = errorInfo?.GetErrorType() ?? 0;
            string previousInfo = errorInfo?.GetErrorInfo() ?? string.Empty;
            EsxiBackupControlResult result;
            try
            {
                result = cleanup();
                if (result == null)
                {
                    result = EsxiBackupControlResult.FromFailure(
                        provider, "snapshot-remove", 4244,
                        "Snapshot cleanup returned no result.", null,
                        EsxiCbtFailureKind.Fatal);
                }
            }
            catch (Exception ex)
            {
                result = EsxiBackupControlResult.FromFailure(
                    provider, "snapshot-remove", 4244,
                    ex.GetType().Name + ": " + ex.Message, null,
                    EsxiCbtFailureKind.Fatal);
            }
            finally
            {
                if (errorInfo != null)
                    errorInfo.SetErrorInfo(previousCode, previousType, previousInfo);
            }
            // A success is logged as "success" with code 0; a failure is logged as "warning" with
            // its error code and a sanitized message.
            string line = global::VMHelper.Logging.V3StructuredLog.Backup.Completed(
                    "snapshot-cleanup",
                    result.Success ? "success" : "warning",
                    result.Success ? 0 : result.ErrorCode,
                    null,
                    "EsxiBackupControlSession.RemoveBackupSnapshot",
                    null,
                    null,
                    result.Success
                        ? null
                        : EsxiBackupControlSanitizer.Sanitize(
                            result.ErrorMessage))
                .ToString();
            // No log is written when writeLog is null.
            writeLog?.Invoke(line);
            return result;
        }
    }
}
