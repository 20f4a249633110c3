/*
 * Holds plain data about virtual disks. CvDiskInfo carries a disk's name, identifiers, adapter,
 * type, size and bus/unit position. VmDiskDesc carries a disk's naming, path and mode, and derives
 * from that mode whether the disk can be backed up.
 */
using System;
using Vim25Api;

using System.Management;

namespace VMM65
{
   public class CvDiskInfo
    {
        public string DiskName
        {
            get;
            set;
        }

        public string UUID
        {
            get;
            set;
        }

        public int AdapterTypeID
        {
            get;
            set;
        }

        public string AdapterType
        {
            get;
            set;
        }

        public string DiskType
        {
            get;
            set;
        }

        public long Size
        {
            get;
            set;
        }

        public string FreeDiskName
        {
            get;
            set;
        }

        public int BusNumber
        {
            get;
            set;
        }

        public int UnitNumber
        {
            get;
            set;
        }
    }

    public class VmDiskDesc
    {
        public string DiskBaseName
        {
            get;
            set;
        }

        public string DiskMode
        {
            get;
            set;
        }
        public string DiskName
        {
            get;
            set;
        }
        public string DiskPath
        {
            get;
            set;
        }
        public string UUID
        {
            get;
            set;
        }

        public bool CanBackup
        {
            get
            {
                // Every mode other than the two independent ones counts as backupable, including
                // an empty string. DiskMode must be set before this is read, since Equals is
                // called on it.
                return !DiskMode.Equals("independent_persistent") && !DiskMode.Equals("independent_nonpersistent");
            }
        }
    }
}
