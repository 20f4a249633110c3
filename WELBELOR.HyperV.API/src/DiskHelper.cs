using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using WELBELOR.HyperV.Common;

namespace WELBELOR.HyperV.API
{
    /// <summary>
    /// Free space checks before data is written: a drive of the Hyper-V host (Win32_LogicalDisk) or a folder
    /// reached from this machine.
    /// </summary>
    public class DiskHelper
    {
        private HyperVManager mgr;

        public DiskHelper(HyperVManager mgr)
        {
            this.mgr = mgr;
        }

        /// <summary>
        /// 0 when the drive has room for the bytes. With a drive letter that drive is checked; without one the
        /// host's default virtual machine folder is taken when its drive has room, else the drive with the most
        /// free space, and vm.ExportPath is set to it.
        /// </summary>
        public int CheckDiskSpace(VmMachineInfo vm, ManagementScope win32, double bytes, List<string> logs, string driveLetter = null)
        {
            List<HardDiskPartition> disks = WmiHelper.Instance.GetDiskListInfo(win32, false);
            if (!string.IsNullOrEmpty(driveLetter))
            {
                var disk = disks.FirstOrDefault(d => d.PartitionName.StartsWith(driveLetter + ":", StringComparison.OrdinalIgnoreCase));
                // a folder named by a path without a drive letter: the file system it is on
                double free = disk != null ? disk.FreeSpace : (Path.IsPathRooted(driveLetter) ? new DriveInfo(driveLetter).AvailableFreeSpace : 0);
                logs.Add(string.Format("check disk space: drive {0}, free {1}, need {2}", driveLetter, free, bytes));
                return free > bytes ? (int)ErrCodes.Success : (int)ErrCodes.StoreSpaceNotEnough;
            }
            PSHost host = mgr.GetVMHost();
            if (host != null && !string.IsNullOrEmpty(host.VirtualMachinePath))
            {
                string root = host.VirtualMachinePath.Substring(0, 1);
                if (CheckDiskSpace(vm, win32, bytes, logs, root) == (int)ErrCodes.Success)
                {
                    vm.ExportPath = host.VirtualMachinePath;
                    return (int)ErrCodes.Success;
                }
            }
            var best = disks.OrderByDescending(d => d.FreeSpace).FirstOrDefault();
            if (best == null || best.FreeSpace <= bytes)
            {
                logs.Add("check disk space: no drive has " + bytes + " bytes free");
                return (int)ErrCodes.StoreSpaceNotEnough;
            }
            vm.ExportPath = best.PartitionName + "\\" + Constants.FN_Restore;
            return (int)ErrCodes.Success;
        }

        /// <summary>Free bytes of the file system holding the folder (0 when it cannot be read, e.g. a share).</summary>
        public double CheckNetworkPathSpace(string path)
        {
            try
            {
                return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))).AvailableFreeSpace;
            }
            catch (Exception)
            {
                return 0;
            }
        }

    }
}
