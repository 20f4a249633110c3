/*
 * Turns a desired restore hardware layout and an existing VM's device list into one ordered plan
 * of Keep, Add, Configure, Move and Remove actions, with warnings, or into a failure carrying
 * error diagnostics. Build first matches controllers, then NICs and CD-ROMs, through the matcher,
 * and stops at the first stage that records an error. It then runs the action builders in a fixed
 * order that all share one set of claimed current device keys. Each builder adds the keys it
 * handles so that later builders skip them. Disk removal reads the disk Add actions already in the
 * plan, and controller removal reads the Remove and Move actions already in the plan, so those
 * builders must run late.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vim25Api;

namespace VMM65
{
    internal sealed class ExistVmDevicePlanner
    {
        /// <summary>
        /// Matcher that decides which current controller, NIC or CD-ROM stands for each desired
        /// one.
        /// </summary>
        private readonly ExistVmDeviceMatcher _matcher;

        internal ExistVmDevicePlanner() : this(new ExistVmDeviceMatcher()) { }

        /// <summary>
        /// A null matcher falls back to a default one, so _matcher is never null after
        /// construction.
        /// </summary>
        internal ExistVmDevicePlanner(ExistVmDeviceMatcher matcher)
        {
            _matcher = matcher ?? new ExistVmDeviceMatcher();
        }

        internal ExistVmReconcileResult Build(ExistVmReconcileRequest request)
        {
            var errors = new List<VmRestoreHardwarePlanDiagnostic>();
            var warnings = new List<VmRestoreHardwarePlanDiagnostic>();
            // The request, its desired plan, the current VM, its hardware and its device array
            // must all be present; otherwise the result fails without building a plan.
            if (request == null || request.Desired == null || request.Current == null ||
                request.Current.hardware == null || request.Current.hardware.device == null)
            {
                Add(errors, "device-inventory-missing",
                    "desired and current VM hardware are required");
                return ExistVmReconcileResult.Failed(errors, warnings);
            }

            var devices = request.Current.hardware.device;
            // Only controllers the controller type map recognises take part in matching and
            // extra-controller removal. Unrecognised controllers later fall through to the
            // preserved-device builder.
            var controllers = devices.OfType<VirtualController>()
                .Where(IsSupportedController)
                .ToList();
            // Dictionary.Add throws ArgumentException if two desired controllers share a logical
            // id, here and in controllerKeys.
            var controllerMatches = new Dictionary<string, ExistVmDeviceMatch>(
                StringComparer.Ordinal);
            // Holds only controllers matched to an existing device, mapping logical id to current
            // key. Controllers that will be added have no key yet, so CD-ROM and optional-device
            // lookups against them fail.
            var controllerKeys = new Dictionary<string, int>(StringComparer.Ordinal);
            // Shared set of current device keys already claimed by an action; every later stage
            // reads it and adds to it.
            var matchedKeys = new HashSet<int>();
            foreach (var desiredController in request.Desired.Controllers)
            {
                var match = _matcher.MatchController(desiredController, controllers);
                if (!Accept(match, desiredController.LogicalId, errors)) continue;
                controllerMatches.Add(desiredController.LogicalId, match);
                if (match.State == ExistVmDeviceMatchState.Matched)
                {
                    matchedKeys.Add(match.Device.key);
                    controllerKeys.Add(desiredController.LogicalId, match.Device.key);
                }
            }
            // Later stages index controllerMatches by every desired controller id, so they run
            // only if all controllers matched.
            if (errors.Count > 0) return ExistVmReconcileResult.Failed(errors, warnings);

            var networkMatches = MatchNetworks(request.Desired, devices, errors);
            var cdromMatches = MatchCdroms(request.Desired, devices, controllerKeys, errors);
            if (errors.Count > 0) return ExistVmReconcileResult.Failed(errors, warnings);
            // Keys are claimed only after both NIC and CD-ROM matching succeed, because a failed
            // stage returns before any plan exists.
            AddMatchedKeys(networkMatches.Values, matchedKeys);
            AddMatchedKeys(cdromMatches.Values, matchedKeys);

            var plan = new ExistVmReconcilePlan
            {
                Desired = request.Desired,
                EffectiveHardwareVersion = request.EffectiveHardwareVersion,
                ExpectedBiosUuid = request.Current.uuid ?? string.Empty,
                ExpectedInstanceUuid = request.Current.instanceUuid ?? string.Empty
            };
            // Order matters. Disk Add actions must exist before AddExtraLeafActions reads their
            // target paths. All Remove and Move actions must exist before
            // AddExtraControllerActions decides whether a controller can go.
            AddControllerActions(plan, request.Desired, controllerMatches);
            AddTaskOwnedDiskActions(plan, request.Desired, errors);
            AddNetworkActions(plan, request, networkMatches, warnings);
            AddCdromActions(plan, request.Desired, cdromMatches, controllerKeys);
            AddExtraLeafActions(plan, request, devices, matchedKeys, errors);
            AddOptionalDeviceActions(plan, request.Desired, devices, matchedKeys);
            AddPreservedDeviceActions(plan, devices, matchedKeys, warnings);
            AddExtraControllerActions(plan, controllers, matchedKeys, devices, warnings);

            // Errors from disk validation or undetachable extra disks discard the partly built
            // plan.
            if (errors.Count > 0) return ExistVmReconcileResult.Failed(errors, warnings);
            // Warnings are copied into the plan's own diagnostics only on success, and are also
            // returned alongside it.
            foreach (var warning in warnings) plan.Diagnostics.Add(warning);
            return ExistVmReconcileResult.Succeeded(plan, warnings);
        }

        /// <summary>
        /// Reconciles optional devices. Each desired optional device keeps the first fitting
        /// current device or gets an Add action. Every optional current device left unclaimed gets
        /// a Remove action.
        /// </summary>
        private static void AddOptionalDeviceActions(
            ExistVmReconcilePlan plan, VmRestoreHardwarePlan desired,
            IEnumerable<VirtualDevice> current, ISet<int> matchedKeys)
        {
            var desiredOptional = desired.OptionalDevices ?? new List<VmRestoreOptionalDevicePlan>();
            // Candidates are sorted by key so the Remove actions for extras come out in ascending
            // key order.
            var candidates = current
                .Where(VmRestoreOptionalDevice.IsOptional)
                .OrderBy(d => d.key)
                .ToList();
            // Maps the logical id of each kept optional controller to its current key, for child
            // devices that name a source controller.
            var newControllerKeys = new Dictionary<string, int>(StringComparer.Ordinal);
            // Sort group puts controllers first, USB devices second and all others last. A child
            // is therefore only looked up after its controller may have been kept and recorded in
            // newControllerKeys.
            foreach (var desiredDevice in desiredOptional
                .OrderBy(d => OptionalSortGroup(d.Kind))
                .ThenBy(d => d.SourceDeviceKey))
            {
                var match = FindOptionalMatch(desiredDevice, candidates, matchedKeys, newControllerKeys);
                plan.Actions.Add(Action(
                    match == null ? ExistVmDeviceActionKind.Add : ExistVmDeviceActionKind.Keep,
                    ExistVmDeviceKind.Optional, desiredDevice.LogicalId, match));
                if (match == null) continue;
                // Claiming the key stops a second desired device from taking the same current
                // device.
                matchedKeys.Add(match.key);
                if (VmRestoreOptionalDevice.IsController(desiredDevice.Kind))
                {
                    newControllerKeys[desiredDevice.LogicalId] = match.key;
                }
            }
            foreach (var extra in candidates.Where(x => !matchedKeys.Contains(x.key)))
            {
                plan.Actions.Add(Action(ExistVmDeviceActionKind.Remove,
                    ExistVmDeviceKind.Optional, "extra:optional:" + extra.key, extra));
                matchedKeys.Add(extra.key);
            }
        }

        /// <summary>
        /// Returns the current optional device that fits the desired one, or null. Candidates must
        /// be unclaimed and pass VmRestoreOptionalDevice.Matches; when a source controller is
        /// named, they must also sit on that controller's kept key.
        /// </summary>
        private static VirtualDevice FindOptionalMatch(
            VmRestoreOptionalDevicePlan desired, IEnumerable<VirtualDevice> current,
            ISet<int> matchedKeys, IDictionary<string, int> controllerKeys)
        {
            var candidates = current.Where(x => !matchedKeys.Contains(x.key) &&
                VmRestoreOptionalDevice.Matches(desired, x));
            if (!string.IsNullOrWhiteSpace(desired.SourceControllerLogicalId))
            {
                int controllerKey;
                // If the named controller was not kept, for example because it is being added,
                // nothing can match and the device is planned as an Add.
                if (!controllerKeys.TryGetValue(
                    desired.SourceControllerLogicalId, out controllerKey))
                {
                    return null;
                }
                candidates = candidates.Where(x => x.controllerKeySpecified &&
                    x.controllerKey == controllerKey);
            }
            // Sorting on a bool descending puts the device whose key equals SourceDeviceKey first.
            // Other candidates follow by ascending key, so with keys 4002 and 4005 and
            // SourceDeviceKey 4005, 4005 is chosen.
            return candidates
                .OrderByDescending(x => x.key == desired.SourceDeviceKey)
                .ThenBy(x => x.key)
                .FirstOrDefault();
        }

        /// <summary>
        /// Gives 0 for controller kinds, 1 for UsbDevice and 2 for every other kind.
        /// </summary>
        private static int OptionalSortGroup(VmRestoreOptionalDeviceKind kind)
        {
            return VmRestoreOptionalDevice.IsController(kind)
                ? 0 : (kind == VmRestoreOptionalDeviceKind.UsbDevice ? 1 : 2);
        }

        /// <summary>
        /// Matches each desired NIC to a current ethernet card. A failed match is recorded as an
        /// error and left out of the result, so callers must check errors before indexing by every
        /// logical id.
        /// </summary>
        private IDictionary<string, ExistVmDeviceMatch> MatchNetworks(
            VmRestoreHardwarePlan desired, IEnumerable<VirtualDevice> current,
            IList<VmRestoreHardwarePlanDiagnostic> errors)
        {
            var result = new Dictionary<string, ExistVmDeviceMatch>(StringComparer.Ordinal);
            var cards = current.OfType<VirtualEthernetCard>().ToList();
            foreach (var network in desired.Networks)
            {
                var match = _matcher.MatchNetwork(network, cards, true);
                if (Accept(match, network.LogicalId, errors)) result.Add(network.LogicalId, match);
            }
            // Two desired NICs resolved to the same current card are reported as ambiguous.
            ValidateUniqueMatches(result, errors);
            return result;
        }

        /// <summary>
        /// Same as MatchNetworks but for CD-ROMs. The matcher also receives the keys of kept
        /// controllers so it can take controller placement into account.
        /// </summary>
        private IDictionary<string, ExistVmDeviceMatch> MatchCdroms(
            VmRestoreHardwarePlan desired, IEnumerable<VirtualDevice> current,
            IDictionary<string, int> controllerKeys, IList<VmRestoreHardwarePlanDiagnostic> errors)
        {
            var result = new Dictionary<string, ExistVmDeviceMatch>(StringComparer.Ordinal);
            var cdroms = current.OfType<VirtualCdrom>().ToList();
            foreach (var cdrom in desired.Cdroms)
            {
                var match = _matcher.MatchCdrom(cdrom, cdroms, controllerKeys);
                if (Accept(match, cdrom.LogicalId, errors)) result.Add(cdrom.LogicalId, match);
            }
            ValidateUniqueMatches(result, errors);
            return result;
        }

        /// <summary>
        /// A matched controller is kept. Any other state becomes an Add, and its match Device is
        /// what the action records as the current device.
        /// </summary>
        private static void AddControllerActions(
            ExistVmReconcilePlan plan, VmRestoreHardwarePlan desired,
            IDictionary<string, ExistVmDeviceMatch> matches)
        {
            // The indexer cannot miss here, because Build returns before this point if any
            // controller failed to match.
            foreach (var desiredController in desired.Controllers)
            {
                var match = matches[desiredController.LogicalId];
                plan.Actions.Add(Action(
                    match.State == ExistVmDeviceMatchState.Matched
                        ? ExistVmDeviceActionKind.Keep : ExistVmDeviceActionKind.Add,
                    ExistVmDeviceKind.Controller, desiredController.LogicalId, match.Device));
            }
        }

        /// <summary>
        /// Every desired disk becomes an Add action at its target controller and unit. Problems are
        /// recorded as errors while the action is still added, and Build then discards the whole
        /// plan.
        /// </summary>
        private static void AddTaskOwnedDiskActions(
            ExistVmReconcilePlan plan, VmRestoreHardwarePlan desired,
            IList<VmRestoreHardwarePlanDiagnostic> errors)
        {
            var logicalIds = new HashSet<string>(StringComparer.Ordinal);
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var slots = new HashSet<string>(StringComparer.Ordinal);
            foreach (var disk in desired.Disks)
            {
                // SingleOrDefault throws if two desired controllers share this id. Build has
                // already thrown earlier for that case, so this yields the one controller or null.
                var controller = desired.Controllers.SingleOrDefault(
                    x => string.Equals(x.LogicalId, disk.TargetControllerLogicalId, StringComparison.Ordinal));
                // Snapshot delta names are folded to their base disk, so "vm/disk-000002.vmdk" and
                // "vm/disk.vmdk" both become "vm/disk.vmdk" and are reported as a duplicate path.
                var normalizedSourcePath = NormalizeSnapshotDiskPath(disk.SourcePath);
                // A slot is controller id plus unit, e.g. "scsi0:3". Two disks with the same slot
                // are a conflict.
                var slot = disk.TargetControllerLogicalId + ":" + disk.TargetUnitNumber;
                if (!logicalIds.Add(disk.LogicalId))
                {
                    Add(errors, "duplicate-target-disk-logical-id",
                        "duplicate target disk logical id: " + disk.LogicalId);
                }
                if (string.IsNullOrWhiteSpace(normalizedSourcePath))
                {
                    Add(errors, "target-disk-path-missing",
                        "target disk path is missing: " + disk.LogicalId);
                }
                else if (!paths.Add(normalizedSourcePath))
                {
                    Add(errors, "duplicate-target-disk-path",
                        "duplicate target disk path: " + normalizedSourcePath);
                }
                if (!slots.Add(slot))
                    Add(errors, "duplicate-target-disk-slot", "duplicate target disk slot: " + slot);
                // The unit-7 check applies only when the target controller is a known SCSI family;
                // an unknown controller id skips it.
                if (controller != null && IsScsi(controller.TargetFamily) && disk.TargetUnitNumber == 7)
                    Add(errors, "reserved-scsi-unit", "SCSI unit 7 is reserved: " + slot);
                var action = Action(ExistVmDeviceActionKind.Add,
                    ExistVmDeviceKind.Disk, disk.LogicalId, null);
                action.ControllerLogicalId = disk.TargetControllerLogicalId;
                action.FinalUnitNumber = disk.TargetUnitNumber;
                // The normalized path is stored here and later tells AddExtraLeafActions which
                // existing backings must not be deleted.
                action.TargetDescriptorPath = normalizedSourcePath;
                plan.Actions.Add(action);
            }
        }

        /// <summary>
        /// A NIC in the Missing state is added. Any other state, Matched included, is reconfigured
        /// against the matched card.
        /// </summary>
        private static void AddNetworkActions(
            ExistVmReconcilePlan plan, ExistVmReconcileRequest request,
            IDictionary<string, ExistVmDeviceMatch> matches,
            IList<VmRestoreHardwarePlanDiagnostic> warnings)
        {
            foreach (var desired in request.Desired.Networks)
            {
                var match = matches[desired.LogicalId];
                var available = NetworkIsAvailable(desired, request.AvailableNetworks);
                var kind = match.State == ExistVmDeviceMatchState.Missing
                    ? ExistVmDeviceActionKind.Add : ExistVmDeviceActionKind.Configure;
                var action = Action(kind, ExistVmDeviceKind.Network, desired.LogicalId, match.Device);
                // When no target network name is available, the NIC is still added or configured
                // but marked to stay disconnected, and a warning is raised.
                action.DisconnectNetwork = !available;
                plan.Actions.Add(action);
                if (!available)
                {
                    Add(warnings, "network-unmapped-disconnected",
                        "target network is unavailable; NIC will be retained disconnected: " +
                        desired.LogicalId);
                }
            }
        }

        /// <summary>
        /// A matched CD-ROM is kept only if it already sits on the desired controller and unit;
        /// otherwise it is moved. An unmatched one is added.
        /// </summary>
        private static void AddCdromActions(
            ExistVmReconcilePlan plan, VmRestoreHardwarePlan desired,
            IDictionary<string, ExistVmDeviceMatch> matches, IDictionary<string, int> controllerKeys)
        {
            foreach (var desiredCdrom in desired.Cdroms)
            {
                var match = matches[desiredCdrom.LogicalId];
                var kind = ExistVmDeviceActionKind.Add;
                int controllerKey;
                if (match.State == ExistVmDeviceMatchState.Matched)
                {
                    var current = (VirtualCdrom)match.Device;
                    // If the target controller is not among the kept controllers, TryGetValue
                    // fails and the CD-ROM is moved, because its final controller does not exist
                    // yet.
                    kind = controllerKeys.TryGetValue(
                               desiredCdrom.TargetControllerLogicalId, out controllerKey) &&
                           current.controllerKeySpecified && current.controllerKey == controllerKey &&
                           current.unitNumberSpecified && current.unitNumber == desiredCdrom.TargetUnitNumber
                        ? ExistVmDeviceActionKind.Keep : ExistVmDeviceActionKind.Move;
                }
                var action = Action(kind, ExistVmDeviceKind.Cdrom, desiredCdrom.LogicalId, match.Device);
                action.ControllerLogicalId = desiredCdrom.TargetControllerLogicalId;
                action.FinalUnitNumber = desiredCdrom.TargetUnitNumber;
                plan.Actions.Add(action);
            }
        }

        /// <summary>
        /// Removes every current disk, NIC and CD-ROM that no desired device claimed. A disk whose
        /// detach check fails gets an error instead of an action and stays unclaimed.
        /// </summary>
        private static void AddExtraLeafActions(
            ExistVmReconcilePlan plan, ExistVmReconcileRequest request,
            IEnumerable<VirtualDevice> current, ISet<int> matchedKeys,
            IList<VmRestoreHardwarePlanDiagnostic> errors)
        {
            // Desired disks are always Add actions, so an existing disk is never claimed by
            // matching and each current disk reaches this loop.
            var targetDescriptorPaths = TargetPaths(plan);
            foreach (var disk in current.OfType<VirtualDisk>().Where(x => !matchedKeys.Contains(x.key)))
            {
                if (!CanDetachDisk(disk, errors)) continue;
                var action = Action(ExistVmDeviceActionKind.Remove, ExistVmDeviceKind.Disk,
                    "extra:disk:" + disk.key, disk);
                action.IsHistoricalDisk = true;
                // The backing file is deleted after detach only if no desired disk targets the
                // same descriptor path and no other VM references its uuid, backing object id or
                // file name. The current path is compared as-is, not normalized.
                action.DeleteBackingAfterDetach = !targetDescriptorPaths.Contains(DiskDescriptorPath(disk)) &&
                    !IsBackingReferencedElsewhere(disk, request.OtherVmDiskReferences);
                plan.Actions.Add(action);
                matchedKeys.Add(disk.key);
            }
            foreach (var nic in current.OfType<VirtualEthernetCard>().Where(x => !matchedKeys.Contains(x.key)))
            {
                plan.Actions.Add(Action(ExistVmDeviceActionKind.Remove,
                    ExistVmDeviceKind.Network, "extra:network:" + nic.key, nic));
                matchedKeys.Add(nic.key);
            }
            foreach (var cdrom in current.OfType<VirtualCdrom>().Where(x => !matchedKeys.Contains(x.key)))
            {
                plan.Actions.Add(Action(ExistVmDeviceActionKind.Remove,
                    ExistVmDeviceKind.Cdrom, "extra:cdrom:" + cdrom.key, cdrom));
                matchedKeys.Add(cdrom.key);
            }
        }

        /// <summary>
        /// Keeps every current device no earlier stage claimed and that is not a recognised
        /// controller, disk, NIC, CD-ROM or optional device. Video cards, pointing devices and
        /// keyboards are marked Foundation, everything else Unsupported, each with a warning.
        /// </summary>
        private static void AddPreservedDeviceActions(
            ExistVmReconcilePlan plan, IEnumerable<VirtualDevice> current,
            ISet<int> matchedKeys, IList<VmRestoreHardwarePlanDiagnostic> warnings)
        {
            foreach (var device in current.Where(x => !matchedKeys.Contains(x.key) &&
                !(x is VirtualController controller && IsSupportedController(controller)) &&
                !(x is VirtualDisk || x is VirtualEthernetCard || x is VirtualCdrom) &&
                !VmRestoreOptionalDevice.IsOptional(x)))
            {
                var kind = IsFoundation(device)
                    ? ExistVmDeviceKind.Foundation : ExistVmDeviceKind.Unsupported;
                plan.Actions.Add(Action(ExistVmDeviceActionKind.Keep, kind,
                    "preserved:" + device.key, device));
                matchedKeys.Add(device.key);
                Add(warnings, kind == ExistVmDeviceKind.Foundation
                    ? "foundation-device-preserved" : "unsupported-device-preserved",
                    "current device is outside automatic reconciliation: " + device.GetType().Name);
            }
        }

        /// <summary>
        /// Decides each unclaimed recognised controller. It is removed only when every device
        /// attached to it already has a Remove or Move action, including when it has no devices at
        /// all.
        /// </summary>
        private static void AddExtraControllerActions(
            ExistVmReconcilePlan plan, IEnumerable<VirtualController> controllers,
            ISet<int> matchedKeys, IEnumerable<VirtualDevice> current,
            IList<VmRestoreHardwarePlanDiagnostic> warnings)
        {
            // Actions without a current device key, such as Adds, cannot be removals or moves of
            // attached devices and are skipped.
            var removedKeys = new HashSet<int>(plan.Actions
                .Where(x => x.Kind == ExistVmDeviceActionKind.Remove && x.CurrentDeviceKey.HasValue)
                .Select(x => x.CurrentDeviceKey.Value));
            var movedKeys = new HashSet<int>(plan.Actions
                .Where(x => x.Kind == ExistVmDeviceActionKind.Move && x.CurrentDeviceKey.HasValue)
                .Select(x => x.CurrentDeviceKey.Value));
            foreach (var controller in controllers.Where(x => !matchedKeys.Contains(x.key)))
            {
                var retained = current.Where(x => x.controllerKeySpecified && x.controllerKey == controller.key)
                    .ToList();
                // E.g. controller 1000 with disk 2000 planned for Remove and CD-ROM 3000 kept:
                // 3000 is in neither set, so the controller is preserved as Unsupported with a
                // warning.
                if (retained.All(x => removedKeys.Contains(x.key) || movedKeys.Contains(x.key)))
                {
                    plan.Actions.Add(Action(ExistVmDeviceActionKind.Remove,
                        ExistVmDeviceKind.Controller, "extra:controller:" + controller.key, controller));
                }
                else
                {
                    plan.Actions.Add(Action(ExistVmDeviceActionKind.Keep, ExistVmDeviceKind.Unsupported,
                        "preserved:controller:" + controller.key, controller));
                    Add(warnings, "controller-preserved-with-children",
                        "extra controller still owns a preserved device: " + controller.key);
                }
                matchedKeys.Add(controller.key);
            }
        }

        /// <summary>
        /// A disk may be detached only with a flat version 2 backing that has a file name and a
        /// disk mode not starting with "independent_". Reasons are checked in that order and the
        /// first failing one is reported.
        /// </summary>
        private static bool CanDetachDisk(
            VirtualDisk disk, IList<VmRestoreHardwarePlanDiagnostic> errors)
        {
            var backing = disk.backing as VirtualDiskFlatVer2BackingInfo;
            var unsafe_ = backing == null ? "unsupported-backing" :
                string.IsNullOrWhiteSpace(backing.fileName) ? "descriptor-path-missing" :
                (backing.diskMode ?? string.Empty).StartsWith(
                    "independent_", StringComparison.OrdinalIgnoreCase) ? "independent-disk" : string.Empty;
            if (string.IsNullOrEmpty(unsafe_)) return true;
            // The error message lists the key, reason, path, backing type, mode and whether uuid
            // and backing object id are present, as "true" or "false".
            Add(errors, "extra-disk-detach-unsafe",
                "deviceKey=" + disk.key + ", unsafeReason=" + unsafe_ + ", descriptorPath=" +
                (backing == null ? string.Empty : backing.fileName ?? string.Empty) +
                ", backingType=" + (disk.backing == null ? "null" : disk.backing.GetType().Name) +
                ", hasUuid=" + HasValue(backing == null ? null : backing.uuid) +
                ", hasBackingObjectId=" + HasValue(backing == null ? null : backing.backingObjectId) +
                ", diskMode=" + (backing == null ? string.Empty : backing.diskMode ?? string.Empty));
            return false;
        }

        /// <summary>
        /// True when the other-VM reference set contains the backing's uuid, backing object id or
        /// file name under the trimmed, case-insensitive comparison of Contains. Non-flat or null
        /// backings give false.
        /// </summary>
        private static bool IsBackingReferencedElsewhere(VirtualDisk disk, ISet<string> otherVmReferences)
        {
            var backing = disk == null ? null : disk.backing as VirtualDiskFlatVer2BackingInfo;
            return backing != null && (Contains(otherVmReferences, backing.uuid) ||
                 Contains(otherVmReferences, backing.backingObjectId) ||
                 Contains(otherVmReferences, backing.fileName));
        }

        private static string HasValue(string value)
        {
            // Yields the lowercase strings "true" or "false".
            return (!string.IsNullOrWhiteSpace(value)).ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Any one of the stable id, target name, source name or portgroup key found in the
        /// available set counts as available. With no non-blank names, or a null set, the NIC is
        /// treated as unavailable.
        /// </summary>
        private static bool NetworkIsAvailable(VmRestoreNetworkPlan desired, ISet<string> available)
        {
            var names = new[] { desired.TargetNetworkStableId, desired.TargetNetworkName,
                desired.SourceNetworkName, desired.TargetPortgroupKey }
                .Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            return names.Count > 0 && names.Any(x => Contains(available, x));
        }

        /// <summary>
        /// Groups matched results by current device key; any key matched by more than one desired
        /// device is an error. Missing matches have no device and are ignored.
        /// </summary>
        private static void ValidateUniqueMatches(
            IDictionary<string, ExistVmDeviceMatch> matches,
            IList<VmRestoreHardwarePlanDiagnostic> errors)
        {
            foreach (var group in matches.Where(x => x.Value.State == ExistVmDeviceMatchState.Matched)
                .GroupBy(x => x.Value.Device.key).Where(x => x.Count() > 1))
            {
                Add(errors, "identity-ambiguous",
                    "current device matched multiple desired devices: " + group.Key);
            }
        }

        /// <summary>
        /// Only Matched results carry a current device to claim.
        /// </summary>
        private static void AddMatchedKeys(
            IEnumerable<ExistVmDeviceMatch> matches, ISet<int> keys)
        {
            foreach (var match in matches.Where(x => x.State == ExistVmDeviceMatchState.Matched))
                keys.Add(match.Device.key);
        }

        /// <summary>
        /// A null match and an unsuccessful match both become errors, with the logical id appended
        /// to the message.
        /// </summary>
        private static bool Accept(
            ExistVmDeviceMatch match, string logicalId,
            IList<VmRestoreHardwarePlanDiagnostic> errors)
        {
            if (match != null && match.Success) return true;
            Add(errors, match == null ? "identity-match-failed" : match.ErrorCode,
                (match == null ? "device matching failed" : match.ErrorMessage) + ": " + logicalId);
            return false;
        }

        /// <summary>
        /// CurrentDeviceKey is null exactly when no current device is given.
        /// AddExtraControllerActions relies on this to skip Add actions.
        /// </summary>
        private static ExistVmDeviceAction Action(
            ExistVmDeviceActionKind kind, ExistVmDeviceKind deviceKind, string logicalId,
            VirtualDevice current)
        {
            return new ExistVmDeviceAction(kind, deviceKind, logicalId)
            {
                CurrentDevice = current,
                CurrentDeviceKey = current == null ? (int?)null : current.key
            };
        }

        /// <summary>
        /// The resolved family is discarded; only whether the type map recognises the controller
        /// matters.
        /// </summary>
        private static bool IsSupportedController(VirtualController controller)
        {
            VmRestoreControllerFamily family;
            return VmRestoreControllerTypeMap.TryFromSdkDevice(controller, out family);
        }

        private static bool IsFoundation(VirtualDevice device)
        {
            return device is VirtualMachineVideoCard || device is VirtualPointingDevice ||
                device is VirtualKeyboard;
        }

        /// <summary>
        /// The SCSI families checked for the reserved unit 7 rule.
        /// </summary>
        private static bool IsScsi(VmRestoreControllerFamily family)
        {
            return family == VmRestoreControllerFamily.ScsiLsiLogic ||
                family == VmRestoreControllerFamily.ScsiLsiLogicSas ||
                family == VmRestoreControllerFamily.ScsiParaVirtual ||
                family == VmRestoreControllerFamily.ScsiBusLogic;
        }

        /// <summary>
        /// Empty string for disks without a flat version 2 backing or without a file name, so such
        /// disks never match a target path.
        /// </summary>
        private static string DiskDescriptorPath(VirtualDisk disk)
        {
            var backing = disk == null ? null : disk.backing as VirtualDiskFlatVer2BackingInfo;
            return backing == null ? string.Empty : backing.fileName ?? string.Empty;
        }

        /// <summary>
        /// Normalized descriptor paths of all disk Add actions, compared case-insensitively.
        /// </summary>
        private static ISet<string> TargetPaths(ExistVmReconcilePlan plan)
        {
            return new HashSet<string>(plan.Actions
                .Where(x => x.DeviceKind == ExistVmDeviceKind.Disk &&
                    x.Kind == ExistVmDeviceActionKind.Add &&
                    !string.IsNullOrWhiteSpace(x.TargetDescriptorPath))
                .Select(x => x.TargetDescriptorPath), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Strips a six-digit positive snapshot suffix from a .vmdk file name, e.g.
        /// "vm/disk-000001.vmdk" becomes "vm/disk.vmdk". Null, blank and non-.vmdk paths are
        /// returned unchanged.
        /// </summary>
        internal static string NormalizeSnapshotDiskPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) ||
                !path.EndsWith(".vmdk", StringComparison.OrdinalIgnoreCase)) return path;
            // The last dash must come after the last forward slash or backslash, so a dash only in
            // a directory name, or no dash at all, leaves the path unchanged.
            var directoryIndex = Math.Max(path.LastIndexOf('/'), path.LastIndexOf('\\'));
            var suffixIndex = path.LastIndexOf('-');
            if (suffixIndex <= directoryIndex) return path;
            // Takes the text between the dash and ".vmdk"; for "disk-000001.vmdk" that is
            // "000001".
            var suffix = path.Substring(suffixIndex + 1,
                path.Length - suffixIndex - ".vmdk".Length - 1);
            int snapshotId;
            // "disk-0001.vmdk" (four digits) and "disk-000000.vmdk" (value zero) are both left
            // unchanged.
            return suffix.Length == 6 && int.TryParse(suffix, out snapshotId) && snapshotId > 0
                ? path.Substring(0, suffixIndex) + ".vmdk"
                : path;
        }

        /// <summary>
        /// Tries the set's own lookup first, then scans linearly with trimmed, case-insensitive
        /// comparison. A null set or a blank value is never contained.
        /// </summary>
        private static bool Contains(ISet<string> values, string value)
        {
            if (values == null || string.IsNullOrWhiteSpace(value)) return false;
            return values.Contains(value) || values.Any(x =>
                string.Equals((x ?? string.Empty).Trim(), value.Trim(),
                StringComparison.OrdinalIgnoreCase));
        }

        private static void Add(
            IList<VmRestoreHardwarePlanDiagnostic> diagnostics, string code, string message)
        {
            diagnostics.Add(new VmRestoreHardwarePlanDiagnostic(code, message));
        }
    }
}
