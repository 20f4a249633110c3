/*
 * Keeps the state of one virtual-disk backup or restore task, reports its progress and outcome,
 * and gives helpers for remote shares, backup folders and restore lookups. The constructor stores
 * the source and target host objects. It creates the free-host helpers, which share this object's
 * CErrorInfo. SetCallBack, SetWeight and SetStatus feed the task state. GetProgress,
 * GetOperateResult and GetErrorInfo read it back. Remote share connections go through
 * CNetConnectMgr, and the instance overloads keep their manager in _mgr so it can be disconnected
 * later. Restore logging needs a log context, which is either injected or built by
 * EnsureCompatibilityRestoreLogContext, before RequireRestoreLogContext is called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Vim25Api;
using VDDKWrapper;
using VMHelper;
using VMHelper.Restore;
using VMHelper.Logging;
using NetConnClr;
using RPC.TASK;
using Newtonsoft.Json;

namespace VMM65
{
    public partial class VhdOperater
    {
        private ServiceUtil m_svrUtil;
        private VMDiskCore.CVMDiskCoreProgram m_vmdiskProgram = null;
        private CVDDkOperater m_wrapprer = null;
        /// <summary>
        /// Percentage applied to m_iProgress by GetProgress, so several operations can share one
        /// overall progress bar.
        /// </summary>
        private int m_iWeitht;
        private int m_iProgress;
        private ITaskCallBack m_callBack;
        private int m_iTaskId;
        private long m_taskTotalsize;
        private CErrorInfo m_ErrorInfo;
        private int m_status; //当前操作任务的状态
        /// <summary>
        /// Checked together with the stored error code by GetOperateResult; either one alone marks
        /// the task as failed.
        /// </summary>
        private bool m_bFailed;
        /// <summary>
        /// The getters return these starting values until SetCurrentBackupV3Operation changes them,
        /// and it does so only once m_backupV3Request is set.
        /// </summary>
        private string m_backupV3CurrentStep = "request-check";
        private string m_backupV3CurrentOperation = "VhdOperater.BackupVirtualMachineV3";
        private VmBackupCoordinatorV3Request m_backupV3Request;
        private EsxiBackupControlSession m_backupControlSession;
        private int m_actualBackupMode;
        private bool m_externalRemotePathAccess;
        private readonly VmBackupExecutionTrace m_backupExecutionTrace = new VmBackupExecutionTrace();
        private string m_actualBackupRoot = string.Empty;

        private const int VDiskProcessInterruptedError = 4336;

        /// <summary>
        /// Cancelled by SetStatus when the task is stopped, so a running restore sees the stop
        /// through its token.
        /// </summary>
        private CancellationTokenSource m_restoreCancellation;

        /// <summary>
        /// RequireRestoreLogContext throws while this is null; SetRestoreLogContext or
        /// EnsureCompatibilityRestoreLogContext must fill it first.
        /// </summary>
        private RestoreV3LogContext m_restoreLogContext;
        /// <summary>
        /// While this is null, IdentifyRestoreCase returns without identifying or logging anything.
        /// </summary>
        private RestoreV3CaseSeed m_restoreCaseSeed;
        private ServiceUtil desSvrUtil;
        private const int DefaultResumeMaxAttemptCount = 3;
        public CVirtualMachine restoreVM;

        [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
        private static extern uint GetCurrentThreadId();

        [DllImport("kernel32.dll", EntryPoint = "SetVolumeMountPoint", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetVolumeMountPoint(string lpszVolumeMountPoint, string lpszVolumeName);

        [DllImport("kernel32.dll", EntryPoint = "DeleteVolumeMountPoint", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool DeleteVolumeMountPoint(string lpszVolumeMountPoint);

        /// <summary>
        /// Set together with m_externalRemotePathAccess by SetExternalRemotePathAccess.
        /// </summary>
        private IntPtr m_externalRemotePathToken = IntPtr.Zero;
        /// <summary>
        /// Keys are compared without regard to case.
        /// </summary>
        private readonly Dictionary<string, string> m_debugDriveMountPoints = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private CvExsi desEsxi = null;
        private FreeEsxiHelper freeEsxi = null;
        private FreeEsxiHelper freeTargetEsxi = null;
        private string codeVer = "4.5";
        private int tid = 0;
        private Dictionary<string, string> migrateDiskUUIds = new Dictionary<string, string>();

        
        /// <summary>
        /// Failing to create the cache directory is only logged, so construction goes on. esxi is
        /// read only when svrUtil is not null.
        /// </summary>
        public VhdOperater(ServiceUtil svrUtil, CvExsi esxi, ServiceUtil desSrvUtil = null, CvExsi desEsxi = null)
        {
            this.m_svrUtil = svrUtil;
            this.m_ErrorInfo = new CErrorInfo();
			this.esxi = esxi;
            try
            {
                // BaseDirectory normally ends with a separator, which is why "Data" is appended
                // directly.
                string strConfigDir = System.AppDomain.CurrentDomain.BaseDirectory + "Data";
                if (!Directory.Exists(strConfigDir))
                    Directory.CreateDirectory(strConfigDir);
            }
            catch (Exception ex)
            {
                CLog.WriteLine("create cache dir failed:" + ex.Message);
            }
            this.desSvrUtil = desSrvUtil;
            this.desEsxi = desEsxi;
            // The target-side helper exists only when a target ServiceUtil is passed in.
            if (desSrvUtil != null)
                this.freeTargetEsxi = new FreeEsxiHelper(desSrvUtil, this.m_ErrorInfo);
            // The source-side helper is created only for a host flagged as free, and both helpers
            // get the same CErrorInfo this class reports.
            if (svrUtil != null && esxi.m_bFree)
                this.freeEsxi = new FreeEsxiHelper(svrUtil, this.m_ErrorInfo);
            // Created here so that SetStatus can always forward the task status to it.
            this.operCancel= new OperCancel();
            
         }

        ~VhdOperater()
        {
        }


        /// <summary>
        /// Source host. FindVmDatastore searches its datastore list, and the legacy restore passes
        /// it to ModifyDDB.
        /// </summary>
        CvExsi esxi = null;
        /// <summary>
        /// Replaced by each legacy restore run. CheckRecoreFlag writes the found flag path into it,
        /// so it must be assigned before that call.
        /// </summary>
        private ClearEntity clearEntity = null;
		OperCancel operCancel = null;
		#region PublicMethod

        /// <summary>
        /// 线程ID映射，用于备份恢复时记录vdiskcmd.dll的log在哪个目录
        /// </summary>
        /// <param name="tid"></param>
        public void SetTID(int tid)
        {
            // MappingID later pairs this value with the worker thread's managed id for logging.
            this.tid = tid;
        }

        public void SetRestoreLogContext(RestoreV3LogContext logContext)
        {
            // A null context is rejected here, so a later RequireRestoreLogContext fails only when
            // this setter was never called.
            m_restoreLogContext = logContext ?? throw new ArgumentNullException("logContext");
        }

        public void SetRestoreCaseSeed(RestoreV3CaseSeed caseSeed)
        {
            m_restoreCaseSeed = caseSeed ?? throw new ArgumentNullException("caseSeed");
        }

        /// <summary>
        /// Marks whether the remote path is already connected and stores the token handle
        /// to use for it.
        /// </summary>
        public void SetExternalRemotePathAccess(bool isPreconnected, IntPtr tokenHandle)
        {
            m_externalRemotePathAccess = isPreconnected;
            m_externalRemotePathToken = tokenHandle;
        }

        /// <summary>
        /// Only logs the identification outcome as a "case-identified" stage. A failure is logged
        /// as a warning with its diagnostic code and is not thrown. Success logs the case id and
        /// source fingerprint. Needs a log context whenever a case seed is set, because
        /// RequireRestoreLogContext throws otherwise.
        /// </summary>
        private void IdentifyRestoreCase(VmRestoreSourceSnapshot sourceSnapshot, CvDatastore targetDatastore)
        {
            // The cast to object makes this a plain reference test that skips any overloaded
            // equality operator.
            if ((object)m_restoreCaseSeed == null) return;
            RestoreV3CaseIdentificationResult result = RestoreV3CaseIdentifier.Identify(
                m_restoreCaseSeed,
                targetDatastore == null ? null : targetDatastore.m_strDevUuid,
                sourceSnapshot,
                RequireRestoreLogContext(null).RunIdentity);
            if (!result.Success) {
                RestoreV3IdentitySnapshot incomplete = m_restoreLogContext.RunIdentity.Snapshot();
                CLog.WriteLine(RestoreStageLog.Completed(
                    "source-config-read",
                    "case-identified",
                    null,
                    "warning",
                    0,
                    null,
                    new[] {
                        V3LogField.Value("schemaVersion", incomplete.SchemaVersion),
                        V3LogField.Value("runId", incomplete.RunId),
                        V3LogField.Value("task", m_iTaskId),
                        V3LogField.Value("identityStatus", "incomplete"),
                        V3LogField.Value("diagnosticCode", result.ErrorCode)
                    },
                    result.ErrorMessage).ToString());
                return;
            }
            RestoreV3IdentitySnapshot snapshot = m_restoreLogContext.RunIdentity.Snapshot();
            CLog.WriteLine(RestoreStageLog.Completed(
                "source-config-read",
                "case-identified",
                null,
                "success",
                0,
                null,
                new[] {
                    V3LogField.Value("schemaVersion", snapshot.SchemaVersion),
                    V3LogField.Value("runId", snapshot.RunId),
                    V3LogField.Value("caseId", result.CaseId),
                    V3LogField.Value("sourceFingerprint", result.SourceFingerprint),
                    V3LogField.Value("task", m_iTaskId),
                    V3LogField.Value("restoreKind", m_restoreCaseSeed.RestoreKind)
                },
                null).ToString());
        }

        /// <summary>
        /// Returns null when the config, its file info, or the datastore name taken from the VMX
        /// path is missing. SingleOrDefault throws if two host datastores share that name ignoring
        /// case.
        /// </summary>
        private CvDatastore FindVmDatastore(VirtualMachineConfigInfo vmConfig)
        {
            string datastoreName;
            if (vmConfig == null || vmConfig.files == null || !TryGetDatastoreName(vmConfig.files.vmPathName, out datastoreName))
            {
                return null;
            }

            return esxi.m_lstDatastores
                .Cast<CvDatastore>()
                .SingleOrDefault(datastore => string.Equals(datastore.m_strDevName, datastoreName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Accepts either a bare identity or a bracketed datastore path. The first enabled
        /// datastore whose name, UUID or storage path matches wins.
        /// </summary>
        internal static CvDatastore FindRestoreDatastore(
            IEnumerable<CvDatastore> datastores,
            string datastoreIdentity)
        {
            if (datastores == null || string.IsNullOrWhiteSpace(datastoreIdentity)) return null;
            string requested = datastoreIdentity.Trim();
            // Both '[' at the start and a ']' are needed. For example " [ds1] vm/vm.vmx " is
            // trimmed, ']' is found at index 4, and Substring(1, 3) gives "ds1". An input of "[]"
            // reduces to an empty string.
            if (requested.StartsWith("[", StringComparison.Ordinal) && requested.Contains("]")) {
                requested = requested.Substring(1, requested.IndexOf(']') - 1);
            }
            return datastores.FirstOrDefault(datastore =>
                datastore != null && datastore.Enabled &&
                (DatastoreIdentityEquals(datastore.m_strDevName, requested) ||
                 DatastoreIdentityEquals(datastore.m_strDevUuid, requested) ||
                 DatastoreIdentityEquals(datastore.m_strStoragePath, requested)));
        }

        /// <summary>
        /// Ignores case and trailing '/' or '\' only. For example "/vmfs/volumes/abc/" equals
        /// "/VMFS/volumes/abc", and two nulls count as equal.
        /// </summary>
        private static bool DatastoreIdentityEquals(string left, string right)
        {
            return string.Equals(
                left == null ? null : left.TrimEnd('/', '\\'),
                right == null ? null : right.TrimEnd('/', '\\'),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gives the injected context as adapted by WithProvider for the given provider, or throws
        /// InvalidOperationException when none was injected.
        /// </summary>
        private RestoreV3LogContext RequireRestoreLogContext(string provider)
        {
            if ((object)m_restoreLogContext == null) {
                throw new InvalidOperationException("Restore V3 log context was not injected.");
            }
            return m_restoreLogContext.WithProvider(provider);
        }

        /// <summary>
        /// Builds a fallback context only if none was injected, so later RequireRestoreLogContext
        /// calls succeed. The task id is used only when it is positive; otherwise it is null. The
        /// run is tagged "compatibility-entry" with a new run id.
        /// </summary>
        private void EnsureCompatibilityRestoreLogContext()
        {
            if ((object)m_restoreLogContext != null) return;
            m_restoreLogContext = new RestoreV3LogContext(
                m_iTaskId > 0 ? (int?)m_iTaskId : null,
                null,
                new RestoreV3RunIdentity(
                    1,
                    RestoreV3IdentityHasher.NewRunId(),
                    "compatibility-entry",
                    "compatibility-entry"));
        }

        /// <summary>
        /// Must run on the worker thread itself, because it registers that thread's managed id
        /// against the stored tid.
        /// </summary>
        private void MappingID()
        {
            int currentId = Environment.CurrentManagedThreadId;
            CLog.AddMapping(currentId, tid);
        }


        /// <summary>
        /// Adds the "\\?\" prefix only to paths longer than 260 characters that are not already
        /// prefixed and start with neither a backslash nor a second-character backslash. A
        /// 300-character "D:\bak\..." becomes "\\?\D:\bak\...", while UNC or shorter paths come
        /// back unchanged. strPath[1] is read only after the length test passes.
        /// </summary>
        public string path2LocalUNC(string strPath)
        {
            if (strPath.Length > 260 && !strPath.StartsWith("\\\\?\\") && strPath[0] != '\\' && !(strPath[1] == '\\'))
            {
                return "\\\\?\\" + strPath; //本地unc
            }
            else

                return strPath;
        }

        //是否运行成功
        public bool GetOperateResult()
        {
            // Success requires both that no failure flag was set and that the error code is 0.
            return (!m_bFailed && 0 == m_ErrorInfo.GetErrorCode());
        }

        public string GetCurrentBackupV3Step() { return m_backupV3CurrentStep; }
        public string GetCurrentBackupV3Operation() { return m_backupV3CurrentOperation; }

        /// <summary>
        /// Does nothing outside a V3 backup, so step tracking reflects only the V3 path.
        /// </summary>
        private void SetCurrentBackupV3Operation(string step, string operation)
        {
            if ((object)m_backupV3Request == null) return;
            m_backupV3CurrentStep = step;
            m_backupV3CurrentOperation = operation;
        }

        //设置运行失败
        public void SetOperateFailed(bool b)
        {
            this.m_bFailed = b;
        }

        //  设置比例
        public void SetWeight(int iWeitht)
        {
            m_iWeitht = iWeitht;
        }

        //  获取进度
        public int GetProgress()
        {

            // Uses integer math that truncates. For example, progress 75 with weight 40 gives
            // 3000/100 = 30, and 33 with 50 gives 16.
            return m_iProgress * m_iWeitht / 100;
        }

        //返回错误信息(错误代码，具体信息://具体错误的信息为[vhdoper:funcname:itempath]:已知错误即具体的错误原因 格式[xx错误：具体信息]  或 [vhdoper:funcname:itempath] :原始错误)
        public CErrorInfo GetErrorInfo()
        {
            // Fills in a default message for a cancellation with no text, changing the stored
            // error info itself.
            if (this.m_ErrorInfo.m_nErrorCode == VMException.VMM_CANCELLED && string.IsNullOrEmpty(this.m_ErrorInfo.m_strErrorInfo))
                this.m_ErrorInfo.m_strErrorInfo = "task has been cancelled.";
            return this.m_ErrorInfo;
        }

        //设置回调接口
        public void SetCallBack(ITaskCallBack callBack, int iTaskId)
        {
            this.m_callBack = callBack;
            this.m_iTaskId = iTaskId;
        }

        //返回任务大小
        public long GetItemTotalSize()
        {
            return this.m_taskTotalsize;
        }

        public int GetActualBackupMode()
        {
            return m_actualBackupMode;
        }

        public VmBackupExecutionTraceSnapshot GetBackupExecutionTrace()
        {
            return m_backupExecutionTrace.Snapshot();
        }

        public string GetActualBackupRoot()
        {
            return m_actualBackupRoot;
        }

        //设置任务状态
        //设置status == kTaskStoped 停止操作
        public void SetStatus(int status)
        {
            // A stop status stops the service task, cancels any restore token, and notifies the
            // disk program. The wrapper and operCancel receive every status, not just stop.
            this.m_status = status;
            if ((int)TaskStatus.kTaskStoped == status)
            {
                this.m_svrUtil.StopTask();
                // Copying the field into a local keeps the null check and the Cancel call on the
                // same instance. ObjectDisposedException is ignored because the source may already
                // be disposed.
                CancellationTokenSource restoreCancellation = m_restoreCancellation;
                if (restoreCancellation != null)
                {
                    try { restoreCancellation.Cancel(); } catch (ObjectDisposedException) { }
                }
            }
            if (null != m_vmdiskProgram && (int)TaskStatus.kTaskStoped == status)
            {
                m_vmdiskProgram.Stopped();
            }
            if (null != m_wrapprer)
            {
                m_wrapprer.SetStatus(status);
            }
			
			if (operCancel != null)
			{
				this.operCancel.TaskStatus = status; 
			}
			
        }

        /// <summary>
        /// Returns null until an instance ConnectRemotePath or InlineConnectRemotePath has created
        /// the manager.
        /// </summary>
        public CNetConnectMgr GetNetConnectMgr()
        {
            return _mgr;
        }

        /*
        0:连接成功(make cennectting sucessful)
        1100:当前正在进行连接操作(Attempting to make a connectiong to a remote connectiong to a remote)if you later want to cancel the process, use the CancelNetConnectionAsync API.
        1202:提供了无效的参数(An invalid parameter is supplied)
        1219:不允许用户用来自同一个用户连接多个资源(An unexpected userr connection error occurrd. This only appaears when you want to make multiple connections from the same user)
        1220:提供用户可用操作中尚无法识别的选项(An operation was attemptted that is not supplied by the network Provider.e.g. The user clicked Chage Password on the Connect Window)
        1222:需要网络连接但是目前网络无法使用，或者后续重试该操作也可能失败(The network connction is Unavailable. Probablly due to a lack of a prior connect to the network)
        1223：取消(You cancelled a network dialog box)
        1326：无效名称或账号(a bad user name or user info was supplied)
       
         */
        //Return:0:成功,ERROR_INVALID_DEST_PATH:路径错误或连接失败
        public int ConnectRemotePath(string strNasPath, string strUser, string strPW, bool isNfs=false)
        {
            // Returns 0 on success or ERROR_INVALID_DEST_PATH, and records the failure in
            // m_ErrorInfo. "\\?\UNC\srv\share\dir" is rebuilt as "\\srv\share\dir". It is then
            // split into [srv, share, dir], and for non-NFS it is cut down to "\\srv\share".
            int iRet = 0;
            var path = strNasPath;
            // The caller's method name, used only to tag the error text.
            string strCalledMethodName = (new StackFrame(1)).GetMethod().Name;
            if (strNasPath.Contains("\\\\?\\UNC\\")) {
                path = "\\";
                path += strNasPath.Substring(7);
            }
            string[] strList = path.Substring(2).Split('\\');
            // A path like "\\srv" has fewer than two segments and is rejected with secondary code
            // 3.
            if (strList.Length < 2)
            {
                iRet = (int)ERROR_CODE.ERROR_INVALID_DEST_PATH;
                m_ErrorInfo.SetErrorInfo(iRet, 3, "[VhdOper:" + strCalledMethodName + "] ConnectRemotePath Falid! Path " + strNasPath + ", code " + 3);
                CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
            }
            else
            {
                // An NFS path is connected as given, including any deeper folders.
                if (!isNfs) {
	                path = "\\\\";
	                path += strList[0];
	                path += "\\";
	                path += strList[1];
                }
                // The manager is kept in _mgr and reused, so InlineDisconnectRemotePath can later
                // close this connection.
                if (null == this._mgr)
                    _mgr = new CNetConnectMgr();
                int result = (int)_mgr.Connect(path, strUser, strPW);
                // Only for NFS: a failed backslash path is retried with forward slashes, so
                // "\\srv\export" becomes "//srv/export".
                if (result != 0 & isNfs && path.StartsWith("\\\\")) {
                    path = path.Replace("\\", "/");
                    result = (int)_mgr.Connect(path, strUser, strPW);
                }
                if (result != 0)
                {
                    iRet = (int)ERROR_CODE.ERROR_INVALID_DEST_PATH;
                    m_ErrorInfo.SetErrorInfo(iRet, result, "[VhdOper:" + strCalledMethodName + "]ConnectRemotePath Falid! Path " + strNasPath + ", code " + result);
                    CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                }
            }
            return iRet;
        }

        /// <summary>
        /// Same share reduction as the instance overload, but without NFS handling, error info or
        /// logging. Its manager is local, so the connection is not tracked here.
        /// </summary>
        public static int ConnectRemotePath(string strNasPath, string strUser, string strPW)
        {
            int iRet = 0;
            var path = strNasPath;
            if (strNasPath.Contains("\\\\?\\UNC\\"))
            {
                path = "\\";
                path += strNasPath.Substring(7);
            }
            string[] strList = path.Substring(2).Split('\\');
            if (strList.Length < 2)
            {
                iRet = (int)ERROR_CODE.ERROR_INVALID_DEST_PATH;
            }
            else
            {
                path = "\\\\";
                path += strList[0];
                path += "\\";
                path += strList[1];
                var _mgr = new CNetConnectMgr();
                int result = (int)_mgr.Connect(path, strUser, strPW);

                if (result != 0)
                {
                    iRet = (int)ERROR_CODE.ERROR_INVALID_DEST_PATH;
                }
            }
            return iRet;
        }

        //Return:0:成功,ERROR_INVALID_DEST_PATH:路径错误或连接失败
        public static int ConnectRemotePath(string strNasPath, string strUser, string strPW, out CNetConnectMgr mgr)
        {
            int iRet = 0;
            var path = strNasPath;
            mgr = null;
            if (strNasPath.Contains("\\\\?\\UNC\\"))
            {
                path = "\\";
                path += strNasPath.Substring(7);
            }
            var strList = path.Substring(2).Split('\\');
            if (strList.Length < 2)
            {
                iRet = (int)ERROR_CODE.ERROR_INVALID_DEST_PATH;
            }
            else
            {
                path = "\\\\";
                path = path + strList[0] + "\\";
                path += strList[1];
                mgr = new CNetConnectMgr();
                int result = (int)mgr.Connect(path, strUser, strPW);


            if (result != 0)
            {
                iRet = (int)ERROR_CODE.ERROR_INVALID_DEST_PATH;
            }

            }

            return iRet;
        }

        /// <summary>
        /// Acts only on paths containing "\\". It uses a fresh manager to disconnect by path, and a
        /// failure is only logged.
        /// </summary>
        public void DisConnectRemotePath(string strNasPath)
        {
            if (strNasPath.Contains("\\\\"))
            {
                CNetConnectMgr _mgr = new CNetConnectMgr();
                int result = (int)_mgr.Disconnect(strNasPath);
                if (result != 0)
                {
                    CLog.WriteLine("DisConnectRemotePath Falid! Path " + strNasPath + ", code " + result);
                }
            }
        }

        CNetConnectMgr _mgr = null;

        /// <summary>
        /// Same reduction to "\\server\share" as ConnectRemotePath, without NFS retry or error
        /// info. It shares _mgr with the instance overload.
        /// </summary>
        public int InlineConnectRemotePath(string strNasPath, string strUser, string strPW)
        {
            int iRet = 0;
            var path = strNasPath;
            if (strNasPath.Contains("\\\\?\\UNC\\"))
            {
                path = "\\";
                path += strNasPath.Substring(7);
            }
            string[] strList = path.Substring(2).Split('\\');
            if (strList.Length < 2)
            {
                iRet = (int)ERROR_CODE.ERROR_INVALID_DEST_PATH;
                return iRet;
            }


            path = "\\\\";
            path = path + strList[0] + "\\";
            path = path+ strList[1];
            if (null == this._mgr)
                _mgr = new CNetConnectMgr();
            int result = (int)_mgr.Connect(path, strUser, strPW);
            if (result != 0)
            {
                iRet = (int)ERROR_CODE.ERROR_INVALID_DEST_PATH;
            }
            return iRet;
        }

        /// <summary>
        /// A no-op when no connection was made. _mgr is kept afterwards.
        /// </summary>
        public void InlineDisconnectRemotePath()
        {
            if (null != this._mgr)
            {
                int result = (int)_mgr.Disconnect();
                if (result != 0)
                {
                    CLog.WriteLine(string.Format("InlineDisconnectRemotePath Falid! errorCode:{0}", result));
                }
            }
        }

        public uint CRC32(string buf)
        {
            return CRCProvider.CRC32(buf);
        }

        /// <summary>
        /// strPath is joined without a separator, so it must end with one. For example "E:\bak\" +
        /// "web" + "-" + 123 gives "E:\bak\web-123". The root folder is created if it is missing.
        /// On an exception the error info is set to ERROR_NO_SAVE_DISK and the default path is
        /// still returned.
        /// </summary>
        public string BuildBackupDirectory(string strPath, uint uiCrc32, string strCurVmName)
        {
            string retPath = strPath + strCurVmName + "-" + uiCrc32;
            try
            {
                if (!System.IO.Directory.Exists(strPath))
                {
                    CVDDkOperater.CreateBackupDirectory(strPath);
                }
                DirectoryInfo d = new DirectoryInfo(strPath);

                // An existing folder ending in "-CRC" is reused whatever VM name it carries, so a
                // renamed VM keeps its backup directory. If several folders match, the first in
                // enumeration order is taken.
                DirectoryInfo[] directorys = d.GetDirectories("*-" + uiCrc32);
                if (directorys.Length != 0)
                {
                    retPath = directorys[0].FullName;
                }
            }
            catch (Exception e)
            {
                string strError = "Type: " + e.GetType() + ", Message: " + e.Message.ToString();
                m_ErrorInfo.SetErrorInfo((int)ERROR_CODE.ERROR_NO_SAVE_DISK, e.HResult, strError);
                CLog.WriteLine("BuildBackupDirectory error! HResult:" + e.HResult + ", Type: " + e.GetType() + ", Message: " + e.Message);

            }
            return retPath;
        }

        /// <summary>
        /// Same "*-CRC" lookup as BuildBackupDirectory, but it creates nothing. It returns "" when
        /// the root is missing, nothing matches or an error occurs, and errors are only logged.
        /// </summary>
        public string FindBackupDirectory(string strPath, uint uiCrc32)
        {
            string retPath = "";
            try
            {
                if (System.IO.Directory.Exists(strPath))
                {
                    DirectoryInfo d = new DirectoryInfo(strPath);

                    DirectoryInfo[] directorys = d.GetDirectories("*-" + uiCrc32);
                    if (directorys.Length != 0)
                    {
                        retPath = directorys[0].FullName;
                    }
                }
            }
            catch (Exception e)
            {
                CLog.WriteLine("BuildBackupDirectory error! Type: " + e.GetType() + " Message: " + e.Message);

            }
            return retPath;
        }

        /// <summary>
        /// Writes a "rec" marker beside the given file. For example "E:\bak\web-123\disk.vmdk"
        /// gives "E:\bak\web-123\rec". Returns false only when creating the file throws.
        /// </summary>
        public bool SaveRecoreFlag(string strPath)
        {
            bool isOk = true;
            string path = strPath.Substring(0, strPath.LastIndexOf('\\'));//去除文件名，获取文件路径
            path += "\\rec";
            try
            {
                CFileHelper.CreateFileOnly(path);
            }
            catch (Exception e)
            {
                string strError = "Type :" + e.GetType().ToString() + "; Message: " + e.Message.ToString();
                CLog.WriteLine("SaveRecoreFlag Faild; Type :" + strError) ; 
                isOk = false;
            }
            return isOk;
        }
        /// <summary>
        /// The separator is passed in, so the same check works for '\' and '/' paths. A found
        /// marker path is stored in clearEntity.RecFile.
        /// </summary>
        public bool CheckRecoreFlag(string strPath, string sp)
        {
            bool isOk = false;
            string path = strPath.Substring(0, strPath.LastIndexOf(sp));//去除文件名，获取文件路径
            path = path +sp+ "rec";
            try
            {
                if (CFileHelper.IsFileExist(path) == 1)
                {
                    isOk = true;
                    clearEntity.RecFile = path;
                }
            }
            catch (Exception e)
            {
                string strError = "Type :" + e.GetType().ToString() + "; Message: " + e.Message.ToString();
                CLog.WriteLine("SaveRecoreFlag Faild; Type :" + strError);
            }
            return isOk;
        }

        /// <summary>
        /// 获取备份目录下的所有磁盘
        /// </summary>
        /// <param name="dir"></param>
        private List<BACKUP_DISK_PARAM> GetIndependent(string dir)
        {
            List<BACKUP_DISK_PARAM> independents = new List<BACKUP_DISK_PARAM>();
            string flag = dir + @"\independent.txt";
            if (!File.Exists(flag))
                return independents;

            string content = File.ReadAllText(flag);
            List<BACKUP_DISK_PARAM> cls = JsonConvert.DeserializeObject<List<BACKUP_DISK_PARAM>>(content);
            return cls;
        }

        /// <summary>
        /// Restores backed-up disks into a VM already created by the SDK. It first restores NVRAM
        /// if exactly one file exists. It then matches each target disk to an unused creation
        /// mapping and writes the disks through StartBackup in mode 9, aimed at the VM's moref.
        /// Finally it updates disk UUIDs with ModifyDDB. Cancellation is checked before any work
        /// and after the disk write.
        /// </summary>
        private VmRestoreOperationResult RestoreLegacyProvisionedNewVirtualMachine(
            VmRestoreProvisioningLease lease,
            PaidSdkLegacyRestoreContext context,
            string mountPoint,
            string strThumbprint,
            string strNasPath,
            string strUserName,
            string strPW,
            string strSubUuid,
            CancellationToken cancellationToken)
        {
            if (lease == null || lease.VirtualMachine == null || context == null)
                return VmRestoreOperationResult.Failed(4223, "legacy provisioning result is incomplete");
            if (cancellationToken.IsCancellationRequested)
                return VmRestoreOperationResult.Cancelled();
            if (context.DiskMappings.Count == 0)
                return VmRestoreOperationResult.Failed(4218, "legacy provisioning returned no disk mappings");

            // Only the top level of the restore point is searched. No NVRAM file skips that step,
            // and more than one is treated as ambiguous.
            string[] nvramFiles = Directory.GetFiles(mountPoint, "*.nvram", SearchOption.TopDirectoryOnly);
            if (nvramFiles.Length > 1)
                return VmRestoreOperationResult.Failed(4218, "multiple NVRAM files were found in the restore point");
            if (nvramFiles.Length == 1)
            {
                VirtualMachineConfigInfo vmConfig = GetRequiredVmConfig(lease.VirtualMachine);
                if (vmConfig.files == null || string.IsNullOrWhiteSpace(vmConfig.files.vmPathName))
                    return VmRestoreOperationResult.Failed(4218, "target VM configuration has no VMX path for NVRAM restore");

                int nvramResult = RestoreExistVmNvram(
                    nvramFiles[0],
                    vmConfig.files.vmPathName,
                    context.VspherePlacement,
                    context.LogContext,
                    new RestoreV3EventContext(context.TaskId > 0 ? (int?)context.TaskId : null, "nvram-upload", null));
                if (nvramResult != 0)
                {
                    return VmRestoreOperationResult.Failed(nvramResult,
                        string.IsNullOrEmpty(m_ErrorInfo.GetErrorInfo()) ? "NVRAM restore failed" : m_ErrorInfo.GetErrorInfo());
                }
            }

            VirtualDevice[] devices = GetRequiredVmDevices(lease.VirtualMachine);
            // Keyed by device key, so a disk's controllerKey finds its controller's adapter type.
            Dictionary<int, int> adapterTypes = devices
                .Where(device => !(device is VirtualDisk))
                .ToDictionary(device => device.key, device => GetRestoreAdapterType(device));
            string mapFile = Path.Combine(mountPoint, "map.txt");
            // A missing map.txt gives an empty line array instead of failing.
            string[] mapLines = File.Exists(mapFile) ? File.ReadAllLines(mapFile) : new string[0];
            HashSet<PaidSdkLegacyDiskMapping> usedMappings = new HashSet<PaidSdkLegacyDiskMapping>();
            ArrayList diskParams = new ArrayList();
            Dictionary<string, string> diskUuids = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int diskIndex = 0;
            // Disks without flat version-2 backing, or with no matching mapping, are skipped. The
            // final count check decides whether skipping was acceptable.
            foreach (VirtualDisk disk in devices.OfType<VirtualDisk>())
            {
                VirtualDiskFlatVer2BackingInfo backing = disk.backing as VirtualDiskFlatVer2BackingInfo;
                if (backing == null)
                    continue;

                PaidSdkLegacyDiskMapping mapping = FindLegacyDiskMapping(context.DiskMappings, backing.fileName, usedMappings);
                if (mapping == null)
                    continue;

                int adapterType;
                // A matched disk whose controller is absent from the device list stops the whole
                // restore.
                if (!adapterTypes.TryGetValue(disk.controllerKey, out adapterType))
                    return VmRestoreOperationResult.Failed(4218, "legacy target disk controller is unavailable");

                // Marking the mapping as used stops a later disk with the same file name from
                // claiming it.
                usedMappings.Add(mapping);
                string mappedName = GetMappingName(mapping.SourceFileName, mapping.SourceFileName, mapLines);
                // The index counts matched disks only. Sectors are 512 bytes, so a
                // 10737418240-byte disk gives 20971520.
                diskParams.Add(new BACKUP_DISK_PARAM
                {
                    index = diskIndex++,
                    total_sectors = disk.capacityInBytes / 512,
                    changearealength = 0,
                    uuid = backing.uuid,
                    adapterType = adapterType,
                    filename = Path.Combine(mountPoint, mappedName),
                    desname = backing.fileName
                });
                // Keyed by target file name, so a repeated name keeps the last UUID for ModifyDDB.
                diskUuids[backing.fileName] = backing.uuid;
            }

            // Every SDK mapping must be consumed. For example 3 mappings with only 2 matched disks
            // fails.
            if (usedMappings.Count != context.DiskMappings.Count)
                return VmRestoreOperationResult.Failed(4218, "legacy target disks do not match the SDK creation map");

            EXECUTE_PARAM param = GetBackupArgusment(1, 1, 1, "", "", strThumbprint, "", mountPoint, diskParams);
            // Normalizes the trailing separator: both "M:\rp1" and "M:\rp1\" give "M:\rp1\".
            param.strbackupLocalFile = Path.GetDirectoryName(Path.Combine(mountPoint, "change1.aci")) + "\\";
            param.strbackupUser = strUserName;
            param.strbackupPW = strPW;
            param.iBackupMode = 9;
            param.desSpapSpec = "";
            param.desVmxSpec = "moref=" + lease.VirtualMachine.GetMor().Value;
            // A fresh ClearEntity supplies the disk and start percentages passed to StartBackup.
            clearEntity = new ClearEntity();
            int result = StartBackup(lease.VirtualMachine, param, strNasPath, strUserName, strPW, m_callBack, false,
                clearEntity.diskPercent, clearEntity.startPercent, false, false, null);
            if (result != 0)
            {
                return VmRestoreOperationResult.Failed(result,
                    string.IsNullOrEmpty(m_ErrorInfo.GetErrorInfo()) ? "virtual disk restore failed" : m_ErrorInfo.GetErrorInfo());
            }
            // A cancellation seen after a successful disk write still returns Cancelled and skips
            // the UUID update.
            if (cancellationToken.IsCancellationRequested)
                return VmRestoreOperationResult.Cancelled();

            ModifyDDB(diskUuids, esxi);
            return VmRestoreOperationResult.Succeeded();
        }

        /// <summary>
        /// Only unused mappings are considered. An exact full-path match, ignoring case, is tried
        /// first; SingleOrDefault throws if two unused mappings share that path. Otherwise the file
        /// name alone is compared and accepted only when unique. For example "[ds1] vm/a.vmdk"
        /// finds "[ds2] vm/a.vmdk" if no other unused mapping ends in "a.vmdk".
        /// </summary>
        private static PaidSdkLegacyDiskMapping FindLegacyDiskMapping(
            IEnumerable<PaidSdkLegacyDiskMapping> mappings,
            string targetFileName,
            ISet<PaidSdkLegacyDiskMapping> used)
        {
            IList<PaidSdkLegacyDiskMapping> candidates = (mappings ?? Enumerable.Empty<PaidSdkLegacyDiskMapping>())
                .Where(item => !used.Contains(item))
                .ToList();
            PaidSdkLegacyDiskMapping exact = candidates.SingleOrDefault(
                item => string.Equals(item.TargetFileName, targetFileName, StringComparison.OrdinalIgnoreCase));
            if (exact != null)
                return exact;

            string targetName = LegacyDatastoreFileName(targetFileName);
            IList<PaidSdkLegacyDiskMapping> byName = candidates
                .Where(item => string.Equals(LegacyDatastoreFileName(item.TargetFileName), targetName, StringComparison.OrdinalIgnoreCase))
                .ToList();
            return byName.Count == 1 ? byName[0] : null;
        }

        /// <summary>
        /// Keeps the text after the last '/' or '\'. For example "[ds] vm/a.vmdk" gives "a.vmdk",
        /// while "[ds] a.vmdk" is returned whole and null gives "".
        /// </summary>
        private static string LegacyDatastoreFileName(string value)
        {
            string text = value ?? string.Empty;
            int index = Math.Max(text.LastIndexOf('/'), text.LastIndexOf('\\'));
            return index < 0 ? text : text.Substring(index + 1);
        }

        #endregion
    }
}
