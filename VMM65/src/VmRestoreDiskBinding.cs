/*
 * Pairs the identifying fields of a planned source disk with the SDK VirtualDisk chosen for it, so
 * later steps can match the two without holding the plan object. Both inputs are required. Missing
 * source strings become empty so consumers can compare them without null checks.
 */
using Vim25Api;

namespace VMM65
{
    /// <summary>SDK disk candidate bound to a planned source identity.</summary>
    internal sealed class VmRestoreDiskBinding
    {
        /// <summary>
        /// Fields are read from source once here, and later changes to that plan object do not
        /// reach the binding.
        /// </summary>
        internal VmRestoreDiskBinding(VmRestoreDiskPlan source, VirtualDisk targetDisk)
        {
            if (source == null) throw new System.ArgumentNullException("source");
            TargetDisk = targetDisk == null ? throw new System.ArgumentNullException("targetDisk") : targetDisk;
            LogicalId = source.LogicalId;
            SourceDeviceKey = source.SourceDeviceKey;
            SourceUuid = source.SourceUuid ?? string.Empty;
            SourcePath = source.SourcePath ?? string.Empty;
            SourceControllerLogicalId = source.SourceControllerLogicalId ?? string.Empty;
            SourceUnitNumber = source.SourceUnitNumber;
        }

        internal string LogicalId { get; private set; }
        internal int SourceDeviceKey { get; private set; }
        internal string SourceUuid { get; private set; }
        internal string SourcePath { get; private set; }
        internal string SourceControllerLogicalId { get; private set; }
        internal int SourceUnitNumber { get; private set; }
        internal VirtualDisk TargetDisk { get; private set; }
    }
}
