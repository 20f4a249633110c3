/*
 * Ties a checkpoint to its disk files, keeping both the checkpoint's own name and time and a
 * second name and time from the disk mapping. Unlike SnapshotInfo, its lists are not created here
 * and stay null until assigned.
 */
using System;
using System.Collections.Generic;

namespace WELBELOR.HyperV.Common
{
    public class SnapshotVhdMpping
    {
        public string SnapshotID { get; set; }

        public string Name { get; set; }

        public string DiskMappingSnapshotName { get; set; }

        public DateTime CreationTime { get; set; }

        public DateTime DiskTime { get; set; }

        public List<string> VhdFiles { get; set; }

        public List<string> VhdFileNames { get; set; }

        public bool IsBaseVhdFile { set; get; }

        public bool CanMerge { set; get; }
    }
}
