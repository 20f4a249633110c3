/*
 * Renders a snapshot result as one comma-separated key=value line for logs, with the fallback
 * reason passed through EsxiBackupControlSanitizer. A null result yields snapshotResult=missing.
 */
namespace VMM65
{
    internal static class SnapshotConsistencyLogFormatter
    {
        internal static string Format(EsxiBackupSnapshotResult result)
        {
            if (result == null) return "snapshotResult=missing";
            return "requestedConsistency=" + result.RequestedConsistency +
                ", finalConsistency=" + result.FinalConsistency +
                ", requestedQuiesce=" + BooleanText(result.RequestedQuiesce) +
                ", finalAttemptQuiesce=" + BooleanText(result.FinalAttemptQuiesce) +
                ", consistencyVerified=" + BooleanText(result.ConsistencyVerified) +
                ", fallbackUsed=" + BooleanText(result.FallbackUsed) +
                ", fallbackReason=" + EsxiBackupControlSanitizer.Sanitize(result.FallbackReason);
        }

        /// <summary>
        /// Gives fixed lowercase text, unlike bool.ToString, which gives True or False.
        /// </summary>
        private static string BooleanText(bool value)
        {
            return value ? "true" : "false";
        }
    }
}
