/*
 * Restores a Hyper-V virtual machine from backup points on a NAS share, a local folder or an iSCSI
 * target. It either re-registers the VM under its original id or creates a new VM with a new name.
 * ImportVM drives the sequence: it resolves and connects the backup location, reads cfg.txt into
 * vmConfig, and copies disk, snapshot and configuration files to destination shares. It then
 * relinks and merges differencing disks and runs Import-VM or New-VM through remote PowerShell.
 * The steps hand results to each other through fields such as PathMappings, dicDiskNames,
 * tempCopyFiles, mappingLetters and mountPoint, so each step depends on the earlier ones having
 * filled them. DestroyImp and UnmappingDrive release mounts, shares, drive letters and temporary
 * files at the end of ImportVM.
 */
using WELBELOR.HyperV.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using NetConnClr;

namespace WELBELOR.HyperV.API
{
    /// <summary>
    /// version 1.0.1 
    /// 参数中包含大量冗余信息，目前按照保留资源的方式使用。根据HypervBackupAPI文件改动。主要更改 Generation 属性。
    ///  1.支持遗留操作系统Generation=0
    ///  2.版本兼容，支持老版本中硬盘在xml做为根节点的数据。
    ///  3.为兼容之前版本，将SCSI硬盘优化成按照原来的顺序存储，也暂未有对复数个VHD逐个合并，只是进行简单的父磁盘替换。
    ///  4.为复数个disk兼容HyperV系统数据格式变更。
    /// </summary>
    public class VmRestorerV5 : BackupBase, IVmRestorer
    {
        /// <summary>
        /// Host-side Hyper-V manager supplied by the caller. Every VM query, VHD inspection, share
        /// connection and iSCSI call in this class goes through it, and it is also handed to
        /// BackupBase and DiskHelper.
        /// </summary>
        HyperVManager mgr;

        /// <summary>
        /// Restore request plus the working state of this run. Methods here write resolved paths,
        /// the chosen config extension, VhdFiles, NewVMID and TotalSize back into it for later
        /// steps to read.
        /// </summary>
        RestoreContext Context;

        /// <summary>
        /// Refers to Context.Logs itself, so every line added here is visible to the caller.
        /// DestroyImp writes the whole list to the log manager at the end.
        /// </summary>
        private List<string> logs = null;

        /// <summary>
        /// Free-space checker built on the same manager. It is used only by
        /// InitRestorePathForNewVM, to validate or pick the drive for a new VM.
        /// </summary>
        private DiskHelper diskHelper = null;

        #region base info and config

        /// <summary>
        /// base info file path
        /// </summary>
        BackupVmConfig vmConfig = null;

        /// <summary>
        /// 映射路径
        /// </summary>
        List<PathMapping> PathMappings = null;

        /// <summary>
        /// 恢复失败后需要删除的文件列表
        /// </summary>
        List<string> tempCopyFiles = null;

        /// <summary>
        /// Disk chains collected by LoadConfig from the cfg.txt of each backup point while
        /// DownloadHardDisk walks the points. GetVhdFiles reads their Sort values to order
        /// snapshots that share one timestamp.
        /// </summary>
        List<DiskChain> AllChains = null;

        /// <summary>
        /// Network connection object created as the first step of ImportVM. Share connections use
        /// it, and DestroyImp disconnects every entry of sharePaths through it.
        /// </summary>
        CNetConnectMgr cnet = null;

        /// <summary>
        /// Drive letters mapped by GetFullBasePath when the backup path is too long. One entry may
        /// hold several letters joined by commas, which UnmappingDrive splits again when releasing
        /// them.
        /// </summary>
        List<string> mappingLetters = null;

        /// <summary>
        /// The form of the backup folder that actually connected, either the full folder or its
        /// short-path form. NAS reads reconnect with this value before each backup point and before
        /// configuration copying.
        /// </summary>
        string StoreSharePath = "";

        /// <summary>
        /// PowerShell commands that ExecuteImp runs before retrying Import-VM from firstConfigPath
        /// after a Compare-VM message. ClearUp empties this list, so it must be used before cleanup
        /// runs.
        /// </summary>
        List<string> configNewPaths = null;

        /// <summary>
        /// Folder holding the configuration for the retried Import-VM. The retry builds the path as
        /// this folder, the VM id and the config extension.
        /// </summary>
        string firstConfigPath = "";


        /// <summary>
        /// Keys are the destination paths of snapshot files copied by DownloadConfig, and every
        /// value is the marker "File". CheckSnapshot copies the listed files and ExecuteImp may
        /// delete them. The field stays null until DownloadConfig runs, which happens only for
        /// original-id restores.
        /// </summary>
        Dictionary<string, string> dicSnapshots = null;

        /// <summary>
        /// 清空default快照位置
        /// </summary>
        bool clearSnapshot = false;

        /// <summary>
        /// Folder where the iSCSI volume is mounted, set by LoadIscsiTarget and empty for NAS and
        /// local restores. DestroyImp unloads the target only while it is non-empty, and MergeVHD
        /// reads merge.txt from its root.
        /// </summary>
        string mountPoint = "";
        /// <summary>
        /// Disk number of the mounted iSCSI target. It is set only after the disk is online and its
        /// mount folder exists.
        /// </summary>
        int DiskNum = 0;
        /// <summary>
        /// Partition that actually mounted, 2 or 1, so the unmount targets the same partition.
        /// </summary>
        int PartitionNum = 0;
        /// <summary>
        /// Target IQN, kept so UnloadIscsiTarget can disconnect from the same target.
        /// </summary>
        string TargetName = "";
        #endregion

        /// <summary>
        /// Filled by CMMUtils.ProcessDiskName during DownloadFiles. For an in-place restore,
        /// ExecuteImp later deletes each key path and moves the value file onto it, after removing
        /// the listed snapshot.
        /// </summary>
        Dictionary<string, string> dicReplace = null;

        /// <summary>
        /// Parsed iSCSI address from LoadIscsiTarget. It is assigned before mountPoint, so
        /// DestroyImp can rely on it whenever mountPoint is set and use its IP, port and IQN to
        /// drop the portal cache entry.
        /// </summary>
        IscsiEntity iscsiDesc = null;
        string cfgDestPath = "";

        CopyContext CopyCtx = null;

        /// <summary>
        /// Stores the context and manager, shares the context's log list, and creates the lists and
        /// the replacement map that later steps append to. dicSnapshots, vmConfig and cnet are
        /// created later, by DownloadConfig, InitVmConfig and ImportVM.
        /// </summary>
        public VmRestorerV5(RestoreContext context, HyperVManager mgr)
            : base(context, "RestoreIscsi", mgr)
        {
            Context = context;
            this.mgr = mgr;
            logs = context.Logs;
            diskHelper = new DiskHelper(mgr);
            // A fresh RestorePath replaces anything the caller set, so destination paths always
            // come from InitRestorePath during this run.
            Context.RestoreTo = new RestorePath();
            PathMappings = new List<PathMapping>();
            tempCopyFiles = new List<string>();
            AllChains = new List<DiskChain>();
            mappingLetters = new List<string>();
            configNewPaths = new List<string>();
            dicReplace  = new Dictionary<string, string>();
        }

        #region migrate

        public Tuple<int, string> Migrate(VmMachineInfo vm, HyperVManager srcMmanger)
        {
            return new Tuple<int, string>(0, "success");
        }

        public Tuple<int, string> MigrateSnapshot(VmMachineInfo vm)
        {
            return new Tuple<int, string>(0, "success");
        }
        #endregion

        /// <summary>
        /// Maps a lower-cased original disk file name to the new name chosen when a new VM id is
        /// generated. GetMappingDiskName translates forward and GetOriginDiskName backward. While
        /// the map is empty, both return names unchanged. In this class it is filled only by
        /// RenameDiskFileName, which runs only for a new id.
        /// </summary>
        Dictionary<string, string> dicDiskNames = new Dictionary<string, string>();

        /// <summary>
        /// Runs one restore from start to finish and returns a code and a message. On the main path
        /// it succeeds only after ExecuteImp has registered the VM. Cancellation is polled between
        /// steps, and each step returns its own error early. vm.TotalPercent rises from 3 to 99 as
        /// progress notices are sent.
        /// </summary>
        public Tuple<int, string> ImportVM(VmMachineInfo vm)
        {
            // The requested id is stored first so InitVmConfig can compare it with the id recorded
            // in cfg.txt and switch to the recorded one.
            Context.VMId = vm.VmID;
            logs.Add("==RestoreV5==newId?" + (Context.GenerateNewId ? "true" : "false") + ",isImport?" + (Context.IsImport ? "true" : "false"));

            // Every later share connection needs cnet, so it is created first and a failure
            // returns at once.
            try
            {
                cnet = new CNetConnectMgr();
            }catch(Exception ex)
            {
                logs.Add("create cnet failed:" + ex.Message);
                return WelbelorEnum.GetErrorCode(ErrCodes.NAS_CREATE_OBJECT_FAILED,"[Restore5] create cnet failed:" + ex.Message);

            }
            // Cancellation is only checked between steps. A copy that is already running sees the
            // task through its CopyContext.
            if (Context.CurrentTask.TaskStatus == (int)TaskStatus.Aborting)
            {
                logs.Add("Task has been cancelled.");
                return WelbelorEnum.GetErrorCode(ErrCodes.WELBELOR_COM_RESCURE_CANCLE, "");
            }
            // Read before any file is listed, then handed to GetVhdFiles. GetVhdFiles relies on it
            // holding the entries that DownloadHardDisk adds to Context.RestoreTo.RestoreFiles.
            var restoreFiles = Context.RestoreTo.RestoreFiles;
            vm.TotalPercent = 3;
            OnOperationNotice("Restore", "Import", "init path", vm.TotalPercent);

            // Passed to DestroyImp as its success flag. While it is false, ClearUp also deletes
            // the folders this task created, so a failure before the import rolls the destination
            // back.
            bool needRemove = false;
            var needStat = true;

            try
            {
                logs.Add($"cpu:{Context.CpuCores},ram:{Context.MemorySize}");
                // A non-zero first item ends the restore with the checker's own code and message,
                // before any share is touched.
                var checkRtn = CMMUtils.CheckHostResource(Context, logs);
                if (checkRtn.Item1 != 0)
                    return new Tuple<int, string>(checkRtn.Item1, checkRtn.Item2);
                needStat = checkRtn.Item3;

                //judge exist share.
                var baseRtn = GetFullBasePath(vm);
                // A failure to connect, map or mount the backup location ends the restore here.
                if (baseRtn.Item1 != (int)ErrCodes.WELBELOR_COM_SUCCESS)
                    return baseRtn;

                // At least one backup point is required, so a null or empty list fails with
                // NAS_BACKUP_NOT_FOUND.
                if (Context.BackupFileList == null || Context.BackupFileList.Count == 0)
                {
                    logs.Add("back file list: empty.");
                    return WelbelorEnum.GetErrorCode(ErrCodes.NAS_BACKUP_NOT_FOUND,"[Restore5] backup file list: empty.");
                }
                // Sorted oldest first by write time. InitVmConfig, InitRestorePath and
                // DownloadConfig take the last entry as the newest point, so this sort must come
                // before them.
                Context.BackupFileList = Context.BackupFileList.OrderBy(bf => bf.LastWriteTime).ToList();

                vm.TotalPercent = 4;
                OnOperationNotice("Restore", "Import", "init cfg", vm.TotalPercent);

                // Example of a generated name: "web" restored on 15 March at 14:30:05 becomes
                // "web-0315143005".
                if (Context.GenerateNewId && string.IsNullOrEmpty(Context.NewVMName))
                    Context.NewVMName = vm.Name + "-" + DateTime.Now.ToString("MMddHHmmss");

                // Fills vmConfig from the newest cfg.txt, or from the VM on the host when there is
                // no cfg.txt. It may change vm.VmID, Context.VMId, GenerateNewId, TargetFolderPath
                // and the switch name, and every later step reads these.
                InitVmConfig(vm);


                // A configuration recorded as converted is restored entirely by VmRestorerConvert.
                // Its progress events are forwarded, the rest of this method is skipped, and the
                // finally block still runs.
                if (vmConfig.ConvertVHD)
                {
                    logs.Add("Step to ConvertVHD");
                    var convert = new VmRestorerConvert(Context, mgr);
                    convert.vmConfig = vmConfig;
                    convert.OperationNotice += RestorerV5_OperationNotice;
                    var convertResult = convert.ImportVM(vm);

                    // After a conversion restore, cleanup treats a successful result as success,
                    // so the restored files are kept.
                    needRemove = convertResult.Item1 == (int)ErrCodes.WELBELOR_COM_SUCCESS;

                    return convertResult;
                }


                vm.TotalPercent = 5;
                OnOperationNotice("Restore", "Import", "begin download file", vm.TotalPercent);
                if (Context.CurrentTask.TaskStatus == (int)TaskStatus.Aborting)
                {
                    logs.Add("Task has been cancelled.");

                    return WelbelorEnum.GetErrorCode(ErrCodes.WELBELOR_COM_RESCURE_CANCLE, "");
                }
               

                logs.Add("back file list:" + string.Join(",", Context.BackupFileList.Select(f => f.Name).ToArray()));

                OnOperationNotice($"RestoreVM", $"MergeVHD", "Downloading backup file", 0);

                // DownloadFiles gathers sizes, prepares destination folders and shares, removes
                // the old VM for an in-place restore, copies disks and configuration, and merges
                // chains. The method itself describes the order.
                var result = DownloadFiles(Context, vm);

                if (result.Item1 != (int)ErrCodes.WELBELOR_COM_SUCCESS)
                {
                    var msg_error = "Restore failed. download backup file error！";
                    OnOperationNotice($"RestoreVM", $"MergeVHD", msg_error, -2);
                    return result;
                }

                if (Context.CurrentTask.TaskStatus == (int)TaskStatus.Aborting)
                {
                    logs.Add("Task has been cancelled.");

                    return WelbelorEnum.GetErrorCode(ErrCodes.WELBELOR_COM_RESCURE_CANCLE, "Task has been cancelled.");
                }

                OnOperationNotice($"RestoreVM", $"MergeVHD", "Preprocessing backup file", -2);
                // Builds Context.VhdFiles with backup dates from the restored files. A non-empty
                // message aborts with NAS_BACKUP_FILE_MISS.
                var get_result = GetVhdFiles(restoreFiles);
                if (!string.IsNullOrEmpty(get_result))
                {
                    OnOperationNotice($"RestoreVM", $"MergeVHD", get_result, -2);
                    return WelbelorEnum.GetErrorCode(ErrCodes.NAS_BACKUP_FILE_MISS,"[Restore5:GetVhdFile] set backup point datetime failed:" + get_result);
                }

                // ConfigFilePath is the config destination folder, then the VM id, then the
                // extension InitRestorePath chose, for example folder\id.vmcx. It replaces any
                // path set while copying the configuration.
                if (Context.RestoreTo.HardDiskDestPath.ToLower().StartsWith(@"C:\Users\Public\Documents\Hyper-V".ToLower()) || Context.RestoreTo.ConfigFileExtensionName == ".xml")
                    Context.ConfigFilePath = $@"{Context.RestoreTo.ConfigDestPath}\{vm.VmID}{Context.RestoreTo.ConfigFileExtensionName}";
                else
                    Context.ConfigFilePath = $@"{Context.RestoreTo.ConfigDestPath}\{vm.VmID}{Context.RestoreTo.ConfigFileExtensionName}";
                vm.TotalPercent++;
               
                OnOperationNotice($"RestoreVM", $"MergeVHD", $"Stat file size", vm.TotalPercent);

                // Relinks each restored snapshot to its restored parent. The result is an ErrCodes
                // value cast to int, 0 on success, and is turned back into an error tuple here.
                var chainRtn = ResetVHDChain();
                if (chainRtn != 0)
                    return WelbelorEnum.GetErrorCode((ErrCodes)chainRtn, "[Restore5:ResetVHDChain] reset disk chain failed.");
                // Relinks snapshots against the mapped parent names. Only when a new id is
                // generated does it also merge each relinked snapshot into its parent.
                var mergeResult = MergeSnapshot(vm, Context.GenerateNewId);

                if (mergeResult.Item1 != (int)ErrCodes.WELBELOR_COM_SUCCESS)
                    return mergeResult;

                vm.TotalPercent += 2;
                OnOperationNotice("RestoreVM", $"MergeVHD", "Reset disk chain", vm.TotalPercent);

                // Runs Import-VM or New-VM, followed by the disk, ACL and Secure Boot commands.
                var exeRtn = ExecuteImp(vm);
                if (exeRtn.Item1 != (int)ErrCodes.WELBELOR_COM_SUCCESS)
                    return exeRtn;
                // On this path needRemove becomes true only once ExecuteImp has succeeded, so the
                // created folders are kept from here on.
                needRemove = true;
                vm.TotalPercent = 99;
                OnOperationNotice($"RestoreVM", "Restore VM", "Restore VM success", vm.TotalPercent);
                // A cancel arriving after a successful import removes the VM that was just
                // created, so no partial VM is left behind.
                if (Context.CurrentTask.TaskStatus == (int)TaskStatus.Aborting && Context.IsImport)
                {
                    // This overload removes the VM registered by this restore. For a new id it
                    // targets NewVMName and NewVMID.
                    RemoveVirtualMachine(vm.Name, vm.VmID, Context.VhdFiles, Context.VhdDestinationPath);
                    logs.Add("Task has been cancelled.");

                    return WelbelorEnum.GetErrorCode(ErrCodes.WELBELOR_COM_RESCURE_CANCLE, "Task has been cancelled.");
                }

            }
            catch (Exception err)
            {
                // Any exception from the steps becomes NAS_CREATE_OBJECT_FAILED with its message,
                // for example a config xml missing from both folders or a failed directory read.
                // Cleanup in the finally block still runs.
                logs.Add("Restore failed:" + err.Message);
                OnOperationNotice($"RestoreVM", "Restore VM", "Restore failed:" + err.Message, -2);
                return WelbelorEnum.GetErrorCode(ErrCodes.NAS_CREATE_OBJECT_FAILED,"[Restore5:catch]Restore failed:" + err.Message);
            }
            finally
            {
                if (CopyCtx != null)
                    CopyCtx = null;
                // Runs on every exit path, including early returns and exceptions. Cleanup comes
                // before unmapping because ClearUp may still use mapped paths.
                DestroyImp(needRemove);
                UnmappingDrive();
            }
            return new Tuple<int, string>((int)ErrCodes.WELBELOR_COM_SUCCESS, "restore vm success");
        }

        /// <summary>
        /// Relays a nested restorer's progress event unchanged, so the caller sees the conversion
        /// progress as this restorer's own.
        /// </summary>
        private void RestorerV5_OperationNotice(object sender, ExportNoticeEvent e)
        {
            OnOperationNotice(e.Action, e.Step, e.Message, e.CompletePercent);
        }

        /// <summary>
        /// Releases every drive letter recorded in mappingLetters. A failure is logged and the loop
        /// continues, so one stuck letter does not leave the others mapped.
        /// </summary>
        private void UnmappingDrive()
        {
            if (mappingLetters == null)
                return;
            foreach (var d in mappingLetters)
            {
                // One mapping result may list several letters, for example "X,Y", so each entry is
                // split again.
                var str_array = d.Split(',');
                foreach (var l in str_array)
                    try
                    {
                        DriveHelper.Instance.UnmappingSubDrive(l,logs);
                    }
                    catch (Exception ex)
                    {
                        logs.Add($"unmapping drive:{l} failed:{ex.Message}");
                    }
            }
        }

        /// <summary>
        /// 获取完整的共享基本路径
        /// </summary>
        /// <param name="vm">目前包含了需要返回共享备份路径信息</param>
        /// <returns></returns>
        private Tuple<int, string> GetFullBasePath(VmMachineInfo vm)
        {
            // Turns Context.BackupFileFullFolder into a folder this process can read, then makes
            // it the StartPath of every backup point. NAS folders are connected as given, then in
            // short form. Local folders get the \\?\ prefix when that form is writable. iSCSI
            // targets are mounted. When path lengths are too long for plain paths, the folder is
            // mapped to a drive letter instead, with targetLength as the length budget.
            Context.BackupFileFullFolder = FormatPath(Context.BackupFileFullFolder);

            var useDiskLetter = false;

            StoreSharePath = Context.BackupFileFullFolder;

            // Besides this method, IsSupportLongPath decides in InitVmConfig, DownloadHardDisk,
            // LoadConfig, DownloadConfig and MergeVHD1 whether GetLongPath is applied.
            IsSupportLongPath = SupportLongPath(logs);
            logs.Add("longp:" + (IsSupportLongPath ? "true" : "false"));
            //检查长度.计算和最长路径的相差值,
            int targetLength = 256 - 110;
            // targetLength starts at 256 - 110 = 146. It is replaced by the longest measured path
            // minus the folder length, for example 300 - 90 = 210.
            if (Context.LocationType == BackupLocationType.NAS)
            {
                logs.Add(" conn to src.");
                try
                {
                    var ck_result = false;
                    // A folder longer than 248 characters is not tried directly. It goes straight
                    // to the short-path form.
                    if (Context.BackupFileFullFolder.Length <= 248)
                        ck_result = mgr.ConnectNetShare(cnet, Context.BackupFileFullFolder, sharePaths, Context.UserName, Context.Password, logs, false);

                    if (!ck_result)
                    {
                        //try short path.
                        var shortPath = DirHelper.GetShortPath(Context.BackupFileFullFolder, logs);
                        ck_result = mgr.ConnectNetShare(cnet, shortPath, sharePaths, Context.UserName, Context.Password, logs, false);
                        if (ck_result)
                        {
                            // Later NAS reconnects use the short form that worked. The long form
                            // can still only be read through a mapped letter.
                            StoreSharePath = shortPath;
                            useDiskLetter = true;
                        }
                    }

                    if (!ck_result)
                        return WelbelorEnum.GetErrorCode(ErrCodes.WELBELOR_COM_AUTH_FAIL_NAS,"[Restore5:GetFullBase] connect to nas failed:" + Context.BackupFileFullFolder);

                    // Without long-path support, the longest backup file decides whether a drive
                    // letter must replace the UNC prefix.
                    if (!useDiskLetter && !IsSupportLongPath)
                    {
                        // Lengths are measured only when the share connected in its full form and
                        // long paths are not supported.
                        int maxlong = GetMaxPathLength(Context);
                        if (maxlong == -1)
                        {
                            useDiskLetter = true;
                        }
                        else
                        {
                            if (maxlong > 248)
                            {
                                useDiskLetter = true;
                            }
                            targetLength = maxlong - Context.BackupFileFullFolder.Length;
                        }
                    }
                    else
                    {
                        // The else branch runs when a letter is already required or long paths are
                        // supported. In the second case, for example, \\server\share\dir becomes
                        // \\?\UNC\server\share\dir: Substring(2) drops the two leading
                        // backslashes.
                        logs.Add("add perfix");
                        //普通文件上是否支持完整路径文件名（约 260 个字符）
                        if (IsSupportLongPath)
                            Context.BackupFileFullFolder = @"\\?\UNC\" + Context.BackupFileFullFolder.Substring(2);
                    }
                }
                catch (Exception ex2)
                {
                    logs.Add("cnet:" + ex2.Message);
                    return WelbelorEnum.GetErrorCode(ErrCodes.WELBELOR_COM_AUTH_FAIL_NAS,"[Restore5:GetFullBase] Connect to nas ex:" + ex2.Message);
                }


            } else if (Context.LocationType == BackupLocationType.LOCAL)
            {
                const string SUPPORT_LONGPATH_PERFIX = @"\\?\";

                // For example, D:\Backups\vm becomes \\?\D:\Backups\vm.
                var t_longPath = SUPPORT_LONGPATH_PERFIX + Context.BackupFileFullFolder;
                // A probe folder "tt" is created and removed to show that the prefixed path is
                // reachable and writable. Only after that is the prefixed form kept.
                try
                {
                    //检查备份目录访问性
                    Directory.CreateDirectory(t_longPath + "\\tt");
                    Directory.Delete(t_longPath + "\\tt");
                    Context.BackupFileFullFolder = t_longPath;
                }
                catch
                {
                    // When the probe fails, a folder longer than 248 characters always needs a
                    // drive letter. A shorter one needs it only when a file path inside it is too
                    // long.
                    if (Context.BackupFileFullFolder.Length > 248)
                        useDiskLetter = true;
                    else
                    {
                        int maxlong = GetMaxPathLength(Context);
                        if (maxlong == -1)
                            useDiskLetter = true;
                        else
                        {
                            if (maxlong > 248)
                            {
                                useDiskLetter = true;
                            }
                            targetLength = maxlong - Context.BackupFileFullFolder.Length;
                        }
                    }
                }
            }else if(Context.LocationType == BackupLocationType.Iscsi)
            {
                logs.Add("t:is:" + Context.BackupFileFullFolder);
                // Connects and mounts the target named in the backup address. On success,
                // mountPoint holds the mount folder.
                var indRtn = LoadIscsiTarget(vm, "");
                if (indRtn.Item1 != 0)
                {
                    logs.Add("connect or mount iscsi failed:" + indRtn.Item2);
                    return indRtn;
                }
                // From here on, the mounted volume takes the place of the backup folder.
                Context.BackupFileFullFolder = mountPoint;
                // For iSCSI only the last, newest entry is kept. Its name is cleared because the
                // mount point itself is the backup folder.
                for (int i = Context.BackupFileList.Count - 2; i >= 0; i--)
                    Context.BackupFileList.RemoveAt(i);
                foreach (var bf in Context.BackupFileList)
                    bf.Name = "";
            }

            if (useDiskLetter)
            {
                // In the mapping result, Item3 becomes the new backup folder and Item4 lists the
                // letters that were used.
                logs.Add("need mapping d: " + Context.BackupFileFullFolder);
                //datasize 120
                var mappingRtn = DirHelper.GetMappingDirectory(Context.BackupFileFullFolder,
                    logs, targetLength, Context.UserName, Context.Password);
                // Letters are recorded before the result is checked, so a partial mapping is still
                // released by UnmappingDrive.
                if (!string.IsNullOrEmpty(mappingRtn.Item4))
                    mappingLetters.AddRange(mappingRtn.Item4.Split(','));
                if (mappingRtn.Item1 != (int)ErrCodes.WELBELOR_COM_SUCCESS)
                    return WelbelorEnum.GetErrorCode(ErrCodes.WELBELOR_COM_SMB_MAP_FAIL,"[Restore5:GetFullBase] mapping nas to letter failed:" + mappingRtn.Item2);
                // Every later path is built as StartPath plus the backup point name, so all points
                // must share this final folder form.
                Context.BackupFileFullFolder = mappingRtn.Item3;
            }
            //update dirname
            foreach (var backupFile in Context.BackupFileList)
                backupFile.StartPath = Context.BackupFileFullFolder;
            return new Tuple<int, string>((int)ErrCodes.WELBELOR_COM_SUCCESS, "success.");
        }

        /// <summary>
        /// Measures file path lengths on disk to decide whether a drive-letter mapping is needed.
        /// The Virtual Hard Disks, Virtual Machines and Snapshots folders of each backup point are
        /// checked, and missing or empty folders are skipped. Directory.GetFiles returns full
        /// paths, so the lengths include the backup folder.
        /// </summary>
        private int GetMaxPathLength(RestoreContext context)
        {
            int length = 0;
            string[] directories = new string[3]
            {
                "Virtual Hard Disks",
                "Virtual Machines",
                "Snapshots"
            };
            string filePath = "";
            // Returns the length of the longest file path across the three standard subfolders of
            // every backup point, or 0 when no file is found.
            foreach (var fileInfo in Context.BackupFileList)
            {
                string baseFolder = Context.BackupFileFullFolder + "\\" + fileInfo.Name;
                foreach (string dName in directories)
                {
                    string testPath = baseFolder + "\\" + dName;

                    // -1 tells the caller that a subfolder already exceeds 248 characters, so a
                    // drive-letter mapping is required.
                    if (testPath.Length > 248)
                    {
                        return -1;
                    }
                    if (!Directory.Exists(testPath))
                        continue;
                    var files = Directory.GetFiles(testPath);
                    if (files.Length == 0)
                        continue;
                    // For example, files of 180 and 210 characters raise length to 210, unless an
                    // earlier folder already held a longer path.
                    int len = files.Max(f => f.Length);
                    if (length < len)
                        length = len;
                    filePath = files.ToList().Find(fi => fi.Length == len);
                }
            }

            return length;
        }

        /// <summary>
        /// 重置vmxml
        /// </summary>
        /// <param name="cfgPath"></param>
        private void ResetVirtualSaveState(VmMachineInfo vm, string basePath, string snapPath, string cfgPath)
        {
            // For .xml configurations, finds the snapshot named in the VM xml as
            // parent_instance_id and deletes that snapshot's savedstate element, saving the file
            // in place. The VM xml is read from basePath\Virtual Machines, falling back to
            // cfgPath. The snapshot xml is read from basePath\Snapshots, falling back to snapPath.
            // A missing snapshot file leaves everything unchanged.
            logs.Add(" =>rest:" + cfgPath);
            if (!cfgPath.EndsWith("\\"))
                cfgPath += "\\";

            System.Xml.XmlDocument xml = new System.Xml.XmlDocument();
            string vmxmlPath = Path.Combine(basePath, "Virtual Machines", vm.VmID + ".xml");
            if (!File.Exists(vmxmlPath))
                vmxmlPath = Path.Combine(cfgPath, vm.VmID + ".xml");

            // Throws when the VM xml is in neither folder, and the exception reaches the catch in
            // ImportVM.
            xml.Load(vmxmlPath);
            string xpath = "//properties/parent_instance_id";
            var node = xml.SelectSingleNode(xpath);
            string virtualId = "";
            if (node != null)
                virtualId = node.InnerText;
            // An all-zero parent id means there is no parent snapshot, so no saved state needs
            // clearing.
            if (virtualId == "00000000-0000-0000-0000-000000000000")
                return;

            string sourcePath = Path.Combine(basePath, "Snapshots", virtualId + ".xml");
            if (!File.Exists(sourcePath))
            {
                sourcePath = Path.Combine(snapPath, virtualId + ".xml");
                if (!File.Exists(sourcePath))
                    return;
            }
            // The same XmlDocument is reused, and Load replaces the VM xml with the snapshot xml.
            xml.Load(sourcePath);

            xpath = "//savedstate";
            var node1 = xml.SelectSingleNode(xpath);
            if (node1 != null)
            {
                node1.InnerText = "";
                node1.RemoveAll();
                // Removing the savedstate node lets the snapshot import without a saved memory
                // image.
                node1.ParentNode.RemoveChild(node1);
            }
            xml.Save(sourcePath);
        }

        /// <summary>
        /// 销毁连接
        /// </summary>
        /// <param name="success"></param>
        private void DestroyImp(bool success)
        {
            // The iSCSI cache entry, mount and disk are released before ClearUp and share
            // disconnection, while mountPoint is still valid.
            if (!string.IsNullOrEmpty(mountPoint))
            {
                // The iSCSI volume is released only while its folder still exists. A step that
                // throws is logged and skips the remaining iSCSI steps, but the cleanup below
                // still runs.
                if (Directory.Exists(mountPoint))
                {
                    try
                    {
                        IscsiCache.RemoveCache(iscsiDesc.ServerIP, Convert.ToInt32(iscsiDesc.ServerPort), iscsiDesc.TargetIQN);
                        UnloadIscsiTarget(mountPoint);
                        Directory.Delete(mountPoint);
                        // Steps up to the per-task parent and deletes it only when it is the
                        // folder named after this task id.
                        mountPoint = mountPoint.Substring(0, mountPoint.LastIndexOf("\\"));
                        // For example, ...\res\42\vm_42 becomes ...\res\42. Directory.Delete
                        // without recursion throws on a non-empty folder, and the catch logs that.
                        if (mountPoint.EndsWith(string.Format(@"\{0}", Context.iTaskID)) && Directory.Exists(mountPoint))
                            Directory.Delete(mountPoint);
                    }
                    catch (Exception err)
                    {
                        logs.Add("unload iscsi failed:" + err.Message);
                    }

                }

            }


            // Deletes temporary files and, on failure, the task's created folders. Entries it
            // cannot delete stay in tempCopyFiles for the second attempt below.
            ClearUp(success);

            //退出时恢复资源
            try
            {
                // sharePaths collects the connections ConnectNetShare made during the run. All are
                // disconnected before the shares created by GetSharePath are handled.
                foreach (string c in sharePaths)
                    cnet.Disconnect(c);
                foreach (var pathMapping in PathMappings)
                {
                    if (string.IsNullOrEmpty(pathMapping.ShareName))
                    {
                        continue;

                    }
                    // Two-character names ending in "$", for example "C$", are built-in
                    // administrative shares. They are disconnected but never removed.
                    if (pathMapping.ShareName.EndsWith("$") && pathMapping.ShareName.Length == 2)
                        continue;
                    // Shares with generated names were created on the host by GetSharePath, so
                    // they are both disconnected and deleted.
                    mgr.DisconnectNetShare(cnet, pathMapping.ShareName);
                    mgr.RemoveNetShare(pathMapping.ShareName);
                }
            }
            catch (Exception err)
            {
                logs.Add("remove share failed." + err.Message);
            }

            //clear up temp file.
            if (tempCopyFiles.Count > 0)
                ClearUp(true);

            // Written last, so the log also includes the cleanup messages.
            LogManager.Instance.WriteInfos("importvm", logs);
        }


        /// <summary>
        /// 执行恢复vm
        /// </summary>
        /// <param name="vm"></param>
        /// <returns></returns>
        private Tuple<int, string> ExecuteImp(VmMachineInfo vm)
        {
            // Registers the restored VM and completes its setup. An original-id restore imports
            // the copied configuration. A new-id import creates the VM with New-VM on the system
            // disk. The command output must be the VM id as a Guid, or the VM must already be
            // registered. After that, disks, processor count, snapshot location, ACLs and Secure
            // Boot are set. Any other outcome fails with NAS_IMPORT_VM_FAILED.
            var restoreFiles = Context.RestoreTo.RestoreFiles;
            var psCommand = "";
            if (Context.CurrentTask.TaskStatus == (int)TaskStatus.Aborting)
            {
                logs.Add("Task has been cancelled.");
                return WelbelorEnum.GetErrorCode(ErrCodes.WELBELOR_COM_RESCURE_CANCLE, "Task has been cancelled.");
            }
            // Lowest controller number among the recorded disks. It is used only on the New-VM
            // path.
            int minNumber = 0;

            List<VmVHDisk> sortedDisks = new List<VmVHDisk>();
            string originFileName = "";
            bool needSort = false;
            if (!Context.IsImport || !Context.GenerateNewId)
            {
                //read xml
                sortedDisks = vmConfig.DiskInfos;
                // Without -Copy, Import-VM registers the VM from the configuration already copied
                // to ConfigFilePath.
                psCommand = "Import-VM  -Path " + QuotePs(Context.ConfigFilePath) + " ";
                logs.Add(psCommand);

                // The existence of the config file is only logged. The import runs whatever the
                // answer.
                var check_result = PSHelper.ExecuteCommand(Context.Connect, "Test-path -path " + QuotePs(Context.ConfigFilePath));
                logs.Add("check cfg result:" + check_result);
            }
            else
            {
                //new vmid 
                needSort = true;
                // Min throws on an empty DiskInfos, so a new-id restore needs at least one
                // recorded disk. Controller type is not compared, so IDE 0 and SCSI 0 disks
                // compete for the system-disk slot.
                minNumber = vmConfig.DiskInfos.Min(d => d.ControllerNumber);
                sortedDisks = vmConfig.DiskInfos.Where(d => d.ControllerNumber == minNumber).ToList().OrderBy(dl => dl.ControllerLocation).ToList();
                // The system disk is the lowest location on the lowest controller number. A
                // snapshot name "x_ID.avhdx" is cut back to its base "x.vhdx", because New-VM
                // needs the base disk.
                var ff = sortedDisks[0].Path.Substring(sortedDisks[0].Path.LastIndexOf("\\") + 1);
                if (ff.ToLower().EndsWith(".avhd")) ff = ff.Substring(0, ff.LastIndexOf("_")) + ".vhd";
                else if (ff.ToLower().EndsWith(".avhdx")) ff = ff.Substring(0, ff.LastIndexOf("_")) + ".vhdx";
                // With a new id, the base disk was renamed during copying, for example disk.vhdx
                // to web-0315143005.vhdx, so New-VM must use the renamed file.
                ff = GetMappingDiskName(ff);
                originFileName = ff;

                //guest os
                logs.Add("generation:" + vmConfig.Generation);
                var vhdPath = string.IsNullOrEmpty(Context.TargetFolderPath) ? @"C:\ProgramData\Microsoft\Windows\Hyper-V" :
                    Context.TargetFolderPath.EndsWith(":") ? Context.TargetFolderPath + "\\" : Context.TargetFolderPath;
                StringBuilder bf = new StringBuilder("");
               
                    // Only the system disk is given to New-VM. AttachOtherVHD attaches the
                    // remaining disks once the VM exists.
                    bf.Append( "New-VM -VHDPath " + QuotePs(Context.RestoreTo.HardDiskDestPath + "\\" + ff));
                    // Generation 0 marks a legacy machine, which is created as generation 1.
                    bf.Append($" -Generation {(vmConfig.Generation == 0 ? 1 : vmConfig.Generation)}");
                    bf.Append($" -MemoryStartupBytes {Context.MemorySize}");
                    bf.Append(" -Name " + QuotePs(Context.NewVMName));
                    if (!string.IsNullOrEmpty(vmConfig.SwitchName))
                        bf.Append(" -SwitchName " + QuotePs(vmConfig.SwitchName));

                    var host = mgr.GetVMHost();
                // CheckHyperVConfig receives the command builder and the host, so host-dependent
                // parameters can be appended before the command runs.
                CMMUtils.CheckHyperVConfig(host, Context,bf,logs);

                
                psCommand = bf.ToString();
            }

            vm.TotalPercent++;
            OnOperationNotice("RestoreVM", "Restore Vm", "Restoring VM", vm.TotalPercent);

          
            //can not set cpu and ram,use default value.

            var result = PSHelper.ExecuteCommandWithProcess(Context.Connect, psCommand, true);
            // The raw output is logged first. It is parsed below as the VM id.
            logs.Add(result);
            // Some hosts reject the -Generation parameter. When the output mentions it, the same
            // New-VM command is run again without it.
            if(needSort && result.IndexOf("Generation") >= 0 )
            {
                var di = $" -Generation {(vmConfig.Generation == 0 ? 1 : vmConfig.Generation)}";
                psCommand = psCommand.Replace(di, "");
                result = PSHelper.ExecuteCommandWithProcess(Context.Connect, psCommand, true);
            }

            bool ckPath = false;
            // A Compare-VM message means the configuration at its original place could not be
            // imported. The queued move commands run, then the import is retried from
            // firstConfigPath.
            if (!string.IsNullOrEmpty(result) && result.IndexOf("Compare-VM") >= 0 &&
                (!Context.IsImport || !Context.GenerateNewId) && configNewPaths.Count > 0)
            {
                logs.Add("move cfg to disk dir");
                foreach (var ps in configNewPaths)
                {
                    logs.Add(ps);
                    var rs = PSHelper.ExecuteCommandWithProcess(Context.Connect, ps);
                    if (!string.IsNullOrEmpty(rs))
                        logs.Add(rs);
                }
                //上次的路径不可正常使用
                psCommand = "Import-VM  -Path " + QuotePs(firstConfigPath + "\\" + vm.VmID + Context.RestoreTo.ConfigFileExtensionName) + " ";
                logs.Add(psCommand);
                result = PSHelper.ExecuteCommandWithProcess(Context.Connect, psCommand, true);
            }
            else
            {
                // This branch runs whenever the Compare-VM retry does not apply, so it also
                // follows a successful import. The lookups below only add a VM that is already on
                // the host.
                logs.Add("import error,test vm weather exist.");
                // Even after an import error, the host may already have registered the VM. This is
                // checked by id, then by name, one second apart.
                if (!Context.GenerateNewId)
                {
                    //检查虚拟机是否已经创建.
                    var vmInfo = mgr.GetVM(vm.VmID, true, null, false);
                    if (vmInfo == null)
                    {
                        System.Threading.Thread.Sleep(1000);
                        logs.Add(" get vm by id return null");
                        vmInfo = mgr.GetVM(vm.Name, false, logs, true);
                        if (vmInfo != null)
                        {
                            logs.Add(" get vm by name return OK.");
                            System.Threading.Thread.Sleep(1000);
                            vmInfo = mgr.GetVM(vm.VmID, true, logs, true);
                        }
                        ckPath = true;
                    }
                    if (vmInfo != null)
                    {
                        // An output that is not 36 characters did not come from a clean import.
                        // CheckSnapshot may then copy the snapshot files into the default folder,
                        // and the files listed in dicSnapshots are deleted afterwards, with delete
                        // errors ignored.
                        logs.Add("vm has been register auto.");
                        //应删除快照
                        if (result.Length != 36)
                        {
                            CheckSnapshot(vm.VmID, vm.Name);
                            if (clearSnapshot)
                            {
                                foreach (var fileName in dicSnapshots.Keys)
                                {
                                    try
                                    {
                                        File.Delete(fileName);
                                    }
                                    catch { }
                                }
                            }
                        }
                        // Replacing the output with the id lets the Guid check below succeed for a
                        // VM that registered despite the error.
                        result = vm.VmID.ToLower();
                    }
                }
            }

            bool isVMID = true;
            try
            {
                // Parsing the output as a Guid is the success test. A non-Guid result still counts
                // as success when the VM can be found by id.
                var max = new Guid(result);
            }
            catch
            {
                //检查复制文件重，是否有vmid,如果余互个文件拷贝也会造成tid改变。如果已经创建也认定
                isVMID = false;
                var vmInfo = mgr.GetVM(vm.VmID, true, null, false);
                if (vmInfo != null)
                {
                    ckPath = true;
                    result = vm.VmID;
                    isVMID = true;
                }
            }
            // Success needs a result that is not an "Error:" message, is exactly 36 characters and
            // has passed the Guid check.
            if (!result.StartsWith("Error:") && result.Length == 36 && isVMID)
            {
                //success.
                Context.NewVMID = result;
                // New-id restore: the processor count, the other disks and the snapshot location
                // are set on the VM named NewVMName.
                if (Context.GenerateNewId)
                {
                    logs.Add("New Vm success: New VMID:" + result);
                    //new vmid 
                    PSHelper.ExecuteCommand(Context.Connect, "Set-VMProcessor -VMName " + QuotePs(Context.NewVMName) + $" -Count {Context.CpuCores}");
                    //自动创建的vm会导致第二块硬盘没有加载.需要附加
                    AttachOtherVHD(vm, sortedDisks, originFileName);


                    // Snapshots of the new VM go to the folder returned by GetSnapshotPath. Any
                    // output is only logged.
                    var sn_result = PSHelper.ExecuteCommand(Context.Connect, "Set-VM -VMName " + QuotePs(Context.NewVMName) + " -SnapshotFileLocation " + QuotePs(Context.RestoreTo.GetSnapshotPath()));
                    if (!string.IsNullOrEmpty(sn_result))
                        logs.Add("set snapshot path failed:" + sn_result);
                }
                else
                {
                    // Original-id restore with merged disks. For a non-full backup, the first
                    // listed snapshot is removed and each disk in dicReplace is then swapped in.
                    if (vmConfig.MergeVHD)
                    {
                        //完整备份直接更换父磁盘后被动清理快照即可.
                        if (vmConfig.BackupType != "FULL")
                        {
                            List<SnapshotInfo> sk = mgr.GetVMSnapshotList(vm.Name, logs, vm.VmID);
                            if(sk.Count > 0)
                            {
                                //最新复制的镜像文件父磁盘是自身.删除快照后才能替换.
                                bool rm_result = mgr.RemoveSnapshots(vm.VmID, new string[] { sk[0].Name }, logs);
                                if (!rm_result)
                                    logs.Add("remove last sn failed.");
                                // Waits three seconds after removing the snapshot before the disk
                                // files are deleted and moved.
                                System.Threading.Thread.Sleep(3000);
                                foreach(var key in dicReplace.Keys)
                                {
                                    // Each key path gets up to 20 delete attempts one second
                                    // apart, and a missing file counts as deleted. The move below
                                    // runs even if every attempt failed, and its own failure is
                                    // only logged.
                                    logs.Add("res :" + key);
                                    //try repeat
                                    for (int i = 0; i < 20; i++)
                                    {
                                        try
                                        {
                                            if (File.Exists(key))
                                                File.Delete(key);
                                            break;
                                        }catch(Exception ex)
                                        {
                                            logs.Add("  rm tmp disk failed:" + ex.Message);
                                            System.Threading.Thread.Sleep(1000);
                                            if(i >= 19)
                                            {
                                                break;
                                            }
                                        }
                                    }
                                    try
                                    {
                                        // dicReplace maps each final path (key) to the real disk
                                        // copied under a temporary name (value).
                                        File.Move(dicReplace[key], key);
                                    }catch(Exception ex)
                                    {
                                        logs.Add("move truth disk failed:" + ex.Message);
                                    }
                                }
                            }
                        }
                       
                    }
                    else
                    {
                        //清理合并时不能在新增sn,第二块硬盘在合并处理过程中也未加入完毕
                        AttachOtherVHD(vm, sortedDisks, originFileName);
                        // Original-id restore without merged disks: the disks are attached first,
                        // then the loop below clears snapshots.
                        logs.Add("  clear sn");
                        int cnt = 0;
                        // Up to 20 passes, two seconds apart. The loop ends once no snapshot is
                        // left and no attached disk still has a snapshot-style name that differs
                        // from its base name.
                        while (true)
                        {
                            System.Threading.Thread.Sleep(2000);
                            // Passes after the first one run with the repeat flag set.
                            mgr.RemoveAllSnapshots(vm.Name, vm.VmID, logs, cnt > 0);
                            var sncs = mgr.GetVMSnapshotList(vm.Name, logs, vm.VmID);
                            if (sncs.Count == 0)
                            {
                                logs.Add("  sncnt 0");
                                var lcDisks = mgr.GetVMHardDrive(vm.Name, vm.VmID);
                                var isSn = false;
                                foreach(var l in lcDisks)
                                {
                                    var disk = GetFileLastName(l.Path);
                                    var fromDisk = GetAVHDXBaseName(disk);
                                    if (fromDisk != disk)
                                    {
                                        isSn = true;
                                        break;
                                    }
                                }
                                if (!isSn)
                                    break;
                            }
                            logs.Add("  clear:" + cnt);
                            cnt++;
                            if (cnt >= 20)
                            {
                                logs.Add("  clear sn failed.");
                                break;
                            }
                        }
                    }
                    System.Threading.Thread.Sleep(1000);
                    // Restores the snapshot location recorded in the configuration, on the VM
                    // found by its original name.
                    PSHelper.ExecuteCommand(Context.Connect, "Set-VM -VMName " + QuotePs(vm.Name) + " -SnapshotFileLocation " + QuotePs(vmConfig.SnapshotFileLocation));
                }
                // Grants each attached disk to the VM's account. Errors are logged and do not fail
                // the restore.
                SetAcls(Context.NewVMID, Context.NewVMName);

                // Secure Boot is turned off on every restored VM.
                PSHelper.ExecuteCommand(Context.Connect, $"$vm=get-vm -Id \"{Context.NewVMID}\";Set-VMFirmware -VM $vm -EnableSecureBoot Off");
            }

            else
            {
                // An "Error:" result, a result that is not 36 characters, or one that failed the
                // Guid check ends here with NAS_IMPORT_VM_FAILED and the raw output.
                OnOperationNotice("RestoreVM", "Restore VM", "Restore vm failed:" + result, -2);
                logs.Add("还原虚拟机:" + result);
                return WelbelorEnum.GetErrorCode(ErrCodes.NAS_IMPORT_VM_FAILED,"[Restore5:ExecuteImpEx] Failed to perform virtual machine import operation:" + result);
            }

            return new Tuple<int, string>(0, "attach vm success.");

        }

        /// <summary>
        /// Deals with a VM that registered without snapshot entries while its disks still point at
        /// snapshot files. The files recorded in dicSnapshots are copied into the default Hyper-V
        /// Snapshots folder. Nothing happens when the VM has no disks, already lists snapshots, or
        /// the default folder is missing.
        /// </summary>
        private void CheckSnapshot(string vmId, string vmName)
        {
            var drives = mgr.GetVMHardDrive(vmName, vmId, logs, false);
            if (drives == null || drives.Count == 0)
                return;
            var suncs = mgr.GetVMSnapshotList(vmName, logs, vmId);
            if (suncs.Count > 0)
                return;
            bool isSnapshot = false;
            foreach(var pt in drives)
            {
                var fromDisk = GetAVHDXBaseName(pt.Path);
                var disk = GetFileLastName(pt.Path);
                if(fromDisk != disk )
                {
                    // A base name shorter than the file name means the drive points at an "_id"
                    // snapshot file.
                    if(fromDisk.Length < disk.Length)
                    {
                        isSnapshot = true;
                        break;
                    }
                }
            }
            if (!isSnapshot)
                return;
            // Snapshot files are copied to the default Hyper-V folder only when the VM has no
            // snapshot entries but its disks still point at snapshot files. clearSnapshot marks
            // the copies for later deletion.
            var defPath = Path.Combine(@"C:\ProgramData\Microsoft\Windows\Hyper-V", "Snapshots");
            if (!Directory.Exists(defPath))
                return;
            foreach(var key in dicSnapshots.Keys)
            {
                if (!File.Exists(key))
                {
                    continue;
                }

                try
                {
                    var dst = defPath + "\\" + key.Substring(key.LastIndexOf("\\") + 1);
                    logs.Add("dst:" + dst);
                    // A file already in the default folder is not copied onto itself. File.Copy
                    // without overwrite throws when the target exists, and that is logged.
                    if (key.ToLower() != dst.ToLower())
                    {
                        File.Copy(key, dst);
                        clearSnapshot = true;
                    }
                }
                catch (Exception ex)
                {
                    logs.Add("cp sn file " + key + " to default dir failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Uses icacls to grant the VM's account full control on every attached disk, for example
        /// NT VIRTUAL MACHINE\id:(F). Empty output counts as success. Nothing is returned, and
        /// exceptions are logged.
        /// </summary>
        private void SetAcls(string vmId, string vmName)
        {
            logs.Add("set acl");
            try
            {
                var hds = mgr.GetVMHardDrive(vmName, vmId, logs);
                if (hds == null || hds.Count == 0)
                {
                    logs.Add("get hard disk count:0");
                    return;
                }

                foreach (var disk in hds)
                {
                    var psCom = "icacls " + QuotePs(disk.Path) + " /grant " + QuotePs("NT VIRTUAL MACHINE\\" + vmId + ":(F)");
                    var rsl = PSHelper.ExecuteCommand(Context.Connect, psCom);
                    if (!string.IsNullOrEmpty(rsl))
                        logs.Add(" acl=>" + rsl);
                    else logs.Add(" acl=>success");
                }
            }
            catch (Exception ex) { logs.Add(" acl=> ex:" + ex.Message); }
         
        }

        private void SetAcls(VmMachineInfo vm)
        {
            SetAcls(vm.VmID, vm.Name);
        }

        /// <summary>
        /// 附加其他磁盘
        /// </summary>
        /// <param name="vm"></param>
        /// <param name="disks"></param>
        /// <param name="systemDiskName"></param>
        private void AttachOtherVHD(VmMachineInfo vm, List<VmVHDisk> disks, string systemDiskName)
        {
            // Base disks other than the system disk, compared case-insensitively by file name.
            var baseRestoreFiles = Context.VhdFiles.Where(f => (f.IsBaseVhdFile || IsPrimaryDisk(f.VhdFile)) &&
                        f.VhdFile.ToLower() != systemDiskName.ToLower()).ToList();

            //排除快照前存在的其他disk 
            if (!Context.GenerateNewId)
            {
                //save exist disk
                var exists = PathMappings.Where(p => p.Path.ToLower() != Context.RestoreTo.HardDiskDestPath.ToLower() &&
                    p.Path.ToLower() != Context.ShareFolderPath.ToLower()).ToList();
                // For an original-id restore, only disks kept in folders other than the main disk
                // folder and the share folder are attached here. With no such folder, there is
                // nothing to attach.
                if (exists.Count == 0)
                    return;

                var removeFiles = new List<RestoreVhdInfo>();
                foreach(RestoreVhdInfo rfile in baseRestoreFiles)
                {
                    // A candidate is kept only when its original file name is listed among the
                    // disks of one of those folders.
                    var fileName = GetOriginDiskName(rfile.VhdFile.Substring(rfile.VhdFile.LastIndexOf("\\") + 1)).ToLower();
                    if (!exists.Any(ex => ex.Disks.Select(d => d.ToLower()).Contains(fileName)))
                        removeFiles.Add(rfile);
                }
                foreach (var frm in removeFiles)
                    baseRestoreFiles.Remove(frm);
            }

            // For each remaining base disk, the controller slot is taken from the disks passed in,
            // or else from the full recorded list. The restored path is built and
            // Add-VMHardDiskDrive attaches it. If that fails on SCSI, a missing controller is
            // added once and the attach is retried. insertDisks records each successful attach as
            // a type-and-number key with its location.
            var insertDisks = new List<Tuple<string, int>>();

            foreach (var file in baseRestoreFiles)
            {
                var baseFileName = file.VhdFile;
                if (baseFileName.IndexOf("\\") > 0)
                    baseFileName = baseFileName.Substring(baseFileName.LastIndexOf("\\") + 1);
                //avhdx

                var attachDisk = disks.Find(d => GetAVHDXBaseName(GetFileLastName(d.Path)).ToLower() == GetOriginDiskName(baseFileName).ToLower());


                if (attachDisk == null)
                {
                    if(vmConfig.DiskInfos != null)
                        attachDisk = vmConfig.DiskInfos.Find(d => GetAVHDXBaseName(GetFileLastName(d.Path)).ToLower() == GetOriginDiskName(baseFileName).ToLower());
                     if(attachDisk == null)
                    {
                        logs.Add(" attach disk '" + baseFileName + "' failed, not found origin info in cfg.");
                        // A disk without configuration details is skipped. The remaining disks
                        // are still attached.
                        continue;
                    }
                }

                //生成新的磁盘表
                var ctrDisks = disks.Where(d => d.ControllerType == attachDisk.ControllerType && d.ControllerNumber == attachDisk.ControllerNumber).ToList();
                // A new location is needed only when two recorded disks claim the same slot on one
                // controller.
                if (ctrDisks.Count > 1)
                {
                    //同类型同号码的disk.检查位置是否冲突
                    var exs = ctrDisks.Where(d => d.ControllerLocation == attachDisk.ControllerLocation).ToList();
                    // When two disks collide at location 0 on the same controller, this disk moves
                    // to the first free location from 1 to 99.
                    if (exs.Count > 1 && attachDisk.ControllerLocation == 0)
                    {
                        for (int i = 1; i < 100; i++)
                        {
                            var l = ctrDisks.Find(d => d.ControllerLocation == i);
                            if (l == null)
                            {
                                //系统盘
                                attachDisk.ControllerLocation = i;
                                break;
                            }
                        }
                    }
                }

                var fileName = attachDisk.Path;
                if (Context.GenerateNewId)
                {
                    //统一使用.vhd;.vhdx,不使用avhd
                    if (fileName.ToLower().EndsWith(".avhdx"))
                        fileName = attachDisk.Path.Substring(0, attachDisk.Path.LastIndexOf("_")) + ".vhdx";
                    else if (fileName.ToLower().EndsWith(".avhd"))
                        fileName = attachDisk.Path.Substring(0, attachDisk.Path.LastIndexOf("_")) + ".vhd";
                }
                // For example, with a new id, E:\old\data_AB12.avhdx becomes data.vhdx and then
                // its mapped name, such as web-0315143005-1.vhdx, in HardDiskDestPath. With the
                // original id, the mapped name stays in the recorded disk's own folder.
                fileName = GetMappingDiskName(GetFileLastName(fileName));

                if (Context.GenerateNewId)
                    fileName = Context.RestoreTo.HardDiskDestPath + "\\" + fileName;
                else
                    fileName = attachDisk.Path.Substring(0, attachDisk.Path.LastIndexOf("\\") + 1) + fileName;

                string ctype = attachDisk.ControllerType;
                // Generation 2 machines have no IDE controller, so IDE disks are attached to SCSI
                // instead.
                if (vmConfig.Generation == 2 && ctype.ToUpper() == "IDE")
                    ctype = "SCSI";


                // The VM was registered from its configuration, so any drive in the slot is
                // removed first. The output of the removal is not checked.
                if (!Context.GenerateNewId)
                {
                    //has been register.
                    var psRm = "Remove-VMHardDiskDrive";
                    StringBuilder sq = new StringBuilder(psRm);

                    sq.Append(" -VmName " + QuotePs(vm.Name));
                    sq.Append(" -ControllerType " + QuotePs(attachDisk.ControllerType));
                    sq.Append($" -ControllerNumber '{attachDisk.ControllerNumber}'");
                    sq.Append($" -ControllerLocation '{attachDisk.ControllerLocation}'");
                    var sr = PSHelper.ExecuteCommand(Context.Connect, sq.ToString());
                }
                //add disk
                var psCommand = "Add-VMHardDiskDrive";
                StringBuilder ss = new StringBuilder(psCommand);

                ss.Append(" -VmName " + QuotePs(Context.GenerateNewId ? Context.NewVMName : vm.Name));
                ss.Append(" -ControllerType " + QuotePs(ctype));
                ss.Append($" -ControllerNumber '{attachDisk.ControllerNumber}'");
                ss.Append($" -ControllerLocation '{attachDisk.ControllerLocation}'");
                ss.Append(" -Path " + QuotePs(fileName));
                
                // Empty output means the disk was attached.
                var result = PSHelper.ExecuteCommandWithProcess(Context.Connect, ss.ToString());
                if (string.IsNullOrEmpty(result))
                {
                    // Successful slots are recorded as "SCSI0" plus the location. These records
                    // prevent adding a controller twice.
                    insertDisks.Add(new Tuple<string, int>(string.Format("{0}{1}", ctype, attachDisk.ControllerNumber), attachDisk.ControllerLocation));
                    continue;
                }


                //如果scsi控制器已经被移除需重建.
                if (ctype == "SCSI")
                {
                    // A controller that already took a disk exists, so a failure there is not
                    // caused by a missing controller.
                    var sameExists = insertDisks.Exists(c => c.Item1 == string.Format("{0}{1}", ctype, attachDisk.ControllerNumber));

                    if (!sameExists)
                    {
                        var vmId = Context.GenerateNewId ? Context.NewVMID : vm.VmID;
                        var scts = PSHelper.ExecuteCommands<VmController>(Context.Connect, "Get-vm -ID \"" + vmId + "\" | Get-VMScsiController | select-object *");
                        // A SCSI controller is added only when the VM has no more controllers than
                        // the requested number.
                        if (scts.Succeeded && scts.Datas != null && scts.Datas.Count <= attachDisk.ControllerNumber)
                        {
                            result = PSHelper.ExecuteCommandWithProcess(Context.Connect, "Get-vm -ID \"" + vmId + "\" | Add-VMScsiController");
                            if (string.IsNullOrEmpty(result))
                            {
                                //insert
                                result = PSHelper.ExecuteCommandWithProcess(Context.Connect, ss.ToString());
                                if (!string.IsNullOrEmpty(result))
                                    logs.Add(" second failed->ddd scsi controller:" + result);
                                else
                                    insertDisks.Add(new Tuple<string, int>(string.Format("{0}{1}", ctype, attachDisk.ControllerNumber), attachDisk.ControllerLocation));
                            }
                            else//已经创建不成功
                            {
                                logs.Add(" add scsi controller failed:" + result);
                            }
                        }
                    }


                }

                // Logged for every disk that reaches this point, together with the last command
                // output.
                logs.Add(string.Format(" attach disk failed, diskName:'{0}', type{1},number:{2},loc:{3}, error:{4}", fileName, attachDisk.ControllerType, attachDisk.ControllerNumber, attachDisk.ControllerLocation, result));



            }


        }

        /// <summary>
        /// Relinks each restored snapshot disk, newest first, to its parent in the folder where it
        /// was restored, naming the parent by its mapped name. Files whose VHD info cannot be read
        /// are skipped. When remove is true, each relinked pair is merged, and the first merge that
        /// prints output ends the restore.
        /// </summary>
        private Tuple<int, string> MergeSnapshot(VmMachineInfo vm, bool remove)
        {
            var hardDisk = Context.VhdFiles.Where(f => f.IsBaseVhdFile || IsPrimaryDisk(f.VhdFile)).ToList();
            if (hardDisk.Count == 0)
            {
                OnOperationNotice($"RestoreVM", $"MergeVHD", "The base disk image file was not found", -2);
                return WelbelorEnum.GetErrorCode(ErrCodes.NAS_ARGUMENT_EXCEPTION,"[Restore5:Mergess] The base disk image file was not found in context.vhdFiles list.");
            }


            // Newest first, so each snapshot is re-parented before older ones.
            var files = Context.VhdFiles.OrderByDescending(f => f.BackupDate).ToList();

            List<Tuple<string, string>> Successed = new List<Tuple<string, string>>();

            foreach (var restoreVhdInfo in files)
            {
                //ccc ..snap,snap.avhdx
                if (restoreVhdInfo.IsBaseVhdFile || IsPrimaryDisk(restoreVhdInfo.VhdFile))
                    continue;

                // A snapshot's folder is found through its original name in PathMappings. An
                // unknown name gives an empty folder, and the VHD lookup then decides whether the
                // file is skipped.
                var originName = GetOriginDiskName(GetFileLastName(restoreVhdInfo.VhdFile));
                string baseVhdPath = GetFileMppingPath(originName);
                var fileResult = mgr.GetVhdInfo(baseVhdPath + "\\" + restoreVhdInfo.VhdFile);
                if (!fileResult.Succeeded || fileResult.Data == null)
                {
                    continue;
                }

                var snPath = fileResult.Data.Path;
                // snPath is the path the disk reports for itself. newParentPath is the parent's
                // mapped file name in the same folder as the snapshot.
                var newParentPath = baseVhdPath + "\\" + GetMappingDiskName(GetFileLastName(fileResult.Data.ParentPath));
                // Copied disks lose their original disk ids, so -IgnoreIdMismatch is needed to
                // relink the parent.
                var psCommand = "Set-VHD -Path " + QuotePs(snPath) + " -ParentPath " + QuotePs(newParentPath) + " -IgnoreIdMismatch";
                var psResult = PSHelper.ExecuteCommandWithProcess(Context.Connect, psCommand);

                Successed.Add(new Tuple<string, string>(snPath, newParentPath));
            }

            // Only with a new id are the relinked snapshots merged into their parents. A merge that
            // fails is queued for deletion and fails the restore.
            if (remove)
            {
                foreach (var vhd in Successed)
                {
                    // Merge-VHD folds the snapshot into its parent file.
                    var psCom = "Merge-VHD -Path " + QuotePs(vhd.Item1) + " -Destination " + QuotePs(vhd.Item2);
                    var psResult = PSHelper.ExecuteCommandWithProcess(Context.Connect, psCom);

                    if (!string.IsNullOrEmpty(psResult))
                    {
                        logs.Add("Warnning: Merge " + vhd.Item1 + " to " + vhd.Item2 + " failed: " + psResult);
                        tempCopyFiles.Add(vhd.Item1);
                        return WelbelorEnum.GetErrorCode(ErrCodes.ErrMergeVhdFailed, "[Restore5:Mergess] merge " + vhd.Item1 + " to " + vhd.Item2 + " failed: " + psResult);
                    }
                }
            }
            return new Tuple<int, string>(0, "success");
        }

        /// <summary>
        /// Loads the restore configuration from cfg.txt of the newest backup point. Without one, it
        /// builds a minimal configuration from the VM on the host. It also settles the VM id, the
        /// target folder for a new VM, the disk extensions and the virtual switch.
        /// </summary>
        private void InitVmConfig(VmMachineInfo vm)
        {
            // The newest backup point holds the cfg.txt used for the whole restore.
            var tfile = Context.BackupFileList[Context.BackupFileList.Count - 1];
            // For example, a point named p3 gives StartPath\p3\cfg.txt. BackupConfigPath is set
            // only when that file exists.
            var cfgFile = FormatPath(Path.Combine(tfile.StartPath, tfile.Name, "cfg.txt"));
            if (cfgFile.Length > 248 && IsSupportLongPath)
            {
                // Oldest first. Several methods read the last entry as the newest backup point and
                // take the configuration from it.
                cfgFile = GetLongPath(cfgFile, IsSupportLongPath, false);
            }

            if (File.Exists(cfgFile))
                Context.RestoreTo.BackupConfigPath = cfgFile;
            else
                logs.Add("cfg file not exist:" + cfgFile);


            if (!string.IsNullOrEmpty(Context.RestoreTo.BackupConfigPath))
            {
                var text = File.ReadAllText(Context.RestoreTo.BackupConfigPath);

                // cfg.txt holds a BackupVmConfig as JSON.
                var jRtn = JsonConvert.DeserializeObject<BackupVmConfig>(text);
                if (jRtn != null)
                {
                    vmConfig = jRtn;
                    // The VM id in cfg.txt wins over the requested one. ChangeVMID reports the
                    // switch as "old|new".
                    if (!string.IsNullOrEmpty(Context.VMId) && Context.VMId.ToLower() != jRtn.VMId.ToString().ToLower())
                    {
                        OnOperationNotice("ChangeVMID", "init", vm.VmID + "|" + jRtn.VMId.ToString(), vm.TotalPercent);
                        Context.VMId = vm.VmID = jRtn.VMId.ToString();
                    }
                    else if (string.IsNullOrEmpty(Context.VMId))
                        Context.VMId = vm.VmID = jRtn.VMId.ToString();
                    // For example, a first recorded disk at D:\VMs\web\Virtual Hard Disks\web.vhdx
                    // makes D:\VMs\web\Virtual Hard Disks the folder in which the new VM folder is
                    // created.
                    if (Context.GenerateNewId && string.IsNullOrEmpty(Context.TargetFolderPath))
                    {
                        if (jRtn.DiskInfos.Count > 0)
                            Context.TargetFolderPath = jRtn.DiskInfos[0].Path.Substring(0, jRtn.DiskInfos[0].Path.LastIndexOf("\\"));
                        else
                            Context.TargetFolderPath = mgr.GetVirtualMachineHardDiskPath(vm, logs);
                    }
                    // When no recorded disk has the current extensions, the extensions are reset
                    // to the .vhd set before names are matched.
                    if (!jRtn.DiskInfos.Exists(d => d.Path.ToLower().EndsWith(DiskExtension) || d.Path.ToLower().EndsWith(DiskSnapshotExtension)))
                    {
                        logs.Add(" rest disk extesion to vhd.");
                        ResetDiskExtension();
                    }
                }
            }
            if (vmConfig == null)
            {
                // Fallback when no cfg.txt could be read. Only generation, memory, processor count
                // and the two locations are copied from the existing VM.
                var vhdData = mgr.GetVM(vm.VmID, true, null, false);
                if (vhdData == null)
                {
                    // Without a config and without an existing VM, a new id cannot be generated.
                    // The restore falls back to restoring the original id.
                    Context.GenerateNewId = false;
                    return;
                }
                vmConfig = new BackupVmConfig();
                if (Context.GenerateNewId && string.IsNullOrEmpty(Context.TargetFolderPath))
                    Context.TargetFolderPath = mgr.GetVirtualMachineHardDiskPath(vm, logs);
                vmConfig.Generation = vhdData.Generation;
                vmConfig.MemoryStartup = vhdData.MemoryStartup;
                vmConfig.ProcessorCount = vhdData.ProcessorCount;
                vmConfig.ConfigurationLocation = vhdData.ConfigurationLocation;
                vmConfig.SnapshotFileLocation = vhdData.SnapshotFileLocation;
            }
            if (string.IsNullOrEmpty(vmConfig.SwitchName))
            {
                var switches = mgr.GetVMSwitch(logs);
                // An empty switch name falls back to the first host switch, or to no switch when
                // the host has none.
                vmConfig.SwitchName = switches == null || switches.Count == 0 ? "" : switches[0].Name;
            }
            else
            {
                if (Context.GenerateNewId)
                {
                    // Switches are read again for the new-VM check. A null list clears the switch,
                    // so New-VM runs without -SwitchName.
                    var switches = mgr.GetVMSwitch(logs);
                    if(switches != null)
                    {
                        // For a new VM, a recorded switch that the host does not have is replaced
                        // by the first available one.
                        var exSwt = switches.Find(s => s.Name.ToLower() == vmConfig.SwitchName.ToLower());
                        if (exSwt == null)
                            vmConfig.SwitchName = switches.Count == 0 ? "" : switches[0].Name;
                    }else
                        vmConfig.SwitchName = "";
                }
            }
        }

        /// <summary>
        /// 清除负责信息
        /// </summary>
        private void ClearUp(bool isSuccess)
        {
            // On failure, the folders created for this task are also scheduled for deletion. On
            // success they hold the restored VM.
            if(!isSuccess)
            {
                //success no remove new path
                tempCopyFiles.AddRange(Context.CurrentTask.CopyFiles);
            }
            // Empties configNewPaths and tries to delete every path in tempCopyFiles. UNC paths go
            // through the file system unless this is a new-id import. Everything else goes through
            // remote PowerShell, first with RD and then with a forced Remove-Item.
            configNewPaths.Clear();

            List<string> rmList = new List<string>();

            foreach (var file in tempCopyFiles)
            {
                logs.Add("clear file:" + file + " ");

                // Bare drive roots such as "D:" or "D:\" and the two default Hyper-V folders are
                // never deleted, even when listed.
                if (file.Length == 2 && file.EndsWith(":") || ( file.Length == 3 && file.EndsWith(":\\")))
                    continue;
                if (file == @"C:\ProgramData\Microsoft\Windows\Hyper-V" || file == @"C:\Users\Public\Documents\Hyper-V")
                    continue;
                try
                {
                    // UNC paths are deleted directly through the file system, except when
                    // importing with a new id. Everything else goes through the remote PowerShell
                    // session.
                    if (file.StartsWith(@"\\") && (!Context.IsImport || !Context.GenerateNewId) )
                    {
                        try
                        {
                            if (File.Exists(file))
                                File.Delete(file);
                            else if (Directory.Exists(file))
                                Directory.Delete(file, true);
                        }
                        catch (Exception) { }
                    }
                    else
                    {
                        // Empty output means the removal worked. Otherwise a forced Remove-Item is
                        // tried, and a path that still fails is kept in rmList.
                        var rm_result = PSHelper.ExecuteCommandWithProcess(Context.Connect, "RD " + QuotePs(file) + " -recurse");
                        if (!string.IsNullOrEmpty(rm_result))
                        {
                            rm_result = PSHelper.ExecuteCommandWithProcess(Context.Connect, "Remove-Item -Path " + QuotePs(file) + " -Recurse -Force");
                            if (!string.IsNullOrEmpty(rm_result))
                            {
                                rmList.Add(file);
                            }
                        }
                    }
                }
                catch (Exception err)
                {
                    logs.Add("clear up file failed:" + file + ", message:" + err.Message);
                }

            }
            // Only the entries that could not be removed stay in the list, so the second ClearUp
            // call in DestroyImp retries exactly those.
            tempCopyFiles.Clear();
            tempCopyFiles.AddRange(rmList);
        }

        /// <summary>
        /// Relinks snapshot disks to their restored parents after copying. For each base disk,
        /// files named after it with an underscore are treated as its snapshots, newest first. Each
        /// one gets its parent from the cfg.txt chains, or else from the file itself, and Set-VHD
        /// points it at that parent in the parent's restored folder. Returns 0 or an ErrCodes
        /// value.
        /// </summary>
        private int ResetVHDChain()
        {
            var hardDisk = Context.VhdFiles.Where(f => f.IsBaseVhdFile || IsPrimaryDisk(f.VhdFile)).ToList();
            if (hardDisk.Count == 0)
            {
                OnOperationNotice($"RestoreVM", $"MergeVHD", "The base disk image file was not found", -2);
                return (int)ErrCodes.NAS_ARGUMENT_EXCEPTION;
            }


            foreach (var restoreVhdInfo in hardDisk)
            {
                // For example, base data.vhdx gives the prefix data_, which matches
                // data_1A2B.avhdx. The base name must contain .vhd, or Substring gets a negative
                // length and throws.
                var baseFileName = restoreVhdInfo.VhdFile;
                if (baseFileName.IndexOf("\\") > 0)
                    baseFileName = baseFileName.Substring(baseFileName.LastIndexOf("\\") + 1);
                //ccc ..snap,snap.avhdx
                var snFiles = Context.VhdFiles.Where(vf => vf.VhdFile.StartsWith(baseFileName.Substring(0, baseFileName.ToLower().IndexOf(".vhd")) + "_"))
                    .ToList().OrderByDescending(f => f.BackupDate).ToList();

                int cnt = -1;
                foreach (var rf in snFiles)
                {
                    cnt++;
                    if (rf.VhdFile == restoreVhdInfo.VhdFile)
                        continue;
                    var fmFile = rf.VhdFile;
                    if (fmFile.IndexOf("\\") > 0)
                        fmFile = fmFile.Substring(fmFile.LastIndexOf("\\") + 1);

                    //get src from parent name from cfg.
                    var toFile = "";
                    // The parent recorded in cfg.txt takes precedence. The parent stored in the
                    // disk file is only a fallback.
                    foreach (var di in vmConfig.DiskChains)
                    {
                        if (GetFileLastName(di.Path).ToLower() == fmFile.ToLower())
                        {
                            toFile = GetMappingDiskName(GetFileLastName(di.ParentPath));
                            break;
                        }
                    }

                    // Snapshot and parent may sit in different folders, so each folder is looked
                    // up through its own original name.
                    var fileMpPath = GetFileMppingPath(GetOriginDiskName(fmFile));

                    if (string.IsNullOrEmpty(toFile))
                    {
                        // No chain entry names this file, so its parent is read from the disk
                        // itself. A file without a parent is left unchanged.
                        var fileResult = mgr.GetVhdInfo(fileMpPath + "\\" + fmFile);
                        if (!fileResult.Succeeded || fileResult.Data == null || string.IsNullOrEmpty(fileResult.Data.ParentPath))
                            continue;
                        toFile = GetMappingDiskName(GetFileLastName(fileResult.Data.ParentPath));
                    }

                    var toFileMpPath = GetFileMppingPath(GetOriginDiskName(toFile));

                    //vhdx的情况下因为复制不能产生完全一致的磁盘id，优化模式下的差异备份因为基磁盘是动态生成的，wid也是动态生成的，需要忽略id冲突问题.
                    var psCommand = "Set-VHD -Path " + QuotePs(fileMpPath + "\\" + fmFile) + " -ParentPath " + QuotePs(toFileMpPath + "\\" + toFile) + "  -IgnoreIdMismatch";
                    var psResult = PSHelper.ExecuteCommandWithProcess(Context.Connect, psCommand);

                    if (!string.IsNullOrEmpty(psResult))
                    {
                        //检查是否已经替换成功.
                        var psResult1 = mgr.GetVhdInfo(fileMpPath + "\\" + fmFile);
                        // Set-VHD may report an error even though the parent was changed. When the
                        // parent already matches, the disk is accepted.
                        if (psResult1.Succeeded && psResult1.Data.ParentPath.ToLower() == (toFileMpPath + "\\" + toFile).ToLower())
                        {
                            continue;
                        }

                        logs.Add("Reset disk chain failed，FromFile:" + fmFile + ", ToFile:" + toFile + ", Error:" + psResult);
                        OnOperationNotice($"RestoreVM", $"MergeVHD", "Reset disk chain failed，Error:" + psResult, -2);
                        return (int)ErrCodes.NAS_VHD_SET_FAIL;
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// 获取对应分享的路径
        /// </summary>
        /// <param name="srcPath"></param>
        /// <returns></returns>
        private Tuple<int, PathMapping> GetSharePath(string srcPath, bool useRootShare, bool isFile)
        {
            // Returns the PathMapping for a destination folder and creates it on first use. For a
            // remote host, a share is created or connected and SharePath is its network path. For
            // a local host, no share is made and SharePath is the folder itself. An existing
            // mapping is reused, records the file name, and retries the connection if the last
            // attempt failed.
            string path = srcPath;
            string filePath = "";
            if (isFile)
            {
                // For a file, the mapping key is its folder, and the file name is recorded as one
                // of that folder's disks.
                path = srcPath.Substring(0, srcPath.LastIndexOf(@"\"));
                filePath = GetFileLastName(srcPath);
            }
            PathMapping pathMapping = PathMappings.Find(p => p.Path.ToLower() == path.ToLower());

            if (pathMapping != null)
            {
                if (!pathMapping.Disks.Exists(d => d.ToLower() == filePath.ToLower()))
                    pathMapping.Disks.Add(filePath);
                if (!pathMapping.ConnectSucess)
                {
                    //try again connect to share.
                    int retryReversal = ConnectToShare(cnet, path, pathMapping.ShareName, logs, useRootShare);
                    if (retryReversal == 0)
                        pathMapping.ConnectSucess = true;
                }

                return new Tuple<int, PathMapping>((int)ErrCodes.WELBELOR_COM_SUCCESS, pathMapping);
            }

            // A share name unique per task and to the microsecond, for example
            // "AR_42_20240101_120000.123456".
            var shareName = string.Format("AR_{0}_{1}", Context.CurrentTask.TaskID, DateTime.Now.ToString("yyyyMMdd_HHmmss.ffffff"));
            var subPath = "";
            // A bare drive such as D: becomes D:\ and, like D:\, is reached through the drive's
            // administrative share.
            if (srcPath.EndsWith(":") && srcPath.Length == 2)
            {
                path += @"\";
                useRootShare = true;
            }
            if (srcPath.Length == 3 && srcPath.Substring(1) == @":\")
                useRootShare = true;
           
            // A root share uses the administrative drive share, for example "D$". Any path below
            // the root becomes the subpath.
            if (useRootShare)
            {
                // For example, D:\VMs\web gives share D$ and subpath VMs\web, so SharePath is the
                // full path of D$ followed by VMs\web.
                shareName = path.Substring(0, 1) + "$";
                subPath = path.Length > 3 ? path.Substring(3) : "";
            }

            bool successed = true;
            //分配本地目录不创建共享
            if (!mgr.IsLocal)
            {
                // On failure the code is returned with a null mapping and nothing is recorded, so
                // the next call for this folder tries again.
                int retryReversal = ConnectToShare(cnet, path, shareName, logs, useRootShare);

                if (retryReversal != (int)ErrCodes.WELBELOR_COM_SUCCESS)
                {
                    successed = false;
                    logs.Add(string.Format("Create share failed. ErrorCode:{0}", retryReversal));
                    return new Tuple<int, PathMapping>(retryReversal, null);
                }
            }
            else
            {
                //file.
                shareName = "";
            }

            pathMapping = new PathMapping
            {
                Path = path,
                ShareName = shareName,
                ConnectSucess = successed,
                SharePath = (mgr.IsLocal ? path : (string.IsNullOrEmpty(subPath) ? mgr.GetFullNetSharePath(shareName) : mgr.GetFullNetSharePath(shareName) + subPath))
            };
            if (isFile)
                pathMapping.Disks.Add(filePath);

            // Kept for reuse by later calls and for DestroyImp, which removes created shares.
            PathMappings.Add(pathMapping);

            return new Tuple<int, PathMapping>((int)ErrCodes.WELBELOR_COM_SUCCESS, pathMapping);
        }

        /// <summary>
        /// 统计备份文件总大小
        /// </summary>
        /// <returns></returns>
        private Tuple<int, string> StatTotalSize(VmMachineInfo vm)
        {
            // Adds the size of every backup point into Context.TotalSize, which the free-space
            // check and InitCopyContext read later. A missing or incomplete point ends the sum
            // with that point's error. As a side effect, StartPath is normalised to backslashes.
            logs.Add("begin stat total size..");
            Context.TotalSize = 0;

            //统计所有备份文件大小
            foreach (var tfile in Context.BackupFileList)
            {
                var testFolder = tfile.StartPath.Replace('/', System.IO.Path.DirectorySeparatorChar).Trim();
                logs.Add("  bf:" + testFolder);
                testFolder = FormatPath(testFolder);
                logs.Add(" total size.");
                var ckRtn = StatFileSize(testFolder + "\\" + tfile.Name, logs);
                if (ckRtn.Item1 != 0)
                    return ckRtn;
                //歸一化
                tfile.StartPath = testFolder;
            }

            return new Tuple<int, string>(0, "success");
        }

        /// <summary>
        /// At depth 0, checks that the Virtual Hard Disks and Virtual Machines folders of a backup
        /// point exist and are not empty, then recurses into those two and Snapshots. Files are
        /// counted only below depth 0. The results and exceptions of recursive calls are ignored,
        /// so a missing Snapshots folder does not fail the check.
        /// </summary>
        protected Tuple<int, string> StatFileSize(string parentDir, List<string> logs, int deep = 0)
        {
            var msg = "";
            if (!Directory.Exists(parentDir))
            {
                msg = "Base directory of backup not exist." + parentDir;
                logs.Add(msg);
                return new Tuple<int, string>((int)ErrCodes.NAS_BACKUP_FILE_MISS, msg);
            }
            //检查大小和合法性

            var files = Directory.GetFiles(parentDir);
            var dirs = Directory.GetDirectories(parentDir);
            // At depth 0 a point needs both top-level files and subfolders. The check fails if
            // either is empty.
            if (deep == 0)
            {
                //父级路径
                if (files.Length + dirs.Length == 0 || dirs.Length == 0 || files.Length == 0)
                {
                    msg = "The file or directory lose in backup directory:" + parentDir;
                    logs.Add(msg);
                    return new Tuple<int, string>((int)ErrCodes.NAS_BACKUP_FILE_MISS, msg);
                }
                // Files at the top level are not counted, only files inside the subfolders.
                files = new string[0];
                //检查3个文件夹是否齐全
                List<string> detailDirs = new List<string> {
                    Path.Combine(parentDir,"Virtual Hard Disks"),
                    Path.Combine(parentDir,"Virtual Machines")
                };
                foreach (string edir in detailDirs)
                {
                    var ckEx = false;
                    foreach (string fdir in dirs)
                    {
                        if (fdir.ToLower() == edir.ToLower())
                        {
                            ckEx = true;
                            break;

                        }
                    }
                    if (!ckEx)
                    {
                        msg = "the directory :" + edir + " not found.";
                        logs.Add(msg);
                        return new Tuple<int, string>((int)ErrCodes.NAS_BACKUP_FILE_MISS, msg);
                    }
                    else
                    {
                        if (Directory.GetFiles(edir).Length == 0)
                        {
                            msg = "backup file not found in backup directory:" + edir;
                            logs.Add(msg);
                            return new Tuple<int, string>((int)ErrCodes.NAS_BACKUP_FILE_MISS, msg);
                        }
                    }
                }
                detailDirs.Add(Path.Combine(parentDir, "Snapshots"));
                dirs = detailDirs.ToArray();
            }
            if (deep > 0)
            {
                foreach (string fi in files)
                {
                    FileInfo fif = new FileInfo(fi);
                    Context.TotalSize += fif.Length;
                    fif = null;
                }
            }
            foreach (string item in dirs)
            {
                try
                {
                    StatFileSize(item, logs, deep + 1);

                }
                catch
                { }
            }
            return new Tuple<int, string>(0, "success");
        }

        /// <summary>
        /// Builds the state shared by every copy in this restore: the total size, the task,
        /// long-path support, the progress share and, for a new id, the new VM name.
        /// </summary>
        private CopyContext InitCopyContext()
        {

            CopyContext copyContext = new CopyContext
            {
                TotalSize = Context.TotalSize,
                CopyPercent = 86,
                Success = true,
                CurrentTask = Context.CurrentTask
            };
            // Integer arithmetic. With TotalSize 8600 and CopyPercent 86, this gives
            // (8600/100)*100/86 = 100. Sizes below 100 bytes give 0, because the first division
            // truncates.
            copyContext.NoticeSize = (copyContext.TotalSize / 100) * 100 / copyContext.CopyPercent;
            if (Context.GenerateNewId)
                copyContext.NewVmName = Context.NewVMName;
            copyContext.SupportLongPath = IsSupportLongPath;
            return copyContext;
        }
        /// <summary>
        /// 下载备份文件
        /// </summary>
        /// <param name="Context"></param>
        /// <param name="vm"></param>
        /// <returns></returns>
        private Tuple<int, string> DownloadFiles(RestoreContext Context, VmMachineInfo vm)
        {

            // Copies what the restore needs, in this order: sizes, destination paths, the
            // destination share, and removal of the old VM for an in-place restore. Then come the
            // disk files and, for the original id, the snapshot and configuration files and
            // disk-name processing. Chain merging comes last, unless merging was recorded at
            // backup time. Each step returns its own error and stops the rest.
            OnOperationNotice($"RestoreVM", $"DownloadFile", "checkDirectroy", vm.TotalPercent);
            var sRtn = StatTotalSize(vm);
            if (sRtn.Item1 != 0)
                return sRtn;

            vm.TotalPercent = 6;
            OnOperationNotice("Restore", "Import", "downloading file", vm.TotalPercent);



            // Must follow StatTotalSize, because the new-VM branch checks free space against
            // Context.TotalSize.
            var rTo = InitRestorePath(Context, vm);
            if (rTo.Item1 != 0)
                return rTo;


            vm.FullExportPath = Context.ShareFolderPath;
            // The share for ShareFolderPath is created here, before any other mapping, so it is
            // PathMappings[0], which DownloadHardDisk uses for disks missing from the recorded
            // list.
            var srtn = GetSharePath(Context.ShareFolderPath, false, false);
            if (srtn.Item1 != 0)
                return new Tuple<int, string>(srtn.Item1, "[Restore5:downloadFile] connect to share path failed," + Context.ShareFolderPath);

            var destPath = srtn.Item2.SharePath;

            var cfgName = GetFileLastName(Context.RestoreTo.HardDiskDestPath);
            // When the share path equals the last folder name, no subfolder is appended.
            if (destPath == cfgName)
                cfgName = "";
            if (Context.CurrentTask.TaskStatus == (int)TaskStatus.Aborting)
            {
                logs.Add("Task has been cancelled.");
                return WelbelorEnum.GetErrorCode(ErrCodes.WELBELOR_COM_RESCURE_CANCLE,"");
            }

            vm.TotalPercent = 7;
            OnOperationNotice("Restore", "Import", "remove vm", vm.TotalPercent);
            // Restoring in place removes the existing VM before any file is copied.
            if (!Context.IsImport)
            {
                var removeVmResult = RemoveVirtualMachine(vm);
                if (removeVmResult.Item1 != (int)ErrCodes.WELBELOR_COM_SUCCESS)
                {
                    logs.Add(removeVmResult.Item2);
                    return removeVmResult;
                }
            }


            vm.TotalPercent = 8;
            OnOperationNotice("Restore", "Import", "copy file", vm.TotalPercent);
            logs.Add("begin copy file..");

            var copyContext = InitCopyContext();
            // For example, share path \\host\AR_42 with cfgName Virtual Hard Disks gives
            // \\host\AR_42\Virtual Hard Disks. An empty cfgName uses the share path itself.
            var hardDirectory = string.IsNullOrEmpty(cfgName) ? destPath : (destPath.EndsWith("\\") ? destPath + cfgName : destPath + "\\" + cfgName);

            #region 下载每个备份的虚拟硬盘
            var hdRtn = DownloadHardDisk(vm, copyContext, hardDirectory);
            if (hdRtn.Item1 != (int)ErrCodes.WELBELOR_COM_SUCCESS)
                return hdRtn;
            #endregion
            #region 下载快照和配置文件
            // A new-id VM is created by New-VM, so snapshot and configuration files are copied
            // only when the original id is kept.
            if (!Context.GenerateNewId)
            {
                var rtn = GetSharePath(Context.RestoreTo.SnapshotDestPath, false, false);
                if (rtn.Item1 != 0)
                    return new Tuple<int, string>(rtn.Item1, "[Restore5:downloadFile1] connect to ss share path failed:" + Context.RestoreTo.SnapshotDestPath);
                var snapPath = rtn.Item2.SharePath;

                var rtn1 = GetSharePath(Context.RestoreTo.ConfigDestPath, false, false);
                if (rtn1.Item1 != 0)
                    return new Tuple<int, string>(rtn1.Item1, "[Restore5:downloadFile2] connect to cfg share path failed:" + Context.RestoreTo.ConfigDestPath);
                var cfgPath = rtn1.Item2.SharePath;
                var cgRtn = DownloadConfig(vm, copyContext, destPath, snapPath, cfgPath);
                if (cgRtn.Item1 != 0)
                    return cgRtn;

                // Disk names are post-processed only when a conversion, id changes or a merge was
                // recorded. Chains are handed over highest Sort first.
                if (vmConfig.ConvertVHD || (vmConfig.ChangeIds != null && vmConfig.ChangeIds.Count > 0) ||
                     vmConfig.MergeVHD)
                {
                    string mp = destPath.EndsWith("\\") ? destPath + cfgName : destPath + "\\" + cfgName;
                    //处理硬盘名称
                    List<string> childs = new List<string>();
                    // ProcessDiskName receives the disk folder, the chain paths, dicReplace and
                    // tempCopyFiles. The swaps done later by ExecuteImp and the files removed by
                    // cleanup come from here.
                    childs.AddRange(vmConfig.DiskChains.OrderByDescending(o => o.Sort).Select(d => d.Path));
                    CMMUtils.ProcessDiskName(mp, childs, dicReplace, tempCopyFiles, vmConfig,
                        Context.Connect, this);

                }
            }
            #endregion
            #region merge chains
            if (!vmConfig.MergeVHD)
            {
                // iSCSI backups list their merge pairs at the mount root. Other locations list
                // them per backup point.
                if (Context.LocationType == BackupLocationType.Iscsi)
                {
                    var mgRtn = MergeVHD(Context.RestoreTo.HardDiskDestPath, vm);
                    if (mgRtn != (int)ErrCodes.WELBELOR_COM_SUCCESS)
                        return new Tuple<int, string>(mgRtn, "merge vhd failed.");
                }
                else
                {
                    var mgRtn = MergeVHD1(Context.RestoreTo.HardDiskDestPath, vm);
                    if (mgRtn != (int)ErrCodes.WELBELOR_COM_SUCCESS)
                        return new Tuple<int, string>(mgRtn, "merge vhd failed.");
                }
            }
            #endregion
            logs.Add("copy and merge vhd success.");
            vm.TotalPercent = vm.TotalPercent + 2;
            OnOperationNotice($"RestoreVM", "download", "MergeVhd", vm.TotalPercent);

            return new Tuple<int, string>((int)ErrCodes.WELBELOR_COM_SUCCESS, "success");
        }

        /// <summary>
        /// 初始化恢复路径
        /// </summary>
        /// <returns></returns>
        private Tuple<int, string> InitRestorePath(RestoreContext context, VmMachineInfo vm)
        {
            // Chooses the destination folders: new VM folders for an import or a new id, otherwise
            // the original VM's folders. The config extension defaults to .vmcx and becomes .xml
            // when the newest point holds an .xml file in Virtual Machines.
            var baseFile = Context.BackupFileList[Context.BackupFileList.Count - 1];

            if (Context.IsImport || Context.GenerateNewId)
            {
                #region createpath
                logs.Add("init res for new vm");

                var rt1 = InitRestorePathForNewVM(vm);
                if (rt1.Item1 != (int)ErrCodes.WELBELOR_COM_SUCCESS)
                    return rt1;


                Context.RestoreTo.ConfigFileExtensionName =".vmcx";// latest vesion is vmcx config
                #endregion
            }
            else
            {
                #region prepair
                logs.Add("init res for ori vm");
                InitRestorePathForOriVM(vm);

                logs.Add(" read cfg.");
                Context.RestoreTo.ConfigFileExtensionName = ".vmcx";// latest vesion is vmcx config
                #endregion
            }
            //检查xml配置
            var cfgFolder = Path.Combine(baseFile.StartPath, baseFile.Name);
            var checkDir = Path.Combine(baseFile.StartPath, baseFile.Name, "Virtual Machines");

            if (Directory.Exists(cfgFolder))
            {
                var subDirs = Directory.GetDirectories(cfgFolder);
                // Both branches pick the same folder.
                if (subDirs.Length != 0)
                    checkDir = Path.Combine(baseFile.StartPath, baseFile.Name, "Virtual Machines");
                logs.Add(" cfg path:" + checkDir);
            }
                

           
            if (Directory.Exists(checkDir))
            {
                var files = Directory.GetFiles(checkDir);

                // Any .xml file means an older configuration format, so .xml replaces the default
                // .vmcx.
                var fir = files.Where(f => f.ToLower().EndsWith(".xml")).FirstOrDefault();
                //cfg still is xml
                if (!string.IsNullOrEmpty(fir))
                    Context.RestoreTo.ConfigFileExtensionName = ".xml";
            }
            logs.Add(" init res complete.");


            // A bare drive such as "D:" becomes "D:\", so later combined paths stay absolute.
            if (Context.ShareFolderPath.EndsWith(":"))
                Context.ShareFolderPath += "\\";
            return new Tuple<int, string>((int)ErrCodes.WELBELOR_COM_SUCCESS, "success");
        }

        /// <summary>
        /// 初始化恢复路径信息
        /// </summary>
        private void InitRestorePathForOriVM(VmMachineInfo vm)
        {
            // Finds where the original VM lives: from the VM still on the host, else from cfg.txt,
            // else the Hyper-V default folders. The three destination folders are then created
            // with MD.
            var orVmInfo = mgr.GetVM(vm.VmID, true, null, false);
            if (orVmInfo != null)
            {
                Context.RestoreTo.ConfigDestPath = Path.Combine(orVmInfo.ConfigurationLocation, "Virtual Machines");
                Context.RestoreTo.SnapshotDestPath = Path.Combine(orVmInfo.SnapshotFileLocation, "Snapshots");
                var hardDrives = mgr.GetVMHardDrive(vm.Name, vm.VmID, logs, false);
                if (hardDrives == null || hardDrives.Count == 0)
                {

                    Context.RestoreTo.HardDiskDestPath = @"C:\Users\Public\Documents\Hyper-V\Virtual Hard Disks";
                    Context.ShareFolderPath = @"C:\Users\Public\Documents\Hyper-V";

                }
                else
                {
                    // The system disk is the lowest location on the lowest controller number. Its
                    // folder is the target for disks, and the parent of that folder is shared.
                    int minNumber = hardDrives.Min(d => d.ControllerNumber);
                    var systemDisks = hardDrives.Where(d => d.ControllerNumber == minNumber).ToList().OrderBy(dl => dl.ControllerLocation).ToList();
                    var hardDiskPath = systemDisks[0].Path.Substring(0, systemDisks[0].Path.LastIndexOf("\\"));
                    // For example, D:\VMs\web\Virtual Hard Disks gives the share folder
                    // D:\VMs\web. A disk folder with no backslash, such as D:, is shared as it is.
                    Context.RestoreTo.HardDiskDestPath = hardDiskPath;

                    //get root path with shared dir
                    if (hardDiskPath.IndexOf("\\") > 0)
                        Context.ShareFolderPath = hardDiskPath.Substring(0, hardDiskPath.LastIndexOf("\\"));
                    else
                        Context.ShareFolderPath = hardDiskPath;
                }
            }
            else
            {
                //获取原始配置文件内设置
                if (!string.IsNullOrEmpty(Context.RestoreTo.BackupConfigPath))
                {
                    var text = File.ReadAllText(Context.RestoreTo.BackupConfigPath);

                    var jRtn = JsonConvert.DeserializeObject<BackupVmConfig>(text);
                    if (jRtn != null)
                    {
                        Context.RestoreTo.ConfigDestPath = System.IO.Path.Combine(jRtn.ConfigurationLocation, "Virtual Machines");
                        Context.RestoreTo.SnapshotDestPath = Path.Combine(jRtn.SnapshotFileLocation, "Snapshots");
                        // Min throws on an empty DiskInfos, and the exception reaches the catch in
                        // ImportVM.
                        int minNumber = jRtn.DiskInfos.Min(d => d.ControllerNumber);
                        var systemDisks = jRtn.DiskInfos.Where(d => d.ControllerNumber == minNumber).ToList().OrderBy(dl => dl.ControllerLocation).ToList();
                        var hardDiskPath = systemDisks[0].Path.Substring(0, systemDisks[0].Path.LastIndexOf("\\"));
                        Context.RestoreTo.HardDiskDestPath = hardDiskPath;

                        //get root path with shared dir
                        if (hardDiskPath.IndexOf("\\") > 0)
                            Context.ShareFolderPath = hardDiskPath.Substring(0, hardDiskPath.LastIndexOf("\\"));
                        else
                            Context.ShareFolderPath = hardDiskPath;
                    }
                }
                if (string.IsNullOrEmpty(Context.RestoreTo.ConfigDestPath))
                {
                    //使用默认路径
                    Context.RestoreTo.ConfigDestPath = Path.Combine(@"C:\ProgramData\Microsoft\Windows\Hyper-V", "Virtual Machines");
                    Context.RestoreTo.SnapshotDestPath = Path.Combine(@"C:\ProgramData\Microsoft\Windows\Hyper-V", "Snapshots");
                    Context.RestoreTo.HardDiskDestPath = Path.Combine(@"C:\Users\Public\Documents\Hyper-V", "Virtual Hard Disks");

                    Context.ShareFolderPath = @"C:\Users\Public\Documents\Hyper-V";

                }
            }

            // MD prints nothing when it succeeds. Only folders created here are recorded in
            // CopyFiles for removal on failure.
            var msg = PSHelper.ExecuteCommandWithProcess(Context.Connect, "MD -path " + QuotePs(Context.RestoreTo.HardDiskDestPath));
            if (string.IsNullOrEmpty(msg))
                Context.CurrentTask.CopyFiles.Add(Context.RestoreTo.HardDiskDestPath);
            msg = PSHelper.ExecuteCommandWithProcess(Context.Connect, "MD -path " + QuotePs(Context.RestoreTo.ConfigDestPath));
            if (string.IsNullOrEmpty(msg))
                Context.CurrentTask.CopyFiles.Add(Context.RestoreTo.ConfigDestPath);
            msg = PSHelper.ExecuteCommandWithProcess(Context.Connect, "MD -path " + QuotePs(Context.RestoreTo.SnapshotDestPath));
            if (string.IsNullOrEmpty(msg))
                Context.CurrentTask.CopyFiles.Add(Context.RestoreTo.SnapshotDestPath);
        }

        /// <summary>
        /// Creates the folder for a new VM, named after NewVMName, under TargetFolderPath or under
        /// the folder CheckDiskSpace picks when no target is given. Virtual Hard Disks, Virtual
        /// Machines and Snapshots are created inside it. Free space is checked against
        /// Context.TotalSize first, and folders that MD created are recorded in CopyFiles.
        /// </summary>
        private Tuple<int, string> InitRestorePathForNewVM(VmMachineInfo vm)
        {
            //disk positon on same folder.
            if (!string.IsNullOrEmpty(Context.TargetFolderPath))
            {

                // Test-Path prints True or False. Null, an error or False means the folder must be
                // created and tested again.
                var pCommand = PSHelper.ExecuteCommand(Context.Connect, "Test-Path " + QuotePs(Context.TargetFolderPath));
                if (pCommand == null || pCommand.StartsWith("Error:") || pCommand.ToLower() == "false")
                {
                    PSHelper.ExecuteCommand(Context.Connect, "MD -path " + QuotePs(Context.TargetFolderPath));
                    pCommand = PSHelper.ExecuteCommand(Context.Connect, "Test-Path " + QuotePs(Context.TargetFolderPath));
                    if (pCommand == null || pCommand.StartsWith("Error:") || pCommand.ToLower() == "false")
                        return new Tuple<int, string>((int)ErrCodes.NAS_CREATE_FOLDER_FAILED,
                            "[restore5:initNewVmPath]special restore path '" + Context.TargetFolderPath + "' not exist:");
                }

                //validate disk space.
                int cRet = diskHelper.CheckDiskSpace(vm, Context.ScopeWin32, Context.TotalSize, logs, Context.TargetFolderPath.Substring(0, 1));
                if (cRet != (int)ErrCodes.WELBELOR_COM_SUCCESS)
                    return new Tuple<int, string>(cRet, $"[restore5:initNewVmPath] letter:{Context.TargetFolderPath} disk space not enough.need:{Context.TotalSize};");

                // For example, E:\VMs with new name web-0315143005 gives E:\VMs\web-0315143005.
                vm.ExportPath = FormatPath(Context.TargetFolderPath + "\\" + Context.NewVMName);

                pCommand = PSHelper.ExecuteCommandWithProcess(Context.Connect, "MD -path " + QuotePs(vm.ExportPath));
                if (string.IsNullOrEmpty(pCommand))
                    Context.CurrentTask.CopyFiles.Add(vm.ExportPath);
                Context.ShareFolderPath = vm.ExportPath;
            }
            else
            {
                var diskInfo = diskHelper.CheckDiskSpace(vm, Context.ScopeWin32, Context.TotalSize, logs);
                if (diskInfo != (int)ErrCodes.WELBELOR_COM_SUCCESS)
                    return new Tuple<int, string>(diskInfo, $"[restore5:initNewVmPath]No disk with sufficient remaining space was found.need:{Context.TotalSize}");
                // Without a target folder, CheckDiskSpace places the chosen folder in
                // vm.ExportPath.
                Context.TargetFolderPath = vm.ExportPath;
                vm.ExportPath = FormatPath(vm.ExportPath + "\\" + Context.NewVMName);
                var pCommand = PSHelper.ExecuteCommandWithProcess(Context.Connect, "MD -path " + QuotePs(vm.ExportPath));
                if (string.IsNullOrEmpty(pCommand))
                    Context.CurrentTask.CopyFiles.Add(vm.ExportPath);

                Context.ShareFolderPath = vm.ExportPath;
            }
            Context.RestoreTo.HardDiskDestPath = vm.ExportPath + "\\Virtual Hard Disks";
            Context.RestoreTo.ConfigDestPath = vm.ExportPath + "\\Virtual Machines";
            Context.RestoreTo.SnapshotDestPath = vm.ExportPath + "\\Snapshots";


            //When there is no information about the folder location, the folder is automatically created.

            var rt = PSHelper.ExecuteCommandWithProcess(Context.Connect, "MD -path " + QuotePs(Context.RestoreTo.HardDiskDestPath));

            if (string.IsNullOrEmpty(rt))
                Context.CurrentTask.CopyFiles.Add(Context.RestoreTo.HardDiskDestPath);

            rt = PSHelper.ExecuteCommandWithProcess(Context.Connect, "MD -path " + QuotePs(Context.RestoreTo.ConfigDestPath));
            if (string.IsNullOrEmpty(rt))
                Context.CurrentTask.CopyFiles.Add(Context.RestoreTo.ConfigDestPath);

            rt = PSHelper.ExecuteCommandWithProcess(Context.Connect, "MD -path " + QuotePs(Context.RestoreTo.SnapshotDestPath));
            if (string.IsNullOrEmpty(rt))
                Context.CurrentTask.CopyFiles.Add(Context.RestoreTo.SnapshotDestPath);

            return new Tuple<int, string>((int)ErrCodes.WELBELOR_COM_SUCCESS, "success");
        }

        /// <summary>
        /// 下载虚拟硬盘
        /// </summary>
        /// <returns></returns>
        private Tuple<int, string> DownloadHardDisk(VmMachineInfo vm, CopyContext copyContext, string destPath)
        {
            // Copies the disk files of every backup point, oldest first. Only files whose base
            // name matches a recorded disk are taken, and for a new id they are renamed. Each file
            // goes either to the folder its recorded disk used, reached through the drive root
            // share, or to the main disk folder. The first failed or cancelled copy ends the
            // method.
            logs.Add(" begin download hard disk.");
            string hardDirectory = FormatPath(destPath);

            dicDiskNames.Clear();

            var sourceFiles = new List<string>();

            foreach (var item in vmConfig.DiskInfos)
            {
                // The disk names to restore are the base names of every recorded disk. Files in a
                // backup point that do not match are ignored.
                var snapName = GetAVHDXBaseName(item.Path).ToLower();
                if (!sourceFiles.Contains(snapName))
                    sourceFiles.Add(snapName);
            }


            foreach (var backupFile in Context.BackupFileList)
            {
                // The NAS share is reconnected before each point and again before each copy.
                if (Context.LocationType == BackupLocationType.NAS)
                    mgr.ConnectNetShare(cnet, StoreSharePath, sharePaths, Context.UserName, Context.Password, logs, false);
                var baseDirectory = Path.Combine(backupFile.StartPath, backupFile.Name);
                // Appends this point's disk chains to AllChains for GetVhdFiles.
                LoadConfig(baseDirectory);
                // Every disk of this point takes the point's write time, not the file's.
                var lastModifyTime = backupFile.LastWriteTime;
                var directory = Path.Combine(baseDirectory, "Virtual Hard Disks");
                if (directory.EndsWith("\\"))
                    directory = directory.Substring(0, directory.Length - 1);
                directory = GetLongPath(directory, IsSupportLongPath, false);

                //取消预检查，备份时已经能确定需要备份磁盘，这里需要恢复的磁盘必须和备份任务中一致.
                var psResult = mgr.ListDirectory(directory, true, logs);
                List<PSFileInfo> backupFiles = new List<PSFileInfo>();
                // Base disks are listed before snapshots, so each base name is in dicDiskNames
                // before its snapshots are renamed.
                backupFiles.AddRange(psResult.Datas.Where(d => d.Name.ToLower().EndsWith(".vhd") || d.Name.ToLower().EndsWith(".vhdx")));
                backupFiles.AddRange(psResult.Datas.Where(d => d.Name.ToLower().EndsWith(".avhd") || d.Name.ToLower().EndsWith(".avhdx")));
                var mapFiles = new List<PSFileInfo>();
                // Files that belong to no recorded disk are skipped. Matching files are added to
                // RestoreFiles before any copy.
                foreach (var psFile in backupFiles)
                {
                    var fileName = GetFileLastName(psFile.Name);

                    var baseFileName = GetAVHDXBaseName(fileName).ToLower();
                    if (!sourceFiles.Contains(baseFileName))
                        continue;

                    psFile.LastWriteTime = lastModifyTime;

                    Context.RestoreTo.RestoreFiles.Add(psFile);

                    if (Context.GenerateNewId)
                    {
                        // Snapshots already renamed from an earlier backup point are left out of
                        // the copy.
                        if (!RenameDiskFileName(psFile))
                            mapFiles.Add(psFile);//从第2块开始使用记录文件.使用生成的ID.
                    }
                }
                //replace name
                copyContext.dicDiskMapping = dicDiskNames;
                // For a new id this list is empty, so every disk is copied into the main disk
                // folder.
                var diskInfos = GetBackupDiskInfos();
                foreach (var file in backupFiles)
                {
                    if (mapFiles.Contains(file))
                        continue;


                    var srcFileName = file.Name;

                    // For a new id, file.Name already holds the new name, and the reverse lookup
                    // recovers the name in the backup folder. The copy reads the original name and
                    // writes the new one.
                    var originName = GetOriginDiskName(file.Name);

                    // Three lookups from strict to loose: the same file name, then the base name
                    // of the recorded path against the original name, then base names on both
                    // sides.
                    var w_disk = diskInfos.Find(d => GetFileLastName(d.Path).ToLower() == originName.ToLower());
                    if( w_disk == null)
                        w_disk = diskInfos.Find(d => GetAVHDXBaseName(d.Path).ToLower() == originName.ToLower());
                    if (w_disk == null)
                        w_disk = diskInfos.Find(d => GetAVHDXBaseName(d.Path).ToLower() == GetAVHDXBaseName(originName).ToLower());
                    //支持恢复没有记录到磁盘表的磁盘。备份完成后磁盘名称变更造成遍历到disk信息中不存在。
                    if (w_disk == null)
                    {

                        // A disk missing from the recorded list is copied into the default disk
                        // folder and recorded under the first mapping's share.
                        var destRoot = Context.RestoreTo.HardDiskDestPath;
                        //prepair root path.
                        if (hardDirectory.StartsWith(@"\\"))
                        {
                            var cloneRoot = hardDirectory;
                            // Strips "\\", an optional "?\" and "UNC", then the server part,
                            // leaving the share-relative path to connect.
                            if(cloneRoot.StartsWith(@"\\"))
                            {
                                // For example, \\host\D$\x becomes D$\x.
                                cloneRoot = cloneRoot.Substring(2);
                                if(cloneRoot.StartsWith("?"))
                                    cloneRoot = cloneRoot.Substring(2);
                                if (cloneRoot.ToLower().StartsWith("unc"))
                                    cloneRoot = cloneRoot.Substring(3);
                                cloneRoot = cloneRoot.Substring(cloneRoot.Split(new char[] { '\\' })[0].Length + 1);
                            }

                            mgr.ConnectNetShare(cnet, cloneRoot, sharePaths,null,null, logs, true);
                        }
                        if (Context.LocationType == BackupLocationType.NAS)
                            mgr.ConnectNetShare(cnet, StoreSharePath, sharePaths, Context.UserName, Context.Password, logs, false);

                        logs.Add("cp file from：'" + directory + "\\" + originName + "',to:'" + hardDirectory + "\\" + srcFileName + "' ");
                        copyContext.Logs.Clear();
                        CopyFileV2(directory + "\\" + originName, hardDirectory + "\\" + srcFileName, vm, copyContext);
                        logs.AddRange(copyContext.Logs);



                        var ck = PathMappings.Find(p => p.Path.ToLower() == destRoot.ToLower());
                        if (ck != null)
                        {
                            ck.Disks.Add(originName);
                        }
                        else
                        {
                            // PathMappings[0] is the share that DownloadFiles created for
                            // ShareFolderPath, so such disks are recorded under it.
                            ck = new PathMapping() { Path = destRoot, ShareName = PathMappings[0].ShareName, SharePath = hardDirectory };
                            ck.Disks.Add(originName);
                            PathMappings.Add(ck);
                        }
                    }
                    else
                    {
                        //仍然分开恢复，不需要改变属性.
                        var restoreDestPath = w_disk.Path.Substring(0, w_disk.Path.LastIndexOf("\\"));
                       
                        var oriPath = restoreDestPath;
                        // Passing true shares the drive root of the recorded folder, and the
                        // file's original name is recorded in that mapping.
                        var restoreRs = GetSharePath(restoreDestPath + "\\" + originName, true, true);
                        try
                        {
                            if (!Directory.Exists(restoreRs.Item2.SharePath))
                                Directory.CreateDirectory(restoreRs.Item2.SharePath);
                        }catch(Exception ex)
                        {
                            return WelbelorEnum.GetErrorCode(ErrCodes.NAS_CREATE_FOLDER_FAILED,
                                "[Restore5:downloadHardDisk]create restore path failed:" + restoreRs.Item2.SharePath + "," + ex.Message);
                        }

                        if (Context.LocationType == BackupLocationType.NAS)
                            mgr.ConnectNetShare(cnet, StoreSharePath, sharePaths, Context.UserName, Context.Password, logs, false);

                        logs.Add("cp file from：'" + directory + "\\" + originName + "',to:'" + restoreRs.Item2.SharePath + "\\" + file.Name + "' ");
                        copyContext.Logs.Clear();
                        CopyFileV2(directory + "\\" + originName, restoreRs.Item2.SharePath + "\\" + file.Name, vm, copyContext);
                        logs.AddRange(copyContext.Logs);
                        //需在共享中
                         if(!Context.GenerateNewId && oriPath.ToLower() != Context.RestoreTo.HardDiskDestPath.ToLower())
                            {
                                //复制另一个文件到恢复路径下.并整理父级磁盘名称.
                                var tmp_dest = hardDirectory + "\\" + file.Name;
                                // For the original id with the disk outside the main disk folder,
                                // a template disk from the Init folder is copied into the main
                                // disk folder under the same name. It is relinked to the parent's
                                // name there and queued in tempCopyFiles for deletion.
                                var is_vhdx = file.Name.ToLower().EndsWith("vhdx");
                                var tmp_src = AppDomain.CurrentDomain.BaseDirectory + "\\Init\\" + (IsPrimaryDisk(file.Name) ? (is_vhdx ? "tmp.vhdx": "test.vhd") : (is_vhdx? "tmp_snapshot.avhdx":"test_snapshot.avhd"));
                                copyContext.Logs.Clear();
                                CopyFile(tmp_src, tmp_dest, vm, copyContext);

                                logs.AddRange(copyContext.Logs);
                                //set to .
                                var rsVhd = mgr.GetVhdInfo(restoreRs.Item2.SharePath +"\\"+file.Name);
                                if (rsVhd.Succeeded && rsVhd.Data != null && !string.IsNullOrEmpty(rsVhd.Data.ParentPath))
                                {
                                    // The template is relinked to the parent file name the
                                    // restored copy reports, placed inside the main disk folder.
                                    var exPath = hardDirectory+"\\"+GetFileLastName(rsVhd.Data.ParentPath);
                                    var tmp_cmmd = "Set-VHD -Path " + QuotePs(tmp_dest) + " -ParentPath " + QuotePs(exPath) + " -IgnoreIdMismatch";
                                    var pnRtn = PSHelper.ExecuteCommandWithProcess(Context.Connect, tmp_cmmd);
                                    if (!string.IsNullOrEmpty(pnRtn))
                                        logs.Add("merge temp:" + pnRtn);
                                }
                                tempCopyFiles.Add(tmp_dest);

                            }
                    }

                    //record
                    if (!copyContext.Success)
                    {
                        // Checked after each file, so the first failed or cancelled copy stops the
                        // loop. Cancel decides between the cancel code and NAS_COPY_FAIL.
                        logs.Add(copyContext.ErrorMessage ?? "Copy file failed");
                        if (copyContext.Cancel)
                            return WelbelorEnum.GetErrorCode(ErrCodes.WELBELOR_COM_RESCURE_CANCLE, "");
                        else
                            return WelbelorEnum.GetErrorCode(ErrCodes.NAS_COPY_FAIL,"[Restore5:DownloadHardDisk2]" + copyContext.ErrorMessage);
                    }
                }

            }

            return new Tuple<int, string>((int)ErrCodes.WELBELOR_COM_SUCCESS, "success.");
        }

        /// <summary>
        /// Adds to AllChains the chains from the first file in baseDir whose name ends in cfg.txt.
        /// A point without such a file adds nothing.
        /// </summary>
        private void LoadConfig(string baseDir)
        {
            //逐个加入磁盘
            baseDir = GetLongPath(baseDir, IsSupportLongPath, false);
            var cfgs = Directory.GetFiles(baseDir);
            foreach (var i in cfgs)
            {
                if (!i.EndsWith("cfg.txt"))
                    continue;
                var text = File.ReadAllText(GetLongPath(i,IsSupportLongPath,false));
                var jRtn = JsonConvert.DeserializeObject<BackupVmConfig>(text);
                AllChains.AddRange(jRtn.DiskChains);

                // Only the first cfg.txt in a backup point is read.
                break;
            }

        }

        /// <summary>
        /// Case-insensitive. Snapshot names such as x.avhdx do not match, because the character
        /// before vhdx is a, not a dot.
        /// </summary>
        private bool IsPrimaryDisk(string file)
        {
            file = file.ToLower();
            return file.EndsWith(".vhd") || file.EndsWith(".vhdx");
        }

        /// <summary>
        /// Wraps a value as a single-quoted PowerShell literal, so spaces, $ and backticks in paths
        /// and names are never expanded or split.
        /// </summary>
        private static string QuotePs(string value)
        {
            var sb = new StringBuilder("'");
            foreach (var ch in value ?? "")
            {
                // PowerShell treats the ASCII apostrophe and the typographic single quotes U+2018
                // to U+201B as single-quote delimiters inside a single-quoted string. Each one is
                // therefore doubled so it stays literal. For example, O'Brien becomes 'O''Brien'.
                // A null value becomes ''.
                if (ch == '\'' || ch == '\u2018' || ch == '\u2019' || ch == '\u201A' || ch == '\u201B')
                    sb.Append(ch);
                sb.Append(ch);
            }
            sb.Append('\'');
            return sb.ToString();
        }

        /// <summary>
        /// Gives a restored disk file its name under the new VM and records old to new in
        /// dicDiskNames. Snapshots look up their base disk's new name, so base files must be
        /// renamed first. Returns false only for a snapshot name already mapped from an earlier
        /// backup point.
        /// </summary>
        private bool RenameDiskFileName(PSFileInfo f)
        {
            //convert src name to new file name.
            //primary:vm-id
            //snapshot:vm-id-1_id.avhdx 
            string exts = f.Name.Substring(f.Name.LastIndexOf(".")).ToLower();

            if (exts == ".vhdx" || exts == ".vhd")
            {
                // The first base disk takes the bare new VM name, for example
                // "web-0315143005.vhdx". Each later one adds the current dictionary count, for
                // example "web-0315143005-1.vhdx".
                if (dicDiskNames.Count == 0)
                {
                    dicDiskNames.Add(f.Name.ToLower(), Context.NewVMName + exts);
                    f.Name = Context.NewVMName + exts;
                }
                else
                {
                    var name = string.Format("{0}-{1}{2}", Context.NewVMName, dicDiskNames.Count, exts);
                    dicDiskNames.Add(f.Name.ToLower(), name);
                    f.Name = name;
                }
            }
            else
            {
                //aa_idxx_id.avhdx //ccc_id_id.avhdx
                string orFilename = f.Name;
                string newName = f.Name;
                int i = f.Name.LastIndexOf("_");
                if (i > 0)
                {
                    orFilename = f.Name.Substring(0, i);
                    newName = f.Name.Substring(i);
                    //使用生成的ID
                    //已经将大小写不敏感处理,avhdx可以和avhd对应
                    string pk = orFilename.ToLower() + exts.Replace("a", "");
                    // For example, data_AB12.avhdx gives orFilename data, newName _AB12.avhdx and
                    // key data.vhdx. If that key maps to web-0315143005-1.vhdx, the snapshot
                    // becomes web-0315143005-1_AB12.avhdx.
                    if (dicDiskNames.ContainsKey(pk))

                        newName = dicDiskNames[pk].Substring(0, dicDiskNames[pk].LastIndexOf("."))+ newName;
                    else
                    {
                        // The base disk is not in the map, so the snapshot gets a numbered name
                        // and keeps its own "_suffix".
                        newName = string.Format("{0}-{1}{2}", Context.NewVMName, dicDiskNames.Count, newName);
                    }
                }
                else
                {
                    // Without an underscore, the whole name is kept after the new VM name and
                    // count, for example web-0315143005-2-snap.avhdx.
                    newName = string.Format("{0}-{1}-{2}", Context.NewVMName, dicDiskNames.Count, f.Name);
                }
                // A name seen a second time, from another backup point, keeps its first mapping.
                // The false return tells the caller to skip the duplicate copy.
                if (!dicDiskNames.ContainsKey(f.Name.ToLower()))
                {
                    dicDiskNames.Add(f.Name.ToLower(), newName);
                    f.Name = newName;
                }
                else
                    //第一次已经创建时不再需要记录为copyfile
                    return false;
            }
            return true;
        }
        /// <summary>
        /// With a new id, disk locations from the backup are not reused, so an empty list is
        /// returned.
        /// </summary>
        private List<VmVHDisk> GetBackupDiskInfos(string cfgFile = null)
        {
            // With cfgFile given, that file's disks are returned, or an empty list when the file
            // is missing. Without it, vmConfig.DiskInfos is returned.
            if (Context.GenerateNewId)
                return new List<VmVHDisk>();
            if(!string.IsNullOrEmpty(cfgFile))
            {
                if (!File.Exists(cfgFile))
                    return new List<VmVHDisk>();
                var text = File.ReadAllText(cfgFile);
                var jRtn = JsonConvert.DeserializeObject<BackupVmConfig>(text);
                return jRtn.DiskInfos;
            }
            return vmConfig.DiskInfos;
        }

        /// <summary>
        /// 下载配置文件
        /// </summary>
        /// <param name="vm"></param>
        /// <param name="copyContext"></param>
        /// <param name="destPath"></param>
        /// <param name="snapPath"></param>
        /// <param name="cfgPath"></param>
        /// <returns></returns>
        private Tuple<int, string> DownloadConfig(VmMachineInfo vm, CopyContext copyContext, string destPath, string snapPath, string cfgPath)
        {
            //看情况只需要读取第一个文件夹中的配置。使用第一个文件的信息

            var baseDirectory = Path.Combine(Context.BackupFileList[Context.BackupFileList.Count - 1].StartPath, Context.BackupFileList[Context.BackupFileList.Count - 1].Name);
            // Copies the Snapshots and Virtual Machines folders of the newest backup point to the
            // snapshot and configuration destinations. Before each folder, the destination drive's
            // administrative share is connected, or for a local host the NAS share. Copied
            // snapshot files are recorded in dicSnapshots, a blank runtime state file is added
            // when none was copied, and .xml configurations get their saved state cleared.
            baseDirectory = GetLongPath(baseDirectory, IsSupportLongPath, false);
            string msg = "";
            if (Context.LocationType == BackupLocationType.NAS)
                mgr.ConnectNetShare(cnet, StoreSharePath, sharePaths, Context.UserName, Context.Password, logs, false);

            if (!Directory.Exists(baseDirectory))
            {

                msg = " under path：" + Context.BackupFileFullFolder + "\\" + Context.BackupFileList[Context.BackupFileList.Count - 1].Name + " can not found directory releave vm。";
                logs.Add(" " + msg);
                return new Tuple<int, string>((int)ErrCodes.WELBELOR_COM_PATH_MISSING, msg);
            }


            string[] dirs = new string[] { "Snapshots", "Virtual Machines" };
            string[] destDirs = new string[] { snapPath, cfgPath };

            logs.Add("Copy cfg");
            dicSnapshots = new Dictionary<string, string>();

            for (int i = 0; i < dirs.Length; i++)
            {
                logs.Add(" begin copy " + dirs[i] + ".");
                var baseFolder = Path.Combine(baseDirectory, dirs[i]);
                string DestPath = FormatPath(destDirs[i]);
                if (!mgr.IsLocal)
                {
                    var sharePath = destPath;
                    if (destPath.StartsWith(@"\\"))
                    {
                        //去掉盘符
                        sharePath = destPath.Substring(2);
                        // Converts "\\host\D:\path" into "D$\path", the administrative share for
                        // the target drive.
                        var scs = sharePath.Split(new char[] { '\\' });
                        sharePath = sharePath.Substring(scs[0].Length);
                        if (sharePath.EndsWith("\\"))
                            sharePath = sharePath.Substring(0, sharePath.Length - 1);
                        if (sharePath.StartsWith("\\"))
                            sharePath = sharePath.Substring(1);
                        sharePath = sharePath.Replace(":", "$");
                    }

                    mgr.ConnectNetShare(cnet, sharePath, sharePaths, null,null,logs,true);
                }
                else
                {
                    logs.Add("distnation is local.");
                    if (Context.LocationType == BackupLocationType.NAS)
                        mgr.ConnectNetShare(cnet, StoreSharePath, sharePaths, Context.UserName, Context.Password, logs, false);
                }

                if (!Directory.Exists(DestPath))
                    Directory.CreateDirectory(DestPath);
                // Only a missing Snapshots folder is skipped. A missing Virtual Machines folder
                // makes GetFiles throw, which reaches the catch in ImportVM.
                if (!Directory.Exists(baseFolder))
                {
                    // A backup point may have no Snapshots folder.
                    if (dirs[i] == "Snapshots")
                        //snapshot is null
                        continue;
                }
                var di = Directory.GetFiles(baseFolder);
                foreach (var file in di)
                {
                    copyContext.Logs.Clear();
                    var fPath = DestPath + "\\" + GetFileLastName(file);
                    // Files keep their names at the destination.
                    CopyFile(file, fPath, vm, copyContext);
                    logs.AddRange(copyContext.Logs);

                    if (!copyContext.Success)
                    {
                        logs.Add(copyContext.ErrorMessage);
                        if (copyContext.Cancel)
                            return WelbelorEnum.GetErrorCode(ErrCodes.WELBELOR_COM_RESCURE_CANCLE, copyContext.ErrorMessage);
                        else
                            return WelbelorEnum.GetErrorCode(ErrCodes.NAS_COPY_FAIL,"[Restore5] download config to destination directory failed:" + copyContext.ErrorMessage);
                    }
                    else if (dirs[i] == "Snapshots")
                    {
                        // The copied snapshot files are recorded so they can later be moved or
                        // deleted.
                        dicSnapshots.Add(fPath, "File");
                    }

                }

                if (dirs[i] == "Virtual Machines")
                {
                    var runtime = false;
                    foreach (var f in di)
                    {
                        if (f.ToLower().EndsWith(".vmrs"))
                        {
                            runtime = true;
                            break;
                        }
                    }
                    // Without a runtime state file, a blank .vmrs named after the VM id is copied
                    // in from the Init folder when one exists.
                    if (!runtime)
                    {
                        //复制一个空白的运行状态包
                        try
                        {
                            // The blank file comes from init\tmp.vmrs under the program folder and
                            // is named after the VM id. A missing template is skipped, and a copy
                            // error is logged.
                            var srcrun = AppDomain.CurrentDomain.BaseDirectory + "init\\tmp.vmrs";
                            var dstrun = DestPath + $"\\{vm.VmID}.vmrs";
                            if (File.Exists(srcrun))
                                File.Copy(srcrun, dstrun);
                        }
                        catch (Exception ex)
                        {
                            logs.Add("cp tmp vmrs to dest failed:" + ex.Message);
                        }
                    }
                }

            }

            // Saved state is cleared only for the older .xml configuration format.
            logs.Add("check xml cfg");
            if (Context.RestoreTo.ConfigFileExtensionName == ".xml")
                ResetVirtualSaveState(vm, destPath, snapPath, cfgPath);

            //使用了文件夹后刷新配置文件路径
            if (!Context.RestoreTo.HardDiskDestPath.ToLower().StartsWith(@"C:\Users\Public\Documents\Hyper-V".ToLower()))
            {
                // Outside the default public folder, .xml configurations are imported from
                // ConfigDestPath\id.xml.
                logs.Add("move cfg to ori path...:" + Context.RestoreTo.ConfigDestPath);
                if (Context.RestoreTo.ConfigFileExtensionName.ToLower() == ".xml")
                {
                    Context.ConfigFilePath = Context.RestoreTo.ConfigDestPath + "\\" + vm.VmID + ".xml";
                    logs.Add("configPath:" + Context.ConfigFilePath);
                }
            }

            return new Tuple<int, string>((int)ErrCodes.WELBELOR_COM_SUCCESS, "success");

        }

        /// <summary>
        /// Merges the chains of an iSCSI backup. merge.txt at the mount root lists names, and each
        /// name N has a file N.txt of from,to lines. The lines are ordered by SortMergeFile, split
        /// on carriage returns, deduplicated and merged one by one. The first failing merge returns
        /// its code.
        /// </summary>
        private int MergeVHD(string sourcePath, VmMachineInfo virtualMachine)
        {
            List<MergeSort> mergePaths = new List<MergeSort>();
            string testMerge = mountPoint + "\\merge.txt";
            if (!File.Exists(testMerge))
                return 0;

            List<string> mergeList = File.ReadAllLines(testMerge).ToList();
            // A trailing empty line in merge.txt is dropped.
            if (string.IsNullOrEmpty(mergeList[mergeList.Count - 1]))
                mergeList.RemoveAt(mergeList.Count - 1);

            for (int cnt = 0; cnt < mergeList.Count; cnt++)
            {
                //最后一块硬盘是基础磁盘。跳过
                if (!vmConfig.ConvertVHD && cnt == mergeList.Count - 1 &&
                    !Context.GenerateNewId)
                    continue;
                string mergeFile = mountPoint + "\\" + mergeList[cnt] + ".txt";
                if (!File.Exists(mergeFile))
                    continue;

                List<string> fileDatas = File.ReadAllLines(mergeFile).ToList();

                var sortDatas = SortMergeFile(fileDatas.ToArray());
                var dats = sortDatas.Split(new char[] { '\r' });

                foreach (string dat in dats)
                {
                    if (string.IsNullOrEmpty(dat))
                        continue;
                    // For example, data_B.avhdx,data_A.avhdx merges data_B.avhdx into
                    // data_A.avhdx. A line with one value, or with an empty second value, is
                    // skipped.
                    var ds = dat.Trim().Split(new char[] { ',' });
                    if (ds.Length < 2)
                        continue;
                    if (string.IsNullOrEmpty(ds[1]))
                        continue;

                    // Each from/to pair is merged only once, even when several backup points list
                    // it.
                    var exists = mergePaths.Find(m => m.From == ds[0].Trim().ToLower() && m.To == ds[1].Trim().ToLower());
                    if (exists != null)
                        continue;

                    var merge = new MergeSort();
                    merge.From = ds[0].Trim().ToLower();
                    merge.To = ds[1].Trim().ToLower();
                    mergePaths.Add(merge);
                    var m_md = MergeVHD(ds, sourcePath, virtualMachine.Name);
                    if (m_md != (int)ErrCodes.WELBELOR_COM_SUCCESS)
                        return m_md;
                }

            }

            return (int)ErrCodes.WELBELOR_COM_SUCCESS;

        }

        /// <summary>
        /// Merges the pairs listed in the merge.txt of each backup point, oldest first, with the
        /// same line handling and deduplication as MergeVHD.
        /// </summary>
        private int MergeVHD1(string sourcePath, VmMachineInfo vm)
        {
            List<MergeSort> mergePaths = new List<MergeSort>();

            var indx = Context.BackupFileList.Count - 1;
            // The last backup point is never read, because the loop stops before its index.
            for (int cnt = 0; cnt < indx; cnt++)
            {
                //只处理增量
                //最后一块硬盘是基础磁盘。跳过
                if (!vmConfig.ConvertVHD && cnt == Context.BackupFileList.Count - 1 &&
                    !Context.GenerateNewId)
                    continue;

                var tfile = Context.BackupFileList[cnt];
                var mergeFile = Path.Combine(tfile.StartPath, tfile.Name, "merge.txt");
                mergeFile = GetLongPath(mergeFile, IsSupportLongPath, false);
                if (!File.Exists(mergeFile))
                    continue;

                var fileDatas = File.ReadAllLines(mergeFile);
                var sortDatas = SortMergeFile(fileDatas);
                var dats = sortDatas.Split(new char[] { '\r' });
                var dataSets = new List<string>();
                foreach (var v in dats)
                {
                    if (string.IsNullOrEmpty(v) || string.IsNullOrEmpty(v.Trim()))
                        continue;
                    dataSets.Add(v);
                }

                foreach (string dat in dataSets)
                {
                    var ds = dat.Trim().Split(new char[] { ',' });
                    if (ds.Length <= 1)
                        continue;
                    if (string.IsNullOrEmpty(ds[1]))
                        continue;

                    var exists = mergePaths.Find(m => m.From == ds[0].Trim().ToLower() && m.To == ds[1].Trim().ToLower());
                    if (exists != null)
                        continue;

                    var merge = new MergeSort();
                    merge.From = ds[0].Trim().ToLower();
                    merge.To = ds[1].Trim().ToLower();
                    mergePaths.Add(merge);
                    var m_md = MergeVHD(ds, sourcePath, vm.Name);
                    if (m_md != (int)ErrCodes.WELBELOR_COM_SUCCESS)
                        return m_md;

                }
            }

            return (int)ErrCodes.WELBELOR_COM_SUCCESS;

        }

        /// <summary>
        /// 合并虚拟硬盘
        /// </summary>
        /// <param name="cs">源磁盘和目标磁盘</param>
        /// <returns></returns>
        private int MergeVHD(string[] cs, string sourcePath, string oriVmName)
        {
            // Merges one from,to pair in the folder of the source disk. The source is first
            // relinked to the destination. If the merge fails, a source that has vanished counts
            // as merged; otherwise it is relinked and merged once more. Each successful merge
            // removes the source from RestoreFiles.
            logs.Add("begin merge vhd.");

            //在src文件夹中进行合并.
            string srcPath = GetFileMppingPath(cs[0]);

            // A source not found in PathMappings, or an empty destination, is logged and returns
            // 0, so nothing is merged.
            if (string.IsNullOrEmpty(srcPath))
            {
                logs.Add("mergeVHD:src Path is null.");
                return 0;
            }

            if (string.IsNullOrEmpty(cs[1]))
            {
                logs.Add("MergeVHD:dest argument is null.");
                return 0;
            }

            var directroy = srcPath;
            // Source and destination are resolved in the folder that holds the source disk, using
            // the renamed file names.
            var src = directroy + "\\" + GetMappingDiskName(cs[0]);
            // Both names are resolved through dicDiskNames, so with a new id the renamed files are
            // merged.
            var dest = directroy + "\\" + GetMappingDiskName(cs[1]);
            string psCommand = "Merge-VHD -Path " + QuotePs(src) + " -Destination " + QuotePs(dest);

            logs.Add(" ");
            logs.Add(" merge " + cs[0] + ", " + cs[1]);
            logs.Add("---------------------");
            logs.Add(" merge " + src + ", " + dest);

            var tpSource = mgr.GetVhdInfo(src);
            if (tpSource.Succeeded && tpSource.Data != null && !string.IsNullOrEmpty(tpSource.Data.ParentPath))
            {
                logs.Add(" set vhd 1.");
                // Relinks to the intended parent before merging. When the plain form fails,
                // -IgnoreIdMismatch is tried.
                var ck_command = "Set-VHD -path " + QuotePs(src) + " -ParentPath " + QuotePs(dest);
                var ck_result = PSHelper.ExecuteCommandWithProcess(Context.Connect, ck_command);
                if (!string.IsNullOrEmpty(ck_result))
                {
                    logs.Add(" ->set vhd 1 failed:" + ck_result);
                    logs.Add(" ->set vhd 2.");
                    ck_result = PSHelper.ExecuteCommandWithProcess(Context.Connect, ck_command+" -IgnoreIdMismatch");
                    logs.Add(" ->set vhd 2 failed:" + ck_result);
                }
            }

            logs.Add("  ->begin merge vhd 1.");
            var psResult = PSHelper.ExecuteCommandWithProcess(Context.Connect, psCommand);
            if (string.IsNullOrEmpty(psResult))
            {
                logs.Add(" ->merge vhd 1 OK.");
                RecordVhdFiles(src);
                return 0;
            }

            logs.Add(" ->merge vhd 1 failed:" + psResult);


            //检查对应磁盘是否存在，如果硬盘文件存在则和父磁盘不相同,改变了父磁盘链接路径也不再是父子磁盘,可能会提示不是父子磁盘.
            var tpSource1 = mgr.GetVhdInfo(src);
            // When the source disk is gone, it was already merged, so it counts as success.
            if (!(tpSource1.Succeeded && tpSource1.Data != null))
            {
                //忽略.不存在.已经合并了.
                logs.Add(" ->sf not found.. OK.");
                RecordVhdFiles(src);
                return 0;
            }

            logs.Add(" ->begin set vhd 3.");
            var psResult1 = PSHelper.ExecuteCommandWithProcess(Context.Connect, "Set-VHD -path " + QuotePs(src) + " -ParentPath " + QuotePs(dest));
            if (!string.IsNullOrEmpty(psResult1))
            {
                logs.Add(" ->set vhd 3 failed:" + psResult1);

                //如果是复数个热备份.检查另一个.
                var tpSource2 = mgr.GetVhdInfo(src);
                if (!(tpSource2.Succeeded && tpSource2.Data != null))
                {
                    logs.Add("  ->set vhd 3 failed:sf not found.");
                    RecordVhdFiles(src);
                    return 0;
                }
                // Only when relinking fails and the source still exists is the chain treated as
                // mismatched.
                return (int)ErrCodes.WELBELOR_COM_BAK_FILE_PARENTPATH_MISMATCH;
            }

            logs.Add("  ->begin merge vhd 2.");
            psResult = PSHelper.ExecuteCommandWithProcess(Context.Connect, psCommand);
            if (!string.IsNullOrEmpty(psResult))
            {
                logs.Add("  ->merge vhd 2 failed:" + psResult);
                logs.Add(psResult);
                return (int)ErrCodes.ErrMergeVhdFailed;
            }
            else
            {

                logs.Add("  ->merge vhd 2 OK.");
                RecordVhdFiles(src);
            }
            return 0;
        }

        /// <summary>
        /// Keys are lower-case, so the lookup ignores case. An unmapped name is returned with its
        /// case unchanged.
        /// </summary>
        string GetMappingDiskName(string srcDiskName)
        {
            //各个磁盘的名称使统一设置为新名字
            if (dicDiskNames == null || dicDiskNames.Count == 0)
                return srcDiskName;
            if (!dicDiskNames.ContainsKey(srcDiskName.ToLower()))
                return srcDiskName;
            return dicDiskNames[srcDiskName.ToLower()];
        }
        /// <summary>
        /// Scans the map values in order. A match returns the key, which is lower-case, so WEB.VHDX
        /// mapped from data.vhdx comes back as data.vhdx.
        /// </summary>
        string GetOriginDiskName(string srcDiskName)
        {
            if (dicDiskNames == null || dicDiskNames.Count == 0)
                return srcDiskName;
            foreach (var key in dicDiskNames.Keys)
            {
                // Reverse lookup from a new name to the original, compared case-insensitively. An
                // unknown name is returned unchanged.
                if (dicDiskNames[key].ToLower() == srcDiskName.ToLower()) return key;
            }
            return srcDiskName;
        }

        string GetFileMppingPath(string originDiskName)
        {

            // Returns the folder of the first mapping that lists the disk, or "" when none does.
            var rsPath = PathMappings.Where(d => d.Disks.Select(di => di.ToLower()).Contains(originDiskName.ToLower())).FirstOrDefault();
            if (rsPath == null)
                return "";
            return rsPath.Path;
        }

        /// <summary>
        /// record restore base path and file name.
        /// </summary>
        /// <param name="removeFile"></param>
        private void RecordVhdFiles(string removeFile)
        {
            // Removes a merged-away file from RestoreFiles by name, so GetVhdFiles no longer lists
            // it as a disk to restore.
            var rmName = GetFileLastName(removeFile);
            var PsFile = Context.RestoreTo.RestoreFiles.Find(f => f.Name.ToLower() == rmName.ToLower());
            if (PsFile != null)
                Context.RestoreTo.RestoreFiles.Remove(PsFile);
            else
            {
                logs.Add("Warning: remove merged file failed. file not found in RestoreFiles.");
            }
        }

        /// <summary>
        /// Removes the VM just created when a cancel arrives after the import. For a new id it
        /// targets NewVMName and NewVMID, and does nothing if no new id was recorded. Snapshots go
        /// first, then Remove-VM, then the listed base disk files in their restored folders.
        /// Returns an empty string, or the error text when Remove-VM prints output.
        /// </summary>
        private string RemoveVirtualMachine(string vmName, string vmID, List<RestoreVhdInfo> baseFiles, string restoreDestinationPath)
        {
            if (Context.GenerateNewId)
            {

                if (string.IsNullOrEmpty(Context.NewVMID))
                    return "";
                vmName = Context.NewVMName;
                vmID = Context.NewVMID;

            }

            var lcDisks = mgr.GetVMHardDrive(vmName, vmID, logs);
            if (lcDisks == null || lcDisks.Count == 0)
            {
                logs.Add("Failed to read virtual machine disk location information!");
                return "";
            }

            // Snapshots are removed before Remove-VM so the disk files are no longer chained or
            // locked.
            mgr.RemoveAllSnapshots(vmName, vmID, null);

            string psCommand = "Get-VM -ID " + QuotePs(vmID) + " | Remove-VM -Force";
            var result = PSHelper.ExecuteCommandWithProcess(Context.Connect, psCommand);
            if (!string.IsNullOrEmpty(result))
                return "Restore failed:" + result;

            string baseVhdPath = "";

            foreach (var file in baseFiles)
            {
                if (file == null || string.IsNullOrEmpty(file.VhdFile))
                    continue;

                baseVhdPath = GetFileMppingPath(GetOriginDiskName(file.VhdFile));

                if (string.IsNullOrEmpty(baseVhdPath))
                {
                    logs.Add("base path not found." + file.VhdFile);
                    continue;
                }

                //Remove disk files and only base disk files are required
                var exHd = baseVhdPath + "\\" + file.VhdFile;
                var r = PSHelper.ExecuteCommandWithProcess(Context.Connect, ("Remove-Item " + QuotePs(exHd) + " -recurse"));
                if (!string.IsNullOrEmpty(r))
                {
                    logs.Add("Delete disk file:" + exHd + "failed:" + r);
                }
            }

            return "";//success
        }

        /// <summary>
        /// 删除已经存在的虚拟机
        /// </summary>
        /// <param name="vm"></param>
        /// <returns></returns>
        private Tuple<int, string> RemoveVirtualMachine(VmMachineInfo vm)
        {
            // Removes the existing VM before an in-place restore. If the VM is found neither by id
            // nor through WMI, only a leftover config file is deleted and the call succeeds.
            // Otherwise snapshots are removed, Remove-VM is retried, base disk files and the
            // config file are deleted, and a final check by id decides the result.
            logs.Add("begin rm vm. id:"+vm.VmID);
            var chost = mgr.GetVMHost();
            var vmInfo = mgr.GetVM(vm.VmID, true, logs, false);
            if(vmInfo == null)
            {
                logs.Add(" by wmi");
                // WMI fallback. A placeholder PSVmInfo only marks that the VM exists.
                var vx_result = mgr.GetVmMachine(null, vm.VmID, null);
                logs.Add($"   ->{vx_result.Item1}:{(vx_result.Item3 != null? vx_result.Item3:"no error")}");
                if (vx_result.Item1 == 0 && vx_result.Item2 != null)
                {
                    logs.Add("  ->get success.");
                    if (vx_result.Item2 != null)
                        vmInfo = new PSVmInfo();
                }
            }
            if (vmInfo == null)
            {
                //还有一种情况是基于原配置继续恢复.还存在对应的cfg配置文件.且硬盘可能会不存在
                //按理备份前已经删除了vm这里处于暂存状态的情况.
                logs.Add("Remove Vm: vm is null");
                if (chost != null)
                {
                    // The config extension comes from InitRestorePath, which runs before this
                    // removal in DownloadFiles.
                    string cfgpath = chost.VirtualMachinePath +"\\"+vm.VmID+Context.RestoreTo.ConfigFileExtensionName;
                    var rs = PSHelper.ExecuteCommandWithProcess(Context.Connect, "Remove-Item " + QuotePs(cfgpath) + " -recurse");
                    if (!string.IsNullOrEmpty(rs))
                        logs.Add("remove '" + cfgpath + "' failed.. " + rs);
                }


                return new Tuple<int, string>((int)ErrCodes.WELBELOR_COM_SUCCESS, "");
            }
                

            if (Context.CurrentTask.TaskStatus == (int)TaskStatus.Aborting)
            {
                logs.Add("Task has been cancelled.");
                return WelbelorEnum.GetErrorCode(ErrCodes.WELBELOR_COM_RESCURE_CANCLE, "");
            }


            // Drives are read before snapshots are removed.
            List<PSHardDiskDrive> lcDisks = mgr.GetVMHardDrive(vm.Name, vm.VmID, logs, false);
            //先移除状态：检查是否有快照，如果有快照则重新定位磁盘.无法恢复
            mgr.RemoveAllSnapshots(vm.Name, vm.VmID, null, false);
            //重新获取磁盘路径
            if (lcDisks == null)
                lcDisks = mgr.GetVMHardDrive(vm.Name, vm.VmID, logs, false);

            int d = 0;
            // Removal is retried up to 10 times, three seconds apart. The third attempt uses a
            // variable-based form of the same command.
            while(d < 10)//循环10次.如果还有磁盘无法删除则放弃执行
            {
                string psCommand = "Get-VM -Id " + QuotePs(vm.VmID) + " | Remove-VM -Force";
                if (d == 2)
                    psCommand = "$vm=Get-VM -Id " + QuotePs(vm.VmID) + ";Remove-VM -vm $vm -Force";
                logs.Add("remove vm:" + vm.VmID+",retry:"+d.ToString());
                var result = PSHelper.ExecuteCommandWithProcess(Context.Connect, psCommand);
                d++;
                // Only output on the tenth attempt fails the restore. Earlier failures are retried
                // after the pause.
                if (!string.IsNullOrEmpty(result)&& d >= 10)
                    return WelbelorEnum.GetErrorCode(ErrCodes.WELBELOR_COM_PS_EXCUTE,
                        "[Restore5] Restore failed:Old virtual machine information cannot be removed:" + result);
                System.Threading.Thread.Sleep(3000);
                //检查vm是否已经恢复，如果删除后已经不存在vm.

                vmInfo = mgr.GetVM(vm.VmID, true, logs, false);

                var sameSex = mgr.GetVM(vm.Name, false, logs, false);
                // Neither the id nor the name is still found on the host, so the removal is done.
                if (vmInfo == null && sameSex == null)
                {
                    break;
                }



                // No VM with this id is left, and the VM that still has the name has a different
                // id, so the old VM is gone.
                if (vmInfo == null && sameSex != null && sameSex.VMId.ToString().ToLower() != vm.VmID.ToLower())
                {
                    //名称和id都是新id
                    break;
                }
            }

            logs.Add("remove vm finish.");
            if (lcDisks != null)
            {
                foreach (PSHardDiskDrive hardDisk in lcDisks)
                {
                    if (string.IsNullOrEmpty(hardDisk.Path))
                        continue;
                    //删除硬盘之前已经将其父磁盘修改为同名，只是文件类型不同所以不需要更改其他信息
                    string hpath = hardDisk.Path;
                    // Snapshot disks were relinked to same-named parents. Deleting the "x.vhdx"
                    // form of "x_ID.avhdx" removes the base disk.
                    if (hpath.ToLower().EndsWith(".avhdx"))
                        hpath = hardDisk.Path.Substring(0, hardDisk.Path.LastIndexOf("_")) + ".vhdx";
                    else if (hpath.ToLower().EndsWith(".avhd"))
                        hpath = hardDisk.Path.Substring(0, hardDisk.Path.LastIndexOf("_")) + ".vhd";
                    //Remove disk files and only base disk files are required
                    var tt = PSHelper.ExecuteCommand(Context.Connect, "Test-Path " + QuotePs(hpath));
                    if (tt == null || tt.StartsWith("Error:") || tt.ToLower() == "false")
                        continue;
                    var r = PSHelper.ExecuteCommandWithProcess(Context.Connect, ("Remove-Item " + QuotePs(hpath) + " -recurse"));
                    // Any existing disk that cannot be deleted ends the restore with
                    // WELBELOR_COM_PS_EXCUTE.
                    if (!string.IsNullOrEmpty(r))
                        return WelbelorEnum.GetErrorCode(ErrCodes.WELBELOR_COM_PS_EXCUTE,
                            "[Restore5:RemoveOriVM] Delete disk file:" + hpath + " failed:" + r);
                }
            }
            if (chost != null)
            {
                string cfgpath = chost.VirtualMachinePath + "\\" + vm.VmID + Context.RestoreTo.ConfigFileExtensionName;
                var rs = PSHelper.ExecuteCommandWithProcess(Context.Connect, ("Remove-Item " + QuotePs(cfgpath) + " -recurse"));
                if (!string.IsNullOrEmpty(rs))
                    logs.Add("remove '" + cfgpath + "' failed." + rs);
            }

            System.Threading.Thread.Sleep(3000);

            var vmDetail2 = mgr.GetVM(vm.VmID, true, logs, false);
            // A final check by id after a three-second wait. A VM that still exists fails the
            // restore.
            if (vmDetail2 != null)
            {
                logs.Add("VM can not be remove.");
                LogManager.Instance.WriteError("removeVM", "VM can not be remove.");
                return WelbelorEnum.GetErrorCode(ErrCodes.WELBELOR_COM_PS_EXCUTE,
                    "[Restore5:RemoveOriVM2] Restore failed:Old virtual machine cannot be removed");
            }
            logs.Add("vm already not exist.");
            return new Tuple<int, string>((int)ErrCodes.WELBELOR_COM_SUCCESS, "");

        }

        /// <summary>
        /// Builds Context.VhdFiles from the restored files. Each disk gets its mapped name, a base
        /// flag from its extension, and a backup date. The date comes from the matching DiskTrees
        /// snapshot time, or else from the file time.
        /// </summary>
        private string GetVhdFiles(List<PSFileInfo> restoreFiles)
        {
            Context.VhdFiles = new List<RestoreVhdInfo>();
            foreach (var disk in restoreFiles)
            {
                // Entries whose mode starts with d---- are folders, not disks.
                if (disk.Mode.StartsWith("d----"))
                    continue;
                var backupDate = disk.LastWriteTime;

                var drs_name = GetMappingDiskName(disk.Name);
                var drs = vmConfig.DiskTrees.Find(tr => tr.DiskName.ToLower() == drs_name.ToLower());
                if (drs == null)
                    drs = vmConfig.DiskTrees.Find(tr => tr.DiskName.ToLower() == GetOriginDiskName(disk.Name).ToLower());
                if (drs == null)
                {
                    //存在一种无记录的情况,非vhd正常情况下应该记录到备份文件
                    if (disk.Name.EndsWith(".avhdx") || disk.Name.EndsWith(".avhd"))
                    {
                        var baseFileName = GetAVHDXBaseName(disk.Name).ToLower();
                        // Several snapshots of one disk that share the same timestamp are told
                        // apart by their Sort order. Each one after the highest Sort moves one
                        // second later.
                        List<PSFileInfo> bks = restoreFiles.Where(rs => rs.LastWriteTime == disk.LastWriteTime &&
                         GetAVHDXBaseName(rs.Name).ToLower() == baseFileName).ToList();
                        if (bks.Count > 1)
                        {
                            // Chain entries whose file names are among the same-time snapshots are
                            // ordered by Sort, highest first. All but the first get one second
                            // added.
                            var vs = AllChains.Where(di => bks.Exists(si => si.Name.ToLower() == GetFileLastName(di.Path).ToLower())).ToList();
                            vs = vs.OrderByDescending(sd => sd.Sort).ToList();
                            for (int i = 1; i < vs.Count; i++)
                            {
                                var up = restoreFiles.Find(fs => fs.Name.ToLower() == GetFileLastName(vs[i].Path).ToLower());
                                if (up != null)
                                    up.LastWriteTime = up.LastWriteTime.AddSeconds(1);
                            }
                            backupDate = disk.LastWriteTime;
                        }
                    }

                }
                else
                {
                    // A recorded tree entry replaces the file time with its snapshot time.
                    disk.LastWriteTime = drs.SnapshotTime;
                    backupDate = disk.LastWriteTime;
                }

                Context.VhdFiles.Add(new RestoreVhdInfo()
                {
                    VhdFile = GetMappingDiskName(disk.Name),
                    BackupDate = backupDate,
                    IsBaseVhdFile = IsPrimaryDisk(disk.Name)
                });
            }

            return "";
        }

        /// <summary>
        /// Connects the iSCSI target named in the backup address and mounts its volume. Under a
        /// machine-wide mutex, the target portal is added when missing or refreshed when present.
        /// The target is then connected if needed, its disk number polled, the disk set writable
        /// and online, and a partition mounted on a per-task folder. Returns mountPoint or
        /// NAS_ISCSI_ERROR. An address that cannot be parsed throws.
        /// </summary>
        private Tuple<int, string> LoadIscsiTarget(VmMachineInfo virtualMachine, string exportPath)
        {
            iscsiDesc = mgr.ParseIscsiAddress(Context.BackupFileFullFolder);
            if (iscsiDesc == null)
                throw new Exception("Parse iScsi Address exception.");

            logs.Add("p:" + iscsiDesc.ServerIP + ":" + iscsiDesc.ServerPort);

            var tName = iscsiDesc.TargetIQN;
            TargetName = iscsiDesc.TargetIQN;
            var iserverIp = iscsiDesc.ServerIP;
            bool noExists;
            bool exitsMutex = false;
            // A machine-wide named mutex serialises checking and adding the target portal across
            // concurrent tasks.
            var serverIscsiMutex = new System.Threading.Mutex(false, "Global\\DortaVikISCSIPortal", out noExists);
            try
            {
                // If the mutex is not obtained within 60 seconds, the portal steps are skipped and
                // the target lookup still runs.
                if (serverIscsiMutex.WaitOne(TimeSpan.FromSeconds(60)))
                {
                    var psResult = mgr.GetIscsiTargetPortal(iscsiDesc.ServerIP, iscsiDesc.ServerPort);
                    // Returning inside the try still runs the finally block, which releases the
                    // mutex.
                    if (!psResult.Succeeded)
                        return new Tuple<int, string>((int)ErrCodes.NAS_ISCSI_ERROR, "Error:query target portal failed:" + psResult.ErrorMessage);
                    if (psResult.Datas.Count == 0)
                    {
                        var myGrsp = mgr.AddIscsiTargetPortal(iscsiDesc.ServerIP, iscsiDesc.ServerPort);
                        if (!string.IsNullOrEmpty(myGrsp))
                            return new Tuple<int, string>((int)ErrCodes.NAS_ISCSI_ERROR, "query target portal failed:" + myGrsp);
                        // Only a portal added by this task is cached, so DestroyImp can remove its
                        // cache entry afterwards.
                        IscsiCache.AddCache(iscsiDesc.ServerIP, Convert.ToInt32(iscsiDesc.ServerPort), iscsiDesc.TargetIQN, Context.iTaskID);
                    }
                    else
                    {
                        // The portal already exists, so the mutex is released here. exitsMutex
                        // stops the finally block from releasing it a second time.
                        serverIscsiMutex.ReleaseMutex();
                        exitsMutex = true;
                    }
                }
                if (exitsMutex)
                {
                    var tarRst = mgr.UpdateIscsiTargetPortal(iscsiDesc.ServerIP, iscsiDesc.ServerPort, true);
                    if (!string.IsNullOrEmpty(tarRst))
                        logs.Add("update target portal:" + iscsiDesc.ServerIP + " failed." + tarRst);
                }
            }
            catch (Exception ex)
            {
                logs.Add("check iscsi portal Ex:" + ex.Message);
            }
            finally
            {
                if (!exitsMutex)
                    try { serverIscsiMutex.ReleaseMutex(); } catch { }
            }

            var tRst = mgr.GetIscsiTarget(tName, true);
            if (!tRst.Succeeded)
                return new Tuple<int, string>((int)ErrCodes.NAS_ISCSI_ERROR, "Error:get target list failed:" + tRst.ErrorMessage);
            if (tRst.Datas.Count == 0)
            {
                return new Tuple<int, string>((int)ErrCodes.NAS_ISCSI_ERROR, "Error:target not auto add to client. not found new target:" + tName + " in client.");
            }
            //mount
            //创建挂在路径
            var tPath = Environment.SystemDirectory.Substring(0, 2) + @"\ProgramData\DORTAVIK Cyber Backup\res";

            // The mount root is on the system drive, taken as the first two characters of the
            // system directory, for example C:. It is created through PowerShell when missing.
            if (!Directory.Exists(tPath))
                PSHelper.ExecuteCommandWithProcess(Context.Connect, "MD -path \"" + tPath + "\"");
            // Grants Everyone permission on the mount root. A non-empty result is only logged.
            var rtt = WmiHelper.Instance.AddUserPermission(tPath, "Everyone");
            if(!string.IsNullOrEmpty(rtt))
            {
                logs.Add(rtt);
            }

            tPath += string.Format(@"\{0}", Context.iTaskID);
            if (!Directory.Exists(tPath))
                Directory.CreateDirectory(tPath);

            // The mount folder is unique per VM and task, for example "...\res\42\<vmid>_42". Any
            // stale folder with the same name is removed first.
            mountPoint = string.Format(@"{0}\{1}_{2}", tPath, virtualMachine.VmID, Context.iTaskID);
            if (Directory.Exists(mountPoint))
                Directory.Delete(mountPoint);
            
           
            //publish to server
            var serIq = tRst.Datas[0];
            if (!serIq.IsConnected)
            {
                var connRs = mgr.ConnectToIscsiTarget(tName, false);
                if (!string.IsNullOrEmpty(connRs))
                    return new Tuple<int, string>((int)ErrCodes.NAS_ISCSI_ERROR, $"Error:conn to target:{tName} failed:{connRs}");

            }

            var diskNum = -1;
            // Polls up to 16 times, one second apart, because the disk number shows up only after
            // the target connects.
            for (int i = 0; i <= 15; i++)
            {
                var rtn = mgr.FindDiskNumberByTargetIQN(tName, logs);
                // A disk number of 0 is treated as not found, so polling continues.
                if (rtn.Item1 > 0)
                {
                    //find
                    diskNum = rtn.Item1;
                    break;
                }
                System.Threading.Thread.Sleep(1000);
            }
            if (diskNum == -1)
                return new Tuple<int, string>((int)ErrCodes.NAS_ISCSI_ERROR, $"Error:query disk number by targetiqn:{tName} failed,not found equils disk number.");

            //显示到系统
            var nRs = PSHelper.ExecuteCommandWithProcess(Context.Connect, $"Set-Disk -Number {diskNum} -IsReadOnly $false;Set-Disk -Number {diskNum} -IsOffline $false");
            // Set-Disk output, if any, is only logged. The disk has been made writable and brought
            // online before the mount.
            if (!string.IsNullOrEmpty(nRs))
                logs.Add("online disk :" + nRs);
            //挂在目录
            Directory.CreateDirectory(mountPoint);
            DiskNum = diskNum;

            
            // Partition 2 is tried first and partition 1 is the fallback. PartitionNum keeps the
            // one that mounted, so unmount uses the same partition.
            PartitionNum = 2;
            var msRs = mgr.MountDiskToDirectory(diskNum, PartitionNum, mountPoint);
            if (!string.IsNullOrEmpty(msRs))
            {
                PartitionNum = 1;
                msRs = mgr.MountDiskToDirectory(diskNum, PartitionNum, mountPoint);
            }

            if (!string.IsNullOrEmpty(msRs))
                return new Tuple<int, string>((int)ErrCodes.NAS_ISCSI_ERROR, $"Error:mount disk to dir failed:" + msRs);
            return new Tuple<int, string>(0, mountPoint);
        }

        /// <summary>
        /// Undoes LoadIscsiTarget: unmounts the partition recorded in PartitionNum, sets the disk
        /// offline and disconnects the target. Failures are logged, not returned.
        /// </summary>
        private void UnloadIscsiTarget(string mountPoint)
        {
            var tName = TargetName;
            // DiskNum stays 0 when nothing was mounted, so the unmount is skipped.
            if (DiskNum > 0)
            {
                //unmount
                var rtn1 = mgr.UMountDiskFromDirectory(DiskNum, PartitionNum, mountPoint);
                if (!string.IsNullOrEmpty(rtn1))
                    logs.Add("remove mnt dir failed:" + rtn1);

            }
            var ret5 = PSHelper.ExecuteCommandWithProcess(Context.Connect, $"Set-Disk -Number {DiskNum} -IsOffline $true");
            var icmRtn = mgr.DisconnectToIscsiTarget(tName, logs);
            if (!string.IsNullOrEmpty(icmRtn))
                logs.Add("disconn target:" + tName + " failed." + icmRtn);
        }
    }
}
