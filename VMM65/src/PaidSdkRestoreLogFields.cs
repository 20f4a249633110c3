/*
 * Builds the structured log fields that tie a restore log entry to its run: an optional task id,
 * eight values from the run identity snapshot, and a fingerprint of the resolved target, always in
 * that order. Callers use With so these identity fields come first and their own fields follow. A
 * missing execution, context, run identity or target just leaves out the matching fields, so an
 * empty list is possible.
 */
using System.Collections.Generic;
using System.Linq;
using VMHelper.Logging;

namespace VMM65 {
    internal static class PaidSdkRestoreLogFields {
        internal static IEnumerable<V3LogField> Identity(VmRestoreExecutionPlan execution) {
            var fields = new List<V3LogField>();
            var context = execution == null ? null : execution.LogContext;
            if (context != null && context.TaskId.HasValue) fields.Add(V3LogField.Value("task", context.TaskId.Value));
            // Snapshot is taken once, so all eight identity fields come from the same snapshot
            // object.
            var identity = context == null || context.RunIdentity == null ? null : context.RunIdentity.Snapshot();
            if (identity != null) {
                fields.Add(V3LogField.Value("schemaVersion", identity.SchemaVersion));
                fields.Add(V3LogField.Value("runId", identity.RunId));
                fields.Add(V3LogField.Value("caseId", identity.CaseId));
                fields.Add(V3LogField.Value("buildId", identity.BuildId));
                fields.Add(V3LogField.Value("componentSetId", identity.ComponentSetId));
                fields.Add(V3LogField.Value("sourceFingerprint", identity.SourceFingerprint));
                fields.Add(V3LogField.Value("environmentFingerprint", identity.EnvironmentFingerprint));
                fields.Add(V3LogField.Value("planFingerprint", identity.PlanFingerprint));
            }
            if (execution != null && execution.Target != null) {
                fields.Add(V3LogField.Value("targetFingerprint", PaidSdkRestoreOriginFactory.ComputeTargetFingerprint(execution.Target)));
            }
            return fields;
        }

        /// <summary>
        /// A null field array counts as empty, so the result is then only the identity fields; with
        /// a null execution only the passed fields remain.
        /// </summary>
        internal static IEnumerable<V3LogField> With(VmRestoreExecutionPlan execution, params V3LogField[] fields) {
            return Identity(execution).Concat(fields ?? new V3LogField[0]);
        }
    }
}
