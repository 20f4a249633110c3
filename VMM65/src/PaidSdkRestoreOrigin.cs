/*
 * Holds the identifying details of one restore (provider, kind, case, run, build, source VM and
 * target) as a read-only value validated at construction; the config compiler passes it to
 * PaidSdkRestoreOriginCodec to build the new VM's annotation.
 */
using System;

namespace VMM65
{
    internal sealed class PaidSdkRestoreOrigin
    {
        /// <summary>
        /// schemaVersion must be positive, and every string goes through Required, so a built
        /// instance never holds an empty, blank or multi-line value.
        /// </summary>
        internal PaidSdkRestoreOrigin(int schemaVersion, string provider, string restoreKind, string caseId, string runId, string buildId, string sourceVmUuid, string targetFingerprint, DateTime createdAtUtc)
        {
            if (schemaVersion <= 0) throw new ArgumentOutOfRangeException("schemaVersion");
            SchemaVersion = schemaVersion;
            Provider = Required(provider, "provider");
            RestoreKind = Required(restoreKind, "restoreKind");
            CaseId = Required(caseId, "caseId");
            RunId = Required(runId, "runId");
            BuildId = Required(buildId, "buildId");
            SourceVmUuid = Required(sourceVmUuid, "sourceVmUuid");
            TargetFingerprint = Required(targetFingerprint, "targetFingerprint");
            // A Local or Unspecified value is converted with ToUniversalTime, which treats
            // Unspecified as local time; a Utc value is kept as is.
            CreatedAtUtc = createdAtUtc.Kind == DateTimeKind.Utc ? createdAtUtc : createdAtUtc.ToUniversalTime();
        }

        internal int SchemaVersion { get; private set; }
        internal string Provider { get; private set; }
        internal string RestoreKind { get; private set; }
        internal string CaseId { get; private set; }
        internal string RunId { get; private set; }
        internal string BuildId { get; private set; }
        internal string SourceVmUuid { get; private set; }
        internal string TargetFingerprint { get; private set; }
        internal DateTime CreatedAtUtc { get; private set; }

        private static string Required(string value, string parameterName)
        {
            // Rejecting CR and LF keeps each value on a single line of text.
            if (string.IsNullOrWhiteSpace(value) || value.IndexOf('\r') >= 0 || value.IndexOf('\n') >= 0)
            {
                throw new ArgumentException("Restore origin value is invalid.", parameterName);
            }
            return value;
        }
    }
}
