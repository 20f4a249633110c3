/*
 * Runs the disk-backup stage of a VM backup: the coordinator creates a backup root folder, writes
 * a draft manifest there, launches the external VMDiskCore process against that folder, and then
 * reloads the manifest to decide the outcome. The launcher reduces each process run to one
 * integer, and it prefers the result recorded in backup_manifest.json over the process exit code.
 * The resume-error policy maps a paused, retry-scheduled manifest to a resume error code. The
 * manifest on disk is the state the steps share: it must be saved before the launch and is read
 * again after it, and its status and lastError fields drive the result.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VMM65
{
    /// <summary>
    /// Launches VMDiskCore with the backup root as its work directory and reduces the run to one
    /// code. When the process exits with 0 and the manifest gives a result, that result is
    /// returned; otherwise the code is 4336.
    /// </summary>
    internal sealed class VMDiskCoreWorkDirLauncher
    {
        /// <summary>
        /// Returned for every failure the launcher detects itself: Start returning false, a nonzero
        /// exit code, an exception, or a clean exit whose manifest gives no result.
        /// </summary>
        private const int VDiskProcessInterruptedError = 4336;

        /// <summary>
        /// Blocks until the process exits. The optional password goes into the child's environment
        /// rather than onto the command line, and only when it is non-empty.
        /// </summary>
        public int Run(string backupRoot, VmBackupCoordinatorV3Options options, string sourcePassword = null)
        {
            // An explicit path from options wins; otherwise the exe is expected in this
            // application's base directory.
            string exePath = ResolveExePath(options);
            // This check sits outside the try below, so a missing exe reaches the caller as an
            // exception rather than the 4336 code; the coordinator's catch turns it into a 4225
            // failure.
            if (!File.Exists(exePath))
            {
                throw new FileNotFoundException("VMDiskCore.exe not found", exePath);
            }

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            // Both streams are redirected and read asynchronously below, so a child that writes a
            // lot cannot stall on a full pipe while this thread waits for it to exit.
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.StandardOutputEncoding = Encoding.UTF8;
            startInfo.StandardErrorEncoding = Encoding.UTF8;
            // The exe's own folder is the working directory, so relative paths the child opens
            // resolve there and not against this process's current directory.
            startInfo.WorkingDirectory = Path.GetDirectoryName(exePath);
            startInfo.FileName = exePath;
            // Each run gets a fresh trace id in format "N", which is 32 hex digits with no
            // hyphens. Both values pass through QuoteProcessArgument, so spaces or quotes in the
            // backup root survive argument splitting.
            startInfo.Arguments = "--work-dir " + QuoteProcessArgument(backupRoot)
                                + " --trace-id " + QuoteProcessArgument(Guid.NewGuid().ToString("N"));
            if (!string.IsNullOrEmpty(sourcePassword))
            {
                startInfo.EnvironmentVariables["VMDISKCORE_SOURCE_PASSWORD"] = sourcePassword;
            }

            try
            {
                using (Process process = new Process())
                {
                    process.StartInfo = startInfo;
                    process.OutputDataReceived += new DataReceivedEventHandler(
                        delegate(object sender, DataReceivedEventArgs e)
                        {
                            if (!string.IsNullOrWhiteSpace(e.Data))
                            {
                                CLog.WriteLine("[VMDiskCore] " + e.Data);
                            }
                        });
                    process.ErrorDataReceived += new DataReceivedEventHandler(
                        delegate(object sender, DataReceivedEventArgs e)
                        {
                            if (!string.IsNullOrWhiteSpace(e.Data))
                            {
                                CLog.WriteLine("[VMDiskCore:err] " + e.Data);
                            }
                        });

                    if (!process.Start())
                    {
                        CLog.WriteLine("[VMDiskCore] process start returned false.");
                        return VDiskProcessInterruptedError;
                    }
                    // Reading can only begin after Start. The handlers above log each non-blank
                    // line with a stdout or stderr prefix.
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    process.WaitForExit();

                    // A nonzero exit is treated as an interruption without consulting the
                    // manifest, even when the child recorded an error code there.
                    if (process.ExitCode != 0)
                    {
                        CLog.WriteLine("[VMDiskCore] process exit code is unexpected:" + process.ExitCode);
                        return VDiskProcessInterruptedError;
                    }

                    // After exit code 0 the manifest decides: 0 for a committed status, the
                    // lastError code otherwise, or -1 when neither can be read. For example,
                    // lastError.code -5 comes back negative and ends as 4336 below.
                    int businessResult = ReadBusinessResultFromManifest(backupRoot);
                    if (businessResult >= 0)
                    {
                        return businessResult;
                    }

                    CLog.WriteLine("[VMDiskCore] process exited normally but business result is missing.");
                    return VDiskProcessInterruptedError;
                }
            }
            catch (Exception exception)
            {
                // Exceptions from starting or waiting on the process collapse into the same
                // interruption code; only the message is logged.
                CLog.WriteLine("[VMDiskCore] process interrupted by exception:" + exception.Message);
                return VDiskProcessInterruptedError;
            }
        }

        /// <summary>
        /// Null options or a blank configured path fall back to the default location.
        /// </summary>
        private static string ResolveExePath(VmBackupCoordinatorV3Options options)
        {
            if (options != null && !string.IsNullOrWhiteSpace(options.VMDiskCoreExePath))
            {
                return options.VMDiskCoreExePath;
            }

            return Path.Combine(AppContext.BaseDirectory, "VMDiskCore.exe");
        }

        /// <summary>
        /// Quotes one argument so the Windows command-line splitting rules (those
        /// CommandLineToArgvW follows) give back the same string. Backslashes are counted rather
        /// than written until the next character shows whether they precede a quote. Example: a\"b
        /// becomes "a\\\"b", where the single backslash is doubled and one more escapes the quote;
        /// C:\dir\ becomes "C:\dir\\", so the trailing backslash cannot escape the closing quote.
        /// </summary>
        private static string QuoteProcessArgument(string value)
        {
            if (value == null)
            {
                // Null becomes an empty quoted argument, so the argument position is kept.
                return "\"\"";
            }

            StringBuilder builder = new StringBuilder();
            builder.Append('"');
            int backslashCount = 0;
            foreach (char ch in value)
            {
                if (ch == '\\')
                {
                    backslashCount++;
                    continue;
                }
                // Backslashes before a literal quote are doubled, and one more is added to escape
                // the quote itself.
                if (ch == '"')
                {
                    builder.Append('\\', backslashCount * 2 + 1);
                    builder.Append('"');
                    backslashCount = 0;
                    continue;
                }
                // Backslashes before any other character are literal and are written unchanged.
                if (backslashCount > 0)
                {
                    builder.Append('\\', backslashCount);
                    backslashCount = 0;
                }
                builder.Append(ch);
            }
            // Trailing backslashes sit right before the closing quote, so they are doubled to keep
            // that quote from being escaped.
            if (backslashCount > 0)
            {
                builder.Append('\\', backslashCount * 2);
            }
            builder.Append('"');
            return builder.ToString();
        }

        /// <summary>
        /// Returns 0 for status committed or disk_data_committed, or a nonzero lastError.code cast
        /// to int. It returns -1 for a missing file, unreadable JSON, or a manifest with neither
        /// field, and Run turns -1 into 4336.
        /// </summary>
        private static int ReadBusinessResultFromManifest(string backupRoot)
        {
            try
            {
                string manifestPath = Path.Combine(backupRoot, "backup_manifest.json");
                if (!File.Exists(manifestPath))
                {
                    return -1;
                }

                JObject root = JObject.Parse(File.ReadAllText(manifestPath, Encoding.UTF8));
                string status = (string)root["status"] ?? "";
                if (status == "committed" || status == "disk_data_committed")
                {
                    return 0;
                }

                // A missing lastError, a missing code or a null code all count as 0, so such a
                // manifest falls through to -1.
                long lastErrorCode = (long?)root["lastError"]?["code"] ?? 0L;
                if (lastErrorCode != 0)
                {
                    return (int)lastErrorCode;
                }
            }
            catch (Exception exception)
            {
                // Parse or IO failures are logged and end in -1.
                CLog.WriteLine("[VMDiskCore] read manifest business result failed:" + exception.Message);
            }

            return -1;
        }
    }
    /// <summary>
    /// Reads fields by name through Type.GetField(string), which finds only public fields. It
    /// returns "" or 0 instead of throwing when the target is null, the name blank, the field
    /// absent or its value null.
    /// </summary>
    internal static class ReflectionValue
    {
        public static string GetStringField(object target, string fieldName)
        {
            if (target == null || string.IsNullOrWhiteSpace(fieldName))
            {
                return "";
            }

            FieldInfo fieldInfo = target.GetType().GetField(fieldName);
            object value = fieldInfo == null ? null : fieldInfo.GetValue(target);
            return value == null ? "" : value.ToString();
        }

        public static int GetIntField(object target, string fieldName)
        {
            if (target == null || string.IsNullOrWhiteSpace(fieldName))
            {
                return 0;
            }

            FieldInfo fieldInfo = target.GetType().GetField(fieldName);
            object value = fieldInfo == null ? null : fieldInfo.GetValue(target);
            if (value == null)
            {
                return 0;
            }

            try
            {
                // Convert.ToInt32 handles numeric types and numeric strings; a value that cannot
                // convert or does not fit in an int yields 0 from the catch.
                return Convert.ToInt32(value);
            }
            catch
            {
                return 0;
            }
        }
    }

    /// <summary>
    /// Under a cancellation request, the transfer error becomes 4300 and both resume scheduling and
    /// protection of an existing resume point are turned off. Without a request, the transfer error
    /// passes through unchanged.
    /// </summary>
    internal static class VmBackupCancellationPolicyV3
    {
        internal const int TaskCanceledError = 4300;

        internal static int ResolveTransferError(
            bool cancellationRequested,
            int transferError)
        {
            return cancellationRequested ? TaskCanceledError : transferError;
        }

        internal static bool CanScheduleResume(bool cancellationRequested)
        {
            return !cancellationRequested;
        }

        internal static bool ShouldProtectExistingResumePoint(bool cancellationRequested)
        {
            return !cancellationRequested;
        }
    }

    internal static class VmBackupResumeErrorPolicyV3
    {
        private const int VDiskBackupDataError    = 4309;
        private const int VDiskNetworkError       = 4315;
        private const int VDiskProcessInterruptedError = 4336;

        /// <summary>
        /// Returns 0 when no mapping applies. The checkpoint-validation case is tested first and
        /// needs no scheduled resume. Every other case needs status paused_retry_scheduled with
        /// oneShotResume.enabled true. Network signals are tested before transfer signals, so a
        /// manifest matching both yields 4272. Example: a scheduled manifest with code 4309,
        /// vixCode 0 and win32Error 64 fails the network test, then matches the
        /// 4309-with-listed-win32 clause and gives 4259.
        /// </summary>
        public static int MapPausedResumeError(JObject manifest, int fallbackErrorCode)
        {
            if (manifest == null)
            {
                return 0;
            }

            // Absent, null or non-convertible fields read as 0, and 0 matches none of the codes
            // tested below.
            long code = GetInt64(manifest["lastError"]?["code"]);
            long vixCode = GetInt64(manifest["lastError"]?["vixCode"]);
            long win32Error = GetInt64(manifest["lastError"]?["win32Error"]);
            string message = manifest["lastError"]?["message"]?.ToString() ?? "";

            // Needs the process result and the manifest code both to be 4309, plus the
            // checkpoint-validation marker text in the message.
            if (fallbackErrorCode == VDiskBackupDataError
                && code == VDiskBackupDataError
                && IsCheckpointValidationFailure(message))
            {
                return 4289;
            }

            if (!IsPausedResumeScheduled(manifest))
            {
                return 0;
            }

            if (IsNetworkVix(vixCode)
                || code == VDiskNetworkError
                || fallbackErrorCode == VDiskNetworkError)
            {
                return 4272;
            }

            // && binds tighter than ||, so the last clause means a fallback of 4309 together with
            // a listed vix or win32 code, the same shape as the clause for the manifest code.
            if (IsTransferWin32(win32Error)
                || code == VDiskProcessInterruptedError
                || fallbackErrorCode == VDiskProcessInterruptedError
                || (code == VDiskBackupDataError
                    && (IsNetworkVix(vixCode) || IsTransferWin32(win32Error)))
                || fallbackErrorCode == VDiskBackupDataError
                    && (IsNetworkVix(vixCode) || IsTransferWin32(win32Error)))
            {
                return 4259;
            }

            return 0;
        }

        /// <summary>
        /// Both conditions must hold; a missing or null enabled value counts as not scheduled.
        /// </summary>
        public static bool IsPausedResumeScheduled(JObject manifest)
        {
            if (manifest == null)
            {
                return false;
            }

            string status = (string)manifest["status"] ?? "";
            return status == "paused_retry_scheduled"
                && (bool?)manifest["oneShotResume"]?["enabled"] == true;
        }

        /// <summary>
        /// Falls back to a fixed message when the manifest is null or lastError.message is missing
        /// or blank.
        /// </summary>
        public static string LastErrorMessage(JObject manifest)
        {
            string message = manifest?["lastError"]?["message"]?.ToString();
            return string.IsNullOrWhiteSpace(message)
                ? "VMDiskCore paused backup and requested one-shot resume."
                : message;
        }

        /// <summary>
        /// Exact membership test against a fixed list of vix codes; any value not listed, including
        /// 0, gives false.
        /// </summary>
        private static bool IsNetworkVix(long vixCode)
        {
            switch (vixCode)
            {
                case 26L:
                case 34L:
                case 36L:
                case 14007L:
                case 14008L:
                case 14009L:
                case 14010L:
                case 14011L:
                case 14014L:
                case 14015L:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The same kind of fixed membership test, for win32 error values.
        /// </summary>
        private static bool IsTransferWin32(long win32Error)
        {
            switch (win32Error)
            {
                case 21L:
                case 64L:
                case 121L:
                case 1117L:
                case 1231L:
                case 1236L:
                    return true;
            }
            return false;
        }

        private static bool IsCheckpointValidationFailure(string message)
        {
            // Case-insensitive substring search, so the marker text can appear anywhere in the
            // message.
            return !string.IsNullOrWhiteSpace(message)
                && message.IndexOf("checkpoint validation failed:", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Value&lt;long&gt; converts the token to long; a token that fails conversion gives 0
        /// instead of an exception.
        /// </summary>
        private static long GetInt64(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return 0;
            }
            try
            {
                return token.Value<long>();
            }
            catch
            {
                return 0;
            }
        }
    }

    /// <summary>
    /// Runs one VM backup task end to end and reports a single result; failures inside the try come
    /// back as Fail results rather than exceptions.
    /// </summary>
    public sealed class VmBackupCoordinatorV3
    {
        public const int RetryableResumeError = 49001;

        private readonly BackupRootManagerV3 _backupRootManager = new BackupRootManagerV3();
        private readonly BackupManifestStoreV3 _manifestStore = new BackupManifestStoreV3();
        private readonly VMDiskCoreWorkDirLauncher _launcher = new VMDiskCoreWorkDirLauncher();
        private readonly VmConfigFileCollectorV3 _vmFileCollector = new VmConfigFileCollectorV3();

        public VmBackupCoordinatorV3Result Execute(
            int taskId,
            VmBackupCoordinatorV3Request request,
            CVirtualMachine vm,
            VmBackupCoordinatorV3Options options)
        {
            // Defaulting the options keeps later reads non-null. A request-level exe path then
            // overrides the option, which writes into the options object the caller passed.
            options = options ?? new VmBackupCoordinatorV3Options();
            if (request == null)
            {
                return VmBackupCoordinatorV3Result.Fail(
                    4225,
                    "backup request is null",
                    "",
                    false);
            }

            if (!string.IsNullOrWhiteSpace(request.VMDiskCoreExePath))
            {
                options.VMDiskCoreExePath = request.VMDiskCoreExePath;
            }

            // Declared outside the try so the catch can report the root; it stays empty if root
            // creation fails.
            string backupRoot = "";
            try
            {
                CLog.WriteLine(string.Format(
                    "[BackupCoordinatorV3] begin task:{0}, vm:{1}, uuid:{2}",
                    taskId,
                    vm.m_strName,
                    request.VmUuid));

                backupRoot = _backupRootManager.CreateBackupRoot(
                    request.StoragePath,
                    request.BackupFolder,
                    request.BackupTime,
                    vm.m_strName);

                // The order matters: the root must exist before files are collected, and the draft
                // manifest must be saved before the launcher runs, because VMDiskCore works from
                // that folder and its manifest.
                JArray vmFiles = _vmFileCollector.CollectOrMarkPending(backupRoot);
                JObject draft = _manifestStore.CreateDraftManifest(
                    taskId,
                    request,
                    vm,
                    backupRoot,
                    vmFiles,
                    options);
                _manifestStore.Save(backupRoot, draft);

                CLog.WriteLine("[BackupCoordinatorV3] manifest created:" + _manifestStore.ManifestPath(backupRoot));

                // No source password is passed here, so the child's password environment variable
                // is not set on this path.
                int processExitCode = _launcher.Run(backupRoot, options);
                CLog.WriteLine(string.Format(
                    "[BackupCoordinatorV3] VMDiskCore exit:{0}, backupRoot:{1}",
                    processExitCode,
                    backupRoot));

                // VMDiskCore 是磁盘备份数据阶段的 authoritative executor，成功失败以 manifest 为准。
                JObject latest = _manifestStore.Load(backupRoot);

                // Success needs both a zero code from the launcher and a completed transfer in the
                // reloaded manifest; if either is missing, control falls through to the paused or
                // failure branches.
                if (processExitCode == 0 && _manifestStore.IsTransferCompleted(latest))
                {
                    _manifestStore.MarkCommitted(backupRoot);
                    // The manifest is read again after MarkCommitted instead of reusing latest, so
                    // the total comes from the file as it stands after committing.
                    long total = _manifestStore.GetTotalBytes(_manifestStore.Load(backupRoot));
                    CLog.WriteLine("[BackupCoordinatorV3] committed backupRoot:" + backupRoot);
                    return VmBackupCoordinatorV3Result.Ok(backupRoot, total);
                }

                if (_manifestStore.IsRetryablePaused(latest))
                {
                    // The launcher's code serves as the fallback error: 4336 after an
                    // interruption, or the manifest's own lastError code after a clean exit.
                    int mappedPausedError = VmBackupResumeErrorPolicyV3.MapPausedResumeError(latest, processExitCode);
                    // A retryable pause whose error cannot be mapped still fails with 4225, and
                    // the last Fail argument is true only when a mapped resume code was found.
                    if (mappedPausedError == 0)
                    {
                        mappedPausedError = 4225;
                    }
                    return VmBackupCoordinatorV3Result.Fail(
                        mappedPausedError,
                        VmBackupResumeErrorPolicyV3.LastErrorMessage(latest),
                        backupRoot,
                        mappedPausedError != 4225);
                }

                // The child's own error message is preferred; the launcher code is used only when
                // the manifest has no message.
                string error = latest["lastError"]?["message"]?.ToString();
                if (string.IsNullOrWhiteSpace(error))
                {
                    error = "VMDiskCore failed, exitCode:" + processExitCode;
                }

                return VmBackupCoordinatorV3Result.Fail(
                    4225,
                    error,
                    backupRoot,
                    false);
            }
            catch (Exception exception)
            {
                // An exception from any step, including the missing-exe exception from the
                // launcher, ends here as a 4225 failure carrying whatever backupRoot had been
                // reached.
                CLog.WriteLine("[BackupCoordinatorV3] failed:" + exception.Message);
                return VmBackupCoordinatorV3Result.Fail(
                    4225,
                    exception.Message,
                    backupRoot,
                    false);
            }
        }
    }
}
