/*
 * Checks a VM's current hardware against an existing-VM reconcile plan and returns error and
 * warning diagnostics instead of throwing. Every entry point first builds a ValidationInventory
 * from the current device array. That step maps each desired controller's logical id to the key of
 * the current controller it matched, and later checks use those keys to judge disk slots. Each
 * device matched to the plan is recorded by key, so that duplicates, leftover devices and boot
 * references can be judged at the end. ValidateRequiredDevices checks that disks exist, sit in an
 * allowed slot and had their data transferred. ValidateFinal checks the whole configuration. Each
 * has an overload that identifies disks through task-owned bindings and one that uses the matcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VMM65
{
    /// <summary>
    /// Holds no state besides the matcher. Each call creates its own diagnostic lists and
    /// inventory, so calls do not affect one another.
    /// </summary>
    internal sealed class ExistVmDeviceValidator
    {
        private readonly ExistVmDeviceMatcher _matcher;

        internal ExistVmDeviceValidator() : this(new ExistVmDeviceMatcher()) { }

        internal ExistVmDeviceValidator(ExistVmDeviceMatcher matcher)
        {
            // A null matcher falls back to a default instance, so _matcher is never null in the
            // methods below.
            _matcher = matcher ?? new ExistVmDeviceMatcher();
        }

        /// <summary>
        /// Identifies each desired disk through its binding's device key rather than by matching.
        /// BuildInventory has already added an error when the plan or hardware is missing. A null
        /// binding set adds its own error, and both can appear in one result.
        /// </summary>
        internal ExistVmValidationResult ValidateRequiredDevices(ExistVmReconcilePlan plan,
            Vim25Api.VirtualMachineConfigInfo current, ExistVmDeviceBindingSet bindings,
            IDictionary<string, bool> diskTransferResults)
        {
            var errors = new List<VmRestoreHardwarePlanDiagnostic>();
            var warnings = new List<VmRestoreHardwarePlanDiagnostic>();
            var inventory = BuildInventory(plan, current, errors);
            if (inventory == null || bindings == null)
            {
                if (bindings == null) Add(errors, "task-disk-bindings-missing",
                    "task-owned disk bindings are required");
                return ExistVmValidationResult.From(errors, warnings);
            }
            ValidateIdentity(plan, current, errors);
            foreach (var desired in plan.Desired.Disks)
            {
                // A desired disk counts as present only if its binding exists, is task-owned and
                // names a key found among the current disks. Any failure gives one error and skips
                // the backing, slot and transfer checks for that disk.
                var binding = bindings.Find(desired.LogicalId);
                var device = binding == null ? null : inventory.Disks.SingleOrDefault(
                    x => x.key == binding.DeviceKey);
                if (binding == null || !binding.TaskOwned || device == null)
                {
                    Add(errors, "required-task-disk-missing",
                        "task-owned disk is missing: " + desired.LogicalId);
                    continue;
                }
                ValidateBoundDiskBacking(plan, desired, binding, device, errors);
                ValidateRequiredDiskSlot(plan, desired, device, inventory, errors);
                bool transferred;
                // A null result map, an absent entry and a false entry are all reported the same
                // way. For example, {"disk-0": true} with desired disks disk-0 and disk-1 gives
                // one error, for disk-1.
                if (diskTransferResults == null || !diskTransferResults.TryGetValue(
                    desired.LogicalId, out transferred) || !transferred)
                    Add(errors, "required-disk-transfer-incomplete",
                        "required disk data transfer did not succeed: " + desired.LogicalId);
            }
            // Runs after the loop over every desired disk, so a key shared by two bindings is
            // reported even when each disk passed on its own.
            ValidateUniqueDiskBindings(plan, bindings, errors);
            return ExistVmValidationResult.From(errors, warnings);
        }

        /// <summary>
        /// Matcher-based counterpart to the binding overload. A Missing state and any other failed
        /// match give different error codes, and only a successful match goes on to the slot and
        /// transfer checks.
        /// </summary>
        internal ExistVmValidationResult ValidateRequiredDevices(ExistVmReconcilePlan plan,
            Vim25Api.VirtualMachineConfigInfo current, IDictionary<string, bool> diskTransferResults)
        {
            var errors = new List<VmRestoreHardwarePlanDiagnostic>();
            var warnings = new List<VmRestoreHardwarePlanDiagnostic>();
            var inventory = BuildInventory(plan, current, errors);
            if (inventory == null) return ExistVmValidationResult.From(errors, warnings);
            ValidateIdentity(plan, current, errors);

            foreach (var desired in plan.Desired.Disks)
            {
                var match = MatchDesiredDisk(plan, desired, inventory, false);
                if (match.State == ExistVmDeviceMatchState.Missing) Add(errors,
                    "required-disk-missing", "required disk is missing: " + desired.LogicalId);
                else if (!match.Success) Add(errors, match.ErrorCode,
                    match.ErrorMessage + ": " + desired.LogicalId);
                else
                {
                    ValidateRequiredDiskSlot(plan, desired, (Vim25Api.VirtualDisk)match.Device,
                        inventory, errors);
                    bool transferred;
                    if (diskTransferResults == null ||
                        !diskTransferResults.TryGetValue(desired.LogicalId, out transferred) ||
                        !transferred) Add(errors, "required-disk-transfer-incomplete",
                        "required disk data transfer did not succeed: " + desired.LogicalId);
                }
            }
            // Matches every desired disk again here, because the loop above does not record
            // matched keys and cannot see two desired disks landing on one device.
            ValidateUniqueDesiredDevices(plan, inventory, errors, false);
            return ExistVmValidationResult.From(errors, warnings);
        }

        /// <summary>
        /// Final check for the binding path. Unbound current disks are already reported as errors
        /// by ValidateFinalBoundDisks, so the leftover check here looks only at non-disk devices
        /// and avoids reporting a disk twice.
        /// </summary>
        internal ExistVmValidationResult ValidateFinal(ExistVmReconcilePlan plan,
            Vim25Api.VirtualMachineConfigInfo current, ExistVmDeviceBindingSet bindings)
        {
            var errors = new List<VmRestoreHardwarePlanDiagnostic>();
            var warnings = new List<VmRestoreHardwarePlanDiagnostic>();
            var inventory = BuildInventory(plan, current, errors);
            if (inventory == null || bindings == null)
            {
                if (bindings == null) Add(errors, "task-disk-bindings-missing",
                    "task-owned disk bindings are required");
                return ExistVmValidationResult.From(errors, warnings);
            }
            ValidateIdentity(plan, current, errors);
            // BuildInventory already added an error for each controller it could not map, so this
            // check repeats "required-controller-missing" for every desired controller absent from
            // ControllerKeys, whatever the reason.
            ValidateDesiredControllers(plan, inventory, errors);
            ValidateFinalBoundDisks(plan, inventory, bindings, errors);
            ValidateFinalNetworks(plan, inventory, errors, warnings);
            ValidateFinalCdroms(plan, inventory, errors, warnings);
            // Reads the raw device array rather than the inventory and only ever adds warnings.
            ValidateOptionalDevices(plan, current, warnings);
            // Must follow the disk, network and CD-ROM checks, because those are what fill
            // MatchedDeviceKeys.
            ValidateExtraNonDiskDevices(inventory, errors, warnings);
            ValidateHardwareSettings(plan, current, errors);
            // Runs after all matching, since a boot entry is accepted only if its device key was
            // marked matched.
            ValidateBootOrder(plan, current, inventory, errors);
            ValidateUniqueDiskBindings(plan, bindings, errors);
            return ExistVmValidationResult.From(errors, warnings);
        }

        /// <summary>
        /// Final check for the matcher path. Leftover disks here are errors and other leftover
        /// managed devices are warnings.
        /// </summary>
        internal ExistVmValidationResult ValidateFinal(ExistVmReconcilePlan plan,
            Vim25Api.VirtualMachineConfigInfo current)
        {
            var errors = new List<VmRestoreHardwarePlanDiagnostic>();
            var warnings = new List<VmRestoreHardwarePlanDiagnostic>();
            var inventory = BuildInventory(plan, current, errors);
            if (inventory == null) return ExistVmValidationResult.From(errors, warnings);
            ValidateIdentity(plan, current, errors);
            ValidateDesiredControllers(plan, inventory, errors);
            ValidateFinalDisks(plan, inventory, errors);
            ValidateFinalNetworks(plan, inventory, errors, warnings);
            ValidateFinalCdroms(plan, inventory, errors, warnings);
            ValidateOptionalDevices(plan, current, warnings);
            ValidateExtraManagedDevices(inventory, errors, warnings);
            ValidateHardwareSettings(plan, current, errors);
            ValidateBootOrder(plan, current, inventory, errors);
            ValidateUniqueDesiredDevices(plan, inventory, errors, true);
            return ExistVmValidationResult.From(errors, warnings);
        }

        /// <summary>
        /// Pairs each optional-device plan with one current optional device, using each current
        /// device at most once. Plans for controllers are processed first, ordered by source key,
        /// so that a child device naming a SourceControllerLogicalId can look up the key its
        /// controller matched. Nothing found gives a warning, never an error.
        /// </summary>
        private static void ValidateOptionalDevices(ExistVmReconcilePlan plan,
            Vim25Api.VirtualMachineConfigInfo current,
            IList<VmRestoreHardwarePlanDiagnostic> warnings)
        {
            // A null plan list is treated as empty, so every optional device on the VM is then
            // reported as extra.
            var optionalPlans = plan.Desired.OptionalDevices ?? new List<VmRestoreOptionalDevicePlan>();
            var original = current.hardware.device.Where(VmRestoreOptionalDevice.IsOptional)
                .OrderBy(x => x.key).ToList();
            var matchedKeys = new HashSet<int>();
            // Maps an optional controller's logical id to the current device key it matched, and
            // is filled only as controllers are processed.
            var controllerKeys = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var item in optionalPlans.OrderBy(
                x => VmRestoreOptionalDevice.IsController(x.Kind) ? 0 : 1).ThenBy(x => x.SourceDeviceKey))
            {
                var candidates = original.Where(x => !matchedKeys.Contains(x.key) &&
                    VmRestoreOptionalDevice.Matches(item, x));
                // If the named controller was never matched, the candidate set becomes empty and
                // the device is reported missing, even when a device of the right kind exists.
                if (!string.IsNullOrWhiteSpace(item.SourceControllerLogicalId))
                {
                    int controllerKey;
                    candidates = controllerKeys.TryGetValue(item.SourceControllerLogicalId, out controllerKey)
                        ? candidates.Where(x => x.controllerKeySpecified && x.controllerKey == controllerKey)
                        : Enumerable.Empty<Vim25Api.VirtualDevice>();
                }
                // Prefers the candidate whose key equals the source key, then the lowest key. For
                // example, with source key 4000 and candidates 3002 and 4000 it picks 4000, and
                // with candidates 3002 and 3005 it picks 3002.
                var match = candidates.OrderByDescending(x => x.key == item.SourceDeviceKey).ThenBy(x => x.key).FirstOrDefault();
                if (match == null)
                {
                    Add(warnings, "optional-device-missing",
                        "optional source device is missing: " + item.LogicalId);
                    continue;
                }
                matchedKeys.Add(match.key);
                if (VmRestoreOptionalDevice.IsController(item.Kind)) controllerKeys[item.LogicalId] = match.key;
            }
            // Any optional device still unclaimed after every plan has been processed is reported
            // as extra.
            foreach (var extra in original.Where(x => !matchedKeys.Contains(x.key)))
                Add(warnings, "optional-device-extra",
                    "extra optional device remains: " + DescribeDevice(extra));
        }

        /// <summary>
        /// Returns null, after adding one error, when the plan, its desired state, the config, the
        /// hardware or the device array is missing. Callers stop at a null result. Otherwise each
        /// desired controller is matched against the supported controllers only.
        /// </summary>
        private ValidationInventory BuildInventory(ExistVmReconcilePlan plan,
            Vim25Api.VirtualMachineConfigInfo current,
            IList<VmRestoreHardwarePlanDiagnostic> errors)
        {
            if (plan == null || plan.Desired == null || current == null || current.hardware == null ||
                current.hardware.device == null)
            {
                Add(errors, "validation-inventory-missing",
                    "reconcile plan and current VM hardware are required");
                return null;
            }
            var inventory = new ValidationInventory(current.hardware.device);
            foreach (var desired in plan.Desired.Controllers)
            {
                var match = _matcher.MatchController(desired, inventory.Controllers);
                if (match.State == ExistVmDeviceMatchState.Missing)
                    Add(errors, "required-controller-missing",
                        "required controller is missing: " + desired.LogicalId);
                else if (!match.Success) Add(errors, match.ErrorCode,
                    match.ErrorMessage + ": " + desired.LogicalId);
                else if (inventory.ControllerKeys.Values.Contains(match.Device.key))
                    Add(errors, "identity-ambiguous",
                        "one controller matched multiple desired controllers: " + match.Device.key);
                else
                {
                    // Only successful, unique matches reach ControllerKeys and MatchedDeviceKeys.
                    // Later slot checks treat any unmapped controller id as a failed slot.
                    inventory.ControllerKeys.Add(desired.LogicalId, match.Device.key);
                    MarkMatched(inventory, match.Device, desired.LogicalId, errors);
                }
            }
            return inventory;
        }

        private static void ValidateIdentity(ExistVmReconcilePlan plan,
            Vim25Api.VirtualMachineConfigInfo current,
            IList<VmRestoreHardwarePlanDiagnostic> errors)
        {
            // Compares both UUIDs through Same, ignoring case and treating null as empty. "ABC"
            // matches "abc", and an expected null matches only a null or empty current value.
            if (!Same(plan.ExpectedBiosUuid, current.uuid) ||
                !Same(plan.ExpectedInstanceUuid, current.instanceUuid))
                Add(errors, "vm-identity-changed",
                    "BIOS UUID or instance UUID changed during restore");
        }

        /// <summary>
        /// Accepts a disk either on its target controller or on the controller it occupied before a
        /// Move action. Its unit must be the target unit or the action's current unit. The two
        /// conditions are checked independently. For example, with target C1 unit 2 and a move from
        /// C0 unit 5, the slots C0:5, C1:2 and C1:5 pass, and C0:3 fails.
        /// </summary>
        private static void ValidateRequiredDiskSlot(ExistVmReconcilePlan plan,
            VmRestoreDiskPlan desired,
            Vim25Api.VirtualDisk actual,
            ValidationInventory inventory,
            IList<VmRestoreHardwarePlanDiagnostic> errors)
        {
            var action = plan.Actions.FirstOrDefault(x => x.DeviceKind == ExistVmDeviceKind.Disk &&
                x.LogicalId == desired.LogicalId);
            int expectedControllerKey;
            var targetController = inventory.ControllerKeys.TryGetValue(
                desired.TargetControllerLogicalId, out expectedControllerKey) && actual.controllerKeySpecified &&
                actual.controllerKey == expectedControllerKey;
            // Counts only for a Move action whose recorded current device has a controller key
            // that equals the disk's present controller key.
            var movedDisk = action != null && action.Kind == ExistVmDeviceActionKind.Move &&
                action.CurrentDevice != null && action.CurrentDevice.controllerKeySpecified &&
                actual.controllerKeySpecified && actual.controllerKey == action.CurrentDevice.controllerKey;
            var allowedUnits = new HashSet<int> { desired.TargetUnitNumber };
            // The action's current unit is allowed only when the action records one. Otherwise
            // only the target unit passes.
            if (action != null && action.CurrentUnitNumber.HasValue)
                allowedUnits.Add(action.CurrentUnitNumber.Value);
            if (!(targetController || movedDisk) || !actual.unitNumberSpecified ||
                !allowedUnits.Contains(actual.unitNumber))
                Add(errors, "required-disk-slot-invalid",
                    "required disk is not attached to an approved controller slot: " +
                    desired.LogicalId);
        }

        /// <summary>
        /// Adds an error for each desired controller that BuildInventory left unmapped.
        /// </summary>
        private static void ValidateDesiredControllers(ExistVmReconcilePlan plan,
            ValidationInventory inventory, IList<VmRestoreHardwarePlanDiagnostic> errors)
        {
            foreach (var desired in plan.Desired.Controllers)
            {
                if (!inventory.ControllerKeys.ContainsKey(desired.LogicalId))
                    Add(errors, "required-controller-missing",
                        "required controller is missing: " + desired.LogicalId);
            }
        }

        /// <summary>
        /// Unlike the required-phase slot check, the final check accepts only the exact target
        /// controller and target unit, with no allowance for a pre-move slot.
        /// </summary>
        private void ValidateFinalDisks(ExistVmReconcilePlan plan, ValidationInventory inventory,
            IList<VmRestoreHardwarePlanDiagnostic> errors)
        {
            foreach (var desired in plan.Desired.Disks)
            {
                var match = MatchDesiredDisk(plan, desired, inventory, true);
                if (match.State == ExistVmDeviceMatchState.Missing)
                {
                    Add(errors, "required-disk-missing", "required disk is missing: " + desired.LogicalId);
                    continue;
                }
                if (!match.Success)
                {
                    Add(errors, match.ErrorCode, match.ErrorMessage + ": " + desired.LogicalId);
                    continue;
                }
                var disk = (Vim25Api.VirtualDisk)match.Device;
                int controllerKey;
                if (!inventory.ControllerKeys.TryGetValue(desired.TargetControllerLogicalId,
                        out controllerKey) || !disk.controllerKeySpecified ||
                    disk.controllerKey != controllerKey || !disk.unitNumberSpecified ||
                    disk.unitNumber != desired.TargetUnitNumber)
                    Add(errors, "required-disk-final-slot-invalid",
                        "disk is not in its final slot: " + desired.LogicalId);
                // The disk is marked even when its slot is wrong, so it is not reported again as
                // an extra device and boot entries pointing at it still count as matched.
                MarkMatched(inventory, disk, desired.LogicalId, errors);
            }
        }

        /// <summary>
        /// Final disk check through bindings. Each desired disk must resolve to a task-owned
        /// binding whose key exists, use the planned backing and sit exactly in its target slot.
        /// Afterwards any current disk not claimed this way is reported.
        /// </summary>
        private static void ValidateFinalBoundDisks(ExistVmReconcilePlan plan,
            ValidationInventory inventory,
            ExistVmDeviceBindingSet bindings,
            IList<VmRestoreHardwarePlanDiagnostic> errors)
        {
            var taskDiskKeys = new HashSet<int>();
            foreach (var desired in plan.Desired.Disks)
            {
                var binding = bindings.Find(desired.LogicalId);
                var disk = binding == null ? null : inventory.Disks.SingleOrDefault(
                    x => x.key == binding.DeviceKey);
                if (binding == null || !binding.TaskOwned || disk == null)
                {
                    Add(errors, "required-task-disk-missing",
                        "task-owned disk is missing: " + desired.LogicalId);
                    continue;
                }
                // Keys are recorded only for disks that passed the presence check, so a disk bound
                // by a binding that is not task-owned is later reported as historical.
                taskDiskKeys.Add(binding.DeviceKey);
                ValidateBoundDiskBacking(plan, desired, binding, disk, errors);
                int controllerKey;
                if (!inventory.ControllerKeys.TryGetValue(desired.TargetControllerLogicalId,
                        out controllerKey) || !disk.controllerKeySpecified || disk.controllerKey !=
                    controllerKey || !disk.unitNumberSpecified ||
                    disk.unitNumber != desired.TargetUnitNumber)
                    Add(errors, "required-disk-final-slot-invalid",
                        "disk is not in its final slot: " + desired.LogicalId);
                MarkMatched(inventory, disk, desired.LogicalId, errors);
            }
            // Every current disk outside the task-owned set is an error, including disks the plan
            // never mentions.
            foreach (var disk in inventory.Disks.Where(x => !taskDiskKeys.Contains(x.key)))
                Add(errors, "historical-disk-remains",
                    "historical disk record remains: " + DescribeDevice(disk));
        }

        /// <summary>
        /// The expected path is the disk action's TargetDescriptorPath when set, otherwise the path
        /// stored in the binding. When both are blank the backing is not checked at all.
        /// </summary>
        private static void ValidateBoundDiskBacking(ExistVmReconcilePlan plan,
            VmRestoreDiskPlan desired,
            ExistVmDeviceBinding binding,
            Vim25Api.VirtualDisk actual,
            IList<VmRestoreHardwarePlanDiagnostic> errors)
        {
            var action = plan.Actions.FirstOrDefault(x => x.DeviceKind ==
                ExistVmDeviceKind.Disk && string.Equals(x.LogicalId, desired.LogicalId,
                StringComparison.Ordinal));
            var expectedPath = action != null && !string.IsNullOrWhiteSpace(action.TargetDescriptorPath)
                ? action.TargetDescriptorPath
                : binding.DescriptorPath;
            var actualPath = ExistVmDeviceMatcher.DiskDescriptorPath(actual);
            // The comparison ignores case and treats null as empty, so "[ds1] a.vmdk" matches
            // "[DS1] A.VMDK".
            if (!string.IsNullOrWhiteSpace(expectedPath) && !Same(expectedPath, actualPath))
                Add(errors, "required-disk-backing-mismatch",
                    "task-owned disk backing differs from the restore plan: " + desired.LogicalId);
        }

        /// <summary>
        /// Collects the task-owned bindings of the desired disks and compares their key count with
        /// the distinct key count. For example, disks A and B both bound to key 2001 give 2
        /// bindings but 1 distinct key, which is an error.
        /// </summary>
        private static void ValidateUniqueDiskBindings(ExistVmReconcilePlan plan,
            ExistVmDeviceBindingSet bindings, IList<VmRestoreHardwarePlanDiagnostic> errors)
        {
            var taskBindings = plan.Desired.Disks.Select(x => bindings.Find(x.LogicalId))
                .Where(x => x != null && x.TaskOwned).ToList();
            if (taskBindings.Select(x => x.DeviceKey).Distinct().Count() != taskBindings.Count)
                Add(errors, "task-disk-binding-ambiguous",
                    "one task-owned disk key maps to multiple restore disks");
        }

        private void ValidateFinalNetworks(ExistVmReconcilePlan plan,
            ValidationInventory inventory, IList<VmRestoreHardwarePlanDiagnostic> errors,
            IList<VmRestoreHardwarePlanDiagnostic> warnings)
        {
            foreach (var desired in plan.Desired.Networks)
            {
                // A NIC named in the desired boot order has its failures reported as errors, and
                // any other NIC only as warnings.
                var requireBoot = IsBootRequired(plan, VmRestoreBootDeviceKind.Network, desired.LogicalId);
                var diagnostics = requireBoot ? errors : warnings;
                var match = _matcher.MatchNetwork(desired, inventory.Networks, false);
                if (match.State == ExistVmDeviceMatchState.Missing)
                {
                    Add(diagnostics, "required-network-missing",
                        "required NIC is missing: " + desired.LogicalId);
                    continue;
                }
                if (!match.Success)
                {
                    Add(diagnostics, match.ErrorCode, match.ErrorMessage + ": " + desired.LogicalId);
                    continue;
                }
                // An ambiguous match is always an error, whatever severity the NIC's other
                // diagnostics get.
                MarkMatched(inventory, match.Device, desired.LogicalId, errors);
                var action = plan.Actions.FirstOrDefault(x => x.DeviceKind ==
                    ExistVmDeviceKind.Network && x.LogicalId == desired.LogicalId);
                var actual = (Vim25Api.VirtualEthernetCard)match.Device;
                var disconnect = action != null && action.DisconnectNetwork;
                if (!NetworkPropertiesMatch(desired, actual, disconnect))
                    Add(diagnostics, "required-network-properties-mismatch",
                        "NIC properties differ from the restore plan: " + desired.LogicalId + ", " +
                        DescribeDevice(actual));
                // With a disconnect action, a NIC left connected or set to connect at power-on is
                // reported at the NIC's severity. A properly disconnected NIC still gets a warning
                // noting that it was kept.
                if (action != null && action.DisconnectNetwork)
                {
                    var connectable = match.Device.connectable;
                    if (connectable != null && (connectable.connected || connectable.startConnected))
                        Add(diagnostics, "unmapped-network-still-connected",
                            "unmapped NIC remains connected: " + desired.LogicalId);
                    else Add(warnings, "network-unmapped-disconnected",
                        "unmapped NIC was retained disconnected: " + desired.LogicalId);
                }
            }
        }

        /// <summary>
        /// Same severity rule as networks: a CD-ROM named in the desired boot order has its
        /// failures reported as errors, and any other only as warnings.
        /// </summary>
        private void ValidateFinalCdroms(ExistVmReconcilePlan plan,
            ValidationInventory inventory, IList<VmRestoreHardwarePlanDiagnostic> errors,
            IList<VmRestoreHardwarePlanDiagnostic> warnings)
        {
            foreach (var desired in plan.Desired.Cdroms)
            {
                var diagnostics = IsBootRequired(plan, VmRestoreBootDeviceKind.Cdrom,
                    desired.LogicalId) ? errors : warnings;
                var match = _matcher.MatchCdrom(desired, inventory.Cdroms, inventory.ControllerKeys);
                if (match.State == ExistVmDeviceMatchState.Missing)
                {
                    Add(diagnostics, "required-cdrom-missing",
                        "required CD-ROM is missing: " + desired.LogicalId);
                    continue;
                }
                if (!match.Success)
                {
                    Add(diagnostics, match.ErrorCode, match.ErrorMessage + ": " + desired.LogicalId);
                    continue;
                }
                MarkMatched(inventory, match.Device, desired.LogicalId, errors);
                var actual = (Vim25Api.VirtualCdrom)match.Device;
                // The property check takes no plan values, so every matched CD-ROM is held to the
                // same rule.
                if (!CdromPropertiesMatch(actual))
                    Add(diagnostics, "required-cdrom-properties-mismatch",
                        "CD-ROM properties differ from the restore plan: " + desired.LogicalId + ", " +
                        DescribeDevice(actual));
            }
        }

        /// <summary>
        /// Returns false when the adapter type cannot be mapped or differs from the plan. A
        /// disconnect forces both expected connection flags to false, and a null connectable counts
        /// as false for both. For example, a desired Connected true with disconnect gives an
        /// expected value of false, so an actual connected NIC fails.
        /// </summary>
        private static bool NetworkPropertiesMatch(VmRestoreNetworkPlan desired,
            Vim25Api.VirtualEthernetCard actual, bool disconnect)
        {
            VmRestoreNetworkAdapterFamily actualFamily;
            if (!VmRestoreNetworkAdapterTypeMap.TryFromSdkDevice(actual, out actualFamily) ||
                actualFamily != desired.AdapterType) return false;
            var expectedConnected = !disconnect && desired.Connected;
            var expectedStart = !disconnect && desired.StartConnected;
            var connectable = ((Vim25Api.VirtualDevice)actual).connectable;
            if ((connectable != null && connectable.connected) != expectedConnected ||
                (connectable != null && connectable.startConnected) != expectedStart)
                return false;
            // Backing is not compared when the NIC is to be disconnected or the plan names no
            // target network.
            if (disconnect || string.IsNullOrWhiteSpace(desired.TargetNetworkStableId)) return true;
            var standard = ((Vim25Api.VirtualDevice)actual).backing as
                Vim25Api.VirtualEthernetCardNetworkBackingInfo;
            // A standard backing is compared by network name only. Otherwise a distributed port
            // must match both switch UUID and portgroup key, and any other backing type fails.
            if (standard != null)
                return Same(desired.TargetNetworkName, standard.deviceName);
            var distributed = ((Vim25Api.VirtualDevice)actual).backing as
                Vim25Api.VirtualEthernetCardDistributedVirtualPortBackingInfo;
            var port = distributed == null ? null : distributed.port;
            return port != null && Same(desired.TargetSwitchUuid, port.switchUuid) &&
                Same(desired.TargetPortgroupKey, port.portgroupKey);
        }

        /// <summary>
        /// Passes only with a remote ATAPI backing that is neither connected nor set to connect at
        /// power-on. A null connectable counts as disconnected.
        /// </summary>
        private static bool CdromPropertiesMatch(Vim25Api.VirtualCdrom actual)
        {
            var connectable = ((Vim25Api.VirtualDevice)actual).connectable;
            return ((Vim25Api.VirtualDevice)actual).backing is
                Vim25Api.VirtualCdromRemoteAtapiBackingInfo &&
                (connectable == null || (!connectable.connected && !connectable.startConnected));
        }

        /// <summary>
        /// Considers only supported controllers, disks, NICs and CD-ROMs. Optional devices are
        /// checked separately and never reach this method.
        /// </summary>
        private static void ValidateExtraManagedDevices(ValidationInventory inventory,
            IList<VmRestoreHardwarePlanDiagnostic> errors,
            IList<VmRestoreHardwarePlanDiagnostic> warnings)
        {
            foreach (var device in inventory.UnmatchedManagedDevices())
                Add(device is Vim25Api.VirtualDisk ? errors : warnings, "extra-device-remains",
                    "unmatched managed device remains: " + DescribeDevice(device));
        }

        /// <summary>
        /// Reports every unmatched managed device except disks, and only as warnings.
        /// </summary>
        private static void ValidateExtraNonDiskDevices(ValidationInventory inventory,
            IList<VmRestoreHardwarePlanDiagnostic> errors,
            IList<VmRestoreHardwarePlanDiagnostic> warnings)
        {
            foreach (var device in inventory.UnmatchedManagedDevices().Where(
                x => !(x is Vim25Api.VirtualDisk)))
                Add(warnings, "extra-device-remains",
                    "unmatched managed device remains: " + DescribeDevice(device));
        }

        /// <summary>
        /// Null-safe at every level: a missing plan, desired state, boot section or order list
        /// means the device is not boot-required. Logical ids are compared case-sensitively.
        /// </summary>
        private static bool IsBootRequired(ExistVmReconcilePlan plan,
            VmRestoreBootDeviceKind kind, string logicalId)
        {
            return plan != null && plan.Desired != null && plan.Desired.Boot != null &&
                plan.Desired.Boot.Order != null &&
                plan.Desired.Boot.Order.Any(x => x.Kind == kind &&
                    string.Equals(x.DeviceLogicalId, logicalId, StringComparison.Ordinal));
        }

        /// <summary>
        /// TryMarkMatched fails for a null device or a key already recorded, and either case
        /// becomes an ambiguity error. A null device is described as an unknown kind.
        /// </summary>
        private static void MarkMatched(ValidationInventory inventory,
            Vim25Api.VirtualDevice device, string logicalId,
            IList<VmRestoreHardwarePlanDiagnostic> errors)
        {
            if (!inventory.TryMarkMatched(device))
                Add(errors, "identity-ambiguous", "one current device matched multiple desired devices: " +
                    logicalId + ", " + DescribeDevice(device));
        }

        /// <summary>
        /// Builds key=value text for diagnostics, testing disk, NIC, CD-ROM and controller in that
        /// order and falling back to the SDK type name. Null values are written as empty strings,
        /// so a field is never dropped.
        /// </summary>
        private static string DescribeDevice(Vim25Api.VirtualDevice device)
        {
            if (device == null) return "deviceKind=unknown, deviceKey=missing";
            var disk = device as Vim25Api.VirtualDisk;
            if (disk != null)
                return "deviceKind=disk, deviceKey=" + disk.key + Topology(disk) +
                    ", descriptorPath=" + ExistVmDeviceMatcher.DiskDescriptorPath(disk) +
                    ", uuid=" + ExistVmDeviceMatcher.DiskUuid(disk) +
                    ", backingObjectId=" + ExistVmDeviceMatcher.BackingObjectId(disk);
            var card = device as Vim25Api.VirtualEthernetCard;
            if (card != null)
                return "deviceKind=network, deviceKey=" + card.key + ", mac=" +
                    (card.macAddress ?? string.Empty) + ", backing=" + DescribeNetworkBacking(card);
            var cdrom = device as Vim25Api.VirtualCdrom;
            if (cdrom != null)
            {
                var backing = cdrom.backing as Vim25Api.VirtualCdromIsoBackingInfo;
                return "deviceKind=cdrom, deviceKey=" + cdrom.key + Topology(cdrom) +
                    ", backingType=" + (cdrom.backing == null
                        ? string.Empty : cdrom.backing.GetType().Name) +
                    ", backingPath=" + (backing == null
                        ? string.Empty : backing.fileName ?? string.Empty);
            }
            var controller = device as Vim25Api.VirtualController;
            if (controller != null)
            {
                VmRestoreControllerFamily family;
                // A controller whose family cannot be mapped is named by its SDK type instead.
                var familyName = VmRestoreControllerTypeMap.TryFromSdkDevice(controller, out family)
                    ? family.ToString() : controller.GetType().Name;
                return "deviceKind=controller, deviceKey=" + controller.key + ", family=" +
                    familyName + ", busNumber=" + controller.busNumber;
            }
            return "deviceKind=" + device.GetType().Name + ", deviceKey=" + device.key;
        }

        /// <summary>
        /// Produces text such as ", controllerKey=1000, unitNumber=0". A value that is not
        /// specified is left empty, as in ", controllerKey=, unitNumber=".
        /// </summary>
        private static string Topology(Vim25Api.VirtualDevice device)
        {
            return ", controllerKey=" + (device.controllerKeySpecified
                ? device.controllerKey.ToString() : string.Empty) +
                ", unitNumber=" + (device.unitNumberSpecified
                ? device.unitNumber.ToString() : string.Empty);
        }

        /// <summary>
        /// Gives "standard:name" or "distributed:switch:portgroup". Any other backing yields its
        /// type name, and a missing backing yields an empty string.
        /// </summary>
        private static string DescribeNetworkBacking(Vim25Api.VirtualEthernetCard card)
        {
            var standard = card.backing as Vim25Api.VirtualEthernetCardNetworkBackingInfo;
            if (standard != null) return "standard:" + (standard.deviceName ?? string.Empty);
            var distributed = card.backing as
                Vim25Api.VirtualEthernetCardDistributedVirtualPortBackingInfo;
            var port = distributed == null ? null : distributed.port;
            return port == null ? (card.backing == null ? string.Empty : card.backing.GetType().Name)
                : "distributed:" + (port.switchUuid ?? string.Empty) + ":" + (port.portgroupKey ?? string.Empty);
        }

        /// <summary>
        /// A blank guest id, a blank effective hardware version, a zero CPU count or zero memory in
        /// the plan skips that check. Firmware is always checked.
        /// </summary>
        private static void ValidateHardwareSettings(ExistVmReconcilePlan plan,
            Vim25Api.VirtualMachineConfigInfo current,
            IList<VmRestoreHardwarePlanDiagnostic> errors)
        {
            var desired = plan.Desired;
            if (!string.IsNullOrWhiteSpace(desired.GuestId) &&
                !string.Equals(desired.GuestId, current.guestId, StringComparison.OrdinalIgnoreCase))
                Add(errors, "existing-vm-guest-id-mismatch", "current guest ID differs from restore plan");
            var effectiveHardware = plan.EffectiveHardwareVersion;
            // Both sides are parsed before comparison, so versions are compared as parsed values
            // rather than as raw text.
            if (!string.IsNullOrWhiteSpace(effectiveHardware) &&
                VmHardwareVersion.Parse(current.version) != VmHardwareVersion.Parse(effectiveHardware))
                Add(errors, "existing-vm-hardware-version-mismatch",
                    "current hardware version differs from effective restore version");
            if (desired.CpuCount > 0 && current.hardware.numCPU != desired.CpuCount)
                Add(errors, "cpu-count-mismatch", "current CPU count differs from restore plan");
            if (desired.MemoryMegabytes > 0 && current.hardware.memoryMB != desired.MemoryMegabytes)
                Add(errors, "memory-size-mismatch", "current memory differs from restore plan");
            // Any firmware other than Efi expects "bios", and a null current firmware counts as
            // "bios". For example, a desired Efi matches "EFI" but not a null value.
            var firmware = desired.Firmware == VmRestoreFirmware.Efi ? "efi" : "bios";
            if (!string.Equals(firmware, current.firmware ?? "bios", StringComparison.OrdinalIgnoreCase))
                Add(errors, "firmware-mismatch", "current firmware differs from restore plan");
        }

        /// <summary>
        /// Checks each boot-order entry that names a disk or NIC key. A key not found among current
        /// devices of that kind is stale, and one found but not matched to the plan is also an
        /// error. Other entry kinds give no key and are skipped.
        /// </summary>
        private static void ValidateBootOrder(ExistVmReconcilePlan plan,
            Vim25Api.VirtualMachineConfigInfo current,
            ValidationInventory inventory,
            IList<VmRestoreHardwarePlanDiagnostic> errors)
        {
            var bootOrder = current.bootOptions == null || current.bootOptions.bootOrder == null
                ? new Vim25Api.VirtualMachineBootOptionsBootableDevice[0]
                : current.bootOptions.bootOrder;
            // These sets hold the keys of every current disk and NIC, and serve only to decide
            // whether a boot entry's key exists.
            var unmatchedDiskKeys = new HashSet<int>(inventory.Disks.Select(x => x.key));
            var unmatchedNetworkKeys = new HashSet<int>(inventory.Networks.Select(x => x.key));
            foreach (var boot in bootOrder)
            {
                var diskBoot = boot as Vim25Api.VirtualMachineBootOptionsBootableDiskDevice;
                var networkBoot = boot as Vim25Api.VirtualMachineBootOptionsBootableEthernetDevice;
                int? deviceKey = diskBoot == null ? (networkBoot == null ?
                    (int?)null : networkBoot.deviceKey) : diskBoot.deviceKey;
                // The key is looked up only among devices of the entry's own kind. A disk entry
                // carrying a NIC's key is therefore reported as stale.
                var found = diskBoot != null ? unmatchedDiskKeys.Contains(diskBoot.deviceKey) :
                    networkBoot != null && unmatchedNetworkKeys.Contains(networkBoot.deviceKey);
                if (deviceKey.HasValue && !found)
                    Add(errors, "boot-device-key-stale", "boot order references a device key that " +
                        "does not exist: " + deviceKey.Value);
                else if (deviceKey.HasValue && !inventory.MatchedDeviceKeys.Contains(deviceKey.Value))
                    Add(errors, "boot-device-not-in-plan",
                        "boot order references an unmatched restored VM device: " +
                        deviceKey.Value);
            }
        }

        /// <summary>
        /// Matches every desired disk again and counts only the Matched state. For example, the
        /// keys [2000, 2001, 2000] give 3 entries but 2 distinct keys, which is an ambiguity error.
        /// Nothing is marked here.
        /// </summary>
        private void ValidateUniqueDesiredDevices(ExistVmReconcilePlan plan,
            ValidationInventory inventory, IList<VmRestoreHardwarePlanDiagnostic> errors, bool finalSlot)
        {
            var disks = new List<int>();
            foreach (var desired in plan.Desired.Disks)
            {
                var match = MatchDesiredDisk(plan, desired, inventory, finalSlot);
                if (match.State == ExistVmDeviceMatchState.Matched) disks.Add(match.Device.key);
            }
            if (disks.Count != disks.Distinct().Count())
                Add(errors, "identity-ambiguous", "one current disk matched multiple desired disks");
        }

        private ExistVmDeviceMatch MatchDesiredDisk(ExistVmReconcilePlan plan,
            VmRestoreDiskPlan desired, ValidationInventory inventory, bool finalSlot)
        {
            // Expects at most one disk action per logical id, since SingleOrDefault throws when
            // two actions share one.
            var action = plan.Actions.SingleOrDefault(x => x.DeviceKind ==
                ExistVmDeviceKind.Disk && string.Equals(x.LogicalId, desired.LogicalId,
                StringComparison.Ordinal));
            // For an Add action, matching uses a substitute plan. It carries the action's target
            // descriptor path and int.MinValue in place of the desired disk's source path and
            // source key, and takes the action's final unit number when one is set.
            var target = action != null && action.Kind == ExistVmDeviceActionKind.Add
                ? new VmRestoreDiskPlan
                {
                    SourceDeviceKey = int.MinValue,
                    SourcePath = action.TargetDescriptorPath,
                    LogicalId = desired.LogicalId,
                    TargetControllerLogicalId = desired.TargetControllerLogicalId,
                    TargetUnitNumber = action.FinalUnitNumber ?? desired.TargetUnitNumber
                }
                : desired;
            return _matcher.MatchDisk(target, inventory.Disks, inventory.ControllerKeys);
        }

        /// <summary>
        /// Case-insensitive comparison that treats null as empty, so Same(null, "") is true.
        /// </summary>
        private static bool Same(string expected, string actual)
        {
            return string.Equals(expected ?? string.Empty, actual ?? string.Empty,
                StringComparison.OrdinalIgnoreCase);
        }

        private static void Add(IList<VmRestoreHardwarePlanDiagnostic> diagnostics, string code,
            string message)
        {
            diagnostics.Add(new VmRestoreHardwarePlanDiagnostic(code, message));
        }

        /// <summary>
        /// Splits the device array once into typed lists that hold the same device references.
        /// Controllers include only families the type map recognises. ControllerKeys and
        /// MatchedDeviceKeys start empty and are filled by the validator as matches succeed.
        /// </summary>
        private sealed class ValidationInventory
        {
            internal ValidationInventory(Vim25Api.VirtualDevice[] devices)
            {
                Devices = devices;
                Controllers = devices.OfType<Vim25Api.VirtualController>()
                    .Where(IsSupportedController).ToList();
                Disks = devices.OfType<Vim25Api.VirtualDisk>().ToList();
                Networks = devices.OfType<Vim25Api.VirtualEthernetCard>().ToList();
                Cdroms = devices.OfType<Vim25Api.VirtualCdrom>().ToList();
                ControllerKeys = new Dictionary<string, int>(StringComparer.Ordinal);
                MatchedDeviceKeys = new HashSet<int>();
            }

            private static bool IsSupportedController(Vim25Api.VirtualController controller)
            {
                VmRestoreControllerFamily family;
                return VmRestoreControllerTypeMap.TryFromSdkDevice(controller, out family);
            }

            internal Vim25Api.VirtualDevice[] Devices { get; private set; }
            internal IList<Vim25Api.VirtualController> Controllers { get; private set; }
            internal IList<Vim25Api.VirtualDisk> Disks { get; private set; }
            internal IList<Vim25Api.VirtualEthernetCard> Networks { get; private set; }
            internal IList<Vim25Api.VirtualCdrom> Cdroms { get; private set; }
            internal IDictionary<string, int> ControllerKeys { get; private set; }
            internal ISet<int> MatchedDeviceKeys { get; private set; }
            /// <summary>
            /// Returns false for a null device or a key already recorded, so each device can be
            /// claimed only once.
            /// </summary>
            internal bool TryMarkMatched(Vim25Api.VirtualDevice device)
            {
                return device != null && MatchedDeviceKeys.Add(device.key);
            }
            /// <summary>
            /// The result is lazy, so it reflects MatchedDeviceKeys at the time it is enumerated.
            /// Devices come in the order controllers, disks, NICs, then CD-ROMs.
            /// </summary>
            internal IEnumerable<Vim25Api.VirtualDevice> UnmatchedManagedDevices()
            {
                return Controllers.Cast<Vim25Api.VirtualDevice>().Concat(Disks).Concat(Networks).Concat(Cdroms)
                    .Where(x => !MatchedDeviceKeys.Contains(x.key));
            }
        }
    }
}
