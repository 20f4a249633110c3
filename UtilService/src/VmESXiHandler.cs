/*
 * Implements the ESXi/vCenter side of an RPC VMware operator: it connects to a vCenter or
 * standalone host through VMM65 wrappers to report the vCenter inventory, look up one VM's detail
 * and read certificate thumbprints. It also has helpers for the backup flow: a TCP reachability
 * probe, a check for an existing V3 backup point on local or NAS storage, and resolution of the
 * parent backup path for incremental runs. Per-task running or cancelling state lives in
 * m_hashTaskStatus under lockTask; SetTaskStatus registers or drops a task and IsCancel polls it.
 * The RPC entry points key their log context by managed thread id and disconnect the VMM65
 * connection before returning.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using RPC.CMN;
using RPC.VM;
using RPC.MSG;
using RPC.TASK;
using RPC.WORKER;
using CSharpRPC;
using VMHelper;
using VMHelper.Logging;

namespace UtilService
{
    public partial class VmESXiHandler : RpcVMWareOperator.Iface, RpcVMWareOperator.ISync
    {
        /// <summary>
        /// Creates and initializes the shared VmManager once per handler, so it is ready before any
        /// RPC method uses it.
        /// </summary>
        public VmESXiHandler()
        {
            m_vmmanager = new VMM65.VmManager();
            m_vmmanager.Initialize("VMWare Exsi Backuper mode!");
        }

        /// <summary>
        /// Port used by the reachability probe when the caller passes 0.
        /// </summary>
        private const int DefaultVCenterPort = 443;
        /// <summary>
        /// Default wait, in milliseconds, for the reachability probe.
        /// </summary>
        private const int DefaultTcpReachabilityTimeoutMilliseconds = 3000;

        /// <summary>
        /// Returns true without connecting when the host is blank or the port is outside 1..65535
        /// after 0 is mapped to 443. Otherwise it starts an asynchronous connect and waits up to
        /// the timeout. On timeout it returns false with a "timeout" message, and disposing the
        /// client abandons the attempt. If EndConnect or BeginConnect throws, for example on a
        /// refused connection, the catch returns false with the exception text.
        /// </summary>
        private static bool IsTcpEndpointReachable(string host, int port, int timeoutMilliseconds, out string errorInfo)
        {
            errorInfo = "";
            port = (0 == port) ? DefaultVCenterPort : port;
            if (string.IsNullOrWhiteSpace(host) || port <= 0 || port > UInt16.MaxValue)
            {
                return true;
            }

            try
            {
                using (System.Net.Sockets.TcpClient client = new System.Net.Sockets.TcpClient())
                {
                    IAsyncResult connectResult = client.BeginConnect(host, port, null, null);
                    bool success = connectResult.AsyncWaitHandle.WaitOne(timeoutMilliseconds, false);
                    if (!success)
                    {
                        errorInfo = string.Format("tcp connect timeout:{0}:{1}", host, port);
                        return false;
                    }

                    client.EndConnect(connectResult);
                    return true;
                }
            }
            catch (Exception ex)
            {
                errorInfo = string.Format("tcp connect failed:{0}:{1},{2}", host, port, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this is true for a plain UNC path such as
        /// \\server\share but not for a \\?\ local long path. It is also true for a \\?\UNC\ path,
        /// whose prefix is matched case-insensitively. Null or blank input gives false.
        /// </summary>
        private static bool IsNetworkSharePath(string path)
        {
            return !string.IsNullOrWhiteSpace(path) &&
                   (path.StartsWith("\\\\", StringComparison.Ordinal) &&
                    !path.StartsWith("\\\\?\\", StringComparison.Ordinal) ||
                    path.StartsWith("\\\\?\\UNC\\", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Checks whether the backup point this run would write already exists. Missing storage,
        /// item, path or backup time is not an error: it returns Err_OK with exists false. For a
        /// share path it first opens a NAS connection with the stored credentials and returns that
        /// connect code on failure. The path is storage\folder\"&lt;time&gt; &lt;SUFFIX&gt;", so
        /// mode 2 gives "&lt;time&gt; DIFF". An exception counts as Err_BackupV3InitFail only on a
        /// share path; locally it is ignored as Err_OK. The finally block always drops any NAS
        /// connection it opened.
        /// </summary>
        private static int GetExistingV3BackupPointForTcpPrecheck(
            VMBackupExecParam execParam,
            VMBackupMachineExecItem item,
            out bool exists,
            out string backupPointPath)
        {
            exists = false;
            backupPointPath = "";

            if (execParam == null ||
                execParam.BackupStorage == null ||
                item == null ||
                string.IsNullOrWhiteSpace(execParam.BackupStorage.StrUriPath) ||
                string.IsNullOrWhiteSpace(execParam.StrBackuptime))
            {
                return (int)emErrCode.Err_OK;
            }

            NetConnClr.CNetConnectMgr nasConnMgr = null;
            try
            {
                if (VmESXiHandler.IsNetworkSharePath(execParam.BackupStorage.StrUriPath))
                {
                    int connectRet = VMM65.VhdOperater.ConnectRemotePath(
                        execParam.BackupStorage.StrUriPath,
                        execParam.BackupStorage.StrUserName,
                        execParam.BackupStorage.StrPassword,
                        out nasConnMgr);
                    if (connectRet != (int)emErrCode.Err_OK)
                    {
                        VMM65.CLog.WriteLine("BackupExec tcp precheck NAS connect failed:" + connectRet + ", path:" + execParam.BackupStorage.StrUriPath);
                        return connectRet;
                    }
                }

                // Uses the same "<time> <suffix>" naming that BuildLastVersionPathForV3 derives
                // for a parent point, so both sides agree on folder names.
                backupPointPath = Path.Combine(
                    execParam.BackupStorage.StrUriPath,
                    item.StrBackupFolder,
                    execParam.StrBackuptime + " " +
                    GetBackupModeSuffix(item.BackupMode));
                exists = File.Exists(backupPointPath);
                VMM65.CLog.WriteLine("BackupExec tcp precheck target backup point exists:" + exists + ", path:" + backupPointPath);
                return (int)emErrCode.Err_OK;
            }
            catch (Exception ex)
            {
                VMM65.CLog.WriteLine("BackupExec tcp precheck target backup point check failed:" + ex.Message);
                return VmESXiHandler.IsNetworkSharePath(execParam.BackupStorage.StrUriPath)
                    ? (int)emErrCode.Err_BackupV3InitFail
                    : (int)emErrCode.Err_OK;
            }
            finally
            {
                if (nasConnMgr != null)
                {
                    int disconnectRet = (int)nasConnMgr.Disconnect();
                    if (disconnectRet != (int)emErrCode.Err_OK)
                    {
                        VMM65.CLog.WriteLine("BackupExec tcp precheck NAS disconnect failed:" + disconnectRet + ", path:" + execParam.BackupStorage.StrUriPath);
                    }
                }
            }
        }

        /// <summary>
        /// Win32 call; passing -1 for both sizes asks Windows to trim the process working set.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern int SetProcessWorkingSetSize(IntPtr process, int minSize, int maxSize);

        /// <summary>  
        /// Clears the memory.  
        /// </summary>  
        public static void ClearMemory()
        {
            try
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                SetProcessWorkingSetSize(System.Diagnostics.Process.GetCurrentProcess().Handle, -1, -1);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.HResult + " " + ex.Message);
            }
        }

        /// <summary>
        /// m_hashTaskStatus maps a task id to its state and is read and written only under lockTask
        /// in the shown methods.
        /// </summary>
        Hashtable m_hashVmObj = new Hashtable();
        Dictionary<int, emTaskStat> m_hashTaskStatus = new Dictionary<int,emTaskStat>();
        // handle list.

        // 目标对象
        VMM65.VmManager m_vmmanager;

        /// <summary>
        /// True only when the task is known and currently marked RPC_TASK_CANCELLING; an unknown id
        /// reads as not cancelled.
        /// </summary>
        public bool IsCancel(int iTaskID)
        {
            lock (lockTask)
            {
                if (m_hashTaskStatus.ContainsKey(iTaskID))
                {
                    if (m_hashTaskStatus[iTaskID] == emTaskStat.RPC_TASK_CANCELLING)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        ~VmESXiHandler()
        {
        }

        public static void ForceCrashWithoutUnsafe()
        {
            // Writes one byte at address zero, which makes the runtime raise an access violation
            // in this process.
            Marshal.WriteByte(IntPtr.Zero, 0, 1);
        }


        /// <summary>
        /// Adds the Windows long-path prefix. A UNC path longer than 220 characters becomes
        /// \\?\UNC\ plus the text after its leading two backslashes; shorter UNC paths are returned
        /// unchanged. Any other path gets \\?\ in front, so C:\a becomes \\?\C:\a. strPath must not
        /// be null.
        /// </summary>
        public String NormalPathToPrefixPath(string strPath)
        {
            string strPrefixPath;
            if ((strPath.Length > 2) && (strPath[0] == '\\') && (strPath[1] == '\\'))
            {
                strPrefixPath = (strPath.Length > 220) ? @"\\?\UNC\" + strPath.Substring(2) : strPath;
            }
            else
            {
                strPrefixPath = @"\\?\" + strPath;
            }
            return strPrefixPath;
        }
        /// <summary>
        /// With isAdd it inserts the task or overwrites an existing entry as RPC_TASK_RUNNING, so a
        /// restart resets a cancelling state. Otherwise it removes the entry, and an unknown id is
        /// a no-op.
        /// </summary>
        void SetTaskStatus(int iTaskID, bool isAdd)
        {
            if (isAdd)
            {
                lock (lockTask)
                {
                    if (!m_hashTaskStatus.ContainsKey(iTaskID))
                        m_hashTaskStatus.Add(iTaskID, emTaskStat.RPC_TASK_RUNNING);
                    else
                        m_hashTaskStatus[iTaskID] = emTaskStat.RPC_TASK_RUNNING;
                }
            }
            else
            {
                lock (lockTask)
                {
                    if (m_hashTaskStatus.ContainsKey(iTaskID))
                        m_hashTaskStatus.Remove(iTaskID);
                }
            }
        }
        /// <summary>
        /// Connects, checks the version, lists hosts and translates the result into an RPC
        /// VMCenter, always disconnecting and clearing the per-thread log context at the end.
        /// </summary>
        public VMCenter GetVCenter(MsgAddVCenter addMsg)
        {
			int iTaskId = System.Threading.Thread.CurrentThread.ManagedThreadId;
			// Removing first keeps the Add from hitting an existing entry left by an earlier call
			// on this thread id.
			VMM65.CLog.dicMethods.Remove(iTaskId);
			string strFunct = "getInfo" + iTaskId;
			VMM65.CLog.dicMethods.Add(iTaskId, strFunct);	
            VMM65.CLog.WriteLine("<----------------------------------------------------->");
            VMM65.CLog.WriteLine("begin get vcenter:");
            VMM65.CLog.WriteLine("VMESxi GetVCenter Addr:" + addMsg.StrIP.ToString());

            VMCenter vCenter = null;
            VMM65.CvCenter cvCenter = new VMM65.CvCenter();
            int iErr = 0;
            iErr = cvCenter.connect(addMsg.StrIP.ToString(), addMsg.StrUserName.ToString(), addMsg.StrPassword.ToString(), addMsg.IPort);
            if (0 != iErr)
            {
                vCenter = new VMCenter();
                vCenter.Header = new RPC.CMN.RpcHeader();
                vCenter.Header.IError = iErr;
            }
            else
            {
                string strMinVer = "6.0";
                // The version is compared to "6.0" as a string; anything ordering below it is
                // rejected with Err_VCenterVersionNotSupport.
                if (string.Compare(cvCenter.GetVersion(), strMinVer) < 0)
                {
                    vCenter = new VMCenter();
                    vCenter.Header = new RPC.CMN.RpcHeader();
                    vCenter.Header.IError = (int)emErrCode.Err_VCenterVersionNotSupport;
                }
                else
                {
                    int iRet = cvCenter.ListEsxiHost(null, true, true);
                    if (0 != iRet)
                    {
                        // When the vCenter flag is false the connection is a single host, so the
                        // device UUID is copied from the first ESXi entry before translation.
                        VMM65.CvExsi cvExsi = cvCenter.GetExsi(0);
                        if (null != cvExsi)
                        {
                            // 解决host 在vcenter添加进来的时候deive_udid为空
                            if (false == cvCenter.m_bvCenter)
                                cvCenter.m_strDevUUid = cvExsi.GetDeviceUudi();
                            // Translate CVcenter to rpc vcenter
                            vCenter = TranslateVCenter(cvCenter);
                        }
                    }
                    else
                    {
                        // If the vCenter flag is false the code becomes Err_NoVCenter. Then, if no
                        // host was found, it is overwritten with Err_NoHost, so when both flags
                        // are false Err_NoHost wins.
                        vCenter = TranslateVCenter(cvCenter);

                        // 没有host
                        if (false == cvCenter.m_bvCenter)
                            vCenter.Header.IError = (int)emErrCode.Err_NoVCenter;

                        if (false == cvCenter.m_bExsi)
                            vCenter.Header.IError = (int)emErrCode.Err_NoHost;
                    }
                }
            }

            if (null != cvCenter)
            {
                cvCenter.disconnect();
            }
            VMM65.CLog.ClearUp(iTaskId);
            return vCenter;
        }

        //对象中含有ip和本地虚拟机，将该机器的信息取出，组成RPCmessage,发送回去。

        public ResponseGetVMDetail GetVMDetail(MsgGetVMDetailFromVHost theVM)
        {
			// Only removes the thread's log-name entry and never registers a new one, unlike
			// GetVCenter.
			int iTaskId = System.Threading.Thread.CurrentThread.ManagedThreadId;
			VMM65.CLog.dicMethods.Remove(iTaskId);
            VMM65.CLog.WriteLine("<----------------------------------------------------->");
            VMM65.CLog.WriteLine("begin get virtual machine:");
            ResponseGetVMDetail res = new ResponseGetVMDetail();
            res.Header = new RpcHeader();
            res.Header.IError = (int)emErrCode.Err_OK;
            res.VmDetail = new RPC.VM.VMMachine();
            // 
            string vHostIp = theVM.StrIP;
            string userName = theVM.StrUserName;
            string passwd = theVM.StrPassword;
            int port = theVM.IPort;
            string sUuidVM = theVM.StrUuidVM;
            System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
            sw.Start();
            VMM65.CvCenter cVCenter = null;
            try
            {
                cVCenter = new VMM65.CvCenter();
                res.Header.IError = cVCenter.connect(vHostIp.ToString(), userName.ToString(), passwd.ToString(), port);
                if (0 == res.Header.IError)
                {
                    // Starts as Err_VMNotFound and becomes Err_OK only when a VM whose real UUID
                    // equals the requested one is found.
                    res.Header.IError = (int)emErrCode.Err_VMNotFound;
                    cVCenter.FastEnumAllExsiAndVirtualMachine();

                    // The outer scan continues while GetExsi returns a host and the code stays
                    // positive. The inner break ends only the current host's VM list.
                    for (int j = 0; (null != cVCenter.GetExsi(j)) && res.Header.IError > 0; ++j)
                    {
                        VMM65.CvExsi item1 = cVCenter.GetExsi(j);
                        for (int i = 0; i < item1.m_lstVMachine.Count; ++i)
                        {
                            VMM65.CVirtualMachine item2 = (VMM65.CVirtualMachine)item1.m_lstVMachine[i];
                            if (item2.m_strRealUuid == sUuidVM)
                            {
                                res.Header.IError = (int)emErrCode.Err_OK;
                                res.VmDetail = TranslateVMMachine(item2);
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception during connect or enumeration is reported as
                // Err_VM_GetVmDetailFail, with the exception message in the header description.
                res.Header.IError = (int)emErrCode.Err_VM_GetVmDetailFail;
                res.Header.StrDescribe = "[esxiHandler:GetVMDetail] GetVMDetail Ex:" + e.Message;
            }
            finally
            {
                if (null != cVCenter)
                {
                    cVCenter.disconnect();
                }
            }
            sw.Stop();
            VMM65.CLog.WriteLine(string.Format("get virtual machine completed used time:{0} s.", sw.Elapsed.TotalSeconds));
            return res;
        }
        /// <summary>
        /// Reads the thumbprint from vCenter when connected to one, otherwise from the given host.
        /// An empty result is thrown so it reaches the same catch as real failures, including a
        /// null vExsi, and is reported as Err_VCenter_Task_GetThumbprintFail. Returns 0 on success.
        /// </summary>
        public int GetThumbprint(VMM65.CvCenter vCenter, VMM65.CvExsi vExsi, ref string strThumpprint)
        {
            int iErr = 0;
            try
            {

                if (vCenter.m_bvCenter)
                {
                    strThumpprint = vCenter.GetThumbprint();
                }
                else
                {
                    strThumpprint = vExsi.GetThumbprint();
                }
                if (strThumpprint.Length == 0)
                {
                    throw new Exception("");
                }
            }
            catch (Exception e)
            {
                iErr = (int)emErrCode.Err_VCenter_Task_GetThumbprintFail;
                VMM65.CLog.WriteLine("Failed to get strThumpprint: " + e.Message);
            }
            return iErr;
        }

        // When task not opened.  error
        private void InvokeCallback(TaskCallBack taskCallBack, int iProgress, int iTaskID, string StrUuid, int BackupMode, int errCode, string errText)
        {
            // Closes out one task item in a fixed order: task progress, item progress at 100, and
            // the real backup mode only when positive. It then sets the item state to completed
            // and records the result: failed with errCode when errCode is positive, otherwise
            // success with code 0.
            taskCallBack.SetTaskCompletedSize(iTaskID, iProgress);
            taskCallBack.SetTaskItemCompletedSize(iTaskID, StrUuid, 100);

            if (BackupMode > 0)
                taskCallBack.SetTaskItemRealBackupMode(iTaskID, StrUuid, BackupMode);

            taskCallBack.SetTaskItemStat(iTaskID, StrUuid, emTaskStat.RPC_TASK_COMPLETED);
            if (0 < errCode)
                taskCallBack.SetTaskItemResult(iTaskID, StrUuid, emTaskResult.RPC_TASK_FAILED, errCode, errText);
            else
                taskCallBack.SetTaskItemResult(iTaskID, StrUuid, emTaskResult.RPC_TASK_SUCCESS, 0, errText);
        }

        /// <summary>
        /// 3 maps to INCR and 2 to DIFF; every other value, including 1 and 0, maps to FULL.
        /// </summary>
        private static string GetBackupModeSuffix(int backupMode)
        {
            if (backupMode == 3) return "INCR";
            if (backupMode == 2) return "DIFF";
            return "FULL";
        }

        /// <summary>
        /// Returns the parent backup point folder for a non-full V3 backup, or "" when there is
        /// none. Each branch writes one structured log line.
        /// </summary>
        private static string BuildLastVersionPathForV3(VMBackupMachineExecItem item, string strBackupPath)
        {
            // Mode 1 is a full backup with no parent. Every other mode is logged as incremental,
            // including differential.
            if (item.BackupMode == 1)
            {
                VMM65.CLog.WriteLine(V3StructuredLog.Backup.Completed(
                    "backup-path-resolve",
                    "success",
                    (int)emErrCode.Err_OK,
                    null,
                    null,
                    null,
                    null,
                    "requested-mode=full, parent=none").ToString());
                return "";
            }

            BackupPointItem point = item.DependePoint;
            if (null == point)
            {
                VMM65.CLog.WriteLine(V3StructuredLog.Backup.Completed(
                    "backup-path-resolve",
                    "warning",
                    (int)emErrCode.Err_OK,
                    null,
                    null,
                    null,
                    null,
                    "requested-mode=incremental, parent=missing").ToString());
                return "";
            }

            // 兼容新路径派生规则：DependePoint.StrPath 可能为空，需退化为时间戳目录。
            if (!string.IsNullOrWhiteSpace(point.StrPath))
            {
                VMM65.CLog.WriteLine(V3StructuredLog.Backup.Completed(
                    "backup-path-resolve",
                    "success",
                    (int)emErrCode.Err_OK,
                    null,
                    null,
                    null,
                    null,
                    "requested-mode=incremental, parent=provided").ToString());
                // An explicit parent path is used as given, without checking that it exists.
                return point.StrPath;
            }

            if (!string.IsNullOrWhiteSpace(point.StrBackupTime))
            {
                // With no stored path, the folder is rebuilt from the parent's own time and mode.
                // For example, a parent in mode 3 gives strBackupPath\"<time> INCR".
                string derivedPath = Path.Combine(strBackupPath, point.StrBackupTime + " " + GetBackupModeSuffix(point.IBackupMode));
                VMM65.CLog.WriteLine(V3StructuredLog.Backup.Completed(
                    "backup-path-resolve",
                    "success",
                    (int)emErrCode.Err_OK,
                    null,
                    null,
                    null,
                    null,
                    "requested-mode=incremental, parent=derived").ToString());
                return derivedPath;
            }

            // With neither a path nor a backup time, the parent cannot be located, so it returns
            // "" and logs a warning.
            VMM65.CLog.WriteLine(V3StructuredLog.Backup.Completed(
                "backup-path-resolve",
                "warning",
                (int)emErrCode.Err_OK,
                null,
                null,
                null,
                null,
                "requested-mode=incremental, parent=missing").ToString());
            return "";
        }
    }
}
