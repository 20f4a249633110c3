/*
 * Turns a vSphere virtual machine configuration into a VmSnapshotConfigDocument, or into a failure
 * result carrying a code and a message. Normalize validates its input and then builds the
 * controller map first, because disks and CD-ROMs look up their controller's logical id in it.
 * Disks, networks and CD-ROMs are built before the boot order, which maps boot entries onto them.
 * Every list is put in a fixed sort order, so the result does not depend on the order of the
 * source device array. Datastore names are gathered from the bracketed prefix of the VM file path
 * and of the disk and ISO paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VMM65
{
    internal sealed class VmSnapshotConfigNormalizer
    {
        /// <summary>
        /// Returns on the first failure, checking in this order: no source, no hardware or device
        /// list, a repeated device key, and an eligible disk with no base path. Null vmMor and
        /// snapshotMor become empty strings. capturedAtUtc passes through ToUniversalTime, so a
        /// value whose Kind is Local or Unspecified is converted from local time before it is
        /// written in round-trip "o" format.
        /// </summary>
        internal VmSnapshotConfigResult Normalize(Vim25Api.VirtualMachineConfigInfo source, string vmMor, string snapshotMor, DateTime capturedAtUtc)
        {
            if (source == null)
            {
                return VmSnapshotConfigResult.Failed("snapshot-config-missing", "Snapshot virtual machine configuration is missing.");
            }

            if (source.hardware == null || source.hardware.device == null)
            {
                return VmSnapshotConfigResult.Failed("snapshot-config-hardware-missing", "Snapshot virtual hardware and devices are required.");
            }

            var devices = source.hardware.device;
            // Null entries are ignored, and the first key that occurs more than once is reported,
            // so keys 1000, 2000, 1000 fail with 1000. Later steps depend on this check: the
            // controller map would silently keep only the last duplicate, and the ToDictionary
            // calls in BuildBootOrder would throw on a repeated disk or network key.
            var duplicateKey = devices.Where(item => item != null).GroupBy(item => item.key).FirstOrDefault(group => group.Count() > 1);
            if (duplicateKey != null)
            {
                return VmSnapshotConfigResult.Failed("snapshot-config-duplicate-device-key", "Snapshot device key is duplicated: " + duplicateKey.Key.ToString());
            }

            var sourceControllers = new Dictionary<int, VmSnapshotController>();
            // Controllers that TryController does not map are left out of the map. Disks attached
            // to them then get an empty controller id and are marked controller-missing.
            foreach (var item in devices.OfType<Vim25Api.VirtualController>())
            {
                string family;
                string logicalId;
                int adapterType;
                if (!TryController(item, out family, out logicalId, out adapterType))
                {
                    continue;
                }
                sourceControllers[item.key] = new VmSnapshotController
                {
                    SourceDeviceKey = item.key,
                    LogicalId = logicalId,
                    Family = family,
                    BusNumber = item.busNumber,
                    VddkAdapterType = adapterType
                };
            }

            // Sorting by family, then bus, then key gives a stable controller order whatever order
            // the devices arrive in.
            var controllers = sourceControllers.Values
                .OrderBy(item => item.Family, StringComparer.Ordinal)
                .ThenBy(item => item.BusNumber)
                .ThenBy(item => item.SourceDeviceKey)
                .ToList();

            var disks = BuildDisks(devices, sourceControllers);
            // Only eligible disks must have a resolved base path. An ineligible disk with an empty
            // path does not fail the whole normalization.
            var invalidBase = disks.FirstOrDefault(disk => disk.BackupEligible && string.IsNullOrEmpty(disk.BaseDiskPath));
            if (invalidBase != null)
            {
                return VmSnapshotConfigResult.Failed("snapshot-config-base-disk-path-invalid", "Snapshot disk base path is invalid for device key: " + invalidBase.SourceDeviceKey.ToString());
            }

            var networks = BuildNetworks(devices);
            var cdroms = BuildCdroms(devices, sourceControllers);
            var usb = BuildUsb(devices);
            var bootOrder = BuildBootOrder(source.bootOptions, disks, networks, cdroms);
            // The set compares case-insensitively and keeps the spelling it sees first, so "[DS1]"
            // and "[ds1]" yield one entry. The VM file path is added first, so its spelling wins.
            var datastores = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddDatastore(datastores, source.files == null ? string.Empty : source.files.vmPathName);
            foreach (var disk in disks) { AddDatastore(datastores, disk.SourcePath); }
            foreach (var cdrom in cdroms) { AddDatastore(datastores, cdrom.BackingPath); }

            // CbtState has three values: Unknown when the specified flag is false, otherwise
            // Enabled or Disabled. The NVRAM backup path list always starts empty.
            var value = new VmSnapshotConfigDocument
            {
                CbtState = source.changeTrackingEnabledSpecified ? (source.changeTrackingEnabled ? EsxiCbtState.Enabled : EsxiCbtState.Disabled).ToString() : EsxiCbtState.Unknown.ToString(),
                SchemaVersion = "vmbackup.snapshot-config.v2",
                Capture = new VmSnapshotCapture { CapturedAtUtc = capturedAtUtc.ToUniversalTime().ToString("o"), VmMor = vmMor ?? string.Empty, SnapshotMor = snapshotMor ?? string.Empty },
                LegacyArtifact = new VmSnapshotLegacyArtifact { RelativePath = "config.aci", Format = "dotnet-binaryformatter-v1" },
                Identity = new VmSnapshotIdentity { Name = source.name ?? string.Empty, Uuid = source.uuid ?? string.Empty, InstanceUuid = source.instanceUuid ?? string.Empty, GuestId = source.guestId ?? string.Empty },
                Compatibility = BuildCompatibility(source, devices),
                Compute = BuildCompute(source.hardware),
                Controllers = controllers,
                Disks = disks,
                Networks = networks,
                Cdroms = cdroms,
                Usb = usb,
                BootOrder = bootOrder,
                Nvram = new VmSnapshotNvram { SourceVmPath = source.files == null ? string.Empty : source.files.vmPathName ?? string.Empty, BackupRelativePaths = new List<string>() },
                Datastores = datastores.OrderBy(item => item, StringComparer.OrdinalIgnoreCase).Select(item => new VmSnapshotDatastore { Name = item }).ToList()
            };
            // This runs only after every section is filled in, so it receives the complete
            // document.
            VmBackupCbtBaselineStore.ApplyPreparation(value, true);
            return VmSnapshotConfigResult.Succeeded(value);
        }

        /// <summary>
        /// Each feature tag appears at most once. A non-null keyId adds "encryption". A PCI
        /// passthrough device adds "vgpu" for a VMIOP backing and "passthrough" otherwise, and
        /// SR-IOV NICs and SCSI passthrough add "passthrough". Remaining devices are matched by
        /// type name. The output is in ordinal order, so two passthrough devices plus a TPM give
        /// ["passthrough", "vtpm"].
        /// </summary>
        private static VmSnapshotCompatibility BuildCompatibility(Vim25Api.VirtualMachineConfigInfo source, IEnumerable<Vim25Api.VirtualDevice> devices)
        {
            var unsupported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (source.keyId != null) unsupported.Add("encryption");
            foreach (var device in devices.Where(item => item != null))
            {
                var passthrough = device as Vim25Api.VirtualPCIPassthrough;
                // The continue stops a passthrough device from also being tested against the
                // type-name rules below.
                if (passthrough != null) { unsupported.Add(passthrough.backing is Vim25Api.VirtualPCIPassthroughVmiopBackingInfo ? "vgpu" : "passthrough"); continue; }
                if (device is Vim25Api.VirtualSriovEthernetCard || device is Vim25Api.VirtualSCSIPassthrough) { unsupported.Add("passthrough"); continue; }
                var name = device.GetType().Name;
                // This matches a substring of the runtime class name, ignoring case, so any device
                // class whose name contains TPM, NVDIMM or PMem is tagged.
                if (name.IndexOf("TPM", StringComparison.OrdinalIgnoreCase) >= 0) unsupported.Add("vtpm");
                else if (name.IndexOf("NVDIMM", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("PMem", StringComparison.OrdinalIgnoreCase) >= 0) unsupported.Add("pmem");
            }
            var value = new VmSnapshotCompatibility
            {
                HardwareVersion = source.version ?? string.Empty,
                Firmware = source.firmware ?? string.Empty,
                SecureBootEnabled = source.bootOptions != null && source.bootOptions.efiSecureBootEnabledSpecified && source.bootOptions.efiSecureBootEnabled,
                RequiredUnsupportedFeatures = unsupported.OrderBy(item => item, StringComparer.Ordinal).ToList()
            };
            return value;
        }

        private static VmSnapshotCompute BuildCompute(Vim25Api.VirtualHardware hardware)
        {
            // Normalize has already rejected a null hardware object. When cores per socket is
            // unspecified or not positive, it becomes 1.
            return new VmSnapshotCompute { CpuCount = hardware.numCPU, CoresPerSocket = hardware.numCoresPerSocketSpecified && hardware.numCoresPerSocket > 0 ? hardware.numCoresPerSocket : 1, MemoryMegabytes = hardware.memoryMB };
        }

        private static IList<VmSnapshotDisk> BuildDisks(IEnumerable<Vim25Api.VirtualDevice> devices, IDictionary<int, VmSnapshotController> controllers)
        {
            var collected = new List<VmSnapshotDisk>();
            var pathResolver = new VmSnapshotDiskPathResolver();
            foreach (var disk in devices.OfType<Vim25Api.VirtualDisk>())
            {
                VmSnapshotController controller;
                // A controller key that is not in the map leaves the controller null.
                controllers.TryGetValue(disk.controllerKey, out controller);
                // An unspecified unit number becomes -1. The size is multiplied in checked
                // context, so an overflow throws OverflowException instead of wrapping; 10485760
                // KB gives 10737418240 bytes. The fields start empty and eligible, and the backing
                // branches below fill them in.
                var value = new VmSnapshotDisk
                {
                    ConfigDiskId = VmRestoreLogicalId.DiskFromSourceKey(disk.key),
                    SourceDeviceKey = disk.key,
                    ControllerLogicalId = controller == null ? string.Empty : controller.LogicalId,
                    UnitNumber = disk.unitNumberSpecified ? disk.unitNumber : -1,
                    CapacityBytes = checked(disk.capacityInKB * 1024L),
                    Uuid = string.Empty,
                    BackingObjectId = string.Empty,
                    SourcePath = string.Empty,
                    BaseDiskPath = string.Empty,
                    DiskMode = string.Empty,
                    BackingKind = string.Empty,
                    ProvisioningFormat = string.Empty,
                    BackupEligible = true,
                    IneligibleReason = string.Empty
                };
                // Only flat-v2 and RDM-v1 backings are supported. ChangeId is copied as given and
                // may be null.
                var flat = disk.backing as Vim25Api.VirtualDiskFlatVer2BackingInfo;
                var rdm = disk.backing as Vim25Api.VirtualDiskRawDiskMappingVer1BackingInfo;
                if (flat != null)
                {
                    value.ChangeId = flat.changeId;
                    value.Uuid = flat.uuid ?? string.Empty;
                    value.BackingObjectId = flat.backingObjectId ?? string.Empty;
                    value.SourcePath = flat.fileName ?? string.Empty;
                    value.DiskMode = flat.diskMode ?? string.Empty;
                    value.BackingKind = "flat-v2";
                    value.ProvisioningFormat = ProvisioningFormat(flat);
                }
                else if (rdm != null)
                {
                    value.ChangeId = rdm.changeId;
                    value.Uuid = rdm.uuid ?? string.Empty;
                    value.BackingObjectId = rdm.backingObjectId ?? string.Empty;
                    value.SourcePath = rdm.fileName ?? string.Empty;
                    value.DiskMode = rdm.diskMode ?? string.Empty;
                    value.BackingKind = "rdm-v1";
                    // For RDM disks this field holds the compatibility mode rather than a thin or
                    // thick format.
                    value.ProvisioningFormat = rdm.compatibilityMode ?? string.Empty;
                }
                else
                {
                    // Any other backing, including none, makes the disk ineligible, and the reason
                    // names the backing type.
                    value.BackingKind = disk.backing == null ? "none" : disk.backing.GetType().Name;
                    value.BackupEligible = false;
                    value.IneligibleReason = "unsupported-backing:" + value.BackingKind;
                }

                // A disk ends up with only one reason. An unsupported-backing reason is kept
                // because its DiskMode is empty and so never counts as independent. A missing
                // controller takes precedence over independent mode, so an independent disk with
                // no controller is reported as controller-missing.
                if (controller == null && value.BackupEligible)
                {
                    value.BackupEligible = false;
                    value.IneligibleReason = "controller-missing";
                }
                else if (IsIndependent(value.DiskMode))
                {
                    value.BackupEligible = false;
                    value.IneligibleReason = "independent-disk";
                }

                // The base path is resolved even for ineligible flat and RDM disks. A failed
                // resolution leaves it empty, which Normalize rejects only for eligible disks.
                if (flat != null || rdm != null)
                {
                    var pathResolution = pathResolver.ResolveBaseDiskPath(value.SourcePath);
                    if (pathResolution.Success) value.BaseDiskPath = pathResolution.Value;
                }
                collected.Add(value);
            }

            // Ordinal order on the controller id places controller-less disks (empty id) first,
            // and a unit of -1 sorts ahead of unit 0.
            IList<VmSnapshotDisk> orderedDisks = collected.OrderBy(item => item.ControllerLogicalId, StringComparer.Ordinal).ThenBy(item => item.UnitNumber).ThenBy(item => item.SourceDeviceKey).ToList();
            return orderedDisks;
        }

        private static IList<VmSnapshotNetwork> BuildNetworks(IEnumerable<Vim25Api.VirtualDevice> devices)
        {
            var collected = new List<VmSnapshotNetwork>();
            foreach (var network in devices.OfType<Vim25Api.VirtualEthernetCard>().OrderBy(item => item.key))
            {
                // The backing kind defaults to "none" with empty names. A missing connectable
                // object makes both connection flags false.
                var value = new VmSnapshotNetwork
                {
                    SourceDeviceKey = network.key,
                    LogicalId = VmRestoreLogicalId.NetworkFromSourceKey(network.key),
                    AdapterType = AdapterType(network),
                    MacAddress = network.macAddress ?? string.Empty,
                    BackingKind = "none",
                    NetworkName = string.Empty,
                    SwitchUuid = string.Empty,
                    PortgroupKey = string.Empty,
                    Connected = network.connectable != null && network.connectable.connected,
                    StartConnected = network.connectable != null && network.connectable.startConnected
                };
                var standard = network.backing as Vim25Api.VirtualEthernetCardNetworkBackingInfo;
                var distributed = network.backing as Vim25Api.VirtualEthernetCardDistributedVirtualPortBackingInfo;
                if (standard != null) { value.BackingKind = "standard"; value.NetworkName = standard.deviceName ?? string.Empty; }
                else if (distributed != null && distributed.port != null) { value.BackingKind = "distributed"; value.SwitchUuid = distributed.port.switchUuid ?? string.Empty; value.PortgroupKey = distributed.port.portgroupKey ?? string.Empty; }
                collected.Add(value);
            }
            return collected;
        }

        /// <summary>
        /// CD-ROMs are sorted by the ordinal string order of their LogicalId, not by device key.
        /// BuildBootOrder treats the first of them as the boot CD-ROM.
        /// </summary>
        private static IList<VmSnapshotCdrom> BuildCdroms(IEnumerable<Vim25Api.VirtualDevice> devices, IDictionary<int, VmSnapshotController> controllers)
        {
            var collected = new List<VmSnapshotCdrom>();
            foreach (var cdrom in devices.OfType<Vim25Api.VirtualCdrom>())
            {
                VmSnapshotController controller;
                controllers.TryGetValue(cdrom.controllerKey, out controller);
                var iso = cdrom.backing as Vim25Api.VirtualCdromIsoBackingInfo;
                collected.Add(new VmSnapshotCdrom
                {
                    SourceDeviceKey = cdrom.key,
                    ControllerLogicalId = controller == null ? string.Empty : controller.LogicalId,
                    UnitNumber = cdrom.unitNumberSpecified ? cdrom.unitNumber : -1,
                    LogicalId = VmRestoreLogicalId.CdromFromSourceKey(cdrom.key),
                    BackingPath = iso == null ? string.Empty : iso.fileName ?? string.Empty,
                    Connected = cdrom.connectable != null && cdrom.connectable.connected,
                    StartConnected = cdrom.connectable != null && cdrom.connectable.startConnected
                });
            }

            IList<VmSnapshotCdrom> orderedCdroms = collected.OrderBy(item => item.LogicalId, StringComparer.Ordinal).ToList();
            return orderedCdroms;
        }

        private static IList<VmSnapshotUsbDevice> BuildUsb(IEnumerable<Vim25Api.VirtualDevice> devices)
        {
            // The `is` tests are false for null entries, so nulls are dropped. The result holds
            // USB controllers, xHCI controllers and USB devices in device-key order.
            var selected = devices.Where(item => item is Vim25Api.VirtualUSBController || item is Vim25Api.VirtualUSBXHCIController || item is Vim25Api.VirtualUSB).OrderBy(item => item.key).ToList();
            var logicalIds = new Dictionary<int, string>();
            // All logical ids are registered before any item is built, so a device can refer to
            // its controller's id.
            foreach (var device in selected)
            {
                logicalIds[device.key] = VmRestoreLogicalId.OptionalFromSourceKey(device.key);
            }
            // The Kind tests run in this order and the first match wins. A controllerKey that is
            // unspecified or not among the selected USB devices gives an empty
            // ControllerLogicalId.
            IList<VmSnapshotUsbDevice> value = selected.Select(source => new VmSnapshotUsbDevice
            {
                SourceDeviceKey = source.key,
                LogicalId = logicalIds[source.key],
                Kind = source is Vim25Api.VirtualUSB ? "device" : source is Vim25Api.VirtualUSBXHCIController ? "xhci-controller" : "controller",
                ControllerLogicalId = source.controllerKeySpecified && logicalIds.ContainsKey(source.controllerKey) ? logicalIds[source.controllerKey] : string.Empty
            }).ToList();
            return value;
        }

        /// <summary>
        /// Returns an empty list when there are no boot options or no boot order. Boot entries are
        /// translated into logical ids from the lists already built, and entries whose device key
        /// is unknown are dropped.
        /// </summary>
        private static IList<VmSnapshotBootDevice> BuildBootOrder(Vim25Api.VirtualMachineBootOptions options, IEnumerable<VmSnapshotDisk> disks, IEnumerable<VmSnapshotNetwork> networks, IEnumerable<VmSnapshotCdrom> cdroms)
        {
            var boot = new List<VmSnapshotBootDevice>();
            if (options == null || options.bootOrder == null) return boot;
            // The duplicate-key check in Normalize keeps these ToDictionary calls from throwing.
            var diskByKey = disks.ToDictionary(item => item.SourceDeviceKey, item => item.ConfigDiskId);
            var networkByKey = networks.ToDictionary(item => item.SourceDeviceKey, item => item.LogicalId);
            foreach (var item in options.bootOrder)
            {
                var disk = item as Vim25Api.VirtualMachineBootOptionsBootableDiskDevice;
                var network = item as Vim25Api.VirtualMachineBootOptionsBootableEthernetDevice;
                if (disk != null && diskByKey.ContainsKey(disk.deviceKey))
                {
                    boot.Add(new VmSnapshotBootDevice { Kind = "disk", DeviceLogicalId = diskByKey[disk.deviceKey] });
                }
                else if (network != null && networkByKey.ContainsKey(network.deviceKey))
                {
                    boot.Add(new VmSnapshotBootDevice { Kind = "network", DeviceLogicalId = networkByKey[network.deviceKey] });
                }
                else if (item is Vim25Api.VirtualMachineBootOptionsBootableCdromDevice)
                {
                    var cdrom = cdroms.FirstOrDefault();
                    if (cdrom != null)
                    {
                        boot.Add(new VmSnapshotBootDevice { Kind = "cdrom", DeviceLogicalId = cdrom.LogicalId });
                    }
                }
            }
            return boot;
        }

        /// <summary>
        /// Controller types that VmRestoreControllerTypeMap cannot map return false with empty
        /// outputs and adapter type 0. Otherwise the family name, the VDDK adapter type and the
        /// logical id are all derived from the mapped family and the key.
        /// </summary>
        private static bool TryController(Vim25Api.VirtualController source, out string family, out string logicalId, out int adapterType)
        {
            VmRestoreControllerFamily restoreFamily;
            if (!VmRestoreControllerTypeMap.TryFromSdkDevice(source, out restoreFamily))
            {
                family = string.Empty;
                logicalId = string.Empty;
                adapterType = 0;
                return false;
            }

            family = VmRestoreControllerTypeMap.ToSnapshotFamilyName(restoreFamily);
            adapterType = VmRestoreControllerTypeMap.ToVddkAdapterType(restoreFamily);
            logicalId = VmRestoreLogicalId.ControllerFromSourceKey(source.key);
            return true;
        }

        private static string AdapterType(Vim25Api.VirtualEthernetCard source)
        {
            // The checks run in this order and the first match wins. Any unlisted card type is
            // still recorded, with an "unsupported:" prefix followed by its class name.
            if (source is Vim25Api.VirtualVmxnet3) return "vmxnet3";
            if (source is Vim25Api.VirtualVmxnet2) return "vmxnet2";
            if (source is Vim25Api.VirtualVmxnet) return "vmxnet";
            if (source is Vim25Api.VirtualE1000e) return "e1000e";
            if (source is Vim25Api.VirtualE1000) return "e1000";
            return "unsupported:" + source.GetType().Name;
        }

        /// <summary>
        /// Thin wins when both flags are set. When neither flag is specified, the result is
        /// "zeroedthick".
        /// </summary>
        private static string ProvisioningFormat(Vim25Api.VirtualDiskFlatVer2BackingInfo backing)
        {
            if (backing.thinProvisionedSpecified && backing.thinProvisioned)
            {
                return "thin";
            }
            if (backing.eagerlyScrubSpecified && backing.eagerlyScrub)
            {
                return "eagerzeroedthick";
            }
            return "zeroedthick";
        }

        private static bool IsIndependent(string diskMode)
        {
            // Both modes are compared exactly, ignoring case. An empty mode, as set for
            // unsupported backings, is not independent.
            return string.Equals(diskMode, "independent_persistent", StringComparison.OrdinalIgnoreCase) || string.Equals(diskMode, "independent_nonpersistent", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Takes the text between the first '[' and the next ']', trimmed, so "[datastore1]
        /// vm/vm.vmx" gives "datastore1". Paths with no brackets, with "[]", or with only
        /// whitespace inside the brackets add nothing.
        /// </summary>
        private static void AddDatastore(ISet<string> datastores, string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            var start = path.IndexOf('[');
            var end = start < 0 ? -1 : path.IndexOf(']', start + 1);
            if (start < 0 || end <= start + 1) return;
            var name = path.Substring(start + 1, end - start - 1).Trim();
            if (name.Length > 0) datastores.Add(name);
        }
    }
}
