/*
 * Handles the host-side setup and teardown for instant recovery of a virtual machine, with each
 * step choosing between a free standalone ESXi helper (freeEsxi) and the vSphere API wrapper
 * (esxi). A restore picks a unique local folder and a target datastore folder, uploads the .vmx
 * and nvram files, registers the VM and returns its id, while every mounted disk is recorded in a
 * text file under the application's Data folder. ClearInstant undoes a restore from the same
 * clearEntity paths that GetRestoreDir fills in. UnresgisterVM and DeleteVM power a VM off first
 * and return its folder and first disk path. Failures are reported through m_ErrorInfo and error
 * codes rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using Vim25Api;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Linq;
using System.Text.RegularExpressions;

namespace VMM65
{
    public partial class VhdOperater
    {
        #region instant recovery

        /// <summary>
        /// Tears down an instant recovery in order: unmount the VHD, delete the local mount point,
        /// unregister the VM, delete the datastore and local save folders, then remove the NFS
        /// datastore. Each step has its own try/catch, so a failure is only logged and the later
        /// steps still run; nothing is returned to the caller.
        /// </summary>
        private void ClearInstant(IntPtr mountHandle, String lastVer, String mountPoint, String vmid, String dsName, String mountDir)
        {
            // Unmount is skipped when no version path was given; its result code in ret is not
            // checked.
            if (!String.IsNullOrEmpty(lastVer))
            {
                int ret = 0;
                VMCommon.VHDHelper.Unmount(lastVer, ref ret);
            }
            try
            {
                if (System.IO.Directory.Exists(mountPoint)) System.IO.Directory.Delete(mountPoint, true);
            }
            catch (Exception ex)
            {
                CLog.WriteLine("remove mount point failed:" + ex.Message);
            }
            try
            {
                // An empty vmid means no VM was registered, so there is nothing to unregister.
                if (!String.IsNullOrEmpty(vmid))
                {
                    
                    if (esxi.isFree())
                        freeEsxi.UnregisterVm(vmid);
                    else
                        esxi.UnregisterVM(new ManagedObjectReference { Value = vmid.ToString(), type = "VirtualMachine" });
                }
            }
            catch (Exception ex)
            {
                CLog.WriteLine("clear data failed:unreg err:" + ex.Message);
            }
            
            try
            {
                // DiskSaveDirectory1 is a path on the host datastore, deleted through the host
                // API, while DiskSaveDirectory (set by GetRestoreDir) is a local folder deleted
                // with System.IO.
                if (!String.IsNullOrEmpty(clearEntity.DiskSaveDirectory1))
                {
                    if (esxi.isFree())
                        freeEsxi.DeleteFoler(clearEntity.DiskSaveDirectory1);
                    else
                        esxi.DeleteFileOrFolder(clearEntity.DiskSaveDirectory1);
                }
                if (!String.IsNullOrEmpty(clearEntity.DiskSaveDirectory) && System.IO.Directory.Exists(clearEntity.DiskSaveDirectory))
                {
                    System.IO.Directory.Delete(clearEntity.DiskSaveDirectory, true);
                }
            }
            catch (Exception ex)
            {
                CLog.WriteLine("clear data failed:remove folder err:" + ex.Message);
            }
            try
            {
                string strErrmsg = "";
                if (esxi.m_bFree)
                {
                    strErrmsg = freeEsxi.UnmountNfsDatastore(dsName);
                    freeEsxi.RefreshVMFS();
                }
                else
                {
                    // On a managed host the datastore must be looked up by name to get its managed
                    // object reference; if it is missing, the message is logged as an unmount
                    // failure.
                    CvDatastore ds = esxi.FindDiskDatastore(dsName);
                    if (ds != null)
                    {
                        strErrmsg = esxi.RemoveNfsDatastore(ds.m_datastoreMor);
                        esxi.RefreshVMFS();
                    }
                    else
                    {
                        strErrmsg = "ds:" + dsName + " not found in ds list.";
                    }
                }
                // Both branches report failure as a non-empty string, so an empty strErrmsg means
                // the datastore was removed.
                if (!String.IsNullOrEmpty(strErrmsg))
                {
                    CLog.WriteLine("    unmount datastore failed." + strErrmsg);
                }
                else
                {
                    CLog.WriteLine("    unmount datastore ok.");
                }
            }
            catch (Exception ex)
            {
                CLog.WriteLine("clear data failed:remove ds err:" + ex.Message);
            }
        }

        /// <summary>
        /// Appends one record per mount to Data\insMnt.txt in the form
        /// version;mountDir;storagePath;encryptedAccount, where the user and password are joined by
        /// ";" and encrypted together with desKey/desIV so the record keeps four fields. The file
        /// and folder are created on first use; errors are logged, not thrown.
        /// </summary>
        private void WriteMountDb(String lastVer, String mountDir, String storagePath, String storageUser, String storagePass)
        {
            try
            {
                // lockDb serialises this append with RemoveMountDb's read-and-rewrite, so a record
                // cannot be lost between the read and the rewrite.
                lock (lockDb)
                {
                    string dbDir = AppDomain.CurrentDomain.BaseDirectory + "Data";
                    if (!System.IO.Directory.Exists(dbDir))
                        System.IO.Directory.CreateDirectory(dbDir);
                    System.IO.StreamWriter sw = new System.IO.StreamWriter(dbDir + "\\insMnt.txt", true);
                    string strAccount = storageUser + ";" + storagePass;
                    string passEn = VMCommon.PwdHelper.EncryptString(strAccount, desKey, desIV);
                    sw.WriteLine(lastVer + ";" + mountDir + ";" + storagePath + ";" + passEn);
                    sw.Close();
                }

            }
            catch (Exception ex)
            {
                CLog.WriteLine("write mnt db failed:" + ex.Message);
            }
        }

        /// <summary>
        /// Rewrites Data\insMnt.txt without the records whose first field matches pa, ignoring a
        /// ".vhdx" suffix on either side. For example pa "D:\a.vhdx" removes a record starting
        /// "D:\a" and one starting "D:\a.vhdx". A missing Data folder returns quietly; a missing
        /// file makes ReadAllLines throw, which is only logged.
        /// </summary>
        private void RemoveMountDb(String pa)
        {
            try
            {
                lock (lockDb)
                {
                    string dbDir = AppDomain.CurrentDomain.BaseDirectory + "Data";
                    if (!System.IO.Directory.Exists(dbDir))
                        return;
                    string[] lines = System.IO.File.ReadAllLines(dbDir + "\\insMnt.txt");
                    // The file is truncated only after all lines are read into memory; kept lines
                    // are written back unchanged.
                    System.IO.StreamWriter sw = new System.IO.StreamWriter(dbDir + "\\insMnt.txt", false);
                    foreach (string line in lines)
                    {
                        string[] ss = line.Split(';');
                        if (ss[0] == pa || (ss[0] + ".vhdx") == pa || ss[0] == pa + ".vhdx")
                        {
                            continue;
                        }
                        sw.WriteLine(line);
                    }
                    sw.Close();
                }

            }
            catch (Exception ex)
            {
                CLog.WriteLine("write mnt db failed:" + ex.Message);
            }
        }

        /// <summary>
        /// Copies the recovered .vmx, and the nvram file if one is named, from the intermediate
        /// folder into destEsxiPath. It returns ErrorCode.eSucceed, or 4269 with m_ErrorInfo
        /// filled. nvramName is a local path; only its file name is used on the datastore.
        /// </summary>
        int UploadConfigAndNvram(InstantRequest req, string dsName, string targetEsxiPath, string midTargetPath, string cfgName, string destEsxiPath,
            string nvramName)
        {
            string retErr = "";
            string destNvramName = "";
            CLog.WriteLine("nv:" + nvramName);
            // Takes the text after the last directory separator, e.g. "C:\r\vm1\vm1.nvram" gives
            // "vm1.nvram".
            if (!String.IsNullOrEmpty(nvramName))
                destNvramName = nvramName.Substring(nvramName.LastIndexOf(Path.DirectorySeparatorChar) + 1);
            // If any character of the local nvram path is non-ASCII, the file is renamed to
            // cfgName + ".nvram" beside the .vmx, and the .vmx's nvram line is rewritten to point
            // at the new name, so both files are uploaded under ASCII names.
            if (!String.IsNullOrEmpty(nvramName) && ContainNonAscII(nvramName))
            {
                destNvramName = cfgName + ".nvram";
                string path = nvramName.Substring(0, nvramName.LastIndexOf("\\") + 1);
                CLog.WriteLine("newramName:" + destNvramName);
                try
                {
                    System.IO.File.Move(nvramName, path + destNvramName);
                    // The .vmx is read fully before the StreamWriter truncates it. Only lines
                    // starting "nvram =" or "nvram=" are replaced; all others are copied as they
                    // are.
                    string[] vmxlines = System.IO.File.ReadAllLines(path + cfgName + ".vmx");
                    System.IO.StreamWriter sw = new System.IO.StreamWriter(path + cfgName + ".vmx");
                    foreach (string line in vmxlines)
                    {
                        if (line.StartsWith("nvram =") || line.StartsWith("nvram="))
                            sw.WriteLine("nvram = \"" + destNvramName + "\"");
                        else
                            sw.WriteLine(line);
                    }
                    sw.Close();
                }
                catch (Exception ex)
                {
                    m_ErrorInfo.SetErrorInfo(4269, ex.HResult, "[Vhd:ins.UploadConfigAndNvram] rename nvram file error:" + ex.Message);
                    CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                    return m_ErrorInfo.m_nErrorCode;
                }
            }

            int retrytime = 0;

            // A free host copies through the helper using the plain storage path built by
            // CreateTargetDiretory; there is no retry on this path.
            if (req.isFreeESXi)
            {
                retErr = freeEsxi.CopyFileBetweenDatastore(targetEsxiPath + "/" + midTargetPath + "/" + cfgName + ".vmx", destEsxiPath + "/" + cfgName + ".vmx");
                if (!String.IsNullOrEmpty(retErr))
                {
                    m_ErrorInfo.SetErrorInfo(4269, 0, "[Vhd:ins.UploadConfigAndNvram][free] upload ins cfg file error:" + retErr);
                    CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                    return m_ErrorInfo.m_nErrorCode;
                }
                if (!String.IsNullOrEmpty(destNvramName))
                {
                    retErr = freeEsxi.CopyFileBetweenDatastore(targetEsxiPath + "/" + midTargetPath + "/" + destNvramName, destEsxiPath + "/" + destNvramName);
                    if (!String.IsNullOrEmpty(retErr))
                    {
                        m_ErrorInfo.SetErrorInfo(4269, 0, "[Vhd:ins.UploadConfigAndNvram][free] upload nvram file error:" + retErr);
                        CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                        return m_ErrorInfo.m_nErrorCode;
                    }
                }
            }
            else
            {
                // The managed path makes up to six copy attempts (retrytime 0 to 5). After each
                // failure it refreshes the datastore directory listing and waits one second. The
                // sixth failure raises retrytime to 6 and returns 4269, so there are five waits in
                // all.
                while (retrytime <= 5)
                {
                    try
                    {
                        // The source uses the "[datastore] folder/file" form that vSphere
                        // datastore paths take.
                        retErr = esxi.CopyFileBetweenDatastore("[" + dsName + "] " + midTargetPath + "/" + cfgName + ".vmx", destEsxiPath + "/" + cfgName + ".vmx");
                    }
                    catch (Exception thEx)
                    {
                        retErr = thEx.Message;
                    }

                    if (String.IsNullOrEmpty(retErr))
                    {
                        break;
                    }
                    retrytime++;
                    esxi.RefreshDataStoreDirectory(dsName, midTargetPath);
                    if (retrytime > 5)
                    {
                        m_ErrorInfo.SetErrorInfo(4269, 0, "[Vhd:ins.UploadConfigAndNvram] upload ins cfg file failed:" + retErr);
                        CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                        return m_ErrorInfo.m_nErrorCode;
                    }
                    Thread.Sleep(1000);
                }

                try
                {
                    // The nvram copy runs once with no retry. With no nvram name, retErr is still
                    // empty from the successful .vmx copy, so the check below passes.
                    if (!String.IsNullOrEmpty(destNvramName))
                    {
                        retErr = esxi.CopyFileBetweenDatastore("[" + dsName + "] " + midTargetPath + "/" + destNvramName, destEsxiPath + "/" + destNvramName);
                    }
                }
                catch (Exception thEx)
                {
                    retErr = thEx.Message;
                }

                if (!String.IsNullOrEmpty(retErr))
                {
                    m_ErrorInfo.SetErrorInfo(4269, 0, "[Vhd:ins.UploadConfigAndNvram] upload nvram file failed:" + retErr);
                    CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                    return m_ErrorInfo.m_nErrorCode;
                }
            }
            return ErrorCode.eSucceed;
        }

        /// <summary>
        /// </summary>
        /// <param name="targetDsName">不带方括号</param>
        int CreateTargetDiretory(List<CvDatastore> dsList, String strNewVmName, out string targerDir, out string targetEsxiPath, out string targetDsName)
        {
            targetEsxiPath = "";
            targerDir = strNewVmName;
            targetDsName = "";
            CvDatastore firstDataStore = dsList.Find(n => (!n.m_isISCSI && !n.m_isNas));
            if (firstDataStore == null)
            {
                m_ErrorInfo.SetErrorInfo(4221, 0, "[Vhd:ins.CreateTargetDiretory.1] Specification restore path does not exists.");
                return m_ErrorInfo.m_nErrorCode;
            }
            // The first matching datastore is kept even if a later one is enabled; the search is
            // repeated with Enabled only when that first one is not usable.
            if (!firstDataStore.Enabled)
            {
                CLog.WriteLine("first DS cannot access.");
                firstDataStore = dsList.Find(n => (!n.m_isISCSI && !n.m_isNas && n.Enabled));
                if (firstDataStore == null)
                {
                    m_ErrorInfo.SetErrorInfo(4221, 0, "[Vhd:ins.CreateTargetDiretory.2] Unable to find a suitable data store for instant recovery.");
                    return m_ErrorInfo.m_nErrorCode;
                }

            }


            targetDsName = firstDataStore.m_strDevName;

            string dirName = strNewVmName;
            // On a free host, round and square brackets become underscores, e.g. "vm(1)" becomes
            // "vm_1_".
            if (esxi.m_bFree)
                dirName = dirName.Replace("(", "_").Replace(")", "_").Replace("[", "_").Replace("]", "_");

            string retDir = strNewVmName;
            CLog.WriteLine("test:crf");
            // CreateFolder's return value is either a string starting "Error:" or the folder name
            // actually used. That return value, not the retDir out value, is what goes into
            // targetEsxiPath.
            string retErr = firstDataStore.CreateFolder(dirName, out retDir, esxi.m_bFree, "dortavikInstantRecovery");
            if (retErr.StartsWith("Error:"))
            {
                m_ErrorInfo.SetErrorInfo(4233, 0, "[Vhd:ins.CreateTargetDiretory.3]" + retErr);
                return m_ErrorInfo.m_nErrorCode;
            }
            
            targetEsxiPath = "[" + firstDataStore.m_strDevName + "] " + retErr;
            // The free host needs the plain storage path and the folder created through the helper
            // as well; an empty return string means success.
            if (esxi.m_bFree)
            {
                targetEsxiPath = firstDataStore.m_strStoragePath + "/" + retErr;
                string strCreateRet = freeEsxi.CreateFolder(targetEsxiPath);
                if (!String.IsNullOrEmpty(strCreateRet))
                {
                    m_ErrorInfo.SetErrorInfo(4233, 0, "[Vhd:ins.CreateTargetDiretory.4]" + strCreateRet);
                    return m_ErrorInfo.m_nErrorCode;
                }
            }

            return ErrorCode.eSucceed;
        }

        /// <summary>
        /// Writes the instant VM record through InstantVM.SaveInstantRecoveryHistory with its
        /// second argument set to true. Any exception is only logged, so a history failure never
        /// aborts the recovery.
        /// </summary>
        private void SaveInstantRecoveryHistory(GARVEVAN.SshIns.InstantVM insVM)
        {
            try
            {
                GARVEVAN.SshIns.InstantVM.SaveInstantRecoveryHistory(insVM, true);
            }
            catch (Exception ex)
            {
                CLog.WriteLine("Save instant record to db failed:" + ex.Message);
            }
        }

        #endregion

        /// <summary>
        /// Powers off and unregisters a VM found by name and id, leaving its files on the
        /// datastore. It returns (code, folder, first disk path): eSucceed, 4219 if power-off
        /// fails, or 4281 with the exception message in the second item.
        /// </summary>
        public Tuple<int, string, string> UnresgisterVM(bool isFreeESXI, string strName, string vmId)
        {
            string dir = "";
            string dirdisk = "";
            try
            {
                Tuple<string, CVirtualMachine> t = esxi.GetSpecificVirtualMachine(0, strName, vmId);
                // A non-empty first item from the lookup is taken to mean there is no matching VM,
                // and that counts as success with empty paths.
                if (!String.IsNullOrEmpty(t.Item1))
                    return new Tuple<int, string, string>(ErrorCode.eSucceed, "", "");
                CVirtualMachine matchVM = t.Item2;

                var unregdiskList = matchVM.GetCurentDiskNames(null);
                // Only the first current disk's path is returned; it is empty when the VM has no
                // disks.
                dirdisk = unregdiskList.Count() > 0 ? unregdiskList[0].DiskPath : "";
                if (matchVM.m_strVmFile.Length > 0)
                {
                    // The folder is the .vmx path up to its last "/", e.g. "[ds1] vm1/vm1.vmx"
                    // gives "[ds1] vm1".
                    dir = matchVM.m_strVmFile.Substring(0, matchVM.m_strVmFile.LastIndexOf("/"));
                }
                CLog.WriteLine("Esxi is Free?" + (isFreeESXI ? "true" : "false"));
                CLog.WriteLine("vmm65 ver:" + codeVer);
                if (isFreeESXI)
                {
                    // On a free host, power-off must report error code 0 before unregistering; the
                    // unregister result itself is not checked.
                    CErrorInfo ret = freeEsxi.PowerOffVM(vmId, strName);
                    if (ret.GetErrorCode() == 0)
                    {
                        freeEsxi.UnregisterVm(vmId);
                    }
                    else
                    {
                        CLog.WriteLine("unreg:poweroffVmFailed" + ret.m_strErrorInfo);
                        return new Tuple<int, string, string>(4219, dir, dirdisk);
                    }
                }
                else
                {
                    if (matchVM.PowerOffVm(true))
                    {
                        esxi.UnregisterVM(matchVM);
                    }
                    else
                    {
                        CLog.WriteLine("[Vhd:Unregister] unreg:poweroffVmFailed.");
                        return new Tuple<int, string, string>(4219, dir, dirdisk);
                    }

                }
            }
            catch (Exception ex)
            {
                CLog.WriteLine(String.Format("Un resgister vm ,code:{0},err:{1}", ex.GetType(), ex.Message));
                return new Tuple<int, string, string>(4281, ex.Message, "");
            }

            return new Tuple<int, string, string>(ErrorCode.eSucceed, dir, dirdisk);
        }

        /// <summary>
        /// Works like UnresgisterVM but removes the VM and its files from the host after power-off.
        /// It returns 4281 if removal fails, 4219 if power-off fails, and eSucceed with the folder
        /// and first disk path otherwise.
        /// </summary>
        public Tuple<int, string, string> DeleteVM(bool isFreeESXI, string strName, string vmId)
        {
            string dir = "";
            string dirdisk = "";
            try
            {
                Tuple<string, CVirtualMachine> t = esxi.GetSpecificVirtualMachine(0, strName, vmId);
                if (!String.IsNullOrEmpty(t.Item1))
                    return new Tuple<int, string, string>(ErrorCode.eSucceed, "", "");
                CVirtualMachine matchVM = t.Item2;

                var delDiskList = matchVM.GetCurentDiskNames(null);
                dirdisk = delDiskList.Count() > 0 ? delDiskList[0].DiskPath : "";
                if (matchVM.m_strVmFile.Length > 0)
                {
                    dir = matchVM.m_strVmFile.Substring(0, matchVM.m_strVmFile.LastIndexOf("/"));
                }
                CLog.WriteLine("Esxi is Free?" + (isFreeESXI ? "true" : "false"));
                if (isFreeESXI)
                {
                    CErrorInfo ret = freeEsxi.PowerOffVM(vmId, strName);
                    if (ret.GetErrorCode() != 0)
                    {
                        CLog.WriteLine("delVm:poweroffVmFailed" + ret.m_strErrorInfo);
                        return new Tuple<int, string, string>(4219, dir, dirdisk);
                    }

                    // The free helper is given the esxi wrapper and the VM's managed object
                    // reference to perform the removal.
                    ret = freeEsxi.RemoveVirtualMachine(esxi, matchVM.GetMor());

                    if (ret.GetErrorCode() != 0)
                    {
                        CLog.WriteLine("delVm:removeVMFailed" + ret.m_strErrorInfo);
                        return new Tuple<int, string, string>(4281, dir, dirdisk);
                    }
                }
                else
                {
                    if (matchVM.PowerOffVm(true))
                    {
                        // esxi.DeleteVM reports failure as a non-empty string, not an exception.
                        string strErr = esxi.DeleteVM(matchVM);
                        if (!String.IsNullOrEmpty(strErr))
                        {
                            CLog.WriteLine("delVm:removeVmFailed." + strErr);
                            return new Tuple<int, string, string>(4281, dir, dirdisk);
                        }
                    }
                    else
                    {
                        CLog.WriteLine("[Vhd:DeleteVM] delVm:poweroffVmFailed");
                        return new Tuple<int, string, string>(4219, dir, dirdisk);
                    }

                }
            }
            catch (Exception ex)
            {
                CLog.WriteLine(String.Format("Un resgister vm ,code:{0},err:{1}", ex.GetType(), ex.Message));
                return new Tuple<int, string, string>(4281, ex.Message, "");
            }
            return new Tuple<int, string, string>(ErrorCode.eSucceed, dir, dirdisk);
        }

        /// <summary>
        /// True if any character is above U+007F: "vm1" gives false, "vmé" gives true. Used to
        /// decide when file and folder names must be replaced with ASCII ones.
        /// </summary>
        bool ContainNonAscII(string ch)
        {
            return Regex.IsMatch(ch, @"[^\u0000-\u007F]");
        }

        /// <summary>
        /// Creates a uniquely named local folder under insDir for the restored disks and records it
        /// in clearEntity.DiskSaveDirectory so ClearInstant can delete it. It returns the folder
        /// name on success. On failure it returns the exception text and sets error 4233, so
        /// callers must check m_ErrorInfo to tell the two cases apart.
        /// </summary>
        private string GetRestoreDir(string insDir, String newVmName)
        {
            string retDir;
            try
            {
                CLog.WriteLine("begin test restore dir weath valid:" + insDir + "\\" + newVmName);
                retDir = newVmName;
                // The shared InstantOperater.lockDir covers both the existence check and the
                // creation, so concurrent restores cannot pick the same name.
                lock (InstantOperater.lockDir)
                {
                    List<string> dirs = System.IO.Directory.GetDirectories(insDir).ToList();
                    // A non-ASCII VM name is replaced by a fixed ASCII folder name before
                    // uniqueness is checked.
                    if (ContainNonAscII(newVmName))
                    {
                        newVmName = "dortavikInstantRecovery";
                        CLog.WriteLine("new vm name contain non-ASCII charactor,dir name change to :" + newVmName);
                    }
                    string vn = newVmName.ToLower();
                    retDir = newVmName;
                    // A name counts as taken when any existing subfolder path ends with it,
                    // ignoring case, so "myweb" also blocks "web".
                    string exDir = dirs.Find(dr => dr.ToLower().EndsWith(vn));
                    if (exDir != null)
                    {
                        // Suffixes 1 to 999 are tried in order. If "web" and "web1" exist, "web2"
                        // is chosen; if all are taken, retDir stays the unsuffixed name.
                        for (int i = 1; i < 1000; i++)
                        {
                            vn = newVmName + i.ToString();
                            exDir = dirs.Find(dr => dr.ToLower().EndsWith(vn.ToLower()));
                            if (exDir == null)
                            {
                                retDir = vn;
                                break;
                            }
                        }
                    }

                    string sp = Path.DirectorySeparatorChar.ToString();
                    string newSaveDir = insDir + sp + retDir;
                    try
                    {
                        CLog.WriteLine("begin create restore dir:" + newSaveDir);
                        System.IO.Directory.CreateDirectory(insDir + sp + retDir);
                        clearEntity.DiskSaveDirectory = newSaveDir;
                    }
                    catch (Exception ex)
                    {
                        m_ErrorInfo.SetErrorInfo(4233, 0, ex.Message);
                        CLog.WriteLine("[Vhd:ins] create resotre dir failed:" + ex.Message);
                        return ex.Message;
                    }
                }
                return retDir;
            }
            catch(Exception thEx)
            {
                m_ErrorInfo.SetErrorInfo(4233, thEx.HResult, "test restore dir failed: " + thEx.Message);
                CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                return thEx.Message;
            }
            
        }

        /// <summary>
        /// Registers the VM described by cfgPath and returns (success, vm id as text). On failure
        /// the second item is "0" or the error text, and m_ErrorInfo carries the details. A free
        /// host registers directly and returns the helper's numeric id. Otherwise registration goes
        /// through FastRecoveryVmRegistration, after which a standalone host reads the id and
        /// vCenter looks it up by name.
        /// </summary>
        private Tuple<bool, string> RegisterVM(string cfgPath, string vmName, CvExsi cvExsi, FreeEsxiHelper esxiHelper, bool isVCenter = false)
        {

            int retVmId = 0;
            string retErr = "";
            // Frame 0 of a StackTrace that skips one frame is the caller, so error messages are
            // tagged with the calling method's name.
            String methodName = new StackTrace(1).GetFrame(0).GetMethod().Name;

            if (cvExsi.m_bFree)
            {
                retVmId = esxiHelper.RegisterVm(cfgPath);
                // An id of zero or less is failure. The helper is expected to have set
                // m_ErrorInfo, so only the prefix is added here.
                if (retVmId <= 0)
                {
                    m_ErrorInfo.m_strErrorInfo = "[Vhd:" + methodName + ".RegVM.1] " + m_ErrorInfo.m_strErrorInfo;
                    return new Tuple<bool, string>(false, "0");
                }
            }
            else
            {
                // Passes three delegates: a plain registration, a resolver for host placement from
                // the service and host reference, and a registration with that placement. A
                // non-empty result string is treated as failure.
                retErr = FastRecoveryVmRegistration.RegisterInitial(
                    isVCenter,
                    () => cvExsi.RegisterVmByConfigFile(cfgPath, vmName),
                    () => VsphereHostPlacementResolver.Resolve(cvExsi.GetService(), cvExsi.GetHostMoref()),
                    placement => cvExsi.RegisterVmByConfigFile(cfgPath, vmName, placement));


                if (!String.IsNullOrEmpty(retErr))
                {
                    m_ErrorInfo.SetErrorInfo(4275, 0, "[Vhd:" + methodName + ".RegVM.2] register vm failed first:" + retErr);
                    CLog.WriteLine(m_ErrorInfo.GetErrorInfo());
                    return new Tuple<bool, string>(false, m_ErrorInfo.GetErrorInfo());
                }
                if (!isVCenter)
                {

                    // On a standalone host the config file is registered again. When that returns
                    // a message containing "already exists.." and a quote after the first
                    // character, the VM id is parsed from the message. Any other error fails with
                    // 4275.
                    retErr = cvExsi.RegisterVmByConfigFile(cfgPath, vmName);
                    if (!String.IsNullOrEmpty(retErr))
                    {
                        if (retErr.IndexOf("already exists..") > 0 && retErr.IndexOf("'") > 0)
                        {
                            try
                            {
                                retVmId = GARVEVAN.SshIns.InstantHelper.GetVmIDByRegister(retErr);
                            }
                            catch (Exception ex)
                            {
                                m_ErrorInfo.SetErrorInfo(4275, 0, "[Vhd:" + methodName + ".RegVM.3] register dest vm failed: get vmid error:" + ex.Message);
                                CLog.WriteLine(m_ErrorInfo.GetErrorInfo());
                                return new Tuple<bool, string>(false, "0");
                            }
                        }
                        else
                        {

                            CLog.WriteLine("register dest vm failed:" + retErr);
                            m_ErrorInfo.SetErrorInfo(4275, 0, "[Vhd:" + methodName + ".RegVM.4] " + retErr);
                            return new Tuple<bool, string>(false, "0");
                        }
                    }
                    // retVmId stays 0 when the second registration returns no error, so "0" can be
                    // returned with success true here.
                    return new Tuple<bool, string>(true, retVmId.ToString());
                }
                else
                {
                    try
                    {
                        // Under vCenter the id comes from a lookup by VM name; an empty result or
                        // an exception fails with 4275 and "0".
                        string id = cvExsi.QueryVmIdByName(vmName, isVCenter);
                        if (!string.IsNullOrEmpty(id))
                            return new Tuple<bool, string>(true, id);
                        else
                        {
                            m_ErrorInfo.SetErrorInfo(4275, 0, "");
                            m_ErrorInfo.m_strErrorInfo = "[Vhd:" + methodName + ".RegVM.5] mode:center,register dest vm failed: can not query vmid  by reg vn name";
                            CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                        }
                    }
                    catch (Exception ex)
                    {
                        m_ErrorInfo.SetErrorInfo(4275, 0, "[Vhd:" + methodName + ".RegVM.6] " + ex.Message);
                        CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                    }
                    return new Tuple<bool, string>(false, "0");
                }
            }
            // Only the free-host branch reaches this return, carrying the id from RegisterVm.
            return new Tuple<bool, string>(true, retVmId.ToString());
        }
    }
}
