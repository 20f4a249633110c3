/*
 * Data holders for restore disk planning: an inventory of a VM's disks and boot order, a plan of
 * extra and retained disks with counts and diagnostics, and result wrappers for that plan and for
 * cleanup. FromConfig hands the VM configuration to VmRestoreDiskInventoryAdapter, which builds
 * the inventory. The result types are created only through their static Succeeded and Failed
 * methods.
 */
using System.Collections.Generic;
using Vim25Api;

namespace VMM65
{
    internal sealed class VmRestoreDiskInventoryItem
    {
        internal string LogicalId { get; set; }
        internal int DeviceKey { get; set; }
        internal string Uuid { get; set; }
        internal string BackingObjectId { get; set; }
        internal string DescriptorPath { get; set; }
        internal string ControllerFamily { get; set; }
        internal int BusNumber { get; set; }
        internal int UnitNumber { get; set; }
        internal long CapacityInBytes { get; set; }
        internal VmRestoreDiskBackingKind BackingKind { get; set; }
        internal string DiskMode { get; set; }
        internal string Sharing { get; set; }
    }

    internal sealed class VmRestoreBootInventoryItem
    {
        internal string Kind { get; set; }
        internal int DeviceKey { get; set; }
    }

    internal sealed class VmRestoreDiskInventory
    {
        /// <summary>
        /// Both lists start empty and non-null so callers can add to them directly;
        /// SourceBootOptions stays null until assigned.
        /// </summary>
        internal VmRestoreDiskInventory()
        {
            Disks = new List<VmRestoreDiskInventoryItem>();
            BootOrder = new List<VmRestoreBootInventoryItem>();
        }

        internal IList<VmRestoreDiskInventoryItem> Disks { get; private set; }
        internal IList<VmRestoreBootInventoryItem> BootOrder { get; private set; }
        internal VirtualMachineBootOptions SourceBootOptions { get; set; }

        internal static VmRestoreDiskInventory FromConfig(
            VirtualMachineConfigInfo config)
        {
            return VmRestoreDiskInventoryAdapter.FromConfig(config);
        }
    }

    /// <summary>
    /// Carries the same disk facts as an inventory item, but with the device key named
    /// CurrentDeviceKey and a nullable DeleteBackingAfterDetach that stays null unless set.
    /// </summary>
    internal sealed class VmRestoreExtraDisk
    {
        internal string LogicalId { get; set; }
        internal int CurrentDeviceKey { get; set; }
        internal string Uuid { get; set; }
        internal string BackingObjectId { get; set; }
        internal string DescriptorPath { get; set; }
        internal string ControllerFamily { get; set; }
        internal int BusNumber { get; set; }
        internal int UnitNumber { get; set; }
        internal long CapacityInBytes { get; set; }
        internal VmRestoreDiskBackingKind BackingKind { get; set; }
        internal string DiskMode { get; set; }
        internal string Sharing { get; set; }
        internal bool? DeleteBackingAfterDetach { get; set; }
    }

    internal sealed class VmRestoreExtraDiskPlan
    {
        /// <summary>
        /// All three lists start empty so the planner can add to them without null checks. The
        /// counts default to zero and DesiredBootOptions to null.
        /// </summary>
        internal VmRestoreExtraDiskPlan()
        {
            ExtraDisks = new List<VmRestoreExtraDisk>();
            RetainedDisks = new List<VmRestoreExtraDisk>();
            Diagnostics = new List<string>();
        }

        internal IList<VmRestoreExtraDisk> ExtraDisks { get; private set; }
        internal IList<VmRestoreExtraDisk> RetainedDisks { get; private set; }
        internal int RequiredDiskCount { get; set; }
        internal int MissingRequiredDiskCount { get; set; }
        internal VirtualMachineBootOptions DesiredBootOptions { get; set; }
        internal IList<string> Diagnostics { get; private set; }
    }

    internal sealed class VmRestoreExtraDiskPlanResult
    {
        private VmRestoreExtraDiskPlanResult(
            bool success,
            VmRestoreExtraDiskPlan plan,
            IList<string> diagnostics)
        {
            Success = success;
            Plan = plan;
            // Null diagnostics become an empty list, so Diagnostics is never null.
            Diagnostics = diagnostics ?? new List<string>();
        }

        internal bool Success { get; private set; }
        internal VmRestoreExtraDiskPlan Plan { get; private set; }
        internal IList<string> Diagnostics { get; private set; }

        internal static VmRestoreExtraDiskPlanResult Succeeded(
            VmRestoreExtraDiskPlan plan)
        {
            // A successful result shares the plan's own Diagnostics list rather than a copy, so
            // entries added to the plan later also appear here.
            return new VmRestoreExtraDiskPlanResult(
                true,
                plan,
                plan == null ? new List<string>() : plan.Diagnostics);
        }

        internal static VmRestoreExtraDiskPlanResult Failed(
            IList<string> diagnostics)
        {
            // A failed result carries no plan; only its diagnostics explain the failure.
            return new VmRestoreExtraDiskPlanResult(false, null, diagnostics);
        }
    }

    internal sealed class VmRestoreExtraDiskCleanupResult
    {
        private VmRestoreExtraDiskCleanupResult(
            bool success,
            string errorCode,
            string errorMessage)
        {
            Success = success;
            ErrorCode = errorCode ?? string.Empty;
            ErrorMessage = errorMessage ?? string.Empty;
        }

        internal bool Success { get; private set; }
        internal string ErrorCode { get; private set; }
        internal string ErrorMessage { get; private set; }

        internal static VmRestoreExtraDiskCleanupResult Succeeded()
        {
            return new VmRestoreExtraDiskCleanupResult(true, string.Empty, string.Empty);
        }

        internal static VmRestoreExtraDiskCleanupResult Failed(
            string errorCode,
            string errorMessage)
        {
            // Only the failure message passes through EsxiBackupControlSanitizer.Sanitize before
            // it is stored; the error code is kept as given.
            return new VmRestoreExtraDiskCleanupResult(
                false,
                errorCode,
                EsxiBackupControlSanitizer.Sanitize(errorMessage));
        }
    }
}
