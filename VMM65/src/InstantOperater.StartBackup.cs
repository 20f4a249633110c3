/*
 * Provides the backup steps of an instant-backup operator. It prepares scratch folders and
 * link-based paths on the backup drive and checks free space. It copies VM disks between
 * datastores on the ESXi host, runs the disk-core backup on a worker thread while polling its
 * progress, records backup history and undoes leftovers afterwards. ESXi copy progress arrives
 * through the esxi.TaskProgess event; the copy methods attach Esxi_TaskProgess for their duration,
 * and it maps task percentages into the overall bar using clearEntity.startPercent and
 * clearEntity.diskPercent. Failures come back as integer codes, with details stored in
 * m_ErrorInfo.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Management;
using System.Threading;
using System.Security.Cryptography;
using VDDKWrapper;
using Vim25Api;
using VMDiskCore;
using Newtonsoft.Json;
using System.Runtime.InteropServices.ComTypes;
using GARVEVAN.SshIns;
using System.Runtime.InteropServices;
using VMHelper;

namespace VMM65
{
    public partial class InstantOperater
    {
        /// <summary>
        /// Returns a new res_&lt;32 hex chars&gt; folder under "DORTAVIK NFS Mount", or a string
        /// starting "Error:" instead of throwing, so callers must check that prefix. The drive
        /// comes from strLastVerPath when its second character is ':', otherwise from the
        /// application base directory; e.g. "E:\bk\vm1" gives "E:\DORTAVIK NFS
        /// Mount\res_&lt;hex&gt;". strLastVerPath needs at least two characters, because it is read
        /// before the try.
        /// </summary>
        private string MakeTempDirectory(string strLastVerPath, string sp)
        {
            string lastVer = strLastVerPath;
            string str_res = "";
            
            if(strLastVerPath.Substring(1,1) == ":")
                str_res = strLastVerPath.Substring(0,3) + "DORTAVIK NFS Mount\\res_" + Guid.NewGuid().ToString().Replace("-","");
            else
                str_res = AppDomain.CurrentDomain.BaseDirectory.Substring(0,3) + "DORTAVIK NFS Mount\\res_" + Guid.NewGuid().ToString().Replace("-", "");
            try
            {
                Directory.CreateDirectory(str_res);
                // GetFiles is not recursive, so only files directly in the last-version folder are
                // considered.
                string[] files = Directory.GetFiles(path2LocalUNC(strLastVerPath));
                foreach (string s in files)
                {
                    // Disk images are skipped; every other file in the folder is copied.
                    if (!s.EndsWith(".vmdk"))
                    {
                        // Only the name after the last backslash is kept, so each copy lands flat
                        // in the new folder; an existing target makes File.Copy throw, which the
                        // catch turns into the error string.
                        string name = s.Substring(s.LastIndexOf("\\") + 1);
                        File.Copy(s, str_res + "\\" + name);
                    }
                }
                return str_res;
            }
            catch (Exception ep)
            {
                return "Error:make temp res dir failed:" + ep.Message;
            }
        }
        /// <summary>
        /// Rewrites strDesPath so it passes through a new link to its parent folder. The parent
        /// folder is everything before the last sp, and the last segment is the VM folder. Example
        /// with sp "\": "E:\backup\vm1" creates link "E:\DORTAVIK NFS Mount\&lt;guid&gt;" to
        /// "E:\backup" and sets strDesPath to "E:\DORTAVIK NFS Mount\&lt;guid&gt;\vm1". Returns the
        /// link path, or "" with strDesPath unchanged when linking fails.
        /// </summary>
        private string ConvertPath(ref string strDesPath, string sp)
        {
            string NPath = strDesPath;

            string backserverPath = NPath.Substring(0, NPath.LastIndexOf(sp));
            string strVmPath = NPath.Substring(backserverPath.Length + 1);

            string str_temp = "";
            // A parent without a drive letter, such as a UNC share, gets its mount folder on the
            // root of the application's drive instead.
            if (backserverPath.Substring(1, 1) == ":")
                str_temp = backserverPath.Substring(0, 3) + "DORTAVIK NFS Mount";
            else
                str_temp = Path.GetPathRoot(AppDomain.CurrentDomain.BaseDirectory) + "DORTAVIK NFS Mount";

            if (!Directory.Exists(str_temp))
                Directory.CreateDirectory(str_temp);

            str_temp = Path.Combine(str_temp, Guid.NewGuid().ToString().Replace("-", ""));

            // CreateLink signals success with a null or empty string and failure with message
            // text, which both checks below rely on.
            string ret = PShell.CreateLink(str_temp, backserverPath);
            if (!string.IsNullOrEmpty(ret))
            {
                // A failed attempt is retried once with the \\?\ extended-length prefix, unless
                // the path already carries it.
                if (!backserverPath.StartsWith(@"\\?\"))
                {
                    backserverPath = @"\\?\" + backserverPath;
                    ret = PShell.CreateLink(str_temp, backserverPath);
                }
            }
            if (!string.IsNullOrEmpty(ret))
            {
                CLog.WriteLine("create lk failed:" + ret);
                return "";
            }

            strDesPath = str_temp + sp + strVmPath;

            return str_temp;
        }

        /// <summary>
        /// return 4253 if network space is not enough
        /// </summary>
        private int CheckStorageSize(CVirtualMachine vm, string strDesPath)
        {
            // Total need is the sum of m_llSizeAlloc over every disk: disks of 40 and 60 need 100,
            // so a reported free space of 90 yields 4253. A result of -1 from the space query lets
            // the check pass, as does any positive value at least as large as the total.
            long vmSize = 0;
            foreach (var item in vm.m_listDisks)
            {
                CvDisk disk = item as CvDisk;
                vmSize += disk.m_llSizeAlloc;
            }

            double dfSize = PShell.CheckNetworkPathSpace(strDesPath);

            if (dfSize == -1)
                return 0;

            return (dfSize > 0 && dfSize >= vmSize) ? 0 : 4253;
        }
        /// <summary>
        /// Copies, through ESXi tasks, the disks listed in cannotBackupDisks into the destination
        /// datastore folder, and narrows the progress window to match. Returns 0, VMM_CANCELLED, or
        /// 4259 for any copy failure or exception.
        /// </summary>
        private int BackupIndependent(List<VDDKWrapper.BACKUP_DISK_PARAM> cannotBackupDisks, CVirtualMachine vm, string dsName, string baseEsxiPath)
        {
             
            int ret = 0;

            //得到 esxi 已操作的进度条
            esxi.TaskProgess += Esxi_TaskProgess;
            try
            {
                int index = -1;
                long vmLen = 0;
                long canRetoreLen = 0;
                List<CvDisk> independentdisks = new List<CvDisk>();
                foreach (var item in vm.m_listDisks)
                {
                    CvDisk disk = item as CvDisk;
                    // A disk is selected when any entry's filename ends with its storage path;
                    // every disk still adds to vmLen so the selected share can be computed.
                    if (cannotBackupDisks.Exists(bd => bd.filename.EndsWith(disk.m_strStoragePath)))
                    {
                        independentdisks.Add(disk);
                        canRetoreLen += disk.m_llSizeAlloc;
                    }
                    vmLen += disk.m_llSizeAlloc;

                }


                // The selected share is rounded to two decimals and then scaled: 30 of 100 gives
                // 0.30 and then 30. A vmLen of zero makes the decimal division throw, which ends
                // as 4259.
                decimal percent = Math.Round(Convert.ToDecimal(canRetoreLen) / vmLen, 2) * 100;

                // On a free ESXi host the folder is looked up from the datastore name; otherwise
                // baseEsxiPath is used as given.
                string desDatastorePath = esxi.m_bFree ? esxi.GetDatastorePath(dsName) : baseEsxiPath;
                // With startPercent 10, diskPercent 80 and percent 30, startPercent becomes
                // 10+24=34 and then diskPercent becomes 80*70/100=56; Esxi_TaskProgess maps task
                // progress into this new window.
                clearEntity.startPercent += Convert.ToInt32(clearEntity.diskPercent * percent / 100);
                clearEntity.diskPercent = Convert.ToInt32(clearEntity.diskPercent * (100 - percent) / 100);
                foreach (CvDisk disk in independentdisks)
                {
                    // Cancellation is checked only between disks, so a copy already running
                    // finishes before the loop stops.
                    if (m_status == RPC.TASK.TaskStatus.Cancelling)
                    {
                        ret = VMException.VMM_CANCELLED;
                        break;
                    }

                    index++;
                    decimal len = Convert.ToDecimal(Math.Round(Convert.ToDouble(disk.m_llSizeAlloc) / vmLen, 2));

                    // The n-th selected disk is paired with cannotBackupDisks[n], so both lists
                    // must be in the same order even though selection matched by name.
                    string name = cannotBackupDisks[index].desname;
                    // The name after the last separator is used, taking backslash when it appears
                    // past position 0 and forward slash otherwise.
                    char es = name.IndexOf("\\") > 0 ? '\\' : '/';
                    name = name.Substring(name.LastIndexOf(es) + 1);
                    string cf = vm.GetAdapterType( cannotBackupDisks[index].adapterType);
                    Vim25Api.ManagedObjectReference taskVm = esxi.CopyDiskBetweenDatastore(disk.m_strStoragePath, desDatastorePath + "/" + name, cf);

                    // The third argument is percent*len*100, e.g. 30 and 0.30 give 900.
                    string error = esxi.ShowProcessByTask(taskVm, operCancel, Convert.ToInt32(percent * len * 100), vm);
                    if (!string.IsNullOrEmpty(error))
                    {
                        // A failed task counts as cancellation when operCancel is in Cancelling,
                        // and as 4259 otherwise; the first failure ends the loop.
                        ret = operCancel.TaskStatus == RPC.TASK.TaskStatus.Cancelling ? VMException.VMM_CANCELLED : 4259;
                        m_ErrorInfo.SetErrorInfo(ret, 1, error);
                        CLog.WriteLine(string.Format("BackupIndependentDisk copy failed,code:{0},msg:", ret) + error);
                        break;
                    }

                }
            }
            catch (Exception ep)
            {
                ret = 4259;
                CLog.WriteLine(string.Format("BackupIndependentDisk failed,code:{0},msg:", ret) + ep.Message);
                m_ErrorInfo.SetErrorInfo(ret, ep.HResult, ep.Message);
            }
            finally
            {
                // The handler is detached even after an exception, so later ESXi tasks no longer
                // move this operation's progress.
                esxi.TaskProgess -= Esxi_TaskProgess;
            }
            return ret;
        }
        
        
        /// <summary>
        /// Undoes work recorded in clearEntity, logging errors instead of throwing. The app setting
        /// ClearFlag "99" skips it entirely. It always restores the config through InstantHelper
        /// and removes the search link, copied disks and temp links. With success false it also
        /// removes added disks and the saved configuration.
        /// </summary>
        private void ClearUp( bool success = false)
        {
            string t = ConfigurationSettings.AppSettings.Get("ClearFlag");
            if (t == "99")//do not clear up
            {
                return;
            }
            try
            {
                if (!string.IsNullOrEmpty(clearEntity.BeforeAddDiskCfgFile) && File.Exists(clearEntity.BeforeAddDiskCfgFile))
                {
                    InstantHelper.ClearUp(clearEntity.BeforeAddDiskCfgFile, clearEntity.CfgSaveDirectory, success, true);
                }
                if (Directory.Exists(clearEntity.DiskSearchPath))
                {
                    try
                    {
                        // A non-recursive Directory.Delete on a link removes the link itself and
                        // leaves the target's files in place.
                        Directory.Delete(clearEntity.DiskSearchPath);
                        CLog.WriteLine("Symbolic link deleted successfully.");
                    }
                    catch (Exception lkdel)
                    {
                        CLog.WriteLine("Error deleting symbolic link: " + lkdel.Message);
                        CLog.WriteLine(clearEntity.DiskSearchPath);
                    }
                }

              
                foreach (string d in clearEntity.CopyDisks)
                {
                    CLog.WriteLine("remove cp:" + d);
                    try
                    {
                        if (File.Exists(d)) File.Delete(d);
                    }
                    catch (Exception epDel)
                    {
                        CLog.WriteLine("remove cp error:" + epDel.Message);
                        // A copied disk that cannot be deleted is appended to Data\cp.txt under
                        // the base directory; a failure to write that list is ignored.
                        try
                        {
                            string path = AppDomain.CurrentDomain.BaseDirectory + "Data";
                            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
                            path = AppDomain.CurrentDomain.BaseDirectory + "Data\\cp.txt";
                            StreamWriter sw = new StreamWriter(path, true);
                            sw.WriteLine(d);
                            sw.Close();
                        }
                        catch { }
                    }
                }
                foreach (string l in clearEntity.TempLinks)
                {
                    if (!string.IsNullOrEmpty(l) && Directory.Exists(l))
                        Directory.Delete(l);
                }
                
                // Everything below is rollback that runs only after a failed backup.
                if (success)
                {
                    return;
                }

                //删除ESXi Host的新建的磁盘
                if (clearEntity.ifAddDisk)
                {
                    foreach (string str in clearEntity.AddDisks)
                    {
                        try
                        {
                            // A datastore path such as "[ds1] vm/x.vmdk" yields the name "ds1" to
                            // find the datastore; any other entry is treated as a local file.
                            if (str.StartsWith("["))
                            {
                                string datastoreName = str.Substring(1, str.IndexOf("]") - 1);
                                CvDatastore dsa = esxi.FindDiskDatastore(datastoreName);
                                if (dsa != null)
                                    dsa.DeleteFolder(str, true);
                            }
                            else
                            {
                                File.Delete(str);
                            }
                        }
                        catch (Exception ep)
                        {
                            CLog.WriteLine("    ->remove add disk failed:" + str + ", error:" + ep.Message);
                        }
                    }
                }

                // Without iSCSI the saved configuration is a local folder, deleted recursively,
                // and the first *_ins.vmx in the last-version folder is removed as well.
                if (!clearEntity.iscsi)
                {
                    if (Directory.Exists(clearEntity.CfgSaveDirectory))
                    {
                        try
                        {
                            Directory.Delete(clearEntity.CfgSaveDirectory, true);
                        }
                        catch (Exception ep)
                        {
                            CLog.WriteLine("Remove backup directory error after backup failed:" + ep.Message);
                        }
                    }
                    //delete instant back cfg file
                    if (!string.IsNullOrEmpty(clearEntity.strLastVerPath))
                    {
                        string[] vmxfiles = Directory.GetFiles(clearEntity.strLastVerPath, "*_ins.vmx");
                        if (vmxfiles.Length > 0)
                            File.Delete(vmxfiles[0]);
                    }
                }
                else
                {
                    // With iSCSI, CfgSaveDirectory is a datastore path, so the bracketed name
                    // picks the datastore that deletes the folder.
                    string dsName = clearEntity.CfgSaveDirectory.Substring(1, clearEntity.CfgSaveDirectory.IndexOf("]") - 1);
                    CvDatastore ds = esxi.FindDiskDatastore(dsName);
                    if (ds != null)
                        ds.DeleteFolder(clearEntity.CfgSaveDirectory, false);
                }

            }
            catch (Exception ex)
            {
                CLog.WriteLine("clearup failed:" + ex.Message);
            }
        }
        /// <summary>
        /// Adds one entry to the backup history: the history is loaded from lastVerPath (null is
        /// treated as ""), appended to, and saved to localPath. The new entry's Index equals the
        /// number of earlier entries, and its time is DateTime.Now ticks. Errors are only logged.
        /// </summary>
        private void SaveBackupHistory(List<string> newDisks, string backupType, string snapshotName, string localPath, string saveDirectory, string lastVerPath)
        {
            string savePath = localPath;
            string strNasPath = "";
            bool isAppendHistory = true;
            try
            {
                // Each step drops the text up to the first separator when one appears past
                // position 0: "bk/vm1" becomes "vm1", and then "a\b" would become "b".
                if (saveDirectory.IndexOf("/") > 0) saveDirectory = saveDirectory.Substring(saveDirectory.IndexOf("/") + 1);
                if (saveDirectory.IndexOf("\\") > 0) saveDirectory = saveDirectory.Substring(saveDirectory.IndexOf("\\") + 1);

                List<BackupTree> backupTree = BackupTree.GetBackupHistory(lastVerPath ?? "");
                BackupTree backup = new BackupTree() { Index = backupTree.Count, SnapshotName = snapshotName, SnapshotTime = DateTime.Now.Ticks, BackupType = backupType, SaveDirectory = saveDirectory };
                backup.DiskNames.AddRange(newDisks);
                backupTree.Add(backup);

                BackupTree.SaveBackupHistory(localPath, backupTree, isAppendHistory);

                if (!string.IsNullOrEmpty(strNasPath)) esxi.UploadFile(localPath, savePath);

            }
            catch (Exception e)
            {
                CLog.WriteLine("save history failed:" + e.Message);
            }

        }
        /// <summary>
        /// Copies every VM disk to baseDiskPath/newDisks[i] with t_disks[i] as the third argument;
        /// both lists must match the disk list in order and be at least as long. Returns 0,
        /// VMM_CANCELLED or 4259.
        /// </summary>
        private int StartBackupIscsi(CVirtualMachine vm, RPC.TASK.ITaskCallBack m_callBack, string baseDiskPath, List<string> newDisks, List<string> t_disks)
        {
            int error = 0;


            esxi.TaskProgess += Esxi_TaskProgess;
            try
            {
                int index = -1;
                long size = 0;


                //计算所有磁盘的大小
                foreach (var item in vm.m_listDisks)
                {
                    CvDisk disk2 = item as CvDisk;
                    size += disk2.m_llSizeAlloc;
                }
                CLog.WriteLine("begin copy disk.");
                foreach (var item in vm.m_listDisks)
                {
                    if (m_status == RPC.TASK.TaskStatus.Cancelling)
                    {
                        error = VMException.VMM_CANCELLED;
                        CLog.WriteLine("task has been cancelled.");
                        break;
                    }

                    index++;
                    CvDisk disk = item as CvDisk;
                    decimal len = Convert.ToDecimal(Math.Round(Convert.ToDouble(disk.m_llSizeAlloc) / size, 2));

                    CLog.WriteLine("copy disk:" + disk.m_strStoragePath + " to " + baseDiskPath + "/" + newDisks[index]);
                    Vim25Api.ManagedObjectReference task = esxi.CopyDiskBetweenDatastore(disk.m_strStoragePath, baseDiskPath + "/" + newDisks[index], t_disks[index]);
                    CLog.WriteLine("copy begin,taskID:" + task.Value);
                    // The weight is 80 times the disk's share in percent: a disk that is 25% of
                    // the total gives 0.25 and then 2000.
                    string t_er = esxi.ShowProcessByTask(task, operCancel, Convert.ToInt32(80 * (len * 100)), vm);
                    if (!string.IsNullOrEmpty(t_er))
                    {
                        error = operCancel.TaskStatus == RPC.TASK.TaskStatus.Cancelling ? VMException.VMM_CANCELLED : 4259;
                        m_ErrorInfo.SetErrorInfo(error, 1, t_er);
                        CLog.WriteLine(string.Format("copy error, taskID:{0},error:{1},message:{2}", task.Value, error, t_er));
                        break;
                    }
                    CLog.WriteLine("copy finish, taskID:" + task.Value);
                }

            }
            catch (Exception ep)
            {
                error = 4259;
                m_ErrorInfo.SetErrorInfo(error, ep.HResult, ep.Message);
            }
            finally
            {
                esxi.TaskProgess -= Esxi_TaskProgess;
            }
            return error;
        }

        /// <summary>
        /// Maps a task's percent into the current window. With startPercent 34, diskPercent 56 and
        /// progress 50, it gives 34+28=62. m_iProgress only moves forward, and it is reported
        /// whenever a callback exists and the task is not cancelling.
        /// </summary>
        private void Esxi_TaskProgess(object sender, TaskProcessEventArgs e)
        {
            int progress = e.Progress;
            if (progress > 0 && m_iProgress < clearEntity.startPercent + (progress * clearEntity.diskPercent / 100))
            {
                m_iProgress = clearEntity.startPercent + (progress * clearEntity.diskPercent / 100);
            }

            if (m_callBack != null && m_status != RPC.TASK.TaskStatus.Cancelling)
            {
                m_callBack.SetTaskActionProgressAndItemCompleted(m_iTaskId, e.VM.GetUUid(), m_iProgress);
            }
        }
        /// <summary>
        /// Runs m_vmdiskProgram.Startup with param serialized as JSON on a worker thread, while
        /// this thread polls progress every two seconds. It returns the code the worker stored in
        /// error, which is read only after the thread has ended. Overall progress is startProgress
        /// plus prog scaled by percent.
        /// </summary>
        private int StartBackup(CVirtualMachine vm, VDDKWrapper.EXECUTE_PARAM param, string strNasPath, string strUserName, string strPW, RPC.TASK.ITaskCallBack m_callBack, bool isFreeEsxi, int percent = 85, int startProgress = 10, bool isRelocate = false)
        {
            int error = 0;
            bool sshClose = isFreeEsxi;


            m_vmdiskProgram = new VMDiskCore.CVMDiskCoreProgram();

            var thrEveryMetaCheck = new Thread((obj) =>
            {
                try
                {
                    MappingID();

                    if (!string.IsNullOrEmpty(strNasPath))
                    {
                        CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Backup disks!");

                        if (!strNasPath.EndsWith("\\")) strNasPath += "\\";
                    }

                    error = m_vmdiskProgram.Startup(vm.m_strName, JsonConvert.SerializeObject(param));
                    if (error != 0)
                    {
                        // Code 4308 is passed to CheckDiskSpace, whose result replaces it.
                        if (error == 4308)
                        {
                            CLog.WriteLine("wrapper error:" + error);
                            error = CheckDiskSpace(vm.m_strName, error);
                        }
                        // On a free host, a server IP that does not answer ping turns the code
                        // into 4272; otherwise the code is kept with an empty message.
                        if (sshClose)
                        {

                            if (AmPing.Ping( m_svrUtil.GetIpAddr()))
                            {
                                CLog.WriteLine("ping server ip is OK.");

                                m_ErrorInfo.SetErrorInfo(error, m_wrapprer.GetHResult(), "");
                            }
                            else
                            {
                                error = 4272;
                                m_ErrorInfo.SetErrorInfo(error, m_wrapprer.GetHResult(), "");
                            }
                            CLog.WriteLine("BackDisk Faild; Code :" + error + "; WinCode:" + m_wrapprer.GetHResult() + "; Message :" + m_ErrorInfo.GetErrorInfo());
                        }
                        else
                        {
                            m_ErrorInfo.SetErrorInfo(error, m_wrapprer.GetHResult(), m_wrapprer.GetErrorInfo());
                            CLog.WriteLine(string.Format("BackDisk Faild; ret.Code:{0},wrapper.Code :",error) + m_wrapprer.GetErrorCode() + "; WinCode:" + m_wrapprer.GetHResult() + "; Message :" + m_wrapprer.GetErrorInfo());
                        }
                    }
                }
                catch (Exception ep)
                {
                    error = 4259;// MyConstant.ERROR_WRAPPER_EXECUTE;
                    string strMsg = "Type :" + ep.GetType().ToString() + "; Message: " + ep.Message.ToString();
                    m_ErrorInfo.SetErrorInfo(error, ep.HResult, strMsg);
                    CLog.WriteLine("m_wrapprer.Execute Fail ; " + strMsg);
                    CLog.WriteLine("StackTrace:" + ep.StackTrace.ToString());
                }
            });
            thrEveryMetaCheck.Start();

            #region Show Pecent 
            int pr = 0;
            // Join(2000) both waits for the worker and paces the polling; the loop ends as soon as
            // the worker exits, without a final report.
            while (!thrEveryMetaCheck.Join(2000))
            {
                #region Show Progress
                int prog = m_vmdiskProgram.GetProgress();
                if (prog > 0)
                {
                    // With startProgress 10, percent 85 and prog 40, the bar becomes 10+34=44, and
                    // it never goes back.
                    if (m_iProgress < startProgress + (prog * percent / 100))
                        m_iProgress = startProgress + (prog * percent / 100);
                }

                // A report is sent when prog or m_iProgress has changed, and only when a
                // callback is set and the task is not being cancelled.
                if ((prog > 0 && pr != prog || (m_iProgress > 0 && m_iProgress != pr)) && m_callBack != null && m_status != RPC.TASK.TaskStatus.Cancelling)//report progress need threh report
                {
                    // A relocation reports the raw prog instead of the mapped value; pr remembers
                    // whichever value was sent, so later changes are detected against it.
                    if (isRelocate)
                    {

                        m_callBack.SetTaskActionProgressAndItemCompleted(m_iTaskId, vm.GetUUid(), prog);
                        pr = prog;
                    }
                    else
                    {
                        m_callBack.SetTaskActionProgressAndItemCompleted(m_iTaskId, vm.GetUUid(), m_iProgress);
                        pr = m_iProgress;//recode last progress data.
                    }
                }

                #endregion Show Progress
            }
            #endregion Show Pecent 

            return error;
        }

        
    }
}
