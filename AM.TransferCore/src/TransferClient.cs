/*
 * Sends files and remote commands through a TMClient built from static relay settings, blocking
 * the caller until the asynchronous call ends and retrying a failed attempt after a pause.
 * SetTransferAddress fills the shared server and port fields that every later call reads when it
 * builds its client. Each send attempt hooks Client_ProcessNotify onto its TMClient; that handler
 * records percentages in dicProgress for GetProgress and forwards them to the static ProcessNotify
 * event, and the entry is removed again when the attempt ends. Send outcomes come back through the
 * shared lastError string read by GetLastError, where an empty string means success.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
 
namespace AM.TransferCore
{
   
    // 添加事件参数类
    public class SendFileProgrssEventArgs : EventArgs
    {
        /// <summary>
        /// Only the ID and progress are set here; TargetServer and Status stay null unless a caller
        /// assigns them.
        /// </summary>
        public SendFileProgrssEventArgs(string transferId, double progress)
        {
            TransferID = transferId;
            Progress = progress;
        }

        /// <summary>
        /// 传输ID
        /// </summary>
        public string TransferID { get; set; }
        
        /// <summary>
        /// 传输进度
        /// </summary>
        public double Progress { get; set; }
      
        /// <summary>
        /// 目标服务器
        /// </summary>
        public string TargetServer { get; set; }
      
        /// <summary>
        /// 传输状态
        /// </summary>
        public string Status { get; set; }
    }
    /// <summary>
    /// Every member is static, so the address settings, lastError and the progress table are shared
    /// by all callers in the process.
    /// </summary>
    public class TransferClient
    {
        /// <summary>
        /// These defaults are used until SetTransferAddress replaces them; RelayServer stays empty
        /// until then.
        /// </summary>
        private static int TransferPort = 9086;
        private static int RelayPort = 9087;
        private static string RelayServer = "";
        /// <summary>
        /// Holds the outcome of the latest SendFile, SendFile1 or SendFile2 call; because it is
        /// static, concurrent sends overwrite each other's value.
        /// </summary>
        private static string lastError = "";
        // 添加事件
        public static event EventHandler<SendFileProgrssEventArgs> ProcessNotify;
     
        
        // 添加设置中继服务器地址的方法
        public static void SetTransferAddress(string relayServer,int transferPort,int relayPort)
        {
            // The new values apply only to TMClient instances created afterwards, since each call
            // builds its client from these fields at that moment.
            RelayServer = relayServer;
            TransferPort = transferPort;
            RelayPort = relayPort;
        }

        /// <summary>
        /// Sends request to targetServerIP with command code 0 and returns the reply text, or a
        /// string starting with Error: after repeated exceptions; it never touches lastError.
        /// </summary>
        public static string SendOprateCommand(string targetServerIP,string request)
        {
           int count = 0;
           // Every exception raises count, and the tenth one returns the error text, so there are
           // at most ten attempts with nine one-second waits between them.
           while (count <= 10)
           {
               // The context captured here is put back in finally, so whatever an attempt changes
               // on the calling thread does not outlast it.
               var _syncContext = SynchronizationContext.Current;
               try
               {
                    TMClient ctx = new TMClient("", RelayServer, TransferPort, RelayPort);
                    //中继默认格式 目标服务器IP | 命令字  |命令参数串
                    return Task.Run(async () =>
                    {
                        // The async call runs on a thread-pool thread while the caller blocks on
                        // GetResult, so the awaits inside do not need the caller's synchronization
                        // context while it is blocked.
                        return await ctx.SendCommand(targetServerIP,  0 , request);
                    }).ConfigureAwait(false).GetAwaiter().GetResult();
                }
               catch (Exception ex)
               {
                    count++;
                   if(count>=10)
                         return "Error:invoke remote server failed:" + ex.Message;

                   Thread.Sleep(1000);
                   continue;
               }
               finally
               {
                   SynchronizationContext.SetSynchronizationContext(_syncContext);
               }
           }

            return "Error:invoke remote operation is not response.";
        }

        /// <summary>
        /// Makes up to ten attempts with a TMClient whose relay port is 0; a null or empty result
        /// from SendFileAsync counts as success, any other string as a failed attempt.
        /// </summary>
        public static void SendFile1(SendFileRequest request, bool forceRelay = false)
        {
            //为了保证调用过程不报错 进行循环调用，比如出现网络问题得及时恢复？
            lastError = "";
            int count = 0;
            // 确保传输ID存在
            if (string.IsNullOrEmpty(request.TransferID))
            {
                // The generated ID is written back into request, so the caller can read it
                // afterwards.
                request.TransferID = Guid.NewGuid().ToString();
            }
            try
            {
                while (count <= 10)
                {
                    var _syncContext = SynchronizationContext.Current;
                    TMClient ctx = new TMClient("", RelayServer, TransferPort, 0);
                    // 添加进度事件处理
                    try
                    {
                        ctx.ProcessNotify += Client_ProcessNotify;

                        // 传递 forceRelay 参数
                        string result = Task.Run(async () =>
                        {
                            return await ctx.SendFileAsync(request, forceRelay);
                        }).ConfigureAwait(false).GetAwaiter().GetResult();

                        if (string.IsNullOrEmpty(result))
                        {
                            lastError = "";
                            return;
                        }

                        // A non-empty result is error text; after the tenth such failure it
                        // becomes lastError and the loop stops.
                        count++;
                        if (count >= 10)
                        {
                            lastError = result;
                            break;
                        }
                        Thread.Sleep(1000);
                    }
                    catch (Exception ex)
                    {
                        count++;
                        if (count >= 10)
                        {
                            lastError = "Error:send file failed:" + ex.Message;
                            break;
                        }
                        Thread.Sleep(1000);
                    }
                    finally
                    {
                        ctx.ProcessNotify -= Client_ProcessNotify;
                        // 清理进度数据
                        dicProgress.TryRemove(request.TransferID, out _);
                        SynchronizationContext.SetSynchronizationContext(_syncContext);
                    }
                       
                }

            }
            catch (Exception ex)
            {
                lastError = "Error:send file ex:" + ex.Message;
                return;
            }
            // The generic message is used only when the loop ends with lastError still empty.
            if (string.IsNullOrEmpty(lastError))
                lastError = "Error:invoke remote operation is not response.";
        }

        /// <summary>
        /// Same retry loop as SendFile1, but the client gets RelayPort and the retry limit depends
        /// on the file size.
        /// </summary>
        public static void SendFile2(SendFileRequest request, bool forceRelay = false)
        {
            lastError = "";
            int count = 0;
            int maxRetries = 10;
            // 确保传输ID存在
            if (string.IsNullOrEmpty(request.TransferID))
            {
                request.TransferID = Guid.NewGuid().ToString();
            }
            try
            {
                // 大文件多线程传输时减少重试次数
                long fileSize = TransferDiskHelper.GetFileSize(request.FilePath);
                // 1073741824 bytes is 1 GiB; for a multi-threaded send above that, maxRetries 2
                // means count reaches 2 on the second failure and stops the loop, so at most two
                // attempts and one wait.
                if (request.ThreadCount > 1 && fileSize > 1073741824L)
                    maxRetries = 2;

                while (count <= maxRetries)
                {
                    var _syncContext = SynchronizationContext.Current;
                    TMClient ctx = new TMClient("", RelayServer, TransferPort, RelayPort);
                    try
                    {
                        ctx.ProcessNotify += Client_ProcessNotify;

                        string result = Task.Run(async () =>
                        {
                            return await ctx.SendFileAsync(request, forceRelay);
                        }).ConfigureAwait(false).GetAwaiter().GetResult();

                        if (string.IsNullOrEmpty(result))
                        {
                            lastError = "";
                            return;
                        }

                        count++;
                        if (count >= maxRetries)
                        {
                            lastError = result;
                            break;
                        }
                        Thread.Sleep(1000);
                    }
                    catch (Exception ex)
                    {
                        count++;
                        if (count >= maxRetries)
                        {
                            lastError = "Error:send file failed:" + ex.Message;
                            break;
                        }
                        Thread.Sleep(1000);
                    }
                    finally
                    {
                        ctx.ProcessNotify -= Client_ProcessNotify;
                        // 清理进度数据
                        dicProgress.TryRemove(request.TransferID, out _);
                        SynchronizationContext.SetSynchronizationContext(_syncContext);
                    }
                }
            }
            catch (Exception ex)
            {
                lastError = "Error:send file ex:" + ex.Message;
                return;
            }
            if (string.IsNullOrEmpty(lastError))
                lastError = "Error:invoke remote operation is not response.";
        }

        // 重构SendFile方法以使用TransferOptions
        public static void SendFile(SendFileRequest request, bool forceRelay = false)
        {
            // Makes up to two attempts for multi-threaded requests and ten otherwise, each attempt
            // running under _sendSemaphore and waiting longer after each failure.
            lastError = "";
 
            // 确保传输ID存在
            if (string.IsNullOrEmpty(request.TransferID))
            {
                request.TransferID = Guid.NewGuid().ToString();
            }

            // 确定最大重试次数
            int maxRetries = request.ThreadCount > 1 ? 2 : 10;
            int count = 0;

            try
            {
                // With maxRetries 10 the waits grow 1, 2, up to 9 seconds, 45 seconds in all,
                // before the tenth failure ends the loop; with maxRetries 2 there is a single
                // one-second wait.
                while (count <= maxRetries)
                {
                    // 获取信号量
                    _sendSemaphore.Wait();

                    // The semaphore, taken just above with a count of 1, lets only one SendFile
                    // attempt run at a time across the process; it is held through the retry wait
                    // and released in finally, including on the successful return.
                    var _syncContext = SynchronizationContext.Current;
                    TMClient ctx = new TMClient("", RelayServer, TransferPort, RelayPort);

                    try
                    {
                        ctx.ProcessNotify += Client_ProcessNotify;

                        // 传递 forceRelay 参数
                        Task<string> sendTask = ctx.SendFileAsync(request, forceRelay);
                        
                        // 等待传输完成
                        string result = Task.Run(async () =>
                        {
                            // SendFileAsync was already started on the calling thread above;
                            // Task.Run only awaits its task so the caller can block on GetResult.
                            return await sendTask;
                        }).GetAwaiter().GetResult();

                        if (string.IsNullOrEmpty(result))
                        {
                            lastError = "";
                            return;
                        }

                        count++;
                        if (count >= maxRetries)
                        {
                            lastError = result;
                            break;
                        }
                        
                        // 重试前等待
                        Thread.Sleep(1000 * count);
                    }
                    catch (Exception ex)
                    {
                        count++;
                        if (count >= maxRetries)
                        {
                            lastError = "Error:send file failed:" + ex.Message;
                            break;
                        }
                        
                        // 重试前等待
                        Thread.Sleep(1000 * count);
                    }
                    finally
                    {
                        // 释放信号量（使用 try-finally 确保一定会被释放）
                        _sendSemaphore.Release();
                        
                        // Unhooking the handler and removing progress happen after the semaphore
                        // is released, in every outcome.
                        ctx.ProcessNotify -= Client_ProcessNotify;
                        dicProgress.TryRemove(request.TransferID, out _);
                        SynchronizationContext.SetSynchronizationContext(_syncContext);
                    }
                }
            }
            catch (Exception ex)
            {
                lastError = "Error:send file ex:" + ex.Message;
            }
            
            if (string.IsNullOrEmpty(lastError))
                lastError = "Error:invoke remote operation is not responding.";
        }

        /// <summary>
        /// Returns an empty string after a successful send and Error: text otherwise;
        /// SendOprateCommand leaves it unchanged.
        /// </summary>
        public static string GetLastError()
        {
            return lastError;
        }

        // 添加进度事件处理方法
        private static void Client_ProcessNotify(object sender, SendFileProgrssEventArgs e)
        {
            // 更新进度字典
            if (dicProgress.ContainsKey(e.TransferID))
                dicProgress[e.TransferID] = e.Progress;
            else
                dicProgress.TryAdd(e.TransferID, e.Progress);

            // 触发外部事件
            ProcessNotify?.Invoke(sender, e);
        }

        // 添加获取传输进度的方法
        public static double GetProgress(string transferId)
        {
            // Null, empty or unknown IDs, including IDs whose send has already returned, read as
            // 0.
            if (string.IsNullOrEmpty(transferId))
                return 0;

            double progress = 0;
            return dicProgress.TryGetValue(transferId, out progress) ? progress : 0;
        }

        // 添加信号量用于控制并发传输
        private static readonly SemaphoreSlim _sendSemaphore = new SemaphoreSlim(1, 1);
        
        // 添加并发安全的进度字典
        private static ConcurrentDictionary<string, double> dicProgress = 
             new ConcurrentDictionary<string, double>();
    }
}
