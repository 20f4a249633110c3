/*
 * Brings an existing VM's hardware in line with a restore plan in three stages: preparation,
 * finalization, and deletion of detached disk backings. A rollback path undoes a failed
 * preparation. Every config read, reconfigure task and datastore check goes through the injected
 * operations object, and the plan's actions decide what is added, removed, moved or edited.
 * Preparation first captures the original disks and boot options and detaches the disks. It then
 * adds controllers, boot-required devices and disks, and binds each logical id to a live device
 * key. Any failure after the capture is turned into a rollback that uses the captured state.
 * Finalization needs the caller to say that preparation was validated, and backing deletion runs
 * only after a successful finalization. Every stage returns an ExistVmReconcileExecutionResult
 * through CompleteReconcile, which logs failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using VMHelper.Logging;
using VMHelper.Restore;

namespace VMM65
{
    /// <summary>Reconciles an existing VM's devices with a restore plan through SDK reconfigure tasks.</summary>
    internal sealed class PaidSdkDeviceReconciler
    {
        /// <summary>
        /// Error code given to every failure built from a message by the string overload of Failed,
        /// to task failures whose reported code is 0, and to a null result in CompleteReconcile. A
        /// failed result from these paths therefore never carries code 0.
        /// </summary>
        private const int RestoreConfigError = 4218;
        /// <summary>
        /// Every VM config read, reconfigure task, backing existence check, backing listing and
        /// backing delete in this class goes through this object. It is set once in the constructor
        /// and is never null afterwards.
        /// </summary>
        private readonly IPaidSdkDeviceOperations _operations;
        /// <summary>
        /// One matcher instance serves every stage. Its MatchController, MatchDisk, MatchNetwork
        /// and MatchCdrom results count only in the Matched state, and any other state is treated
        /// as no binding.
        /// </summary>
        private readonly ExistVmDeviceMatcher _matcher;

        /// <summary>
        /// A null operations object throws ArgumentNullException here, so no other member checks it
        /// for null.
        /// </summary>
        internal PaidSdkDeviceReconciler(IPaidSdkDeviceOperations operations)
        {
            _operations = operations ?? throw new ArgumentNullException("operations");
            _matcher = new ExistVmDeviceMatcher();
        }

        /// <summary>
        /// Runs the preparation stage. It returns either a success or a failure produced after
        /// RollbackPreparedDevices has already run. A success carries the bindings, the completed
        /// actions, the rollback specs for prepared devices and the captured original state.
        /// RollbackPreparedDevices reads those fields, and FinalizeDevices takes the bindings.
        /// Exceptions thrown after the original state is captured never escape: the catch block
        /// turns them into a rollback.
        /// </summary>
        internal ExistVmReconcileExecutionResult PrepareRequiredDevices(CVirtualMachine vm, ExistVmReconcilePlan plan)
        {
            // Actions are appended as they are applied, and the list goes into every result, so a
            // failure shows how far preparation got.
            List<ExistVmDeviceAction> completed = new List<ExistVmDeviceAction>();
            List<VmRestoreHardwarePlanDiagnostic> warnings = new List<VmRestoreHardwarePlanDiagnostic>();
            // Filled only by AddRestoreDisksSequentially. On failure it becomes the Bindings of
            // the result handed to rollback, and FindTaskOwnedDisks uses its descriptor paths to
            // detach the disks added so far.
            ExistVmDeviceBindingSet partialBindings = new ExistVmDeviceBindingSet();
            // Stays null until CaptureOriginalState runs. The catch block uses that null to tell
            // whether anything on the VM may have changed.
            ExistVmRestoreState original = null;
            // Holds remove specs for the devices the prepare task added, then edit specs that put
            // updated boot-required network cards back. It stays empty until that task succeeds,
            // and is passed to every later failure path.
            List<Vim25Api.VirtualDeviceConfigSpec> preparedDeviceRollback = new List<Vim25Api.VirtualDeviceConfigSpec>();
            // A missing plan or missing desired hardware fails before the VM is read, and the log
            // shows disk count 0.
            if (plan == null || plan.Desired == null)
                return CompleteReconcile("PrepareRequiredDevices", vm, 0, Failed("reconcile-plan-missing", null, completed, null, null, null));
            try
            {
                Vim25Api.VirtualMachineConfigInfo config = _operations.ReadConfig(vm);
                // A config without hardware is replaced by an empty device list. The original
                // state then holds no disks, and the detach step is skipped.
                if (!HasDevices(config)) config = EmptyConfig(config);
                // The original state is captured before any change. Rollback needs it to put back
                // the disks and boot options even when the very first task fails.
                original = CaptureOriginalState(config);
                // Every original disk is detached before anything else happens. Later slot checks
                // then treat the original disks' places as free. If the detach fails, we roll back
                // with only the captured state.
                ExistVmReconcileExecutionResult historicalDetach = DetachOriginalDisks(vm, config, original, completed);
                // DetachOriginalDisks returns null on success and a failed result otherwise. The
                // partial bindings are still empty at this point.
                if (historicalDetach != null)
                    return FailPreparationAndRollback(vm, original, partialBindings, completed, warnings, historicalDetach);
                // One allocator hands out placeholder keys to new controllers, boot-required
                // network cards, CD-ROMs and disks in this run, so no two pending devices share a
                // key. For example, two new controllers take -1000 and -1001, and a boot network
                // card added next takes -1002.
                NegativeKeyAllocator keys = new NegativeKeyAllocator();
                // New controllers get negative placeholder keys here. Their server keys are only
                // known after the prepare task, and they are read again below.
                IDictionary<string, int> controllerKeys = ResolveControllerKeys(plan, config, keys);
                // Device changes collected for the single prepare-required-devices task.
                List<Vim25Api.VirtualDeviceConfigSpec> changes = new List<Vim25Api.VirtualDeviceConfigSpec>();
                // Logical ids of disks whose backing file is created by their own add task.
                // TryBuildBindings reads this set to set BackingCreatedByTask.
                HashSet<string> newTaskBackings = new HashSet<string>(StringComparer.Ordinal);
                // Edit specs built from each updated card's previous device. They join the
                // rollback list only after the prepare task succeeds.
                List<Vim25Api.VirtualDeviceConfigSpec> networkReverts = new List<Vim25Api.VirtualDeviceConfigSpec>();
                // The order of steps is fixed. New controllers, boot-required network cards and
                // CD-ROMs, and boot-required network updates go out in one task. Disks follow, one
                // task per disk, so that each disk can find its controller and a free slot.
                foreach (ExistVmDeviceAction action in plan.Actions.Where(x => x.DeviceKind == ExistVmDeviceKind.Controller && x.Kind == ExistVmDeviceActionKind.Add))
                {
                    // Single throws when the desired list holds no controller with this id, or
                    // more than one. The exception reaches the catch block, which rolls back
                    // because the original state already exists.
                    VmRestoreControllerPlan desired = plan.Desired.Controllers.Single(x => x.LogicalId == action.LogicalId);
                    // The key used is the negative placeholder that ResolveControllerKeys gave
                    // this controller.
                    changes.Add(Add(BuildController(desired, controllerKeys[action.LogicalId])));
                    completed.Add(action);
                }
                foreach (ExistVmDeviceAction action in plan.Actions.Where(x => x.DeviceKind == ExistVmDeviceKind.Network && x.Kind == ExistVmDeviceActionKind.Add && IsBootRequired(plan, x)))
                {
                    VmRestoreNetworkPlan desired = plan.Desired.Networks.Single(x => x.LogicalId == action.LogicalId);
                    // DisconnectNetwork makes BuildNetwork add the card unconnected and keep the
                    // default backing from the type map.
                    changes.Add(Add(BuildNetwork(desired, keys.Next(), action.DisconnectNetwork)));
                    completed.Add(action);
                }
                foreach (ExistVmDeviceAction action in plan.Actions.Where(x => x.DeviceKind == ExistVmDeviceKind.Cdrom && x.Kind == ExistVmDeviceActionKind.Add && IsBootRequired(plan, x)))
                {
                    VmRestoreCdromPlan desired = plan.Desired.Cdroms.Single(x => x.LogicalId == action.LogicalId);
                    // The CD-ROM may point at the placeholder key of a controller added in this
                    // same spec, so the controller and the CD-ROM are created by one task.
                    changes.Add(Add(BuildCdrom(desired, keys.Next(), controllerKeys[desired.TargetControllerLogicalId])));
                    completed.Add(action);
                }
                // An update without a current device key is not sent here, because only a device
                // with a key can be edited.
                foreach (ExistVmDeviceAction action in plan.Actions.Where(x => x.DeviceKind == ExistVmDeviceKind.Network && x.Kind == ExistVmDeviceActionKind.Update && IsBootRequired(plan, x) && x.CurrentDeviceKey.HasValue))
                {
                    VmRestoreNetworkPlan desired = plan.Desired.Networks.Single(x => x.LogicalId == action.LogicalId);
                    // The edit keeps the card's existing key, so the server changes that card in
                    // place.
                    changes.Add(Edit(BuildNetwork(desired, action.CurrentDeviceKey.Value, action.DisconnectNetwork)));
                    networkReverts.Add(Edit(action.CurrentDevice));
                    completed.Add(action);
                }
                // Stays null when no prepare task is sent. Later steps read the config when they
                // need it.
                Vim25Api.VirtualMachineConfigInfo current = null;
                if (changes.Count != 0)
                {
                    // All batched changes are sent in one task and judged by one result.
                    PaidSdkTaskResult task = _operations.ReconfigureAndWait(
                        vm,
                        new Vim25Api.VirtualMachineConfigSpec { deviceChange = changes.ToArray() },
                        "prepare-required-devices");
                    // A failed prepare task leaves nothing prepared to record, so rollback runs
                    // with the captured state and no prepared-device specs.
                    if (!task.Success) return FailPreparationAndRollback(vm, original, partialBindings, completed, warnings, Failed(task, completed));
                    current = _operations.ReadConfig(vm);
                    // What the task added is recorded for removal, and what it edited for putting
                    // back, so that a failure from here on leaves no prepared device behind.
                    ISet<int> keysBefore = new HashSet<int>(config.hardware.device.Select(x => x.key));
                    // Devices present after the task but absent from the config read at the start
                    // are the ones the task added. The OrderBy puts other devices first and
                    // controllers last, so on rollback a device is removed before any new
                    // controller it sits on. Backings are kept.
                    if (HasDevices(current))
                        preparedDeviceRollback.AddRange(current.hardware.device.Where(x => !keysBefore.Contains(x.key))
                            .OrderBy(x => x is Vim25Api.VirtualController ? 1 : 0).Select(x => Remove(x, destroyBacking: false)));
                    // Network reverts follow the removals in the same list, so one rollback batch
                    // both removes the added devices and restores the edited cards.
                    preparedDeviceRollback.AddRange(networkReverts);
                }
                // When a controller was added, its placeholder keys are out of date once the task
                // has finished. The disks must use the keys the server gave, read from the config
                // read after that task.
                if (plan.Actions.Any(x => x.DeviceKind == ExistVmDeviceKind.Controller && x.Kind == ExistVmDeviceActionKind.Add))
                {
                    // A controller add always sends the prepare task, so current was read there.
                    // Failing here means that read returned no device list.
                    if (!HasDevices(current))
                    {
                        return FailPreparationAndRollback(vm, original, partialBindings, completed, warnings,
                            Failed("required-controller-inventory-missing", null, completed), preparedDeviceRollback);
                    }
                    // From here on, every planned controller must bind to exactly one live
                    // controller. If one does not, an exception is thrown, and the catch block
                    // turns it into a rollback.
                    controllerKeys = ResolveBoundControllerKeys(plan, current);
                }
                ExistVmReconcileExecutionResult sequentialFailure;
                // The ref parameter lets the disk loop hand back the newest config it read. That
                // config is reused below instead of being read again.
                if (!AddRestoreDisksSequentially(vm, plan, controllerKeys, keys, newTaskBackings, partialBindings, completed, ref current, out sequentialFailure))
                {
                    // Disks added before the failure are in partialBindings, and devices from the
                    // prepare task are in preparedDeviceRollback, so rollback undoes both.
                    return FailPreparationAndRollback(vm, original, partialBindings, completed, warnings, sequentialFailure, preparedDeviceRollback);
                }
                // Current is still null only when no prepare task, no disk add and no blocker
                // removal took place.
                if (current == null) current = _operations.ReadConfig(vm);
                if (!HasDevices(current))
                {
                    return FailPreparationAndRollback(vm, original, partialBindings, completed, warnings,
                        Failed("required-device-inventory-missing", null, completed), preparedDeviceRollback);
                }
                // Network cards and CD-ROMs that are not boot-required are handled as best effort.
                // Their failures become warnings and never stop preparation.
                ReconcileOptionalPrepared(vm, plan, current, completed, warnings);
                // Read after the optional devices so that their new keys appear in the bindings.
                // ReconcileOptionalPrepared can still throw from its controller lookup, which sits
                // outside its per-action try. That exception reaches the catch block below and
                // rolls back.
                Vim25Api.VirtualMachineConfigInfo refreshed = _operations.ReadConfig(vm);
                ExistVmDeviceBindingSet bindings;
                string outboundError;
                // Bindings compare against the config from before the prepare tasks, so that newly
                // created network cards can be told apart from existing ones.
                if (!TryBuildBindings(plan, config, refreshed, newTaskBackings, warnings, out bindings, out outboundError))
                    return FailPreparationAndRollback(vm, original, partialBindings, completed, warnings, Failed(outboundError, null, completed), preparedDeviceRollback);
                // The rollback specs are built while the prepared devices are still bound.
                // Rollback can then remove or revert them later without matching again.
                IList<Vim25Api.VirtualDeviceConfigSpec> preparedRollback = BuildPreparedRollbackChanges(plan, refreshed, bindings);
                // CompleteReconcile does not log a success. The disk count it receives is the
                // desired disk count.
                return CompleteReconcile("PrepareRequiredDevices", vm, plan.Desired.Disks.Count,
                    ExistVmReconcileExecutionResult.Succeeded(bindings, completed, preparedRollback, null, warnings, original));
            }
            catch (Exception ex)
            {
                // When the original state was never captured, nothing has been changed yet, so the
                // failure is returned without a rollback.
                if (original == null)
                    return CompleteReconcile("PrepareRequiredDevices", vm, plan == null || plan.Desired == null ? 0 : plan.Desired.Disks.Count,
                        Failed(ex.GetType().Name + ": " + ex.Message, ex.GetType().Name, completed, null, null, null));
                // The prepared-device list may still be empty when the exception came before the
                // prepare task finished. Rollback then relies on the original state and the
                // partial bindings.
                return FailPreparationAndRollback(vm, original, partialBindings, completed, warnings,
                    Failed(ex.GetType().Name + ": " + ex.Message, ex.GetType().Name, completed, null, null, null), preparedDeviceRollback);
            }
        }

        /// <summary>
        /// Adds each planned disk in its own reconfigure task and confirms it before moving on. On
        /// the first problem it sets failure and returns false. Every disk added so far stays in
        /// partialBindings and completed, so the caller's rollback can detach it. On success every
        /// disk add action is in completed and has a binding with its live key.
        /// </summary>
        private bool AddRestoreDisksSequentially(
            CVirtualMachine vm,
            ExistVmReconcilePlan plan,
            IDictionary<string, int> controllerKeys,
            NegativeKeyAllocator keys,
            ISet<string> createdBackingLogicalIds,
            ExistVmDeviceBindingSet partialBindings,
            IList<ExistVmDeviceAction> completed,
            ref Vim25Api.VirtualMachineConfigInfo current,
            out ExistVmReconcileExecutionResult failure)
        {
            // Failure stays null on the true path. Callers read it only after a false return.
            failure = null;
            // Disks are added in controller family, bus, unit, then id order. This gives a fixed
            // task sequence, and the same slots are tried in the same order on every run.
            IEnumerable<ExistVmDeviceAction> disks = plan.Actions
                .Where(x => x.DeviceKind == ExistVmDeviceKind.Disk && x.Kind == ExistVmDeviceActionKind.Add)
                .OrderBy(x => plan.Desired.Controllers.Single(controller => controller.LogicalId == x.ControllerLogicalId).TargetFamily)
                .ThenBy(x => plan.Desired.Controllers.Single(controller => controller.LogicalId == x.ControllerLogicalId).TargetBusNumber)
                .ThenBy(x => x.FinalUnitNumber)
                .ThenBy(x => x.LogicalId, StringComparer.Ordinal);
            foreach (ExistVmDeviceAction action in disks)
            {
                // Single throws when the desired disks lack this id or hold it twice. The caller's
                // catch turns that into a rollback.
                VmRestoreDiskPlan desired = plan.Desired.Disks.Single(x => x.LogicalId == action.LogicalId);
                // An empty target path fails before any task for this disk is sent.
                if (string.IsNullOrWhiteSpace(action.TargetDescriptorPath))
                {
                    failure = Failed("target-disk-path-missing: " + action.LogicalId, null, completed, null, null, null);
                    return false;
                }
                // By this point the keys are live controller keys. They are the matched keys when
                // no controller is added, or the server keys from ResolveBoundControllerKeys when
                // one is. The indexer throws KeyNotFoundException for a controller id that is not
                // among the desired controllers.
                int controllerKey = controllerKeys[desired.TargetControllerLogicalId];
                // The planner's final unit takes priority over the unit the disk plan asks for.
                int unit = action.FinalUnitNumber ?? desired.TargetUnitNumber;
                // Example of the unit chosen above: FinalUnitNumber 3 with TargetUnitNumber 1 uses
                // unit 3, and a null FinalUnitNumber uses 1. The config is read only when none is
                // on hand yet. Otherwise the config from the last task is reused.
                if (current == null) current = _operations.ReadConfig(vm);
                if (!HasDevices(current))
                {
                    failure = Failed("target-slot-inventory-missing: " + action.LogicalId, null, completed, null, null, null);
                    return false;
                }
                // Slot occupancy is read from the live config, because earlier disk adds in this
                // loop change which slots are free.
                Vim25Api.VirtualDevice blocker = current.hardware.device.FirstOrDefault(x =>
                    x.controllerKeySpecified && x.controllerKey == controllerKey &&
                    x.unitNumberSpecified && x.unitNumber == unit);
                if (blocker != null)
                {
                    // Only a planned removal of a non-disk, non-controller device may clear a
                    // slot. Any other device still in the target slot fails the disk with "still
                    // occupied".
                    ExistVmDeviceAction removal = plan.Actions.SingleOrDefault(x =>
                        x.Kind == ExistVmDeviceActionKind.Remove &&
                        x.CurrentDeviceKey.HasValue && x.CurrentDeviceKey.Value == blocker.key &&
                        x.DeviceKind != ExistVmDeviceKind.Disk &&
                        x.DeviceKind != ExistVmDeviceKind.Controller);
                    // A removal already in completed is not sent again. The blocker then stays,
                    // and the disk fails as still occupied.
                    if (removal != null && !completed.Contains(removal))
                    {
                        // The blocker is removed alone, with its backing kept, before the disk add
                        // that needs its slot.
                        PaidSdkTaskResult removalTask = _operations.ReconfigureAndWait(
                            vm,
                            new Vim25Api.VirtualMachineConfigSpec { deviceChange = new[] { Remove(blocker, destroyBacking: false) } },
                            "remove-target-slot-blocker:" + removal.LogicalId);
                        if (!removalTask.Success)
                        {
                            failure = Failed(removalTask, completed);
                            return false;
                        }
                        // The removal counts as applied from here, so a later disk that meets this
                        // same planned removal does not send it again.
                        completed.Add(removal);
                        current = _operations.ReadConfig(vm);
                        if (!HasDevices(current))
                        {
                            failure = Failed("target-slot-inventory-missing: " + action.LogicalId, null, completed, null, null, null);
                            return false;
                        }
                        // Looked up again in the new config, so a slot that still holds a device
                        // after the removal fails below.
                        blocker = current.hardware.device.FirstOrDefault(x =>
                            x.controllerKeySpecified && x.controllerKey == controllerKey &&
                            x.unitNumberSpecified && x.unitNumber == unit);
                    }
                }
                if (blocker != null)
                {
                    failure = Failed("target-slot-still-occupied: " + action.LogicalId, null, completed, null, null, null);
                    return false;
                }
                // Placeholder key from the shared allocator, lower than every key handed out
                // earlier in this run.
                int key = keys.Next();
                Vim25Api.VirtualDisk disk = BuildDisk(
                    desired,
                    action.TargetDescriptorPath,
                    key,
                    controllerKey,
                    unit);
                // When the descriptor file is missing, the disk is added with a create file
                // operation, and its id is recorded. Rollback can then destroy only the backings
                // this task created, and leave existing files alone.
                bool backingExists = _operations.VirtualDiskBackingExists(action.TargetDescriptorPath);
                if (!backingExists)
                {
                    // The id is recorded before the add task runs.
                    createdBackingLogicalIds.Add(action.LogicalId);
                }
                // The create file operation asks the server to make the descriptor file at the
                // target path as part of the add. Without it, the add attaches the existing file.
                IList<Vim25Api.VirtualDeviceConfigSpec> changes = new[]
                {
                    backingExists
                        ? Add(disk)
                        : Add(disk, Vim25Api.VirtualDeviceConfigSpecFileOperation.create)
                };
                PaidSdkTaskResult diskTask = _operations.ReconfigureAndWait(
                    vm,
                    new Vim25Api.VirtualMachineConfigSpec { deviceChange = changes.ToArray() },
                    "restore-disk-add:" + action.LogicalId);
                // A failed add leaves no binding for this disk. Disks added before it stay in
                // partialBindings for rollback.
                if (!diskTask.Success)
                {
                    failure = Failed(diskTask, completed);
                    return false;
                }
                // A provisional binding is recorded right after the task succeeds and before the
                // config is read again. If the read-back fails, rollback can still find and detach
                // this disk by its path.
                ExistVmDeviceBinding partialBinding = new ExistVmDeviceBinding
                {
                    LogicalId = action.LogicalId,
                    DeviceKind = ExistVmDeviceKind.Disk,
                    ControllerKey = controllerKey,
                    UnitNumber = unit,
                    DescriptorPath = action.TargetDescriptorPath,
                    TaskOwned = true,
                    BackingCreatedByTask = !backingExists
                };
                // The provisional binding has no device key set, so rollback finds it only through
                // its DescriptorPath.
                partialBindings.Items.Add(partialBinding);
                // Read again so that the slot check for the next disk, and the binding below, both
                // see this disk.
                current = _operations.ReadConfig(vm);
                if (!HasDevices(current))
                {
                    failure = Failed("restore-disk-binding-inventory-missing: " + action.LogicalId, null, completed, null, null, null);
                    return false;
                }

                // The added disk must be the only disk at the expected controller, unit and path.
                // Zero or several matches fail, so no binding points at the wrong disk.
                List<Vim25Api.VirtualDisk> matches = current.hardware.device.OfType<Vim25Api.VirtualDisk>()
                    .Where(x => x.controllerKeySpecified && x.controllerKey == controllerKey &&
                        x.unitNumberSpecified && x.unitNumber == unit &&
                        SamePath(DiskDescriptorPath(x), action.TargetDescriptorPath))
                    .ToList();
                if (matches.Count != 1)
                {
                    failure = Failed((matches.Count == 0
                            ? "restore-disk-binding-missing: "
                            : "restore-disk-binding-ambiguous: ") + action.LogicalId, null, completed, null, null, null);
                    return false;
                }
                Vim25Api.VirtualDisk refreshed = matches[0];
                ExistVmDeviceBinding binding = ToBinding(
                    action.LogicalId,
                    ExistVmDeviceKind.Disk,
                    refreshed);
                // ToBinding does not set the ownership flags, so they are copied from the add step
                // here.
                binding.TaskOwned = true;
                binding.BackingCreatedByTask = !backingExists;
                // The provisional binding is swapped for one built from the live device, so it
                // carries the real key, uuid and backing id.
                partialBindings.Items.Remove(partialBinding);
                // Replacing the provisional entry, rather than editing it, keeps exactly one
                // binding per added disk.
                partialBindings.Items.Add(binding);
                // The action counts as completed only once its disk is bound to a single live
                // device.
                completed.Add(action);
            }
            return true;
        }

        /// <summary>
        /// Builds the snapshot that later lets rollback reattach the original disks and restore the
        /// boot options. Strings missing from the config become empty strings, and a config with no
        /// devices gives a state with no disks. Disks are listed by controller key, then unit, then
        /// key.
        /// </summary>
        private static ExistVmRestoreState CaptureOriginalState(Vim25Api.VirtualMachineConfigInfo config)
        {
            ExistVmRestoreState state = new ExistVmRestoreState
            {
                BiosUuid = config == null ? string.Empty : config.uuid ?? string.Empty,
                InstanceUuid = config == null ? string.Empty : config.instanceUuid ?? string.Empty,
                Firmware = config == null ? string.Empty : config.firmware ?? string.Empty,
                BootOptions = CaptureBootOptions(config == null ? null : config.bootOptions)
            };
            if (!HasDevices(config)) return state;
            // ToDictionary throws on a duplicate key. Controller keys in one config are expected
            // to be unique.
            IDictionary<int, Vim25Api.VirtualController> controllerByKey = config.hardware.device.OfType<Vim25Api.VirtualController>().ToDictionary(x => x.key);
            foreach (Vim25Api.VirtualDisk disk in config.hardware.device.OfType<Vim25Api.VirtualDisk>()
                .OrderBy(x => x.controllerKey).ThenBy(x => x.unitNumber).ThenBy(x => x.key))
            {
                // A disk whose backing is not a flat version 2 backing gets empty strings and
                // false flags. Its empty DescriptorPath then makes DetachOriginalDisks fail after
                // the detach with historical-disk-backing-missing.
                Vim25Api.VirtualDiskFlatVer2BackingInfo backing = disk.backing as Vim25Api.VirtualDiskFlatVer2BackingInfo;
                Vim25Api.VirtualController controller;
                // A disk whose controller key names no controller keeps a null controller here.
                controllerByKey.TryGetValue(disk.controllerKey, out controller);
                // A BusNumber of int.MaxValue marks an unknown controller. Such disks sort after
                // all others by bus, and the bus fallback in ResolveRollbackControllerKey finds a
                // controller for them only if one reports that same bus number.
                state.Disks.Add(new OriginalVmDiskState
                {
                    DeviceKey = disk.key,
                    ControllerKey = disk.controllerKey,
                    BusNumber = controller == null ? int.MaxValue : controller.busNumber,
                    UnitNumber = disk.unitNumber,
                    DescriptorPath = PaidSdkDeviceReconciler.DiskDescriptorPath(disk),
                    DiskMode = backing == null ? string.Empty : backing.diskMode ?? string.Empty,
                    Uuid = backing == null ? string.Empty : backing.uuid ?? string.Empty,
                    BackingObjectId = backing == null ? string.Empty : backing.backingObjectId ?? string.Empty,
                    Sharing = backing == null ? string.Empty : backing.sharing ?? string.Empty,
                    CapacityInKilobytes = disk.capacityInKB,
                    CapacityInBytes = disk.capacityInBytes,
                    CapacityInBytesSpecified = disk.capacityInBytesSpecified,
                    ThinProvisioned = backing != null && backing.thinProvisioned,
                    ThinProvisionedSpecified = backing != null && backing.thinProvisionedSpecified,
                    EagerlyScrub = backing != null && backing.eagerlyScrub,
                    EagerlyScrubSpecified = backing != null && backing.eagerlyScrubSpecified,
                    WriteThrough = backing != null && backing.writeThrough,
                    WriteThroughSpecified = backing != null && backing.writeThroughSpecified
                });
            }
            return state;
        }

        /// <summary>
        /// Detaches all captured original disks in one task and then checks the result. It returns
        /// null when there is nothing to detach or everything checks out, and a failed result
        /// otherwise. The disks are taken from currentConfig, the config read at the start of
        /// preparation, so their keys match the captured state.
        /// </summary>
        private ExistVmReconcileExecutionResult DetachOriginalDisks(
            CVirtualMachine vm,
            Vim25Api.VirtualMachineConfigInfo currentConfig,
            ExistVmRestoreState original,
            IList<ExistVmDeviceAction> completed)
        {
            // With no original disks there is nothing to detach, and null means success.
            if (original == null || original.Disks.Count == 0) return null;
            if (!HasDevices(currentConfig))
            {
                return Failed("historical-disk-detach-source-missing", null, completed);
            }
            // ToDictionary throws on a duplicate disk key. In PrepareRequiredDevices that
            // exception becomes a rollback.
            IDictionary<int, Vim25Api.VirtualDisk> currentByKey = currentConfig.hardware.device.OfType<Vim25Api.VirtualDisk>().ToDictionary(x => x.key);
            var removals = new List<Vim25Api.VirtualDeviceConfigSpec>();
            // All removals go out as one reconfigure task. A missing key fails before any task is
            // sent, so the disks are never half-detached by this step.
            foreach (OriginalVmDiskState saved in original.Disks
                .OrderBy(x => x.BusNumber).ThenBy(x => x.UnitNumber).ThenBy(x => x.DeviceKey))
            {
                Vim25Api.VirtualDisk current;
                if (!currentByKey.TryGetValue(saved.DeviceKey, out current))
                    return Failed("historical-disk-detach-source-missing: " + saved.DeviceKey, null, completed);
                // Backings are kept so that rollback can reattach the same files. Any deletion is
                // left to DeleteDetachedDiskBackings after finalization.
                removals.Add(Remove(current, destroyBacking: false));
            }
            // One pre-check log line is written per removal, before the task. The state can then
            // be examined if the detach fails.
            for (int i = 0; i < removals.Count; ++i)
            {
                // The index is logged as deviceIndex and matches the position in the removal
                // batch.
                Vim25Api.VirtualDeviceConfigSpec removeSpec = removals[i];
                CLog.WriteLine(FormatHistoricalDiskDetachPrecheck(
                    currentConfig,
                    removeSpec.device as Vim25Api.VirtualDisk,
                    removeSpec,
                    i));
            }
            PaidSdkTaskResult task = _operations.ReconfigureAndWait(
                vm,
                new Vim25Api.VirtualMachineConfigSpec { deviceChange = removals.ToArray() },
                "historical-disk-detach");
            // The task's own error code, fault message and fault type are returned, with code 0
            // replaced by RestoreConfigError.
            if (!task.Success) return Failed(task, completed);
            // Read again to confirm the detach from the server's view, instead of relying on the
            // task result alone.
            Vim25Api.VirtualMachineConfigInfo refreshed = _operations.ReadConfig(vm);
            if (!HasDevices(refreshed))
                return Failed("historical-disk-detach-inventory-missing", null, completed);
            // Only disk keys are compared, since the captured state holds only disks.
            ISet<int> remainingKeys = new HashSet<int>(refreshed.hardware.device.OfType<Vim25Api.VirtualDisk>().Select(x => x.key));
            // After the detach, every original key must be gone and every original descriptor file
            // must still exist. Otherwise rollback could not attach the disks again.
            OriginalVmDiskState stillAttached = original.Disks.FirstOrDefault(x => remainingKeys.Contains(x.DeviceKey));
            if (stillAttached != null)
                return Failed("historical-disk-detach-incomplete: " + stillAttached.DeviceKey, null, completed);
            // Each original descriptor is checked for existence after the detach, and an empty
            // path counts as missing.
            OriginalVmDiskState missingBacking = original.Disks.FirstOrDefault(x => string.IsNullOrWhiteSpace(x.DescriptorPath) ||
                !_operations.VirtualDiskBackingExists(x.DescriptorPath));
            if (missingBacking != null)
                return Failed("historical-disk-backing-missing: " + missingBacking.DescriptorPath, null, completed);
            // Null tells the caller the detach succeeded.
            return null;
        }

        /// <summary>
        /// Builds one structured log line for a disk about to be detached. It records the disk's
        /// key and slot, its backing type and descriptor, and its parent chain depth. It also
        /// records its controller, whether that controller lists the disk, whether the boot order
        /// names it, and the spec's operation flags. Its own checks let any argument be null:
        /// missing numbers are logged as -1 and missing objects as the text missing.
        /// </summary>
        internal static string FormatHistoricalDiskDetachPrecheck(
            Vim25Api.VirtualMachineConfigInfo currentConfig,
            Vim25Api.VirtualDisk disk,
            Vim25Api.VirtualDeviceConfigSpec removeSpec,
            int deviceIndex)
        {
            // The controller is found by the disk's controller key among the config's controllers,
            // and the first match is taken.
            var controller = currentConfig == null || currentConfig.hardware == null || currentConfig.hardware.device == null || disk == null ? null :
                currentConfig.hardware.device.OfType<Vim25Api.VirtualController>()
                    .FirstOrDefault(x => x.key == disk.controllerKey);
            // controller.device is the controller's list of attached device keys.
            bool controllerContainsDevice = controller != null && controller.device != null && disk != null &&
                controller.device.Contains(disk.key);
            bool bootOrderReferenced = currentConfig != null && currentConfig.bootOptions != null &&
                currentConfig.bootOptions.bootOrder != null && disk != null &&
                currentConfig.bootOptions.bootOrder.OfType<Vim25Api.VirtualMachineBootOptionsBootableDiskDevice>()
                    .Any(x => x.deviceKey == disk.key);
            bool parentTruncated;
            // The depth counts the parent links of the disk's backing, found by reflection.
            int parentDepth = BackingParentDepth(disk == null ? null : disk.backing, out parentTruncated);
            return V3StructuredLog.Restore.Completed(
                "device-reconcile",
                "success",
                0,
                fields: new[]
                {
                    V3LogField.Value("deviceIndex", deviceIndex),
                    V3LogField.Value("deviceKey", disk == null ? -1 : disk.key),
                    V3LogField.Value("controllerKey", disk == null ? -1 : disk.controllerKey),
                    V3LogField.Value("unitNumber", disk == null ? -1 : disk.unitNumber),
                    V3LogField.Value("unitNumberSpecified", disk != null && disk.unitNumberSpecified),
                    V3LogField.Value("diskType", TypeName(disk)),
                    V3LogField.Value("backingType", TypeName(disk == null ? null : disk.backing)),
                    V3LogField.Value("descriptor", PropertyText(disk == null ? null : disk.backing, "fileName")),
                    V3LogField.Value("parentDepth", parentDepth),
                    V3LogField.Value("parentTruncated", parentTruncated),
                    V3LogField.Value("controllerExists", controller != null),
                    V3LogField.Value("controllerType", TypeName(controller)),
                    V3LogField.Value("controllerBus", controller == null ? -1 : controller.busNumber),
                    V3LogField.Value("controllerContainsDevice", controllerContainsDevice),
                    V3LogField.Value("bootOrderReferenced", bootOrderReferenced),
                    V3LogField.Value("specOperation", removeSpec == null ? "missing" : removeSpec.operation.ToString()),
                    V3LogField.Value("operationSpecified", removeSpec != null && removeSpec.operationSpecified),
                    V3LogField.Value("fileOperationSpecified", removeSpec != null && removeSpec.fileOperationSpecified)
                }).ToString();
        }

        /// <summary>
        /// This follows the "parent" property by reflection to count the backing chain. It stops at
        /// a loop or at 32 levels and marks the result as truncated. A chain of 40 reports 32 with
        /// truncated true.
        /// </summary>
        private static int BackingParentDepth(object backing, out bool truncated)
        {
            truncated = false;
            int depth = 0;
            object current = backing;
            // Visited nodes are held in a list and scanned linearly, and the 32-level cap bounds
            // that list. Example: backing A whose parent is B, whose parent is A again, gives
            // depth 2 with truncated true. Backing A whose parent B has a null parent gives depth
            // 1 with truncated false.
            var visited = new List<object>();
            while (current != null)
            {
                // Visited nodes are checked by reference, so a cyclic chain ends instead of
                // looping forever.
                if (visited.Any(x => ReferenceEquals(x, current)))
                {
                    truncated = true;
                    break;
                }
                visited.Add(current);
                // A type without a public property named parent ends the walk without counting a
                // level.
                PropertyInfo parent = current.GetType().GetProperty("parent");
                if (parent == null) break;
                object next = parent.GetValue(current, null);
                if (next == null) break;
                ++depth;
                // The cap is checked after counting, so a 40-level chain stops at depth 32 with
                // truncated set.
                if (depth >= 32)
                {
                    truncated = true;
                    break;
                }
                current = next;
            }
            return depth;
        }

        /// <summary>
        /// Reads a public property by name through reflection. A null object, an absent property
        /// and a null value all give an empty string. Otherwise the result is the value's ToString.
        /// </summary>
        private static string PropertyText(object value, string propertyName)
        {
            if (value == null) return string.Empty;
            PropertyInfo property = value.GetType().GetProperty(propertyName);
            object propertyValue = property == null ? null : property.GetValue(value, null);
            return propertyValue == null ? string.Empty : propertyValue.ToString();
        }

        /// <summary>
        /// Short runtime type name without its namespace, or the text missing for null.
        /// </summary>
        private static string TypeName(object value)
        {
            return value == null ? "missing" : value.GetType().Name;
        }

        /// <summary>
        /// Copies every boot setting together with its Specified flag, so BuildBootOptions later
        /// sends back only the settings that were set. A null source gives default options with an
        /// empty order.
        /// </summary>
        private static OriginalVmBootOptionsState CaptureBootOptions(Vim25Api.VirtualMachineBootOptions source)
        {
            OriginalVmBootOptionsState state = new OriginalVmBootOptionsState();
            if (source == null) return state;
            state.BootDelay = source.bootDelay;
            state.BootDelaySpecified = source.bootDelaySpecified;
            state.EnterBiosSetup = source.enterBIOSSetup;
            state.EnterBiosSetupSpecified = source.enterBIOSSetupSpecified;
            state.BootRetryEnabled = source.bootRetryEnabled;
            state.BootRetryEnabledSpecified = source.bootRetryEnabledSpecified;
            state.BootRetryDelay = source.bootRetryDelay;
            state.BootRetryDelaySpecified = source.bootRetryDelaySpecified;
            state.NetworkBootProtocol = source.networkBootProtocol;
            state.EfiSecureBootEnabled = source.efiSecureBootEnabled;
            state.EfiSecureBootEnabledSpecified = source.efiSecureBootEnabledSpecified;
            // Boot entries that are neither disk nor network are stored as CD-ROM with key 0,
            // since the CD-ROM boot entry carries no device key.
            foreach (Vim25Api.VirtualMachineBootOptionsBootableDevice item in source.bootOrder ?? new Vim25Api.VirtualMachineBootOptionsBootableDevice[0])
            {
                var disk = item as Vim25Api.VirtualMachineBootOptionsBootableDiskDevice;
                var network = item as Vim25Api.VirtualMachineBootOptionsBootableEthernetDevice;
                state.Order.Add(new OriginalVmBootDeviceState
                {
                    Kind = disk != null ? OriginalVmBootDeviceKind.Disk
                        : network != null ? OriginalVmBootDeviceKind.Network
                        : OriginalVmBootDeviceKind.Cdrom,
                    DeviceKey = disk != null ? disk.deviceKey : network == null ? 0 : network.deviceKey
                });
            }
            return state;
        }

        /// <summary>
        /// Undoes a preparation in four steps. It detaches the disks the task added, reverts
        /// prepared non-disk changes, reattaches the original disks one task each, then restores
        /// the boot options and verifies the result. Problems in the middle steps are collected
        /// instead of stopping the run, so later steps still try. The result is then a failure that
        /// joins them all with semicolons. It accepts either the success result of
        /// PrepareRequiredDevices or the rebuilt failure from FailPreparationAndRollback, since
        /// both carry the original state.
        /// </summary>
        internal ExistVmReconcileExecutionResult RollbackPreparedDevices(CVirtualMachine vm, ExistVmReconcileExecutionResult prepared)
        {
            // Without a captured original state nothing can be put back, so this fails at once
            // without touching the VM.
            if (prepared == null || prepared.OriginalState == null)
                return CompleteReconcile("RollbackPreparedDevices", vm, 0,
                    Failed("prepared-device-rollback-input-missing", null, new List<ExistVmDeviceAction>(), null));
            try
            {
                List<string> errors = new List<string>();
                Vim25Api.VirtualMachineConfigInfo current = _operations.ReadConfig(vm);
                if (!HasDevices(current))
                    return CompleteReconcile("RollbackPreparedDevices", vm, prepared.OriginalState.Disks.Count,
                        Failed("rollback-inventory-missing", null, new List<ExistVmDeviceAction>()));
                // Task-owned disks are found by descriptor path and not by key. This works even
                // when the binding holds only a provisional entry or a stale key.
                IList<Vim25Api.VirtualDisk> taskDisks = FindTaskOwnedDisks(current, prepared.Bindings);
                if (taskDisks.Count != 0)
                {
                    // The disks are detached with their backings kept. The batch holds every live
                    // disk on a task-owned path.
                    PaidSdkTaskResult detachTask = _operations.ReconfigureAndWait(
                        vm,
                        new Vim25Api.VirtualMachineConfigSpec
                        {
                            deviceChange = taskDisks.Select(x => Remove(x, destroyBacking: false)).ToArray()
                        },
                        "rollback-task-disk-detach");
                    // On failure the old config is kept, so later slot checks may still see those
                    // disks and report occupied slots.
                    if (!detachTask.Success)
                    {
                        errors.Add("rollback-task-disk-detach: " + detachTask.FaultMessage);
                    }
                    else
                    {
                        current = _operations.ReadConfig(vm);
                    }
                }
                // Revert prepared non-disk hardware changes before the
                // original disks are attached again.
                IList<Vim25Api.VirtualDeviceConfigSpec> nonDiskRollback = prepared.RollbackChanges
                    .Where(x => !(x.device is Vim25Api.VirtualDisk)).ToList();
                // After the disk filter, this holds removes for added controllers, network cards
                // and CD-ROMs, and edits that revert updated devices. All of them go in one task.
                if (nonDiskRollback.Count != 0)
                {
                    PaidSdkTaskResult deviceTask = _operations.ReconfigureAndWait(
                        vm,
                        new Vim25Api.VirtualMachineConfigSpec { deviceChange = nonDiskRollback.ToArray() },
                        "rollback-prepared-devices");
                    if (!deviceTask.Success)
                    {
                        errors.Add("rollback-prepared-devices: " + deviceTask.FaultMessage);
                    }
                    else
                    {
                        current = _operations.ReadConfig(vm);
                    }
                }

                // Original device keys are mapped to the keys the disks get once attached again,
                // because the server gives new keys. The saved boot order can then be rewritten.
                Dictionary<int, int> oldToNewKey = new Dictionary<int, int>();
                // Each reattach is its own task, so placeholder keys only have to differ within
                // one spec. Example for the key map above: an original disk with key 2000 that
                // comes back as 2002 is stored as 2000 to 2002, and its boot entry is rewritten to
                // 2002.
                NegativeKeyAllocator keys = new NegativeKeyAllocator();
                // The order is bus, unit, path, so disks are attached again in a fixed sequence.
                foreach (OriginalVmDiskState original in prepared.OriginalState.Disks
                    .OrderBy(x => x.BusNumber).ThenBy(x => x.UnitNumber).ThenBy(x => x.DescriptorPath, StringComparer.OrdinalIgnoreCase))
                {
                    // ResolveRollbackControllerKey returns 0 when the original controller cannot
                    // be identified.
                    int controllerKey = ResolveRollbackControllerKey(current, original);
                    Vim25Api.VirtualDisk existing = FindDiskAtOriginalLocation(current, original, controllerKey);
                    // A disk already at its original controller, unit and path is reused as it is.
                    // Running rollback again is then harmless.
                    if (existing != null)
                    {
                        oldToNewKey[original.DeviceKey] = existing.key;
                        continue;
                    }
                    // Controller key 0 means the original controller could not be found, either by
                    // key or by a unique bus number.
                    if (controllerKey == 0)
                    {
                        errors.Add("rollback-original-controller-missing: " + original.DescriptorPath);
                        continue;
                    }
                    // Reattaching needs the original file. A missing file is reported and the disk
                    // is skipped.
                    if (!_operations.VirtualDiskBackingExists(original.DescriptorPath))
                    {
                        errors.Add("rollback-original-backing-missing: " + original.DescriptorPath);
                        continue;
                    }
                    // An occupied original slot is reported as an error and never cleared, so
                    // rollback never removes a device it did not add.
                    Vim25Api.VirtualDevice blocker = current.hardware.device.FirstOrDefault(x =>
                        x.controllerKeySpecified && x.controllerKey == controllerKey &&
                        x.unitNumberSpecified && x.unitNumber == original.UnitNumber);
                    if (blocker != null)
                    {
                        errors.Add("rollback-original-slot-occupied: " + original.DescriptorPath);
                        continue;
                    }
                    // The clone reuses the saved disk mode, uuid, sharing and provisioning flags.
                    // It is added without a file operation, so the existing file is attached.
                    Vim25Api.VirtualDisk restored = CloneOriginalDiskForAttach(
                        original, keys.Next(), controllerKey);
                    PaidSdkTaskResult attachTask = _operations.ReconfigureAndWait(
                        vm,
                        new Vim25Api.VirtualMachineConfigSpec { deviceChange = new[] { Add(restored) } },
                        "rollback-original-disk-attach:" + original.DeviceKey);
                    if (!attachTask.Success)
                    {
                        errors.Add("rollback-original-disk-attach: " + original.DescriptorPath + ", " + attachTask.FaultMessage);
                        continue;
                    }
                    // The attach is confirmed by reading the config and finding exactly one disk
                    // at the original slot and path.
                    current = _operations.ReadConfig(vm);
                    existing = FindDiskAtOriginalLocation(current, original, controllerKey);
                    if (existing == null)
                    {
                        errors.Add("rollback-original-disk-bind-missing: " + original.DescriptorPath);
                    }
                    else oldToNewKey[original.DeviceKey] = existing.key;
                }
                // The boot options are only restored when every disk is back. Otherwise the
                // remapping would miss keys.
                if (errors.Count == 0)
                {
                    Vim25Api.VirtualMachineBootOptions bootOptions;
                    string bootError;
                    // Fails when a saved disk boot entry has no entry in the key map.
                    if (!TryRemapOriginalBootOptions(prepared.OriginalState, oldToNewKey, out bootOptions, out bootError))
                        errors.Add(bootError);
                    else
                    {
                        // The boot options go in their own task after all disks are attached,
                        // because the order refers to the new disk keys.
                        PaidSdkTaskResult bootTask = _operations.ReconfigureAndWait(
                            vm,
                            new Vim25Api.VirtualMachineConfigSpec { bootOptions = bootOptions },
                            "rollback-boot-order");
                        if (!bootTask.Success)
                        {
                            errors.Add("rollback-boot-order: " + bootTask.FaultMessage);
                        }
                        else
                        {
                            current = _operations.ReadConfig(vm);
                            // The final check reads the config again and confirms that the disks
                            // and the disk boot order match what was captured.
                            string finalError = ValidateRolledBackState(current, prepared.OriginalState, oldToNewKey);
                            if (!string.IsNullOrEmpty(finalError))
                            {
                                errors.Add(finalError);
                            }
                        }
                    }
                }
                if (errors.Count != 0)
                    return CompleteReconcile("RollbackPreparedDevices", vm, prepared.OriginalState.Disks.Count,
                        Failed(string.Join("; ", errors), null, new List<ExistVmDeviceAction>(), prepared.Bindings, prepared.Warnings, prepared.OriginalState));
                // A success keeps the prepared bindings, completed actions, warnings and original
                // state. The rollback specs are not carried over.
                return CompleteReconcile("RollbackPreparedDevices", vm, prepared.OriginalState.Disks.Count,
                    ExistVmReconcileExecutionResult.Succeeded(prepared.Bindings, prepared.CompletedActions, null,
                        warnings: prepared.Warnings, originalState: prepared.OriginalState));
            }
            catch (Exception ex)
            {
                // The logged disk count comes from the disk bindings here.
                return CompleteReconcile("RollbackPreparedDevices", vm, prepared == null || prepared.Bindings == null ? 0 :
                    prepared.Bindings.Items.Count(x => x.DeviceKind == ExistVmDeviceKind.Disk),
                    Failed(ex.GetType().Name + ": " + ex.Message, ex.GetType().Name, new List<ExistVmDeviceAction>()));
            }
        }

        /// <summary>
        /// Rolls back a failed preparation and returns one failure that describes it. The primary
        /// result's error code, message and fault type are kept, and only the message grows when
        /// rollback also fails. Example: the primary message target-slot-still-occupied: d1, with a
        /// rollback that reports rollback-original-slot-occupied: [ds] a.vmdk, becomes
        /// target-slot-still-occupied: d1; rollback failed: rollback-original-slot-occupied: [ds]
        /// a.vmdk. The returned result does not carry the prepared rollback specs.
        /// </summary>
        private ExistVmReconcileExecutionResult FailPreparationAndRollback(
            CVirtualMachine vm,
            ExistVmRestoreState original,
            ExistVmDeviceBindingSet partialBindings,
            IList<ExistVmDeviceAction> completed,
            IList<VmRestoreHardwarePlanDiagnostic> warnings,
            ExistVmReconcileExecutionResult primary,
            IList<Vim25Api.VirtualDeviceConfigSpec> preparedRollback = null)
        {
            // The primary failure is rebuilt with the partial bindings, the original state and the
            // prepared devices' rollback changes, because rollback reads them from it.
            ExistVmReconcileExecutionResult primaryFailure = ExistVmReconcileExecutionResult.Failed(
                primary.ErrorCode,
                primary.ErrorMessage,
                primary.FaultType,
                completed,
                partialBindings,
                warnings,
                original,
                preparedRollback);
            // Rollback runs before the failure is returned, so the caller gets a VM already rolled
            // back as far as that run could go.
            ExistVmReconcileExecutionResult rollback = RollbackPreparedDevices(vm, primaryFailure);
            // The primary error stays the reported cause. A rollback failure is only added to the
            // message.
            string message = primaryFailure.ErrorMessage;
            if (!rollback.Success)
            {
                message += "; rollback failed: " + rollback.ErrorMessage;
            }
            // Logged under PrepareRequiredDevices, the only stage that calls this method.
            return CompleteReconcile("PrepareRequiredDevices", vm, original == null ? 0 : original.Disks.Count,
                ExistVmReconcileExecutionResult.Failed(
                    primaryFailure.ErrorCode,
                    message,
                    primaryFailure.FaultType,
                    completed,
                    partialBindings,
                    warnings,
                    original));
        }

        /// <summary>
        /// Finds the live disks whose descriptor path belongs to a task-owned disk binding,
        /// ignoring case. Bindings without a path are skipped. A missing device list or a null
        /// binding set gives an empty list.
        /// </summary>
        private static IList<Vim25Api.VirtualDisk> FindTaskOwnedDisks(
            Vim25Api.VirtualMachineConfigInfo current,
            ExistVmDeviceBindingSet bindings)
        {
            if (!HasDevices(current) || bindings == null) return new List<Vim25Api.VirtualDisk>();
            ISet<string> paths = new HashSet<string>(
                bindings.Items.Where(x => x.DeviceKind == ExistVmDeviceKind.Disk && x.TaskOwned)
                    .Select(x => x.DescriptorPath).Where(x => !string.IsNullOrWhiteSpace(x)),
                StringComparer.OrdinalIgnoreCase);
            return current.hardware.device.OfType<Vim25Api.VirtualDisk>()
                .Where(x => paths.Contains(DiskDescriptorPath(x))).ToList();
        }

        /// <summary>
        /// Returns the key of the controller an original disk should be reattached to, or 0 when
        /// none can be chosen.
        /// </summary>
        private static int ResolveRollbackControllerKey(Vim25Api.VirtualMachineConfigInfo current, OriginalVmDiskState original)
        {
            if (!HasDevices(current)) return 0;
            IList<Vim25Api.VirtualController> controllers = current.hardware.device.OfType<Vim25Api.VirtualController>().ToList();
            // The original controller key is tried first. Failing that, a single controller on the
            // same bus is used. Two controllers on one bus give 0, which counts as not found.
            Vim25Api.VirtualController byKey = controllers.SingleOrDefault(x => x.key == original.ControllerKey);
            if (byKey != null) return byKey.key;
            // Example: the original controller key 1000 is gone, and exactly one controller, with
            // key 1001, reports the saved bus 0, so 1001 is returned.
            IList<Vim25Api.VirtualController> byBus = controllers.Where(x => x.busNumber == original.BusNumber).ToList();
            return byBus.Count == 1 ? byBus[0].key : 0;
        }

        /// <summary>
        /// Returns the single disk at the given controller key, the original unit and the original
        /// path, with paths compared trimmed and ignoring case. It is used both to spot a disk that
        /// is already back and to confirm an attach.
        /// </summary>
        private static Vim25Api.VirtualDisk FindDiskAtOriginalLocation(
            Vim25Api.VirtualMachineConfigInfo current,
            OriginalVmDiskState original,
            int controllerKey)
        {
            if (!HasDevices(current) || controllerKey == 0) return null;
            IList<Vim25Api.VirtualDisk> matches = current.hardware.device.OfType<Vim25Api.VirtualDisk>()
                .Where(x => x.controllerKeySpecified && x.controllerKey == controllerKey &&
                    x.unitNumberSpecified && x.unitNumber == original.UnitNumber &&
                    SamePath(DiskDescriptorPath(x), original.DescriptorPath))
                .ToList();
            // Zero matches or several ambiguous matches both give null.
            return matches.Count == 1 ? matches[0] : null;
        }

        /// <summary>
        /// Builds a new disk device from the captured state, on the given controller at the
        /// original unit, with a flat version 2 backing that points at the original descriptor.
        /// Capacity is copied in kilobytes and, where it was specified, in bytes.
        /// </summary>
        private static Vim25Api.VirtualDisk CloneOriginalDiskForAttach(OriginalVmDiskState original, int key, int controllerKey)
        {
            var backing = new Vim25Api.VirtualDiskFlatVer2BackingInfo
            {
                fileName = original.DescriptorPath,
                diskMode = original.DiskMode,
                uuid = original.Uuid,
                backingObjectId = original.BackingObjectId,
                sharing = original.Sharing,
                thinProvisioned = original.ThinProvisioned,
                thinProvisionedSpecified = original.ThinProvisionedSpecified,
                eagerlyScrub = original.EagerlyScrub,
                eagerlyScrubSpecified = original.EagerlyScrubSpecified,
                writeThrough = original.WriteThrough,
                writeThroughSpecified = original.WriteThroughSpecified
            };
            return new Vim25Api.VirtualDisk
            {
                key = key,
                controllerKey = controllerKey,
                controllerKeySpecified = true,
                unitNumber = original.UnitNumber,
                unitNumberSpecified = true,
                capacityInKB = original.CapacityInKilobytes,
                capacityInBytes = original.CapacityInBytes,
                capacityInBytesSpecified = original.CapacityInBytesSpecified,
                backing = backing
            };
        }

        /// <summary>
        /// Rebuilds the saved boot options with disk entries pointed at their new keys. Example: a
        /// saved order of disk 2000, network 4000, CD-ROM, with a map from 2000 to 2002, gives disk
        /// 2002, network 4000, CD-ROM. A disk entry missing from the map returns false, with its
        /// old key in the error.
        /// </summary>
        private static bool TryRemapOriginalBootOptions(
            ExistVmRestoreState original,
            IDictionary<int, int> oldToNewKey,
            out Vim25Api.VirtualMachineBootOptions bootOptions,
            out string error)
        {
            bootOptions = BuildBootOptions(original.BootOptions);
            error = string.Empty;
            // With no saved order, the options without a boot order are returned, and the order on
            // the machine is left unchanged.
            if (original.BootOptions == null || original.BootOptions.Order.Count == 0) return true;
            var order = new List<Vim25Api.VirtualMachineBootOptionsBootableDevice>();
            foreach (OriginalVmBootDeviceState item in original.BootOptions.Order)
            {
                if (item.Kind == OriginalVmBootDeviceKind.Network)
                {
                    // Network keys are not remapped. Rollback puts back only disks, so the
                    // original network cards keep their keys.
                    order.Add(new Vim25Api.VirtualMachineBootOptionsBootableEthernetDevice { deviceKey = item.DeviceKey });
                }
                else if (item.Kind == OriginalVmBootDeviceKind.Cdrom)
                {
                    // The CD-ROM boot entry carries no device key, so the saved key 0 is not used.
                    order.Add(new Vim25Api.VirtualMachineBootOptionsBootableCdromDevice());
                }
                else
                {
                    int newKey;
                    if (!oldToNewKey.TryGetValue(item.DeviceKey, out newKey))
                    {
                        error = "rollback-boot-order-disk-missing: " + item.DeviceKey;
                        return false;
                    }
                    order.Add(new Vim25Api.VirtualMachineBootOptionsBootableDiskDevice { deviceKey = newKey });
                }
            }
            bootOptions.bootOrder = order.ToArray();
            return true;
        }

        /// <summary>
        /// Turns the saved boot settings back into SDK options, and the caller fills in the boot
        /// order. A null source gives options with every Specified flag false.
        /// </summary>
        private static Vim25Api.VirtualMachineBootOptions BuildBootOptions(OriginalVmBootOptionsState source)
        {
            if (source == null) return new Vim25Api.VirtualMachineBootOptions();
            return new Vim25Api.VirtualMachineBootOptions
            {
                bootDelay = source.BootDelay,
                bootDelaySpecified = source.BootDelaySpecified,
                enterBIOSSetup = source.EnterBiosSetup,
                enterBIOSSetupSpecified = source.EnterBiosSetupSpecified,
                bootRetryEnabled = source.BootRetryEnabled,
                bootRetryEnabledSpecified = source.BootRetryEnabledSpecified,
                bootRetryDelay = source.BootRetryDelay,
                bootRetryDelaySpecified = source.BootRetryDelaySpecified,
                networkBootProtocol = source.NetworkBootProtocol,
                efiSecureBootEnabled = source.EfiSecureBootEnabled,
                efiSecureBootEnabledSpecified = source.EfiSecureBootEnabledSpecified
            };
        }

        /// <summary>
        /// Returns an empty string when every original disk is back in its place and the disk boot
        /// entries match the remapped saved ones in order. Otherwise it returns the first error
        /// text. Non-disk boot entries are not compared. Example: an expected disk order 2002, 2003
        /// against an actual order 2003, 2002 fails with rollback-boot-order-verify-failed.
        /// </summary>
        private static string ValidateRolledBackState(
            Vim25Api.VirtualMachineConfigInfo current,
            ExistVmRestoreState original,
            IDictionary<int, int> oldToNewKey)
        {
            if (!HasDevices(current)) return "rollback-final-inventory-missing";
            foreach (OriginalVmDiskState disk in original.Disks)
            {
                // The controller is resolved again against the final config, instead of reusing
                // keys from the reattach loop.
                int key = ResolveRollbackControllerKey(current, disk);
                if (FindDiskAtOriginalLocation(current, disk, key) == null)
                    return "rollback-original-disk-verify-missing: " + disk.DescriptorPath;
            }
            IList<OriginalVmBootDeviceState> order = original.BootOptions == null ? null : original.BootOptions.Order;
            // An empty saved order means the order was not restored, so there is nothing to
            // compare.
            if (order == null || order.Count == 0) return string.Empty;
            // Only disk entries are compared. The indexer cannot throw here, because this runs
            // only after the remap found every disk key.
            int[] expected = order.Where(x => x.Kind == OriginalVmBootDeviceKind.Disk)
                .Select(x => oldToNewKey[x.DeviceKey]).ToArray();
            int[] actual = current.bootOptions != null && current.bootOptions.bootOrder != null
                ? current.bootOptions.bootOrder.OfType<Vim25Api.VirtualMachineBootOptionsBootableDiskDevice>().Select(x => x.deviceKey).ToArray()
                : new int[0];
            return expected.SequenceEqual(actual) ? string.Empty : "rollback-boot-order-verify-failed";
        }

        /// <summary>
        /// Runs the finalization stage on bindings from a validated preparation. Removals of extra
        /// network cards, CD-ROMs and disks come first. Disk and CD-ROM moves follow, then extra
        /// controller removal and the optional USB and serial devices. Last comes one task that
        /// sets CPU, memory, firmware, guest id and boot order. Only extra-disk removal, disk
        /// moves, boot-required CD-ROM moves, binding refresh, the final task and exceptions can
        /// fail this stage. A success carries the backings for DeleteDetachedDiskBackings.
        /// </summary>
        internal ExistVmReconcileExecutionResult FinalizeDevices(
            CVirtualMachine vm,
            ExistVmReconcilePlan plan,
            ExistVmDeviceBindingSet bindings,
            bool requiredDevicesValidated)
        {
            List<ExistVmDeviceAction> completed = new List<ExistVmDeviceAction>();
            var warnings = new List<VmRestoreHardwarePlanDiagnostic>();
            // The backings to delete are worked out from the plan before anything changes, while
            // the planned devices still describe the original disks.
            IList<string> detachedHistoricalBackings = DetachedHistoricalDiskBackings(plan);
            // Finalizing is refused unless the caller has validated the prepared required devices.
            if (!requiredDevicesValidated)
                return CompleteReconcile("FinalizeDevices", vm, 0, Failed("required-device-gate-not-passed", null, completed));
            // The backing list was computed before this check, and a null plan gave an empty list.
            if (plan == null || plan.Desired == null || bindings == null)
                return CompleteReconcile("FinalizeDevices", vm, 0, Failed("finalize-input-missing", null, completed));
            try
            {
                // Extra network cards and CD-ROMs are removed first and only produce warnings.
                // Extra disks, disk moves and CD-ROM moves can stop finalization.
                SubmitNonCriticalRemovals(vm, plan, ExistVmDeviceKind.Network, "remove-extra-network", completed, warnings);
                SubmitNonCriticalRemovals(vm, plan, ExistVmDeviceKind.Cdrom, "remove-extra-cdrom", completed, warnings);
                ExistVmReconcileExecutionResult removeFailure;
                // Extra disks are detached with their backings kept. SubmitRemovals skips
                // historical disks.
                if (!SubmitRemovals(vm, plan, ExistVmDeviceKind.Disk, "remove-extra-disk", false, completed, out removeFailure))
                {
                    return CompleteReconcile("FinalizeDevices", vm, plan.Desired.Disks.Count, removeFailure);
                }
                // Disk moves use the bindings' device keys, which must still name live disks.
                if (!SubmitDiskMoves(vm, plan, bindings, completed, out removeFailure))
                    return CompleteReconcile("FinalizeDevices", vm, plan.Desired.Disks.Count, removeFailure);
                if (!SubmitCdromMoves(vm, plan, bindings, completed, warnings, out removeFailure))
                    return CompleteReconcile("FinalizeDevices", vm, plan.Desired.Disks.Count, removeFailure);
                // Extra controllers are removed only after the disks and CD-ROMs have been moved
                // off them.
                SubmitNonCriticalRemovals(vm, plan, ExistVmDeviceKind.Controller, "remove-extra-controller", completed, warnings);
                ReconcileOptionalDevices(vm, plan, completed, warnings);
                // Bindings are refreshed before the final spec, because the boot order uses
                // binding device keys and earlier moves may have changed them.
                if (!RefreshTaskOwnedDiskBindings(vm, plan, bindings, completed, out removeFailure))
                {
                    return CompleteReconcile("FinalizeDevices", vm, plan.Desired.Disks.Count, removeFailure);
                }
                // Throws when a boot entry has no binding, and the catch turns that into a failed
                // result.
                Vim25Api.VirtualMachineConfigSpec finalSpec = BuildFinalHardwareSpec(plan.Desired, bindings);
                PaidSdkTaskResult finalTask = _operations.ReconfigureAndWait(vm, finalSpec, "restore-final-hardware");
                if (!finalTask.Success) return CompleteReconcile("FinalizeDevices", vm, plan.Desired.Disks.Count, Failed(finalTask, completed));
                // Bindings are refreshed again after the final task, so that callers see the keys
                // after the reconfigure.
                if (!RefreshTaskOwnedDiskBindings(vm, plan, bindings, completed, out removeFailure))
                {
                    return CompleteReconcile("FinalizeDevices", vm, plan.Desired.Disks.Count, removeFailure);
                }
                return CompleteReconcile("FinalizeDevices", vm, plan.Desired.Disks.Count,
                    ExistVmReconcileExecutionResult.Succeeded(
                    bindings, completed, warnings: warnings, detachedDiskBackings: detachedHistoricalBackings));
            }
            catch (Exception ex)
            {
                return CompleteReconcile("FinalizeDevices", vm, plan == null || plan.Desired == null ? 0 : plan.Desired.Disks.Count,
                    Failed(ex.GetType().Name + ": " + ex.Message, ex.GetType().Name, completed));
            }
        }

        /// <summary>
        /// Passes a result through unchanged. It writes a function-return log entry, with the VM
        /// name and disk count as arguments, only when the result failed or is null. A null result
        /// is returned as null.
        /// </summary>
        private static ExistVmReconcileExecutionResult CompleteReconcile(
            string functionName,
            CVirtualMachine vm,
            int diskCount,
            ExistVmReconcileExecutionResult result)
        {
            // A null result is logged with the generic restore config error code.
            int errorCode = result == null ? RestoreConfigError : result.ErrorCode;
            if (result == null || !result.Success)
            {
                CFunLog.RecordReturn(functionName, errorCode, CFunLog.Args(
                    vm == null ? null : vm.m_strName, "DiskCount:" + diskCount, CFunLog.Mask));
            }
            return result;
        }

        /// <summary>
        /// Applies the optional device actions one at a time, and each action's failure becomes a
        /// warning. Only the plan lookup used to order the additions can throw out of here.
        /// </summary>
        private void ReconcileOptionalDevices(
            CVirtualMachine vm,
            ExistVmReconcilePlan plan,
            IList<ExistVmDeviceAction> completed,
            IList<VmRestoreHardwarePlanDiagnostic> warnings)
        {
            // USB devices are removed before controllers. Serial ports and anything else come in
            // between (order 1). Devices are added the other way round, controllers first.
            foreach (ExistVmDeviceAction action in plan.Actions
                .Where(x => x.DeviceKind == ExistVmDeviceKind.Optional && x.Kind == ExistVmDeviceActionKind.Remove)
                .OrderBy(OptionalRemovalOrder))
            {
                ApplyOptionalRemoval(vm, action, completed, warnings);
            }
            // A fresh allocator is enough, because each addition goes out in its own task.
            NegativeKeyAllocator keys = new NegativeKeyAllocator();
            foreach (ExistVmDeviceAction action in plan.Actions
                .Where(x => x.DeviceKind == ExistVmDeviceKind.Optional && x.Kind == ExistVmDeviceActionKind.Add)
                .OrderBy(x => OptionalAdditionOrder(OptionalPlan(plan, x))))
            {
                ApplyOptionalAddition(vm, plan, action, keys, completed, warnings);
            }
        }

        /// <summary>
        /// Removes one optional device in its own task. Every problem, an exception included,
        /// becomes a warning instead of a failure.
        /// </summary>
        private void ApplyOptionalRemoval(
            CVirtualMachine vm,
            ExistVmDeviceAction action,
            IList<ExistVmDeviceAction> completed,
            IList<VmRestoreHardwarePlanDiagnostic> warnings)
        {
            string operation = OptionalRemovalOperation(action.CurrentDevice);
            try
            {
                Vim25Api.VirtualMachineConfigInfo current = _operations.ReadConfig(vm);
                if (!HasDevices(current))
                {
                    AddOptionalWarning(warnings, "optional-device-remove-skipped", action, "current device inventory is unavailable");
                    return;
                }
                // A device already gone counts as removed, so repeating this is harmless.
                Vim25Api.VirtualDevice currentDevice = action.CurrentDeviceKey.HasValue
                    ? current.hardware.device.SingleOrDefault(x => x.key == action.CurrentDeviceKey.Value)
                    : null;
                if (currentDevice == null)
                {
                    completed.Add(action);
                    return;
                }
                // The device's backing is kept when it is removed.
                PaidSdkTaskResult task = _operations.ReconfigureAndWait(
                    vm,
                    new Vim25Api.VirtualMachineConfigSpec
                    {
                        deviceChange = new[] { Remove(currentDevice, false) }
                    },
                    operation);
                if (!task.Success)
                {
                    AddOptionalWarning(warnings, "optional-device-remove-failed", action, TaskMessage(task));
                    return;
                }
                completed.Add(action);
            }
            catch (Exception ex)
            {
                AddOptionalWarning(warnings, "optional-device-remove-failed", action, ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Adds one missing optional device in its own task. It first reads the config to see
        /// whether the device is already there and to find its parent controller. Failures inside
        /// the try become warnings, but the plan lookup before the try can throw out of this
        /// method.
        /// </summary>
        private void ApplyOptionalAddition(
            CVirtualMachine vm,
            ExistVmReconcilePlan plan,
            ExistVmDeviceAction action,
            NegativeKeyAllocator keys,
            IList<ExistVmDeviceAction> completed,
            IList<VmRestoreHardwarePlanDiagnostic> warnings)
        {
            VmRestoreOptionalDevicePlan desired = OptionalPlan(plan, action);
            try
            {
                // Read anew for each addition, so devices and controllers added earlier in this
                // pass are visible.
                Vim25Api.VirtualMachineConfigInfo current = _operations.ReadConfig(vm);
                if (!HasDevices(current))
                {
                    AddOptionalWarning(warnings, "optional-device-add-skipped", action, "current device inventory is unavailable");
                    return;
                }
                // A matching device already present counts as added.
                if (current.hardware.device.Any(x => VmRestoreOptionalDevice.Matches(desired, x)))
                {
                    completed.Add(action);
                    return;
                }
                int? controllerKey;
                string controllerError;
                // A missing parent controller only produces a warning, and the device is not
                // added.
                if (!TryGetOptionalControllerKey(plan, desired, current, out controllerKey, out controllerError))
                {
                    AddOptionalWarning(warnings, "optional-device-controller-missing", action, controllerError);
                    return;
                }
                // BuildForAdd gets a null controller key for devices without a parent.
                Vim25Api.VirtualDevice device = VmRestoreOptionalDevice.BuildForAdd(desired, keys.Next(), controllerKey);
                string operation = OptionalAdditionOperation(desired.Kind);
                PaidSdkTaskResult task = _operations.ReconfigureAndWait(
                    vm,
                    new Vim25Api.VirtualMachineConfigSpec
                    {
                        deviceChange = new[] { Add(device) }
                    },
                    operation);
                if (!task.Success)
                {
                    AddOptionalWarning(warnings, "optional-device-add-failed", action, TaskMessage(task));
                    return;
                }
                completed.Add(action);
            }
            catch (Exception ex)
            {
                AddOptionalWarning(warnings, "optional-device-add-failed", action, ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Finds the live key of an optional device's parent. It matches the parent's desired plan
        /// entry against the current devices and takes the first match. Controllers are added
        /// before other optional devices, and the config is read again for each addition, so a
        /// controller added earlier in the same pass can be found. A parent missing from the plan
        /// or from the VM returns false with an error.
        /// </summary>
        private static bool TryGetOptionalControllerKey(
            ExistVmReconcilePlan plan,
            VmRestoreOptionalDevicePlan desired,
            Vim25Api.VirtualMachineConfigInfo current,
            out int? controllerKey,
            out string error)
        {
            controllerKey = null;
            error = string.Empty;
            // Devices with no parent controller id are added with a null controller key.
            if (string.IsNullOrWhiteSpace(desired.SourceControllerLogicalId)) return true;
            VmRestoreOptionalDevicePlan desiredController = plan.Desired.OptionalDevices
                .SingleOrDefault(x => x.LogicalId == desired.SourceControllerLogicalId);
            Vim25Api.VirtualDevice match = desiredController == null ? null : current.hardware.device
                .FirstOrDefault(x => VmRestoreOptionalDevice.Matches(desiredController, x));
            if (match == null)
            {
                error = "optional parent controller is missing: " + desired.SourceControllerLogicalId;
                return false;
            }
            controllerKey = match.key;
            return true;
        }

        /// <summary>
        /// Returns the optional device plan for the action's id. A null list is treated as empty,
        /// so a missing or duplicated id makes Single throw InvalidOperationException.
        /// </summary>
        private static VmRestoreOptionalDevicePlan OptionalPlan(ExistVmReconcilePlan plan, ExistVmDeviceAction action)
        {
            return (plan.Desired.OptionalDevices ?? new List<VmRestoreOptionalDevicePlan>())
                .Single(x => x.LogicalId == action.LogicalId);
        }

        /// <summary>
        /// Sort key for optional removals. USB devices get 0 and USB controllers get 2, so the
        /// devices leave before the controller they hang on.
        /// </summary>
        private static int OptionalRemovalOrder(ExistVmDeviceAction action)
        {
            if (action.CurrentDevice is Vim25Api.VirtualUSB) return 0;
            if (action.CurrentDevice is Vim25Api.VirtualSerialPort) return 1;
            // Any other device ends up with order 1, the same as serial ports.
            return action.CurrentDevice is Vim25Api.VirtualUSBController || action.CurrentDevice is Vim25Api.VirtualUSBXHCIController
                ? 2 : 1;
        }

        /// <summary>
        /// Sort key for optional additions: controllers 0, USB devices 1, the rest 2, so a parent
        /// controller exists before any device that needs it.
        /// </summary>
        private static int OptionalAdditionOrder(VmRestoreOptionalDevicePlan desired)
        {
            return VmRestoreOptionalDevice.IsController(desired.Kind) ? 0 : desired.Kind == VmRestoreOptionalDeviceKind.UsbDevice ? 1 : 2;
        }

        /// <summary>
        /// Task label for an optional removal. Any device that is neither a USB device nor a serial
        /// port is labeled as a USB controller.
        /// </summary>
        private static string OptionalRemovalOperation(Vim25Api.VirtualDevice device)
        {
            if (device is Vim25Api.VirtualUSB) return "remove-extra-usb-device";
            if (device is Vim25Api.VirtualSerialPort) return "remove-extra-serial-port";
            return "remove-extra-usb-controller";
        }

        /// <summary>
        /// Task label for an optional addition. Any kind other than USB device or serial port is
        /// labeled as a USB controller.
        /// </summary>
        private static string OptionalAdditionOperation(VmRestoreOptionalDeviceKind kind)
        {
            if (kind == VmRestoreOptionalDeviceKind.UsbDevice) return "add-missing-usb-device";
            if (kind == VmRestoreOptionalDeviceKind.SerialPort) return "add-missing-serial-port";
            return "add-missing-usb-controller";
        }

        /// <summary>
        /// Formats a task failure as fault type, message and code, with null parts as empty text.
        /// Example: fault type F, message m and code 7 give F: m, code=7.
        /// </summary>
        private static string TaskMessage(PaidSdkTaskResult task)
        {
            return (task.FaultType ?? string.Empty) + ": " + (task.FaultMessage ?? string.Empty) +
                ", code=" + task.ErrorCode;
        }

        /// <summary>
        /// The whole message goes through EsxiBackupControlSanitizer before the action's logical id
        /// is put in front.
        /// </summary>
        private static void AddOptionalWarning(
            IList<VmRestoreHardwarePlanDiagnostic> warnings,
            string code,
            ExistVmDeviceAction action,
            string message)
        {
            warnings.Add(new VmRestoreHardwarePlanDiagnostic(code, action.LogicalId + ": " + EsxiBackupControlSanitizer.Sanitize(message)));
        }

        /// <summary>
        /// Builds the warning text from TaskMessage without passing it through the sanitizer.
        /// </summary>
        private static void AddNonCriticalWarning(
            IList<VmRestoreHardwarePlanDiagnostic> warnings,
            string code,
            ExistVmDeviceAction action,
            PaidSdkTaskResult task)
        {
            warnings.Add(new VmRestoreHardwarePlanDiagnostic(code,
                action.LogicalId + ": " + TaskMessage(task)));
        }

        /// <summary>
        /// Device kinds other than these four are never boot-required. A null plan or a missing
        /// boot order makes networks and CD-ROMs not boot-required.
        /// </summary>
        private static bool IsBootRequired(ExistVmReconcilePlan plan, ExistVmDeviceAction action)
        {
            // Disks and controllers are always treated as boot-required. Networks and CD-ROMs are
            // only boot-required when the desired boot order names them.
            if (action.DeviceKind == ExistVmDeviceKind.Disk || action.DeviceKind == ExistVmDeviceKind.Controller) return true;
            VmRestoreBootDeviceKind kind;
            if (action.DeviceKind == ExistVmDeviceKind.Network) kind = VmRestoreBootDeviceKind.Network;
            else if (action.DeviceKind == ExistVmDeviceKind.Cdrom) kind = VmRestoreBootDeviceKind.Cdrom;
            else return false;
            return plan != null && plan.Desired != null && plan.Desired.Boot != null && plan.Desired.Boot.Order != null &&
                plan.Desired.Boot.Order.Any(x => x.Kind == kind && string.Equals(x.DeviceLogicalId, action.LogicalId, StringComparison.Ordinal));
        }

        /// <summary>
        /// Any kind other than Network maps to cdrom. Callers pass only the network and CD-ROM
        /// kinds.
        /// </summary>
        private static string DeviceName(ExistVmDeviceKind kind)
        {
            return kind == ExistVmDeviceKind.Network ? "network" : "cdrom";
        }

        /// <summary>
        /// Re-binds every task-owned disk to the live disk at its controller, final unit and path,
        /// and updates the binding objects in place. It fails when a binding or its controller
        /// binding is missing, or when that location does not hold exactly one matching disk. The
        /// controller key comes from the controller's binding and is not refreshed here.
        /// </summary>
        private bool RefreshTaskOwnedDiskBindings(
            CVirtualMachine vm,
            ExistVmReconcilePlan plan,
            ExistVmDeviceBindingSet bindings,
            IList<ExistVmDeviceAction> completed,
            out ExistVmReconcileExecutionResult failure)
        {
            failure = null;
            IList<ExistVmDeviceAction> adds = plan.Actions
                .Where(x => x.Kind == ExistVmDeviceActionKind.Add && x.DeviceKind == ExistVmDeviceKind.Disk)
                .ToList();
            // With no added disks there are no bindings to refresh and no config read.
            if (adds.Count == 0) return true;
            Vim25Api.VirtualMachineConfigInfo current = _operations.ReadConfig(vm);
            if (!HasDevices(current))
            {
                failure = Failed("task-owned-disk-refresh-inventory-missing", null, completed);
                return false;
            }
            IList<Vim25Api.VirtualDisk> disks = current.hardware.device.OfType<Vim25Api.VirtualDisk>().ToList();
            foreach (ExistVmDeviceAction action in adds)
            {
                VmRestoreDiskPlan desired = plan.Desired.Disks.Single(x => x.LogicalId == action.LogicalId);
                ExistVmDeviceBinding existing = bindings.Find(action.LogicalId);
                ExistVmDeviceBinding controller = bindings.Find(desired.TargetControllerLogicalId);
                if (existing == null || !existing.TaskOwned || controller == null)
                {
                    failure = Failed("task-owned-disk-refresh-binding-missing: " + action.LogicalId,
                        null, completed);
                    return false;
                }
                // Same unit rule as during preparation and in disk moves, so the disk is looked
                // for where it was added or moved.
                int finalUnit = action.FinalUnitNumber ?? desired.TargetUnitNumber;
                // When the action has no target path, the path in the binding is used.
                string targetPath = string.IsNullOrWhiteSpace(action.TargetDescriptorPath) ? existing.DescriptorPath : action.TargetDescriptorPath;
                List<Vim25Api.VirtualDisk> matches = disks.Where(x =>
                    x.controllerKeySpecified && x.controllerKey == controller.DeviceKey &&
                    x.unitNumberSpecified && x.unitNumber == finalUnit &&
                    SamePath(DiskDescriptorPath(x), targetPath)).ToList();
                if (matches.Count != 1)
                {
                    // Zero candidates and several candidates both fail. The candidate keys are
                    // listed, and the list is empty when there are none.
                    failure = Failed("task-owned-disk-refresh-ambiguous: " + action.LogicalId +
                        ", candidateKeys=" + string.Join(",", matches.Select(x => x.key)),
                        null, completed);
                    return false;
                }
                Vim25Api.VirtualDisk disk = matches[0];
                Vim25Api.VirtualDiskFlatVer2BackingInfo backing = disk.backing as Vim25Api.VirtualDiskFlatVer2BackingInfo;
                // The binding object is shared with the caller's set, so these writes are what
                // BuildFinalHardwareSpec and the caller see.
                existing.DeviceKey = disk.key;
                existing.ControllerKey = disk.controllerKey;
                existing.UnitNumber = disk.unitNumber;
                existing.DescriptorPath = PaidSdkDeviceReconciler.DiskDescriptorPath(disk);
                existing.BackingObjectId = backing == null ? string.Empty : backing.backingObjectId ?? string.Empty;
                existing.Uuid = backing == null ? string.Empty : backing.uuid ?? string.Empty;
            }
            return true;
        }

        /// <summary>
        /// Removes all planned devices of one kind in a single task. Devices that are already gone
        /// are marked complete without a task. If the task fails, none of the sent removals are
        /// marked complete. Returns true when nothing is planned.
        /// </summary>
        private bool SubmitRemovals(
            CVirtualMachine vm,
            ExistVmReconcilePlan plan,
            ExistVmDeviceKind kind,
            string operation,
            bool destroyBacking,
            IList<ExistVmDeviceAction> completed,
            out ExistVmReconcileExecutionResult failure)
        {
            // Historical disks are never removed here. They are already detached during
            // preparation.
            IList<ExistVmDeviceAction> actions = plan.Actions.Where(x =>
                x.Kind == ExistVmDeviceActionKind.Remove && x.DeviceKind == kind &&
                !(kind == ExistVmDeviceKind.Disk && x.IsHistoricalDisk)).ToList();
            failure = null;
            if (actions.Count == 0) return true;
            Vim25Api.VirtualMachineConfigInfo current = _operations.ReadConfig(vm);
            if (!HasDevices(current))
            {
                failure = Failed("current-device-inventory-missing", null, completed);
                return false;
            }
            // ToDictionary throws on a duplicate device key. Device keys are expected to be
            // unique.
            IDictionary<int, Vim25Api.VirtualDevice> currentByKey = current.hardware.device.ToDictionary(x => x.key);
            var changes = new List<Vim25Api.VirtualDeviceConfigSpec>();
            foreach (ExistVmDeviceAction action in actions)
            {
                Vim25Api.VirtualDevice device;
                // Devices that are already gone are marked complete without a task.
                if (!action.CurrentDeviceKey.HasValue || !currentByKey.TryGetValue(action.CurrentDeviceKey.Value, out device))
                {
                    completed.Add(action);
                    continue;
                }
                changes.Add(Remove(device, destroyBacking));
            }
            if (changes.Count != 0)
            {
                PaidSdkTaskResult task = _operations.ReconfigureAndWait(
                    vm,
                    new Vim25Api.VirtualMachineConfigSpec { deviceChange = changes.ToArray() },
                    operation);
                // A failed batch leaves every sent removal not completed.
                if (!task.Success)
                {
                    failure = Failed(task, completed);
                    return false;
                }
                // Actions are marked complete only after the batch task has succeeded.
                foreach (ExistVmDeviceAction action in actions.Where(x => !completed.Contains(x)))
                {
                    completed.Add(action);
                }
            }
            return true;
        }

        /// <summary>
        /// Runs SubmitRemovals for a device kind whose failures must not stop finalization. A
        /// failed task or an exception becomes a single noncritical-device-remove-failed warning,
        /// and the method returns normally. The backings of removed devices are kept.
        /// </summary>
        private void SubmitNonCriticalRemovals(
            CVirtualMachine vm,
            ExistVmReconcilePlan plan,
            ExistVmDeviceKind kind,
            string operation,
            IList<ExistVmDeviceAction> completed,
            IList<VmRestoreHardwarePlanDiagnostic> warnings)
        {
            try
            {
                ExistVmReconcileExecutionResult failure;
                if (SubmitRemovals(vm, plan, kind, operation, false, completed, out failure)) return;
                // The warning names only the first removal of this kind, even when several were in
                // the failed batch.
                ExistVmDeviceAction action = plan.Actions.FirstOrDefault(x => x.Kind == ExistVmDeviceActionKind.Remove && x.DeviceKind == kind);
                warnings.Add(new VmRestoreHardwarePlanDiagnostic(
                    "noncritical-device-remove-failed",
                    (action == null ? kind.ToString() : action.LogicalId) + ": " +
                    (failure == null ? operation : failure.FaultType + ": " + failure.ErrorMessage + ", code=" + failure.ErrorCode)));
            }
            catch (Exception ex)
            {
                warnings.Add(new VmRestoreHardwarePlanDiagnostic("noncritical-device-remove-failed",
                    kind.ToString() + ": " + ex.GetType().Name + ": " + EsxiBackupControlSanitizer.Sanitize(ex.Message)));
            }
        }

        /// <summary>
        /// Lists the descriptor paths to delete after finalization: historical disks flagged for
        /// deletion after detach, plus obsolete snapshot sources. Blank paths and paths that a disk
        /// add targets are dropped, and duplicates are merged ignoring case. A null plan gives an
        /// empty list.
        /// </summary>
        private static IList<string> DetachedHistoricalDiskBackings(ExistVmReconcilePlan plan)
        {
            if (plan == null) return new List<string>().AsReadOnly();
            ISet<string> targets = TargetDiskPaths(plan);
            // Target paths are left out, so a backing the restore now uses is never scheduled for
            // deletion.
            return plan.Actions
                .Where(x => x.IsHistoricalDisk && x.DeleteBackingAfterDetach)
                .Select(x => DiskDescriptorPath(x.CurrentDevice as Vim25Api.VirtualDisk))
                .Concat(ObsoleteSnapshotBackings(plan))
                .Where(x => !string.IsNullOrWhiteSpace(x) && !targets.Contains(x))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList()
                .AsReadOnly();
        }

        /// <summary>
        /// Yields a desired disk's source path when four conditions hold. The source must be a
        /// datastore descriptor, and the disk must have an add action with a target path. The
        /// target must differ from the source, and NormalizeSnapshotDiskPath of the source must
        /// equal the target. Example: with source S, target T and a normalized S equal to T, S is
        /// yielded. A target equal to S yields nothing.
        /// </summary>
        private static IEnumerable<string> ObsoleteSnapshotBackings(ExistVmReconcilePlan plan)
        {
            if (plan == null || plan.Desired == null) yield break;
            foreach (VmRestoreDiskPlan disk in plan.Desired.Disks)
            {
                // SingleOrDefault throws when two disk add actions share the id.
                ExistVmDeviceAction action = plan.Actions.SingleOrDefault(x =>
                    x.Kind == ExistVmDeviceActionKind.Add && x.DeviceKind == ExistVmDeviceKind.Disk &&
                    x.LogicalId == disk.LogicalId);
                string sourcePath = disk.SourcePath ?? string.Empty;
                string targetPath = action == null ? string.Empty : action.TargetDescriptorPath ?? string.Empty;
                // A snapshot source path is obsolete only when the target path differs from it but
                // equals its normalized form.
                if (IsDatastoreDescriptorPath(sourcePath) && !string.IsNullOrWhiteSpace(targetPath) &&
                    !SamePath(sourcePath, targetPath) &&
                    SamePath(ExistVmDevicePlanner.NormalizeSnapshotDiskPath(sourcePath), targetPath))
                    yield return sourcePath;
            }
        }

        /// <summary>
        /// Leading and trailing spaces are trimmed first. Examples: [ds1] vm/a.vmdk passes. []
        /// a.vmdk fails because its closing bracket is at index 1. ds1/a.vmdk fails for lack of a
        /// leading bracket.
        /// </summary>
        private static bool IsDatastoreDescriptorPath(string path)
        {
            string value = (path ?? string.Empty).Trim();
            // A datastore path has the form "[ds] dir/x.vmdk": an opening bracket, a closing
            // bracket after at least one character, and a .vmdk ending.
            return value.StartsWith("[", StringComparison.Ordinal) &&
                value.IndexOf(']') > 1 &&
                value.EndsWith(".vmdk", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Target paths of the disk add actions, compared ignoring case.
        /// </summary>
        private static ISet<string> TargetDiskPaths(ExistVmReconcilePlan plan)
        {
            return new HashSet<string>(
                plan.Actions.Where(x => x.DeviceKind == ExistVmDeviceKind.Disk && x.Kind == ExistVmDeviceActionKind.Add && !string.IsNullOrWhiteSpace(x.TargetDescriptorPath))
                    .Select(x => x.TargetDescriptorPath),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Deletes backings after a successful finalization: the planned detached backings, plus
        /// any that the operations object reports as unreferenced by the final config. A backing
        /// still referenced by the final config fails the whole call. Listing failures, failed
        /// existence checks and failed deletes only add warnings and keep the file. Otherwise the
        /// result keeps the finalized bindings, actions and original state.
        /// </summary>
        internal ExistVmReconcileExecutionResult DeleteDetachedDiskBackings(
            Vim25Api.VirtualMachineConfigInfo finalConfig,
            ExistVmReconcileExecutionResult finalized)
        {
            // Backings are deleted only after finalization has succeeded.
            if (finalized == null || !finalized.Success)
                return Failed("detached-disk-delete-gate-not-passed", null, new List<ExistVmDeviceAction>());
            if (!HasDevices(finalConfig)) return Failed("final-device-inventory-missing", null, finalized.CompletedActions);
            // Paths used by disks in the final config, ignoring case. Both the
            // unreferenced-backing search and the reference check use this set.
            HashSet<string> referencedDisks = new HashSet<string>(
                finalConfig.hardware.device.OfType<Vim25Api.VirtualDisk>().Select(DiskDescriptorPath)
                    .Where(x => !string.IsNullOrWhiteSpace(x)),
                StringComparer.OrdinalIgnoreCase);
            // Starts from the finalization's warnings, so the returned result carries both sets.
            List<VmRestoreHardwarePlanDiagnostic> warnings = new List<VmRestoreHardwarePlanDiagnostic>(finalized.Warnings);
            IList<string> extraBackings;
            try
            {
                // When unreferenced backings cannot be listed, nothing is deleted. Deletion is
                // skipped with a warning.
                extraBackings = _operations.FindUnreferencedDiskBackings(referencedDisks);
            }
            catch (Exception ex)
            {
                LogBackingCleanupException("disk-backing-inventory", null, ex);
                warnings.Add(new VmRestoreHardwarePlanDiagnostic(
                    "extra-backing-reference-unknown",
                    "extra VMDK backing was preserved because reference safety could not be confirmed: " + ex.GetType().Name));
                // On this path nothing is deleted, the planned detached backings included.
                return ExistVmReconcileExecutionResult.Succeeded(finalized.Bindings, finalized.CompletedActions, warnings: warnings, originalState: finalized.OriginalState);
            }
            // Planned and unreferenced backings are merged, with blanks dropped and duplicates
            // merged ignoring case. Deletes already done before a referenced backing is met are
            // not undone.
            foreach (string backing in finalized.DetachedDiskBackings.Concat(extraBackings ?? new List<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // A backing the final config still uses stops the whole cleanup instead of being
                // skipped.
                if (referencedDisks.Contains(backing))
                    return Failed("detached disk backing is still referenced by final VM configuration", null, finalized.CompletedActions);
                bool exists;
                try
                {
                    exists = _operations.VirtualDiskBackingExists(backing);
                }
                catch (Exception ex)
                {
                    LogBackingCleanupException("disk-backing-existence-check", backing, ex);
                    warnings.Add(new VmRestoreHardwarePlanDiagnostic("extra-backing-existence-unknown",
                        "extra VMDK backing was preserved because its existence could not be verified: " +
                        backing + "; " + ex.GetType().Name));
                    continue;
                }
                // A backing that is already gone is skipped without a warning.
                if (!exists) continue;
                PaidSdkTaskResult delete = _operations.DeleteVirtualDiskBacking(backing, "delete-extra-disk-backing");
                if (!delete.Success)
                    warnings.Add(new VmRestoreHardwarePlanDiagnostic("extra-backing-delete-failed",
                        "extra VMDK backing was preserved because the datastore delete task failed: " +
                        backing + "; faultType=" + (delete.FaultType ?? "UnknownTaskFault") +
                        "; message=" + (delete.FaultMessage ?? string.Empty)));
            }
            return ExistVmReconcileExecutionResult.Succeeded(finalized.Bindings, finalized.CompletedActions,
                warnings: warnings, originalState: finalized.OriginalState);
        }

        /// <summary>
        /// Writes a warning stage log line with the step, the path (* when there is none), the
        /// exception type and the message, all sanitized. It then writes the full exception text on
        /// its own line. The exception's HResult is used as the code, or 0 when there is no
        /// exception.
        /// </summary>
        private static void LogBackingCleanupException(string step, string descriptorPath, Exception exception)
        {
            string message = "backing=" + (string.IsNullOrWhiteSpace(descriptorPath) ? "*" : descriptorPath) +
                ", exceptionType=" + (exception == null ? "unknown" : exception.GetType().FullName) +
                ", message=" + (exception == null ? "unknown cleanup exception" : exception.Message);
            CLog.WriteLine(RestoreStageLog.Format(
                "resource-cleanup",
                "warning",
                exception == null ? 0 : exception.HResult,
                step,
                message: EsxiBackupControlSanitizer.Sanitize(message)));
            if (exception != null)
            {
                CLog.WriteLine("[resource-cleanup] exception stack:" + Environment.NewLine + exception);
            }
        }

        /// <summary>
        /// Moves disks to their final controller and unit by editing the live disk objects in one
        /// task. Disks already in place are completed without a change. A disk with no binding, no
        /// controller binding or no live device fails the stage. FinalUnitNumber.Value throws when
        /// a move has no final unit, and the catch in FinalizeDevices reports it.
        /// </summary>
        private bool SubmitDiskMoves(CVirtualMachine vm, ExistVmReconcilePlan plan, ExistVmDeviceBindingSet bindings, IList<ExistVmDeviceAction> completed, out ExistVmReconcileExecutionResult failure)
        {
            IList<ExistVmDeviceAction> moves = plan.Actions.Where(x => x.DeviceKind == ExistVmDeviceKind.Disk && x.Kind == ExistVmDeviceActionKind.Move).ToList();
            failure = null;
            if (moves.Count == 0) return true;
            Vim25Api.VirtualMachineConfigInfo current = _operations.ReadConfig(vm);
            // This reads the hardware list without checking that it is present.
            Dictionary<int, Vim25Api.VirtualDisk> disks = current.hardware.device.OfType<Vim25Api.VirtualDisk>().ToDictionary(x => x.key);
            var changes = new List<Vim25Api.VirtualDeviceConfigSpec>();
            foreach (ExistVmDeviceAction action in moves)
            {
                ExistVmDeviceBinding binding = bindings.Find(action.LogicalId);
                ExistVmDeviceBinding controller = bindings.Find(action.ControllerLogicalId);
                if (binding == null || controller == null || !disks.TryGetValue(binding.DeviceKey, out Vim25Api.VirtualDisk disk))
                {
                    failure = Failed("disk-move-binding-missing", null, completed);
                    return false;
                }
                // Example: a disk already on the bound controller at the final unit is completed
                // without an edit, even when other moves still need one.
                if (disk.controllerKeySpecified && disk.controllerKey == controller.DeviceKey &&
                    disk.unitNumberSpecified && disk.unitNumber == action.FinalUnitNumber.Value)
                {
                    completed.Add(action);
                    continue;
                }
                // The live disk object is changed in place and sent as an edit.
                disk.controllerKey = controller.DeviceKey;
                disk.controllerKeySpecified = true;
                disk.unitNumber = action.FinalUnitNumber.Value;
                disk.unitNumberSpecified = true;
                changes.Add(Edit(disk));
            }
            if (changes.Count != 0)
            {
                PaidSdkTaskResult task = _operations.ReconfigureAndWait(vm, new Vim25Api.VirtualMachineConfigSpec { deviceChange = changes.ToArray() }, "move-restored-disk");
                if (!task.Success) { failure = Failed(task, completed); return false; }
            }
            // After a successful task, or when no edit was needed, every move is marked complete
            // once.
            foreach (ExistVmDeviceAction action in moves)
            {
                if (!completed.Contains(action)) completed.Add(action);
            }
            return true;
        }

        /// <summary>
        /// Moves CD-ROMs one task each. A binding gap, an exception or a failed task fails the
        /// stage only for a boot-required CD-ROM. Otherwise it becomes a
        /// noncritical-device-update-failed warning and the next CD-ROM is tried. Successful moves
        /// are marked complete.
        /// </summary>
        private bool SubmitCdromMoves(CVirtualMachine vm, ExistVmReconcilePlan plan, ExistVmDeviceBindingSet bindings, IList<ExistVmDeviceAction> completed, IList<VmRestoreHardwarePlanDiagnostic> warnings, out ExistVmReconcileExecutionResult failure)
        {
            IList<ExistVmDeviceAction> moves = plan.Actions.Where(x => x.DeviceKind == ExistVmDeviceKind.Cdrom && x.Kind == ExistVmDeviceActionKind.Move).ToList();
            failure = null;
            if (moves.Count == 0) return true;
            Vim25Api.VirtualMachineConfigInfo current = _operations.ReadConfig(vm);
            IDictionary<int, Vim25Api.VirtualCdrom> cdroms = current.hardware.device.OfType<Vim25Api.VirtualCdrom>().ToDictionary(x => x.key);
            foreach (ExistVmDeviceAction action in moves)
            {
                ExistVmDeviceBinding binding = bindings.Find(action.LogicalId);
                ExistVmDeviceBinding controller = bindings.Find(action.ControllerLogicalId);
                Vim25Api.VirtualCdrom cdrom;
                // A CD-ROM move that cannot be bound only fails when the CD-ROM is boot-required.
                // Otherwise it becomes a warning.
                if (binding == null || controller == null || !cdroms.TryGetValue(binding.DeviceKey, out cdrom) || !action.FinalUnitNumber.HasValue)
                {
                    if (IsBootRequired(plan, action)) { failure = Failed("cdrom-move-binding-missing", null, completed); return false; }
                    warnings.Add(new VmRestoreHardwarePlanDiagnostic("noncritical-device-update-failed", action.LogicalId + ": CD-ROM move binding is missing"));
                    continue;
                }
                // The live object is changed in place and sent as an edit, as with disks.
                cdrom.controllerKey = controller.DeviceKey;
                cdrom.controllerKeySpecified = true;
                cdrom.unitNumber = action.FinalUnitNumber.Value;
                cdrom.unitNumberSpecified = true;
                PaidSdkTaskResult task;
                try
                {
                    task = _operations.ReconfigureAndWait(vm, new Vim25Api.VirtualMachineConfigSpec { deviceChange = new[] { Edit(cdrom) } }, "move-restored-cdrom");
                }
                catch (Exception ex)
                {
                    if (IsBootRequired(plan, action)) { failure = Failed(ex.GetType().Name + ": " + ex.Message, ex.GetType().Name, completed); return false; }
                    warnings.Add(new VmRestoreHardwarePlanDiagnostic("noncritical-device-update-failed", action.LogicalId + ": " + ex.GetType().Name + ": " + EsxiBackupControlSanitizer.Sanitize(ex.Message)));
                    continue;
                }
                if (!task.Success) { if (IsBootRequired(plan, action)) { failure = Failed(task, completed); return false; } AddNonCriticalWarning(warnings, "noncritical-device-update-failed", action, task); }
                else completed.Add(action);
            }
            return true;
        }

        /// <summary>
        /// Maps each desired controller id to a key. A controller to be added gets a fresh
        /// placeholder, and any other controller gets the matched live controller's key. Single
        /// throws unless exactly one controller action exists for each desired controller.
        /// </summary>
        private IDictionary<string, int> ResolveControllerKeys(ExistVmReconcilePlan plan, Vim25Api.VirtualMachineConfigInfo current, NegativeKeyAllocator keys)
        {
            Dictionary<string, int> result = new Dictionary<string, int>(StringComparer.Ordinal);
            IList<Vim25Api.VirtualController> currentControllers = current.hardware.device.OfType<Vim25Api.VirtualController>().ToList();
            foreach (VmRestoreControllerPlan desired in plan.Desired.Controllers)
            {
                ExistVmDeviceAction action = plan.Actions.Single(x => x.DeviceKind == ExistVmDeviceKind.Controller && x.LogicalId == desired.LogicalId);
                if (action.Kind == ExistVmDeviceActionKind.Add)
                {
                    result.Add(desired.LogicalId, keys.Next());
                    continue;
                }
                // A kept controller is matched against the controllers in the config read at the
                // start of preparation.
                ExistVmDeviceMatch match = _matcher.MatchController(desired, currentControllers);
                // A controller that is kept and does not match throws, and the catch block in the
                // caller rolls back.
                if (match.State != ExistVmDeviceMatchState.Matched) throw new InvalidOperationException("controller binding is unavailable: " + desired.LogicalId);
                result.Add(desired.LogicalId, match.Device.key);
            }
            return result;
        }

        /// <summary>
        /// Makes best-effort adds and updates of the network cards and CD-ROMs that the boot order
        /// does not name, each in its own task. An add whose device already matches a live one is
        /// completed without a task. Controller keys come from ResolveBoundControllerKeys on the
        /// given config, and that call throws out of this method when a controller does not bind.
        /// </summary>
        private void ReconcileOptionalPrepared(
            CVirtualMachine vm,
            ExistVmReconcilePlan plan,
            Vim25Api.VirtualMachineConfigInfo current,
            IList<ExistVmDeviceAction> completed,
            IList<VmRestoreHardwarePlanDiagnostic> warnings)
        {
            IDictionary<string, int> controllerKeys = ResolveBoundControllerKeys(plan, current);
            IEnumerable<ExistVmDeviceAction> optional = plan.Actions.Where(x =>
                !IsBootRequired(plan, x) &&
                (x.DeviceKind == ExistVmDeviceKind.Network || x.DeviceKind == ExistVmDeviceKind.Cdrom) &&
                (x.Kind == ExistVmDeviceActionKind.Add || x.Kind == ExistVmDeviceActionKind.Update));
            foreach (ExistVmDeviceAction action in optional)
            {
                try
                {
                    Vim25Api.VirtualDevice device;
                    string label;
                    Vim25Api.VirtualDeviceConfigSpec spec;
                    PaidSdkTaskResult task;
                    if (action.DeviceKind == ExistVmDeviceKind.Network)
                    {
                        VmRestoreNetworkPlan desired = plan.Desired.Networks.Single(x => x.LogicalId == action.LogicalId);
                        ExistVmDeviceMatch liveMatch = _matcher.MatchNetwork(desired, current.hardware.device.OfType<Vim25Api.VirtualEthernetCard>().ToList(), true);
                        if (action.Kind == ExistVmDeviceActionKind.Add && liveMatch.State == ExistVmDeviceMatchState.Matched)
                        {
                            completed.Add(action);
                            continue;
                        }
                        // This uses a fresh allocator, so this temporary key is always -1000. That
                        // is enough here only because each change goes out in its own reconfigure
                        // task.
                        int liveKey = action.CurrentDeviceKey ?? new NegativeKeyAllocator().Next();
                        device = BuildNetwork(desired, liveKey, action.DisconnectNetwork);
                    }
                    else
                    {
                        VmRestoreCdromPlan desired = plan.Desired.Cdroms.Single(x => x.LogicalId == action.LogicalId);
                        ExistVmDeviceMatch liveMatch = _matcher.MatchCdrom(desired, current.hardware.device.OfType<Vim25Api.VirtualCdrom>().ToList(), controllerKeys);
                        if (action.Kind == ExistVmDeviceActionKind.Add && liveMatch.State == ExistVmDeviceMatchState.Matched)
                        {
                            completed.Add(action);
                            continue;
                        }
                        // Same as for networks: a new allocator gives -1000. It is used only in a
                        // single-device task, so no other pending key can collide with it.
                        int liveKey = action.CurrentDeviceKey ?? new NegativeKeyAllocator().Next();
                        device = BuildCdrom(desired, liveKey, controllerKeys[desired.TargetControllerLogicalId]);
                    }
                    // Labels take the forms add-missing-network, add-missing-cdrom, update-network
                    // and update-cdrom.
                    label = action.Kind == ExistVmDeviceActionKind.Add ? "add-missing-" + DeviceName(action.DeviceKind) : "update-" + DeviceName(action.DeviceKind);
                    spec = action.Kind == ExistVmDeviceActionKind.Add ? Add(device) : Edit(device);
                    task = _operations.ReconfigureAndWait(vm, new Vim25Api.VirtualMachineConfigSpec { deviceChange = new[] { spec } }, label);
                    if (!task.Success) AddNonCriticalWarning(warnings, action.Kind == ExistVmDeviceActionKind.Add ? "noncritical-device-add-failed" : "noncritical-device-update-failed", action, task);
                    else completed.Add(action);
                }
                catch (Exception ex)
                {
                    warnings.Add(new VmRestoreHardwarePlanDiagnostic(action.Kind == ExistVmDeviceActionKind.Add ? "noncritical-device-add-failed" : "noncritical-device-update-failed",
                        action.LogicalId + ": " + ex.GetType().Name + ": " + EsxiBackupControlSanitizer.Sanitize(ex.Message)));
                }
            }
        }

        /// <summary>
        /// Matches every desired controller against the live controllers in the given config and
        /// returns their keys by logical id. It throws instead of returning a partial map.
        /// </summary>
        private IDictionary<string, int> ResolveBoundControllerKeys(ExistVmReconcilePlan plan, Vim25Api.VirtualMachineConfigInfo current)
        {
            IList<Vim25Api.VirtualController> controllers = current.hardware.device.OfType<Vim25Api.VirtualController>().ToList();
            Dictionary<string, int> result = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (VmRestoreControllerPlan desired in plan.Desired.Controllers)
            {
                ExistVmDeviceMatch match = _matcher.MatchController(desired, controllers);
                if (match.State != ExistVmDeviceMatchState.Matched)
                {
                    throw new InvalidOperationException("required controller did not bind uniquely: " + desired.LogicalId);
                }
                result.Add(desired.LogicalId, match.Device.key);
            }
            return result;
        }

        /// <summary>
        /// Binds every desired device to a live one: controllers first, then disks, network cards
        /// and CD-ROMs. A controller or disk that does not bind fails with error text. Network
        /// cards and CD-ROMs fail only when they are boot-required; otherwise they add a
        /// noncritical-device-missing warning and get no binding. An added disk must be the single
        /// disk at its controller, unit and path, and other disks go through the matcher.
        /// </summary>
        private bool TryBuildBindings(
            ExistVmReconcilePlan plan,
            Vim25Api.VirtualMachineConfigInfo before,
            Vim25Api.VirtualMachineConfigInfo current,
            ISet<string> createdBackingLogicalIds,
            IList<VmRestoreHardwarePlanDiagnostic> warnings,
            out ExistVmDeviceBindingSet bindings,
            out string error)
        {
            bindings = new ExistVmDeviceBindingSet();
            error = string.Empty;
            if (!HasDevices(current))
            {
                error = "refreshed VM config is unavailable";
                return false;
            }
            // Controllers are matched against the refreshed config, so added controllers bind with
            // their server keys.
            IList<Vim25Api.VirtualController> controllers = current.hardware.device.OfType<Vim25Api.VirtualController>().ToList();
            var controllerKeys = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (VmRestoreControllerPlan desired in plan.Desired.Controllers)
            {
                ExistVmDeviceMatch match = _matcher.MatchController(desired, controllers);
                if (match.State != ExistVmDeviceMatchState.Matched)
                {
                    error = "controller did not bind uniquely: " + desired.LogicalId;
                    return false;
                }
                controllerKeys.Add(desired.LogicalId, match.Device.key);
                bindings.Items.Add(ToBinding(desired.LogicalId, ExistVmDeviceKind.Controller, match.Device));
            }

            IList<Vim25Api.VirtualDisk> disks = current.hardware.device.OfType<Vim25Api.VirtualDisk>().ToList();
            // Each desired disk needs exactly one disk action. Single throws otherwise, and the
            // exception reaches the catch in PrepareRequiredDevices.
            foreach (VmRestoreDiskPlan desired in plan.Desired.Disks)
            {
                ExistVmDeviceAction action = plan.Actions.Single(x => x.DeviceKind == ExistVmDeviceKind.Disk && x.LogicalId == desired.LogicalId);
                Vim25Api.VirtualDisk matchedDisk;
                if (action.Kind == ExistVmDeviceActionKind.Add)
                {
                    int expectedUnit = action.FinalUnitNumber ?? desired.TargetUnitNumber;
                    // The controller key comes from the bindings just made, and the indexer throws
                    // for a target controller id that is not among the desired controllers.
                    List<Vim25Api.VirtualDisk> taskMatches = disks.Where(x =>
                        x.controllerKeySpecified &&
                        x.controllerKey == controllerKeys[desired.TargetControllerLogicalId] &&
                        x.unitNumberSpecified && x.unitNumber == expectedUnit &&
                        SamePath(DiskDescriptorPath(x), action.TargetDescriptorPath)).ToList();
                    if (taskMatches.Count != 1)
                    {
                        error = "task-owned-disk-binding-ambiguous: " + desired.LogicalId +
                            ", candidateKeys=" + string.Join(",", taskMatches.Select(x => x.key));
                        return false;
                    }
                    matchedDisk = taskMatches[0];
                }
                else
                {
                    ExistVmDeviceMatch match = _matcher.MatchDisk(desired, disks, controllerKeys);
                    if (match.State != ExistVmDeviceMatchState.Matched)
                    {
                        error = "disk did not bind uniquely: " + desired.LogicalId;
                        return false;
                    }
                    matchedDisk = (Vim25Api.VirtualDisk)match.Device;
                }
                ExistVmDeviceBinding binding = ToBinding(desired.LogicalId, ExistVmDeviceKind.Disk, matchedDisk);
                binding.TaskOwned = action.Kind == ExistVmDeviceActionKind.Add;
                // BackingCreatedByTask is set only for added disks whose id was recorded when the
                // create file operation was chosen.
                binding.BackingCreatedByTask = binding.TaskOwned && createdBackingLogicalIds.Contains(desired.LogicalId);
                bindings.Items.Add(binding);
            }

            IList<Vim25Api.VirtualEthernetCard> networks = current.hardware.device.OfType<Vim25Api.VirtualEthernetCard>().ToList();
            // before is the config read at the start of preparation, so any card key not in it
            // belongs to a card created during preparation.
            ISet<int> oldNetworkKeys = new HashSet<int>(before.hardware.device.OfType<Vim25Api.VirtualEthernetCard>().Select(x => x.key));
            foreach (VmRestoreNetworkPlan desired in plan.Desired.Networks)
            {
                ExistVmDeviceAction action = plan.Actions.Single(x => x.DeviceKind == ExistVmDeviceKind.Network && x.LogicalId == desired.LogicalId);
                ExistVmDeviceMatch match = _matcher.MatchNetwork(desired, networks, true);
                if (match.State != ExistVmDeviceMatchState.Matched && action.Kind == ExistVmDeviceActionKind.Add)
                {
                    // When a new network card does not match exactly, a single new card of the
                    // same adapter family is accepted.
                    var candidates = networks.Where(x => !oldNetworkKeys.Contains(x.key) && NetworkFamilyMatches(desired, x)).ToList();
                    // Example: two new cards of the desired family leave the match unresolved,
                    // while exactly one becomes the binding.
                    if (candidates.Count == 1) match = new ExistVmDeviceMatch { State = ExistVmDeviceMatchState.Matched, Device = candidates[0] };
                }
                if (match.State != ExistVmDeviceMatchState.Matched)
                {
                    if (IsBootRequired(plan, action)) { error = "boot network did not bind uniquely: " + desired.LogicalId; return false; }
                    warnings.Add(new VmRestoreHardwarePlanDiagnostic("noncritical-device-missing", "NIC was not restored: " + desired.LogicalId));
                }
                else bindings.Items.Add(ToBinding(desired.LogicalId, ExistVmDeviceKind.Network, match.Device));
            }

            IList<Vim25Api.VirtualCdrom> cdroms = current.hardware.device.OfType<Vim25Api.VirtualCdrom>().ToList();
            foreach (VmRestoreCdromPlan desired in plan.Desired.Cdroms)
            {
                // Matching uses a copy with no source key, so only the controller and unit decide
                // the match.
                var cdrom = new VmRestoreCdromPlan
                {
                    SourceDeviceKey = int.MinValue,
                    LogicalId = desired.LogicalId,
                    TargetControllerLogicalId = desired.TargetControllerLogicalId,
                    TargetUnitNumber = desired.TargetUnitNumber
                };
                ExistVmDeviceMatch match = _matcher.MatchCdrom(cdrom, cdroms, controllerKeys);
                if (match.State != ExistVmDeviceMatchState.Matched)
                {
                    ExistVmDeviceAction action = plan.Actions.Single(x => x.DeviceKind == ExistVmDeviceKind.Cdrom && x.LogicalId == desired.LogicalId);
                    if (IsBootRequired(plan, action)) { error = "boot CD-ROM did not bind uniquely: " + desired.LogicalId; return false; }
                    warnings.Add(new VmRestoreHardwarePlanDiagnostic("noncritical-device-missing", "CD-ROM was not restored: " + desired.LogicalId));
                }
                else bindings.Items.Add(ToBinding(desired.LogicalId, ExistVmDeviceKind.Cdrom, match.Device));
            }
            return true;
        }

        /// <summary>
        /// Builds the specs that later undo a successful preparation. They are removes for every
        /// added device, with controllers last, and edits back to the captured device for every
        /// update action of any kind. It throws when an added disk, an added controller or a
        /// boot-required device has no binding, or when its bound key is not in the config. It also
        /// throws when an update lacks its captured device. PrepareRequiredDevices turns either
        /// case into a rollback.
        /// </summary>
        private static IList<Vim25Api.VirtualDeviceConfigSpec> BuildPreparedRollbackChanges(
            ExistVmReconcilePlan plan,
            Vim25Api.VirtualMachineConfigInfo current,
            ExistVmDeviceBindingSet bindings)
        {
            // ToDictionary throws on a duplicate key in the config.
            IDictionary<int, Vim25Api.VirtualDevice> currentByKey = current.hardware.device.ToDictionary(x => x.key);
            var changes = new List<Vim25Api.VirtualDeviceConfigSpec>();
            foreach (ExistVmDeviceAction action in plan.Actions.Where(x => x.Kind == ExistVmDeviceActionKind.Add)
                .OrderBy(x => x.DeviceKind == ExistVmDeviceKind.Controller ? 1 : 0))
            {
                ExistVmDeviceBinding binding = bindings.Find(action.LogicalId);
                // Optional network cards and CD-ROMs that never bound are skipped. Missing
                // required bindings throw.
                if (binding == null && !IsBootRequired(plan, action) &&
                    action.DeviceKind != ExistVmDeviceKind.Disk &&
                    action.DeviceKind != ExistVmDeviceKind.Controller) continue;
                Vim25Api.VirtualDevice device;
                if (binding == null || !currentByKey.TryGetValue(binding.DeviceKey, out device))
                {
                    throw new InvalidOperationException("prepared device rollback binding is missing: " + action.LogicalId);
                }
                // A disk's backing is destroyed on rollback only when this task created it.
                changes.Add(Remove(device, destroyBacking: action.DeviceKind == ExistVmDeviceKind.Disk && binding.BackingCreatedByTask));
            }
            foreach (ExistVmDeviceAction action in plan.Actions.Where(x => x.Kind == ExistVmDeviceActionKind.Update))
            {
                if (action.CurrentDevice == null)
                {
                    throw new InvalidOperationException("prepared device rollback source is missing: " + action.LogicalId);
                }
                // Updates go back by editing with the device as captured before.
                changes.Add(Edit(action.CurrentDevice));
            }
            return changes.AsReadOnly();
        }

        /// <summary>
        /// Copies a device's key and location into a binding. An unspecified controller key becomes
        /// 0 and an unspecified unit becomes -1. Backing id, uuid and path are filled only for
        /// disks with a flat version 2 backing, and every other device gets empty strings. The
        /// ownership flags are not set here.
        /// </summary>
        private static ExistVmDeviceBinding ToBinding(string logicalId, ExistVmDeviceKind kind, Vim25Api.VirtualDevice device)
        {
            Vim25Api.VirtualDisk disk = device as Vim25Api.VirtualDisk;
            Vim25Api.VirtualDiskFlatVer2BackingInfo backing = disk == null ? null : disk.backing as Vim25Api.VirtualDiskFlatVer2BackingInfo;
            return new ExistVmDeviceBinding
            {
                LogicalId = logicalId,
                DeviceKind = kind,
                DeviceKey = device.key,
                ControllerKey = device.controllerKeySpecified ? device.controllerKey : 0,
                UnitNumber = device.unitNumberSpecified ? device.unitNumber : -1,
                BackingObjectId = backing == null ? string.Empty : backing.backingObjectId ?? string.Empty,
                Uuid = backing == null ? string.Empty : backing.uuid ?? string.Empty,
                DescriptorPath = backing == null ? string.Empty : backing.fileName ?? string.Empty
            };
        }

        /// <summary>
        /// Builds the last reconfigure spec from the desired hardware and the bindings. A CPU, core
        /// or memory value of 0 or less leaves its Specified flag false, so that setting is not
        /// sent. Firmware is efi only for Efi and bios for anything else, and secure boot is sent
        /// only with EFI. The boot order follows the desired order, with bound keys for disks and
        /// network cards and a keyless entry for CD-ROMs.
        /// </summary>
        private static Vim25Api.VirtualMachineConfigSpec BuildFinalHardwareSpec(VmRestoreHardwarePlan desired, ExistVmDeviceBindingSet bindings)
        {
            var order = new List<Vim25Api.VirtualMachineBootOptionsBootableDevice>();
            foreach (VmRestoreBootDevicePlan boot in desired.Boot.Order)
            {
                ExistVmDeviceBinding binding = bindings.Find(boot.DeviceLogicalId);
                // Every boot entry needs a binding, CD-ROM entries included, even though only disk
                // and network entries use the key.
                if (binding == null) throw new InvalidOperationException("boot device binding is missing: " + boot.DeviceLogicalId);
                if (boot.Kind == VmRestoreBootDeviceKind.Disk) order.Add(new Vim25Api.VirtualMachineBootOptionsBootableDiskDevice { deviceKey = binding.DeviceKey });
                else if (boot.Kind == VmRestoreBootDeviceKind.Network) order.Add(new Vim25Api.VirtualMachineBootOptionsBootableEthernetDevice { deviceKey = binding.DeviceKey });
                else order.Add(new Vim25Api.VirtualMachineBootOptionsBootableCdromDevice());
            }
            return new Vim25Api.VirtualMachineConfigSpec
            {
                guestId = desired.GuestId,
                numCPUs = desired.CpuCount,
                numCPUsSpecified = desired.CpuCount > 0,
                numCoresPerSocket = desired.CoresPerSocket,
                numCoresPerSocketSpecified = desired.CoresPerSocket > 0,
                memoryMB = desired.MemoryMegabytes,
                memoryMBSpecified = desired.MemoryMegabytes > 0,
                firmware = desired.Firmware == VmRestoreFirmware.Efi ? "efi" : "bios",
                bootOptions = new Vim25Api.VirtualMachineBootOptions
                {
                    bootOrder = order.ToArray(),
                    efiSecureBootEnabled = desired.Boot.SecureBoot,
                    efiSecureBootEnabledSpecified = desired.Firmware == VmRestoreFirmware.Efi
                }
            };
        }

        /// <summary>
        /// Creates an empty controller of the desired family on the desired bus, with the given
        /// key. SCSI families are created without bus sharing, and NVMe, SATA and IDE take the SDK
        /// defaults. An unknown family throws.
        /// </summary>
        private static Vim25Api.VirtualController BuildController(VmRestoreControllerPlan desired, int key)
        {
            Vim25Api.VirtualController controller;
            switch (desired.TargetFamily)
            {
                case VmRestoreControllerFamily.ScsiLsiLogic:
                    controller = new Vim25Api.VirtualLsiLogicController { sharedBus = Vim25Api.VirtualSCSISharing.noSharing };
                    break;
                case VmRestoreControllerFamily.ScsiLsiLogicSas:
                    controller = new Vim25Api.VirtualLsiLogicSASController { sharedBus = Vim25Api.VirtualSCSISharing.noSharing };
                    break;
                case VmRestoreControllerFamily.ScsiParaVirtual:
                    controller = new Vim25Api.ParaVirtualSCSIController { sharedBus = Vim25Api.VirtualSCSISharing.noSharing };
                    break;
                case VmRestoreControllerFamily.ScsiBusLogic:
                    controller = new Vim25Api.VirtualBusLogicController { sharedBus = Vim25Api.VirtualSCSISharing.noSharing };
                    break;
                case VmRestoreControllerFamily.Nvme:
                    controller = new Vim25Api.VirtualNVMEController();
                    break;
                case VmRestoreControllerFamily.Sata:
                    controller = new Vim25Api.VirtualAHCIController();
                    break;
                case VmRestoreControllerFamily.Ide:
                    controller = new Vim25Api.VirtualIDEController();
                    break;
                default:
                    throw new InvalidOperationException("unsupported controller family");
            }
            controller.key = key;
            controller.busNumber = desired.TargetBusNumber;
            return controller;
        }

        /// <summary>
        /// Creates a disk at the given slot that points at the target descriptor. A blank disk mode
        /// becomes persistent, and capacity is set only in kilobytes.
        /// </summary>
        private static Vim25Api.VirtualDisk BuildDisk(VmRestoreDiskPlan desired, string targetDescriptorPath, int key, int controllerKey, int unit)
        {
            var backing = new Vim25Api.VirtualDiskFlatVer2BackingInfo
            {
                fileName = targetDescriptorPath,
                diskMode = string.IsNullOrWhiteSpace(desired.DiskMode) ? "persistent" : desired.DiskMode
            };
            ApplyProvisioningFormat(backing, desired.ProvisioningFormat);
            return new Vim25Api.VirtualDisk
            {
                key = key,
                controllerKey = controllerKey,
                controllerKeySpecified = true,
                unitNumber = unit,
                unitNumberSpecified = true,
                capacityInKB = desired.SizeKilobytes,
                backing = backing
            };
        }

        /// <summary>
        /// Creates a card of the desired adapter type with the given key, a generated MAC and a
        /// connection state. Example: disconnect true gives connected and startConnected both
        /// false, whatever the plan says; otherwise they follow Connected and StartConnected. A
        /// distributed backing kind, compared ignoring case, gets a switch port connection, and any
        /// other kind gets a network backing by name.
        /// </summary>
        private static Vim25Api.VirtualEthernetCard BuildNetwork(VmRestoreNetworkPlan desired, int key, bool disconnect)
        {
            Vim25Api.VirtualEthernetCard card = VmRestoreNetworkAdapterTypeMap.CreateSdkDevice(desired.AdapterType);
            card.key = key;
            // MACs are generated, so the restored card does not copy the source MAC.
            card.addressType = "generated";
            card.macAddress = null;
            card.connectable = Connect(!disconnect && desired.Connected, !disconnect && desired.StartConnected);
            // A disconnected card, or one with no target network, keeps the default backing from
            // the type map.
            if (!disconnect && !string.IsNullOrWhiteSpace(desired.TargetNetworkStableId))
            {
                if (string.Equals(desired.BackingKind, "distributed", StringComparison.OrdinalIgnoreCase))
                {
                    card.backing = new Vim25Api.VirtualEthernetCardDistributedVirtualPortBackingInfo
                    {
                        port = new Vim25Api.DistributedVirtualSwitchPortConnection
                        {
                            switchUuid = desired.TargetSwitchUuid,
                            portgroupKey = desired.TargetPortgroupKey
                        }
                    };
                }
                else
                {
                    card.backing = new Vim25Api.VirtualEthernetCardNetworkBackingInfo { deviceName = desired.TargetNetworkName };
                }
            }
            return card;
        }

        /// <summary>
        /// Creates a CD-ROM on the given controller at the desired unit, not at the planner's final
        /// unit.
        /// </summary>
        private static Vim25Api.VirtualCdrom BuildCdrom(VmRestoreCdromPlan desired, int key, int controllerKey)
        {
            var cdrom = new Vim25Api.VirtualCdrom
            {
                key = key,
                controllerKey = controllerKey,
                controllerKeySpecified = true,
                unitNumber = desired.TargetUnitNumber,
                unitNumberSpecified = true,
                backing = new Vim25Api.VirtualCdromRemoteAtapiBackingInfo
                {
                    deviceName = string.Empty,
                    useAutoDetect = false,
                    useAutoDetectSpecified = true
                }
            };
            // CD-ROMs are added disconnected, with an empty remote ATAPI backing.
            cdrom.connectable = Connect(startConnected: false, connected: false);
            return cdrom;
        }

        /// <summary>
        /// Builds connect info in which guest control is always allowed. The parameters come in the
        /// order connected, then startConnected.
        /// </summary>
        private static Vim25Api.VirtualDeviceConnectInfo Connect(bool connected, bool startConnected)
        {
            return new Vim25Api.VirtualDeviceConnectInfo
            {
                connected = connected,
                startConnected = startConnected,
                allowGuestControl = true
            };
        }

        /// <summary>
        /// Add spec without a file operation, so the device's backing is used as it is.
        /// </summary>
        private static Vim25Api.VirtualDeviceConfigSpec Add(Vim25Api.VirtualDevice device) =>
            new Vim25Api.VirtualDeviceConfigSpec
            {
                operation = Vim25Api.VirtualDeviceConfigSpecOperation.add,
                operationSpecified = true,
                device = device
            };

        /// <summary>
        /// Add spec with a file operation. Here it is used for create when a disk's descriptor file
        /// does not exist yet.
        /// </summary>
        private static Vim25Api.VirtualDeviceConfigSpec Add(
            Vim25Api.VirtualDevice device,
            Vim25Api.VirtualDeviceConfigSpecFileOperation fileOperation)
        {
            Vim25Api.VirtualDeviceConfigSpec spec = Add(device);
            spec.fileOperation = fileOperation;
            spec.fileOperationSpecified = true;
            return spec;
        }

        /// <summary>
        /// Edit spec that sends the whole device object. Callers pass either a changed live device
        /// or a device captured earlier.
        /// </summary>
        private static Vim25Api.VirtualDeviceConfigSpec Edit(Vim25Api.VirtualDevice device) =>
            new Vim25Api.VirtualDeviceConfigSpec
            {
                operation = Vim25Api.VirtualDeviceConfigSpecOperation.edit,
                operationSpecified = true,
                device = device
            };

        /// <summary>
        /// Remove spec for a live device. destroyBacking adds the destroy file operation, which
        /// deletes the backing files along with the device; without it the files stay. A null
        /// device throws, so a remove action without its device is never silently skipped.
        /// </summary>
        private static Vim25Api.VirtualDeviceConfigSpec Remove(Vim25Api.VirtualDevice device, bool destroyBacking)
        {
            if (device == null) throw new InvalidOperationException("remove action is missing its current device");
            Vim25Api.VirtualDeviceConfigSpec spec = new Vim25Api.VirtualDeviceConfigSpec
            {
                operation = Vim25Api.VirtualDeviceConfigSpecOperation.remove,
                operationSpecified = true,
                device = device
            };
            if (destroyBacking)
            {
                spec.fileOperation = Vim25Api.VirtualDeviceConfigSpecFileOperation.destroy;
                spec.fileOperationSpecified = true;
            }
            return spec;
        }

        /// <summary>
        /// Sets the thin and eager-scrub flags and marks both as specified. Matching ignores case,
        /// so THIN counts as thin. Example: thick or an empty format gives both flags false.
        /// </summary>
        private static void ApplyProvisioningFormat(Vim25Api.VirtualDiskFlatVer2BackingInfo backing, string format)
        {
            backing.thinProvisionedSpecified = true;
            backing.eagerlyScrubSpecified = true;
            // Any format other than thin or eagerzeroedthick gives lazy-zeroed thick.
            if (string.Equals(format, "thin", StringComparison.OrdinalIgnoreCase))
            {
                backing.thinProvisioned = true;
                backing.eagerlyScrub = false;
            }
            else if (string.Equals(format, "eagerzeroedthick", StringComparison.OrdinalIgnoreCase))
            {
                backing.thinProvisioned = false;
                backing.eagerlyScrub = true;
            }
            else
            {
                backing.thinProvisioned = false;
                backing.eagerlyScrub = false;
            }
        }

        /// <summary>
        /// True when the type map recognizes the card's SDK type and its family equals the desired
        /// adapter type.
        /// </summary>
        private static bool NetworkFamilyMatches(VmRestoreNetworkPlan desired, Vim25Api.VirtualEthernetCard current)
        {
            VmRestoreNetworkAdapterFamily family;
            return VmRestoreNetworkAdapterTypeMap.TryFromSdkDevice(current, out family) && family == desired.AdapterType;
        }

        /// <summary>
        /// The guard used before reading hardware.device. It is false for a null config, a null
        /// hardware object or a null device array.
        /// </summary>
        private static bool HasDevices(Vim25Api.VirtualMachineConfigInfo config)
        {
            return config != null && config.hardware != null && config.hardware.device != null;
        }

        /// <summary>
        /// Returns a disk's descriptor path. A null disk, a backing that is not flat version 2, or
        /// a null file name gives an empty string, so such disks never match a non-blank path in
        /// SamePath.
        /// </summary>
        private static string DiskDescriptorPath(Vim25Api.VirtualDisk disk)
        {
            Vim25Api.VirtualDiskFlatVer2BackingInfo backing = disk == null
                ? null
                : disk.backing as Vim25Api.VirtualDiskFlatVer2BackingInfo;
            return backing == null ? string.Empty : backing.fileName ?? string.Empty;
        }

        /// <summary>
        /// Example: " [ds] VM/a.vmdk" and "[ds] vm/a.vmdk " count as the same path.
        /// </summary>
        private static bool SamePath(string left, string right)
        {
            // Paths are compared trimmed and case-insensitive.
            return string.Equals((left ?? string.Empty).Trim(),
                                 (right ?? string.Empty).Trim(),
                                 StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Fills in a missing hardware object or device array on the given object and returns that
        /// same object, so the caller's config gets an empty array. A null source gets a new
        /// config.
        /// </summary>
        private static Vim25Api.VirtualMachineConfigInfo EmptyConfig(Vim25Api.VirtualMachineConfigInfo source)
        {
            var config = source ?? new Vim25Api.VirtualMachineConfigInfo();
            config.hardware = config.hardware ?? new Vim25Api.VirtualHardware();
            config.hardware.device = config.hardware.device ?? new Vim25Api.VirtualDevice[0];
            return config;
        }

        /// <summary>
        /// Builds a failure from a task result, using the task's fault message and type. The task's
        /// error code is kept unless it is 0, which becomes RestoreConfigError.
        /// </summary>
        private static ExistVmReconcileExecutionResult Failed(PaidSdkTaskResult task, IList<ExistVmDeviceAction> completed) =>
            ExistVmReconcileExecutionResult.Failed(
                task.ErrorCode == 0 ? RestoreConfigError : task.ErrorCode,
                task.FaultMessage,
                task.FaultType,
                completed);

        /// <summary>
        /// Builds a failure from a message. The code is always RestoreConfigError, and the message
        /// becomes ErrorMessage.
        /// </summary>
        private static ExistVmReconcileExecutionResult Failed(
            string message,
            string faultType,
            IList<ExistVmDeviceAction> completed,
            ExistVmDeviceBindingSet bindings = null,
            IList<VmRestoreHardwarePlanDiagnostic> warnings = null,
            ExistVmRestoreState originalState = null) =>
            ExistVmReconcileExecutionResult.Failed(
                RestoreConfigError,
                message,
                faultType,
                completed,
                bindings,
                warnings,
                originalState);

        private sealed class NegativeKeyAllocator
        {
            /// <summary>
            /// Temporary keys count down from -1000, so each call gives a fresh negative key
            /// (-1000, -1001, ...) that cannot clash with the non-negative keys the server gives
            /// real devices. Each allocator starts again at -1000, so keys are unique only within
            /// one allocator.
            /// </summary>
            private int _next = -1000;
            /// <summary>
            /// Returns the current value and then decrements it, so the first call gives -1000 and
            /// the next gives -1001.
            /// </summary>
            internal int Next() => _next--;
        }
    }
}
