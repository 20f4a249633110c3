/*
 * Maps a drive letter to the physical disk behind it through two WMI queries. The
 * logical-disk-to-partition association gives a partition path, and the disk number parsed from
 * that path selects a Win32_DiskDrive row. The model text of that row then decides whether the
 * disk counts as virtual, and any failure along the way yields null.
 */
using System;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace CInvokeHY
{
    internal class DiskChecker
    {
        public static VhdxDiskInfo GetVhdxDiskInfo(string driveLetter)
        {
            try
            {
                // Only a bare letter plus colon, such as "C:", is accepted; "C:\" or null returns
                // null before any query runs.
                if (driveLetter == null || !Regex.IsMatch(driveLetter, @"^[A-Za-z]:$")) return null;
                // 通过关联查询获取磁盘信息
                string query = $"SELECT * FROM Win32_LogicalDiskToPartition WHERE Dependent = 'Win32_LogicalDisk.DeviceID=\"{driveLetter}\"'";
                using (var searcher = new ManagementObjectSearcher(query))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        // Antecedent holds the partition object path, whose text carries the "Disk
                        // #n" number.
                        string partitionPath = obj["Antecedent"]?.ToString();
                        if (!string.IsNullOrEmpty(partitionPath))
                        {
                            // A path without "Disk #n" gives -1; the Index = -1 query then returns
                            // no row, so the method falls through to null.
                            int diskNumber = ExtractDiskNumberFromPath(partitionPath);
                            // 获取对应的物理磁盘信息
                            string diskQuery = $"SELECT * FROM Win32_DiskDrive WHERE Index = {diskNumber}";
                            using (var diskSearcher = new ManagementObjectSearcher(diskQuery))
                            {
                                foreach (ManagementObject diskObj in diskSearcher.Get())
                                {
                                    var info = new VhdxDiskInfo();
                                    info.DiskNumber = diskNumber;
                                    info.Model = diskObj["Model"]?.ToString() ?? "";
                                    // BusType is still at its default here, so the outcome rests
                                    // on the model text; for example, a model of "Microsoft
                                    // Virtual Disk" gives true.
                                    info.IsVhdx = (info.BusType == "File Backed Virtual Disk") ||
                                                info.Model.Contains("Microsoft") ||
                                                info.Model.Contains("Virtual Disk");
                                    // The first matching disk row is returned, and no further
                                    // partitions of the drive are examined.
                                    return info;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // Reached when nothing matched or when a WMI call threw; exceptions are swallowed, so
            // the caller only sees null.
            return null;
        }
        /// <summary>
        /// Example: "Disk #2, Partition #0" yields 2, while a path with no match yields -1.
        /// </summary>
        private static int ExtractDiskNumberFromPath(string path)
        {
            // 从路径中提取磁盘编号
            var match = Regex.Match(path, @"Disk #(\d+)");
            if (match.Success && int.TryParse(match.Groups[1].Value, out int diskNumber))
            {
                return diskNumber;
            }
            return -1;
        }
    }
        /// <summary>
        /// Result record of GetVhdxDiskInfo, holding the disk number, the model and the
        /// virtual-disk verdict.
        /// </summary>
        internal class VhdxDiskInfo
    {
        public int DiskNumber { get; set; }        // 磁盘编号
        public string Model { get; set; }          // 磁盘型号
        public string BusType { get; set; }        // 总线类型
        public bool IsVhdx { get; set; }           // 是否是VHDX磁盘
    }
}
