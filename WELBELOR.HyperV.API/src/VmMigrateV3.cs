/*
 * Moves a running Hyper-V virtual machine to a destination host, which is either the local
 * machine, driven through PowerShell, or a remote host, driven through TransferClient commands
 * over a relay. Migrate binds the destination manager and relay, and then ImportVM runs the whole
 * flow: it snapshots the source, walks each disk's chain with SearchDiskChain (guided by the table
 * LoadBackupFileList reads from the mount point), copies and merges the chain files into the
 * folders InitRestorePathForNewVM creates, runs two more snapshot-and-copy passes around stopping
 * the source, and ends with RegisterVM and optional power on. Shares opened by GetSharePath and
 * ConnectToShare are recorded in PathMappings, which both RegisterVM and DestroyImp read. Context,
 * logs and the cnet connection manager are shared by every step, and cleanup of snapshots, copied
 * files and shares runs in ImportVM's finally block. MigrateSnapshot is a separate two-copy flow
 * driven by a cached text file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using WELBELOR.HyperV.Common;
using AM.TransferCore;
using Newtonsoft.Json;
using RPC.CMN;
using System.Text;


namespace WELBELOR.HyperV.API
{
    /// <summary>
    /// vhdx 迁移方案,vhdx downloa
    /// </summary>
    public class VmMigrateV3 : BackupBase, IVmRestorer
    {
        /// <summary>
        /// Destination host manager, assigned only by Migrate. Its IsLocal flag decides, throughout
        /// the class, whether a step runs as local PowerShell or as a remote transfer command.
        /// </summary>
        HyperVManager mgr;
        /// <summary>
        /// Manager passed to the constructor. It reads the source VM, its disk drives, VHD headers
        /// and virtual switches.
        /// </summary>
        HyperVManager srcMgr;
        MigrateContext Context;
        List<string> logs = null;
        DiskHelper diskHelper = null;
        BackupVmConfig vmConfig = null;
        /// <summary>
        /// One entry per folder that GetSharePath has prepared. Later calls for the same folder
        /// reuse the entry, RegisterVM maps share paths back to local paths through it, and
        /// DestroyImp removes the named shares in it.
        /// </summary>
        List<PathMapping> PathMappings = null;
        /// <summary>
        /// Paths deleted by ClearUp. On failure, ClearUp first adds the copied files and the whole
        /// share folder to this list.
        /// </summary>
        List<string> tempCopyFiles = null;
        NetConnClr.CNetConnectMgr cnet = null;
        /// <summary>
        /// Each entry may hold several drive letters separated by commas. UnmappingDrive splits
        /// them and unmaps each letter separately.
        /// </summary>
        List<string> mappingLetters = null;
        List<string> configNewPaths = null;
        /// <summary>
        /// Set in ImportVM from the cache or the snapshot location. Both stay empty when neither
        /// exists, and ConvertPath and LoadBackupFileList build their lookup paths from them.
        /// </summary>
        String MountPoint = "";
        String VmWorkPath = "";
        /// <summary>
        /// Copied into every SendFileRequest by CopyFileToRemote, so all remote transfers use the
        /// same thread setting.
        /// </summary>
        int threadCount = 0;

        /// <summary>
        /// Remote merge requests, consumed one at a time by MergeVers. ConcurrentQueue allows a
        /// producer and the merge thread to use it without locks.
        /// </summary>
        ConcurrentQueue<RemoteDiskOperEntiy> queueMerges = new ConcurrentQueue<RemoteDiskOperEntiy>();
        Thread threadMerge = null;
        /// <summary>
        /// Backing fields for MergeFailedCount and MergeTimes. MergeTimes is a sum of elapsed
        /// ticks, and ImportVM logs it after the first copy pass.
        /// </summary>
        int mergeFailedCount = 0;
        long mergeTimes = 0;
        /// <summary>
        /// Result recorded by MergeVers when a merge fails. It starts as (0, "success").
        /// </summary>
        Tuple<int, string> retVal = new Tuple<int, string>(0, "success");

        /// <summary>
        /// 根据磁盘名字获取数据List
        /// </summary>
        Dictionary<String, List<MigDetail>> dicList = new Dictionary<String, List<MigDetail>>();

        /// <summary>
        /// The base class receives the context, the "MigrateV3" label and the source manager. The
        /// destination manager stays unset until Migrate. The lists are created empty here, so
        /// later code can call Add on them without null checks.
        /// </summary>
        public VmMigrateV3(MigrateContext context, HyperVManager mgr) : base(context, "MigrateV3", mgr)
        {
            this.Context = context;
            this.srcMgr = mgr;
            this.logs = context.Logs;
            this.diskHelper = new DiskHelper(this.srcMgr);
            this.PathMappings = new List<PathMapping>();
            this.tempCopyFiles = new List<string>();
            this.mappingLetters = new List<string>();
            this.configNewPaths = new List<string>();
            // TransferThread is optional. When it is missing threadCount stays 0. When it is
            // present but unparsable or 0, threadCount becomes 4.
            var threadCountStr = ConfigurationSettings.AppSettings.Get("TransferThread");
            if (!string.IsNullOrEmpty(threadCountStr)) { if (!int.TryParse(threadCountStr, out threadCount)) threadCount = 4; if (threadCount == 0) threadCount = 4; }
        }


        /// <summary>
        /// Entry point: binds the destination host manager and points the transfer client at the
        /// relay before delegating to ImportVM, so every later remote command goes through these
        /// settings.
        /// </summary>
        public Tuple<int, string> Migrate(VmMachineInfo vm, HyperVManager dstManager)
        {
            this.mgr = dstManager;
            

            //设置DST 
            TransferClient.SetTransferAddress(this.Context.RelayServer,this.Context.TransferPort,this.Context.RelayPort);
            
            // ImportVM reads mgr.IsLocal in many places, so it depends on the assignment above
            // having run first.
            return this.ImportVM(vm);
        }

        /// <summary>
        /// Runs the whole move: first snapshot, full copy of each disk chain, two incremental
        /// passes with the source stopped after the first, then registration, optional power on and
        /// cleanup. Returns a code and message, with code 0 meaning success.
        /// </summary>
        public Tuple<int, string> ImportVM(VmMachineInfo vm)
        {
            // The "SetProcess" notices carry an action name and a percent. The percent starts
            // again from 0 whenever the action name changes.
            this.OnOperationNotice("SetProcess", emVMTaskAction.ReadySourceVM.ToString(), "init.", 50);
            this.Context.VMId = vm.VmID;
            try
            {
                // The connection manager is created before anything touches the VM. ConnectToShare
                // and DestroyImp use it to connect and disconnect shares, so a failure here
                // returns 4111 before any snapshot exists.
                cnet = new NetConnClr.CNetConnectMgr();
            }
            catch (Exception ex)
            {
                logs.Add("create cnet failed:" + ex.Message);
                return WelbelorEnum.GetErrorCode((ErrCodes)4111, "create cnet failed:" + ex.Message);
            }
            this.OnOperationNotice("SetProcess", emVMTaskAction.ReadySourceVM.ToString(), "init.", 80);
            // Cancellation is polled between steps rather than interrupting them, so a cancel
            // takes effect only at the next check.
            if (Context.CurrentTask.TaskStatus == (int)TaskBackup.TaskStatus.Cancel)
            {
                logs.Add("Task has been cancelled.");
                return WelbelorEnum.GetErrorCode((ErrCodes)4051, "");
            }
            logs.Add(Environment.NewLine + "--------------------begin migrate vm----------------------");
            this.OnOperationNotice("SetProcess", emVMTaskAction.CreateVM.ToString(), "createVm.", 0);

            // The source VM is read with srcMgr. mgr is unset until Migrate assigns the
            // destination manager.
            var vmInfo = srcMgr.GetVM(vm.VmID, true, logs);
            // A missing source VM returns 4005 before any snapshot or share has been created.
            if (vmInfo == null) return new Tuple<int, string>(4005, "src vm not exist.");                        
            
            //初始化VmConfig
            InitVmConfig(vm);
            // vmConfig was just replaced by InitVmConfig, so these source values are copied onto
            // it here. RegisterVM falls back to Generation, ProcessorCount and MemoryStartup when
            // the context gives no override, and GetMountPoint below reads SnapshotFileLocation
            // when there is no cache entry.
            vmConfig.Generation = vmInfo.Generation;
            vmConfig.ProcessorCount = vmInfo.ProcessorCount;
            vmConfig.MemoryStartup = vmInfo.MemoryStartup;
            vmConfig.SnapshotFileLocation = vmInfo.SnapshotFileLocation;

            //--- 创建ss
            var restoreCotext = this.GetRestoreContext(vm.VmID);
            // VmWorkPath is the mount point's parent folder. For example, D:\cache\vm1\mnt gives
            // D:\cache\vm1. ConvertPath relies on both values.
            MountPoint = GetMountPoint(vm.VmID);
            if (!string.IsNullOrEmpty(MountPoint))
                VmWorkPath = MountPoint.Substring(0, MountPoint.LastIndexOf("\\"));
            // This first snapshot freezes the current disks so their chains can be copied while
            // the VM keeps running on new differencing files.
            var ss = this.CreateSnapshotPS(vm, true);
            // When snapshot creation fails, the error is returned as 4009 with the message from
            // CreateSnapshotPS appended.
            if (ss.Item1 != 0) return WelbelorEnum.GetErrorCode((ErrCodes)4009, "Create ss failed:" + ss.Item2);                    
            vm.TotalPercent = 3;
            OnOperationNotice("Migrate", "Import", "init path", vm.TotalPercent);
            this.OnOperationNotice("SetProcess", emVMTaskAction.CreateVM.ToString(), "createVm.", 10);

            // Set to true only after every step in the try block has passed. DestroyImp reads it
            // to decide whether the copied files must be deleted.
            bool isSuccess = false;
            PSSnapShot snapshot = null;
            List<PSSnapShot> ssList = new List<PSSnapShot>();
            // Every snapshot created is recorded in ssList so that the finally block removes them
            // even when a step fails.
            ssList.Add(ss.Item3);

            if (Context.CurrentTask.TaskStatus == (int)TaskBackup.TaskStatus.Cancel)
            {
                logs.Add("Task has been cancelled.");
                return WelbelorEnum.GetErrorCode((ErrCodes)4051, "Task has been cancelled.");
            }

            // Stays null until InitCopyContext runs. From then on, its Success and ErrorMessage
            // carry copy failures from the local copy helpers and the remote transfer branches.
            CopyContext copyContext = null;
            
            try
            {
                //为什么没用 ss.Item3,是ss里的信息不够
                List<PSHardDiskDrive> psHardDisks = srcMgr.GetVMHardDrive(vm.Name, vm.VmID, this.logs);
                this.OnOperationNotice("SetProcess", emVMTaskAction.CreateVM.ToString(), "createVm.", 20);

                //---------  上传所有VHDx第一个快照(最为久远的快照) 首次全量
                DateTime dt = DateTime.Now;
                // Gets one MigrateFileInfo per disk. Its DiskChains list goes from the disk's top
                // file down to its oldest base.
                List<MigrateFileInfo> migrateFiles = new List<MigrateFileInfo>();
                // The worker tasks only read dicList, which LoadBackupFileList fills before any
                // task starts, so the table needs no lock. searchErr keeps the first error
                // reported, and it is written only inside the lock on migrateFiles.
                List<System.Threading.Tasks.Task> taskSearchChains = new List<System.Threading.Tasks.Task>();
                Tuple<int, string> searchErr = null;
                //预加载
                LoadBackupFileList();


                // One task per disk walks its parent chain. All tasks append to the shared
                // migrateFiles list.
                foreach (var hd in psHardDisks)
                {
                    //修改最新的快照
                    SetVHD(hd.Path);

                    //取得所有磁盘
                    System.Threading.Tasks.Task t = System.Threading.Tasks.Task.Run(() =>
                    {
                        // Each task fills its own list and merges it into migrateFiles under the
                        // lock. The lambda captures hd, and a C# foreach variable is fresh on each
                        // iteration, so every task sees its own disk.
                        List<MigrateFileInfo> chainFiles = new List<MigrateFileInfo>();
                        var tuple = SearchDiskChain(hd.Path, chainFiles);
                        lock (migrateFiles)
                        {
                            migrateFiles.AddRange(chainFiles);
                            // A chain that fails part way still adds the entries it found, but the
                            // error stored here makes ImportVM return once all tasks have
                            // finished.
                            if (tuple.Item1 != 0)
                            {
                                logs.Add("search disk ch err:" + tuple.Item2);
                                if (searchErr == null) searchErr = tuple;
                            }
                        }
                    });
                    taskSearchChains.Add(t);
                }
                //等待 所有磁盘读取完毕
                System.Threading.Tasks.Task.WaitAll(taskSearchChains.ToArray());
                // Returned inside the try block, so the finally block still removes the first
                // snapshot and runs DestroyImp.
                if (searchErr != null) return searchErr;
                var timeSpan = new TimeSpan(DateTime.Now.Ticks - dt.Ticks);
                logs.Add("search disk finish. " + timeSpan.ToString());
                
                this.OnOperationNotice("SetProcess", emVMTaskAction.CreateVM.ToString(), "createVm.", 70);

                //计算大小
                Context.TotalSize = migrateFiles.Sum(mf => mf.DiskChains.Sum(dc => dc.FileSize));


                if (Context.CurrentTask.TaskStatus == (int)TaskBackup.TaskStatus.Cancel)
                {
                    logs.Add("Task has been cancelled.");
                    return WelbelorEnum.GetErrorCode((ErrCodes)4051, "Task has been cancelled.");
                }

                // This creates the destination folder layout and sets Context.RestoreTo, which the
                // copy loop below depends on.
                int value = InitRestorePathForNewVM(vm);
                // The code from InitRestorePathForNewVM is converted to ErrCodes without being
                // changed. It can be a remote code, a disk-space code, 4115, 4127, or -1 or -2
                // from GetErrorValue.
                if (value != 0) return WelbelorEnum.GetErrorCode((ErrCodes)Enum.ToObject(typeof(ErrCodes), value), "");
                logs.Add("init restore dir complete.");                

                this.OnOperationNotice("SetProcess", emVMTaskAction.CreateVM.ToString(), "createVm.", 80);
                
                // Built here because InitCopyContext reads Context.TotalSize, which was summed
                // just above from the chain file sizes.
                copyContext = InitCopyContext();
                copyContext.SetAction(emVMTaskAction.DownloadDisk.ToString());
                // For a local destination, the share folder is registered in PathMappings so
                // RegisterVM can map share paths back to local ones.
                if (mgr.IsLocal)
                {
                    var share = GetSharePath(Context.ShareFolderPath, false, false, mgr);
                    if (share.Item2 == null)
                    {
                        logs.Add("create to target path share failed.");
                        return WelbelorEnum.GetErrorCode((ErrCodes)Enum.ToObject(typeof(ErrCodes), share.Item1), "");
                    }
                }
                this.OnOperationNotice("SetProcess", emVMTaskAction.CreateVM.ToString(), "createVm.", 90);
                //-------- 获取补偿路径                
                List<string> newDiskPath = new List<string>();

                //-------------- 开始一阶拷贝
                logs.Add("cp disk1.");
                OnOperationNotice("SetProcess", emVMTaskAction.DownloadDisk.ToString(), "copydisk.", 0);
                if (Context.CurrentTask.TaskStatus == (int)TaskBackup.TaskStatus.Cancel)
                {
                    logs.Add("Task has been cancelled.");
                    return WelbelorEnum.GetErrorCode((ErrCodes)4051, "Task has been cancelled.");
                }
                // Running total of the bytes sent in this pass. It is passed as CurrentLength so
                // the remote progress covers all chains together, against Context.TotalSize.
                long currentLength = 0;
                {
                    //首次全量                    
                    var dtCopyTime = DateTime.Now;
                    // DiskChains is ordered from the newest child to the oldest base, so walking
                    // the index downwards copies the base first. Index 0 is skipped, because that
                    // is the live child, which the snapshot passes copy later.
                    foreach (MigrateFileInfo hdm in migrateFiles)
                    {
                        // parent is reset for every disk. A chain of one file, such as a disk with
                        // no snapshots, has Count 1, so the loop body never runs: nothing is
                        // copied here and nothing is added to newDiskPath for that disk.
                        string parent = "";
                        // For a chain of 4 files, i runs 3, 2, 1. File 3 becomes the parent, and
                        // files 2 and 1 are merged into it one after another.
                        for (int i = hdm.DiskChains.Count - 1; i >= 1; i--)
                        {
                            //-- 进行等量结构的上传 V2
                            string realSourcePath = ConvertPath(hdm.DiskChains[i].Path);
                            // With isFile true, GetSharePath shares the file's folder on the
                            // source host through srcMgr. Chain files in the same folder reuse
                            // that one mapping.
                            var sourceShare = GetSharePath(realSourcePath, false, true, srcMgr);
                            if (sourceShare.Item2 == null)
                            {
                                logs.Add("create to source path share failed.");
                                return WelbelorEnum.GetErrorCode((ErrCodes)Enum.ToObject(typeof(ErrCodes), sourceShare.Item1), "");
                            }
                            // The source is read through a share that points at its folder, using
                            // only the file name.
                            string sourcepc = Path.Combine(sourceShare.Item2.SharePath, realSourcePath.Substring(realSourcePath.LastIndexOf("\\") + 1));
                            // The file keeps its source name in the destination disk folder. For
                            // example, D:\vm\Virtual Hard Disks\a_1.avhdx goes to
                            // HardDiskDestPath\a_1.avhdx.
                            string target1 = Context.RestoreTo.HardDiskDestPath + "\\" + realSourcePath.Substring(realSourcePath.LastIndexOf("\\") + 1);

                            //-------- 如果是vmHost,,需要设置临时文件 到源, 
                            if (mgr.IsLocal)
                            {
                                // The destination folder is prepared with the destination manager.
                                // For a local destination, GetSharePath stores the folder itself
                                // as SharePath, so target1 stays a local path.
                                var target1Share = GetSharePath(target1, false, true, mgr);
                                if (target1Share.Item2 == null)
                                {
                                    logs.Add("create to the second target path share failed .");
                                    return WelbelorEnum.GetErrorCode((ErrCodes)Enum.ToObject(typeof(ErrCodes), target1Share.Item1), "");
                                }
                                target1 = Path.Combine(target1Share.Item2.SharePath, realSourcePath.Substring(realSourcePath.LastIndexOf("\\") + 1));
                                // A local copy goes share to share, and its failure is reported
                                // only through copyContext.
                                this.CopyFile(sourcepc, target1, vm, copyContext, 0, 0);
                                if (!copyContext.Success) return WelbelorEnum.GetErrorCode((ErrCodes)4102, copyContext.ErrorMessage);
                            }
                            else
                            {
                                //重新构造文件下载结构
                                SendFileRequest sr = new SendFileRequest { TargetServerIP = Context.DesHostIP, FilePath = sourcepc, DestPath = target1, CurrentLength = currentLength, ProgressLength = Context.TotalSize };
                                // CurrentLength and ProgressLength let the transfer report overall
                                // progress instead of progress for this one file.
                                Tuple<int, string> ret = CopyFileToRemote(sr, emVMTaskAction.DownloadDisk.ToString());
                                if (ret.Item1 != 0)
                                {
                                    copyContext.Success = false;
                                    copyContext.ErrorMessage = ret.Item2;
                                    return ret;
                                }
                                // FileSize is the source file length that SearchDiskChain read
                                // through FileInfo.
                                currentLength += hdm.DiskChains[i].FileSize;
                                // Remote copied files are recorded so that ClearUp can delete them
                                // if the migration fails.
                                Context.CurrentTask.CopyFiles.Add(target1);
                            }
                            //--- 设置父
                            if (string.IsNullOrEmpty(parent))
                            {
                                // The first file copied for a chain is its oldest ancestor, so it
                                // becomes the merge destination, and its path is what later passes
                                // and RegisterVM look for.
                                parent = target1;
                                newDiskPath.Add(parent);
                            }
                            else
                            {
                                if (mgr.IsLocal)
                                {
                                    //合并vhd
                                    string cmdSetVhd = @"Set-vhd -path """ + EscapePS(target1) + @""" -ParentPath """ + EscapePS(parent) + @"""";
                                    String result = PSHelper.ExecuteCommandWithProcess(Context.Connect, cmdSetVhd);
                                    if (!string.IsNullOrEmpty(result))
                                        result = PSHelper.ExecuteCommandWithProcess(Context.Connect, cmdSetVhd + " -IgnoreIdMismatch");

                                    //合并vhd
                                    string cmdMerge = @"Merge-vhd -path """ + EscapePS(target1) + @""" -Destination """ + EscapePS(parent) + @"""";
                                    // The child is merged into the oldest copied file. parent is
                                    // not moved in the local branch, so every later file of the
                                    // chain also merges into that same base.
                                    result = PSHelper.ExecuteCommandWithProcess(Context.Connect, cmdMerge);
                                    if (!string.IsNullOrEmpty(result))
                                    {
                                        return WelbelorEnum.GetErrorCode((ErrCodes)4120, "");
                                    }
                                }
                                else
                                {
                                    // The remote host receives the pair as JSON in a MergeSSFile
                                    // command, with ParentPath as the file to merge into.
                                    RemoteDiskOperEntiy rdOper = new RemoteDiskOperEntiy { ParentPath = parent, Path = target1 };
                                    TransferCommand tcMergeCmd = new TransferCommand() { Command = TransCmd.MergeSSFile, CommandBodyJsonString = JsonConvert.SerializeObject(rdOper) };
                                    string result = TransferClient.SendOprateCommand(Context.DesHostIP, JsonConvert.SerializeObject(tcMergeCmd));
                                    // Transfer replies use three forms: "Error:" for a transport
                                    // failure, "Code:n:msg" for a remote error code, and otherwise
                                    // a JSON body.
                                    if (result.StartsWith("Error:"))
                                    {
                                        logs.Add("merge err4127:" + result);
                                        return WelbelorEnum.GetErrorCode((ErrCodes)4127, "");
                                    }
                                    else if (result.StartsWith("Code:"))
                                    {
                                        logs.Add("migreate merge failed:" + result);
                                        return GetErrorCode(result);
                                    }
                                    // The first-pass merge reply is read as RemoteDiskOperEntiy
                                    // and checked through ErrorCode. A null body or a non-zero
                                    // code returns 4120.
                                    RemoteDiskOperEntiy rdResult = JsonConvert.DeserializeObject<RemoteDiskOperEntiy>(result);
                                    if (rdResult == null || rdResult.ErrorCode != 0)
                                    {
                                        logs.Add("merge err4120:" + result);
                                        return WelbelorEnum.GetErrorCode((ErrCodes)4120, "");
                                    }
                                    // In the remote branch, parent moves to the child just merged.
                                    // The remote merge command takes that newer file as the next
                                    // ParentPath.
                                    if(!mgr.IsLocal) parent = target1;
                                    // Remote log lines are appended to the local log, so one log
                                    // file holds both sides.
                                    logs.AddRange(rdResult.Logs);
                                }

                            }
                        }
                    }
                    // Elapsed time is logged as raw ticks, in 100-nanosecond units.
                    var dtCopyTimeSpan = DateTime.Now.Ticks - dtCopyTime.Ticks;
                    logs.Add("First transfer Times:" + dtCopyTimeSpan.ToString());
                }
                // MergeTimes grows only inside MergeVers. It is shown as a TimeSpan built from the
                // summed ticks.
                logs.Add("MergeTimes:" + new TimeSpan(MergeTimes).ToString());            

                ////--------- 处理快照 --------------- 由于是两个阶段.故个迭代 migageSnapDisk 两次
                int executeTimes = 0;
                // Exactly two passes. Pass 0 copies changes made while the VM ran. After it, the
                // source is stopped, and pass 1 copies the final changes.
                do
                {
                    // Progress starts again for each pass, measured against the totalSize computed
                    // below instead of Context.TotalSize.
                    currentLength = 0;
                    // Pass 0 reports as TransferDisk1 and pass 1 as TransferDisk2. The copy
                    // context and notices are switched to the same action name.
                    string taskAction = executeTimes == 0 ? emVMTaskAction.TransferDisk1.ToString() : emVMTaskAction.TransferDisk2.ToString();
                    OnOperationNotice("SetProcess", taskAction, taskAction, 0);
                    copyContext.SetAction(taskAction);
                    logs.Add(string.Format("begin migrate ss,times:{0}", executeTimes + 1));
                    // A new snapshot turns the current differencing files into read-only copies,
                    // so each one can be copied consistently.
                    var ssNext = this.CreateSnapshotPS(vm, true);
                    // A failure returns 4009, with the pass number (starting at 1) and the
                    // snapshot error in the message.
                    if (ssNext.Item1 != 0) return WelbelorEnum.GetErrorCode((ErrCodes)4009, string.Format("migrate ss, times:{0},Create ss failed:", executeTimes + 1) + ssNext.Item2);
                    snapshot = ssNext.Item3;
                    // It is inserted at the front so cleanup removes the newest snapshot first.
                    ssList.Insert(0, ssNext.Item3);
                    if (Context.CurrentTask.TaskStatus == (int)TaskBackup.TaskStatus.Cancel)
                    {
                        logs.Add("Task has been cancelled.");
                        return WelbelorEnum.GetErrorCode((ErrCodes)4051, "Task has been cancelled.");
                    }

                    //计算大小
                    long totalSize = 0;
                    // This sums only the current top-level files, as the progress total for this
                    // pass.
                    foreach (var hd in psHardDisks)
                    {
                        string realPath = ConvertPath(hd.Path);
                        var v = srcMgr.GetVhdInfo(realPath);
                        // A disk whose header cannot be read adds nothing, so its bytes are left
                        // out of the progress total but still copied.
                        if (v.Succeeded && v.Data != null) totalSize += v.Data.FileSize;
                    }

                    foreach (var hd in psHardDisks)
                    {
                        // Each disk's current file is copied under its own name into the
                        // destination disk folder.
                        SetVHD(hd.Path);
                        string realSourcePath = ConvertPath(hd.Path);
                        string sourcepc = realSourcePath;
                        // Built from the real on-disk name, just like the first pass, so a file
                        // named a_2.avhdx lands as HardDiskDestPath\a_2.avhdx next to the files
                        // copied earlier.
                        string target1 = Context.RestoreTo.HardDiskDestPath + "\\" + realSourcePath.Substring(realSourcePath.LastIndexOf("\\") + 1);
                        // Filled only in the remote branch, because remote merges go into the
                        // direct parent and local merges go into the base from newDiskPath.
                        string remoteParent = "";
                        if (mgr.IsLocal)
                        {
                            //-- 进行等量结构的上传 V2
                            var sourceShare = GetSharePath(realSourcePath, false, true, srcMgr);
                            if (sourceShare.Item2 == null)
                            {
                                logs.Add(string.Format("migrate ss,times:{0},create to source path share failed.", executeTimes + 1));
                                return WelbelorEnum.GetErrorCode((ErrCodes)Enum.ToObject(typeof(ErrCodes), sourceShare.Item1), "");
                            }
                            sourcepc = Path.Combine(sourceShare.Item2.SharePath, realSourcePath.Substring(realSourcePath.LastIndexOf("\\") + 1));

                            // For a local destination, the share mapping holds the plain folder,
                            // so target1 becomes that folder plus the file name.
                            var target2Share = GetSharePath(target1, false, true, mgr);
                            if (target2Share.Item2 == null)
                            {
                                logs.Add(string.Format("migrate times:{0},create to the second target path share failed .", executeTimes + 1));
                                return WelbelorEnum.GetErrorCode((ErrCodes)Enum.ToObject(typeof(ErrCodes), target2Share.Item1), "");
                            }
                            target1 = Path.Combine(target2Share.Item2.SharePath, realSourcePath.Substring(realSourcePath.LastIndexOf("\\") + 1));
                            // CopyFileV2 takes the real local source path, not sourcepc. The share
                            // built above is still registered in PathMappings.
                            this.CopyFileV2(realSourcePath, target1, vm, copyContext, 0, 0);
                            if (!copyContext.Success) return WelbelorEnum.GetErrorCode((ErrCodes)4102, copyContext.ErrorMessage);
                        }
                        else
                        {
                            // The header of the file about to be copied gives its source parent.
                            // In pass 0 that parent was copied by the first pass, and in pass 1 it
                            // is the file copied in pass 0.
                            var v = srcMgr.GetVhdInfo(realSourcePath);
                            // The remote parent is the source parent's file name placed in the
                            // destination disk folder, which the first copy pass created.
                            remoteParent = v.Data.ParentPath;
                            // Only the parent's file name is kept. For example, a source parent
                            // D:\vm\Virtual Hard Disks\a_1.avhdx becomes
                            // HardDiskDestPath\a_1.avhdx.
                            remoteParent = Context.RestoreTo.HardDiskDestPath + "\\" + remoteParent.Substring(remoteParent.LastIndexOf("\\") + 1);
                            //重新构造文件下载结构
                            SendFileRequest sr = new SendFileRequest { TargetServerIP = Context.DesHostIP, FilePath = sourcepc, Length = v.Data.FileSize, DestPath = target1, ProgressLength = totalSize, CurrentLength = currentLength };
                            // Length is sent only in these snapshot passes. The first pass leaves
                            // it unset.
                            Tuple<int, string> ret = CopyFileToRemote(sr, taskAction);
                            if (ret.Item1 != 0)
                            {
                                copyContext.Success = false;
                                copyContext.ErrorMessage = ret.Item2;
                                return ret;
                            }
                            currentLength += v.Data.FileSize;
                        }

                        //--- 设置父
                        string parent = "";
                        // This finds the merged base from the first pass by the disk's base name.
                        // A disk without one is left unmerged and skipped.
                        string baseName = GetAVHDXBaseName(hd.Path);
                        // Matching ignores case. A base name such as a.vhdx matches a stored path
                        // such as E:\x\Virtual Hard Disks\a.vhdx.
                        foreach (string item in newDiskPath)
                        {
                            if (item.ToLower().EndsWith(baseName.ToLower()))
                            {
                                parent = item;
                                break;
                            }
                        }
                        // The continue skips merging only. The file has already been copied.
                        if (string.IsNullOrEmpty(parent)) continue;

                        // The local merge uses the same relink, retry and merge sequence as the
                        // first pass, with the chain's base as the destination.
                        if (mgr.IsLocal)
                        {
                            //合并vhd
                            string cmdSetVhd = @"Set-vhd -path """ + EscapePS(target1) + @""" -ParentPath """ + EscapePS(parent) + @"""";
                            String result = PSHelper.ExecuteCommandWithProcess(Context.Connect, cmdSetVhd);
                            if (!string.IsNullOrEmpty(result))
                                result = PSHelper.ExecuteCommandWithProcess(Context.Connect, cmdSetVhd + " -IgnoreIdMismatch");
                            //合并
                            string cmdMerge = @"Merge-vhd -path """ + EscapePS(target1) + @""" -Destination """ + EscapePS(parent) + @"""";
                            result = PSHelper.ExecuteCommandWithProcess(Context.Connect, cmdMerge);
                            if (!string.IsNullOrEmpty(result))
                            {
                                logs.Add("merge err4120:" + result);
                                return WelbelorEnum.GetErrorCode((ErrCodes)4120, "");
                            }
                        }
                        else
                        {
                            // The remote merge targets remoteParent, the copied direct parent,
                            // rather than the base found above, which the remote branch uses only
                            // to decide whether to merge.
                            RemoteDiskOperEntiy rdOper = new RemoteDiskOperEntiy { ParentPath = remoteParent, Path = target1 };
                            TransferCommand tcMergeCmd = new TransferCommand() { Command = TransCmd.MergeSSFile, CommandBodyJsonString = JsonConvert.SerializeObject(rdOper) };
                            string result = TransferClient.SendOprateCommand(Context.DesHostIP, JsonConvert.SerializeObject(tcMergeCmd));
                            if (result.StartsWith("Error:"))
                            {
                                logs.Add(string.Format("merge {0} err4127:", executeTimes) + result);
                                return WelbelorEnum.GetErrorCode((ErrCodes)4127, "");
                            }
                            else if (result.StartsWith("Code:"))
                            {
                                logs.Add(string.Format("migrate merge ss:[{0}] failed:", executeTimes) + result);
                                return GetErrorCode(result);
                            }
                            // These snapshot-pass merge replies are read as TransferResponse and
                            // checked through ErrCode, unlike the first pass, which reads
                            // RemoteDiskOperEntiy.
                            TransferResponse trMerge = JsonConvert.DeserializeObject<TransferResponse>(result);
                            if (trMerge == null || trMerge.ErrCode != 0)
                            {
                                logs.Add("merge err4120:" + result);
                                return WelbelorEnum.GetErrorCode((ErrCodes)4120, "");
                            }
                            logs.AddRange(trMerge.Logs);
                        }
                    }

                    //计算新psHardDisk
                    if (executeTimes == 0) psHardDisks = srcMgr.GetVMHardDrive(vm.Name, vm.VmID, logs);
                    executeTimes++;
                    // Runs only after pass 0, so the second loop iteration copies changes made up
                    // to the moment the source stopped.
                    if (executeTimes == 1)
                    {
                        //关闭虚拟机
                        logs.Add("send power off cmd.");
                        // Stopping the source after pass 0 means pass 1 captures a quiescent final
                        // state. A stop failure is only logged, and the pass still runs.
                        Thread.Sleep(1000);
                        OnOperationNotice("SetProcess", emVMTaskAction.PowerOffSourceVM.ToString(), "power off src vm", 0);
                        // The VM is found by ID rather than by name, so a name shared with another
                        // VM does not matter.
                        string cmdStopVm = "$vm=Get-VM -ID \"" + vm.VmID + "\";Stop-VM -vm $vm";
                        string stopResult = PSHelper.ExecuteCommandWithProcess(Context.Connect, cmdStopVm);
                        logs.Add(!string.IsNullOrEmpty(stopResult) ? "power off src vm failed:" + stopResult : "power off src success.");
                    }
                    ss = ssNext;
                    snapshot = null;
                } while (executeTimes < 2);

                //reset disk path
                foreach (var hd in psHardDisks)
                {
                    // Paths are converted to their real on-disk form, so RegisterVM can match them
                    // by base name against the merged files.
                    hd.Path = ConvertPath(hd.Path);
                }

                // RegisterVM receives the controller layout from psHardDisks and the merged base
                // files from newDiskPath. It attaches the merged files, looked up by base name.
                var regResult = RegisterVM(vm, psHardDisks, newDiskPath);
                // A registration failure returns its code. isSuccess stays false, so the finally
                // block deletes the copied files.
                if (regResult.Item1 != 0) return regResult;

                // A power-on failure is reported through a notice, but the method still returns
                // success, because the VM is already registered.
                if (Context.DesPowerOn)
                {
                    OnOperationNotice("SetProcess", emVMTaskAction.PowerOnTargetVM.ToString(), "power on taget vm.", 0);
                    DateTime dtPowerOn = DateTime.Now;
                    logs.Add("begin power on target.");
                    int powerOnResult = 0;
                    // The local start runs through Context.Connect. Any output is treated as
                    // failure and reported with 4121.
                    if (mgr.IsLocal)
                    {
                        // The new VM's ID comes from RegisterVM, either the 36-character GUID from
                        // New-VM or the remote reply.
                        string value1 = PSHelper.ExecuteCommandWithProcess(Context.Connect, "$vm=Get-VM -ID " + Context.NewVMID + ";Start-VM -VM $vm");
                        if (!string.IsNullOrEmpty(value1))
                        {
                            logs.Add("power on vm failed:" + value1);
                            OnOperationNotice("SetTaskFinished", "", "PowerOn failed,reason:" + value1, 4121);
                            powerOnResult = -1;
                        }
                    }
                    else
                    {
                        // The body of this command is the raw VM ID string, not JSON like the
                        // other transfer commands.
                        TransferCommand tcMigCmd = new TransferCommand() { Command = TransCmd.PowerOn, CommandBodyJsonString = Context.NewVMID };
                        var powerOn = TransferClient.SendOprateCommand(Context.DesHostIP, JsonConvert.SerializeObject(tcMigCmd));
                        // Remote power-on failures are reported as notices, with 4127 for "Error:"
                        // replies, 4128 for "Code:" replies and 4121 for a failed response body.
                        if (powerOn.StartsWith("Error:"))
                        {
                            logs.Add("power on vm failed:remote operation ex:" + powerOn);
                            OnOperationNotice("SetTaskFinished", "", "PowerOn failed,remote operation ex:" + powerOn, 4127);
                            powerOnResult = -1;
                        }
                        else if (powerOn.StartsWith("Code:"))
                        {
                            logs.Add("power on vm failed:connect to remote failed:" + powerOn);
                            OnOperationNotice("SetTaskFinished", "", "PowerOn failed,connect to remote failed:" + powerOn, 4128);
                            powerOnResult = -1;
                        }
                        else
                        {
                            TransferResponse trPowerOn = JsonConvert.DeserializeObject<TransferResponse>(powerOn);
                            if (trPowerOn == null || trPowerOn.ErrCode != 0)
                            {
                                string reason = trPowerOn == null ? "" : trPowerOn.ErrMessage;
                                logs.Add("power on vm failed:" + reason);
                                OnOperationNotice("SetTaskFinished", "", "PowerOn failed,reason:" + reason, 4121);
                                powerOnResult = -1;
                            }
                        }
                    }
                    // The time spent is logged as raw ticks.
                    logs.Add("step finish power on vm:" + (DateTime.Now.Ticks - dtPowerOn.Ticks).ToString());
                    OnOperationNotice("SetProcess", "", "PowerOn", 70);
                    if (powerOnResult == 0) logs.Add("power on migrate VM success.");
                }
                OnOperationNotice("SetProcess", emVMTaskAction.ExportConfig.ToString(), "migrate vm finaly", 0);
                logs.Add("migrate vm success.");
                // Set only at this point, so a return anywhere above leaves it false and
                // DestroyImp treats the run as failed.
                isSuccess = true;
            }
            catch (Exception e)
            {
                // An exception is logged, reported with a -2 notice and returned as 4117. The
                // finally block still removes the snapshots and cleans up.
                logs.Add("migrate vm failed:" + e.Message);
                OnOperationNotice("MigrateVM", "Migrate VM", "Migrate failed:" + e.Message, -2);
                return WelbelorEnum.GetErrorCode((ErrCodes)4117, "Migrate failed:" + e.Message);
            }
            finally
            {
                try
                {
                    // The merge thread is only ever started elsewhere. Aborting stops it looping
                    // forever on an empty queue.
                    if (threadMerge != null)
                        threadMerge.Abort();
                }
                catch { }
                //Clean SS
                foreach (var ss2 in ssList)
                {
                    // Entries without a name are skipped. Each removal is followed by a
                    // five-second pause, so three snapshots add at least fifteen seconds to
                    // cleanup.
                    if (ss2 == null || string.IsNullOrEmpty(ss2.Name)) continue;
                    // The VM ID is passed as RemoveSnapshots' first argument, which that method
                    // places after Get-VM -ID.
                    RemoveSnapshots(vm.VmID, new string[] { ss2.Name }, logs);
                    Thread.Sleep(5000);
                }
                // DestroyImp deletes copied files on failure, removes the shares and writes the
                // log. It runs on every exit path.
                DestroyImp(isSuccess);
                // Mapped drives are released after DestroyImp has removed the shares and written
                // the log.
                UnmappingDrive();
            }
            // Reached only when the try block ran to its end. Every earlier return inside it still
            // passes through the finally block.
            return new Tuple<int, string>(0, "Migrate vm success");
        }

        /// <summary>
        /// Builds a restore context from the instant-recovery cache. The backup location is an
        /// iSCSI target when TargetIQN is set, and otherwise the parent of the mounted VHD.
        /// </summary>
        RestoreContext GetRestoreContext(string vmID)
        {
            InstantCache instCache = InstantCache.GetCache(vmID);
            string pathBackupFolderFull = "";
            // The iSCSI form is a URL built from the cached server IP, a fixed port and the target
            // IQN.
            if (instCache != null && !string.IsNullOrEmpty(instCache.TargetIQN)) pathBackupFolderFull = "iscsi://" + instCache.ServerIP + ":3261/" + instCache.TargetIQN; 
            else if (instCache != null)
            {
                var vhdInfo = srcMgr.GetVhdInfo(instCache.MountFile);
                // The backup folder is taken as the parent path from the mounted VHD's header.
                pathBackupFolderFull = vhdInfo.Data.ParentPath;
            }
            RestoreContext context = new RestoreContext
            {
                BackupFileFullFolder = pathBackupFolderFull,
                BackupFileList = new List<RestoreFileInfo>()
            };
            context.LocationType = (instCache != null && !string.IsNullOrEmpty(instCache.TargetIQN)) ? BackupLocationType.Iscsi : BackupLocationType.LocalFolder;
            context.VmName = Context.VmName;
            context.iTaskID = Context.iTaskID;
            context.VMId = Context.VMId;            
            context.IsImport = true;
            context.GenerateNewId = true;
            context.UserName = Context.DesUserName;
            context.Password = Context.DesPassword;
            context.TargetFolderPath = Context.TargetFolderPath;
            context.NewVMName = Context.NewVMName;
            context.CpuCores = Context.CpuCores;
            context.MemorySize = Context.MemorySize;            
            // The backup file list is copied from the migrate context, so the restore context
            // starts with the same entries.
            context.BackupFileList.AddRange(Context.BackupFileList);
            return context;
        }

        #region 合并线程
        /// <summary>
        /// Setters use Interlocked so the merge thread's writes are published to other threads.
        /// </summary>
        int MergeFailedCount { get { return mergeFailedCount; } set { Interlocked.Exchange(ref mergeFailedCount, value); } }
        long MergeTimes { get { return mergeTimes; } set { Interlocked.Exchange(ref mergeTimes, value); } }
        /// <summary>
        /// Background consumer of queueMerges. It sleeps 10 seconds when the queue is empty, runs
        /// each remote merge, and on the first failure records retVal and marks the task cancelled
        /// so the main flow stops.
        /// </summary>
        private void MergeVers()
        {
            while (true)
            {
                // An empty queue is polled every ten seconds. The loop ends only by returning
                // after a failed merge.
                if (queueMerges.Count == 0)
                {
                    Thread.Sleep(10000);
                    continue;
                }
                var dtBegin = DateTime.Now;
                RemoteDiskOperEntiy rdOper = null;
                bool b = this.queueMerges.TryDequeue(out rdOper);
                // A failed dequeue leaves rdOper null, and the thread waits five seconds before
                // trying again.
                if (rdOper == null)
                {
                    Thread.Sleep(5000);
                    continue;
                }

                //合并                
                TransferCommand tcMergeCmd = new TransferCommand() { Command = TransCmd.MergeDiskFile, CommandBodyJsonString = JsonConvert.SerializeObject(rdOper) };
                string result = TransferClient.SendOprateCommand(Context.DesHostIP, JsonConvert.SerializeObject(tcMergeCmd));
                if (result.StartsWith("Error:"))
                {
                    logs.Add("merge err4127:" + result);
                    this.retVal = WelbelorEnum.GetErrorCode((ErrCodes)4127, "");
                    MergeFailedCount = 1;
                    // Setting the task to Cancel makes the next cancellation check in the main
                    // flow return, and CopyFileToRemote uses it to cancel a running transfer.
                    Context.CurrentTask.TaskStatus = (int)TaskBackup.TaskStatus.Cancel;
                    return;
                }
                else if (result.StartsWith("Code:"))
                {
                    logs.Add("migreate merge failed:" + result);
                    this.retVal = GetErrorCode(result);
                    MergeFailedCount = 1;
                    Context.CurrentTask.TaskStatus = (int)TaskBackup.TaskStatus.Cancel;
                    return;
                }
                RemoteDiskOperEntiy rdResult = JsonConvert.DeserializeObject<RemoteDiskOperEntiy>(result);
                if (rdResult == null || rdResult.ErrorCode != 0)
                {
                    logs.Add("merge err4120:" + result);
                    this.retVal = WelbelorEnum.GetErrorCode((ErrCodes)4120, "");
                    MergeFailedCount = 1;
                    Context.CurrentTask.TaskStatus = (int)TaskBackup.TaskStatus.Cancel;
                    return;
                }

                long t = DateTime.Now.Ticks - dtBegin.Ticks;                
                // Only successful merges add their elapsed ticks, so MergeTimes sums the time
                // spent on completed merges.
                MergeTimes += t;
                logs.AddRange(rdResult.Logs);
            }
        }

        /// <summary>
        /// Parses "Code:n:msg" into (n, msg). Fewer than 3 parts, an unparsable code, or code 0
        /// gives (-1, "Unknown error"). Text after a third colon is dropped.
        /// </summary>
        public static Tuple<int, string> GetErrorCode(string resource)
        {
            // For example, "Code:4065:share failed" gives (4065, "share failed"). "Code:12:a:b"
            // gives (12, "a"). "Code:x:y" gives (-1, "Unknown error"), because int.TryParse leaves
            // code at 0 when parsing fails.
            string[] vals = resource.Split(':');
            if (vals.Length < 3) return new Tuple<int, string>(-1, "Unknown error");
            int code = -1;
            int.TryParse(vals[1], out code);
            if (code == 0) return new Tuple<int, string>(-1, "Unknown error");
            return new Tuple<int, string>(code, vals[2]);
        }

        /// <summary>
        /// Same format as GetErrorCode. A malformed reply gives -1, and a zero or unparsable code
        /// gives -2.
        /// </summary>
        public static int GetErrorValue(string resource)
        {
            // For example, "Code:7:msg" gives 7, "Code:7" gives -1, and "Code:abc:msg" gives -2.
            string[] vals = resource.Split(':');
            if (vals.Length < 3) return -1;
            int code = -1;
            int.TryParse(vals[1], out code);
            if (code == 0) return (int)-2;
            return code;
        }



        #endregion
        #region
        /// <summary>
        /// The cache mount point takes priority. Otherwise it falls back to the snapshot location
        /// with "\mnt" appended once.
        /// </summary>
        private string GetMountPoint(string vmID)
        {
            InstantCache instCache = InstantCache.GetCache(vmID);
            // A cache entry wins even when its MountPoint is empty.
            if (instCache != null) return instCache.MountPoint;
            else if (!string.IsNullOrEmpty(vmConfig.SnapshotFileLocation))
            {
                // For example, E:\snap becomes E:\snap\mnt, while E:\snap\mnt is returned
                // unchanged. The test is case-sensitive.
                if (!vmConfig.SnapshotFileLocation.EndsWith("mnt")) return vmConfig.SnapshotFileLocation + "\\mnt";
                else return vmConfig.SnapshotFileLocation;
            }
            return "";
        }



        /// <summary>
        /// 将路径转换为
        /// </summary>
        private string ConvertPath(string path)
        {
            // This resolves a path outside the work or mount folders to the same file name under
            // "Virtual Hard Disks" in the work folder, or else the mount folder. If neither
            // exists, the path is returned unchanged.
            if (!path.ToLower().StartsWith(VmWorkPath.ToLower() + "\\") && !path.ToLower().StartsWith(MountPoint.ToLower() + "\\"))
            {
                // val is the name that GetFileLastName gives for the path. The work folder's copy
                // is tried before the mount folder's copy.
                string val = GetFileLastName(path, false);
                string parpath = VmWorkPath + "\\Virtual Hard Disks\\" + val;
                string combinmountpath = MountPoint + "\\Virtual Hard Disks\\" + val;
                if (File.Exists(parpath)) path = parpath;
                else if (File.Exists(combinmountpath)) path = combinmountpath;
            }
            return path;
        }

        private void SetVHD(string path)
        {
        }

        /// <summary>
        /// 上传文件到目标
        /// </summary>        
        private Tuple<int, string> CopyFileToRemote(SendFileRequest request, string taskAction)
        {
            // Written by the worker thread and read after the worker finishes. Thread.Join makes
            // those writes visible to the calling thread.
            int errCode = 0;
            string lastErr = "";
            // SendFile runs on its own thread, so this thread can report progress and watch for
            // cancellation while the transfer runs.
            var thread = new Thread(new ParameterizedThreadStart(obj =>
            {
                try
                {
                    request.ThreadCount = threadCount;
                    TransferClient.SendFile(request, Context.ForceRelay);
                    // SendFile signals failure through GetLastError, and a non-empty error maps to
                    // 4102.
                    lastErr = TransferClient.GetLastError();
                    if (!string.IsNullOrEmpty(lastErr))
                    {
                        logs.Add(lastErr);
                        errCode = 4102;
                        return;
                    }
                }
                catch (Exception ex)
                {
                    errCode = 4117;
                    lastErr = ex.Message;
                    logs.Add(lastErr);
                }
            }));
            thread.Start();
            // Join returns false every two seconds while the transfer is still running, and each
            // timeout polls progress and cancellation once.
            while (!thread.Join(2000))
            {
                // Progress is read by the request's TransferID, and only positive values are
                // forwarded, so progress that is not yet known raises no notice.
                var progress = TransferClient.GetProgress(request.TransferID);
                if (progress > 0)
                {
                    OnOperationNotice("SetProcess", taskAction, taskAction, Convert.ToInt32(progress));
                }
                if (Context.CurrentTask.TaskStatus == (int)TaskBackup.TaskStatus.Cancel)
                {
                    // The cancel flag is set on the shared request object. After a one-second
                    // pause the method returns 4051 without waiting for the worker.
                    request.IsCancel = 1;
                    Thread.Sleep(1000);
                    logs.Add("Task has been cancelled.");
                    return WelbelorEnum.GetErrorCode((ErrCodes)4051, "");
                }
            }
            // On success errCode is 0 and lastErr is the empty string that GetLastError gave.
            return new Tuple<int, string>(errCode, lastErr);
        }

        /// <summary>
        /// 批量注册虚拟机
        /// </summary>        
        private Tuple<int, string> RegisterVM(VmMachineInfo vm, List<PSHardDiskDrive> hardDisks, List<string> realDisks)
        {
            string createNewVMCommandText = "";
            // A cancel set by MergeVers or by the user is honoured here, before the VM is
            // registered.
            if (Context.CurrentTask.TaskStatus == (int)TaskBackup.TaskStatus.Cancel)
            {
                logs.Add("Task has been cancelled.");
                return WelbelorEnum.GetErrorCode((ErrCodes)4051, "Task has been cancelled.");
            }
            //CPU资源不能超出目标服务器范围
            int cpuCount = (Context.CpuCores == 0 && Context.Cpus == 0) ? (int)vmConfig.ProcessorCount : ((Context.Cpus == 0 ? 1 : Context.Cpus) * (Context.CpuCores == 0 ? 1 : Context.CpuCores));

            // cpuCount, computed above, multiplies the two context values and treats a 0 as 1. For
            // example, Cpus 2 and CpuCores 4 give 8, and Cpus 0 and CpuCores 4 give 4; when both
            // are 0 it falls back to the source's processor count. The remote branch sends all
            // registration data in one RegVmFile command.
            if (!mgr.IsLocal)
            {
                string sn = vmConfig.SwitchName;
                // For a remote destination, the switch UUID itself is sent when one is given. The
                // local branch uses the switch name that InitVmConfig resolved from the same UUID.
                if (Context.Network!=null && !string.IsNullOrEmpty(Context.Network.SwitchUuid)) sn = Context.Network.SwitchUuid;
                // MemorySize falls back to the source's startup memory, Generation 0 becomes 1,
                // and VLanID is 0 unless VLAN is enabled with a positive ID.
                RemoteRegVmEntity regVmEntity = new RemoteRegVmEntity
                {
                    MemorySize = Context.MemorySize > 0 ? Context.MemorySize : vmConfig.MemoryStartup,
                    hardDisks = hardDisks,
                    Generation = vmConfig.Generation == 0 ? 1 : vmConfig.Generation,
                    CpuCores = cpuCount,
                    PathMappings = PathMappings,
                    realDisks = realDisks,
                    SnapshotPath = Context.RestoreTo.GetSnapshotPath(),
                    SwitchName = sn,
                    VmName = Context.NewVMName ?? vm.Name,
                    VLanID = (Context.Network!=null && Context.Network.IsEnableVLan && Context.Network.VlanID>0)?Context.Network.VlanID:0,
                    RegSnapshotDisk = true
                };
                TransferCommand tcRegVM = new TransferCommand() { Command = TransCmd.RegVmFile, CommandBodyJsonString = JsonConvert.SerializeObject(regVmEntity) };
                var regVmInfo = TransferClient.SendOprateCommand(Context.DesHostIP, JsonConvert.SerializeObject(tcRegVM));
                if (regVmInfo.StartsWith("Error:"))
                {
                    logs.Add("reg vm err4127:" + regVmInfo);
                    return WelbelorEnum.GetErrorCode((ErrCodes)4127, "");
                }
                else if (regVmInfo.StartsWith("Code:"))
                {
                    logs.Add("reg vm error:" + regVmInfo);
                    return GetErrorCode(regVmInfo);
                }
                TransferResponse trRegVmInfo = JsonConvert.DeserializeObject<TransferResponse>(regVmInfo);
                // A failed response returns the remote ErrCode and ErrMessage unchanged.
                if (trRegVmInfo == null || trRegVmInfo.ErrCode != 0)
                {
                    logs.AddRange(trRegVmInfo.Logs);
                    logs.Add("reg err:" + trRegVmInfo.ErrMessage);
                    return new Tuple<int, string>(trRegVmInfo.ErrCode, trRegVmInfo.ErrMessage);
                }
                logs.AddRange(trRegVmInfo.Logs);
                //新虚机ID:
                Context.NewVMID = trRegVmInfo.ResponseAttach;
                logs.Add("Reg Vm success: New VMID:" + Context.NewVMID);
            }
            else
            {
                int index = 0;
                List<VmVHDisk> disks = new List<VmVHDisk>();
                bool configHaveGeneration = true;
                // The boot disk is the first by controller type, number and location order, and it
                // is passed to New-VM.
                var rootHD = hardDisks.OrderBy(mv => mv.ControllerType).ThenBy(mv1 => mv1.ControllerNumber).ThenBy(mv2 => mv2.DiskNumber).ToList();
                index = rootHD[0].ControllerNumber;
                // The boot disk path is the first drive in the sorted list, and the next lines
                // replace it with its merged file.
                string path = rootHD[0].Path;
                // The base name is kept so that, if the merged path is a share path, it can be
                // rebuilt under the mapped local folder.
                string basePath = path = GetAVHDXBaseName(path);

                // If no merged file ends with the base name, path stays the bare base name.
                foreach (var realDisk in realDisks)
                {
                    if (realDisk.ToLower().EndsWith(path.ToLower()))
                    {
                        path = realDisk;
                        break;
                    }
                }

                // The folder part keeps its trailing backslash, so the lookup accepts a SharePath
                // stored with or without one. For a local destination, SharePath is the folder
                // itself, and the result equals the lookup.
                string sPath = path.Substring(0, path.LastIndexOf("\\") + 1);
                var match = PathMappings.Find(pm => pm.SharePath == sPath || pm.SharePath + "\\" == sPath);
                if (match != null)
                {
                    path = Path.Combine(match.Path, basePath);
                }

                // The VM folder is taken two or three levels above the disk. For example,
                // E:\vms\A\Virtual Hard Disks\a.vhdx becomes E:\vms.
                string targetFolderPath = path.Substring(0, path.LastIndexOf("\\"));

                // For example, E:\A\Virtual Hard Disks\a.vhdx gives E:\A\Virtual Hard Disks, then
                // E:\A, and then, since a backslash appears after the first character, E:. The
                // code below then turns that into E:\.
                targetFolderPath = targetFolderPath.Substring(0, targetFolderPath.LastIndexOf("\\"));
                if (targetFolderPath.IndexOf("\\") > 0)
                    targetFolderPath = targetFolderPath.Substring(0, targetFolderPath.LastIndexOf("\\"));

                logs.Add("generation:" + vmConfig.Generation);

                StringBuilder sb = new StringBuilder("");

                // New-VM attaches the boot disk directly. EscapePS keeps quotes and $ in the path
                // literal inside the double-quoted argument.
                sb.Append(@"New-VM -VHDPath """ + EscapePS(path) + @"""");
                if (!string.IsNullOrEmpty(targetFolderPath))
                {
                    // A bare drive such as "E:" needs a trailing backslash to mean the drive root.
                    if (targetFolderPath.EndsWith(":")) targetFolderPath += @"\";
                    sb.Append(@" -Path """ + EscapePS(targetFolderPath) + @"""");
                }
                // Generation 0 is sent as 1, the same default the remote branch uses.
                sb.Append(string.Format(@" -Generation {0}", vmConfig.Generation == 0 ? 1 : vmConfig.Generation));
                // A positive MemorySize from the context overrides the source's startup memory.
                sb.Append(string.Format(@" -MemoryStartupBytes {0}", Context.MemorySize > 0 ? Context.MemorySize : vmConfig.MemoryStartup));
                //新名称
                sb.Append(@" -Name """ + EscapePS(Context.NewVMName ?? vm.Name) + @"""");

                if (!string.IsNullOrEmpty(vmConfig.SwitchName))
                    sb.Append(" -SwitchName '" + vmConfig.SwitchName.Replace("'", "''") + "'");

                createNewVMCommandText = sb.ToString();
                vm.TotalPercent++;
                OnOperationNotice("Ins RestoreVM", "Restore Vm", "Restoring VM", vm.TotalPercent);
                logs.Add(Environment.NewLine + "new vm....");
                logs.Add(createNewVMCommandText);
                string resultString = PSHelper.ExecuteCommandWithProcess(Context.Connect, createNewVMCommandText, true);
                logs.Add(Environment.NewLine + "NewVm Result =>" + resultString);
                // If New-VM rejects -Generation, it is retried once without the flag.
                if (configHaveGeneration && resultString.IndexOf("Generation") >= 0)
                {

                    // The exact " -Generation n" text added earlier is removed, so the retry runs
                    // the same command without it.
                    string newargs = string.Format(@" -Generation {0}", vmConfig.Generation == 0 ? 1 : vmConfig.Generation);
                    createNewVMCommandText = createNewVMCommandText.Replace(newargs, "");
                    resultString = PSHelper.ExecuteCommandWithProcess(Context.Connect, createNewVMCommandText, true);
                }
                bool hasError = true;
                // Success is recognised only when New-VM outputs exactly a 36-character GUID
                // string.
                if (!resultString.StartsWith("Error:") && resultString.Length == 36 && hasError)
                {
                    Context.NewVMID = resultString;
                    logs.Add("New Vm success: New VMID:" + resultString);
                    // The processor count is set by VM name after creation, and its result is not
                    // checked.
                    PSHelper.ExecuteCommand(Context.Connect, string.Format(@"Set-VMProcessor -VMName ""{0}"" -Count {1}", EscapePS(Context.NewVMName ?? vm.Name), cpuCount));
                    // Every non-boot disk is attached at the controller type, number and location
                    // it had on the source, so the disk layout stays the same.
                    for (int i = 0; i < hardDisks.Count; i++)
                    {
                        // The boot disk was attached by New-VM, so it is skipped here.
                        if (hardDisks[i].Path == rootHD[0].Path) continue;
                        string baseDiskName1 = GetAVHDXBaseName(hardDisks[i].Path);
                        string rpath1 = "";
                        foreach (string t in realDisks)
                        {
                            string tname = GetFileLastName(path, false);
                            // A disk with no merged file is not attached. Attach failures are only
                            // logged.
                            if (t.EndsWith(baseDiskName1))
                            {
                                rpath1 = t;
                                break;
                            }
                        }
                        if (string.IsNullOrEmpty(rpath1)) continue;
                        // The folder part keeps its trailing backslash, matching PathMappings the
                        // same way as the boot disk lookup.
                        string realPath = rpath1.Substring(0, rpath1.LastIndexOf("\\") + 1);
                        var match1 = PathMappings.Find(pm => pm.SharePath == realPath || pm.SharePath + "\\" == realPath);
                        if (match1 != null)
                        {
                            rpath1 = Path.Combine(match1.Path, baseDiskName1);
                        }
                        StringBuilder sb1 = new StringBuilder("Add-VMHardDiskDrive");
                        sb1.Append(" -VmName \"" + EscapePS(Context.NewVMName ?? vm.Name) + "\"");
                        sb1.Append(" -ControllerType '" + hardDisks[i].ControllerType + "'");
                        sb1.Append(string.Format(" -ControllerNumber '{0}'", hardDisks[i].ControllerNumber));
                        sb1.Append(string.Format(" -ControllerLocation '{0}'", hardDisks[i].ControllerLocation));
                        sb1.Append(" -Path \"" + EscapePS(rpath1) + "\"");
                        string rs = PSHelper.ExecuteCommandWithProcess(Context.Connect, sb1.ToString());
                        if (!string.IsNullOrEmpty(rs)) logs.Add(string.Format(" attach disk failed, diskName:\'{0}\', type:{1},number:{2},loc:{3}, error:{4}", rpath1, hardDisks[i].ControllerType, hardDisks[i].ControllerNumber, hardDisks[i].ControllerLocation, rs));
                    }
                    //--------------- 更新快照快照路径
                    string errString = PSHelper.ExecuteCommand(Context.Connect, @"Set-VM -VMName """ + EscapePS(Context.NewVMName ?? vm.Name) + @""" -SnapshotFileLocation """ + EscapePS(Context.RestoreTo.GetSnapshotPath()) + @"""");
                    // A failure to set the snapshot folder is only logged. The VM stays
                    // registered.
                    if (!string.IsNullOrEmpty(errString)) logs.Add("set snapshot path failed:" + errString);

                    //-------------------- 设置VLAN
                    logs.Add("set vlan:");
                    // VLAN is set only when it is enabled with a positive ID. This command runs
                    // through TransferPSHelper instead of Context.Connect.
                    if (Context.Network != null && Context.Network.IsEnableVLan && Context.Network.VlanID > 0)
                    {
                        string ret = TransferPSHelper.ExecuteCommandWithProcess(@"Set-VMNetworkAdapterVlan -VMName """ + EscapePS(Context.NewVMName ?? vm.Name) + @""" -Access -VlanId " + Context.Network.VlanID);
                        if (!string.IsNullOrEmpty(ret)) logs.Add("set vm vlanid failed:" + ret);
                    }
                    return new Tuple<int, string>(0, "success");
                }
                else
                {
                    // Any New-VM output other than a 36-character ID fails the registration with
                    // 4114 and includes that output.
                    OnOperationNotice("MigrageVM", "MigrageVM", "migrate vm failed:" + resultString, -2);
                    logs.Add("Migrate failed:" + resultString);
                    return WelbelorEnum.GetErrorCode((ErrCodes)4114, "Failed to perform to migrage virtual machine :" + resultString);
                }
            }
            // Reached by the remote branch after a successful RegVmFile reply.
            return new Tuple<int, string>(0, "success");

        }



        /// <summary>
        /// 载入备份的磁盘
        /// </summary>
        private void LoadBackupFileList()
        {
            // Builds dicList, keyed by lower-case base name. Each entry lists the backup chain
            // from pc.txt in file order, kept only for disks named in cfg.txt.
            dicList.Clear();

            // cfg.txt holds a BackupVmConfig as JSON. When it is absent, hdList stays empty and
            // every pc.txt line is dropped, so SearchDiskChain falls back to reading VHD headers.
            string jsonInCache = MountPoint + "\\cfg.txt";
            string jsonStr = "";
            BackupVmConfig oldConfig = null; ;
            List<string> hdList = new List<string>();
            if (File.Exists(jsonInCache))
            {
                jsonStr = File.ReadAllText(jsonInCache);
                oldConfig = JsonConvert.DeserializeObject<BackupVmConfig>(jsonStr);
                foreach (var vmVH in oldConfig.DiskInfos) hdList.Add(GetAVHDXBaseName(vmVH.Path).ToLower());
            }
            //加载磁盘信息
            string pathPc = MountPoint + "\\pc.txt";
            if (File.Exists(pathPc))
            {
                // Each line has the form disk;parent, optionally followed by ;flag. For example,
                // a_1.avhdx;a.vhdx;1 gives DiskName a_1.vhdx, Parent a.vhdx and Flag 1. A line
                // without a third field gets Flag -1.
                List<string> txtList = File.ReadAllLines(pathPc).ToList(); // 读取备份路径记录表.
                foreach (var lineData in txtList)
                {
                    if (string.IsNullOrEmpty(lineData)) continue;
                    string[] dents = lineData.Split(';');
                    // Blank lines and lines with fewer than two fields are skipped.
                    if (dents.Length < 2) continue;
                    //不存在文件
                    string baseName = GetAVHDXBaseName(dents[0]);
                    if (!hdList.Contains(baseName.ToLower())) continue;
                    MigDetail md = new MigDetail
                    {
                        BaseName = baseName,
                        DiskName = dents[0],
                        Parent = dents[1],
                        Flag = dents.Length > 2 ? Convert.ToInt32(dents[2]) : -1
                    };
                    // Flag 1 marks an entry already promoted to a parent disk, so its differencing
                    // extension is renamed to .vhdx.
                    if (md.Flag == 1) md.DiskName = md.DiskName.Replace(".avhdx", ".vhdx").Replace(".avhd", ".vhdx"); //表示已经被更新为父VHD了
                    md.BaseNameLower = md.BaseName.ToLower();
                    md.DiskNameLower = md.DiskName.ToLower();

                    // Entries keep their pc.txt order within each key, and SearchDiskChain treats
                    // entry i-1 as the parent of entry i.
                    if (!dicList.ContainsKey(md.BaseNameLower)) dicList.Add(md.BaseNameLower, new List<MigDetail>());
                    dicList[md.BaseNameLower].Add(md);
                }
            }
        }

        /// <summary>
        /// 获取文件路径
        /// </summary>
        /// <param name="path"></param>
        /// <param name="restoreFiles"></param>
        /// <returns></returns>
        Tuple<int, string> SearchDiskChain(string path, List<MigrateFileInfo> restoreFiles, MigrateFileInfo first = null, string baseDiskName = "")
        {
            // Works recursively: each call adds one entry for path to first.DiskChains and
            // recurses into its parent, so the list ends newest first. The table mode uses
            // dicList, and the header mode reads the file's VHD header. baseDiskName is fixed on
            // the first call, so every table lookup in the recursion uses the top disk's key.
            path = ConvertPath(path);
            // An empty parent path ends the recursion successfully.
            if (string.IsNullOrEmpty(path)) return new Tuple<int, string>(0, "success");

            bool isMatch = false; ;
            string fileName = GetFileLastName(path, false).ToLower();
            if (string.IsNullOrEmpty(baseDiskName)) baseDiskName = GetAVHDXBaseName(path).ToLower();
            try
            {
                if (dicList.ContainsKey(baseDiskName))
                {
                    // Scanning from the end means the last entry with a matching name wins when
                    // pc.txt lists a name twice.
                    for (int i = dicList[baseDiskName].Count - 1; i >= 0; i--)
                    {
                        // For example, with entries [a.vhdx, a_1.avhdx, a_2.avhdx] under one key,
                        // starting at a_2.avhdx matches index 2, takes a_1.avhdx as its parent,
                        // and recurses into MountPoint\Virtual Hard Disks\a_1.avhdx, which then
                        // matches index 1.
                        if (dicList[baseDiskName][i].DiskNameLower != fileName) continue;
                        string parentPath = "";
                        //---------- 获取父
                        if (i > 0)
                        {
                            // The previous table entry is this file's parent, so the header is not
                            // read.
                            parentPath = dicList[baseDiskName][i - 1].DiskName;
                        }
                        else
                        {
                            //--------当父相等时不要查,还要开始新的查询
                            parentPath = srcMgr.GetVhdParent(path);
                            // An "Error:" reply from the header read stops the search with 4021.
                            if (parentPath.StartsWith("Error:")) return WelbelorEnum.GetErrorCode((ErrCodes)4021, "get disk info failed:" + parentPath);
                            if (parentPath == null) parentPath = "";                            
                        }
                        // isMatch is set before the FileInfo read below, so an exception from then
                        // on returns 4021 instead of falling through to header mode.
                        isMatch = true;
                        // Parents found in the table are resolved under the mount point's "Virtual
                        // Hard Disks" folder.
                        PSVhdFilecs chain = new PSVhdFilecs { ParentPath = Path.Combine(MountPoint, "Virtual Hard Disks", parentPath), Path = path, FileSize = new FileInfo(path).Length };
                        //--------- 开始新的查询分支,父进行修改
                        if (first == null)
                        {
                            // The first call creates the MigrateFileInfo with this file as
                            // LastChild and adds it to restoreFiles. Recursive calls reuse it.
                            first = new MigrateFileInfo { LastChild = chain };
                            restoreFiles.Add(first);
                        }
                        first.DiskChains.Add(chain);
                        return SearchDiskChain(chain.ParentPath, restoreFiles, first, baseDiskName);
                    }
                }
            }
            catch (Exception ex)
            {
                string s = ex.Message;
                // An exception before any table match is ignored, and the header mode below
                // handles the file instead.
                if (isMatch) return WelbelorEnum.GetErrorCode((ErrCodes)4021, "get disk info failed:" + s);
            }
            try
            {
                if (!isMatch)
                {
                    string parentPath = "";
                    // Only differencing files (.avhd and .avhdx) have a parent read from the
                    // header. A plain .vhdx ends the chain.
                    if (fileName.EndsWith(".avhdx") || fileName.EndsWith(".avhd"))
                    {
                        parentPath = srcMgr.GetVhdParent(path);
                        if (parentPath == null || parentPath.StartsWith("Error:")) return WelbelorEnum.GetErrorCode((ErrCodes)4021, "get disk info failed:" + (parentPath == null ? "file not found" : parentPath));
                    }
                    // FileInfo throws when the file does not exist, and the catch below turns that
                    // into 4021.
                    PSVhdFilecs chian = new PSVhdFilecs { ParentPath = parentPath, Path = path, FileSize = new FileInfo(path).Length };
                    if (first == null)
                    {
                        first = new MigrateFileInfo { LastChild = chian };
                        restoreFiles.Add(first);
                    }
                    first.DiskChains.Add(chian);
                    //最后一个查完后, 要设置其ParentDisk 而不应该是目标
                    if (!string.IsNullOrEmpty(chian.ParentPath)) return SearchDiskChain(chian.ParentPath, restoreFiles, first, baseDiskName);
                }
            }
            catch (Exception ex)
            {
                string s = ex.Message;
                return WelbelorEnum.GetErrorCode((ErrCodes)4021, "get disk info failed:" + s);
            }
            return new Tuple<int, string>(0, "success");
        }



        /// <summary>
        /// 获取文件路径
        /// </summary>
        /// <param name="path"></param>
        /// <param name="restoreFiles"></param>
        /// <returns></returns>
        Tuple<int, string> SearchDiskChain1(string path, List<MigrateFileInfo> restoreFiles, MigrateFileInfo first = null)
        {
            path = ConvertPath(path);
            // This variant reads the header for the first file whatever its extension. A null
            // result is reported as "file not found".
            string parentPath = srcMgr.GetVhdParent(path);
            if (parentPath == null || parentPath.StartsWith("Error:")) return WelbelorEnum.GetErrorCode((ErrCodes)4021, "get disk info failed:" + (parentPath == null ? "file not found" : parentPath));
            PSVhdFilecs chian = new PSVhdFilecs { ParentPath = parentPath, Path = path, FileSize = new FileInfo(path).Length };
            if (first == null)
            {
                first = new MigrateFileInfo { LastChild = chian };
                restoreFiles.Add(first);
            }
            first.DiskChains.Add(chian);
            //最后一个查完后, 要设置其ParentDisk 而不应该是目标
            if (!string.IsNullOrEmpty(chian.ParentPath)) return SearchDiskChain(chian.ParentPath, restoreFiles, first); else return new Tuple<int, string>(0, "success");
        }

        /// <summary>
        /// 遍历备份目录
        /// </summary>
        /// <param name="path"></param>
        /// <param name="backupPoints"></param>
        private void FetchDisks(string path, List<Tuple<string, string>> backupPoints)
        {
            // Headers are read through the destination manager mgr, not srcMgr.
            PSResult<PSVhdFilecs> psCh = mgr.GetVhdInfo(path);
            if (psCh == null)
                logs.Add("get vhd: return null");
            logs.Add("get vhd:" + (psCh.Succeeded ? "true" : "false"));
            if (psCh.Data == null)
                logs.Add("get vhd:data is null");
            if (string.IsNullOrEmpty(psCh.Data.Path))
                logs.Add("get vhd:data path is null");
            if (psCh.Succeeded && psCh.Data != null)
            {
                string p = psCh.Data.Path;
                // For example, X:\bk\full\d\a.vhdx gives X:\bk\full\d, then X:\bk\full, so
                // backupType is "full" and p becomes X:\bk. A backupType already present keeps its
                // first root.
                p = p.Substring(0, p.LastIndexOf("\\"));
                p = p.Substring(0, p.LastIndexOf("\\"));
                // backupType
                string backupType = p.Substring(p.LastIndexOf("\\") + 1);
                logs.Add("backupPoint:" + backupType);
                p = p.Substring(0, p.LastIndexOf("\\"));
                if (!backupPoints.Exists(bp => bp.Item1 == backupType))
                    backupPoints.Add(new Tuple<string, string>(backupType, p));
                if (!string.IsNullOrEmpty(psCh.Data.ParentPath))
                    FetchDisks(psCh.Data.ParentPath, backupPoints);

            }
        }
        #endregion


        #region M3

        /// <summary>
        /// 移出快照
        /// </summary>
        /// <param name="vmName"></param>
        /// <param name="snapshotNames"></param>
        /// <param name="logs"></param>
        /// <returns></returns>
        public bool RemoveSnapshots(string vmName, string[] snapshotNames, List<string> logs = null)
        {
            if (logs == null) logs = new List<string>(); ;
            // A null logs argument is replaced by a local list, so the log lines are then dropped.
            logs.Add("begin remove VM snapshot. vmname:" + vmName + ", snapshot names:" + string.Join(", ", snapshotNames));
            try
            {
                // Names are joined with "," and every comma is then turned into "','", so each
                // name becomes a quoted array item. A name containing a comma would be split.
                string removeCommand = "$vm=Get-VM -ID '" + vmName + "';Get-VMSnapshot -VM $vm | Where-Object {$_.Name -in @('" + string.Join(",", snapshotNames) + "') } | Remove-VMSnapshot";
                // For example, the names s1 and s2 become @('s1','s2') after the join and the
                // replace.
                removeCommand = removeCommand.Replace(",", "','");
                string errString = PSHelper.ExecuteCommandWithProcess(this.Context.Connect, removeCommand);
                logs.Add("Remove Snapshot:" + string.Join(",", snapshotNames) + " " + (string.IsNullOrEmpty(errString) ? "success." : "failed.") + ", Error:" + errString);
                // Success means the PowerShell command printed nothing.
                return string.IsNullOrEmpty(errString) ? true : false;
            }
            catch (Exception ex)
            {
                logs.Add("Remove Snapshot:" + string.Join(",", snapshotNames) + " failed, Error:" + ex.Message);
                return false;
            }
        }



        /// <summary>
        /// 迁移快照
        /// </summary>
        /// <param name="vm"></param>
        /// <returns></returns>
        public Tuple<int, string> MigrateSnapshot(VmMachineInfo vm)
        {
            // The cache file is Data\{VMId}_mgt.txt under the application folder. Without it, the
            // method returns 4116 and does nothing.
            string snapShotCache = AppDomain.CurrentDomain.BaseDirectory + "Data\\" + this.Context.VMId + "_mgt.txt";
            if (!File.Exists(snapShotCache)) return WelbelorEnum.GetErrorCode((ErrCodes)4116, "");
            try
            {
                // Disks are read through the destination manager mgr. When no disk is found, the
                // method returns success without copying.
                List<PSHardDiskDrive> hardDisks = mgr.GetVMHardDrive(Context.VmName, Context.VMId, this.logs);
                if (hardDisks.Count == 0) return new Tuple<int, string>(0, "success");
                //取得镜数据
                string[] backuSs = File.ReadAllLines(snapShotCache);
                string jsonString = backuSs[0];
                // The second line is the restore folder. A file with fewer than two lines throws,
                // and the catch returns 4117.
                string restorePath = backuSs[1];

                logs.Add("begin copy file..");
                CopyContext copyContext = this.InitCopyContext();
                // CopyPercent 95 also changes how InitCopyContext's NoticeSize relates to progress
                // for these copies.
                copyContext.CopyPercent = 95;

                //1.1 执行拍摄快照
                //1.2 迁移基础磁盘
                var ret = this.CreateSnapshotPS(vm);
                if (ret.Item1 != 0) return new Tuple<int, string>(ret.Item1, ret.Item2); ;
                this.OnOperationNotice("Migrate", "MigrateSnapshot", "begin move and merge snapshot.", vm.TotalPercent);
                var migRet = this.MigrateDiskData(vm, hardDisks, restorePath, copyContext);
                if (migRet.Item1 != 0) return migRet;

                //强制关闭虚拟机之 拷贝数据
                this.OnOperationNotice("Migrate", "StopVM", "Closing instant recovery VM", vm.TotalPercent);
                // Stopping the VM before the second read and copy makes the last copy hold the
                // final disk state.
                this.mgr.StopVm(Context.VmName, Context.VMId);

                //数据传输V2,设计并重新加载硬盘数据
                hardDisks = mgr.GetVMHardDrive(Context.VmName, Context.VMId, logs);
                if (hardDisks.Count == 0) return new Tuple<int, string>(0, "success");
                this.OnOperationNotice("Migrate", "MigrateLastSnapshot", "moving and merge last snapshot disk.", vm.TotalPercent);
                migRet = this.MigrateDiskData(vm, hardDisks, restorePath, copyContext);
                if (migRet.Item1 != 0) return migRet;
                this.OnOperationNotice("Migrate", "Finish", "migrate snapshot complete.", vm.TotalPercent);
                // The cache file is deleted only after both copies succeed, so a later run returns
                // 4116.
                if (File.Exists(snapShotCache)) File.Delete(snapShotCache);
            }
            catch (Exception ex)
            {
                Context.Logs.Add("migrage snapshot failed:" + ex.Message);
                return WelbelorEnum.GetErrorCode((ErrCodes)4117, "");
            }
            return new Tuple<int, string>(0, "success");
        }

        /// <summary>
        /// 迁移数据
        /// </summary>
        /// <param name="vm"></param>
        /// <param name="hardDisks"></param>
        /// <param name="restorePath"></param>
        /// <param name="copyContext"></param>
        /// <returns></returns>
        private Tuple<int, string> MigrateDiskData(VmMachineInfo vm, List<PSHardDiskDrive> hardDisks, string restorePath, CopyContext copyContext)
        {
            foreach (var hardDisk in hardDisks)
            {
                string path = hardDisk.Path;
                string pathDest = path.Substring(hardDisk.Path.LastIndexOf("\\") + 1);
                // The target parent name is the file name up to its last "_", with the extension
                // mapped to .vhdx or .vhd. A name without "_" throws.
                string nameNoIdentity = pathDest.Substring(0, pathDest.LastIndexOf("_"));
                // For example, a_X.avhdx gives the parent a.vhdx and b_X.avhd gives b.vhd. The
                // extension test is case-sensitive.
                if (hardDisk.Path.EndsWith(".avhdx") || hardDisk.Path.EndsWith(".vhdx")) nameNoIdentity += ".vhdx";
                else nameNoIdentity += ".vhd";
                string target1 = restorePath + "\\" + pathDest;
                string target2 = restorePath + "\\" + nameNoIdentity;
                this.CopyFile(hardDisk.Path, target1, vm, copyContext, 0, 0);
                if (!copyContext.Success) return WelbelorEnum.GetErrorCode((ErrCodes)4102, copyContext.ErrorMessage);
                //将备份数据父指向目标副
                string cmdValueRe = "Set-VHD -path \"" + EscapePS(target1) + "\" -ParentPath \"" + EscapePS(target2) + "\"";
                // Both commands run with a null connection, and their output is only logged, so a
                // failed relink or merge does not fail the method.
                string result = PSHelper.ExecuteCommand(null, cmdValueRe);
                if (!string.IsNullOrEmpty(result)) logs.Add("set p:" + result); else logs.Add("set p success");
                //将 parent 合并到 child
                string cmdMerge1 = "Merge-VHD -Path \"" + EscapePS(target1) + "\" -Destination \"" + EscapePS(target2) + "\"";
                result = PSHelper.ExecuteCommand(null, cmdMerge1);
                if (!string.IsNullOrEmpty(result)) logs.Add("merge p:" + result); else logs.Add("merge p success");
            }
            return new Tuple<int, string>(0, "success");

        }

        /// <summary>
        /// 释放共享路径
        /// </summary>
        private void UnmappingDrive()
        {
            if (this.mappingLetters == null) return;
            foreach (var letter in this.mappingLetters)
            {
                string[] cachedLetters = letter.Split(',');
                foreach (var cacheletter in cachedLetters)
                {
                    try
                    {
                        // Each letter is unmapped on its own, and a failure is logged without
                        // stopping the others.
                        DriveHelper.Instance.UnmappingSubDrive(cacheletter, this.logs);
                    }
                    catch (Exception ex)
                    {
                        this.logs.Add("unmapping drive:" + cacheletter + " failed:" + ex.Message);
                    }
                }
            }

        }

        private void DestroyImp(bool success)
        {
            // Files are cleared before the shares are removed, so a remote ClearUp command still
            // runs while its shares exist.
            this.ClearUp(success);

            //断开链接.删除共享
            try
            {
                //断开链接.
                foreach (var sharePath in sharePaths)
                    this.cnet.Disconnect(sharePath);
                //断开共享

                foreach (var pm in PathMappings)
                {

                    // Local mappings are stored with an empty ShareName and are skipped.
                    if (string.IsNullOrEmpty(pm.ShareName)) continue;
                    // Administrative root shares such as "D$" are connected but never removed.
                    if (pm.ShareName.EndsWith("$") && pm.ShareName.Length == 2) continue;
                    mgr.DisconnectNetShare(this.cnet, pm.ShareName, false);
                    this.mgr.RemoveNetShare(pm.ShareName);
                }
            }
            catch (Exception ex)
            {
                // One exception stops the remaining share removals and is logged.
                logs.Add("remove share failed." + ex.Message);
            }
            // The log is written whether cleanup succeeded or not.
            LogManager.Instance.WriteInfos("importvm", logs);
        }

        /// <summary>
        /// 初始化VM配置
        /// </summary>
        /// <param name="vm"></param>
        private void InitVmConfig(VmMachineInfo vm)
        {
            BackupVmConfig vmBackCfg = new BackupVmConfig();
            var switches = srcMgr.GetVMSwitch(logs);
            if (Context.Network!=null && !string.IsNullOrEmpty(Context.Network.SwitchUuid))
            {
                // The switch ID is compared without regard to case. An unknown ID is logged and
                // leaves the switch name empty, so local New-VM then omits -SwitchName.
                var sw = switches.Find(s => s.Id.ToString().ToLower() == Context.Network.SwitchUuid.ToLower());
                if (sw != null)
                {
                    vmBackCfg.SwitchName = sw.Name;
                }
                else
                {
                    logs.Add("specical switch id:" + Context.Network.SwitchUuid + " not found.");
                    vmBackCfg.SwitchName = "";
                }
            }
            else
            {
                vmBackCfg.SwitchName = "";
            }
            vmConfig = vmBackCfg;
        }

        /// <summary>
        /// On failure, the copied files and the whole share folder are added to the deletion list.
        /// Deletion happens locally or by a remote ClearUp command.
        /// </summary>
        void ClearUp(bool isSuccess)
        {
            if (!isSuccess)
            {
                // CopyFiles gets entries only from remote copies in ImportVM, and the share folder
                // is the new VM folder, so on failure the whole destination layout is listed.
                tempCopyFiles.AddRange(this.Context.CurrentTask.CopyFiles);
                tempCopyFiles.Add(this.Context.ShareFolderPath);
            }
            configNewPaths.Clear();
            if (mgr.IsLocal)
            {
                foreach (string path in tempCopyFiles)
                {
                    logs.Add("clear file:" + path + " ");
                    try
                    {
                        // A folder is deleted recursively and a file directly. A path this process
                        // cannot see is handed to PowerShell RD on the connection.
                        if (Directory.Exists(path))
                        {
                            Directory.Delete(path, true);
                        }
                        else if (File.Exists(path))
                        {
                            File.Delete(path);
                        }
                        else
                        {
                            PSHelper.ExecuteCommand<bool>(this.Context.Connect, "RD \"" + EscapePS(path) + "\" -recurse", null);
                        }
                    }
                    catch (Exception ex) { logs.Add("clear up file failed:" + path + ", message:" + ex.Message); }

                }
            }
            else
            {
                // For a remote destination, the whole list is sent as a JSON array in one ClearUp
                // command, and the reply is only logged.
                TransferCommand tcCear = new TransferCommand() { Command = TransCmd.ClearUp, CommandBodyJsonString = JsonConvert.SerializeObject(tempCopyFiles) };
                var clrRet = TransferClient.SendOprateCommand(this.Context.DesHostIP, JsonConvert.SerializeObject(tcCear));
                if (clrRet.StartsWith("Error:"))
                {
                    logs.Add(" 4127:clear cache failed:remote operation ex:" + clrRet);
                }
                else if (clrRet.StartsWith("Code:"))
                {
                    logs.Add("clear remote data error:" + clrRet);
                }
                else
                {
                    TransferResponse trClr = JsonConvert.DeserializeObject<TransferResponse>(clrRet);
                    if (trClr == null)
                        logs.Add("response is null");
                    else
                        logs.AddRange(trClr.Logs);
                }
            }

        }

        /// <summary>
        /// 获取共享文件
        /// </summary>
        /// <param name="srcPath"></param>
        /// <param name="useRootShare"></param>
        /// <returns></returns>
        private Tuple<int, PathMapping> GetSharePath(string srcPath, bool useRootShare, bool isFile, HyperVManager useMgr = null)
        {
            string path = srcPath;
            string fileName = "";
            if (isFile)
            {
                // With isFile set, the folder is what gets shared, and the file name is recorded
                // in the mapping's Disks list.
                path = srcPath.Substring(0, srcPath.LastIndexOf("\\"));
                fileName = GetFileLastName(srcPath, false);
            }
            HyperVManager _mgr = useMgr == null ? this.mgr : useMgr;
            // Lookup is by folder and ignores case, so each folder is shared at most once per run.
            PathMapping tempMap = PathMappings.Find(p => p.Path.ToLower() == path.ToLower());

            if (tempMap != null)
            {
                // A disk name is added only once per mapping.
                if (!tempMap.Disks.Exists(d => d.ToLower() == fileName.ToLower())) tempMap.Disks.Add(fileName);
                // A mapping whose earlier connection failed is connected again, and the mapping is
                // returned whether that retry succeeds or not.
                if (!tempMap.ConnectSucess)
                {
                    int ret1 = ConnectToShare(_mgr, path, tempMap.ShareName, this.logs, useRootShare);
                    if (ret1 == 0) tempMap.ConnectSucess = true;
                }
                return new Tuple<int, PathMapping>(0, tempMap);
            }

            // The share name is unique per task and second, for example AR_12_20240101_120000.
            string shareName = string.Format("AR_{0}_{1}", Context.CurrentTask.TaskID, DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            string subFolder = "";
            // A bare drive such as E: becomes E:\ and uses the drive's root share.
            if (srcPath.EndsWith(":") && srcPath.Length == 2)
            {
                path += @"\";
                useRootShare = true;
            }
            if (srcPath.Length == 3 && srcPath.Substring(1) == @":\")
                useRootShare = true;
            if (useRootShare)
            {
                // The root share is named after the drive letter, and subFolder holds the rest of
                // the path. For example, E:\vms\A gives E$ and vms\A, and SharePath becomes the
                // full share path plus \vms\A.
                shareName = path.Substring(0, 1) + "$";
                subFolder = path.Substring(3);
            }
            bool connectSuccess = true;
            if (!_mgr.IsLocal)
            {
                // The trailing backslash is removed before creating the share, so E:\ is passed as
                // E:.
                if (path.EndsWith(@"\")) path = path.Substring(0, path.Length - 1);
                int err = ConnectToShare(_mgr, path, shareName, this.logs, useRootShare);
                if (err != 0)
                {
                    connectSuccess = false;
                    logs.Add(string.Format("Create share failed. ErrorCode:{0}", err));
                    // A failed share returns the error code with a null mapping, which is what
                    // callers check Item2 for.
                    return new Tuple<int, PathMapping>(err, null);
                }
            }
            else
            {
                // A local host needs no share, so SharePath below is the folder itself and
                // DestroyImp skips the mapping.
                shareName = "";
            }
            var pm = new PathMapping { Path = path, ShareName = shareName, ConnectSucess = connectSuccess, SharePath = _mgr.IsLocal ? path : (string.IsNullOrEmpty(subFolder) ? _mgr.GetFullNetSharePath(shareName) : _mgr.GetFullNetSharePath(shareName) + "\\" + subFolder) };
            if (isFile) pm.Disks.Add(fileName);
            PathMappings.Add(pm);
            return new Tuple<int, PathMapping>(0, pm);
        }

        protected int ConnectToShare(HyperVManager useMgr, string sharePath, string shareName = null, List<string> logs = null, bool isRootDir = false)
        {
            if (logs == null) logs = new List<string> { };
            // This checks the destination manager, not useMgr, so any share connection is skipped
            // when the destination is local.
            if (mgr.IsLocal) return 0;
            // Without a share name, the one GetFileLastName gives for the shared path is used.
            if (string.IsNullOrEmpty(shareName))
                shareName = GetFileLastName(sharePath, false);
            logs.Add("begin create conn.. path:\'" + sharePath + "\'");
            if (isRootDir) logs.Add("share path is root.");
            // Root shares such as E$ are not created. They are only connected.
            if (!isRootDir)
            {
                //先创建共享              
                int errCode1 = useMgr.CreateNetShare(sharePath, shareName, null, null, null, logs);
                // Error 22 is accepted like success.
                if (errCode1 != 0 && errCode1 != 22)
                {
                    logs.Add(string.Format("create conn failed: {0}", errCode1));
                    OnOperationNotice("Backup", "FileTranfer", "Create net share failed:" + errCode1, -2);
                    // A failed share creation is reported with a -2 notice and returns 4065.
                    return 4065;
                }
                else
                    logs.Add("create conn success.");
            }
            //在使用
            logs.Add("begin conn to share");
            bool isOk = useMgr.ConnectNetShare(cnet, shareName, sharePaths, null, null, logs);
            if (!isOk)
            {
                OnOperationNotice("Backup", "FileTranfer", "Connect to net share failed", -2);
                // A failed connection is reported with a -2 notice and returns 4066.
                return 4066;
            }
            logs.Add("conn success.");
            return 0;
        }

        /// <summary>
        /// 初始化COpyConext
        /// </summary>
        /// <returns></returns>
        private CopyContext InitCopyContext()
        {
            CopyContext cContext = new CopyContext { TotalSize = Context.TotalSize, CopyPercent = 86, Success = true, CurrentTask = Context.CurrentTask };
            // NoticeSize scales by 100 / CopyPercent. With TotalSize 8600 and 86 percent, it is 86
            // * 100 / 86 = 100. Integer division truncates.
            cContext.NoticeSize = cContext.TotalSize / 100 * 100 / cContext.CopyPercent;
            // DesVmName is passed to the copy helpers as the new VM name.
            cContext.NewVmName = this.Context.DesVmName;
            cContext.SupportLongPath = this.IsSupportLongPath;
            return cContext;
        }

        /// <summary>
        /// 初始化目标路径
        /// </summary>
        /// <param name="vm"></param>
        /// <returns></returns>
        private int InitRestorePathForNewVM(VmMachineInfo vm)
        {
            logs.Add("init restore dir");
            //--------目标机器不是本机                
            if (!mgr.IsLocal)
            {
                // The remote host creates the folder from the name, total size and target folder.
                // Its reply carries a RemoteInitDirectory as JSON in ResponseAttach.
                RemoteInitDirectory ipDir = new RemoteInitDirectory { NewVMName = Context.NewVMName, TotalSize = Context.TotalSize, TargetFolderPath = Context.TargetFolderPath };
                TransferCommand tc = new TransferCommand();
                tc.Command = TransCmd.InitDirectory;
                tc.CommandBodyJsonString = JsonConvert.SerializeObject(ipDir);
                string rspsValue = TransferClient.SendOprateCommand(this.Context.DesHostIP, JsonConvert.SerializeObject(tc));
                if (rspsValue.StartsWith("Error:"))
                {
                    logs.Add("init path err4127:" + rspsValue);
                    return 4127;
                }
                else if (rspsValue.StartsWith("Code:"))
                {
                    logs.Add("init path error:" + rspsValue);
                    // GetErrorValue gives -1 or -2 for replies it cannot parse, and ImportVM turns
                    // those into error codes too.
                    return GetErrorValue(rspsValue);
                }
                TransferResponse tr = JsonConvert.DeserializeObject<TransferResponse>(rspsValue);
                if (tr == null) return 4115;
                if (tr.ErrCode != 0) return tr.ErrCode;
                RemoteInitDirectory rid = JsonConvert.DeserializeObject<RemoteInitDirectory>(tr.ResponseAttach);
                // With no target folder given, the remote host's ExportPath becomes the target
                // folder.
                if (string.IsNullOrEmpty(Context.TargetFolderPath))
                    Context.TargetFolderPath = rid.ExportPath;
                // The remote host chooses the final folder name, LastVMName, so the local paths
                // use that name.
                vm.ExportPath = FormatPath(Context.TargetFolderPath + "\\" + rid.LastVMName);
                this.Context.ShareFolderPath = vm.ExportPath;
            }
            else
            {
                string retExportPath;
                if (!string.IsNullOrEmpty(Context.TargetFolderPath))
                {
                    // Free space is checked on the drive named by the target folder's first
                    // character, against the total chain size.
                    int err = diskHelper.CheckDiskSpace(vm, this.Context.ScopeWin32, (double)this.Context.TotalSize, logs, Context.TargetFolderPath.Substring(0, 1));
                    if (err != 0) return err;
                }
                else
                {
                    int err = diskHelper.CheckDiskSpace(vm, this.Context.ScopeWin32, (double)this.Context.TotalSize, logs, null);
                    if (err != 0) return err;
                    // With no target folder given, the ExportPath on vm is taken as the target
                    // folder after the space check.
                    Context.TargetFolderPath = vm.ExportPath;
                }
                logs.Add("create res dir.");
                //如果文件夹存在,则根据名称创建新的文件名字
                retExportPath = GetAndCreateRestoreDirectoryViaPS(Context.TargetFolderPath, Context.NewVMName);
                // An "Error:" result from folder creation returns 4115.
                if (retExportPath.StartsWith("Error:")) return 4115;
                vm.ExportPath = FormatPath(Context.TargetFolderPath + "\\" + retExportPath);
                Context.ShareFolderPath = vm.ExportPath;
            }

            if (Context.RestoreTo == null) Context.RestoreTo = new RestorePath();
            // Disks, configuration and snapshots each get their own subfolder under the export
            // folder. The copy steps and RegisterVM build their paths from these values.
            Context.RestoreTo.HardDiskDestPath = vm.ExportPath + "\\Virtual Hard Disks";
            Context.RestoreTo.ConfigDestPath = vm.ExportPath + "\\Virtual Machines";
            Context.RestoreTo.SnapshotDestPath = vm.ExportPath + "\\Snapshots";
            if (mgr.IsLocal)
            {
                // Only a local destination creates the subfolders here, and the command output is
                // not checked.
                PSHelper.ExecuteCommandWithProcess(Context.Connect, "MD -path \"" + EscapePS(Context.RestoreTo.HardDiskDestPath) + "\"");
                PSHelper.ExecuteCommandWithProcess(Context.Connect, "MD -path \"" + EscapePS(Context.RestoreTo.ConfigDestPath) + "\"");
                PSHelper.ExecuteCommandWithProcess(Context.Connect, "MD -path \"" + EscapePS(Context.RestoreTo.SnapshotDestPath) + "\"");
            }
            return 0;
        }

        /// <summary>
        /// 获取还原目标路径
        /// </summary>
        private string GetAndCreateRestoreDirectoryViaPS(string targetFolderPath, string vmName)
        {
            string dirName = vmName;
            string virtualPath = targetFolderPath + "\\" + dirName;
            int num = 0;
            while (true)
            {
                // A null result, an error, or "false" counts as a free name, and MD then creates
                // the folder.
                string exists = PSHelper.ExecuteCommand(Context.Connect, "Test-Path \"" + EscapePS(virtualPath) + "\"");
                if (exists == null || exists.StartsWith("Error:") || exists.ToLower() == "false")
                {
                    string msg = PSHelper.ExecuteCommandWithProcess(Context.Connect, "MD -path \"" + EscapePS(virtualPath) + "\"");
                    if (!string.IsNullOrEmpty(msg))
                    {
                        // When MD prints an error, the path is tested again after one second. If
                        // it now exists, the loop continues and moves on to the next numbered
                        // name.
                        Thread.Sleep(1000);
                        exists = PSHelper.ExecuteCommand(Context.Connect, "Test-Path \"" + EscapePS(virtualPath) + "\"");
                        if (exists != null && !exists.StartsWith("Error:") && exists.ToLower() != "false")
                            continue;
                        logs.Add("Error:create ins dir error:" + msg);
                        return "Error:create ins dir error:" + msg;
                    }
                    return dirName;
                }
                num++;
                // Names are numbered from 1. For example, when vm and vm(1) exist, the loop
                // returns vm(2). A name that already ends in (n) has that suffix replaced, so
                // vm(5) first becomes vm(1).
                if (dirName.EndsWith(")") && dirName.IndexOf("(") > 0)
                {
                    string preNum = dirName.Substring(dirName.LastIndexOf("("));
                    dirName = dirName.Replace(preNum, string.Format("({0})", num));
                }
                else
                {
                    dirName = dirName + string.Format("({0})", num);
                }
                virtualPath = targetFolderPath + "\\" + dirName;
            }
        }

        /// <summary>
        /// 转义PowerShell双引号字符串中的值
        /// </summary>
        private static string EscapePS(string value)
        {
            // Null or empty values are returned as they are. For example, a"b$c becomes a`"b`$c.
            if (string.IsNullOrEmpty(value)) return value;
            // The backtick is escaped first, so escapes added for quotes and $ are not doubled.
            return value.Replace("`", "``").Replace("\"", "`\"").Replace("$", "`$");
        }
        #endregion
    }
}
