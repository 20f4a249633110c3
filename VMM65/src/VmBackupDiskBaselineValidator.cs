/*
 * Decides, for each disk in the current VM configuration, whether an incremental backup can build
 * on the previous run's changed-block baseline. Both Validate overloads reduce either live
 * VirtualMachineConfigInfo or a stored snapshot config document to DiskDescriptor lists.
 * ValidateDisks then pairs each current disk with previous disks by normalized UUID, or by
 * controller slot when the UUID is absent. A changed-area query runs against the snapshot only for
 * a disk with a single unique match, equal capacity and usable change IDs on both sides. Each
 * disk's outcome is returned as a VmBackupDiskBaselineCheck.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Vim25Api;

namespace VMM65
{
    internal sealed class VmBackupDiskBaselineValidator
    {
        private readonly IChangedDiskAreaQuery _query;

        internal VmBackupDiskBaselineValidator(IChangedDiskAreaQuery query)
        {
            // The query is the class's only dependency and must be non-null.
            _query = query ?? throw new ArgumentNullException("query");
        }

        internal IList<VmBackupDiskBaselineCheck> Validate(
            VirtualMachineConfigInfo current,
            VirtualMachineConfigInfo previous,
            ManagedObjectReference snapshot)
        {
            return ValidateDisks(Describe(current), Describe(previous), snapshot);
        }

        internal IList<VmBackupDiskBaselineCheck> Validate(
            VmSnapshotConfigDocument current,
            VmSnapshotConfigDocument previous,
            ManagedObjectReference snapshot)
        {
            return ValidateDisks(Describe(current), Describe(previous), snapshot);
        }

        /// <summary>
        /// Both config sources are reduced to this common shape, so matching and checking share one
        /// code path.
        /// </summary>
        private sealed class DiskDescriptor
        {
            internal bool BaselineValid { get; set; }
            internal int DeviceKey { get; set; }
            internal long CapacityInBytes { get; set; }
            internal string Uuid { get; set; }
            internal string ChangeId { get; set; }
            internal string Slot { get; set; }
            internal string DiskId { get; set; }
        }

        private IList<VmBackupDiskBaselineCheck> ValidateDisks(
            IList<DiskDescriptor> currentDisks,
            IList<DiskDescriptor> previousDisks,
            ManagedObjectReference snapshot)
        {
            // A UUID that appears twice on either side disqualifies every disk that carries it.
            var duplicateCurrentUuids = DuplicateUuids(currentDisks);
            var duplicatePreviousUuids = DuplicateUuids(previousDisks);
            var checks = new List<VmBackupDiskBaselineCheck>();
            foreach (var current in currentDisks)
            {
                var previousMatches = FindMatches(current, previousDisks);
                // FindMatches against currentDisks also counts the disk itself, so a count of 1
                // means no other current disk shares its identity. An empty UUID is never in the
                // duplicate sets, because DuplicateUuids skips empty values.
                var identityUnique = !duplicateCurrentUuids.Contains(current.Uuid) &&
                                     !duplicatePreviousUuids.Contains(current.Uuid) &&
                                     previousMatches.Count == 1 &&
                                     FindMatches(current, currentDisks).Count == 1;
                // With two or more matches there is no previous disk, so IdentityMatched,
                // CapacityMatched and HasPreviousChangeId all end up false.
                DiskDescriptor previous = previousMatches.Count == 1 ? previousMatches[0] : null;
                var check = new VmBackupDiskBaselineCheck
                {
                    DiskId = current.DiskId,
                    CurrentDeviceKey = current.DeviceKey,
                    IdentityMatched = previous != null,
                    IdentityUnique = identityUnique,
                    CapacityMatched = previous != null && previous.CapacityInBytes == current.CapacityInBytes,
                    HasPreviousChangeId = previous != null &&
                                          previous.BaselineValid && current.BaselineValid &&
                                          VmBackupCbtBaselineStore.IsUsableChangeId(previous.ChangeId) &&
                                          VmBackupCbtBaselineStore.IsUsableChangeId(current.ChangeId),
                    QuerySucceeded = false,
                    ChangeExtents = null
                };
                // Example: a disk grown from 40 GiB to 50 GiB matches by UUID but fails
                // CapacityMatched, so no query runs and QuerySucceeded stays false.
                if (check.IdentityMatched && check.IdentityUnique && check.CapacityMatched && check.HasPreviousChangeId)
                {
                    try
                    {
                        // previous is non-null here because IdentityMatched held. The old change
                        // ID is queried with the current device key and capacity.
                        check.ChangeExtents = _query.Query(snapshot, current.CapacityInBytes,
                            current.DeviceKey, previous.ChangeId);
                        // A null result counts as a failed query, the same as a rejected change
                        // ID.
                        check.QuerySucceeded = check.ChangeExtents != null;
                    }
                    catch (Exception ex) when (EsxiCbtFailureClassifier.IsChangeIdRejected(ex))
                    {
                        // Only exceptions the classifier marks as a rejected change ID are
                        // absorbed; any other exception propagates out of the method.
                        check.QuerySucceeded = false;
                        check.ChangeExtents = null;
                    }
                }
                checks.Add(check);
            }
            return checks;
        }

        private static IList<DiskDescriptor> Describe(VirtualMachineConfigInfo config)
        {
            // Missing config or hardware yields an empty device list, and therefore no disks.
            var devices = config?.hardware?.device ?? new VirtualDevice[0];
            // Controllers are indexed by device key so each disk's controllerKey can be resolved.
            var controllers = devices.OfType<VirtualController>().ToDictionary(x => x.key);
            var result = new List<DiskDescriptor>();
            foreach (var disk in devices.OfType<VirtualDisk>())
            {
                GetBackingIdentity(disk.backing, out var uuid, out var changeId, out var diskMode);
                // Independent disks, persistent or nonpersistent in any letter case, are left out
                // of the list entirely.
                if (string.Equals(diskMode, "independent_persistent", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(diskMode, "independent_nonpersistent", StringComparison.OrdinalIgnoreCase))
                    continue;
                // An unknown controllerKey leaves controller null, and ControllerSlot then returns
                // an empty slot.
                controllers.TryGetValue(disk.controllerKey, out var controller);
                var slot = ControllerSlot(controller, disk.unitNumberSpecified ? disk.unitNumber : -1);
                // BaselineValid needs CBT to be both specified and enabled on the VM, plus a
                // usable change ID on this disk. DiskId is "uuid:" plus the normalized UUID, so
                // "ABC-1" becomes "uuid:abc-1". Otherwise it is "slot:" plus the slot, which may
                // be empty.
                result.Add(new DiskDescriptor
                {
                    BaselineValid = config.changeTrackingEnabledSpecified &&
                                    config.changeTrackingEnabled &&
                                    VmBackupCbtBaselineStore.IsUsableChangeId(changeId),
                    DeviceKey = disk.key,
                    CapacityInBytes = disk.capacityInBytes,
                    Uuid = Normalize(uuid),
                    ChangeId = changeId ?? string.Empty,
                    Slot = slot,
                    DiskId = !string.IsNullOrWhiteSpace(uuid) ? "uuid:" + Normalize(uuid) : "slot:" + slot
                });
            }
            return result;
        }

        private static IList<DiskDescriptor> FindMatches(DiskDescriptor current, IList<DiskDescriptor> previous)
        {
            // UUID-bearing disks match only by UUID. The comparison ignores case in effect,
            // because both sides went through Normalize.
            if (!string.IsNullOrEmpty(current.Uuid))
                return previous.Where(x => string.Equals(x.Uuid, current.Uuid, StringComparison.Ordinal)).ToList();
            // A disk with neither a UUID nor a slot has no identity and matches nothing.
            if (string.IsNullOrWhiteSpace(current.Slot)) return new List<DiskDescriptor>();
            // Slot matching considers only previous disks that also lack a UUID, so a disk that
            // gained or lost a UUID never pairs by slot.
            return previous.Where(x => string.IsNullOrEmpty(x.Uuid) &&
                                       string.Equals(x.Slot, current.Slot, StringComparison.Ordinal)).ToList();
        }

        private static ISet<string> DuplicateUuids(IEnumerable<DiskDescriptor> disks)
        {
            // Empty UUIDs are excluded, so disks without one are never counted as duplicates of
            // each other.
            return new HashSet<string>(
                disks.Where(x => !string.IsNullOrEmpty(x.Uuid))
                     .GroupBy(x => x.Uuid, StringComparer.Ordinal)
                     .Where(x => x.Count() > 1)
                     .Select(x => x.Key),
                StringComparer.Ordinal);
        }

        /// <summary>
        /// Slot text is the lowercased controller type name, the bus and the unit. For example, a
        /// ParaVirtualSCSIController on bus 0, unit 3 gives "paravirtualscsicontroller:0:3".
        /// </summary>
        private static string ControllerSlot(VirtualController controller, int unitNumber)
        {
            // A null controller or an unspecified unit, passed in as -1, gives an empty slot.
            if (controller == null || unitNumber < 0) return string.Empty;
            int busNumber = controller == null ? -1 : controller.busNumber;
            string family = controller == null ? "missing" : controller.GetType().Name.ToLowerInvariant();
            return family + ":" + busNumber + ":" + unitNumber;
        }

        private static void GetBackingIdentity(VirtualDeviceBackingInfo backing,
            out string uuid, out string changeId, out string diskMode)
        {
            // Only these three backing types expose uuid, changeId and diskMode. Any other backing
            // gets empty strings, so it is never skipped as independent and falls back to slot
            // identity.
            if (backing is VirtualDiskFlatVer2BackingInfo flat)
            {
                uuid = flat.uuid; changeId = flat.changeId; diskMode = flat.diskMode;
            }
            else if (backing is VirtualDiskSparseVer2BackingInfo sparse)
            {
                uuid = sparse.uuid; changeId = sparse.changeId; diskMode = sparse.diskMode;
            }
            else if (backing is VirtualDiskRawDiskMappingVer1BackingInfo raw)
            {
                uuid = raw.uuid; changeId = raw.changeId; diskMode = raw.diskMode;
            }
            else
            {
                uuid = string.Empty; changeId = string.Empty; diskMode = string.Empty;
            }
        }

        private static IList<DiskDescriptor> Describe(VmSnapshotConfigDocument config)
        {
            var result = new List<DiskDescriptor>();
            // If either list is missing, no disks are described at all.
            if (config?.Disks == null || config.Controllers == null) return result;
            // Only non-null disks flagged BackupEligible are described.
            foreach (var disk in config.Disks.Where(d => d != null && d.BackupEligible))
            {
                // The controller is resolved by logical ID and used only when exactly one matches;
                // zero or several matches give an empty slot.
                var controllers = config.Controllers.Where(c => c != null && c.LogicalId == disk.ControllerLogicalId).ToList();
                var controller = controllers.Count == 1 ? controllers[0] : null;
                // BaselineValid requires the document-level flag, a CbtState string equal to the
                // name of EsxiCbtState.Enabled, the per-disk flag and a usable change ID. ChangeId
                // is copied as is, without the null-to-empty step of the other Describe. DiskId
                // comes straight from ConfigDiskId.
                result.Add(new DiskDescriptor
                {
                    DeviceKey = disk.SourceDeviceKey,
                    CapacityInBytes = disk.CapacityBytes,
                    Uuid = Normalize(disk.Uuid),
                    ChangeId = disk.ChangeId,
                    Slot = controller == null ? string.Empty : controller.Family + ":" + controller.BusNumber + ":" + disk.UnitNumber,
                    DiskId = disk.ConfigDiskId,
                    BaselineValid = config.CbtBaselineValid &&
                                    config.CbtState == EsxiCbtState.Enabled.ToString() &&
                                    disk.CbtBaselineValid &&
                                    VmBackupCbtBaselineStore.IsUsableChangeId(disk.ChangeId)
                });
            }
            return result;
        }

        /// <summary>
        /// Null becomes empty, and trimming plus lowercasing make UUID comparisons ignore letter
        /// case and surrounding spaces.
        /// </summary>
        private static string Normalize(string value) => (value ?? string.Empty).Trim().ToLowerInvariant();
    }
}
