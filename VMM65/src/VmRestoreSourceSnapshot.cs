/*
 * Holds an immutable picture of a source virtual machine for a restore, split into identity,
 * compatibility, compute, boot and file settings plus lists of controllers, disks, networks,
 * CD-ROMs, optional devices and datastores. Each class takes all its values through its
 * constructor and exposes them as get-only properties. Null strings become empty strings and null
 * sequences become empty read-only lists, but nested object references such as Connectable or
 * Backing are stored as given and may be null. Devices refer to each other only through LogicalId
 * strings, such as a disk's ControllerLogicalId or a boot entry's DeviceLogicalId, and no
 * constructor checks that these resolve.
 */
using System.Collections.Generic;
using System.Linq;

namespace VMM65 {
    /// <summary>
    /// Root of the model; every collection passed in is copied at construction, so later changes to
    /// the caller's sequences do not show through.
    /// </summary>
    internal sealed class VmRestoreSourceSnapshot {
        /// <summary>
        /// The single-object parts and DiskSources are stored by reference without null checks;
        /// DiskSources defaults to null when omitted.
        /// </summary>
        internal VmRestoreSourceSnapshot(VmRestoreSourceIdentity identity, VmRestoreSourceCompatibility compatibility, VmRestoreSourceCompute compute, VmRestoreSourceBoot boot, VmRestoreSourceFiles files, IEnumerable<VmRestoreSourceController> controllers, IEnumerable<VmRestoreSourceDisk> disks, IEnumerable<VmRestoreSourceNetwork> networks, IEnumerable<VmRestoreSourceCdrom> cdroms, IEnumerable<VmRestoreSourceOptionalDevice> optionalDevices, IEnumerable<VmRestoreSourceDatastore> datastores, VmRestoreDiskSourceCatalog diskSources = null) {
            Identity = identity;
            Compatibility = compatibility;
            Compute = compute;
            Boot = boot;
            Files = files;
            Controllers = ReadOnly(controllers);
            Disks = ReadOnly(disks);
            Networks = ReadOnly(networks);
            Cdroms = ReadOnly(cdroms);
            OptionalDevices = ReadOnly(optionalDevices);
            Datastores = ReadOnly(datastores);
            DiskSources = diskSources;
        }

        internal VmRestoreSourceIdentity Identity { get; }

        internal VmRestoreSourceCompatibility Compatibility { get; }

        internal VmRestoreSourceCompute Compute { get; }

        internal VmRestoreSourceBoot Boot { get; }

        internal VmRestoreSourceFiles Files { get; }

        internal IList<VmRestoreSourceController> Controllers { get; }

        internal IList<VmRestoreSourceDisk> Disks { get; }

        internal IList<VmRestoreSourceNetwork> Networks { get; }

        internal IList<VmRestoreSourceCdrom> Cdroms { get; }

        internal IList<VmRestoreSourceOptionalDevice> OptionalDevices { get; }

        internal IList<VmRestoreSourceDatastore> Datastores { get; }

        internal VmRestoreDiskSourceCatalog DiskSources { get; }

        /// <summary>
        /// Enumerates the input once into a new list and wraps it, so a null argument yields an
        /// empty list with Count 0, and any Add or Remove through the returned IList throws
        /// NotSupportedException. Only the list is copied; the elements themselves are the caller's
        /// objects.
        /// </summary>
        private static IList<T> ReadOnly<T>(IEnumerable<T> values) {
            return (values ?? Enumerable.Empty<T>()).ToList().AsReadOnly();
        }
    }

    /// <summary>
    /// Every string is normalised to empty when null, so consumers can call string methods on these
    /// values without null checks; an empty value cannot be told apart from an explicitly empty
    /// one.
    /// </summary>
    internal sealed class VmRestoreSourceIdentity {
        internal VmRestoreSourceIdentity(string uuid, string instanceUuid, string name, string guestId) {
            Uuid = uuid ?? string.Empty;
            InstanceUuid = instanceUuid ?? string.Empty;
            Name = name ?? string.Empty;
            GuestId = guestId ?? string.Empty;
        }

        internal string Uuid { get; }

        internal string InstanceUuid { get; }

        internal string Name { get; }

        internal string GuestId { get; }
    }

    internal sealed class VmRestoreSourceCompatibility {
        /// <summary>
        /// SecureBootEnabled and the feature list are optional; the feature names are copied into a
        /// read-only list, empty when none are given.
        /// </summary>
        internal VmRestoreSourceCompatibility(string hardwareVersion, VmRestoreFirmware firmware, bool secureBootEnabled = false, IEnumerable<string> requiredUnsupportedFeatures = null) {
            HardwareVersion = hardwareVersion ?? string.Empty;
            Firmware = firmware;
            SecureBootEnabled = secureBootEnabled;
            RequiredUnsupportedFeatures = (requiredUnsupportedFeatures ?? Enumerable.Empty<string>()).ToList().AsReadOnly();
        }

        internal string HardwareVersion { get; }

        internal VmRestoreFirmware Firmware { get; }

        internal bool SecureBootEnabled { get; }

        internal IList<string> RequiredUnsupportedFeatures { get; }
    }

    /// <summary>
    /// Values are stored exactly as passed, with no range checks, so zero or negative counts are
    /// kept as they are.
    /// </summary>
    internal sealed class VmRestoreSourceCompute {
        internal VmRestoreSourceCompute(int cpuCount, int coresPerSocket, long memoryMegabytes) {
            CpuCount = cpuCount;
            CoresPerSocket = coresPerSocket;
            MemoryMegabytes = memoryMegabytes;
        }

        internal int CpuCount { get; }

        internal int CoresPerSocket { get; }

        /// <summary>
        /// Held in megabytes as a long; for example 16 GiB is stored as 16384.
        /// </summary>
        internal long MemoryMegabytes { get; }
    }

    internal sealed class VmRestoreSourceBoot {
        /// <summary>
        /// The nullable settings keep null distinct from false or 0, so a reader can tell a setting
        /// that was never given from one explicitly set off or to zero.
        /// </summary>
        internal VmRestoreSourceBoot(int? bootDelay, bool? bootRetryEnabled, int? bootRetryDelay, bool? enterBiosSetup, string networkBootProtocol, bool secureBoot, IEnumerable<VmRestoreSourceBootDevice> order) {
            BootDelay = bootDelay;
            BootRetryEnabled = bootRetryEnabled;
            BootRetryDelay = bootRetryDelay;
            EnterBiosSetup = enterBiosSetup;
            NetworkBootProtocol = networkBootProtocol ?? string.Empty;
            // Stored separately from VmRestoreSourceCompatibility.SecureBootEnabled; nothing here
            // keeps the two values in agreement.
            SecureBoot = secureBoot;
            // ToList preserves the enumeration order of the input, so the first entry in Order is
            // the first one supplied.
            Order = (order ?? Enumerable.Empty<VmRestoreSourceBootDevice>()).ToList().AsReadOnly();
        }

        internal int? BootDelay { get; }

        internal bool? BootRetryEnabled { get; }

        internal int? BootRetryDelay { get; }

        internal bool? EnterBiosSetup { get; }

        internal string NetworkBootProtocol { get; }

        internal bool SecureBoot { get; }

        internal IList<VmRestoreSourceBootDevice> Order { get; }
    }

    internal sealed class VmRestoreSourceFiles {
        /// <summary>
        /// RestoreRootPath is optional and, like the other paths, becomes an empty string when
        /// null.
        /// </summary>
        internal VmRestoreSourceFiles(string vmxPath, string nvramPath, string preferredVmxFileName, string restoreRootPath = null) {
            VmxPath = vmxPath ?? string.Empty;
            NvramPath = nvramPath ?? string.Empty;
            PreferredVmxFileName = preferredVmxFileName ?? string.Empty;
            RestoreRootPath = restoreRootPath ?? string.Empty;
        }

        internal string VmxPath { get; }

        internal string NvramPath { get; }

        internal string PreferredVmxFileName { get; }

        internal string RestoreRootPath { get; }
    }

    internal sealed class VmRestoreSourceController {
        /// <summary>
        /// LogicalId is the key that disks, CD-ROMs and optional devices place in their
        /// ControllerLogicalId to name this controller.
        /// </summary>
        internal VmRestoreSourceController(int sourceDeviceKey, string logicalId, VmRestoreControllerFamily family, int busNumber, int vddkAdapterType) {
            SourceDeviceKey = sourceDeviceKey;
            LogicalId = logicalId ?? string.Empty;
            Family = family;
            BusNumber = busNumber;
            VddkAdapterType = vddkAdapterType;
        }

        internal int SourceDeviceKey { get; }

        internal string LogicalId { get; }

        internal VmRestoreControllerFamily Family { get; }

        internal int BusNumber { get; }

        /// <summary>
        /// Kept as a raw int rather than an enum; its meaning is not interpreted here.
        /// </summary>
        internal int VddkAdapterType { get; }
    }

    internal sealed class VmRestoreSourceDisk {
        /// <summary>
        /// A disk's position is given by ControllerLogicalId plus UnitNumber, both stored unchecked
        /// against the snapshot's controller list.
        /// </summary>
        internal VmRestoreSourceDisk(int sourceDeviceKey, string logicalId, string sourceUuid, string controllerLogicalId, int unitNumber, string backingObjectId, string sourcePath, long sizeKilobytes, string diskMode, string provisioningFormat) {
            SourceDeviceKey = sourceDeviceKey;
            LogicalId = logicalId ?? string.Empty;
            SourceUuid = sourceUuid ?? string.Empty;
            ControllerLogicalId = controllerLogicalId ?? string.Empty;
            UnitNumber = unitNumber;
            BackingObjectId = backingObjectId ?? string.Empty;
            SourcePath = sourcePath ?? string.Empty;
            SizeKilobytes = sizeKilobytes;
            DiskMode = diskMode ?? string.Empty;
            ProvisioningFormat = provisioningFormat ?? string.Empty;
        }

        internal int SourceDeviceKey { get; }

        internal string LogicalId { get; }

        internal string SourceUuid { get; }

        internal string ControllerLogicalId { get; }

        internal int UnitNumber { get; }

        internal string BackingObjectId { get; }

        internal string SourcePath { get; }

        /// <summary>
        /// Size in kilobytes as a long; a 40 GiB disk, for example, is 40 × 1024 × 1024 = 41943040.
        /// </summary>
        internal long SizeKilobytes { get; }

        internal string DiskMode { get; }

        internal string ProvisioningFormat { get; }
    }

    internal sealed class VmRestoreSourceNetwork {
        /// <summary>
        /// Only some backing strings may apply to a given adapter; any passed as null read back as
        /// empty. Connectable is stored as given and may be null.
        /// </summary>
        internal VmRestoreSourceNetwork(int sourceDeviceKey, string logicalId, VmRestoreNetworkAdapterFamily adapterType, string macAddress, string backingKind, string networkName, string switchUuid, string portgroupKey, VmRestoreSourceConnectable connectable) {
            SourceDeviceKey = sourceDeviceKey;
            LogicalId = logicalId ?? string.Empty;
            AdapterType = adapterType;
            MacAddress = macAddress ?? string.Empty;
            BackingKind = backingKind ?? string.Empty;
            NetworkName = networkName ?? string.Empty;
            SwitchUuid = switchUuid ?? string.Empty;
            PortgroupKey = portgroupKey ?? string.Empty;
            Connectable = connectable;
        }

        internal int SourceDeviceKey { get; }

        internal string LogicalId { get; }

        internal VmRestoreNetworkAdapterFamily AdapterType { get; }

        internal string MacAddress { get; }

        internal string BackingKind { get; }

        internal string NetworkName { get; }

        internal string SwitchUuid { get; }

        internal string PortgroupKey { get; }

        internal VmRestoreSourceConnectable Connectable { get; }
    }

    internal sealed class VmRestoreSourceCdrom {
        /// <summary>
        /// Unlike the optional devices, UnitNumber here is a plain int, so every CD-ROM carries a
        /// unit number even when it is 0.
        /// </summary>
        internal VmRestoreSourceCdrom(int sourceDeviceKey, string logicalId, string controllerLogicalId, int unitNumber, string backingPath, VmRestoreSourceConnectable connectable) {
            SourceDeviceKey = sourceDeviceKey;
            LogicalId = logicalId ?? string.Empty;
            ControllerLogicalId = controllerLogicalId ?? string.Empty;
            UnitNumber = unitNumber;
            BackingPath = backingPath ?? string.Empty;
            Connectable = connectable;
        }

        internal int SourceDeviceKey { get; }

        internal string LogicalId { get; }

        internal string ControllerLogicalId { get; }

        internal int UnitNumber { get; }

        internal string BackingPath { get; }

        internal VmRestoreSourceConnectable Connectable { get; }
    }

    internal sealed class VmRestoreSourceOptionalDevice {
        /// <summary>
        /// UnitNumber, BusNumber and the bool and int settings are nullable, so each one is either
        /// absent or explicitly set.
        /// </summary>
        internal VmRestoreSourceOptionalDevice(int sourceDeviceKey, string logicalId, VmRestoreOptionalDeviceKind kind, string controllerLogicalId, int? unitNumber, int? busNumber, VmRestoreSourceConnectable connectable, VmRestoreSourceOptionalBacking backing, bool? autoConnectDevices, bool? ehciEnabled, int? vendor, int? product, IEnumerable<string> families, IEnumerable<string> speeds, bool yieldOnPoll) {
            SourceDeviceKey = sourceDeviceKey;
            LogicalId = logicalId ?? string.Empty;
            Kind = kind;
            ControllerLogicalId = controllerLogicalId ?? string.Empty;
            UnitNumber = unitNumber;
            BusNumber = busNumber;
            Connectable = connectable;
            Backing = backing;
            AutoConnectDevices = autoConnectDevices;
            EhciEnabled = ehciEnabled;
            Vendor = vendor;
            Product = product;
            // Families and Speeds are each copied into their own read-only list, empty when the
            // argument is null.
            Families = (families ?? Enumerable.Empty<string>()).ToList().AsReadOnly();
            Speeds = (speeds ?? Enumerable.Empty<string>()).ToList().AsReadOnly();
            YieldOnPoll = yieldOnPoll;
        }

        internal int SourceDeviceKey { get; }

        internal string LogicalId { get; }

        internal VmRestoreOptionalDeviceKind Kind { get; }

        internal string ControllerLogicalId { get; }

        internal int? UnitNumber { get; }

        internal int? BusNumber { get; }

        internal VmRestoreSourceConnectable Connectable { get; }

        internal VmRestoreSourceOptionalBacking Backing { get; }

        internal bool? AutoConnectDevices { get; }

        internal bool? EhciEnabled { get; }

        internal int? Vendor { get; }

        internal int? Product { get; }

        internal IList<string> Families { get; }

        internal IList<string> Speeds { get; }

        /// <summary>
        /// Stored as a plain bool, so unlike the nullable settings above it always has a value,
        /// false by default in the caller's choice.
        /// </summary>
        internal bool YieldOnPoll { get; }
    }

    internal sealed class VmRestoreSourceOptionalBacking {
        /// <summary>
        /// Kind selects the backing type; each string field becomes empty when null, so fields that
        /// do not apply to that kind read as empty.
        /// </summary>
        internal VmRestoreSourceOptionalBacking(VmRestoreSourceBackingKind kind, string deviceName, string fileName, string pipeName, string endpoint, string serviceUri, string direction, string proxyUri, string hostName, bool? useAutoDetect, bool? noRxLoss) {
            Kind = kind;
            DeviceName = deviceName ?? string.Empty;
            FileName = fileName ?? string.Empty;
            PipeName = pipeName ?? string.Empty;
            Endpoint = endpoint ?? string.Empty;
            ServiceUri = serviceUri ?? string.Empty;
            Direction = direction ?? string.Empty;
            ProxyUri = proxyUri ?? string.Empty;
            HostName = hostName ?? string.Empty;
            UseAutoDetect = useAutoDetect;
            NoRxLoss = noRxLoss;
        }

        internal VmRestoreSourceBackingKind Kind { get; }

        internal string DeviceName { get; }

        internal string FileName { get; }

        internal string PipeName { get; }

        internal string Endpoint { get; }

        internal string ServiceUri { get; }

        internal string Direction { get; }

        internal string ProxyUri { get; }

        internal string HostName { get; }

        /// <summary>
        /// Nullable so that an unset option stays distinguishable from an explicit false.
        /// </summary>
        internal bool? UseAutoDetect { get; }

        internal bool? NoRxLoss { get; }
    }

    internal sealed class VmRestoreSourceConnectable {
        /// <summary>
        /// Shared by network adapters, CD-ROMs and optional devices; the three flags are stored as
        /// given with no rules linking them.
        /// </summary>
        internal VmRestoreSourceConnectable(bool connected, bool startConnected, bool allowGuestControl) {
            Connected = connected;
            StartConnected = startConnected;
            AllowGuestControl = allowGuestControl;
        }

        internal bool Connected { get; }

        internal bool StartConnected { get; }

        internal bool AllowGuestControl { get; }
    }

    internal sealed class VmRestoreSourceDatastore {
        /// <summary>
        /// Only the name is kept, empty when null.
        /// </summary>
        internal VmRestoreSourceDatastore(string name) {
            Name = name ?? string.Empty;
        }

        internal string Name { get; }
    }

    internal sealed class VmRestoreSourceBootDevice {
        /// <summary>
        /// DeviceLogicalId names the device by its LogicalId; an empty value results when null is
        /// passed.
        /// </summary>
        internal VmRestoreSourceBootDevice(VmRestoreBootDeviceKind kind, string deviceLogicalId) {
            Kind = kind;
            DeviceLogicalId = deviceLogicalId ?? string.Empty;
        }

        internal VmRestoreBootDeviceKind Kind { get; }

        internal string DeviceLogicalId { get; }
    }
}
