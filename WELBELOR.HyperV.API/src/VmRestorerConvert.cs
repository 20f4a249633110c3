/*
 * Restores a backed-up Hyper-V virtual machine from backup folders onto a host, either back over
 * the original machine or as a new machine with a new id and renamed disks. ImportVM drives the
 * work: DownloadFiles sizes the backup, prepares destination folders, reaches them through network
 * shares when the host is remote, removes the original machine if needed, copies and renames
 * disks, re-parents and merges differencing disks from pc.txt, and copies configuration folders.
 * GetVhdFiles then records disk timestamps, and ExecuteImp imports or creates the machine through
 * PowerShell and attaches the remaining disks. The steps share state: dicDiskNames maps lowercased
 * original disk names to new ones, PathMappings records which directory holds which disk, and
 * tempCopyFiles and CurrentTask.CopyFiles list what cleanup deletes. DestroyImp and UnmappingDrive
 * always run at the end, and the public vmConfig must be set before ImportVM because most steps
 * read it.
 */
using WELBELOR.HyperV.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;
using System.Xml;

namespace WELBELOR.HyperV.API
{
    /// <summary>
    /// Restorer used through IVmRestorer; the label passed to BackupBase is "RestoreConvert", and
    /// progress reporting, share helpers and path helpers such as GetFileLastName and GetLongPath
    /// come from that base.
    /// </summary>
    public class VmRestorerConvert : BackupBase, IVmRestorer
    {
        /// <summary>
        /// Host manager used for every machine query, VHD inspection, directory listing and share
        /// connection below.
        /// </summary>
        HyperVManager mgr;
        /// <summary>
        /// Shared restore context; several steps write paths, ids and the config extension into it,
        /// and later steps read those values back, so the call order in ImportVM matters.
        /// </summary>
        RestoreContext Context;
        /// <summary>
        /// The same log list as context.Logs; DestroyImp hands the whole list to LogManager under
        /// the "importvm" name when the restore ends.
        /// </summary>
        List<string> logs = null;
        /// <summary>
        /// Used only for the free-space checks in InitRestorePathForNewVM.
        /// </summary>
        DiskHelper diskHelper = null;
        /// <summary>
        /// Backup configuration of the machine: disk infos, disk chains, disk trees, generation,
        /// switch, memory and snapshot location. It is read but not assigned in this class, so
        /// callers have to fill it first.
        /// </summary>
        public BackupVmConfig vmConfig = null;
        /// <summary>
        /// One entry per destination directory, holding its share name, share path and the original
        /// file names of the disks placed there; GetFileMppingPath searches the Disks lists to find
        /// where a disk lives, and DestroyImp removes the shares.
        /// </summary>
        List<PathMapping> PathMappings = null;
        /// <summary>
        /// Paths that ClearUp deletes; after each ClearUp it holds only the paths whose deletion
        /// failed, so a second ClearUp retries just those.
        /// </summary>
        List<string> tempCopyFiles = null;
        /// <summary>
        /// Disk chains gathered by LoadConfig from every backup folder; GetVhdFiles uses their Sort
        /// values to order differencing disks that share one write time.
        /// </summary>
        List<DiskChain> AllChains = null;
        /// <summary>
        /// Created at the start of ImportVM; every share connect and disconnect goes through this
        /// one instance.
        /// </summary>
        NetConnClr.CNetConnectMgr cnet = null;
        /// <summary>
        /// Each entry may hold several drive letters separated by commas; UnmappingDrive unmaps
        /// them one by one.
        /// </summary>
        List<string> mappingLetters = null;
        /// <summary>
        /// Key is a lowercased original disk file name, value the new name given by
        /// RenameDiskFileName. It stays empty unless a new id is generated, and then both lookup
        /// helpers return their input unchanged.
        /// </summary>
        Dictionary<string, string> dicDiskNames = new Dictionary<string, string>();
        /// <summary>
        /// Storage share path reconnected before each read from the backup store when the backup
        /// lives on a network path.
        /// </summary>
        string StoreSharePath = "";
        /// <summary>
        /// PowerShell commands run before a second Import-VM when the first import's output
        /// mentions Compare-VM; ClearUp empties it.
        /// </summary>
        List<string> configNewPaths = null;
        /// <summary>
        /// Directory used for that second Import-VM, combined with the VM id and the config
        /// extension.
        /// </summary>
        string firstConfigPath = "";
        /// <summary>
        /// Lowercased original names of every disk copied by DownloadHardDisk; MergeVHD keeps a
        /// differencing-disk name unchanged when it appears here.
        /// </summary>
        List<string> copyDisks = null;
        /// <summary>
        /// Key is a disk path to replace, value the file moved onto it after the newest snapshot is
        /// removed; CMMUtils.ProcessDiskName fills it during DownloadFiles and ExecuteImp consumes
        /// it.
        /// </summary>
        Dictionary<string, string> dicReplace = null;
        CopyContext CopyCtx = null;

        /// <summary>
        /// Creates every working list up front so later steps can add to them without null checks;
        /// dicDiskNames is created at its declaration.
        /// </summary>
        public VmRestorerConvert(RestoreContext context, HyperVManager mgr) : base(context, "RestoreConvert", mgr)
        {
            Context = context;
            this.mgr = mgr;
            logs = context.Logs;
            diskHelper = new DiskHelper(mgr);
            PathMappings = new List<PathMapping>();
            tempCopyFiles = new List<string>();
            AllChains = new List<DiskChain>();
            mappingLetters = new List<string>();
            configNewPaths = new List<string>();
            copyDisks = new List<string>();
            dicReplace = new Dictionary<string, string>();

        }

        /// <summary>
        /// Runs the whole restore and returns (code, message) with 0 meaning success; every failure
        /// path returns its own error code instead of throwing, and the finally block runs cleanup
        /// on all of them.
        /// </summary>
        public Tuple<int, string> ImportVM(VmMachineInfo vm)
        {
            //Backup disk base path mapping
            try
            {
                // The share manager is created before anything is touched on the host, so a
                // failure here returns with nothing to undo.
                cnet = new NetConnClr.CNetConnectMgr();

            }
            catch(Exception e)
            {
                // The logs list is still written out by DestroyImp only when the try block below
                // runs; this early return skips the finally block.
                logs.Add("create cnet failed:" + e.Message);
                return WelbelorEnum.GetErrorCode(ErrCodes.ERR_RESTORE_FAILED, "[RestoreCvt] create cnet failed:"+e.Message);
            }

            var fileList = Context.RestoreTo.RestoreFiles;
            // Tells DestroyImp whether the directories recorded in CurrentTask.CopyFiles should be
            // deleted too; it only turns true after ExecuteImp succeeds.
            bool success = false;
            try
            {
                vm.TotalPercent = 5;
                OnOperationNotice("Restore", "Import", "begin download file", vm.TotalPercent);
                // Cancellation is not pushed into this class; the task status is polled at fixed
                // points, so a cancel takes effect at the next check.
                if (Context.CurrentTask.TaskStatus == (int)TaskStatus.TASK_CANCEL)
                {
                    logs.Add("Task has been cancelled.");
                    return WelbelorEnum.GetErrorCode(ErrCodes.TASK_CANCELED, "");
                }

                logs.Add("back file list:" + string.Join(",", Context.BackupFileList.Select(f => f.Name).ToArray()));

                //Download file to target host
                OnOperationNotice("RestoreVM", "MergeVHD", "Downloading backup file", 0);
               
                var generateNewid = Context.GenerateNewId;
                // Does sizing, folder preparation, removal of the old machine, disk copy, merge
                // and config copy; any nonzero code is returned unchanged to the caller.
                var downloadResult = DownloadFiles(Context, vm);
                if (downloadResult.Item1 != 0)
                {
                    var msgMerged = "Restore failed. download backup file error！";
                    return downloadResult;
                }
                if (Context.CurrentTask.TaskStatus == (int)TaskStatus.TASK_CANCEL)
                {
                    logs.Add("Task has been cancelled.");
                    return WelbelorEnum.GetErrorCode(ErrCodes.TASK_CANCELED, "Task has been cancelled.");
                }
                //Backtracking the metadata of vm disk
                var errMessage = GetVhdFiles(fileList);
                // A non-empty text from GetVhdFiles is turned into a set-VHD-info error code.
                if (!string.IsNullOrEmpty(errMessage))
                {
                    return WelbelorEnum.GetErrorCode(ErrCodes.ERR_RESTORE_SETVHDINFO_FAILED, "[RestoreCvt] set backup point datetime failed:" + errMessage);
                }

                //Configure virtual machine configuration files and recovery directories
                if (Context.RestoreTo.HardDiskDestPath.ToLower().StartsWith(("C:\\Users\\Public\\Documents\\Hyper-V").ToLower())|| Context.RestoreTo.ConfigFileExtensionName == ".xml")
                    Context.ConfigFilePath = Context.RestoreTo.ConfigDestPath + "\\" + vm.VmID + Context.RestoreTo.ConfigFileExtensionName;
                else
                    Context.ConfigFilePath = Context.RestoreTo.ConfigDestPath + "\\" + vm.VmID + Context.RestoreTo.ConfigFileExtensionName;
                // ConfigFilePath has just been set to ConfigDestPath\<VmID><extension>; ExecuteImp
                // imports from that file when it does not create a new machine.
                vm.TotalPercent += 2;
                OnOperationNotice("RestoreVM", "MergeVHD", "Reset disk chain", vm.TotalPercent);
                // Registers or creates the machine and attaches disks; ConfigFilePath and
                // Context.VhdFiles must already be filled for it.
                var resetResult = ExecuteImp(vm);
                if (resetResult.Item1 != 0)
                {
                    return resetResult;
                }
                success = true;
                vm.TotalPercent = 99;
                OnOperationNotice("RestoreVM", "Restore VM", "Restore VM success", vm.TotalPercent);
                // A cancel that arrives after a successful import only undoes the machine for
                // imports; RemoveVirtualMachine then targets the new machine when a new id was
                // generated.
                if (Context.CurrentTask.TaskStatus == (int)TaskStatus.TASK_CANCEL && Context.IsImport)
                {
                    RemoveVirtualMachine(vm.Name, vm.VmID, Context.VhdFiles, Context.VhdDestinationPath);
                    logs.Add("Task has been cancelled.");
                    return WelbelorEnum.GetErrorCode(ErrCodes.TASK_CANCELED, "Task has been cancelled.");
                }
            }
            catch(Exception e)
            {
                // Any exception from the steps, such as a missing config folder in DownloadConfig,
                // ends here as a generic restore failure.
                logs.Add("Restore failed:" + e.Message);
                return WelbelorEnum.GetErrorCode(ErrCodes.ERR_RESTORE_FAILED, "[RestoreCvt:catch] Restore failed:" +e.Message);
            }
            finally
            {
                // Cleanup order matters: shares and temporary files go first, then mapped drive
                // letters, and this runs after every return inside the try block.
                if (CopyCtx != null)
                    CopyCtx = null;
                DestroyImp(success);
                UnmappingDrive();
            }
            return new Tuple<int, string>(0, "restore vm success");
        }

        /// <summary>
        /// Detaches every hard disk drive from the machine, then removes it, retrying up to 10
        /// times with a 3-second pause and a GetVM check between tries. The loop ends as soon as
        /// GetVM returns null, and an error is returned only when the tenth attempt still prints
        /// output.
        /// </summary>
        Tuple<int, string> UnregisterVM(List<PSHardDiskDrive> hardDisks, string vmId, string restoreDir)
        {
            // Any output from PowerShell counts as failure, so the machine is only removed after
            // its disks have been detached cleanly.
            string psComdd = "$vm=Get-VM -ID \"" + EscapePs(vmId) + "\"; $disks=Get-VMHardDiskDrive -VM $vm;Remove-VMHardDiskDrive -VMHardDiskDrive $disks";
            string psRet = PSHelper.ExecuteCommand(Context.Connect, psComdd);
            if (!string.IsNullOrEmpty(psRet))
                return WelbelorEnum.GetErrorCode(ErrCodes.ERR_RESTORE_UNREGISTER_VM_FAILED, "[RestoreCvt:UnRegVM] unregister vm failed,remove disk error:" + psRet);
            else
            {
                try
                {
                    //Remove virtual machine with virtual machine ID
                    int retry = 0;
                    while (retry < 10)
                    {
                        string psCommand = "$vm=Get-VM -Id \"" + EscapePs(vmId) + "\";Remove-VM -vm $vm -Force";
                        logs.Add("remove vm:" + vmId + ",retry:" + retry);
                        string removeResult = PSHelper.ExecuteCommandWithProcess(Context.Connect, psCommand);
                        retry++;
                        if (!string.IsNullOrEmpty(removeResult))
                        {
                            if (retry >= 10)
                                return WelbelorEnum.GetErrorCode(ErrCodes.ERR_RESTORE_REMOVEVM_FAILED, "[RestoreCvt:UnRegVM]unregister vm failed:" + removeResult);
                        }
                        // The pause gives the host time to drop the machine before GetVM is asked
                        // whether it still exists.
                        Thread.Sleep(3000);
                        var vmOld2 = mgr.GetVM(vmId, true, logs, false);
                        if (vmOld2 == null)
                            break;
                    }
                }
                catch (Exception e)
                {
                    // Exceptions come back as code -1 with the exception text rather than an
                    // error-code tuple.
                    return new Tuple<int, string>(-1, e.Message);
                }
                return new Tuple<int, string>(0, "success");
            }
        }

        //Reset disk chain
        int ResetVHDChain()
        {
            // Re-points every differencing disk of each primary disk at its parent with Set-VHD. A
            // missing primary disk gives the files-lost code, and the first Set-VHD failure that
            // does not already show the right parent stops the method.
            var rootVhds = Context.VhdFiles.Where(f => f.IsBaseVhdFile || IsPrimaryDisk(f.VhdFile)).ToList();
            if (rootVhds.Count == 0)
                return (int)ErrCodes.ERR_RESTORE_RESETVHDCHAIN_FILES_LOST;

            foreach (var rootvhd in rootVhds)
            {
                var baseFileName = rootvhd.VhdFile;
                // IndexOf greater than zero keeps names without a leading directory unchanged;
                // otherwise only the text after the last backslash is used.
                if (baseFileName.IndexOf("\\") > 0)
                    baseFileName = baseFileName.Substring(baseFileName.LastIndexOf("\\") + 1);
                // Picks the differencing disks by name prefix, newest backup date first. Example:
                // base "data.vhdx" gives the prefix "data_", which matches "data_5F3A.avhdx"; the
                // stem ends at ".vhd", so ".vhdx" bases work the same way.
                var dtvhds = Context.VhdFiles.Where(vf => vf.VhdFile.StartsWith(baseFileName.Substring(0, baseFileName.ToLower().IndexOf(".vhd")) + "_")).ToList().OrderByDescending(f => f.BackupDate).ToList();

                int index = -1;
                foreach (var dtvhd in dtvhds)
                {
                    index++;
                    // The primary disk matches its own prefix only if its name has an underscore;
                    // it never gets a parent.
                    if (dtvhd.VhdFile == rootvhd.VhdFile) continue;

                    var diskName = dtvhd.VhdFile;
                    if (diskName.IndexOf("\\") > 0)
                        diskName = diskName.Substring(diskName.LastIndexOf("\\") + 1);
                    string parentDiskName = "";
                    // The parent comes from the first backup chain entry whose file name matches,
                    // translated to the restored name through the rename map.
                    foreach (var dc in vmConfig.DiskChains)
                    {
                        if (GetFileLastName(dc.Path, false).ToLower() == diskName.ToLower())
                        {
                            parentDiskName = GetMappingDiskName(GetFileLastName(dc.ParentPath, false));
                            break;
                        }
                    }
                    // The disk's directory is found by its original name, because PathMappings
                    // records original names.
                    var diskPath = GetFileMppingPath(GetOriginDiskName(diskName));
                    // With no chain entry, the parent recorded inside the VHD itself is used, and
                    // a disk without a parent is left as it is.
                    if (string.IsNullOrEmpty(parentDiskName))
                    {
                        var vhInfoDt = mgr.GetVhdInfo(diskPath + "\\" + diskName);
                        if (vhInfoDt.Succeeded && vhInfoDt.Data != null && !string.IsNullOrEmpty(vhInfoDt.Data.ParentPath))
                        {
                            parentDiskName = GetMappingDiskName(GetFileLastName(vhInfoDt.Data.ParentPath, false));
                        }
                        else
                            continue;
                    }
                    var parentDiskPath = GetFileMppingPath(GetOriginDiskName(parentDiskName));
                    var psCommand = string.Format("Set-VHD -Path \"" + EscapePs(diskPath + "\\" + diskName) + "\" -ParentPath \"" + EscapePs(parentDiskPath + "\\" + parentDiskName) + "\"");
                    string psResult = PSHelper.ExecuteCommandWithProcess(Context.Connect, psCommand);
                    // Set-VHD may print text even when it worked, so the disk is read again; if
                    // its parent already equals the wanted path, ignoring case, the disk counts as
                    // done.
                    if (!string.IsNullOrEmpty(psResult))
                    {
                        //FIX: HYPER-185
                        var vhdInfoAfter = mgr.GetVhdInfo(diskPath + "\\" + diskName);
                        if (vhdInfoAfter.Succeeded && vhdInfoAfter.Data.ParentPath.ToLower() == (parentDiskPath + "\\" + parentDiskName).ToLower())
                        {
                            continue;
                        }
                        logs.Add("Reset disk chain failed，FromFile:" + diskName + ", ToFile:" + parentDiskName + ", Error:" + psResult);
                        return (int)ErrCodes.ERR_RESTORE_RESETVHDCHAIN_FAILED;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// A failure to unmap one letter is logged and does not stop the others.
        /// </summary>
        void UnmappingDrive()
        {
            if (this.mappingLetters == null)
                return;
            foreach (var m in this.mappingLetters)
            {
                foreach (var n in m.Split(','))
                {
                    try
                    {
                        DriveHelper.Instance.UnmappingSubDrive(n, logs);
                    }
                    catch (Exception e)
                    {
                        logs.Add("unmapping drive:" + n + " failed:" + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// For XML-style configurations, removes the savedstate element from the snapshot file that
        /// the machine's parent_instance_id points to, so the restored machine does not carry that
        /// saved state. The machine XML is looked for under basePath\Virtual Machines and then in
        /// cfgPath; XmlDocument.Load throws when neither exists, and the exception reaches
        /// ImportVM's catch.
        /// </summary>
        void ResetVirtualSaveState(VmMachineInfo vm,string basePath,string snapPath,string cfgPath)
        {
            XmlDocument doc = new XmlDocument();
            string vmConigPath = Path.Combine(basePath, "Virtual Machines", vm.VmID + ".xml");
            if (!File.Exists(vmConigPath))
                vmConigPath =Path.Combine(cfgPath, vm.VmID + ".xml");
            doc.Load(vmConigPath);
            // The "//" XPath takes the first parent_instance_id anywhere in the document.
            string xPath = "//properties/parent_instance_id";
            XmlNode node = doc.SelectSingleNode(xPath);
            string savedStateId = "";
            if (node != null)
                savedStateId = node.InnerText;
            // An id made only of zeros ends the method without touching any snapshot file.
            if (savedStateId == "00000000-0000-0000-0000-000000000000") return;
            
            // The snapshot XML is searched under basePath\Snapshots first, then under snapPath; if
            // neither exists nothing changes.
            string savedStateFile = Path.Combine(basePath, "Snapshots", savedStateId + ".xml");
            if(!File.Exists(savedStateFile))
            {
                savedStateFile = Path.Combine(snapPath, savedStateId+ ".xml");
                if (!File.Exists(savedStateFile))
                    return;
            }
            doc.Load(savedStateFile);
            xPath = "//savedstate";
            node = doc.SelectSingleNode(xPath);
            if (node != null)
            {
                // The element is emptied and detached from its parent before saving; without a
                // savedstate element the file is saved back unchanged.
                node.InnerText = "";
                node.RemoveAll();
                node.ParentNode.RemoveChild(node);
            }
            doc.Save(savedStateFile);
        }

        /// <summary>
        /// Final cleanup: deletes temporary files, disconnects every share path the base class
        /// connected, and removes each share created for a PathMapping. An exception in the share
        /// loop stops the remaining share removals but is only logged, and the log list is always
        /// written at the end.
        /// </summary>
        void DestroyImp(bool success)
        {
            ClearUp(success);
            try
            {
                foreach (var sharePath in this.sharePaths)
                {
                    cnet.Disconnect(sharePath);
                }  
                //remove drive map
                foreach (var mapp in this.PathMappings)
                {
                    if (string.IsNullOrEmpty(mapp.ShareName))
                        continue;
                    // Two-character names ending in "$", such as "D$", are drive-root shares built
                    // by GetSharePath; they are left in place and only the generated "AR_" shares
                    // are disconnected and removed.
                    if(mapp.ShareName.EndsWith("$")&&mapp.ShareName.Length==2)
                    {
                        continue;
                    }
                    mgr.DisconnectNetShare(cnet,mapp.ShareName, false);
                    mgr.RemoveNetShare(mapp.ShareName);
                }
            }
            catch (Exception e)
            {
                logs.Add("remove share failed." + e.Message);
            }
            // ClearUp leaves only the paths it failed to delete; a second pass with true retries
            // them without adding CurrentTask.CopyFiles again.
            if (this.tempCopyFiles.Count > 0) ClearUp(true);
            LogManager.Instance.WriteInfos("importvm", logs);
        }

        /// <summary>
        /// Registers the restored machine and finishes its setup. With the original id it runs
        /// Import-VM on ConfigFilePath; with a new id it builds New-VM on the system disk. The
        /// output is then read as the new machine's GUID, and on success processors, extra disks,
        /// snapshot location, disk ACLs and Secure Boot are set.
        /// </summary>
        Tuple<int, string> ExecuteImp(VmMachineInfo vm)
        {
            var fileList = Context.RestoreTo.RestoreFiles;
            //Generate virtual machine configuration information, disk attachment and check
            int minNumber = 0;
            string strSucceed = "";
            List<VmVHDisk> attachDisks = new List<VmVHDisk>();
            string systemDiskName="";
            bool generationNotMatch = false;
            if (Context.CurrentTask.TaskStatus == (int)TaskStatus.TASK_CANCEL)
            {
                logs.Add("Task has been cancelled.");
                return WelbelorEnum.GetErrorCode(ErrCodes.TASK_CANCELED, "Task has been cancelled.");
            }
            // Import-VM is used unless this is an import that asks for a new id; the Test-path
            // result is only logged.
            if (!Context.IsImport || !Context.GenerateNewId)
            {
                //Relocate the recovery path without regenerating the virtual machine ID
                strSucceed = "Import-VM  -Path \"" + EscapePs(Context.ConfigFilePath) + "\" ";
                logs.Add(strSucceed);
                string pathTest = PSHelper.ExecuteCommand(Context.Connect, "Test-path -path \"" + EscapePs(Context.ConfigFilePath) + "\"");
                logs.Add("check cfg result:" + pathTest);
                // On this path every configured disk is a candidate for re-attachment.
                attachDisks = vmConfig.DiskInfos;
            }
            else
            {
                
                // Marks the New-VM path, so a generation error in the output can trigger one retry
                // without -Generation.
                generationNotMatch = true;
                //Configuration for regeneration of virtual ID recovery
                minNumber = vmConfig.DiskInfos.Min(d => d.ControllerNumber);
                attachDisks= vmConfig.DiskInfos.Where(d => d.ControllerNumber == minNumber).ToList().OrderBy(dl => dl.ControllerLocation).ToList();
                // The system disk's file name is turned into its restored primary name.
                // "sys_AB12.avhdx" loses the text from its last underscore and becomes "sys.vhdx",
                // ".avhd" names also become ".vhdx", and "sys.vhd" becomes "sys.vhdx"; the rename
                // map then turns, for example, "sys.vhdx" into "web.vhdx".
                var dfileName = attachDisks[0].Path.Substring(attachDisks[0].Path.LastIndexOf("\\")+1);
                if (dfileName.ToLower().EndsWith(".avhd"))
                    dfileName = dfileName.Substring(0, dfileName.LastIndexOf("_")) + ".vhdx";
                else if (dfileName.ToLower().EndsWith(".avhdx"))
                    dfileName = dfileName.Substring(0, dfileName.LastIndexOf("_")) + ".vhdx";
                else if (dfileName.ToLower().EndsWith(".vhd"))
                    dfileName += "x";
                dfileName =GetMappingDiskName(dfileName);
                systemDiskName = dfileName;
                logs.Add("generation:" + vmConfig.Generation);
                StringBuilder commandLine = new StringBuilder("New-VM -VHDPath \""+ EscapePs(Context.RestoreTo.HardDiskDestPath + "\\" + dfileName)+"\"");
                // A stored generation of 0 is sent as generation 1; a memory size of 0 in the
                // context falls back to the backed-up startup memory.
                commandLine.Append(string.Format(" -Generation {0}", vmConfig.Generation==0?1: vmConfig.Generation));
                commandLine.Append(string.Format(" -MemoryStartupBytes {0}", Context.MemorySize == 0 ? vmConfig.MemoryStartup : Context.MemorySize));
                commandLine.Append(" -Name \"" + EscapePs(Context.NewVMName)+"\"");
                // The switch name sits in single quotes, so it is escaped with the literal-string
                // rules.
                if(!string.IsNullOrEmpty(vmConfig.SwitchName))
                    commandLine.Append(" -SwitchName '" + EscapePsLiteral(vmConfig.SwitchName) + "'");

                var psHost = mgr.GetVMHost();
                // The host settings and the command builder go to CMMUtils.CheckHyperVConfig
                // before the command is turned into text.
                CMMUtils.CheckHyperVConfig(psHost, Context, commandLine, logs);
                strSucceed = commandLine.ToString();
            }

            // Create new virtual machine or import virtual machine
            vm.TotalPercent += 1;
            OnOperationNotice("RestoreVM", "Restore Vm", "Restoring VM", vm.TotalPercent);
            // The true flag asks for the command's output; the code below expects that output to
            // be the new machine's id.
            string retInfo = PSHelper.ExecuteCommandWithProcess(Context.Connect, strSucceed, true);
            logs.Add(retInfo);
            // If New-VM rejects the generation, the exact " -Generation N" text is cut out and the
            // command runs once more.
            if (generationNotMatch&&(retInfo.IndexOf("Generation")>=0))
            {
                string gstr = string.Format(" -Generation {0}", vmConfig.Generation == 0 ? 1 : vmConfig.Generation);
                strSucceed=strSucceed.Replace(gstr, "");
                retInfo = PSHelper.ExecuteCommandWithProcess(Context.Connect, strSucceed, true);
            }

            // When Import-VM output mentions Compare-VM, the stored commands in configNewPaths run
            // and Import-VM is tried again from firstConfigPath; this only happens on the
            // original-id path with such commands stored.
            if (!string.IsNullOrEmpty(retInfo) && retInfo.IndexOf("Compare-VM") >= 0 && (!Context.IsImport || !Context.GenerateNewId) && this.configNewPaths.Count > 0)
            {
                logs.Add("move cfg to disk dir");
                foreach (var c in this.configNewPaths)
                {
                    logs.Add(c);
                    string strPath = PSHelper.ExecuteCommandWithProcess(Context.Connect, c);
                    if (!string.IsNullOrEmpty(strPath))
                        logs.Add(strPath);

                } 
                strSucceed = "Import-VM  -Path \"" + EscapePs(firstConfigPath + "\\" + vm.VmID + Context.RestoreTo.ConfigFileExtensionName) + "\" "; 
                logs.Add(strSucceed);
                retInfo = PSHelper.ExecuteCommandWithProcess(Context.Connect, strSucceed,true);
            }
            else
            {
                logs.Add("import error,test vm weather exist.");
                // When the original id is kept, the machine may already be registered even though
                // the output was not an id; then the lowercased original id becomes the result.
                if (!Context.GenerateNewId)
                {
                    var isExist = mgr.GetVM(vm.VmID, true, null, false);
                    if (isExist != null)
                    {
                        logs.Add("vm has been register auto.");
                        retInfo = vm.VmID.ToLower();
                    }
                }
            }

            var isNewVM = true;
            var forceRegisger = false;
            try
            {
                // The Guid constructor throws on anything that is not a GUID. In that case the
                // machine counts as created only if a machine with the original id exists, and the
                // original id is used.
                Guid newid = new Guid(retInfo);
            }
            catch
            {
                isNewVM = false;
                var isExist = mgr.GetVM(vm.VmID, true, null, false);
                if (isExist != null)
                {
                    forceRegisger = true;
                    retInfo = vm.VmID;
                    isNewVM = true;
                }
            }
            // A 36-character result is the hyphenated GUID form, for example
            // "5f0c2e8a-1b2c-4d3e-8f90-a1b2c3d4e5f6"; output starting with "Error:" never passes.
            if (!retInfo.StartsWith("Error:") && retInfo.Length == 36&&isNewVM)
            {//Set virtual machine processor cores//Set snapshot file storage location
                Context.NewVMID = retInfo;
                if (Context.GenerateNewId)
                {
                    logs.Add("New Vm success: New VMID:" + retInfo);
                    //Set virtual machine processor cores
                    PSHelper.ExecuteCommand(Context.Connect, string.Format("Set-VMProcessor -VMName \"{0}\" -Count {1}", EscapePs(Context.NewVMName), Context.CpuCores));
                    //Add other hard drive disk not primary disk
                    AttachOtherVHD(vm, attachDisks,systemDiskName);
                    string strSetSnapshotLocation = PSHelper.ExecuteCommand(Context.Connect, "Set-VM -VMName \"" + EscapePs(Context.NewVMName) + "\" -SnapshotFileLocation \"" + EscapePs(Context.RestoreTo.GetSnapshotPath()) + "\"");
                    if (!string.IsNullOrEmpty(strSetSnapshotLocation)) logs.Add("set snapshot path failed:" + strSetSnapshotLocation);
                }
                else
                {
                    //Add other hard drive disk not primary disk
                    if (vmConfig.MergeVHD)
                    {//Virtual Machine snapshot will be merged into the main disk, so you need to delete the latest snapshot
                        if (vmConfig.BackupType != "FULL")
                        {
                            List<SnapshotInfo> snapshots = mgr.GetVMSnapshotList(vm.Name,logs, vm.VmID);
                            if (snapshots.Count > 0)
                            {
                                var rmSSResult = mgr.RemoveSnapshots(vm.VmID, new string[] { snapshots[0].Name }, logs);
                                if (!rmSSResult)
                                    logs.Add("remove last sn failed.");
                                // The pause after removing the snapshot gives the host time to
                                // release the disk files before they are deleted and replaced.
                                Thread.Sleep(3000);
                                foreach(var c in dicReplace.Keys)
                                {
                                    logs.Add("res :" + c);
                                    var rmFileIndex = 0;
                                    while(rmFileIndex<20)
                                    {
                                        try
                                        {
                                            if (File.Exists(c))
                                                File.Delete(c);
                                            break;
                                        }
                                        catch(Exception e)
                                        {
                                            logs.Add("  rm tmp disk failed:"+e.Message);
                                            Thread.Sleep(1000);
                                            rmFileIndex++;
                                            if (rmFileIndex >= 20)
                                                break;
                                        }
                                    }
                                    try
                                    {
                                        // The move runs even when the delete kept failing; a move
                                        // failure is only logged.
                                        File.Move(dicReplace[c], c);
                                    }
                                    catch(Exception e)
                                    {
                                        logs.Add("move truth disk failed:" + e.Message);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Without merged snapshots all snapshots are removed and every disk is
                        // re-attached from the configuration; an attach failure aborts with a
                        // restore error.
                        mgr.RemoveAllSnapshots(vm.Name, vm.VmID, null);
                        var attachErr = AttachOtherVHD(vm, attachDisks);
                        if (!string.IsNullOrEmpty(attachErr))
                            return WelbelorEnum.GetErrorCode(ErrCodes.ERR_RESTORE_FAILED, "[RestoreCvt:ExecuteImp] attach disk failed:" + attachErr);
                    }
                    // The original-id machine gets its backed-up snapshot location back.
                    PSHelper.ExecuteCommand(Context.Connect, "Set-VM -VMName \"" + EscapePs(vm.Name) + "\" -SnapshotFileLocation \"" + EscapePs(vmConfig.SnapshotFileLocation) + "\"");
                }
                //restore acl for target vm
                SetAcls(vm);
                // Secure Boot is turned off on the machine found by NewVMID, which on the
                // original-id path holds the original id.
                PSHelper.ExecuteCommand(Context.Connect, "$vm=get-vm -Id \"" + EscapePs(Context.NewVMID) + "\";Set-VMFirmware -VM $vm -EnableSecureBoot Off");
            }
            else
            {
                // The notice uses -2 as its progress value to report the failure.
                OnOperationNotice("RestoreVM", "Restore VM", "Restore vm failed:" + retInfo, -2);
                logs.Add("new vm error:" + retInfo);
                return WelbelorEnum.GetErrorCode(ErrCodes.ERR_RESTORE_NEWVM_FAILED, "[RestoreCvt:ExecuteImp] New vm error:" + retInfo);
            }
            return new Tuple<int, String>(0, "attach vm success.");
        }

        /// <summary>
        /// Grants each attached disk file full control for the account "NT VIRTUAL
        /// MACHINE\&lt;VmID&gt;" with icacls, so the machine's worker can open the restored disks.
        /// A machine without disks is left alone, and icacls output is only logged.
        /// </summary>
        void SetAcls(VmMachineInfo vm)
        {
            logs.Add("set acl");
            var disks = mgr.GetVMHardDrive(vm.Name, vm.VmID, logs);
            if (disks == null || disks.Count == 0)
                return;
            foreach(var d in disks)
            {
                var psCommand = "icacls \"" + EscapePs(d.Path) + "\" /grant \"NT VIRTUAL MACHINE\\" + EscapePs(vm.VmID) + ":(F)\"";
                string psResult = PSHelper.ExecuteCommand(Context.Connect, psCommand);
                if(!string.IsNullOrEmpty(psResult))
                logs.Add(" acl=>"+psResult);
            }
        }

        /// <summary>
        /// Detaches every drive from the machine and re-attaches each restored disk at its
        /// configured controller slot. It returns "" on success, or the first PowerShell error
        /// text, after which the remaining disks are not attached.
        /// </summary>
        string AttachOtherVHD(VmMachineInfo vm,List<VmVHDisk> disks)
        {

            //Remove default attach disk
            var psRmCommand = "$vm=Get-VM -ID \"" + EscapePs(vm.VmID) + "\"; $disks=Get-VMHardDiskDrive -VM $vm;Remove-VMHardDiskDrive -VMHardDiskDrive $disks";
            var rmResult = PSHelper.ExecuteCommand(Context.Connect, psRmCommand);
            // If the drives cannot be detached, nothing is attached and the error text is
            // returned.
            if (!string.IsNullOrEmpty(rmResult)) return rmResult;

            //Attach non main disc
            var vhdFiles = new List<RestoreVhdInfo>();
            foreach (var vhd in Context.VhdFiles)
            {
                // A primary disk is added once per file name; a .vhd or .vhdx name containing an
                // underscore is added only if no disk with the same base name is in the list yet.
                if (vhd.IsBaseVhdFile && !vhdFiles.Exists(bf => bf.VhdFile == vhd.VhdFile))
                    vhdFiles.Add(vhd);
                if((vhd.VhdFile.ToLower().EndsWith(".vhdx")||vhd.VhdFile.ToLower().EndsWith(".vhd"))&&vhd.VhdFile.IndexOf("_")>0)
                {
                    var bfn = GetAVHDXBaseName(vhd.VhdFile);
                    if (!vhdFiles.Exists(bf => GetAVHDXBaseName(bf.VhdFile) == bfn))
                        vhdFiles.Add(vhd);
                }
            }
            foreach (var vr in vhdFiles)
            {
                var baseFileName = vr.VhdFile;
                if (baseFileName.IndexOf("\\") > 0)
                    baseFileName = baseFileName.Substring(baseFileName.LastIndexOf("\\") + 1);

                // A configured disk matches when its base name equals the backup file's original
                // name, or equals it once an "x" is appended, so a configured "data.vhd" still
                // matches a restored "data.vhdx".
                var attachDisk = disks.Find(d =>GetAVHDXBaseName(GetFileLastName(d.Path,false)).ToLower() == GetOriginDiskName(baseFileName).ToLower() || GetAVHDXBaseName(GetFileLastName(d.Path,false)).ToLower() + "x" == GetOriginDiskName(baseFileName).ToLower());
                // If the passed list has no match, the full backed-up disk list is searched with
                // the same rule.
                if (attachDisk == null&&vmConfig.DiskInfos!=null)
                    attachDisk = vmConfig.DiskInfos.Find(d =>GetAVHDXBaseName(GetFileLastName(d.Path, false)).ToLower() == GetOriginDiskName(baseFileName).ToLower()||GetAVHDXBaseName(GetFileLastName(d.Path, false)).ToLower()+"x"== GetOriginDiskName(baseFileName).ToLower());
                if (attachDisk == null)
                {
                    logs.Add(" attach disk '" + baseFileName + "' failed, not found origin info in cfg.");
                    // A disk with no controller info is skipped, so later disks are still
                    // attached.
                    continue;
                }
                // When more than one configured disk claims the same controller and location and
                // that location is 0, this disk moves to the first free location from 1 to 99.
                // Example: two disks at SCSI 0/0 and one at 0/1 put this disk at 0/2. The matched
                // entry itself is changed, so later disks see the new location.
                var sameTypeDisks = disks.Where(d => d.ControllerType == attachDisk.ControllerType && d.ControllerNumber == attachDisk.ControllerNumber).ToList();
                if(sameTypeDisks.Count>1)
                {
                    var hasRepeatLocation = sameTypeDisks.Where(d => d.ControllerLocation == attachDisk.ControllerLocation).ToList();
                    if(hasRepeatLocation.Count>1)
                    {
                        if(attachDisk.ControllerLocation==0)
                        {
                            for(int i = 1; i < 100; i++)
                            {
                                var existDisk = sameTypeDisks.Find(d => d.ControllerLocation == i);
                                if(existDisk==null)
                                {
                                    attachDisk.ControllerLocation = i;
                                    break;
                                }
                            }
                        }
                    }
                }

                // The attach path is built from the configured path. A snapshot file
                // "D:\VMs\data_5F3A.avhdx" becomes "D:\VMs\data.vhdx", and an ".avhd" becomes
                // ".vhd". The name is then translated through the rename map, a ".vhd" ending gets
                // an "x", and the result goes back into the configured directory.
                var diskPath = attachDisk.Path;
                if (diskPath.ToLower().EndsWith(".avhdx"))
                    diskPath = diskPath.Substring(0, attachDisk.Path.LastIndexOf("_")) + ".vhdx";
                else if (diskPath.ToLower().EndsWith(".avhd"))
                    diskPath = attachDisk.Path.Substring(0, attachDisk.Path.LastIndexOf("_")) + ".vhd";
                diskPath = GetMappingDiskName(GetFileLastName(diskPath, false));
                if (diskPath.EndsWith(".vhd"))
                    diskPath += "x";
                diskPath = attachDisk.Path.Substring(0, attachDisk.Path.LastIndexOf("\\") + 1) + diskPath;
                StringBuilder builde = new StringBuilder("Add-VMHardDiskDrive");
                builde.Append(" -VmName \"" + EscapePs(vm.Name) + "\"");
                builde.Append(" -ControllerType '" + EscapePsLiteral(attachDisk.ControllerType) + "'");
                builde.Append(string.Format(" -ControllerNumber '{0}'", attachDisk.ControllerNumber));
                builde.Append(string.Format(" -ControllerLocation '{0}'", attachDisk.ControllerLocation));
                builde.Append(" -Path \"" + EscapePs(diskPath) + "\"");

                // Empty output means the drive was attached.
                string psStatement = PSHelper.ExecuteCommandWithProcess(Context.Connect, builde.ToString());
                if (!string.IsNullOrEmpty(psStatement))
                {   
                    // Generation 2 machines have no IDE controller, so a failed IDE attach is
                    // retried on SCSI with the same number and location.
                    if(this.vmConfig.Generation==2 && attachDisk.ControllerType == "IDE")
                    {
                        builde = new StringBuilder("Add-VMHardDiskDrive");
                        builde.Append(" -VmName \"" + EscapePs(vm.Name) + "\"");
                        builde.Append(" -ControllerType 'SCSI'");
                        builde.Append(string.Format(" -ControllerNumber '{0}'", attachDisk.ControllerNumber));
                        builde.Append(string.Format(" -ControllerLocation '{0}'", attachDisk.ControllerLocation));
                        builde.Append(" -Path \"" + EscapePs(diskPath) + "\"");

                        psStatement = PSHelper.ExecuteCommandWithProcess(Context.Connect, builde.ToString());
                    }
                }
                if (!string.IsNullOrEmpty(psStatement))
                {
                    logs.Add(string.Format("[RestoreCvt] attach disk failed, diskName:'{0}', type{1},number:{2},loc:{3}, error:{4}",diskPath, attachDisk.ControllerType, attachDisk.ControllerNumber, attachDisk.ControllerLocation,psStatement));
                    return psStatement;
                }

            }
            return "";
        }

        /// <summary>
        /// Attaches the non-system disks to the machine that ExecuteImp just created or imported.
        /// With a new id every other primary disk goes from HardDiskDestPath onto the new machine's
        /// name. With the original id only disks that were placed in an extra directory are
        /// handled, and the existing drive at each slot is detached first. Failures are logged and
        /// the next disk is still tried.
        /// </summary>
        void AttachOtherVHD(VmMachineInfo vm, List<VmVHDisk> disks,string systemDiskName)
        {
            //Attach non main disc
            var vhdFiles = Context.VhdFiles.Where(f => (f.IsBaseVhdFile || IsPrimaryDisk(f.VhdFile)) && f.VhdFile.ToLower() != systemDiskName.ToLower()).ToList();
            if (!Context.GenerateNewId)
            {//for sub path
                // For the original id, only mappings other than the hard-disk folder and the share
                // folder count; with none of them the method returns without attaching anything.
                var pathsNow = PathMappings.Where(p => p.Path.ToLower() != Context.RestoreTo.HardDiskDestPath.ToLower() && p.Path.ToLower() != Context.ShareFolderPath.ToLower()).ToList();
                if (pathsNow.Count == 0)
                    return;
                List<RestoreVhdInfo> others = new List<RestoreVhdInfo>();
                foreach(var vr in vhdFiles)
                {
                    // A disk is kept only when its original name appears in one of those extra
                    // mappings.
                    var baseFileName = GetOriginDiskName(vr.VhdFile.Substring(vr.VhdFile.LastIndexOf("\\")+1)).ToLower();
                    if(!pathsNow.Any(p => p.Disks.Select(d => d.ToLower()).Contains(baseFileName)))
                        others.Add(vr);
                }
                foreach (var o in others)
                    vhdFiles.Remove(o);
            }

            foreach (var vr in vhdFiles)
            {
                var baseFileName = vr.VhdFile;
                if (baseFileName.IndexOf("\\") > 0)
                    baseFileName = baseFileName.Substring(baseFileName.LastIndexOf("\\") + 1);
                var attachDisk = disks.Find(d =>GetAVHDXBaseName(GetFileLastName(d.Path,false)).ToLower() == GetOriginDiskName(baseFileName).ToLower()||GetAVHDXBaseName(GetFileLastName(d.Path,false)).ToLower() + "x"== GetOriginDiskName(baseFileName).ToLower());
                // Unlike the first search, this fallback accepts only an exact base-name match,
                // without the appended "x".
                if(attachDisk==null &&vmConfig.DiskInfos!=null)
                    attachDisk = vmConfig.DiskInfos.Find(d =>GetAVHDXBaseName(GetFileLastName(d.Path,false)).ToLower() == GetOriginDiskName(baseFileName).ToLower());
                if (attachDisk == null)
                {
                    logs.Add("[RestoreCvt] attach disk '" + baseFileName + "' failed, not found origin info in cfg.");
                    continue;
                }
                var sameTypeDisks = disks.Where(d => d.ControllerType == attachDisk.ControllerType && d.ControllerNumber == attachDisk.ControllerNumber).ToList();
                // Same collision rule as the two-argument overload: a disk sharing location 0 with
                // another on the same controller moves to the first free location from 1 to 99.
                if (sameTypeDisks.Count > 1)
                {
                    var hasRepeatLocation = sameTypeDisks.Where(d => d.ControllerLocation == attachDisk.ControllerLocation).ToList();
                    if (hasRepeatLocation.Count > 1)
                    {
                        if (attachDisk.ControllerLocation == 0)
                        {
                            for (int i = 1; i < 100; i++)
                            {
                                var existDisk = sameTypeDisks.Find(d => d.ControllerLocation == i);
                                if (existDisk == null)
                                {
                                    attachDisk.ControllerLocation = i;
                                    break;
                                }
                            }
                        }
                    }
                }

                var diskPath = attachDisk.Path;
                // Only new-id restores turn a snapshot path into its primary disk name, since
                // those disks were merged into renamed primaries.
                if (Context.GenerateNewId)
                {

                    if (diskPath.ToLower().EndsWith(".avhdx"))
                        diskPath = attachDisk.Path.Substring(0, attachDisk.Path.LastIndexOf("_")) + ".vhdx";
                    else if (diskPath.ToLower().EndsWith(".avhd"))
                        diskPath = attachDisk.Path.Substring(0, attachDisk.Path.LastIndexOf("_")) + ".vhd";

                }
                diskPath = GetMappingDiskName(GetFileLastName(diskPath, false));
                // New-id disks live in HardDiskDestPath; original-id disks stay in their
                // configured directory.
                if(Context.GenerateNewId)
                diskPath = Context.RestoreTo.HardDiskDestPath + "\\" + diskPath;
                else
                    diskPath = attachDisk.Path.Substring(0, attachDisk.Path.LastIndexOf("\\") + 1) + diskPath;
                // Frees the slot before adding the disk; the result of the removal is not checked.
                if (!Context.GenerateNewId)
                {
                    StringBuilder cmdRm = new StringBuilder("Remove-VMHardDiskDrive");
                    cmdRm.Append(" -VmName \"" + EscapePs(vm.Name) + "\"");
                    cmdRm.Append(" -ControllerType '" + EscapePsLiteral(attachDisk.ControllerType) + "'");
                    cmdRm.Append(string.Format(" -ControllerNumber '{0}'", attachDisk.ControllerNumber));
                    cmdRm.Append(string.Format(" -ControllerLocation '{0}'", attachDisk.ControllerLocation));
                    var rmr = PSHelper.ExecuteCommand(Context.Connect, cmdRm.ToString());
                }
                StringBuilder builde = new StringBuilder("Add-VMHardDiskDrive");
                builde.Append(" -VmName \"" + EscapePs(Context.GenerateNewId ? Context.NewVMName : vm.Name) + "\"");
                builde.Append(" -ControllerType '" + EscapePsLiteral(attachDisk.ControllerType) + "'");
                builde.Append(string.Format(" -ControllerNumber '{0}'", attachDisk.ControllerNumber));
                builde.Append(string.Format(" -ControllerLocation '{0}'", attachDisk.ControllerLocation));
                builde.Append(" -Path \"" + EscapePs(diskPath) + "\"");

                string psStatement = PSHelper.ExecuteCommandWithProcess(Context.Connect, builde.ToString());
                // A failure, after the generation 2 IDE-to-SCSI retry, is only logged, and the
                // loop goes on with the next disk.
                if (!string.IsNullOrEmpty(psStatement))
                {
                    if (this.vmConfig.Generation == 2 && attachDisk.ControllerType == "IDE")
                    {
                        builde = new StringBuilder("Add-VMHardDiskDrive");
                        builde.Append(" -VmName \"" + EscapePs(Context.GenerateNewId ? Context.NewVMName : vm.Name) + "\"");
                        builde.Append(" -ControllerType 'SCSI'");
                        builde.Append(string.Format(" -ControllerNumber '{0}'", attachDisk.ControllerNumber));
                        builde.Append(string.Format(" -ControllerLocation '{0}'", attachDisk.ControllerLocation));
                        builde.Append(" -Path \"" + EscapePs(diskPath) + "\"");

                        psStatement = PSHelper.ExecuteCommandWithProcess(Context.Connect, builde.ToString());                       
                    }
                    if(!string.IsNullOrEmpty(psStatement))
                        logs.Add(string.Format("[RestoreCvt] attach disk failed, diskName:'{0}', type{1},number:{2},loc:{3}, error:{4}", diskPath, attachDisk.ControllerType, attachDisk.ControllerNumber, attachDisk.ControllerLocation, psStatement));
                }
            }
        }

        /// <summary>
        /// Deletes the paths in tempCopyFiles; on failure it first adds the directories recorded in
        /// CurrentTask.CopyFiles. Drive roots and two fixed Hyper-V folders are always skipped.
        /// Paths whose deletion fails twice stay in tempCopyFiles for a later pass, and
        /// configNewPaths is emptied each time.
        /// </summary>
        void ClearUp(bool isSuccess)
        {
            if (!isSuccess)
            {
                this.tempCopyFiles.AddRange(Context.CurrentTask.CopyFiles);
            }
            this.configNewPaths.Clear();
            List<string> sucessObj = new List<string>();
            foreach (var f in this.tempCopyFiles)
            {
                logs.Add("clear file:" + f+" ");
                // A bare drive such as "E:" or "E:\" is never deleted.
                if ((f.Length == 2 && f.EndsWith(":")) || (f.Length == 3 && f.EndsWith(":\\")))
                    continue;
                if(f== "C:\\ProgramData\\Microsoft\\Windows\\Hyper-V" || f == "C:\\Users\\Public\\Documents\\Hyper-V")
                {
                    continue;
                }
                try
                {
                    // UNC paths on a restore over the original machine are deleted locally through
                    // the file system, and any error there is ignored.
                    if(f.StartsWith("\\\\")&&(!Context.IsImport||!Context.GenerateNewId))
                    {
                        try
                        {
                            if (File.Exists(f))
                                File.Delete(f);
                            else if (System.IO.Directory.Exists(f))
                                System.IO.Directory.Delete(f,true);

                        }
                        catch(Exception)
                        {

                        }
                        continue;
                    }
                    // RD is tried first; if it prints anything, Remove-Item with -Force is tried,
                    // and only when that also prints is the path kept.
                    var result = PSHelper.ExecuteCommandWithProcess(Context.Connect, "RD \"" + EscapePs(f) + "\" -recurse");
                    if (!string.IsNullOrEmpty(result))
                    {
                        result=PSHelper.ExecuteCommandWithProcess(Context.Connect, "Remove-Item -Path \"" + EscapePs(f) + "\" -Recurse -Force");
                        if (!string.IsNullOrEmpty(result))
                        {
                            // sucessObj collects the paths that could not be removed, and it
                            // becomes the new content of tempCopyFiles.
                            sucessObj.Add(f);
                        }
                    }
                }
                catch (Exception e)
                {
                    logs.Add("clear up file failed:" + f + ", message:" + e.Message);
                }
            }
            this.tempCopyFiles.Clear();
            this.tempCopyFiles.AddRange(sucessObj);
        }

        /// <summary>
        /// Returns the PathMapping for srcPath's directory, or for srcPath itself when it is not a
        /// file, creating and connecting a share when no mapping exists yet. Existing mappings
        /// match ignoring case, get the file name added to Disks, and retry a failed connection. On
        /// a local host no share is made and SharePath is the plain path.
        /// </summary>
        Tuple<int, PathMapping> GetSharePath(string srcPath, bool useRootShare,bool isFile)
        {
            var path = srcPath;
            var fileName = "";
            if (isFile)
            {
                // For a file, "D:\VMs\a.vhdx" gives the directory "D:\VMs" and the file name
                // "a.vhdx".
                path=srcPath.Substring(0, srcPath.LastIndexOf("\\"));
                fileName = GetFileLastName(srcPath, false);
            }
            var mapping = this.PathMappings.Find(p => p.Path.ToLower() == path.ToLower());
            if (mapping != null)
            {
                if (!mapping.Disks.Exists(d => d.ToLower() == fileName.ToLower()))
                    mapping.Disks.Add(fileName);
                if (!mapping.ConnectSucess)
                {//retry connection
                    var r = ConnectToShare(this.cnet, path, mapping.ShareName, logs, useRootShare);
                    if (r == 0)
                        mapping.ConnectSucess = true;
                }
                return new Tuple<int, PathMapping>(0, mapping);
            }
            // The generated name includes the task id and a timestamp down to fractions of a
            // second, so successive mappings in one task get different share names.
            string shareName = string.Format("AR_{0}_{1}", Context.CurrentTask.TaskID, DateTime.Now.ToString("yyyyMMdd_HHmmss.ffffff"));
            string pathPost = "";
            // A bare drive "D:" becomes "D:\" and, like "D:\", forces a drive-root share.
            if (srcPath.EndsWith(":")&&srcPath.Length==2)
            {
                path += "\\";
                useRootShare = true;
            }
            if (srcPath.Length == 3 && srcPath.Substring(1) == ":\\")
                useRootShare = true;
            if (useRootShare)
            {
                // A drive-root share uses the drive letter plus "$", and the rest of the path is
                // appended later. Example: "D:\VMs\disk" gives share "D$" and the suffix
                // "VMs\disk".
                shareName = path.Substring(0, 1) + "$";
                pathPost = path.Length > 3 ? path.Substring(3) : "";
            }
            bool success = true;
            if (!mgr.IsLocal)
            {
                // A failed connection returns its code with no mapping, and nothing is added to
                // PathMappings.
                int ret = ConnectToShare(cnet, path, shareName, logs, useRootShare);
                if (ret != 0)
                {
                    success = false;
                    logs.Add(string.Format("Create share failed. ErrorCode:{0}", ret));
                    return new Tuple<int, PathMapping>(ret, null);
                }
            }
            else
                shareName = "";
            mapping = new PathMapping() { Path = path, ShareName = shareName, ConnectSucess = success };
            this.PathMappings.Add(mapping);

            // The suffix is joined directly to the full share path.
            mapping.SharePath = mgr.IsLocal ? path : string.IsNullOrEmpty(pathPost) ? mgr.GetFullNetSharePath(shareName) : mgr.GetFullNetSharePath(shareName) + pathPost;
            if (isFile)
            {
                mapping.Disks.Add(fileName);
            }
            return new Tuple<int, PathMapping>(0, mapping);
        }

        /// <summary>
        /// Totals the size of every backup folder into Context.TotalSize, which the space checks
        /// and copy progress use. Each StartPath is normalised, with forward slashes becoming
        /// backslashes, trimmed and passed through FormatPath, and written back so later steps use
        /// the same form. The first folder that fails its check stops the method with that error.
        /// </summary>
        Tuple<int, string> StatTotalSize(VmMachineInfo vm)
        {
            logs.Add("begin stat total size..");
            Context.TotalSize = 0;
            foreach(var file in Context.BackupFileList)
            {      
                var bkPath = file.StartPath.Replace("/","\\").Trim();
                logs.Add("  bf:"+bkPath);
                bkPath = FormatPath(bkPath);
                logs.Add(" total size.");
                //for dir
                var size = StatFileSize(bkPath+"\\"+file.Name, logs);
                if (size.Item1 != 0)
                    return size;
                file.StartPath = bkPath;
            }
            return new Tuple<int, string>(0, "success");
        }

        /// <summary>
        /// Checks the layout of a backup folder and adds up its file sizes. At depth 0 the folder
        /// must hold at least one file and one subdirectory, plus non-empty "Virtual Hard Disks"
        /// and "Virtual Machines" folders; then only those two and "Snapshots" are descended into.
        /// Deeper levels add every file length and recurse into all subfolders. Errors from nested
        /// calls are ignored, so a missing Snapshots folder simply adds nothing.
        /// </summary>
        protected Tuple<int, string> StatFileSize(string parentDir, List<string> logs, int deep = 0)
        {
            string msg = "";        
            if (!System.IO.Directory.Exists(parentDir))
            {
                msg = "[RestoreCvt:StatFileSize] Base directory of backup not exist." + parentDir;
                logs.Add(msg);
                return WelbelorEnum.GetErrorCode(ErrCodes.ERR_RESTORE_SETVHDINFO_FAILED, msg);
            }
            string[] files = System.IO.Directory.GetFiles(parentDir);
            string[] dirs = System.IO.Directory.GetDirectories(parentDir);
            if (deep == 0)
            {
                // True whenever the folder lacks either files or subdirectories.
                if (files.Length + dirs.Length == 0 || dirs.Length == 0 || files.Length == 0)
                {
                    msg = "[RestoreCvt:StatFileSize] The file or directory lose in backup directory:" + parentDir;
                    logs.Add(msg);
                    return WelbelorEnum.GetErrorCode(ErrCodes.ERR_RESTORE_SETVHDINFO_FAILED, msg);
                }
                // Top-level files are dropped, so only files inside the three named folders are
                // counted.
                files = new string[0];
                List<string> dirlist = new List<string>();
                dirlist.Add(Path.Combine(parentDir, "Virtual Hard Disks"));
                dirlist.Add(Path.Combine(parentDir, "Virtual Machines"));
                foreach (var d in dirlist)
                {
                    bool findc = false;
                    foreach(var dr in dirs)
                    {
                        if (dr.ToLower() == d.ToLower())
                        {
                            findc = true;
                            break;
                        }
                    }
                    if(!findc)
                    {
                        msg = "[RestoreCvt:StatFileSize] the directory :" + d + " not found.";
                        logs.Add(msg);
                        return WelbelorEnum.GetErrorCode(ErrCodes.ERR_RESTORE_SETVHDINFO_FAILED, msg);
                    }

                    if (Directory.GetFiles(d).Length == 0)
                    {
                        msg = "[RestoreCvt:StatFileSize] backup file not found in backup directory:" + d;
                        logs.Add(msg);
                        return WelbelorEnum.GetErrorCode(ErrCodes.ERR_RESTORE_SETVHDINFO_FAILED, msg);
                    }
                }
                dirlist.Add(Path.Combine(parentDir, "Snapshots"));
                dirs = dirlist.ToArray();
            }
            
            if (deep > 0)
            {
                foreach (string path in files)
                {
                    FileInfo fi = new FileInfo(path);
                    Context.TotalSize += fi.Length;
                    fi = null;
                }
            }
            foreach (string fitem in dirs)
            {
                try
                {
                    StatFileSize(fitem, logs, deep + 1);
                }
                catch { }
            }
            return new Tuple<int, string>(0, "success");
        }

        /// <summary>
        /// Builds the shared copy state, with copying taking 86 percent of progress. NoticeSize is
        /// TotalSize / 100 * 100 / 86; for example a TotalSize of 8,600 gives 86 * 100 / 86 = 100.
        /// </summary>
        CopyContext InitCopyContext()
        {
            var copyContext = new CopyContext() { TotalSize = Context.TotalSize, CopyPercent = 86, Success = true, CurrentTask = Context.CurrentTask };
            copyContext.NoticeSize = copyContext.TotalSize / 100 * 100 / copyContext.CopyPercent;
            if (Context.GenerateNewId)
                copyContext.NewVmName = Context.NewVMName;
            copyContext.SupportLongPath = IsSupportLongPath;
            return copyContext;
        }
        
        /// <summary>
        /// Prepares the destination and copies everything for the restore. In order it sizes the
        /// backup, prepares destination folders, maps the share folder, removes the original
        /// machine when this is not an import, and copies and renames disks. It then re-parents and
        /// merges them and, for the original id, copies configuration and snapshot folders and
        /// swaps disks through CMMUtils.ProcessDiskName. Each step's failure code is returned as it
        /// is.
        /// </summary>
        Tuple<int, string> DownloadFiles(RestoreContext Context, VmMachineInfo vm)
        {
            OnOperationNotice("RestoreVM", "DownloadFile", "checkDirectroy", vm.TotalPercent);
            //Get file size
            var statResult = StatTotalSize(vm);
            if (statResult.Item1 != 0) return statResult;

            vm.TotalPercent = 6;
            OnOperationNotice("Restore", "Import", "downloading file", vm.TotalPercent);

            //Prepare to initialize disk directory 
            var initResult = InitRestorePath(Context,vm);
            // InitRestorePath fills HardDiskDestPath, ConfigDestPath, SnapshotDestPath and
            // ShareFolderPath, which every later step depends on.
            if (initResult.Item1 != 0) return initResult;

            vm.FullExportPath = Context.ShareFolderPath;
            // The share folder is mapped first, so its mapping is PathMappings[0], which
            // DownloadHardDisk borrows a share name from.
            Tuple<int,PathMapping> mappedResult=GetSharePath(Context.ShareFolderPath, false, false);
            if (mappedResult.Item1 != 0) return new Tuple<int, string>(mappedResult.Item1, "[RestoreCvr:downloadFile] connect to share path failed,"+ Context.ShareFolderPath);
            var destPath = mappedResult.Item2.SharePath;

            //File(including any subdirectory under the bottom directory) replication
            //Because the disk directory may be just created, there will be no files in it, so use def backup path directory for directory base name
            var baseName = GetFileLastName(Context.RestoreTo.HardDiskDestPath, false);
            
            if (destPath == baseName)
                baseName = "";
            if (Context.CurrentTask.TaskStatus == (int)TaskStatus.TASK_CANCEL)
            {
                logs.Add("Task has been cancelled.");
                return WelbelorEnum.GetErrorCode(ErrCodes.TASK_CANCELED, "");
            }

            vm.TotalPercent = 7;
            OnOperationNotice("Restore", "Import", "remove vm", vm.TotalPercent);
            
            // The original machine is only stopped and removed when restoring over it, which
            // releases its disk files before they are overwritten; the stop result is not checked.
            if (!Context.IsImport)
            {//Ensure the state of virtual machine is shut down for recovery
                var closeResult = mgr.CloseVM(vm.VmID, logs);

                //Clear the virtual machines to be restored and Release disk usage
                var rmResult = RemoveVirtualMachine(vm);
                if (rmResult.Item1 != 0)
                {
                    logs.Add(rmResult.Item2);
                    return rmResult;
                }
            }

            //Copy file begin
            vm.TotalPercent = 8;
            OnOperationNotice("Restore", "Import", "copy file", vm.TotalPercent);
            logs.Add("begin copy file..");
            var copyContext = InitCopyContext();
            //Execute backup file replication
            string destPathTmp = string.IsNullOrEmpty(baseName) ? destPath : destPath.EndsWith("\\") ? destPath + baseName : destPath + "\\" + baseName;
            var result = DownloadHardDisk(vm, copyContext, destPathTmp);
            if (result.Item1 != 0) return result;
            
            //merge vhd
            int nRet = MergeVHD(Context.RestoreTo.HardDiskDestPath,vm);
            if (nRet != 0) return new Tuple<int, string>(nRet, "merge vhd failed.");
            // Snapshot and config folders are mapped to shares so their files can be copied from
            // this host, whether local or remote.
            if (!Context.GenerateNewId)//Restore to the original virtual machine without regenerating the snapshot and virtual ID
            {
                // Create virtual machine snapshot restore directory Context.RestoreTo.SnapshotDestPath share directory
                Tuple< int, PathMapping > mapped = GetSharePath(Context.RestoreTo.SnapshotDestPath, false, false);
                if (mapped.Item1 != 0) return new Tuple<int, string>(mapped.Item1, "[RestoreCvr:downloadFile1] connect to ss share path failed:" + Context.RestoreTo.SnapshotDestPath);

                string destSnapshotPath = mapped.Item2.SharePath;

                // Create virtual machine ini file recovery directory Context.RestoreTo.ConfigDestPath share directory
                {
                    Tuple<int, PathMapping> mappedcfg = GetSharePath(Context.RestoreTo.ConfigDestPath, false, false);
                    if (mappedcfg.Item1 != 0) return new Tuple<int, string>(mappedcfg.Item1, "[RestoreCvr:downloadFile2] connect to cfg share path failed:" + Context.RestoreTo.ConfigDestPath);

                    var destConfigPath = mappedcfg.Item2.SharePath;
                    Tuple<int, string> configRet = DownloadConfig(vm, copyContext, destPath, destSnapshotPath, destConfigPath);
                    if (configRet.Item1 != 0) return configRet;
                }
                

                //switch bk disk
                string diskfullpath = destPath.EndsWith("\\") ? destPath + baseName : destPath + "\\" + baseName;
                var diskNames = new List<string>();

                // Disk chain paths are passed with the highest Sort first.
                diskNames.AddRange(vmConfig.DiskChains.OrderByDescending(o => o.Sort).Select(d => d.Path));
                CMMUtils.ProcessDiskName(diskfullpath, diskNames, this.dicReplace, this.tempCopyFiles, this.vmConfig,Context.Connect,this);
            }
            logs.Add("copy and merge vhd success.");
            vm.TotalPercent += 2;
            OnOperationNotice("RestoreVM", "download", "MergeVhd", vm.TotalPercent);
            return new Tuple<int, string>(0, "success");
        }
        
        /// <summary>
        /// Chooses destination folders and the configuration file extension. Imports and new-id
        /// restores get fresh folders under a new machine folder and ".vmcx". A restore over the
        /// original machine reuses its own folders, defaults to ".vmcx", and switches to ".xml"
        /// when the newest backup's Virtual Machines folder holds an XML file.
        /// </summary>
        Tuple<int, string> InitRestorePath(RestoreContext context, VmMachineInfo vm)
        {
            // The last entry of BackupFileList is treated as the backup whose configuration is
            // restored; DownloadConfig reads the same entry.
            var bkFile = Context.BackupFileList[Context.BackupFileList.Count - 1];
            if (Context.IsImport|| Context.GenerateNewId)
            {
                logs.Add("init res for new vm");
                var resPre = InitRestorePathForNewVM(vm);
                if (resPre.Item1 != 0) return resPre;
                
                Context.RestoreTo.ConfigFileExtensionName = ".vmcx";
            }
            else
            {
                logs.Add("init res for ori vm");
                InitRestorePathForOriVM(vm);
                //Determine the configuration file type of the backup
                logs.Add(" read cfg.");
                Context.RestoreTo.ConfigFileExtensionName = ".vmcx";
                var cfgPre = bkFile.StartPath + "\\" + bkFile.Name;
                var cfgPath = Path.Combine(bkFile.StartPath, bkFile.Name, "Virtual Machines");
                if (Directory.Exists(cfgPre))
                {
                    var ds = Directory.GetDirectories(cfgPre);
                    if (ds.Length != 0)
                        cfgPath=Path.Combine(bkFile.StartPath, bkFile.Name, "Virtual Machines");
                    logs.Add(" cfg path:" + cfgPath);
                }
                if (Directory.Exists(cfgPath))
                {
                    var cfgFiles = Directory.GetFiles(cfgPath);
                    var xmlfile = cfgFiles.Where(f => f.ToLower().EndsWith(".xml")).FirstOrDefault();
                    if (!string.IsNullOrEmpty(xmlfile))
                        Context.RestoreTo.ConfigFileExtensionName = ".xml";
                }
            }
            logs.Add(" init res complete.");
            // A bare drive share folder such as "D:" gets its trailing backslash.
            if (Context.ShareFolderPath.EndsWith(":"))
                Context.ShareFolderPath += "\\";
            return new Tuple<int, string>(0, "success");
        }

        /// <summary>
        /// Finds where the original machine's files belong. If it still exists, its configuration
        /// and snapshot locations are used, together with the folder of its first disk (lowest
        /// controller number, then location) and that folder's parent. Otherwise the JSON at
        /// BackupConfigPath supplies the same values, and without those the fixed Hyper-V default
        /// folders are used. The three folders are then created.
        /// </summary>
        void InitRestorePathForOriVM(VmMachineInfo vm)
        {
            var VmOld = mgr.GetVM(vm.VmID, true, null, false);
            if (VmOld != null)
            {
                Context.RestoreTo.ConfigDestPath = Path.Combine(VmOld.ConfigurationLocation, "Virtual Machines");
                Context.RestoreTo.SnapshotDestPath = Path.Combine(VmOld.SnapshotFileLocation, "Snapshots");


                //Query virtual machine disk path by vmName filter
                var hardDisks = mgr.GetVMHardDrive(vm.Name, vm.VmID, logs);
                if (hardDisks == null||hardDisks.Count==0)
                {
                    // A machine with no disks falls back to the fixed public Hyper-V disk folder.
                    Context.RestoreTo.HardDiskDestPath = "C:\\Users\\Public\\Documents\\Hyper-V\\Virtual Hard Disks";
                    Context.ShareFolderPath = "C:\\Users\\Public\\Documents\\Hyper-V";
                }
                else
                {
                    //Fix HYPER-146
                    int minNumber = hardDisks.Min(d => d.ControllerNumber);
                    var diskDts= hardDisks.Where(d => d.ControllerNumber == minNumber).ToList().OrderBy(dl => dl.ControllerLocation).ToList();
                    // Example: a first disk at "D:\VMs\Disks\sys.vhdx" gives HardDiskDestPath
                    // "D:\VMs\Disks" and ShareFolderPath "D:\VMs".
                    var firstDiskPath = diskDts[0].Path.Substring(0, diskDts[0].Path.LastIndexOf("\\"));
                    Context.RestoreTo.HardDiskDestPath = firstDiskPath;
                    if (firstDiskPath.IndexOf("\\") > 0)
                        Context.ShareFolderPath = firstDiskPath.Substring(0, firstDiskPath.LastIndexOf("\\"));
                    else
                        Context.ShareFolderPath = firstDiskPath;

                }

            }
            else
            {
                if(!string.IsNullOrEmpty(Context.RestoreTo.BackupConfigPath))
                {
                    // BackupConfigPath is read as a local file and parsed as a backup config with
                    // Newtonsoft.Json.
                    var configStr = File.ReadAllText(Context.RestoreTo.BackupConfigPath);
                    var bkConfig = JsonConvert.DeserializeObject<BackupVmConfig>(configStr);
                    if (bkConfig!= null)
                    {
                        Context.RestoreTo.ConfigDestPath = Path.Combine(bkConfig.ConfigurationLocation, "Virtual Machines");
                        Context.RestoreTo.SnapshotDestPath = Path.Combine(bkConfig.SnapshotFileLocation, "Snapshots");

                        //Fix HYPER-146
                        int minNumber = bkConfig.DiskInfos.Min(d => d.ControllerNumber);
                        var diskDts = bkConfig.DiskInfos.Where(d => d.ControllerNumber == minNumber).ToList().OrderBy(dl => dl.ControllerLocation).ToList();
                        var firstDiskPath = diskDts[0].Path.Substring(0, diskDts[0].Path.LastIndexOf("\\"));
                        Context.RestoreTo.HardDiskDestPath = firstDiskPath;
                   
                        if (firstDiskPath.IndexOf("\\") > 0)
                            Context.ShareFolderPath = firstDiskPath.Substring(0, firstDiskPath.LastIndexOf("\\"));
                        else
                            Context.ShareFolderPath = firstDiskPath;
                    }
                }

                if(string.IsNullOrEmpty( Context.RestoreTo.ConfigDestPath))
                {
                    Context.RestoreTo.ConfigDestPath = Path.Combine("C:\\ProgramData\\Microsoft\\Windows\\Hyper-V", "Virtual Machines");
                    Context.RestoreTo.SnapshotDestPath = Path.Combine("C:\\ProgramData\\Microsoft\\Windows\\Hyper-V", "Snapshots");
                    Context.RestoreTo.HardDiskDestPath = Path.Combine("C:\\Users\\Public\\Documents\\Hyper-V", "Virtual Hard Disks");
                    Context.ShareFolderPath = "C:\\Users\\Public\\Documents\\Hyper-V";

                }
            }

            // Only a directory whose MD call printed nothing is recorded in CopyFiles. A directory
            // that already existed makes MD report an error, so it is not recorded and a failed
            // restore does not delete it.
            var mdRet = PSHelper.ExecuteCommandWithProcess(Context.Connect, "MD -path \"" + EscapePs(Context.RestoreTo.HardDiskDestPath)+"\"");
            if (string.IsNullOrEmpty(mdRet)) Context.CurrentTask.CopyFiles.Add(Context.RestoreTo.HardDiskDestPath);
            mdRet = PSHelper.ExecuteCommandWithProcess(Context.Connect, "MD -path \"" + EscapePs(Context.RestoreTo.ConfigDestPath) + "\"");
            if (string.IsNullOrEmpty(mdRet)) Context.CurrentTask.CopyFiles.Add(Context.RestoreTo.ConfigDestPath);
            mdRet = PSHelper.ExecuteCommandWithProcess(Context.Connect, "MD -path \"" + EscapePs(Context.RestoreTo.SnapshotDestPath) + "\"");
            if (string.IsNullOrEmpty(mdRet)) Context.CurrentTask.CopyFiles.Add(Context.RestoreTo.SnapshotDestPath);
        }

        /// <summary>
        /// Creates the folder tree for a machine restored under a new identity. With
        /// TargetFolderPath set, that folder is made to exist, its drive is checked for TotalSize
        /// bytes, and the new machine's name is appended. Without it, CheckDiskSpace is given the
        /// machine and vm.ExportPath as it stands afterwards is used as the base. Virtual Hard
        /// Disks, Virtual Machines and Snapshots folders are then created beneath it.
        /// </summary>
        Tuple<int, string> InitRestorePathForNewVM(VmMachineInfo vm)
        {
            if(!string.IsNullOrEmpty(Context.TargetFolderPath))
            {
                var testResult = PSHelper.ExecuteCommand(Context.Connect, "Test-Path \"" + EscapePs(Context.TargetFolderPath) + "\"");
                // Test-Path counts as failed when it returns null, an "Error:" text or "False".
                if (testResult == null || testResult.StartsWith("Error:") || testResult.ToLower() == "false")
                {
                    PSHelper.ExecuteCommand(Context.Connect, "MD -path \"" + EscapePs(Context.TargetFolderPath) + "\"");
                    testResult = PSHelper.ExecuteCommand(Context.Connect, "Test-Path \"" + EscapePs(Context.TargetFolderPath) + "\"");
                    if (testResult == null || testResult.StartsWith("Error:") || testResult.ToLower() == "false")
                        return new Tuple<int, string>((int)ErrCodes.ERR_RESTORE_SPECIAL_PATH_NOT_EXIST, "[restoreCvr:initNewVmPath]special restore path '" + Context.TargetFolderPath + "' not exist:");
                }
                // The first character of the target folder is passed as the drive to check, for
                // example "E" from "E:\Restore".
                var checkResult = diskHelper.CheckDiskSpace(vm, Context.ScopeWin32, Context.TotalSize, logs, Context.TargetFolderPath.Substring(0, 1));
                if(checkResult!=0)
                return new Tuple<int, string>(checkResult, string.Format("[restoreCvr:initNewVmPath] letter:{0} disk space not enough.need:{1};", Context.TargetFolderPath, Context.TotalSize));

                // The machine folder "<target>\<NewVMName>" becomes both the export path and the
                // share folder.
                vm.ExportPath =FormatPath(Context.TargetFolderPath + "\\" + Context.NewVMName);
                var mdRetn = PSHelper.ExecuteCommandWithProcess(Context.Connect, "MD -path \"" + EscapePs(vm.ExportPath) + "\"");
                if (string.IsNullOrEmpty(mdRetn))
                    Context.CurrentTask.CopyFiles.Add(vm.ExportPath);
                Context.ShareFolderPath = vm.ExportPath;
            }
            else
            {

                var checkResult = diskHelper.CheckDiskSpace(vm, Context.ScopeWin32, Context.TotalSize, logs);
                if (checkResult != 0)
                    return new Tuple<int, string>(checkResult, string.Format("[restoreCvr:initNewVmPath]No disk with sufficient remaining space was found.need:{0}", Context.TotalSize));
                Context.TargetFolderPath = vm.ExportPath;
                vm.ExportPath = FormatPath(vm.ExportPath + "\\" + Context.NewVMName);
                var mdRetn = PSHelper.ExecuteCommandWithProcess(Context.Connect, "MD -path \"" + EscapePs(vm.ExportPath) + "\"");
                if (string.IsNullOrEmpty(mdRetn))
                    Context.CurrentTask.CopyFiles.Add(vm.ExportPath);
                Context.ShareFolderPath = vm.ExportPath;
            }
            Context.RestoreTo.HardDiskDestPath = vm.ExportPath + "\\Virtual Hard Disks";
            Context.RestoreTo.ConfigDestPath = vm.ExportPath + "\\Virtual Machines";
            Context.RestoreTo.SnapshotDestPath = vm.ExportPath + "\\Snapshots";
            var mdret = PSHelper.ExecuteCommandWithProcess(Context.Connect, "MD -path \"" + EscapePs(Context.RestoreTo.HardDiskDestPath) + "\"");
            if (string.IsNullOrEmpty(mdret))
                Context.CurrentTask.CopyFiles.Add(Context.RestoreTo.HardDiskDestPath);
            mdret = PSHelper.ExecuteCommandWithProcess(Context.Connect, "MD -path \"" + EscapePs(Context.RestoreTo.ConfigDestPath) + "\"");
            if (string.IsNullOrEmpty(mdret))
                Context.CurrentTask.CopyFiles.Add(Context.RestoreTo.ConfigDestPath);
            mdret = PSHelper.ExecuteCommandWithProcess(Context.Connect, "MD -path \"" + EscapePs(Context.RestoreTo.SnapshotDestPath) + "\"");
            if (string.IsNullOrEmpty(mdret))
                Context.CurrentTask.CopyFiles.Add(Context.RestoreTo.SnapshotDestPath);
            return new Tuple<int, string>(0, "success");
        }

        /// <summary>
        /// Copies every disk of the backed-up machine from each backup folder into place. Disks
        /// come from each folder's Virtual Hard Disks directory, filtered to base names listed in
        /// vmConfig.DiskInfos, and are appended to RestoreFiles stamped with the backup folder's
        /// time. With a new id they are renamed and go to the new disk folder. Otherwise a disk
        /// known from the configuration returns to its original directory through a drive-root
        /// share. The first failed copy stops the method.
        /// </summary>
        Tuple<int, string> DownloadHardDisk(VmMachineInfo vm, CopyContext copyContext, string destPath)
        {
            logs.Add(" begin download hard disk.");
            var destPathFmt = FormatPath(destPath);
            dicDiskNames.Clear();
            // Despite its name, this holds the lowercased base names of all configured disks, and
            // only files with these base names are copied.
            List<String> unmergedCopiedDiskNames = new List<string>();

            foreach (var mergedDisk in vmConfig.DiskInfos)
            {
                var mergedDiskName = GetAVHDXBaseName(mergedDisk.Path).ToLower();
                if (!unmergedCopiedDiskNames.Contains(mergedDiskName)) unmergedCopiedDiskNames.Add(mergedDiskName);
            }

            foreach (RestoreFileInfo bf in Context.BackupFileList)
            {
                // The backup store is reconnected before reading each folder, since a long copy
                // may outlast the connection.
                if (Context.LocationType == BackupLocationType.BK_NETPATH)
                    mgr.ConnectNetShare(cnet, StoreSharePath, sharePaths, Context.UserName, Context.Password, logs);
                string storagePath = bf.StartPath + "\\" + bf.Name;
                //load backup config information to memory
                LoadConfig(storagePath);
                var copyTime = bf.LastWriteTime;
                string bkHyperVPath = Path.Combine(storagePath, "Virtual Hard Disks");
                bkHyperVPath = GetLongPath(bkHyperVPath, IsSupportLongPath);
                var fileDts = mgr.ListDirectory(bkHyperVPath, true, logs);
                List<PSFileInfo> fileDisks = new List<PSFileInfo>();
                // Primary disks come first, oldest first, followed by differencing disks, so
                // RenameDiskFileName has already named a primary disk before naming its
                // differencing disks after it.
                fileDisks.AddRange(fileDts.Datas.Where(d => d.Name.ToLower().EndsWith(".vhd") || d.Name.ToLower().EndsWith(".vhdx")).OrderBy(rf => rf.LastWriteTime));
                fileDisks.AddRange(fileDts.Datas.Where(d => d.Name.ToLower().EndsWith(".avhd") || d.Name.ToLower().EndsWith(".avhdx")));

                var ssDisk = new List<PSFileInfo>();
                foreach (var f in fileDisks)
                {
                    var diskName = GetFileLastName(f.Name, false);
                    var baseFileName = GetAVHDXBaseName(diskName).ToLower();
                    if (!unmergedCopiedDiskNames.Contains(baseFileName)) continue;

                    f.LastWriteTime = copyTime;
                    Context.RestoreTo.RestoreFiles.Add(f);
                    if (!Context.GenerateNewId)
                    {
                        continue;
                    }
                    // A false result means this name was already renamed from an earlier backup
                    // folder, so the file is not copied again.
                    if (!RenameDiskFileName(f))
                    {
                        ssDisk.Add(f);
                    }
                }
                copyContext.dicDiskMapping = dicDiskNames;

                //get backuped history disk info
                var oldDiskInfos = GetBackupDiskInfos();
                foreach (var f in fileDisks)
                {
                    if (ssDisk.Contains(f))
                        continue;

                    var diskName = f.Name;
                    // f.Name may already be the new name, so the original name is recovered to
                    // find the source file in the backup folder.
                    var originDiskName = GetOriginDiskName(f.Name);
                    var aName = "";
                    // The stem compared with configured disks: "data_5F3A.avhdx" gives "data", and
                    // "data.vhdx" gives "data".
                    if (originDiskName.ToLower().EndsWith(".avhdx") || originDiskName.ToLower().EndsWith(".avhd"))
                        aName = originDiskName.Substring(0, originDiskName.LastIndexOf("_")).ToLower();
                    else
                        aName = originDiskName.Substring(0, originDiskName.LastIndexOf(".")).ToLower();

                    //Check history disk replace
                    VmVHDisk oldDisk = null;
                    // A configured disk matches by either form of its file name without extension;
                    // the first match decides the destination directory.
                    foreach (var dk in oldDiskInfos)
                    {
                        var cpkName1 = GetFileLastName(dk.Path,true).ToLower();
                        var cpkName2 = GetAVHDXBaseName(dk.Path);
                        cpkName2 = cpkName2.Substring(0, cpkName2.LastIndexOf("."));
                        if (cpkName2.ToLower() == aName||cpkName1== aName)
                        {
                            oldDisk = dk;
                            break;
                        }
                    }
                    if (oldDisk == null)
                    {
                        //backup restore new vm or new disk
                        var path = Context.RestoreTo.HardDiskDestPath;
                        // When the destination is a UNC path, its server part is dropped and the
                        // rest is connected as a share. Example: "\\host\D$\VMs" gives "D$\VMs".
                        if (destPathFmt.StartsWith("\\\\"))
                        {
                            var newcp = destPathFmt.Substring(2);
                            if(newcp.StartsWith("?"))
                            {
                                newcp = newcp.Substring(2);
                            }
                            if (newcp.ToLower().StartsWith("unc"))
                            {
                                newcp = newcp.Substring(3);
                            }
                            newcp = newcp.Substring(newcp.Split('\\')[0].Length+1);
                            mgr.ConnectNetShare(cnet, newcp, sharePaths, null, null, logs, true);
                        }
                        if (Context.LocationType == BackupLocationType.BK_NETPATH)
                            mgr.ConnectNetShare(cnet, StoreSharePath, sharePaths, Context.UserName, Context.Password, logs);
                        logs.Add("cp file from：'" + bkHyperVPath + "\\" + originDiskName + "',to:'" + destPathFmt + "\\" + diskName + "' ");
                        // The copy log is cleared before each file, so only this copy's lines are
                        // added to the restore log.
                        copyContext.Logs.Clear();
                        // An existing file at the destination is deleted before copying.
                        if (File.Exists(destPathFmt + "\\" + diskName))
                            File.Delete(destPathFmt + "\\" + diskName);
                        CopyFile(bkHyperVPath + "\\" + originDiskName, destPathFmt + "\\" + diskName, vm, copyContext);
                        copyDisks.Add(originDiskName.ToLower());
                        logs.AddRange(copyContext.Logs);
                        // The disk is recorded under HardDiskDestPath by its original name, so
                        // SetVHD and RemoveVirtualMachine can later find its directory. A new
                        // mapping borrows the share name of the first mapping, which is the share
                        // folder's.
                        var oriMapped=PathMappings.Find(p => p.Path.ToLower() == path.ToLower());
                        if (oriMapped!= null)
                        {
                            oriMapped.Disks.Add(originDiskName);
                        }
                        else
                        {
                            oriMapped = new PathMapping() { Path = path, ShareName = PathMappings[0].ShareName, SharePath=destPathFmt };
                            oriMapped.Disks.Add(originDiskName);
                            PathMappings.Add(oriMapped);
                        }
                    }
                    else
                    {
                        //for this disk's dir
                        var disk2Dir = oldDisk.Path.Substring(0, oldDisk.Path.LastIndexOf("\\"));
                        // The original directory is mapped through a drive-root share, and the
                        // file name is recorded in that mapping's Disks list.
                        var mapDisk2 = GetSharePath(disk2Dir + "\\" + originDiskName, true, true);

                        
                        try
                        {
                            // The directory is created through the share path, so it also works
                            // when the destination host is remote.
                            if (!System.IO.Directory.Exists(mapDisk2.Item2.SharePath))
                                System.IO.Directory.CreateDirectory(mapDisk2.Item2.SharePath);
                        }
                        catch (Exception ed2)
                        {
                            return WelbelorEnum.GetErrorCode(ErrCodes.ERR_RESTORE_SPECIAL_PATH_NOT_EXIST, "[RestoreCvr:downloadHardDisk]create restore path failed:" + mapDisk2.Item2.SharePath + "," + ed2.Message);
                        }
                        if (Context.LocationType == BackupLocationType.BK_NETPATH)
                            mgr.ConnectNetShare(cnet, StoreSharePath, sharePaths, Context.UserName, Context.Password, logs);
                        var fn2 = mapDisk2.Item2.SharePath + "\\" + diskName;

                        logs.Add("cp file from：'" + bkHyperVPath + "\\" + originDiskName + "',to:'" + fn2 + "' ");
                        copyContext.Logs.Clear();
                        if (File.Exists(fn2))
                            File.Delete(fn2);
                        CopyFile(bkHyperVPath + "\\" + originDiskName, fn2, vm, copyContext);
                        copyDisks.Add(originDiskName.ToLower());
                        logs.AddRange(copyContext.Logs);
                    }
                    // Checked after every file, so a copy failure or a cancel stops before the
                    // next disk.
                    if (!copyContext.Success)
                    {
                        logs.Add(copyContext.ErrorMessage??"Copy file failed");
                        if (copyContext.Cancel)
                            return WelbelorEnum.GetErrorCode(ErrCodes.TASK_CANCELED, "");
                        else
                            return WelbelorEnum.GetErrorCode(ErrCodes.ERR_RESTORE_DOWNLOAD_FAILED, "[RestoreCvr:DownloadHardDisk2]" + copyContext.ErrorMessage);
                    }
                }
            }
            return new Tuple<int, string>(0, "success.");
        }

        /// <summary>
        /// Adds the disk chains from the first file in baseDir whose name ends in "cfg.txt" to
        /// AllChains; other files are ignored, and a folder without such a file adds nothing.
        /// </summary>
        void LoadConfig(string baseDir)
        {
            baseDir = GetLongPath(baseDir, IsSupportLongPath);
            string[] cfgFiles = System.IO.Directory.GetFiles(baseDir);
            foreach (string s in cfgFiles)
            {
                if (!s.EndsWith("cfg.txt")) { continue; }
                var longPath = GetLongPath(s, IsSupportLongPath);
                var json = File.ReadAllText(longPath);
                var vmCfg = JsonConvert.DeserializeObject<BackupVmConfig>(json);
                AllChains.AddRange(vmCfg.DiskChains);
                break;
            }
        }

        /// <summary>
        /// Only ".vhd" and ".vhdx" endings count, ignoring case; "sys_AB.avhdx" is not primary
        /// because its last five characters are "avhdx".
        /// </summary>
        bool IsPrimaryDisk(string file)
        {
            file = file.ToLower();
            return file.EndsWith(".vhd") || file.EndsWith(".vhdx");
        }

        /// <summary>
        /// Chooses the new file name for a copied disk, records it in dicDiskNames and writes it
        /// into rFile.Name. It returns false only for a differencing disk whose name is already a
        /// key. Example with NewVMName "web": "sys.vhdx" becomes "web.vhdx", then "data.vhdx"
        /// becomes "web-1.vhdx", and "sys_AB12.avhdx" becomes "web_AB12.avhdx" because "sys.vhdx"
        /// is already mapped.
        /// </summary>
        bool RenameDiskFileName(PSFileInfo rFile)
        {
            var ext = rFile.Name.Substring(rFile.Name.LastIndexOf(".")).ToLower();
            var IsPrimaryDisk = ext == ".vhdx" || ext == ".vhd";
            // A primary-looking name such as "sys_2.vhdx" is treated as a differencing disk when
            // "sys.vhdx" has already been renamed.
            if(IsPrimaryDisk && rFile.Name.IndexOf("_")>0)
            {
                var baseFile = rFile.Name.Substring(0, rFile.Name.LastIndexOf("_")) + ext;
                if (dicDiskNames.ContainsKey(baseFile.ToLower()))
                    IsPrimaryDisk = false;
            }
            if (IsPrimaryDisk)
            {
                // The first primary disk takes the machine's plain name; later ones add the
                // current map count as a suffix.
                if (dicDiskNames.Count == 0)
                {
                    dicDiskNames.Add(rFile.Name.ToLower(), Context.NewVMName + ext);
                    rFile.Name = Context.NewVMName + ext;
                }
                else
                {
                    var diskNewName=string.Format("{0}-{1}{2}", Context.NewVMName, dicDiskNames.Count, ext);
                    dicDiskNames.Add(rFile.Name.ToLower(), diskNewName);
                    rFile.Name = diskNewName;
                }
            }
            else
            {
                string baseName=rFile.Name;
                string extName = rFile.Name;
                var idx = rFile.Name.LastIndexOf("_");
                if (idx> 0)
                {
                    baseName = rFile.Name.Substring(0, idx);
                    extName = rFile.Name.Substring(idx);
                    // Removing "a" from the extension turns ".avhdx" into ".vhdx", giving the key
                    // under which the parent primary disk would have been recorded.
                    var baseRName = baseName.ToLower() + ext.Replace("a", "");
                    if (dicDiskNames.ContainsKey(baseRName))
                    {
                        extName = dicDiskNames[baseRName].Substring(0,dicDiskNames[baseRName].LastIndexOf(".")) + extName;
                    }
                    else{
                        // A differencing disk whose parent is unknown gets "<NewVMName>-<count>"
                        // in front of its underscore suffix.
                        extName = string.Format("{0}-{1}{2}", Context.NewVMName, dicDiskNames.Count, extName);
                    }
                }
                else
                {
                    // A name without an underscore keeps its whole original name behind
                    // "<NewVMName>-<count>-".
                    extName = string.Format("{0}-{1}-{2}", Context.NewVMName, dicDiskNames.Count, rFile.Name);
                }
                if (!dicDiskNames.ContainsKey(rFile.Name.ToLower()))
                {
                    dicDiskNames.Add(rFile.Name.ToLower(), extName);
                    rFile.Name = extName;
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the backed-up disk list used to decide where each disk is copied. New-id
        /// restores get an empty list; a cfgFile argument is read as JSON and an absent file also
        /// gives an empty list; otherwise vmConfig.DiskInfos is used.
        /// </summary>
        List<VmVHDisk> GetBackupDiskInfos(string cfgFile = null)
        {
            if (Context.GenerateNewId)
                return new List<VmVHDisk>();

            if (!string.IsNullOrEmpty(cfgFile))
            {
                if (!File.Exists(cfgFile))
                    return new List<VmVHDisk>();
                var json = File.ReadAllText(cfgFile);
                var vmCfg = JsonConvert.DeserializeObject<BackupVmConfig>(json);
                return vmCfg.DiskInfos;
            }
            return vmConfig.DiskInfos;
        }

        /// <summary>
        /// Copies the newest backup's Snapshots and Virtual Machines files into snapPath and
        /// cfgPath, connecting the needed shares first. A missing backup folder gives a config
        /// download error, a missing Snapshots folder is skipped, and the first failed copy stops
        /// the method. XML configurations then have their saved state cleared.
        /// </summary>
        Tuple<int, string> DownloadConfig(VmMachineInfo vm, CopyContext copyContext, string destPath, string snapPath, string cfgPath)
        {
            RestoreFileInfo bkFile = Context.BackupFileList[Context.BackupFileList.Count - 1];
            string downloadPath = bkFile.StartPath + "\\" + bkFile.Name;
            downloadPath = GetLongPath(downloadPath, IsSupportLongPath);
            string msg = "";
            if (Context.LocationType == BackupLocationType.BK_NETPATH)
                mgr.ConnectNetShare(cnet, StoreSharePath, sharePaths, Context.UserName, Context.Password, logs);
            if (!Directory.Exists(downloadPath))
            {
                msg = "[RestoreCvt:downloadCfg] under path：" + Context.BackupFileFullFolder + "\\" + bkFile.Name + " can not found directory releave vm。";
                logs.Add(" " + msg);
                return WelbelorEnum.GetErrorCode(ErrCodes.ERR_RESTORE_DOWNLOAD_FAILED_CFG, msg);
            }
            var dirNames = new string[] { "Snapshots", "Virtual Machines" };
            var destCfgPath = new string[] { snapPath, cfgPath };
            logs.Add("Copy cfg");
            for (int i = 0; i < dirNames.Length; i++)
            {
                logs.Add(" begin copy " + dirNames[i] + ".");
                string srcDir = Path.Combine(downloadPath, dirNames[i]);
                string destDir = FormatPath(destCfgPath[i]);
                if(!mgr.IsLocal)
                {
                    // For a remote host the share part of destPath is derived and connected.
                    // Example: "\\host\D$\VMs\" gives "D$\VMs", and any ':' would become '$'.
                    var netOutSharePath = destPath;
                    if (destPath.StartsWith("\\\\"))
                    {                        
                        netOutSharePath = destPath.Substring(2);
                        var arr = netOutSharePath.Split('\\');
                        netOutSharePath = netOutSharePath.Substring(arr[0].Length);
                        if (netOutSharePath.EndsWith("\\"))
                            netOutSharePath = netOutSharePath.Substring(0, netOutSharePath.Length - 1);
                        if (netOutSharePath.StartsWith("\\"))
                            netOutSharePath = netOutSharePath.Substring(1);
                        netOutSharePath = netOutSharePath.Replace(":", "$");
                    }
                    mgr.ConnectNetShare(cnet, netOutSharePath, sharePaths, null, null, logs, true);
                }
                else
                {
                    logs.Add("distnation is local.");
                    if (Context.LocationType == BackupLocationType.BK_NETPATH)
                        mgr.ConnectNetShare(cnet, StoreSharePath, sharePaths, Context.UserName, Context.Password, logs);
                }
                // The destination folder is created even when the backup has no Snapshots folder,
                // so an empty one exists afterwards.
                if (!Directory.Exists(destDir))
                    Directory.CreateDirectory(destDir);
               
                // Only Snapshots may be absent; a missing Virtual Machines folder makes
                // Directory.GetFiles throw, which ImportVM reports as a restore failure.
                if (!Directory.Exists(srcDir) && dirNames[i] == "Snapshots")
                    continue;
                // Copy Restore cfg/Snapshot dirs to target dirs
                string[] files = Directory.GetFiles(srcDir);
                foreach (var each in files)
                {
                    copyContext.Logs.Clear();
                    var fileFullName = destDir + "\\" + GetFileLastName(each, false);
                    if (File.Exists(fileFullName))
                        File.Delete(fileFullName);
                    CopyFile(each, fileFullName, vm, copyContext);
                    logs.AddRange(copyContext.Logs);
                    if (!copyContext.Success)
                    {
                        logs.Add(copyContext.ErrorMessage);
                        if (copyContext.Cancel)
                            return WelbelorEnum.GetErrorCode(ErrCodes.TASK_CANCELED, copyContext.ErrorMessage);
                        else
                            return WelbelorEnum.GetErrorCode(ErrCodes.ERR_RESTORE_DOWNLOAD_FAILED, "[RestoreCvt:downloadCfg] download config to destination directory failed:" + copyContext.ErrorMessage);
                    }
                }
                // When there is no runtime state file, place a template one
                if (dirNames[i] == "Virtual Machines")
                {
                    // files are the source paths, so this looks at whether the backup itself
                    // carried a .vmrs runtime state file.
                    bool hasVMRs = false;
                    foreach (var fs in files)
                    {
                        if (fs.ToLower().EndsWith(".vmrs"))
                        {
                            hasVMRs = true;
                            break;
                        }
                    }
                    if(!hasVMRs)
                    {
                        try
                        {
                            // The template is taken from init\tmp.vmrs beside the running program
                            // and copied as "<VmID>.vmrs"; if the template is absent nothing is
                            // copied, and a copy error is only logged.
                            var fileNeedFile = System.AppDomain.CurrentDomain.BaseDirectory + "init\\tmp.vmrs";
                            if (File.Exists(fileNeedFile))
                                File.Copy(fileNeedFile, destDir + "\\" + vm.VmID + ".vmrs");
                        }
                        catch(Exception e1)
                        {
                            logs.Add("[RestoreCvt:downloadCfg] cp tmp vmrs to dest failed:" + e1.Message);
                        }
                    }
                }
            }
            if (Context.RestoreTo.ConfigFileExtensionName == ".xml")
                this.ResetVirtualSaveState(vm,destPath,snapPath, cfgPath);


            // For XML configurations outside the public Hyper-V folder, ConfigFilePath points at
            // "<ConfigDestPath>\<VmID>.xml".
            if(!Context.RestoreTo.HardDiskDestPath.ToLower().StartsWith(("C:\\Users\\Public\\Documents\\Hyper-V").ToLower()))
            {
                logs.Add("[RestoreCvt:downloadCfg] move cfg to ori path...:"+Context.RestoreTo.ConfigDestPath);
                if (Context.RestoreTo.ConfigFileExtensionName.ToLower() == ".xml")
                {
                    Context.ConfigFilePath = Context.RestoreTo.ConfigDestPath + "\\" + vm.VmID + ".xml";
                    logs.Add("configPath:" + Context.ConfigFilePath);
                }

            }
            return new Tuple<int, string>(0, "success");
        }

        //merge Vhd and set VHD
        int MergeVHD(string sourcePath, VmMachineInfo vm)
        {
            // Reads each backup folder's pc.txt, from the last folder back to the first, as lines
            // of "from;to" disk names. Each new pair is re-parented at once through SetVHD, and
            // afterwards Merge-VHD runs for every pair whose paths were resolved. The first
            // failure returns its error code.
            List<MergeSort> sortMergeSorts = new List<MergeSort>();
            for(int bfIndex = Context.BackupFileList.Count - 1; bfIndex >= 0; bfIndex--)
            {
                var bkf = Context.BackupFileList[bfIndex];
                string pcFile = Path.Combine(bkf.StartPath, bkf.Name, "pc.txt");
                pcFile = GetLongPath(pcFile, IsSupportLongPath);
                if (!File.Exists(pcFile))
                    continue;

              string[] pcs= File.ReadAllLines(pcFile);
                foreach(var pc in pcs)
                {
                    if (string.IsNullOrEmpty(pc)) continue;
                    var arrpcs = pc.Trim().Split(new char[] { ';' });
                    // A line without a second name, such as "a.vhdx;", is skipped.
                    if (arrpcs.Length <= 1 || string.IsNullOrEmpty(arrpcs[1])) continue;
                    var srcDisk = arrpcs[0].Trim();

                    //fix hyper-326
                    bool needdo = true;
                    // A differencing disk that was itself copied keeps its own name instead of
                    // being replaced by a primary name.
                    if (srcDisk.ToLower().EndsWith(".avhdx") || srcDisk.ToLower().EndsWith(".avhd"))
                    {
                        if (copyDisks.Contains(srcDisk.ToLower()))
                            needdo = false;
                    }

                    // A source name that was not renamed is lowercased and its snapshot extension
                    // replaced with ".vhdx". ".avhdx" is replaced before ".avhd", because the
                    // other order would turn "x.avhdx" into "x.vhdxx".
                    if (!dicDiskNames.Keys.Contains(srcDisk.ToLower()) & needdo)
                    {
                        srcDisk = arrpcs[0].Trim().ToLower().Replace(".avhdx", ".vhdx");
                        srcDisk = srcDisk.Replace(".avhd", ".vhdx");
                    }
                    var toDisk = arrpcs[1].Trim();
                    var hasNew = false;
                    // The target keeps its text when it exactly equals one of the new names;
                    // otherwise it gets the same lowercasing and extension rewrite.
                    foreach(var xn in this.dicDiskNames.Keys)
                    {
                        if (dicDiskNames[xn] == toDisk)
                        {
                            hasNew = true;
                            break;
                        }
                    }

                    if(!hasNew& needdo)
                    {
                        toDisk = arrpcs[1].Trim().ToLower().Replace(".avhdx", ".vhdx");
                        toDisk = toDisk.Replace(".avhd", ".vhdx");
                    }

                    // A pair already listed in an earlier pc.txt is not set or merged twice.
                    var dd = sortMergeSorts.Find(m => m.From == srcDisk.ToLower()&&m.To==toDisk.ToLower());
                    if (dd != null)
                        continue;

                    MergeSort mg = new MergeSort();
                    mg.From = srcDisk;
                    mg.To = toDisk;
                    sortMergeSorts.Add(mg);

                    if (!SetVHD( mg))
                        return (int)ErrCodes.ERR_RESTORE_SETVHD_FAILED;
                }

            }
            // Pairs whose source directory was not found have no resolved paths and are skipped
            // here.
            foreach(var dfd in sortMergeSorts)
            {
                if (string.IsNullOrEmpty(dfd.FromDest) || string.IsNullOrEmpty(dfd.ToDest))
                    continue;
                var res = MergeVHD(dfd, sourcePath, vm.Name);
                if (res != 0)
                    return res;
            }
            return (int)ErrCodes.RESP_SUCCEED;
        }

        /// <summary>
        /// Resolves both disks of a pair into full paths in the source disk's directory, stores
        /// them in FromDest and ToDest, and makes To the parent of From. A source with no known
        /// directory returns true and leaves the paths empty, which skips its merge. A missing
        /// target name or a source without a parent returns false.
        /// </summary>
        bool SetVHD( MergeSort cs)
        {
            logs.Add("begin merge vhd.");
            string fromPath = GetFileMppingPath(cs.From);
            if (string.IsNullOrEmpty(fromPath))
            {
                logs.Add("mergeVHD:src Path is null.");
                return true;
            }
            if (string.IsNullOrEmpty(cs.To))
            {
                logs.Add("MergeVHD:dest argument is null.");
                return false;
            }
            var fromDisk = fromPath + "\\" + GetMappingDiskName(cs.From);
            // The target is expected in the same directory as the source, under its restored name.
            var toDisk = fromPath + "\\" + GetMappingDiskName(cs.To);
            cs.FromDest = fromDisk;
            cs.ToDest = toDisk;
            logs.Add(" ");
            logs.Add(" set p " + cs.From + ", " + cs.To);
            logs.Add("---------------------");
            logs.Add(" set p " + fromDisk + ", " + toDisk);

            //check disk info
            var diskInfo = mgr.GetVhdInfo(fromDisk);
            if (diskInfo.Succeeded && diskInfo.Data != null && !string.IsNullOrEmpty(diskInfo.Data.ParentPath))
            {
                logs.Add(" set vhd 1.");
                var psCommand = "Set-VHD -path \"" + EscapePs(fromDisk) + "\" -ParentPath \"" + EscapePs(toDisk) + "\"";
                var psRet = PSHelper.ExecuteCommandWithProcess(Context.Connect, psCommand);
                if (!string.IsNullOrEmpty(psRet))
                {

                    logs.Add(" ->set vhd 1 failed:" + psRet);
                    logs.Add(" ->set vhd 2.");
                    // A failed Set-VHD is retried once with -IgnoreIdMismatch.
                    psRet = PSHelper.ExecuteCommandWithProcess(Context.Connect, psCommand + " -IgnoreIdMismatch");
                    logs.Add(" ->set vhd 2 " + (!string.IsNullOrEmpty(psRet) ? "failed:" + psRet : "success"));
                }
                if (!string.IsNullOrEmpty(psRet))
                    return false;
                else
                    return true;
            }
            else
            {
                logs.Add("File:" + fromDisk + " not exists.");
                return false;
            }
        }

        /// <summary>
        /// Merges the differencing disk in FromDest into ToDest with Merge-VHD. On success the
        /// merged file is dropped from RestoreFiles. On failure the parent is forced with
        /// -IgnoreIdMismatch and the merge is tried once more.
        /// </summary>
        int MergeVHD(MergeSort cs, string sourcePath,string oriVmName)
        {
            logs.Add("begin merge vhd.");
            string fromDisk = cs.FromDest;
            string toDisk = cs.ToDest;
            var psCommand = "Merge-VHD -Path \"" + EscapePs(fromDisk) + "\" -Destination \"" + EscapePs(toDisk) + "\"";
            cs.FromDest = fromDisk;
            cs.ToDest = toDisk;
            logs.Add("  ->begin merge vhd 1.");
            string psResult = PSHelper.ExecuteCommandWithProcess(Context.Connect, psCommand);
            if (string.IsNullOrEmpty(psResult))
            {
                //No-error is returned if the merge is successful
                logs.Add(" ->merge vhd 1 OK.");
                //Record the disks after the merge
                RecordVhdFiles(fromDisk);
            }
            else
            {
                logs.Add(" ->merge vhd 1 failed:" + psResult);
                //Failed to merge. Perform the recovery using another method
                var diskInfo = mgr.GetVhdInfo(fromDisk);
                // Without readable VHD info no retry is made and the set-VHD error code is
                // returned.
                if (diskInfo.Succeeded && diskInfo.Data != null)
                {
                    logs.Add(" set vhd 1.");
                    var psCommand1 = "Set-VHD -path \"" + EscapePs(fromDisk) + "\" -ParentPath \"" + EscapePs(toDisk) + "\" -IgnoreIdMismatch";
                    var psRet1 = PSHelper.ExecuteCommandWithProcess(Context.Connect, psCommand1);
                    if (!string.IsNullOrEmpty(psRet1))
                    {
                        logs.Add(" ->set vhd 2 failed:" + psRet1);
                        return (int)ErrCodes.ERR_RESTORE_SETVHD_FAILED;
                    }
                    psResult = PSHelper.ExecuteCommandWithProcess(Context.Connect, psCommand);
                    if (string.IsNullOrEmpty(psResult))
                    {
                        logs.Add(" ->merge vhd 1 OK.");
                        RecordVhdFiles(fromDisk);
                        return (int)ErrCodes.RESP_SUCCEED;
                    }
                }
                return (int)ErrCodes.ERR_RESTORE_SETVHD_FAILED;
            }
            return (int)ErrCodes.RESP_SUCCEED;
        }

        /// <summary>
        /// Translates an original disk name to its new name, ignoring case. Names not in the map,
        /// and every name when the map is empty, come back unchanged with their own casing.
        /// </summary>
        string GetMappingDiskName(string srcDiskName)
        {
            if (dicDiskNames == null || dicDiskNames.Count == 0)
                return srcDiskName;
            if (!dicDiskNames.ContainsKey(srcDiskName.ToLower()))
                return srcDiskName;
            return dicDiskNames[srcDiskName.ToLower()];
        }

        /// <summary>
        /// Reverse of GetMappingDiskName, by a linear search over the values; the first original
        /// name whose new name matches, ignoring case, is returned, otherwise the input.
        /// </summary>
        string GetOriginDiskName(string srcDiskName)
        {
            if (dicDiskNames == null || dicDiskNames.Count == 0)
                return srcDiskName;
            foreach(var key in dicDiskNames.Keys )
            {
                if (dicDiskNames[key].ToLower() == srcDiskName.ToLower())
                    return key;
            }
            return srcDiskName;
        }

        /// <summary>
        /// Returns the directory of the first mapping whose Disks list holds the name, ignoring
        /// case, or "" when no mapping holds it; SetVHD and RemoveVirtualMachine treat "" as not
        /// found.
        /// </summary>
        string GetFileMppingPath(string originDiskName)
        {
            PathMapping pdList = this.PathMappings.Where(d => d.Disks.Select(di => di.ToLower()).Contains(originDiskName.ToLower())).FirstOrDefault();
            if (pdList == null) return "";
            return pdList.Path;
        }

        //Escapes text placed inside a double-quoted PowerShell string
        static string EscapePs(string value)
        {
            // A backtick goes before the backtick, '"', '$' and the three curly double quotes,
            // because PowerShell treats those quotes like '"' inside double-quoted strings.
            // Example: a"b$c becomes a`"b`$c. Null comes back as null.
            if (value == null) return value;
            var sb = new StringBuilder(value.Length);
            foreach (var ch in value)
            {
                if (ch == '`' || ch == '"' || ch == '$' || ch == '\u201C' || ch == '\u201D' || ch == '\u201E')
                    sb.Append('`');
                sb.Append(ch);
            }
            return sb.ToString();
        }

        //Escapes text placed inside a single-quoted PowerShell string
        static string EscapePsLiteral(string value)
        {
            // Inside single-quoted PowerShell strings a quote is escaped by doubling it, so "it's"
            // becomes "it''s"; the four single-quote-like Unicode characters are doubled the same
            // way.
            if (value == null) return value;
            var sb = new StringBuilder(value.Length);
            foreach (var ch in value)
            {
                if (ch == '\'' || ch == '\u2018' || ch == '\u2019' || ch == '\u201A' || ch == '\u201B')
                    sb.Append(ch);
                sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Drops a merged-away disk from RestoreFiles by file name, so GetVhdFiles does not list a
        /// file that no longer exists; a missing entry is only logged.
        /// </summary>
        void RecordVhdFiles( string removeFile)
        {
            var rmName = GetFileLastName(removeFile, false);
            var fileRemoved = Context.RestoreTo.RestoreFiles.Find(f => f.Name.ToLower() == rmName.ToLower());
            if (fileRemoved != null)
                Context.RestoreTo.RestoreFiles.Remove(fileRemoved);
            else
                logs.Add("Warning: remove merged file failed. file not found in RestoreFiles.");
        }

        //Delete virtual machine
        //Delete previous disks created through backup
        string RemoveVirtualMachine(string vmName,string vmID, List<RestoreVhdInfo> baseFiles, string restoreDestinationPath)
        {
            // With a new id this targets the machine created by this restore, and does nothing if
            // none was created yet.
            if (Context.GenerateNewId)
            {
                if (string.IsNullOrEmpty(Context.NewVMID))
                    return "";
                vmName = Context.NewVMName;
                vmID = Context.NewVMID;
            }
            List<PSHardDiskDrive> hardDisks = mgr.GetVMHardDrive(vmName, vmID, logs);
            // Without readable disks the machine is not removed at all.
            if (hardDisks == null||hardDisks.Count==0)
            {
                logs.Add("[RestoreCvt:RemoveVirtualMachine] Failed to read virtual machine disk location information!");
                return "";
            }
            // Snapshots go first so the machine can be removed; a Remove-VM that prints output
            // returns a failure text and leaves the disk files in place.
            mgr.RemoveAllSnapshots(vmName, vmID, null);
            var psCommand = "Get-VM -ID \"" + EscapePs(vmID) + "\" | Remove-VM -Force";
            var psOutput = PSHelper.ExecuteCommandWithProcess(Context.Connect, psCommand);
            if (!string.IsNullOrEmpty(psOutput)) return "Restore failed:" + psOutput;
            //Clear hard disks the old virtual machine using
            string basePath = "";
            foreach (var vr in baseFiles)
            {
                if (vr == null || string.IsNullOrEmpty(vr.VhdFile)) continue;
                // Each disk file is deleted from the directory recorded for its original name;
                // disks with no recorded directory are skipped, and delete errors are only logged.
                basePath = GetFileMppingPath(GetOriginDiskName(vr.VhdFile));
                if (string.IsNullOrEmpty(basePath))
                {
                    logs.Add("base path not found." + vr.VhdFile);
                    continue;
                }
                var fileName = basePath+"\\" + vr.VhdFile;
                psOutput = PSHelper.ExecuteCommandWithProcess(Context.Connect, "Remove-Item \"" + EscapePs(fileName) + "\" -recurse");
                if (!string.IsNullOrEmpty(psOutput))
                {
                    logs.Add("[RestoreCvt:RemoveVirtualMachine] Delete disk file:" + fileName + "failed:" + psOutput);
                }
            }
            return "";
        }

        //Delete original virtual machine (No backup previous removed)
        Tuple<int,string> RemoveVirtualMachine(VmMachineInfo vm)
        {
            // Removes the original machine before its files are overwritten. A machine not found
            // by GetVM is checked through WMI. If it is still not found only its config file is
            // deleted and the call succeeds. Otherwise snapshots are removed, Remove-VM is
            // retried, disk files and the config file are deleted, and a final check fails the
            // call if the machine still exists.
            logs.Add("begin rm vm. id:" + vm.VmID);
            var psHost=mgr.GetVMHost();
            var vmOld = mgr.GetVM(vm.VmID, true, logs, false);
            if (vmOld == null)
            {
                logs.Add(" by wmi");
                var qvr = mgr.GetVmMachine(null, vm.VmID, null);
                logs.Add(string.Format("   ->{0}:{1}", qvr.Item1, qvr.Item3 ?? "no error"));
                // A WMI hit yields a placeholder PSVmInfo so the code below treats the machine as
                // existing.
                if(qvr.Item1==0&& qvr.Item2 != null)
                {
                    logs.Add("  ->get success.");
                    if (qvr.Item2 != null)
                        vmOld = new PSVmInfo();
                }
            }
            if (vmOld == null)
            {
                logs.Add("Remove Vm: vm is null");
                if(psHost!=null)//remove cfg normal
                {
                    var cfgFilePath = psHost.VirtualMachinePath + "\\" + vm.VmID+Context.RestoreTo.ConfigFileExtensionName;
                    var psCommand1r = "Remove-Item \"" + EscapePs(cfgFilePath) + "\" -recurse";
                    var psRet1 = PSHelper.ExecuteCommandWithProcess(Context.Connect, psCommand1r);
                    if (!string.IsNullOrEmpty(psRet1))
                        logs.Add("remove '" + cfgFilePath + "' failed.. " + psRet1);
                }
                return new Tuple<int, String>(0, "");
            }

            if (Context.CurrentTask.TaskStatus == (int)TaskStatus.TASK_CANCEL)
            {
                logs.Add("Task has been cancelled.");
                return WelbelorEnum.GetErrorCode(ErrCodes.TASK_CANCELED, "");
            }
            //Remove virtual machine related residues, Delete files in hard disks
            var hardDisks = mgr.GetVMHardDrive(vm.Name, vm.VmID, logs);
            mgr.RemoveAllSnapshots(vm.Name, vm.VmID, null);
            if (hardDisks == null) hardDisks = mgr.GetVMHardDrive(vm.Name, vm.VmID, logs);
            int rmTimeout = 0;

            while(rmTimeout<10)
            {
                var psCommand = "Get-VM -Id \"" + EscapePs(vm.VmID) + "\" | Remove-VM -Force";
                // The third attempt switches to the variable form of Remove-VM; an error is
                // returned only when the tenth attempt still prints output.
                if (rmTimeout == 2)
                    psCommand = "$vm=Get-VM -Id \"" + EscapePs(vm.VmID) + "\";Remove-VM -vm $vm -Force";
                logs.Add("remove vm:" + vm.VmID + ",retry:" + rmTimeout);
                var psOutput = PSHelper.ExecuteCommandWithProcess(Context.Connect, psCommand);
                rmTimeout++;
                if (!string.IsNullOrEmpty(psOutput))
                {
                    if (rmTimeout >= 10)
                        return WelbelorEnum.GetErrorCode(ErrCodes.ERR_RESTORE_REMOVEVM_FAILED, "[RestoreCvr:RemoveVirtual] Restore failed:Old virtual machine information cannot be removed:" + psOutput);
                }
                Thread.Sleep(3000);
                vmOld = mgr.GetVM(vm.VmID, true, logs, false);
                if (vmOld == null)
                    break;
            }
            logs.Add("remove vm finish.");
            if (hardDisks!=null)
            foreach (PSHardDiskDrive hd in hardDisks)
            {
                if (string.IsNullOrEmpty(hd.Path))
                    continue;
                // A snapshot path is turned into its primary disk. Example: "D:\VMs\sys_AB.avhdx"
                // becomes "D:\VMs\sys.vhdx", so the merged base disk is deleted.
                var hdpath = hd.Path;//Determine whether to delete the primary disk of a merged difference disk
                if (hdpath.ToLower().EndsWith(".avhdx"))
                    hdpath = hd.Path.Substring(0, hd.Path.LastIndexOf("_")) + ".vhdx";
                else if (hdpath.ToLower().EndsWith(".avhd"))
                    hdpath = hd.Path.Substring(0, hd.Path.LastIndexOf("_")) + ".vhd";
                var testResult = PSHelper.ExecuteCommand(Context.Connect, "Test-Path \"" + EscapePs(hdpath) + "\"");
                // Files that are already gone are skipped, while a failed delete stops the removal
                // with an error.
                if (testResult == null || testResult.StartsWith("Error:") || testResult.ToLower() == "false")
                {
                    
                    continue;
                }
                var psOutput = PSHelper.ExecuteCommandWithProcess(Context.Connect, "Remove-Item \"" + EscapePs(hdpath) + "\" -recurse");
                
                if (!string.IsNullOrEmpty(psOutput))
                    return WelbelorEnum.GetErrorCode(ErrCodes.ERR_RESTORE_REMOVEVM_FAILED, "[RestoreCvr:RemoveOriVM] Delete disk file:"+hdpath+ " failed:" + psOutput);
            }
            if(psHost!=null)
            {
                var cfgFilePath = psHost.VirtualMachinePath + "\\" + vm.VmID + Context.RestoreTo.ConfigFileExtensionName;
                var psCommand1 = "Remove-Item \"" + EscapePs(cfgFilePath) + "\" -recurse";
                var psRet = PSHelper.ExecuteCommandWithProcess(Context.Connect, psCommand1);
                if (!string.IsNullOrEmpty(psRet))
                    logs.Add("remove '" + cfgFilePath + "' failed." + psRet);
            }

            // The final 3-second wait and GetVM check make sure the host no longer lists the
            // machine before the copy overwrites its files.
            Thread.Sleep(3000);
            vmOld = mgr.GetVM(vm.VmID, true, logs, false);
            if (vmOld!=null)
            {
                logs.Add("VM can not be remove.");
                LogManager.Instance.WriteError("removeVM", "VM can not be remove.");
                return WelbelorEnum.GetErrorCode(ErrCodes.ERR_RESTORE_REMOVEVM_FAILED, "[RestoreCvr:RemoveOriVM] Restore failed:Old virtual machine cannot be removed");
            }
            logs.Add("vm already not exist.");
            return new Tuple<int, string>(0, "");
        }


        /// <summary>
        /// Rebuilds Context.VhdFiles from the restored files, stamping each with its backup time,
        /// so disk-chain ordering can use BackupDate. Directory entries are skipped. The time comes
        /// from vmConfig.DiskTrees when the disk is found there by new or original name, otherwise
        /// the file's own write time is kept. Entries store the restored name and whether it is a
        /// primary disk.
        /// </summary>
        string GetVhdFiles(List<PSFileInfo> restoreFiles)//Get the corresponding disk and timestamp
        {
            Context.VhdFiles = new List<RestoreVhdInfo>();
            foreach (PSFileInfo disk in restoreFiles)
            {
                if (disk.Mode.StartsWith("d----")) continue;
                DateTime dt = disk.LastWriteTime;
                
                var diskInfo = vmConfig.DiskTrees.Find(tr => tr.DiskName.ToLower() == GetMappingDiskName(disk.Name).ToLower());
                if (diskInfo == null)
                    diskInfo = vmConfig.DiskTrees.Find(tr => tr.DiskName.ToLower() == GetOriginDiskName(disk.Name).ToLower());
                if (diskInfo == null)
                {
                    // The extension check is case-sensitive. Unknown differencing disks that share
                    // one write time with others of the same base are told apart by chain order:
                    // in descending Sort order the first keeps its time and every later one is
                    // moved one second later.
                    if (disk.Name.EndsWith(".avhdx")||disk.Name.EndsWith(".avhd"))
                    { //assume avhdx snapshot time is equals base disk time, 
                        var baseFileName = GetAVHDXBaseName(disk.Name).ToLower();
                        var files = restoreFiles.Where(rs => rs.LastWriteTime == disk.LastWriteTime && GetAVHDXBaseName(rs.Name).ToLower() == baseFileName).ToList();
                        // The shifted times are written into restoreFiles, so files handled later
                        // in this loop already carry them.
                        if (files.Count > 1)//in same chains
                        {
                            var diskInChains = AllChains.Where(di => files.Exists(si => si.Name.ToLower() == GetFileLastName(di.Path, false).ToLower())).ToList();
                            diskInChains = diskInChains.OrderByDescending(sd => sd.Sort).ToList();
                            for (int newIdx = 1; newIdx < diskInChains.Count; newIdx++)
                            {
                                var fileNext = restoreFiles.Find(fs => fs.Name.ToLower() == GetFileLastName(diskInChains[newIdx].Path, false).ToLower());
                                if (fileNext != null)
                                    fileNext.LastWriteTime = fileNext.LastWriteTime.AddSeconds(1);
                            }
                            dt = disk.LastWriteTime;
                        }

                    }
                }
                else
                {
                    disk.LastWriteTime = diskInfo.SnapshotTime;
                    dt = disk.LastWriteTime;
                }
                Context.VhdFiles.Add(new RestoreVhdInfo { VhdFile = GetMappingDiskName(disk.Name), BackupDate = dt, IsBaseVhdFile = IsPrimaryDisk(disk.Name) });
            }
            return "";
        }

        /// <summary>
        /// Removes this tool's automatic snapshots from the machine, oldest first. Every path
        /// returns code 0; a failed listing only adds the last log line to the message.
        /// </summary>
        Tuple<int, string> RemoveAutoSnapshot(VmMachineInfo vm)
        {
            string errMsg = "";
            List<SnapshotInfo> snapshots = mgr.GetVMSnapshotList(vm.Name, logs, vm.VmID);
            if (snapshots == null)
            {
                logs.Add("  list vm snapshot faied: " + logs[logs.Count - 1]);
                errMsg = "remove auto snapshot: list vm snapshot faied: " + logs[logs.Count - 1];
                return new Tuple<int, string>(0, errMsg);
            }
            else if (snapshots.Count == 0)
            {
                logs.Add("  this vm has not snapshot.");
                return new Tuple<int, string>(0, "this vm has not snapshot.");
            }
            
            logs.Add("  order ss.");
            var orderSSs = snapshots.OrderBy(s => s.CreationTime).ToList();
            logs.Add("  remove auto ss.");
            var result =RemoveAutoSnapshot(vm, null , orderSSs);
            logs.Add("begin check weather disk has been merge complete.");
            return new Tuple<int, string>(0, "remove auto snapshot complete.");
        }

        /// <summary>
        /// Walks the snapshots by creation time and removes each one whose name starts with
        /// SnapshotAddtionalName, skipping lastSnapshot; other names are logged as user snapshots
        /// and kept. Removed snapshots are also taken out of the passed list, and the list of them
        /// is returned with code 0.
        /// </summary>
        Tuple<int, List<SnapshotInfo>> RemoveAutoSnapshot(VmMachineInfo vm, SnapshotInfo lastSnapshot, List<SnapshotInfo> snapshots)
        {
            logs.Add("  remove ss.");
            var orderSS = snapshots.OrderBy(s => s.CreationTime).ToList();
            logs.Add("  find ss.");
            List<SnapshotInfo> removed = new List<SnapshotInfo>();
            for (int i = 0; i < orderSS.Count; i++)
            {
                if (lastSnapshot != null && orderSS[i].SnapshotID.ToLower() == lastSnapshot.SnapshotID.ToLower())
                    continue;
                if (!orderSS[i].Name.StartsWith(SnapshotAddtionalName))
                {
                    logs.Add ("exist user snapshot:" + orderSS[i].Name);
                    continue;
                }
                var result = mgr.RemoveSnapshots(vm.VmID, new List<string> { orderSS[i].Name }.ToArray(), logs );

                if (result)
                    removed.Add(orderSS[i]);
                //wait for removing child snapshot
                Thread.Sleep(1000);
            }
            
            foreach (var rs in removed)
                snapshots.Remove(rs);
            logs.Add("  remove ss complete.");
            var result1 = new Tuple<int, List<SnapshotInfo>>(0, removed);
            return result1;
        }

        public Tuple<int, string> Migrate(VmMachineInfo vm, HyperVManager srcMmanger)
        {
            return new Tuple<int, string>((int)ErrCodes.RESP_SUCCEED, "not implement");
        }

        public Tuple<int, string> MigrateSnapshot(VmMachineInfo vm)
        {
            return new Tuple<int, string>((int)ErrCodes.RESP_SUCCEED, "not implement");
        }
    }
}
