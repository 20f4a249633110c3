/*
 * Copies a running Hyper-V virtual machine from a source host to a target host, which is either
 * this machine or a remote host reached through TransferClient commands, then registers it there.
 * Migrate picks the target manager, sets the transfer endpoints and starts a merge worker thread;
 * ImportVM then snapshots the source, walks each disk's parent chain, and copies the frozen chain
 * files into one base file per disk on the target. Two further passes each snapshot again and copy
 * and merge the newly frozen differencing files, with the source powered off after the first pass.
 * The VM is then registered and can be powered on, and a finally block removes the snapshots,
 * shares and mapped drives. The worker thread and ImportVM share queueMerges, mergeFailedCount,
 * the task status and the logs list.
 */
using AM.TransferCore;
using WELBELOR.HyperV.Common;
using Newtonsoft.Json;
using RPC.CMN;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NetConnectMgr = NetConnClr.CNetConnectMgr;
using TaskStatus = WELBELOR.HyperV.Common.TaskStatus;

namespace WELBELOR.HyperV.API
{
    /// <summary>
    /// Runs one migration. It is built with the source host's manager, and the target manager is
    /// supplied later through Migrate, so Migrate must be called before ImportVM for the
    /// target-side steps to have a manager.
    /// </summary>
    public class VmMigrate : BackupBase, IVmRestorer
    {
        /// <summary>
        /// IsLocal on this manager decides every target-side step: PowerShell and file copies run
        /// on this machine when true, and TransferCommand requests go to Context.DesHostIP when
        /// false.
        /// </summary>
        HyperVManager mgr;//target manager
        /// <summary>
        /// Source host manager, also handed to the base class; it is used for the VM, its disks,
        /// its disk parents, snapshots and switches.
        /// </summary>
        HyperVManager srcMgr;
        MigrateContext Context;
        /// <summary>
        /// Same list object as context.Logs. The chain-search tasks and the merge thread append to
        /// it too, and DestroyImp writes it out at the end.
        /// </summary>
        List<string> logs = null;
        DiskHelper diskHelper = null;
        BackupVmConfig vmConfig = null;
        /// <summary>
        /// Cache of folder-to-share mappings built by GetSharePath. RegisterVM uses it to turn
        /// share paths back into local folders, and DestroyImp uses it to remove the shares that
        /// were created.
        /// </summary>
        List<PathMapping> PathMappings = null;
        /// <summary>
        /// Paths that ClearUp deletes. On failure ClearUp adds the task's copied files and the new
        /// VM folder to it.
        /// </summary>
        List<string> tempCopyFiles = null;
        /// <summary>
        /// Network connection helper created at the start of ImportVM; ConnectToShare and
        /// DestroyImp use it to connect and disconnect shares.
        /// </summary>
        NetConnectMgr cnet = null;
        /// <summary>
        /// Each entry is a comma-separated list of drive names; UnmappingDrive unmaps every one of
        /// them at the end of ImportVM.
        /// </summary>
        List<string> mappingLetters = null;
        List<string> configNewPaths = null;
        /// <summary>
        /// Folder that holds cfg.txt, pc.txt and a "Virtual Hard Disks" subfolder; set from
        /// GetMountPoint in ImportVM and read by ConvertPath, LoadBackupFileList and
        /// SearchDiskChain.
        /// </summary>
        string MountPoint = "";
        /// <summary>
        /// MountPoint without its last segment, e.g. "E:\Snaps\mnt" gives "E:\Snaps"; ConvertPath
        /// also searches its "Virtual Hard Disks" folder.
        /// </summary>
        string VmWorkPath = "";

        /// <summary>
        /// Thread count handed to TransferClient.SendFile. It stays 0 when the TransferThread
        /// setting is absent.
        /// </summary>
        int threadCount = 0;


        /// <summary>
        /// Remote merge jobs from the first copy phase, in copy order. MergeVers peeks an item,
        /// runs it, and dequeues it only after success, so Count stays non-zero while a merge is
        /// still running and the wait loop in ImportVM waits for it.
        /// </summary>
        ConcurrentQueue<RemoteDiskOperEntiy> queueMerges = new ConcurrentQueue<RemoteDiskOperEntiy>();

        /// <summary>
        /// Merge worker, started by Migrate or lazily when the first remote merge is queued, and
        /// aborted in ImportVM's finally block or on early failure returns.
        /// </summary>
        Thread threadMerge = null;

        /// <summary>
        /// Set to 1 by MergeVers on its first failed merge; the wait loop in ImportVM stops waiting
        /// once it is positive.
        /// </summary>
        private int mergeFailedCount = 0;
        /// <summary>
        /// Total ticks spent on successful queued merges, logged after the wait loop.
        /// </summary>
        private long mergeTimes = 0;

        /// <summary>
        /// Only stores state and builds helpers; nothing touches the hosts until Migrate runs.
        /// </summary>
        public VmMigrate(MigrateContext context, HyperVManager mgr) : base(context, "Migrate", mgr)
        {
            this.Context = context;
            this.srcMgr = mgr;
            this.logs = context.Logs;
            this.diskHelper = new DiskHelper(srcMgr);
            PathMappings = new List<PathMapping>();
            tempCopyFiles = new List<string>();
            mappingLetters = new List<string>();
            configNewPaths = new List<string>();

            // Parses the TransferThread app setting. An empty or missing value leaves 0, a
            // non-numeric value or "0" becomes 4, and any other integer is kept, e.g. "8" gives 8
            // and "abc" gives 4.
            var tCount = ConfigurationSettings.AppSettings.Get("TransferThread");
            if (!string.IsNullOrEmpty(tCount))
            {
                if (!int.TryParse(tCount, out this.threadCount)) this.threadCount = 4;
                if (this.threadCount == 0) this.threadCount = 4;
            }
        }

        /// <summary>
        /// MergeVers stores its failure code and message here when a queued merge fails.
        /// </summary>
        Tuple<int, string> retVal = new Tuple<int, string>(0, "success");

        /// <summary>
        /// Keyed by the lower-cased base disk name; each list holds the pc.txt entries for that
        /// disk in file order. LoadBackupFileList fills it and SearchDiskChain reads it to find
        /// parents.
        /// </summary>
        Dictionary<string, List<MigDetail>> dicList = new Dictionary<string, List<MigDetail>>();


        /// <summary>
        /// Entry point. The transfer address must be set before any SendFile or SendOprateCommand
        /// call. The merge thread is started once and loops until aborted or until a merge fails,
        /// and ImportVM does the rest.
        /// </summary>
        public Tuple<int, string> Migrate(VmMachineInfo vm, HyperVManager dstManager)
        {

            // Stored before ImportVM, which reads mgr.IsLocal throughout.
            this.mgr = dstManager;
            TransferClient.SetTransferAddress(Context.RelayServer, Context.TransferPort, Context.RelayPort);
            if (threadMerge == null)
            {
                ThreadStart threadStart = new ThreadStart(MergeVers);
                threadMerge = new Thread(threadStart);
                threadMerge.Start();
            }


            return ImportVM(vm);
        }


        /// <summary>
        /// Carries out the migration and returns (0, message) on success or an error tuple. Returns
        /// before the try block skip the finally cleanup, so those paths abort the merge thread and
        /// remove the first snapshot themselves. From the try block onward, every return runs the
        /// finally, which removes all snapshots and cleans up according to success.
        /// </summary>
        public Tuple<int, string> ImportVM(VmMachineInfo vm)
        {
            // Progress values passed to OnOperationNotice are percentages within the named step,
            // e.g. CreateVm moves 0, 10, 20, 70, 80, 90.
            OnOperationNotice("SetProcess", emVMTaskAction.Init.ToString(), "init.", 50);

            Context.VMId = vm.VmID;
            try
            {
                // Created first, because share connections and DestroyImp need it; a failure here
                // returns before any snapshot is taken.
                cnet = new NetConnClr.CNetConnectMgr();
            }
            catch (Exception ex)
            {
                logs.Add("create cnet failed:" + ex.Message);
                return WelbelorEnum.GetErrorCode(ErrCodes.VM_MIG_CREATE_CNET_FAILED, "[Mig] create cnet failed:" + ex.Message);
            }

            OnOperationNotice("SetProcess", emVMTaskAction.Init.ToString(), "init.", 80);

            // Cancellation is polled from Context.CurrentTask.TaskStatus at each stage boundary;
            // this check happens before anything has been created on either host.
            if (Context.CurrentTask.TaskStatus == (int)TaskStatus.ST_CANCEL)
            {
                logs.Add("Task has been cancelled.");
                return WelbelorEnum.GetErrorCode(ErrCodes.VM_BACKUP_ENV_CFG_CANCEL, "");
            }

            logs.Add(Environment.NewLine + "--------------------begin migrate vm----------------------");

            OnOperationNotice("SetProcess", emVMTaskAction.CreateVm.ToString(), "createVm.", 0);
            // A missing source VM ends the migration before any snapshot is taken.
            var srcvm = srcMgr.GetVM(vm.VmID, true, logs);
            if (srcvm == null) return WelbelorEnum.GetErrorCode(ErrCodes.VM_BACKUP_ENV_CFG_VM_NOT_EXIST, "[Mig] src vm not exist.");

            // InitVmConfig must run before GetMountPoint, which reads
            // vmConfig.SnapshotFileLocation copied in the next lines.
            this.InitVmConfig(vm);
            this.vmConfig.Generation = srcvm.Generation;
            this.vmConfig.ProcessorCount = srcvm.ProcessorCount;
            this.vmConfig.MemoryStartup = srcvm.MemoryStartup;
            this.vmConfig.SnapshotFileLocation = srcvm.SnapshotFileLocation;

            // An empty MountPoint leaves VmWorkPath empty as well.
            this.MountPoint = GetMountPoint(vm.VmID);
            if (!string.IsNullOrEmpty(MountPoint)) this.VmWorkPath = MountPoint.Substring(0, MountPoint.LastIndexOf("\\"));

            //0->3
            Tuple<int, string, PSSnapShot> snapRet = CreateSnapshotPS(vm, true);
            // The first snapshot freezes the disk files that existed until now, so their chain can
            // be copied while the VM keeps writing to the new differencing file.
            if (snapRet.Item1 != 0)
            {
                // This return comes before the try block, so the merge thread is aborted here
                // rather than in the finally.
                try { if (this.threadMerge != null) threadMerge.Abort(); } catch { }
                return WelbelorEnum.GetErrorCode(ErrCodes.VM_MIG_CREATE_FAILEDSNAP, "[Mig] Create first snapshot failed:" + snapRet.Item2);
            }

            vm.TotalPercent = 3;
            OnOperationNotice("Migrate", "Import", "init path", vm.TotalPercent);
            OnOperationNotice("SetProcess", emVMTaskAction.CreateVm.ToString(), "createVm.", 10);

            // Passed to DestroyImp; while false, the cleanup deletes everything copied to the
            // target.
            bool success = false;
            PSSnapShot ps = null;
            // Every snapshot taken during the migration, newest inserted first; the finally block
            // removes each one in that order.
            List<PSSnapShot> ps2 = new List<PSSnapShot>();
            ps2.Add(snapRet.Item3);

            //判断是否手动暂停
            if (Context.CurrentTask.TaskStatus == (int)TaskStatus.ST_CANCEL)
            {
                // Still outside the try block, so the thread abort and the removal of the first
                // snapshot are done here by hand.
                logs.Add("Task has been cancelled.");
                try { if (this.threadMerge != null) threadMerge.Abort(); } catch { }
                if (snapRet.Item3 != null && !string.IsNullOrEmpty(snapRet.Item3.Name)) RemoveSnapshots(vm.VmID, new string[] { snapRet.Item3.Name }, logs);
                return WelbelorEnum.GetErrorCode(ErrCodes.VM_BACKUP_ENV_CFG_CANCEL, "Task has been cancelled.");
            }

            try
            {
                //获取硬盘列表
                var hardDisks = srcMgr.GetVMHardDrive(vm.Name, vm.VmID, logs);

                // The disk list is read after the first snapshot, so each entry points at the new
                // differencing file the VM is now writing to.
                OnOperationNotice("SetProcess", emVMTaskAction.CreateVm.ToString(), "createVm.", 20);

                //获取磁盘链信息 10->70
                DateTime t1 = DateTime.Now;

                // One task per disk walks that disk's chain concurrently. SearchDiskChain locks
                // migrateFiles when it adds an entry, and an error is recorded under the logs
                // lock; if several tasks fail, only the last recorded error is returned.
                List<Task> tasks = new List<Task>();
                Tuple<int, string> searchErr = null;
                List<MigrateFileInfo> migrateFiles = new List<MigrateFileInfo>();
                // Must run before the tasks start, because SearchDiskChain looks up parents in
                // dicList.
                this.LoadBackupFileList();

                foreach (PSHardDiskDrive hd in hardDisks)
                {
                    SetVHD(hd.Path);
                    Task t = Task.Run(() =>
                    {
                        // The foreach variable is a new variable on each iteration, so each task
                        // walks its own disk.
                        var rsic = SearchDiskChain(hd.Path, migrateFiles);
                        if (rsic.Item1 != 0)
                        {
                            lock (logs)
                            {
                                logs.Add("search disk ch err:" + rsic.Item2);
                                searchErr = rsic;
                            }
                        }
                    });
                    tasks.Add(t);
                }

                // SearchDiskChain catches its own exceptions, so failures arrive through searchErr
                // rather than through WaitAll.
                Task.WaitAll(tasks.ToArray());
                if (searchErr != null) return searchErr;

                TimeSpan tSp3 = new TimeSpan(DateTime.Now.Ticks - t1.Ticks);

                logs.Add("search disk finish. " + tSp3.ToString());

                OnOperationNotice("SetProcess", emVMTaskAction.CreateVm.ToString(), "createVm.", 70);

                // Sum of every file in every chain, including the leaf files this phase does not
                // copy; e.g. chains of 10 GB + 2 GB and 5 GB + 1 GB give 18 GB.
                // InitRestorePathForNewVM and InitCopyContext both rely on this value.
                Context.TotalSize = migrateFiles.Sum(mf => mf.DiskChains.Sum(dc => dc.FileSize));

                if (Context.CurrentTask.TaskStatus == (int)TaskStatus.ST_CANCEL)
                {
                    logs.Add("Task has been cancelled.");
                    return WelbelorEnum.GetErrorCode(ErrCodes.VM_BACKUP_ENV_CFG_CANCEL, "Task has been cancelled.");
                }

                // Sets Context.RestoreTo and ShareFolderPath, which every destination path below
                // is built from.
                var retVal = this.InitRestorePathForNewVM(vm);
                if (retVal.Item1 != 0) return retVal;

                logs.Add("init restore dir complete.");
                OnOperationNotice("SetProcess", emVMTaskAction.CreateVm.ToString(), "createVm.", 80);//70->80
                // Built after TotalSize is known, because the context copies it.
                var copyContext = this.InitCopyContext();
                copyContext.SetAction(emVMTaskAction.CopyDisk.ToString());

                // Registers a mapping for the new VM folder on the target. Item2 is null only when
                // a remote connection attempt fails.
                if (mgr.IsLocal)
                {
                    var rUsc = GetSharePath(Context.ShareFolderPath, false, false, mgr);
                    if (rUsc.Item2 == null)
                    {
                        logs.Add("[Mig] create share from target path failed.");
                        return WelbelorEnum.GetErrorCode(rUsc.Item1, logs[logs.Count - 1]);
                    }
                }

                OnOperationNotice("SetProcess", emVMTaskAction.CreateVm.ToString(), "createVm.", 90);

                // Target path of the base file of each chain, i.e. the first file copied for it;
                // later files are merged into it, and RegisterVM builds the VM from these.
                List<string> realDisks = new List<string>();
                logs.Add("cp disk1.");
                OnOperationNotice("SetProcess", emVMTaskAction.CopyDisk.ToString(), "copydisk.", 0);

                if (Context.CurrentTask.TaskStatus == (int)TaskStatus.ST_CANCEL)
                {
                    logs.Add("Task has been cancelled.");
                    return WelbelorEnum.GetErrorCode(ErrCodes.VM_BACKUP_ENV_CFG_CANCEL, "Task has been cancelled.");
                }

                // Running byte count passed as CurrentLength, so remote progress is reported
                // against Context.TotalSize across all files.
                long transfered = 0;

                DateTime t3 = DateTime.Now;

                foreach (var mf in migrateFiles)
                {
                    string pDiskPath = "";
                    // Chains are stored leaf first, so the loop copies from the root towards the
                    // leaf and stops before index 0, the file the VM is still writing. E.g.
                    // [d_2.avhdx, d_1.avhdx, d.vhdx] copies d.vhdx, then d_1.avhdx.
                    for (int i = mf.DiskChains.Count - 1; i >= 1; i--)
                    {
                        // Redirects the path into the snapshot mount folder when the file exists
                        // there.
                        string sourcePath = ConvertPath(mf.DiskChains[i].Path);

                        // Makes the source folder reachable from here; for a remote source,
                        // SharePath is the network path of the share created on it.
                        var res = GetSharePath(sourcePath, false, true, srcMgr);
                        if (res.Item2 == null)
                        {
                            logs.Add("[Mig] Create share failed from source path.");
                            return WelbelorEnum.GetErrorCode(res.Item1, logs[logs.Count - 1]);
                        }
                        string sPath = Path.Combine(res.Item2.SharePath, sourcePath.Substring(sourcePath.LastIndexOf("\\") + 1));

                        // The file keeps its name and goes into the new VM's "Virtual Hard Disks"
                        // folder.
                        var destPath = Context.RestoreTo.HardDiskDestPath + "\\" + sourcePath.Substring(sourcePath.LastIndexOf("\\") + 1);

                        // A local target copies through share paths with CopyFile, while a remote
                        // target receives the file through TransferClient, which sends it to
                        // DesHostIP.
                        if (mgr.IsLocal)
                        {
                            var rusc2 = GetSharePath(destPath, false, true, mgr);
                            if (rusc2.Item2 == null)
                            {
                                logs.Add("[Mig] copydisk1:Create share failed from target path.");
                                return WelbelorEnum.GetErrorCode(rusc2.Item1, logs[logs.Count - 1]);
                            }
                            // For a local target, GetSharePath returns the folder itself as
                            // SharePath, so destPath stays a local path.
                            destPath = Path.Combine(rusc2.Item2.SharePath, sourcePath.Substring(sourcePath.LastIndexOf("\\") + 1));
                            this.CopyFile(sPath, destPath, vm, copyContext, 0, 0);
                            if (!copyContext.Success)
                            {
                                return WelbelorEnum.GetErrorCode(ErrCodes.VM_MIG_DOWNLOAD_DATA_FAILED, "[Mig] copydisk1:" + copyContext.ErrorMessage);
                            }
                        }
                        else
                        {
                            SendFileRequest request1 = new SendFileRequest()
                            {
                                TargetServerIP = this.Context.DesHostIP,
                                FilePath = sPath,
                                DestPath = destPath,
                                CurrentLength = transfered,
                                ProgressLength = Context.TotalSize
                            };

                            Tuple<int, string> ret = CopyFileToRemote(request1, emVMTaskAction.CopyDisk.ToString());
                            if (ret.Item1 != 0)
                            {
                                copyContext.Success = false;
                                copyContext.ErrorMessage = ret.Item2;
                                return ret;
                            }

                            // Only this remote branch advances the byte counter and records the
                            // file in CurrentTask.CopyFiles, which ClearUp deletes on failure.
                            transfered += mf.DiskChains[i].FileSize;

                            Context.CurrentTask.CopyFiles.Add(destPath);
                        }


                        // The first file copied for a chain becomes its base and has nothing to
                        // merge into; each later file is merged into it, so the target ends with
                        // one file per disk.
                        if (string.IsNullOrEmpty(pDiskPath))
                        {
                            pDiskPath = destPath;
                            realDisks.Add(pDiskPath);
                            continue;
                        }

                        if (mgr.IsLocal)
                        {
                            // The copied child still names its source-side parent, so it is first
                            // re-pointed at the copied base. Any output counts as failure and
                            // triggers one retry with -IgnoreIdMismatch; the merge result below
                            // decides success.
                            string command = "Set-vhd -path " + PsQuote(destPath) + " -ParentPath " + PsQuote(pDiskPath);
                            string ret = PSHelper.ExecuteCommandWithProcess(this.Context.Connect, command);

                            if (!string.IsNullOrEmpty(ret)) ret = PSHelper.ExecuteCommandWithProcess(this.Context.Connect, command + " -IgnoreIdMismatch");

                            // Merge-VHD with -Destination folds the child into the base, so the
                            // next file in the chain can be re-pointed at the same base.
                            string command2 = "Merge-vhd -path " + PsQuote(destPath) + " -Destination " + PsQuote(pDiskPath);
                            ret = PSHelper.ExecuteCommandWithProcess(this.Context.Connect, command2);
                            if (!string.IsNullOrEmpty(ret))
                            {
                                return WelbelorEnum.GetErrorCode(ErrCodesEx.MIG_RESTORE_MERGE_VHD_FAILED, "[Mig]local: merge vhd failed:" + ret);
                            }
                        }
                        else
                        {
                            // Remote merges are queued instead of run inline, so the next file can
                            // be sent while the target merges. The single FIFO worker keeps each
                            // chain's merges in copy order.
                            RemoteDiskOperEntiy mergeinfo = new RemoteDiskOperEntiy()
                            {
                                ParentPath = pDiskPath,
                                Path = destPath,
                                NeedMerge = true,
                            };
                            queueMerges.Enqueue(mergeinfo);
                            // Restarts a worker if none is running, e.g. when ImportVM is called
                            // without going through Migrate.
                            if (threadMerge == null)
                            {
                                ThreadStart threadStart = new ThreadStart(MergeVers);
                                threadMerge = new Thread(threadStart);
                                threadMerge.Start();
                            }
                        }
                    }

                }
                TimeSpan tSp4 = new TimeSpan(DateTime.Now.Ticks - t3.Ticks);

                logs.Add("First transfer Times:" + tSp4.Ticks.ToString());
                // Waits, polling every 2 s, until all queued merges have been dequeued, which
                // happens only after each succeeds, or until one fails. A failure also sets the
                // task to cancelled, so the cancellation check after the next snapshot returns.
                while (true)
                {
                    if (queueMerges.Count == 0 || MergeFailedCount > 0) break;
                    Thread.Sleep(2000);
                }
                logs.Add($"MergeTimes:" + (new TimeSpan(this.mergeTimes)).ToString());

                // Counts the delta passes; the loop runs exactly twice, with try1 at 0 and then 1.
                int try1 = 0;

                // Each pass takes a snapshot, which freezes the files listed in hardDisks, copies
                // those files whole, and merges each into its disk's base file on the target.
                do
                {
                    // Progress in a pass is measured against defAll, so the byte counter restarts
                    // at 0.
                    transfered = 0;
                    var ttype = try1 == 0 ? emVMTaskAction.CopyDisk1.ToString() : emVMTaskAction.CopyDisk2.ToString();
                    this.OnOperationNotice("SetProcess", ttype, ttype, 0);
                    copyContext.SetAction(ttype);

                    logs.Add($"begin migrate ss,times:{try1 + 1}");

                    // The new snapshot freezes the files the VM wrote since the previous one; it
                    // is put at the front of ps2 so the finally block removes it.
                    var retSSA = CreateSnapshotPS(vm, true);
                    if (retSSA.Item1 != 0) return WelbelorEnum.GetErrorCode(ErrCodes.VM_MIG_CREATE_FAILEDSNAP, $"[Mig] migrate ss, times:{try1 + 1},Create snapshot failed:" + retSSA.Item2);

                    ps = retSSA.Item3;
                    ps2.Insert(0, retSSA.Item3);

                    if (Context.CurrentTask.TaskStatus == (int)TaskStatus.ST_CANCEL)
                    {
                        logs.Add("Task has been cancelled.");
                        return WelbelorEnum.GetErrorCode(ErrCodes.VM_BACKUP_ENV_CFG_CANCEL, "Task has been cancelled.");
                    }

                    // Current size of every file being copied in this pass, used as the progress
                    // total; a failed size lookup adds 0.
                    long defAll = 0;
                    foreach (PSHardDiskDrive hd in hardDisks)
                    {
                        var sHD = ConvertPath(hd.Path);
                        var rs = srcMgr.GetVhdInfo(sHD);
                        if (rs.Succeeded && rs.Data != null) defAll += rs.Data.FileSize;
                    }


                    foreach (PSHardDiskDrive hd in hardDisks)
                    {
                        SetVHD(hd.Path);

                        var sourcePath = ConvertPath(hd.Path);
                        string sPath = sourcePath;
                        // The destination file keeps the source file name in the new VM's disk
                        // folder, next to the base file it will be merged into.
                        string destPath = Context.RestoreTo.HardDiskDestPath + "\\" + sourcePath.Substring(sourcePath.LastIndexOf("\\") + 1);
                        if (mgr.IsLocal)
                        {
                            var res2 = GetSharePath(sourcePath, false, true, srcMgr);
                            if (res2.Item2 == null)
                            {
                                logs.Add($"migrate ss,times:{try1 + 1},create share failed from source path.");
                                return WelbelorEnum.GetErrorCode(res2.Item1, "[Mig] " + logs[logs.Count - 1]);
                            }
                            sPath = Path.Combine(res2.Item2.SharePath, sourcePath.Substring(sourcePath.LastIndexOf("\\") + 1));

                            var res3 = GetSharePath(destPath, false, true, mgr);
                            if (res3.Item2 == null)
                            {
                                logs.Add($"migrate times:{try1 + 1},create share failed from target path .");
                                return WelbelorEnum.GetErrorCode(res3.Item1, "[Mig] " + logs[logs.Count - 1]);
                            }
                            destPath = Path.Combine(res3.Item2.SharePath, sourcePath.Substring(sourcePath.LastIndexOf("\\") + 1));

                            this.CopyFileV2(sourcePath, destPath, vm, copyContext, 0, 0);
                            if (!copyContext.Success)
                            {
                                return WelbelorEnum.GetErrorCode(ErrCodes.VM_MIG_DOWNLOAD_DATA_FAILED, $"[Mig] mig times {try1 + 1};" + copyContext.ErrorMessage);
                            }
                        }
                        else
                        {
                            // A remote send needs the exact length, which is taken from the source
                            // host.
                            var fsize = srcMgr.GetVhdInfo(sourcePath);
                            SendFileRequest request = new SendFileRequest()
                            {
                                TargetServerIP = this.Context.DesHostIP,
                                FilePath = sPath,
                                Length = fsize.Data.FileSize,
                                DestPath = destPath,
                                ProgressLength = defAll,
                                CurrentLength = transfered
                            };

                            Tuple<int, string> retVal1 = CopyFileToRemote(request, ttype);
                            if (retVal1.Item1 != 0)
                            {
                                copyContext.Success = false;
                                copyContext.ErrorMessage = retVal1.Item2;
                                return retVal1;
                            }

                            transfered += fsize.Data.FileSize;
                        }

                        // Finds the base file copied in the first phase whose path ends with this
                        // disk's base name, compared without case.
                        string pDiskPath = "";
                        string avhd2 = this.GetAVHDXBaseName(hd.Path);
                        foreach (string d1 in realDisks)
                        {
                            if (d1.ToLower().EndsWith(avhd2.ToLower()))
                            {
                                pDiskPath = d1;
                                break;
                            }
                        }

                        // No base file was copied for this disk in the first phase, so the copied
                        // file stays as it is and is not merged.
                        if (string.IsNullOrEmpty(pDiskPath))
                        {
                            continue;
                        }


                        // Same re-point-then-merge sequence as the first phase, run here on the
                        // local target.
                        if (mgr.IsLocal)
                        {
                            string command = "Set-vhd -path " + PsQuote(destPath) + " -ParentPath " + PsQuote(pDiskPath);
                            string ret = PSHelper.ExecuteCommandWithProcess(this.Context.Connect, command);
                            if (!string.IsNullOrEmpty(ret)) ret = PSHelper.ExecuteCommandWithProcess(this.Context.Connect, command + " -IgnoreIdMismatch");
                            string command2 = "Merge-vhd -path " + PsQuote(destPath) + " -Destination " + PsQuote(pDiskPath);
                            ret = PSHelper.ExecuteCommandWithProcess(this.Context.Connect, command2);
                            if (!string.IsNullOrEmpty(ret))
                            {
                                logs.Add("merge local disk failed:" + ret);
                                return WelbelorEnum.GetErrorCode(ErrCodesEx.MIG_RESTORE_MERGE_VHD_FAILED, "[Mig] " + logs[logs.Count - 1]);
                            }
                        }
                        else
                        {
                            // Unlike the first phase, the merge request is sent and awaited here,
                            // so every merge of this pass has finished before the next snapshot.
                            RemoteDiskOperEntiy mergeinfo = new RemoteDiskOperEntiy()
                            {
                                ParentPath = pDiskPath,
                                Path = destPath,
                                NeedMerge = true,
                            };

                            TransferCommand cm1 = new TransferCommand()
                            {
                                Command = TransCmd.MigrateMerge,
                                CommandBodyJsonString = JsonConvert.SerializeObject(mergeinfo),
                            };

                            // Response convention used by every remote call in this class: an
                            // AppConsts.STR_ERROR prefix means the call itself failed, an
                            // AppConsts.STR_CODE prefix carries an error code that GetErrorCode
                            // parses, and anything else is a JSON TransferResponse.
                            string result2 = TransferClient.SendOprateCommand(Context.DesHostIP, JsonConvert.SerializeObject(cm1));
                            if (result2.StartsWith(AppConsts.STR_ERROR))
                            {
                                logs.Add($"migrate snapshot,times:{try1}=>merge disk,invoke network err4127:" + result2);
                                return WelbelorEnum.GetErrorCode(ErrCodesEx.MIG_INVOKE_NETWORK_FAILED, "[Mig] " + logs[logs.Count - 1]);
                            }

                            if (result2.StartsWith(AppConsts.STR_CODE))
                            {
                                logs.Add($"migrate snapshot,times:{try1}=> inoke network return  code:" + result2);
                                return GetErrorCode(result2, logs[logs.Count - 1]);
                            }

                            TransferResponse a3 = JsonConvert.DeserializeObject<TransferResponse>(result2);
                            if (a3 == null || a3.ErrCode != 0)
                            {
                                string errMsg1 = "";
                                if (a3 == null)
                                {
                                    errMsg1 = $"migrate times {try1 + 1};merge vhd failed:deserialize return string to object is null.";
                                    logs.Add(errMsg1);
                                }
                                else
                                {
                                    errMsg1 = $"migrate times {try1 + 1};merge vhd failed:code:{a3.ErrCode};msg:{a3.ErrMessage ?? ""}";
                                    logs.Add(errMsg1);
                                    logs.AddRange(a3.Logs);
                                }
                                return WelbelorEnum.GetErrorCode(ErrCodesEx.MIG_RESTORE_MERGE_VHD_FAILED, "[Mig] " + errMsg1);
                            }
                            logs.AddRange(a3.Logs);
                        }
                    }

                    // Re-reads the disks so the next pass, or the registration, sees the
                    // differencing files created by this pass's snapshot.
                    hardDisks = srcMgr.GetVMHardDrive(vm.Name, vm.VmID, logs);

                    try1++;
                    // After the first pass the source VM is stopped, so the second pass copies the
                    // last changes made before shutdown.
                    if (try1 == 1)
                    {
                        logs.Add("send power off cmd.");
                        Thread.Sleep(1000);
                        OnOperationNotice("SetProcess", emVMTaskAction.PowerOff.ToString(), "power off src vm", 0);
                        // The ID is quoted with PsQuote, so it reaches PowerShell as a single
                        // literal.
                        string cmdPowerOff = "$vm=Get-VM -ID " + PsQuote(vm.VmID) + ";Stop-VM -vm $vm";
                        var err1 = PSHelper.ExecuteCommandWithProcess(Context.Connect, cmdPowerOff);
                        string state = "";
                        if (string.IsNullOrEmpty(err1))
                        {
                            try
                            {
                                state = srcMgr.GetVmMachineStatus(vm.VmID, true);
                            }
                            catch (Exception ex)
                            {
                                state = "get status ex:" + ex.Message;
                            }
                        }
                        // Stop-VM output, or a state still "Enabled" or "Starting", is reported as
                        // a failed power-off through a SetTaskFinished notice, but the migration
                        // carries on.
                        if (!string.IsNullOrEmpty(err1) || (string.IsNullOrEmpty(err1) && (state == "Enabled" || state == "Starting")))
                        {
                            logs.Add("power off src failed.,reason:" + err1);
                            this.OnOperationNotice("SetTaskFinished", "", "PowerOff failed,reason:" + err1, (int)ErrCodes.VM_PARAM_ERROR_POWEROFF_FAILED);
                        }
                        else
                        {
                            logs.Add("power off src success.:" + state);
                        }
                    }
                    // snapRet now refers to the newest snapshot; the snapshots themselves are
                    // removed through ps2.
                    snapRet = retSSA;
                    ps = null;

                } while (try1 < 2);

                // Rewrites the final disk paths through ConvertPath before RegisterVM matches
                // their base names against realDisks.
                foreach (PSHardDiskDrive hd in hardDisks)
                {
                    hd.Path = ConvertPath(hd.Path);
                }

                // From here on the data is on the target; a registration failure still returns an
                // error, and the finally block then cleans up as a failure.
                var registvm = RegisterVM(vm, hardDisks, realDisks);
                if (registvm.Item1 != 0) return registvm;

                // A power-on failure is reported through a SetTaskFinished notice and logged, but
                // the method still returns success.
                if (Context.DesPowerOn)
                {
                    this.OnOperationNotice("SetProcess", emVMTaskAction.PowerOn.ToString(), "power on taget vm.", 0);
                    DateTime tbg = DateTime.Now;
                    logs.Add("begin power on target.");
                    int retPower = 0;
                    if (mgr.IsLocal)
                    {
                        // The ID set by RegisterVM selects the new VM, quoted with PsQuote.
                        string pws = PSHelper.ExecuteCommandWithProcess(this.Context.Connect, $"$vm=Get-VM -ID {PsQuote(Context.NewVMID)};Start-VM -VM $vm");

                        if (!string.IsNullOrEmpty(pws))
                        {
                            logs.Add("power on vm failed:" + pws);
                            this.OnOperationNotice("SetTaskFinished", "", "PowerOn failed,reason:" + pws, (int)ErrCodes.VM_PARAM_ERROR_POWERON_FAILED);
                            retPower = -1;
                        }
                    }
                    else
                    {
                        TransferCommand cm1 = new TransferCommand()
                        {
                            Command = TransCmd.StartVm,
                            CommandBodyJsonString = Context.NewVMID
                        };
                        string jsRes = TransferClient.SendOprateCommand(Context.DesHostIP, JsonConvert.SerializeObject(cm1));
                        if (jsRes.StartsWith(AppConsts.STR_ERROR))
                        {
                            logs.Add("power on vm failed:remote operation ex:" + jsRes);
                            this.OnOperationNotice("SetTaskFinished", "", "PowerOn failed,remote operation ex:" + jsRes, (int)ErrCodes.MIG_INVOKE_NETWORK_FAILED);
                            retPower = -1;
                        }
                        else if (jsRes.StartsWith(AppConsts.STR_CODE))
                        {
                            logs.Add("power on vm failed:connect to remote failed:" + jsRes);
                            this.OnOperationNotice("SetTaskFinished", "", "PowerOn failed,connect to remote failed:" + jsRes, (int)ErrCodes.MIG_CONNECT_REMOTE_FAILED);
                            retPower = -1;
                        }
                        else
                        {
                            TransferResponse a3 = JsonConvert.DeserializeObject<TransferResponse>(jsRes);
                            // The null check comes first, so a null response stops there; a
                            // non-empty ErrMessage counts as failure even when ErrCode is 0.
                            if (!(a3 != null && a3.ErrCode == 0) || !string.IsNullOrEmpty(a3.ErrMessage))
                            {
                                logs.Add("power on vm failed:" + a3?.ErrMessage);
                                this.OnOperationNotice("SetTaskFinished", "", "PowerOn failed,reason:" + a3?.ErrMessage, (int)ErrCodes.VM_PARAM_ERROR_POWERON_FAILED);
                                retPower = -1;
                            }
                        }
                    }
                    DateTime tend = DateTime.Now;

                    logs.Add("step finish power on vm:" + (tend.Ticks - tbg.Ticks).ToString());

                    OnOperationNotice("SetProcess", "", "PowerOn", 70);
                    if (retPower == 0) logs.Add("power on migrate VM success.");
                }

                OnOperationNotice("SetProcess", emVMTaskAction.FinishTask.ToString(), "migrate vm finaly", 0);

                logs.Add("migrate vm success.");
                // Set just before the return, so the finally block sees a successful migration.
                success = true;
                return new Tuple<int, string>(0, "Migrate vm success");
            }
            catch (Exception ex)
            {
                // Any exception inside the try becomes a failed migration, and the finally block
                // then cleans up with success false.
                logs.Add("migrate vm failed:" + ex.Message);
                OnOperationNotice("MigrateVM", "Migrate VM", "Migrate failed:" + ex.Message, (int)RPC_API_OPRESULT.API_EXCEPTION);
                return WelbelorEnum.GetErrorCode(ErrCodes.VM_MACHINE_MIG_FAILED, "[0x00000056] Migrate failed:" + ex.Message);
            }
            finally
            {
                try
                {
                    // Stops the merge worker, whose loop otherwise never ends while the queue is
                    // empty; exceptions from Abort are ignored.
                    if (this.threadMerge != null) threadMerge.Abort();
                }
                catch { }


                // Removes the snapshots one by one, newest first, waiting 5 s after each removal.
                foreach (PSSnapShot pss in ps2)
                {
                    if (pss == null || string.IsNullOrEmpty(pss.Name)) continue;

                    RemoveSnapshots(vm.VmID, new string[] { pss.Name }, logs);
                    Thread.Sleep(5000);
                }
                //清理工作
                DestroyImp(success);

                //卸载挂载盘符
                UnmappingDrive();
            }
        }


        /// <summary>
        /// The setter writes through Interlocked.Exchange; the getter reads the int field directly.
        /// </summary>
        private int MergeFailedCount
        {
            get { return this.mergeFailedCount; }
            set
            {
                Interlocked.Exchange(ref this.mergeFailedCount, value);
            }
        }
        /// <summary>
        /// Same pattern for the total merge time; the ImportVM log line reads the field directly.
        /// </summary>
        private long MergeTimes
        {
            get { return this.mergeTimes; }
            set
            {
                Interlocked.Exchange(ref this.mergeTimes, value);
            }
        }


        /// <summary>
        /// Merge worker body. It sleeps 10 s while the queue is empty, so a newly queued merge can
        /// wait up to that long to start. On a failure it stores the error in retVal, sets
        /// MergeFailedCount, marks the task cancelled and returns, which ends the thread and leaves
        /// the remaining items in the queue.
        /// </summary>
        private void MergeVers()
        {
            while (true)
            {
                if (queueMerges.Count == 0)
                {
                    Thread.Sleep(10000);continue;
                }
                DateTime d1 = DateTime.Now;

                RemoteDiskOperEntiy mergeinfo = null;
                // Only this thread dequeues, so the item peeked here is the one removed after the
                // merge succeeds.
                bool rs = queueMerges.TryPeek(out mergeinfo);
                if (mergeinfo == null)
                {
                    Thread.Sleep(5000); continue;
                }
                
                TransferCommand cmTs = new TransferCommand()
                {
                    Command = TransCmd.MigrateMerge,
                    CommandBodyJsonString = JsonConvert.SerializeObject(mergeinfo),
                };

                // The target is asked to re-point and merge the entry's file into its parent; the
                // call blocks until the target answers.
                string result2 = TransferClient.SendOprateCommand(Context.DesHostIP, JsonConvert.SerializeObject(cmTs));
                if (result2.StartsWith(AppConsts.STR_ERROR))
                {
                    logs.Add("merge disk err4127,invoke network failed:" + result2);
                    retVal = WelbelorEnum.GetErrorCode(ErrCodesEx.MIG_INVOKE_NETWORK_FAILED, "[Mig] " + logs[logs.Count - 1]);
                    MergeFailedCount = 1;
                    Context.CurrentTask.TaskStatus = (int)TaskStatus.ST_CANCEL; return;
                }
                if (result2.StartsWith(AppConsts.STR_CODE))
                {
                    logs.Add("migreate merge disk failed,invoke network return code:" + result2);
                    retVal = GetErrorCode(result2, logs[logs.Count - 1]);
                    MergeFailedCount = 1;
                    Context.CurrentTask.TaskStatus = (int)TaskStatus.ST_CANCEL; return;
                }

                // Merge responses are read as a RemoteDiskOperEntiy with ErrorCode and Logs, not
                // as a TransferResponse.
                RemoteDiskOperEntiy a1 = JsonConvert.DeserializeObject<RemoteDiskOperEntiy>(result2);
                if (a1 == null || a1.ErrorCode != 0)
                {
                    string errMsg3 = "";
                    if (a1 == null)
                    {
                        errMsg3 = "merge err4120:deserialize return string to object failed: response is null";
                        logs.Add(errMsg3);
                    }
                    else
                    {
                        // The last line of the returned logs is used as the message, or "no log"
                        // when there are none.
                        errMsg3 = $"merge err{a1.ErrorCode}:" + (a1.Logs.Count > 0 ? a1.Logs[a1.Logs.Count - 1] : "no log");
                        logs.Add(errMsg3);
                        logs.AddRange(a1.Logs);
                    }
                    retVal = WelbelorEnum.GetErrorCode(ErrCodesEx.MIG_RESTORE_MERGE_VHD_FAILED, "[0x00000059] mig:" + errMsg3);
                    MergeFailedCount = 1;
                    Context.CurrentTask.TaskStatus = (int)TaskStatus.ST_CANCEL; return;
                }

                // Elapsed ticks are added only for merges that succeeded.
                long num1 = DateTime.Now.Ticks - d1.Ticks;

                MergeTimes += num1;

                RemoteDiskOperEntiy merged = null;
                // Removed only after success, so the wait loop in ImportVM keeps waiting while a
                // merge is in flight.
                queueMerges.TryDequeue(out merged);

                logs.AddRange(a1.Logs);

            }


        }

        #region MyRegion

        /// <summary>
        /// Turns a response of the form "prefix:code:message" into an error tuple. E.g.
        /// "X:1234:disk busy" gives code 1234 with "[Mig:Caller]c3 disk busy". Fewer than three
        /// parts ("c1") or a missing, zero or non-numeric code ("c2") give VM_MACHINE_MIG_FAILED
        /// with the caller's msg. Text after a third colon is dropped.
        /// </summary>
        public static Tuple<int, string> GetErrorCode(string resource, string msg)
        {
            string[] sArray = resource.Split(':');

            // Puts the name of the calling method into the message.
            string methodName = new System.Diagnostics.StackFrame(1).GetMethod().Name;
            if (sArray.Length < 3)
                return WelbelorEnum.GetErrorCode(ErrCodes.VM_MACHINE_MIG_FAILED, "[Mig:" + methodName + "]c1 " + msg);

            int ec = -1;
            int.TryParse(sArray[1], out ec);
            if (ec == 0)
                return WelbelorEnum.GetErrorCode(ErrCodes.VM_MACHINE_MIG_FAILED, "[Mig:" + methodName + "]c2 " + msg);

            return WelbelorEnum.GetErrorCode(ec, "[Mig:" + methodName + "]c3 " + sArray[2]);
        }
        /// <summary>
        /// Same parsing as GetErrorCode but returns only the number: -1 when there are fewer than
        /// three parts, -2 when the code is missing, zero or non-numeric, otherwise the code, e.g.
        /// "X:1234:msg" gives 1234.
        /// </summary>
        public static int GetErrorValue(string resource)
        {
            string[] sArray = resource.Split(':');
            if (sArray.Length < 3)
                return -1;

            int ec = -1;
            int.TryParse(sArray[1], out ec);
            if (ec == 0)
                return -2;
            return ec;
        }
        #endregion

        /// <summary>
        /// An InstantCache entry for the VM takes priority. Otherwise "\mnt" is appended to the
        /// snapshot folder unless it already ends with "mnt" (case-sensitive), e.g. "E:\Snaps"
        /// gives "E:\Snaps\mnt". It returns "" when neither source gives a folder.
        /// </summary>
        string GetMountPoint(string vmID)
        {

            InstantCache cacheDes = InstantCache.GetCache(vmID);
            if (cacheDes != null) return cacheDes.MountPoint;
            if (!string.IsNullOrEmpty(vmConfig.SnapshotFileLocation))
            {
                if (!vmConfig.SnapshotFileLocation.EndsWith("mnt"))
                {
                    return vmConfig.SnapshotFileLocation + "\\mnt";
                }
                else
                {
                    return vmConfig.SnapshotFileLocation;
                }
            }
            return "";
        }

        /// <summary>
        /// A path already under VmWorkPath or MountPoint (compared without case) is returned
        /// unchanged. Otherwise its file name is looked up in the "Virtual Hard Disks" folder under
        /// VmWorkPath, then under MountPoint, and the first existing file wins; if neither exists,
        /// the path is returned as it came. File.Exists checks this machine's file system.
        /// </summary>
        string ConvertPath(string path)
        {

            if (!path.ToLower().StartsWith(VmWorkPath.ToLower() + "\\") && !path.ToLower().StartsWith(MountPoint.ToLower() + "\\"))
            {
                string fileName = GetFileLastName(path, false);
                string sPath1 = VmWorkPath + "\\Virtual Hard Disks\\" + fileName;
                string sPath2 = MountPoint + "\\Virtual Hard Disks\\" + fileName;
                if (File.Exists(sPath1)) path = sPath1;
                else if (File.Exists(sPath2)) path = sPath2;
            }

            return path;
        }

        /// <summary>
        /// Builds a PowerShell single-quoted literal by doubling embedded quotes, e.g. a'b gives
        /// 'a''b' and null gives ''. Every command in this class quotes paths, names and IDs with
        /// it.
        /// </summary>
        private static string PsQuote(string value)
        {
            return "'" + (value ?? "").Replace("'", "''") + "'";
        }

        private void SetVHD(string path)
        {
        }

        /// <summary>
        /// Runs TransferClient.SendFile on its own thread and polls every 2 s, forwarding progress
        /// above 0 as a notice and watching for cancellation. On cancellation it sets
        /// request.IsCancel to 1 and returns a cancel error after 1 s without waiting for the
        /// thread. Otherwise it returns (0, "") or the error set by the thread. Join orders the
        /// thread's writes of errCode and lastErr before they are read.
        /// </summary>
        private Tuple<int, string> CopyFileToRemote(SendFileRequest request, string taskAction)
        {
            int errCode = 0;
            string lastErr = "";
            Thread x1 = new Thread(new ParameterizedThreadStart((object obj) =>
            {
                try
                {
                    request.ThreadCount = this.threadCount;
                    TransferClient.SendFile(request, Context.ForceRelay);
                    lastErr = TransferClient.GetLastError();
                    if (!string.IsNullOrEmpty(lastErr))
                    {
                        logs.Add(lastErr);
                        errCode = (int)ErrCodes.VM_MIG_DOWNLOAD_DATA_FAILED;
                        return;
                    }
                }
                catch (Exception ex)
                {
                    errCode = (int)ErrCodes.VM_MACHINE_MIG_FAILED;
                    lastErr = ex.Message;
                    logs.Add(lastErr);
                }

            }));

            x1.Start();

            while (!x1.Join(2000))
            {
                double progress = TransferClient.GetProgress(request.TransferID);
                if (progress > 0)
                {
                    OnOperationNotice("SetProcess", taskAction, taskAction, Convert.ToInt32(progress));
                }

                if (Context.CurrentTask.TaskStatus == (int)TaskStatus.ST_CANCEL)
                {
                    request.IsCancel = 1;
                    Thread.Sleep(1000);
                    logs.Add("Task has been cancelled.");
                    return WelbelorEnum.GetErrorCode(ErrCodes.VM_BACKUP_ENV_CFG_CANCEL, "");
                }
            }
            return new Tuple<int, string>(errCode, lastErr);
        }

        private Tuple<int, string> RegisterVM(VmMachineInfo vm, List<PSHardDiskDrive> hardDisks, List<string> realDisks)
        {
            string sPath;
            string newVMpowerShell = "";

            if (Context.CurrentTask.TaskStatus == (int)TaskStatus.ST_CANCEL)
            {
                logs.Add("Task has been cancelled.");
                return WelbelorEnum.GetErrorCode(ErrCodes.VM_BACKUP_ENV_CFG_CANCEL, "Task has been cancelled.");
            }

            // Cores requested by the task: Cpus × CpuCores with a 0 factor counted as 1, e.g. 2 ×
            // 4 gives 8 and 0 × 4 gives 4; when both are 0, the source VM's processor count is
            // used.
            int cpuCount = ((Context.CpuCores == 0 && Context.Cpus == 0) ? (int)vmConfig.ProcessorCount : (Context.Cpus == 0 ? 1 : Context.Cpus) * (Context.CpuCores == 0 ? 1 : Context.CpuCores));
            // A remote target builds the VM itself from this description and returns the new VM's
            // ID in ResponseAttach.
            if (!mgr.IsLocal)
            {
                string switchName1 = this.vmConfig.SwitchName;
                // The remote side receives the requested switch ID rather than the switch name
                // resolved on the source host.
                if (this.Context.Network != null && !string.IsNullOrEmpty(this.Context.Network.SwitchUuid)) switchName1 = this.Context.Network.SwitchUuid;
                RemoteRegVmEntity regVm = new RemoteRegVmEntity()
                {
                    MemorySize = Context.MemorySize > 0 ? Context.MemorySize : vmConfig.MemoryStartup,
                    hardDisks = hardDisks,
                    Generation = vmConfig.Generation == 0 ? 1 : vmConfig.Generation,
                    CpuCores = cpuCount,
                    PathMappings = PathMappings,
                    realDisks = realDisks,
                    SnapshotPath = Context.RestoreTo.GetSnapshotPath(),
                    SwitchName = switchName1,
                    VmName = this.Context.NewVMName ?? vm.Name,
                    VLanID = (this.Context.Network != null && this.Context.Network.IsEnableVLan && this.Context.Network.VlanID > 0) ? this.Context.Network.VlanID : 0
                };

                TransferCommand cm1 = new TransferCommand()
                {
                    Command = TransCmd.RegVm,
                    CommandBodyJsonString = JsonConvert.SerializeObject(regVm),
                };

                var jsStr = TransferClient.SendOprateCommand(Context.DesHostIP, JsonConvert.SerializeObject(cm1));
                if (jsStr.StartsWith(AppConsts.STR_ERROR))
                {
                    logs.Add("reg vm err4127,invoke network failed" + jsStr);
                    return WelbelorEnum.GetErrorCode(ErrCodesEx.MIG_INVOKE_NETWORK_FAILED, $"[Mig:regVm]" + logs[logs.Count - 1]);
                }
                if (jsStr.StartsWith(AppConsts.STR_CODE))
                {
                    logs.Add("reg vm error,inoke network return code:" + jsStr);
                    return GetErrorCode(jsStr, logs[logs.Count - 1]);
                }

                TransferResponse a3 = JsonConvert.DeserializeObject<TransferResponse>(jsStr);
                if (a3 == null || a3.ErrCode != 0)
                {
                    string errMsg2 = "";
                    if (a3 == null)
                    {
                        errMsg2 = "remote register vm ex:diserialization response string return null.";
                    }
                    else
                    {
                        logs.AddRange(a3.Logs);
                        errMsg2 = "remote register vm error:" + a3.ErrMessage;
                    }
                    logs.Add(errMsg2);
                    return WelbelorEnum.GetErrorCode(a3.ErrCode, "[Mig:regVm] " + errMsg2);
                }

                logs.AddRange(a3.Logs);
                // Later power-on steps select the VM by this ID.
                Context.NewVMID = a3.ResponseAttach;
                logs.Add("Reg Vm success: New VMID:" + Context.NewVMID);
                return new Tuple<int, string>(0, "success");

            }
            else
            {
                var uhd = 0;
                List<VmVHDisk> j1 = new List<VmVHDisk>();
                bool isGgeneration2 = true;
                // Disks are sorted by controller type, controller number and disk number; the
                // first one becomes the disk passed to New-VM.
                List<PSHardDiskDrive> lst = hardDisks.OrderBy(mv => mv.ControllerType).ThenBy(mv1 => mv1.ControllerNumber).ThenBy(mv2 => mv2.DiskNumber).ToList();
                uhd = lst[0].ControllerNumber;

                string checkIsAvhdx = lst[0].Path;
                // Both variables hold the first disk's base name; checkIsAvhdx is then replaced by
                // the matching base file on the target.
                var hostName1 = checkIsAvhdx = GetAVHDXBaseName(checkIsAvhdx);

                foreach (var p1 in realDisks)
                {

                    if (p1.ToLower().EndsWith(checkIsAvhdx.ToLower()))
                    {

                        checkIsAvhdx = p1;
                        break;
                    }
                }

                // If the folder of the matching base file is a mapped share path, with or without
                // a trailing backslash, the mapping's local folder is used instead. For a local
                // target, the share path and the folder are the same.
                sPath = checkIsAvhdx.Substring(0, checkIsAvhdx.LastIndexOf("\\") + 1);
                var sMapping = PathMappings.Find(pm => pm.SharePath == sPath || pm.SharePath + "\\" == sPath);
                if (sMapping != null) checkIsAvhdx = Path.Combine(sMapping.Path, hostName1);
                // Climbs three levels from the disk file: "D:\VMs\vm1\Virtual Hard Disks\d.vhdx"
                // gives "D:\VMs". With a drive-root target, "D:\vm1\Virtual Hard Disks\d.vhdx"
                // gives "D:", which the next block turns into "D:\".
                var sPath2 = checkIsAvhdx.Substring(0, checkIsAvhdx.LastIndexOf("\\"));
                sPath2 = sPath2.Substring(0, sPath2.LastIndexOf("\\"));
                if (sPath2.IndexOf("\\") > 0)
                    sPath2 = sPath2.Substring(0, sPath2.LastIndexOf("\\"));

                logs.Add("generation:" + vmConfig.Generation);
                var vmGen = vmConfig.Generation == 0 ? (int)1 : (int)vmConfig.Generation;
                StringBuilder sCommand = new StringBuilder("");
                // The VM is created around the first disk; all other disks are attached
                // afterwards.
                sCommand.Append("New-VM -VHDPath " + PsQuote(checkIsAvhdx));

                if (!string.IsNullOrEmpty(sPath2))
                {
                    if (sPath2.EndsWith(":")) sPath2 = sPath2 + "\\";
                    sCommand.Append(" -Path " + PsQuote(sPath2));
                }

                sCommand.Append(string.Format(" -Generation {0}", vmGen));
                sCommand.Append(string.Format(" -MemoryStartupBytes {0}", Context.MemorySize > 0 ? Context.MemorySize : vmConfig.MemoryStartup));
                sCommand.Append(" -Name " + PsQuote(Context.NewVMName ?? vm.Name));
                if (!string.IsNullOrEmpty(vmConfig.SwitchName))
                    sCommand.Append(" -SwitchName " + PsQuote(vmConfig.SwitchName));
                newVMpowerShell = sCommand.ToString();

                vm.TotalPercent++;
                OnOperationNotice("Ins RestoreVM", "Restore Vm", "Restoring VM", vm.TotalPercent);
                logs.Add(Environment.NewLine + "new vm....");
                logs.Add(newVMpowerShell);


                // A 36-character result, the length of a GUID string, is taken further down as the
                // new VM's ID.
                string strNewVMResult = PSHelper.ExecuteCommandWithProcess(this.Context.Connect, newVMpowerShell, true);
                logs.Add(Environment.NewLine + "NewVm Result =>" + strNewVMResult);
                // When the output mentions "Generation", the command is run once more without the
                // -Generation switch.
                if (isGgeneration2 && strNewVMResult.IndexOf("Generation") >= 0)
                {
                    string sG = string.Format(" -Generation {0}", vmGen);
                    newVMpowerShell = newVMpowerShell.Replace(sG, "");
                    strNewVMResult = PSHelper.ExecuteCommandWithProcess(this.Context.Connect, newVMpowerShell, true);
                }


                bool rs1 = true;
                // Any other output, including a PowerShell error, falls through to the failure
                // return after this block.
                if (!strNewVMResult.StartsWith("Error:") && strNewVMResult.Length == 36 && rs1)
                {
                    Context.NewVMID = strNewVMResult;
                    logs.Add("New Vm success: New VMID:" + strNewVMResult);

                    // The processor count is applied by VM name; its result is not checked.
                    PSHelper.ExecuteCommand(this.Context.Connect, string.Format("Set-VMProcessor -VMName {0} -Count {1}", PsQuote(Context.NewVMName), cpuCount));

                    // Attaches every other source disk at its original controller type, number and
                    // location; the boot disk is skipped by path. Attach failures are only logged,
                    // so registration still succeeds.
                    for (int i = 0; i < hardDisks.Count; i++)
                    {
                        if (hardDisks[i].Path == lst[0].Path) continue;

                        // The base file is matched here with a case-sensitive EndsWith; a disk
                        // with no copied base file is skipped.
                        string sPath1 = GetAVHDXBaseName(hardDisks[i].Path);
                        string des1 = "";
                        foreach (var d1 in realDisks)
                        {
                            var fName1 = GetFileLastName(checkIsAvhdx, false);
                            if (d1.EndsWith(sPath1)) { des1 = d1; break; }
                        }
                        if (string.IsNullOrEmpty(des1)) continue;

                        var sPath3 = des1.Substring(0, des1.LastIndexOf("\\") + 1);
                        // Translates a share path back to its local folder, as done for the boot
                        // disk.
                        var sMapping1 = PathMappings.Find(pm => pm.SharePath == sPath3 || pm.SharePath + "\\" == sPath3);
                        if (sMapping1 != null) des1 = Path.Combine(sMapping1.Path, sPath1);

                        var jsonType = hardDisks[i].ControllerType;

                        StringBuilder sCommand2 = new StringBuilder("Add-VMHardDiskDrive");
                        sCommand2.Append(" -VmName " + PsQuote(Context.NewVMName));
                        sCommand2.Append(" -ControllerType " + PsQuote(jsonType));
                        sCommand2.Append(string.Format(" -ControllerNumber '{0}'", hardDisks[i].ControllerNumber));
                        sCommand2.Append(string.Format(" -ControllerLocation '{0}'", hardDisks[i].ControllerLocation));
                        sCommand2.Append(" -Path " + PsQuote(des1));
                        string err1 = PSHelper.ExecuteCommandWithProcess(this.Context.Connect, sCommand2.ToString());
                        if (!string.IsNullOrEmpty(err1))
                        {
                            logs.Add(string.Format("[Mig:regVm] attach disk failed, diskName:'{0}', type:{1},number:{2},loc:{3}, error:{4}", des1, hardDisks[i].ControllerType, hardDisks[i].ControllerNumber, hardDisks[i].ControllerLocation, err1));


                            // Generation 2 VMs have no IDE controller, so an IDE disk that failed
                            // to attach is tried once on SCSI at the same number and location.
                            if (vmGen == 2 && hardDisks[i].ControllerType == ControllerType.IDE.ToString())
                            {
                                jsonType = "SCSI";
                                sCommand2 = new StringBuilder("Add-VMHardDiskDrive");
                                sCommand2.Append(" -VmName " + PsQuote(Context.NewVMName));
                                sCommand2.Append(" -ControllerType " + PsQuote(jsonType));
                                sCommand2.Append(string.Format(" -ControllerNumber '{0}'", hardDisks[i].ControllerNumber));
                                sCommand2.Append(string.Format(" -ControllerLocation '{0}'", hardDisks[i].ControllerLocation));
                                sCommand2.Append(" -Path " + PsQuote(des1));
                                err1 = TransferPSHelper.ExecuteCommandWithProcess(sCommand2.ToString());
                                if (!string.IsNullOrEmpty(err1)) logs.Add(string.Format("[Mig:Regvm] re attach disk failed, diskName:'{0}', type:{1},number:{2},loc:{3}, error:{4}", des1, hardDisks[i].ControllerType, hardDisks[i].ControllerNumber, hardDisks[i].ControllerLocation, err1));
                            }


                            // If the SCSI attach still fails and the VM has no more SCSI
                            // controllers than the requested controller number, e.g. number 1 with
                            // a single controller, one controller is added and the attach is tried
                            // once more.
                            if (!string.IsNullOrEmpty(err1) && jsonType == "SCSI")
                            {
                                var id1 = strNewVMResult;
                                var scsiRs = TransferPSHelper.ExecuteCommands<VmController>(null, "Get-vm -ID " + PsQuote(id1) + " | Get-VMScsiController | select-object *");
                                if (scsiRs.Succeeded && scsiRs.Datas != null && !(scsiRs.Datas.Count > hardDisks[i].ControllerNumber))
                                {
                                    var scsiRs1 = TransferPSHelper.ExecuteCommandWithProcess("Get-vm -ID " + PsQuote(id1) + " | Add-VMScsiController");
                                    if (string.IsNullOrEmpty(scsiRs1))
                                    {
                                        err1 = TransferPSHelper.ExecuteCommandWithProcess(sCommand2.ToString());
                                        if (!string.IsNullOrEmpty(err1))
                                            logs.Add(" second failed->ddd scsi controller:" + err1);
                                    }
                                    else
                                    {
                                        logs.Add(" add scsi controller failed:" + scsiRs1);
                                    }
                                }
                            }

                        }
                    }


                    // Points the new VM's snapshot folder at the restore location; a failure is
                    // only logged.
                    string rsPath = PSHelper.ExecuteCommand(this.Context.Connect, "Set-VM -VMName " + PsQuote(Context.NewVMName) + " -SnapshotFileLocation " + PsQuote(Context.RestoreTo.GetSnapshotPath()));

                    if (!string.IsNullOrEmpty(rsPath))
                        logs.Add("set snapshot path failed:" + rsPath);

                    logs.Add("set vlan:");
                    // VLAN tagging is applied only when enabled with an ID above 0.
                    if (this.Context.Network != null && this.Context.Network.IsEnableVLan && this.Context.Network.VlanID > 0)
                    {
                        var rsVlan = TransferPSHelper.ExecuteCommandWithProcess($"Set-VMNetworkAdapterVlan -VMName {PsQuote(Context.NewVMName)} -Access -VlanId {this.Context.Network.VlanID}");

                        if (!string.IsNullOrEmpty(rsVlan))
                            logs.Add("set vm vlanid failed:" + rsVlan);
                    }

                    return new Tuple<int, string>(0, "success");
                }


                // Reached when New-VM did not return an ID-shaped result.
                OnOperationNotice("MigrageVM", "MigrageVM", "migrate vm failed:" + strNewVMResult, (int)RPC_API_OPRESULT.API_EXCEPTION);
                logs.Add("Migrate failed: regVm error:" + strNewVMResult);
                return WelbelorEnum.GetErrorCode(ErrCodesEx.MIG_NEW_VM_ERROR, "[Mig:regVm] New vm error :" + strNewVMResult);
            }
        }

        /// <summary>
        /// Builds dicList from two files in MountPoint. cfg.txt is JSON whose DiskInfos give the
        /// base names to keep. pc.txt has one "disk;parent[;flag]" entry per line, and lines with
        /// fewer than two fields, or for disks not in cfg.txt, are skipped. Without cfg.txt every
        /// line is skipped and dicList stays empty.
        /// </summary>
        void LoadBackupFileList()
        {
            // Cleared so a second call does not append duplicate entries.
            dicList.Clear();

            string strPath = MountPoint + "\\cfg.txt";
            string configContent = "";
            BackupVmConfig vmDetailConfig = null;
            List<string> lstHds = new List<string>();

            // Base names are lower-cased so the pc.txt filter below ignores case.
            if (File.Exists(strPath))
            {
                configContent = File.ReadAllText(strPath);
                vmDetailConfig = JsonConvert.DeserializeObject<BackupVmConfig>(configContent);

                foreach (VmVHDisk v in vmDetailConfig.DiskInfos)
                {
                    lstHds.Add(GetAVHDXBaseName(v.Path).ToLower());
                }
            }

            string checksumFile = MountPoint + "\\pc.txt";
            // Without pc.txt, dicList stays empty and SearchDiskChain asks the host for every
            // parent.
            if (!File.Exists(checksumFile)) return;

            var lsrsPC = File.ReadAllLines(checksumFile).ToList();
            foreach (string strPair in lsrsPC)
            {
                if (string.IsNullOrEmpty(strPair)) continue;
                string[] for1 = strPair.Split(';');
                if (for1.Length < 2) continue;

                // The entry is grouped by its base name, so all files of one disk end up in the
                // same list.
                string baseName = GetAVHDXBaseName(for1[0]);

                if (!lstHds.Contains(baseName.ToLower())) continue;

                // A missing third field gives Flag -1.
                MigDetail md = new MigDetail() { BaseName = baseName, DiskName = for1[0], Parent = for1[1], Flag = for1.Length > 2 ? Convert.ToInt32(for1[2]) : -1 };

                // Flag 1 entries are named as base .vhdx files. ".avhdx" is replaced first, so
                // "d_1.avhdx" becomes "d_1.vhdx" and not "d_1.vhdxx".
                if (md.Flag == 1)
                    md.DiskName = md.DiskName.Replace(".avhdx", ".vhdx").Replace(".avhd", ".vhdx");

                md.BaseNameLower = md.BaseName.ToLower();
                md.DiskNameLower = md.DiskName.ToLower();


                // Entries keep pc.txt order within their base name; SearchDiskChain treats the
                // previous entry as the parent.
                if (!dicList.ContainsKey(md.BaseNameLower)) dicList.Add(md.BaseNameLower, new List<MigDetail>());
                dicList[md.BaseNameLower].Add(md);
            }
        }


        /// <summary>
        /// Walks a chain from the leaf towards the root. Each file is added to first.DiskChains,
        /// which is created with the leaf as LastChild. A disk listed in dicList takes its parent
        /// from the preceding entry; the first entry asks the source host. Other disks use the host
        /// only for .avhd/.avhdx files, and a non-differencing disk ends the chain. Exceptions end
        /// the walk with an error.
        /// </summary>
        private Tuple<int, string> SearchDiskChain(string path, List<MigrateFileInfo> restoreFiles, MigrateFileInfo first = null, string baseDiskName = "")
        {
            // Each step resolves its path into the snapshot mount folder before it is looked up or
            // measured.
            path = ConvertPath(path);

            if (string.IsNullOrEmpty(path)) return new Tuple<int, string>(0, "success");

            bool foundCh = false;
            var diskFileName = GetFileLastName(path, false).ToLower();
            // Only the leaf call derives the base name; recursive calls receive it, so the whole
            // chain is looked up under the leaf's key.
            if (string.IsNullOrEmpty(baseDiskName))
                baseDiskName = GetAVHDXBaseName(path).ToLower();
            try
            {
                //根据cfg.txt和文件名去判断
                if (dicList.ContainsKey(baseDiskName))
                {
                    // Scans from the end so the last entry with this file name is used; its
                    // predecessor in the list is the parent, and the first entry asks the source
                    // host.
                    for (int i = dicList[baseDiskName].Count - 1; i >= 0; i--)
                    {
                        if (dicList[baseDiskName][i].DiskNameLower != diskFileName)
                        {
                            continue;
                        }
                        string parent = "";
                        if (i > 0)
                        {
                            parent = dicList[baseDiskName][i - 1].DiskName;
                        }
                        else
                        {
                            parent = srcMgr.GetVhdParent(path);
                            if (parent == null || parent.StartsWith(AppConsts.STR_ERROR)) return WelbelorEnum.GetErrorCode(ErrCodes.VM_MIG_GET_DISK_INFO_FAILED, "[Mig:SearchDiskChain] get disk parent info failed:" + (parent == null ? "file not exist" : parent));
                        }

                        foundCh = true;
                        // The parent is placed in the mount folder's "Virtual Hard Disks"; if it
                        // is already rooted, Path.Combine returns it unchanged. The size is read
                        // from this machine's copy of the file.
                        var psvh = new PSVhdFilecs()
                        {
                            ParentPath = Path.Combine(MountPoint, @"Virtual Hard Disks", parent),
                            Path = path,
                            FileSize = new FileInfo(path).Length
                        };

                        if (first == null)
                        {
                            first = new MigrateFileInfo() { LastChild = psvh };
                            // Locked because the per-disk tasks share this list.
                            lock (restoreFiles) restoreFiles.Add(first);
                        }
                        first.DiskChains.Add(psvh);

                        return SearchDiskChain(psvh.ParentPath, restoreFiles, first, baseDiskName);
                    }
                }
            }
            catch (Exception ex)
            {
                var msgeeee = ex.Message;
                return WelbelorEnum.GetErrorCode(ErrCodes.VM_MIG_GET_DISK_INFO_FAILED, "[Mig:SearchDiskChain] " + msgeeee);
            }
            try
            {
                // Reached only when no dicList entry matched; only .avhd/.avhdx files ask the host
                // for a parent, and other files end the chain with an empty parent.
                if (!foundCh)
                {

                    string parent = "";
                    if (diskFileName.EndsWith(".avhdx") || diskFileName.EndsWith(".avhd"))
                    {
                        parent = srcMgr.GetVhdParent(path);
                        if (parent == null || parent.StartsWith(AppConsts.STR_ERROR)) return WelbelorEnum.GetErrorCode(ErrCodes.VM_MIG_GET_DISK_INFO_FAILED, "[Mig:SearchDiskChain] mig:get disk info failed:" + (parent == null ? "file not found" : parent));
                    }
                    var psvh = new PSVhdFilecs()
                    {
                        ParentPath = parent,
                        Path = path,
                        FileSize = new FileInfo(path).Length
                    };

                    if (first == null)
                    {
                        first = new MigrateFileInfo() { LastChild = psvh };
                        lock (restoreFiles) restoreFiles.Add(first);
                    }
                    first.DiskChains.Add(psvh);

                    // The recursion stops at a file with no parent, which becomes the last entry
                    // of DiskChains.
                    if (!string.IsNullOrEmpty(psvh.ParentPath))
                        return SearchDiskChain(psvh.ParentPath, restoreFiles, first, baseDiskName);
                }
            }
            catch (Exception exx)
            {
                var msgeeee = exx.Message;
                return WelbelorEnum.GetErrorCode(ErrCodes.VM_MIG_GET_DISK_INFO_FAILED, "[Mig:SearchDiskChain] " + msgeeee);
            }
            return new Tuple<int, string>(0, "success");
        }

        /// <summary>
        /// Variant that always asks the source host for the parent of the first file and then
        /// continues with SearchDiskChain without a base name; it adds to the list without a lock.
        /// </summary>
        private Tuple<int, string> SearchDiskChain1(string path, List<MigrateFileInfo> restoreFiles, MigrateFileInfo first = null)
        {
            path = ConvertPath(path);
            string parent = srcMgr.GetVhdParent(path);
            if (parent == null || parent.StartsWith(AppConsts.STR_ERROR)) return WelbelorEnum.GetErrorCode(ErrCodes.VM_MIG_GET_DISK_INFO_FAILED, "[Mig:SearchDiskChain] mig:get disk info failed:" + (parent == null ? "file not found" : parent));

            var psvh = new PSVhdFilecs()
            {
                ParentPath = parent,
                Path = path,
                FileSize = new FileInfo(path).Length
            };

            if (first == null)
            {
                first = new MigrateFileInfo() { LastChild = psvh };
                restoreFiles.Add(first);
            }
            first.DiskChains.Add(psvh);

            if (!string.IsNullOrEmpty(psvh.ParentPath))
                return SearchDiskChain(psvh.ParentPath, restoreFiles, first);
            return new Tuple<int, string>(0, "success");
        }

        /// <summary>
        /// Follows a disk's parent chain through the target manager. For each file it takes the
        /// name of the folder two levels above as a type and the folder above that as its location,
        /// keeping the first location per type, e.g. "X:\a\b\c\d.vhdx" gives type "b" at "X:\a".
        /// </summary>
        private void FetchDisks(string path, List<Tuple<string, string>> backupPoints)
        {
            var rVal = mgr.GetVhdInfo(path);
            if (rVal == null) logs.Add($"get vhd: return null");
            logs.Add($"get vhd:" + (rVal.Succeeded ? "true" : "false"));
            if (rVal.Data == null) logs.Add($"get vhd:data is null");
            if (string.IsNullOrEmpty(rVal.Data.Path)) logs.Add($"get vhd:data path is null");
            if (rVal.Succeeded && rVal.Data != null)
            {
                string rPath = rVal.Data.Path;
                rPath = rPath.Substring(0, rPath.LastIndexOf("\\"));
                rPath = rPath.Substring(0, rPath.LastIndexOf("\\"));
                var backupType = rPath.Substring(rPath.LastIndexOf("\\") + 1);
                logs.Add("backupPoint:" + backupType);
                rPath = rPath.Substring(0, rPath.LastIndexOf("\\"));
                if (!backupPoints.Exists(bp => bp.Item1 == backupType))
                    backupPoints.Add(new Tuple<string, string>(backupType, rPath));
                if (!string.IsNullOrEmpty(rVal.Data.ParentPath))
                    FetchDisks(rVal.Data.ParentPath, backupPoints);
            }
        }

        /// <summary>
        /// vmName is used as the VM ID in Get-VM -ID. Only snapshots whose names are in the list
        /// are removed. It returns true when PowerShell printed nothing, and false on output or an
        /// exception, both of which are logged.
        /// </summary>
        public bool RemoveSnapshots(string vmName, string[] snapshotNames, List<string> logs = null)
        {
            if (logs == null) logs = new List<string>();

            logs.Add($"begin remove VM snapshot. vmname:{vmName}, snapshot names:{string.Join(", ", snapshotNames)}");

            try
            {
                // Names are quoted one by one and joined into an @(...) array for the -in filter.
                string sCommand = "$vm=Get-VM -ID " + PsQuote(vmName) + ";Get-VMSnapshot -VM $vm | Where-Object {$_.Name -in @(" + string.Join(",", snapshotNames.Select(n => PsQuote(n))) + ") } | Remove-VMSnapshot";
                string rErr = PSHelper.ExecuteCommandWithProcess(Context.Connect, sCommand);
                logs.Add($"Remove Snapshot:{string.Join(",", snapshotNames)} {(string.IsNullOrEmpty(rErr) ? "success." : "failed.")}, Error:{rErr}");
                return string.IsNullOrEmpty(rErr);
            }
            catch (Exception ex)
            {

                logs.Add($"Remove Snapshot:{string.Join(",", snapshotNames)} failed, Error:{ex.Message}");
            }
            return false;
        }

        /// <summary>
        /// For each disk, derives the parent file name by cutting the file name at its last
        /// underscore and adding the base extension, e.g. "disk_ABC.avhdx" gives "disk.vhdx". It
        /// then copies the file, re-points it and merges it into that parent. Errors are only
        /// logged and the result is always success.
        /// </summary>
        private Tuple<int, string> MigrateDiskData(VmMachineInfo vm, List<PSHardDiskDrive> hardDisks, string restorePath, CopyContext copyContext)
        {
            foreach (PSHardDiskDrive hd in hardDisks)
            {
                string vPath = hd.Path;
                string dName = hd.Path.Substring(hd.Path.LastIndexOf("\\") + 1);
                string pdiskName = dName.Substring(0, dName.LastIndexOf("_"));
                if (hd.Path.EndsWith(".avhdx") || hd.Path.EndsWith(".vhdx"))
                    pdiskName += ".vhdx";
                else
                    pdiskName += ".vhd";

                string restoreDiskPath = restorePath + "\\" + dName;
                string parentDiskPath = restorePath + "\\" + pdiskName;

                CopyFile(hd.Path, restoreDiskPath, vm, copyContext, 0, 0);

                string cmd = "Set-VHD -path " + PsQuote(restoreDiskPath) + " -ParentPath " + PsQuote(parentDiskPath);
                string err = PSHelper.ExecuteCommand(null, cmd);
                if (!string.IsNullOrEmpty(err))
                    logs.Add("set p:" + err);
                else logs.Add("set p success");


                string cmd2 = "Merge-VHD -Path " + PsQuote(restoreDiskPath) + " -Destination " + PsQuote(parentDiskPath);
                string err2 = PSHelper.ExecuteCommand(null, cmd2);
                if (!string.IsNullOrEmpty(err2))
                    logs.Add("merge p:" + err2);
                else logs.Add("merge p success");

            }


            return new Tuple<int, string>(0, "success");
        }

        /// <summary>
        /// Unmaps every drive named in mappingLetters; each failure is logged and does not stop the
        /// others.
        /// </summary>
        void UnmappingDrive()
        {
            if (mappingLetters == null) return;

            foreach (string ls in mappingLetters)
            {
                string[] sp = ls.Split(',');
                foreach (string s1 in sp)
                {
                    try
                    {
                        DriveHelper.Instance.UnmappingSubDrive(s1, logs);
                    }
                    catch (Exception ex)
                    {
                        logs.Add("unmapping drive:" + s1 + " failed:" + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// 析构过程
        /// </summary>
        private void DestroyImp(bool success)
        {
            // Cleanup order: delete copied data (on failure) through ClearUp, disconnect the
            // connected share paths, then remove the shares this run created, and write the log
            // last under "importvm". Single-letter admin shares such as "D$" and the empty names
            // of local mappings are skipped. One exception stops the remaining disconnects and
            // removals.
            this.ClearUp(success);

            try
            {
                foreach (string sp in this.sharePaths)
                {
                    this.cnet.Disconnect(sp);
                }
                foreach (PathMapping mp in PathMappings)
                {
                    if (string.IsNullOrEmpty(mp.ShareName)) continue;

                    if (mp.ShareName.EndsWith("$") && mp.ShareName.Length == 2) continue;

                    mgr.DisconnectNetShare(this.cnet, mp.ShareName, false);
                    mgr.RemoveNetShare(mp.ShareName);
                }
            }
            catch (Exception ex)
            {

                logs.Add("remove share failed." + ex.Message);
            }

            LogManager.Instance.WriteInfos("importvm", logs);

        }


        /// <summary>
        /// Resolves the requested switch ID, compared without case, to a switch name on the source
        /// host. When no ID was given or it was not found, the name is empty, and local
        /// registration then runs New-VM without -SwitchName.
        /// </summary>
        private void InitVmConfig(VmMachineInfo vm)
        {
            BackupVmConfig vmb = new BackupVmConfig();

            var switchss = srcMgr.GetVMSwitch(logs);
            if (this.Context.Network != null && !string.IsNullOrEmpty(this.Context.Network.SwitchUuid))
            {
                var rsg = switchss.Find(sw => sw.Id.ToString().ToLower() == this.Context.Network.SwitchUuid.ToLower());
                if (rsg != null)
                {
                    vmb.SwitchName = rsg.Name;
                }
                else
                {
                    logs.Add("specical switch id:" + this.Context.Network.SwitchUuid + " not found.");
                    vmb.SwitchName = "";
                }
            }
            else
            {
                vmb.SwitchName = "";
            }

            vmConfig = vmb;
        }
        /// <summary>
        /// On failure, the files recorded in CurrentTask.CopyFiles and the new VM folder are added
        /// to tempCopyFiles. A local target deletes each entry as a directory, then as a file, and
        /// otherwise with RD through PowerShell, logging each failure. A remote target is sent the
        /// whole list in a ClearTempFiles command.
        /// </summary>
        private void ClearUp(bool isSuccess)
        {
            if (!isSuccess)
            {
                tempCopyFiles.AddRange(Context.CurrentTask.CopyFiles);
                tempCopyFiles.Add(Context.ShareFolderPath);
            }
            configNewPaths.Clear();


            if (mgr.IsLocal)//目标机器，如果失败，则删除数据
            {
                foreach (string s in tempCopyFiles)
                {
                    logs.Add("clear file:" + s + " ");
                    try
                    {
                        if (Directory.Exists(s))
                        {
                            Directory.Delete(s, true);
                            continue;
                        }

                        if (File.Exists(s))
                        {
                            File.Delete(s);
                        }
                        else
                        {
                            PSHelper.ExecuteCommand<bool>(Context.Connect, "RD " + PsQuote(s) + " -recurse", null);
                        }
                    }
                    catch (Exception ex)
                    {
                        logs.Add("clear up file failed:" + s + ", message:" + ex.Message);
                    }
                }
            }
            else
            {
                TransferCommand cmd = new TransferCommand()
                {
                    Command = TransCmd.ClearTempFiles,
                    CommandBodyJsonString = JsonConvert.SerializeObject(tempCopyFiles)
                };

                var jsStr = TransferClient.SendOprateCommand(Context.DesHostIP, JsonConvert.SerializeObject(cmd));
                if (jsStr.StartsWith(AppConsts.STR_ERROR))
                {
                    logs.Add(" 4127:clear cache failed:remote operation ex:" + jsStr);
                    return;
                }
                if (jsStr.StartsWith(AppConsts.STR_CODE))
                {
                    logs.Add("clear remote data error:" + jsStr);
                    return;
                }

                TransferResponse trs = JsonConvert.DeserializeObject<TransferResponse>(jsStr);
                if (trs == null) logs.Add("response is null");
                else logs.AddRange(trs.Logs);
            }

        }

        private Tuple<int, PathMapping> GetSharePath(string srcPath, bool useRootShare, bool isFile, HyperVManager useMgr = null)
        {
            string path = srcPath;
            string fileName = "";
            if (isFile)
            {
                path = srcPath.Substring(0, srcPath.LastIndexOf("\\"));
                fileName = GetFileLastName(srcPath, false);
            }

            HyperVManager manager = useMgr == null ? mgr : useMgr;

            // Mappings are cached per folder, compared without case, so several files in one
            // folder share one share and connection.
            PathMapping rPath = PathMappings.Find(p => p.Path.ToLower() == path.ToLower());

            if (rPath != null)
            {
                if (!rPath.Disks.Exists(d => d.ToLower() == fileName.ToLower()))
                    rPath.Disks.Add(fileName);

                // A cached mapping whose earlier connection failed is connected again on reuse.
                if (!rPath.ConnectSucess)
                {
                    var rVal2 = ConnectToShare(manager, path, rPath.ShareName, logs, useRootShare);
                    if (rVal2 == 0) rPath.ConnectSucess = true;
                }
                return new Tuple<int, PathMapping>(0, rPath);
            }

            // New shares are named after the task ID and the current second, e.g.
            // AR_12_20240101_120000.
            var shareName = $"AR_{Context.CurrentTask.TaskID}_{DateTime.Now.ToString("yyyyMMdd_HHmmss")}";
            string fileInfo = "";

            // A bare drive such as "D:" becomes "D:\" and uses the drive's admin share.
            if (srcPath.EndsWith(":") && srcPath.Length == 2)
            {
                path += "\\";
                useRootShare = true;
            }

            if (srcPath.Length == 3 && srcPath.Substring(1) == ":\\")
                useRootShare = true;

            // Root shares use the drive letter plus "$", e.g. "E:\data\vms" gives share "E$" and
            // remainder "data\vms", which is appended to the share path.
            if (useRootShare)
            {
                shareName = path.Substring(0, 1) + "$";
                fileInfo = path.Substring(3);
            }

            bool isConnSuccess = true;
            //if remote,connect to remote 
            if (!manager.IsLocal)
            {
                // The share is created and connected without a trailing backslash; a connection
                // failure returns the code without caching a mapping.
                if (path.EndsWith("\\")) path = path.Substring(0, path.Length - 1);
                int ec = ConnectToShare(manager, path, shareName, logs, useRootShare);
                if (ec != 0)
                {
                    isConnSuccess = false;
                    logs.Add($"Create share failed. ErrorCode:{ec}");
                    return new Tuple<int, PathMapping>(ec, null);
                }
            }
            else
            {
                // A local manager needs no share, so SharePath below is the folder itself.
                shareName = "";
            }

            rPath = new PathMapping()
            {
                Path = path,
                ShareName = shareName,
                ConnectSucess = isConnSuccess,
                SharePath = manager.IsLocal ? path : string.IsNullOrEmpty(fileInfo) ? manager.GetFullNetSharePath(shareName) : manager.GetFullNetSharePath(shareName) + "\\" + fileInfo
            };
            if (isFile) rPath.Disks.Add(fileName);

            // Added only after a successful connection, so later lookups for this folder reuse it.
            PathMappings.Add(rPath);



            return new Tuple<int, PathMapping>(0, rPath);

        }


        protected int ConnectToShare(HyperVManager useMgr, string sharePath, string shareName = null, List<string> logs = null, bool isRootDir = false)
        {
            if (logs == null) logs = new List<string>();

            // Returns 0 without doing anything whenever the target manager is local, whichever
            // manager is passed in.
            if (mgr.IsLocal) return 0;

            // Without a share name, the folder's last segment is used.
            if (string.IsNullOrEmpty(shareName)) shareName = GetFileLastName(sharePath, false);
            logs.Add("begin create conn.. path:'" + sharePath + "'");

            if (isRootDir) logs.Add($"share path is root.");

            // Root folders skip share creation, since the drive share is used as it stands.
            if (!isRootDir)
            {
                int rVal = useMgr.CreateNetShare(sharePath, shareName, null, null, null, logs);

                // A result of 0 or 22 from CreateNetShare is accepted; any other value fails with
                // VM_MIG_CREATE_SHARE_FAILED.
                if (rVal != 0 && rVal != 22)
                {
                    logs.Add($"create conn failed: {rVal}");
                    return (int)ErrCodes.VM_MIG_CREATE_SHARE_FAILED;
                }
                else
                    logs.Add("create conn success.");
            }

            logs.Add("begin conn to share");
            // The connection is recorded in sharePaths, which DestroyImp disconnects.
            bool rVal1 = useMgr.ConnectNetShare(this.cnet, shareName, sharePaths, null, null, logs, true);
            if (!rVal1)
            {
                return (int)ErrCodes.VM_MIG_CONNECT_SHARE_FAILED;
            }

            logs.Add("conn success.");
            return 0;
        }


        /// <summary>
        /// Builds the copy context for local copies from Context.TotalSize.
        /// </summary>
        private CopyContext InitCopyContext()
        {
            var cc = new CopyContext()
            {
                TotalSize = Context.TotalSize,
                CopyPercent = 86,
                Success = true,
                CurrentTask = Context.CurrentTask
            };

            // Integer arithmetic, e.g. TotalSize 1,000,000 gives 1,000,000 / 100 = 10,000, then ×
            // 100 = 1,000,000, then / 86 = 11,627.
            cc.NoticeSize = cc.TotalSize / 100 * 100 / cc.CopyPercent;

            cc.NewVmName = this.Context.DesVmName;
            cc.SupportLongPath = IsSupportLongPath;
            return cc;
        }

        /// <summary>
        /// Prepares the new VM folder and its three subfolders on the target and stores them in
        /// Context.RestoreTo. ShareFolderPath is set to the same folder, so ClearUp can delete it
        /// on failure.
        /// </summary>
        private Tuple<int, string> InitRestorePathForNewVM(VmMachineInfo vm)
        {
            logs.Add("init restore dir");

            // A remote target creates the folder itself and returns the folder it chose and the VM
            // folder name in ResponseAttach.
            if (!mgr.IsLocal)
            {
                RemoteInitDirectory rinit = new RemoteInitDirectory()
                {
                    NewVMName = Context.NewVMName,
                    TotalSize = Context.TotalSize,
                    TargetFolderPath = Context.TargetFolderPath
                };

                TransferCommand a1 = new TransferCommand();
                a1.Command = TransCmd.InitNewVmPath;
                a1.CommandBodyJsonString = JsonConvert.SerializeObject(rinit);

                string a2 = TransferClient.SendOprateCommand(Context.DesHostIP, JsonConvert.SerializeObject(a1));
                if (a2.StartsWith(AppConsts.STR_ERROR))
                {
                    logs.Add("[Remote] init path, network invoke failed:" + a2);
                    return WelbelorEnum.GetErrorCode(ErrCodesEx.MIG_INVOKE_NETWORK_FAILED, "[Mig:initNewVmPath] " + logs[logs.Count - 1]);
                }
                if (a2.StartsWith(AppConsts.STR_CODE))
                {
                    logs.Add("[remote] init path, network invoke return code:" + a2);
                    return WelbelorEnum.GetErrorCode(GetErrorValue(a2), "[Mig:initNewVmPath] " + logs[logs.Count - 1]);
                }
                TransferResponse a3 = JsonConvert.DeserializeObject<TransferResponse>(a2);
                if (a3 == null)
                    return WelbelorEnum.GetErrorCode(ErrCodes.VM_MACHINE_ED_FAILED, "[Mig:initNewVmDir] deserialize remote return string to object failed:null");

                if (a3.ErrCode != 0)
                    return WelbelorEnum.GetErrorCode(a3.ErrCode, "[Mig:initNewVmDir][remote] init path failed:" + a3.ErrMessage);

                RemoteInitDirectory rdr = JsonConvert.DeserializeObject<RemoteInitDirectory>(a3.ResponseAttach);
                // A missing target folder is taken from the remote side's choice.
                if (string.IsNullOrEmpty(Context.TargetFolderPath)) Context.TargetFolderPath = rdr.ExportPath;
                vm.ExportPath = this.FormatPath(this.Context.TargetFolderPath + "\\" + rdr.LastVMName);
                Context.ShareFolderPath = vm.ExportPath;
            }
            else
            {
                // With a target folder, free space is checked on its drive letter; without one,
                // CheckDiskSpace searches the drives and vm.ExportPath is then used as the target
                // folder.
                if (!string.IsNullOrEmpty(Context.TargetFolderPath))
                {
                    var rssc = diskHelper.CheckDiskSpace(vm, Context.ScopeWin32, (double)Context.TotalSize, logs, Context.TargetFolderPath.Substring(0, 1));

                    if (rssc != 0) return WelbelorEnum.GetErrorCode(rssc, $"[Mig:initNewVmDir][local] letter:{ Context.TargetFolderPath.Substring(0, 1)} disk space not enough:need:{ Context.TotalSize}");
                }
                else
                {
                    var rssc2 = diskHelper.CheckDiskSpace(vm, Context.ScopeWin32, (double)Context.TotalSize, logs);

                    if (rssc2 != 0) return WelbelorEnum.GetErrorCode(rssc2, "[Mig:initNewVmDir][local]  No disk with sufficient remaining space was found:need:" + Context.TotalSize.ToString());

                    Context.TargetFolderPath = vm.ExportPath;
                }

                logs.Add("create res dir.");
                // Returns a folder name that did not exist yet, or an AppConsts.STR_ERROR-prefixed
                // message.
                var newVmDir = GetAndCreateRestoreDirectoryViaPS(Context.TargetFolderPath, Context.NewVMName);
                if (newVmDir.StartsWith(AppConsts.STR_ERROR))
                    return WelbelorEnum.GetErrorCode(ErrCodes.VM_MACHINE_ED_FAILED, "[Mig:initNewVmDir][local] " + newVmDir);

                vm.ExportPath = this.FormatPath(Context.TargetFolderPath + "\\" + newVmDir);
                Context.ShareFolderPath = vm.ExportPath;
            }

            if (Context.RestoreTo == null) Context.RestoreTo = new RestorePath();

            // Every copy destination and the snapshot location are built from these three
            // subfolders of the new VM folder.
            Context.RestoreTo.HardDiskDestPath = vm.ExportPath + "\\Virtual Hard Disks";
            Context.RestoreTo.ConfigDestPath = vm.ExportPath + "\\Virtual Machines";
            Context.RestoreTo.SnapshotDestPath = vm.ExportPath + "\\Snapshots";

            // Only a local target creates the subfolders here; a remote target's folders come from
            // the InitNewVmPath request.
            if (mgr.IsLocal)
            {
                PSHelper.ExecuteCommandWithProcess(Context.Connect, "MD -path " + PsQuote(Context.RestoreTo.HardDiskDestPath));
                PSHelper.ExecuteCommandWithProcess(Context.Connect, "MD -path " + PsQuote(Context.RestoreTo.ConfigDestPath));
                PSHelper.ExecuteCommandWithProcess(Context.Connect, "MD -path " + PsQuote(Context.RestoreTo.SnapshotDestPath));
            }

            return new Tuple<int, string>(0, "success");
        }


        /// <summary>
        /// Creates a folder for the VM under targetFolderPath and returns only its name. A name
        /// that already exists gets a counter suffix, e.g. "vm" becomes "vm(1)". A null or "Error:"
        /// result from Test-Path is treated as "does not exist".
        /// </summary>
        private string GetAndCreateRestoreDirectoryViaPS(string targetFolderPath, string vmName)
        {
            string restoreDir = vmName;
            string sdToCreate = targetFolderPath + "\\" + restoreDir;

            int times = 0;

            while (true)
            {
                //first we should check this dir if exsiting or not  
                string sSult = PSHelper.ExecuteCommand(Context.Connect, "Test-Path " + PsQuote(sdToCreate));

                if (sSult == null || sSult.StartsWith("Error:") || sSult.ToLower() == "false")
                {
                    string errcmd = PSHelper.ExecuteCommandWithProcess(Context.Connect, "MD -path " + PsQuote(sdToCreate));

                    // If MD reported an error but the folder now exists, the loop runs again and
                    // picks a new name; otherwise the error is returned.
                    if (!string.IsNullOrEmpty(errcmd))
                    {
                        Thread.Sleep(1000);
                        sSult = PSHelper.ExecuteCommand(Context.Connect, "Test-Path " + PsQuote(sdToCreate));
                        if (sSult != null && !sSult.StartsWith("Error:") && sSult.ToLower() != "false")
                            continue;
                        logs.Add($"Error:create ins dir error:" + errcmd);
                        return "Error:create ins dir error:" + errcmd;
                    }

                    return restoreDir;
                }
                // times counts the existing names seen so far and becomes the next suffix.
                times++;

                if (restoreDir.EndsWith(")") && restoreDir.IndexOf("(") > 0)
                {
                    string repStr = restoreDir.Substring(restoreDir.LastIndexOf("(") - 1);
                    restoreDir = restoreDir.Replace(repStr, $"({times})");

                }
                else
                {
                    restoreDir += $"({times})";
                }

                sdToCreate = targetFolderPath + "\\" + restoreDir;
            }
        }

    }
}
