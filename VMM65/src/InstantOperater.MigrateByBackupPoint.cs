/*
 * Restores a virtual machine from a chain of backup points onto an ESXi host and copies its disk
 * data into the new machine. MigrateVmByBackupPoint checks the target datastore and makes the VM
 * folder. It reaches the backup location through an SMB share, a temp link directory or a
 * datastore path, reads the saved configuration and creates the VM. It then pairs the new disks
 * with the restored ones and runs the disk copy on a worker thread while the caller's thread
 * reports progress. Every failure jumps to END, where a half-built VM is removed, temp folders are
 * cleared and the SMB lease is closed. CheckEncodeError reads the day's restore log to decide
 * whether one retry of the copy is worth doing.
 */
using RPC.CMN;
using RPC.TASK;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using VDDKWrapper;
using Vim25Api;
using GARVEVAN.SshIns;
using VMHelper.Relocate;

namespace VMM65
{
    public partial class InstantOperater
    {
        #region 即时恢复备份点的虚拟机到指定ESXi

        /// <summary>
        /// Returns 0 on success, or an error code that is also stored in m_ErrorInfo. listVerPaths
        /// holds one folder per backup point, oldest first; the last entry is the point being
        /// restored. The list is rewritten in place when the backup is reached through a temp link
        /// or a local copy. Checks before the try block return at once. Later failures set nError
        /// and jump to END, so cleanup always runs.
        /// </summary>
        public int MigrateVmByBackupPoint(CvExsi vExsi, string strThumbprint, string strSubUuid, string strNewVmName, string strDatestoreName,
                    string strBackupPath, List<String> listVerPaths, List<RESTORE_DISK> listDisks, int newCpus, long newMemorySize, string strUserName, string strPW, ArrayList srcDisks)
        {
            MappingID();
            CLog.WriteLine("continue mig..");
            CLog.WriteLine("Vmm65:4.0");

            bool bFree = vExsi.m_bFree;

            int nError = 0;
            m_svrUtil.StartTask();
            string strNasPath = "";
            VmRecoverySmbConnectionLease connectionLease = null;
            CVirtualMachine newvm = null;
            // The helper exists only for a free-license host and is later used to remove the VM by
            // that route.
            freeEsxi = bFree ? new FreeEsxiHelper(m_svrUtil, m_ErrorInfo) : null;

            // A path that starts with "[" is a datastore path such as "[ds1] folder/point", which
            // is read on the host and not through the file system.
            bool isPrefixPath = strBackupPath.StartsWith("[");
            //生成拆分路径符号
            string separator = isPrefixPath ? "/" : (strBackupPath.IndexOf(@"\") >= 0 ? "\\" : "/");
            //保存备份目录的数据存储
            string strBackupDsName = "";
            //备份路径
            string strLastBackupPath = listVerPaths[listVerPaths.Count - 1];
            //拷贝目录
            string tempDirLocalPath = "";

            // Keeps the last point's path as it was before the link-copy flow swaps it for a local
            // folder, because the backup history is read from this path later on.
            string originBackupPath = strLastBackupPath;

            m_callBack.SetTaskActionProgress(50);

            var listdsTp = vExsi.ListDatastore(false);
            if (!string.IsNullOrEmpty(listdsTp.Item1))
            {
                m_ErrorInfo.SetErrorInfo(4257, 0, "List datastore failed:" + listdsTp.Item1);
                return m_ErrorInfo.m_nErrorCode;
            }

            // The datastore is matched on its storage path with case ignored, so "DS1" and "ds1"
            // are the same store.
            var ds = listdsTp.Item2.Find(d => d.m_strStoragePath.ToLower() == strDatestoreName.ToLower());
            if (ds == null)
            {
                m_ErrorInfo.SetErrorInfo(4221, 0, "Specification migrage path does not exists.");
                return m_ErrorInfo.m_nErrorCode;
            }

            if (!ds.Enabled)
            {
                m_ErrorInfo.SetErrorInfo(4252, 0, "Specification migrage datastore cannot acceable.");
                return m_ErrorInfo.m_nErrorCode;
            }

            // On a free-license host, round and square brackets in the folder name become
            // underscores, so "vm(1)" is made as "vm_1_". The VM itself keeps the name it was
            // given.
            string fakeVMNameForEsxi = strNewVmName;
            //create empty path
            if (vExsi.m_bFree)
                fakeVMNameForEsxi = fakeVMNameForEsxi.Replace("(", "_")
                        .Replace(")", "_")
                        .Replace("[", "_")
                        .Replace("]", "_");

            string strConfigPath = strNewVmName;
            // CreateFolder reports failure by returning a string that starts with "Error:", not by
            // throwing.
            string strTempPath = ds.CreateFolder(fakeVMNameForEsxi, out strConfigPath, true, VMFolderType.dortavikInstantRecovery_migrate.ToString());
            if (strTempPath.StartsWith("Error:"))
            {
                m_ErrorInfo.SetErrorInfo(4233, 0, strTempPath);
                return m_ErrorInfo.m_nErrorCode;
            }
            var strFlag = ConfigurationSettings.AppSettings.Get("StepLink");
            // The link-copy flow is on only when the StepLink app setting is exactly "1". A
            // missing or other value leaves it off.
            bool linkEnable = !string.IsNullOrEmpty(strFlag) && strFlag == "1";


            string local_path = "";
            // The field is cleared because it is shared and filled again below with the new disks'
            // file names and UUIDs for ModifyDDB.
            migrateDiskUUIds.Clear();
            
            try
            {
                //实例化VDDKWrapper.CVDDkOperater类
                m_wrapprer = new CVDDkOperater(strNewVmName);

                CLog.WriteLine($"ESXi Server is Free License? {bFree}");
                CLog.WriteLine("VirtualMachine Name " + strNewVmName + ": Start Restore!");
                CLog.WriteLine("VirtualMachine Name " + strNewVmName + ": Connect Remote Path!");
                #region 连接远程路径
                //如果备份时间点所在的路径为网络路径，进行网络连接
                if (!isPrefixPath)
                {
                    // A path that starts with two backslashes is a UNC share, so it needs an
                    // authenticated connection before any file can be read.
                    if (strBackupPath[0] == '\\' && strBackupPath[1] == '\\')
                    {
                        NetConnClr.CNetConnectMgr connectionManager = new NetConnClr.CNetConnectMgr();
                        // The lease keeps the share connected until the finally block at the end
                        // closes it. strNasPath is set only on success, and the worker thread uses
                        // it to open its own connection.
                        int connectStatus = VmRecoverySmbConnectionLease.TryOpen(
                            strBackupPath,
                            connect: (shareRoot) => (int)connectionManager.Connect(shareRoot, strUserName, strPW),
                            disconnect: () => (int)connectionManager.Disconnect(),
                            out connectionLease);
                        if (connectStatus != 0)
                        {
                            nError = 4229;
                            m_ErrorInfo.SetErrorInfo(nError, connectStatus, "[InsOper:MigrateVmByPoint] connect to remote path failed.");
                            CLog.WriteLine("operation=RelocateMode2.SmbConnect, result=failed, code=" + connectStatus);

                            goto END;
                        }
                        strNasPath = strBackupPath;
                    }
                    m_callBack.SetTaskActionProgress(60);
                    if (!linkEnable)
                    {
                        //create new temp link path
                        tempDirLocalPath = ConvertPath(ref strBackupPath, separator);
                        CLog.WriteLine("after mk:" + strBackupPath);
                        if (!string.IsNullOrEmpty(tempDirLocalPath))
                        {
                            for (int i = 0; i < listVerPaths.Count; i++)
                            {
                                // Each backup-point path keeps only its last segment under the
                                // temp link folder. For example, "\\nas\share\vm\v1" with
                                // separator "\" and temp folder "C:\T\abc" becomes "C:\T\abc\v1".
                                listVerPaths[i] = tempDirLocalPath + separator + listVerPaths[i].Substring(listVerPaths[i].LastIndexOf(separator) + 1);

                            }
                            // Both the current and the original last-point path now point into the
                            // temp folder, so the backup history is read through the link as well.
                            strLastBackupPath = originBackupPath=listVerPaths[listVerPaths.Count - 1];
                        }
                        else
                        {
                            // With no temp folder, the backup and every point path are turned into
                            // datastore-prefixed form instead.
                            strBackupPath= NormalPathToPrefixPath(strBackupPath);
                            for (int i = 0; i < listVerPaths.Count; i++)
                            {
                                listVerPaths[i] = NormalPathToPrefixPath(listVerPaths[i]);
                            }
                        }

                    }
                    m_callBack.SetTaskActionProgress(70);
                }
                else
                {
                    // Takes the datastore name from between the brackets, so "[ds1] vm/p1" gives
                    // "ds1". It is passed to the SSH config lookup on a free host.
                    strBackupDsName = strBackupPath.Substring(1, strBackupPath.IndexOf("]") - 1);
                }
                #endregion
                // The task's cancel request is checked between stages, and each check goes to END
                // so a VM created so far is removed.
                if (m_status == (int)emVMTaskStatus.TS_TO_BE_CANCEL)
                {
                    nError = VMException.VMM_CANCELLED;
                    m_ErrorInfo.SetErrorInfo(nError, 0, "task has been cancel");
                    goto END;
                }

                #region 从备份点中读取虚拟机配置

                m_callBack.SetTaskActionProgress(80);

                // From this point progress is reported for the configuration-restore action, which
                // is why the percentages start again at 20.
                m_callBack.SetTaskActionProgress(emVMTaskAction.TA_RESTORE_CFG, 0);
                try
                {
                    CLog.WriteLine("cfg path.");
                    if (linkEnable)
                    {
                        // In the link-copy flow, the files of the last point are copied to a fresh
                        // local folder. The Independent entries returned for it choose which files
                        // go.
                        var ids = GetIndependent(strLastBackupPath);
                        local_path = MakeTempDirectory(strLastBackupPath, separator);
                        if (local_path.StartsWith("Error:"))
                        {
                            nError = 4233;
                            m_ErrorInfo.SetErrorInfo(nError, 0, local_path);
                            CLog.WriteLine(string.Format("code:{0},msg:{1}", m_ErrorInfo.m_nErrorCode, m_ErrorInfo.GetErrorInfo()));
                            goto END;
                        }
                        var rs = InstantHelper.CopyFiles(strLastBackupPath, local_path, ids.Select(id => id.desname).ToList(), true);
                        for (int i = 0; i < listVerPaths.Count; i++)
                        {
                            // Every point path is set to the same local folder. That is also why
                            // samePath is set to 1 for each restore entry below.
                            listVerPaths[i] = local_path;

                        }
                        strLastBackupPath = local_path;
                    }
                    else
                        CLog.WriteLine("not link flow");
                }
                catch (Exception esshex)
                {
                    nError = 4269;
                    m_ErrorInfo.SetErrorInfo(nError, esshex.HResult, "changepath:" + esshex.Message);
                    CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                    goto END;
                }
                
                VirtualMachineConfigInfo vmConfigInfo = null;
                ArrayList arrayDisks = new ArrayList();
                CLog.WriteLine("VirtualMachine Name " + strNewVmName + ": Get VirtualMachine Configinfo of Bacuppoint!");
                //读取已备份虚拟机的配置文件
                var configFile = strBackupPath + separator + "config.aci";
                if (isPrefixPath)
                {
                    string remoteConfigPath = strLastBackupPath + "/" + "config.aci";
                    configFile = AppDomain.CurrentDomain.BaseDirectory + @"Data\config.aci";
                    esxi.DownloadFile(configFile, remoteConfigPath);
                }
                // ReadVmCongfigInfo is expected to have set the error details itself when it
                // fails, so only the code is copied here.
                if (!ReadVmCongfigInfo(configFile, ref vmConfigInfo))
                {
                    CLog.WriteLine("Read VirtualMachine config is failed!");
                    nError = m_ErrorInfo.GetErrorCode();
                    goto END;
                }
                if (m_status == (int)emVMTaskStatus.TS_TO_BE_CANCEL)
                {
                    nError = VMException.VMM_CANCELLED;
                    m_ErrorInfo.SetErrorInfo(nError, 0, "task has been cancel");
                    goto END;
                }
                m_callBack.SetTaskActionProgress(20);
                CLog.WriteLine("VirtualMachine Name " + strNewVmName + ": Build new Disks path from Datestore Name");
                //获取数据存储名称，在指定路径为空时选用备份点路径

                if (string.IsNullOrEmpty(strDatestoreName))
                {
                    //请注意数据存储name : url        
                    if (vmConfigInfo.datastoreUrl.Length > 0)
                    {
                        // The first recorded datastore URL is used, with one trailing slash or
                        // backslash removed, so "/vmfs/volumes/abc/" becomes "/vmfs/volumes/abc".
                        strDatestoreName = vmConfigInfo.datastoreUrl[0].url;
                        if (strDatestoreName.Substring(strDatestoreName.Length - 1, 1).Equals(@"\") ||
                            strDatestoreName.Substring(strDatestoreName.Length - 1, 1).Equals("/"))
                        {
                            strDatestoreName = strDatestoreName.Substring(0, strDatestoreName.Length - 1);
                        }
                    }
                    else
                    {
                        // With no URL recorded, the name is taken from the bracket part of the
                        // disk backing file names. Each VirtualDisk overwrites it, so the last
                        // disk wins.
                        foreach (VirtualDevice virtualDevice in vmConfigInfo.hardware.device)
                        {
                            if (virtualDevice.GetType() == typeof(VirtualDisk))
                            {
                                VirtualDisk virtualDisk = (VirtualDisk)virtualDevice;
                                VirtualDiskFlatVer2BackingInfo vmdkFile = (VirtualDiskFlatVer2BackingInfo)virtualDevice.backing;
                                strDatestoreName = vmdkFile.fileName.Substring(1, vmdkFile.fileName.IndexOf("]") - 1);
                            }
                        }
                    }
                }

                if (m_status == (int)emVMTaskStatus.TS_TO_BE_CANCEL)
                {
                    nError = VMException.VMM_CANCELLED;
                    m_ErrorInfo.SetErrorInfo(nError, 0, "task has been cancel");
                    goto END;
                }
                m_callBack.SetTaskActionProgress(30);
                CvDatastore datastore = esxi.FindDiskDatastore(strDatestoreName);
                if (datastore == null)
                {
                    nError = 4252;
                    m_ErrorInfo.SetErrorInfo(nError, 1, "specify datastore:" + strDatestoreName + " not exists.");
                    goto END;
                }
                #endregion

                #region 在EXSI上实例化虚拟机

                CLog.WriteLine("VirtualMachine Name " + strNewVmName + ": Create new vitrualmachine");

                
                Hashtable htDiskKeyAndUUID = new Hashtable();
                if (m_status == (int)emVMTaskStatus.TS_TO_BE_CANCEL)
                {
                    nError = VMException.VMM_CANCELLED;
                    m_ErrorInfo.SetErrorInfo(nError, 0, "task has been cancel");
                    goto END;
                }
                m_callBack.SetTaskActionProgress(40);
                // The new VM is created in the folder made earlier. htDiskKeyAndUUID is filled
                // with the created disks and is used below to pair them with devices.
                nError = vExsi.CreateNewVirtualMachine(vmConfigInfo, strNewVmName, strDatestoreName, null, listDisks, newCpus, newMemorySize, ref htDiskKeyAndUUID, ref newvm, srcDisks, strTempPath);
                if (nError != 0)
                {
                    // Only a free-license host gets the fallback. There the configuration is
                    // fetched as a local file and the VM is built over SSH.
                    if (bFree)
                    {
                        string remotePath = strBackupPath;
                        string tempfile = "";
                        CLog.WriteLine("esxi is freedom,restore vm from ssh:" + strBackupPath);
                        var hr = InstantHelper.GetConfigFile(strBackupPath, changeId: false, vmName: out tempfile, dsName: strBackupDsName, returnLocalFile: true);
                        if (hr.StartsWith("Error:"))
                        {
                            nError = 4218;
                            m_ErrorInfo.SetErrorInfo(nError, 0, string.Format("restore config failed:{0},msg:{1}", nError, hr));
                            CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                            goto END;
                        }
                        else
                        {
                            var cerr = CreateVMBySSH(vExsi, strNewVmName, vExsi.RestoreContext, ref newvm, hr, strTempPath);
                            // The temp configuration file is deleted whatever the outcome, and
                            // errors while deleting are ignored.
                            try { if (File.Exists(hr)) File.Delete(hr); } catch { }
                            if (cerr.GetErrorCode() != 0)
                            {
                                m_ErrorInfo = cerr;
                                CLog.WriteLine(string.Format("create new vm failed by ssh,code:{0},msg:{1}", m_ErrorInfo.m_nErrorCode, m_ErrorInfo.m_strErrorInfo));

                                goto END;
                            }
                            // A successful SSH creation clears the error left by the first
                            // attempt, so later checks of nError see success.
                            nError = 0;
                            m_ErrorInfo.SetErrorInfo(0, 0, "");
                        }
                        
                    }
                     else
                     {
                        m_ErrorInfo = vExsi.GetErrorInfo();
                        m_ErrorInfo.m_strErrorInfo = "[Ins:MigVmByBackup]" + m_ErrorInfo.m_strErrorInfo;
                        CLog.WriteLine(string.Format("create new vm failed,code:{0},msg:{1}", m_ErrorInfo.m_nErrorCode, m_ErrorInfo.m_strErrorInfo));
                    
                        goto END;
                    }
                    
                }

                #region 恢复nvram
                //恢复nvram  vsphere将nvram文件作为虚拟机信息存放
                var nvramFiles = strLastBackupPath.StartsWith("[") ? new string[0] : Directory.GetFiles(strLastBackupPath, "*.nvram");
                if (nvramFiles.Length > 0)
                {
                    var csr = m_svrUtil.GetObjectProperties(null, newvm.GetSelf(), new string[] { "config" });
                    var ss = csr[0];
                    var ssd = ss.propSet;
                    var cfg = (VirtualMachineConfigInfo)ssd[0].val;
                    RestoreExistVmNvram(nvramFiles[0], cfg.files.vmPathName);
                }
                #endregion
                if (m_status == (int)emVMTaskStatus.TS_TO_BE_CANCEL)
                {
                    nError = VMException.VMM_CANCELLED;
                    m_ErrorInfo.SetErrorInfo(nError, 0, "task has been cancel");
                    goto END;
                }
                m_callBack.SetTaskActionProgress(60);
                CLog.WriteLine("VirtualMachine Name " + strNewVmName + ": Get Disks info of Backuppoint");
                // The new VM's devices are read back from the host so that each disk's final file
                // name and UUID can be used.
                ObjectContent[] objContent = m_svrUtil.GetObjectProperties(null, newvm.GetSelf(), new string[] { "config.hardware.device" });
                ObjectContent oc = (ObjectContent)objContent[0];
                DynamicProperty[] dps = oc.propSet;
                VirtualDevice[] newvDevice = (VirtualDevice[])dps[0].val;
                int diskIndex = 0;
                foreach (VirtualDevice virtualDevice in newvDevice)
                {
                    if (virtualDevice.GetType() == typeof(VirtualDisk))
                    {
                        RESTORE_DISK_PARAM disk = new RESTORE_DISK_PARAM();
                        VirtualDiskFlatVer2BackingInfo vmdkFile = (VirtualDiskFlatVer2BackingInfo)virtualDevice.backing;
                        // Disks are paired on the file name after the last "/", so "[ds1]
                        // vm/vm_1.vmdk" pairs with any key ending in "vm_1.vmdk".
                        string backingFileName = vmdkFile.fileName.Substring(vmdkFile.fileName.LastIndexOf("/") + 1);
                        VirtualDisk newvDisk = null;
                        foreach (Object diskKey in htDiskKeyAndUUID.Keys)
                        {
                            string fName = diskKey.ToString();
                            fName = fName.Substring(fName.LastIndexOf("/") + 1);
                            if (fName == backingFileName)
                            {
                                newvDisk = (VirtualDisk)htDiskKeyAndUUID[diskKey];
                                break;
                            }
                        }
                        //构造ESXi上对应磁盘的ID号
                        if (newvDisk == null)
                        {
                            // A device with no entry in htDiskKeyAndUUID gets no restore
                            // parameters and does not use up an index.
                            continue;
                        }
                        // uuid and filename come from the entry stored at creation, while newuuid
                        // and newfilename come from the device as the host reports it now.
                        VirtualDiskFlatVer2BackingInfo newvmdkFile = (VirtualDiskFlatVer2BackingInfo)newvDisk.backing;
                        disk.uuid = newvmdkFile.uuid;
                        disk.filename = newvmdkFile.fileName;
                        // Indexes count only matched disks, so they run 0, 1, 2 with no gaps.
                        disk.index = diskIndex;
                        // Capacity is turned into 512-byte sectors, so a 10 GiB disk of
                        // 10737418240 bytes gives 20971520 sectors.
                        disk.total_sectors = ((VirtualDisk)virtualDevice).capacityInBytes / 512;
                        disk.adapterType = 2;
                        disk.diskType = 1;
                        disk.hwVersion = 4;
                        disk.newuuid = vmdkFile.uuid;
                        disk.newfilename = vmdkFile.fileName;
                        arrayDisks.Add(disk);
                        diskIndex++;
                        // Each disk's file name and UUID are recorded for ModifyDDB, which runs at
                        // END only when the restore succeeded.
                        migrateDiskUUIds.Add(vmdkFile.fileName, vmdkFile.uuid);
                    }
                }



                if (m_status == (int)emVMTaskStatus.TS_TO_BE_CANCEL)
                {
                    nError = VMException.VMM_CANCELLED;
                    m_ErrorInfo.SetErrorInfo(nError, 0, "task has been cancel");
                    goto END;
                }
                m_callBack.SetTaskActionProgress(80);
                m_callBack.SetTaskActionProgress(emVMTaskAction.TA_VM_STEP_TRANSFER, 0);
                CLog.WriteLine("VirtualMachine Name " + strNewVmName + ": Build Restore Disks Argusment");

                #region 开始恢复硬盘

                // The restore is always run as a full backup mode, with one restore entry per
                // backup point.
                EXECUTE_PARAM restoreArgum = GetRestoreArgusment(2, newvm.GetVmMorValue(), strThumbprint, listVerPaths, arrayDisks);
                restoreArgum.strbackupUser = strUserName;
                restoreArgum.strbackupPW = strPW;
                restoreArgum.iBackupMode = (int)BACK_UP_METHOD.FULL_BACKUP;
                restoreArgum.InstantRestoreFiles = new ArrayList();
                // The history is read from the original last-point path and indexed in step with
                // listVerPaths, so entry i must describe point i.
                var vers = BackupTree.GetBackupHistory(originBackupPath);
                CLog.WriteLine(Environment.NewLine + "------list restore disks-------------");
                for (int i = 0; i < listVerPaths.Count; i++)
                {

                    InstantRestoreFile restoreVerion = new InstantRestoreFile();
                    restoreVerion.listDisks = new ArrayList();
                    restoreVerion.restoreFile = listVerPaths[i];
                    restoreVerion.samePath = linkEnable ? 1 : 0;
                    CLog.WriteLine(listVerPaths[i]);
                    foreach (string d in vers[i].DiskNames)
                    {
                        // Each disk path is the point folder plus the separator plus the disk
                        // name, such as "C:\T\abc\v1\disk0.vmdk".
                        restoreVerion.listDisks.Add(listVerPaths[i] + separator + d);
                        CLog.WriteLine(listVerPaths[i] + separator + d);
                    }


                    restoreArgum.InstantRestoreFiles.Add(restoreVerion);
                }
                #region 多线程恢复.
                // The worker thread and this method share nError, m_ErrorInfo and m_wrapprer.
                // nError is read after Join returns, so the thread's last value is what this
                // method returns.
                Thread t = new Thread(new ParameterizedThreadStart((obj) =>
                {
                    try
                    {
                        // MappingID and the share connection are done again inside the worker
                        // thread before the disks are read.
                        MappingID();
                        if (strNasPath != "")
                        {
                            ConnectRemotePath(strNasPath, strUserName, strPW, false);
                        }
                        CLog.WriteLine("VirtualMachine Name " + strNewVmName + ": Restore Disks!");
                        bool hasRetryCopy = false;
                        bool restored = false;
                        while (true)
                        {
                            // A result of 0 ends the loop as restored. Any code other than the two
                            // handled below stops the loop on the first failure.
                            nError = m_wrapprer.Execute(restoreArgum, strNasPath);
                            if (nError == 0)
                            {
                                restored = true;
                                break;
                            }
                            if (nError == 4308)
                            {
                                CLog.WriteLine("wrapper error:" + nError);
                                // For code 4308, CheckDiskSpace picks the code that is reported.
                                // No retry is made.
                                nError = CheckDiskSpace(strNewVmName, nError);
                                break;
                            }
                            if (nError == 4319)
                            {
                                // For code 4319 there is one retry, and only when the day's log
                                // shows an encoding error. The path is changed and a new wrapper
                                // is made, since the old one holds the failed run.
                                bool encodeError = CheckEncodeError(strNewVmName);
                                CLog.WriteLine("encode error:" + (encodeError ? "true" : "false") + "," + (hasRetryCopy ? 1 : 0));
                                //有错误再复制一次
                                if (encodeError && !hasRetryCopy)
                                {
                                    InstantHelper.ChangePath(strLastBackupPath, operCode: true);
                                    hasRetryCopy = true;
                                    m_wrapprer = new CVDDkOperater(strNewVmName);

                                    continue;
                                }
                            }
                            break;
                        }

                        if (!restored)
                        {
                            // When restoring fails, the error details come from the wrapper in use
                            // at that moment, which after a retry is the new one.
                            m_ErrorInfo.SetErrorInfo(m_wrapprer.GetErrorCode(), m_wrapprer.GetHResult(), m_wrapprer.GetErrorInfo());

                            CLog.WriteLine(string.Format("VirtualMachine Name {0}: Migrate Disks faild, nError:{1}, warpperCode :{2},WinCode :{3}; Message: ", strNewVmName, nError, m_wrapprer.GetErrorCode(), m_wrapprer.GetHResult()) + m_wrapprer.GetErrorInfo());
                        }

                    }
                    catch (Exception ex)
                    {
                        nError = 4260;
                        string sErrinfo = "Type :" + ex.GetType().ToString() + "; Message: " + ex.Message.ToString();

                        m_ErrorInfo.SetErrorInfo(nError, ex.HResult, sErrinfo);
                        CLog.WriteLine("VirtualMachine Name " + strNewVmName + ": Restore Disks faild, " + sErrinfo);
                    }
                    // The worker's own share connection is closed whether restoring succeeded,
                    // failed or threw.
                    if (strNasPath != "")
                    {
                        DisConnectRemotePath(strNasPath);
                    }
                }
                ));
                int doneprog = 0;

                // 启动线程
                t.Start();
                // The thread is polled every two seconds. Progress is sent only when it is
                // positive, has changed and no cancel is pending. Reading m_wrapprer each time
                // follows the new wrapper after a retry.
                while (!t.Join(2000))
                {
                    int prog = m_wrapprer.GetProgress();
                    if (prog > 0 && doneprog != prog && m_status != (int)emVMTaskStatus.TS_TO_BE_CANCEL)
                    {
                        m_callBack.SetTaskActionProgressAndItemCompleted(m_iTaskId, strSubUuid, prog);
                        doneprog = prog;
                    }
                }
                #endregion
                if (nError != 0)
                {
                    CLog.WriteLine("migrate VirtualMachine is failed!");
                }
                #endregion

                #endregion

            }
            catch (Exception ex)
            {
                nError = 4200;
                m_ErrorInfo.SetErrorInfo(nError, ex.HResult, "migrate failed:" + ex.Message);
                CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
            }

        END:
            try
            {
                // A failed run that got as far as creating the VM removes it, through the
                // free-host helper or the vSphere call. A failed removal is only logged.
                if (nError != 0 && newvm != null)
                {
                    try
                    {
                        if (bFree) { if (newvm != null) freeEsxi.RemoveVirtualMachine(vExsi, newvm.GetSelf()); }
                        else vExsi.RemoveVirtualMachine(newvm.GetSelf());

                    }
                    catch (Exception vh)
                    {
                        CLog.WriteLine("finally remove vm error:" + vh.Message);
                    }
                }
                if (nError == 0)
                    ModifyDDB(migrateDiskUUIds, vExsi);
                // restoreVM is set even on failure. After a removal it still refers to the VM that
                // was deleted.
                restoreVM = newvm;
                ClearBackupCache();
                // Both the temp link folder and the local copy folder are removed if present,
                // whatever the result.
                if (!string.IsNullOrEmpty(tempDirLocalPath) && Directory.Exists(tempDirLocalPath))
                    Directory.Delete(tempDirLocalPath);
                if (!string.IsNullOrEmpty(local_path) && Directory.Exists(local_path))
                {
                    ClearTemp(local_path);
                }

            }
            finally
            {
                // The SMB lease is closed in finally, so the share is released even if cleanup
                // throws.
                if (connectionLease != null)
                {
                    connectionLease.CloseAndLog(
                        "RelocateMode2.SmbDisconnect",
                        (message) => CLog.WriteLine(message));
                }
            }
            CLog.WriteLine("VirtualMachine Name " + strNewVmName + ": Restore end!");
            return nError;
        }
        /// <summary>
        /// Returns true only when the newest restore log of today for this VM names an encoding
        /// error. A missing log folder, no matching file or any read error gives false.
        /// </summary>
        private bool CheckEncodeError(string strNewVmName)
        {
            try
            {

                
                // The log folder sits beside the program folder. For example, a base of
                // "C:\App\bin\" loses its trailing slash and last segment to give
                // "C:\App\Log\Vmbackup".
                var logPath = AppDomain.CurrentDomain.BaseDirectory;
                if (logPath.EndsWith("\\")) logPath = logPath.Substring(0, logPath.Length - 1);
                logPath = logPath.Substring(0, logPath.LastIndexOf("\\"));
                logPath = logPath + "\\Log\\Vmbackup";
                // Log files are named after the VM and today's date as yyyyMMdd, and any suffix
                // after that is matched.
                var vmLogs = Directory.GetFiles(logPath, strNewVmName + "_" + DateTime.Now.ToString("yyyyMMdd") + "*.log").ToList();
                if (vmLogs.Count > 0)
                {
                    //读取一个
                    var resortFiles = vmLogs.OrderByDescending(f => f).ToList();
                    var lastPath = resortFiles[0];
                    var contents = File.ReadAllLines(lastPath);
                    foreach (var item in contents)
                    {
                        // Any of the three error phrases on any line is enough to return true.
                        if (item.IndexOf("DiskLib error 61") > 0 || item.IndexOf("Disk encoding error") >= 0 || item.IndexOf("encoding error") > 0)
                        {
                            CLog.WriteLine("Check log,Disk encoding error.");
                            return true;
                        }
                    }
                }



            }
            catch (Exception ex)
            {
                CLog.WriteLine("parse log error:" + ex.Message);
            }
            return false;
        }

        #endregion

    }
}
