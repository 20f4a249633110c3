/*
 * Runs one backup of a single virtual machine to a local folder, a UNC or NFS share, or a
 * datastore path, and reports progress and outcome through m_callBack. It first resolves the
 * destination, mapping a share served by this host to a local folder, and connects to remote
 * shares. It then settles the real mode: a differential or incremental run falls back to full when
 * no change-ID table comes from the previous version's config.aci, or when CheckRecoreFlag says
 * so. Inside the try block it prepares child disk descriptors for non-full runs, checks change
 * tracking, saves the configuration and NVRAM, takes a snapshot, gathers disk info and hands the
 * copy to StartBackup. Most failures from then on jump to the finish label, which removes the
 * snapshot, cleans up, sizes the result and posts the final state; earlier failures return at
 * once.
 */
namespace VMM65
{
    using RPC;
    using RPC.VM;
    using RPC.CMN;
    using System.Linq;
    using System;
    using System.IO;
    using System.Data;
    using System.Configuration;
    using System.Net.NetworkInformation;
    using System.Management;
    using System.Collections;
    using System.Threading;
    using System.Xml.Serialization;
    using System.Collections.Generic;
    using System.ServiceProcess;
    using VMM6._5.Properties;
    using GARVEVAN.SshIns;
    using NetConnClr;


    public partial class InstantOperater
    {
        /// <summary>
        /// Returns the final code, which is also posted through m_callBack when it is set.
        /// BackupModel 1 means full, 2 differential and 3 incremental; any other value gets a FULL
        /// folder suffix but does not set clearEntity.isFullBackup. strLastVerPath names the
        /// previous version's folder and may be empty; nfsBasePath is only given for share
        /// destinations and defaults to empty.
        /// </summary>
        public int BackupVirtualMachine(CVirtualMachine vm, int BackupModel, int Version, string strThumbprint, string strLastVerPath, string strDesPath, string strUserName, string strPW, bool isFreeESXi, string nfsBasePath = "")
        {
            MappingID();
            int taskCode = 0;

            // Progress uses a 0 to 100 scale: it is reset here, raised by 5 after the snapshot and
            // by 5 again before the copy, then set to 95 and 100 at the end.
            m_iProgress = 0;

            m_svrUtil.StartTask();

            CLog.WriteLine(Environment.NewLine);
            CLog.WriteLine("<----------------------------------------------------->");
            CLog.WriteLine($"begin backup: + dest Path is:{strDesPath},backupMode:{BackupModel}; nfs path is:{nfsBasePath}");
            CLog.WriteLine("Vmm65:4.5");

            Hashtable table = null;
            Vim25Api.ManagedObjectReference snapsMor = null;

            int errCode = 0;
            int iAllcount = 0;

            string errorMsg = "";
            string nfsLocalPath = nfsBasePath;
            string sPath = nfsBasePath;

            string homeMntPath = string.Empty;
            string vmp = "";

            // freeEsxi is rebuilt on each call, so on a paid-license host it is null; the snapshot
            // removal at the end creates one if it is still null on the free path.
            freeEsxi = isFreeESXi ? new FreeEsxiHelper(m_svrUtil, m_ErrorInfo) : null;

            // The separator follows the destination's own form: a path starting with "/" uses "/",
            // everything else "\", and each path built below is joined with it.
            var splash = strDesPath.StartsWith("/") ? "/" : "\\";

            // CheckLocalHost yields a tuple: a non-empty Item1 is an error text that ends the call
            // here, Item2 tells whether the destination is served by this host, Item3 is the host
            // name and Item4 the path on that host with its drive letter first.
            var localCheck = InstantHelper.CheckLocalHost(strDesPath);
            if (!string.IsNullOrEmpty(localCheck.Item1))
            {
                // Failures this early report the requested mode and a completed size of 0, and
                // return without any cleanup, since no snapshot or folder exists yet.
                taskCode = 4200;
                m_ErrorInfo.SetErrorInfo(taskCode, 0, "[Ins:BackupVirtualMachine] check localhost:" + localCheck.Item1);
                if (m_callBack != null)
                {
                    m_callBack.SetTaskItemCompletedSize(m_iTaskId, vm.GetUUid(), m_iProgress);
                    m_callBack.SetTaskItemRealBackupMode(m_iTaskId, vm.GetUUid(), BackupModel);
                    m_callBack.SetTaskItemStat(m_iTaskId, vm.GetUUid(), RPC.CMN.emTaskStat.STAT_FINISH);
                    m_callBack.SetTaskItemResult(m_iTaskId, vm.GetUUid(), RPC.CMN.emTaskResult.E_FAILED, taskCode, m_ErrorInfo.GetErrorInfo());
                }
                return taskCode;
            }

            // A local folder of this machine (Linux: "/dir") is an NFS store served by this host.
            var isboothostFree = Path.DirectorySeparatorChar == '/' && strDesPath.StartsWith("/");
            if (localCheck.Item2)
            {
                string host = localCheck.Item3;
                // Item4 with a colon after its first character, cut to three characters, gives a
                // drive root: "D\bk\vm1" becomes "D:\bk\vm1" and then "D:\". If that root does not
                // exist on this machine, the share is resolved through PShell instead.
                string realPath = localCheck.Item4.Insert(1, ":").Substring(0, 3);

                if (!Directory.Exists(realPath))
                {
                    // Takes the text after the host name and one separator; for a base of
                    // "\\srv\exp" this is "exp". GetNfsLocalPath maps it to a local folder and
                    // also replaces nfsBasePath through its out parameter.
                    var ss = nfsBasePath.Substring(nfsBasePath.IndexOf(host) + host.Length + 1);
                    nfsLocalPath = PShell.GetNfsLocalPath(ss, out nfsBasePath);
                    if (nfsLocalPath.StartsWith("Error:"))
                    {
                        taskCode = 4200;
                        m_ErrorInfo.SetErrorInfo(taskCode, 0, "[Ins:BackupVirtualMachine] check nfs local path:" + nfsLocalPath);
                        if (m_callBack != null)
                        {
                            m_callBack.SetTaskItemCompletedSize(m_iTaskId, vm.GetUUid(), m_iProgress);
                            m_callBack.SetTaskItemRealBackupMode(m_iTaskId, vm.GetUUid(), BackupModel);
                            m_callBack.SetTaskItemStat(m_iTaskId, vm.GetUUid(), RPC.CMN.emTaskStat.STAT_FINISH);
                            m_callBack.SetTaskItemResult(m_iTaskId, vm.GetUUid(), RPC.CMN.emTaskResult.E_FAILED, taskCode, m_ErrorInfo.GetErrorInfo());
                        }
                        return taskCode;
                    }

                    // The out value becomes a UNC base again, "\\" plus host plus "\" plus that
                    // value, so its length can be stripped from the destination below.
                    nfsBasePath = "\\\\" + host + "\\" + nfsBasePath;
                    // The link is named after the last segment of the base path as passed in,
                    // which sPath still holds; its path becomes clearEntity.DiskSearchPath and is
                    // logged as EMPTY when none was made.
                    homeMntPath = PShell.SetMkLink(nfsLocalPath, sPath.Substring(sPath.LastIndexOf("\\") + 1));
                    CLog.WriteLine("mklink:" + (string.IsNullOrEmpty(homeMntPath) ? "EMPTY" : homeMntPath));

                    // Swaps the share prefix for the local folder: with base "\\srv\exp" and
                    // destination "\\srv\exp\job1", the text after the base and its separator is
                    // "job1", giving the local folder, the separator and "job1". The previous
                    // version's path is mapped the same way.
                    strDesPath = nfsLocalPath + splash + strDesPath.Substring(nfsBasePath.Length + 1);
                    if(!string.IsNullOrEmpty(strLastVerPath))
                    {
                        strLastVerPath = nfsLocalPath + splash + strLastVerPath.Substring(nfsBasePath.Length + 1);
                    }
                }
                else
                {
                    // The drive root exists, so the destination is used as a local path directly
                    // and the NFS base is cut to the folder above its last part: for
                    // "\\srv\D\nfs\root" the text after the host is "D\nfs\root", which becomes
                    // "D:\nfs\root" and then "D:\nfs". isboothostFree is then forced true.
                    strDesPath = localCheck.Item4.Insert(1, ":");
                    nfsLocalPath = nfsBasePath.Substring(nfsBasePath.IndexOf(host) + host.Length + 1).Insert(1, ":");
                    nfsLocalPath = nfsLocalPath.Substring(0, nfsLocalPath.LastIndexOf(splash));

                    if (!string.IsNullOrEmpty(strLastVerPath))
                        strLastVerPath = strLastVerPath.Substring(strLastVerPath.IndexOf(host) + host.Length + 1).Insert(1, ":");

                    isboothostFree = true;
                }
            }

            // IncrementMode from the app settings decides BackupIncFromNFS; a missing or empty
            // value counts as "online", and the match ignores case.
            var ic = System.Configuration.ConfigurationSettings.AppSettings.Get("IncrementMode");
            if (string.IsNullOrEmpty(ic)) ic = "online";

            // clearEntity gathers the settings and, further down, the folders, copied disks and
            // disk lists that the later steps of this method read.
            clearEntity = new ClearEntity()
            {
                strLastVerPath = strLastVerPath,
                isLocalNFS = localCheck.Item2,
                isFreeEsxi = isFreeESXi,
                DiskSearchPath = homeMntPath,
                isFullBackup = BackupModel == 1,
                BackupIncFromNFS = ic.ToLower() == "online",
                IsFreeNFS = isboothostFree
            };

            // A destination in bracket form, such as "[ds1] folder", is treated as a datastore
            // path; a base path starting with a backslash or a slash marks an NFS share.
            clearEntity.iscsi = strDesPath.StartsWith("[");  //on iscsi disk
            clearEntity.isNFS = !string.IsNullOrEmpty(nfsBasePath) && (nfsBasePath.StartsWith("\\") || nfsBasePath.StartsWith("/"));
            clearEntity.TempLinks.Add(vmp);

            CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Start Backup!");
            CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Connect Remote Path!");
            CLog.WriteLine("Thumbprint:" + strThumbprint);

            string strRemote = "";
            // Only a UNC path that is not in the "\\?\" form needs a connection; the check reads
            // the first two characters, so the destination must be at least two characters long.
            // When an NFS base is known, that base is connected instead of the full folder.
            if (strDesPath[0] == '\\' && strDesPath[1] == '\\' && !strDesPath.StartsWith("\\\\?\\"))
            {
                var uncNfsPath = strDesPath;
                if (!string.IsNullOrEmpty(nfsBasePath))
                    uncNfsPath = nfsBasePath;

                if (ConnectRemotePath(uncNfsPath, strUserName, strPW, clearEntity.isNFS) != EC.SUCCEEDED)
                {
                    if (m_callBack != null)
                    {
                        m_callBack.SetTaskItemCompletedSize(m_iTaskId, vm.GetUUid(), m_iProgress);
                        m_callBack.SetTaskItemRealBackupMode(m_iTaskId, vm.GetUUid(), BackupModel);
                        m_callBack.SetTaskItemStat(m_iTaskId, vm.GetUUid(), RPC.CMN.emTaskStat.STAT_FINISH);
                        // The connection failed, so the task result is reported as failed; the
                        // real error code comes from m_ErrorInfo.
                        m_callBack.SetTaskItemResult(m_iTaskId, vm.GetUUid(), RPC.CMN.emTaskResult.E_FAILED, m_ErrorInfo.GetErrorCode(), m_ErrorInfo.GetErrorInfo());
                    }

                    return m_ErrorInfo.GetErrorCode();
                }

                // strRemote keeps the UNC form for the copy arguments, while the converted form
                // from NormalPathToPrefixPath is used by the file calls below.
                strRemote = strDesPath;
                strDesPath = NormalPathToPrefixPath(strDesPath);
            }

            CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Get Last Backuppoint ChangeId!");
            if (!string.IsNullOrEmpty(strLastVerPath))
            {
                CLog.WriteLine("LastVer " + strLastVerPath);
                // The previous version's config.aci supplies the change-ID table; a missing file
                // is only logged, and a false result from GetLastChangeIdTable resets the error
                // info to code 0 instead of failing the run.
                string keyFile = strLastVerPath + splash + "config.aci";
                if (!File.Exists(keyFile))
                    CLog.WriteLine("file:config.aci does not exist.");

                table = new Hashtable();
                if (false == GetLastChangeIdTable(keyFile, ref table, clearEntity.iscsi))
                    m_ErrorInfo.SetErrorInfo(0, 0, "");
            }
            else
            {
                CLog.WriteLine("strLastVerPath is empty");
            }

            int oldModel = BackupModel;
            // Without a table a differential or incremental run has nothing to compare against, so
            // it becomes full; CheckRecoreFlag on the destination can force full as well.
            if ((null == table || table.Count == 0) && BackupModel != 1)
            {
                BackupModel = 1;
                CLog.WriteLine("table is null");
            }

            if (CheckRecoreFlag(strDesPath,splash))
            {
                BackupModel = 1;
            }

            // The mode is appended to the folder name: "D:\bk\vm1" becomes "D:\bk\vm1 INCR" for
            // mode 3, "D:\bk\vm1 DIFF" for mode 2 and "D:\bk\vm1 FULL" otherwise.
            if (3 == BackupModel)
            {
                strDesPath = strDesPath + " INCR";
            }
            else if (2 == BackupModel)
            {
                strDesPath = strDesPath + " DIFF";
            }
            else
            {
                strDesPath = strDesPath + " FULL";
            }

            // When the mode was lowered to full, the previous-version path is cleared in both
            // places so no later step reads from it, and the real mode is reported at once.
            if (oldModel != BackupModel && BackupModel == 1)
            {
                strLastVerPath = clearEntity.strLastVerPath = "";
                clearEntity.isFullBackup = true;

                if (m_callBack != null)
                    m_callBack.SetTaskItemRealBackupMode(m_iTaskId, vm.GetUUid(), BackupModel);
            }

            // strDesFolder keeps the suffixed folder for SaveBackupHistory and the copy arguments;
            // strRealDesPath is only replaced for full runs to a remote NFS share.
            string strRealDesPath = strDesPath;
            string strDesFolder = strDesPath;
            string desContent = strDesPath;
            string vmName = vm.m_strName;
            string bdate = "", edate = "";
            string localcfg = "";
            string localChange = "";
            CVirtualMachine dk = null;
            Vim25Api.ManagedObjectReference h = null;

            List<string> flatFiles = new List<string>();

            clearEntity.DiskSaveDirectory = strDesFolder;
            // A failure here returns the code from CreateDestDirectory directly and skips the
            // finish steps; no snapshot has been taken yet.
            var res = CreateDestDirectory(m_callBack, path2LocalUNC(strDesPath), vm, strRemote, BackupModel);
            if(res != EC.SUCCEEDED)
            {
                return res;
            }

            // config.aci in the new folder is added to the total size at the end; change.aci is
            // only the starting value of cfgDest, which GetSrcVmDiskInfo replaces through its out
            // parameter.
            var configDest = strDesPath + splash + "config.aci";
            var cfgDest = strDesPath + splash + "change.aci";

            // tmpfiles lists the descriptors and disk files this run creates; after a successful
            // copy InstantHelper.ChangeFlag is run on them.
            List<string> tmpfiles = new List<string>();

            try
            {
                clearEntity.CfgSaveDirectory = strDesPath;

                // For differential and incremental runs, the disks listed by GetIndependent are
                // copied from the previous folder, then each parent descriptor there gets a child
                // descriptor and delta file in the new folder.
                if (BackupModel != 1)
                {
                    List<string> flatFile;
                    try
                    {
                        var copyDisks = GetIndependent(strLastVerPath);
                        // CopyFilesForInc returns three lists: the first goes into
                        // clearEntity.CopyDisks, which keeps those files out of the size sum at
                        // the end, and only the count of the third is logged.
                        var tuple = InstantHelper.CopyFilesForInc(strLastVerPath, strDesPath, copyDisks.Select(id => id.desname).ToList());
                        clearEntity.CopyDisks.AddRange(tuple.Item1);

                        if (tuple.Item3.Count > 0)
                        {
                            CLog.WriteLine($"    Copyfile cnt:{tuple.Item3.Count}");
                        }
                    }
                    catch (IOException e1)
                    {
                        // An IO error while copying ends the pass like any other exception, as
                        // the new version would lack the disks that were not copied.
                        m_ErrorInfo.SetErrorInfo(4242, 1, "ChangePath IO error:" + e1.Message);
                        CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                        taskCode = m_ErrorInfo.GetErrorCode();
                        goto finish;
                    }
                    catch (System.Exception ex)
                    {
                        m_ErrorInfo.SetErrorInfo(4242, 1, "change cfg path error:" + ex.Message);
                        CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                        taskCode = m_ErrorInfo.GetErrorCode();
                        goto finish;
                    }

                    // Only descriptor files get a child; -flat, -ctk and -delta files share the
                    // .vmdk ending and are skipped.
                    flatFile = Directory.GetFiles(strLastVerPath, "*.vmdk").ToList();
                    foreach (string temp in flatFile)
                    {
                        if (temp.EndsWith("-flat.vmdk")
                            || temp.EndsWith("-ctk.vmdk")
                            || temp.EndsWith("-delta.vmdk"))
                        {
                            continue;
                        }

                        string bdisk = temp.Substring(temp.LastIndexOf(splash) + 1);
                        // The child takes the next number: if GetDiskNumber returns 2 for the
                        // parent, iDisk is 3 and the child is the base name from GetOriDiskName
                        // plus "-000003.vmdk".
                        int iDisk = InstantHelper.GetDiskNumber(bdisk) + 1;
                        string newDisk0 = InstantHelper.GetOriDiskName(bdisk).Replace(".vmdk", "");
                        string newDisk = newDisk0 + "-" + iDisk.ToString("000000") + ".vmdk";
                        string newDiskPath = strDesPath + splash + newDisk;

                        var esxiVersion = esxi.GetVersion();
                        // The descriptor and -delta pair written from resources depends on the
                        // ESXi version: 8 uses one pair, all other versions the other.
                        if (esxiVersion == 8)
                        {
                            File.WriteAllBytes(newDiskPath, Resources.tmplate_000001);
                            File.WriteAllBytes(newDiskPath.Replace(".vmdk", "-delta.vmdk"), Resources.tmplate_000001_delta);
                        }
                        else
                        {
                            File.WriteAllBytes(newDiskPath, Resources.tmp7d_000001);
                            File.WriteAllBytes(newDiskPath.Replace(".vmdk", "-delta.vmdk"), Resources.tmp7d_000001_delta);
                        }

                        tmpfiles.Add(newDiskPath);

                        // Three values are read from the parent descriptor: CID, the sector count
                        // of its extent line and ddb.longContentID, while encoding defaults to
                        // UTF-8 when the parent has none. For an extent line "RW 41943040 SPARSE
                        // "a.vmdk"" the count is "41943040"; an extent line without a second space
                        // throws, which the outer catch turns into code 4200.
                        string cid = "";
                        string cw = "";
                        string parent = "";
                        string encoding = "UTF-8";
                        string[] infos = File.ReadAllLines(temp);
                        foreach (string aa in infos)
                        {
                            if (aa.StartsWith("CID="))
                            {
                                cid = aa.Substring(4).Replace("\"", "");
                            }
                            else if (aa.StartsWith("RW ") || aa.StartsWith("RO "))
                            {
                                cw = aa.Substring(3, aa.IndexOf(" ", 3) - 3);
                            }
                            else if (aa.StartsWith("ddb.longContentID"))
                            {
                                parent = aa.Substring(aa.IndexOf("\"") + 1).Replace("\"", "");
                            }
                            else if (aa.StartsWith("encoding="))
                            {
                                encoding = aa.Substring(aa.IndexOf("\"") + 1).Replace("\"", "");
                                CLog.WriteLine("encoding:" + encoding);
                            }
                        }

                        // The template text is read in full before the writer truncates the same
                        // file, then each line is written back with the parent's values put in.
                        string[] infos2 = File.ReadAllLines(newDiskPath);

                        StreamWriter sw = new StreamWriter(newDiskPath, false);
                        foreach (string bb in infos2)
                        {
                            // The child names its parent by file name and takes the parent's CID
                            // as both its CID and parentCID, which links it to the parent's
                            // current content.
                            if (bb.StartsWith("parentFileNameHint="))
                                sw.WriteLine("parentFileNameHint=\"" + bdisk + "\"");
                            else if (bb.StartsWith("CID="))
                                sw.WriteLine("CID=" + cid);
                            else if (bb.StartsWith("parentCID="))
                                sw.WriteLine("parentCID=" + cid);
                            else if (bb.StartsWith("RW ") || bb.StartsWith("RO "))
                            {
                                // On the extent line the second field takes the parent's sector
                                // count and the last field becomes the quoted delta file name,
                                // such as "vm1-000003-delta.vmdk".
                                string[] newArray = bb.Split(' ');
                                newArray[1] = cw;
                                newArray[newArray.Length - 1] = "\"" + newDisk0 + "-" + iDisk.ToString("000000") + "-delta.vmdk" + "\"";
                                sw.WriteLine(String.Join(" ", newArray));
                            }
                            else if (bb.StartsWith("ddb.longContentID"))
                            {
                                sw.WriteLine("ddb.longContentID = \"" + parent + "\"");
                            }
                            else if (bb.StartsWith("encoding="))
                            {
                                sw.WriteLine("encoding=\"" + encoding + "\"");
                            }
                            else
                                sw.WriteLine(bb);
                        }
                        sw.Close();

                        // flatFiles holds the new child names, which GetSrcVmDiskInfo receives
                        // along with the previous folder.
                        flatFiles.Add(newDisk);
                    }

                    CLog.WriteLine("create snapshot OK:Disk cnt:" + flatFiles.Count);
                }
                else
                {
                    // A full run to an NFS share that this host does not serve is addressed by
                    // datastore: if the share maps to datastore "ds1" and the text after the base
                    // path is "job\vm1 FULL", the path becomes "[ds1] job/vm1 FULL". If no
                    // datastore is found, the run ends here with the error already set.
                    if (BackupModel == 1 && clearEntity.isNFS && !localCheck.Item2)
                    {
                        bdate = GetDatastorePathByNFSPath(nfsBasePath + splash, splash, "");
                        if (string.IsNullOrEmpty(bdate))
                        {
                            m_callBack.SetTaskItemCompletedSize(m_iTaskId, vm.GetUUid(), m_iProgress);
                            m_callBack.SetTaskItemRealBackupMode(m_iTaskId, vm.GetUUid(), BackupModel);
                            m_callBack.SetTaskItemStat(m_iTaskId, vm.GetUUid(), RPC.CMN.emTaskStat.STAT_FINISH);
                            m_callBack.SetTaskItemResult(m_iTaskId, vm.GetUUid(), RPC.CMN.emTaskResult.E_FAILED, m_ErrorInfo.GetErrorCode(), m_ErrorInfo.GetErrorInfo());
                            return m_ErrorInfo.m_nErrorCode;
                        }

                        strRealDesPath = "[" + bdate + "] " + strDesPath.Substring(strDesPath.IndexOf(nfsBasePath) + nfsBasePath.Length + 1);
                        strRealDesPath = strRealDesPath.Replace("\\", "/");
                    }
                }

                CLog.WriteLine("ESXi Server is Free License? " + isFreeESXi.ToString());
                CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Create DesPath!");

                if (m_callBack != null)
                {
                    m_callBack.SetTaskItemStat(m_iTaskId, vm.GetUUid(), RPC.CMN.emTaskStat.STAT_BACKUPING);
                    m_callBack.SetTaskItemTotalSize(m_iTaskId, vm.GetUUid(), 100);
                }

                CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Reconfig ChangeTrackingEnabled!");

                // CheckCBT runs before the snapshot is taken and leaves its reason in m_ErrorInfo
                // when it fails.
                if (!CheckCBT(isFreeESXi, vm))
                {
                    taskCode = m_ErrorInfo.GetErrorCode();
                    goto finish;
                }

                // DownloadConfig returns the saved file's path, a text starting with "Error:" with
                // the code already set, or empty, which is reported here as 4242. The NVRAM is
                // saved into the same folder, and bdate is reused to hold the saved file's name.
                var p = DownloadConfig(vm, path2LocalUNC(strDesPath));

                if (p.StartsWith("Error:"))
                {
                    taskCode = m_ErrorInfo.GetErrorCode();
                    goto finish;
                }
                else if (string.IsNullOrEmpty(p))
                {
                    taskCode = 4242;
                    m_ErrorInfo.SetErrorInfo(taskCode, 0, "backup config failed.");
                    goto finish;
                }

                BackupVirtualMachineNvram(path2LocalUNC(strDesPath), vm.m_strVmFile);

                bdate = p.Substring(p.LastIndexOf(splash) + 1);
                CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Create 'welbelor_backup' snapshot!");

                // From here on, whenever snapsMor is set, the finish steps remove the snapshot
                // whatever the outcome.
                snapsMor = CreateVMSnapshot(isFreeESXi, vm);
                if (null == snapsMor)
                {
                    taskCode = m_ErrorInfo.GetErrorCode();
                    goto finish;
                }

                m_iProgress = m_iProgress + 5;
                if (m_callBack != null)
                {
                    m_callBack.SetTaskItemCompletedSize(m_iTaskId, vm.GetUUid(), m_iProgress);
                }

                CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Save VirtualMachine CongfigInfo!");
                localcfg = strDesPath + splash + "config.aci";
                // config.aci in the new folder records the configuration for this snapshot; a
                // later run reads it as keyFile when this folder is its previous version.
                if (SaveVmConfig(vm, localcfg, snapsMor) < 0)
                {
                    taskCode = m_ErrorInfo.GetErrorCode();
                    goto finish;
                }

                ArrayList oBackupDiskInfo = new ArrayList();

                CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Get VirtualMachine DiskInfo!");

                bool isReget = false;
                // GetSrcVmDiskInfo is tried at most twice. Success or 4273 leaves the loop; a
                // first 4243 waits three seconds, replaces the snapshot and config.aci, empties
                // the disk list and clears the error before the retry; a second 4243 or any other
                // code goes to finish with that code.
                while (true)
                {
                    taskCode = GetSrcVmDiskInfo(vm, snapsMor, strLastVerPath, flatFiles, strDesPath, oBackupDiskInfo, table, out iAllcount, out errCode, out errorMsg, out cfgDest);
                    if (EC.SUCCEEDED == taskCode || 4273 == taskCode)
                    {
                        break;
                    }
                    else if (taskCode == 4243 && !isReget)
                    {
                        Thread.Sleep(3000);
                        isReget = true;
                        vm.removeSnapshot(snapsMor, false);
                        if (File.Exists(localcfg))
                            File.Delete(localcfg);

                        snapsMor = CreateVMSnapshot(isFreeESXi, vm);
                        if (null == snapsMor)
                        {
                            taskCode = m_ErrorInfo.GetErrorCode();
                            goto finish;
                        }

                        if (SaveVmConfig(vm, localcfg, snapsMor) < 0)
                        {
                            taskCode = m_ErrorInfo.GetErrorCode();
                            goto finish;
                        }
                        oBackupDiskInfo.Clear();
                        m_ErrorInfo.SetErrorInfo(EC.SUCCEEDED, 0, "");
                    }
                    else
                        goto finish;
                }
                
                bool flag = false;
                // Each .vmx in the new folder is passed to ChangedConfigDiskName with the new and
                // old disk lists, and localcfg ends up naming the last one found; a folder without
                // any .vmx fails with 4242.
                var files = Directory.GetFiles(path2LocalUNC(strDesPath), "*.vmx");
                foreach (string bdisk in files)
                {
                    if (bdisk != localChange)
                    {
                        flag = true;
                        InstantHelper.ChangedConfigDiskName(bdisk, clearEntity.NewDisks, clearEntity.OldDisks);
                        localcfg = bdisk;
                    }
                }

                if (!flag)
                {
                    taskCode = 4242;
                    m_ErrorInfo.SetErrorInfo(taskCode, 0, "modify cfg failed,cannot found vm cfg in back dir.");
                    goto finish;
                }

                // errCode counts the disks that cannot be backed up and iAllcount counts all
                // disks. With 3 disks and all 3 excluded, nothing is left, so the run ends with
                // 4273 on the failure path.
                if (0 == oBackupDiskInfo.Count && iAllcount == errCode)
                {
                    taskCode = 4273;
                    m_ErrorInfo.SetErrorInfo(taskCode, 1, "All disk is independent_nonpersistent or independent_persistent mode,can not backup.");
                    CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                    goto finish;
                }

                // When only some disks are excluded, they are removed from the .vmx by file name,
                // which is the part after the last "/": "[ds1] vm1/vm1_1.vmdk" gives "vm1_1.vmdk".
                if (errCode > 0 && errCode < iAllcount)
                {
                    CLog.WriteLine($"Exist can not backup disk，count:{errCode}");
                    var cpy = clearEntity.CannotBackupDisks.Select(di => di.filename.Substring(di.filename.LastIndexOf("/") + 1)).ToList();

                    InstantHelper.RemoveDisk(localcfg, cpy);

                    foreach (var di in clearEntity.CannotBackupDisks)
                    {
                        CLog.WriteLine("   ->:" + di.filename);
                    }
                }

                // With no disk to copy while some disks remain backed up, the run still counts as
                // a success: the history entry is written and the created files are flagged
                // without starting a copy.
                if (0 == oBackupDiskInfo.Count && errCode < iAllcount)
                {
                    taskCode = EC.SUCCEEDED;
                    CLog.WriteLine("Nothing need to backup!");

                    var functype = BackupModel == 1 ? "F" : (BackupModel == 3 ? "I" : "D");
                    SaveBackupHistory(clearEntity.NewDisks, functype, snapsMor.Value, strDesFolder, strDesPath.Substring(strDesPath.LastIndexOf(splash) + 1), strLastVerPath);
                    InstantHelper.ChangeFlag(tmpfiles);
                }
                else
                {
                    // A cancel seen here stops the run before any disk data is written.
                    if (m_status == (int)emTaskStat.emTS_Cancelling)
                    {
                        taskCode = VMException.VMM_CANCELLED;
                        goto finish;
                    }

                    // Target disks not yet in the folder are marked for creation, given their
                    // local UNC form and added to tmpfiles.
                    foreach (VDDKWrapper.BACKUP_DISK_PARAM di in oBackupDiskInfo)
                    {
                        if (!File.Exists(di.desname))
                        {
                            di.create = 1;
                            di.desname = path2LocalUNC(di.desname);

                            tmpfiles.Add(di.desname);
                        }
                    }

                    m_iProgress = m_iProgress + 5;
                    if (m_callBack != null)
                    {
                        m_callBack.SetTaskItemCompletedSize(m_iTaskId, vm.GetUUid(), m_iProgress);
                    }

                    CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Build Backup Argusment of disks!");

                    var backup_argusment = GetBackupArgusment(1, BackupModel, Version, "moref=" + vm.GetVmMorValue(), snapsMor.Value, strThumbprint, cfgDest, path2LocalUNC(strDesFolder), oBackupDiskInfo);

                    CLog.WriteLine("backupLocalFile:" + (string.IsNullOrEmpty(cfgDest) ? "EMPTY" : cfgDest));
                    // strbackupLocalFile gets the folder part of cfgDest with its trailing
                    // separator, so "D:\bk\vm1 INCR\change.aci" gives "D:\bk\vm1 INCR\", or empty
                    // when cfgDest is empty.
                    backup_argusment.strbackupLocalFile = string.IsNullOrEmpty(cfgDest) ? "" : cfgDest.Substring(0, cfgDest.LastIndexOf(splash) + 1);
                    backup_argusment.strbackupUser = strUserName;
                    backup_argusment.strbackupPW = strPW;
                    backup_argusment.strbackupUrl = strRemote;

                    // iBackupMode is 4 for full runs and 5 for both differential and incremental
                    // ones.
                    if (BackupModel == 1)
                        backup_argusment.iBackupMode = 4;
                    else
                        backup_argusment.iBackupMode = 5;

                    // dk and h are used only when a registered helper VM and its snapshot exist.
                    if (!clearEntity.IsFreeNFS && clearEntity.BackupIncFromNFS && BackupModel != 1 && dk != null && h != null)
                    {
                        backup_argusment.desSpapSpec = h.Value;
                        backup_argusment.desVmxSpec = "moref=" + dk.GetMor().Value;
                    }

                    CLog.WriteLine("startup backup");
                    // StartBackup returns the copy's result code; only success writes the history
                    // entry and flags the created files.
                    taskCode = StartBackup(vm, backup_argusment, strRemote, strUserName, strPW, m_callBack, isFreeESXi, clearEntity.diskPercent, clearEntity.startPercent);

                    CLog.WriteLine("copy file complete: code:" + taskCode);

                    if (taskCode == EC.SUCCEEDED)
                    {
                        if (clearEntity.BackupIncFromNFS && BackupModel != 1 && dk != null)
                        {
                            if (isFreeESXi)
                                freeEsxi.UnregisterVm(dk.GetMor().Value);
                            else
                                esxi.UnregisterVM(dk);
                        }

                        var fn = BackupModel == 1 ? "F" : (BackupModel == 3 ? "I" : "D");
                        SaveBackupHistory(clearEntity.NewDisks, fn, snapsMor.Value, strDesFolder, strDesPath.Substring(strDesPath.LastIndexOf(splash) + 1), strLastVerPath);

                        InstantHelper.ChangeFlag(tmpfiles);
                    }

                    bool needUnregAndRM = false;

                    if (taskCode != EC.SUCCEEDED)
                    {
                        goto finish;
                    }
                }
            }
            catch (System.Exception e)
            {
                // Any exception inside the try block becomes code 4200 with its message and still
                // passes through the finish steps, so the snapshot is removed.
                taskCode = 4200;
                m_ErrorInfo.SetErrorInfo(taskCode, 0, "backup failed,unknown ex:" + e.Message);
                CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
            }

        // Reached when the try block ends or by goto from it: sets progress to 95, removes the
        // snapshot, cleans up, sizes the result and posts the final state.
        finish:
            m_iProgress = 95;
            CLog.WriteLine($"backup result:{taskCode}");
            CLog.WriteLine("<--unreg-->");
            if (BackupModel != 1 && dk != null)
            {
                CLog.WriteLine("<--vmid:" + dk.GetVmMorValue() + ",fromN:" + (clearEntity.BackupIncFromNFS ? "yes" : "no") + "-->");
                if (isFreeESXi)
                    freeEsxi.UnregisterVm(dk.GetMor().Value);
                else
                    esxi.UnregisterVM(dk);
            }

            CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Remove snapshot!");
            if (null == snapsMor)
            {
                CLog.WriteLine("    ->snapsMor.Value is null.");
            }
            else
            {
                var snapA = snapsMor.Value;
                // On a free-license host the snapshot is removed through FreeEsxiHelper by name
                // and reference; otherwise the network state chooses between removal by name
                // through m_svrUtil and removal through the VM object. Failures here are only
                // logged and leave taskCode unchanged.
                if (isFreeESXi)
                {
                    CLog.WriteLine("    ->begin rm snap.");

                    if (freeEsxi == null)
                        freeEsxi = new FreeEsxiHelper(m_svrUtil, m_ErrorInfo);

                    // The snapshot name passed here is "acb_backup", while the log above speaks of
                    // 'welbelor_backup'.
                    var reslt = freeEsxi.RemoveSnapshot(vm.GetVmMorValue(), vm.m_strName, "acb_backup", snapA);

                    CLog.WriteLine($"    ->finish rm snapshot:{reslt.GetErrorCode()}, {reslt.GetErrorInfo()}");
                }
                else
                {
                    if (!m_svrUtil.CheckNetState())
                    {
                        CLog.WriteLine("Check net state:false");
                        try
                        {
                            m_svrUtil.RemoveSpecifyVmShotsnap(m_svrUtil.GetIpAddr(), vm.m_strRealUuid, vm.m_strName, "acb_backup");
                        }
                        catch (System.Exception e)
                        {
                            CLog.WriteLine("    ->remove specify m ss failed:" + e.Message);
                        }
                    }
                    else
                    {
                        CLog.WriteLine("Check net state:true");
                        try
                        {
                            // The reference is removed first; the removal by name that follows
                            // catches any "acb_backup" snapshot still in the tree, and each may
                            // fail without stopping the other.
                            vm.removeSnapshot(snapsMor, false);
                        }
                        catch (System.Exception e)
                        {
                            CLog.WriteLine("removeSnapshot :" + e.GetType().ToString() +
                                                "; Message :" + e.Message.ToString());
                        }

                        try
                        {
                            CLog.WriteLine("last remove 'acb_backup' from SnapshotTree");
                            vm.removeSnapshot("acb_backup", false);
                        }
                        catch (System.Exception e)
                        {
                            CLog.WriteLine("lastRemoveSnapshot :" + e.GetType().ToString() +
                                                "; Message :" + e.Message.ToString());
                        }
                    }
                }
            }

            // On failure ClearUp(false) runs and m_bFailed is set; on success any excluded disk
            // turns the code into 4273, which is posted as a check result instead of plain
            // success.
            if (taskCode != EC.SUCCEEDED)
            {
                CLog.WriteLine($"VirtualMachine Name {vm.m_strName}: Backup faild! ErrorCode:{taskCode}");
                ClearUp(false);
                m_bFailed = true;
            }
            else
            {
                if (errCode > 0)
                    taskCode = 4273;

                CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Backup Success!");

                if (m_vmdiskProgram != null)
                {
                    // The total size comes from m_vmdiskProgram; when that is 0 it is summed from
                    // the .vmdk files in the new folder, leaving out those copied from the
                    // previous version. The size of config.aci is added in both cases.
                    m_taskTotalsize = (long)m_vmdiskProgram.GetTotalSize();
                    if (m_taskTotalsize == 0)
                    {
                        ClearUp(true);
                        var files = Directory.GetFiles(strDesPath, "*.vmdk");
                        foreach (var f in files)
                        {
                            if (clearEntity.CopyDisks.Exists(cf => cf == f))
                                continue;

                            FileInfo info = new FileInfo(f);
                            m_taskTotalsize += info.Length;
                            info = null;
                        }
                    }
                }

                m_taskTotalsize += GetFileSize(configDest);

                if (m_callBack != null)
                {
                    m_callBack.SetTaskItemTotalSize(m_iTaskId, vm.GetUUid(), m_taskTotalsize);
                }

                VMBackupMachineDetail vMBackupMachineDetail = new VMBackupMachineDetail();
                vMBackupMachineDetail.StrUuid = vm.GetUUid();
                vMBackupMachineDetail.StrName = vm.m_strName;
                vMBackupMachineDetail.IDataFormat = 2;
                if (m_callBack != null)
                {
                    m_callBack.SetTaskItemBackupDetail(m_iTaskId, vMBackupMachineDetail);
                }


                // The file named by clearEntity.RecFile is deleted only after a successful run.
                if (!string.IsNullOrEmpty(clearEntity.RecFile) && File.Exists(clearEntity.RecFile))
                    DeleteFile(clearEntity.RecFile);

                m_bFailed = false;
                ClearUp(true);
            }

            // cfgDest is deleted after every run, successful or not, unless the destination is a
            // datastore path.
            if (!string.IsNullOrEmpty(cfgDest) && !clearEntity.iscsi && File.Exists(cfgDest))
                DeleteFile(cfgDest);

            m_iProgress = 100;
            if (m_callBack != null)
            {
                m_callBack.SetTaskItemCompletedSize(m_iTaskId, vm.GetUUid(), m_taskTotalsize);
                m_callBack.SetTaskItemRealBackupMode(m_iTaskId, vm.GetUUid(), BackupModel);
                m_callBack.SetTaskItemStat(m_iTaskId, vm.GetUUid(), RPC.CMN.emTaskStat.STAT_FINISH);
                // 4273 is posted with errorMsg from GetSrcVmDiskInfo: as E_CHECK_INFO after a
                // partial success, and as E_FAILED when every disk was excluded, because that path
                // set m_bFailed. Other codes post success or failure with the details held in
                // m_ErrorInfo.
                if(taskCode == 4273)
                    m_callBack.SetTaskItemResult(m_iTaskId, vm.GetUUid(), m_bFailed ? RPC.CMN.emTaskResult.E_FAILED : RPC.CMN.emTaskResult.E_CHECK_INFO, taskCode, errorMsg);
                else
                    m_callBack.SetTaskItemResult(m_iTaskId, vm.GetUUid(), taskCode != EC.SUCCEEDED ? RPC.CMN.emTaskResult.E_FAILED : RPC.CMN.emTaskResult.E_SUCCESS, m_ErrorInfo.GetErrorCode(), m_ErrorInfo.GetErrorInfo());
            }

            CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Backup end!");

            // After success the error info is reset; a 4273 result keeps the error info as it
            // stands.
            if (taskCode == EC.SUCCEEDED)
            {
                m_ErrorInfo.SetErrorInfo(EC.SUCCEEDED, 0, "");
            }

            return taskCode;
        }
    }
}
