/*
 * Reads logical drive information through WMI and turns it into HardDiskPartition objects.
 * GetDiskListInfo builds a scope for the local root\cimv2 namespace with GetScope and runs a
 * Win32_LogicalDisk query through WmiQuery. It then copies the free space, size, device ID and
 * volume name of each matching drive into a list. WmiQuery chooses how to build its searcher from
 * the scope it is given and hands the result collection back to the caller, which owns and
 * disposes it. A single shared instance is reached through Instance.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace ISCSIService
{
    public class WmiHelper
    {
        /// <summary>
        /// WMI namespace paths passed to GetScope; GetDiskListInfo uses only the cimv2 one.
        /// </summary>
        internal static readonly string NAMESPACE_CIMV2 = @"root\cimv2";
        internal static readonly string NAMESPACE_HYPER_V1 = @"root\virtualization";
        internal static readonly string NAMESPACE_HYPER_V2 = @"root\virtualization\v2";

        private static object lockObj = new object();
        private static WmiHelper instance = null;

        /// <summary>
        /// The outer null test avoids the lock once the instance exists, and the inner test keeps
        /// two racing threads from each creating an instance.
        /// </summary>
        public static WmiHelper Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (lockObj)
                    {
                        if (instance == null)
                        {
                            instance = new WmiHelper();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Private, so Instance is the only way to obtain a WmiHelper.
        /// </summary>
        private WmiHelper()
        {
        }

        internal ManagementScope GetScope(string wmiNamespace)
        {
            // The scope always names localhost, so WmiQuery takes its localhost branch for every
            // scope made here.
            return new ManagementScope(@"\\localhost\" + wmiNamespace);
        }

        /// <summary>
        /// Returns an empty list when the query yields no rows or no matching drive types.
        /// </summary>
        public List<HardDiskPartition> GetDiskListInfo(bool includeNetwork = false)
        {
            List<HardDiskPartition> list = new List<HardDiskPartition>();
            ManagementScope scope = this.GetScope(NAMESPACE_CIMV2);

            using (ManagementObjectCollection queryResult = this.WmiQuery(scope, "select * from win32_logicaldisk"))
            {
                if (queryResult != null && queryResult.Count > 0)
                {
                    foreach (ManagementObject mo in queryResult)
                    {
                        // Convert.ToInt32 turns a null DriveType into 0, which falls to the
                        // default branch and is skipped.
                        switch (Convert.ToInt32(mo["DriveType"]))
                        {
                            // In Win32_LogicalDisk, type 2 is a removable drive and type 3 a local
                            // disk; both are always listed.
                            case 2:
                            case 3:
                                {
                                    HardDiskPartition info = new HardDiskPartition();
                                    info.FreeSpace = Convert.ToDouble(mo["FreeSpace"]);
                                    info.SumSpace = Convert.ToDouble(mo["Size"]);
                                    info.PartitionName = mo["DeviceID"] == null ? "" : mo["DeviceID"].ToString();
                                    info.VolumeName = mo["VolumeName"] == null ? "" : mo["VolumeName"].ToString();
                                    list.Add(info);
                                    break;
                                }
                            default:
                                // Type 4, a network drive, is added only when includeNetwork is
                                // true; every other type is left out.
                                if (includeNetwork && Convert.ToInt32(mo["DriveType"]) == 4)
                                {
                                    HardDiskPartition info = new HardDiskPartition();
                                    info.FreeSpace = Convert.ToDouble(mo["FreeSpace"]);
                                    info.SumSpace = Convert.ToDouble(mo["Size"]);
                                    info.PartitionName = mo["DeviceID"] == null ? "" : mo["DeviceID"].ToString();
                                    info.VolumeName = mo["VolumeName"] == null ? "" : mo["VolumeName"].ToString();
                                    list.Add(info);
                                }
                                break;
                        }
                    }
                }
            }

            return list;
        }

        internal ManagementObjectCollection WmiQuery(ManagementScope scope, string query)
        {
            ManagementObjectCollection queryResult = null;
            ObjectQuery objectQuery = new ObjectQuery(query);

            // With no scope, the searcher uses the default WMI namespace of the local machine.
            if (scope == null)
            {
                using (ManagementObjectSearcher objectSearcher = new ManagementObjectSearcher(objectQuery))
                {
                    queryResult = objectSearcher.Get();
                    objectSearcher.Dispose();
                }
            }
            else if (scope.Path.Server == "localhost")
            {
                // For a localhost scope, the searcher is built from the path string instead of the
                // scope object, so no explicit Connect call is made.
                using (ManagementObjectSearcher objectSearcher = new ManagementObjectSearcher(scope.Path.Path, query))
                {
                    queryResult = objectSearcher.Get();
                    objectSearcher.Dispose();
                }
            }
            else
            {
                // Any other server gets an explicit Connect before the query, so connection errors
                // surface here as exceptions.
                scope.Connect();
                using (ManagementObjectSearcher objectSearcher = new ManagementObjectSearcher(scope, objectQuery))
                {
                    queryResult = objectSearcher.Get();
                    objectSearcher.Dispose();
                }
            }

            // The collection outlives the disposed searcher; the caller must dispose it, as
            // GetDiskListInfo does with using.
            return queryResult;
        }
    }
    
    public class HardDiskPartition
    {
        /// <summary>
        /// Free bytes on the drive, from the FreeSpace property.
        /// </summary>
        public double FreeSpace { get; set; }

        /// <summary>
        /// Total size in bytes, from the Size property.
        /// </summary>
        public double SumSpace { get; set; }

        public string PartitionName { get; set; }

        public string VolumeName { get; set; }
    }
}
