/*
 * Runs instant restore of a backed-up VM onto a VMware ESXi host, directly or through vCenter,
 * plus removal of such a restored VM and a configuration switch for relocation. A restore checks
 * its parameters, then connects through a cache of connections kept only for the call. It picks a
 * free VM name on the host, turns the mounted backup storage into an ordered list of restore point
 * folders, and hands them to an instant or VHD operator running on a worker thread. The calling
 * thread polls that worker every two seconds and flags the operator as canceling when the task is
 * canceled. It releases the task lock in a finally block, then closes the cached connections.
 * Deletion uses the same connect, lock, worker and cancel pattern, while the static V3 helpers
 * validate a request and build its disk list and point paths.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CSharpRPC;
using RPC.VM;
using VMM65;
using System.Threading;
//并且会覆盖Mivazo.ThriftRPC.CLog，因此需要使用using来避免
using CLog = VMM65.CLog;
using IO = System.IO;

using RPC.TASK;
using RPC.CMN;
using System.Configuration;

namespace UtilService
{
    public partial class VmESXiHandler : RpcVMWareOperator.Iface, RpcVMWareOperator.ISync
    {
        /// <summary>
        /// Checks are run in a fixed order and stop at the first failure, whose message is
        /// returned. For example, one item with storage and URI set but a blank StrBackupFolder
        /// returns "backup folder is required", and item already holds that entry for the caller.
        /// </summary>
        private static string ValidateRestoreExecV3(VMRestoreExecParam execParam, out VMRestoreMachineExecItem item)
        {
            // Assigning the out parameter first gives it a value on the early returns that happen
            // before an item is picked.
            item = null;

            // A null request is rejected before ListVMs is read, so the later checks can
            // dereference execParam.
            if (execParam == null)
                return "execParam is required";
            // The request must carry exactly one VM; zero or several are both rejected.
            if (execParam.ListVMs == null || execParam.ListVMs.Count != 1)
                return "exactly one restore VM item is required";

            // Set before the field checks, so on any later failure the caller still receives the
            // entry that failed.
            item = execParam.ListVMs[0];
            // The list itself may be present while its single entry is null.
            if (item == null)
                return "restore VM item is required";
            // Storage must exist before its URI can be tested on the next check.
            if (item.BackupStorage == null)
                return "backup storage is required";
            // IsNullOrWhiteSpace makes a URI of spaces count as missing, the same as null or
            // empty.
            if (string.IsNullOrWhiteSpace(item.BackupStorage.StrUriPath))
                return "backup storage URI is required";
            if (string.IsNullOrWhiteSpace(item.StrBackupFolder))
                return "backup folder is required";
            // StrBackuptime is the selected restore point's time; it becomes the last folder name
            // built by BuildRestoreExecV3PointPaths.
            if (string.IsNullOrWhiteSpace(item.StrBackuptime))
                return "restore point time is required";
            if (string.IsNullOrWhiteSpace(item.StrSrcUuid))
                return "source VM UUID is required";
            if (string.IsNullOrWhiteSpace(item.StrSrcName))
                return "source VM name is required";
            // The vCenter address may also be a bare ESXi address; the password is not checked
            // here.
            if (string.IsNullOrWhiteSpace(item.StrTargetVCenterIP))
                return "target vCenter or ESXi address is required";
            if (string.IsNullOrWhiteSpace(item.StrTargetVCenterUserName))
                return "target vCenter or ESXi username is required";
            if (string.IsNullOrWhiteSpace(item.StrTargetVHostIP))
                return "target host address is required";

            // Target name and datastore are required only when restoring as a new machine.
            if (item.BIsNew && string.IsNullOrWhiteSpace(item.StrTargetName))
                return "target VM name is required for a new restore";
            // When BIsNew is false, an existing target is assumed and blank name and datastore
            // pass.
            if (item.BIsNew && string.IsNullOrWhiteSpace(item.StrTargetStorage))
                return "target datastore is required for a new restore";

            // Optional point and disk lists may be null. NormalizeOptional is iterated so a
            // missing list passes and only present entries are checked.
            foreach (BackupPointItem point in VMM65.VmRestoreExecV3Policy.NormalizeOptional(item.PointList))
            {
                // A null entry and an entry with a blank time both fail with the same message.
                if (point == null || string.IsNullOrWhiteSpace(point.StrBackupTime))
                    return "every restore point must have a backup time";
            }

            // Disks are only checked for a UUID; channel, path and sizes are not validated.
            foreach (VMDisk disk in VMM65.VmRestoreExecV3Policy.NormalizeOptional(item.VecTargetDisks))
            {
                if (disk == null || string.IsNullOrWhiteSpace(disk.StrUuid))
                    return "every selected target disk must have a UUID";
            }

            // An empty string means the request is valid; any other value is the first failure
            // found.
            return string.Empty;
        }

        /// <summary>
        /// Maps each VMDisk one to one into a RESTORE_DISK and keeps list order, copying
        /// StrStoragePath into strDataStoreUri. targetDisks must not be null, because foreach over
        /// null throws.
        /// </summary>
        private static List<VMM65.RESTORE_DISK> BuildRestoreExecV3Disks(IList<VMDisk> targetDisks)
        {
            // A new list is returned on every call, so an empty input gives an empty, non-null
            // list.
            List<VMM65.RESTORE_DISK> disks = new List<VMM65.RESTORE_DISK>();
            foreach (VMDisk disk in targetDisks)
            {
                disks.Add(new VMM65.RESTORE_DISK
                {
                    strDataStoreUri = disk.StrStoragePath,
                    iChannel = disk.IChannel,
                    strName = disk.StrName,
                    strUUid = disk.StrUuid,
                    LlSizeAlloc = disk.LlSizeAlloc,
                    LlSizeReal = disk.LlSizeReal,
                });
            }

            return disks;
        }

        /// <summary>
        /// Older points come first and the selected point is appended last, so the chain ends at
        /// the chosen restore time. Each folder is named "&lt;time&gt; &lt;MODE&gt;", as in
        /// "20240101 INCR".
        /// </summary>
        private static List<string> BuildRestoreExecV3PointPaths(VMRestoreMachineExecItem item)
        {
            // Path.Combine joins the storage URI and backup folder; if the folder is itself a
            // rooted path, Combine returns the folder alone. With URI "\\srv\share" and folder
            // "vm1" this gives "\\srv\share\vm1".
            string backupLocation = IO.Path.Combine(item.BackupStorage.StrUriPath, item.StrBackupFolder);
            // Entries are added in PointList order, and the list is not sorted here.
            List<string> pointPaths = new List<string>();

            // With a null PointList this loop adds nothing, and the result holds only the selected
            // point.
            foreach (BackupPointItem point in VMM65.VmRestoreExecV3Policy.NormalizeOptional(item.PointList))
            {
                // Continuing the example, a point "20240101" with an incremental mode yields
                // "\\srv\share\vm1\20240101 INCR".
                pointPaths.Add(IO.Path.Combine(
                    backupLocation,
                    point.StrBackupTime + " " + GetRestoreExecV3ModeName(point.IBackupMode)));
            }

            // Appended after the loop, so the selected point is always the final entry even when
            // PointList is empty.
            pointPaths.Add(IO.Path.Combine(
                backupLocation,
                item.StrBackuptime + " " + GetRestoreExecV3ModeName(item.IBackupMode)));
            // The count is always PointList's size plus one.
            return pointPaths;
        }

        /// <summary>
        /// Any mode other than synthetic incremental or differential maps to "FULL".
        /// </summary>
        private static string GetRestoreExecV3ModeName(int backupMode)
        {
            // Modes arrive as plain ints and are compared with the enum's integer values, so an
            // unknown value falls through to "FULL".
            if (backupMode == (int)emBackupMode.EN_BACKUPMODE_SYNTHETIC_INCR)
                return "INCR";
            if (backupMode == (int)emBackupMode.EN_BACKUPMODE_SYNTHETIC_DIFF)
                return "DIFF";

            return "FULL";
        }

        /// <summary>
        /// Links this worker thread's id to the task's log so its lines are grouped with the task.
        /// </summary>
        private void MappingID(int tid)
        {
            // ManagedThreadId is read from the thread that runs this call, so it maps the caller's
            // own thread. In FastRestoreDelete it is called inside the worker, and there the
            // worker's lines are mapped.
            int subTid = Thread.CurrentThread.ManagedThreadId;
            CLog.AddMapping(subTid, tid);
        }

        /// <summary>
        /// A path starting with "[" is a datastore path and uses "/". Otherwise a backslash or a
        /// drive colon in the second character selects "\"; a path shorter than two characters
        /// without a backslash throws in Substring.
        /// </summary>
        private string GetSplitChar(string backupPath)
        {
            // Trim is used only for the "[" test. "[ds1] vm1/a" gives "/", "D:/bk" gives "\"
            // because of the colon, "\\srv\share" gives "\", and "/mnt/nfs" gives "/".
            bool isVMware = backupPath.Trim().StartsWith("[");
            if (isVMware)
                return "/";
            // The backslash test comes first, so the Substring only runs for paths without a
            // backslash.
            if (backupPath.IndexOf("\\") >= 0 || backupPath.Substring(1, 1) == ":")
                return "\\";
            else
                return "/";
        }

        /// <summary>
        /// 实时恢复虚拟机，由上面的FastRestoreVMExec调用
        /// </summary>
        /// <param name="iTaskID"></param>
        /// <param name="execParam"></param>
        /// <returns></returns>
        public VMFastRestoreReturn FastRestoreExec(int iTaskID, VMFastRestoreExecParam execParam)
        {
            // IStartTime is converted from network byte order before it opens this task's
            // "FastRecovery" log.
            CLog.Init(System.Net.IPAddress.NetworkToHostOrder(execParam.IStartTime), iTaskID, "FastRecovery");
            int tid = System.Threading.Thread.CurrentThread.ManagedThreadId;
            // Removing any entry first keeps the Add below from clashing with one left by an
            // earlier call on the same thread id.
            CLog.dicMethods.Remove(tid);
            string method = "insRestore" + tid;
            CLog.dicMethods.Add(tid, method);
            CLog.WriteLine(Environment.NewLine);
            CLog.WriteLine("<----------------------------------------------------->");
            CLog.WriteLine(string.Format("begin fastvm,tid:{0}", tid));

            // The header starts at IError 0, and it is only changed in the catch block or after
            // the finally block when vmError is nonzero.
            VMFastRestoreReturn retFasRestore = new VMFastRestoreReturn();
            retFasRestore.Header = new RpcHeader();
            retFasRestore.Header.IError = 0;
            // Holds every CvCenter opened by InitVCenterAndEsxi during this call, keyed by
            // address, so each can be disconnected at the end.
            Hashtable hashVCenter = new Hashtable();
            // Codes used in this method include 2 for invalid parameters and 4300 for cancel;
            // other values come from vCenter, the thumbprint step or the operators.
            int vmError = 0;
            // Running completed percentage; it is sent to the task callback only after a worker
            // has finished.
            int ProrateSize = 0;
            int iSucessCount = 0;
            // Created only once ListVMs is known to be non-empty; the finally block unlocks it
            // only if it exists.
            CATLockV3 TaskLock = null;
            string strErrorInfo = "";
            string thumbprint = "";
            string strNewName = "";
            // Stays empty unless the CPU and memory checks pass. The cleanup after a failure needs
            // it, so a request rejected before then removes nothing.
            string userHost = "";

            // Progress, completed size and the final result for iTaskID are reported through this
            // callback to a fixed local endpoint.
            TaskActionCallBack taskCallBack = new CSharpRPC.TaskActionCallBack("127.0.0.1", 9078, iTaskID);
            try
            {
                // Marked running here and cleared in the finally block, whatever the outcome.
                SetTaskStatus(iTaskID, true);
                taskCallBack.SetTaskActionProgress(emVMTaskAction.EN_VMTASKACTION_INSRESTORE_READY, 0);

                // A null ListVMs throws at this read and is reported through the catch as an
                // unknown error.
                if (execParam.ListVMs.Count == 0)
                {
                    vmError = 2;
                    CLog.WriteLine("execParam.ListVMs.Count:0");
                    strErrorInfo = "parameter is invalid:listVMs count is zero.";
                }
                else
                {
                    TaskLock = new CATLockV3(iTaskID, ref m_hashTaskStatus);
                    // Only the first entry is restored; any further entries are ignored.
                    VMFastRestoreMachineExecItem item = execParam.ListVMs[0];
                    // CPUs, cores per CPU and memory must all be positive before any connection is
                    // opened.
                    if (!(item.ITargetCpuCores > 0 && item.ITargetMemorySize > 0) || item.ITargetCpus<=0)
                    {
                        vmError = 2;
                        strErrorInfo = "parameter is invalid:target Cpu or target Cpu cores or Target MemorySize must be larger than zero.";
                        CLog.WriteLine(strErrorInfo);
                    }
                    else
                    {
                        // Set from here on, so a later failure triggers cleanup of the new name on
                        // this host.
                        userHost = execParam.ListVMs[0].StrTargetVHostIP;
                        // The weight is 100 divided by the item count. Only the first item is
                        // restored, so with one item the whole 100 goes to it.
                        int ProrateSizes = 100 / execParam.ListVMs.Count;
                        // Runs on the request thread; the restore worker started below is not
                        // mapped here.
                        MappingID(tid);

                        CvCenter vCenter = null;
                        CvExsi exsi = null;
                        // A task canceled before any connection is opened ends with 4300 and opens
                        // nothing.
                        if (IsCancel(iTaskID))
                        {
                            vmError = 4300;
                        }
                        else
                        {
                            // Stays empty and is passed as is to InstantRequest.GetRequest.
                            string sessionKey = "";
                            // The trailing true is forwarded as bGetVM to ListEsxiHost; the name
                            // loop below reads exsi.m_lstVMachine.
                            CErrorInfo err = this.InitVCenterAndEsxi(hashVCenter, item.StrTargetVCenterIP, item.StrTargetVCenterUserName,
                                item.StrTargetVCenterPassword, item.ITargetVCenterPort, item.StrTargetVHostIP, out vCenter, out exsi, true);
                            // vmError takes the error info's code field; no restore step runs
                            // after a connection or host lookup failure.
                            if (err.GetErrorCode() != 0)
                            {
                                ProrateSize += ProrateSizes;
                                vmError = err.m_nErrorCode;
                            }
                            else
                            {
                                strNewName = item.StrTargetName;
                                int nSuffix = 0;

                                // Names of invalid VMs in vCenter are also treated as taken, in
                                // addition to the VMs listed on the host.
                                List<CVirtualMachine> lstInValidVM = vCenter.GetInvalidVirtualMachine();
                                // Tries suffixes 1 to 99. A name that clashes with a VM on the
                                // host or with an invalid VM in vCenter becomes "Name(i)". The
                                // first name that clashes with neither is kept; free hosts turn
                                // "Name(2)" into "Name_2".
                                for (int i = 1; i < 100; i++)
                                {
                                    bool bInList = false;
                                    // Trace with target "web" and host VMs "web" and "web(1)".
                                    // Pass 1 clashes and sets "web(1)". Pass 2 clashes again and
                                    // sets "web(2)". Pass 3 finds no clash, so "web(2)" is kept
                                    // with nSuffix 2. If all 99 passes clash, the loop ends on
                                    // "web(99)" and CheckName is not called.
                                    for (int iVM = 0; iVM < exsi.m_lstVMachine.Count; iVM++)
                                    {
                                        CVirtualMachine vm = (CVirtualMachine)exsi.m_lstVMachine[iVM];
                                        if (vm.m_strName == strNewName)
                                        {
                                            // nSuffix records the last suffix tried and is later
                                            // passed to Utils.CheckName.
                                            nSuffix = i;
                                            strNewName = string.Format("{0}({1})", item.StrTargetName, i);
                                            bInList = true;
                                            break;
                                        }
                                    }

                                    // The invalid-VM check runs even after a host clash on this
                                    // pass, so a name taken in both places still moves on to the
                                    // next suffix.
                                    if (lstInValidVM.Exists((CVirtualMachine v) => { return v.m_strName == strNewName; }))
                                    {
                                        nSuffix = i;
                                        strNewName = string.Format("{0}({1})", item.StrTargetName, i);
                                    }
                                    else if (!bInList)
                                    {
                                        // For example "web(2)" becomes "web_2"; names with no "("
                                        // are left as they are.
                                        if (exsi.m_bFree && strNewName.IndexOf("(") >= 0)
                                        {
                                            strNewName = strNewName.Replace("(", "_").Replace(")", "");
                                        }
                                        // CheckName's result replaces the name, using the host
                                        // address, the last suffix and the free-host flag.
                                        strNewName = Utils.CheckName(item.StrTargetVHostIP, strNewName, nSuffix, exsi.m_bFree);
                                        break;
                                    }
                                }
                                // StrVMName is only set when the name changed; otherwise it is
                                // left as the return object was created.
                                if (strNewName != item.StrTargetName)
                                {
                                    item.StrTargetName = strNewName;
                                    retFasRestore.StrVMName = strNewName;
                                }
                                // GetThumbprint fills thumbprint by reference, and a nonzero
                                // result stops the restore before any storage path is worked out.
                                vmError = GetThumbprint(vCenter, exsi, ref thumbprint);

                                if (vmError != 0)
                                {
                                    ProrateSize += ProrateSizes;
                                }
                                else
                                {
                                    // Moves the READY action to 40 once the connection, naming and
                                    // thumbprint steps have passed.
                                    taskCallBack.SetTaskActionProgress(emVMTaskAction.EN_VMTASKACTION_INSRESTORE_READY, 40);

                                    // The URI is needed for the separator choice and, on the VHD
                                    // path, for mounting.
                                    if (string.IsNullOrEmpty(item.BackupStorage.StrUriPath))
                                    {
                                        vmError = 2;
                                        ProrateSize += ProrateSizes;
                                    }
                                    else
                                    {
                                        // The separator is chosen from the storage URI but is
                                        // applied to the mount path and point folder names below.
                                        string splitChar = GetSplitChar(item.BackupStorage.StrUriPath);
                                        // A mount path beginning with three backslashes and
                                        // "$aomeinfs_" is rewritten to a UNC path on this
                                        // machine's main address. Substring(3) drops the three
                                        // leading backslashes.
                                        if(item.StrMountPath.StartsWith("\\\\\\$aomeinfs_"))
                                            item.StrMountPath = "\\\\" + GetLocalIps() + "\\" + item.StrMountPath.Substring(3);

                                        //判断是 host or 恢复的虚拟机容器的mount dependpoint
                                        string mountpath = item.StrMountPath;

                                        // True only when a local "dependpoint" folder is found; it
                                        // makes nfsHost keep the whole mount path.
                                        bool bDepend = false;
                                        // After the earlier rewrite, a "$aomeinfs_" path still
                                        // contains "$aomeinfs", so it skips this conversion to a
                                        // local path.
                                        if (mountpath.StartsWith("\\\\") && mountpath.IndexOf("$aomeinfs") < 0)
                                        {
                                            // Strips the leading "\\" and the server segment, so
                                            // "\\host\d\x" becomes "d\x"; a one-letter first
                                            // segment is taken as a drive letter and gets ":"
                                            // appended, giving "d:\x".
                                            var arr = mountpath.Substring(2).Split('\\').ToList();
                                            arr.RemoveAt(0);
                                            // For "\\host\bk\x" the first segment "bk" is longer
                                            // than one character, so the result stays "bk\x".
                                            if (arr[0].Length == 1)
                                                arr[0] += ":";
                                            mountpath = string.Join("\\", arr);
                                     
                                            // When a "dependpoint" folder exists under the local
                                            // path, restore points are read from it and nfsHost
                                            // keeps the full mount path instead of its parent.
                                            if (IO.Directory.Exists(mountpath + splitChar + "dependpoint"))
                                            {
                                                // Point folders are then looked up inside
                                                // dependpoint rather than in the mount folder
                                                // itself.
                                                mountpath = mountpath + splitChar + "dependpoint";
                                                bDepend = true;
                                            }
                                        }

                                        // nfsHost is the mount path cut at its last separator. The
                                        // mount path must contain splitChar, or LastIndexOf
                                        // returns -1 and Substring throws.
                                        string nfsHost = item.StrMountPath.Substring(0, item.StrMountPath.LastIndexOf(splitChar));
                                        // With mount "\\host\d\bk\vm1" and "\" this gives
                                        // "\\host\d\bk". With a dependpoint folder it stays
                                        // "\\host\d\bk\vm1". The original StrMountPath is used,
                                        // not the local mountpath.
                                        if (bDepend)
                                            nfsHost = item.StrMountPath;

                                        // Filled in PointList order, with the selected point
                                        // appended last; the operator receives it in that order.
                                        List<string> verPaths = new List<string>();
                                        // Stays empty in this method and is passed as is to
                                        // InstantRestoreVm.
                                        List<RESTORE_DISK> disks = new List<RESTORE_DISK>();
                                        string modeStr = "FULL";

                                        if (item.PointList != null)
                                        {
                                            for (int i = 0; i < item.PointList.Count; i++)
                                            {
                                                // Reset on every pass so a previous point's INCR or
                                                // DIFF does not carry over to a full point.
                                                modeStr = "FULL";
                                                // Same mapping as GetRestoreExecV3ModeName:
                                                // synthetic incremental is INCR, synthetic
                                                // differential is DIFF, and any other mode is FULL.
                                                if (item.PointList[i].IBackupMode == (int)emBackupMode.EN_BACKUPMODE_SYNTHETIC_INCR)
                                                {
                                                    modeStr = "INCR";
                                                }
                                                else if (item.PointList[i].IBackupMode == (int)emBackupMode.EN_BACKUPMODE_SYNTHETIC_DIFF)
                                                {
                                                    modeStr = "DIFF";
                                                }
                                                CLog.WriteLine("Backnode Time: " + item.PointList[i].StrBackupTime + "; IBackupMode: " + item.PointList[i].IBackupMode);
                                                // With mountpath "d:\bk\vm1", "\" and time
                                                // "20240101" in INCR mode, this gives
                                                // "d:\bk\vm1\20240101 INCR".
                                                string backLocation = mountpath + splitChar + item.PointList[i].StrBackupTime + " " + modeStr;
                                                verPaths.Add(backLocation);
                                            }
                                        }
                                        // Reset again so the last PointList entry's mode does not
                                        // leak into the selected point.
                                        modeStr = "FULL";
                                        if (item.IBackupMode == (int)emBackupMode.EN_BACKUPMODE_SYNTHETIC_INCR)
                                        {
                                            modeStr = "INCR";
                                        }
                                        else if (item.IBackupMode == (int)emBackupMode.EN_BACKUPMODE_SYNTHETIC_DIFF)
                                        {
                                            modeStr = "DIFF";
                                        }
                                        CLog.WriteLine(string.Format("Backnode Time: {0};IBackupMode:{1}", item.StrBackuptime, item.IBackupMode));
                                        string lastLocation = mountpath + splitChar + item.StrBackuptime + " " + modeStr;
                                        // Also used below as the existence test that chooses
                                        // between the two operators.
                                        verPaths.Add(lastLocation);
                                        InstantOperater insOperater = null;
                                        VhdOperater vhdOperater = null;
                                        // Built from the item, the empty sessionKey and the host's
                                        // free flag; the storage and NFS fields are set below.
                                        InstantRequest request = InstantRequest.GetRequest(item, sessionKey, exsi.m_bFree);
                                        // Uses the instant operator when the last point folder is
                                        // reachable locally, or when the mount is a UNC path
                                        // containing "$aomeinfs". Otherwise the VHD operator is
                                        // used, and it needs the storage credentials so it can
                                        // mount the storage itself.
                                        if (IO.Directory.Exists(lastLocation) ||
                                             (item.StrMountPath.StartsWith("\\\\") &&
                                             item.StrMountPath.IndexOf("$aomeinfs") > 0))
                                        {
                                            // Both operator kinds share the vCenter connection and
                                            // host object, and get the same thread id, callback
                                            // and weight.
                                            insOperater = new InstantOperater(vCenter.GetConnect(), exsi, null, null);
                                            insOperater.SetTID(tid);
                                            insOperater.SetCallBack(taskCallBack, iTaskID);
                                            // The weight is the share of 100 this item may report,
                                            // here ProrateSizes.
                                            insOperater.SetWeight(ProrateSizes);
                                        }
                                        else
                                        {
                                            vhdOperater = new VhdOperater(vCenter.GetConnect(), exsi, null, null);
                                            vhdOperater.SetTID(tid);
                                            vhdOperater.SetCallBack(taskCallBack, iTaskID);
                                            vhdOperater.SetWeight(ProrateSizes);
                                            //挂载时用
                                            request.StoragePath = item.BackupStorage.StrUriPath;
                                            request.StorageUser = item.BackupStorage.StrUserName;
                                            request.StoragePass = item.BackupStorage.StrPassword;
                                        }
                                        CLog.WriteLine(string.Format("cpu:{0},cpuCore:{1},Mem:{2}", item.ITargetCpus, item.ITargetCpuCores, item.ITargetMemorySize));
                                        // The base NFS path is the parent of the mount path, or
                                        // the mount path itself when dependpoint was used.
                                        request.strNFSBasePath = nfsHost;
                                        // When the vCenter address equals the host address the
                                        // target is treated as a directly connected host.
                                        request.isVCenter = item.StrTargetVCenterIP != item.StrTargetVHostIP;
                                        request.IdVMTask = iTaskID;

                                        //过程中，可以取消                                      
                                        Thread progThread = new Thread(delegate()
                                        {
                                            // Exactly one operator was created above, so checking
                                            // vhdOperater alone picks the right one; the worker's
                                            // result is written to the shared vmError.
                                            if (vhdOperater != null)
                                                vmError = vhdOperater.InstantRestoreVm(disks, verPaths, request);
                                            else
                                                vmError = insOperater.InstantRestoreVm(disks, verPaths, request);
                                        });
                                        // The worker runs the long restore while this thread keeps
                                        // checking for cancellation.
                                        progThread.Start();
                                        // Join(2000) returns false while the worker is still
                                        // running, giving a cancel check about every two seconds.
                                        while (!progThread.Join(2000))
                                        {
                                            if(IsCancel(iTaskID))
                                            {
                                                // The cancel is only signalled to the operator; the
                                                // worker is not aborted.
                                                if(vhdOperater!=null)
                                                    vhdOperater.SetStatus(emOperaterStatus.EN_TaskStatus_Canceling);
                                                else
                                                    insOperater.SetStatus(emOperaterStatus.EN_TaskStatus_Canceling);
                                                // 4300 is the code this file uses for a canceled
                                                // task.
                                                vmError = 4300;
                                                break;
                                            }
                                        }
                                        // Waits without a timeout, so even after a cancel the
                                        // finally block runs only once the worker has returned.
                                        progThread.Join();

                                        // Added whatever the worker returned, so a finished or
                                        // canceled restore reports its full weight as completed.
                                        ProrateSize += ProrateSizes;
                                        taskCallBack.SetTaskCompletedSize(iTaskID, ProrateSize);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
                // Any exception in the steps above becomes the unknown-error code in both vmError
                // and the header.
                vmError = (int)emVmError.EN_VM_ERROR_UNKNOWN;
                retFasRestore.Header.IError = vmError;
                CLog.WriteLine("instant restore failed:unknown error:" + err.Message);
            }
            finally
            {
                // Task status and lock are released even when an exception escapes the restore
                // steps.
                SetTaskStatus(iTaskID, false);
                // TaskLock is still null when ListVMs was empty or threw, and then there is
                // nothing to unlock.
                if (TaskLock != null)
                {
                    TaskLock.Unlock();
                }
            }
            // On failure the header takes vmError; once userHost is set, the host and name are
            // also passed to Utils.Remove.
            if (vmError != 0)
                retFasRestore.Header.IError = vmError;

            //还原新建的虚拟机
            if (vmError != 0 && !string.IsNullOrEmpty(userHost))
                Utils.Remove(userHost, strNewName);

            // The finished notice carries vmError, so a cancel shows as 4300 to the client.
            taskCallBack.SetTaskActionFinished(vmError);
            // iSucessCount is never incremented here, so the logged result is always the failed
            // value. The RPC return uses vmError instead.
            int iTaskResult = (iSucessCount > 0 ? (int)emTaskResult.EN_TASK_RESULT_SUCCESSED :
                (int)emTaskResult.EN_TASK_RESULT_FAILED);

            // The logged result comes from iSucessCount and can differ from the code sent to the
            // client.
            CLog.WriteLine(string.Format("Task <{0}> Finished Result:{1}", iTaskID, iTaskResult));

            // Every vCenter connection cached by InitVCenterAndEsxi during this task is closed
            // here, after the finished notice is sent.
            if (hashVCenter != null)
            {
                // Reached after the finish notice, whether the try block completed or threw.
                if (hashVCenter.Keys.Count > 0)
                {
                    foreach (object key in hashVCenter.Keys)
                    {
                        // Values are stored only by InitVCenterAndEsxi, so each one is a CvCenter.
                        CvCenter curhv = (CvCenter)hashVCenter[key];
                        // Each cached connection is disconnected once, including one added before
                        // its host lookup failed.
                        curhv.disconnect();
                    }
                }
            }
            // Runs after the connections are closed, once per restore call.
            ClearMemory();
            // Ends this thread's log entry, so a later call on the same thread starts with a fresh
            // mapping.
            CLog.ClearUp(tid);

            // StrVMName is set only when the name changed, and IError is nonzero only on failure.
            return retFasRestore;
        }

        //获取本机地址
        private string GetLocalIps()
        {
            // The first main address is used; with no address, loopback is returned so a path can
            // still be built.
            List<string> ipsList = PShell.GetMainIpAddress();
            if (ipsList.Count > 0)
                return ipsList[0];
            else
                return "127.0.0.1";
        }

        /// <summary>
        /// 初始化vCenter和exsi，并且判断，exsi是否存在
        /// </summary>
        /// <param name="hashVCenter"></param>
        /// <param name="vCenterIP">vCenter的IP地址</param>
        /// <param name="vHostIP">Esxi的IP地址</param>
        /// <param name="vCenter"></param>
        /// <param name="exsi"></param>
        /// <returns>成功：返回0； 失败：返回非零值</returns>
        private CErrorInfo InitVCenterAndEsxi(Hashtable hashVCenter, string vCenterIP, string centerUserName,string centerPwd,
            int centerPort, string vHostIP, out CvCenter vCenter, out CvExsi exsi,bool bGetVM=false)
        {
            // Both outs are set to null first, so on any error return the caller holds no host and
            // may hold no vCenter.
            vCenter = null;
            exsi = null;
            // A fresh CErrorInfo is returned unchanged on success; the caller tests GetErrorCode
            // for zero.
            CErrorInfo errInfo = new CErrorInfo();
            // vCenter connections are cached by address. A cached one is reused without
            // reconnecting; a new one is added before its host list is checked, so it is still
            // disconnected by the caller on failure.
            if (hashVCenter.ContainsKey(vCenterIP))
            {
                vCenter = (CvCenter)hashVCenter[vCenterIP];
                // On the cached branch ListEsxiHost is called without the third argument that the
                // new-connection branch passes as true.
                int nEsxis = vCenter.ListEsxiHost(vHostIP,bGetVM);
                if (nEsxis == 0)
                {
                    // The vCenter's own error info is returned as is on this branch.
                    errInfo = vCenter.GetErrorInfo();
                    return errInfo;
                }
                // A host can be listed while GetExsi still finds no match for vHostIP, which is
                // reported as host-not-found.
                exsi = vCenter.GetExsi(vHostIP);
                if (exsi == null)
                {
                    errInfo.SetErrorInfo((int)emVmError.EN_VM_ERROR_ESXI_NOT_EXIST, 0, "Esxi host:" + vHostIP + " not exists in vCenter:"
                        + vCenterIP);
                    return errInfo;
                }
            }
            else
            {
                vCenter = new CvCenter();
                // A failed connect is not cached, so a later call with the same address tries to
                // connect again.
                int vmError = vCenter.connect(vCenterIP, centerUserName, centerPwd, centerPort);
                if (vmError != 0)
                {
                    errInfo.SetErrorInfo(vmError, 0, string.Format("connect to vCenter:{0} failed.Error code:{1}", vCenterIP, vmError));
                    return errInfo;
                }
                // Cached before the host check, so the caller's final loop still disconnects it if
                // the check fails.
                hashVCenter.Add(vCenterIP, vCenter);
                // Here the trailing true is passed as the third argument.
                int nEsxis = vCenter.ListEsxiHost(vHostIP,bGetVM,true);
                if (nEsxis == 0)
                {
                    errInfo = vCenter.GetErrorInfo();
                    // An empty host list with no recorded error is reported as host-not-found.
                    if (errInfo.m_nErrorCode == 0)
                        errInfo.SetErrorInfo((int)emVmError.EN_VM_ERROR_ESXI_NOT_EXIST, 0, "Esxi host count is 0 in vCenter:" + vCenterIP + ".");
                    return errInfo;
                }
                exsi = vCenter.GetExsi(vHostIP);
                if (exsi == null)
                {
                    vmError = (int)emVmError.EN_VM_ERROR_ESXI_NOT_EXIST;
                    errInfo.SetErrorInfo(vmError, 0, "Esxi host:" + vHostIP + " does not exies in vCenter:" + vCenterIP + ".");
                    return errInfo;
                }
            }

            // Reached only when both vCenter and exsi were found, with errInfo still holding code
            // zero.
            return errInfo;
        }
       /// <summary>
        /// 删除实时恢复产生的数据
        /// </summary>
        /// <param name="iTaskID"></param>
        /// <param name="execParam"></param>
        /// <returns></returns>
        public int FastRestoreDelete(int iTaskID, VMFastRestoreDeleteParam execParam)
        {
            // Opens this task's "FastRecoveryDelete" log after converting IStartTime from network
            // byte order.
            CLog.Init(System.Net.IPAddress.NetworkToHostOrder(execParam.IStartTime), iTaskID, "FastRecoveryDelete");
            int tid = System.Threading.Thread.CurrentThread.ManagedThreadId;
            CLog.dicMethods.Remove(tid);
            string method = "fastDel" + tid;
            CLog.dicMethods.Add(tid, method);
            CLog.WriteLine(Environment.NewLine);
            CLog.WriteLine("<----------------------------------------------------->");
            // The path in this line is only logged; deletion uses the paths worked out below.
            CLog.WriteLine("begin delvm: Path is:" + execParam.BackupStorage.StrUriPath +
                "\\DORTAVIK NFSMount\\" + execParam.StrName + "; name is:" + execParam.StrName);

            // Stays null if creating it throws, and then the final notice is only logged.
            TaskActionCallBack taskCallBack = null;
            // Created before the try block so it can be disconnected afterward, though only when
            // bConnect is set.
            CvCenter vCenter = new CvCenter();
            int vmError = 0;
            // Set only after a successful connect, so a failed connect is never disconnected.
            bool bConnect = false;
            // Starts as the requested name and is replaced by the found VM's name, which is what
            // Utils.Remove receives.
            string delVmName = execParam.StrName;
            CATLockV3 TaskLock = null;
            try
            {
                taskCallBack = new CSharpRPC.TaskActionCallBack("127.0.0.1", 9078, iTaskID);
                taskCallBack.SetTaskActionProgress(emVMTaskAction.EN_VMTASKACTION_INSDELETE_READY, 0);
                // Taken before connecting and released in finally, even when the connection fails.
                TaskLock = new CATLockV3(iTaskID, ref m_hashTaskStatus);
                string info = "";
                string thumbprint = "";
                vmError = vCenter.connect(execParam.StrVCenterIP, execParam.StrVCenterUserName, execParam.StrVCenterPassword, execParam.IVCenterPort);
                // A failed connect keeps its code in vmError and skips every other step.
                if (vmError != 0)
                {
                }
                else
                {
                    bConnect = true;
                    // Passes false for bGetVM, unlike the restore path, and asks the vCenter for
                    // just this host.
                    int nEsxis = vCenter.ListEsxiHost(execParam.StrVHostIP, false, true);
                    if (nEsxis == 0)
                    {
                        vmError = vCenter.GetErrorInfo().GetErrorCode();
                        info = vCenter.GetErrorInfo().GetErrorInfo();
                        // The code read from vCenter is overwritten; a missing host is always
                        // reported as not found, and only the text from info is kept.
                        vmError = (int)emVmError.EN_VM_ERROR_ESXI_NOT_EXIST;
                    }
                    else
                    {
                        // A listed host that does not match vHostIP is reported as host-not-found.
                        CvExsi exsi = vCenter.GetExsi(execParam.StrVHostIP);
                        if (exsi == null)
                        {
                            vmError = (int)emVmError.EN_VM_ERROR_ESXI_NOT_EXIST;
                        }
                        else
                        {
                            // A thumbprint failure ends the delete with that code, before any file
                            // is touched.
                            vmError = GetThumbprint(vCenter, exsi, ref thumbprint);
                            if (vmError == 0)
                            {
                                // Deletion always uses the VHD operator, sharing the vCenter
                                // connection and host object.
                                VhdOperater operater = new VhdOperater(vCenter.GetConnect(), exsi, null, null);
                                operater.SetTID(tid);
                                // Moves the task to the file-deletion action before the worker
                                // starts.
                                taskCallBack.SetTaskActionProgress(emVMTaskAction.EN_VMTASKACTION_INSDELETE_FILES, 0);
                                //过程中，可以取消                                       
                                Thread progThread = new Thread(delegate(object obj)
                                {
                                    // Mapped inside the worker so the worker's log lines join the
                                    // task log.
                                    MappingID(tid);
                                    //当虚拟机有UUID，则通过UUID查询
                                    string strPath = "";
                                    // Set only from a successful unregister and passed to both
                                    // DeleteLocal calls.
                                    string rootDir = "";

                                    try
                                    {
                                        // A VM found by UUID or name is unregistered first. When none
                                        // is found the files are still deleted from the folder path
                                        // given in the request.
                                        CVirtualMachine cv = GetVmEntity(execParam.StrUuid, exsi, execParam.StrName);
                                        // With no VM found, vmError is still 0 here and file
                                        // deletion goes on from the request's folder.
                                        if (cv != null)
                                        {
                                            // Item1 is the result code; Item2 and Item3 are the VM
                                            // path and root folder, kept only on success.
                                            var result = operater.UnresgisterVM(exsi.m_bFree, execParam.StrName, cv.VmId);
                                            vmError = result.Item1;
                                            if (vmError == 0)
                                            {
                                                strPath = result.Item2;
                                                rootDir = result.Item3;
                                            }

                                            CLog.WriteLine("unreg result,code:" + vmError);
                                            // Updated even when unregistering fails, so the final
                                            // remove step would use the found name.
                                            delVmName = cv.m_strName;
                                        }
                                        // Returning from the delegate ends the worker, and vmError
                                        // keeps the unregister code.
                                        if (vmError != 0)
                                            return;

                                        //如果虚拟机信息中没有路径，则通过虚拟机名称组合
                                        if (strPath.Length == 0 && !string.IsNullOrEmpty(execParam.StrVMFolder) && execParam.StrVMFolder.IndexOf("/") > 0)
                                        {
                                            // The VM folder is the part of StrVMFolder before its
                                            // last "/"; a folder with no "/" after the first
                                            // character yields no path.
                                            strPath = execParam.StrVMFolder.Substring(0, execParam.StrVMFolder.LastIndexOf("/"));
                                        }

                                        // With no path from the VM or from StrVMFolder, nothing is
                                        // deleted and vmError stays 0.
                                        if (strPath.Length > 0)
                                        {
                                            // When datastore deletion fails, the local copy is
                                            // removed using the full path. On success only the
                                            // part after "] " is joined to the mount path.
                                            string err = operater.DeleteFileOrFolder(strPath);
                                            // A non-empty string means datastore deletion failed,
                                            // and the local copy is then removed using the full
                                            // path.
                                            if (!string.IsNullOrEmpty(err))
                                            {
                                                CLog.WriteLine("Failed to clear vm folder: " + err);
                                                // DeleteLocal's code replaces vmError, so a local
                                                // success after a datastore failure still ends with
                                                // 0.
                                                vmError = operater.DeleteLocal(strPath, rootDir, execParam.StrMountPath);
                                            }
                                            else
                                            {
                                                // For "[ds1] vm1" this appends "vm1" to the mount
                                                // path. Without "] " IndexOf gives -1, so
                                                // Substring(1) just drops the first character.
                                                vmError = operater.DeleteLocal("", rootDir, execParam.StrMountPath + "\\" + strPath.Substring(strPath.IndexOf("] ") + 2));
                                            }

                                            // The local failure is only logged here; vmError
                                            // carries it to the caller.
                                            if (vmError != 0)
                                            {
                                                CLog.WriteLine(string.Format("Failed to clear vm local folder, errorCode:{0}", vmError));
                                            }
                                            // Reported only when a path was found, after both
                                            // deletion attempts.
                                            taskCallBack.SetTaskActionProgress(emVMTaskAction.EN_VMTASKACTION_INSDELETE_UNREGISTER, 0);
                                        }
                                    }
                                    catch (Exception err)
                                    {
                                        // Exceptions are caught inside the worker, since one
                                        // escaping a worker thread would not reach the outer
                                        // catch.
                                        vmError = (int)emVmError.EN_VM_ERROR_OTHER;
                                        CLog.WriteLine("Failed to del vm: " + err.Message);
                                    }
                                });
                                // The worker shares vmError with this thread; it is read again
                                // only after the Join below.
                                progThread.Start();
                                // Polls every two seconds, as in FastRestoreExec, to pass a cancel
                                // on to the operator.
                                while (!progThread.Join(2000))
                                {
                                    if (IsCancel(iTaskID))
                                    {
                                        // The operator is only flagged; the worker keeps running
                                        // until it returns.
                                        operater.SetStatus(emOperaterStatus.EN_TaskStatus_Canceling);
                                        vmError = 4300;
                                        break;
                                    }
                                }
                                // Waits for the worker so the lock is not released while files are
                                // still being deleted.
                                progThread.Join();
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
                // Covers failures outside the worker, such as connecting or creating the callback.
                vmError = (int)emVmError.EN_VM_ERROR_UNKNOWN;
                CLog.WriteLine("instant recovery failed=>unknown error:" + err.Message);
            }
            finally
            {
                // The lock is released before the finish notice and the disconnect.
                if (TaskLock != null)
                {
                    TaskLock.Unlock();
                }
            }

            // The client is told vmError, including 4300 for a cancel.
            if (taskCallBack != null)
                taskCallBack.SetTaskActionFinished(vmError);
            else
                CLog.WriteLine("callback object is null,cannot notifiy client.");
            // Only a connection that succeeded is closed.
            if (bConnect)
                vCenter.disconnect();
            // The name is only removed after a full success, including no cancel.
            if (vmError == 0)
                Utils.Remove(execParam.StrVHostIP, delVmName);
            // Clears this thread's log mapping once the result is final.
            CLog.ClearUp(tid);
            // Zero means the VM was unregistered or not found and its files were cleared.
            return vmError;
        }

        //获取虚拟机
        private CVirtualMachine GetVmEntity(string strUuid, CvExsi esxi, string vmName)
        {
            // Stays null unless a lookup succeeds. strUuid must not be null, since IndexOf is
            // called on it directly.
            CVirtualMachine vm = null;

            // A UUID of the form "x_<id>" is first looked up by the number or "vm-" reference
            // after the underscore. A non-matching or failed lookup falls back to UUID and name.
            if (strUuid.IndexOf("_") >= 0)
            {
                // Takes everything after the first underscore, so "a_b_7" gives "b_7", which
                // neither parses nor starts with "vm-".
                string vmId = strUuid.Substring(strUuid.IndexOf("_") + 1);

                int refId = 0;
                // A failed parse leaves refId at 0, so a "vm-" reference is passed with 0 as its
                // number.
                int.TryParse(vmId, out refId);

                // For example "abc_42" looks up refId 42, "abc_vm-17" looks up "vm-17" with refId
                // 0, and "abc_xyz" skips to the UUID lookup.
                if (refId > 0 || vmId.StartsWith("vm-"))
                {
                    var result = esxi.GetSpecificVirtualMachine(refId, vmName, vmId);

                    // An empty Item1 marks success; any message is dropped and the UUID and name
                    // lookup is tried.
                    if (string.IsNullOrEmpty(result.Item1))
                        vm = result.Item2;
                }
            }

            // Also reached when strUuid has no underscore at all.
            if (vm == null)
                vm = esxi.GetSpecificVirtualMachine(strUuid, vmName);

            // Null means no VM matched by reference, UUID or name.
            return vm;
        }
    
        public VMRelocateReturn RelocateVMachine(int iTaskID, VMRelocateExecParam execParam)
        {
            // Opens a "RelocateVMachine" log for the task before choosing the migration path.
            CLog.Init(System.Net.IPAddress.NetworkToHostOrder(execParam.IStartTime), iTaskID, "RelocateVMachine");
            int tid = System.Threading.Thread.CurrentThread.ManagedThreadId;
            // Only clears any entry for this thread; no method name is added here.
            CLog.dicMethods.Remove(tid);

            // MigrateMode "1" migrates from the instant VM. A missing or any other value migrates
            // from backup points.
            string env = System.Configuration.ConfigurationSettings.AppSettings.Get("MigrateMode");

            // A missing or empty setting defaults to "2", which selects migration from backup
            // points.
            if (string.IsNullOrEmpty(env))
                env = "2";

            // Only the exact string "1" selects the instant-VM path; any other value uses backup
            // points.
            if (env == "1")
                return MigrateFromInstantVMchine(iTaskID, execParam);
            else
                return MigrateFromBackupPoints(iTaskID, execParam);
        }
    }
}
