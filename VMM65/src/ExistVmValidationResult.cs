/*
 * Bundles error and warning diagnostic lists into one result whose success depends only on the
 * error list being empty.
 */
using System.Collections.Generic;

namespace VMM65
{
    internal sealed class ExistVmValidationResult
    {
        private ExistVmValidationResult(
            IList<VmRestoreHardwarePlanDiagnostic> errors,
            IList<VmRestoreHardwarePlanDiagnostic> warnings)
        {
            // Null lists become empty ones, so Success and callers can read Count without a null
            // check.
            Errors = errors ?? new List<VmRestoreHardwarePlanDiagnostic>();
            Warnings = warnings ?? new List<VmRestoreHardwarePlanDiagnostic>();
        }

        /// <summary>
        /// Warnings never affect this: zero errors and three warnings still succeeds.
        /// </summary>
        internal bool Success { get { return Errors.Count == 0; } }

        internal IList<VmRestoreHardwarePlanDiagnostic> Errors { get; private set; }

        internal IList<VmRestoreHardwarePlanDiagnostic> Warnings { get; private set; }

        /// <summary>
        /// Only way to build an instance, since the constructor is private.
        /// </summary>
        internal static ExistVmValidationResult From(
            IList<VmRestoreHardwarePlanDiagnostic> errors,
            IList<VmRestoreHardwarePlanDiagnostic> warnings)
        {
            return new ExistVmValidationResult(errors, warnings);
        }
    }
}
