/*
 * Wraps the virtual disk library for disk backup and restore. CNetConnect initializes the library
 * and opens a server connection. It then opens a second connection from that handle and copies the
 * handles and parameters into a ConnStruct in unmanaged memory, returning that pointer.
 * CBackupOperater.BackoupDisk reads the struct back, converts the managed parameters and sets up
 * its execution environment. It then runs an online or offline path: take a snapshot, plan how
 * disk data is split into containers, and read blocks or copy files. SetResult stores the step
 * number and, on failure only, the code plus CCommonUtility.C_Error_Offset; CScopedLock brackets a
 * Win32 critical section.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

using Common;
using vixDiskLib25; //VADP库

namespace VDDKWrapper
{
    /// <summary>
    /// 临界区自动锁
    /// </summary>
    public class CScopedLock : IDisposable
    {
        //临界区
        IntPtr m_CriticalSection;

        /// <summary>
        /// 进入临界区
        /// </summary>
        /// <param name="cs">临界区</param>
        public CScopedLock(IntPtr cs)
        {
            // The section is entered as soon as the object is built and held until Dispose. The
            // caller owns the critical-section memory and must keep it initialized and alive for
            // that whole span.
            m_CriticalSection = cs;
            EnterCriticalSection(m_CriticalSection);
        }

        /// <summary>
        /// 离开临界区
        /// </summary>
        public void Dispose()
        {
            // Each call issues one leave to balance the single enter in the constructor, so
            // Dispose should run exactly once per instance, as a using block ensures.
            LeaveCriticalSection(m_CriticalSection);
        }

        /// <summary>
        /// Both imports take a pointer to a Win32 CRITICAL_SECTION structure, which is why the
        /// field is an IntPtr rather than a managed object.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern void EnterCriticalSection(IntPtr lpCriticalSection);

        [DllImport("kernel32.dll")]
        static extern void LeaveCriticalSection(IntPtr lpCriticalSection);
    }

    /// <summary>
    /// 连接目标服务器
    /// </summary>
    public class CNetConnect
    {
        //执行动作图幕数
        int CurrentTaskNum;

        //网络连接参数
        NET_BASE_OPER_PARAM NetParam;

        //连接成功时的句柄
        System.Int64 hConnect;

        //任务处理结果
        int Reuslt;

        //虚拟化平台参数
        VIRTUAL_SYS_PARAM VirtualSysParam;

        //虚拟化平台已连接句柄
        System.Int64 ServerHandle;

        /// <summary>
        /// Every construction initializes the library, whether or not Connect is called afterwards.
        /// </summary>
        public CNetConnect()
        {
            //VADP库调用初始化
            Initialize();
        }

        /// <summary>
        /// 网络连接
        /// </summary>
        /// <param name="NetParams">网络连接参数</param>
        public IntPtr Connect(IN_NET_CONNECT_PARAM NetParams)
        {
            IntPtr ConnIntPtr;
            NET_BASE_OPER_PARAM NetBaseOperParam;

            //网络连接参数转换成非托管格式
            CCommonUtility.Net_Param_CSharp2C(NetParams, out NetBaseOperParam);

            // Connection and Login read the NetParam field, so it must be assigned before
            // ConnectToServer runs.
            NetParam = NetBaseOperParam;

            // On failure the exception message is the decimal text of Reuslt plus C_Error_Offset.
            // A caller recovers the code by parsing Exception.Message, and no block is allocated.
            if (CCommonUtility.N_Success != ConnectToServer())
            {
                throw new Exception((Reuslt + CCommonUtility.C_Error_Offset).ToString());
            }

            // ConnStruct receives copies of the field values as they are now. Later changes to
            // this object do not reach the block.
            ConnStruct NC = new ConnStruct();
            NC.NetParam = NetBaseOperParam;
            NC.hConnect = hConnect;
            NC.CurrentTaskNum = CurrentTaskNum;
            NC.Reuslt = Reuslt;
            NC.VirtualSysParam = VirtualSysParam;
            NC.ServerHandle = ServerHandle;
            NC.N_Success = CCommonUtility.N_Success;
            NC.C_Error_Offset = CCommonUtility.C_Error_Offset;

            // The block is sized from the struct layout and not freed here. The caller owns it and
            // must release it with Marshal.FreeHGlobal when it is no longer used.
            ConnIntPtr = Marshal.AllocHGlobal(Marshal.SizeOf(NC));

            // fDeleteOld is false because the memory was just allocated and holds no earlier
            // structure whose references would need releasing.
            Marshal.StructureToPtr(NC, ConnIntPtr, false);

            // The connection in the block outlives this object, so its finalizer must not call
            // Exit beneath it.
            GC.SuppressFinalize(this);

            return ConnIntPtr;
        }

        /// <summary>
        /// API调用初始化
        /// </summary>
        protected void Initialize()
        {
            // Runs from the constructor with the major and minor version constants from
            // VixDiskLibEngine and fixed identifying strings.
            VixDiskLibApi.Init(VixDiskLibEngine.VIXDISKLIB_VERSION_MAJOR, VixDiskLibEngine.VIXDISKLIB_VERSION_MINOR, "VixBackup", "CP ESX", "Backup-Restore", null);
        }

        /// <summary>
        /// Release API
        /// </summary>
        ~CNetConnect()
        {
            // Every instance calls Init in its constructor; only one that has not connected calls
            // Exit here, as a connected one suppresses this finalizer to keep the library up for
            // the block it returned.
            VixDiskLibApi.Exit();
        }

        /// <summary>
        /// 连接服务器
        /// </summary>
        /// <returns></returns>
        protected int ConnectToServer()
        {
            int nRet;

            // The step counter is reset to zero at the start of every connection attempt.
            CurrentTaskNum = 0;

            //虚拟化平台登录
            nRet = Connection(ref ServerHandle);

            // Login runs only when Connection succeeded. On a Connection failure, Reuslt holds
            // that code and hConnect is not written.
            if (CCommonUtility.N_Success == nRet)
            {
                nRet = Login(ref ServerHandle);
            }

            // Reuslt keeps whichever code ended the sequence, and Connect uses it to build its
            // exception message.
            Reuslt = nRet;

            return nRet;
        }

        /// <summary>
        /// 虚拟化平台登录
        /// </summary>
        /// <param name="ConnHandle">登录后的句柄地址</param>
        /// <returns></returns>
        private int Connection(ref Int64 ConnHandle)
        {
            // Each parameter string is copied into unmanaged ANSI memory, because ConnParam and
            // ConnectEx take raw pointers. Those buffers are released below once the call returns,
            // whatever nRet is.
            int nRet;
            //转换时的服务器格式。
            IntPtr serverPtr = Marshal.StringToHGlobalAnsi(NetParam.m_ServerIP);
            IntPtr virServerPtr = Marshal.StringToHGlobalAnsi(NetParam.m_VirIdentification);
            IntPtr userpwdPtr = Marshal.StringToHGlobalAnsi(NetParam.m_VirUserPasswd);
            IntPtr webPwdPtr = Marshal.StringToHGlobalAnsi(NetParam.m_VirWebPort);
            //创建VixDiskLibConnectParams对象。
            VixDiskLibConnectParams ConnParam = new VixDiskLibConnectParams();
            //远程服务器名称。
            ConnParam.serverName = serverPtr;
            // With user-id credentials selected, the library reads the creds.uid fields filled in
            // below.
            ConnParam.credType = (uint)VixDiskLibCredType.VIXDISKLIB_CRED_UID;
            //-------临时设计为用户名相同的情况------------
            ConnParam.vmxSpec = virServerPtr;
            // A zero pointer passes no thumbprint.
            ConnParam.thumbPrint = IntPtr.Zero;
            ConnParam.creds.uid.userName = userpwdPtr;
            ConnParam.creds.uid.password = webPwdPtr;
            //调用接口，创建连接信息
            nRet = VixDiskLibApi.ConnectEx(ref ConnParam, 1,
                                                                        virServerPtr, userpwdPtr, webPwdPtr, null,
                                                                        out ConnHandle);

            // The buffers are freed only after ConnectEx has returned, since ConnParam and the
            // call arguments point into them.
            Marshal.FreeHGlobal(serverPtr);
            Marshal.FreeHGlobal(virServerPtr);
            Marshal.FreeHGlobal(userpwdPtr);
            Marshal.FreeHGlobal(webPwdPtr);
            //返回连接状态
            return nRet;
        }

        /// <summary>
        /// 登录
        /// </summary>
        /// <param name="ConnHandle">指定的远程服务器</param>
        /// <returns></returns>
        private int Login(ref Int64 ConnHandle)
        {
            // Takes the server handle from Connection and opens the working connection with the
            // unbuffered flag. The new handle is written to the hConnect field, which Connect
            // later copies into ConnStruct.
            int nRet;
            //用户密码转换成服务器可识别的格式。
            IntPtr virPwdPtr = Marshal.StringToHGlobalAnsi(NetParam.m_VirUserName);
            IntPtr userPtr = Marshal.StringToHGlobalAnsi(NetParam.m_VirUserPasswd);
            //端口号转换成服务器可识别的格式。
            IntPtr webPortPtr = Marshal.StringToHGlobalAnsi(NetParam.m_VirWebPort);
            IntPtr connectSpecificPtr = IntPtr.Zero;

            //为服务器操作创建连接状态
            nRet = VixDiskLibApi.ConnectEx2(ref ConnHandle,
                                                                          VixDiskLibEngine.VIXDISKLIB_FLAG_OPEN_UNBUFFERED,
                                                                          virPwdPtr, userPtr, webPortPtr, connectSpecificPtr,
                                                                          out hConnect);

            Marshal.FreeHGlobal(virPwdPtr);
            Marshal.FreeHGlobal(userPtr);
            Marshal.FreeHGlobal(webPortPtr);
            // connectSpecificPtr is still IntPtr.Zero, and FreeHGlobal does nothing for a zero
            // pointer.
            Marshal.FreeHGlobal(connectSpecificPtr);
            //返回状态值
            return nRet;
        }


    }

    /// <summary>
    /// 磁盘备份与恢复
    /// </summary>
    public partial class CBackupOperater
    {
        //定义分配磁盘空间参数
        protected readonly long C_Chunk_Size = 32L * 1024L * 1024L;

        //当前未分配到磁盘空间的数据量
        protected long CurrentTransSize = 0L;

        //记录当前操作结果的动作图幕
        int m_CurrentTaskNum;

        //最新的错误代码
        int m_LatestErrorNum;

        //备份与恢复执行环境
        TASK_EXEC_ENV m_Ts_Exec_Env;

        //执行返回数
        int m_Result;

        //网络连接句柄
        System.Int64 m_hConnect;

        //虚拟化平台参数
        VIRTUAL_SYS_PARAM m_VirtualSysParam;

        //虚拟化平台连接句柄
        System.Int64 m_ServerHandle;

        /// <summary>
        /// 磁盘备份操作类的构造函数
        /// </summary>
        public CBackupOperater()
        {
        }

        /// <summary>
        /// 磁盘备份
        /// </summary>
        /// <param name="Ts_Param">备份输入参数（测试用备份参数）</param>
        public IntPtr BackoupDisk(IN_TASK_BACKUP_PARAM Ts_Param, IntPtr ConnIntPtr)
        {
            // Reads the connection block, converts the parameters, prepares the environment with
            // the block's hConnect and runs the backup. The result held in m_Ts_Exec_Env is then
            // converted to a new unmanaged form and returned.
            TASK_BACKUP_PARAM Task_Backup_Param; //转换为COL可识别的结构体（参数）
            IntPtr TaskBackupIntPtr;

            // PtrToStructure returns a copy, so nothing done to NC here changes the caller's
            // block, which stays owned by the caller.
            ConnStruct NC = Marshal.PtrToStructure<ConnStruct>(ConnIntPtr);

            //转换为非托管内存格式
            CCommonUtility.Param_CSharp2C(Ts_Param, out Task_Backup_Param, NC.virServerPtr, NC.virPassPtr);

            //磁盘备份执行环境设置
            Set_Task_Backup_EXEC_ENV(Task_Backup_Param, NC.hConnect);

            //调用磁盘备份逻辑
            BackupDiskOper(Task_Backup_Param, NC);

            // The zero pointer created here is replaced by the out value of Param_CSharp2C.
            TaskBackupIntPtr = new IntPtr();

            //任务返回结果转换为非托管内存格式
            CCommonUtility.Param_CSharp2C(m_Ts_Exec_Env.Task_Backup_Exec_Ret, out TaskBackupIntPtr, Task_Backup_Param.OutputDir);

            return TaskBackupIntPtr;
        }

        /// <summary>
        /// 磁盘恢复
        /// </summary>
        /// <param name="Param">恢复输入参数（测试用恢复参数）</param>
        public void RestoreDisk(IN_TASK_RESTORE_PARAM Param)
        {
            // Restore takes no connection pointer; the steps it calls use this instance's
            // m_hConnect and m_ServerHandle fields. Conversion, environment setup and execution
            // run in that order.
            TASK_RESTORE_PARAM Task_Restore_Param; //转换为COL可识别的结构体（参数）

            //转换为非托管内存格式
            CCommonUtility.Param_CSharp2C(Param, out Task_Restore_Param);

            //磁盘恢复执行环境设置
            Set_Task_Restore_EXEC_ENV(Task_Restore_Param);

            //调用磁盘恢复逻辑
            RestoreDiskOper(Task_Restore_Param);
        }

        /// <summary>
        /// 调用磁盘备份逻辑
        /// </summary>
        /// <param name="pTask_Backup_Param">备份执行参数</param>
        protected void BackupDiskOper(TASK_BACKUP_PARAM pTask_Backup_Param, ConnStruct NC)
        {
            // BackupWay 1 selects the online path; every other value, including 0, selects the
            // offline path.
            if (1 == pTask_Backup_Param.BackupWay)
            {
                BackupDiskOperOnLine(pTask_Backup_Param, NC);
            }
            else
            {
                BackupDiskOperOnOffLine(pTask_Backup_Param);
            }
        }

        /// <summary>
        /// 联机备份
        /// </summary>
        /// <param name="pTask_Backup_Param">联机备份参数</param>
        protected void BackupDiskOperOnLine(TASK_BACKUP_PARAM pTask_Backup_Param, ConnStruct NC)
        {
            int nRet;
            // Takes the text between the last "/" and the last ".vmx". For
            // "/vmfs/volumes/ds1/web/web.vmx" that gives "web". Without any "/" the start is 0;
            // without ".vmx" the length is negative and Substring throws
            // ArgumentOutOfRangeException.
            string VMName = pTask_Backup_Param.VMPath.Substring(pTask_Backup_Param.VMPath.LastIndexOf("/") + 1, pTask_Backup_Param.VMPath.LastIndexOf(".vmx") - pTask_Backup_Param.VMPath.LastIndexOf("/") - 1);

            CVixOperater VixOperaterObj;
            m_CurrentTaskNum = 0;

            m_Ts_Exec_Env.Task_Backup_Exec_Ret.m_iNumberOfDisks = 0;

            // Creates an auto-reset, initially unsignaled event named after the VM. If a named
            // event with that name already exists, Win32 returns a handle to the existing one.
            m_Ts_Exec_Env.m_VDDKInfoStruct.hEvent = CreateEvent(IntPtr.Zero, false, false, VMName);

            // The operator receives the environment's result record and disk-library information.
            VixOperaterObj = new CVixOperater(m_Ts_Exec_Env.Task_Backup_Exec_Ret, m_Ts_Exec_Env.m_VDDKInfoStruct);

            //从指定的虚拟机中获取快照文件。（核心功能）
            nRet = VixOperaterObj.VixDiskGetSnapFileOnLine(pTask_Backup_Param, m_hConnect, out m_CurrentTaskNum);

            // The event handle is closed as soon as the snapshot step returns, before allocation
            // and reading.
            CloseHandle(m_Ts_Exec_Env.m_VDDKInfoStruct.hEvent);

            // The assignment plan is chosen regardless of the snapshot result, before that result
            // is checked.
            CCommonUtility.SelectAssignWay(ref pTask_Backup_Param.AssignWay, pTask_Backup_Param.VMPath, pTask_Backup_Param.InputDir, pTask_Backup_Param.HasSnapshot);

            if ((int)EN_OPERATE_RET.N_Success == nRet)
            {
                // nRet now holds the allocation result; only a successful allocation reads blocks
                // straight away.
                nRet = CCommonUtility.CorpAllocationLogic(ref pTask_Backup_Param.AssignWay, pTask_Backup_Param.InputDir, m_Ts_Exec_Env.Task_Backup_Exec_Ret.m_stuBackupDiskInfo, in pTask_Backup_Param);

                if ((int)EN_OPERATE_RET.N_Success == nRet)
                {
                    //开始调用vixDiskLib.read
                    VixOperaterObj.ReadBlocks(pTask_Backup_Param, ref m_hConnect, out m_CurrentTaskNum, ref m_Ts_Exec_Env, NC);
                }
                else
                {
                    // Runs when allocation did not succeed. Each container with entries calls
                    // CreateAllDir on the whole AssignWay and then, if that succeeds, ReadBlocks,
                    // so nRet ends as the last CreateAllDir result.
                    foreach (ConcurrentDictionary<ulong, TASK_BACKUP_DISK_INFO> Container in pTask_Backup_Param.AssignWay.Containers)
                    {
                        if (Container.Count != 0)
                        {
                            nRet = VixOperaterObj.CreateAllDir(pTask_Backup_Param.AssignWay, m_Ts_Exec_Env.Task_Backup_Exec_Ret, pTask_Backup_Param.OutputDir);

                            if ((int)EN_OPERATE_RET.N_Success == nRet)
                            {
                                //开始调用vixDiskLib.read
                                VixOperaterObj.ReadBlocks(pTask_Backup_Param, ref m_hConnect, out m_CurrentTaskNum, ref m_Ts_Exec_Env, NC);
                            }
                        }
                    }

                }
            }
            else
            {
                // On snapshot failure the allocation still runs, and the snapshot error code is
                // what SetResult reports.
                CCommonUtility.CorpAllocationLogic(ref pTask_Backup_Param.AssignWay, pTask_Backup_Param.InputDir, m_Ts_Exec_Env.Task_Backup_Exec_Ret.m_stuBackupDiskInfo, in pTask_Backup_Param);
            }

            // The reported step is whatever the last call that wrote m_CurrentTaskNum left there.
            SetResult(m_CurrentTaskNum, nRet);
        }

        /// <summary>
        /// 脱机备份
        /// </summary>
        /// <param name="pTask_Backup_Param">脱机备份参数</param>
        protected void BackupDiskOperOnOffLine(TASK_BACKUP_PARAM pTask_Backup_Param)
        {
            int nRet;

            CVixOperater VixOperaterObj;

            m_CurrentTaskNum = 0;

            m_Ts_Exec_Env.Task_Backup_Exec_Ret.m_iNumberOfDisks = 0;

            // The offline path creates no event and passes no connection handle to the snapshot
            // step.
            VixOperaterObj = new CVixOperater(m_Ts_Exec_Env.Task_Backup_Exec_Ret, m_Ts_Exec_Env.m_VDDKInfoStruct);

            nRet = VixOperaterObj.VixDiskGetSnapFileOffLine(pTask_Backup_Param, out m_CurrentTaskNum);

            CCommonUtility.SelectAssignWay(ref pTask_Backup_Param.AssignWay, pTask_Backup_Param.VMPath, pTask_Backup_Param.InputDir, pTask_Backup_Param.HasSnapshot);

            if ((int)EN_OPERATE_RET.N_Success == nRet)
            {
                //分割逻辑  第二个参数InputDir
                nRet = CCommonUtility.CorpAllocationLogic(ref pTask_Backup_Param.AssignWay, pTask_Backup_Param.InputDir, m_Ts_Exec_Env.Task_Backup_Exec_Ret.m_stuBackupDiskInfo, in pTask_Backup_Param);

                if ((int)EN_OPERATE_RET.N_Success == nRet)
                {
                    // GetFiles returns full paths, so each name is stripped to its file name and
                    // rejoined to OutputDir with "/".
                    string[] fileNames = Directory.GetFiles(pTask_Backup_Param.OutputDir);
                    for (int i = 0; i < fileNames.Length; i++)
                    {
                        //提取每一个文件名称
                        string fileName = fileNames[i];
                        fileName = Path.GetFileName(fileName);
                        string newFileName = fileName;
                        if (fileName.Contains("000000"))
                        {
                            // Drops the last "000000" and keeps the number after it, with the
                            // extension made ".vmdk", so "disk-0000001.vmdk" becomes
                            // "disk-1.vmdk" and "disk0000002" becomes "disk2.vmdk". Files that
                            // differ after that marker keep different names.
                            newFileName = fileName.Substring(0, fileName.LastIndexOf("000000")) + Path.GetFileNameWithoutExtension(fileName.Substring(fileName.LastIndexOf("000000") + 6)) + ".vmdk";
                        }
                        //生成新旧文件完全路径
                        string oldPath = pTask_Backup_Param.OutputDir + "/" + fileName;
                        // File.Move throws IOException if a different file already has the target
                        // name, which ends the loop.
                        string newPath = pTask_Backup_Param.OutputDir + "/" + newFileName;
                        //文件重命名
                        System.IO.File.Move(oldPath, newPath);
                    }
                }
                else
                {
                    foreach (var Container in pTask_Backup_Param.AssignWay.Containers)
                    {
                        // For a null container, Container?.Count is null, which is not equal to 0,
                        // so a null entry also enters this branch.
                        if (Container?.Count != 0)
                        {
                            nRet = VixOperaterObj.CreateAllDir(pTask_Backup_Param.AssignWay, m_Ts_Exec_Env.Task_Backup_Exec_Ret, pTask_Backup_Param.OutputDir);

                            if ((int)EN_OPERATE_RET.N_Success == nRet)
                            {
                                //从约定的介质中读取数据
                                nRet = VixOperaterObj.CopyFilesVixOffLine(pTask_Backup_Param.AssignWay);

                                // For local backups the snapshot is deleted after the copy; its
                                // result is kept only when the copy succeeded.
                                if (1 == pTask_Backup_Param.LocalBackup)
                                {
                                    //先删除快照
                                    int nDelRet = VixOperaterObj.VixDiskDelSnapFileOffLine(pTask_Backup_Param);
                                    if ((int)EN_OPERATE_RET.N_Success == nRet)
                                    {
                                        nRet = nDelRet;
                                    }
                                }
                                // The VM file path is changed only for local backups whose copy
                                // and snapshot deletion both succeeded. A false return from
                                // ChangeVMFilePath becomes C_Back_VMDK_Err.
                                if ((int)EN_OPERATE_RET.N_Success == nRet)
                                {
                                    if (1 == pTask_Backup_Param.LocalBackup)
                                    {
                                        if (!CCommonUtility.ChangeVMFilePath(pTask_Backup_Param.VMPath))
                                        {
                                            nRet = (int)EN_OPERATE_RET.C_Back_VMDK_Err;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // As on the online path, allocation still runs after a failed snapshot, and its
                // return value is dropped.
                CCommonUtility.CorpAllocationLogic(ref pTask_Backup_Param.AssignWay, pTask_Backup_Param.InputDir, m_Ts_Exec_Env.Task_Backup_Exec_Ret.m_stuBackupDiskInfo, in pTask_Backup_Param);
            }

            SetResult(m_CurrentTaskNum, nRet);
        }

        /// <summary>
        /// 调用磁盘恢复逻辑
        /// </summary>
        /// <param name="pTask_Restore_Param">恢复执行参数</param>
        protected void RestoreDiskOper(TASK_RESTORE_PARAM pTask_Restore_Param)
        {
            int nRet;
            m_CurrentTaskNum = 0;

            // This local variable is named CCommonUtility, so inside this method that name refers
            // to the CVixOperater instance rather than to the utility class.
            CVixOperater CCommonUtility = new CVixOperater(m_Ts_Exec_Env.m_VDDKInfoStruct);

            nRet = CCommonUtility.CreateVixDisk(pTask_Restore_Param, m_hConnect, out m_CurrentTaskNum);

            // The local file is written to the target disk only when disk creation succeeded. Both
            // calls overwrite m_CurrentTaskNum, so the later one's value is reported.
            if ((int)EN_OPERATE_RET.N_Success == nRet)
            {
                nRet = CCommonUtility.ReadLocalFileToTargetVix(pTask_Restore_Param, m_hConnect, m_ServerHandle, out m_CurrentTaskNum);
            }

            SetResult(m_CurrentTaskNum, nRet);
        }

        /// <summary>
        /// 设定执行环境参数
        /// </summary>
        /// <param name="task_Backup_Param">备份参数</param>
        protected void Set_Task_Backup_EXEC_ENV(TASK_BACKUP_PARAM task_Backup_Param, Int64 hConnect)
        {
            m_Ts_Exec_Env.OutFile = task_Backup_Param.OutputDir;

            // The hot-add transport mode enum value is stored cast to an IntPtr.
            m_Ts_Exec_Env.VDDKInfoStruct.hTransportMode = (System.IntPtr)VixDiskLibTransportMode.VIXDISKLIB_TRANSPORT_MODE_HOTADD;

            Create_Task_Backup_Exec_Ret();

            // The connection handle comes from the ConnStruct passed to BackoupDisk, not from
            // m_hConnect.
            m_Ts_Exec_Env.VDDKInfoStruct.connHandle = hConnect;

            // Backup passes 8 and 160 here, while restore passes 6 and 160.
            CCommonUtility.AssignPlanAssignLogic(ref task_Backup_Param.AssignWay, 8, 160);

        }

        /// <summary>
        /// 设置执行环境参数
        /// </summary>
        /// <param name="task_Restore_Param">恢复参数</param>
        protected void Set_Task_Restore_EXEC_ENV(TASK_RESTORE_PARAM task_Restore_Param)
        {
            RestoreInfoStruct Ts_VDDK_Info = new RestoreInfoStruct();

            // A fresh RestoreInfoStruct replaces the previous one before the transport mode is
            // set, so no earlier restore settings carry over.
            m_Ts_Exec_Env.VDDKInfoStruct = Ts_VDDK_Info;
            m_Ts_Exec_Env.RestoreSrcFilePath = task_Restore_Param.InputDir;
            m_Ts_Exec_Env.m_VDDKInfoStruct.transport = task_Restore_Param.TransportMode;
            CCommonUtility.AssignPlanAssignLogic(ref task_Restore_Param.AssignWay, 6, 160);
            Create_Task_Restore_Exec_Ret();
        }

        /// <summary>
        /// 操作结果
        /// </summary>
        /// <param name="CurrentTaskNum">当前动作图幕</param>
        /// <param name="Result">操作结束时返回返回值</param>
        protected void SetResult(int CurrentTaskNum, int Result)
        {
            // The step number is always recorded. On success, m_Result and m_LatestErrorNum keep
            // their earlier values, so they describe the most recent failure of this instance.
            m_CurrentTaskNum = CurrentTaskNum;

            if ((int)EN_OPERATE_RET.N_Success != Result)
            {
                m_Result = Result;
                // For a Result of 5, m_LatestErrorNum becomes 5 plus C_Error_Offset, the same
                // formula CNetConnect.Connect uses for its exception message.
                m_LatestErrorNum = m_Result + CCommonUtility.C_Error_Offset;
            }
        }
    }
}
