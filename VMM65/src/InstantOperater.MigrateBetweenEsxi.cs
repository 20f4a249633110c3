/*
 * Copies a virtual machine from one ESXi host to another, and finishes moving an instant-recovery
 * VM onto a target host. Each host is driven either through the vSphere API or through
 * FreeEsxiHelper, chosen by that host's free-license flag. MigrateVMBetweenEsxi enables change
 * tracking and snapshots the source, then creates thin disks and a rewritten .vmx on the target
 * datastore and registers the target VM. It then copies disk data with StartBackup and
 * MigrateSnapshot, and can power the target on. MigrateInstantVmSnapshot runs MigrateSnapshot
 * against a target that is already registered. All methods report through the shared m_ErrorInfo
 * and read host fields such as esxi, desEsxi, desSvrUtil, freeEsxi, freeTargetEsxi and
 * clearEntity, which must be set before the helpers that use them run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using RPC;
using RPC.CMN;
using VDDKWrapper;
using System.Threading;
using VMCommon;
using GARVEVAN.SshIns;
using System.Management;

using Vim25Api;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace VMM65
{
    public partial class InstantOperater
    {
        /// <summary>
        /// Returns a reference to a new snapshot of vm, or null when creation fails; callers treat
        /// null as failure and read m_ErrorInfo. A free host uses FreeEsxiHelper and then polls the
        /// VM's snapshot list for the new snapshot. Other hosts call vm.create_snapshot, and only
        /// that path uses bquisce.
        /// </summary>
        ManagedObjectReference CreateVMSnapshot(bool isFreeESXi, CVirtualMachine vm, string snapshotName = "", bool bquisce = true)
        {
            ManagedObjectReference ress = null;
            int iret = 0;
            // A null or empty snapshotName falls back to "acb_backup".
            string strInsUUID = string.IsNullOrEmpty(snapshotName) ? "acb_backup" : snapshotName;
            if (isFreeESXi)
            {
                CLog.WriteLine(string.Format("    ->begin create ss."));
                try
                {
                    FreeEsxiHelper freeEsxi = new FreeEsxiHelper(m_svrUtil, m_ErrorInfo);
                    // The helper's returned error object replaces m_ErrorInfo; a zero code means
                    // success, and the code below uses its info text as the new snapshot's number.
                    m_ErrorInfo = freeEsxi.CreateSnapshot(vm.GetVmMorValue(), vm.m_strName, strInsUUID, "");
                    if (m_ErrorInfo.GetErrorCode() != 0)
                        m_ErrorInfo.m_strErrorInfo = "[InsOper:CreateVMSnapshot]" + m_ErrorInfo.m_strErrorInfo;
                    CLog.WriteLine(string.Format("    ->finish create ss:{0}, {1}",
                        m_ErrorInfo.GetErrorCode(), m_ErrorInfo.GetErrorInfo()));
                }
                catch (Exception ex)
                {
                    // Setting a nonzero code here makes the polling block below skip, so the
                    // method returns null.
                    iret = (int)ERR_CODE.ERR_ACB_VDDK_CREATE_SNAPSHOT;
                    string errInfo = "[InsOper:CreateVMSnapshot] Type :" + ex.GetType().ToString() + "; Message: " + ex.Message;
                    m_ErrorInfo.SetErrorInfo(iret, ex.HResult, errInfo);
                    CLog.WriteLine("Create snapshot Faild; " + errInfo);

                }

                if (m_ErrorInfo.GetErrorCode() == 0)
                {
                    // Expected snapshot reference value, e.g. VM moref "vm-12" and helper info "3"
                    // give "vm-12-snapshot-3".
                    string snapver = vm.GetVmMorValue() + "-snapshot-" + m_ErrorInfo.GetErrorInfo();
                    // The post-decrement test lets the body run up to 61 times, one second apart,
                    // so polling lasts about a minute.
                    int maxTry = 60;
                    do
                    {
                        //list
                        List<VirtualMachineSnapshotInfo> snapList = vm.getSnapshotInfos();
                        // Only the last entry of the snapshot list is compared, and only its
                        // currentSnapshot value.
                        if (snapList.Count > 0 &&
                            snapList[snapList.Count - 1].currentSnapshot.Value == snapver)
                        {
                            ress = snapList[snapList.Count - 1].currentSnapshot;
                            break;
                        }
                        Thread.Sleep(1000);
                    }
                    while (maxTry-- > 0);

                    // When polling times out, a reference is built from the expected value anyway,
                    // so the free path returns non-null whenever the helper reported success.
                    if (ress == null)
                    {
                        ress = new ManagedObjectReference()
                        {
                            @type = "VirtualMachineSnapshot",
                            Value = snapver
                        };
                    }
                }
            }
            else
            {
                // The error comes from vm; the result may be null, which callers treat as failure.
                ress = vm.create_snapshot(strInsUUID, "", bquisce);
                m_ErrorInfo = vm.GetErrorInfo();
            }

            return ress;
        }

        /// <summary>
        /// 	检查虚拟机的cbt是否已启动
        //	保护虚拟机后，修改虚拟机后，如果虚拟机被保护过，则需要修改cbt标记
        /// </summary>
        /// <returns></returns>
        bool CheckCBT(bool isFreeESXi,CVirtualMachine vm, bool force = false)
        {
            // Starts true, so on a vSphere host where tracking is already on and force is false
            // the method returns true without changing anything.
            bool ret = true;
            int iret = 0;
            if (isFreeESXi)
            {
                //Free ESXi mode
                CLog.WriteLine(string.Format("    ->begin open cbt."));
                // The VM's disk controller indexes are passed so the helper can enable tracking
                // per controller.
                List<string> diskControllers = vm.GetDiskControllerIndex();
                try
                {
                    FreeEsxiHelper freeEsxi = new FreeEsxiHelper(m_svrUtil, m_ErrorInfo);
                    m_ErrorInfo = freeEsxi.OpenCBT(vm.GetVmMorValue(), vm.m_strName, diskControllers);
                    CLog.WriteLine(string.Format("    ->finish open cbt:{0}, {1}",
                        m_ErrorInfo.GetErrorCode(), m_ErrorInfo.GetErrorInfo()));
                    // Success depends only on the helper's error code; the change-id check below
                    // only adds a log line.
                    ret = m_ErrorInfo.GetErrorCode() == 0;
                    if (!CheckChangeID(vm))
                        CLog.WriteLine("Check changeId:not found changeID!");
                }
                catch (Exception ex)
                {
                    CLog.WriteLine("    ->open cbt failed:" + ex.Message);
                    ret = false;
                    m_ErrorInfo.SetErrorInfo((int)ERR_CODE.ERR_ACB_VDDK_OPENCBT, 0, ex.Message);
                }
            }
            else
            {
                // force reconfigures tracking even when it already reports as enabled.
                if (!vm.isEnableChangeTracked() || force == true)
                {
                    try
                    {
                        // On false the VM's own error info is copied into m_ErrorInfo for the
                        // caller.
                        ret = vm.ReconfigChangeTrackingEnabled(true);
                        if (!ret)
                            m_ErrorInfo = vm.GetErrorInfo();
                    }
                    catch (System.Exception ex)
                    {
                        // Exceptions become ERR_ACB_VDDK_OPENCBT with the exception's HResult kept
                        // as the second value.
                        iret = (int)ERR_CODE.ERR_ACB_VDDK_OPENCBT;
                        string errInfo = "Type :" + ex.GetType().ToString() + "; Message: " + ex.Message.ToString();
                        m_ErrorInfo.SetErrorInfo(iret, ex.HResult, errInfo);
                        CLog.WriteLine("Open CBT Faild; " + errInfo);
                        ret = false;

                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// check whether any virtual disk of the vm has a change id.
        /// </summary>
        /// <returns></returns>
        bool CheckChangeID(CVirtualMachine vm)
        {
            // Reads config.hardware.device through the property collector. Returns true at the
            // first virtual disk with a non-empty change id, and also when there are no devices or
            // any exception occurs. Returns false only when every disk's id is empty.
            try
            {
                ManagedObjectReference ormor = m_svrUtil.GetSrvConnection().ServiceContent.propertyCollector;
                ObjectContent[] ocs = m_svrUtil.GetObjectProperties(ormor,
                    vm.GetMor(), new string[] { "config.hardware.device" });
                ObjectContent oc = ocs[0];
                DynamicProperty[] dps = oc.propSet;
                VirtualDevice[] vds = (VirtualDevice[])dps[0].val;
                // An empty device array counts as having a change id.
                if (vds.Length == 0) return true;
                foreach (VirtualDevice vd in vds)
                {
                    // The exact type is compared, so types derived from VirtualDisk are skipped.
                    if (vd.GetType() != typeof(Vim25Api.VirtualDisk)) continue;
                    VirtualDisk disk = vd as Vim25Api.VirtualDisk;
                    string changeId = "";

                    //判断RAW磁盘
                    if (disk.backing.GetType() == typeof(VirtualDiskRawDiskMappingVer1BackingInfo))
                    {
                        // Raw device mapping disks keep their change id on the RDM backing.
                        VirtualDiskRawDiskMappingVer1BackingInfo lun = (VirtualDiskRawDiskMappingVer1BackingInfo)vd.backing;
                        changeId = lun.changeId;
                    }
                    else
                    {
                        // Any backing other than RDM is cast to the flat ver2 type; another
                        // backing type throws InvalidCastException, which the catch below turns
                        // into true.
                        VirtualDiskFlatVer2BackingInfo diskFlat = (VirtualDiskFlatVer2BackingInfo)vd.backing;
                        changeId = diskFlat.changeId;
                    }
                    if (!string.IsNullOrEmpty(changeId))
                        return true;
                }
                return false;
            }
            catch (System.Exception ex)
            {
                CLog.WriteLine("Check changeId error:" + ex.Message);
                // Any failure is logged and reported as true, so callers never fail on this check
                // alone.
                return true;
            }
        }

        /// <summary>
        /// Moves a datastore file from dn to dest. Returns true on success, or false with
        /// m_ErrorInfo set to ERR_ACB_MOVE_FILE. The free-host path is chosen by
        /// clearEntity.isFreeEsxi, so clearEntity must be set first; otherwise
        /// esxi.MoveDatastoreFile is used.
        /// </summary>
        bool MoveFile(string dn, string dest)
        {
            if (clearEntity.isFreeEsxi)
            {
                // The helper is created lazily and then reused through the freeEsxi field.
                if (freeEsxi == null)
                    freeEsxi = new FreeEsxiHelper(m_svrUtil, m_ErrorInfo);
                if (freeEsxi.MoveFile(dn, dest) == false)
                {
                    // An error code the helper already set is kept; only when the code is zero is
                    // the move error filled in, reusing the helper's message if there is one.
                    if (m_ErrorInfo.m_nErrorCode == 0)
                        m_ErrorInfo.SetErrorInfo((int)ERR_CODE.ERR_ACB_MOVE_FILE, 1, string.IsNullOrEmpty(m_ErrorInfo.m_strErrorInfo) ? "rename file failed" : m_ErrorInfo.m_strErrorInfo);
                    return false;
                }
            }
            else
            {
                // An empty return means success; any text is the failure reason.
                string err = esxi.MoveDatastoreFile(dn, dest);
                if (!string.IsNullOrEmpty(err))
                {
                    m_ErrorInfo.SetErrorInfo((int)ERR_CODE.ERR_ACB_MOVE_FILE, 1, "rename file failed:"+err);
                    CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                  
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns 0 on success or an error code. Datastore and folder errors return early before
        /// anything is registered. Later failures jump to FC, then unregister the target and delete
        /// its folder. esxi, desEsxi, desSvrUtil and freeTargetEsxi are read here but not assigned,
        /// so they must already refer to the source and target hosts.
        /// </summary>
        public int MigrateVMBetweenEsxi(CVirtualMachine vm,
            CvExsi destEsxi, string strTargetStorage,
            string strUserName, string strPassword, string targetName,
            bool powerOffSrc, bool powerOnTarget,
            int cpu, int cpuCores, long memSize)
        {
            MappingID();
            operCancel = new OperCancel();
            m_callBack.SetTaskActionProgress(emVMTaskAction.ACTION_CMD_MIGRATE_VM, 50);
            // Item1 holds error text; Item2 is only used when Item1 is empty.
            Tuple<string, List<CvDatastore>> dsTuple = destEsxi.ListDatastore();
            if (!string.IsNullOrEmpty(dsTuple.Item1))
            {
                m_ErrorInfo.SetErrorInfo((int)ERR_CODE.ERR_INVALID_VM_PARAM, 0, "List datastore failed:" + dsTuple.Item1);
                return m_ErrorInfo.m_nErrorCode;
            }
            // The match ignores case through ToLower, e.g. "/vmfs/volumes/DS1" matches
            // "/VMFS/volumes/ds1".
            CvDatastore targetStore = dsTuple.Item2.Find(d => d.m_strStoragePath.ToLower() == strTargetStorage.ToLower());
            if (targetStore == null)
            {
                m_ErrorInfo.SetErrorInfo((int)ERR_CODE.ERR_ACB_DIRECTORY_NOT_EXIST, 0, "Specification migrage path does not exists.");
                return m_ErrorInfo.m_nErrorCode;
            }

            string strNewDirName = targetName;
            // Returns the created folder name or text starting with "Error:"; strNewDirName
            // receives the name actually used.
            string strRes = targetStore.CreateFolder(targetName, out strNewDirName, false, "dortavikInstantRecovery_migrate");
            // On a free target a failed datastore call is retried through the helper with the full
            // storage path. An empty response means the folder was created, and its name becomes
            // strRes.
            if (strRes.StartsWith("Error:") && destEsxi.isFree())
            {
                strRes = freeTargetEsxi.CreateFolder(targetStore.m_strStoragePath + "/" + strNewDirName);
                if (string.IsNullOrEmpty(strRes))
                    strRes = strNewDirName;
            }
            if (strRes.StartsWith("Error:"))
            {
                m_ErrorInfo.SetErrorInfo((int)ERR_CODE.ERR_ACB_EXIST_VM_NAME, 0, strRes);
                return m_ErrorInfo.m_nErrorCode;
            }

            // Datastore path in bracket form, e.g. device "datastore1" and folder "vm1" give
            // "[datastore1] vm1".
            string strTargetDir = "[" + targetStore.m_strDevName + "] " + strRes;
            CLog.WriteLine("migrate target path:" + strTargetDir);
            CLog.WriteLine("Target ESXi Server is Free License? " + destEsxi.m_bFree.ToString());

            int iret = 0;

            CLog.WriteLine("Migrage Form VM: " + vm.m_strName + " to: " + targetName + ".");

            ManagedObjectReference ThSnapshot = null;

            int DiskA = 0, DiskP = 0;
            string destFilename = "";
            string destZip = "";
            Hashtable htDiskChainShips = null;
            List<string> addedDisks = new List<string>();
            ArrayList diskParams = new ArrayList();
            // Local file under the program's Data folder, keyed by the VM's real UUID;
            // SaveVmConfig writes it and MigrateSnapshot later reads it.
            string redoLogPath = System.AppDomain.CurrentDomain.BaseDirectory + "Data\\" + vm.m_strRealUuid + "_cfg.aci";

            // Shared with helpers: MoveFile reads isFreeEsxi, and the 85 and 4 percentages match
            // the values later passed to StartBackup.
            clearEntity = new ClearEntity()
            {
                iscsi = true,
                CfgSaveDirectory = strTargetDir,
                isFreeEsxi = destEsxi.m_bFree,
                DiskSaveDirectory = strTargetDir,
                diskPercent = 85,
                startPercent = 4
            };

            // Holds the registered target VM id; when non-empty the failure cleanup must
            // unregister it.
            string strTmpFileORMor = "";
            bool isFailed = false;

            // Failures inside the try set iret and jump to FC, so the cleanup after the try runs
            // with a nonzero code.
            try
            {
                m_wrapprer = new CVDDkOperater(vm.m_strName);
                //trace all disk
                bool isSuccess = CheckCBT(esxi.m_bFree, vm);
                // Tracking and the snapshot use esxi.m_bFree, the source host's flag, not the
                // target's.
                if (!isSuccess) { iret = m_ErrorInfo.GetErrorCode(); goto FC; }
                //create snapshot
                CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Create 'welbelor_backup' snapshot!");
                ThSnapshot = CreateVMSnapshot(esxi.m_bFree, vm);
                if (ThSnapshot == null) { iret = m_ErrorInfo.GetErrorCode(); goto FC; }

                CLog.WriteLine("Migrate src VirtualMachine Name " + vm.m_strName + ": Save VirtualMachine CongfigInfo!");
                // The saved config records the snapshot state that MigrateSnapshot later replays
                // onto the target.
                if (SaveVmConfig(vm, redoLogPath, ThSnapshot) < 0) { iret = m_ErrorInfo.GetErrorCode(); goto FC; }

                CLog.WriteLine("Migrate src VirtualMachine Name " + vm.m_strName + ": Get VirtualMachine DiskInfo!");
                // htDiskChainShips is passed as null; diskParams is filled with one
                // BACKUP_DISK_PARAM per disk to copy.
                iret = GetSrcVmDiskInfo(vm, ThSnapshot, null, addedDisks, strTargetDir, diskParams, htDiskChainShips, out DiskA, out DiskP, out destFilename, out destZip);
                // ERR_USE_LEAST_CHANGED_SPACE is not fatal; the migration continues with it left
                // in iret.
                if (iret != 0 && iret != (int)ERR_CODE.ERR_USE_LEAST_CHANGED_SPACE) goto FC;
                // With no disks iret becomes 0, so the created target folder is kept and no VM is
                // registered.
                if (diskParams.Count == 0)
                {
                    //no disk
                    iret = (int)ERR_CODE.ERR_SUCCESS;
                    CLog.WriteLine("Nothing need to backup!");
                    goto FC;
                }
                if (m_status == (int)emPlanTaskStatus.PLAN_CANCELING) { iret = (int)ERR_CODE.ERR_INS_TASK_CANCEL; goto FC; }

                m_callBack.SetTaskActionProgress(emVMTaskAction.ACTION_CMD_MIGRATE_VM, 60);
                // A free target needs the plain storage path; other targets use the bracket
                // datastore path.
                string diskFolder = destEsxi.m_bFree ? targetStore.m_strStoragePath + "/" + strNewDirName : clearEntity.DiskSaveDirectory;
                List<string> srcAdapter = new List<string>();
                foreach (BACKUP_DISK_PARAM one in diskParams)
                {
                    string adapterType = vm.GetAdapterType(one.adapterType);
                    srcAdapter.Add(adapterType);
                    // After the first failed disk creation the migration jumps to cleanup. isFailed is never set
                    // in this method, so this guard always passes.
                    if (!isFailed)
                    {
                        //create disk in target esxi
                        string newThinDisk = diskFolder + "/" + one.desname.Substring(one.desname.LastIndexOf("/") + 1);
                        string response = "";
                        // Size in KB from 512-byte sectors, e.g. 2,097,152 sectors give 1,048,576
                        // KB, which is 1 GiB.
                        if (destEsxi.m_bFree)
                            response = freeTargetEsxi.CreateDisk(newThinDisk, adapterType, "thin", (one.total_sectors * 512) / 1024);
                        else
                            response = desSvrUtil.AddDisk(newThinDisk, adapterType, "thin", (one.total_sectors * 512) / 1024);
                        // A non-empty response is the error text; the first failed disk stops the
                        // loop and jumps to cleanup.
                        if (!string.IsNullOrEmpty(response))
                        {
                            iret = (int)ERR_CODE.ERR_ACB_ADD_DISK;
                            m_ErrorInfo.SetErrorInfo(iret, 0, response);
                            CLog.WriteLine("esxi1 to esxi2,create disk failed:" + response);
                            goto FC;
                        }
                    }
                }
                
                if (m_status == (int)emPlanTaskStatus.PLAN_CANCELING) { iret = (int)ERR_CODE.ERR_INS_TASK_CANCEL; CLog.WriteLine("task has been cancel."); goto FC; }

                string dest_cfg = clearEntity.DiskSaveDirectory + "/" + targetName + ".vmx";
                // A target name with non-ASCII characters gets a fixed .vmx file name instead.
                if (ContainNonAscII(targetName)) dest_cfg = clearEntity.DiskSaveDirectory + "/vmcfs_ins_migrage.vmx";
                string tmpConfig = System.AppDomain.CurrentDomain.BaseDirectory + "Data\\tmp.vmx";
                // The source .vmx is edited as a local temp file: disk names first, then added
                // settings, UUID and name, then CPU and memory.
                esxi.DownloadFile(tmpConfig, vm.m_strVmFile);
                InstantHelper.ChangedConfigDiskName(tmpConfig, clearEntity.NewDisks, clearEntity.OldDisks, true, false);
                InstantHelper.AddConfig(tmpConfig, strTargetStorage, true);
                InstantHelper.ChangeConfigUUID(tmpConfig, "/", targetName);
                // A non-empty return is the error text; the temp file is deleted on both paths.
                string err = InstantHelper.ModifyConfiguration(cpu, cpuCores, memSize, tmpConfig);
                if (!string.IsNullOrEmpty(err))
                {
                    iret = (int)ERR_CODE.ERR_ACB;
                    m_ErrorInfo.SetErrorInfo(iret, 0, err);
                    CLog.WriteLine("modify configuration failed:" + err);
                    File.Delete(tmpConfig);
                    goto FC;
                }
                // The upload goes through the desEsxi field, not the destEsxi parameter.
                desEsxi.UploadFile(tmpConfig, dest_cfg);
                File.Delete(tmpConfig);

                // The last argument is true when source and target report the same IP address.
                MigragteVirtualMachineNvram(vm.m_strVmFile, dest_cfg,esxi.m_strIpAddr == desEsxi.m_strIpAddr);

                m_callBack.SetTaskActionProgress(emVMTaskAction.ACTION_CMD_RESTORE_INS_IMAGE, 0);

                // A free target registers from the plain storage path, e.g. "[ds1] vm1/vm1.vmx"
                // becomes "<storage path>/vm1/vm1.vmx".
                string realTargetCfg = destEsxi.m_bFree ? dest_cfg.Replace("[" + targetStore.m_strDevName + "] ", targetStore.m_strStoragePath + "/") : dest_cfg;
                //Register VM
                Tuple<bool, string> tuple = RegisterVM(realTargetCfg, targetName, destEsxi,freeTargetEsxi, false);
                // Item2 of the result is the registered VM's id.
                if (!tuple.Item1) { iret = m_ErrorInfo.m_nErrorCode; goto FC; }

                // A cancel after registration unregisters at once and clears strTmpFileORMor, so
                // the cleanup below does not unregister a second time.
                if (m_status == (int)emPlanTaskStatus.PLAN_CANCELING)
                {
                    UnresgisterVM(destEsxi.m_bFree, targetName, tuple.Item2);
                    strTmpFileORMor = "";
                    iret = (int)ERR_CODE.ERR_INS_TASK_CANCEL;
                    goto FC;
                }
                else
                {
                    strTmpFileORMor = tuple.Item2;
                }
                CLog.WriteLine("src VirtualMachine Name " + vm.m_strName + ": Build migrate Argument of disks!");
                if (!isFailed)
                {
                    m_callBack.SetTaskActionProgress(emVMTaskAction.ACTION_CMD_PREPARE_DATA_OF_INS_EXP_DISK, 0);
                    // Builds copy arguments from the source moref, snapshot value, source
                    // thumbprint, destZip, disk folder and disk list. The fields set below add the
                    // target host's address, credentials, thumbprint and the registered VM's
                    // moref.
                    EXECUTE_PARAM bParam = GetBackupArgusment(1, 7, 0,
                        "moref=" + vm.GetVmMorValue(), ThSnapshot.Value, esxi.GetThumbprint(), destZip,
                        clearEntity.DiskSaveDirectory, diskParams);
                    bParam.strbackupLocalFile = "";
                    bParam.strbackupUser = strUserName;
                    bParam.strbackupPW = strPassword;
                    bParam.strbackupUrl = "";
                    bParam.desServerName = desSvrUtil.GetIpAddr();
                    bParam.desUsername = desSvrUtil.GetUserName();
                    bParam.desPassword = desSvrUtil.GetPassword();
                    bParam.desThumbPrint = destEsxi.GetThumbprint();
                    bParam.desVmxSpec = "moref=" + tuple.Item2;
                    bParam.desSpapSpec = "";
                    //write file to disk
                    iret = StartBackup(vm, bParam, "",
                        strUserName, strPassword, m_callBack, destEsxi.m_bFree, 85, 4, true);
                }
                // Only a successful data copy leads to MigrateSnapshot, after a one-second pause.
                if (iret == 0)
                {
                    Thread.Sleep(1000);
                    // redoLogPath, written by SaveVmConfig, is passed as the config file for the
                    // snapshot step.
                    iret = MigrateSnapshot(vm, tuple.Item2, destEsxi, targetStore, redoLogPath, strUserName, strPassword, strNewDirName, "", "");
                    if (iret == 0)
                    {
                        CLog.WriteLine("migrate complte,power on target ?" + (powerOnTarget ? "yes" : "no"));
                        //power on vm
                        if (powerOnTarget)
                        {
                            m_callBack.SetTaskActionProgress(emVMTaskAction.ACTION_CMD_INSTANT_RECOVERY_VM, 0);
                            CLog.WriteLine("begin power on target.");
                            // 1 means powered on on both paths: the free path takes PowerOnVM's
                            // result, and the vSphere path starts at 1 and becomes 2 on error.
                            int iResult = 0;
                            if (desEsxi.m_bFree)
                            {
                                iResult = freeTargetEsxi.PowerOnVM(tuple.Item2, targetName);
                            }
                            else
                            {
                                iResult = 1;
                                Tuple<string, CVirtualMachine> ret = desEsxi.GetSpecificVirtualMachine(0, targetName, tuple.Item2);
                                string e = ret.Item2.PowerOnVirtualMachine();
                                if (!string.IsNullOrEmpty(e))
                                {
                                    iResult = 2;
                                    m_ErrorInfo.SetErrorInfo((int)ERR_CODE.ERR_ACB_POWER_ON_FAILED, 1, "power on vm failed :" + e);
                                    CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                                }
                            }
                            // A power-on failure is reported through SetTaskActionFinished and
                            // then cleared, so iret stays 0 and the migrated VM is kept.
                            if (iResult != 1)
                            {
                                m_callBack.SetTaskActionFinished(m_ErrorInfo.m_nErrorCode);
                                CLog.WriteLine(string.Format("power on migrate VM failed,code:{0},err:{1}",
                                    m_ErrorInfo.m_nErrorCode, m_ErrorInfo.m_strErrorInfo));
                                m_ErrorInfo.SetErrorInfo(0, 0, "");
                            }
                            else
                            {
                                CLog.WriteLine("power on migrate VM success.");
                            }
                        }
                        m_callBack.SetTaskActionProgress(emVMTaskAction.ACTION_CMD_TASK_FINISHED, 0);
                    }
                }
            // Every failure path lands here, with iret holding the reason.
            FC:
                ;

            }
            catch (System.Exception ex)
            {
                // An exception sets iret nonzero, so the same cleanup as for a jump to FC runs
                // below.
                iret = (int)ERR_CODE.ERR_ACB;
                m_ErrorInfo.SetErrorInfo(iret, 0, ex.Message);
                m_bFailed = true;
            }

            CLog.WriteLine(string.Format("migrate result code:{0},migrateVmId:{1}", iret, strTmpFileORMor));

            //unregister the target vm, then clean up its folder
            if (iret != 0)
            {
                // Only a registered target is unregistered; its folder is deleted in both cases.
                if (!string.IsNullOrEmpty(strTmpFileORMor))
                    UnresgisterVM(destEsxi.m_bFree, targetName, strTmpFileORMor);
                ClearMigrate(targetStore, strRes);
                m_bFailed = true;
                CLog.WriteLine(string.Format("VirtualMachine Name {0}: migrate failed! error:{1}", vm.m_strName, iret));
                return iret;
            }
            else
            {
                m_iProgress = 99;
                CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": migrate Success!");
                m_bFailed = false;
                m_iProgress = 100;

                CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": migrate end!");
                return iret;
            }
        }

        /// <summary>
        /// Deletes the target VM folder: a free target through the helper with the full storage
        /// path, otherwise through the datastore object. Exceptions are only logged, and the
        /// returned message is not checked.
        /// </summary>
        void ClearMigrate(CvDatastore ds, string vmDir)
        {
            string mes = "";
            try
            {
                if (desEsxi.m_bFree)
                    mes = freeTargetEsxi.DeleteFoler(ds.m_strStoragePath + "/" + vmDir);
                else
                    mes = ds.DeleteFolder(vmDir);
            }
            catch (Exception ex)
            {
                CLog.WriteLine("clear migrate root dir failed:" + ex.Message);
            }
        }

        /// <summary>
        /// 迁移即时虚拟机磁盘及快照数据到指定esxi服务器指定的数据存储中
        /// </summary>
        /// <param name="srcVm">源VM节点</param>
        /// <param name="srcEsxi">源ESXi对象</param>
        /// <param name="dstVm">目标VM节点</param>
        /// <param name="dstEsxi">目标ESXi对象</param>
        /// <param name="powerOnTarget">目标vm是否启动</param>
        /// <returns></returns>
        public int MigrateInstantVmSnapshot(CVirtualMachine srcVm, CvExsi srcEsxi, CVirtualMachine dstVm, CvExsi dstEsxi,bool powerOnTarget, string desThumbprint, string srcThumbprint)
        {
            MappingID();
            int iret = 0;
            // Counts unauthenticated-session failures; the catch at the bottom restarts the loop
            // while it stays below 5.
            int retrySession = 0;
            while (true)
            {
                try
                {
                    CLog.WriteLine("begin migrate instant VM ss.");
                    // The dstVm argument is replaced by the restoreVM field before any use.
                    dstVm = restoreVM;
                    // Both host connections are rebuilt and reconnected on every pass, so a retry
                    // after a session error starts from fresh sessions.
                    m_svrUtil = srcEsxi.GetService();
                    esxi = srcEsxi;
                    m_svrUtil.Reconnect();
                    desEsxi = dstEsxi;
                    desSvrUtil = dstEsxi.GetService();
                    desSvrUtil.Reconnect();
                    // Free-host helpers are built only for hosts with the free flag; later calls
                    // through them require that flag.
                    if (srcEsxi.m_bFree)
                        freeEsxi = new FreeEsxiHelper(m_svrUtil, m_ErrorInfo);
                    if (dstEsxi.m_bFree)
                        freeTargetEsxi = new FreeEsxiHelper(desSvrUtil, m_ErrorInfo);

                    string srcChangeIdCfgFile = System.AppDomain.CurrentDomain.BaseDirectory + "Data\\tmp.aci";
                    // config.aci sits in the folder of the source .vmx, e.g. "[ds1] vm1/vm1.vmx"
                    // gives "[ds1] vm1/config.aci".
                    string srcChangeIdCfgUri = srcVm.m_strVmFile.Substring(0, srcVm.m_strVmFile.LastIndexOf("/") + 1) + "config.aci";
                    //第一次备份时没有保存有cid文件，因此下载，会失败
                    string response = srcEsxi.DownloadFile(srcChangeIdCfgFile, srcChangeIdCfgUri);

                    // A failed download falls back to DownloadFromLocal with the first disk's
                    // storage path; an empty return from it means no config file, and the target
                    // is removed.
                    if (!string.IsNullOrEmpty(response) && srcVm.m_listDisks.Count > 0)
                    {
                        string re = DownloadFromLocal(((CvDisk)srcVm.m_listDisks[0]).m_strStoragePath, srcChangeIdCfgFile);
                        if (string.IsNullOrEmpty(re))
                        {
                            iret = (int)ERR_CODE.ERR_ACB_NO_CONFIG_FILE;
                            m_ErrorInfo.SetErrorInfo(iret, 0, "change id config file not found.");
                            CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                            RemoveMigrateVM(dstEsxi.m_bFree);
                            return iret;
                        }
                    }

                    // Datastore name between the brackets, e.g. "[ds1] vm1/vm1.vmx" gives "ds1".
                    string destDSName = dstVm.m_strVmFile.Substring(1, dstVm.m_strVmFile.IndexOf("]") - 1);
                    CvDatastore destDS = dstEsxi.FindDiskDatastore(destDSName);
                    if (destDS == null)
                    {
                        m_ErrorInfo.SetErrorInfo((int)ERR_CODE.ERR_ACB_DIRECTORY_NOT_EXIST, 0, "Specification migrage path does not exists.");
                        CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                        RemoveMigrateVM(dstEsxi.m_bFree);
                        return m_ErrorInfo.m_nErrorCode;
                    }

                    // Text after "] " up to the first "/", e.g. "[ds1] vm1/vm1.vmx" gives folder
                    // "vm1".
                    string vmFolderName = dstVm.m_strVmFile.Substring(dstVm.m_strVmFile.IndexOf("] ") + 2);
                    vmFolderName = vmFolderName.Substring(0, vmFolderName.IndexOf("/")).Trim();

                    clearEntity = new ClearEntity();
                    // clearEntity is replaced with a fresh object for this run.
                    clearEntity.ifAddDisk = CheckAndAttachDisk(srcVm, dstVm, "");
                    if (m_status == (int)emPlanTaskStatus.PLAN_CANCELING)
                    {
                        //cancel
                        m_ErrorInfo.SetErrorInfo((int)ERR_CODE.ERR_INS_TASK_CANCEL, 0, "task has been cancel.");
                        CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                        RemoveMigrateVM(dstEsxi.m_bFree);
                        return m_ErrorInfo.m_nErrorCode;

                    }

                    //迁移磁盘文件
                    iret = MigrateSnapshot(srcVm, dstVm.VmId, dstEsxi, destDS, srcChangeIdCfgFile, "", "", vmFolderName,desThumbprint, srcThumbprint);
                    // On failure the target is removed, and the nonzero iret skips the power-on
                    // block.
                    if (iret != 0)
                    {
                        RemoveMigrateVM(dstEsxi.m_bFree);
                        CLog.WriteLine("migrate snapshot failed.");
                    }
                    CLog.WriteLine("migrate complte,power on target ?" + (powerOnTarget ? "yes" : "no"));
                    if (iret == 0)
                    {
                        //如果即时虚拟机配置uuid失败，则迁移时使用vmware配置的uuid，但disk id 需要修改为这里的configures值
                        if (migrateDiskUUIds.Count > 0)
                            ModifyDDB(migrateDiskUUIds, dstEsxi);

                        //power on vm
                        if (powerOnTarget)
                        {
                            m_callBack.SetTaskActionProgress(emVMTaskAction.ACTION_CMD_INSTANT_RECOVERY_VM, 0);
                            CLog.WriteLine("begin power on target.");
                            int iResult = 0;
                            if (dstEsxi.m_bFree)
                            {
                                // A snapshot is taken on the target before power-on, on both the
                                // free and the vSphere paths.
                                freeTargetEsxi.CreateSnapshot(dstVm.VmId, dstVm.m_strName, "acb_backup", "writeable protect snapshot");
                                iResult = freeTargetEsxi.PowerOnVM(dstVm.VmId,dstVm.m_strName);
                            }
                            else
                            {
                                iResult = 1;
                                Tuple<string, CVirtualMachine> ret = dstEsxi.GetSpecificVirtualMachine(0,dstVm.m_strName, dstVm.VmId);
                                ret.Item2.create_snapshot("acb_backup", "writeable protect snapshot", true);
                                string e = ret.Item2.PowerOnVirtualMachine();
                                if (!string.IsNullOrEmpty(e))
                                {
                                    iResult = 2;
                                    m_ErrorInfo.SetErrorInfo((int)ERR_CODE.ERR_ACB_POWER_ON_FAILED, 1, "power on vm failed :" + e);
                                    CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                                }
                            }
                            // As in MigrateVMBetweenEsxi, a power-on failure is reported and
                            // cleared, and iret stays 0.
                            if (iResult != 1)
                            {
                                m_callBack.SetTaskActionFinished(m_ErrorInfo.m_nErrorCode);
                                CLog.WriteLine(string.Format("power on migrate VM failed,code:{0},err:{1}",
                                    m_ErrorInfo.m_nErrorCode, m_ErrorInfo.m_strErrorInfo));
                                m_ErrorInfo.SetErrorInfo(0, 0, "");
                            }
                            else
                            {
                                CLog.WriteLine("power on migrate VM success.");

                            }

                        }
                        m_callBack.SetTaskActionProgress(emVMTaskAction.ACTION_CMD_TASK_FINISHED, 0);
                    }
                }
                catch (Exception ex)
                {
                    // An unauthenticated session restarts the whole loop, which reconnects both
                    // hosts and repeats every step. After the fifth such failure, one second
                    // apart, it ends like any other exception: the target is removed and the loop
                    // ends with an error code.
                    if (ex.Message.IndexOf("The session is not authenticated") >= 0 && ++retrySession < 5)
                    {
                        Thread.Sleep(1000);
                        continue;
                    }

                    // Any other exception, or a fifth session failure, removes the target and
                    // returns ERR_ACB.
                    iret = (int)ERR_CODE.ERR_ACB;
                    m_ErrorInfo.SetErrorInfo(iret, 0, ex.Message);
                    RemoveMigrateVM(dstEsxi.m_bFree);
                }
                // Each finished pass, whether it succeeded or failed, leaves the loop; only the
                // session retry uses continue.
                break;

            }
            return iret;
        }
      
    }
}
