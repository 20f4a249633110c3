/*
 * Turns a ready restore execution plan into a vSphere VirtualMachineConfigSpec that adds the
 * resolved hardware's devices to a new VM. Devices are built in a fixed order: controllers, disks,
 * NICs, CD-ROMs, then optional devices. One key allocator gives each device a fresh negative key,
 * and two dictionaries map plan logical IDs to those keys, so later devices and the boot order can
 * refer to earlier ones. Hard problems stop compilation with a single error, while recoverable
 * ones omit the device and add a warning. The result type carries either the spec with its
 * warnings or the error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vim25Api;

namespace VMM65
{
    /// <summary>
    /// Hands out device keys counting down from the first value, e.g. -1000, -1001, -1002; negative
    /// keys let new devices in one spec refer to each other before the server assigns real keys.
    /// </summary>
    internal sealed class VirtualDeviceKeyAllocator
    {
        private int _next;
        internal VirtualDeviceKeyAllocator(int first = -1000) { _next = first; }
        internal int Next() { return _next--; }
    }

    /// <summary>
    /// Outcome of a compile: either a spec with any warnings, or no spec and exactly one error from
    /// Failed.
    /// </summary>
    internal sealed class PaidSdkVmConfigCompileResult
    {
        private PaidSdkVmConfigCompileResult(VirtualMachineConfigSpec configSpec, IList<VmRestoreHardwarePlanDiagnostic> errors, IList<VmRestoreHardwarePlanDiagnostic> warnings)
        {
            ConfigSpec = configSpec;
            Errors = errors ?? new List<VmRestoreHardwarePlanDiagnostic>();
            Warnings = warnings ?? new List<VmRestoreHardwarePlanDiagnostic>();
        }
        /// <summary>
        /// Both conditions are needed, because Failed leaves ConfigSpec null and Succeeded leaves
        /// Errors empty.
        /// </summary>
        internal bool Success { get { return ConfigSpec != null && Errors.Count == 0; } }
        internal VirtualMachineConfigSpec ConfigSpec { get; private set; }
        internal IList<VmRestoreHardwarePlanDiagnostic> Errors { get; private set; }
        internal IList<VmRestoreHardwarePlanDiagnostic> Warnings { get; private set; }
        /// <summary>
        /// Reports only the first error as "code: message", and is empty when there are none.
        /// </summary>
        internal string Message { get { return Errors.Count == 0 ? string.Empty : Errors[0].Code + ": " + Errors[0].Message; } }
        internal static PaidSdkVmConfigCompileResult Succeeded(VirtualMachineConfigSpec spec, IList<VmRestoreHardwarePlanDiagnostic> warnings) { return new PaidSdkVmConfigCompileResult(spec, null, warnings); }
        internal static PaidSdkVmConfigCompileResult Failed(string code, string message) { return new PaidSdkVmConfigCompileResult(null, new[] { new VmRestoreHardwarePlanDiagnostic(code, message) }, null); }
    }

    // Compiles a ResolvedVmRestoreHardwarePlan into a complete VirtualMachineConfigSpec.
    internal sealed class PaidSdkVmConfigCompiler
    {
        internal PaidSdkVmConfigCompileResult Compile(VmRestoreExecutionPlan plan)
        {
            return Compile(plan, origin: null);
        }

        /// <summary>
        /// Fails early unless the plan is Ready and has a target, then compiles from the target's
        /// names and the plan's resolved hardware. On success with an origin, the spec annotation
        /// is set to the origin encoded onto an empty string; a failed result is returned
        /// unchanged.
        /// </summary>
        internal PaidSdkVmConfigCompileResult Compile(VmRestoreExecutionPlan plan, PaidSdkRestoreOrigin origin)
        {
            if (plan == null || plan.State != VmRestoreExecutionPlanState.Ready || plan.Target == null)
                return PaidSdkVmConfigCompileResult.Failed("execution-plan-not-ready", "Restore execution plan is not ready.");
            PaidSdkVmConfigCompileResult result = Compile(
                plan.Target.InventoryName,
                plan.Target.DatastoreName,
                plan.Target.VmDirectoryName,
                plan.RequireResolvedHardwarePlan());
            if (result.Success && origin != null)
            {
                result.ConfigSpec.annotation = PaidSdkRestoreOriginCodec.Append(string.Empty, origin);
            }
            return result;
        }

        /// <summary>
        /// Each section below returns Failed at the first hard error, discarding warnings collected
        /// so far. Keys are drawn in processing order, so with two controllers and one disk the
        /// controllers get -1000 and -1001 and the disk gets -1002. A NIC or optional device
        /// skipped after its key was drawn leaves a gap in the sequence.
        /// </summary>
        private static PaidSdkVmConfigCompileResult Compile(string inventoryName, string datastoreName, string vmDirectoryName, ResolvedVmRestoreHardwarePlan resolved)
        {
            var keys = new VirtualDeviceKeyAllocator(-1000);
            var changes = new List<VirtualDeviceConfigSpec>();
            // Maps controller logical IDs to keys; only disks and CD-ROMs look controllers up
            // here.
            var controllers = new Dictionary<string, int>(StringComparer.Ordinal);
            // Maps logical IDs of disks, NICs, CD-ROMs and optional devices to keys, feeding
            // optional-device controller lookups and the boot order; a repeated ID across any of
            // these kinds is a duplicate.
            var deviceKeys = new Dictionary<string, int>(StringComparer.Ordinal);
            var warnings = new List<VmRestoreHardwarePlanDiagnostic>();
            // Case-insensitive, so "Disk1.vmdk" and "disk1.vmdk" count as the same name.
            var usedDiskNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Controllers go SCSI first, then SATA and NVMe, then IDE, then by bus number and
            // logical ID, so the same set of controllers gets the same keys whatever the input
            // order.
            foreach (var controller in resolved.Controllers.OrderBy(x => ControllerSortGroup(x.TargetFamily)).ThenBy(x => x.TargetBusNumber).ThenBy(x => x.LogicalId, StringComparer.Ordinal))
            {
                // A blank or repeated logical ID fails before any device is built, since disks and
                // CD-ROMs need exactly one key per controller ID.
                if (string.IsNullOrWhiteSpace(controller.LogicalId) || controllers.ContainsKey(controller.LogicalId))
                    return PaidSdkVmConfigCompileResult.Failed("controller-logical-id-invalid", "Controller logical IDs must be non-empty and unique.");
                var device = BuildController(controller, keys.Next());
                // A null from BuildController means the family has no case in its switch.
                if (device == null) return PaidSdkVmConfigCompileResult.Failed("controller-family-unsupported", "Controller family cannot be compiled: " + controller.TargetFamily);
                controllers.Add(controller.LogicalId, device.key);
                changes.Add(Add(device));
            }

            foreach (var disk in resolved.Disks.OrderBy(x => x.LogicalId, StringComparer.Ordinal))
            {
                int controllerKey;
                if (!controllers.TryGetValue(disk.TargetControllerLogicalId, out controllerKey))
                    return PaidSdkVmConfigCompileResult.Failed("restore-target-controller-missing", "Disk target controller was not compiled: " + disk.TargetControllerLogicalId);
                // Only the file name of the source path is kept, and forward slashes are treated
                // as separators. The disk is placed in the target VM folder, e.g. "a/b/disk1.vmdk"
                // becomes "[ds1] vm1/disk1.vmdk". A name already used by an earlier disk gets a
                // numeric suffix, e.g. "disk1_1.vmdk".
                string fileName = Path.GetFileName((disk.SourcePath ?? string.Empty).Replace('/', Path.DirectorySeparatorChar));
                if (string.IsNullOrWhiteSpace(fileName))
                    return PaidSdkVmConfigCompileResult.Failed("disk-name-missing", "Disk source path has no file name: " + disk.LogicalId);
                string baseName = Path.GetFileNameWithoutExtension(fileName), extension = Path.GetExtension(fileName);
                // Each retry builds from the original base name, so a third "disk1.vmdk" becomes
                // "disk1_2.vmdk", not "disk1_1_1.vmdk".
                for (int suffix = 1; !usedDiskNames.Add(fileName); suffix++) fileName = baseName + "_" + suffix + extension;
                // A missing disk mode falls back to "persistent".
                var backing = new VirtualDiskFlatVer2BackingInfo { fileName = "[" + datastoreName + "] " + vmDirectoryName + "/" + fileName, diskMode = string.IsNullOrWhiteSpace(disk.DiskMode) ? "persistent" : disk.DiskMode };
                ApplyProvisioningFormat(backing, disk.ProvisioningFormat);
                var device = new VirtualDisk { key = keys.Next(), controllerKey = controllerKey, controllerKeySpecified = true, unitNumber = disk.TargetUnitNumber, unitNumberSpecified = true, capacityInKB = disk.SizeKilobytes, backing = backing };
                if (!TryAddDeviceKey(deviceKeys, disk.LogicalId, device.key)) return PaidSdkVmConfigCompileResult.Failed("device-logical-id-duplicate", "Device logical ID is duplicated: " + disk.LogicalId);
                // Only disks carry the create file operation, which asks for a new disk file in
                // the target folder; all other devices are plain adds.
                changes.Add(Add(device, VirtualDeviceConfigSpecFileOperation.create));
            }

            foreach (var network in resolved.Networks.OrderBy(x => x.LogicalId, StringComparer.Ordinal))
            {
                // A NIC without a target network is skipped with a warning instead of failing, and
                // no key is drawn for it.
                if (string.IsNullOrWhiteSpace(network.TargetNetworkStableId)) { warnings.Add(new VmRestoreHardwarePlanDiagnostic("network-backing-missing", "NIC was omitted because it has no target network backing: " + network.LogicalId)); continue; }
                var device = BuildNetwork(network, keys.Next());
                if (device == null) return PaidSdkVmConfigCompileResult.Failed("network-adapter-unsupported", "Network adapter cannot be compiled: " + network.AdapterType);
                // Catches a backing whose network name, switch UUID or portgroup key is blank; the
                // key already drawn for it stays unused.
                if (!HasValidNetworkBacking(device)) { warnings.Add(new VmRestoreHardwarePlanDiagnostic("network-backing-invalid", "NIC was omitted because its target network backing is incomplete: " + network.LogicalId)); continue; }
                if (!TryAddDeviceKey(deviceKeys, network.LogicalId, device.key)) return PaidSdkVmConfigCompileResult.Failed("device-logical-id-duplicate", "Device logical ID is duplicated: " + network.LogicalId);
                changes.Add(Add(device));
            }

            foreach (var cdrom in resolved.Cdroms.OrderBy(x => x.LogicalId, StringComparer.Ordinal))
            {
                int controllerKey;
                if (!controllers.TryGetValue(cdrom.TargetControllerLogicalId, out controllerKey))
                    return PaidSdkVmConfigCompileResult.Failed("restore-target-controller-missing", "CD-ROM target controller was not compiled: " + cdrom.TargetControllerLogicalId);
                // CD-ROMs get an empty remote ATAPI backing and are neither connected nor
                // connected at power-on, so no media is attached.
                var device = new VirtualCdrom { key = keys.Next(), controllerKey = controllerKey, controllerKeySpecified = true, unitNumber = cdrom.TargetUnitNumber, unitNumberSpecified = true, backing = new VirtualCdromRemoteAtapiBackingInfo { deviceName = string.Empty, useAutoDetect = false, useAutoDetectSpecified = true }, connectable = Connect(false, false) };
                if (!TryAddDeviceKey(deviceKeys, cdrom.LogicalId, device.key)) return PaidSdkVmConfigCompileResult.Failed("device-logical-id-duplicate", "Device logical ID is duplicated: " + cdrom.LogicalId);
                changes.Add(Add(device));
            }

            // Optional controllers sort first (true before false in descending order), so an
            // optional device that names one as its controller finds its key in deviceKeys. A
            // logical ID that exists only among the main controllers is not in deviceKeys and
            // takes the unmapped-controller warning.
            foreach (var optional in resolved.OptionalDevices.OrderByDescending(x => VmRestoreOptionalDevice.IsController(x.Kind)).ThenBy(x => x.LogicalId, StringComparer.Ordinal))
            {
                int? controllerKey = null; VirtualDevice device;
                if (!string.IsNullOrWhiteSpace(optional.SourceControllerLogicalId))
                {
                    int mapped; if (!deviceKeys.TryGetValue(optional.SourceControllerLogicalId, out mapped)) { warnings.Add(new VmRestoreHardwarePlanDiagnostic("optional-device-controller-unmapped", "Optional device was omitted because its controller is unavailable: " + optional.LogicalId)); continue; }
                    controllerKey = mapped;
                }
                // Any exception from BuildForAdd becomes a warning and the device is skipped, so
                // an unsupported optional device never fails the compile.
                try { device = VmRestoreOptionalDevice.BuildForAdd(optional, keys.Next(), controllerKey); }
                catch (Exception error) { warnings.Add(new VmRestoreHardwarePlanDiagnostic("optional-device-unsupported", "Optional device was omitted: " + optional.LogicalId + "; " + error.Message)); continue; }
                if (!TryAddDeviceKey(deviceKeys, optional.LogicalId, device.key)) return PaidSdkVmConfigCompileResult.Failed("device-logical-id-duplicate", "Device logical ID is duplicated: " + optional.LogicalId);
                changes.Add(Add(device));
            }

            // Runs after all devices so the boot order can resolve their keys; null means a disk
            // boot entry had no compiled key.
            var bootOptions = BuildBootOptions(resolved.Boot, resolved.Firmware, resolved.SecureBootEnabled, deviceKeys, warnings);
            if (bootOptions == null) return PaidSdkVmConfigCompileResult.Failed("boot-device-key-missing", "A required boot disk cannot be mapped to a compiled device key.");
            // The .vmx path reuses the directory name as the file name, e.g. datastore "ds1" and
            // directory "vm1" give "[ds1] vm1/vm1.vmx"; firmware is "efi" only for Efi and "bios"
            // for anything else.
            var spec = new VirtualMachineConfigSpec { name = inventoryName, version = resolved.HardwareVersion, guestId = resolved.GuestId, firmware = resolved.Firmware == VmRestoreFirmware.Efi ? "efi" : "bios", numCPUs = resolved.CpuCount, numCPUsSpecified = true, numCoresPerSocket = resolved.CoresPerSocket, numCoresPerSocketSpecified = true, memoryMB = resolved.MemoryMegabytes, memoryMBSpecified = true, files = new VirtualMachineFileInfo { vmPathName = "[" + datastoreName + "] " + vmDirectoryName + "/" + vmDirectoryName + ".vmx" }, bootOptions = bootOptions, deviceChange = changes.ToArray() };
            return PaidSdkVmConfigCompileResult.Succeeded(spec, warnings);
        }

        /// <summary>
        /// Maps a controller family to its SDK type, with SCSI families set to no bus sharing; each
        /// built controller takes the given key and the plan's bus number, and any unlisted family
        /// returns null.
        /// </summary>
        private static VirtualController BuildController(VmRestoreControllerPlan plan, int key)
        {
            VirtualController device;
            switch (plan.TargetFamily)
            {
                case VmRestoreControllerFamily.ScsiLsiLogic: device = new VirtualLsiLogicController { sharedBus = VirtualSCSISharing.noSharing }; break;
                case VmRestoreControllerFamily.ScsiLsiLogicSas: device = new VirtualLsiLogicSASController { sharedBus = VirtualSCSISharing.noSharing }; break;
                case VmRestoreControllerFamily.ScsiParaVirtual: device = new ParaVirtualSCSIController { sharedBus = VirtualSCSISharing.noSharing }; break;
                case VmRestoreControllerFamily.ScsiBusLogic: device = new VirtualBusLogicController { sharedBus = VirtualSCSISharing.noSharing }; break;
                case VmRestoreControllerFamily.Nvme: device = new VirtualNVMEController(); break;
                case VmRestoreControllerFamily.Sata: device = new VirtualAHCIController(); break;
                case VmRestoreControllerFamily.Ide: device = new VirtualIDEController(); break;
                default: return null;
            }
            device.key = key; device.busNumber = plan.TargetBusNumber;
            return device;
        }

        private static VirtualEthernetCard BuildNetwork(VmRestoreNetworkPlan plan, int key)
        {
            var device = VmRestoreNetworkAdapterTypeMap.CreateSdkDevice(plan.AdapterType);
            if (device == null) return null;
            // MAC addresses are left to be generated, and the connection state comes from the
            // plan, with guest control allowed by Connect.
            device.key = key; device.addressType = "generated"; device.connectable = Connect(plan.Connected, plan.StartConnected);
            if (!string.IsNullOrWhiteSpace(plan.TargetNetworkStableId))
            {
                // BackingKind "distributed", in any letter case, gives a distributed port backing
                // from the switch UUID and portgroup key; any other value gives a standard backing
                // named by TargetNetworkName. The stable ID only decides whether a backing is set
                // at all.
                if (string.Equals(plan.BackingKind, "distributed", StringComparison.OrdinalIgnoreCase))
                    device.backing = new VirtualEthernetCardDistributedVirtualPortBackingInfo { port = new DistributedVirtualSwitchPortConnection { switchUuid = plan.TargetSwitchUuid, portgroupKey = plan.TargetPortgroupKey } };
                else device.backing = new VirtualEthernetCardNetworkBackingInfo { deviceName = plan.TargetNetworkName };
            }
            return device;
        }
        /// <summary>
        /// True only for a standard backing with a device name, or a distributed backing whose port
        /// has both a switch UUID and a portgroup key; no backing or any other backing type gives
        /// false.
        /// </summary>
        private static bool HasValidNetworkBacking(VirtualEthernetCard card)
        {
            var network = card.backing as VirtualEthernetCardNetworkBackingInfo;
            if (network != null) return !string.IsNullOrWhiteSpace(network.deviceName);
            var distributed = card.backing as VirtualEthernetCardDistributedVirtualPortBackingInfo;
            return distributed != null && distributed.port != null && !string.IsNullOrWhiteSpace(distributed.port.switchUuid) && !string.IsNullOrWhiteSpace(distributed.port.portgroupKey);
        }
        private static VirtualDeviceConnectInfo Connect(bool connected, bool startConnected) { return new VirtualDeviceConnectInfo { connected = connected, startConnected = startConnected, allowGuestControl = true }; }
        private static void ApplyProvisioningFormat(VirtualDiskFlatVer2BackingInfo backing, string format)
        {
            // Dashes and underscores are dropped and letter case ignored, e.g.
            // "Eager_Zeroed-Thick" becomes "eagerzeroedthick".
            string normalized = (format ?? string.Empty).Replace("-", string.Empty).Replace("_", string.Empty).ToLowerInvariant();
            // Both flags are always marked specified, so any other format, or none, is sent
            // explicitly with thinProvisioned and eagerlyScrub both false.
            backing.thinProvisionedSpecified = true; backing.eagerlyScrubSpecified = true;
            backing.thinProvisioned = normalized == "thin"; backing.eagerlyScrub = normalized == "eagerzeroedthick";
        }
        private static VirtualDeviceConfigSpec Add(VirtualDevice device) { return new VirtualDeviceConfigSpec { operation = VirtualDeviceConfigSpecOperation.add, operationSpecified = true, device = device }; }
        private static VirtualDeviceConfigSpec Add(VirtualDevice device, VirtualDeviceConfigSpecFileOperation fileOperation) { var change = Add(device); change.fileOperation = fileOperation; change.fileOperationSpecified = true; return change; }
        /// <summary>
        /// Rejects blank and repeated IDs; callers treat false as a duplicate-ID error.
        /// </summary>
        private static bool TryAddDeviceKey(IDictionary<string, int> keys, string logicalId, int key) { if (string.IsNullOrWhiteSpace(logicalId) || keys.ContainsKey(logicalId)) return false; keys.Add(logicalId, key); return true; }

        /// <summary>
        /// Returns null when a disk entry has no compiled key, which fails the whole compile, while
        /// other unmapped entries are dropped with a warning. CD-ROM entries need no key, mapped
        /// entries that are not disks become Ethernet entries, and a null list yields an empty
        /// order.
        /// </summary>
        private static List<VirtualMachineBootOptionsBootableDevice> BuildBootOrder(IEnumerable<VmRestoreBootDevicePlan> plans, IDictionary<string, int> deviceKeys, IList<VmRestoreHardwarePlanDiagnostic> warnings)
        {
            var result = new List<VirtualMachineBootOptionsBootableDevice>();
            foreach (var plan in plans ?? new List<VmRestoreBootDevicePlan>())
            {
                if (plan.Kind == VmRestoreBootDeviceKind.Cdrom) { result.Add(new VirtualMachineBootOptionsBootableCdromDevice()); continue; }
                int key; if (!deviceKeys.TryGetValue(plan.DeviceLogicalId, out key)) { if (plan.Kind == VmRestoreBootDeviceKind.Disk) return null; warnings.Add(new VmRestoreHardwarePlanDiagnostic("boot-device-unmapped", "Non-disk boot device was omitted: " + plan.DeviceLogicalId)); continue; }
                if (plan.Kind == VmRestoreBootDeviceKind.Disk) result.Add(new VirtualMachineBootOptionsBootableDiskDevice { deviceKey = key });
                else result.Add(new VirtualMachineBootOptionsBootableEthernetDevice { deviceKey = key });
            }
            return result;
        }
        private static VirtualMachineBootOptions BuildBootOptions(VmRestoreBootOptionsPlan source, VmRestoreFirmware firmware, bool secureBootEnabled, IDictionary<string, int> deviceKeys, IList<VmRestoreHardwarePlanDiagnostic> warnings)
        {
            // A null plan is replaced by a default one, so only the boot order decides whether
            // this can fail.
            var result = new VirtualMachineBootOptions(); source = source ?? new VmRestoreBootOptionsPlan();
            // Each optional setting is copied and marked specified only when present, so absent
            // values stay out of the spec.
            if (source.BootDelay.HasValue) { result.bootDelay = source.BootDelay.Value; result.bootDelaySpecified = true; }
            if (source.EnterBiosSetup.HasValue) { result.enterBIOSSetup = source.EnterBiosSetup.Value; result.enterBIOSSetupSpecified = true; }
            if (source.BootRetryEnabled.HasValue) { result.bootRetryEnabled = source.BootRetryEnabled.Value; result.bootRetryEnabledSpecified = true; }
            if (source.BootRetryDelay.HasValue) { result.bootRetryDelay = source.BootRetryDelay.Value; result.bootRetryDelaySpecified = true; }
            // The secure boot value is always copied but marked specified only for EFI firmware,
            // so it is not sent for BIOS VMs.
            result.networkBootProtocol = source.NetworkBootProtocol; result.efiSecureBootEnabled = secureBootEnabled; result.efiSecureBootEnabledSpecified = firmware == VmRestoreFirmware.Efi;
            var order = BuildBootOrder(source.Order, deviceKeys, warnings); if (order == null) return null; result.bootOrder = order.ToArray(); return result;
        }
        /// <summary>
        /// Group 0 covers every SCSI family and any other family that is not IDE, SATA or NVMe;
        /// SATA and NVMe are group 1 and IDE is group 2.
        /// </summary>
        private static int ControllerSortGroup(VmRestoreControllerFamily family) { return family == VmRestoreControllerFamily.Ide ? 2 : family == VmRestoreControllerFamily.Sata || family == VmRestoreControllerFamily.Nvme ? 1 : 0; }
    }
}
