/*
 * Gathers the disk details needed to back up a virtual machine and to line up a destination
 * machine's disks with the source. GetDestVmDiskNames creates a snapshot and lists the disk file
 * names of the live VM; it returns the snapshot reference and a name list, the same kinds of
 * values GetSrcVmDiskInfo takes. GetSrcVmDiskInfo reads the devices of a snapshot, maps controller
 * keys to adapter type numbers, renames disks whose names contain non-ASCII text or clash by case,
 * and records independent disks as not backed up. For every other disk it loads the changed
 * extents since the last change ID, writes them to one shared change.aci file and adds a
 * BACKUP_DISK_PARAM to lstDisks. CheckAndAttachDisk finds non-independent source disks missing
 * from the last backup or from the destination and attaches them. All three share clearEntity's
 * disk lists, the vSphere connection in m_svrUtil and the esxi helpers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using Vim25Api;
using VDDKWrapper;
using Thrift;
using Thrift.Protocol;
using Thrift.Server;
using Thrift.Transport;
using GARVEVAN;
using System.Runtime.Serialization.Json;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using VMHelper;
using GARVEVAN.SshIns;
using CSharpRPC;
using Thrift.Transport.Client;
using System.Dynamic;

namespace VMM65
{
    #region  VhdOperater 
    public partial class VhdOperater
    {
        /// <summary>
        /// get disks information
        /// </summary>
        /// <returns>error code</returns>
        private int GetSrcVmDiskInfo(CVirtualMachine vm, ManagedObjectReference snapsMor, string strLastVerPath,
            List<string> diskNames, string baseNewCfgPath, ArrayList lstDisks, Hashtable table,
            out int TotalCount, out int DontBackupCount, out string strCannotBackupDisk, out string strChgAreFile, IDictionary<int, ArrayList> validatedChangeExtents = null)
        {
            // A path that starts with "[" is treated as a datastore path such as "[ds1] vm/x.vmx",
            // so parts are joined with "/"; any other path is a local one joined with "\\".
            bool bNfsPath = baseNewCfgPath.StartsWith("[");
            string sp = bNfsPath ? "/" : "\\";
            strChgAreFile = "";
            // iRet stays 0 on success; each failure path sets it to 4243 and records error info
            // before returning.
            int iRet = 0;//error
            TotalCount = 0;
            DontBackupCount = 0;
            strCannotBackupDisk = "";
            string debug = "1";

            // sameDisks is a separate list holding the caller's names, and it is what
            // InstantHelper.GetNewDiskName receives instead of diskNames itself.
            List<string> sameDisks = new List<string>();
            sameDisks.AddRange(diskNames);

            VirtualDevice[] dvs = null;
            // nIdx counts only disks actually added to lstDisks and becomes their index, while
            // TotalCount counts every VirtualDisk device seen, including skipped ones.
            int nIdx = 0;
            // Stays true until the first successful SaveChangeAreas, so only the first disk
            // triggers deletion of an old local change file and is saved with the first-disk flag
            // set.
            bool bIsFirstDatabase = true;
            int nProblemDiskNum = 0;
            // Maps a controller's device key to the adapter type number later copied into each
            // disk's adapterType; disks on controllers with no entry are skipped.
            Hashtable tableKeyType = new Hashtable();//controller key - controller type
            // fns collects every short disk file name seen so far so SameDiskName can count
            // case-only clashes; fks collects the names after any renaming.
            List<string> fks = new List<string>();//find keys
            List<string> fns = new List<string>();//all file name

            ManagedObjectReference port;
            ObjectContent[] ocs;
            ObjectContent oc;
            DynamicProperty[] dps;
            try
            {
                try
                {
                    // The device list is read from the snapshot object rather than the live VM, so
                    // the disks and backings match the point in time being backed up.
                    port = m_svrUtil.GetSrvConnection().ServiceContent.propertyCollector;
                    ocs = m_svrUtil.GetObjectProperties(port, snapsMor,
                        new string[] { "config.hardware.device" });
                    oc = ocs[0];
                    dps = oc.propSet;
                    dvs = (VirtualDevice[])dps[0].val;
                    // An empty device list returns success with all out values still at their zero
                    // or empty defaults.
                    if (dvs.Length == 0)
                        return 0;
                }
                catch (Exception ex)
                {
                    CLog.WriteLine("Load the virtual machine device information collection from ESXI fail with error " + ex.Message.ToString());
                    // Rethrown so the outer catch at the end turns it into error 4243 with the
                    // exception text.
                    throw ex;
                }

                try
                {
                    foreach (VirtualDevice dv in dvs)
                    {
                        // Types are compared exactly, so only these controller classes get an
                        // entry; a repeated key would make Hashtable.Add throw and end the whole
                        // call through the outer catch.
                        if (typeof(VirtualIDEController) == dv.GetType())
                            tableKeyType.Add(dv.key, 1); //stype value 1
                        else if (typeof(VirtualBusLogicController) == dv.GetType())
                            tableKeyType.Add(dv.key, 2);
                        else if (typeof(VirtualLsiLogicController) == dv.GetType())
                            tableKeyType.Add(dv.key, 3);
                        else if (typeof(VirtualLsiLogicSASController) == dv.GetType())
                            tableKeyType.Add(dv.key, 3);
                        else if (typeof(ParaVirtualSCSIController) == dv.GetType())
                            tableKeyType.Add(dv.key, 3);
                        else if (typeof(VirtualSATAController) == dv.GetType())
                            tableKeyType.Add(dv.key, 0x100);
                        else if (typeof(VirtualNVMEController) == dv.GetType())
                            tableKeyType.Add(dv.key, 0x100);
                        CLog.WriteLine(string.Format("key:{0},t:{1}", dv.key, dv.GetType().FullName));
                    }
                }
                catch (Exception ex)
                {
                    CLog.WriteLine("Traverse storage controller fail with error " + ex.Message.ToString());
                    throw ex;
                }

                //for each vm disk
                foreach (VirtualDevice dv in dvs)
                {
                    // Exact type match, so only plain VirtualDisk devices are processed.
                    if (typeof(VirtualDisk) != dv.GetType())
                        continue;

                    // Counted before the backing is checked, so disks skipped just below still
                    // raise TotalCount.
                    TotalCount++;
                    var vd = (VirtualDisk)dv;
                    string uuid = "";
                    string fn = "";
                    string diskmode = "";
                    // Only flat version 2 and raw mapping backings are read; any other backing
                    // leaves uuid, fn and diskmode empty and the disk is skipped by the check
                    // below.
                    if (dv.backing.GetType() == typeof(VirtualDiskFlatVer2BackingInfo))//vmfs disk
                    {
                        VirtualDiskFlatVer2BackingInfo bk = (VirtualDiskFlatVer2BackingInfo)dv.backing;
                        uuid = bk.uuid;
                        fn = bk.fileName;
                        diskmode = bk.diskMode;
                    }
                    else if (dv.backing.GetType() == typeof(VirtualDiskRawDiskMappingVer1BackingInfo))//裸映射
                    {
                        VirtualDiskRawDiskMappingVer1BackingInfo bk = (VirtualDiskRawDiskMappingVer1BackingInfo)dv.backing;
                        uuid = bk.uuid;
                        fn = bk.fileName;
                        diskmode = bk.diskMode;
                    }
                    if (uuid == "" || fn == "" || diskmode == "")//不符合条件跳过
                        continue;

                    // Independent disks are later listed in CannotBackupDisks rather than
                    // lstDisks.
                    bool bIndependent = diskmode.Equals("independent_persistent") || diskmode.Equals("independent_nonpersistent");
                    string newDiskName = fn; 
                    bool bNeedAdd = false;
                    string newDiskName1 = "", oriDiskName = "";
                    //修改磁盘名称相关
                    try
                    {
                        // Keeps only the file part, e.g. "[ds1] vm/data.vmdk" gives "data.vmdk".
                        string fn1 = fn.Substring(fn.LastIndexOf("/") + 1);
                        string v = vm.GetVmMorValue();
                        // For an incremental backup a name flagged by ContainNonAscII is replaced
                        // by "vm-" plus the VM reference value plus "_" plus its ASCII tail; with
                        // v "vm-42" and "数据_1.vmdk", GetSuffix gives "1.vmdk" and fn1 becomes
                        // "vm-42_1.vmdk".
                        if (!clearEntity.isFullBackup && ContainNonAscII(fn1))
                        {
                            clearEntity.OldDisks.Add(fn1);
                            bNeedAdd = true;
                            fn1 = (v.StartsWith("vm-") ? "" : "vm-") + v + "_" + GetSuffix(fn1);
                            newDiskName = newDiskName.Substring(0, newDiskName.LastIndexOf("/") + 1) + fn1;
                        }

                        // A nonzero count means an earlier disk had the same name differing only
                        // in case, so this one is renamed through RenameDisk with that count to
                        // keep names unique.
                        int iCount = SameDiskName(fn1, fns);
                        string oriName = "";
                        if (iCount > 0)
                        {
                            fns.Add(fn1);
                            // The name before renaming is kept in oriName so OldDisks can record
                            // it instead of the renamed form.
                            oriName = InstantHelper.GetNewDiskName(newDiskName, sameDisks, bIndependent || clearEntity.isFullBackup);
                            fn1 = InstantHelper.RenameDisk(fn1, iCount);
                            newDiskName = newDiskName.Substring(0, newDiskName.LastIndexOf("/") + 1) + fn1;
                            fks.Add(fn1);
                        }
                        else
                        {
                            fns.Add(fn1);
                            fks.Add(fn1);
                        }

                        // The flag passed here is true for independent disks and for full backups,
                        // and the result is the name compared against diskNames below.
                        newDiskName = InstantHelper.GetNewDiskName(newDiskName, sameDisks, bIndependent||clearEntity.isFullBackup);
                        oriDiskName = "";
                        newDiskName1 = newDiskName;
                        // A name still non-ASCII at this point gets the "vm-<reference>_<suffix>"
                        // form, and oriDiskName is taken from that new name for the rename call.
                        if (ContainNonAscII(newDiskName))
                        {
                            if (clearEntity.isFullBackup && !bIndependent)
                                clearEntity.OldDisks.Add(string.IsNullOrEmpty(oriName) ? newDiskName1 : oriName);
                            newDiskName =(v.StartsWith("vm-")?"":"vm-")+ v  + "_" + GetSuffix(newDiskName);
                            oriDiskName = InstantHelper.GetOriDiskName(newDiskName);
                        }
                        else if (!bNeedAdd)
                        {
                            if (!bIndependent)
                                clearEntity.OldDisks.Add(string.IsNullOrEmpty(oriName) ? newDiskName : oriName);
                        }
                        if (!bIndependent)
                            clearEntity.NewDisks.Add(newDiskName);
                        // A rename happens only when the caller gave disk names, none of them ends
                        // with this disk's name and the disk is not independent; when diskNames is
                        // empty no rename is attempted.
                        if (diskNames.Count > 0 && !diskNames.Exists(d => d.EndsWith(newDiskName1)) && !bIndependent)
                        {
                            CLog.WriteLine("t-new disk name:" + newDiskName);
                            // When an incremental backup reads from NFS the rename runs in the
                            // last version's folder, otherwise in the new configuration folder.
                            string dir = !bIndependent && clearEntity.BackupIncFromNFS ? clearEntity.strLastVerPath : baseNewCfgPath;
                            Tuple<int, string> res = new Tuple<int, string>(-1, "error");
                            if (!string.IsNullOrEmpty(oriDiskName))
                                res = InstantHelper.ChangeDiskName(newDiskName, oriDiskName, dir, !bIndependent && clearEntity.BackupIncFromNFS);
                            else//虚拟机命名冲突
                                res = InstantHelper.ChangeDiskName(newDiskName, diskNames, dir, !bIndependent && clearEntity.BackupIncFromNFS);

                            // A failed rename stops the whole call with 4243, leaving any disks
                            // already added in lstDisks.
                            if (res.Item1 == -1)// 修改磁盘名称失败
                            {
                                iRet = 4243;
                                var msg = res.Item2;
                                this.m_ErrorInfo.SetErrorInfo(iRet, 1, "[Vhd:GetSrcVmDisk]ChangeDiskName:" + msg);
                                CLog.WriteLine("change disk name:" + msg);
                                return iRet;
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        CLog.WriteLine("Dealing with disk names containing non-ASCII characters fail with error " + ex.Message.ToString());
                        throw ex;
                    }

                    // Independent disk names are joined with "; ", e.g. two disks give "a.vmdk;
                    // b.vmdk", and DontBackupCount counts them.
                    if (bIndependent)//忽略独立磁盘
                    {
                        if (DontBackupCount > 0)
                            strCannotBackupDisk += "; ";
                        DontBackupCount++;
                        strCannotBackupDisk += fn;

                        //独立磁盘也要存起来吧，方便恢复
                        BACKUP_DISK_PARAM diskParam = new BACKUP_DISK_PARAM();

                        // The index is the disk's position among all VirtualDisk devices, and
                        // total_sectors uses 512-byte sectors, e.g. 10737418240 bytes gives
                        // 20971520.
                        diskParam.index = TotalCount - 1;
                        diskParam.total_sectors = vd.capacityInBytes / 512;
                        diskParam.uuid = uuid;
                        // A disk on an unmapped controller is still named in strCannotBackupDisk
                        // but is not added to CannotBackupDisks.
                        if (!tableKeyType.Contains(dv.controllerKey))
                            continue;
                        diskParam.adapterType = (int)tableKeyType[dv.controllerKey];
                        diskParam.filename = fn;
                        diskParam.desname = baseNewCfgPath + sp + newDiskName;
                        clearEntity.CannotBackupDisks.Add(diskParam);
                        continue;
                    }

                    int blockCount = 0;
                    try
                    {
                        // The previous change ID comes from table by disk uuid; null or "*" means
                        // no change query, blockCount stays 0 and the disk is counted in
                        // nProblemDiskNum.
                        string lastChgId = InstantOperater.GetLastChangeId(table, uuid);
                        if (lastChgId != null && lastChgId != "*")
                        {
                            //바낀구역가져오기	
                            ArrayList changeExtlst = new ArrayList();
                            CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Get Disk" + nIdx + " ChangeBlocks!");

                            // Extents already supplied for this device key are reused; otherwise
                            // they are queried from the snapshot relative to lastChgId and the
                            // disk capacity.
                            if (validatedChangeExtents == null || !validatedChangeExtents.TryGetValue(dv.key, out changeExtlst))
                            {
                                changeExtlst = vm.GetDiskChangeExtentlist(snapsMor, vd.capacityInBytes, dv.key, lastChgId);
                            }

                            //if 변경된 구역이 존재하지않음 then
                            if (changeExtlst.Count == 0)
                            {
                                continue;//i:=i+1 
                            }

                            // For a datastore target the change file is kept locally under the
                            // program's Data folder, and an old copy is deleted only before the
                            // first disk is written.
                            if (bNfsPath)
                            {
                                strChgAreFile = System.AppDomain.CurrentDomain.BaseDirectory + "Data\\" + "change.aci";
                                if ((File.Exists(strChgAreFile)) & (bIsFirstDatabase == true))
                                    File.Delete(strChgAreFile);
                            }
                            else
                            {
                                strChgAreFile = baseNewCfgPath + sp + "change.aci";
                            }

                            // If saving fails, the method returns 4243.
                            if (!SaveChangeAreas(strChgAreFile, changeExtlst, bIsFirstDatabase))
                            {
                                iRet = 4243;
                                this.m_ErrorInfo.SetErrorInfo(iRet, 1, "[Vhd:GetSrcVmDisk]SaveChangeAreas failed:" + fn);
                                CLog.WriteLine("save change areas failed:" + fn);
                                return iRet;
                            }

                            bIsFirstDatabase = false;
                            //block number
                            blockCount = changeExtlst.Count;
                        }
                        else
                        {
                            nProblemDiskNum++;
                            CLog.WriteLine("=>fn:" + fn + ",lastCiD:" + lastChgId);
                        }
                    }
                    catch (Exception ex)
                    {
                        CLog.WriteLine("Obtain the changed blocks of disk data fail with error " + ex.Message.ToString());
                        throw ex;
                    }

                    try
                    {
                        CLog.WriteLine("disk " + TotalCount + ", Type: " + dv.backing.GetType().ToString() + ", Path: " + fn + ", Mode: " + diskmode);
                        CLog.WriteLine(string.Format("ctlKey:{0},hasKey:{1}",dv.controllerKey,tableKeyType.Contains(dv.controllerKey)?"yes":"no"));
                        // A disk whose controller key is not in tableKeyType is skipped with no
                        // lstDisks entry, even if its extents were already saved.
                        if (!tableKeyType.Contains(dv.controllerKey))
                            continue;

                        debug = "22";
                        BACKUP_DISK_PARAM diskParam = new BACKUP_DISK_PARAM();                    
                        // Using nIdx numbers the lstDisks entries 0, 1, 2 and so on in order, with
                        // no gaps for skipped disks.
                        diskParam.index = nIdx;
                        diskParam.total_sectors = vd.capacityInBytes / 512;
                        diskParam.changearealength = blockCount;
                        diskParam.uuid = uuid;
                        debug = "33";
                        diskParam.adapterType = (int)tableKeyType[dv.controllerKey];
                        diskParam.filename = fn; //디스크경로넣기
                        debug = "44";
                        CLog.WriteLine(clearEntity == null ? "entity is null" : "entity has value");
                        CLog.WriteLine(string.IsNullOrEmpty(baseNewCfgPath) ? "disk dir is null" : "disk dir has value");
                        // The destination name goes through GetOriDiskName, whereas independent
                        // disks above use newDiskName as it stands.
                        diskParam.desname = baseNewCfgPath + sp + InstantHelper.GetOriDiskName(newDiskName);
                        debug = "55";
                        lstDisks.Add(diskParam);//가입리스트
                        nIdx++;
                    }
                    catch (Exception ex)
                    {
                        CLog.WriteLine("Build backup disk fail with error " + ex.Message.ToString());
                        throw ex;
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception rethrown by the inner blocks ends here, storing the exception's
                // HResult with the message and returning 4243.
                iRet = 4243;
                string errMsg = "[Vhd:GetSrcVmDisk.catch] Type :" + ex.GetType().ToString() + "; Message: " + ex.Message.ToString();
                this.m_ErrorInfo.SetErrorInfo(iRet, ex.HResult, errMsg);
                CLog.WriteLine("[Vhd:GetSrcVmDisk.catch] GetDiskinfo Faild; Type :" + ex.GetType().ToString() + "; Message :" + ex.Message.ToString());
                return iRet;
            }
            return iRet;
        }

        //计算重复名字，异步备份要保证磁盘名唯一
        private int SameDiskName(string fn,List<string> oriDiskNames)
        {
            // Counts entries equal to fn ignoring case but not exactly equal, e.g. ["Data.vmdk",
            // "data.vmdk"] with fn "DATA.vmdk" gives 2; exact copies are not counted.
            int count = 0;
            foreach (var disk in oriDiskNames)
            {
                if (disk!=fn && disk.ToLower() == fn.ToLower())
                    count++;
            }
            return count;
        }

        private string GetSuffix(string diskName)
        {
            // Walks the name from its end, keeping characters until the first one ContainNonAscII
            // flags, so only the trailing ASCII run is kept, still reversed.
            char[] c = diskName.Reverse().ToArray();
            string res = "";
            foreach (var cc in c)
            {
                if (ContainNonAscII(cc.ToString()))
                    break;
                res += cc.ToString();
            }
            // When both "-" and "_" appear past position 0 of the reversed text, it is cut at the
            // later one, dropping the separator nearest the non-ASCII part; "a数-x_y.vmdk" yields
            // "x_y.vmdk".
            int nIndex1 = res.LastIndexOf("-");
            int nIndex2 = res.LastIndexOf("_");
            if (nIndex1 > 0 && nIndex2 > 0)
                res = res.Substring(0, nIndex1 > nIndex2?nIndex1:nIndex2);

            // Reverses back to normal order, then a single leading "_" is removed, e.g. "_1.vmdk"
            // becomes "1.vmdk".
            char[] chars = res.Reverse().ToArray();
            res = string.Join("", chars);//这里特殊处理😔
            if (res.StartsWith("_"))
                res = res.Substring(1);
            return res;
        }

        //获取目的虚拟机磁盘原始路径，返回string.empty成功，反之失败
        internal string GetDestVmDiskNames(CVirtualMachine vm,bool isFreeEsxi,
            out ManagedObjectReference snapsMor, out List<string> diskNames, bool bquisce=false)
        {
            // Returns an empty string on success or error text; the snapshot is named
            // "acb_backup[" plus the current local time in yyyy-MM-dd_HH-mm-ss form plus "]".
            snapsMor = null;
            //all disk name list
            diskNames = new List<string>();
            string time = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            string vmName = "acb_backup[" + time + "]";
            CLog.WriteLine("    create ss:" + vmName);
            snapsMor = CreateVMSnapshot(isFreeEsxi, vm, vmName,bquisce);
            // Without a snapshot no disk names are read and the caller gets this message.
            if (snapsMor == null)
                return "Create increment disk file failed.";

            CLog.WriteLine("    list vm snap disk.");
            string debug = "0";
            int iTryNum = 0;
            bool bTryReconnect = false;
            do
            {
                debug = "0";
                //core 获取快照中磁盘名称
                ManagedObjectReference VmMor = new ManagedObjectReference()
                {
                    Value = vm.GetVmMorValue(),
                    type = "VirtualMachine"
                };

                try
                {
                    // The first retry reconnects the server session once; later retries reuse the
                    // connection.
                    if (iTryNum>0 && !bTryReconnect)
                    {
                        m_svrUtil.Reconnect();
                        bTryReconnect = true;
                    }
                    debug = "1";
                    // Reads the live VM's devices, not the snapshot's, and collects every
                    // VirtualDisk's backing file name.
                    ObjectContent[] ocs = m_svrUtil.GetObjectProperties(null, VmMor,
                        new string[] { "config.hardware.device" });
                    debug = "2";
                    ObjectContent oc = ocs[0];
                    debug = "3";
                    DynamicProperty[] dps = oc.propSet;
                    debug = "4";
                    VirtualDevice[] dvs = (VirtualDevice[])dps[0].val;
                    debug = "5";
                    if (dvs.Length == 0)
                    {
                        // No devices ends the loop and returns success with an empty list.
                        break;
                    }

                    foreach (VirtualDevice dv in dvs)
                    {
                        if (dv.GetType() == typeof(VirtualDisk))
                        {
                            VirtualDisk vd = (VirtualDisk)dv;
                            debug = "6";
                            string uuid;
                            string fn;
                            string diskmode;
                            // Raw mappings are read through their own backing type and every other
                            // backing is treated as a flat version 2 backing.
                            if (vd.backing.GetType() == typeof(VirtualDiskRawDiskMappingVer1BackingInfo))//裸映射
                            {
                                debug = "7";
                                VirtualDiskRawDiskMappingVer1BackingInfo bk = (VirtualDiskRawDiskMappingVer1BackingInfo)dv.backing;
                                uuid = bk.uuid;
                                fn = bk.fileName;
                                diskmode = bk.diskMode;
                                debug = "9";
                            }
                            else
                            {
                                debug = "8";
                                VirtualDiskFlatVer2BackingInfo bk = (VirtualDiskFlatVer2BackingInfo)dv.backing;
                                uuid = bk.uuid;
                                fn = bk.fileName;
                                diskmode = bk.diskMode;
                                debug = "10";
                            }
                            diskNames.Add(fn);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures one to four wait one second and try again; the fifth returns the
                    // last debug step and message, so the loop bound of 10 is not reached.
                    iTryNum++;
                    if (iTryNum < 5)
                    {
                        Thread.Sleep(1000);
                        continue;
                    }
                    //请求esxi被拒绝
                    return "debugErr:" + debug + ",msg:" + ex.Message;
                }
                // Leaves the loop after a successful pass.
                break;
            } while (iTryNum <= 10); 
            return "";
        }
        
        private bool CheckAndAttachDisk(CVirtualMachine vmsrc,CVirtualMachine vmdest,string fullPath)
        {
            // need is the source disk count; returning false means either the counts already
            // match, a lookup failed or attaching failed.
            int need = vmsrc.m_listDisks.Count;
            string fName = fullPath;
            BackupTree bt = null;
            List<string> backupDisks = null;
            if (!string.IsNullOrEmpty(fullPath))
            {
                // A datastore history file is first downloaded to a local temporary file, read and
                // deleted; the last BackupTree entry is the one compared.
                if (fullPath.StartsWith("["))
                {
                    fName = AppDomain.CurrentDomain.BaseDirectory + "Data\\tmp.bak";
                    esxi.DownloadFile(fName, fullPath + "/history.bak");

                    var bts = BackupTree.GetBackupHistory(fName);
                    File.Delete(fName);

                    bt = bts[bts.Count - 1];
                    int exist = bt.DiskNames.Count;
                    if (need == exist)
                        return false;
                }
                else
                {
                    var bts = BackupTree.GetBackupHistory(fName);
                    bt = bts[bts.Count - 1];
                    int exist = bt.DiskNames.Count;
                    if (need == exist)
                        return false;
                }
                // Backed up names are reduced by GetOriDiskName so they compare against source
                // names reduced the same way.
                backupDisks = InstantHelper.GetOriDiskName(bt.DiskNames);
            }
            else
            {
                List<CvDiskInfo> disks = new List<CvDiskInfo>();
                // Without a history path the destination VM's own disks are compared, and a lookup
                // error returns false without attaching anything.
                string errMsg = vmdest.GetDiskParams(disks);
                if (!string.IsNullOrEmpty(errMsg))
                {
                    CLog.WriteLine("check dst disk num failed:"+errMsg);
                    return false;
                }

                if (disks.Count == need)
                    return false;
                else
                    backupDisks = disks.Select(d => InstantHelper.GetOriDiskName(d.DiskName.Substring(d.DiskName.LastIndexOf("/") + 1))).ToList();

            }
            

            //need/exist 已有磁盘名称中包含PCS磁盘名称
            int nChkIndex = -1;
            // pcs gathers non-independent source disks whose original name is absent from
            // backupDisks.
            List<string> pcs = new List<string>();
            foreach (var diskoj in vmsrc.m_listDisks)
            {
                nChkIndex++;
                CvDisk disk = diskoj as CvDisk;
                if (disk.Independent)
                    continue;
                string fn = disk.m_strStoragePath.Substring(disk.m_strStoragePath.LastIndexOf("/") + 1);
                string fn1 = InstantHelper.GetOriDiskName(fn);
                if (!backupDisks.Contains(fn1))
                    pcs.Add(fn1);
            }

            //attach PCS磁盘@dest
            List<string> addDisks = new List<string>();
            List<FreeDiskInfo> addFreeDisks = new List<FreeDiskInfo>();
            if (pcs.Count > 0)
            {
                CLog.WriteLine(string.Format("The system has detected that this virtual machine has added {0} PCS disks.", pcs.Count));
                List<CvDiskInfo> vmdisks = new List<CvDiskInfo>();
                string errMsg = vmsrc.GetDiskParams(vmdisks);
                foreach (var name in pcs)
                {
                    var mateDisk = vmdisks.Find(d => d.DiskName.ToLower().EndsWith(name.ToLower()));
                    if (mateDisk != null)
                    {
                        // New disks are placed in the folder of the destination's first disk.
                        string oriDiskPath = (vmdest.m_listDisks[0] as CvDisk).m_strStoragePath;
                        // Takes the datastore name between the brackets, e.g. "[ds1] vm/a.vmdk"
                        // gives "ds1", and oriDiskPath becomes "[ds1] vm/" plus the disk name.
                        string datastore = oriDiskPath.Substring(1, oriDiskPath.IndexOf("]") - 1);
                        oriDiskPath = oriDiskPath.Substring(0, oriDiskPath.LastIndexOf("/") + 1) + name;
                        addDisks.Add(oriDiskPath);

                        // Only free ESXi hosts need FreeDiskInfo records; other hosts use addDisks
                        // alone.
                        if (!esxi.m_bFree)
                            continue;

                        var ds = esxi.FindDiskDatastore(datastore);
                        if (ds == null)
                            continue;

                        var fdisk = new FreeDiskInfo()
                        {
                            AdapterType = mateDisk.AdapterType,
                            AdapterTypeID = mateDisk.AdapterTypeID,
                            DiskName = ds.m_strStoragePath + "/" + oriDiskPath.Substring(oriDiskPath.IndexOf("] ")+2),
                            DiskType = "thin",
                            Size = mateDisk.Size,
                            BusNumber = mateDisk.BusNumber,
                            UnitNumber = mateDisk.UnitNumber
                        };
                        addFreeDisks.Add(fdisk);
                    }
                }
            }

            // The paths are recorded in clearEntity before attaching, so they stay listed even if
            // attaching fails.
            clearEntity.AddDisks.AddRange(addDisks);
            //attach disk to VM
            var vmConfig = vmsrc.GetVmConfig();
            bool bOk = false;
            // Managed hosts get the disks through a configuration change built from the source's
            // configuration; free hosts through freeEsxi.AddDisks.
            if (!esxi.m_bFree)
                bOk = vmdest.ChangeVmConfig(vmConfig, addDisks);
            else
                bOk = freeEsxi.AddDisks(vmdest.VmId, addFreeDisks);

            if (!bOk)
                CLog.WriteLine("add disk failed.");
            return bOk;
        }
    }
    #endregion
}
