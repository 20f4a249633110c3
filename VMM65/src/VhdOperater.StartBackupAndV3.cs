/*
 * Runs the disk-transfer stage of a virtual machine backup and keeps the resume and history
 * records around it. StartBackup runs m_wrapprer.Execute on a worker thread, under a reconnection
 * or an impersonated token when a NAS path is given. Meanwhile the calling thread polls wrapper
 * progress every two seconds and forwards it to the task callback. StartBackupIscsi copies each
 * disk with an ESXi datastore copy task instead, and gets progress through the TaskProgess event.
 * BackupVirtualMachineV3 probes the provider and keeps the request and control session in instance
 * fields while BackupVirtualMachine runs, then clears them; the resume helpers read that request
 * field and the cancellation status and load or rewrite the manifest and checkpoint files under a
 * backup root. SaveBackupHistory appends one entry to the history list and saves it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ServiceProcess;
using System.Threading;
using System.IO;

using System.Xml.Serialization;
using System.Security.Principal;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Threading.Tasks;
using System.Diagnostics;

using GARVEVAN.SshIns;

using GARVEVAN;

using VMHelper;
using VMHelper.Logging;
using VMHelper.Restore;

using NetConnClr;

using VDDKWrapper;
using System.ServiceModel;

using RPC.TASK;
using rpc = RPC.TASK;
using Newtonsoft.Json.Linq;

namespace VMM65
{
    public partial class VhdOperater
    {
        /// <summary>
        /// Loads the history from lastVerPath, appends one entry for this backup and writes the
        /// whole list to localPath. The new entry's Index equals the number of earlier entries, so
        /// entries are numbered from 0. Any exception is only logged, so a failed history write
        /// never fails the caller.
        /// </summary>
        private void SaveBackupHistory(List<string> newDisks, string backupType, string snapshotName, string localPath, string saveDirectory, string lastVerPath)
        {
            string esxiPath = localPath;
            string errCode = "";
            bool hasHistory = true;
            try
            {
                // Drops the first path segment only when the separator is not at position 0, e.g.
                // "vol/job/001" becomes "job/001". The backslash check then runs on that result,
                // so "share\job" becomes "job"; at most one segment is removed per separator kind.
                if (saveDirectory.IndexOf("/") > 0)
                    saveDirectory = saveDirectory.Substring(saveDirectory.IndexOf("/") + 1);
                if (saveDirectory.IndexOf("\\") > 0)
                    saveDirectory = saveDirectory.Substring(saveDirectory.IndexOf("\\") + 1);
                // A null lastVerPath is passed on as an empty string, so the loader is never
                // handed null when there is no previous version.
                List<BackupTree> Histories = BackupTree.GetBackupHistory(lastVerPath ?? "");
                // SnapshotTime holds local-time ticks (100-nanosecond units), not UTC.
                BackupTree backup = new BackupTree()
                {
                    Index = Histories.Count,
                    SnapshotName = snapshotName,
                    SnapshotTime = DateTime.Now.Ticks,
                    BackupType = backupType,
                    SaveDirectory = saveDirectory,
                };
                backup.DiskNames.AddRange(newDisks);
                Histories.Add(backup);
                BackupTree.SaveBackupHistory(localPath, Histories, hasHistory);
                if (!string.IsNullOrEmpty(errCode))
                    esxi.UploadFile(localPath, esxiPath);
            }
            catch (Exception e)
            {
                CLog.WriteLine("save history failed:" + e.Message);
            }

        }

        /// <summary>
        /// Copies each disk in m_listDisks order to baseNewCfgPath with one datastore copy task at
        /// a time. newDisks[i] and t_disks[i] must line up with the i-th disk. Returns 0 on
        /// success, VMM_CANCELLED on cancellation, or the backup read error; the loop stops at the
        /// first failed disk and leaves later disks uncopied.
        /// </summary>
        private int StartBackupIscsi(CVirtualMachine vm, RPC.TASK.ITaskCallBack m_callBack, string baseNewCfgPath, List<string> newDisks, List<string> t_disks)
        {
            int errCode = 0;
            // Subscribing before any copy lets progress from every copy task reach
            // Esxi_TaskProgess. The finally block unsubscribes even after an exception, so a later
            // call does not leave two handlers attached.
            esxi.TaskProgess += Esxi_TaskProgess;
            try
            {
                int index = -1;
                // The sum of allocated sizes over all disks is the denominator for each disk's
                // share of the progress.
                long alloc_total = 0;
                foreach (var item in vm.m_listDisks)
                {
                    CvDisk disk = item as CvDisk;
                    alloc_total += disk.m_llSizeAlloc;

                }
                CLog.WriteLine("begin copy disk.");
                foreach (var item in vm.m_listDisks)
                {
                    // Cancellation is checked only between disks; while a copy runs,
                    // ShowProcessByTask watches operCancel instead.
                    if (m_status == rpc_task_status.STATUS_CANCELED)
                    {
                        errCode = VMException.VMM_CANCELLED;
                        CLog.WriteLine("task has been cancelled.");
                        break;
                    }
                    index++;
                    CvDisk disk = item as CvDisk;
                    // This disk's fraction of the total allocation, rounded to two decimals. For
                    // example, 30 GB out of 100 GB gives 0.30, and 80 * 0.30 * 100 = 2400 is
                    // passed to ShowProcessByTask below.
                    decimal percent = Convert.ToDecimal(Math.Round(Convert.ToDouble(disk.m_llSizeAlloc) / alloc_total, 2));

                    CLog.WriteLine("copy disk:" + disk.m_strStoragePath + " to " + baseNewCfgPath + "/" + newDisks[index]);

                    Vim25Api.ManagedObjectReference taskMor = esxi.CopyDiskBetweenDatastore(disk.m_strStoragePath, baseNewCfgPath + "/" + newDisks[index], t_disks[index]);

                    CLog.WriteLine("copy begin,taskID:" + taskMor.Value);

                    string errorMes = esxi.ShowProcessByTask(taskMor, operCancel, Convert.ToInt32(80 * percent * 100), vm);//比例 80 
                    // A non-empty message from ShowProcessByTask means the copy task failed or was
                    // stopped.
                    if (!string.IsNullOrEmpty(errorMes))
                    {
                        // operCancel's status decides whether the failure is reported as a
                        // cancellation or as a read error.
                        errCode = operCancel.TaskStatus == rpc_task_status.STATUS_CANCELED ? VMException.VMM_CANCELLED : VMException.DATACENTER_VIRTUALMACHINE_BACKUP_READ_ERR;
                        m_ErrorInfo.SetErrorInfo(errCode, 1, errorMes);
                        CLog.WriteLine(string.Format("copy error, taskID:{0},error:{1},message:{2}", taskMor.Value, errCode, errorMes));
                        break;
                    }
                    CLog.WriteLine("copy finish, taskID:" + taskMor.Value);
                }
            }
            catch (Exception e)
            {
                // An exception anywhere in the loop, such as an index past the end of newDisks or
                // t_disks, is reported as a read error.
                errCode = VMException.DATACENTER_VIRTUALMACHINE_BACKUP_READ_ERR;
                m_ErrorInfo.SetErrorInfo(errCode, e.HResult, e.Message);
            }
            finally
            {
                esxi.TaskProgess -= Esxi_TaskProgess;
            }
            return errCode;
        }

        /// <summary>
        /// Maps raw task progress into the overall range as startPercent + progress * diskPercent /
        /// 100 with integer division. For example, startPercent 10, diskPercent 80 and progress 50
        /// give 10 + 4000 / 100 = 50. m_iProgress only moves upward, so a lower reading never moves
        /// the reported value back, and no callback is sent after cancellation.
        /// </summary>
        private void Esxi_TaskProgess(object sender, TaskProcessEventArgs e)
        {
            int progress = e.Progress;
            if (progress > 0 && this.m_iProgress < (clearEntity.startPercent + ((progress * clearEntity.diskPercent) / 100)))
            {
                this.m_iProgress = clearEntity.startPercent + ((progress * clearEntity.diskPercent) / 100);
            }
            if (m_callBack != null && m_status != rpc_task_status.STATUS_CANCELED)
                m_callBack.SetTaskActionProgressAndItemCompleted(m_iTaskId, e.VM.GetUUid(), this.m_iProgress);
        }

        /// <summary>
        /// Returns the Execute result, 0 on success, after the worker thread ends. The worker
        /// writes iRet, m_ErrorInfo and the captured flags, and the calling thread reads them only
        /// after Join returns. percent and startProgress set the slice of overall progress that the
        /// wrapper's own 0–100 progress fills.
        /// </summary>
        private int StartBackup(CVirtualMachine vm, EXECUTE_PARAM param, string strNasPath, string strUserName, string strPW, RPC.TASK.ITaskCallBack m_callBack, bool isFreeEsxi, int percent = 85, int startProgress = 10, bool isRelocate = false, bool reConnect = false, RestoreV3EventContext eventContext = null)
        {
            int iRet = 0;
            int executeError = 0;
            // executeCalled and executeError record whether Execute ran and its raw code, separate
            // from iRet, which later steps may replace with a classified or network code. The two
            // flags choose which failure log is written after the join.
            bool executeCalled = false;
            Exception executeException = null;

            // Capture for lambda
            bool sshClose = isFreeEsxi; // Local variable for lambda
            // The calling method's name goes into every error message, so the text shows which
            // backup path invoked StartBackup.
            string currentMethod = new StackFrame(1).GetMethod().Name;

            Thread thread = new Thread(new ParameterizedThreadStart(obj =>
            {
                NetConnClr.CNetConnectMgr mgr = null;
                NetConnClr.CScopedImpersonation impersonation = null;
                try
                {
                    MappingID();
                    if (!string.IsNullOrEmpty(strNasPath))
                    {
                        // With neither a connection manager nor an external token, Execute runs
                        // without any connection or impersonation being set up here.
                        if (this._mgr != null || m_externalRemotePathToken != IntPtr.Zero)
                        {
                            if (reConnect)
                            {
                                // The trailing backslash is added only on this reconnect branch,
                                // so the wrapper receives the NAS path as a directory.
                                ConnectRemotePath(strNasPath, strUserName, strPW, out mgr);
                                CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Backup disks!");
                                if (!strNasPath.EndsWith(@"\"))
                                    strNasPath += @"\";
                            }
                            else
                            {
                                // An external token takes priority over the manager's token.
                                IntPtr token = m_externalRemotePathToken != IntPtr.Zero
                                    ? m_externalRemotePathToken
                                    : this._mgr.GetTokenHandle();
                                impersonation = new NetConnClr.CScopedImpersonation(token);
                                if (impersonation == null || !impersonation.IsImpersonating())
                                {
                                    // On impersonation failure the worker returns before Execute,
                                    // so executeCalled stays false and no post-join failure log is
                                    // written; only iRet and m_ErrorInfo carry the error.
                                    iRet = (int)(impersonation == null ? VMException.VM_BACKUP_CONNECT_SERVER : impersonation.GetError());
                                    CLog.WriteLine("init CScopedImpersonation failed.");
                                    m_ErrorInfo.m_nErrorCode = iRet;
                                    m_ErrorInfo.m_strErrorInfo = "[Vhd:" + currentMethod + ".StartBackup]freeEsxi:true=>init CScopedImpersonation failed.";
                                    return;
                                }
                            }
                        }
                    }

                    iRet = m_wrapprer.Execute(param, strNasPath, CLog.GetTraceId());
                    executeCalled = true;
                    executeError = iRet;
                    if (iRet != 0)
                    {
                        CLog.WriteLine("wrapper errr code:" + iRet);
                        // Only these two codes are reclassified; any other nonzero code goes
                        // straight to the reporting below.
                        if (iRet == VMException.DISKTRANSFER || iRet == VMException.HANDLE_PROCESS_INTERRUPTED)
                        {
                            CLog.WriteLine("wrapper error:" + iRet);
                            int oldIRet = iRet;
                            iRet = ClassifyDiskTransferError(iRet);
                            // For an interruption the disk-space check is skipped and a fixed
                            // message is set. For DISKTRANSFER, CheckDiskSpace may swap in a
                            // space-related code.
                            if (oldIRet == VMException.HANDLE_PROCESS_INTERRUPTED)
                            {
                                // 当错误为数据中断时，就不再执行CheckDiskSpace()方法检测磁盘空间。
                                m_ErrorInfo.m_strErrorInfo = "[VDDK] Error 8, datastore space is insufficient.";
                            }
                            else
                            {
                                //写入日志和错误码
                                iRet = CheckDiskSpace(vm.m_strName, iRet);
                            }

                            // If classification produced a more specific code, the existing
                            // m_ErrorInfo text is kept behind a prefix; otherwise a generic
                            // "Execute Failed" text replaces it.
                            if (iRet != VMException.DISKTRANSFER && iRet != VMException.HANDLE_PROCESS_INTERRUPTED)
                                m_ErrorInfo.m_strErrorInfo = "[Vhd:" + currentMethod + ".StartBackup]FreeEsxi:" + (isFreeEsxi ? "true" : "false") + ". " + m_ErrorInfo.m_strErrorInfo;
                            else
                                m_ErrorInfo.m_strErrorInfo = "[Vhd:" + currentMethod + ".StartBackup]FreeEsxi:" + (isFreeEsxi ? "true" : "false") + ". m_wrapprer.Execute Failed.";
                        }

                        // For free ESXi a ping to the server decides between keeping iRet and
                        // NETWORK_ERROR. Either branch overwrites the message built above with one
                        // carrying the wrapper HResult.
                        if (sshClose)
                        {
                            if (AmPing.Ping(m_svrUtil.GetIpAddr()))
                            {
                                CLog.WriteLine("ping server ip is OK.");
                                m_ErrorInfo.m_nErrorCode = iRet;
                                m_ErrorInfo.m_strErrorInfo = "[Vhd:" + currentMethod + ".StartBackup]freeEsxi:true=>" + m_wrapprer.GetHResult();
                            }
                            else
                            {
                                //ping 不通
                                iRet = VMException.NETWORK_ERROR;
                                m_ErrorInfo.m_nErrorCode = iRet;
                                m_ErrorInfo.m_strErrorInfo = "[Vhd:" + currentMethod + ".StartBackup]freeEsxi:true=> network ex;" + m_wrapprer.GetHResult();
                            }
                            CLog.WriteLine("BackDisk Faild; Code :" + iRet + "; WinCode:" + m_wrapprer.GetHResult() + "; Message :" + m_ErrorInfo.GetErrorInfo());
                        }
                        else
                        {
                            // When the host is not free ESXi, the code, HResult and message all
                            // come from the wrapper.
                            m_ErrorInfo.SetErrorInfo(iRet, m_wrapprer.GetHResult(), "[Vhd:" + currentMethod + ".StartBackup]" + m_wrapprer.GetErrorInfo());
                            CLog.WriteLine(string.Format("BackDisk Faild; ret.Code:{0},wrapper.Code :", iRet) + m_wrapprer.GetErrorCode() + "; WinCode:" + m_wrapprer.GetHResult() + "; Message :" + m_wrapprer.GetErrorInfo());
                        }
                    }

                }
                catch (Exception e)
                {
                    // The exception is kept for the post-join logging, and iRet becomes the read
                    // error whatever the wrapper returned.
                    executeException = e;
                    iRet = VMException.DATACENTER_VIRTUALMACHINE_BACKUP_READ_ERR;
                    string str = "[Vhd:" + currentMethod + ".StartBackup]isFreeEsxi:" + (isFreeEsxi ? "true" : "false") + ".";
                    str = str + "Type :" + e.GetType().ToString() + "; Message: " + e.Message.ToString();

                    m_ErrorInfo.SetErrorInfo(iRet, e.HResult, str);
                    CFunLog.SetFailureStep(RestoreStageLog.Create(
                        RestoreStageOperations.DiskTransfer,
                        RestoreStageStatus.Failed,
                        iRet,
                        null,
                        "CVDDkOperater.Execute",
                        str));
                }

                // Connection cleanup happens only for a non-empty path. A reconnect manager is
                // disconnected; otherwise the impersonation, if one was made, is disposed.
                if (strNasPath != "")
                {
                    if (mgr != null) mgr.Disconnect();
                    else if (impersonation != null) impersonation.Dispose();
                }
            }));
            thread.Start();
            int Progress = 0;
            // Polls every 2000 ms until the worker ends and maps wrapper progress as startProgress
            // + current * percent / 100. For example, with the defaults 10 and 85 and wrapper
            // progress 40: 10 + 3400 / 100 = 44. The value only rises.
            while (!thread.Join(2000))
            {
                int iCurrentProgress = m_wrapprer.GetProgress();
                if (iCurrentProgress > 0 && this.m_iProgress < (startProgress + ((iCurrentProgress * percent) / 100)))
                {
                    this.m_iProgress = startProgress + ((iCurrentProgress * percent) / 100);
                }
                // && binds tighter than ||, so a callback goes out when either the wrapper
                // progress is positive and differs from the last value sent, or m_iProgress is
                // positive and differs from it. Both cases also need a callback and a task that is
                // not canceled.
                if ((iCurrentProgress > 0 && Progress != iCurrentProgress || this.m_iProgress > 0 && this.m_iProgress != Progress) && m_callBack != null && m_status != rpc_task_status.STATUS_CANCELED)
                {
                    // Relocation reports the raw wrapper percentage; other paths report the scaled
                    // value. Progress remembers what was last sent, so repeats are suppressed.
                    if (isRelocate)
                    {
                        m_callBack.SetTaskActionProgressAndItemCompleted(m_iTaskId, vm.GetUUid(), iCurrentProgress);
                        Progress = iCurrentProgress;
                    }
                    else
                    {
                        m_callBack.SetTaskActionProgressAndItemCompleted(m_iTaskId, vm.GetUUid(), this.m_iProgress);
                        Progress = m_iProgress;
                    }

                }
            }
            // An exception in the worker takes precedence over a nonzero Execute code when
            // choosing the failure log.
            if (executeException != null)
            {
                CFunLog.SetFailureStep(RestoreStageLog.Create(
                    RestoreStageOperations.DiskTransfer,
                    RestoreStageStatus.Failed,
                    iRet,
                    null,
                    "CVDDkOperater.Execute",
                    executeException.Message));
                CFunLog.RecordFailure("CVDDkOperater::Execute", iRet, executeException.Message, m_wrapprer == null ? null : m_wrapprer.GetErrorInfo(), CFunLog.Args(CFunLog.Mask, CFunLog.Mask, CFunLog.Mask));
            }
            else if (executeCalled && executeError != 0)
            {
                string detail = CFunLog.DescribeSystemError(
                    m_wrapprer.GetHResult(),
                    m_ErrorInfo.GetErrorInfo());
                CFunLog.SetFailureStep(RestoreStageLog.Create(
                    RestoreStageOperations.DiskTransfer,
                    RestoreStageStatus.Failed,
                    iRet,
                    null,
                    "CVDDkOperater.Execute",
                    detail));
                CFunLog.RecordFailure("CVDDkOperater::Execute", iRet, detail, m_wrapprer.GetErrorInfo(), CFunLog.Args(CFunLog.Mask, CFunLog.Mask, CFunLog.Mask));
            }

            // A nonzero result is recorded with credential-like arguments masked. The success
            // stage log is written only when Execute actually ran.
            if (iRet != 0)
            {
                CFunLog.RecordReturn("StartBackup", iRet, CFunLog.Args(vm == null ? null : vm.m_strName, CFunLog.Mask, CFunLog.Mask, CFunLog.Mask, CFunLog.Mask, CFunLog.Mask, isFreeEsxi, "Percent:" + percent, "StartProgress:" + startProgress, isRelocate, reConnect, CFunLog.Mask));
            }
            else if (executeCalled)
            {
                CLog.WriteLine(RestoreStageLog.Format(
                    RestoreStageOperations.DiskTransfer,
                    RestoreStageStatus.Success,
                    0,
                    null,
                    "CVDDkOperater.Execute",
                    null));
            }
            return iRet;
        }

        /// <summary>
        /// Entry point for V3 backup: checks the request, probes provider capabilities, then
        /// delegates to BackupVirtualMachine. The request and session live in fields only for the
        /// duration of this call, and the finally block clears them. Because of that, the resume
        /// helpers that test m_backupV3Request return early outside a V3 backup.
        /// </summary>
        public int BackupVirtualMachineV3(CVirtualMachine vm, VmBackupCoordinatorV3Request request)
        {
            // A null request returns INVALID_PARAM before any field is set, so the finally block
            // is not involved.
            if (request == null)
            {
                int missingRequestError = VMException.INVALID_PARAM;
                m_ErrorInfo.SetErrorInfo(missingRequestError, 0, "V3 backup request is missing.");
                CFunLog.SetFailureStep(V3StructuredLog.Backup.Completed(
                    V3LogSteps.Backup.RequestCheck,
                    "failed",
                    missingRequestError,
                    message: "V3 backup request is missing."));
                CFunLog.RecordReturn("BackupVirtualMachineV3", missingRequestError, CFunLog.Args(CFunLog.Mask, CFunLog.Mask));
                return missingRequestError;
            }

            m_backupV3Request = request;
            m_backupV3CurrentStep = V3LogSteps.Backup.CapabilityProbe;
            m_backupV3CurrentOperation = "VhdOperater.BackupVirtualMachineV3";
            // The trace is reset with this run's mode before the probe, so the provider recorded
            // next belongs to this run.
            m_backupExecutionTrace.Reset(request.BackupMode);
            try
            {
                bool sshClose = request.IsFreeESXi;
                // IsFreeESXi chooses the provider. On free ESXi, probe results are attributed to
                // the SSH transport operation in the logs.
                IEsxiBackupControl esxiBackupControl = EsxiBackupControlFactory.Create(
                    sshClose,
                    m_svrUtil,
                    m_ErrorInfo);
                m_backupExecutionTrace.RecordProvider(esxiBackupControl.ProviderName);
                // The session is given IsV3CancellationRequested so it can observe a cancellation
                // set on m_status.
                m_backupControlSession = new EsxiBackupControlSession(
                    esxiBackupControl,
                    IsV3CancellationRequested);
                EsxiBackupControlResult providerProbe = m_backupControlSession.ProbeCapabilities(vm);
                // A failed probe returns its own error code without starting the backup; the
                // fields are still cleared by the finally block.
                if (!providerProbe.Success)
                {
                    m_ErrorInfo.SetErrorInfo(providerProbe.ErrorCode, 0, providerProbe.ErrorMessage);
                    string providerErrorOperation = sshClose ? "IEsxiBackupSshTransport.Execute" : null;
                    CFunLog.SetFailureStep(V3StructuredLog.Backup.Completed(
                        V3LogSteps.Backup.CapabilityProbe,
                        "failed",
                        providerProbe.ErrorCode,
                        operation: providerErrorOperation,
                        message: providerProbe.ErrorMessage));
                    CFunLog.RecordFailure(providerErrorOperation, providerProbe.ErrorCode, providerProbe.ErrorMessage, null, CFunLog.Args(CFunLog.Mask));
                    CFunLog.RecordReturn("BackupVirtualMachineV3", providerProbe.ErrorCode, CFunLog.Args(CFunLog.Mask, "Provider:" + esxiBackupControl.ProviderName));
                    return providerProbe.ErrorCode;
                }
                CLog.WriteLine(V3StructuredLog.Backup.Completed(
                    V3LogSteps.Backup.CapabilityProbe,
                    "success",
                    0,
                    operation: sshClose ? "IEsxiBackupSshTransport.Execute" : null,
                    message: "provider=" + esxiBackupControl.ProviderName).ToString());
                // The current step moves to RequestCheck before delegating, so failures inside
                // BackupVirtualMachine are logged under that step.
                SetCurrentBackupV3Operation(V3LogSteps.Backup.RequestCheck, "VhdOperater.BackupVirtualMachineV3");
                int iRet = BackupVirtualMachine(
                    vm,
                    request.BackupMode,
                    1,
                    request.Thumbprint,
                    request.LastVersionPath,
                    request.DestinationPath,
                    request.StorageUserName,
                    request.StoragePassword,
                    sshClose,
                    request.NfsBasePath);
                if (iRet != 0)
                {
                    // Only a nonzero result is recorded here, tagged with the provider name.
                    CFunLog.RecordReturn("BackupVirtualMachineV3", iRet, CFunLog.Args(CFunLog.Mask, "Provider:" + esxiBackupControl.ProviderName));
                }
                return iRet;
            }
            finally
            {
                m_backupControlSession = null;
                m_backupV3Request = null;
            }
        }

        /// <summary>
        /// Reads m_status, which is set outside this method; it is also the predicate given to the
        /// control session.
        /// </summary>
        private bool IsV3CancellationRequested()
        {
            return m_status == RPC.TASK.rpc_task_status.STATUS_CANCELED;
        }

        /// <summary>
        /// Removes a partially written backup disk after cancellation. A blank path does nothing, a
        /// missing file is ignored, and delete errors are only logged. ConvertToIP maps the path
        /// before the existence check.
        /// </summary>
        private void DeleteCanceledV3BackupPoint(string saveDisk)
        {
            if (string.IsNullOrWhiteSpace(saveDisk))
            {
                return;
            }

            try
            {
                string localDiskPath = ConvertToIP(saveDisk);
                if (File.Exists(localDiskPath))
                {
                    File.Delete(localDiskPath);
                    CLog.WriteLine("[Vhd:DeleteCanceledV3BackupPoint] deleted:" + localDiskPath);
                }
            }
            catch (Exception cleanupEx)
            {
                CLog.WriteLine("[Vhd:DeleteCanceledV3BackupPoint] failed:" + cleanupEx.Message);
            }
        }

        /// <summary>
        /// Returns true, so the snapshot is kept for a later resume, only when all of these hold:
        /// the cancellation policy allows a resume, a V3 request is active, and a snapshot
        /// reference is given. The error must also be exactly the backup read error, and the
        /// manifest must show status paused_retry_scheduled with oneShotResume.enabled true and the
        /// same snapshotMor. Every other path, including a manifest that fails to load, returns
        /// false.
        /// </summary>
        private bool ShouldKeepSnapshotForResume(int error, string backupRoot, Vim25Api.ManagedObjectReference snapsMor)
        {
            if (!VmBackupCancellationPolicyV3.CanScheduleResume(IsV3CancellationRequested()))
            {
                CLog.WriteLine("[Vhd:ShouldKeepSnapshotForResume] task canceled; delete snapshot and discard resume state.");
                return false;
            }

            if (m_backupV3Request == null || snapsMor == null)
            {
                return false;
            }

            switch (error)
            {
                // These codes return false before the manifest is read.
                case 4315:
                case 49001:
                case VMException.NETWORK_ERROR:
                    return false;
            }
            if (error != VMException.DATACENTER_VIRTUALMACHINE_BACKUP_READ_ERR)
            {
                return false;
            }

            try
            {
                BackupManifestStoreV3 store = new BackupManifestStoreV3();
                JObject manifest = store.Load(backupRoot);
                string status = (string)manifest["status"] ?? "";
                // A missing oneShotResume object, a missing enabled value, or any value other than
                // true counts as disabled.
                bool resumeEnabled = (bool?)manifest["oneShotResume"]?["enabled"] == true;
                string currentSnapshotMor = (string)manifest["sourceIdentity"]?["snapshotMor"] ?? "";
                // A null snapshot value compares as empty, and the match ignores case.
                bool sameSnapshot = string.Equals(currentSnapshotMor, snapsMor.Value ?? "", StringComparison.OrdinalIgnoreCase);
                if (status == "paused_retry_scheduled"
                    && resumeEnabled
                    && sameSnapshot)
                {
                    return true;
                }

                CLog.WriteLine(string.Format(
                    "[Vhd:ShouldKeepSnapshotForResume] delete snapshot. error:{0}, status:{1}, resumeEnabled:{2}, sameSnapshot:{3}",
                    error,
                    status,
                    resumeEnabled,
                    sameSnapshot));
            }
            catch (Exception manifestEx)
            {
                CLog.WriteLine("[Vhd:ShouldKeepSnapshotForResume] manifest validation failed; delete snapshot: " + manifestEx.Message);
            }

            return false;
        }

        /// <summary>
        /// Replaces a nonzero error with the user-facing code that VmBackupResumeErrorPolicyV3
        /// derives from the manifest. It does nothing on cancellation, outside V3, or when the
        /// error is 0. A mapping of 0, or a manifest exception, leaves error unchanged and only
        /// logs.
        /// </summary>
        private void ApplyV3ResumeErrorPolicy(string backupRoot, ref int error)
        {
            if (!VmBackupCancellationPolicyV3.CanScheduleResume(IsV3CancellationRequested()) || m_backupV3Request == null)
            {
                return;
            }

            if (error == 0)
            {
                return;
            }

            try
            {
                BackupManifestStoreV3 store = new BackupManifestStoreV3();
                JObject manifest = store.Load(backupRoot);
                int mappedError = VmBackupResumeErrorPolicyV3.MapPausedResumeError(manifest, error);
                if (mappedError == 0)
                {
                    string status = (string)manifest["status"] ?? "";
                    bool resumeEnabled = (bool?)manifest["oneShotResume"]?["enabled"] == true;
                    long manifestLastErrorCode = GetJsonInt64(manifest["lastError"]?["code"]);
                    long manifestLastVixCode = GetJsonInt64(manifest["lastError"]?["vixCode"]);
                    long manifestLastWin32Error = GetJsonInt64(manifest["lastError"]?["win32Error"]);
                    CLog.WriteLine(string.Format(
                        "[Vhd:ApplyV3ResumeErrorPolicy] skip mapping: fallback:{0}, status:{1}, resumeEnabled:{2}, lastError.code:{3}, vixCode:{4}, win32Error:{5}, backupRoot:{6}",
                        error,
                        status,
                        resumeEnabled,
                        manifestLastErrorCode,
                        manifestLastVixCode,
                        manifestLastWin32Error,
                        backupRoot));
                    return;
                }

                string lastErrorMessage = VmBackupResumeErrorPolicyV3.LastErrorMessage(manifest);
                // The original code goes in as the second SetErrorInfo argument, while the mapped
                // code becomes the main error.
                m_ErrorInfo.SetErrorInfo(mappedError, error, "[Vhd:ApplyV3ResumeErrorPolicy] " + lastErrorMessage);
                CLog.WriteLine(string.Format(
                    "[Vhd:ApplyV3ResumeErrorPolicy] map VMDiskCore error:{0} to user error:{1}, backupRoot:{2}",
                    error,
                    mappedError,
                    backupRoot));
                error = mappedError;
            }
            catch (Exception manifestEx)
            {
                CLog.WriteLine("[Vhd:ApplyV3ResumeErrorPolicy] skip mapping: " + manifestEx.Message);
            }
        }

        /// <summary>
        /// Marks the manifest paused for a resume, and only when the error equals
        /// VDiskProcessInterruptedError, no cancellation is pending and a V3 request is active.
        /// Returns true only after Save succeeds. A committed manifest, missing checkpoint material
        /// or any exception returns false without saving.
        /// </summary>
        private bool MarkV3ResumeInterrupted(string backupRoot, int error)
        {
            if (!VmBackupCancellationPolicyV3.CanScheduleResume(IsV3CancellationRequested()) || m_backupV3Request == null || error != VDiskProcessInterruptedError)
            {
                return false;
            }

            try
            {
                BackupManifestStoreV3 store = new BackupManifestStoreV3();
                JObject manifest = store.Load(backupRoot);
                string currentStatus = (string)manifest["status"] ?? "";
                if (currentStatus == "committed"
                    || currentStatus == "disk_data_committed")
                {
                    CLog.WriteLine("[Vhd:MarkV3ResumeInterrupted] skip completed manifest:" + currentStatus);
                    return false;
                }

                string resumeMaterialReason;
                // Resume marking requires every disk to have a target file and matching segment
                // checkpoints; otherwise a resume would have nothing to continue from.
                if (!HasV3ResumeCheckpointMaterial(backupRoot, manifest, out resumeMaterialReason))
                {
                    CLog.WriteLine("[Vhd:MarkV3ResumeInterrupted] skip resume marking:" + resumeMaterialReason);
                    return false;
                }

                // lastError and oneShotResume are created when absent or not objects, so the
                // fields below can always be assigned.
                JObject lastError = manifest["lastError"] as JObject;
                if (lastError == null)
                {
                    lastError = new JObject();
                    manifest["lastError"] = lastError;
                }
                manifest["status"] = "paused_retry_scheduled";
                // code, category and message are always overwritten. stage, vixCode and win32Error
                // are only defaulted when absent, which keeps values recorded earlier.
                lastError["code"] = VDiskProcessInterruptedError;
                lastError["category"] = "vmdiskcore_process_interrupted";
                lastError["message"] = "VMDiskCore.exe interrupted during V3 backup transfer.";
                if (lastError["stage"] == null)
                {
                    lastError["stage"] = "process";
                }
                if (lastError["vixCode"] == null)
                {
                    lastError["vixCode"] = 0;
                }
                if (lastError["win32Error"] == null)
                {
                    lastError["win32Error"] = 0;
                }

                JObject oneShotResume = manifest["oneShotResume"] as JObject;
                if (oneShotResume == null)
                {
                    oneShotResume = new JObject();
                    manifest["oneShotResume"] = oneShotResume;
                }
                oneShotResume["enabled"] = true;
                oneShotResume["reason"] = "vmdiskcore_process_interrupted";
                // attemptCount goes up by one from its stored value each time this method marks
                // the manifest.
                oneShotResume["attemptCount"] = GetJsonInt64(oneShotResume["attemptCount"]) + 1;

                // Disk entries are updated in the same JObject before the single Save, so the
                // status and disk changes are written together.
                MarkInterruptedDisksForResume(manifest["disks"] as JArray);

                store.Save(backupRoot, manifest);
                CLog.WriteLine("[Vhd:MarkV3ResumeInterrupted] manifest paused for resume:" + store.ManifestPath(backupRoot));
                return true;
            }
            catch (Exception manifestEx)
            {
                CLog.WriteLine("[Vhd:MarkV3ResumeInterrupted] failed:" + manifestEx.Message);
                return false;
            }
        }

        /// <summary>
        /// Checks every disk in the manifest for resume material: a diskId, a targetPath whose file
        /// exists under backupRoot, and a segments array. Each segment needs an id and a checkpoint
        /// file whose diskId, segmentId and targetPath match, ignoring case. The first failure sets
        /// reason and returns false.
        /// </summary>
        private bool HasV3ResumeCheckpointMaterial(string backupRoot, JObject manifest, out string reason)
        {
            reason = "";
            JArray disks = manifest == null ? null : manifest["disks"] as JArray;
            if (disks == null || disks.Count == 0)
            {
                reason = "disks are missing";
                return false;
            }

            // OfType skips entries that are not JSON objects, both here and for segments, so such
            // entries are never checked.
            foreach (JObject diskToken in disks.OfType<JObject>())
            {
                string diskId = (string)diskToken["diskId"] ?? "";
                string targetRelativePath = (string)diskToken["targetPath"] ?? "";
                if (string.IsNullOrWhiteSpace(diskId))
                {
                    reason = "diskId is missing";
                    return false;
                }
                if (string.IsNullOrWhiteSpace(targetRelativePath))
                {
                    reason = "targetPath is missing:" + diskId;
                    return false;
                }

                string targetPath = Path.Combine(backupRoot, targetRelativePath);
                if (!File.Exists(targetPath))
                {
                    reason = "disk target is missing:" + diskId;
                    return false;
                }

                JArray segments = diskToken["segments"] as JArray;
                if (segments == null)
                {
                    reason = "disk segments are missing:" + diskId;
                    return false;
                }

                // An empty segment list is accepted only when IsV3CompletedNoRangeDisk approves
                // the disk.
                if (segments.Count == 0)
                {
                    if (IsV3CompletedNoRangeDisk(diskToken, segments))
                    {
                        continue;
                    }

                    reason = "disk segments are missing:" + diskId;
                    return false;
                }

                foreach (JObject segmentToken in segments.OfType<JObject>())
                {
                    string segmentId = (string)segmentToken["segmentId"] ?? "";
                    if (string.IsNullOrWhiteSpace(segmentId))
                    {
                        reason = "segmentId is missing:" + diskId;
                        return false;
                    }

                    // For example, segment "s1" is looked up at
                    // backupRoot\checkpoints\s1.checkpoint.json.
                    string checkpointPath = Path.Combine(backupRoot, "checkpoints", segmentId + ".checkpoint.json");
                    if (!File.Exists(checkpointPath))
                    {
                        reason = "checkpoint is missing:" + segmentId;
                        return false;
                    }

                    // Malformed checkpoint JSON throws here; in MarkV3ResumeInterrupted that
                    // exception is caught and the marking returns false.
                    JObject checkpoint = JObject.Parse(File.ReadAllText(checkpointPath, Encoding.UTF8));
                    string checkpointDiskId = (string)checkpoint["diskId"] ?? "";
                    string checkpointSegmentId = (string)checkpoint["segmentId"] ?? "";
                    string checkpointTarget = (string)checkpoint["targetPath"] ?? "";
                    if (!string.Equals(checkpointDiskId, diskId, StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(checkpointSegmentId, segmentId, StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(checkpointTarget, targetRelativePath, StringComparison.OrdinalIgnoreCase))
                    {
                        reason = "checkpoint identity mismatch:" + segmentId;
                        return false;
                    }
                }
            }

            return true;
        }

    }
}
