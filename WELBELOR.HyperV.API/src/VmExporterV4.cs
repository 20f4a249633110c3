/*
 * Backs up one Hyper-V virtual machine into a VHDX image on a backup store, either as a full point
 * or as an incremental point chained to the previous image. BackupFull and BackupIncreament drive
 * the run: GetExportPath creates and mounts the image, the disk chain and disk tree are read,
 * configuration and checkpoint files are copied, a backup checkpoint is taken and renamed, and
 * disk files are copied or converted into the mounted image. Metadata then goes to cfg.txt in the
 * image and to per-VM files in a local data folder. The steps share state through fields such as
 * mountPoint, saveDisk, version, bakConfig and logs, so they must run in that order:
 * BackupVmConfig picks the version that BackupVmSnapshot and RecordConfig use, and every copy
 * targets the FullExportPath that GetExportPath points at the mount. The finally blocks unmount
 * the image, drop shares and the mount folder, and on failure delete the image and the new
 * checkpoint.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Text;
using VMCommon;
using WELBELOR.HyperV.Common;

namespace WELBELOR.HyperV.API
{
    /// <summary>
    /// Per-run state lives in the fields below and is filled step by step, so most private methods
    /// read values that an earlier step set. Helpers such as Sep, OnOperationNotice, sharePaths,
    /// FormatPath, CopyFileV2 and CopyFiles are not declared here and come from BackupBase.
    /// </summary>
    public class VmExporterV4 : BackupBase, IVmExporter
    {
        /// <summary>
        /// Hyper-V manager behind every VM, checkpoint, VHD and share query in this class; the same
        /// instance is passed to the base class and to DiskHelper.
        /// </summary>
        private HyperVManager mgr;
        /// <summary>
        /// Backup context shared with the base class. It carries the task, whose TaskStatus 5 stops
        /// the run with 4051, as well as the store path and credentials, the running TotalSize and
        /// the log list that receives this run's logs at the end.
        /// </summary>
        private WELBELOR.HyperV.Common.BackupContext Context;
        /// <summary>
        /// Static, so every exporter in the process shares it; it only guards creation of the Temp
        /// link folder in GetFullExportPath.
        /// </summary>
        public static object lockDir = new object();
        /// <summary>
        /// Seeded from the context's TempPath, or C:\export, and only exposed through BackupPath;
        /// GetExportPath declares a local of the same name that hides it.
        /// </summary>
        private string backupPath = string.Empty;
        /// <summary>
        /// Run log. The finally blocks of BackupFull and BackupIncreament append it to
        /// Context.Logs, and several error paths quote its last line as their message.
        /// </summary>
        private List<string> logs = null;
        private DiskHelper diskHelper = null;
        /// <summary>
        /// Cache of source folders already reachable as shares, one entry per folder path compared
        /// without case; DisconnectShare disconnects and deletes the shares listed here.
        /// </summary>
        private List<WELBELOR.HyperV.Common.PathMapping> PathMappings = null;
        /// <summary>
        /// Network connection manager passed to every connect and disconnect call, so the
        /// connections it opens can be dropped in DisconnectShare.
        /// </summary>
        private NetConnClr.CNetConnectMgr cnet = null;
        /// <summary>
        /// Prefix handed to AddUncPrefix whenever destination paths in the export folder are built.
        /// </summary>
        private string pathHead = "";
        /// <summary>
        /// Each entry may hold several drive letters separated by commas; UnmappingDrive releases
        /// each one.
        /// </summary>
        private List<string> mappingLetters = null;
        /// <summary>
        /// Set in GetFullExportPath to the store root, or to the short base of a long path; both
        /// free-space checks in the backup methods are made against it.
        /// </summary>
        private string StoreSharePath = "";//备份文件所在的位置
        /// <summary>
        /// Machine-wide Data folder set by InitDbDir. It holds the per-VM files &lt;VmID&gt;.txt
        /// (stored disk names), &lt;VmID&gt;_cur.txt (chain), &lt;VmID&gt;_tree.txt (tree) and
        /// &lt;VmID&gt;_map.txt (checkpoint to disk names).
        /// </summary>
        private string Local_Data_Dir = "";
        /// <summary>
        /// Folder where the image is mounted, unique per VM and task, and empty until mounting. A
        /// non-empty value also makes BackupVmConfig and BackupVmSnapshot empty any folder they
        /// reuse.
        /// </summary>
        private string mountPoint = "";
        /// <summary>
        /// Full path of the image file. A folder store clears it, and the finally blocks unmount
        /// and measure the image only when it is not empty.
        /// </summary>
        private string saveDisk = "";
        /// <summary>
        /// Directory link created in the system Temp folder for a long store path;
        /// ClearLongPathLink deletes it.
        /// </summary>
        private string mountLongPath = "";
        /// <summary>
        /// VM of the current run, set at the start of both backup methods; GetParentDisk and the
        /// converter's progress handler read it.
        /// </summary>
        private WELBELOR.HyperV.Common.VmMachineInfo currentVM = null;
        /// <summary>
        /// Set once any disk is converted to .vhdx instead of copied, and written to cfg.txt as
        /// ConvertVHD.
        /// </summary>
        private bool isConvertVHD = false;
        /// <summary>
        /// Checkpoint taken by CreateBackupSnapshot; on failure the finally blocks remove it by
        /// name.
        /// </summary>
        private WELBELOR.HyperV.Common.SnapshotInfo newstSnap = null;
        /// <summary>
        /// Config of the previous point, read from the mounted image in an incremental run. It
        /// supplies UserSNDisks, the old disk tree for GetParentDisk and the MergeVHD flag.
        /// </summary>
        private WELBELOR.HyperV.Common.BackupVmConfig bakConfig = null;
        /// <summary>
        /// Disks of the checkpoints seen before RemoveAutoSnapshot deletes them. Once a checkpoint
        /// is gone its disks can no longer be queried, so this list is what the merge wait and
        /// ExportVirtualSystem consult.
        /// </summary>
        private List<WELBELOR.HyperV.Common.PSnapshotDisk> removeDisk = new List<WELBELOR.HyperV.Common.PSnapshotDisk>();
        /// <summary>
        /// Suffix for the kept copies of an incremental point (Virtual Machines&lt;n&gt;,
        /// Snapshots&lt;n&gt;, cfg&lt;n&gt;.txt). BackupVmConfig chooses it; it stays 0 in a full
        /// run.
        /// </summary>
        private int version = 0;
        /// <summary>The backup point is written into a VHDX image (false: into a folder, VmExporterV3).</summary>
        protected bool ImageStore = true;
        /// <summary>
        /// Prepares the per-run collections and the local data folder; the manager passed here
        /// serves both this class and the base.
        /// </summary>
        public VmExporterV4(WELBELOR.HyperV.Common.BackupContext context, HyperVManager mgr)
            : base(context, "Backup", mgr)
        {
            this.Context = context;
            this.logs = new List<string>();
            // InitDbDir runs first so Local_Data_Dir is set before any step reads or writes the
            // per-VM files.
            InitDbDir();
            // Forward slashes are normalised to backslashes before any path handling.
            context.BackupPath = context.BackupPath.Replace('/', System.IO.Path.DirectorySeparatorChar);
            // With no TempPath in the context the field falls back to C:\export.
            backupPath = context.TempPath ?? @"C:\export";
            this.mgr = mgr;
            diskHelper = new WELBELOR.HyperV.API.DiskHelper(mgr);
            PathMappings = new List<WELBELOR.HyperV.Common.PathMapping>();
            cnet = new NetConnClr.CNetConnectMgr();
            mappingLetters = new List<string>();
        }
        /// <summary>
        /// 初始化数据库保存路径
        /// </summary>
        private void InitDbDir()
        {
            // A machine-wide data folder; on first creation, files shipped in the program's Data
            // folder are copied in without overwriting.
            string share_dir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + Sep + "DORTAVIK Cyber Backup";
            if (!System.IO.Directory.Exists(share_dir))
                System.IO.Directory.CreateDirectory(share_dir);
            // Local_Data_Dir is assigned on every construction, even when the folder already
            // exists and nothing is copied.
            Local_Data_Dir = System.IO.Path.Combine(share_dir, "Data");
            if (!System.IO.Directory.Exists(Local_Data_Dir))
            {
                System.IO.Directory.CreateDirectory(Local_Data_Dir);

                string dir = AppDomain.CurrentDomain.BaseDirectory + "Data";
                if (System.IO.Directory.Exists(dir))
                {
                    string[] fs = System.IO.Directory.GetFiles(dir);
                    foreach (string f in fs)
                    {
                        try
                        {
                            // Each file keeps its name. A file already present is left untouched,
                            // and any copy error skips just that file.
                            string new_file = Local_Data_Dir + Sep + GetFileLastName(f, false);
                            if (!System.IO.File.Exists(new_file))
                                System.IO.File.Copy(f, new_file);
                        }
                        catch { }
                    }
                }
            }
        }
        /// <summary>
        /// Plain accessor for the backupPath field; the backup steps in this class work from
        /// Context and VM paths instead.
        /// </summary>
        public string BackupPath
        {
            get { return backupPath; }
            set { backupPath = value; }
        }


        /// <summary>
        /// 获取导出路径
        /// </summary>
        private Tuple<int, string> GetExportPath(WELBELOR.HyperV.Common.VmMachineInfo virtualMachine, string action)
        {
            // Returns (0, "") once the image exists and is mounted, else a code: 4066 or 4029 from
            // GetFullExportPath, 4007, 4051 on cancel, 4019 when the image cannot be created, 4018
            // when it cannot be mounted, and 1111 when an incremental image must become a full
            // one. It leaves saveDisk, FullVhdxPath, FullExportPath and mountPoint set for the
            // rest of the run.
            logs.Add("  cfg:get fullpath..");
            // Long-path support is decided once here and reused by RecordConfig, WriteDiskInfo,
            // RemoveAutoSnapshot and the CopyContext.
            IsSupportLongPath = SupportLongPath(logs);
            //生成导出位置
            Tuple<int, string> errPath = GetFullExportPath(virtualMachine, virtualMachine.ExportPath, action);
            if (errPath.Item1 != 0)
            {
                logs.Add(string.Format("Process exprot path failed.Error:{0},{1}", errPath.Item1, errPath.Item2));
                return errPath;
            }
            // This path is the image file itself, for example X:\store\<BackupTime> FULL, built by
            // GetFullExportPath.
            string backupPath = errPath.Item2;

            virtualMachine.TotalPercent = 3;
            OnOperationNotice("Backup", "Export", "check disk", virtualMachine.TotalPercent);

            // A path reported with an "Error:" prefix becomes 4007, with those six characters
            // stripped from the message.
            if (backupPath.StartsWith("Error:"))
            {
                logs.Add("  cfg:create storage directory failed:" + backupPath);
                OnOperationNotice("Backup", "backup", "backup failed:" + backupPath.Substring(6), 0);
                return new Tuple<int, string>(4007, "[ExpV4:GetExportPath] " + backupPath.Substring(6));
            }

            saveDisk = backupPath;
            // Drops the last segment to get the folder: for X:\store\<BackupTime> FULL, saveDisk
            // keeps the full string and the folder is X:\store.
            backupPath = backupPath.Substring(0, backupPath.LastIndexOf(System.IO.Path.DirectorySeparatorChar));
            // Both point at the store folder for now. FullVhdxPath keeps that value, and
            // ClearBackup uses it to tell an image run from a folder run.
            virtualMachine.FullVhdxPath = backupPath;
            virtualMachine.FullExportPath = backupPath;
            logs.Add(" cfg:fullpath->" + backupPath);
            // A V1 store (VmExporterV3) keeps the backup point as a plain folder, without an image.
            if (!ImageStore)
            {
                // The folder takes the name the image file would have had. Clearing saveDisk keeps
                // the finally block from unmounting or measuring anything.
                System.IO.Directory.CreateDirectory(saveDisk);
                virtualMachine.FullExportPath = saveDisk;
                saveDisk = "";
                return new Tuple<int, string>(0, "");
            }

            // Cancellation is checked here, so a cancelled task stops before the image file is
            // created.
            if (Context.CurrentTask.TaskStatus == 5)
            {
                logs.Add("Task has been cancelled.");
                return WELBELOR.HyperV.Common.WelbelorEnum.GetErrorCode(4051, "");
            }
            //create vhdx or inc vhdx
            logs.Add("cvtBefore:" + saveDisk);
            // ConvertToIP may rewrite the image path before creation; both forms go to the log.
            saveDisk = ConvertToIP(saveDisk,logs);
            logs.Add("cvtAfter:" + saveDisk);
            // One counter serves both branches, so five failed creates in a row end the loop
            // either way.
            int i = 0;
            string errStr = "";
            while (true)
            {
                // A full backup creates a new image file; failures are retried up to 5 times, one
                // second apart.
                if (action != "INCR")
                {
                    // The second argument is empty, so no parent is given for a full image.
                    var retCr = VMCommon.VHDHelper.CreateFull(saveDisk, "", logs);
                    if (retCr.Item1 != 0)
                    {
                        i++;
                        if (i >= 5)
                        {
                            errStr = "[ExpV4:GetExportPath] Create full backup imgage file failed" + retCr.Item2;
                            logs.Add(errStr);
                            return new Tuple<int, string>(4019, errStr);
                        }
                        System.Threading.Thread.Sleep(1000);
                        continue;
                    }
                }
                else
                {
                    // The previous point's image, set in the context by the caller, becomes the
                    // parent of the new differencing image.
                    string parentFile = Context.ParentFile;
                    // A parent path longer than 248 characters is replaced by the same file name
                    // in the folder of the new image, which is the same place.
                    if (parentFile.Length > 248)
                        parentFile = saveDisk.Substring(0, saveDisk.LastIndexOf(Sep) + 1) + parentFile.Substring(parentFile.LastIndexOf(Sep) + 1);
                    logs.Add("cvt-p:Before:" + parentFile);
                     parentFile = ConvertToIP(parentFile,logs);
                    logs.Add("cvt-p:After:" + parentFile);
                    uint errCode = 0;
                    // Success is judged by whether the new file exists, not by the returned flag;
                    // errCode feeds the switch to full below.
                    bool crT = VMCommon.VHDHelper.Create(saveDisk, parentFile, 3, 0, ref errCode);
                    if (!System.IO.File.Exists(saveDisk))
                    {
                        // These create errors mean the previous image cannot serve as parent; the
                        // context is switched to full and 1111 tells BackupIncreament to run
                        // BackupFull.
                        if (Convert.ToUInt32(errCode) == 0xC03A000D || Convert.ToUInt32(errCode) == 0xC03A0019 || errCode == 0x2)
                        {
                            //提示转换为全备份
                            OnOperationNotice(Context.VMId, Context.VmName ?? "", "ChangeToFulBackup", "CreateDiffDisk", "create diff disk failed.", virtualMachine.TotalPercent);
                            logs.Add(string.Format("[ExpV4:GetExportPath] Increament2FullBackup,error:{0}", errCode));
                            WELBELOR.HyperV.Common.LogManager.Instance.WriteInfo("ExportV4", "Increament2FullBackup", VMCommon.PShell.CurrentFile(), VMCommon.PShell.CurrentLine());
                            // Both flags are set so that BackupIncreament's finally block skips
                            // its cleanup and CreateBackupSnapshot labels its messages Full.
                            Context.IsINC2FULL = true;
                            Context.IsFullbackup = true;
                            errStr = "[ExpV4:GetExportPath] Create inc image file failed.";
                            return new Tuple<int, string>(1111, errStr);
                        }
                        i++;
                        if (i >= 5)
                        {
                            errStr = "[ExpV4:GetExportPath] Create INC image file failed.";
                            logs.Add(errStr);
                            return new Tuple<int, string>(4019, errStr);
                        }
                        System.Threading.Thread.Sleep(1000);
                        continue;
                    }
                }
                // Reached only once the image file exists.
                break;
            }
            #region mount disk
            virtualMachine.TotalPercent = 4;
            OnOperationNotice("Backup", "Export", "check disk", virtualMachine.TotalPercent);
            try
            {
                // A one-second pause comes before the first mount attempt on the new image.
                System.Threading.Thread.Sleep(1000);
                mountPoint = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DORTAVIK Cyber Backup", "bak");
                if (!System.IO.Directory.Exists(mountPoint))
                    System.IO.Directory.CreateDirectory(mountPoint);
                // Each mount point is unique per VM and task so two tasks never mount on the same
                // folder; a leftover folder is deleted first because the mount needs an empty
                // directory.
                mountPoint = System.IO.Path.Combine(mountPoint, string.Format(@"{0}_{1}", virtualMachine.VmID, Context.iTaskID));
                if (System.IO.Directory.Exists(mountPoint))
                {
                    // A recursive delete clears any content left by an earlier run of the same
                    // task.
                    System.IO.Directory.Delete(mountPoint, true);
                }
                int mCnt = 0;
                // Up to 10 mount tries one second apart; the 10th failure returns 4018.
                while (mCnt <= 10)
                {
                    uint mErr = 0;
                    // mErr holds the last error and is quoted in the 4018 message after the tenth
                    // failure.
                    bool retMt = VMCommon.VHDHelper.Mount(saveDisk, 3, mountPoint, ref mErr);
                    if (!retMt)
                    {
                        mCnt++;
                        if (mCnt >= 10)
                        {
                            errStr = "[ExpV4:GetExportPath] mount disk error: internal code:" + mErr;
                            logs.Add(errStr);
                            return new Tuple<int, string>(4018, errStr);
                        }
                        System.Threading.Thread.Sleep(1000);
                        continue;
                    }
                    // A new full image gets a fresh disk GUID so it does not collide with another
                    // image cloned from the same template when both are attached.
                    if (action != "INCR")
                    {
                        try
                        {
                            int dNO = -1;
                            // The disk number is looked up by image file and, failing that, by
                            // mount folder. Only a number above 0 is used, so disk 0 is never
                            // given a new GUID.
                            PSHelper.GetDiskNumber(saveDisk, out dNO, Context.Connect);
                            if (dNO <= 0)
                                PSHelper.GetDiskNumberByMount(Context.Connect, mountPoint, out dNO);
                            if (dNO > 0)
                            {
                                // Runs with a null connection, so the command executes locally.
                                // Its output is only logged, and the run also continues after any
                                // exception in this block.
                                string ret = PSHelper.ExecuteCommand((WSManConnectionInfo)null, string.Format("Set-Disk -Number {0} -Guid (New-Guid).ToString(\"B\")", dNO));
                                if (!string.IsNullOrEmpty(ret))
                                    logs.Add("  setdn:" + ret);
                            }
                        }
                        catch (Exception ex)
                        {
                            logs.Add("cid dn id failed:" + ex.Message);
                        }
                    }
                    // From here on FullExportPath is the mount folder, so every later copy and
                    // cfg.txt land inside the image.
                    virtualMachine.FullExportPath = mountPoint;
                    logs.Add("mnt==>" + mountPoint);
                    break;
                }
            }
            catch (Exception ex)
            {
                // Any exception while preparing or mounting becomes 4018.
                errStr = "[ExpV4:GetExportPath:catch] mount disk to dir Ex:" + ex.Message;
                logs.Add(errStr);
                return new Tuple<int, string>(4018, errStr);
            }
            #endregion
            return new Tuple<int, string>(0, "");
        }

        /// <summary>
        /// Returns (0, "backup success.") or an error tuple; BackupIncreament also calls it when
        /// the parent image is unusable. The finally block always runs cleanup and hands the logs
        /// to the context. success stays false on every early return, so the image and the new
        /// checkpoint are dropped.
        /// </summary>
        public Tuple<int, string> BackupFull(WELBELOR.HyperV.Common.VmMachineInfo virtualMachine)
        {
            bool success = false;
            try
            {
                logs.Add("begin exec full backup v4. VMID:" + virtualMachine.VmID + ", VMName:" + virtualMachine.Name);

                // Set before GetExportPath so that GetParentDisk and the progress handler read
                // this VM's FullExportPath and TotalPercent.
                currentVM = virtualMachine;

                var errPath = GetExportPath(virtualMachine, "FULL");

                if (errPath.Item1 != 0)
                {
                    return errPath;
                }

                //检查虚拟机是否存在
                int i = 0;
                WELBELOR.HyperV.Common.PSVmInfo psVm = null;
                // The VM is looked up by ID up to ten times, half a second apart, and the tenth
                // miss returns VmNotFount. An empty Name is filled from the Hyper-V VMName.
                while (i < 10)
                {
                    logs.Add("check vm exists");
                    // Each pass queries by ID and logs both names the host reports.
                    psVm = mgr.GetVM(virtualMachine.VmID, true, logs, false);
                    if (psVm != null)
                    {
                        logs.Add("vmName:" + psVm.VMName + ", name:" + psVm.Name);
                        if (string.IsNullOrEmpty(virtualMachine.Name))
                        {
                            virtualMachine.Name = psVm.VMName;
                            logs.Add("vmName:" + virtualMachine.Name);
                        }
                        break;
                    }
                    i++;
                    if (i >= 10)
                        return WELBELOR.HyperV.Common.WelbelorEnum.GetErrorCode(WELBELOR.HyperV.Common.ErrCodes.VmNotFount, "[ExpV4:Backupfull] vm not exist.vmid:" + virtualMachine.VmID);
                    System.Threading.Thread.Sleep(500);
                }

                //remove vm auto snapshot
                removeDisk = new List<WELBELOR.HyperV.Common.PSnapshotDisk>();

                // removeDisk was reset just above so the disk list built here belongs to this run;
                // the retry path below adds to it. This call returns non-zero only on
                // cancellation, so a run that cannot list checkpoints still goes on.
                var retRms = RemoveAutoSnapshot(virtualMachine);
                if (retRms.Item1 != 0)
                    return retRms;
                System.Threading.Thread.Sleep(1000);//remove snapshot successfully before updating progress and get VM's disk chain.
                virtualMachine.TotalPercent += 1;
                OnOperationNotice("Backup", "Export", "remove Snapshot", virtualMachine.TotalPercent);

                // Cancellation is polled between steps. TaskStatus 5 returns 4051, and the finally
                // block then deletes the image because success is still false.
                if (Context.CurrentTask.TaskStatus == 5)
                {
                    logs.Add("Task has been cancelled.");
                    return WELBELOR.HyperV.Common.WelbelorEnum.GetErrorCode(4051, "");
                }
                logs.Add("\r\nbegin collection disk.");
                // isfull makes CollectionDiskList wait until no attached disk is a differencing
                // file. Item3 is the disk chain and Item4 the attached disks.
                var retChains = CollectionDiskList(virtualMachine, true);
                logs.Add(retChains.Item2);
                if (retChains.Item1 != 0)
                    return new Tuple<int, string>(retChains.Item1, retChains.Item2);

                if (Context.CurrentTask.TaskStatus == 5)
                {
                    logs.Add("Task has been cancelled.");
                    return WELBELOR.HyperV.Common.WelbelorEnum.GetErrorCode(4051, "");
                }

                virtualMachine.TotalPercent += 1;
                OnOperationNotice("Backup", "Export", "check disk", virtualMachine.TotalPercent);

                // The tree is built from the attached disks and the current checkpoints, and its
                // node lengths give the size estimate.
                var treeRet = GetDiskTree(virtualMachine, retChains.Item4);
                if (treeRet.Item1 != 0)
                    return new Tuple<int, string>(treeRet.Item1, treeRet.Item2);

                virtualMachine.TotalPercent += 1;
                OnOperationNotice("Backup", "Export", "check disk", virtualMachine.TotalPercent);

                if (Context.CurrentTask.TaskStatus == 5)
                {
                    logs.Add("Task has been cancelled.");
                    return WELBELOR.HyperV.Common.WelbelorEnum.GetErrorCode(4051, "");
                }

                // The size estimate starts with the disk files in the tree, and InitShare then
                // adds configuration and checkpoint files. Example: tree nodes of 20 GB and 5 GB
                // give a TotalSize of 25 GB before InitShare.
                Context.TotalSize = treeRet.Item3.Sum(d => d.Length);
                // Returns the reachable configuration path (Item2), the checkpoint file location
                // (Item3) and, on failure, the message (Item4).
                var retInit = InitShare(virtualMachine, psVm);
                if (retInit.Item1 != 0)
                    return new Tuple<int, string>(retInit.Item1, retInit.Item4);
                //check disk space
                double freeSpace = 0;
                // Checked against StoreSharePath, which is the store root or the short base of a
                // long path.
                freeSpace = diskHelper.CheckNetworkPathSpace(StoreSharePath);
                // About 212 MB is kept free beyond the estimated size; a zero or negative free
                // space reading skips the check.
                if (freeSpace > 0 && (freeSpace - 222298112 < Context.TotalSize))
                    return WELBELOR.HyperV.Common.WelbelorEnum.GetErrorCode(4029, string.Format("[ExpV4:Backupfull] disk space not enough,need:{0},freeSpace:{1};path:{2}", Context.TotalSize, freeSpace, StoreSharePath));

                virtualMachine.TotalPercent += 1;
                OnOperationNotice("Backup", "Export", "inti netshare", virtualMachine.TotalPercent);

                // One CopyContext is shared by every copy of the run, so a failure flag or
                // cancellation set by one copy is seen by the code after it; Success starts true.
                var copyContext = new WELBELOR.HyperV.Common.CopyContext() { TotalSize = Context.TotalSize, CopyPercent = 84, Success = true, CurrentTask = Context.CurrentTask, SupportLongPath = IsSupportLongPath };
                // Keeps the loop below to one retry at most.
                bool isRetry = false;
                SnapshotStruct ret;
                // Each pass copies the configuration and checkpoint files, takes a new backup
                // checkpoint and copies the disks. A retry repeats all of it, including a second
                // checkpoint.
                while (true)
                {
                    #region backup vm config
                    // retInit.Item2 is the share-reachable configuration folder found by
                    // InitShare.
                    var retCfg = BackupVmConfig(virtualMachine, psVm.ConfigurationLocation, retInit.Item2, copyContext);
                    logs.Add(retCfg.Item2);
                    if (retCfg.Item1 != 0)
                        return retCfg;

                    #endregion
                    #region backup vm snapshot
                    if (Context.CurrentTask.TaskStatus == 5)
                    {
                        logs.Add("Task has been cancelled.");
                        return WELBELOR.HyperV.Common.WelbelorEnum.GetErrorCode(4051, "");
                    }
                    // retInit.Item3 is the checkpoint file location; BackupVmSnapshot copies only
                    // when the VM still has checkpoints.
                    var retSnapshotf = BackupVmSnapshot(virtualMachine, psVm.SnapshotFileLocation, retInit.Item3, copyContext);
                    logs.Add(retSnapshotf.Item2);
                    if (retSnapshotf.Item1 != 0)
                    {
                        return retSnapshotf;
                    }
                    #endregion

                    #region create backup snapshot
                    if (Context.CurrentTask.TaskStatus == 5)
                    {
                        logs.Add("Task has been cancelled.");
                        return WELBELOR.HyperV.Common.WelbelorEnum.GetErrorCode(4051, "");
                    }
                    // ret.DiskInfos holds the disks attached after the checkpoint, which are the
                    // new differencing files.
                    ret = CreateBackupSnapshot(virtualMachine);
                    if (!ret.Success)
                    {
                        return new Tuple<int, string>(ret.ErrorCode, ret.ErrorMessage);
                    }
                    #endregion

                    if (Context.CurrentTask.TaskStatus == 5)
                    {
                        logs.Add("Task has been cancelled.");
                        return WELBELOR.HyperV.Common.WelbelorEnum.GetErrorCode(4051, "");
                    }

                    OnOperationNotice("Backup", "Export", "exporting..", virtualMachine.TotalPercent);
                    // retChains.Item3 lets missing tree disks be traced to their ancestors.
                    // ret.DiskInfos gives the current disks and treeRet.Item3 the files to copy.
                    var retVS = ExportVirtualSystem(virtualMachine, retChains.Item3, copyContext, ret.DiskInfos, treeRet.Item3);
                    if (retVS.Item1 == 0)
                        break;
                    // Only one retry, and only for copy error 4031: checkpoints are removed again
                    // and the chain and tree re-read, since a merge likely changed the files
                    // during the copy.
                    if (!(retVS.Item1 == 4031 && !isRetry))
                        return retVS;
                    try
                    {
                        logs.Add("---------------");
                        logs.Add("retry backup..");
                        isRetry = true;
                        RemoveAutoSnapshot(virtualMachine);
                        System.Threading.Thread.Sleep(5000);
                        retChains = CollectionDiskList(virtualMachine, true);
                        if (retChains.Item1 != 0)
                            return new Tuple<int, string>(retChains.Item1, retChains.Item2);
                        treeRet = GetDiskTree(virtualMachine, retChains.Item4);
                        if (treeRet.Item1 != 0)
                            return new Tuple<int, string>(treeRet.Item1, treeRet.Item2);
                    }
                    catch (Exception ex)
                    {
                        logs.Add("retry backup failed:" + ex.Message);
                        return retVS;
                    }
                }
                #region record metadata
                //release mem
                copyContext = null;
                // Frees the copy context before the metadata is written.
                GC.Collect();
                //list disk infos and write to disk file
                string errWriteDisk = WriteDiskInfo(virtualMachine, false);
                // WriteDiskInfo was called with false, so it overwrote <VmID>.txt with the file
                // names now in the image; that list is what incremental runs skip.
                if (!string.IsNullOrEmpty(errWriteDisk))
                    return WELBELOR.HyperV.Common.WelbelorEnum.GetErrorCode(4013, "[ExpV4:Backupfull] Record vm disk failed:" + errWriteDisk);

                virtualMachine.TotalPercent += 1;
                OnOperationNotice("Backup", "Export", "commit cfg", virtualMachine.TotalPercent);

                // Writes _cur.txt and _tree.txt from the disks attached after the checkpoint; the
                // tree it returns goes into cfg.txt.
                var retTree = WriteCurrentDiskInfo(virtualMachine, ret.DiskInfos, null);
                if (retTree.Item1 != 0)
                    return WELBELOR.HyperV.Common.WelbelorEnum.GetErrorCode(retTree.Item1, retTree.Item2);

                virtualMachine.TotalPercent += 1;
                OnOperationNotice("Backup", "Export", "commit cfg", virtualMachine.TotalPercent);


                //record vhd info
                int retRC = RecordConfig(virtualMachine, psVm, retChains.Item3, retTree.Item3, retChains.Item4, "FULL");
                // RecordConfig received Item4, the disks attached before the checkpoint, which
                // become UserSNDisks in cfg.txt. A non-zero result is returned with a generic
                // message.
                if (retRC != 0)
                    return WELBELOR.HyperV.Common.WelbelorEnum.GetErrorCode(retRC, "[ExpV4:Backupfull] Record metadata to cfg file failed.");

                // A V1 point (no image) keeps the disks' size counted above.
                if (ImageStore)
                {
                    // Read while the image is still mounted. The finally block reads it again
                    // after unmounting and overwrites TotalSize when the length is above zero.
                    var fileInfo = new System.IO.FileInfo(saveDisk);
                    Context.TotalSize = fileInfo.Length;
                    fileInfo = null;
                }
                logs.Add("imageSize:" + Context.TotalSize);

                #endregion
                //backup completd
                virtualMachine.TotalPercent = 100;
                OnOperationNotice("Backup", "BackupFinish", "Backup Finish, The backup path is:" + Context.BackupPath, virtualMachine.TotalPercent);
                success = true;
                return new Tuple<int, string>(0, "backup success.");
            }
            catch (Exception e)
            {
                // Any unexpected exception becomes 4017 and a progress notice of -1.
                string exStr = "[ExpV4:Backupfull] Backup failed,unknown reason.message:" + e.Message;
                logs.Add(exStr);
                OnOperationNotice("Backup", "BackupFinish", exStr, -1);
                return new Tuple<int, string>(4017, exStr);
            }
            finally
            {
                //umount disk
                try
                {
                    // Unmount errors are only logged, and cleanup goes on.
                    if (!string.IsNullOrEmpty(saveDisk))
                    {
                        int ecode = 0;
                        bool ret = VMCommon.VHDHelper.Unmount(saveDisk, ref ecode);
                        if (!ret)
                            logs.Add("finaly->umnt disk failed:" + ecode);
                        //计算磁盘大小
                        try
                        {
                            // Waits two seconds after unmounting before reading the final image
                            // size.
                            System.Threading.Thread.Sleep(2000);
                            var fileInfo = new System.IO.FileInfo(saveDisk);
                            if (fileInfo.Length > 0)
                            {
                                Context.TotalSize = fileInfo.Length;
                                fileInfo = null;
                                logs.Add("imageSize2:" + Context.TotalSize);
                            }
                        }
                        catch { }
                        ClearLongPathLink(saveDisk);
                    }
                    // ClearBackup deletes the image file. The newest checkpoint is removed only if
                    // CreateBackupSnapshot got as far as storing it.
                    if (!success)
                    {
                        ClearBackup(virtualMachine);
                        if (newstSnap != null)
                            RemoveSnapshots(virtualMachine.VmID, new string[] { newstSnap.Name }, logs);
                    }
                    // Here shares are dropped before drive letters; the incremental path does it
                    // in the opposite order.
                    DisconnectShare();
                    UnmappingDrive();
                    if (!string.IsNullOrEmpty(mountPoint))
                    {
                        // Non-recursive delete, so the folder goes only when it is empty after
                        // unmounting; otherwise the exception is logged.
                        if (System.IO.Directory.Exists(mountPoint))
                            System.IO.Directory.Delete(mountPoint);
                    }
                }
                catch
                (Exception ex)
                {
                    logs.Add("clear error:" + ex.Message);
                }
                // BackupFull does not clear logs after handing them over.
                Context.Logs.AddRange(logs);
            }
        }

        /// <summary>
        /// Removes the directory link that GetFullExportPath made for a long store path, if there
        /// is one; errors are ignored.
        /// </summary>
        private void ClearLongPathLink(string saveDisk)
        {
            if (string.IsNullOrEmpty(mountLongPath)) return;
            if (System.IO.Directory.Exists(mountLongPath))
            {
                try
                {
                    System.IO.Directory.Delete(mountLongPath);
                }
                catch { }
            }
        }

        private void UnmappingDrive()
        {
            // A null list means there is nothing to release.
            if (mappingLetters == null) return;
            foreach (string letters in mappingLetters)
            {
                // Letters in one entry are separated by commas. Each is released on its own, so
                // one failure does not stop the rest.
                string[] ls = letters.Split(new char[] { ',' });
                foreach (string l in ls)
                {
                    try
                    {
                        DriveHelper.Instance.UnmappingSubDrive(l, logs);
                    }
                    catch (Exception ex)
                    {
                        logs.Add("unmapping drive:" + l + " failed:" + ex.Message);
                    }
                }
            }
            return;
        }

        /// <summary>
        /// First disconnects every share the base class recorded in sharePaths, then disconnects
        /// and deletes the shares that GetSharePath created. All errors are swallowed.
        /// </summary>
        private void DisconnectShare()
        {
            foreach (var sharePath in sharePaths)
            {
                try//断开已经连接的共享文件夹
                {
                    cnet.Disconnect(sharePath);
                }
                catch { }
            }
            //断开共享并删除共享
            foreach (var pathMapping in PathMappings)
            {
                // An empty ShareName comes from a local host, where GetSharePath uses the folder
                // directly and creates no share.
                if (string.IsNullOrEmpty(pathMapping.ShareName)) continue;
                // A root share like C$ is an administrative share and is never removed; only
                // shares created here are dropped.
                if (pathMapping.ShareName.EndsWith("$") && pathMapping.ShareName.Length == 2) continue;
                try
                {
                    mgr.DisconnectNetShare(cnet, pathMapping.ShareName, false);
                    mgr.RemoveNetShare(pathMapping.ShareName);
                }
                catch { }
            }
        }

        /// <summary>
        /// Writes cfg.txt into the export folder as JSON and returns 0, or 4030 after four failed
        /// writes. With remove=true, the previous cfg.txt is first kept as cfg&lt;version&gt;.txt.
        /// </summary>
        private int RecordConfig(WELBELOR.HyperV.Common.VmMachineInfo vm, WELBELOR.HyperV.Common.PSVmInfo psVm,
            List<WELBELOR.HyperV.Common.DiskChain> diskChains, List<WELBELOR.HyperV.Common.DiskTree> diskTrees, List<WELBELOR.HyperV.Common.PSHardDiskDrive> beforeBackupDisks, string action, bool remove = false)
        {
            logs.Add("record config.");
            //record vhd info
            if (psVm == null)
            {
                // The VM is read again when no info was passed in; this query writes no log.
                psVm = mgr.GetVM(vm.VmID, true, null, false);
                if (psVm == null)
                {
                    // A VM that cannot be found leaves no config but still returns 0.
                    return 0;
                }
            }
            // DiskInfos comes from Context, filled by CollectionDiskList. new Guid(vm.VmID) needs
            // VmID to be a GUID string and throws otherwise, which the caller's catch turns into a
            // failure code.
            var config = new WELBELOR.HyperV.Common.BackupVmConfig
            {
                ConfigurationLocation = psVm.ConfigurationLocation,
                DiskInfos = Context.DiskInfos,
                DiskTrees = diskTrees,
                DiskChains = diskChains,
                VMId = new Guid(vm.VmID),
                Generation = psVm.Generation,
                MemoryAssigned = psVm.MemoryAssigned,
                MemoryMaximum = psVm.MemoryMaximum,
                MemoryStartup = psVm.MemoryStartup,
                ProcessorCount = psVm.ProcessorCount,
                SnapshotFileLocation = psVm.SnapshotFileLocation,
                StorageVHD = true,
                ConvertVHD = this.isConvertVHD,
                MergeVHD = false,
                BackupType = action
            };
            // UserSNDisks holds the file names of the disks attached before the backup checkpoint.
            // An incremental call passes null and copies the list from the previous point's
            // config.
            config.UserSNDisks = new List<string>();
            if (beforeBackupDisks != null)
                config.UserSNDisks.AddRange(beforeBackupDisks.Select(di => GetFileLastName(di.Path, false)));
            else
                config.UserSNDisks.AddRange(bakConfig.UserSNDisks);
            // SwitchName is empty when the VM has no adapter or the adapter has no switch.
            var netAdap = mgr.GetVMNetwork(vm.Name, logs, vm.VmID);
            config.SwitchName = netAdap != null ? netAdap.SwitchName ?? "" : "";

            //写文件
            string cfgFile = AddUncPrefix(pathHead, vm.FullExportPath + Sep + "cfg.txt");
            // Long-path form is used only when the path exceeds 248 characters and long paths are
            // supported.
            if (cfgFile.Length > 248 && IsSupportLongPath)
            {
                cfgFile = GetLongPath(cfgFile, IsSupportLongPath);
            }
            var json = JsonConvert.SerializeObject(config);
            // Example: with version 2, cfg.txt is renamed cfg2.txt. Rename errors are ignored, and
            // the new file is written either way.
            if (remove)
            {
                try
                {
                    if (System.IO.File.Exists(cfgFile))
                    {
                        System.IO.File.Move(cfgFile, cfgFile.Replace(".txt", string.Format("{0}.txt", version)));
                    }
                }
                catch { }
            }
            int i = 0;
            // Up to 4 write attempts; the fourth failure returns 4030.
            while (i <= 3)
            {
                try
                {
                    // The StreamWriter overwrites the file. A failed write is retried at once,
                    // without a pause.
                    System.IO.StreamWriter sw = new System.IO.StreamWriter(cfgFile);
                    sw.Write(json);
                    sw.Close();
                }
                catch (Exception ex)
                {
                    i++;
                    logs.Add(string.Format("[ExpV4:RecordCfg] create config file failed,tryTime:{0}: ErrorCode:4030, Message:{1}", i, ex.Message));
                    if (i > 3)
                        return 4030;
                    continue;
                }
                break;
            }
            return 0;
        }
        /// <summary>
        /// 禁用自动检查点
        /// </summary>
        private bool DisableAutoCheckpoint(string vmName, string vmID)
        {
            // The VM is found by ID, with single quotes doubled so the ID stays inside the
            // PowerShell literal. Empty output from the command counts as success.
            string command = "$vm=Get-VM -ID '" + vmID.Replace("'", "''") + "';" +
              "Set-VM -VM $vm -AutomaticCheckpointsEnabled $False";

            string ret = PSHelper.ExecuteCommandWithProcess(Context.Connect, command);
            if (!string.IsNullOrEmpty(ret))
            {
                logs.Add(" Disble auto checkpoint failed:" + ret);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sets the checkpoint type to Standard. CreateBackupSnapshot calls it after a failed
        /// create and then tries again; empty output counts as success.
        /// </summary>
        private bool EnableCheckpoint(string vmName, string vmID)
        {
            string command = "$vm=Get-VM -ID '" + vmID.Replace("'", "''") + "';" +
              "Set-VM -VM $vm -CheckpointType Standard";
            string ret = PSHelper.ExecuteCommandWithProcess(Context.Connect, command);
            if (!string.IsNullOrEmpty(ret))
            {
                logs.Add(" enabled checkpoint failed:" + ret);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns a mapping whose SharePath reaches srcPath's folder from this machine, connecting
        /// a share on a remote host. With isFile, the folder is the part before the last separator
        /// and the file name is added to Disks. Example: D:\VMs\a.vhdx with useRootShare gives
        /// share D$ and shareDir VMs, and SharePath is the full path of D$ plus \VMs.
        /// </summary>
        private Tuple<int, WELBELOR.HyperV.Common.PathMapping> GetSharePath(string srcPath, bool useRootShare, bool isFile)
        {
            var path = srcPath;
            var fileName = "";
            if (isFile)
            {
                path = srcPath.Substring(0, srcPath.LastIndexOf(Sep));
                fileName = GetFileLastName(srcPath, false);
            }

            // A folder seen before reuses its mapping, compared without case, so one share serves
            // every file in it.
            var pathMapping = PathMappings.Find(p => p.Path.ToLower() == path.ToLower());
            if (pathMapping != null)
            {
                if (!pathMapping.Disks.Exists(d => d.ToLower() == fileName.ToLower())) pathMapping.Disks.Add(fileName);
                return new Tuple<int, WELBELOR.HyperV.Common.PathMapping>(0, pathMapping);
            }

            // Created share names use the task ID and time to the second, so two shares made in
            // the same second for one task would collide.
            var shareName = string.Format("AR_{0}_{1}", Context.CurrentTask.TaskID, DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            var shareDir = "";

            // A bare drive "C:" or "C:\" always uses the drive's administrative share.
            if (srcPath.EndsWith(":") && srcPath.Length == 2)
            {
                path += Sep;
                useRootShare = true;
            }
            // A drive root such as C:\ is three characters with ":\" from index 1.
            if (srcPath.Length == 3 && srcPath.Substring(1) == @":\")
                useRootShare = true;
            if (useRootShare)
            {
                // The share name is the drive letter plus "$", and shareDir is the rest of the
                // path after "X:\", which is empty for a drive root.
                shareName = path.Substring(0, 1) + "$";
                if (path.Length > 3)       //判断路径是否为根目录，
                    shareDir = path.Substring(3);
            }

            // On a local host no share is needed and SharePath is the local path itself.
            if (!mgr.IsLocal)
            {
                // A non-zero result is returned with a null mapping and logged with the path.
                var rConnRet = ConnectToShare(cnet, path, shareName, logs, useRootShare);
                if (rConnRet != 0)
                {
                    logs.Add(string.Format("[ExpV4:GetSharepath] connect to share failed. ErrorCode:{0},path:{1}", rConnRet, path));
                    return new Tuple<int, WELBELOR.HyperV.Common.PathMapping>(rConnRet, null);
                }
            }
            else
                shareName = "";

            // On a local host SharePath is the local folder. Otherwise it is the network path of
            // the share, with shareDir appended when not empty.
            pathMapping = new WELBELOR.HyperV.Common.PathMapping()
            {
                Path = path,
                ShareName = shareName,
                SharePath = mgr.IsLocal ? path : (string.IsNullOrEmpty(shareDir) ? mgr.GetFullNetSharePath(shareName) : mgr.GetFullNetSharePath(shareName) + Sep + shareDir)
            };
            if (isFile) pathMapping.Disks.Add(fileName);
            PathMappings.Add(pathMapping);
            return new Tuple<int, WELBELOR.HyperV.Common.PathMapping>(0, pathMapping);
        }

        /// <summary>
        /// Makes the VM's configuration and checkpoint folders reachable and adds their file sizes
        /// to Context.TotalSize. Returns (0, config path, checkpoint path, "") or (4066 or 4031,
        /// "", "", message).
        /// </summary>
        private Tuple<int, string, string, string> InitShare(WELBELOR.HyperV.Common.VmMachineInfo vm, WELBELOR.HyperV.Common.PSVmInfo psVm)
        {
            logs.Add("init sh");
            if (string.IsNullOrEmpty(psVm.ConfigurationLocation)) logs.Add("vm config path is null");
            string vConfigPath = psVm.ConfigurationLocation;
            //连接到虚拟机共享
            if (!mgr.IsLocal)
            {
                // The administrative share of the drive holding the configuration is tried twice,
                // then a dedicated share is created for the folder.
                string currenPath = psVm.ConfigurationLocation.Substring(0, 1) + "$";
                // Example: D:\Hyper-V gives D$. When that share connects, the path becomes the
                // full share path plus \Hyper-V, because Substring(2) drops the drive letter and
                // colon.
                logs.Add("  conn to sh.");
                var retConn = mgr.ConnectNetShare(cnet, currenPath, sharePaths, null, null, logs, true);
                if (!retConn)
                {
                    mgr.DisconnectNetShare(cnet, currenPath, false);
                    System.Threading.Thread.Sleep(1000);
                    logs.Add("retry conn");
                    retConn = mgr.ConnectNetShare(cnet, currenPath, sharePaths, null, null, logs, true);
                }
                if (!retConn)
                {
                    // As a last resort a share is created for the configuration folder itself, and
                    // its SharePath replaces the administrative-share path. A failure returns 4066
                    // with the last log line.
                    var retShare = GetSharePath(psVm.ConfigurationLocation, false, false);
                    if (retShare.Item1 != 0)
                        return new Tuple<int, string, string, string>(4066, "", "", logs[logs.Count - 1]);
                    logs.Add("retry1 conn");
                    retConn = mgr.ConnectNetShare(cnet, currenPath, sharePaths, null, null, logs, true);
                    currenPath = retShare.Item2.ShareName;
                    vConfigPath = retShare.Item2.SharePath;
                }
                else
                {
                    vConfigPath = FormatPath(mgr.GetFullNetSharePath(currenPath) + Sep + psVm.ConfigurationLocation.Substring(2));
                }
                logs.Add("  cfg path:" + vConfigPath);
            }
            string[] configurations = new string[0];
            //获取每个文件的大小并累加到context.TotalSize
            var vConfigFullPath = vConfigPath + Sep + @"Virtual Machines";
            try
            {
                logs.Add(vConfigFullPath);
                // The first listing only proves the folder is reachable. Its count is logged, and
                // the result is then replaced by the VM's own files.
                var vConfs = configurations = System.IO.Directory.GetFiles(vConfigPath);
                logs.Add("dd" + vConfs.Length);
                // Only entries whose names start with the VM ID are counted.
                configurations = System.IO.Directory.GetFiles(vConfigFullPath, vm.VmID + "*");
            }
            catch (Exception ex)
            {
                logs.Add("init sh failed: list vm config error:" + ex.Message + ",cfgPath:" + vConfigFullPath);
                return new Tuple<int, string, string, string>(4031, "", "", "[ExpV4:initShare] Init sh failed: list vm config error:" + ex.Message);
            }
            logs.Add("  stat size..");
            foreach (var config in configurations)
            {
                var fi = new System.IO.FileInfo(config);
                Context.TotalSize += fi.Length;
                fi = null;
            }
            GC.Collect();
            //查看虚拟机有无快照,获取快照路径
            string vSnapshotFileLocation = psVm.SnapshotFileLocation;
            //获取snapshot
            var snapshots = mgr.GetVMSnapshotList(vm.Name, logs, vm.VmID);
            // Snapshot file sizes are added to TotalSize only for the VM's current checkpoints.
            if (snapshots.Count > 0)
            {
                if (!mgr.IsLocal)
                {
                    // The checkpoint location is reached the same way, through its drive's
                    // administrative share.
                    string currenPath = psVm.SnapshotFileLocation.Substring(0, 1) + "$";
                    bool retConn = mgr.ConnectNetShare(cnet, currenPath, sharePaths, null, null, logs, true);
                    vSnapshotFileLocation = FormatPath(mgr.GetFullNetSharePath(currenPath) + Sep + psVm.SnapshotFileLocation.Substring(2));
                }
                foreach (var snapshot in snapshots)
                {
                    // Files named after each checkpoint ID are counted from the Snapshots
                    // subfolder.
                    configurations = System.IO.Directory.GetFiles(vSnapshotFileLocation + Sep + @"Snapshots", snapshot.SnapshotID + "*");
                    foreach (var config in configurations)
                    {
                        var fi = new System.IO.FileInfo(config);
                        Context.TotalSize += fi.Length;
                        fi = null;
                    }
                }
                GC.Collect();
            }
            return new Tuple<int, string, string, string>(0, vConfigPath, vSnapshotFileLocation, "");
        }

        /// <summary>
        /// Returns true when an incremental run may skip dkName because an earlier point stored it,
        /// based on the names in &lt;VmID&gt;.txt. Example: a listed disk1.vhdx makes disk1.vhd
        /// skip through the "x" form. disk1_A.avhd skips when disk1_A.avhdx is listed, since both
        /// are disk1_A without extension.
        /// </summary>
        private bool CheckContains(string[] rmDisks, string dkName, List<WELBELOR.HyperV.Common.PSHardDiskDrive> currentDisks)
        {
            // A base disk is always copied again when a current disk shares its base name but the
            // file is not yet in the mounted image. A V1 point has no image; its earlier points hold the base disk.
            if (ImageStore && (dkName.ToLower().EndsWith(".vhdx") || dkName.ToLower().EndsWith(".vhd")))
            {
                var baseDiskName = GetAVHDXBaseName(dkName).ToLower();
                foreach (var fi in currentDisks)
                {
                    if (GetAVHDXBaseName(fi.Path).ToLower() == baseDiskName && !System.IO.File.Exists(mountPoint + Sep + @"Virtual Hard Disks" + Sep + dkName))
                        return false;
                }
            }
            // A disk already copied by an earlier backup is skipped; the "x" form matches a .vhd
            // or .avhd that was saved converted to .vhdx.
            if (rmDisks.Contains(dkName) || rmDisks.Contains(dkName + "x"))
            {
                logs.Add("  exclude:" + dkName);
                return true;
            }
            // Names are also compared without extension, so a file saved under a different
            // extension still counts as copied.
            var dkBase = dkName.Substring(0, dkName.LastIndexOf("."));
            foreach (string rmDk in rmDisks)
            {
                var rmPath = rmDk.Substring(0, rmDk.LastIndexOf("."));
                if (dkBase == rmPath) return true;
            }
            return false;
        }

        /// <summary>
        /// Copies every disk file in diskTrees into the Virtual Hard Disks folder of the export
        /// path, following missing disks up to existing ancestors and differencing disks up their
        /// chain. Returns 0, 4007 when the folder cannot be created, 4051 on cancel, and 4031 on a
        /// copy failure not explained by a merge.
        /// </summary>
        private Tuple<int, string> ExportVirtualSystem(WELBELOR.HyperV.Common.VmMachineInfo vm, List<WELBELOR.HyperV.Common.DiskChain> item3,
            WELBELOR.HyperV.Common.CopyContext copyContext, List<WELBELOR.HyperV.Common.PSHardDiskDrive> currentDisks, List<WELBELOR.HyperV.Common.DiskTree> diskTrees, bool isIncreament = false)
        {
            //create storage directory
            string pathDir = vm.FullExportPath + Sep + "Virtual Hard Disks";
            // oper only labels error messages.
            string oper = Context.IsFullbackup ? "Full" : "INC";
            try
            {
                logs.Add("create hard dir in destinaton storage");
                // The folder is first created with any \\?\ prefix removed; if that fails, the
                // UNC-prefixed form is tried.
                pathDir = RemoveUNC(pathDir);
                if (!System.IO.Directory.Exists(pathDir))
                {
                    var retDir = DirHelper.CreateDirectory(pathDir, logs);
                    if (retDir.Item1 != 0)
                    {
                        pathDir = AddUncPrefix(pathHead, vm.FullExportPath + Sep + "Virtual Hard Disks");
                        if (!System.IO.Directory.Exists(pathDir))
                        {
                            retDir = DirHelper.CreateDirectory(pathDir, logs);
                            if (retDir.Item1 != 0)
                                return WELBELOR.HyperV.Common.WelbelorEnum.GetErrorCode(4007, "[ExpV4:" + oper + ".ExportVirtual] Create hard disk storage directory: " + pathDir + " failed:" + retDir.Item2);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return WELBELOR.HyperV.Common.WelbelorEnum.GetErrorCode(4007, "[ExpV4:" + oper + ".ExportVirtual] Create hard disk storage directory Ex.path:" + pathDir + ";msg:" + ex.Message);
            }
            //拷贝虚拟磁盘文件
            string[] rmDisks = new string[0];
            // The local <VmID>.txt lists the files stored by earlier points. If it is absent,
            // rmDisks stays empty and nothing is skipped.
            if (isIncreament)
            {
                string share_dir = Local_Data_Dir;
                if (!System.IO.Directory.Exists(share_dir)) System.IO.Directory.CreateDirectory(share_dir);
                string fileName = System.IO.Path.Combine(share_dir, vm.VmID + ".txt");
                if (System.IO.File.Exists(fileName))
                {
                    rmDisks = System.IO.File.ReadAllLines(fileName);
                }
            }
            logs.Add(string.Format("begin export disk: total cnt:{0}", diskTrees.Count));
            // copyList collects the tree paths already handled, so a disk is not copied twice in
            // one run.
            List<string> copyList = new List<string>();
            foreach (var dk in diskTrees)
            {
                logs.Add("path:" + dk.Path);
                var currentName = GetFileLastName(dk.Path, false);
                if (isIncreament)
                {
                    if (CheckContains(rmDisks, currentName, currentDisks)) continue;
                }

                var copyPath = dk.Path;
                if (copyList.Contains(copyPath)) { logs.Add(" File already copy:" + copyPath); continue; }
                // Listing the file is the existence test. Success with no entries means the file
                // is gone, while a failed listing is only logged and the copy is attempted anyway.
                PSResult<WELBELOR.HyperV.Common.PSFileInfo> result = mgr.ListDirectory(dk.Path, mgr.IsLocal, logs);
                // If a disk in the tree is already gone (merged away), its nearest ancestor that
                // still exists is copied instead, walking up the chain.
                if (result.Succeeded && (result.Datas == null || result.Datas.Count == 0))
                {
                    logs.Add("Check File:" + dk.DiskName + " not exist.");
                    // The chain is searched, without case, for the missing disk to learn its
                    // parent.
                    var dkChain = item3.Find(d => d.Path.ToLower() == dk.Path.ToLower());
                    if (dkChain == null)
                    {
                        logs.Add("The disk not find in disk chain:" + currentName);
                        continue;
                    }
                    if (string.IsNullOrEmpty(dkChain.ParentPath))
                    {
                        logs.Add("parent path is empty.");
                        if (currentName.ToLower().EndsWith(".avhdx") || currentName.ToLower().EndsWith(".avhd"))
                        {
                            logs.Add("warning: snapdisk not found parent disk." + currentName);
                        }
                        continue;
                    }
                    copyPath = dkChain.ParentPath;
                    logs.Add(" snapdisk not found. copy parent:" + copyPath);
                    // In an incremental backup the base disk is already in the image, so no
                    // ancestor that is a base file is copied again.
                    if (isIncreament)
                    {
                        if (copyPath.ToLower().EndsWith(".vhdx") || copyPath.ToLower().EndsWith(".vhd"))
                        {
                            logs.Add("  increament:parent is base disk. ignore");
                            continue;
                        }
                    }
                    // Each pass checks copyPath and, when it is missing or was removed, steps to
                    // its parent in the chain. A path with no chain entry or no parent ends with
                    // copyPath empty, and the disk is skipped.
                    while (true)
                    {
                        var rsParent = mgr.ListDirectory(copyPath, mgr.IsLocal, logs);
                        //if it was the child ss,it's was removed before
                        bool wasDel = false;
                        if (copyPath.ToLower().EndsWith(".avhdx") || copyPath.ToLower().EndsWith(".avhd"))
                            wasDel = removeDisk.Exists(r => r.Path.ToLower() == copyPath.ToLower());
                        // A differencing parent that was listed for removal earlier counts as
                        // missing even when the listing succeeds, because the merge may not have
                        // finished.
                        if (!(!wasDel && rsParent.Succeeded) || (rsParent.Succeeded && (rsParent.Datas == null || rsParent.Datas.Count == 0)))
                        {
                            logs.Add(" [parent not exist] yet.existDel:" + (wasDel ? "true" : "false") + ",error:" + rsParent.ErrorMessage);
                            dkChain = item3.Find(d => d.Path.ToLower() == copyPath.ToLower());
                            if (dkChain != null && !string.IsNullOrEmpty(dkChain.ParentPath))
                            {
                                copyPath = dkChain.ParentPath;
                            }
                            else
                            {
                                logs.Add(" copy parent not found:" + dk.Path);
                                copyPath = "";
                                break;
                            }
                        }
                        else
                        {
                            logs.Add(" last copy parent:" + copyPath);
                            break;
                        }
                    }
                    if (string.IsNullOrEmpty(copyPath))
                    {
                        continue;
                    }
                }
                else
                {
                    if (result.Succeeded)
                        logs.Add("Check File:" + dk.DiskName + " does exist.");
                    else
                        logs.Add("Check File:" + dk.DiskName + " return error." + result.ErrorMessage);
                }
                if (copyList.Contains(copyPath)) { logs.Add(" File already copy.:" + copyPath); continue; }
                // The destination keeps the source's file name, which for an ancestor is the
                // ancestor's own name.
                currentName = GetFileLastName(copyPath, false);
                // useRootShare makes remote files reachable through the drive's administrative
                // share, and the mapping is cached per folder.
                var pathMapping = GetSharePath(copyPath, true, true);
                var fileName = FormatPath(pathMapping.Item2.SharePath + Sep + currentName);
                logs.Add("copy File: From=>" + fileName + ", dest=>" + pathDir + Sep + currentName);
                copyContext.Logs.Clear();
                // On hosts other than Server 2012 R2 the path is resolved to its real target and
                // the share path is rebuilt from it.
                if (WindowsServerVersionDetector.GetServerVersion() != WindowsServerVersionDetector.ServerVersion.Server2012R2)
                {
                    // The real target of the file is looked up on the host. A result starting with
                    // "Error:" keeps the first share path.
                    string truthPath = PShell.GetTruthPath(Context.Connect, pathMapping.Item2.Path + Sep + currentName);
                    if (!string.IsNullOrEmpty(truthPath) && !truthPath.StartsWith("Error:"))
                    {
                        var pathMapping2 = GetSharePath(truthPath, true, true);
                        if (pathMapping2 != null)
                            fileName = FormatPath(pathMapping2.Item2.SharePath + Sep + currentName);
                    }
                }
                string diskType = "";
                string pDisk = copyPath;
                // The disk type of a differencing file is read from its base disk, found by
                // trimming the differencing part of the name.
                if (copyPath.EndsWith(".avhdx"))
                {
                    var pName = GetAVHDXBaseName(copyPath);
                    pDisk = copyPath.Substring(0, copyPath.LastIndexOf(Sep) + 1) + pName;
                }
                // Only a .vhdx base is asked for its type, and "fixed" selects conversion on a
                // local host.
                if (pDisk.EndsWith(".vhdx"))
                {
                    var pRes = mgr.GetVhdInfo(pDisk);
                    if (pRes.Succeeded && pRes.Data != null)
                        diskType = pRes.Data.VhdType.ToLower();
                }
                logs.Add("cpp=>" + fileName);
                // On a local host, .vhd/.avhd files and fixed-size disks are converted to .vhdx
                // instead of copied byte for byte.
                if (mgr.IsLocal && (fileName.ToLower().EndsWith(".vhd") || fileName.ToLower().EndsWith(".avhd") || diskType == "fixed"))
                {
                    logs.Add("cvt flow");
                    ConvertVhd2Vhdx(fileName, pathDir, currentName, copyPath, copyContext);
                    this.isConvertVHD = true;
                }
                else
                {
                    CopyFileV2(fileName, pathDir + Sep + currentName, vm, copyContext, 0, isIncreament == true ? 3 : 2);
                    // A line is written only for disks that have a parent in the tree; a base disk
                    // gets none.
                    if (!string.IsNullOrEmpty(dk.ParentPath))
                    {
                        // pc.txt gets one line per copied differencing disk, "child;parent;0",
                        // which GetParentDisk reads back to rebuild the chain in the image.
                        string pc = pathDir.Substring(0, pathDir.LastIndexOf(Sep) + 1) + "pc.txt";
                        var stPj = new System.IO.StreamWriter(pc, true);
                        // Example: copying c.avhdx whose tree parent is D:\VMs\b.avhdx appends
                        // "c.avhdx;b.avhdx;0", where the last field 0 marks an unconverted copy.
                        stPj.WriteLine(currentName + ";" + dk.ParentPath.Substring(dk.ParentPath.LastIndexOf(Sep) + 1) + ";0");
                        stPj.Close();
                    }
                }
                // The copy context's log is cleared before each copy, so these are the entries for
                // this file only.
                logs.AddRange(copyContext.Logs);
                if (!copyContext.Success)
                {
                    logs.Add("  Percent:" + vm.TotalPercent.ToString());
                    logs.Add(copyContext.ErrorMessage ?? "Copy file failed");
                    // A copy stopped by cancellation returns 4051 without checking the source
                    // again.
                    if (copyContext.Cancel)
                        return WELBELOR.HyperV.Common.WelbelorEnum.GetErrorCode(4051, copyContext.ErrorMessage);
                    // After a failed copy, a source file that has disappeared is taken to be
                    // merged during the copy: the partial copy is deleted and its parent is copied
                    // instead.
                    result = mgr.ListDirectory(copyPath, mgr.IsLocal, logs);
                    // The source is listed again to tell a merge from a real copy error.
                    if (result.Succeeded && (result.Datas == null || result.Datas.Count == 0))
                    {
                        logs.Add("Copy failed, Check File:" + currentName + " not exist.");
                        if (copyPath.ToLower().EndsWith(".avhdx") || copyPath.ToLower().EndsWith(".avhd"))
                        {
                            if (System.IO.File.Exists(pathDir + Sep + currentName))
                                System.IO.File.Delete(pathDir + Sep + currentName);
                            // The partial copy is removed first so the image does not keep a
                            // truncated file; the chain walk then starts from the vanished file's
                            // parent.
                            var ret = CopyContinus(vm, item3, copyContext, copyPath, rmDisks, copyList, currentDisks, isIncreament);
                            if (ret.Item1 != 0)
                                return WELBELOR.HyperV.Common.WelbelorEnum.GetErrorCode(ret.Item1, "[BakV4:" + oper + ".ExportVirtual.] " + ret.Item2);
                        }
                        continue;
                    }
                    if (result.Succeeded)
                        logs.Add("Copy failed,Check File:" + currentName + " does exist.");
                    else
                        logs.Add("Copy failed,Check File:" + currentName + " return error." + result.ErrorMessage);
                    // BackupFull treats 4031 as a reason to retry the whole copy once.
                    return WELBELOR.HyperV.Common.WelbelorEnum.GetErrorCode(4031, $"[ExpV4:{oper}.ExportVirtual..]" + copyContext.ErrorMessage);
                }
                // copyList holds the tree path, not the copied ancestor path, so the same ancestor
                // reached from another disk is caught by the check above.
                copyList.Add(dk.Path);
                // After a differencing file the parent chain is followed so every ancestor lands
                // in the image too.
                if (copyPath.ToLower().EndsWith(".avhdx") || copyPath.ToLower().EndsWith(".avhd"))
                {
                    var ret = CopyContinus(vm, item3, copyContext, copyPath
                        , rmDisks, copyList, currentDisks, isIncreament);
                    if (ret.Item1 != 0)
                        return WELBELOR.HyperV.Common.WelbelorEnum.GetErrorCode(ret.Item1, "[BakV4:" + oper + "..ExportVirtual]" + ret.Item2);
                }
            }
            return new Tuple<int, string>(0, "backup disk success.");
        }
        /// <summary>
        /// 获取磁盘的父链
        /// </summary>
        private string GetParentDisk(string fromPath, string dkName)
        {
            // Finds the file in the image that a converted differencing disk should name as its
            // parent. The previous point's tree wins when its parent file exists. Otherwise the
            // newest image file with the same base name is used, unless the last matching pc.txt
            // line names a different file.
            var pathVHD = currentVM.FullExportPath + Sep + @"Virtual Hard Disks";
            var baseName = GetAVHDXBaseName(dkName, true).ToLower();
            // A base name not ending in x gets one appended, so a .vhd name is compared in its
            // .vhdx form.
            if (!baseName.EndsWith("x")) baseName += "x";
            if (bakConfig != null)
            {
                var currentDk = bakConfig.DiskTrees.Find(dk => dk.DiskName.ToLower() == dkName.ToLower());
                if (currentDk != null)
                {
                    var currentPath = System.IO.Path.Combine(pathVHD, currentDk.ParentDiskName);
                    if (System.IO.File.Exists(currentPath))
                        return currentPath;
                }
            }
            // Each file in the image's disk folder is a candidate when its base name matches, with
            // or without a trailing x.
            var files = System.IO.Directory.GetFiles(pathVHD);
            List<WELBELOR.HyperV.Common.PSFileInfo> listParent = new List<WELBELOR.HyperV.Common.PSFileInfo>();
            foreach (var fi in files)
            {
                var fileName = fi.Substring(fi.LastIndexOf(Sep) + 1);
                var compareName = GetAVHDXBaseName(fileName, true);
                if (compareName.ToLower() == baseName || compareName.ToLower() + "x" == baseName)
                {
                    var fileInfo = new WELBELOR.HyperV.Common.PSFileInfo
                    {
                        Name = fi,
                        LastWriteTime = new System.IO.FileInfo(fi).LastWriteTimeUtc
                    };
                    listParent.Add(fileInfo);
                }
            }
            //加上pc
            var virPath = pathVHD.Substring(0, pathVHD.LastIndexOf(Sep));
            var pcFile = System.IO.Path.Combine(virPath, "pc.txt");
            string pcLast = "";
            if (System.IO.File.Exists(pcFile))
            {
                // pc.txt is read from the last line up, so the most recent record for this base
                // name is used.
                var pcc = System.IO.File.ReadAllLines(pcFile).ToList();
                for (int i = pcc.Count - 1; i >= 0; i--)
                {
                    if (string.IsNullOrEmpty(pcc[i])) continue;
                    var datas = pcc[i].Split(';');
                    if (GetAVHDXBaseName(datas[0], true).ToLower() != baseName) continue;
                    pcLast = System.IO.Path.Combine(pathVHD, datas[0]);
                    // A pc.txt entry ending in 1 was saved converted, so its name is mapped to the
                    // .vhdx file that was actually written.
                    if (datas.Length >= 3 && datas[2] == "1")
                        pcLast = pcLast.Replace(".avhdx", ".vhdx").Replace(".avhd", ".vhdx");
                    break;
                }
            }
            if (listParent.Count > 0)
            {
                logs.Add("pcLast:" + pcLast);
                // Takes the newest candidate by write time; listParent holds full paths.
                string fileLast = listParent.OrderByDescending(o => o.LastWriteTime).ToList()[0].Name;
                logs.Add("fiLast:" + fileLast);
                // pcLast wins whenever it differs from the newest file, with case ignored.
                if (!string.IsNullOrEmpty(pcLast) && fileLast.ToLower() != pcLast.ToLower())
                    return pcLast;
                else
                    return fileLast;
            }
            // With no candidate the conversion runs without a parent.
            return "";
        }

        /// <summary>
        /// Converts a .vhd, .avhd or fixed disk into a .vhdx in cfgDir through VhdConverter,
        /// linking a differencing source to its parent in the image. Failures do not throw: they
        /// clear copyContext.Success and set its message, which callers check like a copy failure.
        /// </summary>
        private void ConvertVhd2Vhdx(string fromPath, string cfgDir, string dkName, string copyPath, WELBELOR.HyperV.Common.CopyContext copyContext)
        {
            try
            {
                System.IO.FileInfo dkInfo = new System.IO.FileInfo(fromPath);
                // CurrentFileSize feeds the converter's progress through the shared copy context.
                copyContext.CurrentFileSize = dkInfo.Length;
                logs.Add("CvtFileSize:" + dkInfo.Length);
                WELBELOR.HyperV.API.VhdConverter vhdConverter = new WELBELOR.HyperV.API.VhdConverter(Context, copyContext);
                vhdConverter.Percent += VhdConverter_Percent;
                var frompath = fromPath;
                // Example: disk.vhd becomes cfgDir\disk.vhdx. snap.avhd first becomes snap.avhdx
                // and then snap.vhdx a few lines below.
                var toPath = cfgDir + Sep + dkName + (dkName.EndsWith(".vhdx") || dkName.EndsWith(".avhdx") ? "" : "x");
                string parentPath = "";
                if (fromPath.EndsWith(".avhd") || fromPath.EndsWith(".avhdx"))
                {
                    logs.Add("findP");
                    parentPath = GetParentDisk(fromPath, dkName);
                    logs.Add("p:" + parentPath);
                }
                // The output always ends in .vhdx, even for differencing sources, and its chain is
                // kept in pc.txt with flag 1.
                toPath = toPath.Replace(".avhdx", ".vhdx");
                vhdConverter.ConvertWithProgress(frompath, toPath, parentPath);
                // A share the converter set up is removed once the conversion ends.
                if (!string.IsNullOrEmpty(vhdConverter.ShareName))
                    WmiHelper.Instance.RemoveShareNetFolder(null, vhdConverter.ShareName);
                if (!string.IsNullOrEmpty(parentPath) && copyContext.Success)
                {
                    string pc = cfgDir.Substring(0, cfgDir.LastIndexOf(Sep) + 1) + "pc.txt";
                    var stPj = new System.IO.StreamWriter(pc, true);
                    // Example: snap.avhd with parent ...\disk.vhdx appends
                    // "snap.avhdx;disk.vhdx;1"; flag 1 tells GetParentDisk that the file was
                    // stored as snap.vhdx.
                    stPj.WriteLine(dkName + (dkName.EndsWith(".vhdx") || dkName.EndsWith(".avhdx") ? "" : "x") + ";" + parentPath.Substring(parentPath.LastIndexOf(Sep) + 1) + ";1");
                    stPj.Close();
                }
            }
            catch (Exception ex)
            {
                copyContext.Success = false;
                copyContext.ErrorMessage = "ConvertVhd2x ex:" + ex.Message;
                copyContext.Logs.Add("convert failed:" + ex.Message);
            }
        }

        /// <summary>
        /// Progress handler raised by VhdConverter while it converts.
        /// </summary>
        private void VhdConverter_Percent(object sender, EventArgs e)
        {
            // The sender carries the progress step; -1 means no progress change.
            int pvwap = Convert.ToInt32(sender);
            if (pvwap == -1) return;
            // Example: a step of 2 moves TotalPercent from 40 to 42 and reports the new value.
            currentVM.TotalPercent += pvwap;
            OnOperationNotice("Backup", "downloadFile", "Copying file", currentVM.TotalPercent);
        }

        /// <summary>
        /// Copies the parent of currentDisk and recurses up the chain until a base disk, an
        /// excluded disk, a disk that is not in the chain, or a path already copied.
        /// </summary>
        private Tuple<int, string> CopyContinus(WELBELOR.HyperV.Common.VmMachineInfo vm, List<WELBELOR.HyperV.Common.DiskChain> item3, WELBELOR.HyperV.Common.CopyContext copyContext,
           string currentDisk, string[] rmDisks, List<string> copyList, List<WELBELOR.HyperV.Common.PSHardDiskDrive> currentDisks, bool isIncreament = false)
        {
            // Returns (0, "pass") or (0, "success") when the walk stops normally, or 4051, 4031 or
            // 4017 when a copy fails. The recursion goes one level per differencing ancestor in
            // the chain.
            logs.Add("execute copy continues:" + currentDisk);
            try
            {
                if (string.IsNullOrEmpty(currentDisk))
                {
                    logs.Add("current disk is null");
                    return new Tuple<int, string>(0, "pass");
                }
                var currentName = GetFileLastName(currentDisk, false);
                if (isIncreament)
                {
                    // In an incremental run the disk itself may already be stored, and then
                    // nothing above it is copied either.
                    if (CheckContains(rmDisks, currentName, currentDisks))
                    {
                        logs.Add("  exclude.:" + currentName);
                        return new Tuple<int, string>(0, "pass");
                    }
                }
                var dkChain = item3.Find(d => d.Path.ToLower() == currentDisk.ToLower());
                if (dkChain == null)
                {
                    logs.Add("The disk not find in disk chain.:" + currentName);
                    return new Tuple<int, string>(0, "pass");
                }
                if (string.IsNullOrEmpty(dkChain.ParentPath))
                {
                    logs.Add("parent path is empty..");
                    if (currentName.ToLower().EndsWith(".avhdx") || currentName.ToLower().EndsWith(".avhd"))
                    {
                        logs.Add("warning: the parent disk not found for snapdisk." + currentName);
                    }
                    return new Tuple<int, string>(0, "pass");
                }
                string copyPath = dkChain.ParentPath;
                logs.Add(" the parent exist for snapdisk. copy parent:" + copyPath);
                // In an incremental run the walk stops at a base file or at a parent already
                // stored by an earlier point.
                if (isIncreament)
                {
                    //如果parent是父vhdx
                    if (copyPath.ToLower().EndsWith(".vhdx") || copyPath.ToLower().EndsWith(".vhd"))
                    {
                        logs.Add("  increament:parent is base disk. ignore");
                        return new Tuple<int, string>(0, "pass");
                    }
                    //增量备份附件添加的的文件，不需要再次备份
                    string parentName = copyPath.Substring(copyPath.LastIndexOf(Sep) + 1);
                    if (CheckContains(rmDisks, parentName, currentDisks))
                    {
                        logs.Add("  increament:parent inc disk already backup. ignore");
                        return new Tuple<int, string>(0, "pass");
                    }
                }
                if (copyList.Contains(copyPath)) { logs.Add(" File already copy..:" + copyPath); return new Tuple<int, string>(0, "pass"); }

                PSResult<WELBELOR.HyperV.Common.PSFileInfo> result = mgr.ListDirectory(copyPath, mgr.IsLocal, logs);
                // A parent that is missing is skipped past to its own parent when it is a
                // differencing file.
                if (!result.Succeeded || (result.Succeeded && (result.Datas == null || result.Datas.Count == 0)))
                {
                    logs.Add("check parent disk not exist." + copyPath);
                    if (copyPath.ToLower().EndsWith(".avhdx") || copyPath.ToLower().EndsWith(".avhd"))
                    {
                        var ret = CopyContinus(vm, item3, copyContext, copyPath, rmDisks, copyList, currentDisks, isIncreament);
                        return ret;
                    }
                    return new Tuple<int, string>(0, "pass");
                }

                currentName = GetFileLastName(copyPath, false);
                // The parent is read through its folder's share, the same way ExportVirtualSystem
                // reaches files.
                var pathMapping = GetSharePath(copyPath, true, true);
                // Here the destination carries the UNC prefix, while ExportVirtualSystem first
                // tries the path without it.
                var pathDir = AddUncPrefix(pathHead, vm.FullExportPath + Sep + @"Virtual Hard Disks");
                var fileName = FormatPath(pathMapping.Item2.SharePath + Sep + currentName);
                logs.Add("copy File: From=>" + fileName + ", dest=>" + pathDir + Sep + currentName);
                copyContext.Logs.Clear();

                string diskType = "";
                string pDisk = copyPath;
                if (copyPath.EndsWith(".avhdx"))
                {
                    var pName = GetAVHDXBaseName(copyPath);
                    pDisk = copyPath.Substring(0, copyPath.LastIndexOf(Sep) + 1) + pName;
                }
                if (pDisk.EndsWith(".vhdx"))
                {
                    var pRes = mgr.GetVhdInfo(pDisk);
                    if (pRes.Succeeded && pRes.Data != null)
                        diskType = pRes.Data.VhdType.ToLower();
                }
                if (mgr.IsLocal && (fileName.ToLower().EndsWith(".vhd") || fileName.ToLower().EndsWith(".avhd") || diskType == "fixed"))
                {
                    ConvertVhd2Vhdx(fileName, pathDir, currentName, copyPath, copyContext);
                    this.isConvertVHD = true;
                }
                else
                {
                    CopyFileV2(fileName, pathDir + Sep + currentName, vm, copyContext, 0, isIncreament == true ? 3 : 2);
                    // Here the parent name for pc.txt is read from the source's VHD header, while
                    // ExportVirtualSystem takes it from the disk tree.
                    var diskInfo = mgr.GetVhdInfo(copyPath);
                    if (diskInfo.Succeeded && diskInfo.Data != null && !string.IsNullOrEmpty(diskInfo.Data.ParentPath))
                    {
                        string pc = pathDir.Substring(0, pathDir.LastIndexOf(Sep) + 1) + "pc.txt";
                        var stPj = new System.IO.StreamWriter(pc, true);
                        stPj.WriteLine(currentName + ";" + diskInfo.Data.ParentPath.Substring(diskInfo.Data.ParentPath.LastIndexOf(Sep) + 1) + ";0");
                        stPj.Close();
                    }
                }
                logs.AddRange(copyContext.Logs);
                if (!copyContext.Success)
                {
                    logs.Add("  Percent:" + vm.TotalPercent.ToString());
                    logs.Add(copyContext.ErrorMessage ?? "Copy file failed");
                    if (copyContext.Cancel)
                        return WELBELOR.HyperV.Common.WelbelorEnum.GetErrorCode(4051, copyContext.ErrorMessage);
                    result = mgr.ListDirectory(copyPath, mgr.IsLocal, logs);
                    if (result.Succeeded && (result.Datas == null || result.Datas.Count == 0))
                    {
                        logs.Add("Copy failed, Check File:" + currentName + " not exist.");
                        if (copyPath.ToLower().EndsWith(".avhdx") || copyPath.ToLower().EndsWith(".avhd"))
                        {
                            return CopyContinus(vm, item3, copyContext, copyPath, rmDisks, copyList, currentDisks, isIncreament);
                        }
                        // A base file that vanished after a failed copy has no parent to fall back
                        // to, so the run fails with 4031.
                        return WELBELOR.HyperV.Common.WelbelorEnum.GetErrorCode(4031, "[ExpV4:CopyContinus]" + copyContext.ErrorMessage);
                    }
                    if (result.Succeeded)
                        logs.Add("Copy failed,Check File:" + currentName + " does exist.");
                    else
                        logs.Add("Copy failed,Check File:" + currentName + " return error." + result.ErrorMessage);
                    return WELBELOR.HyperV.Common.WelbelorEnum.GetErrorCode(4031, "[ExpV4:CopyContinus] " + copyContext.ErrorMessage);
                }
                // The child path is recorded as copied, not copyPath, so an ancestor reached again
                // from another child is not caught by copyList.
                copyList.Add(currentDisk);
                if (copyPath.ToLower().EndsWith(".avhdx") || copyPath.ToLower().EndsWith(".avhd"))
                {
                    return CopyContinus(vm, item3, copyContext, copyPath, rmDisks, copyList, currentDisks, isIncreament);
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the walk with 4017 and the copy context's message.
                logs.Add("Execute copy continus failed:" + ex.Message);
                return WELBELOR.HyperV.Common.WelbelorEnum.GetErrorCode(4017, "[ExpV4:CopyContinus] " + copyContext.ErrorMessage);
            }
            return new Tuple<int, string>(0, "success");
        }
        /// <summary>
        /// 枚举磁盘清单
        /// </summary>
        private Tuple<int, string, List<WELBELOR.HyperV.Common.DiskChain>, List<WELBELOR.HyperV.Common.PSHardDiskDrive>> CollectionDiskList(WELBELOR.HyperV.Common.VmMachineInfo virtualMachine, bool isfull = false)
        {
            // Reads the attached disks and their parent chains and rebuilds Context.DiskInfos with
            // one VmVHDisk per attached disk. Returns (0, message, chain, attached disks); 4010
            // when there are no disks or an exception occurs; or the chain error after ten failed
            // walks. cnt counts chain failures, and cnt2 counts re-reads while differencing disks
            // are still attached.
            string errStr = "";
            int cnt = 0;
            int cnt2 = 0;
            List<WELBELOR.HyperV.Common.PSHardDiskDrive> diskInfos = null;
            List<WELBELOR.HyperV.Common.DiskChain> diskChains = null;
            while (true)
            {
                while (true)
                {
                    diskInfos = mgr.GetVMHardDrive(virtualMachine.Name, virtualMachine.VmID, logs, false);
                    logs.Add(diskInfos == null ? "null" : "not null");
                    // No attached disks at all fails at once, without a retry.
                    if (diskInfos == null || diskInfos.Count == 0)
                    {
                        errStr = "[ExpV4:CollectionDiskList] List vm disk info failed.";
                        OnOperationNotice("Backup", "ListDisk", errStr, -2);
                        return new Tuple<int, string, List<WELBELOR.HyperV.Common.DiskChain>, List<WELBELOR.HyperV.Common.PSHardDiskDrive>>(4010, errStr, null, null);
                    }
                    if (!isfull) break;
                    // For a full backup the current disks must be base disks; while any attached
                    // path is still a differencing file, backup checkpoints are removed and the
                    // list read again, up to 10 times, after which the listing is used as it
                    // stands.
                    var isS = diskInfos.Where(d => !string.IsNullOrEmpty(d.Path)).ToList().Exists(d => d.Path.ToLower().EndsWith(".avhdx") || d.Path.ToLower().EndsWith(".avhd"));
                    if (!isS) break;
                    cnt2++;
                    if (cnt2 >= 10) break;
                    RemoveAutoSnapshot(virtualMachine);
                    System.Threading.Thread.Sleep(2000);
                }
                foreach (var dk in diskInfos)
                {
                    logs.Add(" ->" + dk.Path);
                }
                logs.Add("collection disk.");
                // isInit lets GetVMDiskChain skip a disk that cannot be read instead of failing.
                var resultC = GetVMDiskChain(virtualMachine, diskInfos, true);
                if (resultC.Item1 == 0)
                {
                    diskChains = resultC.Item2;
                    try
                    {
                        foreach (var dk in diskChains)
                            logs.Add(" ->" + dk.Path);
                    }
                    catch { }
                    break;
                }
                cnt++;
                // The chain walk is retried up to 10 times, one second apart, since disk files can
                // be briefly locked or renamed while checkpoints merge.
                if (cnt >= 10)
                    return new Tuple<int, string, List<WELBELOR.HyperV.Common.DiskChain>, List<WELBELOR.HyperV.Common.PSHardDiskDrive>>(resultC.Item1, "[ExpV4:CollectionDiskList]".ToString() + resultC.Item3, null, null);
                System.Threading.Thread.Sleep(1000);
            }
            try
            {
                // If no chain path uses the current disk extension pair, the extensions are reset
                // so later name checks match this VM's disks.
                if (!diskChains.Exists(d => d.Path.ToLower().EndsWith(DiskExtension) || d.Path.ToLower().EndsWith(DiskSnapshotExtension)))
                    ResetDiskExtension();
                // Chain entries share a DiskIndex per attached disk, so each group is one virtual
                // disk with its whole parent chain; RealSize sums the file sizes of the chain.
                var disks = diskChains.GroupBy(d => d.DiskIndex).ToList();
                // Rebuilt on every call, so the list reflects the latest chain.
                Context.DiskInfos = new List<WELBELOR.HyperV.Common.VmVHDisk>();

                foreach (var dk in disks)
                {
                    var dkList = dk.ToList();
                    WELBELOR.HyperV.Common.PSHardDiskDrive psDisk = null;
                    foreach (var dkx in dkList)
                    {
                        // The group's attached disk is found by matching any chain path against
                        // the attached paths, without case.
                        psDisk = diskInfos.Find(ds => (ds.Path ?? "").ToLower() == (dkx.Path ?? "").ToLower());
                        if (psDisk != null) break;
                    }
                    if (psDisk == null)
                        logs.Add("disk infos cannot found dks path." +
                            dkList[0].Path);
                    // ID, Path and allocSize come from the group's first entry, the attached child
                    // with Sort 0. Example: c.avhdx (1 GB file, 40 GB virtual size) over a.vhdx
                    // (20 GB file) gives an allocSize of 40 GB and a RealSize of 21 GB.
                    var psVhd = new WELBELOR.HyperV.Common.VmVHDisk()
                    {
                        ID = dkList[0].DiskIdentifier,
                        Path = dkList[0].Path,
                        Name = psDisk != null ? psDisk.Name ?? "" : "",
                        ControllerType = psDisk.ControllerType,
                        ControllerNumber = psDisk.ControllerNumber,
                        ControllerLocation = psDisk.ControllerLocation,
                        allocSize = dkList[0].Size
                    };
                    psVhd.RealSize = dkList.Sum(di => di.FileSize);
                    Context.DiskInfos.Add(psVhd);
                }
                logs.Add(" collection current disk success.");
                return new Tuple<int, string, List<WELBELOR.HyperV.Common.DiskChain>, List<WELBELOR.HyperV.Common.PSHardDiskDrive>>(0, "Scan disk info success.", diskChains, diskInfos);
            }
            catch (Exception ex)
            {
                // Any exception while grouping ends with 4010.
                errStr = "[ExpV4:CollectionDiskList] collection current disk Ex:" + ex.Message;
                logs.Add(errStr);
                return new Tuple<int, string, List<WELBELOR.HyperV.Common.DiskChain>, List<WELBELOR.HyperV.Common.PSHardDiskDrive>>(4010, errStr, null, null);
            }
        }
        /// <summary>
        /// 备份快照
        /// </summary>
        private Tuple<int, string> BackupVmSnapshot(WELBELOR.HyperV.Common.VmMachineInfo vm, string snapshotFileLocation, string cfgPath, WELBELOR.HyperV.Common.CopyContext copyContext)
        {
            // Copies the files of every current checkpoint into the Snapshots folder of the export
            // path. Returns 0, 4007 for folder errors, 4051 on cancel, or 4031 on a copy failure.
            OnOperationNotice("Backup", "Export", "back snapshot", vm.TotalPercent);
            string pathSnapshot = vm.FullExportPath + Sep + @"Snapshots";
            // The calling method's name, for example BackupFull, labels the error messages.
            string oper = new System.Diagnostics.StackFrame(1).GetMethod().Name;
            //try create directory snapshot

            try
            {
                pathSnapshot = RemoveUNC(pathSnapshot);
                // For incremental backups the previous Snapshots folder is kept under a version
                // suffix set by BackupVmConfig, which must run first.
                if (!Context.IsFullbackup && System.IO.Directory.Exists(pathSnapshot))
                {
                    // Example: with version 2, Snapshots is moved to Snapshots2, so the earlier
                    // point's files stay beside the new ones.
                    System.IO.Directory.Move(pathSnapshot, pathSnapshot + version.ToString());
                }
                if (!System.IO.Directory.Exists(pathSnapshot))
                {
                    var ret = DirHelper.CreateDirectory(pathSnapshot, logs);
                    if (ret.Item1 != 0)
                    {
                        pathSnapshot = AddUncPrefix(pathHead, vm.FullExportPath + Sep + "Snapshots");
                        if (!System.IO.Directory.Exists(pathSnapshot))
                        {
                            ret = DirHelper.CreateDirectory(pathSnapshot, logs);
                            if (ret.Item1 != 0)
                                return WELBELOR.HyperV.Common.WelbelorEnum.GetErrorCode(4007, "[ExpV4:" + oper + ".BakVmSnapshot] Create ss directory: " + pathSnapshot + " failed:" + ret.Item2);
                        }
                    }
                }
                else
                {
                    // When the folder already exists and an image is mounted, its files are
                    // deleted first.
                    if (!string.IsNullOrEmpty(mountPoint))
                    {
                        var files = System.IO.Directory.GetFiles(pathSnapshot);
                        foreach (var file in files)
                            System.IO.File.Delete(file);
                    }
                }
            }
            catch (Exception ex)
            {
                return WELBELOR.HyperV.Common.WelbelorEnum.GetErrorCode(4007, "[ExpV4:" + oper + ".BakVmSnapshot] Create ss directory ex: path:" + pathSnapshot + "; Error:" + ex.Message);
            }
            var snapshots = mgr.GetVMSnapshotList(vm.Name, logs, vm.VmID);
            if (snapshots.Count == 0)
                return new Tuple<int, string>(0, "backup snapshot success.");
            // cfgPath is InitShare's reachable checkpoint location. An empty one falls back to the
            // VM's own location, reached through the drive's administrative share on a remote
            // host.
            string sourceDir = cfgPath;
            if (string.IsNullOrEmpty(cfgPath))
            {
                sourceDir = snapshotFileLocation;
                if (!mgr.IsLocal)
                {
                    string currenPath = snapshotFileLocation.Substring(0, 1) + "$";
                    bool retConn = mgr.ConnectNetShare(cnet, currenPath, sharePaths, null, null, logs, true);
                    sourceDir = FormatPath(mgr.GetFullNetSharePath(currenPath) + Sep + snapshotFileLocation.Substring(2));
                }
            }
            var snapshotPath = sourceDir + Sep + @"Snapshots";
            foreach (var snapshot in snapshots)
            {
                // Only files named <checkpoint ID>.* are copied, one checkpoint at a time, and the
                // first failure stops the loop.
                CopyFiles(snapshotPath, pathSnapshot, vm, copyContext, true, snapshot.SnapshotID + ".*");
                if (!copyContext.Success)
                {
                    logs.AddRange(copyContext.Logs);
                    logs.Add(copyContext.ErrorMessage ?? "Copy file failed");
                    if (copyContext.Cancel)
                        return WELBELOR.HyperV.Common.WelbelorEnum.GetErrorCode(4051, copyContext.ErrorMessage);
                    return WELBELOR.HyperV.Common.WelbelorEnum.GetErrorCode(4031, "[ExpV4:" + oper + ".BakVmSnapshot] backup vm ss failed=>" + copyContext.ErrorMessage);
                }
            }
            return new Tuple<int, string>(0, "backup snapshot success.");
        }
        /// <summary>
        /// 备份虚拟机配置
        /// </summary>
        private Tuple<int, string> BackupVmConfig(WELBELOR.HyperV.Common.VmMachineInfo vm, string configurationLocation, string cfgPath, WELBELOR.HyperV.Common.CopyContext copyContext)
        {
            // Copies the VM's configuration files into the Virtual Machines folder of the export
            // path. In an incremental run it first moves the earlier folder aside and sets
            // version. Returns 0, 4007, 4051 or 4031.
            OnOperationNotice("Backup", "Export", "back config", vm.TotalPercent);
            logs.Add("bak cfg");
            string pathDir = vm.FullExportPath + Sep + @"Virtual Machines";
            try
            {
                logs.Add("create cfg dir in destinaton storage");
                pathDir = RemoveUNC(pathDir);
                if (!Context.IsFullbackup && System.IO.Directory.Exists(pathDir))
                {
                    // The first free suffix 1..999 becomes the version of this incremental backup;
                    // it names the kept config folder, snapshot folder and cfg file.
                    for (int i = 1; i < 1000; i++)
                    {
                        // Example: with Virtual Machines1 and Virtual Machines2 present, version
                        // becomes 3 and the current folder is renamed Virtual Machines3.
                        if (!System.IO.Directory.Exists(string.Format("{0}\\{1}{2}", vm.FullExportPath, "Virtual Machines", i)))
                        {
                            version = i;
                            break;
                        }
                    }
                    try
                    {
                        System.IO.Directory.Move(pathDir, pathDir + version.ToString());
                    }
                    catch (Exception ex)
                    {
                        // The outer catch turns this into 4007, carrying the move message.
                        throw new Exception("move cfg dir ex:" + ex.Message);
                    }
                }
                if (Context.CurrentTask.TaskStatus == 5)
                {
                    logs.Add("Task has been cancelled.");
                    return WELBELOR.HyperV.Common.WelbelorEnum.GetErrorCode(4051, "");
                }
                if (!System.IO.Directory.Exists(pathDir))
                {
                    var ret = DirHelper.CreateDirectory(pathDir, logs);
                    if (ret.Item1 != 0)
                    {
                        pathDir = AddUncPrefix(pathHead, vm.FullExportPath + Sep + "Virtual Machines");
                        if (!System.IO.Directory.Exists(pathDir))
                        {
                            ret = DirHelper.CreateDirectory(pathDir, logs);
                            if (ret.Item1 != 0)
                                return WELBELOR.HyperV.Common.WelbelorEnum.GetErrorCode(4007, "[ExpV4:BakVmConfig] Create config directory: " + pathDir + " failed:" + ret.Item2);
                        }
                    }
                }
                else
                {
                    // Reusing a folder in the mounted image: its old files are removed so only
                    // this backup's config stays.
                    if (!string.IsNullOrEmpty(mountPoint))
                    {
                        var files = System.IO.Directory.GetFiles(pathDir);
                        foreach (var file in files)
                            System.IO.File.Delete(file);
                    }
                }
            }
            catch (Exception ex)
            {
                return WELBELOR.HyperV.Common.WelbelorEnum.GetErrorCode(4007, "[ExpV4:BakVm,Config] Create config directory ex:" + ex.Message + ";path:" + pathDir);
            }

            if (Context.CurrentTask.TaskStatus == 5)
            {
                logs.Add("Task has been cancelled.");
                return WELBELOR.HyperV.Common.WelbelorEnum.GetErrorCode(4051, "");
            }
            logs.Add("begin cp f");
            string vConfigPath = cfgPath;

            #region 保存虚拟机配置
            // Source folders under the reachable configuration path.
            var vInfos = vConfigPath + Sep + @"Virtual Machines";
            var snapshotPath = vConfigPath + Sep + @"Snapshots";
            try
            {
                // A failed listing leads to one reconnect of the share before copying.
                var vConfs = System.IO.Directory.GetFiles(vInfos);
                logs.Add("verify s s.");
            }
            catch (Exception ex)
            {
                logs.Add("verify s f." + ex.Message);
                if (cfgPath.StartsWith(@"\\"))
                {
                    // When the share path cannot be listed, the part after the host (and after
                    // \\?\UNC) is taken as the share and connected again.
                    string shareBegin = cfgPath.Substring(2);
                    if (shareBegin.StartsWith("?")) shareBegin = shareBegin.Substring(2);
                    if (shareBegin.ToLower().StartsWith("unc")) shareBegin = shareBegin.Substring(3);
                    // Example: \\host\D$\Hyper-V becomes host\D$\Hyper-V, and dropping the first
                    // segment and its separator leaves D$\Hyper-V, which is what gets connected.
                    shareBegin = shareBegin.Substring(shareBegin.Split(System.IO.Path.DirectorySeparatorChar)[0].Length + 1);
                    logs.Add("  " + shareBegin);
                    mgr.ConnectNetShare(cnet, shareBegin, sharePaths, null, null, logs, true);
                }
            }
            // Only entries matching <VmID>.* are copied.
            CopyFiles(vInfos, pathDir, vm, copyContext, true, vm.VmID + ".*");
            logs.AddRange(copyContext.Logs);
            try
            {
                // Copying with the VmID pattern can bring a VmID subfolder; it is removed so only
                // the config files stay.
                if (System.IO.Directory.Exists(pathDir + Sep + vm.VmID))
                    System.IO.Directory.Delete(pathDir + Sep + vm.VmID, true);
            }
            catch (Exception ex)
            {
                logs.Add("Remove VMID directory failed:" + ex.Message);
            }

            // The copy result is checked after the VmID folder clean-up, so that clean-up runs
            // whether or not the copy worked.
            if (!copyContext.Success)
            {
                logs.Add(copyContext.ErrorMessage ?? "Copy file failed");
                if (copyContext.Cancel)
                    return WELBELOR.HyperV.Common.WelbelorEnum.GetErrorCode(4051, copyContext.ErrorMessage);
                return WELBELOR.HyperV.Common.WelbelorEnum.GetErrorCode(4031, "[ExpV4:BakVmConfig] backup vm cfg;" + copyContext.ErrorMessage);
            }
            return new Tuple<int, string>(0, "backup cfg success.");
            #endregion
        }

        /// <summary>
        /// Lists the disk files now in the image and writes their names to &lt;VmID&gt;.txt in the
        /// local data folder, overwriting in a full run and appending in an incremental one.
        /// Returns "" on success or the error text.
        /// </summary>
        private string WriteDiskInfo(WELBELOR.HyperV.Common.VmMachineInfo vm, bool isAppend)
        {
            try
            {
                string share_dir = Local_Data_Dir;
                try
                {
                    if (!System.IO.Directory.Exists(share_dir)) System.IO.Directory.CreateDirectory(share_dir);
                }
                catch (Exception ex)
                {
                    return "Create local data dir ex:" + ex.Message;
                }
                string fileName = System.IO.Path.Combine(share_dir, vm.VmID + ".txt");
                string pathDir = AddUncPrefix(pathHead, vm.FullExportPath + Sep + @"Virtual Hard Disks");
                // The long form is used only past 248 characters, and only when long paths are
                // supported.
                if (pathDir.Length > 248 && IsSupportLongPath)
                {
                    pathDir = GetLongPath(pathDir, IsSupportLongPath);
                }
                logs.Add("list dir " + pathDir);
                // Lists with the long-path form first and falls back to the plain path if that
                // shows nothing.
                var result = mgr.ListDirectory(pathDir, true, logs);
                logs.Add(" ->" + (result.Succeeded ? "success:" + result.Datas.Count : "failed:" + result.ErrorMessage));
                if (!result.Succeeded)
                    return "check harddisk dir failed:" + result.ErrorMessage;
                // An empty listing is tried again with the plain path; if that is empty too, an
                // empty list is written.
                if (result.Datas.Count == 0)
                {
                    pathDir = vm.FullExportPath + Sep + "Virtual Hard Disks";
                    result = mgr.ListDirectory(pathDir, true, logs);
                    logs.Add(" ->t2:" + (result.Succeeded ? "success:" + result.Datas.Count : "failed:" + result.ErrorMessage));
                    if (!result.Succeeded)
                        return "check harddisk dir failed:" + result.ErrorMessage;
                }
                // Full backups overwrite the local list of stored disk files; incremental ones
                // append, building the set that later backups skip.
                System.IO.StreamWriter sw = new System.IO.StreamWriter(fileName, isAppend);
                foreach (var item in result.Datas)
                {
                    sw.WriteLine(item.Name);
                }
                sw.Close();
            }
            catch (Exception ex)
            {
                string exStr = "Write disk list info to local file ex:" + ex.Message + ".";
                logs.Add(exStr);
                return exStr;
            }

            return "";
        }

        /// <summary>
        /// Writes the chain to &lt;VmID&gt;_cur.txt and the tree to &lt;VmID&gt;_tree.txt, both as
        /// JSON and overwritten each time, and returns the tree. Errors give 4014 or the tree's own
        /// code.
        /// </summary>
        private Tuple<int, string, List<WELBELOR.HyperV.Common.DiskTree>> WriteCurrentDiskInfo(WELBELOR.HyperV.Common.VmMachineInfo vm, List<WELBELOR.HyperV.Common.PSHardDiskDrive> diskInfos, List<WELBELOR.HyperV.Common.DiskChain> diskChains = null)
        {
            logs.Add("begin record current disk chain");
            string share_dir = Local_Data_Dir;

            if (!System.IO.Directory.Exists(share_dir)) System.IO.Directory.CreateDirectory(share_dir);
            if (diskChains == null)
            {
                // Without a chain from the caller it is read now with isInit false, so an
                // unreadable disk fails with 4014.
                var retChains = GetVMDiskChain(vm, diskInfos);
                if (retChains.Item1 != 0)
                    return new Tuple<int, string, List<WELBELOR.HyperV.Common.DiskTree>>(4014, "[ExpV4:WriteCurrentDisk] write VM current disk info failed." + retChains.Item3, null);
                diskChains = retChains.Item2;
            }
            string fileName = System.IO.Path.Combine(share_dir, vm.VmID + "_cur.txt");
            try
            {
                System.IO.StreamWriter sw = new System.IO.StreamWriter(fileName, false);
                sw.WriteLine(Newtonsoft.Json.JsonConvert.SerializeObject(diskChains));
                sw.Close();
                logs.Add(" record current disk success.");
            }
            catch (Exception ex)
            {
                logs.Add(" record current disk Ex:" + ex.Message);
                return new Tuple<int, string, List<WELBELOR.HyperV.Common.DiskTree>>(4014, "[ExpV4:WriteCurrentDisk] Record VM current disk Ex:" + ex.Message, null);
            }
            logs.Add(" record current disk tree success.");

            fileName = System.IO.Path.Combine(share_dir, vm.VmID + "_tree.txt");
            try
            {
                // This saved tree is what CompareDiskToGetMergeInfo reads at the start of the next
                // incremental run.
                var retTree = GetDiskTree(vm, diskInfos);
                if (retTree.Item1 != 0)
                    return new Tuple<int, string, List<WELBELOR.HyperV.Common.DiskTree>>(retTree.Item1, retTree.Item2, null);
                logs.Add("w to f");
                System.IO.StreamWriter sw = new System.IO.StreamWriter(fileName, false);
                sw.WriteLine(Newtonsoft.Json.JsonConvert.SerializeObject(retTree.Item3));
                sw.Close();
                logs.Add(" record current disk tree success.");
                return new Tuple<int, string, List<WELBELOR.HyperV.Common.DiskTree>>(0, "", retTree.Item3);
            }
            catch (Exception ex)
            {
                string exStr = "[ExpV4:WriteCurrentDisk] Record VM current disk tree Ex:" + ex.Message;
                logs.Add(exStr);
                return new Tuple<int, string, List<WELBELOR.HyperV.Common.DiskTree>>(4014, exStr, null);
            }
        }
        /// <summary>
        /// 递归获取父vhd信息
        /// </summary>
        private Tuple<int, List<WELBELOR.HyperV.Common.DiskChain>, string> GetVMDiskChain(WELBELOR.HyperV.Common.VmMachineInfo vm, List<WELBELOR.HyperV.Common.PSHardDiskDrive> diskInfos, bool isInit = false)
        {
            // Builds a flat list in which each attached disk is followed by its ancestors.
            // Example: disk 0 at c.avhdx over b.avhdx over a.vhdx gives three entries with
            // DiskIndex 0 and Sort 0, 1 and 2. Returns 4010 with no disks, 4021 for an unreadable
            // disk outside initialisation, and 4022 when an ancestor cannot be read.
            List<WELBELOR.HyperV.Common.DiskChain> disks = new List<WELBELOR.HyperV.Common.DiskChain>();
            string errStr = "";
            bool retry2 = false;
            while (true)
            {
                #region find vm disk
                if (diskInfos == null || diskInfos.Count == 0)
                {
                    // The attached disks are read only when the caller passed none, or after a
                    // restart set them to null.
                    diskInfos = mgr.GetVMHardDrive(vm.Name, vm.VmID, logs, false);
                    logs.Add("get hard disk complete." + diskInfos.Count);
                    if (diskInfos == null || diskInfos.Count == 0)
                    {
                        OnOperationNotice("Backup", "list disk", "list vm disk failed", -2);
                        return new Tuple<int, List<WELBELOR.HyperV.Common.DiskChain>, string>(4010, null, "[GetDiskChain] List vm disk failed");//获取虚拟机磁盘列表失败了
                    }
                }
                #endregion
                logs.Add("fetch disk..");
                // DiskIndex counts only disks that have a path, starting at 0.
                int sort = -1;//磁盘显示顺序
                bool reget = false;
                foreach (var diskInfo in diskInfos)
                {
                    if (string.IsNullOrEmpty(diskInfo.Path)) continue;
                    int cnt = 0;
                    WELBELOR.HyperV.Common.PSVhdFilecs currentFile = null;
                    while (true)
                    {
                        logs.Add("fetch disk :" + diskInfo.Path);
                        // Each disk's info is tried up to ten times, one second apart.
                        var retd = mgr.GetVhdInfo(diskInfo.Path);
                        if (retd.Succeeded && retd.Data != null)
                        {
                            currentFile = retd.Data;
                            break;
                        }
                        cnt++;
                        if (cnt >= 10)
                        {
                            errStr = retd.Succeeded ? "[GetDiskChain] get vhd:file can not found:" + diskInfo.Path : "[GetDiskChain] get vhd:" + (retd.ErrorMessage ?? "failed");
                            logs.Add(errStr);
                            //磁盘不存在了
                            if (isInit)
                            {
                                break;
                            }
                            return new Tuple<int, List<WELBELOR.HyperV.Common.DiskChain>, string>(4021, null, errStr);
                        }
                        System.Threading.Thread.Sleep(1000);
                    }
                    // During initialisation a missing disk triggers one fresh re-read of the
                    // attached disks and a restart of the whole walk; a second failure just skips
                    // that disk.
                    if (isInit && currentFile == null)
                    {
                        if (!retry2)
                        {
                            diskInfos = null;
                            retry2 = true;
                            disks.Clear();
                            logs.Add("get vhd failed=>reget.");
                            reget = true;
                            break;
                        }
                        logs.Add("get vhd failed.");
                        continue;
                    }

                    sort++;
                    int diskSort = 0;
                    disks.Add(new WELBELOR.HyperV.Common.DiskChain
                    {
                        Path = diskInfo.Path,
                        ParentPath = currentFile.ParentPath,
                        Sort = 0,
                        DiskIndex = sort,
                        DiskIdentifier = currentFile.DiskIdentifier,
                        FileSize = currentFile.FileSize,
                        Size = currentFile.Size
                    });
                    logs.Add("get parent");
                    // The recursive walk appends each ancestor with increasing Sort and the same
                    // DiskIndex as the entry just added, so the order in the list is child before
                    // parent.
                    string retgp = GetParentDisk(currentFile.ParentPath, disks, diskSort + 1);
                    if (!string.IsNullOrEmpty(retgp))
                    {
                        errStr = "[GetDiskChain] get p disk failed. d='" + currentFile.ParentPath + "', Error=" + retgp;
                        logs.Add(errStr);
                        return new Tuple<int, List<WELBELOR.HyperV.Common.DiskChain>, string>(4022, null, errStr);
                    }
                }
                // A restart runs the whole loop again with a fresh disk list and an emptied
                // result.
                if (reget) continue;
                break;
            }
            logs.Add(" list current disk success.");
            return new Tuple<int, List<WELBELOR.HyperV.Common.DiskChain>, string>(0, disks, "");
        }
        /// <summary>
        /// 枚举虚拟磁盘树
        /// </summary>
        private Tuple<int, string, List<WELBELOR.HyperV.Common.DiskTree>> GetDiskTree(WELBELOR.HyperV.Common.VmMachineInfo vm,
            List<WELBELOR.HyperV.Common.PSHardDiskDrive> diskInfos, List<WELBELOR.HyperV.Common.SnapshotInfo> snapshots = null)
        {
            // Builds a tree of disk files with parents, children and levels. Without checkpoints
            // each attached disk is a root. With checkpoints the oldest checkpoint's disks are the
            // roots, later checkpoints' disks hang below them, and attached disks are added last.
            // Returns 0 with the list, 4021 for unreadable disks, or 4010 for checkpoint disk
            // failures.
            var trees = new List<WELBELOR.HyperV.Common.DiskTree>();
            string errStr = "";
            int cnt = 0;
            List<WELBELOR.HyperV.Common.PSnapshotDisk> rootSDks = null;
            List<WELBELOR.HyperV.Common.SnapshotInfo> sInfos = null;
            logs.Add("[ExpV4:GetDiskTree] search vm all disk struct.");
            while (true)
            {
                #region list snapshot
                // With no checkpoints the tree is flat: each attached disk becomes a level-0 node.
                // After 10 failed info reads for a disk the disk list is reread, up to 10 rounds
                // before failing with 4021.
                if (snapshots == null || snapshots.Count == 0)
                {
                    logs.Add("snap.cnt:0");
                    snapshots = mgr.GetVMSnapshotList(vm.Name, logs, vm.VmID);
                    if (snapshots == null || snapshots.Count == 0)
                    {
                        logs.Add("ss cnt is 0");
                        if (diskInfos == null)
                        {
                            logs.Add("disk info is nll");
                            diskInfos = new List<WELBELOR.HyperV.Common.PSHardDiskDrive>();
                        }
                        int cntVhd = 0;
                        int cnt2 = 0;
                        bool reget = true;
                        while (reget)
                        {
                            reget = false;
                            if (diskInfos.Count == 0)
                            {
                                logs.Add("diskInfos.cnt:0");
                                // No attached disks gives an empty tree and success.
                                return new Tuple<int, string, List<WELBELOR.HyperV.Common.DiskTree>>(0, "", new List<WELBELOR.HyperV.Common.DiskTree>());
                            }
                            foreach (var disk in diskInfos)
                            {
                                if (string.IsNullOrEmpty(disk.Path))
                                {
                                    logs.Add("path is null");
                                    continue;
                                }
                                PSResult<WELBELOR.HyperV.Common.PSVhdFilecs> retd = null;
                                cntVhd = 0;
                                while (true)
                                {
                                    retd = mgr.GetVhdInfo(disk.Path);
                                    if (retd == null)
                                        logs.Add("get vhd f, ret is null");
                                    // retd is used here even after a null result was logged, so a
                                    // null return throws.
                                    if (retd.Data != null)
                                    {
                                        break;
                                    }
                                    cntVhd++;
                                    errStr = string.Format("[ExpV4:GetDiskTree] Get Vhd info failed:{0},retry:{1}", disk.Path, cntVhd);
                                    logs.Add(errStr);
                                    if (cntVhd >= 10)
                                    {
                                        cnt2++;
                                        if (cnt2 >= 10)
                                            return new Tuple<int, string, List<WELBELOR.HyperV.Common.DiskTree>>(4021, errStr, new List<WELBELOR.HyperV.Common.DiskTree>());
                                        logs.Add(string.Format("reget disk info.retry:{0}", cnt2));
                                        cntVhd = 0;
                                        diskInfos.Clear();
                                        var retd2 = mgr.GetVMHardDrive(vm.Name, vm.VmID, logs, false);
                                        logs.Add(string.Format("reget cnt:{0}", retd2.Count));
                                        if (retd2.Count > 0)
                                            logs.Add(" diskname:" + retd2[0].Path);
                                        diskInfos.AddRange(retd2);
                                        trees.Clear();
                                        reget = true;
                                        break;
                                    }
                                    System.Threading.Thread.Sleep(500);
                                }
                                if (reget) break;
                                // An info call that returned data but did not succeed leaves that
                                // disk out.
                                if (!retd.Succeeded) continue;
                                var diskTree = new WELBELOR.HyperV.Common.DiskTree();
                                diskTree.Level = 0;
                                // Nodes not owned by a checkpoint use the empty GUID as SnapshotId
                                // and the current time as SnapshotTime.
                                diskTree.SnapshotId = Guid.Empty.ToString();
                                diskTree.SnapshotName = "";
                                diskTree.SnapshotTime = DateTime.Now;
                                diskTree.ParentPath = "";
                                diskTree.ParentDiskName = "";
                                diskTree.Path = disk.Path;
                                logs.Add("get disk name");
                                diskTree.DiskName = GetFileLastName(disk.Path, false);
                                diskTree.ChildDisks = new List<string>();
                                diskTree.ChildPaths = new List<string>();
                                diskTree.Length = retd.Data.FileSize;
                                trees.Add(diskTree);
                            }
                        }
                        return new Tuple<int, string, List<WELBELOR.HyperV.Common.DiskTree>>(0, "", trees);
                    }
                }
                #endregion
                // Checkpoints are ordered by creation time and the oldest one is taken as the
                // root; its disks are the level-0 nodes of the tree.
                sInfos = snapshots.OrderBy(s => s.CreationTime).ToList();
                int cnt3 = 0;
                while (true)
                {
                    if (sInfos.Count == 0)
                    {
                        logs.Add("ss list is null");
                        break;
                    }
                    // Disks of the oldest checkpoint, found by its ID.
                    rootSDks = mgr.GetSnapshotDisk(vm, sInfos[0].SnapshotID, logs);
                    // The loop stops as soon as the root checkpoint reports at least one disk.
                    if (rootSDks != null && rootSDks.Count > 0) break;
                    logs.Add(string.Format("DiskTree:get ss disk failed:retry:{0}", cnt3));
                    // Up to 10 tries for the root checkpoint's disks, and that whole round is
                    // repeated up to 5 times before 4010 is returned.
                    if (cnt3 >= 10)
                    {
                        cnt++;
                        if (cnt >= 5)
                            return new Tuple<int, string, List<WELBELOR.HyperV.Common.DiskTree>>(4010, "[ExpV4:GetDiskTree] List disk info of snapshot failed", new List<WELBELOR.HyperV.Common.DiskTree>());
                        cnt3 = 0;
                        // Clearing snapshots makes the next round fetch the checkpoint list again;
                        // if it is then empty, the flat-tree path applies.
                        snapshots.Clear();
                        if (rootSDks != null)
                            rootSDks.Clear();
                        System.Threading.Thread.Sleep(500);
                        break;
                    }
                    System.Threading.Thread.Sleep(500);
                    cnt3++;
                }
                if (rootSDks != null && rootSDks.Count > 0) break;
            }
            var ssTrees = new List<WELBELOR.HyperV.Common.DiskTree>();
            foreach (var rootSDk in rootSDks)
            {
                if (string.IsNullOrEmpty(rootSDk.Path)) continue;
                logs.Add("18");
                var diskTree = new WELBELOR.HyperV.Common.DiskTree();
                diskTree.Level = 0;
                diskTree.SnapshotId = sInfos[0].SnapshotID;
                diskTree.SnapshotName = sInfos[0].Name;
                diskTree.SnapshotTime = sInfos[0].CreationTime;
                logs.Add("188");
                diskTree.ParentPath = "";
                diskTree.ParentDiskName = "";
                diskTree.Path = rootSDk.Path;
                diskTree.DiskName = GetFileLastName(rootSDk.Path, false);
                diskTree.ChildDisks = new List<string>();
                diskTree.ChildPaths = new List<string>();
                logs.Add("187:" + rootSDk.Path);
                // The size comes from listing the file. A listing with no entries leaves Length at
                // its default and is logged.
                var ret_size = mgr.ListDirectory(rootSDk.Path, mgr.IsLocal, logs);
                if (ret_size.Succeeded && ret_size.Datas != null)
                {
                    if (ret_size.Datas.Count > 0)
                        diskTree.Length = ret_size.Datas[0].Length;
                    else
                        logs.Add("get disk size failed,list disk return 0, " + rootSDk.Path);
                }
                trees.Add(diskTree);
                ssTrees.Add(diskTree);
                logs.Add("19");
            }
            logs.Add("get child disk...");
            try
            {
                // Child checkpoints are walked recursively from the root so each checkpoint's
                // disks are linked under the disk they differ from.
                GetChildDisk(vm, trees, ssTrees, sInfos[0]);
            }
            catch (Exception ex)
            {
                logs.Add("[ExpV4:GetDiskTree1] get snapshot child disk ex:" + ex.Message);
                return new Tuple<int, string, List<WELBELOR.HyperV.Common.DiskTree>>(4010, "[ExpV4:GetDiskTree1] get snapshot child disk ex:" + ex.Message, new List<WELBELOR.HyperV.Common.DiskTree>());
            }
            logs.Add("get child disk complete...");
            //第一层的disk
            logs.Add("add current diak..." + (diskInfos == null ? "null" : diskInfos.Count.ToString()));
            // Attached disks already in the tree by exact path are skipped; each other one is
            // linked under the tree node that matches its parent path.
            foreach (var sd in diskInfos)
            {
                if (string.IsNullOrEmpty(sd.Path))
                {
                    logs.Add("sd.path is null.");
                    continue;
                }
                var isContains = trees.Find(tr => tr.Path == sd.Path);
                if (isContains != null)
                {
                    logs.Add("trees contains:" + sd.Path);
                    continue;
                }
                var diskRet = mgr.GetVhdInfo(sd.Path);
                if (!diskRet.Succeeded || (diskRet.Succeeded && diskRet.Data == null))
                {
                    logs.Add("get vhd failed:" + sd.Path);
                    if (diskRet.Succeeded)
                        logs.Add("disk file not exist." + sd.Path);
                    continue;
                }
                if (!string.IsNullOrEmpty(diskRet.Data.ParentPath))
                    logs.Add("p:" + diskRet.Data.ParentPath);
                else
                    logs.Add("p is null");
                // The exact path match is tried first; a case-insensitive match is the fallback
                // because reported parent paths can differ in case.
                var parentDisk = trees.Find(tr => tr.Path == diskRet.Data.ParentPath);
                if (parentDisk == null)
                {
                    parentDisk = trees.Find(tr => tr.Path.ToLower() == diskRet.Data.ParentPath.ToLower());
                    if (parentDisk != null)
                        logs.Add("trees uppercase and lowercase not equils");
                }
                // A current disk with no known parent is kept only if it is a base file; a
                // differencing file whose parent is not in the tree is left out.
                if (parentDisk != null || (parentDisk == null && (sd.Path.ToLower().EndsWith(".vhdx") || sd.Path.ToLower().EndsWith(".vhd"))))
                {
                    WELBELOR.HyperV.Common.DiskTree item = new WELBELOR.HyperV.Common.DiskTree();
                    // Example: a parent at level 1 gives the new node level 2, and the parent
                    // gains it in ChildDisks and ChildPaths.
                    item.Level = parentDisk == null ? 0 : parentDisk.Level + 1;
                    item.SnapshotId = Guid.Empty.ToString();
                    item.SnapshotName = "";
                    item.SnapshotTime = DateTime.Now;
                    item.ParentPath = parentDisk == null ? "" : parentDisk.Path;
                    item.ParentDiskName = parentDisk == null ? "" : parentDisk.DiskName;
                    item.Path = sd.Path;
                    item.DiskName = GetFileLastName(sd.Path, false);
                    item.ChildDisks = new List<string>();
                    item.ChildPaths = new List<string>();
                    item.Length = diskRet.Data.FileSize;
                    if (parentDisk != null)
                    {
                        parentDisk.ChildDisks.Add(item.DiskName);
                        parentDisk.ChildPaths.Add(sd.Path);
                    }
                    trees.Add(item);
                }
                else
                {
                    logs.Add("disk parent not found in trees." + diskRet.Data.ParentPath);
                }
            }
            foreach (var item in trees)
            {
                logs.Add(" dt==>" + item.DiskName);
            }
            return new Tuple<int, string, List<WELBELOR.HyperV.Common.DiskTree>>(0, "", trees);
        }
        /// <summary>
        /// 获取磁盘子链
        /// </summary>
        private void GetChildDisk(WELBELOR.HyperV.Common.VmMachineInfo vm, List<WELBELOR.HyperV.Common.DiskTree> trees, List<WELBELOR.HyperV.Common.DiskTree> ssTrees, WELBELOR.HyperV.Common.SnapshotInfo ss)
        {
            // Lists the child checkpoints of ss and adds each one's disks to trees, linking each
            // disk under a candidate parent from ssTrees. Nothing happens when there are no
            // children.
            var pSnapshots = mgr.GetChildSnapshots(ss.SnapshotID, logs);
            if (pSnapshots == null || pSnapshots.Count == 0) return;
            foreach (var pSnap in pSnapshots)
            {
                var ssDisks = mgr.GetSnapshotDisk(vm, pSnap.Id.ToString(), logs);
                if (ssDisks == null || ssDisks.Count == 0) continue;

                List<WELBELOR.HyperV.Common.DiskTree> dks = new List<WELBELOR.HyperV.Common.DiskTree>();
                foreach (var ssd in ssDisks)
                {
                    if (string.IsNullOrEmpty(ssd.Path)) continue;
                    var diskTree = new WELBELOR.HyperV.Common.DiskTree();
                    diskTree.Level = 0;
                    diskTree.SnapshotId = pSnap.Id.ToString();
                    diskTree.SnapshotName = pSnap.Name;
                    diskTree.SnapshotTime = pSnap.CreationTime;
                    diskTree.ParentPath = "";
                    diskTree.ParentDiskName = "";
                    diskTree.Path = ssd.Path;
                    diskTree.DiskName = GetFileLastName(ssd.Path, false);
                    diskTree.ChildDisks = new List<string>();
                    diskTree.ChildPaths = new List<string>();
                    // The node is added to trees even when no parent is found, and then stays at
                    // level 0.
                    trees.Add(diskTree);
                    WELBELOR.HyperV.Common.DiskTree pDisk = null;
                    var vhdRet = mgr.GetVhdInfo(ssd.Path);
                    if (vhdRet.Succeeded && vhdRet.Data != null)
                    {
                        // A child checkpoint disk is linked to its parent by the parent path in
                        // its header first, then by sharing the same base file name.
                        var pTree = ssTrees.Find(ps => ps.Path == vhdRet.Data.ParentPath);
                        if (pTree != null)
                            pDisk = pTree;
                    }
                    if (pDisk == null)
                    {
                        var pTree = ssTrees.Find(ps => GetAVHDXBaseName(ps.Path) == GetAVHDXBaseName(ssd.Path));
                        if (pTree != null)
                            pDisk = pTree;
                    }
                    if (pDisk != null)
                    {
                        pDisk.ChildDisks.Add(diskTree.DiskName);
                        pDisk.ChildPaths.Add(diskTree.Path);
                        //add current parent disk
                        diskTree.ParentPath = pDisk.Path;
                        diskTree.ParentDiskName = pDisk.DiskName;
                        diskTree.Level = pDisk.Level + 1;
                    }
                    // The size comes from listing the file, as for the root nodes.
                    var ret_size = mgr.ListDirectory(ssd.Path, mgr.IsLocal, logs);
                    if (ret_size.Succeeded && ret_size.Datas != null)
                    {
                        if (ret_size.Datas.Count > 0)
                            diskTree.Length = ret_size.Datas[0].Length;
                    }
                    // dks collects this checkpoint's nodes, which become the candidate parents one
                    // level down. The SnapshotInfo passed down has only SnapshotID set, since
                    // GetChildSnapshots needs only the ID.
                    dks.Add(diskTree);
                }
                // Recursion passes only this checkpoint's disks as candidate parents, so links
                // always go from one checkpoint level to the next.
                GetChildDisk(vm, trees, dks, new WELBELOR.HyperV.Common.SnapshotInfo() { SnapshotID = pSnap.Id.ToString() });
            }
        }
        /// <summary>
        /// 磁盘对比，已确定需要合并的磁盘
        /// </summary>
        private PSResult<string> CompareDiskToGetMergeInfo(WELBELOR.HyperV.Common.VmMachineInfo vm, List<WELBELOR.HyperV.Common.DiskTree> diskTrees)
        {
            // Reads the tree saved by the previous run and lists each old disk that is absent from
            // the current tree as "name,parentName", deepest level first. Example: an old c.avhdx
            // with parent b.avhdx that is no longer in the tree yields "c.avhdx,b.avhdx". Errors
            // give 4023 with the last log line.
            logs.Add("compare disk list.");
            string share_dir = Local_Data_Dir;
            if (!System.IO.Directory.Exists(share_dir)) System.IO.Directory.CreateDirectory(share_dir);
            PSResult<string> result = new PSResult<string>();
            try
            {
                logs.Add("list current disk.. vmid:" + vm.VmID);
                string fileName = System.IO.Path.Combine(share_dir, vm.VmID + "_tree.txt");
                // With no tree saved by an earlier backup there is nothing to compare and the
                // result is an empty success.
                if (!System.IO.File.Exists(fileName))
                {
                    result.Succeeded = true;
                    return result;
                }
                var diskContent = System.IO.File.ReadAllText(fileName);
                var diskTrees2 = Newtonsoft.Json.JsonConvert.DeserializeObject<List<WELBELOR.HyperV.Common.DiskTree>>(diskContent);
                if (diskTrees2 == null || diskTrees2.Count == 0)
                {
                    result.Succeeded = true;
                    return result;
                }
                logs.Add(" list current disk success.");
                // Old tree nodes are read deepest level first, so child entries are written before
                // their parents. Each old node missing from the current tree is listed as
                // "name,parentName" for merging.
                var diskTrees3 = diskTrees2.OrderByDescending(d => d.Level).ToList();
                foreach (var old in diskTrees3)
                {
                    // Paths are compared without case.
                    var find = diskTrees.Find(d => d.Path.ToLower() == old.Path.ToLower());
                    if (find != null) continue;
                    result.Datas.Add(GetFileLastName(old.Path, false) + "," + GetFileLastName(old.ParentPath, false));
                    logs.Add("  ->mg:" + result.Datas[result.Datas.Count - 1]);
                }
                result.Succeeded = true;
                return result;
            }
            catch (Exception ex)
            {
                logs.Add("[ExpV4:CompareDisk] compare disk Ex:" + ex.Message);
                result.ErrorMessage = logs[logs.Count - 1];
                result.ErrorCode = 4023;
                return result;
            }
        }
        /// <summary>
        /// 递归获取vdh父链
        /// </summary>
        private string GetParentDisk(string path, List<WELBELOR.HyperV.Common.DiskChain> disks, int sort)
        {
            // Appends path and each of its ancestors to disks, every entry taking the DiskIndex of
            // the last entry in the list, so the caller must add the attached disk first. Returns
            // "" on success or an error message; an empty path adds nothing.
            if (string.IsNullOrEmpty(path)) return "";
            var childDisk = mgr.GetVhdInfo(path);
            if (!childDisk.Succeeded)
                return childDisk.ErrorMessage;
            if (childDisk.Data == null)
                return "磁盘链路上找不到磁盘文件:" + path;
            disks.Add(new WELBELOR.HyperV.Common.DiskChain()
            {
                Path = path,
                ParentPath = childDisk.Data.ParentPath,
                Sort = sort,
                DiskIndex = disks[disks.Count - 1].DiskIndex,
                Size = childDisk.Data.Size,
                FileSize = childDisk.Data.FileSize,
                DiskIdentifier = childDisk.Data.DiskIdentifier
            });
            if (string.IsNullOrEmpty(childDisk.Data.ParentPath))
                return "";
            // Recursion ends at the first disk whose ParentPath is empty, the base disk.
            return GetParentDisk(childDisk.Data.ParentPath, disks, sort + 1);
        }

        /// <summary>
        /// Returns the parent path of one VHD: "" for a base disk or an empty path, and text
        /// prefixed with "Error:" when the query fails or finds nothing.
        /// </summary>
        private string GetParentDisk(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            logs.Add("  get p:" + path);
            var childDisk = mgr.GetVhdInfo(path);
            if (!childDisk.Succeeded)
                return "Error:" + childDisk.ErrorMessage;
            if (childDisk.Data == null)
                return "Error:parent not found.";
            return childDisk.Data.ParentPath;
        }

        /// <summary>
        /// 创建备份用快照
        /// </summary>
        private SnapshotStruct CreateBackupSnapshot(WELBELOR.HyperV.Common.VmMachineInfo virtualMachine)
        {
            // Takes a checkpoint of the VM, renames it with SnapshotAddtionalName, reads the disks
            // now attached and records them in the local map file. Success stays false unless
            // every step works. The error codes are 4009 for the create, 4010 for disk listing,
            // 4012 for the rename and 4011 for the checkpoint list.
            SnapshotStruct result = new SnapshotStruct();
            OnOperationNotice("Backup", "创建快照", "正在创建新的快照", -2);
            logs.Add(" create ss.");
            // IsINC2FULL makes a switched run show as Full in messages.
            string oper = (Context.IsFullbackup || Context.IsINC2FULL) ? "Full" : "INC";

            int cnt = 0;
            var retCS = new Tuple<int, string, WELBELOR.HyperV.Common.PSSnapShot>(-1, "", null);
            while (cnt < 10)
            {
                // Automatic checkpoints are disabled only in the first round.
                if (cnt == 0)
                    DisableAutoCheckpoint(virtualMachine.Name, virtualMachine.VmID);
                 // On failure the checkpoint type is set to Standard and the create tried once
                 // more in the same round; 10 rounds in all.
                 retCS = CreateSnapshotPS(virtualMachine, false);
                if (retCS.Item1 != 0 || retCS.Item3 == null)
                {
                    var isOk = EnableCheckpoint(virtualMachine.Name, virtualMachine.VmID);
                    if (isOk)
                    {
                        retCS = CreateSnapshotPS(virtualMachine, false);
                        if (retCS.Item1 == 0 && retCS.Item3 != null)
                        {
                            break;
                        }
                    }
                }
                if (retCS.Item1 == 0 && retCS.Item3 != null)
                {
                    break;
                }
                cnt++;
                if (cnt >= 10)
                {
                    result.ErrorCode = 4009;
                    result.ErrorMessage = "[ExpV4:CreateBackupSnapshot] " + oper + " Create Snapshot failed:" + retCS.Item2;
                    logs.Add(result.ErrorMessage);
                    return result;
                }
                logs.Add(string.Format("create ss failed. retry:{0},Error:{1}", cnt + 1, retCS.Item2 ?? ""));
                System.Threading.Thread.Sleep(1000);
            }
            virtualMachine.TotalPercent += 1;
            OnOperationNotice("Backup", "CreateSnapshot", "create snapshot", virtualMachine.TotalPercent);

            if (retCS.Item1 != 0 || retCS.Item3 == null)
            {
                result.ErrorMessage = "[ExpV4:CreateBackupSnapshot]" + oper + " Create Snapshot failed:" + retCS.Item2;
                result.ErrorCode = 4009;
                logs.Add(result.ErrorMessage);
                return result;
            }
            // Two seconds pass so file modification times after the checkpoint differ from earlier
            // ones by at least a second; later comparisons rely on this.
            System.Threading.Thread.Sleep(2000);//保证vm的修改时间起码都相差一秒钟，要不然后面比对的时候会有差别
            logs.Add("reget vm disk after create ss.");
            // After the checkpoint, the attached disks are the new differencing files, which the
            // backup copies next.
            var retList = mgr.GetVMHardDrive(virtualMachine.Name, virtualMachine.VmID, logs, false);
            if (retList == null || retList.Count == 0)
            {
                result.ErrorMessage = "[ExpV4:CreateBackupSnapshot]" + oper + " get vm current disk list failed.";
                result.ErrorCode = 4010;
                logs.Add(result.ErrorMessage);
                return result;
            }
            virtualMachine.TotalPercent += 1;
            OnOperationNotice("Backup", "CreateSnapshot", "Renameing snapshot", virtualMachine.TotalPercent);

            //rename snapshot
            int rqCnt = 0;
            int ssCnt = 10;
            bool ssRenamed = false;
            // The new checkpoint keeps its own name suffix from " - (" onward and only its prefix
            // becomes SnapshotAddtionalName; if the name has no " - (" the Substring throws on the
            // -1 index.
            string atSsName = SnapshotAddtionalName + retCS.Item3.Name.Substring(retCS.Item3.Name.IndexOf(" - ("));
            while (rqCnt < ssCnt)
            {
                // Renames by the checkpoint's current name; Item1 reports success and Item2 the
                // error.
                var renameRes = mgr.RenameSnapshot(virtualMachine.VmID, retCS.Item3.Name, atSsName, logs);
                ssRenamed = renameRes.Item1;
                if (ssRenamed)
                {
                    // After a retried rename the disk list is read again, because the attached
                    // disk paths can change while renaming is retried.
                    if (rqCnt > 0)//重命名后重新获取当前磁盘信息
                    {
                        retList = mgr.GetVMHardDrive(virtualMachine.Name, virtualMachine.VmID, logs, false);
                        if (retList == null || retList.Count == 0)
                        {
                            result.ErrorMessage = "[ExpV4:CreateBackupSnapshot]" + oper + " After rename ss name.List vm hard disk failed..";
                            result.ErrorCode = 4010;
                            logs.Add(result.ErrorMessage);
                            return result;
                        }
                    }
                    break;
                }
                rqCnt++;
                if (rqCnt >= ssCnt)
                {
                    var snapshots = mgr.GetVMSnapshotList(virtualMachine.Name, logs, virtualMachine.VmID);
                    if (snapshots != null)
                    {
                        // The checkpoint is looked up, without case, by the name it had before
                        // renaming, to tell a checkpoint that is not listed from a failed rename.
                        var snap = snapshots.Find(sn => sn.Name.ToLower() == retCS.Item3.Name.ToLower());
                        foreach (var item in snapshots)
                            logs.Add(item.Name);
                        if (snap == null)
                        {
                            logs.Add("rename ss failed. Can not found the ss in vm snaplist. ");
                            // If the new checkpoint is not in the list at all, the limit is raised
                            // once to 20 tries after a 20-second pause, since the checkpoint may
                            // still be appearing.
                            if (ssCnt == 10)
                            {
                                ssCnt = 20;
                                System.Threading.Thread.Sleep(20000);
                                continue;
                            }
                        }
                        else
                        {
                            logs.Add("the snapshot name ->" + retCS.Item3.Name + "<- does exist.but rename failed.");
                        }
                    }
                    else
                    {
                        logs.Add("rename ss failed. Get snapshot list return null.");
                    }
                    result.ErrorCode = 4012;
                    result.ErrorMessage = "[ExpV4:CreateBackupSnapshot]" + oper + " Rename snapshot failed:" + renameRes.Item2;
                    logs.Add(result.ErrorMessage);
                    return result;
                }
                logs.Add(string.Format("Rename ss failed. retry:{0}", rqCnt + 1));
                // Rename tries are twenty seconds apart.
                System.Threading.Thread.Sleep(20000);
            }

            result.DiskInfos = retList;
            virtualMachine.TotalPercent += 1;
            OnOperationNotice("Backup", "CreateSnapshot", "getvmSS", virtualMachine.TotalPercent);
            logs.Add("  get vm snapshot list.");
            var snapshotInfos = mgr.GetVMSnapshotList(virtualMachine.Name, logs, virtualMachine.VmID);
            if (snapshotInfos == null)
            {
                result.ErrorMessage = "[ExpV4:CreateBackupSnapshot]" + oper + " get vm snapshot failed: " + logs[logs.Count - 1];
                result.ErrorCode = 4011;
                logs.Add(result.ErrorMessage);
                return result;
            }

            // Matched by ID without case. If it is not listed, a new SnapshotInfo carrying the new
            // name and the ID is used.
            var snapshot = snapshotInfos.Find(s => s.SnapshotID.ToLower() == retCS.Item3.Id.ToString().ToLower());
            logs.Add(" last ss:" + retCS.Item3.Id.ToString() + ", name=" + atSsName);
            if (snapshot == null)
            {
                logs.Add(" last ss not found.");
                snapshot = new WELBELOR.HyperV.Common.SnapshotInfo { Name = atSsName, SnapshotID = retCS.Item3.Id.ToString() };
            }
            // Kept so the finally block can remove this checkpoint when the backup fails.
            newstSnap = snapshot;

            logs.Add("  get vhd file name.");
            // Paths and names of the disks attached after the checkpoint are stored on the
            // checkpoint info for the map file.
            snapshot.VhdFiles = retList.Where(di => !string.IsNullOrEmpty(di.Path)).Select(di => di.Path).ToList();
            snapshot.VhdFileNames = retList.Where(di => !string.IsNullOrEmpty(di.Path)).Select(d => GetFileLastName(d.Path, false)).ToList();

            logs.Add("  record disk mp");
            WriteSnapshotVhdMapping(virtualMachine, snapshot);
            result.LastSnapshot = snapshot;

            virtualMachine.TotalPercent += 1;
            // Newest first.
            result.Snapshots = snapshotInfos.OrderByDescending(s => s.CreationTime).ToList();
            result.Success = true;
            return result;
        }
        /// <summary>
        /// 增量备份
        /// </summary>
        public Tuple<int, string> BackupIncreament(WELBELOR.HyperV.Common.VmMachineInfo virtualMachine)
        {
            bool success = false;
            try
            {
                logs.Add("begin exec increament backup v4. VMID:" + virtualMachine.VmID + ", VMName:" + virtualMachine.Name);
                logs.Add("1:export cfg..");
                currentVM = virtualMachine;
                // INCR creates a differencing image whose parent is Context.ParentFile.
                var errPath = GetExportPath(virtualMachine, "INCR");

                if (errPath.Item1 != 0)
                {
                    // 1111 means the parent image could not be used; the whole run becomes a full
                    // backup. The finally here then skips cleanup, which BackupFull does.
                    if (errPath.Item1 == 1111)
                        return BackupFull(virtualMachine);
                    else
                        return errPath;
                }

                // The metadata of the earlier backup is read from the mounted image; a missing
                // file means no user disks and no merge.
                bakConfig = CMMUtils.GetVmConfig(mountPoint);
                if (bakConfig == null) bakConfig = new WELBELOR.HyperV.Common.BackupVmConfig() { MergeVHD = false };


                //get vm config
                var psVm = mgr.GetVM(virtualMachine.VmID, true, logs, false);
                if (psVm != null)
                {
                    if (string.IsNullOrEmpty(virtualMachine.Name))
                    {
                        virtualMachine.Name = psVm.VMName;
                        logs.Add("vmName:" + virtualMachine.Name);
                    }
                }

                //get currentdisk chain
                virtualMachine.TotalPercent = 5;
                OnOperationNotice("Backup", "Export", "check disk", virtualMachine.TotalPercent);
                // isfull is false, so attached differencing disks are accepted as they are.
                var retChains = CollectionDiskList(virtualMachine);
                logs.Add(retChains.Item2);
                if (retChains.Item1 != 0)
                    return new Tuple<int, string>(retChains.Item1, retChains.Item2);

                try
                {
                    // Exceptions from this check become 4030 with the last log line.
                    CheckUninstallDisk(retChains.Item4, bakConfig, mountPoint);
                }
                catch (Exception ex)
                {
                    logs.Add("check uninstall disk ex:" + ex.Message);
                    return WELBELOR.HyperV.Common.WelbelorEnum.GetErrorCode(4030, "[ExpV4:BackupINC] " + logs[logs.Count - 1]);
                }
                virtualMachine.TotalPercent = 6;
                OnOperationNotice("Backup", "Export", "check disk", virtualMachine.TotalPercent);
                if (Context.CurrentTask.TaskStatus == 5)
                {
                    logs.Add("Task has been cancelled.");
                    return WELBELOR.HyperV.Common.WelbelorEnum.GetErrorCode(4051, "");
                }
                var retTree = GetDiskTree(virtualMachine, retChains.Item4);
                if (retTree.Item1 != 0)
                    return new Tuple<int, string>(retTree.Item1, retTree.Item2);

                if (Context.CurrentTask.TaskStatus == 5)
                {
                    logs.Add("Task has been cancelled.");
                    return WELBELOR.HyperV.Common.WelbelorEnum.GetErrorCode(4051, "");
                }

                // Adds the size of tree disks not yet stored to Context.TotalSize, so the space
                // check below covers what this run copies.
                StatBackupFileSize(virtualMachine, retChains.Item3, retTree.Item3, retChains.Item4);

                var retInit = InitShare(virtualMachine, psVm);
                if (retInit.Item1 != 0)
                    return new Tuple<int, string>(retInit.Item1, retInit.Item4);

                double freeSpace = 0;
                freeSpace = diskHelper.CheckNetworkPathSpace(StoreSharePath);
                if (freeSpace > 0 && (freeSpace - 222298112 < Context.TotalSize))
                    return WELBELOR.HyperV.Common.WelbelorEnum.GetErrorCode(4029, string.Format("[ExpV4:BackupINC] disk space not enough;letter:{0}; freeSpace{1};need:{2}", StoreSharePath, freeSpace, Context.TotalSize));
                virtualMachine.TotalPercent = 7;
                OnOperationNotice("Backup", "Export", "init netshare", virtualMachine.TotalPercent);

                // Must run before the new snapshot changes the tree; it lists disks that vanished
                // since the previous backup and need merging in the image.
                var data = CompareDiskToGetMergeInfo(virtualMachine, retTree.Item3);

                if (Context.CurrentTask.TaskStatus == 5)
                {
                    logs.Add("Task has been cancelled.");
                    return WELBELOR.HyperV.Common.WelbelorEnum.GetErrorCode(4051, "");
                }

                var copyContext = new WELBELOR.HyperV.Common.CopyContext() { TotalSize = Context.TotalSize, CopyPercent = 84, Success = true, CurrentTask = Context.CurrentTask, SupportLongPath = IsSupportLongPath };

                // Sets version by moving the previous Virtual Machines folder; BackupVmSnapshot
                // and RecordConfig below depend on that value.
                var retCfg = BackupVmConfig(virtualMachine, psVm.ConfigurationLocation, retInit.Item2, copyContext);
                logs.Add(retCfg.Item2);
                if (retCfg.Item1 != 0)
                    return retCfg;

                //backup vm snapshot
                if (Context.CurrentTask.TaskStatus == 5)
                {
                    logs.Add("Task has been cancelled.");
                    return WELBELOR.HyperV.Common.WelbelorEnum.GetErrorCode(4051, "");
                }
                var retSnapshotf = BackupVmSnapshot(virtualMachine, psVm.SnapshotFileLocation, retInit.Item3, copyContext);
                logs.Add(retSnapshotf.Item2);
                if (retSnapshotf.Item1 != 0)
                    return retSnapshotf;

                //create snapshot
                if (Context.CurrentTask.TaskStatus == 5)
                {
                    logs.Add("Task has been cancelled.");
                    return WELBELOR.HyperV.Common.WelbelorEnum.GetErrorCode(4051, "");
                }
                var ret = CreateBackupSnapshot(virtualMachine);
                if (!ret.Success)
                    return new Tuple<int, string>(ret.ErrorCode, ret.ErrorMessage);
                OnOperationNotice("Backup", "Export", "Exporting..", virtualMachine.TotalPercent);
                if (Context.CurrentTask.TaskStatus == 5)
                {
                    logs.Add("Task has been cancelled.");
                    return WELBELOR.HyperV.Common.WelbelorEnum.GetErrorCode(4051, "");
                }

                // isIncreament true makes the copy skip files listed in <VmID>.txt and base files
                // already in the image.
                var retVS = ExportVirtualSystem(virtualMachine, retChains.Item3, copyContext, ret.DiskInfos, retTree.Item3, true);
                if (retVS.Item1 != 0)
                    return retVS;

                if (Context.CurrentTask.TaskStatus == 5)
                {
                    logs.Add("Task has been cancelled.");
                    return WELBELOR.HyperV.Common.WelbelorEnum.GetErrorCode(4051, "");
                }

                copyContext = null;
                GC.Collect();
                logs.Add("record inc disk.");
                //list disk infos and write to disk file
                string errWriteDisk = WriteDiskInfo(virtualMachine, true);
                // WriteDiskInfo was called with true, so the names are appended and <VmID>.txt
                // grows with each incremental point.
                if (!string.IsNullOrEmpty(errWriteDisk))
                    return new Tuple<int, string>(4013, errWriteDisk);

                // cfg.txt is written with remove=true so the previous one is kept under the
                // version number before being replaced.
                int retRC = RecordConfig(virtualMachine, psVm, retChains.Item3, retTree.Item3, null, "INCR", true);
                if (retRC != 0)
                    return new Tuple<int, string>(retRC, "[ExpV4:backInc] Record metadata to cfg file failed.");

                //start remove snapshot
                logs.Add("remove ss.");


                // Only after the copy succeeded are the previous backup checkpoints removed,
                // keeping the new one as the next parent.
                var eRet = RemoveAutoSnapshot(virtualMachine, ret.LastSnapshot, data.Datas, ret.DiskInfos, retTree.Item3);
                // The call above removed the older backup checkpoints, kept the new one, wrote the
                // merge lists, and returned the chain read after removal as Item2. A failure here
                // returns 4011 with Item3 as the message.
                if (eRet.Item1 != 0)
                    return new Tuple<int, string>(eRet.Item1, eRet.Item3);
                //重新获取

                var treeRe = WriteCurrentDiskInfo(virtualMachine, ret.DiskInfos, eRet.Item2);
                // The chain from after removal is what was saved, so the next run compares against
                // the disks that really remain.
                if (treeRe.Item1 != 0)
                    return new Tuple<int, string>(treeRe.Item1, treeRe.Item2);

                virtualMachine.TotalPercent += 1;
                OnOperationNotice("Backup", "Export", "commit cfg", virtualMachine.TotalPercent);
                // cfg.txt is written again with the tree taken after checkpoint removal, replacing
                // the one written above without keeping another copy.
                retRC = RecordConfig(virtualMachine, psVm, retChains.Item3, treeRe.Item3, null, "INCR");
                // With MergeVHD set in the previous point's config, differencing disks in the
                // image are merged down for this version.
                if (bakConfig.MergeVHD)
                    CMMUtils.MergeToBase(mountPoint, version, Context.Connect, logs);
                logs.Add("backup complete.");
                // A V1 point (no image) keeps the disks' size counted above.
                if (ImageStore)
                {
                    var fileInfo = new System.IO.FileInfo(saveDisk);
                    Context.TotalSize = fileInfo.Length;
                    fileInfo = null;
                }
                success = true;
                OnOperationNotice("Backup", "backupFinish", "Backup complee, the file stor path is:" + Context.BackupPath, 100);
                return new Tuple<int, string>(0, "increament backup sucess.");
            }
            catch (Exception e)
            {
                // Any exception becomes 4025.
                string str = "ExpV4:BackupINC:catch] increament backup Ex:" + e.Message;
                logs.Add(str);

                return new Tuple<int, string>(4025, str);
            }
            finally
            {
                // After a switch to full backup, BackupFull's own finally already unmounted and
                // cleaned up, so nothing is done here.
                if (!Context.IsINC2FULL)
                {
                    //umount disk
                    try
                    {
                        if (!string.IsNullOrEmpty(saveDisk))
                        {
                            int ecode = 0;
                            bool ret = VMCommon.VHDHelper.Unmount(saveDisk, ref ecode);
                            if (!ret)
                                logs.Add("finaly->umnt disk failed:" + ecode);
                            //计算磁盘大小
                            try
                            {
                                System.Threading.Thread.Sleep(2000);
                                var fileInfo = new System.IO.FileInfo(saveDisk);
                                if (fileInfo.Length > 0)
                                {
                                    Context.TotalSize = fileInfo.Length;
                                    fileInfo = null;
                                    logs.Add("imageSize2:" + Context.TotalSize);
                                }
                            }
                            catch { }
                            ClearLongPathLink(saveDisk);
                        }
                        if (!success)
                        {
                            ClearBackup(virtualMachine);
                            if (newstSnap != null)
                                RemoveSnapshots(virtualMachine.VmID, new string[] { newstSnap.Name }, logs);
                        }
                        UnmappingDrive();
                        DisconnectShare();
                        if (!string.IsNullOrEmpty(mountPoint))
                        {
                            if (System.IO.Directory.Exists(mountPoint))
                                System.IO.Directory.Delete(mountPoint);
                        }
                    }
                    catch
                    (Exception ex)
                    {
                        logs.Add("clear err:" + ex.Message);
                    }
                    Context.Logs.AddRange(logs);
                    // Logs are cleared after the hand-over, unlike in BackupFull.
                    logs.Clear();
                }
            }
        }

        private void MergeToBase()
        {
            // The merge list for this version, e.g. version 3 reads inc003.txt; each
            // "child,parent" line is re-parented, ignoring ID mismatch, and merged.
            var mFile = mountPoint + Sep + "inc" + version.ToString("000") + ".txt";
            // The list is read from the mount folder, where RemoveAutoSnapshot wrote it because
            // FullExportPath points at the mount.
            var datas = System.IO.File.ReadAllLines(mFile);
            var vhdDir = this.mountPoint + Sep + @"Virtual Hard Disks";
            foreach (string line in datas)
            {
                if (string.IsNullOrEmpty(line)) continue;
                var dks = line.Split(new char[] { ',' });
                string dkChild = vhdDir + Sep + dks[0];
                string dkParent = vhdDir + Sep + dks[1];

                // A line with an empty parent name is skipped.
                if (string.IsNullOrEmpty(dks[1])) continue;
                // Example: snap.avhdx that was stored converted is found as snap.vhdx, and a .vhd
                // parent is found as .vhdx.
                if (!System.IO.File.Exists(dkChild))
                    dkChild = dkChild.Replace(".avhdx", ".vhdx").Replace(".avhd", ".vhdx");
                if (!System.IO.File.Exists(dkParent))
                    dkParent = dkParent.Replace(".avhdx", ".vhdx").Replace(".avhd", ".vhdx");
                if (!System.IO.File.Exists(dkParent) && dkParent.EndsWith(".vhd"))
                    dkParent = dkParent.Replace(".vhd", ".vhdx");
                // Set-VHD links the child to the parent first, then Merge-VHD folds the child into
                // it. Output from either is logged, and the next line still runs.
                string cmd = "Set-VHD -path \"" + dkChild + "\" -ParentPath \"" + dkParent + "\" -IgnoreIdMismatch";
                string ret = PSHelper.ExecuteCommandWithProcess(Context.Connect, cmd);
                if (!string.IsNullOrEmpty(ret)) logs.Add("set data failed:" + ret);
                cmd = "Merge-VHD -Path \"" + dkChild + "\" -Destination \"" + dkParent + "\"";
                ret = PSHelper.ExecuteCommandWithProcess(Context.Connect, cmd);
                if (!string.IsNullOrEmpty(ret)) logs.Add("merge data failed:" + ret);
            }
        }


        /// <summary>
        /// Adds to Context.TotalSize the length of each tree disk an incremental run will copy. It
        /// uses the same skip rule as CheckContains, but without the extensionless comparison.
        /// </summary>
        private void StatBackupFileSize(WELBELOR.HyperV.Common.VmMachineInfo vm, List<WELBELOR.HyperV.Common.DiskChain> disks,
            List<WELBELOR.HyperV.Common.DiskTree> diskTrees, List<WELBELOR.HyperV.Common.PSHardDiskDrive> currentDisks)
        {
            string[] bakFiles = new string[0];
            string share_dir = Local_Data_Dir;
            if (!System.IO.Directory.Exists(share_dir)) System.IO.Directory.CreateDirectory(share_dir);
            string fileName = System.IO.Path.Combine(share_dir, vm.VmID + ".txt");
            if (System.IO.File.Exists(fileName))
            {
                bakFiles = System.IO.File.ReadAllLines(fileName);
            }
            //获取需要备份的虚拟盘
            var bakFilesLower = bakFiles.Select(d => d.ToLower()).ToList();
            foreach (var di in diskTrees)
            {
                var curName = GetFileLastName(di.Path, false).ToLower();
                // Disk already stored by an earlier backup adds nothing to the estimate, unless it
                // is a base disk not yet in the image.
                if (bakFilesLower.Contains(curName) || bakFilesLower.Contains(curName + "x"))
                {
                    bool isIgnore = true;
                    if (curName.EndsWith(".vhdx") || curName.EndsWith(".vhd"))
                    {
                        var baseName = GetAVHDXBaseName(curName).ToLower();
                        foreach (var fi in currentDisks)
                        {
                            if (GetAVHDXBaseName(fi.Path).ToLower() == baseName && !System.IO.File.Exists(mountPoint + Sep + @"Virtual Hard Disks" + Sep + curName))
                            {
                                isIgnore = false;
                                break;
                            }
                        }
                    }
                    if (isIgnore) continue;
                }
                // Example: a 10 GB c.avhdx not yet stored and a 30 GB a.vhdx already in the image
                // add 10 GB.
                Context.TotalSize += di.Length;
            }
        }

        private void ClearBackup(WELBELOR.HyperV.Common.VmMachineInfo virtualMachine)
        {
            try
            {
                // When an image path was set, only the image file is deleted; otherwise the export
                // folder is removed.
                bool isVHD = !string.IsNullOrEmpty(virtualMachine.FullVhdxPath);
                // FullVhdxPath holds the store folder, so in an image run only the saveDisk file
                // is deleted and the folder stays.
                string ff = isVHD ? virtualMachine.FullVhdxPath : virtualMachine.FullExportPath;
                if (string.IsNullOrEmpty(ff)) return;
                // A trailing separator is dropped before the folder check.
                if (ff.EndsWith(Sep) || ff.EndsWith("/"))
                    ff = ff.Substring(0, ff.Length - 1);
                if (!isVHD && System.IO.Directory.Exists(ff))
                    System.IO.Directory.Delete(ff, true);
                if (isVHD)
                {
                    if (System.IO.File.Exists(saveDisk))
                        System.IO.File.Delete(saveDisk);
                }
            }
            catch (Exception ex)
            {
                logs.Add(" clearup failed:" + ex.Message);
            }
        }


        /// <summary>
        /// Always returns ""; write errors throw to the caller. Example line: "&lt;checkpoint
        /// ID&gt;|a.avhdx,b.avhdx".
        /// </summary>
        private string WriteSnapshotVhdMapping(WELBELOR.HyperV.Common.VmMachineInfo vm, WELBELOR.HyperV.Common.SnapshotInfo ss)
        {
            string share_dir = Local_Data_Dir;
            if (!System.IO.Directory.Exists(share_dir)) System.IO.Directory.CreateDirectory(share_dir);
            string fileName = System.IO.Path.Combine(share_dir, vm.VmID + "_map.txt");
            System.IO.StreamWriter sw = new System.IO.StreamWriter(fileName, true);
            // One line per backup checkpoint, "snapshotId|file1,file2", appended to the local map
            // file.
            sw.WriteLine(ss.SnapshotID + "|" + string.Join(",", ss.VhdFileNames.ToArray()));
            sw.Close();
            return "";
        }

        /// <summary>
        /// Used after the copy in an incremental run: it removes the backup checkpoints except
        /// lastSnapshot, writes the merge list and returns the chain read afterwards. The
        /// userDeleteSnapshotDisks lines, from CompareDiskToGetMergeInfo, go first in the list.
        /// 4011 is returned when checkpoints cannot be listed.
        /// </summary>
        private Tuple<int, List<WELBELOR.HyperV.Common.DiskChain>, string>
            RemoveAutoSnapshot(WELBELOR.HyperV.Common.VmMachineInfo vm, WELBELOR.HyperV.Common.SnapshotInfo lastSnapshot,
            List<string> userDeleteSnapshotDisks, List<WELBELOR.HyperV.Common.PSHardDiskDrive> currentDiskInfos, List<WELBELOR.HyperV.Common.DiskTree> diskTrees)
        {
            string cmdStr = "";
            var snapshots = mgr.GetVMSnapshotList(vm.Name, logs, vm.VmID);
            if (snapshots == null)
            {
                cmdStr = "Get vm ss failed: " + logs[logs.Count - 1];
                OnOperationNotice(vm.VmID, vm.Name, "Backup", "CreateSnapshot", cmdStr, -2);
                return new Tuple<int, List<WELBELOR.HyperV.Common.DiskChain>, string>(4011, null, cmdStr);
            }
            if (lastSnapshot == null)
            {
                logs.Add("  last ss is null.");
                // An empty SnapshotID matches no checkpoint, so no checkpoint is protected.
                lastSnapshot = new WELBELOR.HyperV.Common.SnapshotInfo { SnapshotID = "", VhdFiles = new List<string>(), VhdFileNames = new List<string>() };
            }
            logs.Add("  order ss.");
            var snapshotInfos = snapshots.OrderBy(s => s.CreationTime).ToList();
            StringBuilder sb = new StringBuilder("");
            foreach (var line in userDeleteSnapshotDisks)
                sb.AppendLine(line);
            var getChildTrees = GetDiskTree(vm, currentDiskInfos);
            vm.TotalPercent += 1;

            logs.Add("  remove auto ss.");
            // Checkpoints removed here are matched against the disk tree captured before removal,
            // because the tree must still show which child disks each removed checkpoint owned.
            var rmRes = RemoveAutoSnapshot(vm, lastSnapshot, snapshotInfos);
            //获取当前所有磁盘增量，对比判断需要合并的磁盘
            foreach (var s in rmRes.Item2)
            {
                // Tree nodes are matched to a removed checkpoint by SnapshotId, without case.
                var ssDisks = getChildTrees.Item3.Where(d => d.SnapshotId.ToLower() == s.SnapshotID.ToLower()).ToList();
                if (ssDisks.Count == 0) continue;
                foreach (var ssd in ssDisks)
                {
                    // A leaf disk of a removed checkpoint is recorded only when its file is
                    // already gone, i.e. it was merged into its parent; otherwise each child is
                    // recorded as merging into this disk. Lines are "child,parent".
                    if (ssd.ChildDisks.Count == 0)
                    {
                        var ret = mgr.ListDirectory(ssd.Path, mgr.IsLocal, logs);
                        if (ret.Succeeded && (ret.Datas == null || ret.Datas.Count == 0))
                            sb.AppendLine(ssd.DiskName + "," + ssd.ParentDiskName);
                    }
                    else
                    {
                        foreach (string cdk in ssd.ChildDisks)
                            sb.AppendLine(cdk + "," + ssd.DiskName);
                    }
                }

            }
            if (sb.Length > 0)
            {
                logs.Add("  w m.");
                string mfileName = "";
                string inc = "";
                // The merge list goes to the first free name inc001, inc002 … inc10000 in the
                // export folder, and its name is appended to merge.txt so restores can replay the
                // lists in order.
                for (int i = 0; i < 10000; i++)
                {
                    // Example: with inc001.txt and inc002.txt present, the list goes to inc003.txt
                    // and "inc003" is appended to merge.txt.
                    inc = "inc" + (i + 1).ToString("000");
                    string msharePath = vm.FullExportPath + Sep + inc + ".txt";
                    if (!System.IO.File.Exists(msharePath))
                    {
                        mfileName = msharePath;
                        break;
                    }
                }
                var mergeFile = AddUncPrefix(pathHead, vm.FullExportPath + Sep + @"merge.txt");
                if (mergeFile.Length > 248) mergeFile = GetLongPath(mergeFile, IsSupportLongPath);
                mfileName = AddUncPrefix(pathHead, mfileName);
                if (mfileName.Length > 248) mfileName = GetLongPath(mfileName, IsSupportLongPath);
                try
                {
                    // Both files are opened in append mode.
                    System.IO.StreamWriter sw = new System.IO.StreamWriter(mfileName, true);
                    sw.Write(sb.ToString());
                    sw.Close();
                    sw = new System.IO.StreamWriter(mergeFile, true);
                    sw.WriteLine(inc);
                    sw.Close();
                }
                catch (Exception ex)
                {
                    logs.Add("write merge failed:" + ex.Message);
                    // Write failures are rethrown so the incremental backup fails instead of
                    // leaving merge records that do not match the disks.
                    throw ex;
                }
            }
            vm.TotalPercent += 1;
            logs.Add("  remove ss c.");
            // The disk chain is read again after removal because the merges change the parent
            // paths of the current disks.
            var retChains = GetVMDiskChain(vm, null);
            return new Tuple<int, List<WELBELOR.HyperV.Common.DiskChain>, string>(0, retChains.Item2, "success");
        }

        /// <summary>
        /// Used before copying: collects the disks of every checkpoint, removes all backup
        /// checkpoints and waits for their merges. Returns 0 in every case except cancellation,
        /// which gives 4051.
        /// </summary>
        private Tuple<int, string> RemoveAutoSnapshot(WELBELOR.HyperV.Common.VmMachineInfo vm)
        {
            string cmdStr = "";
            var snapshots = mgr.GetVMSnapshotList(vm.Name, logs, vm.VmID);
            if (snapshots == null)
            {
                logs.Add("  list vm snapshot faied: " + logs[logs.Count - 1]);
                cmdStr = "remove auto snapshot: list vm snapshot faied: " + logs[logs.Count - 1];
                OnOperationNotice(vm.VmID, vm.Name, "Backup", "remove snapshot", cmdStr, -2);
                // A failed listing is reported through the notice but returns 0, so the backup
                // goes on without removing anything.
                return new Tuple<int, string>(0, cmdStr);
            }
            if (snapshots.Count == 0)
            {
                logs.Add("  this vm has not snapshot.");
                return new Tuple<int, string>(0, "this vm has not snapshot.");
            }
            foreach (var s in snapshots)
            {
                var ssDisks = mgr.GetSnapshotDisk(vm, s.SnapshotID, logs);
                if (ssDisks == null) continue;
                // A checkpoint whose disks cannot be listed is left out of removeDisk, so its
                // merge is not waited for.
                removeDisk.AddRange(ssDisks);
            }
            logs.Add("  order ss.");
            var snapshotInfos = snapshots.OrderBy(s => s.CreationTime).ToList();
            logs.Add("  remove auto ss.");
            // Passing null as the last snapshot means every checkpoint with the backup prefix is
            // eligible for removal, since no current backup checkpoint exists yet.
            var rmRes = RemoveAutoSnapshot(vm, null, snapshotInfos);
            logs.Add("begin check weather disk has been merge complete.");
            // Removing a checkpoint merges its differencing disk in the background; the loop below
            // polls until those files are gone, stopping after five minutes or 100 one-second
            // waits, whichever comes first.
            DateTime dtNow = DateTime.Now;
            try
            {
                int cntm = 0;
                while (true)
                {
                    if (Context.CurrentTask.TaskStatus == 5)
                    {
                        logs.Add("Task has been cancelled.");
                        return WELBELOR.HyperV.Common.WelbelorEnum.GetErrorCode(4051, "");
                    }
                    if (dtNow.AddMinutes(5) < DateTime.Now)
                    {
                        logs.Add("wait remove ss overrige 5 min.");
                        break;
                    }

                    bool isExit = false;
                    foreach (var cSs in rmRes.Item2)
                    {
                        // Find returns the first recorded disk of each removed checkpoint, so one
                        // disk per checkpoint is polled.
                        var cSdk = removeDisk.Find(rd => rd.VMSnapshotId.ToString().ToLower() == cSs.SnapshotID.ToLower());
                        if (cSdk == null) continue;
                        // Base disks survive a merge, so only differencing files are checked for
                        // being gone.
                        if (cSdk.Path.ToLower().EndsWith(".vhd") || cSdk.Path.ToLower().EndsWith(".vhdx")) continue;
                        logs.Add("check ss exist:" + cSdk.Path);
                        var vhdRet = mgr.GetVhdInfo(cSdk.Path);
                        if (vhdRet.Succeeded && vhdRet.Data != null)
                        {
                            logs.Add("ss has not been merge.");
                            isExit = true;
                            break;
                        }
                    }
                    if (isExit)
                    {
                        System.Threading.Thread.Sleep(1000);
                        cntm++;
                        // At 100 waits the loop stops even if files remain.
                        if (cntm == 100)
                        {
                            break;
                        }
                    }
                    else
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the wait, and the method still returns success.
                logs.Add("check exsit finish:" + ex.Message);

            }
            return new Tuple<int, string>(0, "remove auto snapshot complete.");
        }
        /// <summary>
        /// 删除自动创建的快照
        /// </summary>
        /// <returns>已删除的快照</returns>
        private Tuple<int, List<WELBELOR.HyperV.Common.SnapshotInfo>> RemoveAutoSnapshot(WELBELOR.HyperV.Common.VmMachineInfo vm,
             WELBELOR.HyperV.Common.SnapshotInfo lastSnapshot, List<WELBELOR.HyperV.Common.SnapshotInfo> snapshots)
        {
            // Returns (0, removed checkpoints). A failed removal leaves that checkpoint out of the
            // list but does not fail the call.
            logs.Add("  remove ss.");
            var snapshotInfos = snapshots.OrderBy(s => s.CreationTime).ToList();
            logs.Add("  find ss.");
            List<WELBELOR.HyperV.Common.SnapshotInfo> removed = new List<WELBELOR.HyperV.Common.SnapshotInfo>();
            // Automatic checkpoints are switched off first so the VM does not take a new
            // checkpoint while the loop below is deleting them.
            DisableAutoCheckpoint(vm.Name, vm.VmID);
            int i = 0;
            while (i < snapshotInfos.Count)
            {
                // Three cases per checkpoint: the one just taken for this backup is kept, names
                // without the SnapshotAddtionalName prefix count as user checkpoints and are kept,
                // and only prefixed ones are removed.
                if (lastSnapshot != null && snapshotInfos[i].SnapshotID.ToLower() == lastSnapshot.SnapshotID.ToLower())
                {
                }
                else if (!snapshotInfos[i].Name.StartsWith(SnapshotAddtionalName))
                {
                    logs.Add("exist user snapshot:" + snapshotInfos[i].Name);
                }
                else
                {
                    // Removal is by name, one checkpoint at a time, with a one-second pause after
                    // each.
                    var rs = RemoveSnapshots(vm.VmID, new List<string> { snapshotInfos[i].Name }.ToArray(), logs);
                    if (rs)
                        removed.Add(snapshotInfos[i]);
                    System.Threading.Thread.Sleep(1000);
                }
                i++;
            }
            // Removed entries are also taken out of the caller's list, so the caller sees only the
            // checkpoints that remain on the VM.
            foreach (var ss in removed)
                snapshots.Remove(ss);
            logs.Add("  remove ss complete.");
            var res = new Tuple<int, List<WELBELOR.HyperV.Common.SnapshotInfo>>(0, removed);
            return res;
        }


        /// <summary>
        /// 获取虚拟机备份的完整导出路径
        /// </summary>
        private Tuple<int, string> GetFullExportPath(WELBELOR.HyperV.Common.VmMachineInfo vm, string exportPath, string action)
        {
            //预处理
            #region process path
            string expPath = FormatPath(Context.BackupPath);
            // The formatted path is written back, so later messages and notices use it.
            Context.BackupPath = expPath;
            StoreSharePath = expPath;
            string sharePath = "";
            string fullPath = System.IO.Path.Combine(expPath, Context.BackupTime + " " + action);
            string filePath = expPath;
            // Past 248 characters the path is split into a short base and a relative tail, and a
            // symbolic link in the system Temp folder then stands in for the base.
            if (fullPath.Length > 248)//长路径支持
            {
                // Example: with a 100-character short base, sharePath is the tail from index 101,
                // after the separator.
                filePath = DirHelper.GetShortPath(fullPath, logs);
                sharePath = fullPath.Substring(filePath.Length + 1);
                StoreSharePath = filePath;
            }
            if (Context.StoreType == WELBELOR.HyperV.Common.StoreType.NAS)
            {
                // A NAS store is connected with the context's user name and password before its
                // space is read.
                bool ret = mgr.ConnectNetShare(cnet, filePath, sharePaths, Context.UserName, Context.Password, logs, false);
                if (!ret)
                    return new Tuple<int, string>(4066, "[ExpV4:GetFullExportPath] Connect to NAS failed:" + filePath);
            }
            double freeSpace = diskHelper.CheckNetworkPathSpace(filePath);
            // Needs at least 300 MB free where the image is created.
            if (freeSpace < 300 * 1024 * 1024)
                return new Tuple<int, string>(4029, string.Format("[ExpV4:GetFullExportPath] Disk free space not enough.freeSpace:{0}", freeSpace));


            //逻辑上的长路径被转换为了磁盘映射长路径

            if (!string.IsNullOrEmpty(sharePath))
            {
                // The system drive is taken from the first two characters of the system directory,
                // for example C:.
                string tmpPath = System.Environment.SystemDirectory.Substring(0, 2) + @"\Windows\Temp\DORTAVIK Cyber Backup\bak";
                if (!System.IO.Directory.Exists(tmpPath))
                {
                    // Double-checked under a shared lock because several exporters can create the
                    // same Temp folder at once.
                    lock (lockDir)
                    {
                        if (!System.IO.Directory.Exists(tmpPath))
                            System.IO.Directory.CreateDirectory(tmpPath);
                    }
                }

                // One link folder per task and VM; a leftover one is deleted recursively first.
                var mountPath = string.Format(@"{0}\{1}_{2}", tmpPath, Context.iTaskID, Context.VMId);
                if (System.IO.Directory.Exists(mountPath))
                    System.IO.Directory.Delete(mountPath, true);
                // mklink /D makes mountPath a directory link to filePath, so fullPath through the
                // link stays short.
                var retLines = CreateLink("mklink /D \"" + mountPath + "\" \"" + filePath + "\"");
                fullPath = System.IO.Path.Combine(mountPath, sharePath);
                mountLongPath = mountPath;
            }
            #endregion
            vm.FullExportPath = fullPath;
            return new Tuple<int, string>(0, fullPath);
        }

        /// <summary>
        /// Runs one command in cmd.exe through standard input and returns its output lines. The
        /// local logs list hides the field, so nothing reaches the run log.
        /// </summary>
        private List<string> CreateLink(string cmd)
        {
            var logs = new List<string>();
            string Command = "cmd.exe";
            using (Process p = new Process())
            {
                p.StartInfo.FileName = Command;
                p.StartInfo.CreateNoWindow = true;           //不显示程序窗口
                p.StartInfo.WindowStyle = ProcessWindowStyle.Minimized;
                p.StartInfo.RedirectStandardInput = true;   //重定向输入
                p.StartInfo.RedirectStandardOutput = true; //重定向标准输出
                p.StartInfo.UseShellExecute = false;        //不使用操作系统外壳程序

                p.Start();


                // Sending exit after the command lets cmd.exe end, and standard output is read to
                // its end before WaitForExit so a full output buffer cannot block the process.
                p.StandardInput.WriteLine(cmd);
                p.StandardInput.WriteLine("exit");
                p.StandardInput.AutoFlush = true;
                p.StandardInput.Close();

                while (true)
                {
                    string lline = p.StandardOutput.ReadLine();
                    if (lline == null) break;
                    logs.Add(lline);
                }
                p.StandardOutput.Close();
                p.WaitForExit();
                p.Close();
            }
            return logs;
        }

        /// <summary>
        /// The first argument is used as the VM ID in Get-VM -ID. Returns true when the PowerShell
        /// command prints nothing, and false on any output or an exception.
        /// </summary>
        public bool RemoveSnapshots(string vmName, string[] snapshotNames, List<string> logs = null)
        {
            if (logs == null)
                logs = new List<string>();
            logs.Add("begin remove VM snapshot. vmname:" + vmName + ", snapshot names:" + string.Join(", ", snapshotNames));
            try
            {
                // Checkpoints are selected by name with -in, so all listed names go through one
                // Remove-VMSnapshot pipeline.
                string cmd = "$vm=Get-VM -ID '" + vmName.Replace("'", "''") + "';" +
                    "Get-VMSnapshot -VM $vm | Where-Object {$_.Name -in @('" + string.Join(",", snapshotNames) + "') } | Remove-VMSnapshot";
                // Turns "a,b" into "a','b" in the PowerShell list; a comma inside a snapshot name
                // would split it too.
                cmd = cmd.Replace(",", "','");
                string ret = PSHelper.ExecuteCommandWithProcess(Context.Connect, cmd);
                logs.Add("Remove Snapshot:" + string.Join(",", snapshotNames) + " " + (string.IsNullOrEmpty(ret) ? "success." : "failed.") + ", Error:" + ret);
                return string.IsNullOrEmpty(ret) ? true : false;
            }
            catch (Exception ex)
            {
                logs.Add("Remove Snapshot:" + string.Join(",", snapshotNames) + " failed, Error:" + ex.Message);
                return false;
            }
        }

        public string RemoveUNC(string path)
        {
            // \\?\UNC\host becomes \\host, and \\?\C:\ becomes C:\; other paths are returned
            // unchanged.
            if (path.StartsWith(@"\\?\UNC\")) return path.Replace(@"\\?\UNC\", @"\\");
            else if (path.StartsWith(@"\\?\") && path.IndexOf(":") > 0) return path.Replace(@"\\?\", "");
            return path;
        }
    }
}
