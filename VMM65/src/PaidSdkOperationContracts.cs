/*
 * Declares the narrow contracts that restore, snapshot, capability and logging code use to reach
 * vSphere and local side effects. Several contracts pair a creating call with a matching removal
 * call. The Provision overloads report a created directory name and VM reference through
 * callbacks, and those values have the same types that RemoveDirectory and RemoveVirtualMachine
 * take. The existing-VM reconcile steps hand ExistVmReconcileExecutionResult values from one step
 * to the next. IPaidSdkVmRestoreOperations extends the preflight contract, so one implementation
 * serves both probing and provisioning.
 */
using System;
using System.Threading;

namespace VMM65
{
    /// <summary>
    /// RollbackPrepared takes an ExistVmReconcileExecutionResult named prepared, the type
    /// PrepareDevices returns. DeleteDetachedBackings takes a final config plus the finalized
    /// result, so a caller must keep each step's result for the next step.
    /// </summary>
    internal interface IPaidSdkExistVmActions
    {
        VmRestoreOperationResult PowerOff(CVirtualMachine vm);
        PaidSdkTaskResult UpgradeHardware(CVirtualMachine vm, string targetVersion);
        Vim25Api.VirtualMachineConfigInfo ReadConfig(CVirtualMachine vm);
        ExistVmReconcileExecutionResult PrepareDevices(CVirtualMachine vm, ExistVmReconcilePlan plan);
        ExistVmReconcileExecutionResult RollbackPrepared(CVirtualMachine vm, ExistVmReconcileExecutionResult prepared);
        ExistVmReconcileExecutionResult FinalizeDevices(CVirtualMachine vm, ExistVmReconcilePlan plan, ExistVmDeviceBindingSet bindings);
        ExistVmReconcileExecutionResult DeleteDetachedBackings(Vim25Api.VirtualMachineConfigInfo finalConfig, ExistVmReconcileExecutionResult finalized);
        VmRestoreOperationResult CleanupSnapshots(CVirtualMachine vm);
        VmRestoreOperationResult ResetCbt(CVirtualMachine vm);
    }

    internal interface IPaidSdkExtraDiskOperations
    {
        /// <summary>
        /// Returns a string, not a result object, so any outcome detail from the reconfigure comes
        /// back as text.
        /// </summary>
        string ReconfigureAndWait(CVirtualMachine vm, Vim25Api.VirtualMachineConfigSpec spec);
        Vim25Api.VirtualMachineConfigInfo ReadConfig(CVirtualMachine vm);
        bool VirtualDiskBackingExists(string descriptorPath);
    }

    internal interface IPaidSdkLegacyRestoreOperations
    {
        /// <summary>
        /// directoryCreated receives a directory name and vmCreated a VM reference, which are the
        /// inputs that RemoveDirectory and RemoveVirtualMachine below accept.
        /// </summary>
        PaidSdkRestoreResult Provision(PaidSdkLegacyRestoreContext context, Action<string> directoryCreated, PaidSdkVmCreatedCallback vmCreated, CancellationToken cancellationToken);
        VmRestoreCleanupResult RemoveVirtualMachine(Vim25Api.ManagedObjectReference vmMor, CancellationToken cancellationToken);
        /// <summary>
        /// Unlike the preflight RemoveDirectory, this overload also needs the legacy context.
        /// </summary>
        VmRestoreCleanupResult RemoveDirectory(PaidSdkLegacyRestoreContext context, string directoryName, CancellationToken cancellationToken);
    }

    internal interface IPaidSdkRestorePreflightOperations
    {
        PaidSdkRestoreHealthEvidence ProbeTargetHealth(VmRestoreExecutionPlan execution, string targetVmxPath, CancellationToken cancellationToken);
        VmRestoreCleanupResult RemoveVirtualMachine(Vim25Api.ManagedObjectReference vmMor, CancellationToken cancellationToken);
        /// <summary>
        /// The ProbeFact carries only the four-way answer, and any explanatory text arrives through
        /// the out diagnostic.
        /// </summary>
        ProbeFact ProbeExternalBackingReferences(VmRestoreExecutionPlan execution, string targetDirectoryName, CancellationToken cancellationToken, out string diagnostic);
        VmRestoreCleanupResult RemoveDirectory(string directoryName, CancellationToken cancellationToken);
    }

    internal interface IPaidSdkTargetCapabilityOperations
    {
        Vim25Api.VirtualMachineConfigOptionDescriptor[] QueryOptionDescriptors();
        Vim25Api.VirtualMachineConfigOption QueryOption(string version);
        string TargetIdentity { get; }
        Vim25Api.ConfigTarget QueryTargets();
        Vim25Api.HostCapability QueryHostCapability();
    }

    /// <summary>
    /// Inherits ProbeTargetHealth, ProbeExternalBackingReferences, RemoveVirtualMachine and
    /// RemoveDirectory, so any provisioner implementation must supply those preflight members too.
    /// </summary>
    internal interface IPaidSdkVmRestoreOperations : IPaidSdkRestorePreflightOperations
    {
        VmRestoreDatastoreCapacityResult EvaluateDatastoreCapacity(VmRestoreExecutionPlan execution, long requiredBytes, CancellationToken cancellationToken);
        /// <summary>
        /// The planned route passes an explicit VirtualMachineConfigSpec next to the plan, while
        /// the legacy overload takes only its context.
        /// </summary>
        PaidSdkRestoreResult Provision(VmRestoreExecutionPlan execution, Vim25Api.VirtualMachineConfigSpec plannedConfig, Action<string> directoryCreated, PaidSdkVmCreatedCallback vmCreated, CancellationToken cancellationToken);
    }

    internal interface IRestoreLogObserver
    {
        /// <summary>
        /// Receives a message together with a source file name and line number.
        /// </summary>
        void Observe(string message, string sourceFile, int sourceLine);
    }

    internal interface ITargetEsxiCapabilityReader
    {
        VmRestoreProviderKind ProviderKind { get; }
        TargetEsxiCapabilityResult Read(VMHelper.Restore.RestoreV3EventContext eventContext, CancellationToken cancellationToken);
    }

    internal interface IVmRestoreLocalCleanupOperations
    {
        /// <summary>
        /// Both calls signal failure with a bool and put the detail in an out value: an int code
        /// for Unmount and a message for DeleteDirectory.
        /// </summary>
        bool Unmount(string volumePath, out int errorCode);
        bool DeleteDirectory(string directoryPath, out string errorMessage);
    }

    internal interface IVmRestoreProvisioner
    {
        VmRestoreProviderKind ProviderKind { get; }
        string ProviderName { get; }
        VmRestoreProvisioningResult Provision(VmRestoreExecutionPlan executionPlan, CancellationToken cancellationToken);
    }

    internal interface IVmRestoreSourceProvider
    {
        VmRestoreSourceSnapshotLoadResult Load();
    }

    internal interface IVsphereSnapshotCreateOperations
    {
        VsphereSnapshotCreateAttemptResult Create(CVirtualMachine vm, string snapshotName, string description, bool quiesce);
        /// <summary>
        /// The bool result is separate from the quiesced out value, so a failed read is distinct
        /// from reading false.
        /// </summary>
        bool TryReadSnapshotQuiesced(CVirtualMachine vm, Vim25Api.ManagedObjectReference snapshotMor, out bool quiesced);
    }

    internal interface IVsphereTaskWaitOperations
    {
        /// <summary>
        /// Property-collector style wait: a collector is created, and a filter binds it to one
        /// task. WaitForTaskUpdate is then called on the collector with a version string and a
        /// limit in seconds. The filter and the collector each have their own destroy call.
        /// </summary>
        Vim25Api.ManagedObjectReference CreateTaskCollector();
        Vim25Api.ManagedObjectReference CreateTaskFilter(Vim25Api.ManagedObjectReference collectorMor, Vim25Api.ManagedObjectReference taskMor);
        Vim25Api.UpdateSet WaitForTaskUpdate(Vim25Api.ManagedObjectReference collectorMor, string version, int maxWaitSeconds);
        Vim25Api.TaskInfo ReadTaskInfo(Vim25Api.ManagedObjectReference taskMor);
        void DestroyTaskFilter(Vim25Api.ManagedObjectReference filterMor);
        void DestroyTaskCollector(Vim25Api.ManagedObjectReference collectorMor);
    }

    internal interface IVsphereVmRegistrationOperations
    {
        Vim25Api.ManagedObjectReference RegisterVmTask(Vim25Api.ManagedObjectReference folder, string vmxPath, string vmName, bool asTemplate, Vim25Api.ManagedObjectReference resourcePool, Vim25Api.ManagedObjectReference host);
        /// <summary>
        /// Takes the task reference that RegisterVmTask returns, together with wait options.
        /// </summary>
        VsphereTaskWaitResult WaitForTaskResult(Vim25Api.ManagedObjectReference taskMor, VsphereTaskWaitOptions options);
    }

    /// <summary>
    /// Carries the new VM's reference together with the restore event context.
    /// </summary>
    internal delegate void PaidSdkVmCreatedCallback(Vim25Api.ManagedObjectReference vmMor, VMHelper.Restore.RestoreV3EventContext eventContext);
}
