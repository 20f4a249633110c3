/*
 * Plain property containers for planning a disk backup: a request with the snapshot configuration,
 * validated change extents and backup settings; a per-disk plan item with transfer parameters and
 * changed ranges; and a record for a skipped disk. None of these types has behavior of its own.
 */
using System.Collections;
using System.Collections.Generic;

namespace VMM65
{
    internal sealed class VmBackupDiskPlanRequest
    {
        internal VmSnapshotConfigDocument SnapshotConfig { get; set; }
        /// <summary>
        /// The dictionary values are non-generic ArrayList, which is why System.Collections is
        /// imported alongside the generic namespace.
        /// </summary>
        internal IDictionary<int, ArrayList> ValidatedChangeExtents { get; set; }
        internal bool RequiresFullDiskRead { get; set; }
        internal int BackupMode { get; set; }
        internal string BackupRoot { get; set; }
        internal string VmMor { get; set; }
    }

    internal sealed class VmBackupDiskPlanItem
    {
        internal string ConfigDiskId { get; set; }
        internal VDDKWrapper.BACKUP_DISK_PARAM Transfer { get; set; }
        internal IList<VmBackupChangedRange> Ranges { get; set; }
        internal string RangeSource { get; set; }
        internal bool UsesChangedAreas { get; set; }
        internal string NewDiskName { get; set; }
        internal string OriginalDiskName { get; set; }
    }

    internal sealed class VmBackupChangedRange
    {
        /// <summary>
        /// A range is stored as a start plus a length, not as an end point, and both are 64-bit.
        /// </summary>
        internal long StartSector { get; set; }
        internal long SectorCount { get; set; }
    }

    internal sealed class VmBackupSkippedDiskPlanItem
    {
        internal VmSnapshotDisk SnapshotDisk { get; set; }
        internal VDDKWrapper.BACKUP_DISK_PARAM Transfer { get; set; }
    }
}
