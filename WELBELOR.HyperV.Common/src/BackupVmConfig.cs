/*
 * Plain data holders for a virtual machine's saved configuration and for the hosts, storage, disk
 * partitions, adapters and hypervisor around it. HypervisorInfo is the class with behaviour: on
 * first request it builds a single BackupContext from its own path and credentials, and hands that
 * one out from then on. HypervisorInfo and CenterInfo each decide whether they point at the local
 * machine by matching loopback names. Constructors that create empty lists or arrays let callers
 * add items without null checks.
 */
using System;
using System.Collections.Generic;

namespace WELBELOR.HyperV.Common
{
    public class BackupVmConfig
    {
        /// <summary>
        /// All five lists start empty, so a new config can be appended to at once; only a later
        /// assignment can make one of them null.
        /// </summary>
        public BackupVmConfig()
        {
            DiskInfos = new List<VmVHDisk>();
            DiskChains = new List<DiskChain>();
            DiskTrees = new List<DiskTree>();
            ChangeIds = new List<DiskChanged>();
            UserSNDisks = new List<string>();
        }

        public string ConfigurationLocation { set; get; }

        public int Generation { set; get; }

        public Guid VMId { set; get; }

        public long MemoryAssigned { set; get; }

        public long MemoryMaximum { set; get; }

        public long MemoryStartup { set; get; }

        public long ProcessorCount { set; get; }

        public string SnapshotFileLocation { set; get; }

        public string SwitchName { set; get; }
        public List<VmVHDisk> DiskInfos { set; get; }

        public List<DiskChain> DiskChains { set; get; }

        public List<DiskTree> DiskTrees { set; get; }

        public bool ConvertVHD { set; get; }

        public bool StorageVHD { set; get; }

        public List<DiskChanged> ChangeIds { get; set; }

        public bool MergeVHD { get; set; }

        public List<string> UserSNDisks { get; set; }

        public string BackupType { get; set; }
    }

    public class BaseInfo
    {
        public string Name { get; set; }

        public string UUID { get; set; }
    }

    public class CenterInfo : BaseInfo
    {
        /// <summary>
        /// Storages starts empty, so storage entries can be added without a null check.
        /// </summary>
        public CenterInfo()
        {
            Storages = new List<HostStorage>();
        }
        public CenterInfo ObjCenter { get; set; }

        public string IPAddress { get; set; }

        public string UserName { set; get; }

        public string Password { set; get; }

        public string OSVersion { get; set; }

        public string OSDescription { get; set; }

        public HypervisorInfo Hypervisor { get; set; }

        public List<HostStorage> Storages { get; set; }

        /// <summary>
        /// True when the center's own address or its hypervisor's address is a loopback name, and
        /// "LocalHost" also matches through ToLower. IPAddress must be non-null. Hypervisor and its
        /// address are read only when IPAddress is not loopback, and must then be non-null too.
        /// </summary>
        public bool IsLocal()
        {
            return IPAddress.ToLower() == "localhost" || IPAddress.ToLower() == "127.0.0.1" ||
                Hypervisor.IpAddress.ToLower() == "localhost" || Hypervisor.IpAddress == "127.0.0.1";

        }
    }

    public class HostStorage
    {
        public string StorageName { set; get; }

        public string StoragePath { set; get; }

        public long SizeTotal { set; get; }

        public long SizeUsed { set; get; }

    }

    public class PSDiskPartInfo
    {
        /// <summary>
        /// AccessPaths starts as an empty array rather than null, so a partition with no access
        /// path can be enumerated directly.
        /// </summary>
        public PSDiskPartInfo()
        {
            this.AccessPaths = new string[0];
        }

        public int DiskNumber { get; set; }

        public int PartitionNumber { get; set; }

        public string[] AccessPaths { get; set; }

        public bool IsOffline { get; set; }
    }

    public class HostInfo : BaseInfo
    {

        public CenterInfo ObjCenter { get; set; }


        public HostInfo ObjHost { get; set; }


        public string IPAddress { get; set; }

        public bool dhcp { get; set; }

        public string SubnetMask { get; set; }

        public string OSVersion { get; set; }

        public string OSName { get; set; }

        public string OSCaption { get; set; }

    }

    public class PSCpu
    {
        public int Count { get; set; }

        public Guid VMId { get; set; }

    }

    public class PSMemory
    {
        public long Startup { get; set; }

        public Guid VMId { get; set; }
    }

    public class PSNetworkAdapter
    {
        public string SwitchName { get; set; }

        public string MacAddress { get; set; }

        public string[] IPAddresses { get; set; }

        public Guid VMId { get; set; }
    }

    public class HypervisorInfo
    {
        /// <summary>
        /// Backing field shared by BackupSet and GetBackupParameter; once either one sets it,
        /// GetBackupParameter returns that instance unchanged.
        /// </summary>
        private BackupContext _set;

        public string UUID { get; set; }

        public string Name { get; set; }

        public string ComputerName { get; set; }

        public string IpAddress { get; set; }

        public int Port { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public VirutalCategory VirutalCategory { get; set; }

        public int VirtualCategoryValue { get; set; }

        public bool HostByOS { get; set; }

        public BackupContext BackupSet
        {
            get
            {
                return _set;
            }
            set
            {
                _set = value;
            }
        }
        /// <summary>
        /// Builds the context lazily on the first call, copying the current BackupPath (C:\Export
        /// if none was set), a VMHost store type and the credentials. Later calls return the same
        /// object, so changing BackupPath or the credentials after the first call does not reach
        /// it.
        /// </summary>
        public BackupContext GetBackupParameter()
        {
            if (_set == null)
            {
                _set = new BackupContext()
                {
                    BackupPath = this.BackupPath,
                    StoreType = StoreType.VMHost,
                    UserName = this.UserName,
                    Password = this.Password

                };
            }

            return _set;

        }

        private string _backupPath = "";
        public string BackupPath
        {
            get
            {
                // Null and empty both fall back to the default, so assigning "" resets the path.
                // For example, setting "D:\Backups" returns "D:\Backups", while setting null
                // returns C:\Export.
                if (string.IsNullOrEmpty(_backupPath))
                    return "C:\\Export";
                else
                    return _backupPath;
            }
            set
            {
                _backupPath = value;
            }
        }

        public string GetConnectString()
        {
            return string.Format("{0},{1},{2}", this.IpAddress, this.UserName, this.Password);
        }

        public bool IsLocal()
        {
            return (this.IpAddress.ToLower() == "localhost" || this.IpAddress == "127.0.0.1");
        }
    }
}
