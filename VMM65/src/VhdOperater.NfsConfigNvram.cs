/*
 * Finds or mounts the NFS datastore on the ESXi host that serves a backup share, and moves VM
 * configuration and NVRAM files between this machine and datastores. GetDatastorePathByNFSPath
 * normalizes the share path and lists the host's datastores. It reuses a matching datastore,
 * unmounting one that cannot be listed, or else mounts a new one on each address from GetLocalIps
 * in turn, starting the local NFS service once after a failure. Failures reach callers through the
 * shared m_ErrorInfo plus an empty or "Error:"-prefixed return, while NVRAM backup and migration
 * only log problems and return 0. On free hosts, mount, unmount and delete go through freeEsxi
 * instead of esxi.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.ServiceProcess;
using VMHelper.Logging;
using VMHelper.Restore;
using Vim25Api;

namespace VMM65
{
    public partial class VhdOperater
    {
        /// <summary>
        /// Returns the datastore name to use for the share, or "" with m_ErrorInfo set. For
        /// example, "\\srv\share\" with splitChar "\" becomes "srv\share" and splits into server
        /// "srv" and share "share". Because "share" has no "$", it gets the name "$aomeinfs_" plus
        /// nfsName, the mount path "/share" and the remote path "srv:/share".
        /// </summary>
        private string GetDatastorePathByNFSPath(string fullPath, string splitChar, string nfsName) {
            // Leading separators and "?" are stripped in a loop, so a prefix such as "\\?\" is
            // removed completely before the split.
            while (fullPath.StartsWith(splitChar) || fullPath.StartsWith("?"))
                fullPath = fullPath.Substring(1);

            // Only one trailing backslash and then one trailing slash are removed, so a path
            // ending in two identical separators keeps one.
            if (fullPath.EndsWith("\\"))
                fullPath = fullPath.Substring(0, fullPath.Length - 1);
            if (fullPath.EndsWith("/"))
                fullPath = fullPath.Substring(0, fullPath.Length - 1);

            CLog.WriteLine("nfs base:" + fullPath);
            // The split needs at least two segments (server and share).
            string[] basePath = fullPath.Split(splitChar.ToCharArray());
            string nfsServer = basePath[0];          //esxi的nfs数据存储域,NAS服务器地址
            string nfspath = basePath[1];            //nas共享目录，如aomeinfs_xxxx
            string dsName = nfspath;                        //数据存储域名称,首次使用为$aomeinfs_xxxx
            // A share already named with "$" is used as both the datastore name and the mount
            // path. Any other share gets a generated "$aomeinfs_" name and a path built from the
            // segments after the server. For example, "srv\a\b\c" gives the mount path "/a/b/c".
            if (!nfspath.StartsWith("$")){
                // With no nfsName, each call generates a new GUID name, so a datastore from an
                // earlier call can only be found by path, not by name.
                dsName = "$aomeinfs_" + (string.IsNullOrEmpty(nfsName) ? Guid.NewGuid().ToString() : nfsName);
                nfspath = "/" + string.Join("/", basePath.Skip(1));
            }
            CLog.WriteLine("ds name:" + dsName);

            // A non-empty Item1 is treated as error text, and Item2 holds the datastore list.
            var llist = esxi.ListDatastore(true);
            if (!string.IsNullOrEmpty(llist.Item1)) {
                m_ErrorInfo.SetErrorInfo(4238, 0,
                        string.Format("[Vhd:ins.GetDSPath.1] List Esxi datastore failed:{0}", llist));
                CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                return "";
            }

            List<CvDatastore> ldata = llist.Item2;
            bool findDs = false;
            string nfsFullPath = nfsServer + ":" + nfspath;
            CLog.WriteLine("nfs Path:" + nfsFullPath);

            // The server from the path is always the first entry, so it is matched and mounted
            // first.
            List<string> localIps = GetLocalIps(nfsServer);

            int tryNum = 0;

            bool existData = false;
            // Each datastore is checked for a path match, and dsName may be renamed on a name
            // clash as the loop goes on. existData records whether any datastore carried the name
            // being used at that point.
            for (int i = 0; i < ldata.Count; i++) {
                CvDatastore ds = ldata[i];
                CLog.WriteLine("devUUId:" + ds.m_strDevUuid + ",devName:" + ds.m_strDevName);
                if (ds.m_strDevName == dsName) {
                    existData = true;
                }

                // The separators in nfsFullPath are switched to the style this datastore's remote
                // path uses, so the string comparisons below line up. The switch stays in effect
                // for later datastores.
                if (ds.m_strDevUuid.IndexOf("/") > 0)
                    nfsFullPath = nfsFullPath.Replace("\\", "/");
                else if (ds.m_strDevUuid.IndexOf("\\") > 0)
                    nfsFullPath = nfsFullPath.Replace("/", "\\");

                // strs[0] is the text before the first colon (the server part), and strs[1] is
                // what follows it.
                string[] strs = ds.m_strDevUuid.Split(':');

                // A datastore counts as a match if its remote path equals ours or is a parent folder of it, or if
                // one of its name, path or NAS device fields pairs the share path with any local
                // server address.
                if (nfsFullPath == ds.m_strDevUuid || nfsFullPath.StartsWith(ds.m_strDevUuid + "/") || nfsFullPath.StartsWith(ds.m_strDevUuid + "\\")
                    || (nfspath == ds.m_strDevName && localIps.Contains(strs[0])) 
                    || (strs.Length > 1 && nfspath == strs[1] && localIps.Contains(strs[0]))
                    || (ds.m_isNas && localIps.Contains(ds.m_deviceNames[0]) && nfspath == ds.m_deviceNames[1])) {
                    // The matched datastore's own name replaces the generated one, so an existing
                    // mount is reused under whatever name it already has.
                    dsName = ds.m_strDevName;
                    CLog.WriteLine("find exist datastore:" + dsName + ",path:" + ds.m_strStoragePath);
                    findDs = true;
                    break;
                }
                //名称相同，但是地址不同
                if (ds.m_strDevName == dsName) {
                    // A name taken by a datastore for a different share moves the name to
                    // "dortavikNfs1", then "dortavikNfs2" if a later datastore holds that too.
                    // Only datastores after the clash are checked against the new name.
                    tryNum++;
                    dsName = "dortavikNfs" + tryNum;
                }
            }//end for

            // The datastore named dsName is tested for access when a path match was found or a
            // datastore with that name was seen.
            if (findDs || (!findDs && existData)) {
                CvDatastore eds = esxi.FindDiskDatastore(dsName);
                if (eds != null) {
                    List<CvDatastoreFile> tryList = null;
                    CLog.WriteLine("begin test ds");
                    //测试此ds是否可访问
                    try {
                        // Both an exception and a null listing leave tryList null, which is
                        // treated as an inaccessible datastore.
                        tryList = eds.ListDirectory();
                    } catch(Exception e) { CLog.WriteLine("test nfs datastore get error:"+e.Message); }
                    if (tryList == null) {
                        CLog.WriteLine("    test ds result:cannot access.");
                        //无法访问，移除此存储域
                        try {
                            string unmountStr = "";
                            // After a successful unmount, findDs becomes false, so the share is
                            // mounted again under the same dsName. If unmounting fails, findDs
                            // keeps its value and the datastore name is returned as is.
                            if (clearEntity.isFreeEsxi) {
                                unmountStr = freeEsxi.UnmountNfsDatastore(dsName);
                                freeEsxi.RefreshVMFS();
                            } else {
                                unmountStr = esxi.RemoveNfsDatastore(eds.m_datastoreMor);
                                esxi.RefreshVMFS();
                            }

                            if (!string.IsNullOrEmpty(unmountStr))
                                CLog.WriteLine("    unmount datastore failed." + unmountStr);
                            else {
                                CLog.WriteLine("    unmount datastore ok.");
                                findDs = false;
                            }
                        }
                        catch { }
                    }
                }
            }

            if (!findDs) {
                CLog.WriteLine("create nfs datastore:" + dsName);
                //挂载nfs,创建新的存储域
                tryNum = -1;
                string retctrl = "";
                bool retryOk = false;
                try {
                    // The mount call is given the share path with forward slashes only.
                    nfspath = nfspath.Replace("\\", "/");
                    foreach (string server in localIps) {
                        CLog.WriteLine("test-conn:" + server);
                        tryNum++;
                        if (clearEntity.isFreeEsxi)
                            retctrl = freeEsxi.MountNfsToDatastore(server, nfspath, dsName);
                        else
                            retctrl = esxi.MountNfsToDatastore(server, nfspath, dsName, null, null);
                        // On the first failure, the local NFS service is started and that address
                        // is retried once. On a free host, any non-empty result triggers this. The
                        // retried result and later results go through the normal checks.
                        if (!string.IsNullOrEmpty(retctrl) && (retctrl.StartsWith("Error:") || clearEntity.isFreeEsxi) && !retryOk) {
                            StartNFSService();
                            retryOk = true;
                            if (clearEntity.isFreeEsxi)
                                retctrl = freeEsxi.MountNfsToDatastore(server, nfspath, dsName);
                            else
                                retctrl = esxi.MountNfsToDatastore(server, nfspath, dsName, null, null);
                        }
                        {
                            CLog.WriteLine("moutn-nfs,ip:" + server + ",result:" + retctrl);
                            // An empty result, or one containing "already exists", counts as
                            // mounted. For any other result the datastore is still looked up,
                            // because the mount may have worked despite the message. If it is
                            // missing, the next address is tried. After the last address, the
                            // method fails with 4274. For example, with two addresses, a failure
                            // on the first continues and a failure on the second returns "".
                            if (!string.IsNullOrEmpty(retctrl) && retctrl.IndexOf("already exists") < 0) {
                                if(esxi.ExistDatastore(dsName))
                                    CLog.WriteLine("mnt:datastore exist.");

                                if (!esxi.ExistDatastore(dsName)) {
                                    if (tryNum < localIps.Count - 1) {
                                        continue;
                                    }
                                    else {
                                        m_ErrorInfo.SetErrorInfo(4274, 0, "[Vhd:ins.GetDSPath.2] mount nfs to datastore failed:" + retctrl);
                                        CLog.WriteLine("NFS:" + m_ErrorInfo.m_strErrorInfo);
                                        return "";
                                    }
                                }
                                else { break; }
                            }
                            else { break; }
                        }
                    }//end foreach
                    // This is reached after the loop breaks on a successful mount.
                    CLog.WriteLine("create nfs datastore:OK");
                    // The datastore list is refreshed after mounting. Any error code set at this
                    // point is cleared, so callers see success after a good mount even if the
                    // refresh reported an error.
                    int mret = esxi.UpdateDatastore(true);
                    CLog.WriteLine(string.Format("update ds:{0}, errCode:{1}", mret, m_ErrorInfo.m_nErrorCode));
                    if (m_ErrorInfo.m_nErrorCode != 0)
                        m_ErrorInfo.m_nErrorCode = 0;
                }
                catch (Exception ex) {
                    // An exception from any mount call ends the method with error 4274 and an
                    // empty name.
                    m_ErrorInfo.SetErrorInfo(4274, 0,
                        "[Vhd:ins.GetDSPath.catch] mount nfs to datastore failed1:" + ex.Message);
                    CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                    return "";
                }
            }//create nfs datastore
            // This is the matched, renamed or newly mounted datastore name.
            return dsName;            
        }

        /// <summary>
        /// The service is started only when it is Stopped. ServiceController.Start returns without
        /// waiting for the Running state. A missing service or a refused start is only logged.
        /// </summary>
        private void StartNFSService() {
            string serviceName = "ACBNFSService";
            try
            {
                ServiceController ctl = new ServiceController(serviceName);
                if (ctl.Status.Equals(ServiceControllerStatus.Stopped))
                {
                    ctl.Start();
                }
            }
            catch (Exception ex) { CLog.WriteLine("restart service:" + serviceName + " failed:" + ex.Message); }
        }

        /// <summary>
        /// The list holds nfsServer first and then, when the NFS share is local, each main address
        /// of this machine that differs from it. This order decides the order in which mounts are
        /// tried.
        /// </summary>
        private List<string> GetLocalIps(string nfsServer) {
            List<string> ips = new List<string>();
            ips.Add(nfsServer);
            CLog.WriteLine("islocalNFS?"+(clearEntity.isLocalNFS ? "true":"false"));
            if (clearEntity.isLocalNFS) {
                List<string> localips = PShell.GetMainIpAddress();
                foreach (string ip in localips) {
                    CLog.WriteLine("ip:" + ip);
                    if (ip != nfsServer) {
                        ips.Add(ip);
                        CLog.WriteLine("Add-ip:" + ip);
                    }
                }
            }
            CLog.WriteLine("ipsCnt:" + ips.Count);
            return ips;
        }

        /// <summary>
        /// Writes the VM configuration either straight to a local path or, for a "[datastore] path"
        /// target, through a temporary file that is uploaded and then deleted. Upload errors are
        /// logged only. The returned value comes from SaveVmCongfigInfo, or is -1 when a local
        /// target cannot be written (m_ErrorInfo then says why).
        /// </summary>
        private int SaveVmConfig(CVirtualMachine vm, string cfgPath, Vim25Api.ManagedObjectReference snapsMor) {
            // The service object is not used again in this method.
            ServiceUtil service = vm.GetService();
            int ret = 0;

            //获得上一级方法名
            string methodName = new StackFrame(1).GetMethod().Name;

            if (cfgPath.StartsWith("[")) {
                // The temporary file is named after the VM's UUID under the application's Data
                // folder.
                string cfgTmpPath = AppDomain.CurrentDomain.BaseDirectory + @"Data\" + vm.GetUUid() + "_cfg.txt";

                // In this branch, ret comes only from the out value, and the boolean result is not
                // checked.
                SaveVmCongfigInfo(cfgTmpPath, snapsMor, out ret);
                string retGCHI = esxi.UploadFile(cfgTmpPath, cfgPath);
                // The temporary file is deleted whether or not the upload succeeded. An upload
                // error is only logged and does not change ret.
                System.IO.File.Delete(cfgTmpPath);

                if (!string.IsNullOrEmpty(retGCHI))
                    CLog.WriteLine("[Vhd:" + methodName + ".SaveVmConfig] upload cfg file error:" + retGCHI);
            } else {
                if (!SaveVmCongfigInfo(cfgPath, snapsMor, out ret))
                    ret = -1;
            }

            // Any error code present is prefixed with the caller's name, including one set before
            // this method ran.
            if (m_ErrorInfo.GetErrorCode() != 0)
            {
                m_ErrorInfo.m_strErrorInfo = "[Vhd:" + methodName + ".SaveVmConfig]" +
                    m_ErrorInfo.m_strErrorInfo;
            }
            return ret;
        }

        /// <summary>
        /// Returns the path of the copied or downloaded .vmx file, or "Error:" plus the message
        /// with m_ErrorInfo set to 4241. For example, a first disk at "[ds1] vm/vm.vmdk" gives the
        /// folder "vm/". A target of "[ds2] backup" gives the datastore "ds2" and the result "[ds2]
        /// backup/&lt;vm name&gt;.vmx".
        /// </summary>
        private string DownloadConfig(CVirtualMachine vm, string strPath) {
            string dlcfg;
            try {
                if (strPath.StartsWith("[")) {
                    // The .vmx file is located through the first disk, so the VM must have at
                    // least one disk.
                    CvDisk disk = vm.m_listDisks[0] as CvDisk;
                    // FindDiskDatastore is called for its effect of filling the disk's m_dataStore
                    // before it is read.
                    if (disk.m_dataStore == null)
                        esxi.FindDiskDatastore(disk);
                    CvDatastore ds = disk.m_dataStore;

                    string dsPath = disk.m_strStoragePath;
                    dsPath = dsPath.Substring(dsPath.IndexOf("]") + 1).Trim();
                    dsPath = dsPath.Substring(0, dsPath.LastIndexOf("/") + 1);

                    string cfgDs = strPath.Substring(1, strPath.IndexOf("]") - 1);
                    CvDatastore cfgDsObj = esxi.FindDiskDatastore(cfgDs);

                    esxi.CopyFileBetweenDatastore(ds, dsPath + vm.m_strName + ".vmx", cfgDsObj, strPath + "/" + vm.m_strName + ".vmx");

                    dlcfg = strPath + "/" + vm.m_strName + ".vmx";
                } else {
                    // A target containing any backslash is treated as a Windows path, and the
                    // separator is appended when it is missing.
                    string fsep = strPath.IndexOf(@"\") >= 0 ? @"\" : "/";
                    dlcfg = vm.DownloadConfig(strPath.EndsWith(fsep) ? strPath : strPath + fsep, (DatastoreHttpAttempt attempt) => CLog.WriteLine(BackupDatastoreHttpLog.Completed("vm-config-download", "CvmExtention.DownloadConfig", attempt).ToString()));
                }
            } catch (VsphereDsResolutionException ex) {
                // A datastore resolution failure is logged under the resolver operation, with its
                // reason, candidate count and datastore name, and m_ErrorInfo is replaced with a
                // new object.
                SetCurrentBackupV3Operation("vm-config-download", "VsphereDsPlacementResolver.ResolveVirtualMachineDatastore");
                m_ErrorInfo = new CErrorInfo {
                    m_nErrorCode = 4241,
                    m_nType = 0,
                    m_strErrorInfo = ex.Message
                };
                CLog.WriteLine(V3StructuredLog.Backup.Completed("vm-config-download", "failed", 4241, operation: "VsphereDsPlacementResolver.ResolveVirtualMachineDatastore", fields: new VMHelper.Logging.V3LogField[] {
                    VMHelper.Logging.V3LogField.Value("reason", ex.Reason),
                    VMHelper.Logging.V3LogField.Value("candidateCount", ex.MatchingCandidateCount),
                    VMHelper.Logging.V3LogField.Value("datastoreName", ex.DatastoreName)
                }, message: ex.Message).ToString());
                dlcfg = "Error:" + ex.Message;
            } catch (Exception ex) {
                // Any other exception gets the same code 4241 and is logged with its type and
                // HRESULT.
                m_ErrorInfo = new CErrorInfo {
                    m_nErrorCode = 4241,
                    m_nType = 0,
                    m_strErrorInfo = ex.Message
                };
                CLog.WriteLine(V3StructuredLog.Backup.Completed("vm-config-download", "failed", 4241, operation: "CvmExtention.DownloadConfig", fields: new VMHelper.Logging.V3LogField[] {
                    VMHelper.Logging.V3LogField.Value("exceptionType", ex.GetType().FullName),
                    VMHelper.Logging.V3LogField.Value("hresult", ex.HResult)
                }, message: ex.Message).ToString());
                dlcfg = "Error:" + ex.Message;
            }
            return dlcfg;
        }

        //服务器上的虚拟机
        private int BackupVirtualMachineNvram(string strLocalNvram, string strServerVmPath, string mountPoint)
        {
            //strLocalNvram为本地nvram路径
            //strServerVMPath为虚拟机vmx文件虚拟路径

            int ret = 0;         
            // ret is never changed, so the method returns 0 even after a failure, and errors
            // appear only as a warning log.
            try
            {
                //查找nvram配置文件,如果没有找到,返回正确,虚拟机配置文件下不含nvram文件，无需备份nvram
                string diskname = strServerVmPath.Substring(1, strServerVmPath.IndexOf("]") - 1);
                CvDatastore disk = esxi.FindDiskDatastore(diskname);
                string diskpath = strServerVmPath.Substring(0, strServerVmPath.LastIndexOf("/"));
                diskpath = diskpath.Substring(diskpath.IndexOf("] ") + 2);
                List<CvDatastoreFile> allFiles = disk.ListSubDirectory(diskpath, false, false);
                CvDatastoreFile nvramcfgfile = allFiles.Find(d => d.FullPath.EndsWith(".nvram"));
                if (nvramcfgfile == null)
                {
                    CLog.WriteLine(V3StructuredLog.Backup.Completed("nvram-backup", "skipped", 0, operation: "VhdOperater.BackupVirtualMachineNvram", message: "source NVRAM is absent").ToString());
                    return 0;
                }

                //下载nvram配置文件到本地
                strLocalNvram = Path.Combine(strLocalNvram, nvramcfgfile.FullPath.Substring(nvramcfgfile.FullPath.LastIndexOf("/") + 1));

                // The file name is appended to the .vmx folder, for example "[ds1] vm/" plus
                // "vm.nvram".
                strServerVmPath = strServerVmPath.Substring(0, strServerVmPath.LastIndexOf("/") + 1) + nvramcfgfile.FullPath;
                string downloadResult = esxi.DownloadFile(strLocalNvram, strServerVmPath, (DatastoreHttpAttempt attempt) => CLog.WriteLine(BackupDatastoreHttpLog.Completed("nvram-backup", "VhdOperater.BackupVirtualMachineNvram", attempt).ToString()));
                if (!string.IsNullOrEmpty(downloadResult))
                {
                    throw new Exception("[Vhd:BackupNvram]" + downloadResult);
                }

                if (File.Exists(strLocalNvram))
                {
                    string targetPath = Path.Combine(mountPoint, nvramcfgfile.FullPath.Substring(nvramcfgfile.FullPath.LastIndexOf("/") + 1));
                    // When the download did not land at the mount point already, the file is
                    // copied there, overwriting any existing one, and the local copy is deleted.
                    if (strLocalNvram != targetPath)
                    {
                        File.Copy(strLocalNvram, Path.Combine(mountPoint, nvramcfgfile.FullPath.Substring(nvramcfgfile.FullPath.LastIndexOf("/") + 1)), true);
                        File.Delete(strLocalNvram);
                    }
                }

                CLog.WriteLine(V3StructuredLog.Backup.Completed("nvram-backup", "success", 0, operation: "VhdOperater.BackupVirtualMachineNvram").ToString());
            }
            catch (Exception ex)
            {
                CLog.WriteLine(V3StructuredLog.Backup.Completed("nvram-backup", "warning", ex.HResult, operation: "VhdOperater.BackupVirtualMachineNvram", fields: new VMHelper.Logging.V3LogField[] {
                    VMHelper.Logging.V3LogField.Value("exceptionType", ex.GetType().FullName),
                    VMHelper.Logging.V3LogField.Value("hresult", ex.HResult)
                }, message: ex.Message).ToString());
            }

            return ret;
        }

        /// <summary>
        /// 从源数据存储域拷贝nvram，并改名attach到新虚拟机的配置文件下
        /// </summary>
        /// <param name="srcNvram">源nvram的数据存储路径</param>
        /// <param name="destNvram">目标虚拟机nvram的数据存储路径</param>
        //私有云，公有云上的虚拟机
        private int MigragteVirtualMachineNvram(string srcNvram, string destNvram, bool isSameHost = false)
        {
            //将vmm临时目录下的nvram文件拷贝到VM的数据存储域，源数据可能已经被存放到其他datastore下，需要拷贝到vm所在的datastore下
            int ret = 0;
            // Every call uses the same fixed temporary file under the Data folder.
            string tmpNvram = AppDomain.CurrentDomain.BaseDirectory + @"Data\tmp.nvram";
            string nvramName = "", srcDatastoreFile = "";

            try
            {
                CLog.WriteLine("src nvram:" + srcNvram);
                // The source path is split as in the backup method: "[ds1] vm/x" gives datastore
                // "ds1" and folder "vm".
                string srcDatastoreName = srcNvram.Substring(1, srcNvram.IndexOf("]") - 1);
                CvDatastore disk = esxi.FindDiskDatastore(srcDatastoreName);
                //源nvram的datastore和虚拟机路径
                string srcDatastorePath = srcNvram.Substring(0, srcNvram.LastIndexOf("/"));
                srcDatastorePath = srcDatastorePath.Substring(srcDatastorePath.IndexOf("] ") + 2);

                //从数据存储中获取nvram文件名
                List<CvDatastoreFile> allFiles = disk.ListSubDirectory(srcDatastorePath, false, false);
                CvDatastoreFile nvramcfgfile = allFiles.Find(d => d.FullPath.EndsWith(".nvram"));
                // A source folder without an .nvram file is not an error and returns 0.
                if (nvramcfgfile == null) return 0;

                //从数据存储复制nvram文件到本地
                string downloadResult = esxi.DownloadFile(tmpNvram, "[" + srcDatastoreName + "] " + srcDatastorePath + "/" +
                    nvramcfgfile.FullPath);
                if (!string.IsNullOrEmpty(downloadResult))
                    throw new Exception(downloadResult);
                srcDatastoreFile = "[" + srcDatastoreName + "] " + srcDatastorePath + "/" + nvramcfgfile.FullPath;
                nvramName = nvramcfgfile.FullPath;
                CLog.WriteLine("src nvram Name:" + nvramName);

                //将本地的nvram文件重命名为源虚拟机的名称+nvram
                destNvram = destNvram.Substring(0, destNvram.LastIndexOf("/") + 1) + nvramName;

                CLog.WriteLine("nvram file, local:" + tmpNvram + ",dest:" + destNvram);
                
                if (isSameHost) {
                    // On the same host, the file is copied between datastores by desEsxi, and the
                    // result text is not checked.
                    string retCS = desEsxi.CopyFileBetweenDatastore(srcDatastoreFile, destNvram);
                }
                else {
                    // On another host, the local copy downloaded above is uploaded. An error
                    // string becomes an exception that is only logged.
                    string retUF = desEsxi.UploadFile(tmpNvram, destNvram);
                    if (!string.IsNullOrEmpty(retUF))
                    {

                        throw new Exception(retUF);
                    }
                }
                
            }
            catch (Exception ex)
            {
                string sMessage = "Type :" + ex.GetType().ToString() + "; Message: " + ex.Message;
                CLog.WriteLine("RestoreExistVmNvram Faild; " + sMessage);
            }
            // ret stays 0 on every path, so callers cannot detect a failed migration from the
            // return value.
            return ret;
        }

        public string DeleteFileOrFolder(string strVMFilePath) {
            CLog.WriteLine("vmm65 ver:" + codeVer);
            // On a free host, only the first folder under the datastore is deleted. For example,
            // "[ds1] vm/vm.vmx" removes the whole "vm" folder at ds.m_strStoragePath plus "/vm".
            if (!esxi.m_bFree)
                return esxi.DeleteFileOrFolder(strVMFilePath);
            else {
                string relFolder = strVMFilePath.Substring(strVMFilePath.IndexOf("] ") + 2);
                if (relFolder.IndexOf("/") > 0) relFolder = relFolder.Substring(0, relFolder.IndexOf("/"));

                string strDsName = strVMFilePath.Substring(1, strVMFilePath.IndexOf("]") - 1);
                CvDatastore ds = esxi.FindDiskDatastore(strDsName);
                // An unknown datastore returns an empty string, the same as a successful delete.
                if (ds == null) return "";
                string strDataStorePath = ds.m_strStoragePath + "/" + relFolder;
                return freeEsxi.DeleteFoler(strDataStorePath);
            }
        }

        /// <summary>
        /// 迁移后的虚拟机开机前，将备份的nvram拷贝到虚拟机数据存储域下
        /// </summary>
        private int RestoreExistVmNvram(string strLocalNvram, string strServerVmPath,
            VsphereDsPlacement placement = null,
            RestoreV3LogContext logContext = null,
            RestoreV3EventContext eventContext = null)
        {
            int ret = 0;
            try
            {
                var uploader = new VmRestoreNvramUploader();
                // Everything after the last dot is replaced, so "[ds1] vm/vm.vmx" becomes "[ds1]
                // vm/vm.nvram". A path with no dot fails with error 4218.
                int nvramPos = strServerVmPath.LastIndexOf(".", StringComparison.Ordinal);
                if (nvramPos < 0)
                    throw new InvalidOperationException("target VMX path has no extension");
                strServerVmPath = strServerVmPath.Substring(0, nvramPos) + ".nvram";

                // The upload runs through ExecuteRestoreHttpTransfer, and a non-empty result is
                // turned into an exception.
                string uploadResult = ExecuteRestoreHttpTransfer(
                    "nvram-restore",
                    "CvEsxiExtention.UploadFile",
                    strServerVmPath,
                    "nvram",
                    () => uploader.Upload(esxi, strLocalNvram, strServerVmPath),
                    null);
                if (!string.IsNullOrEmpty(uploadResult))
                    throw new Exception("[RestoreExistVmNvram] " + uploadResult);
            }
            catch (Exception ex)
            {
                string errorMessage = "Type :" + ex.GetType().ToString() + "; Message: " + ex.Message;
                // Any failure sets error 4218 in m_ErrorInfo, records the vm-create-or-register
                // step as failed, and returns 4218.
                ret = 4218;
                m_ErrorInfo.SetErrorInfo(ret, ex.HResult, errorMessage);
                CFunLog.SetFailureStep(RestoreStageLog.Create("vm-create-or-register", "failed",
                    ret, "nvram-restore", message: errorMessage));
            }
            return ret;
        }

        /// <summary>
        /// 删除本地备份目录下的某个文件夹 
        /// </summary>
        /// <param name="strVMFilePath">VM配置文件的相对路径要比磁盘路径更长</param>
        /// <param name="strDiskPath">此参数优先，若有值，优先删除此配置文件</param>
        public int DeleteLocal(string strVMFilePath, string strDiskPath, string mountDir)
        {
            //35还原时，传递的参数是硬盘路径不是vm配置文件路径，这里逻辑对调
            CLog.WriteLine("vmm65 ver:" + codeVer);
            // The disk path is deleted first, with the mount folder, and only its result is
            // returned. The VM file path is deleted afterwards with an empty mount folder, and its
            // result is ignored.
            int ret = DeleteLocal(strDiskPath, mountDir);
            if (!string.IsNullOrEmpty(strVMFilePath))
                DeleteLocal(strVMFilePath, "");
            return ret;
        }//end public int DeleteLocal(string strVMFilePath, string strDiskPath, string mountDir)
    }//end class
}
