namespace UtilService
{
    // Status and error-code sets of the handler. Sets used through a cast are enums; the one compared with int
    // values is a class of int constants. Every spelling of one meaning has one value, the value the rest of the
    // program gives it: success 0, invalid parameters 4002, a VM not found 4005 and a missing host 4072 as in
    // RPC.CMN.emErrCode, the restore codes 4220 (an exception in the restore) and 4221 (no storage path) the
    // handler writes as literals, a cancelled job 4300 as the operators return it; result and status codes as
    // RPC.CMN.emTaskResult and emTaskStat (a cancelled task is 5). The handler's own codes are numbered from 7001.

    public enum VmwareError
    {
        VM_ERROR_SUCCESS = 0,
        VMWARE_ERROR_BADPARAM = 4002,
        VMWARE_ERROR_VM_NOTEXIST = 4005,
        VMWARE_ERROR_EXCEPTION = 4220,
        VM_ERROR_INVALID_PATH_PARA_ERROR = 4221,
        VM_ERROR_USERCANCEL = 4300,
        VM_ERROR_UNKNOWN = 7001,
        VM_ERROR_MORE_THAN_ONE_GUEST = 7002,
        VMWARE_ERROR_OVER_HOST_MAX_MEMORY = 7003,
    }

    public enum emVmError
    {
        EN_VM_ERROR_ESXI_NOT_EXIST = 4072,
        EN_VM_ERROR_UNKNOWN = 7001,
        EN_VM_ERROR_OTHER = 7004,
    }

    public static class VMErr
    {
        public const int ErrOK = 0;
    }

    public enum TaskResult
    {
        TK_RESULT_SUCCESS = 0,
        TK_RESULT_FAILED = 1,
        TK_RESULT_CANCEL = 5,
    }

    /// <summary>The stop code an operator's SetStatus takes (emOperaterStatus.EN_TaskStatus_Canceling).</summary>
    public enum SYNC_CHECK
    {
        SYNC_CHECK_STOP = 5,
    }

    /// <summary>The item's BackupMode: 1 full, as GetBackupModeSuffix reads it.</summary>
    public enum EBkType
    {
        encbackupfull = 1,
    }
}
