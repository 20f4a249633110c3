/*
 * Carries a VM's disk drives, its snapshots and the last snapshot, along with a success flag, an
 * error code and an error message.
 */
using WELBELOR.HyperV.Common;
using System.Collections.Generic;

namespace WELBELOR.HyperV.API
{
    public class SnapshotStruct
    {
        public List<PSHardDiskDrive> DiskInfos { get; set; }
        public List<SnapshotInfo> Snapshots { get; set; }
        public SnapshotInfo LastSnapshot { get; set; }

        public bool Success { get; set; }

        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }
}
