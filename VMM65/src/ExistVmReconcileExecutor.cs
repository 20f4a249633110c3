/*
 * Holds the data passed between reconcile steps for an existing virtual machine. This covers a
 * task outcome, the bindings that tie logical devices to device keys and controller slots, a
 * snapshot of the machine's original disks, boot options and identity, and the overall execution
 * result. The two result types are built only through their Succeeded and Failed factories, which
 * fill in defaults, so callers get empty strings and empty lists in place of nulls for several
 * fields. Error and fault messages pass through EsxiBackupControlSanitizer.Sanitize before they
 * are stored.
 */
namespace VMM65
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Vim25Api;

    /// <summary>
    /// Outcome of one task-based operation; the private constructor means instances come only from
    /// Succeeded or Failed.
    /// </summary>
    internal sealed class PaidSdkTaskResult
    {
        private PaidSdkTaskResult(
            bool success,
            string operation,
            string faultType,
            string faultMessage,
            int errorCode)
        {
            Success = success;
            // Null operation and fault type become empty strings, so readers need no null checks
            // on them.
            Operation = operation ?? string.Empty;
            FaultType = faultType ?? string.Empty;
            FaultMessage = EsxiBackupControlSanitizer.Sanitize(faultMessage);
            ErrorCode = errorCode;
        }

        internal bool Success { get; private set; }

        internal string Operation { get; private set; }

        internal string FaultType { get; private set; }

        internal string FaultMessage { get; private set; }

        internal int ErrorCode { get; private set; }

        /// <summary>
        /// A success carries error code 0 and an empty fault type.
        /// </summary>
        internal static PaidSdkTaskResult Succeeded(string operation)
        {
            return new PaidSdkTaskResult(true, operation, null, null, 0);
        }

        internal static PaidSdkTaskResult Failed(
            string operation,
            string faultType,
            string faultMessage,
            int errorCode)
        {
            return new PaidSdkTaskResult(false, operation, faultType, faultMessage, errorCode);
        }
    }

    /// <summary>
    /// Records where one planned logical device ended up in the machine: its device key, controller
    /// key and unit number, plus backing identity as backing object ID, UUID and descriptor path.
    /// TaskOwned and BackingCreatedByTask are separate flags, so either can be set without the
    /// other.
    /// </summary>
    internal sealed class ExistVmDeviceBinding
    {
        internal string LogicalId { get; set; }

        internal ExistVmDeviceKind DeviceKind { get; set; }

        internal int DeviceKey { get; set; }

        internal int ControllerKey { get; set; }

        internal int UnitNumber { get; set; }

        internal string BackingObjectId { get; set; }

        internal string Uuid { get; set; }

        internal string DescriptorPath { get; set; }

        internal bool TaskOwned { get; set; }

        internal bool BackingCreatedByTask { get; set; }
    }

    internal sealed class ExistVmDeviceBindingSet
    {
        internal ExistVmDeviceBindingSet()
        {
            Items = new List<ExistVmDeviceBinding>();
        }

        internal IList<ExistVmDeviceBinding> Items { get; private set; }

        /// <summary>
        /// Compares ordinally and case-sensitively, and returns null when nothing matches. Because
        /// SingleOrDefault is used, two items with the same LogicalId make this throw
        /// InvalidOperationException, so logical IDs must be unique within Items. A null logicalId
        /// matches an item whose LogicalId is null.
        /// </summary>
        internal ExistVmDeviceBinding Find(string logicalId)
        {
            return Items.SingleOrDefault(x => string.Equals(
                x.LogicalId,
                logicalId,
                StringComparison.Ordinal));
        }
    }

    /// <summary>
    /// Snapshot of one original disk's placement, backing and provisioning. Each Specified flag
    /// pairs with the value before it and records whether that value was present, so false or zero
    /// can be told apart from unset.
    /// </summary>
    internal sealed class OriginalVmDiskState
    {
        internal int DeviceKey { get; set; }

        internal int ControllerKey { get; set; }

        internal int BusNumber { get; set; }

        internal int UnitNumber { get; set; }

        internal string DescriptorPath { get; set; }

        /// <summary>
        /// Capacity is kept in both units, but only the byte value has a presence flag.
        /// </summary>
        internal long CapacityInKilobytes { get; set; }

        internal long CapacityInBytes { get; set; }

        internal bool CapacityInBytesSpecified { get; set; }

        internal string DiskMode { get; set; }

        internal string Uuid { get; set; }

        internal string BackingObjectId { get; set; }

        internal string Sharing { get; set; }

        internal bool ThinProvisioned { get; set; }

        internal bool ThinProvisionedSpecified { get; set; }

        internal bool EagerlyScrub { get; set; }

        internal bool EagerlyScrubSpecified { get; set; }

        internal bool WriteThrough { get; set; }

        internal bool WriteThroughSpecified { get; set; }
    }

    internal sealed class OriginalVmBootDeviceState
    {
        internal OriginalVmBootDeviceKind Kind { get; set; }

        internal int DeviceKey { get; set; }
    }

    /// <summary>
    /// Snapshot of the original boot settings. Order starts as an empty list and holds the boot
    /// devices in list order, each as a kind plus a device key.
    /// </summary>
    internal sealed class OriginalVmBootOptionsState
    {
        internal OriginalVmBootOptionsState()
        {
            Order = new List<OriginalVmBootDeviceState>();
        }

        internal long BootDelay { get; set; }

        internal bool BootDelaySpecified { get; set; }

        internal bool EnterBiosSetup { get; set; }

        internal bool EnterBiosSetupSpecified { get; set; }

        internal bool BootRetryEnabled { get; set; }

        internal bool BootRetryEnabledSpecified { get; set; }

        internal long BootRetryDelay { get; set; }

        internal bool BootRetryDelaySpecified { get; set; }

        internal string NetworkBootProtocol { get; set; }

        internal bool EfiSecureBootEnabled { get; set; }

        internal bool EfiSecureBootEnabledSpecified { get; set; }

        internal IList<OriginalVmBootDeviceState> Order { get; private set; }
    }

    /// <summary>
    /// Original state gathered for a restore: the disk snapshots, the boot options, the BIOS UUID,
    /// the instance UUID and the firmware value. Disks starts empty, while BootOptions stays null
    /// until set.
    /// </summary>
    internal sealed class ExistVmRestoreState
    {
        internal ExistVmRestoreState()
        {
            Disks = new List<OriginalVmDiskState>();
        }

        internal IList<OriginalVmDiskState> Disks { get; private set; }

        internal OriginalVmBootOptionsState BootOptions { get; set; }

        internal string BiosUuid { get; set; }

        internal string InstanceUuid { get; set; }

        internal string Firmware { get; set; }
    }

    internal sealed class ExistVmReconcileExecutionResult
    {
        /// <summary>
        /// Lists passed as null become new empty lists and a null fault type becomes empty.
        /// Bindings and OriginalState are stored as given and may be null.
        /// </summary>
        private ExistVmReconcileExecutionResult(
            bool success,
            int errorCode,
            string errorMessage,
            string faultType,
            ExistVmDeviceBindingSet bindings,
            IList<ExistVmDeviceAction> completedActions,
            IList<VirtualDeviceConfigSpec> rollbackChanges,
            IList<string> detachedDiskBackings,
            IList<VmRestoreHardwarePlanDiagnostic> warnings,
            ExistVmRestoreState originalState)
        {
            Success = success;
            ErrorCode = errorCode;
            ErrorMessage = EsxiBackupControlSanitizer.Sanitize(errorMessage);
            FaultType = faultType ?? string.Empty;
            Bindings = bindings;
            CompletedActions = completedActions ?? new List<ExistVmDeviceAction>();
            RollbackChanges = rollbackChanges ?? new List<VirtualDeviceConfigSpec>();
            DetachedDiskBackings = detachedDiskBackings ?? new List<string>();
            Warnings = warnings ?? new List<VmRestoreHardwarePlanDiagnostic>();
            OriginalState = originalState;
        }

        internal bool Success { get; private set; }

        internal int ErrorCode { get; private set; }

        internal string ErrorMessage { get; private set; }

        internal string FaultType { get; private set; }

        internal ExistVmDeviceBindingSet Bindings { get; private set; }

        internal IList<ExistVmDeviceAction> CompletedActions { get; private set; }

        internal IList<VirtualDeviceConfigSpec> RollbackChanges { get; private set; }

        internal IList<string> DetachedDiskBackings { get; private set; }

        internal IList<VmRestoreHardwarePlanDiagnostic> Warnings { get; private set; }

        internal ExistVmRestoreState OriginalState { get; private set; }

        /// <summary>
        /// A success has error code 0 and no error message. Every list argument is optional, and a
        /// missing one becomes an empty list.
        /// </summary>
        internal static ExistVmReconcileExecutionResult Succeeded(
            ExistVmDeviceBindingSet bindings,
            IList<ExistVmDeviceAction> completedActions,
            IList<VirtualDeviceConfigSpec> rollbackChanges = null,
            IList<string> detachedDiskBackings = null,
            IList<VmRestoreHardwarePlanDiagnostic> warnings = null,
            ExistVmRestoreState originalState = null)
        {
            return new ExistVmReconcileExecutionResult(
                true,
                0,
                null,
                null,
                bindings,
                completedActions,
                rollbackChanges,
                detachedDiskBackings,
                warnings,
                originalState);
        }

        /// <summary>
        /// A failure keeps the completed actions passed in, or an empty list for null, alongside
        /// the error code, sanitized message and fault type.
        /// </summary>
        internal static ExistVmReconcileExecutionResult Failed(
            int errorCode,
            string errorMessage,
            string faultType,
            IList<ExistVmDeviceAction> completedActions,
            ExistVmDeviceBindingSet bindings = null,
            IList<VmRestoreHardwarePlanDiagnostic> warnings = null,
            ExistVmRestoreState originalState = null,
            IList<VirtualDeviceConfigSpec> rollbackChanges = null)
        {
            // A failure never carries detached disk backings, and carries rollback changes only
            // when they are given; missing ones come back as empty lists.
            return new ExistVmReconcileExecutionResult(
                false,
                errorCode,
                errorMessage,
                faultType,
                bindings,
                completedActions,
                rollbackChanges,
                null,
                warnings,
                originalState);
        }
    }
}
