/*
 * Runs VM backup tasks for the RPC VMware operator interface in two variants with the same shape.
 * Each method registers logging for the calling thread and marks the task running through a local
 * TaskCallBack. It then walks the requested VMs in order: connect to vCenter, find the host, get
 * its thumbprint, locate the VM, and run the backup on a worker thread while the calling thread
 * polls progress and cancellation every two seconds. Each VM carries an equal integer share of a
 * 0–100 progress scale and its failures are reported per item; some failures stop the whole loop,
 * while others skip to the next VM. After the loop, the success count and the task's cancel status
 * decide a failed, partial, succeeded or cancelled result, and logging and memory are cleaned up.
 * BackupExecV2 also reuses one vCenter connection per address, builds paths on mounted storage,
 * and catches exceptions from the run and from final reporting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using CSharpRPC;
using RPC.CMN;
using RPC.VM;
using VMM65;

namespace UtilService
{
    public partial class VmESXiHandler : RpcVMWareOperator.Iface, RpcVMWareOperator.ISync
    {
        /// <summary>
        /// Backs up each VM in execParam.BackupVMs in order and returns the last vmError written.
        /// The return value therefore reflects the final item handled or the point where the loop
        /// stopped, while per-item outcomes go out through TaskCallBack. Every item opens its own
        /// vCenter connection and closes it after its backup.
        /// </summary>
        public int BackupExec(int iTaskID, VMBackupExecParam execParam)
        {
            // The start time arrives in network byte order and is converted to host order before
            // CLog.Init uses it for this task's log.
            CLog.Init(IPAddress.NetworkToHostOrder(execParam.IStartTime), iTaskID, "Backup");
            // The managed thread id serves as the job id: it keys the log name registered below,
            // is handed to the operator through SetTID, and is passed to CLog.ClearUp at the end.
            var jobId = Environment.CurrentManagedThreadId;
            CLog.dicMethods.Remove(jobId);
            var funcName = "backup" + jobId;
            // Add throws when the key is already present, so any old entry for this thread id is
            // removed before the name for this run is registered.
            if (CLog.dicMethods.ContainsKey(jobId)) CLog.dicMethods.Remove(jobId);
            CLog.dicMethods.Add(jobId, funcName);

            CLog.WriteLine(Environment.NewLine);
            CLog.WriteLine("<----------------------------------------------------->");
            CLog.WriteLine("begin backup:");
            // All task and item status below is sent through this one callback object, which talks
            // to an endpoint on the local machine.
            var taskCallBack = new TaskCallBack("127.0.0.1", 9078);
            var ht = new Hashtable();
            var vmError = 0;
            int iSucessCount = 0;
            var iProgress = 0;
            long iTaskTotalSize = 0;

            var strErrorInfo = "";
            var strThumbprint = "";
            // Marks the task active before any work; SetTaskStatus(iTaskID, false) clears it once
            // the result has been sent.
            SetTaskStatus(iTaskID, true);
            taskCallBack.SetTaskStat(iTaskID, emTaskStat.TS_Running);
            // While VMs run, the total size is a fixed 100, so completed size works as a
            // percentage; after the loop it is replaced by the summed item sizes.
            taskCallBack.SetTaskTotalSize(iTaskID, 100);
            // An empty list skips the loop, which also keeps the division below from dividing by
            // zero. With no successes the task then ends as failed with code 2.
            if (execParam.BackupVMs.Count == 0)
            {
                vmError = 2;
                CLog.WriteLine("backup vm count:0");
                strErrorInfo = "backup vm count:0";
            }
            else
            {
                // Each VM gets an integer share of the 100-point scale. With 3 VMs each gets 33,
                // so the items add up to 99, and the SetTaskCompletedSize(iTaskID, 100) after the
                // loop closes the gap.
                int iWeight = 100/execParam.BackupVMs.Count;
                foreach (var item in execParam.BackupVMs)
                {
                    CvCenter vCentr = null;
                    CvExsi exsi = null;
                    var version = 1.0;
                    CLog.WriteLine("BackupExec vCenter Addr:" + item.StrVCenterIP);
                    // Cancellation is checked before each VM, so a cancelled task stops at the
                    // next item boundary and the remaining VMs get no item report.
                    if (IsCancel(iTaskID))
                    {
                        CLog.WriteLine("User cancel Task :" + iTaskID + ".");
                        vmError = 4300;
                        strErrorInfo = "task has been cannel.";
                        break;
                    }
                    vCentr = new CvCenter();
                    // A failed connection marks this item failed and breaks out of the loop, so
                    // later VMs are not attempted. The host lookups below do the same, while the
                    // thumbprint and VM lookups skip only the current item.
                    vmError = vCentr.connect(item.StrVCenterIP, item.StrVCenterUserName,
                        item.StrVCenterPassword, item.IVCenterPort);
                    if (vmError != 0)
                    {
                        iProgress += iWeight;
                        strErrorInfo = "[Esxi:BakV1]conn: " + vCentr.GetErrorInfo().GetErrorInfo();
                        taskCallBack.SetTaskCompletedSize(iTaskID, iProgress);
                        taskCallBack.SetTaskItemCompletedSize(iTaskID, item.StrUuid, 100);
                        taskCallBack.SetTaskItemRealBackupMode(iTaskID, item.StrUuid, item.BackupMode);
                        taskCallBack.SetTaskItemStat(iTaskID, item.StrUuid, emTaskStat.TS_Finished);
                        taskCallBack.SetTaskItemResult(iTaskID, item.StrUuid, emTaskResult.TR_Failed, vmError,
                            strErrorInfo);
                        break;
                    }
                    // A zero return from ListEsxiHost for the requested host counts as failure,
                    // with the code and text taken from vCentr's error info.
                    if (vCentr.ListEsxiHost(item.StrVHostIP, false, true) == 0)
                    {
                        CLog.WriteLine("No Exsi");
                        vmError = vCentr.GetErrorInfo().GetErrorCode();
                        strErrorInfo = "[Esxi:BakV1]listEsxi: " + vCentr.GetErrorInfo().GetErrorInfo();
                        iProgress += iWeight;
                        taskCallBack.SetTaskCompletedSize(iTaskID, iProgress);
                        taskCallBack.SetTaskItemCompletedSize(iTaskID, item.StrUuid, 100);
                        taskCallBack.SetTaskItemRealBackupMode(iTaskID, item.StrUuid, item.BackupMode);
                        taskCallBack.SetTaskItemStat(iTaskID, item.StrUuid, emTaskStat.TS_Finished);
                        taskCallBack.SetTaskItemResult(iTaskID, item.StrUuid, emTaskResult.TR_Failed, vmError,
                            strErrorInfo);
                        break;
                    }
                    exsi = vCentr.GetExsi(item.StrVHostIP);
                    CLog.WriteLine("BackupExec VMESxi Addr:" + item.StrVHostIP);
                    if (exsi == null)
                    {
                        CLog.WriteLine("ErrorVMNotExistsExsi");
                        vmError = 4208;
                        strErrorInfo = "[Esxi:BakV1]NoEsxi: " + vCentr.GetErrorInfo().GetErrorInfo();
                        iProgress += iWeight;
                        taskCallBack.SetTaskCompletedSize(iTaskID, iProgress);
                        taskCallBack.SetTaskItemCompletedSize(iTaskID, item.StrUuid, 100);
                        taskCallBack.SetTaskItemRealBackupMode(iTaskID, item.StrUuid, item.BackupMode);
                        taskCallBack.SetTaskItemStat(iTaskID, item.StrUuid, emTaskStat.TS_Finished);
                        taskCallBack.SetTaskItemResult(iTaskID, item.StrUuid, emTaskResult.TR_Failed, vmError,
                            strErrorInfo);
                        break;
                    }
                    // The host version decides which backup call the worker thread makes.
                    version = exsi.GetVersion();
                    // GetThumbprint fills strThumbprint by reference; the variable is shared by
                    // all items and overwritten for each host.
                    vmError = GetThumbprint(vCentr, exsi, ref strThumbprint);
                    if (vmError != 0)
                    {
                        CLog.WriteLine("Cannot get Thumbprint");
                        iProgress += iWeight;
                        strErrorInfo = "[Esxi:BakV1]thumb: " + exsi.GetErrorInfo().GetErrorInfo();
                        taskCallBack.SetTaskCompletedSize(iTaskID, iProgress);
                        taskCallBack.SetTaskItemCompletedSize(iTaskID, item.StrUuid, 100);
                        taskCallBack.SetTaskItemRealBackupMode(iTaskID, item.StrUuid, item.BackupMode);
                        taskCallBack.SetTaskItemStat(iTaskID, item.StrUuid, emTaskStat.TS_Finished);
                        taskCallBack.SetTaskItemResult(iTaskID, item.StrUuid, emTaskResult.TR_Failed, vmError,
                            strErrorInfo);
                        continue;
                    }
                    //get specific VM
                    var vm = exsi.GetSpecificVirtualMachine(item.StrRealUuid, item.StrVmName);

                    if (vm == null)
                    {
                        CLog.WriteLine("ErrorVmNoVm");
                        vmError = exsi.GetErrorInfo().GetErrorCode();
                        strErrorInfo = "[Esxi:BakV1]NoVM: " + exsi.GetErrorInfo().GetErrorInfo();
                        // Only code 4267 from the host is passed through with its own message. Any
                        // other failure to find the VM is reported as 4228 with a fixed message.
                        if (vmError != 4267)
                        {
                            vmError = 4228;
                            strErrorInfo = "[Esxi:BakV1] vm not exist.";
                        }
                        iProgress += iWeight;
                        taskCallBack.SetTaskCompletedSize(iTaskID, iProgress);
                        taskCallBack.SetTaskItemCompletedSize(iTaskID, item.StrUuid, 100);
                        taskCallBack.SetTaskItemRealBackupMode(iTaskID, item.StrUuid, item.BackupMode);
                        taskCallBack.SetTaskItemStat(iTaskID, item.StrUuid, emTaskStat.TS_Finished);
                        taskCallBack.SetTaskItemResult(iTaskID, item.StrUuid, emTaskResult.TR_Failed, vmError,
                            strErrorInfo);
                        continue;
                    }
                    // The VM's id is replaced with the task item's id, so the catch block's
                    // callbacks, which read vm.m_strUuid, address the same item as the other
                    // reports.
                    vm.m_strUuid = item.StrUuid;
                    
                    // A new operator per VM, bound to this vCenter connection and given the task
                    // callback, this item's weight and the job id.
                    var ivOperater = new COperater(vCentr.GetConnect());
                    ivOperater.SetCallBack(taskCallBack, iTaskID);
                    ivOperater.SetWeight(iWeight);
                    ivOperater.SetTID(jobId);
                    //generate destination path
                    var strDesPath = execParam.BackupStorage.StrUriPath;
                    // The destination is StrUriPath, StrBackupFolder and StrBackuptime joined with
                    // the platform separator; R, vm1 and T2 give R/vm1/T2 where the separator is
                    // '/'.
                    strDesPath = strDesPath + System.IO.Path.DirectorySeparatorChar + item.StrBackupFolder;
                    strDesPath = strDesPath + System.IO.Path.DirectorySeparatorChar + execParam.StrBackuptime;

                    //get last version path
                    var strLastVerPaths = "";
                    // A previous-version path is built only when the mode is not 1 and the
                    // dependency point has a positive time. It joins the dependency's backup time
                    // and a tag mapped from IBackupMode (3 gives INCR, 2 gives DIFF, anything else
                    // FULL); R, vm1, T1 and IBackupMode 2 give "R/vm1/T1 DIFF".
                    if (item.BackupMode != 1 && item.DependePoint.IBackupTime > 0)
                    {
                        var backupMode = "FULL";
                        if (item.DependePoint.IBackupMode == 3)
                        {
                            backupMode = "INCR";
                        }
                        else if (item.DependePoint.IBackupMode == 2)
                        {
                            backupMode = "DIFF";
                        }
                        strLastVerPaths = execParam.BackupStorage.StrUriPath +
                                          System.IO.Path.DirectorySeparatorChar + item.StrBackupFolder + System.IO.Path.DirectorySeparatorChar +
                                          item.DependePoint.StrBackupTime + " " + backupMode;
                        CLog.WriteLine(strLastVerPaths);
                    }
                    else if (item.DependePoint.IBackupTime <= 0)
                    {
                        CLog.WriteLine("IBackupTime is bad! " + item.DependePoint.IBackupTime);
                    }
                    else if (item.BackupMode == 1)
                    {
                        CLog.WriteLine("BackupMode is BackupModeFull! ");
                    }
                    // The backup runs on a separate thread that writes vmError, strErrorInfo,
                    // iTaskTotalSize and iSucessCount captured from this method. The calling
                    // thread reads them only after the untimed Join below has returned.
                    var thread = new Thread((obj) =>
                    {
                        try
                        {
                            // Versions strictly above 5.5 use BackupVirtualMachine with the host's
                            // m_bFree flag; 5.5 and lower use BackupVirtualMachine_v55. For
                            // example, 6.0 takes the first call and 5.5 the second.
                            if (version > 5.5)
                            {
                                vmError = ivOperater.BackupVirtualMachine(vm, item.BackupMode,
                                    0, strThumbprint, strLastVerPaths, strDesPath,
                                    execParam.BackupStorage.StrUserName,
                                    execParam.BackupStorage.StrPassword,
                                    exsi.m_bFree);
                            }
                            else
                            {
                                vmError = ivOperater.BackupVirtualMachine_v55(vm, item.BackupMode,
                                    0, strThumbprint, strLastVerPaths, strDesPath,
                                    execParam.BackupStorage.StrUserName,
                                    execParam.BackupStorage.StrPassword);
                            }
                        }
                        catch (Exception e)
                        {
                            // An exception reports the item as failed right here. Because vmError
                            // is then nonzero, the check below keeps the item out of the success
                            // count.
                            vmError = 4225;
                            ivOperater.SetOperateFailed(true);
                            iProgress += iWeight;
                            strErrorInfo = "[Esxi:BakV1] backup vm ex:" + e.Message;
                            taskCallBack.SetTaskCompletedSize(iTaskID, iProgress);
                            taskCallBack.SetTaskItemCompletedSize(iTaskID, vm.m_strUuid, 100);
                            taskCallBack.SetTaskItemRealBackupMode(iTaskID, vm.m_strUuid, item.BackupMode);
                            taskCallBack.SetTaskItemStat(iTaskID, vm.m_strUuid, emTaskStat.TS_Finished);
                            taskCallBack.SetTaskItemResult(iTaskID, vm.m_strUuid, emTaskResult.TR_Failed,
                                vmError, strErrorInfo);
                        }
                        // An item counts as a success and adds its size to the task total only
                        // when the operator reports success and vmError is 0. Otherwise the
                        // operator's error text replaces strErrorInfo.
                        if (ivOperater.GetOperateResult() && vmError == 0)
                        {
                            iTaskTotalSize += ivOperater.GetItemTotalSize();
                            iSucessCount++;
                        }
                        else
                        {
                            strErrorInfo = ivOperater.GetErrorInfo().GetErrorInfo();
                        }
                    });
                    thread.Start();
                    // Join with a 2-second timeout turns the wait into a polling loop. Each tick
                    // adds the operator's progress to the share already completed; with iProgress
                    // at 50 and progress 10 the task shows 60.
                    while (!thread.Join(2000))
                    {
                        var progress = ivOperater.GetProgress();
                        if (progress > 0)
                        {
                            taskCallBack.SetTaskCompletedSize(iTaskID, iProgress + progress);
                        }
                        // On cancellation the operator is given status 5 and polling stops. The
                        // untimed Join below still waits for the worker to return before the
                        // shared counters are read.
                        if (IsCancel(iTaskID))
                        {
                            ivOperater.SetStatus(5);
                            break;
                        }
                    }
                    thread.Join();
                    // The item's full weight is added whatever its outcome, so completed size
                    // moves forward once per VM.
                    iProgress += iWeight;
                    taskCallBack.SetTaskCompletedSize(iTaskID, iProgress);

                    // The storage path is disconnected and this item's vCenter session is closed
                    // before the next VM opens its own.
                    ivOperater.DisConnectRemotePath(execParam.BackupStorage.StrUriPath);
                    vCentr?.disconnect();
                }
            }

            // Completed size is forced to 100 to cover the integer remainder and any items not
            // reached. Total size switches to the summed item sizes.
            taskCallBack.SetTaskCompletedSize(iTaskID, 100);
            taskCallBack.SetTaskTotalSize(iTaskID, iTaskTotalSize);

            // The success count picks the result: 0 gives failed, fewer than the VM count gives
            // partial, and all gives succeeded; 2 of 3 is partial. A cancel status for the task in
            // m_hashTaskStatus overrides whichever was chosen.
            var result = emTaskResult.TR_Unknown;
            if (iSucessCount == 0)
                result = emTaskResult.TR_Failed;
            else if (iSucessCount > 0 && iSucessCount < execParam.BackupVMs.Count)
                result = emTaskResult.TR_Partial;
            else if (iSucessCount == execParam.BackupVMs.Count)
                result = emTaskResult.TR_Succeed;

            if (m_hashTaskStatus[iTaskID] == emTaskStat.TS_Cancel) result = emTaskResult.TR_Cancelled;

            // The error code is sent only with a failed result; partial, succeeded and cancelled
            // results go out with 0 but keep the last error text.
            taskCallBack.SetTaskResult(iTaskID, result, result == emTaskResult.TR_Failed ? vmError : 0,
                strErrorInfo);
            SetTaskStatus(iTaskID, false);
            CLog.WriteLine("Task <" + iTaskID + "> Finished Result : " + (int) result + "Completed Size : " + iTaskTotalSize);

            if (ht != null)
            {
                if (ht.Keys.Count > 0)
                {
                    foreach (var key in ht.Keys)
                    {
                        var vCenter = (CvCenter) ht[key];
                        vCenter.disconnect();
                    }
                }
            }
            // Cleanup runs last, after the result has been reported, and CLog.ClearUp takes the
            // job id registered at the start.
            ClearMemory();
            CLog.ClearUp(jobId);
            return vmError;
        }

        /// <summary>
        /// Follows the same flow as BackupExec, with three differences. vCenter connections are
        /// cached per address in ht and closed only after the loop. Destinations are built on
        /// mounted storage paths. Exceptions from the loop or from final reporting are caught and
        /// turned into code 4225.
        /// </summary>
        public int BackupExecV2(int iTaskID, VMBackupExecParamV2 execParam)
        {
            CLog.Init(IPAddress.NetworkToHostOrder(execParam.IStartTime), iTaskID, "Backup");
            var jobId = Environment.CurrentManagedThreadId;
            CLog.dicMethods.Remove(jobId);
            var funcName = "backupV2" + jobId;
            if (CLog.dicMethods.ContainsKey(jobId)) CLog.dicMethods.Remove(jobId);
            CLog.dicMethods.Add(jobId, funcName);

            CLog.WriteLine(Environment.NewLine);
            CLog.WriteLine("<----------------------------------------------------->");
            CLog.WriteLine("begin backupV2:");
            var taskCallBack = new TaskCallBack("127.0.0.1", 9078);
            // Keys are vCenter addresses and values are the connected CvCenter objects; the
            // cleanup after the loop disconnects every entry.
            var ht = new Hashtable();

            var vmError = 0;
            int iSucessCount = 0;
            var iProgress = 0;
            long iTaskTotalSize = 0;

            var strErrorInfo = "";
            var strThumbprint = "";
            
            // An exception escaping the item loop ends the loop at that point. The reporting block
            // after the catch still runs with the counters gathered so far.
            try
            {
                SetTaskStatus(iTaskID, true);
                taskCallBack.SetTaskStat(iTaskID, emTaskStat.TS_Running);
                taskCallBack.SetTaskTotalSize(iTaskID, 100);
                if (execParam.BackupVMs.Count == 0)
                {
                    vmError = 2;
                    strErrorInfo = "[BakV2] paramete is invalid:backup vm count:0";
                    CLog.WriteLine("backup vm count:0");
                }
                else
                {
                    int iWeight = 100/execParam.BackupVMs.Count;
                    foreach (var item in execParam.BackupVMs)
                    {
                        CvCenter vCentr = null;
                        CvExsi exsi = null;
                        var version = 1.0;
                        CLog.WriteLine("BackupExec vCenter Addr:" + item.StrVCenterIP);
                        if (IsCancel(iTaskID))
                        {
                            vmError = 4300;
                            strErrorInfo = "task has been cancel.";
                            break;
                        }
                        // A cached connection is reused without reconnecting, but the host is
                        // listed and looked up again for each item, because each item carries its
                        // own StrVHostIP.
                        if (ht.ContainsKey(item.StrVCenterIP))
                        {
                            vCentr = (CvCenter) ht[item.StrVCenterIP];
                            if (vCentr.ListEsxiHost(item.StrVHostIP, false, true) == 0)
                            {
                                vmError = vCentr.GetErrorInfo().GetErrorCode();
                                strErrorInfo = "[BakV2] list host=>" + vCentr.GetErrorInfo().GetErrorInfo();
                                iProgress += iWeight;
                                InvokeCallback(taskCallBack, iProgress, iTaskID, item.StrUuid, item.BackupMode,
                                    vmError, strErrorInfo);
                                break;
                            }
                            exsi = vCentr.GetExsi(item.StrVHostIP);
                            CLog.WriteLine("BackupExec VMESxi Addr:" + item.StrVHostIP);
                            if (exsi == null)
                            {
                                vmError = 4208;
                                strErrorInfo = "[BakV2] backup host ip not found in vCenter.";
                                iProgress += iWeight;
                                InvokeCallback(taskCallBack, iProgress, iTaskID, item.StrUuid, item.BackupMode,
                                    vmError, strErrorInfo);
                                break;
                            }
                            version = exsi.GetVersion();
                        }
                        else
                        {
                            vCentr = new CvCenter();
                            vmError = vCentr.connect(item.StrVCenterIP, item.StrVCenterUserName,
                                item.StrVCenterPassword, item.IVCenterPort);
                            if (vmError != 0)
                            {
                                iProgress += iWeight;
                                strErrorInfo = vCentr.GetErrorInfo().GetErrorInfo();
                                InvokeCallback(taskCallBack, iProgress, iTaskID, item.StrUuid, item.BackupMode,
                                    vmError, strErrorInfo);
                                break;
                            }
                            if (vCentr.ListEsxiHost(item.StrVHostIP, false, true) == 0)
                            {
                                CLog.WriteLine("No Exsi");
                                vmError = vCentr.GetErrorInfo().GetErrorCode();
                                strErrorInfo = vCentr.GetErrorInfo().GetErrorInfo();
                                iProgress += iWeight;
                                InvokeCallback(taskCallBack, iProgress, iTaskID, item.StrUuid, item.BackupMode,
                                    vmError, strErrorInfo);
                                break;
                            }
                            exsi = vCentr.GetExsi(item.StrVHostIP);
                            CLog.WriteLine("BackupExec VMESxi Addr:" + item.StrVHostIP);
                            if (exsi == null)
                            {
                                CLog.WriteLine("ErrorVMNotExistsExsi");
                                vmError = 4208;
                                strErrorInfo = "[BakV2] backup host ip not exist in vCenter.";
                                iProgress += iWeight;
                                InvokeCallback(taskCallBack, iProgress, iTaskID, item.StrUuid, item.BackupMode,
                                    vmError, strErrorInfo);
                                break;
                            }
                            version = exsi.GetVersion();
                            // A connection is cached only once its host has been found; on the
                            // failure branches above, the loop breaks before caching.
                            ht.Add(item.StrVCenterIP, vCentr);
                        }
                        // As in BackupExec, a thumbprint or VM lookup failure skips only this
                        // item, while connection and host failures above break out of the loop.
                        vmError = GetThumbprint(vCentr, exsi, ref strThumbprint);
                        if (vmError != 0)
                        {
                            CLog.WriteLine("Cannot get Thumbprint");
                            iProgress += iWeight;
                            strErrorInfo = "[BakV2] Failed to get strThumpprint.";
                            InvokeCallback(taskCallBack, iProgress, iTaskID, item.StrUuid, item.BackupMode,
                                vmError, strErrorInfo);
                            continue;
                        }
                        //get specific VM
                        var vm = GetVmEntity(item.StrRealUuid, exsi, item.StrVmName);

                        if (vm == null)
                        {
                            CLog.WriteLine("ErrorVmNoVm");
                            vmError = exsi.GetErrorInfo().GetErrorCode();
                            strErrorInfo = exsi.GetErrorInfo().GetErrorInfo();
                            if (vmError != 4267)
                            {
                                vmError = 4228;
                                strErrorInfo = "Vm not exist.";
                            }
                            iProgress += iWeight;
                            InvokeCallback(taskCallBack, iProgress, iTaskID, item.StrUuid, item.BackupMode,
                                vmError, strErrorInfo);
                            continue;
                        }
                        vm.m_strUuid = item.StrUuid;

                        // InstantOperater takes the connection and the host object, and its two
                        // further arguments are passed as null.
                        var ivOperater = new InstantOperater(vCentr.GetConnect(), exsi, (ServiceUtil) null, (CvExsi) null);
                        ivOperater.SetCallBack(taskCallBack, iTaskID);
                        ivOperater.SetWeight(iWeight);
                        ivOperater.SetTID(jobId);
                        //generate destination path
                        var splitChar = GetSplitChar(execParam.BackupStorage.StrUriPath);
                        var mountedPath = "";
                        // For full backups the destination is built under a fixed mount folder on
                        // the storage drive, taking the root of StrUriPath as the drive, e.g. "D:\".
                        if (item.BackupMode == 1)
                            mountedPath = System.IO.Path.GetPathRoot(execParam.BackupStorage.StrUriPath) + "AOMEI NFS Mount" + System.IO.Path.DirectorySeparatorChar + item.StrMountPath;
                        // For mode 1 this is the destination; the branch below rebuilds it from
                        // StrMountPath for items with a usable dependency point.
                        var strDesPath = mountedPath + splitChar + execParam.StrBackuptime;
                        //get last version path
                        var strLastVerPaths = "";
                        // A mount path with this prefix is rewritten into a UNC path on this
                        // machine: the three leading backslashes become two backslashes, the
                        // address from GetLocalIps() and one backslash. This runs after the mode-1
                        // destination was built from the original value. It runs before the branch
                        // below and the backup call, which both read the rewritten StrMountPath.
                        if (item.StrMountPath.StartsWith(@"\\\$aomeinfs_"))
                        {
                            item.StrMountPath = @"\\" + GetLocalIps() + @"\" + item.StrMountPath.Substring(
                                    @"\\\".Length);
                        }
                        // With a positive dependency time and a mode other than 1, the destination
                        // and the previous-version path both sit directly under the mount path.
                        // Mount M, time T2, dependency T1 and IBackupMode 3 give M+sep+T2 and
                        // "M+sep+T1 INCR".
                        if (item.BackupMode != 1 && item.DependePoint.IBackupTime > 0)
                        {
                            mountedPath = item.StrMountPath;
                            strDesPath = mountedPath + splitChar + execParam.StrBackuptime;

                            var backupMode = "FULL";
                            if (item.DependePoint.IBackupMode == 3)
                            {
                                backupMode = "INCR";
                            }
                            else if (item.DependePoint.IBackupMode == 2)
                            {
                                backupMode = "DIFF";
                            }
                            strLastVerPaths = mountedPath + splitChar + item.DependePoint.StrBackupTime +
                                              " " +
                                              backupMode;
                            CLog.WriteLine(strLastVerPaths);
                        }
                        else if (item.BackupMode == 1)
                        {
                            CLog.WriteLine("BackupMode is BackupModeFull! ");
                        }
                        // Unlike BackupExec, this check stands apart from the chain above, so a
                        // mode-1 item with a dependency time that is not positive logs both
                        // messages.
                        if (item.DependePoint.IBackupTime <= 0)
                        {
                            CLog.WriteLine("IBackupTime is bad! " + item.DependePoint.IBackupTime);
                        }
                        // The worker passes 1 where BackupExec passes 0 and adds the mount path.
                        // There is no version switch: every host goes through
                        // BackupVirtualMachine.
                        var thread = new Thread((obj) =>
                        {
                            try
                            {
                                vmError = ivOperater.BackupVirtualMachine(vm, item.BackupMode,
                                    1, strThumbprint, strLastVerPaths, strDesPath,
                                    execParam.BackupStorage.StrUserName,
                                    execParam.BackupStorage.StrPassword,
                                    exsi.m_bFree, item.StrMountPath);
                            }
                            catch (Exception e)
                            {
                                // The item is reported failed with the raw exception message,
                                // while strErrorInfo keeps the longer formatted text for the task
                                // result.
                                vmError = 4225;
                                strErrorInfo = $"[Esxi:BakV2] backup failed,unknown error, code:{vmError},msg:{e.Message}";
                                CLog.WriteLine(strErrorInfo);
                                ivOperater.SetOperateFailed(true);
                                InvokeCallback(taskCallBack, iProgress, iTaskID, item.StrUuid, item.BackupMode,
                                    vmError, e.Message);
                            }
                            // Unlike BackupExec, success here depends on GetOperateResult alone,
                            // without checking vmError.
                            if (ivOperater.GetOperateResult())
                            {
                                iTaskTotalSize += ivOperater.GetItemTotalSize();
                                iSucessCount++;
                            }
                            else
                            {
                                strErrorInfo = ivOperater.GetErrorInfo().GetErrorInfo();
                            }
                        });
                        thread.Start();
                        // Same two-second polling and cancellation handling as BackupExec.
                        while (!thread.Join(2000))
                        {
                            var progress = ivOperater.GetProgress();
                            if (progress > 0)
                            {
                                taskCallBack.SetTaskCompletedSize(iTaskID, iProgress + progress);
                            }
                            if (IsCancel(iTaskID))
                            {
                                ivOperater.SetStatus(5);
                                break;
                            }
                        }
                        thread.Join();
                        iProgress += iWeight;
                        taskCallBack.SetTaskCompletedSize(iTaskID, iProgress);

                        // Only the storage path is disconnected per item; the vCenter session
                        // stays in ht for later items.
                        ivOperater.DisConnectRemotePath(execParam.BackupStorage.StrUriPath);
                    }
                }

            }
            catch (Exception e)
            {
                vmError = 4225;
                strErrorInfo = $"[Esxi:BakV2.catch] exec backup Ex,unknown error, code:{vmError},msg:{e.Message}";
                CLog.WriteLine(strErrorInfo);
            }
            // Final reporting has its own handler. If it throws, the method logs the error, passes
            // the job id to CLog.ClearUp and returns 4225 instead of the loop's code.
            try
            {
                taskCallBack.SetTaskCompletedSize(iTaskID, 100);
                taskCallBack.SetTaskTotalSize(iTaskID, iTaskTotalSize);

                var result = emTaskResult.TR_Unknown;
                if (iSucessCount == 0)
                    result = emTaskResult.TR_Failed;
                else if (iSucessCount > 0 && iSucessCount < execParam.BackupVMs.Count)
                    result = emTaskResult.TR_Partial;
                else if (iSucessCount == execParam.BackupVMs.Count)
                    result = emTaskResult.TR_Succeed;

                // Same rule as BackupExec: a cancel status overrides the result chosen from the
                // count.
                if (m_hashTaskStatus[iTaskID] == emTaskStat.TS_Cancel) result = emTaskResult.TR_Cancelled;

                taskCallBack.SetTaskResult(iTaskID, result, result == emTaskResult.TR_Failed ? vmError : 0,
                    strErrorInfo);
                SetTaskStatus(iTaskID, false);
                CLog.WriteLine("Task <" + iTaskID + "> Finished Result : " + (int) result + "Completed Size : " +
                               iTaskTotalSize);

                // Each cached vCenter connection is closed here, once, after all items are done.
                if (ht != null)
                {
                    if (ht.Keys.Count > 0)
                    {
                        foreach (var key in ht.Keys)
                        {
                            var vCenter = (CvCenter) ht[key];
                            vCenter.disconnect();
                        }
                    }
                }
                ClearMemory();
            }
            catch (Exception e)
            {
                vmError = 4225;
                strErrorInfo = $"exec callback failed,unknown error, code:{vmError},msg:{e.Message}";
                CLog.WriteLine(strErrorInfo);
                CLog.ClearUp(jobId);
                return vmError;
            }
            // On the normal path the return value is the last vmError written during the loop or
            // by the outer catch.
            CLog.ClearUp(jobId);
            return vmError;
        }
    }
}
