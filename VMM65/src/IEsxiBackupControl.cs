/*
 * Defines the result objects that backup-control operations return: a base result with success,
 * provider, stage and error details, and a snapshot result that adds the snapshot reference and
 * compares the requested consistency with the one achieved. Results are built only through static
 * factories. Each failure factory passes the message through EsxiBackupControlSanitizer.Sanitize,
 * records the returned text in the caller's CErrorInfo when one is given, and stores the same text
 * on the result, so both places report identical wording.
 */
using System;
using Vim25Api;
using VMHelper.Logging;

namespace VMM65
{
    /// <summary>
    /// Declares no members of its own beyond those inherited from EventArgs.
    /// </summary>
    public class ConnectionEventArgs : EventArgs
    { }

    internal class EsxiBackupControlResult
    {
        /// <summary>
        /// Protected so that only the factories and derived results build instances. A null
        /// provider, stage or message becomes an empty string, so readers of these properties never
        /// need a null check.
        /// </summary>
        protected EsxiBackupControlResult(
            bool success,
            string provider,
            string stage,
            int errorCode,
            string errorMessage)
        {
            Success = success;
            Provider = provider ?? string.Empty;
            Stage = stage ?? string.Empty;
            ErrorCode = errorCode;
            ErrorMessage = errorMessage ?? string.Empty;
        }

        internal bool Success { get; private set; }
        internal string Provider { get; private set; }
        internal string Stage { get; private set; }
        internal int ErrorCode { get; private set; }
        internal string ErrorMessage { get; private set; }
        /// <summary>
        /// Set only by FromFailure. Results built by FromSuccess or by the snapshot factories keep
        /// the enum's default value, so readers should check Success before interpreting this kind.
        /// </summary>
        internal EsxiCbtFailureKind CbtFailureKind { get; private set; }

        internal static EsxiBackupControlResult FromSuccess(
            string provider,
            string stage)
        {
            return new EsxiBackupControlResult(
                true,
                provider,
                stage,
                0,
                string.Empty);
        }

        /// <summary>
        /// Failures default to EsxiCbtFailureKind.Fatal unless the caller passes another kind. The
        /// error code goes to errorInfo with 0 as the second argument, and the sanitized message,
        /// not the raw one, is both recorded there and returned.
        /// </summary>
        internal static EsxiBackupControlResult FromFailure(
            string provider,
            string stage,
            int errorCode,
            string errorMessage,
            CErrorInfo errorInfo,
            EsxiCbtFailureKind cbtFailureKind = EsxiCbtFailureKind.Fatal)
        {
            string safeMessage = EsxiBackupControlSanitizer.Sanitize(
                errorMessage);
            if (errorInfo != null)
            {
                errorInfo.SetErrorInfo(errorCode, 0, safeMessage);
            }

            return new EsxiBackupControlResult(
                false,
                provider,
                stage,
                errorCode,
                safeMessage)
            {
                CbtFailureKind = cbtFailureKind
            };
        }
    }

    internal sealed class EsxiBackupSnapshotResult : EsxiBackupControlResult
    {
        private EsxiBackupSnapshotResult(
            bool success,
            string provider,
            string stage,
            int errorCode,
            string errorMessage,
            ManagedObjectReference snapshotMor,
            SnapshotConsistency requestedConsistency,
            bool requestedQuiesce,
            bool finalAttemptQuiesce,
            SnapshotConsistency finalConsistency,
            bool consistencyVerified,
            bool fallbackUsed,
            string fallbackReason)
            : base(success, provider, stage, errorCode, errorMessage)
        {
            SnapshotMor = snapshotMor;
            RequestedConsistency = requestedConsistency;
            RequestedQuiesce = requestedQuiesce;
            FinalAttemptQuiesce = finalAttemptQuiesce;
            FinalConsistency = finalConsistency;
            ConsistencyVerified = consistencyVerified;
            FallbackUsed = fallbackUsed;
            FallbackReason = fallbackReason ?? string.Empty;
        }

        internal ManagedObjectReference SnapshotMor { get; private set; }
        internal SnapshotConsistency RequestedConsistency { get; private set; }
        internal bool RequestedQuiesce { get; private set; }
        internal bool FinalAttemptQuiesce { get; private set; }
        internal SnapshotConsistency FinalConsistency { get; private set; }
        internal bool ConsistencyVerified { get; private set; }
        internal bool FallbackUsed { get; private set; }
        internal string FallbackReason { get; private set; }

        /// <summary>
        /// Always tags the stage snapshot-create. A success must report a known final consistency,
        /// and passing SnapshotConsistency.Unknown throws. Unknown is what the failure factory puts
        /// in both consistency fields alongside a null SnapshotMor.
        /// </summary>
        internal static EsxiBackupSnapshotResult FromSuccess(
            string provider,
            ManagedObjectReference snapshotMor,
            SnapshotConsistency requestedConsistency,
            bool requestedQuiesce,
            bool finalAttemptQuiesce,
            SnapshotConsistency finalConsistency,
            bool consistencyVerified,
            bool fallbackUsed,
            string fallbackReason)
        {
            if (finalConsistency == SnapshotConsistency.Unknown)
            {
                throw new ArgumentOutOfRangeException("finalConsistency");
            }

            return new EsxiBackupSnapshotResult(
                true,
                provider,
                "snapshot-create",
                0,
                string.Empty,
                snapshotMor,
                requestedConsistency,
                requestedQuiesce,
                finalAttemptQuiesce,
                finalConsistency,
                consistencyVerified,
                fallbackUsed,
                fallbackReason);
        }

        /// <summary>
        /// Performs the same sanitize-and-record steps as the base FromFailure, then clears the
        /// snapshot fields: null SnapshotMor, Unknown for both consistencies, every flag false and
        /// an empty fallback reason. CbtFailureKind is not set here, so it keeps the enum default
        /// rather than Fatal.
        /// </summary>
        internal static EsxiBackupSnapshotResult FromFailure(
            string provider,
            int errorCode,
            string errorMessage,
            CErrorInfo errorInfo)
        {
            string safeMessage = EsxiBackupControlSanitizer.Sanitize(
                errorMessage);
            if (errorInfo != null)
            {
                errorInfo.SetErrorInfo(errorCode, 0, safeMessage);
            }

            return new EsxiBackupSnapshotResult(
                false,
                provider,
                "snapshot-create",
                errorCode,
                safeMessage,
                null,
                SnapshotConsistency.Unknown,
                false,
                false,
                SnapshotConsistency.Unknown,
                false,
                false,
                string.Empty);
        }
    }
}
