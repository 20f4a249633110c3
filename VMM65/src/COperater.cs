/*
 * Runs backup and restore jobs for one virtual machine on a host reached through ServiceUtil, and
 * reports their state through an optional task callback. A backup connects a UNC destination when
 * one is given and picks full or change-based mode from the previous backup point's saved
 * configuration. It then takes a snapshot, saves the snapshot's configuration and changed sector
 * ranges, and hands the disk copy to CVDDkOperater on a worker thread while the calling thread
 * polls its progress; afterwards it removes the snapshot and reports the result. Restores read
 * that saved configuration back, rewrite the target machine's configuration and disk list, and run
 * the same worker-thread copy in restore mode. On hosts flagged as free, several steps log in
 * through VMHelper.AmEsxiWeb instead of using API calls. Progress, error info, status and totals
 * are instance fields shared by every method here, and SetStatus can change the status from
 * another thread while an operation runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using VDDKWrapper;
using NetConnClr;
using RPC;
using RPC.CMN;
using RPC.VM;

namespace VMM65
{
    /// <summary>
    /// Call SetTID before an operation so MappingID can tag its log lines, and call SetCallBack
    /// first if progress and results must be reported; every callback use is guarded by a null
    /// check, so running without one only drops the reports.
    /// </summary>
    public class COperater
    {
        /// <summary>
        /// Names the kinds of report SetTaskItemStatus can be asked for; each member's numeric
        /// value is fixed explicitly, from 0 to 5.
        /// </summary>
        public enum EnumCallBackType
        {
            CallBack_Progress = 0,
            CallBack_TaskStatus = 1,
            CallBack_TaskTotalSize = 2,
            CallBack_RealBackupMode = 3,
            CallBack_BackupDetail = 4,
            CallBack_Result = 5,
        }

        /// <summary>
        /// Connection and credentials for the host. Most host calls, URLs and web logins in this
        /// class take their address, port, user name and password from here; the two helpers that
        /// work through a CvExsi read that object's service instead.
        /// </summary>
        private ServiceUtil m_svrUtil;
        /// <summary>
        /// Percentage share of the whole task that this operation stands for; GetProgress scales
        /// m_iProgress by it.
        /// </summary>
        private int m_iWeitht;
        /// <summary>
        /// Progress of the current operation on a 0 to 100 scale, raised step by step by the backup
        /// and restore methods and forced to 100 when they finish.
        /// </summary>
        private int m_iProgress;
        /// <summary>
        /// Disk copy engine, created anew at the start of each backup or restore. It stays null
        /// until the first one, which is why SetStatus and the result code check it before use.
        /// </summary>
        private CVDDkOperater m_wrapprer;
        /// <summary>
        /// Optional receiver of item status, completed size, totals, backup mode and results; null
        /// means every report is skipped.
        /// </summary>
        private RPC.TASK.ITaskCallBack m_callBack;
        /// <summary>
        /// Task id sent with every callback report, together with the VM's uuid or the sub-uuid of
        /// a new VM.
        /// </summary>
        private int m_iTaskId;
        /// <summary>
        /// Byte total of the last item that finished successfully: the engine's total, plus the
        /// size of config.aci for backups. GetItemTotalSize returns it.
        /// </summary>
        private long m_taskTotalsize;
        /// <summary>
        /// Last recorded error. Helpers write into this object, but several steps replace it with
        /// the CErrorInfo returned by the VM object or a web helper, so anyone holding an older
        /// reference does not see later errors.
        /// </summary>
        private CErrorInfo m_ErrorInfo;
        /// <summary>
        /// Latest status passed to SetStatus. The operations compare it with the cancelling state
        /// at a few fixed points and stop early when it matches.
        /// </summary>
        private int m_status;
        /// <summary>
        /// Result flag read by GetOperateResult; BackupVirtualMachine sets it at its end, and
        /// SetOperateFailed lets callers set it directly.
        /// </summary>
        private bool m_bFailed;
        /// <summary>
        /// Id that CLog associates with each thread this operation uses; it is 0 until SetTID is
        /// called.
        /// </summary>
        private int tid = 0;
        /// <summary>
        /// Local copy of a VM's configuration that RecoveryCfg downloads just before uploading a
        /// rewritten one. RestoreExistVirtualMachine uploads it back if the following disk copy
        /// fails, and deletes it when the copy succeeds.
        /// </summary>
        private string bakCfgFile = "";

        public COperater(ServiceUtil svrUtil)
        {
            // The service utility is kept for the lifetime of the instance; a fresh CErrorInfo
            // gives GetErrorInfo an object to return before any operation has run.
            m_svrUtil = svrUtil;
            m_ErrorInfo = new CErrorInfo();
        }

        ~COperater()
        {

        }

        /// <summary>
        /// set tid
        /// </summary>
        /// <param name="tid"></param>
        public void SetTID(int tid)
        {
            // Only stores the id; it takes effect at the next MappingID call, which every
            // operation makes on entry and again in its worker thread.
            this.tid = tid;
        }

        private void MappingID()
        {
            // Ties the current managed thread to tid in CLog. Each operation calls this on the
            // thread it was started on and again inside the worker thread it starts, because the
            // worker has a different managed thread id and its lines would otherwise not carry the
            // task's id.
            int threadId = Environment.CurrentManagedThreadId;
            CLog.AddMapping(threadId, this.tid);
        }

        /**  This function is to get the result of Operater
        */
        public bool GetOperateResult()
        {
            // A fresh instance reports success, because the flag starts false.
            return !m_bFailed;
        }
        /**  This function is to set the result of Operater
        * @param          
        * @return:  void
        */
        public void SetOperateFailed(bool b)
        {
            // Overrides the flag from outside; a later BackupVirtualMachine sets it again from its
            // own outcome.
            m_bFailed = b;
        }
        /**  This function is to set the weight of Operater
         * @param  const int iWeitht                                
         * @return:  void
         */

        public void SetWeight(int iWeitht)
        {
            m_iWeitht = iWeitht;
        }
        /**  This function is to get the progress of Operater
         */

        public int GetProgress()
        {
            // Scales this operation's 0 to 100 progress by its weight using integer math,
            // multiplying first so truncation happens only once: progress 50 at weight 40 gives 50
            // * 40 / 100 = 20, and progress 33 at weight 40 gives 1320 / 100 = 13.
            return (m_iProgress * m_iWeitht / 100);
        }
        /**  This function is to get the ErrorInfo of Operater
         */

        public CErrorInfo GetErrorInfo()
        {
            return m_ErrorInfo;
        }
        /**  This function is to set callback interface of Operater
         * @param  
         *      RPC.ITaskCallBack* callback
         *      int iTaskId  
         * @return:  void
         */

        public void SetCallBack(RPC.TASK.ITaskCallBack callBack, int iTaskId)
        {
            // Both values are sent with every report made during the operation, so this must be
            // called before BackupVirtualMachine or a restore starts.
            m_callBack = callBack;
            m_iTaskId = iTaskId;
        }
        /**  This function is to call back information of backup/restore process
         * @param     
         *      EnumCallBackType type   
         *      string strVmUuid
         *      int status
         *      int nProgress
         *      long nTotalSize
         *      void * detail
         *      emTaskResult result
         */

        public bool SetTaskItemStatus(EnumCallBackType type, string strVmUuid, int status, int nProgress, long nTotalSize, RPC.VM.VMBackupMachineDetail detail, emTaskResult result)
        {
            bool bRet = true;
            if (m_callBack == null)
                return bRet;
            try
            {
                switch (type)
                {
                    case EnumCallBackType.CallBack_Progress:
                        break;
                    case EnumCallBackType.CallBack_TaskStatus:
                        break;
                    case EnumCallBackType.CallBack_TaskTotalSize:
                        break;
                    case EnumCallBackType.CallBack_RealBackupMode:
                        break;
                    case EnumCallBackType.CallBack_BackupDetail:
                        break;
                    case EnumCallBackType.CallBack_Result:
                        break;
                }
            }
            catch (Exception e)
            {
                string strPError = "Type: " + e.GetType() + ", Message: " + e.Message.ToString();
                CLog.WriteLine(strPError);
                bRet = false;
            }
            return bRet;
        }

        public long GetItemTotalSize()
        {
            return m_taskTotalsize;
        }

        public void SetStatus(int status)
        {
            // The stored value is what a running backup or restore compares at its cancel
            // checkpoints; those checks only happen between steps, not during the disk copy.
            m_status = status;

            // Cancelling also stops the ServiceUtil task at once, and any status is then forwarded
            // to the disk engine if one has already been created, so the engine can react while it
            // copies.
            if ((int)RPC.CMN.emTaskStat.emTS_Cancelling == status)
            {
                m_svrUtil.StopTask();
            }

            if (null != m_wrapprer)
                m_wrapprer.SetStatus(status);
        }

        /// <summary>
        /// 连接远程文件路径
        /// </summary>
        /// <param name="strNasPath"></param>远程文件路径
        /// <param name="strUser"></param>域用户名
        /// <param name="strPW"></param>域密码
        /// <returns></returns>
        public int ConnectRemotePath(string strNasPath, string strUser, string strPW)
        {
            // Returns 0 on success or ERROR_NET_CONNECT on failure, with the detail code and text
            // left in m_ErrorInfo for the caller to report.
            int bRet = 0;
            string strPath = strNasPath;

            // A long-path UNC form is turned back into a plain UNC path first:
            // '\\?\UNC\nas\share\dir' keeps its text from index 7, '\nas\share\dir', and one more
            // backslash is put in front to give '\\nas\share\dir'.
            if (strNasPath.Contains("\\\\?\\UNC\\"))
            {
                strPath = "\\";
                strPath += strNasPath.Substring(7);
            }
            // Drops the two leading backslashes and splits the rest on backslashes, so
            // '\\nas\share\dir' gives the parts nas, share and dir; only the first two parts are
            // used below.
            string[] strArray = strPath.Substring(2).Split(new char[] { '\\' });

            // A path with no share part, such as '\\nas', cannot be connected; it is reported as
            // ERROR_NET_CONNECT with a detail code of 3 and no connection is tried.
            if (strArray.Length < 2)
            {
                bRet = emErrorCode.ERROR_NET_CONNECT;
                m_ErrorInfo.SetErrorInfo(emErrorCode.ERROR_NET_CONNECT, 3, "");
                CLog.WriteLine("ConnectRemotePath Falid! Path " + strNasPath + ", code " + 3);
            }
            else
            {
                // Rebuilds only server and share, '\\nas\share', so the connection is made to the
                // share root rather than to the full folder path that was passed in.
                strPath = @"\\";
                strPath += (strArray[0] + @"\");
                strPath += strArray[1];

                CNetConnectMgr netMgr = new CNetConnectMgr();
                // Any nonzero result from CNetConnectMgr is kept as the detail code in m_ErrorInfo
                // and logged with the original path.
                int iRet = (int)netMgr.Connect(strPath, strUser, strPW);
                if (iRet != 0)
                {
                    bRet = emErrorCode.ERROR_NET_CONNECT;
                    m_ErrorInfo.SetErrorInfo(emErrorCode.ERROR_NET_CONNECT, iRet, "");
                    CLog.WriteLine("ConnectRemotePath Falid! Path " + strNasPath + ", code " + iRet);
                }
            }

            return bRet;
        }

        public void DisConnectRemotePath(string strNasPath)
        {
            // Paths without a double backslash, including the empty string that callers keep when
            // no share was connected, are ignored, so callers can call this unconditionally. A
            // failed disconnect is only logged and never reported to the caller.
            if (strNasPath.Contains(@"\\"))
            {
                CNetConnectMgr netMgr = new CNetConnectMgr();
                int iRet = (int)netMgr.Disconnect(strNasPath);
                if (iRet != 0)
                {
                    CLog.WriteLine("DisConnectRemotePath Falid! Path " + strNasPath + ", code " + iRet);
                }
            }
        }

        public uint CRC32(string buf)
        {
            return CRCProvider.CRC32(buf);
        }

        public string BuildBackupDirectory(string strPath, uint uiCrc32, string strCurVmName)
        {
            // strPath is joined without a separator, so it must end in one: 'D:\bak\', 'web' and
            // 123 give 'D:\bak\web-123'. This computed path is the fallback result.
            string strDesPath = strPath + strCurVmName + "-" + uiCrc32;

            try
            {
                // Creates the parent folder through the engine helper when it is missing, so the
                // folder scan below has something to list.
                if (!Directory.Exists(strPath))
                {
                    CVDDkOperater.CreateBackupDirectory(strPath);
                }

                DirectoryInfo direInfo = new DirectoryInfo(strPath);
                // Any existing folder whose name ends in '-' plus the same checksum wins over the
                // computed name, whatever its prefix: with 'D:\bak\old-123' present, that full
                // path is returned instead of 'D:\bak\web-123'. If several folders match, the
                // first one the file system lists is used.
                DirectoryInfo[] subDirInfos = direInfo.GetDirectories("*-" + uiCrc32);
                if (subDirInfos.Length != 0)
                {
                    strDesPath = subDirInfos[0].FullName;
                }
            }
            catch (Exception innerE)
            {
                string strPError = "Type: " + innerE.GetType() + ", Message: " + innerE.Message.ToString();
                m_ErrorInfo.SetErrorInfo(emErrorCode.ERROR_BACKUP_BACKUPPOINT, innerE.HResult, strPError);
                CLog.WriteLine("BuildBackupDirectory error! HResult:" + innerE.HResult + ", Type: " + innerE.GetType() + ", Message: " + innerE.Message);
            }

            return strDesPath;
        }

        public string FindBackupDirectory(string strPath, uint uiCrc32)
        {
            // Same lookup as BuildBackupDirectory without creating anything: returns the full path
            // of the first folder ending in '-' plus the checksum, or an empty string when the
            // parent folder is missing, nothing matches, or listing throws.
            string strDesPath = "";
            try
            {
                if (Directory.Exists(strPath))
                {
                    DirectoryInfo direInfo = new DirectoryInfo(strPath);
                    DirectoryInfo[] subDirInfos = direInfo.GetDirectories("*-" + uiCrc32);
                    if (subDirInfos.Length != 0)
                    {
                        strDesPath = subDirInfos[0].FullName;
                    }
                }
            }
            catch (Exception innerE)
            {
                CLog.WriteLine("BuildBackupDirectory error! Type: " + innerE.GetType() + " Message: " + innerE.Message);
            }
            return strDesPath;
        }

        public bool SaveRecoreFlag(string strPath)
        {
            bool bRet = true;
            // The marker file 'rec' goes in the parent of strPath: '\\?\D:\bak\vm FULL' gives
            // '\\?\D:\bak\rec'. This part runs before the try block, so a path without any
            // separator makes Substring throw to the caller.
            string strPrefixPath = strPath.Substring(0, strPath.LastIndexOf(Path.DirectorySeparatorChar));
            strPrefixPath += Path.DirectorySeparatorChar + "rec";
            try
            {
                // Returns false only when creating the file throws. The marker tells the next
                // CheckRecoreFlag on the same parent folder that a restore has happened there.
                CFileHelper.CreateFileOnly(strPrefixPath);
            }
            catch (Exception e)
            {
                string strPError = "Type :" + e.GetType().ToString() + "; Message: " + e.Message.ToString();
                CLog.WriteLine("SaveRecoreFlag Faild; Type :" + strPError);
                bRet = false;
            }
            return bRet;
        }

        public bool CheckRecoreFlag(string strPath)
        {
            // Looks for the 'rec' marker that SaveRecoreFlag writes in the parent folder of
            // strPath and deletes it when found, so one restore forces exactly one later full
            // backup. Any exception is logged and read as no marker.
            bool bRet = false;

            string strPrefixPath = strPath.Substring(0, strPath.LastIndexOf(Path.DirectorySeparatorChar));
            strPrefixPath += Path.DirectorySeparatorChar + "rec";

            try
            {
                // CFileHelper.IsFileExist reports presence as 1; any other value counts as absent
                // and leaves the marker alone.
                if (1 == CFileHelper.IsFileExist(strPrefixPath))
                {
                    bRet = true;
                    CFileHelper.DeleteFile(strPrefixPath);
                }
            }
            catch (Exception e)
            {
                string strPError = "Type :" + e.GetType().ToString() + "; Message: " + e.Message.ToString();
                CLog.WriteLine("SaveRecoreFlag Faild; Type :" + strPError);
            }

            return bRet;
        }

        private string GetServiceUrl(string dataStoreName, string serverFileName)
        {            
            // Resolves the '[datastore] path' text through VsphereDsPlacementResolver, first to a
            // datastore path and then to datastore details, and lets VsphereDatastoreUrl build the
            // HTTP file URL from the host address, port, those details and the file name.
            var ds = VsphereDsPlacementResolver.ResolveDatastorePath(m_svrUtil, "[" + dataStoreName + "] " + serverFileName);
            var dsInfo = VsphereDsPlacementResolver.ResolveDatastore(m_svrUtil, ds);
            return VsphereDatastoreUrl.Build(m_svrUtil.GetIpAddr(), m_svrUtil.GetPort(), dsInfo, serverFileName);
        }

        private string GetServiceUrl(string dataStoreName, string directoryName, string fn)
        {            
            // Normalises the folder before joining it to the file name: one trailing '/' is
            // removed and a leading '[datastore]' tag matching dataStoreName in any letter case is
            // cut off, so ('ds1', 'vm/', 'a.nvram') becomes 'vm/a.nvram'.
            if (directoryName.EndsWith("/")) directoryName = directoryName.Substring(0, directoryName.Length - 1);            
            if (directoryName.ToLower().StartsWith("[" + dataStoreName.ToLower() + "]")) directoryName = directoryName.Substring(directoryName.IndexOf("]") + 1);
            return GetServiceUrl(dataStoreName, directoryName + "/" + fn);
        }

        /// <summary>
        /// 上传文件
        /// </summary>
        /// <param name="localFileName">本地文件,可以指定文件,也可以指定否个目录</param>
        /// <param name="datastoreFileName">存储空间中文件或目录名称</param>
        /// <returns></returns>
        public string UploadFile(string localFileName, string datastoreFileName)
        {
            // Splits a datastore file name into its parts: '[ds1] vm/vm.nvram' gives datastore
            // 'ds1', folder 'vm' and file name 'vm.nvram'. The text must start with '[' and
            // contain ']', and the part after ']' must contain '/', otherwise a Substring call
            // throws to the caller.
            var dataStoreName = datastoreFileName.Substring(1, datastoreFileName.IndexOf("]") - 1);
            var directoryName = datastoreFileName.Substring(datastoreFileName.IndexOf("]") + 1).Trim();
            var fileName = directoryName.Substring(directoryName.LastIndexOf("/") + 1);
            directoryName = directoryName.Substring(0, directoryName.LastIndexOf("/"));

            return UploadFile(localFileName, directoryName, dataStoreName, fileName);
        }

        /// <summary>
        /// 上传文件
        /// </summary>
        /// <param name="localFileName">本地文件,可以指定文件,也可以指定否个目录</param>
        /// <param name="directoryName">目录名称</param>
        /// <param name="dataStoreName">存储空间名称</param>
        /// <param name="serverFileName">服务器上的文件名称</param>
        /// <returns></returns>
        public string UploadFile(string localFileName, string directoryName, string dataStoreName, string serverFileName = null)
        {
            var srvCon = m_svrUtil.GetSrvConnection();
            Vim25Api.VimPortType service = srvCon._service;

            #region 上传并返回信息
            string _serverFileName = serverFileName;
            // Without an explicit server name, the last part of the local path is used:
            // 'C:\tmp\a.nvram' splits on '\' to give 'a.nvram', and a path containing no '\' is
            // split on '/' instead.
            if (string.IsNullOrEmpty(_serverFileName))
            {
                string[] fn = localFileName.Split(new char[] { '\\' });
                if (fn.Length == 1) fn = localFileName.Split(new char[] { '/' });
                _serverFileName = fn[fn.Length - 1];
            }            

            string url = GetServiceUrl(dataStoreName, directoryName, _serverFileName);
            // Authenticates with the host user and password from ServiceUtil and sends the local
            // file as an HTTP PUT to the datastore URL built for the folder and file name.
            System.Net.WebClient WebClientObj = new System.Net.WebClient();
            System.Net.NetworkCredential myNetworkCredential = new System.Net.NetworkCredential();
            myNetworkCredential.UserName = m_svrUtil.GetUserName();
            myNetworkCredential.Password = m_svrUtil.GetPassword();
            WebClientObj.Credentials = myNetworkCredential;
            try
            {
                WebClientObj.UploadFile(url, "PUT", localFileName);
            }
            catch (Exception e)
            {
                // Errors come back as the exception message instead of being thrown, so an empty
                // string is the only success value and callers must test for it.
                return e.Message;
            }
            #endregion

            return "";
        }

        /// <summary>
        /// 下载文件
        /// </summary>
        /// <param name="localFileName"></param>
        /// <param name="serverFileName"></param>
        /// <returns></returns>
        public string DownloadFile(string localFileName ,string serverFileName)
        {
            string dataStoreName = "";

            // Only '[datastore] path' names are accepted: '[ds1] vm/vm.nvram' becomes datastore
            // 'ds1' and path 'vm/vm.nvram'. Anything else returns an error message without any
            // request being made.
            if (serverFileName.StartsWith("[") && serverFileName.IndexOf("]") > 0)
            {
                dataStoreName = serverFileName.Substring(1, serverFileName.IndexOf("]") - 1);
                serverFileName = serverFileName.Substring(serverFileName.IndexOf("]") + 1).Trim();
                return DownloadFile(localFileName, dataStoreName, serverFileName);
            }
            else
            {
                return "server file format is invalid.";
            }
        }

        /// <summary>
        /// 下载文件
        /// </summary>
        /// <param name="localFileName"></param>
        /// <param name="datastoreName"></param>
        /// <param name="serverFileName"></param>
        /// <returns></returns>
        public string DownloadFile(string localFileName,string datastoreName, string serverFileName)
        {
            // hastry allows exactly one retry, made with a rewritten datastore name; the loop
            // otherwise ends by returning on the first success or failure.
            var hastry = false;
            while (true)
            {
                // The URL is rebuilt on every pass, so the retry resolves the rewritten datastore
                // name instead of reusing the first URL.
                string url = GetServiceUrl(datastoreName, serverFileName);
                System.Net.WebClient WebClientObj = new System.Net.WebClient();
                System.Net.NetworkCredential myNetworkCredential = new System.Net.NetworkCredential();
                myNetworkCredential.UserName = m_svrUtil.GetUserName();
                myNetworkCredential.Password = m_svrUtil.GetPassword();                
                WebClientObj.Credentials = myNetworkCredential;
                try
                {
                    WebClientObj.DownloadFile(url, localFileName);
                    // Returns an empty string on success and the exception message otherwise, the
                    // same convention UploadFile uses.
                    return "";
                }
                catch (Exception e)
                {
                    // Only datastore names containing '(' or ')' are retried: parentheses become
                    // '%2528' and '%2529', which is '%28' and '%29' percent-encoded a second time
                    // since '%' itself is '%25', and spaces become '%20'. A second failure returns
                    // its message.
                    if ((!hastry) && (datastoreName.IndexOf("(") >= 0 || datastoreName.IndexOf(")") >= 0))
                    {
                        CLog.WriteLine("datastore contain special char,retry.");
                        hastry = true;
                        datastoreName = datastoreName.Replace("(", "%2528").Replace(")", "%2529").Replace(" ", "%20");
                        continue;
                    }
                    return e.Message;
                }
            }
        }

        // -1-：“（.nvram）备份失败
        private int BackupVirtualMachineNvram(string strLocalNvram, string strServerVmPath)
        {
            // Returns 0, or 4242 with the details in m_ErrorInfo. A server path without any '.'
            // downloads nothing and still returns 0, so a missing nvram file is not always an
            // error.
            int nRet = 0;
            try
            {
                // Cuts everything up to and including the '\\?\' prefix, so the download writes to
                // the plain path: '\\?\D:\bak\vm FULL\nvram.aci' becomes 'D:\bak\vm
                // FULL\nvram.aci'.
                if (0 <= strLocalNvram.IndexOf(@"\\?\"))
                {
                    strLocalNvram = strLocalNvram.Substring(strLocalNvram.IndexOf(@"\\?\") + 4);
                }
                // Swaps the last extension of the VM's configuration path for '.nvram', so '[ds1]
                // vm/vm.vmx' fetches '[ds1] vm/vm.nvram' into the local file.
                if (0 <= strServerVmPath.LastIndexOf("."))
                {
                    strServerVmPath = strServerVmPath.Substring(0, strServerVmPath.LastIndexOf(".")) + ".nvram";
                    string rslt = this.DownloadFile(strLocalNvram, strServerVmPath);
                    if (!String.IsNullOrEmpty(rslt))
                    {
                        // Turns a non-empty error message from DownloadFile into an exception so
                        // it lands in the single catch block below.
                        throw new Exception(rslt);
                    }
                }

            }
            catch (Exception e)
            {
                nRet = 4242;
                string strPError = "Type :" + e.GetType().ToString() + "; Message: " + e.Message.ToString();
                m_ErrorInfo.SetErrorInfo(nRet, e.HResult, strPError);
                CLog.WriteLine("BackupVirtualMachineNvram Faild; " + strPError);
            }
            return nRet;
        }

        // -2-：“还原失败"
        private int RestoreExistVmNvram(string strLocalNvram, string strServerVmPath, CvExsi exsi)
        {
            // Returns 0 when the nvram file was uploaded or there was none to upload, else 4254
            // with the details in m_ErrorInfo.
            int nRet = 0;
            try
            {
                if (0 <= strLocalNvram.IndexOf(@"\\?\"))

                {
                    strLocalNvram = strLocalNvram.Substring(strLocalNvram.IndexOf(@"\\?\") + 4);
                }
                // A backup point without a local nvram file is not an error; nothing is uploaded
                // and 0 is returned.
                if (!File.Exists(strLocalNvram))
                    return nRet;

                if (0 <= strServerVmPath.LastIndexOf("."))
                {
                    // Same extension swap as the backup side: '[ds1] newvm/newvm.vmx' becomes
                    // '[ds1] newvm/newvm.nvram' as the upload target.
                    strServerVmPath = strServerVmPath.Substring(0, strServerVmPath.LastIndexOf(".")) + ".nvram";

                    // First tries this class's upload, which parses the '[datastore] folder/file'
                    // name; if that returns a message, CvExsi's own UploadFile gets the same two
                    // arguments, and only a failure of that second attempt throws.
                    string rslt = this.UploadFile(strLocalNvram, strServerVmPath);

                    if (!String.IsNullOrEmpty(rslt))
                    {
                        rslt = exsi.UploadFile(strLocalNvram, strServerVmPath);

                        if (!String.IsNullOrEmpty(rslt))
                        {
                            throw new Exception(rslt);
                        }
                    }
                }

            }
            catch (Exception e)
            {
                nRet = 4254;
                string strPError = "Type :" + e.GetType().ToString() + "; Message: " + e.Message.ToString();
                m_ErrorInfo.SetErrorInfo(nRet, e.HResult, strPError);
                CLog.WriteLine("RestoreExistVmNvram Faild; " + strPError);
            }

            return nRet;
        }

        /// <summary>
        /// 备份库中虚拟机
        /// </summary>
        /// <param name="vm">虚拟机对象</param>
        /// <param name="BackupModel">备份模式(1.完整，2.差异，3.增量)</param>
        /// <param name="Version">虚拟机备份版本</param>
        /// <param name="strThumbprint">用于验证vCenter/ESXi 服务器的指纹</param>
        /// <param name="strLastVerPath">上一备份备份点路径</param>
        /// <param name="strDesPath">备份目录</param>
        /// <param name="strUserName">登录用户名</param>
        /// <param name="strPW">登录用户密码</param>
        /// <returns>0:成功,other:错误码</returns>
        public int BackupVirtualMachine(CVirtualMachine vm, int BackupModel, int Version, string strThumbprint, string strLastVerPath,
                                            string strDesPath, string strUserName, string strPW,bool isFreeESXi)
        {
            // Registers this thread for logging, then resets progress and creates a fresh disk
            // engine for this VM, so SetStatus and the progress poll both reach the engine of this
            // run.
            MappingID();
            int error = emErrorCode.ERROR_GENERAL_SUCCESS;

            m_iProgress = 0;
            m_svrUtil.StartTask();
            m_wrapprer = new CVDDkOperater(vm.m_strName);
            // Baseline change ids from the previous backup point, keyed by disk uuid; it stays
            // null when no previous point is given.
            Hashtable table = null;
            // Snapshot created for this backup; the cleanup after the success label removes it,
            // and a null value there means none was created.
            Vim25Api.ManagedObjectReference snapsMor = null;
            // deviceCount counts every virtual disk seen and skipCount the independent ones left
            // out; comparing them at the end decides between a mixed result and a failure.
            int deviceCount = 0;
            int skipCount = 0;
            // File names of skipped disks joined by '; ', sent as the message of a mixed result.
            string skipList = "";

            CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Start Backup!");

            ////////////Connect nas backup path/////
            CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Connect Remote Path!");
            string strNasPath = "";
            // Only a plain UNC destination such as '\\nas\share\vm' is connected with the given
            // credentials and remembered in strNasPath; local paths and '\\?\' paths skip this.
            // The path must have at least two characters.
            if (strDesPath[0] == '\\' && strDesPath[1] == '\\')
            {
                if (!strDesPath.StartsWith(@"\\?\"))
                {
                    // On failure the item is reported finished with m_ErrorInfo's code and text,
                    // and that code is returned before any snapshot or folder exists.
                    if (ConnectRemotePath(strDesPath, strUserName, strPW) != emErrorCode.ERROR_GENERAL_SUCCESS)
                    {
                        if (m_callBack != null)
                        {
                            m_callBack.SetTaskItemCompletedSize(m_iTaskId, vm.GetUUid(), (long)m_iProgress);
                            m_callBack.SetTaskItemRealBackupMode(m_iTaskId, vm.GetUUid(), BackupModel);
                            m_callBack.SetTaskItemStat(m_iTaskId, vm.GetUUid(), RPC.CMN.emTaskStat.emTS_Finished);
                            m_callBack.SetTaskItemResult(m_iTaskId, vm.GetUUid(), (error == emErrorCode.ERROR_GENERAL_SUCCESS) ? emTaskResult.emTRes_Success : emTaskResult.emTRes_Failed, m_ErrorInfo.GetErrorCode(), m_ErrorInfo.GetErrorInfo());
                        }
                        return m_ErrorInfo.GetErrorCode();
                    }
                    strNasPath = strDesPath;
                }
            }
            // From here on the destination has the form NormalPathToPrefixPath gives: local paths
            // gain the '\\?\' prefix and UNC paths longer than 220 characters the '\\?\UNC\' one.
            strDesPath = NormalPathToPrefixPath(strDesPath);
            ////////////Get last backuppoint changeid/////
            CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Get Last Backuppoint ChangeId!");
            // The previous point's config.aci holds the disk change ids recorded when that point
            // was taken; they become the baseline for this run's change queries.
            if (!String.IsNullOrEmpty(strLastVerPath))
            {
                CLog.WriteLine("LastVer " + strLastVerPath);
                strLastVerPath = NormalPathToPrefixPath(strLastVerPath);
                //Backup point config 
                string strLastConfigPath = strLastVerPath + Path.DirectorySeparatorChar + "config.aci";
                table = new Hashtable();
                GetLastChangeIdTable(strLastConfigPath, ref table);

            }
            else
            {
                CLog.WriteLine("strLastVerPath is empty");
            }
            // No previous point, or one whose configuration yields no change ids, forces a full
            // backup (mode 1) regardless of what the caller asked for.
            if (table == null || table.Count == 0)
            {
                BackupModel = 1;
                CLog.WriteLine("table is null");
            }

            // A 'rec' marker in the destination's parent folder, left by a restore, also forces a
            // full backup, and the check deletes the marker.
            if (true == CheckRecoreFlag(strDesPath))
            {
                BackupModel = 1;
            }

            // The mode suffix becomes part of the folder name: 'D:\bak\vm' turns into
            // '\\?\D:\bak\vm FULL', ' INCR' or ' DIFF'. Any mode other than the two change-based
            // ones counts as full.
            if (BackupModel == (int)BackupModelEnum.INCREMENTAL)
            {
                strDesPath += " INCR";
            }
            else if (BackupModel == (int)BackupModelEnum.INCRMENTAL_DIFFLU)
            {
                strDesPath += " DIFF";
            }
            else
            {
                strDesPath += " FULL";
            }

            CLog.WriteLine("ESXi Server is Free License? " + isFreeESXi.ToString());

            ////////////Create Backup Filesystem////////////////
            CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Create DesPath!");

            try
            {
                // An existing folder is reused as it is. CreateBackupDirectory reports failure
                // with a nonzero value, which becomes the detail of error 4221; an exception
                // instead gives ERROR_BACKUP_BACKUPPOINT.
                if (!Directory.Exists(strDesPath))
                {
                    int iRet = 0;
                    if ((iRet = CVDDkOperater.CreateBackupDirectory(strDesPath)) != 0)
                    {
                        m_ErrorInfo.SetErrorInfo(4221, iRet, "");
                        CLog.WriteLine("CreateDirectory" + iRet);

                        if (m_callBack != null)
                        {
                            m_callBack.SetTaskItemCompletedSize(m_iTaskId, vm.GetUUid(), (long)m_iProgress);
                            m_callBack.SetTaskItemRealBackupMode(m_iTaskId, vm.GetUUid(), BackupModel);
                            m_callBack.SetTaskItemStat(m_iTaskId, vm.GetUUid(), RPC.CMN.emTaskStat.emTS_Finished);
                            m_callBack.SetTaskItemResult(m_iTaskId, vm.GetUUid(), (error == emErrorCode.ERROR_GENERAL_SUCCESS) ? emTaskResult.emTRes_Success : emTaskResult.emTRes_Failed, m_ErrorInfo.GetErrorCode(), m_ErrorInfo.GetErrorInfo());
                        }
                        // Every early return after the share was connected releases it first.
                        DisConnectRemotePath(strNasPath);
                        return 4221;
                    }
                }
            }
            catch (Exception e)
            {
                string strPError = "Type: " + e.GetType() + ", Message: " + e.Message.ToString();

                m_ErrorInfo.SetErrorInfo(emErrorCode.ERROR_BACKUP_BACKUPPOINT, e.HResult, strPError);

                if (m_callBack != null)
                {
                    m_callBack.SetTaskItemCompletedSize(m_iTaskId, vm.GetUUid(), (long)m_iProgress);
                    m_callBack.SetTaskItemRealBackupMode(m_iTaskId, vm.GetUUid(), BackupModel);
                    m_callBack.SetTaskItemStat(m_iTaskId, vm.GetUUid(), RPC.CMN.emTaskStat.emTS_Finished);
                    m_callBack.SetTaskItemResult(m_iTaskId, vm.GetUUid(), (error == emErrorCode.ERROR_GENERAL_SUCCESS) ? emTaskResult.emTRes_Success : emTaskResult.emTRes_Failed, m_ErrorInfo.GetErrorCode(), m_ErrorInfo.GetErrorInfo());
                }


                CLog.WriteLine("CreateDirectory failed! HRESULT: " + e.HResult + ", " + strPError);
                DisConnectRemotePath(strNasPath);
                return emErrorCode.ERROR_BACKUP_BACKUPPOINT;
            }

            //////////////备份点路径/////////
            string strPortpath = strDesPath + Path.DirectorySeparatorChar + "config.aci";
            // Files of the backup point: config.aci holds the serialized snapshot configuration,
            // change.aci the changed sector ranges of all disks, and nvram.aci receives the VM's
            // nvram file. backup.aci is named so it can be removed with the others when the backup
            // fails.
            string strChangeAreaPath = strDesPath + Path.DirectorySeparatorChar + "change.aci";
            string strBackupIDPath = strDesPath + Path.DirectorySeparatorChar + "backup.aci";
            string strNvram = strDesPath + Path.DirectorySeparatorChar + "nvram.aci";

            // Path of the copied .vmx file on free hosts; it stays empty otherwise, and it is
            // deleted together with the other point files on failure.
            string strBackupCfg = "";
            ////////////Set Change Tracking for each VMDK disk/////
            if (m_callBack != null)
            {
                m_callBack.SetTaskItemStat(m_iTaskId, vm.GetUUid(), RPC.CMN.emTaskStat.emTS_Running);
            }

            if (m_callBack != null)
            {
                // The total is reported as 100 first, so completed-size reports read as a
                // percentage; the real byte total replaces it only after a successful run.
                m_callBack.SetTaskItemTotalSize(m_iTaskId, vm.GetUUid(), 100);
            }

            CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Reconfig ChangeTrackingEnabled!");
            // Result of turning on changed block tracking; false skips the snapshot and the whole
            // disk phase and goes straight to cleanup.
            bool vmOpRes = true;

            // Free hosts turn tracking on per disk through a web login and OpenCBT, using the VM's
            // disk controller keys; other hosts use the API call only when tracking is currently
            // off.
            if (isFreeESXi)
            {
                CLog.WriteLine("    ->begin open cbt.");
                var diskKeys = vm.GetDiskControllerIndex();
                try
                {
                    // m_ErrorInfo is replaced by the object OpenCBT returns, so its code decides
                    // vmOpRes directly.
                    m_ErrorInfo = OpenCBT(vm.GetVmMorValue(), vm.m_strName, diskKeys);
                    CLog.WriteLine($"    ->finish open cbt:{m_ErrorInfo.GetErrorCode()}, {m_ErrorInfo.GetErrorInfo()}");
                    vmOpRes = (m_ErrorInfo.GetErrorCode() == 0);
                }
                catch (Exception exSsCreateByWeb)
                {
                    CLog.WriteLine("    ->open cbt failed:" + exSsCreateByWeb.Message);
                    m_ErrorInfo.SetErrorInfo(4217, 0, exSsCreateByWeb.Message);
                }
            }
            else
            {
                if (!vm.isEnableChangeTracked())
                {
                    try
                    {
                        // A false return copies the VM object's error info into m_ErrorInfo; an
                        // exception records 4217 both in error and in m_ErrorInfo.
                        vmOpRes = vm.ReconfigChangeTrackingEnabled(true);
                        if (!vmOpRes)
                        {
                            m_ErrorInfo = vm.GetErrorInfo();
                        }
                    }
                    catch (Exception e)
                    {
                        error = 4217;
                        string strPError = "Type :" + e.GetType().ToString() + "; Message: " + e.Message.ToString();
                        m_ErrorInfo.SetErrorInfo(error, e.HResult, strPError);
                        CLog.WriteLine("GetDiskinfo Faild; Type :" + e.GetType().ToString() + "; Message :" + e.Message.ToString());
                    }
                }
            }
            // Tracking failure ends the work with m_ErrorInfo's code; execution then falls through
            // to the cleanup at the success label.
            if (!vmOpRes)
            {
                error = m_ErrorInfo.GetErrorCode();
            }
            else
            {
                CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Create 'welbelor_backup' snapshot!");
                // Free hosts create the snapshot through a web login; CreateSnapshotViaWeb places
                // the text the web client returns into the error info on success, and that text is
                // used as the snapshot id.
                if (isFreeESXi)
                {
                    CLog.WriteLine("    ->begin create ss.");
                    try
                    {
                        m_ErrorInfo = CreateSnapshotViaWeb(vm.GetVmMorValue(), vm.m_strName, "acb_backup", "");
                        CLog.WriteLine($"    ->finish create ss:{m_ErrorInfo.GetErrorCode()}, {m_ErrorInfo.GetErrorInfo()}");
                    }
                    catch (Exception exSsCreateByWeb)
                    {
                        error = emErrorCode.ERROR_BACKUP_CREATESNAPSHOT;
                        string strPError = "Type :" + exSsCreateByWeb.GetType().ToString() + "; Message: " + exSsCreateByWeb.Message;
                        m_ErrorInfo.SetErrorInfo(error, exSsCreateByWeb.HResult, strPError);
                        CLog.WriteLine("Create snapshot Faild; " + strPError);
                    }
                    if (m_ErrorInfo.GetErrorCode() == 0)
                    {
                        // The expected reference value is the VM's value, '-snapshot-' and that
                        // id, so 'vm-12' and '5' give 'vm-12-snapshot-5'. The last snapshot entry
                        // is polled once a second until its current snapshot matches; tryTime
                        // starts at 60 and is checked after each sleep, allowing 61 polls.
                        var exceptId = vm.GetVmMorValue() + "-snapshot-" + m_ErrorInfo.GetErrorInfo();
                        var tryTime = 60;
                        while (true)
                        {
                            var infos = vm.getSnapshotInfos();
                            if (infos.Count > 0 && infos[infos.Count - 1].currentSnapshot.Value == exceptId)
                            {
                                snapsMor = infos[infos.Count - 1].currentSnapshot;
                                break;
                            }
                            Thread.Sleep(1000);
                            if (tryTime-- <= 0) break;
                        }
                        // If polling never sees the snapshot, a reference is built by hand from
                        // the expected value and the 'VirtualMachineSnapshot' type, so the
                        // property read and removal below still have a target.
                        if (snapsMor == null)
                        {
                            snapsMor = new Vim25Api.ManagedObjectReference();
                            snapsMor.Value = exceptId;
                            snapsMor.type = "VirtualMachineSnapshot";
                        }
                    }
                }
                else
                {                               
                    ////////////Create Snapshot for vm/////
                    snapsMor = vm.create_snapshot("acb_backup", "", true);
                    // The snapshot call's error info is copied whether or not it succeeded; a null
                    // snapshot then turns that code into the result.
                    m_ErrorInfo = vm.GetErrorInfo();
                }
                // Without a snapshot nothing is saved or copied; with one, progress reaches 5 and
                // is reported.
                if (snapsMor == null)
                {
                    error = m_ErrorInfo.GetErrorCode();
                }
                else
                {
                    m_iProgress += 5;
                    if (m_callBack != null)
                    {
                        m_callBack.SetTaskItemCompletedSize(m_iTaskId, vm.GetUUid(), (long)m_iProgress);
                    }
                    ////////////Save VirtualMachine CongfigInfo of Backup/////
                    CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Save VirtualMachine CongfigInfo!");
                    // The configuration is read from the snapshot, so config.aci records the disk
                    // change ids as of this point, and the next backup uses them as its baseline.
                    if (!SaveVmCongfigInfo(strPortpath, snapsMor))
                    {
                        error = m_ErrorInfo.GetErrorCode();
                    }
                    else
                    {
                        // The nvram download result is not checked, so a failure there only leaves
                        // 4242 in m_ErrorInfo while the backup goes on.
                        BackupVirtualMachineNvram(strNvram, vm.m_strVmFile);

                        ////////////Get Disk Info/////
                        ArrayList Disks = new ArrayList();

                        CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Get VirtualMachine DiskInfo!");
                        try
                        {
                            // Device list as seen in the snapshot; an empty list jumps straight to
                            // cleanup with the current error code.
                            Vim25Api.ObjectContent[] contents = m_svrUtil.GetObjectProperties(null, snapsMor, new string[] { "config.hardware.device" });
                            Vim25Api.ObjectContent content = contents[0];
                            Vim25Api.DynamicProperty[] dynaProps = content.propSet;
                            Vim25Api.VirtualDevice[] device = (Vim25Api.VirtualDevice[])dynaProps[0].val;
                            if (device.Length == 0) goto success;
                            int iDiskCont = 0;
                            bool first = true;
                            int hwVersion = 0;
                            foreach (Vim25Api.VirtualDevice dev in device)
                            {
                                // Exact type match, so only objects whose type is VirtualDisk
                                // itself count. Raw-mapped disks are read from their mapping
                                // backing, and every other backing is cast as a flat version 2
                                // backing.
                                if (dev.GetType() == typeof(Vim25Api.VirtualDisk))
                                {
                                    deviceCount += 1;
                                    Vim25Api.VirtualDisk disk = (Vim25Api.VirtualDisk)dev;
                                    string sUuid;
                                    string sFileName;
                                    string sDiskMode;
                                    if (disk.backing.GetType() == typeof(Vim25Api.VirtualDiskRawDiskMappingVer1BackingInfo))
                                    {
                                        Vim25Api.VirtualDiskRawDiskMappingVer1BackingInfo info = (Vim25Api.VirtualDiskRawDiskMappingVer1BackingInfo)dev.backing;
                                        sUuid = info.uuid;
                                        sFileName = info.fileName;
                                        sDiskMode = info.diskMode;
                                    }
                                    else
                                    {
                                        Vim25Api.VirtualDiskFlatVer2BackingInfo info = (Vim25Api.VirtualDiskFlatVer2BackingInfo)dev.backing;
                                        sUuid = info.uuid;
                                        sFileName = info.fileName;
                                        sDiskMode = info.diskMode;
                                    }

                                    // Independent disks, persistent or not, are left out and
                                    // listed in skipList: two such disks give 'a.vmdk; b.vmdk'.
                                    // They still count in deviceCount.
                                    if (sDiskMode.Equals("independent_persistent") || sDiskMode.Equals("independent_nonpersistent"))
                                    {
                                        if (skipCount > 0) skipList += "; ";
                                        skipCount ++;
                                        skipList += sFileName;
                                        continue;
                                    }

                                    // A disk with a baseline change id gets only the extents
                                    // changed since that id. '*', meaning no entry, or a null id
                                    // copies the whole disk and writes no change areas for it.
                                    string strChangeId = GetLastChangeId(table, sUuid);
                                    int changeAreaItems = 0;
                                    if (strChangeId != null && strChangeId != "*")
                                    {
                                        ArrayList lstChangeExtent = new ArrayList();
                                        CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Get Disk" + iDiskCont + " ChangeBlocks!");
                                        lstChangeExtent = vm.GetDiskChangeExtentlist(snapsMor, disk.capacityInBytes, dev.key, strChangeId);

                                        //none change block
                                        if (lstChangeExtent.Count == 0)
                                        {
                                            // A disk with no changes since its baseline is left
                                            // out of the copy entirely and, unlike an independent
                                            // disk, does not count as skipped.
                                            continue;
                                        }
                                        else
                                        {
                                            // Each disk's extents are appended to change.aci in
                                            // disk order; first is true only for the first disk
                                            // that has extents, and changearealength records how
                                            // many ranges this disk contributed, in the same order
                                            // as the disk list.
                                            if (!SaveChangeAreas(strChangeAreaPath, lstChangeExtent, first))
                                            {
                                                error = m_ErrorInfo.GetErrorCode();
                                                // A write failure stops the loop with m_ErrorInfo's
                                                // code; the check after the loop then sends the run
                                                // to cleanup.
                                                break;
                                            }

                                            first = false;
                                            changeAreaItems = lstChangeExtent.Count;
                                        }
                                    }
                                    else
                                    {
                                        hwVersion++;
                                    }
                                    CLog.WriteLine("disk " + deviceCount + ", Type: " + disk.backing.GetType().ToString() + ", Path: " + sFileName + ", Mode: " + sDiskMode);
                                    BACKUP_DISK_PARAM diskParam = new BACKUP_DISK_PARAM();
                                    diskParam.index = iDiskCont;
                                    // Sector counts use 512-byte sectors: a disk of 10737418240
                                    // bytes gives 20971520. index numbers only the disks that are
                                    // copied, so skipped disks leave no gaps in it.
                                    diskParam.total_sectors = disk.capacityInBytes / 512;
                                    diskParam.changearealength = changeAreaItems;
                                    diskParam.uuid = sUuid;
                                    diskParam.filename = sFileName;
                                    Disks.Add(diskParam);

                                    iDiskCont++;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Any exception while reading devices or saving change areas gives
                            // 4243 and goes straight to cleanup.
                            error = 4243;
                            string strPError = "Type :" + e.GetType().ToString() + "; Message: " + e.Message.ToString();
                            m_ErrorInfo.SetErrorInfo(error, e.HResult, strPError);
                            CLog.WriteLine("GetDiskinfo Faild; Type :" + e.GetType().ToString() + "; Message :" + e.Message.ToString());
                            goto success;
                        }
                        // Only success or mixed continues to the copy; any other code here came
                        // from a failed change-area write.
                        if (error != emErrorCode.ERROR_GENERAL_SUCCESS && error != emErrorCode.ERROR_GENERAL_MIXED)
                        {
                            goto success;
                        }

                        // When no disk needs copying the backup still succeeds; free hosts then
                        // save only the .vmx copy, passing the share credentials so the
                        // destination can be reached.
                        if (Disks.Count == 0)
                        {
                            error = emErrorCode.ERROR_GENERAL_SUCCESS;
                            CLog.WriteLine("Nothing need to backup!");

                            if (isFreeESXi) {
                                CLog.WriteLine("do backup cfg!");
                                var berr = DownloadVmConfig(vm, strDesPath, out strBackupCfg, strNasPath, strUserName, strPW);
                                if (berr.GetErrorCode() != 0)
                                {
                                    error = berr.GetErrorCode();
                                    CLog.WriteLine(berr.GetErrorInfo());
                                }
                            }
                                
                        }
                        else if ((int)emTaskStat.emTS_Cancelling == m_status)
                        {
                            // A cancel seen here ends the backup before any disk data is copied.
                            error = emErrorCode.ERROR_DOING_CANNEL_TASK;
                        }
                        else
                        {
                            // Progress reaches 10 before the copy starts; the poll below maps the
                            // engine's own progress into the range 10 to 95.
                            m_iProgress += 5;
                            if (m_callBack != null)
                            {
                                m_callBack.SetTaskItemCompletedSize(m_iTaskId, vm.GetUUid(), (long)m_iProgress);
                            }
                            ////////////Build Backup Argusment of disks/////
                            CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Build Backup Argusment of disks!");
                            EXECUTE_PARAM param = new EXECUTE_PARAM();
                            // Mode 1 asks the engine for a backup; the snapshot's reference value
                            // and the change.aci path tell it what to read, and the backup user
                            // and password are added for the destination.
                            param = GetBackupArgusment(1, BackupModel, Version, "moref=" + vm.GetVmMorValue(), snapsMor.Value, strThumbprint, strChangeAreaPath, strDesPath, Disks);
                            param.strbackupUser = strUserName;
                            param.strbackupPW = strPW;
                            bool sshClose = false;

                            // The copy runs on its own thread so this thread can keep reporting
                            // progress; the lambda writes error, m_ErrorInfo and strBackupCfg,
                            // which are read here only after Join returns true.
                            Thread threadBackup = new Thread((obj) =>
                            {
                                try
                                {
                                    // The worker has its own thread id, so it maps itself for
                                    // logging and connects the share again by itself; it
                                    // disconnects when it is done.
                                    MappingID();

                                    if (strNasPath != "")
                                    {
                                        ConnectRemotePath(strNasPath, strUserName, strPW);
                                    }
                                    bool onPrepare = true;
                                    // Free hosts copy the .vmx file into the backup point before
                                    // the disks; a failure there replaces m_ErrorInfo and skips
                                    // the disk copy.
                                    if (isFreeESXi) {
                                        CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Backup cfg!");
                                        var berr = DownloadVmConfig(vm, strDesPath, out strBackupCfg);
                                        if (berr.GetErrorCode() != 0)
                                        {
                                            error = berr.GetErrorCode();
                                            CLog.WriteLine(berr.GetErrorInfo());
                                            m_ErrorInfo = berr;
                                            onPrepare = false;
                                        }
                                    }

                                    if (onPrepare)
                                    {
                                        CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Backup disks!");
                                        // Execute returns the engine's result code; on failure the
                                        // engine's code, HRESULT and text are copied into
                                        // m_ErrorInfo.
                                        error = m_wrapprer.Execute(param, strNasPath);
                                        if (error != emErrorCode.ERROR_GENERAL_SUCCESS)
                                        {
                                            if (sshClose)
                                            {
                                                if (VMHelper.AmPing.Ping(m_svrUtil.GetIpAddr()))
                                                {
                                                    error = emErrorCode.ERROR_BACKUP_FAILDCONNECTSSH;
                                                    m_ErrorInfo.SetErrorInfo(error, m_wrapprer.GetHResult(), "");
                                                }
                                                else
                                                {
                                                    error = emErrorCode.ERROR_BACKUP_ESXI_DISCONNECT;
                                                    m_ErrorInfo.SetErrorInfo(error, m_wrapprer.GetHResult(), "");
                                                }
                                                CLog.WriteLine("BackDisk Faild; Code :" + error.ToString() + "; WinCode:" + m_wrapprer.GetHResult() + "; Message :" + m_ErrorInfo.GetErrorInfo());
                                            }
                                            else
                                            {
                                                m_ErrorInfo.SetErrorInfo(m_wrapprer.GetErrorCode(), m_wrapprer.GetHResult(), m_wrapprer.GetErrorInfo());
                                                CLog.WriteLine("BackDisk Faild; Code :" + m_wrapprer.GetErrorCode().ToString() + "; WinCode:" + m_wrapprer.GetHResult() + "; Message :" + m_wrapprer.GetErrorInfo());
                                            }
                                           
                                        }
                                    }
                                    
                                }
                                catch (Exception e)
                                {
                                    // Exceptions in the worker become ERROR_BACKUP_BACKUP_FAILED
                                    // with their type and message, and are not thrown out of the
                                    // thread.
                                    error = emErrorCode.ERROR_BACKUP_BACKUP_FAILED;
                                    string strPError = "Type :" + e.GetType().ToString() + "; Message: " + e.Message.ToString();
                                    m_ErrorInfo.SetErrorInfo(error, e.HResult, strPError);
                                    CLog.WriteLine("GetDiskinfo Faild; " + strPError);
                                }
                                if (strNasPath != "")
                                {
                                    DisConnectRemotePath(strNasPath);
                                }
                            });
                            threadBackup.Start();
                            // Wakes every 2 seconds while the worker runs. Engine progress p maps
                            // to 10 + p * 85 / 100, so 40 gives 44 and 100 gives 95, and the value
                            // only ever rises; each wake reports the current value.
                            while (!threadBackup.Join(2000))
                            {
                                int tmpprogress = m_wrapprer.GetProgress();
                                if (tmpprogress > 0)
                                {
                                    if (m_iProgress < 10 + tmpprogress * 85 / 100)
                                    {
                                        m_iProgress = 10 + tmpprogress * 85 / 100;
                                    }
                                }
                                if (m_callBack != null)
                                {
                                    m_callBack.SetTaskItemCompletedSize(m_iTaskId, vm.GetUUid(), (long)m_iProgress);
                                }
                            }
                        }
                    }
                }
            }
        // Every path that got past folder creation ends here, so snapshot removal and result
        // reporting always run.
        success:
            // Remove VM snapshot
            CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Remove snapshot!");
            bool removeRet = true;
            m_iProgress = 95;
            // When CheckNetState returns false, the snapshot is removed by VM and the name
            // 'acb_backup' through ServiceUtil, and on free hosts also through a web call; ssIdStr
            // falls back to '0' when no snapshot exists.
            if (!m_svrUtil.CheckNetState())
            {
                var ssIdStr = "0";
                if (snapsMor == null) CLog.WriteLine("    ->snapsMor.Value is null.");
                else ssIdStr = snapsMor.Value;
                try
                {
                    m_svrUtil.RemoveSpecifyVmShotsnap(m_svrUtil.GetIpAddr(),vm.m_strRealUuid,vm.m_strName,"acb_backup");
                }
                catch (Exception exccRemoveSpecifyVmShotsnap)
                {
                    if (!isFreeESXi)
                    {
                        CLog.WriteLine("    ->remove specify m ss failed:" + exccRemoveSpecifyVmShotsnap.Message);
                    }
                }
                if (isFreeESXi)
                {
                    CLog.WriteLine("    ->begin rm snap.");
                    var oldrm = RemoveSnapshotViaWeb(vm.GetVmMorValue(), vm.m_strName, "acb_backup", ssIdStr);
                    CLog.WriteLine($"    ->finish rm snapshot:{oldrm.GetErrorCode()}, {oldrm.GetErrorInfo()}");
                }
            }
            else
            {
                // Otherwise non-free hosts remove the snapshot by reference. A failed removal, or
                // any free host, falls back to the web call, and non-free hosts finally remove any
                // snapshot still named 'acb_backup' from the tree.
                if (!isFreeESXi && snapsMor != null)
                {
                    try
                    {
                        removeRet = vm.removeSnapshot(snapsMor, false);
                    }
                    catch (Exception e)
                    {
                        removeRet = false;
                        CLog.WriteLine("removeSnapshot :" + e.GetType().ToString() + "; Message :" + e.Message.ToString());
                    }
                }
                // '|' on two bools evaluates both sides and gives the same value as '||'.
                if (!removeRet | isFreeESXi)
                {
                    CLog.WriteLine("    ->begin rm ss.");
                    if (snapsMor != null)
                    {
                        var rm = RemoveSnapshotViaWeb(vm.GetVmMorValue(), vm.m_strName, "acb_backup", snapsMor.Value);
                        CLog.WriteLine($"    ->finish rm ss:{rm.GetErrorCode()}, {rm.GetErrorInfo()}");
                    }
                    else
                    {
                        CLog.WriteLine("    ->snapsMor.Value is null.");
                    }
                }
                if (!isFreeESXi)
                {
                    CLog.WriteLine("remove 'acb_backup' from SnapshotTree");
                    try
                    {
                        removeRet = vm.removeSnapshot("acb_backup", false);
                    }
                    catch (Exception ex)
                    {
                        CLog.WriteLine("lastRemoveSnapshot :" + ex.GetType().ToString() + "; Message :" + ex.Message.ToString());
                    }                        
                }
            }


            // Skipped independent disks turn a success into a mixed result.
            if (error == emErrorCode.ERROR_GENERAL_SUCCESS && skipCount > 0) {
                error = emErrorCode.ERROR_GENERAL_MIXED;
            }

            // Fails when the code is neither success nor mixed, or when every disk was skipped:
            // two disks, both independent, give mixed with skipCount equal to deviceCount and
            // count as failure. The point's files are then deleted; Directory.Delete without
            // recursion throws on a non-empty folder, which is only logged.
            if (!(error == emErrorCode.ERROR_GENERAL_SUCCESS || error == emErrorCode.ERROR_GENERAL_MIXED) || (error == emErrorCode.ERROR_GENERAL_MIXED && skipCount == deviceCount))
            {
                CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Backup faild!");
                DeleteFile(strPortpath);
                DeleteFile(strBackupIDPath);
                DeleteFile(strBackupCfg);
                if (Directory.Exists(strDesPath))
                {
                    try
                    {
                        Directory.Delete(strDesPath);
                    }
                    catch (Exception e)
                    {
                        CLog.WriteLine("Remove backup directory error after backup failed:" + e.Message);
                    }
                }
                m_bFailed = true;
            }
            else
            {
                if (skipCount > 0) error = emErrorCode.ERROR_GENERAL_MIXED;

                CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Backup Success!");
                if (null != m_wrapprer)
                {
                    // The reported total is the engine's byte count plus the size of config.aci;
                    // m_taskTotalsize keeps it for GetItemTotalSize.
                    m_taskTotalsize = (long)m_wrapprer.GetTaskTotalSize();
                }
                m_taskTotalsize += GetFileSize(strPortpath);
                if (m_callBack != null)
                {
                    m_callBack.SetTaskItemTotalSize(m_iTaskId, vm.GetUUid(), m_taskTotalsize);
                }                
                //补充更新虚拟机备份详细
                VMBackupMachineDetail detail = new VMBackupMachineDetail();
                // The detail sent to the callback carries only the VM's uuid, its name and the
                // data format.
                detail.StrUuid = vm.GetUUid();
                detail.StrName = vm.m_strName;
                detail.IDataFormat = 1; //明文xml
                if (m_callBack != null)
                {
                    m_callBack.SetTaskItemBackupDetail(m_iTaskId, detail);
                }

                m_bFailed = false;

            }

            // change.aci is removed on both outcomes; its ranges are only needed while the engine
            // copies.
            DeleteFile(strChangeAreaPath);

            // Final reports: the completed size sent is m_taskTotalsize. A mixed code reports
            // Mixed with skipList as the message, or Failed when every disk was skipped; other
            // codes report success or failure with m_ErrorInfo's code and text.
            m_iProgress = 100;
            if (m_callBack != null)
            {
                m_callBack.SetTaskItemCompletedSize(m_iTaskId, vm.GetUUid(), m_taskTotalsize);
                m_callBack.SetTaskItemRealBackupMode(m_iTaskId, vm.GetUUid(), BackupModel);
                m_callBack.SetTaskItemStat(m_iTaskId, vm.GetUUid(), RPC.CMN.emTaskStat.emTS_Finished);
                if(error == emErrorCode.ERROR_GENERAL_MIXED)
                    m_callBack.SetTaskItemResult(m_iTaskId, vm.GetUUid(), m_bFailed ? emTaskResult.emTRes_Failed : emTaskResult.emTRes_Mixed, error, skipList);
                else
                    m_callBack.SetTaskItemResult(m_iTaskId, vm.GetUUid(), (error == emErrorCode.ERROR_GENERAL_SUCCESS) ? emTaskResult.emTRes_Success : emTaskResult.emTRes_Failed, m_ErrorInfo.GetErrorCode(), m_ErrorInfo.GetErrorInfo());
            }

            CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Backup end!");
            // The share is released again; an empty strNasPath makes this a no-op for local
            // destinations.
            if (strNasPath != "")
            {
                DisConnectRemotePath(strNasPath);
            }
            return error;
        }

        private CErrorInfo DownloadVmConfig(CVirtualMachine vm, string strDesPath, out string strBackupCfg, string strNas = null, string storageUser = null, string storagePWD = null)
        {
            // strBackupCfg is set to the destination before copying, so the caller can delete a
            // partial copy; it stays empty when login or download fails.
            strBackupCfg = "";
            var tErr = new CErrorInfo();
            var ip = m_svrUtil.GetIpAddr();
            var user = m_svrUtil.GetUserName();
            var pwd = m_svrUtil.GetPassword();
            // A failed login is split by a ping: a reachable host gives
            // ERROR_BACKUP_FAILDCONNECTSSH, an unreachable one ERROR_BACKUP_ESXI_DISCONNECT. Every
            // web helper in this class uses the same split.
            var webR = VMHelper.AmEsxiWeb.Login("https://" + ip, user, pwd);
            if (!webR.Item1)
            {
                if (VMHelper.AmPing.Ping(ip))
                    tErr.SetErrorInfo(emErrorCode.ERROR_BACKUP_FAILDCONNECTSSH, 1, "login web failed:" + webR.Item2);
                else
                    tErr.SetErrorInfo(emErrorCode.ERROR_BACKUP_ESXI_DISCONNECT, 1, "login web failed:" + webR.Item2);
            }else
            {
                // The web client downloads the VM's configuration to a local file and returns its
                // path in Item2; a nonzero Item1 gives 4242 with the client's message.
                var dret = webR.Item3.DownloadConfig(vm.GetVmMorValue(), vm.m_strName, "");
                if (dret.Item1 != 0)
                {
                    tErr.SetErrorInfo(4242, 1, "backup cfg file failed :" + dret.Item2);
                    return tErr;
                }
                else
                {
                    // On success the error text holds the local file path, not a message.
                    tErr.SetErrorInfo(emErrorCode.ERROR_GENERAL_SUCCESS, 0, dret.Item2);

                    var localFileName = dret.Item2;
                    CLog.WriteLine("cfgfile:" + dret.Item2);
                    if (File.Exists(localFileName))
                        CLog.WriteLine("    ->exist.");
                    else
                        CLog.WriteLine("    ->no exist.");
                    // Keeps only the file name: 'C:\tmp\vm.vmx' gives 'vm.vmx'. A separator at
                    // position 0, or none at all, leaves the whole string.
                    var fileNameOnly = localFileName;
                    if (localFileName.LastIndexOf("\\") > 0)
                    {
                        fileNameOnly = localFileName.Substring(localFileName.LastIndexOf("\\") + 1);
                    }else if (localFileName.LastIndexOf("/") > 0) {
                        fileNameOnly = localFileName.Substring(localFileName.LastIndexOf("/") + 1);
                    }

                    try
                    {
                        // When a plain UNC share is given, the share named by strDesPath is
                        // connected with the storage credentials; failures and exceptions are only
                        // logged and the copy is tried anyway.
                        if (!string.IsNullOrEmpty(strNas) && strNas[0] == '\\' && strNas[1] == '\\' && !strNas.StartsWith(@"\\?\"))
                        {
                            CLog.WriteLine("attempt conn to storage.");
                            if (ConnectRemotePath(strDesPath, storageUser, storagePWD) != 0)
                            {
                                CLog.WriteLine("conn to storage failed.");
                            }else
                            {
                                CLog.WriteLine("conn to storage success.");
                            }
                        }
                    }
                    catch(Exception ex1)
                    {
                        CLog.WriteLine("permit conn to storage failed:" + ex1.Message);
                    }

                    var dstPathFile = strDesPath + Path.DirectorySeparatorChar + fileNameOnly;
                    CLog.WriteLine("cfgfile:backfullpath->" + dstPathFile);
                    strBackupCfg = dstPathFile;
                    try
                    {
                        try
                        {
                            CLog.WriteLine("prepare del..");
                            if (File.Exists(dstPathFile))
                            {
                                CLog.WriteLine("del dest.");
                                try
                                {
                                    var ok = File.Exists(dstPathFile);
                                }
                                catch (Exception exDelDest)
                                {
                                    CLog.WriteLine("del dest error:" + exDelDest.Message);
                                    return tErr;
                                }
                            }
                            // Copies by reading all lines and writing them back, so every line of
                            // the copy ends with the platform newline, including a final one.
                            var content = File.ReadAllLines(localFileName);
                            CLog.WriteLine("read cfg ok,cnt:" + content.Length);
                            StreamWriter writer = new StreamWriter(dstPathFile, false);
                            CLog.WriteLine("open sw ok");

                            foreach (var line in content)
                            {
                                writer.WriteLine(line);
                            }
                            writer.Close();
                        }
                        catch (Exception exRetry)
                        {
                            // If the first copy throws, it is tried once more with any '\\?\'
                            // prefix removed from the destination; a second failure returns 4242.
                            CLog.WriteLine("cp file failed=> frm:" + localFileName + " to " + dstPathFile + ",error:" + exRetry.Message);
                            if (dstPathFile.StartsWith(@"\\?\")) dstPathFile = dstPathFile.Substring(4);
                            try
                            {
                                CLog.WriteLine("prepare del1..");
                                if (File.Exists(dstPathFile))
                                {
                                    CLog.WriteLine("del dest1.");
                                    try
                                    {
                                        var ok = File.Exists(dstPathFile);
                                    }
                                    catch (Exception exDelDest)
                                    {
                                        CLog.WriteLine("del dest error:" + exDelDest.Message);
                                    }
                                }

                                var content = File.ReadAllLines(localFileName);
                                CLog.WriteLine("re read cfg ok,cnt:" + content.Length);
                                StreamWriter writer = new StreamWriter(dstPathFile, false);
                                CLog.WriteLine("re open sw ok");

                                foreach (var line in content)
                                {
                                    writer.WriteLine(line);
                                }
                                writer.Close();
                            }
                            catch (Exception exOut)
                            {
                                tErr.SetErrorInfo(4242, 1, "cp cfg file failed=>frm:" + localFileName + " to " + dstPathFile + ", error:" + exOut.Message);
                                return tErr;
                            }
                        }
                    }
                    finally
                    {
                        // The downloaded local file is deleted on every exit after the download,
                        // and deletion errors are ignored.
                        try
                        {
                            File.Delete(localFileName);
                        }
                        catch { }
                    }
                }
            }
            return tErr;
        }

        /// <summary>
        /// 备份中手动生成快照
        /// </summary>
        private CErrorInfo CreateSnapshotViaWeb(string vmid, string vmName, string snapshotName, string snapshotDescription)
        {
            // Creates a snapshot through the web client. On success the error text holds what the
            // client returns, which BackupVirtualMachine uses as the snapshot id; failure gives
            // ERROR_BACKUP_CREATESNAPSHOT with the client's message.
            CErrorInfo errorInfo = new CErrorInfo();
            string _serverIp = m_svrUtil.GetIpAddr();
            string _serverUser = m_svrUtil.GetUserName();
            string _serverPwd = m_svrUtil.GetPassword();
            Tuple<bool, string, VMHelper.IAmEsxiWeb> webR = VMHelper.AmEsxiWeb.Login("https://" + _serverIp, _serverUser, _serverPwd);
            if (!webR.Item1)
            {
                if (VMHelper.AmPing.Ping(_serverIp))
                    errorInfo.SetErrorInfo(emErrorCode.ERROR_BACKUP_FAILDCONNECTSSH, 1, "login web failed:" + webR.Item2);
                else
                    errorInfo.SetErrorInfo(emErrorCode.ERROR_BACKUP_ESXI_DISCONNECT, 1, "login web failed:" + webR.Item2);
            }
            else
            {
                var op = new VMHelper.OpContext
                {
                    VmId = vmid,
                    VmName = vmName,
                    SnapshotName = snapshotName,
                    SnapshotDesc = snapshotDescription
                };
                var sret = webR.Item3.CreateSnapshot(op);
                if (sret.Item1)
                {
                    errorInfo.SetErrorInfo(emErrorCode.ERROR_GENERAL_SUCCESS, 0, sret.Item2);
                }
                else
                {
                    errorInfo.SetErrorInfo(emErrorCode.ERROR_BACKUP_CREATESNAPSHOT, 1, "Create ss via web failed :" + sret.Item2);
                }
            }
            return errorInfo;
        }

        private bool TestSshStatus()
        {
            // Reports only whether a web login to the host succeeds; the session returned by the
            // login is not used.
            string _serverIp = m_svrUtil.GetIpAddr();
            string _serverUser = m_svrUtil.GetUserName();
            string _serverPwd = m_svrUtil.GetPassword();
            Tuple<bool, string, VMHelper.IAmEsxiWeb> webR = VMHelper.AmEsxiWeb.Login("https://" + _serverIp, _serverUser, _serverPwd);
            return webR.Item1;
        }

        private CErrorInfo RemoveSnapshotViaWeb(string vmid, string vmName, string snapshotName, string snapshotid = "")
        {
            // Asks the web client to remove the snapshot named in the context with SnapshotId '0';
            // failure gives 4244, and login failure the usual ping-based codes.
            CErrorInfo errorInfo = new CErrorInfo();

            string _serverIp = m_svrUtil.GetIpAddr();
            string _serverUser = m_svrUtil.GetUserName();
            string _serverPwd = m_svrUtil.GetPassword();
            Tuple<bool, string, VMHelper.IAmEsxiWeb> webR = VMHelper.AmEsxiWeb.Login("https://" + _serverIp, _serverUser, _serverPwd);
            if (!webR.Item1)
            {
                if (VMHelper.AmPing.Ping(_serverIp))
                    errorInfo.SetErrorInfo(emErrorCode.ERROR_BACKUP_FAILDCONNECTSSH, 1, "login web failed:" + webR.Item2);
                else
                    errorInfo.SetErrorInfo(emErrorCode.ERROR_BACKUP_ESXI_DISCONNECT, 1, "login web failed:" + webR.Item2);
            }
            else
            {
                var op = new VMHelper.OpContext
                {
                    VmId = vmid,
                    VmName = vmName,
                    SnapshotName = snapshotName,
                    SnapshotId = "0"
                };
                var sret = webR.Item3.RemoveSnapshot(op);
                if (sret.Item1)
                {
                    errorInfo.SetErrorInfo(emErrorCode.ERROR_GENERAL_SUCCESS, 0, "");
                }
                else
                {
                    errorInfo.SetErrorInfo(4244, 1, "Remove ss via web failed :" + webR.Item2);
                }
            }
            return errorInfo;
        }

        private CErrorInfo OpenCBT(string vmid,string vmName,List<string> diskKeys)
        {
            // Enables changed block tracking through the web client for the listed disk keys. A
            // zero Item1 means success, anything else gives 4217 with the client's message, and
            // the outcome text is always logged.
            CErrorInfo errorInfo = new CErrorInfo();

            string _serverIp = m_svrUtil.GetIpAddr();
            string _serverUser = m_svrUtil.GetUserName();
            string _serverPwd = m_svrUtil.GetPassword();
            Tuple<bool, string, VMHelper.IAmEsxiWeb> webR = VMHelper.AmEsxiWeb.Login("https://" + _serverIp, _serverUser, _serverPwd);
            if (!webR.Item1)
            {
                if (VMHelper.AmPing.Ping(_serverIp))
                    errorInfo.SetErrorInfo(emErrorCode.ERROR_BACKUP_FAILDCONNECTSSH, 1, "login web failed:" + webR.Item2);
                else
                    errorInfo.SetErrorInfo(emErrorCode.ERROR_BACKUP_ESXI_DISCONNECT, 1, "login web failed:" + webR.Item2);
            }
            else
            {
                var op = new VMHelper.OpContext();
                op.VmId = vmid;
                op.VmName = vmName;
                op.DiskKeys.AddRange(diskKeys);
                var sret = webR.Item3.OpenCBT(op);
                if (sret.Item1 == 0)
                {
                    errorInfo.SetErrorInfo(emErrorCode.ERROR_GENERAL_SUCCESS, 0, "");
                }
                else
                {
                    errorInfo.SetErrorInfo(4217, 1, "Open CBT failed:" + sret.Item2);
                }
            }
            CLog.WriteLine("    ->" + errorInfo.GetErrorInfo());
            return errorInfo;
        }

        /// <summary>
        /// 备份库中虚拟机
        /// </summary>
        /// <param name="vm">虚拟机对象</param>
        /// <param name="BackupModel">备份模式(1.完整，2.差异，3.增量)</param>
        /// <param name="Version">虚拟机备份版本</param>
        /// <param name="strThumbprint">用于验证vCenter/ESXi 服务器的指纹</param>
        /// <param name="strLastVerPath">上一备份备份点路径</param>
        /// <param name="strDesPath">备份目录</param>
        /// <param name="strUserName">登录用户名</param>
        /// <param name="strPW">登录用户密码</param>
        /// <returns>0:成功,other:错误码</returns>
        public int BackupVirtualMachine_v55(CVirtualMachine vm, int BackupModel, int Version, string strThumbprint, string strLastVerPath,
                                            string strDesPath, string strUserName, string strPW)
        {
            // Backup path without any free-host handling: tracking is always enabled through the
            // API, the snapshot is named 'welbelor_backup', and the same worker-thread copy runs
            // with a slightly different progress mapping.
            MappingID();
            int error = emErrorCode.ERROR_GENERAL_SUCCESS;

            m_iProgress = 0;
            m_svrUtil.StartTask();
            m_wrapprer = new CVDDkOperater(vm.m_strName);
            Vim25Api.ManagedObjectReference snapsMor = null;
            Hashtable table = null;


            ////////////Get last backuppoint changeid/////
            if (!String.IsNullOrEmpty(strLastVerPath))
            {
                // Unlike BackupVirtualMachine, the previous point is only read when its folder
                // exists, and its path is used without the '\\?\' prefix.
                if (System.IO.Directory.Exists(strLastVerPath))
                {
                    //Backup point config 
                    string strLastConfigPath = strLastVerPath + Path.DirectorySeparatorChar + "config.aci";
                    table = new Hashtable();
                    GetLastChangeIdTable(strLastConfigPath, ref table);
                }
            }

            // No baseline forces full mode; this path has no 'rec' marker check.
            if (table == null || table.Count == 0)
            {
                BackupModel = 1;
            }

            if (BackupModel == (int)BackupModelEnum.INCREMENTAL)
            {
                // The incremental suffix here is ' INC', not ' INCR', so folder names for the same
                // mode differ from BackupVirtualMachine's.
                strDesPath += " INC";
            }
            else if (BackupModel == (int)BackupModelEnum.INCRMENTAL_DIFFLU)
            {
                strDesPath += " DIFF";
            }
            else
            {
                strDesPath += " FULL";
            }

            // Running and a total of 100 are reported before the share is connected, so even a
            // connect failure shows an item that started.
            if (m_callBack != null)
            {
                m_callBack.SetTaskItemStat(m_iTaskId, vm.GetUUid(), RPC.CMN.emTaskStat.emTS_Running);
            }


            if (m_callBack != null)
            {
                m_callBack.SetTaskItemTotalSize(m_iTaskId, vm.GetUUid(), 100);
            }

            ////////////Connect nas backup path/////
            CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Connect Remote Path!");
            string strNasPath = "";
            if (strDesPath[0] == '\\' && strDesPath[1] == '\\')
            {
                if (!strDesPath.StartsWith(@"\\?\"))
                {
                    if (ConnectRemotePath(strDesPath, strUserName, strPW) != emErrorCode.ERROR_GENERAL_SUCCESS)
                    {
                        if (m_callBack != null)
                        {
                            m_callBack.SetTaskItemCompletedSize(m_iTaskId, vm.GetUUid(), (long)m_iProgress);
                            m_callBack.SetTaskItemRealBackupMode(m_iTaskId, vm.GetUUid(), BackupModel);
                            m_callBack.SetTaskItemStat(m_iTaskId, vm.GetUUid(), RPC.CMN.emTaskStat.emTS_Finished);
                            m_callBack.SetTaskItemResult(m_iTaskId, vm.GetUUid(), (error == emErrorCode.ERROR_GENERAL_SUCCESS) ? emTaskResult.emTRes_Success : emTaskResult.emTRes_Failed, m_ErrorInfo.GetErrorCode(), m_ErrorInfo.GetErrorInfo());
                        }
                        return m_ErrorInfo.GetErrorCode();
                    }
                    strNasPath = strDesPath;
                }
            }
            // Same prefix conversion as BackupVirtualMachine, applied after the mode suffix was
            // appended.
            strDesPath = NormalPathToPrefixPath(strDesPath);
            ////////////Create Backup Filesystem////////////////
            try
            {
                if (!Directory.Exists(strDesPath))
                {
                    int iRet = 0;
                    if ((iRet = CVDDkOperater.CreateBackupDirectory(strDesPath)) != 0)
                    {
                        DisConnectRemotePath(strNasPath);
                        // A creation failure stores CreateBackupDirectory's value both in error
                        // and as the detail of ERROR_BACKUP_BACKUPPOINT, yet the method returns
                        // 4221.
                        error = iRet;
                        m_ErrorInfo.SetErrorInfo(emErrorCode.ERROR_BACKUP_BACKUPPOINT, error, "");

                        if (m_callBack != null)
                        {
                            m_callBack.SetTaskItemCompletedSize(m_iTaskId, vm.GetUUid(), (long)m_iProgress);
                            m_callBack.SetTaskItemRealBackupMode(m_iTaskId, vm.GetUUid(), BackupModel);
                            m_callBack.SetTaskItemStat(m_iTaskId, vm.GetUUid(), RPC.CMN.emTaskStat.emTS_Finished);
                            m_callBack.SetTaskItemResult(m_iTaskId, vm.GetUUid(), (error == emErrorCode.ERROR_GENERAL_SUCCESS) ? emTaskResult.emTRes_Success : emTaskResult.emTRes_Failed, m_ErrorInfo.GetErrorCode(), m_ErrorInfo.GetErrorInfo());
                        }

                        return 4221;
                    }
                }
            }
            catch (Exception e)
            {
                string strPError = "Type: " + e.GetType() + ", Message: " + e.Message.ToString();

                m_ErrorInfo.SetErrorInfo(emErrorCode.ERROR_BACKUP_BACKUPPOINT, e.HResult, strPError);

                DisConnectRemotePath(strNasPath);

                if (m_callBack != null)
                {
                    m_callBack.SetTaskItemCompletedSize(m_iTaskId, vm.GetUUid(), (long)m_iProgress);
                    m_callBack.SetTaskItemRealBackupMode(m_iTaskId, vm.GetUUid(), BackupModel);
                    m_callBack.SetTaskItemStat(m_iTaskId, vm.GetUUid(), RPC.CMN.emTaskStat.emTS_Finished);
                    m_callBack.SetTaskItemResult(m_iTaskId, vm.GetUUid(), (error == emErrorCode.ERROR_GENERAL_SUCCESS) ? emTaskResult.emTRes_Success : emTaskResult.emTRes_Failed, m_ErrorInfo.GetErrorCode(), m_ErrorInfo.GetErrorInfo());
                }

                CLog.WriteLine("CreateDirectory failed! HRESULT: " + e.HResult + ", " + strPError);
                return emErrorCode.ERROR_BACKUP_BACKUPPOINT;
            }

            //////////////备份点路径/////////
            string strPortpath = strDesPath + Path.DirectorySeparatorChar + "config.aci";
            string strChangeAreaPath = strDesPath + Path.DirectorySeparatorChar + "change.aci";
            string strBackupIDPath = strDesPath + Path.DirectorySeparatorChar + "backup.aci";

            // Tracking is reconfigured on every run, whether or not it is already on.
            if (!vm.ReconfigChangeTrackingEnabled(true))
            {
                m_ErrorInfo = vm.GetErrorInfo();
                error = m_ErrorInfo.GetErrorCode();
            }
            else
            {
                ////////////Create Snapshot for vm/////
                snapsMor = vm.create_snapshot("welbelor_backup", "", true);
                if (snapsMor == null)
                {
                    m_ErrorInfo = vm.GetErrorInfo();
                    error = m_ErrorInfo.GetErrorCode();
                }
                else
                {
                    m_iProgress += 5;
                    if (m_callBack != null)
                    {
                        m_callBack.SetTaskItemCompletedSize(m_iTaskId, vm.GetUUid(), (long)m_iProgress);
                    }
                    ////////////Save VirtualMachine CongfigInfo of Backup/////
                    if (!SaveVmCongfigInfo(strPortpath, snapsMor))
                    {
                        error = m_ErrorInfo.GetErrorCode();
                    }
                    else
                    {

                        ////////////Get Disk Info/////
                        ArrayList Disks = new ArrayList();

                        try
                        {
                            Vim25Api.ObjectContent[] contents = m_svrUtil.GetObjectProperties(null, snapsMor, new string[] { "config.hardware.device" });
                            Vim25Api.ObjectContent content = contents[0];
                            Vim25Api.DynamicProperty[] dynaProps = content.propSet;
                            Vim25Api.VirtualDevice[] device = (Vim25Api.VirtualDevice[])dynaProps[0].val;
                            if (device.Length == 0) goto success;
                            int iDiskCont = 0;
                            bool first = true;
                            foreach (Vim25Api.VirtualDevice dev in device)
                            {
                                if (dev.GetType() == typeof(Vim25Api.VirtualDisk))
                                {
                                    Vim25Api.VirtualDisk disk = (Vim25Api.VirtualDisk)dev;
                                    // Every disk backing is cast as flat version 2 here; raw
                                    // mappings and independent disks are not treated separately.
                                    Vim25Api.VirtualDiskFlatVer2BackingInfo info = (Vim25Api.VirtualDiskFlatVer2BackingInfo)dev.backing;
                                    // Every disk is queried for changes, even without a baseline
                                    // ('*'), and the extent list decides: no extents with '*'
                                    // stops the loop with ERROR_BACKUP_DISKSNOTCHANGE, while no
                                    // extents with a real baseline just leaves the disk out.
                                    string strChangeId = GetLastChangeId(table, info.uuid);
                                    int changeAreaItems = 0;
                                    ArrayList lstChangeExtent = new ArrayList();
                                    lstChangeExtent = vm.GetDiskChangeExtentlist(snapsMor, disk.capacityInBytes, dev.key, strChangeId);
                                    if (lstChangeExtent.Count == 0)
                                    {
                                        if (strChangeId == "*")
                                        {
                                            error = emErrorCode.ERROR_BACKUP_DISKSNOTCHANGE;
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        // Only disks with extents are added to the copy list, and
                                        // a write failure goes straight to cleanup.
                                        if (!SaveChangeAreas(strChangeAreaPath, lstChangeExtent, first))
                                        {
                                            error = m_ErrorInfo.GetErrorCode();
                                            goto success;
                                        }
                                        first = false;
                                        changeAreaItems = lstChangeExtent.Count;

                                        BACKUP_DISK_PARAM diskParam = new BACKUP_DISK_PARAM();

                                        diskParam.index = iDiskCont;
                                        diskParam.total_sectors = disk.capacityInBytes / 512;
                                        diskParam.changearealength = changeAreaItems;
                                        diskParam.uuid = info.uuid;
                                        diskParam.filename = info.fileName;

                                        Disks.Add(diskParam);

                                        iDiskCont++;
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            error = 4243;
                            string strPError = "Type: " + e.GetType() + ", Message: " + e.Message.ToString();
                            m_ErrorInfo.SetErrorInfo(error, e.HResult, strPError);
                            CLog.WriteLine("GetDiskinfo Faild; HResult: " + e.HResult + "; " + strPError);
                            goto success;
                        }

                        // The DISKSNOTCHANGE case is recorded with no detail and logged with a
                        // fixed text.
                        if (emErrorCode.ERROR_BACKUP_DISKSNOTCHANGE == error)
                        {
                            m_ErrorInfo.SetErrorInfo(error, 0, "");
                            CLog.WriteLine("Cannot enable Changed Block Tracking (CBT) for this virtual machine because the machine has snapshots!");
                        }
                        else if (Disks.Count == 0)
                        {
                            error = emErrorCode.ERROR_GENERAL_SUCCESS;

                            CLog.WriteLine("Nothing need to backup!");
                        }
                        else
                        {
                            m_iProgress += 5;
                            if (m_callBack != null)
                            {
                                m_callBack.SetTaskItemCompletedSize(m_iTaskId, vm.GetUUid(), (long)m_iProgress);
                            }
                            ////////////Build Backup Argusment of disks/////
                            EXECUTE_PARAM param = new EXECUTE_PARAM();
                            param = GetBackupArgusment(1, BackupModel, Version, "moref=" + vm.GetVmMorValue(), snapsMor.Value, strThumbprint, strChangeAreaPath, strDesPath, Disks);
                            param.strbackupUser = strUserName;
                            param.strbackupPW = strPW;

                            Thread threadBackup = new Thread((obj) =>
                            {
                                try
                                {
                                    MappingID();

                                    error = m_wrapprer.Execute(param, strNasPath);
                                    if (error != emErrorCode.ERROR_GENERAL_SUCCESS)
                                    {
                                        m_ErrorInfo.SetErrorInfo(m_wrapprer.GetErrorCode(), m_wrapprer.GetHResult(), m_wrapprer.GetErrorInfo());
                                    }
                                }
                                catch (Exception e)
                                {
                                    error = emErrorCode.ERROR_BACKUP_BACKUP_FAILED;
                                    string strPError = "Type :" + e.GetType().ToString() + "; Message: " + e.Message.ToString();
                                    m_ErrorInfo.SetErrorInfo(error, e.HResult, strPError);
                                }
                            });
                            threadBackup.Start();
                            // Engine progress p maps to 10 + p * 90 / 100, so 100 reaches 100 here
                            // rather than 95; the value only rises.
                            while (!threadBackup.Join(2000))
                            {
                                int tmpprogress = m_wrapprer.GetProgress();
                                if (tmpprogress > 0)
                                {
                                    if (m_iProgress < 10 + tmpprogress * 90 / 100)
                                    {
                                        m_iProgress = 10 + tmpprogress * 90 / 100;
                                    }
                                }
                                if (m_callBack != null)
                                {
                                    m_callBack.SetTaskItemCompletedSize(m_iTaskId, vm.GetUUid(), (long)m_iProgress);
                                }
                            }
                        }
                    }
                }
            }
        success:
            // Remove VM snapshot
            try
            {
                // Removal is attempted even when no snapshot was created; any exception is only
                // logged.
                vm.removeSnapshot(snapsMor, false);
            }
            catch (Exception e)
            {
                CLog.WriteLine("removeSnapshot :" + e.GetType().ToString() + "; Message :" + e.Message.ToString());
            }

            // Any non-success code deletes config.aci and backup.aci but leaves the folder; this
            // path has no mixed result.
            if (error != emErrorCode.ERROR_GENERAL_SUCCESS)
            {

                DeleteFile(strPortpath);
                DeleteFile(strBackupIDPath);
            }
            else
            {

                if (null != m_wrapprer)
                {
                    m_taskTotalsize = (long)m_wrapprer.GetTaskTotalSize();
                }
                m_taskTotalsize += GetFileSize(strPortpath);
                if (m_callBack != null)
                {
                    m_callBack.SetTaskItemTotalSize(m_iTaskId, vm.GetUUid(), m_taskTotalsize);
                }

                //补充更新虚拟机备份详细
                VMBackupMachineDetail detail = new VMBackupMachineDetail();
                detail.StrUuid = vm.GetUUid();
                detail.StrName = vm.m_strName;
                detail.IDataFormat = 1; //明文xml
                if (m_callBack != null)
                {
                    m_callBack.SetTaskItemBackupDetail(m_iTaskId, detail);
                }

            }

            DeleteFile(strChangeAreaPath);

            m_iProgress = 100;
            if (m_callBack != null)
            {
                // Completed size is reported as m_iProgress, which is 100 here, not the byte
                // total.
                m_callBack.SetTaskItemCompletedSize(m_iTaskId, vm.GetUUid(), (long)m_iProgress);
                m_callBack.SetTaskItemRealBackupMode(m_iTaskId, vm.GetUUid(), BackupModel);
                m_callBack.SetTaskItemStat(m_iTaskId, vm.GetUUid(), RPC.CMN.emTaskStat.emTS_Finished);
                m_callBack.SetTaskItemResult(m_iTaskId, vm.GetUUid(), (error == emErrorCode.ERROR_GENERAL_SUCCESS) ? emTaskResult.emTRes_Success : emTaskResult.emTRes_Failed, m_ErrorInfo.GetErrorCode(), m_ErrorInfo.GetErrorInfo());
            }
            // Called unconditionally; an empty strNasPath makes it a no-op.
            DisConnectRemotePath(strNasPath);

            return error;
        }

        /// <summary>
        /// 恢复已存在虚拟机
        /// </summary>
        /// <param name="vm">虚拟机对象</param>
        /// <param name="strThumbprint">用于验证vCenter/ESXi 服务器的指纹</param>
        /// <param name="strBackupPath">备份点路径</param>
        /// <param name="listVerPaths">备份版本号列表</param>
        /// <param name="listDisks">磁盘列表</param>
        /// <param name="newCpus">新cpu个数</param>
        /// <param name="newMemorySize">新内存值</param>
        /// <param name="strUserName">登录用户名</param>
        /// <param name="strPW">登录用户密码</param>
        /// <returns>0:成功,other:错误码</returns>
        public int RestoreExistVirtualMachine(CVirtualMachine vm, string strThumbprint, string strBackupPath,
                                           List<string> listVerPaths, List<RESTORE_DISK> listDisks, int newCpus, long newMemorySize,
                                           string strUserName, string strPW, bool isFreeESXi)
        {
            // Steps run in this order: connect the share, power the VM off, rewrite its
            // configuration from config.aci, build the disk list, then copy disks on a worker
            // thread. Every failure jumps to end_restore, which reports the result and releases
            // the share.
            MappingID();
            int error = emErrorCode.ERROR_GENERAL_SUCCESS;

            m_svrUtil.StartTask();

            string strNasPath = "";
            m_wrapprer = new CVDDkOperater(vm.m_strName);

            CLog.WriteLine("ESXi Server is Free License? " + isFreeESXi.ToString());
            CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Start Restore!");
            Vim25Api.VirtualMachineConfigInfo virtualMachineConfInfo = null;

            if (m_callBack != null)
            {
                m_callBack.SetTaskItemStat(m_iTaskId, vm.GetUUid(), RPC.CMN.emTaskStat.emTS_Running);
                m_callBack.SetTaskItemTotalSize(m_iTaskId, vm.GetUUid(), 100);
            }
            ////////////Connect nas backup path/////
            CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Connect Remote Path!");
            // Unlike backup, '\\?\' paths are not excluded here; ConnectRemotePath turns a
            // '\\?\UNC\' form back into plain UNC before connecting.
            if (strBackupPath[0] == '\\' && strBackupPath[1] == '\\')
            {
                if (ConnectRemotePath(strBackupPath, strUserName, strPW) != emErrorCode.ERROR_GENERAL_SUCCESS)
                {
                    error = m_ErrorInfo.GetErrorCode();
                    goto end_restore;
                }
                strNasPath = strBackupPath;
            }
            strBackupPath = NormalPathToPrefixPath(strBackupPath);
            // Each version path gets the same prefix form as strBackupPath before it is handed to
            // the engine.
            for (int i = 0; i < listVerPaths.Count; ++i)
            {
                listVerPaths[i] = NormalPathToPrefixPath(listVerPaths[i]);
            }
            ////////////Poweroff/////
            CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Poweroff!");

            // closedByWeb marks that the API power-off failed on a free host, which then retries
            // through CloseVmBySSH; on other hosts a failed power-off ends the restore.
            bool closedByWeb = false;
            try
            {
                if (!vm.PowerOffVm(false))
                {
                    CLog.WriteLine("PowerOff vm return false:" + vm.GetErrorInfo().GetErrorInfo());
                    if (isFreeESXi)
                    {
                        closedByWeb = true;
                    }
                    else
                    {
                        m_ErrorInfo = vm.GetErrorInfo();
                        error = m_ErrorInfo.GetErrorCode();
                        goto end_restore;
                    }
                }
            }
            catch (Exception e)
            {
                CLog.WriteLine("PowerOff vm exception:" + e.Message);
                if (isFreeESXi)
                {
                    closedByWeb = true;
                }
                else
                {
                    m_ErrorInfo = new CErrorInfo();
                    m_ErrorInfo.SetErrorInfo(emErrorCode.ERROR_BACKUP_POWEROFF, e.HResult, e.Message);
                    error = m_ErrorInfo.GetErrorCode();
                    goto end_restore;
                }
            }
            
            if (closedByWeb)
            {
                CLog.WriteLine("Retry power off vm by ssh.");
                var ret = CloseVmBySSH(vm.GetVmMorValue(), vm.m_strName);
                if (ret.GetErrorCode() != 0)
                {
                    CLog.WriteLine("VirtualMachine PowerOff is failed! " + ret.GetErrorInfo());
                    error = ret.GetErrorCode();
                    goto end_restore;
                }
            }

            ////////////Get VirtualMachine CongfigInfo of Backup/////
            CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Get VirtualMachine Configinfo of Bacuppoint!");
            {

                // configure file path
                string strConfigpath = strBackupPath + Path.DirectorySeparatorChar + "config.aci";
                // The saved configuration is the base for both the VM's new configuration and the
                // uuid map built below.
                if (!ReadVmCongfigInfo(strConfigpath, ref virtualMachineConfInfo))
                {
                    CLog.WriteLine("Get VirtualMachine config is failed!");
                    error = m_ErrorInfo.GetErrorCode();
                    goto end_restore;
                }

                // Zero keeps the backed-up value. Memory is given in bytes and stored in MB:
                // 4294967296 gives 4096.
                if (newCpus != 0 && newCpus != virtualMachineConfInfo.hardware.numCPU)
                {
                    virtualMachineConfInfo.hardware.numCPU = newCpus;
                }

                if (newMemorySize != 0 && newMemorySize / 1024 / 1024 != (int)virtualMachineConfInfo.hardware.memoryMB)
                {
                    virtualMachineConfInfo.hardware.memoryMB = (int)(newMemorySize / 1024 / 1024);
                }

                CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Restore VirtualMachine Configinfo of Bacuppoint!");
                // Free hosts need the .vmx file saved in the backup point: BuildResoreDevice
                // prepares vm's device list, then RecoveryCfg rewrites the first matching file for
                // it. Without such a file the restore fails with 4218.
                if (isFreeESXi) {                    
                    string[] files = new string[0];
                    try {
                        CLog.WriteLine("esxi is free!");
                        files = Directory.GetFiles(strBackupPath, "*.vmx");
                    } catch {
                        // Listing is tried again without the '\\?\' prefix when the prefixed path
                        // throws.
                        if (strBackupPath.StartsWith(@"\\?\"))
                        {
                            strBackupPath = strBackupPath.Substring(4);
                            files = Directory.GetFiles(strBackupPath, "*.vmx");
                        }
                    }
                    if (files.Length > 0) {
                        var exRet = vm.BuildResoreDevice(virtualMachineConfInfo);
                        if (!exRet)
                        {
                            m_ErrorInfo = vm.GetErrorInfo();
                            error = m_ErrorInfo.GetErrorCode();
                            m_ErrorInfo.m_strErrorInfo = "[CO:RestoreVirtual]" + m_ErrorInfo.m_strErrorInfo;
                            goto end_restore;
                        }

                        var rcRet = RecoveryCfg(vm, files[0]);
                        if (rcRet.GetErrorCode() != emErrorCode.ERROR_GENERAL_SUCCESS)
                        {
                            m_ErrorInfo = rcRet;
                            error = m_ErrorInfo.GetErrorCode();
                            goto end_restore;
                        }
                    }else
                    {
                        m_ErrorInfo = new CErrorInfo();
                        m_ErrorInfo.SetErrorInfo(4218, 0, "restore config failed: can not find the vm config file in backup dir.");
                        error = m_ErrorInfo.GetErrorCode();
                        goto end_restore;
                    }
                }
                else if (!vm.RestoreVmConfig(virtualMachineConfInfo, null))
                {
                    // Other hosts apply the saved configuration through the API; failure copies
                    // the VM's error info.
                    m_ErrorInfo = vm.GetErrorInfo();
                    error = m_ErrorInfo.GetErrorCode();
                    goto end_restore;
                }
                // Maps each disk file name in the backed-up configuration to that disk's uuid;
                // Hashtable.Add throws if two disks share a file name.
                Hashtable datastoreToNewDiskName = new Hashtable();
                foreach (Vim25Api.VirtualDevice device in virtualMachineConfInfo.hardware.device)
                {
                    if (device.GetType() == typeof(Vim25Api.VirtualDisk))
                    {
                        Vim25Api.VirtualDisk disk = (Vim25Api.VirtualDisk)device;
                        Vim25Api.VirtualDiskFlatVer2BackingInfo diskBackingInfo = (Vim25Api.VirtualDiskFlatVer2BackingInfo)disk.backing;
                        datastoreToNewDiskName.Add(diskBackingInfo.fileName, diskBackingInfo.uuid);
                    }
                }

                ////////////Build Restore Disk Info/////
                CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Get Disks Info of Bacuppoint!");
                Vim25Api.VirtualDevice[] device_1 = new Vim25Api.VirtualDevice[0];
                try {
                    // Reads the VM's current device list, asking again while the property set
                    // comes back empty; an exception is logged and rethrown to the caller.
                    for (int i = 0; i <= 3; )
                        {
                            Vim25Api.ObjectContent[] contents = m_svrUtil.GetObjectProperties(null, vm.GetSelf(), new string[] { "config.hardware.device" });
                            Vim25Api.ObjectContent content = contents[0];
                            Vim25Api.DynamicProperty[] dynaProps = content.propSet;
                            if (0 == dynaProps.Length)
                            {
                                ++i;
                                CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": dev array length is zero." + i.ToString());
                               if(i > 3)
                                    device_1 = (Vim25Api.VirtualDevice[])dynaProps[0].val;
                            }
                            else
                            {
                                device_1 = (Vim25Api.VirtualDevice[])dynaProps[0].val;
                                break;
                            }
                        }
                } catch(Exception exD) {
                    CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Get Disks Info of Bacuppoint failed:" + exD.Message);
                    throw exD;
                }
                ArrayList newDeviceArray = new ArrayList();
                // With an explicit disk list, each requested uuid is matched against the VM's
                // current disks, and index follows the position in listDisks.
                if ((listDisks != null) && (listDisks.Count != 0))
                {
                    ArrayList deviceArray = new ArrayList();
                    foreach (Vim25Api.VirtualDevice dev in device_1)
                    {
                        if (dev.GetType() == typeof(Vim25Api.VirtualDisk))
                        {
                            deviceArray.Add(dev);
                        }
                    }
                    int count = 0;
                    foreach(RESTORE_DISK lDisk in listDisks)
                    {                        
                        RESTORE_DISK_PARAM diskParam = new RESTORE_DISK_PARAM();                        
                        foreach (Vim25Api.VirtualDevice dev in deviceArray)
                        {
                            Vim25Api.VirtualDiskFlatVer2BackingInfo diskBackingInfo = (Vim25Api.VirtualDiskFlatVer2BackingInfo)dev.backing;
                            if (lDisk.strUUid == diskBackingInfo.uuid)
                            {
                                diskParam.uuid = diskBackingInfo.uuid;
                                diskParam.filename = diskBackingInfo.fileName;
                                diskParam.index = count;
                                diskParam.total_sectors = ((Vim25Api.VirtualDisk)dev).capacityInBytes / 512;
                                // Adapter type defaults to BUSLOGIC_CONTROLLER and becomes IDE
                                // when the requested disk's iChannel is 1; disk type and hardware
                                // version are fixed values.
                                diskParam.adapterType = (int)AdapterType.BUSLOGIC_CONTROLLER;
                                if (lDisk.iChannel == 1)
                                {
                                    diskParam.adapterType = (int)AdapterType.IDE;
                                }
                                diskParam.diskType = (int)DiskType.MONOLITHIC_FLAT;
                                diskParam.hwVersion = (int)HWVersion.VMWARE_7;
                                diskParam.newuuid = lDisk.strUUid;
                                // A disk whose file is not on the target datastore gets a new name
                                // from the datastore URI and uuid, so 'ds-uri/' and 'abc' give
                                // 'ds-uri/abc.vmdk'; a disk already there keeps its file name.
                                if (-1 == diskBackingInfo.fileName.IndexOf(lDisk.strDataStoreUri))
                                {
                                    diskParam.newfilename = lDisk.strDataStoreUri + lDisk.strUUid + ".vmdk";
                                }
                                else
                                {
                                    diskParam.newfilename = diskBackingInfo.fileName;
                                }
                                break;
                            }
                        }
                        newDeviceArray.Add(diskParam);
                        count++;
                    }
                }
                else
                {
                    // Without a list, every non-independent disk of the VM is restored in device
                    // order; the source uuid comes from the backed-up configuration when that file
                    // name was in it, else it is the disk's current uuid.
                    int iDiskCont = 0;
                    foreach (Vim25Api.VirtualDevice dev in device_1)
                    {
                        if (dev.GetType() == typeof(Vim25Api.VirtualDisk))
                        {
                            Vim25Api.VirtualDisk disk = (Vim25Api.VirtualDisk)dev;
                            Vim25Api.VirtualDiskFlatVer2BackingInfo info = (Vim25Api.VirtualDiskFlatVer2BackingInfo)dev.backing;
                            if (info.diskMode.Equals("independent_persistent") || info.diskMode.Equals("independent_nonpersistent")) {
                                continue;
                            }
                            RESTORE_DISK_PARAM diskParam = new RESTORE_DISK_PARAM();
                            if (!datastoreToNewDiskName.ContainsKey(info.fileName))
                            {
                                diskParam.uuid = info.uuid;
                            }
                            else
                            {
                                diskParam.uuid = (string)datastoreToNewDiskName[info.fileName];
                            }
                            diskParam.filename = info.fileName;
                            diskParam.index = iDiskCont;
                            diskParam.total_sectors = disk.capacityInBytes / 512;
                            diskParam.adapterType = (int)AdapterType.BUSLOGIC_CONTROLLER;
                            diskParam.diskType = (int)DiskType.MONOLITHIC_FLAT;
                            diskParam.hwVersion = (int)HWVersion.VMWARE_7;
                            diskParam.newuuid = info.uuid;
                            diskParam.newfilename = info.fileName;
                            newDeviceArray.Add(diskParam);

                            iDiskCont++;
                        }
                    }
                }
                // Two steps of 5 bring progress to 10 before the copy; a cancel seen between them
                // skips the copy.
                m_iProgress += 5;
                if (m_callBack != null)
                {
                    m_callBack.SetTaskItemCompletedSize(m_iTaskId, vm.GetUUid(), (long)m_iProgress);
                }

                ////////////Restore Disks/////
                if (m_status == (int)emTaskStat.emTS_Cancelling)
                {
                    error = emErrorCode.ERROR_DOING_CANNEL_TASK;
                }
                else
                {
                    m_iProgress += 5;
                    if (m_callBack != null)
                    {
                        m_callBack.SetTaskItemCompletedSize(m_iTaskId, vm.GetUUid(), (long)m_iProgress);
                    }
                    if (listVerPaths.Count != 0)
                    {
                        int iPath = 0;
                        foreach (string path in listVerPaths)
                        {
                            CLog.WriteLine("The Hostory BackupPoint" + iPath + ": " + path);
                            iPath++;
                        }
                    }

                    ////////////Build Restore Disks Argusment/////
                    CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Build Restore Disks Argusment!");
                    EXECUTE_PARAM param = new EXECUTE_PARAM();
                    // Mode 2 asks the engine for a restore from the listed backup points, each
                    // passed with a trailing separator.
                    param = GetRestoreArgusment(2, vm.GetVmMorValue(), strThumbprint, listVerPaths, newDeviceArray);
                    param.strbackupUser = strUserName;
                    param.strbackupPW = strPW;

                    // Worker thread: maps its log id, reconnects the share, runs the engine, then
                    // writes the 'rec' marker for strBackupPath and disconnects.
                    Thread threadRestore = new Thread((obj) =>
                    {
                        try
                        {
                            MappingID();
                            if (strNasPath != "")
                            {
                                ConnectRemotePath(strNasPath, strUserName, strPW);
                            }
                            CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Restore Disks!");
                            error = m_wrapprer.Execute(param, strNasPath);
                            if (error != emErrorCode.ERROR_GENERAL_SUCCESS)
                            {
                                m_ErrorInfo.SetErrorInfo(m_wrapprer.GetErrorCode(), m_wrapprer.GetHResult(), m_wrapprer.GetErrorInfo());
                                CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Restore Disks faild, Code :" + m_wrapprer.GetErrorCode() + "WinCode :" + m_wrapprer.GetHResult() + "; Message: " + m_wrapprer.GetErrorInfo());
                            }
                        }
                        catch (Exception e)
                        {
                            error = emErrorCode.ERROR_RESTORE_DISK;
                            string strPError = "Type :" + e.GetType().ToString() + "; Message: " + e.Message.ToString();
                            m_ErrorInfo.SetErrorInfo(error, e.HResult, strPError);
                            CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Restore disks faild, " + strPError);
                        }
                        // The marker is written whether or not the copy succeeded, so the next
                        // backup whose destination shares this parent folder runs full.
                        SaveRecoreFlag(strBackupPath);
                        if (strNasPath != "")
                        {
                            DisConnectRemotePath(strNasPath);
                        }
                    });
                    threadRestore.Start();
                    // Same 2-second poll as backup with 10 + p * 90 / 100, but the completed-size
                    // report sends the engine's value p as it is.
                    while (!threadRestore.Join(2000))
                    {
                        int tmpprogress = m_wrapprer.GetProgress();
                        if (tmpprogress > 0)
                        {
                            if (m_iProgress < 10 + tmpprogress * 90 / 100)
                            {
                                m_iProgress = 10 + tmpprogress * 90 / 100;
                            }
                        }
                        if (m_callBack != null)
                        {
                            m_callBack.SetTaskItemCompletedSize(m_iTaskId, vm.GetUUid(), (long)tmpprogress);
                        }
                    }

                 
                    if (error != emErrorCode.ERROR_GENERAL_SUCCESS)
                    {
                        // On a free host a failed copy uploads the configuration saved before
                        // RecoveryCfg's upload, and deletes that saved copy only if the upload
                        // succeeds.
                        if (isFreeESXi) {
                            if (!string.IsNullOrEmpty(bakCfgFile) && File.Exists(bakCfgFile))
                            {
                                if (RestoreConfigFile(vm, bakCfgFile).GetErrorCode() == emErrorCode.ERROR_GENERAL_SUCCESS && File.Exists(bakCfgFile)) File.Delete(bakCfgFile);
                            }
                        }
                        CLog.WriteLine("Restore VirtualMachine is failed!");
                    }
                    else
                    {
                        // Success discards the saved configuration, then reports 99 and the
                        // engine's byte total.
                        if (isFreeESXi && File.Exists(bakCfgFile)) File.Delete(bakCfgFile);

                        m_iProgress = 99;
                        if (m_callBack != null)
                        {
                            m_callBack.SetTaskItemCompletedSize(m_iTaskId, vm.GetUUid(), (long)m_iProgress);
                        }

                        m_taskTotalsize = (long)m_wrapprer.GetTaskTotalSize();
                        if (m_callBack != null)
                        {
                            m_callBack.SetTaskItemTotalSize(m_iTaskId, vm.GetUUid(), m_taskTotalsize);
                        }
                    }
                }
            }
        // Every path ends here: progress 100, Finished, and a result taken from error with
        // m_ErrorInfo's code and text.
        end_restore:
            m_iProgress = 100;
            if (m_callBack != null)
            {
                m_callBack.SetTaskItemCompletedSize(m_iTaskId, vm.GetUUid(), (long)m_iProgress);
                m_callBack.SetTaskItemStat(m_iTaskId, vm.GetUUid(), RPC.CMN.emTaskStat.emTS_Finished);
                m_callBack.SetTaskItemResult(m_iTaskId, vm.GetUUid(), (error == emErrorCode.ERROR_GENERAL_SUCCESS) ? emTaskResult.emTRes_Success : emTaskResult.emTRes_Failed, m_ErrorInfo.GetErrorCode(), m_ErrorInfo.GetErrorInfo());
            }

            if (strNasPath != "")
            {
                DisConnectRemotePath(strNasPath);
            }

            CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Restore end!");
            return error;
        }

        private CErrorInfo RestoreConfigFile(CVirtualMachine vm,string bakCfgFile) {
            // Uploads the given local configuration file to the VM through a web login; returns
            // success, 5003 with the client's message, or the usual ping-based login codes.
            CErrorInfo errorInfo = new CErrorInfo();
            string _serverIp = m_svrUtil.GetIpAddr();
            string _serverUser = m_svrUtil.GetUserName();
            string _serverPwd = m_svrUtil.GetPassword();
            Tuple<bool, string, VMHelper.IAmEsxiWeb> webR = VMHelper.AmEsxiWeb.Login("https://" + _serverIp, _serverUser, _serverPwd);
            if (!webR.Item1)
            {
                CLog.WriteLine("login esxi failed:" + webR.Item2);
                if (VMHelper.AmPing.Ping(_serverIp))
                    errorInfo.SetErrorInfo(emErrorCode.ERROR_BACKUP_FAILDCONNECTSSH, 1, "login web failed:" + webR.Item2);
                else
                    errorInfo.SetErrorInfo(emErrorCode.ERROR_BACKUP_ESXI_DISCONNECT, 1, "login web failed:" + webR.Item2);
            }
            else
            {
                var sret = webR.Item3.UploadConfig(vm.GetSelf().Value, vm.m_strName,bakCfgFile);
                if (sret.Item1 == 0)
                {
                    errorInfo.SetErrorInfo(emErrorCode.ERROR_GENERAL_SUCCESS, 0, "");
                }
                else
                {
                    errorInfo.SetErrorInfo(5003, 1, "restore vm cfg failed :" + sret.Item2);
                    CLog.WriteLine("restore vm cfg failed :" + sret.Item2);
                }
            }
            return errorInfo;
        }

        private CErrorInfo RecoveryCfg(CVirtualMachine vm ,string cfgFileName)
        {            
            // Rewrites a copy of the backed-up .vmx for the devices in vm.restoreDevices, adds new
            // disks through the web client, saves the VM's current configuration to a '.bak' file
            // for rollback and uploads the rewritten one. Working files sit in the application
            // folder and the finally block removes them.
            string temp = "";
            string temp2 = "";
            CErrorInfo erro = new CErrorInfo();
            try
            {
                string fname = Path.GetFileName(cfgFileName);
                temp = AppDomain.CurrentDomain.BaseDirectory + fname + ".tmp";
                temp2 = AppDomain.CurrentDomain.BaseDirectory + fname;

                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
                // The source file is only read; edits happen on '<name>.tmp' in the application
                // folder, replaced first if it exists.
                File.Copy(cfgFileName, temp);

                List<string> fileContent = File.ReadAllLines(temp).ToList();

                List<CvDevice> toDisksNewOrReName = vm.restoreDevices.Where(d => d.FileName != d.FileNameNew || d.IsNew).ToList();

                foreach (var onDisk in vm.restoreDevices)
                {
                    if (onDisk.IsNew)
                    {                        
                        // Each line is added only when no existing line equals it ignoring case:
                        // for a new disk with prefix 'scsi0:1' that means scsi0:1.present =
                        // "TRUE", its deviceType, its fileName, an empty redo and ctkEnabled set
                        // to TRUE.
                        string fileItem = onDisk.DiskPrefix+ ".present = \"TRUE\"";
                        if(string.IsNullOrEmpty(fileContent.Find(l => l.ToLower() == fileItem.ToLower()))) fileContent.Add(fileItem);

                        fileItem = onDisk.DiskPrefix + ".deviceType = \"" + onDisk.DeviceType + "\"";
                        if (string.IsNullOrEmpty(fileContent.Find(l => l.ToLower() == fileItem.ToLower()))) fileContent.Add(fileItem);

                        bool pRes = false;
                        for (var i = 0; i < fileContent.Count; i++)
                        {
                            // The fileName value keeps only the part after the last '/': '[ds1]
                            // vm/vm_1.vmdk' gives scsi0:1.fileName = "vm_1.vmdk". It replaces the
                            // first line starting with that key, or is appended when there is
                            // none.
                            if(fileContent[i].StartsWith(onDisk.DiskPrefix + ".fileName"))
                            {
                                fileContent[i] = onDisk.DiskPrefix + ".fileName = \"" + onDisk.FileName.Substring(onDisk.FileName.LastIndexOf("/") + 1) + "\"";
                                pRes = true;
                                break;
                            }
                        }
                        if (!pRes)
                        {
                            fileItem = onDisk.DiskPrefix + ".fileName = \"" + onDisk.FileName.Substring(onDisk.FileName.LastIndexOf("/") + 1) + "\"";
                            fileContent.Add(fileItem);
                        }

                        fileItem = onDisk.DiskPrefix + ".redo = \"\"";
                        if (string.IsNullOrEmpty(fileContent.Find(l => l.ToLower() == fileItem.ToLower()))) fileContent.Add(fileItem);
                        fileItem = onDisk.DiskPrefix + ".ctkEnabled = \"TRUE\"";
                        if (string.IsNullOrEmpty(fileContent.Find(l => l.ToLower() == fileItem.ToLower()))) fileContent.Add(fileItem);
                    }
                    else {
                        // Existing disks only have their fileName line rewritten, and nothing is
                        // added when the line is missing.
                        for (var i = 0; i < fileContent.Count; i++)
                        {
                            if (fileContent[i].StartsWith(onDisk.DiskPrefix + ".fileName"))
                            {
                                fileContent[i] = onDisk.DiskPrefix + ".fileName = \"" + onDisk.FileName.Substring(onDisk.FileName.LastIndexOf("/") + 1) + "\"";                                
                                break;
                            }
                        }
                    }                    
                }

                // The result is written as UTF-8 to '<name>' in the application folder;
                // StreamWriter with Encoding.UTF8 starts the file with a byte order mark.
                StreamWriter writer = new StreamWriter(temp2, false, Encoding.UTF8);
                foreach (string line in fileContent)
                {
                    writer.WriteLine(line);
                }
                writer.Close();
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }

                string serverIp = m_svrUtil.GetIpAddr();
                string serverUser = m_svrUtil.GetUserName();
                string serverPwd = m_svrUtil.GetPassword();
                Tuple<bool, string, VMHelper.IAmEsxiWeb> webR = VMHelper.AmEsxiWeb.Login("https://" + serverIp, serverUser, serverPwd);
                if (!webR.Item1)
                {
                    CLog.WriteLine("recCfg:login esxi failed:" + webR.Item2);
                    if (VMHelper.AmPing.Ping(serverIp))
                        erro.SetErrorInfo(emErrorCode.ERROR_BACKUP_FAILDCONNECTSSH, 1, "login web failed:" + webR.Item2);
                    else
                        erro.SetErrorInfo(emErrorCode.ERROR_BACKUP_ESXI_DISCONNECT, 1, "login web failed:" + webR.Item2);
                }
                else
                {
                    // New disks are added before the configuration upload, each with its
                    // controller's virtualDev taken from the rewritten lines: scsi0.virtualDev =
                    // "lsilogic" gives lsilogic. A failed add returns 4269 without uploading
                    // anything.
                    if (vm.restoreDevices.Exists(d => d.IsNew))
                    {
                        var addOp = new VMHelper.OpContext
                        {
                            VmId = vm.GetSelf().Value,
                            VmName = vm.m_strName
                        };
                        foreach (var newDisk in vm.restoreDevices)
                        {
                            if (!newDisk.IsNew)
                            {
                                continue;
                            }
                            var sd = new VMHelper.SShDevice()
                            {
                                BusNumber = newDisk.BusNumber,
                                ControllerType = newDisk.ControllerType,
                                DataStore = newDisk.DataStore,
                                DeviceType = newDisk.DeviceType,
                                DiskFormat = newDisk.DiskFormat,
                                DiskName = newDisk.DiskName,
                                DiskSize = newDisk.DiskSize,
                                FileName = newDisk.FileName,
                                FileNameNew = newDisk.FileNameNew,
                                IsNew = newDisk.IsNew,
                                Key = newDisk.Key,
                                UnitNumber = newDisk.UnitNumber,
                                virtualDev = newDisk.virtualDev,
                                DiskType = newDisk.DiskType,
                            };
                            addOp.Devices.Add(sd);

                            var vcv = fileContent.Find(l => l.StartsWith(sd.CtrlPrefix + ".virtualDev"));
                            if (vcv != null)
                            {
                                sd.virtualDev = vcv.Substring(vcv.IndexOf("=") + 1).Replace("\"", "").Trim();
                            }
                        }
                        var addRet = webR.Item3.AddDisk(addOp);
                        if (addRet.Item1 != 0)
                        {
                            erro.SetErrorInfo(4269, 1, "recCfg:add disk failed :" + addRet.Item2);
                            CLog.WriteLine("recCfg:add disk failed :" + addRet.Item2);
                            return erro;
                        }
                    }

                    // The current configuration is downloaded to '<name>.bak' and bakCfgFile is
                    // set before uploading, so RestoreExistVirtualMachine can upload it back if
                    // the disk copy fails; the download result is not checked.
                    string bakFile = AppDomain.CurrentDomain.BaseDirectory + fname + ".bak";
                    if (File.Exists(bakFile)) File.Delete(bakFile);
                    webR.Item3.DownloadConfig(vm.GetVmMorValue(), vm.m_strName, bakFile);
                    bakCfgFile = bakFile;

                    // The upload result decides the return value: 0 is success, anything else
                    // gives 4269 with the client's message.
                    var uploadRet = webR.Item3.UploadConfig(vm.GetVmMorValue(), vm.m_strName, temp2);
                    if (uploadRet.Item1 == 0)
                    {
                        erro.SetErrorInfo(emErrorCode.ERROR_GENERAL_SUCCESS, 0, "");
                    }
                    else
                    {
                        erro.SetErrorInfo(4269, 1, "recCfg:upload cfg failed :" + uploadRet.Item2);
                        CLog.WriteLine("recCfg:upload cfg failed :" + uploadRet.Item2);
                    }
                }

                if (File.Exists(temp2))
                {
                    File.Delete(temp2);
                }
            }
            catch (Exception e)
            {
                // Any exception gives 4269 with its message; the finally block still removes both
                // working files.
                erro.SetErrorInfo(4269, 1, "recCfg:recovery cfg failed :" +  e.Message);
            }
            finally {
                if (!string.IsNullOrEmpty(temp2) && File.Exists(temp2))
                {
                    File.Delete(temp2);
                }
                if (!string.IsNullOrEmpty(temp) && File.Exists(temp))
                {
                    File.Delete(temp);
                }
            }
            return erro;
        }

        private CErrorInfo CloseVmBySSH(string vmid, string m_strName)
        {
            // Powers the VM off through the web client; a nonzero Item1 gives
            // ERROR_BACKUP_POWEROFF with the client's message, and login failure the usual
            // ping-based codes.
            CErrorInfo erro = new CErrorInfo();
            string serverIp = m_svrUtil.GetIpAddr();
            string serverUser = m_svrUtil.GetUserName();
            string serverPwd = m_svrUtil.GetPassword();
            Tuple<bool, string, VMHelper.IAmEsxiWeb> webR = VMHelper.AmEsxiWeb.Login("https://" + serverIp, serverUser, serverPwd);
            if (!webR.Item1)
            {
                CLog.WriteLine("login esxi failed:" + webR.Item2);
                if (VMHelper.AmPing.Ping(serverIp))
                    erro.SetErrorInfo(emErrorCode.ERROR_BACKUP_FAILDCONNECTSSH, 1, "login web failed:" + webR.Item2);
                else
                    erro.SetErrorInfo(emErrorCode.ERROR_BACKUP_ESXI_DISCONNECT, 1, "login web failed:" + webR.Item2);
            }
            else
            {                
                var cret = webR.Item3.CloseVM(vmid,m_strName);
                if (cret.Item1 == 0)
                {
                    erro.SetErrorInfo(emErrorCode.ERROR_GENERAL_SUCCESS, 0, "");
                }
                else {
                    erro.SetErrorInfo(emErrorCode.ERROR_BACKUP_POWEROFF, 1, "close vm failed :" + cret.Item2);
                    CLog.WriteLine("close vm failed :" + cret.Item2);
                }
            }
            return erro;
        }

        /// <summary>
        /// 新建虚拟机并恢复
        /// </summary>
        /// <param name="vExsi">ESXI虚拟机对象</param>
        /// <param name="strThumbprint">用于验证vCenter/ESXi 服务器的指纹</param>
        /// <param name="strDatestoreName">数据库名称</param>
        /// <param name="strBackupPath">备份点路径</param>
        /// <param name="listVerPath">备份版本号列表</param>
        /// <param name="listDisks">磁盘列表</param>
        /// <param name="newCpus">新cpu个数</param>
        /// <param name="newMemorySize">新内存值</param>
        /// <param name="strUserName">登录用户名</param>
        /// <param name="strPW">登录用户密码</param>
        /// <returns>0:成功,other:错误码</returns>
        public int RestoreNewVirtualMachine(CvExsi vExsi, string strThumbprint, string strSubUuid, string strNewVmName, string strDatestoreName, string strBackupPath,
                             List<string> listVerPaths, List<RESTORE_DISK> listDisks, int newCpus, long newMemorySize,
                             string strUserName, string strPW)
        {
            // Creates a new VM from the saved configuration and restores disk data into it; on
            // free hosts a failed API creation falls back to CreateVMBySSH with the backed-up
            // .vmx. Reports go under strSubUuid, and any failure after the VM exists removes it
            // again at end_restore.
            MappingID();
            bool isFree = vExsi.m_bFree;
            int nError = emErrorCode.ERROR_GENERAL_SUCCESS;
            m_svrUtil.StartTask();

            string strNasPath = "";
            CVirtualMachine vm = null;
            string strLckFileLocalPath = "";

            if (m_callBack != null)
            {
                m_callBack.SetTaskItemStat(m_iTaskId, strSubUuid, RPC.CMN.emTaskStat.emTS_Running);
                m_callBack.SetTaskItemTotalSize(m_iTaskId, strSubUuid, 100);
            }

            m_wrapprer = new CVDDkOperater(strNewVmName);
            CLog.WriteLine("ESXi Server is Free License? " + isFree);

            CLog.WriteLine("VirtualMachine Name " + strNewVmName + ": Start Restore!");
            ////////////Connect nas backup path/////
            CLog.WriteLine("VirtualMachine Name " + strNewVmName + ": Connect Remote Path!");
            // Same share handling as RestoreExistVirtualMachine: a double-backslash path is
            // connected and remembered for the worker and the final disconnect.
            if (strBackupPath[0] == '\\' && strBackupPath[1] == '\\')
            {
                if (ConnectRemotePath(strBackupPath, strUserName, strPW) != emErrorCode.ERROR_GENERAL_SUCCESS)
                {
                    nError = m_ErrorInfo.GetErrorCode();
                    goto end_restore;
                }
                strNasPath = strBackupPath;
            }
            strBackupPath = NormalPathToPrefixPath(strBackupPath);

            for (int i = 0; i < listVerPaths.Count; ++i)
            {
                listVerPaths[i] = NormalPathToPrefixPath(listVerPaths[i]);
            }
            Vim25Api.VirtualMachineConfigInfo virtualMachineConfInfo = null;
            ArrayList VmDisks = new ArrayList();

            ////////////Get VirtualMachine CongfigInfo of Backup/////
            CLog.WriteLine("VirtualMachine Name " + strNewVmName + ": Get VirtualMachine Configinfo of Bacuppoint!");
            string strConfigpath = strBackupPath + Path.DirectorySeparatorChar + "config.aci";
            string strNvram = strBackupPath + Path.DirectorySeparatorChar + "nvram.aci";
            if (!ReadVmCongfigInfo(strConfigpath, ref virtualMachineConfInfo))
            {
                CLog.WriteLine("Get VirtualMachine config is failed!");
                nError = m_ErrorInfo.GetErrorCode();
                goto end_restore;
            }

            ////////////Build new Disks path of Datastore/////
            CLog.WriteLine("VirtualMachine Name " + strNewVmName + ": Build new Disks path from Datestore Name");
            // With no datastore given, the first datastore URL in the saved configuration is used
            // with one trailing '\' or '/' removed, so 'ds-url/' gives 'ds-url'.
            if (String.IsNullOrEmpty(strDatestoreName))
            {
                if (virtualMachineConfInfo.datastoreUrl.Length != 0)
                {
                    strDatestoreName = virtualMachineConfInfo.datastoreUrl[0].url;
                    if (strDatestoreName.Substring(strDatestoreName.Length - 1, 1).Equals("\\") || strDatestoreName.Substring(strDatestoreName.Length - 1, 1).Equals("/"))
                    {
                        strDatestoreName = strDatestoreName.Substring(0, strDatestoreName.Length - 1);
                    }
                }
                else
                {
                    foreach (Vim25Api.VirtualDevice device in virtualMachineConfInfo.hardware.device)
                    {
                        if (device.GetType() == typeof(Vim25Api.VirtualDisk))
                        {
                            Vim25Api.VirtualDisk disk = (Vim25Api.VirtualDisk)device;
                         }
                    }                   
                }
            }

            ////////////Create Snapshot for vm/////
            if ((int)emTaskStat.emTS_Cancelling == m_status)
            {
                nError = emErrorCode.ERROR_DOING_CANNEL_TASK;
            }
            else
            {
                CLog.WriteLine("VirtualMachine Name " + strNewVmName + ": Create new vitrualmachine");
                System.Collections.Hashtable diskToNewFilenameMap = new Hashtable();
                // CreateNewVirtualMachine sets vm and fills diskToNewFilenameMap; the loop below
                // looks the map up by the new VM's disk file names and reads VirtualDisk objects
                // from it.
                nError = vExsi.CreateNewVirtualMachine(virtualMachineConfInfo, strNewVmName, strDatestoreName, null, listDisks, newCpus,newMemorySize, ref diskToNewFilenameMap, ref vm,null,null);
                CLog.WriteLine("nError:"+nError+",isFree?"+(isFree?"true":"false"));
                if (nError != emErrorCode.ERROR_GENERAL_SUCCESS)
                {
                    // On free hosts creation falls back to CreateVMBySSH with the first .vmx in
                    // the backup point and vExsi.RestoreContext; no .vmx gives
                    // ERROR_CREATE_VIRTUAL_FAILD.
                    if (isFree)
                    {
                        CLog.WriteLine("    isFree,path:" + strBackupPath);
                        var path = strBackupPath;
                        string[] files = new string[0];
                        try { files = Directory.GetFiles(path, "*.vmx"); } catch { if (strBackupPath.StartsWith(@"\\?\")) { path = strBackupPath.Substring(4); files = Directory.GetFiles(path, "*.vmx"); } }
                        if (files.Length > 0)
                        {
                            var rerr = CreateVMBySSH(vExsi, strNewVmName, vExsi.RestoreContext, ref vm, files[0]);
                            if (rerr.GetErrorCode() != 0)
                            {
                                m_ErrorInfo = rerr;
                                CLog.WriteLine("Get VirtualMachine config is failed!");
                                goto end_restore;
                            }
                            else
                            {
                                // A successful fallback clears both the result code and
                                // m_ErrorInfo, so the restore continues as if the API creation had
                                // worked.
                                nError = emErrorCode.ERROR_GENERAL_SUCCESS;
                                m_ErrorInfo.SetErrorInfo(0, 0, "");
                            }
                        }else
                        {
                            CLog.WriteLine("    cfg not found.");
                            nError = emErrorCode.ERROR_CREATE_VIRTUAL_FAILD;
                            m_ErrorInfo.SetErrorInfo(nError, 1, "Not support restore from paid version to free version,Can not found ori config file in backup dir.");
                            CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                            goto end_restore;
                        }
                    }
                    else
                    {
                        m_ErrorInfo = vExsi.GetErrorInfo();
                        m_ErrorInfo.m_strErrorInfo = "[CO:RestoreNewVm]" + m_ErrorInfo.m_strErrorInfo;
                        CLog.WriteLine("Get VirtualMachine config is failed!");
                        goto end_restore;
                    }                    
                }

                // The new VM's configuration is read back for its .vmx path, used for the nvram
                // upload, and for its disk list.
                Vim25Api.ObjectContent[] contents = m_svrUtil.GetObjectProperties(null, vm.GetSelf(), new string[] { "config" });
                Vim25Api.ObjectContent content = contents[0];
                Vim25Api.DynamicProperty[] dynaProps = content.propSet;
                Vim25Api.VirtualMachineConfigInfo new_vInfo = (Vim25Api.VirtualMachineConfigInfo)dynaProps[0].val;

                //Create new restore nvram file on 'BACKUP_ERROR_CODE::'-2-
                RestoreExistVmNvram(strNvram, new_vInfo.files.vmPathName, vExsi);

                // The nvram result is not checked; a failure only leaves 4254 in m_ErrorInfo.
                m_iProgress += 5;
                if (m_callBack != null)
                {
                    m_callBack.SetTaskItemCompletedSize(m_iTaskId, strSubUuid, (long)m_iProgress);
                }

                ////////////Get Disks info of Backuppoint/////
                CLog.WriteLine("VirtualMachine Name " + strNewVmName + ": Get Disks info of Backuppoint");
                Vim25Api.VirtualDevice[] devices = new_vInfo.hardware.device;
                int count = 0;
                // Pairs each disk of the new VM with the disk from the map: uuid and filename come
                // from the mapped disk, newuuid and newfilename from the new VM's disk. Disks
                // missing from the map are skipped and get no index.
                foreach (Vim25Api.VirtualDevice device in devices)
                {
                    if (device.GetType() == typeof(Vim25Api.VirtualDisk))
                    {
                        RESTORE_DISK_PARAM diskParam = new RESTORE_DISK_PARAM();
                        Vim25Api.VirtualDiskFlatVer2BackingInfo bk = (Vim25Api.VirtualDiskFlatVer2BackingInfo)device.backing;
                        Vim25Api.VirtualDisk dk = (Vim25Api.VirtualDisk)diskToNewFilenameMap[bk.fileName];
                        if (null == dk)
                        {
                            continue;
                        }
                        Vim25Api.VirtualDiskFlatVer2BackingInfo dbk = (Vim25Api.VirtualDiskFlatVer2BackingInfo)dk.backing;

                        diskParam.uuid = dbk.uuid;
                        diskParam.filename = dbk.fileName;
                        diskParam.index = count;
                        diskParam.total_sectors = ((Vim25Api.VirtualDisk)device).capacityInBytes / 512;
                        diskParam.adapterType = (int)AdapterType.BUSLOGIC_CONTROLLER;
                        diskParam.diskType = (int)DiskType.MONOLITHIC_FLAT;
                        diskParam.hwVersion = (int)HWVersion.VMWARE_7;

                        diskParam.newuuid = bk.uuid;
                        diskParam.newfilename = bk.fileName;

                        VmDisks.Add(diskParam);
                        count++;
                    }
                }
                CLog.WriteLine("newVM Disk cnt:" + VmDisks.Count);

                m_iProgress += 5;
                if (m_callBack != null)
                {
                    m_callBack.SetTaskItemCompletedSize(m_iTaskId, strSubUuid, (long)m_iProgress);
                }
                ////////////Restore Disks/////
                if ((int)emTaskStat.emTS_Cancelling == m_status)
                {
                    // A cancel here sets a non-success code, so end_restore removes the new VM.
                    nError = emErrorCode.ERROR_DOING_CANNEL_TASK;
                }
                else
                {
                    ////////////Build Restore Disks Argusment/////
                    CLog.WriteLine("VirtualMachine Name " + strNewVmName + ": Build Restore Disks Argusment");
                    EXECUTE_PARAM param = new EXECUTE_PARAM();
                    param = GetRestoreArgusment(2, vm.GetVmMorValue(), strThumbprint, listVerPaths, VmDisks);
                    param.strbackupUser = strUserName;
                    param.strbackupPW = strPW;

                    // Same worker pattern as the existing-VM restore, but no 'rec' marker is
                    // written.
                    Thread threadRestore = new Thread((obj) =>
                    {
                        try
                        {
                            MappingID();
                            if (strNasPath != "")
                            {
                                ConnectRemotePath(strNasPath, strUserName, strPW);
                            }
                            CLog.WriteLine("VirtualMachine Name " + strNewVmName + ": Restore Disks!");
                            nError = m_wrapprer.Execute(param, strNasPath);
                            if (nError != emErrorCode.ERROR_GENERAL_SUCCESS)
                            {
                                m_ErrorInfo.SetErrorInfo(m_wrapprer.GetErrorCode(), m_wrapprer.GetHResult(), m_wrapprer.GetErrorInfo());
                                CLog.WriteLine("VirtualMachine Name " + strNewVmName + ": Restore Disks faild, Code :" + m_wrapprer.GetErrorCode() + "WinCode :" + m_wrapprer.GetHResult() + "; Message: " + m_wrapprer.GetErrorInfo());
                            }
                        }
                        catch (Exception e)
                        {
                            nError = emErrorCode.ERROR_RESTORE_DISK;
                            string strPError = "Type :" + e.GetType().ToString() + "; Message: " + e.Message.ToString();
                            m_ErrorInfo.SetErrorInfo(nError, e.HResult, strPError);
                            CLog.WriteLine("VirtualMachine Name " + strNewVmName + ": Restore Disks faild, " + strPError);
                        }
                        if (strNasPath != "")
                        {
                            DisConnectRemotePath(strNasPath);
                        }
                    });
                    threadRestore.Start();
                    while (!threadRestore.Join(2000))
                    {
                        int tmpprogress = m_wrapprer.GetProgress();
                        if (tmpprogress > 0)
                        {
                            if (m_iProgress < 10 + tmpprogress * 90 / 100)
                            {
                                m_iProgress = 10 + tmpprogress * 90 / 100;
                            }
                        }
                        if (m_callBack != null)
                        {
                            m_callBack.SetTaskItemCompletedSize(m_iTaskId, strSubUuid, (long)tmpprogress);
                        }
                    }

                    if (nError != emErrorCode.ERROR_GENERAL_SUCCESS)
                    {
                        CLog.WriteLine("Restore VirtualMachine is failed!");
                    }
                    else
                    {
                        m_iProgress = 99;
                        if (m_callBack != null)
                        {
                            m_callBack.SetTaskItemCompletedSize(m_iTaskId, strSubUuid, (long)m_iProgress);
                        }

                        m_taskTotalsize = (long)m_wrapprer.GetTaskTotalSize();
                        if (m_callBack != null)
                        {
                            m_callBack.SetTaskItemTotalSize(m_iTaskId, strSubUuid, m_taskTotalsize);
                        }
                    }
                }
            }
        // On any failure a created VM is removed, through the web client on free hosts and through
        // CvExsi otherwise; then the result is reported and the share released.
        end_restore:
            if (nError != emErrorCode.ERROR_GENERAL_SUCCESS)
            {
                if (vm != null) {                    
                    
                    if (isFree)
                    {
                        if(vm!=null) RemoveVirtualMachineBySSH(vExsi, vm.GetSelf());
                    }
                    else
                    {
                        vExsi.RemoveVirtualMachine(vm.GetSelf());
                    }
                }
            }
            if (!String.IsNullOrEmpty(strLckFileLocalPath)&&System.IO.Directory.Exists(strLckFileLocalPath))
                System.IO.Directory.Delete(strLckFileLocalPath);
            m_iProgress = 100;
            if (m_callBack != null)
            {
                m_callBack.SetTaskItemCompletedSize(m_iTaskId, strSubUuid, (long)m_iProgress);
                m_callBack.SetTaskItemStat(m_iTaskId, strSubUuid, RPC.CMN.emTaskStat.emTS_Finished);
                m_callBack.SetTaskItemResult(m_iTaskId, strSubUuid, (nError == emErrorCode.ERROR_GENERAL_SUCCESS) ? emTaskResult.emTRes_Success : emTaskResult.emTRes_Failed, m_ErrorInfo.GetErrorCode(), m_ErrorInfo.GetErrorInfo());
            }
            if (strNasPath != "")
            {
                DisConnectRemotePath(strNasPath);
            }
            CLog.WriteLine("VirtualMachine Name " + strNewVmName + ": Restore end!");
            return nError;
        }

        private CErrorInfo RemoveVirtualMachineBySSH(CvExsi vExsi, Vim25Api.ManagedObjectReference vmMor)
        {
            // Unlike the other web helpers, host and credentials come from vExsi's service; a
            // failed removal gives 5003 and logs the client's code.
            CErrorInfo erro = new CErrorInfo();
            string serverIp = vExsi.GetService().GetIpAddr();
            string serverUser = vExsi.GetService().GetUserName();
            string serverPwd = vExsi.GetService().GetPassword();
            Tuple<bool, string, VMHelper.IAmEsxiWeb> webR = VMHelper.AmEsxiWeb.Login("https://" + serverIp, serverUser, serverPwd);
            if (!webR.Item1)
            {
                CLog.WriteLine("login esxi failed:" + webR.Item2);
                if (VMHelper.AmPing.Ping(serverIp))
                    erro.SetErrorInfo(emErrorCode.ERROR_BACKUP_FAILDCONNECTSSH, 1, "login web failed:" + webR.Item2);
                else
                    erro.SetErrorInfo(emErrorCode.ERROR_BACKUP_ESXI_DISCONNECT, 1, "login web failed:" + webR.Item2);
            }
            else
            {                
                var cret = webR.Item3.RemoveVM(vmMor.Value);
                if (cret.Item1 == 0)
                {
                    erro.SetErrorInfo(emErrorCode.ERROR_GENERAL_SUCCESS, 0, "");
                }
                else
                {
                    erro.SetErrorInfo(5003, 1, "remove vm via web failed :" + cret.Item2);
                    CLog.WriteLine(string.Format("removeVm->inCode:{0},Error:{1}", cret.Item1, erro.GetErrorInfo()));
                }
            }
            return erro;
        }

        private CErrorInfo CreateVMBySSH(CvExsi vExsi, string m_strName, CvDeviceContext context, ref CVirtualMachine vMachine, string cfgFile)
        {            
            CErrorInfo erro = new CErrorInfo();
            // debugError records how far the method got, and the catch block puts it into the
            // message: '3' means the failure came after the devices were described and before the
            // create call returned.
            var debugError = "0";
            VMHelper.OpContext webOp = null;
            try
            {
                CLog.WriteLine("n:" + m_strName + ",cfg:" + cfgFile);
                var serverIp = vExsi.GetService().GetIpAddr();
                var serverUser = vExsi.GetService().GetUserName();
                var serverPwd = vExsi.GetService().GetPassword();
                var webR = VMHelper.AmEsxiWeb.Login("https://" + serverIp, serverUser, serverPwd);
                debugError = "1";
                if (!webR.Item1)
                {
                    CLog.WriteLine("login esxi failed:" + webR.Item2);
                    if (VMHelper.AmPing.Ping(serverIp))
                        erro.SetErrorInfo(emErrorCode.ERROR_BACKUP_FAILDCONNECTSSH, 1, "login web failed:" + webR.Item2);
                    else
                        erro.SetErrorInfo(emErrorCode.ERROR_BACKUP_ESXI_DISCONNECT, 1, "login web failed:" + webR.Item2);
                }
                else
                {
                    webOp = new VMHelper.OpContext
                    {
                        HostIpAddress = serverIp,
                        UserName = serverUser,
                        Password = serverPwd,

                        VmName = m_strName,
                        VmDir = m_strName
                    };

                    debugError = "2";

                    // The backed-up .vmx supplies the guestOS line and each controller's
                    // virtualDev; memory and CPU count come from the context, so Memory 4096 gives
                    // memSize = "4096", and ctkEnabled switches tracking on.
                    var vmVariables = System.IO.File.ReadAllLines(cfgFile).ToList();

                    debugError = "22";
                    var osDesc = vmVariables.Find(d => d.StartsWith("guestOS"));
                    if (!string.IsNullOrEmpty(osDesc))
                    {
                        webOp.DiskKeys.Add(osDesc);
                    }
                    webOp.DiskKeys.Add(string.Format("memSize = \"{0}\"", context.Memory));
                    webOp.DiskKeys.Add(string.Format("numvcpus = \"{0}\"", context.Cpus));
                    webOp.DiskKeys.Add("ctkEnabled = \"TRUE\"");
                    foreach (var d in context.Devices)
                    {
                        var sd = new VMHelper.SShDevice()
                        {
                            BusNumber = d.BusNumber,
                            ControllerType = d.ControllerType,
                            DataStore = d.DataStore,
                            DeviceType = d.DeviceType,
                            DiskFormat = d.DiskFormat,
                            DiskName = d.DiskName,
                            DiskSize = d.DiskSize,
                            FileName = d.FileName,
                            FileNameNew = d.FileNameNew,
                            IsNew = d.IsNew,
                            Key = d.Key,
                            UnitNumber = d.UnitNumber,
                            virtualDev = d.virtualDev,
                            DiskType = d.DiskType,
                        };
                        webOp.Devices.Add(sd);

                        var vcv = vmVariables.Find(l => l.StartsWith(sd.CtrlPrefix + ".virtualDev"));
                        if (vcv != null)
                        {                            
                            sd.virtualDev = vcv.Substring(vcv.IndexOf("=") + 1).Replace("\"", "").Trim();
                        }
                    }
                    webOp.Networks.AddRange(context.Networks);

                    debugError = "3";
                    if (context.Devices.Count == 0) CLog.WriteLine("ctx device cnt:0");
                    else CLog.WriteLine("/vmfs/volumes/" + context.Devices[0].DataStore + "/" + m_strName + "/" + m_strName + ".vmx");
                    // The .vmx goes under the first device's datastore: datastore 'ds1' and name
                    // 'web' give '/vmfs/volumes/ds1/web/web.vmx'. With no devices that index
                    // throws, which the catch reports with stage '3'.
                    var cVm = webR.Item3.CreateVM(webOp, "/vmfs/volumes/" + context.Devices[0].DataStore + "/" + m_strName + "/" + m_strName + ".vmx");
                    debugError = "4";
                    if (cVm.Item1 == 0)
                    {
                        CLog.WriteLine("createVm-OK");
                        // On success the VM is registered with vExsi using webOp.VmId as read
                        // after the create call, and returned through vMachine; on failure the web
                        // client's log lines are written out.
                        vMachine = vExsi.AddVirtualMachine(webOp.VmId, webOp.VmName);
                        erro.SetErrorInfo(emErrorCode.ERROR_GENERAL_SUCCESS, 0, "");
                    }
                    else
                    {
                        erro.SetErrorInfo(emErrorCode.ERROR_CREATEVM_VIA_WEB, 1, "Create vm via web failed :" + cVm.Item2);
                        CLog.WriteLine(string.Format("createVm->inCode:{0},Error:{1}", cVm.Item1, erro.GetErrorInfo()));
                        foreach (var lc in webOp.Logs)
                        {
                            CLog.WriteLine(lc);
                        }
                    }

                    debugError = "5";
                }
            }catch(Exception e)
            {
                erro.SetErrorInfo(emErrorCode.ERROR_CREATEVM_VIA_WEB, e.HResult, "create vm unknown error:debugError:"+debugError+",msg:"+e.Message);
                CLog.WriteLine(erro.GetErrorInfo());
            }

            return erro;
        }
        
        private EXECUTE_PARAM GetBackupArgusment(int iType, int iBackupModel, int iVersion, string strVmValue,
                                                string strSnatpValue, string strThumbprint, string strChgeArePath, string strDesPath, ArrayList disks)
        {
            // Collects host credentials from ServiceUtil plus the caller's mode, snapshot and disk
            // list; port is passed as 0. strbackupFile always ends in a separator: 'D:\bak\vm
            // FULL' gives 'D:\bak\vm FULL\'.
            EXECUTE_PARAM param = new EXECUTE_PARAM();
            param.iTaskMode = iType;
            param.iBackupMode = iBackupModel;
            param.iVersion = iVersion;
            param.iPort = 0;
            param.serverName = m_svrUtil.GetIpAddr();
            param.username = m_svrUtil.GetUserName();
            param.password = m_svrUtil.GetPassword();
            param.vmxSpec = strVmValue;
            param.snapSpec = strSnatpValue;
            param.thumbPrint = strThumbprint;
            param.strbackupFile = strDesPath.EndsWith("\\") ? strDesPath : strDesPath + Path.DirectorySeparatorChar;
            param.listDisks = disks;
            return param;
        }

        /// <summary>
        /// 生成恢复命令行
        /// </summary>
        /// <param name="iType">备份/恢复任务类型</param>
        /// <param name="strVmValue">虚拟机实例</param>
        /// <param name="strThumbprint">用于验证vCenter/ESXi 服务器的指纹</param>
        /// <param name="listVerPath">虚拟机备份点路径</param>
        /// <param name="disks">恢复磁盘参数</param>
        /// <returns>EXECUTE_PARAM</returns>
        private EXECUTE_PARAM GetRestoreArgusment(int iType, string strVmValue, string strThumbprint,
                                                List<string> listVerPath, ArrayList disks)
        {
            // Restore parameters carry no backup mode or version; vmxSpec is built here as
            // 'moref=' plus the value, and each backup point path gets a trailing separator, kept
            // in listVerPath order.
            EXECUTE_PARAM param = new EXECUTE_PARAM();
            param.listRestoteFiles = new ArrayList();
            param.iTaskMode = iType;
            param.iBackupMode = 0;
            param.iVersion = 0;
            param.iPort = 0;
            param.serverName = m_svrUtil.GetIpAddr();
            param.username = m_svrUtil.GetUserName();
            param.password = m_svrUtil.GetPassword();
            param.vmxSpec = "moref=" + strVmValue;
            param.thumbPrint = strThumbprint;

            foreach (string path in listVerPath)
            {
                param.listRestoteFiles.Add(path + Path.DirectorySeparatorChar);
            }
            param.listDisks = disks;
            return param;
        }

        /// <summary>
        /// 保存虚拟机备份配置信息
        /// </summary>
        /// <param name="spmor">虚拟机标识对象</param>
        /// <param name="filename">配置文件名</param>
        /// <returns>bool,true:成功 false:失败</returns>
        public bool SaveVmCongfigInfo(string filename, Vim25Api.ManagedObjectReference spmor)
        {
            // Reads the 'config' property of the given reference, serializes it with
            // BinaryFormatter, and writes the bytes through CFileHelper.WriteFile from unmanaged
            // memory; a write error or exception gives false with 4242.
            bool bRet = false;
            int iRet = 0;
            //BinaryFormatter 二进制序列化写入文件  
            BinaryFormatter formatter = new BinaryFormatter();
            // The property read happens outside the try block, so its exceptions reach the caller.
            Vim25Api.ObjectContent[] contents = m_svrUtil.GetObjectProperties(null, spmor, new string[] { "config" });
            Vim25Api.ObjectContent content = contents[0];
            Vim25Api.DynamicProperty off = content.propSet[0];
            Vim25Api.VirtualMachineConfigInfo conInfo = (Vim25Api.VirtualMachineConfigInfo)off.val;
            IntPtr ptr = IntPtr.Zero;
            using (MemoryStream rms = new MemoryStream())//序列化对象，写入到配置文件  
            {
                try
                {
                    formatter.Serialize(rms, conInfo);
                    byte[] iByte = rms.ToArray();
                    ptr = Marshal.AllocHGlobal(iByte.Length);
                    Marshal.Copy(iByte, 0, ptr, iByte.Length);
                    iRet = CFileHelper.WriteFile(filename, ptr, (uint)rms.ToArray().Length, true);
                    if (iRet != 0)
                    {
                        m_ErrorInfo.SetErrorInfo(4242, iRet, "");
                        CLog.WriteLine("SaveVmCongfigInfo Faild; WriteFile error: " + iRet);
                    }
                    else
                    {
                        bRet = true;
                    }
                }
                catch (Exception e)
                {
                    string strPError = "Type :" + e.GetType().ToString() + "; Message: " + e.Message.ToString();
                    m_ErrorInfo.SetErrorInfo(4242, e.HResult, strPError);
                    CLog.WriteLine("SaveVmCongfigInfo Faild; HResult: " + e.HResult + "; " + strPError);
                }
            }
            // The unmanaged buffer is freed after the stream is disposed on both paths, followed
            // by a forced collection.
            if (ptr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(ptr);
            }
            GC.Collect();
            GC.WaitForPendingFinalizers();
            return bRet;
        }

        /// <summary>
        /// 读取虚拟机备份配置信息
        /// </summary>
        /// <param name="filename">配置文件名</param>
        /// <param name="info">虚拟机配置信息对象</param>
        /// <returns>bool,true:成功 false:失败</returns>
        public bool ReadVmCongfigInfo(string filename, ref Vim25Api.VirtualMachineConfigInfo info)
        {
            // Reverses SaveVmCongfigInfo: reads the file into unmanaged memory, copies it into a
            // managed stream and deserializes it through LegacyConfigBinder. A size of 0 counts as
            // a missing file and gives 4245; exceptions give 4254.
            bool bRet = true;
            BinaryFormatter formatter = new BinaryFormatter { Binder = new VmBackupCbtBaselineStore.LegacyConfigBinder() };
            IntPtr ptr = IntPtr.Zero;

            using (MemoryStream rms = new MemoryStream())//从配置文件读取并反序列化对象  
            {
                try
                {
                    int size = CFileHelper.GetFileSize(filename);
                    if (size == 0)
                    {
                        m_ErrorInfo.SetErrorInfo(4245, 0, "");
                        CLog.WriteLine("ReadVmCongfigInfo failure! File " + filename + ": Not Exist");
                        bRet = false;
                    }
                    else
                    {

                        ptr = Marshal.AllocHGlobal(size);
                        CFileHelper.ReadFile(filename, ptr, (uint)size);
                        byte[] iByte = new byte[size + 10];
                        Marshal.Copy(ptr, iByte, 0, size);
                        rms.Write(iByte, 0, size + 10);
                        rms.Seek(0, System.IO.SeekOrigin.Begin);
                        // 'as' leaves info null when the stored object is of another type, without
                        // making this method return false.
                        info = formatter.Deserialize(rms) as Vim25Api.VirtualMachineConfigInfo;
                    }
                }
                catch (Exception e)
                {
                    string strPError = "Type :" + e.GetType().ToString() + "; Message: " + e.Message.ToString();
                    m_ErrorInfo.SetErrorInfo(4254, e.HResult, strPError);
                    CLog.WriteLine("ReadVmCongfigInfo failure! HResult: " + e.HResult + "; " + strPError);
                    bRet = false;
                }
            }
            try
            {
                if (ptr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptr);
                }
                //强制回收系统垃圾内存 
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch (Exception e)
            {
                string strPError = "Type :" + e.GetType().ToString() + "; Message: " + e.Message.ToString();
                m_ErrorInfo.SetErrorInfo(4254, e.HResult, strPError);
                CLog.WriteLine("ReadVmCongfigInfo Freeup failure!  HResult: " + e.HResult + "; " + strPError);
                bRet = false;
            }
            return bRet;
        }

        /// <summary>
        /// 通过读取备份点配置信息得到ChangeID凭证Hash表
        /// </summary>
        /// <param name="strConfigpath">备份点路径</param>
        /// <param name="table">哈希表</param>
        /// <returns>true:成功 false:失败</returns>
        private bool GetLastChangeIdTable(string strConfigpath, ref Hashtable table)
        {
            // Builds the uuid-to-changeId baseline from a saved configuration; a failed read
            // returns false with the table unchanged, which callers treat as having no baseline.
            Vim25Api.VirtualMachineConfigInfo conInfo = new Vim25Api.VirtualMachineConfigInfo();
            if (!ReadVmCongfigInfo(strConfigpath, ref conInfo))
            {
                return false;
            }

            foreach (Vim25Api.VirtualDevice device in conInfo.hardware.device)
            {
                if (device.GetType() == typeof(Vim25Api.VirtualDisk))
                {
                    Vim25Api.VirtualDeviceBackingInfo back = device.backing;
                    string strUUID;
                    string strID;
                    if (device.backing.GetType() == typeof(Vim25Api.VirtualDiskRawDiskMappingVer1BackingInfo))
                    {
                        Vim25Api.VirtualDiskRawDiskMappingVer1BackingInfo info = (Vim25Api.VirtualDiskRawDiskMappingVer1BackingInfo)device.backing;
                        strUUID = info.uuid;
                        strID = info.changeId;
                    }
                    else
                    {
                        Vim25Api.VirtualDiskFlatVer2BackingInfo info = (Vim25Api.VirtualDiskFlatVer2BackingInfo)device.backing;
                        strUUID = info.uuid;
                        strID = info.changeId;
                    }

                    // Disks without a change id are left out, so GetLastChangeId returns '*' for
                    // them; Hashtable.Add throws if two disks share a uuid.
                    if (strID != null)
                    {
                        table.Add(strUUID, strID);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// 根据Hash表得到虚拟机磁盘的上一次备份的磁盘备份点的标志(ChangeID与磁盘UUID唯一对应)
        /// </summary>
        /// <param name="table">哈希对象</param>
        /// <param name="strUUID">虚拟机磁盘UUID</param>
        /// <returns>ChangeID值</returns>
        private string GetLastChangeId(Hashtable table, string strUUID)
        {
            // '*' is the no-baseline value, returned for a null table or an unknown uuid, so
            // BackupVirtualMachine copies that disk whole.
            string strChangeId = "*";
            if (table != null)
            {
                if (table.ContainsKey(strUUID))
                {
                    strChangeId = (string)table[strUUID];
                }
            }

            return strChangeId;
        }

        private bool SaveChangeAreas(string strfilename, ArrayList lstChangeExtent, bool isFirst)
        {
            int flag = 0;
            bool bRet = false;

            IntPtr ptr = IntPtr.Zero;

            using (MemoryStream ms = new MemoryStream())
            {
                try
                {
                    BinaryWriter ms_writer = new BinaryWriter(ms);
                    for (int i = 0; i < lstChangeExtent.Count; i++)
                    {
                        // Each extent is written as two 64-bit values, start sector and sector
                        // count; the start rounds down and the end rounds up, so start 1000 and
                        // length 100 give 1000 / 512 = 1 and (1000 + 100 + 511) / 512 - 1 = 2, or
                        // 16 bytes per extent.
                        long start = ((Vim25Api.DiskChangeExtent)lstChangeExtent[i]).start / 512;
                        long length = (((Vim25Api.DiskChangeExtent)lstChangeExtent[i]).start + ((Vim25Api.DiskChangeExtent)lstChangeExtent[i]).length + 511) / 512 - start;
                        ms_writer.Write(start);
                        ms_writer.Write(length);
                    }
                    byte[] buffer = ms.ToArray();

                    // The bytes are copied to unmanaged memory because CFileHelper.WriteFile takes
                    // a pointer and a length.
                    ptr = Marshal.AllocHGlobal(buffer.Length);
                    Marshal.Copy(buffer, 0, ptr, buffer.Length);
                    //将文件数据写入磁盘文件
                    if ((flag = CFileHelper.WriteFile(strfilename, ptr, (uint)ms.ToArray().Length, isFirst)) != 0)
                    {
                        // isFirst goes to WriteFile's last argument and is true only for the first
                        // disk with extents; a nonzero result gives ERROR_BACKUP_CHANGEBLOCKS with
                        // that value as detail.
                        string strPError = "Backup change blocks of disk error! " + flag;
                        m_ErrorInfo.SetErrorInfo(emErrorCode.ERROR_BACKUP_CHANGEBLOCKS, flag, "");
                        CLog.WriteLine(strPError);
                    }
                    else
                    {
                        bRet = true;
                    }
                }
                catch (Exception e)
                {
                    string strPError = "Type :" + e.GetType().ToString() + "; Message: " + e.Message.ToString();
                    m_ErrorInfo.SetErrorInfo(emErrorCode.ERROR_BACKUP_CHANGEBLOCKS, e.HResult, strPError);
                    CLog.WriteLine("SaveChangeAreas Faild; HResult: " + e.HResult + "; " + strPError);
                }
            }
            if (ptr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(ptr);
            }
            //强制回收系统垃圾内存 
            GC.Collect();
            GC.WaitForPendingFinalizers();
            return bRet;
        }

        private void DeleteFile(string strFileName)
        {
            // Errors from the file helper are logged and swallowed, so cleanup steps can run one
            // after another.
            try
            {
                VDDKWrapper.CFileHelper.DeleteFile(strFileName);
            }
            catch (Exception e)
            {
                string strPError = "Type :" + e.GetType().ToString() + "; Message: " + e.Message.ToString();
                CLog.WriteLine("DeleteFile Faild; HResult: " + e.HResult + "; " + strPError);
            }
        }

        private long GetFileSize(string strFileName)
        {
            // Returns 0 when the helper throws, so a missing config.aci adds nothing to the
            // reported total.
            long iSize = 0;
            try
            {
                iSize = VDDKWrapper.CFileHelper.GetFileSize(strFileName);
            }
            catch (Exception e)
            {
                string strPError = "Type :" + e.GetType().ToString() + "; Message: " + e.Message.ToString();
                CLog.WriteLine("ReadVmCongfigInfo failure! HResult: " + e.HResult + "; " + strPError);
            }

            return iSize;
        }

        private int RevertCBT(CVirtualMachine vm)
        {
            // PowerOnVm's value picks the path: 0 is logged as a failed power-on, any other value
            // goes on to enable tracking, and 2 also powers the VM off again afterwards. The
            // returned code is always success.
            int nError = emErrorCode.ERROR_GENERAL_SUCCESS;
            bool bFlag = false;

            int iRet = vm.PowerOnVm();
            if (iRet == 0)
            {
                CLog.WriteLine("Power on faild!");
            }
            else
            {
                if (iRet == 2)
                {
                    bFlag = true;
                }

                if (!vm.ReconfigChangeTrackingEnabled(true))
                {
                    CLog.WriteLine("ReconfigChangeTrackingEnabled faild!");
                }
            }

            if (bFlag)
            {
                vm.PowerOffVm(false);
            }
            return nError;

        }

        /**  This function is to convert the path to prefix path
         * @param  std::string  strPath   
         * @return:  std::string
         */
        public string NormalPathToPrefixPath(string strPath)
        {
            // UNC paths of 220 characters or fewer come back unchanged; longer ones become
            // '\\?\UNC\' plus the path without its two leading backslashes. Every other path gets
            // '\\?\' in front, so 'D:\bak' gives '\\?\D:\bak'.
            string strRetPath;

            if ((strPath.Length > 2) && strPath[0] == '\\' && strPath[1] == '\\')
            {
                if (strPath.Length > 220)
                {
                    strRetPath = @"\\?\UNC\" + strPath.Substring(2);
                }
                else
                {
                    strRetPath = strPath;
                }
            }
            else
            {
                strRetPath = "\\\\?\\" + strPath;
            }
            return strRetPath;
        }
    }
}
