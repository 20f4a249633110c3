/*
 * Runs backup, restore, instant recovery, instant-VM deletion and migration of Hyper-V virtual
 * machines across several hosts through one shared instance. It keeps one HyperVManager per host
 * address, created or re-initialized by InitHyperVManager. Every operation finds its manager by
 * that same address string, so InitHyperVManager must succeed for a host before anything else is
 * called for it. Backup, restore and migrate calls record a (host, task id) pair in a shared list,
 * so another task for the same host can skip the PowerShell connection test, and their finally
 * blocks remove it again. Progress from the managers and from this class reaches listeners as
 * TaskProcessNotice events.
 */
using WELBELOR.HyperV.API;
using WELBELOR.HyperV.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Management.Automation.Runspaces;
using System.Linq;
using VMCommon;

namespace WELBELOR.HyperV.Business
{
    /// <summary>
    /// Reached through Instance. State lives in instance fields, while the locks are static and so
    /// shared by every instance, including any made through the public constructor.
    /// </summary>
    public sealed class HostManager
    {
        //声明线程锁
        static object lockObj = new object();
        // 路径分隔符（Windows 上为 \）
        static readonly string Sep = Path.DirectorySeparatorChar.ToString();
        // 依赖对象
        static object lockMgr = new object();
        /// <summary>
        /// Created lazily by the Instance getter and never reset, so it lasts for the life of the
        /// process.
        /// </summary>
        private static HostManager instance = null;
        /// <summary>
        /// Keyed by the host address exactly as passed to InitHyperVManager. GetManager uses the
        /// same string, so "localhost" and an IP address of the same machine are separate entries.
        /// </summary>
        private Dictionary<string, HyperVManager> dicHyperVManagers = null;

        /// <summary>
        /// Snapshot-name prefix that an incremental backup needs. When the VM has no snapshot whose
        /// name starts with it, both backup methods fall back to a full backup.
        /// </summary>
        public string SnapshotAddtionalName = "DORTAVIKCyberBackup";

        #region hyper-v任务线程监控
        /// <summary>
        /// 线程锁
        /// </summary>
        static object lockTask = new object();
        /// <summary>
        /// 任务列表:ip、task
        /// </summary>
        List<Tuple<string, int>> onlineTasks = null;

        /// <summary>
        /// 任务状态监控【Instant恢复使用】
        /// </summary>
        private Dictionary<int, StatusMonitor> dicStatusMonitors;
        #endregion hyper-v任务线程监控

        /// <summary>
        /// 删除进度通知事件 【恢复及拷贝进度通知】
        /// </summary>
        public event EventHandler<BackupProcessNoticeEvent> TaskProcessNotice;

        public static HostManager Instance
        {
            get
            {
                // Double-checked locking. The outer test avoids taking lockObj once the instance
                // exists, and the inner test stops two threads that both saw null from each
                // creating an instance.
                if (instance == null)
                {
                    lock (lockObj)
                    {
                        if (instance == null)
                            instance = new HostManager();
                    }
                }
                return instance;
            }
        }

        public HostManager()
        {
            // All three collections start empty. Hosts are added only by InitHyperVManager, and
            // task entries only by the backup, restore, instant and migrate methods.
            dicHyperVManagers = new Dictionary<string, HyperVManager>();
            onlineTasks = new List<Tuple<string, int>>();
            // Read only by StopVm, which marks the monitor for a task id as finished when one is
            // present.
            dicStatusMonitors = new Dictionary<int, StatusMonitor>();
        }

        /// <summary>
        /// 根据访问地址获取对应的HyperVManager
        /// </summary>
        public bool InitHyperVManager(string ipaddress, string userName, string password, int port = 0,bool checkAccount =false)
        {
            // lockMgr serializes InitHyperVManager, so two callers for the same new address can't
            // both create a manager and then both Add it, which would throw on the duplicate key.
            lock (lockMgr)
            {
                //目前保证一个物理机器就一个服务管理连接
                if (!dicHyperVManagers.ContainsKey(ipaddress))
                {
                    LogManager.Instance.WriteInfo("init", "noContains:" + ipaddress);
                    HyperVManager hvm = new HyperVManager();
                    // A new manager is stored only after Init succeeds. A failed first attempt
                    // leaves no entry, and the next call starts again with a fresh manager.
                    bool res = hvm.Init(ipaddress, userName, password, port,checkAccount);
                    if (!res)
                    {
                        return false;
                    }
                    // The manager is subscribed before it is stored, so every stored manager's
                    // OperationNotice events reach HyMgr_OperationNotice and are raised again as
                    // TaskProcessNotice.
                    hvm.OperationNotice += new EventHandler<ExportNoticeEvent>(HyMgr_OperationNotice);
                    dicHyperVManagers.Add(ipaddress, hvm);

                    return true;
                }
                else
                {
                    LogManager.Instance.WriteInfo("init", "hasContains:" + ipaddress);
                    // A known address keeps its existing manager and event subscription, and is
                    // only initialized again with the given credentials, port and flag. The result
                    // is that call's result, and a failed re-init leaves the entry in place.
                    return dicHyperVManagers[ipaddress].Init(ipaddress, userName, password, port, checkAccount);
                }
            }
        }

        /// <summary>
        /// 获取主机的操作系统信息
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <returns></returns>
        public WELBELOR.HyperV.Common.HostInfo CheckOS(string ipAddress)
        {
            // Item2 of the tuple carries the host info. When it is null, Item3 carries the error
            // text, which is logged, and null goes back to the caller.
            HyperVManager hyVmm = this.GetManager(ipAddress);
            var osVer = hyVmm.GetHostOSInfo();
            if (osVer.Item2 == null)
            {
                //记录异常
                LogManager.Instance.WriteInfo("CheckOS", osVer.Item3);
            }
            return osVer.Item2;
        }

        /// <summary>
        /// 转发hymgr的操作事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void HyMgr_OperationNotice(object sender, ExportNoticeEvent e)
        {
            // Copies each field of the manager's event into OnBackupNotice, so listeners see
            // manager progress and this class's own steps as one event type.
            OnBackupNotice(e.IpAddress, e.VmId, e.VmName, e.Action, e.Message, e.CompletePercent, e.TaskId, e.Step);
        }

        /// <summary>
        /// 卸载指定的HyperVManager
        /// </summary>
        /// <param name="iPAddress"></param>
        public void DeinitHyperVManager(string iPAddress)
        {
            if (this.dicHyperVManagers.ContainsKey(iPAddress))
            {
                // Unsubscribing before removal stops the dropped manager from raising
                // TaskProcessNotice through this instance. An unknown address is ignored.
                this.dicHyperVManagers[iPAddress].OperationNotice -= HyMgr_OperationNotice;
                this.dicHyperVManagers.Remove(iPAddress);
            }
        }

        /// <summary>
        /// 根据主机地址获取HyperVManager
        /// </summary>
        /// <param name="ip"></param>
        /// <returns></returns>
        private HyperVManager GetManager(string ip)
        {
            // Gives null for any address not initialized. BackupVmStart and BackupVmStartV2 turn
            // that into VmManagerNotInit, and MigrateVirtualMachine retries the source with
            // "localhost".
            if (dicHyperVManagers.ContainsKey(ip))
                return dicHyperVManagers[ip];
            else
                return null;
        }

        /// <summary>
        /// 通知事件：备份或还原过程中会不断触发改事件
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <param name="VmId"></param>
        /// <param name="VmName"></param>
        /// <param name="action"></param>
        /// <param name="message"></param>
        /// <param name="percent"></param>
        private void OnBackupNotice(string ipAddress, string VmId, string VmName, string action, string message, int percent, int taskId, string step = null)
        {
            // With no subscribers nothing is built or raised. Percent comes straight from the
            // caller and isn't range-checked; RestoreVirtualMachine passes -2 for one step.
            if (TaskProcessNotice != null)
            {
                BackupProcessNoticeEvent e = new BackupProcessNoticeEvent()
                {
                    Action = action,
                    CompletePercent = percent,
                    HostIP = ipAddress,
                    VMID = VmId,
                    VMName = VmName,
                    Step = step,
                    Message = message,
                    TaskID = taskId
                };

                // Handlers run synchronously on the calling thread, so the backup, restore or
                // migrate step that raised the event waits for them.
                TaskProcessNotice(this, e);
            }
        }

        /// <summary>
        /// 获取数据中心根节点列表
        /// </summary>
        /// <returns></returns>
        public List<CenterInfo> ListCenters(string hypervisorIP)
        {
            // The result always holds exactly one center for the given host, built from the
            // hypervisor's name, address, user name and UUID.
            List<CenterInfo> ls = new List<CenterInfo>();
            //获取主机支撑程序实例
            HyperVManager hyVmm = this.GetManager(hypervisorIP);
            var hyper = hyVmm.GetHypervisor();
            //获取主机虚拟中心的备份数据
            CenterInfo center = new CenterInfo() { Name = hyper.Name, IPAddress = hyper.IpAddress, UserName = hyper.UserName, UUID = hyper.UUID };
            var osVer = hyVmm.GetHostOSInfo();
            // Item1 of 0 marks success. Otherwise the OS fields stay unset and the center is still
            // returned.
            if (osVer.Item1 == 0)
            {
                center.OSVersion = osVer.Item2.OSVersion;
                center.OSDescription = osVer.Item2.OSCaption;
            }
            try
            {
                // A failed storage query is logged and replaced by an empty list, so callers get a
                // center with zero storages instead of an exception.
                center.Storages = hyVmm.GetHostStorage();
                LogManager.Instance.WriteInfo("GetHostStorage", string.Format("host:{0},cnt:{1}",hypervisorIP,center.Storages.Count));
            }
            catch (Exception ex)
            {
                LogManager.Instance.WriteError("GetHostStorage", "获取主机存储信息失败:" + ex.Message);
                center.Storages = new List<HostStorage>();
            }
            ls.Add(center);

            return ls;
        }

        /// <summary>
        /// 根据指定的主机IP，获取虚拟机信息
        /// </summary>
        /// <param name="hostIP"></param>
        /// <returns></returns>
        public List<VmMachineInfo> ListVMMachinesByHost(string hostIP, bool returnHost = false)
        {
            HyperVManager hyVmm = this.GetManager(hostIP);

            // Passes null as the VM filter, where GetVmDetail passes one VM id.
            return hyVmm.GetVmMachineList(null);
        }

        public VmMachineInfo GetVmDetail(string hostIP, string strUuidVM)
        {
            HyperVManager hyVmm = this.GetManager(hostIP);

            // Only the first entry of the filtered list is used. An empty list gives null.
            var tList = hyVmm.GetVmMachineList(strUuidVM);

            if (tList.Count > 0)
            {
                return tList[0];
            }

            return null;
        }

        private List<SnapshotInfo> ListSnapshot(string hostIp,string vmName,string vmId)
        {
            HyperVManager hyVmm = this.GetManager(hostIp);

            // The VM is identified by name and id; the middle argument is passed as null.
            return hyVmm.GetVMSnapshotList(vmName, null, vmId);
   
        }

        /// <summary>
        /// 完全备份虚拟机
        /// </summary>
        /// <param name="vmName"></param>
        /// <param name="destFolder"></param>
        public Tuple<int,string> BackupVmStart(string hostIp, BackupContext context)
        {
            HyperVManager hyVmm = this.GetManager(hostIp);

            // Logs the number of known hosts and whether this host has a manager, before the null
            // check below turns a missing one into an error.
            LogManager.Instance.WriteInfo("H-monitor", dicHyperVManagers.Count + ", mgr is null?" + (hyVmm == null ? "yes" : "no"));
            if (hyVmm == null)
            {
                return WelbelorEnum.GetErrorCode(ErrCodes.VmManagerNotInit, "[HM:BackupVmStart] Connection to virtual host failed. Incorrect username or password.");
            }

            // Step 1% is reported before the VM is looked up, so it carries the caller's id and
            // name. A null name is sent as "".
            OnBackupNotice(hostIp, context.VMId, context.VmName??"", "Init", "check vm", 1, context.iTaskID);
            context.Logs.Add("check vm:" + (string.IsNullOrEmpty(context.VmName) ? "vmNameIsNull" : context.VmName) + ",Id:" + context.VMId);

            var vmMcRes = hyVmm.GetVmMachine(context.VmName ?? "", context.VMId, context.Logs);
            // A non-zero Item1 is an error code with Item3 as its text. Both this return and the
            // null-VM return below happen before the task is recorded, so there is nothing to
            // clean up.
            if (vmMcRes.Item1 != 0)
            {
                LogManager.Instance.WriteError("H-monitor", vmMcRes.Item3);
                context.Logs.Add("check vm failed:" + vmMcRes.Item3);
                return new Tuple<int, string>(vmMcRes.Item1, "[HM:BackupVmStart1] "+vmMcRes.Item3);
            }

            var vInfo = vmMcRes.Item2;
            if (vInfo == null)
            {
                return WelbelorEnum.GetErrorCode(ErrCodes.VmNotFoundInHypervisor, "[HM:BackupVmStart2] vm not found in hyper-V vm list.");
            }

            //转换to 2%，将上方的vminfo赋值为更新后的vm
            vInfo.TotalPercent = 2;
            // From here on the notices use the id and name found on the host, not the caller's
            // values.
            OnBackupNotice(hostIp, vInfo.VmID, vInfo.Name, "Init", "check host", 2, context.iTaskID);
            string strError = "";
            bool bOnline;
            // A host gets an onlineTasks entry only after its connection test passed or threw. So
            // if task 8 starts on a host while task 7 is recorded for it, task 8 skips the test.
            lock (lockTask)
            {
                bOnline = onlineTasks.Exists((t) =>
                {
                    return t.Item1 == hostIp;
                });
            }

            if (!bOnline)
            {
                context.Logs.Add("begin test ps");
                try
                {
                    // False ends the backup with PSConnectToRemoteFailed. An exception from the
                    // test is only written to context.Logs, and the backup goes on as if the host
                    // were reachable.
                    bool tOnline = hyVmm.TestPSConnect(context.Logs);
                    if (!tOnline)
                    {
                        strError = string.Format("taskId:{0},backup failed, using PS can not connect to remote server:{1}", context.iTaskID, hostIp);
                        context.Logs.Add(strError);
                        LogManager.Instance.WriteError("BackupVmStart", strError);
                        return WelbelorEnum.GetErrorCode(ErrCodes.PSConnectToRemoteFailed, "[HM:BackupVmStart3] " + strError);
                    }
                }
                catch (Exception e)
                {
                    context.Logs.Add("[HM:BackupVmStart:testpscon]test wsman failed:" + e.Message);
                }
            }

            lock (lockTask)
            {
                // The finally block below calls RemoveTask with this task id, so the entry lasts
                // only as long as the exporter is working.
                onlineTasks.Add(new Tuple<string, int>(hostIp, context.iTaskID));
            }
            vInfo.TotalPercent = 3;
            OnBackupNotice(hostIp, vInfo.VmID, vInfo.Name, "Init", "check back log", 3, context.iTaskID);

            // Replaces the caller's name, which may have been empty when only an id was given,
            // with the name the host reported.
            context.VmName = vInfo.Name;

            vInfo.ObjCenter = new CenterInfo()
            {
                IPAddress = hostIp
            };
            // The exporter's BackupPath becomes the VM's ExportPath. The exporter is handed back
            // through DistroyExporter in the finally block.
            IVmExporter exp = hyVmm.GetExporter(true, context);


            vInfo.ExportPath = exp.BackupPath;
            try
            {
                if (!context.IsFullbackup)
                {
                    //增量
                    var snaps = ListSnapshot(hostIp, vInfo.Name, vInfo.VmID);
                    bool localData = CheckLocalData(vInfo.VmID);

                    // An incremental backup needs all three: at least one snapshot, at least one
                    // whose name starts with SnapshotAddtionalName, and CheckLocalData true. For
                    // example, snapshots named only "Daily" give a FindAll count of 0, so a full
                    // backup runs. When local data is missing, CheckLocalData has already logged
                    // why, so the snapshot message is skipped.
                    if (snaps.Count == 0 || snaps.FindAll((s) => { return s.Name.StartsWith(SnapshotAddtionalName); }).Count == 0 || !localData)
                    {
                        //转fullbackup
                        if (localData)
                        {
                            strError = "auto snapshot not found.convert to full backup.";
                            context.Logs.Add(strError);
                            LogManager.Instance.WriteInfo("BackupVmStart", strError);
                        }
                        vInfo.TotalPercent = 4;
                        OnBackupNotice(hostIp, context.VMId, context.VmName ?? "", "ChangeToFulBackup", "get vm info", 4, context.iTaskID);
                        LogManager.Instance.WriteInfo("BackupVmStart", "begin execute increment bak to Fullbackup.");

                        // The full backup's result is returned as it is, and context.IsFullbackup
                        // is left false; only BackupVmStartV2 records the switch in the context.
                        return exp.BackupFull(vInfo);
                    }
                    vInfo.TotalPercent = 4;
                    OnBackupNotice(hostIp, vInfo.VmID, vInfo.Name, "Init", "CheckVm", 4, context.iTaskID);
                    LogManager.Instance.WriteInfo("BackupVmStart", "Begin execute backup Increament");
                    return exp.BackupIncreament(vInfo);
                }
                else
                {
                    vInfo.TotalPercent = 4;
                    OnBackupNotice(hostIp, vInfo.VmID, vInfo.Name, "Init", "CheckVM", 4, context.iTaskID);

                    return exp.BackupFull(vInfo);
                }
            }
            finally
            {
                // Runs after every return inside the try, including the fallback to full. It
                // releases the exporter, drops the task entry and forces a garbage collection.
                vInfo = null;
                if (exp != null)
                {
                    hyVmm.DistroyExporter(exp);
                }
                RemoveTask(hostIp, context.iTaskID);
                GC.Collect();
            }
        }

        public Tuple<int, string> BackupVmStartV2(string hostIp, BackupContext context)
        {
            // Unlike BackupVmStart, this version doesn't look the VM up on the host, doesn't test
            // the PowerShell connection, doesn't record an onlineTasks entry, and reports 2%
            // instead of 4%.
            HyperVManager hyVmm = this.GetManager(hostIp);

            LogManager.Instance.WriteInfo("H-monitor", dicHyperVManagers.Count + ", mgr is null?" + (hyVmm == null ? "yes" : "no"));
            if (hyVmm == null)
            {
                return WelbelorEnum.GetErrorCode(ErrCodes.VmManagerNotInit, "[HM:BakV2] Connection to virtual host failed. Incorrect username or password.");
            }
            else
            {
                OnBackupNotice(hostIp, context.VMId, context.VmName ?? "", "Init", "check vm", 1, context.iTaskID);
                context.Logs.Add("check vm:" + (string.IsNullOrEmpty(context.VmName) ? "vmNameIsNull" : context.VmName) + ",Id:" + context.VMId);

                // The VM info is built only from the context's id and name, with null turned into
                // "", and it isn't checked against the host before the exporter runs.
                VmMachineInfo vInfo = new VmMachineInfo()
                {
                    VmID = context.VMId,
                    Name = context.VmName ?? ""

                };

                string strError = "";

                // Writes the name back, so context.VmName is never null after this call.
                context.VmName = vInfo.Name;

                vInfo.ObjCenter = new CenterInfo()
                {

                    IPAddress = hostIp

                };

                IVmExporter exp = hyVmm.GetExporter(true, context);


                vInfo.ExportPath = exp.BackupPath;

                try
                {
                    if (!context.IsFullbackup)
                    {
                        //增量,没有就不增量
                        var snaps = ListSnapshot(hostIp, vInfo.Name, vInfo.VmID);
                        bool localData = CheckLocalData(vInfo.VmID);

                        // Same three-part rule as BackupVmStart: no snapshots, no snapshot with
                        // the SnapshotAddtionalName prefix, or no usable local data means a full
                        // backup instead.
                        if (snaps.Count == 0 || snaps.FindAll((s) => { return s.Name.StartsWith(SnapshotAddtionalName); }).Count == 0 || !localData)
                        {
                            //转fullbackup,不增量
                            if (localData)
                            {
                                strError = "auto snapshot not found.convert to full backup.";
                                context.Logs.Add(strError);
                                LogManager.Instance.WriteInfo("BackupVmStart", strError);
                            }
                            vInfo.TotalPercent = 2;
                            OnBackupNotice(hostIp, context.VMId, context.VmName ?? "", "ChangeToFulBackup", "Detected incomplete backup chain", vInfo.TotalPercent, context.iTaskID);
                            LogManager.Instance.WriteInfo("BackupVmStart", "Startuo BackupInc to BackupFull");
                            // Records the switch in the context. If the same context is later used
                            // with IsFullbackup true, the full-backup branch reports it once more
                            // and then clears the flag.
                            context.IsINC2FULL = true;
                            return exp.BackupFull(vInfo);
                        }
                        vInfo.TotalPercent = 2;
                        OnBackupNotice(hostIp, vInfo.VmID, vInfo.Name, "Init", "CheckVM", vInfo.TotalPercent, context.iTaskID);
                        LogManager.Instance.WriteInfo("BackupVmStart", "Start Backup Increament");
                        return exp.BackupIncreament(vInfo);
                    }
                    else
                    {
                        vInfo.TotalPercent = 2;
                        // Sends the extra ChangeToFulBackup notice once and clears IsINC2FULL, so
                        // reusing the context again doesn't repeat it.
                        if (context.IsINC2FULL)
                        {
                            context.Logs.Add("Notify:inc2Full");
                            OnBackupNotice(hostIp, context.VMId, context.VmName ?? "", "ChangeToFulBackup", "Detected incomplete backup chain ", vInfo.TotalPercent, context.iTaskID);
                            context.IsINC2FULL = false;
                        }
                        OnBackupNotice(hostIp, vInfo.VmID, vInfo.Name, "Init", "CheckVM", vInfo.TotalPercent, context.iTaskID);

                        return exp.BackupFull(vInfo);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from listing snapshots, the local-data check or the backup
                    // call becomes ExecuteFailed with the exception message. The finally block
                    // still releases the exporter.
                    int ec = (int)WelbelorEnum.BackupPerrorCode.ExecuteFailed;
                    string errMgs = string.Format("[HM:BakV2:catch] Backup failed:Code:{0},unknown reason:{1}", ec, ex.Message);

                    return new Tuple<int, string>(ec, errMgs);
                }
                finally
                {
                    vInfo = null;
                    if (exp != null)
                    {
                        hyVmm.DistroyExporter(exp);
                    }
                    // No RemoveTask call here, because this version never adds an onlineTasks
                    // entry.
                    GC.Collect();
                }


            }
        }
        private void RemoveTask(string ip, int taskID)
        {
            lock (lockTask)
            {
                // Matches on the task id alone; the ip argument isn't compared. Only the first
                // match is removed, and an id with no entry changes nothing.
                Tuple<string, int> task = onlineTasks.Find((t) =>
                {
                    return t.Item2 == taskID;
                });

                if (task != null)
                    onlineTasks.Remove(task);
            }
        }

        /// <summary>
        /// 初始化数据目录
        /// </summary>
        private void InitDbDir()
        {
            // Builds a fixed folder under the common application-data folder, then its Data
            // subfolder, creating each one when missing. CheckLocalData reads from the same Data
            // path.
            string directoryPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + Sep + "DORTAVIK Cyber Backup";
            if (!Directory.Exists(directoryPath))
                Directory.CreateDirectory(directoryPath);

            directoryPath = Path.Combine(directoryPath, "Data");
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            // Files from the application's own Data folder are copied in only when no file of that
            // name exists yet, so local data already there is never overwritten.
            string cur = AppDomain.CurrentDomain.BaseDirectory + "Data";
            if (Directory.Exists(cur))
            {
                string[] files = Directory.GetFiles(cur);
                foreach (string f in files)
                {
                    try
                    {
                        // Keeps the text after the last separator as the file name, for example
                        // "...\Data\a.db" becomes "a.db". A failed copy is swallowed and the loop
                        // goes on with the next file.
                        string des = directoryPath + Sep + f.Substring(f.LastIndexOf(Sep) + 1);
                        if (!File.Exists(des))
                            File.Copy(f, des);
                    }
                    catch
                    { }
                }
            }
        }

        private bool CheckLocalData(string vmID)
        {
            // The per-VM record is "<vmID>.txt" in the Data folder, and the folder is created when
            // missing so the File.Exists check below can run.
            string directoryPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + Sep + "DORTAVIK Cyber Backup" + Sep + "Data";
            if (!Directory.Exists(directoryPath))
                Directory.CreateDirectory(directoryPath);

            string metafile = directoryPath + Sep + vmID + ".txt";
            if (!File.Exists(metafile))
            {
                LogManager.Instance.WriteInfo("CheckLocalData", "local backup data not found,converto to full backup.");
                return false;
            }

            // Returns false for a missing file and for a file with no lines. Either way the caller
            // falls back to a full backup.
            string[] files = File.ReadAllLines(metafile);
            if (files.Length == 0)
            {
                LogManager.Instance.WriteInfo("CheckLocalData", "local backup data is null,converto to full backup.");
                return false;
            }
            List<string> ls = new List<string>();
            ls.AddRange(files);

            // Needs at least one whole line ending in ".vhdx" or ".vhd", compared
            // case-insensitively. ["disk1.VHDX","cfg.xml"] passes, while ["snap.avhdx"] fails
            // because its last five characters are "avhdx", not ".vhdx".
            var baseDisk = ls.Exists(d => { return d.ToLower().EndsWith(".vhdx") || d.ToLower().EndsWith(".vhd"); });
            if (!baseDisk)
            {
                //缺少base备份
                LogManager.Instance.WriteInfo("CheckLocalData", "local backup data not found base disk file,converto to full backup.");
                return false;
            }

            return true;
        }


        /// <summary>
        /// 恢复虚拟机
        /// </summary>
        /// <param name="dic"></param>
        public Tuple<int, string> RestoreVirtualMachine(string hostIp, RestoreContext context)
        {
            HyperVManager hVmm = this.GetManager(hostIp);

            // Step 1% goes out before the host check, using the caller's id and name.
            OnBackupNotice(hostIp, context.VMId, context.VmName, "RestoreVM", "check host", 1, context.iTaskID);
            string strError = "";

            bool bOnline;
            lock (lockTask)
            {
                // Same rule as in BackupVmStart: the PowerShell connection test is skipped when
                // another task is already recorded for this host.
                bOnline = onlineTasks.Exists((t) =>
                {
                    return t.Item1 == hostIp;
                });
            }

            if (!bOnline)
            {
                try
                {
                    // False ends the restore with PSConnectToRemoteFailed. An exception is only
                    // logged to context.Logs, and the restore continues.
                    bool tOnline = hVmm.TestPSConnect(context.Logs);
                    if (!tOnline)
                    {
                        strError = string.Format("taskId:{0},restore failed, using PS can not connect to remote server:{1}", context.iTaskID, hostIp);
                        context.Logs.Add(strError);
                        LogManager.Instance.WriteError("RestoreVirtualMachine", strError);
                        return WelbelorEnum.GetErrorCode(ErrCodes.PSConnectToRemoteFailed, "[HM:ResVmV1] restore failed, using PS can not connect to remote server:" + hostIp);
                    }
                }
                catch (Exception e)
                {
                    context.Logs.Add("test wsman failed:" + e.Message);
                }
            }

            lock (lockTask)
            {
                onlineTasks.Add(new Tuple<string, int>(hostIp, context.iTaskID));
            }

            OnBackupNotice(hostIp, context.VMId, context.VmName, "RestoreVM", "正在获取虚拟机的信息", -2, context.iTaskID);

            // Looks up the target VM on the host. A non-zero Item1 returns its code with the
            // message.
            var mRes = hVmm.GetVmMachine(context.VmName, context.VMId);

            if (mRes.Item1 != 0)
                return new Tuple<int, string>(mRes.Item1, "[HM:ResVmV1] checkVM" + mRes.Item3);
            else
            {
                var vm = mRes.Item2;
                // When restoring over an existing VM (not an import) that the host reports, the VM
                // is stopped first unless its EnabledState equals the names Off or Disabled. Any
                // text returned by StopVm counts as failure and aborts with VmStopFailed.
                if (!context.IsImport && vm != null)
                {
                    if (vm.EnabledState != WelbelorEnum.EnableState.Off.ToString() && vm.EnabledState != WelbelorEnum.EnableState.Disabled.ToString())
                    {
                        string strCloseResult = hVmm.StopVm(context.VmName, context.VMId);
                        if (!string.IsNullOrEmpty(strCloseResult))
                        {
                            context.Logs.Add("close vm failed:" + strCloseResult);
                            return WelbelorEnum.GetErrorCode(ErrCodes.VmStopFailed, "[HM:ResVmV1] Close vm failed:" + strCloseResult);
                        }
                    }
                }
                else
                {
                    // For an import, or when the host doesn't report the VM, a bare record with
                    // the context's name and id is used, and no existing VM is stopped.
                    vm = new VmMachineInfo()
                    {
                        Name = context.VmName,
                        VmID = context.VMId
                    };
                }

                vm.TotalPercent = 2;
                OnBackupNotice(hostIp, context.VMId, context.VmName, "RestoreVM", "init restore", 2, context.iTaskID);

                // Forward slashes become the platform separator, for example "D:/vms/r1" becomes
                // "D:\vms\r1" on Windows.
                if (!string.IsNullOrEmpty(context.TargetFolderPath))
                    context.TargetFolderPath = context.TargetFolderPath.Replace('/', System.IO.Path.DirectorySeparatorChar);
                context.Logs.Add("init restore instance.");
                IVmRestorer restorer = null;
                try
                {
                    // An exception from creating the restorer or from ImportVM becomes
                    // RestoreFailed. The finally block releases the restorer and drops the task
                    // entry.
                    restorer = hVmm.GetRestorer(context);
                    vm.ObjCenter = new CenterInfo()
                    {
                        IPAddress = hostIp
                    };
                    return restorer.ImportVM(vm);
                }
                catch (Exception e)
                {
                    context.Logs.Add("Restore failed，Error:" + e.Message);
                    return WelbelorEnum.GetErrorCode(ErrCodes.RestoreFailed, "[HM:ResVmV1] init restorer or execute restore ex:" + e.Message);
                }
                finally
                {
                    vm = null;
                    if (restorer != null)
                    {
                        hVmm.DistroyRestorer(restorer);
                    }
                    RemoveTask(hostIp, context.iTaskID);
                    GC.Collect();
                }
            }
        }

        public Tuple<int, string> RestoreVirtualMachineV2(string hostIp, RestoreContext context)
        {
            // Follows RestoreVirtualMachine step for step. The differences are that the -2 notice
            // isn't sent, a lookup error returns Item3 without a prefix, and the messages are
            // tagged V2.
            HyperVManager hVmm = this.GetManager(hostIp);

            OnBackupNotice(hostIp, context.VMId, context.VmName, "RestoreVM", "check host", 1, context.iTaskID);
            string strError = "";

            bool bOnline;
            lock (lockTask)
            {
                bOnline = onlineTasks.Exists((t) =>
                {
                    return t.Item1 == hostIp;
                });
            }

            if (!bOnline)
            {
                try
                {
                    // False ends the restore with PSConnectToRemoteFailed. An exception is only
                    // logged to context.Logs, and the restore continues.
                    bool tOnline = hVmm.TestPSConnect(context.Logs);
                    if (!tOnline)
                    {
                        strError = string.Format("taskId:{0},restore failed, using PS can not connect to remote server:{1}", context.iTaskID, hostIp);
                        context.Logs.Add(strError);
                        LogManager.Instance.WriteError("RestoreVirtualMachine", strError);
                        return WelbelorEnum.GetErrorCode(ErrCodes.PSConnectToRemoteFailed, "[HM:ResVmV2] restore failed, using PS can not connect to remote server:" + hostIp);
                    }
                }
                catch (Exception e)
                {
                    context.Logs.Add("test wsman failed:" + e.Message);
                }
            }
            lock (lockTask)
            {
                onlineTasks.Add(new Tuple<string, int>(hostIp, context.iTaskID));
            }


            var mRes = hVmm.GetVmMachine(context.VmName, context.VMId);
            if (mRes.Item1 != 0)
                return new Tuple<int, string>(mRes.Item1, mRes.Item3);
            else
            {
                var vm = mRes.Item2;
                // As in version one, only a non-import restore over a VM that the host reports
                // stops that VM first. Imports use a bare record.
                if (!context.IsImport && vm != null)
                {
                    if (vm.EnabledState != WelbelorEnum.EnableState.Off.ToString() && vm.EnabledState != WelbelorEnum.EnableState.Disabled.ToString())
                    {
                        string strCloseResult = hVmm.StopVm(context.VmName, context.VMId);
                        if (!string.IsNullOrEmpty(strCloseResult))
                        {
                            context.Logs.Add("close vm failed:" + strCloseResult);
                            return WelbelorEnum.GetErrorCode(ErrCodes.VmStopFailed, "[HM:ResVmV2] Stop vm failed:" + strCloseResult);
                        }
                    }
                }
                else
                {
                    vm = new VmMachineInfo()
                    {
                        Name = context.VmName,
                        VmID = context.VMId
                    };
                }

                vm.TotalPercent = 2;
                OnBackupNotice(hostIp, context.VMId, context.VmName, "RestoreVM", "init restore", 2, context.iTaskID);

                if (!string.IsNullOrEmpty(context.TargetFolderPath))
                    context.TargetFolderPath = context.TargetFolderPath.Replace('/', System.IO.Path.DirectorySeparatorChar);
                context.Logs.Add("init restore instance.");
                IVmRestorer restorer = null;
                try
                {
                    // Exceptions from the restorer become RestoreFailed, and the finally block
                    // always releases the restorer and drops the task entry.
                    restorer = hVmm.GetRestorer(context);
                    vm.ObjCenter = new CenterInfo()
                    {
                        IPAddress = hostIp
                    };
                    return restorer.ImportVM(vm);
                }
                catch (Exception e)
                {
                    context.Logs.Add("Restore failed，Error:" + e.Message);
                    return WelbelorEnum.GetErrorCode(ErrCodes.RestoreFailed, "[HM:ResVmV2] init restorer or execute restore ex:" + e.Message);
                }
                finally
                {
                    vm = null;
                    if (restorer != null)
                    {
                        hVmm.DistroyRestorer(restorer);
                    }
                    RemoveTask(hostIp, context.iTaskID);
                    GC.Collect();
                }
            }
        }

        /// <summary>
        /// After a successful restore (V2): checks on the host that the restored VM is there (the new VM, or the
        /// original one restored over). Returns 0 and its id, or VmNotFoundInHypervisor.
        /// </summary>
        public Tuple<int, string> RecoveryVirtualMachineV2(string hostIp, RestoreContext context)
        {
            HyperVManager hVmm = this.GetManager(hostIp);
            // The id comes from NewVMID whenever it is set, but the name switches to NewVMName
            // only when GenerateNewId is true. With GenerateNewId false and NewVMID "abc", the
            // lookup uses the old name and id "abc".
            string vmId = string.IsNullOrEmpty(context.NewVMID) ? context.VMId : context.NewVMID;
            string vmName = context.GenerateNewId ? context.NewVMName : context.VmName;
            var mRes = hVmm.GetVmMachine(vmName, vmId, context.Logs);
            if (mRes.Item1 != 0 || mRes.Item2 == null)
            {
                context.Logs.Add("restored vm not found:" + vmName + "," + vmId + ":" + mRes.Item3);
                return WelbelorEnum.GetErrorCode(ErrCodes.VmNotFoundInHypervisor, "[HM:RecVmV2] restored vm not found:" + vmName);
            }
            context.Logs.Add("restored vm:" + mRes.Item2.Name + "," + mRes.Item2.VmID + "," + mRes.Item2.EnabledState);
            return new Tuple<int, string>(0, mRes.Item2.VmID);
        }

        private void StopVm(object state)
        {
            // Expects state to be an object array with the manager first and the RestoreContext
            // second.
            object[] stateObj = state as object[];
            HyperVManager hvmm = stateObj[0] as HyperVManager;
            RestoreContext context = stateObj[1] as RestoreContext;

            string strErr = hvmm.StopVm(context.VmName, context.VMId);
            // After stopping, a monitor registered for the task id is marked finished, with
            // StopVm's returned text stored as its ErrorMessage.
            if (dicStatusMonitors.ContainsKey(context.iTaskID))
            {
                dicStatusMonitors[context.iTaskID].IsFinish = 1;
                dicStatusMonitors[context.iTaskID].ErrorMessage = strErr;
            }
        }

        /// <summary>
        /// 删除虚拟机备份
        /// </summary>
        /// <param name="hostIp"></param>
        /// <param name="Context"></param>
        public void RemoveBackup(string hostIp, BackupContext Context)
        {
            // Deletes one backup folder, laid out as the exporter writes it: <path>\<backup time>
            // FULL for a full backup or INCR for an incremental one.
            HyperVManager hvmm = this.GetManager(hostIp);


            // Forward slashes in the stored backup path become the platform separator before the
            // folder name is joined on.
            string bpath = Context.BackupPath.Replace('/', System.IO.Path.DirectorySeparatorChar);

            string date = Context.BackupDate.ToString("yyyy-MM-dd HH-mm-ss");
            string subBackDir = "";

            // Only two combinations delete: a local manager with non-Share storage, or a remote
            // manager with Local storage. Any other combination returns without deleting.
            if ((hvmm.IsLocal && Context.StoreType != StoreType.Share) || (!hvmm.IsLocal && Context.StoreType == StoreType.Local))
            {
                //路径为：bpath +备份时间 FULL|INCR
                subBackDir = Path.Combine(bpath, Context.BackupTime + " " + (Context.IsFullbackup ? "FULL" : "INCR"));

                try
                {
                    // For BackupPath "E:/bak/vm1" and BackupTime "T1", a full backup removes
                    // "E:\bak\vm1\T1 FULL" and everything in it. Failures are logged, not thrown.
                    if (Directory.Exists(subBackDir))
                        Directory.Delete(subBackDir, true);
                }
                catch (Exception e)
                {
                    LogManager.Instance.WriteError("RemoveBackup", "remove backup failed, VMID:" + Context.VMId + ", Error:" + e.Message);
                }
            }

        }

        /// <summary>
        /// 即时恢复虚拟机
        /// </summary>
        /// <param name="hostIp"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public Tuple<int, string> RecoveryVirtualMachineInstant(string hostIp, FastRestoreContext context)
        {
            HyperVManager hyVmm = this.GetManager(hostIp);

            // No connection test and no VM lookup here. The task is recorded at once and removed
            // in the finally block.
            OnBackupNotice(hostIp, context.VMId, context.VmName, "InstantRec", "check host", 1, context.iTaskID);
            lock (lockTask)
            {
                onlineTasks.Add(new Tuple<string, int>(hostIp, context.iTaskID));
            }

            // The VM is described only by the context's name and id; the restorer built from the
            // FastRestoreContext does the work.
            var vm = new VmMachineInfo() { Name = context.VmName, VmID = context.VMId };
            vm.TotalPercent = 2;
            OnBackupNotice(hostIp, context.VMId, context.VmName, "InstantRec", "init restore", 2, context.iTaskID);
            if (!string.IsNullOrEmpty(context.TargetFolderPath))
                context.TargetFolderPath = context.TargetFolderPath.Replace('/', System.IO.Path.DirectorySeparatorChar);
            context.Logs.Add("init instant recovery instance.");

            IVmRestorer restorer = null;

            try
            {
                restorer = hyVmm.GetRestorer(context);
                vm.ObjCenter = new CenterInfo()
                {
                    IPAddress = hostIp
                };
               
                    return restorer.ImportVM(vm);
            }
            catch (Exception e)
            {
                // An exception from creating the restorer or from ImportVM becomes RestoreFailed,
                // and the finally block still releases the restorer.
                context.Logs.Add("Instant recovery failed，Error:" + e.Message);
                return WelbelorEnum.GetErrorCode(ErrCodes.RestoreFailed, "[HM:instant] init instant restorer or execute instant recovery ex:" + e.Message);
            }
            finally
            {
                vm = null;
                if (restorer != null)
                {
                    hyVmm.DistroyRestorer(restorer);
                }
                RemoveTask(hostIp, context.iTaskID);
                GC.Collect();
            }
        }

        /// <summary>
        /// 删除即时恢复虚拟机
        /// </summary>
        public delegate string RemoveIscsiHandler(string serverIP, string targetIQN,List<string> logs);
        /// <summary>
        /// Stops and removes an instant-recovery VM, then releases what backs its disks: an iSCSI
        /// target found through a session on the mount's disk number, or a mount file recorded in
        /// InstantCache. Returns 0 or DeleteVmFailed. Details go to deleteCtx.Logs, and any
        /// exception is caught into DeleteVmFailed.
        /// </summary>
        public int DeleteInstantVM(FastDeleteContext deleteCtx, RemoveIscsiHandler iscsiHandler)
        {
            string diskMntPath = "";
            try
            {
                var hyVmm = GetManager(deleteCtx.HostIP);

                // The context is passed to the manager before any command below runs.
                hyVmm.SetSope(deleteCtx);

                // The VM is picked by name, or by id when VMId is given. Both values pass through
                // EscapePSString, so quotes, backticks or $ in them can't end the quoted string.
                string cmd = "$vm=Get-VM -Name \"" + EscapePSString(deleteCtx.VmName) + "\"; Get-VMHardDiskDrive -VM $vm | Select-Object *";
                if (!string.IsNullOrEmpty(deleteCtx.VMId))
                    cmd = "$vm=Get-VM -Id \"" + EscapePSString(deleteCtx.VMId) + "\"; Get-VMHardDiskDrive -VM $vm | Select-Object *";

                var diskRes = PSHelper.ExecuteCommands<PSHardDiskDrive>(null, cmd);

                if (!diskRes.Succeeded)
                {
                    deleteCtx.Logs.Add("query vm disk info failed." + diskRes.ErrorMessage);
                    return (int)ErrCodes.DeleteVmFailed;
                }

                InstantCache insInfo = null;
                // Finds the cached instant-VM record whose id matches VMId, compared
                // case-insensitively. The first match wins, and insInfo stays null if there is
                // none.
                var ls = InstantCache.ListInstantVMs();
                if (ls != null)
                {
                    foreach (var i in ls)
                    {
                        if (i.VmID.ToLower() == deleteCtx.VMId.ToLower())
                        {
                            insInfo = i;
                            break;
                        }
                    }
                }

                /*判断虚拟机是否存在*/
                if (diskRes.Datas == null || diskRes.Datas.Count == 0)
                {
                    // With no disks listed, the VM is removed when Get-VM by id returns text that
                    // doesn't start with "Error:". A cached record is then cleaned by the private
                    // overload; without one, 0 is returned at once.
                    deleteCtx.Logs.Add("vm's disk list is null");
                    string testVmCmd = "Get-VM -Id \"" + EscapePSString(deleteCtx.VMId) + "\" | select Id";
                    string vmR = PSHelper.ExecuteCommand(null, testVmCmd);
                    if (!string.IsNullOrEmpty(vmR) && !vmR.StartsWith("Error:"))
                        PSHelper.ExecuteCommandWithProcess(null, "$vm=Get-Vm -ID \"" + EscapePSString(deleteCtx.VMId) + "\";Remove-Vm -VM $vm -Force");
                    if (insInfo != null)
                    {
                        return DeleteInstantVM(deleteCtx, iscsiHandler, insInfo);
                    }
                    return 0;
                }

                //获取第一块磁盘mnt目录，注意：第一块磁盘为base差异磁盘
                diskMntPath = diskRes.Datas[0].Path;

                //判断虚拟机启动是否是通过本地磁盘文件
                if (insInfo != null)
                    diskMntPath = ConvertPath(diskMntPath, insInfo.MountPoint);
                     
                // Goes up two levels and makes sure the path ends in "mnt". "M:\i\mnt\Virtual Hard
                // Disks\a.vhdx" becomes "M:\i\mnt" and stays as it is, while "M:\i\data\x\a.vhdx"
                // becomes "M:\i\data" and then "M:\i\data\mnt".
                diskMntPath = diskMntPath.Substring(0, diskMntPath.LastIndexOf(Sep));
                diskMntPath = diskMntPath.Substring(0, diskMntPath.LastIndexOf(Sep));
                if (!diskMntPath.EndsWith(Sep + "mnt"))
                    diskMntPath += Sep + "mnt";
                // The mount folder must exist, or the deletion stops before the VM is touched.
                if (!System.IO.Directory.Exists(diskMntPath))
                {
                    deleteCtx.Logs.Add("delete vm failed,cannot find mount point path." + diskMntPath);
                    return (int)ErrCodes.DeleteVmFailed;
                }

                #region 获取vm的信息
                //基于ID查询虚拟机信息

                string tmpCmd = "Get-VM -VMName \"" + EscapePSString(deleteCtx.VmName) + "\"";
                if (!string.IsNullOrEmpty(deleteCtx.VMId))
                    tmpCmd = "Get-VM -Id \"" + EscapePSString(deleteCtx.VMId) + "\"";

                // The queried VM supplies the VMId used by the stop and remove commands. A null
                // result stops the deletion.
                var vmRes = WELBELOR.HyperV.API.PSHelper.ExecuteCommand<PSVmInfo>(null, tmpCmd);
                if (vmRes == null)
                {
                    deleteCtx.Logs.Add("vm does not exist.");
                    return (int)ErrCodes.DeleteVmFailed;
                }
                #endregion

                //基于挂载磁盘查询磁盘号
                string mpCmd = "Get-Partition | select-object DiskNumber,PartitionNumber,AccessPaths";
                // Lists every partition with its disk number and access paths, to find which disk
                // is mounted at the mount folder.
                var partRes = PSHelper.ExecuteCommands<PSDiskPartInfo>(null, mpCmd);
                if (!partRes.Succeeded)
                {
                    deleteCtx.Logs.Add("query mount disk file:" + partRes);
                    return (int)ErrCodes.DeleteVmFailed;
                }
                if (partRes.Datas.Count == 0)
                {
                    deleteCtx.Logs.Add("Cannot found mount disk file,cnt 0");
                    return (int)ErrCodes.DeleteVmFailed;
                }

                int rmDiskNUmber = -1;
                int convertDisk = -1;
                deleteCtx.Logs.Add("diskmntPath:" + diskMntPath);
                foreach (var pi in partRes.Datas)
                {
                    if (pi.AccessPaths == null || pi.AccessPaths.Length == 0)
                    {
                        deleteCtx.Logs.Add("accPa:0");
                    }
                    else
                    {
                        deleteCtx.Logs.Add("accPa:" + string.Join(",", pi.AccessPaths));
                        // Compares against the mount path plus a trailing backslash, first exactly
                        // and then case-insensitively. The first matching partition sets both disk
                        // numbers.
                        if (pi.AccessPaths.Contains(diskMntPath + "\\")
                            || pi.AccessPaths.Select((ap) => ap.ToLower()).Contains(diskMntPath.ToLower() + "\\"))
                        {
                            rmDiskNUmber = pi.DiskNumber;
                            convertDisk = pi.DiskNumber;
                            break;
                        }
                    }
                }
                // No match leaves both numbers at -1. Deletion goes on, but the disk-based steps
                // below are skipped or fail on that value.
                if (rmDiskNUmber == -1)
                {
                    deleteCtx.Logs.Add("Cannot found mapping mount disk file,cnt 0");
                }

                deleteCtx.Logs.Add("rm dn:" + rmDiskNUmber);
                /*查磁盘路径*/
                string vhdFile = "";

                // A session for this disk number ("Error:..." when it has none) means the mount is an iSCSI disk (type 1);
                // otherwise a cached local mount file is used (type 2); with neither, nothing can
                // be released.
                var iscsiIQN = PSHelper.GetIscsiSessionByDiskNumber(null,convertDisk, "");
                deleteCtx.Logs.Add("IQN iSCSI"+ iscsiIQN);
                int iscsiSrcType = -1;
                // A non-empty session answer not starting with "Error:" marks type 1. The disk's
                // Location text is read and logged only.
                if (!string.IsNullOrEmpty(iscsiIQN) && !iscsiIQN.StartsWith("Error:"))
                {
                    //可能存在ISCSI，也可能不存在
                    vhdFile = string.Format(" get-disk -Number {0} | select-object Location", convertDisk);
                    vhdFile = PSHelper.ExecuteCommand(null, vhdFile);
                    deleteCtx.Logs.Add("ISCSI_VHD:" + vhdFile);
                    iscsiSrcType = 1;
                }
                else if (insInfo!= null)
                {
                    // With no iSCSI session, the cached mount file is the source (type 2). Without
                    // a cache record either, there is nothing to release and the call fails.
                    vhdFile = insInfo.MountFile;
                    iscsiSrcType = 2;
                }
                else
                {
                    deleteCtx.Logs.Add("Cannot found mapping iscsi file,get by diskpartnum:" + convertDisk);

                    return (int)ErrCodes.DeleteVmFailed;
                }


                //停虚拟机
                var stopCmd = string.Format("$vm=Get-VM -Id \"{0}\";Stop-VM -vm $vm -Force", vmRes.Data.VMId);
                // Any text returned by Stop-VM counts as failure and ends the call before anything
                // is removed.
                var stopCmdRes = PSHelper.ExecuteCommand(null, stopCmd);
                if (!string.IsNullOrEmpty(stopCmdRes))
                {
                    deleteCtx.Logs.Add("delete vm failed:shut down wm err:" + stopCmdRes);
                    return (int)ErrCodes.DeleteVmFailed;
                }

                //移除虚拟机
                if (iscsiSrcType == 2)
                {
                    // Type 2: the matched disk is taken offline when one was found, and the VM is
                    // removed before its mount file is unmounted.
                    if (rmDiskNUmber != -1)
                    {
                        var offlineCmd = PSHelper.ExecuteCommandWithProcess(null, string.Format("Set-Disk -Number {0} -IsOffline $True",rmDiskNUmber));
                    }

                    var rmCmd = string.Format("$vm=Get-VM -Id \"{0}\";Remove-VM -vm $vm -Force", vmRes.Data.VMId);
                    var rmCmdRes = PSHelper.ExecuteCommand(null, rmCmd);
                    if (!string.IsNullOrEmpty(rmCmdRes))
                    {
                        deleteCtx.Logs.Add("delete vm failed:" + rmCmdRes);
                        return (int)ErrCodes.DeleteVmFailed;
                    }

                    //卸载VHD
                    int unrechVHD = -1;
                    // Keeps the text after the first "=" and strips "}" and quotes, so
                    // "@{Location=C:\m\a.vhdx}" becomes "C:\m\a.vhdx". A plain path has no "=", so
                    // IndexOf gives -1, Substring(0) keeps it whole, and only quotes and braces
                    // are removed.
                    vhdFile = vhdFile.Substring(vhdFile.IndexOf("=")+1);
                    vhdFile = vhdFile.Replace("}","").Replace("\"","");
                    // After the unmount, the file is deleted whenever it still exists.
                    bool unSuccessful = VMCommon.VHDHelper.Unmount(vhdFile, ref unrechVHD);

                    //查询存在的虚拟文件，尝试删除之
                    if (File.Exists(vhdFile))
                        File.Delete(vhdFile);

                    if (insInfo != null)//代表你是从cache里取出insInfo的
                    {
                        // The cached record is dropped by VM id. A failure is logged and doesn't
                        // change the result.
                        string CacheRestRes = InstantCache.RemoveCacheByVMId(insInfo.VmID);
                        if (!string.IsNullOrEmpty(CacheRestRes))
                            deleteCtx.Logs.Add("remove instant vm:" + insInfo.VmID + " failed from cache."+ CacheRestRes);
                    }

                    // Deletes the folder one level above mnt, for example "M:\i\mnt" gives "M:\i",
                    // recursively. A failure is only logged, since the VM is already gone.
                    diskMntPath = diskMntPath.Substring(0, diskMntPath.LastIndexOf(Sep));
                    try
                    {
                        if (System.IO.Directory.Exists(diskMntPath))
                            System.IO.Directory.Delete(diskMntPath, true);
                    }
                    catch (Exception ex)
                    {
                        deleteCtx.Logs.Add("Remove vm success,but delete dir ex:" + diskMntPath + ", " + ex.Message);
                    }


                    return 0;
                }
                else
                {
                    //基于磁盘编号获取IQN
                    string iqn = "";
                    // Type 1 with a matched disk: the IQN is read again from the disk number, the
                    // disk is unmounted from the mnt folder and then taken offline. An unmount
                    // failure is only logged.
                    if (convertDisk > 0)
                    {
                        iqn = PSHelper.GetIscsiSessionByDiskNumber(null,convertDisk, "");
                        if (string.IsNullOrEmpty(iqn)||iqn.StartsWith("Error:"))
                        {
                            deleteCtx.Logs.Add("Cannot found target name by disknum:" + convertDisk);
                            return (int)ErrCodes.DeleteVmFailed;
                        }

                        //卸载mnt下面的磁盘
                        var umCmdRes = hyVmm.UMountDiskFromDirectory(convertDisk, 2, diskMntPath);
                        if (!string.IsNullOrEmpty(umCmdRes))
                        {
                            deleteCtx.Logs.Add("remove mnt dir failed:" + umCmdRes);
                        }
                        var offRes = PSHelper.ExecuteCommandWithProcess(null, string.Format("Set-Disk -Number {0} -IsOffline $true",convertDisk));
                    }
                    else
                    {
                        // Without a positive disk number, the cached record's TargetIQN is used
                        // instead.
                        iqn = insInfo.TargetIQN;
                    }

                    //断开iscsi
                    if (!string.IsNullOrEmpty(iqn))
                    {
                        // The iSCSI cache entry for this server and IQN is dropped before the
                        // target is disconnected. A failed disconnect is only logged.
                        if (insInfo != null)
                            IscsiCache.RemoveCache(insInfo.ServerIP, 3261, iqn);
                        var disReveRes = hyVmm.DisconnectToIscsiTarget(iqn);

                        if (!string.IsNullOrEmpty(disReveRes))
                            deleteCtx.Logs.Add("disconn target:" + iqn + " failed." + disReveRes);
                    }

                    //移除虚拟机
                    var rmCmd = string.Format("$vm=Get-VM -Id \"{0}\";Remove-VM -vm $vm -Force", vmRes.Data.VMId);
                    // The VM is removed only after the iSCSI steps. A removal failure returns
                    // DeleteVmFailed, and the cache records and folders below are left in place.
                    var rmCmdRes = WELBELOR.HyperV.API.PSHelper.ExecuteCommand(null, rmCmd);
                    if (!string.IsNullOrEmpty(rmCmdRes))
                    {
                        deleteCtx.Logs.Add("delete vm failed:" + rmCmdRes);
                        return (int)ErrCodes.DeleteVmFailed;
                    }

                    //清除记录
                    if (!string.IsNullOrEmpty(iqn))
                    {
                        // Cached records are cleared by IQN when one is known, otherwise by VM id.
                        string restRes = InstantCache.RemoveCache(iqn);
                        if (!string.IsNullOrEmpty(restRes))
                            deleteCtx.Logs.Add("remove target:" + iqn + " failed from cache." + restRes);
                    }
                    else if(insInfo != null)
                    {
                        string restRes = InstantCache.RemoveCacheByVMId(insInfo.VmID);
                        if (!string.IsNullOrEmpty(restRes))
                            deleteCtx.Logs.Add("remove vmid:" + insInfo.VmID + " failed from cache." + restRes);
                    }
                    // As in type 2, the folder above mnt is deleted. A failure is logged and the
                    // call still returns 0.
                    diskMntPath = diskMntPath.Substring(0, diskMntPath.LastIndexOf(Sep));
                    try
                    {
                        if (System.IO.Directory.Exists(diskMntPath))
                            System.IO.Directory.Delete(diskMntPath, true);
                    }
                    catch (Exception ex)
                    {
                        deleteCtx.Logs.Add("Remove vm success,but delete dir ex:" + diskMntPath +", "+ ex.Message);
                    }

                    deleteCtx.Logs.Add("IQN:" + iqn);
                    
                    // The handler gets the cached server IP, or "" without a record, together with
                    // the IQN and the log list, after every local cleanup step.
                    if (iscsiHandler != null)
                    {
                        string sIp = insInfo == null ? "" : (insInfo == null? "" : insInfo.ServerIP);
                        iscsiHandler(sIp, iqn, deleteCtx.Logs);
                    }
                    return 0;
                }

            }
            catch (Exception ex)
            {
                deleteCtx.Logs.Add("Delete instant VM failed:" + ex.Message);
                return (int)ErrCodes.DeleteVmFailed;
            }
        }

        /// <summary>
        /// Reached only when the VM has no disks left and a cache record exists. A record with a
        /// MountFile means a locally mounted file; otherwise the record's iSCSI target is released.
        /// </summary>
        private int DeleteInstantVM(FastDeleteContext deleteCtx, RemoveIscsiHandler iscsiHandler, InstantCache insInfo)
        {
            //手动ISCSI
            if (!string.IsNullOrEmpty(insInfo.MountFile))
            {
                // The mount file is unmounted and then deleted if it still exists.
                if(System.IO.File.Exists(insInfo.MountFile))
                {
                    int unrechVHD = -1;
                    bool unSuccessful = VMCommon.VHDHelper.Unmount(insInfo.MountFile, ref unrechVHD);

                    if (System.IO.File.Exists(insInfo.MountFile))
                        System.IO.File.Delete(insInfo.MountFile);

                }

                if (insInfo != null)//代表你是从cache里取出insInfo的
                {
                    string CacheRestRes = InstantCache.RemoveCacheByVMId(insInfo.VmID);
                    if (!string.IsNullOrEmpty(CacheRestRes))
                        deleteCtx.Logs.Add("remove instant vm:" + insInfo.VmID + " failed from cache."+ CacheRestRes);
                }

                // Deletes the folder holding the mount file, one level higher when that folder is
                // named "storage": "D:\i\storage\a.vhdx" gives "D:\i\storage" and then "D:\i".
                var partDir = insInfo.MountFile.Substring(0, insInfo.MountFile.LastIndexOf(Sep));
                if (partDir.EndsWith(Sep + "storage"))
                    partDir = partDir.Substring(0, partDir.LastIndexOf(Sep));


                try
                {
                    if (System.IO.Directory.Exists(partDir))
                        System.IO.Directory.Delete(partDir, true);
                }
                catch (Exception ex)
                {
                    deleteCtx.Logs.Add("Remove vm success,but delete dir ex:" + partDir + ", " + ex.Message);
                }

                return 0;
            }


            var hyVmm = GetManager(deleteCtx.HostIP);

            //第三方软件ISCSI
            //断掉之，清掉缓存
            var disReveRes = hyVmm.DisconnectToIscsiTarget(insInfo.TargetIQN);

            if (!string.IsNullOrEmpty(disReveRes))
                deleteCtx.Logs.Add("disconn target:" + insInfo.TargetIQN + " failed." + disReveRes);

            string restRes = InstantCache.RemoveCache(insInfo.TargetIQN);
            if (!string.IsNullOrEmpty(restRes))
                deleteCtx.Logs.Add("remove target:" + insInfo.TargetIQN + " failed from cache." + restRes);

            // Takes everything before the last separator of MountPoint, so "M:\i\mnt" gives
            // "M:\i".
            var dRoot = insInfo.MountPoint.Substring(0, insInfo.MountPoint.LastIndexOf(Sep));
            try
            {
                if (System.IO.Directory.Exists(dRoot))
                    System.IO.Directory.Delete(dRoot, true);
            }
            catch (Exception ex)
            {
                deleteCtx.Logs.Add("Remove vm success,but delete dir ex:" + dRoot + ", " + ex.Message);
            }

            WELBELOR.HyperV.Common.IscsiCache.RemoveCache(insInfo.ServerIP, 3261, insInfo.TargetIQN);

            deleteCtx.Logs.Add("IQN:" + insInfo.TargetIQN);
            
            // The handler gets the record's server IP, the target IQN and the log list, after the
            // local cleanup.
            if (iscsiHandler != null)
            {
                string sIp = insInfo == null ? "" : (insInfo == null ? "" : insInfo.ServerIP);
                iscsiHandler(sIp, insInfo.TargetIQN, deleteCtx.Logs);
            }

            return 0;
        }

        /// <summary>
        /// 转义PowerShell双引号字符串中的特殊字符
        /// </summary>
        private static string EscapePSString(string value)
        {
            // Null and empty values come back unchanged.
            if (string.IsNullOrEmpty(value))
                return value;

            // The backtick, PowerShell's escape character, is doubled first so the escapes added
            // after it aren't doubled again. For example a"b$c becomes a`"b`$c. PowerShell also
            // treats the typographic double quotes as quote marks, so they are escaped too.
            return value.Replace("`", "``").Replace("$", "`$").Replace("\"", "`\"")
                .Replace("\u201C", "`\u201C").Replace("\u201D", "`\u201D").Replace("\u201E", "`\u201E");
        }

        string ConvertPath(string path, string MountPoint)
        {
            if (string.IsNullOrEmpty(MountPoint))
                return path;

            // mntPath is the parent of MountPoint; for "M:\i\mnt" it is "M:\i".
            var mntPath = MountPoint.Substring(0, MountPoint.LastIndexOf(Sep));

            // A path already under MountPoint or its parent (case-insensitive) is kept. Otherwise
            // the same file name is looked for under "<parent>\Virtual Hard Disks", then
            // "<MountPoint>\Virtual Hard Disks". The first file that exists wins, and if neither
            // exists the original path is returned.
            if (!path.ToLower().StartsWith(mntPath.ToLower() + Sep) && !path.ToLower().StartsWith(MountPoint.ToLower() + Sep))
            {
                //检查替换后的地址是否存在
                string fileName = path.Substring(path.LastIndexOf(Sep) + 1);
                string pa1 = mntPath + Sep + "Virtual Hard Disks" + Sep + fileName;
                string pa2 = MountPoint + Sep + "Virtual Hard Disks" + Sep + fileName;

                if (System.IO.File.Exists(pa1))
                    path = pa1;
                else if (System.IO.File.Exists(pa2))
                    path = pa2;
            }

            return path;
        }

        /// <summary>
        /// 迁移虚拟机
        /// </summary>
        /// <param name="hostIp"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public Tuple<int, string> MigrateVirtualMachine(string hostIp, MigrateContext context)
        {
            var desHv = GetManager(context.DesHostIP);
            // The source manager comes from SrcHostIP, or from the "localhost" entry when that
            // host isn't known. The destination manager is looked up without such a fallback.
            var srchv = GetManager(context.SrcHostIP);
            if (srchv == null)
                srchv = GetManager("localhost");

            OnBackupNotice(hostIp, context.VMId, context.VmName, "MigrateVM", "check host", 1, context.iTaskID);

            #region 检查和添加备份任务
            lock (lockTask)
            {
                // The task is recorded under hostIp, not under the source or destination address.
                // The finally block removes it by task id.
                onlineTasks.Add(new Tuple<string, int>(hostIp, context.iTaskID));
            }
            #endregion

            //获取虚拟机信息
            var mRes = srchv.GetVmMachine(context.SrcVmName, context.SrcVmId);
            if (mRes.Item1 != 0)
                return new Tuple<int, string>(mRes.Item1, "[HMmigrate] check vm:" + mRes.Item3);
            else if (mRes.Item2 == null)
                return WelbelorEnum.GetErrorCode(ErrCodes.VmNotFoundInHypervisor, "[HM:migrate] vm does not exist.vmId:" + context.SrcVmId);

            var vm = mRes.Item2;
            vm.TotalPercent = 2;
            OnBackupNotice(hostIp, context.VMId, context.VmName, "MigrateVM", "initialize", 2, context.iTaskID);
            if (!string.IsNullOrEmpty(context.TargetFolderPath))
                context.TargetFolderPath = context.TargetFolderPath.Replace('/', System.IO.Path.DirectorySeparatorChar);
            context.Logs.Add("init operator instance.");
            IVmRestorer oper = null;

            try
            {
                oper = srchv.GetRestorer(context);

                // The destination manager gets the migrate context before the source restorer is
                // handed the destination and starts the move.
                desHv.SetContext(context);

                vm.ObjCenter = new CenterInfo()
                {
                    IPAddress = hostIp
                };
                return oper.Migrate(vm, desHv);
            }
            catch (Exception e)
            {
                context.Logs.Add("Restore failed，Error:" + e.Message);
                return WelbelorEnum.GetErrorCode(ErrCodes.RestoreFailed, "[HM:migrate] execute migrate ex:" + e.Message);
            }
            finally
            {
                vm = null;
                if (oper != null)
                {
                    // The restorer came from the source manager, so it is returned to that
                    // manager.
                    srchv.DistroyRestorer(oper);
                }
                RemoveTask(hostIp, context.iTaskID);
                GC.Collect();
            }
        }



    }
}
