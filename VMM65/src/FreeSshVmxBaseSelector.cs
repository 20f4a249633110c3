/*
 * Picks which VMX text serves as the base for an existing-VM restore, based on a hardware-version
 * decision. Select returns the current target VMX when the decision is successful and its action
 * is PreserveCurrent, and the restore-point VMX otherwise. It fails when the decision is missing
 * or unsuccessful, or when the chosen text is blank.
 */
using System;

namespace VMM65
{
    /// <summary>
    /// RequiresCurrentVmx tells the caller which source was chosen, even when that text was blank.
    /// </summary>
    internal sealed class FreeSshVmxBaseSelection
    {
        internal bool Success { get; set; }
        internal bool RequiresCurrentVmx { get; set; }
        internal string Contents { get; set; }
        internal string ErrorCode { get; set; }
        internal string ErrorMessage { get; set; }
    }

    internal static class FreeSshVmxBaseSelector
    {
        /// <summary>
        /// False for a null or unsuccessful decision, so only a successful PreserveCurrent selects
        /// the current VMX.
        /// </summary>
        internal static bool RequiresCurrentVmx(OriginalVmHardwareVersionDecision decision)
        {
            return decision != null && decision.Success &&
                   decision.Action == OriginalVmHardwareVersionAction.PreserveCurrent;
        }

        internal static FreeSshVmxBaseSelection Select(
            OriginalVmHardwareVersionDecision decision,
            string sourceVmxContents,
            string currentVmxContents)
        {
            if (decision == null || !decision.Success)
            {
                // A missing decision gets a fixed message; an unsuccessful one passes on its own
                // ErrorMessage, and RequiresCurrentVmx is false.
                return Failed(
                    false,
                    "hardware-version-decision-invalid",
                    decision == null ? "Hardware version decision is unavailable." : decision.ErrorMessage);
            }
            bool requiresCurrent = RequiresCurrentVmx(decision);
            string contents = requiresCurrent ? currentVmxContents : sourceVmxContents;
            if (string.IsNullOrWhiteSpace(contents))
            {
                return Failed(
                    requiresCurrent,
                    requiresCurrent ? "current-vmx-unavailable" : "source-vmx-unavailable",
                    requiresCurrent
                        ? "Current target VMX content is unavailable."
                        : "Restore-point VMX content is unavailable.");
            }
            return new FreeSshVmxBaseSelection
            {
                Success = true,
                RequiresCurrentVmx = requiresCurrent,
                Contents = contents,
                ErrorCode = string.Empty,
                ErrorMessage = string.Empty
            };
        }

        private static FreeSshVmxBaseSelection Failed(
            bool requiresCurrentVmx,
            string errorCode,
            string errorMessage)
        {
            return new FreeSshVmxBaseSelection
            {
                Success = false,
                RequiresCurrentVmx = requiresCurrentVmx,
                Contents = string.Empty,
                ErrorCode = errorCode ?? string.Empty,
                ErrorMessage = errorMessage ?? string.Empty
            };
        }
    }
}
