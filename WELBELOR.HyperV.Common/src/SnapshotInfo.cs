/*
 * Describes one checkpoint by id, name, type, time, parent, paths and notes, plus the disk files
 * tied to it. VhdFiles and VhdFileNames start empty and are separate lists, so nothing here keeps
 * them in step.
 */
using System;
using System.Collections.Generic;

namespace WELBELOR.HyperV.Common
{
    public class SnapshotInfo
    {
        public SnapshotInfo()
        {
            VhdFiles = new List<string>();
            VhdFileNames = new List<string>();
        }
        public string SnapshotID { get; set; }
        public string Name { get; set; }
        public string SnapshotType { get; set; }
        public DateTime CreationTime { get; set; }
        public string ParentSnapshotName { get; set; }
        public string ParentSnapshotId { get; set; }
        public string Path { get; set; }
        public string SavePath { get; set; }
        public string Notes { get; set; }
        public bool IsDeleted { get; set; }

        public List<string> VhdFiles { get; set; }

        public List<string> VhdFileNames { get; set; }

        public bool IsBaseVhdFile { set; get; }

        public bool CanMerge { set; get; }
    }
}
