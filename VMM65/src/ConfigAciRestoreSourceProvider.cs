/*
 * Turns a vSphere virtual machine configuration into a restore source snapshot of identity,
 * compute, firmware, boot settings, controllers, disks, network adapters, CD-ROMs, optional
 * devices and datastore names. Load runs the readers in a fixed order, and they share one
 * dictionary from source device key to logical ID: controllers are entered first, then disks,
 * networks, CD-ROMs and optional devices add their own entries, and boot order resolution reads
 * them back. Any check that finds a fatal problem returns a failed result at once, carrying the
 * warnings gathered so far. Problems that are not fatal only add a warning and skip the device.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VMM65
{
    /// <summary>
    /// Implements IVmRestoreSourceProvider over a configuration object held in memory. Every call
    /// to Load rebuilds the snapshot from that object.
    /// </summary>
    internal sealed class ConfigAciRestoreSourceProvider : IVmRestoreSourceProvider
    {
        /// <summary>
        /// May be null. Load checks it before any reader touches it.
        /// </summary>
        private readonly Vim25Api.VirtualMachineConfigInfo _config;

        /// <summary>
        /// Stores the configuration without validating it, so a missing configuration is reported
        /// by Load as a failed result.
        /// </summary>
        internal ConfigAciRestoreSourceProvider(Vim25Api.VirtualMachineConfigInfo config)
        {
            _config = config;
        }

        /// <summary>
        /// Returns either a success holding the snapshot and any warnings, or the first failure
        /// found. Controllers must be read before disks and CD-ROMs, because those readers resolve
        /// controllerKey against the controllers dictionary. All device readers must finish before
        /// the identity, slot and boot order checks run, because those checks work on the lists and
        /// key map the readers build.
        /// </summary>
        public VmRestoreSourceSnapshotLoadResult Load()
        {
            // One list collects warnings for the whole load. Every reader and every Failed call
            // receives it, so a failure result still reports earlier warnings.
            List<VmRestoreHardwarePlanDiagnostic> warnings = new List<VmRestoreHardwarePlanDiagnostic>();
            if (_config == null)
            {
                return Failed("restore-source-config-missing", "config.aci does not contain a virtual machine configuration.", warnings);
            }

            if (_config.hardware == null || _config.hardware.device == null)
            {
                return Failed("restore-source-hardware-missing", "Restore source hardware and devices are required.", warnings);
            }

            Vim25Api.VirtualDevice[] devices = _config.hardware.device;
            // Null entries are skipped, and the first key that appears more than once is reported.
            // For example, keys 1000, 2000, 1000 give a group for 1000 with two items, and the
            // load fails naming 1000. Because keys are unique from here on, the deviceIds.Add
            // calls in the readers do not collide between different devices.
            IGrouping<int, Vim25Api.VirtualDevice> duplicateKey = devices
                .Where(item => item != null)
                .GroupBy(item => item.key)
                .FirstOrDefault(group => group.Count() > 1);
            if (duplicateKey != null)
            {
                return Failed("restore-source-device-key-duplicate", "Restore source device key is duplicated: " + duplicateKey.Key, warnings);
            }

            Dictionary<int, VmRestoreSourceController> controllers = new Dictionary<int, VmRestoreSourceController>();
            // Keys of controllers that some disk references. An unmappable controller is fatal
            // only if its key is in this set.
            HashSet<int> diskControllerKeys = new HashSet<int>(devices
                .OfType<Vim25Api.VirtualDisk>()
                .Select(item => item.controllerKey));
            // Controllers classed as optional are left for ReadOptionalDevices. Sorting by key
            // makes warning order and dictionary insertion repeatable.
            foreach (Vim25Api.VirtualController controller in devices.OfType<Vim25Api.VirtualController>()
                .Where(item => !VmRestoreOptionalDevice.IsOptional(item))
                .OrderBy(item => item.key))
            {
                VmRestoreControllerFamily family;
                if (!VmRestoreControllerTypeMap.TryFromSdkDevice(controller, out family))
                {
                    if (diskControllerKeys.Contains(controller.key))
                    {
                        return Failed("restore-source-controller-unsupported", "Required disk controller cannot be mapped: " + controller.GetType().Name, warnings);
                    }

                    warnings.Add(new VmRestoreHardwarePlanDiagnostic("restore-source-controller-ignored", "Non-disk controller was ignored: " + controller.GetType().Name));
                    continue;
                }

                // The key check comes after the family mapping, so an unmappable non-disk
                // controller is only warned about even if its key is not positive.
                if (controller.key <= 0)
                {
                    return Failed("restore-source-device-key-invalid", "Restore source controller key must be positive.", warnings);
                }

                controllers.Add(controller.key, new VmRestoreSourceController(
                    controller.key,
                    VmRestoreLogicalId.ControllerFromSourceKey(controller.key),
                    family,
                    controller.busNumber,
                    VmRestoreControllerTypeMap.ToVddkAdapterType(family)));
            }

            // Seeded with controller logical IDs so optional devices can resolve a controllerKey
            // that points at a disk controller.
            Dictionary<int, string> deviceIds = new Dictionary<int, string>();
            foreach (VmRestoreSourceController controller in controllers.Values)
            {
                deviceIds.Add(controller.SourceDeviceKey, controller.LogicalId);
            }

            List<VmRestoreSourceDisk> disks = new List<VmRestoreSourceDisk>();
            List<VmRestoreSourceNetwork> networks = new List<VmRestoreSourceNetwork>();
            List<VmRestoreSourceCdrom> cdroms = new List<VmRestoreSourceCdrom>();
            List<VmRestoreSourceOptionalDevice> optionalDevices = new List<VmRestoreSourceOptionalDevice>();
            // Disk and network problems can fail the load. The CD-ROM and optional device readers
            // only add warnings.
            VmRestoreSourceSnapshotLoadResult diskFailure = ReadDisks(devices, controllers, deviceIds, disks, warnings);
            if (diskFailure != null)
            {
                return diskFailure;
            }

            VmRestoreSourceSnapshotLoadResult networkFailure = ReadNetworks(devices, deviceIds, networks, warnings);
            if (networkFailure != null)
            {
                return networkFailure;
            }

            // Must run before ReadOptionalDevices, because that reader adds to deviceIds too. It
            // also fills cdroms, which the slot check and the CD-ROM boot entries use.
            ReadCdroms(devices, controllers, deviceIds, cdroms, warnings);
            ReadOptionalDevices(devices, deviceIds, optionalDevices, warnings);
            WarnUnsupportedDevices(devices, warnings);
            // Checked only after every device kind has produced its logical ID, since the check
            // compares IDs across all kinds.
            VmRestoreSourceSnapshotLoadResult duplicateLogicalId = ValidateUniqueIdentities(disks, networks, cdroms, optionalDevices, warnings);
            if (duplicateLogicalId != null)
            {
                return duplicateLogicalId;
            }

            VmRestoreSourceSnapshotLoadResult slotFailure = ValidateSlots(disks, cdroms, warnings);
            if (slotFailure != null)
            {
                return slotFailure;
            }

            IList<VmRestoreSourceBootDevice> bootOrder;
            // bootOrder is assigned on every path, including failure, but it is used only when
            // bootFailure is null.
            VmRestoreSourceSnapshotLoadResult bootFailure = ReadBootOrder(_config.bootOptions, deviceIds, disks, networks, cdroms, warnings, out bootOrder);
            if (bootFailure != null)
            {
                return bootFailure;
            }

            // Empty when files or vmPathName is null. FileName and ReadDatastores then give an
            // empty name and add no datastore for the VM file.
            string vmxPath = _config.files == null ? string.Empty : _config.files.vmPathName ?? string.Empty;
            VmRestoreSourceSnapshot snapshot = new VmRestoreSourceSnapshot(
                new VmRestoreSourceIdentity(_config.uuid, _config.instanceUuid, _config.name, _config.guestId),
                ReadCompatibility(devices),
                new VmRestoreSourceCompute(_config.hardware.numCPU, _config.hardware.numCoresPerSocketSpecified && _config.hardware.numCoresPerSocket > 0 ? _config.hardware.numCoresPerSocket : 1, _config.hardware.memoryMB),
                ReadBoot(_config.bootOptions, bootOrder),
                new VmRestoreSourceFiles(
                    vmxPath,
                    string.Empty,
                    FileName(vmxPath),
                    null),
                controllers.Values.OrderBy(item => item.Family).ThenBy(item => item.BusNumber).ThenBy(item => item.SourceDeviceKey),
                disks.OrderBy(item => item.ControllerLogicalId, StringComparer.Ordinal).ThenBy(item => item.UnitNumber).ThenBy(item => item.SourceDeviceKey),
                networks.OrderBy(item => item.SourceDeviceKey),
                cdroms.OrderBy(item => item.SourceDeviceKey),
                optionalDevices.OrderBy(item => item.SourceDeviceKey),
                ReadDatastores(vmxPath, disks, cdroms),
                null);
            return VmRestoreSourceSnapshotLoadResult.Succeeded(snapshot, warnings);
        }

        /// <summary>
        /// Collects hardware feature tags in a case-insensitive set, so each tag appears at most
        /// once, and returns them sorted ordinally. Firmware is Efi only for a firmware string
        /// equal to "efi" ignoring case; null or any other value gives Bios. Secure boot counts
        /// only when it is both specified and true.
        /// </summary>
        private VmRestoreSourceCompatibility ReadCompatibility(IEnumerable<Vim25Api.VirtualDevice> devices)
        {
            HashSet<string> hardware = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Any non-null key ID marks the machine as encrypted, whatever its contents.
            if (_config.keyId != null)
            {
                hardware.Add("encryption");
            }

            foreach (Vim25Api.VirtualDevice device in devices.Where(item => item != null))
            {
                Vim25Api.VirtualPCIPassthrough pci = device as Vim25Api.VirtualPCIPassthrough;
                if (pci != null)
                {
                    // A PCI passthrough device with vmiop backing is tagged as vGPU. Any other PCI
                    // passthrough backing, including none, is tagged as plain passthrough.
                    hardware.Add(pci.backing is Vim25Api.VirtualPCIPassthroughVmiopBackingInfo ? "vgpu" : "passthrough");
                    continue;
                }

                if (device is Vim25Api.VirtualSriovEthernetCard || device is Vim25Api.VirtualSCSIPassthrough)
                {
                    hardware.Add("passthrough");
                    continue;
                }

                // TPM and persistent memory devices are found by matching substrings of the
                // runtime type name, ignoring case, not by type checks. So any type whose name
                // contains these substrings is tagged.
                string name = device.GetType().Name;
                if (name.IndexOf("TPM", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    hardware.Add("vtpm");
                }
                else if (name.IndexOf("NVDIMM", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("PMem", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    hardware.Add("pmem");
                }
            }

            return new VmRestoreSourceCompatibility(
                _config.version,
                string.Equals(_config.firmware, "efi", StringComparison.OrdinalIgnoreCase) ? VmRestoreFirmware.Efi : VmRestoreFirmware.Bios,
                _config.bootOptions != null && _config.bootOptions.efiSecureBootEnabledSpecified && _config.bootOptions.efiSecureBootEnabled,
                hardware.OrderBy(item => item, StringComparer.Ordinal));
        }

        /// <summary>
        /// Reads every VirtualDisk in key order. It fails on the first disk whose controller was
        /// not mapped, whose key is not positive, or whose backing is neither flat version 2 nor
        /// raw disk mapping version 1. Each accepted disk registers its logical ID in deviceIds for
        /// the boot order lookup. The controller check runs before the key check, so a disk with
        /// both problems reports the missing controller.
        /// </summary>
        private static VmRestoreSourceSnapshotLoadResult ReadDisks(IEnumerable<Vim25Api.VirtualDevice> devices, IDictionary<int, VmRestoreSourceController> controllers, IDictionary<int, string> deviceIds, ICollection<VmRestoreSourceDisk> result, IList<VmRestoreHardwarePlanDiagnostic> warnings)
        {
            foreach (Vim25Api.VirtualDisk disk in devices.OfType<Vim25Api.VirtualDisk>().OrderBy(item => item.key))
            {
                VmRestoreSourceController controller;
                if (!controllers.TryGetValue(disk.controllerKey, out controller))
                {
                    return Failed("restore-source-controller-missing", "Restore source disk references a missing controller: " + disk.key, warnings);
                }

                if (disk.key <= 0)
                {
                    return Failed("restore-source-device-key-invalid", "Restore source disk key must be positive.", warnings);
                }

                string uuid;
                string backingObjectId;
                string fileName;
                string diskMode;
                string format;
                Vim25Api.VirtualDiskFlatVer2BackingInfo flat = disk.backing as Vim25Api.VirtualDiskFlatVer2BackingInfo;
                Vim25Api.VirtualDiskRawDiskMappingVer1BackingInfo rawDisk = disk.backing as Vim25Api.VirtualDiskRawDiskMappingVer1BackingInfo;
                if (flat != null)
                {
                    uuid = flat.uuid ?? string.Empty;
                    backingObjectId = flat.backingObjectId ?? string.Empty;
                    fileName = flat.fileName ?? string.Empty;
                    diskMode = flat.diskMode ?? string.Empty;
                    // Flat disks report a provisioning format derived from their flags. Raw
                    // mappings report their compatibility mode string in the same field instead.
                    format = ProvisioningFormat(flat);
                }
                else if (rawDisk != null)
                {
                    uuid = rawDisk.uuid ?? string.Empty;
                    backingObjectId = rawDisk.backingObjectId ?? string.Empty;
                    fileName = rawDisk.fileName ?? string.Empty;
                    diskMode = rawDisk.diskMode ?? string.Empty;
                    format = rawDisk.compatibilityMode ?? string.Empty;
                }
                else
                {
                    return Failed("restore-source-disk-backing-unsupported", "Restore source disk backing is unsupported: " + disk.key, warnings);
                }

                string logicalId = VmRestoreLogicalId.DiskFromSourceKey(disk.key);
                deviceIds.Add(disk.key, logicalId);
                // A unit number that is not specified becomes -1. ValidateSlots treats -1 as a
                // real slot, so two such disks on one controller collide.
                result.Add(new VmRestoreSourceDisk(disk.key, logicalId, uuid, controller.LogicalId, disk.unitNumberSpecified ? disk.unitNumber : -1, backingObjectId, fileName, disk.capacityInKB, diskMode, format));
            }

            return null;
        }

        /// <summary>
        /// Reads every VirtualEthernetCard in key order. Adapters whose family cannot be mapped are
        /// warned about and get no deviceIds entry, so a boot entry pointing at them is later
        /// ignored with a warning. A key that is not positive fails the load, but only for adapters
        /// that did map.
        /// </summary>
        private static VmRestoreSourceSnapshotLoadResult ReadNetworks(IEnumerable<Vim25Api.VirtualDevice> devices, IDictionary<int, string> deviceIds, ICollection<VmRestoreSourceNetwork> result, IList<VmRestoreHardwarePlanDiagnostic> warnings)
        {
            foreach (Vim25Api.VirtualEthernetCard nic in devices.OfType<Vim25Api.VirtualEthernetCard>().OrderBy(item => item.key))
            {
                VmRestoreNetworkAdapterFamily family;
                if (!VmRestoreNetworkAdapterTypeMap.TryFromSdkDevice(nic, out family))
                {
                    warnings.Add(new VmRestoreHardwarePlanDiagnostic("restore-source-network-unsupported", "Restore source network adapter was ignored: " + nic.GetType().Name));
                    continue;
                }

                if (nic.key <= 0)
                {
                    return Failed("restore-source-device-key-invalid", "Restore source network key must be positive.", warnings);
                }

                // Backing type stays "none" for any other backing type and for a distributed
                // backing without port details. In those cases port, switch and portgroup stay
                // empty.
                string backingType = "none";
                string port = string.Empty;
                string switchUuid = string.Empty;
                string portgroupKey = string.Empty;
                Vim25Api.VirtualEthernetCardNetworkBackingInfo standard = nic.backing as Vim25Api.VirtualEthernetCardNetworkBackingInfo;
                Vim25Api.VirtualEthernetCardDistributedVirtualPortBackingInfo distributed = nic.backing as Vim25Api.VirtualEthernetCardDistributedVirtualPortBackingInfo;
                if (standard != null)
                {
                    backingType = "standard";
                    // For a standard network backing, the network's device name is stored as the
                    // port value.
                    port = standard.deviceName ?? string.Empty;
                }
                else if (distributed != null && distributed.port != null)
                {
                    backingType = "distributed";
                    switchUuid = distributed.port.switchUuid ?? string.Empty;
                    portgroupKey = distributed.port.portgroupKey ?? string.Empty;
                }

                string logicalId = VmRestoreLogicalId.NetworkFromSourceKey(nic.key);
                deviceIds.Add(nic.key, logicalId);
                result.Add(new VmRestoreSourceNetwork(nic.key, logicalId, family, nic.macAddress, backingType, port, switchUuid, portgroupKey, ReadConnectable(nic.connectable)));
            }

            return null;
        }

        /// <summary>
        /// Like ReadDisks, but problems here never fail the load. A CD-ROM with an unmapped
        /// controller or a key that is not positive is warned about and skipped. Only ISO backings
        /// supply a path; every other backing leaves the path empty.
        /// </summary>
        private static void ReadCdroms(IEnumerable<Vim25Api.VirtualDevice> devices, IDictionary<int, VmRestoreSourceController> controllers, IDictionary<int, string> deviceIds, ICollection<VmRestoreSourceCdrom> result, IList<VmRestoreHardwarePlanDiagnostic> warnings)
        {
            foreach (Vim25Api.VirtualCdrom cdrom in devices.OfType<Vim25Api.VirtualCdrom>().OrderBy(item => item.key))
            {
                VmRestoreSourceController controller;
                if (!controllers.TryGetValue(cdrom.controllerKey, out controller))
                {
                    warnings.Add(new VmRestoreHardwarePlanDiagnostic("restore-source-cdrom-controller-missing", "Restore source CD-ROM was ignored because its controller is missing: " + cdrom.key));
                    continue;
                }

                if (cdrom.key <= 0)
                {
                    warnings.Add(new VmRestoreHardwarePlanDiagnostic("restore-source-cdrom-key-invalid", "Restore source CD-ROM with an invalid key was ignored."));
                    continue;
                }

                Vim25Api.VirtualCdromIsoBackingInfo backing = cdrom.backing as Vim25Api.VirtualCdromIsoBackingInfo;
                string logicalId = VmRestoreLogicalId.CdromFromSourceKey(cdrom.key);
                deviceIds.Add(cdrom.key, logicalId);
                result.Add(new VmRestoreSourceCdrom(cdrom.key, logicalId, controller.LogicalId, cdrom.unitNumberSpecified ? cdrom.unitNumber : -1, backing == null ? string.Empty : backing.fileName, ReadConnectable(cdrom.connectable)));
            }
        }

        /// <summary>
        /// Works in two passes over the same sorted list. The first pass registers the logical ID
        /// of every optional device with a positive key. The second pass builds the records, so a
        /// controllerKey that points at another optional device, such as a USB controller, resolves
        /// whatever the key order.
        /// </summary>
        private static void ReadOptionalDevices(IEnumerable<Vim25Api.VirtualDevice> devices, IDictionary<int, string> deviceIds, ICollection<VmRestoreSourceOptionalDevice> result, IList<VmRestoreHardwarePlanDiagnostic> warnings)
        {
            List<Vim25Api.VirtualDevice> optionalDevices = devices.Where(VmRestoreOptionalDevice.IsOptional).OrderBy(item => item.key).ToList();
            foreach (Vim25Api.VirtualDevice device in optionalDevices)
            {
                if (device.key <= 0)
                {
                    warnings.Add(new VmRestoreHardwarePlanDiagnostic("restore-source-optional-key-invalid", "Restore source optional device with an invalid key was ignored."));
                    continue;
                }

                deviceIds.Add(device.key, VmRestoreLogicalId.OptionalFromSourceKey(device.key));
            }

            foreach (Vim25Api.VirtualDevice device in optionalDevices)
            {
                string logicalId;
                // The devices without an entry here are the ones the first pass skipped for an
                // invalid key, so no second warning is needed.
                if (!deviceIds.TryGetValue(device.key, out logicalId))
                {
                    continue;
                }

                VmRestoreOptionalDeviceKind kind;
                // The return value is ignored. If no kind is recognised, kind keeps whatever value
                // TryGetKind leaves in the out parameter.
                VmRestoreOptionalDevice.TryGetKind(device, out kind);
                string controllerLogicalId = string.Empty;
                if (device.controllerKeySpecified)
                {
                    // TryGetValue sets the out value to null when the key is missing, so the next
                    // line turns an unknown controller into an empty ID.
                    deviceIds.TryGetValue(device.controllerKey, out controllerLogicalId);
                    controllerLogicalId = controllerLogicalId ?? string.Empty;
                }

                Vim25Api.VirtualSerialPort serialPort = device as Vim25Api.VirtualSerialPort;
                Vim25Api.VirtualUSBController usbController = device as Vim25Api.VirtualUSBController;
                Vim25Api.VirtualUSBXHCIController xhciController = device as Vim25Api.VirtualUSBXHCIController;
                Vim25Api.VirtualUSB usb = device as Vim25Api.VirtualUSB;
                VmRestoreSourceOptionalBacking backing;
                // A null backing counts as supported and gives a None backing. An unsupported
                // backing is warned about, but the device is still added with the default backing
                // that ReadBacking builds.
                bool backingSupported = ReadBacking(device.backing, out backing);
                if (device.backing != null && !backingSupported)
                {
                    warnings.Add(new VmRestoreHardwarePlanDiagnostic("restore-source-optional-backing-unsupported", "Restore source optional backing was ignored: " + device.backing.GetType().Name));
                }

                result.Add(new VmRestoreSourceOptionalDevice(
                    device.key,
                    logicalId,
                    kind,
                    controllerLogicalId,
                    device.unitNumberSpecified ? device.unitNumber as int? : null,
                    xhciController == null ? (usbController == null ? null : usbController.busNumber as int?) : xhciController.busNumber,
                    ReadConnectable(device.connectable),
                    backing,
                    xhciController != null && xhciController.autoConnectDevicesSpecified ? xhciController.autoConnectDevices : usbController != null && usbController.autoConnectDevicesSpecified ? usbController.autoConnectDevices : (bool?)null,
                    usbController != null && usbController.ehciEnabledSpecified ? usbController.ehciEnabled : (bool?)null,
                    usb != null && usb.vendorSpecified ? usb.vendor as int? : null,
                    usb != null && usb.productSpecified ? usb.product as int? : null,
                    usb == null ? null : usb.family,
                    usb == null ? null : usb.speed,
                    serialPort != null && serialPort.yieldOnPoll));
            }
        }

        /// <summary>
        /// Warns about each non-null device that no other reader or compatibility tag handles.
        /// Video cards, keyboards and pointing devices are skipped without a warning, and they are
        /// matched by exact type name, so a subclass with another name would still be warned about.
        /// </summary>
        private static void WarnUnsupportedDevices(IEnumerable<Vim25Api.VirtualDevice> devices, IList<VmRestoreHardwarePlanDiagnostic> warnings)
        {
            foreach (Vim25Api.VirtualDevice device in devices.Where(item => item != null && !(item is Vim25Api.VirtualController) && !(item is Vim25Api.VirtualDisk) && !(item is Vim25Api.VirtualEthernetCard) && !(item is Vim25Api.VirtualCdrom) && !VmRestoreOptionalDevice.IsOptional(item) && !(item is Vim25Api.VirtualPCIPassthrough) && !(item is Vim25Api.VirtualSCSIPassthrough)))
            {
                string name = device.GetType().Name;
                if (string.Equals(name, "VirtualMachineVideoCard", StringComparison.Ordinal) || string.Equals(name, "VirtualKeyboard", StringComparison.Ordinal) || string.Equals(name, "VirtualPointingDevice", StringComparison.Ordinal))
                {
                    continue;
                }

                warnings.Add(new VmRestoreHardwarePlanDiagnostic("restore-source-optional-device-unsupported", "Non-critical restore source device was ignored: " + name));
            }
        }

        /// <summary>
        /// Fails on the first disk UUID that appears twice, compared ignoring case with blank UUIDs
        /// skipped, or on any logical ID shared by two disks, networks, CD-ROMs or optional
        /// devices, compared ordinally. Controller IDs are not part of this comparison.
        /// </summary>
        private static VmRestoreSourceSnapshotLoadResult ValidateUniqueIdentities(IEnumerable<VmRestoreSourceDisk> disks, IEnumerable<VmRestoreSourceNetwork> networks, IEnumerable<VmRestoreSourceCdrom> cdroms, IEnumerable<VmRestoreSourceOptionalDevice> optionalDevices, IList<VmRestoreHardwarePlanDiagnostic> warnings)
        {
            IGrouping<string, VmRestoreSourceDisk> duplicateUuid = disks
                .Where(item => !string.IsNullOrWhiteSpace(item.SourceUuid))
                .GroupBy(item => item.SourceUuid, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(group => group.Count() > 1);
            if (duplicateUuid != null)
            {
                return Failed("restore-source-disk-uuid-duplicate", "Restore source disk UUID is duplicated.", warnings);
            }

            IGrouping<string, string> duplicateLogicalId = disks.Select(item => item.LogicalId)
                .Concat(networks.Select(item => item.LogicalId))
                .Concat(cdroms.Select(item => item.LogicalId))
                .Concat(optionalDevices.Select(item => item.LogicalId))
                .GroupBy(item => item, StringComparer.Ordinal)
                .FirstOrDefault(group => group.Count() > 1);
            return duplicateLogicalId == null ? null : Failed("restore-source-logical-id-duplicate", "Restore source logical device identity is duplicated.", warnings);
        }

        /// <summary>
        /// Builds a "controllerId:unit" string for each disk and CD-ROM and fails on the first
        /// repeat. For example, a disk and a CD-ROM both on controller C with unit 0 both give
        /// "C:0". Two devices with unspecified units on C both give "C:-1". Optional devices are
        /// not checked.
        /// </summary>
        private static VmRestoreSourceSnapshotLoadResult ValidateSlots(IEnumerable<VmRestoreSourceDisk> disks, IEnumerable<VmRestoreSourceCdrom> cdroms, IList<VmRestoreHardwarePlanDiagnostic> warnings)
        {
            IGrouping<string, string> duplicateSlot = disks.Select(item => item.ControllerLogicalId + ":" + item.UnitNumber)
                .Concat(cdroms.Select(item => item.ControllerLogicalId + ":" + item.UnitNumber))
                .GroupBy(item => item, StringComparer.Ordinal)
                .FirstOrDefault(group => group.Count() > 1);
            return duplicateSlot == null ? null : Failed("restore-source-device-slot-duplicate", "Restore source controller slot is duplicated: " + duplicateSlot.Key, warnings);
        }

        /// <summary>
        /// Turns the configured boot order into logical ID entries, in the same order. With no boot
        /// options or boot order, it returns an empty order and no failure. A disk entry that
        /// cannot be mapped fails the load. A network or CD-ROM entry that cannot be mapped only
        /// warns, and entries of any other boot device type are dropped silently.
        /// </summary>
        private static VmRestoreSourceSnapshotLoadResult ReadBootOrder(Vim25Api.VirtualMachineBootOptions options, IDictionary<int, string> deviceIds, IEnumerable<VmRestoreSourceDisk> disks, IEnumerable<VmRestoreSourceNetwork> networks, IEnumerable<VmRestoreSourceCdrom> cdroms, IList<VmRestoreHardwarePlanDiagnostic> warnings, out IList<VmRestoreSourceBootDevice> result)
        {
            List<VmRestoreSourceBootDevice> bootOrder = new List<VmRestoreSourceBootDevice>();
            // Assigned before any early return so the out parameter is set on every path. It is a
            // read-only view of the list that is being filled.
            result = bootOrder.AsReadOnly();
            if (options == null || options.bootOrder == null)
            {
                return null;
            }

            // Membership in these sets makes a boot entry resolve only to a device of the matching
            // kind, even though deviceIds also holds other kinds.
            HashSet<int> diskKeys = new HashSet<int>(disks.Select(item => item.SourceDeviceKey));
            HashSet<int> networkKeys = new HashSet<int>(networks.Select(item => item.SourceDeviceKey));
            // CD-ROM entries are not matched by device key. Each one maps to the first CD-ROM
            // read, which is the one with the lowest key because ReadCdroms sorts by key.
            VmRestoreSourceCdrom cdrom = cdroms.FirstOrDefault();
            foreach (Vim25Api.VirtualMachineBootOptionsBootableDevice boot in options.bootOrder)
            {
                Vim25Api.VirtualMachineBootOptionsBootableDiskDevice disk = boot as Vim25Api.VirtualMachineBootOptionsBootableDiskDevice;
                Vim25Api.VirtualMachineBootOptionsBootableEthernetDevice ethernet = boot as Vim25Api.VirtualMachineBootOptionsBootableEthernetDevice;
                if (disk != null)
                {
                    string logicalId;
                    if (!diskKeys.Contains(disk.deviceKey) || !deviceIds.TryGetValue(disk.deviceKey, out logicalId))
                    {
                        return Failed("restore-source-boot-device-unmapped", "Restore source boot disk cannot be mapped: " + disk.deviceKey, warnings);
                    }

                    bootOrder.Add(new VmRestoreSourceBootDevice(VmRestoreBootDeviceKind.Disk, logicalId));
                }
                else if (ethernet != null)
                {
                    string logicalId;
                    if (networkKeys.Contains(ethernet.deviceKey) && deviceIds.TryGetValue(ethernet.deviceKey, out logicalId))
                    {
                        bootOrder.Add(new VmRestoreSourceBootDevice(VmRestoreBootDeviceKind.Network, logicalId));
                    }
                    else
                    {
                        warnings.Add(new VmRestoreHardwarePlanDiagnostic("restore-source-boot-network-unmapped", "Restore source boot network was ignored."));
                    }
                }
                else if (boot is Vim25Api.VirtualMachineBootOptionsBootableCdromDevice)
                {
                    if (cdrom != null)
                    {
                        bootOrder.Add(new VmRestoreSourceBootDevice(VmRestoreBootDeviceKind.Cdrom, cdrom.LogicalId));
                    }
                    else
                    {
                        warnings.Add(new VmRestoreHardwarePlanDiagnostic("restore-source-boot-cdrom-unmapped", "Restore source boot CD-ROM was ignored."));
                    }
                }
            }

            result = bootOrder.AsReadOnly();
            return null;
        }

        /// <summary>
        /// Each optional setting stays null unless the SDK marks it as specified. The delays are
        /// narrowed with unchecked casts, so values outside the int range wrap instead of throwing.
        /// The network boot protocol is passed through as read when options exist, and may be null.
        /// </summary>
        private static VmRestoreSourceBoot ReadBoot(Vim25Api.VirtualMachineBootOptions options, IEnumerable<VmRestoreSourceBootDevice> order)
        {
            return new VmRestoreSourceBoot(
                options == null || !options.bootDelaySpecified ? (int?)null : unchecked((int)options.bootDelay),
                options == null || !options.bootRetryEnabledSpecified ? (bool?)null : options.bootRetryEnabled,
                options == null || !options.bootRetryDelaySpecified ? (int?)null : unchecked((int)options.bootRetryDelay),
                options == null || !options.enterBIOSSetupSpecified ? (bool?)null : options.enterBIOSSetup,
                options == null ? string.Empty : options.networkBootProtocol,
                options != null && options.efiSecureBootEnabledSpecified && options.efiSecureBootEnabled,
                order);
        }

        /// <summary>
        /// A missing connect info is treated as disconnected, not started connected, and with no
        /// guest control.
        /// </summary>
        private static VmRestoreSourceConnectable ReadConnectable(Vim25Api.VirtualDeviceConnectInfo connectable)
        {
            return connectable == null
                ? new VmRestoreSourceConnectable(false, false, false)
                : new VmRestoreSourceConnectable(connectable.connected, connectable.startConnected, connectable.allowGuestControl);
        }

        /// <summary>
        /// Copies the fields of a recognised serial port or USB backing into one flat record,
        /// leaving the unused fields empty or null. It returns true for a null source or a
        /// recognised type, and false otherwise, in which case the record has kind None. Because
        /// as-casts also match subclasses, the order of the else-if chain decides which kind wins
        /// when a backing fits more than one cast. The remote USB kinds are tested before local
        /// USB.
        /// </summary>
        private static bool ReadBacking(Vim25Api.VirtualDeviceBackingInfo source, out VmRestoreSourceOptionalBacking result)
        {
            VmRestoreSourceBackingKind backingKind = VmRestoreSourceBackingKind.None;
            string deviceName = string.Empty;
            string fileName = string.Empty;
            string pipeName = string.Empty;
            string endpoint = string.Empty;
            string serviceUri = string.Empty;
            string direction = string.Empty;
            string proxyUri = string.Empty;
            string hostname = string.Empty;
            bool? useAutoDetect = null;
            bool? noRxLoss = null;
            Vim25Api.VirtualSerialPortDeviceBackingInfo deviceBacking = source as Vim25Api.VirtualSerialPortDeviceBackingInfo;
            Vim25Api.VirtualSerialPortFileBackingInfo fileBacking = source as Vim25Api.VirtualSerialPortFileBackingInfo;
            Vim25Api.VirtualSerialPortPipeBackingInfo pipeBacking = source as Vim25Api.VirtualSerialPortPipeBackingInfo;
            Vim25Api.VirtualSerialPortURIBackingInfo uriBacking = source as Vim25Api.VirtualSerialPortURIBackingInfo;
            Vim25Api.VirtualUSBUSBBackingInfo localUsbBacking = source as Vim25Api.VirtualUSBUSBBackingInfo;
            Vim25Api.VirtualUSBRemoteClientBackingInfo remoteUsbBacking = source as Vim25Api.VirtualUSBRemoteClientBackingInfo;
            Vim25Api.VirtualUSBRemoteHostBackingInfo hostUsbBacking = source as Vim25Api.VirtualUSBRemoteHostBackingInfo;
            // True only when there is no backing at all. Each recognised branch below sets it to
            // true.
            bool supported = source == null;
            if (deviceBacking != null)
            {
                supported = true;
                backingKind = VmRestoreSourceBackingKind.Device;
                // String fields are copied as read, so they can be null here even though they
                // start out empty.
                deviceName = deviceBacking.deviceName;
                useAutoDetect = deviceBacking.useAutoDetectSpecified ? deviceBacking.useAutoDetect as bool? : null;
            }
            else if (fileBacking != null)
            {
                supported = true;
                backingKind = VmRestoreSourceBackingKind.File;
                fileName = fileBacking.fileName;
            }
            else if (pipeBacking != null)
            {
                supported = true;
                backingKind = VmRestoreSourceBackingKind.Pipe;
                pipeName = pipeBacking.pipeName;
                endpoint = pipeBacking.endpoint;
                noRxLoss = pipeBacking.noRxLossSpecified ? pipeBacking.noRxLoss as bool? : null;
            }
            else if (uriBacking != null)
            {
                supported = true;
                backingKind = VmRestoreSourceBackingKind.Uri;
                serviceUri = uriBacking.serviceURI;
                direction = uriBacking.direction;
                proxyUri = uriBacking.proxyURI;
            }
            else if (remoteUsbBacking != null)
            {
                supported = true;
                backingKind = VmRestoreSourceBackingKind.UsbRemoteClient;
                hostname = remoteUsbBacking.hostname;
                deviceName = remoteUsbBacking.deviceName;
                useAutoDetect = remoteUsbBacking.useAutoDetectSpecified ? remoteUsbBacking.useAutoDetect as bool? : null;
            }
            else if (hostUsbBacking != null)
            {
                supported = true;
                backingKind = VmRestoreSourceBackingKind.UsbRemoteHost;
                hostname = hostUsbBacking.hostname;
                deviceName = hostUsbBacking.deviceName;
                useAutoDetect = hostUsbBacking.useAutoDetectSpecified ? hostUsbBacking.useAutoDetect as bool? : null;
            }
            else if (localUsbBacking != null)
            {
                supported = true;
                backingKind = VmRestoreSourceBackingKind.UsbLocal;
                deviceName = localUsbBacking.deviceName;
                useAutoDetect = localUsbBacking.useAutoDetectSpecified ? localUsbBacking.useAutoDetect as bool? : null;
            }

            result = new VmRestoreSourceOptionalBacking(backingKind, deviceName, fileName, pipeName, endpoint, serviceUri, direction, proxyUri, hostname, useAutoDetect, noRxLoss);
            return supported;
        }

        /// <summary>
        /// Collects the datastore names found in the VM file path, the disk paths and the CD-ROM
        /// paths, without duplicates (ignoring case), sorted ignoring case. For example, "[ds1]
        /// vm/a.vmx", a disk at "[DS1] vm/a.vmdk" and a CD-ROM at "[iso] x.iso" give ds1 and iso.
        /// The first spelling added is kept, because HashSet.Add leaves an existing equal entry in
        /// place.
        /// </summary>
        private static IEnumerable<VmRestoreSourceDatastore> ReadDatastores(string vmxPath, IEnumerable<VmRestoreSourceDisk> disks, IEnumerable<VmRestoreSourceCdrom> cdroms)
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddDatastore(names, vmxPath);
            foreach (VmRestoreSourceDisk disk in disks)
            {
                AddDatastore(names, disk.SourcePath);
            }

            foreach (VmRestoreSourceCdrom cdrom in cdroms)
            {
                AddDatastore(names, cdrom.BackingPath);
            }

            return names.OrderBy(item => item, StringComparer.OrdinalIgnoreCase)
                .Select(item => new VmRestoreSourceDatastore(item));
        }

        /// <summary>
        /// Takes the text between the first '[' and the next ']', trimmed. For example, "[ds1]
        /// vm/a.vmx" has start 0 and end 4, giving "ds1". Paths with no brackets, "[]" (end is
        /// start + 1), or only spaces between the brackets add nothing.
        /// </summary>
        private static void AddDatastore(ISet<string> names, string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            int start = path.IndexOf('[');
            int end = start < 0 ? -1 : path.IndexOf(']', start + 1);
            if (start < 0 || end <= start + 1)
            {
                return;
            }

            string name = path.Substring(start + 1, end - start - 1).Trim();
            if (name.Length > 0)
            {
                names.Add(name);
            }
        }

        /// <summary>
        /// Accepts both slash styles by turning '/' into '\' and keeping what follows the last
        /// backslash. For example, "[ds1] vm/vm.vmx" becomes "[ds1] vm\vm.vmx", the last backslash
        /// is at index 8, and the result is "vm.vmx". A null path gives an empty string.
        /// </summary>
        private static string FileName(string path)
        {
            string normalized = (path ?? string.Empty).Replace('/', '\\');
            int index = normalized.LastIndexOf('\\');
            return index < 0 ? normalized.Trim() : normalized.Substring(index + 1).Trim();
        }

        /// <summary>
        /// Thin wins if both flags are set. A flag counts only when it is both specified and true,
        /// so a backing with neither flag set gives "zeroedthick".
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

        /// <summary>
        /// Passes the shared warning list into the failed result, so warnings gathered before the
        /// failure are reported with it.
        /// </summary>
        private static VmRestoreSourceSnapshotLoadResult Failed(string code, string message, IList<VmRestoreHardwarePlanDiagnostic> warnings)
        {
            return VmRestoreSourceSnapshotLoadResult.Failed(code, message, warnings);
        }
    }
}
