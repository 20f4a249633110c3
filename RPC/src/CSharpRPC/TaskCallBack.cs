/*
 * Reports task and task-item state to a remote service over a Thrift framed binary connection, and
 * runs an external disk-core process that it talks to through a shared memory file. TaskCallBack
 * connects when it is constructed. Each of its reporting methods takes one lock and sends a single
 * call. When the transport is closed it may reconnect and retry; otherwise it logs the error to
 * the console and drops the call. TaskActionCallBack tracks the current action and status of one
 * task and turns its progress, finish and cancel calls into SetTaskItemAction reports.
 * CVMDiskCoreProgram writes a header and JSON parameters into a CVMDiskShareMemroy mapping, starts
 * VMDiskCore.exe with the mapping's guid, and then reads progress, status and total size back from
 * that header.
 */
using System;
using System.Text;
using System.Reflection;
using Thrift.Transport;
using Thrift.Protocol;
using RPC.CMN;
using RPC.VM;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;

namespace CSharpRPC
{
    /// <summary>
    /// Every reporting method uses the same pattern. It holds m_lock, sends and returns when the
    /// transport is open, and reconnects when it is closed, but only if at least m_nWaitTryTime ms
    /// have passed since m_nLastTryTime; otherwise it returns without sending. Transport and call
    /// errors are caught and written to the console, so they never reach the caller.
    /// </summary>
    public class TaskCallBack
        : RPC.TASK.ITaskCallBack
    {

        /// <summary>
        /// Generated client for the RpcTaskCallBackVM service; every Begin call rebuilds it
        /// together with m_pTransport, so references taken from outside can point at an older
        /// connection.
        /// </summary>
        public RPC.VM.RpcTaskCallBackVM.Client m_pTaskCallBack;
        public TTransport m_pTransport;

        private string m_strAddr;
        private short m_nPort;
        /// <summary>
        /// TickCount of the last timed reconnect or failed call. It is kept as a long, but cast
        /// back to int before subtracting, so the elapsed time survives TickCount wrapping. Begin
        /// resets it to 0 after a successful connect.
        /// </summary>
        private long m_nLastTryTime;
        /// <summary>
        /// Minimum gap, in milliseconds, between two timed reconnect attempts.
        /// </summary>
        private long m_nWaitTryTime = 8000;

        /// <summary>
        /// Serialises the reporting methods, which share one client and transport and may call
        /// Begin to replace them.
        /// </summary>
        private object m_lock = new object();

        /// <summary>
        /// 初始化
        /// </summary>
        public TaskCallBack(string strAddr, short nPort)
        {
            m_strAddr = strAddr;
            m_nPort = nPort;
            // A failed connection here is only logged and the object is still built; because
            // m_nLastTryTime starts at 0, a later report normally retries the connection at once.
            Begin();
        }
        /// <summary>
        /// 释放
        /// </summary>
        ~TaskCallBack()
        {
            // Runs on the finalizer thread without taking m_lock and closes whatever transport is
            // current at that point.
            End();
        }


        /// <summary>
        /// 开始连接服务器
        /// </summary>
        public bool Begin()
        {
            try
            {
                // Each call builds a new socket, framing layer and client; the framed transport
                // prefixes each message with its length, so the server has to use framing too.
                m_pTransport = new TFramedTransport(new TSocket(m_strAddr, m_nPort));

                TProtocol protocol = new TBinaryProtocol(m_pTransport);
                // The multiplexed protocol tags every call with the name RpcTaskCallBackVM, so the
                // server must register its handler under exactly that name.
                TProtocol mp = new TMultiplexedProtocol(protocol, "RpcTaskCallBackVM");
                m_pTaskCallBack = new RPC.VM.RpcTaskCallBackVM.Client(mp);

                // Open connects the socket and throws TTransportException on failure, which the
                // first catch below logs.
                m_pTransport.Open();

                // Clearing the stamp means that if the connection drops later, the next report
                // usually reconnects immediately instead of waiting 8 s.
                m_nLastTryTime = 0;
                return m_pTransport.IsOpen;

            }
            catch (Thrift.Transport.TTransportException x)
            {
                Debug("Begin", x);
            }
            catch (Exception x)
            {
                Debug("Begin", x);
            }
            // On any failure the half-built transport stays in m_pTransport and reports IsOpen
            // false, which the reporting loops rely on.
            return false;

        }

        /// <summary>
        /// 设置总状态
        /// </summary>
        public void SetTaskStat(int iTaskID, RPC.CMN.emTaskStat iStat)
        {
            lock (m_lock)
            {
                // Each round either sends and leaves, reconnects and tries again, or leaves
                // without sending; at most one timed reconnect happens per call.
                while (true)
                {
                    // True when this round should call Begin and loop again; if it stays false the
                    // loop ends, whether or not the call was sent.
                    bool isReBegin = false;
                    try
                    {
                        if (m_pTransport.IsOpen)
                        {
                            // The loop ends only after this call returns normally; if it throws,
                            // the catch blocks below decide whether to retry.
                            m_pTaskCallBack.SetTaskStat( iTaskID, iStat);
                            break;
                        }
                        else
                        {
                            // The int subtraction wraps and the uint cast yields the elapsed
                            // milliseconds. With stamp 95000 and TickCount 104000 the gap is 9000
                            // ≥ 8000, so it reconnects. With stamp 2147483000 and TickCount
                            // -2147483000 (after wraparound) the gap is 1296 < 8000, so the call
                            // is dropped.
                            if (unchecked((uint)(Environment.TickCount - (int)m_nLastTryTime)) >= m_nWaitTryTime)
                            {
                                // The stamp is set before Begin, so if the reconnect fails the
                                // next round sees a gap near 0 and leaves instead of spinning.
                                m_nLastTryTime = Environment.TickCount;
                                isReBegin = true;
                            }
                        }
                    }
                    catch (Thrift.Transport.TTransportException x)
                    {
                        // A NotOpen error reconnects on the next step without stamping the time,
                        // so it does not wait for the 8-second gap.
                        if (x.Type == TTransportException.ExceptionType.NotOpen)
                        {
                            isReBegin = true;
                        }
                        else
                        {
                            // Any other transport error stamps the time and ends the loop; this
                            // call is lost and the next timed reconnect waits the full interval.
                            m_nLastTryTime = Environment.TickCount;
                        }
                        Debug(System.Reflection.MethodBase.GetCurrentMethod().Name, x);
                    }
                    catch (Exception x)
                    {
                        // Any non-transport exception is handled the same way: the call is dropped
                        // and reconnects are delayed by m_nWaitTryTime.
                        m_nLastTryTime = Environment.TickCount;
                        Debug(System.Reflection.MethodBase.GetCurrentMethod().Name, x);
                    }

                    // After Begin the loop checks IsOpen again on the new transport and sends if
                    // it connected.
                    if (isReBegin)
                    {
                        Begin();
                    }
                    else
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// 设置总状态
        /// </summary>
        public void SetTaskItemStat(int iTaskID, string strUuid, RPC.CMN.emTaskStat iStat)
        {
            lock (m_lock)
            {
                while (true)
                {
                    bool isReBegin = false;
                    try
                    {
                        if (m_pTransport.IsOpen)
                        {
                            // Same locked retry-or-drop loop as SetTaskStat; only the remote call
                            // and its arguments differ.
                            m_pTaskCallBack.SetTaskItemStat(iTaskID, strUuid, iStat);
                            break;
                        }
                        else
                        {
                            if (unchecked((uint)(Environment.TickCount - (int)m_nLastTryTime)) >= m_nWaitTryTime)
                            {
                                m_nLastTryTime = Environment.TickCount;
                                isReBegin = true;
                            }
                        }
                    }
                    catch (Thrift.Transport.TTransportException x)
                    {
                        if (x.Type == TTransportException.ExceptionType.NotOpen)
                        {
                            isReBegin = true;
                        }
                        else
                        {
                            m_nLastTryTime = Environment.TickCount;
                        }
                        Debug(System.Reflection.MethodBase.GetCurrentMethod().Name, x);
                    }
                    catch (Exception x)
                    {
                        m_nLastTryTime = Environment.TickCount;
                        Debug(System.Reflection.MethodBase.GetCurrentMethod().Name, x);
                    }

                    if (isReBegin)
                    {
                        Begin();
                    }
                    else
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// 当前任务大小
        /// </summary>
        public void SetTaskTotalSize(int iTaskID, long llTotalSize)
        {
            lock (m_lock)
            {
                while (true)
                {
                    bool isReBegin = false;
                    try
                    {
                        if (m_pTransport.IsOpen)
                        {
                            m_pTaskCallBack.SetTaskTotalSize(iTaskID, llTotalSize);
                            break;
                        }

                        // This point is reached only when the transport is closed, because the
                        // open branch always breaks; no else is needed.
                        if (unchecked((uint)(Environment.TickCount - (int)m_nLastTryTime)) >= m_nWaitTryTime)
                        {
                            m_nLastTryTime = Environment.TickCount;
                            isReBegin = true;
                        }
                    }
                    catch (Thrift.Transport.TTransportException x)
                    {
                        if (x.Type == TTransportException.ExceptionType.NotOpen)
                        {
                            isReBegin = true;
                        }
                        else
                        {
                            m_nLastTryTime = Environment.TickCount;
                        }
                        Debug(System.Reflection.MethodBase.GetCurrentMethod().Name, x);
                    }
                    catch (Exception x)
                    {
                        m_nLastTryTime = Environment.TickCount;
                        Debug(System.Reflection.MethodBase.GetCurrentMethod().Name, x);
                    }

                    if (isReBegin)
                    {
                        Begin();
                    }
                    else
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// 当前任务大小
        /// </summary>
        public void SetTaskItemTotalSize(int iTaskID, string strUuid, long llTotalSize)
        {
            lock (m_lock)
            {
                while (true)
                {
                    bool isReBegin = false;
                    try
                    {
                        if (m_pTransport.IsOpen)
                        {
                            // Sends the total size for one item, identified by task id and uuid,
                            // under the same retry and drop rules.
                            m_pTaskCallBack.SetTaskItemTotalSize(iTaskID, strUuid, llTotalSize);
                            break;
                        }

                        if (unchecked((uint)(Environment.TickCount - (int)m_nLastTryTime)) >= m_nWaitTryTime)
                        {
                            m_nLastTryTime = Environment.TickCount;
                            isReBegin = true;
                        }
                    }
                    catch (Thrift.Transport.TTransportException x)
                    {
                        if (x.Type == TTransportException.ExceptionType.NotOpen)
                        {
                            isReBegin = true;
                        }
                        else
                        {
                            m_nLastTryTime = Environment.TickCount;
                        }
                        Debug(System.Reflection.MethodBase.GetCurrentMethod().Name, x);
                    }
                    catch (Exception x)
                    {
                        m_nLastTryTime = Environment.TickCount;
                        Debug(System.Reflection.MethodBase.GetCurrentMethod().Name, x);
                    }

                    if (isReBegin)
                    {
                        Begin();
                    }
                    else
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// 当前任务已完成
        /// </summary>
        public void SetTaskCompletedSize(int iTaskID, long llCompletedSize)
        {
            lock (m_lock)
            {
                while (true)
                {
                    bool isReBegin = false;
                    try
                    {
                        if (m_pTransport.IsOpen)
                        {
                            // Task-level completed size; a dropped call is not queued, so the
                            // server keeps the last value it received.
                            m_pTaskCallBack.SetTaskCompletedSize(iTaskID, llCompletedSize);
                            break;
                        }

                        if (unchecked((uint)(Environment.TickCount - (int)m_nLastTryTime)) >= m_nWaitTryTime)
                        {
                            m_nLastTryTime = Environment.TickCount;
                            isReBegin = true;
                        }
                    }
                    catch (Thrift.Transport.TTransportException x)
                    {
                        if (x.Type == TTransportException.ExceptionType.NotOpen)
                        {
                            isReBegin = true;
                        }
                        else
                        {
                            m_nLastTryTime = Environment.TickCount;
                        }
                        Debug(System.Reflection.MethodBase.GetCurrentMethod().Name, x);
                    }
                    catch (Exception x)
                    {
                        m_nLastTryTime = Environment.TickCount;
                        Debug(System.Reflection.MethodBase.GetCurrentMethod().Name, x);
                    }

                    if (isReBegin)
                    {
                        Begin();
                    }
                    else
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// 当前任务已完成
        /// </summary>
        public void SetTaskItemCompletedSize(int iTaskID, string strUuid, long llCompletedSize)
        {
            lock (m_lock)
            {
                while (true)
                {
                    bool isReBegin = false;
                    try
                    {
                        if (m_pTransport.IsOpen)
                        {
                            // An empty uuid skips the remote call but still ends the loop as if it
                            // had been sent; a null uuid is not equal to "" and is sent.
                            if (strUuid != "")
                            {
                                m_pTaskCallBack.SetTaskItemCompletedSize(iTaskID, strUuid, llCompletedSize);
                            }
                          
                            break;
                        }

                        if (unchecked((uint)(Environment.TickCount - (int)m_nLastTryTime)) >= m_nWaitTryTime)
                        {
                            m_nLastTryTime = Environment.TickCount;
                            isReBegin = true;
                        }
                    }
                    catch (Thrift.Transport.TTransportException x)
                    {
                        if (x.Type == TTransportException.ExceptionType.NotOpen)
                        {
                            isReBegin = true;
                        }
                        else
                        {
                            m_nLastTryTime = Environment.TickCount;
                        }
                        Debug(System.Reflection.MethodBase.GetCurrentMethod().Name, x);
                    }
                    catch (Exception x)
                    {
                        m_nLastTryTime = Environment.TickCount;
                        Debug(System.Reflection.MethodBase.GetCurrentMethod().Name, x);
                    }

                    if (isReBegin)
                    {
                        Begin();
                    }
                    else
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// 设置总结果
        /// </summary>
        public void SetTaskResult(int iTaskID, RPC.CMN.emTaskResult iResult, int iError, string stringErrorMsg)
        {
            lock (m_lock)
            {
                while (true)
                {
                    bool isReBegin = false;
                    try
                    {
                        if (m_pTransport.IsOpen)
                        {
                            // Error code and message travel together with the result in one call.
                            m_pTaskCallBack.SetTaskResult(iTaskID, iResult, iError, stringErrorMsg);
                            break;
                        }
                        if (unchecked((uint)(Environment.TickCount - (int)m_nLastTryTime)) >= m_nWaitTryTime)
                        {
                            m_nLastTryTime = Environment.TickCount;
                            isReBegin = true;
                        }
                    }
                    catch (Thrift.Transport.TTransportException x)
                    {
                        if (x.Type == TTransportException.ExceptionType.NotOpen)
                        {
                            isReBegin = true;
                        }
                        else
                        {
                            m_nLastTryTime = Environment.TickCount;
                        }
                        Debug(System.Reflection.MethodBase.GetCurrentMethod().Name, x);
                    }
                    catch (Exception x)
                    {
                        m_nLastTryTime = Environment.TickCount;
                        Debug(System.Reflection.MethodBase.GetCurrentMethod().Name, x);
                    }

                    if (isReBegin)
                    {
                        Begin();
                    }
                    else
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// 结果以整数传入
        /// </summary>
        public void SetTaskItemResult(int iTaskID, string strUuid, int iResult, int iError, string stringErrorMsg)
        {
            // The cast accepts any int without a range check, so values outside emTaskResult are
            // passed on unchanged.
            SetTaskItemResult(iTaskID, strUuid, (RPC.CMN.emTaskResult)iResult, iError, stringErrorMsg);
        }

        /// <summary>
        /// 设置总结果
        /// </summary>
        public void SetTaskItemResult(int iTaskID, string strUuid, RPC.CMN.emTaskResult iResult, int iError, string stringErrorMsg)
        {
            lock (m_lock)
            {
                while (true)
                {
                    bool isReBegin = false;
                    try
                    {
                        if (m_pTransport.IsOpen)
                        {
                            // Item-level result, using the same loop as SetTaskResult.
                            m_pTaskCallBack.SetTaskItemResult(iTaskID, strUuid, iResult, iError, stringErrorMsg);
                            break;
                        }
                        if (unchecked((uint)(Environment.TickCount - (int)m_nLastTryTime)) >= m_nWaitTryTime)
                        {
                            m_nLastTryTime = Environment.TickCount;
                            isReBegin = true;
                        }
                    }
                    catch (Thrift.Transport.TTransportException x)
                    {
                        if (x.Type == TTransportException.ExceptionType.NotOpen)
                        {
                            isReBegin = true;
                        }
                        else
                        {
                            m_nLastTryTime = Environment.TickCount;
                        }
                        Debug(System.Reflection.MethodBase.GetCurrentMethod().Name, x);
                    }
                    catch (Exception x)
                    {
                        m_nLastTryTime = Environment.TickCount;
                        Debug(System.Reflection.MethodBase.GetCurrentMethod().Name, x);
                    }

                    if (isReBegin)
                    {
                        Begin();
                    }
                    else
                    {
                        break;
                    }
                }
            }
        }

        
        /// <summary>
        /// Reports the task's current action id through the same locked retry loop.
        /// </summary>
        public void SetTaskAction(int iTaskID, int iActionId)
        {
            lock (m_lock)
            {
                while (true)
                {
                    bool isReBegin = false;
                    try
                    {
                        if (m_pTransport.IsOpen)
                        {
                            m_pTaskCallBack.SetTaskAction(iTaskID, iActionId);
                            break;
                        }
                        if (unchecked((uint)(Environment.TickCount - (int)m_nLastTryTime)) >= m_nWaitTryTime)
                        {
                            m_nLastTryTime = Environment.TickCount;
                            isReBegin = true;
                        }
                    }
                    catch (Thrift.Transport.TTransportException x)
                    {
                        if (x.Type == TTransportException.ExceptionType.NotOpen)
                        {
                            isReBegin = true;
                        }
                        else
                        {
                            m_nLastTryTime = Environment.TickCount;
                        }
                        Debug(System.Reflection.MethodBase.GetCurrentMethod().Name, x);
                    }
                    catch (Exception x)
                    {
                        m_nLastTryTime = Environment.TickCount;
                        Debug(System.Reflection.MethodBase.GetCurrentMethod().Name, x);
                    }

                    if (isReBegin)
                    {
                        Begin();
                    }
                    else
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// 设置步骤子任务状态
        /// </summary>
        public void SetTaskItemAction(int iTaskID, int iTaskDevID, int iActionID, RPC.CMN.emStatus iStatus, int iProgress, int iError)
        {
            lock (m_lock)
            {
                while (true)
                {
                    bool isReBegin = false;
                    try
                    {
                        if (m_pTransport.IsOpen)
                        {
                            // All six values go out in one call; TaskActionCallBack sends its
                            // progress, finish and cancel reports through here.
                            m_pTaskCallBack.SetTaskItemAction(iTaskID, iTaskDevID, iActionID, iStatus, iProgress, iError);
                            break;
                        }
                        if (unchecked((uint)(Environment.TickCount - (int)m_nLastTryTime)) >= m_nWaitTryTime)
                        {
                            m_nLastTryTime = Environment.TickCount;
                            isReBegin = true;
                        }
                    }
                    catch (Thrift.Transport.TTransportException x)
                    {
                        if (x.Type == TTransportException.ExceptionType.NotOpen)
                        {
                            isReBegin = true;
                        }
                        else
                        {
                            m_nLastTryTime = Environment.TickCount;
                        }
                        Debug(System.Reflection.MethodBase.GetCurrentMethod().Name, x);
                    }
                    catch (Exception x)
                    {
                        m_nLastTryTime = Environment.TickCount;
                        Debug(System.Reflection.MethodBase.GetCurrentMethod().Name, x);
                    }

                    if (isReBegin)
                    {
                        Begin();
                    }
                    else
                    {
                        break;
                    }
                }
            }
        }

        
        /// <summary>
        /// 设置步骤子任务状态
        /// </summary>
        public void SetTaskItemAction(int iTaskID, int iTaskDevID, int iActionID, RPC.CMN.emStatus iStatus, int iError)
        {
            // This overload always sends progress 0.
            SetTaskItemAction(iTaskID, iTaskDevID, iActionID, iStatus, 0, iError);
        }


        /// <summary>
        /// 设置子任务虚机备份最新信息
        /// </summary>
        public void SetTaskItemBackupDetail(int iTaskID, RPC.VM.VMBackupMachineDetail vmBackupDetail)
        {
            lock (m_lock)
            {
                while (true)
                {
                    bool isReBegin = false;
                    try
                    {
                        if (m_pTransport.IsOpen)
                        {
                            // The whole backup detail struct is serialised and sent in a single
                            // call.
                            m_pTaskCallBack.SetTaskItemBackupDetail(iTaskID, vmBackupDetail);
                            break;
                        }
                        if (unchecked((uint)(Environment.TickCount - (int)m_nLastTryTime)) >= m_nWaitTryTime)
                        {
                            m_nLastTryTime = Environment.TickCount;
                            isReBegin = true;
                        }
                    }
                    catch (Thrift.Transport.TTransportException x)
                    {
                        if (x.Type == TTransportException.ExceptionType.NotOpen)
                        {
                            isReBegin = true;
                        }
                        else
                        {
                            m_nLastTryTime = Environment.TickCount;
                        }
                        Debug(System.Reflection.MethodBase.GetCurrentMethod().Name, x);
                    }
                    catch (Exception x)
                    {
                        m_nLastTryTime = Environment.TickCount;
                        Debug(System.Reflection.MethodBase.GetCurrentMethod().Name, x);
                    }

                    if (isReBegin)
                    {
                        Begin();
                    }
                    else
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// 修改虚机备份模式
        /// </summary>
        public void SetTaskItemRealBackupMode(int iTaskID, string strUuid, int iNewBackupMode)
        {
            lock (m_lock)
            {
                while (true)
                {
                    bool isReBegin = false;
                    try
                    {
                        if (m_pTransport.IsOpen)
                        {
                            // Calls the remote method SetTaskItemBackupMode, whose name differs
                            // from this local method's name.
                            m_pTaskCallBack.SetTaskItemBackupMode(iTaskID, strUuid, iNewBackupMode);
                            break;
                        }
                        if (unchecked((uint)(Environment.TickCount - (int)m_nLastTryTime)) >= m_nWaitTryTime)
                        {
                            m_nLastTryTime = Environment.TickCount;
                            isReBegin = true;
                        }
                    }
                    catch (Thrift.Transport.TTransportException x)
                    {
                        if (x.Type == TTransportException.ExceptionType.NotOpen)
                        {
                            isReBegin = true;
                        }
                        else
                        {
                            m_nLastTryTime = Environment.TickCount;
                        }
                        Debug(System.Reflection.MethodBase.GetCurrentMethod().Name, x);
                    }
                    catch (Exception x)
                    {
                        m_nLastTryTime = Environment.TickCount;
                        Debug(System.Reflection.MethodBase.GetCurrentMethod().Name, x);
                    }

                    if (isReBegin)
                    {
                        Begin();
                    }
                    else
                    {
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// 带子条目完成大小的进度刷新
        /// </summary>
        public virtual void SetTaskActionProgressAndItemCompleted(int iTaskID, string strUuid, long llCompletedSize)
        {
            // In the base class the third argument is sent as an item's completed size;
            // TaskActionCallBack overrides this method and treats the same value as progress.
            SetTaskItemCompletedSize(iTaskID, strUuid, llCompletedSize);

        }

        /// <summary>
        /// 设置步骤任务状态
        /// </summary>
        public virtual void SetTaskActionProgress(RPC.CMN.emVMTaskAction emActionID, int iProgress)
        {
            
        }

        /// <summary>
        /// 步骤以整数传入
        /// </summary>
        public void SetTaskActionProgress(int iActionID, int iProgress)
        {
            // The cast has no range check. Virtual dispatch sends this to the override when there
            // is one; the base version does nothing.
            SetTaskActionProgress((RPC.CMN.emVMTaskAction)iActionID, iProgress);
        }

        /// <summary>
        /// 设置步骤任务状态
        /// </summary>
        public virtual void SetTaskActionProgress(RPC.CMN.emVMTaskAction emActionID, RPC.CMN.emStatus emState)
        {

        }

        /// <summary>
        /// 设置步骤任务进度
        /// </summary>
        public virtual void SetTaskActionProgress(int iProgress)
        {

        }

        /// <summary>
        /// 设置步骤子任务状态
        /// </summary>
        public virtual void SetTaskActionFinished(int iError)
        {

        }

        /// <summary>
        /// 设置步骤子任务状态
        /// </summary>
        public virtual void SetTaskActionFinished(RPC.CMN.emVMTaskAction emActionID, int iError)
        {

        }

        /// <summary>
        /// 设置当前任务已经取消
        /// </summary>
        public virtual void SetTaskActionCanceled()
        {
            
        }


        public void Debug(string strFunction, Exception exp)
        {
            // Console output is the only error record; the reporting methods pass their own names,
            // obtained through reflection.
            Console.Write(strFunction + " Error :" + exp.ToString() + "\n");
        }

        /// <summary>
        /// 结束
        /// </summary>
        public void End()
        {
            Console.Write("Cleanup Connect");
            Console.Write("\n");

            // Closes only the current transport; the client object is kept, so a later report
            // finds IsOpen false and may reconnect.
            m_pTransport.Close();
        }
    };

    /// <summary>
    /// 回调虚拟机任务状态类
    /// </summary>
    public class TaskActionCallBack
        : TaskCallBack
    {
        /// <summary>
        /// The status and action currently being reported. m_iTaskDevID is 0 in both constructors
        /// and is sent as-is in every SetTaskItemAction call.
        /// </summary>
        RPC.CMN.emStatus m_eStatus = RPC.CMN.emStatus.StatusUnknown;
        RPC.CMN.emVMTaskAction m_emActionID = RPC.CMN.emVMTaskAction.TA_VM_ACTION_INVAILD;
        int m_iTaskID = 0;
        int m_iTaskDevID = 0;
        int m_iErrorCode = 0;

        /// <summary>
        /// 构造函数
        /// </summary>
        public TaskActionCallBack(string strAddr, short nPort, int iTaskID, RPC.CMN.emVMTaskAction emActionID)
            : base(strAddr, nPort)
        {
            m_emActionID = emActionID;
            // Starting in Running lets SetTaskActionProgress(int) report at once and makes the
            // finalizer close the action if nothing else does.
            m_eStatus = RPC.CMN.emStatus.StatusRunning;
            m_iTaskDevID = 0;
            m_iTaskID = iTaskID;
        }

        /// <summary>
        /// Leaves the status at StatusUnknown and the action at TA_VM_ACTION_INVAILD, so
        /// progress-only calls send nothing until SetTaskActionProgress(action, progress) starts an
        /// action.
        /// </summary>
        public TaskActionCallBack(string strAddr, short nPort, int iTaskID)
            : base(strAddr, nPort)
        {
            m_iTaskDevID = 0;
            m_iTaskID = iTaskID;
        }

        /// <summary>
        /// 析构函数
        /// </summary>
        ~TaskActionCallBack()
        {
            // An action with an id above 0 that was neither finished nor cancelled is closed with
            // error 0. This finalizer runs before the base one, which closes the transport, so the
            // report can still go out.
            if (m_eStatus != RPC.CMN.emStatus.StatusFinnish
                && m_eStatus != RPC.CMN.emStatus.StatusCancel
               && m_emActionID > 0)
            {
                SetTaskActionFinished(0);
            }

        }

        /// <summary>
        /// 带子条目完成大小的进度刷新
        /// </summary>
        public override void SetTaskActionProgressAndItemCompleted(int iTaskID, string strUuid, long iProgress)
        {
            // The task id and uuid are ignored, and the long value is narrowed to int and used as
            // the progress of the current action.
            SetTaskActionProgress((int)iProgress);

        }
        /// <summary>
        /// 设置步骤子任务进度
        /// </summary>
        public override void SetTaskActionProgress(int iProgress)
        {
            // Progress is sent only while the status is Running; before any action starts, and
            // after a finish or cancel, it is dropped.
            if (m_eStatus == RPC.CMN.emStatus.StatusRunning)
                SetTaskItemAction(m_iTaskID, m_iTaskDevID, (int)m_emActionID, m_eStatus, iProgress, 0);
        }

        /// <summary>
        /// 设置步骤子任务状态
        /// </summary>
        public override void SetTaskActionProgress(RPC.CMN.emVMTaskAction emActionID, int iProgress)
        {
            // Switching to a different action first closes the previous one with error 0, unless
            // its status is StatusFinnish. A cancelled previous action is closed here too.
            // Repeating the same action id only updates its progress.
            if (m_eStatus != RPC.CMN.emStatus.StatusFinnish
               && m_emActionID > 0 && m_emActionID != emActionID)
            {
                SetTaskActionFinished(0);
            }
          
            m_eStatus = RPC.CMN.emStatus.StatusRunning;
            m_emActionID = emActionID;

            // The new action is recorded before this report, so later progress-only calls refer to
            // it.
            SetTaskItemAction(m_iTaskID, m_iTaskDevID, (int)m_emActionID, m_eStatus, iProgress, 0);
        }

        /// <summary>
        /// 设置步骤子任务状态
        /// </summary>
        public override void SetTaskActionProgress(RPC.CMN.emVMTaskAction emActionID, RPC.CMN.emStatus emState)
        {
            // Stores the given status and clears the error code. The report uses the stored
            // m_emActionID with progress 100.
            m_eStatus = emState;
            m_iErrorCode = 0;

            SetTaskItemAction(m_iTaskID, m_iTaskDevID, (int)m_emActionID, m_eStatus, 100, m_iErrorCode);
        }

        /// <summary>
        /// 设置步骤子任务状态
        /// </summary>
        public override void SetTaskActionFinished(RPC.CMN.emVMTaskAction emActionID, int iError)
        {
            // Marks the stored action finished with progress 100, so later progress-only calls and
            // the finalizer send nothing more.
            m_eStatus = RPC.CMN.emStatus.StatusFinnish;
            m_iErrorCode = iError;

            SetTaskItemAction(m_iTaskID, m_iTaskDevID, (int)m_emActionID, m_eStatus, 100, m_iErrorCode);
        }

        /// <summary>
        /// 设置步骤子任务状态
        /// </summary>
        public override void SetTaskActionFinished(int iError)
        {
            // Same as the overload above; the error code sent here is kept in m_iErrorCode.
            m_eStatus = RPC.CMN.emStatus.StatusFinnish;
            m_iErrorCode = iError;

            SetTaskItemAction(m_iTaskID, m_iTaskDevID, (int)m_emActionID, m_eStatus, 100, m_iErrorCode);
        }

        /// <summary>
        /// 设置当前任务已经取消
        /// </summary>
        public override void SetTaskActionCanceled()
        {
            // Cancelling also stops progress-only reports and the finalizer report. A later
            // SetTaskActionProgress(action, progress) sets the status back to Running.
            m_eStatus = RPC.CMN.emStatus.StatusCancel;
            m_iErrorCode = 0;
            SetTaskItemAction(m_iTaskID, m_iTaskDevID, (int)m_emActionID, m_eStatus, 100, m_iErrorCode);
        }
    };

    /// <summary>
    /// Wraps a file-backed memory mapping shared with another process. Allocate must run before any
    /// Read or Write, because only Allocate sets _mmf.
    /// </summary>
    public class CVMDiskShareMemroy
    {
        private string _shareName;
        private MemoryMappedFile _mmf;
        private int _size;

        public CVMDiskShareMemroy(string strGuid)
        {
            // The "Global\\" prefix stays part of the name; the mapping is the file /dev/shm/<name>,
            // which the project's VMDiskCore.exe (VMDiskCore/) opens by the same name.
            _shareName = "Global\\Share_" + strGuid;
            // Stays 0 until Allocate sets the capacity.
            _size = 0;
        }

        /// <summary>
        /// Each Read and Write opens a view over the whole mapping and disposes it at once, so no
        /// view stays open between calls.
        /// </summary>
        public void Read(int offset, ref int value)
        {
            using (MemoryMappedViewAccessor accessor = _mmf.CreateViewAccessor())
            {
                // Reads 4 bytes at the given byte offset; the accessor throws if those bytes are
                // not all inside the mapping.
                value = accessor.ReadInt32(offset);
            }
        }

        public void Read(int offset, ref UInt64 value)
        {
            using (MemoryMappedViewAccessor accessor = _mmf.CreateViewAccessor())
            {
                // Reads 8 bytes at the given offset, for example the 8-byte total size field.
                value = accessor.ReadUInt64(offset);
            }
        }

        public void Write(int offset, int buffer)
        {
            // Silently skips any int whose 4 bytes would end past byte 4096. Offset 4092 writes
            // bytes 4092–4095, while offset 4093 writes nothing. Data at 4096 and above goes
            // through the byte[] overload.
            if ((offset + 4) > (4096))
                return;

            using (MemoryMappedViewAccessor accessor = _mmf.CreateViewAccessor())
            {
                accessor.Write(offset, buffer);
            }
        }

        public void Write(int offset, byte[] buffer)
        {
            using (MemoryMappedViewAccessor accessor = _mmf.CreateViewAccessor())
            {
                // No bound is checked here; the accessor throws if the array would run past the
                // capacity set by Allocate.
                accessor.WriteArray(offset, buffer, 0, buffer.Length);
            }
        }

        public void Allocate(int size)
        {
            // The requested size becomes the mapping's capacity, so it must cover both the header
            // and the data.
            _size = size;
            // OpenOrCreate attaches to an existing mapping with the same name instead of failing.
            // The random guid in the name keeps each instance separate. A named mapping is private to
            // one process under Mono, so the mapping is a file of that name under /dev/shm.
            _mmf = MemoryMappedFile.CreateFromFile("/dev/shm/" + _shareName, System.IO.FileMode.OpenOrCreate, null, _size);
        }
    }

    /// <summary>
    /// Runs VMDiskCore.exe for one VM and exchanges data with it through a shared header. Construct
    /// it first, then call Startup; GetProgress, IsFail and GetTotalSize read that header.
    /// </summary>
    public class CVMDiskCoreProgram
    {
        /// <summary>
        /// A new guid for each instance names the mapping and is passed to the child as -g.
        /// </summary>
        string _strGuid = System.Guid.NewGuid().ToString();
        CVMDiskShareMemroy _shareMem = null;
        string _strVMName = "";

        /// <summary>
        /// Header layout in bytes: offset 0 holds the mapping size, 4 the progress and 8 the status
        /// (all ints), and 12 an 8-byte total size. The UTF-8 JSON starts at 4096, right after the
        /// 4096-byte header.
        /// </summary>
        int _headLength = 4096;
        int _offsetDataBuff = 4096;
        int _offsetBuffSize = 0;
        int _offsetProgress = 4;
        int _offsetStatus = 8;
        int _offsetTotalSize = 12;

        public CVMDiskCoreProgram(string strVMName, string strJsonParam)
        {
            _strVMName = strVMName;
            _shareMem = new CVMDiskShareMemroy(_strGuid);

            // The size is counted in UTF-8 bytes, so non-ASCII characters count as several bytes.
            // A 100-byte JSON gives a 4196-byte mapping, and 4196 is stored at offset 0.
            byte[] binJson = Encoding.UTF8.GetBytes(strJsonParam);
            _shareMem.Allocate(binJson.Length + _headLength);
            _shareMem.Write(_offsetBuffSize, binJson.Length + _headLength);
            _shareMem.Write(_offsetProgress, 0);
            // The status starts at 3; Stopped writes 5, and IsFail treats only 4 as success.
            _shareMem.Write(_offsetStatus, 3);
            _shareMem.Write(_offsetTotalSize, 0);
            // The header and JSON are written in the constructor, before Startup launches the
            // child, so the block is complete when the child opens it.
            _shareMem.Write(_offsetDataBuff, binJson);
        }

        ~CVMDiskCoreProgram()
        {
        }


        public int GetProgress()
        {
            int iProgress = 0;
            // Without a mapping this returns 0; otherwise it returns whatever was last written at
            // offset 4.
            if (_shareMem != null)
            {
                _shareMem.Read(_offsetProgress, ref iProgress);
            }

            return iProgress;
        }

        public int Startup()
        {
            // Quotes the VM name and backslash-escapes any quotes inside it: a"b becomes "a\"b",
            // and a null name becomes an empty quoted string.
            string strVMNameArg = "\"" + (_strVMName ?? "").Replace("\"", "\\\"") + "\"";

            ProcessStartInfo startInfo = new ProcessStartInfo();
            // The executable and the working directory both come from the application base
            // directory.
            startInfo.WorkingDirectory = AppContext.BaseDirectory;
            startInfo.FileName = System.IO.Path.Combine(AppContext.BaseDirectory, "VMDiskCore.exe");
            startInfo.Arguments = "-g " + _strGuid + " -vm " + strVMNameArg;
            // The file is started directly, without the shell, and without a console window.
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;

            using (Process coreProcess = Process.Start(startInfo))
            {
                // Blocks the calling thread until the child exits, so progress has to be polled
                // from another thread while this waits.
                coreProcess.WaitForExit();

                // Returns the child's exit code unchanged; the status word in the header is not
                // consulted here.
                return coreProcess.ExitCode;
            }
        }

        public int Stopped()
        {
            // Only writes status 5 into the header for the child to read; it does not wait for the
            // child to exit and always returns 0.
            _shareMem.Write(_offsetStatus, 5);
            return 0;
        }

        public bool IsFail()
        {
            int iStatus = 0;
            _shareMem.Read(_offsetStatus, ref iStatus);

            // Only status 4 counts as success; the initial 3, the 5 written by Stopped and any
            // other value make this return true.
            if (iStatus == 4)
            {
                return false;
            }

            return true;
        }

        public UInt64 GetTotalSize()
        {
            UInt64 iTotalSize = 0;

            // The total size is read only when IsFail is false; otherwise 0 is returned.
            if (!IsFail())
            {
                if (_shareMem != null)
                {
                    _shareMem.Read(_offsetTotalSize, ref iTotalSize);
                }
            }

            return iTotalSize;
        }

    };
}
