using System;
using System.Runtime.InteropServices;

namespace VMHelper
{
    #region 必要枚举或常量等声明
    //枚举类型声明

    /// <summary>
    /// 支持的浏览器类型
    /// </summary>
    [ComVisible(true)]
    public enum BrowserType : int
    {
        /// <summary>
        /// 默认
        /// </summary>
        [ComVisible(true)]
        Default = 0,

        /// <summary>
        /// IE
        /// </summary>
        [ComVisible(true)]
        IE = 1,

        /// <summary>
        /// Google
        /// </summary>
        [ComVisible(true)]
        Google = 2,

        /// <summary>
        /// Firefox
        /// </summary>
        [ComVisible(true)]
        Firefox = 3,

        /// <summary>
        /// Edge
        /// </summary>
        [ComVisible(true)]
        Edge = 4,

        /// <summary>
        /// Chrome 360
        /// </summary>
        [ComVisible(true)]
        Chrome360 = 5
    }

    #endregion 必要枚举或常量等声明

    #region 接口声明

    /// <summary>
    /// 对应官网v3.0，新增cvagent代理端快照相关的控制接口
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IAmEsxiWeb
    {
        /// <summary>
        /// 创建快照
        /// </summary>
        /// <param name="opContext">操作上下文。v3.0新增：主要包含操作过程中生成的日志相关信息</param>
        /// <returns>返回操作是否成功，以及快照返回信息中的任务id</returns>
        Tuple<bool, string> CreateSnapshot(OpContext opContext);

        /// <summary>
        /// 回滚快照
        /// </summary>
        /// <param name="opContext">操作上下文。v3.0新增：主要包含操作过程中生成的日志相关信息</param>
        /// <returns>Item1是操作成功或失败，Item2是异常信息</returns>
        Tuple<bool, string> RemoveSnapshot(OpContext opContext);

        /// <summary>
        /// 开启CBT
        /// </summary>
        /// <param name="opContext">操作上下文。v3.0新增：主要包含操作过程中生成的日志相关信息</param>
        /// <returns>Item1是操作结果码，Item2是操作结果msg</returns>
        Tuple<int, string> OpenCBT(OpContext opContext);

        /// <summary>
        /// 给虚拟机配置文件中添加字段或替换字段
        /// </summary>
        /// <param name="opContext">操作上下文。v3.0新增：主要包含操作过程中生成的日志相关信息</param>
        /// <param name="keyName">配置参数名字</param>
        /// <param name="keyValue">配置参数值</param>
        /// <returns>Item1是操作结果码，Item2是操作结果msg</returns>
        Tuple<int, string> AddConfig(OpContext opContext, string keyName, string keyValue);

        /// <summary>
        /// 关闭虚拟机操作
        /// </summary>
        /// <returns>Item1是操作结果码，Item2是操作结果msg</returns>
        Tuple<int, string> CloseVM(string vmid, string vmName);

        /// <summary>
        /// 下载配置操作
        /// </summary>
        /// <returns>Item1是操作结果码，Item2是操作结果msg</returns>
        Tuple<int, string> DownloadConfig(string vmid, string vmName, string outFile = "");

        /// <summary>
        /// 上传配置操作
        /// </summary>
        /// <returns>Item1是操作结果码，Item2是操作结果msg</returns>
        Tuple<int, string> UploadConfig(string vmid, string vmName, string cfgFileName);

        /// <summary>
        /// 创建一台虚拟机
        /// </summary>
        /// <param name="opContext">操作上下文。v3.0新增：主要包含操作过程中生成的日志相关信息</param>
        /// <param name="cfgFileName">配置文件(纯文件名字，不包含路径)</param>
        /// <returns>Item1是操作结果码，Item2是操作结果msg（若操作成功则是创建的虚拟机的id）</returns>
        Tuple<int, string> CreateVM(OpContext opContext, string cfgFileName);

        /// <summary>
        /// 移除一台虚拟机(需要虚拟机处于关机状态)
        /// </summary>
        /// <returns>Item1是操作结果码，Item2是操作结果msg</returns>
        Tuple<int, string> RemoveVM(string vmid);

        /// <summary>
        /// 添加磁盘
        /// </summary>
        /// <param name="ctx">添加磁盘的相关信息</param>
        /// <returns>Item1是操作结果码，Item2是操作结果msg</returns>
        Tuple<int, string> AddDisk(OpContext ctx);

        /// <summary>
        /// 断开连接操作
        /// </summary>
        void Close();

        /// <summary>
        /// 注册虚拟机
        /// </summary>
        /// <param name="cfgPath">完整的配置文件路径</param>
        /// <returns>Item1是操作结果码，Item2是操作结果msg</returns>
        Tuple<long, string> RegisterVM(string cfgPath);

        /// <summary>
        /// 反注册虚拟机
        /// </summary>
        /// <returns>Item1是操作结果码，Item2是操作结果msg</returns>
        Tuple<int, string> UnregisterVM(string vmId);

        /// <summary>
        /// 重命名目录或文件
        /// </summary>
        /// <param name="srcPath">需重命名的源目录/文件路径</param>
        /// <param name="destPath">目标目录/文件路径</param>
        /// <returns>Item1是操作结果码，Item2是操作结果msg</returns>
        Tuple<int, string> Rename(string srcPath, string destPath);

        /// <summary>
        /// 返回日志
        /// </summary>
        System.Collections.Generic.List<string> Logs { get; }

        /// <summary>
        /// 创建磁盘(NFS共享存储)
        /// </summary>
        /// <param name="pa">磁盘文件所在的目录路径(相对路径，例如：vmdisk/vmdisk.vmdk)</param>
        /// <param name="dt">磁盘类型，例如：thin/thick/thick2GB/thick10MB (厚格式，每个磁盘文件最大2GB)</param>
        /// <param name="st">厂商类型，例如：buslogic/lsilogic/ide/pvscsi</param>
        /// <param name="size">磁盘容量大小(以字节为单位)</param>
        /// <returns>Item1是操作结果码，Item2是操作结果msg</returns>
        Tuple<int, string> CreateDisk(string pa, string dt, string st, long size);

        /// <summary>
        /// 挂载nfs共享存储
        /// </summary>
        /// <param name="nfsServer">共享的nfs服务地址(例如：203.0.113.22)</param>
        /// <param name="nfsFolder">共享的nfs目录(例如：/nfsfolder)</param>
        /// <param name="nfsStoreName">esxi系统挂载到的目录名字(指定一个任意的目录名字，例如：nfsstore01)</param>
        /// <param name="isNfs3">是否为NFS 3 版本</param>
        /// <param name="userName">kerberos认证的用户名，非kerberos认证则默认空</param>
        /// <param name="pwd">kerberos认证的密码，非kerberos认证则默认空</param>
        /// <returns>Item1是操作结果码，Item2是操作结果msg</returns>
        Tuple<int, string> MountNfsToDatastore(string nfsServer, string nfsFolder, string nfsStoreName, bool isNfs3 = true, string userName = "", string pwd = "");

        /// <summary>
        /// 删除共享存储
        /// </summary>
        /// <param name="datastoreName">mount共享存储时指定的目录NFS共享存储</param>
        /// <returns>Item1是操作结果码，Item2是操作结果msg</returns>
        Tuple<int, string> RemoveNFSDatastore(string datastoreName);

        /// <summary>
        /// 开启虚拟机
        /// </summary>
        /// <param name="vmid">打开的虚拟机id</param>
        /// <param name="vmName">打开的虚拟机名字</param>
        /// <returns>Item1是操作结果码，Item2是操作结果msg</returns>
        Tuple<int, string> PowerOnVM(string vmid, string vmName);

        /// <summary>
        /// 加载并刷新虚拟机配置
        /// </summary>
        /// <returns>Item1是操作结果码，Item2是操作结果msg</returns>
        Tuple<int, string> ReloadConfig(string vmid);

        /// <summary>
        /// 创建文件夹
        /// </summary>
        /// <param name="folderName">文件夹名字，格式为"[fff] folder"</param>
        Tuple<int, string> CreateFolder(string folderName);

        /// <summary>
        /// 删除文件夹
        /// </summary>
        /// <param name="folderFullPath">文件夹完整路径</param>
        /// <returns>Item1是操作结果码，Item2是操作结果msg</returns>
        Tuple<int, string> DeleteFolder(string folderFullPath);
        /// <summary>
        /// Adds the given free disks to an existing VM in one call. Unlike the other members, it
        /// has no summary comment.
        /// </summary>
        Tuple<int, String> AddDiskForVM(string vmId, System.Collections.Generic.List<FreeDiskInfo> addInfos);
        /// <summary>
        /// Returns a result code and message, like the other operations.
        /// </summary>
        Tuple<int, String> ScanVmfs();
        /// <summary>
        /// 复制文件
        /// </summary>
        Tuple<int, string> CopyFile(string src, string dst);
    }

    #endregion 接口声明

}
