/*
 * Error codes for backup, restore and migration work are gathered in one enum. Its primary members
 * pair each number with an English message in a Description attribute. The primary names carry the
 * number itself, as Err, Res or Common plus digits. A second block gives many alias names that
 * share those values, so code written against different names still yields the same number. Any
 * two names of one code compare equal, and converting to int gives the number directly, for
 * example (int)ErrCodes.TaskCancel is 4051.
 */
namespace WELBELOR.HyperV.Common
{
    using System.ComponentModel;

    ///定义具体错误码
    public enum ErrCodes
    {
        /// <summary>
        /// The Description text is metadata on this field, not part of the value. Reading it needs
        /// reflection on the enum field, and a caller that only has the number must first find a
        /// member with that value.
        /// </summary>
        [Description("The VM does not exist.")]
        Err4005 = 4005,

        ///创建备份目录失败
        [Description("Create backup directory failed.")]
        Err4007 = 4007,

        ///进行ISCSI备份磁盘时，获取获取检查点中与指定磁盘文件查找时出错
        [Description("Process iSCSI directory failed.")]
        Err4008 = 4008,

        ///创建快照失败
        [Description("Create Snapshot failed.")]
        Err4009 = 4009,

        /// <summary>
        /// Err4010 is also the value of the alias SrcFileNotFound further down, so a missing source
        /// file reports this disk read message.
        /// </summary>
        [Description("Read VM disk failed.")]
        Err4010 = 4010,

        [Description("Get VM snapshot failed.")]
        Err4011 = 4011,

        [Description("Rename snapshot failed.")]
        Err4012 = 4012,

        /// <summary>
        /// Err4013 covers the disk info record and Err4014 the disk tree record; both messages
        /// describe a failure after the backup itself has succeeded.
        /// </summary>
        [Description("After backup success.record vm disk info to file failed.")]
        Err4013 = 4013,

        [Description("After backup success.record VM current disk tree to file failed.")]
        Err4014 = 4014,

        /// <summary>
        /// Err4017 and Err4025 both describe an unknown failure; only the number tells them apart,
        /// 4025 being the incremental backup case.
        /// </summary>
        [Description("Execute backup failed,Unknown reason.")]
        Err4017 = 4017,

        [Description("Mount disk failed.")]
        Err4018 = 4018,

        /// 创建增量备份文件失败
        [Description("Create difference backup file failed.")]
        Err4019 = 4019,

        /// 创建ISCSI目标失败
        [Description("Create iSCSI target failed.")]
        Err4020 = 4020,

        /// 获取磁盘及父磁盘信息失败
        [Description("Get disk or parent disk info failed.")]
        Err4021 = 4021,

        /// 获取磁盘父子链失败
        [Description("Get disk file chain failed.")]
        Err4022 = 4022,

        /// 获取当前VM的磁盘树失败
        [Description("Read current disk tree of VM from local db failed.")]
        Err4023 = 4023,


        /// <summary>
        /// Err4024 and Err4033 carry near-identical messages for removing an iSCSI target. The
        /// second adds unknown reason, so code that checks for one will not match the other.
        /// </summary>
        [Description("Remove iSCSI target failed.")]
        Err4024 = 4024,

        /// 执行增量备份时失败失败
        [Description("Performing incremental backup failed for unknown reason.")]
        Err4025 = 4025,

        /// 执行RPC回调方法失败
        [Description("Failed to call RPC callback method.")]
        Err4026 = 4026,


        /// 在备份及恢复中，任务初始化失败
        [Description("Initialization task failed during backup or restore.")]
        Err4027 = 4027,

        /// 计算磁盘空间大小时获取磁盘文件详细信息失败。
        [Description("Failed to obtain detailed information of disk files while calculating disk space size.")]
        Err4028 = 4028,

        /// 磁盘空间不足。
        [Description("Disk free space not enough.")]
        Err4029 = 4029,

        /// 记录VM配置失败。
        [Description("Record VM config failed.")]
        Err4030 = 4030,


        /// 文件复制到备恢复目录失败。
        [Description("Copy file to backup directory failed.")]
        Err4031 = 4031,

        /// Hyper-V不支持操作系统
        [Description("Hyper-V does not support operation system:Windows Server 2008,Windows Server 2008 R2,Windows Server 2012.")]
        Err4032 = 4032,

        /// 移除ISCSI目标失败，原因未知
        [Description("Remove iSCSI target failed, unknown reason.")]
        Err4033 = 4033,

        /// 备份或恢复任务进入取消状态，执行取消。
        [Description("Task is cancelled.")]
        Err4051 = 4051,

        /// 通过PS连接，无法成功连接到远程主机
        [Description("using PS cannot connect to remote server.")]
        Err4052 = 4052,

        /// 所有任务部分成功，部分失败
        [Description("Partial tasks executed successfully, while others failed to execute.")]
        Err4053 = 4053,

        /// 所有任务失败
        [Description("All backup tasks failed to execute")]
        Err4054 = 4054,

        /// 复制文件到备份目录或恢复目录出错
        [Description("Copying files to backup or recovery directory failed.")]
        Res4102 = 4102,

        /// 合并磁盘失败。
        [Description("Merge Disk failed.")]
        Res4103 = 4103,

        /// 备份目录下找不到固定的目录或文件
        [Description("Unable to find a fixed directory or file in the backup folder.")]
        Err4105 = 4105,

        /// 恢复时找不到基础磁盘镜像文件
        [Description("Unable to find the base disk image file during restore")]
        Err4106 = 4106,

        /// 恢复时移除旧虚拟机下文件信息失败
        [Description("Unable to remove file information from old virtual machines")]
        Res4109 = 4109,

        /// 恢复时因虚拟机开启而恢复失败
        [Description("Before execute restore VM,Please power off VM.")]
        Res4110 = 4110,

        /// 恢复因未知原因失败
        [Description("Restore failed for unknown reason")]
        Err4111 = 4111,

        /// 在备份目录下找不到虚拟机相关文件信息
        [Description("Unable to find file information related to the virtual machine in the backup directory")]
        Res4112 = 4112,

        /// 恢复时，备份的文件列表不可为空
        [Description("The backup file list cannot be empty")]
        Err4113 = 4113,

        /// 因import操作失败
        [Description("Virtual machine failed to perform import operation")]
        Err4114 = 4114,

        /// 恢复时指定的恢复路径不存在
        [Description("The specified recovery path does not exist")]
        Err4115 = 4115,

        /// 迁移时,查找不到虚拟机并信息
        [Description("No migration information related to virtual machine found")]
        Err4116 = 4116,

        /// 迁移时,迁移交虚拟机或快照时遇到未知异常导致失败
        [Description("Failed to migrate virtual machine or snapshot, unknown exception")]
        Err4117 = 4117,

        /// 反注册虚拟机移除磁盘异常
        [Description("Failed to unregister vm,remove disk error ocurred.")]
        Err4118 = 4118,

        /// 恢复虚拟机时复制磁盘到恢复路径发生异常，恢复虚拟机失败
        [Description("Failed to instant restore vm,move disk to restore dir error ocurred.")]
        Err4119 = 4119,

        /// 还原虚拟机,将磁盘链整合成一个磁盘发生异常，恢复虚拟机失败
        [Description("Failed to integration disk chain.")]
        Err4120 = 4120,

        /// 恢复虚拟机后开机失败
        [Description("Power on vm failed.")]
        Err4121 = 4121,

        /// 删除虚拟机失败
        [Description("delete vm failed.")]
        Err4122 = 4122,

        /// 连接hyper-V原iSCSI服务器失败或挂载对应iSCSI镜像文件失败。
        [Description("connect to iSCSI server or mount iscsi target failed.")]
        Err4123 = 4123,

        /// 打开RCT失败。
        [Description("Open RCT failed.")]
        Err4124 = 4124,

        /// 获取磁盘RCT Id失败。
        [Description("get disk rct id failed.")]
        Err4125 = 4125,

        /// hyper-V主机CPU或内存资源不足。
        [Description("hyper-V host cpu or memory resource not enough.")]
        Err4126 = 4126,

        /// 调用本机程序失败，无法通过WMI或WINRM实现本地命令调用
        [Description("Invoke remote operation failed.")]
        Err4127 = 4127,

        /// 无法访问迁移目标机。
        [Description("Can not access migrate distination host.")]
        Err4128 = 4128,

        /// 无法访问中转服务器。
        [Description("Can not access migrate relay server.")]
        Err4129 = 4129,

        /// 关闭虚拟机失败。
        [Description("Failed to power off the source machine for migration.")]
        Err4131 = 4131,

        /// 检测Hyper-V主机操作系统类型失败。
        [Description("Failed to detect the operating system type of the Hyper-V host.")]
        Err4132 = 4132,

        // 通用错误码从4065~4089
        /// 建立网络连接失败 
        [Description("Failed to create network connection")]
        Common4065 = 4065,

        /// 连接网络共享失败
        [Description("Connection to network share failed")]
        Common4066 = 4066,

        /// 映射文件长路径为磁盘失败
        [Description("Mapping long path to disk failed")]
        Common4067 = 4067,        

        /// vcenter请求体为空
        [Description("vcenter message body is null")]
        Common4070 = 4070,

        /// 请求虚拟机主机信息
        [Description("Connection to virtual host failed. Incorrect username or password")]
        Common4071 = 4071,

        /// 读取虚拟化主机账号信息失败
        [Description("Failed to read virtual host information")]
        Common4072 = 4072,

        /// 请求虚拟机主机信息失败
        [Description("Failed to connect to virtual host, possible reasons: 1. Account password error; 2. Host HyperV service not started; 3. The host HyperV component has been uninstalled.")]
        Common4073 = 4073,

        /// WMI访问虚拟机主机失败
        [Description("WMI failed to access Hyper-V. Please check if the target host has installed the Hyper-V module")]
        Common4074 = 4074,

        /// 获取虚拟机详细信息请求体为空
        [Description("MsgGetVMDetailFromVHost body is null")]
        Common4075 = 4075,
        // 同一含义在各模块中的其他名称（与上面的错误码同值）
        /// 成功
        [Description("Success.")]
        Success = 0,
        /// <summary>
        /// Success is the only member valued 0, so an unset ErrCodes field, default(ErrCodes),
        /// already equals Success, RESP_SUCCEED and WELBELOR_COM_SUCCESS.
        /// </summary>
        RESP_SUCCEED = Success,
        WELBELOR_COM_SUCCESS = Success,
        /// <summary>
        /// Six cancel names share 4051. A switch may list only one of them, since two case labels
        /// with the same constant value do not compile.
        /// </summary>
        TaskCancel = Err4051,
        TaskCancelled = Err4051,
        Task_Cancelled = Err4051,
        TASK_CANCELED = Err4051,
        VM_BACKUP_ENV_CFG_CANCEL = Err4051,
        WELBELOR_COM_RESCURE_CANCLE = Err4051,
        /// <summary>
        /// Several names map to one code, so Enum.ToString or Enum.GetName on a shared value
        /// returns one of its names with no guarantee which. For 4005 the result may be VmNotFount
        /// rather than Err4005, so logs and lookups by name should not rely on the name printed.
        /// </summary>
        VMNotFound = Err4005,
        VmNotFount = Err4005,
        VmNotFoundInHypervisor = Err4005,
        VM_BACKUP_ENV_CFG_VM_NOT_EXIST = Err4005,
        MigSrcVmNoExsit = Err4005,
        /// <summary>
        /// No alias adds a Description, so a lookup that resolves the value to an alias field
        /// through its name finds no message there.
        /// </summary>
        CreateHardDirFailed = Err4007,
        ERR_Create_IO_Folder_Failed = Err4007,
        NAS_CREATE_FOLDER_FAILED = Err4007,
        ErrMigInitPathFailed = Err4007,
        /// <summary>
        /// Snapshot failures under backup and migration names all become 4009, so they cannot be
        /// told apart once converted to a number.
        /// </summary>
        CreateSnapshotFailed = Err4009,
        IncrementSnapshotFailed = Err4009,
        MigCreateFirstSnapshotFailed = Err4009,
        MigCreateSnapshotFailed = Err4009,
        VM_MIG_CREATE_FAILEDSNAP = Err4009,
        GetVMHardDiskFailed = Err4010,
        SrcFileNotFound = Err4010,
        GetVMSNListFailed = Err4011,
        RenameSnapshotFailed = Err4012,
        RecordVHDFailed = Err4013,
        WriteFullDiskInfoFailed = Err4013,
        WriteVMTreeFailed = Err4014,
        /// <summary>
        /// NotKnown is 4017, the generic backup failure, not 4025 or 4111, the other unknown-reason
        /// codes.
        /// </summary>
        NotKnown = Err4017,
        MountDiskFailed = Err4018,
        GetVMHardDiskParentFailed = Err4021,
        MigErrorGetDiskInfo = Err4021,
        MigGetParentFailed = Err4021,
        VM_MIG_GET_DISK_INFO_FAILED = Err4021,
        /// <summary>
        /// This alias is the only name for 4022 besides Err4022 itself.
        /// </summary>
        WELBELOR_COM_BAK_FILE_PARENTPATH_MISMATCH = Err4022,
        StoreSpaceNotEnough = Err4029,
        WriteCfgFailed = Err4030,
        PSConnectToRemoteFailed = Err4052,
        /// <summary>
        /// Seven names share Res4102, the message for copying to a backup or recovery directory.
        /// The Res prefix is part of the name only and does not change the value.
        /// </summary>
        CopyDataFailed = Res4102,
        ERR_Download_Backup_Disk_Failed = Res4102,
        ERR_RESTORE_DOWNLOAD_FAILED = Res4102,
        ERR_RESTORE_DOWNLOAD_FAILED_CFG = Res4102,
        ERR_Restore_Transfer_Error = Res4102,
        NAS_COPY_FAIL = Res4102,
        VM_MIG_DOWNLOAD_DATA_FAILED = Res4102,
        /// <summary>
        /// Local and remote merge failures are not kept apart: all three merge names equal 4103.
        /// </summary>
        ErrMergeRemoteVhdFailed = Res4103,
        ErrMergeVhdFailed = Res4103,
        ErrMigRemoteMergeVhdFailed = Res4103,
        BaseDirNoDisksFolder = Err4105,
        NAS_BACKUP_NOT_FOUND = Err4105,
        ERR_RESTORE_VM_FIND_BASE_DISK_FAILED = Err4106,
        FoundBaseVhdFailed = Err4106,
        NAS_ARGUMENT_EXCEPTION = Err4106,
        ERR_Restore_Remove_Origin_Vm_Failed = Res4109,
        /// <summary>
        /// VmStopFailed reports 4110, whose message asks the user to power off the VM before
        /// restore.
        /// </summary>
        VmStopFailed = Res4110,
        RestoreFailed = Err4111,
        ERR_RESTORE_FAILED = Err4111,
        ERR_RESTORE_VM_Failed = Err4111,
        ERR_RESTORE_RESETVHDCHAIN_FILES_LOST = Res4112,
        NAS_BACKUP_FILE_MISS = Res4112,
        NotFindBackupConfigFile = Res4112,
        /// <summary>
        /// FileNotFound is 4112 while SrcFileNotFound is 4010, so these two similar names compare
        /// unequal and show different messages.
        /// </summary>
        FileNotFound = Res4112,
        /// <summary>
        /// Restore, NAS and migration registration failures all share 4114, the import operation
        /// message.
        /// </summary>
        ERR_RESTORE_NEWVM_FAILED = Err4114,
        NAS_IMPORT_VM_FAILED = Err4114,
        ErrMigRegVmFailed = Err4114,
        ErrMigRemoteRegVmFailed = Err4114,
        ERR_RESTORE_SPECIAL_PATH_NOT_EXIST = Err4115,
        WELBELOR_COM_PATH_MISSING = Err4115,
        ErrorMigMigrateVmFailed = Err4117,
        VM_MACHINE_MIG_FAILED = Err4117,
        VM_MACHINE_ED_FAILED = Err4117,
        ERR_RESTORE_UNREGISTER_VM_FAILED = Err4118,
        /// <summary>
        /// Five names for disk chain and VHD setting failures share 4120.
        /// </summary>
        ERR_RESTORE_RESETVHDCHAIN_FAILED = Err4120,
        ERR_RESTORE_SETVHDINFO_FAILED = Err4120,
        ERR_RESTORE_SETVHD_FAILED = Err4120,
        ERR_RESTORE_VM_RESET_VHD_CHAIN_FAILED = Err4120,
        NAS_VHD_SET_FAIL = Err4120,
        VM_PARAM_ERROR_POWERON_FAILED = Err4121,
        DeleteVmFailed = Err4122,
        ERR_RESTORE_REMOVEVM_FAILED = Err4122,
        /// <summary>
        /// NAS_ISCSI_ERROR is the only alias of 4123.
        /// </summary>
        NAS_ISCSI_ERROR = Err4123,
        /// <summary>
        /// Four names share 4127, the remote operation invocation message, and two share 4128 just
        /// below.
        /// </summary>
        ErrMigInitRespConvert = Err4127,
        ErrMigRemoteInitFailed = Err4127,
        MIG_INVOKE_NETWORK_FAILED = Err4127,
        WELBELOR_COM_PS_EXCUTE = Err4127,
        ErrorMigNetwork = Err4128,
        MIG_CONNECT_REMOTE_FAILED = Err4128,
        VM_PARAM_ERROR_POWEROFF_FAILED = Err4131,
        /// <summary>
        /// The Common codes are declared after 4132, but their values lie between 4065 and 4075;
        /// declaration order in an enum has no effect on the numbers.
        /// </summary>
        CNetMgrCreatedFailed = Common4065,
        ErrorMigCreateCnetInProcess = Common4065,
        NAS_CREATE_OBJECT_FAILED = Common4065,
        VM_MIG_CREATE_CNET_FAILED = Common4065,
        /// <summary>
        /// Seven names share Common4066, the network share connection message.
        /// </summary>
        ERR_BF_MachineUnAvailable = Common4066,
        ConnectAgentFailed = Common4066,
        ErrConnectRemoteShareFailedInTask = Common4066,
        ErrRemoteShareFailedInTask = Common4066,
        VM_MIG_CONNECT_SHARE_FAILED = Common4066,
        VM_MIG_CREATE_SHARE_FAILED = Common4066,
        WELBELOR_COM_AUTH_FAIL_NAS = Common4066,
        /// <summary>
        /// Both drive letter mapping names equal 4067.
        /// </summary>
        GetMappingDriveLetterFailed = Common4067,
        WELBELOR_COM_SMB_MAP_FAIL = Common4067,
        /// <summary>
        /// VmManagerNotInit takes 4071 and therefore shows that code's incorrect username or
        /// password message; no other alias is given for 4071.
        /// </summary>
        VmManagerNotInit = Common4071,
    }
}
