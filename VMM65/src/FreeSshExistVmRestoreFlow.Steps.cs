/*
 * Runs a restore onto an existing virtual machine through a FreeSSH action provider, as a series
 * of stage calls that share one session object. Plan reconciles the desired devices, compiles a
 * VMX configuration and wraps both in a plan plus a fresh session. Each later stage casts that
 * session back and reads or sets its flags. PowerOff must succeed before Prepare, and Prepare
 * records which task resources may be deleted, checks the applied hardware version and builds disk
 * bindings and a transfer plan. Finalize and Commit refuse to run until the session reports the
 * data write complete, and Rollback deletes task resources only before that point.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using VMHelper.Logging;

using Vim25Api;

namespace VMM65
{
    internal sealed class FreeSshExistVmRestoreFlow : IExistVmRestoreFlow
    {
        /// <summary>
        /// Error code for every failure this class raises itself; results returned by the actions,
        /// such as a failed preparation or device finalize, keep their own codes.
        /// </summary>
        private const int ConfigError = 4218;
        private readonly IFreeSshExistVmActions _actions;
        private readonly ExistVmRestorePlanner _planner;
        private readonly IFreeSshVmConfigCompiler _compiler;
        private readonly ExistVmDiskTransferBinder _transferBinder;
        /// <summary>
        /// Names of the planning stages reached by the most recent Plan call; a reconcile failure
        /// leaves only "reconcile-plan" in it.
        /// </summary>
        private readonly IList<string> _planTrace;

        internal FreeSshExistVmRestoreFlow(IFreeSshExistVmActions actions, ExistVmRestorePlanner planner, IFreeSshVmConfigCompiler compiler, ExistVmDiskTransferBinder transferBinder = null)
        {
            _actions = actions ?? throw new ArgumentNullException("actions");
            _planner = planner ?? throw new ArgumentNullException("planner");
            _compiler = compiler ?? throw new ArgumentNullException("compiler");
            // The binder is optional, so callers that pass none get a default instance.
            _transferBinder = transferBinder ?? new ExistVmDiskTransferBinder();
            _planTrace = new List<string>();
        }

        /// <summary>
        /// Returns a read-only copy, so callers cannot change the internal list, and a later Plan
        /// call does not alter a copy already handed out.
        /// </summary>
        internal IList<string> PlanTrace { get { return _planTrace.ToList().AsReadOnly(); } }
        public VmRestoreProviderKind ProviderKind { get { return VmRestoreProviderKind.FreeSsh; } }

        public ExistVmRestorePlanResult Plan(ExistVmRestoreContext context)
        {
            // Clearing first makes the trace describe only this call, not earlier plans.
            _planTrace.Clear();
            _planTrace.Add("reconcile-plan");
            var reconcile = _planner.Build(context);
            if (!reconcile.Success)
                return ExistVmRestorePlanResult.Failed(ConfigError, FirstDiagnostic(reconcile.Errors));

            _planTrace.Add("vmx-compile");
            var compiled = _compiler.Compile(context, reconcile.Plan);
            // A null compiler result is treated as a failure with its own message instead of being
            // dereferenced.
            if (compiled == null || !compiled.Success)
                return ExistVmRestorePlanResult.Failed(ConfigError, compiled == null ? "FreeSSH VMX compiler returned no result." : compiled.ErrorMessage);

            var freePlan = new FreeSshExistVmRestorePlan(context, reconcile.Plan, compiled);
            // Each successful Plan creates a new session, so stage flags such as PoweredOff or
            // Committed never carry over from an earlier plan.
            return ExistVmRestorePlanResult.Succeeded(freePlan, new FreeSshExistVmRestoreSession(freePlan));
        }

        public VmRestoreOperationResult PowerOff(IExistVmRestoreSession session)
        {
            var free = AsSession(session); if (free == null) return InvalidSession();
            var result = _actions.PowerOff(free.FreePlan.Context.Vm);
            // PoweredOff is set only on success, and Prepare checks it; a null result becomes a
            // "power-off returned no result" failure.
            if (result != null && result.Success) free.PoweredOff = true;
            return result ?? MissingResult("power-off");
        }

        public VmRestoreOperationResult Prepare(IExistVmRestoreSession session)
        {
            var free = AsSession(session); if (free == null) return InvalidSession();
            if (!free.PoweredOff) return VmRestoreOperationResult.Failed(ConfigError, "original VM must be powered off before preparation");
            var context = free.FreePlan.Context;
            var prepareResult = _actions.PrepareTargetVm(new FreeSshExistVmPrepareRequest
            {
                TargetVm = context.Vm,
                Configuration = free.FreePlan.Configuration,
                ReconcilePlan = free.FreePlan.ReconcilePlan,
                VersionDecision = context.VersionDecision,
                CancellationToken = CancellationToken.None
            });
            // When a failed result is returned, its resource ids and delete permission are copied
            // into the session first, so the cleanup knows what it may delete. A null result skips
            // cleanup because nothing is known about what was created.
            if (prepareResult == null || !prepareResult.Success)
            {
                if (prepareResult != null)
                {
                    free.TaskOwnedLogicalIds = prepareResult.TaskOwnedLogicalIds;
                    free.CreatedBackingLogicalIds = prepareResult.CreatedBackingLogicalIds;
                    free.TaskResourcesSafeToDelete = prepareResult.TaskResourcesSafeToDelete;
                    CleanupFailedPreparation(free);
                }
                return VmRestoreOperationResult.Failed(prepareResult == null ? ConfigError : prepareResult.ErrorCode,
                    prepareResult == null ? "FreeSSH target preparation returned no result." : prepareResult.ErrorMessage);
            }

            // Stored on success too, so a later Rollback can delete the same task resources.
            free.TaskOwnedLogicalIds = prepareResult.TaskOwnedLogicalIds;
            free.CreatedBackingLogicalIds = prepareResult.CreatedBackingLogicalIds;
            free.TaskResourcesSafeToDelete = prepareResult.TaskResourcesSafeToDelete;
            // Set before verification, so it stays true even if the version check below fails.
            free.ConfigurationApplied = true;
            var applied = _actions.ReadConfig(context.Vm);
            // Reads the configuration back from the VM; a missing config, a negative parsed
            // expected version or a different version all count as not observed and trigger
            // cleanup.
            if (!VersionMatches(applied, free.FreePlan.ReconcilePlan.EffectiveHardwareVersion)) { CleanupFailedPreparation(free); return VmRestoreOperationResult.Failed(ConfigError, "hardware-version-apply-not-observed"); }
            free.HardwareVersionUpgraded = context.VersionDecision.Action == OriginalVmHardwareVersionAction.UpgradeToSource;
            free.Bindings = _actions.BuildTaskBindings(free.FreePlan.ReconcilePlan, applied, free.TaskOwnedLogicalIds, free.CreatedBackingLogicalIds);
            if (free.Bindings == null) { CleanupFailedPreparation(free); return VmRestoreOperationResult.Failed(ConfigError, "FreeSSH task disk bindings are unavailable."); }
            var transferResult = _transferBinder.Build(new ExistVmDiskTransferRequest
            {
                Desired = free.FreePlan.ReconcilePlan.Desired,
                Bindings = free.Bindings,
                SelectedDisks = context.SelectedDisks ?? new List<RESTORE_DISK>(),
                MountedRestoreRoot = context.MountedRestoreRoot,
                SourceCatalog = context.SourceSnapshot == null ? null : context.SourceSnapshot.DiskSources
            });
            // The message joins the binder's code and text, as "code: message".
            if (!transferResult.Success) { CleanupFailedPreparation(free); return VmRestoreOperationResult.Failed(ConfigError, transferResult.ErrorCode + ": " + transferResult.ErrorMessage); }
            free.TransferPlan = transferResult.Plan;
            return VmRestoreOperationResult.Succeeded();
        }

        public VmRestoreOperationResult CleanupSnapshots(IExistVmRestoreSession session)
        {
            var free = AsSession(session); return free == null ? InvalidSession() : _actions.CleanupSnapshots(free.FreePlan.Context.Vm) ?? MissingResult("snapshot-cleanup");
        }

        public VmRestoreOperationResult Finalize(IExistVmRestoreSession session)
        {
            var free = AsSession(session); if (free == null) return InvalidSession();
            // This class never sets DataWriteCompleted, so it must already be true on the session
            // before finalization can proceed.
            if (!free.DataWriteCompleted) return VmRestoreOperationResult.Failed(ConfigError, "disk data transfer is not complete");
            var result = _actions.FinalizeDevices(free.FreePlan.Context.Vm, free.FreePlan.ReconcilePlan, free.Bindings) ?? MissingResult("device-finalize");
            // A failed device finalize is logged and then returned unchanged, keeping its own
            // error code.
            if (!result.Success) { LogFinalStage("finalize-target", false, result.ErrorCode, result.ErrorMessage); return result; }
            LogFinalStage("finalize-target", true, 0, string.Empty);
            // The lambdas let the validator re-read the live configuration and pause between
            // reads; the pause calls Thread.Sleep, which blocks the calling thread.
            var validator = new ExistVmFinalConfigValidator(() => _actions.ReadConfig(free.FreePlan.Context.Vm), milliseconds => Thread.Sleep(milliseconds), 3, 200);
            var validation = validator.Validate(free.FreePlan.ReconcilePlan, free.Bindings);
            // Both the finalize and validation outcomes are logged through LogFinalStage, whether
            // they pass or fail.
            if (validation == null || !validation.Success)
            {
                var failureMessage = validation == null ? "final configuration validation returned no result" : FirstDiagnostic(validation.Validation.Errors);
                LogFinalStage("final-validation", false, ConfigError, failureMessage);
                return VmRestoreOperationResult.Failed(ConfigError, failureMessage);
            }
            LogFinalStage("final-validation", true, 0, string.Empty);
            return VmRestoreOperationResult.Succeeded();
        }
        public VmRestoreOperationResult ResetCbt(IExistVmRestoreSession session)
        {
            var free = AsSession(session);
            return free == null ? InvalidSession() : _actions.ResetCbt(free.FreePlan.Context.Vm) ?? MissingResult("cbt-reset");
        }

        public VmRestoreOperationResult Commit(IExistVmRestoreSession session)
        {
            var free = AsSession(session); if (free == null) return InvalidSession();
            // Commit only sets a flag; it makes no change to the VM itself.
            if (!free.DataWriteCompleted) return VmRestoreOperationResult.Failed(ConfigError, "cannot commit before disk data transfer completes");
            free.Committed = true;
            return VmRestoreOperationResult.Succeeded();
        }

        public VmRestoreOperationResult Rollback(IExistVmRestoreSession session, ExistVmRestoreFailureStage failureStage)
        {
            var free = AsSession(session); if (free == null) return InvalidSession();
            // Once data has been written or the restore committed, rollback reports success and
            // leaves task resources in place.
            if (free.Committed || free.DataWriteCompleted) return VmRestoreOperationResult.Succeeded();
            return CleanupFailedPreparation(free);
        }

        private VmRestoreOperationResult CleanupFailedPreparation(FreeSshExistVmRestoreSession session)
        {
            var messages = new List<string>();
            // TaskResourcesDeleted stops a second deletion when cleanup already ran in Prepare and
            // Rollback calls it again.
            if (session.TaskResourcesSafeToDelete && !session.TaskResourcesDeleted)
            {
                var deleteResult = _actions.DeleteTaskResources(session);
                if (deleteResult == null || !deleteResult.Success)
                    messages.Add(deleteResult == null ? "task resource cleanup returned no result." : deleteResult.ErrorMessage);
                else
                    session.TaskResourcesDeleted = true;
            }
            // Returns success when nothing was deleted or deletion worked; otherwise the collected
            // messages are joined with "; ".
            return messages.Count == 0 ? VmRestoreOperationResult.Succeeded() : VmRestoreOperationResult.Failed(ConfigError, string.Join("; ", messages.ToArray()));
        }

        /// <summary>
        /// The as cast yields null for any other session type, which every public stage turns into
        /// the InvalidSession failure.
        /// </summary>
        private static FreeSshExistVmRestoreSession AsSession(IExistVmRestoreSession session) { return session as FreeSshExistVmRestoreSession; }
        private static bool VersionMatches(VirtualMachineConfigInfo config, string expected)
        {
            int expectedVersion = VmHardwareVersion.Parse(expected);
            return config != null && expectedVersion >= 0 && VmHardwareVersion.Parse(config.version) == expectedVersion;
        }
        /// <summary>
        /// Only the first diagnostic is reported, formatted as "code: message"; a null or empty
        /// list gives a generic reconciliation message.
        /// </summary>
        private static string FirstDiagnostic(IList<VmRestoreHardwarePlanDiagnostic> diagnostics) { return diagnostics == null || diagnostics.Count == 0 ? "virtual machine device reconciliation failed" : diagnostics[0].Code + ": " + diagnostics[0].Message; }
        private static VmRestoreOperationResult InvalidSession() { return VmRestoreOperationResult.Failed(ConfigError, "FreeSSH original restore session is required"); }
        private static VmRestoreOperationResult MissingResult(string stage) { return VmRestoreOperationResult.Failed(ConfigError, stage + " returned no result"); }
        /// <summary>
        /// Every stage is logged as the same "device-reconcile" completion event, told apart by
        /// "phase=" plus the step name; a non-blank message is appended after a comma, for example
        /// "phase=final-validation, &lt;message&gt;".
        /// </summary>
        private static void LogFinalStage(string step, bool success, int code, string message) { CLog.WriteLine(VMHelper.Logging.V3StructuredLog.Restore.Completed("device-reconcile", success ? "success" : "failed", code, (string)null, (string)null, default(long?), (IEnumerable<V3LogField>)null, "phase=" + step + (string.IsNullOrWhiteSpace(message) ? string.Empty : ", " + message)).ToString()); }
    }
}
