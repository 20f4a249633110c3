
/*
 * Handles the VM side of instant recovery. It powers off and then unregisters or deletes an
 * existing VM, picks and creates a unique restore directory, and registers a VM from its
 * configuration file. Free ESXi hosts go through `freeEsxi` or a `FreeEsxiHelper`, and other hosts
 * go through `esxi` or `CvExsi`. Results come back as tuples holding a status code or flag plus
 * paths, ids or error text. Failures are also logged and, in the restore-directory and
 * registration paths, written to `m_ErrorInfo`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace VMM65
{
    public partial class InstantOperater
    {
        /// <summary>
        /// Wraps the static history save so that a database failure is only logged and never
        /// reaches the recovery flow.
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

        /// <summary>
        /// Returns (code, VM directory, first disk path). A non-empty error from the lookup is
        /// reported as code 0 with empty paths, so a VM that cannot be found ends the call without
        /// any power-off or unregister step.
        /// </summary>
        public Tuple<int, string, string> UnresgisterVM(bool isFreeESXI, string strName, string vmId)
        {
            string vmPath = "";
            string vmdkPath = "";
            try
            {
                Tuple<string, CVirtualMachine> res = esxi.GetSpecificVirtualMachine(0, strName, vmId);
                if (!String.IsNullOrEmpty(res.Item1))
                {
                    return new Tuple<int, string, string>(0, "", "");
                }
                List<VmDiskDesc> desc = res.Item2.GetCurentDiskNames(null);
                // Only the first disk is reported; a VM with no disks yields an empty disk path.
                vmdkPath = desc.Count > 0 ? desc[0].DiskPath : "";
                if (res.Item2.m_strVmFile.Length > 0)
                {
                    // Keeps everything before the last '/', so "[ds] web/web.vmx" becomes "[ds]
                    // web". A file name without '/' makes `Substring` throw, and the catch below
                    // turns that into `ERR_UNREGISTER_VM_FAILED`.
                    vmPath = res.Item2.m_strVmFile.Substring(0, res.Item2.m_strVmFile.LastIndexOf("/"));
                }

                CLog.WriteLine("Esxi is Free?" + (isFreeESXI ? "true" : "false"));
                CLog.WriteLine("Vmm65:4.0");
                // On both branches the VM must be powered off before it is unregistered. A failed
                // power-off returns code 4219 and still passes back the paths found so far.
                if (isFreeESXI)
                {
                    CErrorInfo err = freeEsxi.PowerOffVM(vmId, strName);
                    if (err.GetErrorCode() == 0)
                    {
                        freeEsxi.UnregisterVm(vmId);
                    }
                    else
                    {
                        CLog.WriteLine("unreg:poweroffVmFailed" + err.m_strErrorInfo);
                        return new Tuple<int, string, string>(4219, vmPath, vmdkPath);
                    }
                }
                else
                {
                    if (res.Item2.PowerOffVm(true))
                    {
                        esxi.UnregisterVM(res.Item2);
                    }
                    else
                    {
                        CLog.WriteLine("unreg:poweroffVmFailed");
                        return new Tuple<int, string, string>(4219, vmPath, vmdkPath);
                    }
                }

            }
            catch (Exception ex)
            {
                CLog.WriteLine(string.Format("Un resgister vm ,code:{0},err:{1}", ex.GetType(), ex.Message));
                // In this failure result the second slot carries the exception message instead of
                // a directory path.
                return new Tuple<int, string, string>((int)EResumeErrorEncode.ERR_UNREGISTER_VM_FAILED, ex.Message, "");
            }
            return new Tuple<int, string, string>(0, vmPath, vmdkPath);
        }

        /// <summary>
        /// Follows the same lookup, path extraction and power-off order as `UnresgisterVM`, but
        /// removes the VM instead of only unregistering it. Each failing step returns at once with
        /// the paths already collected.
        /// </summary>
        public Tuple<int, string, string> DeleteVM(bool isFreeESXI, string strName, string vmId)
        {
            string vmPath = "";
            string vmdkPath = "";
            try
            {
                Tuple<string, CVirtualMachine> res = esxi.GetSpecificVirtualMachine(0, strName, vmId);
                if (!String.IsNullOrEmpty(res.Item1))
                {
                    return new Tuple<int, string, string>(0, "", "");
                }
                List<VmDiskDesc> desc = res.Item2.GetCurentDiskNames(null);
                vmdkPath = desc.Count > 0 ? desc[0].DiskPath : "";
                if (res.Item2.m_strVmFile.Length > 0)
                {
                    vmPath = res.Item2.m_strVmFile.Substring(0, res.Item2.m_strVmFile.LastIndexOf("/"));
                }

                CLog.WriteLine("Esxi is Free?" + (isFreeESXI ? "true" : "false"));
                if (isFreeESXI)
                {
                    CErrorInfo err = freeEsxi.PowerOffVM(vmId, strName);
                    if (err.GetErrorCode() != 0)
                    {
                        CLog.WriteLine("delVm:poweroffVmFailed" + err.m_strErrorInfo);
                        return new Tuple<int, string, string>(4219, vmPath, vmdkPath);
                    }
                    // Removal on a free host still uses the `esxi` connection and the managed
                    // object reference from the VM found by the earlier lookup.
                    err = freeEsxi.RemoveVirtualMachine(esxi, res.Item2.GetMor());
                    if (err.GetErrorCode() != 0)
                    {
                        CLog.WriteLine("delVm:removeVMFailed" + err.m_strErrorInfo);
                        return new Tuple<int, string, string>((int)EResumeErrorEncode.ERR_UNREGISTER_VM_FAILED, vmPath, vmdkPath);
                    }
                }
                else
                {
                    if (!res.Item2.PowerOffVm(true))
                    {
                        CLog.WriteLine("delVm:poweroffVmFailed");
                        return new Tuple<int, string, string>(4219, vmPath, vmdkPath);
                    }
                    // An empty string from `DeleteVM` means success; any text is treated as the
                    // failure reason.
                    string ret = esxi.DeleteVM(res.Item2);
                    if (!String.IsNullOrEmpty(ret))
                    {
                        CLog.WriteLine("delVm:removeVmFailed." + ret);
                        return new Tuple<int, string, string>((int)EResumeErrorEncode.ERR_UNREGISTER_VM_FAILED, vmPath, vmdkPath);
                    }
                }

            }
            catch (Exception ex)
            {
                CLog.WriteLine(string.Format("Un resgister vm ,code:{0},err:{1}", ex.GetType(), ex.Message));
                return new Tuple<int, string, string>((int)EResumeErrorEncode.ERR_UNREGISTER_VM_FAILED, ex.Message, "");
            }
            return new Tuple<int, string, string>(0, vmPath, vmdkPath);
        }

        /// <summary>
        /// True when at least one character lies outside the 7-bit ASCII range 0x00–0x7F.
        /// </summary>
        bool ContainNonAscII(string ch)
        {
            return Regex.IsMatch(ch, @"[^\u0000-\u007F]");
        }
        /// <summary>
        /// On success returns only the chosen directory name, not the full path. On failure returns
        /// the exception message, so callers see a string in both cases and can tell them apart
        /// only through `m_ErrorInfo`.
        /// </summary>
        private string GetRestoreDir(string insDir, string newVmName)
        {
            string ret = newVmName;
            try
            {
                CLog.WriteLine("begin test restore dir weath valid:" + insDir + @"\" + newVmName);
                ret = newVmName;
                // Holding `lockDir` across listing, choosing and creating keeps concurrent callers
                // in this class from picking the same free name.
                lock (lockDir)
                {
                    var folders = Directory.GetDirectories(insDir).ToList();
                    if (ContainNonAscII(newVmName))
                    {
                        // Names with any non-ASCII character are replaced by one fixed ASCII name
                        // before the search for a free folder.
                        newVmName = "dortavikInstantRecovery";
                        CLog.WriteLine("new vm name contain non-ASCII charactor,dir name change to :" + newVmName);
                    }
                    string vmNameLoc = newVmName.ToLower();
                    ret = newVmName;
                    // Matching is a case-insensitive suffix test on full paths, so an existing
                    // "...\oldweb" also counts as taking "web".
                    var folderFind = folders.Find(dr => dr.ToLower().EndsWith(vmNameLoc));
                    if (folderFind != null)
                    {
                        // Example: with "web" and "web1" present, i=1 finds "web1" taken and i=2
                        // finds "web2" free, so `ret` becomes "web2". If 1 through 999 are all
                        // taken, `ret` keeps the base name and `CreateDirectory` reuses the
                        // existing folder.
                        for (int i = 1; i < 1000; i++)
                        {
                            vmNameLoc = newVmName + i.ToString();
                            folderFind = folders.Find(dr => dr.ToLower().EndsWith(vmNameLoc.ToLower()));
                            if (folderFind == null)
                            {
                                ret = vmNameLoc;
                                break;
                            }
                        }

                    }
                    // The directory is built with the platform separator, while the log line above
                    // always shows a backslash.
                    string sep = Path.DirectorySeparatorChar.ToString();
                    string dirNew = insDir + sep + ret;
                    try
                    {
                        CLog.WriteLine("begin create restore dir:" + dirNew);
                        Directory.CreateDirectory(insDir + sep + ret);
                        // `DiskSaveDirectory` is set only after the directory exists, so a
                        // creation failure leaves the previous value in place.
                        clearEntity.DiskSaveDirectory = dirNew;
                    }
                    catch (Exception ex)
                    {
                        m_ErrorInfo.SetErrorInfo((int)EErrorCode.ERR_CREATE_RESUME_DISK_FAILED, 0, ex.Message);
                        CLog.WriteLine("create resotre dir failed:" + ex.Message);
                        return ex.Message;
                    }
                }


            }
            catch (Exception ex)
            {
                m_ErrorInfo.SetErrorInfo((int)EErrorCode.ERR_CREATE_RESUME_DISK_FAILED, ex.HResult, "test restore dir failed: " + ex.Message);
                CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                return ex.Message;
            }
            return ret;
        }
        /// <summary>
        /// Returns (success, id). The id is the new VM id, "0" on most failures, or the error text
        /// when the first registration on a non-free host fails.
        /// </summary>
        private Tuple<bool, string> RegisterVM(string cfgPath, string vmName, CvExsi cvExsi, FreeEsxiHelper esxiHelper, bool isVCenter = false)
        {
            int vmId = 0;
            string errMsg = "";
            if (cvExsi.m_bFree)
            {
                // The helper's id is trusted only when positive; zero or a negative value is
                // reported as failure with id "0".
                vmId = esxiHelper.RegisterVm(cfgPath);
                if (vmId <= 0)
                {
                    int errRet = m_ErrorInfo.GetErrorCode();
                    return new Tuple<bool, string>(false, "0");
                }
                else
                    return new Tuple<bool, string>(true, vmId.ToString());
            }
            else
            {
                // `RegisterInitial` receives three delegates: plain registration, host placement
                // resolution, and registration with that placement. Any non-empty result is
                // treated as an error.
                errMsg = FastRecoveryVmRegistration.RegisterInitial(
                    isVCenter,
                    () => cvExsi.RegisterVmByConfigFile(cfgPath, vmName),
                    () => VsphereHostPlacementResolver.Resolve(cvExsi.GetService(), cvExsi.GetHostMoref()),
                    placement => cvExsi.RegisterVmByConfigFile(cfgPath, vmName, placement));
                if (!String.IsNullOrEmpty(errMsg))
                {
                    m_ErrorInfo.SetErrorInfo((int)EResumeErrorEncode.ERR_REGISTER_VM_FAILED, 0, "register vm failed first:" + errMsg);
                    CLog.WriteLine(m_ErrorInfo.GetErrorInfo());
                    return new Tuple<bool, string>(false, m_ErrorInfo.GetErrorInfo());
                }
                if (!isVCenter)
                {
                    // On a standalone host the config is registered a second time. If the host
                    // answers that the VM already exists and quotes it, the existing VM id is
                    // parsed from that message. An empty reply leaves `vmId` at 0, so success is
                    // returned with id "0".
                    errMsg = cvExsi.RegisterVmByConfigFile(cfgPath, vmName);
                    if (!String.IsNullOrEmpty(errMsg))
                    {
                        // Both markers must appear after position 0, because `IndexOf` > 0 skips a
                        // match at the very start.
                        if (errMsg.IndexOf("already exists..") > 0 && errMsg.IndexOf("'") > 0)
                        {
                            try
                            {
                                vmId = GARVEVAN.SshIns.InstantHelper.GetVmIDByRegister(errMsg);
                            }
                            catch (Exception ex)
                            {
                                m_ErrorInfo.SetErrorInfo((int)EResumeErrorEncode.ERR_REGISTER_VM_FAILED, 0, "register dest vm failed: get vmid error:" + ex.Message);
                                CLog.WriteLine(m_ErrorInfo.GetErrorInfo());
                                return new Tuple<bool, string>(false, "0");
                            }
                        }
                        else
                        {
                            CLog.WriteLine("register dest vm failed:" + errMsg);
                            m_ErrorInfo.SetErrorInfo((int)EResumeErrorEncode.ERR_REGISTER_VM_FAILED, 0, errMsg);
                            return new Tuple<bool, string>(false, "0");
                        }
                    }
                    return new Tuple<bool, string>(true, vmId.ToString());
                }
                else // vcenter mode
                {
                    try
                    {
                        // In vCenter mode the id is not parsed from a message; it is found by
                        // querying the registered name.
                        string posssibleVmId = cvExsi.QueryVmIdByName(vmName, isVCenter);
                        if (!String.IsNullOrEmpty(posssibleVmId))
                        {
                            return new Tuple<bool, string>(true, posssibleVmId);
                        }
                        else
                        {
                            // Sets the code with empty text first, then overwrites only the text
                            // field with the specific message.
                            m_ErrorInfo.SetErrorInfo((int)EResumeErrorEncode.ERR_REGISTER_VM_FAILED, 0, "");
                            m_ErrorInfo.m_strErrorInfo = "mode:center,register dest vm failed: can not query vmid  by reg vn name";
                            CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                        }
                    }
                    catch (Exception ex)
                    {
                        m_ErrorInfo.SetErrorInfo((int)EResumeErrorEncode.ERR_REGISTER_VM_FAILED, 0, ex.Message);
                        CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                    }

                    // Reached either when the name lookup returned nothing or when it threw.
                    return new Tuple<bool, string>(false, "0");
                }
            }

        }

    }
}
