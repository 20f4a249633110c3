/*
 * Builds the origin record for a new-VM restore from an execution plan and fingerprints the
 * restore target. Identity values come from a snapshot of the run log context when one exists.
 * Without it, schema 1 is used. Each null or blank identity value, and the source VM UUID, becomes
 * the literal <unavailable>.
 */
using System;
using System.Collections.Generic;
using VMHelper.Restore;

namespace VMM65
{
    internal static class PaidSdkRestoreOriginFactory
    {
        private const string Unavailable = "<unavailable>";

        internal static PaidSdkRestoreOrigin Create(VmRestoreExecutionPlan executionPlan, DateTime createdAtUtc)
        {
            if (executionPlan == null) throw new ArgumentNullException("executionPlan");
            if (executionPlan.Target == null) throw new ArgumentException("Restore target is required.", "executionPlan");
            RestoreV3IdentitySnapshot identity = executionPlan.LogContext == null || executionPlan.LogContext.RunIdentity == null ?
                null : executionPlan.LogContext.RunIdentity.Snapshot();
            string sourceVmUuid = executionPlan.Source == null || executionPlan.Source.Identity == null ? null : executionPlan.Source.Identity.Uuid;
            return new PaidSdkRestoreOrigin(identity == null ? 1 : identity.SchemaVersion,
                "PaidSdk", "NewVm",
                Value(identity == null ? null : identity.CaseId), Value(identity == null ? null : identity.RunId), Value(identity == null ? null : identity.BuildId),
                Value(sourceVmUuid), ComputeTargetFingerprint(executionPlan.Target), createdAtUtc);
        }

        /// <summary>
        /// Hashes six target fields under a fixed label. Null, empty and whitespace fields all hash
        /// as &lt;unavailable&gt;, so they give the same fingerprint. restoreTarget must not be
        /// null, since its members are read directly.
        /// </summary>
        internal static string ComputeTargetFingerprint(VmRestoreTargetSpec restoreTarget)
        {
            return RestoreV3IdentityHasher.ComputeFingerprint("paid-sdk-restore-target-v1", new[] {
            Field("serverUuid", restoreTarget.ServerUuid), Field("hostUuid", restoreTarget.HostUuid),
            Field("datastoreUuid", restoreTarget.DatastoreUuid), Field("inventoryName", restoreTarget.InventoryName),
            Field("directoryName", restoreTarget.VmDirectoryName), Field("datastoreName", restoreTarget.DatastoreName)
        });
        }

        private static KeyValuePair<string, string> Field(string name, string value)
        {
            return new KeyValuePair<string, string>(name, Value(value));
        }

        private static string Value(string value)
        {
            // Null, empty and whitespace-only values all map to the same constant, so they cannot
            // be told apart afterwards.
            return string.IsNullOrWhiteSpace(value) ? Unavailable : value;
        }
    }
}
