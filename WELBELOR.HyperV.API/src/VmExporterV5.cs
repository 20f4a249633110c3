/*
 * Backs up one Hyper-V virtual machine, as a full or an incremental copy, onto an iSCSI LUN that
 * is mounted into a local folder for the length of the run. GetExportPath and LoadIscsiTarget
 * connect the portal and target, then mount a partition, and that folder becomes the VM's
 * FullExportPath. BackupFull and BackupIncreament then gather disk chains and trees, expose remote
 * source folders as network shares, copy the configuration and checkpoint files, take a renamed
 * backup checkpoint, and copy or convert the disk files through ExportVirtualSystem and
 * CopyContinus. They end by writing local record files and cfg.txt. Shared fields such as
 * mountPoint, DiskNum, PartitionNum, iscsiDesc, PathMappings, link, version, newstSnap and
 * removeDisk carry state between these steps. The finally blocks use them to unmount, disconnect
 * shares and, on failure, delete the backup folder and the new checkpoint.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.Linq;
using System.ServiceProcess;
using System.IO;
using System.Management;
using System.Threading;
using VMCommon;
using WELBELOR.HyperV.Common;
using Newtonsoft.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Management.Automation.Runspaces;
using System.Management.Automation;
using NetConnClr;

namespace WELBELOR.HyperV.API
{
    /// <summary>
    /// 版本chain.path记录备份磁盘路径
    /// 版本pc.path 记录parent.path 字段 第三位0 表示path=PC.path parent 1 chain.path=PC.path else pc.path比较特殊，另外VHD动态改固定，比较特殊           
    /// </summary>
    public class VmExporterV5 : BackupBase,IVmExporter
    {
        /// <summary>
        /// Hyper-V manager behind almost every VM, disk, snapshot, share and iSCSI query in this
        /// class; it is also passed to the base class and to DiskHelper.
        /// </summary>
        HyperVManager mgr;
        /// <summary>
        /// Task context: holds the backup path, the connection used for PowerShell commands, the
        /// cancel state read between stages, size totals, and the log list that receives this run's
        /// lines.
        /// </summary>
        BackupContext Context;
        /// <summary>
        /// Exposed through the BackupPath property; it falls back to C:\export when the context has
        /// no temp path.
        /// </summary>
        string backupPath = string.Empty;
        /// <summary>
        /// Per-run log buffer. Both backup methods copy it into Context.Logs in their finally
        /// block, and only the incremental one clears it afterwards.
        /// </summary>
        List<string> logs = null;
        DiskHelper diskHelper = null;
        /// <summary>
        /// Cache of source folders already exposed as network shares, looked up case-insensitively
        /// by Path in GetSharePath. DisconnectShare tears these shares down at the end.
        /// </summary>
        List<PathMapping> PathMappings = null;
        /// <summary>
        /// Network-connection helper passed to every share connect and disconnect call, so all of
        /// them go through one instance.
        /// </summary>
        CNetConnectMgr cnet = null;
        string pathHead = "";
        /// <summary>
        /// Each entry may hold several drive names separated by commas; UnmappingDrive splits them
        /// and unmaps each one.
        /// </summary>
        List<string> mappingLetters = null;
        string StoreSharePath = "";
        /// <summary>
        /// Local folder for per-VM record files: {VmID}.txt, {VmID}_cur.txt, {VmID}_tree.txt and
        /// {VmID}_map.txt. InitDbDir sets it in the constructor.
        /// </summary>
        string Local_Data_Dir = "";
        /// <summary>
        /// The VM of the running backup. The converter progress handler needs it because that event
        /// carries no VM.
        /// </summary>
        VmMachineInfo currentVM = null;
        /// <summary>
        /// Set once any disk has gone through ConvertVhd2Vhdx during the run, and stored as
        /// ConvertVHD in cfg.txt.
        /// </summary>
        bool isConvertVHD = false;
        /// <summary>
        /// Backup checkpoint made by CreateBackupSnapshot. If the run fails, the finally block
        /// removes it by name.
        /// </summary>
        SnapshotInfo newstSnap = null;
        /// <summary>
        /// Folder into which the iSCSI partition is mounted; LoadIscsiTarget also returns it as the
        /// VM's FullExportPath.
        /// </summary>
        string mountPoint = "";
        /// <summary>
        /// Disk number of the attached iSCSI LUN as found by LoadIscsiTarget. UnloadIscsiTarget
        /// only unmounts when it is above zero.
        /// </summary>
        int DiskNum = 0;
        /// <summary>
        /// The partition number (2, 1 or 0) that mounted successfully. The unmount must use the
        /// same number.
        /// </summary>
        int PartitionNum = 0;
        /// <summary>
        /// Portal address, port and target IQN parsed from Context.BackupPath. Unmounting, cache
        /// removal and persistent-target removal all reuse it.
        /// </summary>
        IscsiEntity iscsiDesc = null;
        /// <summary>
        /// Previous backup configuration read from the mounted LUN during an incremental run.
        /// RecordConfig falls back to its UserSNDisks when no drive list is given.
        /// </summary>
        BackupVmConfig bakConfig = null;
        /// <summary>
        /// Disks of every checkpoint seen before automatic checkpoints were removed.
        /// ExportVirtualSystem treats a differencing parent found here as already merged away.
        /// </summary>
        List<PSnapshotDisk> removeDisk = new List<PSnapshotDisk>();
        /// <summary>
        /// Symbolic-link folder built lazily by GetParentDisk; the finally blocks delete it if it
        /// exists.
        /// </summary>
        string link = "";
        /// <summary>
        /// Suffix picked in BackupVmConfig when the previous "Virtual Machines" folder is renamed.
        /// The Snapshots rename, the cfg.txt rename and MergeToBase reuse it, so BackupVmConfig
        /// must run before them.
        /// </summary>
        int version = 0;
        /// <summary>
        /// The base class receives the context, the "BackupIscsi" label and the manager. The body
        /// then prepares the local data folder and the helper objects.
        /// </summary>
        public VmExporterV5(BackupContext context, HyperVManager mgr) : base(context, "BackupIscsi", mgr)
        {
            Context = context;
            logs = new List<string>();
            InitDbDir();
            // Forward slashes become the platform separator, because LoadIscsiTarget parses this
            // path and UnloadIscsiTarget takes its last backslash-separated segment as the target
            // name.
            context.BackupPath = context.BackupPath.Replace('/', System.IO.Path.DirectorySeparatorChar);
            backupPath = context.TempPath != null ? context.TempPath : @"C:\export";
            this.mgr = mgr;
            diskHelper = new DiskHelper(mgr);
            PathMappings = new List<PathMapping>();
            cnet = new CNetConnectMgr();
            mappingLetters = new List<string>();
        }
        //初始化AOMEI数据库
        private void InitDbDir()
        {
            // The data root is a vendor-named folder under CommonApplicationData; it is created
            // first so that its "Data" subfolder can be created next.
            Local_Data_Dir = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\DORTAVIK Cyber Backup";
            if (!Directory.Exists(Local_Data_Dir))
                Directory.CreateDirectory(Local_Data_Dir);
            // From here on, Local_Data_Dir points at the "Data" subfolder that all record files
            // use.
            Local_Data_Dir = Path.Combine(Local_Data_Dir,"Data");
            // Seeding runs only when the Data folder is created now, so existing record files are
            // never replaced by the files shipped beside the binaries.
            if (!Directory.Exists(Local_Data_Dir))
            {
                Directory.CreateDirectory(Local_Data_Dir);
                string dataPath = AppDomain.CurrentDomain.BaseDirectory + "Data";
                if (Directory.Exists(dataPath))
                {
                    string[] files = Directory.GetFiles(dataPath);
                    foreach (string c in files)
                    {
                        try
                        {
                            // The target name comes from GetFileLastName. Files already present
                            // are left alone, and a failed copy is swallowed so that the remaining
                            // files are still tried.
                            string h = Local_Data_Dir + "\\" + GetFileLastName(c, false);
                            if (!File.Exists(h))
                                File.Copy(c, h);
                        }
                        catch { }
                    }
                }
            }
        }
        /// <summary>
        /// Reads and writes the temp or export path picked in the constructor.
        /// </summary>
        public string BackupPath { get { return backupPath; } set { this.backupPath = value; } }
        #region export get path

        /// <summary>
        /// Returns (0, "") once the LUN is mounted and FullExportPath is set. Otherwise it returns
        /// the failing tuple from the last LoadIscsiTarget attempt. An exception thrown by
        /// LoadIscsiTarget, such as an unparsable address, is not caught here.
        /// </summary>
        private Tuple<int, string> GetExportPath(VmMachineInfo virtualMachine, string action)
        {
            logs.Add("  cfg:get fullpath..");
            // The long-path flag checked here later decides whether paths over 248 characters are
            // turned into long-path form when cfg.txt, merge.txt and similar files are written.
            IsSupportLongPath = SupportLongPath(logs);
            string configPath = "";
            int loadIscsiRetry = 0;
            // At most two attempts are made. Trace: the first failure sets loadIscsiRetry to 1 and
            // loops; the second sets it to 2, meets the limit and returns that failure.
            while (true)
            {
                var ret = LoadIscsiTarget(virtualMachine, virtualMachine.ExportPath, action);
                if (ret.Item1 == 0)
                {
                    configPath = ret.Item2;
                    break;
                }
                else
                {
                    logs.Add(string.Format("  t:{0},Load iSCSI target failed:", loadIscsiRetry) + ret.Item2);
                    loadIscsiRetry++;

                    if (loadIscsiRetry >= 2)
                    {
                        return ret;
                    }
                }
            }
            // Every later path on the target, such as "Virtual Machines", "Snapshots", "Virtual
            // Hard Disks" and cfg.txt, is built under this mounted folder.
            virtualMachine.FullExportPath = configPath;
            logs.Add(" cfg:fullpath->" + configPath);
            return new Tuple<int, string>(0, "");
        }
        #endregion
        #region iscis
        /// <summary>
        /// Connects the iSCSI portal and target named by Context.BackupPath, brings the LUN's disk
        /// online and writable, and mounts one of its partitions into a per-VM, per-task folder. It
        /// reports progress at 3, 4 and 5 percent and returns (0, mount folder) or a
        /// MountDiskFailed tuple.
        /// </summary>
        private Tuple<int, string> LoadIscsiTarget(VmMachineInfo virtualMachine, string exportPath, string action)
        {
            // A parse failure throws instead of returning a tuple, so it reaches the caller's
            // catch block.
            iscsiDesc = mgr.ParseIscsiAddress(Context.BackupPath);
            if (iscsiDesc == null) throw new Exception("Parse iScsi Address exception.");
            logs.Add(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss") + " p:"+iscsiDesc.ServerIP + ":" + iscsiDesc.ServerPort);
            bool mutGetOwned;
            bool isExistsMut = false;
            // A machine-wide named mutex lets only one process at a time check or add this portal.
            // It prevents the same portal from being added twice concurrently.
            Mutex iomutex = new Mutex(false, "Global\\DortaVikISCSIPortal", out mutGetOwned);
            try
            {
                // If the 60-second wait times out, the portal check and add are skipped and
                // execution moves on to the target query, with isExistsMut still false.
                if (iomutex.WaitOne(TimeSpan.FromSeconds(60)))
                {
                    logs.Add(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss") + " check portal:" + iscsiDesc.ServerIP);
                    // The early returns in this block still pass through the finally block below,
                    // which releases the mutex.
                    PSResult<IscsiTargetPortal> ret = mgr.GetIscsiTargetPortal(iscsiDesc.ServerIP, iscsiDesc.ServerPort);
                    if (!ret.Succeeded) return WelbelorEnum.GetErrorCode(ErrCodes.MountDiskFailed, $"[ExpV5:LoadIscsi] Query target portal failed:{ret.ErrorMessage}");
                    // Only a portal added by this run is registered in IscsiCache under the task
                    // ID; the finally block of each backup method removes that entry after
                    // unmounting.
                    if (ret.Datas.Count == 0)
                    {
                        string err = mgr.AddIscsiTargetPortal(iscsiDesc.ServerIP, iscsiDesc.ServerPort);
                        if (!string.IsNullOrEmpty(err)) return WelbelorEnum.GetErrorCode(ErrCodes.MountDiskFailed, $"[ExpV5:LoadIscsi] Add target portal failed:{err}");
                        IscsiCache.AddCache(iscsiDesc.ServerIP, Convert.ToInt32(iscsiDesc.ServerPort), iscsiDesc.TargetIQN,Context.iTaskID);
                    }
                    else
                    {
                        // When the portal already exists, the mutex is released at once, so the
                        // update below runs outside the lock. isExistsMut then tells the finally
                        // block not to release a second time.
                        iomutex.ReleaseMutex();
                        isExistsMut = true;
                    }
                }
                if(isExistsMut)
                {
                    // Failure to update an existing portal is logged but does not stop the mount.
                    string err = mgr.UpdateIscsiTargetPortal(iscsiDesc.ServerIP, iscsiDesc.ServerPort,true);
                    if (!string.IsNullOrEmpty(err)) logs.Add($"{DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss")} update target portal:{iscsiDesc.ServerIP} failed.{err}");
                }
            }
            catch (Exception ex)
            {
                logs.Add("check iscsi portal Ex:" + ex.Message);
                return WelbelorEnum.GetErrorCode(ErrCodes.MountDiskFailed, "[ExpV5:LoadIscsi] check iscsi portal Ex:" + ex.Message);
            }
            finally
            {
                // Releases only when this path still owns the mutex; when WaitOne timed out the
                // release throws, and that is ignored.
                if(!isExistsMut)
                    try { iomutex.ReleaseMutex(); } catch { }
            }

            // Progress is set to absolute values here (3, 4, 5); later stages add to it.
            virtualMachine.TotalPercent = 3;
            OnOperationNotice("Backup", "Export", "updatePortal", virtualMachine.TotalPercent);

            // Only the first returned target is used. An empty list means the portal did not
            // present the expected IQN.
            var targetList = mgr.GetIscsiTarget(iscsiDesc.TargetIQN,true);
            if (!targetList.Succeeded) return WelbelorEnum.GetErrorCode(ErrCodes.MountDiskFailed, $"[ExpV5:LoadIscsi] Get target list failed:{targetList.ErrorMessage}");
            else if (targetList.Datas.Count == 0) return WelbelorEnum.GetErrorCode(ErrCodes.MountDiskFailed, $"[ExpV5:LoadIscsi] Target not auto add to client. not found new target:{iscsiDesc.TargetIQN} in client.");
            else
            {
                //创建 mount目录
                string rootDir = System.Environment.SystemDirectory.Substring(0,2) + "\\ProgramData\\DORTAVIK Cyber Backup\\bak";
                // The mount root is the ProgramData folder on the system drive (the first two
                // characters of SystemDirectory, such as "C:"). It is created through a PowerShell
                // command on the task connection.
                if (!Directory.Exists(rootDir))
                    PSHelper.ExecuteCommandWithProcess(Context.Connect,@"MD -path """ + rootDir + "\"");
                // Granting Everyone access to the mount root is best effort: an error text is
                // logged and the mount goes on.
                string ret = WmiHelper.Instance.AddUserPermission(rootDir, "Everyone");
                if (!string.IsNullOrEmpty(ret))
                    logs.Add(ret);
                // Example: VmID "abc" and task 12 give "...\bak\abc_12". A per-task folder keeps
                // concurrent tasks on one VM from sharing a mount folder.
                mountPoint = string.Format(@"{0}\{1}_{2}", rootDir, virtualMachine.VmID, Context.iTaskID);
                // A non-recursive Delete removes only an empty folder and throws otherwise. The
                // next step needs an empty folder to mount into.
                if (Directory.Exists(mountPoint)) Directory.Delete(mountPoint);
                var target = targetList.Datas[0];
                // An already connected target is reused; only a disconnected one is connected.
                if (!target.IsConnected)
                {
                    //连接 target
                    string ex = mgr.ConnectToIscsiTarget(iscsiDesc.TargetIQN, false);
                    if (!string.IsNullOrEmpty(ex)) return WelbelorEnum.GetErrorCode(ErrCodes.MountDiskFailed, $"[ExpV5:LoadIscsi] Connect to target:{iscsiDesc.TargetIQN} failed:{ex}");
                }
                virtualMachine.TotalPercent = 4;
                OnOperationNotice("Backup", "Export", "conn iscsi", virtualMachine.TotalPercent);

                // The LUN may take time to appear after connecting, so the disk number is polled
                // once a second. Only a value above zero counts as found. The loop stops after the
                // 16th miss, when retry passes 15.
                int retDn = -1; int retry = 0;
                while (true)
                {
                    Tuple<int,string> dn = mgr.FindDiskNumberByTargetIQN(iscsiDesc.TargetIQN,logs);
                    if (dn.Item1 > 0)
                    {
                        retDn = dn.Item1;
                        break;
                    }
                    Thread.Sleep(1000);
                    retry++;
                    if (retry > 15)
                        break;
                }
                if (retDn == -1) return WelbelorEnum.GetErrorCode(ErrCodes.MountDiskFailed, $"[ExpV5:LoadIscsi] Query disk number by targetiqn:{iscsiDesc.TargetIQN} failed,not found equils disk number.");
                else
                {
                    //改为可写
                    string err = PSHelper.ExecuteCommandWithProcess(Context.Connect,$"Set-Disk -Number {retDn} -IsReadOnly $false;Set-Disk -Number {retDn} -IsOffline $false");
                    // The disk is switched to writable and online before mounting; an error from
                    // Set-Disk is only logged, so the mount attempt below shows whether it worked.
                    if (!string.IsNullOrEmpty(err)) logs.Add("online disk :" + err);
                    //挂载磁盘到目录
                    virtualMachine.TotalPercent = 5;
                    OnOperationNotice("Backup", "Export", "conn iscsi", virtualMachine.TotalPercent);
                    // The folder is recreated empty right before mounting, because mounting a
                    // partition into a folder needs an empty folder.
                    Directory.CreateDirectory(mountPoint); //挂载前要求目录为空。
                    DiskNum = retDn;
                    string ex1 = "";
                    // Partitions 2, 1 and 0 are tried in that order, and the first that mounts
                    // wins. PartitionNum keeps that number for the unmount. If all fail, ex1 holds
                    // the error from partition 0.
                    for (int pn = 2; pn >= 0; pn--)
                    {
                        PartitionNum = pn;
                        ex1 = mgr.MountDiskToDirectory(retDn, PartitionNum, mountPoint);
                        if (string.IsNullOrEmpty(ex1)) break;
                    }
                    // A success returns the mount folder, which GetExportPath stores as
                    // FullExportPath.
                    if (!string.IsNullOrEmpty(ex1)) return WelbelorEnum.GetErrorCode(ErrCodes.MountDiskFailed, $"[ExpV5:LoadIscsi] Mount disk to dir failed:{ex1}");
                    else return new Tuple<int, string>(0, mountPoint);
                }
            }

        }
        #endregion
        /// <summary>
        /// Runs a full backup. It mounts the LUN, waits until the VM is visible, removes this
        /// tool's earlier checkpoints, builds the disk chain and tree, sizes the job and checks
        /// free space, then copies config, checkpoints and disks. It writes the local records and
        /// cfg.txt last. Each stage returns its own error tuple, and the task's cancel state is
        /// checked between stages.
        /// </summary>
        public Tuple<int, string> BackupFull(VmMachineInfo virtualMachine)
        {
            // Only the success path sets this flag. The finally block reads it to decide whether
            // to delete the partial backup and the new checkpoint.
            var ret = false;
            try
            {
                logs.Add("begin exec full backup v5. VMID:" + virtualMachine.VmID + ", VMName:" + virtualMachine.Name);
                currentVM = virtualMachine;
                // This must run first: it sets mountPoint and FullExportPath, and every later path
                // depends on them. On failure the finally block still unmounts whatever was
                // mounted.
                var token = GetExportPath(virtualMachine,"FULL");//获取 路径后解挂载
                if (token.Item1 != 0) return token;
                // Cancellation is polled between stages rather than inside them. A cancel shows up
                // here as ErrCodes.TaskCancel.
                if (Context.CurrentTask.TaskStatus == (int)WELBELOR.HyperV.Common.BackupTaskState.Cancel)
                {
                    logs.Add("Task has been cancelled.");
                    return WelbelorEnum.GetErrorCode(ErrCodes.TaskCancel);
                }
                int getVmRetry = 0;

                PSVmInfo psVm=null;
                // A VM that was just added may not be listed yet, so GetVM is retried up to 10
                // times, 500 ms apart. The tenth miss returns VMNotFound before any sleep.
                while (getVmRetry < 10)
                {
                    logs.Add("check vm exists");
                    psVm = mgr.GetVM(virtualMachine.VmID,true,logs,false);
                    if (psVm != null) break;
                    getVmRetry++;//避免虚拟机 刚添加进来，还没有识别到 vm
                    if (getVmRetry >=10) return WelbelorEnum.GetErrorCode(ErrCodes.VMNotFound, "[ExpV5:BakFull] check vm not exist." + virtualMachine.VmID);
                    Thread.Sleep(500);
                }
                //当检测到虚拟磁盘实为快照盘时，移除全部快照
                removeDisk = new List<PSnapshotDisk>();
                // This removes checkpoints whose names carry this tool's prefix and waits for
                // their disks to merge. It returns non-zero only on cancellation; a failed
                // snapshot listing is reported as success.
                var prepare = RemoveAutoSnapshot(virtualMachine);
                if (prepare.Item1 != 0) return prepare;
                // A short pause follows the removal, before the VM's drives are read again.
                Thread.Sleep(1000);//wait 1s

                virtualMachine.TotalPercent += 1;
                OnOperationNotice("Backup", "Export", "remove Snapshot", virtualMachine.TotalPercent);
                if (Context.CurrentTask.TaskStatus == (int)WELBELOR.HyperV.Common.BackupTaskState.Cancel)
                {
                    logs.Add("Task has been cancelled.");
                    return WelbelorEnum.GetErrorCode(ErrCodes.TaskCancel);
                }

                // With isfull set, the disk scan keeps removing automatic checkpoints while any
                // attached file is still a differencing .avhd or .avhdx, so that the full backup
                // starts from the merged chain.
                var diskInfos = CollectionDiskList(virtualMachine,true);
                logs.Add(diskInfos.Item2);
                if (diskInfos.Item1 != 0) return new Tuple<int, string>(diskInfos.Item1, diskInfos.Item2);
                virtualMachine.TotalPercent += 1;
                OnOperationNotice("Backup", "Export", "check disk", virtualMachine.TotalPercent);
                if (Context.CurrentTask.TaskStatus == (int)WELBELOR.HyperV.Common.BackupTaskState.Cancel)
                {
                    logs.Add("Task has been cancelled.");
                    return WelbelorEnum.GetErrorCode(ErrCodes.TaskCancel);
                }

                // The disk tree drives both the size estimate and the copy list. Its node lengths
                // start the byte total, and InitShare adds config and checkpoint file sizes to it.
                var tree = GetDiskTree(virtualMachine,diskInfos.Item4);
                if (tree.Item1 != 0) return new Tuple<int, string>(tree.Item1, tree.Item2);
                // The tree's byte total becomes the starting value of Context.TotalSize.
                Context.TotalSize = tree.Item3.Sum(d => d.Length);

                //检查nfs共享路径相关
                var esh = InitShare(virtualMachine, psVm);
                // On failure, InitShare carries its message in Item4, so that item is returned
                // instead of Item2.
                if (esh.Item1 != 0) return new Tuple<int, string>(esh.Item1, esh.Item4);
                double freeSpace = Context.DiskSpace;
                // The check runs only when the store reports free space. Example: DiskSpace
                // 10,000,000,000 and TotalSize 9,800,000,000 give 10,000,000,000 − 222,298,112 =
                // 9,777,701,888, which is below 9.8e9, so the run stops with StoreSpaceNotEnough.
                if (Context.DiskSpace > 0 && freeSpace > 0 && freeSpace - 222298112 < Context.TotalSize)//目标磁盘 预留 200MB
                {
                    return WelbelorEnum.GetErrorCode(ErrCodes.StoreSpaceNotEnough, $"[ExpV5:BakFull] disk space not enough;free:{freeSpace},need:{Context.TotalSize}");
                }
                virtualMachine.TotalPercent += 1;
                OnOperationNotice("Backup", "Export", "inti netshare", virtualMachine.TotalPercent);
                if (Context.CurrentTask.TaskStatus == (int)WELBELOR.HyperV.Common.BackupTaskState.Cancel)
                {
                    logs.Add("Task has been cancelled.");
                    return WelbelorEnum.GetErrorCode(ErrCodes.TaskCancel);
                }

                // One CopyContext is shared by the config, checkpoint and disk copies. It carries
                // the byte total for progress, the success and cancel flags, and per-copy log
                // lines that are merged into logs after each step.
                CopyContext copyContext = new CopyContext
                {
                    TotalSize = Context.TotalSize,
                    CopyPercent = 84,
                    Success = true,
                    CurrentTask = Context.CurrentTask,
                    SupportLongPath = IsSupportLongPath
                };

                Tuple<int, string> copyCfgRet;
                Tuple<int, string> copyVmRet;
                SnapshotStruct snaps;
                // The whole copy sequence may run twice. If the disk export reports
                // SrcFileNotFound the first time, checkpoints are removed again, the chain and
                // tree are rebuilt, and config, checkpoint copy, new checkpoint and export all run
                // again. A second SrcFileNotFound is returned.
                bool isRetry = false;
                while (true)
                {
                    // Config goes first, because BackupVmConfig prepares the target "Virtual
                    // Machines" folder. esh.Item2 is the config location, possibly already turned
                    // into a network path.
                    copyCfgRet = BackupVmConfig(virtualMachine, psVm.ConfigurationLocation, esh.Item2, copyContext);
                    logs.Add(copyCfgRet.Item2);
                    if (copyCfgRet.Item1 != 0) return copyCfgRet;
                    if (Context.CurrentTask.TaskStatus == (int)WELBELOR.HyperV.Common.BackupTaskState.Cancel)
                    {
                        logs.Add("Task has been cancelled.");
                        return WelbelorEnum.GetErrorCode(ErrCodes.TaskCancel);
                    }
                    // esh.Item3 is the checkpoint folder as seen from this machine; when it is
                    // empty, BackupVmSnapshot works it out again.
                    copyVmRet = BackupVmSnapshot(virtualMachine, psVm.SnapshotFileLocation, esh.Item3, copyContext);
                    logs.Add(copyVmRet.Item2);
                    if (copyVmRet.Item1 != 0) return copyVmRet;
                    if (Context.CurrentTask.TaskStatus == (int)WELBELOR.HyperV.Common.BackupTaskState.Cancel)
                    {
                        logs.Add("Task has been cancelled.");
                        return WelbelorEnum.GetErrorCode(ErrCodes.TaskCancel);
                    }
                    //snaps 备份磁盘
                    snaps = CreateBackupSnapshot(virtualMachine);
                    // The new checkpoint freezes the current disks so they can be copied while the
                    // VM keeps writing to new differencing files. snaps.DiskInfos is the drive
                    // list read after it was created.
                    if (!snaps.Success) return new Tuple<int, string>(snaps.ErrorCode, snaps.ErrorMessage);
                    OnOperationNotice("Backup", "Export", "exporting..", virtualMachine.TotalPercent);
                    // The chain from the disk scan (Item3), the post-checkpoint drives and the
                    // tree together decide which files are copied and how missing parents are
                    // replaced.
                    var exportRet = ExportVirtualSystem(virtualMachine, diskInfos.Item3, copyContext, snaps.DiskInfos, tree.Item3);
                    if (exportRet.Item1 == 0)
                    {
                        break;
                    }
                    else if(exportRet.Item1 == (int)ErrCodes.SrcFileNotFound && !isRetry)
                    {
                        try
                        {
                            logs.Add("---------------");
                            logs.Add("retry backup..");
                            // The retry removes every prefixed checkpoint, including the one just
                            // created, since it carries the same prefix. Its return value is not
                            // checked, and the rebuilt chain and tree replace the old ones.
                            isRetry = true;
                            RemoveAutoSnapshot(virtualMachine);
                            Thread.Sleep(5000);
                            diskInfos = CollectionDiskList(virtualMachine, true);
                            if (diskInfos.Item1 != 0) return new Tuple<int, string>(diskInfos.Item1, diskInfos.Item2);
                            tree = GetDiskTree(virtualMachine, diskInfos.Item4);
                            if (tree.Item1 != 0) return new Tuple<int, string>(tree.Item1, tree.Item2);
                             
                        }
                        catch (Exception ex)
                        {
                            logs.Add("retry backup failed:"+ex.Message);
                            return exportRet;
                        }
                    }
                    else
                    {
                        return exportRet;
                    }
                }

                // The copy context is released and a collection forced once the large copies are
                // done.
                copyContext = null;
                GC.Collect();
                // Overwrites {VmID}.txt with the file names now present in the target's "Virtual
                // Hard Disks" folder. The next incremental run reads this list as the disks
                // already backed up.
                var recordD = WriteDiskInfo(virtualMachine, false);
                if (!string.IsNullOrEmpty(recordD)) return WelbelorEnum.GetErrorCode(ErrCodes.RecordVHDFailed, $"[ExpV5:BakFull] Record vm disk failed:{recordD}");
                virtualMachine.TotalPercent++;
                OnOperationNotice("Backup", "Export", "commit cfg", virtualMachine.TotalPercent);
                //record current disk infos and tree
                var wCurrentDisks = WriteCurrentDiskInfo(virtualMachine, snaps.DiskInfos);
                // Writes the post-checkpoint chain to _cur.txt and the tree to _tree.txt; the
                // returned tree is what cfg.txt stores as DiskTrees.
                if (wCurrentDisks.Item1 != 0) return WelbelorEnum.GetErrorCode(wCurrentDisks.Item1, wCurrentDisks.Item2);
                virtualMachine.TotalPercent++;
                OnOperationNotice("Backup", "Export", "commit cfg", virtualMachine.TotalPercent);
                // Passing the pre-checkpoint drive list fills UserSNDisks with the names of the
                // disks the VM used before the backup checkpoint existed.
                var metaR = RecordConfig(virtualMachine, psVm,diskInfos.Item3, wCurrentDisks.Item3, diskInfos.Item4, "FULL");
                if (metaR != 0) return WelbelorEnum.GetErrorCode(metaR, $"[ExpV5:BakFull] record cfg metadata failed.");
                // Progress stops at 99; the final 100 is not set in this method.
                virtualMachine.TotalPercent = 99;
                OnOperationNotice("Backup", "BackupFinish", "Backup Finish, The backup path is:" + Context.BackupPath, virtualMachine.TotalPercent);
                // Only here is the run marked successful, so any return above leaves ret false and
                // triggers the failure cleanup.
                ret = true;
                return new Tuple<int, string>(0, "backup success.");
            }
            catch (Exception ex)
            {
                string msg = $"[ExpV5:BakFull] Backup failed,Error:" + ex.Message;
                logs.Add(msg);
                return WelbelorEnum.GetErrorCode(ErrCodes.NotKnown, msg);
            }
            finally
            {
                // Cleanup runs in a fixed order: unmount and delete the mount folder, on failure
                // delete the backup and the new checkpoint, then remove the link folder, shares
                // and mapped drives. Any exception here is only logged, so the original result is
                // still returned.
                try
                {
                    // The unmount only happens when the mount folder still exists. The IscsiCache
                    // entry is removed afterwards with the same address, port and IQN used to add
                    // it.
                    if (!string.IsNullOrEmpty(mountPoint) && Directory.Exists(mountPoint))
                    {
                        UnloadIscsiTarget(mountPoint);
                        Directory.Delete(mountPoint);
                        IscsiCache.RemoveCache(iscsiDesc.ServerIP, Convert.ToInt32(iscsiDesc.ServerPort),iscsiDesc.TargetIQN);
                    }
                    //卸载 挂在的iscsi
                    if (!ret)
                    {//clear backup history
                        // Deletes the FullExportPath folder tree and removes the checkpoint
                        // created by this run, so a failed full backup leaves neither behind.
                        ClearBackup(virtualMachine);
                        //#清除当前的 ss
                        if (newstSnap != null) RemoveSnapshots(virtualMachine.VmID, new string[] { newstSnap.Name }, logs);

                    }
                    // The link made by GetParentDisk is a directory symbolic link, so a
                    // non-recursive delete removes just the link.
                    if (!string.IsNullOrEmpty(link) && Directory.Exists(link))
                        Directory.Delete(link);
                    // Shares and connections made during the run are torn down before mapped
                    // drives are unmapped.
                    DisconnectShare();
                    UnmappingDrive();
                }
                catch (Exception ex)
                {
                    logs.Add("clear error:" + ex.Message);
                }
                // This run's log lines reach the task log only here, whatever the outcome.
                Context.Logs.AddRange(logs);
              
            }
        }

        #region export utils
        /// <summary>
        /// Undoes LoadIscsiTarget: it unmounts the partition from the folder, takes the disk
        /// offline, disconnects the target and removes its persistent registration.
        /// </summary>
        private void UnloadIscsiTarget(string mountPoint)
        {
            string packageName = Context.BackupPath;
            // The target name is the last backslash-separated segment of BackupPath. Example:
            // "\\server\folder\pkg" gives "pkg". Without a backslash after position 0, the whole
            // path is used.
            if (packageName.IndexOf("\\") > 0) packageName = packageName.Substring(packageName.LastIndexOf("\\") + 1);
            int retry = 0;
            // DiskNum stays 0 when no disk was found, so no unmount is tried.
            if (DiskNum > 0)
            {
                while (true)
                {
                    if (!Directory.Exists(mountPoint))
                    {
                        logs.Add("mnt dir not exist.");
                        break;
                    }
                    //移除 目录挂载
                    string err = mgr.UMountDiskFromDirectory(DiskNum, PartitionNum, mountPoint, logs);
                    // Up to five unmount attempts are made, one second apart. Trace: the fifth
                    // failure makes retry 5 and leaves the loop. The loop also ends early if the
                    // folder has already gone.
                    if (string.IsNullOrEmpty(err))
                    {
                        break;
                    }
                    else
                    {
                        logs.Add($"remove mnt dir failed {retry}:" + err);
                        retry++;
                        if (retry >= 5)
                        {
                            break;
                        }
                        Thread.Sleep(1000);
                    }
                }
            }
            // The disk is taken offline whether or not the unmount succeeded; the command's output
            // is not checked.
            var offlineRet = PSHelper.ExecuteCommandWithProcess(Context.Connect, $"Set-Disk -Number {DiskNum} -IsOffline $true");
            // A failed disconnect is logged only; cleanup goes on to remove the persistent target.
            string retd = mgr.DisconnectToIscsiTarget(packageName,logs);
            if (!string.IsNullOrEmpty(retd)) logs.Add("disconn target:" + packageName + " failed." + retd);

            //移除 持久化的Target
            RemovePresitentTarget();
        }
        /// <summary>
        /// Runs iscsicli RemovePersistentTarget with the fixed initiator instance
        /// "ROOT\ISCSIPRT\0000_0" and arguments taken from iscsiDesc. The IQN, port and IP come
        /// from the parsed address, so the registration made for this run is the one removed.
        /// </summary>
        private List<string> RemovePresitentTarget()
        {
            List<string> ret = new List<string>();
            string command = "iscsicli.exe";
            using (Process run = new Process())
            {
                run.StartInfo.FileName = command;
                // Standard output is redirected and read line by line until the end before
                // WaitForExit, so the process cannot block on a full output pipe. The collected
                // lines are returned, and the caller ignores them.
                run.StartInfo.Arguments = "RemovePersistentTarget ROOT\\ISCSIPRT\\0000_0 " + iscsiDesc.TargetIQN + " " + iscsiDesc.ServerPort + " " + iscsiDesc.ServerIP + " " + iscsiDesc.ServerPort;
                run.StartInfo.CreateNoWindow = true;
                run.StartInfo.WindowStyle = ProcessWindowStyle.Minimized;
                run.StartInfo.RedirectStandardOutput = true;
                run.StartInfo.UseShellExecute = false;
                run.Start();
                string info;
                while ((info = run.StandardOutput.ReadLine()) != null)
                {
                    ret.Add(info);
                }
                run.StandardOutput.Close();
                run.WaitForExit();
                run.Close();
            }
            return ret;
        }
        /// <summary>
        /// Entries are split on commas, so one entry can name several drives. Each failed unmap is
        /// logged and the loop continues.
        /// </summary>
        private void UnmappingDrive()
        {
            if (mappingLetters == null) return;
            foreach (string drive in mappingLetters)
            {
                // Each part is handed to DriveHelper separately, so one failing drive does not
                // stop the rest.
                foreach (var d in drive.Split(','))
                {
                    try
                    {
                        DriveHelper.Instance.UnmappingSubDrive(d, logs);
                    }
                    catch (Exception ex)
                    {
                        logs.Add("unmapping drive:" + d + " failed:" + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// First drops every connection recorded in the base sharePaths list, then removes the
        /// shares that GetSharePath created.
        /// </summary>
        private void DisconnectShare()
        {
            // Disconnect errors are ignored so that every recorded connection is still tried.
            foreach (var sharePath in sharePaths)
            {
                try
                {
                    cnet.Disconnect(sharePath);
                }
                catch { }
            }
            // Mappings with an empty share name belong to a local host, where no share is created,
            // so they are skipped.
            foreach (var psh in PathMappings)
            {
                if (string.IsNullOrEmpty(psh.ShareName))
                    continue;
                // Two-character names ending in "$", such as "D$", are drive admin shares that
                // were only connected to, never created, so they are not removed.
                if (psh.ShareName.EndsWith("$") && psh.ShareName.Length == 2)
                    continue;
                try
                {
                    mgr.DisconnectNetShare(cnet, psh.ShareName, false);
                    mgr.RemoveNetShare(psh.ShareName);
                }
                catch { }
            }
        }

        /// <summary>
        /// Builds the BackupVmConfig record (VM identity, memory, CPU, locations, disk infos,
        /// chains, trees, switch name, backup type) and writes it as JSON to cfg.txt at the root of
        /// the export folder. It returns 0 on success or WriteCfgFailed.
        /// </summary>
        private int RecordConfig(VmMachineInfo vm, PSVmInfo psVm, List<DiskChain> diskChains, List<DiskTree> diskTrees, List<PSHardDiskDrive> beforeBackupDisks,string action, bool remove = false)
        {
            logs.Add("record config.");
            // If the VM can no longer be found, 0 is returned and nothing is written, so callers
            // treat that case as success.
            if (psVm == null)
            {
                psVm = mgr.GetVM(vm.VmID, true, null, false);
                if (psVm == null) return 0;
            }
            BackupVmConfig psc = new BackupVmConfig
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
                ConvertVHD = isConvertVHD,
                MergeVHD = false,
                BackupType = action
            };
            // UserSNDisks holds the file names of the disks the VM used before the backup
            // checkpoint.
            psc.UserSNDisks = new List<string>();
            // Incremental runs pass null here, so the list from the previous cfg.txt in bakConfig
            // is carried forward; BackupIncreament always sets bakConfig before this point.
            if(beforeBackupDisks!=null)
                psc.UserSNDisks.AddRange(beforeBackupDisks.Select(di => GetFileLastName(di.Path,false)));
            else
                psc.UserSNDisks.AddRange(this.bakConfig.UserSNDisks);
            var switcher = mgr.GetVMNetwork(vm.Name,logs,vm.VmID);
            // A missing network lookup or switch name is stored as an empty string.
            psc.SwitchName = switcher != null ? switcher.SwitchName ?? "" : "";//may be null  //备份过程移除ss 时，在移除前虚拟机挂起了，挂起后两块网卡会合并为一块，再移除时 只会移除一个 null暂时规避。
            //写配置 不需要指定用用户
            var cfgPath = AddUncPrefix(pathHead, vm.FullExportPath + @"\cfg.txt");
            // The path is built through AddUncPrefix and turned into long-path form only when it
            // is over 248 characters and long paths are supported.
            if (cfgPath.Length > 248 && IsSupportLongPath)
            {
                cfgPath = GetLongPath(cfgPath, IsSupportLongPath, false);
            }
            string pcJson = JsonConvert.SerializeObject(psc);
            // With remove set, the previous cfg.txt is first renamed with the run's version
            // number. Example: version 2 gives cfg2.txt. A failed rename is ignored, and the write
            // below overwrites the file.
            if (remove)
            {
                try
                {
                    if (File.Exists(cfgPath))
                    {
                        System.IO.File.Move(cfgPath, cfgPath.Replace(".txt", string.Format("{0}.txt", version)));
                    }
                }
                catch { }
            }
            int retryConfig = 0;
            // The file is written at most four times. Trace: each exception raises retryConfig;
            // the fourth makes it 4, which is above 3, and WriteCfgFailed is returned. No delay
            // separates the attempts.
            while (retryConfig <= 3)
            {
                try
                {
                    StreamWriter streamWriter = new StreamWriter(cfgPath);
                    streamWriter.Write(pcJson);
                    streamWriter.Close();

                }
                catch (Exception ex)
                {
                    retryConfig++;
                    logs.Add($"[ExpV5:RecordCfg] create config file failed,tryTime:{retryConfig}: ErrorCode:{(int)ErrCodes.WriteCfgFailed}, Message:{ex.Message}");
                    if (retryConfig > 3)
                        return (int)ErrCodes.WriteCfgFailed;
                    continue;
                }
                break;
            }
            return 0;
        }
        /// <summary>
        /// Wraps a value in single quotes for PowerShell and doubles every single-quote character,
        /// including the typographic ones PowerShell also treats as quotes. Example: O'Neil becomes
        /// 'O''Neil'. Null becomes ''.
        /// </summary>
        private static string QuotePowerShell(string value)
        {
            // "$0$0" repeats each matched quote, so a quote inside the value cannot end the
            // literal.
            return "'" + Regex.Replace(value ?? "", "['\u2018\u2019\u201A\u201B]", "$0$0") + "'";
        }
        /// <summary>
        /// Turns off automatic checkpoints on the VM, looked up by ID, so Hyper-V does not add
        /// checkpoints of its own during the backup. It returns false and logs when the command
        /// prints an error.
        /// </summary>
        private bool DisableAutoCheckpoint(string vmName, string vmID)
        {
            // Only the VM ID goes into the command, quoted by QuotePowerShell; the name argument
            // is not used in the command.
            string cmd = $"$vm=Get-VM -ID {QuotePowerShell(vmID)};Set-VM -VM $vm -AutomaticCheckpointsEnabled $False";
            var ret = PSHelper.ExecuteCommandWithProcess(Context.Connect,cmd);
            if (!string.IsNullOrEmpty(ret))
            {
                logs.Add(" Disble auto checkpoint failed:" + ret);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Sets the VM's checkpoint type to Standard. CreateBackupSnapshot uses it as a fallback
        /// when taking a checkpoint fails.
        /// </summary>
        private bool EnableCheckpoint(string vmName, string vmID)
        {
            // The command succeeds when it prints nothing; any output counts as an error and is
            // logged.
            string cmd = $"$vm=Get-VM -ID {QuotePowerShell(vmID)};Set-VM -VM $vm -CheckpointType Standard";
            var ret = PSHelper.ExecuteCommandWithProcess(Context.Connect, cmd);
            if (!string.IsNullOrEmpty(ret))
            {
                logs.Add(" enabled checkpoint failed:" + ret);
                return false;
            }
            return true;
        }
        /// <summary>
        /// 1.判断 cache 是否存在此 路径
        /// 2.是 映射过的，则获取共享路径，共享名称
        /// 3.否 创建共享 添加到 映射中
        /// </summary>
        /// <param name="srcPath"></param>
        /// <returns></returns>
        private Tuple<int,PathMapping> GetSharePath(string srcPath,bool useRootShare = true,bool isFile = true)
        {
            // With isFile set, srcPath is split into folder and file name. Example:
            // "D:\VMs\a.vhdx" gives path "D:\VMs" plus the name from GetFileLastName. Otherwise
            // srcPath itself is the folder and fileName stays empty.
            string path = srcPath;
            string fileName = "";
            if (isFile)
            {
                path = srcPath.Substring(0, srcPath.LastIndexOf("\\"));
                fileName = GetFileLastName(srcPath, false);
            }
            // A folder is shared only once per run: later files in the same folder reuse the
            // mapping, and their names are added to its Disks list without duplicates, compared
            // case-insensitively.
            var exist = PathMappings.Find(p => p.Path.ToLower() == path.ToLower());
            if (exist != null)
            {//此路径已经映射过、此文件 被加入到 映射中
                if (!exist.Disks.Exists(d => d.ToLower() == fileName.ToLower())) exist.Disks.Add(fileName);
                return new Tuple<int, PathMapping>(0,exist);
            }
            else
            {
                //创建共享
                string shareName = $"AR_{Context.CurrentTask.TaskID}_{DateTime.Now.ToString("yyyyMMdd_HHmmss")}";
                // The sub-path under a drive root share. Example: sharing "D:\VMs" through "D$"
                // leaves "VMs" here.
                string muShareName = "";//默认使用共享名 AR
                // A bare drive such as "D:" gets a trailing backslash and is always shared through
                // its root.
                if (srcPath.EndsWith(":") && srcPath.Length == 2)
                {
                    path += "\\";
                    useRootShare = true;
                }
                // A drive root such as "D:\" also forces the root share.
                if (srcPath.Length == 3 && srcPath.Substring(1) == @":\")
                {
                    useRootShare = true;
                }
                // With the root share, the name becomes the drive letter plus "$". Example:
                // "D:\VMs" gives "D$" and sub-path "VMs". Without it, the folder is shared under
                // the unique AR_{TaskID}_{timestamp} name.
                if (useRootShare)
                {
                    shareName = path.Substring(0, 1) + "$";
                    if (path.Length > 3) muShareName = path.Substring(3);
                }
                // Only a remote host needs a share. On failure the error code is returned with a
                // null mapping.
                if (!mgr.IsLocal)
                {
                    int ex = ConnectToShare(cnet, path, shareName, logs, useRootShare);

                    if (ex != 0)
                    {
                        logs.Add(string.Format("[ExpV5:GetSharepath] connect to share failed. ErrorCode:{0},path:{1}", ex, path));
                        return new Tuple<int, PathMapping>(ex, null);
                    }
                }
                else
                {
                    // A local host reads the folder directly, so the share name is empty, and
                    // DisconnectShare later skips it.
                    shareName = "";
                }
                // SharePath is the readable location: the plain folder when local, otherwise the
                // full network path of the share, followed by the sub-path when the root share was
                // used.
                var pathMap = new PathMapping
               {
                    Path = path,
                    ShareName = shareName,
                    SharePath = mgr.IsLocal ? path : (string.IsNullOrEmpty(muShareName) ? mgr.GetFullNetSharePath(shareName) : mgr.GetFullNetSharePath(shareName) + "\\" + muShareName)
                };
                // The file name is recorded against the mapping for file sources only.
                if (isFile) pathMap.Disks.Add(fileName);
                PathMappings.Add(pathMap);
                return new Tuple<int, PathMapping>(0,pathMap);
            }
        }
        /// <summary>
        /// Makes the VM's config and checkpoint folders readable from this machine and adds the
        /// sizes of the config files and checkpoint files to Context.TotalSize. It returns (0,
        /// config location, checkpoint location, "") or an error with its message in Item4.
        /// </summary>
        private Tuple<int, string, string, string> InitShare(VmMachineInfo vm, PSVmInfo psVm)
        {
            logs.Add("init sh");
            if (string.IsNullOrEmpty(psVm.ConfigurationLocation)) logs.Add("vm config path is null");
            var configurationLocation = psVm.ConfigurationLocation;
            // For a remote host, the config drive is reached through its admin share. Example:
            // location "C:\..." uses "C$".
            if (!mgr.IsLocal)
            {
                string netSharePath = psVm.ConfigurationLocation.Substring(0, 1) + "$";
                logs.Add("  conn to sh.");
                bool c = mgr.ConnectNetShare(cnet, netSharePath, sharePaths, null, null,logs,true);
                // One retry follows a full disconnect and a one-second pause.
                if (!c)
                {
                    mgr.DisconnectNetShare(cnet, netSharePath,false);
                    Thread.Sleep(1000);
                    logs.Add("retry conn");
                    c = mgr.ConnectNetShare(cnet, netSharePath, sharePaths, null, null, logs, true);
                }
                // If the admin share still fails, the config folder itself is shared through
                // GetSharePath with useRootShare false, and its SharePath becomes the location to
                // read.
                if (!c)//某些环境C$路径的共享始终映射失败
                {
                    var exchInit = GetSharePath(psVm.ConfigurationLocation, false, false);//直接映射C:/或D:
                    if (exchInit.Item1 != 0) return new Tuple<int, string, string, string>((int)ErrCodes.ConnectAgentFailed, "",
                        "", logs[logs.Count - 1]);
                    logs.Add("retry1 conn");
                    // A last connect attempt on the admin share is made; its result is not
                    // checked, and the shared-folder path chosen above is used either way.
                    mgr.ConnectNetShare(cnet, netSharePath, sharePaths, null, null, logs, true);
                    netSharePath = exchInit.Item2.ShareName;
                    // The fallback share's name and path replace the admin-share values from here
                    // on.
                    configurationLocation = exchInit.Item2.SharePath;
                }else
                    configurationLocation = FormatPath(mgr.GetFullNetSharePath(netSharePath) + @"\" + psVm.ConfigurationLocation.Substring(2));//转化为网络路径

                logs.Add("  cfg path:" + configurationLocation);
            }
            var files = new string[] { };

            // VM config files live in the "Virtual Machines" subfolder and start with the VM ID.
            string configDir = configurationLocation + "\\Virtual Machines";
            try
            {
                logs.Add(configDir);
                // Listing the config root first shows whether the location is reachable at all,
                // and the file count is logged. A failure in either listing returns
                // SrcFileNotFound.
                files = Directory.GetFiles(configurationLocation); logs.Add("dd" + files.Length.ToString());
                files = Directory.GetFiles(configDir, vm.VmID + "*");
            }
            catch (Exception ex)
            {
                logs.Add("init sh failed: list vm config error:" + ex.Message + ",cfgPath:" + configDir);
                return new Tuple<int, string, string, string>((int)ErrCodes.SrcFileNotFound,
                       "", "", $"[ExpV5:initShare] Init sh failed: list vm config error:{ex.Message}");
            }
            logs.Add("  stat size..");
            // Only the files of this VM are added to the total, so config copy progress is counted
            // against the same byte total as the disks.
            foreach (string f in files)
            {
                FileInfo fi = new FileInfo(f);
                Context.TotalSize += fi.Length;
                fi = null;
            }
            GC.Collect();

            //获取 快照文件大小
            string vmSnapshotPath = psVm.SnapshotFileLocation;
            // Checkpoint files are sized only when the VM has checkpoints, and the checkpoint
            // location gets the same admin-share-or-fallback treatment as the config location.
            var sn = mgr.GetVMSnapshotList(vm.Name, logs,vm.VmID);
            if (sn.Count > 0)
            {
                //映射到 备用路径
                if (!mgr.IsLocal)
                {
                    // Example: a checkpoint location on "E:" uses "E$" for the first attempt.
                    string snNetSharePath = psVm.SnapshotFileLocation.Substring(0, 1) + "$";
                    bool sncs = mgr.ConnectNetShare(cnet, snNetSharePath, sharePaths, null, null,logs,true);
                    // Without retries, a failed admin share falls straight back to sharing the
                    // checkpoint folder directly.
                    if (!sncs)
                    {
                        logs.Add("conn to ss dir failed.");
                        var exch = GetSharePath(psVm.SnapshotFileLocation, false, false);
                        if (exch.Item1 != 0) return new Tuple<int, string, string, string>((int)ErrCodes.ConnectAgentFailed, "",
                            "", "[initShare]" + logs[logs.Count - 1]);
                        snNetSharePath = exch.Item2.ShareName;
                        vmSnapshotPath = exch.Item2.SharePath;

                    }
                    else
                    {
                        logs.Add("conn to ss dir success.");
                        // The drive prefix (the first two characters, such as "E:") is replaced by
                        // the network path of the admin share.
                        vmSnapshotPath = FormatPath(mgr.GetFullNetSharePath(snNetSharePath) + @"\" + psVm.SnapshotFileLocation.Substring(2));
                    }
                    logs.Add("ss path:" + vmSnapshotPath);
                }

                //计算快照大小
                foreach (var sm in sn)
                {
                    // Each checkpoint's files in the "Snapshots" subfolder start with its
                    // SnapshotID. A listing failure here throws to the caller's catch block.
                    files = Directory.GetFiles(vmSnapshotPath + "\\Snapshots", sm.SnapshotID + "*");
                    foreach (string f in files)
                    {
                        FileInfo fi = new FileInfo(f);
                        Context.TotalSize += fi.Length;
                        fi = null;
                    }
                }
                GC.Collect();
            }

            // Item2 and Item3 are the readable config and checkpoint locations used by
            // BackupVmConfig and BackupVmSnapshot.
            return new Tuple<int, string, string, string>(0, configurationLocation, vmSnapshotPath,"");
        }
        /// <summary>
        /// Returns true when an incremental run can skip dkName because the previous backup already
        /// holds it. rmDisks is the name list from {VmID}.txt.
        /// </summary>
        private bool CheckContains(string[] rmDisks, string dkName, List<PSHardDiskDrive> currentDisks)
        {
            // Base disks are checked against the target first: if a current drive has the same
            // GetAVHDXBaseName result and the file is missing from the mounted "Virtual Hard
            // Disks" folder, false is returned so the disk is copied again.
            if (dkName.ToLower().EndsWith(".vhdx") || dkName.ToLower().EndsWith(".vhd"))
            {
                string baseNameCheck = GetAVHDXBaseName(dkName).ToLower();
                foreach (var dd in currentDisks)
                {
                    if (GetAVHDXBaseName(dd.Path).ToLower() ==baseNameCheck)
                    {
                        // The lookup goes straight to the mounted folder rather than the recorded
                        // list, so a base disk whose file has gone from the target is copied
                        // again.
                        if (!File.Exists(mountPoint + @"\Virtual Hard Disks\" + dkName))
                            return false;
                    }
                }
            }
            // The name with "x" appended is also checked. Example: "a.vhd" matches a recorded
            // "a.vhdx" produced by conversion.
            if (rmDisks.Contains(dkName) || rmDisks.Contains(dkName + "x"))
            {
                logs.Add("  exclude:" + dkName);
                return true;
            }
            else
            {
                // Otherwise names are compared without their last extension. Example: "disk.avhdx"
                // and a recorded "disk.vhdx" both give "disk" and count as backed up.
                string baseName = dkName.Substring(0, dkName.LastIndexOf("."));
                foreach (string d in rmDisks)
                {
                    string baseNameEx = d.Substring(0, d.LastIndexOf("."));
                    if (baseName == baseNameEx)
                        return true; //该差异磁盘 已经备份
                }
                return false;
            }
        }
        /// <summary>
        /// Copies every disk in the tree to the target's "Virtual Hard Disks" folder. Missing files
        /// are replaced by their nearest existing ancestor in the chain, duplicates are skipped,
        /// and local VHD or fixed disks are converted. Parent links go into pc.txt, and each copied
        /// differencing disk's ancestors are continued through CopyContinus. It returns (0,
        /// message) or an error; SrcFileNotFound lets BackupFull retry.
        /// </summary>
        private Tuple<int, string> ExportVirtualSystem(VmMachineInfo vm, List<DiskChain> item3, CopyContext copyContext, List<PSHardDiskDrive> currentDisks, List<DiskTree> diskTrees, bool isIncreament = false)
        {
            // The long-path prefix is stripped before creating the folder; DirHelper reports
            // failure as CreateHardDirFailed.
            var cfgDir = AddUncPrefix(pathHead, vm.FullExportPath + "\\Virtual Hard Disks");//不需要验证
            string action = Context.IsFullbackup ? "Full" : "INC";
            try {  logs.Add("create hard dir in destinaton storage"); cfgDir = RemoveUNC(cfgDir);
                Tuple<int, string, string> createDirRet = DirHelper.CreateDirectory(cfgDir, logs);
                if (createDirRet.Item1 != 0) return WelbelorEnum.GetErrorCode(ErrCodes.CreateHardDirFailed, $"[BakV5:{action}.ExportVirtual] Create hard directory failed:{createDirRet.Item2}," + $"Path:{cfgDir}");
            }
            catch (Exception ex) { return WelbelorEnum.GetErrorCode(ErrCodes.CreateHardDirFailed, $"[BakV5:{action}.ExportVirtual] Create hard directory Ex:{ex.Message}," + $"Path:{cfgDir}"); }
            // Incremental runs load the names already backed up from {VmID}.txt. Full runs use an
            // empty list, so nothing is skipped.
            string[] rmDisks = new string[] { };
            if (isIncreament)
            {
                string rmFilePath = Local_Data_Dir;
                if (!Directory.Exists(rmFilePath))
                    Directory.CreateDirectory(rmFilePath);
                rmFilePath += "\\" + vm.VmID + ".txt";
                if (File.Exists(rmFilePath))
                {
                     rmDisks = File.ReadAllLines(rmFilePath);
                }
            }
            logs.Add(string.Format("begin export disk: total cnt:{0}", diskTrees.Count));
            // Several tree nodes can share a parent, so copyList keeps that parent from being
            // copied more than once.
            List<string> copyList = new List<string>();//复制文件列表 重复文件过滤 主机分离磁盘链会将parent复制多次
            foreach (DiskTree dk in diskTrees)
            {//整理磁盘链条复制，修改路径时 修改pc.txt 修改配置记录父磁盘id连接配置到这个pc.txt里面
                logs.Add("path:" + dk.Path);
                string dkName = GetFileLastName(dk.Path,false);
                // In incremental mode, disks already in the backup are skipped before any
                // file-system query.
                if (isIncreament)
                {
                    if (CheckContains(rmDisks, dkName, currentDisks))
                        continue;
                }
                // copyPath starts as the tree node's own file and may be replaced by an ancestor
                // below when that file has gone.
                string copyPath = dk.Path;
                if (copyList.Contains(copyPath))
                {
                    logs.Add(" File already copy:" + copyPath);
                    continue;
                }
                //mp 检查磁盘是否存在
                var retDks = mgr.ListDirectory(dk.Path, mgr.IsLocal, logs);
                if (retDks.Succeeded && (retDks.Datas == null || retDks.Datas.Count == 0))
                {//备份父盘
                    logs.Add("Check File:" + dk.DiskName + " not exist.");
                    // The missing file's parent is looked up in the chain by case-insensitive
                    // path. A disk absent from the chain, or one without a parent, is skipped.
                    var pd = item3.Find(d => d.Path.ToLower() == dk.Path.ToLower());
                    if (pd == null) { logs.Add("The disk not find in disk chain:" + dkName); continue; }; //链上不存在
                    if (string.IsNullOrEmpty(pd.ParentPath)) { logs.Add("parent path is empty."); if (dkName.ToLower().EndsWith(".avhdx") || dkName.ToLower().EndsWith(".avhd")) { logs.Add("warning: snapdisk not found parent disk." + dkName); }; continue; };//不存在父盘 续集磁盘为空
                    copyPath = pd.ParentPath;
                    logs.Add(" snapdisk not found. copy parent:" + copyPath);
                    // Incremental runs do not copy a base disk again just because a differencing
                    // child has gone.
                    if (isIncreament)
                    {
                        if (copyPath.ToLower().EndsWith(".vhdx") || copyPath.ToLower().EndsWith(".vhd"))
                        {
                            logs.Add("  increament:parent is base disk. ignore");
                            continue;
                        }
                    }
                    // Climbs the chain until an existing file is found. A differencing candidate
                    // listed in removeDisk counts as deleted, as does one whose listing fails or
                    // comes back empty. Example: a.avhdx missing, parent b.avhdx in removeDisk,
                    // grandparent base.vhdx present gives copyPath = base.vhdx.
                    while (true)
                    {
                        var retPdks = mgr.ListDirectory(copyPath, mgr.IsLocal, logs);
                        //检查是否已经删除
                        bool exDel = false;
                        if (copyPath.ToLower().EndsWith(".avhdx") || copyPath.ToLower().EndsWith(".avhd"))
                            exDel = removeDisk.Exists(r => r.Path.ToLower() == copyPath.ToLower());
                        // True when the candidate is deleted or its listing failed, or when the
                        // listing succeeded but returned nothing.
                        if (!(!exDel && retPdks.Succeeded) || (retPdks.Succeeded && (retPdks.Datas == null || retPdks.Datas.Count == 0)))
                        {
                            logs.Add(" [parent not exist] yet.existDel:" + (exDel ? "true" : "false") + ",error:" + retPdks.ErrorMessage);
                            pd = item3.Find(d => d.Path.ToLower() == copyPath.ToLower());
                            if (pd != null && !string.IsNullOrEmpty(pd.ParentPath))
                                copyPath = pd.ParentPath;
                            else
                            {//有可能 磁盘已经丢失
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
                    // If no ancestor exists, the node is skipped instead of failing the run.
                    if (string.IsNullOrEmpty(copyPath))
                    {//父链磁盘不存在则 不备份
                        continue;
                    }
                }
                else
                {
                    if (retDks.Succeeded) logs.Add("Check File:" + dk.DiskName + " does exist.");
                    else logs.Add("Check File:" + dk.DiskName + " return error." + retDks.ErrorMessage);
                }
                // The substitute ancestor may already have been copied for another node.
                if (copyList.Contains(copyPath))
                {
                    logs.Add(" File already copy.:" + copyPath);
                    continue;
                }
                // From here on, the name and source come from the file actually copied, which may
                // be an ancestor.
                dkName = GetFileLastName(copyPath, false);
                // The default root-share mode exposes the disk's drive. fromPath is the share path
                // followed by the file name.
                var shareDisk = GetSharePath(copyPath);
                var fromPath = FormatPath(shareDisk.Item2.SharePath + "\\" + dkName);//因为share路径不是以.vhdx结尾因此需要 新建一个磁盘
                logs.Add("copy File: From=>" + fromPath + ", dest=>" + cfgDir + "\\" + dkName);
                copyContext.Logs.Clear();
                // Outside Server 2012 R2, the real path from GetTruthPath is shared instead when
                // it returns a value that does not start with "Error:".
                if (WindowsServerVersionDetector.GetServerVersion() != WindowsServerVersionDetector.ServerVersion.Server2012R2)
                {//2012R2 映射可能存在问题，如果 转换目标磁盘来源，如果是连接 目标URI需要在本机映射，但是 在2012R2 无法映射路径
                    var uri = VMCommon.PShell.GetTruthPath(Context.Connect, shareDisk.Item2.Path + "\\" + dkName);
                    if (!string.IsNullOrEmpty(uri) && !uri.StartsWith("Error:"))
                    {
                        var shareDiskRetry = GetSharePath(uri);//一定会建立共享
                        if (shareDiskRetry != null)
                            fromPath = FormatPath(shareDiskRetry.Item2.SharePath + "\\" + dkName);
                    }
                }
                // For a .avhdx file, the base disk in the same folder (as named by
                // GetAVHDXBaseName) is asked for its VhdType; only .vhdx bases are queried.
                string vhdType = "";
                // Example: "D:\v\x.avhdx" gives "D:\v\" followed by the base name from
                // GetAVHDXBaseName.
                string baseDiskPath = copyPath;
                if (copyPath.EndsWith(".avhdx"))
                {
                    //get base path
                    var baseDiskName = GetAVHDXBaseName(copyPath);
                    baseDiskPath = copyPath.Substring(0, copyPath.LastIndexOf("\\") + 1) + baseDiskName;
                }
                // A failed query leaves vhdType empty, so the disk is copied instead of converted.
                if (baseDiskPath.EndsWith(".vhdx"))
                {
                    var diskRet = mgr.GetVhdInfo(baseDiskPath);
                    if (diskRet.Succeeded && diskRet.Data != null)
                        vhdType = diskRet.Data.VhdType.ToLower();
                }
                // Conversion only happens on a local host, for .vhd or .avhd sources or a fixed
                // base disk. Remote disks are always copied as they are.
                if (mgr.IsLocal && (fromPath.ToLower().EndsWith(".vhd") || fromPath.ToLower().EndsWith(".avhd") || vhdType == "fixed"))
                {
                    logs.Add("flow cvt.");//差异vhdx 也有可能存null
                    ConvertVhd2Vhdx(fromPath, cfgDir, dkName, copyPath, copyContext);
                    isConvertVHD = true;
                }
                else
                {
                    // The last argument is 3 for incremental and 2 for full runs. Success or
                    // failure is reported through copyContext.
                    CopyFileV2(fromPath, cfgDir + "\\" + dkName, vm, copyContext, 0, isIncreament ? 3 : 2);
                    // For a copied child, a line "child;parentFileName;0" is appended to pc.txt at
                    // the export root. The 0 marks a plain copy, and GetParentDisk reads this
                    // flag.
                    if (!string.IsNullOrEmpty(dk.ParentPath))
                    {
                        // The text up to the last backslash of the "Virtual Hard Disks" path is
                        // the export root, so pc.txt sits beside the disks folder.
                        string jsonTmp = cfgDir.Substring(0, cfgDir.LastIndexOf("\\") + 1) + "pc.txt";
                        StreamWriter wjson = new StreamWriter(jsonTmp, true);
                        wjson.WriteLine($"{dkName};{dk.ParentPath.Substring(dk.ParentPath.LastIndexOf("\\") + 1)};0");
                        wjson.Close();
                    }
                }
                logs.AddRange(copyContext.Logs);
                // On failure, a cancel returns TaskCancel. A source that vanished during the copy
                // is handled below, and any other failure returns SrcFileNotFound.
                if (!copyContext.Success)
                {
                    logs.Add("  Percent:" + vm.TotalPercent.ToString());
                    logs.Add(copyContext.ErrorMessage ?? "Copy file failed");
                    if (copyContext.Cancel) return WelbelorEnum.GetErrorCode(ErrCodes.TaskCancel, copyContext.ErrorMessage);
                    // The source is listed again to tell a file that vanished mid-copy from a real
                    // copy error.
                    retDks = mgr.ListDirectory(copyPath, mgr.IsLocal, logs);
                    if (retDks.Succeeded && (retDks.Datas == null || retDks.Datas.Count == 0))//不存在
                    {
                        logs.Add($"Copy failed, Check File:{dkName} not exist.");

                        // A vanished differencing disk has its partial target file deleted, and
                        // its ancestors are copied through CopyContinus. The loop then moves on
                        // instead of failing.
                        if (copyPath.ToLower().EndsWith(".avhdx") || copyPath.ToLower().EndsWith(".avhd"))
                        {
                            if (File.Exists(cfgDir + "\\" + dkName))
                                File.Delete(cfgDir + "\\" + dkName);
                            var eRet = CopyContinus(vm, item3, copyContext, copyPath, rmDisks, copyList, currentDisks, isIncreament);
                            if (eRet.Item1 != 0) return WelbelorEnum.GetErrorCode(eRet.Item1, $"[BakV5:{action}.ExportVirtual.] " + eRet.Item2);
                        }
                        continue;
                    }
                    if (retDks.Succeeded) logs.Add($"Copy failed,Check File:{dkName} does exist.");
                    else logs.Add($"Copy failed,Check File:{dkName} return error." + retDks.ErrorMessage);
                    // SrcFileNotFound is the code BackupFull checks before its single retry.
                    return WelbelorEnum.GetErrorCode(ErrCodes.SrcFileNotFound, $"[BakV5:{action}.ExportVirtual..] " + copyContext.ErrorMessage);
                }
                else
                {//防止修改 pc.txt
                    // The tree node's own path is recorded, so another node pointing at the same
                    // file is skipped at the top of the loop.
                    copyList.Add(dk.Path);
                    // After a differencing file is copied, its ancestors are copied through
                    // CopyContinus so the backup holds a complete chain.
                    if (copyPath.ToLower().EndsWith(".avhdx") || copyPath.ToLower().EndsWith(".avhd"))
                    {
                        var eRet = CopyContinus(vm, item3, copyContext, copyPath, rmDisks, copyList, currentDisks, isIncreament);
                        if (eRet.Item1 != 0) return WelbelorEnum.GetErrorCode(eRet.Item1, $"[BakV5:{action}..ExportVirtual]" + eRet.Item2);
                    }
                }
            }
           
            return new Tuple<int, string>(0, "backup disk success.");
        }
        /// <summary>
        /// Finds the parent, inside an earlier backup, for a differencing disk being converted. It
        /// reaches the backup store through a folder link and returns either the parent named in
        /// pc.txt or the newest file with the same base name. It returns "" when nothing matches.
        /// </summary>
        private string GetParentDisk(string fromPath,string dkName)
        {
            //找当前的差异磁盘 父盘
            if (string.IsNullOrEmpty(link))
            {
                // The link is built only on the first call in a run and is reused after that.
                link = System.Environment.SystemDirectory.Substring(0, 2) + "\\ProgramData\\DORTAVIK Cyber Backup\\bak";
                if (!Directory.Exists(link))
                    PSHelper.ExecuteCommandWithProcess(Context.Connect, @"MD -path """ + link + "\"");
                // For tape storage the path is bak\{VMId}_{iTaskID}, the same pattern
                // LoadIscsiTarget uses for its mount folder, so no link command is issued.
                if (Context.StoreType == StoreType.Tape)
                {
                    link += string.Format(@"\{0}_{1}", Context.VMId, Context.iTaskID);
                }
                else
                {
                    // Otherwise the link is named after the last segment of BackupPath, with
                    // quotes stripped, and points at the network form of BackupPath.
                    var lastDirName = (GetFileLastName(Context.BackupPath,false) ?? "").Replace("\"", "");
                    link += "\\" + lastDirName;
                    var netPath = (AddUncPrefix(pathHead, Context.BackupPath) ?? "").Replace("\"", "");
                    logs.Add(@"cmd.exe /c mklink /D """ + link + @""" """ + netPath + "\"");
                    // mklink /D runs inside cmd.exe because it is a cmd built-in command.
                    CreateLink(@"mklink /D """ + link + @""" """ + netPath + "\"");
                    logs.Add("Create lnk:" + link + " " + (Directory.Exists(link) ? "su" : "fa"));
                }
            }
            var dir = "";
            // Tape keeps disks directly under the link.
            if (Context.StoreType == StoreType.Tape)//tape: link = iscsimount/taskId
                dir = link + "\\Virtual Hard Disks";
            else
            {
                // Elsewhere the second-to-last subfolder of the link, in the order
                // Directory.GetDirectories returns them, is searched. This needs at least two
                // subfolders.
                string[] dirs = Directory.GetDirectories(link);//dirs has full path reslut
                dir = dirs[dirs.Length - 2];
                dir = dir + @"\Virtual Hard Disks";
            }

            //搜索文件目录
            string baseName = GetAVHDXBaseName(dkName,true).ToLower();
            // The base name is normalized to end in "x", so "...vhd" and "...vhdx" names compare
            // equal below.
            if (!baseName.EndsWith("x")) baseName = baseName + "x";
            // The folder's files whose base name (as given by GetAVHDXBaseName) matches are
            // collected with their UTC write times.
            string[] fs = Directory.GetFiles(dir);
            var sn = new List<PSFileInfo>();
            foreach (string a in fs)
            {
                var fName = a.Substring(a.LastIndexOf("\\") + 1);
                var nextName = GetAVHDXBaseName(fName, true);
                // A match is allowed either exactly or with "x" appended, so old .vhd/.avhd files
                // still match.
                if (nextName.ToLower() == baseName || nextName.ToLower() + "x" == baseName)
                {
                    var psFi = new PSFileInfo { Name = a, LastWriteTime = new FileInfo(a).LastWriteTimeUtc };
                    sn.Add(psFi);
                }
            }
            // pc.txt sits one level above the "Virtual Hard Disks" folder, at the root of that
            // backup.
            string bkPath = dir.Substring(0, dir.LastIndexOf(@"\"));
            string pcJsonPath = System.IO.Path.Combine(bkPath, "pc.txt");
            string pcJson = "";
            // pc.txt is read from the last line backward, so the most recent record for this base
            // name wins.
            if (File.Exists(pcJsonPath))//读取写入的 配置 而不是不断搜索
            {
                var lines = File.ReadAllLines(pcJsonPath).ToList();
                // Empty lines and lines whose child has another base name are skipped, so chains
                // with similar names do not mix.
                for (int i = lines.Count - 1; i >= 0; i--)
                {
                    if (string.IsNullOrEmpty(lines[i])) continue;
                    var pds = lines[i].Split(';');
                    if (GetAVHDXBaseName(pds[0],true).ToLower() != baseName)//拆分链 名字相近导致 优先搜索pc.txt
                        continue;
                    pcJson = System.IO.Path.Combine(dir, pds[0]);
                    // A third field of "1" marks a converted disk, whose file was saved as .vhdx.
                    // The name is rewritten to match.
                    if(pds.Length>=3 && pds[2]=="1")
                        pcJson = pcJson.Replace(".avhdx", ".vhdx").Replace(".avhd", ".vhdx");
                    break;
                }
            }
            // The newest same-named file is the default; a pc.txt entry that names another file
            // takes precedence.
            if (sn.Count > 0)
            {
                logs.Add("pcLast:" + pcJson);
                string fn = sn.OrderByDescending(o => o.LastWriteTime).ToList()[0].Name;
                logs.Add("fiLast:" + fn);
                // File names are compared case-insensitively, so a pc.txt entry equal to the
                // newest file returns that file.
                if (!string.IsNullOrEmpty(pcJson) && fn.ToLower() != pcJson.ToLower()) return pcJson;
                else return fn;
            }
            return "";
        }
        /// <summary>
        /// Runs one command line in cmd.exe through redirected standard input, followed by "exit",
        /// and returns the output lines.
        /// </summary>
        private static List<string> CreateLink(string cmd)
        {
            List<string> ret = new List<string>();
            string command = "cmd.exe";
            using (Process run = new Process())
            {
                run.StartInfo.FileName = command;
                run.StartInfo.CreateNoWindow = true;
                run.StartInfo.WindowStyle = ProcessWindowStyle.Minimized;
                run.StartInfo.RedirectStandardInput = true;
                run.StartInfo.RedirectStandardOutput = true;
                run.StartInfo.UseShellExecute = false;
                run.Start();
                // The command and "exit" are written before the input is closed, so cmd ends after
                // running it and reading the output to the end cannot block.
                run.StandardInput.WriteLine(cmd);
                run.StandardInput.WriteLine("exit");
                run.StandardInput.AutoFlush = true;
                run.StandardInput.Close();
                string info;
                while ((info = run.StandardOutput.ReadLine()) != null)
                {
                    ret.Add(info);
                }
                run.StandardOutput.Close();
                run.WaitForExit();
                run.Close();
            }
            return ret;
        }
        /// <summary>
        /// Converts a VHD, AVHD or fixed disk into a .vhdx file in the target folder. Differencing
        /// sources are linked to their parent in an earlier backup, and a converted child is
        /// recorded in pc.txt with flag 1. Any exception becomes copyContext.Success = false with a
        /// message.
        /// </summary>
        private void ConvertVhd2Vhdx(string fromPath, string cfgDir, string dkName, string copyPath, CopyContext copyContext)
        {
            try
            {
                copyContext.ErrorMessage = "";
                FileInfo fiSource = new FileInfo(fromPath);
                // The source size is set first so copy progress is measured against this file.
                copyContext.CurrentFileSize = fiSource.Length;
                logs.Add("cvt FileSize:" + fiSource.Length);
                // The converter gets the task context for its work; its progress events go to
                // VhdConverter_Percent.
                VhdConverter convert = new VhdConverter(Context, copyContext);
                convert.Percent += VhdConverter_Percent;
                // "\\?\UNC\host\share" loses its first 8 characters ("\\?\UNC\") and gets "\\" in
                // front, giving "\\host\share".
                if (cfgDir.StartsWith("\\\\?\\")) cfgDir = "\\\\" + cfgDir.Substring(8);
                var tp = fromPath;
                // Names not already ending in .vhdx or .avhdx get "x". Example: "a.vhd" becomes
                // "a.vhdx".
                var to = cfgDir + "\\" + dkName + (dkName.EndsWith(".vhdx") || dkName.EndsWith(".avhdx") ? "" : "x");
                string parentPath = "";
                // Only differencing sources look for a parent. An empty result converts the disk
                // without one.
                if (fromPath.EndsWith(".avhd") || fromPath.EndsWith(".avhdx"))
                {
                    parentPath = GetParentDisk(fromPath,dkName);
                }
                // Every output is a .vhdx file. Example: "b.avhd" becomes "b.avhdx" and then
                // "b.vhdx".
                to = to.Replace(".avhdx", ".vhdx");
                convert.ConvertWithProgress(tp, to, parentPath);

                // A share set up by the converter is removed once the conversion has ended.
                if (!string.IsNullOrEmpty(convert.ShareName))
                    WmiHelper.Instance.RemoveShareNetFolder(null, convert.ShareName);
                // pc.txt is written only for a successful differencing conversion.
                if (!string.IsNullOrEmpty(parentPath) && copyContext.Success)//叶子磁盘需要更改配置文件
                {
                    string jsonTmp = cfgDir.Substring(0, cfgDir.LastIndexOf("\\") + 1) + "pc.txt";
                    StreamWriter wjson = new StreamWriter(jsonTmp, true);
                    // The child name is written with the added "x" but before the .avhdx-to-.vhdx
                    // rename. The "1" flag tells GetParentDisk to apply that rename when it reads
                    // the line.
                    wjson.WriteLine($"{dkName + (dkName.EndsWith(".vhdx") || dkName.EndsWith(".avhdx") ? "" : "x")};{parentPath.Substring(parentPath.LastIndexOf("\\") + 1)};1");
                    wjson.Close();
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
        /// Converter progress handler. The sender carries an integer increment that is added to the
        /// VM's running total; -1 carries no progress and is ignored.
        /// </summary>
        private void VhdConverter_Percent(object sender, EventArgs e)
        {
            // The value is converted from the sender object and treated as an increment, not an
            // absolute percentage.
            int percent = Convert.ToInt32(sender);
            if (percent == -1) return;
            // The running total is kept on currentVM, because the event carries no VM.
            currentVM.TotalPercent += percent;
            OnOperationNotice("Backup", "downloadFile", "Copying file", currentVM.TotalPercent);
        }
        /// <summary>
        /// Copies the ancestors of currentDisk one level per call, recursing while the parent is
        /// itself a differencing file. Missing parents are skipped, already copied or already
        /// backed-up ones too. It returns (0, "pass") or (0, "success") when done, or an error
        /// tuple on copy failure or exception.
        /// </summary>
        private Tuple<int, string> CopyContinus(VmMachineInfo vm, List<DiskChain> item3,
            CopyContext copyContext, string currentDisk, string[] rmDisks, List<string> copyList
            , List<PSHardDiskDrive> currentDisks, bool isIncreament = false)
        {
            logs.Add("execute copy continues:" + currentDisk);
            // An empty start disk ends the walk at once.
            if (string.IsNullOrEmpty(currentDisk))
            {
                logs.Add("current disk is null");
                return new Tuple<int, string>(0, "pass");
            }
            try
            {

                string dkName = GetFileLastName(currentDisk,false);
                // Incremental runs stop at a child that the earlier backup already holds.
                if (isIncreament)
                {
                    if (CheckContains(rmDisks, dkName, currentDisks))
                    {
                        logs.Add("  exclude.:" + dkName);
                        return new Tuple<int, string>(0, "pass");
                    }
                }
                // The parent comes from the chain recorded at scan time, matched by
                // case-insensitive path.
                var pd = item3.Find(d => d.Path.ToLower() == currentDisk.ToLower());
                if (pd == null) { logs.Add("The disk not find in disk chain.:" + dkName); return new Tuple<int, string>(0, "pass"); };
                // A disk without a parent ends the walk; a differencing disk in that state only
                // gets a warning.
                if (string.IsNullOrEmpty(pd.ParentPath))
                {
                    logs.Add("parent path is empty..");
                    if (dkName.ToLower().EndsWith(".avhdx") || dkName.ToLower().EndsWith(".avhd"))
                    {
                        logs.Add("warning: the parent disk not found for snapdisk." + dkName);
                    }
                    return new Tuple<int, string>(0, "pass");
                };//不存在父盘 续集磁盘为空
                // copyPath now names the parent that may need copying.
                var copyPath = pd.ParentPath;
                logs.Add(" the parent exist for snapdisk. copy parent:" + copyPath);
                // An incremental run never copies a base disk again, nor a differencing parent
                // already in the backup.
                if (isIncreament)//增量备份检查 parent
                {
                    if (copyPath.ToLower().EndsWith(".vhdx") || copyPath.ToLower().EndsWith(".vhd"))
                    {
                        logs.Add("  increament:parent is base disk. ignore");
                        return new Tuple<int, string>(0, "pass");
                    }
                    string dkNameParent = copyPath.Substring(copyPath.LastIndexOf("\\") + 1);
                    // The parent's name is the text after its last backslash, checked against the
                    // earlier backup list.
                    if (CheckContains(rmDisks, dkNameParent, currentDisks))
                    {
                        logs.Add("  increament:parent inc disk already backup. ignore");

                        return new Tuple<int, string>(0, "pass");
                    }
                }
                // A parent already copied in this run ends the walk.
                if (copyList.Contains(copyPath))
                {
                    logs.Add(" File already copy..:" + copyPath);
                    return new Tuple<int, string>(0, "pass");
                }
                //mp 检查磁盘是否存在
                var retDks = mgr.ListDirectory(copyPath, mgr.IsLocal, logs);

                // A missing or unreadable parent is passed over: for a differencing parent the
                // walk goes one level higher, and at a base disk it stops.
                if (!retDks.Succeeded || (retDks.Succeeded && (retDks.Datas == null || retDks.Datas.Count == 0)))
                {//备份父盘
                    logs.Add("check parent disk not exist." + copyPath);
                    // Recursing with the missing parent as the start lets its own recorded parent
                    // be copied.
                    if (copyPath.ToLower().EndsWith(".avhdx") || copyPath.ToLower().EndsWith(".avhd"))
                    {
                        return CopyContinus(vm, item3, copyContext, copyPath, rmDisks, copyList, currentDisks, isIncreament);
                    }
                    return new Tuple<int, string>(0, "pass");//不存在基础磁盘不备份

                }
                dkName = GetFileLastName(copyPath, false);
                // Copying and conversion follow the same rules as ExportVirtualSystem: a root
                // share, local conversion for VHD/AVHD or fixed base, and plain copy otherwise.
                var shareDisk = GetSharePath(copyPath);
                string cfgDir = AddUncPrefix(pathHead, vm.FullExportPath + "\\Virtual Hard Disks");
                cfgDir = RemoveUNC(cfgDir);//备用 
                var fromPath = FormatPath(shareDisk.Item2.SharePath + "\\" + dkName);//因为share路径不是以.vhdx结尾因此需要 新建一个磁盘
                logs.Add("copy File: From=>" + fromPath + ", dest=>" + cfgDir + "\\" + dkName);
                copyContext.Logs.Clear();
                string vhdType = "";
                string baseDiskPath = copyPath;
                if (copyPath.EndsWith(".avhdx"))
                {
                    //get base path
                    var baseDiskName = GetAVHDXBaseName(copyPath);
                    baseDiskPath = copyPath.Substring(0, copyPath.LastIndexOf("\\") + 1) + baseDiskName;
                }
                if (baseDiskPath.EndsWith(".vhdx"))
                {
                    var diskRet = mgr.GetVhdInfo(baseDiskPath);
                    if (diskRet.Succeeded && diskRet.Data != null)
                        vhdType = diskRet.Data.VhdType.ToLower();
                }
                if (mgr.IsLocal && (fromPath.ToLower().EndsWith(".vhd") || fromPath.ToLower().EndsWith(".avhd") || vhdType == "fixed"))
                {
                    logs.Add("flow cvt.");
                    ConvertVhd2Vhdx(fromPath, cfgDir, dkName, copyPath, copyContext);
                    isConvertVHD = true;
                }
                else
                {
                    // The mode argument (3 incremental, 2 full) matches the one used in
                    // ExportVirtualSystem.
                    CopyFileV2(fromPath, cfgDir + "\\" + dkName, vm, copyContext, 0, isIncreament ? 3 : 2);
                    // Unlike ExportVirtualSystem, the parent written to pc.txt comes from a fresh
                    // GetVhdInfo on the copied file, with flag 0 for a plain copy.
                    var retPc = mgr.GetVhdInfo(copyPath);
                    if (retPc.Succeeded && retPc.Data != null && !string.IsNullOrEmpty(retPc.Data.ParentPath))
                    {
                        string jsonTmp = cfgDir.Substring(0, cfgDir.LastIndexOf("\\") + 1) + "pc.txt";
                        StreamWriter wjson = new StreamWriter(jsonTmp, true);
                        wjson.WriteLine($"{dkName};{retPc.Data.ParentPath.Substring(retPc.Data.ParentPath.LastIndexOf("\\") + 1)};0");
                        wjson.Close();
                    }
                }
                logs.AddRange(copyContext.Logs);
                // On failure, cancel returns TaskCancel and a vanished differencing file continues
                // one level up. Any other failure returns SrcFileNotFound with the last log line
                // attached.
                if (!copyContext.Success)
                {
                    logs.Add("  Percent:" + vm.TotalPercent.ToString());
                    logs.Add(copyContext.ErrorMessage ?? "Copy file failed");
                    if (copyContext.Cancel) return WelbelorEnum.GetErrorCode(ErrCodes.TaskCancel, copyContext.ErrorMessage);
                    // The source is listed again to see whether it vanished during the copy.
                    retDks = mgr.ListDirectory(copyPath, mgr.IsLocal, logs);
                    if (retDks.Succeeded && (retDks.Datas == null || retDks.Datas.Count == 0))//不存在
                    {
                        logs.Add($"Copy failed, Check File:{dkName} not exist.");
                        // A vanished differencing parent hands the walk to its own parent.
                        if (copyPath.ToLower().EndsWith(".avhdx") || copyPath.ToLower().EndsWith(".avhd"))
                        {
                            return CopyContinus(vm, item3, copyContext, copyPath, rmDisks, copyList, currentDisks, isIncreament);
                        }
                        return WelbelorEnum.GetErrorCode(ErrCodes.SrcFileNotFound, "[ExpV5:CopyContinues] " + copyContext.ErrorMessage + ";" + logs[logs.Count - 1]);
                    }
                    if (retDks.Succeeded) logs.Add($"Copy failed,Check File:{dkName} does exist.");
                    else logs.Add($"Copy failed,Check File:{dkName} return error." + retDks.ErrorMessage);
                    return WelbelorEnum.GetErrorCode(ErrCodes.SrcFileNotFound, $"[ExpV5:CopyContinues]" + copyContext.ErrorMessage + ";" + logs[logs.Count - 1]);
                }
                else
                {
                    // After a successful copy the start disk is recorded, and the walk goes on
                    // while the copied parent is a differencing file.
                    copyList.Add(currentDisk);
                    if (copyPath.ToLower().EndsWith(".avhdx") || copyPath.ToLower().EndsWith(".avhd"))
                    {
                        return CopyContinus(vm, item3, copyContext, copyPath, rmDisks, copyList, currentDisks, isIncreament);
                    }
                }
            }
            catch (Exception ex)
            {
                logs.Add("Execute copy continus Ex:" + ex.Message);
                return WelbelorEnum.GetErrorCode(ErrCodes.SrcFileNotFound, "[ExpV5:CopyContinues] Execute copy continus Ex:" + ex.Message);
            }
            return new Tuple<int, string>(0, "success");
        }

        #endregion
        /// <summary>
        ///list storage disk
        ///list restore dest host disk
        ///compare 
        /// </summary>
        /// <param name="virtualMachine"></param>
        /// <returns></returns>
        private Tuple<int, string, List<DiskChain>,List<PSHardDiskDrive>> CollectionDiskList(VmMachineInfo virtualMachine,bool isfull = false)
        {
            // Reads the VM's attached drives, builds the full disk chain, and fills
            // Context.DiskInfos with one entry per attached drive. It returns (code, message,
            // chain, drives).
            string cMsg = "";
            int retryCur = 0;
            int getDiskAgain = 0;
            List<PSHardDiskDrive> currentDiskInfos = null;
            List<DiskChain> item3 = null;
            string action = Context.IsFullbackup ? "Full" : "INC";
            //获取虚拟机磁盘数量
            while (true)
            {
                // An empty or failed drive list fails at once. Full runs also repeat removal while
                // any attached file is still differencing.
                while (true)
                {
                    // The last argument passes the full/incremental flag through to the drive
                    // lookup.
                    currentDiskInfos = mgr.GetVMHardDrive(virtualMachine.Name, virtualMachine.VmID, logs,isfull);
                    logs.Add(currentDiskInfos == null ? "null" : "not null");
                    if (currentDiskInfos == null || currentDiskInfos.Count == 0)
                    {
                        cMsg = $"[ExpV5:{action}.CollectionDisk] List vm disk info failed";
                        return new Tuple<int, string, List<DiskChain>,List<PSHardDiskDrive>>((int)ErrCodes.GetVMHardDiskFailed, cMsg,null,null);
                    }
                    //检查快照磁盘
                    if (!isfull) break;
                    
                    // Drives with an empty path, such as empty DVD slots, are ignored here.
                    bool isSSDisk = currentDiskInfos.Where(d => !string.IsNullOrEmpty(d.Path)).ToList().Exists(d => d.Path.ToLower().EndsWith(".avhdx") || d.Path.ToLower().EndsWith(".avhd"));
                    if (!isSSDisk) break;
                    getDiskAgain++;
                    // After 10 rounds the scan proceeds even if differencing files remain. Trace:
                    // the tenth round makes getDiskAgain 10 and breaks before another removal.
                    if (getDiskAgain >= 10) break;
                    // Each round removes prefixed checkpoints and waits 2 s before the drives are
                    // read again.
                    RemoveAutoSnapshot(virtualMachine);
                    Thread.Sleep(2000);
                }
                foreach (var currentDisk in currentDiskInfos)
                {
                    logs.Add(" ->"+currentDisk.Path);
                }
                logs.Add("collection disk.");
                // isInit lets GetVMDiskChain refetch the drive list once and skip unreadable disks
                // instead of failing.
                var retDiskChain = GetVMDiskChain(virtualMachine, currentDiskInfos,true);
                if (retDiskChain.Item1 == 0)
                {
                    item3 = retDiskChain.Item2;
                    logs.Add("vmdiskchain cnt:" + item3.Count);
                    try
                    {
                        foreach (var d in item3)
                            logs.Add(" ->" + d.Path);
                    }
                    catch { }
                    break;
                }
                else
                {
                    retryCur++;
                    // A failed chain build is retried up to 10 times one second apart, and the
                    // tenth failure returns its code. Each retry also reads the drives again.
                    if (retryCur >= 10)
                        return new Tuple<int, string, List<DiskChain>, List<PSHardDiskDrive>>((int)retDiskChain.Item1, $"[ExpV5:{action}.CollectionDisk] {retDiskChain.Item3}",null,null);
                    System.Threading.Thread.Sleep(1000);
                }
            }
            try
            {
                // If no chain file ends in the current disk or snapshot extension,
                // ResetDiskExtension is called so that those extensions match what was found.
                if (!item3.Exists(d => d.Path.ToLower().EndsWith(DiskExtension) || d.Path.ToLower().EndsWith(DiskSnapshotExtension)))
                    ResetDiskExtension();//获取磁盘文件后缀
                logs.Add("disks cnt:" + item3.Count);
                // Chain entries share a DiskIndex per attached drive, so grouping gives one group
                // per drive, with the attached file first (Sort 0) and its ancestors after it.
                List<IGrouping<int, DiskChain>> DiskInfos = item3.GroupBy(d => d.DiskIndex).ToList();
                Context.DiskInfos = new List<VmVHDisk>();
                foreach (var dks in DiskInfos)
                {
                    // The group's chain entries are tried in order until one path matches an
                    // attached drive, compared case-insensitively.
                    var dkg = dks.ToList();
                    logs.Add("dks count:" + dkg.Count);
                    PSHardDiskDrive obj = null;
                    // A group with no matching drive still produces an entry, with empty
                    // controller type and fallback numbers.
                    foreach (var dc in dkg)
                    {
                        obj = currentDiskInfos.Find(ds => (ds.Path??"").ToLower() == (dc.Path??"").ToLower());
                        if (obj != null)
                            break;
                    }
                    if (obj == null)
                        logs.Add("disk infos cannot found dks path." + dkg[0].Path);
                    // Without a matching drive, DiskIndex stands in for ControllerNumber and Sort
                    // for ControllerLocation. RealSize adds up the whole chain; for example a 1 GB
                    // child over a 10 GB base gives 11 GB.
                    VmVHDisk vmd = new VmVHDisk
                    {
                        ID = dkg[0].DiskIdentifier,
                        Path = dkg[0].Path,//多个差异磁盘 取序号最大的
                        ControllerType = obj!=null?obj.ControllerType:"",
                        ControllerNumber = obj!=null?obj.ControllerNumber:dkg[0].DiskIndex,
                        ControllerLocation = obj!=null?obj.ControllerLocation:dkg[0].Sort,
                        allocSize = dkg[0].Size,
                        RealSize = dkg.Sum(di => di.FileSize), Name = obj!=null?obj.Name:""
                    };
                    Context.DiskInfos.Add(vmd);
                }
                logs.Add(" collection current disk success.");
                // Item3 is the chain, used for parent lookups during the copy, and Item4 the raw
                // drive list.
                return new Tuple<int, string, List<DiskChain>, List<PSHardDiskDrive>>(0, "Scan disk info success.",item3, currentDiskInfos);
            }
            catch (Exception ex)
            {
                cMsg = $"[ExpV5:{action}.CollectionDisk]  collection current disk Ex:" + ex.Message;
                logs.Add(cMsg);
            }
            return new Tuple<int, string, List<DiskChain>, List<PSHardDiskDrive>>((int)ErrCodes.GetVMHardDiskFailed, cMsg, null,null);
        }

        /// <summary>
        /// Copies each checkpoint's files into the target's "Snapshots" folder. For incremental
        /// runs the previous folder is first renamed with the version chosen by BackupVmConfig. A
        /// VM without checkpoints gets an empty folder.
        /// </summary>
        private Tuple<int, string> BackupVmSnapshot(VmMachineInfo vm, string snapshotFileLocation, string cfgPath, CopyContext copyContext)
        {
            OnOperationNotice("Backup", "Export", "back snapshot", vm.TotalPercent);
            // The long-path prefix is stripped below before any folder operation.
            string snDir = AddUncPrefix(pathHead, vm.FullExportPath + "\\Snapshots");
            string action = Context.IsFullbackup ? "Ful" : "INC";
            //create dir
            try {
                snDir = RemoveUNC(snDir);
                // Keeping the earlier checkpoint files under Snapshots{version} relies on
                // BackupVmConfig having set version first in the same run.
                if (!Context.IsFullbackup && Directory.Exists(snDir)) //rename hisory backup
                {
                    Directory.Move(snDir, snDir + version.ToString());
                }
                 
                if (Context.CurrentTask.TaskStatus == (int)WELBELOR.HyperV.Common.BackupTaskState.Cancel)
                {
                    logs.Add("Task has been cancelled.");
                    return WelbelorEnum.GetErrorCode(ErrCodes.TaskCancel);
                }
                try
                {
                    // Anything still at the target path is deleted, so the copy starts from an
                    // empty folder; a failed delete is logged only.
                    if (Directory.Exists(snDir)) Directory.Delete(snDir, true);
                }
                catch (Exception ex)
                {
                    logs.Add($"[ExpV5:{action}] Remove history sn ex,{ex.Message}");
                }
                // A failed create returns CreateHardDirFailed before any copy.
                Tuple<int, string, string> createDirRet = DirHelper.CreateDirectory(snDir, logs);
                if (createDirRet.Item1 != 0) return WelbelorEnum.GetErrorCode(ErrCodes.CreateHardDirFailed, $"[ExpV5:{action}.BakVmSnapshot]Create ss directory: {snDir} failed:"+ createDirRet.Item2);
            }
            catch (Exception ex) { return WelbelorEnum.GetErrorCode(ErrCodes.CreateHardDirFailed, $"[ExpV5:{action}.BakVmSnapshot] Create ss directory: {snDir} Ex:{ex.Message}"); }
            //copy vhdx and vmsd file	
            var sn = mgr.GetVMSnapshotList(vm.Name,logs,vm.VmID);
            // No checkpoints means nothing to copy, and the result is still success.
            if (sn.Count == 0) return new Tuple<int, string>(0, "backup snapshot success.");
            else if (Context.CurrentTask.TaskStatus == (int)WELBELOR.HyperV.Common.BackupTaskState.Cancel)
            {
                logs.Add("Task has been cancelled.");
                return WelbelorEnum.GetErrorCode(ErrCodes.TaskCancel);
            }

            // The location prepared by InitShare is preferred; when it is empty, access is set up
            // again below.
            var snp = cfgPath;
            if (string.IsNullOrEmpty(cfgPath))
            {
                snp = snapshotFileLocation;
                if (!mgr.IsLocal)
                {
                    // The same admin-share-then-shared-folder order as in InitShare applies.
                    // Example: "E:\..." first tries "E$".
                    string netSharePath = snapshotFileLocation.Substring(0, 1) + "$";
                    bool c = mgr.ConnectNetShare(cnet, netSharePath, sharePaths, null, null,logs,true);
                    if (!c)
                    {
                        logs.Add("conn to ss cfg dir failed.");
                        //此方式映射不到 D$ 映射到D
                        var retCc = GetSharePath(snapshotFileLocation,false,false);
                        // If the folder cannot be shared either, ConnectAgentFailed is returned
                        // with the last log line.
                        if (retCc.Item1 != 0) return new Tuple<int, string>(
                           (int)ErrCodes.ConnectAgentFailed, logs[logs.Count - 1]);
                        netSharePath = retCc.Item2.ShareName;
                        snp = retCc.Item2.SharePath;

                    }
                    else
                    {
                        logs.Add("conn to ss dir OK.");
                        snp = FormatPath(mgr.GetFullNetSharePath(netSharePath) + @"\" + snapshotFileLocation.Substring(2));//首字母 替换为共享
                    }
                    logs.Add("sharePath:" + netSharePath);
                }
            }
            // Checkpoint files sit in the "Snapshots" subfolder and start with the snapshot ID.
            string dir = snp + "\\Snapshots";
            foreach (SnapshotInfo item in sn)
            {
                // Each checkpoint's files are matched by "{SnapshotID}.*"; the first failing copy
                // ends the method.
                CopyFiles(dir,snDir, vm, copyContext, true, item.SnapshotID + ".*", false);//use backup tool,not fsutil
                if (!copyContext.Success)
                {
                    logs.AddRange(copyContext.Logs);
                    logs.Add(copyContext.ErrorMessage ?? "Copy file failed");
                    if (copyContext.Cancel) return WelbelorEnum.GetErrorCode(ErrCodes.TaskCancel, copyContext.ErrorMessage);
                    return WelbelorEnum.GetErrorCode(ErrCodes.SrcFileNotFound, $"[ExpV5:{action}.BakVmSnapshot] backup vm snapshot." + copyContext.ErrorMessage);
                }
            }
            return new Tuple<int, string>(0, "backup snapshot success.");
        }
        /// <summary>
        /// Copies the VM's config files into the target's "Virtual Machines" folder. Incremental
        /// runs first rename the previous folder with the next free number, which sets version.
        /// Full runs empty any existing folder. Source access is repaired through a share connect
        /// if the first listing fails.
        /// </summary>
        private Tuple<int, string> BackupVmConfig(VmMachineInfo vm, string configurationLocation, string cfgPath, CopyContext copyContext)
        {
            OnOperationNotice("Backup", "Export", "back config", vm.TotalPercent);
            logs.Add("bak cfg");
            string action = Context.IsFullbackup ? "Ful" : "INC";
            // AddUncPrefix builds the path, and RemoveUNC strips the long-path prefix again right
            // below.
            string cfgDir = AddUncPrefix(pathHead, vm.FullExportPath + "\\Virtual Machines");
            //create dir
            try {
                logs.Add("create cfg dir in destinaton storage");
                cfgDir = RemoveUNC(cfgDir);//2019 似乎 系统不支持\\?\格式路径
                // Only incremental runs keep history; the existing folder is renamed rather than
                // overwritten.
                if(!Context.IsFullbackup && Directory.Exists(cfgDir)) //rename hisory backup
                {
                    // Picks the smallest i from 1 to 999 with no "Virtual Machines{i}" folder.
                    // Example: if "...1" exists and "...2" does not, version becomes 2. If all
                    // exist, version keeps its current value.
                    for (var i = 1; i < 1000; i++)
                    {
                        if (!Directory.Exists($"{vm.FullExportPath}\\{"Virtual Machines"}{i}"))
                        {
                            version = i;
                            break;
                        }
                    }
                    // A failed rename is rethrown with its own message and caught below as
                    // CreateHardDirFailed.
                    try { Directory.Move(cfgDir, cfgDir + version.ToString()); }
                    catch (Exception ex) { throw new Exception("move cfg dir ex:"+ex.Message); }
                }
                if (Context.CurrentTask.TaskStatus == (int)WELBELOR.HyperV.Common.BackupTaskState.Cancel)
                {
                    logs.Add("Task has been cancelled.");
                    return WelbelorEnum.GetErrorCode(ErrCodes.TaskCancel);
                }
                // Files and subfolders are deleted one by one rather than the folder as a whole;
                // errors are logged and the create below still runs.
                if(Directory.Exists(cfgDir))
                {try {            
                        //清除 cfgDir cfg.txt 和 bakcup 目录 即remove指定权限的文件目录，不然 删除.txt出现权限报错
                        string[] files = Directory.GetFiles(cfgDir);
                        foreach (var f in files)    File.Delete(f);
                        var dirs = Directory.GetDirectories(cfgDir);
                        foreach (var d in dirs) Directory.Delete(d,true);
                    }catch(Exception ex){ logs.Add($"[{action}] Clear history cfg file ex:" + ex.Message); }
                }
                 // A fresh or emptied folder is guaranteed before copying.
                 Tuple<int, string, string> createDirRet = DirHelper.CreateDirectory(cfgDir, logs);
                if (createDirRet.Item1 != 0) return WelbelorEnum.GetErrorCode(ErrCodes.CreateHardDirFailed, $"[ExpV5:{action}.BakVmConfig] Create config directory: {cfgDir} failed:" + createDirRet.Item2);
            }
            catch (Exception ex) { return WelbelorEnum.GetErrorCode(ErrCodes.CreateHardDirFailed, $"[ExpV5:{action}.BakVmConfig]Create config directory: {cfgDir} Ex:{ex.Message}"); }

            if (Context.CurrentTask.TaskStatus == (int)WELBELOR.HyperV.Common.BackupTaskState.Cancel)
            {
                logs.Add("Task has been cancelled.");
                return WelbelorEnum.GetErrorCode(ErrCodes.TaskCancel);
            }

            logs.Add("begin cp f");
            //copy cfg
            var cfg = cfgPath;
            // Config files are read from the "Virtual Machines" folder under the prepared
            // location.
            string cfgActPath = cfg + @"\Virtual Machines";
            // The listing only probes access; on failure a share connect is tried before the copy.
            try {
                var csd = Directory.GetFiles(cfgActPath);
                logs.Add("verify s s.");
            }
            catch(Exception ex) {
                logs.Add("verify s f." + ex.Message);
                // The UNC host is removed to get the share-relative part. Example: "\\host\C$\VMs"
                // becomes "host\C$\VMs" and then "C$\VMs", which is passed to ConnectNetShare.
                if(cfgPath.StartsWith("\\\\"))
                {
                    var cfgActName = cfgPath.Substring(2);
                    if (cfgActName.StartsWith("?")) cfgActName = cfgActName.Substring(2);
                    if (cfgActName.ToLower().StartsWith("unc")) cfgActName = cfgActName.Substring(3);
                    cfgActName = cfgActName.Substring(cfgActName.Split('\\')[0].Length + 1);
                    logs.Add("  " + cfgActName);
                    mgr.ConnectNetShare(cnet, cfgActName, sharePaths, null, null,logs,true);
                }

            }
            // Only files starting with the VM ID are copied, so other VMs' configs in the same
            // folder are left out.
            CopyFiles(cfgActPath, cfgDir, vm, copyContext, true, vm.VmID + ".*",false);
            logs.AddRange(copyContext.Logs);
            try
            {
                // If the copy left a subfolder named after the VM ID in the target, it is deleted;
                // a failed delete is only logged.
                if (Directory.Exists(cfgDir + "\\" + vm.VmID))
                    Directory.Delete(cfgDir + "\\" + vm.VmID, true);
            }
            catch(Exception ex)
            {
                logs.Add("Remove VMID directory failed:"+ex.Message);
            }
            // The copy result is checked after that cleanup, so the subfolder is removed even when
            // the copy failed.
            if (!copyContext.Success)
            {
                logs.Add(copyContext.ErrorMessage ?? "Copy file failed");
                if (copyContext.Cancel) return WelbelorEnum.GetErrorCode(ErrCodes.TaskCancel, copyContext.ErrorMessage);
                return WelbelorEnum.GetErrorCode(ErrCodes.SrcFileNotFound, $"[ExpV5:{action}.BakVmConfig] backup vm cfg;" + copyContext.ErrorMessage);
            }
            else
                return new Tuple<int, string>(0, "backup cfg success.");
        }
      
        /// <summary>
        /// Writes the names of the files now in the target's "Virtual Hard Disks" folder to
        /// {VmID}.txt. Full runs overwrite the file, incremental runs append. It returns "" on
        /// success, or a message.
        /// </summary>
        private string WriteDiskInfo(VmMachineInfo vm,bool isAppend)
        {
            //创建目录
            try
            {
                string tmpJson = Local_Data_Dir;
                if (!Directory.Exists(tmpJson))
                    Directory.CreateDirectory(tmpJson);
                // {VmID}.txt is the list that CheckContains and StatBackupFileSize use in the next
                // incremental run.
                string tmpJsonFile = tmpJson + "\\" + vm.VmID + ".txt";

                string srcPath = AddUncPrefix(pathHead, vm.FullExportPath + "\\Virtual Hard Disks");
                // Long-path form is used only for paths over 248 characters when supported.
                if (srcPath.Length > 248 && IsSupportLongPath)//开启windows长路径支持
                {
                    srcPath = GetLongPath(srcPath, IsSupportLongPath, false);
                }
                logs.Add("list dir " + srcPath);
                // The local-listing flag is forced to true because the target is the mounted LUN
                // on this machine.
                var vhdsStore = mgr.ListDirectory(srcPath, true,logs);
                logs.Add(" ->" + (vhdsStore.Succeeded ? "success" : "failed:" + vhdsStore.ErrorMessage));
                if (!vhdsStore.Succeeded)
                    return "check harddisk dir failed:" + vhdsStore.ErrorMessage;
                // isAppend decides between overwriting (full) and appending (incremental).
                StreamWriter fileMp = new StreamWriter(tmpJsonFile, isAppend);
                foreach (var file in vhdsStore.Datas)
                {
                    fileMp.WriteLine(file.Name);
                }
                fileMp.Close();
            }
            catch (Exception ex)
            {
                var msg = "Write disk list info to local file ex:" + ex.Message + ".";
                logs.Add(msg);
                return msg;
            }
            return "";
        }

        /// <summary>
        /// Saves the disk chain as JSON in {VmID}_cur.txt and a fresh disk tree as JSON in
        /// {VmID}_tree.txt, returning that tree. The next incremental run compares its tree against
        /// _tree.txt.
        /// </summary>
        private Tuple<int, string, List<DiskTree>> WriteCurrentDiskInfo(VmMachineInfo vm, List<PSHardDiskDrive> diskInfos, List<DiskChain> diskChains = null)
        {
            logs.Add("begin record current disk chain");
            string tmpJson = Local_Data_Dir;
            if (!Directory.Exists(tmpJson))
                Directory.CreateDirectory(tmpJson);
            string action = Context.IsFullbackup ? "Full" : "INC";
            //mp内容
            if (diskChains == null)
            {
                // With no chain given, it is built from the drive list. A failure returns
                // WriteVMTreeFailed with the chain error.
                var cDiskInfos = GetVMDiskChain(vm, diskInfos);
                if (cDiskInfos.Item1 != 0) return new Tuple<int, string, List<DiskTree>>(
                  (int)ErrCodes.WriteVMTreeFailed, $"[ExpV5:{action}.WriteCurrentDisk] write VM current disk info failed." + cDiskInfos.Item3, null);
                else diskChains = cDiskInfos.Item2;
            }
            // _cur.txt is overwritten each time and holds only the latest chain.
            string tmpJsonFile = tmpJson + "\\" + vm.VmID + "_cur.txt";
            try
            {
                StreamWriter fileMp = new StreamWriter(tmpJsonFile, false);
                // The whole chain is serialized on one line.
                fileMp.WriteLine(JsonConvert.SerializeObject(diskChains));
                fileMp.Close();
                logs.Add(" record current disk success.");
            }
            catch (Exception ex)
            {
                logs.Add(" record current disk failed:"+ex.Message);
                return new Tuple<int, string, List<DiskTree>>((int)ErrCodes.WriteVMTreeFailed, $"[ExpV5:{action}.WriteCurrentDisk] Record VM current disk failed:{ex.Message}", null);
            }
            logs.Add(" record current disk tree success.");
            //diskinfo
            var cutJson = tmpJson + "\\" + vm.VmID + "_tree.txt";
            try
            {
                // The tree is computed again from the given drives instead of reusing the
                // caller's, so it reflects the post-checkpoint state.
                var retDtree = GetDiskTree(vm, diskInfos);
                if(retDtree.Item1!=0) return new Tuple<int, string, List<DiskTree>>((int)ErrCodes.WriteVMTreeFailed, retDtree.Item2, null);
                logs.Add("w to f");
                StreamWriter fileMp = new StreamWriter(cutJson, false);
                fileMp.WriteLine(JsonConvert.SerializeObject(retDtree.Item3));
                fileMp.Close();
                logs.Add(" record current disk tree success.");
                return new Tuple<int, string, List<DiskTree>>(0, "", retDtree.Item3);
            }
            catch (Exception ex)
            {
                logs.Add(" record current disk tree Ex:" + ex.Message);
                return new Tuple<int, string, List<DiskTree>>((int)ErrCodes.WriteVMTreeFailed, $"[ExpV5:{action}.WriteCurrentDisk] Record VM current disk tree Ex:{ex.Message}", null);
            }
        }

        /// <summary>
        /// Builds a flat list of chain entries: one Sort-0 entry per attached drive, followed by
        /// each ancestor with rising Sort and the same DiskIndex. It returns (0, list, "") or an
        /// error code and message.
        /// </summary>
        private Tuple<int, List<DiskChain>, string> GetVMDiskChain(VmMachineInfo vm, List<PSHardDiskDrive> diskInfos,bool isInit =false)
        {
            List<DiskChain> result = new List<DiskChain>();
            String ex = "";
            bool hadReget = false;
            while (true)
            {
                // An empty drive list is fetched here. A VM with no drives counts as failure.
                if (diskInfos == null || diskInfos.Count == 0)
                {
                    diskInfos = mgr.GetVMHardDrive(vm.Name, vm.VmID, logs);
                    logs.Add("get hard disk complete." + (diskInfos == null ? 0 : diskInfos.Count));
                    if (diskInfos == null || diskInfos.Count == 0)
                    {//虚拟机 没有磁盘也能 获取成功
                        return new Tuple<int, List<DiskChain>, string>((int)ErrCodes.GetVMHardDiskFailed, null, "[GetVMDiskChain] List vm disk failed");
                    }
                }
                logs.Add("fetch disk..");
                int diskIndex = -1;
                bool regetDisks = false;
                // DiskIndex counts only drives that produced an entry, so skipped drives leave no
                // gaps.
                foreach (var dk in diskInfos)
                {
                    // Drives without a file path produce no chain entry.
                    if (string.IsNullOrEmpty(dk.Path)) continue;
                    int retry = 0;
                    PSVhdFilecs vhd = null;
                    // VHD info is retried up to 10 times one second apart. A network drive may
                    // only become readable once mapped.
                    while (true)
                    {
                        logs.Add("fetch disk :"+dk.Path);
                        var ve = mgr.GetVhdInfo(dk.Path);
                        if (ve.Succeeded && ve.Data != null)
                        {
                            //当未映射网络盘 网络盘不存在会获取失败，映射网络盘后会获取成功
                            vhd = ve.Data;
                            break;
                        }
                        retry++;
                        // After the tenth miss, a normal call returns FileNotFound; an init call
                        // leaves the loop with vhd still null.
                        if (retry >= 10)
                        {
                            ex = ve.Succeeded ? "[GetVMDiskChain] get vhd:file can not found:" + dk.Path : $"[GetVMDiskChain] get vhd:{ve.ErrorMessage ?? "失败"}";
                            logs.Add(ex);
                            // The message in ex is kept, but the init call continues with the
                            // handling below.
                            if (isInit) { break; }
                            else return new Tuple<int, List<DiskChain>, string>((int)ErrCodes.FileNotFound, null, (ex));
                        }
                        Thread.Sleep(1000); 
                    }
                    // The first unreadable disk in init mode clears the results and refetches the
                    // whole drive list once; after that, unreadable disks are just skipped.
                    if (isInit && vhd==null)
                    {
                        // hadReget allows only one refetch per call, so the outer loop cannot
                        // repeat forever.
                        if (!hadReget) {
                            diskInfos = null;
                            hadReget = true;
                            result.Clear();
                            logs.Add("get vhd failed=>reget.");
                            regetDisks = true;
                            break;
                        }
                        logs.Add("get vhd failed.");
                        continue;
                    }
                    // Example: drive b.avhdx over a.vhdx gives (b, Sort 0, Index 0), and
                    // GetParentDisk adds (a, Sort 1, Index 0).
                    diskIndex++; 
                    int sort = 0;
                    // Size and identifier come from the VHD info of the attached file itself.
                    result.Add(new DiskChain
                    {
                        Path = dk.Path,
                        ParentPath = vhd.ParentPath,
                        Sort = sort,
                        DiskIndex = diskIndex, DiskIdentifier = vhd.DiskIdentifier, FileSize = vhd.FileSize, Size = vhd.Size
                    });
                    logs.Add("get parent");
                    logs.Add("get parent for disk:" + vhd.Path);
                    // Ancestors are appended recursively with the last entry's DiskIndex. Any
                    // error fails the chain with GetVMHardDiskParentFailed.
                    var retP = GetParentDisk(vhd.ParentPath, result, sort + 1);
                    if (!string.IsNullOrEmpty(retP))
                    {
                        ex = "[GetVMDiskChain] get p disk failed. d='" + vhd.ParentPath + "', Error=" + retP;
                        logs.Add(ex);
                        return new Tuple<int, List<DiskChain>, string>((int)ErrCodes.GetVMHardDiskParentFailed,null, ex);
                    }
                }
                // A refetch restarts the loop with the new drive list and an empty result.
                if (regetDisks) continue;
                break;
            }
            logs.Add(" list current disk success.");
            return new Tuple<int, List<DiskChain>, string>(0, result, "");
        }
        /// <summary>
        /// Builds the disk tree. Without checkpoints it is one level-0 node per drive. With
        /// checkpoints, the oldest checkpoint's disks are the roots, GetChildDisk adds descendants
        /// level by level, and attached files are hung under their parents. It returns (code,
        /// message, tree).
        /// </summary>
        private Tuple<int, string, List<DiskTree>> GetDiskTree(VmMachineInfo vm, List<PSHardDiskDrive> diskInfos, List<SnapshotInfo> snapshots = null)
        {
            List<DiskTree> diskTrees = new List<DiskTree>();
            int tryTime = 0;
            int snRetry = 0;
            List<PSnapshotDisk> snapshotDisks = null;
            List<SnapshotInfo> snapshotSort = null;

            string action = Context.IsFullbackup ? "Full" : "INC";
            logs.Add($"[ExpV5:{action}.GetDiskTree] search vm all disk struct.");
            string ex = "";
            while (true)
            {
                // The checkpoint list is loaded when none is given or after a retry cleared it.
                if (snapshots == null || snapshots.Count == 0)
                {
                    logs.Add("snap.cnt:0");
                    snapshots = mgr.GetVMSnapshotList(vm.Name,logs, vm.VmID);
                    // No checkpoints: every drive becomes a separate level-0 node sized by its
                    // file size.
                    if (snapshots == null || snapshots.Count == 0)
                    {
                        //纯磁盘链路
                        logs.Add("ss cnt is 0");
                        if (diskInfos == null) {
                            logs.Add("disk info is nll");
                            diskInfos = new List<PSHardDiskDrive>(); }
                        int disRetry = 0, tryDiskAgain = 0;
                        // An empty drive list returns an empty tree as success.
                        while (true)
                        {
                            if (diskInfos.Count == 0)
                            {
                                logs.Add("diskInfos.cnt:0");
                                return new Tuple<int, string, List<DiskTree>>(0, "", new List<DiskTree>());//没有磁盘；如果是增量则有新产生的磁盘
                            }
                            bool regetDisks = false;
                            foreach (var d in diskInfos)
                            {
                                // Drives without a path are skipped.
                                if (string.IsNullOrEmpty(d.Path)) { logs.Add("path is null"); continue; }
                                PSResult<PSVhdFilecs> diskRet = null;
                                disRetry = 0;
                                // Each drive's VHD info is retried up to 10 times, 500 ms apart.
                                while (true)
                                {
                                    diskRet = mgr.GetVhdInfo(d.Path);
                                    if (diskRet == null) logs.Add("get vhd f, ret is null");
                                    if (diskRet.Data != null) break;
                                    disRetry++;
                                    ex = $"[ExpV5:{action}.GetDiskTree] Get Vhd info failed:{d.Path},retry:{disRetry}";
                                    logs.Add(ex);
                                    // After 10 misses the drive list is read again and the flat
                                    // tree rebuilt from scratch. The tenth rebuild returns
                                    // FileNotFound. A full backup needs every file, or a forgotten
                                    // differencing disk would be left out.
                                    if (disRetry >= 10)//全量备份 必须是全的磁盘文件（比如配置中不包含磁盘链时），不然遗忘的差异盘就备份不到
                                    {
                                        tryDiskAgain++;
                                        if (tryDiskAgain >= 10)
                                            return new Tuple<int, string, List<DiskTree>>((int)ErrCodes.FileNotFound, ex, new List<DiskTree>());
                                        //重新获取 磁盘列表
                                        logs.Add($"reget disk info.retry:{tryDiskAgain}");
                                        disRetry = 0;
                                        // The list is refilled in place, so later code in this
                                        // method sees the refreshed drives.
                                        diskInfos.Clear();
                                        var cDiskT = mgr.GetVMHardDrive(vm.Name, vm.VmID, logs, false);
                                        logs.Add($"reget cnt:{cDiskT.Count}");
                                        if(cDiskT.Count>0)
                                            logs.Add(" diskname:" + cDiskT[0].Path);
                                        diskInfos.AddRange(cDiskT);
                                        diskTrees.Clear();
                                        regetDisks = true;
                                        break;
                                    }
                                    Thread.Sleep(500);
                                }
                                if (regetDisks) break;
                                // A query that reports failure still skips the drive even if data
                                // came back.
                                if (!diskRet.Succeeded) continue;
                                logs.Add("get disk name");
                                // Flat nodes carry an empty snapshot ID and no parent.
                                DiskTree dut = new DiskTree
                                {
                                    Level = 0,
                                    SnapshotId = Guid.Empty.ToString(),
                                    SnapshotName = "",
                                    SnapshotTime = DateTime.Now,
                                    ParentPath = "", ParentDiskName = "",
                                    Path = d.Path, DiskName = GetFileLastName(d.Path,false),
                                    ChildDisks = new List<string>(),
                                    ChildPaths = new List<string>(),
                                    Length = diskRet.Data.FileSize
                                };
                                diskTrees.Add(dut);
                            }
                            if (regetDisks) continue;
                            break;
                        }
                        return new Tuple<int, string, List<DiskTree>>(0, "", diskTrees);
                    }
                }
                // Oldest first, so the first checkpoint is the root of the checkpoint tree.
                snapshotSort = snapshots.OrderBy(s => s.CreationTime).ToList();//最前或者最后的快照可能存在已经删除的文件
                snRetry = 0;
                // The oldest checkpoint's disks are queried up to 11 times per round (snRetry 0 to
                // 10), 500 ms apart. An exhausted round clears the checkpoint list and restarts
                // the outer loop. The fifth exhausted round returns GetVMHardDiskFailed.
                while (true)
                {
                    if (snapshotSort.Count == 0)
                    {
                        logs.Add("ss list is null");
                        break;
                    }
                    //这里不消除 快照对于磁盘的操作，因为 在循环中 快照对应的磁盘可能不存在了
                    snapshotDisks = mgr.GetSnapshotDisk(vm, snapshotSort[0].SnapshotID,logs);
                    // A non-empty disk list ends the retry loop; the outer loop then ends on the
                    // same test.
                    if (snapshotDisks != null && snapshotDisks.Count > 0) break;
                    logs.Add($"[ExpV5:{action}.DiskTree]get ss disk failed:retry:{snRetry}");
                    // The checkpoint list may name a checkpoint whose disk files are not created
                    // yet, so an empty result is retried rather than taken as final.
                    if (snRetry >= 10)//会获取到空的ss 磁盘链，可能因为 GetVMSnapshotList 获取到的 镜像对应的 磁盘文件尚未创建
                    { //ss 获取失败有两种情况  1磁盘文件不存在  2 服务器忙
                        tryTime++;
                        // Up to five rounds are allowed; rounds one to four restart with a fresh
                        // checkpoint list.
                        if (tryTime >= 5)
                        {
                            return new Tuple<int, string, List<DiskTree>>((int)ErrCodes.GetVMHardDiskFailed, $"[ExpV5:{action}.GetDiskTree] List disk info of snapshot failed", new List<DiskTree>());
                        }
                        snRetry = 0;
                        // Clearing the list makes the outer loop reload checkpoints, which may
                        // also reveal that none remain.
                        snapshots.Clear();
                        snapshotDisks?.Clear();
                        Thread.Sleep(500);
                        break;
                    }
                    Thread.Sleep(500); snRetry++;
                }

                // The outer loop ends only once the oldest checkpoint's disks are known.
                if (snapshotDisks != null && snapshotDisks.Count > 0) break;
            }

            //根据 顺序 构建依赖
            List<DiskTree> trees = new List<DiskTree>();
            // Each disk of the oldest checkpoint becomes a level-0 root; trees keeps just these
            // roots as the first parent level for GetChildDisk.
            foreach (var snapshotDisk in snapshotDisks)
            {
                if (string.IsNullOrEmpty(snapshotDisk.Path)) continue;
                logs.Add("18");
                logs.Add("188");
                // Root nodes carry the oldest checkpoint's ID, name and time.
                DiskTree di = new DiskTree()
                {
                    Level = 0,
                    SnapshotId = snapshotSort[0].SnapshotID,
                    SnapshotName = snapshotSort[0].Name,
                    SnapshotTime = snapshotSort[0].CreationTime,
                    ParentPath = "",
                    ParentDiskName = "",
                    Path = snapshotDisk.Path,
                    DiskName = GetFileLastName(snapshotDisk.Path, false),
                    ChildDisks = new List<string>(),
                    ChildPaths = new List<string>()
                };
                logs.Add("187:" + snapshotDisk.Path);
                // Lengths come from the file listing; an empty listing leaves the length at its
                // default and is logged.
                var dksRet = mgr.ListDirectory(snapshotDisk.Path, mgr.IsLocal, logs);
                if (dksRet.Succeeded && dksRet.Datas != null)
                {
                    if (dksRet.Datas.Count > 0)
                        di.Length = dksRet.Datas[0].Length;
                    else
                        logs.Add("get disk size failed,list disk return 0, " + snapshotDisk.Path);
                }
                // Each root goes into both the full tree and the first parent level.
                diskTrees.Add(di);
                trees.Add(di);
                logs.Add("19");
            }
            logs.Add("get child disk...");
            try
            {
                // Exceptions during the recursive child walk become GetVMHardDiskFailed with an
                // empty tree.
                GetChildDisk(vm, diskTrees, trees, snapshotSort[0]);
            }
            catch (Exception sex)
            {
                var ssx = $"[ExpV5:{action}.GetDiskTree1] get snapshot child disk ex:{sex.Message}";
                logs.Add(ssx);
                return new Tuple<int, string, List<DiskTree>>((int)ErrCodes.GetVMHardDiskFailed, ssx, new List<DiskTree>());
            }
            logs.Add("get child disk complete...");
            logs.Add("add current diak..." + (diskInfos == null ? "null" : diskInfos.Count.ToString()));
            //扫描最后的磁盘差异磁盘
            foreach (var sd in diskInfos)
            {
                // Drives without a path are skipped.
                if (string.IsNullOrEmpty(sd.Path)) { logs.Add("sd.path is null."); continue; }
                // Attached files already placed through a checkpoint are left as they are; only
                // newer files are added.
                var diskTree = diskTrees.Find(tr => tr.Path == sd.Path);
                if (diskTree != null)
                {
                    logs.Add("trees contains:" + sd.Path);
                    continue;
                }
                var diskRet = mgr.GetVhdInfo(sd.Path);
                //1n13m0003cg_2.avhdx 当suite重置打后获取到的 parentpath为3cg_2.avhdx
                if (!diskRet.Succeeded || (diskRet.Succeeded && diskRet.Data == null))
                {
                    logs.Add("get vhd failed:" + sd.Path);
                    if (diskRet.Succeeded) logs.Add("disk file not exist." + sd.Path);
                    continue;
                }
                if (!string.IsNullOrEmpty(diskRet.Data.ParentPath)) logs.Add("p:" + diskRet.Data.ParentPath); else logs.Add("p is null");
                // The parent is matched by exact path first, then case-insensitively, since
                // Hyper-V may report the path with different casing.
                var pdt = diskTrees.Find(tr => tr.Path == diskRet.Data.ParentPath);
                if (pdt == null)
                {
                    // Null parent paths are compared as empty strings.
                    pdt = diskTrees.Find(tr => tr.Path.ToLower() == (diskRet.Data.ParentPath ?? "").ToLower());
                    if (pdt != null)
                        logs.Add("trees uppercase and lowercase not equils");
                }
                //first disk is base disk//解决重置到最开始是 avhdx 没有父盘出错问题
                if (pdt != null || (pdt == null && (sd.Path.ToLower().EndsWith(".vhdx") || sd.Path.ToLower().EndsWith(".vhd"))))
                {
                    // A file with a known parent gets that parent's level plus one. A base disk
                    // without one becomes a level-0 root, which covers a VM reverted to its first
                    // state.
                    DiskTree dut = new DiskTree
                    {
                        Level = pdt == null ? 0 : pdt.Level + 1,
                        SnapshotId = Guid.Empty.ToString(),
                        SnapshotName = "",
                        SnapshotTime = DateTime.Now,
                        ParentPath = pdt == null ? "" : pdt.Path,
                        ParentDiskName = pdt == null ? "" : pdt.DiskName,
                        Path = sd.Path,
                        DiskName = GetFileLastName(sd.Path, false),
                        ChildDisks = new List<string>(),
                        ChildPaths = new List<string>(),
                        Length = diskRet.Data.FileSize
                    };

                    // Both child lists of the parent are updated, so removal code can walk from a
                    // checkpoint disk to its children.
                    if (pdt != null) { pdt.ChildDisks.Add(dut.DiskName); pdt.ChildPaths.Add(sd.Path); }
                    diskTrees.Add(dut);
                }else
                {
                    // A differencing file whose parent is not in the tree is logged and left out.
                    logs.Add("disk parent not found in trees." + diskRet.Data.ParentPath); 
                }
            }
            foreach (var t in diskTrees)
            {
                logs.Add(" dt==>" + t.DiskName);
            }
            return new Tuple<int, string, List<DiskTree>>(0, "", diskTrees);
        }
        /// <summary>
        /// Walks the checkpoint tree depth first. For each child checkpoint of ss, its disks become
        /// nodes hung under the matching disk of the previous level, and the recursion moves on
        /// with those nodes.
        /// </summary>
        private void GetChildDisk(VmMachineInfo vm, List<DiskTree> trees, List<DiskTree> ssTrees, SnapshotInfo ss)
        {
            // A checkpoint without children ends this branch.
            List<PSSnapShot> ssChild = mgr.GetChildSnapshots(ss.SnapshotID,logs);
            if (ssChild == null || ssChild.Count == 0) return;
            foreach (var s in ssChild)
            {
                // A checkpoint without disks is skipped, and its own children are not visited
                // either.
                List<PSnapshotDisk> sDisks = mgr.GetSnapshotDisk(vm, s.Id.ToString(),logs);//没有子镜像 返回0 空的ss文件可包含于其他非空的ss里面
                // An empty checkpoint may be contained in another non-empty one.
                if (sDisks == null || sDisks.Count == 0) continue;
                List<DiskTree> dks = new List<DiskTree>();
                foreach (var ssd in sDisks)//一个镜像中包含多个磁盘
                {//保证 parent唯一path
                    if (string.IsNullOrEmpty(ssd.Path)) continue;
                    DiskTree dut = new DiskTree()
                    {
                        Level = 0,
                        SnapshotId = s.Id.ToString(),
                        SnapshotName = s.Name,
                        SnapshotTime = s.CreationTime,
                        ParentPath = "",
                        ParentDiskName = "",
                        Path = ssd.Path,
                        DiskName = GetFileLastName(ssd.Path,false),
                        ChildDisks = new List<string>(),
                        ChildPaths = new List<string>()
                    };

                    // Every node is added to the full tree, even if no parent is found for it.
                    trees.Add(dut);

                    DiskTree findDiskTree = null;
                    var retVd = mgr.GetVhdInfo(ssd.Path);
                    if (retVd.Succeeded && retVd.Data != null)
                    {
                        // The parent is first looked up by the exact parent path reported in the
                        // VHD info, among the previous level only.
                        var lastLevelDisk = ssTrees.Find(ps => ps.Path == retVd.Data.ParentPath);
                        if (lastLevelDisk != null)
                            findDiskTree = lastLevelDisk;
                    }//获取不到可能是 ss 对应磁盘映射 和普通的磁盘映射不同，获取不到时采用相同的名称被替换的那部分时间戳来处理
                    // Failing that, the previous-level disk with the same GetAVHDXBaseName result
                    // is used, which covers checkpoint disks whose reported path differs from the
                    // drive's path.
                    if (findDiskTree == null)
                    {
                        // The fallback compares base names with GetAVHDXBaseName on both paths.
                        var lastLevelDisk = ssTrees.Find(ps => GetAVHDXBaseName(ps.Path) == GetAVHDXBaseName(ssd.Path));
                        if (lastLevelDisk != null)
                            findDiskTree = lastLevelDisk;
                    }
                    // A found parent links both ways and sets Level to the parent's plus one;
                    // otherwise the node stays a level-0 root.
                    if (findDiskTree != null)
                    {
                        findDiskTree.ChildDisks.Add(dut.DiskName);
                        findDiskTree.ChildPaths.Add(dut.Path);
                        dut.ParentPath = findDiskTree.Path;
                        dut.ParentDiskName = findDiskTree.DiskName;
                        dut.Level = findDiskTree.Level + 1;
                    }

                    var retVhd = mgr.ListDirectory(ssd.Path,mgr.IsLocal,logs);
                    if (retVhd.Succeeded && retVhd.Datas != null)
                    {
                        if (retVhd.Datas.Count > 0)
                            dut.Length = retVhd.Datas[0].Length;
                    }
                    dks.Add(dut);
                }
                // Only this checkpoint's nodes are the parent level for its children; the child
                // checkpoint is passed with just its ID.
                GetChildDisk(vm, trees, dks, new SnapshotInfo { SnapshotID = s.Id.ToString() });
            }
        }
        /// <summary>
        /// Compares the tree saved by the previous run (_tree.txt) with the current tree. For each
        /// old disk no longer present it returns a "disk,parent" pair of file names.
        /// RemoveAutoSnapshot writes these pairs into the merge record.
        /// </summary>
        private PSResult<string> CompareDiskToGetMergeInfo(VmMachineInfo vm, List<DiskTree> diskTrees)
        {
            logs.Add("compare disk list.");
            string tmpJson = Local_Data_Dir;
            if (!Directory.Exists(tmpJson))
                Directory.CreateDirectory(tmpJson);
            PSResult<string> ret = new PSResult<string>();
            try
            {
                //顺序遍历差异磁盘 转换为从属关系和备份磁盘 对比 只需判断 存在性
                logs.Add("list current disk.. vmid:" + vm.VmID);

                //读取vmid_tree保存的最后一次磁盘链说明
                string tmpFilePath = tmpJson + "\\" + vm.VmID + "_tree.txt";
                // No saved tree, such as before the first full backup, gives success with no
                // pairs.
                if (!File.Exists(tmpFilePath))
                {
                    ret.Succeeded = true;
                    return ret;
                }
                var json = File.ReadAllText(tmpFilePath);
                // An empty or null saved tree also gives success with no pairs.
                var fulTrees = JsonConvert.DeserializeObject<List<DiskTree>>(json);
                if (fulTrees == null || fulTrees.Count == 0)
                {
                    ret.Succeeded = true;
                    return ret;
                }

                logs.Add(" list current disk success.");
                //比较两者的区别，消除用户 删除的磁盘链
                var sortDisk = fulTrees.OrderByDescending(d => d.Level).ToList();
                // Old nodes are visited deepest level first, so children come before their parents
                // in the output.
                foreach (var old in sortDisk)
                {
                    //new差异盘中不存在
                    var newk = diskTrees.Find(d => d.Path.ToLower() == old.Path.ToLower());
                    // Paths are compared case-insensitively; disks still present produce no pair.
                    if (newk != null) continue;
                    //复制 备份磁盘名，父盘名
                    ret.Datas.Add(GetFileLastName(old.Path,false) + "," + GetFileLastName(old.ParentPath,false));
                    logs.Add("  ->mg:" + ret.Datas[ret.Datas.Count - 1]);
                }
                ret.Succeeded = true;
            }
            catch (Exception ex)
            {
                logs.Add("[ExpV5:CompareDisk] compare disk Ex:" + ex.Message);
                ret.ErrorMessage = logs[logs.Count - 1];
                ret.ErrorCode = (int)ErrCodes.WriteFullDiskInfoFailed;
            }
            return ret;
        }
        /// <summary>
        /// Appends the ancestors of a disk to the chain recursively, each with the next Sort and
        /// the DiskIndex of the last entry. It returns "" at the base disk, or an error text.
        /// </summary>
        private string GetParentDisk(string path, List<DiskChain> disks, int sort)
        {
            // An empty parent path means the caller's disk is a base disk, so there is nothing to
            // add.
            if (string.IsNullOrEmpty(path)) return "";
            var diskInfo = mgr.GetVhdInfo(path);
            if (!diskInfo.Succeeded) return diskInfo.ErrorMessage;
            if (diskInfo.Data == null) return "磁盘链路上找不到磁盘文件:" + path;
            // The list must already hold the child's entry, because the DiskIndex is copied from
            // the last element.
            disks.Add(new DiskChain { Path = path, ParentPath = diskInfo.Data.ParentPath, Sort = sort, DiskIndex = disks[disks.Count - 1].DiskIndex, Size = diskInfo.Data.Size, FileSize = diskInfo.Data.FileSize, DiskIdentifier=diskInfo.Data.DiskIdentifier });
            // Recursion stops at the first disk without a parent.
            if (string.IsNullOrEmpty(diskInfo.Data.ParentPath)) return "";//到base disk 停止
            return GetParentDisk(diskInfo.Data.ParentPath, disks, sort + 1);
        }
        //一定会有 一个新的 ss，供增量备份使用
        private SnapshotStruct CreateBackupSnapshot(VmMachineInfo virtualMachine)
        {
            // Takes the backup checkpoint that later incremental runs build on and renames it with
            // this tool's prefix. It then records the post-checkpoint drives and disk names and
            // returns them with the sorted checkpoint list. It is reported as failed through
            // ErrorCode when taking, renaming or listing fails.
            SnapshotStruct ret = new SnapshotStruct();
            logs.Add(" create ss.");
            // INC2FULL runs are labelled "INC" in messages even though they are full backups.
            string action = Context.IsFullbackup && !Context.IsINC2FULL ? "Full" : "INC";
            //7.拍摄快照SCA-20636.同时记录快照的dsk信息，精确计算差异
            int retryCount = 0;
            // Starts as a failure tuple, so the loop must succeed at least once.
            var retCS = new Tuple<int, string,PSSnapShot>(-1, "",null);
            // At most 10 rounds, one second apart. Each round tries once normally and, if that
            // fails, once more after switching the checkpoint type to Standard.
            while (true && retryCount < 10)
            {
                // Automatic checkpoints are turned off before each attempt; the result is not
                // checked.
                DisableAutoCheckpoint(virtualMachine.Name, virtualMachine.VmID);
                // Taking a checkpoint can fail while checkpoints are disabled by an offline
                // backup.
                retCS = CreateSnapshotPS(virtualMachine,false);//这个操作会被 离线备份 执行期间 禁用ss，导致失败。
                if (retCS.Item1 != 0 || retCS.Item3==null)
                {
                    // The second attempt runs only if the type switch reported success.
                    bool ok1 = EnableCheckpoint(virtualMachine.Name, virtualMachine.VmID);
                    if (ok1)
                    {
                        retCS = CreateSnapshotPS(virtualMachine, false);//再次尝试
                        if (retCS.Item1 == 0 && retCS.Item3 != null) break;
                    }
                }
                if (retCS.Item1 == 0 && retCS.Item3 != null) break;

                retryCount++;
                // The tenth failed round returns CreateSnapshotFailed with the last error.
                if (retryCount >= 10)
                {
                    ret.ErrorCode = (int)ErrCodes.CreateSnapshotFailed;
                    ret.ErrorMessage = $"[ExpV5:{action}.CreateBackupSnapshot] Create Snapshot failed:" + retCS.Item2;
                    logs.Add(ret.ErrorMessage);
                    return ret;
                }
                logs.Add($"create ss failed. retry:{retryCount+1},Error:{retCS.Item2 ?? ""}");
                Thread.Sleep(1000);
            }

            virtualMachine.TotalPercent += 1;
            OnOperationNotice("Backup", "CreateSnapshot", "Create snapshot", virtualMachine.TotalPercent);
            // A repeated guard; after the loop the checkpoint is normally present.
            if (retCS.Item1 != 0 || retCS.Item3 == null)
            {
                ret.ErrorMessage = $"[ExpV5:{action}.CreateBackupSnapshot]Create Snapshot failed:" + retCS.Item2;
                ret.ErrorCode = (int)ErrCodes.CreateSnapshotFailed;
                logs.Add(ret.ErrorMessage);
                return ret;
            }
            // The drive list is read after a 2 s pause, so it shows the new differencing files the
            // checkpoint created.
            Thread.Sleep(2000);//等待2s创建ss后，platform告知路径
            logs.Add("reget vm disk after create ss.");
            // These drives are the snapshot-time disk set returned to callers.
            var currentDiskInfos = mgr.GetVMHardDrive(virtualMachine.Name, virtualMachine.VmID, logs,false);
            if (currentDiskInfos == null || currentDiskInfos.Count == 0)
            {
                ret.ErrorMessage = $"[ExpV5:{action}.CreateBackupSnapshot] get vm current disk list failed.";
                ret.ErrorCode = (int)ErrCodes.GetVMHardDiskFailed;
                logs.Add(ret.ErrorMessage);
                return ret;
            }

            virtualMachine.TotalPercent += 1;
            OnOperationNotice("Backup", "CreateSnapshot", "Renameing snapshot", virtualMachine.TotalPercent);
            //测试低配置 windows2008 在create后 或者 Rename后 暂停1s。可规避改名失败问题
            int retryRn = 0, rnMaxrRy = 10;
            // The rename retries up to 10 times, 20 s apart. If the last try finds the original
            // name missing from the checkpoint list, the limit is raised once to 20 after a
            // further 20 s wait.
            bool isRSuccess = false;
            // The new name is the prefix plus the part of the original name from " - (" onward.
            // Example: "VM1 - (x)" becomes SnapshotAddtionalName followed by " - (x)".
            // RemoveAutoSnapshot recognizes its own checkpoints by this prefix.
            string snName = SnapshotAddtionalName + retCS.Item3.Name.Substring(retCS.Item3.Name.IndexOf(" - ("));
            // Trace: attempt 9 fails with the name not listed, so the limit becomes 20 and
            // attempts 10 to 19 follow. A failure at 19 returns RenameSnapshotFailed.
            for (; retryRn < rnMaxrRy; retryRn++)
            {
                var retRn = mgr.RenameSnapshot(virtualMachine.VmID, retCS.Item3.Name, snName,logs);
                isRSuccess = retRn.Item1;

                if (isRSuccess)
                {
                    // When the rename needed retries, the drives are read again so they match the
                    // current state.
                    if (retryRn > 0)
                    {
                        currentDiskInfos = mgr.GetVMHardDrive(virtualMachine.Name, virtualMachine.VmID, logs,false);
                        if (currentDiskInfos == null || currentDiskInfos.Count == 0)
                        {
                            ret.ErrorMessage = $"[ExpV5:{action}.CreateBackupSnapshot] After rename ss name.List vm hard disk failed..";
                            ret.ErrorCode = (int)ErrCodes.GetVMHardDiskFailed;
                            logs.Add(ret.ErrorMessage);
                            return ret;
                        }
                    }
                    break;
                }
                else
                {//当提示文件已经存在时 需要查看 mp文件中快照名称
                    // Only the last allowed attempt looks at the checkpoint list to decide between
                    // a longer wait and giving up.
                    if (retryRn >= rnMaxrRy - 1)
                    {
                        var snList = mgr.GetVMSnapshotList(virtualMachine.Name, logs, virtualMachine.VmID);
                        if (snList != null)
                        {
                            // Names are compared case-insensitively with the name the checkpoint
                            // had at creation.
                            var fs = snList.Find(sn => sn.Name.ToLower() == retCS.Item3.Name.ToLower());
                            foreach (var s in snList)
                                logs.Add(s.Name);
                            if (fs == null)
                            {
                                logs.Add("rename ss failed. Can not found the ss in vm snaplist. ");
                                // The limit can be raised only from 10, so it happens at most
                                // once.
                                if (rnMaxrRy == 10)
                                {
                                    rnMaxrRy = 20; //10+10=20 retry
                                    Thread.Sleep(20000);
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
                        // Reached when the original name is listed but cannot be renamed, when the
                        // list is null, or after the extended attempts run out.
                        ret.ErrorCode = (int)ErrCodes.RenameSnapshotFailed;
                        ret.ErrorMessage = $"[ExpV5:{action}.CreateBackupSnapshot] Rename snapshot failed:" + retRn.Item2;
                        logs.Add(ret.ErrorMessage);
                        return ret;
                    }
                    logs.Add($"Rename ss failed. retry:{retryRn + 2}");
                    // The log shows the next attempt number counted from 1.
                    Thread.Sleep(20000);
                }
            }
            // Callers use these drives as the disk set frozen by the checkpoint.
            ret.DiskInfos = currentDiskInfos;//修改磁盘目录信息

            virtualMachine.TotalPercent += 1;
            OnOperationNotice("Backup", "CreateSnapshot", "getvmSS", virtualMachine.TotalPercent);
            //如果 存在 文件名一致 但是 sn.xml 不存在，不是说不存在快照，而是虚拟机镜像获取报错，或者 虚拟机还不知道重命名的 切换时
            logs.Add("  get vm snapshot list.");
            // A null list fails with GetVMSNListFailed; an empty list only means the new
            // checkpoint is not listed yet.
            var snapshotsRetry = mgr.GetVMSnapshotList(virtualMachine.Name,logs,virtualMachine.VmID);
            if (snapshotsRetry == null)
            {
                ret.ErrorMessage = $"[ExpV5:{action}.CreateBackupSnapshot] Get vm snapshot failed: "+ logs[logs.Count - 1];
                ret.ErrorCode = (int)ErrCodes.GetVMSNListFailed;
                logs.Add(ret.ErrorMessage);
                return ret;
            }
            // The new checkpoint is found by ID, since its name has just changed.
            var lastSnapshot = snapshotsRetry.Find(s => s.SnapshotID.ToLower() == retCS.Item3.Id.ToString().ToLower());
            logs.Add(" last ss:" + retCS.Item3.Id.ToString() + ", name=" + snName);
            // If it is not listed yet, a minimal record with the new name and ID is used.
            if (lastSnapshot == null)
            {
                logs.Add(" last ss not found.");
                lastSnapshot = new SnapshotInfo() { Name = snName, SnapshotID = retCS.Item3.Id.ToString() };
            }
 
            // Stored so the failure cleanup can remove the checkpoint by name.
            newstSnap = lastSnapshot;
            logs.Add("  get vhd file name.");
            // Only drives with a file path are recorded, as full paths and as names from
            // GetFileLastName.
            lastSnapshot.VhdFiles = currentDiskInfos.Where(di => !string.IsNullOrEmpty(di.Path)).Select(d => d.Path).ToList();
            lastSnapshot.VhdFileNames = currentDiskInfos.Where(di => !string.IsNullOrEmpty(di.Path)).Select(d => GetFileLastName(d.Path,false)).ToList();
            logs.Add("  record disk mp");
            // Appends "SnapshotID|names" to {VmID}_map.txt.
            WriteSnapshotVhdMapping(virtualMachine, lastSnapshot);

            ret.LastSnapshot = lastSnapshot;
            virtualMachine.TotalPercent += 1;
            // Newest first, the reverse of the order used elsewhere in this class.
            ret.Snapshots = snapshotsRetry.OrderByDescending(s => s.CreationTime).ToList();
            ret.Success = true;
            return ret;
        }
        /// <summary>
        /// Runs an incremental backup. It mounts the LUN and reads the earlier config, scans disks
        /// without removing checkpoints, sizes only new disks, then copies config, checkpoint files
        /// and changed disks after taking a new backup checkpoint. It writes the merge record and
        /// removes older prefixed checkpoints, records the new state, and can merge into the base.
        /// </summary>
        public Tuple<int, string> BackupIncreament(VmMachineInfo virtualMachine)
        {
            // As in BackupFull, only the success path sets this flag; the finally block reads it.
            bool ret = false;
            try
            {
                logs.Add("begin exec increament backup v5. VMID:" + virtualMachine.VmID + ", VMName:" + virtualMachine.Name);
                //获取路径 获取配置
                logs.Add("1:export cfg..");
                currentVM = virtualMachine;
                // Mounting first gives the folder from which the previous cfg.txt is read.
                var token = GetExportPath(virtualMachine,"INCR");//获取 路径后解挂载
                if (token.Item1 != 0) return token;
                // The previous config supplies UserSNDisks and MergeVHD. Without one, a default
                // with MergeVHD false is used.
                bakConfig = CMMUtils.GetVmConfig(mountPoint);
                if (bakConfig == null) bakConfig = new BackupVmConfig() { MergeVHD = false };
                if (Context.CurrentTask.TaskStatus == (int)WELBELOR.HyperV.Common.BackupTaskState.Cancel)
                {
                    logs.Add("Task has been cancelled.");
                    return WelbelorEnum.GetErrorCode(ErrCodes.TaskCancel);
                }

                // Unlike BackupFull, the VM is looked up once with no retry.
                var psVm = mgr.GetVM(virtualMachine.VmID,true,logs,false);
                virtualMachine.TotalPercent = 6;
                OnOperationNotice("Backup", "Export", "check disk", virtualMachine.TotalPercent);
                // isfull false: checkpoints are left in place, because the new disks since the
                // last backup sit on them.
                var diskInfos = CollectionDiskList(virtualMachine,false);
                logs.Add(diskInfos.Item2);
                if (diskInfos.Item1 != 0) return new Tuple<int, string>(diskInfos.Item1, diskInfos.Item2);
                try
                {
                    // An exception from this check fails the run with WriteCfgFailed.
                    CheckUninstallDisk(diskInfos.Item4, bakConfig, mountPoint);
                }
                catch(Exception ex)
                {
                    logs.Add("check uninstall disk ex:"+ex.Message);
                    return WelbelorEnum.GetErrorCode(ErrCodes.WriteCfgFailed, "[ExpV5:INC] "+logs[logs.Count-1]);
                }
                virtualMachine.TotalPercent = 7;
                if (Context.CurrentTask.TaskStatus == (int)WELBELOR.HyperV.Common.BackupTaskState.Cancel)
                {
                    logs.Add("Task has been cancelled.");
                    return WelbelorEnum.GetErrorCode(ErrCodes.TaskCancel);
                }
                OnOperationNotice("Backup", "Export", "check disk", virtualMachine.TotalPercent);
                // The tree built here is compared with _tree.txt and later drives the copy.
                var tree = GetDiskTree(virtualMachine, diskInfos.Item4);
                if (tree.Item1 != 0) return new Tuple<int, string>(tree.Item1, tree.Item2);
                if (Context.CurrentTask.TaskStatus == (int)WELBELOR.HyperV.Common.BackupTaskState.Cancel)
                {
                    logs.Add("Task has been cancelled.");
                    return WelbelorEnum.GetErrorCode(ErrCodes.TaskCancel);
                }
                //get total diskinfo size
                StatBackupFileSize(virtualMachine, diskInfos.Item3, tree.Item3, diskInfos.Item4);

                //4:share 路径
                var esh = InitShare(virtualMachine, psVm);
                // Sizes of new disks were added by StatBackupFileSize; InitShare adds config and
                // checkpoint files on top.
                if (esh.Item1 != 0) return new Tuple<int, string>(esh.Item1, esh.Item4);
                double freeSpace = Context.DiskSpace;
                // The same margin test as in BackupFull, against the reduced incremental total.
                if (Context.DiskSpace > 0 && freeSpace > 0 && freeSpace - 222298112 < Context.TotalSize)
                    return WelbelorEnum.GetErrorCode(ErrCodes.StoreSpaceNotEnough, $"[ExpV5:INC] backup inc failed.disk space not enough.need{Context.TotalSize},free:{freeSpace}");//目标磁盘 预留 200MB

                virtualMachine.TotalPercent = 8;
                OnOperationNotice("Backup", "Export", "init netshare", virtualMachine.TotalPercent);
                //5:计算差异磁盘(与上次备份比较)
                var mergeList = CompareDiskToGetMergeInfo(virtualMachine, tree.Item3);
                // Disks removed since the last run are found before any new checkpoint changes the
                // tree.
                if (Context.CurrentTask.TaskStatus == (int)WELBELOR.HyperV.Common.BackupTaskState.Cancel)
                {
                    logs.Add("Task has been cancelled.");
                    return WelbelorEnum.GetErrorCode(ErrCodes.TaskCancel);
                }
                // One copy context is shared by all copy steps, as in BackupFull.
                CopyContext copyContext = new CopyContext
                {
                    TotalSize = Context.TotalSize,
                    CopyPercent = 84,
                    Success = true,
                    CurrentTask = Context.CurrentTask,
                    SupportLongPath = IsSupportLongPath
                };
                //6:备份配置
                var retCfg = BackupVmConfig(virtualMachine, psVm.ConfigurationLocation, esh.Item2, copyContext);
                // BackupVmConfig picks version here; BackupVmSnapshot, RecordConfig and
                // MergeToBase reuse it.
                logs.Add(retCfg.Item2);
                if (retCfg.Item1 != 0) return retCfg;

                if (Context.CurrentTask.TaskStatus == (int)WELBELOR.HyperV.Common.BackupTaskState.Cancel)
                {
                    logs.Add("Task has been cancelled.");
                    return WelbelorEnum.GetErrorCode(ErrCodes.TaskCancel);
                }
                // The earlier Snapshots folder is renamed with the same version before copying.
                var retSN = BackupVmSnapshot(virtualMachine, psVm.SnapshotFileLocation, esh.Item3, copyContext);
                logs.Add(retSN.Item2);
                if (retSN.Item1 != 0) return retSN;
                if (Context.CurrentTask.TaskStatus == (int)WELBELOR.HyperV.Common.BackupTaskState.Cancel)
                {
                    logs.Add("Task has been cancelled.");
                    return WelbelorEnum.GetErrorCode(ErrCodes.TaskCancel);
                }
                //7:create ss
                var snaps = CreateBackupSnapshot(virtualMachine);
                // The new checkpoint must exist before copying, so the copied differencing files
                // stop changing.
                if (!snaps.Success) return new Tuple<int, string>(snaps.ErrorCode, snaps.ErrorMessage);

                OnOperationNotice("Backup", "Export", "Exporting..", virtualMachine.TotalPercent);
                if (Context.CurrentTask.TaskStatus == (int)WELBELOR.HyperV.Common.BackupTaskState.Cancel)
                {
                    logs.Add("Task has been cancelled.");
                    return WelbelorEnum.GetErrorCode(ErrCodes.TaskCancel);
                }
                //8:cp 备份磁盘
                var ret1 = ExportVirtualSystem(virtualMachine, diskInfos.Item3, copyContext, snaps.DiskInfos, tree.Item3, true);
                // isIncreament true makes the export skip disks listed in {VmID}.txt and never
                // copy base disks again.
                if (ret1.Item1 != 0) return ret1;
                if (Context.CurrentTask.TaskStatus == (int)WELBELOR.HyperV.Common.BackupTaskState.Cancel)
                {
                    logs.Add("Task has been cancelled.");
                    return WelbelorEnum.GetErrorCode(ErrCodes.TaskCancel);
                }

                copyContext = null;
                GC.Collect();
                logs.Add("record inc disk.");
                // Appends this run's target disk names to {VmID}.txt, so the next run skips them
                // too.
                var backDk = WriteDiskInfo(virtualMachine,true);
                if (!string.IsNullOrEmpty(backDk)) return WelbelorEnum.GetErrorCode(ErrCodes.RecordVHDFailed, backDk);

                // remove true keeps the previous cfg.txt as cfg{version}.txt before writing the
                // new one, which still has the pre-removal tree.
                var metaR = RecordConfig(virtualMachine,psVm,diskInfos.Item3,tree.Item3, null, "INCR",true);
                if (metaR != 0) return WelbelorEnum.GetErrorCode(metaR, $"[ExpV5:BakINC] record cfg meta data failed.");

                //删除快照链上自动创建的快照
                logs.Add("remove ss.");
                // Removes every prefixed checkpoint except the new one and writes the incNNN.txt
                // and merge.txt records. Item2 is the chain read afterwards.
                var prepare = RemoveAutoSnapshot(virtualMachine, snaps.LastSnapshot, mergeList.Datas, snaps.DiskInfos, tree.Item3);
                if (prepare.Item1 != 0) return WelbelorEnum.GetErrorCode(prepare.Item1, prepare.Item3);

                //record current disk infos and tree
                var wCurrentDisks = WriteCurrentDiskInfo(virtualMachine, snaps.DiskInfos, prepare.Item2);
                // If the chain read inside the removal returned null, WriteCurrentDiskInfo builds
                // the chain itself.
                if (wCurrentDisks.Item1 != 0) return WelbelorEnum.GetErrorCode(wCurrentDisks.Item1, wCurrentDisks.Item2);
                virtualMachine.TotalPercent += 1;
                OnOperationNotice("Backup", "Export", "commit cfg", virtualMachine.TotalPercent);
                // Writes cfg.txt again with the tree from after the removal; this call's result is
                // not checked.
                RecordConfig(virtualMachine, psVm, diskInfos.Item3, wCurrentDisks.Item3, null, "INCR");

                // When the earlier config asks for it, the new increment is merged into the base
                // using the run's version.
                if (bakConfig.MergeVHD) CMMUtils.MergeToBase(mountPoint, version,Context.Connect, logs);
                logs.Add("backup complete.");
                ret = true;
                OnOperationNotice("Backup", "backupFinish", "Backup complee, the file stor path is:" + Context.BackupPath, 99);
                return new Tuple<int, string>(0, "increament backup sucess.");

            }
            catch (Exception ex)
            {
                string p = "[ExpV5:BakINC.Catch] increament backup failed:" + ex.Message;
                logs.Add(p);
                return WelbelorEnum.GetErrorCode(ErrCodes.IncrementSnapshotFailed, p);
            }
            finally
            {
                try
                {
                    // Cleanup follows BackupFull, except that mapped drives are unmapped before
                    // shares are disconnected.
                    if (!string.IsNullOrEmpty(mountPoint) && Directory.Exists(mountPoint))
                    {
                        UnloadIscsiTarget(mountPoint);
                        Directory.Delete(mountPoint);
                        IscsiCache.RemoveCache(iscsiDesc.ServerIP, Convert.ToInt32(iscsiDesc.ServerPort),iscsiDesc.TargetIQN);
                    }
                    //卸载 挂在的iscsi
                    if (!ret) //还原配置 ，没有备份成功
                    {
                        //删除 指定目录
                        ClearBackup(virtualMachine);
                        //删除 备份过程中产生的ss
                        if (newstSnap != null) RemoveSnapshots(virtualMachine.VmID, new string[] { newstSnap.Name }, logs);
                    }
                    // Removes the directory link made by GetParentDisk, if one exists.
                    if (!string.IsNullOrEmpty(link) && Directory.Exists(link))
                        Directory.Delete(link);
                    // Drives first, then shares, here.
                    UnmappingDrive();
                    DisconnectShare();
                }
                catch (Exception ex)
                {
                    logs.Add("clear error:" + ex.Message);
                }

                // Unlike BackupFull, the buffer is also cleared, so a reused instance does not
                // copy these lines again.
                Context.Logs.AddRange(logs);
                logs.Clear();
            }
        }

        /// <summary>
        /// Adds to Context.TotalSize the length of each tree disk that the next export will copy.
        /// Disks listed in {VmID}.txt are not counted, except base disks whose file is missing from
        /// the mounted target.
        /// </summary>
        private void StatBackupFileSize(VmMachineInfo vm, List<DiskChain> disks, List<DiskTree> diskTrees,List<PSHardDiskDrive> currentDisks)
        {
            // With no record file the list stays empty, and every disk is counted.
            string[] rmDisks = new string[] { };
            string rmFilePath = Local_Data_Dir;
            if (!Directory.Exists(rmFilePath))
                Directory.CreateDirectory(rmFilePath);
            rmFilePath += "\\" + vm.VmID + ".txt";
            if (File.Exists(rmFilePath))
            {
                rmDisks = File.ReadAllLines(rmFilePath);
            }

            // Names are compared in lower case on both sides.
            var rmDisksLower = rmDisks.Select(d => d.ToLower()).ToList();
            foreach (var dk in diskTrees)
            {
                string dkName = GetFileLastName(dk.Path,false).ToLower();
                // Both the exact name and the name with "x" added are checked. Example: "a.vhd"
                // matches a recorded "a.vhdx".
                if (rmDisksLower.Contains(dkName) || rmDisksLower.Contains(dkName + "x"))
                {
                    bool retry = true;
                    // Base disks stay counted when a current drive has the same GetAVHDXBaseName
                    // result and the file is missing from the mounted "Virtual Hard Disks" folder,
                    // matching the rule in CheckContains.
                    if (dkName.EndsWith(".vhdx") || dkName.EndsWith(".vhd"))
                    {
                        var pretryChk = GetAVHDXBaseName(dkName).ToLower();
                        foreach (var dd in currentDisks)
                            if (GetAVHDXBaseName(dd.Path).ToLower() ==pretryChk)
                            {
                                if (!File.Exists(mountPoint + @"\Virtual Hard Disks\" + dkName))
                                {
                                    retry = false;
                                    break;
                                }
                            }
                    }
                    if (retry) { continue; }
                }
                // Lengths add to any total already in the context.
                Context.TotalSize += dk.Length;
            }
        }
        //删除目录中指定的文件
        private void ClearBackup(VmMachineInfo virtualMachine)
        {
            // Deletes the whole export folder after a failed run. Errors are logged and never
            // thrown.
            try
            {
                string backupPath = virtualMachine.FullExportPath;
                if (string.IsNullOrEmpty(backupPath)) return;
                // A trailing slash or backslash is trimmed first.
                if (backupPath.EndsWith("\\") || backupPath.EndsWith("/"))
                    backupPath = backupPath.Substring(0, backupPath.Length - 1);
                // The recursive delete removes everything under the folder.
                if (Directory.Exists(backupPath))
                    Directory.Delete(backupPath, true);
            }
            catch (Exception ex)
            {
                logs.Add(" clearup failed:" + ex.Message);
            }
        }
        /// <summary>
        /// Appends one line "SnapshotID|name1,name2" to {VmID}_map.txt; the return value is always
        /// empty.
        /// </summary>
        private string WriteSnapshotVhdMapping(VmMachineInfo vm, SnapshotInfo ss)
        {
            //写入相关的 增量信息
            string tmpJson = Local_Data_Dir;
            if (!Directory.Exists(tmpJson))
                Directory.CreateDirectory(tmpJson);
            // The file is opened for appending, so each backup checkpoint adds one line.
            string tmpJsonFile = tmpJson + "\\" + vm.VmID + "_map.txt";
            StreamWriter fileMp = new StreamWriter(tmpJsonFile, true);
            // Example: ID "x" with disks a and b gives "x|a,b".
            fileMp.WriteLine(ss.SnapshotID + "|" + string.Join(",", ss.VhdFileNames.ToArray()));
            fileMp.Close();
            return "";
        }

        /// <summary>
        /// Incremental cleanup. It removes prefixed checkpoints except lastSnapshot and collects
        /// merge pairs for the disks affected. It writes those pairs to the next free incNNN.txt
        /// and lists that file in merge.txt, then returns the disk chain read afterwards.
        /// </summary>
        private Tuple<int, List<DiskChain>, string> RemoveAutoSnapshot(VmMachineInfo vm,
            SnapshotInfo lastSnapshot, List<string> userDeleteSnapshotDisks,List<PSHardDiskDrive> currentDiskInfos, List<DiskTree> diskTrees)
        {
            string cMsg = "";
            // A null list fails with GetVMSNListFailed and sends a -2 progress notice.
            var snapshots = mgr.GetVMSnapshotList(vm.Name,logs,vm.VmID);
            if (snapshots == null)
            {
                cMsg = "Get vm ss failed: " + logs[logs.Count - 1];
                OnOperationNotice(vm.VmID, vm.Name, "Backup", "CreateSnapshot", cMsg, -2);
                return new Tuple<int, List<DiskChain>, string>((int)ErrCodes.GetVMSNListFailed, null, cMsg);
            }

            // A missing last checkpoint is replaced by one with an empty ID, so no listed
            // checkpoint matches and none is kept.
            if (lastSnapshot == null)
            {
                logs.Add("  last ss is null.");
                lastSnapshot = new SnapshotInfo() {SnapshotID = "", VhdFiles = new List<string>(), VhdFileNames = new List<string>()};
            }

            logs.Add("  order ss.");
            // Oldest first, matching the removal order.
            var snapshotSortReg = snapshots.OrderBy(s => s.CreationTime).ToList(); 
            StringBuilder rmFiles = new StringBuilder("");
            // Pairs for disks that disappeared since the last run (from CompareDiskToGetMergeInfo)
            // come first.
            foreach (var cDk in userDeleteSnapshotDisks) rmFiles.AppendLine(cDk);
            // The tree is read before removal, while removed checkpoints can still be tied to
            // their disks by snapshot ID.
            var ds = GetDiskTree(vm, currentDiskInfos);
            vm.TotalPercent += 1;
            logs.Add("  remove auto ss.");
            // Returns the checkpoints actually removed.
            var ret = RemoveAutoSnapshot(vm, lastSnapshot, snapshotSortReg);
            // Each removed checkpoint's tree nodes give merge pairs.
            foreach (var rmS in ret.Item2)//处理自动创建的ss
            {
                var rmD = ds.Item3.Where(d => d.SnapshotId.ToLower() == rmS.SnapshotID.ToLower()).ToList();
                if (rmD.Count == 0) continue;
                foreach (var rd in rmD)
                {
                    // A leaf node adds "disk,parent" only if its file is already gone. Example:
                    // s1.avhdx merged away with parent a.vhdx gives "s1.avhdx,a.vhdx".
                    if (rd.ChildDisks.Count == 0)//最新的原生的 ss对应的 磁盘
                    {
                        var retCheck = mgr.ListDirectory(rd.Path, mgr.IsLocal, logs);
                        if (retCheck.Succeeded && (retCheck.Datas == null || retCheck.Datas.Count == 0))
                            rmFiles.AppendLine(rd.DiskName + "," + rd.ParentDiskName);
                    }
                    else
                    {
                        // A node with children adds one "child,disk" line per child. Example:
                        // s1.avhdx with child s2.avhdx gives "s2.avhdx,s1.avhdx".
                        foreach (string s in rd.ChildDisks)
                        {
                            rmFiles.AppendLine(s + "," + rd.DiskName);
                        }
                    }
                }
            }
            //保留以前的历史记录，以前的文件不会被移除
            if (rmFiles.Length > 0)
            {
                // Earlier records are kept; each run writes a new numbered file.
                logs.Add("  w m.");
                string rmFile = "";
                string incJson = "";
                // Picks the first missing inc001.txt, inc002.txt and so on in the export folder;
                // the "000" format pads to three digits.
                for (int lt = 0; lt < 10000; lt++)
                {
                    incJson = string.Format("{0}{1}", "inc", (lt + 1).ToString("000"));
                    string rpFilePath = vm.FullExportPath + "\\" + incJson + ".txt";
                    if (!File.Exists(rpFilePath))
                    {
                        rmFile = rpFilePath;
                        break;
                    }
                }
                // merge.txt lists the increment record names in order; long-path form is used over
                // 248 characters.
                string tmpMrJson = AddUncPrefix(this.pathHead, vm.FullExportPath + "\\merge.txt");
                if (tmpMrJson.Length > 248)
                    tmpMrJson = GetLongPath(tmpMrJson, IsSupportLongPath, false);
                rmFile = AddUncPrefix(this.pathHead, rmFile);
                if (rmFile.Length > 248)
                    rmFile = GetLongPath(rmFile, IsSupportLongPath, false);
                // The pairs file is written whole, one pair per line.
                StreamWriter sfProc = new StreamWriter(rmFile);
                sfProc.Write(rmFiles.ToString());
                sfProc.Close();
                // merge.txt is appended with the record name without ".txt", such as "inc003".
                sfProc = new StreamWriter(tmpMrJson, true);
                sfProc.WriteLine(incJson);
                sfProc.Close();
            }
            vm.TotalPercent += 1;
            logs.Add("  remove ss c.");
            // The chain is read again after removal. Its error code is not checked; on failure
            // Item2 is null and the method still returns 0.
            var retDc = GetVMDiskChain(vm, null,false);
            return new Tuple<int, List<DiskChain>, string>(0, retDc.Item2, "success");
        }
        /// <summary>
        /// Full-backup preparation. It records all checkpoint disks in removeDisk, removes every
        /// checkpoint carrying this tool's prefix, then waits for their differencing files to
        /// merge. It returns non-zero only on cancellation.
        /// </summary>
        private Tuple<int, string> RemoveAutoSnapshot(VmMachineInfo vm)
        {
            string cMsg = "";
            var snapshots = mgr.GetVMSnapshotList(vm.Name,logs,vm.VmID);
            // A failed listing sends a -2 notice but still returns code 0, so the backup goes on
            // with the checkpoints in place.
            if (snapshots == null) { logs.Add("  list vm snapshot faied: " + logs[logs.Count - 1]); cMsg = "remove auto snapshot: list vm snapshot faied: " + logs[logs.Count - 1]; OnOperationNotice(vm.VmID, vm.Name, "Backup", "remove snapshot", cMsg, -2); return new Tuple<int, string>(0, cMsg); }
            else if (snapshots.Count == 0) { logs.Add("  this vm has not snapshot."); return new Tuple<int, string>(0, "this vm has not snapshot."); }
            else
            {
                // Disks are recorded before removal, because afterwards the checkpoints and their
                // file lists are gone.
                foreach (SnapshotInfo ss in snapshots)
                {
                    var dcs = mgr.GetSnapshotDisk(vm, ss.SnapshotID,logs);
                    if (dcs == null) continue;
                    removeDisk.AddRange(dcs);
                }
                logs.Add("  order ss.");
                var snapshotSortReg = snapshots.OrderBy(s => s.CreationTime).ToList();
                logs.Add("  remove auto ss.");
                // With no checkpoint to keep, every prefixed checkpoint is removed; user
                // checkpoints stay.
                var ret = RemoveAutoSnapshot(vm, null, snapshotSortReg);

                logs.Add("begin check weather disk has been merge complete.");
                DateTime checkTime = DateTime.Now;
                try
                {
                    // Polls once a second while any removed checkpoint's differencing file still
                    // answers a VHD query, giving up after 5 minutes. Cancellation is checked on
                    // each pass.
                    while (true)
                    {
                        if (Context.CurrentTask.TaskStatus == (int)WELBELOR.HyperV.Common.BackupTaskState.Cancel)
                        {
                            logs.Add("Task has been cancelled.");
                            return WelbelorEnum.GetErrorCode(ErrCodes.TaskCancel);
                        }
                        // The time limit ends the wait without error, and the backup goes on.
                        if (checkTime.AddMinutes(5)<DateTime.Now)
                        {
                            logs.Add("wait remove ss overrige 5 min.");
                            break;
                        }

                        bool check = false;
                        // Only .avhd/.avhdx paths are checked; a base disk remains after the
                        // merge.
                        foreach (var p in ret.Item2)
                        {
                            // Base disk paths are skipped in the merge check.
                            if (p.Path.ToLower().EndsWith(".vhd") || p.Path.ToLower().EndsWith(".vhdx"))
                                continue;//基础磁盘不需要 判断
                            logs.Add("check ss exist:" + p.Path);
                            var diskRet = mgr.GetVhdInfo(p.Path);
                            if (diskRet.Succeeded && diskRet.Data != null)
                            {
                                check = true;
                                break;
                            }
                        }
                        // Sleep and poll again while any removed differencing file still exists.
                        if (check) Thread.Sleep(1000);
                        else break;//ss exists
                    }
                }
                catch (Exception chkex) { logs.Add("check exsit finish:" + chkex.Message); }
                // Exceptions during polling are logged and still count as completion.
                return new Tuple<int, string>(0, "remove auto snapshot complete.");
            }
        }
        /// <summary>
        /// Removes this tool's checkpoints one at a time, oldest first. It keeps lastSnapshot and
        /// any checkpoint whose name lacks SnapshotAddtionalName. It returns the ones removed and
        /// also drops them from the caller's list.
        /// </summary>
        private Tuple<int, List<SnapshotInfo>> RemoveAutoSnapshot(VmMachineInfo vm, SnapshotInfo lastSnapshot, List<SnapshotInfo> snapshots)
        {
            logs.Add("  remove ss.");
            var snapshotSortReg = snapshots.OrderBy(s => s.CreationTime).ToList();

            logs.Add("  find ss.");
            List<SnapshotInfo> deSnapshot = new List<SnapshotInfo>();

            // Automatic checkpoints are turned off so Hyper-V does not add new ones while removal
            // is under way.
            this.DisableAutoCheckpoint(vm.Name, vm.VmID);
            int i = 0;
            // A manual index walks the list, so each branch decides when to move on.
            while (i < snapshotSortReg.Count)
            {
                // The checkpoint being kept is matched by case-insensitive ID; full runs pass
                // null, so nothing is kept.
                if (lastSnapshot != null && snapshotSortReg[i].SnapshotID.ToLower() == lastSnapshot.SnapshotID.ToLower())//如果全量，此时ss还没有创建，传入的ls=null
                { //keepId为备份ss
                    i++;
                    continue;
                }
                else if (!snapshotSortReg[i].Name.StartsWith(SnapshotAddtionalName))
                {
                    logs.Add("exist user snapshot:" + snapshotSortReg[i].Name); //不会删除 用户设置的 快照
                    i += 1;
                    continue;
                }
                // One checkpoint per command, with a 1 s pause after each, oldest first.
                var retD = this.RemoveSnapshots(vm.VmID, new List<string> { snapshotSortReg[i].Name }.ToArray(), logs);
                if (retD) deSnapshot.Add(snapshotSortReg[i]);
                Thread.Sleep(1000); i++;
            }
            // Removed entries are also dropped from the list passed in, so callers see what
            // remains.
            foreach (var ss in deSnapshot) snapshots.Remove(ss);

            logs.Add("  remove ss complete.");
            var ret = new Tuple<int, List<SnapshotInfo>>(0, deSnapshot);
            return ret;
        }

        /// <summary>
        /// Removes the named checkpoints with one PowerShell pipeline. The first argument goes to
        /// Get-VM -ID, and callers in this class pass the VM ID. It returns true when the command
        /// prints no error.
        /// </summary>
        public bool RemoveSnapshots(string vmName, string[] snapshotNames,List<string> logs = null)
        {
            if (logs == null) logs = new List<string>();
            logs.Add("begin remove VM snapshot. vmname:" + vmName + ", snapshot names:" + string.Join(", ", snapshotNames));
            try
            {
                // Each name is quoted separately. Example: a and b'c give 'a','b''c'.
                string quotedNames = string.Join(",", snapshotNames.Select(n => QuotePowerShell(n)));
                // The -in filter removes only checkpoints whose names match exactly; other
                // checkpoints are left alone.
                string cmd = "$vm=Get-VM -ID " + QuotePowerShell(vmName) + ";Get-VMSnapshot -VM $vm | Where-Object {$_.Name -in @(" + quotedNames + ") } | Remove-VMSnapshot";
                string err = PSHelper.ExecuteCommandWithProcess(Context.Connect,cmd);
                logs.Add("Remove Snapshot:" + string.Join(",", snapshotNames) + " " + (string.IsNullOrEmpty(err) ? "success." : "failed.") + ", Error:" + err);
                // Any error output, as well as any exception, counts as failure.
                return string.IsNullOrEmpty(err);
            }
            catch (Exception ex)
            {
                logs.Add("Remove Snapshot:" + string.Join(",", snapshotNames) + " failed, Error:" + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Strips the long-path prefix. "\\?\UNC\host\share" becomes "\\host\share", "\\?\C:\dir"
        /// becomes "C:\dir", and other paths are returned unchanged.
        /// </summary>
        public string RemoveUNC(string path)
        {
            // The UNC form is tested first, because it also starts with "\\?\".
            if (path.StartsWith("\\\\?\\UNC\\"))
                return path.Replace("\\\\?\\UNC\\", "\\\\");
            else if (path.StartsWith("\\\\?\\") && path.IndexOf(":") > 0)
                return path.Replace("\\\\?\\", "");
            else
                return path;
        }
    }
}
