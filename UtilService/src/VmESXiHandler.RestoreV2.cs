/*
 * Restores each virtual machine listed in a VMRestoreExecParamV2 request from its backup folders
 * onto an ESXi host reached through vCenter. Progress and results are reported to a task service
 * on the local machine. For each item, RestoreExecV2 connects to vCenter, resolves the host and
 * its thumbprint, and builds the ordered list of backup-point folders. It then picks an
 * InstantOperater or a VhdOperater and runs the restore on a worker thread, which the calling
 * thread polls every two seconds for progress and cancellation. vCenter connections are tracked in
 * a hashtable so any left open are disconnected at the end. The task counts as successful when at
 * least one machine is restored.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Threading;
using CSharpRPC;
using RPC.CMN;
using RPC.MSG;
using RPC.VM;
using RPC.RDISK;
using RPC.TASK;
using RPC.AGENT;
using RPC.SCHE;
using RPC.Client;
using SystemShell;
using SystemInfo;
using VMM65;
using System.Collections.Concurrent;
using VMHelper;
using VMCommon;
using ThriftVMQuery;

namespace UtilService
{
    /// <summary>
    /// RPC 服务接口实现
    /// </summary>
    public partial class VmESXiHandler : RPC.VM.RpcVMWareOperator.Iface, RPC.VM.RpcVMWareOperator.ISync
    {
        public int RestoreExecV2(int iTaskID, VMRestoreExecParamV2 execParam)
        {
            // The start time arrives in network byte order and is converted to host order before
            // it is given to the log for this task.
            CLog.Init(System.Net.IPAddress.NetworkToHostOrder(execParam.IStartTime), iTaskID, "Restore");
            int iThreadID = System.Environment.CurrentManagedThreadId;
            // The log name for this thread id is cleared before Add, so the entry registered is
            // always this call's "restoreV2" name. The same thread id is released by CLog.ClearUp
            // at the end.
            CLog.dicMethods.Remove(iThreadID);
            string strThreadLog = "restoreV2" + iThreadID;
            if (CLog.dicMethods.ContainsKey(iThreadID))
                CLog.dicMethods.Remove(iThreadID);
            CLog.dicMethods.Add(iThreadID, strThreadLog);

            CLog.WriteLine("" + System.Environment.NewLine);
            CLog.WriteLine("<----------------------------------------------------->");
            CLog.WriteLine("begin restoreV2:");

            // Holds each open CvCenter under a fresh GUID key. An item that finishes normally
            // removes its own entry. Connections left by a break, a continue or an exception are
            // disconnected in the sweep after the task result is sent.
            Hashtable hsTables = new Hashtable();
            // Shared with the worker lambdas, which write it. The value read after Join is the
            // worker's. The method returns whatever code was stored last.
            int vmError = VMErr.ErrOK;
            int iProgress = 0;
            // Incremented by the worker threads on success, and only read after they are joined.
            // It alone decides between a success and a failed task result.
            int iSucessCount = 0;
            string strErrorInfo = "";
            string strThumbprint = "";

            TaskCallBack taskCallBack = null;
            int iTaskState = (int)TaskResult.TK_RESULT_SUCCESS;
            try
            {
                // The local addresses are only logged, and any failure to read them is ignored by
                // the empty catch.
                List<string> lstLocalIp = VMM65.PShell.GetMainIpAddress();
                CLog.WriteLine("localIp:" + string.Join(",", lstLocalIp));
            }
            catch
            {
                ;
            }

            try
            {
                // The callback talks to the task service on the loopback address. It is created
                // before any work so that every later step can report through it.
                taskCallBack = new TaskCallBack("127.0.0.1", 9078);
                // Marks the task active in this handler, paired with SetTaskStatus(iTaskID, false)
                // near the end.
                SetTaskStatus(iTaskID, true);
                taskCallBack.SetTaskStat(iTaskID, emTaskStat.TS_RUNNING);
                // The total is 100, so every completed size reported below is a percentage of the
                // whole task.
                taskCallBack.SetTaskTotalSize(iTaskID, 100);
                //参数校验
                if (execParam.ListVMs.Count == 0)
                {
                    // With an empty list no item is processed, iSucessCount stays 0, and the task
                    // ends as failed with this code.
                    vmError = 2;
                    strErrorInfo = "[restoreV2] parameter is invalid:ListVMs count:0";
                    CLog.WriteLine(strErrorInfo);
                }
                else
                {
                    // Defaults are written into the items themselves, so the CPU count and memory
                    // size later passed to RestoreNewVirtualMachine are never zero or negative.
                    // The memory default is 2 × 1024³ = 2147483648 bytes.
                    foreach (VMRestoreMachineExecItem item in execParam.ListVMs)
                    {
                        if (item.ITargetCpuCore <= 0)
                        {
                            item.ITargetCpuCore = 1;
                            CLog.WriteLine("ITargetCpuCore value is zero,set default value to 1 cpu");
                        }
                        if (item.ITargetMemorySize <= 0)
                        {
                            item.ITargetMemorySize = (long)(2L * 1024 * 1024 * 1024);
                            CLog.WriteLine("ITargetMemorySize value is zero,set default value to 2G");
                        }
                    }
                    //每台虚拟机的进度权重值
                    int iWeight = 100 / execParam.ListVMs.Count;
                    // Each item is worth iWeight percent, computed by integer division. With 3
                    // machines iWeight is 33, and three finished items give 99; the final step
                    // then forces 100.
                    foreach (VMRestoreMachineExecItem item in execParam.ListVMs)
                    {
                        //恢复虚拟机流程
                        //0、连接vcenter
                        CvCenter vc = null;
                        CvExsi exsi = null;
                        // Cancellation is checked before each item. Breaking here leaves the
                        // remaining items untouched.
                        if (IsCancel(iTaskID))
                        {
                            break;
                        }

                        // Every item opens its own CvCenter connection, even when consecutive
                        // items name the same vCenter.
                        vc = new CvCenter();
                        //连接vcenter
                        vmError = vc.connect(item.StrTargetVCenterIP, item.StrTargetVCenterUserName, item.StrTargetVCenterPassword, item.ITargetVCenterPort);
                        // A failed connect charges the item its weight and marks it failed. The
                        // break then ends the loop, so later items are not attempted.
                        if (vmError != 0)
                        {
                            strErrorInfo = "[restoreV2]1 " + vc.GetErrorInfo().GetErrorInfo();
                            iProgress += iWeight;
                            taskCallBack.SetTaskCompletedSize(iTaskID, (long)iProgress);
                            taskCallBack.SetTaskItemCompletedSize(iTaskID, item.StrSrcUuid, 100);
                            taskCallBack.SetTaskItemStat(iTaskID, item.StrSrcUuid, emTaskStat.TS_FAILED);
                            taskCallBack.SetTaskItemResult(iTaskID, item.StrSrcUuid, emTaskResult.TK_RESULT_FAILED, vmError, vc.GetErrorInfo().GetErrorInfo());
                            break;
                        }
                        // The key is only used to find this connection again for removal, after
                        // the item completes or in the final sweep.
                        string strVcKey = Guid.NewGuid().ToString();
                        hsTables[strVcKey] = vc;

                        //1、根据vm的targethostip获取对应esxi服务器 
                        int iRet = vc.ListEsxiHost(item.StrTargetVHostIP, false, true);
                        // A result of 0 from ListEsxiHost is handled as failure. The error code
                        // and text are then taken from the vCenter connection's error info.
                        if (iRet == 0)
                        {
                            vmError = vc.GetErrorInfo().GetErrorCode();
                            strErrorInfo = "[restoreV2]2 " + vc.GetErrorInfo().GetErrorInfo();
                            iProgress += iWeight;
                            taskCallBack.SetTaskCompletedSize(iTaskID, (long)iProgress);
                            taskCallBack.SetTaskItemCompletedSize(iTaskID, item.StrSrcUuid, 100);
                            taskCallBack.SetTaskItemStat(iTaskID, item.StrSrcUuid, emTaskStat.TS_FAILED);
                            taskCallBack.SetTaskItemResult(iTaskID, item.StrSrcUuid, emTaskResult.TK_RESULT_FAILED, vmError, strErrorInfo);
                            break;
                        }
                        // The host must appear among the hosts just listed. If it does not, the
                        // loop ends with this code and no per-item report.
                        exsi = vc.GetExsi(item.StrTargetVHostIP);
                        if (null == exsi)
                        {
                            vmError = 4208;
                            strErrorInfo = "[restoreV2]3 target host ip:" + item.StrTargetVHostIP + " not exist in vCenter";
                            break;
                        }

                        //2、获取vhost的thumbprint
                        iRet = GetThumbprint(vc, exsi, ref strThumbprint);
                        vmError = iRet;
                        if (iRet != VMErr.ErrOK)
                        {
                            iProgress += iWeight;
                            strErrorInfo = "[restoreV2]4 Failed to get strThumpprint";
                            taskCallBack.SetTaskItemCompletedSize(iTaskID, item.StrSrcUuid, 100);
                            taskCallBack.SetTaskItemStat(iTaskID, item.StrSrcUuid, emTaskStat.TS_FAILED);
                            taskCallBack.SetTaskItemResult(iTaskID, item.StrSrcUuid, emTaskResult.TK_RESULT_FAILED, vmError, strErrorInfo);
                            taskCallBack.SetTaskCompletedSize(iTaskID, (long)iProgress);
                            break;
                        }

                        // Unlike the earlier failures, a missing storage path uses continue, so
                        // the remaining items are still processed. This item's vCenter connection
                        // stays in hsTables until the final sweep.
                        if (string.IsNullOrEmpty(item.BackupStorage.StrUriPath))
                        {
                            vmError = 4221;
                            strErrorInfo = "[restoreV2]5 Backup storage path not exist.";
                            iProgress += iWeight;
                            taskCallBack.SetTaskItemCompletedSize(iTaskID, item.StrSrcUuid, 100);
                            taskCallBack.SetTaskItemStat(iTaskID, item.StrSrcUuid, emTaskStat.TS_FAILED);
                            taskCallBack.SetTaskItemResult(iTaskID, item.StrSrcUuid, emTaskResult.TK_RESULT_FAILED, 4221, strErrorInfo);
                            taskCallBack.SetTaskCompletedSize(iTaskID, (long)iProgress);
                            continue;
                        }

                        // The backup folder is the storage URI, a separator, and then
                        // StrBackupFolder. For example, a storage URI of "\\srv\share" and a
                        // folder of "vm01" give "\\srv\share\vm01".
                        string strBackupPath = item.BackupStorage.StrUriPath + System.IO.Path.DirectorySeparatorChar;
                        strBackupPath = System.IO.Path.Combine(strBackupPath, item.StrBackupFolder);
                        CLog.WriteLine("backup path:" + strBackupPath);
                        //恢复到新虚机
                        //建立路径列表
                        List<string> lstVerPaths = new List<string>();
                        //遍历之前的备份
                        string strBackupType = "FULL";
                        // Each earlier point becomes a folder named "<time> FULL", "<time> INCR"
                        // or "<time> DIFF", kept in PointList order. The item's own point is
                        // appended last, so the chain ends with the point being restored.
                        if (item.PointList != null)
                        {
                            for (int i = 0; i < item.PointList.Count; i++)
                            {
                                // The type is reset for every point, so any mode other than
                                // incremental or differential maps to FULL.
                                strBackupType = "FULL";
                                if (item.PointList[i].IBackupMode == (int)RPC.BACKUP.emBackupMode.Backup_Incr)
                                {
                                    strBackupType = "INCR";
                                }
                                else if (item.PointList[i].IBackupMode == (int)RPC.BACKUP.emBackupMode.Backup_Diff)
                                {
                                    strBackupType = "DIFF";
                                }
                                CLog.WriteLine("Backnode Time: " + item.PointList[i].StrBackupTime + "; IBackupMode: " + item.PointList[i].IBackupMode);
                                string strDesPath1 = System.IO.Path.Combine(strBackupPath, item.PointList[i].StrBackupTime + " " + strBackupType);
                                lstVerPaths.Add(strDesPath1);
                            }
                        }
                        // The same mapping is applied to the target point. Its folder becomes both
                        // strDesPath and the last entry of lstVerPaths.
                        strBackupType = "FULL";
                        if (item.IBackupMode == (int)RPC.BACKUP.emBackupMode.Backup_Incr)
                        {
                            strBackupType = "INCR";
                        }
                        else if (item.IBackupMode == (int)RPC.BACKUP.emBackupMode.Backup_Diff)
                        {
                            strBackupType = "DIFF";
                        }
                        CLog.WriteLine("Backnode Time: " + item.StrBackuptime + "; IBackupMode: " + item.IBackupMode);
                        string strDesPath = System.IO.Path.Combine(strBackupPath, item.StrBackuptime + " " + strBackupType);
                        lstVerPaths.Add(strDesPath);
                        List<RESTORE_DISK> lstDisk = new List<RESTORE_DISK>();

                        InstantOperater insOperater = null;
                        VhdOperater vhdOperater = null;
                        // The operator is chosen by whether the target point's folder is visible
                        // as a local directory. If it is not, a VhdOperater is used; if it is, an
                        // InstantOperater. Exactly one of the two is non-null from here on, and
                        // every later branch tests insOperater to pick between them.
                        if (!System.IO.Directory.Exists(strDesPath))
                        {
                            vhdOperater = new VhdOperater(vc.GetConnect(), exsi, null, null);
                            vhdOperater.SetTID(iThreadID);
                            vhdOperater.SetCallBack(taskCallBack, iTaskID);
                            vhdOperater.SetWeight(iWeight);
                        }
                        else
                        {
                            insOperater = new InstantOperater(vc.GetConnect(), exsi, null, null);
                            insOperater.SetTID(iThreadID);
                            insOperater.SetCallBack(taskCallBack, iTaskID);
                            insOperater.SetWeight(iWeight);
                        }

                        // When the item is not marked new, the existing machine is looked up by
                        // its real UUID and its source name.
                        if (!item.BIsNew)
                        {
                            //恢复虚拟机
                            CVirtualMachine vm = exsi.GetSpecificVirtualMachine(item.StrSrcRealUuid, item.StrSrcName);
                            if (null != vm)
                            {
                                // The machine is tagged with the item's StrSrcUuid before the
                                // restore.
                                vm.SetUUid(item.StrSrcUuid);
                                //目标磁盘信息
                                if (item.VecTargetDisks != null)
                                {
                                    // For an existing machine the disk entries also carry the
                                    // allocated and real sizes. The disk list built for a new
                                    // machine below leaves these out.
                                    for (int i = 0; i < item.VecTargetDisks.Count; i++)
                                    {
                                        RESTORE_DISK disk = new RESTORE_DISK();
                                        disk.strDataStoreUri = item.VecTargetDisks[i].StrStoragePath;
                                        disk.iChannel = item.VecTargetDisks[i].IChannel;
                                        disk.strName = item.VecTargetDisks[i].StrName;
                                        disk.strUUid = item.VecTargetDisks[i].StrUuid;
                                        disk.LlSizeAlloc = item.VecTargetDisks[i].LlSizeAlloc;
                                        disk.LlSizeReal = item.VecTargetDisks[i].LlSizeReal;
                                        lstDisk.Add(disk);
                                    }
                                }
                                // The worker runs a single restore call. The lambda's obj argument
                                // is not used, since Start() is called without a value.
                                Thread thRestore = new Thread(
                                    (obj) =>
                                    {
                                        try
                                        {

                                            if (insOperater != null)
                                            {
                                                vmError = insOperater.RestoreExistVirtualMachine(vm, strThumbprint, strDesPath,
                                                                   lstVerPaths, lstDisk, 0, 0,
                                                                   item.BackupStorage.StrUserName, item.BackupStorage.StrPassword, exsi.m_bFree);
                                                if (0 == vmError)
                                                {
                                                    iSucessCount++;
                                                }
                                                else
                                                {
                                                    strErrorInfo = insOperater.GetErrorInfo().GetErrorInfo();
                                                }
                                            }
                                            else
                                            {
                                                vmError = vhdOperater.RestoreExistVirtualMachine(vm, strThumbprint, strDesPath,
                                                                  lstVerPaths, lstDisk, 0, 0,
                                                                  item.BackupStorage.StrUserName, item.BackupStorage.StrPassword, exsi.m_bFree);
                                                if (0 == vmError)
                                                {
                                                    iSucessCount++;
                                                }
                                                else
                                                {
                                                    strErrorInfo = vhdOperater.GetErrorInfo().GetErrorInfo();
                                                }
                                            }
                                        }
                                        catch (Exception e1)
                                        {
                                            // An exception in the worker marks this machine failed
                                            // under vm.m_strUuid and adds its weight to iProgress.
                                            vmError = 4220; //还原失败
                                            strErrorInfo = string.Format("[restoreV2]6 restore vm failed.unknown error, code:{0},msg:{1}", vmError, e1.Message);
                                            CLog.WriteLine(strErrorInfo);
                                            iProgress += iWeight;
                                            taskCallBack.SetTaskCompletedSize(iTaskID, (long)iProgress);
                                            taskCallBack.SetTaskItemCompletedSize(iTaskID, vm.m_strUuid, 100);
                                            taskCallBack.SetTaskItemStat(iTaskID, vm.m_strUuid, emTaskStat.TS_FAILED);
                                            taskCallBack.SetTaskItemResult(iTaskID, vm.m_strUuid, emTaskResult.TK_RESULT_FAILED, vmError, strErrorInfo);
                                        }

                                    });
                                thRestore.Start();
                                // Polls the worker every 2 seconds. It reports the finished
                                // machines' share plus the operator's own progress for this
                                // machine. On cancel it asks the operator to stop and leaves the
                                // poll loop; the Join below then waits for the worker to end.
                                while (!thRestore.Join(2000))
                                {
                                    // The overall progress shown is the finished items' share plus
                                    // the operator's current progress. For example, with iProgress
                                    // 50 and an operator reporting 20, the task shows 70. A zero
                                    // reading is not sent, so the display never falls back to the
                                    // bare iProgress while work is running.
                                    int iiProgress = insOperater != null ? insOperater.GetProgress() : vhdOperater.GetProgress();
                                    if (iiProgress > 0)
                                    {
                                        taskCallBack.SetTaskCompletedSize(iTaskID, (long)iProgress + iiProgress);
                                    }
                                    if (IsCancel(iTaskID))
                                    {
                                        if (insOperater != null)
                                            insOperater.SetStatus((int)SYNC_CHECK.SYNC_CHECK_STOP);
                                        else
                                            vhdOperater.SetStatus((int)SYNC_CHECK.SYNC_CHECK_STOP);
                                        break;
                                    }
                                }
                                // Join without a timeout waits for the worker to finish. This also
                                // covers the case where the poll loop was left on cancel.
                                thRestore.Join();
                                // The item's weight is charged once the worker has ended, whatever
                                // its result.
                                iProgress += iWeight;
                                taskCallBack.SetTaskCompletedSize(iTaskID, (long)iProgress);
                                //断开连接文件夹
                                if (insOperater != null)
                                    insOperater.DisConnectRemotePath(item.BackupStorage.StrUriPath);
                                else
                                    vhdOperater.DisConnectRemotePath(item.BackupStorage.StrUriPath);
                                // After a restore into the existing machine, this goes on to the
                                // next item in ListVMs.
                                continue;
                            }
                            else if ((int)emErrCode.VMErr_VM_UUID_NOT_FOUND == exsi.GetErrorInfo().GetErrorCode())
                            {
                                // Only a UUID-not-found error from the host fails the item here.
                                // Any other failed lookup falls through and restores a new machine
                                // under the source name.
                                vmError = 4268;
                                iProgress += iWeight;
                                strErrorInfo = "[restoreV2]7 " + exsi.GetErrorInfo().GetErrorInfo();
                                taskCallBack.SetTaskItemCompletedSize(iTaskID, item.StrSrcUuid, 100);
                                taskCallBack.SetTaskItemStat(iTaskID, item.StrSrcUuid, emTaskStat.TS_FAILED);
                                taskCallBack.SetTaskItemResult(iTaskID, item.StrSrcUuid, emTaskResult.TK_RESULT_FAILED, vmError, strErrorInfo);
                                taskCallBack.SetTaskCompletedSize(iTaskID, (long)iProgress);
                                continue;
                            }
                            //源虚机已被删除。则恢复到新的虚拟机
                            item.StrTargetName = item.StrSrcName;
                        }

                        //目标磁盘信息
                        for (int i = 0; i < item.VecTargetDisks.Count; i++)
                        {
                            // Disks for a new machine carry only the datastore path, channel and
                            // UUID. An existing machine that was found has already continued
                            // above, so this list starts empty here.
                            RESTORE_DISK disk = new RESTORE_DISK();
                            disk.strDataStoreUri = item.VecTargetDisks[i].StrStoragePath;
                            disk.iChannel = item.VecTargetDisks[i].IChannel;
                            disk.strUUid = item.VecTargetDisks[i].StrUuid;
                            lstDisk.Add(disk);
                        }
                        // This worker creates a new machine. It is reached when BIsNew is set or
                        // when the source machine was not found for a reason other than
                        // UUID-not-found.
                        Thread th = new Thread(
                            (obj) =>
                        {

                            try
                            {
                                //源虚机不存在或者被删除。则恢复到新的虚拟机
                                if (insOperater != null)
                                {
                                    // StrTargetName here is either the requested name, or the
                                    // source name copied in when the original machine could not be
                                    // found.
                                    vmError = insOperater.RestoreNewVirtualMachine(exsi, strThumbprint, item.StrSrcUuid, item.StrTargetName, item.StrTargetStorage,
                                                                           strDesPath, lstVerPaths, lstDisk, item.ITargetCpuCore, item.ITargetMemorySize,
                                                                           item.BackupStorage.StrUserName, item.BackupStorage.StrPassword);
                                }
                                else
                                {
                                    vmError = vhdOperater.RestoreNewVirtualMachine(exsi, strThumbprint, item.StrSrcUuid, item.StrTargetName, item.StrTargetStorage,
                                                                          strDesPath, lstVerPaths, lstDisk, item.ITargetCpuCore, item.ITargetMemorySize,
                                                                          item.BackupStorage.StrUserName, item.BackupStorage.StrPassword);
                                }
                            }
                            catch (Exception e2)
                            {
                                // The failure is reported for the item under StrSrcUuid together
                                // with its weight, before the common result handling below.
                                vmError = 4220; //还原失败
                                strErrorInfo = string.Format("[restoreV2]8 restore new vm failed.unknown error, code:{0},msg:{1}", vmError, e2.Message);
                                CLog.WriteLine(strErrorInfo);
                                //设置任务节点进度并且任务状态为失败
                                iProgress += iWeight;
                                taskCallBack.SetTaskCompletedSize(iTaskID, (long)iProgress);
                                taskCallBack.SetTaskItemCompletedSize(iTaskID, item.StrSrcUuid, 100);
                                taskCallBack.SetTaskItemStat(iTaskID, item.StrSrcUuid, emTaskStat.TS_FAILED);
                                taskCallBack.SetTaskItemResult(iTaskID, item.StrSrcUuid, emTaskResult.TK_RESULT_FAILED, vmError, strErrorInfo);
                            }
                            // This check also runs after the catch. With vmError at 4220, the else
                            // branch replaces the catch's message with the operator's error text,
                            // prefixed "[restoreV2]9 ".
                            if (vmError == VMErr.ErrOK)
                            {
                                iSucessCount++;
                            }
                            else
                            {
                                strErrorInfo = insOperater != null ? insOperater.GetErrorInfo().GetErrorInfo() : vhdOperater.GetErrorInfo().GetErrorInfo();
                                strErrorInfo = "[restoreV2]9 " + strErrorInfo;
                            }
                        });
                        th.Start();
                        // The same two-second poll as for existing machines: it reports progress,
                        // and on cancel it asks the operator to stop and leaves the loop.
                        while (!th.Join(2000))
                        {
                            int iiProgress = insOperater != null ? insOperater.GetProgress() : vhdOperater.GetProgress();
                            if (iiProgress > 0)
                            {
                                taskCallBack.SetTaskCompletedSize(iTaskID, (long)iProgress + iiProgress);
                            }
                            if (IsCancel(iTaskID))
                            {
                                if (insOperater != null)
                                    insOperater.SetStatus((int)SYNC_CHECK.SYNC_CHECK_STOP);
                                else
                                    vhdOperater.SetStatus((int)SYNC_CHECK.SYNC_CHECK_STOP);
                                break;
                            }
                        }
                        th.Join();
                        // The weight is charged after the final Join, so the next item's progress
                        // starts from this item's full share.
                        iProgress += iWeight;
                        taskCallBack.SetTaskCompletedSize(iTaskID, (long)iProgress);
                        //断开连接文件夹
                        if (insOperater != null)
                            insOperater.DisConnectRemotePath(item.BackupStorage.StrUriPath);
                        else
                            vhdOperater.DisConnectRemotePath(item.BackupStorage.StrUriPath);

                        //断开连接vcenter，不同vm可能属于不同的vcenter，防止内存耗尽
                        if (vc != null)
                        {
                            // The connection is closed after each item. Its removal from hsTables
                            // keeps the final sweep from disconnecting it a second time.
                            vc.disconnect();
                            hsTables.Remove(strVcKey);
                        }
                    }//foreach end
                }
            }
            catch (System.Exception e)
            {
                // An exception outside the workers ends the whole loop. Code 4200 is returned
                // unless a later step overwrites it.
                vmError = 4200;
                CLog.WriteLine("restorev2 exc:" + e.Message);
            }

            // One success is enough for a successful result. For example, one success out of three
            // items gives TK_RESULT_SUCCESS, while zero successes give TK_RESULT_FAILED.
            iTaskState = iSucessCount > 0 ? (int)TaskResult.TK_RESULT_SUCCESS : (int)TaskResult.TK_RESULT_FAILED;
            if (taskCallBack != null)
            {
                // Completion is forced to 100 whatever the weights added up to. With three items,
                // for example, they reach only 99.
                taskCallBack.SetTaskCompletedSize(iTaskID, 100);
                // A cancel recorded for the task overrides both success and failure.
                if (m_hashTaskStatus[iTaskID] == emTaskStat.TS_JOB_CANCEL)
                {
                    iTaskState = (int)TaskResult.TK_RESULT_CANCEL;
                }
                // The error code is sent only with a failed result; otherwise 0 is sent.
                // strErrorInfo carries the last message set by any item.
                taskCallBack.SetTaskResult(iTaskID, (emTaskResult)iTaskState, iTaskState == (int)TaskResult.TK_RESULT_FAILED ? vmError : 0, strErrorInfo);
            }
            CLog.WriteLine("Task <" + iTaskID + "> Finished Result:" + iTaskState);
            SetTaskStatus(iTaskID, false);
            // Disconnects every vCenter connection that an item did not close itself, for example
            // one left by a break, a continue or an exception.
            if (hsTables != null)
            {
                if (hsTables.Keys.Count > 0)
                {
                    foreach (string strID in hsTables.Keys)
                    {
                        CvCenter vc = (CvCenter)hsTables[strID];
                        vc.disconnect();
                    }
                }
            }
            ClearMemory();
            // Releases the log state registered for this thread id at the start.
            CLog.ClearUp(iThreadID);
            // The value returned is the last code stored, so it can be non-zero even when the task
            // result sent was success.
            return vmError;
        }
    }
}
