/*
 * Flat record of one VM checkpoint: its identity and parent, creation time, path, memory and
 * processor settings, size of system files and version. ParentSnapshotId and ParentSnapshotName
 * link each checkpoint to its parent. Because ParentSnapshotId is a Guid, it holds Guid.Empty
 * rather than null when unset.
 */
using System;

namespace WELBELOR.HyperV.Common
{
    public class PSSnapShot
    {
        public string ComputerName { get; set; }

        public DateTime CreationTime { get; set; }

        public bool DynamicMemoryEnabled { get; set; }

        public int Generation { get; set; }

        public Guid Id { get; set; }

        public bool IsClustered { get; set; }

        public bool IsDeleted { get; set; }

        public long MemoryMaximum { get; set; }

        public long MemoryMinimum { get; set; }

        public long MemoryStartup { get; set; }

        public string Name { get; set; }

        public string Notes { get; set; }

        public Guid ParentSnapshotId { get; set; }

        public string ParentSnapshotName { get; set; }

        public string Path { get; set; }
        /// <summary>
        /// Core numbser
        /// </summary>
        public long ProcessorCount { get; set; }

        public long SizeOfSystemFiles { get; set; }

        public string Version { get; set; }

        public Guid VMId { get; set; }

        public string VMName { get; set; }
    }
}
