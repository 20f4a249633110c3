namespace WELBELOR.HyperV.Common
{
    // The task states, error codes and reply prefixes that parts of the code name in their own way. Each
    // name has the value of the TaskStatus, ErrCodes member or text of the same meaning
    // (a cancelled task is TaskStatus.TaskStatCancel, 5, everywhere).

    public enum BackupTaskState
    {
        Cancel = TaskStatus.TaskStatCancel
    }

    public static class Constant
    {
        public enum ErrorCode
        {
            CResourceNotEnough = ErrCodes.Err4126
        }

        public enum BackupTaskStatus
        {
            Deleted = TaskStatus.TaskStatCancel,
            Failed = TaskStatus.TaskFaild
        }
    }

    public static class TaskBackup
    {
        public enum TaskStatus
        {
            Cancel = Common.TaskStatus.TaskStatCancel
        }
    }

    public static class AsynFileTask
    {
        public enum TaskState
        {
            Canceled = TaskStatus.TaskStatCancel
        }
    }

    public static class TaskStatusEnum
    {
        public const int Canceled = (int)TaskStatus.TaskStatCancel;
    }

    public static class ErrCodesEx
    {
        public const int MIG_INVOKE_NETWORK_FAILED = (int)ErrCodes.MIG_INVOKE_NETWORK_FAILED;
        public const int MIG_NEW_VM_ERROR = (int)ErrCodes.ErrMigRegVmFailed;
        public const int MIG_RESTORE_MERGE_VHD_FAILED = (int)ErrCodes.ErrMergeVhdFailed;
    }

    /// <summary>Prefixes of the transfer server's text replies.</summary>
    public static class AppConsts
    {
        public const string STR_ERROR = "Error:";
        public const string STR_CODE = "Code:";
    }

    /// <summary>Controller a virtual hard disk drive sits on.</summary>
    public enum ControllerType
    {
        IDE,
        SCSI
    }
}

namespace HttpAPI.CMN
{
    public static class TaskManConst
    {
        public enum TaskStatus
        {
            UnSchedule = WELBELOR.HyperV.Common.TaskStatus.TaskStatCancel
        }
    }
}
