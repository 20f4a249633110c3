/*
 * Removes a planned set of extra virtual disks from a VM and then checks that they are really
 * gone. Execute reads the current config and re-resolves each planned disk to its current device
 * key by stable identity: backing object id, UUID, or normalized descriptor path. It then sends
 * one reconfigure that removes those devices, destroys their files and applies the desired boot
 * options. Afterwards it rereads the config and fails if a planned disk still matches, if the boot
 * order points at an absent disk or NIC key, or if a planned backing still exists. Errors and
 * exceptions come back as Failed results with a short code rather than being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vim25Api;

namespace VMM65
{
    /// <summary>Executes exact-device extra-disk cleanup after requested backup disks are no longer needed.</summary>
    internal sealed class PaidSdkExtraDiskCleanup
    {
        /// <summary>
        /// The only path to the SDK here, used for config reads, the reconfigure-and-wait call and
        /// backing existence checks.
        /// </summary>
        private readonly IPaidSdkExtraDiskOperations _operations;

        internal PaidSdkExtraDiskCleanup(IPaidSdkExtraDiskOperations operations)
        {
            _operations = operations ?? throw new ArgumentNullException("operations");
        }

        /// <summary>
        /// Succeeds only after the reconfigure reports success and every post-check passes; each
        /// check returns on its first failure, so later checks are skipped.
        /// </summary>
        internal VmRestoreExtraDiskCleanupResult Execute(CVirtualMachine vm, VmRestoreExtraDiskPlan plan)
        {
            if (plan == null)
                return VmRestoreExtraDiskCleanupResult.Failed("plan-missing", "Extra disk cleanup plan is missing.");

            try
            {
                // Read before building the spec because the planned device keys may no longer
                // match the VM; TryRebind turns a null config into a rebind failure.
                VirtualMachineConfigInfo currentBeforeCleanup = _operations.ReadConfig(vm);
                IList<VmRestoreExtraDisk> reboundDisks;
                string rebindError;
                if (!TryRebind(plan.ExtraDisks, currentBeforeCleanup, out reboundDisks, out rebindError))
                    return VmRestoreExtraDiskCleanupResult.Failed("device-rebind-failed", rebindError);

                // Disk removals and boot options go into one reconfigure, so the device list and
                // boot order change together; an empty plan yields an empty deviceChange array and
                // only boot options are sent.
                var spec = new VirtualMachineConfigSpec
                {
                    deviceChange = reboundDisks.Select(BuildRemoveAndDestroy).ToArray(),
                    bootOptions = plan.DesiredBootOptions,
                };

                string reconfigure = _operations.ReconfigureAndWait(vm, spec);
                // Any reply other than this exact ordinal string counts as failure and is passed
                // on verbatim as the message.
                if (!string.Equals(reconfigure, "sucess", StringComparison.Ordinal))
                    return VmRestoreExtraDiskCleanupResult.Failed("reconfigure-failed", reconfigure);

                // Reread so the checks below see the state after the reconfigure, not the snapshot
                // used for rebinding.
                VirtualMachineConfigInfo current = _operations.ReadConfig(vm);
                if (current == null)
                    return VmRestoreExtraDiskCleanupResult.Failed("config-read-failed", "VM config was not available after extra disk cleanup.");

                VmRestoreDiskInventory inventory = VmRestoreDiskInventory.FromConfig(current);
                // Matches against the original plan entries, so a leftover disk is found even if
                // its device key changed again.
                VmRestoreDiskInventoryItem stillAttached = inventory.Disks.FirstOrDefault(x =>
                    plan.ExtraDisks.Any(extra => SameStableIdentity(extra, x)));
                if (stillAttached != null)
                    return VmRestoreExtraDiskCleanupResult.Failed("device-still-attached", "An extra disk remains attached after SDK reconfigure: " + Describe(stillAttached));

                if (HasMissingBootDevice(current))
                    return VmRestoreExtraDiskCleanupResult.Failed("boot-order-stale", "Boot order references a disk or network key that is absent from current config.");

                // The first planned descriptor whose backing still exists fails the cleanup and is
                // named by its LogicalId.
                foreach (VmRestoreExtraDisk extra in plan.ExtraDisks)
                {
                    if (_operations.VirtualDiskBackingExists(extra.DescriptorPath))
                        return VmRestoreExtraDiskCleanupResult.Failed("backing-still-exists", "The backing for " + extra.LogicalId + " still exists.");
                }
                return VmRestoreExtraDiskCleanupResult.Succeeded();
            }
            catch (Exception ex)
            {
                // Only the exception type name and message are kept; the stack trace is dropped.
                return VmRestoreExtraDiskCleanupResult.Failed("sdk-cleanup-exception", ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Each planned disk must match exactly one current disk. Zero matches, or several, fail
        /// the whole rebind and name the LogicalId. For example, if the UUID matches device 2001
        /// and the descriptor path matches device 2002, there are two matches and it fails.
        /// </summary>
        private static bool TryRebind(
            IEnumerable<VmRestoreExtraDisk> planned,
            VirtualMachineConfigInfo current,
            out IList<VmRestoreExtraDisk> rebound,
            out string error)
        {
            // The out list is created before any check, so callers get an empty list rather than
            // null on failure.
            rebound = new List<VmRestoreExtraDisk>();
            error = string.Empty;
            if (current == null)
            {
                error = "VM config was not available before extra disk cleanup.";
                return false;
            }
            VmRestoreDiskInventory inventory = VmRestoreDiskInventory.FromConfig(current);
            // A null plan list is treated as empty, giving success with nothing to remove.
            foreach (VmRestoreExtraDisk extra in planned ?? new VmRestoreExtraDisk[0])
            {
                VmRestoreDiskInventoryItem[] matches = inventory.Disks
                    .Where(x => SameStableIdentity(extra, x))
                    .ToArray();
                if (matches.Length != 1)
                {
                    error = "Extra disk identity did not resolve uniquely: " + extra.LogicalId;
                    return false;
                }
                // Builds a copy of each planned entry with only CurrentDeviceKey replaced, leaving
                // the caller's plan unchanged.
                rebound.Add(new VmRestoreExtraDisk
                {
                    LogicalId = extra.LogicalId,
                    CurrentDeviceKey = matches[0].DeviceKey,
                    Uuid = extra.Uuid,
                    BackingObjectId = extra.BackingObjectId,
                    DescriptorPath = extra.DescriptorPath,
                    ControllerFamily = extra.ControllerFamily,
                    BusNumber = extra.BusNumber,
                    UnitNumber = extra.UnitNumber,
                    CapacityInBytes = extra.CapacityInBytes,
                    BackingKind = extra.BackingKind,
                    DiskMode = extra.DiskMode,
                    Sharing = extra.Sharing,
                });
            }
            return true;
        }

        /// <summary>
        /// The device carries only its key, so the server identifies the disk by key alone; the
        /// Specified flags are set so the serializer sends the optional operation and fileOperation
        /// enums.
        /// </summary>
        private static VirtualDeviceConfigSpec BuildRemoveAndDestroy(VmRestoreExtraDisk disk)
        {
            return new VirtualDeviceConfigSpec
            {
                operation = VirtualDeviceConfigSpecOperation.remove,
                operationSpecified = true,
                fileOperation = VirtualDeviceConfigSpecFileOperation.destroy,
                fileOperationSpecified = true,
                device = new VirtualDisk { key = disk.CurrentDeviceKey },
            };
        }

        /// <summary>
        /// Returns true when the boot order names a disk or ethernet key that is not on the VM; a
        /// null config or hardware section also counts as stale.
        /// </summary>
        private static bool HasMissingBootDevice(VirtualMachineConfigInfo current)
        {
            if (current == null || current.hardware == null) return true;
            VirtualDevice[] devices = current.hardware.device ?? new VirtualDevice[0];
            // Disk and ethernet-card keys share one set, so each boot entry is looked up among
            // both kinds of key.
            ISet<int> keys = new HashSet<int>(
                devices.OfType<VirtualDisk>().Select(x => x.key)
                    .Concat(devices.OfType<VirtualEthernetCard>().Select(x => x.key)));
            VirtualMachineBootOptions boot = current.bootOptions;
            // No boot order means nothing can point at a removed device.
            if (boot == null || boot.bootOrder == null) return false;
            foreach (VirtualMachineBootOptionsBootableDevice device in boot.bootOrder)
            {
                // Boot entries of any other type fail both casts and are not checked.
                VirtualMachineBootOptionsBootableDiskDevice diskDevice = device as VirtualMachineBootOptionsBootableDiskDevice;
                VirtualMachineBootOptionsBootableEthernetDevice networkDevice = device as VirtualMachineBootOptionsBootableEthernetDevice;
                if ((diskDevice != null && !keys.Contains(diskDevice.deviceKey)) ||
                    (networkDevice != null && !keys.Contains(networkDevice.deviceKey)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Tries backing object id, then UUID, both case-insensitive, then the normalized
        /// descriptor path compared ordinally; the first hit wins, and an empty planned value skips
        /// its criterion. For example, a plan entry with an empty UUID but a matching backing
        /// object id still matches.
        /// </summary>
        private static bool SameStableIdentity(VmRestoreExtraDisk extra, VmRestoreDiskInventoryItem current)
        {
            if (!string.IsNullOrEmpty(extra.BackingObjectId) &&
                string.Equals(extra.BackingObjectId, current.BackingObjectId, StringComparison.OrdinalIgnoreCase))
                return true;
            if (!string.IsNullOrEmpty(extra.Uuid) &&
                string.Equals(extra.Uuid, current.Uuid, StringComparison.OrdinalIgnoreCase))
                return true;
            return !string.IsNullOrWhiteSpace(extra.DescriptorPath) &&
                   !string.IsNullOrWhiteSpace(current.DescriptorPath) &&
                   string.Equals(
                       ExistVmDeviceMatcher.NormalizeDatastorePath(extra.DescriptorPath),
                       ExistVmDeviceMatcher.NormalizeDatastorePath(current.DescriptorPath),
                       StringComparison.Ordinal);
        }

        /// <summary>
        /// Null fields print as empty text; the controller prints as family:bus:unit, so family X
        /// on bus 0, unit 1 gives X:0:1.
        /// </summary>
        private static string Describe(VmRestoreDiskInventoryItem disk)
        {
            return "deviceKey=" + disk.DeviceKey +
                ", controller=" + (disk.ControllerFamily ?? string.Empty) + ":" + disk.BusNumber + ":" + disk.UnitNumber +
                ", descriptorPath=" + (disk.DescriptorPath ?? string.Empty) +
                ", uuid=" + (disk.Uuid ?? string.Empty) +
                ", backingObjectId=" + (disk.BackingObjectId ?? string.Empty);
        }
    }
}
