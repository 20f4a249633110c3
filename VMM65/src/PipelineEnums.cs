/*
 * Enumerations of CBT state, CBT failure, licence kind, snapshot route and restore-to-existing-VM
 * planning and failure stages. No member has an explicit value, so each counts up from zero in
 * declaration order.
 */
namespace VMM65
{
    /// <summary>
    /// CBT state of a VM. The names are written to snapshot_config.json (CbtState) and compared
    /// as strings there.
    /// </summary>
    internal enum EsxiCbtState
    {
        /// <summary>
        /// Unknown is 0, so a field of this type that was never assigned reads as Unknown.
        /// </summary>
        Unknown,
        Disabled,
        Enabled,
        Inconsistent
    }

    internal enum EsxiCbtFailureKind
    {
        /// <summary>
        /// None is 0, the value of a field of this type that was never assigned.
        /// </summary>
        None,
        Cancelled,
        Fatal,
        Unavailable
    }

    internal enum EsxiLicenseKind
    {
        Unknown,
        Free,
        NonFree
    }

    internal enum EsxiBackupSnapshotRoute
    {
        V3Provider,
        LegacyFreeSsh,
        EnterpriseSoap
    }

    internal enum ExistVmDeviceKind
    {
        Foundation,
        Controller,
        Disk,
        Network,
        Cdrom,
        Optional,
        Unsupported
    }

    internal enum ExistVmDeviceActionKind
    {
        Keep,
        Add,
        Remove,
        Update,
        Move,
        Configure
    }

    internal enum ExistVmDeviceMatchState
    {
        Matched,
        Missing,
        Ambiguous,
        Conflict
    }

    internal enum ExistVmRestoreFailureStage
    {
        /// <summary>
        /// None, at 0, is the default of this type, so a field never set reads as no failed stage.
        /// </summary>
        None,
        Plan,
        PowerOff,
        SnapshotCleanup,
        Prepare,
        Transfer,
        Finalize,
        Commit
    }
}
