/*
 * Instant-mounts a backed-up virtual machine on an ESXi host or vCenter from an NFS-exported
 * backup folder, without copying the disks to the host first. One long method drives the whole
 * flow. It connects the storage share and resolves the NFS base to a local folder. If the last
 * version is not a folder, it builds and mounts a child disk. It then generates the .vmx, maps the
 * NFS datastore, uploads the config, registers the VM and takes and removes a snapshot. Progress
 * goes out through m_callBack, and errors are kept in the shared m_ErrorInfo. The finally block
 * reads that error code to choose between recording the mount and tearing it down.
 */
using System;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using VMHelper.Relocate;
using Newtonsoft.Json.Linq;
using VMHelper;
using System.Runtime.InteropServices;
using RPC;
using RPC.TASK;
using Vim25Api;
using GARVEVAN.SshIns;
using VDDKWrapper;
using NetConnClr;
using RPC.CMN;
using VMM65;

namespace VMM65
{
    public partial class VhdOperater
    {
        /// <summary>
        /// Returns 0 on success, or the error code recorded in m_ErrorInfo. strVmFolder receives
        /// the registered VM's file path. The last entry of listVerPaths is the version to mount.
        /// An empty list throws here, before the try block, so the exception reaches the caller.
        /// </summary>
        public int InstantMountMachine(InstantRequest req, List<string> listVerPaths, ref string strVmFolder)
        {
            MappingID();
            CLog.WriteLine("begin instant recovery: + dest Path is:" + req.StrTargetStorage + "; nfs path is:" + req.strNFSBasePath);
            CLog.WriteLine("vmm65 ver:" + codeVer);
            m_svrUtil.StartTask();
            // This indexing sits outside the try block, so an empty listVerPaths throws straight
            // to the caller without any cleanup.
            string lastVer = listVerPaths[listVerPaths.Count - 1];
            CLog.WriteLine("lastVer:" + lastVer);
            // clearEntity is shared state. Later steps fill in the directories the cleanup path
            // needs.
            clearEntity = new ClearEntity { isFreeEsxi = req.isFreeESXi, strLastVerPath = lastVer };

            if (req.isFreeESXi)
            {
                // freeEsxi is only created for free ESXi. Every later freeEsxi call that is
                // guarded by req.isFreeESXi depends on this.
                freeEsxi = new FreeEsxiHelper(m_svrUtil, m_ErrorInfo);
            }

            m_ErrorInfo.m_nErrorCode = 0;
            var dsr = esxi.ListDatastore(true);
            // ListDatastore returns a tuple: a non-empty Item1 is the error text, and Item2 is the
            // datastore list used by CreateTargetDiretory.
            if (!string.IsNullOrEmpty(dsr.Item1)) { m_ErrorInfo.SetErrorInfo(4257, 0, "[Vhd:ins.1] List datastore failed:" + dsr.Item1); CLog.WriteLine(m_ErrorInfo.m_strErrorInfo); return m_ErrorInfo.m_nErrorCode; }
            var datastoreList = dsr.Item2;
            // The separator follows the NFS base form. A UNC base like "\\host\share" gives "\",
            // and anything else gives "/".
            string splitstr = req.strNFSBasePath.StartsWith("\\") ? "\\" : "/";

            string target_nfsDS_path = "", path = "", vmxPath_new = "", strNfsVmPath = req.strNFSBasePath, strLocalDS = "", dstPath = "";
            string newVmName = req.newVmName;
            string uuid = "", nfsRootPath = "", assitDir = "", diskpath = "", strStoreDir = "", mountPath = "";
            bool isLocalNfs = false;
            string strConfigPath = "", esxivmPath = "", esxiDatastore = "";
            string strDiffPath = "";
            IntPtr hDiff = IntPtr.Zero;
            string esxiRootpath = "", target_vmPath1 = "", newvmx_path2 = req.newVmName;
            VmRecoverySmbConnectionLease _smbLease = null;
            bool nfsConnectedByNetConnect = false;
            try
            {
                m_iProgress = 50;
                m_callBack.SetTaskActionProgress(RPC.CMN.emVMTaskAction.VM_ACTION_TYPE_VMRESTORE, m_iProgress);

                //copy storage path is remote path ,need connect for init.
                if (req.StoragePath[0] == '\\' && req.StoragePath[1] == '\\' && !req.StoragePath.StartsWith("\\\\?\\"))
                {
                    //get remote path
                    string remotePath = req.StoragePath;
                    // Both kinds of connection are remembered so the finally block can undo
                    // exactly the one that was opened: nfsConnectedByNetConnect for this branch,
                    // and _smbLease for the other.
                    if (clearEntity.isNFS)
                    {
                        int res = ConnectRemotePath(remotePath, req.StorageUser, req.StoragePass, true);
                        if (res != 0) { return m_ErrorInfo.GetErrorCode(); }
                        nfsConnectedByNetConnect = true;
                    }
                    else
                    {
                        CNetConnectMgr _mgrLocal = new CNetConnectMgr();
                        // The lease wraps connect and disconnect callbacks on one CNetConnectMgr.
                        // A nonzero result means the share could not be opened, and the method
                        // fails with 4229.
                        int smbRes = VmRecoverySmbConnectionLease.TryOpen(
                                               remotePath,
                                               t => (int)_mgrLocal.Connect(t, req.StorageUser, req.StoragePass),
                                               () => (int)_mgrLocal.Disconnect(),
                                               out _smbLease);
                        if (smbRes != 0)
                        {
                            m_ErrorInfo.SetErrorInfo(4229, smbRes, "[Vhd:InstantMountMachine] ConnectRemotePath failed.");
                            CLog.WriteLine("operation=FastRecovery.SmbConnect, result=failed, code=" + smbRes);
                            return m_ErrorInfo.GetErrorCode();
                        }

                        // _mgr is only replaced after the lease opened successfully.
                        _mgr = _mgrLocal;
                    }
                }

                //test nfs is local or remote
                var aret = InstantHelper.CheckLocalHost(lastVer);
                // A failed local-host check is only logged. Execution continues, and the NFS is
                // treated as local below either way.
                if(!string.IsNullOrEmpty(aret.Item1))
                {
                    CLog.WriteLine("[Vhd:ins] Check local host ex:" + aret.Item1);
                }
                clearEntity.isLocalNFS = true;
                CLog.WriteLine("nfs is local");
                // The marker must appear after index 0, because IndexOf > 0 ignores a match at the
                // very start. In this branch and the Linux branch, strDiffPath stays empty.
                if (req.strNFSBasePath.IndexOf("$aomeinfs") > 0) //如果是基于Aomeinfs建立的nfs 必须挂载 
                {
                    isLocalNfs = true;
                    string host = aret.Item3;
                    // Takes everything after the host and one separator. Example: base
                    // "\\host\$aomeinfs\vm" with host "host" gives Substring(7) = "$aomeinfs\vm".
                    string mountvers = req.strNFSBasePath.Substring(req.strNFSBasePath.IndexOf(host) + host.Length + 1);
                    string strNfsVmName = req.strNFSBasePath;
                    // The call returns the local folder and also gives back the share name through
                    // strNfsVmName. An "Error:" prefix signals failure.
                    strNfsVmPath = PShell.GetNfsLocalPath(mountvers, out strNfsVmName);
                    if (strNfsVmPath.StartsWith("Error:"))
                    {
                        const int nameRefErrorCode = 4200;
                        m_ErrorInfo.SetErrorInfo(nameRefErrorCode, 0, "[vhd:ins.2] Get nfs local Path:" + strNfsVmPath);
                        return nameRefErrorCode;
                    }

                    req.strNFSBasePath = "\\\\" + host + "\\" + strNfsVmName;

                    // Restores a missing drive colon. For example, a nonexistent "D\vm" becomes
                    // "D:\vm".
                    if (!Directory.Exists(strNfsVmPath) && strNfsVmPath.Substring(1, 1) != ":")
                        strNfsVmPath = strNfsVmPath.Insert(1, ":");
                    // Rebases lastVer onto the local folder by dropping the rebuilt base plus one
                    // separator. Example: base "\\host\share" (11 chars), lastVer
                    // "\\host\share\v1" and local "D:\vm" give "D:\vm\v1". This assumes lastVer
                    // starts with the rebuilt base.
                    lastVer = strNfsVmPath + splitstr + lastVer.Substring(req.strNFSBasePath.Length + 1);
                    nfsRootPath = strNfsVmPath;
                }
                // A base that is a local folder of this machine (Linux: "/dir") is its own local path, served by
                // this machine's NFS as "//<main address>/dir".
                else if (!strNfsVmPath.StartsWith("\\") && Path.DirectorySeparatorChar == '/') { nfsRootPath = strNfsVmPath; req.strNFSBasePath = "//" + PShell.GetMainIpAddress()[0] + strNfsVmPath; }
                else
                {
                    // Example: "\\host\D\vm\x" gives [host, D, vm, x]. Dropping the host leaves
                    // [D, vm, x], and "D" becomes "D:". The loop then joins base-segment-count
                    // minus 1 entries (3), so strNfsVmPath = "D:\vm\x", strDiffPath = "x" and
                    // nfsRootPath = "D:\vm\x".
                    List<string> templist = strNfsVmPath.Substring(2).Split(new char[] { '\\' }).ToList<string>();
                    templist.RemoveAt(0);//remove host name
                    if (templist[0].Length == 1)
                        templist[0] += ":";
                    strNfsVmPath = "";
                    for (int i = 0; i < req.strNFSBasePath.Substring(2).Split(splitstr.ToCharArray()).Length - 1; i++)
                    {
                        if (string.IsNullOrEmpty(strNfsVmPath)) strNfsVmPath = templist[i];
                        else strNfsVmPath += "\\" + templist[i];
                    }
                    strDiffPath = templist[templist.Count - 1];
                    nfsRootPath = string.Join("\\", templist);

                    //local path convert
                    if (nfsRootPath.StartsWith("/"))
                    {
                        // Turns a slash-style root into a drive path. For example, "/d/vm/x"
                        // becomes drive "d" plus "/vm/x", giving "d:\vm\x".
                        string drive = nfsRootPath.Substring(1, 1);
                        string leftPath = nfsRootPath.Substring(2);
                        nfsRootPath = drive + ":" + leftPath.Replace('/', '\\');
                    }
                }

                //create restore dir
                string restoreDir = GetRestoreDir(nfsRootPath, req.newVmName);
                // GetRestoreDir reports failure through m_ErrorInfo rather than its return value,
                // so the error code is checked directly.
                if (m_ErrorInfo.m_nErrorCode != 0) { m_ErrorInfo.m_strErrorInfo = "[Vhd:ins] " + m_ErrorInfo.m_strErrorInfo; CLog.WriteLine(m_ErrorInfo.m_strErrorInfo); return m_ErrorInfo.m_nErrorCode; }   // get vm folder failed

                m_iProgress = 0; CLog.WriteLine("step create vm");
                m_callBack.SetTaskActionProgress(RPC.CMN.emVMTaskAction.VM_ACTION_TYPE_NFSCREATE, m_iProgress);
                target_nfsDS_path = nfsRootPath + splitstr + restoreDir;
                // Only existence is checked here. A missing restore folder fails with 4233.
                if (Directory.Exists(target_nfsDS_path))
                    CLog.WriteLine("create dir:" + target_nfsDS_path + " success.");
                else
                { m_ErrorInfo.SetErrorInfo(4233, 0, "[Vhd:ins.3] dir not found."); CLog.WriteLine("create dir:" + target_nfsDS_path + " failed."); return m_ErrorInfo.m_nErrorCode; }

                //create or find esxi directory
                esxivmPath = req.newVmName;
                esxiRootpath = "";
                esxiDatastore = "";
                // Outputs the ESXi folder, the root path used to register the VM, and the
                // datastore name. A nonzero result returns the error already recorded.
                var ret0 = CreateTargetDiretory(datastoreList, req.newVmName, out esxivmPath, out esxiRootpath, out esxiDatastore);
                if (ret0 != 0) { return m_ErrorInfo.GetErrorCode(); }
               
                // Stored so the cleanup path knows which ESXi directory to remove.
                clearEntity.DiskSaveDirectory1 = esxiRootpath;
                CLog.WriteLine("step finish create dir");

                //create or mount snap_disk, create config file, copy ica
                string ConfigPath = "";
                try
                {
                    //vm dir is not exist, make diff disk.
                    if (!Directory.Exists(lastVer))
                    {
                        // A non-folder lastVer is treated as a disk file. A child disk
                        // "<nfsRoot>/<IdVMTask>_ins/ins.vhdx" is created with lastVer as its
                        // parent (per the log), so the task id keeps concurrent tasks apart.
                        assitDir = string.Format("{0}" + Path.DirectorySeparatorChar + "{1}_ins", nfsRootPath, req.IdVMTask);
                        if (!Directory.Exists(assitDir))
                            Directory.CreateDirectory(assitDir);
                        diskpath = assitDir + Path.DirectorySeparatorChar + "ins.vhdx";
                        uint nErrorCode1 = 0;
                        CLog.WriteLine("create diff:" + diskpath + ",p:" + lastVer);
                        bool bRet = VMCommon.VHDHelper.Create(diskpath, lastVer, 3, 0, ref nErrorCode1);
                        if (!bRet)
                        { m_ErrorInfo.SetErrorInfo(4276, 0, "[Vhd:ins.4] create diff disk failed." + nErrorCode1); CLog.WriteLine(m_ErrorInfo.GetErrorInfo()); return m_ErrorInfo.m_nErrorCode; }

                        strStoreDir = target_nfsDS_path;
                        // A local NFS mounts into a "<IdVMTask>_mnt" subfolder of the restore
                        // folder. Otherwise the restore folder itself is the mount point.
                        if (isLocalNfs)
                            strStoreDir = string.Format("{0}\\{1}_mnt", target_nfsDS_path, req.IdVMTask);
                        CLog.WriteLine("mntdir:" + strStoreDir);
                        if (!Directory.Exists(strStoreDir))
                            Directory.CreateDirectory(strStoreDir);

                        uint nError = 0;
                        if (isLocalNfs)
                        {
                            // Mount returns either the mount path or a string starting with
                            // "Error:".
                            string mountRet = VMCommon.VHDHelper.Mount(diskpath, strStoreDir, true);
                            if (mountRet.StartsWith("Error:"))
                            { m_ErrorInfo.SetErrorInfo(4276, 0, "[Vhd:ins.5] mount diff disk failed."); CLog.WriteLine(m_ErrorInfo.GetErrorInfo()); return m_ErrorInfo.m_nErrorCode; }

                            mountPath = mountRet;
                        }
                        else
                        {
                            nError = 0;
                            // Strips ".vhdx" before MountPA. For example, "D:\vm\7_ins\ins.vhdx"
                            // becomes "D:\vm\7_ins\ins". diskpath is only switched to the new name
                            // if the renamed file exists.
                            System.IO.File.Move(diskpath, diskpath.Replace(".vhdx", ""));
                            if (File.Exists(diskpath.Replace(".vhdx", ""))) diskpath = diskpath.Replace(".vhdx", "");
                            bool bRet2 = VMCommon.VHDHelper.MountPA(diskpath, 3, strStoreDir, ref nError);
                            if (!bRet2)
                            { m_ErrorInfo.SetErrorInfo(4276, 0, "[Vhd:ins.6] mount disk disk failed." + nError); CLog.WriteLine(m_ErrorInfo.GetErrorInfo()); return m_ErrorInfo.m_nErrorCode; }
                        }

                        // From here on, lastVer points at the mounted contents, so the config
                        // generation below reads the VM files from the mount.
                        lastVer = strStoreDir;
                    }

                    //generate ins vm config and copy other file(ica or nvram)
                    if (isLocalNfs)
                        ConfigPath = InstantHelper.GetInsConfigFile(lastVer, target_nfsDS_path,"",req.newVmName);
                    else
                        ConfigPath = InstantHelper.GetInsConfigFile(lastVer, req.newVmName);
                }
                catch (Exception ex)
                {
                    // Any exception from disk creation, mounting or config generation ends up here
                    // with code 4269.
                    m_ErrorInfo.SetErrorInfo(4269, ex.HResult, "[Vhd:ins.7] Generate ins cfg file error:" + ex.Message);
                    CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                    return m_ErrorInfo.m_nErrorCode;
                }
                //if already has ins.vmx?? move it
                if (ConfigPath.EndsWith("_ins.vmx"))
                {
                    // Drops the "_ins" suffix and moves the file to match. For example,
                    // "r\vm1_ins.vmx" becomes "r\vm1.vmx". If the target name already exists, the
                    // move throws into the outer catch (4200).
                    ConfigPath = ConfigPath.Replace("_ins.vmx", ".vmx");
                    File.Move(ConfigPath.Replace(".vmx", "_ins.vmx"), ConfigPath);
                }

                //use file base_name as the real vmname.(may changed!)
                newvmx_path2 = ConfigPath.Substring(ConfigPath.LastIndexOf(splitstr) + 1).Replace(".vmx", "");
                CLog.WriteLine("step finish cfg file");

                //mount nfs
                strLocalDS = GetDatastorePathByNFSPath(req.strNFSBasePath + splitstr, splitstr, strDiffPath);
                if (string.IsNullOrEmpty(strLocalDS))
                {
                    CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                    return m_ErrorInfo.m_nErrorCode;
                }
                CLog.WriteLine("mount nfs OK, datatore name:" + strLocalDS);

                //create indic file
                StreamWriter sw = new StreamWriter(target_nfsDS_path + Path.DirectorySeparatorChar + "dic.txt");
                sw.WriteLine("esxiDir:" + esxivmPath);
                sw.WriteLine("esxiPath:" + esxiRootpath + "/" + newvmx_path2 + ".vmx");
                sw.WriteLine("esxiDS:" + esxiDatastore);
                sw.WriteLine("Local:" + strNfsVmPath);
                sw.WriteLine("LocalDir:" + target_nfsDS_path);
                sw.WriteLine("LocalDS:" + strLocalDS);
                sw.WriteLine("dk:" + diskpath);
                sw.WriteLine(string.Format("handle:{0}", hDiff.ToInt64()));
                sw.Close();

                m_iProgress = 5; m_callBack.SetTaskActionProgress(m_iProgress);

                // Makes the config path relative to the NFS folder, using "/" separators. For
                // example, strNfsVmPath "D:\vm\x" (7 chars) and ConfigPath "D:\vm\x\r\vm1.vmx"
                // give "r/vm1.vmx", path "r" and vmxPath_new "[ds] r/vm1.vmx".
                if (req.strNFSBasePath.EndsWith("\\"))
                    target_vmPath1 = ConfigPath.Substring(strNfsVmPath.Length).Replace("\\", "/");
                else target_vmPath1 = ConfigPath.Substring(strNfsVmPath.Length + 1).Replace("\\", "/");

                path = target_vmPath1.Substring(0, target_vmPath1.LastIndexOf("/"));
                vmxPath_new = "[" + strLocalDS + "] " + target_vmPath1;
                strConfigPath = esxi.GetDatastorePath(strLocalDS);
                if (strConfigPath.StartsWith("ds:///")) strConfigPath = strConfigPath.Substring(5);
                string strNfsDsPath = strConfigPath;
                dstPath = strNfsDsPath + "/" + restoreDir;

                m_iProgress = 10; m_callBack.SetTaskActionProgress(m_iProgress);
                CLog.WriteLine("step finish mount nfs");

                //change vmdk path
                List<BACKUP_DISK_PARAM> vmDiskList_Instance;
                try
                {
                    CLog.WriteLine("cfg path.");
                    if (isLocalNfs)
                    {
                        // Only a local NFS copies the independent disks, named by desname, next to
                        // the config. A non-local mount skips this step.
                        vmDiskList_Instance = GetIndependent(lastVer);
                        var ret2 = (InstantHelper.CopyFilesForVhd(lastVer, target_nfsDS_path, vmDiskList_Instance.Select(id => id.desname).ToList(), false));
                        if (ret2.Item3.Count > 0)
                        {
                            CLog.WriteLine("    Copyfile cnt:" + ret2.Item3.Count);
                        }
                    }
                }
                catch (Exception ex)
                {
                    m_ErrorInfo.SetErrorInfo(4269, ex.HResult, "changepath:" + ex.Message);
                    CLog.WriteLine(m_ErrorInfo.m_strErrorInfo); return m_ErrorInfo.m_nErrorCode;
                }
                m_iProgress = 15; m_callBack.SetTaskActionProgress(m_iProgress);

                // Edits CPU, core and memory settings in the generated .vmx inside the restore
                // folder. A non-empty return string is the error.
                string modifyRet = InstantHelper.ModifyConfiguration(req.ITargetCpus, req.ITargetCpuCores, req.ITargetMemorySize, nfsRootPath + splitstr + restoreDir + splitstr + newvmx_path2 + ".vmx");
                if (!string.IsNullOrEmpty(modifyRet))
                {
                    m_ErrorInfo.SetErrorInfo(4269, 0, "[Vhd:ins.8] modify cpu and memory Ex:" + modifyRet);
                    CLog.WriteLine("modify cpu and memory failed:" + modifyRet);
                    return m_ErrorInfo.m_nErrorCode;
                }
                CLog.WriteLine("step finish mklink");

                // Uses the first .nvram found in the restore folder, or an empty path if there is
                // none.
                List<string> nvramFiles = Directory.GetFiles(target_nfsDS_path, "*.nvram").ToList();
                string nvramPath = nvramFiles.Count > 0 ? nvramFiles[0] : "";
                string strConfigPath_NFS = req.isFreeESXi ? strConfigPath + "/" + target_vmPath1 : vmxPath_new;
                // Points the disk entries in the .vmx at the datastore folder
                // "<strNfsDsPath>/<path>/". This must happen before the upload so the host gets
                // the rewritten file.
                InstantHelper.ChangeDiskPath(ConfigPath, strNfsDsPath + "/" + path + "/");
                // A nonzero result is returned as is and makes the finally block clean up.
                var upret = UploadConfigAndNvram(req, strLocalDS, strNfsDsPath, path, newvmx_path2, esxiRootpath, nvramPath);
                if (upret != 0) { return upret; }

                // Registration uses the uploaded copy under the ESXi root, not the file on the NFS
                // datastore.
                strConfigPath_NFS = esxiRootpath + "/" + newvmx_path2 + ".vmx";
                try
                {
                    // Item1 reports success and Item2 is the new VM's id. That id is also what the
                    // cleanup path unregisters by.
                    var regret = RegisterVM(strConfigPath_NFS, newVmName, esxi, freeEsxi, req.isVCenter);
                    if (!regret.Item1) { return m_ErrorInfo.m_nErrorCode; }
                    uuid = regret.Item2;
                }
                catch (Exception ex)
                {
                    m_ErrorInfo.SetErrorInfo(4275, ex.HResult, "[Vhd:ins.reg] " + ex.Message);
                    CLog.WriteLine("register vm failed1:" + m_ErrorInfo.GetErrorInfo());
                    return m_ErrorInfo.m_nErrorCode;
                }
                CLog.WriteLine("register vm OK, vmid:" + uuid);

                m_iProgress = 20;
                m_callBack.SetTaskActionProgress(m_iProgress);

                // The VM is looked up by name and id. A non-empty Item1 means it was not found,
                // and the error comes from esxi.
                var vm0 = esxi.GetSpecificVirtualMachine(0, newVmName, uuid);
                if (!string.IsNullOrEmpty(vm0.Item1))
                {
                    var errInfo = esxi.GetErrorInfo();
                    m_ErrorInfo.SetErrorInfo(errInfo.m_nErrorCode, errInfo.m_nType, "[Vhd:ins] get vm failed after reg:" + errInfo.m_strErrorInfo); CLog.WriteLine(m_ErrorInfo.m_strErrorInfo); return m_ErrorInfo.m_nErrorCode;
                }
                m_callBack.SetTaskActionProgress(40);
                CLog.WriteLine("step finish reg vm");

                CLog.WriteLine("retrieve vm OK");
                var snapshotMor = default(ManagedObjectReference);
                var disknames = new List<string>();

                CLog.WriteLine("step finish cbt");
                CLog.WriteLine("begin create snapshot.");
                // Fetches the snapshot reference and disk names. A missing snapshot counts as
                // failure, and the VM is unregistered before returning 4280 so no half-set-up VM
                // stays registered.
                string snapErr = GetDestVmDiskNames(vm0.Item2, req.isFreeESXi, out snapshotMor, out disknames, false);
                if (!string.IsNullOrEmpty(snapErr) || snapshotMor == null)
                {
                    if (snapshotMor == null) snapErr = "snap Mor is null.";
                    if (req.isFreeESXi) freeEsxi.UnregisterVm(uuid); else esxi.UnregisterVM(vm0.Item2);
                    m_ErrorInfo.SetErrorInfo(4280, 0, "[Vhd:instant] After reg vm;Create snap failed:" + snapErr);
                    CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                    return m_ErrorInfo.m_nErrorCode;
                }
                // A rename failure is only logged and does not fail the restore.
                string renameRet = InstantHelper.Rename(disknames, strNfsVmPath);
                if (!string.IsNullOrEmpty(renameRet)) CLog.WriteLine("rename parent error:" + renameRet);
                CLog.WriteLine("step finish create snap");
                m_callBack.SetTaskActionProgress(50);
                CLog.WriteLine("create snapshot success for new VM.");
                clearEntity.CfgSaveDirectory = vmxPath_new;
                CLog.WriteLine("Instant restore vm success.");

                //power on
                if (req.BIsPowerOn)
                {
                    CLog.WriteLine("begin power on.");
                    m_iProgress = 0;
                    m_callBack.SetTaskActionProgress(RPC.CMN.emVMTaskAction.VM_ACTION_TYPE_VMBEBOOTED, m_iProgress);

                    //power on
                    int ret = 0;
                    // Free ESXi reports 1 for success. On the vCenter/ESXi API path, ret is set to
                    // 1 and changed to 2 only when PowerOnVirtualMachine returns error text.
                    if (req.isFreeESXi)
                    {
                        ret = freeEsxi.PowerOnVM(uuid, newVmName);
                    }
                    else
                    {
                        ret = 1;
                        var powret = vm0.Item2.PowerOnVirtualMachine();
                        if (!string.IsNullOrEmpty(powret)) { ret = 2; m_ErrorInfo.SetErrorInfo(4279, 1, "power on vm failed :" + powret); CLog.WriteLine(m_ErrorInfo.m_strErrorInfo); }
                    }
                    // A failed power-on is reported to the task, then the error is cleared. The
                    // restore still returns 0, and the finally block does not tear the mount down.
                    if (ret != 1)
                    {
                        m_callBack.SetTaskActionFinished(m_ErrorInfo.m_nErrorCode);
                        CLog.WriteLine(string.Format("power on VM failed,code:{0},err:{1}", m_ErrorInfo.m_nErrorCode, m_ErrorInfo.m_strErrorInfo));
                        m_ErrorInfo.SetErrorInfo(0, 0, "");
                    }
                    m_callBack.SetTaskActionProgress(60);
                    // The VM is fetched again after the CBT check so the snapshot query below
                    // works on current state.
                    CheckCBT(esxi.m_bFree, vm0.Item2, false);
                    vm0 = esxi.GetSpecificVirtualMachine(0, newVmName, uuid);
                    m_callBack.SetTaskActionProgress(70);
                    CLog.WriteLine("step finish power on vm");
                }
                else
                {
                    CheckCBT(esxi.m_bFree, vm0.Item2, false);
                    vm0 = esxi.GetSpecificVirtualMachine(0, newVmName, uuid);
                }

                //get snapshot mor and disknames
                snapErr = GetDestVmDiskNames(vm0.Item2, req.isFreeESXi, out snapshotMor, out disknames, false);
                m_callBack.SetTaskActionProgress(80);

                //
                //Save real vm cbt .after power on,the cbt is not reset
                //
                CLog.WriteLine("last Save VirtualMachine CongfigInfo!");
                if (string.IsNullOrWhiteSpace(snapErr) && snapshotMor != null) //snapshot is important for dr only has one vm.
                {
                    // config.aci is written with the snapshot reference, and the returned count is
                    // only logged.
                    int nVmCount = SaveVmConfig(vm0.Item2, target_nfsDS_path + splitstr + "config.aci", snapshotMor);
                    CLog.WriteLine("has id count:" + nVmCount);

                    try
                    {
                        // Snapshot removal errors are swallowed, so a leftover snapshot does not
                        // fail the restore.
                        if (req.isFreeESXi) freeEsxi.RemoveSnapshot(uuid, newVmName, "acb_backup", snapshotMor.Value); else vm0.Item2.removeSnapshot(snapshotMor, false);
                    }
                    catch (Exception ex)
                    {
                        CLog.WriteLine("Remove snapshot failed." + ex.Message);//ignore
                    }
                }
                // Clears any non-fatal error left by the power-on or snapshot steps. The finally
                // block then takes the WriteMountDb branch.
                m_ErrorInfo.SetErrorInfo(0, 0, "");
                if (m_ErrorInfo.m_nErrorCode == 0)
                {
                    m_iProgress = 0;
                    m_callBack.SetTaskActionProgress(RPC.CMN.emVMTaskAction.VM_ACTION_TYPE_VMUPDATE_TOOLS, m_iProgress);
                }

                // Combines the VM's real UUID and the registration id. For example, "R" and "U"
                // give "R_U".
                req.NewVmRealUUID = vm0.Item2.m_strRealUuid + "_" + uuid;
                //save esxi info
                strVmFolder = vm0.Item2.m_strVmFile.ToString();

                m_callBack.SetTaskActionProgress(90);
                CLog.WriteLine("ins recovery OK: new vm real uuid is:" + req.NewVmRealUUID);
                return 0;
            }
            catch (Exception ex)
            {
                m_ErrorInfo.SetErrorInfo(4200, ex.HResult, "instant restore failed,unknown error:" + ex.Message);
                CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                return m_ErrorInfo.m_nErrorCode;
            }
            finally
            {
                // Closes whichever connection was opened: the SMB lease first, otherwise the NFS
                // connection. This runs on every exit from the try, including early returns.
                if (_smbLease != null)
                {
                    _smbLease.CloseAndLog(
                        "FastRecovery.SmbDisconnect",
                        message => CLog.WriteLine(message));
                }
                else if (nfsConnectedByNetConnect)
                {
                    InlineDisconnectRemotePath();
                }

                // On success the mount is recorded for later use. On failure ClearInstant removes
                // what was created. Variables for steps that were never reached are still empty
                // strings or IntPtr.Zero.
                if (m_ErrorInfo.m_nErrorCode == 0)
                {
                    //write SmbMountDb
                    WriteMountDb(diskpath, strStoreDir, req.StoragePath, req.StorageUser, req.StoragePass);
                }
                else
                {
                    //clear resource
                    ClearInstant(hDiff, diskpath, assitDir, uuid, strLocalDS, strStoreDir);
                }
            }
        }
        
    }
}
