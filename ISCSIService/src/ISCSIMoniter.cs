/*
 * Serves mounted virtual disk images as iSCSI targets and keeps a persisted record for each target
 * so that it can be restored or torn down later. StartISCSIServer loads the stored records and
 * passes them through InitHistory, which unloads non-instant images and remounts instant ones. It
 * then starts the server, loads a target per restored disk, and starts a two-second timer that
 * repeats the restore pass for records whose device has gone missing. AddTarget mounts an image
 * through MountDisk and MoutAndGetPhysicalDisk, registers it under a generated IQN and saves a
 * record; RemoveTarget detaches sessions, unmounts and deletes files according to a flag. All
 * state is static; UninstallIQN keeps the timer from reloading targets that are being removed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net;
using System.ServiceProcess;
using System.Threading;
using CSharpRPC;
using DiskAccessLibrary;
using DiskAccessLibrary.Win32;
using ISCSI.Server;
using Newtonsoft.Json;
using Utilities;
using WELBELOR.HyperV.Common;
using AddTargetRequest = WELBELOR.HyperV.Common.AddTargetReq;
using PSHelper = WELBELOR.HyperV.API.PSHelper;

namespace ISCSIService
{
    internal class ISCSIMoniter
    {
        /// <summary>
        /// The single server instance that every static method adds targets to, removes them from,
        /// or stops.
        /// </summary>
        private static ISCSIServer m_server = new ISCSIServer();
        /// <summary>
        /// Targets currently added to the server. LoadTarget appends to it only after the server
        /// accepts a target, and RemoveTarget looks targets up here by name before removing them.
        /// </summary>
        private static List<ISCSITarget> m_targets = new List<ISCSITarget>();
        /// <summary>
        /// Tracks sessions per target name, fed by the authorization and session-termination
        /// handlers.
        /// </summary>
        private static UsageCounter m_usageCounter = new UsageCounter();
        /// <summary>
        /// Set only after a successful start, so a call that fails with a socket error can be
        /// retried, and Stop only stops a server that was started.
        /// </summary>
        private static bool m_started = false;
        /// <summary>
        /// Prefix of every IQN that AddTarget generates; the part after the colon is built as
        /// amt-&lt;yyyyMMddHHmmss&gt;-&lt;taskId&gt;.
        /// </summary>
        public const string DefaultTargetIQN = "iqn.1991-05.com.microsoft";
        public static int m_targetNumber = 1;
        /// <summary>
        /// In-memory copy of the stored target records. It is filled by StartISCSIServer and
        /// appended by AddTarget, replaced by RemoveTarget, and used as a lock object elsewhere.
        /// AddTarget, RemoveTarget and ListTarget expect StartISCSIServer to have set it.
        /// </summary>
        private static List<TargetDB> dbs = null;
        /// <summary>
        /// Created in StartISCSIServer with a 2000 ms interval. Its handler stops it while a pass
        /// runs so that passes cannot overlap.
        /// </summary>
        private static System.Timers.Timer monitorTimer = null;
        /// <summary>
        /// IQNs that RemoveTarget is tearing down. InitHistory skips them so the timer cannot load
        /// a target again halfway through its removal. Every access locks on the list itself.
        /// </summary>
        private static List<string> UninstallIQN = new List<string>();
        /// <summary>
        /// Serializes the mount call and the PowerShell disk queries that follow it in
        /// MoutAndGetPhysicalDisk.
        /// </summary>
        private static object lockMnt = new object();

        /// <summary>
        /// Returns an empty string on success or when the server is already running, and an error
        /// message when the listener cannot bind. Stored disks are restored before the server
        /// starts, and the targets are loaded after it starts: one second after the start and 100
        /// ms apart from each other.
        /// </summary>
        public static String StartISCSIServer(int port = 3261)
        {
            if (!m_started)
            {
                IPAddress ipAddress = IPAddress.Any;
                IOExceptionHelper.IOErrorEvent += IOExceptionHelper_IOErrorEvent;
                // Loads the stored records into the shared list. InitHistory receives that same
                // list, so records it unloads are removed from dbs itself.
                dbs = TargetDB.ListTargets(true);
                // 初始化盘符
                Dictionary<string, PhysicalDisk> hiss = InitHistory(dbs);

                IPEndPoint serverEP = new IPEndPoint(ipAddress, port);
                try
                {
                    Program.OpenLogFile(GetLogFile());
                    Program.OnLogEntry("init", "port:" + port.ToString());
                    m_server.Start(serverEP);
                    System.Threading.Tasks.Task.Delay(1000).Wait();
                    foreach (string iqn in hiss.Keys)
                    {
                        LoadTarget(iqn, hiss[iqn]);
                        System.Threading.Tasks.Task.Delay(100).Wait();
                    }
                    // Only set up after the initial targets are loaded. Each tick reruns
                    // InitHistory in reload mode.
                    monitorTimer = new System.Timers.Timer(2000);
                    monitorTimer.Elapsed += MonitorTimer_Elapsed;
                    monitorTimer.Start();
                }
                catch (System.Net.Sockets.SocketException ex)
                {
                    // m_started stays false and no timer is created, so a later call attempts a
                    // full start again.
                    return "Cannot start server, " + ex.Message;
                }
                m_started = true;
            }
            return "";
        }

        /// <summary>
        /// Logs the exception message when the sender is an exception, and the sender's ToString
        /// otherwise. Both catch blocks keep a logging failure from escaping the event, including a
        /// null sender.
        /// </summary>
        private static void IOExceptionHelper_IOErrorEvent(object sender, EventArgs e)
        {
            try
            {
                var se = sender as System.Exception;
                string msg = se == null ? sender.ToString() : se.Message;
                Program.OnLogEntry("IOError", msg);
            }
            catch (System.Exception ex)
            {
                try
                {
                    Program.OnLogEntry("IOError:Ex", ex.Message);
                }
                catch { }
            }
        }

        /// <summary>
        /// Runs InitHistory in reload mode, which returns only records whose device has disappeared
        /// and could be remounted or found again. Their targets are loaded 100 ms apart, and then
        /// the timer restarts.
        /// </summary>
        private static void MonitorTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            monitorTimer.Stop();
            Dictionary<string, PhysicalDisk> hiss = InitHistory(TargetDB.ListTargets(false), true);
            foreach (string iqn in hiss.Keys)
            {
                LoadTarget(iqn, hiss[iqn]);
                System.Threading.Tasks.Task.Delay(100).Wait();
            }
            monitorTimer.Start();
        }

        /// <summary>
        /// Returns a map from IQN to an offline PhysicalDisk ready to be loaded as a target. A
        /// record is included when its device is still mounted (startup only), when a disk whose
        /// Location matches the image is found, or when the image file exists and mounts again.
        /// hasRemoved marks that records changed and must be saved. For example, in reload mode a
        /// record whose device is still mounted is skipped. A record whose device vanished but
        /// whose image is reported by get-disk gets the new device path and is returned.
        /// </summary>
        private static Dictionary<string, PhysicalDisk> InitHistory(List<TargetDB> dbs, bool reload = false)
        {
            bool hasRemoved = false;
            List<TargetDB> needRM = new List<TargetDB>();
            Dictionary<string, PhysicalDisk> hiss = new Dictionary<string, PhysicalDisk>();
            try
            {
                foreach (var db in dbs)
                {
                    // At startup, non-instant records are torn down instead of restored. Only
                    // records whose unload succeeded are queued for deletion; the others stay
                    // stored.
                    if (!db.IsInstant && !reload)
                    {
                        if (UnloadDisk(db))
                        {
                            hasRemoved = true;
                            needRM.Add(db);
                        }
                        continue;
                    }
                    bool mount = PhysicalDiskHelper.CheckMount(db.DevicePath);
                    if (!mount)
                    {
                        Program.OnLogEntry("init", "check mount not exist:"+db.DevicePath);
                        // 检查路径下是否已经有映像的设备
                        string checkDev = CheckDevice(db.Path);
                        if (!string.IsNullOrEmpty(checkDev))
                        {
                            Program.OnLogEntry("init", "check mount:" + db.DevicePath + ",new devicePath:"+checkDev);
                            mount = true;
                            db.DevicePath = checkDev;
                            hasRemoved = true;
                        }
                    }
                    else
                    {
                        // In reload mode a mounted device is already being served, so the record
                        // needs no work.
                        if (reload) continue;
                    }
                    lock (UninstallIQN)
                    {
                        // A target that RemoveTarget is removing must not be re-added by this
                        // pass.
                        if (UninstallIQN.Contains(db.TargetIQN)) continue;
                    }
                    if (mount)
                    {
                        // The disk is opened by the stored DiskNumber, even when the device path
                        // was just replaced from CheckDevice.
                        PhysicalDisk pd = new PhysicalDisk(db.DiskNumber);
                        Program.OnLogEntry("init", string.Format("check mount:{0},dn:{1}", db.DevicePath, db.DiskNumber));
                        // The disk is taken offline, as MountDisk does, before the iSCSI server
                        // serves it. A duplicate IQN makes Add throw, and the outer catch then
                        // ends the pass.
                        pd.SetOnlineStatus(false);
                        hiss.Add(db.TargetIQN, pd);
                        continue;
                    }
                    // 还原盘符
                    // C运行环境有可能担载这个映像，这里需要判断vhd文件是否已经被担载
                    if (File.Exists(db.Path))
                    {
                        Program.OnLogEntry("init", "mnt dk:" + db.Path);
                        var args = new System.Collections.ArrayList();
                        // taskID 0 skips the GUID reset in MoutAndGetPhysicalDisk, and GetInput
                        // supplies any share credentials. On success args holds status, disk,
                        // mount path and physical drive path, in that order.
                        string mb = MountDisk(db.Path, true, 0, args, db.GetInput());
                        if (string.IsNullOrEmpty(mb))
                        {
                            hasRemoved = true;

                            var pd = args[1] as DiskAccessLibrary.Win32.PhysicalDisk;
                            // The device path and disk number can change between mounts, so both
                            // are refreshed and the record is flagged for saving.
                            db.DevicePath = (string)args[3];
                            db.DiskNumber = pd.PhysicalDiskIndex;
                            hiss.Add(db.TargetIQN, pd);
                        }
                        else
                        {
                            // A failed mount is only logged; the record stays stored for the next
                            // pass.
                            Program.OnLogEntry(null, new LogEntry(DateTime.Now, Severity.Error, "startSCSiServer", mb));
                        }
                        continue;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the loop early. The disks collected so far are still
                // returned, and changed records are still saved.
                Program.OnLogEntry("initHis", "unknown ex:" + ex.Message);
            }
            if (hasRemoved == true)
            {
                foreach (var rm in needRM)
                {
                    dbs.Remove(rm);
                }
                // Drops the records that UnloadDisk removed and persists the list, including
                // device paths and disk numbers updated above.
                TargetDB.SaveTarget(dbs);
            }
            return hiss;
        }

        /// <summary>
        /// Returns false and leaves the files in place when the unmount fails. Otherwise it deletes
        /// the image and then cleans up around it. An image under the Windows Temp backup folder
        /// has its parent folder deleted. Any other image has subfolders of a sibling "lnk" folder
        /// deleted when their names start with the image's first two characters. For example, an
        /// image at D:\img\ab123.vhdx leads to deletion of D:\img\lnk\ab*.
        /// </summary>
        private static bool UnloadDisk(TargetDB rm)
        {
            int errCode = 0;
            if (!VMCommon.VHDHelper.Unmount(rm.Path, ref errCode))
            {
                return false;
            }
            if (File.Exists(rm.Path))
            {
                File.Delete(rm.Path);
            }
            //Also remove out other files.
            var tpBKFile = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\Temp\\DORTAVIK Cyber Backup\\bak\\";
            if (rm.Path.StartsWith(tpBKFile))
            {
                var tempPath = rm.Path.Substring(0, rm.Path.LastIndexOf("\\"));
                if (Directory.Exists(tempPath))
                {
                    Directory.Delete(tempPath);
                }
            }
            else
            {
                string fileName = rm.Path.Substring(rm.Path.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                string path = rm.Path.Substring(0, rm.Path.LastIndexOf(Path.DirectorySeparatorChar));

                path = Path.Combine(path, "lnk");

                if (!Directory.Exists(path))
                    return true;

                // Directory.Delete without recursion removes only empty folders or directory
                // links, and failures here are ignored so that the remaining entries are still
                // tried.
                foreach (var s in Directory.GetDirectories(path, fileName.Substring(0, 2) + "*"))
                {
                    try
                    {
                        Directory.Delete(s);
                    }
                    catch { }
                }
            }
            return true;
        }

        /// <summary>
        /// Asks PowerShell for disks whose Location equals the image path and returns the Path of
        /// the first match, or an empty string. Single quotes are doubled to stay inside the quoted
        /// literal; for example, C:\a'b.vhdx is sent as 'C:\a''b.vhdx'. A null path becomes an
        /// empty string.
        /// </summary>
        private static string CheckDevice(string path)
        {
            var pret = PSHelper.ExecuteCommands<PSDiskInfo>(null, "get-disk | where-object Location -eq '" + (path ?? "").Replace("'", "''") + "'");
            if (pret.Succeeded && pret.Datas.Count > 0)
            {
                return pret.Datas[0].Path;
            }
            return "";
        }

        /// <summary>
        /// Get the log file path when the program starts.
        /// It will create the log directory if not exist.
        /// </summary>
        /// <returns></returns>
        static string GetLogFile()
        {
            string directory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            // One file per day named yyyy-MM-dd.txt. The name is computed only when
            // StartISCSIServer opens the log.
            string fileName = directory + "\\" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";

            return fileName;
        }

        private static void M_server_OnLogEntry(object sender, LogEntry e)
        {
            // Forwards server log entries unchanged to the program-wide logger.
            Program.OnLogEntry(sender, e);
        }

        /// <summary>
        /// Stop the service
        /// </summary>
        public static void Stop()
        {
            // The IO error handler is detached in the finally block, so it is removed even when
            // stopping the server throws.
            try
            {
                if (m_started)
                {
                    m_server.Stop();
                    m_started = false;
                }
            }
            finally
            {
                DiskAccessLibrary.IOExceptionHelper.IOErrorEvent -= IOExceptionHelper_IOErrorEvent;
            }
            Program.CloseLogFile();
        }

        /// <summary>
        /// Add a new iscsi target
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static ATResponse AddTarget(AddTargetRequest input)
        {
            // Paths starting with CB:, CR: or CI: are first turned into an image file by
            // BackupHelper, while other paths are mounted as given. The image is then mounted,
            // loaded under a new IQN and stored as a record. Each failure returns the response
            // with IError and ErrText set and undoes the mount or file where this method created
            // it.
            ATResponse response = new ATResponse();
            if (input == null || string.IsNullOrEmpty(input.Path))
            {
                Program.OnLogEntry("addtarget", "acct err:input data is invalid");
                response.IError = ErrorType.ET_INPUTDATAINVALID;
                response.ErrText = "input data is invalid";
                return response;
            }
            string path = "";
            bool needCreateBackupFile = true;
            string cbType = "";
            if (input.Path.StartsWith("CB:") || input.Path.StartsWith("CR:") || input.Path.StartsWith("CI:"))
            {
                // 调用Cyber 
                cbType = input.Path.Substring(1, 1);
                BackupHelper bh = new BackupHelper(input);

                long ts = DateTime.Now.Ticks;
                var result = bh.CreateBackupFile();
                // Elapsed time is logged as minutes:seconds.milliseconds with hours dropped; for
                // example, 75.5 s appears as 1:15.500.
                var times = new TimeSpan(DateTime.Now.Ticks - ts);
                Program.OnLogEntry("addtarget=>", $"cr:{times.Minutes}:{times.Seconds}.{times.Milliseconds}");
                // A non-zero Item1 is the error code and Item2 the error text. On success Item2 is
                // the created image path, and Item3 is the disk space in both cases.
                if (result.Item1 != 0)
                {

                    Program.OnLogEntry("addtarget", $"{result.Item1}:{result.Item2}");
                    foreach (string log in bh.logs)
                    {
                        Program.OnLogEntry("addtarget", "   ->"+log);
                    }
                    response.Logs.AddRange(bh.logs);
                    response.IError = result.Item1;
                    response.ErrText = result.Item2;
                    response.DiskSpace = result.Item3;
                    return response;
                }
                path = result.Item2;
                needCreateBackupFile = false;
                response.DiskSpace = result.Item3;
            }
            else
            {
                path = input.Path;
            }
            bool needMove = true;
            input.IsBackup = true;
            string mountedPath = path;
            TargetDB target = null;
            try
            {
                System.Collections.ArrayList args = new System.Collections.ArrayList();
                long ts = DateTime.Now.Ticks;
                // The request is passed only for caller-supplied paths, so only those trigger a
                // share connection in MountDisk. Files produced by BackupHelper mount without it.
                string mnt = MountDisk(path, needMove, input.iTaskID, args, needCreateBackupFile ? input : null);
                var times = new TimeSpan(DateTime.Now.Ticks - ts);
                Program.OnLogEntry("addtarget=>", $"mnt:{times.Minutes}:{times.Seconds}.{times.Milliseconds}");
                response.Logs.Add($"mnt:{times.Minutes}:{times.Seconds}.{times.Milliseconds}");
                if (!string.IsNullOrEmpty(mnt))
                {
                    Program.OnLogEntry("addtarget", "mnt disk error:" + mnt);
                    response.IError = ErrorType.ET_MOUNTDISKFAILED;
                    response.ErrText = "add target:mount disk error:" + mnt;
                    // Only a file that BackupHelper created is deleted. Its mount failed, so no
                    // unmount is attempted.
                    if (!needCreateBackupFile)
                    {
                        ClearCache(path, false);
                    }
                    return response;
                }
                // These indexes follow the layout built by MoutAndGetPhysicalDisk: [1] disk, [2]
                // mount path, [3] physical drive path.
                var pd = args[1] as DiskAccessLibrary.Win32.PhysicalDisk;
                mountedPath = (string)args[2];
                string physicalPath = (string)args[3];
                string targetIQN = string.Format("{0}:{1}", DefaultTargetIQN, string.Format("amt-{0}-{1}", DateTime.Now.ToString("yyyyMMddHHmmss"), input.iTaskID));

                string err = LoadTarget(targetIQN, pd);
                if (!string.IsNullOrEmpty(err))
                {
                    Program.OnLogEntry("addtarget", "reload err:" + err);
                    response.IError = ErrorType.ET_LOADTARGETFAILED;
                    response.ErrText = err;
                    // A generated image is unmounted and deleted, while a caller's image is only
                    // unmounted and its file is kept.
                    if (!needCreateBackupFile)
                    {
                        ClearCache(path, true);
                    }
                    else
                    {
                        try
                        {
                            int errCode = 0;
                            VMCommon.VHDHelper.Unmount(path, ref errCode);
                        }
                        catch (Exception exp)
                        {
                            Program.OnLogEntry("addtarget", "umount " + path + " failed," + exp.Message);
                        }
                    }
                    return response;
                }
                target = new TargetDB() { Path = mountedPath, DiskNumber = pd.PhysicalDiskIndex, TargetIQN = targetIQN,
                                        DevicePath=physicalPath, SharePath =input.BaseSharePath, UserName= input.UserName, Password =input.Password,
                                        iTaskID = input.iTaskID, IsInstant = cbType == "I"};
                response.DevicePath = target.DevicePath;
                response.DiskNumber = target.DiskNumber;
                response.Path = target.Path;
                // The caller receives iscsi:\\<ip>:<port>\<iqn>. RemoveTarget strips everything up
                // to the last backslash when given this form back.
                response.TargetIQN = string.Format(@"iscsi:\\{0}:{1}\{2}", ACBISCSI.MainIpAddress, ACBISCSI.IscsiPort, target.TargetIQN);
                Program.OnLogEntry("addtarget", "reload ok:" + targetIQN);
                response.Logs.Add("load target:"+target.TargetIQN + " OK");

                // The record joins the shared list only when the store accepted it and no record
                // has this IQN already.
                if (string.IsNullOrEmpty(TargetDB.AddTarget(target)))
                {
                    if (!dbs.Exists(db => db.TargetIQN == targetIQN))
                    {
                        lock (dbs)
                        {
                            dbs.Add(target);
                        }
                    }
                }
                return response;
            }
            catch (Exception ex)
            {
                Program.OnLogEntry("addtarget", "reload ex:" + ex.Message);
                // Once the record is built, the target is already loaded, so a later exception is
                // only logged and the response is returned with its success values.
                if (target != null)
                {
                    return response;
                }
                response.IError = ErrorType.ET_LOADTARGETFAILED;
                response.DiskNumber = -1;
                response.DevicePath = "";
                if (string.IsNullOrEmpty(response.ErrText))
                {
                    response.ErrText = "";
                }
                // With no earlier text the result starts with ";add target error:".
                response.ErrText = response.ErrText+";add target error:"+ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Unmount failures are only logged, so the file and folder cleanup still runs. The cleanup
        /// after deleting the file matches UnloadDisk: the parent folder is removed for images
        /// under the Windows Temp backup folder, and matching "lnk" subfolders for any other image.
        /// </summary>
        private static void ClearCache(string path, bool hasMount)
        {
            if (hasMount) {
                try
                {
                    int errCode = 0;
                    if (!VMCommon.VHDHelper.Unmount(path, ref errCode))
                    {
                        Program.OnLogEntry("cleaCache", "umount " + path + " failed,error code:" + errCode);
                    }
                }
                catch (Exception exp)
                {
                    Program.OnLogEntry("cleaCache", "umount " + path + " failed," + exp.Message);
                }
            }
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            var tempPath = System.Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\Temp\\DORTAVIK Cyber Backup\\bak\\";
            if (path.StartsWith(tempPath))
            {
                var p = path.Substring(0, path.LastIndexOf("\\"));
                if (Directory.Exists(p))
                {
                    Directory.Delete(p);
                }
                return;
            }
            

            // InstantRec file directory
            string fileName = path.Substring(path.LastIndexOf(Path.DirectorySeparatorChar) + 1);
            string dir = path.Substring(0, path.LastIndexOf(Path.DirectorySeparatorChar));

            dir = Path.Combine(dir, "lnk");

            if (!Directory.Exists(dir))
                return;

            foreach (var s in Directory.GetDirectories(dir, fileName.Substring(0, 2) + "*"))
            {
                try
                {
                    Directory.Delete(s);
                }
                catch { }
            }
            return;
        }

        /// <summary>
        /// Remove A target
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        internal static RTResponse RemoveTarget(RemoveTargetRequest input)
        {
            // Accepts either a target IQN or, without one, a positive task ID that selects every
            // record with that task. The delete flag comes from DeleteFlag for an IQN and from
            // OperType for a task. Every IQN is held in UninstallIQN until the finally block. Flag
            // effects: "0" reports the image size, "1" or "2" delete the image, "0" or "1" delete
            // a Windows Temp backup folder, and "2" deletes matching lnk subfolders. An empty flag
            // keeps all files.
            RTResponse response = new RTResponse();
            if (input == null || string.IsNullOrEmpty(input.TargetIQN))
            {
                if (input == null || input.iTaskID <= 0)
                {
                    Program.OnLogEntry("removeTarget", "acct err:input data is invalid");
                    response.IError = ErrorType.ET_INPUTDATAINVALID;
                    response.ErrText = "input data is invalid";
                    return response;
                }
            }
            string rmFlag = "";
            var removeIQNs = new List<string>();
            string targetIQN, initiatorIP;
            List<TargetDB> needDelete = null;
            try
            {
                int taskId = input.iTaskID;
                targetIQN = input.TargetIQN;
                initiatorIP = input.InitiatorIPAddress;
                rmFlag = input.DeleteFlag;
                response.Logs.Add(" rmflag:"+rmFlag);

                if (taskId > 0 && string.IsNullOrEmpty(targetIQN)) {
                    // A task ID matching no record is rejected before any IQN is marked for
                    // removal.
                    needDelete = dbs.Where(d => d.iTaskID == taskId).ToList();
                    if (needDelete == null || needDelete.Count == 0)
                    {
                        Program.OnLogEntry("removeTarget", string.Format("taskId:{0} not found.", taskId));
                        response.IError = ErrorType.ET_INPUTDATAINVALID;
                        response.ErrText = string.Format("taskId:{0} not found.", taskId);
                        return response;
                    }
                    lock (UninstallIQN)
                    {
                        foreach (var d in needDelete)
                        {
                            removeIQNs.Add(d.TargetIQN);
                            if (!UninstallIQN.Contains(d.TargetIQN))
                                UninstallIQN.Add(d.TargetIQN);
                        }
                    }
                    rmFlag = input.OperType;
                }
                else
                {
                    removeIQNs.Add(targetIQN);
                    lock (UninstallIQN)
                    {
                        if (!UninstallIQN.Contains(targetIQN))
                            UninstallIQN.Add(targetIQN);
                    }
                }
                foreach (var s in removeIQNs)
                {
                    string tn = s;
                    if (tn.ToLower().StartsWith("iscsi:"))
                    {
                        // iscsi:\\<ip>:<port>\<iqn>, the form AddTarget returns, is reduced to
                        // <iqn>, which is the name the target was loaded under.
                        tn = tn.Substring(tn.LastIndexOf("\\") + 1);
                    }
                    response.Logs.Add("    rm tar:"+tn);
                    var target = m_targets.Find(t => t.TargetName == tn);
                    var db = dbs.Find(d => d.TargetIQN == tn);
                    if (target == null)
                    {
                        response.Logs.Add($"target not found in service collection.");
                    }
                    if (db == null)
                    {
                        response.Logs.Add($"target not foud in db.");
                    }
                    else
                    {
                        response.Logs.Add($"target file path:{db.Path}");
                    }
                    if (target != null)
                    {
                        string cSID = "";
                        if (db != null) {
                            response.Path = db.Path;
                            // backup file
                            if (File.Exists(db.Path) && rmFlag=="0")
                            {
                                response.Logs.Add(" file exist.");
                                try
                                {
                                    var f = new FileInfo(db.Path);
                                    response.ImageSize = f.Length;
                                    f = null;
                                }
                                catch (Exception exp)
                                {
                                    response.Logs.Add($"stat image size ex,error:{exp.Message}");
                                    Program.OnLogEntry("removeTarget", $"stat image size ex,error:{exp.Message}");
                                }
                            }
                            // The initiator name recorded for the caller's IP is used as the
                            // session ID whose session is dropped. It stays empty when no recorded
                            // initiator matches.
                            var initiator = db.Initiators.Find(i => i.IPAddress == initiatorIP);
                            if (initiator != null)
                            {
                                cSID = initiator.InitiatorName;
                            }
                        }
                        
                        m_server.RemoveTargetAndSession(tn, cSID);
                        target.SCSITarget.OnLogEntry -= Program.OnLogEntry;
                        target.OnAuthorizationRequest -= ISCSITarget_OnAuthorizationRequest;
                        target.OnSessionTermination -= ISCSITarget_OnSessionTermination;

                        if (!m_server.RemoveTarget(target.TargetName, true))
                        {
                            response.IError = ErrorType.ET_REMOVEISCSITARGETFAILED;
                            response.ErrText = @"Error:Could not remove iSCSI target.Perhaps this target has been using by other client.";
                            // With several targets, a target that could not be removed keeps its
                            // record and the loop moves on. A single target returns the error at
                            // once.
                            if (removeIQNs.Count > 1) {
                                continue;
                            }
                            return response;
                        }

                        // The iSCSI server holds a lock on the physical disk, release it for the offline operation
                        // Windows 8 will issue an error when attempting to offline a disk with handles
                        var disks = target.SCSITarget.Disks;
                        try
                        {
                            LockUtils.ReleaseDisks(disks);
                        }
                        catch { }
                        m_targets.Remove(target);
                    }
                    try
                    {
                        // The record is deleted from the store and the list is reloaded so later
                        // lookups no longer see it, while db still holds the removed record for
                        // the cleanup below.
                        TargetDB.RemoveTarget(tn);
                        lock (dbs)
                        {
                            dbs = TargetDB.ListTargets(true);
                        }
                        Program.OnLogEntry("removeTarget", db==null?"rm isnull?y":"rm isnull?N");
                        if (db != null)
                        {

                            bool hasRM = false;
                            try
                            {
                                Program.OnLogEntry("removeTarget", $"rm number:={db.DiskNumber}");
                                // Only disk numbers above zero are brought back online and have
                                // their handle released.
                                if (db.DiskNumber > 0)
                                {
                             
                                    PSHelper.ExecuteCommandWithProcess(null, $"Set-Disk -Number {db.DiskNumber} -IsOffline $false");
                                    // 2022.6.10
                                    string re = PhysicalDiskHandlePool.ReleaseHandle(db.DiskNumber);
                                    if (!string.IsNullOrEmpty(re))
                                    {
                                        Program.OnLogEntry("removeTarget", $"releaseHandle:{re}");
                                    }
                                }
                            }
                            catch (Exception exp) { Program.OnLogEntry("removeTarget", $"relase handle ex:{exp.Message}"); }
                            // end 2022.6.10

                            try
                            {
                                DateTime cdt = DateTime.Now;
                                Program.OnLogEntry("removeTarget", $"begin umnt file:={db.Path}");
                                // The host storage cache is refreshed before the image is
                                // unmounted.
                                PSHelper.ExecuteCommand(null, "Update-HostStorageCache");
                                int errCode = 0;
                                hasRM = VMCommon.VHDHelper.Unmount(db.Path, ref errCode);
                                if (!hasRM) {
                                    Program.OnLogEntry("removeTarget", "umount " + db.Path + " failed,error code:" + errCode);
                                }
                                string befRM = $"umnt :"+ new TimeSpan(DateTime.Now.Ticks - cdt.Ticks).ToString();
                                Program.OnLogEntry("removeTarget", $"umount t:{befRM},f={db.Path} ok");
                            }
                            catch (Exception exp) {
                                Program.OnLogEntry("removeTarget", $"umount {db.Path} failed,error:{exp.Message}");
                            }
                            Program.OnLogEntry("removeTarget", "umount disk finish.");
                            // backup file
                            if (File.Exists(db.Path) && rmFlag == "0")
                            {
                                try
                                {
                                    var f = new FileInfo(db.Path);
                                    response.ImageSize = f.Length;
                                }
                                catch (Exception exp)
                                {
                                    Program.OnLogEntry("removeTarget", $"stat image size ex,error:{exp.Message}");
                                }
                            }

                            // For initiator value "I2F" with flag "0", an image ending in " INCR"
                            // is renamed so that, for example, "x INCR" becomes "x FULL". A failed
                            // move is ignored.
                            if (initiatorIP == "I2F" && rmFlag=="0" && db.Path.EndsWith(" INCR"))
                            {
                                Program.OnLogEntry("removeTarget", $"rename bak file.");
                                var fn = db.Path.Replace(" INCR", " FULL");
                                try
                                {
                                    System.IO.File.Move(db.Path, fn);
                                }
                                catch { }
                            }

                            Program.OnLogEntry("removeTarget", $"rm.Path={db.Path}");
                            // 删除缓存，即解压出来的文件
                            if (!string.IsNullOrEmpty(rmFlag))
                            {
                                try
                                {
                                    if (rmFlag == "1" || rmFlag == "2")
                                    {
                                        if (File.Exists(db.Path))
                                        {
                                            File.Delete(db.Path);
                                        }
                                    }
                                    if (rmFlag == "0" || rmFlag == "1")
                                    {
                                        // temp files
                                        var tempPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows) +
                                            "\\Temp\\DORTAVIK Cyber Backup\\bak\\";
                                        if (db.Path.StartsWith(tempPath))
                                        {
                                            var tempPath2 = db.Path.Substring(0, db.Path.LastIndexOf("\\"));
                                            if (Directory.Exists(tempPath2))
                                            {
                                                Directory.Delete(tempPath2);
                                            }
                                        }
                                    }
                                    else if (rmFlag == "2")
                                    {
                                        // instant recovery file.
                                        string fileName = db.Path.Substring(db.Path.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                                        string path = db.Path.Substring(0, db.Path.LastIndexOf(Path.DirectorySeparatorChar));

                                        path = Path.Combine(path, "lnk");

                                        if (Directory.Exists(path))
                                        {
                                            foreach (var subDir in Directory.GetDirectories(path, fileName.Substring(0, 2) + "*"))
                                            {
                                                try
                                                {
                                                    Directory.Delete(subDir);
                                                }
                                                catch { }
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A deletion failure after an unsuccessful unmount sets
                                    // IsRemove on the record and saves the list.
                                    if (!hasRM)
                                    {
                                        db.IsRemove = true;
                                        TargetDB.SaveTarget(dbs);
                                    }
                                    var log1 = new LogEntry(DateTime.Now, Severity.Error, "removeTarget", "rm mnt file:" + db.Path + " failed:" + ex.Message);
                                    Program.OnLogEntry(null, log1);
                                }
                            }

                            // Drops the share connection that MountDisk opened for this record's
                            // share path.
                            ShareManager.Instance.Disconnect(db.SharePath);
                        }
                    }
                    catch (Exception ex)
                    {
                        db.IsRemove = true;
                        TargetDB.SaveTarget(dbs);
                        response.Logs.Add("umount disk:" + db.Path + " failed:" + ex.Message);
                        var log1 = new LogEntry(DateTime.Now, Severity.Error, "removeTarget", "umount disk:" + db.Path + " failed:" + ex.Message);
                        Program.OnLogEntry(null, log1);
                    }

                }
                return response;
            }
            catch (Exception ex)
            {
                // Any exception outside the per-target cleanup returns error code 4033 with the
                // message appended.
                response.IError = 4033;
                response.ErrText = "remove target failed:" + ex.Message + "!";
                return response;
            }
            finally
            {
                // Releases the IQNs so that later timer passes consider them again, whether
                // removal succeeded or not.
                try {
                    lock (UninstallIQN)
                    {
                        foreach(var s in removeIQNs)
                        {
                            if (UninstallIQN.Contains(s))
                                UninstallIQN.Remove(s);
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// List existing targets
        /// </summary>
        /// <returns></returns>
        internal static List<ListTargetResponse> ListTarget()
        {
            // Copies each record, including its initiators, under the list lock, so callers get a
            // snapshot that does not change with later updates.
            List<ListTargetResponse> response = new List<ListTargetResponse>();
            lock (dbs)
            {
                foreach (TargetDB target in dbs)
                {
                    ListTargetResponse data = new ListTargetResponse()
                    {
                        DevicePath = target.DevicePath,
                        DiskNumber = target.DiskNumber,
                        Initiators = new List<global::InitiatorEntity>(),
                        IsRemove = target.IsRemove,
                        Path = target.Path,
                        SharePath = target.SharePath,
                        TargetIQN = target.TargetIQN,
                        UserName = target.UserName
                    };
                    foreach (var ip in target.Initiators)
                    {
                        data.Initiators.Add(new global::InitiatorEntity() { InitiatorName = ip.InitiatorName, IPAddress = ip.IPAddress });
                    }
                    response.Add(data);
                }
            }
            return response;
        }

        /// <summary>
        /// Returns an empty string on success and then appends status, disk, mount path and
        /// physical drive path to args. On any error it returns text starting with "Error:" and
        /// leaves args untouched. A share connection must return "0" before anything is mounted. On
        /// Windows Vista and later a read-only disk is rejected and the disk is taken offline,
        /// while earlier versions lock basic disks and their volumes instead.
        /// </summary>
        private static string MountDisk(string path, bool isBackup, int taskID, System.Collections.ArrayList args, AddTargetRequest input = null)
        {
            try
            {
                if (input != null && !string.IsNullOrEmpty(input.BaseSharePath))
                {
                    string connRe = ShareManager.Instance.ConnectTo(input.BaseSharePath, input.UserName, input.Password);

                    if (connRe != "0") return "Error:connect to share failed."+connRe+";"+input.BaseSharePath;
                }

                var re = MoutAndGetPhysicalDisk(path, isBackup, taskID);
                // Status 0 means a disk number was found and the disk opened. -1 means the mount
                // produced no disk number.
                if (re[0].ToString() != "0")
                {
                    return "Error:open disk failed.";
                }

                var disk = re[1] as PhysicalDisk;
                if (Environment.OSVersion.Version.Major >= 6)
                {
                    bool readOnly;
                    var getRe = disk.GetOnlineStatus(out readOnly);
                    if (readOnly)
                    {
                        return "Error:The selected disk is set to readonly.";
                    }
                    // The offline step runs only when the status could be read, and its failure
                    // aborts the mount.
                    if (getRe && !disk.SetOnlineStatus(false))
                    {
                        return "Error:Was not able to take the disk offline.";
                    }
                }
                else if (!DiskAccessLibrary.LogicalDiskManager.DynamicDisk.IsDynamicDisk(disk))
                {
                    LockStatus status = LockHelper.LockBasicDiskAndVolumesOrNone(disk);
                    if (status == LockStatus.LockFailedBasicDiskLock)
                    {
                        return "Error:Unable to lock the disk";
                    }
                    else if (status == LockStatus.LockFailedVolumeLock)
                    {
                        return "Error:Unable to lock one of the volumes on the disk";
                    }
                }

                // args is filled only after every check has passed, so callers index it only when
                // the result is empty.
                args.AddRange(re);
            }
            catch (Exception ex)
            {
                return "Error:open disk failed=>" + ex.Message;
            }

            return "";
        }

        /// <summary>
        /// Mounts the image and resolves its disk number and physical drive path under lockMnt. A
        /// failed mount is only logged, and the index then stays -1 unless the call set it. The
        /// returned list is [0] status (0 or -1), [1] disk or null, [2] the original path, [3] the
        /// drive path.
        /// </summary>
        private static ArrayList MoutAndGetPhysicalDisk(string path, bool isBackup, int taskID)
        {
            string mountPath = path;
            string mountValuePath = path;

            Program.OnLogEntry("mntDisk", "path:"+ mountValuePath);
            DiskAccessLibrary.Win32.PhysicalDisk disk = null;
            int physicalDiskIndex = -1;
            string PhysicalDrive = "";
            lock (lockMnt)
            {
                int loadID = 0;
                if (!VMCommon.VHDHelper.MountPA2(mountValuePath, false, ref physicalDiskIndex, ref loadID))
                {
                    Program.OnLogEntry("mntDisk", "mount disk:"+ mountValuePath+" failed. errCode:"+loadID);
                }
                
                // check the guid, if guid is "AE0ED609-D07E-45D8-88B3-97B8870A2C96", reset the guid
                if (taskID > 0)
                {
                    // For task mounts the disk GUID is reset depending on the file name. A name
                    // ending in " incr" is never reset. A name ending in " full" is reset only
                    // when Get-Disk output contains the listed GUID, and any other name is always
                    // reset.
                    bool isFull = path.ToLower().EndsWith(" full");
                    bool isIncremental = path.ToLower().EndsWith(" incr");
                    string getGuid = "";
                    if (isFull)
                    {
                        string getCmd = string.Format("Get-Disk -Number {0} | select guid", physicalDiskIndex);
                        getGuid = PSHelper.ExecuteCommand(null, getCmd);
                    }
                    if (!isIncremental)
                    {
                        if (!isFull || (!string.IsNullOrEmpty(getGuid) && getGuid.ToLower().IndexOf("ae0ed609-d07e-45d8-88b3-97b8870a2c96") >= 0))
                        {
                            string resetGuid = PSHelper.ExecuteCommand(null, string.Format("Set-Disk -Number {0} -Guid (New-Guid).ToString(\"B\")", physicalDiskIndex));
                            if (!string.IsNullOrEmpty(resetGuid))
                            {
                                Program.OnLogEntry("mntDisk", "  setdn:" + resetGuid);
                            }
                        }
                    }
                }
                // An empty drive path is only logged and still returned in slot 3.
                PhysicalDrive = PSHelper.GetDiskPysicalPath(null, string.Format("Get-Disk | where-object number -eq {0}", physicalDiskIndex));
                if (string.IsNullOrEmpty(PhysicalDrive))
                {
                    Program.OnLogEntry("mntDisk", $"getdisk:{physicalDiskIndex} physical path failed");
                }
            }
            Program.OnLogEntry("mntDisk", "diskNum:" + physicalDiskIndex.ToString());
            ArrayList re = new ArrayList();
            // If constructing PhysicalDisk throws, no status is added and the slot holds nothing,
            // so MountDisk reports the failure when it reads slot 0.
            if (physicalDiskIndex == -1)
            {
                re.Add(-1);
            }
            else
            {
                try
                {
                    disk = new PhysicalDisk(physicalDiskIndex);
                    re.Add(0);
                }
                catch (Exception)
                {
                }
            }
            re.Add(disk);
            re.Add(mountPath);
            re.Add(PhysicalDrive);
            return re;
        }

        #region utilities

        /// <summary>
        /// Wraps one disk in a new target under the given IQN and attaches the log, authorization
        /// and termination handlers before adding it. It returns an empty string on success and
        /// error text when the server rejects the target with an ArgumentException. Only accepted
        /// targets are kept in m_targets, where RemoveTarget finds them.
        /// </summary>
        static private string LoadTarget(string targetIQN, DiskAccessLibrary.Win32.PhysicalDisk m_DiskPhysical)
        {
            List<Disk> disks = new List<Disk> { m_DiskPhysical };
            ISCSITarget target = new ISCSITarget(targetIQN, disks);
            target.SCSITarget.OnLogEntry += Program.OnLogEntry;
            target.OnAuthorizationRequest += ISCSITarget_OnAuthorizationRequest;
            target.OnSessionTermination += ISCSITarget_OnSessionTermination;
            try
            {
                m_server.AddTarget(target);
            }
            catch (ArgumentException e)
            {
                return "Error:Add target failed:" + e.Message;
            }
            m_targets.Add(target);
            return "";
        }

        /// <summary>
        /// HTTP handler that needs query keys sessionid and targetiqn, matched without regard to
        /// case, and answers with a small HTML page. A missing query or key returns an error page
        /// without touching the server.
        /// </summary>
        internal static string RemoveSession(System.Net.HttpListenerRequest request, NameValueCollection queryString)
        {
            if (queryString.Count == 0)
            {
                return @"<html><body><h1>Error:Target IQN not exixst.!</h1></body></html>";
            }

            var uniqueIDList = queryString.AllKeys.ToList();

            var sessionIdkey = uniqueIDList.Find(k => k.ToLower() == "sessionid");
            if (string.IsNullOrEmpty(sessionIdkey))
            {
                return @"<html><body><h1>Error:input data is invalid.</h1></body></html>";
            }
            var targetIQNIndex = uniqueIDList.Find(k => k.ToLower() == "targetiqn");
            if (string.IsNullOrEmpty(targetIQNIndex))
            {
                return @"<html><body><h1>Error:input data is invalid.</h1></body></html>";
            }
            try
            {
                string sessionId = queryString.Get(sessionIdkey);
                string fullTargetIQN = queryString.Get(targetIQNIndex);
                // Drops everything up to the first colon. For prefix:rest, rest is passed to
                // RemoveTargetAndSession and the full value to ResetSession. Without a colon,
                // IndexOf returns -1 and the whole value is used.
                string targetIQN = fullTargetIQN.Substring(fullTargetIQN.IndexOf(":") + 1);
                m_server.RemoveTargetAndSession(targetIQN, sessionId);
                m_server.ResetSession(fullTargetIQN, sessionId);
                return @"<html><body><h1>remove session success!</h1></body></html>";
            }
            catch (Exception ex)
            {
                return @"<html><body><h1>remove target failed:" + ex.Message + "!</h1></body></html>";
            }
        }

        /// <summary>
        /// Adds the connecting IP as an initiator of the target's record and saves the list, all
        /// under the list lock. An IP already recorded is left as is, so its initiator name stays
        /// the one from its first connection. RemoveTarget later uses that name as the session ID.
        /// </summary>
        private static void ISCSITarget_OnAuthorizationRequest(object sender, AuthorizationRequestArgs e)
        {
            string targetName = ((ISCSITarget)sender).TargetName;
            string ip = e.InitiatorEndPoint.Address.ToString();
            lock (dbs)
            {
                var target = dbs.Find(d => d.TargetIQN == targetName);
                if (target != null)
                {
                    var find = target.Initiators.Exists(i => i.IPAddress == ip);
                    if (!find)
                    {
                        target.Initiators.Add(new InitiatorEntity() { IPAddress = ip, InitiatorName = e.InitiatorName });
                        TargetDB.SaveTarget(dbs);
                    }
                }
            }

            m_usageCounter.NotifySessionStart(targetName);
        }

        /// <summary>
        /// Reports the end of a session on the target so that the usage count follows the session
        /// starts recorded at authorization.
        /// </summary>
        private static void ISCSITarget_OnSessionTermination(object sender, SessionTerminationArgs e)
        {
            string targetName = ((ISCSITarget)sender).TargetName;
            m_usageCounter.NotifySessionTermination(targetName);
        }
        #endregion

    }
}
