/*
 * Migrates a Hyper-V virtual machine from the source host to a destination. The destination is
 * either this host, driven through PowerShell, or a remote host reached through TransferClient
 * commands and file sends. Migrate sets the destination manager and the transfer addresses, then
 * runs ImportVM. ImportVM takes a checkpoint, walks each disk's parent chain (from the pc.txt and
 * cfg.txt metadata under the mount point, or by asking the host), prepares the target folder, and
 * copies the older files of each chain, joining them to the chain's root copy. Two more checkpoint
 * passes copy each disk's latest differencing file and link it to that root, with the source VM
 * stopped between them; RegisterVM then creates the VM on the target and it may be started. The
 * finally block removes the checkpoints, deletes target data on failure and drops the shares
 * recorded in PathMappings; logs, PathMappings, MountPoint and Context are shared by all these
 * steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Management.Automation.Runspaces;
using WELBELOR.HyperV.Common;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using WELBELOR.HyperV.API;
using RPC.CMN;
using System.DirectoryServices.AccountManagement;
using System.ServiceProcess;
using NetConnClr;
using AM.TransferCore;
using System.Collections.Concurrent;
using Newtonsoft.Json;

namespace WELBELOR.HyperV.API
{
    /// <summary>
    /// vm migration operation class....
    /// </summary>
    public class VmMigrateV2 : BackupBase, IVmRestorer
    {
        /// <summary>
        /// Destination host manager, assigned only in Migrate, so ImportVM and everything it calls
        /// that reads mgr.IsLocal needs Migrate to have run first. With IsLocal true, target files
        /// are written directly and PowerShell runs here; otherwise work goes through
        /// TransferClient to Context.DesHostIP.
        /// </summary>
        private HyperVManager mgr;
        /// <summary>
        /// Source host manager given to the constructor; used to read the VM, its disks and VHD
        /// parents, and to share source folders for copying.
        /// </summary>
        private HyperVManager srcMgr;
        private WELBELOR.HyperV.Common.MigrateContext Context;
        /// <summary>
        /// Same list object as context.Logs, so every line added here is visible to the caller
        /// through the context; chain searches and the send worker thread also add to it.
        /// </summary>
        private List<string> logs = null;
        private DiskHelper diskHelper = null;

        /// <summary>
        /// Created by InitVmConfig and then given the source VM's generation, CPU count, startup
        /// memory and snapshot location; GetMountPoint and RegisterVM read it, so InitVmConfig must
        /// run before both.
        /// </summary>
        private WELBELOR.HyperV.Common.BackupVmConfig vmConfig = null;
        /// <summary>
        /// Folder-to-share cache built by GetSharePath; RegisterVM uses it to turn share paths back
        /// into local folders, and DestroyImp removes the shares it records.
        /// </summary>
        private List<WELBELOR.HyperV.Common.PathMapping> PathMappings = null;
        /// <summary>
        /// Entries deleted by ClearUp; on failure the task's copied files and the share folder are
        /// added before deletion.
        /// </summary>
        private List<string> tempCopyFiles = null;
        private CNetConnectMgr cnet = null;
        /// <summary>
        /// Each entry holds drive letters separated by commas, released one by one in
        /// UnmappingDrive.
        /// </summary>
        private List<string> mappingLetters = null;
        private List<string> configNewPaths = null;

        /// <summary>
        /// Folder holding cfg.txt, pc.txt and a Virtual Hard Disks folder; set by GetMountPoint and
        /// empty when the VM has neither a cache entry nor a snapshot location.
        /// </summary>
        private string MountPoint = "";
        /// <summary>
        /// MountPoint without its last segment, for example C:\w for a mount point C:\w\mnt when
        /// Sep is a backslash; ConvertPath looks for disk files under both folders.
        /// </summary>
        private string VmWorkPath = "";
        /// <summary>
        /// Worker count handed to each remote file send; it stays 0 when the TransferThread setting
        /// is absent.
        /// </summary>
        private int threadCount = 0;


        #region---------------merge operation-------------------
        private ConcurrentQueue<RemoteDiskOperEntiy> queueMerges = new ConcurrentQueue<RemoteDiskOperEntiy>();
        private Thread threadMerge = null;
        /// <summary>
        /// Written only through the MergeFailedCount and MergeTimes properties, which store with
        /// Interlocked.Exchange.
        /// </summary>
        private int mergeFailedCount = 0;
        private long mergeTimes = 0;
        #endregion

        private Tuple<int, string> retVal = new Tuple<int, string>(0, "success");
        /// <summary>
        /// Chain records from pc.txt keyed by lower-case base disk name, each list in file order;
        /// filled by LoadBackupFileList and read by SearchDiskChain.
        /// </summary>
        private Dictionary<string, List<MigDetail>> dicList = new Dictionary<string, List<MigDetail>>();

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="context"></param>
        /// <param name="mgr"></param>
        public VmMigrateV2(WELBELOR.HyperV.Common.MigrateContext context, HyperVManager mgr) : base(context, "MigrateV2", mgr)
        {
            this.Context = context;
            // The manager passed in is the source; the destination manager arrives later through
            // Migrate.
            this.srcMgr = mgr;

            this.logs = context.Logs;

            diskHelper = new DiskHelper(this.srcMgr);
            PathMappings = new List<PathMapping>();
            tempCopyFiles = new List<string>();
            mappingLetters = new List<string>();

            configNewPaths = new List<string>();
            // Reads the TransferThread app setting: a missing or empty value leaves threadCount at
            // 0, a non-numeric value or 0 becomes 4, and any other integer is kept, so "8" gives 8
            // and "abc" gives 4.
            string tmpTransferThread = System.Configuration.ConfigurationSettings.AppSettings.Get("TransferThread");
            if (!string.IsNullOrEmpty(tmpTransferThread))
            {
                if (!int.TryParse(tmpTransferThread, out threadCount))
                    threadCount = 4;
                if (threadCount == 0)
                    threadCount = 4;
            }
        }

        public Tuple<int, string> Migrate(WELBELOR.HyperV.Common.VmMachineInfo vm, HyperVManager dstManager)
        {
            // Must be set before ImportVM, which branches on mgr.IsLocal throughout.
            this.mgr = dstManager;
            // Points TransferClient at the relay server and ports before ImportVM sends any file
            // or remote command.
            AM.TransferCore.TransferClient.SetTransferAddress(Context.RelayServer, Context.TransferPort, Context.RelayPort);
            Tuple<int, string> retVal = ImportVM(vm);
            return retVal;
        }

        /// <summary>
        /// 导入单个虚拟机
        /// </summary>
        /// <param name="vm"></param>
        /// <returns></returns>
        public Tuple<int, string> ImportVM(WELBELOR.HyperV.Common.VmMachineInfo vm)
        {
            this.OnOperationNotice("SetProcess", emVMTaskAction.Init.ToString(), "init.", 50);
            this.Context.VMId = vm.VmID;
            try
            {
                // cnet must exist before any share is connected, since ConnectToShare and
                // DestroyImp both use it; if creating it throws, the import ends at once with
                // ErrorMigCreateCnetInProcess.
                cnet = new CNetConnectMgr();
            }
            catch (Exception exp)
            {
                logs.Add("create cnet failed:" + exp.Message);
                return WelbelorEnum.GetErrorCode(ErrCodes.ErrorMigCreateCnetInProcess, "[MigV2] Create cnet failed:" + exp.Message);
            }
            this.OnOperationNotice("SetProcess", emVMTaskAction.Init.ToString(), "init.", 80);
            // A task status of UnSchedule marks cancellation; the same check recurs before each
            // long step and ends the import with TaskCancelled.
            if (this.Context.CurrentTask.TaskStatus == (int)HttpAPI.CMN.TaskManConst.TaskStatus.UnSchedule)
            {
                logs.Add("Task has been cancelled.");
                return WelbelorEnum.GetErrorCode(ErrCodes.TaskCancelled, "");
            }
            //begin import ins.

            logs.Add(Environment.NewLine + "--------------------begin migrate vm----------------------");
            this.OnOperationNotice("SetProcess", emVMTaskAction.CreateVM.ToString(), "createVm.", 0);
            // A null result means the source VM was not found, and the import ends before any
            // checkpoint exists.
            WELBELOR.HyperV.Common.PSVmInfo vmInfos = srcMgr.GetVM(vm.VmID, true, logs, false);
            if (vmInfos == null)
                return new Tuple<int, string>((int)ErrCodes.MigSrcVmNoExsit, "src vm not exist.");

            // InitVmConfig replaces vmConfig, so the four copies below must follow it, and
            // SnapshotFileLocation must be filled before GetMountPoint reads it.
            InitVmConfig(vm);
            vmConfig.Generation = vmInfos.Generation;
            vmConfig.ProcessorCount = vmInfos.ProcessorCount;
            vmConfig.MemoryStartup = vmInfos.MemoryStartup;
            vmConfig.SnapshotFileLocation = vmInfos.SnapshotFileLocation;
            MountPoint = GetMountPoint(vm.VmID);
            // VmWorkPath is MountPoint cut at its last separator; with no mount point both stay
            // empty.
            if (!string.IsNullOrEmpty(MountPoint))
                VmWorkPath = MountPoint.Substring(0, MountPoint.LastIndexOf(Sep));
            // First checkpoint: after it the VM writes to new differencing files, so the files
            // below them stop changing and can be copied while the VM runs. It is kept in cacheSS
            // and removed in the finally block.
            Tuple<int, string, WELBELOR.HyperV.Common.PSSnapShot> createFirstSnapShotRet = CreateSnapshotPS(vm, true);
            if (createFirstSnapShotRet.Item1 != 0)
                return WelbelorEnum.GetErrorCode(ErrCodes.MigCreateFirstSnapshotFailed, "[MigV2] Create first snapshot failed:" + createFirstSnapShotRet.Item2);
            vm.TotalPercent = 3;

            this.OnOperationNotice("Migrate", "Import", "init path", vm.TotalPercent);
            this.OnOperationNotice("SetProcess", emVMTaskAction.CreateVM.ToString(), "createVm.", 10);
            bool success = false;
            PSSnapShot newSSForClear = null;
            // Checkpoints to delete at the end, newest first because each later one is inserted at
            // index 0: [first] becomes [s1, first], then [s2, s1, first].
            List<PSSnapShot> cacheSS = new List<PSSnapShot>();
            cacheSS.Add(createFirstSnapShotRet.Item3);
            if (this.Context.CurrentTask.TaskStatus == (int)HttpAPI.CMN.TaskManConst.TaskStatus.UnSchedule)
            {
                logs.Add("Task has been cancelled.");
                return WelbelorEnum.GetErrorCode(ErrCodes.TaskCancelled, "Task has been cancelled.");
            }
            try
            {
                List<PSHardDiskDrive> hardDisks;
                // Disks are read after the first checkpoint, so each path names the newest
                // differencing file of its disk.
                hardDisks = srcMgr.GetVMHardDrive(((BaseInfo)vm).Name, vm.VmID, logs, false);
                this.OnOperationNotice("SetProcess", emVMTaskAction.CreateVM.ToString(), "createVm.", 20);
                #region ---------import ins------
                //1.首先查找所有disk的所有父级链上的disk;以baseName为key，将每个disk上的文件放到文件结构表
                DateTime tmpSt = DateTime.Now;
                List<MigrateFileInfo> migrateFiles = new List<MigrateFileInfo>();
                List<Task> tasks = new List<Task>();
                Tuple<int, string> searchFailed = null;
                // dicList has to be loaded before the searches start, because SearchDiskChain
                // consults it.
                LoadBackupFileList();
                foreach (var hd in hardDisks)
                {
                    SetVHD(hd.Path);
                    // One task per disk, but the lock on migrateFiles makes the chain searches run
                    // one at a time, so the shared list, dicList and logs are never used by two
                    // searches together; if several fail, the failure stored last is returned.
                    Task svTask = Task.Run(() =>
                    {
                        lock (migrateFiles)
                        {
                            Tuple<int, string> serachRet = SearchDiskChain(hd.Path, migrateFiles);
                            if (serachRet.Item1 != 0)
                            {
                                logs.Add("search disk ch err:" + serachRet.Item2);
                                searchFailed = serachRet;
                            }
                        }
                    });
                    tasks.Add(svTask);
                }
                // Every search must finish before searchFailed or migrateFiles is read.
                Task.WaitAll(tasks.ToArray());
                if (searchFailed != null)
                    return searchFailed;
                TimeSpan ts = new TimeSpan(DateTime.Now.Ticks - tmpSt.Ticks);
                logs.Add("search disk finish. " + ts.ToString());
                this.OnOperationNotice("SetProcess", emVMTaskAction.CreateVM.ToString(), "createVm.", 70);

                // Total bytes of every file in every chain, including each chain's newest file,
                // which the first copy pass skips; chains of 10, 20 and 30 bytes give 60. It
                // drives progress and the target space check.
                this.Context.TotalSize = migrateFiles.Sum(mf => mf.DiskChains.Sum(dc => dc.FileSize));
                // Returns inside this try still run the finally block, so checkpoints, shares and
                // copied data are cleaned up on cancellation as on failure.
                if (this.Context.CurrentTask.TaskStatus == (int)HttpAPI.CMN.TaskManConst.TaskStatus.UnSchedule)
                {
                    logs.Add("Task has been cancelled.");
                    return WelbelorEnum.GetErrorCode(ErrCodes.TaskCancelled, "Task has been cancelled.");
                }
                //end 1.

                //2.init restore path
                var retVal = InitRestorePathForNewVM(vm);
                // Prepares the target folder and sets Context.RestoreTo, whose HardDiskDestPath
                // every copy below writes into.
                if (retVal.Item1 != 0)
                    return retVal;
                logs.Add("init restore dir complete.");

                this.OnOperationNotice("SetProcess", emVMTaskAction.CreateVM.ToString(), "createVm.", 80);

                //4.开始copy disk1
                WELBELOR.HyperV.Common.CopyContext copyContext = InitCopyContext();
                // InitCopyContext reads Context.TotalSize, so it has to come after the size sum
                // above.
                copyContext.SetAction(emVMTaskAction.CopyDisk.ToString());
                #region -make target to source about reverse share.-

                // For a local target, this only records the share folder in PathMappings; no
                // network share is made there.
                if (mgr.IsLocal)
                {
                    Tuple<int, WELBELOR.HyperV.Common.PathMapping> r = GetSharePath(Context.ShareFolderPath, false, false, mgr);
                    if (r.Item2 == null)
                    {
                        logs.Add("create to target path share failed.");
                        return new Tuple<int, string>(r.Item1, "[0x00000077] mig:" + logs[logs.Count - 1]);
                    }
                }
                #endregion
                this.OnOperationNotice("SetProcess", emVMTaskAction.CreateVM.ToString(), "createVm.", 90);

                // Target path of the root file copied for each chain; the later passes and
                // RegisterVM find disks in this list by base name.
                List<string> realDisks = new List<string>();
                // Bytes sent so far in this pass, passed as CurrentLength so remote progress
                // covers the whole pass; only the remote branch adds to it.
                long fCopyNow = 0;
                logs.Add("cp disk1.");
                this.OnOperationNotice("SetProcess", emVMTaskAction.CopyDisk.ToString(), "copydisk.", 0);
                if (this.Context.CurrentTask.TaskStatus == (int)HttpAPI.CMN.TaskManConst.TaskStatus.UnSchedule)
                {
                    logs.Add("Task has been cancelled.");
                    return WelbelorEnum.GetErrorCode(ErrCodes.TaskCancelled, "Task has been cancelled.");
                }
                DateTime tmpStartTime = DateTime.Now;
                //第一步：cp所有baseDisk和第一步disk;
                foreach (var mf in migrateFiles)//遍历所有disk
                {
                    string lastParentVHDPath = "";
                    // DiskChains runs from the newest file at index 0 to the root at the end, so
                    // this walks root first and stops before index 0. For a chain [c, b, a] it
                    // copies a, then b, and leaves c for the checkpoint passes.
                    for (int i = mf.DiskChains.Count - 1; i >= 1; i--)//n 2 1
                    {
                        if (this.Context.CurrentTask.TaskStatus == (int)HttpAPI.CMN.TaskManConst.TaskStatus.UnSchedule)
                        {
                            logs.Add("Task has been cancelled.");
                            return WelbelorEnum.GetErrorCode(ErrCodes.TaskCancelled, "Task has been cancelled.");
                        }
                        var pf = mf.DiskChains[i];

                        // ConvertPath moves the path into the work or mount folder when the file
                        // is found there. The folder is then shared from the source, and the copy
                        // reads through the share path.
                        string cvtPath = ConvertPath(pf.Path);
                        Tuple<int, PathMapping> mapping = GetSharePath(cvtPath, false, true, srcMgr);
                        if (mapping.Item2 == null)
                        {
                            logs.Add("create share from copy disk path failed.");
                            return new Tuple<int, string>(mapping.Item1, "[MigV2] " + logs[logs.Count - 1]);
                        }
                        string sourceDisk = Path.Combine(mapping.Item2.SharePath, cvtPath.Substring(cvtPath.LastIndexOf(Sep) + 1));

                        // The target keeps the source file name under the restore disk folder.
                        string targetDisk = this.Context.RestoreTo.HardDiskDestPath + Sep + cvtPath.Substring(cvtPath.LastIndexOf(Sep) + 1);
                        if (mgr.IsLocal)//目标机是本机，可以直接copy...
                        {
                            #region [1]大文件只创建share,然后让远端进行共享访问.
                            // With a local target the mapping's SharePath is the folder itself, so
                            // targetDisk stays a local path.
                            Tuple<int, PathMapping> retMapping1 = GetSharePath(targetDisk, false, true, mgr);
                            if (retMapping1.Item2 == null)
                            {
                                logs.Add("create share from target path failed .");
                                return new Tuple<int, string>(retMapping1.Item1, "[MigV2] " + logs[logs.Count - 1]);
                            }
                            targetDisk = Path.Combine(retMapping1.Item2.SharePath, cvtPath.Substring(cvtPath.LastIndexOf(Sep) + 1));
                            #endregion
                            // Failure is read from copyContext.Success and ErrorMessage after the
                            // call.
                            CopyFile(sourceDisk, targetDisk, vm, copyContext, 0, 0);
                            if (!copyContext.Success)
                            {
                                return WelbelorEnum.GetErrorCode(ErrCodes.CopyDataFailed, "[MigV2]c1 " + copyContext.ErrorMessage);
                            }
                        }
                        else
                        {
                            #region [2]send  file from cnet to remote.
                            // Remote target: the file is sent through TransferClient, and the
                            // request carries the bytes sent so far and the overall total for
                            // progress.
                            SendFileRequest request = new SendFileRequest()
                            {
                                TargetServerIP = Context.DesHostIP,
                                FilePath = sourceDisk,
                                DestPath = targetDisk,
                                CurrentLength = fCopyNow,
                                ProgressLength = Context.TotalSize,
                            };
                            logs.Add("begin trans:" + sourceDisk);
                            // A missing source file is logged and skipped, so it never enters
                            // realDisks and is never linked to a parent.
                            if (!File.Exists(sourceDisk))
                            {
                                logs.Add("File not Exist.");
                                continue;
                            }
                            Tuple<int, string> retRPC = CopyFileToRemote(request, emVMTaskAction.CopyDisk.ToString());
                            if (retRPC.Item1 != 0)
                            {
                                copyContext.Success = false;
                                copyContext.ErrorMessage = retRPC.Item2;
                                return retRPC;
                            }
                            fCopyNow += pf.FileSize;
                            // Recorded in the task so that ClearUp can delete it on the target if
                            // the migration fails.
                            Context.CurrentTask.CopyFiles.Add(targetDisk);
                            #endregion
                        }
                        if (this.Context.CurrentTask.TaskStatus == (int)HttpAPI.CMN.TaskManConst.TaskStatus.UnSchedule)
                        {
                            logs.Add("Task has been cancelled.");
                            return WelbelorEnum.GetErrorCode(ErrCodes.TaskCancelled, "Task has been cancelled.");
                        }
                        #region comment my set vhd parent path...
                        // The first file copied for a chain is its root; it goes into realDisks
                        // and becomes the parent for the next file.
                        if (string.IsNullOrEmpty(lastParentVHDPath))
                        {
                            lastParentVHDPath = targetDisk;
                            realDisks.Add(lastParentVHDPath);
                            continue;
                        }
                        //将该镜像文件的partent path 为设置为前一个
                        else
                        {
                            if (mgr.IsLocal)
                            {
                                // Set-VHD points the copied child at its copied parent, retrying
                                // with -IgnoreIdMismatch if the first call printed anything; only
                                // the Merge-VHD result is checked. The merge folds the child into
                                // the root, so lastParentVHDPath stays on the root for the next
                                // file.
                                string commSetVHDCmd = "Set-vhd -path \"" + EscapePs(targetDisk) + "\" -ParentPath \"" + EscapePs(lastParentVHDPath) + "\"";
                                string retSet = PSHelper.ExecuteCommandWithProcess(this.Context.Connect, commSetVHDCmd);
                                if (!string.IsNullOrEmpty(retSet))
                                    retSet = PSHelper.ExecuteCommandWithProcess(this.Context.Connect, commSetVHDCmd + " -IgnoreIdMismatch");
                                string commMerge = "Merge-vhd -path \"" + EscapePs(targetDisk) + "\" -Destination \"" + EscapePs(lastParentVHDPath) + "\"";
                                retSet = PSHelper.ExecuteCommandWithProcess(this.Context.Connect, commMerge);
                                if (!string.IsNullOrEmpty(retSet))
                                {
                                    return WelbelorEnum.GetErrorCode(ErrCodes.ErrMergeVhdFailed, "[MigV2] merge local vhd failed:" + retSet);
                                }
                            }
                            else
                            {
                                // Remote target: the child and its parent path are sent as
                                // SetVhdParentCmd. A reply starting "Error:" or "Code:" fails the
                                // import; otherwise it is read as a RemoteDiskOperEntiy whose
                                // ErrorCode must be 0.
                                RemoteDiskOperEntiy mde = new RemoteDiskOperEntiy()
                                {
                                    ParentPath = lastParentVHDPath,
                                    Path = targetDisk
                                };
                                TransferCommand tc = new TransferCommand()
                                {
                                    Command = TransCmd.SetVhdParentCmd,
                                    CommandBodyJsonString = JsonConvert.SerializeObject(mde)
                                };
                                string retRPC = TransferClient.SendOprateCommand(this.Context.DesHostIP, JsonConvert.SerializeObject(tc));
                                if (retRPC.StartsWith("Error:"))
                                {
                                    logs.Add("merge err4127:" + retRPC);
                                    return WelbelorEnum.GetErrorCode(ErrCodes.ErrMigRemoteMergeVhdFailed, "[MigV2] copy base disk.merge remote vhd failed." + retRPC);
                                }
                                if (retRPC.StartsWith("Code:"))
                                {
                                    logs.Add("copy base disk.Merge remote return error.code:" + retRPC);
                                    // GetErrorCode turns a "Code:n:text" reply into error n with
                                    // the text appended to the message.
                                    return GetErrorCode(retRPC, "[MigV2] copy base disk. Merge remote return error.code:");
                                }
                                RemoteDiskOperEntiy tr = JsonConvert.DeserializeObject<RemoteDiskOperEntiy>(retRPC);
                                if (tr == null || tr.ErrorCode != 0)
                                {
                                    string errMsg = "";
                                    if (tr == null)
                                    {
                                        errMsg = "Merge remote error:deserialize return string to object is null.";
                                        logs.Add(errMsg);
                                    }
                                    else
                                    {
                                        // The message carries the remote error code and the last
                                        // remote log line when there is one.
                                        errMsg = string.Format("Remote merge disk failed:{0};", tr.ErrorCode) + (tr.Logs.Count > 0 ? tr.Logs[tr.Logs.Count - 1] : "");
                                        logs.Add(errMsg);
                                        logs.AddRange(tr.Logs);
                                    }
                                    return WelbelorEnum.GetErrorCode(ErrCodes.ErrMergeRemoteVhdFailed, "[MigV2] Copy base disk." + errMsg);
                                }
                                // For a remote target the next file in the chain is linked to this
                                // one rather than to the root.
                                if (!mgr.IsLocal)
                                    lastParentVHDPath = targetDisk;
                                logs.AddRange(tr.Logs);
                            }
                        }
                        #endregion
                    }//for first step.
                }
                TimeSpan hj = new TimeSpan(DateTime.Now.Ticks - tmpStartTime.Ticks);
                this.logs.Add(string.Format("First transfer Times:{0};TotalSize:{1}", hj.ToString(), Context.TotalSize));
                #endregion
                #region 5. 第二、third.
                // Runs exactly two checkpoint passes. Pass 0 runs with the source VM on; the
                // source is then stopped, and pass 1 copies what was written up to the stop.
                int times = 0;
                do
                {
                    if (this.Context.CurrentTask.TaskStatus == (int)HttpAPI.CMN.TaskManConst.TaskStatus.UnSchedule)
                    {
                        logs.Add("Task has been cancelled.");
                        return WelbelorEnum.GetErrorCode(ErrCodes.TaskCancelled, "");
                    }
                    // Progress restarts from zero in each pass.
                    fCopyNow = 0;
                    string actionDesc = (times == 0 ? emVMTaskAction.CreateSnapshot.ToString() : emVMTaskAction.CreateFinalSnapshot.ToString());
                    this.OnOperationNotice("SetProcess", actionDesc, actionDesc, 0);
                    copyContext.SetAction(actionDesc);
                    tmpStartTime = DateTime.Now;
                    logs.Add(string.Format("begin migrate ss,times:{0}", times + 1));
                    // Each pass takes a new checkpoint so that the files named in hardDisks stop
                    // changing and can be copied whole.
                    Tuple<int, string, PSSnapShot> createSnapShotRet = CreateSnapshotPS(vm, true);
                    if (createSnapShotRet.Item1 != 0)
                    {
                        return WelbelorEnum.GetErrorCode(ErrCodes.MigCreateSnapshotFailed, string.Format("[MigV2] migrate ss, times:{0},Create ss failed:", times + 1) + createSnapShotRet.Item2);
                    }
                    else
                    {
                        newSSForClear = createSnapShotRet.Item3;
                        cacheSS.Insert(0, createSnapShotRet.Item3);
                    }
                    if (this.Context.CurrentTask.TaskStatus == (int)HttpAPI.CMN.TaskManConst.TaskStatus.UnSchedule)
                    {
                        logs.Add("Task has been cancelled.");
                        return WelbelorEnum.GetErrorCode(ErrCodes.TaskCancelled, "Task has been cancelled.");
                    }
                    // Current size of every attached disk file, used as the total for this pass's
                    // remote progress.
                    long diskSize = 0;
                    foreach (PSHardDiskDrive hd in hardDisks)
                    {
                        string hdPath = ConvertPath(hd.Path);
                        PSResult<PSVhdFilecs> retDisk = srcMgr.GetVhdInfo(hdPath);
                        if (retDisk.Succeeded && retDisk.Data != null)
                            diskSize += retDisk.Data.FileSize;
                    }
                    TimeSpan timeS = new TimeSpan(DateTime.Now.Ticks - tmpStartTime.Ticks);
                    logs.Add($"mig times:{times}, create ss datetime:{timeS.ToString()};disksize:{diskSize}");
                    tmpStartTime = DateTime.Now;
                    foreach (PSHardDiskDrive hd in hardDisks)
                    {
                        if (this.Context.CurrentTask.TaskStatus == (int)HttpAPI.CMN.TaskManConst.TaskStatus.UnSchedule)
                        {
                            logs.Add("Task has been cancelled.");
                            return WelbelorEnum.GetErrorCode(ErrCodes.TaskCancelled, "");
                        }
                        SetVHD(hd.Path);
                        string path = ConvertPath(hd.Path);
                        string targetDisk = path;
                        // restoreDisk is the target path with the same file name. For a local
                        // target, the copy goes from the source path to the share form of
                        // restoreDisk through CopyFileV2.
                        string restoreDisk = this.Context.RestoreTo.HardDiskDestPath + Sep + path.Substring(path.LastIndexOf(Sep) + 1);
                        string lastParent = "";
                        //2018-07-14===== start=============
                        if (mgr.IsLocal)
                        {
                            Tuple<int, PathMapping> srcShareRet = GetSharePath(path, false, true, srcMgr);
                            if (srcShareRet.Item2 == null)
                            {
                                logs.Add(string.Format("migrate ss,times:{0},create share from source disk path failed.", times + 1));
                                return new Tuple<int, string>(srcShareRet.Item1, "[MigV2] " + logs[logs.Count - 1]);
                            }
                            targetDisk = Path.Combine(srcShareRet.Item2.SharePath, path.Substring(path.LastIndexOf(Sep) + 1));

                            Tuple<int, PathMapping> tgShareRet = GetSharePath(restoreDisk, false, true, mgr);
                            if (tgShareRet.Item2 == null)
                            {
                                logs.Add(string.Format("migrate times:{0},create share from target path failed .", times + 1));
                                return new Tuple<int, string>(tgShareRet.Item1, "[MigV2] " + logs[logs.Count - 1]);
                            }
                            restoreDisk = Path.Combine(tgShareRet.Item2.SharePath, path.Substring(path.LastIndexOf(Sep) + 1));

                            CopyFileV2(path, restoreDisk, vm, copyContext, 0, 0);
                            if (!copyContext.Success)
                            {
                                return WelbelorEnum.GetErrorCode(ErrCodes.CopyDataFailed, $"[MigV2] migrate times {times + 1};" + copyContext.ErrorMessage);
                            }
                        }
                        else
                        {
                            // lastParent is the source file's parent name placed under the target
                            // disk folder; it is the parent sent to the remote side below, and
                            // pr.Data must be present here.
                            PSResult<PSVhdFilecs> pr = srcMgr.GetVhdInfo(path);
                            lastParent = pr.Data.ParentPath;
                            lastParent = Context.RestoreTo.HardDiskDestPath + Sep + lastParent.Substring(lastParent.LastIndexOf(Sep) + 1);
                            SendFileRequest request = new SendFileRequest()
                            {
                                TargetServerIP = Context.DesHostIP,
                                FilePath = targetDisk,
                                Length = pr.Data.FileSize,
                                DestPath = restoreDisk,
                                ProgressLength = diskSize,
                                CurrentLength = fCopyNow,
                            };
                            Tuple<int, string> retRPC = CopyFileToRemote(request, actionDesc);
                            if (retRPC.Item1 != 0)
                            {
                                copyContext.Success = false;
                                copyContext.ErrorMessage = retRPC.Item2;
                                return retRPC;
                            }
                            fCopyNow += pr.Data.FileSize;
                        }
                        //2018-07-14===== end=============

                        string diskBaseName = GetAVHDXBaseName(hd.Path);
                        // Looks for the root copied in the first pass for this disk by matching
                        // the end of each realDisks entry, ignoring case. A disk with no root
                        // there, such as one attached after the first pass, is copied but not
                        // linked.
                        string follwDisk = "";
                        foreach (string disk in realDisks)
                        {
                            if (!disk.ToLower().EndsWith(Sep + diskBaseName.ToLower()))
                                continue;
                            follwDisk = disk;
                            break;
                        }

                        if (string.IsNullOrEmpty(follwDisk))
                            continue;
                        // Locally the new file is attached to that root and merged into it, as in
                        // the first pass.
                        string commSetVHDCmd = "Set-vhd -path \"" + EscapePs(restoreDisk) + "\" -ParentPath \"" + EscapePs(follwDisk) + "\"";//merge child to their parent
                        if (mgr.IsLocal)
                        {
                            string retSet = PSHelper.ExecuteCommandWithProcess(this.Context.Connect, commSetVHDCmd);
                            if (!string.IsNullOrEmpty(retSet))
                                retSet = PSHelper.ExecuteCommandWithProcess(this.Context.Connect, commSetVHDCmd + " -IgnoreIdMismatch");
                            string commMerge = "Merge-vhd -path \"" + EscapePs(restoreDisk) + "\" -Destination \"" + EscapePs(follwDisk) + "\"";
                            retSet = PSHelper.ExecuteCommandWithProcess(this.Context.Connect, commMerge);
                            if (!string.IsNullOrEmpty(retSet))
                            {
                                logs.Add($"[MigV2] migrate times {times + 1};merge local disk:" + retSet);
                                return WelbelorEnum.GetErrorCode(ErrCodes.ErrMergeVhdFailed, $"[MigV2] migrate times {times+1};local merge vhd failed:" + retSet);
                            }
                        }
                        else
                        {
                            #region 2018-12-07 add auto remote remote merge...
                            // Remotely the parent sent is lastParent, the target-side copy of the
                            // source parent, not the root found above; this reply is read as a
                            // TransferResponse.
                            RemoteDiskOperEntiy mde = new RemoteDiskOperEntiy()
                            {
                                ParentPath = lastParent,
                                Path = restoreDisk
                            };
                            TransferCommand tc = new TransferCommand()
                            {
                                Command = TransCmd.SetVhdParentCmd,
                                CommandBodyJsonString = JsonConvert.SerializeObject(mde)
                            };
                            string retRPC = TransferClient.SendOprateCommand(this.Context.DesHostIP, JsonConvert.SerializeObject(tc));
                            if (retRPC.StartsWith("Error:"))
                            {
                                logs.Add($"merge {times + 1} remote merge:" + retRPC);
                                return WelbelorEnum.GetErrorCode(ErrCodes.ErrMigRemoteMergeVhdFailed, $"[MigV2] remote merge {times + 1};set vhd parent:" + retRPC);
                            }
                            if (retRPC.StartsWith("Code:"))
                            {
                                logs.Add(string.Format("[MigV2] migrate times:{0}, merge remote disk return code:", times) + retRPC);
                                return GetErrorCode(retRPC, logs[logs.Count - 1]);
                            }
                            TransferResponse tr = JsonConvert.DeserializeObject<TransferResponse>(retRPC);
                            if (tr == null || tr.ErrCode != 0)
                            {
                                string errMsg = "";
                                if (tr == null)
                                {
                                    errMsg = $"migrate times {times + 1};merge vhd failed:deserialize return string to object is null.";
                                    logs.Add(errMsg);
                                }
                                else
                                {
                                    errMsg = $"migrate times {times + 1};merge vhd failed:code:{tr.ErrCode};msg:{ tr .ErrMessage??""}";
                                    logs.Add(errMsg);
                                    logs.AddRange(tr.Logs);
                                }
                                return WelbelorEnum.GetErrorCode(ErrCodes.ErrMergeRemoteVhdFailed, "[MigV2] " + errMsg);
                            }
                            logs.AddRange(tr.Logs);
                            #endregion
                        }
                    }
                    ts = new TimeSpan(DateTime.Now.Ticks - tmpStartTime.Ticks);
                    logs.Add(string.Format("mig times:{0}, tansfer datetime:{1};disksize:{2}", times, ts.ToString(), diskSize));
                    // Disks are listed again only after pass 0, so pass 1 works on the files
                    // current under that pass's checkpoint, including any disk attached meanwhile.
                    if (times == 0)
                        hardDisks = srcMgr.GetVMHardDrive(((BaseInfo)vm).Name, vm.VmID, logs, false); //可能会增加disk
                    times++;

                    // After pass 0 the source VM is stopped. The stop counts as failed if Stop-VM
                    // printed anything or the VM still reports Enabled or Starting. A failure is
                    // logged and reported through a SetTaskFinished notice, and the final pass
                    // still runs.
                    if (times == 1)
                    {
                        logs.Add("send power off cmd.");
                        Thread.Sleep(1000);
                        OnOperationNotice("SetProcess", emVMTaskAction.PowerOff.ToString(), "power off src vm", 0);
                        tmpStartTime = DateTime.Now;
                        string cmd = "$vm=Get-VM -ID \"" + vm.VmID + "\";Stop-VM -vm $vm";
                        string rt = PSHelper.ExecuteCommandWithProcess(this.Context.Connect, cmd);
                        ts = new TimeSpan(DateTime.Now.Ticks - tmpStartTime.Ticks);
                        logs.Add("close vm datetime:" + ts.ToString());
                        string srcVmStatus = "";
                        if (string.IsNullOrEmpty(rt))
                        {
                            try
                            {
                                srcVmStatus = srcMgr.GetVmMachineStatus(vm.VmID, true);
                            }
                            catch (Exception exp)
                            {
                                srcVmStatus = "get status ex:" + exp.Message;
                            }
                        }
                        if (!string.IsNullOrEmpty(rt) || (string.IsNullOrEmpty(rt) && (srcVmStatus == "Enabled" || srcVmStatus == "Starting")))
                        {
                            logs.Add("power off src failed.,reason:" + rt);
                            OnOperationNotice("SetTaskFinished", "", "PowerOff failed,reason:" + rt, 4131);
                        }
                        else
                        {
                            logs.Add("power off src success.:" + srcVmStatus);
                        }
                    }
                    newSSForClear = null;
                } while (times < 2);//量少时只迁移两次快照，后立即执行关机拷贝
                #endregion

                #region change new disk source path...
                // Paths are passed through ConvertPath before registration, so RegisterVM works
                // with the same names the copies used.
                foreach (PSHardDiskDrive hd in hardDisks)
                {
                    hd.Path = ConvertPath(hd.Path);
                }
                #endregion

                if (this.Context.CurrentTask.TaskStatus == (int)HttpAPI.CMN.TaskManConst.TaskStatus.UnSchedule)
                {
                    logs.Add("Task has been cancelled.");
                    return WelbelorEnum.GetErrorCode(ErrCodes.TaskCancelled, "");
                }
                //6. Regiger
                Tuple<int, string> prg = RegisterVM(vm, hardDisks, realDisks);
                // RegisterVM creates the VM on the target from the copied root disks and sets
                // Context.NewVMID, which power-on needs.
                if (prg.Item1 != 0)
                    return prg;
                // Power-on failures are logged and reported through SetTaskFinished notices but do
                // not change the result; powerOnRetVal only decides whether the success line is
                // logged.
                if (Context.DesPowerOn)
                {
                    this.OnOperationNotice("SetProcess", emVMTaskAction.PowerOn.ToString(), "power on taget vm.", 0);
                    DateTime ttpower = DateTime.Now;
                    logs.Add("begin power on target.");
                    int powerOnRetVal = 0;
                    if (mgr.IsLocal)
                    {
                        string commSetVersion = "$vm=Get-VM -ID "+this.Context.NewVMID+";Start-VM -VM $vm";
                        string retPowerOn = PSHelper.ExecuteCommandWithProcess(this.Context.Connect, commSetVersion);
                        if (!string.IsNullOrEmpty(retPowerOn))
                        {
                            logs.Add("power on vm failed:" + retPowerOn);
                            OnOperationNotice("SetTaskFinished", "", "PowerOn failed,reason:" + retPowerOn, 4121);
                            powerOnRetVal = -1;
                        }
                    }
                    else
                    {
                        // Remote power-on sends the new VM ID as the whole command body.
                        TransferCommand tc = new TransferCommand()
                        {
                            Command = TransCmd.SetPowerOnCmd,
                            CommandBodyJsonString = this.Context.NewVMID
                        };
                        string retRPC = TransferClient.SendOprateCommand(this.Context.DesHostIP, JsonConvert.SerializeObject(tc));
                        if (retRPC.StartsWith("Error:"))
                        {
                            logs.Add("power on vm failed:remote operation ex:" + retRPC);
                            OnOperationNotice("SetTaskFinished", "", "PowerOn failed,remote operation ex:" + retRPC, 4127);
                            powerOnRetVal = -1;
                        }
                        else if(retRPC.StartsWith("Code:"))
                        {
                            logs.Add("power on vm failed:connect to remote return code:" + retRPC);
                            OnOperationNotice("SetTaskFinished", "", "PowerOn failed,connect to remote return code:" + retRPC, 4128);
                            powerOnRetVal = -1;
                        }
                        else
                        {
                            TransferResponse tr = JsonConvert.DeserializeObject<TransferResponse>(retRPC);
                            if (tr == null || tr.ErrCode!= 0)
                            {
                                logs.Add("power on vm failed:" + (tr == null ? "response is null" : tr.ErrMessage ?? ""));
                                OnOperationNotice("SetTaskFinished", "", "PowerOn failed,reason:" + (tr == null ? "response is null" : tr.ErrMessage ?? ""), 4121);
                                powerOnRetVal = -1;
                            }
                        }
                    }
                    // Elapsed time is logged in DateTime ticks of 100 nanoseconds.
                    logs.Add("step finish power on vm:" + (DateTime.Now.Ticks - ttpower.Ticks).ToString());
                    OnOperationNotice("SetProcess", "", "PowerOn", 70);
                    if (powerOnRetVal == 0)
                        logs.Add("power on migrate VM success.");
                }
                this.OnOperationNotice("SetProcess",  emVMTaskAction.MigrationFinished.ToString(), "migrate vm finaly", 0);
                logs.Add("migrate vm success.");
                success = true;
            }
            catch (Exception exp)
            {
                // Any exception in the steps above becomes ErrorMigMigrateVmFailed with its
                // message, and the finally block still runs.
                logs.Add("migrate vm failed:" + exp.Message);
                this.OnOperationNotice("MigrateVM", "Migrate VM", "Migrate failed:" + exp.Message, -2);
                return WelbelorEnum.GetErrorCode(ErrCodes.ErrorMigMigrateVmFailed, "[MigV2:catch] Migrate failed:" + exp.Message);
            }
            finally
            {
                // Errors while stopping the merge thread are ignored so that checkpoint removal
                // and cleanup still run.
                try
                {
                    if (threadMerge != null)
                        threadMerge.Abort();
                }
                catch { }
                // Every checkpoint taken is removed from the source VM, newest first, with a 5
                // second pause after each; entries without a name are skipped.
                foreach (PSSnapShot ssv in cacheSS)
                {
                    if (ssv == null || string.IsNullOrEmpty(ssv.Name))
                        continue;
                    RemoveSnapshots(vm.VmID, new string[] { ssv.Name }, logs);
                    Thread.Sleep(5000);
                }
                // DestroyImp deletes target data only when success is false and then removes the
                // shares; mapped drives are released last.
                DestroyImp(success);
                UnmappingDrive();
            }
            // Reached only when the try block completes, after the finally block has cleaned up.
            return new Tuple<int, string>(0, "Migrate vm success");
        }

        /// <summary>
        /// Writes go through Interlocked.Exchange, so each store is atomic; reads are plain field
        /// reads.
        /// </summary>
        private int MergeFailedCount
        {
            get { return mergeFailedCount; }
            set
            {
                Interlocked.Exchange(ref mergeFailedCount, value);
            }
        }

        private long MergeTimes
        {
            get { return mergeTimes; }
            set
            {
                Interlocked.Exchange(ref mergeTimes, value);
            }
        }


        /// <summary>
        /// Parses a reply of the form "Code:n:text" split on every colon. n must parse to a
        /// non-zero integer; it becomes the error code, with ";text" appended to local. With fewer
        /// than three parts, or n missing or zero, the result is ErrorMigNetwork with local alone.
        /// "Code:17:busy" gives code 17 and text local;busy, while "Code:5:a:b" keeps only a.
        /// </summary>
        public static Tuple<int, string> GetErrorCode(string resource, string local)
        {
            string[] rets = resource.Split(new char[] { ':' });
            if (rets.Length < 3)
                return WelbelorEnum.GetErrorCode(ErrCodes.ErrorMigNetwork, local);
            int errVal = -1;
            int.TryParse(rets[1], out errVal);
            if (errVal == 0)
                return WelbelorEnum.GetErrorCode(ErrCodes.ErrorMigNetwork, local);
            return WelbelorEnum.GetErrorCode(errVal, local + ";" + rets[2]);
        }
        /// <summary>
        /// Same parsing as GetErrorCode but returns only the number: -1 for fewer than three parts,
        /// -2 when the number is missing or zero, otherwise the number, so "Code:17:busy" gives 17.
        /// </summary>
        public static int GetErrorValue(string resource)
        {
            string[] rets = resource.Split(new char[] { ':' });
            if (rets.Length < 3)
                return -1;
            int errVal = -1;
            int.TryParse(rets[1], out errVal);
            if (errVal == 0)
                return -2;
            return errVal;
        }
        /// <summary>
        /// v2.2 get shadow copy volume path named system volume path.
        /// </summary>
        /// <param name="vmID"></param>
        /// <returns></returns>
        private string GetMountPoint(string vmID)
        {
            // A cache entry for the VM wins. Otherwise the mount point is the snapshot location
            // itself if it already ends in mnt, or that location plus Sep and mnt; with neither,
            // the result is empty.
            InstantCache cache = InstantCache.GetCache(vmID);
            if (cache != null)
                return cache.MountPoint;
            else if (!string.IsNullOrEmpty(vmConfig.SnapshotFileLocation))
            {
                if(vmConfig.SnapshotFileLocation.EndsWith("mnt"))
                    return vmConfig.SnapshotFileLocation;
                return vmConfig.SnapshotFileLocation + Sep + "mnt";
            }
            return "";
        }
        private string ConvertPath(string path)
        {
            // Paths already under VmWorkPath or MountPoint pass through unchanged, ignoring case.
            // Others are looked up by file name in the Virtual Hard Disks folder of the work path,
            // then of the mount point; if neither file exists, the path is returned as given.
            if ((!path.ToLower().StartsWith(VmWorkPath.ToLower() + Sep)) && (!path.ToLower().StartsWith(MountPoint.ToLower() + Sep)))
            {
                string fileName = GetFileLastName(path, false);
                string wPath1 = VmWorkPath + Sep + "Virtual Hard Disks" + Sep + fileName;
                string wPath2 = MountPoint + Sep + "Virtual Hard Disks" + Sep + fileName;
                if (File.Exists(wPath1))
                    path = wPath1;
                else if (File.Exists(wPath2))
                    path = wPath2;
            }
            return path;
        }

        private static string EscapePs(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            // Escapes for a double-quoted PowerShell string. The backtick goes first so the
            // backticks added for quotes and dollars are not doubled again, and a"b$c becomes
            // a`"b`$c; null and empty strings come back unchanged.
            return value.Replace("`", "``").Replace("\"", "`\"").Replace("$", "`$");
        }

        private void SetVHD(string path)
        {
        }

        /// <summary>
        /// Sends one file through TransferClient on a worker thread, and polls that thread every 2
        /// seconds for progress and cancellation.
        /// </summary>
        private Tuple<int, string> CopyFileToRemote(SendFileRequest request, string taskAction)
        {
            int errCode = 0;
            string lastErr = "";
            Thread th = new Thread(new ParameterizedThreadStart((obj)=> {
                try
                {
                    // ThreadCount is set inside the worker, just before the send, from the
                    // configured threadCount.
                    request.ThreadCount = threadCount;
                    TransferClient.SendFile(request, Context.ForceRelay);
                    // A non-empty last error from TransferClient after SendFile fails the copy
                    // with CopyDataFailed; an exception fails it with ErrorMigMigrateVmFailed.
                    lastErr = TransferClient.GetLastError();
                    if (!string.IsNullOrEmpty(lastErr))
                    {
                        logs.Add(lastErr);
                        errCode = (int)ErrCodes.CopyDataFailed;

                        return;
                    }
                }
                catch (Exception exp)
                {
                    errCode = (int)ErrCodes.ErrorMigMigrateVmFailed;
                    lastErr = exp.Message;
                    logs.Add(lastErr);
                }
            }));
            th.Start();
            // Join(2000) both waits and paces the loop; errCode and lastErr are read only after
            // Join returns true, once the worker has ended.
            while (!th.Join(2000))
            {
                
                // Progress is reported only when above zero, rounded to an integer by
                // Convert.ToInt32.
                double percent = TransferClient.GetProgress(request.TransferID);
                if (percent > 0)
                {
                    this.OnOperationNotice("SetProcess", taskAction, taskAction, Convert.ToInt32(percent));
                }
                // On cancellation the request gets IsCancel = 1, the loop waits one second, and
                // TaskCancelled is returned without waiting for the worker to end.
                if (this.Context.CurrentTask.TaskStatus == (int)HttpAPI.CMN.TaskManConst.TaskStatus.UnSchedule)
                {
                    request.IsCancel = 1;
                    Thread.Sleep(1000);
                    logs.Add("Task has been cancelled.");
                    return WelbelorEnum.GetErrorCode(ErrCodes.TaskCancelled, "");
                }
            }
            return new Tuple<int, string>(errCode, lastErr); 
        }
        /// <summary>
        /// Creates the migrated VM on the destination. A remote destination gets a RegVmCmd; a
        /// local one gets New-VM and follow-up cmdlets through PowerShell. On success
        /// Context.NewVMID holds the new VM's ID.
        /// </summary>
        private Tuple<int, string> RegisterVM(WELBELOR.HyperV.Common.VmMachineInfo vm, List<PSHardDiskDrive> hardDisks, List<string> realDisks)
        {
            if (this.Context.CurrentTask.TaskStatus == (int)HttpAPI.CMN.TaskManConst.TaskStatus.UnSchedule)
            {
                logs.Add("Task has been cancelled.");
                return WelbelorEnum.GetErrorCode(ErrCodes.TaskCancelled, "Task has been cancelled.");
            }
            string sPath;
            string script = "";
            // CPU count: when Cpus and CpuCores are both 0, the source ProcessorCount is kept.
            // Otherwise each zero counts as 1 and the two are multiplied, so Cpus 2 with CpuCores
            // 0 gives 2, and Cpus 2 with CpuCores 4 gives 8.
            int cpuCores = ((this.Context.CpuCores == 0 && this.Context.Cpus == 0) ? (int)vmConfig.ProcessorCount : ((this.Context.Cpus == 0 ? 1 : this.Context.Cpus) * (this.Context.CpuCores == 0 ? 1 : this.Context.CpuCores)));
            if (!mgr.IsLocal)
            {
                // A switch ID set in the task network settings replaces the switch name sent to
                // the remote side.
                string switchName = vmConfig.SwitchName;
                if (Context.Network != null && !string.IsNullOrEmpty(Context.Network.SwitchUuid))
                    switchName = Context.Network.SwitchUuid;
                // Memory falls back to the source startup memory when no size is set, generation 0
                // becomes 1, and the VLAN is 0 unless VLAN is enabled with an ID above 0.
                RemoteRegVmEntity rg = new RemoteRegVmEntity()
                {
                    MemorySize = this.Context.MemorySize > 0 ? Context.MemorySize : vmConfig.MemoryStartup,
                    hardDisks = hardDisks,
                    Generation = vmConfig.Generation == 0 ? 1 : vmConfig.Generation,
                    CpuCores = cpuCores,
                    PathMappings = PathMappings,
                    realDisks = realDisks,
                    SnapshotPath = Context.RestoreTo.GetSnapshotPath(),
                    SwitchName = switchName,
                    VmName = this.Context.NewVMName ?? ((BaseInfo)vm).Name,
                    VLanID = Context.Network == null || !Context.Network.IsEnableVLan || Context.Network.VlanID <= 0 ? 0 : Context.Network.VlanID,
                    RegSnapshotDisk = true,
                };
                TransferCommand tc = new TransferCommand()
                {
                    Command = TransCmd.RegVmCmd,
                    CommandBodyJsonString = JsonConvert.SerializeObject(rg)
                };
                string retRPC = TransferClient.SendOprateCommand(this.Context.DesHostIP, JsonConvert.SerializeObject(tc));
                if (retRPC.StartsWith("Error:"))
                {
                    logs.Add("register vm err4127:" + retRPC);
                    return WelbelorEnum.GetErrorCode(ErrCodes.ErrMigRemoteRegVmFailed, "[MigV2:RegVm] register vm failed:" + retRPC);
                }
                if (retRPC.StartsWith("Code:"))
                {
                    logs.Add("register vm return code:" + retRPC);
                    return GetErrorCode(retRPC, "[MigV2:regVm] remote register vm return code:" + retRPC);
                }
                // An error code in the remote reply is passed on as it is; a reply that does not
                // deserialize becomes ErrMigRegVmFailed.
                TransferResponse tr = JsonConvert.DeserializeObject<TransferResponse>(retRPC);
                if (tr == null || tr.ErrCode != 0)
                {
                    string errMsg = "";
                    if (tr == null)
                    {
                        errMsg = "remote register vm ex:diserialization response string return null.";
                    }
                    else
                    {
                        logs.AddRange(tr.Logs);
                        errMsg = "remote register vm error:" + tr.ErrMessage;

                    }
                    logs.Add(errMsg);
                    return WelbelorEnum.GetErrorCode(tr == null ? (int)ErrCodes.ErrMigRegVmFailed : tr.ErrCode, "[MigV2:RegVm] " + errMsg);
                }
                else
                {
                    logs.AddRange(tr.Logs);
                    // The remote side returns the new VM ID in ResponseAttach.
                    Context.NewVMID = tr.ResponseAttach;
                    logs.Add("Reg Vm success: New VMID:" + Context.NewVMID);
                    return new Tuple<int, string>(0, "success");
                }
            }
            else
            {
                //取得一个硬盘所有位置编号最小的disk
                int minCtrNum = 0;
                List<VmVHDisk> bakDisk = new List<VmVHDisk>();
                bool useIDEDisk = true;
                // Disks are ordered by controller type, controller number and disk number. The
                // first becomes the VHD passed to New-VM, and the rest are attached afterwards.
                // hardDisks must hold at least one disk, since orderD[0] is read directly.
                var orderD =  hardDisks.OrderBy(mv => mv.ControllerType).ThenBy(mv1 => mv1.ControllerNumber).ThenBy(mv2 => mv2.DiskNumber).ToList();
                minCtrNum = orderD[0].ControllerNumber;
                string minPath = orderD[0].Path;
                // minPath and minPathVHD both become the base name; minPath is then replaced by
                // the realDisks entry that ends with Sep plus that name, ignoring case.
                string minPathVHD = minPath = GetAVHDXBaseName(minPath);//real disk
                foreach (string realDisk in realDisks)
                {
                    if (realDisk.ToLower().EndsWith((Sep + minPath).ToLower()))
                    {
                        minPath = realDisk;
                        break;
                    }
                }
                //when disk share mapping then get real path with sub folder
                sPath = minPath.Substring(0, minPath.LastIndexOf(Sep) + 1);
                // If that entry's folder is a share path recorded in PathMappings, with or without
                // a trailing separator, the disk path is rebuilt under the mapping's local Path.
                var r1 = PathMappings.Find(pm => pm.SharePath == sPath || pm.SharePath + Sep == sPath);
                if (r1 != null)
                    minPath = Path.Combine(r1.Path, minPathVHD);
                // parentPath drops the file name and one more folder, then one more again while a
                // separator is still inside. For E:\vms\A\Virtual Hard Disks\a.vhdx with a
                // backslash Sep, it becomes E:\vms\A\Virtual Hard Disks, then E:\vms\A, then
                // E:\vms, which New-VM gets as -Path.
                string parentPath = minPath.Substring(0, minPath.LastIndexOf(Sep));
                parentPath = parentPath.Substring(0, parentPath.LastIndexOf(Sep));
                if (parentPath.IndexOf(Sep) > 0)
                    parentPath = parentPath.Substring(0, parentPath.LastIndexOf(Sep));
                logs.Add("generation:" + vmConfig.Generation);
                int generation = vmConfig.Generation == 0 ? 1 : vmConfig.Generation;
                StringBuilder builder = new StringBuilder("");
                builder.Append("New-VM -VHDPath \"" + EscapePs(minPath) + "\"");
                if (!string.IsNullOrEmpty(parentPath))
                {
                    // A bare drive such as E: gets a trailing separator so that -Path names the
                    // drive root.
                    if (parentPath.EndsWith(":"))
                        parentPath += Sep;
                    builder.Append(" -Path \"" + EscapePs(parentPath) + "\"");
                }

                builder.Append(string.Format(" -Generation {0}", vmConfig.Generation == 0 ? 1 : vmConfig.Generation));
                builder.Append(string.Format(" -MemoryStartupBytes {0}", this.Context.MemorySize > 0 ? Context.MemorySize : vmConfig.MemoryStartup));
                builder.Append(" -Name \"" + EscapePs(this.Context.NewVMName ?? ((BaseInfo)vm).Name) + "\"");
                if (!String.IsNullOrEmpty(vmConfig.SwitchName))
                    builder.Append(" -SwitchName '" + vmConfig.SwitchName.Replace("'", "''") + "'");

                script = builder.ToString();
                vm.TotalPercent++;
                this.OnOperationNotice("Ins RestoreVM", "Restore Vm", "Restoring VM", vm.TotalPercent);
                logs.Add(Environment.NewLine + "new vm....");
                logs.Add(script);
                string retPower = PSHelper.ExecuteCommandWithProcess(this.Context.Connect, script, true);
                logs.Add(Environment.NewLine + "NewVm Result =>" + retPower);
                // If the New-VM output mentions Generation, the -Generation argument is cut out of
                // the script and New-VM runs once more without it.
                if (useIDEDisk && (retPower.IndexOf("Generation") >= 0))
                {
                    string commNewAgainByVersion = string.Format(" -Generation {0}", (vmConfig.Generation == 0 ? 1 : vmConfig.Generation));
                    script = script.Replace(commNewAgainByVersion, "");
                    retPower = PSHelper.ExecuteCommandWithProcess(this.Context.Connect, script, true);
                }

                // 36 is the length of a GUID in its hyphenated text form: 32 hex digits plus 4
                // hyphens.
                if (!retPower.StartsWith("Error:") && retPower.Length == 36)//success for powershell server return new guid,when fail any other error value return.
                {
                    Context.NewVMID = retPower;
                    logs.Add("New Vm success: New VMID:" + retPower);
                    // The source VM name becomes NewVMName when none was given, since the later
                    // cmdlets address the VM by name.
                    if (this.Context.NewVMName == null)
                        this.Context.NewVMName = ((BaseInfo)vm).Name;
                    // The Set-VMProcessor output is not checked.
                    PSHelper.ExecuteCommand(this.Context.Connect, string.Format("Set-VMProcessor -VMName \"{0}\" -Count {1}", EscapePs(Context.NewVMName), cpuCores));
                    // Every disk except the one passed to New-VM is attached at its source
                    // controller type, number and location. A disk with no matching realDisks
                    // entry is skipped, and this suffix match is case-sensitive.
                    for (int i = 0; i < hardDisks.Count; i++)
                    {
                        if (hardDisks[i].Path == orderD[0].Path)
                            continue;
                        string followDiskRealPathName = GetAVHDXBaseName(hardDisks[i].Path);
                        string followDisk = "";
                        foreach (string realDisk in realDisks)
                        {
                            if (realDisk.EndsWith(Sep + followDiskRealPathName))
                            {
                                followDisk = realDisk;
                                break;
                            }
                        }
                        //when disk share mapping then get real path with sub folder
                        if (string.IsNullOrEmpty(followDisk))
                            continue;
                        string followParentPath = followDisk.Substring(0, followDisk.LastIndexOf(Sep) + 1);
                        var r = PathMappings.Find(pm => pm.SharePath == followParentPath || pm.SharePath + Sep == followParentPath);
                        if (r != null)
                            followDisk = Path.Combine(r.Path, followDiskRealPathName);
                        string ctrType = hardDisks[i].ControllerType;
                        StringBuilder script1 = new StringBuilder("Add-VMHardDiskDrive");
                        script1.Append(" -VmName \"" + EscapePs(this.Context.NewVMName) + "\"");
                        script1.Append(" -ControllerType '" + hardDisks[i].ControllerType + "'");
                        script1.Append(string.Format(" -ControllerNumber '{0}'", hardDisks[i].ControllerNumber));
                        script1.Append(string.Format(" -ControllerLocation '{0}'", hardDisks[i].ControllerLocation));
                        script1.Append(" -Path \"" + EscapePs(followDisk) + "\"");
                        string rt = PSHelper.ExecuteCommandWithProcess(this.Context.Connect, script1.ToString());
                        if (!string.IsNullOrEmpty(rt))
                        {
                            logs.Add(string.Format(" attach disk failed, diskName:'{0}', type:{1},number:{2},loc:{3}, error:{4}",
                                followDisk, hardDisks[i].ControllerType, hardDisks[i].ControllerNumber, hardDisks[i].ControllerLocation, rt));
                            // A generation 2 VM has no IDE controller, so a failed IDE attach
                            // there is retried as SCSI at the same number and location, run
                            // through TransferPSHelper.
                            if (generation == 2 && hardDisks[i].ControllerType == "IDE")
                            {
                                //retry cmd
                                ctrType = "SCSI";
                                script1 = new StringBuilder("Add-VMHardDiskDrive");
                                script1.Append(" -VmName \"" + EscapePs(this.Context.NewVMName) + "\"");
                                script1.Append(" -ControllerType '" + ctrType + "'");
                                script1.Append(string.Format(" -ControllerNumber '{0}'", hardDisks[i].ControllerNumber));
                                script1.Append(string.Format(" -ControllerLocation '{0}'", hardDisks[i].ControllerLocation));
                                script1.Append(" -Path \"" + EscapePs(followDisk) + "\"");
                                rt = TransferPSHelper.ExecuteCommandWithProcess(script1.ToString());
                                if (!string.IsNullOrEmpty(rt))
                                    logs.Add(string.Format(" re attach disk failed, diskName:'{0}', type:{1},number:{2},loc:{3}, error:{4}",
                                followDisk, hardDisks[i].ControllerType, hardDisks[i].ControllerNumber, hardDisks[i].ControllerLocation, rt));

                            }
                            // If a SCSI attach still fails, the new VM's SCSI controllers are
                            // counted. When the count is not above the wanted controller number,
                            // one controller is added and the attach is retried once. For
                            // controller number 1 and one controller, 1 > 1 is false, so a
                            // controller is added; with two controllers nothing is added.
                            if (!string.IsNullOrEmpty(rt) && ctrType == "SCSI")
                            {
                                //the reason that the second disk mount failed, is the vhd number is wrong.so add one more scsi controller.
                                string vmId = retPower;
                                var sModels = TransferPSHelper.ExecuteCommands<VmController>(null, "Get-vm -ID \"" + vmId + "\" | Get-VMScsiController | select-object *");
                                if (!sModels.Succeeded || sModels.Datas == null)
                                    continue;
                                if (sModels.Datas.Count > hardDisks[i].ControllerNumber)
                                    continue;
                                rt = TransferPSHelper.ExecuteCommandWithProcess($"Get-vm -ID \"{vmId}\" | Add-VMScsiController");
                                if (!string.IsNullOrEmpty(rt))
                                    logs.Add(" add scsi controller failed:" + rt);
                                else
                                {
                                    rt = TransferPSHelper.ExecuteCommandWithProcess(script1.ToString());
                                    if (!string.IsNullOrEmpty(rt))
                                        logs.Add(" second failed->ddd scsi controller:" + rt);
                                }
                            }
                        }
                    }
                    // Snapshot location and VLAN failures are only logged, and the registration
                    // still returns success.
                    string rstVmSnapshotFolder = PSHelper.ExecuteCommand(this.Context.Connect, "Set-VM -VMName \"" + EscapePs(this.Context.NewVMName) + "\" -SnapshotFileLocation \"" + EscapePs(Context.RestoreTo.GetSnapshotPath()) + "\"");
                    if (!string.IsNullOrEmpty(rstVmSnapshotFolder))
                        logs.Add("set snapshot path failed:" + rstVmSnapshotFolder);
                    logs.Add("set vlan:");
                    if (Context.Network != null && Context.Network.IsEnableVLan && Context.Network.VlanID > 0)
                    {
                        string errVlan = TransferPSHelper.ExecuteCommandWithProcess($"Set-VMNetworkAdapterVlan -VMName \"{EscapePs(this.Context.NewVMName)}\" -Access -VlanId {Context.Network.VlanID}");
                        if (!string.IsNullOrEmpty(errVlan))
                            logs.Add("set vm vlanid failed:" + errVlan);
                    }
                    return new Tuple<int, string>(0, "success");
                }
                else
                {
                    this.OnOperationNotice("MigrageVM", "MigrageVM", "migrate vm failed:"+retPower, -2);
                    logs.Add("Migrate failed:" + retPower);
                    return WelbelorEnum.GetErrorCode(ErrCodes.ErrMigRegVmFailed, "[MigV2:RegVm] new vm error :" + retPower);
                }
            }
        }

        /// <summary>
        /// Builds dicList from two files in MountPoint. cfg.txt is a JSON BackupVmConfig whose
        /// DiskInfos give the base names to keep; pc.txt has one record per line as disk;parent
        /// with an optional numeric flag. Without cfg.txt no base name is known, so every pc.txt
        /// line is skipped and dicList stays empty.
        /// </summary>
        private void LoadBackupFileList()
        {
            // Cleared first so that a repeated call does not add records twice.
            dicList.Clear();
            string vmCfg = MountPoint + Sep + "cfg.txt";
            string cfgInfo = "";
            BackupVmConfig cfg = null;
            List<string> baseDiskNames = new List<string>();
            if (File.Exists(vmCfg))
            {
                cfgInfo = File.ReadAllText(vmCfg);
                cfg = JsonConvert.DeserializeObject<BackupVmConfig>(cfgInfo);
                foreach (var vd in cfg.DiskInfos)
                    baseDiskNames.Add(GetAVHDXBaseName(vd.Path).ToLower());
            }

            string diskFile = MountPoint + Sep + "pc.txt";
            if (File.Exists(diskFile))
            {
                var alllines = File.ReadAllLines(diskFile).ToList();
                foreach (var line in alllines)
                {
                    if (string.IsNullOrEmpty(line))
                        continue;
                    var cs = line.Split(new char[] { ';' });
                    // Lines with fewer than two fields are skipped. A third field must be an
                    // integer, since Convert.ToInt32 throws otherwise.
                    if (cs.Length < 2)
                    {
                        continue;
                    }
                    string baseKey = GetAVHDXBaseName(cs[0]);
                    if (!baseDiskNames.Contains(baseKey.ToLower()))
                    {
                        continue;
                    }
                    MigDetail md = new MigDetail()
                    {
                        BaseName = baseKey,
                        DiskName = cs[0],
                        Parent = cs[1],
                        Flag = cs.Length > 2 ? Convert.ToInt32(cs[2]) : -1
                    };
                    // Flag 1 renames an .avhdx or .avhd disk name to .vhdx, so a line
                    // disk_x.avhdx;p;1 is stored as disk_x.vhdx.
                    if (md.Flag == 1)
                        md.DiskName = md.DiskName.Replace(".avhdx", ".vhdx").Replace(".avhd", ".vhdx");
                    // Lower-case copies serve the case-insensitive lookups in SearchDiskChain.
                    md.BaseNameLower = md.BaseName.ToLower();
                    md.DiskNameLower = md.DiskName.ToLower();
                    if (!dicList.ContainsKey(md.BaseNameLower))
                        dicList.Add(md.BaseNameLower, new List<MigDetail>());
                    dicList[md.BaseNameLower].Add(md);
                }
            }
        }

        /// <summary>
        /// Walks from a disk up to its root and appends each file to one MigrateFileInfo, child
        /// first. The pc.txt chain is tried first; otherwise the host is asked for the parent of
        /// .avhd/.avhdx files only. Recursion stops at a file with no parent. An exception in the
        /// pc.txt lookup before a disk is matched falls back to the host; any other returns an error.
        /// </summary>
        private Tuple<int, string> SearchDiskChain(string path, List<MigrateFileInfo> restoreFiles, MigrateFileInfo first = null,string baseDiskName="")
        {
            // Each step first maps the path through ConvertPath; an empty path ends the walk.
            path = ConvertPath(path);
            if (string.IsNullOrEmpty(path))
                return new Tuple<int, string>(0, "success");

            bool isFound = false;
            string lastName = GetFileLastName(path, false).ToLower(); 
            // The base name of the first disk is passed down the recursion, so every file of the
            // chain is looked up in the same dicList entry.
            if (string.IsNullOrEmpty(baseDiskName))
                baseDiskName = GetAVHDXBaseName(path).ToLower();
            try
            {
                if (dicList.ContainsKey(baseDiskName))
                {
                    var mds = dicList[baseDiskName];
                    // Scanning from the end finds the last record with this file name. Its parent
                    // is the record before it; for the first record, the host is asked instead.
                    for (int i = mds.Count - 1; i >= 0; i--)
                    {
                        if (mds[i].DiskNameLower != lastName)
                            continue;
                        string parent = "";
                        if (i > 0)
                        {
                            parent = mds[i - 1].DiskName;
                        }
                        else
                        {
                            parent = srcMgr.GetVhdParent(path);
                            if (parent == null || parent.StartsWith("Error:"))
                                return WelbelorEnum.GetErrorCode(ErrCodes.MigErrorGetDiskInfo, "[MigV2:SearchDiskChain] get disk info failed:" + (parent == null ? "file not exist" : parent));
                        }
                        isFound = true;
                        // Path.Combine returns parent unchanged when it is already rooted, so a
                        // full path from the host survives; a bare file name is placed under the
                        // mount point's Virtual Hard Disks folder.
                        PSVhdFilecs pv = new PSVhdFilecs()
                        {
                            ParentPath = Path.Combine(MountPoint, "Virtual Hard Disks", parent),
                            Path = path,
                            FileSize = new FileInfo(path).Length
                        };
                        // The first file found opens a new MigrateFileInfo with itself as
                        // LastChild; each file after it is appended to that same entry.
                        if (first == null)
                        {
                            first = new MigrateFileInfo() { LastChild = pv };
                            restoreFiles.Add(first);
                        }
                        first.DiskChains.Add(pv);
                        return SearchDiskChain(pv.ParentPath, restoreFiles, first, baseDiskName);
                    }
                }
            }
            catch (Exception exp)
            {
                if (isFound)
                    return WelbelorEnum.GetErrorCode(ErrCodes.MigErrorGetDiskInfo, "[MigV2:SearchDiskChain] get disk info failed:" + exp.Message);
            }
            try
            {
                if (!isFound)
                {
                    string parentPath = "";
                    // Any other file type gets an empty ParentPath and ends the chain here.
                    if (lastName.EndsWith(".avhdx") || lastName.EndsWith(".avhd"))
                    {
                        parentPath = srcMgr.GetVhdParent(path);
                        if (parentPath == null || parentPath.StartsWith("Error:"))
                            return WelbelorEnum.GetErrorCode(ErrCodes.MigGetParentFailed, "[MigV2:SearchDiskChain] Get disk parent info failed:" + (parentPath == null ? "file not found" : parentPath));
                    }
                    // FileInfo.Length throws for a missing file, and the catch below turns that
                    // into MigErrorGetDiskInfo.
                    PSVhdFilecs pv = new PSVhdFilecs()
                    {
                        ParentPath = parentPath,
                        Path = path,
                        FileSize = new FileInfo(path).Length
                    };
                    if (first == null)
                    {
                        first = new MigrateFileInfo() { LastChild = pv };
                        restoreFiles.Add(first);
                    }
                    first.DiskChains.Add(pv);
                    if (!string.IsNullOrEmpty(pv.ParentPath))
                        return SearchDiskChain(pv.ParentPath, restoreFiles, first, baseDiskName);
                }
            }
            catch (Exception exp)
            {
                return WelbelorEnum.GetErrorCode(ErrCodes.MigErrorGetDiskInfo, "[MigV2:SearchDiskChain] get disk info failed:" + exp.Message);
            }
            return new Tuple<int, string>(0, "success");
        }

        /// <summary>
        /// Asks the host for the parent of the given file and continues the walk through
        /// SearchDiskChain without a base name, so SearchDiskChain derives it from the parent's
        /// path. A null or Error: reply ends the walk with MigErrorGetDiskInfo.
        /// </summary>
        private Tuple<int, string> SearchDiskChain1(string path, List<MigrateFileInfo> restoreFiles, MigrateFileInfo first = null)
        {
            path = ConvertPath(path);
            string rt = srcMgr.GetVhdParent(path);
            if (rt == null || rt.StartsWith("Error:"))
                return WelbelorEnum.GetErrorCode(ErrCodes.MigErrorGetDiskInfo, "get disk info failed:" + (rt==null?"file not found":rt));
            PSVhdFilecs pv = new PSVhdFilecs()
            {
                ParentPath = rt,
                Path = path,
                FileSize = new FileInfo(path).Length
            };
            if (first == null)
            {
                first = new MigrateFileInfo() { LastChild = pv };
                restoreFiles.Add(first);
            }
            first.DiskChains.Add(pv);
            if (!string.IsNullOrEmpty(pv.ParentPath))
                return SearchDiskChain(pv.ParentPath, restoreFiles, first);
            else
                return new Tuple<int, string>(0, "success");
        }

        /// <summary>
        /// Follows the parent chain through mgr.GetVhdInfo and records, for each file, a folder
        /// name paired with its parent folder, once per name. For X:\bk\full\d\a.vhdx it trims to
        /// X:\bk\full\d, then X:\bk\full, takes full as the name and X:\bk as the folder.
        /// </summary>
        private void FetchDisks(string path, List<Tuple<string, string>> backupPoints)
        {
            PSResult<PSVhdFilecs> rh = mgr.GetVhdInfo(path);
            if (rh == null)
                logs.Add("get vhd: return null");
            logs.Add("get vhd:" + (rh.Succeeded ? "true" : "false"));
            if (rh.Data == null)
                logs.Add("get vhd:data is null");
            if (string.IsNullOrEmpty(rh.Data.Path))
                logs.Add("get vhd:data path is null");
            if (rh.Succeeded && rh.Data != null)
            {
                var bp = rh.Data.Path;
                bp = bp.Substring(0, bp.LastIndexOf("\\"));
                bp = bp.Substring(0, bp.LastIndexOf("\\"));
                string backupType = bp.Substring(bp.LastIndexOf("\\") + 1);
                logs.Add("backupPoint:" + backupType);
                bp = bp.Substring(0, bp.LastIndexOf("\\"));
                if (!backupPoints.Exists(item => item.Item1 == backupType))
                    backupPoints.Add(new Tuple<string, string>(backupType, bp));
                if (!string.IsNullOrEmpty(rh.Data.ParentPath))
                    FetchDisks(rh.Data.ParentPath, backupPoints);
            }
        }

        /// <summary>
        /// remove snapshot without running status.
        /// </summary>
        /// <param name="vmName"></param>
        /// <param name="snapshotNames"></param>
        /// <param name="logs"></param>
        /// <returns></returns>
        public bool RemoveSnapshots(string vmName, string[] snapshotNames, List<string> logs = null)
        {
            if (logs == null)
                logs = new List<string>();
            logs.Add("begin remove VM snapshot. vmname:" + vmName + ", snapshot names:" + string.Join(", ", snapshotNames));
            try
            {

                // The names are joined with commas, then every comma in the script becomes ',' to
                // form a quoted list, so names a and b give @('a','b'). The vmName argument is
                // used as the -ID value.
                var script = "$vm=Get-VM -ID '" + vmName + "';Get-VMSnapshot -VM $vm | Where-Object {$_.Name -in @('" + string.Join(",", snapshotNames) + "') } | Remove-VMSnapshot";
                script = script.Replace(",", "','");
                string rt = PSHelper.ExecuteCommandWithProcess(this.Context.Connect, script);
                logs.Add("Remove Snapshot:" + string.Join(",", snapshotNames) + " " + (string.IsNullOrEmpty(rt) ? "success." : "failed.") + ", Error:" + rt);
                // True only when the PowerShell call printed nothing; an exception is logged and
                // gives false.
                return string.IsNullOrEmpty(rt);
            }
            catch (Exception exp)
            {
                logs.Add("Remove Snapshot:" + string.Join(",", snapshotNames) + " failed, Error:" + exp.Message);
                return false;
            }
        }

        /// <summary>
        /// 迁移快照
        /// </summary>
        /// <param name="vm">vm</param>
        public Tuple<int,string> MigrateSnapshot(WELBELOR.HyperV.Common.VmMachineInfo vm)
        {
            return new Tuple<int, string>(0, "success");
        }

        /// <summary>
        /// Copies each disk into restorePath and folds it into a parent whose name is the file name
        /// cut at its last underscore plus an extension, so Disk_A1.avhdx gives Disk.vhdx. Set-VHD
        /// and Merge-VHD output is only logged, and the result is success unless an exception is
        /// thrown.
        /// </summary>
        private Tuple<int, string> MigrateDiskData(WELBELOR.HyperV.Common.VmMachineInfo vm, List<PSHardDiskDrive> hardDisks, string restorePath, CopyContext copyContext)
        {
            foreach (PSHardDiskDrive hd in hardDisks)
            {
                string lastName = hd.Path.Substring(hd.Path.LastIndexOf("\\") + 1);
                string parentName = lastName.Substring(0, lastName.LastIndexOf("_"));
                // The case-sensitive test sends .avhdx and .vhdx to a .vhdx parent and every other
                // name to .vhd.
                if (hd.Path.EndsWith(".avhdx") || hd.Path.EndsWith(".vhdx"))
                    parentName += ".vhdx";
                else
                    parentName += ".vhd";
                string restoreDisk = restorePath + "\\" + lastName;
                string restoreParent = restorePath + "\\" + parentName;
                CopyFile(hd.Path, restoreDisk, vm, copyContext, 0, 0);
                string cmd = "Set-VHD -path \"" + EscapePs(restoreDisk) + "\" -ParentPath \"" + EscapePs(restoreParent) + "\"";
                string retSetPath = PSHelper.ExecuteCommand(null, cmd);
                if (!string.IsNullOrEmpty(retSetPath))
                    logs.Add("set p:" + retSetPath);
                else
                    logs.Add("set p success");

                cmd = "Merge-VHD -Path \"" + EscapePs(restoreDisk) + "\" -Destination \"" + EscapePs(restoreParent) + "\"";
                retSetPath = PSHelper.ExecuteCommand(null, cmd);
                if (!string.IsNullOrEmpty(retSetPath))
                    logs.Add("merge p:" + retSetPath);
                else
                    logs.Add("merge p success");
            }
            return new Tuple<int, string>(0, "success");
        }
        #region clean up   2012-10-30 16:39

        /// <summary>
        /// Releases every drive letter in mappingLetters, each entry split on commas; a failure for
        /// one letter is logged and the rest still run.
        /// </summary>
        private void UnmappingDrive()
        {
            if (mappingLetters == null) return;
            foreach (string letters in mappingLetters)
            {
                string[] slets = letters.Split(new char[] { ',' });
                foreach (string let in slets)
                {
                    try
                    {
                        DriveHelper.Instance.UnmappingSubDrive(let, logs);
                    }
                    catch (Exception exp) { logs.Add("unmapping drive:" + let + " failed:" + exp.Message); }
                }
            }
        }
        /// <summary>
        /// Cleans up in order. ClearUp removes target data when the migration failed; then every
        /// connection in sharePaths is dropped through cnet; then each share in PathMappings is
        /// disconnected and removed through the destination manager.
        /// </summary>
        private void DestroyImp(bool success)
        {
            ClearUp(success);
            try
            {
                foreach(string ss in sharePaths)
                    cnet.Disconnect(ss);
                foreach (WELBELOR.HyperV.Common.PathMapping p in PathMappings)
                {
                    if (string.IsNullOrEmpty(p.ShareName))
                        continue;
                    // Two-character names ending in $ are drive-root shares from GetSharePath's
                    // root mode. ConnectToShare only connects those and never creates them, so
                    // they are left in place.
                    if (p.ShareName.EndsWith("$") && p.ShareName.Length == 2) //z$ dont delete.
                        continue;
                    mgr.DisconnectNetShare(cnet, p.ShareName, false); 
                    mgr.RemoveNetShare(p.ShareName);
                }
            }
            catch (Exception exp)
            {
                logs.Add("remove share failed." + exp.Message);
            }
            // All log lines gathered during the run are written out under the importvm category.
            LogManager.Instance.WriteInfos("importvm", logs, "D:\\Project\\WELBELOR\\trunk\\src\\VmBackup\\HyperV\\HyperVmBackupAPI\\VmMigrateV2.cs", 1545);
        }
        /// <summary>
        /// Creates a fresh BackupVmConfig holding only a switch name. The name comes from the
        /// source switch whose ID matches Context.Network.SwitchUuid, ignoring case, and is empty
        /// when no ID is set or none matches.
        /// </summary>
        private void InitVmConfig(WELBELOR.HyperV.Common.VmMachineInfo vm)
        {
            BackupVmConfig tmp = new BackupVmConfig();
            List<WELBELOR.HyperV.Common.PSwitch> switches = srcMgr.GetVMSwitch(logs);
            #region using prev switch settings...
            if (Context.Network != null && !string.IsNullOrEmpty(Context.Network.SwitchUuid))
            {
                PSwitch sw = switches.Find(sw1 => sw1.Id.ToString().ToLower() == Context.Network.SwitchUuid.ToLower());
                if (sw != null)
                {
                    tmp.SwitchName = sw.Name;
                }
                else
                {
                    logs.Add("specical switch id:" + Context.Network.SwitchUuid + " not found.");
                    tmp.SwitchName = "";
                }
            }
            else
            {
                tmp.SwitchName = "";
            }
            #endregion
            vmConfig = tmp;
        }

        /// <summary>
        /// On failure the task's copied files and the share folder are added to tempCopyFiles. A
        /// local target deletes each entry as a folder tree, as a file, or, if neither exists,
        /// through PowerShell RD -recurse. A remote target receives the whole list as one
        /// MigClearDataCmd; errors are only logged.
        /// </summary>
        private void ClearUp(bool isSuccess)
        {
            if (!isSuccess)
            {
                tempCopyFiles.AddRange(Context.CurrentTask.CopyFiles);
                tempCopyFiles.Add(Context.ShareFolderPath);
            }
            configNewPaths.Clear();
            if (mgr.IsLocal)
            {
                foreach (string f in tempCopyFiles)
                {
                    logs.Add("clear file:" + f + " ");
                    try
                    {
                        if (Directory.Exists(f))
                        {
                            Directory.Delete(f, true);
                            continue;
                        }
                        if (File.Exists(f))
                        {
                            File.Delete(f);
                        }
                        else
                        {
                            PSHelper.ExecuteCommand<bool>(this.Context.Connect, "RD \"" + EscapePs(f) + "\" -recurse", null);
                        }
                    }
                    catch (Exception exp)
                    {
                        logs.Add("clear up file failed:" + f + ", message:" + exp.Message);
                    }
                }
            }
            else
            {
                TransferCommand tc = new TransferCommand()
                {
                    Command = TransCmd.MigClearDataCmd,
                    CommandBodyJsonString = JsonConvert.SerializeObject(tempCopyFiles)
                };
                string retRPC = TransferClient.SendOprateCommand(this.Context.DesHostIP, JsonConvert.SerializeObject(tc));
                if (retRPC.StartsWith("Error:"))
                {
                    logs.Add(" 4127:clear cache failed:remote operation ex:" + retRPC);
                }
                else if (retRPC.StartsWith("Code:"))
                {
                    logs.Add("clear remote data error:" + retRPC);
                }
                else
                {
                    TransferResponse tr = JsonConvert.DeserializeObject<TransferResponse>(retRPC);
                    if (tr == null)
                        logs.Add("response is null");
                    else
                        logs.AddRange(tr.Logs);
                }
            }
        }
        #endregion
        /// <summary>
        /// Returns the PathMapping for the folder of srcPath, or for srcPath itself when isFile is
        /// false, and on a remote manager creates and connects a share for it. Mappings are cached
        /// by folder, ignoring case, so files in the same folder reuse one share, and a cached
        /// mapping whose connection failed is reconnected.
        /// </summary>
        private Tuple<int, WELBELOR.HyperV.Common.PathMapping> GetSharePath(string srcPath, bool useRootShare, bool isFile, HyperVManager useMgr = null)
        {
            string path = srcPath;
            string fileName = "";
            if (isFile)
            {
                path = srcPath.Substring(0, srcPath.LastIndexOf(Sep));
                fileName = GetFileLastName(srcPath, false);
            }
            HyperVManager tmpMgr = (useMgr == null ? mgr : useMgr);
            WELBELOR.HyperV.Common.PathMapping p = PathMappings.Find(m => m.Path.ToLower() == path.ToLower());
            if (p != null)
            {
                if (!p.Disks.Exists(d => d.ToLower() == fileName.ToLower()))
                    p.Disks.Add(fileName);
                if (!p.ConnectSucess)
                {
                    int sc = ConnectToShare(tmpMgr, path, p.ShareName, logs, useRootShare);
                    if (sc == 0)
                        p.ConnectSucess = true;
                }
                return new Tuple<int, WELBELOR.HyperV.Common.PathMapping>(0, p);
            }

            // New share names are AR_, the task ID and a timestamp to the second.
            string shareName = string.Format(@"AR_{0}_{1}", Context.CurrentTask.TaskID, DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            string sharePathSub = "";
            // A drive given as E: or E:\ uses its root share. In root mode the share is the first
            // letter plus $, and the path after its first three characters becomes a subfolder, so
            // E:\vms\A gives E$ and vms\A.
            if (srcPath.EndsWith(":") && srcPath.Length == 2)//d:
            {
                path += "\\";//得到 d:\
                useRootShare = true;
            }
            if (srcPath.Length == 3 && srcPath.Substring(1) == ":\\")//d:\
                useRootShare = true;
            if (useRootShare) //share rootPath has ass $
            {
                shareName = path.Substring(0, 1) + "$";
                sharePathSub = path.Substring(3);
            }
            bool iscreatesuccess = true;
            // Only a remote manager creates or connects a share; for a local one the share name is
            // empty and SharePath is the folder itself.
            if (!tmpMgr.IsLocal)
            {
                if (path.EndsWith("\\"))
                    path = path.Substring(0, path.Length - 1);
                int bl = ConnectToShare(tmpMgr, path, shareName, logs, useRootShare);
                if (bl != 0)
                {
                    iscreatesuccess = false;
                    logs.Add($"Create share failed. ErrorCode:{bl}");
                    return new Tuple<int, PathMapping>(bl, null);
                }
            }
            else
                shareName = "";
            // A remote SharePath is the full network path of the share, plus the root-mode
            // subfolder when there is one.
            p = new PathMapping()
            {
                Path = path,
                ShareName = shareName,
                ConnectSucess = iscreatesuccess,
                SharePath = (tmpMgr.IsLocal ? path : (string.IsNullOrEmpty(sharePathSub) ? tmpMgr.GetFullNetSharePath(shareName) : tmpMgr.GetFullNetSharePath(shareName) + Sep + sharePathSub))
            };
            if (isFile)
                p.Disks.Add(fileName);
            PathMappings.Add(p);
            return new Tuple<int, WELBELOR.HyperV.Common.PathMapping>(0, p);
        }

        /// <summary>
        /// connect share from remote machine by remote mgr.
        /// </summary>
        /// <param name="useMgr"></param>
        /// <param name="sharePath"></param>
        /// <param name="shareName"></param>
        /// <returns>0 on success, otherwise an error code</returns>
        protected int ConnectToShare(HyperVManager useMgr, string sharePath, string shareName = null, List<string> logs = null,bool isRootDir=false)
        {
            if (logs == null)
                logs = new List<string>();
            // The test is on the destination field mgr, not useMgr, so with a local destination no
            // share is made for any folder.
            if (mgr.IsLocal)//直接在本地，不share，不connect，不disconnect， 避免内部修改worksharepath.
                return 0;
            // Without a given name, the last segment of the path names the share.
            if (string.IsNullOrEmpty(shareName))
                shareName = GetFileLastName(sharePath, false);
            logs.Add("begin create conn.. path:'"+sharePath+"'");
            if (isRootDir)
                logs.Add("share path is root.");
            if (!isRootDir)
            {
                // Root shares are only connected, never created; for other folders a
                // CreateNetShare result of 0 or 22 counts as success.
                int retShare = useMgr.CreateNetShare(sharePath, shareName, null, null, null, logs);
                if(retShare != 0 && retShare != 22)
                {
                    //failed
                    logs.Add($"create conn failed: {retShare}");
                    return (int)ErrCodes.ErrRemoteShareFailedInTask;
                }
                logs.Add("create conn success.");
            }
            logs.Add("begin conn to share");
            // The connection is recorded in sharePaths, which DestroyImp later disconnects; cnet
            // must already exist.
            bool b = useMgr.ConnectNetShare(cnet, shareName, sharePaths, null, null, logs, true);
            if (!b)
            {
                return (int)ErrCodes.ErrConnectRemoteShareFailedInTask;
            }
            logs.Add("conn success.");
            return 0;
        }
        private CopyContext InitCopyContext()
        {
            // With CopyPercent 86, NoticeSize is TotalSize/100*100/86, so a TotalSize of 8600
            // gives 100; this must run after Context.TotalSize is set.
            CopyContext copyContext = new CopyContext() { TotalSize = this.Context.TotalSize, CopyPercent = 86, Success = true, CurrentTask = Context.CurrentTask };  // 协议总大小
            copyContext.NoticeSize = copyContext.TotalSize / 100 * 100 / (copyContext.CopyPercent);
            copyContext.NewVmName = this.Context.DesVmName;
            copyContext.SupportLongPath = this.IsSupportLongPath;
            return copyContext;
        }

        /// <summary>
        /// Prepares the destination folder for the VM, then sets vm.ExportPath,
        /// Context.ShareFolderPath and the three RestoreTo paths under it.
        /// </summary>
        private Tuple<int, string> InitRestorePathForNewVM(WELBELOR.HyperV.Common.VmMachineInfo vm)
        {

            logs.Add("init restore dir");

            if (!mgr.IsLocal)//to remote machine migrate,remote init migrate dir and fetch share path.
            {
                // Remote target: the receiving side creates the folder from the name, size and
                // target folder, and returns a RemoteInitDirectory in ResponseAttach. Its
                // LastVMName is the folder name chosen, and its ExportPath fills TargetFolderPath
                // when none was set.
                RemoteInitDirectory ird = new RemoteInitDirectory()
                {
                    NewVMName = Context.NewVMName,
                    TotalSize = Context.TotalSize,
                    TargetFolderPath = Context.TargetFolderPath
                };
                TransferCommand tc = new TransferCommand();
                tc.Command = TransCmd.MigInitFolderCmd;
                tc.CommandBodyJsonString = JsonConvert.SerializeObject(ird);
                string retRPC = TransferClient.SendOprateCommand(this.Context.DesHostIP, JsonConvert.SerializeObject(tc));
                if (retRPC.StartsWith("Error:"))
                {
                    logs.Add("remote init migrate dir network error:" + retRPC);
                    return WelbelorEnum.GetErrorCode(ErrCodes.ErrMigRemoteInitFailed, "[MigV2:InitRestorePath] " + logs[logs.Count - 1]);
                }
                if (retRPC.StartsWith("Code:"))
                {
                    logs.Add("remote init migrate dir return network code:" + retRPC);
                    // A Code: reply returns GetErrorValue's number directly: the parsed code, or
                    // -1 or -2 when none can be read.
                    return new Tuple<int, string>(GetErrorValue(retRPC), ("[MigV2:InitRestorePath] " + logs[logs.Count- 1]));
                }
                TransferResponse tr = JsonConvert.DeserializeObject<TransferResponse>(retRPC);
                if (tr == null)
                    return WelbelorEnum.GetErrorCode(ErrCodes.ErrMigInitRespConvert, "[MigV2:InitRestorePath] remote init migrate dir Ex:deserialize remote return string to object failed:null");
                if (tr.ErrCode != 0)
                    return new Tuple<int, string>(tr.ErrCode, "[MigV2:InitRestorePath] remote init migrate dir return error:" + tr.ErrMessage);
                RemoteInitDirectory rd = JsonConvert.DeserializeObject<RemoteInitDirectory>(tr.ResponseAttach);
                if (string.IsNullOrEmpty(Context.TargetFolderPath))
                    Context.TargetFolderPath = rd.ExportPath;
                vm.ExportPath = FormatPath(Context.TargetFolderPath + Sep + rd.LastVMName);
                Context.ShareFolderPath = vm.ExportPath;
            }
            else
            {
                if (!string.IsNullOrEmpty(Context.TargetFolderPath))
                {
                    // With a target folder, the space check uses its first character as the drive
                    // letter. Without one, the check runs with no letter and vm.ExportPath then
                    // becomes the target folder.
                    int checkRet = diskHelper.CheckDiskSpace(vm, Context.ScopeWin32, (double)Context.TotalSize, logs, this.Context.TargetFolderPath.Substring(0, 1));
                    if (checkRet != 0)
                        return WelbelorEnum.GetErrorCode(checkRet, $"[MigV2:InitRestorePath] initLocalVmDir:letter:{Context.TargetFolderPath.Substring(0, 1)} disk space not enough:need:{Context.TotalSize}");
                }
                else
                {
                    //if no specified backup drive(only vsNickName), then choose the first then the second for space enough
                    int checkRet = diskHelper.CheckDiskSpace(vm, Context.ScopeWin32, (double)Context.TotalSize, logs);
                    if (checkRet != 0)
                        return WelbelorEnum.GetErrorCode(checkRet, "[MigV2:InitRestorePath] initLocalVmDir:disk space not enough:need:" + Context.TotalSize);
                    Context.TargetFolderPath = vm.ExportPath;
                }
                logs.Add("create res dir.");
                // Returns a free folder name under the target, which may differ from NewVMName, or
                // a text starting with Error:.
                string rt = GetAndCreateRestoreDirectoryViaPS(Context.TargetFolderPath, Context.NewVMName);
                if (rt.StartsWith("Error:"))
                    return WelbelorEnum.GetErrorCode(ErrCodes.ErrMigInitPathFailed, "[MigV2:InitRestorePath] initLocalVmDir:" + rt);
                vm.ExportPath = FormatPath(Context.TargetFolderPath + Sep + rt);
                Context.ShareFolderPath = vm.ExportPath;
            }
            if (Context.RestoreTo == null)
                Context.RestoreTo = new RestorePath();

            #region given default restore path equal to exportpath
            // The copy loops write disks into HardDiskDestPath; ConfigDestPath and
            // SnapshotDestPath sit beside it, and only a local target creates the three here with
            // MD.
            Context.RestoreTo.HardDiskDestPath = (vm.ExportPath + Sep + "Virtual Hard Disks");
            Context.RestoreTo.ConfigDestPath = (vm.ExportPath + Sep + "Virtual Machines");
            Context.RestoreTo.SnapshotDestPath = (vm.ExportPath + Sep + "Snapshots");
            if (mgr.IsLocal)
            {
                PSHelper.ExecuteCommandWithProcess(this.Context.Connect, "MD -path \"" + EscapePs(Context.RestoreTo.HardDiskDestPath) + "\"");
                PSHelper.ExecuteCommandWithProcess(this.Context.Connect, "MD -path \"" + EscapePs(Context.RestoreTo.ConfigDestPath) + "\"");
                PSHelper.ExecuteCommandWithProcess(this.Context.Connect, "MD -path \"" + EscapePs(Context.RestoreTo.SnapshotDestPath) + "\"");
            }
            #endregion

            return new Tuple<int, string>(0, "success");
        }
        /// <summary>
        /// auto recover owner folder when new vmname check exist in instance default vm folder. 
        /// until get correct vmdir is not existed in vm default folder.
        /// </summary>
        /// <param name="targetFolderPath"></param>
        /// <param name="vmName"></param>
        /// <returns></returns>
        private string GetAndCreateRestoreDirectoryViaPS(string targetFolderPath,string vmName)
        {
            string newVmName = vmName;
            string vmExportPath = targetFolderPath + Sep +newVmName;
            int i = 0;
            while(true)
            {
                string rt = PSHelper.ExecuteCommand(this.Context.Connect, "Test-Path \"" + EscapePs(vmExportPath) + "\"");
                // A null or Error: reply from Test-Path counts as not existing, so creation is
                // tried.
                if (rt == null || rt.StartsWith("Error:") || (rt.ToLower() == "false"))
                {
                    string rst = PSHelper.ExecuteCommandWithProcess(this.Context.Connect, "MD -path \"" + EscapePs(vmExportPath) + "\"");
                    // If MD printed anything, Test-Path runs once more after a second. When the
                    // folder now exists, the loop repeats, finds it existing and moves on to a
                    // suffixed name.
                    if (!string.IsNullOrEmpty(rst))
                    {
                        Thread.Sleep(1000);
                        rt = PSHelper.ExecuteCommand(this.Context.Connect, "Test-Path \"" + EscapePs(vmExportPath) + "\"");
                        if (rt == null || rt.StartsWith("Error:") || (rt.ToLower() == "false"))
                        {
                            logs.Add("Error:create ins dir error:" + rst);
                            return "Error:create ins dir error:" + rst;
                        }
                        continue;
                    }
                    return newVmName;
                }
                else//exist
                {

                    i++;
                    // A name ending in a bracketed group gets that group replaced by (i);
                    // otherwise (i) is appended, so Web becomes Web(1), then Web(2). Only the
                    // folder name is returned, and the caller joins it to the target folder.
                    if (newVmName.EndsWith(")") && newVmName.IndexOf("(") > 0)
                    {
                        string vn = newVmName.Substring(newVmName.LastIndexOf("("));
                        newVmName = newVmName.Replace(vn, string.Format("({0})", i));
                    }
                    else
                    {
                        newVmName += string.Format("({0})", i);
                    }
                    vmExportPath = targetFolderPath + Sep + newVmName;
                }
            }
        }
    }

}
