/*
 * Restores a virtual machine from a backup point onto a vSphere host. MigrateVmByBackupPoint first
 * checks the target datastore and resolves where the VM will be placed, then creates its folder.
 * It opens an SMB lease when the backup path is a UNC share, mounts the backup version's disk
 * image locally and reads the saved VM config from it. It then creates the new VM, using SSH on
 * free-license hosts when the normal create fails, restores nvram, pairs each new disk with its
 * backup file, and hands the disk list to StartBackup to copy the data. Cancellation is checked
 * between stages through m_status, every failure is recorded in m_ErrorInfo, and the finally block
 * removes a half-built VM, unmounts, clears temporary data and closes the SMB lease. Other helpers
 * log the hardware-version decision and check datastore capacity per datastore.
 */
#pragma warning disable 1591

namespace VMM65 {
using Newtonsoft.Json;
using NetConnClr;
using RPC.CMN;
using RPC.TASK;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Vim25Api;
using VMCommon;
using VMHelper.Restore;
using VMHelper;
using VDDKWrapper;  


    public partial class VhdOperater
    {
        /// <summary>
        /// Writes one stage-log entry for the hardware-version decision. A null decision counts as
        /// a failure with action "unavailable", and any failure uses error code 4218 and carries a
        /// summary. On success the summary argument is null.
        /// </summary>
        private void LogHwVersionDecision(OriginalVmHardwareVersionDecision decision)
        {
            bool success = decision != null && decision.Success;
            int errorCode = success ? 0 : 4218;
            string action = decision == null ? "unavailable" : decision.Action == OriginalVmHardwareVersionAction.UpgradeToSource ? "upgrade-to-source" : "preserve-current";
            // Reports "source-snapshot" only when the decision upgraded to the source version. A
            // null decision or a preserve decision reports "current-vm".
            string vmx = decision != null && decision.Action == OriginalVmHardwareVersionAction.UpgradeToSource ? "source-snapshot" : "current-vm";
            string summary = "sourceHardwareVersion=" + (decision == null ? string.Empty : decision.SourceVersion) + " currentHardwareVersion=" + (decision == null ? string.Empty : decision.CurrentVersion) + " effectiveHardwareVersion=" + (decision == null ? string.Empty : decision.EffectiveVersion) + " action=" + action;
            // The error message is passed through the sanitizer before it is logged. When the
            // decision is null, a fixed code and message take the place of the decision's own.
            if (!success) summary += " errorCode=" + (decision == null ? "hardware-version-decision-unavailable" : decision.ErrorCode) + " errorMessage=" + EsxiBackupControlSanitizer.Sanitize(decision == null ? "Hardware version decision returned no result." : decision.ErrorMessage);
            CLog.WriteLine(VMHelper.Restore.RestoreStageLog.Completed("vm-create-or-register", "hardware-version-decision", null, success ? "success" : "failed", errorCode, null, new VMHelper.Logging.V3LogField[] { VMHelper.Logging.V3LogField.Value("sourceVersion", decision == null ? string.Empty : decision.SourceVersion), VMHelper.Logging.V3LogField.Value("currentVersion", decision == null ? string.Empty : decision.CurrentVersion), VMHelper.Logging.V3LogField.Value("finalVersion", decision == null ? string.Empty : decision.EffectiveVersion), VMHelper.Logging.V3LogField.Value("vmxSource", vmx), VMHelper.Logging.V3LogField.Value("action", action) }, success ? null : summary).ToString());
        }

        /// <summary>
        /// Puts a hyphen before every uppercase letter except one at the start, then lowercases the
        /// whole string. "HardwareVersionFailed" becomes "hardware-version-failed", "VMCreate"
        /// becomes "v-m-create", and null becomes "".
        /// </summary>
        private static string DiagnosticToken(string value) { return Regex.Replace(value ?? string.Empty, "(?<!^)([A-Z])", "-$1").ToLowerInvariant(); }

        /// <summary>
        /// Sums the disk capacities from the restore-point config for each datastore, then checks
        /// each datastore's free space and returns the first result that fails. Datastore names are
        /// compared case-insensitively, so "[DS1]" and "[ds1]" share one total. Disks whose path
        /// has no bracketed datastore are left out.
        /// </summary>
        private VmRestoreDatastoreCapacityResult CheckRestorePayloadCapacity(Vim25Api.VirtualMachineConfigInfo restorePointConfig)
        {
            VmRestoreDiskInventory inventory = VmRestoreDiskInventory.FromConfig(restorePointConfig);
            Dictionary<string, long> requiredByDatastore = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (VmRestoreDiskInventoryItem disk in inventory.Disks)
            {
                string datastore;
                if (!TryGetDatastoreName(disk.DescriptorPath, out datastore)) continue;
                // On the first disk for a datastore, TryGetValue leaves current at 0. The checked
                // addition throws OverflowException rather than wrapping, and nothing here catches
                // it. For example, 10 GiB and 20 GiB disks on "[ds1]" give 32212254720 bytes
                // required for ds1.
                long current; requiredByDatastore.TryGetValue(datastore, out current); requiredByDatastore[datastore] = checked(current + disk.CapacityInBytes);
            }

            VmRestoreDatastoreCapacityResult failure = null;
            int checkedCount = 0;
            foreach (var item in requiredByDatastore)
            {
                // SingleOrDefault throws if two host datastores match the same name
                // case-insensitively. Update(false) runs only for a datastore that was found.
                CvDatastore ds = esxi.m_lstDatastores.Cast<CvDatastore>().SingleOrDefault(x => string.Equals(x.m_strDevName, item.Key, StringComparison.OrdinalIgnoreCase));
                int result = ds == null ? 0 : ds.Update(false);
                // An unknown datastore is still evaluated, with found=false and zero sizes, so the
                // evaluator decides the outcome.
                failure = VmRestoreDatastoreCapacityEvaluator.Evaluate(item.Key, item.Value, ds != null, result, ds == null ? 0L : ds.m_llSizeTotal, ds == null ? 0L : ds.m_llSizeUsed);
                checkedCount++;
                // The count includes the datastore just evaluated, so a failure on the second
                // datastore reports 2.
                failure.CheckedDatastoreCount = checkedCount;
                if (!failure.Success) return failure;
            }
            // After a full loop, this holds the last datastore's passing result together with the
            // final count.
            if (failure != null) return failure;
            // Reached only when no datastore was collected, either because there were no disks or
            // because no path parsed. The result is an empty success with a count of 0.
            var success = VmRestoreDatastoreCapacityResult.Succeeded(string.Empty, 0, 0, 0, 0);
            success.CheckedDatastoreCount = 0;
            return success;
        }

        /// <summary>
        /// Takes the name between a leading "[" and the first "]", trimmed. "[ds1] vm/vm.vmdk"
        /// gives "ds1". "[]x", a path without a leading bracket, and "[  ] x" all return false, and
        /// datastore stays "" on every false path.
        /// </summary>
        private static bool TryGetDatastoreName(string path, out string datastore)
        {
            datastore = string.Empty;
            string value = (path ?? string.Empty).Trim();
            int end = value.IndexOf(']');
            if (!value.StartsWith("[", StringComparison.Ordinal) || end <= 1) return false;
            datastore = value.Substring(1, end - 1).Trim();
            return datastore.Length > 0;
        }

        /// <summary>
        /// Returns 0 on success and otherwise an error code, with details in m_ErrorInfo.
        /// strBackupPath must name the version entry itself, because its parent directory is
        /// searched for the image. listVerPaths is overwritten with the mount point.
        /// </summary>
        public int MigrateVmByBackupPoint(CvExsi vExsi, String strThumbprint, String strSubUuid, String strNewVmName, String strDatestoreName, String strBackupPath, List<String> listVerPaths, List<RESTORE_DISK> listDisks, int newCpus, long newMemorySize, String strUserName, String strPW, ArrayList srcDisks)
        {
            MappingID();
            CLog.WriteLine("continue mig..");
            CLog.WriteLine("vmm65 ver:" + codeVer);
            CvDatastore targetDs;
            bool isfreeEsxi = vExsi.m_bFree;
            int error = 0;

            m_svrUtil.StartTask();
            string smbpath = "";
            VMHelper.Relocate.VmRecoverySmbConnectionLease smbLease = null;
            CVirtualMachine newVm = null;

            // The helper exists only on free-license hosts. The finally block uses it there to
            // remove a failed VM.
            freeEsxi = isfreeEsxi ? new FreeEsxiHelper(m_svrUtil, m_ErrorInfo) : null;
            String delimiter = strBackupPath.IndexOf("\\") >= 0 ? "\\" : "/";
            String nonBackupOtherInfoDir = "";
            String strMountPoint = "";
            IntPtr mntStatus = IntPtr.Zero;
            m_callBack.SetTaskActionProgress(50);
            // Item1 is an error text and is empty on success, and Item2 is the host's datastore
            // list. The target is matched by storage path, ignoring case.
            Tuple<string,List<CvDatastore>> ret=vExsi.ListDatastore(false);
            if(!string.IsNullOrEmpty(ret.Item1)){
                m_ErrorInfo.SetErrorInfo(4257,0,"[Vhd:MigBP] List datastore failed:"+ret.Item1);
                return m_ErrorInfo.m_nErrorCode;
            }
            targetDs = ret.Item2.Find(delegate (CvDatastore d) { return d.m_strStoragePath.ToLower() == strDatestoreName.ToLower(); });

            // These early returns come before the try block, so no cleanup runs. None is needed,
            // because no VM, mount or SMB lease exists yet.
            if (targetDs == null)
            {
                m_ErrorInfo.SetErrorInfo(4221, 0, "[Vhd:MigBP] Specification migrage path does not exists.");
                return m_ErrorInfo.m_nErrorCode;
            }
            if (!targetDs.Enabled)
            {
                m_ErrorInfo.SetErrorInfo(4252, 0, "[Vhd:MigBP] Specification migrage datastore cannot acceable.");
                return m_ErrorInfo.m_nErrorCode;
            }

            VsphereHostPlacement hostPlacement;
            VsphereDsPlacement dsPlacement;
            try
            {
                // The resolver is given whether the service is a vCenter and two delayed factories
                // for host and datastore placement. The resulting placements are passed to
                // CreateNewVirtualMachine later. Any exception is turned into a mapped error code,
                // and the log marks the create as not submitted.
                VsphereRelocateMode2PlacementResolver.Resolve(vExsi.GetService().m_bvCenter, () => VsphereHostPlacementResolver.Resolve(vExsi.GetService(), vExsi.GetHostMoref()), () => VsphereDsPlacementResolver.ResolveTarget(vExsi.GetService(), vExsi.GetHostMoref(), targetDs), out hostPlacement, out dsPlacement);
                CLog.WriteLine(VsphereRelocateMode2PlacementResolver.Describe(hostPlacement, dsPlacement));
            }
            catch (Exception ex)
            {
                int errorCode = VsphereRelocateMode2PlacementResolver.MapErrorCode(ex);
                m_ErrorInfo.SetErrorInfo(errorCode, ex.HResult, "[Vhd:MigBP] Relocate mode 2 placement failed: " + ex.Message);
                CLog.WriteLine("operation=RelocateMode2.CreateVm, sdkState=not-submitted, faultType=" + ex.GetType().FullName + ", errorCode=" + errorCode);
                return errorCode;
            }

            string tempFolderName = strNewVmName;
            // On free hosts, brackets and parentheses in the folder name become underscores, so
            // "web(1)" becomes "web_1_".
            if (vExsi.m_bFree)
                tempFolderName = tempFolderName.Replace("(", "_").Replace(")", "_")
                .Replace("[", "_").Replace("]", "_");

            string fileName = strNewVmName;
            // A return value starting with "Error:" means failure. Any other value is used as the
            // disk folder name for both the normal and the SSH create paths.
            string retStr = targetDs.CreateFolder(tempFolderName, out fileName, true, "dortavikInstantRecovery_migrate");

            if (retStr.StartsWith("Error:"))
            {
                m_ErrorInfo.SetErrorInfo(4233, 0, "[Vhd:MigBP]" + retStr);
                return m_ErrorInfo.m_nErrorCode;
            }
            String strOtherInfodir = "";
            // Cleared so that ModifyDDB in the finally block sees only this run's disks.
            migrateDiskUUIds.Clear();
            try
            {
                m_wrapprer = new CVDDkOperater(strNewVmName);
                CLog.WriteLine("ESXi Server is Free License? " + isfreeEsxi);
                CLog.WriteLine("VirtualMachine Name "
                + strNewVmName + ": Start Restore!");
                CLog.WriteLine("VirtualMachine Name "
                + strNewVmName + ": Connect Remote Path!");

                // A path starting with two backslashes is treated as an SMB share. smbpath stays
                // empty for local paths, and StartBackup receives it as given.
                if (strBackupPath[0] == '\\' && strBackupPath[1] == '\\')
                {
                    NetConnClr.CNetConnectMgr connectionManager = new NetConnClr.CNetConnectMgr();
                    // The lease owns the connection and its disconnect callback. It is stored in
                    // smbLease so the outer finally closes it on every exit after this point.
                    int connectResult = VMHelper.Relocate.VmRecoverySmbConnectionLease.TryOpen(strBackupPath,
                        shareRoot => (int)connectionManager.Connect(shareRoot, strUserName, strPW),
                        () => (int)connectionManager.Disconnect(),
                        out smbLease);
                    if (connectResult != 0)
                    {
                        error = 4229;
                        m_ErrorInfo.SetErrorInfo(error, connectResult, "[Vhd:MigrateVmByPoint] connect to remote path failed.");
                        CLog.WriteLine("operation=RelocateMode2.SmbConnect, result=failed, code=" + connectResult);
                        return error;
                    }
                    _mgr = connectionManager;
                    smbpath = strBackupPath;
                }
                m_callBack.SetTaskActionProgress(60);
                // The task's working area gets a "data" folder for extracted info and a "mnt"
                // folder for the mount. strOtherInfodir is later removed by ClearTemp.
                strMountPoint = GetMountPoint(m_iTaskId, "res");
                strOtherInfodir = Path.Combine(strMountPoint, "data");
                if (!Directory.Exists(strOtherInfodir))
                {
                    Directory.CreateDirectory(strOtherInfodir);
                }
                strMountPoint = Path.Combine(strMountPoint, "mnt");
                if (!Directory.Exists(strMountPoint))
                {
                    Directory.CreateDirectory(strMountPoint);
                }

                CLog.WriteLine("LastVer " + strBackupPath);
                // Splits off the last path component as the version name. "\\srv\bk\v3" gives
                // lastVerName "v3" and the directory "\\srv\bk" (at the platform's separator).
                String lastVerName = Path.GetFileName(strBackupPath);
                // The version name's parent directory becomes the place searched for the image
                // file.
                strBackupPath = Path.GetDirectoryName(strBackupPath);
                String metaDataFile = "";
                // Takes the first file in that directory whose name starts with the version name
                // and does not end in ".json". With "v3.json" and "v3.vhd" present, "v3.vhd" is
                // chosen. If nothing matches, metaDataFile stays "".
                foreach (String strMetaDataFile in Directory.GetFiles(strBackupPath, lastVerName + "*"))
                {
                    if (strMetaDataFile.EndsWith(".json"))
                        continue;
                    metaDataFile = strMetaDataFile;
                    break;
                }
                // Set before mounting so the finally block unmounts this location even when a
                // later step fails.
                nonBackupOtherInfoDir = Path.Combine(strOtherInfodir, "res");
                int vhdHandler = 0;
                // strMountPoint may be replaced by the mount call. Returning inside the try still
                // runs the cleanup in the finally block.
                if (!CreateAndMountDisk(nonBackupOtherInfoDir, metaDataFile, ref strMountPoint, out vhdHandler)) return m_ErrorInfo.GetErrorCode();

                listVerPaths.Clear();
                listVerPaths.Add(strMountPoint);
                m_callBack.SetTaskActionProgress(70);

                // Each cancel check returns VMM_CANCELLED. Once a VM exists, that non-zero error
                // makes the finally block remove it.
                if (m_status == (int)emTaskStat.emTS_Cancelling)
                {
                    error = VMException.VMM_CANCELLED;
                    m_ErrorInfo.SetErrorInfo(VMException.VMM_CANCELLED, 0, "task has been cancel");
                    return error;
                }
                    
                m_callBack.SetTaskActionProgress(80);
                // Switching to the build-VM action restarts the progress scale, which is why the
                // later values go 20, 30, 40 after the earlier 80.
                m_callBack.SetTaskActionProgress(emVMTaskAction.EMVTA_BUILD_VM, 0);
                VirtualMachineConfigInfo aciVMConfigInfo = null;
                ArrayList srciDskList = new ArrayList();
                //vm config read
                CLog.WriteLine("VirtualMachine Name "+ strNewVmName + ": Get VirtualMachine Configinfo of Bacuppoint!");
                string vmcfgpath = Path.Combine(strMountPoint, "config.aci");
                // Loads the saved VM configuration from config.aci at the mount root. On failure
                // the error code already set in m_ErrorInfo is returned.
                if (!ReadVmCongfigInfo(vmcfgpath, ref aciVMConfigInfo))
                {
                    CLog.WriteLine("Read VirtualMachine config is failed!");
                    error = m_ErrorInfo.GetErrorCode();
                    return error;
                }

                if (m_status == (int)emTaskStat.emTS_Cancelling)
                {
                    error = VMException.VMM_CANCELLED;
                    m_ErrorInfo.SetErrorInfo(VMException.VMM_CANCELLED, 0, "task has been cancel");
                    return error;
                }

                
                m_callBack.SetTaskActionProgress(20);
                CLog.WriteLine("VirtualMachine Name "
                      + strNewVmName
                      + ": Build new Disks path from Datestore Name");
                // When no datastore name is given, the first datastoreUrl entry is used with one
                // trailing slash or backslash removed. Otherwise the bracketed name of a virtual
                // disk is taken, and since the loop keeps overwriting, the last disk wins: "[ds2]
                // vm/a.vmdk" gives "ds2".
                if (string.IsNullOrEmpty(strDatestoreName))
                {
                    //get datestore from bkinfo.
                    if (aciVMConfigInfo.datastoreUrl.Length > 0)
                    {
                        strDatestoreName = aciVMConfigInfo.datastoreUrl[0].url;
                        //全版本的属性为url,而非name;v6.3版本属性为name
                        if (strDatestoreName.Substring(strDatestoreName.Length - 1, 1).Equals("\\")
                        || strDatestoreName.Substring(strDatestoreName.Length - 1, 1).Equals("/"))
                        {
                            strDatestoreName = strDatestoreName.Substring(0, strDatestoreName.Length - 1);
                        }
                    }
                    else
                    {
                        //hard parse 
                        foreach (VirtualDevice device in aciVMConfigInfo.hardware.device)
                        {
                            if (device.GetType() == typeof(VirtualDisk))
                            {
                                VirtualDisk vtDisk = (VirtualDisk)device;
                                VirtualDiskFlatVer2BackingInfo backingInfo = (VirtualDiskFlatVer2BackingInfo)device.backing;
                                strDatestoreName = backingInfo.fileName.Substring(1, backingInfo.fileName.IndexOf("]") - 1);
                            }
                        }
                    }
                }

                if (m_status == (int)emTaskStat.emTS_Cancelling){
                        error = VMException.VMM_CANCELLED;
                        m_ErrorInfo.SetErrorInfo(VMException.VMM_CANCELLED, 0, "task has been cancel");
                        return error;
                }
                m_callBack.SetTaskActionProgress(30);
                // The name is resolved through esxi, not vExsi, and a missing datastore returns
                // 4252.
                CvDatastore dstore = esxi.FindDiskDatastore(strDatestoreName);
                if (dstore == null)
                {
                    error = 4252;
                    m_ErrorInfo.SetErrorInfo(error, 1, "[Vhd:MigBP] specify datastore:" + strDatestoreName + " not exists.");
                    return error;
                }

                CLog.WriteLine("VirtualMachine Name "
                      + strNewVmName
                      + ": Create new vitrualmachine");
                // CreateNewVirtualMachine fills this table. Its keys are paths matched by file
                // name against the new VM's disks, and its values are VirtualDisk objects whose
                // backing gives the backup-side uuid and file.
                Hashtable source2TarDskList = new Hashtable();
                if (m_status == (int)emTaskStat.emTS_Cancelling)
                {
                    error = VMException.VMM_CANCELLED;
                    m_ErrorInfo.SetErrorInfo(VMException.VMM_CANCELLED, 0, "task has been cancel");
                    return error;
                }
                m_callBack.SetTaskActionProgress(40);
                error = vExsi.CreateNewVirtualMachine(aciVMConfigInfo, strNewVmName,
                    strDatestoreName, null, listDisks, newCpus, newMemorySize, ref source2TarDskList
                    , ref newVm, srcDisks, retStr /*disk folder name*/, hostPlacement, dsPlacement);
                // If the create fails on a free host, a second attempt goes over SSH using the
                // first .vmx file in the mount. On other hosts, vExsi's error info is copied with
                // a prefix and returned.
                if (0 != error)//新建虚拟机失败
                {
                    if (isfreeEsxi)
                    {
                        CLog.WriteLine("esxi is freedom,restore vm from ssh:" + strBackupPath);
                        var vmx = Directory.GetFiles(strMountPoint, "*.vmx")[0];
                        if (vmx.StartsWith("Error:"))
                        {
                            error = 4218;
                            m_ErrorInfo.SetErrorInfo(error, 0, string.Format("[Vhd:MigBP]freeEsxi.CreateNewVm=>Restore config failed:{0}.{1}", error, vmx));
                            CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                            return error;
                        }

                        // The .vmx file is deleted after the SSH attempt whatever the outcome, and
                        // delete errors are ignored.
                        CErrorInfo cerr = CreateVMBySSH(vExsi, strNewVmName, vExsi.RestoreContext, ref newVm, vmx, retStr);
                        try
                        {
                            if (File.Exists(vmx)) File.Delete(vmx);
                        }
                        catch { }
                        if (cerr.GetErrorCode() != 0)
                        {
                            m_ErrorInfo = cerr;
                            m_ErrorInfo.m_strErrorInfo = "[Vhd:MigBP]FreeEsxi.creaeVm:" + m_ErrorInfo.m_strErrorInfo;
                            CLog.WriteLine(string.Format("create new vm failed by ssh,code:{0},msg:{1}", m_ErrorInfo.m_nErrorCode, m_ErrorInfo.m_strErrorInfo));
                            // Returns the original non-zero create code, while m_ErrorInfo holds
                            // the SSH error.
                            return error;
                        }
                        else
                        {
                            // A successful SSH create clears both the error and m_ErrorInfo so the
                            // restore continues.
                            error = 0; m_ErrorInfo.SetErrorInfo(0, 0, "");
                        }
                    }
                    else
                    {
                        m_ErrorInfo = vExsi.GetErrorInfo();
                        m_ErrorInfo.m_strErrorInfo = "[Vhd:MigVmByBP]" + m_ErrorInfo.m_strErrorInfo;
                        CLog.WriteLine(string.Format("create new vm failed,code:{0},msg:{1}", m_ErrorInfo.m_nErrorCode, m_ErrorInfo.m_strErrorInfo));
                        return error;
                    }
                }
                // =========     nvram
                string[] nvramFile = Directory.GetFiles(strMountPoint, "*.nvram");
                // If the backup holds an nvram file, the first one is restored next to the new
                // VM's vmx path, which is read from its "config" property.
                if (nvramFile.Length > 0)
                {
                    Vim25Api.ObjectContent[] oc1 = m_svrUtil.GetObjectProperties(null, newVm.GetSelf(), new string[] { "config" });
                    Vim25Api.ObjectContent vm_oc1 = oc1[0];
                    Vim25Api.DynamicProperty[] dps1 = vm_oc1.propSet;
                    Vim25Api.VirtualMachineConfigInfo config1 = (Vim25Api.VirtualMachineConfigInfo)dps1[0].val;
                    RestoreExistVmNvram(nvramFile[0], config1.files.vmPathName, null, null,null);
                }

                if (m_status == (int)emTaskStat.emTS_Cancelling)
                {
                    error = VMException.VMM_CANCELLED;
                    m_ErrorInfo.SetErrorInfo(VMException.VMM_CANCELLED, 0, "task has been cancel");
                    return error;
                }
                m_callBack.SetTaskActionProgress(60);
                CLog.WriteLine("VirtualMachine Name "
                    + strNewVmName
                    + ": Get Disks info of Backuppoint");
                
                Vim25Api.ObjectContent[] oc = m_svrUtil.GetObjectProperties(null,
                    newVm.GetSelf(), new string[] { "config.hardware.device" });
                Vim25Api.ObjectContent vm_oc = oc[0];
                Vim25Api.DynamicProperty[] dps = vm_oc.propSet;
                
                // The new VM's device list drives the pairing of disks with backup files.
                Vim25Api.VirtualDevice[] vDevices = (Vim25Api.VirtualDevice[])dps[0].val;
                int nIndex = 0;
               
                ArrayList disklist = new ArrayList();
                Hashtable controllerHash = new Hashtable();

                // map.txt is optional. When it is absent, GetMappingName gets an empty list.
                string mapPath = Path.Combine(strMountPoint, "map.txt");
                string[] maps = new string[] { };
                if(File.Exists(mapPath))
                    maps = File.ReadAllLines(mapPath);

                // Controllers are recorded in controllerHash as they are met. A disk's adapter
                // type is read from that table, so its controller must appear earlier in vDevices,
                // or unboxing the missing entry throws and the run ends with 4200.
                foreach (Vim25Api.VirtualDevice device in vDevices)
                {
                    if (device.GetType() == typeof(Vim25Api.VirtualDisk))
                    {
                        VDDKWrapper.RESTORE_DISK_PARAM rDisk = new VDDKWrapper.RESTORE_DISK_PARAM();
                        String filenam;
                        Vim25Api.VirtualDiskFlatVer2BackingInfo backingInfo;
                        Vim25Api.VirtualDisk tarDisk;
                        backingInfo = (Vim25Api.VirtualDiskFlatVer2BackingInfo)device.backing;
                        // The file name after the last "/" is the match key, so "[ds1]
                        // new/disk1.vmdk" gives "disk1.vmdk". A disk with no matching table key is
                        // skipped and is neither copied nor recorded.
                        filenam = backingInfo.fileName.Substring(backingInfo.fileName.LastIndexOf("/") + 1);
                        tarDisk = null;
                        foreach (object key in source2TarDskList.Keys)
                        {
                            String k = key.ToString();
                            k=k.Substring(k.LastIndexOf("/")+1);
                            if (k == filenam)
                            {
                                tarDisk = (Vim25Api.VirtualDisk)source2TarDskList[key];
                                break;
                            }
                        }
                        if (tarDisk == null)
                            continue;
                        Vim25Api.VirtualDiskFlatVer2BackingInfo tmpBackInfo;
                        tmpBackInfo = (VirtualDiskFlatVer2BackingInfo)tarDisk.backing;
                        rDisk.uuid = tmpBackInfo.uuid;
                        rDisk.filename = tmpBackInfo.fileName;
                        rDisk.index = nIndex;
                        // Sector counts use 512-byte sectors, so a 10 GiB disk, 10737418240 bytes,
                        // gives 20971520.
                        rDisk.total_sectors = ((Vim25Api.VirtualDisk)device).capacityInBytes / 512;
                        rDisk.adapterType = 2;
                        rDisk.diskType = 1;
                        rDisk.hwVersion = 4;
                        // The backup-side disk supplies uuid and filename, and the new VM's disk
                        // supplies newuuid and newfilename.
                        rDisk.newuuid = backingInfo.uuid;
                        rDisk.newfilename = backingInfo.fileName;
                        
                        srciDskList.Add(rDisk);

                        BACKUP_DISK_PARAM backParam = new BACKUP_DISK_PARAM();
                        backParam.index = nIndex;
                        backParam.total_sectors = ((Vim25Api.VirtualDisk)device).capacityInBytes / 512;
                        backParam.changearealength = 0;
                        backParam.uuid = backingInfo.uuid;
                        // The code comes from the controller table: 3 for SCSI, 1 for IDE, 2 for
                        // paravirtual.
                        backParam.adapterType = (int)controllerHash[device.controllerKey];
                        // The image file inside the mount is resolved from the backup-side disk
                        // name through the map.txt lines.
                        var mapname=GetMappingName(tmpBackInfo.fileName, tmpBackInfo.fileName, maps);
                        backParam.filename = Path.Combine(strMountPoint, mapname);
                        backParam.desname= backingInfo.fileName;
                        disklist.Add(backParam);
                        nIndex++;
                        // Records each new disk's file and uuid for ModifyDDB, which runs only
                        // after a successful run.
                        migrateDiskUUIds.Add(backingInfo.fileName,backingInfo.uuid);

                    }else if(device.GetType()==typeof(VirtualLsiLogicController)
                        || typeof(VirtualLsiLogicSASController) == device.GetType()
                        || typeof(VirtualNVMEController) == device.GetType())
                    {
                        //3 = SCSI
                        controllerHash.Add(device.key, 3);
                        CLog.WriteLine(string.Format("key:{0},t:{1}",device.key,device.GetType().FullName));

                    }else if(typeof(VirtualIDEController)==device.GetType()
                        || typeof(VirtualSATAController)==device.GetType()
                        || typeof(VirtualAHCIController)==device.GetType())
                    {
                        //1= IDE
                        controllerHash.Add(device.key, 1);
                        CLog.WriteLine(string.Format("key:{0},t:{1}", device.key, device.GetType().FullName));
                    }
                    else if(typeof(ParaVirtualSCSIController)==device.GetType()){
                        //2 pv
                        controllerHash.Add(device.key, 2);
                        CLog.WriteLine(string.Format("key:{0},t:{1}", device.key, device.GetType().FullName));
                    }
                    else
                    {
                        // Every other non-disk device, not only controllers, also gets code 3.
                        controllerHash.Add(device.key, 3);
                        CLog.WriteLine(string.Format("key:{0},t:{1}", device.key, device.GetType().FullName));
                    }
                    
                }

                if (m_status == (int)emTaskStat.emTS_Cancelling)
                {
                    error = VMException.VMM_CANCELLED;
                    m_ErrorInfo.SetErrorInfo(VMException.VMM_CANCELLED, 0, "task has been cancel");
                    return error;
                }
                m_callBack.SetTaskActionProgress(80);

                m_callBack.SetTaskActionProgress(emVMTaskAction.EMVTA_COPYDISK, 0);
                CLog.WriteLine("VirtualMachine Name " + strNewVmName
                                        + ": Build Restore Disks Argusment");
                EXECUTE_PARAM vm_backParam = GetBackupArgusment(1, 1, 1
                    , "", "", strThumbprint, "", strMountPoint, disklist);

                // Only the directory part, with its trailing backslash, is passed on. For example,
                // "D:\t\mnt\change1.aci" gives "D:\t\mnt\".
                string backupLocalFile = strMountPoint + "\\change1.aci";
                CLog.WriteLine("backupLocalFile:" + (backupLocalFile=="" ? "EMPTY":backupLocalFile));
                vm_backParam.strbackupLocalFile = string.IsNullOrEmpty(backupLocalFile)? "": backupLocalFile.Substring(0,backupLocalFile.LastIndexOf("\\") + 1);
                vm_backParam.strbackupUser = strUserName;
                vm_backParam.strbackupPW = strPW;
                vm_backParam.iBackupMode = 9;
                vm_backParam.desSpapSpec ="";
                // The copy is aimed at the new VM by its managed object reference.
                vm_backParam.desVmxSpec ="moref=" + newVm.GetMor().Value;
                CLog.WriteLine("startup backup");
                // A fresh ClearEntity is created for each run, and its percent fields are passed
                // to StartBackup.
                clearEntity = new ClearEntity();

                // The copy result becomes the method's return value. A non-zero result makes the
                // finally block remove the VM.
                error = StartBackup(newVm, vm_backParam, smbpath
                       , strUserName, strPW, m_callBack, isfreeEsxi, clearEntity.diskPercent, clearEntity.startPercent);
                if (error != 0)
                {
                    CLog.WriteLine("migrate VirtualMachine is failed!");
                }

            }
            catch (Exception err)
            {
                // Any exception inside the try becomes 4200, with the exception's HResult and
                // message.
                error = 4200;
                m_ErrorInfo.SetErrorInfo(error,err.HResult,"[Vhd:MigVmByBP.catch] migrate failed:"+err.Message);
                CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
            }
            finally
            {
                try
                {
                    // A failed run that created a VM removes it, using the free-host helper on
                    // free hosts. Removal errors are logged and then dropped.
                    if (error != 0 && newVm != null)
                    {
                        try {
                            if (isfreeEsxi)
                            {
                                if (newVm != null) freeEsxi.RemoveVirtualMachine(vExsi, newVm.GetSelf());
                            }
                            else
                            {
                                vExsi.RemoveVirtualMachine(newVm.GetSelf());
                            }
                        }catch(Exception fex)
                        {
                            CLog.WriteLine("finally remove vm error:" + fex.Message);
                        }
                    }

                    // Disk records are updated only when the whole run succeeded.
                    if(error==0) ModifyDDB(migrateDiskUUIds, vExsi);
                    
                    // Set in every outcome, including a failure after which the VM was removed.
                    restoreVM = newVm;

                    //close all disks
                    if (!string.IsNullOrEmpty(nonBackupOtherInfoDir)) {
                        int err = 0;
                        VMCommon.VHDHelper.Unmount(nonBackupOtherInfoDir, ref err);
                    }
                    if (!string.IsNullOrEmpty(strOtherInfodir) && Directory.Exists(strOtherInfodir)) { 
                        ClearTemp(strOtherInfodir);
                    }
                }
                finally {
                    // The inner finally closes the SMB lease even if the cleanup above throws.
                    if (smbLease != null) smbLease.CloseAndLog("RelocateMode2.SmbDisconnect", message => CLog.WriteLine(message));
                }
                CLog.WriteLine("VirtualMachine Name "
                  + strNewVmName
                  + ": Restore end!");
            }
            // Returns 0 on success, or the code of the first failure.
            return error;
        }
        
  }

}
