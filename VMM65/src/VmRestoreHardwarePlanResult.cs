/*
 * Carries the outcome of restore hardware planning: a plan plus error and warning diagnostics,
 * with null lists replaced by empty ones.
 */
using System.Collections.Generic;

namespace VMM65 {
    internal sealed class VmRestoreHardwarePlanResult {
        internal VmRestoreHardwarePlanResult(VmRestoreHardwarePlan plan, IList<VmRestoreHardwarePlanDiagnostic> errors, IList<VmRestoreHardwarePlanDiagnostic> warnings) {
            Plan = plan;
            Errors = errors ?? new List<VmRestoreHardwarePlanDiagnostic>();
            Warnings = warnings ?? new List<VmRestoreHardwarePlanDiagnostic>();
        }

        /// <summary>
        /// Success needs a non-null plan and no errors; warnings never affect it.
        /// </summary>
        internal bool Success { get { return Plan != null && Errors.Count == 0; } }
        internal VmRestoreHardwarePlan Plan { get; private set; }
        internal IList<VmRestoreHardwarePlanDiagnostic> Errors { get; private set; }
        internal IList<VmRestoreHardwarePlanDiagnostic> Warnings { get; private set; }
        /// <summary>
        /// Shows only the first error, as "Code: Message", and is empty when there are no errors.
        /// </summary>
        internal string Message { get { return Errors.Count == 0 ? string.Empty : Errors[0].Code + ": " + Errors[0].Message; } }
    }
}
