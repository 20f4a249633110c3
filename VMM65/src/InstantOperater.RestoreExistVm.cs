/*
 * Restores an existing virtual machine from a chain of backup points. It powers the VM off,
 * reapplies the configuration saved with the newest point, builds per-disk restore parameters,
 * then runs the disk data restore on a worker thread while the calling thread polls progress. The
 * backup location can be a bracketed datastore path (files are downloaded through esxi into the
 * Data folder), a UNC share (connected before the restore and again inside the worker thread), or
 * a local path that ConvertPath may re-root through a link directory. Failing steps set iResult
 * and m_ErrorInfo and break out of a do/while(false) block to shared result reporting, share
 * disconnect and link removal. On free-licensed hosts, power off can fall back to SSH, the
 * configuration goes through RecoveryCfg, and a failed data restore triggers RestoreConfigFile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Collections;
using System.ServiceModel;
using System.Threading;
using Vim25Api;
using RPC.CMN;
using VDDKWrapper;
using Renci.SshNet;
using VMHelper;

namespace VMM65
{
    public partial class InstantOperater
    {
        //恢复虚拟机
        public int RestoreExistVirtualMachine(CVirtualMachine vm,string strThumbprint, string strBackupPath,
              List<string> listVerPaths, List<RESTORE_DISK> listDisks, int newCpus, Int64 newMemorySize, 
              string strUserName, string strPW,bool isFreeESXi)
        {
            // Returns 0 on success, otherwise an error code that also sits in m_ErrorInfo.
            // listVerPaths must be non-empty, because its last entry is read here, outside the try
            // block, as the newest backup folder.
            MappingID();
            CLog.WriteLine("Vmm65:4.0");
            int iResult = 0;
            Vim25Api.ManagedObjectReference job = null;
            //开始恢复
            m_svrUtil.StartTask();
            string strNasPath = "";
            // The helper exists only on free hosts, and it is used only when retryUseSsh is true,
            // which is also set only on free hosts.
            FreeEsxiHelper freeEsxiHelper = isFreeESXi? new FreeEsxiHelper(m_svrUtil, m_ErrorInfo):null;
            string backupFoler = listVerPaths[listVerPaths.Count-1];
            bool remotePath = strBackupPath.StartsWith("[") ;
            string realBackPath = backupFoler;
            // The separator follows the path form. A bracketed datastore path gives "/", a path
            // such as "\\nas\share" gives "\", and "/mnt/bak" gives "/".
            string bakSep= remotePath?"/":( strBackupPath.IndexOf("\\")>=0?"\\":"/");
            string lnkPath = "";
            if (remotePath )
            {
                // For a datastore source, history.bak is fetched to Data\tmp.bak under the
                // application directory, and GetBackupHistory later reads that copy. For other
                // sources realBackPath stays the backup folder itself.
                realBackPath = string.Format(@"{0}Data\tmp.bak", AppDomain.CurrentDomain.BaseDirectory);
                esxi.DownloadFile(realBackPath, backupFoler + "/history.bak");
            }
            #region remake source code
            try
            {
                // One wrapper per call. The worker thread runs Execute on it while this thread
                // reads GetProgress from it.
                m_wrapprer = new CVDDkOperater(vm.m_strName);
                // Every failing step below breaks out of this single-pass loop, so the result
                // reporting and cleanup after the try block still run.
                do
                {
                    CLog.WriteLine("ESXi Server is Free License? " + isFreeESXi.ToString());
                    CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Start Restore!");
                    Vim25Api.VirtualMachineConfigInfo config = null;
                    ArrayList arrDisks = new ArrayList();
                    // The total is set to 100 here, so completed sizes count as percent until the
                    // total is replaced with the wrapper's real size after a successful restore.
                    if (null != m_callBack)
                    {
                        m_callBack.SetTaskItemStat(m_iTaskId, vm.GetUUid(), emTaskStat.emRestoreConfig);
                        m_callBack.SetTaskItemTotalSize(m_iTaskId, vm.GetUUid(), 100);
                    }
                    CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Connect Remote Path!");
                    // Both index reads need at least two characters; a shorter path throws and is
                    // reported as 4200 by the outer catch. A non-empty strNasPath later tells the
                    // worker thread and the final cleanup to disconnect the share.
                    if (strBackupPath[0] == '\\' && strBackupPath[1] == '\\')
                    {
                        //先连接远程nas
                        if (0 != ConnectRemotePath(strBackupPath, strUserName, strPW, false))
                        {
                            iResult = m_ErrorInfo.GetErrorCode();
                            break;
                        }
                        strNasPath = strBackupPath;
                    }
                    string remote_device = "";
                    string bakfolder = listVerPaths[listVerPaths.Count - 1];
                    if (!remotePath)
                    {
                        // ConvertPath may rewrite strBackupPath through ref and returns a link
                        // directory, or an empty string when no link is used.
                        lnkPath = ConvertPath(ref strBackupPath, bakSep);
                        if (!string.IsNullOrEmpty(lnkPath))
                        {
                            for (int i = 0; i < listVerPaths.Count; i++)
                            {
                                // Each version path keeps only its last segment under the link.
                                // For example, "D:\bak\vm\v2" with link "C:\lnk" becomes
                                // "C:\lnk\v2".
                                listVerPaths[i] = lnkPath + bakSep + listVerPaths[i].Substring(listVerPaths[i].LastIndexOf(bakSep) + 1);
                            }
                            // The config file and the history file are then read through the link,
                            // because bakfolder and realBackPath now point at the rewritten newest
                            // path.
                            realBackPath = bakfolder = listVerPaths[listVerPaths.Count - 1];
                        }
                        else
                        {
                            // Without a link, the backup path and every version path get the
                            // prefix form. bakfolder and realBackPath keep the unconverted value
                            // captured earlier.
                            strBackupPath = NormalPathToPrefixPath(strBackupPath);
                            for (int i = 0; i < listVerPaths.Count; i++)
                            {
                                listVerPaths[i] = NormalPathToPrefixPath(listVerPaths[i]);
                            }
                        }
                    }
                    else
                    {
                        // Takes the text between the brackets. For example, "[ds1] backups/vm"
                        // gives "ds1".
                        remote_device = strBackupPath.Substring(1, strBackupPath.IndexOf("]") - 1);
                    }

                    //poweroff
                    CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Poweroff!");
                    // Set only on free hosts, after PowerOffVm returns false or throws. Paid hosts
                    // abort right away instead.
                    bool retryUseSsh = false;
                    try
                    {
                        if (!vm.PowerOffVm(true))
                        {
                            CLog.WriteLine("PowerOff vm return false:"+vm.GetErrorInfo().GetErrorInfo());
                            if (isFreeESXi)
                                retryUseSsh = true;
                            else
                            {
                                m_ErrorInfo = vm.GetErrorInfo();
                                iResult = m_ErrorInfo.GetErrorCode();
                                break;
                            }
                        }
                    }
                    catch (Exception x)
                    {
                        CLog.WriteLine("PowerOff vm exception:"+x.Message);
                        if (isFreeESXi)
                            retryUseSsh = true;
                        else
                        {
                            m_ErrorInfo = new CErrorInfo();
                            // An exception during power off on a paid host is reported as 4219,
                            // carrying the exception's HResult.
                            m_ErrorInfo.SetErrorInfo(4219, x.HResult, x.Message);
                            iResult = m_ErrorInfo.GetErrorCode();
                            break;
                        }
                        
                    }
                    if (retryUseSsh)
                    {
                        CLog.WriteLine("Retry power off vm by ssh.");
                       // The SSH close is addressed by the VM's managed object value and name. A
                       // non-zero code ends the restore with that code.
                       CErrorInfo ssh_err= freeEsxiHelper.CloseVm(vm.GetVmMorValue(), vm.m_strName);
                        if (ssh_err.GetErrorCode() != 0)
                        {
                            CLog.WriteLine("VirtualMachine PowerOff is failed! " + ssh_err.GetErrorInfo());
                            iResult = ssh_err.GetErrorCode();
                            break;
                        }
                    }
                    string configFile = bakfolder + bakSep + "config.aci";
                    if(remotePath)
                    {
                        string remote_cfg = bakfolder + "/config.aci";
                        // A datastore config.aci is downloaded to a fixed Data\config.aci, which
                        // each run overwrites.
                        configFile =AppDomain.CurrentDomain.BaseDirectory+ @"Data\config.aci";
                        esxi.DownloadFile(configFile, remote_cfg);
                    }
                    //get config info
                    CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Get VirtualMachine Configinfo of Bacuppoint!");
                    // On failure iResult comes from m_ErrorInfo, so the read is expected to have
                    // recorded its own error.
                    if (!ReadVmCongfigInfo(configFile, ref config))
                    {
                        CLog.WriteLine("Read VirtualMachine config is failed!");
                        iResult = m_ErrorInfo.GetErrorCode();
                        break;
                    }
                    // Zero keeps the CPU count saved with the backup point.
                    if (newCpus != 0)
                    {
                        if (newCpus != config.hardware.numCPU)
                        {
                            config.hardware.numCPU = newCpus;
                        }
                    }
                    if (newMemorySize != 0)
                    {
                        // newMemorySize is in bytes and is converted to MB. For example,
                        // 4294967296 / 1024 / 1024 = 4096 MB.
                        if(newMemorySize / 1024 / 1024 != config.hardware.memoryMB)
                        {
                            config.hardware.memoryMB = (Int32)(newMemorySize / 1024 / 1024);
                        }
                    }
                    //restore vm configinfo
                    CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Restore VirtualMachine Configinfo of Bacuppoint!");
                    // Free hosts first locate the config file with GetConfigFile, then rebuild the
                    // devices, then apply that file through RecoveryCfg. Other hosts apply the
                    // whole config through RestoreVmConfig in one call.
                    if (isFreeESXi )
                    {
                        CLog.WriteLine("esxi is free!");
                        string vmName = vm.m_strName;
                        string fl = GARVEVAN.SshIns.InstantHelper.GetConfigFile(strBackupPath, false, out vmName, remote_device, true);
                        // GetConfigFile signals failure with an "Error:" prefix on the returned
                        // text instead of an exception. That case is reported as 4218.
                        if(fl.StartsWith("Error:"))
                        {
                            iResult = 4218;
                            m_ErrorInfo.SetErrorInfo(iResult, 0, string.Format("restore config failed:,code:{0},msg:{1}", iResult, fl));
                            CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                            break;
                        }
                        if (!vm.BuildResoreDevice(config))
                        {
                            m_ErrorInfo = vm.GetErrorInfo();
                            iResult = m_ErrorInfo.GetErrorCode();
                            m_ErrorInfo.m_strErrorInfo = "[Ins:RestoreVirtual]" + m_ErrorInfo.m_strErrorInfo;
                            break;
                        }
                        CErrorInfo err = RecoveryCfg(vm, fl);
                        if(err.GetErrorCode() !=0)
                        {
                            m_ErrorInfo = err;
                            iResult = m_ErrorInfo.GetErrorCode();
                            break;
                        }
                    }
                    else if (!vm.RestoreVmConfig(config, esxi))
                    {
                        m_ErrorInfo = vm.GetErrorInfo();
                        iResult = m_ErrorInfo.GetErrorCode();
                        break;
                    }
                    //因为在恢复虚拟机的时候用快照的uuid会找不到对应的磁盘,因此需要将备份点的uuid和恢复完的磁盘uuid做管理
                    Hashtable hashDiskUUIDInfo = new Hashtable();
                    // The exact type comparison leaves out subclasses of VirtualDisk.
                    foreach (VirtualDevice hardwareDev in config.hardware.device)
                    {
                        if (hardwareDev.GetType() == typeof(VirtualDisk))
                        {
                            VirtualDisk disk = (VirtualDisk)hardwareDev;
                            VirtualDiskFlatVer2BackingInfo backing =
                                (VirtualDiskFlatVer2BackingInfo)disk.backing;
                            hashDiskUUIDInfo.Add(backing.fileName, backing.uuid);
                        }
                    }
                    //获取虚拟机下当前已恢复磁盘的信息
                    CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Get Disks Info of Bacuppoint!");

                    VirtualDevice[] arryDev = new VirtualDevice[0];
                    try
                    {
                        int re_get_dev_count = 0;
                        // Re-reads the VM's current device list after reconfiguration and leaves
                        // once the property set is non-empty. Any exception is logged and rethrown
                        // to the outer handler.
                        while (true)
                        {
                            ObjectContent[] vms = m_svrUtil.GetObjectProperties(null , vm.GetSelf(),
                                new string[] { "config.hardware.device" });
                            ObjectContent details = vms[0];
                            DynamicProperty[] pset = details.propSet;
                            if (0 == pset.Length)
                            {
                                re_get_dev_count++;
                                CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": dev array length is zero." + re_get_dev_count.ToString());
                                if (re_get_dev_count > 3)
                                {
                                    arryDev = (VirtualDevice[])pset[0].val;
                                }
                            }
                            else
                            {
                                arryDev = (VirtualDevice[])pset[0].val;
                                break;
                            }
                        }
                        

                    }
                    catch (Exception x)
                    {
                        CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Get Disks Info of Bacuppoint failed:" + x.Message);
                        throw x;
                    }
                    // Filled only when no disks were selected, and passed to ModifyDDB after a
                    // successful restore.
                    Dictionary<string, string> diskNew = new Dictionary<string, string>();
                    ArrayList arySelDev = new ArrayList();
                    // With a selection, each requested disk is matched by uuid against the VM's
                    // current disks. index is the position in listDisks. A requested disk with no
                    // matching device is still added as a default RESTORE_DISK_PARAM.
                    if (null != listDisks && listDisks.Count != 0)
                    {
                        CLog.WriteLine("disk count !=0");
                        foreach (VirtualDevice dev in arryDev)
                        {
                            if (dev.GetType() == typeof(VirtualDisk))
                            {
                                arySelDev.Add(dev);
                            }
                        }
                        int i = 0;
                        foreach (RESTORE_DISK disk in listDisks)
                        {
                            RESTORE_DISK_PARAM emDisk_param = new RESTORE_DISK_PARAM();
                            foreach (VirtualDevice dev in arySelDev)
                            {
                                VirtualDiskFlatVer2BackingInfo backing =
                                    (VirtualDiskFlatVer2BackingInfo)dev.backing;
                                if (disk.strUUid == backing.uuid)
                                {
                                    emDisk_param.uuid = backing.uuid;
                                    emDisk_param.filename = backing.fileName;
                                    emDisk_param.index = i;
                                    // Capacity is converted to 512-byte sectors. For example,
                                    // 10737418240 bytes gives 20971520 sectors.
                                    emDisk_param.total_sectors = ((VirtualDisk)dev).capacityInBytes / 512;
                                    emDisk_param.adapterType = 2;
                                    // iChannel 1 selects adapter type 1. Every other channel keeps
                                    // 2.
                                    if (disk.iChannel == 1)
                                    {
                                        emDisk_param.adapterType = 1;
                                    }
                                    emDisk_param.diskType = 1;
                                    emDisk_param.hwVersion = 4;
                                    emDisk_param.newuuid = disk.strUUid;
                                    //直接还原到原虚拟机目录，不然FLR挂载不了
                                    if (-1 == backing.fileName.IndexOf(disk.strDataStoreUri))
                                    {
                                        // No separator is inserted between the datastore URI and
                                        // the uuid, so any separator must already end
                                        // strDataStoreUri.
                                        emDisk_param.newfilename = disk.strDataStoreUri + disk.strUUid + ".vmdk";
                                    }
                                    else
                                    {
                                        emDisk_param.newfilename = backing.fileName;
                                    }
                                    break;
                                }
                            }

                            arrDisks.Add(emDisk_param);
                            i++;
                        }
                    }
                    else
                    {
                        // Without a selection, every current virtual disk is restored except
                        // independent persistent and nonpersistent ones. Skipped disks do not
                        // advance index.
                        CLog.WriteLine("disk count ==0");
                        int i = 0;
                        foreach (VirtualDevice dev in arryDev)
                        {
                            if (dev.GetType() == typeof(VirtualDisk))
                            {
                                VirtualDiskFlatVer2BackingInfo backing =
                                    (VirtualDiskFlatVer2BackingInfo)dev.backing;

                                if (backing.diskMode.Equals("independent_persistent") ||
                                    backing.diskMode.Equals("independent_nonpersistent"))
                                {
                                    continue;
                                }
                                RESTORE_DISK_PARAM emDisk_param = new RESTORE_DISK_PARAM();
                                // uuid prefers the backup-point uuid for the same file name, while
                                // newuuid is always the current uuid. This pairs the backup disk
                                // with the restored one.
                                if (!hashDiskUUIDInfo.ContainsKey(backing.fileName))
                                {
                                    emDisk_param.uuid = backing.uuid;
                                }
                                else
                                    emDisk_param.uuid = (string)hashDiskUUIDInfo[backing.fileName];
                                emDisk_param.filename = backing.fileName;
                                emDisk_param.index = i;
                                emDisk_param.total_sectors = ((VirtualDisk)dev).capacityInBytes / 512;
                                emDisk_param.adapterType = 2;
                                emDisk_param.diskType = 1;
                                emDisk_param.hwVersion = 4;
                                emDisk_param.newuuid = backing.uuid;
                                emDisk_param.newfilename = backing.fileName;
                                arrDisks.Add(emDisk_param);
                                i++;
                                // Dictionary.Add throws on a repeated file name, which ends in the
                                // outer catch with 4200.
                                diskNew.Add(emDisk_param.filename, emDisk_param.uuid);
                            }
                        }
                    }

                    // Two 5-point steps bracket the only cancel check, so a cancel request is
                    // honoured only before the data restore starts.
                    m_iProgress += 5;
                    //设置恢复磁盘进度
                    if (null != m_callBack)
                    {
                        m_callBack.SetTaskItemCompletedSize(m_iTaskId, vm.GetUUid(), m_iProgress);
                    }
                    if (m_status == (int)emTaskStat.emTaskCancel)
                    {
                        iResult = VMException.VMM_CANCELLED;
                        m_ErrorInfo.SetErrorInfo(VMException.VMM_CANCELLED, 0, "task has been cancel");
                        break;
                    }
                    m_iProgress += 5;
                    //设置恢复磁盘进度
                    if (null != m_callBack)
                    {
                        m_callBack.SetTaskItemCompletedSize(m_iTaskId, vm.GetUUid(), m_iProgress);
                    }
                    //恢复数据盘

                    if (listVerPaths.Count != 0)
                    {
                        int i = 0;
                        // Only logs the backup chain; the list is not changed here.
                        foreach (string strBackupPoint in listVerPaths)
                        {
                            CLog.WriteLine("The Hostory BackupPoint" + i + ": " + strBackupPoint);
                            i++;
                        }
                    }

                    CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Build Restore Disks Argusment!");
                    //构造虚拟机恢复参数
                    EXECUTE_PARAM param = GetRestoreArgusment(2, vm.GetVmMorValue(), strThumbprint,
                        listVerPaths, arrDisks);
                    // Credentials and backup mode 1 are added to the parameters
                    // GetRestoreArgusment built from the VM reference, thumbprint, version paths
                    // and disk list.
                    param.strbackupUser = strUserName;
                    param.strbackupPW = strPW;
                    param.iBackupMode = 1;

                    #region instant restore support
                    // One InstantRestoreFile is built per version path, pairing listVerPaths[i]
                    // with the history entry at the same index. backtrees must hold at least as
                    // many entries as listVerPaths, or the index throws into the outer catch.
                    param.InstantRestoreFiles = new ArrayList();
                    List<GARVEVAN.SshIns.BackupTree> backtrees = GARVEVAN.SshIns.BackupTree.GetBackupHistory(realBackPath);
                    for (int i = 0; i < listVerPaths.Count; ++i)
                    {
                        InstantRestoreFile iif = new InstantRestoreFile();
                        iif.listDisks = new ArrayList();
                        iif.restoreFile = listVerPaths[i];
                        foreach (var disk in backtrees[i].DiskNames)
                            iif.listDisks.Add(listVerPaths[i] +bakSep+ disk);
                        param.InstantRestoreFiles.Add(iif);
                    }
                    #endregion
                    // The worker repeats MappingID and the share connection before Execute. It
                    // writes iResult, which is a captured local that the main thread reads after
                    // Join returns.
                    Thread tdRestoreHd = new Thread(new ParameterizedThreadStart(delegate(object obj)
                    {
                        try
                        {
                            //IPC(windows文件共享资源）连接
                            MappingID();
                            if (strNasPath != "")
                            {
                                ConnectRemotePath(strNasPath, strUserName, strPW, false);
                            }
                            //启动子线程进行数据盘恢复
                            CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Restore Disks!");
                            iResult = m_wrapprer.Execute(param,strNasPath);
                            CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Restore Disks end!");
                            if (0 != iResult)
                            {
                                m_ErrorInfo.SetErrorInfo(m_wrapprer.GetErrorCode(), m_wrapprer.GetHResult(), m_wrapprer.GetErrorInfo());
                                CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Restore Disks faild, Code :" + m_wrapprer.GetErrorCode()
                                   + "WinCode :" + m_wrapprer.GetHResult() + "; Message: " + m_wrapprer.GetErrorInfo());
                            }


                        }
                        catch (Exception x)
                        {
                            // Exceptions thrown while restoring the data are reported as 4260.
                            // Codes returned by Execute are copied from the wrapper instead.
                            iResult = 4260;
                            string strErrorInfo = "Type :" + x.GetType() + "; Message: "
                             + x.Message.ToString();
                            m_ErrorInfo.SetErrorInfo(iResult, x.HResult, strErrorInfo);
                            CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Restore disks faild, " + strErrorInfo);
                        }
                        //恢复完数据后写一个标记
                        SaveRecoreFlag(strBackupPath);
                        if (strNasPath != "")
                        {
                            DisConnectRemotePath(strNasPath);
                        }
                    }));
                    tdRestoreHd.Start();
                    // Join(2000) wakes this thread every two seconds. The loop ends only when the
                    // worker ends.
                    while (true)
                    {
                        if(tdRestoreHd.Join(2000))
                        {
                            break;
                        }
                        int iPosition = m_wrapprer.GetProgress();
                        // Progress only moves forward. For example, iPosition 50 gives 10 + 50 *
                        // 90 / 100 = 55, which applies only if m_iProgress is below 55.
                        if ((iPosition > 0) && (m_iProgress <(10 + iPosition*90/100)))
                        {
                            //数据恢复过程10%~99%
                            m_iProgress = 10 + iPosition*90/100;
                        }
                        if (null != m_callBack)
                        {
                            // The callback receives the wrapper's raw position rather than
                            // m_iProgress.
                            m_callBack.SetTaskItemCompletedSize(m_iTaskId, vm.GetUUid(),iPosition);
                        }
                    }
                    if (iResult != 0)
                    {
                        CLog.WriteLine("restore error:restore cfg for free.");
                        // After a failure on a free host, the saved configuration file is uploaded
                        // back through the web login. The local copy is deleted only once that
                        // upload succeeded.
                        if (isFreeESXi)
                        {
                            //恢复vm
                            if (!string.IsNullOrEmpty(bakCfgFile) && File.Exists(bakCfgFile))
                            {
                                if (RestoreConfigFile(vm, bakCfgFile).GetErrorCode() == 0 && File.Exists(bakCfgFile)) File.Delete(bakCfgFile);
                            }
                        }
                        CLog.WriteLine("Restore VirtualMachine is failed!");
                    }
                    else
                    {
                        // After success the disk database is updated with diskNew, which stays
                        // empty when specific disks were selected.
                        ModifyDDB(diskNew,esxi);
                        if(isFreeESXi && File.Exists(bakCfgFile))
                            File.Delete(bakCfgFile);
                        // Held at 99 here and raised to 100 after the try block, only when iResult
                        // is 0.
                        m_iProgress = 99;
                        //设置恢复磁盘进度
                        if (null != m_callBack)
                        {
                            m_callBack.SetTaskItemCompletedSize(m_iTaskId, vm.GetUUid(), m_iProgress);
                        }
                        // Replaces the earlier total of 100 with the wrapper's total size.
                        m_taskTotalsize = m_wrapprer.GetTaskTotalSize();
                        if (null != m_callBack)
                        {
                            m_callBack.SetTaskItemTotalSize(m_iTaskId, vm.GetUUid(), m_taskTotalsize);
                        }
                    }
                } while (false);
            }
            catch (Exception ex)
            {
                // Any uncaught exception in the restore, including ones rethrown above, becomes
                // 4200.
                iResult = 4200;
                m_ErrorInfo.SetErrorInfo(iResult, 0, string.Format("restore vm failed,unknow reason,code:{0},msg:{1}", iResult, ex.Message));
                CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
            }
            #endregion
            // On failure the last reached progress value is reported unchanged.
            if (iResult == 0) m_iProgress = 100;
            if (null != m_callBack)
            {
                m_callBack.SetTaskItemCompletedSize(m_iTaskId, vm.GetUUid(), m_iProgress);
                m_callBack.SetTaskItemStat(m_iTaskId, vm.GetUUid(), emTaskStat.emRestoreDone);
                // The error code and text come from m_ErrorInfo in both outcomes, so they reflect
                // whatever it last held.
                m_callBack.SetTaskItemResult(m_iTaskId, vm.GetUUid(),
                                iResult == 0 ? emTaskResult.emSucc : emTaskResult.emFail,
                                m_ErrorInfo.GetErrorCode(), m_ErrorInfo.GetErrorInfo());
            }
            // The share is disconnected here on every path, including early breaks that never
            // started the worker.
            if (strNasPath != "")
            {
                DisConnectRemotePath(strNasPath);
            }
            #region clear tmp link
            try
            {
                // Directory.Delete without the recursive flag removes only the empty link
                // directory. Any error is just logged, and the returned result is kept.
                if (!string.IsNullOrEmpty(lnkPath)&& Directory.Exists(lnkPath))
                    Directory.Delete(lnkPath);
            }
            catch(Exception e)
            {
                CLog.WriteLine("clear tmp link error:" + e.Message);

            }
            #endregion
            CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Restore end!");
            return iResult;
        }

        private CErrorInfo RestoreConfigFile(CVirtualMachine vm,string bakCfgFile)
        {
            CErrorInfo err = new CErrorInfo();
            string rIp = m_svrUtil.GetIpAddr();
            string userName = m_svrUtil.GetUserName();
            string pwd = m_svrUtil.GetPassword();
            var aiw = AmEsxiWeb.Login("https://" + rIp, userName, pwd);
            
            if(!aiw.Item1)
            {
                CLog.WriteLine("login esxi failed:"+aiw.Item2);
                // The error code tells a reachable host (4270) from an unreachable one (4272).
                if (AmPing.Ping(rIp))
                    err.SetErrorInfo(4270, 1, "login web failed:" +aiw.Item2);
                else
                    err.SetErrorInfo(4272, 1, "login web failed:" +aiw.Item2);
            }
            else
            {
                // The upload is addressed by the VM's managed object value and name. Item1 equal
                // to 0 means success, and Item2 carries the failure text.
                var resp = aiw.Item3.UploadConfig(vm.GetSelf().Value, vm.m_strName, bakCfgFile);
                if(resp.Item1 ==0)
                {
                    err.SetErrorInfo(0, 0, "");
                }
                else
                {
                    err.SetErrorInfo(5003, 1, "restore vm cfg failed :" + resp.Item2);
                    CLog.WriteLine("restore vm cfg failed :" + resp.Item2);
                }
            }    
            return err;
        }

    }
}
