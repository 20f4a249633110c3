/*
 * Defines the data carried through the free SSH path for restoring onto an existing VM. A prepare
 * request bundles the target VM, compiled configuration, reconcile plan, version decision and
 * cancellation token, and a per-disk descriptor describes each disk. A prepare result can only be
 * created through its factories. A plan wraps the restore context, and a session records progress.
 * The plan is handed to the session, which exposes it both typed and through the interface; the
 * session's flags and logical-ID sets are the state that later restore steps read and update.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using VMHelper.Logging;

namespace VMM65
{
    internal sealed class FreeSshExistVmPrepareRequest
    {
        internal CVirtualMachine TargetVm { get; set; }
        internal FreeSshVmConfigCompileResult Configuration { get; set; }
        internal ExistVmReconcilePlan ReconcilePlan { get; set; }
        internal OriginalVmHardwareVersionDecision VersionDecision { get; set; }
        internal CancellationToken CancellationToken { get; set; }
    }

    internal sealed class FreeSshExistVmDisk
    {
        internal string LogicalId { get; set; }
        internal long SizeKilobytes { get; set; }
        internal string DiskType { get; set; }
        internal string RemotePath { get; set; }
    }

    internal sealed class FreeSshExistVmPrepareResult
    {
        /// <summary>
        /// The private constructor leaves Succeeded and Failed as the only way to build a result,
        /// so both ID sets and the error message are never null.
        /// </summary>
        private FreeSshExistVmPrepareResult() { }
        internal bool Success { get; private set; }
        internal ISet<string> TaskOwnedLogicalIds { get; private set; }
        internal ISet<string> CreatedBackingLogicalIds { get; private set; }
        internal bool TaskResourcesSafeToDelete { get; private set; }
        internal int ErrorCode { get; private set; }
        internal string ErrorMessage { get; private set; }

        internal static FreeSshExistVmPrepareResult Succeeded(
            ISet<string> taskOwnedLogicalIds,
            ISet<string> createdBackingLogicalIds = null)
        {
            // When only task-owned IDs are given, CreatedBackingLogicalIds receives that same set
            // instance, so adding to one adds to the other. When both are null, two separate empty
            // ordinal sets are created. A success never marks task resources safe to delete.
            return new FreeSshExistVmPrepareResult {
                Success = true,
                TaskOwnedLogicalIds = taskOwnedLogicalIds
                    ?? new HashSet<string>(StringComparer.Ordinal),
                CreatedBackingLogicalIds = createdBackingLogicalIds
                    ?? taskOwnedLogicalIds
                    ?? new HashSet<string>(StringComparer.Ordinal),
                TaskResourcesSafeToDelete = false,
                ErrorCode = 0,
                ErrorMessage = string.Empty
            };
        }

        internal static FreeSshExistVmPrepareResult Failed(
            int errorCode,
            string errorMessage,
            ISet<string> taskOwnedLogicalIds = null,
            ISet<string> createdBackingLogicalIds = null,
            bool taskResourcesSafeToDelete = false)
        {
            // Unlike Succeeded, a missing created-backing set is not taken from the task-owned set
            // but replaced by its own empty set, and a null message becomes empty.
            return new FreeSshExistVmPrepareResult {
                Success = false,
                TaskOwnedLogicalIds = taskOwnedLogicalIds
                    ?? new HashSet<string>(StringComparer.Ordinal),
                CreatedBackingLogicalIds = createdBackingLogicalIds
                    ?? new HashSet<string>(StringComparer.Ordinal),
                TaskResourcesSafeToDelete = taskResourcesSafeToDelete,
                ErrorCode = errorCode,
                ErrorMessage = errorMessage ?? string.Empty
            };
        }
    }

    internal sealed class FreeSshExistVmRestorePlan : IExistVmRestorePlan
    {
        /// <summary>
        /// Stores the three inputs as given, without null checks; ProviderKind is fixed to FreeSsh
        /// whatever they contain.
        /// </summary>
        internal FreeSshExistVmRestorePlan(
            ExistVmRestoreContext context,
            ExistVmReconcilePlan reconcilePlan,
            FreeSshVmConfigCompileResult configuration)
        {
            Context = context;
            ReconcilePlan = reconcilePlan;
            Configuration = configuration;
        }

        internal ExistVmRestoreContext Context { get; private set; }
        internal FreeSshVmConfigCompileResult Configuration { get; private set; }
        public VmRestoreProviderKind ProviderKind
        {
            get { return VmRestoreProviderKind.FreeSsh; }
        }
        public ExistVmReconcilePlan ReconcilePlan { get; private set; }
    }

    internal sealed class FreeSshExistVmRestoreSession : IExistVmRestoreSession
    {
        /// <summary>
        /// FreePlan and Plan refer to the same object; FreePlan keeps the concrete type for free
        /// SSH code, while Plan satisfies the interface.
        /// </summary>
        internal FreeSshExistVmRestoreSession(FreeSshExistVmRestorePlan plan)
        {
            FreePlan = plan;
            Plan = plan;
            // Both sets compare IDs ordinally, so IDs that differ only in letter case count as
            // distinct.
            TaskOwnedLogicalIds = new HashSet<string>(StringComparer.Ordinal);
            CreatedBackingLogicalIds = new HashSet<string>(StringComparer.Ordinal);
        }

        internal FreeSshExistVmRestorePlan FreePlan { get; private set; }
        internal ExistVmDeviceBindingSet Bindings { get; set; }
        internal ISet<string> TaskOwnedLogicalIds { get; set; }
        internal ISet<string> CreatedBackingLogicalIds { get; set; }
        internal bool TaskResourcesSafeToDelete { get; set; }
        internal bool Committed { get; set; }
        internal bool TaskResourcesDeleted { get; set; }
        public IExistVmRestorePlan Plan { get; private set; }
        public VmRestoreDiskDataPlan TransferPlan { get; internal set; }
        public bool PoweredOff { get; internal set; }
        public bool ConfigurationApplied { get; internal set; }
        public bool DataWriteStarted { get; private set; }
        public bool DataWriteCompleted { get; private set; }
        public bool HardwareVersionUpgraded { get; internal set; }
        /// <summary>
        /// The data-write flags have private setters and are only raised by these two methods,
        /// never cleared.
        /// </summary>
        public void MarkDataWriteStarted() { DataWriteStarted = true; }
        public void MarkDataWriteCompleted() { DataWriteCompleted = true; }
    }
}
