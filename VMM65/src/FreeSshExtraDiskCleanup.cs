/*
 * Removes disks that are no longer wanted from an existing VM through an SSH client, while
 * checking that the disks being kept stay attached. Execute runs a fixed chain: it prechecks the
 * extra disks and verifies the retained ones, then detaches the extras and reloads the VM,
 * confirms the detach, deletes the backings marked for deletion, re-verifies the retained disks,
 * and finally verifies the extras. The first failing step is logged and ends the run with a
 * step-specific Failed code, so no later SSH call is made. ExecuteReconcilePlan first derives the
 * extra and retained lists from a reconcile plan, the live VM config and the device bindings, then
 * hands them to Execute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VMHelper.Logging;
using VMHelper.Restore;
using Vim25Api;

namespace VMM65
{
    internal sealed class FreeSshExtraDiskCleanup
    {
        /// <summary>
        /// SSH client that performs every check and change; the constructor rejects null.
        /// </summary>
        private readonly IEsxiExistVmRestoreSshClient _client;
        internal FreeSshExtraDiskCleanup(IEsxiExistVmRestoreSshClient client) { _client = client ?? throw new ArgumentNullException("client"); }
        internal VmRestoreExtraDiskCleanupResult Execute(int vmId, VmRestoreExtraDiskPlan plan)
        {
            // A missing plan fails with disk count 0 before any SSH call is made.
            if (plan == null) return Complete(vmId, 0, VmRestoreExtraDiskCleanupResult.Failed("plan-missing", "Extra disk cleanup plan is missing."));
            // Both lists are converted to the SSH shape, with VMX prefixes and /vmfs paths; a null
            // list becomes an empty one.
            var extrasForSsh = ToSshDisks(plan.ExtraDisks);
            var retainedForSsh = ToSshDisks(plan.RetainedDisks);
            var precheck = _client.Precheck(vmId, extrasForSsh);
            RecordSshFailure("Precheck", precheck.Success, precheck.Message, CFunLog.Args(vmId, "DiskCount:" + extrasForSsh.Count));
            if (!precheck.Success) return Complete(vmId, extrasForSsh.Count, VmRestoreExtraDiskCleanupResult.Failed("ssh-precheck-failed", precheck.Message));
            // Retained disks are verified here before anything changes, and again after the
            // changes, so a lost required disk is caught on both sides.
            var requiredPrecheck = _client.VerifyRequired(vmId, retainedForSsh);
            RecordSshFailure("VerifyRequired", requiredPrecheck.Success, requiredPrecheck.Message, CFunLog.Args(vmId, "DiskCount:" + retainedForSsh.Count));
            if (!requiredPrecheck.Success) return Complete(vmId, extrasForSsh.Count, VmRestoreExtraDiskCleanupResult.Failed("ssh-required-precheck-failed", requiredPrecheck.Message));
            // With no extras, detach and delete are skipped, but the retained disks are still
            // re-verified.
            if (extrasForSsh.Count > 0)
            {
                // VMX device prefixes of the retained disks that the reload keeps as boot devices.
                var retainedBootDevices = RetainedBootDevices(plan);
                var detach = _client.DetachDisksAndReload(vmId, extrasForSsh, retainedBootDevices);
                RecordSshFailure("DetachDisksAndReload", detach.Success, detach.Message, CFunLog.Args(vmId, "DiskCount:" + extrasForSsh.Count, "BootDeviceCount:" + retainedBootDevices.Count));
                if (!detach.Success) return Complete(vmId, extrasForSsh.Count, VmRestoreExtraDiskCleanupResult.Failed("ssh-detach-failed", detach.Message));
                var detachVerify = _client.VerifyDetached(vmId, extrasForSsh);
                RecordSshFailure("VerifyDetached", detachVerify.Success, detachVerify.Message, CFunLog.Args(vmId, "DiskCount:" + extrasForSsh.Count));
                if (!detachVerify.Success) return Complete(vmId, extrasForSsh.Count, VmRestoreExtraDiskCleanupResult.Failed("ssh-detach-verify-failed", detachVerify.Message));
                // Any flag value other than false marks a disk as deletable, so only disks
                // explicitly set to false keep their backing file. The lookup is by LogicalId with
                // ordinal comparison. Deletion runs only after the detach has been verified.
                ISet<string> deletableLogicalIds = new HashSet<string>(plan.ExtraDisks.Where(x => x.DeleteBackingAfterDetach != false).Select(x => x.LogicalId), StringComparer.Ordinal);
                // Deletes run in extras order, and the first failure stops the loop; backings
                // already deleted stay deleted.
                foreach (var disk in extrasForSsh.Where(x => deletableLogicalIds.Contains(x.LogicalId)))
                {
                    var delete = _client.DeleteVirtualDisk(disk.DescriptorPath);
                    RecordSshFailure("DeleteVirtualDisk", delete.Success, delete.Message, CFunLog.Args(CFunLog.Mask));
                    if (!delete.Success) return Complete(vmId, extrasForSsh.Count, VmRestoreExtraDiskCleanupResult.Failed("ssh-delete-failed", disk.LogicalId + ": " + delete.Message));
                }
            }
            // Second VerifyRequired pass, after detach and delete, confirming that the retained
            // disks survived the changes.
            var requiredVerify = _client.VerifyRequired(vmId, retainedForSsh);
            RecordSshFailure("VerifyRequired", requiredVerify.Success, requiredVerify.Message, CFunLog.Args(vmId, "DiskCount:" + retainedForSsh.Count));
            if (!requiredVerify.Success) return Complete(vmId, extrasForSsh.Count, VmRestoreExtraDiskCleanupResult.Failed("ssh-required-final-failed", requiredVerify.Message));
            var result = VmRestoreExtraDiskCleanupResult.Succeeded();
            if (extrasForSsh.Count > 0)
            {
                // Final check on the extras; unlike earlier steps, a failure here only replaces
                // the Succeeded result and does not cause an early return.
                var v = _client.Verify(vmId, extrasForSsh);
                RecordSshFailure("Verify", v.Success, v.Message, CFunLog.Args(vmId, "DiskCount:" + extrasForSsh.Count));
                result = v.Success ? result : VmRestoreExtraDiskCleanupResult.Failed("ssh-verify-failed", v.Message);
            }
            return Complete(vmId, extrasForSsh.Count, result);
        }
        internal VmRestoreExtraDiskCleanupResult ExecuteReconcilePlan(int vmId, ExistVmReconcilePlan reconcilePlan, VirtualMachineConfigInfo current, ExistVmDeviceBindingSet bindings)
        {
            // Each input is needed to build the plan; a missing one fails with disk count 0.
            if (reconcilePlan == null || reconcilePlan.Desired == null || current == null || bindings == null)
            {
                return Complete(vmId, 0, VmRestoreExtraDiskCleanupResult.Failed("reconcile-input-missing", "Unified reconcile plan, current config and bindings are required."));
            }
            return Execute(vmId, BuildDiskCleanupPlan(reconcilePlan, current, bindings));
        }
        /// <summary>
        /// Retained disks are the current disks named by Disk bindings. Extras are disks in Remove
        /// actions whose backing is not shared with any retained disk. DesiredBootOptions is left
        /// null, so RetainedBootDevices will return every retained disk.
        /// </summary>
        private static VmRestoreExtraDiskPlan BuildDiskCleanupPlan(ExistVmReconcilePlan reconcilePlan, VirtualMachineConfigInfo current, ExistVmDeviceBindingSet bindings)
        {
            var result = new VmRestoreExtraDiskPlan { RequiredDiskCount = reconcilePlan.Desired.Disks.Count, DesiredBootOptions = null };
            VirtualDevice[] devices = (current.hardware == null || current.hardware.device == null) ? new VirtualDevice[0] : current.hardware.device;
            // ToDictionary throws if two controllers share a key.
            Dictionary<int, VirtualController> controllers = devices.OfType<VirtualController>().ToDictionary(x => x.key);
            foreach (ExistVmDeviceBinding binding in bindings.Items.Where(x => x.DeviceKind == ExistVmDeviceKind.Disk))
            {
                // SingleOrDefault throws if two disks share a key; a binding whose key is absent
                // from the current config is skipped.
                VirtualDisk disk = devices.OfType<VirtualDisk>().SingleOrDefault(x => x.key == binding.DeviceKey);
                if (disk != null) result.RetainedDisks.Add(ToExtra(binding.LogicalId, disk, controllers, false));
            }
            foreach (ExistVmDeviceAction action in reconcilePlan.Actions.Where(x => x.Kind == ExistVmDeviceActionKind.Remove && x.DeviceKind == ExistVmDeviceKind.Disk))
            {
                var disk = action.CurrentDevice as VirtualDisk;
                if (disk == null) continue;
                var extra = ToExtra(action.LogicalId, disk, controllers, action.DeleteBackingAfterDetach);
                // A disk is never listed for removal if its backing matches a retained disk, so a
                // retained disk's file cannot be deleted through a duplicate device.
                if (!result.RetainedDisks.Any(retained => SameBacking(retained, extra))) result.ExtraDisks.Add(extra);
            }
            // For example, 3 desired disks with 2 retained gives 1 missing; with 4 retained it is
            // clamped to 0.
            result.MissingRequiredDiskCount = Math.Max(0, result.RequiredDiskCount - result.RetainedDisks.Count);
            return result;
        }
        private static bool SameBacking(VmRestoreExtraDisk left, VmRestoreExtraDisk right)
        {
            if (left == null || right == null) return false;
            // One matching identity is enough: UUID, backing object id, or normalized descriptor
            // path; blank values never match.
            return EqualIdentity(left.Uuid, right.Uuid) || EqualIdentity(left.BackingObjectId, right.BackingObjectId) || (!string.IsNullOrWhiteSpace(left.DescriptorPath) && !string.IsNullOrWhiteSpace(right.DescriptorPath) && string.Equals(ExistVmDeviceMatcher.NormalizeDatastorePath(left.DescriptorPath), ExistVmDeviceMatcher.NormalizeDatastorePath(right.DescriptorPath), StringComparison.Ordinal));
        }
        /// <summary>
        /// Blank values never count as equal; others are compared trimmed and case-insensitively.
        /// </summary>
        private static bool EqualIdentity(string left, string right) { return !string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right) && string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase); }
        private static VmRestoreExtraDisk ToExtra(string logicalId, VirtualDisk disk, IDictionary<int, VirtualController> controllers, bool deleteBackingAfterDetach)
        {
            VirtualController controller;
            // An unknown controller key leaves controller null, giving an empty family and bus -1,
            // which ControllerPrefix turns into "scsi-1".
            controllers.TryGetValue(disk.controllerKey, out controller);
            // Unit number is -1 when not specified. Only a FlatVer2 backing gets the FlatVmdk kind
            // and its disk mode; other backings get Unknown and an empty mode.
            return new VmRestoreExtraDisk { LogicalId = logicalId, CurrentDeviceKey = disk.key, Uuid = ExistVmDeviceMatcher.DiskUuid(disk), BackingObjectId = ExistVmDeviceMatcher.BackingObjectId(disk), DescriptorPath = ExistVmDeviceMatcher.DiskDescriptorPath(disk), ControllerFamily = controller == null ? string.Empty : controller.GetType().Name, BusNumber = controller == null ? -1 : controller.busNumber, UnitNumber = disk.unitNumberSpecified ? disk.unitNumber : -1, CapacityInBytes = disk.capacityInBytes, BackingKind = disk.backing is VirtualDiskFlatVer2BackingInfo ? VmRestoreDiskBackingKind.FlatVmdk : VmRestoreDiskBackingKind.Unknown, DiskMode = disk.backing is VirtualDiskFlatVer2BackingInfo ? ((VirtualDiskFlatVer2BackingInfo)disk.backing).diskMode : string.Empty, DeleteBackingAfterDetach = deleteBackingAfterDetach };
        }
        private static void RecordSshFailure(string functionName, bool success, string message, object[] arguments)
        {
            // Successful steps log nothing; a failure sets the failure step and records the call
            // with its arguments.
            if (success) return;
            CFunLog.SetFailureStep(VMHelper.Logging.V3StructuredLog.Restore.Completed("resource-cleanup", "failed", 4218, null, "IRestoreSshTransport.Execute", null, null, message));
            CFunLog.RecordFailure(functionName, 4218, message, null, arguments);
        }
        /// <summary>
        /// Logs the return only for a null or failed result; a success passes through silently.
        /// </summary>
        private static VmRestoreExtraDiskCleanupResult Complete(int vmId, int diskCount, VmRestoreExtraDiskCleanupResult result) { if (result == null || !result.Success) CFunLog.RecordReturn("Execute", 4218, CFunLog.Args(vmId, "DiskCount:" + diskCount)); return result; }
        /// <summary>
        /// VmxPrefix joins the controller prefix and the unit, e.g. SATA bus 0, unit 1 gives
        /// "sata0:1".
        /// </summary>
        private static IList<ExistVmRestoreSshDisk> ToSshDisks(IEnumerable<VmRestoreExtraDisk> disks) { return (disks ?? new VmRestoreExtraDisk[0]).Select(x => new ExistVmRestoreSshDisk { LogicalId = x.LogicalId, VmxPrefix = ControllerPrefix(x) + ":" + x.UnitNumber, Uuid = x.Uuid, DescriptorPath = ToRemotePath(x.DescriptorPath) }).ToList(); }
        /// <summary>
        /// Converts "[ds1] vm/disk.vmdk" to "/vmfs/volumes/ds1/vm/disk.vmdk" and turns backslashes
        /// into slashes. A path without a leading bracket, or with an empty "[]" name (i &lt;= 1),
        /// is returned trimmed but unchanged.
        /// </summary>
        private static string ToRemotePath(string path) { string r = (path ?? string.Empty).Trim(); if (!r.StartsWith("[", StringComparison.Ordinal)) return r; int i = r.IndexOf(']'); if (i <= 1) return r; string ds = r.Substring(1, i - 1).Trim(); string rel = r.Substring(i + 1).Trim().Replace('\\', '/'); return "/vmfs/volumes/" + ds + "/" + rel; }
        private static IList<string> RetainedBootDevices(VmRestoreExtraDiskPlan plan)
        {
            IList<VmRestoreExtraDisk> retained = plan == null ? (IList<VmRestoreExtraDisk>)new VmRestoreExtraDisk[0] : plan.RetainedDisks;
            VirtualMachineBootOptionsBootableDevice[] boot = plan == null || plan.DesiredBootOptions == null || plan.DesiredBootOptions.bootOrder == null ? new VirtualMachineBootOptionsBootableDevice[0] : plan.DesiredBootOptions.bootOrder;
            // Only disk entries in the boot order count. If there are none, every retained disk is
            // kept bootable; duplicate prefixes are dropped case-insensitively.
            ISet<int> keys = new HashSet<int>(boot.OfType<VirtualMachineBootOptionsBootableDiskDevice>().Select(x => x.deviceKey));
            IEnumerable<VmRestoreExtraDisk> selected = keys.Count == 0 ? retained : retained.Where(x => keys.Contains(x.CurrentDeviceKey));
            return selected.Select(x => ControllerPrefix(x) + ":" + x.UnitNumber).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        private static string ControllerPrefix(VmRestoreExtraDisk disk)
        {
            // Matches substrings of the controller type name, with SATA/AHCI checked first. Any
            // unmatched or empty family falls back to scsi.
            string family = (disk.ControllerFamily ?? string.Empty).ToLowerInvariant();
            if (family.Contains("sata") || family.Contains("ahci")) return "sata" + disk.BusNumber;
            if (family.Contains("ide")) return "ide" + disk.BusNumber;
            if (family.Contains("nvme")) return "nvme" + disk.BusNumber;
            return "scsi" + disk.BusNumber;
        }
    }
}
