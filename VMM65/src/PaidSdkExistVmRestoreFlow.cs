/*
 * Drives a restore onto an existing VM through the paid SDK as a staged flow over a session
 * object. Plan builds the reconcile plan and a fresh session. The caller then runs PowerOff,
 * Prepare, the disk data write (signalled through MarkDataWriteStarted and
 * MarkDataWriteCompleted), Finalize and Commit, with Rollback available on failure. The order is
 * enforced only through session flags: Prepare needs PoweredOff, and Finalize and Commit need
 * DataWriteCompleted. Every public method rejects a session of another type with code 4218, and
 * all VM work goes through the injected actions.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using VMHelper.Logging;

namespace VMM65
{
    internal sealed class PaidSdkExistVmRestoreSession : IExistVmRestoreSession
    {
        /// <summary>
        /// PaidPlan and Plan are the same object. Preparation keeps the device preparation result
        /// so that a later Rollback can undo it, and PreparationRolledBack stops that undo from
        /// running twice.
        /// </summary>
        internal PaidSdkExistVmRestoreSession(PaidSdkExistVmRestorePlan plan)
        {
            PaidPlan = plan; Plan = plan;
        }
        internal PaidSdkExistVmRestorePlan PaidPlan { get; private set; }
        internal ExistVmReconcileExecutionResult Preparation { get; set; }
        internal ExistVmDeviceBindingSet Bindings { get; set; }
        internal bool Committed { get; set; }
        internal bool PreparationRolledBack { get; set; }
        public IExistVmRestorePlan Plan { get; private set; }
        public VmRestoreDiskDataPlan TransferPlan { get; internal set; }
        public bool PoweredOff { get; internal set; }
        public bool ConfigurationApplied { get; internal set; }
        public bool DataWriteStarted { get; private set; }
        public bool DataWriteCompleted { get; private set; }
        public bool HardwareVersionUpgraded { get; internal set; }
        public void MarkDataWriteStarted() { DataWriteStarted = true; }
        public void MarkDataWriteCompleted() { DataWriteCompleted = true; }
    }

    internal sealed class PaidSdkExistVmRestoreFlow : IExistVmRestoreFlow
    {
        /// <summary>
        /// Default failure code for this flow, used for precondition failures, null action results
        /// and steps that fail without their own code.
        /// </summary>
        private const int ConfigError = 4218;
        private readonly IPaidSdkExistVmActions _actions;
        private readonly ExistVmRestorePlanner _planner;
        private readonly ExistVmDiskTransferBinder _transferBinder;

        internal PaidSdkExistVmRestoreFlow(
            IPaidSdkExistVmActions actions,
            ExistVmRestorePlanner planner,
            ExistVmDiskTransferBinder transferBinder = null)
        {
            if (actions == null)
            {
                throw new ArgumentNullException("actions");
            }
            if (planner == null)
            {
                throw new ArgumentNullException("planner");
            }
            _actions = actions;
            _planner = planner;
            // A null binder is replaced by a default one, so only actions and planner are
            // required.
            _transferBinder = transferBinder ?? new ExistVmDiskTransferBinder();
        }

        public VmRestoreProviderKind ProviderKind
        {
            get { return VmRestoreProviderKind.PaidSdk; }
        }

        public ExistVmRestorePlanResult Plan(ExistVmRestoreContext context)
        {
            var planned = _planner.Build(context);
            // Only the first planner diagnostic reaches the caller, and no session is created on
            // failure.
            if (!planned.Success)
            {
                return ExistVmRestorePlanResult.Failed(
                    ConfigError,
                    FirstDiagnostic(planned.Errors));
            }
            var plan = new PaidSdkExistVmRestorePlan(context, planned.Plan);
            return ExistVmRestorePlanResult.Succeeded(
                plan,
                new PaidSdkExistVmRestoreSession(plan));
        }

        public VmRestoreOperationResult PowerOff(IExistVmRestoreSession session)
        {
            var paid = AsSession(session);
            if (paid == null) return InvalidSession();
            var result = _actions.PowerOff(paid.PaidPlan.Context.Vm);
            // PoweredOff is raised only on a successful result, so a failed or missing result
            // leaves Prepare blocked.
            if (result != null && result.Success) paid.PoweredOff = true;
            return result ?? MissingResult("power-off");
        }

        public VmRestoreOperationResult Prepare(IExistVmRestoreSession session)
        {
            var paid = AsSession(session);
            if (paid == null) return InvalidSession();
            if (!paid.PoweredOff)
            {
                return VmRestoreOperationResult.Failed(
                    ConfigError, "original VM must be powered off before preparation");
            }
            var context = paid.PaidPlan.Context;
            // The upgrade runs only for UpgradeToSource. A successful upgrade task is not taken as
            // proof on its own: the config is read again and its parsed version must equal the
            // effective version. Otherwise the step fails with
            // hardware-version-upgrade-not-applied and HardwareVersionUpgraded stays false.
            if (context.VersionDecision.Action == OriginalVmHardwareVersionAction.UpgradeToSource)
            {
                var upgrade = _actions.UpgradeHardware(
                    context.Vm,
                    context.VersionDecision.EffectiveVersion);
                if (upgrade == null || !upgrade.Success)
                {
                    return VmRestoreOperationResult.Failed(
                        upgrade == null ? ConfigError : upgrade.ErrorCode,
                        upgrade == null
                            ? "hardware upgrade returned no result"
                            : upgrade.FaultType + ": " + upgrade.FaultMessage);
                }
                var upgraded = _actions.ReadConfig(context.Vm);
                if (!VersionMatches(upgraded, context.VersionDecision.EffectiveVersion))
                {
                    return VmRestoreOperationResult.Failed(
                        ConfigError, "hardware-version-upgrade-not-applied");
                }
                paid.HardwareVersionUpgraded = true;
            }
            var prepared = _actions.PrepareDevices(
                context.Vm,
                paid.PaidPlan.ReconcilePlan);
            // A failed preparation leaves Preparation unset and ConfigurationApplied false, so a
            // later Rollback returns success without calling RollbackPrepared.
            if (prepared == null || !prepared.Success)
            {
                return VmRestoreOperationResult.Failed(
                    prepared == null ? ConfigError : prepared.ErrorCode,
                    prepared == null
                        ? "device preparation returned no result"
                        : prepared.ErrorMessage);
            }
            // The preparation is stored and ConfigurationApplied is raised before transfer
            // binding, so Rollback can undo the devices if binding, or anything before the data
            // write completes, fails.
            paid.Preparation = prepared;
            paid.Bindings = prepared.Bindings;
            paid.ConfigurationApplied = true;
            // Transfers are bound to the device bindings that preparation produced. A null disk
            // selection becomes an empty list, and a missing source snapshot gives a null source
            // catalog.
            var transfers = _transferBinder.Build(new ExistVmDiskTransferRequest {
                    Desired = paid.PaidPlan.ReconcilePlan.Desired,
                    Bindings = paid.Bindings,
                    SelectedDisks = context.SelectedDisks
                        ?? new List<RESTORE_DISK>(),
                    MountedRestoreRoot = context.MountedRestoreRoot,
                    SourceCatalog = context.SourceSnapshot == null
                        ? null : context.SourceSnapshot.DiskSources
                });
            if (!transfers.Success)
            {
                // On a binding failure the prepared devices are rolled back at once. If that
                // rollback fails, PreparationRolledBack stays false, so a later Rollback call
                // tries again. The returned code is always 4218, with the binder's own code moved
                // into the message, as in "<code>: <message>; prepared device rollback failed:
                // <reason>".
                var rollback = _actions.RollbackPrepared(context.Vm, prepared);
                paid.PreparationRolledBack = rollback != null && rollback.Success;
                string rollbackError = rollback == null || !rollback.Success
                    ? "; prepared device rollback failed: " + (rollback == null
                        ? "missing rollback result" : rollback.ErrorMessage)
                    : string.Empty;
                return VmRestoreOperationResult.Failed(
                    ConfigError,
                    transfers.ErrorCode + ": " + transfers.ErrorMessage + rollbackError);
            }
            // TransferPlan is set only here, after successful binding; Finalize builds its
            // completed-disk map from it.
            paid.TransferPlan = transfers.Plan;
            return VmRestoreOperationResult.Succeeded();
        }

        public VmRestoreOperationResult CleanupSnapshots(IExistVmRestoreSession session)
        {
            var paid = AsSession(session);
            return paid == null ? InvalidSession()
                : _actions.CleanupSnapshots(paid.PaidPlan.Context.Vm)
                    ?? MissingResult("snapshot-cleanup");
        }

        public VmRestoreOperationResult Finalize(IExistVmRestoreSession session)
        {
            var paid = AsSession(session);
            if (paid == null) return InvalidSession();
            if (!paid.DataWriteCompleted)
            {
                return VmRestoreOperationResult.Failed(
                    ConfigError, "disk data transfer is not complete");
            }
            // Every disk in the transfer plan is marked complete; a repeated logical ID just
            // overwrites the same entry.
            var completed = new Dictionary<string, bool>(StringComparer.Ordinal);
            foreach (var item in paid.TransferPlan.Disks)
            {
                completed[item.LogicalId] = true;
            }
            // Required devices are checked against the current config, the bindings and the
            // completed disks. A failure reports the first diagnostic and returns before
            // FinalizeDevices is called.
            var initialConfig = _actions.ReadConfig(paid.PaidPlan.Context.Vm);
            var validation = new ExistVmDeviceValidator().ValidateRequiredDevices(
                paid.PaidPlan.ReconcilePlan, initialConfig,
                paid.Bindings, completed);
            if (!validation.Success)
            {
                return VmRestoreOperationResult.Failed(
                    ConfigError, FirstDiagnostic(validation.Errors));
            }
            var finalized = _actions.FinalizeDevices(
                paid.PaidPlan.Context.Vm,
                paid.PaidPlan.ReconcilePlan,
                paid.Bindings);
            // Finalization failures are logged as the finalize-target phase and returned with the
            // same code and message.
            if (finalized == null || !finalized.Success)
            {
                LogFinalStage("finalize-target", false,
                    finalized == null ? ConfigError : finalized.ErrorCode,
                    finalized == null
                        ? "device finalization returned no result"
                        : finalized.ErrorMessage);
                return VmRestoreOperationResult.Failed(
                    finalized == null ? ConfigError : finalized.ErrorCode,
                    finalized == null
                        ? "device finalization returned no result"
                        : finalized.ErrorMessage);
            }
            LogFinalStage("finalize-target", true, 0, string.Empty);
            // The validator gets a delegate that re-reads the VM config and a wait delegate built
            // on Thread.Sleep, which blocks the calling thread while it waits; it also receives
            // the values 3 and 200.
            var finalValidator = new ExistVmFinalConfigValidator(
                () => _actions.ReadConfig(paid.PaidPlan.Context.Vm),
                milliseconds => Thread.Sleep(milliseconds),
                3, 200);
            var finalConfig = finalValidator.Validate(paid.PaidPlan.ReconcilePlan, paid.Bindings);
            if (finalConfig == null || !finalConfig.Success)
            {
                // A null validator result and a failed validation both log final-validation and
                // fail with 4218. Otherwise, the config the validator read is the one used for
                // backing deletion.
                string reason = finalConfig == null
                    ? "final configuration validation returned no result"
                    : FirstDiagnostic(finalConfig.Validation.Errors);
                LogFinalStage("final-validation", false, ConfigError, reason);
                return VmRestoreOperationResult.Failed(ConfigError, reason);
            }
            LogFinalStage("final-validation", true, 0, string.Empty);
            // Detached backings are deleted only after final validation passes, using the
            // validated config and the finalization result; this outcome becomes Finalize's own
            // result.
            var backingCleanup = _actions.DeleteDetachedBackings(
                finalConfig.Config, finalized);
            return backingCleanup != null && backingCleanup.Success
                ? VmRestoreOperationResult.Succeeded()
                : VmRestoreOperationResult.Failed(
                    backingCleanup == null ? ConfigError : backingCleanup.ErrorCode,
                    backingCleanup == null
                        ? "disk backing deletion returned no result"
                        : backingCleanup.ErrorMessage);
        }

        public VmRestoreOperationResult ResetCbt(IExistVmRestoreSession session)
        {
            var paid = AsSession(session);
            return paid == null ? InvalidSession()
                : _actions.ResetCbt(paid.PaidPlan.Context.Vm)
                    ?? MissingResult("cbt-reset");
        }

        public VmRestoreOperationResult Commit(IExistVmRestoreSession session)
        {
            var paid = AsSession(session);
            if (paid == null) return InvalidSession();
            // Commit makes no VM call. It only requires the data write to be complete and raises
            // Committed, after which Rollback does nothing.
            if (!paid.DataWriteCompleted)
            {
                return VmRestoreOperationResult.Failed(
                    ConfigError, "cannot commit before disk data transfer completes");
            }
            paid.Committed = true;
            return VmRestoreOperationResult.Succeeded();
        }

        public VmRestoreOperationResult Rollback(
            IExistVmRestoreSession session, ExistVmRestoreFailureStage failureStage)
        {
            var paid = AsSession(session);
            if (paid == null) return InvalidSession();
            // Once data is written or the restore is committed, Rollback succeeds without touching
            // devices. It also succeeds without doing any work when nothing was prepared or the
            // preparation was already rolled back. Otherwise it undoes the stored preparation and
            // records whether that worked, so a failed undo can be retried.
            if (paid.Committed || paid.DataWriteCompleted)
            {
                return VmRestoreOperationResult.Succeeded();
            }
            if (!paid.ConfigurationApplied || paid.Preparation == null)
            {
                return VmRestoreOperationResult.Succeeded();
            }
            if (paid.PreparationRolledBack)
            {
                return VmRestoreOperationResult.Succeeded();
            }
            var rollback = _actions.RollbackPrepared(paid.PaidPlan.Context.Vm, paid.Preparation);
            paid.PreparationRolledBack = rollback != null && rollback.Success;
            return rollback != null && rollback.Success
                ? VmRestoreOperationResult.Succeeded()
                : VmRestoreOperationResult.Failed(
                    rollback == null ? ConfigError : rollback.ErrorCode,
                    rollback == null
                        ? "prepared device rollback returned no result"
                        : rollback.ErrorMessage);
        }

        private static PaidSdkExistVmRestoreSession AsSession(IExistVmRestoreSession session)
        {
            return session as PaidSdkExistVmRestoreSession;
        }

        /// <summary>
        /// A match needs a non-null config, a non-negative parsed expected version, and the
        /// config's version parsing to that same number.
        /// </summary>
        private static bool VersionMatches(
            Vim25Api.VirtualMachineConfigInfo config, string expected)
        {
            int required = VmHardwareVersion.Parse(expected);
            return config != null && required >= 0
                && VmHardwareVersion.Parse(config.version) == required;
        }

        private static string FirstDiagnostic(IList<VmRestoreHardwarePlanDiagnostic> diagnostics)
        {
            // Only the first diagnostic is used, as "Code: Message"; a null or empty list gives a
            // generic text.
            return diagnostics != null && diagnostics.Count > 0
                ? diagnostics[0].Code + ": " + diagnostics[0].Message
                : "virtual machine device reconciliation failed";
        }

        private static VmRestoreOperationResult InvalidSession()
        {
            return VmRestoreOperationResult.Failed(
                ConfigError, "paid original restore session is required");
        }

        private static VmRestoreOperationResult MissingResult(string stage)
        {
            // Builds a 4218 failure for an action that returned null; for example, stage cbt-reset
            // gives "cbt-reset returned no result".
            return VmRestoreOperationResult.Failed(
                ConfigError, stage + " returned no result");
        }

        private static void LogFinalStage(
            string step, bool success, int code, string message)
        {
            // Logs one structured device-reconcile entry per phase. The message is "phase=<step>",
            // with ", <message>" appended only when the message is not blank, so a successful
            // final validation logs just "phase=final-validation".
            CLog.WriteLine(V3StructuredLog.Restore.Completed(
                "device-reconcile",
                success ? "success" : "failed",
                code,
                fields: null,
                message: "phase=" + step
                    + (string.IsNullOrWhiteSpace(message) ? string.Empty : ", " + message))
                .ToString());
        }
    }
}
