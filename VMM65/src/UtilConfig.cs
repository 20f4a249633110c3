/*
 * Provides integer settings read from the Util section of an INI file, and a vSphere task waiter
 * with its option and result types. ReadInt and ReadInt64 read raw text through the Win32
 * GetPrivateProfileString call and fall back to the caller's default on any missing, unparsable or
 * out-of-range value. VsphereTaskWaiter takes a Task reference and a VsphereTaskWaitOptions
 * preset. It opens a property collector and filter through IVsphereTaskWaitOperations, then polls
 * and rereads the task state until it succeeds, fails, times out or a stop is requested, and
 * finally destroys whatever it created. Outcomes come back as a VsphereTaskWaitResult; only
 * invalid options throw.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using VMHelper.Backup;
using VMHelper.Logging;

namespace VMM65
{
    public static class UtilConfig
    {
        public const string ConfigPath = "C:\\ProgramData\\DORTAVIK Cyber Backup\\config\\config.ini";
        public const string UtilSection = "Util";

        /// <summary>
        /// Reads one key of one section from an INI file into the given buffer. The Unicode entry
        /// point is bound, so names and values are passed as UTF-16.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(string appName, string keyName, string defaultValue,
            StringBuilder returnedString, int size, string fileName);

        /// <summary>
        /// Returns defaultValue silently when the key is missing or not an integer, and logs a line
        /// first when the value parses but falls outside the inclusive minValue to maxValue range.
        /// Example: with default 30 and range 1-600, a stored 900 logs the ignore message and
        /// yields 30, a stored abc yields 30 without logging, and 45 yields 45.
        /// </summary>
        public static int ReadInt(string keyName, int defaultValue, int minValue, int maxValue)
        {
            // An empty default makes a missing key come back as empty text. TryParse rejects empty
            // text, so the caller's default applies.
            string value = ReadString(keyName, "");
            int result;
            if (!int.TryParse(value, out result))
            {
                return defaultValue;
            }

            if (result < minValue || result > maxValue)
            {
                CLog.WriteLine(string.Format(
                    "[UtilConfig] ignore invalid {0}:{1}, expected {2}-{3}",
                    keyName, result, minValue, maxValue));
                return defaultValue;
            }

            return result;
        }

        /// <summary>
        /// Follows the same rules as ReadInt over long values, for settings whose range can exceed
        /// Int32.
        /// </summary>
        public static long ReadInt64(string keyName, long defaultValue, long minValue, long maxValue)
        {
            string value = ReadString(keyName, "");
            long result;
            if (!long.TryParse(value, out result))
            {
                return defaultValue;
            }

            if (result < minValue || result > maxValue)
            {
                CLog.WriteLine(string.Format(
                    "[UtilConfig] ignore invalid {0}:{1}, expected {2}-{3}",
                    keyName, result, minValue, maxValue));
                return defaultValue;
            }

            return result;
        }

        /// <summary>
        /// Reads through a 256-character buffer, so longer values come back cut short. The result
        /// is trimmed so surrounding spaces do not break number parsing. Any exception from the
        /// native call is logged and turned into defaultValue.
        /// </summary>
        private static string ReadString(string keyName, string defaultValue)
        {
            try
            {
                StringBuilder sb = new StringBuilder(256);
                GetPrivateProfileString(UtilSection, keyName, defaultValue, sb, sb.Capacity, ConfigPath);
                return sb.ToString().Trim();
            }
            catch (Exception ex)
            {
                CLog.WriteLine("[UtilConfig] read " + keyName + " failed:" + ex.Message);
                return defaultValue;
            }
        }
    }

    /// <summary>
    /// Describes how a task wait runs. MaxWaitSeconds caps each single poll and TotalWaitSeconds is
    /// the overall deadline. IgnoreStop makes the wait run to a terminal state or timeout even when
    /// a stop is requested. LogStep and WaitedOperation only label heartbeat log lines. Instances
    /// come only from the static presets below.
    /// </summary>
    internal sealed class VsphereTaskWaitOptions
    {
        internal bool IgnoreStop { get; private set; }

        internal int MaxWaitSeconds { get; private set; }

        internal int TotalWaitSeconds { get; private set; }

        /// <summary>
        /// When false, the first poll with no update ends the wait with a no-update failure. Every
        /// preset here sets it true, so silent polls only write a heartbeat.
        /// </summary>
        internal bool ContinueAfterNoUpdate { get; private set; }

        internal string LogStep { get; private set; }

        internal string WaitedOperation { get; private set; }

        /// <summary>
        /// Validates its inputs, then fixes the per-poll cap at 30 seconds and sets
        /// ContinueAfterNoUpdate to true. Blank labels or a non-positive total throw, so misuse
        /// fails when options are built rather than during a wait.
        /// </summary>
        internal static VsphereTaskWaitOptions ForSdkTask(
            string logStep,
            string waitedOperation,
            int totalWaitSeconds,
            bool ignoreStop = false)
        {
            if (string.IsNullOrWhiteSpace(logStep))
            {
                throw new ArgumentException("Log Step is required.", "logStep");
            }

            if (string.IsNullOrWhiteSpace(waitedOperation))
            {
                throw new ArgumentException(
                    "Waited SDK operation is required.",
                    "waitedOperation");
            }

            if (totalWaitSeconds <= 0)
            {
                throw new ArgumentOutOfRangeException("totalWaitSeconds");
            }

            return new VsphereTaskWaitOptions
            {
                IgnoreStop = ignoreStop,
                MaxWaitSeconds = 30,
                TotalWaitSeconds = totalWaitSeconds,
                ContinueAfterNoUpdate = true,
                LogStep = logStep,
                WaitedOperation = waitedOperation
            };
        }

        /// <summary>
        /// Snapshot removal gets the longest deadline, 10800 seconds, and ignores stop requests, as
        /// restore cleanup does. The create, upgrade and reconfigure waits use 1200 seconds and
        /// honour stop.
        /// </summary>
        internal static VsphereTaskWaitOptions ForSnapshotRemoval()
        {
            return ForSdkTask(
                "snapshot-cleanup",
                "VimPortType.RemoveSnapshot_Task",
                10800,
                true);
        }

        internal static VsphereTaskWaitOptions ForRestoreCleanup()
        {
            return ForSdkTask(
                "resource-cleanup",
                "VimPortType.Destroy_Task",
                1200,
                true);
        }

        internal static VsphereTaskWaitOptions ForCreateVm()
        {
            return ForSdkTask(
                "vm-create-or-register",
                "VimPortType.CreateVM_Task",
                1200);
        }

        internal static VsphereTaskWaitOptions ForUpgradeVm()
        {
            return ForSdkTask(
                "hardware-version-decision",
                "VimPortType.UpgradeVM_Task",
                1200);
        }

        internal static VsphereTaskWaitOptions ForReconfigureVm()
        {
            return ForSdkTask(
                "device-reconcile",
                "VimPortType.ReconfigVM_Task",
                1200);
        }

        /// <summary>
        /// Builds the instance directly, without ForSdkTask's validation. Its fixed values already
        /// satisfy those checks.
        /// </summary>
        internal static VsphereTaskWaitOptions ForDefaultTask()
        {
            return new VsphereTaskWaitOptions
            {
                IgnoreStop = false,
                MaxWaitSeconds = 30,
                TotalWaitSeconds = 1200,
                ContinueAfterNoUpdate = true,
                LogStep = "task-wait",
                WaitedOperation = "ServiceUtil.WaitForTask"
            };
        }
    }

    /// <summary>
    /// Holds the outcome of one wait. Success is true only from Succeeded. State holds a
    /// TaskInfoState name for success and error, or one of the waiter's own labels such as
    /// invalid-task, stopped, timeout, no-update or observation-error. Each factory gives
    /// FaultMessageKeys a list, possibly empty, and HResult stays 0 except in ObservationFailed.
    /// </summary>
    internal sealed class VsphereTaskWaitResult
    {
        private VsphereTaskWaitResult()
        { }

        internal bool Success { get; private set; }
        internal string State { get; private set; }
        internal string ErrorMessage { get; private set; }
        internal int HResult { get; private set; }
        internal string ExceptionType { get; private set; }
        internal string RootExceptionType { get; private set; }
        internal string RootErrorMessage { get; private set; }
        internal string FaultType { get; private set; }
        internal global::Vim25Api.MethodFault Fault { get; private set; }
        internal System.Collections.Generic.IReadOnlyList<string> FaultMessageKeys { get; private set; }

        internal static VsphereTaskWaitResult Succeeded()
        {
            VsphereTaskWaitResult result = new VsphereTaskWaitResult();
            result.Success = true;
            result.State = global::Vim25Api.TaskInfoState.success.ToString();
            result.ErrorMessage = string.Empty;
            result.ExceptionType = string.Empty;
            result.RootExceptionType = string.Empty;
            result.RootErrorMessage = string.Empty;
            result.FaultType = string.Empty;
            result.FaultMessageKeys = new string[0];
            return result;
        }

        internal static VsphereTaskWaitResult Failed(string state, string message)
        {
            VsphereTaskWaitResult result = new VsphereTaskWaitResult();
            result.Success = false;
            result.State = state ?? string.Empty;
            result.ErrorMessage = message ?? string.Empty;
            result.ExceptionType = string.Empty;
            result.RootExceptionType = string.Empty;
            result.RootErrorMessage = string.Empty;
            result.FaultType = string.Empty;
            result.FaultMessageKeys = new string[0];
            return result;
        }

        /// <summary>
        /// Walks InnerException down to the innermost exception so both the outer and the root type
        /// and message are kept. With no inner exception, the root is the exception itself. A null
        /// exception yields a generic message, HResult 0 and empty type names.
        /// </summary>
        internal static VsphereTaskWaitResult ObservationFailed(Exception exception)
        {
            Exception root = exception;
            while (root != null && root.InnerException != null)
            {
                root = root.InnerException;
            }

            VsphereTaskWaitResult result = new VsphereTaskWaitResult();
            result.Success = false;
            result.State = "observation-error";
            result.ErrorMessage = Sanitize(
                exception == null
                    ? "Unknown task observation error."
                    : exception.Message);
            result.HResult = exception == null ? 0 : exception.HResult;
            result.ExceptionType = exception == null
                ? string.Empty
                : exception.GetType().FullName;
            result.RootExceptionType = root == null ? string.Empty : root.GetType().FullName;
            result.RootErrorMessage = Sanitize(root == null ? string.Empty : root.Message);
            result.FaultType = string.Empty;
            result.FaultMessageKeys = new string[0];
            return result;
        }

        /// <summary>
        /// Maps a vSphere error state. A missing fault or a blank localized message gets a fixed
        /// message. FaultType, Fault and the message keys come from the inner MethodFault and are
        /// empty or null when it is absent.
        /// </summary>
        internal static VsphereTaskWaitResult TaskFailed(global::Vim25Api.LocalizedMethodFault fault)
        {
            return new VsphereTaskWaitResult
            {
                Success = false,
                State = global::Vim25Api.TaskInfoState.error.ToString(),
                ErrorMessage = fault == null || string.IsNullOrWhiteSpace(fault.localizedMessage)
                    ? "vSphere task failed without a localized fault."
                    : Sanitize(fault.localizedMessage),
                FaultType = fault == null || fault.fault == null
                    ? string.Empty
                    : fault.fault.GetType().FullName,
                Fault = fault == null ? null : fault.fault,
                FaultMessageKeys = CollectFaultMessageKeys(fault == null ? null : fault.fault),
                ExceptionType = string.Empty,
                RootExceptionType = string.Empty,
                RootErrorMessage = string.Empty
            };
        }

        /// <summary>
        /// Follows faultCause links from the top fault downward and gathers every non-blank key
        /// from each level's faultMessage list, in that order. Example: a fault with keys a and b
        /// whose cause carries key c yields a, b, c. A level with no faultMessage adds nothing, but
        /// its cause is still visited because continue still runs the loop's step.
        /// </summary>
        private static System.Collections.Generic.IReadOnlyList<string> CollectFaultMessageKeys(
            global::Vim25Api.MethodFault fault)
        {
            System.Collections.Generic.List<string> keys =
                new System.Collections.Generic.List<string>();
            for (global::Vim25Api.MethodFault current = fault;
                current != null;
                current = current.faultCause == null ? null : current.faultCause.fault)
            {
                if (current.faultMessage == null)
                {
                    continue;
                }

                foreach (global::Vim25Api.LocalizableMessage message in current.faultMessage)
                {
                    if (message != null && !string.IsNullOrWhiteSpace(message.key))
                    {
                        keys.Add(message.key);
                    }
                }
            }

            return keys;
        }

        /// <summary>
        /// Joins non-blank fields as name=value pairs separated by semicolons, in a fixed order.
        /// The HResult is added only when nonzero, written as eight unsigned hex digits. Example:
        /// HResult -1 gives hresult=0xFFFFFFFF.
        /// </summary>
        internal string ToDiagnosticText()
        {
            System.Collections.Generic.List<string> parts =
                new System.Collections.Generic.List<string>();
            AddPart(parts, "state", State);
            AddPart(parts, "faultType", FaultType);
            AddPart(parts, "message", ErrorMessage);
            AddPart(parts, "exceptionType", ExceptionType);
            if (HResult != 0)
            {
                parts.Add("hresult=0x" + ((uint)HResult).ToString("X8"));
            }

            AddPart(parts, "rootExceptionType", RootExceptionType);
            AddPart(parts, "rootMessage", RootErrorMessage);
            return string.Join("; ", parts.ToArray());
        }

        private static void AddPart(
            System.Collections.Generic.IList<string> parts,
            string name,
            string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                parts.Add(name + "=" + Sanitize(value));
            }
        }

        /// <summary>
        /// Replaces carriage returns and line feeds with spaces so a value stays on one log line,
        /// then keeps at most the first 1024 characters.
        /// </summary>
        private static string Sanitize(string value)
        {
            string text = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
            return text.Length <= 1024 ? text : text.Substring(0, 1024);
        }
    }

    /// <summary>
    /// Waits on one vSphere task through the injected operations. The two-argument constructor
    /// starts a Stopwatch when the waiter is built, so elapsed time and the TotalWaitSeconds
    /// deadline are measured from construction, not from each Wait call. The other constructor
    /// accepts any millisecond clock. writeLog may be null, and logging is then skipped.
    /// </summary>
    internal sealed class VsphereTaskWaiter
    {
        private readonly IVsphereTaskWaitOperations _operations;
        private readonly Action<string> _writeLog;
        private readonly Func<long> _elapsedMilliseconds;

        internal VsphereTaskWaiter(
            IVsphereTaskWaitOperations operations,
            Action<string> writeLog)
            : this(
                operations,
                writeLog,
                StartElapsedClock())
        { }

        internal VsphereTaskWaiter(
            IVsphereTaskWaitOperations operations,
            Action<string> writeLog,
            Func<long> elapsedMilliseconds)
        {
            if (operations == null)
            {
                throw new ArgumentNullException("operations");
            }

            if (elapsedMilliseconds == null)
            {
                throw new ArgumentNullException("elapsedMilliseconds");
            }

            _operations = operations;
            _writeLog = writeLog;
            _elapsedMilliseconds = elapsedMilliseconds;
        }

        internal VsphereTaskWaitResult Wait(
            global::Vim25Api.ManagedObjectReference taskMor,
            VsphereTaskWaitOptions options,
            Func<bool> stopRequested)
        {
            // Rejects a null reference, or one whose type is not exactly Task, before options are
            // checked. A bad reference therefore returns invalid-task even when options are null.
            if (taskMor == null ||
                !string.Equals(taskMor.type, "Task", StringComparison.Ordinal))
            {
                return VsphereTaskWaitResult.Failed(
                    "invalid-task",
                    "Managed object reference is not a Task.");
            }

            if (options == null)
            {
                throw new ArgumentNullException("options");
            }

            // Guards against a zero cap, which would make CurrentPollSeconds return 0.
            if (options.MaxWaitSeconds <= 0 || options.TotalWaitSeconds <= 0)
            {
                throw new ArgumentOutOfRangeException(
                    "options",
                    "Task wait intervals must be positive.");
            }

            // A stop requested before any server object exists returns at once, with nothing to
            // clean up.
            if (!options.IgnoreStop && stopRequested != null && stopRequested.Invoke())
            {
                return VsphereTaskWaitResult.Failed(
                    "stopped",
                    "Task wait stopped before vSphere returned a terminal state.");
            }

            global::Vim25Api.ManagedObjectReference collector = null;
            global::Vim25Api.ManagedObjectReference filter = null;
            // The version starts empty for the first poll. Each non-empty version the collector
            // returns is passed back on the next poll, so the collector can report changes since
            // that version.
            string version = string.Empty;
            try
            {
                collector = _operations.CreateTaskCollector();
                filter = _operations.CreateTaskFilter(collector, taskMor);
                int noUpdateCount = 0;

                // The loop condition is the only stop check inside the wait. With IgnoreStop or a
                // null callback, only a terminal state, the deadline or an exception ends the
                // loop.
                while (options.IgnoreStop || stopRequested == null ||
                    !stopRequested.Invoke())
                {
                    // Checked before polling so a deadline already passed does not start another
                    // blocking poll. ResolveDeadlineState still reads the task once, so a task
                    // that finished in the meantime reports its real result rather than timeout.
                    if (HasTotalWaitExpired(options))
                    {
                        return ResolveDeadlineState(taskMor, options);
                    }

                    // Sizes this poll from the time left before the deadline, capped by
                    // MaxWaitSeconds.
                    int pollSeconds = CurrentPollSeconds(options);
                    global::Vim25Api.UpdateSet updateSet =
                        _operations.WaitForTaskUpdate(collector, version, pollSeconds);
                    if (updateSet != null &&
                        !string.IsNullOrEmpty(updateSet.version))
                    {
                        version = updateSet.version;
                    }

                    // The update set only decides whether a heartbeat is written. The task state
                    // is reread below on every pass, so a finished task is detected even if no
                    // update arrived.
                    bool receivedUpdate = updateSet != null &&
                        updateSet.filterSet != null &&
                        updateSet.filterSet.Length > 0;
                    global::Vim25Api.TaskInfo taskInfo =
                        _operations.ReadTaskInfo(taskMor);
                    VsphereTaskWaitResult stateResult =
                        ResolveTaskState(taskMor, taskInfo);
                    if (stateResult != null)
                    {
                        return stateResult;
                    }

                    // Checked a second time after the read, because the poll itself may have used
                    // up the remaining time. The TaskInfo just read goes into the timeout message.
                    if (HasTotalWaitExpired(options))
                    {
                        return VsphereTaskWaitResult.Failed(
                            "timeout",
                            BuildTimeoutMessage(taskMor, taskInfo, options));
                    }

                    // A poll that returns no filter changes counts as silence. The count runs for
                    // the whole wait and is not reset when a later update arrives.
                    if (!receivedUpdate)
                    {
                        noUpdateCount++;
                        WriteHeartbeat(
                            taskMor,
                            taskInfo,
                            options,
                            pollSeconds,
                            noUpdateCount);
                        if (!options.ContinueAfterNoUpdate)
                        {
                            return VsphereTaskWaitResult.Failed(
                                "no-update",
                                "PropertyCollector returned no task update.");
                        }
                    }
                }

                return VsphereTaskWaitResult.Failed(
                    "stopped",
                    "Task wait stopped before vSphere returned a terminal state.");
            }
            catch (Exception ex)
            {
                return VsphereTaskWaitResult.ObservationFailed(ex);
            }
            finally
            {
                // The filter is destroyed before its collector, and each cleanup failure is only
                // logged, so cleanup never replaces the result already chosen. If filter creation
                // threw, the collector is still destroyed.
                if (filter != null)
                {
                    try
                    {
                        _operations.DestroyTaskFilter(filter);
                    }
                    catch (Exception cleanupException)
                    {
                        WriteCleanupFailure(
                            "DestroyPropertyFilter",
                            taskMor,
                            cleanupException);
                    }
                }

                if (collector != null)
                {
                    try
                    {
                        _operations.DestroyTaskCollector(collector);
                    }
                    catch (Exception cleanupException)
                    {
                        WriteCleanupFailure(
                            "DestroyPropertyCollector",
                            taskMor,
                            cleanupException);
                    }
                }
            }
        }

        private void WriteCleanupFailure(
            string operation,
            global::Vim25Api.ManagedObjectReference taskMor,
            Exception exception)
        {
            // The HResult is cast to uint so negative codes print as eight hex digits. A null
            // exception prints 00000000, and a null task prints *.
            string hresult = ((uint)(exception == null ? 0 : exception.HResult)).ToString("X8");
            WriteLog("[VsphereTaskWait] cleanup=" + operation +
                ", task=" + (taskMor == null ? "*" : taskMor.Value) +
                ", exceptionType=" + (exception == null
                    ? string.Empty
                    : exception.GetType().FullName) +
                ", hresult=0x" + hresult +
                ", message=" + SafeText(exception == null
                    ? "Unknown cleanup error."
                    : exception.Message));
        }

        private static string SafeText(string value)
        {
            string text = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
            return text.Length <= 1024 ? text : text.Substring(0, 1024);
        }

        private static Func<long> StartElapsedClock()
        {
            System.Diagnostics.Stopwatch stopwatch =
                System.Diagnostics.Stopwatch.StartNew();
            return delegate () { return stopwatch.ElapsedMilliseconds; };
        }

        private bool HasTotalWaitExpired(VsphereTaskWaitOptions options)
        {
            return _elapsedMilliseconds.Invoke() >= options.TotalWaitSeconds * 1000L;
        }

        /// <summary>
        /// Shortens the last poll so it ends near the deadline. The remaining time is rounded up to
        /// whole seconds, raised to at least 1, and capped by MaxWaitSeconds. Example: with a 1200
        /// s total and 1,185,500 ms elapsed, 14,500 ms remain, giving 15 seconds. With 10 ms left
        /// it gives 1, and early in the wait it gives 30 for the presets.
        /// </summary>
        private int CurrentPollSeconds(VsphereTaskWaitOptions options)
        {
            long remainingMilliseconds =
                options.TotalWaitSeconds * 1000L - _elapsedMilliseconds.Invoke();
            int remainingSeconds = (int)Math.Max(
                1,
                Math.Ceiling(remainingMilliseconds / 1000.0));
            return Math.Min(options.MaxWaitSeconds, remainingSeconds);
        }

        private VsphereTaskWaitResult ResolveDeadlineState(
            global::Vim25Api.ManagedObjectReference taskMor,
            VsphereTaskWaitOptions options)
        {
            global::Vim25Api.TaskInfo taskInfo = _operations.ReadTaskInfo(taskMor);
            VsphereTaskWaitResult stateResult = ResolveTaskState(taskMor, taskInfo);
            return stateResult ?? VsphereTaskWaitResult.Failed(
                "timeout",
                BuildTimeoutMessage(taskMor, taskInfo, options));
        }

        /// <summary>
        /// Returns null only for queued or running, meaning keep waiting. Success and error map to
        /// terminal results, and a null TaskInfo or any other state becomes observation-error.
        /// Callers pass a taskMor that Wait has already checked is not null.
        /// </summary>
        private static VsphereTaskWaitResult ResolveTaskState(
            global::Vim25Api.ManagedObjectReference taskMor,
            global::Vim25Api.TaskInfo taskInfo)
        {
            if (taskInfo == null)
            {
                return VsphereTaskWaitResult.Failed(
                    "observation-error",
                    "Task info is null for " + taskMor.Value + ".");
            }

            if (taskInfo.state == global::Vim25Api.TaskInfoState.success)
            {
                return VsphereTaskWaitResult.Succeeded();
            }

            if (taskInfo.state == global::Vim25Api.TaskInfoState.error)
            {
                return VsphereTaskWaitResult.TaskFailed(taskInfo.error);
            }

            if (taskInfo.state == global::Vim25Api.TaskInfoState.queued ||
                taskInfo.state == global::Vim25Api.TaskInfoState.running)
            {
                return null;
            }

            return VsphereTaskWaitResult.Failed(
                "observation-error",
                "Task returned an unsupported state: " + taskInfo.state + ".");
        }

        /// <summary>
        /// The text says the task may still be running because timing out only stops observing it;
        /// nothing here cancels the server task.
        /// </summary>
        private static string BuildTimeoutMessage(
            global::Vim25Api.ManagedObjectReference taskMor,
            global::Vim25Api.TaskInfo taskInfo,
            VsphereTaskWaitOptions options)
        {
            return "vSphere task " + taskMor.Value +
                " did not reach a terminal state within " + options.TotalWaitSeconds +
                " seconds; last observed state was " +
                (taskInfo == null ? "unknown" : taskInfo.state.ToString()) +
                ". The SDK task may still be running.";
        }

        /// <summary>
        /// Logs a warning step that names the wait's LogStep and WaitedOperation. noUpdateSeconds
        /// reports the length of the poll that passed without an update, alongside the running
        /// silent-poll count and the elapsed milliseconds.
        /// </summary>
        private void WriteHeartbeat(
            global::Vim25Api.ManagedObjectReference taskMor,
            global::Vim25Api.TaskInfo taskInfo,
            VsphereTaskWaitOptions options,
            int pollSeconds,
            int noUpdateCount)
        {
            WriteLog(V3StructuredLog.CompletedKnownStep(
                options.LogStep,
                "warning",
                0,
                "VimPortType.WaitForUpdatesEx",
                null,
                null,
                "sdkTask=" + taskMor.Value +
                    ", waitedOperation=" + options.WaitedOperation +
                    ", state=" + (taskInfo == null ? "unknown" : taskInfo.state.ToString()) +
                    ", noUpdateSeconds=" + pollSeconds +
                    ", noUpdateCount=" + noUpdateCount +
                    ", elapsedMs=" + _elapsedMilliseconds.Invoke() +
                    ", totalWaitSeconds=" + options.TotalWaitSeconds +
                    ", action=continue").ToString());
        }

        private void WriteLog(string message)
        {
            if (_writeLog != null)
            {
                _writeLog.Invoke(message);
            }
        }
    }
}
