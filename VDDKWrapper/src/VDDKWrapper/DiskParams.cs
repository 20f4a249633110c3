using System.Collections;

namespace VDDKWrapper
{
    /// <summary>
    /// 备份/恢复任务参数 (ARG_VDDK and EXECUTE_PARAM are one record under two names; EXECUTE_PARAM is the
    /// name most callers use, ARG_VDDK the one BackupVMDisks takes).
    /// </summary>
    public class ARG_VDDK
    {
        public int iTaskMode;           //1:备份 2:恢复
        /// <summary>
        /// Run also accepts 4, 5, 7, 8 and 10 for backup. Mode 6 is rejected.
        /// </summary>
        public int iBackupMode;         //1:完整 2:增量 3:差异 9:本地磁盘写入目标虚拟机
        public int iVersion;
        public int iPort;
        public string serverName;
        public string username;
        public string password;
        public string thumbPrint;
        public string vmxSpec;          //"moref=vm-N"
        public string snapSpec;         //快照 moref
        /// <summary>
        /// File names are appended to it directly, so the trailing separator is required.
        /// </summary>
        public string strbackupFile;    //备份点目录, 以 "\" 结尾
        /// <summary>
        /// When set, change.aci is read from here instead. It also needs a trailing separator.
        /// </summary>
        public string strbackupLocalFile;
        public string strbackupUrl;
        public string strbackupUser;
        public string strbackupPW;
        public ArrayList listDisks;         //BACKUP_DISK_PARAM / RESTORE_DISK_PARAM
        /// <summary>
        /// Later points overwrite the areas of earlier ones, so this order decides the result.
        /// </summary>
        public ArrayList listRestoteFiles;  //恢复链上的备份点目录, 完整备份在前
        public ArrayList InstantRestoreFiles;
        /// <summary>
        /// An empty or null des server or VMX falls back to the source values. Null des credentials
        /// fall back too.
        /// </summary>
        public string desServerName;
        public string desUsername;
        public string desPassword;
        public string desThumbPrint;
        public string desVmxSpec;
        public string desSpapSpec;
    }

    public class EXECUTE_PARAM : ARG_VDDK
    {
    }

    public class BACKUP_DISK_PARAM
    {
        public int index;
        public long total_sectors;
        public int changearealength;    //本磁盘在 change.aci 中的变化区数 (0: 整盘)
        public string uuid;
        public string filename;         //源磁盘 "[ds] vm/vm.vmdk"
        /// <summary>
        /// For modes 7 and up this is the target VM's disk. Otherwise, when set, it names the
        /// backup file instead of filename.
        /// </summary>
        public string desname;
        public int adapterType;
        public int diskType;
        public int hwVersion;
        public string newuuid;
        public string newfilename;
        /// <summary>
        /// A value of 0 with an existing backup file writes into that file. Any other value creates
        /// a new disk.
        /// </summary>
        public int create;
    }

    public class RESTORE_DISK_PARAM
    {
        public int index;
        public long total_sectors;
        public int changearealength;
        public string uuid;
        public string filename;         //备份时的源磁盘, 决定备份文件名
        public int adapterType;
        public int diskType;
        public int hwVersion;
        public string newuuid;
        public string newfilename;      //恢复目标磁盘 "[ds] vm/vm.vmdk"
    }

    /// <summary>即时恢复: 一个备份点 (restoreFile) 及其中的磁盘文件 (listDisks).</summary>
    public class InstantRestoreFile
    {
        public string restoreFile;
        public ArrayList listDisks;
        public int samePath;
    }
}
