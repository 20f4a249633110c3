/*
 * Collects the many names that different parts of the VMware engine use for the same statuses,
 * results, backup modes, disk codes and stage labels, so that a value set through one name
 * compares equal to the same value read through another. The static classes hold int constants
 * that can be compared with an int directly. The enums need a cast first, as in
 * (int)TaskStat.TASK_STAT_STOP == CTaskStatus.Canceling, where both sides are 5. The last few sets
 * are flags, stage labels and native codes.
 */
namespace VMM65
{
    // Status and error-code sets of the VMware engine. Sets compared with int values are classes of
    // int constants; the others are enums used through a cast. Every spelling of one meaning has one
    // value: success is 0, a cancelled task is 5 (RPC.TASK.TaskStatus), a cancelled job 4300 (the code
    // the operators return for it), invalid parameters 4002 and a failed connection 4071 as in
    // RPC.CMN.emErrorCode. The other codes are numbered here, each set in its own range.

    public static class emOperaterStatus
    {
        /// <summary>
        /// Every cancel or stop member below also equals 5. A status written through any one of
        /// these sets therefore matches this constant once it is cast to int.
        /// </summary>
        public const int EN_TaskStatus_Canceling = 5;
    }

    public static class CTaskStatus
    {
        public const int Canceling = 5;
    }

    /// <summary>
    /// This is an enum, so comparing it with an int status needs
    /// (int)emVMTaskStatus.TS_TO_BE_CANCEL. Without the cast the comparison does not compile.
    /// </summary>
    public enum emVMTaskStatus { TS_TO_BE_CANCEL = 5 }

    public enum emVMTaskStat { VMTS_DISABLE = 5 }

    public enum emPlanTaskStatus { PLAN_CANCELING = 5 }

    public enum TaskStat { TASK_STAT_STOP = 5 }

    public enum VmBackupStatus { VmBackupCancelled = 5 }

    public enum emBackupVmTaskStat { BackupVmTaskStat_Cancel = 5 }

    public enum EInstantStatus { STATUS_CANCELED = 5 }

    public static class EC
    {
        /// <summary>
        /// EC.SUCCEEDED, ErrorCode.eSucceed, VM_ERROR_CODE.VM_ERROR_SUCCESS,
        /// VdpErrorCode.BACKUP_SUCCEED, ERR_CODE.ERR_SUCCESS and EnumError.ErrorSuccess are all 0,
        /// so any of them can test a result.
        /// </summary>
        public const int SUCCEEDED = 0;
    }

    public static class ErrorCode
    {
        public const int eSucceed = 0;
    }

    public static class VM_ERROR_CODE
    {
        public const int VM_ERROR_SUCCESS = 0;
    }

    public static class CErrorCode
    {
        /// <summary>
        /// 4017 sits in the 4000 range of the shared codes. The two constants after it sit in this
        /// set's own 5101 range.
        /// </summary>
        public const int VMM_BACKUP_VM_FAILED = 4017;
        public const int VMM_CREATE_DISK_FAILED = 5101;
        public const int VMM_CREATE_FOLDER_FAILED = 5102;
    }

    public static class VdpErrorCode
    {
        public const int BACKUP_SUCCEED = 0;
        /// <summary>
        /// This set's own codes run from 5111 to 5114, next to its 0 success value.
        /// </summary>
        public const int BACKUP_ERR_SAVE_VMCONFIG_FAILED = 5111;
        public const int BACKUP_RESTORE_LINUX_LOGIN_WFSERVER_FAILD = 5112;
        public const int BACKUP_RESTORE_LINUX_LOGIN_WFSERVER_FAILD_WITDH_RESET_NET = 5113;
        public const int HYPERVISOR_RESTORE_VM_CFG = 5114;
    }

    public static class VMException
    {
        /// <summary>
        /// Equals (int)ERR_CODE.ERR_INVALID_VM_PARAM (4002), so an invalid-parameter result
        /// compares equal whichever of the two sets produced it.
        /// </summary>
        public const int INVALID_PARAM = 4002;
        public const int NETWORK_ERROR = 4071;
        /// <summary>
        /// Equals (int)ERR_CODE.ERR_INS_TASK_CANCEL (4300). Both are the cancelled-job code.
        /// </summary>
        public const int VMM_CANCELLED = 4300;
        /// <summary>
        /// This set's own codes run from 5121 to 5124.
        /// </summary>
        public const int VM_BACKUP_CONNECT_SERVER = 5121;
        public const int DISKTRANSFER = 5122;
        public const int HANDLE_PROCESS_INTERRUPTED = 5123;
        public const int DATACENTER_VIRTUALMACHINE_BACKUP_READ_ERR = 5124;
    }

    public enum ERR_CODE
    {
        ERR_SUCCESS = 0,
        ERR_INVALID_VM_PARAM = 4002,
        ERR_INS_TASK_CANCEL = 4300,
        /// <summary>
        /// ERR_CODE's own codes run from 5131 to 5140. No other set uses that range.
        /// </summary>
        ERR_ACB = 5131,
        ERR_ACB_ADD_DISK = 5132,
        ERR_ACB_DIRECTORY_NOT_EXIST = 5133,
        ERR_ACB_EXIST_VM_NAME = 5134,
        ERR_ACB_MOVE_FILE = 5135,
        ERR_ACB_NO_CONFIG_FILE = 5136,
        ERR_ACB_POWER_ON_FAILED = 5137,
        ERR_ACB_VDDK_CREATE_SNAPSHOT = 5138,
        ERR_ACB_VDDK_OPENCBT = 5139,
        ERR_USE_LEAST_CHANGED_SPACE = 5140,
    }

    public enum ERROR_CODE
    {
        /// <summary>
        /// ERROR_CODE uses 5151 and 5152, EErrorCode uses 5161, and EResumeErrorEncode uses 5171
        /// and 5172. The ranges are kept apart so that a bare int identifies its set.
        /// </summary>
        ERROR_INVALID_DEST_PATH = 5151,
        ERROR_NO_SAVE_DISK = 5152,
    }

    public enum EErrorCode
    {
        ERR_CREATE_RESUME_DISK_FAILED = 5161,
    }

    public enum EResumeErrorEncode
    {
        ERR_REGISTER_VM_FAILED = 5171,
        ERR_UNREGISTER_VM_FAILED = 5172,
    }

    public enum EnumError
    {
        ErrorSuccess = 0,
        /// <summary>
        /// EnumError numbers its codes one after another from 6001 to 6041. A new member needs a
        /// value outside every range already used, or it would share a value with an existing
        /// meaning.
        /// </summary>
        ErrVMAllmachine = 6001,
        ErrorCreateVhd = 6002,
        ErrorRestoreCreateNewVm = 6003,
        ErrorRestoreCreateNewVmDatastore = 6004,
        ErrorVMBConnectStateAbnormal = 6005,
        ErrorVMCreateSnapshot = 6006,
        ErrorVMExsiUpdata = 6007,
        ErrorVMGetExsiDatastore = 6008,
        ErrorVMGetExsiHardware = 6009,
        ErrorVMGetExsiName = 6010,
        ErrorVMGetExsiRuntime = 6011,
        ErrorVMGetExsiVMachine = 6012,
        ErrorVMGetVMachineConfig = 6013,
        ErrorVMGetVMachineName = 6014,
        ErrorVMInitiliazeExsi = 6015,
        ErrorVMInitiliazeVMaChine = 6016,
        ErrorVMIsEnableChangeBlock = 6017,
        ErrorVMPowerOff = 6018,
        ErrorVMReconfigure = 6019,
        ErrorVMRemoveSnapshot = 6020,
        ErrorVmBackupManifestUpdateFailed = 6021,
        ErrorVmBackupResumeCheckpointIdentityMismatch = 6022,
        ErrorVmBackupResumeCheckpointMissing = 6023,
        ErrorVmBackupResumeDiskTargetMissing = 6024,
        ErrorVmBackupResumeManifestStateInvalid = 6025,
        ErrorVmBackupResumeRetryLimitExceeded = 6026,
        ErrorVmBackupResumeSnapshotMissing = 6027,
        ErrorVmBackupResumeVmIdentityMismatch = 6028,
        ErrorVmMaintenanceMode = 6029,
        DATA_STORE_NO_SPACE = 6030,
        RESTORE_CONFIG_TAGET_ERROR = 6031,
        RESTORE_CREATE_NEW_VM_COMPUTE_RESOURCE_ERROR = 6032,
        RESTORE_CREATE_NEW_VM_DATACENTER_ERROR = 6033,
        RESTORE_CREATE_NEW_VM_RESOURCE_POOL_ERROR = 6034,
        RESTORE_CREATE_NEW_VM_VM_FOLDER_ERROR = 6035,
        RESTORE_CREATE_VM_FOLDER_ERROR = 6036,
        RESTORE_DATASTORE_ERROR = 6037,
        RESTORE_HW_INFO_ERROR = 6038,
        RESTORE_NEW_VM_EX = 6039,
        VMCommon_FailedToGetVm = 6040,
        VMM_RESTORE_CLEANUP_FAILED = 6041,
    }

    /// <summary>1 full, 2 differential, 3 incremental (InstantOperater.BackupVirtualMachine).</summary>
    public enum BackupModelEnum
    {
        /// <summary>
        /// BackupModelEnum and EVMBackupModeType carry the same 1/2/3. A cast through int keeps the
        /// meaning, so (EVMBackupModeType)(int)BackupModelEnum.INCREMENTAL is
        /// VDDK_BACKUP_MODE_INCREMENTAL.
        /// </summary>
        FULL = 1,
        INCRMENTAL_DIFFLU = 2,
        INCREMENTAL = 3,
    }

    public enum EVMBackupModeType
    {
        VDDK_BACKUP_MODE_FULL = 1,
        VDDK_BACKUP_MODE_DIFFERENTIAL = 2,
        VDDK_BACKUP_MODE_INCREMENTAL = 3,
    }

    public enum BACK_UP_METHOD
    {
        /// <summary>
        /// Equals BackupModelEnum.FULL and VDDK_BACKUP_MODE_FULL (1).
        /// </summary>
        FULL_BACKUP = 1,
    }

    /// <summary>VDDK disk adapter, disk and hardware-version codes (BACKUP_DISK_PARAM / RESTORE_DISK_PARAM).</summary>
    public enum AdapterType
    {
        IDE = 1,
        BUSLOGIC_CONTROLLER = 2,
        LSILOGIC_CONTROLLER = 3,
    }

    public enum DiskType
    {
        MONOLITHIC_SPARSE = 1,
        MONOLITHIC_FLAT = 2,
    }

    public enum HWVersion
    {
        /// <summary>
        /// The underlying value is the hardware version number itself.
        /// </summary>
        VMWARE_7 = 7,
    }

    /// <summary>The member name is the folder name CvDatastore.CreateFolder defaults to.</summary>
    public enum VMFolderType
    {
        /// <summary>
        /// With no explicit value this member is 0. ToString() gives its exact spelling, so
        /// renaming it changes the folder name that gets created.
        /// </summary>
        dortavikInstantRecovery_migrate,
    }

    public static class RestoreStageOperations
    {
        /// <summary>
        /// The stage labels are lowercase string constants. Code that compares them as text must
        /// match them exactly.
        /// </summary>
        public const string DiskTransfer = "disk-transfer";
    }

    public static class RestoreStageStatus
    {
        public const string Success = "success";
        public const string Failed = "failed";
    }

    /// <summary>Open flags passed to VMCommon.VHDHelper.</summary>
    [System.Flags]
    public enum VhdOpenFlags : uint
    {
        /// <summary>
        /// These are bit values that combine with |. VhdOpenFlagRW | VhdOpenFlagLongNames is 0x3.
        /// </summary>
        VhdOpenFlagRW = 0x1,
        VhdOpenFlagLongNames = 0x2,
    }

    public enum Win32NativeCode : uint
    {
        /// <summary>
        /// 32 is the Win32 error code for a file that is open in another process.
        /// </summary>
        ERROR_SHARING_VIOLATION = 32,
    }
}
