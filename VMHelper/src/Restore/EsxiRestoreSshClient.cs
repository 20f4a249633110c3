/*
 * Client facade that wraps the transport in one command gateway and picks a VM creation flow by
 * mode, with the legacy placeholder flow as the default. Provision stores the spec's log context
 * on the gateway before delegating. Rollback, DestroyVm and DeleteVmDirectory read that context
 * back, so their traces carry the task id of the most recent Provision call. Each rollback method
 * validates its input, connects, runs its commands, and returns through FinishRollback, which
 * traces the outcome and hands back the same result. Dispose releases the transport.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;

namespace VMHelper.Restore
{
    public sealed class EsxiRestoreSshClient : IEsxiRestoreSshClient, IDisposable
    {
        /// <summary>
        /// Defaults used by the public constructors: 30 seconds to connect and 5 minutes per
        /// command.
        /// </summary>
        private static readonly TimeSpan DefaultConnectTimeout = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan DefaultCommandTimeout = TimeSpan.FromMinutes(5);

        private readonly IRestoreSshTransport _transport;
        private readonly RestoreSshCommandGateway _gateway;
        private readonly IRestoreSshVmCreationFlow _creationFlow;
        private readonly IRestoreTraceSink _traceSink;

        public EsxiRestoreSshClient(IRestoreSshTransport transport)
            : this(transport, (IRestoreTraceSink)null)
        {
        }

        public EsxiRestoreSshClient(IRestoreSshTransport transport, IRestoreTraceSink traceSink)
            : this(transport, DefaultConnectTimeout, DefaultCommandTimeout, RestoreSshVmCreationMode.LegacyDummyVm, traceSink)
        {
        }

        public EsxiRestoreSshClient(IRestoreSshTransport transport, RestoreSshVmCreationMode creationMode, IRestoreTraceSink traceSink)
            : this(transport, DefaultConnectTimeout, DefaultCommandTimeout, creationMode, traceSink)
        {
        }

        internal EsxiRestoreSshClient(IRestoreSshTransport transport, TimeSpan connectTimeout, TimeSpan commandTimeout)
            : this(transport, connectTimeout, commandTimeout, RestoreSshVmCreationMode.LegacyDummyVm, null)
        {
        }

        internal EsxiRestoreSshClient(IRestoreSshTransport transport, TimeSpan connectTimeout, TimeSpan commandTimeout, IRestoreTraceSink traceSink)
            : this(transport, connectTimeout, commandTimeout, RestoreSshVmCreationMode.LegacyDummyVm, traceSink)
        {
        }

        /// <summary>
        /// The chosen flow receives this same gateway instance, so a LogContext set in Provision is
        /// visible both to the flow and to the rollback methods. An unknown mode throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        internal EsxiRestoreSshClient(
            IRestoreSshTransport transport,
            TimeSpan connectTimeout,
            TimeSpan commandTimeout,
            RestoreSshVmCreationMode creationMode,
            IRestoreTraceSink traceSink)
        {
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            _traceSink = traceSink;
            _gateway = new RestoreSshCommandGateway(transport, connectTimeout, commandTimeout, traceSink);
            switch (creationMode)
            {
                case RestoreSshVmCreationMode.DirectVmx:
                    _creationFlow = new VmxRegistrationFlow(_gateway, traceSink);
                    break;
                case RestoreSshVmCreationMode.LegacyDummyVm:
                    _creationFlow = new DummyVmCreationFlow(_gateway, traceSink);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(creationMode));
            }
        }

        public RestoreSshProvisioningResult Provision(RestoreSshVmSpec spec, RestoreSshVmCreatedCallback vmCreated, CancellationToken cancellationToken)
        {
            // Assigned before delegating even when spec is null, so a null spec clears the stored
            // context. The legacy flow then throws ArgumentNullException.
            _gateway.LogContext = spec == null ? null : spec.LogContext;
            return _creationFlow.Provision(spec, vmCreated, cancellationToken);
        }

        public RestoreSshResult Rollback(int vmId, string datastoreDirectory, CancellationToken cancellationToken)
        {
            var eventContext = CreateRollbackEventContext();
            // The id text is built before validation, so an invalid id such as -1 is still traced
            // as "-1".
            var principalResourceId = vmId.ToString(CultureInfo.InvariantCulture);
            TraceRollbackCall(eventContext, "restore-transaction", principalResourceId);
            if (vmId <= 0)
            {
                return FinishRollback(eventContext, RestoreSshResult.Failed(RestoreSshStage.Rollback, "invalid VMID"), "restore-transaction", principalResourceId);
            }
            if (!RestoreSshVmSpecValidator.IsSafeRemoteDirectory(datastoreDirectory))
            {
                return FinishRollback(eventContext, RestoreSshResult.Failed(RestoreSshStage.Rollback, "datastore directory is invalid"), "restore-transaction", principalResourceId);
            }

            var connect = _gateway.Connect(cancellationToken);
            if (!connect.Success)
            {
                return FinishRollback(eventContext, connect, "restore-transaction", principalResourceId);
            }

            // Both commands always run, so directory removal is attempted even when the destroy
            // fails. The rollback succeeds only if both do.
            var destroy = _gateway.DestroyVMBySSH(vmId, cancellationToken);
            var removeDirectory = _gateway.RemoveDirectoryBySSH(datastoreDirectory, cancellationToken);
            if (destroy.Success && removeDirectory.Success)
            {
                return FinishRollback(eventContext, RestoreSshResult.Succeeded(RestoreSshStage.Rollback), "restore-transaction", principalResourceId);
            }

            // When both fail, the message reads "destroy VM failed: X; remove datastore directory
            // failed: Y"; the separator appears only when both parts are present.
            var message = string.Empty;
            if (!destroy.Success)
            {
                message = "destroy VM failed: " + destroy.Message;
            }
            if (!removeDirectory.Success)
            {
                if (message.Length > 0)
                {
                    message += "; ";
                }
                message += "remove datastore directory failed: " + removeDirectory.Message;
            }

            return FinishRollback(eventContext, RestoreSshResult.Failed(RestoreSshStage.Rollback, message), "restore-transaction", principalResourceId);
        }

        public RestoreSshResult DestroyVm(int vmId, CancellationToken cancellationToken)
        {
            var eventContext = CreateRollbackEventContext();
            var resourceId = vmId.ToString(CultureInfo.InvariantCulture);
            TraceRollbackCall(eventContext, "vm", resourceId);
            if (vmId <= 0)
            {
                return FinishRollback(eventContext, RestoreSshResult.Failed(RestoreSshStage.Rollback, "invalid VMID"), "vm", resourceId);
            }

            var connect = _gateway.Connect(cancellationToken);
            // Returns the failed connect result as it is; otherwise returns the destroy command's
            // own result.
            return FinishRollback(eventContext, connect.Success
                ? _gateway.DestroyVMBySSH(vmId, cancellationToken) : connect, "vm", resourceId);
        }

        public RestoreSshResult DeleteVmDirectory(string datastoreDirectory, CancellationToken cancellationToken)
        {
            var eventContext = CreateRollbackEventContext();
            // The trace uses the fixed label "datastore-directory" as the resource id, so the
            // directory path itself is never written to it.
            TraceRollbackCall(eventContext, "directory", "datastore-directory");
            if (!RestoreSshVmSpecValidator.IsSafeRemoteDirectory(datastoreDirectory))
            {
                return FinishRollback(eventContext, RestoreSshResult.Failed(RestoreSshStage.Rollback, "datastore directory is invalid"), "directory", "datastore-directory");
            }

            var connect = _gateway.Connect(cancellationToken);
            return FinishRollback(eventContext, connect.Success
                ? _gateway.DeleteVmDirectoryBySSH(datastoreDirectory, cancellationToken) : connect, "directory", "datastore-directory");
        }

        private void TraceRollbackCall(RestoreV3EventContext eventContext, string resourceKind, string resourceId,
            [CallerMemberName] string functionName = "", [CallerFilePath] string sourceFile = "", [CallerLineNumber] int sourceLine = 0)
        {
        }

        /// <summary>
        /// Writes a return record with the success flag, "success" or "failed", the failure code,
        /// the resource fields and the message, where functionName is the calling rollback method.
        /// Trace errors are swallowed, and value is returned unchanged, even when null.
        /// </summary>
        private RestoreSshResult FinishRollback(RestoreV3EventContext eventContext, RestoreSshResult value, string resourceKind, string resourceId,
            [CallerMemberName] string functionName = "", [CallerFilePath] string sourceFile = "", [CallerLineNumber] int sourceLine = 0)
        {
            if (_traceSink != null)
            {
                try
                {
                    var message = RestoreStageLog.FormatReturn(functionName, null, eventContext, value == null ? false : value.Success,
                        value != null && value.Success ? "success" : "failed",
                        RestoreFailureCode(value),
                        RestoreStageLog.Field("resourceKind", resourceKind),
                        RestoreStageLog.Field("resourceId", resourceId),
                        RestoreStageLog.Field("message", value == null ? null : value.Message));
                    if (!string.IsNullOrWhiteSpace(message))
                    {
                        _traceSink.Write(message, sourceFile, sourceLine);
                    }
                }
                catch
                {
                }
            }
            return value;
        }

        /// <summary>
        /// The task id comes from the LogContext left by the last Provision call, and is null if
        /// none was set.
        /// </summary>
        private RestoreV3EventContext CreateRollbackEventContext()
        {
            return new RestoreV3EventContext(_gateway.LogContext == null ? (int?)null : _gateway.LogContext.TaskId, "rollback-resource");
        }

        /// <summary>
        /// Success gives "0" and cancellation gives "4300"; cancellation is checked before the type
        /// test, so a canceled command result also gives "4300". Other command results give their
        /// exit status, e.g. 255 becomes "255" and a timeout becomes "-1". Everything else, null
        /// included, gives "1".
        /// </summary>
        private static string RestoreFailureCode(RestoreSshResult result)
        {
            if (result != null && result.Success)
            {
                return "0";
            }
            if (result != null && result.Canceled)
            {
                return "4300";
            }
            var command = result as RestoreSshCommandResult;
            return command == null ? "1" : command.ExitStatus.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only the transport is disposed; the gateway and creation flow hold no disposal of their
        /// own here.
        /// </summary>
        public void Dispose()
        {
            _transport.Dispose();
        }
    }
}
