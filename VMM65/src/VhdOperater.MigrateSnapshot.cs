/*
 * Migrates a running source VM to a destination VM on another ESXi host by copying changed disk
 * blocks from a snapshot in two passes: a live pass, then a final pass after the source is forced
 * off. MigrateInstantVmSnapshot first connects both hosts and stores them, with their service
 * connections, in shared fields. It then fetches the source's saved change-id config and calls
 * MigrateSnapshot, which does the snapshot, block-copy and power-off cycle. On failure
 * RemoveMigrateVM deletes the destination VM. ClearSnapshot, PowerOffVM, DownloadFromLocal and
 * RemoveMigrateVM rely on the fields set at the start (esxi, m_svrUtil, desEsxi, desSvrUtil and
 * the free-host helpers), so MigrateInstantVmSnapshot must run first. ClearBackupCache deletes the
 * temporary files listed in Data\cp.txt after each migration attempt or VM removal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Vim25Api;
using VMHelper;
using CSharpRPC;
using RPC.TASK;
using RPC.CMN;
using VDDKWrapper;

namespace VMM65
{
    public partial class VhdOperater
    {
        /// <summary>
        /// Returns 0 on success or an error code, with details left in m_ErrorInfo. The whole body
        /// is re-run from the top when the catch block chooses to retry, so every step inside the
        /// try must be safe to repeat.
        /// </summary>
        public int MigrateInstantVmSnapshot(CVirtualMachine srcVm, CvExsi srcEsxi, CVirtualMachine dstVm, CvExsi dstEsxi, bool powerOnTarget, string desThumbprint, string srcThumbprint)
        {
            // Runs once before the retry loop, so a retried attempt does not repeat it.
            MappingID();
            int nRet = 0;
            int iTryNum = 0;
            while (true)
            {
                try
                {
                    CLog.WriteLine("begin migrate instant VM ss.");
                    // The dstVm argument is replaced by the restoreVM field. The path, id and
                    // power state used below come from that object, and RemoveMigrateVM deletes
                    // that same object.
                    dstVm = restoreVM;
                    // These assignments fill the shared fields that the helper methods read. The
                    // connections are re-established on every attempt, which is what lets a retry
                    // after a session-authentication failure succeed.
                    m_svrUtil = srcEsxi.GetService();
                    esxi = srcEsxi;
                    m_svrUtil.Reconnect(); 

                    desEsxi = dstEsxi;
                    desSvrUtil = dstEsxi.GetService();
                    desSvrUtil.Reconnect();

                    // Each free-host helper is created only for a host flagged as free. PowerOffVM
                    // and the free branch of ClearSnapshot use freeEsxi, and RemoveMigrateVM and
                    // the power-on step use freeTargetEsxi.
                    if (srcEsxi.m_bFree)
                        freeEsxi = new FreeEsxiHelper(m_svrUtil, m_ErrorInfo);
                    if (dstEsxi.m_bFree)
                        freeTargetEsxi = new FreeEsxiHelper(desSvrUtil, m_ErrorInfo);
                    string strLocalCfg = AppDomain.CurrentDomain.BaseDirectory + "Data\\tmp.aci";
                    // The config file sits next to the VM file. For example, "[ds1] vm/vm.vmx" is
                    // cut after the last "/" and gives "[ds1] vm/config.aci".
                    string sourceCfg = srcVm.m_strVmFile.Substring(0, srcVm.m_strVmFile.LastIndexOf("/") + 1) + "config.aci";


                    // An empty result means the host download failed. The code then tries to read
                    // the same file from the first disk's datastore as it is visible on this
                    // machine.
                    string localCfgPath = srcEsxi.DownloadFile(strLocalCfg, sourceCfg);

                    if (string.IsNullOrEmpty(localCfgPath))
                        if (srcVm.m_listDisks.Count > 0)
                        {
                            string dnFromLocalResponse = DownloadFromLocal((srcVm.m_listDisks[0] as CvDisk).m_strStoragePath, strLocalCfg);
                            if (string.IsNullOrEmpty(dnFromLocalResponse))
                            {
                                nRet = 4269;
                                m_ErrorInfo.SetErrorInfo(nRet, 0, "[Vhd:mig.download]change id config file not found.");
                                CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                                RemoveMigrateVM(dstEsxi.m_bFree);
                                return nRet;
                            }

                        }




                    //---------------------copy configinfo to  datastor ------------------
                    string strDsName = dstVm.m_strVmFile.Substring(1, dstVm.m_strVmFile.IndexOf("]") - 1);
                    // The datastore name is the text between the leading "[" and the first "]" of
                    // the destination VM file, e.g. "ds1" from "[ds1] vm/vm.vmx".
                    CvDatastore destDs = dstEsxi.FindDiskDatastore(strDsName);
                    if (destDs == null)
                    {
                        m_ErrorInfo.SetErrorInfo(4221, 0, "[Vhd:mig.findDS] Specification migrage path does not exists.");
                        CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                        RemoveMigrateVM(dstEsxi.m_bFree);
                        return m_ErrorInfo.m_nErrorCode;
                    }

                    // Takes the text after "] ", then cuts it at the first "/". For "[ds1]
                    // vm/vm.vmx" this gives "vm", the folder passed on as targetName.
                    string destFolderName = dstVm.m_strVmFile.Substring(dstVm.m_strVmFile.IndexOf("] ") + 2);
                    destFolderName = destFolderName.Substring(0, destFolderName.IndexOf("/")).Trim();

                    clearEntity = new ClearEntity();
                    // The result of CheckAndAttachDisk is kept in clearEntity.ifAddDisk. The
                    // cancellation flag is checked right after, because attaching disks can take
                    // long enough for a cancel to arrive.
                    clearEntity.ifAddDisk = CheckAndAttachDisk(srcVm, dstVm, "");
                    if (m_status == (int)emTaskStat.emTS_Cancelling)
                    {
                        m_ErrorInfo.SetErrorInfo(VMException.VMM_CANCELLED, 0, "task has been cancel.");
                        CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                        RemoveMigrateVM(dstEsxi.m_bFree);
                        return m_ErrorInfo.m_nErrorCode;
                    }


                    // The downloaded tmp.aci is the baseline of earlier change ids for the first
                    // pass. Empty strings go in for the user name and password.
                    nRet = MigrateSnapshot(srcVm, dstVm.VmId, dstEsxi, destDs, strLocalCfg, "", "", destFolderName, desThumbprint, srcThumbprint);

                    // A failure here removes the destination VM at once. The success block below
                    // is skipped because nRet stays non-zero.
                    if (nRet != 0) {
                        RemoveMigrateVM(dstEsxi.m_bFree);
                        CLog.WriteLine("migrate snapshot failed.");
                    }

                    CLog.WriteLine("migrate complte,power on target ?" + (powerOnTarget ? "yes" : "no"));
                    if (nRet == 0)
                    {
                        // ModifyDDB runs only when migrateDiskUUIds holds entries, and before any
                        // power-on.
                        if (migrateDiskUUIds.Count > 0)
                            ModifyDDB(migrateDiskUUIds, dstEsxi);

                        if (powerOnTarget)
                        {
                            m_callBack.SetTaskActionProgress(emVMTaskAction.ChangeDiskIDFinish, 0);
                            CLog.WriteLine("begin power on target.");
                            int powerOnResult = 0;
                            if (dstEsxi.m_bFree)
                            {
                                powerOnResult = freeTargetEsxi.PowerOnVM(dstVm.VmId, dstVm.m_strName);
                            }
                            else
                            {
                                // powerOnResult uses 1 for success. The managed-host branch starts
                                // at 1 and drops to 2 when PowerOnVirtualMachine returns error
                                // text. The free-host branch takes the helper's own return value,
                                // and anything other than 1 counts as failure.
                                powerOnResult = 1;
                                string estr = dstVm.PowerOnVirtualMachine();
                                if (!string.IsNullOrEmpty(estr))
                                {
                                    powerOnResult = 2;
                                    m_ErrorInfo.SetErrorInfo(4279, 1, "power on vm failed :" + estr);
                                    CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                                    
                                }
                            }
                            // A failed power-on is reported through SetTaskActionFinished and
                            // logged. m_ErrorInfo is then reset to 0, so nRet stays 0 and the
                            // migration itself still counts as successful.
                            if (powerOnResult != 1)
                            {
                                m_callBack.SetTaskActionFinished(m_ErrorInfo.m_nErrorCode);
                                CLog.WriteLine(string.Format("power on migrate VM failed,code:{0},err:{1}", m_ErrorInfo.m_nErrorCode, m_ErrorInfo.m_strErrorInfo));
                                m_ErrorInfo.SetErrorInfo(0, 0, "");
                            }
                            else
                            {
                                CLog.WriteLine("power on migrate VM success.");
                            }

                        }
                        // This progress step is reported after every successful migration, whether
                        // or not power-on was requested or succeeded.
                        m_callBack.SetTaskActionProgress(emVMTaskAction.PowerOnTargetFinish, 0);
                    }
                }
                catch (Exception exp)
                {
                    // Matching is done on the exception message text. Up to five attempts, one
                    // second apart; after the fifth the failure ends the task like any other.
                    if (exp.Message.IndexOf("The session is not authenticated") >= 0 && ++iTryNum < 5) {
                        Thread.Sleep(1000);
                        continue;
                    }
                    // Any other exception, or a fifth authentication failure, becomes error 4200
                    // with the exception text, and the destination VM is removed.
                    nRet = 4200;
                    m_ErrorInfo.SetErrorInfo(nRet, 0, "[Vhd:mig.Ex]" + exp.Message);
                    CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                    //-----------------remove migrate vm and disks--------------------
                    RemoveMigrateVM(dstEsxi.m_bFree);
                }
                // Every path that does not retry leaves the loop here, so the loop runs more than
                // once only through the continue in the catch block.
                break;
            }
            return nRet;
        }

        /// <summary>
        /// Builds a local Windows path to a datastore folder from the datastore's device
        /// information, then copies config.aci from there to localSrcCfg. Returns "success" on
        /// copy, otherwise "". The caller only tests for empty.
        /// </summary>
        private string DownloadFromLocal(string strVMFilePath, string localSrcCfg)
        {
            // For "[ds1] vm/disk.vmdk" the folder text starts as "vm/disk.vmdk". The file name is
            // cut at the last "/", giving "vm", with any remaining "/" turned into "\\".
            string folderName = strVMFilePath.Substring(strVMFilePath.IndexOf("] ") + 2);
            CLog.WriteLine("dn frm lo-folder1:" + folderName);
            if (folderName.IndexOf("/") > 0)
            {
                folderName = folderName.Substring(0, folderName.LastIndexOf("/")).Replace("/", "\\");
                CLog.WriteLine("dn frm lo-folder2:" + folderName);
            }

            string datastorName = strVMFilePath.Substring(1, strVMFilePath.IndexOf("]") - 1);
            CvDatastore vmwareDatastore = esxi.FindDiskDatastore(datastorName);
            // The datastore is looked up on the source host via the esxi field. It must have
            // either a device uuid with ":" after its first character or at least one device name,
            // otherwise no local path can be derived.
            if (vmwareDatastore == null || (vmwareDatastore.m_strDevUuid.IndexOf(":") <= 0 && vmwareDatastore.m_deviceNames.Count == 0))
            {
                return "";
            }
            string strPath = "";
            // The path is the second ":"-separated part of the device uuid. Otherwise it is the
            // second device name, which needs at least two names; with only one name strPath stays
            // "" and the method returns "".
            if (vmwareDatastore.m_strDevUuid.IndexOf(":") > 0)
                strPath = vmwareDatastore.m_strDevUuid.Split(':')[1];
            else if (vmwareDatastore.m_deviceNames.Count > 1)
                strPath = vmwareDatastore.m_deviceNames[1];


            if (string.IsNullOrEmpty(strPath)) return "";
            if (strPath.StartsWith("/")) strPath = strPath.Substring(1);
            string sPath = strPath;
            // Paths with this prefix, compared case-insensitively, are resolved through
            // PShell.GetNfsLocalPath. All others are treated as a drive letter followed by a
            // folder.
            if (strPath.ToLower().StartsWith("$aomeinfs"))
            {
                string errStr = "";
                sPath = PShell.GetNfsLocalPath(strPath, out errStr);
            }
            else
            {
                // A ":" goes in after the first character and "/" becomes "\\". For example,
                // "D/store" becomes "D:\store".
                sPath = sPath.Insert(1, ":").Replace("/", "\\");
            }
            // A resolved path starting with "Error:" is treated as a failure and the method
            // returns "".
            if (!sPath.StartsWith("Error:"))
            {
                CLog.WriteLine("dn frm lo:" + sPath);
                string localSaveFolder = sPath + "\\" + folderName;
                if (!System.IO.Directory.Exists(localSaveFolder)) return "";
                string srcCfg = localSaveFolder + "\\config.aci";
                if (!File.Exists(srcCfg))
                {
                    return "";
                }
                try
                {
                    // File.Copy without the overwrite flag throws if localSrcCfg already exists.
                    // That exception is logged and reported as an empty result like any other copy
                    // failure.
                    File.Copy(srcCfg, localSrcCfg);
                    return "success";
                }
                catch (Exception exp)
                {
                    CLog.WriteLine("dn frm lo failed:" + exp.Message);
                    return "";
                }
            }

            return "";
        }


        /// <summary>
        /// Deletes the destination VM held in restoreVM, through the free-host helper or the
        /// managed host depending on isFreeESXi. Returns false only when removal throws, and true
        /// when there is no VM or removal is turned off.
        /// </summary>
        public bool RemoveMigrateVM(bool isFreeESXi)
        {
            // The backup cache is cleared on every call, even when there is no VM to remove.
            ClearBackupCache();
            if (restoreVM == null) return true;
            string desClear = System.Configuration.ConfigurationSettings.AppSettings.Get("ClearMigrate");
            // An app setting "ClearMigrate" of "99" keeps the destination VM in place.
            if (desClear == "99") return true;
            try
            {
                if (isFreeESXi)
                {
                    freeTargetEsxi.RemoveVirtualMachine(desEsxi, restoreVM.GetSelf());
                }
                else
                {
                    desEsxi.RemoveVirtualMachine(restoreVM.GetSelf());
                }
                return true;
            }
            catch (Exception exp)
            {
                CLog.WriteLine("finally remove vm error:" + exp.Message);
            }
            return false;
        }

        /// <summary>
        /// Runs up to two copy passes from snapshots of the source to the destination VM and
        /// returns 0 or an error code. Config files, the last snapshot and the cache are always
        /// cleaned up in the finally block, whatever the outcome.
        /// </summary>
        public int MigrateSnapshot(CVirtualMachine vm, string destVmId, CvExsi destEsxi, CvDatastore targetDs,
            string strLastConfigFile, string strUserName, string strPassword, string targetName, string desThumbprint, string srcThumbprint)
        {

            // The route decides which management path is used for each side. Snapshot, CBT and
            // snapshot-removal calls take the source flag; StartBackup takes the destination flag.
            VMHelper.Relocate.RelocateSnapshotManagementRoute relocateRoute = VMHelper.Relocate.RelocateSnapshotManagementRoute.Resolve(esxi.m_bFree, destEsxi.m_bFree);
            bool isFreeESXi = relocateRoute.DestinationUsesLegacyFreeManagement;
            // Builds the destination directory as "[datastore] folder". For example, device name
            // "ds1" and targetName "vm" give "[ds1] vm".
            String destDsName = "[" + targetDs.m_strDevName + "] " + targetName;
            int nRet = 0;
            CLog.WriteLine("begin migrate snapshot for VM: " + vm.m_strName + " to " + targetName);
            ManagedObjectReference snapsMor = null;
            int num1 = 0;
            int num2 = 0;
            String fanwei = String.Empty;
            string changeAreaFile = string.Empty;
            System.Collections.Hashtable lastChangeId = null;
            List<string> diskNames = new List<string>();
            ArrayList checksumHashMaps = new ArrayList();
            // The per-pass config file is named "<uuid>_cfg1.aci", and after each pass the number
            // is raised to 2.
            string configFile = AppDomain.CurrentDomain.BaseDirectory + "Data\\" + vm.m_strRealUuid + "_cfg1.aci"; //保存配置文件csf;
            // Collects every config file written or read during the passes, starting with the
            // baseline passed in, so the finally block can delete them all.
            List<string> needClearCfgs = new List<string>();

            // The VM's managed-object id is captured once here and later passed to PowerOffVM,
            // which uses it only for free hosts.
            string log = vm.GetVmMorValue();
            int nTimes = 0;
            // At most two passes run. The first copies while the source is live, and the second
            // copies what changed after the forced power-off.
            int maxTimes = 2;

            // This replaces the clearEntity set by the caller, along with its ifAddDisk value.
            clearEntity = new ClearEntity()
            {
                iscsi = true,
                CfgSaveDirectory = destDsName,
                isFreeEsxi = isFreeESXi,
                DiskSaveDirectory = destDsName,
                diskPercent = 10,
                startPercent = 89,
            };


            needClearCfgs.Add(strLastConfigFile);
            try
            {
                do
                {
                    // A new disk operator is created for each pass.
                    m_wrapprer = new CVDDkOperater(vm.m_strName);
                    CLog.WriteLine(string.Format("begin migrate ss Times:{0}", nTimes + 1));
                    // The progress action is offset by the pass number, so the second pass reports
                    // the enum value after ChangeDiskID.
                    m_callBack.SetTaskActionProgress((emVMTaskAction.ChangeDiskID + nTimes), 0);

                    lastChangeId = new System.Collections.Hashtable();

                    // Loads the change ids of the previous pass's config. In the first pass this
                    // is the downloaded tmp.aci; in the second it is _cfg1.aci.
                    GetLastChangeIdTable(strLastConfigFile, ref lastChangeId, false);

                    needClearCfgs.Add(configFile);

                    CLog.WriteLine("src VirtualMachine Name " + vm.m_strName + ": Create 'welbelor_backup' snapshot!");
                    // Connections are refreshed before the second pass because the source was just
                    // powered off and time has passed since the first connect.
                    if (nTimes > 0)
                    {
                        m_svrUtil.Reconnect();
                        desSvrUtil.Reconnect();
                    }

                    if (m_status == (int)emTaskStat.emTS_Cancelling)
                    {
                        m_ErrorInfo.SetErrorInfo(VMException.VMM_CANCELLED, 0, "task has been cancel");
                        nRet = m_ErrorInfo.GetErrorCode();
                        CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                        break;
                    }
                    // CBT must be enabled on the source before a change-tracking snapshot is
                    // taken. A failed check ends the loop with the code already in m_ErrorInfo.
                    bool isOk = CheckCBT(relocateRoute.SourceUsesLegacyFreeManagement, vm, false);

                    if (!isOk) {
                        nRet = m_ErrorInfo.GetErrorCode();
                        break;
                    }

                    snapsMor = CreateVMSnapshot(relocateRoute.SourceUsesLegacyFreeManagement, vm, "", true);
                    if (snapsMor == null)
                    {
                        nRet = m_ErrorInfo.GetErrorCode();
                        CLog.WriteLine(string.Format("Migrate ss Times:{0}:{1}=>{2}", nTimes + 1, nRet, m_ErrorInfo.m_strErrorInfo));
                        break;
                    }
                    if (m_status == (int)emTaskStat.emTS_Cancelling)
                    {
                        m_ErrorInfo.SetErrorInfo(VMException.VMM_CANCELLED, 0, "task has been cancel");
                        nRet = m_ErrorInfo.GetErrorCode();
                        CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                        break;
                    }
                    CLog.WriteLine("src VirtualMachine Name " + vm.m_strName + ": Save VirtualMachine CongfigInfo!");
                    // The VM config is saved together with the new snapshot's change ids, and
                    // becomes the baseline of the next pass.
                    if (SaveVmConfig(vm, configFile, snapsMor) < 0)
                    {
                        nRet = m_ErrorInfo.GetErrorCode();
                        break;
                    }

                    CLog.WriteLine("src VirtualMachine Name " + vm.m_strName + ": Get VirtualMachine DiskInfo!");

                    // The collections are cleared because GetSrcVmDiskInfo fills them again on
                    // every pass.
                    diskNames.Clear();
                    checksumHashMaps.Clear();
                    changeAreaFile = "";
                    nRet = GetSrcVmDiskInfo(vm, snapsMor, null, diskNames, destDsName, checksumHashMaps, lastChangeId, out num1, out num2, out fanwei, out changeAreaFile
                    , null);




                    // A return of 4273 is let through like success. If nothing then needs copying,
                    // nRet is reset to 0 below; otherwise StartBackup overwrites it.
                    if ((nRet != 0) && (nRet != 4273))
                    {
                        CLog.WriteLine(string.Format("Migrate ss Times:{0},collection disk error:{1}", nTimes + 1, nRet));
                        m_ErrorInfo.m_strErrorInfo = string.Format("[migss] times:{0}", nTimes + 1) + m_ErrorInfo.m_strErrorInfo;
                        break;
                    }

                    if (m_status == (int)emTaskStat.emTS_Cancelling)
                    {
                        m_ErrorInfo.SetErrorInfo(VMException.VMM_CANCELLED, 0, "task has been cancel");
                        nRet = m_ErrorInfo.GetErrorCode();
                        CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                        break;
                    }

                    // When no blocks changed, the first pass still powers the source off and moves
                    // on to the final pass without copying. This snapshot is removed here before the
                    // power-off. On the second pass, an empty change set means
                    // the copy is finished.
                    if (checksumHashMaps.Count == 0 || string.IsNullOrEmpty(changeAreaFile))
                    {
                        nTimes++;
                        if (nTimes == 1)
                        {
                            ClearSnapshot(snapsMor, relocateRoute.SourceUsesLegacyFreeManagement, vm);
                            CLog.WriteLine("send power off cmd.");
                            Thread.Sleep(1000);

                            m_callBack.SetTaskActionProgress(emVMTaskAction.ChangeIDFinish, 0);
                            PowerOffVM(log, vm);
                            strLastConfigFile = configFile;
                            // For example, "X_cfg1.aci" becomes "X_cfg2.aci". The continue then
                            // re-checks nTimes against maxTimes, so the second pass runs.
                            configFile = configFile.Replace((nTimes) + ".aci", (nTimes + 1) + ".aci");

                            continue;
                        }
                        else
                        {

                            ClearSnapshot(snapsMor, relocateRoute.SourceUsesLegacyFreeManagement, vm);
                        }

                        // Reached only on the second pass, and it ends the migration as a success.
                        nRet = 0;
                        CLog.WriteLine("Nothing need to backup!");
                        break;
                    }

                    if (m_status == (int)emTaskStat.emTS_Cancelling)
                    {
                        nRet = VMException.VMM_CANCELLED;
                        m_ErrorInfo.SetErrorInfo(VMException.VMM_CANCELLED, 0, "task has been cancel");
                        CLog.WriteLine(string.Format("Migrate ss Times:{0},result:cancel", nTimes + 1));
                        break;
                    }

                    if (string.IsNullOrEmpty(changeAreaFile))
                        CLog.WriteLine("changeAreafile is empty.");
                    else
                        CLog.WriteLine("changeAreafile:" + changeAreaFile);
                    CLog.WriteLine("src VirtualMachine Name " + vm.m_strName + ": Build Backup Argusment of disks!");
                    // The source is addressed by its moref, the new snapshot and srcThumbprint,
                    // and only the blocks named in changeAreaFile and checksumHashMaps are copied.
                    EXECUTE_PARAM ep = GetBackupArgusment(1, 8, 0, "moref=" + vm.GetVmMorValue(),
                        snapsMor.Value, srcThumbprint, changeAreaFile, clearEntity.DiskSaveDirectory, checksumHashMaps);

                    // Keeps the directory of the change-area file, including its trailing "\\".
                    // For example, "C:\a\chg.txt" gives "C:\a\".
                    ep.strbackupLocalFile = string.IsNullOrEmpty(changeAreaFile) ? "" : changeAreaFile.Substring(0, changeAreaFile.LastIndexOf("\\") + 1);
                    ep.strbackupUser = strUserName;
                    ep.strbackupPW = strPassword;
                    // The write side reuses the destination host's connection credentials and
                    // targets the destination VM by moref.
                    ep.desServerName = desSvrUtil.GetIpAddr();
                    ep.desUsername = desSvrUtil.GetUserName();
                    ep.desPassword = desSvrUtil.GetPassword();
                    ep.desThumbPrint = desThumbprint;
                    ep.desVmxSpec = "moref=" + destVmId.ToString();
                    ep.desSpapSpec = "";

                    CLog.WriteLine("startup rw.");
                    // Copy progress is reported in the 15 to 89 range.
                    nRet = StartBackup(vm, ep, "", strUserName, strPassword, m_callBack, isFreeESXi, 15, 89, true,
                        false
                        , null);
                    if (nRet != 0)
                    {
                        m_ErrorInfo.m_strErrorInfo = string.Format("[migss] times:{0}", nTimes + 1) + m_ErrorInfo.m_strErrorInfo;
                        break;
                    }

                    if (m_status == (int)emTaskStat.emTS_Cancelling)
                    {
                        m_ErrorInfo.SetErrorInfo(VMException.VMM_CANCELLED, 0, "task has been cancel");
                        nRet = m_ErrorInfo.GetErrorCode();
                        CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                        break;
                    }
                    CLog.WriteLine(string.Format("Migrate ss Times:{0},result:{1}", nTimes + 1, nRet));

                    // The snapshot is removed after each successful copy and before any power-off,
                    // so it does not stay on the source.
                    ClearSnapshot(snapsMor, relocateRoute.SourceUsesLegacyFreeManagement, vm);

                    System.Threading.Thread.Sleep(2000);
                    nTimes++;
                    // The source is forced off only after the first pass. The second pass
                    // therefore captures the last changes from a stopped VM.
                    if (nTimes == 1)
                    {
                        CLog.WriteLine("send power off cmd1.");
                        Thread.Sleep(1000);
                        m_callBack.SetTaskActionProgress(emVMTaskAction.ChangeIDFinish, 0);
                        PowerOffVM(log, vm);
                    }
                    // This pass's config becomes the baseline for the next pass, and the next pass
                    // writes to the file with the number raised by one.
                    strLastConfigFile = configFile;
                    configFile = configFile.Replace((nTimes) + ".aci", (nTimes + 1) + ".aci");
                } while (nTimes < maxTimes);
            }
            catch (Exception exp)
            {
                // Unexpected errors become 4200, with the current pass number in the message, and
                // m_bFailed is set.
                nRet = 4200;
                m_ErrorInfo.SetErrorInfo(nRet, 0, string.Format("[Vhd:Mig.Ex] times:{0};Ex:", nTimes + 1) + exp.Message);
                CLog.WriteLine(string.Format("Migrate ss failed,times:{0},unknown reason:", nTimes + 1) + exp.Message);
                m_bFailed = true;
            }
            finally
            {
                //remove all cfg files;
                try
                {
                    // Deletes the baseline and every per-pass config. Only the first deletion
                    // error is logged, and it stops the remaining deletions.
                    foreach (var cfg in needClearCfgs)
                    {
                        if (File.Exists(cfg))
                            File.Delete(cfg);
                    }
                }
                catch (Exception exp)
                {
                    CLog.WriteLine("finally error: " + exp.Message);
                }
                // snapsMor still holds the last snapshot taken, which may already be removed.
                // ClearSnapshot catches and logs removal errors, and returns 0 at once for null.
                ClearSnapshot(snapsMor, relocateRoute.SourceUsesLegacyFreeManagement, vm);
                ClearBackupCache();

            }

            CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": migrate end!");
            return nRet;
        }
        /// <summary>
        /// 清理dhcp的缓存文件，解决http一直不释放占用位置
        /// </summary>
        private void ClearBackupCache()
        {
            // Pauses one second, then reads cp.txt and deletes it before deleting each file it
            // lists.
            Thread.Sleep(1000);
            CLog.WriteLine("clear cache");
            string dddb = AppDomain.CurrentDomain.BaseDirectory + "Data\\cp.txt";
            if (!File.Exists(dddb)) return;
            CLog.WriteLine("clear cache1");
            string[] fs = File.ReadAllLines(dddb);
            try
            {

                // Failures deleting cp.txt itself are ignored.
                File.Delete(dddb);
            }
            catch { }
            List<String> reserveLines = new List<string>();
            foreach (var f in fs)
            {
                try
                {
                    if (File.Exists(f))
                        File.Delete(f);
                }
                catch (Exception) {
                    // Files that could not be deleted are kept for a later call.
                    reserveLines.Add(f);
                }
            }
            if (reserveLines.Count > 0) {
                Thread.Sleep(1000);
                try
                {
                    // Appends the kept paths to cp.txt, creating it again since it was deleted
                    // above, so a later call retries them.
                    var sw = new StreamWriter(dddb, true);//true == APPEND
                    foreach (var l in reserveLines) sw.WriteLine(l);
                    sw.Close();
                }
                catch (Exception exp) {
                    CLog.WriteLine("write cache error:" + exp.Message);
                }
            }


        }

        /// <summary>
        /// 强制关机。
        /// </summary>
        private void PowerOffVM(string vmid, CVirtualMachine vm)
        {
            CLog.WriteLine("begin forced to power off src.");
            CErrorInfo result = new CErrorInfo();
            // Free hosts are powered off through freeEsxi by id and name, and managed hosts
            // through the VM object. A failure is only logged and is not returned to the caller.
            if (esxi.m_bFree)
            {
                result = freeEsxi.PowerOffVM(vmid, vm.m_strName);
            }
            else
            {
                if (!vm.PowerOffVm(false))
                    result = vm.GetErrorInfo();

            }
            if (result.GetErrorCode() != 0)
                CLog.WriteLine("[Vhd:PowerOffVM] power off src vm failed:" + result.GetErrorInfo());
            else CLog.WriteLine("power off src vm success.");
        }

        /// <summary>
        /// Starts a power-on task through the vSphere service for the given VM and host, and waits
        /// for it to finish. Returns "" on success, otherwise the task's result text.
        /// </summary>
        public string PowerOnVirtualMachine(ServiceUtil svrUtil, ManagedObjectReference vmMor, ManagedObjectReference hostMor)
        {

            //发送开机命令，成功则等待任务完成，失败则返回
            ManagedObjectReference task = svrUtil.GetSrvConnection()._service.PowerOnVM_Task(vmMor, hostMor);

            string results = svrUtil.WaitForTask(task, false);

            // Success is either the exact text "sucess" or "(powered on)" found after the first
            // character of the result, compared case-insensitively. This treats an already-running
            // VM as powered on.
            if (results.Equals("sucess") || results.ToLower().IndexOf("(powered on)") > 0)
            {
                return "";
            }
            else
            {
                return results;
            }

        }

        /// <summary>
        /// Removes the given snapshot from vm. Every error is caught and logged, and the method
        /// always returns 0, so callers can call it repeatedly and in finally blocks.
        /// </summary>
        private int ClearSnapshot(ManagedObjectReference snapsMor, bool isFreeESXi, CVirtualMachine vm, string vmId = "")
        {
            try
            {
                CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Remove snapshot!");
                // An empty vmId is filled from the VM's moref before the null check, so the
                // fallback path below has an id to use.
                if (string.IsNullOrEmpty(vmId))
                    vmId = vm.GetVmMorValue();
                if (snapsMor == null) return 0;
                if (isFreeESXi)
                {
                    try
                    {
                        CLog.WriteLine("free esxi,rm ss:vmid:" + vm.GetVmMorValue());
                        // On the free-host route the snapshot is removed through freeEsxi using
                        // the VM id, its name, the snapshot name "acb_backup" and the snapshot's
                        // value.
                        CErrorInfo cr = freeEsxi.RemoveSnapshot(vm.GetVmMorValue(), vm.m_strName, "acb_backup", snapsMor.Value);
                        CLog.WriteLine(string.Format("    ->finish rm ss:{0}, {1}", cr.GetErrorCode(), cr.GetErrorInfo()));
                    }
                    catch (Exception exp)
                    {
                        CLog.WriteLine("clear ss failed:" + exp.Message);
                    }
                    return 0;
                }

                CLog.WriteLine("    ->check net state.");
                // When the network check on the source connection fails, the snapshot is removed
                // by host IP, VM id and snapshot name instead of by its managed-object reference.
                if (!m_svrUtil.CheckNetState())
                {
                    CLog.WriteLine("    ->remove ss by id.");
                    try
                    {
                        // The id-based removal is used when vmId is known; otherwise the VM's real
                        // uuid identifies it.
                        if (!string.IsNullOrEmpty(vmId))
                            m_svrUtil.RemoveSpecifyVmShotsnapByID(m_svrUtil.GetIpAddr(), vmId, vm.m_strName, "acb_backup");
                        else
                            m_svrUtil.RemoveSpecifyVmShotsnap(m_svrUtil.GetIpAddr(), vm.m_strRealUuid, vm.m_strName, "acb_backup");
                        CLog.WriteLine("    ->remove ss by id finish");
                    }
                    catch (Exception exp)
                    {
                        CLog.WriteLine("    ->remove specify m ss failed:" + exp.Message);
                    }
                }
                else
                {
                    CLog.WriteLine("    ->remove ss by mor.");
                    try
                    {
                        vm.removeSnapshot(snapsMor, false);
                        CLog.WriteLine("    ->remove ss by mor finsh.");
                    }
                    catch (Exception ex)
                    {
                        CLog.WriteLine("removeSnapshot :" + ex.GetType().ToString() + "; Message :" + ex.Message.ToString());
                    }
                }
            }
            catch (Exception exp)
            {
                CLog.WriteLine("clear ss ex:" + exp.Message);
            }
            return 0;
        }
    }

}
