namespace RPC.CMN
{

/// <summary>
/// The callers spell one meaning several ways; every spelling of one meaning carries one value.
/// Running, finished and cancelled follow WELBELOR.HyperV.Common.TaskStatus (3, 4, 5); a cancelled task is 5.
/// </summary>
public enum emTaskStat
{
  emTaskStatRunning = 3,
  TS_Running = 3,
  TS_RUNNING = 3,
  ETS_RUNING = 3,
  RPC_TASK_RUNNING = 3,
  emTaskStat_Running = 3,
  Running = 3,
  STARTING = 3,
  STAT_BACKUPING = 3,
  TASK_STAT_RUNNING = 3,
  TaskStat_Running = 3,
  emTS_Running = 3,
  emRestoreConfig = 3,
  emTaskStat_Start = 3,
  emTaskStatCompleted = 4,
  TS_Finished = 4,
  TS_FINISHED = 4,
  TS_COMPLETE = 4,
  RPC_TASK_COMPLETED = 4,
  emTaskStat_End = 4,
  STAT_FINISH = 4,
  TASK_STAT_FINISH = 4,
  emTS_Finished = 4,
  emRestoreDone = 4,
  STOPPED = 4,
  Stopped = 4,
  emTaskStat_Stop = 4,
  emTaskStatCancelling = 5,
  TS_Cancel = 5,
  TS_CANCELED = 5,
  TS_Canceled = 5,
  TS_JOB_CANCEL = 5,
  ETS_CANCELING = 5,
  RPC_TASK_CANCELLING = 5,
  emTS_Cancelling = 5,
  emTaskCancel = 5,
  ABORTED = 5,
  Stopping = 5,
  TS_FAILED = 6,
  ETS_EXCEPTION = 6,
  TASK_STAT_FAILED = 6,
}

/// <summary>
/// The callers spell one meaning several ways; every spelling of one meaning carries one value.
/// A cancelled task is 5, as for the task states.
/// </summary>
public enum emTaskResult
{
  emTaskResultSuccess = 0,
  TR_Success = 0,
  TR_SUCCESS = 0,
  TR_Succeed = 0,
  ER_SUCCESS = 0,
  R_SUCCESS = 0,
  RPC_TASK_SUCCESS = 0,
  EN_TASK_RESULT_SUCCESSED = 0,
  E_SUCCESS = 0,
  SUCCESS = 0,
  Success = 0,
  TASK_RESULT_SUCCESS = 0,
  emSucc = 0,
  emTRes_Success = 0,
  emTaskResult_Success = 0,
  emTaskResult_Successed = 0,
  E_CHECK_INFO = 0,
  emTaskResultFail = 1,
  TR_Failed = 1,
  TR_Faild = 1,
  TR_FAIL = 1,
  ER_FAILED = 1,
  R_FAILED = 1,
  RPC_TASK_FAILED = 1,
  EN_TASK_RESULT_FAILED = 1,
  E_FAILED = 1,
  FAILED = 1,
  Fail = 1,
  TASK_RESULT_FAILED = 1,
  TK_RESULT_FAILED = 1,
  emFail = 1,
  emTRes_Failed = 1,
  emTaskResult_Failed = 1,
  emTaskResult_Failure = 1,
  ERROR_DATASTORE_NOTEXIST = 1,
  emTaskResultPartSuccess = 2,
  TR_Partial = 2,
  ER_PARTFAILED = 2,
  emTRes_Mixed = 2,
  emTaskResult_PartSuccess = 2,
  TR_Unknown = 3,
  ER_UNKNOWN = 3,
  emTaskResultCancelled = 5,
  TR_Canceled = 5,
  TR_Cancelled = 5,
  ER_CANCELED = 5,
  R_CANCELED = 5,
  ERROR_TASK_CANCELED = 5,
  emTaskResult_Canceled = 5,
}

/// <summary>
/// The callers spell one meaning several ways; every spelling of one meaning carries one value.
/// Running, finished and cancelled follow WELBELOR.HyperV.Common.TaskStatus (3, 4, 5).
/// </summary>
public enum emStatus
{
  StatusUnknown = 0,
  StatusRunning = 3,
  StatusFinnish = 4,
  StatusCancel = 5,
}

/// <summary>
/// The callers spell one meaning several ways; every spelling of one meaning carries one value.
/// 20-33 migration steps (the first and second copy passes are 25 and 26: VMM65 counts them from 25),
/// 40-46 instant restore, 50-52 instant VM delete, 60-63 restore, 70-71 backup. WELBELOR.HyperV.API sends the names as
/// its Step strings, which WELBELOR.HyperVClient parses back.
/// </summary>
public enum emVMTaskAction
{
  TA_VM_ACTION_INVAILD = 0,
  TA__None = 0,
  Init = 20,
  emVMTaskActionMIGPREPT = 20,
  ReadySourceVM = 21,
  CreateVm = 22,
  CreateVM = 22,
  ExportConfig = 23,
  CopyDisk = 24,
  CreateSnapshot = 25,
  CopyDisk1 = 25,
  TransferDisk1 = 25,
  ChangeDiskID = 25,
  CreateFinalSnapshot = 26,
  CopyDisk2 = 26,
  TransferDisk2 = 26,
  ChangeDiskIDFinish = 27,
  ChangeIDFinish = 27,
  PowerOff = 28,
  PowerOffSourceVM = 28,
  eVMCloseDown = 28,
  PowerOn = 29,
  PowerOnTargetVM = 29,
  PowerOnTargetFinish = 30,
  DownloadDisk = 31,
  ACTION_CMD_MIGRATE_VM = 32,
  FinishTask = 33,
  MigrationFinished = 33,
  ACTION_CMD_TASK_FINISHED = 33,
  emVMTaskActionFINSTRESTPREPT = 40,
  EN_VMTASKACTION_INSRESTORE_READY = 40,
  ACTION_CMD_PREPARE_DATA_OF_INS_EXP_DISK = 40,
  ACTION_CMD_RESTORE_INS_IMAGE = 41,
  VM_ACTION_TYPE_NFSCREATE = 41,
  ACTION_CMD_INSTANT_RECOVERY_VM = 42,
  VM_ACTION_TYPE_VMRESTORE = 42,
  TASK_ACT_CREATEVM = 42,
  TASK_ACT_POWERON_VM = 43,
  VM_ACTION_TYPE_VMBEBOOTED = 43,
  VM_ACTION_TYPE_VMUPDATE_TOOLS = 44,
  TASK_ACT_RPT_EXECCMD = 45,
  TASK_ACT_DISKBACKUP = 46,
  emVMTaskActionFINSTRESTDELT = 50,
  EN_VMTASKACTION_INSDELETE_READY = 50,
  emVMTaskActionFINSTRESTDELM = 51,
  EN_VMTASKACTION_INSDELETE_UNREGISTER = 51,
  EN_VMTASKACTION_INSDELETE_FILES = 52,
  TA_RESTORE_CFG = 60,
  EMVTA_BUILD_VM = 61,
  TA_VM_STEP_TRANSFER = 62,
  EMVTA_COPYDISK = 62,
  VDDK_LOOPBACK_RESTORE = 62,
  VMTA_Progress = 63,
  VMTaskAction_BackupPercent = 70,
  VMTaskAction_BackupComplete = 71,
}

/// <summary>
/// The callers spell one meaning several ways; every spelling of one meaning carries one value.
/// </summary>
public enum emErrCode
{
  Err_OK = 0,
  Err_VMNotFound = 4005,
  VMErr_VM_UUID_NOT_FOUND = 4005,
  TASK_CANCEL = 4051,
  Err_NoVCenter = 4071,
  Err_NoHost = 4072,
  RESTORE_EXCEPTION = 4111,
  DATASTORE_NOT_EXIST = 4115,
  Err_BackupV3InitFail = 5020,
  Err_VCenterVersionNotSupport = 5021,
  Err_VCenter_Task_GetThumbprintFail = 5022,
  Err_VM_GetVmDetailFail = 5023,
  LIST_DATASTORE_FAILED = 5024,
  GET_V2P_TRACSK_FAILED = 5025,
  RESTORE_NEW_FAILED = 5026,
}

/// <summary>
/// The callers spell one meaning several ways; every spelling of one meaning carries one value.
/// </summary>
public enum e_BackupMode
{
  e_Backup_Full = 1,
  e_Backup_Inc = 2,
  e_Backup_Diff = 3,
}

/// <summary>
/// The callers spell one meaning several ways; every spelling of one meaning carries one value.
/// </summary>
public enum emBackupMode
{
  EN_BACKUPMODE_SYNTHETIC_INCR = 3,
  EN_BACKUPMODE_SYNTHETIC_DIFF = 2,
  RestoreFromSnap = 10,
}

/// <summary>
/// The callers spell one meaning several ways; every spelling of one meaning carries one value.
/// </summary>
public enum e_DEVICE_TYPE
{
  e_DEVICE_TYPE_HYPER_V = 65538,
}

/// <summary>
/// The callers spell one meaning several ways; every spelling of one meaning carries one value.
/// </summary>
public enum emVMWareDevType
{
  VDT_VMware = 65537,
}

/// <summary>
/// The callers spell one meaning several ways; every spelling of one meaning carries one value.
/// </summary>
public enum emStorageType
{
  emStorageTypeLocal = 1,
  emStorageTypeUSB = 2,
  emStorageTypeESATA = 3,
  emStorageTypeNAS = 4,
  emStorageTypeShare = 5,
  emStorageTypeSAN = 6,
}

/// <summary>
/// Error and status codes compared with int values, so they are int constants. Every
/// spelling of one meaning carries the same value.
/// </summary>
public static class emErrorCode
{
  public const int EC_Success = 0;
  public const int ERROR_GENERAL_SUCCESS = 0;
  public const int EC_Iscsi_Rpc_Error = 3004;
  public const int EC_Task_Not_Exist = 4001;
  public const int EC_Param_Error = 4002;
  public const int VmMachineNotExist = 4005;
  public const int ERROR_BACKUP_CREATESNAPSHOT = 4009;
  public const int EC_HyperV_Backup_Failed = 4017;
  public const int ERROR_BACKUP_BACKUP_FAILED = 4017;
  public const int HypervIsc2FullFail = 4025;
  public const int EC_Callback_Set_Task_Failed = 4026;
  public const int EC_Set_Task_Failed = 4027;
  public const int HypervNotSupportOS = 4032;
  public const int HypervTaskCancelled = 4051;
  public const int ERROR_DOING_CANNEL_TASK = 4051;
  public const int ERROR_GENERAL_MIXED = 4053;
  public const int EC_Machine_Backup_Failed = 4054;
  public const int EC_Device_Param_Invalid = 4070;
  public const int EC_Conn_Device_Failed = 4071;
  public const int ERROR_NET_CONNECT = 4071;
  public const int EC_Result_Empty = 4075;
  public const int EC_HyperV_Restore_Failed = 4111;
  public const int EC_RestoreParam_Invalid = 4113;
  public const int EC_Fast_Restore_Failed = 4119;
  public const int EC_Restore_Delete_Vm_Failed = 4122;
  public const int ERROR_BACKUP_BACKUPPOINT = 5001;
  public const int ERROR_BACKUP_CHANGEBLOCKS = 5002;
  public const int ERROR_BACKUP_DISKSNOTCHANGE = 5003;
  public const int ERROR_BACKUP_ESXI_DISCONNECT = 5004;
  public const int ERROR_BACKUP_FAILDCONNECTSSH = 5005;
  public const int ERROR_BACKUP_POWEROFF = 5006;
  public const int ERROR_CREATEVM_VIA_WEB = 5007;
  public const int ERROR_CREATE_VIRTUAL_FAILD = 5008;
  public const int ERROR_RESTORE_DISK = 5009;
}

/// <summary>
/// Result of an API call; WELBELOR.HyperV.API reports an exception as a negative progress value.
/// </summary>
public enum RPC_API_OPRESULT
{
  API_EXCEPTION = -1
}

}
