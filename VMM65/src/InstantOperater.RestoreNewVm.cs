/*
 * Restores a backup point as a new, instantly started virtual machine on an ESXi host and reports
 * progress and the result through the task callback. RestoreNewVirtualMachine reads the saved VM
 * configuration, picks a datastore and creates a folder there. It then creates the VM, falling
 * back to SSH on a free licence, and maps each new disk to its backed-up disk. It then runs the
 * VDDK disk restore on a worker thread while polling its progress. After a successful restore,
 * ModifyDDB strips the "ddb.deletable" entries from the new disk descriptors, while ClearTemp and
 * DisableReadOnly remove the temporary copy made in StepLink mode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Vim25Api;
using RPC.CMN;
using RPC.TASK;
using GARVEVAN.SshIns;
using System.Threading;
using System.Linq;
using System.Configuration;
using System.IO;
using VDDKWrapper;

namespace VMM65
{
    ///  <summary>
    /// INSTANT RESTORE 操作类类
    ///  </summary>
    public partial class InstantOperater
    {
        /// <summary>
        /// Looks for today's log of this VM in a "Log\Vmbackup" folder beside the application
        /// folder and returns 4253 if the newest such log contains " Error 8 ". Otherwise it
        /// returns the caller's code unchanged.
        /// </summary>
        private int CheckDiskSpace(string strNewVmName, int error)
        {
            try
            {
                string temp = AppDomain.CurrentDomain.BaseDirectory;
                // The trailing backslash is cut first so that LastIndexOf finds the parent
                // separator, e.g. "C:\App\bin\" becomes "C:\App\bin", then "C:\App", then
                // "C:\App\Log\Vmbackup".
                if (temp.EndsWith("\\")) temp = temp.Substring(0, temp.Length - 1);
                temp = temp.Substring(0, temp.LastIndexOf("\\"));
                temp += "\\Log\\Vmbackup";
                List<string> files = Directory.GetFiles(temp, strNewVmName + "_" + DateTime.Now.ToString("yyyyMMdd") + "*.log").ToList();
                if (files.Count > 0)
                {
                    // A descending ordinal sort puts the lexically greatest name first; all
                    // candidates share the "name_yyyyMMdd" prefix, so the suffix decides which log
                    // is read.
                    List<string> list = files.OrderByDescending(f => f).ToList();
                    var lastFilePath = list[0];
                    foreach (string l in File.ReadAllLines(lastFilePath))
                    {
                        if (l.IndexOf(" Error 8 ") > 0)
                        {
                            CLog.WriteLine("Check log,Error 8, disk space no enough.");
                            return 4253;
                        }
                    }
                }
                return error;
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing log folder or an unreadable file, is only logged,
                // and the incoming code is returned as if no log matched.
                CLog.WriteLine("parse log error:" + ex.Message);
                return error;
            }
        }

        /// <summary>
        /// INSTANT RESTORE新虚拟机
        /// </summary>
        public int RestoreNewVirtualMachine(CvExsi vExsi, string strThumbprint,
                string strSubUuid, string strNewVmName, string strDatestoreName, string strBackupPath,
                List<string> listVerPaths, List<RESTORE_DISK> listDisks, int newCpus, long newMemorySize,
                string strUserName, string strPW)
        {
            // nError is the value returned at the end and also the flag that decides whether the
            // new VM is removed and which result is reported.
            int nError = 0;
            MappingID();
            CLog.WriteLine("Vmm65:4.0");
            bool bFree = vExsi.m_bFree;
            nError = 0;
            m_svrUtil.StartTask();
            string strNasPath = "";
            CVirtualMachine vNewVm = null;
            // The helper exists only for a free licence and is used only when a half-built VM must
            // be removed after a failure.
            freeEsxi = bFree ? new FreeEsxiHelper(m_svrUtil, m_ErrorInfo) : null;
            // A path starting with "[" is a datastore path on the host and always uses "/". Other
            // paths use "\" as soon as they contain one, as a local or UNC path does, and "/"
            // otherwise.
            bool eflag = strBackupPath.StartsWith("[");
            string split = eflag ? "/" : (strBackupPath.IndexOf("\\") >= 0 ? "\\" : "/");
            string cfgDataStore = "";
            // The last version path holds the configuration. prePath keeps it for the backup
            // history lookup, while cfgPath may be redirected later to a converted or copied
            // folder.
            string cfgPath = listVerPaths[listVerPaths.Count - 1];
            string tmpdir = "";
            string prePath = cfgPath;
            // Item1 carries an error text and Item2 the datastores searched below. A listing error
            // returns 4257 before any share is connected or temporary folder made.
            var tuple = vExsi.ListDatastore(false);
            if (!string.IsNullOrEmpty(tuple.Item1))
            {
                m_ErrorInfo.SetErrorInfo(4257, 0,
                             "List datastore failed:" + tuple.Item1);
                return m_ErrorInfo.m_nErrorCode;
            }
            string newpath = "";//新修改的新建文件路径
            // StepLink is on only when the setting is exactly "1". A missing setting yields null
            // and leaves it off, so the path-conversion branch runs instead.
            string samePath = ConfigurationSettings.AppSettings.Get("StepLink");
            bool switchToStepLink = !string.IsNullOrEmpty(samePath) && samePath == "1";
            try
            {
                // The wrapper is created per call and is later used both for the disk restore and
                // for polling its progress and total size.
                m_wrapprer = new CVDDkOperater(strNewVmName);
                // The total is set to 100 so the completed sizes reported later act as a
                // percentage.
                if (m_callBack != null)
                {
                    m_callBack.SetTaskItemStat(m_iTaskId, strSubUuid, emTaskStat.TS_RUNNING);
                    m_callBack.SetTaskItemTotalSize(m_iTaskId, strSubUuid, 100);
                }
                CLog.WriteLine("ESXi Server is Free License? " + bFree.ToString());
                CLog.WriteLine("VirtualMachine Name " + strNewVmName + ": Start Restore!");
                CLog.WriteLine("VirtualMachine Name " + strNewVmName + ": Connect Remote Path!");
                // The do/while(false) block runs once. Each break jumps straight to the shared
                // cleanup and reporting after the try.
                do
                {
                    // For a datastore path only the text between "[" and "]" is kept as
                    // cfgDataStore, which the SSH fallback needs later.
                    if (!eflag)
                    {
                        // A UNC path ("\\server\share...") is connected with the given credentials
                        // first, and strNasPath records it so it is disconnected at the very end.
                        if (strBackupPath[0] == '\\' && strBackupPath[1] == '\\')
                        {
                            if (ConnectRemotePath(strBackupPath, strUserName, strPW, false) != 0)
                            {
                                nError = m_ErrorInfo.GetErrorCode();
                                break;//结束执行
                            }
                            strNasPath = strBackupPath;
                        }
                        if (!switchToStepLink)
                        {
                            // When ConvertPath returns a folder, each version path is rebased onto
                            // it by its last segment. For example,
                            // "\\nas\bk\2016-12-25@20-25-59_0" with folder "C:\t" becomes
                            // "C:\t\2016-12-25@20-25-59_0"; cfgPath and prePath follow the last
                            // entry.
                            tmpdir = ConvertPath(ref strBackupPath, split);
                            if (!string.IsNullOrEmpty(tmpdir))
                            {
                                for (int i = 0; i < listVerPaths.Count; i++)
                                {
                                    listVerPaths[i] = tmpdir + split + listVerPaths[i].Substring(listVerPaths[i].LastIndexOf(split) + 1);
                                }
                                cfgPath = prePath = listVerPaths[listVerPaths.Count - 1];
                            }
                            else
                            {
                                strBackupPath = NormalPathToPrefixPath(strBackupPath);
                                for (int i = 0; i < listVerPaths.Count; i++)
                                {
                                    listVerPaths[i] = NormalPathToPrefixPath(listVerPaths[i]);
                                }
                            }
                        }
                    }
                    else
                    {
                        //需要替换sdk [ssd]2016-12-25@20-25-59_0
                        cfgDataStore = strBackupPath.Substring(1, strBackupPath.IndexOf("]") - 1);
                    }
                    Vim25Api.VirtualMachineConfigInfo vmConfgInfo = null;
                    ArrayList listDiskInfo = new ArrayList();
                    CLog.WriteLine("VirtualMachine Name " + strNewVmName + ": Get VirtualMachine Configinfo of Bacuppoint!");
                    // By default the configuration is read straight from config.aci in the backup
                    // folder.
                    string cfg = strBackupPath + split + "config.aci";
                    //ssh 从远程还原
                    if (eflag)
                    {
                        //执行从sdk ssdpath--->local
                        string remote_path = cfgPath + "/config.aci";
                        // For a datastore path the file is first downloaded through the esxi field
                        // into "Data\config.aci" under the application folder and read from there.
                        cfg = AppDomain.CurrentDomain.BaseDirectory + "Data\\config.aci";
                        esxi.DownloadFile(cfg, remote_path);
                    }
                    // A read failure takes its code from m_ErrorInfo and skips the else branch, so
                    // control falls out of the loop to the cleanup.
                    if (!ReadVmCongfigInfo(cfg, ref vmConfgInfo))
                    {
                        CLog.WriteLine("Read VirtualMachine config is failed!");
                        nError = m_ErrorInfo.GetErrorCode();
                    }
                    else
                    {
                        CLog.WriteLine("VirtualMachine Name " + strNewVmName + ": Build new Disks path from Datestore Name");
                        // Without a requested datastore, the first datastore URL of the saved
                        // configuration is used. Failing that, the name in brackets of the last
                        // VirtualDisk found in the device list is used, e.g. "[ds1] vm/vm.vmdk"
                        // gives "ds1".
                        if (string.IsNullOrEmpty(strDatestoreName))
                        {
                            if (vmConfgInfo.datastoreUrl.Length > 0)
                            {
                                strDatestoreName = vmConfgInfo.datastoreUrl[0].url;
                                // A single trailing slash or backslash is dropped so the URL can
                                // match a datastore storage path exactly, e.g.
                                // "/vmfs/volumes/abc/" becomes "/vmfs/volumes/abc".
                                if (strDatestoreName.Substring(strDatestoreName.Length - 1, 1).Equals("\\") ||
                                    strDatestoreName.Substring(strDatestoreName.Length - 1, 1).Equals("/"))
                                {
                                    strDatestoreName = strDatestoreName.Substring(0, strDatestoreName.Length - 1);
                                }
                            }
                            else
                            {
                                foreach (VirtualDevice d in vmConfgInfo.hardware.device)
                                {
                                    if (d.GetType() == typeof(VirtualDisk))
                                    {
                                        VirtualDiskFlatVer2BackingInfo backing = (VirtualDiskFlatVer2BackingInfo)d.backing;
                                        strDatestoreName = backing.fileName.Substring(1, backing.fileName.IndexOf("]") - 1);
                                    }
                                }
                            }
                        }
                        // The task names the datastore by its url (as the other restores take it), the
                        // fallbacks above by its name.
                        CvDatastore areaDisk = tuple.Item2.Find(d => d.m_strDevName == strDatestoreName || d.m_strStoragePath == strDatestoreName);
                        string _actualPath;
                        // An unknown datastore ends the restore with 4252 before anything is
                        // created on the host.
                        if (areaDisk == null)
                        {
                            nError = 4252;
                            m_ErrorInfo.SetErrorInfo(4252, 0,
                                             "Specification datastore path does not exist.");
                            CLog.WriteLine(string.Format("code:{0},msg:{1}", m_ErrorInfo.m_nErrorCode, m_ErrorInfo.GetErrorInfo()));
                            break;
                        }
                        else
                        {
                            string dir = strNewVmName;
                            // On a free licence the folder name has "(", ")", "[" and "]" replaced
                            // by "_", e.g. "vm(1)" becomes "vm_1_". The returned path, or an
                            // "Error:" text, is passed on to VM creation.
                            if(vExsi.m_bFree) dir=dir.Replace("(","_").Replace(")","_").Replace("[","_").Replace("]","_");
                            string actualPath = strNewVmName;
                            _actualPath = areaDisk.CreateFolder(dir, out actualPath, true, "dortavikRestoreNew");
                            if (_actualPath.StartsWith("Error:"))
                            {
                                nError = 4233;
                                m_ErrorInfo.SetErrorInfo(4233, 0, _actualPath.ToString());
                                CLog.WriteLine(string.Format("code:{0},msg:{1}", m_ErrorInfo.m_nErrorCode, m_ErrorInfo.GetErrorInfo()));
                                break;
                            }
                        }

                        try
                        {
                            CLog.WriteLine("cfg path.");
                            //change E:\\cd\\c.cfg -> E:\\cd_s\\cfg
                            if (switchToStepLink)
                            {
                                // In StepLink mode the backup folder is copied into a new
                                // temporary folder, and every version path plus cfgPath is pointed
                                // at that one folder. prePath still names the original for the
                                // history lookup.
                                var independList = GetIndependent(cfgPath);
                                newpath = MakeTempDirectory(cfgPath, split);
                                if (newpath.StartsWith("Error:"))
                                {
                                    nError = 4233;
                                    m_ErrorInfo.SetErrorInfo(4233, 0, newpath);
                                    CLog.WriteLine(string.Format("code:{0},msg:{1}", m_ErrorInfo.m_nErrorCode, m_ErrorInfo.GetErrorInfo()));
                                    break;
                                }
                                var instanctTask = InstantHelper.CopyFiles(cfgPath, newpath, independList.Select(i => i.filename).ToList(), true);
                                for (int i = 0; i < listVerPaths.Count; i++)
                                {
                                    listVerPaths[i] = newpath;
                                }
                                cfgPath = newpath;
                            }
                            else
                            {
                                CLog.WriteLine("no link flow");
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception while preparing paths ends the restore with 4269 and
                            // keeps the exception's HResult.
                            nError = 4269;
                            m_ErrorInfo.SetErrorInfo(4269, ex.HResult, "changepath:" + ex.Message);
                            CLog.WriteLine(string.Format("code:{0},msg:{1}", m_ErrorInfo.m_nErrorCode, m_ErrorInfo.GetErrorInfo()));
                            break;
                        }
                        // The first cancellation check happens before anything is created on the
                        // host, so a cancelled task leaves nothing to remove.
                        if (m_status == (int)emVMTaskStat.VMTS_DISABLE)
                        {
                            nError = VMException.VMM_CANCELLED;
                            m_ErrorInfo.SetErrorInfo(nError, 0, "task has been cancel");
                        }
                        else
                        {
                            //Create virtual machine
                            CLog.WriteLine("VirtualMachine Name " + strNewVmName + ": Create new vitrualmachine");
                            // CreateNewVirtualMachine fills diskUUIDs, which is later looked up by
                            // new disk file name to find the matching VirtualDisk of the backup.
                            Hashtable diskUUIDs = new Hashtable();
                            nError = vExsi.CreateNewVirtualMachine(vmConfgInfo, strNewVmName, strDatestoreName,
                                            null, listDisks, newCpus, newMemorySize, ref diskUUIDs, ref vNewVm, null, _actualPath);
                            // On a free licence a failed creation is retried over SSH: the
                            // configuration text is fetched and the VM is built from it, and on
                            // success the error code and info are reset to 0. Otherwise the host's
                            // error is kept with a "[Ins:RestoreNewVm]" prefix.
                            if (nError != 0)
                            {
                                if (bFree)
                                {
                                    //esxi is freedom,restore from ssh
                                    string onlyConfgPath = "";
                                    CLog.WriteLine("esxi is freedom,restore vm from ssh:" + strBackupPath);
                                    string ret = InstantHelper.GetConfigFile(strBackupPath, false, out onlyConfgPath, cfgDataStore, true);
                                    if (ret.StartsWith("Error:"))
                                    {
                                        nError = 4218;
                                        m_ErrorInfo.SetErrorInfo(nError, 0, string.Format("restore config failed:{0},msg:{1}", nError, ret));
                                        CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                                        break;
                                    }
                                    //从远程获取新建虚拟机cfg,并从本地创建虚拟机
                                    var _err = CreateVMBySSH(vExsi, strNewVmName, vExsi.RestoreContext, ref vNewVm, ret, _actualPath);
                                    if (_err.GetErrorCode() != 0)
                                    {
                                        m_ErrorInfo = _err;
                                        CLog.WriteLine(string.Format("create new vm failed by ssh,code:{0},msg:{1}", m_ErrorInfo.m_nErrorCode, m_ErrorInfo.m_strErrorInfo));
                                        break;
                                    }
                                    else
                                    {
                                        nError = 0;
                                        m_ErrorInfo.SetErrorInfo(0, 0);
                                    }
                                }
                                else
                                {
                                    m_ErrorInfo = vExsi.GetErrorInfo();
                                    m_ErrorInfo.m_strErrorInfo = "[Ins:RestoreNewVm]" + m_ErrorInfo.m_strErrorInfo;
                                    CLog.WriteLine(string.Format("create new vm failed,code:{0},msg:{1}", m_ErrorInfo.m_nErrorCode, m_ErrorInfo.m_strErrorInfo));
                                    break;
                                }
                            }
                            //还原虚拟机启动菜单
                            string[] nvram = Directory.GetFiles(cfgPath, "*.nvram");
                            if (nvram.Length > 0)
                            {
                                ObjectContent[] results = m_svrUtil.GetObjectProperties(null, vNewVm.GetSelf(),
                                                    new string[] { "config" });
                                ObjectContent oc = results[0];
                                DynamicProperty[] propetyValue = oc.propSet;
                                VirtualMachineConfigInfo vmconfig = (VirtualMachineConfigInfo)propetyValue[0].val;
                                RestoreExistVmNvram(nvram[0], vmconfig.files.vmPathName);
                            }
                            // Two steps of 5 bring progress to 10 before the disk restore, which
                            // then fills the remaining 90.
                            m_iProgress += 5;
                            if (m_callBack != null)
                            {
                                m_callBack.SetTaskItemCompletedSize(m_iTaskId, strSubUuid, m_iProgress);
                            }

                            CLog.WriteLine("VirtualMachine Name " + strNewVmName + ": Get Disks info of Backuppoint");

                            // Each new VirtualDisk that has a backed-up counterpart becomes a
                            // RESTORE_DISK_PARAM with the old and new uuid and file name and a
                            // running index. Disks without one are only recorded for the
                            // descriptor fix-up; either way a repeated file name would make Add
                            // throw.
                            ObjectContent[] vNewVmResults = m_svrUtil.GetObjectProperties(null, vNewVm.GetSelf(),
                                                    new string[] { "config.hardware.device" });
                            ObjectContent vNewVmoc = vNewVmResults[0];
                            DynamicProperty[] vNewVmPropetyValue = vNewVmoc.propSet;
                            VirtualDevice[] vNewVmDevices = (VirtualDevice[])vNewVmPropetyValue[0].val;
                            int iLunid = 0;
                            Dictionary<string, string> diskFilesUUID = new Dictionary<string, string>();
                            foreach (VirtualDevice device in vNewVmDevices)
                            {
                                if (device.GetType() == typeof(VirtualDisk))
                                {
                                    RESTORE_DISK_PARAM param = new RESTORE_DISK_PARAM();
                                    VirtualDiskFlatVer2BackingInfo infoNew = (VirtualDiskFlatVer2BackingInfo)device.backing;
                                    VirtualDisk oldDisk = (VirtualDisk)diskUUIDs[infoNew.fileName];
                                    if (oldDisk == null)
                                    {
                                        //差异 独立
                                        diskFilesUUID.Add(infoNew.fileName, infoNew.uuid);
                                    } else {
                                        VirtualDiskFlatVer2BackingInfo infoOld = (VirtualDiskFlatVer2BackingInfo)oldDisk.backing;
                                        param.uuid = infoOld.uuid;
                                        param.filename = infoOld.fileName;
                                        param.index = iLunid;
                                        // Capacity is converted to 512-byte sectors, e.g.
                                        // 10737418240 bytes gives 20971520 sectors.
                                        param.total_sectors = ((VirtualDisk)device).capacityInBytes / 512;
                                        param.adapterType = 2;
                                        param.diskType = 1;
                                        param.hwVersion = 4;
                                        param.newuuid = infoNew.uuid;
                                        param.newfilename = infoNew.fileName;
                                        listDiskInfo.Add(param);
                                        iLunid++;
                                        diskFilesUUID.Add(infoNew.fileName, infoNew.uuid);
                                    }
                                }
                            }

                            m_iProgress += 5;
                            if (m_callBack != null)
                            {
                                m_callBack.SetTaskItemCompletedSize(m_iTaskId, strSubUuid, m_iProgress);
                            }
                            // A second cancellation check runs just before the long disk copy. A
                            // cancel here leaves nError non-zero, so the new VM is removed in the
                            // cleanup.
                            if (m_status == (int)emVMTaskStat.VMTS_DISABLE)
                            {
                                nError = VMException.VMM_CANCELLED;
                                m_ErrorInfo.SetErrorInfo(nError, 0, "task has been cancel");
                            }
                            else
                            {
                                if (m_callBack != null)
                                {
                                    m_callBack.SetTaskActionProgress(emVMTaskAction.VMTA_Progress, 0);
                                }

                                //Restore virtualmachine
                                CLog.WriteLine("VirtualMachine Name " + strNewVmName + ": Build Restore Disks Argusment");
                                // After the common restore arguments are built, the backup
                                // credentials are added and iBackupMode is set to 1 for the
                                // instant flow.
                                ARG_VDDK arg = GetRestoreArgusment(2, vNewVm.GetVmMorValue(), strThumbprint,
                                            listVerPaths, listDiskInfo);
                                arg.strbackupUser = strUserName;
                                arg.strbackupPW = strPW;
                                //Instant 
                                arg.iBackupMode = 1;
                                arg.InstantRestoreFiles = new ArrayList();
                                // History entries are paired with version paths by index, so trees
                                // needs at least as many entries as listVerPaths. If it has fewer,
                                // the index throws and the whole restore ends with 4200.
                                List<BackupTree> trees = BackupTree.GetBackupHistory(prePath);
                                CLog.WriteLine(Environment.NewLine + "------list restore disks-------------");
                                for (int i = 0; i < listVerPaths.Count; i++)
                                {
                                    InstantRestoreFile irf = new InstantRestoreFile();
                                    irf.listDisks = new ArrayList();
                                    irf.restoreFile = listVerPaths[i];
                                    irf.samePath = switchToStepLink ? 1 : 0;
                                    CLog.WriteLine(listVerPaths[i]);
                                    foreach (string item in trees[i].DiskNames)
                                    {
                                        irf.listDisks.Add(listVerPaths[i] + split + item);
                                        CLog.WriteLine(listVerPaths[i] + split + item);
                                    }

                                    arg.InstantRestoreFiles.Add(irf);
                                }

                                //保证按进度
                                Thread tRestore = new Thread(delegate (Object arg1)
                                {
                                    nError = m_wrapprer.BackupVMDisks(2, arg);
                                });

                                tRestore.Start();
                                while (!tRestore.Join(1000))
                                {
                                    int progress = m_wrapprer.GetProgress();
                                    // The wrapper's 0 to 100 is mapped onto 10 to 100 and only
                                    // ever raised, e.g. 50 gives 10 + 45 = 55. The callback,
                                    // however, is sent the raw value.
                                    if (progress > 0 && m_iProgress < 10 + (progress * 90) / 100)
                                    {
                                        m_iProgress = 10 + (progress * 90) / 100;
                                    }
                                    if (m_callBack != null)
                                    {
                                        m_callBack.SetTaskItemCompletedSize(m_iTaskId, strSubUuid, progress);
                                    }
                                }

                                if (nError != 0)
                                {
                                    CLog.WriteLine("Restore VirtualMachine is failed!");
                                }
                                else
                                {
                                    // Only after a successful restore are the disk descriptors
                                    // patched and the final total size, taken from the wrapper,
                                    // reported; progress stops at 99 until the end.
                                    ModifyDDB(diskFilesUUID, esxi);
                                    m_iProgress = 99;
                                    m_taskTotalsize = m_wrapprer.GetTaskTotalSize();
                                    if (m_callBack != null)
                                    {
                                        m_callBack.SetTaskItemCompletedSize(m_iTaskId, strSubUuid, m_iProgress);
                                        m_callBack.SetTaskItemTotalSize(m_iTaskId, strSubUuid, m_taskTotalsize);
                                    }
                                }
                            }
                        }
                    }
                } while (false);
            }
            catch (System.Exception e)
            {
                // Anything not caught inside the loop, such as a failed cast or index, is reported
                // as 4200 with the exception's HResult.
                nError = 4200;
                m_ErrorInfo.SetErrorInfo(nError, e.HResult,
                        string.Format("restore new vm failed,unknow reason,code:{0},msg:{1}", nError, e.Message));
                CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
            }

            // A VM created before a failure is removed, through the free-licence helper or the
            // host connection. An error during removal is only logged, so the original result
            // stands.
            if (nError != 0 && vNewVm != null)
            {
                try
                {
                    if (bFree)
                    {
                        if(vNewVm!=null) freeEsxi.RemoveVirtualMachine(vExsi,vNewVm.GetSelf());
                    }
                    else
                    {
                        vExsi.RemoveVirtualMachine(vNewVm.GetSelf());
                    }
                }
                catch (Exception e)
                {
                    CLog.WriteLine("finally remove vm error:" + e.Message);
                }
            }
            // The callback receives TR_SUCCESS only when nError is 0, while the code and text it
            // gets come from m_ErrorInfo.
            if (nError == 0) m_iProgress = 100;
            if (m_callBack != null)
            {
                m_callBack.SetTaskItemCompletedSize(m_iTaskId, strSubUuid, m_iProgress);
                m_callBack.SetTaskItemStat(m_iTaskId, strSubUuid, emTaskStat.TS_FINISHED);
                CLog.WriteLine(string.Format("finally,nError:{0}, Code:{1},msg:{2}", nError, m_ErrorInfo.GetErrorCode(), m_ErrorInfo.GetErrorInfo()));
                m_callBack.SetTaskItemResult(m_iTaskId, strSubUuid,
                                    nError == 0 ? emTaskResult.TR_SUCCESS : emTaskResult.TR_FAIL,
                                    m_ErrorInfo.GetErrorCode(), m_ErrorInfo.GetErrorInfo());
            }
            // Directory.Delete without recursion throws on a folder that still has content. That
            // exception is only logged, and the later cleanup steps still run.
            try
            {
                //脏数据不理 +_-
                if (!string.IsNullOrEmpty(tmpdir) && Directory.Exists(tmpdir))
                    Directory.Delete(tmpdir);
            }
            catch (Exception e)
            {
                CLog.WriteLine("restoreNew=>clear tmp link error:" + e.Message);
            }
            // The StepLink copy is removed with ClearTemp so that read-only files in it do not
            // stop the deletion.
            if (!string.IsNullOrEmpty(newpath) && Directory.Exists(newpath))
            {
                ClearTemp(newpath);
            }
            // The share is disconnected only if it was connected at the start.
            if (strNasPath != "")
            {
                DisConnectRemotePath(strNasPath);
            }
            CLog.WriteLine("VirtualMachine Name " + strNewVmName + ": Restore end!");
            return nError;
        }

        /// <summary>
        /// Each descriptor is downloaded from the host, rewritten without its "ddb.deletable" lines
        /// and uploaded back to the same path. A disk whose download fails is skipped, while an
        /// exception triggers one reconnect and a second pass from the first disk; a second
        /// exception ends the loop.
        /// </summary>
        private void ModifyDDB(Dictionary<string, string> diskUUIds, CvExsi cvExsi)
        {
            bool remochanged = false;
            bool osChanged = false;
            while (!remochanged)
            {
                try
                {
                    CLog.WriteLine("change ddb");
                    foreach (var key in diskUUIds.Keys)
                    {
                        // A fresh GUID name keeps local copies of different disks, and of parallel
                        // restores, from overwriting each other.
                        var diskPath = AppDomain.CurrentDomain.BaseDirectory + "Data\\" + Guid.NewGuid().ToString() + ".vmdk";
                        if (File.Exists(diskPath)) File.Delete(diskPath);
                        var res = cvExsi.DownloadFile(diskPath, key);
                        if (!string.IsNullOrEmpty(res))
                        {
                            CLog.WriteLine("download disk error:" + res);
                            continue;
                        }
                        //轮询查找 deleteble字段，修改，再上传
                        var lines = File.ReadAllLines(diskPath);
                        // All lines are read into memory before the writer opens the same file, so
                        // truncating it loses nothing.
                        var stream = new StreamWriter(diskPath);
                        foreach (var line in lines)
                        {
                            if (line.StartsWith("ddb.deletable")) continue;
                            stream.WriteLine(line);
                        }
                        stream.Close();
                        res = cvExsi.UploadFile(diskPath, key);
                        if (!string.IsNullOrEmpty(res)) CLog.WriteLine("upload disk error:" + res);
                    }
                    // Set only after every disk has been handled without an exception; a download
                    // or upload error text does not prevent it.
                    remochanged = true;
                }
                catch (Exception ex)
                {
                    if (!osChanged)
                    {
                        CLog.WriteLine("change ddb flag failed:" + ex.Message);
                        //重连试试
                        cvExsi.GetService().Reconnect();
                        osChanged = true;
                    }
                    else
                    {
                        // After the one reconnect has been used, a second failure ends the loop
                        // and leaves the remaining descriptors unchanged.
                        remochanged = true;
                    }
                }
            }
        }

        /// <summary>
        /// Clears the read-only flag on each top-level file and deletes it before the recursive
        /// delete, because a read-only file makes deletion throw. Any failure is only logged and
        /// leaves the rest of the folder in place.
        /// </summary>
        private void ClearTemp(string dir)
        {
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
            {
                var all = Directory.GetFiles(dir);
                try
                {
                    foreach (var f in all)
                    {
                        DisableReadOnly(f);
                        File.Delete(f);
                    }
                    Directory.Delete(dir, true);
                }
                catch (Exception ex)
                {
                    CLog.WriteLine("remve tmpdir failed:" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Only the ReadOnly bit is cleared and the other attributes are kept. Errors are swallowed
        /// so that the following File.Delete is the call that reports a problem.
        /// </summary>
        private static void DisableReadOnly(string f)
        {
            try
            {
                // 取消只读设置
                FileAttributes attr = File.GetAttributes(f);
                if ((attr & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    attr = attr & ~FileAttributes.ReadOnly;
                    File.SetAttributes(f, attr);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
