/*
 * Keeps the disks of cached instant-recovery VMs mounted on this Hyper-V host and tears down the
 * mounts, iSCSI targets and directories of cached VMs that no longer exist. StartMonitor queues a
 * first MountDisk pass on the thread pool, and that pass starts a five-minute timer which repeats
 * it. Each MountDisk pass reattaches VHDs or iSCSI disks for VMs that still exist. It then hands
 * the VMs it could not confirm to CheckDeleteVM and the full cache list to CheckISCSI, each on its
 * own pool thread. The static flags checkingVM and checkingIscsi, each guarded by its own lock,
 * keep at most one run of each check active. The shared CancellationTokenSource is polled
 * throughout so that Stop can end passes early.
 */
using WELBELOR.HyperV.Common;
using NetConnClr;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;
using AM.TransferCore;
using VMCommon;

namespace AM.TransferServer
{
    partial class UtilMonitor
    {
        /// <summary>
        /// Created in StartMonitor but not started there. MountDisk's finally block starts it after
        /// the first pass, and the Elapsed handler restarts it after each later pass.
        /// </summary>
        private static Timer monitorTimer = null;

        /// <summary>
        /// Passed with desIV to PwdHelper.DecryptString to turn a cached ShareKey back into the
        /// "user;password" text used to connect NAS shares.
        /// </summary>
        private static byte[] desKey = new byte[8] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        private static byte[] desIV = new byte[8] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Share paths that ConnectNetShare has already connected without error during this
        /// process. They are skipped on later passes so a share is not connected again every five
        /// minutes.
        /// </summary>
        private static List<string> ConnectionNas = new List<string>();

        /// <summary>
        /// Guards checkingVM. The flag is set in MountDisk before CheckDeleteVM is queued and
        /// cleared by UnLock, so only one deletion check runs at a time.
        /// </summary>
        private static object lockCheck = new object();
        private static bool checkingVM = false;

        /// <summary>
        /// Guards checkingIscsi in the same way for CheckISCSI, whose finally block clears it
        /// through UnLockIscsi.
        /// </summary>
        private static object lockIscsi = new object();
        private static bool checkingIscsi = false;

        /// <summary>
        /// Lets MountDisk start the timer only after the first pass. Later passes run from the
        /// Elapsed handler, which starts the timer itself.
        /// </summary>
        private static bool timerStart = false;

        /// <summary>
        /// Default iSCSI address and port that RemoveTarget falls back to when a cache entry has an
        /// empty iSCSiIP or an iSCSiPort of 0. StartMonitor replaces both.
        /// </summary>
        static string IscsiIP = "";
        static int IscsiPort = 9085;
        /// <summary>
        /// Shared by every background pass. Stop cancels it, and each loop checks
        /// IsCancellationRequested between steps.
        /// </summary>
        static CancellationTokenSource cancelSource = null;
        /// <summary>
        /// Records the default iSCSI endpoint, then builds the timer and queues the first pass. The
        /// interval is 5 * 60 * 1000 = 300000 ms, which is five minutes. Exceptions are only
        /// logged, so a caller cannot tell whether the monitor started.
        /// </summary>
        public static void StartMonitor(string iscsiIP, int iSCSIPort)
        {
            IscsiIP=iscsiIP;
            IscsiPort=iSCSIPort;
            try
            {
                cancelSource = new CancellationTokenSource();
                //初始化定时器
                monitorTimer = new Timer(5 * 60 * 1000);
                // The handler is attached before MountDisk is queued. By the time the first pass
                // starts the timer in its finally block, Elapsed already has a handler.
                monitorTimer.Elapsed += new ElapsedEventHandler(MonitorTimer_Elapsed);
                ThreadPool.QueueUserWorkItem(MountDisk);
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteInfo("startService", "start service ex:" + ex.Message);
            }
        }

        /// <summary>
        /// Stops the timer while a pass runs and starts it again afterwards, so passes never
        /// overlap even though System.Timers.Timer raises Elapsed repeatedly by default. After
        /// cancellation the timer is left stopped.
        /// </summary>
        private static void MonitorTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            monitorTimer.Stop();
            if (cancelSource.IsCancellationRequested) return;
            MountDisk(null);
            monitorTimer.Start();
        }
        /// <summary>
        /// Makes one pass over every cached VM. Each entry is first added to restVMs, and it stays
        /// there unless Hyper-V still reports the VM. For each VM that still exists, the pass
        /// connects its NAS share if needed and looks for a partition exposed at its mount point.
        /// If there is none, it mounts the VHD file or brings the iSCSI disk online and adds the
        /// access path. If the partition's disk is offline, it brings the disk back online. The
        /// finally block starts the timer after the first pass, including when the cache is empty
        /// and the method returns at once.
        /// </summary>
        static void MountDisk(object state)
        {
            try
            {
                #region VHD挂载

                var insVMs = InstantCache.ListInstantVMs();
                if (insVMs.Count == 0) return;
                DateTime dtBegin = DateTime.Now;
                // Collects entries that could not be confirmed this pass. When the loop ends, this
                // list is passed to CheckDeleteVM as deletion candidates.
                List<InstantCache> restVMs = new List<InstantCache>();
                foreach (var ins in insVMs)
                {
                    if (cancelSource.IsCancellationRequested) break;
                    restVMs.Add(ins);

                    // An entry whose mount directory is missing, or that has neither a mount file
                    // nor a target IQN, stays in restVMs and is not mounted.
                    if (!Directory.Exists(ins.MountPoint)) continue;
                    if (!File.Exists(ins.MountFile) && string.IsNullOrEmpty(ins.TargetIQN)) continue;
                    string cmd = "Get-Vm -ID \"" + EscapePs(ins.VmID) + "\" | select Name";
                    string av_vm = TransferPSHelper.ExecuteCommand(null, cmd);
                    // An empty result or output beginning with "Error:" is treated as "VM not
                    // found", so the entry remains a deletion candidate.
                    if (string.IsNullOrEmpty(av_vm) || av_vm.StartsWith("Error:")) continue;
                    restVMs.Remove(ins);
                    // Only entries seen earlier in this pass are in restVMs. If entry A (mount
                    // point X, VM gone) comes before entry B (mount point X, VM running), then
                    // processing B drops A from both the cache and restVMs. If B comes first, A is
                    // added later and stays a candidate.
                    foreach (var re in restVMs.Where(re => re.MountPoint == ins.MountPoint).ToList())
                    {
                        InstantCache.RemoveCacheByVMId(re.VmID);
                        restVMs.Remove(re);
                    }


                    // Only VHD-based entries (no TargetIQN) with a share path not yet connected
                    // reach this step. The decrypted key is split on ';' into user name and
                    // password. A value without ';' makes indexing [1] throw, and the outer catch
                    // then ends the whole pass.
                    if (string.IsNullOrEmpty(ins.TargetIQN) && !string.IsNullOrEmpty(ins.SharePath) && !ConnectionNas.Contains(ins.SharePath))
                    {
                        string key = VMCommon.PwdHelper.DecryptString(ins.ShareKey, desKey, desIV);
                        string userName = key.Split(';')[0];
                        string password = key.Split(';')[1];
                        int errorCode = ConnectNetShare(ins.SharePath, userName, password);
                        if (errorCode != 0)
                        {
                            Logger.Instance.WriteInfo("[Server]conn", "errorCode:" + errorCode);
                        }
                        else
                        {
                            ConnectionNas.Add(ins.SharePath);
                        }
                    }
                    // Looks for any partition whose access paths contain the mount point, using a
                    // -like pattern wrapped in '*'. Quotes, '$' and backticks in the path are
                    // escaped by EscapePs.
                    string psCmd = " Get-Partition | where-object {$_.AccessPaths -like \"*" + EscapePs(ins.MountPoint) + "*\"}";
                    PsResults<PSDiskPartInfo> dps = TransferPSHelper.ExecuteCommands<PSDiskPartInfo>(null, psCmd);

                    // A failed query, a null data list and an empty list all mean nothing is
                    // mounted at this point, so the disk is mounted again.
                    if (!dps.Succeeded || dps.Datas == null || dps.Datas.Count == 0)
                    {
                        if (cancelSource.IsCancellationRequested) return;
                        Logger.Instance.WriteInfo("[Monitor]mntDK", "mnt:" + ins.VmID);
                        if (string.IsNullOrEmpty(ins.TargetIQN))
                        {
                            // ExecuteCommandWithProcess output is treated as an error message: an
                            // empty string means the mount succeeded.
                            string mntErr = TransferPSHelper.ExecuteCommandWithProcess("Mount-vhd -path \"" + EscapePs(ins.MountFile) + "\" -NoDriveLetter");
                            if (!string.IsNullOrEmpty(mntErr))
                            {
                                Logger.Instance.WriteInfo("[Monitor]mntDK", "mnt disk failed.mntErr:" + mntErr);
                                #region mount retry
                                //出错重试一遍，挂nas
                                if (!string.IsNullOrEmpty(ins.SharePath) && !ConnectionNas.Contains(ins.SharePath))
                                {

                                    string key = VMCommon.PwdHelper.DecryptString(ins.ShareKey, desKey, desIV);
                                    string userName = key.Split(';')[0];
                                    string password = key.Split(';')[1];
                                    int errorCode = ConnectNetShare(ins.SharePath, userName, password);
                                    if (errorCode != 0)
                                    {
                                        Logger.Instance.WriteInfo("[Server]conn", "errorCode:" + errorCode.ToString());
                                    }
                                    else
                                    {
                                        mntErr = TransferPSHelper.ExecuteCommandWithProcess("Mount-vhd -path \"" + EscapePs(ins.MountFile) + "\" -NoDriveLetter");
                                        if (!ConnectionNas.Contains(ins.SharePath))
                                        {
                                            ConnectionNas.Add(ins.SharePath);
                                        }
                                        if (!string.IsNullOrEmpty(mntErr))
                                        {
                                            Logger.Instance.WriteInfo("[Monitor]mntDK", "re mnt disk failed.mntErr:" + mntErr);
                                        }

                                    }
                                }
                                #endregion
                            }
                        }
                        else
                        {
                            //挂载iscsi
                            var dn = FindDiskNumberByTargetIQN(ins.TargetIQN);
                            // FindDiskNumberByTargetIQN returns -2 when no disk matches, so only a
                            // positive disk number goes on. A disk numbered 0 is skipped as well.
                            if (dn.Item1 > 0)
                            {
                                // Clears read-only and then offline on the same disk in one
                                // process call. Any output counts as failure, and the access path
                                // is then not added.
                                string onlineRet = TransferPSHelper.ExecuteCommandWithProcess(string.Format("Set-Disk -Number {0} -IsReadOnly $false;Set-Disk -Number {1} -IsOffline $false", dn.Item1, dn.Item1));
                                if (string.IsNullOrEmpty(onlineRet))
                                {
                                    //存储卷使用w2016默认挂载到2盘
                                    string mntErr = TransferPSHelper.ExecuteCommandWithProcess(string.Format("Add-PartitionAccessPath -DiskNumber {0} -PartitionNumber 2 -AccessPath \"{1}\"", dn.Item1, EscapePs(ins.MountPoint)));
                                    if (!string.IsNullOrEmpty(mntErr))
                                    {
                                        Logger.Instance.WriteInfo("[Monitor]mntDK", "mnt target disk failed.mntErr:" + mntErr);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        if (cancelSource.IsCancellationRequested) return;
                        // Only the first matching partition is looked at. If its disk is offline,
                        // the pass brings it online by disk number.
                        if (dps.Datas[0].IsOffline)
                        {
                            psCmd = string.Format("Set-Disk -Number {0} -IsOffline $false", dps.Datas[0].DiskNumber);

                            dps = TransferPSHelper.ExecuteCommands<PSDiskPartInfo>(null, psCmd);
                            if (!dps.Succeeded)
                            {
                                Logger.Instance.WriteInfo("[Monitor]online", "online failed:" + dps.ErrorMessage);
                            }
                        }
                    }
                }
                if (cancelSource.IsCancellationRequested) return;
                // If a deletion check is still running from an earlier pass, the return inside
                // this lock also skips queuing CheckISCSI for this pass.
                lock (lockCheck)
                {
                    if (restVMs.Count > 0)
                    {
                        if (checkingVM) return;
                        checkingVM = true;
                        ThreadPool.QueueUserWorkItem(CheckDeleteVM, restVMs);
                    }
                }
                if (cancelSource.IsCancellationRequested) return;
                lock (lockIscsi)
                {
                    if (checkingIscsi) return;
                    checkingIscsi = true;
                    // CheckISCSI reads this list by position: index 0 is the full cache list and
                    // index 1 is the pass start time. The two must be added in this order.
                    List<object> objects = new List<object>();
                    objects.Add(insVMs);
                    objects.Add(dtBegin);
                    ThreadPool.QueueUserWorkItem(CheckISCSI, objects);

                }
                #endregion



            }
            catch (Exception ex)
            {
                Logger.Instance.WriteInfo("[Monitor]mntdk", ex.Message);
            }
            finally
            {
                if (!timerStart)
                {
                    timerStart = true;
                    monitorTimer.Start();
                }
            }
        }
        /// <summary>
        /// Removes iSCSI portals and targets on this host that no cached VM refers to and that
        /// IscsiCache has not recorded recently. "Recently" means a detail created no earlier than
        /// four hours before the MountDisk pass began. For example, with dtBegin at 10:00, a detail
        /// created at 06:00 or later keeps the portal or target. Nothing is removed while
        /// CheckWorkTask reports a running backup or restore. The finally block always clears
        /// checkingIscsi, including on cancellation.
        /// </summary>
        static void CheckISCSI(object state)
        {
            List<object> os = state as List<object>;
            var insVMs = os[0] as List<InstantCache>;
            DateTime dtBegin = Convert.ToDateTime(os[1]);
            // A null or empty list clears the flag here because the try/finally below has not been
            // entered yet.
            if (insVMs == null || insVMs.Count == 0)
            {
                UnLockIscsi();
                return;

            }
            #region 线路端口检测
            try
            {
                var portals = GetIscsiTargetPortal();
                foreach (var po in portals)
                {
                    if (cancelSource.IsCancellationRequested) return;
                    if (po.TargetPortalPortNumber == 3261 && !insVMs.Exists(ins => !string.IsNullOrEmpty(ins.TargetIQN) && ins.TargetIQN.IndexOf(string.Format("{0}:{1}/", po.TargetPortalAddress, po.TargetPortalPortNumber)) > 0))
                    {
                        bool createNew;
                        // A machine-wide named mutex in the Global namespace. It makes portal
                        // removal take turns with any other holder of the same name, waiting at
                        // most 60 seconds before skipping this portal.
                        var mutex = new Mutex(false, "Global\\DortaVikISCSIPortal", out createNew);
                        try
                        {
                            if (mutex.WaitOne(TimeSpan.FromSeconds(60)))
                            {
                                // IscsiCache is read only after the mutex is held, so the cache
                                // entries and the portal list are compared at the same moment as
                                // any other holder that updates them.
                                if (!IscsiCache.ListCaches().Exists(c => c.iSCSiIP == po.TargetPortalAddress && c.iSCSiPort == 3261 && c.Details.Exists(cd => cd.CreateTime >= dtBegin.AddHours(-4))))
                                {
                                    Logger.Instance.WriteInfo("[monitor]", "Remove portal:" + po.TargetPortalAddress);
                                    if (!CheckWorkTask())
                                    {
                                        Logger.Instance.WriteInfo("[monitor]", "remove portal:no backup task,do del.");
                                        Process cmd = new Process();
                                        cmd.StartInfo = new ProcessStartInfo("iscsicli.exe");
                                        cmd.StartInfo.Arguments = string.Format("RemoveTargetPortal {0} {1}", po.TargetPortalAddress, po.TargetPortalPortNumber);

                                        //设置以管理员身份运行
                                        cmd.StartInfo.Verb = "RunAs";
                                        cmd.StartInfo.CreateNoWindow = true;
                                        cmd.StartInfo.UseShellExecute = false;
                                        cmd.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                        cmd.Start();
                                        cmd.WaitForExit();
                                    }
                                    else
                                    {
                                        Logger.Instance.WriteInfo("[monitor]", "remove portal:exist backup task");
                                    }

                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Instance.WriteInfo("[monitor]", "remove potal ex:" + ex.Message);
                        }
                        finally
                        {
                            // ReleaseMutex throws ApplicationException when this thread does not
                            // own the mutex, as happens after a WaitOne timeout. That exception is
                            // swallowed here.
                            try
                            {
                                mutex.ReleaseMutex();
                            }
                            catch (ApplicationException)
                            {
                            }
                        }
                    }
                }
                if (cancelSource.IsCancellationRequested) return;
                var targets = GetIscsiTargets();
                Console.WriteLine(string.Format("find {0} target.", targets.Count));
                foreach (var ta in targets)
                {
                    if (cancelSource.IsCancellationRequested) return;
                    // A target is disconnected only if no cached VM uses its IQN and no IscsiCache
                    // detail with that IQN was created within four hours before dtBegin.
                    if (!insVMs.Exists(ins => !string.IsNullOrEmpty(ins.TargetIQN) && ins.TargetIQN == ta.NodeAddress) && !IscsiCache.ListCaches().Exists(c => c.Details.Exists(cd => cd.CreateTime >= dtBegin.AddHours(-4) && cd.TargetIQN == ta.NodeAddress)))
                    {
                        if (!CheckWorkTask())
                        {
                            Logger.Instance.WriteInfo("[monitor]", "remove target:" + ta.NodeAddress + ",no backup task,do del.");
                            TransferPSHelper.ExecuteCommandWithProcess("Disconnect-IscsiTarget -NodeAddress @(\"" + EscapePs(ta.NodeAddress) + "\") -Confirm:$false");
                        }
                        else
                        {
                            Logger.Instance.WriteInfo("[monitor]", "remove target:" + ta.NodeAddress + ",exist backup task");
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.Instance.WriteInfo("[Monitor]rmIscsiPort", "remove portal ex:" + ex.Message);
            }
            finally
            {
                UnLockIscsi();
            }
            #endregion


        }
        /// <summary>
        /// 判定是否所存在存储卷的备份任务
        /// </summary>
        /// <returns></returns>
        static bool CheckWorkTask()
        {
            //本地系统盘\\ProgramData\\DORTAVIK Cyber Backup\\bak
            string bakTaskPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\DORTAVIK Cyber Backup\\bak";
            List<string> taskDirs = new List<string>();
            if (Directory.Exists(bakTaskPath))
            {
                //bak下如果有目录，表示有备份任务正在执行
                taskDirs.AddRange(Directory.GetDirectories(bakTaskPath));
            }
            //本地系统盘ProgramData\\DORTAVIK Cyber Backup\\res
            string resTaskPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\DORTAVIK Cyber Backup\\res";
            if (Directory.Exists(resTaskPath))
            {
                //res下如果有目录，表示有还原任务正在执行
                taskDirs.AddRange(Directory.GetDirectories(resTaskPath));
            }
            // With neither folder present, or both empty, there is no task and no cleanup.
            if (taskDirs.Count == 0)
            {
                return false;
            }
            //删除超过一天的无效还原任务
            for (int i = taskDirs.Count - 1; i >= 0; i--)
            {
                DirectoryInfo di = new DirectoryInfo(taskDirs[i]);
                if (di.CreationTime < DateTime.Now.AddDays(-1))
                {
                    taskDirs.RemoveAt(i);
                    try
                    {
                        Directory.Delete(di.FullName, true);
                    }
                    catch
                    {
                    }
                }
            }
            return taskDirs.Count > 0;
        }

        /// <summary>
        /// 连接NAS服务器
        /// </summary>
        /// <param name="sharePath"></param>
        /// <param name="_userName"></param>
        /// <param name="_password"></param>
        private static int ConnectNetShare(string sharePath, string _userName, string _password)
        {
            // Returns the connection manager's result as an int. MountDisk treats 0 as success and
            // logs any other value.
            CNetConnectMgr netMgr = new CNetConnectMgr();
            return (int)netMgr.Connect(sharePath, _userName, _password);
        }
        /// <summary>
        /// Handles each candidate whose VM Hyper-V still does not report. The entry is queued for
        /// cache removal, and then its mount is torn down. Handling depends on whether a later
        /// candidate shares its mount point (compared without case) and whether the mount point is
        /// still an access path of a partition. VHD mounts are unmounted and their directories
        /// removed when the sibling "storage" folder is missing or empty. iSCSI mounts have their
        /// session and target removed. If any iSCSI target was removed, Update-IscsiTarget runs
        /// once at the end. The finally block clears checkingVM.
        /// </summary>
        static void CheckDeleteVM(object state)
        {
            var insVMs = state as List<InstantCache>;
            if (insVMs == null || insVMs.Count == 0)
            {
                UnLock();
                return;
            }
            #region 是否存在磁盘
            if (cancelSource.IsCancellationRequested) return;
            // Partitions are read once, before the loop. Every candidate is matched against this
            // one listing.
            string psCmd = "Get-Partition | select-object DiskNumber,PartitionNumber,AccessPaths";

            PsResults<PSDiskPartInfo> dps = TransferPSHelper.ExecuteCommands<PSDiskPartInfo>(null, psCmd);
            if (!dps.Succeeded || dps.Datas == null || dps.Datas.Count == 0)
            {
                UnLock();
                return;
            }
            #endregion
            try
            {
                int removed = 0;
                List<InstantCache> removeIns = new List<InstantCache>();
                for (int i = 0; i < insVMs.Count; i++)
                {
                    if (cancelSource.IsCancellationRequested) break;
                    var ins = insVMs[i];
                    #region 存储卷释放

                    string av_vm = "Get-Vm -ID \"" + EscapePs(ins.VmID) + "\" | select Name";

                    string av_vm_result = TransferPSHelper.ExecuteCommand(null, av_vm);
                    if (string.IsNullOrEmpty(av_vm_result) || av_vm_result.StartsWith("Error:"))
                    {//不存在虚拟机
                        Logger.Instance.WriteInfo("[Monitor]dvm", "vm:" + ins.VmID + " not found");

                        // The entry is added before any continue below, so it is still removed
                        // from the cache at the end even when its disk cleanup is skipped.
                        removeIns.Add(ins);
                        bool hasSameName = false;
                        // Only later entries are compared. The last of several candidates sharing
                        // a mount point takes the branch that scans partitions.
                        for (int cis = i + 1; cis < insVMs.Count; cis++)
                        {
                            if (insVMs[cis].MountPoint.ToLower() == ins.MountPoint.ToLower())
                            {
                                hasSameName = true;
                                break;
                            }
                        }
                        bool mounted = false;
                        bool needmnt = true;
                        if (hasSameName)
                        {
                            if (!string.IsNullOrEmpty(ins.MountFile))
                            {
                                try
                                {
                                    //CreateTime大于0表示是新创建的vm，有可能还未通知就收到通知
                                    if (ins.CreateTime > DateTime.MinValue)
                                    {
                                        // A mount directory created after the cache entry's
                                        // CreateTime is left alone, because the cached VM is
                                        // treated as not yet registered.
                                        if (new DirectoryInfo(ins.MountPoint).CreationTime > ins.CreateTime)
                                        {
                                            //如果目录时间大于请求创建的时间，则忽略
                                            continue;
                                        }
                                    }
                                    // Hyper-V is queried a second time before the file is removed.
                                    // A VM that appeared since the first query keeps its VHD.
                                    av_vm_result = TransferPSHelper.ExecuteCommand(null, av_vm);
                                    if (string.IsNullOrEmpty(av_vm_result) || av_vm_result.StartsWith("Error:"))
                                    {


                                        if (File.Exists(ins.MountFile))
                                        {
                                            int errorCode = 0;
                                            VHDHelper.Unmount(ins.MountFile, ref errorCode);
                                        }
                                        File.Delete(ins.MountFile);
                                        Logger.Instance.WriteInfo("[Monitor]dvm", "rm:" + ins.MountFile);
                                    }
                                    // This branch never scans partitions or removes directories.
                                    // Any exception is swallowed, and the loop moves to the next
                                    // candidate.
                                    continue;
                                }
                                catch
                                {
                                    continue;
                                }
                            }
                            RemoveIscsiTarget(ins.TargetIQN);
                            // The list is unpacked by RemoveTarget in this order: IQN, address,
                            // port, key. The cached address and port are used unless they are
                            // empty or 0, in which case the defaults from StartMonitor apply.
                            RemoveTarget(new List<object>() { ins.TargetIQN, string.IsNullOrEmpty(ins.iSCSiIP) ? IscsiIP : ins.iSCSiIP, ins.iSCSiPort == 0 ? IscsiPort : ins.iSCSiPort, "2" });
                            removed++;
                        }
                        else
                        {
                            foreach (var dp in dps.Datas)
                            {
                                if (dp.AccessPaths == null || dp.AccessPaths.Length == 0) continue;
                                foreach (var ap in dp.AccessPaths)
                                {
                                    // Access paths end with a separator, so the mount point gets a
                                    // trailing backslash and both sides are compared in lower
                                    // case.
                                    if (ap.ToLower() != ins.MountPoint.ToLower() + "\\") continue;
                                    if (cancelSource.IsCancellationRequested) break;

                                    //CreateTime大于0表示是新创建的vm，有可能还未通知就收到通知
                                    if (ins.CreateTime > DateTime.MinValue)
                                    {
                                        if (new DirectoryInfo(ins.MountPoint).CreationTime > ins.CreateTime)
                                        {
                                            //如果目录时间大于请求创建的时间，则忽略
                                            needmnt = false;
                                            break;
                                        }
                                    }

                                    // The disk is taken offline before the VHD is unmounted or the
                                    // iSCSI target is removed.
                                    TransferPSHelper.ExecuteCommandWithProcess(string.Format("Set-Disk -Number {0} -IsOffline $true", dp.DiskNumber));
                                    if (!string.IsNullOrEmpty(ins.MountFile))
                                    {
                                        //挂的是vhd
                                        av_vm_result = TransferPSHelper.ExecuteCommand(null, av_vm);
                                        if (string.IsNullOrEmpty(av_vm_result) || av_vm_result.StartsWith("Error:"))
                                        {
                                            if (File.Exists(ins.MountFile))
                                            {
                                                int errorCode = 0;
                                                VHDHelper.Unmount(ins.MountFile, ref errorCode);
                                            }

                                            // Takes the parent of the mount point. For example,
                                            // "D:\vms\vm1\mnt" gives "D:\vms\vm1", and then
                                            // "D:\vms\vm1\storage" is checked. The mount directory
                                            // is deleted only if that folder is missing or holds
                                            // no files.
                                            string dir = ins.MountPoint.Substring(0, ins.MountPoint.LastIndexOf(Path.DirectorySeparatorChar));
                                            int fileCount = 0;
                                            if (Directory.Exists(dir + Path.DirectorySeparatorChar + "storage")) fileCount = Directory.GetFiles(dir + Path.DirectorySeparatorChar + "storage").Length;
                                            if (Directory.Exists(ins.MountPoint) && fileCount == 0)
                                            {
                                                Directory.Delete(ins.MountPoint, true);
                                            }
                                        }

                                    }
                                    else
                                    {
                                        RemoveIscsiTarget(ins.TargetIQN);
                                        RemoveTarget(new List<object>() { ins.TargetIQN, string.IsNullOrEmpty(ins.iSCSiIP) ? IscsiIP : ins.iSCSiIP, ins.iSCSiPort == 0 ? IscsiPort : ins.iSCSiPort, "2" });
                                        removed++;
                                    }
                                    // Records that the mount point was found on a partition. The
                                    // two checks below then leave the partition loop as well as
                                    // the access-path loop.
                                    mounted = true;
                                    break;
                                }
                                if (mounted)
                                {
                                    break;
                                }
                                if (!needmnt)
                                {
                                    break;
                                }
                            }
                            //如果不需要额外判断是否之前有挂载，直接清理目录
                            if (needmnt)
                            {
                                // The mount point was not exposed by any partition. A VHD entry
                                // only has its directory removed, and an iSCSI entry still has its
                                // target removed.
                                if (!mounted)
                                {
                                    if (!string.IsNullOrEmpty(ins.MountFile))
                                    {
                                        string dir = ins.MountPoint.Substring(0, ins.MountPoint.LastIndexOf(Path.DirectorySeparatorChar));
                                        int fileCount = 0;
                                        if (Directory.Exists(dir + Path.DirectorySeparatorChar + "storage")) fileCount = Directory.GetFiles(dir + Path.DirectorySeparatorChar + "storage").Length;
                                        if (Directory.Exists(ins.MountPoint) && fileCount == 0)
                                        {
                                            Directory.Delete(ins.MountPoint, true);
                                            Logger.Instance.WriteInfo("[Monitor]dvm", "rm:" + ins.MountPoint);
                                        }

                                    }
                                    else
                                    {
                                        RemoveIscsiTarget(ins.TargetIQN);
                                        RemoveTarget(new List<object>() { ins.TargetIQN, string.IsNullOrEmpty(ins.iSCSiIP) ? IscsiIP : ins.iSCSiIP, ins.iSCSiPort == 0 ? IscsiPort : ins.iSCSiPort, "2" });
                                        removed++;
                                    }
                                }

                                #region 清理空目录

                                // Deletes the whole parent directory, recursively, when its
                                // "storage" folder is missing or empty. Errors are logged and do
                                // not stop the loop.
                                try
                                {
                                    string dir = ins.MountPoint.Substring(0, ins.MountPoint.LastIndexOf(Path.DirectorySeparatorChar));
                                    int fileCount = 0;
                                    if (Directory.Exists(dir + Path.DirectorySeparatorChar + "storage")) fileCount = Directory.GetFiles(dir + Path.DirectorySeparatorChar + "storage").Length;
                                    if (Directory.Exists(dir) && fileCount == 0)
                                    {
                                        Directory.Delete(dir, true);
                                        Logger.Instance.WriteInfo("[Monitor]dvm", "rmb:" + dir);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Instance.WriteInfo("[monitor]", "rm vm dir failed:" + ex.Message);
                                }

                                #endregion
                            }
                        }

                    }
                    #endregion

                }



                // Entries queued above are removed from the cache in one call, including those
                // skipped with continue.
                if (removeIns.Count > 0)
                {
                    InstantCache.RemoveCaches(removeIns);
                }
                if (cancelSource.IsCancellationRequested) return;
                // Rescans iSCSI targets only when at least one target was removed in this run.
                if (removed > 0)
                {
                    UpdateIscsiTarget(null);
                }

            }
            catch (Exception ex)
            {
                Logger.Instance.WriteInfo("checkDelete", "checkdeletevm ex:" + ex.Message);
            }
            finally
            {
                UnLock();
            }


        }

        /// <summary>
        /// Clears checkingVM under lockCheck, the same lock MountDisk holds when it tests and sets
        /// the flag.
        /// </summary>
        static void UnLock()
        {
            lock (lockCheck)
            {
                checkingVM = false;
            }
        }
        /// <summary>
        /// Clears checkingIscsi under lockIscsi. The next MountDisk pass can then queue CheckISCSI
        /// again.
        /// </summary>
        static void UnLockIscsi()
        {
            lock (lockIscsi)
            {
                checkingIscsi = false;
            }
        }

        /// <summary>
        /// 转义PowerShell双引号字符串中的特殊字符
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        static string EscapePs(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            return value.Replace("`", "``")
                .Replace("\"", "`\"")
                .Replace("\u201C", "`\u201C")
                .Replace("\u201D", "`\u201D")
                .Replace("\u201E", "`\u201E")
                .Replace("$", "`$");
        }

        #region ISCSI操作
        /// <summary>
        /// 获取主机的ISCSIPort
        /// </summary>
        /// <returns></returns>
        internal static List<IscsiTargetPortal> GetIscsiTargetPortal()
        {
            const string cmd = "Get-IscsiTargetPortal";
            var resulit = TransferPSHelper.ExecuteCommands<IscsiTargetPortal>(null, cmd);
            if (!resulit.Succeeded && resulit.Datas == null)
                return new List<IscsiTargetPortal>();
            return resulit.Datas;
        }

        /// <summary>
        /// 获取主机的ISCSITarget
        /// </summary>
        /// <returns></returns>
        internal static List<IscsiTarget> GetIscsiTargets()
        {
            const string cmd = "Get-IscsiTarget";
            var resulit = TransferPSHelper.ExecuteCommands<IscsiTarget>(null, cmd);
            if (!resulit.Succeeded && resulit.Datas == null)
                return new List<IscsiTarget>();
            return resulit.Datas;
        }


        /// <summary>
        /// Disconnects the target and then drops the matching InstantCache entry by IQN. A failed
        /// disconnect does not stop the cache removal, because DisconnectToIscsiTarget only logs
        /// its errors.
        /// </summary>
        static void RemoveIscsiTarget(string targetIqn)
        {
            DisconnectToIscsiTarget(targetIqn);
            InstantCache.RemoveCache(targetIqn);
        }
        /// <summary>
        /// 从主机断开连接ISCSITarget
        /// </summary>
        /// <param name="targetIqn"></param>
        /// <returns></returns>
        public static string DisconnectToIscsiTarget(string targetIqn, List<string> logs = null)
        {
            if (logs == null) logs = new List<string>();
            try
            {
                // The result of this session listing and any exception from it are discarded.
                TransferPSHelper.ExecuteCommand(null, "Get-IscsiSession | Out-Null");
            }
            catch
            {

            }
            string result = "";
            string getSession = "Get-IscsiSession | where-object TargetNodeAddress -eq \"" + EscapePs(targetIqn) + "\"";
            logs.Add(getSession);
            PsResults<IscsiSession> iss = TransferPSHelper.ExecuteCommands<IscsiSession>(null, getSession);
            if (!iss.Succeeded)
            {
                logs.Add("query session failed:" + targetIqn + "." + iss.ErrorMessage);
            }
            else if (iss.Datas == null || iss.Datas.Count == 0)
            {
                logs.Add("the special session not found by target iqn:" + targetIqn);
            }
            else
            {
                #region del session
                //断开Session的连接（如果有连接的话）
                DateTime r_bt = DateTime.Now;
                // Only the first session returned is unregistered, even when several share the
                // IQN.
                string disSession = "Unregister-IscsiSession -SessionIdentifier @(\"" + EscapePs(iss.Datas[0].SessionIdentifier) + "\")";
                logs.Add("un:");
                try
                {
                    result = TransferPSHelper.ExecuteCommandWithProcess(disSession);
                    // Elapsed time comes from the difference in ticks since r_bt, written in
                    // TimeSpan's default format.
                    logs.Add("unreg session:" + new TimeSpan(DateTime.Now.Ticks - r_bt.Ticks).ToString() + "," + result);
                }
                catch (Exception err)
                {
                    logs.Add("unreg session ex:" + new TimeSpan(DateTime.Now.Ticks - r_bt.Ticks).ToString() + "," + err.Message);
                }
                #endregion
            }
            logs.Add("un1");
            #region dis target
            //断开Target的连接(假如卸载了重装了驱动，那么还是没有Session的目标器，需要把Target的连接断开)  
            DateTime dtd_bt = DateTime.Now;
            try
            {
                // Runs even when no session was found, so a target left connected without a
                // session is also disconnected.
                result = TransferPSHelper.ExecuteCommandWithProcess("Disconnect-IscsiTarget -NodeAddress @(\"" + EscapePs(targetIqn) + "\") -Confirm:$false");
                logs.Add("dis tar :" + new TimeSpan(DateTime.Now.Ticks - dtd_bt.Ticks).ToString() + "," + result);
                if (!string.IsNullOrEmpty(result))
                {
                    //虚拟化显示也显示未成功，就使用session再断开一下
                    result = TransferPSHelper.ExecuteCommandWithProcess("Disconnect-IscsiTarget -SessionIdentifier \"" + EscapePs(iss.Datas[0].SessionIdentifier) + "\" -Confirm:$false");
                    if (!string.IsNullOrEmpty(result))
                    {
                        logs.Add("dis tar1 :" + result);
                    }
                }
            }
            catch (Exception err)
            {
                logs.Add("dis tar ex:" + new TimeSpan(DateTime.Now.Ticks - dtd_bt.Ticks).ToString() + "," + err.Message);
            }
            #endregion
            return "";



        }

        static void UpdateIscsiTarget(object state)
        {
            TransferPSHelper.ExecuteCommandWithProcess("Update-IscsiTarget");
        }

        /// <summary>
        /// 根据targetIQN获取磁盘编号
        /// </summary>
        /// <param name="targetIqn"></param>
        /// <param name="logs"></param>
        /// <returns></returns>
        internal static Tuple<int, string> FindDiskNumberByTargetIQN(string targetIqn, List<string> logs = null)
        {
            if (logs == null) logs = new List<string>();
            string getIscsidisk =
                "Get-iSCSISession | where-object {$_.TargetNodeAddress -eq \"" +
                EscapePs(targetIqn) + "\"} | get-disk ";
            var resul = TransferPSHelper.ExecuteCommands<PSDiskInfo>(null, getIscsidisk);
            if (resul.Succeeded && resul.Datas != null && resul.Datas.Count > 0)
            {
                logs.Add(" find dn by targetIqn:" + targetIqn + " ok");
                return new Tuple<int, string>(resul.Datas[0].Number, "success..");
            }
            return new Tuple<int, string>(-2, "not found equils disk.");
        }
        /// <summary>
        /// Unpacks [IQN, address, port, key] by position and calls RemoveIscsi with them. The port
        /// goes through ToString and TryParse, so a value that does not parse becomes 0. Only a
        /// non-empty first item of the result is logged, as an error.
        /// </summary>
        static void RemoveTarget(object state)
        {
            var args = state as List<object>;
            string iscsiIqn = args[0] as string;
            string iscsiip = args[1] as string;
            int iscsiPort = 0;
            int.TryParse(args[2].ToString(), out iscsiPort);
            string iscsKey = args[3] as string;
            var result = RemoveIscsi(iscsiIqn, iscsiip, iscsiPort, iscsKey);
            if (!string.IsNullOrEmpty(result.Item1))
            {
                Logger.Instance.WriteError("[Monitor]removeIscsi", result.Item1);
            }
        }
        #endregion

        /// <summary>
        /// 停止监控
        /// </summary>
        public static void Stop()
        {
            try
            {
                cancelSource.Cancel();
                Thread.Sleep(1000);
                //停止定时器
                if (monitorTimer != null)
                {
                    monitorTimer.Stop();
                    monitorTimer.Close();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteInfo("stopService", "stop monitor ex:" + ex.Message);
            }
        }
    }
}
