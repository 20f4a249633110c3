using System.Collections.Generic;


namespace VMHelper
{
    /// <summary>
    /// 操作上下文
    /// </summary>
    public class OpContext
    {
        /// <summary>
        /// Lists are created up front so callers can add to them without null checks.
        /// </summary>
        public OpContext()
        {
            DiskKeys = new List<string>();
            Logs = new List<string>();
            Devices = new List<SShDevice>();
            Networks = new List<string>();
        }

        /// <summary>
        /// ip
        /// </summary>
        public string HostIpAddress { get; set; }
        /// <summary>
        /// 用户名
        /// </summary>
        public string UserName { get; set; }
        /// <summary>
        /// 密码
        /// </summary>
        public string Password { get; set; }
        /// <summary>
        /// vm名称
        /// </summary>
        public string VmName { get; set; }
        /// <summary>
        /// vmId
        /// </summary>
        public string VmId { get; set; }
        /// <summary>
        /// 快照id
        /// </summary>
        public string SnapshotId { get; set; }
        /// <summary>
        /// 快照名称
        /// </summary>
        public string SnapshotName { get; set; }
        /// <summary>
        /// 快照描述
        /// </summary>
        public string SnapshotDesc { get; set; }
        /// <summary>
        /// 虚拟机磁盘地址
        /// </summary>
        public List<string> DiskKeys { get; set; }
        /// <summary>
        /// 日志
        /// </summary>
        public List<string> Logs { get; set; }
        /// <summary>
        /// 设备列表
        /// </summary>
        public List<SShDevice> Devices { get; set; }
        /// <summary>
        /// Network entries for the VM, kept as plain strings.
        /// </summary>
        public List<string> Networks { get; set; }
        /// <summary>
        /// 虚拟目录路径
        /// </summary>
        public string VmDir { get; set; }

        /// <summary>
        /// 获取url地址
        /// </summary>
        /// <returns></returns>
        public string GetUrl()
        {
            return "https://" + HostIpAddress;
        }
    }

    /// <summary>
    /// ssh设备
    /// </summary>
    public class SShDevice
    {
        /// <summary>
        /// 控制器类型
        /// </summary>
        public string ControllerType { get; set; }
        /// <summary>
        /// 设备类型
        /// </summary>
        public string DeviceType { get; set; }
        /// <summary>
        /// 总线编号
        /// </summary>
        public int BusNumber { get; set; }
        /// <summary>
        /// 单元编号
        /// </summary>
        public int UnitNumber { get; set; }
        /// <summary>
        /// 虚拟文件路径
        /// </summary>
        public string FileName { get; set; }
        /// <summary>
        /// 设备Id，在网络分配中':x'用来表示配置的设备Id
        /// </summary>
        public int Key { get; set; }
        /// <summary>
        /// Virtual device type for the controller; the lowercase name is kept as stored.
        /// </summary>
        public string virtualDev { get; set; }

        /// <summary>
        /// 是否为新建磁盘
        /// </summary>
        public bool IsNew { get; set; }
        /// <summary>
        /// 如果是新建磁盘，则使用全限定路径代替
        /// </summary>
        public string FileNameNew { get; set; }
        /// <summary>
        /// 控制器前缀
        /// </summary>
        public string CtrlPrefix
        {
            get
            {
                // Controller key, e.g. ControllerType "scsi" with BusNumber 0 gives "scsi0".
                return $"{ControllerType}{BusNumber}";
            }
        }
        /// <summary>
        /// 磁盘前缀
        /// </summary>
        public string DiskPrefix
        {
            get
            {
                // Disk key, e.g. "scsi0" plus UnitNumber 1 gives "scsi0:1".
                return $"{ControllerType}{BusNumber}:{UnitNumber}";
            }
        }
        /// <summary>
        /// 数据存储
        /// </summary>
        public string DataStore { get; set; }

        /// <summary>
        /// 磁盘空间大小
        /// </summary>
        public long DiskSize { get; set; }
        /// <summary>
        /// 磁盘名称
        /// </summary>
        public string DiskName { get; set; }
        /// <summary>
        /// 磁盘格式
        /// </summary>
        public string DiskFormat { get; set; }
        /// <summary>
        /// 磁盘类型
        /// </summary>
        public string DiskType { get; set; }

    }
}
