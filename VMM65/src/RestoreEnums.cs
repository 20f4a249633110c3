/*
 * Enumerations for backup and restore modes, states, reasons and results. Every member has an
 * explicit value, so reordering members leaves their numbers unchanged. Where no member is 0, the
 * type's default value matches no name.
 */
namespace VMM65
{
    public enum LogMode
    {
        Legacy = 0,
        Failure = 1,
    }

    /// <summary>
    /// Has the same names and values as VmRestoreBootDeviceKind, so a numeric cast between the two
    /// maps each member to the same name.
    /// </summary>
    internal enum OriginalVmBootDeviceKind
    {
        Disk = 0,
        Network = 1,
        Cdrom = 2,
    }

    internal enum OriginalVmHardwareVersionAction
    {
        PreserveCurrent = 0,
        UpgradeToSource = 1,
    }

    internal enum PaidRestoreVmConfigMode
    {
        Planned = 0,
        Legacy = 1,
    }

    internal enum PaidSdkPartialVmDiscoveryState
    {
        NotFound = 0,
        Matched = 1,
        Unknown = 2,
    }

    /// <summary>
    /// Sorts a VM found at the target: ValidConflict blocks restore, InvalidResidual is leftover
    /// that cleanup may remove; Absent is a target with nothing there (a successful preflight).
    /// </summary>
    internal enum PaidSdkRestoreHealthState
    {
        ValidConflict = 0,
        InvalidResidual = 1,
        /// <summary>
        /// Unknown is 2, and default(PaidSdkRestoreHealthState) is ValidConflict, not Unknown.
        /// </summary>
        Unknown = 2,
        Absent = 3,
    }

    internal enum ProbeFact
    {
        /// <summary>
        /// NotApplicable is 0, so an unset ProbeFact reads as NotApplicable rather than Unknown.
        /// </summary>
        NotApplicable = 0,
        Yes = 1,
        No = 2,
        Unknown = 3,
    }

    internal enum SnapshotConsistency
    {
        /// <summary>
        /// Unknown is 0, so default(SnapshotConsistency) is Unknown.
        /// </summary>
        Unknown = 0,
        ApplicationConsistent = 1,
        CrashConsistent = 2,
    }

    internal enum TargetCapabilityEvidence
    {
        /// <summary>
        /// ObservedBySdk is 0 and Unknown is 3, so an unset value reads as observed by the SDK.
        /// </summary>
        ObservedBySdk = 0,
        ObservedBySsh = 1,
        DerivedFromOfficialCatalog = 2,
        Unknown = 3,
    }

    internal enum TargetEnvironmentValidationMode
    {
        Prevalidated = 0,
        DeferredToProvisioning = 1,
    }

    internal enum TargetEsxiCapabilityFailureKind
    {
        /// <summary>
        /// None is 0, so an unset failure kind reads as no failure.
        /// </summary>
        None = 0,
        Configuration = 1,
        SshConnection = 2,
        SshAuthentication = 3,
        Cancelled = 4,
    }

    internal enum TargetEsxiCapabilityReadStatus
    {
        /// <summary>
        /// Complete is 0, so a default status reads as Complete.
        /// </summary>
        Complete = 0,
        Partial = 1,
        Failed = 2,
        Cancelled = 3,
    }

    public enum VM_BACKUP_TYPE
    {
        /// <summary>
        /// Starts at 1, so default(VM_BACKUP_TYPE) is 0, which no member names, and BACKUP_UNKNOW
        /// is 9.
        /// </summary>
        BACKUP_FULL = 1,
        BACKUP_INC = 2,
        BACKUP_DEF = 3,
        BACKUP_VMDK_FULL = 4,
        BACKUP_VMDK_INC = 5,
        BACKUP_VMDK_DEF = 6,
        MIGRATE_VMDK_FULL = 7,
        MIGRATE_VMDK_INC = 8,
        BACKUP_UNKNOW = 9,
    }

    public enum VM_TASK_TYPE
    {
        /// <summary>
        /// Also starts at 1, so 0 names no task type.
        /// </summary>
        TASK_BACKUP = 1,
        TASK_RESTORE = 2,
    }

    internal enum VmBackupModeReason
    {
        /// <summary>
        /// RequestedFull and IncrementalBaselineValid name a request and a valid baseline. Values 1
        /// to 8 and 10 name problems with CBT, change IDs, disk identity or capacity.
        /// </summary>
        RequestedFull = 0,
        CbtDisabled = 1,
        CbtInconsistent = 2,
        CbtUnknown = 3,
        MissingChangeId = 4,
        DiskIdentityMismatch = 5,
        DuplicateDiskIdentity = 6,
        DiskCapacityChanged = 7,
        ChangeIdRejected = 8,
        IncrementalBaselineValid = 9,
        CbtPreparationFailed = 10,
    }

    internal enum VmRestoreBootDeviceKind
    {
        Disk = 0,
        Network = 1,
        Cdrom = 2,
    }

    internal enum VmRestoreCleanupNodeState
    {
        Pending = 0,
        Running = 1,
        Succeeded = 2,
        Failed = 3,
        Blocked = 4,
    }

    internal enum VmRestoreControllerFamily
    {
        ScsiLsiLogic = 0,
        ScsiLsiLogicSas = 1,
        ScsiParaVirtual = 2,
        ScsiBusLogic = 3,
        Nvme = 4,
        Sata = 5,
        Ide = 6,
    }

    internal enum VmRestoreDatastoreCapacityFailureKind
    {
        None = 0,
        InvalidCapacity = 1,
        DatastoreNotFound = 2,
        DatastoreRefreshFailed = 3,
        InsufficientSpace = 4,
    }

    internal enum VmRestoreDiskBackingKind
    {
        FlatVmdk = 0,
        RawDiskMapping = 1,
        Unknown = 2,
    }

    internal enum VmRestoreExecutionPlanDiagnosticSeverity
    {
        Information = 0,
        Warning = 1,
        Adjustment = 2,
        Error = 3,
    }

    internal enum VmRestoreExecutionPlanState
    {
        Draft = 0,
        Ready = 1,
    }

    internal enum VmRestoreFirmware
    {
        Bios = 0,
        Efi = 1,
    }

    internal enum VmRestoreHardwareCompatibilityMode
    {
        FullFidelityThenBootSafe = 0,
        PreserveSourceVersion = 1,
    }

    internal enum VmRestoreNetworkAdapterFamily
    {
        Vmxnet3 = 0,
        E1000e = 1,
        E1000 = 2,
        PCNet32 = 3,
    }

    public enum VmRestoreNewVmRoute
    {
        /// <summary>
        /// Two planned routes are split by provider, matching the names in VmRestoreProviderKind,
        /// plus one legacy paid route.
        /// </summary>
        PlannedPaidSdk = 0,
        PlannedFreeSsh = 1,
        PaidSdkLegacy = 2,
    }

    internal enum VmRestoreNvramAction
    {
        Preserve = 0,
        Regenerate = 1,
        Fail = 2,
    }

    internal enum VmRestoreOptionalDeviceKind
    {
        SerialPort = 0,
        UsbController = 1,
        UsbXhciController = 2,
        UsbDevice = 3,
    }

    public enum VmRestoreOriginalVmDecision
    {
        RestoreExisting = 0,
        ExistVmMissingFallbackToNew = 1,
        ConnectionStateFailure = 2,
    }

    internal enum VmRestoreProviderKind
    {
        FreeSsh = 0,
        PaidSdk = 1,
    }

    internal enum VmRestoreProvisioningState
    {
        /// <summary>
        /// Values 0 to 3 name forward stages and 4 to 6 rollback stages, with RollbackIncomplete
        /// sitting between RollingBack and RolledBack.
        /// </summary>
        Provisioning = 0,
        Provisioned = 1,
        RemoteCommitted = 2,
        Committed = 3,
        RollingBack = 4,
        RollbackIncomplete = 5,
        RolledBack = 6,
    }

    internal enum VmRestoreResolutionMode
    {
        FullFidelity = 0,
        BootSafe = 1,
    }

    internal enum VmRestoreSourceBackingKind
    {
        /// <summary>
        /// None is 0, so an unset backing kind reads as None; three values cover USB backings.
        /// </summary>
        None = 0,
        Device = 1,
        File = 2,
        Pipe = 3,
        Uri = 4,
        UsbLocal = 5,
        UsbRemoteClient = 6,
        UsbRemoteHost = 7,
    }
}
