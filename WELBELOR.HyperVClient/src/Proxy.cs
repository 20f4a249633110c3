/*
 * Exposes a static set of RPC entry points that list Hyper-V hosts and VMs and run backup,
 * restore, instant restore, instant-VM deletion and migration through HostManager. Progress and
 * results go to a remote server through per-task callbacks. Each long-running entry point
 * validates its request and registers a WelbelorTask with InitTask. It then groups the VMs by
 * host, runs up to ten host groups in parallel with each group's VMs handled one at a time, sends
 * the overall result, and calls ClearTask. While a VM runs, its id is mapped to the server's item
 * uuid in a shared dictionary, so that Instance_TaskProcessNotice can attribute HostManager
 * progress events to the right item and CalTotalPercent can fold them into the task percentage.
 * When the store cannot be reached directly, the V2 paths create a temporary iSCSI target through
 * a Thrift service, use it, and remove it afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using WELBELOR.HyperV.API;
using WELBELOR.HyperV.Business;
using WELBELOR.HyperV.Common;
using CSharpRPC;
using RPC.CMN;
using RPC.VM;
using RPC.MSG;
using Thrift.Protocol;
using Thrift.Transport;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace WELBELOR.HyperVClient
{
    /// <summary>
    /// Static entry point for the RPC calls. Each exec method validates its parameters, registers
    /// the task, runs VMs grouped by host, reports the final result, and clears the task.
    /// </summary>
    static public class Proxy
    {

        /// <summary>
        /// Active tasks keyed by task ID. InitTask adds each one, and ClearTask removes it when the
        /// task finishes.
        /// </summary>
        static Dictionary<int, WelbelorTask> dicTask = new Dictionary<int, WelbelorTask>();

        #region 增加需求，remote client

        /// <summary>
        /// Host that receives task callbacks. It is also the host of the iSCSI RPC service, the
        /// address tested by CheckLocalIP and the relay server given to migrations. It stays
        /// localhost until SetCallbackAddress changes it.
        /// </summary>
        static private string callBackAddr = "localhost"; //RPC callback地址，由config.ini配置
        /// <summary>
        /// Port passed to every TaskActionCallBack that InitTask creates. Because the field is a
        /// short, a configured value above 32767 cannot be stored, and Int16.Parse rejects it.
        /// </summary>
        static private short callBackPort = 9077;          //RPC callback端口，由config.ini配置
        #endregion
        #region iscsi

        /// <summary>
        /// Port of the Thrift service that creates and removes iSCSI targets. The V2 backup,
        /// restore and instant-restore paths only fall back to iSCSI while it is positive, and
        /// DetachISCSI always uses it.
        /// </summary>
        static private short callIscsiPort = 9085;
        #endregion
        #region transfer and relay

        /// <summary>
        /// Copied into each MigrateContext as TransferPort. Only MigrateVMachine reads it.
        /// </summary>
        static short callTransPort = 9086; //迁移传输端口
        /// <summary>
        /// Copied into each MigrateContext as RelayPort, alongside callBackAddr as the relay
        /// server.
        /// </summary>
        static short callRelayPort = 9087; //迁移中转端口
        #endregion
        /// <summary>
        /// Win32 INI reader. It copies the value of a key in a section into the buffer, or copies
        /// the given default when the key or section is absent, and truncates the result to the
        /// buffer size including the terminator.
        /// </summary>
        [DllImport("kernel32")]
        static extern int GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, StringBuilder lpReturnedString, int nSize, string lpFileName);

        /// <summary>
        /// 绑定HyperVManager进度事件
        /// </summary>
        static Proxy()
        {
            // Hyper-V progress events are forwarded to the callback of the matching task.
            HostManager.Instance.TaskProcessNotice += Instance_TaskProcessNotice;
        }

        /// <summary>
        /// 设置回调服务地址信息，读取config.ini配置文件
        /// </summary>
        /// <param name="strAddr"></param>
        /// <param name="nPort"></param>
        static public void SetCallbackAddress(string strAddr, short nPort)
        {
            // The given address and port are taken first; the config file, when present, overrides them.
            if (!string.IsNullOrEmpty(strAddr))
                callBackAddr = strAddr;
            // A zero or negative port keeps the current value, so a caller can pass 0 to change
            // only the address.
            if (nPort > 0)
                callBackPort = nPort;
            // Fixed location of the agent configuration. When the file is absent, only the two
            // arguments take effect.
            string iniPath = @"C:\ProgramData\DORTAVIK Cyber Backup\config\config.ini";
            if (!File.Exists(iniPath))
            {
                return;
            }
            
            // The buffer holds 32 characters. Int16.Parse throws on text that is not a number or
            // is above 32767, and that exception leaves this method.
            StringBuilder sbTemp = new StringBuilder(32);
            // Each key falls back to the default given in its own call. For example, a file
            // without ServerRpcPort sets the callback port to 9078, replacing both the argument
            // and the field's 9077 default.
            GetPrivateProfileString("Agent", "ServerRpcPort", "9078", sbTemp, 32, iniPath);
            callBackPort = Int16.Parse(sbTemp.ToString());
            sbTemp.Clear();
            GetPrivateProfileString("Agent", "ServerIP", "127.0.0.1", sbTemp, 32, iniPath);
            callBackAddr =  sbTemp.ToString();
            sbTemp.Clear();
            // The value read here decides whether the V2 paths can fall back to iSCSI. A
            // configured 0 turns that fallback off, because the callers test callIscsiPort > 0.
            GetPrivateProfileString("Agent", "ISCSIRpcPort", "9085", sbTemp, 32, iniPath);
            callIscsiPort = Int16.Parse(sbTemp.ToString());
            sbTemp.Clear();
            // The transfer and relay ports are read the same way and matter only to migrations
            // started after this call.
            GetPrivateProfileString("Agent", "TransferPort", "9086", sbTemp, 32, iniPath);
            callTransPort = Int16.Parse(sbTemp.ToString());
            sbTemp.Clear();
            GetPrivateProfileString("Agent", "RelayPort", "9087", sbTemp, 32, iniPath);
            callRelayPort = Int16.Parse(sbTemp.ToString());
        }

        /// <summary>
        /// 设置任务状态
        /// </summary>
        /// <param name="iTaskID"></param>
        /// <param name="iStatus"></param>
        /// <returns></returns>
        static public int SetTaskStatus(int iTaskID, int iStatus)
        {
            // The lookup is done under the dictionary lock that InitTask and IsCancel also take.
            bool bExistTask = false;
            lock (dicTask)
            {
                bExistTask = dicTask.ContainsKey(iTaskID);
            }

            // The status written here is what the exec loops and IsCancel poll. Setting
            // emTaskStatCancelling is how a running task is asked to stop at its next check.
            if (!bExistTask)
            {
                // An unknown task id changes nothing and is reported with its own error code.
                return (Int32)emErrorCode.EC_Task_Not_Exist;
            }
            else
            {
                // The entry is read outside the lock. A task removed between the check and this
                // line throws KeyNotFoundException.
                dicTask[iTaskID].TaskStatus = iStatus;
                return (Int32)emErrorCode.EC_Success;
            }
        }

        /// <summary>
        /// Host OS name fragments that GetVCenter refuses. The list is only read after
        /// initialisation.
        /// </summary>
        static List<string> NotSupportOS = new List<string>()
        {
            "Windows 7",
            "Windows Server 2008",
            "Windows Server 2012",
            "Server 2012"
        };

        /// <summary>
        /// 连接到虚拟主机，并获取虚拟机列表
        /// </summary>
        /// <param name="addMsg"></param>
        /// <returns></returns>
        static public VMCenter GetVCenter(MsgAddVCenter addMsg)
        {
            // Every return path hands back this object, with Header.IError set on failure, so the
            // caller always gets a header even when no host data was gathered.
            VMCenter retCenter = new VMCenter();
            retCenter.Header = new RpcHeader();
            if (addMsg == null)
            {
                retCenter.Header.IError = (Int32)emErrorCode.EC_Device_Param_Invalid;
                return retCenter;
            }
            // The connection fields are copied from the request before the connection is
            // attempted, so they are present in the response even when a later step fails.
            retCenter.IPort = addMsg.IPort;
            retCenter.StrIP = addMsg.StrIP;
            retCenter.StrPassword = addMsg.StrPassword;
            retCenter.StrUserName = addMsg.StrUserName;

            string hostIP = addMsg.StrIP;
            // A false result means the login failed. It is reported as a connection error, and the
            // host is not queried further.
            bool success = HostManager.Instance.InitHyperVManager(hostIP, addMsg.StrUserName, addMsg.StrPassword, addMsg.IPort, true);
            if (!success)
            {
                LogManager.Instance.WriteError("AddDevice", string.Format("Connect to Hyper-V Host failed,the username or password is invalid."));
                retCenter.Header.IError = (Int32)emErrorCode.EC_Conn_Device_Failed;
                return retCenter;
            }

            HostInfo host = HostManager.Instance.CheckOS(hostIP);
            if (host == null)
            {
                // Error 4132 is returned with its text both logged and placed in the header.
                LogManager.Instance.WriteError("AddDevice", string.Format("4132 Failed to detect the operating system type of the Hyper-V host.","", ""));
                retCenter.Header.IError = 4132;
                retCenter.Header.StrDescribe = "4132 Failed to detect the operating system type of the Hyper-V host.";
                return retCenter;
            }
            LogManager.Instance.WriteInfo("AddDevice", string.Format("osname:{0},OSCapion:{1}", host.OSName, host.OSCaption));
            
            //不支持的操作系统判断
            foreach (var osname in NotSupportOS)
            {
                // The match is a case-insensitive substring check against either the OS name or
                // the caption. "Server 2012" also matches "Server 2012 R2", so R2 is let through
                // by the next check, which is case-sensitive.
                if (host.OSName.ToLower().IndexOf(osname.ToLower()) >= 0 || host.OSCaption.ToLower().IndexOf(osname.ToLower()) >= 0)
                {
                    // Example: a caption such as "Windows Server 2012 R2 Datacenter" matches
                    // "Windows Server 2012" but contains "2012 R2", so it passes. "Windows Server
                    // 2008 R2" matches "Windows Server 2008", lacks "2012 R2" and is rejected with
                    // HypervNotSupportOS.
                    if (host.OSName.IndexOf("2012 R2") < 0 && host.OSCaption.IndexOf("2012 R2") < 0)
                    {
                        retCenter.Header.IError = (Int32)emErrorCode.HypervNotSupportOS;
                        return retCenter;
                    }
                }
            }


            // Listing centers and listing VMs fail with different numeric codes, so the caller can
            // tell which step failed. Each failure is logged with the exception message.
            List<CenterInfo> lstCenterInfos = null;
            try
            {
                lstCenterInfos = HostManager.Instance.ListCenters(hostIP);
            }
            catch (Exception ex)
            {
                LogManager.Instance.WriteError("AddDevice", string.Format("Connect to Hyper-V host failed:{0}", ex.Message));
                retCenter.Header.IError = 4073;
                return retCenter;
            }
           
            // Each pass replaces VecHosts and StrUuid rather than adding to them, so the response
            // carries the host built from the last center entry. Every pass fetches the VM list
            // again with the same host IP.
            foreach (var item in lstCenterInfos)
            {
                List<VmMachineInfo> lstVmMachines = null;
                try
                {
                    lstVmMachines = HostManager.Instance.ListVMMachinesByHost(hostIP, false);
                }
                catch (Exception ex)
                {
                    LogManager.Instance.WriteError("AddDevice", string.Format("读取虚拟机列表失败.{0}", ex.Message));
                    retCenter.Header.IError = 4072;
                    return retCenter;
                }

                // Both the host uuid and the center uuid get the "_HyperV" suffix. The device type
                // marks the host as Hyper-V for the server.
                VMHost hostVHost = new VMHost()
                {
                    StrIP = item.IPAddress,
                    StrName = item.Name,
                    StrUuid = item.UUID + "_HyperV",
                    VecMachines = new List<VMMachine>(),
                    VecStorages = new List<VMHostStroage>(),
                    IDeviceType = (int)e_DEVICE_TYPE.e_DEVICE_TYPE_HYPER_V,
                    StrVersion = item.OSVersion,
                    StrVersionDisplay = item.OSDescription,
                };
                // Every storage of the center is copied with its total and used sizes, name and
                // path.
                foreach (var storage in item.Storages)
                {
                    hostVHost.VecStorages.Add(new VMHostStroage() { LlSizeTotal = storage.SizeTotal, LlSizeUsed = storage.SizeUsed, StrName = storage.StorageName, StrPath = storage.StoragePath });
                }
                retCenter.VecHosts = new List<VMHost>() { hostVHost };

                retCenter.StrUuid = item.UUID + "_HyperV";
                foreach (var vm in lstVmMachines)
                {
                    // The entry for the host itself is not reported as a VM.
                    if (vm.IsHost)
                        continue;
                    // Only CPU, memory, name and id are filled. Sizes are 0 and the disk list is
                    // empty, since the inventory does not read disk data.
                    VMMachine machine = new VMMachine()
                    {
                        ICpuCore = vm.CPUNum,
                        IMemorySize = vm.MemoryNum,
                        LlSizeAlloc = 0,
                        LlSizeReal = 0,
                        StrName = vm.Name,
                        StrUuid = vm.VmID,
                        VecDisks = new List<VMDisk>()
                    };
                    hostVHost.VecMachines.Add(machine);
                }
            }
            return retCenter;
        }

        /// <summary>
        /// 获取指定虚拟机的详细信息
        /// </summary>
        /// <param name="theVM"></param>
        /// <returns></returns>
        static public Tuple<int, ResponseGetVMDetail> GetVmDetail(MsgGetVMDetailFromVHost theVM)
        {
            // Every outcome returns a pair of error code and response. The response is non-null
            // only when the code is success.
            if (theVM == null)
            {
                LogManager.Instance.WriteError("GetVmDetail", string.Format("参数不能为null"));
                return new Tuple<int, ResponseGetVMDetail>((Int32)emErrorCode.EC_Result_Empty, null);
            }
            string hostIP = theVM.StrIP;
            bool success = HostManager.Instance.InitHyperVManager(hostIP, theVM.StrUserName, theVM.StrPassword, theVM.IPort, false);
            if (!success)
            {
                LogManager.Instance.WriteError("GetVmDetail", string.Format("连接到虚拟主机失败.用户名或密码不正确。"));
                return new Tuple<int, ResponseGetVMDetail>((Int32)emErrorCode.EC_Conn_Device_Failed, null);
            }
           
            try
            {
                // HostManager returns null for an unknown VM id, and that is mapped to
                // VmMachineNotExist. Exceptions from the query are mapped to a separate numeric
                // code after the message is logged.
                var vm = HostManager.Instance.GetVmDetail(hostIP, theVM.StrUuidVM);
                if (vm == null)
                {
                    LogManager.Instance.WriteError("GetVmDetail", string.Format("指定的虚拟机不存在:{0}", theVM.StrUuidVM));
                    return new Tuple<int, ResponseGetVMDetail>((Int32)emErrorCode.VmMachineNotExist, null);
                }

                // StrNameFriendly repeats the VM name, and StrNameOS carries the OS type that the
                // host reports.
                ResponseGetVMDetail ret = new ResponseGetVMDetail()
                {
                    Header = new RpcHeader() { IError = (Int32)emErrorCode.EC_Success, StrDescribe = "" },
                    VmDetail = new VMMachine()
                    {
                        ICpuCore = vm.CPUNum,
                        IMemorySize = vm.MemoryNum,
                        LlSizeAlloc = 0,
                        LlSizeReal = 0,
                        StrName = vm.Name,
                        StrNameFriendly = vm.Name,
                        StrNameOS = vm.OSType,
                        StrUuid = vm.VmID,
                        VecDisks = new List<VMDisk>()
                    }
                };
                return new Tuple<int, ResponseGetVMDetail>((Int32)emErrorCode.EC_Success, ret);
            }
            catch (Exception ex)
            {
                LogManager.Instance.WriteError("GetVmDetail", string.Format("Fetch virtual machine:{0} information error:{1}", theVM.StrUuidVM, ex.Message));
                return new Tuple<int, ResponseGetVMDetail>(4074, null);
            }
       
        }

        //生成VMMachineDetail
        static private VMBackupMachineDetail GetMachineDetail(VMBackupMachineExecItem item, BackupContext bakCtx, int dataFormat = 3)
        {
            //备份结果回写
            VMBackupMachineDetail detail = new VMBackupMachineDetail()
            {
                StrUuid = item.StrUuid,
                StrName = bakCtx.VmName,
                IDataFormat = dataFormat,
                ListDisks = new List<VMDisk>()
            };
            // One VMDisk is built for each disk in the backup context. StrStoragePath is the disk
            // path up to its last directory separator, so "D:\VMs\a.vhdx" gives "D:\VMs". A disk
            // path must contain a separator, because otherwise Substring receives -1 and throws.
            foreach (var disk in bakCtx.DiskInfos)
            {
                VMDisk dDisk = new VMDisk()
                {
                    IChannel = disk.ControllerNumber,
                    LlSizeAlloc = disk.allocSize,
                    LlSizeReal = disk.RealSize,
                    StrStoragePath = disk.Path.Substring(0, disk.Path.LastIndexOf(Path.DirectorySeparatorChar)),
                    StrUuid = disk.ID,
                    StrName = disk.Name
                };
                detail.ListDisks.Add(dDisk);
            }
            // IDataFormat comes from the caller: BackupExec passes 0 and BackupExecV2 passes 3,
            // the default.
            return detail;
        }

        /// <summary>
        /// 备份
        /// </summary>
        /// <param name="iTaskID"></param>
        /// <param name="execParam"></param>
        /// <returns></returns>
        static public int BackupExec(int iTaskID, VMBackupExecParam execParam)
        {
            // The start is logged before validation, so even rejected requests leave a trace under
            // this task id.
            LogManager.Instance.WriteInfo("BackupExec", string.Format("begin exec backup taskID:{0}", iTaskID));

            // This context only collects validation messages. Each VM gets its own context later.
            BackupContext checkContext = new BackupContext();
            if (!DataCheck(execParam, checkContext))
            {
                LogManager.Instance.WriteInfos("BackupExec", checkContext.Logs);
                return (int)emErrorCode.EC_Param_Error;
            }

            //Hyper-V计算百分比
            decimal vmPercent = Math.Floor(100 / (decimal)execParam.BackupVMs.Count);

            // vmPercent is each VM's floored share of 100. For example, 3 VMs get 33 each, so the
            // shares sum to 99 and the final SetTaskCompletedSize(100) closes the gap. DataCheck
            // has already rejected an empty list, so the division is never by zero. A null
            // callback IP makes InitTask use the configured address.
            int taskMsg = InitTask(iTaskID, vmPercent, "BackupExec", null);

            if (taskMsg != (int)emErrorCode.EC_Success)
            {
                return taskMsg;
            }

            // The lambda captures this task reference. Later reads of status and counts go through
            // it rather than through the dictionary.
            WelbelorTask task = dicTask[iTaskID];

            // VMs are grouped by host. Up to 10 hosts run in parallel, and the VMs of one host run
            // one after another.
            var centerIps = execParam.BackupVMs.GroupBy(vm => vm.StrVCenterIP).ToList();
            ParallelOptions parallelOptions = new ParallelOptions();
            parallelOptions.MaxDegreeOfParallelism = 10;
            Parallel.ForEach(centerIps, parallelOptions, center =>
            {
                // A cancel seen before a group starts skips the whole group. Its items then get no
                // item result, and no map entries are added for them.
                if (task.TaskStatus == (int)emTaskStat.emTaskStatCancelling)
                {
                    return;
                }
                //同一台center的下的虚机串行执行
                var vmes = center.ToList();
                foreach (var item in vmes)
                {
                    // Cancellation is checked before each VM, so the VM in progress finishes and
                    // later VMs in the group are not started.
                    if (task.TaskStatus == (int)emTaskStat.emTaskStatCancelling)
                    {
                        break;
                    }
                    string centerIP = item.StrVCenterIP;
                    int rowErr = (int)emErrorCode.EC_Success;
                    string errText = "";
                    // When no real uuid is supplied, the server uuid doubles as the Hyper-V VM id,
                    // and the map entry added below then maps that id to itself.
                    if (string.IsNullOrEmpty(item.StrRealUuid) && !string.IsNullOrEmpty(item.StrUuid))
                        item.StrRealUuid = item.StrUuid;

                    // A bare drive such as "D:" becomes "D:\". Path.Combine("D:", "x") gives
                    // "D:x", which is relative to the drive's current directory rather than its
                    // root.
                    if (execParam.BackupStorage.StrUriPath.EndsWith(":"))
                        execParam.BackupStorage.StrUriPath += "\\";

                  
                    // Backup files go under the storage path joined with the item's folder, so
                    // "D:\" and "vm1" give "D:\vm1". BackupDate is converted from the numeric
                    // backup time, while BackupTime keeps the string form sent by the server.
                    BackupContext bakCtx = new BackupContext()
                    {
                        iTaskID = iTaskID,
                        BackupPath = Path.Combine(execParam.BackupStorage.StrUriPath, item.StrBackupFolder),
                        UserName = execParam.BackupStorage.StrUserName,
                        Password = execParam.BackupStorage.StrPassword,
                        VMId = item.StrRealUuid,
                        StoreType = GetStoreType(execParam.BackupStorage.ITargetType),
                        VmPercent = vmPercent,
                        BackupDate = Utils.GetCSharpDateTime(execParam.IBackuptime),
                        BackupTime = execParam.StrBackuptime,
                        CurrentTask = task,
                        IsFullbackup = item.BackupMode == (int)e_BackupMode.e_Backup_Full
                    };

                    bakCtx.Logs.Add(string.Format("taskID:{0}=>Start backup VM:{1}", iTaskID, item.StrUuid));
                    string strTemp = "";
                    try
                    {

                        // The item is marked running with a total size of 100, so its progress can
                        // be sent later as a plain percentage.
                        task.CallBack.SetTaskItemStat(iTaskID, item.StrUuid, emTaskStat.emTaskStatRunning);
                        task.CallBack.SetTaskItemTotalSize(iTaskID, item.StrUuid, 100);
                        // This maps the real VM id to the server-side uuid, so that progress
                        // events keyed by VM id can be reported against the task item. A duplicate
                        // key throws here, and the item is then failed with the callback error.
                        lock (dicVMachineIDMapUuid)
                            dicVMachineIDMapUuid.Add(item.StrRealUuid, item.StrUuid);
                    }
                    catch (Exception ex)
                    {
                        // A failure here only records the error. The backup below is skipped
                        // because rowErr is no longer success, and the reporting block turns the
                        // error into the item result.
                        rowErr = (int)emErrorCode.EC_Callback_Set_Task_Failed;
                        errText = string.Format("[BackupExec] taskID:{0}, ErrorCode:{1} =>backup VM:{2} failed: Invoke callback failed:{3}",
                                                    iTaskID, rowErr, item.StrRealUuid, ex.Message);
                        bakCtx.Logs.Add(errText);
                    }

                    // -1 means the backup never started, because the earlier callback setup
                    // failed.
                    int imageSizeErr = -1;

                    if (rowErr == (int)emErrorCode.EC_Success)
                    {
                        bakCtx.Logs.Add(" begin exec backup " + item.StrRealUuid + ",ip:" + (item.StrVCenterIP ?? "empty"));
                        try
                        {
                            // Each item connects with its own host IP and credentials, and port 0
                            // is passed. A false result becomes a connection failure code rather
                            // than an exception.
                            bool success = HostManager.Instance.InitHyperVManager(centerIP, item.StrVCenterUserName, item.StrVCenterPassword, 0, false);

                            if (success)
                            {
                                // BackupVmStart returns a code and a message, where 0 means
                                // success. After success, the context's TotalSize and DiskInfos
                                // feed the size callbacks and GetMachineDetail.
                                var result = HostManager.Instance.BackupVmStart(centerIP, bakCtx);
                                imageSizeErr = result.Item1;
                                strTemp = result.Item2 ?? "";
                                bakCtx.Logs.Add(string.Format(" exec backup Result {0},Error:{1}", imageSizeErr, strTemp));

                            }
                            else
                            {
                                imageSizeErr = (int)emErrorCode.EC_Conn_Device_Failed;
                                strTemp = string.Format("[Proxy:BackupExec:init]init hyper-V host failed.invalid user or password.");
                                bakCtx.Logs.Add(string.Format(" exec backup Result {0},Error:{1}", imageSizeErr, strTemp));
                            }
                        }
                        catch (Exception ex)
                        {
                            imageSizeErr = (int)emErrorCode.EC_HyperV_Backup_Failed;
                            bakCtx.Logs.Add(string.Format(" ErrorCode:{0} =>exec failed:{1}", imageSizeErr, ex.Message));
                        }
                    }

                    try
                    {
                        //Cancel的场景很多，设置item的状态，任务执行完了统一处理
                        if (imageSizeErr >= 0 && !(imageSizeErr == (int)emErrorCode.HypervTaskCancelled && task.TaskStatus == 5))
                        {
                            // Any non-negative result, success or failure, marks the item
                            // completed. The only exception is a cancel code raised while the task
                            // status is 5, which is left to the final task result.
                            task.CallBack.SetTaskItemStat(iTaskID, item.StrUuid, emTaskStat.emTaskStatCompleted);
                            // On success the real size is sent first, then the result and the
                            // detail. SuccessCount and the task total grow only after those
                            // callbacks succeed, so a callback exception leaves the counts
                            // unchanged and the catch below records a failure instead.
                            if (imageSizeErr == 0)
                            {
                                task.CallBack.SetTaskItemTotalSize(iTaskID, item.StrUuid, bakCtx.TotalSize);
                                task.CallBack.SetTaskItemResult(iTaskID, item.StrUuid, (int)emTaskResult.emTaskResultSuccess, 0, "success");
                                //数据回写
                                task.CallBack.SetTaskItemBackupDetail(iTaskID, GetMachineDetail(item, bakCtx, 0));
                                task.SuccessCount++;
                                task.AddTotalSize(bakCtx.TotalSize);

                            }
                            else
                            {
                                // The backup code and message from HostManager are passed through
                                // unchanged as the item's error.
                                task.CallBack.SetTaskItemResult(iTaskID, item.StrUuid, (int)emTaskResult.emTaskResultFail, imageSizeErr, strTemp);
                                task.FailedCount++;
                            }
                        }

                        //生成进度条更新数据
                        if (imageSizeErr != 0 && !(imageSizeErr == (int)emErrorCode.HypervTaskCancelled && task.TaskStatus == 5))
                        {
                            // A failed item still counts as fully done for overall progress, so
                            // the bar keeps moving. For example, with 3 VMs a failure adds the
                            // full 33 share. Successful items are not counted here, because their
                            // share arrives through progress events.
                            CalTotalPercent(task, 100, item.StrUuid);
                            task.CallBack.SetTaskCompletedSize(iTaskID, task.TotalPercent);
                        }


                        // The backup never ran because the callback setup failed. The recorded
                        // callback error is reported as the item result.
                        if (imageSizeErr == -1)
                        {
                            imageSizeErr = rowErr;
                            task.CallBack.SetTaskItemResult(iTaskID, item.StrUuid, (int)emTaskResult.emTaskResultFail, imageSizeErr, errText);
                            task.FailedCount++;
                        }
                        // If the backup succeeded but the task is being cancelled, the new backup
                        // point is removed, so a cancelled task leaves nothing behind.
                        if (imageSizeErr == 0 && task.TaskStatus == (int)emTaskStat.emTaskStatCancelling)
                            HostManager.Instance.RemoveBackup(item.StrVCenterIP, bakCtx);

                    }
                    catch (Exception ex)
                    {
                        // If any callback in the reporting block throws, one failure result is
                        // still attempted. If that attempt also throws, the error is ignored so
                        // that the next VM still runs.
                        rowErr = (int)emErrorCode.EC_Callback_Set_Task_Failed;
                        errText = string.Format("[Proxy:BackupExec:catch] taskID:{0}, ErrorCode:{1} =>set task item result failed:{2}",
                                                iTaskID, rowErr, ex.Message);
                        bakCtx.Logs.Add(errText);
                        try
                        {
                            task.CallBack.SetTaskItemResult(iTaskID, item.StrUuid, (int)emTaskResult.emTaskResultFail, rowErr, errText);
                            task.FailedCount++;
                        }
                        catch
                        {
                        }
                    }
                    // Logs are written per VM and then cleared, so a long task does not keep every
                    // VM's log in memory until the end.
                    LogManager.Instance.WriteInfos("BackupExc", bakCtx.Logs);
                    bakCtx.Logs.Clear();
                    bakCtx = null;
                    WinAPI.ClearMemory();
                }
                // This host's VMs are taken out of the id map once they are done; other host groups may still run.
                lock (dicVMachineIDMapUuid)
                    vmes.ForEach(vm => dicVMachineIDMapUuid.Remove(vm.StrRealUuid));
            });

            try
            {
                // The counts decide the result. Some successes together with some failures give
                // partial success. No failures gives success, even when items were skipped. Only
                // failures gives fail.
                if (task.TaskStatus != (int)emTaskStat.emTaskStatCancelling)
                {
                    //备份任务完成
                    task.CallBack.SetTaskCompletedSize(iTaskID, 100);
                    task.CallBack.SetTaskTotalSize(iTaskID, task.TotalSize);
                    task.CallBack.SetTaskStat(iTaskID, emTaskStat.emTaskStatCompleted);
                    if (task.FailedCount > 0 && task.SuccessCount > 0)
                        task.CallBack.SetTaskResult(iTaskID, emTaskResult.emTaskResultPartSuccess, (Int32)emErrorCode.EC_Success, "");
                    else if (task.FailedCount == 0)
                        task.CallBack.SetTaskResult(iTaskID, emTaskResult.emTaskResultSuccess, (Int32)emErrorCode.EC_Success, "success");
                    else
                        task.CallBack.SetTaskResult(iTaskID, emTaskResult.emTaskResultFail, (Int32)emErrorCode.EC_Success, null);
                }
                else
                {
                    // A cancelled task gets only a cancelled result. Its completed size and state
                    // are not sent.
                    task.CallBack.SetTaskResult(iTaskID, emTaskResult.emTaskResultCancelled, (Int32)emErrorCode.EC_Success, null);
                }
            }
            catch (Exception ex)
            {
                // A callback failure here returns an error code, but the finally still clears the
                // task before the method returns.
                LogManager.Instance.WriteError("BackupExec", string.Format("taskID:{0}=>set task result failed:{1}", iTaskID, ex.Message));
                return (int)emErrorCode.EC_Callback_Set_Task_Failed;
            }
            finally
            {
                // ClearTask ends the callback and removes the task, so later progress events for
                // this id are dropped.
                ClearTask(iTaskID, task.CallBack);
            }
            WinAPI.ClearMemory();
            LogManager.Instance.WriteInfo("BackupExec", string.Format("Backup finish, TaskID:{0}", iTaskID));

            return (int)emErrorCode.EC_Success;
        }

        /// <summary>
        /// 备份v2.0版本实现
        /// </summary>
        /// <param name="iTaskID"></param>
        /// <param name="execParam"></param>
        /// <returns></returns>
        static public int BackupExecV2(int iTaskID, VMBackupExecParamV2 execParam)
        {

            LogManager.Instance.WriteInfo("BackupExecV2", string.Format("begin exec backup taskID:{0}", iTaskID));
            // Log lines are gathered in one list and written once at the end under a single
            // category, framed by start and end markers.
            List<string> logs = new List<string>();
            logs.Add(string.Format("_StartTask_{0}_BackupExecV2", iTaskID));
            WelbelorTask task = null;
            // error and err are shared by all host groups. They become the method's return value
            // and, when every VM fails, the code and text of the task result.
            int error = (int)emErrorCode.EC_Success;
            string err = "";
            try
            {
                // The V2 check skips the per-VM host IP and user name, because V2 always connects
                // to the local host.
                if (!DataCheck(execParam, logs))
                {
                    error = (int)emErrorCode.EC_Param_Error;
                    // On a parameter error, the last log line, which DataCheck has just written,
                    // becomes the error text.
                    err = logs[logs.Count - 1];
                    // Returning here leaves the method before InitTask, so no task is registered,
                    // and the reporting and log-writing steps at the end do not run.
                    return error;
                }
                //Hyper-V计算百分比
                decimal vmPercent = Math.Floor(100 / (decimal)execParam.BackupVMs.Count);
                // V2 always connects to and backs up through the local Hyper-V host, whatever
                // StrVCenterIP the item names. StrVCenterIP is used only for grouping.
                string hyperVHostIP = "localhost";
                // An empty callback IP makes InitTask use the configured server address.
                string callBackIp = "";

                error = InitTask(iTaskID, vmPercent, "BackupExecV2", callBackIp);

                if (error != (int)emErrorCode.EC_Success)
                {
                    err = string.Format("init task failed: errcode:{0}", error);
                    logs.Add(err);
                    return error;
                }

                // The task reference is taken once here and captured by the parallel lambda.
                task = dicTask[iTaskID];
                //根据虚拟机上的hyper-V分组
                var centerIps = execParam.BackupVMs.GroupBy(vm => vm.StrVCenterIP).ToList();
                ParallelOptions parallelOptions = new ParallelOptions();
                parallelOptions.MaxDegreeOfParallelism = 10;
                // Up to 10 hosts run at once. VMs on the same host are processed serially.
                Parallel.ForEach(centerIps, parallelOptions, center =>
                {
                    //同一台center的下的虚机串行执行
                    var vmes = center.ToList();
                    // V2 has no group-level cancel check. The first check in the loop covers both
                    // the first VM and the later ones.
                    foreach (var item in vmes)
                    {
                        //取消时直接退出
                        if (task.TaskStatus == (int)emTaskStat.emTaskStatCancelling)
                        {
                            // Cancellation sets the shared error to HypervTaskCancelled and stops
                            // this group. Other groups stop at their own next check.
                            err = "task is cancelled";
                            logs.Add(err);
                            error = (int)emErrorCode.HypervTaskCancelled;
                            break;
                        }

                        // rowErr tracks setup failures for this item only, while the shared error
                        // keeps the latest code from any group.
                        int rowErr = (int)emErrorCode.EC_Success;
                        if (string.IsNullOrEmpty(item.StrRealUuid))
                            item.StrRealUuid = item.StrUuid;
                        // A bare drive letter gets a trailing '\' so Path.Combine produces a
                        // rooted path.
                        if (execParam.BackupStorage.StrUriPath.EndsWith(":"))
                            execParam.BackupStorage.StrUriPath += "\\";
                        //修正连续的\\
                        item.StrBackupFolder = item.StrBackupFolder.Replace("\\\\", "\\");


                        // BackupPath starts as the storage path joined with the item folder. It is
                        // replaced by the target path if an iSCSI target is created below.
                        BackupContext bakCtx = new BackupContext()
                        {
                            iTaskID = iTaskID,
                            BackupPath = Path.Combine(execParam.BackupStorage.StrUriPath, item.StrBackupFolder),
                            UserName = execParam.BackupStorage.StrUserName,
                            Password = execParam.BackupStorage.StrPassword,
                            VMId = item.StrRealUuid,
                            StoreType = GetStoreType(execParam.BackupStorage.ITargetType),
                            VmPercent = vmPercent,
                            IsFullbackup = item.BackupMode == (int)e_BackupMode.e_Backup_Full,
                            BackupDate = Utils.GetCSharpDateTime(execParam.IBackuptime),
                            BackupTime = execParam.StrBackuptime,
                            CurrentTask = task,
                            StoreVersion = StorageVersion.v2
                        };

                        // Only incremental items that name a dependent point get a parent. A full
                        // backup, or an incremental one without a dependent point, leaves
                        // ParentFile as constructed.
                        if (!bakCtx.IsFullbackup && item.DependePoint != null)
                        {
                            bool isParFull = item.DependePoint.IBackupMode == (int)e_BackupMode.e_Backup_Full;
                            // The parent folder name is "<backup time> FULL" or "<backup time>
                            // INCR". This must match the folder name CreateIscsi builds for new
                            // points, or the incremental chain cannot find its parent.
                            bakCtx.ParentFile = Path.Combine(bakCtx.BackupPath, item.DependePoint.StrBackupTime + (isParFull ? " FULL" : " INCR"));
                        }

                        bakCtx.Logs.Add(string.Format("taskID:{0}=>Start backup VM:{1}", iTaskID, item.StrUuid));
                        try
                        {
                            // As in BackupExec, the item is marked running with a total of 100
                            // before any storage work, so a failure in setup is still reported
                            // against a running item.
                            task.CallBack.SetTaskItemStat(iTaskID, item.StrUuid, emTaskStat.emTaskStatRunning);
                            task.CallBack.SetTaskItemTotalSize(iTaskID, item.StrUuid, 100);
                            // The real id is mapped to the item uuid for progress events. The
                            // entry is removed under lock at the end of this item.
                            lock (dicVMachineIDMapUuid)
                                dicVMachineIDMapUuid.Add(item.StrRealUuid, item.StrUuid);
                        }
                        catch (Exception ex)
                        {
                            // A callback failure sets both the item error and the shared error.
                            // The err text is later sent as the item's error message.
                            error = rowErr = (int)emErrorCode.EC_Callback_Set_Task_Failed;
                            err = string.Format("[Proxy:BackupExec2] taskID:{0}, ErrorCode:{1} =>backup VM:{2} failed: Invoke callback failed:{3}",
                                                        iTaskID, rowErr, item.StrRealUuid, ex.Message);
                            bakCtx.Logs.Add(err);

                        }
                        // imageSizeErr stays -1 unless the backup call ran. portUsed stays 0
                        // unless an iSCSI target is in use, and only a nonzero portUsed leads to
                        // target removal afterwards.
                        int imageSizeErr = -1;
                        int portUsed = 0;
                        if (rowErr == (int)emErrorCode.EC_Success)
                        {
                            //创建iscsi
                            if (execParam.BackupStorage.StrUriPath.ToLower().StartsWith("iscsi:"))
                            {
                                // An "iscsi:" store path, matched case-insensitively, means the
                                // target is given in the request, so no target is created here.
                                bakCtx.StoreType = StoreType.iSCSI;
                                // The port is the text between the second colon and the next
                                // backslash, so "iscsi:host:3260\vol" gives 3260. Because portUsed
                                // then becomes nonzero, this supplied target is also removed after
                                // the backup, named by BackupPath.
                                bakCtx.Logs.Add("backupImageType:iSCSI");
                                //获取输入的target的端口
                                int.TryParse(execParam.BackupStorage.StrUriPath.Split(':')[2].Split('\\')[0], out portUsed);
                                //测试iSCSI客户端
                                string testOut = "";
                                // The local iSCSI initiator must be usable before the supplied
                                // target is used. If it is not, the item fails and the backup call
                                // is skipped.
                                if (!ShareManager.TestIscsiClient(out testOut))
                                {
                                    err = "[Proxy:BackupExec2] Startup iSCSI client service failed." + testOut;
                                    bakCtx.Logs.Add(err);

                                    error = rowErr = (Int32)emErrorCode.EC_Machine_Backup_Failed;
                                }

                            }
                            else
                            {
                                // canAceess and isLocal drive the choice between writing to the
                                // store directly and switching to a temporary iSCSI target.
                                bool canAceess = false;
                                bool isLocal = false;
                                // Only SMB stores are probed. Local, SAN and unknown stores keep
                                // canAceess false and go straight to the local-host check, so a
                                // local-type store whose server is another machine is also written
                                // through an iSCSI target.
                                if (bakCtx.StoreType == StoreType.SMB)
                                {
                                    bakCtx.Logs.Add("backupImageType:Remote");
                                    canAceess = ShareManager.TestShare(execParam.BackupStorage.StrUriPath, execParam.BackupStorage.StrUserName, execParam.BackupStorage.StrPassword, bakCtx.Logs);
                                    bakCtx.Logs.Add("can access:" + (canAceess ? "true" : "false"));
                                }
                                else
                                {
                                    bakCtx.Logs.Add("backupImageType:local");
                                }
                                // The server's address is checked for being local only when the
                                // share could not be reached.
                                if (!canAceess)
                                {
                                    isLocal = ShareManager.CheckLocalIP(callBackAddr, bakCtx.Logs);
                                    bakCtx.Logs.Add("host is local:" + (isLocal ? "true" : "false"));
                                }

                                // The backup switches to a temporary iSCSI target only when all
                                // three hold: the share is unreachable (or the store is not SMB),
                                // an iSCSI port is configured, and the server is not this machine.
                                if (!canAceess && callIscsiPort > 0 && !isLocal)
                                {
                                    // From here the backup goes through iSCSI, provided the
                                    // initiator test passes and the target is created.
                                    bakCtx.Logs.Add("test conn failed,switch to isc.");
                                    string testOut = "";
                                    if (!ShareManager.TestIscsiClient(out testOut))
                                    {
                                        err = "[Proxy:BackupExec2] Test iSCSI client service failed." + testOut;
                                        bakCtx.Logs.Add("Test iSCSI client service failed.." + testOut);
                                        error = rowErr = (Int32)emErrorCode.EC_Machine_Backup_Failed;
                                    }
                                    else
                                    {
                                        // StoreType is switched to iSCSI before the target is
                                        // created. If creation then fails, the item fails before
                                        // the backup call runs.
                                        bakCtx.StoreType = StoreType.iSCSI;
                                        // Elapsed time is taken from the difference in ticks and
                                        // logged as hours:minutes:seconds.milliseconds around each
                                        // target creation.
                                        DateTime dtS = DateTime.Now;
                                        bakCtx.Logs.Add("begin isc" + dtS.ToString("yyyy-MM-dd HH:mm:ss"));
                                        // On success CreateIscsi replaces BackupPath with the
                                        // target path and sets DiskSpace. On failure BackupPath is
                                        // left unchanged.
                                        var iscTarget = CreateIscsi(bakCtx, callBackAddr, (int)callIscsiPort);
                                        var ts = new TimeSpan(DateTime.Now.Ticks - dtS.Ticks);
                                        bakCtx.Logs.Add(string.Format("end isc,t={0}:{1}:{2}.{3}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds));
                                        //特殊错误码  inc转full
                                        if (iscTarget.Item1 == 1111)
                                        {
                                            // On code 1111 the request is retried as a full
                                            // backup. IsFullbackup and IsINC2FULL are set and
                                            // ParentFile is cleared, so the second "CB:" request
                                            // names a "FULL" folder with no parent.
                                            dtS = DateTime.Now;
                                            bakCtx.Logs.Add("begin isc" + dtS.ToString("yyyy-MM-dd HH:mm:ss"));
                                            bakCtx.IsFullbackup = true;
                                            bakCtx.IsINC2FULL = true;
                                            bakCtx.ParentFile = "";
                                            iscTarget = CreateIscsi(bakCtx, callBackAddr, (int)callIscsiPort);
                                            ts = new TimeSpan(DateTime.Now.Ticks - dtS.Ticks);
                                            bakCtx.Logs.Add(string.Format("end isc,t={0}:{1}:{2}.{3}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds));
                                        }

                                        //创建分享结果判断
                                        if (iscTarget.Item1 != (int)emErrorCode.EC_Success)
                                        {
                                            // If the retried full backup also fails with 1111, a
                                            // dedicated error code is reported so it is not
                                            // confused with the first attempt.
                                            if (iscTarget.Item1 == 1111)
                                                error = rowErr = (Int32)emErrorCode.HypervIsc2FullFail;
                                            else
                                                error = rowErr = iscTarget.Item1;
                                            // err first holds the service text for the log line.
                                            // It then gains a prefix before it is sent as the
                                            // item's error message.
                                            err = iscTarget.Item2;
                                            bakCtx.Logs.Add(string.Format("create isc failed,errCode:{0},msg:{1}", rowErr, err));
                                            err = "[Proxy:BackupExec2] create iscsi:" + err;

                                        }
                                        else
                                        {
                                            // A nonzero portUsed marks that a target exists and
                                            // must be removed after the backup.
                                            portUsed = callIscsiPort;
                                            // The log records the target path now held in
                                            // BackupPath and the disk space that the service
                                            // reported.
                                            bakCtx.Logs.Add(string.Format("create isc OK:{0},DiskSpace:{1}", bakCtx.BackupPath, bakCtx.DiskSpace));
                                        }
                                    }
                                }
                            }


                            //backup
                            if (rowErr == (int)emErrorCode.EC_Success)
                            {
                                // The backup runs only if every setup step, including callbacks,
                                // the initiator test and target creation, left rowErr at success.
                                bakCtx.Logs.Add(" begin exec backup " + item.StrRealUuid);
                                try
                                {
                                    //连接到虚拟主机
                                    bool success = HostManager.Instance.InitHyperVManager(hyperVHostIP, item.StrVCenterUserName, item.StrVCenterPassword, 0, false);

                                    // The connection always goes to the local host with the item's
                                    // credentials. A false result becomes a connection failure
                                    // code.
                                    if (success)
                                    {
                                        // BackupVmStartV2 returns a code and a message. Both the
                                        // shared error and imageSizeErr take the code, and err
                                        // takes the message or an empty string.
                                        var result = HostManager.Instance.BackupVmStartV2(hyperVHostIP, bakCtx);
                                        error = imageSizeErr = result.Item1;
                                        err = result.Item2 ?? "";
                                        if (error == (int)emErrorCode.EC_Success)
                                            bakCtx.Logs.Add(string.Format(" Backup success: totalSize:{0}",  bakCtx.TotalSize));
                                        else
                                            bakCtx.Logs.Add("Backup Failed,Error:" + err);

                                    }
                                    else
                                    {
                                        // The shared error receives the connection failure too, so
                                        // a task in which every VM fails returns it.
                                        error = imageSizeErr = (int)emErrorCode.EC_Conn_Device_Failed;
                                        err = string.Format("[Proxy:BackupExec2] Backup failed:Code{0},Init hyper-V host failed.invalid user or password.",imageSizeErr);
                                        bakCtx.Logs.Add(err);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // An exception from the backup call is caught per item, so one
                                    // VM's crash does not stop the rest of its group.
                                    error = imageSizeErr = (int)emErrorCode.EC_HyperV_Backup_Failed;
                                    err = string.Format("[Proxy:BackupExec2:start] Backup failed:Code:{0},unknown reason:{1}",imageSizeErr,ex.Message);
                                    bakCtx.Logs.Add(err);
                                }
                            }
                        }
                        //移除iscsi
                        if (imageSizeErr >= 0 && portUsed > 0)
                        {
                            // Removal runs whenever the backup call returned a code and a target
                            // port is known. If a setup step failed, imageSizeErr is still -1 and
                            // no removal is attempted.
                            DateTime dtB = DateTime.Now;
                            bakCtx.Logs.Add("begin isc rm" + dtB.ToString("yyyy-MM-dd HH:mm:ss"));

                            // The delete flag is "0" after a successful backup and "1" after a
                            // failed one, so the service can keep or discard the image. Inc2Full
                            // adds the "I2F" marker.
                            var iscRM = RemoveIscsi(bakCtx.BackupPath, callBackAddr, portUsed, imageSizeErr == 0 ? "0" : "1", bakCtx.IsINC2FULL);

                            TimeSpan ts = new TimeSpan(DateTime.Now.Ticks - dtB.Ticks);



                            // The synthetic event goes through the generic progress branch of
                            // Instance_TaskProcessNotice, which looks up the VM id in the map. The
                            // entry is still present here because it is removed only at the end of
                            // the item.
                            if (imageSizeErr == 0)
                            {
                                // A synthetic 100% progress event is raised for the VM, so its
                                // item progress reaches 100 after the target is removed.
                                Instance_TaskProcessNotice(null, new BackupProcessNoticeEvent()
                                {
                                    Action = "Backup",
                                    VMID = bakCtx.VMId,
                                    TaskID = iTaskID,
                                    CompletePercent =100
                                });
                            }

                            // The service's reported image size is logged before it is compared,
                            // so a 0 size from a failed removal is visible in the log.
                            bakCtx.Logs.Add("imageSize:" + iscRM.Item2);
                            // The image size reported when the target is removed replaces
                            // TotalSize only when it is positive.
                            if (iscRM.Item2 > 0)
                                bakCtx.TotalSize = iscRM.Item2;

                            bakCtx.Logs.Add(string.Format("end isc rm,t={0}:{1}:{2}.{3}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds));
                            if (!string.IsNullOrEmpty(iscRM.Item1))
                                bakCtx.Logs.Add("Remove iscsi target failed:" + iscRM.Item1);
                        }

                        try
                        {
                            //Cancel的场景很多，设置item的状态，任务执行完了统一处理
                            if (imageSizeErr >= 0 && !(imageSizeErr == (int)emErrorCode.HypervTaskCancelled && task.TaskStatus == 5))
                            {
                                // The same reporting rules as BackupExec apply, but the detail is
                                // written with data format 3.
                                task.CallBack.SetTaskItemStat(iTaskID, item.StrUuid, emTaskStat.emTaskStatCompleted);
                                if (imageSizeErr == 0)
                                {
                                    bakCtx.Logs.Add("sendSize:" + bakCtx.TotalSize);

                                    task.CallBack.SetTaskItemTotalSize(iTaskID, item.StrUuid, bakCtx.TotalSize);
                                    task.CallBack.SetTaskItemResult(iTaskID, item.StrUuid, (int)emTaskResult.emTaskResultSuccess, 0, "success");
                                    //数据回写
                                    task.CallBack.SetTaskItemBackupDetail(iTaskID, GetMachineDetail(item, bakCtx, dataFormat: 3));
                                    task.SuccessCount++;
                                    task.AddTotalSize(bakCtx.TotalSize);

                                }
                                else
                                {
                                    // The shared error, which holds this item's backup code at
                                    // this point, is sent as the item's error code together with
                                    // err.
                                    task.CallBack.SetTaskItemResult(iTaskID, item.StrUuid, (int)emTaskResult.emTaskResultFail, error, err);
                                    task.FailedCount++;

                                }
                            }
                            // The backup never started but a setup step failed (callback, iSCSI
                            // client, or target creation). The stored setup error is reported as
                            // the item result.
                            if (imageSizeErr == -1 && rowErr > 0)
                            {
                                task.CallBack.SetTaskItemResult(iTaskID, item.StrUuid, (int)emTaskResult.emTaskResultFail, rowErr, err);
                                task.FailedCount++;
                            }

                            //生成进度条更新数据
                            if (imageSizeErr != 0 && !(imageSizeErr == (int)emErrorCode.HypervTaskCancelled && task.TaskStatus == 5))
                            {
                                // A failed item adds its full share to overall progress. For
                                // example, with 4 VMs a failure adds 25.
                                CalTotalPercent(task, 100, item.StrUuid);
                                task.CallBack.SetTaskCompletedSize(iTaskID, task.TotalPercent);
                            }

                            // A point finished during cancellation is removed again.
                            if (imageSizeErr == 0 && task.TaskStatus == (int)emTaskStat.emTaskStatCancelling)
                                HostManager.Instance.RemoveBackup(item.StrVCenterIP, bakCtx);

                        }
                        catch (Exception ex)
                        {
                            // A reporting failure here is only logged. Unlike BackupExec, no
                            // failure result is sent and FailedCount is not raised.
                            rowErr = (int)emErrorCode.EC_Callback_Set_Task_Failed;
                            err = string.Format("[Proxy:BackupExec2:catch] taskID:{0}, ErrorCode:{1} =>set task item result failed:{2}",
                                                    iTaskID, rowErr, ex.Message);
                            bakCtx.Logs.Add(err);

                        }
                        // Once any VM in the task has succeeded, the method's return value is 0.
                        // Otherwise it is the last item's backup result.
                        error = task.SuccessCount > 0 ? 0 : imageSizeErr;
                        // This item's log lines are appended to the task log and then cleared from
                        // the context.
                        logs.AddRange(bakCtx.Logs);
                        bakCtx.Logs.Clear();
                        bakCtx = null;
                        WinAPI.ClearMemory();
                        // Parallel host groups share the map, so removal is done under lock.
                        lock (dicVMachineIDMapUuid)
                        {
                            dicVMachineIDMapUuid.Remove(item.StrRealUuid);
                        }
                    }

                });
            }
            catch (Exception ex)
            {
                // An exception escaping the parallel loop, such as one from a malformed iSCSI
                // path, arrives here wrapped in an AggregateException. Its message is logged, and
                // the task is still finalised below.
                error = (int)emErrorCode.EC_HyperV_Backup_Failed;
                logs.Add("execute backup failed:" + ex.Message);
                err = "[BakV2]4017 execute backup ex:" + ex.Message;
            }

            try
            {
                if (task.TaskStatus != (int)emTaskStat.emTaskStatCancelling)
                {

                    //备份任务完成
                    task.CallBack.SetTaskCompletedSize(iTaskID, 100);
                    task.CallBack.SetTaskTotalSize(iTaskID, task.TotalSize);
                    task.CallBack.SetTaskStat(iTaskID, emTaskStat.emTaskStatCompleted);
                    // Unlike BackupExec, a total failure carries the last shared error code and
                    // text, and a cancel carries HypervTaskCancelled with a message.
                    if (task.FailedCount > 0 && task.SuccessCount > 0)
                        task.CallBack.SetTaskResult(iTaskID, emTaskResult.emTaskResultPartSuccess, (Int32)emErrorCode.EC_Success, "");
                    else if (task.FailedCount == 0)
                        task.CallBack.SetTaskResult(iTaskID, emTaskResult.emTaskResultSuccess, (Int32)emErrorCode.EC_Success, "success");
                    else
                        task.CallBack.SetTaskResult(iTaskID, emTaskResult.emTaskResultFail, (Int32)error, err);
                }
                else
                {
                    task.CallBack.SetTaskResult(iTaskID, emTaskResult.emTaskResultCancelled, (Int32)emErrorCode.HypervTaskCancelled, "task has been cancel.");
                }
            }
            catch (Exception ex)
            {
                logs.Add(string.Format("taskID:{0}=>set task result failed:{1}", iTaskID, ex.Message));
            }
            finally
            {
                // The task is cleared even if the result callbacks failed. The failure has already
                // been logged above.
                ClearTask(iTaskID, task.CallBack);
            }

            WinAPI.ClearMemory();
            //End log
            logs.Add(string.Format("Backup finish, TaskID:{0}", iTaskID));
            logs.Add(string.Format("_EndTask_{0}_BackupExecV2", iTaskID));
            LogManager.Instance.WriteInfos("BackupExcV2", logs);
            // The returned code is the shared error after all groups finished, so it may come from
            // whichever group wrote last.
            return error;
        }

        /// <summary>
        /// 根据参数恢复虚拟机
        /// </summary>
        /// <param name="iTaskID"></param>
        /// <param name="execParam"></param>
        /// <returns></returns>
        static public int RecoveryExec(int iTaskID, VMRestoreExecParam execParam)
        {
            LogManager.Instance.WriteInfo("RecoveryExec", string.Format("begin exec restore taskID:{0}", iTaskID));


            // This context only collects validation messages. Per-VM contexts are built by
            // GetRestoreContext.
            RestoreContext context = new RestoreContext();
            if (!DataCheck(execParam, context))
            {
                LogManager.Instance.WriteInfos("RecoveryExec", context.Logs);
                // Restore validation failures return EC_RestoreParam_Invalid rather than
                // EC_Param_Error.
                return (int)emErrorCode.EC_RestoreParam_Invalid;
            }
            // Each VM's share of 100 is floored, as in backup. DataCheck has already rejected an
            // empty list.
            decimal vmPercent = Math.Floor(100 / (decimal)execParam.ListVMs.Count);

            // The callback goes to localhost rather than to the configured server address.
            int taskMsg = InitTask(iTaskID, vmPercent, "RecoveryExec", "localhost");

            if (taskMsg != (int)emErrorCode.EC_Success)
            {
                return taskMsg;
            }

            WelbelorTask task = dicTask[iTaskID];

            // Up to 10 target hosts are restored in parallel. Each host's VMs are restored
            // serially.
            var centerIps = execParam.ListVMs.GroupBy(vm => vm.StrTargetVCenterIP).ToList();
            ParallelOptions parallelOptions = new ParallelOptions();
            parallelOptions.MaxDegreeOfParallelism = 10;
            Parallel.ForEach(centerIps, parallelOptions, center =>
            {
                // A cancel seen before a group starts skips the group, and its items get no
                // result.
                if (task.TaskStatus == (int)emTaskStat.emTaskStatCancelling)
                {
                    return;
                }
                var vmes = center.ToList();
                foreach (var item in vmes)
                {
                    // Each VM checks for cancellation first, so a running restore always finishes.
                    if (task.TaskStatus == (int)emTaskStat.emTaskStatCancelling)
                    {
                        break;
                    }
                    string centerIP = item.StrTargetVCenterIP;
                    int rowErr = (int)emErrorCode.EC_Success;
                    // GetRestoreContext builds the chain of backup points ending with the selected
                    // one. It also edits the item's storage path and folder in place.
                    RestoreContext resCtx = GetRestoreContext(item, iTaskID);
                    resCtx.CurrentTask = task;

                    try
                    {
                        task.CallBack.SetTaskItemStat(iTaskID, item.StrSrcUuid, emTaskStat.emTaskStatRunning);
                        task.CallBack.SetTaskItemTotalSize(iTaskID, item.StrSrcUuid, 100);
                        lock (dicVMachineIDMapUuid)
                            dicVMachineIDMapUuid.Add(item.StrSrcRealUuid, item.StrSrcUuid);
                    }
                    catch (Exception ex)
                    {
                        rowErr = (int)emErrorCode.EC_Callback_Set_Task_Failed;
                        resCtx.Logs.Add(string.Format("taskID:{0}, ErrorCode:{1} =>Restore VM:{2} failed: Invoke callback failed:{3}",
                                               iTaskID, rowErr, item.StrSrcRealUuid, ex.Message));
                    }

                    int imageSizeErr = -1;
                    string strTemp = "";
                    if (rowErr == (int)emErrorCode.EC_Success)
                    {
                        resCtx.Logs.Add(" begin exec restore " + item.StrSrcRealUuid);
                        try
                        {
                            // The restore proceeds whatever InitHyperVManager returns. The item's
                            // outcome comes only from RestoreVirtualMachine's code or an
                            // exception.
                            HostManager.Instance.InitHyperVManager(centerIP, item.StrTargetVCenterUserName, item.StrTargetVCenterPassword);
                            var result = HostManager.Instance.RestoreVirtualMachine(centerIP, resCtx);
                            imageSizeErr = result.Item1;
                            strTemp = result.Item2 ?? "";

                            resCtx.Logs.Add(string.Format(" exec restore Result: {0} {1}", imageSizeErr, strTemp));
                        }
                        catch (Exception ex)
                        {
                            imageSizeErr = (int)emErrorCode.EC_HyperV_Restore_Failed;
                            resCtx.Logs.Add(string.Format(" ErrorCode:{0} =>exec failed:{1}", imageSizeErr, ex.Message));
                        }
                    }

                    try
                    {
                        // A cancel result raised while the task status is 5 is left to the final
                        // task result.
                        if (imageSizeErr >= 0 && !(imageSizeErr == (int)emErrorCode.HypervTaskCancelled && task.TaskStatus == 5))
                        {
                            // The same rules as backup apply. A non-negative code marks the item
                            // completed, unless it is a cancel code while the task status is 5.
                            task.CallBack.SetTaskItemStat(iTaskID, item.StrSrcUuid, emTaskStat.emTaskStatCompleted);
                            if (imageSizeErr == 0)
                            {
                                task.SuccessCount++;
                                task.AddTotalSize(resCtx.TotalSize);
                                task.CallBack.SetTaskItemTotalSize(iTaskID, item.StrSrcUuid, resCtx.TotalSize);
                                task.CallBack.SetTaskItemResult(iTaskID, item.StrSrcUuid, (int)emTaskResult.emTaskResultSuccess, 0, "success");
                            }
                            else
                            {
                                task.FailedCount++;
                                task.CallBack.SetTaskItemResult(iTaskID, item.StrSrcUuid, (int)emTaskResult.emTaskResultFail, imageSizeErr, strTemp);
                            }
                        }
                        //生成进度条更新数据
                        if (imageSizeErr != 0 && !(imageSizeErr == (int)emErrorCode.HypervTaskCancelled && task.TaskStatus == 5))
                        {
                            // A failed restore adds its full share to overall progress, so the
                            // total still reaches each VM's share.
                            CalTotalPercent(task, 100, item.StrSrcUuid);
                            task.CallBack.SetTaskCompletedSize(iTaskID, task.TotalPercent);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Reporting failures are only logged. The item gets no failure result and
                        // FailedCount is not raised.
                        rowErr = (int)emErrorCode.EC_Callback_Set_Task_Failed;
                        resCtx.Logs.Add(string.Format("taskID:{0}, ErrorCode:{1} =>set task item result failed:{2}",
                                                iTaskID, rowErr, ex.Message));
                    }
                    LogManager.Instance.WriteInfos("RecoveryExec", resCtx.Logs);
                    resCtx.Logs.Clear();

                    //清除内存里该item里context的内存
                    System.GC.Collect();
                }
                // This host's VMs are taken out of the id map once they are done; other host groups may still run.
                lock (dicVMachineIDMapUuid)
                    vmes.ForEach(vm => dicVMachineIDMapUuid.Remove(vm.StrSrcRealUuid ?? ""));
            });


            try
            {
                if (task.TaskStatus != (int)emTaskStat.emTaskStatCancelling)
                {
                    //恢复任务完成
                    task.CallBack.SetTaskCompletedSize(iTaskID, 100);
                    task.CallBack.SetTaskTotalSize(iTaskID, task.TotalSize);
                    task.CallBack.SetTaskStat(iTaskID, emTaskStat.emTaskStatCompleted);
                    // A total failure is sent with the fixed code 4054 rather than the last item's
                    // error.
                    if (task.FailedCount > 0 && task.SuccessCount > 0)
                        task.CallBack.SetTaskResult(iTaskID, emTaskResult.emTaskResultPartSuccess, (Int32)emErrorCode.EC_Success, "");
                    else if (task.FailedCount == 0)
                        task.CallBack.SetTaskResult(iTaskID, emTaskResult.emTaskResultSuccess, (Int32)emErrorCode.EC_Success, "success");
                    else
                        task.CallBack.SetTaskResult(iTaskID, emTaskResult.emTaskResultFail, 4054, null);
                }
                else
                {
                    // A cancelled task gets only a cancelled result, with no completed size or
                    // state.
                    task.CallBack.SetTaskResult(iTaskID, emTaskResult.emTaskResultCancelled, (Int32)emErrorCode.EC_Success, null);
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.WriteError("RecoveryExec", string.Format("taskID:{0}=>set task result failed:{1}", iTaskID, ex.Message));
                return (int)emErrorCode.EC_Callback_Set_Task_Failed;
            }
            finally
            {
                ClearTask(iTaskID, task.CallBack);
            }
            WinAPI.ClearMemory();

            // Success is returned whenever the final callbacks went through, even if every VM
            // failed. Per-VM results reach the server only through the callbacks.
            return (int)emErrorCode.EC_Success;
        }

        /// <summary>
        /// 恢复2.0接口
        /// </summary>
        /// <param name="iTaskID"></param>
        /// <param name="execParam"></param>
        /// <returns></returns>
        static public int RecoveryExecV2(int iTaskID, VMRestoreExecParamV2 execParam)
        {
            LogManager.Instance.WriteInfo("RecoveryExecV2", string.Format("begin exec restore taskID:{0}", iTaskID));

            // Log lines are gathered in one list and written after the finally, framed by start
            // and end markers.
            List<string> logs = new List<string>();
            int error = 0;
            WelbelorTask task = null;
            // V2 restore always runs against the local Hyper-V host.
            const string hyperVHostIP = "localhost";
            // The whole run, including the final result callbacks, sits in one try, so an
            // exception skips the result callbacks but the finally still clears the task.
            try
            {
                logs.Add(string.Format("_StartTask_{0}_RecoveryExecV2", iTaskID));
                // Returning here still runs the finally, which skips ClearTask because task is
                // null. The method then leaves before the closing log writes.
                if (!DataCheck(execParam, logs))
                {
                    error = (int)emErrorCode.EC_RestoreParam_Invalid;
                    return error;
                }
                decimal vmPercent = Math.Floor(100 / (decimal)execParam.ListVMs.Count);

                string callBackIp = "";
                // The method tag passed to InitTask only labels its error logs.
                error = InitTask(iTaskID, vmPercent, "RecoveryExec", callBackIp);


                if (error != (int)emErrorCode.EC_Success)
                {
                    logs.Add("init task failed.errorCode:" + error);
                    return error;
                }

                task = dicTask[iTaskID];
                //按目标主机分组
                var centerIps = execParam.ListVMs.GroupBy(vm => vm.StrTargetVCenterIP).ToList();
                ParallelOptions parallelOptions = new ParallelOptions();
                parallelOptions.MaxDegreeOfParallelism = 10;
                Parallel.ForEach(centerIps, parallelOptions, center =>
                {
                    //同一台center的下的虚机串行执行

                    var vmes = center.ToList();
                    foreach (var item in vmes)
                    {
                        // A cancel leaves the whole group, not just the loop. Each earlier item
                        // has already removed its own map entry, so none are left behind.
                        if (task.TaskStatus == (int)emTaskStat.emTaskStatCancelling)
                        {
                            error = (int)emErrorCode.HypervTaskCancelled;
                            logs.Add("task is cancelled");
                            return;
                        }

                        int rowErr = (int)emErrorCode.EC_Success;
                        RestoreContext resCtx = GetRestoreContext(item, iTaskID);
                        resCtx.CurrentTask = task;
                        // The V2 storage version is set on the context before any storage work, so
                        // it applies to both the direct and the iSCSI path.
                        resCtx.StoreVersion = StorageVersion.v2;
                        // sTargetUuid is the key for the progress map. When GetRestoreContext left
                        // VMId empty, it is also the VM id: the real source uuid if present,
                        // otherwise the item uuid.
                        string sTargetUuid = string.IsNullOrEmpty(item.StrSrcRealUuid) ? item.StrSrcUuid : item.StrSrcRealUuid;
                        if (string.IsNullOrEmpty(resCtx.VMId))
                            resCtx.VMId = sTargetUuid;

                        try
                        {
                            task.CallBack.SetTaskItemStat(iTaskID, item.StrSrcUuid, emTaskStat.emTaskStatRunning);
                            task.CallBack.SetTaskItemTotalSize(iTaskID, item.StrSrcUuid, 100);
                            // Restore progress events are keyed by the real source id when one is
                            // set, and by the item uuid otherwise.
                            lock (dicVMachineIDMapUuid)
                                dicVMachineIDMapUuid.Add(sTargetUuid, item.StrSrcUuid);
                        }
                        catch (Exception ex)
                        {
                            error = rowErr = (int)emErrorCode.EC_Callback_Set_Task_Failed;
                            resCtx.Logs.Add(string.Format("taskID:{0}, ErrorCode:{1} =>Restore VM:{2} failed: Invoke callback failed:{3}",
                                                   iTaskID, rowErr, item.StrSrcRealUuid, ex.Message));
                        }

                        // dir names the iSCSI target to remove afterwards. Together with portUsed
                        // it gates removal, and both stay empty unless a target is in use.
                        int imageSizeErr = -1;
                        string strTemp = "";
                        int portUsed = 0;
                        string dir = "";
                        if (rowErr == (int)emErrorCode.EC_Success)
                        {
                            //创建iscsi
                            if (resCtx.LocationType == BackupLocationType.iSCSI)
                            {
                                //解析共享路径中得端口
                                int.TryParse(item.StrBackupFolder.Split(':')[2].Split('\\')[0], out portUsed);
                                dir = item.StrBackupFolder;


                                //测试iSCSI客户端
                                string testOut = "";
                                if (!ShareManager.TestIscsiClient(out testOut))
                                {
                                    resCtx.Logs.Add("Startup iSCSI client service failed." + testOut);
                                    error = rowErr = (Int32)emErrorCode.EC_Machine_Backup_Failed;
                                }


                            }
                            else
                            {
                                // Only SMB locations are probed. Other location types fall through
                                // to the local-host check with canAceess false.
                                bool canAceess = false;
                                bool isLocal = false;
                                if (resCtx.LocationType == BackupLocationType.SMB)
                                    canAceess = ShareManager.TestShare(item.BackupStorage.StrUriPath, item.BackupStorage.StrUserName, item.BackupStorage.StrPassword, resCtx.Logs);

                                //判断是否返回是可用的
                                if (!canAceess)
                                    isLocal = ShareManager.CheckLocalIP(callBackAddr, resCtx.Logs);

                                // The restore switches to iSCSI only if the share is unreachable,
                                // an iSCSI port is configured, and the server is not local.
                                if (!canAceess && callIscsiPort > 0 && !isLocal)
                                {
                                    resCtx.Logs.Add("test conn failed,switch to isc.");
                                    string testOut = "";
                                    if (!ShareManager.TestIscsiClient(out testOut))
                                    {
                                        resCtx.Logs.Add("Startup iSCSI client service failed.." + testOut);
                                        error = rowErr = (Int32)emErrorCode.EC_Machine_Backup_Failed;
                                    }
                                    else
                                    {
                                        // The location type switches to iSCSI before the target is
                                        // created. If creation fails, the item fails before the
                                        // restore runs.
                                        resCtx.LocationType = BackupLocationType.iSCSI;
                                        // The restore overload sends a "CR:" request naming the
                                        // last entry of BackupFileList, which GetRestoreContext
                                        // always makes the selected point.
                                        var iscTarget = CreateIscsi(resCtx, callBackAddr, (int)callIscsiPort);
                                        if (iscTarget.Item1 != (int)emErrorCode.EC_Success)
                                        {
                                            error = rowErr = iscTarget.Item1;
                                            strTemp = iscTarget.Item2;
                                            resCtx.Logs.Add(string.Format("create isc failed,errCode:{0},msg:{1}", rowErr, strTemp));
                                        }
                                        else
                                        {
                                            portUsed = callIscsiPort;
                                            // After the target is created, BackupFileFullFolder
                                            // already points at the selected point. The file names
                                            // are blanked so later path joins do not add the
                                            // folder name a second time.
                                            foreach (var fileInfo in resCtx.BackupFileList)
                                            {
                                                fileInfo.Name = "";
                                            }
                                            // dir keeps the rewritten target path, so the same
                                            // target is removed after the restore.
                                            dir = resCtx.BackupFileFullFolder;
                                            resCtx.Logs.Add("create isc success:" + dir);
                                        }
                                    }
                                }
                            }

                            //restore
                            if (rowErr == (int)emErrorCode.EC_Success)
                            {
                                resCtx.Logs.Add(" begin exec restore " + item.StrSrcRealUuid);
                                try
                                {
                                    // The restore always runs against the local host, whatever
                                    // target center IP the item names. The connection result is
                                    // not consulted.
                                    HostManager.Instance.InitHyperVManager(hyperVHostIP, item.StrTargetVCenterUserName, item.StrTargetVCenterPassword);
                                    var result = HostManager.Instance.RestoreVirtualMachineV2(hyperVHostIP, resCtx);
                                    error = imageSizeErr = result.Item1;
                                    strTemp = result.Item2 ?? "";

                                    resCtx.Logs.Add(string.Format(" exec restore Result: {0} {1}", imageSizeErr, strTemp));
                                }
                                catch (Exception ex)
                                {
                                    error = imageSizeErr = (int)emErrorCode.EC_HyperV_Restore_Failed;
                                    resCtx.Logs.Add(string.Format(" ErrorCode:{0} =>exec failed:{1}", imageSizeErr, ex.Message));
                                }
                            }
                        }
                        //移除iscsi
                        if (imageSizeErr >= 0 && portUsed > 0 && !string.IsNullOrEmpty(dir))
                        {
                            // Removal runs once the restore call returned any code, success or
                            // failure, so the target does not outlive the item.
                            DateTime dtB = DateTime.Now;
                            resCtx.Logs.Add("begin isc rm" + dtB.ToString("yyyy-MM-dd HH:mm:ss"));

                            // Restore targets are always removed with delete flag "2" and no "I2F"
                            // marker.
                            var iscRM = RemoveIscsi(dir, callBackAddr, portUsed, "2", false);

                            TimeSpan ts = new TimeSpan(DateTime.Now.Ticks - dtB.Ticks);



                            resCtx.Logs.Add(string.Format("end isc rm,t={0}:{1}:{2}.{3}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds));


                            // This runs before the success result below, so the item's progress
                            // reaches 100 before it is reported completed.
                            if (imageSizeErr == 0)
                            {
                                // A synthetic 100% progress event is raised so the item progress
                                // completes after the target is removed.
                                Instance_TaskProcessNotice(null, new BackupProcessNoticeEvent()
                                {
                                    Action = "Restore",
                                    VMID = resCtx.VMId,
                                    TaskID = iTaskID,
                                    CompletePercent = 100
                                });
                            }

                            // A failed removal is only logged. It does not change the item result.
                            if (!string.IsNullOrEmpty(iscRM.Item1))
                                resCtx.Logs.Add("Remove iscsi target failed:" + iscRM.Item1);
                        }


                        try
                        {
                            // A cancel result raised while the task status is 5 is left to the
                            // final task result.
                            if (imageSizeErr >= 0 && !(imageSizeErr == (int)emErrorCode.HypervTaskCancelled && task.TaskStatus == 5))
                            {
                                task.CallBack.SetTaskItemStat(iTaskID, item.StrSrcUuid, emTaskStat.emTaskStatCompleted);
                                if (imageSizeErr == 0)
                                {
                                    task.SuccessCount++;
                                    task.AddTotalSize(resCtx.TotalSize);
                                    task.CallBack.SetTaskItemTotalSize(iTaskID, item.StrSrcUuid, resCtx.TotalSize);
                                    // The item is reported successful before the follow-up step
                                    // runs. An exception from that step is caught below and only
                                    // logged, so the success result stands.
                                    task.CallBack.SetTaskItemResult(iTaskID, item.StrSrcUuid, (int)emTaskResult.emTaskResultSuccess, 0, "success");

                                    // After a successful restore, a further recovery step runs on
                                    // the local host.
                                    WELBELOR.HyperV.Business.HostManager.Instance.RecoveryVirtualMachineV2(hyperVHostIP, resCtx);
                                }
                                else
                                {
                                    task.FailedCount++;
                                    task.CallBack.SetTaskItemResult(iTaskID, item.StrSrcUuid, (int)emTaskResult.emTaskResultFail, imageSizeErr, strTemp);
                                }
                            }
                            //生成进度条更新数据
                            if (imageSizeErr != 0 && !(imageSizeErr == (int)emErrorCode.HypervTaskCancelled && task.TaskStatus == 5))
                            {
                                // A failed item adds its full share to overall progress.
                                CalTotalPercent(task, 100, item.StrSrcUuid);
                                task.CallBack.SetTaskCompletedSize(iTaskID, task.TotalPercent);
                            }

                        }
                        catch (Exception ex)
                        {
                            error = rowErr = (int)emErrorCode.EC_Callback_Set_Task_Failed;
                            resCtx.Logs.Add(string.Format("taskID:{0}, ErrorCode:{1} =>set task item result failed:{2}",
                                                    iTaskID, rowErr, ex.Message));
                        }
                        logs.AddRange(resCtx.Logs);
                        resCtx.Logs.Clear();

                        //清除内存里该item里context的内存
                        System.GC.Collect();
                        // The entry is removed under the same key it was added with.
                        lock (dicVMachineIDMapUuid)
                        {
                            dicVMachineIDMapUuid.Remove(sTargetUuid);
                        }
                    }
                });
                // The final result is based on the success and failure counts gathered from all
                // host groups.
                try
                {
                    if (task.TaskStatus != (int)emTaskStat.emTaskStatCancelling)
                    {
                        //恢复任务完成
                        task.CallBack.SetTaskCompletedSize(iTaskID, 100);
                        task.CallBack.SetTaskTotalSize(iTaskID, task.TotalSize);
                        task.CallBack.SetTaskStat(iTaskID, emTaskStat.emTaskStatCompleted);
                        // A total failure is sent with the fixed code 4054, while the method still
                        // returns the shared error.
                        if (task.FailedCount > 0 && task.SuccessCount > 0)
                            task.CallBack.SetTaskResult(iTaskID, emTaskResult.emTaskResultPartSuccess, (Int32)emErrorCode.EC_Success, "");
                        else if (task.FailedCount == 0)
                            task.CallBack.SetTaskResult(iTaskID, emTaskResult.emTaskResultSuccess, (Int32)emErrorCode.EC_Success, "success");
                        else
                            task.CallBack.SetTaskResult(iTaskID, emTaskResult.emTaskResultFail, 4054, null);
                    }
                    else
                    {
                        task.CallBack.SetTaskResult(iTaskID, emTaskResult.emTaskResultCancelled, (Int32)emErrorCode.EC_Success, null);
                    }
                }
                catch (Exception ex)
                {
                    logs.Add(string.Format("taskID:{0}=>set task result failed:{1}", iTaskID, ex.Message));
                }
            }
            catch (Exception ex)
            {
                // An exception escaping the parallel loop becomes a restore failure code. The
                // result callbacks inside the same try are then skipped, and the finally still
                // clears the task.
                error = (int)emErrorCode.EC_HyperV_Restore_Failed;
                logs.Add("restore vm failed.unknown reason:" + ex.Message);
            }
            finally
            {
                // The task exists only if InitTask got far enough to register it.
                if (task != null)
                    ClearTask(iTaskID, task.CallBack);
            }
            // The end marker is written both in the collected task log and as a separate info
            // line.
            logs.Add(string.Format("_EndTask_{0}_RecoveryExecV2", iTaskID));
            LogManager.Instance.WriteInfo("recoveryTest", string.Format("_EndTask_{0}_RecoveryExecV2", iTaskID));
            LogManager.Instance.WriteInfos("RecoveryExecV2", logs);
            WinAPI.ClearMemory();
            return error;
        }

        #region 增加需求，remote client

        /// <summary>
        /// 创建共享
        /// </summary>
        /// <param name="bakCtx">备份上下文</param>
        /// <param name="callBackAddr">iSCSI服务地址</param>
        /// <param name="port">iSCSI服务端口</param>
        /// <returns>错误码和错误信息，成功时备份路径替换为新共享路径</returns>
        static private Tuple<int, string> CreateIscsi(BackupContext bakCtx, string callBackAddr, int port)
        {
            // The target folder is "<BackupPath>\<BackupTime> FULL|INCR". For example, with
            // BackupPath "\\srv\bak\vm1" and BackupTime "T1", a full backup gives
            // "\\srv\bak\vm1\T1 FULL". The "CB:" request carries this path, then ";", then the
            // parent file, which may be empty.
            string newFolder = bakCtx.IsFullbackup ? "FULL" : "INCR";
            string targetPath = "";
            if (bakCtx.BackupPath.EndsWith("\\"))
                targetPath = bakCtx.BackupPath + bakCtx.BackupTime + " " + newFolder;
            else
                targetPath = bakCtx.BackupPath + @"\" + bakCtx.BackupTime + " " + newFolder;

            AddTargetRequest addTargetRequest = new AddTargetRequest
            {
                Path = "CB:" + targetPath + ";" + bakCtx.ParentFile,
                ITaskID = bakCtx.iTaskID,
                BaseSharePath = bakCtx.BackupPath,
                UserName = bakCtx.UserName,
                Password = bakCtx.Password,
            };

            try
            {
                //调用thrift客户端,创建共享
                using (TFramedTransport trans = new TFramedTransport(new TSocket(callBackAddr, port)))
                {
                    using (TBinaryProtocol protocol = new TBinaryProtocol(trans))
                    {
                        // 指定服务
                        TMultiplexedProtocol multi = new TMultiplexedProtocol(protocol, "RpcIscsiService");
                        var client = new RpcIscsiService.Client(multi);
                        trans.Open();
                        string result = client.CreateTarget(JsonConvert.SerializeObject(addTargetRequest));
                        ATResponse resResult = JsonConvert.DeserializeObject<ATResponse>(result);

                        //创建返回成功
                        if (resResult.IError == 0)
                        {
                            // The returned TargetIQN is split on '\' and segment 2 is treated as
                            // "host:port". Only the port is kept, and the host is replaced with
                            // callBackAddr. For example, "\\h:3260\x" splits into "", "",
                            // "h:3260", "x" and becomes "\\<callBackAddr>:3260\x". The response
                            // must have at least three segments, and segment 2 must contain a
                            // colon.
                            string[] tempS = resResult.TargetIQN.Split('\\');
                            //替换URL
                            tempS[2] = callBackAddr + ":" + tempS[2].Split(':')[1];
                            string outPath = String.Join("\\", tempS);
                            bakCtx.BackupPath = outPath;
                            bakCtx.DiskSpace = resResult.DiskSpace;
                            return new Tuple<int, string>((int)emErrorCode.EC_Success, "success");
                        }
                        //错误打印
                        if (resResult.Logs != null)
                            bakCtx.Logs.AddRange(resResult.Logs);

                        bakCtx.Logs.Add(string.Format("err{0} {1},space:{2}", resResult.IError, resResult.ErrText, resResult.DiskSpace));
                        return new Tuple<int, string>(resResult.IError, resResult.ErrText);
                    }
                }
            }
            catch (Exception ex)
            {
                bakCtx.Logs.Add("err3004 iscsi rpc error:" + ex.Message);
                return new Tuple<int, string>((int)emErrorCode.EC_Iscsi_Rpc_Error, "invoke iscsi rpc error:" + ex.Message);
            }
        }
        static private Tuple<int, string> CreateIscsi(RestoreContext resCtx, string callBackAddr, int port,string flag = "R")
        {
            //计算整备份目录
            string fullBakpath = System.IO.Path.Combine(resCtx.BackupFileFullFolder, resCtx.BackupFileList[resCtx.BackupFileList.Count-1].Name);
            AddTargetRequest addTargetRequest = new AddTargetRequest
            {
                Path = "C"+flag+":" + fullBakpath,
                ITaskID = resCtx.iTaskID,
                BaseSharePath = resCtx.BackupFileFullFolder,
                UserName = resCtx.UserName,
                Password = resCtx.Password,
            };

            try
            {
                //调用thrift客户端,创建共享
                using (TFramedTransport trans = new TFramedTransport(new TSocket(callBackAddr, port)))
                {
                    using (TBinaryProtocol protocol = new TBinaryProtocol(trans))
                    {
                        // 指定服务
                        TMultiplexedProtocol multi = new TMultiplexedProtocol(protocol, "RpcIscsiService");
                        var client = new RpcIscsiService.Client(multi);
                        trans.Open();
                        string result = client.CreateTarget(JsonConvert.SerializeObject(addTargetRequest));
                        ATResponse resResult = JsonConvert.DeserializeObject<ATResponse>(result);

                        //创建返回成功
                        if (resResult.IError == 0)
                        {
                            // This uses the same host rewrite as the backup overload. Only the
                            // port from the target segment is kept, and the host becomes
                            // callBackAddr.
                            string[] tempS = resResult.TargetIQN.Split('\\');
                            //替换URL
                            tempS[2] = callBackAddr + ":" + tempS[2].Split(':')[1];
                            string outPath = String.Join("\\", tempS);
                            resCtx.BackupFileFullFolder = outPath;
                            resCtx.DiskSpace = resResult.DiskSpace;
                            return new Tuple<int, string>((int)emErrorCode.EC_Success, "success");
                        }
                        //错误打印
                        if (resResult.Logs != null)
                            resCtx.Logs.AddRange(resResult.Logs);

                        resCtx.Logs.Add(string.Format("err{0} {1},space:{2}", resResult.IError, resResult.ErrText, resResult.DiskSpace));
                        return new Tuple<int, string>(resResult.IError, resResult.ErrText);
                    }
                }
            }
            catch (Exception ex)
            {
                resCtx.Logs.Add("err3004 iscsi rpc error:" + ex.Message);
                return new Tuple<int, string>((int)emErrorCode.EC_Iscsi_Rpc_Error, "invoke iscsi rpc error:" + ex.Message);
            }
        }

        //异步删除共享机制
        static private void RemoveTarget(object state)
        {
            List<object> args = state as List<object>;
            string iqn = args[0] as string;
            string callBackAddr = args[1] as string;
            int iscsiPort = 0;
            int.TryParse(args[2] as string, out iscsiPort);
            string flag = args[3] as string;

            DateTime dtB = DateTime.Now;
            var iscRM = RemoveIscsi(iqn, callBackAddr, iscsiPort, flag);
            TimeSpan ts = new TimeSpan(DateTime.Now.Ticks - dtB.Ticks);

            if (!string.IsNullOrEmpty(iscRM.Item1)) LogManager.Instance.WriteError("removeIscsi", iscRM.Item1);

        }

        static private Tuple<string,long> RemoveIscsi(string targetIqn, string callBackAddr, int iscsiPort, string deleteFlag,bool Inc2Full = false)
        {
            RemoveTargetRequest rt = new RemoveTargetRequest
            {
                TargetIQN = targetIqn,
                DeleteFlag = deleteFlag,
                InitiatorIPAddress = ""
            };
            // The InitiatorIPAddress field carries the "I2F" marker when an incremental backup was
            // converted to full. Otherwise it is empty.
            if (Inc2Full)
                rt.InitiatorIPAddress = "I2F";
            try
            {
                //调用thrift客户端,删除共享
                using (TFramedTransport trans = new TFramedTransport(new TSocket(callBackAddr, iscsiPort)))
                {
                    using (TBinaryProtocol protocol = new TBinaryProtocol(trans))
                    {
                        // 指定服务
                        TMultiplexedProtocol multi = new TMultiplexedProtocol(protocol, "RpcIscsiService");
                        var client = new RpcIscsiService.Client(multi);
                        trans.Open();
                        string result = client.RemoveTarget(JsonConvert.SerializeObject(rt));
                        RTResponse resResult = JsonConvert.DeserializeObject<RTResponse>(result);

                        //删除返回成功
                        if (resResult.IError == 0)
                            return new Tuple<string,long>("",resResult.ImageSize);
                        return new Tuple<string, long>(resResult.ErrText, resResult.ImageSize);
                    }
                }
            }

            catch (Exception ex)
            {
                // A transport or RPC exception returns image size 0, so callers keep their own
                // TotalSize.
                return new Tuple<string, long>( ex.Message,0);
            }
        }

        #endregion

        /// <summary>
        /// 即时恢复
        /// </summary>
        /// <param name="iTaskID"></param>
        /// <param name="execParam"></param>
        /// <param name="NewVMID"></param>
        /// <returns></returns>
        static public int RecoveryInstantExec(int iTaskID, VMFastRestoreExecParam execParam, out string NewVMID)
        {
            LogManager.Instance.WriteInfo("RecoveryInstantExec", string.Format("begin exec restore taskID:{0}", iTaskID));

            // dt is the start time given to every VM's context as StartUp.
            DateTime dt = DateTime.Now;
            int vmError = (int)emErrorCode.EC_Success;
            WelbelorTask task = null;
            List<string> logs = new List<string>();
            logs.Add(string.Format("begin instant rec, taskID:{0}",iTaskID));
            NewVMID = "";
            try
            {
                decimal vmPercent = 0;
                // A null or empty VM list leaves the share at 0. DataCheck then rejects the
                // request after the task is registered, so the failure is still reported through
                // the callback.
                if (execParam != null && execParam.ListVMs != null && execParam.ListVMs.Count > 0)
                    vmPercent = Math.Floor(100 / (decimal)execParam.ListVMs.Count);
                string callBackIp = null;
                vmError = InitTask(iTaskID, vmPercent, "RecoveryInstantExec", callBackIp);

                if (vmError != (int)emErrorCode.EC_Success)
                {
                    return vmError;
                }

                task = dicTask[iTaskID];

                if (!DataCheck(execParam, logs))
                {
                    vmError = (int)emErrorCode.EC_RestoreParam_Invalid;
                    return vmError;
                }
                var centerIps = execParam.ListVMs.GroupBy(vm => vm.StrTargetVCenterIP).ToList();
                ParallelOptions parallelOptions = new ParallelOptions();
                parallelOptions.MaxDegreeOfParallelism = 10;
                // tempID collects the new VM id across groups. Writes to it are serialized by a
                // lock on centerIps, which is otherwise only enumerated.
                string tempID = null;
                Parallel.ForEach(centerIps, parallelOptions, center =>
                {
                    #region part1

                    // A group skipped because of cancellation counts as one failure.
                    if (task.TaskStatus == (int)emTaskStat.emTaskStatCancelling)
                    {
                        logs.Add("task has been cancelled.");
                        vmError = (int)emErrorCode.EC_Fast_Restore_Failed;
                        task.FailedCount++;
                        return;
                    }

                    var vmes = center.ToList();
                    foreach (var item in vmes)
                    {
                        // A cancel before a VM stops its group and marks the action failed. Unlike
                        // the group-level check, it does not add to FailedCount.
                        if (task.TaskStatus == (int)emTaskStat.emTaskStatCancelling)
                        {
                            logs.Add("task has been cancelled.");
                            vmError = (int)emErrorCode.EC_Fast_Restore_Failed;
                            break;
                        }
                        // vmError is shared by all groups and reset for each VM, so the returned
                        // code reflects whichever VM wrote it last.
                        vmError = (int)emErrorCode.EC_Success;
                        // The fast context always imports the VM with a new id and carries the
                        // target CPU, memory, network and power-on settings.
                        FastRestoreContext resCtx = GetFastRestoreContext(item, iTaskID);
                        resCtx.CurrentTask = task;
                        resCtx.StartUp = dt;
                        // The target name is used both as the task item key and as the progress
                        // mapping key for instant restore.
                        string sTargetUuid = item.StrTargetName;

                        try
                        {
                            task.CallBack.SetTaskItemStat(iTaskID, sTargetUuid, emTaskStat.emTaskStatRunning);
                            task.CallBack.SetTaskItemTotalSize(iTaskID, sTargetUuid, 100);
                            // Progress events keyed by the target name map back to the same item.
                            lock (dicVMachineIDMapUuid)
                                dicVMachineIDMapUuid.Add(sTargetUuid, sTargetUuid);
                        }
                        catch (Exception ex)
                        {
                            vmError = (int)emErrorCode.EC_Callback_Set_Task_Failed;
                            resCtx.Logs.Add(string.Format("taskID:{0}, ErrorCode:{1} =>instantRec VM:{2} failed: Invoke callback failed:{3}",
                                                   iTaskID, vmError, item.StrTargetName, ex.Message));
                        }

                        string strTemp = "";
                        int portUsed = 0;
                        string dir = "";

                        if (vmError == (int)emErrorCode.EC_Success)
                        {
                            //创建iscsi
                            if (resCtx.LocationType == BackupLocationType.iSCSI)
                            {
                                //解析共享路径中得端口
                                int.TryParse(item.StrBackupFolder.Split(':')[2].Split('\\')[0], out portUsed);
                                dir = item.StrBackupFolder;
                            }
                            else
                            {
                                bool canAceess = false;
                                bool isLocal = false;
                                if (resCtx.LocationType == BackupLocationType.SMB)
                                    canAceess = ShareManager.TestShare(item.BackupStorage.StrUriPath, item.BackupStorage.StrUserName, item.BackupStorage.StrPassword, resCtx.Logs);

                                //判断是否返回是可用的
                                if (!canAceess)
                                    isLocal = ShareManager.CheckLocalIP(callBackAddr, resCtx.Logs);

                                // The instant restore switches to iSCSI only if the share is
                                // unreachable, an iSCSI port is configured, and the server is not
                                // local.
                                if (!canAceess && callIscsiPort > 0 && !isLocal)
                                {
                                    resCtx.Logs.Add("test conn failed,switch to isc.");
                                    string testOut = "";
                                    if (!ShareManager.TestIscsiClient(out testOut))
                                    {
                                        resCtx.Logs.Add("Startup iSCSI client service failed." + testOut);
                                        vmError = (int)emErrorCode.EC_Fast_Restore_Failed;
                                    }
                                    else
                                    {
                                        resCtx.LocationType = BackupLocationType.iSCSI;
                                        // Instant restore asks for a "CI:" target over the
                                        // selected point.
                                        var iscTarget = CreateIscsi(resCtx, callBackAddr, (int)callIscsiPort, "I");
                                        if (iscTarget.Item1 != (int)emErrorCode.EC_Success)
                                        {
                                            vmError = iscTarget.Item1;
                                            strTemp = iscTarget.Item2;
                                            resCtx.Logs.Add(string.Format("create isc failed,errCode:{0},msg:{1}", vmError, strTemp));
                                        }
                                        else
                                        {
                                            portUsed = callIscsiPort;
                                            // After the target is created, BackupFileFullFolder
                                            // already points at the selected point. The names are
                                            // blanked so the folder is not joined again.
                                            foreach (var fileInfo in resCtx.BackupFileList)
                                            {
                                                fileInfo.Name = "";
                                            }
                                            dir = resCtx.BackupFileFullFolder;
                                            resCtx.Logs.Add("create isc success:" + dir);
                                        }
                                    }
                                }
                            }

                            #endregion
                            #region part2

                            if (vmError == (int)emErrorCode.EC_Success)
                            {
                                resCtx.Logs.Add(" begin exec instantRec " + item.StrTargetName);
                                try
                                {
                                    // Instant restore always targets the local host, whatever
                                    // target center IP the item names.
                                    HostManager.Instance.InitHyperVManager("localhost", item.StrTargetVCenterUserName, item.StrTargetVCenterPassword);
                                    var result = HostManager.Instance.RecoveryVirtualMachineInstant("localhost", resCtx);
                                    vmError = result.Item1;
                                    strTemp = result.Item2 ?? "";
                                    resCtx.Logs.Add(string.Format(" exec instantRec Result: {0} {1}", vmError, strTemp));

                                    if (vmError == (int)emErrorCode.EC_Success)
                                    {
                                        // When several VMs succeed, the id from the last one to
                                        // finish is the one returned.
                                        lock (centerIps)
                                        {
                                            tempID = resCtx.NewVMID;
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    vmError = (int)emErrorCode.EC_Fast_Restore_Failed;
                                    resCtx.Logs.Add(string.Format(" ErrorCode:{0} =>exec failed:{1}", vmError, ex.Message));
                                }
                            }
                        }
                        //移除iscsi
                        if (vmError > 0 && portUsed > 0 && !string.IsNullOrEmpty(dir))
                        {
                            // The target is removed only when the instant restore failed with a
                            // positive code. After success it stays in place, and deletion later
                            // releases it through DetachISCSI. The marker flag is passed, so the
                            // request carries "I2F".
                            var iscRM = RemoveIscsi(dir, callBackAddr, portUsed, "2", true);

                            if (!string.IsNullOrEmpty(iscRM.Item1))
                                resCtx.Logs.Add("Remove iscsi target failed:" + iscRM.Item1);
                        }
                        // Action progress is set to 100 after each VM, whatever its result.
                        task.CallBack.SetTaskActionProgress(100);
                        logs.AddRange(resCtx.Logs);
                        resCtx.Logs.Clear();

                        //清除内存里该item里context的内存
                        System.GC.Collect();
                        lock (dicVMachineIDMapUuid)
                        {
                            dicVMachineIDMapUuid.Remove(sTargetUuid);
                        }
                        #endregion part2
                    }
                });
                // An empty string means no VM was created.
                NewVMID = tempID ?? "";
            }
            catch (Exception ex)
            {
                vmError = (int)emErrorCode.EC_HyperV_Restore_Failed;
                logs.Add("execute instant rec failed:" + ex.Message);
            }
            finally
            {
                // The finally writes the log, finishes the action with the last error code, and
                // clears the task. Any exception in these steps is logged instead of thrown.
                try
                {
                    LogManager.Instance.WriteInfos("RecoveryInstantExec", logs);
                    task.CallBack.SetTaskActionFinished(vmError);
                    ClearTask(iTaskID, task.CallBack);
                    WinAPI.ClearMemory();
                }
                catch (Exception ex)
                {
                    LogManager.Instance.WriteError("RecoveryInstantExecFinally", string.Format("taskID:{0},err:{1}", iTaskID, ex.Message));
                }
            }
            
            // On success NewVMID holds the id captured last, and the return code is the last value
            // any VM wrote.
            return vmError;

        }

        /// <summary>
        /// 恢复完成后删除虚拟机
        /// </summary>
        /// <param name="iTaskID"></param>
        /// <param name="deleteParam"></param>
        /// <returns></returns>
        static public int FastRestoreDelete(int iTaskID, VMFastRestoreDeleteParam deleteParam)
        {

            LogManager.Instance.WriteInfo("instant re delete", string.Format("begin rm vm taskID:{0}", iTaskID));

            int error = (int)emErrorCode.EC_Success;
            WelbelorTask task = null;

            List<string> logs = new List<string>();
            logs.Add(string.Format("_StartTask_{0}_DeleteFastVm", iTaskID));
            try
            {
                // Either a name or a uuid identifies the VM, and only both empty is rejected. A
                // null request throws here and is reported as a delete failure.
                if (string.IsNullOrEmpty(deleteParam.StrName) && string.IsNullOrEmpty(deleteParam.StrUuid))
                {
                    logs.Add("vm name and vm id is null.");
                    error = (int)emErrorCode.EC_Param_Error;
                    return error;
                }

                // The deletion is one unit of work, so its share is the full 100.
                error = InitTask(iTaskID, 100m, "DeleteInstanVM", null);

                if (error != (int)emErrorCode.EC_Success)
                {
                    logs.Add("init task failed:" + error);
                    return error;
                }

                task = dicTask[iTaskID];
                // Progress passes through three emVMTaskAction stages: FINSTRESTPREPT here,
                // FINSTRESTDELM just before the thread starts, and FINSTRESTDELT from the thread
                // when the delete returns.
                task.CallBack.SetTaskActionProgress((int)emVMTaskAction.emVMTaskActionFINSTRESTPREPT, 0);
                // The deletion runs on its own thread so this method can poll for cancellation
                // every 2 seconds.
                Thread tDelete = new Thread(delegate (object obj)
                {
                    // Deletion always targets the local host, and VM id and name both come from
                    // the request.
                    FastDeleteContext fCtx = new FastDeleteContext() { HostIP = "localhost" };
                    fCtx.iTaskID = iTaskID;
                    fCtx.CurrentTask = task;

                    fCtx.VMId = deleteParam.StrUuid;
                    fCtx.VmName = deleteParam.StrName;
                    //连接到虚拟主机
                    HostManager.Instance.InitHyperVManager("localhost", deleteParam.StrVCenterUserName, deleteParam.StrVCenterPassword, 0, false);
                    // DetachISCSI is passed in so the delete logic can release the iSCSI target
                    // that backed the instant VM.
                    error = HostManager.Instance.DeleteInstantVM(fCtx, DetachISCSI);
                    // The thread writes the shared error and log list, and the loop below reads
                    // the same error.
                    logs.AddRange(fCtx.Logs);
                    logs.Add("delete failed:" + error);
                    task.CallBack.SetTaskActionProgress((int)emVMTaskAction.emVMTaskActionFINSTRESTDELT, 0);
                });
                task.CallBack.SetTaskActionProgress((int)emVMTaskAction.emVMTaskActionFINSTRESTDELM, 0);
                tDelete.Start();
                // Joining with a timeout doubles as a poll. Every 2 seconds without completion,
                // IsCancel is checked, and a cleared or unknown task counts as cancelled.
                while (!tDelete.Join(2000))
                {
                    if (IsCancel(iTaskID))
                    {
                        // Cancelling sets the return code and stops polling. The delete thread is
                        // not interrupted.
                        error = (int)emErrorCode.HypervTaskCancelled;
                        logs.Add("task is cancelled.");
                        break;
                    }
                }

                // Even after a cancel, the method waits for the delete thread to finish before
                // clearing the task.
                tDelete.Join();
            }
            catch (Exception ex)
            {
                error = (int)emErrorCode.EC_Restore_Delete_Vm_Failed;
                logs.Add("delete vm failed: 4122,msg:" + ex.Message);

            }
            finally
            {
                // The task exists only if InitTask registered it, which does not happen when the
                // parameter check fails.
                if (task != null)
                    ClearTask(iTaskID, task.CallBack);
            }
            logs.Add(string.Format("delete vm finish, TaskID:{0}", iTaskID));
            logs.Add(string.Format("_EndTask_{0}_DeleteFastVm", iTaskID));
            LogManager.Instance.WriteInfos("DeleteFastVm", logs);

            return error;
        }

        /// <summary>
        /// Callback given to DeleteInstantVM. It removes the given iSCSI target with delete flag
        /// "2" and appends timing and any error text to the caller's log list.
        /// </summary>
        static public string DetachISCSI(string serverIP, string targetIQN, List<string> logs)
        {
            DateTime dtB = DateTime.Now;
            logs.Add("begin isc rm" + dtB.ToString("yyyy-MM-dd HH:mm:ss"));

            // An empty serverIP falls back to the configured iSCSI service host. The port is
            // always the configured callIscsiPort.
            var res = RemoveIscsi(targetIQN, string.IsNullOrEmpty(serverIP) ? callBackAddr : serverIP, callIscsiPort, "2");
            TimeSpan ts = new TimeSpan(DateTime.Now.Ticks - dtB.Ticks);


            logs.Add(string.Format("end isc rm,t={0}:{1}:{2}.{3}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds));


            if (!string.IsNullOrEmpty(res.Item1))
                logs.Add(res.Item1);

            // An empty string means the target was removed. Any other value is the error text from
            // the service or the exception message.
            return res.Item1;
        }


        /// <summary>
        /// 虚拟机迁移
        /// </summary>
        /// <param name="iTaskID"></param>
        /// <param name="execParam"></param>
        /// <returns></returns>
        static public int MigrateVMachine(int iTaskID, RPC.VM.VMRelocateExecParam execParam)
        {
            LogManager.Instance.WriteInfo("Migrate", string.Format("begin exec vm migrate taskID:{0}", iTaskID));

            RPC.VM.VMRelocateReturn ret = new VMRelocateReturn();
            ret.Header = new RpcHeader();
            ret.Header.IError = (Int32)emErrorCode.EC_Success;
            int vmError = (Int32)emErrorCode.EC_Success;
            WelbelorTask task = null;

            List<string> logs = new List<string>();
            // The log opens with a blank line and a separator, then the first VM's storage and
            // name when the list is non-empty, so each migration's block stands apart.
            logs.Add(Environment.NewLine);
            logs.Add("<----------------------------------------------------->");
            if(execParam != null && execParam.ListVMs != null && execParam.ListVMs.Count > 0)
                logs.Add("begin migrate from backupPoint: Path is:" + execParam.ListVMs[0].StrTargetStorage + "; name is:" + execParam.ListVMs[0].StrTargetName);
            try
            {
                decimal vmPercent = 0;
                if (execParam != null && execParam.ListVMs != null && execParam.ListVMs.Count > 0)
                    vmPercent = Math.Floor(100 / (decimal)execParam.ListVMs.Count);

                string callBackIp = null;
                vmError = InitTask(iTaskID, vmPercent, "Migrate", callBackIp);

                if (vmError != (int)emErrorCode.EC_Success)
                {
                    ret.Header.IError = vmError;
                    return vmError;
                }

                task = dicTask[iTaskID];

                // DataCheck also fills missing source addresses on each item, so it has to run
                // before GetMigrateContext copies them.
                if (!DataCheck(execParam, logs))
                {
                    vmError = (int)emErrorCode.EC_RestoreParam_Invalid;
                    ret.Header.IError = vmError;
                    return vmError;
                }

                // The preparation stage is announced once for the whole action, before any group
                // starts.
                task.CallBack.SetTaskActionProgress((int)emVMTaskAction.emVMTaskActionMIGPREPT, 0);
                //同一个集群的放在一个组，目前不支持跨集群迁移
                var centerIps = execParam.ListVMs.GroupBy(vm => vm.StrTargetVCenterIP).ToList();
                ParallelOptions parallelOptions = new ParallelOptions();
                parallelOptions.MaxDegreeOfParallelism = 10;
                Parallel.ForEach(centerIps, parallelOptions, center =>
                {
                    #region part1

                    // A cancel before a group starts sets the shared code to HypervTaskCancelled.
                    // The finally turns that into a cancelled action unless another group
                    // overwrites the code later.
                    if (task.TaskStatus == (int)emTaskStat.emTaskStatCancelling)
                    {
                        vmError = (int)emErrorCode.HypervTaskCancelled;
                        return;
                    }

                    var vmes = center.ToList();
                    foreach (var item in vmes)
                    {
                        if (task.TaskStatus == (int)emTaskStat.emTaskStatCancelling)
                        {
                            vmError = (int)emErrorCode.HypervTaskCancelled;
                            return;
                        }
                        // The shared code is reset for each VM, so the action's final code is the
                        // last value any VM wrote.
                        vmError = (int)emErrorCode.EC_Success;

                        MigrateContext migCtx = GetMigrateContext(item, iTaskID);
                        migCtx.CurrentTask = task;
                        // The relay and transfer settings come from the static fields set by
                        // SetCallbackAddress.
                        migCtx.RelayServer = callBackAddr;
                        migCtx.TransferPort = callTransPort;
                        migCtx.RelayPort = callRelayPort;
                        migCtx.NewVMName = item.StrTargetName;

                        // Action progress uses fixed steps: 10 when a VM starts and 40 before the
                        // migration call. SetProcess events may also set it in between.
                        task.CallBack.SetTaskActionProgress(10);//设置进度

                        try
                        {
                            task.CallBack.SetTaskItemStat(iTaskID, item.StrSrcUuid, emTaskStat.emTaskStatRunning);
                            task.CallBack.SetTaskItemTotalSize(iTaskID, item.StrSrcUuid, 100);
                            lock (dicVMachineIDMapUuid)
                                dicVMachineIDMapUuid.Add(item.StrSrcRealUuid, item.StrSrcUuid);
                        }
                        catch (Exception ex)
                        {
                            vmError = (int)emErrorCode.EC_Callback_Set_Task_Failed;
                            migCtx.Logs.Add(string.Format("taskID:{0}, ErrorCode:{1} =>Restore VM:{2} failed: Invoke callback failed:{3}",
                                                   iTaskID, vmError, item.StrSrcRealUuid, ex.Message));
                        }

                        string strTemp = "";

                        if (vmError == (int)emErrorCode.EC_Success)
                        {

                            migCtx.Logs.Add(" begin exec migrate " + item.StrSrcRealUuid);
                            try
                            {
                                migCtx.Logs.Add("bgein conn target success.");
                                //连接目标虚拟机
                                bool success = HostManager.Instance.InitHyperVManager(item.StrTargetVCenterIP, item.StrTargetVCenterUserName, item.StrTargetVCenterPassword, 0, false);
                                // A connection failure ends this item as failed; its result
                                // is reported and its map entry removed below.
                                if (!success)
                                {
                                    migCtx.Logs.Add("conn to target failed.");
                                    vmError = (int)emErrorCode.EC_Conn_Device_Failed;
                                }
                                else
                                {
                                    migCtx.Logs.Add("conn target success.");
                                    migCtx.Logs.Add("begin conn to src.");
                                    //连接源虚拟主机
                                    success = HostManager.Instance.InitHyperVManager("localhost", item.StrSrcVCenterUserName, item.StrSrcVCenterPassword, 0, false);
                                    // Both the target host and the local source host must connect
                                    // before migration. The source connection always uses
                                    // localhost, whatever StrSrcVHostIP holds.
                                    if (!success)
                                    {
                                        migCtx.Logs.Add("conn src hyper-V failed.");
                                        vmError = (int)emErrorCode.EC_Conn_Device_Failed;
                                    }
                                    else
                                    {
                                        // Progress reaches 40 only after both connections succeed.
                                        task.CallBack.SetTaskActionProgress(40);
                                        //迁移........
                                        var result = HostManager.Instance.MigrateVirtualMachine("localhost", migCtx);
                                        vmError = result.Item1;
                                        strTemp = result.Item2 ?? "";
                                        migCtx.Logs.Add(string.Format(" exec migrate Result: {0} {1}", vmError, strTemp));
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                vmError = (int)emErrorCode.EC_HyperV_Restore_Failed;
                                migCtx.Logs.Add(string.Format(" ErrorCode:{0} =>exec failed:{1}", vmError, ex.Message));
                            }
                        }

                        #endregion part1

                        #region part2

                        try
                        {
                            // A cancel result raised while the task status is 5 is left to the
                            // final result.
                            if (vmError >= 0 && !(vmError == (int)emErrorCode.HypervTaskCancelled && task.TaskStatus == 5))
                            {
                                // A non-negative code marks the item completed, unless it is a
                                // cancel code while the task status is 5.
                                task.CallBack.SetTaskItemStat(iTaskID, item.StrSrcUuid, emTaskStat.emTaskStatCompleted);
                                if (vmError == 0)
                                {
                                    task.SuccessCount++;
                                    task.AddTotalSize(migCtx.TotalSize);
                                    task.CallBack.SetTaskItemTotalSize(iTaskID, item.StrSrcUuid, migCtx.TotalSize);
                                    task.CallBack.SetTaskItemResult(iTaskID, item.StrSrcUuid, (int)emTaskResult.emTaskResultSuccess, 0, "success");
                                }
                                else
                                {
                                    task.FailedCount++;
                                    task.CallBack.SetTaskItemResult(iTaskID, item.StrSrcUuid, (int)emTaskResult.emTaskResultFail, vmError, strTemp);
                                }
                            }

                            //生成进度条更新数据
                            if (vmError != 0 && !(vmError == (int)emErrorCode.HypervTaskCancelled && task.TaskStatus == 5))
                            {
                                CalTotalPercent(task, 100, item.StrSrcUuid);
                                task.CallBack.SetTaskCompletedSize(iTaskID, task.TotalPercent);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A reporting failure sets the shared code, so the action finishes
                            // with the callback error.
                            vmError = (int)emErrorCode.EC_Callback_Set_Task_Failed;
                            migCtx.Logs.Add(string.Format("taskID:{0}, ErrorCode:{1} =>set task item result failed:{2}",
                                                    iTaskID, vmError, ex.Message));
                        }

                        // This item's log lines move into the action log before the task result is
                        // sent.
                        logs.AddRange(migCtx.Logs);
                        migCtx.Logs.Clear();
                        System.GC.Collect();
                        // The task result is sent after every item, so the server sees an
                        // up-to-date overall result as each migration ends.
                        try
                        {
                            // Each pass resends the task state and result from the current counts,
                            // so the last pass determines what the server keeps.
                            if (task.TaskStatus != (int)emTaskStat.emTaskStatCancelling)
                            {
                                //迁移任务完成
                                task.CallBack.SetTaskCompletedSize(iTaskID, 100);
                                task.CallBack.SetTaskTotalSize(iTaskID, task.TotalSize);
                                task.CallBack.SetTaskStat(iTaskID, emTaskStat.emTaskStatCompleted);
                                if (task.FailedCount > 0 && task.SuccessCount > 0)
                                    task.CallBack.SetTaskResult(iTaskID, emTaskResult.emTaskResultPartSuccess, (Int32)emErrorCode.EC_Success, "");
                                else if (task.FailedCount == 0)
                                    task.CallBack.SetTaskResult(iTaskID, emTaskResult.emTaskResultSuccess, (Int32)emErrorCode.EC_Success, "success");
                                else
                                    task.CallBack.SetTaskResult(iTaskID, emTaskResult.emTaskResultFail, 4054, null);
                            }
                            else
                            {
                                task.CallBack.SetTaskResult(iTaskID, emTaskResult.emTaskResultCancelled, (Int32)emErrorCode.EC_Success, null);
                            }
                        }
                        catch (Exception ex)
                        {
                            vmError = (int)emErrorCode.EC_Callback_Set_Task_Failed;
                            logs.Add(string.Format("taskID:{0}=>set task result failed:{1}", iTaskID, ex.Message));
                        }

                        //清除内存里该item里context的内存
                        lock (dicVMachineIDMapUuid)
                        {
                            // The map entry is removed after the result is sent, so progress
                            // events that arrive until then still resolve.
                            dicVMachineIDMapUuid.Remove(item.StrSrcRealUuid);
                        }
                        #endregion part2
                    }
                });
            }
            catch (Exception ex)
            {
                // An exception escaping the parallel loop becomes a restore failure code, which
                // the finally then reports as the finished action's error.
                vmError = (int)emErrorCode.EC_HyperV_Restore_Failed;
                logs.Add("execute migrate failed:" + ex.Message);
            }
            finally
            {
                try
                {
                    if (vmError != (int)emErrorCode.EC_Success)
                        ret.Header.IError = vmError;
                    // A cancel is reported as a cancelled action, and anything else as finished
                    // with the error code.
                    if (vmError == (int)emErrorCode.HypervTaskCancelled)
                        task.CallBack.SetTaskActionCanceled();
                    else
                        task.CallBack.SetTaskActionFinished(vmError);
                    ClearTask(iTaskID, task.CallBack);

                    WinAPI.ClearMemory();
                   
                }
                catch (Exception ex)
                {
                    logs.Add(string.Format("taskID:{0},set action err:{1}", iTaskID, ex.Message));
                }
                // Logs are written last, after the action is finished and the task cleared.
                LogManager.Instance.WriteInfos("MigrateVM", logs);
            }
            // The method returns the final shared code rather than the header object built at the
            // start.
            return vmError;
        }

        /// <summary>
        /// 任务是否取消
        /// </summary>
        /// <param name="iTaskID"></param>
        /// <returns></returns>
        static public bool IsCancel(int iTaskID)
        {
            // An unknown or already cleared task counts as cancelled, so pollers such as the
            // delete wait loop stop.
            lock (dicTask)
            {
                if (!dicTask.ContainsKey(iTaskID))
                    return true;
                return dicTask[iTaskID].TaskStatus == (int)emTaskStat.emTaskStatCancelling;
            }
        }
        #region 转换函数

        /// <summary>
        /// Builds a RestoreContext from a restore item, holding the backup folder, store type,
        /// target settings and the chain of backup points ending with the selected point. It edits
        /// the item's storage path and folder in place.
        /// </summary>
        static private RestoreContext GetRestoreContext(VMRestoreMachineExecItem item, int iTaskID)
        {

            // A bare drive letter gets a root '\' before Path.Combine.
            if (item.BackupStorage.StrUriPath.EndsWith(":"))
                item.BackupStorage.StrUriPath += "\\";

            // Doubled backslashes in the folder are collapsed. A folder such as "\\srv\bak\vm1"
            // becomes "\srv\bak\vm1", Path.Combine returns it unchanged because it is rooted, and
            // the check after the initializer restores the leading "\\".
            item.StrBackupFolder = item.StrBackupFolder.Replace("\\\\", "\\");
            // IsImport and GenerateNewId both follow BIsNew. VMId is the real source uuid and may
            // be empty, in which case RecoveryExecV2 fills it.
            RestoreContext resCtx = new RestoreContext()
            {
                BackupFileFullFolder = Path.Combine(item.BackupStorage.StrUriPath, item.StrBackupFolder),
                BackupFileList = new List<RestoreFileInfo>(),
                LocationType = GetStoreTypeRestore(item.BackupStorage.ITargetType),
                VmName = item.StrSrcName,
                iTaskID = iTaskID,
                VMId = item.StrSrcRealUuid,
                IsImport = item.BIsNew,
                GenerateNewId = item.BIsNew,
                UserName = item.BackupStorage.StrUserName,
                Password = item.BackupStorage.StrPassword,
                TargetFolderPath = item.StrTargetStorage,
                NewVMName = item.StrTargetName,
                CpuCores = item.ITargetCpuCore,
                MemorySize = item.ITargetMemorySize,
            };

            //修整路径开头的'\',共享路径缺少一个'\'时补全
            if (resCtx.BackupFileFullFolder.StartsWith("\\")
                                && !resCtx.BackupFileFullFolder.StartsWith("\\\\"))
                resCtx.BackupFileFullFolder = "\\" + resCtx.BackupFileFullFolder;

            // Earlier points are added in ascending backup time. The selected point is appended
            // last, and the iSCSI target code relies on that position.
            if (item.PointList != null)
                item.PointList.OrderBy(p => p.IBackupTime).ToList().ForEach(pl =>
                {
                    // Each point's folder name is "<StrBackupTime> FULL" or "<StrBackupTime>
                    // INCR". Its time string must contain a space, because GetBackupTime splits on
                    // it.
                    DateTime dtBackup = GetBackupTime(pl.StrBackupTime);
                    RestoreFileInfo rfi = new RestoreFileInfo
                    {
                        Mode = "d----",
                        Name = pl.StrBackupTime + " " + GetBackupType(pl.IBackupMode),
                        LastWriteTime = dtBackup,
                        LocationType = resCtx.LocationType,
                        UserName = resCtx.UserName,
                        Password = resCtx.Password,
                        StartPath = resCtx.BackupFileFullFolder
                    };

                    resCtx.BackupFileList.Add(rfi);
                });
            // The selected point is added last with the same naming rule. CreateIscsi for restores
            // takes the last entry as the point to expose.
            DateTime dt = GetBackupTime(item.StrBackuptime);
            resCtx.BackupFileList.Add(new RestoreFileInfo
            {
                Mode = "d----",
                Name = item.StrBackuptime + " " + GetBackupType(item.IBackupMode),
                LastWriteTime = dt,
                LocationType = resCtx.LocationType,
                UserName = resCtx.UserName,
                Password = resCtx.Password,
                StartPath = resCtx.BackupFileFullFolder
            });
            return resCtx;
        }
        /// <summary>
        /// Instant-restore twin of GetRestoreContext. The folder is left as given, without
        /// collapsing backslashes or repairing a UNC prefix. Point times come from the numeric
        /// backup time instead of parsing the string. The VM is always imported with a new id, and
        /// the network, CPU count and power-on settings are copied.
        /// </summary>
        private static FastRestoreContext GetFastRestoreContext(VMFastRestoreMachineExecItem item, int iTaskID)
        {

            // A bare drive letter gets a root '\' before Path.Combine.
            if (item.BackupStorage.StrUriPath.EndsWith(":"))
                item.BackupStorage.StrUriPath += "\\";

            FastRestoreContext resCtx = new FastRestoreContext()
            {
                BackupFileFullFolder = Path.Combine(item.BackupStorage.StrUriPath, item.StrBackupFolder),
                BackupFileList = new List<RestoreFileInfo>(),
                LocationType = GetStoreTypeRestore(item.BackupStorage.ITargetType),
                VmName = item.StrTargetName,
                iTaskID = iTaskID,
                VMId = item.StrTargetVMUuid ?? "",
                IsImport = true,
                GenerateNewId = true,
                UserName = item.BackupStorage.StrUserName,
                Password = item.BackupStorage.StrPassword,
                TargetFolderPath = item.StrTargetStorage,
                NewVMName = item.StrTargetName,
                CpuCores = item.ITargetCpuCores,
                Cpus = item.ITargetCpus,       
                MemorySize = item.ITargetMemorySize,
                 PowerOn = item.BIsPowerOn

            };

            // A network setting is built only when the request carries a target adapter. Otherwise
            // Network keeps the context's own value.
            if (null != item.VTargetNetAdapter)
            {
                resCtx.Network = new MigrateNetwork()
                {
                    IsEnableVLan = item.VTargetNetAdapter.IsEnableVLAN,
                    MaxBWBytes = item.VTargetNetAdapter.MaxBWBytre,
                    MinBWBytes = item.VTargetNetAdapter.MinBWBytes,
                    SwitchUuid = item.VTargetNetAdapter.ConnectedVSwitchUuid,
                    VlanID = item.VTargetNetAdapter.VlanID,
                };
            }

            // Earlier points are ordered by numeric backup time, and the selected point is
            // appended last, as in the restore context.
            if (item.PointList != null)
                item.PointList.OrderBy(p => p.IBackupTime).ToList().ForEach(pl =>
                {
                    DateTime dtBackup = Utils.GetCSharpDateTime(pl.IBackupTime);
                    RestoreFileInfo rfi = new RestoreFileInfo
                    {
                        Mode = "d----",
                        Name = pl.StrBackupTime + " " + GetBackupType(pl.IBackupMode),
                        LastWriteTime = dtBackup,
                        LocationType = resCtx.LocationType,
                        UserName = resCtx.UserName,
                        Password = resCtx.Password,
                        StartPath = resCtx.BackupFileFullFolder
                    };

                    resCtx.BackupFileList.Add(rfi);
                });
            // The selected point's time also comes from its numeric backup time, so no string
            // format is required here.
            DateTime dt = Utils.GetCSharpDateTime(item.IBackuptime);
            resCtx.BackupFileList.Add(new RestoreFileInfo
            {
                Mode = "d----",
                Name = item.StrBackuptime + " " + GetBackupType(item.IBackupMode),
                LastWriteTime = dt,
                LocationType = resCtx.LocationType,
                UserName = resCtx.UserName,
                Password = resCtx.Password,
                StartPath = resCtx.BackupFileFullFolder
            });
            return resCtx;
        }

        /// <summary>
        /// Maps a relocate item onto a MigrateContext: source and destination hosts, credentials
        /// and VM, target sizing and network, and at most one backup point.
        /// </summary>
        private static MigrateContext GetMigrateContext(VMRelocateMachineExecItem item, int iTaskID)
        {
            // SrcHostIP takes the value that DataCheck may have filled in. VMId and SrcVmId both
            // take StrSrcUuid.
            MigrateContext miCtx = new MigrateContext()
            {
               
                DesPowerOn = item.BIsTargetPowerOn,
                DesHostIP = item.StrTargetVCenterIP,
                DesPassword = item.StrTargetVCenterPassword,
                DesUserName = item.StrTargetVCenterUserName,
                DesVmName = item.StrTargetName,
                TargetFolderPath = item.StrTargetStorage,
                iTaskID = iTaskID,
                SrcHostIP = item.StrSrcVHostIP,
                SrcPassword = item.StrSrcVCenterPassword,
                SrcPowerOff = item.BIsSrcPowerOff,
                SrcUserName = item.StrSrcVCenterUserName,
                SrcVmId = item.StrSrcUuid,
                SrcVmName = item.StrSrcName,
                VMId = item.StrSrcUuid,
                VmName = item.StrSrcName,
                BackupFileList = new List<RestoreFileInfo>(),
                CpuCores = item.ITargetCpuCores,
                Cpus = item.ITargetCpus,
                MemorySize = item.ITargetMemorySize,
                NewVMName = item.StrTargetName

            };
            if (null != item.VTargetNetAdapter)
            {
                miCtx.Network = new MigrateNetwork()
                {
                    IsEnableVLan = item.VTargetNetAdapter.IsEnableVLAN,
                    MaxBWBytes = item.VTargetNetAdapter.MaxBWBytre,
                    MinBWBytes = item.VTargetNetAdapter.MinBWBytes,
                    SwitchUuid = item.VTargetNetAdapter.ConnectedVSwitchUuid,
                    VlanID = item.VTargetNetAdapter.VlanID,
                };
            }
            if (null != item.BackupPoint)
            {
                // A migration carries only its one backup point, rooted at that point's own
                // storage path.
                DateTime dt = GetBackupTime(item.BackupPoint.StrBackuptime);
                // Unlike the restore contexts, this point takes its location type, credentials and
                // start path from its own storage. Its start path is that storage path joined with
                // the point's folder.
                RestoreFileInfo fi = new RestoreFileInfo
                {
                    Mode = "d----",
                    Name = item.BackupPoint.StrBackuptime + " " + GetBackupType(item.BackupPoint.IBackupMode),
                    LastWriteTime = dt,
                    LocationType = GetStoreTypeRestore(item.BackupPoint.BackupStorage.ITargetType),
                    UserName = item.BackupPoint.BackupStorage.StrUserName,
                    Password = item.BackupPoint.BackupStorage.StrPassword,
                    StartPath = Path.Combine(item.BackupPoint.BackupStorage.StrUriPath, item.BackupPoint.StrBackupFolder)
                };
                miCtx.BackupFileList.Add(fi);
            }

            return miCtx;
        }
        #endregion

        /// <summary>
        /// 初始化task并绑定callback实例
        /// </summary>
        /// <param name="iTaskID"></param>
        /// <param name="vmPercent"></param>
        /// <param name="method"></param>
        /// <param name="callBackIp"></param>
        /// <returns></returns>
        static private int InitTask(int iTaskID, decimal vmPercent, string method, string callBackIp = null)
        {
            TaskCallBack taskCallBack = null;
            WelbelorTask task;

            try
            {
                // An empty callback IP falls back to the configured server address.
                if (string.IsNullOrEmpty(callBackIp))
                    callBackIp = callBackAddr;

                // A new TaskActionCallBack is created for each task. If construction throws,
                // nothing is registered and a callback error code is returned.
                taskCallBack = new TaskActionCallBack(callBackIp, callBackPort, iTaskID);
            }
            catch (Exception ex)
            {
                LogManager.Instance.WriteError(method, string.Format("taskID:{0}=>Invoke Callback failed:{1}", iTaskID, ex.Message));
                return (int)emErrorCode.EC_Callback_Set_Task_Failed;
            }

            task = new WelbelorTask()
            {
                TaskID = iTaskID,
                VMPercent = vmPercent,
                CallBack = taskCallBack
            };
            try
            {
                lock (dicTask)
                {
                    // Reusing a task ID replaces the earlier entry.
                    if (dicTask.ContainsKey(iTaskID))
                        dicTask[iTaskID] = task;
                    else
                        dicTask.Add(iTaskID, task);
                }

                // The task total of 100 and the running state are sent first. Overall progress is
                // always reported on this 0 to 100 scale.
                taskCallBack.SetTaskTotalSize(iTaskID, 100);
                taskCallBack.SetTaskStat(iTaskID, emTaskStat.emTaskStatRunning);

                return (int)emErrorCode.EC_Success;
            }
            catch (Exception ex)
            {
                LogManager.Instance.WriteError(method, string.Format("taskID:{0}=>unknown error:{1}", iTaskID, ex.Message));
                // If registering or the first callbacks fail, the callback is ended and the entry
                // removed, so no half-initialised task remains.
                ClearTask(iTaskID, taskCallBack);
                return (int)emErrorCode.EC_Set_Task_Failed;
            }
        }

        /// <summary>
        /// 清除task
        /// </summary>
        /// <param name="iTaskID"></param>
        /// <param name="taskCallBack"></param>
        static private void ClearTask(int iTaskID, TaskCallBack taskCallBack)
        {
            if (null != taskCallBack)
            {
                // Ends the callback connection before the task entry is dropped. Callers pass the
                // task's own callback.
                taskCallBack.End();
                taskCallBack = null;
            }
            // An id that is already cleared is ignored, so calling ClearTask twice for one task
            // does no harm.
            if (dicTask.ContainsKey(iTaskID))
            {
                var task = dicTask[iTaskID];
                dicTask.Remove(iTaskID);
                task = null;
            }
            System.GC.Collect();
        }

        /// <summary>
        /// 检验备份参数是否有效
        /// </summary>
        /// <param name="execParam"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        static private bool DataCheck(VMBackupExecParam execParam, BackupContext context)
        {
            // Checks stop at the first problem and log one line, so the last log line names the
            // reason.
            if (null == execParam)
            {
                context.Logs.Add("input param is null.");
                return false;
            }
            // A backup time of 0 counts as missing.
            if (execParam.IBackuptime == 0)
            {
                context.Logs.Add("iBackuptim can not be empty.");
                return false;
            }

            if (null == execParam.BackupStorage || string.IsNullOrEmpty(execParam.BackupStorage.StrUriPath))
            {
                context.Logs.Add("backup storage is null || backup storage path is empty.");
                return false;
            }
            if (null == execParam.BackupVMs || execParam.BackupVMs.Count == 0)
            {
                context.Logs.Add("backup vm list can not be empty.");
                return false;
            }
            foreach (var item in execParam.BackupVMs)
            {
                if (item.BackupMode == 0)
                {
                    context.Logs.Add("VM's backup mode unknown.");
                    return false;
                }
                // V1 requires a host IP and user name for every VM, because BackupExec connects to
                // each item's host.
                if (string.IsNullOrEmpty(item.StrVCenterIP))
                {
                    context.Logs.Add("vcenter ip can not be empty.");
                    return false;
                }
                if (string.IsNullOrEmpty(item.StrVCenterUserName))
                {
                    context.Logs.Add("vcenter user name can not be empty.");
                    return false;
                }
                if (string.IsNullOrEmpty(item.StrUuid))
                {
                    context.Logs.Add("VM uuid can not be empty.");
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// V2 counterpart of the backup check. It has the same checks except the per-VM host IP and
        /// user name, which BackupExecV2 does not use for connecting. Its last log line on failure
        /// becomes the error text.
        /// </summary>
        static private bool DataCheck(VMBackupExecParamV2 execParam,List<string> logs)
        {
            if (null == execParam)
            {
                logs.Add("input param is null.");
                return false;
            }
            if (execParam.IBackuptime == 0)
            {
                logs.Add("iBackuptim can not be empty.");
                return false;
            }

            if (null == execParam.BackupStorage || string.IsNullOrEmpty(execParam.BackupStorage.StrUriPath))
            {
                logs.Add("backup storage is null || backup storage path is empty.");
                return false;
            }
            if (null == execParam.BackupVMs || execParam.BackupVMs.Count == 0)
            {
                logs.Add("backup vm list can not be empty.");
                return false;
            }
            foreach (var item in execParam.BackupVMs)
            {
                if (item.BackupMode == 0)
                {
                    logs.Add("VM's backup mode unknown.");
                    return false;
                }
                if (string.IsNullOrEmpty(item.StrUuid))
                {
                    logs.Add("VM uuid can not be empty.");
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// 检验恢复参数是否有效
        /// </summary>
        /// <param name="execParam"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        static private bool DataCheck(VMRestoreExecParam execParam, RestoreContext context)
        {
            if (null == execParam)
            {
                context.Logs.Add("input param is null.");
                return false;
            }
            if (null == execParam.ListVMs || execParam.ListVMs.Count == 0)
            {
                context.Logs.Add("VM list can not be empty.");
                return false;
            }
            foreach (var item in execParam.ListVMs)
            {
                if (item.IBackuptime == 0)
                {
                    context.Logs.Add("backup time must gether than zero.");
                    return false;
                }
                if (item.IBackupMode == 0)
                {
                    context.Logs.Add("Unsupport's backup mode.");
                    return false;
                }
                if (string.IsNullOrEmpty(item.StrSrcName))
                {
                    context.Logs.Add("vm name can not be null.");
                    return false;
                }
                if (string.IsNullOrEmpty(item.StrSrcUuid))
                {
                    context.Logs.Add("vm uuid can not be null.");
                    return false;
                }
                if (string.IsNullOrEmpty(item.StrTargetVCenterIP))
                {
                    context.Logs.Add("vcenter IP can not be null.");
                    return false;
                }
                if (string.IsNullOrEmpty(item.StrTargetVCenterUserName))
                {
                    context.Logs.Add("Target vcenter user name can not be null.");
                }
            }
            return true;
        }

        /// <summary>
        /// RecoveryExecV2 check. Unlike the V1 restore check, it requires a target name instead of
        /// a source name and no target host IP, since V2 restores to the local host.
        /// </summary>
        static private bool DataCheck(VMRestoreExecParamV2 execParam, List<string> logs)
        {
            if (null == execParam)
            {
                logs.Add("input param is null.");
                return false;
            }
            if (null == execParam.ListVMs || execParam.ListVMs.Count == 0)
            {
                logs.Add("VM list can not be empty.");
                return false;
            }
            foreach (var item in execParam.ListVMs)
            {
                if (item.IBackuptime == 0)
                {
                    logs.Add("backup time must gether than zero.");
                    return false;
                }
                if (item.IBackupMode == 0)
                {
                    logs.Add("Unsupport's backup mode.");
                    return false;
                }
                if (string.IsNullOrEmpty(item.StrTargetName))
                {
                    logs.Add("vm name can not be null.");
                    return false;
                }
                if (string.IsNullOrEmpty(item.StrSrcUuid))
                {
                    logs.Add("vm uuid can not be null.");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Instant-restore check of backup time, mode and target name per VM. No uuid is required,
        /// because items are keyed by target name.
        /// </summary>
        static private bool DataCheck(VMFastRestoreExecParam execParam, List<string> logs)
        {
            if (null == execParam)
            {
                logs.Add("input param is null.");
                return false;
            }
            if (null == execParam.ListVMs || execParam.ListVMs.Count == 0)
            {
                logs.Add("VM list can not be empty.");
                return false;
            }
            foreach (var item in execParam.ListVMs)
            {
                if (item.IBackuptime == 0)
                {
                    logs.Add("backup time must gether than zero.");
                    return false;
                }
                if (item.IBackupMode == 0)
                {
                    logs.Add("Unsupport's backup mode.");
                    return false;
                }
                if (string.IsNullOrEmpty(item.StrTargetName))
                {
                    logs.Add("vm name can not be null.");
                    return false;
                }

            }
            return true;
        }
        /// <summary>
        /// 检验迁移参数是否有效
        /// </summary>
        /// <param name="execParam"></param>
        /// <param name="logs"></param>
        /// <returns></returns>
        static private bool DataCheck(VMRelocateExecParam execParam, List<string> logs)
        {
            if (null == execParam)
            {
                logs.Add("input param is null.");
                return false;
            }
            if (null == execParam.ListVMs || execParam.ListVMs.Count == 0)
            {
                logs.Add("VM list can not be empty.");
                return false;
            }
            foreach (var item in execParam.ListVMs)
            {
                // The source uuid is the only required id. It becomes both the task item key and
                // the VM id in the migrate context.
                if (string.IsNullOrEmpty(item.StrSrcUuid))
                {
                    logs.Add("vm uuid can not be null.");
                    return false;
                }
                // Either a target center IP or a target host IP is enough.
                if (string.IsNullOrEmpty(item.StrTargetVCenterIP) && string.IsNullOrEmpty(item.StrTargetVHostIP))
                {
                    logs.Add("migrate target IP can not be null.");
                    return false;
                }

                if (string.IsNullOrEmpty(item.StrTargetName))
                {
                    logs.Add("target vm name cant not be null.");
                    return false;
                }
                // A source with no address defaults to the local host. Otherwise the missing
                // source field copies the other one.
                if (string.IsNullOrEmpty(item.StrSrcVCenterIP) && string.IsNullOrEmpty(item.StrSrcVHostIP))
                {
                    item.StrSrcVCenterIP = item.StrSrcVHostIP = "localhost";
                }
                else
                {
                    if (string.IsNullOrEmpty(item.StrSrcVCenterIP))
                        item.StrSrcVCenterIP = item.StrSrcVHostIP;
                    if (string.IsNullOrEmpty(item.StrSrcVHostIP))
                        item.StrSrcVHostIP = item.StrSrcVCenterIP;
                }
            }
            return true;
        }

        /// <summary>
        /// For "&lt;day&gt; 08-44" the text passed on is "&lt;day&gt; 08:44". Any further
        /// space-separated parts are dropped, and Convert.ToDateTime reads the result with the
        /// current culture.
        /// </summary>
        static private DateTime GetBackupTime(string strBackupTime)
        {
            // The input must contain a space. The part after the space has '-' replaced by ':' so
            // Convert.ToDateTime can read the time. A string without a space throws
            // IndexOutOfRangeException.
            string[] bakTimes = strBackupTime.Split(' ');
            //201609260844 INCR
            string dt_str = bakTimes[0] + " " + bakTimes[1].Replace("-", ":");

            return Convert.ToDateTime(dt_str);
        }
        /// <summary>
        /// Maps a backup mode to the folder suffix used in point names. These suffixes must match
        /// the "FULL" and "INCR" folder names that CreateIscsi and BackupExecV2 build for new
        /// points.
        /// </summary>
        static private string GetBackupType(int backupMode)
        {
            switch (backupMode)
            {
                case (int)e_BackupMode.e_Backup_Full:
                    return "FULL";
                case (int)e_BackupMode.e_Backup_Inc:
                    return "INCR";
                case (int)e_BackupMode.e_Backup_Diff:
                    // Differential points share the "INCR" folder suffix with incremental ones.
                    return "INCR";
            }
            // An unknown mode yields "U", which produces a folder name no backup writes.
            return "U";
        }
        /// <summary>
        /// Backup-side mapping used for BackupContext.StoreType. Enum.ToObject accepts any integer,
        /// so an unmapped value does not throw. BackupExecV2 probes the share only for SMB.
        /// </summary>
        static private StoreType GetStoreType(int targetType)
        {
            // Local, USB and eSATA targets are written as local paths. NAS and shared folders use
            // SMB. Unmapped values give Unknown.
            switch ((emStorageType)Enum.ToObject(typeof(emStorageType), targetType))
            {
                case emStorageType.emStorageTypeLocal://local
                case emStorageType.emStorageTypeUSB:
                case emStorageType.emStorageTypeESATA:
                    return StoreType.Local;
                case emStorageType.emStorageTypeNAS:
                case emStorageType.emStorageTypeShare:
                    return StoreType.SMB;
                case emStorageType.emStorageTypeSAN:
                    return StoreType.SAN;
            }
            return StoreType.Unknown;
        }
        /// <summary>
        /// Restore-side twin of GetStoreType with the same cases. It never yields iSCSI, which
        /// callers set themselves after creating a target.
        /// </summary>
        static private BackupLocationType GetStoreTypeRestore(int targetType)
        {
            switch ((emStorageType)Enum.ToObject(typeof(emStorageType), targetType))
            {
                case emStorageType.emStorageTypeLocal://local
                case emStorageType.emStorageTypeUSB:
                case emStorageType.emStorageTypeESATA:
                    return BackupLocationType.Local;
                case emStorageType.emStorageTypeNAS:
                case emStorageType.emStorageTypeShare:
                    return BackupLocationType.SMB;
                case emStorageType.emStorageTypeSAN:
                    return BackupLocationType.SAN;
            }
            return BackupLocationType.Unknown;
        }

        #region 任务处理notice回调


        /// <summary>
        /// Shared map from a Hyper-V VM id, or an instant-restore target name, to the server's task
        /// item uuid. Exec methods add an entry when an item starts and remove it when the item or
        /// its group ends, and ChangeVMID events add aliases. Keys must be unique across running
        /// tasks, because a duplicate Add throws.
        /// </summary>
        static Dictionary<string, string> dicVMachineIDMapUuid = new Dictionary<string, string>();

        /// <summary>
        /// Handles progress events from HostManager, and the synthetic 100% events that the V2
        /// methods raise, by turning them into callback calls on the task named by the event's
        /// TaskID.
        /// </summary>
        static void Instance_TaskProcessNotice(object sender, BackupProcessNoticeEvent e)
        {
            // "SetProcess" reports step-level progress. A positive percentage is sent as is.
            // Otherwise the Step name is parsed into a task action. An unknown name parses to the
            // enum's default value.
            if (e.Action == "SetProcess")
            {
                // Events for unknown tasks are dropped, which includes events that arrive after
                // ClearTask.
                if (!dicTask.ContainsKey(e.TaskID)) return;
                var curTask = dicTask[e.TaskID];
                if (null == curTask) return;

                if (e.CompletePercent > 0)
                {
                    curTask.CallBack.SetTaskActionProgress(e.CompletePercent);
                }
                else
                {
                    if (!string.IsNullOrEmpty(e.Step))
                    {
                        var curVMAction = Proxy.ParseEnum<emVMTaskAction>(e.Step);
                        curTask.CallBack.SetTaskActionProgress(curVMAction, 0);
                    }
                }
            }
            else if (e.Action == "SetTaskFinished")
            {
                if (!dicTask.ContainsKey(e.TaskID)) return;
                var curTask = dicTask[e.TaskID];
                if (null == curTask) return;

                // The finished action reuses CompletePercent as the value passed to
                // SetTaskActionFinished.
                curTask.CallBack.SetTaskActionFinished(e.CompletePercent);
            }
            else
            {
                // Events with no positive percentage are ignored, except the two mapping and
                // mode-change actions, which carry no percentage.
                if (e.CompletePercent <= 0 && ((e.Action != "ChangeToFulBackup") && (e.Action != "ChangeVMID")))
                {
                    return;//不添加单虚拟机的进度

                }

                // Events for unknown tasks are dropped before any map lookup.
                if (!dicTask.ContainsKey(e.TaskID)) return;

                var curTask = dicTask[e.TaskID];
                if (null == curTask) return;
                // Progress is not pushed for a task that is being cancelled.
                if (curTask.TaskStatus == (int)emTaskStat.emTaskStatCancelling) return;

                // The backup was converted to full. The server is told the item's actual backup
                // mode, using the item uuid that matches the VM id.
                if (e.Action == "ChangeToFulBackup" && dicVMachineIDMapUuid.ContainsKey(e.VMID))
                {
                    //虚机ID 分享通道"ChangeToFulBackup"
                    curTask.CallBack.SetTaskItemRealBackupMode(e.TaskID, dicVMachineIDMapUuid[e.VMID], (int)e_BackupMode.e_Backup_Full);
                }
                else if (e.Action == "ChangeVMID")
                {
                    // The message is "oldId|newId". The new VM id is aliased to the same item
                    // uuid, so later progress events under the new id still resolve.
                    string[] vmids = e.Message.Split(new char[] { '|' });
                    // Nothing is added when the old id is unmapped.
                    lock (dicVMachineIDMapUuid)
                        if (dicVMachineIDMapUuid.ContainsKey(vmids[0]))
                            dicVMachineIDMapUuid.Add(vmids[1], dicVMachineIDMapUuid[vmids[0]]);
                    // ChangeVMID events carry no progress, so the handler stops here.
                    return;
                }

                // An event for a VM id with no mapping throws KeyNotFoundException. That exception
                // and any callback failure are swallowed so progress events never interrupt a
                // task.
                try
                {
                    // Item progress is sent as the raw percentage, and then the VM's share is
                    // recomputed. For example, 50% of a 25 share gives Floor(12.5) = 12 toward the
                    // total.
                    curTask.CallBack.SetTaskItemCompletedSize(e.TaskID, dicVMachineIDMapUuid[e.VMID], e.CompletePercent);
                    CalTotalPercent(curTask, e.CompletePercent, dicVMachineIDMapUuid[e.VMID]);
                    curTask.CallBack.SetTaskCompletedSize(e.TaskID, curTask.TotalPercent);

                }
                catch
                {

                }

            }


        }

        /// <summary>
        /// Returns default(T) if T is not an enum or the text is not a member name or number. It
        /// does not throw ArgumentException.
        /// </summary>
        public static T ParseEnum<T>(string value) where T : struct
        {
            // For a non-enum T the value is never parsed. A null value throws
            // ArgumentNullException, which derives from ArgumentException, so it also yields
            // default(T). A number outside the defined members, such as "99", parses and returns
            // that undefined value.
            if (!typeof(T).IsEnum)
            {
                return default(T);
            }
            try
            {
                return (T)Enum.Parse(typeof(T), value);
            }
            catch (ArgumentException)
            {
                return default(T);
            }
        }
        /// <summary>
        /// 计算总备份进度，以虚拟机为单位，按虚拟机个数计算百分比进度
        /// </summary>
        /// <param name="task">任务信息，主要存储和计算百分比需要的信息</param>
        /// <param name="vmCurrentPercent">当前虚拟机备份百分比</param>
        /// <param name="VMID">当前虚拟机ID</param>
        static void CalTotalPercent(WelbelorTask task, int vmCurrentPercent, string VMID)
        {
            //虚拟机备份进度           
            decimal vmPercent = Math.Floor(task.VMPercent * vmCurrentPercent / 100);
            // The share is floored and capped. With VMPercent 33 and 70% done, Floor(33 × 70 /
            // 100) = Floor(23.1) = 23. A percentage above 100 cannot raise the VM above its share.
            if (vmPercent > task.VMPercent)
                vmPercent = task.VMPercent;

            //当前虚拟机是否已经有过备份
            var vmPEs = task.VmPercents.Find(v => v.VMID == VMID);
            // Each VM keeps one entry. Later calls overwrite its share, so reporting twice does
            // not double-count.
            if (null == vmPEs)
            {
                // A VM's first report creates its entry, and later reports replace the stored
                // share instead of adding to it.
                vmPEs = new VmProcess() { VMID = VMID, Percent = vmPercent };
                task.VmPercents.Add(vmPEs);
            }
            else
            {
                vmPEs.Percent = vmPercent;
            }
            //生成需求的进度
            task.TotalPercent = task.GetTotoalPercent();
        }
        #endregion
    }

}
