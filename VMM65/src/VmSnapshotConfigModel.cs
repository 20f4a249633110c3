/*
 * Plain data model for a VM snapshot configuration document, plus a result wrapper for producing
 * one. The document root holds capture details, identity, compatibility, compute sizing, NVRAM
 * paths, and lists of controllers, disks, networks, CD-ROMs, USB devices, boot entries and
 * datastores. Device entries carry string logical ids, and disks, CD-ROMs and USB devices name
 * their controller through ControllerLogicalId. Constructors create the nested objects and lists,
 * so a new document can be filled in without null checks, though the public setters can still
 * replace any of them with null.
 */
using System.Collections.Generic;

namespace VMM65
{
    /// <summary>
    /// Root of the snapshot configuration; a new instance starts at the v2 schema string with empty
    /// collections and default nested objects.
    /// </summary>
    internal sealed class VmSnapshotConfigDocument
    {
        /// <summary>
        /// IsSupportedSchema accepts only these two exact strings.
        /// </summary>
        internal const string LegacySchema = "vmbackup.snapshot-config.v1";
        internal const string CurrentSchema = "vmbackup.snapshot-config.v2";

        /// <summary>
        /// SchemaVersion is set here, so a document built in code always claims the current schema
        /// until a caller overwrites it.
        /// </summary>
        internal VmSnapshotConfigDocument()
        {
            SchemaVersion = CurrentSchema;
            Capture = new VmSnapshotCapture();
            LegacyArtifact = new VmSnapshotLegacyArtifact();
            Identity = new VmSnapshotIdentity();
            Compatibility = new VmSnapshotCompatibility();
            Compute = new VmSnapshotCompute();
            Controllers = new List<VmSnapshotController>();
            Disks = new List<VmSnapshotDisk>();
            Networks = new List<VmSnapshotNetwork>();
            Cdroms = new List<VmSnapshotCdrom>();
            Usb = new List<VmSnapshotUsbDevice>();
            BootOrder = new List<VmSnapshotBootDevice>();
            Nvram = new VmSnapshotNvram();
            Datastores = new List<VmSnapshotDatastore>();
        }

        /// <summary>
        /// CbtState and CbtBaselineValid sit at document level, while each disk has its own
        /// CbtBaselineValid and ChangeId; nothing in this class keeps the two levels in step.
        /// </summary>
        public string CbtState { get; set; }
        public bool CbtBaselineValid { get; set; }
        public string SchemaVersion { get; set; }
        public VmSnapshotCapture Capture { get; set; }
        public VmSnapshotLegacyArtifact LegacyArtifact { get; set; }
        public VmSnapshotIdentity Identity { get; set; }
        public VmSnapshotCompatibility Compatibility { get; set; }
        public VmSnapshotCompute Compute { get; set; }
        public IList<VmSnapshotController> Controllers { get; set; }
        public IList<VmSnapshotDisk> Disks { get; set; }
        public IList<VmSnapshotNetwork> Networks { get; set; }
        public IList<VmSnapshotCdrom> Cdroms { get; set; }
        public IList<VmSnapshotUsbDevice> Usb { get; set; }
        public IList<VmSnapshotBootDevice> BootOrder { get; set; }
        public VmSnapshotNvram Nvram { get; set; }
        public IList<VmSnapshotDatastore> Datastores { get; set; }

        internal static bool IsSupportedSchema(string schemaVersion)
        {
            // The comparison is ordinal and case-sensitive, so null, blank or differently cased
            // strings return false.
            return string.Equals(schemaVersion, LegacySchema, System.StringComparison.Ordinal)
                || string.Equals(schemaVersion, CurrentSchema, System.StringComparison.Ordinal);
        }
    }

    internal sealed class VmSnapshotCapture
    {
        public string CapturedAtUtc { get; set; }
        public string VmMor { get; set; }
        public string SnapshotMor { get; set; }
    }

    internal sealed class VmSnapshotLegacyArtifact
    {
        public string RelativePath { get; set; }
        public string Format { get; set; }
    }

    internal sealed class VmSnapshotIdentity
    {
        public string Name { get; set; }
        public string Uuid { get; set; }
        public string InstanceUuid { get; set; }
        public string GuestId { get; set; }
    }

    /// <summary>
    /// RequiredUnsupportedFeatures starts as an empty list so features can be appended directly.
    /// </summary>
    internal sealed class VmSnapshotCompatibility
    {
        internal VmSnapshotCompatibility()
        {
            RequiredUnsupportedFeatures = new List<string>();
        }

        public string HardwareVersion { get; set; }
        public string Firmware { get; set; }
        public bool SecureBootEnabled { get; set; }
        public IList<string> RequiredUnsupportedFeatures { get; set; }
    }

    internal sealed class VmSnapshotCompute
    {
        /// <summary>
        /// CPU and core counts are plain ints, and memory is held in megabytes as a long; no range
        /// checks are made here.
        /// </summary>
        public int CpuCount { get; set; }
        public int CoresPerSocket { get; set; }
        public long MemoryMegabytes { get; set; }
    }

    /// <summary>
    /// SourceDeviceKey holds an integer key, while LogicalId is the string that ControllerLogicalId
    /// in disk, CD-ROM and USB entries can match.
    /// </summary>
    internal sealed class VmSnapshotController
    {
        public int SourceDeviceKey { get; set; }
        public string LogicalId { get; set; }
        public string Family { get; set; }
        public int BusNumber { get; set; }
        public int VddkAdapterType { get; set; }
    }

    /// <summary>
    /// One disk entry. SourcePath and BaseDiskPath are separate fields, CapacityBytes is a long so
    /// large disks fit, and BackupEligible is paired with IneligibleReason.
    /// </summary>
    internal sealed class VmSnapshotDisk
    {
        public string ChangeId { get; set; }
        public bool CbtBaselineValid { get; set; }
        public string ConfigDiskId { get; set; }
        public int SourceDeviceKey { get; set; }
        public string ControllerLogicalId { get; set; }
        public int UnitNumber { get; set; }
        public string Uuid { get; set; }
        public string BackingObjectId { get; set; }
        public string SourcePath { get; set; }
        public string BaseDiskPath { get; set; }
        public long CapacityBytes { get; set; }
        public string DiskMode { get; set; }
        public string BackingKind { get; set; }
        public string ProvisioningFormat { get; set; }
        public bool BackupEligible { get; set; }
        public string IneligibleReason { get; set; }
    }

    internal sealed class VmSnapshotNetwork
    {
        public int SourceDeviceKey { get; set; }
        public string LogicalId { get; set; }
        public string AdapterType { get; set; }
        public string MacAddress { get; set; }
        public string BackingKind { get; set; }
        public string NetworkName { get; set; }
        public string SwitchUuid { get; set; }
        public string PortgroupKey { get; set; }
        public bool Connected { get; set; }
        public bool StartConnected { get; set; }
    }

    internal sealed class VmSnapshotCdrom
    {
        public int SourceDeviceKey { get; set; }
        public string LogicalId { get; set; }
        public string ControllerLogicalId { get; set; }
        public int UnitNumber { get; set; }
        public string BackingPath { get; set; }
        public bool Connected { get; set; }
        public bool StartConnected { get; set; }
    }

    internal sealed class VmSnapshotUsbDevice
    {
        public int SourceDeviceKey { get; set; }
        public string LogicalId { get; set; }
        public string Kind { get; set; }
        public string ControllerLogicalId { get; set; }
    }

    /// <summary>
    /// A boot entry names a device by DeviceLogicalId instead of holding a reference, so its target
    /// is found by matching ids.
    /// </summary>
    internal sealed class VmSnapshotBootDevice
    {
        public string Kind { get; set; }
        public string DeviceLogicalId { get; set; }
    }

    /// <summary>
    /// BackupRelativePaths starts empty; one source path can map to several backup paths.
    /// </summary>
    internal sealed class VmSnapshotNvram
    {
        internal VmSnapshotNvram()
        {
            BackupRelativePaths = new List<string>();
        }

        public string SourceVmPath { get; set; }
        public IList<string> BackupRelativePaths { get; set; }
    }

    internal sealed class VmSnapshotDatastore
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// Instances come only from Succeeded or Failed, and every setter is private, so a result
    /// cannot change after it is created.
    /// </summary>
    internal sealed class VmSnapshotConfigResult
    {
        private VmSnapshotConfigResult()
        {
        }

        internal bool Success { get; private set; }
        internal VmSnapshotConfigDocument Document { get; private set; }
        internal string ErrorCode { get; private set; }
        internal string ErrorMessage { get; private set; }

        /// <summary>
        /// Error fields become empty strings rather than null; the document is stored as given.
        /// </summary>
        internal static VmSnapshotConfigResult Succeeded(
            VmSnapshotConfigDocument document)
        {
            return new VmSnapshotConfigResult
            {
                Success = true,
                Document = document,
                ErrorCode = string.Empty,
                ErrorMessage = string.Empty
            };
        }

        /// <summary>
        /// A null code or message becomes an empty string, so callers can read both without null
        /// checks; Document is null.
        /// </summary>
        internal static VmSnapshotConfigResult Failed(
            string code,
            string message)
        {
            return new VmSnapshotConfigResult
            {
                Success = false,
                Document = null,
                ErrorCode = code ?? string.Empty,
                ErrorMessage = message ?? string.Empty
            };
        }
    }
}
