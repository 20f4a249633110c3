/*
 * Builds three fingerprints for a VM restore: one over a source VM snapshot, one over a target
 * host's capabilities, and one over a Ready execution plan's resolved hardware. Each entry point
 * fills a fresh list of name/value pairs by calling section helpers in a fixed sequence. It then
 * passes that list and its own scope label to RestoreV3IdentityHasher.ComputeFingerprint.
 * Collections are sorted by a key before being numbered, so items listed in a different order but
 * with distinct keys give the same entries. Missing values become the text "<null>", and numbers
 * and booleans are formatted with the invariant culture, so the strings do not depend on the
 * machine's locale.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using VMHelper.Restore;

namespace VMM65 {
    /// <summary>
    /// Holds no fields. Every helper only appends to the list it is given, so the three entry
    /// points share no state and can be called in any order or at the same time.
    /// </summary>
    internal static class RestoreFingerprint {
        /// <summary>
        /// A null snapshot throws, but null sections inside it do not. Scalar sections such as
        /// identity, compute and boot still add their entries with the value "&lt;null&gt;", and
        /// null collections add nothing.
        /// </summary>
        internal static string Source(VmRestoreSourceSnapshot snapshot) {
            if (snapshot == null) throw new System.ArgumentNullException("snapshot");
            var fields = new List<KeyValuePair<string, string>>();
            // The helpers append to one list in call order, and the hasher receives that sequence.
            // Reordering these calls, or renaming any field key in the helpers, changes the
            // fingerprint for the same snapshot.
            AddIdentity(fields, snapshot.Identity);
            AddCompatibility(fields, snapshot.Compatibility);
            AddCompute(fields, snapshot.Compute);
            AddBoot(fields, snapshot.Boot);
            AddFiles(fields, snapshot.Files);
            AddControllers(fields, snapshot.Controllers);
            AddDisks(fields, snapshot.Disks);
            AddNetworks(fields, snapshot.Networks);
            AddCdroms(fields, snapshot.Cdroms);
            AddOptionalDevices(fields, snapshot.OptionalDevices);
            AddDatastores(fields, snapshot.Datastores);
            // Each entry point passes a different label ("restore-source-v1",
            // "restore-environment-v1", "restore-plan-v1") along with its fields.
            return RestoreV3IdentityHasher.ComputeFingerprint("restore-source-v1", fields);
        }

        /// <summary>
        /// Only the capabilities object is required. Any of the three target UUIDs may be null and
        /// is recorded as "&lt;null&gt;", so a missing UUID and a present one give different field
        /// values.
        /// </summary>
        internal static string Environment(string targetServerUuid, string targetHostUuid, string targetDatastoreUuid, TargetEsxiCapabilities capabilities) {
            if (capabilities == null) throw new System.ArgumentNullException("capabilities");
            var fields = new List<KeyValuePair<string, string>>();
            Add(fields, "target.serverUuid", targetServerUuid);
            Add(fields, "target.hostUuid", targetHostUuid);
            Add(fields, "target.datastoreUuid", targetDatastoreUuid);
            // Enum values go through ToString, so the entry holds the member name rather than its
            // number.
            Add(fields, "validationMode", capabilities.EnvironmentValidationMode.ToString());
            Add(fields, "efi.fallbackLoader", Value(capabilities.HasStandardEfiFallbackLoader));
            Add(fields, "efi.reconstructBootEntry", Value(capabilities.CanReconstructEfiBootEntry));
            // If the host is null, no host entries are added at all, so the field count differs
            // from a call with a host present.
            AddTargetHost(fields, capabilities.Host);
            // The version and format lists are sorted case-insensitively before numbering, so
            // their input order does not matter. See AddSorted for a worked example.
            AddSorted(fields, "hardwareVersion", capabilities.HardwareVersions);
            AddSorted(fields, "provisioningFormat", capabilities.SupportedProvisioningFormats);
            AddTargetGuests(fields, capabilities.EnumerateGuestCapabilities());
            AddTargetNetworks(fields, capabilities.Networks);
            AddTargetDatastores(fields, capabilities.Datastores);
            return RestoreV3IdentityHasher.ComputeFingerprint("restore-environment-v1", fields);
        }

        /// <summary>
        /// Any state other than Ready throws ArgumentException before any field is built, so a plan
        /// that is still being resolved never produces a fingerprint.
        /// </summary>
        internal static string Plan(VmRestoreExecutionPlan readyPlan) {
            if (readyPlan == null) throw new System.ArgumentNullException("readyPlan");
            if (readyPlan.State != VmRestoreExecutionPlanState.Ready)
                throw new System.ArgumentException("Only a Ready restore execution plan can be fingerprinted.", "readyPlan");
            // The hardware fields below are read from this resolved plan. The target fields and
            // the NVRAM action are read from readyPlan itself.
            var hardware = readyPlan.RequireResolvedHardwarePlan();
            var fields = new List<KeyValuePair<string, string>>();
            // Past the guard above this value is always "Ready", but it is still recorded as a
            // field.
            Add(fields, "state", readyPlan.State.ToString());
            Add(fields, "provider", readyPlan.Target.ProviderKind.ToString());
            Add(fields, "compatibilityMode", readyPlan.Target.CompatibilityMode.ToString());
            Add(fields, "target.serverUuid", readyPlan.Target.ServerUuid);
            Add(fields, "target.hostUuid", readyPlan.Target.HostUuid);
            Add(fields, "target.datastoreUuid", readyPlan.Target.DatastoreUuid);
            Add(fields, "target.inventoryName", readyPlan.Target.InventoryName);
            Add(fields, "target.directoryName", readyPlan.Target.VmDirectoryName);
            Add(fields, "hardware.guestId", hardware.GuestId);
            Add(fields, "hardware.version", hardware.HardwareVersion);
            Add(fields, "hardware.firmware", hardware.Firmware.ToString());
            Add(fields, "hardware.cpu", Value(hardware.CpuCount));
            Add(fields, "hardware.coresPerSocket", Value(hardware.CoresPerSocket));
            Add(fields, "hardware.memoryMb", Value(hardware.MemoryMegabytes));
            Add(fields, "hardware.secureBoot", Value(hardware.SecureBootEnabled));
            Add(fields, "nvram.action", readyPlan.NvramAction.ToString());
            AddResolvedControllers(fields, hardware.Controllers);
            AddResolvedDisks(fields, hardware.Disks);
            AddResolvedNetworks(fields, hardware.Networks);
            AddResolvedCdroms(fields, hardware.Cdroms);
            AddResolvedOptionalDevices(fields, hardware.OptionalDevices);
            AddResolvedBoot(fields, hardware.Boot);
            return RestoreV3IdentityHasher.ComputeFingerprint("restore-plan-v1", fields);
        }

        /// <summary>
        /// Returns without adding anything when host is null. The source sections, by contrast,
        /// write "&lt;null&gt;" placeholders.
        /// </summary>
        private static void AddTargetHost(ICollection<KeyValuePair<string, string>> fields, TargetHostCapability host) {
            if (host == null) return;
            Add(fields, "host.maxVms", Value(host.MaximumSupportedVirtualMachines));
            Add(fields, "host.maxVcpus", Value(host.MaximumSupportedVcpus));
            Add(fields, "host.logicalCpus", Value(host.PhysicalLogicalCpuCount));
            Add(fields, "host.memoryMb", Value(host.PhysicalMemoryMegabytes));
            Add(fields, "host.nested", Value(host.NestedVirtualizationSupported));
            Add(fields, "host.tpm", Value(host.TpmSupported));
            Add(fields, "host.evidence", host.Evidence.ToString());
        }

        /// <summary>
        /// Null bindings, and bindings whose Capabilities is null, are filtered out before
        /// numbering, so indexes count only the kept ones. The rest are sorted by hardware version,
        /// then by guest id, ignoring case. For example, (vmx-19, windows) and (vmx-15, linux)
        /// become guest.0 = vmx-15/linux and guest.1 = vmx-19/windows.
        /// </summary>
        private static void AddTargetGuests(ICollection<KeyValuePair<string, string>> fields, IEnumerable<TargetGuestCapabilityBinding> bindings) {
            var index = 0;
            foreach (var binding in (bindings ?? Enumerable.Empty<TargetGuestCapabilityBinding>()).Where(value => value != null && value.Capabilities != null).OrderBy(value => value.HardwareVersion, System.StringComparer.OrdinalIgnoreCase).ThenBy(value => value.Capabilities.GuestId, System.StringComparer.OrdinalIgnoreCase)) {
                var capability = binding.Capabilities;
                // The post-increment makes the first prefix "guest.0." and the second "guest.1.".
                var prefix = "guest." + (index++).ToString(CultureInfo.InvariantCulture) + ".";
                Add(fields, prefix + "hardwareVersion", binding.HardwareVersion);
                Add(fields, prefix + "guestId", capability.GuestId);
                Add(fields, prefix + "maxCpu", Value(capability.MaximumCpuCount));
                Add(fields, prefix + "minMemoryMb", Value(capability.MinimumMemoryMegabytes));
                Add(fields, prefix + "maxMemoryMb", Value(capability.MaximumMemoryMegabytes));
                Add(fields, prefix + "maxDisks", Value(capability.MaximumDiskCount));
                Add(fields, prefix + "recommendedScsi", capability.RecommendedScsiController);
                Add(fields, prefix + "secureBoot", Value(capability.SupportsSecureBoot));
                Add(fields, prefix + "evidence", capability.Evidence.ToString());
                // The nested lists are numbered under the guest's own prefix, giving keys such as
                // "guest.0.controller.0".
                AddSorted(fields, prefix + "controller", capability.SupportedDiskControllers);
                AddSorted(fields, prefix + "ethernet", capability.SupportedEthernetCards);
                AddSorted(fields, prefix + "firmware", capability.SupportedFirmware);
            }
        }

        /// <summary>
        /// Networks are sorted by StableId, then Name, ignoring case. Entries with equal keys keep
        /// their input order, because OrderBy is stable.
        /// </summary>
        private static void AddTargetNetworks(ICollection<KeyValuePair<string, string>> fields, IEnumerable<TargetNetworkCapability> networks) {
            var index = 0;
            foreach (var network in (networks ?? Enumerable.Empty<TargetNetworkCapability>()).OrderBy(value => value.StableId, System.StringComparer.OrdinalIgnoreCase)
                .ThenBy(value => value.Name, System.StringComparer.OrdinalIgnoreCase)) {
                var prefix = "network." + (index++).ToString(CultureInfo.InvariantCulture) + ".";
                Add(fields, prefix + "stableId", network.StableId);
                Add(fields, prefix + "name", network.Name);
                Add(fields, prefix + "backing", network.BackingKind);
                Add(fields, prefix + "accessible", Value(network.Accessible));
                Add(fields, prefix + "switchUuid", network.SwitchUuid);
                Add(fields, prefix + "portgroup", network.PortgroupKey);
                Add(fields, prefix + "evidence", network.Evidence.ToString());
            }
        }

        /// <summary>
        /// Datastores are sorted by mount path, then name. The "targetDatastore." prefix keeps
        /// these keys apart from the source snapshot's "datastore." list.
        /// </summary>
        private static void AddTargetDatastores(ICollection<KeyValuePair<string, string>> fields, IEnumerable<TargetDatastoreCapability> datastores) {
            var index = 0;
            foreach (var datastore in (datastores ?? Enumerable.Empty<TargetDatastoreCapability>()).OrderBy(value => value.MountPath, System.StringComparer.OrdinalIgnoreCase)
                .ThenBy(value => value.Name, System.StringComparer.OrdinalIgnoreCase)) {
                var prefix = "targetDatastore." + (index++).ToString(CultureInfo.InvariantCulture) + ".";
                Add(fields, prefix + "name", datastore.Name);
                Add(fields, prefix + "accessible", Value(datastore.Accessible));
                Add(fields, prefix + "fileSystem", datastore.FileSystemType);
                Add(fields, prefix + "mountPath", datastore.MountPath);
                Add(fields, prefix + "capacity", Value(datastore.CapacityBytes));
                Add(fields, prefix + "free", Value(datastore.FreeBytes));
                Add(fields, prefix + "maxDisk", Value(datastore.MaximumVirtualDiskBytes));
                Add(fields, prefix + "evidence", datastore.Evidence.ToString());
                AddSorted(fields, prefix + "format", datastore.ProvisioningFormats);
            }
        }

        /// <summary>
        /// Resolved plan items are ordered by LogicalId with case-sensitive ordinal comparison,
        /// whereas the target capability lists ignore case. For example, "B" sorts before "a" here,
        /// because uppercase letters come first in ordinal order.
        /// </summary>
        private static void AddResolvedControllers(ICollection<KeyValuePair<string, string>> fields, IEnumerable<VmRestoreControllerPlan> controllers) {
            var index = 0;
            foreach (var controller in (controllers ?? Enumerable.Empty<VmRestoreControllerPlan>()).OrderBy(value => value.LogicalId, System.StringComparer.Ordinal)) {
                var prefix = "controller." + (index++).ToString(CultureInfo.InvariantCulture) + ".";
                Add(fields, prefix + "logicalId", controller.LogicalId);
                Add(fields, prefix + "family", controller.TargetFamily.ToString());
                Add(fields, prefix + "bus", Value(controller.TargetBusNumber));
            }
        }

        /// <summary>
        /// Records only the resolved target placement and format of each disk. Source-side details
        /// such as the backing path are part of the source fingerprint, not this one.
        /// </summary>
        private static void AddResolvedDisks(ICollection<KeyValuePair<string, string>> fields, IEnumerable<VmRestoreDiskPlan> disks) {
            var index = 0;
            foreach (var disk in (disks ?? Enumerable.Empty<VmRestoreDiskPlan>()).OrderBy(value => value.LogicalId, System.StringComparer.Ordinal)) {
                var prefix = "disk." + (index++).ToString(CultureInfo.InvariantCulture) + ".";
                Add(fields, prefix + "logicalId", disk.LogicalId);
                Add(fields, prefix + "uuid", disk.SourceUuid);
                Add(fields, prefix + "controller", disk.TargetControllerLogicalId);
                Add(fields, prefix + "unit", Value(disk.TargetUnitNumber));
                Add(fields, prefix + "sizeKb", Value(disk.SizeKilobytes));
                Add(fields, prefix + "mode", disk.DiskMode);
                Add(fields, prefix + "format", disk.ProvisioningFormat);
            }
        }

        /// <summary>
        /// The "resolvedNetwork." prefix keeps these keys distinct from the "network." keys used
        /// for source and target networks.
        /// </summary>
        private static void AddResolvedNetworks(ICollection<KeyValuePair<string, string>> fields, IEnumerable<VmRestoreNetworkPlan> networks) {
            var index = 0;
            foreach (var network in (networks ?? Enumerable.Empty<VmRestoreNetworkPlan>()).OrderBy(value => value.LogicalId, System.StringComparer.Ordinal)) {
                var prefix = "resolvedNetwork." + (index++).ToString(CultureInfo.InvariantCulture) + ".";
                Add(fields, prefix + "logicalId", network.LogicalId);
                Add(fields, prefix + "adapter", network.AdapterType.ToString());
                Add(fields, prefix + "stableId", network.TargetNetworkStableId);
                Add(fields, prefix + "name", network.TargetNetworkName);
                Add(fields, prefix + "switchUuid", network.TargetSwitchUuid);
                Add(fields, prefix + "portgroup", network.TargetPortgroupKey);
                Add(fields, prefix + "connected", Value(network.Connected));
                Add(fields, prefix + "startConnected", Value(network.StartConnected));
            }
        }

        /// <summary>
        /// Ordered by LogicalId like the other resolved device lists. The index reflects sorted
        /// position, not the position in the plan.
        /// </summary>
        private static void AddResolvedCdroms(ICollection<KeyValuePair<string, string>> fields, IEnumerable<VmRestoreCdromPlan> cdroms) {
            var index = 0;
            foreach (var cdrom in (cdroms ?? Enumerable.Empty<VmRestoreCdromPlan>()).OrderBy(value => value.LogicalId, System.StringComparer.Ordinal)) {
                var prefix = "resolvedCdrom." + (index++).ToString(CultureInfo.InvariantCulture) + ".";
                Add(fields, prefix + "logicalId", cdrom.LogicalId);
                Add(fields, prefix + "controller", cdrom.TargetControllerLogicalId);
                Add(fields, prefix + "unit", Value(cdrom.TargetUnitNumber));
                Add(fields, prefix + "backing", cdrom.BackingPath);
                Add(fields, prefix + "connected", Value(cdrom.Connected));
                Add(fields, prefix + "startConnected", Value(cdrom.StartConnected));
            }
        }

        /// <summary>
        /// The controller value comes from SourceControllerLogicalId, not a target controller id.
        /// </summary>
        private static void AddResolvedOptionalDevices(ICollection<KeyValuePair<string, string>> fields, IEnumerable<VmRestoreOptionalDevicePlan> devices) {
            var index = 0;
            foreach (var device in (devices ?? Enumerable.Empty<VmRestoreOptionalDevicePlan>()).OrderBy(value => value.LogicalId, System.StringComparer.Ordinal)) {
                var prefix = "resolvedOptional." + (index++).ToString(CultureInfo.InvariantCulture) + ".";
                Add(fields, prefix + "logicalId", device.LogicalId);
                Add(fields, prefix + "kind", device.Kind.ToString());
                Add(fields, prefix + "controller", device.SourceControllerLogicalId);
            }
        }

        /// <summary>
        /// A null boot plan adds no entries. Otherwise six scalar entries come first, then the boot
        /// order.
        /// </summary>
        private static void AddResolvedBoot(ICollection<KeyValuePair<string, string>> fields, VmRestoreBootOptionsPlan boot) {
            if (boot == null) return;
            Add(fields, "resolvedBoot.delay", Value(boot.BootDelay));
            Add(fields, "resolvedBoot.retry", Value(boot.BootRetryEnabled));
            Add(fields, "resolvedBoot.retryDelay", Value(boot.BootRetryDelay));
            Add(fields, "resolvedBoot.enterBios", Value(boot.EnterBiosSetup));
            Add(fields, "resolvedBoot.networkProtocol", boot.NetworkBootProtocol);
            Add(fields, "resolvedBoot.secureBoot", Value(boot.SecureBoot));
            // The boot order is not sorted. Index 0 is the first device in the list, so swapping
            // two boot devices changes the fingerprint.
            for (var index = 0; index < boot.Order.Count; index++) {
                Add(fields, "resolvedBoot.order." + index.ToString(CultureInfo.InvariantCulture) + ".kind", boot.Order[index].Kind.ToString());
                Add(fields, "resolvedBoot.order." + index.ToString(CultureInfo.InvariantCulture) + ".device", boot.Order[index].DeviceLogicalId);
            }
        }

        /// <summary>
        /// All four entries are written even when identity is null. A missing identity therefore
        /// shows up as four "&lt;null&gt;" values instead of shifting later fields.
        /// </summary>
        private static void AddIdentity(ICollection<KeyValuePair<string, string>> fields, VmRestoreSourceIdentity identity) {
            Add(fields, "identity.uuid", identity == null ? null : identity.Uuid);
            Add(fields, "identity.instanceUuid", identity == null ? null : identity.InstanceUuid);
            Add(fields, "identity.name", identity == null ? null : identity.Name);
            Add(fields, "identity.guestId", identity == null ? null : identity.GuestId);
        }

        /// <summary>
        /// The three scalar entries are always written. The feature list is empty when
        /// compatibility is null.
        /// </summary>
        private static void AddCompatibility(ICollection<KeyValuePair<string, string>> fields, VmRestoreSourceCompatibility compatibility) {
            Add(fields, "compatibility.hardwareVersion", compatibility == null ? null : compatibility.HardwareVersion);
            Add(fields, "compatibility.firmware", compatibility == null ? null : compatibility.Firmware.ToString());
            Add(fields, "compatibility.secureBoot", compatibility == null ? null : Value(compatibility.SecureBootEnabled));
            var features = compatibility == null ? Enumerable.Empty<string>() : compatibility.RequiredUnsupportedFeatures;
            var featureIndex = 0;
            // Features are sorted ignoring case. For example, ["b", "A"] yields feature.0 = "A"
            // and feature.1 = "b", whatever order the snapshot listed them in.
            foreach (var value in features.OrderBy(value => value, System.StringComparer.OrdinalIgnoreCase)) {
                Add(fields, "compatibility.feature." + (featureIndex++).ToString(CultureInfo.InvariantCulture), value);
            }
        }

        /// <summary>
        /// Each value is written as "&lt;null&gt;" when compute is null, so the three keys are
        /// always present.
        /// </summary>
        private static void AddCompute(ICollection<KeyValuePair<string, string>> fields, VmRestoreSourceCompute compute) {
            Add(fields, "compute.cpu", compute == null ? null : Value(compute.CpuCount));
            Add(fields, "compute.coresPerSocket", compute == null ? null : Value(compute.CoresPerSocket));
            Add(fields, "compute.memoryMb", compute == null ? null : Value(compute.MemoryMegabytes));
        }

        /// <summary>
        /// The six scalar boot entries are always written, as "&lt;null&gt;" when boot is null.
        /// </summary>
        private static void AddBoot(ICollection<KeyValuePair<string, string>> fields, VmRestoreSourceBoot boot) {
            Add(fields, "boot.delay", boot == null ? null : Value(boot.BootDelay));
            Add(fields, "boot.retry", boot == null ? null : Value(boot.BootRetryEnabled));
            Add(fields, "boot.retryDelay", boot == null ? null : Value(boot.BootRetryDelay));
            Add(fields, "boot.enterBios", boot == null ? null : Value(boot.EnterBiosSetup));
            Add(fields, "boot.networkProtocol", boot == null ? null : boot.NetworkBootProtocol);
            Add(fields, "boot.secureBoot", boot == null ? null : Value(boot.SecureBoot));
            // The early return is needed because the loop below reads boot.Order, and boot may be
            // null here.
            if (boot == null) return;
            // Like the resolved boot order, this keeps list position instead of sorting.
            for (var index = 0; index < boot.Order.Count; index++) {
                var device = boot.Order[index];
                Add(fields, "boot.order." + index.ToString(CultureInfo.InvariantCulture) + ".kind", device.Kind.ToString());
                Add(fields, "boot.order." + index.ToString(CultureInfo.InvariantCulture) + ".device", device.DeviceLogicalId);
            }
        }

        /// <summary>
        /// The paths are stored as given, so any difference in path text changes the fingerprint.
        /// </summary>
        private static void AddFiles(ICollection<KeyValuePair<string, string>> fields, VmRestoreSourceFiles files) {
            Add(fields, "files.vmx", files == null ? null : files.VmxPath);
            Add(fields, "files.nvram", files == null ? null : files.NvramPath);
            Add(fields, "files.preferredVmx", files == null ? null : files.PreferredVmxFileName);
        }

        /// <summary>
        /// Controllers are sorted by LogicalId using case-sensitive ordinal comparison. Unlike the
        /// resolved plan, the source side also records the original device key and the VDDK adapter
        /// type.
        /// </summary>
        private static void AddControllers(ICollection<KeyValuePair<string, string>> fields, IEnumerable<VmRestoreSourceController> controllers) {
            var index = 0;
            foreach (var controller in (controllers ?? Enumerable.Empty<VmRestoreSourceController>()).OrderBy(value => value.LogicalId, System.StringComparer.Ordinal)) {
                var prefix = "controller." + (index++).ToString(CultureInfo.InvariantCulture) + ".";
                Add(fields, prefix + "logicalId", controller.LogicalId);
                Add(fields, prefix + "sourceKey", Value(controller.SourceDeviceKey));
                Add(fields, prefix + "family", controller.Family.ToString());
                Add(fields, prefix + "bus", Value(controller.BusNumber));
                Add(fields, prefix + "vddkAdapter", Value(controller.VddkAdapterType));
            }
        }

        /// <summary>
        /// Records both the logical placement (controller id and unit) and the physical backing
        /// (object id and path) of each source disk.
        /// </summary>
        private static void AddDisks(ICollection<KeyValuePair<string, string>> fields, IEnumerable<VmRestoreSourceDisk> disks) {
            var index = 0;
            foreach (var disk in (disks ?? Enumerable.Empty<VmRestoreSourceDisk>()).OrderBy(value => value.LogicalId, System.StringComparer.Ordinal)) {
                var prefix = "disk." + (index++).ToString(CultureInfo.InvariantCulture) + ".";
                Add(fields, prefix + "logicalId", disk.LogicalId);
                Add(fields, prefix + "sourceKey", Value(disk.SourceDeviceKey));
                Add(fields, prefix + "uuid", disk.SourceUuid);
                Add(fields, prefix + "controller", disk.ControllerLogicalId);
                Add(fields, prefix + "unit", Value(disk.UnitNumber));
                Add(fields, prefix + "backingId", disk.BackingObjectId);
                Add(fields, prefix + "sourcePath", disk.SourcePath);
                Add(fields, prefix + "sizeKb", Value(disk.SizeKilobytes));
                Add(fields, prefix + "mode", disk.DiskMode);
                Add(fields, prefix + "format", disk.ProvisioningFormat);
            }
        }

        /// <summary>
        /// Source networks include the MAC address and the original switch and portgroup as seen on
        /// the source.
        /// </summary>
        private static void AddNetworks(ICollection<KeyValuePair<string, string>> fields, IEnumerable<VmRestoreSourceNetwork> networks) {
            var index = 0;
            foreach (var network in (networks ?? Enumerable.Empty<VmRestoreSourceNetwork>()).OrderBy(value => value.LogicalId, System.StringComparer.Ordinal)) {
                var prefix = "network." + (index++).ToString(CultureInfo.InvariantCulture) + ".";
                Add(fields, prefix + "logicalId", network.LogicalId);
                Add(fields, prefix + "sourceKey", Value(network.SourceDeviceKey));
                Add(fields, prefix + "adapter", network.AdapterType.ToString());
                Add(fields, prefix + "mac", network.MacAddress);
                Add(fields, prefix + "backing", network.BackingKind);
                Add(fields, prefix + "name", network.NetworkName);
                Add(fields, prefix + "switchUuid", network.SwitchUuid);
                Add(fields, prefix + "portgroup", network.PortgroupKey);
                // The connection flags share this item's prefix, producing keys such as
                // "network.0.connected". Nothing is added when Connectable is null.
                AddConnectable(fields, prefix, network.Connectable);
            }
        }

        private static void AddCdroms(ICollection<KeyValuePair<string, string>> fields, IEnumerable<VmRestoreSourceCdrom> cdroms) {
            var index = 0;
            foreach (var cdrom in (cdroms ?? Enumerable.Empty<VmRestoreSourceCdrom>()).OrderBy(value => value.LogicalId, System.StringComparer.Ordinal)) {
                var prefix = "cdrom." + (index++).ToString(CultureInfo.InvariantCulture) + ".";
                Add(fields, prefix + "logicalId", cdrom.LogicalId);
                Add(fields, prefix + "sourceKey", Value(cdrom.SourceDeviceKey));
                Add(fields, prefix + "controller", cdrom.ControllerLogicalId);
                Add(fields, prefix + "unit", Value(cdrom.UnitNumber));
                Add(fields, prefix + "backing", cdrom.BackingPath);
                AddConnectable(fields, prefix, cdrom.Connectable);
            }
        }

        /// <summary>
        /// Optional devices carry the widest field set. The scalar fields come first, then
        /// connection flags, backing, and the two sorted lists, all under "optional.N.".
        /// </summary>
        private static void AddOptionalDevices(ICollection<KeyValuePair<string, string>> fields, IEnumerable<VmRestoreSourceOptionalDevice> devices) {
            var index = 0;
            foreach (var device in (devices ?? Enumerable.Empty<VmRestoreSourceOptionalDevice>()).OrderBy(value => value.LogicalId, System.StringComparer.Ordinal)) {
                var prefix = "optional." + (index++).ToString(CultureInfo.InvariantCulture) + ".";
                Add(fields, prefix + "logicalId", device.LogicalId);
                Add(fields, prefix + "sourceKey", Value(device.SourceDeviceKey));
                Add(fields, prefix + "kind", device.Kind.ToString());
                Add(fields, prefix + "controller", device.ControllerLogicalId);
                Add(fields, prefix + "unit", Value(device.UnitNumber));
                Add(fields, prefix + "bus", Value(device.BusNumber));
                Add(fields, prefix + "autoConnect", Value(device.AutoConnectDevices));
                Add(fields, prefix + "ehci", Value(device.EhciEnabled));
                Add(fields, prefix + "vendor", Value(device.Vendor));
                Add(fields, prefix + "product", Value(device.Product));
                Add(fields, prefix + "yieldOnPoll", Value(device.YieldOnPoll));
                AddConnectable(fields, prefix, device.Connectable);
                // Backing fields go under "backing." beneath the device prefix, for example
                // "optional.0.backing.kind".
                AddOptionalBacking(fields, prefix, device.Backing);
                AddSorted(fields, prefix + "family", device.Families);
                AddSorted(fields, prefix + "speed", device.Speeds);
            }
        }

        /// <summary>
        /// A null backing adds no entries, so a device without a backing has fewer fields than one
        /// with a backing whose fields are all empty.
        /// </summary>
        private static void AddOptionalBacking(ICollection<KeyValuePair<string, string>> fields, string prefix, VmRestoreSourceOptionalBacking backing) {
            if (backing == null) return;
            Add(fields, prefix + "backing.kind", backing.Kind.ToString());
            Add(fields, prefix + "backing.device", backing.DeviceName);
            Add(fields, prefix + "backing.file", backing.FileName);
            Add(fields, prefix + "backing.pipe", backing.PipeName);
            Add(fields, prefix + "backing.endpoint", backing.Endpoint);
            Add(fields, prefix + "backing.serviceUri", backing.ServiceUri);
            Add(fields, prefix + "backing.direction", backing.Direction);
            Add(fields, prefix + "backing.proxyUri", backing.ProxyUri);
            Add(fields, prefix + "backing.host", backing.HostName);
            Add(fields, prefix + "backing.autoDetect", Value(backing.UseAutoDetect));
            Add(fields, prefix + "backing.noRxLoss", Value(backing.NoRxLoss));
        }

        /// <summary>
        /// Shared by networks, CD-ROMs and optional devices, which is why it takes the caller's
        /// prefix instead of building its own.
        /// </summary>
        private static void AddConnectable(ICollection<KeyValuePair<string, string>> fields, string prefix, VmRestoreSourceConnectable connectable) {
            if (connectable == null) return;
            Add(fields, prefix + "connected", Value(connectable.Connected));
            Add(fields, prefix + "startConnected", Value(connectable.StartConnected));
            Add(fields, prefix + "allowGuestControl", Value(connectable.AllowGuestControl));
        }

        /// <summary>
        /// Only datastore names are recorded, sorted ignoring case under "datastore.0",
        /// "datastore.1" and so on. A null list gives no entries.
        /// </summary>
        private static void AddDatastores(ICollection<KeyValuePair<string, string>> fields, IEnumerable<VmRestoreSourceDatastore> datastores) {
            AddSorted(fields, "datastore", (datastores ?? Enumerable.Empty<VmRestoreSourceDatastore>()).Select(value => value.Name));
        }

        /// <summary>
        /// Sorts values ordinally ignoring case, then numbers them from zero. For example,
        /// ["vmx-19", "VMX-15"] gives hardwareVersion.0 = "VMX-15" and hardwareVersion.1 =
        /// "vmx-19". Duplicates are kept, each with its own index. A null list adds nothing, and a
        /// null item sorts first and is stored as "&lt;null&gt;".
        /// </summary>
        private static void AddSorted(ICollection<KeyValuePair<string, string>> fields, string prefix, IEnumerable<string> values) {
            var index = 0;
            foreach (var value in (values ?? Enumerable.Empty<string>()).OrderBy(item => item, System.StringComparer.OrdinalIgnoreCase)) {
                Add(fields, prefix + "." + (index++).ToString(CultureInfo.InvariantCulture), value);
            }
        }

        /// <summary>
        /// Formats with the invariant culture, so numbers never pick up locale-specific separators
        /// and booleans become "True" or "False". A null argument gives "&lt;null&gt;", the same
        /// placeholder that Add uses.
        /// </summary>
        private static string Value(object value) {
            return value == null
                ? "<null>"
                : System.Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Appends in call order, and that order is part of what the hasher receives. A null value
        /// is stored as "&lt;null&gt;", while the name is used as given.
        /// </summary>
        private static void Add(ICollection<KeyValuePair<string, string>> fields, string name, string value) {
            fields.Add(new KeyValuePair<string, string>(name, value ?? "<null>"));
        }
    }
}
