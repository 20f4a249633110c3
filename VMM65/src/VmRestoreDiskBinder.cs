/*
 * Matches the disks of a target VM, as reported in its device list, to the disks of a resolved
 * restore hardware plan, and reports every problem as a coded diagnostic instead of throwing. Bind
 * first checks the plan itself for duplicate or dangling controller and disk entries, and stops if
 * it finds any. It then maps each target disk to a plan slot through its controller's family and
 * bus number. Finally it walks the plan's disks in order and emits one binding for each, so a
 * partial binding list can come back alongside errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vim25Api;
namespace VMM65
{
    internal sealed class VmRestoreDiskBindingResult
    {
        internal VmRestoreDiskBindingResult(IList<VmRestoreDiskBinding> bindings, IList<VmRestoreHardwarePlanDiagnostic> errors)
        {
            // Null inputs become empty read-only lists, so callers can read Bindings and Errors
            // without null checks; Success depends only on Errors, even when Bindings is empty.
            Bindings = bindings ?? new List<VmRestoreDiskBinding>().AsReadOnly();
            Errors = errors ?? new List<VmRestoreHardwarePlanDiagnostic>().AsReadOnly();
        }
        internal bool Success { get { return Errors.Count == 0; } }
        internal IList<VmRestoreDiskBinding> Bindings { get; private set; }
        internal IList<VmRestoreHardwarePlanDiagnostic> Errors { get; private set; }
        /// <summary>
        /// Reports only the first diagnostic, formatted as its code, a colon and its message; any
        /// further errors can be read only through Errors.
        /// </summary>
        internal string Message { get { return Errors.Count == 0 ? string.Empty : Errors[0].Code + ": " + Errors[0].Message; } }
    }
    internal sealed class VmRestoreDiskBinder
    {
        internal VmRestoreDiskBindingResult Bind(VmRestoreHardwarePlan plan, VirtualDevice[] targetDevices)
        {
            List<VmRestoreHardwarePlanDiagnostic> errors = new List<VmRestoreHardwarePlanDiagnostic>();
            List<VmRestoreDiskBinding> bindings = new List<VmRestoreDiskBinding>();
            // Each missing input returns at once with a single diagnostic and no bindings.
            if (plan == null) { Add(errors, "disk-plan-missing", "resolved hardware plan is required"); return Result(bindings, errors); }
            if (targetDevices == null) { Add(errors, "target-devices-missing", "target VM devices are required"); return Result(bindings, errors); }
            Dictionary<string, VmRestoreControllerPlan> planControllers = UniquePlanControllers(plan.Controllers, errors);
            Dictionary<string, VmRestoreDiskPlan> planDisks = UniquePlanDisks(plan.Disks, planControllers, errors);
            // Plan errors stop here because target matching relies on the slot and controller maps
            // being free of duplicates; target-side errors below are collected instead and never
            // stop the loop.
            if (errors.Count > 0) return Result(bindings, errors);
            Dictionary<int, VirtualController> targetControllers = TargetControllers(targetDevices, errors);
            Dictionary<string, VmRestoreDiskBinding> targets = new Dictionary<string, VmRestoreDiskBinding>(StringComparer.Ordinal);
            foreach (VirtualDisk disk in targetDevices.OfType<VirtualDisk>())
            {
                // A disk without a controller key and a non-negative unit number cannot be placed
                // in any plan slot, so it is reported and skipped.
                if (!disk.controllerKeySpecified || !disk.unitNumberSpecified || disk.unitNumber < 0) { Add(errors, "target-disk-slot-invalid", "target disk has no valid controller slot"); continue; }
                VirtualController controller;
                if (!targetControllers.TryGetValue(disk.controllerKey, out controller)) { Add(errors, "target-controller-missing", "target disk references a missing controller"); continue; }
                VmRestoreControllerFamily family;
                if (!VmRestoreControllerTypeMap.TryFromSdkDevice(controller, out family)) { Add(errors, "target-controller-unsupported", "target disk references an unsupported controller"); continue; }
                // The target controller's key is not matched against the plan; the plan controller
                // is chosen by family and bus number, a pair that UniquePlanControllers has
                // already made unique.
                VmRestoreControllerPlan planController = FindPlanController(planControllers.Values, family, controller.busNumber);
                if (planController == null) { Add(errors, "target-controller-unplanned", "target disk controller is not present in the resolved plan"); continue; }
                // The key uses the plan controller's logical ID so it lines up with the keys from
                // UniquePlanDisks; for example, plan controller "c0" with target unit 2 gives
                // "c0:2".
                string dslot = Slot(planController.LogicalId, disk.unitNumber);
                VmRestoreDiskPlan diskPlan;
                if (!planDisks.TryGetValue(dslot, out diskPlan)) { Add(errors, "target-disk-unplanned", "target disk slot is not present in the resolved plan"); continue; }
                // The first target disk bound to a plan disk wins; any later disk that resolves to
                // the same logical ID is an error.
                if (targets.ContainsKey(diskPlan.LogicalId)) { Add(errors, "target-disk-duplicate", "multiple target disks map to " + diskPlan.LogicalId); continue; }
                targets.Add(diskPlan.LogicalId, new VmRestoreDiskBinding(diskPlan, disk));
            }
            // Bindings follow the plan's disk order, not the target device order, and each planned
            // disk with no matching target disk gets its own diagnostic.
            foreach (VmRestoreDiskPlan desired in plan.Disks)
            {
                VmRestoreDiskBinding binding;
                if (!targets.TryGetValue(desired.LogicalId, out binding)) { Add(errors, "planned-disk-missing", "planned disk was not found: " + desired.LogicalId); continue; }
                bindings.Add(binding);
            }
            return Result(bindings, errors);
        }
        /// <summary>
        /// Indexes plan controllers by logical ID and also requires each pair of target family (as
        /// its integer value) and bus number to be unique, since FindPlanController matches on that
        /// pair. A null entry or a blank ID shares the duplicate-ID code.
        /// </summary>
        private static Dictionary<string, VmRestoreControllerPlan> UniquePlanControllers(IEnumerable<VmRestoreControllerPlan> controllers, IList<VmRestoreHardwarePlanDiagnostic> errors)
        {
            Dictionary<string, VmRestoreControllerPlan> result = new Dictionary<string, VmRestoreControllerPlan>(StringComparer.Ordinal);
            HashSet<string> addresses = new HashSet<string>(StringComparer.Ordinal);
            foreach (VmRestoreControllerPlan controller in controllers ?? Enumerable.Empty<VmRestoreControllerPlan>())
            {
                if (controller == null || string.IsNullOrWhiteSpace(controller.LogicalId) || result.ContainsKey(controller.LogicalId)) { Add(errors, "controller-logical-id-duplicate", "controller logical ID is missing or duplicated"); continue; }
                string address = ((int)controller.TargetFamily) + ":" + controller.TargetBusNumber;
                if (!addresses.Add(address)) { Add(errors, "controller-target-address-duplicate", "multiple controllers use target address " + address); continue; }
                result.Add(controller.LogicalId, controller);
            }
            return result;
        }
        /// <summary>
        /// Returns plan disks keyed by slot string. The checks run in order and the first failure
        /// skips the disk, so a disk counts toward UUID and slot uniqueness only after its ID and
        /// controller pass. UUIDs compare ignoring case, and blank UUIDs are not checked.
        /// </summary>
        private static Dictionary<string, VmRestoreDiskPlan> UniquePlanDisks(IEnumerable<VmRestoreDiskPlan> disks, IDictionary<string, VmRestoreControllerPlan> controllers, IList<VmRestoreHardwarePlanDiagnostic> errors)
        {
            HashSet<string> disksById = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> sourceUuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, VmRestoreDiskPlan> slots = new Dictionary<string, VmRestoreDiskPlan>(StringComparer.Ordinal);
            foreach (VmRestoreDiskPlan disk in disks ?? Enumerable.Empty<VmRestoreDiskPlan>())
            {
                if (disk == null || string.IsNullOrWhiteSpace(disk.LogicalId) || !disksById.Add(disk.LogicalId)) { Add(errors, "disk-logical-id-duplicate", "disk logical ID is missing or duplicated"); continue; }
                if (string.IsNullOrWhiteSpace(disk.TargetControllerLogicalId) || !controllers.ContainsKey(disk.TargetControllerLogicalId)) { Add(errors, "disk-controller-plan-missing", "disk controller is missing from the resolved plan"); continue; }
                if (!string.IsNullOrWhiteSpace(disk.SourceUuid) && !sourceUuids.Add(disk.SourceUuid)) { Add(errors, "disk-source-uuid-duplicate", "source disk UUID is duplicated: " + disk.SourceUuid); continue; }
                string slot = Slot(disk.TargetControllerLogicalId, disk.TargetUnitNumber);
                if (slots.ContainsKey(slot)) { Add(errors, "disk-plan-slot-duplicate", "multiple planned disks use " + slot); continue; }
                slots.Add(slot, disk);
            }
            return slots;
        }
        /// <summary>
        /// Reports duplicated keys across all devices but still builds the map, keeping the first
        /// controller per key so ToDictionary cannot throw. Only controllers referenced by some
        /// disk are included.
        /// </summary>
        private static Dictionary<int, VirtualController> TargetControllers(IEnumerable<VirtualDevice> devices, IList<VmRestoreHardwarePlanDiagnostic> errors)
        {
            IList<VirtualDevice> all = devices.ToList();
            foreach (var duplicate in all.GroupBy(device => device.key).Where(group => group.Count() > 1)) Add(errors, "target-device-key-duplicate", "target device key is duplicated: " + duplicate.Key);
            var referenced = new HashSet<int>(all.OfType<VirtualDisk>().Where(disk => disk.controllerKeySpecified).Select(disk => disk.controllerKey));
            var result = all.OfType<VirtualController>().Where(controller => referenced.Contains(controller.key)).GroupBy(controller => controller.key).ToDictionary(group => group.Key, group => group.First());
            return result;
        }
        /// <summary>
        /// Returns null when no plan controller has this family and bus number; Bind reports that
        /// case as an unplanned controller.
        /// </summary>
        private static VmRestoreControllerPlan FindPlanController(IEnumerable<VmRestoreControllerPlan> controllers, VmRestoreControllerFamily family, int busNumber) { return controllers.FirstOrDefault(controller => controller.TargetFamily == family && controller.TargetBusNumber == busNumber); }
        private static string Slot(string controllerLogicalId, int unitNumber) { return controllerLogicalId + ":" + unitNumber; }
        private static void Add(IList<VmRestoreHardwarePlanDiagnostic> errors, string code, string message) { errors.Add(new VmRestoreHardwarePlanDiagnostic(code, message)); }
        /// <summary>
        /// Copies both working lists into read-only snapshots, so the result does not change if
        /// those lists are modified later.
        /// </summary>
        private static VmRestoreDiskBindingResult Result(IList<VmRestoreDiskBinding> bindings, IList<VmRestoreHardwarePlanDiagnostic> errors) { return new VmRestoreDiskBindingResult(bindings.ToList().AsReadOnly(), errors.ToList().AsReadOnly()); }
    }
}
