/*
 * Instant-mounts a backup as a virtual machine on an ESXi host: the NFS-shared folder holding the
 * newest backup version is resolved to a local path, a .vmx is generated there, and the VM is
 * registered so its disks stay on the NFS datastore. InstantMountMachine runs the steps in a fixed
 * order: list datastores, prepare a restore folder, create a VM folder on a local datastore
 * through CreateTargetDiretory, write and adjust the config, move config and nvram with
 * UploadConfigAndNvram, then register, snapshot, optionally power on and save the VM config.
 * Progress goes out through m_callBack, and every failure is recorded in the shared m_ErrorInfo. A
 * non-zero code left there when the try block exits makes the finally block unregister the VM and
 * delete the folders it created. Free ESXi hosts go through a FreeEsxiHelper instead of the esxi
 * API object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.IO;
using Vim25Api;
using System.Security.Cryptography;
using VDDKWrapper;
using System.Management;
using System.Management.Automation;

namespace VMM65
{
    public partial class InstantOperater
    {

        /// <summary>
        /// Returns 0 on success, otherwise an error code that is also held in m_ErrorInfo.
        /// strVmFolder receives the registered VM's file path. req.strNFSBasePath and
        /// req.NewVmRealUUID are rewritten in place. listVerPaths must be non-empty, and only its
        /// last entry is used.
        /// </summary>
        public int InstantMountMachine(InstantRequest req, List<string> listVerPaths, ref string strVmFolder)
        {
            MappingID();
            CLog.WriteLine("begin instant recovery: + dest Path is:" + req.StrTargetStorage + "; nfs path is:" + req.strNFSBasePath);

            string strLogVer = "Vmm65:4.0";
            CLog.WriteLine(strLogVer);

            m_svrUtil.StartTask();
            // The last list entry is treated as the version to mount. An empty list throws here,
            // before the try block, so no cleanup runs.
            string lastVerPath = listVerPaths[listVerPaths.Count - 1];

            CLog.WriteLine("lastVer:" + lastVerPath);

            // clearEntity collects what the finally block must undo. It is rebuilt on each call,
            // so a previous run's leftovers are never removed here.
            clearEntity = new ClearEntity() { isFreeEsxi = req.isFreeESXi, strLastVerPath = lastVerPath };
            if (req.isFreeESXi)
            {
                // freeEsxi is only assigned for free-ESXi requests; the free-ESXi branches below
                // rely on this instance.
                freeEsxi = new FreeEsxiHelper(m_svrUtil, m_ErrorInfo);
            }

            // Reset so that the m_nErrorCode checks after helper calls, and the cleanup test in
            // finally, see only errors from this run.
            m_ErrorInfo.m_nErrorCode = 0;
            // Item1 is an error text that is empty on success. Item2 is the datastore list handed
            // to CreateTargetDiretory.
            var dss = esxi.ListDatastore(true);

            if (!string.IsNullOrEmpty(dss.Item1))
            {
                m_ErrorInfo.SetErrorInfo(4257, 0, "List datastore failed:" + dss.Item1);
                CLog.WriteLine(m_ErrorInfo.m_strErrorInfo, LogLevel.LOG_LVL_ERROR);
                return m_ErrorInfo.m_nErrorCode;
            }
            // The separator is "\\" when the NFS base is a UNC path such as \\host\share,
            // otherwise "/". The same separator joins local and NFS path pieces throughout the
            // method.
            string backSlash = false ? "/" : req.strNFSBasePath.StartsWith("\\") ? "\\" : "/";
            string destEsxiPath = "";
            string destPath = "";
            string destVmAbsolutePath = "";
            // oldVmName keeps the requested name for registration and VM lookup. newVmName is
            // later replaced by the name taken from the generated .vmx file.
            string oldVmName = req.newVmName;
            string newVmName = req.newVmName;
            string newVmId = "";
            string localPath = req.strNFSBasePath;
            string localNFSDir = "";
            bool isLocalNFS = false;
            string buildRoot = "";

            try
            {
                m_iProgress = 50;
                m_callBack.SetTaskActionProgress(RPC.CMN.emVMTaskAction.TASK_ACT_DISKBACKUP, m_iProgress);
                // Only Item3 of the result is used, as the local IP address in the first branch
                // below.
                var localHost = GARVEVAN.SshIns.InstantHelper.CheckLocalHost(lastVerPath);
                clearEntity.isLocalNFS = true;
                CLog.WriteLine("nfs is local");
                // Three ways to find the local folder behind the NFS base: a base containing the
                // share marker (not at position 0) is resolved through PowerShell; a plain local
                // folder on a '/'-separator system is used as is; any other base is treated as
                // \\host\drive\dir and mapped to a drive path.
                if (req.strNFSBasePath.IndexOf("$aomeinfs") > 0)
                {
                    isLocalNFS = true;
                    string localIp = localHost.Item3;
                    // Takes the text after "<ip>\". For example, "\\<ip>\<share>\data" gives
                    // "<share>\data".
                    string sharePath = req.strNFSBasePath.Substring(req.strNFSBasePath.IndexOf(localIp) + localIp.Length + 1);
                    string shareName1 = req.strNFSBasePath;
                    localPath = PShell.GetNfsLocalPath(sharePath, out shareName1);
                    // GetNfsLocalPath reports failure with an "Error:" prefix instead of throwing.
                    if (localPath.StartsWith("Error:"))
                    {
                        int nErrorcode = 4200;
                        m_ErrorInfo.SetErrorInfo(nErrorcode, 0, localPath);
                        return nErrorcode;
                    }
                    // The base is rebuilt as \\<ip>\<share name>, so the length-based substring
                    // below is measured against the resolved share rather than the requested text.
                    req.strNFSBasePath = @"\\" + localIp + @"\" + shareName1;
                    // A drive path written without its colon, such as "c\dir", becomes "c:\dir"
                    // when it does not exist as given.
                    if (!Directory.Exists(localPath) && localPath.Substring(1, 1) != @":")
                    {
                        localPath = localPath.Insert(1, @":");//c -> c:
                    }

                    // Re-roots the newest version onto the local folder. With base "\\ip\s",
                    // version "\\ip\s\job\v3" and local "D:\nfs", the part after the base plus one
                    // separator, "job\v3", gives "D:\nfs\job\v3".
                    lastVerPath = localPath + backSlash + lastVerPath.Substring(req.strNFSBasePath.Length + 1);

                    localNFSDir = localPath;
                }
                // A base that is a local folder of this machine (Linux: "/dir") is its own local path, served by
                // this machine's NFS as "//<main address>/dir".
                else if (!localPath.StartsWith("\\") && Path.DirectorySeparatorChar == '/') { localNFSDir = localPath; req.strNFSBasePath = "//" + PShell.GetMainIpAddress()[0] + localPath; }
                else
                {
                    // The host part is dropped and a one-letter first component becomes a drive.
                    // For "\\host\D\nfs\vm" the pieces are [host, D, nfs, vm], and after these
                    // steps they are [D:, nfs, vm].
                    var localCh = localPath.Substring(2).Split('\\').ToList();
                    localCh.RemoveAt(0);
                    if (localCh[0].Length == 1)
                        localCh[0] += ":";
                    localPath = "";
                    // nLen counts the components after "\\", including the host. Joining the first
                    // nLen-1 local pieces therefore rebuilds the whole local path: "D:\nfs\vm" in
                    // the example, with buildRoot "vm".
                    int nLen = req.strNFSBasePath.Substring(2).Split(backSlash.ToCharArray()).Length;
                    for (int i = 0; i < nLen - 1; i++)
                    {
                        if (string.IsNullOrEmpty(localPath))
                            localPath = localCh[i];
                        else
                            localPath = localPath + "\\" + localCh[i];
                    }
                    buildRoot = localCh[localCh.Count - 1];
                    localNFSDir = string.Join("\\", localCh);
                    // A component written as "/d/dir" is turned into a drive path: "d" plus ":"
                    // plus "\dir" gives "d:\dir".
                    if (localNFSDir.StartsWith("/"))
                    {
                        string qudong = localNFSDir.Substring(1, 1);
                        string mulu = localNFSDir.Substring(2);
                        localNFSDir = qudong + ":" + mulu.Replace('/', '\\');
                    }
                }

                // GetRestoreDir reports failure through m_ErrorInfo rather than its return value,
                // so the error code is checked right after the call.
                var targetDir = GetRestoreDir(localNFSDir, req.newVmName);
                if (m_ErrorInfo.m_nErrorCode != 0)
                {
                    CLog.WriteLine(m_ErrorInfo.m_strErrorInfo, LogLevel.LOG_LVL_ERROR);
                    return m_ErrorInfo.m_nErrorCode;
                }
                m_iProgress = 0;
                CLog.WriteLine("step create vm");
                m_callBack.SetTaskActionProgress(RPC.CMN.emVMTaskAction.TASK_ACT_CREATEVM, m_iProgress);
                string destEXsiDir = localNFSDir + backSlash + targetDir;
                // The restore folder must already exist under the local NFS folder at this point;
                // its absence ends the run with an error.
                if (Directory.Exists(destEXsiDir))
                {
                    CLog.WriteLine("create dir:" + destEXsiDir + " success.");
                }
                else
                {
                    m_ErrorInfo.SetErrorInfo(4233, 0, "dir not found.");
                    CLog.WriteLine("create dir:" + destEXsiDir + " failed.", LogLevel.LOG_LVL_ERROR);
                    return m_ErrorInfo.m_nErrorCode;
                }
                string targerDir;
                string targetEsxiPath;
                string targetDsName;
                // Creates the VM's home folder on a local (non-iSCSI, non-NAS) datastore. Storing
                // targetEsxiPath in clearEntity makes the finally block delete it if a later step
                // fails.
                var iRes = CreateTargetDiretory(dss.Item2, req.newVmName, out targerDir, out targetEsxiPath, out targetDsName);
                if (iRes != 0)
                {
                    return m_ErrorInfo.GetErrorCode();
                }
                clearEntity.DiskSaveDirectory1 = targetEsxiPath;

                CLog.WriteLine("step finish create dir");

                string dsPath = "";
                string downloadPath = "";
                string esxiPath = "";
                string strEsxiMaxPath = "";
                try
                {
                    // Generates the new VM's .vmx inside destEXsiDir from the newest version and
                    // returns its local file path. Exceptions are turned into an error code here,
                    // and the method stops.
                    strEsxiMaxPath = GARVEVAN.SshIns.InstantHelper.GetInsConfigFile(lastVerPath, destEXsiDir, "", req.newVmName);
                }
                catch (Exception ex)
                {
                    m_ErrorInfo.SetErrorInfo(4269, ex.HResult, "generate ins cfg file error:" + ex.Message);
                    CLog.WriteLine(m_ErrorInfo.m_strErrorInfo, LogLevel.LOG_LVL_ERROR);
                    return m_ErrorInfo.m_nErrorCode;
                }

                // A generated "web_ins.vmx" is renamed on disk to "web.vmx". The move source is
                // recomputed from the already-shortened path by reversing the replacement.
                if (strEsxiMaxPath.EndsWith(@"_ins.vmx"))
                {
                    strEsxiMaxPath = strEsxiMaxPath.Replace(@"_ins.vmx", @".vmx");
                    File.Move(strEsxiMaxPath.Replace(@".vmx", @"_ins.vmx"), strEsxiMaxPath);
                }

                // newVmName becomes the config file name without extension, for example
                // "...\web.vmx" gives "web".
                newVmName = strEsxiMaxPath.Substring(strEsxiMaxPath.LastIndexOf(backSlash) + 1).Replace(@".vmx", "");

                // Writes key:value lines beside the restored files, recording the datastore
                // folder, the final config path, the datastore name and both local folders.
                StreamWriter dic = new StreamWriter(Path.Combine(destEXsiDir, "dic.txt"));
                dic.WriteLine("esxiDir:" + targerDir);
                dic.WriteLine("esxiPath:" + targetEsxiPath + @"/" + newVmName + ".vmx");
                dic.WriteLine("esxiDS:" + targetDsName);
                dic.WriteLine("Local:" + localPath);
                dic.WriteLine("LocalDir:" + destEXsiDir);
                dic.Close();
                CLog.WriteLine("step finish cfg file");
                // An empty datastore name is the failure signal. The error details are already in
                // m_ErrorInfo, which is only logged here.
                string dsName = GetDatastorePathByNFSPath(req.strNFSBasePath + backSlash, backSlash, buildRoot);
                if (string.IsNullOrEmpty(dsName))
                {
                    CLog.WriteLine(m_ErrorInfo.m_strErrorInfo, LogLevel.LOG_LVL_ERROR);
                    return m_ErrorInfo.m_nErrorCode;
                }
                CLog.WriteLine("mount nfs OK, datatore name:" + dsName);
                m_iProgress = 5;
                m_callBack.SetTaskActionProgress(m_iProgress);
                // downloadPath is the config path relative to localPath, using forward slashes.
                // One extra character is skipped unless the base ends in "\". For example, local
                // "D:\nfs\vm" and config "D:\nfs\vm\r1\web.vmx" give "r1/web.vmx".
                if (req.strNFSBasePath.EndsWith(@"\"))
                    downloadPath = strEsxiMaxPath.Substring(localPath.Length).Replace(@"\", "/");
                else
                    downloadPath = strEsxiMaxPath.Substring(localPath.Length + 1).Replace(@"\", "/");
                // From "r1/web.vmx", the folder part "r1" is kept, and dsPath becomes the
                // datastore form "[ds] r1/web.vmx".
                destVmAbsolutePath = downloadPath.Substring(0, downloadPath.LastIndexOf("/"));
                dsPath = "[" + dsName + "] " + downloadPath;

                esxiPath = esxi.GetDatastorePath(dsName);
                if (esxiPath.StartsWith("ds:///"))
                    esxiPath = esxiPath.Substring(5);
                destEsxiPath = esxiPath;
                destPath = destEsxiPath + "/" + targetDir;
                m_iProgress = 10;
                m_callBack.SetTaskActionProgress(m_iProgress);
                CLog.WriteLine("step finish mount nfs");
                try
                {
                    CLog.WriteLine("cfg path.");
                    // The independent-disk list decides which files CopyFiles brings into
                    // destEXsiDir by their desname. The copy count is only logged.
                    var diskInfo = GetIndependent(lastVerPath);

                    var copyInfo = GARVEVAN.SshIns.InstantHelper.CopyFiles(lastVerPath, destEXsiDir, diskInfo.Select(id => id.desname).ToList(), false);
                    if (copyInfo.Item3.Count > 0)
                    {
                        CLog.WriteLine("    Copyfile cnt:" + copyInfo.Item3.Count);
                    }
                }
                catch (Exception ex)
                {
                    m_ErrorInfo.SetErrorInfo(4269,
                        ex.HResult, "changepath:" + ex.Message);
                    CLog.WriteLine(m_ErrorInfo.m_strErrorInfo, LogLevel.LOG_LVL_ERROR);
                    return m_ErrorInfo.m_nErrorCode;
                }

                m_iProgress = 15;
                m_callBack.SetTaskActionProgress(m_iProgress);
                // Applies the requested CPU count, cores per CPU and memory size to the local
                // .vmx. A non-empty result is an error text.
                string modifyResult = GARVEVAN.SshIns.InstantHelper.ModifyConfiguration(req.ITargetCpus, req.ITargetCpuCores,
                                       req.ITargetMemorySize, localNFSDir + backSlash + targetDir + backSlash + newVmName + ".vmx");
                if (!string.IsNullOrEmpty(modifyResult))
                {
                    m_ErrorInfo.SetErrorInfo(4269, 0, modifyResult);
                    CLog.WriteLine("modify cpu and memory failed:" + modifyResult, LogLevel.LOG_LVL_ERROR);
                    return m_ErrorInfo.m_nErrorCode;
                }

                CLog.WriteLine("step finish mklink");

                var vmnvram = Directory.GetFiles(destEXsiDir, "*.nvram").ToList();
                // Only the first .nvram found is used; an empty string means there is none.
                string strNvramPath = vmnvram.Count > 0 ? vmnvram[0] : "";

                // Rewrites the config's disk references to full paths under
                // destEsxiPath/destVmAbsolutePath/. After the config is copied to the other
                // datastore folder, its disks still point into the NFS datastore.
                GARVEVAN.SshIns.InstantHelper.ChangeDiskPath(strEsxiMaxPath, destEsxiPath + "/" + destVmAbsolutePath + "/");

                int nResult = UploadConfigAndNvram(req, dsName, destEsxiPath, destVmAbsolutePath, newVmName, targetEsxiPath, strNvramPath);
                if (nResult != VM_ERROR_CODE.VM_ERROR_SUCCESS)
                {
                    return nResult;
                }

                var fullPath = targetEsxiPath + "/" + newVmName + ".vmx";
                try
                {
                    // RegisterVM registers the copied config. Item2 is the new VM id, which also
                    // makes the finally block unregister the VM on a later failure.
                    Tuple<bool, string> rv3 = RegisterVM(fullPath, oldVmName, esxi, freeEsxi, req.isVCenter);
                    if (!rv3.Item1)
                    {
                        return m_ErrorInfo.m_nErrorCode;
                    }
                    else
                    {
                        newVmId = rv3.Item2;
                    }
                }
                catch (Exception ex)
                {
                    m_ErrorInfo.SetErrorInfo(4275, ex.HResult, ex.Message);
                    CLog.WriteLine("register vm failed1:" + m_ErrorInfo.GetErrorInfo(), LogLevel.LOG_LVL_ERROR);
                    return m_ErrorInfo.m_nErrorCode;
                }

                CLog.WriteLine("register vm OK, vmid:" + newVmId);
                m_iProgress = 20;
                m_callBack.SetTaskActionProgress(m_iProgress);

                // Fetches the registered VM. A non-empty Item1 is a failure, and its error details
                // are copied from the esxi object.
                var rv = esxi.GetSpecificVirtualMachine(0, oldVmName, newVmId);
                if (!string.IsNullOrEmpty(rv.Item1))
                {
                    var oe = esxi.GetErrorInfo();
                    m_ErrorInfo.SetErrorInfo(oe.m_nErrorCode, oe.m_nType, oe.m_strErrorInfo);
                    CLog.WriteLine(m_ErrorInfo.m_strErrorInfo, LogLevel.LOG_LVL_ERROR);
                    return m_ErrorInfo.m_nErrorCode;
                }
                m_callBack.SetTaskActionProgress(40);
                CLog.WriteLine("step finish reg vm");

                CLog.WriteLine("retrieve vm OK");

                ManagedObjectReference mor = null;
                var dests = new List<string>();
                CLog.WriteLine("step finish cbt");
                CLog.WriteLine("begin create snapshot.");
                // Yields a snapshot reference in mor and the VM's disk file names in dests. A
                // missing reference counts as failure, and the VM is then unregistered before
                // returning.
                var dr = GetDestVmDiskNames(rv.Item2, req.isFreeESXi, out mor, out dests, false);
                if (!string.IsNullOrEmpty(dr) || mor == null)
                {
                    if (mor == null)
                        dr = "snap Mor is null.";
                    if (req.isFreeESXi)
                    {
                        freeEsxi.UnregisterVm(newVmId);
                    }
                    else
                    {
                        esxi.UnregisterVM(rv.Item2);
                    }
                    m_ErrorInfo.SetErrorInfo(4280, 0, "Create snap failed:" + dr);
                    CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                    return m_ErrorInfo.m_nErrorCode;
                }
                // A rename error is logged but does not stop the restore.
                var rnr = GARVEVAN.SshIns.InstantHelper.Rename(dests, localPath);
                if (!string.IsNullOrEmpty(rnr))
                    CLog.WriteLine("rename parent error:" + rnr, LogLevel.LOG_LVL_ERROR);

                CLog.WriteLine("step finish create snap");

                m_callBack.SetTaskActionProgress(50);
                CLog.WriteLine("create snapshot success for new VM.");
                clearEntity.CfgSaveDirectory = dsPath;

                CLog.WriteLine("Instant restore vm success.");

                // rrp ends as 1 only on a successful power-on. For free ESXi the helper's return
                // value is taken as is.
                if (req.BIsPowerOn)
                {
                    CLog.WriteLine("begin power on.");
                    m_iProgress = 0;
                    m_callBack.SetTaskActionProgress(RPC.CMN.emVMTaskAction.TASK_ACT_POWERON_VM, m_iProgress);
                    int rrp = 0;
                    if (req.isFreeESXi)
                    {
                        rrp = freeEsxi.PowerOnVM(newVmId, oldVmName);
                    }
                    else
                    {
                        rrp = 1;
                        var rrps = rv.Item2.PowerOnVirtualMachine();
                        if (!string.IsNullOrEmpty(rrps))
                        {
                            rrp = 2;
                            m_ErrorInfo.SetErrorInfo(4279, 1, "power on vm failed :" + rrps);
                            CLog.WriteLine(m_ErrorInfo.m_strErrorInfo, LogLevel.LOG_LVL_ERROR);
                        }
                    }
                    if (rrp != 1)
                    { //poweron error
                        // The power-on failure is reported to the task, and the error is then
                        // cleared. The restore continues, and finally does not remove the VM.
                        m_callBack.SetTaskActionFinished(m_ErrorInfo.m_nErrorCode);
                        CLog.WriteLine(string.Format("power on VM failed,code:{0},err:{1}", m_ErrorInfo.m_nErrorCode, m_ErrorInfo.m_strErrorInfo),
                            LogLevel.LOG_LVL_ERROR);
                        m_ErrorInfo.SetErrorInfo(0, 0, "");
                    }
                    m_callBack.SetTaskActionProgress(60);
                    // CBT is checked, and the VM is then fetched again so the second snapshot
                    // lookup works on current state.
                    CheckCBT(esxi.m_bFree, rv.Item2, false);
                    rv = esxi.GetSpecificVirtualMachine(0, oldVmName, newVmId);
                    m_callBack.SetTaskActionProgress(70);
                    CLog.WriteLine("step finish power on vm");
                }
                else
                {
                    CheckCBT(esxi.m_bFree, rv.Item2, false);
                    rv = esxi.GetSpecificVirtualMachine(0, oldVmName, newVmId);
                }

                // Repeats the snapshot lookup. Only on success is the VM config saved to
                // config.aci and the snapshot removed. Removal errors are only logged.
                dr = GetDestVmDiskNames(rv.Item2, req.isFreeESXi, out mor, out dests, false);

                m_callBack.SetTaskActionProgress(80);
                CLog.WriteLine("last Save VirtualMachine CongfigInfo!");
                if (string.IsNullOrWhiteSpace(dr) && mor != null)
                {
                    var b = SaveVmConfig(rv.Item2, destEXsiDir + backSlash + "config.aci", mor);
                    CLog.WriteLine("has id count:" + b);

                    try
                    {
                        if (req.isFreeESXi)
                        {
                            // The free-ESXi helper removes the snapshot by VM id, VM name, a fixed
                            // snapshot name and the id from mor.
                            freeEsxi.RemoveSnapshot(newVmId, oldVmName, "acb_backup", mor.Value);
                        }
                        else
                        {
                            rv.Item2.removeSnapshot(mor, false);
                        }
                    }
                    catch (Exception ex)
                    {
                        CLog.WriteLine("Remove snapshot failed." + ex.Message);
                    }
                }

                // Errors left by the steps above are cleared here. A run that reaches this point
                // always returns success, and cleanup is skipped.
                m_ErrorInfo.SetErrorInfo(0, 0, "");

                if (m_ErrorInfo.m_nErrorCode == 0)
                {
                    m_iProgress = 0;
                    m_callBack.SetTaskActionProgress(RPC.CMN.emVMTaskAction.TASK_ACT_RPT_EXECCMD, m_iProgress);
                }

                // Combines the VM's real UUID and id with "_", for example "5012ab" and "42" give
                // "5012ab_42".
                req.NewVmRealUUID = rv.Item2.m_strRealUuid + "_" + newVmId;
                strVmFolder = rv.Item2.m_strVmFile.ToString();

                m_callBack.SetTaskActionProgress(90);
                CLog.WriteLine("ins recovery OK: new vm real uuid is:" + req.NewVmRealUUID);

                return VM_ERROR_CODE.VM_ERROR_SUCCESS;
            }
            catch (Exception ex)
            {
                // Any unexpected exception inside the try block maps to one generic code. finally
                // then runs the cleanup because the code is non-zero.
                m_ErrorInfo.SetErrorInfo(4200, ex.HResult, "instant restore failed,unknown error:" + ex.Message);
                CLog.WriteLine(m_ErrorInfo.m_strErrorInfo, LogLevel.LOG_LVL_ERROR);
                return m_ErrorInfo.m_nErrorCode;
            }
            finally
            {
                // Cleanup runs only while an error code is set. Its order is: unregister the VM if
                // it got an id, delete the datastore folder, then delete DiskSaveDirectory when it
                // is set and exists locally. Cleanup errors are only logged and never change the
                // returned code.
                if (m_ErrorInfo.m_nErrorCode != VM_ERROR_CODE.VM_ERROR_SUCCESS)
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(newVmId))
                        {
                            if (req.isFreeESXi)
                            {
                                freeEsxi.UnregisterVm(newVmId);
                            }
                            else
                            {
                                // Non-free hosts need a managed object reference, so one is built
                                // from the saved id with type "VirtualMachine".
                                esxi.UnregisterVM(new ManagedObjectReference() { Value = newVmId.ToString(), type = "VirtualMachine" });
                            }
                        }
                        if (!string.IsNullOrEmpty(clearEntity.DiskSaveDirectory1))
                        {
                            if (req.isFreeESXi)
                            {
                                freeEsxi.DeleteFoler(clearEntity.DiskSaveDirectory1);
                            }
                            else
                            {
                                esxi.DeleteFileOrFolder(clearEntity.DiskSaveDirectory1);
                            }
                        }
                        if (!string.IsNullOrEmpty(clearEntity.DiskSaveDirectory) && Directory.Exists(clearEntity.DiskSaveDirectory))
                        {
                            Directory.Delete(clearEntity.DiskSaveDirectory, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        CLog.WriteLine("clear data failed:" + ex.Message);
                    }
                }
            }
        }



        /// <summary>
        /// Moves the new config and nvram from the VM's folder on the NFS datastore into its home
        /// folder on the other datastore (targetEsxiPath). Each file is copied first, and the
        /// source is deleted only after a successful copy. A non-ASCII nvram path is first renamed
        /// to "&lt;vm&gt;.nvram", and the local .vmx is updated to match. Returns 0 or an error
        /// code also held in m_ErrorInfo.
        /// </summary>
        private int UploadConfigAndNvram(InstantRequest req, string dsName, string destEsxiPath,
                                         string targetName, string newVmName, string targetEsxiPath, string oldVmNvramPath)
        {
            string dspath = "";

            string newNvramName = "";
            CLog.WriteLine("nv:" + oldVmNvramPath);
            if (!string.IsNullOrEmpty(oldVmNvramPath))
                newNvramName = oldVmNvramPath.Substring(oldVmNvramPath.LastIndexOf(Path.DirectorySeparatorChar) + 1);
            if (!string.IsNullOrEmpty(oldVmNvramPath) && ContainNonAscII(oldVmNvramPath))
            {
                newNvramName = newVmName + ".nvram";
                string dir = oldVmNvramPath.Substring(0, oldVmNvramPath.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                CLog.WriteLine("newramName:" + newNvramName);
                try
                {
                    File.Move(oldVmNvramPath, dir + newNvramName);
                    // The whole .vmx is read before being overwritten. Every line starting with
                    // "nvram =" or "nvram=" becomes, for example, nvram = "web.nvram", and all
                    // other lines are kept.
                    var abc = File.ReadAllLines(dir + newVmName + ".vmx");
                    StreamWriter bcd = new StreamWriter(dir + newVmName + ".vmx");
                    foreach (var item in abc)
                    {
                        if (item.StartsWith("nvram =") || item.StartsWith("nvram="))
                            bcd.WriteLine("nvram = \"" + newNvramName + "\"");
                        else
                            bcd.WriteLine(item);
                    }
                    bcd.Close();
                }
                catch (Exception ex)
                {
                    m_ErrorInfo.SetErrorInfo(4269, ex.HResult, "rename nvram file error:" + ex.Message);
                    CLog.WriteLine(m_ErrorInfo.m_strErrorInfo, LogLevel.LOG_LVL_ERROR);
                    return m_ErrorInfo.m_nErrorCode;
                }
            }
            // Free hosts address files by storage path plus folder. The API branch below uses the
            // "[ds] folder/file" form built from dsName.
            if (req.isFreeESXi)
            {
                dspath = freeEsxi.CopyFileBetweenDatastore(destEsxiPath + "/" + targetName + "/" + newVmName + ".vmx", targetEsxiPath + "/" + newVmName + ".vmx");
                if (!string.IsNullOrEmpty(dspath))
                {
                    m_ErrorInfo.SetErrorInfo(4269, 0, "upload ins cfg file error:" + dspath);
                    CLog.WriteLine(m_ErrorInfo.m_strErrorInfo, LogLevel.LOG_LVL_ERROR);
                    return m_ErrorInfo.m_nErrorCode;
                }
                freeEsxi.DeleteFoler(destEsxiPath + "/" + targetName + "/" + newVmName + ".vmx");
                if (!string.IsNullOrEmpty(newNvramName))
                {
                    dspath = freeEsxi.CopyFileBetweenDatastore(destEsxiPath + "/" + targetName + "/" + newNvramName, targetEsxiPath + "/" + newNvramName);
                    if (!string.IsNullOrEmpty(dspath))
                    {
                        m_ErrorInfo.SetErrorInfo(4269, 0, "upload nvram file error:" + dspath);
                        CLog.WriteLine(m_ErrorInfo.m_strErrorInfo, LogLevel.LOG_LVL_ERROR);
                        return m_ErrorInfo.m_nErrorCode;
                    }
                    freeEsxi.DeleteFoler(destEsxiPath + "/" + targetName + "/" + newNvramName);
                }
            }
            else
            {
                // Exceptions from the copy become error text, so they follow the same failure path
                // as a returned error.
                try
                {
                    dspath = esxi.CopyFileBetweenDatastore("[" + dsName + "] " + targetName + "/" + newVmName + ".vmx", targetEsxiPath + "/" + newVmName + ".vmx");
                }
                catch (Exception ex)
                {
                    dspath = ex.Message;
                }
                if (!string.IsNullOrEmpty(dspath))
                {
                    m_ErrorInfo.SetErrorInfo(4269, 0, "upload ins cfg file error:" + dspath);
                    CLog.WriteLine(m_ErrorInfo.m_strErrorInfo, LogLevel.LOG_LVL_ERROR);
                    return m_ErrorInfo.m_nErrorCode;
                }
                esxi.DeleteFileOrFolder("[" + dsName + "] " + targetName + "/" + newVmName + ".vmx");

                // Without an nvram file, dspath is still empty from the successful config copy, so
                // the check below passes.
                try
                {
                    if (!string.IsNullOrEmpty(newNvramName))
                    {
                        dspath = esxi.CopyFileBetweenDatastore("[" + dsName + "] " + targetName + "/" + newNvramName, targetEsxiPath + "/" + newNvramName);
                    }
                }
                catch (Exception ex)
                {
                    dspath = ex.Message;
                }
                if (!string.IsNullOrEmpty(dspath))
                {
                    m_ErrorInfo.SetErrorInfo(4269, 0, "upload nvram file error:" + dspath);
                    CLog.WriteLine(m_ErrorInfo.m_strErrorInfo, LogLevel.LOG_LVL_ERROR);
                    return m_ErrorInfo.m_nErrorCode;
                }
                if (!string.IsNullOrEmpty(newNvramName))
                    esxi.DeleteFileOrFolder("[" + dsName + "] " + targetName + "/" + newNvramName);
            }
            return VM_ERROR_CODE.VM_ERROR_SUCCESS;
        }

        /// <summary>
        /// Picks the first datastore that is neither iSCSI nor NAS. If that one is disabled, it
        /// takes the first enabled datastore of the same kind. The VM folder is then created there.
        /// targerDir returns the requested name unchanged; targetEsxiPath and targetDsName describe
        /// the folder created.
        /// </summary>
        private int CreateTargetDiretory(List<CvDatastore> dsList, string strNewVmName, out string targerDir, out string targetEsxiPath, out string targetDsName)
        {
            targetEsxiPath = "";
            targerDir = strNewVmName;
            targetDsName = "";
            //for specific path。
            var testds = dsList.Find(d => !d.m_isISCSI && !d.m_isNas);
            if (testds == null)
            {
                m_ErrorInfo.SetErrorInfo(4221, 0, "Specification migrage path does not exists.");
                return m_ErrorInfo.m_nErrorCode;
            }
            if (!testds.Enabled)
            {
                CLog.WriteLine("first DS cannot access.");
                testds = dsList.Find(d => !d.m_isISCSI && !d.m_isNas && d.Enabled);
                if (testds == null)
                {
                    m_ErrorInfo.SetErrorInfo(4221, 0, "Unable to find a suitable data store for storing configurations and snapshots.");
                    return m_ErrorInfo.m_nErrorCode;
                }
            }
            targetDsName = testds.m_strDevName;

            string modiName = strNewVmName;
            if (esxi.m_bFree)
                modiName = modiName.Replace("(", "_").Replace(")", "_").Replace("[", "_").Replace("]", "_");
            var targetEsxiPathBase = strNewVmName;
            CLog.WriteLine("test:crf");
            var status = testds.CreateFolder(modiName, out targetEsxiPathBase, esxi.m_bFree, "dortavikInstantRecovery");
            // status is the created folder's path inside the datastore, or text starting with
            // "Error:".
            if (status.StartsWith("Error:"))
            {
                m_ErrorInfo.SetErrorInfo(4233, 0, status);
                return m_ErrorInfo.m_nErrorCode;
            }
            // API hosts get the "[ds] folder" form. Free hosts get the storage path plus "/" plus
            // folder instead, and that folder is created again through freeEsxi.
            targetEsxiPath = "[" + testds.m_strDevName + "] " + status;

            if (esxi.m_bFree)
            {
                targetEsxiPath = testds.m_strStoragePath + "/" + status;
                string resErr = freeEsxi.CreateFolder(targetEsxiPath);
                if (!string.IsNullOrEmpty(resErr))
                {
                    m_ErrorInfo.SetErrorInfo(4233, 0, resErr);
                    return m_ErrorInfo.m_nErrorCode;
                }
            }
            return 0;
        }

    }
}
