/*
 * Wraps an SSH transport with one method per remote operation: each method builds a shell command
 * or file transfer, runs it through the transport with the connect or command timeout fixed at
 * construction, and returns the transport's result unchanged. Every operation is tied to a stage,
 * which picks an event name for tracing. Command methods go through ExecuteOwned and
 * ExecuteOwnedWithFields, which time the call and write one terminal trace record with any extra
 * fields plus the duration. Tracing is optional and best effort, so a missing sink or a formatting
 * error never changes an operation's outcome. LogContext may be set at any time and adds its task
 * id to events created afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using VMHelper.Logging;

namespace VMHelper.Restore
{
    public sealed class RestoreSshCommandGateway
    {
        /// <summary>
        /// Required; the constructor rejects null, so every operation can call it without a check.
        /// </summary>
        private readonly IRestoreSshTransport _transport;
        private readonly TimeSpan _connectTimeout;
        private readonly TimeSpan _commandTimeout;
        /// <summary>
        /// May be null, in which case TraceReturn writes nothing.
        /// </summary>
        private readonly IRestoreTraceSink _traceSink;

        /// <summary>
        /// Read each time an event context is created, so a change affects only later operations.
        /// </summary>
        internal RestoreV3LogContext LogContext { get; set; }

        public RestoreSshCommandGateway(
            IRestoreSshTransport transport,
            TimeSpan connectTimeout,
            TimeSpan commandTimeout,
            IRestoreTraceSink traceSink)
        {
            if (transport == null)
            {
                throw new ArgumentNullException("transport");
            }

            _transport = transport;
            _connectTimeout = connectTimeout;
            _commandTimeout = commandTimeout;
            _traceSink = traceSink;
        }

        public RestoreSshResult Connect(CancellationToken cancellationToken)
        {
            RestoreV3EventContext eventContext = CreateEventContext(RestoreSshStage.Connection);
            TraceCall(eventContext);
            RestoreSshResult result = _transport.Connect(_connectTimeout, cancellationToken);
            TraceReturn(eventContext, result);
            return result;
        }

        public RestoreSshResult DownloadVmxBySSH(string remotePath, string localPath, CancellationToken cancellationToken)
        {
            RestoreV3EventContext eventContext = CreateEventContext(RestoreSshStage.DownloadConfig);
            TraceCall(eventContext);
            RestoreSshResult result = _transport.Download(remotePath, localPath, _commandTimeout, cancellationToken);
            TraceReturn(eventContext, result);
            return result;
        }

        public RestoreSshResult UploadVmxBySSH(string localPath, string remotePath, CancellationToken cancellationToken)
        {
            RestoreV3EventContext eventContext = CreateEventContext(RestoreSshStage.UploadConfig);
            TraceCall(eventContext);
            RestoreSshResult result = _transport.Upload(localPath, remotePath, _commandTimeout, cancellationToken);
            TraceReturn(eventContext, result);
            return result;
        }

        /// <summary>
        /// The bytes field is filled only on success; on failure or a null result it is null and
        /// Message leaves it out of the log text.
        /// </summary>
        public RestoreSshContentResult ReadVmxBySSH(string remotePath, CancellationToken cancellationToken)
        {
            RestoreV3EventContext eventContext = CreateEventContext(RestoreSshStage.DownloadConfig);
            TraceCall(eventContext);
            RestoreSshContentResult result = _transport.DownloadContent(remotePath, _commandTimeout, cancellationToken);
            TraceReturn(
                eventContext,
                result,
                fields: new[] { RestoreStageLog.Field("bytes", result != null && result.Success ? result.Content.Length.ToString(CultureInfo.InvariantCulture) : null) });
            return result;
        }

        /// <summary>
        /// Null content is sent as an empty array, and the logged bytes field reports 0 in that
        /// case.
        /// </summary>
        public RestoreSshResult UploadVmxContentBySSH(byte[] content, string remotePath, CancellationToken cancellationToken)
        {
            RestoreV3EventContext eventContext = CreateEventContext(RestoreSshStage.UploadConfig);
            TraceCall(eventContext);
            RestoreSshResult result = _transport.UploadContent(content ?? new byte[0], remotePath, _commandTimeout, cancellationToken);
            TraceReturn(
                eventContext,
                result,
                fields: new[] { RestoreStageLog.Field("bytes", (content == null ? 0 : content.Length).ToString(CultureInfo.InvariantCulture)) });
            return result;
        }

        /// <summary>
        /// Writes the new content under a temporary name beside the target and then renames it over
        /// the target, so a failed upload leaves the existing VMX untouched.
        /// </summary>
        public RestoreSshResult ReplaceVmxAtomicallyBySSH(byte[] content, string remoteVmxPath, CancellationToken cancellationToken)
        {
            // Backslashes are turned into forward slashes so a Windows-style path still splits on
            // the remote separator, e.g. "ds\vm\a.vmx" becomes "ds/vm/a.vmx".
            string normalized = (remoteVmxPath ?? string.Empty).Replace('\\', '/');
            int separator = normalized.LastIndexOf('/');
            // Rejects a path with no separator ("a.vmx", index -1) or one ending in a separator
            // ("vm/"), since neither yields both a directory and a file name.
            if (separator < 0 || separator == normalized.Length - 1)
            {
                return RestoreSshResult.Failed(RestoreSshStage.UploadConfig, "Remote VMX path is invalid.");
            }

            string directory = normalized.Substring(0, separator);
            // For "/vmfs/volumes/ds1/vm/a.vmx" this gives "/vmfs/volumes/ds1/vm/.acb-vmx-" plus 32
            // hex digits plus ".tmp"; keeping it in the target's own directory keeps mv within one
            // file system, so it is a rename.
            string temporaryPath = directory + "/.acb-vmx-" + Guid.NewGuid().ToString("N") + ".tmp";
            RestoreSshResult upload = UploadVmxContentBySSH(content, temporaryPath, cancellationToken);
            if (!upload.Success)
            {
                return upload;
            }

            // The "--" stops mv from reading either quoted path as an option, and -f replaces the
            // existing target without prompting.
            string move = "mv -f -- " + PosixShellArgument.Quote(temporaryPath)
                + " " + PosixShellArgument.Quote(normalized);
            RestoreSshCommandResult moveResult = ExecuteOwned(move, RestoreSshStage.UploadConfig, cancellationToken);
            if (moveResult.Success)
            {
                return moveResult;
            }

            // Runs with CancellationToken.None so the temporary file is still removed when the
            // caller's token has already been canceled.
            string cleanup = "rm -f -- " + PosixShellArgument.Quote(temporaryPath);
            RestoreSshCommandResult cleanupResult = ExecuteOwned(
                cleanup,
                RestoreSshStage.Rollback,
                CancellationToken.None);
            // When cleanup works, the caller sees the move failure unchanged.
            if (cleanupResult.Success)
            {
                return moveResult;
            }

            // Keeps the move's stage and exit status and appends the cleanup reason, so the
            // returned failure describes both steps.
            string cleanupMessage = string.IsNullOrWhiteSpace(cleanupResult.Message)
                ? "temporary VMX cleanup failed"
                : cleanupResult.Message;
            return RestoreSshCommandResult.Failed(
                moveResult.Stage,
                moveResult.ExitStatus,
                moveResult.StandardOutput,
                moveResult.Message + "; temporary VMX cleanup: " + cleanupMessage);
        }

        internal RestoreSshCommandResult CreateDummyVMBySSH(string vmDirectoryName, string remoteVmxPath, CancellationToken cancellationToken)
        {
            string command = "vim-cmd vmsvc/createdummyvm " + PosixShellArgument.Quote(vmDirectoryName)
                + " " + PosixShellArgument.Quote(remoteVmxPath);
            return ExecuteOwned(command, RestoreSshStage.CreateVm, cancellationToken);
        }

        internal RestoreSshCommandResult CreateDirectoryBySSH(string path, CancellationToken cancellationToken)
        {
            string command = "mkdir -- " + PosixShellArgument.Quote(path);
            return ExecuteOwned(command, RestoreSshStage.CreateDirectory, cancellationToken);
        }

        /// <summary>
        /// Size is passed to vmkfstools in kilobytes, e.g. 1048576 becomes "1048576K" and logs
        /// sizeBytes 1073741824.
        /// </summary>
        public RestoreSshCommandResult CreateDiskBySSH(long sizeKilobytes, string diskType, string remotePath, CancellationToken cancellationToken, int? diskIndex = null)
        {
            string command = "vmkfstools --createvirtualdisk " + sizeKilobytes.ToString(CultureInfo.InvariantCulture)
                + "K -d " + PosixShellArgument.Quote(diskType) + " " + PosixShellArgument.Quote(remotePath);
            // The checked multiply throws OverflowException for sizes above long.MaxValue / 1024,
            // and it runs while building the log fields, before any command is sent; index comes
            // first in the fields only when diskIndex is given.
            RestoreV3LogField[] fields = diskIndex.HasValue
                ? new[]
                {
                    RestoreStageLog.Field("index", diskIndex.Value),
                    RestoreStageLog.Field("sizeBytes", checked(sizeKilobytes * 1024L)),
                    RestoreStageLog.Field("format", diskType)
                }
                : new[]
                {
                    RestoreStageLog.Field("sizeBytes", checked(sizeKilobytes * 1024L)),
                    RestoreStageLog.Field("format", diskType)
                };
            return ExecuteOwnedWithFields(command, RestoreSshStage.CreateDisk, cancellationToken, fields);
        }

        internal RestoreSshCommandResult RegisterVMBySSH(string remoteVmxPath, CancellationToken cancellationToken)
        {
            string command = "vim-cmd solo/registervm " + PosixShellArgument.Quote(remoteVmxPath);
            return ExecuteOwned(command, RestoreSshStage.RegisterVm, cancellationToken);
        }

        /// <summary>
        /// Reported under the ReloadConfig stage, whose event name is "vm-reload".
        /// </summary>
        public RestoreSshCommandResult ReloadVMBySSH(int vmId, CancellationToken cancellationToken)
        {
            string command = "vim-cmd vmsvc/reload " + vmId.ToString(CultureInfo.InvariantCulture);
            return ExecuteOwned(command, RestoreSshStage.ReloadConfig, cancellationToken);
        }

        internal RestoreSshCommandResult RemoveDefaultDiskBySSH(int vmId, string defaultDescriptor, CancellationToken cancellationToken)
        {
            string command = "vim-cmd vmsvc/device.diskremove "
                + vmId.ToString(CultureInfo.InvariantCulture) + " 0 0 " + PosixShellArgument.Quote(defaultDescriptor);
            return ExecuteOwned(command, RestoreSshStage.RemoveDefaultDisk, cancellationToken);
        }

        /// <summary>
        /// Both files go in one rm -f command, so a file that is already missing does not by itself
        /// fail the step.
        /// </summary>
        internal RestoreSshCommandResult DeleteDefaultDiskFilesBySSH(string defaultDescriptor, string defaultFlat, CancellationToken cancellationToken)
        {
            string command = "rm -f -- " + PosixShellArgument.Quote(defaultDescriptor)
                + " " + PosixShellArgument.Quote(defaultFlat);
            return ExecuteOwned(command, RestoreSshStage.RemoveDefaultDisk, cancellationToken);
        }

        internal RestoreSshCommandResult AttachDiskBySSH(int vmId, string remotePath, int busNumber, int unitNumber, CancellationToken cancellationToken)
        {
            string command = "vim-cmd vmsvc/device.diskaddexisting " + vmId.ToString(CultureInfo.InvariantCulture)
                + " " + PosixShellArgument.Quote(remotePath)
                + " " + busNumber.ToString(CultureInfo.InvariantCulture)
                + " " + unitNumber.ToString(CultureInfo.InvariantCulture);
            return ExecuteOwned(command, RestoreSshStage.AttachDisk, cancellationToken);
        }

        internal RestoreSshCommandResult DestroyVMBySSH(int vmId, CancellationToken cancellationToken)
        {
            string command = "vim-cmd vmsvc/destroy " + vmId.ToString(CultureInfo.InvariantCulture);
            return ExecuteOwned(command, RestoreSshStage.Rollback, cancellationToken);
        }

        /// <summary>
        /// Same command as DeleteVmDirectoryBySSH, traced under the Rollback stage with event name
        /// "rollback".
        /// </summary>
        internal RestoreSshCommandResult RemoveDirectoryBySSH(string datastoreDirectory, CancellationToken cancellationToken)
        {
            return DeleteVmDirectoryBySSH(datastoreDirectory, cancellationToken);
        }

        public RestoreSshCommandResult DeleteVirtualDiskBySSH(string descriptorPath, CancellationToken cancellationToken)
        {
            string command = "vmkfstools -U " + PosixShellArgument.Quote(descriptorPath);
            return ExecuteOwned(command, RestoreSshStage.DeleteVirtualDisk, cancellationToken);
        }

        /// <summary>
        /// The answer is the exit status of test -e; on a non-zero status FailureCode reports that
        /// status as the logged code.
        /// </summary>
        public RestoreSshCommandResult TestVirtualDiskExistsBySSH(string descriptorPath, CancellationToken cancellationToken)
        {
            string command = "test -e " + PosixShellArgument.Quote(descriptorPath);
            return ExecuteOwned(command, RestoreSshStage.VerifyVirtualDisk, cancellationToken);
        }

        /// <summary>
        /// SnapshotQuery and SnapshotRemove have no case in EventName, so these two calls trace
        /// under the default "ssh-command" event.
        /// </summary>
        internal RestoreSshCommandResult QuerySnapshotsBySSH(int vmId, CancellationToken cancellationToken)
        {
            string command = "vim-cmd vmsvc/snapshot.get " + vmId.ToString(CultureInfo.InvariantCulture);
            return ExecuteOwned(command, RestoreSshStage.SnapshotQuery, cancellationToken);
        }

        internal RestoreSshCommandResult RemoveAllSnapshotsBySSH(int vmId, CancellationToken cancellationToken)
        {
            string command = "vim-cmd vmsvc/snapshot.removeall " + vmId.ToString(CultureInfo.InvariantCulture);
            return ExecuteOwned(command, RestoreSshStage.SnapshotRemove, cancellationToken);
        }

        /// <summary>
        /// Recursive forced delete of the whole directory.
        /// </summary>
        internal RestoreSshCommandResult DeleteVmDirectoryBySSH(string datastoreDirectory, CancellationToken cancellationToken)
        {
            string command = "rm -rf -- " + PosixShellArgument.Quote(datastoreDirectory);
            return ExecuteOwned(command, RestoreSshStage.Rollback, cancellationToken);
        }

        /// <summary>
        /// Caller attributes are forwarded by hand so the trace names the public method that built
        /// the command rather than ExecuteOwned.
        /// </summary>
        private RestoreSshCommandResult ExecuteOwned(
            string command,
            RestoreSshStage stage,
            CancellationToken cancellationToken,
            [CallerMemberName] string functionName = "",
            [CallerFilePath] string sourceFile = "",
            [CallerLineNumber] int sourceLine = 0)
        {
            return ExecuteOwnedWithFields(command, stage, cancellationToken, null, functionName, sourceFile, sourceLine);
        }

        private RestoreSshCommandResult ExecuteOwnedWithFields(
            string command,
            RestoreSshStage stage,
            CancellationToken cancellationToken,
            RestoreV3LogField[] fields,
            [CallerMemberName] string functionName = "",
            [CallerFilePath] string sourceFile = "",
            [CallerLineNumber] int sourceLine = 0)
        {
            RestoreV3EventContext eventContext = CreateEventContext(stage);
            // Timing covers only the transport call and its inner trace, not building the command
            // string.
            Stopwatch timer = Stopwatch.StartNew();
            TraceCall(eventContext, functionName, sourceFile, sourceLine);
            RestoreSshCommandResult result = Execute(command, stage, eventContext, cancellationToken);
            timer.Stop();
            // Caller fields are copied first and durationMs appended last, so it is the last of
            // the caller's fields in the message.
            List<RestoreV3LogField> terminalFields = new List<RestoreV3LogField>(fields ?? new RestoreV3LogField[0])
            {
                RestoreStageLog.Field("durationMs", timer.ElapsedMilliseconds)
            };
            TraceReturn(eventContext, result, fields: terminalFields.ToArray(), functionName: functionName, sourceFile: sourceFile, sourceLine: sourceLine);
            return result;
        }

        /// <summary>
        /// The inner return trace passes a null terminal result, which makes TraceReturn produce no
        /// text, so each command yields one record, the one written by ExecuteOwnedWithFields.
        /// </summary>
        private RestoreSshCommandResult Execute(string command, RestoreSshStage stage, RestoreV3EventContext eventContext, CancellationToken cancellationToken)
        {
            TraceCall(eventContext);
            RestoreSshCommandResult result = _transport.Execute(command, stage, _commandTimeout, cancellationToken);
            TraceReturn(eventContext, result, terminalResult: null);
            return result;
        }

        private void TraceCall(
            RestoreV3EventContext eventContext,
            [CallerMemberName] string functionName = "",
            [CallerFilePath] string sourceFile = "",
            [CallerLineNumber] int sourceLine = 0)
        {
        }

        /// <summary>
        /// An empty terminalResult (the default) means "derive success or failed from the result";
        /// null means "write nothing" because FormatReturn returns null for a blank result.
        /// </summary>
        private void TraceReturn(
            RestoreV3EventContext eventContext,
            RestoreSshResult operationResult,
            string terminalResult = "",
            RestoreV3LogField[] fields = null,
            [CallerMemberName] string functionName = "",
            [CallerFilePath] string sourceFile = "",
            [CallerLineNumber] int sourceLine = 0)
        {
            if (_traceSink == null)
            {
                return;
            }

            try
            {
                bool write = terminalResult != null;
                // Example: a failed command with the default terminalResult gives "failed"; a
                // caller-supplied non-empty value is passed through as is.
                string result = write ? (string.IsNullOrEmpty(terminalResult) ? (operationResult != null && operationResult.Success ? "success" : "failed") : terminalResult) : null;
                // Success always logs "0"; otherwise FailureCode picks the code.
                object code = operationResult != null && operationResult.Success ? "0" : FailureCode(operationResult);
                // The operation's message is appended after the caller's fields; a null message is
                // dropped later by Message.
                List<RestoreV3LogField> terminalFields = new List<RestoreV3LogField>(fields ?? new RestoreV3LogField[0])
                {
                    RestoreStageLog.Field("message", operationResult == null ? null : operationResult.Message)
                };
                string formatted = RestoreStageLog.FormatReturn(
                    functionName: functionName,
                    context: null,
                    eventContext: eventContext,
                    returnValue: operationResult != null && operationResult.Success,
                    result: result,
                    code: code.ToString(),
                    fields: terminalFields.ToArray());
                if (string.IsNullOrWhiteSpace(formatted))
                {
                    return;
                }
                _traceSink.Write(
                    formatted,
                    sourceFile,
                    sourceLine);
            }
            catch
            {
                /* ignore diagnostic failures */
            }
        }

        /// <summary>
        /// Task id is null when no LogContext is set.
        /// </summary>
        private RestoreV3EventContext CreateEventContext(RestoreSshStage stage)
        {
            return new RestoreV3EventContext(LogContext == null ? (int?)null : LogContext.TaskId, EventName(stage));
        }

        /// <summary>
        /// Null yields "1"; a canceled result yields "4300" before any exit status is considered; a
        /// command result yields its exit status, e.g. "127"; any other failure yields "1".
        /// </summary>
        private static string FailureCode(RestoreSshResult result)
        {
            if (result == null)
            {
                return "1";
            }

            if (result.Canceled)
            {
                return "4300";
            }

            RestoreSshCommandResult commandResult = result as RestoreSshCommandResult;
            if (commandResult != null)
            {
                return commandResult.ExitStatus.ToString(CultureInfo.InvariantCulture);
            }

            return "1";
        }

        /// <summary>
        /// Event names here feed RestoreStageLog.Step and IsSshEvent, so a new stage must have
        /// matching names there to map to a specific step.
        /// </summary>
        private static string EventName(RestoreSshStage stage)
        {
            switch (stage)
            {
                case RestoreSshStage.Connection:
                    return "ssh-connect";
                case RestoreSshStage.DownloadConfig:
                    return "vmx-download";
                case RestoreSshStage.UploadConfig:
                    return "vmx-upload";
                case RestoreSshStage.CreateDirectory:
                    return "vm-directory-create";
                case RestoreSshStage.CreateVm:
                    return "vm-create";
                case RestoreSshStage.CreateDisk:
                    return "virtual-disk-create";
                case RestoreSshStage.AttachDisk:
                    return "virtual-disk-attach";
                case RestoreSshStage.RegisterVm:
                    return "vm-register";
                case RestoreSshStage.ReloadConfig:
                    return "vm-reload";
                case RestoreSshStage.RemoveDefaultDisk:
                    return "default-disk-remove";
                case RestoreSshStage.Rollback:
                    return "rollback";
                case RestoreSshStage.DeleteVirtualDisk:
                    return "virtual-disk-delete";
                case RestoreSshStage.VerifyVirtualDisk:
                    return "virtual-disk-verify";
                default:
                    return "ssh-command";
            }
        }
    }
}
