/*
 * Data types describing the target hardware of a restore. Devices refer to controllers, and boot
 * entries refer to devices, through LogicalId strings that FreeSshExistVmVmxBuilder matches with
 * ordinal comparison. The constructors fill every collection and Boot with empty instances, so a
 * fresh plan has nothing null.
 */
using System.Collections.Generic;

namespace VMM65
{
    internal class VmRestoreHardwarePlan
    {
        /// <summary>
        /// The properties stay settable, so callers may still assign null. The builder treats null
        /// Controllers, Disks, Networks, Cdroms and OptionalDevices as empty, and skips boot
        /// options when Boot is null.
        /// </summary>
        internal VmRestoreHardwarePlan()
        {
            Controllers = new List<VmRestoreControllerPlan>();
            Disks = new List<VmRestoreDiskPlan>();
            Networks = new List<VmRestoreNetworkPlan>();
            Cdroms = new List<VmRestoreCdromPlan>();
            OptionalDevices = new List<VmRestoreOptionalDevicePlan>();
            Boot = new VmRestoreBootOptionsPlan();
            RequiredUnsupportedFeatures = new List<string>();
        }

        internal string GuestId { get; set; }
        internal string SourceHardwareVersion { get; set; }
        internal VmRestoreFirmware Firmware { get; set; }
        internal int CpuCount { get; set; }
        internal int CoresPerSocket { get; set; }
        internal long MemoryMegabytes { get; set; }
        internal IList<VmRestoreControllerPlan> Controllers { get; set; }
        internal IList<VmRestoreDiskPlan> Disks { get; set; }
        internal IList<VmRestoreNetworkPlan> Networks { get; set; }
        internal IList<VmRestoreCdromPlan> Cdroms { get; set; }
        internal IList<VmRestoreOptionalDevicePlan> OptionalDevices { get; set; }
        internal VmRestoreBootOptionsPlan Boot { get; set; }
        internal IList<string> RequiredUnsupportedFeatures { get; set; }
    }

    internal sealed class VmRestoreOptionalDevicePlan
    {
        internal int SourceDeviceKey { get; set; }
        internal string LogicalId { get; set; }
        internal VmRestoreOptionalDeviceKind Kind { get; set; }
        internal string SourceControllerLogicalId { get; set; }
        internal VmRestoreSourceOptionalDevice Source { get; set; }
    }

    /// <summary>
    /// TargetFamily and TargetBusNumber form the VMX prefix; for example, Sata with bus 1 is sata1.
    /// LogicalId must be unique within a plan because the builder adds controllers to a dictionary
    /// keyed by it.
    /// </summary>
    internal sealed class VmRestoreControllerPlan
    {
        internal string LogicalId { get; set; }
        internal int? SourceDeviceKey { get; set; }
        internal VmRestoreControllerFamily? SourceFamily { get; set; }
        internal int? SourceBusNumber { get; set; }
        internal VmRestoreControllerFamily TargetFamily { get; set; }
        internal int TargetBusNumber { get; set; }
    }

    /// <summary>
    /// TargetControllerLogicalId must name a controller in the same plan; together with
    /// TargetUnitNumber it gives the slot, such as scsi0:1. A Disk boot entry must match exactly
    /// one LogicalId here.
    /// </summary>
    internal sealed class VmRestoreDiskPlan
    {
        internal int SourceDeviceKey { get; set; }
        internal string LogicalId { get; set; }
        internal string SourceUuid { get; set; }
        internal string SourceControllerLogicalId { get; set; }
        internal int SourceUnitNumber { get; set; }
        internal string TargetControllerLogicalId { get; set; }
        internal int TargetUnitNumber { get; set; }
        internal string SourceBackingObjectId { get; set; }
        internal string SourcePath { get; set; }
        internal long SizeKilobytes { get; set; }
        internal string DiskMode { get; set; }
        internal string ProvisioningFormat { get; set; }
    }

    /// <summary>
    /// Adapters are numbered in ordinal LogicalId order when written, so LogicalId also decides the
    /// ethernet index; StartConnected becomes startConnected.
    /// </summary>
    internal sealed class VmRestoreNetworkPlan
    {
        internal int SourceDeviceKey { get; set; }
        internal string LogicalId { get; set; }
        internal string SourceMacAddress { get; set; }
        internal VmRestoreNetworkAdapterFamily AdapterType { get; set; }
        internal string BackingKind { get; set; }
        internal string SourceNetworkName { get; set; }
        internal string SourceSwitchUuid { get; set; }
        internal string SourcePortgroupKey { get; set; }
        internal string TargetNetworkStableId { get; set; }
        internal string TargetNetworkName { get; set; }
        internal string TargetSwitchUuid { get; set; }
        internal string TargetPortgroupKey { get; set; }
        internal bool Connected { get; set; }
        internal bool StartConnected { get; set; }
    }

    /// <summary>
    /// Placed like a disk, by TargetControllerLogicalId and TargetUnitNumber.
    /// </summary>
    internal sealed class VmRestoreCdromPlan
    {
        internal int SourceDeviceKey { get; set; }
        internal string LogicalId { get; set; }
        internal string SourceControllerLogicalId { get; set; }
        internal int SourceUnitNumber { get; set; }
        internal string TargetControllerLogicalId { get; set; }
        internal int TargetUnitNumber { get; set; }
        internal string BackingPath { get; set; }
        internal bool Connected { get; set; }
        internal bool StartConnected { get; set; }
    }

    /// <summary>
    /// DeviceLogicalId names a disk for Disk and a network for Network, and is not read for other
    /// kinds, which the builder writes as cdrom.
    /// </summary>
    internal sealed class VmRestoreBootDevicePlan
    {
        internal VmRestoreBootDeviceKind Kind { get; set; }
        internal string DeviceLogicalId { get; set; }
    }

    /// <summary>
    /// The constructor gives an empty protocol and an empty Order, so no bios.bootOrder is written
    /// until entries are added. Nullable options are written only when set.
    /// </summary>
    internal sealed class VmRestoreBootOptionsPlan
    {
        internal VmRestoreBootOptionsPlan()
        {
            NetworkBootProtocol = string.Empty;
            Order = new List<VmRestoreBootDevicePlan>();
        }

        internal int? BootDelay { get; set; }
        internal bool? BootRetryEnabled { get; set; }
        internal int? BootRetryDelay { get; set; }
        internal bool? EnterBiosSetup { get; set; }
        internal string NetworkBootProtocol { get; set; }
        internal bool SecureBoot { get; set; }
        internal IList<VmRestoreBootDevicePlan> Order { get; set; }
    }

    /// <summary>
    /// An immutable pair that stores code and message exactly as given, null included.
    /// </summary>
    internal class VmRestoreHardwarePlanDiagnostic
    {
        internal VmRestoreHardwarePlanDiagnostic(string code, string message)
        {
            Code = code;
            Message = message;
        }

        internal string Code { get; private set; }
        internal string Message { get; private set; }
    }
}
