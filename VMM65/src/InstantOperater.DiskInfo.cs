/*
 * Builds per-disk backup parameters from a VM snapshot's device list, creates a snapshot and lists
 * the VM's disk file paths, and attaches disks that exist on a source VM but not in the last
 * backup to a destination VM. GetDestVmDiskNames yields a snapshot reference and a list of disk
 * file paths, the same kinds of values GetSrcVmDiskInfo takes as snapsMor and diskNames.
 * GetSrcVmDiskInfo walks the devices once, renames disks where needed, writes changed-block
 * extents to a shared change.aci file and fills lstDisks. The methods share the clearEntity fields
 * (OldDisks, NewDisks, CannotBackupDisks, AddDisks), m_svrUtil, m_ErrorInfo and esxi. Errors come
 * back as 4243 plus m_ErrorInfo, as an empty or non-empty message string, or as a false result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.IO;
using VMCommon;
using Vim25Api;
using VDDKWrapper;
using VMHelper;
using System.Web.Script.Serialization;
using GARVEVAN.SshIns;
using System.Threading;
using Newtonsoft.Json.Linq;
using System.Security.Principal;

namespace VMM65
{
    public partial class InstantOperater
    {
        /// <summary>
        /// Returns 0 on success and 4243 on any failure, after setting m_ErrorInfo. TotalCount
        /// counts every VirtualDisk device, and DontBackupCount counts the independent ones.
        /// Independent disks go to clearEntity.CannotBackupDisks and the others to lstDisks.
        /// Controllers are added to tblCtrlType in the same pass, so a disk's controller must come
        /// before it in the device array; otherwise the unboxing cast on a null entry throws and
        /// the catch returns 4243.
        /// </summary>
        int GetSrcVmDiskInfo(CVirtualMachine vm, ManagedObjectReference snapsMor, string strLastVerPath, List<string> diskNames,
            string baseNewCfgPath, ArrayList lstDisks, Hashtable table, out int TotalCount, out int DontBackupCount, out string strCannotBackupDisk, out string strChgAreFile)
        {
            // A path that starts with "[" is a datastore path such as "[ds1] dir", so it is joined
            // with "/", as a Linux path ("/dir") is. Any other path is a local Windows path and is
            // joined with "\\".
            var isLocalPath = baseNewCfgPath.StartsWith("[");
            var pc = isLocalPath || baseNewCfgPath.StartsWith("/") ? "/" : "\\";
            strChgAreFile = "";
            int iError = 0; //错误值
            TotalCount = 0;
            DontBackupCount = 0;
            strCannotBackupDisk = "";
            string dbgFlag = "1";

            List<string> lastDiskNames = new List<string>();
            // The name list to compare against is the last entry of the backup history when a
            // previous version path is given, and the current diskNames otherwise. Because this
            // runs before the try block, an empty history makes the index throw out of this
            // method.
            if (!string.IsNullOrEmpty(strLastVerPath))
            {
                var his = BackupTree.GetBackupHistory(strLastVerPath);
                lastDiskNames.AddRange(his[his.Count - 1].DiskNames);
            }
            else
            {
                lastDiskNames.AddRange(diskNames);
            }

            try
            {
                ManagedObjectReference propCollector = m_svrUtil.GetSrvConnection().ServiceContent.propertyCollector;
                //1.Retireve VM metadata
                ObjectContent[] objContVms = m_svrUtil.GetObjectProperties(propCollector, snapsMor, new String[] { "config.hardware.device" });
                // Only the first returned object and its first property are read; they are taken
                // to be the snapshot's config.hardware.device array.
                ObjectContent oc = objContVms[0];//one VM only
                DynamicProperty[] dps = oc.propSet;
                VirtualDevice[] devices = (VirtualDevice[])dps[0].val;

                // With no devices, the method returns 0 and all counts stay zero.
                if (devices.Length == 0)
                {
                    return iError;
                }
                // index numbers only the disks added to lstDisks by this call, while independent
                // disks are indexed by their position among all disks.
                int index = 0;
                bool first = true;
                int noRead = 0;

                Hashtable tblCtrlType = new Hashtable();
                // listDskOldNm holds every disk name seen so far, so later disks can be checked
                // against it for names that differ only in letter case.
                List<string> listDskRenamed = new List<string>();
                List<string> listDskOldNm = new List<string>();
                foreach (VirtualDevice device in devices)
                {
                    if (device.GetType() == typeof(VirtualDisk)) //VirtualDisk
                    {
                        TotalCount += 1;

                        VirtualDisk disk = (VirtualDisk)device;
                        string uuid, filePath, diskMode;
                        // Only raw-mapping and FlatVer2 backings are handled. Any other backing
                        // type fails the cast, and the catch ends the call with 4243.
                        if (disk.backing.GetType() == typeof(VirtualDiskRawDiskMappingVer1BackingInfo))
                        {
                            VirtualDiskRawDiskMappingVer1BackingInfo diskFileBacking = (VirtualDiskRawDiskMappingVer1BackingInfo)device.backing;
                            uuid = diskFileBacking.uuid;
                            filePath = diskFileBacking.fileName;
                            diskMode = diskFileBacking.diskMode;
                        }
                        else
                        {
                            VirtualDiskFlatVer2BackingInfo diskFileBacking = (VirtualDiskFlatVer2BackingInfo)device.backing;
                            uuid = diskFileBacking.uuid;
                            filePath = diskFileBacking.fileName;
                            diskMode = diskFileBacking.diskMode;
                        }
                        string orfilePath = filePath;
                        var parModified = false;
                        // Keeps the part after the last "/", so "[ds1] vm/vm.vmdk" becomes
                        // "vm.vmdk".
                        string diskNm = filePath.Substring(filePath.LastIndexOf("/") + 1);
                        string vmMor = vm.GetVmMorValue();
                        // On an incremental backup, a name flagged by ContainNonAscII is recorded
                        // in OldDisks and replaced by one built from the VM's reference value. For
                        // example, reference "12" and a GetSuffix result of "1.vmdk" give
                        // "vm-12_1.vmdk", and reference "vm-12" gives the same name. The path is
                        // updated to match.
                        if (!clearEntity.isFullBackup && ContainNonAscII(diskNm))
                        {
                            clearEntity.OldDisks.Add(diskNm);
                            parModified = true;
                            diskNm = (vmMor.StartsWith("vm-") ? "" : "vm-") + vmMor + "_" + GetSuffix(diskNm);
                            orfilePath = orfilePath.Substring(0, orfilePath.LastIndexOf("/") + 1) + diskNm;
                        }

                        var isInd = diskMode.Equals("independent_persistent") || diskMode.Equals("independent_nonpersistent");
                        // A count above zero means an earlier disk's name equals this one when
                        // case is ignored, for example "Disk.vmdk" after "disk.vmdk". oldDiskNm1
                        // is taken from the path before RenameDisk changes it.
                        var sameNumInPath = SameDiskName(diskNm, listDskOldNm);
                        string oldDiskNm1 = "";
                        if (sameNumInPath > 0)
                        {
                            listDskOldNm.Add(diskNm);
                            oldDiskNm1 = InstantHelper.GetNewDiskName(orfilePath, lastDiskNames, isInd || clearEntity.isFullBackup);
                            diskNm = InstantHelper.RenameDisk(diskNm, sameNumInPath);
                            orfilePath = orfilePath.Substring(0, orfilePath.LastIndexOf("/") + 1) + diskNm;
                            listDskRenamed.Add(diskNm);
                        }
                        else
                        {
                            listDskOldNm.Add(diskNm);
                            listDskRenamed.Add(diskNm);
                        }
                        // checkDiskName keeps the name before any ContainNonAscII substitution,
                        // because that is the form matched against the incoming diskNames below.
                        string newDiskName1 = InstantHelper.GetNewDiskName(orfilePath, lastDiskNames, isInd || clearEntity.isFullBackup);
                        string origDiskNm = "";
                        string checkDiskName = newDiskName1;

                        // Every non-independent disk adds exactly one entry to NewDisks. OldDisks
                        // gets the pre-rename name when there is one, except on an incremental
                        // backup where a substitution already happened or only the derived name is
                        // flagged.
                        if (ContainNonAscII(newDiskName1))
                        {
                            if (clearEntity.isFullBackup && !isInd) clearEntity.OldDisks.Add(string.IsNullOrEmpty(oldDiskNm1) ? newDiskName1 : oldDiskNm1);
                            newDiskName1 = (vmMor.StartsWith("vm-") ? "" : "vm-") + vmMor + "_" + GetSuffix(newDiskName1);
                            origDiskNm = InstantHelper.GetOriDiskName(newDiskName1);
                        }
                        else if (!parModified)
                        {
                            if (!isInd) clearEntity.OldDisks.Add(string.IsNullOrEmpty(oldDiskNm1) ? newDiskName1 : oldDiskNm1);
                        }

                        if (!isInd) clearEntity.NewDisks.Add(newDiskName1);

                        // This runs only when a name list was supplied, none of its entries ends
                        // with this disk's name, and the disk is not independent. The disk file
                        // under the save directory is then renamed, or the last version path is
                        // used when backing up incrementally from NFS. A result of -1 ends the
                        // whole call with 4243, and lstDisks keeps the disks already added.
                        if (diskNames.Count > 0 && !diskNames.Exists(d => d.EndsWith(checkDiskName)) && !isInd)
                        {
                            CLog.WriteLine("t-new disk name:" + newDiskName1);
                            var saveDir = (isInd || !clearEntity.BackupIncFromNFS) ? clearEntity.DiskSaveDirectory : clearEntity.strLastVerPath;
                            Tuple<int, string> ret = new Tuple<int, string>(-1, "error");
                            if (!string.IsNullOrEmpty(origDiskNm))
                                ret = InstantHelper.ChangeDiskName(newDiskName1, origDiskNm, saveDir, !isInd && clearEntity.BackupIncFromNFS);
                            else
                                ret = InstantHelper.ChangeDiskName(newDiskName1, diskNames, saveDir, !isInd && clearEntity.BackupIncFromNFS);
                            if (ret.Item1 == -1)
                            {
                                iError = 4243;
                                string errorinfo = ret.Item2; ;
                                m_ErrorInfo.SetErrorInfo(iError, 1, errorinfo);
                                CLog.WriteLine("change disk name:" + errorinfo);
                                return iError;
                            }
                        }

                        // Skipped paths are joined with "; ", so two independent disks give
                        // "a.vmdk; b.vmdk".
                        if (isInd) //independentt persistent or independent nonpersistent
                        {
                            if (DontBackupCount > 0)
                                strCannotBackupDisk = strCannotBackupDisk + "; ";
                            DontBackupCount += 1;
                            strCannotBackupDisk = strCannotBackupDisk + filePath;
                            BACKUP_DISK_PARAM cbkdisk = new BACKUP_DISK_PARAM();
                            cbkdisk.index = TotalCount - 1;
                            // Sectors are 512 bytes, so a 10 GiB disk (10737418240 bytes) gives
                            // 20971520.
                            cbkdisk.total_sectors = disk.capacityInBytes / 512;
                            cbkdisk.uuid = uuid;
                            cbkdisk.adapterType = (int)tblCtrlType[disk.controllerKey];
                            cbkdisk.filename = filePath;
                            // The destination goes under the VMFS directory with "/" only on
                            // non-free NFS incremental runs that have a previous version.
                            // Otherwise it goes under the save directory with the separator chosen
                            // above.
                            if (!clearEntity.IsFreeNFS && clearEntity.BackupIncFromNFS && !string.IsNullOrEmpty(strLastVerPath))
                                cbkdisk.desname = clearEntity.DiskVmfsDirectory + "/" + newDiskName1;
                            else
                                cbkdisk.desname = clearEntity.DiskSaveDirectory + pc + newDiskName1;
                            clearEntity.CannotBackupDisks.Add(cbkdisk);
                        }
                        else
                        {
                            // A null or "*" change id means no change areas are fetched. The disk
                            // is counted in noRead and still added, with changearealength 0.
                            string changeId = GetLastChangeId(table, uuid);
                            int length = 0;
                            if (changeId != null && changeId != "*")
                            {
                                ArrayList changeAreas = new ArrayList();

                                CLog.WriteLine("VirtualMachine Name " + vm.m_strName + ": Get Disk" + index + " ChangeBlocks!");
                                changeAreas = vm.GetDiskChangeExtentlist(snapsMor, disk.capacityInBytes, device.key, changeId);
                                //for compatible with before backup code
                                if (changeAreas.Count == 0)
                                {
                                    continue;
                                }

                                // For datastore config paths, the extents go to Data\change.aci
                                // under the application directory, and an old file is deleted only
                                // before the first disk writes. Otherwise the file sits beside the
                                // config path. strChgAreFile stays "" if no disk has change areas.
                                if (isLocalPath)
                                {
                                    strChgAreFile = AppDomain.CurrentDomain.BaseDirectory + "Data\\change.aci";
                                    if (File.Exists(strChgAreFile) & first) File.Delete(strChgAreFile);
                                }
                                else
                                {
                                    strChgAreFile = baseNewCfgPath + pc + "change.aci";
                                }
                                // first is passed in so the first disk starts the file and later
                                // disks add to it. If writing fails, the call ends with 4243.
                                if (!SaveChangeAreas(strChgAreFile, changeAreas, first))
                                {
                                    iError = 4243;
                                    m_ErrorInfo.SetErrorInfo(iError, 1, "Save change areas failed: " + strChgAreFile);
                                    CLog.WriteLine("Save change areas failed: " + strChgAreFile);
                                    return iError;
                                }
                                // Cleared only after a successful write, so every later disk adds
                                // to the same file.
                                first = false;
                                length = changeAreas.Count;
                            }
                            else
                            {
                                noRead += 1;
                            }
                            CLog.WriteLine("disk " + TotalCount + ", Type: " + disk.backing.GetType().ToString() + ", Path: " + filePath + ", Mode: " + diskMode);
                            CLog.WriteLine(string.Format("ctlKey:{0},hasKey:{1}", disk.controllerKey, tblCtrlType.Contains(disk.controllerKey) ? "yes" : "no"));
                            dbgFlag = "22";
                            BACKUP_DISK_PARAM rbkdisk = new BACKUP_DISK_PARAM();
                            rbkdisk.index = index;
                            rbkdisk.total_sectors = disk.capacityInBytes / 512;
                            // changearealength is the number of extents this disk wrote to the
                            // change file.
                            rbkdisk.changearealength = length;
                            rbkdisk.uuid = uuid;
                            dbgFlag = "33";
                            rbkdisk.adapterType = (int)tblCtrlType[disk.controllerKey];
                            rbkdisk.filename = filePath;
                            dbgFlag = "44";
                            CLog.WriteLine(clearEntity == null ? "entity is null" : "entity has value");
                            CLog.WriteLine(string.IsNullOrEmpty(clearEntity.DiskSaveDirectory) ? "disk dir is null" : "disk dir has value");
                            CLog.WriteLine(string.IsNullOrEmpty(clearEntity.DiskVmfsDirectory) ? "disk vmfs is null" : "disk vmfs has value");
                            if (!clearEntity.IsFreeNFS && clearEntity.BackupIncFromNFS && !string.IsNullOrEmpty(strLastVerPath))
                                rbkdisk.desname = clearEntity.DiskVmfsDirectory + "/" + newDiskName1;
                            else
                                rbkdisk.desname = clearEntity.DiskSaveDirectory + pc + newDiskName1;
                            dbgFlag = "55";
                            // The entry's index matches its position among the disks added by this
                            // call.
                            lstDisks.Add(rbkdisk);
                            index++;
                        }
                    }
                    else if (typeof(VirtualLsiLogicController) == device.GetType() ||
                        typeof(VirtualLsiLogicSASController) == device.GetType() ||
                        typeof(VirtualNVMEController) == device.GetType())
                    {
                        // Adapter codes: 3 for LSI Logic, LSI SAS and NVMe controllers, 1 for IDE,
                        // SATA and AHCI, and 2 for paravirtual SCSI. Hashtable.Add throws on a
                        // repeated key.
                        tblCtrlType.Add(device.key, 3);
                        CLog.WriteLine(string.Format("key:{0},t:{1}", device.key, device.GetType().FullName));
                    }
                    else if (typeof(VirtualIDEController) == device.GetType() ||
                        typeof(VirtualSATAController) == device.GetType() ||
                        typeof(VirtualAHCIController) == device.GetType())
                    {
                        tblCtrlType.Add(device.key, 1);
                        CLog.WriteLine(string.Format("key:{0},t:{1}", device.key, device.GetType().FullName));
                    }
                    else if (typeof(ParaVirtualSCSIController) == device.GetType())
                    {
                        tblCtrlType.Add(device.key, 2);
                        CLog.WriteLine(string.Format("key:{0},t:{1}", device.key, device.GetType().FullName));
                    }
                    else
                    {
                        // Other devices are only logged. A disk on a controller type not listed
                        // above has no entry in tblCtrlType.
                        CLog.WriteLine(string.Format("key:{0},t:{1}", device.key, device.GetType().FullName));
                    }
                }
                return iError;
            }
            catch (Exception e)
            {
                // Any exception is reported as 4243, with the exception's HResult passed as the
                // second value.
                iError = 4243;
                string strInfo = "Type :" + e.GetType().ToString() + "; Message: " + e.Message.ToString();
                m_ErrorInfo.SetErrorInfo(iError, e.HResult, strInfo);
                CLog.WriteLine("GetDiskinfo Faild; Type :" + e.GetType().ToString() + "; Message :" + e.Message.ToString());
            }
            return iError;
        }

        /// <summary>
        /// Counts the entries that equal fn ignoring case but not exactly. The list ["disk.vmdk",
        /// "DISK.vmdk"] gives 2 for "Disk.vmdk", 1 for "disk.vmdk", and 0 for "other.vmdk".
        /// </summary>
        int SameDiskName(string fn, List<string> oriDiskNames)
        {
            var sameNum = 0;
            foreach (var d in oriDiskNames)
            {
                if (d != fn && d.ToLower() == fn.ToLower()) sameNum++;
            }
            return sameNum;
        }

        /// <summary>
        /// Scans from the end and takes the trailing characters that ContainNonAscII does not flag,
        /// building them in reverse. If that run contains both "-" and "_" past its first reversed
        /// position, it is cut at whichever lies earlier in the original. For "disk-a_1.vmdk", the
        /// reversed form "kdmv.1_a-ksid" has "-" at 8 and "_" at 6, so it is cut at 8 and gives
        /// "a_1.vmdk". A leading "_" is then dropped, so "_1.vmdk" becomes "1.vmdk".
        /// </summary>
        string GetSuffix(string diskName)
        {
            char[] strArr = diskName.Reverse().ToArray();
            string diskHashSuffix = "";
            foreach (var c in strArr)
            {
                if (ContainNonAscII(c.ToString()))
                {
                    break;
                }
                diskHashSuffix += c.ToString();
            }
            var dashIndex = diskHashSuffix.LastIndexOf("-");
            var underscoreIndex = diskHashSuffix.LastIndexOf("_");
            if ((dashIndex > 0) && (underscoreIndex > 0)) diskHashSuffix = diskHashSuffix.Substring(0, dashIndex > underscoreIndex ? dashIndex : underscoreIndex);
            var charArr = diskHashSuffix.Reverse().ToArray();
            diskHashSuffix = string.Join("", charArr);
            if (diskHashSuffix.StartsWith("_")) diskHashSuffix = diskHashSuffix.Substring(1);
            return diskHashSuffix;
        }

        /// <summary>
        /// Returns "" on success or an error message. The snapshot is named
        /// "acb_backup[yyyy-MM-dd_HH-mm-ss]" in local time, and a null snapshot ends the call at
        /// once.
        /// </summary>
        internal string GetDestVmDiskNames(CVirtualMachine vm, bool isFreeEsxi, out ManagedObjectReference snapsMor, out List<string> diskNames, bool bquisce = false)
        {
            snapsMor = null;
            diskNames = new List<string>();
            string now = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            string createClusterName = "acb_backup[" + now + "]";
            CLog.WriteLine("    create ss:" + createClusterName);
            snapsMor = CreateVMSnapshot(isFreeEsxi, vm, createClusterName, bquisce);
            if (snapsMor == null)
                return "Create increment disk file failed.";

            CLog.WriteLine("    list vm snap disk.");
            // step records how far an attempt got, so a failure message can say where it stopped.
            var step = "0";
            int retryDsk = 0;
            var reconned = false;
            do
            {
                step = "0";
                var vmMor = new ManagedObjectReference() { Value = vm.GetVmMorValue(), type = "VirtualMachine" };
                try
                {
                    // The connection is rebuilt only once, before the first retry. Later retries
                    // reuse it.
                    if (retryDsk > 0 && !reconned)
                    {
                        m_svrUtil.Reconnect();
                        reconned = true;
                    }
                    step = "1";
                    // The device list is read from the VM reference itself, not from the new
                    // snapshot.
                    ObjectContent[] objContVms = m_svrUtil.GetObjectProperties(null, vmMor, new String[] { "config.hardware.device" });
                    step = "2";
                    ObjectContent oc = objContVms[0];//one VM only
                    step = "3";
                    DynamicProperty[] dps = oc.propSet;
                    step = "4";
                    VirtualDevice[] devices = (VirtualDevice[])dps[0].val;
                    step = "5";
                    if (devices.Length == 0)
                    {
                        break;
                    }
                    foreach (VirtualDevice device in devices)
                    {
                        if (device.GetType() == typeof(VirtualDisk)) //VirtualDisk
                        {
                            VirtualDisk disk = (VirtualDisk)device;
                            string uuid, filePath, diskMode;
                            step = "6";
                            if (disk.backing.GetType() == typeof(VirtualDiskRawDiskMappingVer1BackingInfo))
                            {
                                step = "7";
                                VirtualDiskRawDiskMappingVer1BackingInfo diskFileBacking = (VirtualDiskRawDiskMappingVer1BackingInfo)device.backing;
                                uuid = diskFileBacking.uuid;
                                filePath = diskFileBacking.fileName;
                                diskMode = diskFileBacking.diskMode;
                                step = "9";
                            }
                            else
                            {
                                step = "8";
                                VirtualDiskFlatVer2BackingInfo diskFileBacking = (VirtualDiskFlatVer2BackingInfo)device.backing;
                                uuid = diskFileBacking.uuid;
                                filePath = diskFileBacking.fileName;
                                diskMode = diskFileBacking.diskMode;
                                step = "10";
                            }

                            // Full file paths are collected for every disk, including independent
                            // ones, in device order.
                            diskNames.Add(filePath);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Each failure waits one second before retrying. The fifth failure returns
                    // "debugErr:" with the step reached and the exception message.
                    retryDsk++;
                    if (retryDsk >= 5) return "debugErr:" + step + ",msg:" + e.Message;
                    System.Threading.Thread.Sleep(1000);
                    continue;
                }
                break;
            } while (!(retryDsk > 10));
            return "";
        }

        /// <summary>
        /// 检查源虚拟机新增的磁盘，并添加到目标虚拟机
        /// </summary>
        /// <param name="vmsrc"></param>
        /// <param name="vmdest"></param>
        /// <param name="fullPath"></param>
        bool CheckAndAttachDisk(CVirtualMachine vmsrc, CVirtualMachine vmdest, string fullPath)
        {
            // Len counts every source disk, including independent ones. It is compared to the last
            // backup's disk count or the destination's disk count, and equal counts return false
            // without attaching anything.
            int Len = vmsrc.m_listDisks.Count;
            string tmpCfgPath = fullPath;
            BackupTree lastVer = null;
            List<string> lastDiskNames = null;
            //increment disk on src
            if (!string.IsNullOrEmpty(fullPath))
            {
                // A datastore path is first downloaded as its history.bak to Data\tmp.bak, parsed,
                // and then deleted. Any other path is read directly as the history file.
                if (fullPath.StartsWith("["))
                {
                    tmpCfgPath = AppDomain.CurrentDomain.BaseDirectory + "Data\\tmp.bak";
                    esxi.DownloadFile(tmpCfgPath, fullPath + "/history.bak");
                    var ret3 = BackupTree.GetBackupHistory(tmpCfgPath);
                    File.Delete(tmpCfgPath);
                    lastVer = ret3[ret3.Count - 1];
                    var numDskBacked = lastVer.DiskNames.Count;
                    if (Len == numDskBacked) return false;
                }
                else
                {
                    var ret3 = BackupTree.GetBackupHistory(tmpCfgPath);
                    lastVer = ret3[ret3.Count - 1];
                    var numDskBacked = lastVer.DiskNames.Count;
                    if (Len == numDskBacked) return false;
                }
                lastDiskNames = InstantHelper.GetOriDiskName(lastVer.DiskNames);
            }
            else
            {
                var diskInfos = new List<CvDiskInfo>();
                var ret2 = vmdest.GetDiskParams(diskInfos);
                if (!string.IsNullOrEmpty(ret2))
                {
                    CLog.WriteLine("check dst disk num failed:" + ret2);
                    return false;
                }
                if (diskInfos.Count == Len) return false;
                // Destination disk names are reduced to the part after the last "/" and then
                // passed through GetOriDiskName, so they compare in the same form as the source
                // names below.
                lastDiskNames = diskInfos.Select(d => InstantHelper.GetOriDiskName(d.DiskName.Substring(d.DiskName.LastIndexOf("/") + 1))).ToList();
            }

            int index = -1;
            List<string> addDiskNames = new List<string>();
            foreach (Object obj in vmsrc.m_listDisks) //disks
            {
                index += 1;
                CvDisk disk = obj as CvDisk;
                // Independent source disks are never attached. The rest count as new when their
                // original name is absent from the last known list.
                if (disk.Independent == true)
                {
                    continue;
                }
                var dn = disk.m_strStoragePath.Substring(disk.m_strStoragePath.LastIndexOf("/") + 1);
                var on = InstantHelper.GetOriDiskName(dn);
                if (!lastDiskNames.Contains(on)) addDiskNames.Add(on);
            }

            List<string> chgDiskPaths = new List<string>();
            var diskParams = new List<VMHelper.FreeDiskInfo>();
            if (addDiskNames.Count > 0)
            {
                CLog.WriteLine(string.Format("The system has detected that this virtual machine has added {0} PCS disks.", addDiskNames.Count));
                var refDiskInfos = new List<CvDiskInfo>();
                var ret1 = vmsrc.GetDiskParams(refDiskInfos);
                foreach (var n in addDiskNames)
                {
                    var refdi = refDiskInfos.Find(d => d.DiskName.ToLower().EndsWith(n.ToLower()));
                    if (refdi != null)
                    {
                        // New disks go in the folder of the destination's first disk. For "[ds2]
                        // vmA/vmA.vmdk" and the new name "new.vmdk", ddsn is "ds2" and the path is
                        // "[ds2] vmA/new.vmdk".
                        var destDst = (vmdest.m_listDisks[0] as CvDisk).m_strStoragePath;
                        var ddsn = destDst.Substring(1, destDst.IndexOf("]") - 1);
                        destDst = destDst.Substring(0, destDst.LastIndexOf("/") + 1) + n;
                        chgDiskPaths.Add(destDst);
                        // For a non-free host only the path is kept. A free host also needs the
                        // datastore found by name; if it is missing, the disk is skipped. For a
                        // free host the disk is then described as thin, with "vmA/new.vmdk" under
                        // the datastore's storage path, and it copies the source disk's adapter,
                        // size and bus slot.
                        if (!esxi.m_bFree) continue;
                        var ds = esxi.FindDiskDatastore(ddsn);
                        if (ds == null) continue;
                        var n1 = new VMHelper.FreeDiskInfo()
                        {
                            AdapterType = refdi.AdapterType,
                            AdapterTypeID = refdi.AdapterTypeID,
                            DiskName = ds.m_strStoragePath + "/" + destDst.Substring(destDst.IndexOf("] ") + 2),
                            DiskType = "thin",
                            Size = refdi.Size,
                            BusNumber = refdi.BusNumber,
                            UnitNumber = refdi.UnitNumber
                        };
                        diskParams.Add(n1);
                    }
                }
            }

            // The paths are recorded in AddDisks before the attach call, whatever its outcome.
            clearEntity.AddDisks.AddRange(chgDiskPaths);
            var vmConfig = vmsrc.GetVmConfig();

            var bCreate = false;
            // Non-free hosts apply the source config with the new paths, even when the list is
            // empty. Free hosts add the described disks instead. The method returns whichever
            // result comes back.
            if (!esxi.m_bFree) bCreate = vmdest.ChangeVmConfig(vmConfig, chgDiskPaths);
            else bCreate = freeEsxi.AddDisks(vmdest.VmId, diskParams);
            if (!bCreate) CLog.WriteLine("add disk failed.");
            return bCreate;
        }
    }
}
