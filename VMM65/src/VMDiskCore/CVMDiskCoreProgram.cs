/*
 * Launches an external VMDiskCore worker process and turns its outcome into one result code,
 * retrying when the worker crashes or leaves no result. Startup picks manifest mode when the JSON
 * request points at a folder holding backup_manifest.json; otherwise it uses legacy mode, where
 * the whole JSON request goes into shared memory. Each attempt rebuilds a shared memory block
 * named by __strIPCName and starts the worker. A named pipe, named by the trace id, carries the
 * worker's log lines, which are forwarded to CLog. After the worker exits, the result is read
 * first from the shared status and result fields, then from the manifest. GetProgress, Stopped,
 * IsFail and GetTotalSize read or write the same block from outside a run.
 */
using System;
using System.Text;
using System.IO;
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VMM65;
using System.IO.Pipes;
using System.Threading;
using VMHelper.Logging;

namespace VMDiskCore
{
    public class CVMDiskCoreProgram
    {
        /// <summary>
        /// Outcome of one attempt: ShouldRetry tells RunVMDiskCoreWithRetry whether to launch again
        /// or return ResultCode as final.
        /// </summary>
        private sealed class VMDiskCoreRunResult
        {
            public int ResultCode { get; set; }

            public bool ShouldRetry { get; set; }

            public string RetryReason { get; set; }

            /// <summary>
            /// A final result from the worker's work, such as success, cancel or an error code; it
            /// is never retried.
            /// </summary>
            public static VMDiskCoreRunResult BusinessResult(int resultCode)
            {
                return new VMDiskCoreRunResult
                {
                    ResultCode = resultCode,
                    ShouldRetry = false,
                    RetryReason = ""
                };
            }

            /// <summary>
            /// A crash-like outcome: the code is VDiskProcessInterruptedError and a retry is
            /// requested, with the reason used only for logging.
            /// </summary>
            public static VMDiskCoreRunResult ProcessInterrupted(string reason)
            {
                return new VMDiskCoreRunResult
                {
                    ResultCode = VDiskProcessInterruptedError,
                    ShouldRetry = true,
                    RetryReason = reason ?? ""
                };
            }
        }

        private const int VDiskProcessInterruptedError = 4336;
        private const int DefaultVMDiskCoreCrashRetryLimit = 5;
        public string ManifestSourcePassword { get; set; }
        public string VMDiskCoreExePath { get; set; }

        /// <summary>
        /// Fixed for the life of the instance, so every attempt and every mode reuses the same
        /// shared memory name that is passed to the worker as --ipc-name.
        /// </summary>
        private String __strIPCName = Guid.NewGuid().ToString();
        private CVMDiskShareMemroy _shareMem = null;
        private String _strVMName = "";
        /// <summary>
        /// Shared memory layout: a 4096-byte header holding int buffer size at 0, int progress at
        /// 4, int status at 8, ulong total size at 12 to 20, VM name bytes from 20 and int result
        /// code at 512, followed by the request data from 4096.
        /// </summary>
        private int _headLength = 4096;
        private int _offsetDataBuff = 4096;
        private int _offsetBuffSize = 0;
        private int _offsetProgress = 4;
        private int _offsetStatus = 8;
        private int _offsetTotalSize = 12;
        private int _offsetVMName = 20;
        private int _offsetResultCode = 512;
        public CVMDiskCoreProgram(string strVMName)
        {
            _strVMName = strVMName;
        }

        public CVMDiskCoreProgram()
        {
        }

        /// <summary>
        /// Ends the worker if it is still alive and waits until it is gone. Both caught exception
        /// types are ignored, so cleanup in a finally block does not replace the result being
        /// returned.
        /// </summary>
        private static void KillIfRunning(Process p)
        {
            try
            {
                if (!p.HasExited)
                {
                    p.Kill();
                    p.WaitForExit();
                }
            }
            catch (InvalidOperationException)
            {
            }
            catch (System.ComponentModel.Win32Exception)
            {
            }
        }

        /// <summary>
        /// Writes a structured log entry under the "VMDiskCore.Startup" component; all stage and
        /// warning logging in this class goes through here.
        /// </summary>
        private static void LogProcessStage(string step, string result, int code, string message = null)
        {
            CLog.WriteLine(V3StructuredLog.Backup.Completed(step, result, code, null, "VMDiskCore.Startup", null, null, message).ToString());
        }
        ~CVMDiskCoreProgram()
        { 

        }
        /// <summary>
        /// Progress comes from the int at offset 4; it is 0 before any run has created the shared
        /// memory.
        /// </summary>
        public int GetProgress()
        {
            int progress = 0;
            if (_shareMem != null)
                _shareMem.Read(_offsetProgress, ref progress);
            return progress;
        }
        /// <summary>
        /// Manifest mode wins when TryGetManifestWorkDir finds a valid folder; otherwise the legacy
        /// path below runs, with the JSON itself carried in shared memory.
        /// </summary>
        public int Startup(String strVMName, String strJsonParam)
        {
            string manifestWorkDir = TryGetManifestWorkDir(strJsonParam);
            if (!string.IsNullOrWhiteSpace(manifestWorkDir))
            {
                return StartupWorkDir(manifestWorkDir, strVMName);
            }

            return RunVMDiskCoreWithRetry("legacy ipc mode", () =>
            {
                // Shared memory must exist before the worker starts, because the worker is given
                // only the IPC name and must find the header and request already written.
                InitializeLegacyShareMemory(strVMName, strJsonParam);

                // IPC 管道名 = 全链路 TraceId
                string pipeName = CLog.GetTraceId();

                using (var pipeServer = new NamedPipeServerStream(pipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 65536, 65536))
                using (Process p = new Process())
                {
                    // Resolved on each attempt, so a missing executable throws inside the attempt,
                    // and RunVMDiskCoreWithRetry turns it into a retryable failure.
                    var vmDiskCorePath = ResolveVMDiskCorePath();
                    var exeDirectory = Path.GetDirectoryName(vmDiskCorePath) ?? AppContext.BaseDirectory;
                    p.StartInfo.WorkingDirectory = exeDirectory;
                    p.StartInfo.FileName = vmDiskCorePath;
                    p.StartInfo.Arguments = "--ipc-name \"" + __strIPCName + "\" --vm " + QuoteProcessArgument(strVMName) + " --trace-id \"" + CLog.GetTraceId() + "\"";
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.RedirectStandardOutput = false;
                    p.StartInfo.RedirectStandardError = false;

                    if (!p.Start())
                    {
                        LogProcessStage("worker-dispatch", "warning", VDiskProcessInterruptedError, "mode=legacy-ipc, detail=process start returned false");
                        return VMDiskCoreRunResult.ProcessInterrupted("process start returned false");
                    }

                    LogProcessStage("worker-dispatch", "success", 0, "mode=legacy-ipc");
                    var connectTask = pipeServer.WaitForConnectionAsync();

                    // Polls every 50 ms. If the worker exits before connecting to the pipe, its
                    // exit code and shared memory still decide the result, so a fast-finishing
                    // worker is not treated as a crash.
                    while (!connectTask.IsCompleted)
                    {
                        if (p.HasExited)
                        {
                            LogProcessStage("disk-prepare", "warning", p.ExitCode, "detail=process exited before IPC connected");
                            return ResolveVMDiskCoreBusinessResult(p.ExitCode, null);
                        }

                        Thread.Sleep(50);
                    }

                    try
                    {
                        // Reads until the worker closes its end; ReadLine returns null at that
                        // point, so the loop also ends when the worker exits.
                        if (pipeServer.IsConnected)
                        {
                            using (var reader = new StreamReader(pipeServer, Encoding.UTF8))
                            {
                                string lineRawData;
                                while ((lineRawData = reader.ReadLine()) != null)
                                {
                                    CLog.WriteRawData(lineRawData);
                                }
                            }
                        }

                        // The worker gets 2 seconds after closing the pipe. If it is still
                        // running, the attempt counts as interrupted, and the finally block kills
                        // it before a retry.
                        if (!p.HasExited)
                            p.WaitForExit(2000);

                        return p.HasExited
                            ? ResolveVMDiskCoreBusinessResult(p.ExitCode, null)
                            : VMDiskCoreRunResult.ProcessInterrupted("process did not exit after pipe closed");
                    }
                    finally
                    {
                        KillIfRunning(p);
                    }
                }
            });
        }
        /// <summary>
        /// Manifest mode: the worker gets the work folder on its command line, and shared memory
        /// holds only the header. A non-blank strVMName replaces the name given to the constructor.
        /// </summary>
        public int StartupWorkDir(string manifestWorkDir, string strVMName = null)
        {
            if (!string.IsNullOrWhiteSpace(strVMName))
            {
                _strVMName = strVMName;
            }

            return RunVMDiskCoreWithRetry("manifest mode", () =>
            {
                InitializeWorkDirShareMemory();

                // Manifest 模式 IPC 管道名 = 全链路 TraceId
                string pipeName = CLog.GetTraceId();

                using (var pipeServer = new NamedPipeServerStream(pipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 65536, 65536))
                using (Process p = new Process())
                {
                    var vmDiskCorePath = ResolveVMDiskCorePath();
                    var exeDirectory = Path.GetDirectoryName(vmDiskCorePath) ?? AppContext.BaseDirectory;
                    p.StartInfo.WorkingDirectory = exeDirectory;
                    p.StartInfo.FileName = vmDiskCorePath;
                    // Every value is quoted through QuoteProcessArgument, so paths with spaces,
                    // quotes or trailing backslashes reach the worker as single arguments.
                    p.StartInfo.Arguments = "--work-dir " + QuoteProcessArgument(manifestWorkDir)
                        + " --ipc-name " + QuoteProcessArgument(__strIPCName)
                        + " --trace-id " + QuoteProcessArgument(pipeName);
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.RedirectStandardOutput = false;
                    p.StartInfo.RedirectStandardError = false;

                    // The source password goes to the worker as the VMDISKCORE_SOURCE_PASSWORD
                    // environment variable rather than on the command line, and only when it is
                    // non-empty.
                    if (!String.IsNullOrEmpty(ManifestSourcePassword))
                    {
                        p.StartInfo.EnvironmentVariables["VMDISKCORE_SOURCE_PASSWORD"] = ManifestSourcePassword;
                    }

                    if (!p.Start())
                    {
                        LogProcessStage("worker-dispatch", "warning", VDiskProcessInterruptedError, "mode=manifest, detail=process start returned false");
                        return VMDiskCoreRunResult.ProcessInterrupted("process start returned false");
                    }

                    LogProcessStage("worker-dispatch", "success", 0, "mode=manifest");
                    var connectTask = pipeServer.WaitForConnectionAsync();

                    while (!connectTask.IsCompleted)
                    {
                        if (p.HasExited)
                        {
                            LogProcessStage("disk-prepare", "warning", p.ExitCode, "detail=process exited before IPC connected");
                            return ResolveVMDiskCoreBusinessResult(p.ExitCode, manifestWorkDir);
                        }

                        Thread.Sleep(50);
                    }

                    // A failed connect is only logged. IsConnected is then false, so no log lines
                    // are read, and the outcome depends on the worker's exit.
                    if (connectTask.IsFaulted)
                    {
                        LogProcessStage("disk-prepare", "warning", connectTask.Exception.GetBaseException().HResult,
                            "detail=" + connectTask.Exception.GetBaseException().Message);
                    }

                    try
                    {
                        if (pipeServer.IsConnected)
                        {
                            using (var reader = new StreamReader(pipeServer, Encoding.UTF8))
                            {
                                string lineRawData;
                                while ((lineRawData = reader.ReadLine()) != null)
                                {
                                    CLog.WriteRawData(lineRawData);
                                }
                            }
                        }

                        if (!p.HasExited)
                            p.WaitForExit(2000);

                        return p.HasExited
                            ? ResolveVMDiskCoreBusinessResult(p.ExitCode, manifestWorkDir)
                            : VMDiskCoreRunResult.ProcessInterrupted("process did not exit after pipe closed");
                    }
                    finally
                    {
                        KillIfRunning(p);
                    }
                }
            });
        }


        /// <summary>
        /// Allocates header plus request bytes and resets every header field. For example, a
        /// 1000-byte UTF-8 request allocates 5096 bytes, and 5096 is stored as the buffer size at
        /// offset 0.
        /// </summary>
        private void InitializeLegacyShareMemory(String strVMName, String strJsonParam)
        {
            _shareMem = new CVMDiskShareMemroy(__strIPCName);
            byte[] dataByte = System.Text.Encoding.UTF8.GetBytes(strJsonParam);
            _shareMem.Allocate(_headLength + dataByte.Length);
            _shareMem.Write(_offsetBuffSize, dataByte.Length + _headLength);
            _shareMem.Write(_offsetProgress, 0);
            // Status starts at 3; the other values this class checks are 4, read as completed, and
            // 5, written by Stopped and read as cancel.
            _shareMem.Write(_offsetStatus, 3);
            _shareMem.Write(_offsetTotalSize, 0);
            _shareMem.Write(_offsetResultCode, 0);
            _shareMem.Write(_offsetVMName, System.Text.Encoding.UTF8.GetBytes(strVMName));
            _shareMem.Write(_offsetDataBuff, dataByte);
        }

        /// <summary>
        /// Same header as legacy mode but with no data area, because the worker reads its request
        /// from the manifest folder.
        /// </summary>
        private void InitializeWorkDirShareMemory()
        {
            _shareMem = new CVMDiskShareMemroy(__strIPCName);
            _shareMem.Allocate(_headLength);
            _shareMem.Write(_offsetBuffSize, _headLength);
            _shareMem.Write(_offsetProgress, 0);
            _shareMem.Write(_offsetStatus, 3);
            _shareMem.Write(_offsetTotalSize, 0);
            _shareMem.Write(_offsetResultCode, 0);
            _shareMem.Write(_offsetVMName, System.Text.Encoding.UTF8.GetBytes(_strVMName ?? ""));
        }

        /// <summary>
        /// Runs attempts until one returns a non-retryable result or the configured limit, 5 by
        /// default, is reached. With limit 5, five interrupted attempts in a row return
        /// VDiskProcessInterruptedError after the fifth, without a sixth launch.
        /// </summary>
        private int RunVMDiskCoreWithRetry(string mode, Func<VMDiskCoreRunResult> runAttempt)
        {
            int retryLimit = UtilConfig.ReadInt(
                "VMDiskCoreCrashRetryLimit",
                DefaultVMDiskCoreCrashRetryLimit,
                1,
                100);

            for (int attempt = 1; attempt <= retryLimit; attempt++)
            {
                VMDiskCoreRunResult result = null;

                try
                {
                    if (attempt > 1)
                    {
                        LogProcessStage("worker-dispatch", "warning", VDiskProcessInterruptedError,
                            "mode=" + mode + ", attempt=" + attempt + ", limit=" + retryLimit);
                    }

                    // Any exception thrown by an attempt, including a missing executable or a pipe
                    // failure, becomes a retryable interruption instead of escaping to the caller.
                    result = runAttempt();
                }
                catch (Exception exception)
                {
                    LogProcessStage("worker-dispatch", "warning", exception.HResult,
                        "mode=" + mode + ", detail=" + exception.Message);
                    result = VMDiskCoreRunResult.ProcessInterrupted("exception:" + exception.Message);
                }

                if (result == null)
                {
                    result = VMDiskCoreRunResult.ProcessInterrupted("attempt returned null");
                }

                if (!result.ShouldRetry)
                {
                    return result.ResultCode;
                }

                // On the last allowed attempt, a retry request becomes the final interrupted code
                // instead of another launch.
                if (attempt >= retryLimit)
                {
                    LogProcessStage("worker-dispatch", "warning", VDiskProcessInterruptedError,
                        "detail=retry limit exceeded, limit=" + retryLimit);
                    return VDiskProcessInterruptedError;
                }

                LogProcessStage("worker-dispatch", "warning", VDiskProcessInterruptedError,
                    "mode=" + mode + ", attempt=" + attempt + ", detail=" + result.RetryReason);
            }

            // Reached only when the configured limit is below 1 and the loop never runs.
            LogProcessStage("worker-dispatch", "warning", VDiskProcessInterruptedError,
                "detail=retry limit exceeded, limit=" + retryLimit);
            return VDiskProcessInterruptedError;
        }

        /// <summary>
        /// Decides an attempt's result after the worker ends, in a fixed order. A cancel in shared
        /// status beats everything, returning 4300 even if the worker crashed; a nonzero exit code
        /// is retried; otherwise the result comes from shared memory, then from the manifest. If
        /// neither holds a result, the attempt is retried.
        /// </summary>
        private VMDiskCoreRunResult ResolveVMDiskCoreBusinessResult(int processExitCode, string manifestWorkDir)
        {
            if (IsSharedStatusCancel())
            {
                LogProcessStage("preflight-cancel", "cancelled", 4300,
                    "detail=shared task status requested cancellation");
                return VMDiskCoreRunResult.BusinessResult(4300);
            }

            if (processExitCode != 0)
            {
                LogProcessStage("worker-complete", "warning", processExitCode,
                    "detail=unexpected process exit code");
                return VMDiskCoreRunResult.ProcessInterrupted("unexpected process exit code:" + processExitCode);
            }

            int businessResult = 0;
            if (TryReadSharedBusinessResult(ref businessResult))
            {
                return VMDiskCoreRunResult.BusinessResult(businessResult);
            }

            if (TryReadManifestBusinessResult(manifestWorkDir, ref businessResult))
            {
                return VMDiskCoreRunResult.BusinessResult(businessResult);
            }

            LogProcessStage("worker-complete", "warning", VDiskProcessInterruptedError,
                "detail=business result is missing");
            return VMDiskCoreRunResult.ProcessInterrupted("business result missing");
        }

        /// <summary>
        /// Status 5 is the value Stopped writes. Read errors count as no cancel, so a broken block
        /// cannot turn a run into a cancel.
        /// </summary>
        private bool IsSharedStatusCancel()
        {
            if (_shareMem == null)
            {
                return false;
            }

            try
            {
                int status = 0;
                _shareMem.Read(_offsetStatus, ref status);
                return status == 5;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A result counts as present when status is 4 or the result code is nonzero. For example,
        /// status 4 with code 0 gives success (0), while status 3 with code 0 gives no result.
        /// </summary>
        private bool TryReadSharedBusinessResult(ref int businessResult)
        {
            if (_shareMem == null)
            {
                return false;
            }

            int status = 0;
            _shareMem.Read(_offsetStatus, ref status);
            _shareMem.Read(_offsetResultCode, ref businessResult);
            return status == 4 || businessResult != 0;
        }

        /// <summary>
        /// Reads backup_manifest.json in the work folder: status "committed" or
        /// "disk_data_committed" means success (0); otherwise a nonzero lastError.code is returned,
        /// cast to int. A missing file, a blank folder or a parse error means no result, and the
        /// error is logged.
        /// </summary>
        private static bool TryReadManifestBusinessResult(string manifestWorkDir, ref int businessResult)
        {
            if (string.IsNullOrWhiteSpace(manifestWorkDir))
            {
                return false;
            }

            try
            {
                string manifestPath = Path.Combine(manifestWorkDir, "backup_manifest.json");
                if (!File.Exists(manifestPath))
                {
                    return false;
                }

                JObject manifest = JObject.Parse(File.ReadAllText(manifestPath, Encoding.UTF8));
                string status = (string)manifest["status"] ?? "";
                if (status == "committed" || status == "disk_data_committed")
                {
                    businessResult = 0;
                    return true;
                }

                long code = (long?)manifest["lastError"]?["code"] ?? 0;
                if (code != 0)
                {
                    businessResult = (int)code;
                    return true;
                }
            }
            catch (Exception exception)
            {
                LogProcessStage("worker-complete", "warning", exception.HResult, "detail=" + exception.Message);
            }

            return false;
        }

        /// <summary>
        /// Quotes one argument using the Windows command-line backslash rules. Backslashes before a
        /// quote are doubled and the quote is escaped, and trailing backslashes are doubled before
        /// the closing quote. For example, C:\dir\ becomes "C:\dir\\", and a"b becomes "a\"b". Null
        /// becomes an empty quoted argument.
        /// </summary>
        private static string QuoteProcessArgument(string value)
        {
            if (value == null)
            {
                return "\"\"";
            }

            var builder = new StringBuilder();
            builder.Append('"');

            int backslashCount = 0;
            foreach (char current in value)
            {
                if (current == '\\')
                {
                    backslashCount++;
                    continue;
                }

                // Doubling the pending backslashes and adding one more makes the worker read them
                // literally, followed by a literal quote: \" becomes \\\".
                if (current == '"')
                {
                    builder.Append('\\', backslashCount * 2 + 1);
                    builder.Append('"');
                    backslashCount = 0;
                    continue;
                }

                // Backslashes not followed by a quote need no escaping and are copied as they are.
                if (backslashCount > 0)
                {
                    builder.Append('\\', backslashCount);
                    backslashCount = 0;
                }

                builder.Append(current);
            }

            // Trailing backslashes are doubled so that the closing quote added next is not read as
            // escaped.
            if (backslashCount > 0)
            {
                builder.Append('\\', backslashCount * 2);
            }

            builder.Append('"');
            return builder.ToString();
        }

        /// <summary>
        /// Returns the backup folder only when strbackupFile names a folder that holds
        /// backup_manifest.json. Whitespace and trailing slashes are trimmed, so " D:\bk\ " is
        /// checked and returned as D:\bk. Any other case, including JSON that does not parse,
        /// returns "" and selects legacy mode.
        /// </summary>
        private static string TryGetManifestWorkDir(string strJsonParam)
        {
            try
            {
                JObject json = JObject.Parse(strJsonParam);
                string backupFile = (string)json["strbackupFile"] ?? "";
                if (string.IsNullOrWhiteSpace(backupFile))
                {
                    return "";
                }

                backupFile = backupFile.Trim().TrimEnd('\\', '/');
                string manifestPath = Path.Combine(backupFile, "backup_manifest.json");
                return File.Exists(manifestPath) ? backupFile : "";
            }
            catch (Exception exception)
            {
                LogProcessStage("request-check", "warning", exception.HResult, "detail=" + exception.Message);
                return "";
            }
        }

        /// <summary>
        /// VMDiskCoreExePath, if set, is used without checking that it exists. Otherwise the first
        /// existing file wins among the application folder, the workspace output\x64\Release folder
        /// and a fixed Program Files (x86) install folder. If none exists, the error names the
        /// first candidate.
        /// </summary>
        private string ResolveVMDiskCorePath()
        {
            if (!String.IsNullOrWhiteSpace(VMDiskCoreExePath))
            {
                return VMDiskCoreExePath;
            }

            var baseDirectory = AppContext.BaseDirectory;
            var candidatePaths = new[]
            {
                Path.Combine(baseDirectory, "VMDiskCore.exe"),
                Path.Combine(FindWorkspaceDirectory(baseDirectory), "output", "x64", "Release", "VMDiskCore.exe"),
                Path.Combine(@"C:\Program Files (x86)\AOMEI Cyber Backup\x64", "VMDiskCore.exe")
            };

            foreach (var candidatePath in candidatePaths)
            {
                if (!String.IsNullOrWhiteSpace(candidatePath) && File.Exists(candidatePath))
                    return candidatePath;
            }

            throw new FileNotFoundException("VMDiskCore.exe not found.", candidatePaths[0]);
        }

        /// <summary>
        /// Walks upward from the base directory, checking it and at most seven parents for
        /// output\x64\Release. If that folder is not found, the directory three levels above the
        /// base is returned without checking that it exists.
        /// </summary>
        private static string FindWorkspaceDirectory(string baseDirectory)
        {
            var current = Path.GetFullPath(baseDirectory);

            for (var depth = 0; depth < 8; depth++)
            {
                var outputRelease = Path.Combine(current, "output", "x64", "Release");
                if (Directory.Exists(outputRelease))
                    return current;

                var parent = Directory.GetParent(current);
                if (parent == null)
                    break;

                current = parent.FullName;
            }

            return Path.GetFullPath(Path.Combine(baseDirectory, @"..\..\..")); 
        }
        /// <summary>
        /// Requests cancel by writing 5 to the shared status. A run that is resolved after this
        /// returns 4300 through IsSharedStatusCancel. Before any run has created shared memory,
        /// this does nothing.
        /// </summary>
        public int Stopped()
        {
            if (_shareMem == null)
                return 0;
            _shareMem.Write(_offsetStatus, 5);
            return 0;
        }
        /// <summary>
        /// Only status 4 counts as success; the starting status 3, the cancel status 5 and any
        /// other value all report failure.
        /// </summary>
        public bool IsFail()
        {
            int nStatus = 0;
            _shareMem.Read(_offsetStatus, ref nStatus);
            return nStatus == 4 ? false : true;
        }
        /// <summary>
        /// The 8-byte total size at offset 12 is read only when the shared status shows success;
        /// otherwise, or with no shared memory, 0 is returned.
        /// </summary>
        public ulong GetTotalSize()
        {
            ulong nTotalSize = 0;
            if(_shareMem != null)
            {
                if(!IsFail())
                    _shareMem.Read(_offsetTotalSize, ref nTotalSize);
            }
            return nTotalSize;
        }
    }
}
