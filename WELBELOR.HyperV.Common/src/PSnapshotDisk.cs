/*
 * Links a disk path to a checkpoint, naming the checkpoint by string id and name and also by VM
 * and snapshot Guids, with a deleted flag.
 */
using System;

namespace WELBELOR.HyperV.Common
{
    public class PSnapshotDisk
    {
        public string VMCheckpointId { get; set; }

        public string VMCheckpointName { get; set; }

        public string Path { get; set; }

        public Guid VMId { get; set; }

        public Guid VMSnapshotId { get; set; }

        public bool IsDeleted { get; set; }
    }
}
