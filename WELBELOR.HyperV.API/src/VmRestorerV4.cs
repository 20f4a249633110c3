/*
 * Restores a Hyper-V virtual machine from a series of backup folders, either over the existing VM
 * or as a new VM with renamed disks. ImportVM drives the run: it resolves and, if needed, maps the
 * backup location, reads VM settings from the newest backup's cfg.txt, copies disk and config
 * files to the target host through shares, relinks and merges the differencing-disk chains, then
 * registers the VM with PowerShell commands and attaches the other disks. Instance fields carry
 * state between these steps: PathMappings ties target folders to shares and the disks placed
 * there, dicDiskNames maps backup names to new names, and tempCopyFiles queues paths for deletion.
 * A finally block disconnects shares, deletes queued paths and releases mapped drive letters. The
 * private methods depend on ImportVM's order, since each reads fields set by earlier ones.
 */
using WELBELOR.HyperV.Common;
using CSharpRPC;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using WELBELOR.HyperV.API;
using VMCommon;
using NetConnClr;
using System.Threading.Tasks;
using System.Threading;
namespace WELBELOR.HyperV.API
{
    /// <summary>
    /// 新的还原API
    /// </summary>
    public class VmRestorerV4 : BackupBase, IVmRestorer
    {
        /// <summary>
        /// Host manager used for every Hyper-V query, share connection and disk inspection; the
        /// same instance is passed to the base class and to DiskHelper.
        /// </summary>
        private HyperVManager mgr;
        private RestoreContext Context;
        /// <summary>
        /// The same list object as context.Logs, so entries added here reach the caller; DestroyImp
        /// writes the whole list to the "importvm" log at the end of the run.
        /// </summary>
        private List<string> logs = null;

        private DiskHelper diskHelper = null;
        /// <summary>
        /// Settings read from the newest backup's cfg.txt by InitVmConfig, or partly built from the
        /// live VM when that file is missing; ExecuteImp, AttachOtherVHD, ResetVHDChain and
        /// GetVhdFiles all read it.
        /// </summary>
        private BackupVmConfig vmConfig = null;
        //已做映射的路径
        private List<PathMapping> PathMappings = null;
        //已复制到目录磁盘
        private List<string> tempCopyFiles = null;

        /// <summary>
        /// Disk chain entries gathered by LoadConfig from the cfg.txt of each backup folder in
        /// turn; GetVhdFiles uses their Sort values to order snapshot files that share a write
        /// time.
        /// </summary>
        private List<DiskChain> AllChains = null;

        /// <summary>
        /// Created at the start of ImportVM before anything connects; every share connect and
        /// disconnect in this class goes through it.
        /// </summary>
        private CNetConnectMgr cnet = null;
        //映射盘符
        List<string> mappingLetters = null;

        //backupfile full folder long path
        private string StoreSharePath = "";

        //config file path new
        private List<string> configNewPaths = null;
        private string firstConfigPath = "";
        private string cfgDestPath = "";

        /// <summary>
        /// 当前磁盘名称对应原名称
        /// </summary>
        private Dictionary<string, string> dicDiskNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private CopyContext CopyCtx = null;

        public VmRestorerV4(RestoreContext context, HyperVManager mgr)
            : base(context, "Restore", mgr)
        {
            // The context is shared with the caller, and this class writes results such as VMId,
            // NewVMID, ConfigFilePath, ShareFolderPath and the restore paths back into it.
            this.Context = context;
            this.mgr = mgr;
            logs = context.Logs;
            this.diskHelper = new DiskHelper(mgr);
            // A fresh RestorePath replaces whatever the context held, so the restore folders are
            // always derived again by InitRestorePath during DownloadFiles.
            this.Context.RestoreTo = new RestorePath();
            // Each mapping ties one target folder to its share path and to the backup names of the
            // disks copied there; GetFileMppingPath resolves folders through it.
            this.PathMappings = new List<PathMapping>();
            // MergeSnapshot and DownloadHardDisk add paths here; ClearUp empties it and keeps only
            // the entries it failed to delete.
            this.tempCopyFiles = new List<string>();
            this.AllChains = new List<DiskChain>();
            // Drive letters returned by DirHelper.GetMappingDirectory in GetFullBasePath;
            // UnmappingDrive releases them in the finally block.
            this.mappingLetters = new List<string>();
            this.configNewPaths = new List<string>();
        }
        public Tuple<int, string> Migrate(VmMachineInfo vm, HyperVManager srcMmanger)
        {
            return new Tuple<int, string>(0, "success");
        }
        public Tuple<int, string> MigrateSnapshot(VmMachineInfo vm)
        {
            return new Tuple<int, string>(0, "success");
        }

        /// <summary>
        /// Runs the whole restore in a fixed order: resolve the backup location, load the config,
        /// copy files, build the disk list, relink chains, merge them for a new VM, then register
        /// the VM. Returns (0, message) on success or an error tuple; every early return still
        /// passes through the finally block.
        /// </summary>
        public Tuple<int, string> ImportVM(VmMachineInfo vm)
        {
            Context.VMId = vm.VmID;
            try {
                // The connection manager must exist before GetFullBasePath, which connects to a
                // network backup location with it; a failure here returns before any other work.
                this.cnet = new CNetConnectMgr();
            }
            catch (Exception e) {
                this.logs.Add("create cnet failed:" + e.Message);
                return WelbelorEnum.GetErrorCode(ErrCodes.CNetMgrCreatedFailed, "create cnet failed:" + e.Message);
            }
            // Cancellation is polled from the task status only at stage boundaries, so a cancel
            // during a stage is seen at the next check.
            if (this.Context.CurrentTask.TaskStatus == (int)AsynFileTask.TaskState.Canceled)
            {
                logs.Add("Task has been cancelled.");
                return WelbelorEnum.GetErrorCode(ErrCodes.Task_Cancelled);
            }
            // Holds a reference to the RestoreFiles list, which DownloadHardDisk fills later, so
            // GetVhdFiles below sees the files added during the download.
            List<PSFileInfo> restoreFiles = this.Context.RestoreTo.RestoreFiles;
            vm.TotalPercent = 3;
            OnOperationNotice("Restore", "Import", "init path", vm.TotalPercent);
            // Passed to DestroyImp in the finally block; while it is false, cleanup also deletes
            // the folders the task created.
            bool imp_succeed = false;
            try {
                Tuple<int, string> ret1 = this.GetFullBasePath(vm);
                if (ret1.Item1 != 0)
                {
                    return ret1;
                }
                // Checked after GetFullBasePath, which stamps StartPath on each entry; an empty or
                // missing list stops the run here.
                if (this.Context.BackupFileList == null || this.Context.BackupFileList.Count == 0)
                {
                    logs.Add("back file list: empty.");
                    return WelbelorEnum.GetErrorCode(ErrCodes.BaseDirNoDisksFolder, "back file list: empty.");
                }
                // Oldest backup first: InitVmConfig, InitRestorePath and DownloadConfig take the
                // last entry as the newest backup, and MergeVHD reads merge.txt from every entry
                // except that last one.
                this.Context.BackupFileList = this.Context.BackupFileList.OrderBy(bf => bf.LastWriteTime).ToList();
                vm.TotalPercent = 4;
                OnOperationNotice("Restore", "Import", "init cfg", vm.TotalPercent);
                // A new VM without a name gets the source VM name, a hyphen and the current month,
                // day, hour, minute and second as ten digits.
                if (Context.GenerateNewId && string.IsNullOrEmpty(Context.NewVMName))
                    Context.NewVMName = vm.Name + "-" + DateTime.Now.ToString("MMddHHmmss");
                // Must run before DownloadFiles: it sets vmConfig, may fill Context.VMId and
                // TargetFolderPath, and turns GenerateNewId off when neither a config file nor the
                // live VM is found.
                InitVmConfig(vm);
                vm.TotalPercent = 5;
                OnOperationNotice("Restore", "Import", "begin download file", vm.TotalPercent);
                if (this.Context.CurrentTask.TaskStatus == (int)AsynFileTask.TaskState.Canceled)
                {
                    logs.Add("Task has been cancelled.");
                    return WelbelorEnum.GetErrorCode(ErrCodes.Task_Cancelled);
                }
                this.logs.Add("back file list:" + string.Join(",", this.Context.BackupFileList.Select(f => f.Name).ToArray()));
                OnOperationNotice("RestoreVM", "MergeVHD", "Downloading backup file", 0);
                // Copies the disks, copies config files for a VM that keeps its id, and applies
                // the merges in merge.txt; merged source files leave RestoreFiles before
                // GetVhdFiles reads the list.
                Tuple<int, string> ret = DownloadFiles(Context, vm);
                if (ret.Item1 != 0)
                {
                    string msg = "Restore failed. download backup file error！";
                    OnOperationNotice("RestoreVM", "MergeVHD", msg, 0 - 2);
                    return ret;
                }
                if (this.Context.CurrentTask.TaskStatus == (int)AsynFileTask.TaskState.Canceled)
                {
                    logs.Add("Task has been cancelled.");
                    return WelbelorEnum.GetErrorCode(ErrCodes.Task_Cancelled, "Task has been cancelled.");
                }
                OnOperationNotice("RestoreVM", "MergeVHD", "Preprocessing backup file", 0 - 2);
                #region merge bak files
                // Fills Context.VhdFiles, which ResetVHDChain, MergeSnapshot and AttachOtherVHD
                // all read.
                string fileError = GetVhdFiles(restoreFiles);
                if (!string.IsNullOrEmpty(fileError))
                {
                    OnOperationNotice("RestoreVM", "MergeVHD", fileError, 0 - 2);
                    return WelbelorEnum.GetErrorCode(ErrCodes.FoundBaseVhdFailed, fileError);
                }
                // The config path joins the config folder, a separator, the VM id and the
                // extension chosen in InitRestorePath, for example "...\Virtual Machines\" plus
                // the id plus ".vmcx".
                if (Context.RestoreTo.HardDiskDestPath.ToLower().StartsWith(@"C:\Users\Public\Documents\Hyper-V".ToLower()) || Context.RestoreTo.ConfigFileExtensionName == ".xml")
                    Context.ConfigFilePath = Context.RestoreTo.ConfigDestPath + Sep + vm.VmID + Context.RestoreTo.ConfigFileExtensionName;
                else
                    Context.ConfigFilePath = Context.RestoreTo.ConfigDestPath + Sep + vm.VmID + Context.RestoreTo.ConfigFileExtensionName;

                vm.TotalPercent += 1;
                OnOperationNotice("RestoreVM", "MergeVHD", "Stat file size", vm.TotalPercent);
                // Chains are relinked before MergeSnapshot, which needs each differencing file to
                // point at its parent under the restored folders and names.
                int ret3 = ResetVHDChain();
                if (ret3 != 0)
                {
                    return WelbelorEnum.GetErrorCode(ret3, "Reset disk chain failed.");
                }
                // GenerateNewId is passed as the remove flag, so the chain is merged into its base
                // only for a new VM; a VM that keeps its id keeps its snapshot files.
                Tuple<int, string> ret4 = MergeSnapshot(vm, Context.GenerateNewId);
                if (ret4.Item1 != 0)
                {
                    return ret4;
                }
                vm.TotalPercent += 2;
                OnOperationNotice("RestoreVM", "MergeVHD", "Reset disk chain", vm.TotalPercent);
                #endregion
                // Only success here sets imp_succeed, so any earlier return leaves the created
                // folders queued for deletion.
                Tuple<int, string> ret2 = ExecuteImp(vm);
                if (ret2.Item1 != 0)
                {
                    return ret2;
                }
                imp_succeed = true;
                vm.TotalPercent = 100;
                OnOperationNotice("RestoreVM", "Restore VM", "Restore VM success", vm.TotalPercent);

                // A cancel seen after a successful import run removes the just-registered VM and
                // its base disks, then reports the task as cancelled.
                if (this.Context.CurrentTask.TaskStatus == (int)AsynFileTask.TaskState.Canceled && Context.IsImport)
                {
                    RemoveVirtualMachine(vm.Name, vm.VmID, Context.VhdFiles, Context.VhdDestinationPath);
                    logs.Add("Task has been cancelled.");
                    return WelbelorEnum.GetErrorCode(ErrCodes.Task_Cancelled, "Task has been cancelled.");
                }
            } catch (Exception e)
            {
                // Any exception thrown by the stages above is logged, announced with progress -2
                // and returned as an error tuple instead of being rethrown.
                logs.Add("Restore failed:" + e.Message);
                OnOperationNotice("RestoreVM", "Restore VM", "Restore failed:" + e.Message, -2);
                return WelbelorEnum.GetErrorCode(ErrCodes.CNetMgrCreatedFailed, "Restore failed:" + e.Message);
            }
            finally
            {
                if (CopyCtx != null)
                    CopyCtx = null;
                // Cleanup runs while the mapped drive letters still exist; the letters are
                // released last.
                DestroyImp(imp_succeed);
                this.UnmappingDrive();
            }
            return new Tuple<int, string>(0, "restore vm success");
        }

        /// <summary>
        /// Releases each drive letter recorded by GetFullBasePath. An entry may itself hold a
        /// comma-separated list, so it is split again; a failing letter is logged and the rest are
        /// still released.
        /// </summary>
        private void UnmappingDrive()
        {
            if (mappingLetters == null)
                return;
            foreach (string dds in mappingLetters)
            {
                foreach (string dd in dds.Split(','))
                {
                    try
                    {
                        DriveHelper.Instance.UnmappingSubDrive(dd, logs);
                    }
                    catch (Exception E) { logs.Add("unmapping drive:" + dd + " failed:" + E.Message); }
                }
            }
        }
        /// <summary>
        /// Turns Context.BackupFileFullFolder into a path this process can read and stamps it as
        /// StartPath on every backup entry. A network location is connected with the stored
        /// credentials; a local one is tried in its long-path form. When the path is still too
        /// long, part of it is mapped to a drive letter through DirHelper, within a length budget
        /// computed here.
        /// </summary>
        private Tuple<int, string> GetFullBasePath(VmMachineInfo vm)
        {
            Context.BackupFileFullFolder = FormatPath(Context.BackupFileFullFolder);
            bool needMapping = false;
            // Keeps the form of the path that connected, so later steps reconnect to the same
            // share before each copy.
            StoreSharePath = Context.BackupFileFullFolder;
            //get long support
            this.IsSupportLongPath = this.SupportLongPath(this.logs);
            logs.Add("longp:" + (IsSupportLongPath ? "true" : "false"));
            // Default length budget passed to GetMappingDirectory; it is replaced below when the
            // longest backup file path can be measured.
            int maxPathLen = 146;
            if (Context.LocationType == BackupLocationType.NetPath)
            {
                logs.Add(" conn to src.");
                try
                {
                    bool bfConnect = false;
                    // Only a folder of at most 248 characters is tried as is; a longer one, or one
                    // that fails to connect, is retried through its short path form, and a
                    // connection made that way needs drive mapping afterwards.
                    if (Context.BackupFileFullFolder.Length <= 248)
                        bfConnect = mgr.ConnectNetShare(cnet, Context.BackupFileFullFolder, sharePaths, Context.UserName, Context.Password, logs);
                    if (!bfConnect)
                    {
                        string sPath = DirHelper.GetShortPath(Context.BackupFileFullFolder, logs);
                        bfConnect = mgr.ConnectNetShare(cnet, sPath, sharePaths, Context.UserName, Context.Password, logs);
                        if (bfConnect)
                        {
                            StoreSharePath = sPath;
                            needMapping = true;
                        }
                    }
                    if (!bfConnect)
                        return WelbelorEnum.GetErrorCode(ErrCodes.ERR_BF_MachineUnAvailable, "无法连接到备份源地址机器");

                    //长文件名磁盘，必须映射
                    if (!needMapping && !IsSupportLongPath)
                    {

                        // Without long-path support the longest file under the backup folders
                        // decides: -1 (a checked folder path over 248 characters) or a file path
                        // over 248 forces mapping. Example: a longest file path of 200 characters
                        // under a 60-character folder leaves a budget of 140 for the mapped path.
                        int diskMaxLen = GetMaxPathLength(this.Context);
                        if (diskMaxLen == -1)
                        {
                            needMapping = true;
                        }
                        else
                        {
                            if (diskMaxLen > 248)
                            {
                                needMapping = true;
                            }
                            maxPathLen = diskMaxLen - Context.BackupFileFullFolder.Length;
                        }
                    }
                    else
                    {
                        logs.Add("add perfix");
                        // With long-path support the UNC path gets the extended prefix:
                        // "\\srv\share\bk" loses its two leading backslashes and becomes
                        // "\\?\UNC\srv\share\bk".
                        if(IsSupportLongPath)
                            Context.BackupFileFullFolder = @"\\?\UNC\" + Context.BackupFileFullFolder.Substring(2);
                    }

                }
                catch (Exception caEx)
                {
                    logs.Add("cnet:" + caEx.Message);
                    return WelbelorEnum.GetErrorCode(ErrCodes.ERR_BF_MachineUnAvailable, "无法连接到备份源地址机器");
                }
            }
            else if (Context.LocationType == BackupLocationType.LocalAddress)
            {
                // A local folder is tried with the \\?\ prefix first; creating and deleting a "tt"
                // subfolder shows the prefixed path is usable and writable, and only then is it
                // kept.
                string normalPath = (Sep == @"\" ? @"\\?\" : "") + Context.BackupFileFullFolder; // the prefix is Windows'
                try
                {
                    System.IO.Directory.CreateDirectory(normalPath + Sep + "tt");
                    System.IO.Directory.Delete(normalPath + Sep + "tt");
                    Context.BackupFileFullFolder = normalPath;
                }
                catch
                {
                    // When that probe throws, the unprefixed path stays; a folder over 248
                    // characters is mapped outright, otherwise the same file-length check as for
                    // network paths decides. An exception raised by GetMaxPathLength inside this
                    // catch block reaches ImportVM's catch.
                    if (Context.BackupFileFullFolder.Length > 248)
                        needMapping = true;
                    else
                    {
                        //check path 
                        int diskMaxLen = GetMaxPathLength(Context);
                        if (diskMaxLen == -1)
                            needMapping = true;
                        else
                        {
                            if (diskMaxLen > 248)
                            {
                                needMapping = true;
                            }
                            maxPathLen = diskMaxLen - Context.BackupFileFullFolder.Length;
                        }
                    }
                }
            }
            if (needMapping)
            {
                logs.Add("need mapping d: " + Context.BackupFileFullFolder);
                // GetMappingDirectory returns a code, the mapped folder in Item3 and the letters
                // it used in Item4; the letters are recorded before the code is checked, so
                // UnmappingDrive releases them even when mapping fails.
                var ret = DirHelper.GetMappingDirectory(Context.BackupFileFullFolder, logs, maxPathLen, Context.UserName, Context.Password);
                if (!string.IsNullOrEmpty(ret.Item4))
                    mappingLetters.AddRange(ret.Item4.Split(','));
                if (ret.Item1 != 0)
                    return WelbelorEnum.GetErrorCode(ErrCodes.GetMappingDriveLetterFailed);
                Context.BackupFileFullFolder = ret.Item3;
            }
            // Every backup entry gets the resolved folder, and later steps build paths as
            // StartPath plus the entry name.
            foreach (var fi in Context.BackupFileList)
                fi.StartPath = Context.BackupFileFullFolder;
            return new Tuple<int, string>(0, "success.");
        }
        /// <summary>
        /// Returns the length of the longest file path in the Virtual Hard Disks, Virtual Machines
        /// and Snapshots folders of every backup entry, 0 when all are empty, or -1 as soon as one
        /// of those folder paths exceeds 248 characters. Example: file paths of 180 and 210
        /// characters give 210. Directory.GetFiles throws when one of those folders is missing.
        /// </summary>
        private int GetMaxPathLength(RestoreContext context)
        {
            int maxFilePath = 0;
            string[] ChkDir = new string[] { "Virtual Hard Disks", "Virtual Machines", "Snapshots" };
            string longetPath = "";
            foreach (var fi in Context.BackupFileList)
            {
                var pFilePath = Context.BackupFileFullFolder + Sep + fi.Name;
                foreach (var cd in ChkDir)
                {
                    var chkPath = pFilePath + Sep + cd;
                    if (chkPath.Length > 248)
                        return -1;
                    var fileList = Directory.GetFiles(chkPath);
                    if (fileList.Length == 0)
                        continue;
                    int len = fileList.Max(f => f.Length);
                    if (maxFilePath < len)
                        maxFilePath = len;
                    longetPath = fileList.ToList().Find(p => p.Length == len);
                }
            }
            return maxFilePath;
        }

        /// <summary>
        /// For XML-format configs, follows the VM's parent_instance_id to its snapshot file and
        /// strips the savedstate element from it, saving the file in place. The VM file is looked
        /// up under basePath\Virtual Machines first, then in cfgPath; the snapshot file under
        /// basePath\Snapshots first, then in snapPath. The method returns unchanged when neither
        /// snapshot file exists, and a missing VM file makes XmlDocument.Load throw to the caller.
        /// </summary>
        private void ResetVirtualSaveState(VmMachineInfo vm, string basePath, string snapPath, string cfgPath)
        {
            System.Xml.XmlDocument xml = new XmlDocument();
            string path = basePath + Sep + "Virtual Machines" + Sep + vm.VmID + ".xml";
            if (!System.IO.File.Exists(path))
                path = cfgPath + vm.VmID + ".xml";
            //load vm xml file
            xml.Load(path);
            // The value of parent_instance_id under properties is used as the snapshot file name,
            // <id>.xml.
            string tcPath = "//properties/parent_instance_id";
            XmlNode tc = xml.SelectSingleNode(tcPath);
            string pid = "";
            if (tc != null)
                pid = tc.InnerText;
            if (pid == "00000000-0000-0000-0000-000000000000")
                return;

            //snapshot saved state file
            string snapshotPath = basePath + Sep + "Snapshots" + Sep + pid + ".xml";
            if (!System.IO.File.Exists(snapshotPath))
            {
                snapshotPath = snapPath + pid + ".xml";
                if (!File.Exists(snapshotPath))
                    return;
            }
            xml.Load(snapshotPath);
            tcPath = "//savedstate";
            XmlNode sstate = xml.SelectSingleNode(tcPath);
            if (sstate != null)
            {
                // The element is emptied and then detached from its parent, so the saved snapshot
                // file no longer contains a savedstate element.
                sstate.InnerText = "";
                sstate.RemoveAll();
                sstate.ParentNode.RemoveChild(sstate);
            }
            xml.Save(snapshotPath);
        }

        /// <summary>
        /// Teardown run from ImportVM's finally block. It deletes queued paths first, then
        /// disconnects every share in sharePaths and removes the shares recorded in PathMappings,
        /// and retries the deletion once for any path the first pass could not remove. The log list
        /// is flushed last; a share error is logged and does not stop the rest.
        /// </summary>
        private void DestroyImp(bool success)
        {
            this.ClearUp(success);
            try
            {
                foreach (string rmsh in sharePaths)
                {
                    cnet.Disconnect(rmsh);
                }
                foreach (PathMapping path in PathMappings)
                {
                    if (string.IsNullOrEmpty(path.ShareName))
                        continue;
                    // Names of two characters ending in "$", such as "D$", are drive root shares;
                    // they are skipped, so only the other recorded shares are disconnected and
                    // removed.
                    if (path.ShareName.EndsWith("$") && path.ShareName.Length == 2)
                        continue;
                    mgr.DisconnectNetShare(cnet, path.ShareName);
                    mgr.RemoveNetShare(path.ShareName);
                }
            }
            catch (Exception E) { logs.Add("remove share failed." + E.Message); }
            // The second pass runs with success true, so it does not add the task's CopyFiles
            // again; it only retries what the first pass left in tempCopyFiles.
            if (this.tempCopyFiles.Count > 0)
                this.ClearUp(true);
            LogManager.Instance.WriteInfos("importvm", logs);
        }

        /// <summary>
        /// Registers the restored VM on the host and finishes its setup. A VM that keeps its id is
        /// imported from its copied config file; a new VM is built with New-VM around its root
        /// disk. The command output decides success: it must be a 36-character VM id, or the VM
        /// must be found on the host afterwards. The other disks are then attached by
        /// AttachOtherVHD.
        /// </summary>
        private Tuple<int, string> ExecuteImp(VmMachineInfo vm)
        {
            List<PSFileInfo> restoreFiles = this.Context.RestoreTo.RestoreFiles;
            string restoreErrorMessage = "";
            
            if (this.Context.CurrentTask.TaskStatus == (int)AsynFileTask.TaskState.Canceled)
            {
                logs.Add("Task has been cancelled.");
                return WelbelorEnum.GetErrorCode(ErrCodes.Task_Cancelled, "Task has been cancelled.");
            }

            int minNumber = 0;
            List<VmVHDisk> attachDiskList;

            string systemDiskName = "";
            bool haveDiskMapping = false;
            attachDiskList = new List<VmVHDisk>();
            // restoreErrorMessage holds the command to run, not an error; it is logged and reused
            // as the failure text.
            if (!this.Context.IsImport || !Context.GenerateNewId)
            {
                attachDiskList = vmConfig.DiskInfos;
                restoreErrorMessage = "Import-VM  -Path \"" + EscapeForDoubleQuotes(Context.ConfigFilePath) + "\" ";
                logs.Add(restoreErrorMessage);
                // The Test-path result only goes to the log; the import runs whatever it reports.
                string cfgTest = PSHelper.ExecuteCommand(Context.Connect, "Test-path -path \"" + EscapeForDoubleQuotes(Context.ConfigFilePath) + "\"");
                logs.Add("check cfg result:" + cfgTest);
            }
            else
            {
                //根磁盘
                haveDiskMapping = true;

                //找根磁盘
                minNumber = vmConfig.DiskInfos.Min(d => d.ControllerNumber);
                // The root disk is the one at the lowest location on the lowest-numbered
                // controller: with disks at controller/location (0,1), (0,0) and (1,0) it is the
                // one at (0,0).
                attachDiskList = vmConfig.DiskInfos.Where(d => d.ControllerNumber == minNumber).ToList().OrderBy(dl => dl.ControllerLocation).ToList();
                string sdiskName = attachDiskList[0].Path.Substring(attachDiskList[0].Path.LastIndexOf(Sep) + 1);
                // A snapshot file name is turned back into its base name by cutting at the last
                // underscore, "sys_A1.avhdx" becomes "sys.vhdx", and GetMappingDiskName then gives
                // the new VM's renamed file.
                if (sdiskName.ToLower().EndsWith(".avhd"))
                    sdiskName = sdiskName.Substring(0, sdiskName.LastIndexOf("_")) + ".vhd";
                else if (sdiskName.ToLower().EndsWith(".avhdx"))
                    sdiskName = sdiskName.Substring(0, sdiskName.LastIndexOf("_")) + ".vhdx";
                sdiskName = GetMappingDiskName(sdiskName);
                systemDiskName = sdiskName;
                logs.Add("generation:" + vmConfig.Generation);
                StringBuilder sbImp = new StringBuilder("");
                sbImp.Append("New-VM -VHDPath \"" + EscapeForDoubleQuotes(Context.RestoreTo.HardDiskDestPath + Sep + sdiskName) + "\"");
                // A generation of 0 in the config is sent as 1.
                sbImp.Append(string.Format(" -Generation {0}", vmConfig.Generation == 0 ? 1 : vmConfig.Generation));
                sbImp.Append(string.Format(" -MemoryStartupBytes {0}", Context.MemorySize));
                sbImp.Append(" -Name \"" + EscapeForDoubleQuotes(Context.NewVMName) + "\"");
                if (!string.IsNullOrEmpty(vmConfig.SwitchName))
                    sbImp.Append(" -SwitchName '" + EscapeForSingleQuotes(vmConfig.SwitchName) + "'");
                var hostCfg = mgr.GetVMHost();
                // CheckHyperVConfig receives the builder and may append further arguments before
                // the command text is taken.
                CMMUtils.CheckHyperVConfig(hostCfg, Context, sbImp, logs);
                restoreErrorMessage = sbImp.ToString();
            }
            vm.TotalPercent += 1;
            this.OnOperationNotice("RestoreVM", "Restore Vm", "Restoring VM", vm.TotalPercent);
            string res = PSHelper.ExecuteCommandWithProcess(Context.Connect, restoreErrorMessage, true);
            logs.Add(res);
            // For a New-VM run whose output mentions "Generation", the command is run again with
            // the generation argument, such as " -Generation 2", cut out of the string.
            if (haveDiskMapping && !(res.IndexOf("Generation") < 0))
            {
                string rep = string.Format(" -Generation {0}", vmConfig.Generation == 0 ? 1 : vmConfig.Generation);
                restoreErrorMessage = restoreErrorMessage.Replace(rep, "");
                res = PSHelper.ExecuteCommandWithProcess(Context.Connect, restoreErrorMessage, true);
            }
            if (!string.IsNullOrEmpty(res) && res.IndexOf("Compare-VM") >= 0 && (!Context.IsImport || !Context.GenerateNewId) && this.configNewPaths.Count > 0)
            {
                logs.Add("move cfg to disk dir");
                foreach (string sxpath in configNewPaths)
                {
                    logs.Add(sxpath);
                    string bbbres = PSHelper.ExecuteCommandWithProcess(Context.Connect, sxpath);
                    if (!string.IsNullOrEmpty(bbbres))
                        logs.Add(bbbres);
                }

                restoreErrorMessage = "Import-VM  -Path \"" + EscapeForDoubleQuotes(this.firstConfigPath + Sep + vm.VmID + Context.RestoreTo.ConfigFileExtensionName) +"\" ";
                logs.Add(restoreErrorMessage);
                res = PSHelper.ExecuteCommandWithProcess(Context.Connect, restoreErrorMessage, true);
            }
            else
            {
                logs.Add("import error,test vm weather exist.");
                // When the VM keeps its id and is already registered under that id, the id itself
                // becomes the result, so the check below treats the import as done.
                if (!Context.GenerateNewId)
                {
                    PSVmInfo vminfo = mgr.GetVM(vm.VmID);
                    if (vminfo != null)
                    {
                        logs.Add("vm has been register auto.");
                        res = vm.VmID.ToLower();
                    }
                }
            }
            bool hasVmId = true;
            bool isvmout = false;
            try
            {
                // Parsing checks that the output is a GUID; when it is not, a VM found under the
                // old id still counts as success, and isvmout marks that case so the disk ACLs are
                // reset later.
                Guid g = new Guid(res);
            }
            catch
            {
                hasVmId = false;
                PSVmInfo vminf = mgr.GetVM(vm.VmID);
                if (vminf != null)
                {
                    isvmout = true;
                    res = vm.VmID;
                    hasVmId = true;
                }
            }
            // Success needs output not starting with "Error:", exactly 36 characters (a GUID in
            // hyphenated form) and a known id.
            if (!res.StartsWith("Error:") && res.Length == 36 && hasVmId)
            {
                this.Context.NewVMID = res;
                if (Context.GenerateNewId)
                {
                    logs.Add("New Vm success: New VMID:" + res);
                    // The new VM gets Context.CpuCores processors; the output of this command is
                    // not checked.
                    PSHelper.ExecuteCommand(Context.Connect, string.Format("Set-VMProcessor -VMName \"{0}\" -Count {1}", EscapeForDoubleQuotes(Context.NewVMName), Context.CpuCores));
                    //修复所有磁盘
                    AttachOtherVHD(vm, attachDiskList, systemDiskName);
                    // Snapshot files of the new VM go to the restore's snapshot folder; output
                    // from Set-VM is logged as a failure but does not fail the restore.
                    string newSnapPath = PSHelper.ExecuteCommand(Context.Connect, "Set-VM -VMName \"" + EscapeForDoubleQuotes(Context.NewVMName) + "\" -SnapshotFileLocation \"" + EscapeForDoubleQuotes(Context.RestoreTo.GetSnapshotPath()) + "\"");
                    if (!string.IsNullOrEmpty(newSnapPath))
                        logs.Add("set snapshot path failed:" + newSnapPath);
                }
                else
                {
                    AttachOtherVHD(vm, attachDiskList, systemDiskName);
                    // For a VM that keeps its id, snapshots are removed after the disks are
                    // re-attached, and its snapshot location is set back from the backup config.
                    mgr.RemoveAllSnapshots(vm.Name, vm.VmID);
                    PSHelper.ExecuteCommand(Context.Connect, "Set-VM -VMName \"" + EscapeForDoubleQuotes(vm.Name) + "\" -SnapshotFileLocation \"" + EscapeForDoubleQuotes(vmConfig.SnapshotFileLocation) + "\"");
                    if (isvmout)
                        SetAcls(vm);
                }
            }
            else
            {
                this.OnOperationNotice("RestoreVM", "Restore VM", "Restore vm failed:" + res, -2);
                logs.Add("还原虚拟机:" + res);
                return WelbelorEnum.GetErrorCode(ErrCodes.ERR_RESTORE_VM_Failed, "Failed to perform virtual machine import operation:" + res);
            }
            return new Tuple<int, string>(0, "attach vm success.");

        }

        /// <summary>
        /// Grants the VM's own account, "NT VIRTUAL MACHINE\" plus the VM id, full control on every
        /// disk now attached, using icacls through PSHelper. An icacls error is logged and the next
        /// disk is still processed; no disks means nothing is done.
        /// </summary>
        private void SetAcls(VmMachineInfo vm)
        {
            logs.Add("set acl");
            var disks = mgr.GetVMHardDrive(vm.Name, vm.VmID, logs);
            if (disks == null || disks.Count == 0)
                return;
            foreach (var disk in disks)
            {
                var acl = "icacls \"" + EscapeForDoubleQuotes(disk.Path) + "\" /grant \"NT VIRTUAL MACHINE\\" + EscapeForDoubleQuotes(vm.VmID) + ":(F)\"";
                string res = PSHelper.ExecuteCommand(Context.Connect,acl);
                if (!string.IsNullOrEmpty(res))
                    logs.Add(" acl=>" + res);
            }
        }

        /// <summary>
        /// Attaches every base disk except the system disk to the controller slot recorded for it
        /// in the backup config. For a new VM each such disk is added to the new VM from the
        /// restore disk folder. For a VM that keeps its id, only disks restored outside the two
        /// main restore folders are handled, and each slot is cleared with Remove-VMHardDiskDrive
        /// before the disk is added back from its original folder.
        /// </summary>
        private void AttachOtherVHD(VmMachineInfo vm, List<VmVHDisk> disks, string systemDiskName)
        {
            //get base disk listed
            List<RestoreVhdInfo> baseFiles = this.Context.VhdFiles.Where(f => (f.IsBaseVhdFile || this.IsPrimaryDisk(f.VhdFile)) && f.VhdFile.ToLower() != systemDiskName.ToLower()).ToList();
            if (!Context.GenerateNewId)
            {
                //ori vm already attach base disk.
                //select base disk not exist in ori vm.
                //attach base disk who not exist in ori vm
                var ordpth = this.PathMappings.Where(p => p.Path.ToLower() != Context.RestoreTo.HardDiskDestPath.ToLower() && p.Path.ToLower() != Context.ShareFolderPath.ToLower()).ToList();
                // When every mapping is the disk folder or the share folder, the VM already has
                // all its disks and nothing is attached.
                if (ordpth.Count == 0)
                    return;
                List<RestoreVhdInfo> removeList = new List<RestoreVhdInfo>();
                foreach (var bfile in baseFiles)
                {
                    // A disk that none of those outside folders lists is dropped from the attach
                    // list.
                    string bfileName = GetOriginDiskName(bfile.VhdFile.Substring(bfile.VhdFile.LastIndexOf(Sep) + 1)).ToLower();
                    if (!ordpth.Any(op => op.Disks.Select(d => d.ToLower()).Contains(bfileName)))
                        removeList.Add(bfile);
                }
                foreach (var rl in removeList)
                    baseFiles.Remove(rl);
            }
            foreach (var disk in baseFiles)
            {
                string baseFileName = disk.VhdFile;
                if (baseFileName.IndexOf(Sep) > 0)
                    baseFileName = baseFileName.Substring(baseFileName.LastIndexOf(Sep) + 1);
                // The slot is found by comparing the base name of each recorded disk path with the
                // disk's backup name, first in the given list and then in the full DiskInfos.
                var attachDisk = disks.Find(d => GetAVHDXBaseName(GetFileLastName(d.Path)).ToLower() == GetOriginDiskName(baseFileName).ToLower());
                if (attachDisk == null && vmConfig.DiskInfos != null)
                    attachDisk = vmConfig.DiskInfos.Find(d => GetAVHDXBaseName(GetFileLastName(d.Path)).ToLower() == GetOriginDiskName(baseFileName).ToLower());
                if (attachDisk == null)
                {
                    logs.Add(" attach disk '" + baseFileName + "' failed, not found origin info in cfg.");
                    // A disk with no recorded slot is skipped; later disks in the list are still
                    // attached.
                    continue;
                }
                //is root disk.
                var csCtrDisks = disks.Where(d => d.ControllerType == attachDisk.ControllerType && d.ControllerNumber == attachDisk.ControllerNumber).ToList();
                if (csCtrDisks.Count > 1)
                {
                    var attachLocs = csCtrDisks.Where(d => d.ControllerLocation == attachDisk.ControllerLocation).ToList();
                    // When two disks on the same controller both claim location 0, this disk moves
                    // to the first free location from 1 to 99, written into the config entry
                    // itself. Example: locations 0, 0 and 1 in use move it to 2.
                    if (attachLocs.Count > 1 && attachDisk.ControllerLocation == 0)
                    {
                        //0 is root disk.
                        int other = 1;
                        for (; other < 100; other++)
                        {
                            var ptDisk = csCtrDisks.Find(d => d.ControllerLocation == other);
                            if (ptDisk == null)
                            {
                                attachDisk.ControllerLocation = other;
                                break;
                            }
                        }
                    }
                }
                string baseDiskPath = attachDisk.Path;
                // For a new VM the recorded path may name a snapshot file; cutting at the last
                // underscore gives the base file, so "D:\VMs\data_A1.avhdx" becomes
                // "D:\VMs\data.vhdx". Only the file name is then kept and mapped to its new name.
                if (this.Context.GenerateNewId)
                {
                    if (baseDiskPath.ToLower().EndsWith(".avhdx"))
                        baseDiskPath = attachDisk.Path.Substring(0, attachDisk.Path.LastIndexOf("_")) + ".vhdx";
                    else if (baseDiskPath.ToLower().EndsWith(".avhd"))
                        baseDiskPath = attachDisk.Path.Substring(0, attachDisk.Path.LastIndexOf("_")) + ".vhd";
                }
                baseDiskPath = GetMappingDiskName(GetFileLastName(baseDiskPath));
                // A VM that keeps its id gets the disk back in the recorded folder; a new VM gets
                // it from the restore disk folder.
                if (!this.Context.GenerateNewId)
                    baseDiskPath = attachDisk.Path.Substring(0, attachDisk.Path.LastIndexOf(Sep) + 1)  + baseDiskPath;
                else
                    baseDiskPath = Context.RestoreTo.HardDiskDestPath + Sep + baseDiskPath;
                if (!this.Context.GenerateNewId)
                {
                    StringBuilder sbRemove = new StringBuilder("Remove-VMHardDiskDrive");
                    sbRemove.Append(" -VmName \"" + EscapeForDoubleQuotes(vm.Name) + "\"");
                    sbRemove.Append(" -ControllerType '" + EscapeForSingleQuotes(Convert.ToString(attachDisk.ControllerType)) + "'");
                    sbRemove.Append(string.Format(" -ControllerNumber '{0}'", attachDisk.ControllerNumber));
                    sbRemove.Append(string.Format(" -ControllerLocation '{0}'", attachDisk.ControllerLocation));
                    // The result of the removal is not checked; the add below runs regardless.
                    var rs = PSHelper.ExecuteCommand(Context.Connect, sbRemove.ToString());
                }
                StringBuilder sbExecute = new StringBuilder("Add-VMHardDiskDrive");
                if (Context.GenerateNewId)
                    sbExecute.Append(" -VmName \"" + EscapeForDoubleQuotes(Context.NewVMName) + "\"");
                else
                    sbExecute.Append(" -VmName \"" + EscapeForDoubleQuotes(vm.Name) + "\"");
                sbExecute.Append(" -ControllerType '" + EscapeForSingleQuotes(Convert.ToString(attachDisk.ControllerType)) + "'");
                sbExecute.Append(string.Format(" -ControllerNumber '{0}'", attachDisk.ControllerNumber));
                sbExecute.Append(string.Format(" -ControllerLocation '{0}'", attachDisk.ControllerLocation));
                sbExecute.Append(" -Path \"" + EscapeForDoubleQuotes(baseDiskPath) + "\"");
                string ret = PSHelper.ExecuteCommand(Context.Connect, sbExecute.ToString());
                // A failed attach is only logged, and the next disk is still attached.
                if (!string.IsNullOrEmpty(ret))
                    logs.Add(string.Format(" attach disk failed, diskName:'{0}', type{1},number:{2},loc:{3}, error:{4}", baseDiskPath, attachDisk.ControllerType, attachDisk.ControllerNumber, attachDisk.ControllerLocation, ret));
            }
        }

        /// <summary>
        /// Points every differencing file at its parent's restored name in the file's mapped
        /// folder, newest backup first, with -IgnoreIdMismatch; the Set-VHD output is not checked,
        /// and files whose VHD info cannot be read are skipped. The pairs set up this way feed the
        /// merge loop below in the same order.
        /// </summary>
        private Tuple<int, string> MergeSnapshot(VmMachineInfo vm, bool remove)
        {
            List<RestoreVhdInfo> baseFiles = Context.VhdFiles.Where(f => f.IsBaseVhdFile || this.IsPrimaryDisk(f.VhdFile)).ToList();
            // No base disk means there is no chain to rebuild; the same check opens ResetVHDChain.
            if (baseFiles.Count == 0)
            {
                this.OnOperationNotice("RestoreVM", "MergeVHD", "The base disk image file was not found", 0 - 2);
                return WelbelorEnum.GetErrorCode(ErrCodes.ERR_RESTORE_VM_FIND_BASE_DISK_FAILED, "The base disk image file was not found");
            }
            var allVhds = Context.VhdFiles.OrderByDescending(f => f.BackupDate).ToList();
            List<Tuple<string, string>> dict = new List<Tuple<string, string>>();
            foreach (RestoreVhdInfo file4 in allVhds)
            {
                if (file4.IsBaseVhdFile || this.IsPrimaryDisk(file4.VhdFile))
                    continue;
                string originName = GetOriginDiskName(GetFileLastName(file4.VhdFile));
                // The folder is looked up by the file's backup name, since PathMappings records
                // names as they were in the backup.
                string fiPath = GetFileMppingPath(originName);

                string dfFile = fiPath + Sep + file4.VhdFile;
                var fi = mgr.GetVhdInfo(dfFile);
                if (!fi.Succeeded || fi.Data == null)
                {
                    continue;
                }
                string srcFile = fi.Data.Path;
                string destFile = fiPath + Sep + GetMappingDiskName(GetFileLastName(fi.Data.ParentPath));
                string cmdMerge1 = "Set-VHD -Path \"" + EscapeForDoubleQuotes(srcFile) + "\" -ParentPath \"" + EscapeForDoubleQuotes(destFile) + "\" -IgnoreIdMismatch";
                string retMerge1 = PSHelper.ExecuteCommandWithProcess(Context.Connect, cmdMerge1);
                dict.Add(new Tuple<string, string>(srcFile, destFile));
            }
            // Merging happens only when remove is set, which the caller sets for a new VM. The
            // chain is then folded into its base, and the disk attached to the new VM needs no
            // snapshot files. A file that fails to merge fails the restore; it is queued in
            // tempCopyFiles, so the cleanup step deletes it.
            if (remove)
            {

                foreach (Tuple<string, string> t in dict)
                {
                    string cmdMerge2 = "Merge-VHD -Path \"" + EscapeForDoubleQuotes(t.Item1) + "\" -Destination \"" + EscapeForDoubleQuotes(t.Item2) + "\"";
                    string retMerge2 = PSHelper.ExecuteCommandWithProcess(Context.Connect, cmdMerge2);
                    if (!string.IsNullOrEmpty(retMerge2))
                    {
                        logs.Add("Warnning: Merge " + t.Item1 + " to " + t.Item2 + " failed: " + retMerge2);
                        this.tempCopyFiles.Add(t.Item1);
                        return WelbelorEnum.GetErrorCode(ErrCodes.ErrMergeVhdFailed, "Merge " + t.Item1 + " to " + t.Item2 + " failed: " + retMerge2);
                    }
                }
            }

            return new Tuple<int, string>(0, "success");
        }

        /// <summary>
        /// 初始化配置信息
        /// </summary>
        private void InitVmConfig(VmMachineInfo vm)
        {
            // Settings come from cfg.txt in the newest backup folder, a JSON BackupVmConfig read
            // with Newtonsoft.Json.
            RestoreFileInfo backupFileInfo = this.Context.BackupFileList[this.Context.BackupFileList.Count - 1];
            string destCfgFile = FormatPath(backupFileInfo.StartPath + Sep + backupFileInfo.Name + Sep + "cfg.txt");
            // A path over 248 characters goes through GetLongPath when long paths are supported.
            if(destCfgFile.Length > 248 && IsSupportLongPath)
            {
                destCfgFile = GetLongPath(destCfgFile, IsSupportLongPath,false);
            }
            // A missing file is only logged; BackupConfigPath then keeps its value, and when it is
            // empty the live VM is used below.
            if (System.IO.File.Exists(destCfgFile))
                this.Context.RestoreTo.BackupConfigPath = destCfgFile;
            else
                logs.Add("cfg file not exist:" + destCfgFile);
            if (!string.IsNullOrEmpty(this.Context.RestoreTo.BackupConfigPath))
            {
                string bufconfig = System.IO.File.ReadAllText(this.Context.RestoreTo.BackupConfigPath);
                BackupVmConfig vmc = JsonConvert.DeserializeObject<BackupVmConfig>(bufconfig);
               
                if (vmc != null)
                {
                    vmConfig = vmc;
                    if (string.IsNullOrEmpty(this.Context.VMId))
                    {
                        // The id from the config fills both Context.VMId and the VM object only
                        // when the caller gave none.
                        this.Context.VMId = vm.VmID = vmConfig.VMId.ToString();
                    }
                    // A new VM without a target folder goes next to the first recorded disk:
                    // "D:\VMs\Web\Virtual Hard Disks\sys.vhdx" gives "D:\VMs\Web\Virtual Hard
                    // Disks". With no recorded disks the host's disk folder from
                    // GetVirtualMachineHardDiskPath is used.
                    if (this.Context.GenerateNewId && string.IsNullOrEmpty(this.Context.TargetFolderPath))
                    {
                        //新建虚拟机，没有指定目标文件夹
                        if (vmc.DiskInfos.Count > 0)
                            this.Context.TargetFolderPath = vmc.DiskInfos[0].Path.Substring(0, vmc.DiskInfos[0].Path.LastIndexOf(Sep));
                        else
                            this.Context.TargetFolderPath = mgr.GetVirtualMachineHardDiskPath(vm,logs);
                    }
                    if (!vmc.DiskInfos.Exists(d => d.Path.ToLower().EndsWith(this.DiskExtension) || d.Path.ToLower().EndsWith(this.DiskSnapshotExtension)))
                    {
                        logs.Add(" rest disk extesion to vhd.");
                        ResetDiskExtension();
                    }
                }
            }
            // Without a usable config, the live VM supplies generation, startup memory, processor
            // count and its two locations. When the VM is not on the host either, GenerateNewId is
            // turned off and vmConfig stays null.
            if (vmConfig == null)
            {
                PSVmInfo vmif = mgr.GetVM(vm.VmID);
                if (vmif == null)
                {
                    this.Context.GenerateNewId = false;
                    return;
                }
                this.vmConfig = new BackupVmConfig();
                if (this.Context.GenerateNewId && string.IsNullOrEmpty(this.Context.TargetFolderPath))
                    this.Context.TargetFolderPath = mgr.GetVirtualMachineHardDiskPath(vm, logs);
                this.vmConfig.Generation = vmif.Generation;
                this.vmConfig.MemoryStartup = vmif.MemoryStartup;
                this.vmConfig.ProcessorCount = vmif.ProcessorCount;
                this.vmConfig.ConfigurationLocation = vmif.ConfigurationLocation;
                this.vmConfig.SnapshotFileLocation = vmif.SnapshotFileLocation;
            }
            // An empty switch name takes the host's first switch, or "" when the host has none. A
            // new VM keeps its recorded switch only when a switch of that name exists on the host,
            // compared case-insensitively, otherwise it falls back the same way; a VM keeping its
            // id keeps the name unchecked.
            if (string.IsNullOrEmpty(vmConfig.SwitchName))
            {
                List<PSwitch> swithList = mgr.GetVMSwitch(logs);
                vmConfig.SwitchName = (swithList == null || swithList.Count == 0) ? "" : swithList[0].Name;
            }
            else
            {
                if (Context.GenerateNewId)
                {
                    List<PSwitch> swithList = mgr.GetVMSwitch(logs);
                    if (swithList != null)
                    {
                        PSwitch swh = swithList.Find(s => s.Name.ToLower() == vmConfig.SwitchName.ToLower());
                        if (swh == null)
                            vmConfig.SwitchName = swithList.Count == 0 ? "" : swithList[0].Name;

                    }
                    else
                    {
                        vmConfig.SwitchName = "";
                    }
                }
            }
        }

        /// <summary>
        /// 清理临时资源
        /// </summary>
        /// <param name="isSuccess">是否成功</param>
        private void ClearUp(bool isSuccess)
        {
            // On failure, every folder the task created (the InitRestorePath methods add them to
            // CopyFiles) joins the delete list.
            if (!isSuccess)
            {
                tempCopyFiles.AddRange(Context.CurrentTask.CopyFiles);
            }
            configNewPaths.Clear();
            List<string> tmpTempCopyFiles = new List<string>();
            foreach (var file in tempCopyFiles)
            {
                logs.Add("clear file:" + file+" ");
                // Drive roots such as "D:" and "D:\" and the two default Hyper-V folders are never
                // deleted, whatever the list holds.
                if ((file.Length == 2 && file.EndsWith(":")) || (file.Length == 3 && file.EndsWith(":\\")))
                    continue;
                if (file == @"C:\ProgramData\Microsoft\Windows\Hyper-V" || file == @"C:\Users\Public\Documents\Hyper-V")
                {
                    continue;
                }
                try
                {
                    // A UNC path outside a new-VM import is deleted with System.IO from this
                    // process; every other path goes through PowerShell, RD -recurse first and
                    // Remove-Item -Recurse -Force second.
                    if (file.StartsWith("\\\\") && (!this.Context.IsImport || !this.Context.GenerateNewId))
                    {
                        //远程备份，不能使用remove-Item
                        try
                        {
                            if (System.IO.File.Exists(file))
                                System.IO.File.Delete(file);
                            else if (System.IO.Directory.Exists(file))
                                System.IO.Directory.Delete(file, true);
                        }
                        catch(Exception eobj) { logs.Add("clear:" + file + " error:" + eobj.Message); }
                    }
                    else
                    {
                        string eMsg = PSHelper.ExecuteCommandWithProcess(Context.Connect, "RD \"" + EscapeForDoubleQuotes(file) + "\" -recurse");
                        if (!string.IsNullOrEmpty(eMsg))
                        {
                            logs.Add("clear:" + file + " error:" + eMsg);
                            eMsg = PSHelper.ExecuteCommandWithProcess(Context.Connect, "Remove-Item -Path \"" + EscapeForDoubleQuotes(file) + "\" -Recurse -Force");
                            if (!string.IsNullOrEmpty(eMsg))
                            {
                                // Only paths both PowerShell commands failed on are kept for a
                                // later pass; a System.IO failure is logged and dropped.
                                tmpTempCopyFiles.Add(file);
                                logs.Add("clear1:" + file + " error:" + eMsg);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    logs.Add("clear up file failed:" + file + ", message:" + e.Message);
                    continue;
                }
            }

            // The list is replaced by the failures, so an empty list after this call means nothing
            // is left to retry.
            this.tempCopyFiles.Clear();
            this.tempCopyFiles.AddRange(tmpTempCopyFiles);
        }

        /// <summary>
        /// 重置虚拟磁盘文件链
        /// </summary>
        /// <returns></returns>
        private int ResetVHDChain()
        {
            // For each base disk, gathers the files whose names start with its name before ".vhd"
            // plus an underscore, newest first, and sets each differencing file's parent with
            // Set-VHD. The parent comes from vmConfig.DiskChains by file name, or else from the
            // file's own VHD info; names pass through GetMappingDiskName and folders come from
            // PathMappings. Returns 0, or an error code when no base disk exists or a link cannot
            // be set.
            List<RestoreVhdInfo> baseFiles = Context.VhdFiles.Where(f => f.IsBaseVhdFile || this.IsPrimaryDisk(f.VhdFile)).ToList();
            if (baseFiles.Count == 0)
            {
                this.OnOperationNotice("RestoreVM", "MergeVHD", "The base disk image file was not found", 0 - 2);
                return (int)ErrCodes.ERR_RESTORE_VM_FIND_BASE_DISK_FAILED;
            }
            foreach (RestoreVhdInfo file4 in baseFiles)
            {
                //Reset disk file chain
                string file4Name = file4.VhdFile;
                if (file4Name.IndexOf(Sep) > 0)
                    file4Name = file4Name.Substring(file4Name.LastIndexOf(Sep) + 1);
                //加载对应的文件、
                List<RestoreVhdInfo> chainDisks = Context.VhdFiles.Where(vf => vf.VhdFile.StartsWith((file4Name.Substring(0, file4Name.ToLower().IndexOf(".vhd")) + "_"))).ToList().OrderByDescending(f => f.BackupDate).ToList();
                int chainCount = -1;
                foreach (RestoreVhdInfo dmDisk in chainDisks)
                {
                    ++chainCount;
                    if (dmDisk.VhdFile == file4.VhdFile)
                        continue;
                    string vfName = dmDisk.VhdFile;
                    if (vfName.IndexOf(Sep) > 0)
                        vfName = vfName.Substring(vfName.LastIndexOf(Sep) + 1);
                    string parentFile = "";
                    foreach (var cnDisk in vmConfig.DiskChains)
                    {
                        if (GetFileLastName(cnDisk.Path).ToLower() == vfName.ToLower())
                        {
                            parentFile = GetMappingDiskName(GetFileLastName(cnDisk.ParentPath));
                            break;
                        }
                    }
                    string oriDir = GetFileMppingPath(GetOriginDiskName(vfName));
                    // A file with no parent in the config and none readable from its VHD info is
                    // left as it is.
                    if (string.IsNullOrEmpty(parentFile))
                    {
                        var dInf = mgr.GetVhdInfo(oriDir + Sep + vfName);
                        if (!dInf.Succeeded || dInf.Data == null || string.IsNullOrEmpty(dInf.Data.ParentPath))
                        {
                            continue;
                        }
                        parentFile = GetMappingDiskName(GetFileLastName(dInf.Data.ParentPath));
                    }
                    string oriParDir = GetFileMppingPath(GetOriginDiskName(parentFile));
                    string cmdMerge1 = string.Format("Set-VHD -Path \"" + EscapeForDoubleQuotes(oriDir + Sep + vfName) + "\" -ParentPath \"" + EscapeForDoubleQuotes(oriParDir + Sep + parentFile) + "\"", new object[0]);
                    string retMerge1 = PSHelper.ExecuteCommandWithProcess(Context.Connect, cmdMerge1);
                    if (!string.IsNullOrEmpty(retMerge1))
                    {
                        var infC = mgr.GetVhdInfo(oriDir + Sep + vfName);
                        // An error is tolerated when reading the file back shows the expected
                        // parent path already set, compared case-insensitively; otherwise the
                        // whole reset fails.
                        if (infC.Succeeded && infC.Data.ParentPath.ToLower() == (oriParDir + Sep + parentFile).ToLower())
                        {
                            continue;
                        }
                        logs.Add("Reset disk chain failed，FromFile:" + vfName + ", ToFile:" + parentFile + ", Error:" + retMerge1);
                        this.OnOperationNotice("RestoreVM", "MergeVHD", "Reset disk chain failed，Error:" + retMerge1, 0 - 2);
                        return (int)ErrCodes.ERR_RESTORE_VM_RESET_VHD_CHAIN_FAILED;
                    }
                }
            }
            return 0;
        }

       
        /// <summary>
        /// 获取这个路径，如果存在则返回原路径
        /// </summary>
        /// <param name="srcPath"></param>
        /// <returns></returns>
        private Tuple<int, PathMapping> GetSharePath(string srcPath, bool useRootShare, bool isFile)
        {
            // Returns the PathMapping for a folder on the target host, creating one on first use.
            // With isFile the folder is the part before the last separator, and the file name is
            // added to the mapping's Disks, which GetFileMppingPath later searches. An existing
            // mapping whose connection failed is connected again.
            string path = srcPath;
            string fileName = "";
            if (isFile)
            {
                path = srcPath.Substring(0, srcPath.LastIndexOf(Sep));
                fileName = GetFileLastName(srcPath);
            }
            PathMapping pmp = PathMappings.Find(p => p.Path.ToLower() == path.ToLower());
            if (pmp != null)
            {
                if (!pmp.Disks.Exists(d => d.ToLower() == fileName.ToLower()))
                    pmp.Disks.Add(fileName);
                if (!pmp.ConnectSucess)
                {
                    int connRes = ConnectToShare(cnet, path, pmp.ShareName, logs, useRootShare);
                    if (connRes == 0)
                        pmp.ConnectSucess = true;
                }
                return new Tuple<int, PathMapping>(0, pmp);
            }
            // A new share name joins "AR_", the task id and the current time down to millionths of
            // a second.
            string shareName = string.Format("AR_{0}_{1}", Context.CurrentTask.TaskID, DateTime.Now.ToString("yyyyMMdd_HHmmss.ffffff"));
            string remotePath = "";
            // Drive-root input uses the administrative share: "D:" becomes "D:\" with share "D$",
            // and a deeper path with useRootShare keeps the rest as remotePath, so "D:\VMs\Web"
            // gives "D$" plus "VMs\Web".
            if (srcPath.EndsWith(":") && srcPath.Length == 2)
            {
                path += Sep;
                useRootShare = true;
            }
            if (srcPath.Length == 3 && srcPath.Substring(1) == ":\\")
                useRootShare = true;
            if (useRootShare)
            {
                shareName = path.Substring(0, 1) + "$";
                remotePath = path.Length > 3 ? path.Substring(3) : "";
            }
            bool connc = true;
            // On the local host no share is used: SharePath is the folder itself and ShareName is
            // empty, which DestroyImp skips.
            if (!mgr.IsLocal)
            {
                int connRes = ConnectToShare(cnet, path, shareName, logs, useRootShare);
                if (connRes != 0)
                {
                    connc = false;
                    logs.Add(string.Format("Create share failed. ErrorCode:{0}", connRes));
                    // A connection failure returns its code with no mapping recorded, so a later
                    // call for the same folder starts from scratch.
                    return new Tuple<int, PathMapping>(connRes, null);
                }
            }
            else
            {
                shareName = "";
            }

            pmp = new PathMapping()
            {
                Path = path,
                ShareName = shareName,
                ConnectSucess = connc,
                SharePath = mgr.IsLocal ? path : (string.IsNullOrEmpty(remotePath) ? mgr.GetFullNetSharePath(shareName) : mgr.GetFullNetSharePath(shareName) + remotePath)
            };
            if (isFile)
                pmp.Disks.Add(fileName);
            this.PathMappings.Add(pmp);
            return new Tuple<int, PathMapping>(0, pmp);
        }

        /// <summary>
        /// Resets Context.TotalSize to 0, then sends each backup folder to StatFileSize with
        /// forward slashes turned into the platform separator and the path formatted; the first
        /// non-zero result is returned. The cleaned path is written back as StartPath only after
        /// its entry succeeds. It runs before InitRestorePath, whose disk space checks read
        /// Context.TotalSize.
        /// </summary>
        private Tuple<int, string> StatTotalSize(VmMachineInfo vm)
        {
            logs.Add("begin stat total size..");
            this.Context.TotalSize = 0;
            foreach (RestoreFileInfo RestoreFileInfo in Context.BackupFileList)
            {
                string startPath = RestoreFileInfo.StartPath.Replace('/', System.IO.Path.DirectorySeparatorChar).Trim();
                logs.Add("  bf:" + startPath);
                startPath = FormatPath(startPath);
                logs.Add(" total size.");
                var dir = StatFileSize(startPath + Sep + RestoreFileInfo.Name, logs, 0, IsSupportLongPath);
                if (dir.Item1 != 0)
                {
                    return dir;
                }
                RestoreFileInfo.StartPath = startPath;
            }
            return new Tuple<int, string>(0, "success");
        }

        /// <summary>
        /// Builds the progress state shared by every copy in this run. NoticeSize is TotalSize /
        /// 100 * 100 / CopyPercent: with TotalSize 8600 and CopyPercent 86 that is 8600 / 100 = 86,
        /// then 86 * 100 = 8600, then 8600 / 86 = 100.
        /// </summary>
        private CopyContext InitCopyContext()
        {
            CopyContext copyContext = new CopyContext();
            copyContext.TotalSize = Context.TotalSize;//获取总大小中获取
            copyContext.CopyPercent = 86;
            copyContext.Success = true;
            copyContext.CurrentTask = this.Context.CurrentTask;
            copyContext.NoticeSize = copyContext.TotalSize / 100 * 100 / copyContext.CopyPercent;
            if (this.Context.GenerateNewId)
                copyContext.NewVmName = Context.NewVMName;
            copyContext.SupportLongPath = this.IsSupportLongPath;
            return copyContext;
        }
        

        /// <summary>
        /// Brings all backup files to the target host. Sizes come first for the disk space check in
        /// InitRestorePath, then the target folders and their share, then removal of the existing
        /// VM for an in-place restore, then the disks, then the Snapshots and Virtual Machines
        /// files for a VM keeping its id, and last the merges listed in merge.txt. Any step's
        /// failure returns at once.
        /// </summary>
        private Tuple<int, string> DownloadFiles(RestoreContext Context, VmMachineInfo vm)
        {
            this.OnOperationNotice("RestoreVM", "DownloadFile", "checkDirectroy", vm.TotalPercent);

            //Stat snap size...
            Tuple<int, string> retStat = StatTotalSize(vm);
            if (retStat.Item1 != 0)
                return retStat;
            vm.TotalPercent = 6;
            OnOperationNotice("Restore", "Import", "downloading file", vm.TotalPercent);
            int retPath = this.InitRestorePath(this.Context, vm);
            if (retPath != 0)
                return WelbelorEnum.GetErrorCode((ErrCodes)Enum.ToObject(typeof(ErrCodes), retPath), "");
            vm.FullExportPath = this.Context.ShareFolderPath;
            // This mapping is the first in PathMappings; DownloadHardDisk borrows its share name
            // when it records the disk folder.
            Tuple<int, PathMapping> pm = this.GetSharePath(Context.ShareFolderPath,false,false);
            if (pm.Item1 != 0)
                return WelbelorEnum.GetErrorCode((ErrCodes)Enum.ToObject(typeof(ErrCodes), pm.Item1), "");
            string destPath = pm.Item2.SharePath;
            // The last part of the disk folder, such as "Virtual Hard Disks", is appended to the
            // share path to form the copy target, and is left off when the share path equals that
            // name. Example: share path "\\host\AR_x" gives "\\host\AR_x\Virtual Hard Disks".
            string vmName = GetFileLastName(Context.RestoreTo.HardDiskDestPath);
            if (destPath == vmName)
                vmName = "";
            if (this.Context.CurrentTask.TaskStatus == (int)AsynFileTask.TaskState.Canceled)
            {
                logs.Add("Task has been cancelled.");
                return WelbelorEnum.GetErrorCode(ErrCodes.Task_Cancelled);
            }
            vm.TotalPercent = 7;
            OnOperationNotice("Restore", "Import", "remove vm", vm.TotalPercent);

            // Only a restore over the existing VM removes it before copying; an import leaves the
            // host's VMs alone.
            if (!this.Context.IsImport)
            {
                var restVm = RemoveVirtualMachine(vm);
                if (restVm.Item1 != 0)
                {
                    logs.Add(restVm.Item2);
                    return restVm;
                }
            }

            vm.TotalPercent = 8;
            OnOperationNotice("Restore", "Import", "copy file", vm.TotalPercent);
            logs.Add("begin copy file..");
            CopyContext copyContext = this.InitCopyContext();
            string bfDestPath = string.IsNullOrEmpty(vmName) ? destPath : destPath.EndsWith(Sep) ? destPath + vmName : destPath + Sep + vmName;
            Tuple<int, string> ret8 = DownloadHardDisk(vm, copyContext, bfDestPath);
            if (ret8.Item1 != 0)
            {
                return ret8;
            }
            // Config and snapshot files are copied only when the VM keeps its id; a new VM is
            // created from its root disk with New-VM instead.
            if (!this.Context.GenerateNewId)
            {
                Tuple<int, PathMapping> pms = GetSharePath(Context.RestoreTo.SnapshotDestPath,false,false);
                if (pms.Item1 != 0)
                    return WelbelorEnum.GetErrorCode((ErrCodes)Enum.ToObject(typeof(ErrCodes), pms.Item1), "");
                string snapPath = pms.Item2.SharePath;
                Tuple<int, PathMapping> pmc = GetSharePath(Context.RestoreTo.ConfigDestPath,false,false);
                if (pmc.Item1 != 0)
                    return WelbelorEnum.GetErrorCode((ErrCodes)Enum.ToObject(typeof(ErrCodes), pmc.Item1), "");
                string cfgPath = pmc.Item2.SharePath;
                Tuple<int, string> ret_1 = DownloadConfig(vm, copyContext, destPath, snapPath, cfgPath);
                if (ret_1.Item1 != 0)
                {
                    return ret_1;
                }
            }
            // Merges run against the hard disk folder; a failure code is returned with a fixed
            // message.
            int retMerge = MergeVHD(Context.RestoreTo.HardDiskDestPath, vm);
            if (retMerge != 0)
                return new Tuple<int, string>(retMerge, "merge vhd failed.");
            logs.Add("copy and merge vhd success.");
            vm.TotalPercent += 2;
            OnOperationNotice("RestoreVM", "download", "MergeVhd", vm.TotalPercent);
            return new Tuple<int, string>(0, "success");

        }
        /// <summary>
        /// 初始化还原路径
        /// </summary>
        private int InitRestorePath(RestoreContext context, VmMachineInfo vm)
        {
            // Sets up the target folders from the newest backup and picks the config extension. An
            // import or new VM goes through InitRestorePathForNewVM, which can fail; otherwise
            // InitRestorePathForOriVM runs. The extension starts as ".vmcx" and becomes ".xml"
            // when the backup's Virtual Machines folder holds any .xml file.
            RestoreFileInfo fi = this.Context.BackupFileList[this.Context.BackupFileList.Count - 1];
            if (Context.IsImport || Context.GenerateNewId)
            {
                logs.Add("init res for new vm");
                int retPath = this.InitRestorePathForNewVM(vm);
                if (retPath != 0)
                    return retPath;
                this.Context.RestoreTo.ConfigFileExtensionName = ".vmcx";
            }
            else
            {
                logs.Add("init res for ori vm");
                this.InitRestorePathForOriVM(vm);
                logs.Add(" read cfg.");
                this.Context.RestoreTo.ConfigFileExtensionName = ".vmcx";
            }

            string bufPath = fi.StartPath + Sep + fi.Name;
            string cfgPath = fi.StartPath + Sep + fi.Name + Sep + "Virtual Machines";


            // This block only logs the config folder; cfgPath keeps the same value whatever it
            // finds.
            if (System.IO.Directory.Exists(bufPath))
            {
                string[] dr = System.IO.Directory.GetDirectories(bufPath);
                if (dr.Length != 0)
                    cfgPath = fi.StartPath + Sep + fi.Name + Sep + "Virtual Machines";
                logs.Add(" cfg path:" + cfgPath);
            }
            //判断配置文件后缀
            if (System.IO.Directory.Exists(cfgPath))
            {
                string[] files = System.IO.Directory.GetFiles(cfgPath);

                string xmlFile = files.Where(f => f.ToLower().EndsWith(".xml")).FirstOrDefault();
                if (!string.IsNullOrEmpty(xmlFile))
                    this.Context.RestoreTo.ConfigFileExtensionName = ".xml";
            }
            logs.Add(" init res complete.");
            // A bare drive such as "D:" becomes "D:\", a root path that GetSharePath maps to the
            // drive's root share.
            if (this.Context.ShareFolderPath.EndsWith(":"))
                this.Context.ShareFolderPath += Sep;
            return 0;
        }

        /// <summary>
        /// For a live VM, the config and snapshot folders come from its locations and the disk
        /// folder from its root disk: "D:\VMs\Web\Virtual Hard Disks\sys.vhdx" gives disk folder
        /// "D:\VMs\Web\Virtual Hard Disks" and share folder "D:\VMs\Web". A VM without disks uses
        /// the public Hyper-V folders. A VM missing from the host falls back to the backup config
        /// and then to the default folders.
        /// </summary>
        private void InitRestorePathForOriVM(VmMachineInfo vm)
        {
            PSVmInfo vmInfo = mgr.GetVM(vm.VmID);
            if (vmInfo != null)
            {
                Context.RestoreTo.ConfigDestPath = System.IO.Path.Combine(vmInfo.ConfigurationLocation, "Virtual Machines");
                Context.RestoreTo.SnapshotDestPath = System.IO.Path.Combine(vmInfo.SnapshotFileLocation, "Snapshots");
                var hds = mgr.GetVMHardDrive(vm.Name, vm.VmID, logs);

                if (hds == null || hds.Count == 0)
                {
                    Context.RestoreTo.HardDiskDestPath = @"C:\Users\Public\Documents\Hyper-V\Virtual Hard Disks";
                    Context.ShareFolderPath = @"C:\Users\Public\Documents\Hyper-V";
                }
                else
                {
                    int minNumber = hds.Min(d => d.ControllerNumber);
                    var diskList = hds.Where(d => d.ControllerNumber == minNumber).ToList().OrderBy(dl => dl.ControllerLocation).ToList();
                    string hdDir = diskList[0].Path.Substring(0, diskList[0].Path.LastIndexOf(Sep));

                    Context.RestoreTo.HardDiskDestPath = hdDir;
                    if (hdDir.LastIndexOf(Sep) > 0)
                        Context.ShareFolderPath = hdDir.Substring(0, hdDir.LastIndexOf(Sep));
                    else
                        Context.ShareFolderPath = hdDir;

                }
            }
            else
            {
                if (!string.IsNullOrEmpty(this.Context.RestoreTo.BackupConfigPath))
                {
                    string bufconfig = System.IO.File.ReadAllText(this.Context.RestoreTo.BackupConfigPath);
                    BackupVmConfig vmc = JsonConvert.DeserializeObject<BackupVmConfig>(bufconfig);
                    if (vmc != null)
                    {
                        Context.RestoreTo.ConfigDestPath = System.IO.Path.Combine(vmc.ConfigurationLocation, "Virtual Machines");
                        Context.RestoreTo.SnapshotDestPath = System.IO.Path.Combine(vmc.SnapshotFileLocation, "Snapshots");
                        // Min on an empty DiskInfos throws, and that exception reaches ImportVM's
                        // catch.
                        int minNumber = vmc.DiskInfos.Min(d => d.ControllerNumber);
                        var diskList = vmc.DiskInfos.Where(d => d.ControllerNumber == minNumber).ToList().OrderBy(dl => dl.ControllerLocation).ToList();
                        string hdDir = diskList[0].Path.Substring(0, diskList[0].Path.LastIndexOf(Sep));
                        Context.RestoreTo.HardDiskDestPath = hdDir;
                        if (hdDir.LastIndexOf(Sep) > 0)
                            Context.ShareFolderPath = hdDir.Substring(0, hdDir.LastIndexOf(Sep));
                        else
                            Context.ShareFolderPath = hdDir;
                    }
                }
                if (string.IsNullOrEmpty(Context.RestoreTo.ConfigDestPath))
                {
                    Context.RestoreTo.ConfigDestPath = System.IO.Path.Combine(@"C:\ProgramData\Microsoft\Windows\Hyper-V", "Virtual Machines");
                    Context.RestoreTo.SnapshotDestPath = System.IO.Path.Combine(@"C:\ProgramData\Microsoft\Windows\Hyper-V", "Snapshots");
                    Context.RestoreTo.HardDiskDestPath = System.IO.Path.Combine(@"C:\Users\Public\Documents\Hyper-V", "Virtual Hard Disks");
                    Context.ShareFolderPath = @"C:\Users\Public\Documents\Hyper-V";
                }
            }
            // Each folder is created with MD, and only creations with no output join CopyFiles,
            // which ClearUp deletes after a failed restore. MD reports an error for a folder that
            // already exists, so existing folders are not queued.
            string ret2 = PSHelper.ExecuteCommandWithProcess(Context.Connect, "MD -path \"" + EscapeForDoubleQuotes(Context.RestoreTo.HardDiskDestPath) + "\"");
            if (string.IsNullOrEmpty(ret2))
                Context.CurrentTask.CopyFiles.Add(Context.RestoreTo.HardDiskDestPath);
            ret2 = PSHelper.ExecuteCommandWithProcess(Context.Connect, "MD -path \"" + EscapeForDoubleQuotes(Context.RestoreTo.ConfigDestPath) + "\"");
            if (string.IsNullOrEmpty(ret2))
                Context.CurrentTask.CopyFiles.Add(Context.RestoreTo.ConfigDestPath);
            ret2 = PSHelper.ExecuteCommandWithProcess(Context.Connect, "MD -path \"" + EscapeForDoubleQuotes(Context.RestoreTo.SnapshotDestPath) + "\"");
            if (string.IsNullOrEmpty(ret2))
                Context.CurrentTask.CopyFiles.Add(Context.RestoreTo.SnapshotDestPath);
        }
        /// <summary>
        /// Creates the folder tree for a new VM, the target folder plus NewVMName with Virtual Hard
        /// Disks, Virtual Machines and Snapshots inside, after a free-space check. Returns 0 or the
        /// error code of the failing check.
        /// </summary>
        private int InitRestorePathForNewVM(VmMachineInfo vm)
        {
            if (!string.IsNullOrEmpty(Context.TargetFolderPath))
            {
                //目标文件夹已指定，检查路径存在。
                string bufString = PSHelper.ExecuteCommand(Context.Connect, "Test-Path \"" + EscapeForDoubleQuotes(Context.TargetFolderPath) + "\"");
                // A failing or false Test-Path triggers one MD and one more test; a second false
                // or error returns ERR_Create_IO_Folder_Failed.
                if (bufString == null || bufString.StartsWith("Error:") || bufString.ToLower() == "false")
                {
                    PSHelper.ExecuteCommand(Context.Connect, "MD -path \"" + EscapeForDoubleQuotes(Context.TargetFolderPath) + "\"");
                    bufString = PSHelper.ExecuteCommand(Context.Connect, "Test-Path \"" + EscapeForDoubleQuotes(Context.TargetFolderPath) + "\"");
                    if (bufString == null || bufString.StartsWith("Error:") || bufString.ToLower() == "false")
                        return (int)ErrCodes.ERR_Create_IO_Folder_Failed;
                }
                //检查空间
                int diskCheckRet = diskHelper.CheckDiskSpace(vm, Context.ScopeWin32, (double)Context.TotalSize, logs, Context.TargetFolderPath.Substring(0, 1));
                if (diskCheckRet != (int)ErrCodes.Success)
                    return diskCheckRet;
                vm.ExportPath = FormatPath(Context.TargetFolderPath + Sep + Context.NewVMName);
                string ret = PSHelper.ExecuteCommandWithProcess(Context.Connect, "MD -path \"" + EscapeForDoubleQuotes(vm.ExportPath) + "\"");
                if (string.IsNullOrEmpty(ret))
                    Context.CurrentTask.CopyFiles.Add(vm.ExportPath);
                Context.ShareFolderPath = vm.ExportPath;
            }
            else
            {
                // Without a target, CheckDiskSpace is called without a drive, and vm.ExportPath is
                // read after it as the base folder.
                int diskCheckRet = diskHelper.CheckDiskSpace(vm, Context.ScopeWin32, (double)Context.TotalSize, logs);
                if (diskCheckRet != (int)ErrCodes.Success)
                    return diskCheckRet;
                Context.TargetFolderPath = vm.ExportPath;
                vm.ExportPath = FormatPath(vm.ExportPath + Sep + Context.NewVMName);
                string ret = PSHelper.ExecuteCommandWithProcess(Context.Connect, "MD -path \"" + EscapeForDoubleQuotes(vm.ExportPath) + "\"");
                if (string.IsNullOrEmpty(ret))
                    Context.CurrentTask.CopyFiles.Add(vm.ExportPath);
                Context.ShareFolderPath = vm.ExportPath;
            }

            // Example: export path "E:\VMs\Web-1" gives "E:\VMs\Web-1\Virtual Hard Disks",
            // "E:\VMs\Web-1\Virtual Machines" and "E:\VMs\Web-1\Snapshots".
            Context.RestoreTo.HardDiskDestPath = vm.ExportPath + Sep + "Virtual Hard Disks";
            Context.RestoreTo.ConfigDestPath = vm.ExportPath + Sep + "Virtual Machines";
            Context.RestoreTo.SnapshotDestPath = vm.ExportPath + Sep + "Snapshots";
            string ret2 = PSHelper.ExecuteCommandWithProcess(Context.Connect, "MD -path \"" + EscapeForDoubleQuotes(Context.RestoreTo.HardDiskDestPath) + "\"");
            if (string.IsNullOrEmpty(ret2))
                Context.CurrentTask.CopyFiles.Add(Context.RestoreTo.HardDiskDestPath);
            ret2 = PSHelper.ExecuteCommandWithProcess(Context.Connect, "MD -path \"" + EscapeForDoubleQuotes(Context.RestoreTo.ConfigDestPath) + "\"");
            if (string.IsNullOrEmpty(ret2))
                Context.CurrentTask.CopyFiles.Add(Context.RestoreTo.ConfigDestPath);
            ret2 = PSHelper.ExecuteCommandWithProcess(Context.Connect, "MD -path \"" + EscapeForDoubleQuotes(Context.RestoreTo.SnapshotDestPath) + "\"");
            if (string.IsNullOrEmpty(ret2))
                Context.CurrentTask.CopyFiles.Add(Context.RestoreTo.SnapshotDestPath);

            return 0;
        }
        /// <summary>
        /// 从backupFileInfo里下载硬盘文件
        /// </summary>
        /// <param name="vm"></param>
        /// <param name="copyContext"></param>
        /// <param name="destPath"></param>
        /// <returns></returns>
        private Tuple<int, string> DownloadHardDisk(VmMachineInfo vm, CopyContext copyContext, string destPath)
        {
            logs.Add(" begin download hard disk.");
            string fullDestPath = FormatPath(destPath);
            // dicDiskNames is rebuilt from scratch on every run, and copyContext receives the same
            // dictionary object.
            dicDiskNames.Clear();
            foreach (RestoreFileInfo backupFileInfo in Context.BackupFileList)
            {
                // The backup share is reconnected before each backup folder, and again before each
                // copy below.
                if (Context.LocationType == BackupLocationType.NetPath)
                    mgr.ConnectNetShare(cnet, StoreSharePath, sharePaths, Context.UserName, Context.Password, logs);
                string backupFullPath = backupFileInfo.StartPath + Sep + backupFileInfo.Name;
                // LoadConfig adds this folder's chain entries to AllChains, which grows across all
                // backup folders.
                this.LoadConfig(backupFullPath);
                var writeTime = backupFileInfo.LastWriteTime;
                string backFilepath = backupFullPath + Sep + "Virtual Hard Disks";
                backFilepath = GetLongPath(backFilepath, IsSupportLongPath);
                var dd = mgr.ListDirectory(backFilepath, true, logs);
                var vhdFiles = new List<PSFileInfo>();
                // Base disks are listed before snapshot files, so RenameDiskFileName has already
                // named each base when its snapshot files come through.
                vhdFiles.AddRange(dd.Datas.Where(d => d.Name.ToLower().EndsWith(".vhd") || d.Name.ToLower().EndsWith(".vhdx")));
                vhdFiles.AddRange(dd.Datas.Where(d => d.Name.ToLower().EndsWith(".avhd") || d.Name.ToLower().EndsWith(".avhdx")));
                foreach (var vhd in vhdFiles)
                {
                    // Every file takes its backup folder's write time, which GetVhdFiles uses as
                    // the backup date unless a disk tree entry overrides it.
                    vhd.LastWriteTime = writeTime;
                    Context.RestoreTo.RestoreFiles.Add(vhd);

                    if (!this.Context.GenerateNewId)
                    {

                    }
                    else
                    {
                        RenameDiskFileName(vhd);
                    }
                }
                copyContext.dicDiskMapping = dicDiskNames;
                // For a new VM this list is empty, so every file takes the branch without a
                // recorded disk and lands in the restore disk folder.
                var diskInfo = GetBackupDiskInfos();


                foreach (PSFileInfo file in vhdFiles)
                {
                    string renFile = file.Name;
                    string originName = GetOriginDiskName(file.Name);

                    // A recorded disk is matched by exact file name, then by the recorded base
                    // name against the file name, then base name against base name.
                    var bakDisk = diskInfo.Find(d => GetFileLastName(d.Path).ToLower() == originName.ToLower());
                    if (bakDisk == null)
                        bakDisk = diskInfo.Find(d => GetAVHDXBaseName(d.Path).ToLower() == originName.ToLower());
                    if (bakDisk == null)
                        bakDisk = diskInfo.Find(d => GetAVHDXBaseName(d.Path).ToLower() == GetAVHDXBaseName(originName).ToLower());
                    #region 没有成功还原的磁盘
                    if (bakDisk == null)
                    {
                        string dire = Context.RestoreTo.HardDiskDestPath;
                        // For a UNC target the server part is removed before connecting:
                        // "\\host\AR_x\Virtual Hard Disks" becomes "AR_x\Virtual Hard Disks".
                        if (fullDestPath.StartsWith("\\\\"))
                        {
                            string destTemp = fullDestPath.Substring(2);
                            if (destTemp.StartsWith("?"))
                                destTemp = destTemp.Substring(2);
                            if (destTemp.ToLower().StartsWith("unc"))
                                destTemp = destTemp.Substring(3);
                            destTemp = destTemp.Substring(destTemp.Split(System.IO.Path.DirectorySeparatorChar)[0].Length + 1);
                            mgr.ConnectNetShare(cnet, destTemp, sharePaths, null, null, logs, true);
                        }
                        if (Context.LocationType == BackupLocationType.NetPath)
                            mgr.ConnectNetShare(cnet, StoreSharePath, sharePaths, Context.UserName, Context.Password, logs);
                        logs.Add("cp file from：'" + backFilepath + Sep + originName + "',to:'" + fullDestPath + Sep + renFile + "' ");
                        copyContext.Logs.Clear();
                        CopyFile(backFilepath + Sep + originName, fullDestPath + Sep + renFile, vm, copyContext);
                        logs.AddRange(copyContext.Logs);
                        // The file is recorded under the disk folder's mapping so
                        // GetFileMppingPath finds it later; a new mapping borrows the share name
                        // of the first mapping, the one made for ShareFolderPath.
                        PathMapping pmc = this.PathMappings.Find(p => p.Path.ToLower() == dire.ToLower());
                        if (pmc != null)
                        {
                            pmc.Disks.Add(originName);
                        }
                        else
                        {
                            pmc = new PathMapping() { Path = dire, ShareName = this.PathMappings[0].ShareName, SharePath = fullDestPath };
                            pmc.Disks.Add(originName);
                            this.PathMappings.Add(pmc);
                        }
                    }
                    #endregion
                    else
                    {
                        string dir = bakDisk.Path.Substring(0, bakDisk.Path.LastIndexOf(Sep));
                        // A recorded disk goes back to its original folder, reached through that
                        // drive's root share on a remote host, and the folder is created there if
                        // missing.
                        var info = GetSharePath(dir + Sep + originName, true, true);

                        try { if (!Directory.Exists(info.Item2.SharePath)) Directory.CreateDirectory(info.Item2.SharePath); }
                        catch (Exception ctEx) { return WelbelorEnum.GetErrorCode(ErrCodes.ERR_Create_IO_Folder_Failed, "create restore path failed:" + info.Item2.SharePath + "," + ctEx.Message); }

                        if (Context.LocationType == BackupLocationType.NetPath)
                            mgr.ConnectNetShare(cnet, StoreSharePath, sharePaths, Context.UserName, Context.Password, logs);
                        logs.Add("cp file from：'" + backFilepath + Sep + originName + "',to:'" + info.Item2.SharePath + Sep + renFile + "' ");
                        copyContext.Logs.Clear();
                        CopyFile(backFilepath + Sep + originName, info.Item2.SharePath + Sep + renFile, vm, copyContext);
                        logs.AddRange(copyContext.Logs);

                        //需要被复制
                        if (!Context.GenerateNewId && dir.ToLower() != Context.RestoreTo.HardDiskDestPath.ToLower())
                        {
                            string rplDisk = fullDestPath + Sep + renFile;
                            // The check uses the suffix "vhdx" without a dot, so an ".avhdx" name
                            // also counts as vhdx.
                            bool isVhdx = renFile.ToLower().EndsWith("vhdx");
                            string replDiskPath = AppDomain.CurrentDomain.BaseDirectory + Sep + "Init" + Sep
                                + (IsPrimaryDisk(renFile) ? (isVhdx ? "tmp.vhdx" : "test.vhd")
                                        : (isVhdx ? "tmp_snapshot.avhdx" : "test_snapshot.avhd"));
                            copyContext.Logs.Clear();
                            CopyFile(replDiskPath, rplDisk, vm, copyContext);
                            logs.AddRange(copyContext.Logs);
                            // The parent is read from the real copy in the original folder, and
                            // only its file name is reused under the restore disk folder with
                            // -IgnoreIdMismatch.
                            var pdInf = mgr.GetVhdInfo(info.Item2.SharePath + Sep + renFile);
                            if (pdInf.Succeeded && pdInf.Data != null && !string.IsNullOrEmpty(pdInf.Data.ParentPath))
                            {
                                string rpl = fullDestPath + Sep + GetFileLastName(pdInf.Data.ParentPath);
                                string cmdMerge1 = string.Format("Set-VHD -Path \"" + EscapeForDoubleQuotes(rplDisk) + "\" -ParentPath \"" + EscapeForDoubleQuotes(rpl) + "\" -IgnoreIdMismatch", new object[0]);
                                string retMerge1 = PSHelper.ExecuteCommandWithProcess(Context.Connect, cmdMerge1);
                                if (!string.IsNullOrEmpty(retMerge1))
                                    logs.Add("merge temp:" + retMerge1);
                            }
                            tempCopyFiles.Add(rplDisk);
                        }
                    }
                    // Copy failures are checked after each file: a cancelled copy returns
                    // Task_Cancelled, any other failure a download error with the copy's message.
                    if (!copyContext.Success)
                    {
                        logs.Add(copyContext.ErrorMessage??"Copy file failed");
                        if (copyContext.Cancel)
                        {
                            return WelbelorEnum.GetErrorCode(ErrCodes.Task_Cancelled);
                        }
                        else
                        {
                            return WelbelorEnum.GetErrorCode(ErrCodes.ERR_Download_Backup_Disk_Failed, copyContext.ErrorMessage);
                        }
                    }

                }
            }
            return new Tuple<int, string>(0, "success.");
        }

        /// <summary>
        /// loading dis info
        /// </summary>
        /// <param name="baseDir"></param>
        private void LoadConfig(string baseDir)
        {
            // Reads only the first file in the folder whose name ends in "cfg.txt" and appends its
            // disk chains to AllChains; a folder without such a file adds nothing.
            baseDir = GetLongPath(baseDir, IsSupportLongPath);
            var files = System.IO.Directory.GetFiles(baseDir);
            foreach (var fi in files)
            {
                if (!fi.EndsWith("cfg.txt"))
                {
                    continue;
                }
                string cfgPath = GetLongPath(fi, IsSupportLongPath);
                string bufconfig = System.IO.File.ReadAllText(cfgPath);
                BackupVmConfig vmc = JsonConvert.DeserializeObject<BackupVmConfig>(bufconfig);
                AllChains.AddRange(vmc.DiskChains);

                break;
            }
        }

        private bool IsPrimaryDisk(string file)
        {
            // Only .vhd and .vhdx names count, case-insensitively: "Sys.VHDX" is true,
            // "sys_A1.avhdx" is false.
            file = file.ToLower();
            return (file.EndsWith(".vhd") || file.EndsWith(".vhdx"));
        }

        /// <summary>
        /// Prepares text for a PowerShell double-quoted string by putting a backtick before each
        /// backtick, dollar sign, straight double quote and the three typographic double quotes
        /// that PowerShell also accepts as quotes. Example: a"b$c becomes a`"b`$c. Null or empty
        /// input is returned unchanged.
        /// </summary>
        private static string EscapeForDoubleQuotes(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (c == '`' || c == '$' || c == '"' || c == '\u201C' || c == '\u201D' || c == '\u201E')
                    sb.Append('`');
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Doubles each straight or typographic single quote for a PowerShell single-quoted string,
        /// so O'Neil becomes O''Neil. Null or empty input is returned unchanged.
        /// </summary>
        private static string EscapeForSingleQuotes(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (c == '\'' || c == '\u2018' || c == '\u2019' || c == '\u201A' || c == '\u201B')
                    sb.Append(c);
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Names a new VM's disks after NewVMName and records old to new in dicDiskNames. With
        /// NewVMName "Web": the first base "a.vhdx" becomes "Web.vhdx", a second base "b.vhd"
        /// becomes "Web-1.vhd", and snapshot "a_X.avhdx" finds "a.vhdx" in the dictionary and
        /// becomes "Web_X.avhdx". A name without a dot makes Substring throw, and a name already in
        /// the dictionary makes Add throw.
        /// </summary>
        private void RenameDiskFileName(PSFileInfo file)
        {
            string bufExtension = file.Name.Substring(file.Name.LastIndexOf(".")).ToLower();
            if (bufExtension == ".vhdx" || bufExtension == ".vhd")
            {
                if (dicDiskNames.Count == 0)
                {
                    dicDiskNames.Add(file.Name, this.Context.NewVMName + bufExtension);
                    file.Name = this.Context.NewVMName + bufExtension;
                }
                else
                {
                    string bufName = string.Format("{0}-{1}{2}", this.Context.NewVMName, dicDiskNames.Count, bufExtension);
                    dicDiskNames.Add(file.Name, bufName);
                    file.Name = bufName;
                }
            }
            else
            {
                string originFileSuffix = file.Name;
                string newFileName = file.Name;
                int idx = file.Name.LastIndexOf("_");
                if (idx > 0)
                {
                    originFileSuffix = file.Name.Substring(0, idx);//NewVM-1
                    newFileName = file.Name.Substring(idx);//_2016.12.14.001_1.avhdx
                    // The base key is the part before the last underscore plus the extension with
                    // "a" removed: "a" and ".avhdx" give "a.vhdx"; the dictionary ignores case.
                    string nxtStr = (originFileSuffix.ToLower() + bufExtension.Replace("a", ""));
                    if (dicDiskNames.ContainsKey(nxtStr))
                    {
                        newFileName = dicDiskNames[nxtStr].Substring(0, dicDiskNames[nxtStr].LastIndexOf(".")) + newFileName;
                    }
                    else
                    {
                        // A snapshot whose base was not renamed gets NewVMName, a hyphen, the
                        // current entry count and its own suffix, such as "Web-2_X.avhdx".
                        newFileName = string.Format("{0}-{1}{2}", this.Context.NewVMName, dicDiskNames.Count, newFileName);
                    }
                }
                else
                {
                    // A name with no underscore after its first character is kept whole after
                    // NewVMName and the count: "snap.avhdx" with two entries becomes
                    // "Web-2-snap.avhdx".
                    newFileName = string.Format("{0}-{1}-{2}", this.Context.NewVMName, dicDiskNames.Count, file.Name);
                }
                dicDiskNames.Add(file.Name, newFileName);
                file.Name = newFileName;
            }
        }

        
        /// <summary>
        /// For a new VM returns an empty list; otherwise the disks from the named config file, an
        /// empty list when that file is missing, or by default vmConfig.DiskInfos.
        /// </summary>
        private List<VmVHDisk> GetBackupDiskInfos(string cfgFile = null)
        {
            if (this.Context.GenerateNewId)
                return new List<VmVHDisk>();
            if (!string.IsNullOrEmpty(cfgFile))
            {
                if (!File.Exists(cfgFile))
                    return new List<VmVHDisk>();
                string bufConfig = System.IO.File.ReadAllText(cfgFile);
                BackupVmConfig bvCfg = JsonConvert.DeserializeObject<BackupVmConfig>(bufConfig);
                return bvCfg.DiskInfos;
            }
            return vmConfig.DiskInfos;
        }
        /// <summary>
        /// copy远程配置文件
        /// </summary>
        /// <param name="vm"></param>
        /// <param name="copyContext"></param>
        /// <param name="destPath"></param>
        /// <param name="snapPath"></param>
        /// <param name="cfgPath"></param>
        /// <returns></returns>
        private Tuple<int, string> DownloadConfig(VmMachineInfo vm, CopyContext copyContext, string destPath, string snapPath, string cfgPath)
        {
            // Copies the newest backup's Snapshots and Virtual Machines files into snapPath and
            // cfgPath on the target. A missing backup folder returns NotFindBackupConfigFile, and
            // a missing Snapshots folder is skipped. For XML configs the snapshot's saved state is
            // then stripped.
            RestoreFileInfo backupFileInfo = this.Context.BackupFileList[this.Context.BackupFileList.Count - 1];
            string backupPath = backupFileInfo.StartPath + Sep + backupFileInfo.Name;
            backupPath = GetLongPath(backupPath, IsSupportLongPath);
            string errMsg = "";
            if (Context.LocationType == BackupLocationType.NetPath)
                mgr.ConnectNetShare(cnet, StoreSharePath, sharePaths, Context.UserName, Context.Password, logs);
            if (!Directory.Exists(backupPath))
            {
                errMsg = " under path：" + Context.BackupFileFullFolder + Sep + backupFileInfo.Name + " can not found directory releave vm。";
                logs.Add(" " + errMsg);
                return new Tuple<int, string>((int)ErrCodes.NotFindBackupConfigFile, errMsg);
            }
            string[] ChkDir = new string[] { "Snapshots", "Virtual Machines" };
            string[] targDir = new string[] { snapPath, cfgPath };
            logs.Add("Copy cfg");

            for (int i = 0; i < ChkDir.Length; ++i)
            {
                logs.Add(" begin copy " + ChkDir[i] + ".");
                string dir = backupPath + Sep + ChkDir[i];
                string targetPath = FormatPath(targDir[i]);
                if (!mgr.IsLocal)
                {

                    // For a remote host the share behind destPath is connected first:
                    // "\\host\D$\VMs\" becomes "D$\VMs" after the server and outer separators are
                    // dropped, and any colon becomes "$".
                    string constTargetPath = destPath;
                    if(destPath.StartsWith(@"\\"))
                    {
                        constTargetPath = destPath.Substring(2);
                        string[] constStr = constTargetPath.Split(System.IO.Path.DirectorySeparatorChar);
                        constTargetPath = constTargetPath.Substring(constStr[0].Length);
                        if (constTargetPath.EndsWith(Sep))
                            constTargetPath = constTargetPath.Substring(0, constTargetPath.Length - 1);
                        if (constTargetPath.StartsWith(Sep))
                            constTargetPath = constTargetPath.Substring(1);
                        constTargetPath = constTargetPath.Replace(":", "$");
                    }
                    mgr.ConnectNetShare(cnet, constTargetPath, sharePaths, null, null, logs,true);
                }
                else
                {
                    logs.Add("distnation is local.");
                    if (Context.LocationType == BackupLocationType.NetPath)
                        mgr.ConnectNetShare(cnet, StoreSharePath, sharePaths, Context.UserName, Context.Password, logs);
                }
                if (!System.IO.Directory.Exists(targetPath))
                    System.IO.Directory.CreateDirectory(targetPath);
                if (!System.IO.Directory.Exists(dir) && ChkDir[i] == "Snapshots")
                    continue;
                // A missing Virtual Machines folder makes GetFiles throw, and the exception
                // reaches ImportVM's catch.
                string[] configFiles = System.IO.Directory.GetFiles(dir);
                foreach (string configFile in configFiles)
                {
                    copyContext.Logs.Clear();
                    string disFile = targetPath + Sep + GetFileLastName(configFile);
                    CopyFile(configFile, disFile, vm, copyContext);
                    logs.AddRange(copyContext.Logs);
                    // As with disks, a failed copy stops at once with Task_Cancelled or a download
                    // error.
                    if (!copyContext.Success)
                    {
                        logs.Add(copyContext.ErrorMessage);
                        if (copyContext.Cancel)
                            return WelbelorEnum.GetErrorCode(ErrCodes.Task_Cancelled, copyContext.ErrorMessage);
                        else
                            return WelbelorEnum.GetErrorCode(ErrCodes.ERR_Download_Backup_Disk_Failed, "download config to destination directory failed:" + copyContext.ErrorMessage);
                    }
                }
                
            }
            if (Context.RestoreTo.ConfigFileExtensionName == ".xml")
                ResetVirtualSaveState(vm, destPath, snapPath, cfgPath);
            // Outside the public Hyper-V disk folder, XML configs are pointed at the config folder
            // plus the VM id plus ".xml".
            if (!Context.RestoreTo.HardDiskDestPath.ToLower().StartsWith(@"C:\Users\Public\Documents\Hyper-V".ToLower()))
            {
                logs.Add("move cfg to ori path...:" + Context.RestoreTo.ConfigDestPath);
                if (Context.RestoreTo.ConfigFileExtensionName.ToLower() == ".xml")
                {
                    Context.ConfigFilePath = Context.RestoreTo.ConfigDestPath + Sep + vm.VmID + ".xml";
                    logs.Add("configPath:" + Context.ConfigFilePath);
                }
            }
            return new Tuple<int, string>(0, "success");
        }
        /// <summary>
        /// mergeVHD
        /// </summary>
        /// <param name="sourcePath"></param>
        /// <param name="vm"></param>
        /// <returns></returns>
        private int MergeVHD(string sourcePath, VmMachineInfo vm)
        {
            // Applies the merges recorded in merge.txt of each backup folder except the newest,
            // oldest first. SortMergeFile orders the lines, the result is split on carriage
            // returns, and each "from,to" line is merged once; a line with no second field, or a
            // pair already seen (compared in lower case), is skipped. The first merge failure
            // stops the loop with its code.
            List<MergeSort> alls = new List<MergeSort>();
            for (int i = 0; i < this.Context.BackupFileList.Count - 1; ++i)
            {
                RestoreFileInfo backupFileInfo = this.Context.BackupFileList[i];
                string mergeFile = backupFileInfo.StartPath + Sep + backupFileInfo.Name + Sep + "merge.txt";
                mergeFile = GetLongPath(mergeFile, IsSupportLongPath);

                if (!File.Exists(mergeFile))
                    continue;
                string[] mergeLines = System.IO.File.ReadAllLines(mergeFile);
                string mergeLine = SortMergeFile(mergeLines);
                mergeLines = mergeLine.Split('\r');
                foreach (string line in mergeLines)
                {
                    if (string.IsNullOrEmpty(line))
                        continue;
                    string[] cs = line.Trim().Split(',');
                    if (cs.Length <= 1 || string.IsNullOrEmpty(cs[1]))
                        continue;
                    var fd = alls.Find(m => m.From == cs[0].Trim().ToLower() && m.To == cs[1].Trim().ToLower());
                    if (fd != null)
                        continue;
                    MergeSort add = new MergeSort();
                    add.From = cs[0].Trim().ToLower();
                    add.To = cs[1].Trim().ToLower();
                    alls.Add(add);

                    int ret = MergeVHD(cs, sourcePath, vm.Name);
                    if (ret != 0)
                        return ret;
                }
            }
            return 0;
        }
        /// <summary>
        /// Merges one differencing file into its parent, both taken from the folder the source name
        /// maps to, under their new names. A source with no mapped folder, or an empty target, is
        /// skipped with 0. A source that has a parent is first pointed at the target, retrying with
        /// -IgnoreIdMismatch when that fails.
        /// </summary>
        private int MergeVHD(string[] cs, string sourcePath, string oriVmName)
        {
            logs.Add("begin merge vhd.");
            string patha = GetFileMppingPath(cs[0]);
            if (string.IsNullOrEmpty(patha))
            {
                logs.Add("mergeVHD:src Path is null.");
                return 0;
            }
            if (string.IsNullOrEmpty(cs[1]))
            {
                logs.Add("MergeVHD:dest argument is null.");
                return 0;
            }
            string srcFile = patha + Sep + GetMappingDiskName(cs[0]);
            
            string destFile = patha + Sep + GetMappingDiskName(cs[1]);
            string cmd = "Merge-VHD -Path \"" + EscapeForDoubleQuotes(srcFile) + "\" -Destination \"" + EscapeForDoubleQuotes(destFile) + "\"";//merge vhd

            logs.Add(" ");
            logs.Add(" merge " + cs[0] + ", " + cs[1]);
            logs.Add("---------------------");
            logs.Add(" merge " + srcFile + ", " + destFile);
            var fi = mgr.GetVhdInfo(srcFile);
            if (fi.Succeeded && fi.Data != null && !string.IsNullOrEmpty(fi.Data.ParentPath))
            {
                logs.Add(" set vhd 1.");
                string cmdSet1 = "Set-VHD -path \"" + EscapeForDoubleQuotes(srcFile) + "\" -ParentPath \"" + EscapeForDoubleQuotes(destFile) + "\"";
                string resSet1 = PSHelper.ExecuteCommandWithProcess(Context.Connect, cmdSet1);
                if (!string.IsNullOrEmpty(resSet1))
                {
                    logs.Add(" ->set vhd 1 failed:" + resSet1);
                    logs.Add(" ->set vhd 2.");
                    resSet1 = PSHelper.ExecuteCommandWithProcess(Context.Connect, cmdSet1 + " -IgnoreIdMismatch");
                    logs.Add(" ->set vhd 2 failed:" + resSet1);
                }
            }
            logs.Add("  ->begin merge vhd 1.");
            string resMerge = PSHelper.ExecuteCommandWithProcess(Context.Connect, cmd);

            // Success removes the merged source from RestoreFiles, so it no longer counts as a
            // disk to restore.
            if (string.IsNullOrEmpty(resMerge))
            {
                logs.Add(" ->merge vhd 1 OK.");
                RecordVhdFiles(srcFile);

                return 0;
            }
            logs.Add(" ->merge vhd 1 failed:" + resMerge);
            // After a failed merge, a source whose VHD info can no longer be read is treated as
            // merged and removed from the list.
            var sf = mgr.GetVhdInfo(srcFile);
            if (!sf.Succeeded || sf.Data == null)
            {
                logs.Add(" ->sf not found.. OK.");
                RecordVhdFiles(srcFile);
                return 0;
            }

            // Otherwise the parent link is set again and the merge retried once; a failed relink
            // with the source still readable returns ERR_Restore_Transfer_Error.
            logs.Add(" ->begin set vhd 3.");
            string cmdSet2 = PSHelper.ExecuteCommandWithProcess(Context.Connect, "Set-VHD -path \"" + EscapeForDoubleQuotes(srcFile) + "\" -ParentPath \"" + EscapeForDoubleQuotes(destFile) + "\"");
            if (!string.IsNullOrEmpty(cmdSet2))
            {
                logs.Add(" ->set vhd 3 failed:" + cmdSet2);
                var sf2 = mgr.GetVhdInfo(srcFile);
                if (!sf2.Succeeded || sf2.Data == null)
                {
                    logs.Add("  ->set vhd 3 failed:sf not found.");
                    RecordVhdFiles(srcFile);
                    return 0;
                }
                return (int)ErrCodes.ERR_Restore_Transfer_Error;
            }
            logs.Add("  ->begin merge vhd 2.");
            resMerge = PSHelper.ExecuteCommandWithProcess(Context.Connect, cmd);
            // A second merge failure stops the restore, so it does not go on with an unmerged
            // chain.
            if (!string.IsNullOrEmpty(resMerge))
            {
                logs.Add("  ->merge vhd 2 failed:" + resMerge);
                logs.Add(resMerge);
                return (int)ErrCodes.ErrMergeVhdFailed;
            }
            else
            {
                logs.Add("  ->merge vhd 2 OK.");
                RecordVhdFiles(srcFile);
            }
            return 0;


        }

        /// <summary>
        /// Returns the new name for a backup disk name, or the input when dicDiskNames is empty or
        /// lacks the key; the lookup ignores case. With the names in RenameDiskFileName, "A.vhdx"
        /// gives "Web.vhdx".
        /// </summary>
        private string GetMappingDiskName(string srcDiskName)
        {
            if (dicDiskNames == null || dicDiskNames.Count == 0)
                return srcDiskName;
            if (!dicDiskNames.ContainsKey(srcDiskName.ToLower()))
                return srcDiskName;
            return dicDiskNames[srcDiskName.ToLower()];
        }

        /// <summary>
        /// The reverse lookup of GetMappingDiskName. It scans all values and returns the
        /// original name (the key, as the backup holds it) for the first match, or the input when there is none.
        /// </summary>
        private string GetOriginDiskName(string srcDiskName)
        {
            if (dicDiskNames == null || dicDiskNames.Count == 0)
                return srcDiskName;
            foreach (string key in dicDiskNames.Keys)
            {
                if (dicDiskNames[key].ToLower() == srcDiskName.ToLower())
                    return key;
            }
            return srcDiskName;
        }

        /// <summary>
        /// Returns the folder of the first mapping whose Disks lists the name, ignoring case, or ""
        /// when none does. It gives the target folder Path, not the share path, and callers pass
        /// the backup name, as recorded in Disks.
        /// </summary>
        private string GetFileMppingPath(string originDiskName)
        {
            PathMapping pm = PathMappings.Where(d => d.Disks.Select(di => di.ToLower()).Contains(originDiskName.ToLower())).FirstOrDefault();
            if (pm == null)
                return "";
            return pm.Path;
        }

        /// <summary>
        /// Removes the first RestoreFiles entry with the same file name, ignoring case; GetVhdFiles
        /// later builds the disk list from what remains. A missing entry is only logged.
        /// </summary>
        private void RecordVhdFiles(string removeFile)
        {
            string rmName = GetFileLastName(removeFile);
            PSFileInfo removed = Context.RestoreTo.RestoreFiles.Find(f => f.Name.ToLower() == rmName.ToLower());
            if (removed != null)
                Context.RestoreTo.RestoreFiles.Remove(removed);
            else
                logs.Add("Warning: remove merged file failed. file not found in RestoreFiles.");
        }

        /// <summary>
        /// Used when a finished import is cancelled. For a new VM it targets the new name and id,
        /// and does nothing if no new id was recorded. It removes the VM's snapshots and the VM,
        /// then deletes each base disk found in its mapped folder, logging failed deletions.
        /// Returns "" unless Remove-VM fails, in which case the error text is returned.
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
            // With no disk information the VM is left in place and "" is returned.
            var vhDs = mgr.GetVMHardDrive(vmName, vmID, logs);
            if (vhDs == null || vhDs.Count == 0)
            {
                logs.Add("Failed to read virtual machine disk location information!");
                return "";
            }
            mgr.RemoveAllSnapshots(vmName, vmID);

            //Remove Snapshot
            string cmdSNShot = "Get-VM -ID \"" + EscapeForDoubleQuotes(vmID) + "\" | Remove-VM -Force";
            string cmdSNShotRet = PSHelper.ExecuteCommandWithProcess(Context.Connect, cmdSNShot);
            if (!string.IsNullOrEmpty(cmdSNShotRet))
                return "Restore failed:" + cmdSNShotRet;

            string baseFile = "";
            foreach (RestoreVhdInfo disk in baseFiles)
            {
                if (disk == null || string.IsNullOrEmpty(disk.VhdFile))
                {
                    continue;
                }
                
                // The folder is looked up with the disk's backup name, the form PathMappings
                // records.
                baseFile = GetFileMppingPath(GetOriginDiskName(disk.VhdFile));
                if (string.IsNullOrEmpty(baseFile))
                {
                    logs.Add("base path not found." + disk.VhdFile);
                    continue;
                }
                string diskpath = baseFile + Sep + disk.VhdFile;
                string rmRes4 = PSHelper.ExecuteCommandWithProcess(Context.Connect, "Remove-Item \"" + EscapeForDoubleQuotes(diskpath) + "\" -recurse");
                if (!string.IsNullOrEmpty(rmRes4))
                {
                    logs.Add("Delete disk file:" + diskpath + "failed:" + rmRes4);
                }
            }
            return "";

        }
        /// <summary>
        /// Removes the existing VM before an in-place restore, together with its base disk files
        /// and its config file in the host's VM folder. When the VM is already absent it deletes a
        /// leftover config file there and returns 0.
        /// </summary>
        private Tuple<int, string> RemoveVirtualMachine(VmMachineInfo vm)
        {
            logs.Add("begin rm vm. id:" + vm.VmID);
            var vmHost = mgr.GetVMHost();
            // GetVM is tried first, then a WMI lookup; a VM found only through WMI is represented
            // by an empty PSVmInfo, which is enough for the removal below to proceed.
            var vmif = mgr.GetVM(vm.VmID, true, logs);
            if (vmif == null)
            {
                logs.Add(" by wmi");
                var res = mgr.GetVmMachine(null, vm.VmID, null);
                logs.Add(string.Format("   ->{0}:{1}", res.Item1, res.Item3 ?? "no error"));
                if (res.Item1 == 0 && res.Item2 != null)
                {
                    logs.Add("  ->get success.");
                    if (res.Item2 != null)
                        vmif = new PSVmInfo();
                }
            }

            if (vmif == null)
            {

                logs.Add("Remove Vm: vm is null");

                if (vmHost != null)
                {
                    // The leftover config path is the host's VirtualMachinePath, a separator, the
                    // VM id and the chosen extension; a failed delete is only logged.
                    string cfgFile = vmHost.VirtualMachinePath + Sep + vm.VmID + Context.RestoreTo.ConfigFileExtensionName;
                    string ret = PSHelper.ExecuteCommandWithProcess(Context.Connect, "Remove-Item \"" + EscapeForDoubleQuotes(cfgFile) + "\" -recurse");
                    if (!string.IsNullOrEmpty(ret))
                        logs.Add("remove '" + cfgFile + "' failed.. " + ret);
                }
                return new Tuple<int, string>(0, "");
            }

            if (this.Context.CurrentTask.TaskStatus == (int)AsynFileTask.TaskState.Canceled)
            {
                logs.Add("Task has been cancelled.");
                return WelbelorEnum.GetErrorCode(ErrCodes.Task_Cancelled);
            }
            // Disk paths are read before snapshots are removed, and read again if the first
            // attempt returned null.
            var VHDisk = mgr.GetVMHardDrive(vm.Name, vm.VmID, logs);
            mgr.RemoveAllSnapshots(vm.Name, vm.VmID);

            if (VHDisk == null)
                VHDisk = mgr.GetVMHardDrive(vm.Name, vm.VmID, logs);
            // Up to 10 attempts, 3 seconds apart; the third attempt uses a variable-based form of
            // the command. The loop ends once GetVM no longer finds the VM, and a command error on
            // the tenth attempt returns ERR_Restore_Remove_Origin_Vm_Failed. Example: a removal
            // that takes effect on the second attempt ends the loop after that attempt's wait.
            int powerRetry = 0;
            while(powerRetry < 10)
            {
                string cmdSNShot = "Get-VM -Id \"" + EscapeForDoubleQuotes(vm.VmID) + "\" | Remove-VM -Force";
                if (powerRetry == 2)
                    cmdSNShot = "$vm=Get-VM -Id \"" + EscapeForDoubleQuotes(vm.VmID) + "\";Remove-VM -vm $vm -Force";
                logs.Add("remove vm:" + vm.VmID + ",retry:" + powerRetry.ToString());
                string cmdSNShotRet = PSHelper.ExecuteCommandWithProcess(Context.Connect, cmdSNShot);
                ++powerRetry;
                if (!string.IsNullOrEmpty(cmdSNShotRet))
                {
                    if (powerRetry >= 10)
                        return WelbelorEnum.GetErrorCode(ErrCodes.ERR_Restore_Remove_Origin_Vm_Failed, "Restore failed:Old virtual machine information cannot be removed:" + cmdSNShotRet);
                }
                Thread.Sleep(3000);
                vmif = mgr.GetVM(vm.VmID, true, logs);
                if (vmif == null)
                    break;
            }
            logs.Add("remove vm finish.");
            
            if (VHDisk != null)
            {
                foreach (var hhd in VHDisk)
                {
                    if (string.IsNullOrEmpty(hhd.Path))
                        continue;
                    string fPath = hhd.Path;
                    // Snapshot paths are reduced to their base file at the last underscore,
                    // "sys_A1.avhdx" to "sys.vhdx"; paths Test-Path cannot confirm are skipped,
                    // and any failed deletion fails the removal.
                    if (fPath.ToLower().EndsWith(".avhdx"))
                    {
                        fPath = hhd.Path.Substring(0, hhd.Path.LastIndexOf("_")) + ".vhdx";
                    }
                    else if (fPath.ToLower().EndsWith(".avhd"))
                    {
                        fPath = hhd.Path.Substring(0, hhd.Path.LastIndexOf("_")) + ".vhd";
                    }
                    string res4 = PSHelper.ExecuteCommand(Context.Connect, "Test-Path \"" + EscapeForDoubleQuotes(fPath) + "\"");
                    if (res4==null || res4.StartsWith("Error:") || res4.ToLower()=="false")
                    {
                        continue;
                    }

                    string rmRes4 = PSHelper.ExecuteCommandWithProcess(Context.Connect, "Remove-Item \"" + EscapeForDoubleQuotes(fPath) + "\" -recurse");
                    if (!string.IsNullOrEmpty(rmRes4))
                        return WelbelorEnum.GetErrorCode(ErrCodes.ERR_Restore_Remove_Origin_Vm_Failed, "Delete disk file:" + fPath + " failed:" + rmRes4);
                }
            }
            if (vmHost != null)
            {
                string cfgFile = vmHost.VirtualMachinePath + Sep + vm.VmID + Context.RestoreTo.ConfigFileExtensionName;
                string ret = PSHelper.ExecuteCommandWithProcess(Context.Connect, "Remove-Item \"" + EscapeForDoubleQuotes(cfgFile) + "\" -recurse");
                if (!string.IsNullOrEmpty(ret))
                    logs.Add("remove '" + cfgFile + "' failed." + ret);
            }

            // After another 3-second wait the VM must be gone; otherwise the restore fails.
            Thread.Sleep(3000);
            vmif = mgr.GetVM(vm.VmID, true, logs);
            if (vmif != null)
            {
                logs.Add("VM can not be remove.");
                LogManager.Instance.WriteError("removeVM", "VM can not be remove.");
                return (WelbelorEnum.GetErrorCode(ErrCodes.ERR_Restore_Remove_Origin_Vm_Failed, "Restore failed:Old virtual machine cannot be removed"));
            }
            else
            {
                logs.Add("vm already not exist.");
            }
            return new Tuple<int, string>(0, "");
        }
        /// <summary>
        /// 获取需要还原的虚拟磁盘
        /// </summary>
        /// <param name="restoreFiles"></param>
        /// <returns></returns>
        private string GetVhdFiles(List<PSFileInfo> restoreFiles)
        {

            // Rebuilds Context.VhdFiles from the downloaded files, skipping folders, with each
            // file's new name, a backup date and whether it is a base disk. The date comes from
            // the matching disk tree entry when there is one, and is written back onto the file
            // too; otherwise it is the file's write time.
            this.Context.VhdFiles = new List<RestoreVhdInfo>();
            foreach (PSFileInfo disk in restoreFiles)
            {
                if (disk.Mode.StartsWith("d----"))
                    continue;
                DateTime infoDate = disk.LastWriteTime;
                var dTree = this.vmConfig.DiskTrees.Find(tr => tr.DiskName.ToLower() == GetMappingDiskName(disk.Name).ToLower());
                if (dTree == null)
                    dTree = this.vmConfig.DiskTrees.Find(tr => tr.DiskName.ToLower() == GetOriginDiskName(disk.Name).ToLower());
                if (dTree == null)
                {
                    if (disk.Name.EndsWith(".avhdx") || disk.Name.EndsWith(".avhd") )
                    {
                        string bufName = GetAVHDXBaseName(disk.Name).ToLower();
                        //含有多个备份增量磁盘，
                        var sFiles = restoreFiles.Where(rs => rs.LastWriteTime == disk.LastWriteTime && GetAVHDXBaseName(rs.Name).ToLower() == bufName).ToList();
                        if (sFiles.Count > 1)
                        {
                            
                            var matchDisks = AllChains.Where(di => sFiles.Exists(si => si.Name.ToLower() == GetFileLastName(di.Path).ToLower())).ToList();
                            matchDisks = matchDisks.OrderByDescending(sd => sd.Sort).ToList();
                            for(int addTme = 1; addTme < matchDisks.Count; addTme++)
                            {
                                var dInf = restoreFiles.Find(fs => fs.Name.ToLower() == GetFileLastName(matchDisks[addTme].Path).ToLower());
                                if (dInf != null)
                                    dInf.LastWriteTime = dInf.LastWriteTime.AddSeconds(1);
                            }
                            infoDate = disk.LastWriteTime;
                        }
                    }
                }
                else
                {
                    disk.LastWriteTime = dTree.SnapshotTime;
                    infoDate = disk.LastWriteTime;
                }

                this.Context.VhdFiles.Add(new RestoreVhdInfo() { VhdFile = GetMappingDiskName(disk.Name), BackupDate = infoDate, IsBaseVhdFile = IsPrimaryDisk(disk.Name) });
            }
            return "";

        }
    }
}
