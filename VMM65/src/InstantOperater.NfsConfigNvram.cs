/*
 * Handles host datastores and NFS shares when backing up and restoring virtual machines. It maps a
 * share path to a mounted NFS datastore, reusing, testing, unmounting or mounting one as needed.
 * It copies VM config and NVRAM files between local folders and datastores, deletes backup
 * folders, and creates destination folders. Any path starting with "[" is read as a datastore path
 * in the form "[name] folder/file"; any other path is a local or share path. The methods share the
 * host wrappers esxi, freeEsxi and desEsxi, the clearEntity flags and m_ErrorInfo, which most
 * failure branches fill in. Failures come back as "", a string starting with "Error:", or a
 * numeric code, depending on the method.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Vim25Api;
using VMCommon;
using VMHelper;
using RPC.TASK;
using RPC.CMN;

namespace VMM65
{
    /// <summary>
    /// 操作类
    /// </summary>
    public partial class InstantOperater
    {
        /// <summary>
        /// 转换路径为到esx主机的映射路径名
        /// </summary>
        /// <param name="fullPath">路径</param>
        /// <param name="splitChar">/</param>
        /// <returns></returns>
        private string GetDatastorePathByNFSPath(string fullPath, string splitChar, string nfsName)
        {
            // Strips every leading separator or "?" so the host name becomes the first split part;
            // for "\\\\server\\share\\dir\\" with splitChar "\\" this leaves
            // "server\\share\\dir\\".
            while (true)
            {
                if (fullPath.StartsWith(splitChar) || fullPath.StartsWith("?"))
                    fullPath = fullPath.Substring(1);
                else
                { break; }
            }
            // At most one trailing backslash and then one trailing slash are removed, so
            // "server\\share\\dir\\" becomes "server\\share\\dir".
            if (fullPath.EndsWith("\\"))
                fullPath = fullPath.Substring(0, fullPath.Length - 1);
            if (fullPath.EndsWith("/"))
                fullPath = fullPath.Substring(0, fullPath.Length - 1);

            CLog.WriteLine("nfs base:" + fullPath);
            // The split needs at least two parts (host and share).
            string[] sp = fullPath.Split(splitChar.ToCharArray());
            // The first part is taken as the NFS server host and the second as the share or first
            // folder under it.
            string serverhost = sp[0];
            string srcPath = sp[1];

            //把所有名称$aomeinfs_打头的nfs，都视为一个，当作本地nfs处理
            string dsName = srcPath;
            // A share already starting with "$" keeps its own name as both datastore name and
            // export path. Otherwise the datastore is named with the fixed prefix plus nfsName, or
            // a new GUID when nfsName is empty, so an empty nfsName gives a different name on each
            // call.
            if (!srcPath.StartsWith("$"))
            {
                dsName = "$aomeinfs_" + (string.IsNullOrEmpty(nfsName) ? Guid.NewGuid().ToString() : nfsName);
                // Every segment after the host forms the export path, the base folder itself; for
                // "host/a/b/c/d" this gives "/a/b/c/d".
                srcPath = "/" + string.Join("/", sp.Skip(1));
            }

            CLog.WriteLine("ds name:" + dsName);
            // Item1 carries an error text and is empty on success; Item2 is the datastore list.
            Tuple<string, List<CvDatastore>> dsList = esxi.ListDatastore(true);
            if (!string.IsNullOrEmpty(dsList.Item1))
            {
                m_ErrorInfo.SetErrorInfo(4238, 0, string.Format("List Esxi datastore failed:{0}", dsList));
                CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                return "";
            }

            int dsIndex = 0;
            bool existDSFromNas = false;
            // Server and export path in "host:path" form, e.g. "server:/share/dir", for comparison
            // with each datastore's device UUID.
            string nfsPath = serverhost + ":" + srcPath;
            CLog.WriteLine("nfs Path:" + nfsPath);

            // Holds the server plus, for a local NFS setup, this machine's own addresses, so a
            // datastore mounted through any of them counts as the same share.
            List<string> ipList = GetLocalIps(serverhost);
            bool existDsName = false;

            // Scans the datastores for one already backed by this share; the first match stops the
            // scan and its name is reused.
            for (int i = 0; i < dsList.Item2.Count; i++)
            {
                CvDatastore ds = dsList.Item2[i];
                CLog.WriteLine("devUUId:" + ds.m_strDevUuid + ",devName:" + ds.m_strDevName);
                // Recorded before any rename below, so it reflects only the name chosen from the
                // path or nfsName.
                if (ds.m_strDevName == dsName)
                {
                    existDsName = true;
                }
                // Aligns nfsPath's separators with the style the datastore UUID uses, so the
                // string comparisons below are not defeated by slash direction alone.
                if (ds.m_strDevUuid.IndexOf("/") > 0)
                    nfsPath = nfsPath.Replace("\\", "/");
                else if (ds.m_strDevUuid.IndexOf("\\") > 0)
                    nfsPath = nfsPath.Replace("/", "\\");
                string[] ipAndPath = ds.m_strDevUuid.Split(':');
                // A match is any of: identical UUID, nfsPath starting with the UUID, datastore
                // name equal to the export path on a known address, UUID "ip:path" with path equal
                // to srcPath on a known address, or a NAS datastore whose first two device names
                // are a known address and srcPath.
                if (nfsPath == ds.m_strDevUuid || nfsPath.StartsWith(ds.m_strDevUuid)
                    || ((srcPath == ds.m_strDevName) && ipList.Contains(ipAndPath[0])) || (ipAndPath.Length > 1 && srcPath == ipAndPath[1] && ipList.Contains(ipAndPath[0]))
                    || (ds.m_isNas && ipList.Contains(ds.m_deviceNames[0]) && srcPath == ds.m_deviceNames[1])
                    )
                {
                    dsName = ds.m_strDevName;
                    CLog.WriteLine("find exist datastore:" + dsName + ",path:" + ds.m_strStoragePath);
                    existDSFromNas = true;
                    break;
                }
                else if (ds.m_strDevName == dsName)
                {
                    // A datastore already holds this name but points somewhere else, so a numbered
                    // fallback name is used. Later iterations compare against the new name, which
                    // can raise the counter again.
                    if (ds.m_strDevUuid.Length > nfsPath.Length && ds.m_strDevUuid.IndexOf(nfsPath)<0)
                    {
                        dsIndex++;
                        dsName = "dortavikNfs" + dsIndex;
                    }
                }
            }

            // This runs both when a matching datastore was found and when only the name is taken.
            // In the second case existDSFromNas is already false, so a mount is attempted below
            // either way.
            if (existDSFromNas|| (!existDSFromNas&& existDsName))
            {
                //测试这个可用不
                var ds = esxi.FindDiskDatastore(dsName);
                if (ds != null)
                {
                    List<CvDatastoreFile> files = null;
                    CLog.WriteLine("begin test ds");
                    try
                    {
                        // A directory listing serves as the access test; an exception is only
                        // logged and treated like a null result.
                        files = ds.ListDirectory();
                    }
                    catch (Exception exx) {
                        CLog.WriteLine("test nfs datastore get error:" + exx.Message);
                    }
                    // An unreachable datastore is unmounted, through freeEsxi on a free host or
                    // through esxi otherwise, and the storage is then refreshed. Only a successful
                    // unmount clears existDSFromNas, which leads to a fresh mount under the same
                    // name. Exceptions here are swallowed.
                    if (files == null)
                    {
                        CLog.WriteLine("    test ds result:cannot access.");
                        try
                        {
                            string ret = "";
                            if (clearEntity.isFreeEsxi)
                            {
                                ret = freeEsxi.UnmountNfsDatastore(dsName);
                                freeEsxi.RefreshVMFS();
                            }
                            else
                            {
                                ret = esxi.RemoveNfsDatastore(ds.m_datastoreMor);
                                esxi.RefreshVMFS();
                            }
                            if (!string.IsNullOrEmpty(ret))
                            {
                                CLog.WriteLine("    unmount datastore failed." + ret);
                            }
                            else
                            {
                                CLog.WriteLine("    unmount datastore ok.");
                                existDSFromNas = false;
                            }
                        }
                        catch { }
                    }


                }

            }
            // No usable datastore remains, so one is mounted, trying each address from GetLocalIps
            // in order; that list always holds at least the server itself.
            if (!existDSFromNas)
            {
                CLog.WriteLine("create nfs datastore:" + dsName);
                // Reused as the position in ipList, so the mount loop can tell when it is on the
                // last address.
                dsIndex = -1;
                string ret = "";
                try
                {
                    // NFS export paths are passed to the host with forward slashes.
                    srcPath = srcPath.Replace("\\", "/");
                    foreach (var ipAdd in ipList)
                    {
                        CLog.WriteLine("test-conn:" + ipAdd);

                        dsIndex++;
                        if(clearEntity.isFreeEsxi)
                            ret = freeEsxi.MountNfsToDatastore(ipAdd, srcPath, dsName);
                        else
                            ret = esxi.MountNfsToDatastore(ipAdd, srcPath, dsName, null, null);

                        CLog.WriteLine("moutn-nfs,ip:" + ipAdd + ",result:" + ret);

                        // An empty result or an "already exists" message counts as success. Any
                        // other message is accepted if the datastore exists afterwards. Otherwise
                        // the next address is tried, and only the last address's failure returns
                        // error 4274 with "".
                        if (!string.IsNullOrEmpty(ret) && ret.IndexOf("already exists") < 0)
                        {
                            if (esxi.ExistDatastore(dsName))
                                CLog.WriteLine("mnt:datastore exist.");
                            if (!esxi.ExistDatastore(dsName))
                            {
                                if (dsIndex < ipList.Count - 1)
                                {
                                    continue;
                                }
                                m_ErrorInfo.SetErrorInfo(4274,
                                    0, "mount nfs to datastore failed:" + ret);
                                CLog.WriteLine("NFS:" + m_ErrorInfo.m_strErrorInfo);
                                return "";
                            }
                            break;
                        }
                        break;
                    }

                    // The datastore list is refreshed after a mount. Any error code left in
                    // m_ErrorInfo is then cleared, so the refresh cannot make a successful mount
                    // look like a failure.
                    CLog.WriteLine("create nfs datastore:OK");
                    int iRet = esxi.UpdateDatastore(true);
                    CLog.WriteLine(string.Format("update ds:{0}, errCode:{1}", iRet, m_ErrorInfo.m_nErrorCode));
                    if (m_ErrorInfo.m_nErrorCode != 0)
                        m_ErrorInfo.m_nErrorCode = 0;
                }
                catch (Exception ex)
                {
                    m_ErrorInfo.SetErrorInfo(4274,
                        0, "mount nfs to datastore failed1:" + ex.Message);
                    CLog.WriteLine(m_ErrorInfo.m_strErrorInfo);
                    return "";
                }
            }

            // The name of the reused or newly mounted datastore, which may be the prefixed name,
            // the share's own "$" name, an existing datastore's name, or a numbered fallback.
            return dsName;
        }

        /// <summary>
        /// Restarts the named Windows service if it is running, or starts it if it is stopped; in
        /// any other state, such as a pending one, it does nothing. WaitForStatus has no timeout,
        /// so the call blocks until the service has stopped. Failures, including a missing service,
        /// are only logged.
        /// </summary>
        private void StartNFSService()
        {
            string serviceName = "ACBNFSService";
            try
            {
                ServiceController sc = new ServiceController(serviceName);
                if (sc.Status.Equals(ServiceControllerStatus.Stopped))
                {
                    sc.Start();
                }
                else if (sc.Status.Equals(ServiceControllerStatus.Running))
                {
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped);
                    sc.Start();
                }
            }
            catch(Exception EX)
            {
                CLog.WriteLine("restart service:" + serviceName +" failed:"+EX.Message);
            }
        }

        /// <summary>
        /// Returns the NFS server address as the first entry, so the mount loop tries it first.
        /// When clearEntity.isLocalNFS is set, this machine's main IP addresses follow, skipping
        /// any equal to the server so it is not added twice.
        /// </summary>
        private List<string> GetLocalIps(string nfsServer)
        {
            List<string> ipList = new List<string>();
            ipList.Add(nfsServer);
            CLog.WriteLine("islocalNFS?" + (clearEntity.isLocalNFS ? "true":"false"));
            if (clearEntity.isLocalNFS)
            {
                List<string> iplist1 = PShell.GetMainIpAddress();
                foreach (string ip in iplist1)
                {
                    CLog.WriteLine("ip:" + ip);
                    if (ip != nfsServer)
                    {
                        ipList.Add(ip);
                        CLog.WriteLine("Add-ip:" + ip);
                    }
                }
            }
            CLog.WriteLine("ipsCnt:" + ipList.Count);
            return ipList;
        }
        /// <summary>
        /// 保存虚拟机配置文件
        /// </summary>
        /// <param name="vm">虚拟机</param>
        /// <returns>是否成功</returns>

        private int SaveVmConfig(CVirtualMachine vm, string cfgPath, ManagedObjectReference snapsMor)
        {
            ServiceUtil s = vm.GetService();
            int iRet = 0;
            //备份虚拟机配置文件
            //    读取配置文件信息
            if (cfgPath.StartsWith("["))
            {
                string tmpCfgPath = AppDomain.CurrentDomain.BaseDirectory + "Data\\" + vm.GetUUid() + "_cfg.txt";

                SaveVmCongfigInfo(tmpCfgPath, snapsMor, out iRet);

                // The temp file is deleted either way; a failed upload is reported as an error.
                string upload = esxi.UploadFile(tmpCfgPath, cfgPath);
                File.Delete(tmpCfgPath);
                if (!string.IsNullOrEmpty(upload))
                {
                    m_ErrorInfo.SetErrorInfo(CErrorCode.VMM_BACKUP_VM_FAILED, CErrorInfo.OWN, upload);
                    CLog.WriteLine("upload vm cfg failed:" + upload);
                }

            }
            else
            {
                if (!SaveVmCongfigInfo(cfgPath, snapsMor, out iRet))
                    iRet = -1;
            }
            return iRet;
        }

        /// <summary>
        /// 备份cfg文件
        /// </summary>
        /// <param name="vm"></param>
        /// <param name="strPath"></param>
        /// <returns></returns>
        private string DownloadConfig(CVirtualMachine vm, string strPath)
        {
            try
            {
                if (strPath.StartsWith("["))
                {
                    // The source folder is taken from the first disk's storage path, and its
                    // datastore is looked up when not yet known. This assumes the .vmx lies next
                    // to that disk and is named after the VM.
                    CvDisk test = vm.m_listDisks[0] as CvDisk;
                    if (test.m_dataStore == null)
                        esxi.FindDiskDatastore(test);
                    var srcds = test.m_dataStore;
                    var fPath = test.m_strStoragePath;
                    // For "[ds1] vm1/vm1.vmdk" this gives "vm1/vm1.vmdk" and then "vm1/", the
                    // folder including its trailing slash.
                    fPath = fPath.Substring(fPath.IndexOf("]") + 1).Trim();
                    fPath = fPath.Substring(0, fPath.LastIndexOf("/") + 1);

                    // The target datastore name is the text between "[" and "]", e.g. "ds1" from
                    // "[ds1] backup".
                    string dStoreName = strPath.Substring(1, strPath.IndexOf("]") - 1);
                    var dds = esxi.FindDiskDatastore(dStoreName);
                    esxi.CopyFileBetweenDatastore(srcds, fPath + vm.m_strName + ".vmx", dds, strPath + "/" + vm.m_strName + ".vmx");
                    return strPath + "/" + vm.m_strName + ".vmx";
                }
                // For a local target, the separator style is chosen by whether a backslash
                // appears, and one is appended when missing before the VM's own download runs.
                string type = strPath.IndexOf("\\") >= 0 ? "\\" : "/";

                return vm.DownloadConfig(strPath.EndsWith(type) ? strPath : (strPath + type));
            }
            catch (Exception ex)
            {
                // update task info
                m_ErrorInfo = new CErrorInfo()
                {
                    m_nErrorCode = CErrorCode.VMM_BACKUP_VM_FAILED,
                    m_nType = CErrorInfo.OWN,
                    m_strErrorInfo = ex.Message
                };
                CLog.WriteLine("download vm cfg failed:"+ex.Message);
                return "Error:" + ex.Message;
            }
        }

        /// <summary>
        /// 备份vm nvram信息
        /// </summary>
        /// <param name="strLocalNvram">本地保存目录</param>
        /// <param name="strServerVmPath">虚拟机文件路径</param>
        /// <returns></returns>
        private int BackupVirtualMachineNvram(string strLocalNvram, string strServerVmPath)
        {
            int iRet = 0;
            try
            {
                // For "[ds1] vm1/vm1.vmx" the datastore is "ds1" and the folder is "vm1":
                // everything up to the last "/", then past "] ".
                string strDstDsName = strServerVmPath.Substring(1, strServerVmPath.IndexOf("]") - 1);
                CvDatastore cvDs = this.esxi.FindDiskDatastore(strDstDsName);
                string strVmPath = strServerVmPath.Substring(0, strServerVmPath.LastIndexOf("/"));
                strVmPath = strVmPath.Substring(strVmPath.IndexOf("] ") + 2);
                List<CvDatastoreFile> all_files = cvDs.ListSubDirectory(strVmPath, false, false);
                // Takes the first listed file ending in ".nvram".
                CvDatastoreFile NvramFile = all_files.Find((CvDatastoreFile d) => d.FullPath.EndsWith(".nvram"));
                if (NvramFile == null)
                {
                    CLog.WriteLine("nvram not found.");
                    return 0;
                }
                // The local file keeps the name after the last "/". The server path is the .vmx
                // folder plus the listed FullPath.
                strLocalNvram = Path.Combine(strLocalNvram, NvramFile.FullPath.Substring(NvramFile.FullPath.LastIndexOf("/") + 1));
                strServerVmPath = strServerVmPath.Substring(0, strServerVmPath.LastIndexOf("/") + 1) + NvramFile.FullPath;
                
                string download = esxi.DownloadFile(strLocalNvram,strServerVmPath);
                if (!string.IsNullOrEmpty(download))
                {
                    throw new Exception(download);
                }
            }
            catch (Exception e)
            {
                string message = "Type :" + e.GetType().ToString() + "; Message: " + e.Message;
                CLog.WriteLine("BackupVirtualMachineNvram Faild; " + message);
               
            }
            return iRet;
        }


        /// <summary>
        /// 迁移虚拟机的nvram文件
        /// </summary>
        /// <param name="srcNvram"></param>
        /// <param name="destNvram"></param>
        /// <returns></returns>
        private int MigragteVirtualMachineNvram(string srcNvram, string destNvram, bool isSameHost = false)
        {
            //需要先下载到临时目录，然后上传
            //下载，原路径信息从_vmx获取

            int iRet = 0;
            string strLocalNvram = AppDomain.CurrentDomain.BaseDirectory + "Data\\tmp.nvram";
            try
            {
                string nvramName = "";
                string tempFileonServer = "";
                CLog.WriteLine("src nvram:" + srcNvram);

                //Download file from ds path
                string strSrcDsName = srcNvram.Substring(1, srcNvram.IndexOf("]") - 1);
                CvDatastore srcDs = this.esxi.FindDiskDatastore(strSrcDsName);
                string strVmPath = srcNvram.Substring(0, srcNvram.LastIndexOf("/"));
                strVmPath = strVmPath.Substring(strVmPath.IndexOf("] ") + 2);
                List<CvDatastoreFile> all_files = srcDs.ListSubDirectory(strVmPath, false, false);
                CvDatastoreFile NvramFile = all_files.Find((CvDatastoreFile d) => d.FullPath.EndsWith(".nvram"));
                if (NvramFile == null)
                {
                    return 0;
                }
                
                string download = esxi.DownloadFile(strLocalNvram, "[" + strSrcDsName + "] "+ strVmPath + "/" + NvramFile.FullPath);
                if (!string.IsNullOrEmpty(download)) throw new Exception(download);
                tempFileonServer= "[" + strSrcDsName + "] " + strVmPath + "/" + NvramFile.FullPath;

                nvramName = NvramFile.FullPath;
                CLog.WriteLine("src nvram Name:" + nvramName);

                // Replaces the file name in destNvram with the source name, e.g. "[ds2]
                // vm1/vm1.vmx" plus "vm1.nvram" gives "[ds2] vm1/vm1.nvram".
                destNvram = destNvram.Substring(0, destNvram.LastIndexOf("/") + 1) + nvramName;
                CLog.WriteLine("nvram file, local:" +
                    strLocalNvram + ",dest:" + destNvram);

                if (isSameHost)
                {
                    desEsxi.CopyFileBetweenDatastore(tempFileonServer, destNvram);
                }
                else
                {
                    string uploadret = desEsxi.UploadFile(strLocalNvram,destNvram);
                    if (!string.IsNullOrEmpty(uploadret))
                    {
                        throw new Exception(uploadret);
                    }
                }
            }
            catch (Exception e)
            {
                string message = "Type :" + e.GetType().ToString() + "; Message: " + e.Message;
                CLog.WriteLine("RestoreExistVmNvram Faild; " + message);
            }
            return iRet;
        }

        /// <summary>
        /// 删除datastore中相关文件
        /// </summary>
        /// <param name="strVMFilePath">文件路径</param>
        /// <returns></returns>
        public string DeleteFileOrFolder(string strVMFilePath)
        {
            if (!esxi.m_bFree)
                return esxi.DeleteFileOrFolder(strVMFilePath);
            else
            {
                string folder = strVMFilePath.Substring(strVMFilePath.IndexOf("] ") + 2);
                if (folder.IndexOf("/") > 0)
                    folder = folder.Substring(0,folder.IndexOf("/"));
                string s_dsName = strVMFilePath.Substring(1, strVMFilePath.IndexOf("]") - 1);
                CvDatastore ds = esxi.FindDiskDatastore(s_dsName);
                if (ds == null)
                    return "";
                string localPath = ds.m_strStoragePath  + "/" + folder;
                return freeEsxi.DeleteFoler(localPath);
            }
        }

        /// <summary>
        /// 恢复存在vm nvram信息
        /// </summary>
        /// <param name="strLocalNvram">备份机器  xx.txt</param>
        /// <param name="strServerVmPath">恢复机器  xx.vmx</param>
        /// <returns></returns>
        private int RestoreExistVmNvram(string strLocalNvram, string strServerVmPath)
        {
            int iRet = 0;
            try
            {
                // Drops the "\\?\" long-path prefix and everything before it from the local file
                // path.
                if (strLocalNvram.IndexOf("\\\\?\\") >= 0)
                {
                    strLocalNvram = strLocalNvram.Substring(strLocalNvram.IndexOf("\\\\?\\") + 4);
                }
                // "[ds1] vm1/vm1.vmx" becomes "[ds1] vm1/vm1.nvram". A path without a "." uploads
                // nothing.
                if (strServerVmPath.LastIndexOf(".") >= 0)
                {
                    strServerVmPath = strServerVmPath.Substring(0, strServerVmPath.LastIndexOf(".")) + ".nvram";
                    string upload = esxi.UploadFile(strLocalNvram, strServerVmPath);
                    if (!string.IsNullOrEmpty(upload))
                    {
                        throw new Exception(upload);
                    }
                }

                
            }
            catch (Exception e)
            {
                string message = "Type :" + e.GetType().ToString() + "; Message: " + e.Message;
                CLog.WriteLine("RestoreExistVmNvram Faild; " + message);
            }
            return iRet;
        }

        /// <summary>
        /// The disk path is deleted first and only its result is returned; the result for the VM
        /// file path is ignored.
        /// </summary>
        public int DeleteLocal(string strVMFilePath, string strDiskPath)
        {
            int res = DeleteLocal(strDiskPath);
            if(!string.IsNullOrEmpty(strVMFilePath))
                DeleteLocal(strVMFilePath);
            return res;
        }

        /// <summary>
        /// Deletes a backup folder directly on this machine's disk when its datastore is an NFS
        /// export. The datastore's export path is mapped to a local folder, and the datastore may
        /// be unmounted first. Returns 0 when there is nothing to do or the delete succeeds.
        /// Returns 4283 when the unmount fails, 4282 when the folder cannot be removed, and 4293
        /// when no local path can be resolved.
        /// </summary>
        public int DeleteLocal(string strVMFilePath)
        {
            CLog.WriteLine("Vmm65:4.0");
            if (string.IsNullOrEmpty(strVMFilePath))
            {
                CLog.WriteLine("delPath is empty.");
                return 0;
            }

            CLog.WriteLine("del-folder0:" + strVMFilePath);
            // With no "] " present the path is taken as it is.
            string folder = strVMFilePath.IndexOf("] ") < 0 ? strVMFilePath : strVMFilePath.Substring(strVMFilePath.IndexOf("] ") + 2);
            CLog.WriteLine("del-folder1:" + folder);
            // The folder is cut at the last "/", so "vm1/vm1.vmx" gives "vm1" and "a/b/c.vmdk"
            // gives "a\\b". A name without a slash is kept whole.
            if (folder.IndexOf("/") > 0)
            {
                folder = folder.Substring(0, folder.LastIndexOf("/")).Replace("/","\\");
                CLog.WriteLine("del-folder2:" + folder);
            }
            string s_dsName = strVMFilePath.Substring(1, strVMFilePath.IndexOf("]") - 1);
            CvDatastore ds = esxi.FindDiskDatastore(s_dsName);
            // Only datastores with a "host:path" UUID or with device names are handled; any other
            // datastore, or one not found, returns 0.
            if (ds != null && (ds.m_strDevUuid.IndexOf(":") > 0 || ds.m_deviceNames.Count != 0))
            {
                string nfspath = "";
                // The export path comes from the UUID part after ":", or else from the second
                // device name.
                if (ds.m_strDevUuid.IndexOf(":") > 0)
                    nfspath = ds.m_strDevUuid.Split(':')[1];
                else if(ds.m_deviceNames.Count>1)
                    nfspath = ds.m_deviceNames[1];
                if (string.IsNullOrEmpty(nfspath))
                {
                    CLog.WriteLine(string.Format("dsDevUID:{0};dsDN:{1}", ds.m_strDevUuid, ds.m_deviceNames));
                    return 0;
                }

                if (nfspath.StartsWith("/"))
                    nfspath = nfspath.Substring(1);
                string path = nfspath;
                // Prefixed share names are resolved through PShell. Any other export path is read
                // as drive letter plus path, so "D/exports/x" becomes "D:\\exports\\x".
                if(nfspath.ToLower().StartsWith("$aomeinfs"))
                {
                    string msg = "";
                    path = PShell.GetNfsLocalPath(nfspath, out msg);
                }
                else
                {
                    path = path.Insert(1, ":").Replace("/", "\\");
                }
                CLog.WriteLine("nslo:" + path);
                if (!path.StartsWith("Error:"))
                {
                    CLog.WriteLine("del-local:" + path);
                    string dependedFolder = path + "\\dependpoint";
                    // When the export holds a "dependpoint" folder, the datastore is unmounted if
                    // no other folder remains. That means at most one subfolder, or exactly two
                    // where one ends with the folder being deleted.
                    if(Directory.Exists(dependedFolder))
                    {
                        CLog.WriteLine("rm dependent.");
                        List<string> myList = Directory.GetDirectories(path).ToList();
                        string check = myList.Find((string d) => d.EndsWith("\\" + folder));
                        if (myList.Count <= 1 || (check!=null && myList.Count==2))
                        {
                            //清理datastore

                            string ret = "";
                            if (esxi.m_bFree)
                            {
                                ret = freeEsxi.UnmountNfsDatastore(s_dsName);
                                freeEsxi.RefreshVMFS();
                            }
                            
                            else
                            {
                                ret =esxi.RemoveNfsDatastore(ds.m_datastoreMor);
                                esxi.RefreshVMFS();
                            }

                            if (!string.IsNullOrEmpty(ret))
                            {
                                CLog.WriteLine("    unmount datastore failed." + ret);
                                return 4283;
                            }
                            else
                            {
                                CLog.WriteLine("    unmount datastore ok.");
                            }
                            
                        }
                    }
                    // The target folder under the local export; a missing folder counts as already
                    // deleted.
                    string delp = path + "\\" + folder;
                    if (!Directory.Exists(delp))
                        return 0;
                    // Logged on failure to show the stage reached: "0" for the first recursive
                    // delete, "1" for the retry, "2" for the file-by-file pass, and "4" for the
                    // final delete.
                    string deleteState = "0";
                    try
                    {
                        CLog.WriteLine("del dir:" + delp);
                        
                        Directory.Delete(delp, true);
                        deleteState = "1";
                        if (!Directory.Exists(delp))
                            return 0;
                        CLog.WriteLine("del dir2:" + delp);
                        Directory.Delete(delp, true);
                        if (!Directory.Exists(delp))
                            return 0;
                        deleteState = "2";
                        CLog.WriteLine("del dir3:" + delp);
                        // After two failed recursive deletes, each file is deleted on its own and
                        // single failures are skipped, before a last recursive delete.
                        string[] files = Directory.GetFiles(delp);
                        CLog.WriteLine("cannot delete del file count" + files.Length);
                        foreach (string s in files)
                        {
                            try
                            {
                                CLog.WriteLine("del file:" + s);
                                File.Delete(s);
                            }
                            catch (Exception ex)
                            {
                                CLog.WriteLine("del file failed:"+ex.Message);
                                continue;
                            }
                        }
                        deleteState = "4";
                        Directory.Delete(delp, true);
                        deleteState = "6";
                        if (Directory.Exists(delp))
                        {
                            CLog.WriteLine("cannot delete del dir:" + delp);
                            return 4282;
                        }
                        CLog.WriteLine("del finish");
                    }
                    catch (Exception ex)
                    {
                        CLog.WriteLine("del dir:" + delp + " failed.debugCode:" + deleteState + 
                            ";msg:" + ex.Message);
                        return 4282;
                    }
                    return 0;
                }else
                    return 4293;
            }
            else
                return 0;
        }

        /// <summary>
        /// 在目标路径下创建目录AomeiBackup
        /// </summary>
        /// <param name="strDesPath"></param>
        /// <param name="strNasPath"></param>
        /// <returns></returns>
        private int CreateDestDirectory(ITaskCallBack m_callBack, string strDesPath, CVirtualMachine vm, string strNasPath, int BackupModel)
        {
            if (!strDesPath.StartsWith("["))
            {
                try
                {
                    if (!System.IO.Directory.Exists(strDesPath))
                    {
                        int Ret = 0;
                        // A nonzero return from CreateBackupDirectory fails the task with
                        // VMM_CREATE_FOLDER_FAILED and disconnects strNasPath.
                        if ((Ret = VDDKWrapper.CVDDkOperater.CreateBackupDirectory(strDesPath)) != 0)
                        {
                            m_ErrorInfo.SetErrorInfo(CErrorCode.VMM_CREATE_FOLDER_FAILED, Ret, "");
                            CLog.WriteLine("CreateDirectory" + Ret);
                            if (m_callBack != null)
                            {
                                m_callBack.SetTaskItemCompletedSize(m_iTaskId, vm.GetUUid(), m_iProgress);
                                m_callBack.SetTaskItemRealBackupMode(m_iTaskId, vm.GetUUid(), (int)BackupModel);
                                m_callBack.SetTaskItemStat(m_iTaskId, vm.GetUUid(), emTaskStat.TASK_STAT_FAILED);
                                m_callBack.SetTaskItemResult(m_iTaskId, vm.GetUUid(), emTaskResult.TASK_RESULT_FAILED, m_ErrorInfo.GetErrorCode(), m_ErrorInfo.GetErrorInfo());
                            }
                            DisConnectRemotePath(strNasPath);
                            return CErrorCode.VMM_CREATE_FOLDER_FAILED;
                        }
                    }
                }
                catch (Exception e)
                {
                    // An exception while checking or creating the folder is reported as
                    // VMM_CREATE_DISK_FAILED with the exception's HResult, and strNasPath is
                    // disconnected too.
                    string message = "Type: " + e.GetType() + ", Message: " + e.Message.ToString();
                    m_ErrorInfo.SetErrorInfo(CErrorCode.VMM_CREATE_DISK_FAILED, e.HResult, message);
                    if (m_callBack != null)
                    {
                        m_callBack.SetTaskItemCompletedSize(m_iTaskId, vm.GetUUid(), m_iProgress);
                        m_callBack.SetTaskItemRealBackupMode(m_iTaskId, vm.GetUUid(), (int)BackupModel);
                        m_callBack.SetTaskItemStat(m_iTaskId, vm.GetUUid(), emTaskStat.TASK_STAT_FAILED);
                        m_callBack.SetTaskItemResult(m_iTaskId, vm.GetUUid(), emTaskResult.TASK_RESULT_FAILED, m_ErrorInfo.GetErrorCode(), m_ErrorInfo.GetErrorInfo());
                    }
                    CLog.WriteLine("CreateDirectory failed! HRESULT: " + e.HResult + ", " + message);
                    DisConnectRemotePath(strNasPath);
                    return CErrorCode.VMM_CREATE_DISK_FAILED;
                }
            }
            else
            {
                //create dir on dest ds.
                string dsName = strDesPath.Substring(1, strDesPath.IndexOf("]") - 1);
                CvDatastore desDs = this.esxi.FindDiskDatastore(dsName);
                string createdir = "";
                // CreateFolder signals failure by returning text starting with "Error:"; this
                // branch reports the task as failed but does not disconnect strNasPath.
                string diskdir=desDs.CreateFolder(strDesPath, out createdir, false, "aomeibackup");
                if (diskdir.StartsWith("Error:"))
                {
                    // update task info
                    m_ErrorInfo.SetErrorInfo(CErrorCode.VMM_CREATE_DISK_FAILED, CErrorInfo.OWN, diskdir);
                    if (m_callBack != null)
                    {
                        m_callBack.SetTaskItemCompletedSize(m_iTaskId, vm.GetUUid(), m_iProgress);
                        m_callBack.SetTaskItemRealBackupMode(m_iTaskId, vm.GetUUid(), (int)BackupModel);
                        m_callBack.SetTaskItemStat(m_iTaskId, vm.GetUUid(), emTaskStat.TASK_STAT_FAILED);
                        m_callBack.SetTaskItemResult(m_iTaskId, vm.GetUUid(), emTaskResult.TASK_RESULT_FAILED, m_ErrorInfo.GetErrorCode(), diskdir);
                    }
                    return CErrorCode.VMM_CREATE_DISK_FAILED;
                }
            }
            return 0;
        }

    }
}
