/*
 * Runs the restore target preflight and selects partial VMs left by a restore run. The guard takes
 * a per-target lock, probes the target's inventory and directory, and then reports the target
 * absent, refuses on a same-name conflict, or removes residual inventory and the directory and
 * probes again. On success the lock passes to the result; on failure or an exception it is
 * released here. The selector keeps the one inventory entry whose name, VMX path and annotated run
 * id all match the current run. The validation result turns a diagnostic list into success and a
 * message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using VMHelper.Logging;

namespace VMM65
{
    internal sealed class PaidSdkRestorePreflightGuard
    {
        // Full same-name cleanup is deliberately fail-closed.
        private const bool EnableSameNameResidualCleanup = false;
        /// <summary>
        /// All probing and cleanup goes through this interface, which the constructor requires to
        /// be non-null.
        /// </summary>
        private readonly IPaidSdkRestorePreflightOperations _operations;

        internal PaidSdkRestorePreflightGuard(IPaidSdkRestorePreflightOperations operations)
        {
            if (operations == null) throw new ArgumentNullException("operations");
            _operations = operations;
        }

        internal PaidSdkRestorePreflightResult Run(VmRestoreExecutionPlan execution, string targetVmxPath, CancellationToken cancellationToken)
        {
            // The lock is taken before any probe, so inspection and cleanup cannot overlap another
            // restore of the same target.
            IDisposable targetLock = PaidSdkRestoreTargetLock.Acquire(execution, cancellationToken);
            try
            {
                // On success the result keeps the lock, so the caller holds it through the restore
                // and must release it.
                PaidSdkRestorePreflightResult result = InspectAndClean(execution, targetVmxPath, cancellationToken, targetLock);
                // A failed result carries no lock, so it is released here.
                if (!result.Success) targetLock.Dispose();
                return result;
            }
            catch
            {
                // Covers exceptions from probes, including a null evidence from Probe, and from
                // cancellation, so the lock is never left held.
                targetLock.Dispose();
                throw;
            }
        }

        private PaidSdkRestorePreflightResult InspectAndClean(VmRestoreExecutionPlan execution, string targetVmxPath, CancellationToken cancellationToken, IDisposable targetLock)
        {
            PaidSdkRestoreHealthEvidence evidence = Probe(execution, targetVmxPath, cancellationToken);
            // Any probe fact other than a definite answer stops the early success, so unclear
            // states go on to classification.
            if (IsAbsent(evidence))
            {
                LogHealth(execution, "success", 0, "Absent", "target-absent", String.Empty);
                return PaidSdkRestorePreflightResult.Succeeded(targetLock);
            }

            // While the constant is false, any inventory candidate fails as ValidConflict with
            // code 4223 before classification, so no VM is destroyed here.
            if (!EnableSameNameResidualCleanup && evidence.CandidateCount > 0)
            {
                LogHealth(execution, "failed", 4223, PaidSdkRestoreHealthState.ValidConflict.ToString(), "target-vm-already-exists", "A target virtual machine with the same name already exists. Rename or remove it before restoring.");
                return PaidSdkRestorePreflightResult.Failed(PaidSdkRestoreHealthState.ValidConflict, "target-vm-already-exists", "A target virtual machine with the same name already exists. Rename or remove it before restoring.");
            }

            PaidSdkRestoreHealthResult health = PaidSdkRestoreHealthClassifier.Classify(evidence);
            // InvalidResidual is logged as a warning with code 0 because cleanup follows; every
            // other state is logged as failed with 4223 and returned as is.
            LogHealth(execution, health.State == PaidSdkRestoreHealthState.InvalidResidual ? "warning" : "failed", health.State == PaidSdkRestoreHealthState.InvalidResidual ? 0 : 4223, health.State.ToString(), health.DiagnosticCode, health.Message);
            if (health.State != PaidSdkRestoreHealthState.InvalidResidual)
                return PaidSdkRestorePreflightResult.Failed(health.State, health.DiagnosticCode, health.Message);

            // Destroying needs proof that the single candidate uses the exact target VMX path and
            // has a MOR value; anything less returns Unknown.
            if (evidence.CandidateCount == 1)
            {
                if (evidence.CandidateMatchesTargetPath != ProbeFact.Yes || String.IsNullOrWhiteSpace(evidence.CandidateVmMorValue))
                    return Unknown("target-candidate-not-owned", "Invalid inventory candidate is not proven to use the exact target VMX path.");

                var vmMor = new Vim25Api.ManagedObjectReference { type = "VirtualMachine", Value = evidence.CandidateVmMorValue };
                VmRestoreCleanupResult destroyed = _operations.RemoveVirtualMachine(vmMor, cancellationToken);
                LogCleanup(execution, "destroy-vm-task", "VimPortType.Destroy_Task", destroyed, evidence.CandidateVmMorValue);
                if (destroyed == null || !destroyed.Success)
                    return Unknown(destroyed == null ? "target-destroy-no-result" : destroyed.Code, destroyed == null ? "Destroy operation returned no result." : destroyed.ErrorMessage);

                // The re-probe must show zero candidates; if the directory is also gone the run
                // succeeds without directory cleanup.
                evidence = Probe(execution, targetVmxPath, cancellationToken);
                if (evidence.CandidateCount != 0)
                    return Unknown("target-inventory-remains", "Inventory candidate still exists after Destroy_Task completed.");
                if (IsAbsent(evidence)) return PaidSdkRestorePreflightResult.Succeeded(targetLock);
            }

            string diagnostic;
            // The directory is deleted only when the reference check answers No; Yes gives
            // target-directory-in-use, any other answer gives target-reference-check-unknown, and
            // the probe's own diagnostic is preferred as the message.
            ProbeFact references = _operations.ProbeExternalBackingReferences(execution, execution.Target.VmDirectoryName, cancellationToken, out diagnostic);
            if (references != ProbeFact.No)
                return Unknown(references == ProbeFact.Yes ? "target-directory-in-use" : "target-reference-check-unknown", String.IsNullOrWhiteSpace(diagnostic) ? "Target directory backing references cannot be ruled out." : diagnostic);
            VmRestoreCleanupResult deleted = _operations.RemoveDirectory(execution.Target.VmDirectoryName, cancellationToken);
            LogCleanup(execution, "directory-delete", "VimPortType.DeleteDatastoreFile_Task", deleted, execution.Target.VmDirectoryName);
            if (deleted == null || !deleted.Success)
                return Unknown(deleted == null ? "target-directory-delete-no-result" : deleted.Code, deleted == null ? "Directory cleanup returned no result." : deleted.ErrorMessage);

            // A final probe must show full absence; a delete that reports success but leaves
            // inventory or the directory still fails as Unknown.
            evidence = Probe(execution, targetVmxPath, cancellationToken);
            if (!IsAbsent(evidence))
                return Unknown("target-cleanup-not-confirmed", "Target inventory or directory remains after cleanup.");
            return PaidSdkRestorePreflightResult.Succeeded(targetLock);
        }

        private static void LogHealth(VmRestoreExecutionPlan execution, string result, int code, string healthState, string diagnosticCode, string message)
        {
            // Writes one restore-target-preflight completion entry whose fields carry the health
            // state and diagnostic code next to the plan's fields.
            CLog.WriteLine(V3StructuredLog.Restore.Completed("restore-target-preflight", result, code, "restore-execution", null, null, PaidSdkRestoreLogFields.With(execution,
                V3LogField.Value("activity", "restore-health-inspection"), V3LogField.Value("healthState", healthState), V3LogField.Value("diagnosticCode", diagnosticCode)), message).ToString());
        }

        private static void LogCleanup(VmRestoreExecutionPlan execution, string stage, string operation, VmRestoreCleanupResult cleanup, string resourceIdentity)
        {
            // A null cleanup result is logged as failed with code 4223 and diagnostic
            // cleanup-no-result.
            bool success = cleanup != null && cleanup.Success;
            CLog.WriteLine(V3StructuredLog.Restore.Completed("residual-resource-cleanup", success ? "success" : "failed", success ? 0 : 4223, "restore-execution", operation, null, PaidSdkRestoreLogFields.With(execution,
                V3LogField.Value("activity", stage), V3LogField.Value("resourceId", resourceIdentity), V3LogField.Value("diagnosticCode", cleanup == null ? "cleanup-no-result" : cleanup.Code)),
                cleanup == null ? "cleanup returned no result" : cleanup.ErrorMessage).ToString());
        }

        private PaidSdkRestoreHealthEvidence Probe(VmRestoreExecutionPlan execution, string targetVmxPath, CancellationToken cancellationToken)
        {
            PaidSdkRestoreHealthEvidence evidence = _operations.ProbeTargetHealth(execution, targetVmxPath, cancellationToken);
            // Null evidence is raised as an exception rather than treated as absence, so Run
            // releases the lock and rethrows.
            if (evidence == null) throw new InvalidOperationException("Target health probe returned no evidence.");
            return evidence;
        }

        private static bool IsAbsent(PaidSdkRestoreHealthEvidence evidence)
        {
            // All three facts must hold; for example zero candidates with EnvironmentAccessible
            // Unknown is not absent.
            return evidence.CandidateCount == 0 && evidence.EnvironmentAccessible == ProbeFact.Yes && evidence.DirectoryExists == ProbeFact.No;
        }

        private static PaidSdkRestorePreflightResult Unknown(string diagnosticCode, string message)
        {
            // Every cleanup failure that cannot be proven safe is reported under the Unknown
            // health state.
            return PaidSdkRestorePreflightResult.Failed(PaidSdkRestoreHealthState.Unknown, diagnosticCode, message);
        }
    }

    /// <summary>
    /// Identity/ownership evidence copied from one SDK inventory entry. The
    /// target MOR is intentionally partial inventory, not validated as a VM.
    /// </summary>
    internal sealed class PaidSdkPartialVmCandidate
    {
        /// <summary>
        /// Null strings become empty so the selector's comparisons never see null; a null MOR is
        /// kept and the selector skips it.
        /// </summary>
        internal PaidSdkPartialVmCandidate(Vim25Api.ManagedObjectReference vmMor, string inventoryName, string vmxPath, string annotation)
        {
            VmMor = vmMor;
            InventoryName = inventoryName ?? String.Empty;
            VmxPath = vmxPath ?? String.Empty;
            Annotation = annotation ?? String.Empty;
        }

        internal Vim25Api.ManagedObjectReference VmMor { get; private set; }
        internal string InventoryName { get; private set; }
        internal string VmxPath { get; private set; }
        internal string Annotation { get; private set; }
    }

    internal sealed class PaidSdkPartialVmSelectionResult
    {
        /// <summary>
        /// Diagnostic is never null; VmMor is set only for Matched results.
        /// </summary>
        internal PaidSdkPartialVmSelectionResult(PaidSdkPartialVmDiscoveryState state, Vim25Api.ManagedObjectReference vmMor, string diagnostic)
        {
            State = state;
            VmMor = vmMor;
            Diagnostic = diagnostic ?? String.Empty;
        }

        internal PaidSdkPartialVmDiscoveryState State { get; private set; }
        internal Vim25Api.ManagedObjectReference VmMor { get; private set; }
        internal string Diagnostic { get; private set; }
    }

    internal static class PaidSdkPartialVmSelector
    {
        /// <summary>
        /// A candidate counts only if its name matches ordinally, its VMX path matches after
        /// normalization and its annotation parses with the current run id.
        /// </summary>
        internal static PaidSdkPartialVmSelectionResult Select(IEnumerable<PaidSdkPartialVmCandidate> candidates, string inventoryName, string targetVmxPath, string currentRunId)
        {
            // Missing input returns Unknown rather than NotFound, so a caller cannot read
            // incomplete input as proof that no partial VM exists.
            if (candidates == null || String.IsNullOrWhiteSpace(inventoryName) || String.IsNullOrWhiteSpace(targetVmxPath) || String.IsNullOrWhiteSpace(currentRunId))
                return Unknown("partial VM discovery input is incomplete");

            var matches = new List<Vim25Api.ManagedObjectReference>();
            foreach (PaidSdkPartialVmCandidate candidate in candidates)
            {
                // The inventory name comparison is case-sensitive, unlike the path comparison
                // below.
                if (candidate == null || candidate.VmMor == null || !String.Equals(candidate.InventoryName, inventoryName, StringComparison.Ordinal)) continue;
                if (!SamePath(candidate.VmxPath, targetVmxPath)) continue;
                PaidSdkRestoreOrigin origin; string ignored;
                // An annotation that does not parse skips the candidate, so entries without a
                // readable restore origin never match.
                if (!PaidSdkRestoreOriginCodec.TryParse(candidate.Annotation, out origin, out ignored))
                    continue;
                if (String.Equals(origin.RunId, currentRunId, StringComparison.Ordinal))
                    matches.Add(candidate.VmMor);
            }
            // NotFound is returned only after a full scan of valid input found no match.
            if (matches.Count == 0) return new PaidSdkPartialVmSelectionResult(PaidSdkPartialVmDiscoveryState.NotFound, null, "no current-run partial VM was found");
            // Two or more matches give Unknown rather than choosing one.
            if (matches.Count != 1) return Unknown("current restore run has multiple partial VM candidates");
            return new PaidSdkPartialVmSelectionResult(PaidSdkPartialVmDiscoveryState.Matched, matches[0], String.Empty);
        }

        private static PaidSdkPartialVmSelectionResult Unknown(string diagnostic) { return new PaidSdkPartialVmSelectionResult(PaidSdkPartialVmDiscoveryState.Unknown, null, diagnostic); }
        private static bool SamePath(string left, string right) { return String.Equals(Normalize(left), Normalize(right), StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Trims spaces, turns backslashes into slashes and drops trailing slashes; for example "
        /// dir\a.vmx/ " becomes "dir/a.vmx".
        /// </summary>
        private static string Normalize(string value) { return (value ?? String.Empty).Trim().Replace('\\', '/').TrimEnd('/'); }
    }

    internal sealed class PaidSdkVmConfigValidationResult
    {
        internal PaidSdkVmConfigValidationResult(IList<VmRestoreHardwarePlanDiagnostic> errors)
        {
            // A null list becomes empty, so the result counts as a success.
            Errors = errors ?? new List<VmRestoreHardwarePlanDiagnostic>();
        }
        internal bool Success { get { return Errors.Count == 0; } }
        internal IList<VmRestoreHardwarePlanDiagnostic> Errors { get; private set; }
        /// <summary>
        /// Only the first error appears in the message, as its code, a colon and its text.
        /// </summary>
        internal string Message { get { return Errors.Count == 0 ? String.Empty : Errors[0].Code + ": " + Errors[0].Message; } }
    }
}
