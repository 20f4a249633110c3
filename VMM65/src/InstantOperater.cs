/*
 * Holds the state of one operation on a virtual machine: the shared error record, the progress and
 * weight, the status, and the helpers for the source host and an optional destination host.
 * SetStatus sends each status change to the server utility, the disk wrapper, the disk program and
 * the cancel object, so a cancel reaches all of them. The helper methods connect to and disconnect
 * from network shares and find or create backup folders named by a CRC suffix. They also write and
 * check "rec" marker files beside a path, and read a JSON list of independent disks. Failures are
 * recorded in m_ErrorInfo, and GetOperateResult and GetErrorInfo report them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using VDDKWrapper;
using NetConnClr;

namespace VMM65
{
    public partial class InstantOperater
    {
        private ServiceUtil m_svrUtil;
        /// <summary>
        /// Percentage weight that GetProgress applies to m_iProgress.
        /// </summary>
        private int m_iWeitht;
        private int m_iProgress;
        private CVDDkOperater m_wrapprer;
        private VMDiskCore.CVMDiskCoreProgram m_vmdiskProgram;
        private RPC.TASK.ITaskCallBack m_callBack;
        private int m_iTaskId;
        private long m_taskTotalsize;
        private CErrorInfo m_ErrorInfo;
        private int m_status;
        /// <summary>
        /// Set by GetOperateResult once m_ErrorInfo holds a nonzero code, or directly by
        /// SetOperateFailed.
        /// </summary>
        private bool m_bFailed;
        private ServiceUtil desSvrUtil;

        public CVirtualMachine restoreVM;

        private CvExsi esxi = null;
        private ClearEntity clearEntity = null;
        private OperCancel operCancel = null;
        private CvExsi desEsxi = null;
        private FreeEsxiHelper freeEsxi = null;
        private FreeEsxiHelper freeTargetEsxi = null;

        private int tid = 0;
        /// <summary>
        /// Failing to create the cache folder is only logged. The destination helper is built
        /// whenever desSrvUtil is given, but the source helper only when svrUtil is non-null and
        /// esxi.m_bFree is set. Both helpers share m_ErrorInfo, so their errors surface through
        /// GetErrorInfo.
        /// </summary>
        public InstantOperater(ServiceUtil svrUtil, CvExsi esxi, ServiceUtil desSrvUtil = null, CvExsi desEsxi = null)
        {
            m_svrUtil = svrUtil;
            m_ErrorInfo = new CErrorInfo();
            this.esxi = esxi;
            try
            {
                string cacheDir = System.AppDomain.CurrentDomain.BaseDirectory.ToString() + "Data";
                if (!System.IO.Directory.Exists(cacheDir))
                    System.IO.Directory.CreateDirectory(cacheDir);
            }
            catch (Exception ex) {
                CLog.WriteLine("create cache dir failed:" + ex.Message);
            }
            

             desSvrUtil = desSrvUtil;
            this.desEsxi = desEsxi;
            if (desSrvUtil != null)
                freeTargetEsxi = new FreeEsxiHelper(desSrvUtil, m_ErrorInfo);

            if (svrUtil != null && esxi.m_bFree)
                freeEsxi = new FreeEsxiHelper(svrUtil, m_ErrorInfo);

            operCancel = new OperCancel();

        }
        ~InstantOperater()
        {

        }
        public void SetTID(int tid)
        {
            this.tid = tid;
        }
        /// <summary>
        /// Registers the current managed thread id with the task id from SetTID; until SetTID is
        /// called the mapping uses 0.
        /// </summary>
        private void MappingID()
        {
            var tid = Environment.CurrentManagedThreadId;
            CLog.AddMapping(tid, this.tid);
        }
        private Dictionary<string, string> migrateDiskUUIds = new Dictionary<string, string>();
        private string bakCfgFile = "";
        /// <summary>
        /// Only a path longer than 260 characters gets the "\\?\" prefix, and only if it is not
        /// already prefixed and neither of its first two characters is a backslash. For example, a
        /// 300-character "D:\bak\..." becomes "\\?\D:\bak\...", while a 100-character path comes
        /// back unchanged.
        /// </summary>
        public string path2LocalUNC(string strPath)
        {
            string retpath = strPath;
            if (strPath.Length > 260 && !strPath.StartsWith("\\\\?\\") && (strPath[0] != '\\')
                && (strPath[1] != '\\'))
            {
                retpath = "\\\\?\\" + strPath;

            }
            return retpath;

        }

        /// <summary>
        /// The failure latches: the first call that sees a nonzero error code logs it once and sets
        /// m_bFailed. SetOperateFailed(false) clears the flag, but the next call sets it again
        /// while the code stays nonzero.
        /// </summary>
        public bool GetOperateResult()
        {
            if (m_ErrorInfo.GetErrorCode() != 0 && !m_bFailed)
            {
                CLog.WriteLine(String.Format("getoperResult,code:{0}", m_ErrorInfo.m_nErrorCode));
                m_bFailed = true;
            }
            return !m_bFailed;
        }

        public void SetOperateFailed(bool b)
        {
            m_bFailed = b;
        }

        public void SetWeight(int iWeitht)
        {
            m_iWeitht = iWeitht;
        }

        public int GetProgress()
        {
            // Integer math truncates: progress 50 with weight 40 gives 20, and progress 33 with
            // weight 10 gives 3.
            return m_iProgress * m_iWeitht / 100;
        }

        public CErrorInfo GetErrorInfo()
        {
            // A cancel code with no message gets a default text, so callers always have a message
            // to show for a cancel.
            if (m_ErrorInfo.m_nErrorCode == VMException.VMM_CANCELLED
                &&string.IsNullOrEmpty(m_ErrorInfo.m_strErrorInfo))
                m_ErrorInfo.m_strErrorInfo = "task has been cancelled.";
            return m_ErrorInfo;
        }

        public void SetCallBack(RPC.TASK.ITaskCallBack callBack, int iTaskId)
        {
            m_callBack = callBack;
            m_iTaskId = iTaskId;
        }

        public long GetItemTotalSize()
        {
            return m_taskTotalsize;
        }

        public void SetStatus(int status)
        {
            m_status = status;
            if ((int)EInstantStatus.STATUS_CANCELED == status)
            {
                m_svrUtil.StopTask();
            }
            if (null != m_wrapprer)
            {
                m_wrapprer.SetStatus(status);
            }
            if ((int)EInstantStatus.STATUS_CANCELED == status && m_vmdiskProgram != null)
            {
                m_vmdiskProgram.Stopped();
            }
            if (operCancel != null)
            {
                operCancel.TaskStatus = status;
            }
        }       
        #region helper
        //连接NAS服务器
        public int ConnectRemotePath(string strNasPath, string strUser, string strPW, bool isNfs = false)
        {
            // Returns 0 on success and 4229 on any failure, with the detail code stored in
            // m_ErrorInfo.
            int retVal = 0;
            string realPath = strNasPath;
            // Frame 1 is the caller, whose method name is put into the error text.
            StackFrame frame = new StackFrame(1);
            var method = frame.GetMethod();
            string name = method.Name;
            // For "\\?\UNC\server\share", Substring(7) gives "\server\share", and the extra
            // backslash turns it back into "\\server\share".
            if (strNasPath.Contains("\\\\?\\UNC\\"))
            {
                realPath = "\\";
                realPath += strNasPath.Substring(7);
            }
            // Dropping the two leading characters and splitting gives, for "\\server\share\dir",
            // the parts server, share and dir. A path with no share part fails with detail code 3.
            string[] parts = realPath.Substring(2).Split(new[] { '\\' });
            if (parts.Length < 2)
            {
                retVal = 4229;
                m_ErrorInfo.SetErrorInfo(4229, 3,
                    "[InsOper:" + name + "] ConnectRemotePath Falid! Path " + strNasPath + ", code " + 3);
                CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                return retVal;
            }

            // A non-NFS connection is made to "\\server\share" only, while an NFS path keeps its
            // full depth.
            if (!isNfs)
            {
                realPath = "\\\\";
                realPath = realPath + parts[0] + "\\";
                realPath += parts[1];
            }
           
            CNetConnectMgr netConnect = new CNetConnectMgr();
            int dwRet = (int)netConnect.Connect(realPath, strUser, strPW);
            // If the first NFS attempt fails, it is retried with forward slashes, for example
            // "//server/export/dir".
            if (dwRet != 0 & isNfs && realPath.StartsWith("\\\\"))
            {
                realPath = realPath.Replace("\\", "/");
                dwRet = (int)netConnect.Connect(realPath, strUser, strPW);
            }


            if (dwRet != 0)
            {
                retVal = 4229;
                m_ErrorInfo.SetErrorInfo(4229, dwRet,
                    "[InsOper:" + name + "]ConnectRemotePath Falid! Path " + strNasPath + ", code " + dwRet);
                CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
            }
            return retVal;
        }

        //断开与NAS服务器的连接
        public void DisConnectRemotePath(string strNasPath)
        {
            // Acts only on a path containing a double backslash; a failed disconnect is just
            // logged and not recorded as an error.
            if (strNasPath.Contains("\\\\"))
            {
                CNetConnectMgr netConnect = new CNetConnectMgr();
                int dwRet = (int)netConnect.Disconnect(strNasPath);
                if (dwRet != 0)
                {
                    CLog.WriteLine("DisConnectRemotePath Falid! Path " + strNasPath + ", code " + dwRet);
                }
            }
        }

        public uint CRC32(string buf)
        {
            return CRCProvider.CRC32(buf);
        }

        public string BuildBackupDirectory(string strPath, uint uiCrc32, string strCurVmName)
        {
            // strPath is joined directly, so it must end with a separator: "D:\bak\" with vm1 and
            // CRC 12345 gives "D:\bak\vm1-12345". This default is returned when no folder matches
            // or an error occurs.
            string strBackupDir = strPath + strCurVmName + "-" + uiCrc32;
            try
            {
                if (!System.IO.Directory.Exists(strPath))
                {
                    CVDDkOperater.CreateBackupDirectory(strPath);
                }

                DirectoryInfo path = new DirectoryInfo(strPath);
                // A folder is matched by its "-CRC" suffix alone, so one whose name has changed is
                // still found; if several match, the first returned is used.
                DirectoryInfo[] dirs = path.GetDirectories("*-" + uiCrc32);
                if (dirs.Length > 0)
                {
                    strBackupDir = dirs[0].FullName;
                }
            }
            catch (Exception ex)
            {
                // The error is recorded as 4233 with the exception HResult, but the default name
                // is still returned.
                string info = "Type: " + ex.GetType() + ", Message: " + ex.Message.ToString();
                m_ErrorInfo.SetErrorInfo(4233, ex.HResult, info);
                CLog.WriteLine("BuildBackupDirectory error! HResult:" + ex.HResult + ", Type: " + ex.GetType() + ", Message: " + ex.Message);
            }
            return strBackupDir;
        }

        //确认是授权目录下是否有已存在的备份目录
        public string FindBackupDirectory(string strPath, uint uiCrc32)
        {
            // Unlike BuildBackupDirectory, this creates nothing and sets no error info. It returns
            // an empty string when the root is missing, nothing matches, or an exception is
            // thrown.
            string strBackupDir = "";
            
            try
            {
                if (System.IO.Directory.Exists(strPath))
                {
                    DirectoryInfo path = new DirectoryInfo(strPath);
                    DirectoryInfo[] dirs = path.GetDirectories("*-" + uiCrc32);
                    if(dirs.Length > 0)
                    {
                        strBackupDir = dirs[0].FullName;
                    }
                }
                
            }
            catch (Exception ex)
            {
                CLog.WriteLine("BuildBackupDirectory error! Type: " + ex.GetType() + " Message: " + ex.Message);
            }

            return strBackupDir;
        }

        //保存记录信息
        public bool SaveRecoreFlag(string strPath)
        {
            bool retVal = true;
            // The "rec" marker is written beside the given file, in its parent folder, with the
            // path's own separator.
            char sp = strPath.IndexOf('\\') >= 0 ? '\\' : '/';
            string recPath = strPath.Substring(0, strPath.LastIndexOf(sp));
            
            recPath += sp + "rec";
            try
            {
                // For "D:\bak\vm1-1\disk.vmdk" this creates "D:\bak\vm1-1\rec". Only an exception
                // from the creation makes the method return false.
                CFileHelper.CreateFileOnly(recPath);
            }
            catch (Exception ex)
            {
                string info = "Type :" + ex.GetType().ToString() + "; Message: " + ex.Message.ToString();
                CLog.WriteLine("SaveRecoreFlag Faild; Type :" + info);
                retVal = false;
            }
            return retVal;
        }

        //检查恢复标识
        public bool CheckRecoreFlag(string strPath,string sp)
        {
            // The caller supplies the separator as a string, and the marker is looked for at the
            // same place SaveRecoreFlag writes it. An exception is logged and leads to false.
            bool retVal = false;
            string recPath = strPath.Substring(0, strPath.LastIndexOf(sp));
            recPath = recPath + sp+"rec";
            try
            {
                // Only a result of exactly 1 counts as present; the found marker path is kept in
                // clearEntity.RecFile.
                if (1==CFileHelper.IsFileExist(recPath))
                {
                    retVal = true;
                    clearEntity.RecFile = recPath;
                }
                
            }
            catch (Exception ex)
            {
                string info = "Type :" + ex.GetType().ToString() + "; Message: " + ex.Message.ToString();
                CLog.WriteLine("SaveRecoreFlag Faild; Type :" + info);
            }
            return retVal;
        }
        #endregion
        /// <summary>
        /// A missing "independent.txt" gives an empty list. Otherwise the file is parsed as a JSON
        /// list of BACKUP_DISK_PARAM, and parse errors are not caught here.
        /// </summary>
        private List<BACKUP_DISK_PARAM> GetIndependent(string dir)
        {
            List<BACKUP_DISK_PARAM> inderList = new List<BACKUP_DISK_PARAM>();
            string inderPath = dir + "\\independent.txt";
            if (!File.Exists(inderPath))
                return inderList;

            string content = File.ReadAllText(inderPath);
            List<BACKUP_DISK_PARAM> ls = JsonConvert.DeserializeObject<List<BACKUP_DISK_PARAM>>(content);
            return ls;

        }
    }
}
