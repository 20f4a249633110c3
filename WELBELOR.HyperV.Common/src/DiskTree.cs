/*
 * Node of a disk tree: a disk and its path, its parent and children by name and path, a level,
 * snapshot ID, name and time, and a length.
 */
using System;
using System.Collections.Generic;

namespace WELBELOR.HyperV.Common
{
    public class DiskTree
    {
        public string DiskName { get; set; }
        public string Path { get; set; }
        public string ParentDiskName { get; set; }
        public string ParentPath { get; set; }
        public  List<string> ChildDisks { get; set; }
        public List<string> ChildPaths{ get; set; }

        public int Level { get; set; }

        public string SnapshotId { get; set; }

        public string SnapshotName { get; set; }

        public long Length { get; set; }

        public DateTime SnapshotTime { get; set; }
       
    }
}
