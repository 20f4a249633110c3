/*
 * Declares the calls a task uses to report its progress: state, result, total size and completed
 * size, each for the whole task or for one item picked by UUID. It also declares calls for the
 * current action and that action's progress, status and finish.
 */
namespace RPC.TASK
{
  /// <summary>
  /// The reports a task operator sends about its task, its items (VMs) and its current action.
  /// CSharpRPC.TaskCallBack implements it over the RpcTaskCallBackVM service.
  /// </summary>
  public interface ITaskCallBack
  {
    void SetTaskStat(int iTaskID, RPC.CMN.emTaskStat iStat);
    void SetTaskItemStat(int iTaskID, string strUuid, RPC.CMN.emTaskStat iStat);
    void SetTaskTotalSize(int iTaskID, long llTotalSize);
    void SetTaskItemTotalSize(int iTaskID, string strUuid, long llTotalSize);
    void SetTaskCompletedSize(int iTaskID, long llCompletedSize);
    void SetTaskItemCompletedSize(int iTaskID, string strUuid, long llCompletedSize);
    /// <summary>
    /// iResult is the coarse outcome from emTaskResult (0 success, 1 fail, 2 partial, 5 cancelled).
    /// iError carries a separate int code alongside it.
    /// </summary>
    void SetTaskResult(int iTaskID, RPC.CMN.emTaskResult iResult, int iError, string stringErrorMsg);
    void SetTaskItemResult(int iTaskID, string strUuid, RPC.CMN.emTaskResult iResult, int iError, string stringErrorMsg);
    void SetTaskAction(int iTaskID, int iActionId);
    /// <summary>
    /// Unlike the other item calls, this one names the item by an int iTaskDevID. iStatus uses
    /// emStatus, where 3 is running, 4 finished and 5 cancelled.
    /// </summary>
    void SetTaskItemAction(int iTaskID, int iTaskDevID, int iActionID, RPC.CMN.emStatus iStatus, int iProgress, int iError);
    void SetTaskItemBackupDetail(int iTaskID, RPC.VM.VMBackupMachineDetail vmBackupDetail);
    void SetTaskItemRealBackupMode(int iTaskID, string strUuid, int iNewBackupMode);
    void SetTaskActionProgressAndItemCompleted(int iTaskID, string strUuid, long llCompletedSize);
    /// <summary>
    /// These overloads and the ones after them take no task ID, so the implementation must know
    /// which task and action are current.
    /// </summary>
    void SetTaskActionProgress(RPC.CMN.emVMTaskAction emActionID, int iProgress);
    void SetTaskActionProgress(RPC.CMN.emVMTaskAction emActionID, RPC.CMN.emStatus emState);
    void SetTaskActionProgress(int iProgress);
    void SetTaskActionFinished(int iError);
    void SetTaskActionFinished(RPC.CMN.emVMTaskAction emActionID, int iError);
    void SetTaskActionCanceled();
  }
}
