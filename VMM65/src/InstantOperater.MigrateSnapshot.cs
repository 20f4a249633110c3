/*
 * Moves a running source VM's disks onto a prepared destination VM and cleans up afterwards.
 * MigrateSnapshot runs up to two rounds of snapshot, disk collection and backup straight to the
 * destination. After the first round the source VM is powered off, so the second round carries
 * only the changes made in between. Between rounds the saved config file becomes the base for the
 * next round's change IDs. ClearSnapshot, PowerOffVM and ClearBackupCache are the cleanup steps it
 * shares with RemoveMigrateVM. They use the source host flag esxi.m_bFree, the task status
 * m_status and m_ErrorInfo, which are shared instance state.
 */
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;
using RPC.CMN;
using RPC.TASK;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Management;
using System.Threading;
using VDDKWrapper;
using Vim25Api;

namespace VMM65
{
    public partial class InstantOperater
    {
        #region 快照还原

        /// <summary>
        /// Maps a datastore path such as "[ds1] vm1/vm1.vmx" to a folder on this machine and copies
        /// that folder's config.aci to localSrcCfg. Returns "success" only when the copy succeeds;
        /// every other outcome, including an unknown datastore or a missing folder or file, returns
        /// "".
        /// </summary>
        private string DownloadFromLocal(string strVMFilePath, string localSrcCfg)
        {
            // Takes everything after "] ", so "[ds1] vm1/vm1.vmx" gives "vm1/vm1.vmx". If "] " is
            // absent, IndexOf gives -1 and the substring starts at index 1.
            string folderName = strVMFilePath.Substring(strVMFilePath.IndexOf("] ") + 2);
            CLog.WriteLine("dn frm lo-folder1:" + folderName, "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 3607);
            // IndexOf > 0 means the last segment is dropped only when a slash appears after the
            // first character. For example "vm1/vm1.vmx" becomes "vm1" and "a/b/c.vmx" becomes
            // "a\b".
            if (folderName.IndexOf("/") > 0)
            {
                folderName = folderName.Substring(0, folderName.LastIndexOf("/")).Replace("/", "\\");
                CLog.WriteLine("dn frm lo-folder2:" + folderName, "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 3611);
            }
            // Reads the text between the leading "[" and the first "]", so "[ds1] vm1/vm1.vmx"
            // gives "ds1". The path must start with "[" for this to give the name.
            string disk = strVMFilePath.Substring(1, strVMFilePath.IndexOf("]") - 1);
            CvDatastore diskDatastore = esxi.FindDiskDatastore(disk);
            string result;
            // Only datastores whose device UUID contains a colon, or that list device names, can
            // be mapped to a local path. Any other datastore falls through to the final "" result.
            if (diskDatastore != null && (diskDatastore.m_strDevUuid.IndexOf(":") > 0 || diskDatastore.m_deviceNames.Count > 0))
            {
                string deviceName = "";
                // The colon form uses the text after the first colon. Otherwise the second device
                // name (index 1) is used, so a list holding a single name leaves deviceName empty
                // and returns "".
                if (diskDatastore.m_strDevUuid.IndexOf(":") > 0) deviceName = diskDatastore.m_strDevUuid.Split(':')[1];
                else if (diskDatastore.m_deviceNames.Count > 1) deviceName = diskDatastore.m_deviceNames[1];
                if (string.IsNullOrEmpty(deviceName)) return "";
                if (deviceName.StartsWith("/")) deviceName = deviceName.Substring(1);
                string path = deviceName;
                // The prefix test ignores case. The NFS branch resolves the path through PShell,
                // whose result may start with "Error:", which the check below turns into "".
                if (deviceName.ToLower().StartsWith("$aomeinfs"))
                {
                    string errMsg = "";
                    path = PShell.GetNfsLocalPath(deviceName, out errMsg);
                }
                else
                {
                    // Puts a colon after the first character, so "d/vmstore" becomes "d:\vmstore"
                    // (Linux: the export is the local folder itself).
                    path = Path.DirectorySeparatorChar == '/' ? "/" + path : path.Insert(1, ":").Replace("/", @"\");
                }
                if (!path.StartsWith("Error:"))
                {
                    CLog.WriteLine("dn frm lo:" + path, "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 3645);
                    string folderPath = Path.Combine(path, folderName);
                    if (!Directory.Exists(folderPath))
                    {
                        result = "";
                    }
                    else
                    {
                        string cfgFilePath = Path.Combine(folderPath, "config.aci");
                        if (!File.Exists(cfgFilePath))
                        {
                            result = "";
                        }
                        else
                        {
                            try
                            {
                                // File.Copy without the overwrite flag throws if localSrcCfg
                                // already exists. That exception, like any other, is logged and
                                // the method returns "".
                                File.Copy(cfgFilePath, localSrcCfg);
                                result = "success";
                            }
                            catch (Exception ex)
                            {
                                CLog.WriteLine("dn frm lo failed:" + ex.Message, "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 3662);
                                result = "";
                            }
                        }
                    }
                    return result;
                }
            }
            result = "";
            return result;
        }
        /// <summary>
        /// 清除瞬间还原的虚拟机资源
        /// </summary>
        /// <param name="isFreeESXi"></param>
        /// <returns></returns>
        public bool RemoveMigrateVM(bool isFreeESXi)
        {
            // The backup cache is cleared before any early return, so it runs even when no VM was
            // restored.
            this.ClearBackupCache();
            if (restoreVM == null) return true;
            // Reads the "ClearMigrate" key from the application config. The value "99" skips
            // removal and still reports success.
            string setV = ConfigurationSettings.AppSettings.Get("ClearMigrate");
            if (setV == "99") return true;
            try
            {
                // On a free host the removal goes through freeTargetEsxi, which is given desEsxi.
                // Otherwise desEsxi removes the VM directly.
                if (isFreeESXi) //免费版
                {
                    this.freeTargetEsxi.RemoveVirtualMachine(this.desEsxi, this.restoreVM.GetSelf());
                }
                else
                {
                    this.desEsxi.RemoveVirtualMachine(this.restoreVM.GetSelf());
                }
                return true;
            }
            catch (Exception err)
            {
                // Removal errors are logged and reported as false, not rethrown.
                CLog.WriteLine("finally remove vm error:" + err.Message, "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 3695);
                return false;
            }
        }

        #endregion

        #region 镜像转移

        /// <summary>
        /// 快照转移
        /// </summary>
        /// <param name="vm"></param>
        /// <param name="destVmId"></param>
        /// <param name="destEsxi"></param>
        /// <param name="targetDs"></param>
        /// <param name="strLastConfigFile"></param>
        /// <param name="strUserName"></param>
        /// <param name="strPassword"></param>
        /// <param name="targetName"></param>
        /// <param name="desThumbprint"></param>
        /// <param name="srcThumbprint"></param>
        /// <returns></returns>
        public int MigrateSnapshot(CVirtualMachine vm, string destVmId, CvExsi destEsxi, CvDatastore targetDs, string strLastConfigFile, string strUserName,
            string strPassword, string targetName, string desThumbprint, string srcThumbprint)
        {
            // The target host's free flag picks the path for the backup. CBT checks, snapshot
            // creation and cleanup and power-off act on the source VM and use the source host's
            // flag, esxi.m_bFree.
            bool isFreeEsxi = destEsxi.m_bFree;
            // Datastore-style folder on the target, e.g. "[ds2] target1". It is used both as the
            // disk and config save location in clearEntity and as the disk directory passed to the
            // backup.
            string diskSaveDirectory = "[" + targetDs.m_strDevName + "] " + targetName;
            int retVal = 0;
            CLog.WriteLine("begin migrate snapshot for VM: " + vm.m_strName + " to " + targetName, "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 3711);
            ManagedObjectReference snapsMor = null;
            // These values are filled by GetSrcVmDiskInfo each round. The change sizes and device
            // name are not used further in this method.
            int changeSize = 0;
            int wholeChangeSize = 0;
            string devicename = string.Empty;
            string changeAreafile = string.Empty;
            Hashtable IndexTable = null;
            List<string> backupDevices = new List<string>();
            ArrayList descriptors = new ArrayList();
            //config配置文件
            string localNewCfg = AppDomain.CurrentDomain.BaseDirectory + @"Data\" + vm.m_strRealUuid + "_cfg1.aci";
            //使用到的临时配置文件清理
            List<string> tempcfgs = new List<string>();
            // The source VM's moref is read once here and reused for both power-off calls.
            string vmMorVal = vm.GetVmMorValue();
            // blanceCount counts finished rounds and maxCount caps them at two: the first with the
            // VM running, the second after it is powered off.
            int blanceCount = 0;
            int maxCount = 2;
            // clearEntity is stored on the instance. Its DiskSaveDirectory is read back when
            // building the backup arguments, and startPercent 89 matches the upper bound given to
            // StartBackup.
            this.clearEntity = new ClearEntity()
            {
                iscsi = true,
                CfgSaveDirectory = diskSaveDirectory,
                isFreeEsxi = isFreeEsxi,
                DiskSaveDirectory = diskSaveDirectory,
                diskPercent = 10,
                startPercent = 89
            };
            // The caller's last config file is queued for deletion in finally, together with every
            // localNewCfg added by the loop.
            tempcfgs.Add(strLastConfigFile);
            try
            {
                do
                {
                    // Each round gets a fresh VDDK wrapper named after the source VM.
                    this.m_wrapprer = new CVDDkOperater(vm.m_strName);
                    CLog.WriteLine($"begin migrate ss Times:{blanceCount + 1}", "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 3735);
                    // The progress action is chosen arithmetically: round one reports action value
                    // 25 and round two 26, both at 0%.
                    m_callBack.SetTaskActionProgress((emVMTaskAction)(blanceCount + 25), 0);//先反馈0%进度
                    IndexTable = new Hashtable();
                    // Change IDs come from strLastConfigFile, which in round two points to the
                    // config saved in round one. This limits the second backup to blocks changed
                    // since then.
                    this.GetLastChangeIdTable(strLastConfigFile, ref IndexTable, false);
                    tempcfgs.Add(localNewCfg);
                    CLog.WriteLine("src VirtualMachine Name " + vm.m_strName + ": Create 'welbelor_backup' snapshot!", "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 3742);

                    // Before the second round both source and destination sessions log in again,
                    // after the power-off and waits of round one.
                    if (blanceCount > 0)
                    {
                        m_svrUtil.Reconnect();//重新登录
                        desSvrUtil.Reconnect();//重新登录
                    }
                    // Cancellation is checked between each long step. Each check records
                    // VMM_CANCELLED and breaks, leaving cleanup to finally.
                    if (this.m_status == (int)emTaskStat.emTS_Cancelling)
                    {
                        m_ErrorInfo.SetErrorInfo(VMException.VMM_CANCELLED, 0, "task has been cancel");
                        retVal = this.m_ErrorInfo.GetErrorCode();
                        CLog.WriteLine(m_ErrorInfo.m_strErrorInfo, "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 3754);
                        break;
                    }
                    //检查cbt
                    bool isEnableCbt = this.CheckCBT(this.esxi.m_bFree, vm, false);
                    // CheckCBT stores its error in m_ErrorInfo, so the code is read from there.
                    if (!isEnableCbt)
                    {
                        retVal = this.m_ErrorInfo.GetErrorCode();
                        break;
                    }
                    //创建快照
                    snapsMor = this.CreateVMSnapshot(this.esxi.m_bFree, vm, "", true);  
                    // A null snapshot means creation failed, and the error recorded by
                    // CreateVMSnapshot becomes the result.
                    if (snapsMor == null)
                    {
                        retVal = this.m_ErrorInfo.GetErrorCode();
                        CLog.WriteLine($"Migrate ss Times:{blanceCount + 1},create ss error:{retVal}=>{this.m_ErrorInfo.m_strErrorInfo}", "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 3769);
                        break;
                    }
                    if (this.m_status == (int)emTaskStat.emTS_Cancelling)
                    {
                        m_ErrorInfo.SetErrorInfo(VMException.VMM_CANCELLED, 0, "task has been cancel");
                        retVal = this.m_ErrorInfo.GetErrorCode();
                        CLog.WriteLine(m_ErrorInfo.m_strErrorInfo, "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 3777);
                        break;
                    }
                    
                    CLog.WriteLine("src VirtualMachine Name " + vm.m_strName + ": Save VirtualMachine CongfigInfo!", "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 3781);
                    //保存配置文件
                    if (this.SaveVmConfig(vm, localNewCfg, snapsMor) < 0)//保存config
                    {
                        retVal = this.m_ErrorInfo.GetErrorCode();
                        break;
                    }

                    CLog.WriteLine("src VirtualMachine Name " + vm.m_strName + ": Get VirtualMachine DiskInfo!", "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 3784);
                    // GetSrcVmDiskInfo appends to these lists, so they are emptied each round to
                    // avoid carrying over disks from the previous one.
                    backupDevices.Clear();
                    descriptors.Clear();
                    changeAreafile = "";
                    retVal = this.GetSrcVmDiskInfo(vm, snapsMor, null, backupDevices, diskSaveDirectory, descriptors,
                        IndexTable, out changeSize, out wholeChangeSize, out devicename, out changeAreafile);
                    // Code 4273 is let through like 0. retVal keeps that value until a later step
                    // overwrites it.
                    if (retVal != 0 && retVal != 4273)
                    {
                        CLog.WriteLine($"Migrate ss Times:{blanceCount + 1},collection disk error:{retVal}", "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 3794);
                        break;
                    }
                    if (this.m_status == (int)emTaskStat.emTS_Cancelling)
                    {
                        m_ErrorInfo.SetErrorInfo(VMException.VMM_CANCELLED, 0, "task has been cancel");
                        retVal = this.m_ErrorInfo.GetErrorCode();
                        CLog.WriteLine(m_ErrorInfo.m_strErrorInfo, "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 3802);
                        break;
                    }
                    // No descriptors or no change-area file means there is nothing to copy. In
                    // round one the source is powered off and the loop retries once with the VM
                    // stopped. In round two the migration ends with success.
                    if (descriptors.Count == 0 || string.IsNullOrEmpty(changeAreafile))
                    {
                        blanceCount++;
                        if (blanceCount == 1)
                        {
                            this.ClearSnapshot(snapsMor, this.esxi.m_bFree, vm);
                            snapsMor = null;
                            CLog.WriteLine("send power off cmd.", "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 3812);
                            System.Threading.Thread.Sleep(1000);
                            m_callBack.SetTaskActionProgress(emVMTaskAction.eVMCloseDown, 0);//关机收尾
                            this.PowerOffVM(vmMorVal, vm);
                            //第一次关闭增量也要显示
                            strLastConfigFile = localNewCfg;
                            // With blanceCount at 1, "..._cfg1.aci" becomes "..._cfg2.aci", while
                            // the config just saved becomes the base for the next round.
                            localNewCfg = localNewCfg.Replace(blanceCount + ".aci", (blanceCount + 1) + ".aci");
                            continue;
                        }
                        else
                        {
                            // On this path the snapshot is removed before leaving the loop, so
                            // finally has none left to remove.
                            this.ClearSnapshot(snapsMor, this.esxi.m_bFree, vm);
                            snapsMor = null;
                            retVal = 0;
                            CLog.WriteLine("Nothing need to backup!", "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 3824);
                            break;
                        }
                    }
                    if (this.m_status == (int)emTaskStat.emTS_Cancelling)
                    {
                        retVal = VMException.VMM_CANCELLED;
                        m_ErrorInfo.SetErrorInfo(VMException.VMM_CANCELLED, 0, "task has been cancel");
                        CLog.WriteLine($"Migrate ss Times:{blanceCount + 1},result:cancel", "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 3832);
                        break;
                    }
                    if (string.IsNullOrEmpty(changeAreafile)) CLog.WriteLine("changeAreafile is empty.", "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 3837);
                    else CLog.WriteLine("changeAreafile:" + changeAreafile, "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 3839);
                    CLog.WriteLine("src VirtualMachine Name " + vm.m_strName + ": Build Backup Argusment of disks!", "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 3841);
                    // snapsMor is non-null here because a null snapshot breaks out earlier. Its
                    // value, the source thumbprint, the change-area file and the target disk
                    // directory all go into the backup arguments.
                    EXECUTE_PARAM execute_Param = this.GetBackupArgusment(1, 8, 0, "moref=" + vm.GetVmMorValue(),
                        snapsMor.Value, srcThumbprint, changeAreafile, this.clearEntity.DiskSaveDirectory, descriptors);
                    // The local backup folder is the change-area file's directory with its
                    // trailing backslash. For example "C:\d\x\chg.dat" gives "C:\d\x\".
                    execute_Param.strbackupLocalFile = string.IsNullOrEmpty(changeAreafile) ? "" :
                        changeAreafile.Substring(0, changeAreafile.LastIndexOf("\\") + 1);
                    execute_Param.strbackupUser = strUserName;
                    execute_Param.strbackupPW = strPassword;
                    execute_Param.strbackupUrl = "";
                    // Destination host credentials come from desSvrUtil, and desVmxSpec names the
                    // destination VM by moref. The backup therefore writes straight into that VM.
                    execute_Param.desServerName = desSvrUtil.GetIpAddr();
                    execute_Param.desUsername = desSvrUtil.GetUserName();
                    execute_Param.desPassword = desSvrUtil.GetPassword();
                    execute_Param.desThumbPrint = desThumbprint;

                    execute_Param.desVmxSpec = "moref=" + destVmId.ToString();
                    execute_Param.desSpapSpec = "";
                    CLog.WriteLine("startup rw.", "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 3859);
                    //开始备份(瞬间转移直接备份到目的地不用存盘)
                    //本函数将进度条设为从15-89%
                    retVal = this.StartBackup(vm, execute_Param, "", strUserName, strPassword, m_callBack, isFreeEsxi, 15, 89,true);
                    if (retVal != 0)
                    {
                        break;
                    }
                    if (this.m_status == (int)emTaskStat.emTS_Cancelling)
                    {
                        m_ErrorInfo.SetErrorInfo(VMException.VMM_CANCELLED, 0, "task has been cancel");
                        retVal = this.m_ErrorInfo.GetErrorCode();
                        CLog.WriteLine(m_ErrorInfo.m_strErrorInfo, "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 3868);
                        break;
                    }
                    CLog.WriteLine($"Migrate ss Times:{blanceCount + 1},result:{retVal}", "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 3872);
                    // The snapshot is removed and nulled right after a successful round, so the
                    // call in finally does nothing for it.
                    this.ClearSnapshot(snapsMor, this.esxi.m_bFree, vm);//删除快照
                    snapsMor = null;
                    System.Threading.Thread.Sleep(2000);
                    blanceCount++;
                    // Only the first successful round powers off the source. The second round then
                    // backs up the final state of a stopped VM.
                    if (blanceCount == 1)
                    {//第一次备份关闭
                        CLog.WriteLine("send power off cmd1.", "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 3880);
                        System.Threading.Thread.Sleep(1000);
                        m_callBack.SetTaskActionProgress(emVMTaskAction.eVMCloseDown, 0);//关机收尾
                        this.PowerOffVM(vmMorVal, vm);
                    }
                    // Rotates the config names for the next round. After round one the last config
                    // is "..._cfg1.aci" and the new one "..._cfg2.aci". After round two
                    // blanceCount is 2 and the loop ends.
                    strLastConfigFile = localNewCfg;
                    localNewCfg = localNewCfg.Replace(blanceCount + ".aci", (blanceCount + 1) + ".aci");
                }
                while (blanceCount < maxCount);
            }
            catch (Exception ex)
            {
                // Any exception becomes code 4200 with its message and marks the task failed. The
                // finally block still runs.
                retVal = 4200;
                this.m_ErrorInfo.SetErrorInfo(retVal, 0, ex.Message);
                CLog.WriteLine("Migrate ss failed,unknown reason:" + ex.Message, "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 3895);
                this.m_bFailed = true;
            }
            finally
            {
                try
                {
                    // Deletes every queued config file that exists, including the caller's last
                    // config file.
                    foreach (string filepath in tempcfgs)
                    {
                        if (File.Exists(filepath)) File.Delete(filepath);
                    }
                }
                catch (Exception ex)
                {
                    CLog.WriteLine("finally error: " + ex.Message, "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 3911);
                }
                // Runs on every exit; a snapshot removed above is null here and does nothing.
                this.ClearSnapshot(snapsMor, this.esxi.m_bFree, vm);//删除快照
                //清理临时占用：
                this.ClearBackupCache();
            }
            CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": migrate end!", "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 3919);
            // Returns 0 on success, including the nothing-to-back-up case, or the error code
            // recorded by the step that stopped the loop.
            return retVal;
        }
        /// <summary>
        /// 清理可能占用的临时文件
        /// </summary>
        private void ClearBackupCache()
        {
            //等1秒，备份程序还有时间完成最后的退出清理
            System.Threading.Thread.Sleep(1000);
            CLog.WriteLine("clear cache", "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 3927);
            // Data\cp.txt lists file paths, one per line. Each call deletes the listed files and
            // writes back only those still failing to delete.
            string cpfile = AppDomain.CurrentDomain.BaseDirectory + @"Data\cp.txt";
            // With no list file, the call ends after the one-second wait.
            if (!File.Exists(cpfile)) return;
            CLog.WriteLine("clear cache1", "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 3932);
            string[] commandlns = File.ReadAllLines(cpfile);
            try
            {
                // A failed delete of the list is ignored. In that case the append below adds
                // leftover paths to the old content.
                File.Delete(cpfile);
            }
            catch
            {
            }
            List<string> cache2 = new List<string>();
            foreach (string cmdln in commandlns)
            {
                try
                {
                    if (File.Exists(cmdln)) File.Delete(cmdln);
                }
                catch (Exception)
                {
                    // Any path whose delete throws is kept for the write-back below.
                    cache2.Add(cmdln);
                }
            }
            if (cache2.Count > 0)
            {//第二次再删除柄占用
                // After a one-second wait the leftover paths are appended to cp.txt, not deleted
                // again, so a later call retries them.
                System.Threading.Thread.Sleep(1000);
                try
                {
                    // Append mode recreates cp.txt when the earlier delete removed it.
                    StreamWriter sw = new StreamWriter(cpfile, true);
                    foreach (string cmdln in cache2) sw.WriteLine(cmdln);
                    sw.Close();
                }
                catch (Exception ex)
                {
                    CLog.WriteLine("write cache error:" + ex.Message, "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 3966);
                }
            }
        }
        /// <summary>
        /// 关闭原机开机端
        /// </summary>
        /// <param name="vmid"></param>
        /// <param name="vm"></param>
        private void PowerOffVM(string vmid, CVirtualMachine vm)
        {
            CLog.WriteLine("begin forced to power off src.", "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 3975);
            CErrorInfo ex = new CErrorInfo();
            // Free hosts power off through freeEsxi by moref and name. Otherwise the VM object
            // powers itself off and, on failure, supplies its own error.
            if (this.esxi.m_bFree)
            {
                ex = this.freeEsxi.PowerOffVM(vmid, vm.m_strName);
            }
            else
            {
                if (!vm.PowerOffVm(false)) ex = vm.GetErrorInfo();
            }
            // Failure is only logged. The caller is not told and continues with the migration.
            if (ex.GetErrorCode() != 0)
            {
                CLog.WriteLine("power off src vm failed:" + ex.GetErrorInfo(), "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 3988);
            }
            else
            {
                CLog.WriteLine("power off src vm success.", "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 3990);
            }
        }
        /// <summary>
        /// 清除快照
        /// </summary>
        /// <returns></returns>
        private int ClearSnapshot(ManagedObjectReference snapsMor, bool isFreeESXi, CVirtualMachine vm,string vmId="")
        {
            CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Remove snapshot!", "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 4000);
            // vmId defaults to the VM's moref when the caller passes none.
            if (string.IsNullOrEmpty(vmId)) vmId = vm.GetVmMorValue();
            // A null snapshot is a no-op returning 0, which lets MigrateSnapshot call this again
            // in finally after nulling the reference.
            if (snapsMor == null) return 0;
            if (isFreeESXi)
            {
                // The free-host removal result is logged only, and 0 is returned whatever it
                // reports.
                CErrorInfo err = this.freeEsxi.RemoveSnapshot(vm.GetVmMorValue(), vm.m_strName, "acb_backup", snapsMor.Value);//删除快照
                CLog.WriteLine($"    ->finish rm ss:{err.GetErrorCode()}, {err.GetErrorInfo()}", "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 4012);
                return 0;
            }
            CLog.WriteLine("    ->check net state.", "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 4016);
            // When CheckNetState returns false, the snapshot is removed by VM id and name through
            // the server utility. Otherwise it is removed through the snapshot moref.
            if (!m_svrUtil.CheckNetState())
            {
                CLog.WriteLine("    ->remove ss by id.", "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 4019);
                try
                {
                    if (!string.IsNullOrEmpty(vmId)) m_svrUtil.RemoveSpecifyVmShotsnapByID(m_svrUtil.GetIpAddr(), vmId,
                        vm.m_strName, "acb_backup");
                    else m_svrUtil.RemoveSpecifyVmShotsnap(m_svrUtil.GetIpAddr(), vm.m_strRealUuid,
                        vm.m_strName, "acb_backup");
                    CLog.WriteLine("    ->remove ss by id finish", "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 4027);
                }
                catch (Exception ex)
                {
                    CLog.WriteLine("    ->remove specify m ss failed:" + ex.Message, "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 4031);
                }
            }
            else
            {
                CLog.WriteLine("    ->remove ss by mor.", "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 4036);
                try
                {
                    vm.removeSnapshot(snapsMor, false);
                    CLog.WriteLine("    ->remove ss by mor finsh.", "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 4040);
                }
                catch (Exception e)
                {
                    CLog.WriteLine("removeSnapshot :" + e.GetType().ToString() + "; Message :" + e.Message.ToString(), "E:\\ProjectWorktrees\\v4.6.3\\repos\\Vmware\\src\\VMM6.5\\Instant\\InstantOperater.cs", 4044);
                }
            }
            // Removal errors on these paths are caught and logged, so the method returns 0 on
            // every path.
            return 0;
        }
        #endregion
    }
}
