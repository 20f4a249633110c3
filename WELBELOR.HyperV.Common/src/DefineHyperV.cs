namespace WELBELOR.HyperV.Common
{
    /// <summary>
    /// The values run 0 to 5 with no gaps. TaskStatUnknown is 0, so a field left at its default
    /// reads as unknown.
    /// </summary>
    public enum TaskStatus
    {
        TaskStatUnknown = 0,    // task's status unknown
        TaskStatCreated = 1,    // task already created
        TaskStatPending = 2,    // task pending in queue(for master)
        TaskStatRunning = 3,    // task running (for master/slave proxy)
        TaskStatFinnish = 4,    // task finnished (for master/slave proxy)
        TaskStatCancel  = 5,    // task cancel 
        TaskFaild = 6,          // task failed (a copy worker stops the others)
        // 取消的其他写法
        TaskCanced = TaskStatCancel, Aborting = TaskStatCancel, TASK_CANCEL = TaskStatCancel, ST_CANCEL = TaskStatCancel
    }

    /// <summary>
    /// S3 and ISCSI are written in hex as 4 and 8, and 3 has no member. The enum has no Flags
    /// attribute, and Local is 0, so a bitwise test cannot detect Local.
    /// </summary>
    public enum StoreType: int
    {
        Local   = 0,   // 本地存储
        Remote  = 1,  // 远程存储
        VMHost  = 2,
        S3 = 0x00000004,
        ISCSI = 0x00000008,
        Tape = 0x00000010,
        Unknown = -1,
        // 其他写法：共享/NAS 为远程存储；SAN 与 Shadow（备份到 iSCSI 目标）为 iSCSI
        SMB = Remote, NAS = Remote, Share = Remote,
        SAN = ISCSI, iSCSI = ISCSI, Shadow = ISCSI
    }

    /// <summary>
    /// None is 0, so a default value means no platform is set.
    /// </summary>
    public enum VirutalCategory : int
    {
        None  = 0,
        VMware  = 1,
        HyperV  = 2
    }

    /// <summary>
    /// Original, at 0, is the default, so an unset value means a non-incremental backup.
    /// </summary>
    public enum StorageVersion : int
    {
        /// 非增量备份
        Original = 0,
        /// 增量备份
        VhdxDiff = 1,
        // 旧版（老 Windows Server 的备份目录）与 v2（备份写入 VHDX 镜像）
        V1 = Original, v2 = VhdxDiff
    }

    /// <summary>
    /// AllSnapshots is 0, so the default exports every snapshot.
    /// </summary>
    public enum SnapshotExport :int
    {
        /// 备份包含所有快照
        AllSnapshots    = 0,
        /// 不包含任何快照
        NoSnapshots     = 1,
        /// 指定的快照备份
        OneSnapshot     = 2,
        /// 备份临时快照
        OneSnapshotForBackup = 3
    }
}
