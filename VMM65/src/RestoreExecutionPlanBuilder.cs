/*
 * Builds a Draft restore execution plan from a source snapshot, configuration overrides and a
 * target spec. It checks the required inputs in order, then delegates hardware planning to
 * VmRestoreHardwarePlanBuilder. The outcome is wrapped in a result that holds either the plan or
 * an error code and message, along with the hardware builder's warnings. The Draft plan has no
 * target capabilities and uses a Preserve NVRAM action; VmRestoreExecutionPlanResolver later turns
 * it into a Ready plan.
 */
using VMHelper.Restore;

namespace VMM65
{
    /// <summary>
    /// Immutable outcome of a build; instances come only from Succeeded or Failed.
    /// </summary>
    internal sealed class VmRestoreExecutionPlanBuildResult
    {
        private VmRestoreExecutionPlanBuildResult(VmRestoreExecutionPlan plan, int errorCode, string errorMessage, System.Collections.Generic.IList<VmRestoreHardwarePlanDiagnostic> warnings)
        {
            Plan = plan;
            ErrorCode = errorCode;
            ErrorMessage = errorMessage ?? string.Empty;
            // Warnings is never null, because an empty read-only list replaces null, so callers
            // can enumerate it directly.
            Warnings = warnings ?? new System.Collections.Generic.List<VmRestoreHardwarePlanDiagnostic>().AsReadOnly();
        }

        internal bool Success
        {
            // Both conditions are needed: a failed result always has a null plan and a nonzero
            // code.
            get { return Plan != null && ErrorCode == 0; }
        }

        internal VmRestoreExecutionPlan Plan { get; private set; }
        internal int ErrorCode { get; private set; }
        internal string ErrorMessage { get; private set; }
        internal System.Collections.Generic.IList<VmRestoreHardwarePlanDiagnostic> Warnings { get; private set; }

        internal static VmRestoreExecutionPlanBuildResult Succeeded(
            VmRestoreExecutionPlan plan,
            System.Collections.Generic.IList<VmRestoreHardwarePlanDiagnostic> warnings)
        {
            return new VmRestoreExecutionPlanBuildResult(plan, 0, string.Empty, warnings);
        }

        internal static VmRestoreExecutionPlanBuildResult Failed(string message, System.Collections.Generic.IList<VmRestoreHardwarePlanDiagnostic> warnings = null)
        {
            // Every build failure uses the same code 4218, so only the message tells the causes
            // apart.
            return new VmRestoreExecutionPlanBuildResult(null, 4218, message, warnings);
        }
    }

    internal sealed class VmRestoreExecutionPlanBuilder
    {
        internal VmRestoreExecutionPlanBuildResult Build(
            VmRestoreSourceSnapshot source,
            VmRestoreConfigurationOverrides overrides,
            VmRestoreTargetSpec target,
            RestoreV3LogContext logContext)
        {
            // Inputs are checked one at a time and the first missing one returns, so at most one
            // input error is reported.
            if (source == null)
            {
                return VmRestoreExecutionPlanBuildResult.Failed("Restore source snapshot is required.");
            }

            if (source.DiskSources == null)
            {
                return VmRestoreExecutionPlanBuildResult.Failed("Restore disk source catalog is required.");
            }

            if (overrides == null)
            {
                return VmRestoreExecutionPlanBuildResult.Failed("Restore configuration overrides are required.");
            }

            if (target == null)
            {
                return VmRestoreExecutionPlanBuildResult.Failed("Restore target specification is required.");
            }

            var hardwareBuild = new VmRestoreHardwarePlanBuilder().Build(source, overrides);
            if (!hardwareBuild.Success)
            {
                // The hardware builder's own message and warnings are passed through on failure.
                return VmRestoreExecutionPlanBuildResult.Failed(hardwareBuild.Message, hardwareBuild.Warnings);
            }

            // This runs after a successful hardware build, so a plan with, for example, CpuCount 0
            // still fails here. This failure carries no warnings.
            if (hardwareBuild.Plan.CpuCount <= 0 || hardwareBuild.Plan.MemoryMegabytes <= 0)
            {
                return VmRestoreExecutionPlanBuildResult.Failed("Restore CPU and memory must be greater than zero.");
            }

            // Capabilities are null at this stage; ApplyAutomaticFixes supplies them and the
            // resolved NVRAM action when it creates the Ready plan.
            var plan = new VmRestoreExecutionPlan(
                VmRestoreExecutionPlanState.Draft,
                source,
                overrides,
                target,
                hardwareBuild.Plan,
                null,
                VmRestoreNvramAction.Preserve,
                logContext);

            return VmRestoreExecutionPlanBuildResult.Succeeded(plan, hardwareBuild.Warnings);
        }
    }
}
