/*
 * Declares the contracts of the ESXi backup and restore pipeline, one interface per concern. These
 * cover CBT state and switching, backup snapshots, paid-SDK device and CBT operations, free-SSH
 * actions on an existing VM, config compiling, target capability reads, the existing-VM restore
 * flow with its plan and session, and changed-area queries. Results come back as result objects
 * rather than plain booleans. VmChangedDiskAreaQuery, the only class here, adapts a
 * CVirtualMachine to the changed-area query and carries a cancel callback with it.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace VMM65
{
    /// <summary>
    /// CBT read and switch of one provider (vSphere SDK or free ESXi over SSH).
    /// </summary>
    internal interface IEsxiCbtControl
    {
        string ProviderName { get; }
        EsxiCbtStateResult ReadState(CVirtualMachine vm);
        EsxiCbtOperationResult SetEnabled(CVirtualMachine vm, bool enabled);
    }

    /// <summary>
    /// Backup-side control of one provider: capability probe, CBT and the backup snapshot.
    /// </summary>
    internal interface IEsxiBackupControl : IEsxiCbtControl
    {
        /// <summary>
        /// EnsureCbtEnabled takes a force flag beside the VM, and snapshot removal is addressed by
        /// the snapshot's managed object reference rather than by name.
        /// </summary>
        EsxiBackupControlResult ProbeCapabilities(CVirtualMachine vm);
        EsxiBackupControlResult EnsureCbtEnabled(CVirtualMachine vm, bool force);
        EsxiBackupSnapshotResult CreateBackupSnapshot(CVirtualMachine vm, string snapshotName, SnapshotConsistencyResolution consistency);
        EsxiBackupControlResult RemoveBackupSnapshot(CVirtualMachine vm, Vim25Api.ManagedObjectReference snapshotMor);
    }

    /// <summary>
    /// Lower-level CBT access on the SDK side: a state read and a reconfigure to the requested
    /// enabled value, returned as a backup-control result.
    /// </summary>
    internal interface IPaidSdkCbtOperations
    {
        EsxiCbtStateResult ReadState(CVirtualMachine vm);
        EsxiBackupControlResult Reconfigure(CVirtualMachine vm, bool enabled);
    }

    /// <summary>
    /// Device-level SDK calls: each reconfigure or backing delete carries an operation label, and
    /// disk backings are named by their descriptor path.
    /// </summary>
    internal interface IPaidSdkDeviceOperations
    {
        PaidSdkTaskResult ReconfigureAndWait(CVirtualMachine vm, Vim25Api.VirtualMachineConfigSpec spec, string operation);
        Vim25Api.VirtualMachineConfigInfo ReadConfig(CVirtualMachine vm);
        bool VirtualDiskBackingExists(string descriptorPath);
        IList<string> FindUnreferencedDiskBackings(IEnumerable<string> protectedDescriptorPaths);
        PaidSdkTaskResult DeleteVirtualDiskBacking(string descriptorPath, string operation);
    }

    /// <summary>
    /// Actions on an existing VM reached over SSH on a free host, one result per step, mostly
    /// matching the steps of IExistVmRestoreFlow.
    /// </summary>
    internal interface IFreeSshExistVmActions
    {
        VmRestoreOperationResult PowerOff(CVirtualMachine vm);
        FreeSshExistVmPrepareResult PrepareTargetVm(FreeSshExistVmPrepareRequest request);
        Vim25Api.VirtualMachineConfigInfo ReadConfig(CVirtualMachine vm);
        /// <summary>
        /// Takes two sets of logical ids, the devices owned by the task and the backings it
        /// created, so the bindings can tell them apart.
        /// </summary>
        ExistVmDeviceBindingSet BuildTaskBindings(ExistVmReconcilePlan reconcilePlan, Vim25Api.VirtualMachineConfigInfo current, ISet<string> taskOwnedLogicalIds, ISet<string> createdBackingLogicalIds);
        VmRestoreOperationResult CleanupSnapshots(CVirtualMachine vm);
        VmRestoreOperationResult FinalizeDevices(CVirtualMachine vm, ExistVmReconcilePlan reconcilePlan, ExistVmDeviceBindingSet bindings);
        VmRestoreOperationResult ResetCbt(CVirtualMachine vm);
        VmRestoreOperationResult DeleteTaskResources(FreeSshExistVmRestoreSession session);
    }

    internal interface IFreeSshVmConfigCompiler
    {
        FreeSshVmConfigCompileResult Compile(ExistVmRestoreContext context, ExistVmReconcilePlan reconcilePlan);
    }

    internal interface IFreeSshTargetCapabilitySource
    {
        /// <summary>
        /// The read takes a CancellationToken, so a caller can abandon a slow capability probe.
        /// </summary>
        TargetEsxiCapabilityResult Read(CancellationToken cancellationToken);
    }

    /// <summary>
    /// Restore into the existing VM, one provider: the steps run in the order Plan, PowerOff,
    /// CleanupSnapshots, Prepare, (data transfer), Finalize, ResetCbt, Commit; Rollback gets the
    /// stage that failed.
    /// </summary>
    internal interface IExistVmRestoreFlow
    {
        VmRestoreProviderKind ProviderKind { get; }
        ExistVmRestorePlanResult Plan(ExistVmRestoreContext context);
        VmRestoreOperationResult PowerOff(IExistVmRestoreSession session);
        VmRestoreOperationResult Prepare(IExistVmRestoreSession session);
        VmRestoreOperationResult CleanupSnapshots(IExistVmRestoreSession session);
        VmRestoreOperationResult Finalize(IExistVmRestoreSession session);
        VmRestoreOperationResult ResetCbt(IExistVmRestoreSession session);
        VmRestoreOperationResult Commit(IExistVmRestoreSession session);
        VmRestoreOperationResult Rollback(IExistVmRestoreSession session, ExistVmRestoreFailureStage failureStage);
    }

    internal interface IExistVmRestorePlan
    {
        VmRestoreProviderKind ProviderKind { get; }
        ExistVmReconcilePlan ReconcilePlan { get; }
    }

    /// <summary>
    /// Of the progress flags below, only the two data-write flags can be set through this
    /// interface; the rest are read-only here.
    /// </summary>
    internal interface IExistVmRestoreSession
    {
        IExistVmRestorePlan Plan { get; }
        VmRestoreDiskDataPlan TransferPlan { get; }
        bool PoweredOff { get; }
        bool ConfigurationApplied { get; }
        bool DataWriteStarted { get; }
        bool DataWriteCompleted { get; }
        bool HardwareVersionUpgraded { get; }
        void MarkDataWriteStarted();
        void MarkDataWriteCompleted();
    }

    /// <summary>
    /// Changed areas of one disk of a snapshot since changeId: an ArrayList of
    /// Vim25Api.DiskChangeExtent; null when the change id is unusable; throws when the host
    /// rejects it.
    /// </summary>
    internal interface IChangedDiskAreaQuery
    {
        ArrayList Query(Vim25Api.ManagedObjectReference snapshot, long capacityInBytes, int deviceKey, string changeId);
    }

    /// <summary>
    /// Queries the changed areas through the machine, which pages QueryChangedDiskAreas.
    /// </summary>
    internal sealed class VmChangedDiskAreaQuery : IChangedDiskAreaQuery
    {
        private readonly CVirtualMachine _vm;
        /// <summary>
        /// Polled by the machine's query; it is stored once and passed on with every call.
        /// </summary>
        private readonly System.Func<bool> _cancelled;

        internal VmChangedDiskAreaQuery(CVirtualMachine vm, System.Func<bool> cancelled)
        {
            _vm = vm;
            _cancelled = cancelled;
        }

        public ArrayList Query(Vim25Api.ManagedObjectReference snapshot, long capacityInBytes, int deviceKey, string changeId)
        {
            // Passes the caller's four arguments straight through and adds the stored cancel
            // callback; the null and throw behaviour documented on the interface comes from this
            // machine call.
            return _vm.GetValidatedDiskChangeExtentlist(snapshot, capacityInBytes, deviceKey, changeId, _cancelled);
        }
    }
}
