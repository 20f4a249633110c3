/*
 * Checks a Draft restore execution plan against target ESXi capabilities and, when every blocking
 * problem has an automatic fix, produces a Ready plan. Diagnose validates the inputs first. Only
 * when they pass does it run VmRestoreHardwarePlanResolver and map the resolver's adjustments,
 * warnings and errors into one list of diagnostics. ApplyAutomaticFixes uses a given diagnosis or
 * computes one, and refuses when any blocking item lacks an auto-fix. It then validates and
 * resolves again, and copies the draft's source, overrides, target and log context into a new
 * Ready plan. ResolveAutomatically chains the two calls.
 */
using System.Collections.Generic;
using System.Linq;

namespace VMM65
{
    /// <summary>
    /// One finding about a plan. The mapping below fixes the flags per severity: Error blocks and
    /// has no auto-fix, Adjustment does not block and has an auto-fix, and Warning has neither.
    /// </summary>
    internal sealed class VmRestoreExecutionPlanDiagnostic
    {
        internal VmRestoreExecutionPlanDiagnostic(
            string code,
            string logicalId,
            VmRestoreExecutionPlanDiagnosticSeverity severity,
            string currentValue,
            string targetLimit,
            string suggestedValue,
            bool blocksProvisioning,
            bool autoFixAvailable,
            string message)
        {
            // Every string is stored as empty rather than null, so consumers can format these
            // fields without null checks.
            Code = code ?? string.Empty;
            LogicalId = logicalId ?? string.Empty;
            Severity = severity;
            CurrentValue = currentValue ?? string.Empty;
            TargetLimit = targetLimit ?? string.Empty;
            SuggestedValue = suggestedValue ?? string.Empty;
            BlocksProvisioning = blocksProvisioning;
            AutoFixAvailable = autoFixAvailable;
            Message = message ?? string.Empty;
        }

        internal string Code { get; private set; }
        internal string LogicalId { get; private set; }
        internal VmRestoreExecutionPlanDiagnosticSeverity Severity { get; private set; }
        internal string CurrentValue { get; private set; }
        internal string TargetLimit { get; private set; }
        internal string SuggestedValue { get; private set; }
        internal bool BlocksProvisioning { get; private set; }
        internal bool AutoFixAvailable { get; private set; }
        internal string Message { get; private set; }
    }

    internal sealed class VmRestoreExecutionPlanDiagnosis
    {
        internal VmRestoreExecutionPlanDiagnosis(IEnumerable<VmRestoreExecutionPlanDiagnostic> diagnostics)
        {
            // The sequence is copied into a read-only list, so later changes to the caller's
            // collection do not alter the diagnosis; null becomes an empty list.
            Diagnostics = (diagnostics ?? Enumerable.Empty<VmRestoreExecutionPlanDiagnostic>())
                .ToList()
                .AsReadOnly();
        }

        internal IList<VmRestoreExecutionPlanDiagnostic> Diagnostics { get; private set; }

        internal bool HasBlockingDiagnostics
        {
            get { return Diagnostics.Any(item => item.BlocksProvisioning); }
        }

        internal bool CanApplyAllBlockingFixes
        {
            get
            {
                // All is true on an empty sequence, so a diagnosis with no blocking items reports
                // true here as well.
                return Diagnostics
                    .Where(item => item.BlocksProvisioning)
                    .All(item => item.AutoFixAvailable);
            }
        }
    }

    internal sealed class VmRestoreExecutionPlanResolutionResult
    {
        private VmRestoreExecutionPlanResolutionResult(
            VmRestoreExecutionPlan plan,
            VmRestoreExecutionPlanDiagnosis diagnosis,
            int errorCode,
            string errorMessage)
        {
            Plan = plan;
            // Diagnosis is never null, even for failures built without one.
            Diagnosis = diagnosis ?? new VmRestoreExecutionPlanDiagnosis(null);
            ErrorCode = errorCode;
            ErrorMessage = errorMessage ?? string.Empty;
        }

        internal bool Success
        {
            get
            {
                // Success also requires the Ready state, so a Draft plan passed to Succeeded would
                // still report failure.
                return Plan != null
                    && Plan.State == VmRestoreExecutionPlanState.Ready
                    && ErrorCode == 0;
            }
        }

        internal VmRestoreExecutionPlan Plan { get; private set; }
        internal VmRestoreExecutionPlanDiagnosis Diagnosis { get; private set; }
        internal int ErrorCode { get; private set; }
        internal string ErrorMessage { get; private set; }

        internal static VmRestoreExecutionPlanResolutionResult Succeeded(
            VmRestoreExecutionPlan plan,
            VmRestoreExecutionPlanDiagnosis diagnosis)
        {
            return new VmRestoreExecutionPlanResolutionResult(plan, diagnosis, 0, string.Empty);
        }

        internal static VmRestoreExecutionPlanResolutionResult Failed(
            int errorCode,
            VmRestoreExecutionPlanDiagnosis diagnosis,
            string errorMessage)
        {
            return new VmRestoreExecutionPlanResolutionResult(
                null,
                diagnosis,
                errorCode,
                errorMessage);
        }
    }

    internal sealed class VmRestoreExecutionPlanResolver
    {
        internal VmRestoreExecutionPlanDiagnosis Diagnose(
            VmRestoreExecutionPlan draft,
            TargetEsxiCapabilities capabilities)
        {
            // Input errors are returned on their own, because ResolveHardware dereferences
            // draft.HardwarePlan and draft.Target and would fail on these inputs.
            var inputDiagnosis = ValidateInputs(draft, capabilities);
            if (inputDiagnosis.Diagnostics.Count != 0)
            {
                return inputDiagnosis;
            }

            var resolved = ResolveHardware(draft, capabilities);
            return MapDiagnosis(resolved);
        }

        internal VmRestoreExecutionPlanResolutionResult ApplyAutomaticFixes(
            VmRestoreExecutionPlan draft,
            TargetEsxiCapabilities capabilities,
            VmRestoreExecutionPlanDiagnosis diagnosis)
        {
            // A diagnosis passed in is used as given for the gate below; null makes the method run
            // Diagnose itself.
            var currentDiagnosis = diagnosis ?? Diagnose(draft, capabilities);
            if (currentDiagnosis.HasBlockingDiagnostics && !currentDiagnosis.CanApplyAllBlockingFixes)
            {
                // Any input error from Diagnose is blocking without a fix, so it fails here with
                // text such as "plan-missing: Restore execution plan is required."
                var sampleError = currentDiagnosis.Diagnostics.First(item =>
                    item.BlocksProvisioning && !item.AutoFixAvailable);

                return Failed(
                    currentDiagnosis,
                    sampleError.Code + ": " + sampleError.Message);
            }

            // Inputs are validated again because a caller-supplied diagnosis may not describe
            // these arguments, and ResolveHardware needs a non-null draft, hardware plan and
            // target.
            var inputDiagnosis = ValidateInputs(draft, capabilities);
            if (inputDiagnosis.Diagnostics.Count != 0)
            {
                return Failed(inputDiagnosis, "Restore execution plan inputs are invalid.");
            }

            // The hardware is resolved again instead of reusing the diagnosis, so the Ready plan
            // is built from this resolution's output.
            var resolved = ResolveHardware(draft, capabilities);
            var hardwareDiagnosis = MapDiagnosis(resolved);
            // Failure here covers a resolver that reported failure, a resolver that returned no
            // plan, or any resolver error, since errors map to blocking diagnostics.
            if (!resolved.Success || resolved.Plan == null || hardwareDiagnosis.HasBlockingDiagnostics)
            {
                return Failed(
                    hardwareDiagnosis,
                    string.IsNullOrWhiteSpace(resolved.Message)
                        ? "Restore execution plan cannot be resolved safely."
                        : resolved.Message);
            }

            // The Ready plan keeps the draft's source, overrides, target and log context, and
            // takes hardware and NVRAM action from the resolution plus the capabilities that were
            // checked.
            var readyPlan = new VmRestoreExecutionPlan(
                VmRestoreExecutionPlanState.Ready,
                draft.Source,
                draft.Overrides,
                draft.Target,
                resolved.Plan,
                capabilities,
                resolved.NvramAction,
                draft.LogContext);

            return VmRestoreExecutionPlanResolutionResult.Succeeded(readyPlan, hardwareDiagnosis);
        }

        internal VmRestoreExecutionPlanResolutionResult ResolveAutomatically(
            VmRestoreExecutionPlan draft,
            TargetEsxiCapabilities capabilities)
        {
            var diagnosis = Diagnose(draft, capabilities);
            return ApplyAutomaticFixes(draft, capabilities, diagnosis);
        }

        private static VmRestoreExecutionPlanDiagnosis ValidateInputs(
            VmRestoreExecutionPlan draft,
            TargetEsxiCapabilities capabilities)
        {
            var diagnostics = new List<VmRestoreExecutionPlanDiagnostic>();
            // The draft checks form an else-if chain, so only the first draft problem is recorded,
            // while missing capabilities are added independently: a null draft with null
            // capabilities gives two diagnostics.
            if (draft == null)
            {
                diagnostics.Add(Error("plan-missing", "Restore execution plan is required."));
            }
            else if (draft.State != VmRestoreExecutionPlanState.Draft)
            {
                diagnostics.Add(Error(
                    "plan-state-invalid",
                    "Only a Draft restore execution plan can be resolved."));
            }
            else if (draft.HardwarePlan == null)
            {
                diagnostics.Add(Error("hardware-plan-missing", "Draft restore execution plan hardware plan is missing."));
            }
            else if (draft.Target == null)
            {
                diagnostics.Add(Error("restore-target-missing", "Draft restore execution plan target is missing."));
            }

            if (capabilities == null)
            {
                diagnostics.Add(Error("target-capabilities-missing", "Target ESXi capabilities are required."));
            }

            return new VmRestoreExecutionPlanDiagnosis(diagnostics);
        }

        private static ResolvedVmRestoreHardwarePlanResult ResolveHardware(
            VmRestoreExecutionPlan draft,
            TargetEsxiCapabilities capabilities)
        {
            // The target's CompatibilityMode is passed along with the capabilities, so the same
            // draft can resolve differently per target.
            return new VmRestoreHardwarePlanResolver().Resolve(
                draft.HardwarePlan,
                capabilities,
                draft.Target.CompatibilityMode);
        }

        private static VmRestoreExecutionPlanDiagnosis MapDiagnosis(ResolvedVmRestoreHardwarePlanResult resolved)
        {
            var diagnostics = new List<VmRestoreExecutionPlanDiagnostic>();
            if (resolved == null)
            {
                diagnostics.Add(Error("hardware-resolution-missing", "Hardware plan resolver returned no result."));
                return new VmRestoreExecutionPlanDiagnosis(diagnostics);
            }

            // Adjustments become non-blocking, auto-fixable entries: Original is the current value
            // and Resolved is the suggestion. The message is the Risk text, or Message when Risk
            // is blank.
            foreach (var adjustment in resolved.Adjustments)
            {
                diagnostics.Add(new VmRestoreExecutionPlanDiagnostic(
                    adjustment.Code,
                    adjustment.LogicalId,
                    VmRestoreExecutionPlanDiagnosticSeverity.Adjustment,
                    adjustment.Original,
                    adjustment.TargetLimit,
                    adjustment.Resolved,
                    false,
                    true,
                    string.IsNullOrWhiteSpace(adjustment.Risk) ? adjustment.Message : adjustment.Risk));
            }

            // Warnings carry only a code and message; they neither block nor offer a fix.
            foreach (var warning in resolved.Warnings)
            {
                diagnostics.Add(new VmRestoreExecutionPlanDiagnostic(
                    warning.Code,
                    string.Empty,
                    VmRestoreExecutionPlanDiagnosticSeverity.Warning,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    false,
                    false,
                    warning.Message));
            }

            // Resolver errors become blocking entries with no fix, which makes both
            // HasBlockingDiagnostics true and CanApplyAllBlockingFixes false.
            foreach (var error in resolved.Errors)
            {
                diagnostics.Add(Error(error.Code, error.Message));
            }

            return new VmRestoreExecutionPlanDiagnosis(diagnostics);
        }

        /// <summary>
        /// Shared factory for errors: always blocking and never auto-fixable, with no logical ID or
        /// values.
        /// </summary>
        private static VmRestoreExecutionPlanDiagnostic Error(string code, string message)
        {
            return new VmRestoreExecutionPlanDiagnostic(
                code,
                string.Empty,
                VmRestoreExecutionPlanDiagnosticSeverity.Error,
                string.Empty,
                string.Empty,
                string.Empty,
                true,
                false,
                message);
        }

        private static VmRestoreExecutionPlanResolutionResult Failed(
            VmRestoreExecutionPlanDiagnosis diagnosis,
            string message)
        {
            // Resolution failures use the same code 4218 as build failures.
            return VmRestoreExecutionPlanResolutionResult.Failed(
                4218,
                diagnosis,
                message);
        }
    }
}
