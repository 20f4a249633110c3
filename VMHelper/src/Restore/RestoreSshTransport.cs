/*
 * Opens password-authenticated SSH and SFTP sessions to one host, runs shell commands and moves
 * files or byte arrays over them, each under a deadline and a cancellation token. It also checks a
 * VM spec and builds VMX settings lines from it plus a source VMX. Connect must succeed before
 * Execute or any transfer, because those read the two client fields it fills. Blocking library
 * calls go through RunBounded, which polls every 50 ms and, on timeout or cancel, disposes the
 * client involved so the next call must reconnect. RestoreSshVmSpecValidator lowercases each
 * disk's controller type and normalizes its disk type, and RestoreVmxBuilder then writes a fresh
 * VMX where a later value for a key overwrites the earlier line in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace VMHelper.Restore
{
    /// <summary>
    /// Holds at most one SSH client and one SFTP client, both built from the same host and
    /// credentials. Connect replaces both together. Dispose releases both. An interrupted bounded
    /// call releases only the client it was using.
    /// </summary>
    public sealed class RestoreSshTransport : IRestoreSshTransport, IDisposable
    {
        /// <summary>
        /// How often the wait loops wake to check cancellation and the deadline. A wait also
        /// returns early when the work completes, so a finished call adds no extra delay.
        /// </summary>
        private const int PollMilliseconds = 50;
        private readonly string _host;
        private readonly int _port;
        private readonly string _username;
        /// <summary>
        /// Used for password authentication, for keyboard-interactive answers, and as the text
        /// Sanitize masks in every message it returns.
        /// </summary>
        private readonly string _password;
        /// <summary>
        /// Null when never connected, after Dispose, or after an interrupted connect. Execute and
        /// Connect test it before use.
        /// </summary>
        private SshClient _sshClient;
        /// <summary>
        /// Set to null by RunBounded's interrupt after a timed-out or cancelled transfer. Transfer
        /// then reports "SFTP is not connected" until Connect runs again.
        /// </summary>
        private SftpClient _sftpClient;
        private bool _disposed;

        /// <summary>
        /// Only host and username are checked; port is stored as given. A null password becomes an
        /// empty string, so authentication sends an empty password and Sanitize skips masking.
        /// </summary>
        public RestoreSshTransport(string host, int port, string username, string password)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                throw new ArgumentException("host is required", "host");
            }

            if (string.IsNullOrWhiteSpace(username))
            {
                throw new ArgumentException("username is required", "username");
            }

            _host = host;
            _port = port;
            _username = username;
            _password = password ?? string.Empty;
        }

        /// <summary>
        /// Offers password authentication first and keyboard-interactive second. Each call builds a
        /// new instance with its own prompt handler, so the SSH and SFTP clients never share one.
        /// The timeout also becomes the library's own connection timeout, in addition to the
        /// deadline RunBounded enforces.
        /// </summary>
        internal ConnectionInfo CreateConnectionInfo(TimeSpan timeout)
        {
            var password = new PasswordAuthenticationMethod(_username, _password);
            var keyboard = new KeyboardInteractiveAuthenticationMethod(_username);
            keyboard.AuthenticationPrompt += HandleAuthenticationPrompt;
            return new ConnectionInfo(
                _host,
                _port,
                _username,
                new AuthenticationMethod[] { password, keyboard })
            {
                Timeout = timeout
            };
        }

        /// <summary>
        /// Returns at once only when both clients are connected. If just one is connected, both are
        /// torn down and rebuilt, so a half-open pair never survives. The SSH connect runs first
        /// and must succeed before SFTP is tried.
        /// </summary>
        public RestoreSshResult Connect(TimeSpan timeout, CancellationToken cancellationToken)
        {
            ThrowIfDisposed();
            if (_sshClient != null && _sshClient.IsConnected &&
                _sftpClient != null && _sftpClient.IsConnected)
            {
                return RestoreSshResult.Succeeded(RestoreSshStage.Connection);
            }

            // Both clients are released before the cancellation check, so even a cancelled call
            // leaves no stale client behind.
            SafeDispose(ref _sftpClient);
            SafeDispose(ref _sshClient);
            if (cancellationToken.IsCancellationRequested)
            {
                return RestoreSshResult.Cancelled(RestoreSshStage.Connection);
            }

            try
            {
                _sshClient = new SshClient(CreateConnectionInfo(timeout));
                // The interrupt disposes and clears the SSH client if the connect overruns the
                // deadline or is cancelled. RunBounded returns without waiting for the connect
                // task to finish.
                RestoreSshResult sshConnect = RunBounded(
                    () => _sshClient.Connect(),
                    RestoreSshStage.Connection,
                    timeout,
                    cancellationToken,
                    () => SafeDispose(ref _sshClient));
                if (!sshConnect.Success)
                {
                    return sshConnect;
                }

                // SFTP uses a second, separate session with its own connection info and prompt
                // handler.
                _sftpClient = new SftpClient(CreateConnectionInfo(timeout));
                RestoreSshResult sftpConnect = RunBounded(
                    () => _sftpClient.Connect(),
                    RestoreSshStage.Connection,
                    timeout,
                    cancellationToken,
                    () => SafeDispose(ref _sftpClient));
                if (!sftpConnect.Success)
                {
                    // A failed SFTP connect also drops the working SSH client. The next Connect
                    // then starts from nothing instead of reusing half a pair.
                    SafeDispose(ref _sshClient);
                    return sftpConnect;
                }

                return RestoreSshResult.Succeeded(RestoreSshStage.Connection);
            }
            catch (SshAuthenticationException ex)
            {
                return RestoreSshResult.Failed(RestoreSshStage.Authentication, Sanitize(ex.Message));
            }
            catch (Exception ex)
            {
                return RestoreSshResult.Failed(RestoreSshStage.Connection, Sanitize(ex.Message));
            }
        }

        /// <summary>
        /// Needs a prior successful Connect. Without one it reports the Connection stage with exit
        /// code -1, whatever stage was passed. It polls like RunBounded, but on timeout or cancel
        /// it calls CancelAsync on the command only and leaves the SSH client in place.
        /// </summary>
        public RestoreSshCommandResult Execute(
            string command,
            RestoreSshStage stage,
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            ThrowIfDisposed();
            if (_sshClient == null || !_sshClient.IsConnected)
            {
                return RestoreSshCommandResult.Failed(RestoreSshStage.Connection, -1, string.Empty, "SSH is not connected");
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return RestoreSshCommandResult.Cancelled(stage);
            }

            try
            {
                using (SshCommand shellCommand = _sshClient.CreateCommand(command))
                {
                    IAsyncResult async = shellCommand.BeginExecute();
                    // The deadline starts after BeginExecute returns, so time spent starting the
                    // command is not counted.
                    DateTime deadline = DateTime.UtcNow.Add(timeout);
                    while (!async.IsCompleted)
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            shellCommand.CancelAsync();
                            return RestoreSshCommandResult.Cancelled(stage);
                        }

                        if (DateTime.UtcNow >= deadline)
                        {
                            shellCommand.CancelAsync();
                            return RestoreSshCommandResult.Timeout(stage);
                        }

                        async.AsyncWaitHandle.WaitOne(PollMilliseconds);
                    }

                    // Standard output is returned as is. Only standard error passes through
                    // Sanitize. Exit status 0 means success; any other status is passed through as
                    // the failure code.
                    string output = shellCommand.EndExecute(async) ?? string.Empty;
                    string error = Sanitize(shellCommand.Error);
                    return shellCommand.ExitStatus == 0
                        ? RestoreSshCommandResult.Succeeded(stage, output, error)
                        : RestoreSshCommandResult.Failed(stage, shellCommand.ExitStatus, output, error);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from CreateCommand or EndExecute, becomes exit code
                // -1 with empty output.
                return RestoreSshCommandResult.Failed(stage, -1, string.Empty, Sanitize(ex.Message));
            }
        }

        /// <summary>
        /// File.Create creates the local file or truncates an existing one when the task starts. A
        /// failed, timed-out or cancelled download leaves whatever was written so far.
        /// </summary>
        public RestoreSshResult Download(
            string remotePath,
            string localPath,
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            return Transfer(
                () =>
                {
                    using (FileStream output = File.Create(localPath))
                    {
                        _sftpClient.DownloadFile(remotePath, output);
                    }
                },
                RestoreSshStage.DownloadConfig,
                timeout,
                cancellationToken);
        }

        /// <summary>
        /// The third argument lets UploadFile overwrite an existing remote file at remotePath.
        /// </summary>
        public RestoreSshResult Upload(
            string localPath,
            string remotePath,
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            return Transfer(
                () =>
                {
                    using (FileStream input = File.OpenRead(localPath))
                    {
                        _sftpClient.UploadFile(input, remotePath, true);
                    }
                },
                RestoreSshStage.UploadConfig,
                timeout,
                cancellationToken);
        }

        /// <summary>
        /// Buffers the whole remote file in memory. The result flags are checked in order:
        /// cancelled, then timed out, then failed. A failure keeps the original stage, which can be
        /// Connection when SFTP is not connected, or Authentication.
        /// </summary>
        public RestoreSshContentResult DownloadContent(
            string remotePath,
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            using (MemoryStream output = new MemoryStream())
            {
                RestoreSshResult result = Transfer(
                    () => _sftpClient.DownloadFile(remotePath, output),
                    RestoreSshStage.DownloadConfig,
                    timeout,
                    cancellationToken);
                if (result.Success)
                {
                    // ToArray copies the buffered bytes before the using block disposes the
                    // stream.
                    return RestoreSshContentResult.Succeeded(RestoreSshStage.DownloadConfig, output.ToArray());
                }

                return result.Canceled
                    ? RestoreSshContentResult.Cancelled(RestoreSshStage.DownloadConfig)
                    : result.TimedOut
                        ? RestoreSshContentResult.Timeout(RestoreSshStage.DownloadConfig)
                        : RestoreSshContentResult.Failed(result.Stage, result.Message);
            }
        }

        public RestoreSshResult UploadContent(
            byte[] content,
            string remotePath,
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            // Null content uploads an empty remote file instead of failing.
            byte[] bytes = content ?? new byte[0];
            return Transfer(
                () =>
                {
                    using (MemoryStream input = new MemoryStream(bytes, false))
                    {
                        _sftpClient.UploadFile(input, remotePath, true);
                    }
                },
                RestoreSshStage.UploadConfig,
                timeout,
                cancellationToken);
        }

        /// <summary>
        /// Shared guard and runner for all four SFTP operations. For example, after an upload times
        /// out, the interrupt nulls _sftpClient. The next Download returns "SFTP is not connected",
        /// and the next Connect sees the missing client and rebuilds both sessions.
        /// </summary>
        private RestoreSshResult Transfer(
            Action action,
            RestoreSshStage stage,
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            ThrowIfDisposed();
            if (_sftpClient == null || !_sftpClient.IsConnected)
            {
                return RestoreSshResult.Failed(RestoreSshStage.Connection, "SFTP is not connected");
            }

            return RunBounded(
                action,
                stage,
                timeout,
                cancellationToken,
                () => SafeDispose(ref _sftpClient));
        }

        /// <summary>
        /// Runs a blocking action on the thread pool and waits in 50 ms slices until it completes,
        /// the token is cancelled, or the deadline passes. Cancellation is checked before the
        /// deadline, so when both apply the result is Cancelled. A zero timeout times out on the
        /// first pass unless the task has already completed. A timeout that pushes UtcNow past
        /// DateTime.MaxValue makes Add throw ArgumentOutOfRangeException.
        /// </summary>
        private RestoreSshResult RunBounded(
            Action action,
            RestoreSshStage stage,
            TimeSpan timeout,
            CancellationToken cancellationToken,
            Action interrupt)
        {
            Task task = Task.Run(action);
            DateTime deadline = DateTime.UtcNow.Add(timeout);
            while (!task.IsCompleted)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    // The interrupt is the only way to stop the blocking call. After it runs, this
                    // method returns without waiting for the task.
                    interrupt();
                    return RestoreSshResult.Cancelled(stage);
                }

                if (DateTime.UtcNow >= deadline)
                {
                    interrupt();
                    return RestoreSshResult.Timeout(stage);
                }

                ((IAsyncResult)task).AsyncWaitHandle.WaitOne(PollMilliseconds);
            }

            if (task.IsFaulted)
            {
                // Task faults arrive wrapped in an AggregateException, so the base exception is
                // unwrapped to get the library's own error. An authentication failure is reported
                // under the Authentication stage whatever stage the caller passed.
                Exception error = task.Exception == null ? null : task.Exception.GetBaseException();
                if (error is SshAuthenticationException)
                {
                    return RestoreSshResult.Failed(
                        RestoreSshStage.Authentication,
                        Sanitize(error.Message));
                }

                return RestoreSshResult.Failed(stage, Sanitize(error == null ? "operation failed" : error.Message));
            }

            return RestoreSshResult.Succeeded(stage);
        }

        /// <summary>
        /// Fills in the stored password only for prompts whose text contains "password" in any
        /// letter case. Any other prompt is left without a response.
        /// </summary>
        private void HandleAuthenticationPrompt(object sender, AuthenticationPromptEventArgs args)
        {
            foreach (AuthenticationPrompt prompt in args.Prompts)
            {
                if (prompt.Request.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    prompt.Response = _password;
                }
            }
        }

        /// <summary>
        /// Masks the password before flattening line breaks and cutting to 512 characters, so the
        /// cut never lands on unmasked password text. For example, with password "abc", "bad
        /// abc\r\nretry" becomes "bad ***  retry", with two spaces where CR and LF were.
        /// </summary>
        private string Sanitize(string message)
        {
            string value = message ?? string.Empty;
            if (!string.IsNullOrEmpty(_password))
            {
                value = value.Replace(_password, "***");
            }

            value = value.Replace("\r", " ").Replace("\n", " ");
            return value.Length <= 512 ? value : value.Substring(0, 512);
        }

        private static void SafeDispose<T>(ref T client) where T : class, IDisposable
        {
            // The field passed by ref is swapped to null atomically, so an interrupt racing with
            // Dispose releases a given client at most once.
            T current = Interlocked.Exchange(ref client, null);
            if (current == null)
            {
                return;
            }

            try
            {
                current.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Connect, Execute and every transfer call this first, so any use after Dispose throws
        /// instead of touching released clients.
        /// </summary>
        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("RestoreSshTransport");
            }
        }

        /// <summary>
        /// Repeated calls return early. The SFTP client is released before the SSH client.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            SafeDispose(ref _sftpClient);
            SafeDispose(ref _sshClient);
        }
    }

    /// <summary>
    /// One target disk. After ValidateDirectVmx, ControllerType is one of scsi, nvme, sata or ide
    /// in lowercase, and DiskType is a normalized type name. RemotePath must be a .vmdk file
    /// directly inside the spec's remote directory.
    /// </summary>
    public sealed class RestoreSshDiskSpec
    {
        public string LogicalId { get; set; }
        public string ControllerType { get; set; }
        public string VirtualDevice { get; set; }
        public int BusNumber { get; set; }
        public int UnitNumber { get; set; }
        public long SizeKilobytes { get; set; }
        public string DiskType { get; set; }
        public string RemotePath { get; set; }
    }

    /// <summary>
    /// Build turns ControllerType plus BusNumber into a VMX key prefix such as "scsi0".
    /// VirtualDevice is written only when it is not blank.
    /// </summary>
    public sealed class RestoreSshControllerSpec
    {
        public string LogicalId { get; set; }
        public string ControllerType { get; set; }
        public string VirtualDevice { get; set; }
        public int BusNumber { get; set; }
    }

    /// <summary>
    /// Build gathers BootClass values into bios.bootOrder. VmxDevice is used only for entries whose
    /// class is "hdd".
    /// </summary>
    public sealed class RestoreSshBootDeviceSpec
    {
        public string BootClass { get; set; }
        public string VmxDevice { get; set; }
    }

    public sealed class RestoreSshNetworkSpec
    {
        public string LogicalId { get; set; }
        public string AdapterType { get; set; }
        public string BackingKind { get; set; }
        public string TargetNetworkName { get; set; }
        public bool Connected { get; set; }
        public bool StartConnected { get; set; }
    }

    public sealed class RestoreSshCdromSpec
    {
        public string LogicalId { get; set; }
        public string ControllerType { get; set; }
        public int BusNumber { get; set; }
        public int UnitNumber { get; set; }
        public string BackingPath { get; set; }
        public bool Connected { get; set; }
        public bool StartConnected { get; set; }
    }

    /// <summary>
    /// The constructor creates every list and the list setters are private. Build can therefore
    /// iterate them without null checks, and callers fill the lists instead of replacing them.
    /// </summary>
    public sealed class RestoreSshVmSpec
    {
        public RestoreSshVmSpec()
        {
            ExtraConfigLines = new System.Collections.Generic.List<string>();
            NetworkConfigLines = new System.Collections.Generic.List<string>();
            Controllers = new System.Collections.Generic.List<RestoreSshControllerSpec>();
            Disks = new System.Collections.Generic.List<RestoreSshDiskSpec>();
            Networks = new System.Collections.Generic.List<RestoreSshNetworkSpec>();
            Cdroms = new System.Collections.Generic.List<RestoreSshCdromSpec>();
            BootOrder = new System.Collections.Generic.List<RestoreSshBootDeviceSpec>();
        }

        public string InventoryName { get; set; }
        public RestoreV3LogContext LogContext { get; set; }
        public RestoreV3EventContext ProvisioningEventContext { get; set; }
        public string VmDirectoryName { get; set; }
        public string RemoteDirectoryPath { get; set; }
        public string RemoteVmxPath { get; set; }
        public string LocalSourceVmxPath { get; set; }
        public int CpuCount { get; set; }
        public long MemoryMegabytes { get; set; }
        public string HardwareVersion { get; set; }
        public string GuestId { get; set; }
        public string VmxGuestOs { get; set; }
        public string Firmware { get; set; }
        public bool SecureBootEnabled { get; set; }
        public bool UploadSourceNvram { get; set; }
        /// <summary>
        /// Build copies only the guestOS, firmware and uefi.secureBoot.enabled keys from these
        /// lines. Lines must be in key = value form or Build throws.
        /// </summary>
        public System.Collections.Generic.List<string> ExtraConfigLines { get; private set; }
        /// <summary>
        /// Copied into the VMX except the generated address keys. Any addressType key is forced to
        /// "generated".
        /// </summary>
        public System.Collections.Generic.List<string> NetworkConfigLines { get; private set; }
        public System.Collections.Generic.List<RestoreSshControllerSpec> Controllers { get; private set; }
        public System.Collections.Generic.List<RestoreSshDiskSpec> Disks { get; private set; }
        public System.Collections.Generic.List<RestoreSshNetworkSpec> Networks { get; private set; }
        public System.Collections.Generic.List<RestoreSshCdromSpec> Cdroms { get; private set; }
        public System.Collections.Generic.List<RestoreSshBootDeviceSpec> BootOrder { get; private set; }
    }

    /// <summary>
    /// Immutable outcome of a provisioning run. Message is never null, and VmId is carried on both
    /// success and failure.
    /// </summary>
    public sealed class RestoreSshProvisioningResult
    {
        private RestoreSshProvisioningResult(
            bool success,
            RestoreSshStage stage,
            string message,
            int vmId,
            bool canceled,
            bool timedOut)
        {
            Success = success;
            Stage = stage;
            Message = message ?? string.Empty;
            VmId = vmId;
            Canceled = canceled;
            TimedOut = timedOut;
        }

        public bool Success { get; private set; }
        public RestoreSshStage Stage { get; private set; }
        public string Message { get; private set; }
        public int VmId { get; private set; }
        public bool Canceled { get; private set; }
        public bool TimedOut { get; private set; }

        /// <summary>
        /// Without an explicit stage, success is reported at the AttachDisk stage.
        /// </summary>
        public static RestoreSshProvisioningResult Succeeded(int vmId)
        {
            return Succeeded(vmId, RestoreSshStage.AttachDisk);
        }

        public static RestoreSshProvisioningResult Succeeded(int vmId, RestoreSshStage stage)
        {
            return new RestoreSshProvisioningResult(true, stage, string.Empty, vmId, false, false);
        }

        /// <summary>
        /// Copies the stage, message and the cancelled and timed-out flags from the transport
        /// result.
        /// </summary>
        public static RestoreSshProvisioningResult Failed(RestoreSshResult result, int vmId)
        {
            return new RestoreSshProvisioningResult(
                false,
                result.Stage,
                result.Message,
                vmId,
                result.Canceled,
                result.TimedOut);
        }

        public static RestoreSshProvisioningResult Failed(
            RestoreSshStage stage,
            string message,
            int vmId)
        {
            return new RestoreSshProvisioningResult(false, stage, message, vmId, false, false);
        }

        /// <summary>
        /// A non-blank diagnostic is joined to the transport message with "; ". For example, "timed
        /// out" and "disk missing" give "timed out; disk missing".
        /// </summary>
        public static RestoreSshProvisioningResult Failed(
            RestoreSshResult result,
            int vmId,
            string appendedDiagnostic)
        {
            string message = result.Message;
            if (!string.IsNullOrWhiteSpace(appendedDiagnostic))
            {
                message = message + "; " + appendedDiagnostic;
            }

            return new RestoreSshProvisioningResult(
                false,
                result.Stage,
                message,
                vmId,
                result.Canceled,
                result.TimedOut);
        }
    }

    /// <summary>
    /// Throws InvalidOperationException at the first problem found. On success it has also
    /// rewritten each disk's ControllerType and DiskType into normalized form.
    /// </summary>
    internal static class RestoreSshVmSpecValidator
    {
        internal static void ValidateDirectVmx(RestoreSshVmSpec spec)
        {
            if (spec == null)
            {
                throw new ArgumentNullException("spec");
            }

            if (string.IsNullOrWhiteSpace(spec.LocalSourceVmxPath))
            {
                throw new InvalidOperationException("local source VMX is required");
            }

            // The VMX path and every disk path are later checked as direct children of this
            // directory, so it must pass first.
            if (!IsSafeRemoteDirectory(spec.RemoteDirectoryPath))
            {
                throw new InvalidOperationException("remote VM directory is invalid");
            }

            if (!IsDirectChild(spec.RemoteDirectoryPath, spec.RemoteVmxPath, ".vmx"))
            {
                throw new InvalidOperationException("remote VMX path is invalid");
            }

            if (spec.Disks == null || spec.Disks.Count == 0)
            {
                throw new InvalidOperationException("at least one target disk is required");
            }

            // Logical IDs are compared case-sensitively. Addresses ignore case, although the
            // controller part is already lowercased.
            var logicalIds = new HashSet<string>(StringComparer.Ordinal);
            var addresses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (RestoreSshDiskSpec disk in spec.Disks)
            {
                if (disk == null)
                {
                    throw new InvalidOperationException("target disk is required");
                }

                if (disk.SizeKilobytes <= 0)
                {
                    throw new InvalidOperationException("target disk size is invalid");
                }

                // Blank logical IDs are skipped, so any number of disks may omit one. Only
                // repeated non-blank IDs are rejected.
                if (!string.IsNullOrWhiteSpace(disk.LogicalId) && !logicalIds.Add(disk.LogicalId))
                {
                    throw new InvalidOperationException("target disk logical ID is duplicated");
                }

                string controller = (disk.ControllerType ?? string.Empty).Trim().ToLowerInvariant();
                if (controller != "scsi" && controller != "nvme" && controller != "sata" && controller != "ide")
                {
                    throw new InvalidOperationException("target disk controller is invalid");
                }

                // Unit 7 is rejected only for scsi controllers. Negative bus or unit numbers are
                // rejected for every controller.
                if (disk.BusNumber < 0 || disk.UnitNumber < 0 || (controller == "scsi" && disk.UnitNumber == 7))
                {
                    throw new InvalidOperationException("target disk address is invalid");
                }

                // Example: controller "scsi", bus 0, unit 1 gives the address "scsi:0:1". A second
                // disk with the same triple fails.
                string address = controller + ":" +
                                 disk.BusNumber.ToString(CultureInfo.InvariantCulture) + ":" +
                                 disk.UnitNumber.ToString(CultureInfo.InvariantCulture);
                if (!addresses.Add(address))
                {
                    throw new InvalidOperationException("target disk address is duplicated");
                }

                if (!IsDirectChild(spec.RemoteDirectoryPath, disk.RemotePath, ".vmdk"))
                {
                    throw new InvalidOperationException("target disk path is invalid");
                }

                // These write-backs change the caller's disk objects. Build lowercases
                // ControllerType without a null check, so it depends on a non-null value here.
                disk.ControllerType = controller;
                disk.DiskType = NormalizeDiskType(disk.DiskType);
            }
        }

        /// <summary>
        /// Blank or null becomes "thin". Known names are matched after trimming and lowercasing, so
        /// " ZeroedThick " returns "zeroedthick". Any other name throws.
        /// </summary>
        internal static string NormalizeDiskType(string diskType)
        {
            string normalized = (diskType ?? string.Empty).Trim().ToLowerInvariant();
            if (normalized.Length == 0)
            {
                return "thin";
            }

            if (normalized == "thin" || normalized == "zeroedthick" || normalized == "eagerzeroedthick")
            {
                return normalized;
            }

            throw new InvalidOperationException("unsupported disk type");
        }

        /// <summary>
        /// The path must start with "/vmfs/volumes/", have no trailing slash, backslash, "..", or
        /// control character. "/vmfs/volumes/ds1/vm1" passes and "/vmfs/volumes/ds1/vm1/" fails.
        /// ".." is refused anywhere, even inside a name such as "a..b".
        /// </summary>
        internal static bool IsSafeRemoteDirectory(string path)
        {
            if (string.IsNullOrWhiteSpace(path) ||
                !path.StartsWith("/vmfs/volumes/", StringComparison.Ordinal) ||
                path.Contains("..") ||
                path.IndexOf('\\') >= 0 ||
                path.EndsWith("/", StringComparison.Ordinal))
            {
                return false;
            }

            foreach (char character in path)
            {
                if (char.IsControl(character))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Example: directory "/vmfs/volumes/ds1/vm1" with path "/vmfs/volumes/ds1/vm1/vm1.vmx"
        /// leaves the file name "vm1.vmx", which passes. Any further slash in that remainder means
        /// a subdirectory and fails. The extension check ignores case, so ".VMDK" is accepted.
        /// </summary>
        private static bool IsDirectChild(string directory, string path, string requiredExtension)
        {
            string prefix = directory + "/";
            if (string.IsNullOrWhiteSpace(path) ||
                !path.StartsWith(prefix, StringComparison.Ordinal) ||
                !path.EndsWith(requiredExtension, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string fileName = path.Substring(prefix.Length);
            if (fileName.Length == 0 ||
                fileName.Contains("..") ||
                fileName.IndexOf('/') >= 0 ||
                fileName.IndexOf('\\') >= 0)
            {
                return false;
            }

            foreach (char character in fileName)
            {
                if (char.IsControl(character))
                {
                    return false;
                }
            }

            return true;
        }
    }

    internal static class RestoreVmxBuilder
    {
        /// <summary>
        /// Takes only .encoding, config.version and, when the spec has no hardware version,
        /// virtualHW.version from the source lines. Every other output line comes from the spec or
        /// from fixed values. Lines appear in the order their keys were first set. Malformed source
        /// lines or missing required keys throw InvalidOperationException.
        /// </summary>
        internal static string[] Build(IEnumerable<string> sourceLines, RestoreSshVmSpec spec)
        {
            if (sourceLines == null)
            {
                throw new ArgumentNullException("sourceLines");
            }

            if (spec == null)
            {
                throw new ArgumentNullException("spec");
            }

            Dictionary<string, string> source = Parse(sourceLines);
            string encoding = RequireNonEmpty(source, ".encoding");
            string configVersion = RequirePositiveVersion(source, "config.version");
            // A spec value such as "vmx-19" becomes "19". A blank spec value falls back to the
            // source virtualHW.version.
            string hardwareVersion = string.IsNullOrWhiteSpace(spec.HardwareVersion)
                ? RequirePositiveVersion(source, "virtualHW.version")
                : RequireValidHwVersion(spec.HardwareVersion);

            var output = new List<string>();
            var indexes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            Set(output, indexes, ".encoding", QuoteVmx(encoding));
            Set(output, indexes, "config.version", QuoteVmx(configVersion));
            Set(output, indexes, "virtualHW.version", QuoteVmx(hardwareVersion));
            Set(output, indexes, "displayName", QuoteVmx(spec.InventoryName));
            Set(output, indexes, "numvcpus", QuoteVmx(spec.CpuCount.ToString(CultureInfo.InvariantCulture)));
            Set(output, indexes, "memSize", QuoteVmx(spec.MemoryMegabytes.ToString(CultureInfo.InvariantCulture)));
            // These PCI bridge lines are fixed and written for every VM, whatever the source file
            // contains.
            Set(output, indexes, "pciBridge0.present", "\"TRUE\"");
            foreach (int pciBridge in new[] { 4, 5, 6, 7 })
            {
                string prefix = "pciBridge" + pciBridge;
                Set(output, indexes, prefix + ".present", "\"TRUE\"");
                Set(output, indexes, prefix + ".virtualDev", "\"pcieRootPort\"");
                Set(output, indexes, prefix + ".functions", "\"8\"");
            }

            // Values from these three keys are copied raw, with their original quoting, not
            // re-quoted. A later line for the same key replaces the earlier one in place.
            foreach (string line in spec.ExtraConfigLines)
            {
                Setting setting = ParseSetting(line);
                if (setting == null)
                {
                    continue;
                }

                if (setting.Key.Equals("guestOS", StringComparison.OrdinalIgnoreCase) ||
                    setting.Key.Equals("firmware", StringComparison.OrdinalIgnoreCase) ||
                    setting.Key.Equals("uefi.secureBoot.enabled", StringComparison.OrdinalIgnoreCase))
                {
                    Set(output, indexes, setting.Key, setting.Value);
                }
            }

            // Records each controller prefix already declared, so disks and CD-ROMs on a declared
            // bus do not declare it again. For a bus with no controller entry, the first disk on
            // it decides virtualDev.
            var controllerKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (RestoreSshControllerSpec controller in spec.Controllers)
            {
                string prefix = (controller.ControllerType ?? string.Empty).ToLowerInvariant() +
                                controller.BusNumber.ToString(CultureInfo.InvariantCulture);
                controllerKeys.Add(prefix);
                Set(output, indexes, prefix + ".present", "\"TRUE\"");
                if (!string.IsNullOrWhiteSpace(controller.VirtualDevice))
                {
                    Set(output, indexes, prefix + ".virtualDev", QuoteVmx(controller.VirtualDevice));
                }
            }

            foreach (RestoreSshDiskSpec disk in spec.Disks)
            {
                string prefix = disk.ControllerType.ToLowerInvariant() +
                                disk.BusNumber.ToString(CultureInfo.InvariantCulture);
                if (controllerKeys.Add(prefix))
                {
                    Set(output, indexes, prefix + ".present", "\"TRUE\"");
                    if (!string.IsNullOrWhiteSpace(disk.VirtualDevice))
                    {
                        Set(output, indexes, prefix + ".virtualDev", QuoteVmx(disk.VirtualDevice));
                    }
                }

                // Example: a scsi disk on bus 0, unit 1 produces the keys "scsi0:1.present",
                // "scsi0:1.fileName" and "scsi0:1.deviceType" = "scsi-hardDisk". Only the file
                // name is written, since validation keeps each disk in the VMX's own directory.
                string deviceKey = prefix + ":" + disk.UnitNumber.ToString(CultureInfo.InvariantCulture);
                Set(output, indexes, deviceKey + ".present", "\"TRUE\"");
                Set(output, indexes, deviceKey + ".fileName", QuoteVmx(RemoteFileName(disk.RemotePath)));
                Set(output, indexes, deviceKey + ".deviceType", QuoteVmx(disk.ControllerType.ToLowerInvariant() + "-hardDisk"));
            }

            foreach (string line in spec.NetworkConfigLines)
            {
                Setting setting = ParseSetting(line);
                if (setting == null)
                {
                    continue;
                }

                // Stored generated-address keys are dropped, and any addressType key below is
                // forced to "generated". Every other network line is copied raw.
                if (setting.Key.EndsWith(".generatedAddress", StringComparison.OrdinalIgnoreCase) ||
                    setting.Key.EndsWith(".generatedAddressOffset", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (setting.Key.EndsWith(".addressType", StringComparison.OrdinalIgnoreCase))
                {
                    Set(output, indexes, setting.Key, "\"generated\"");
                    continue;
                }

                Set(output, indexes, setting.Key, setting.Value);
            }

            foreach (RestoreSshCdromSpec cdrom in spec.Cdroms)
            {
                // ControllerType has no null fallback here, so a CD-ROM with no controller type
                // throws NullReferenceException.
                string prefix = cdrom.ControllerType.ToLowerInvariant() + cdrom.BusNumber;
                if (controllerKeys.Add(prefix))
                {
                    Set(output, indexes, prefix + ".present", "\"TRUE\"");
                }

                string deviceKey = prefix + ":" + cdrom.UnitNumber;
                Set(output, indexes, deviceKey + ".present", "\"TRUE\"");
                // Each CD-ROM is written as a raw client device that does not connect at power-on.
                // The spec's backing path and connection flags are not read here.
                Set(output, indexes, deviceKey + ".deviceType", "\"cdrom-raw\"");
                Set(output, indexes, deviceKey + ".clientDevice", "\"TRUE\"");
                Set(output, indexes, deviceKey + ".startConnected", "\"FALSE\"");
            }

            // Classes keep the order of their first appearance, and repeats are dropped. Every hdd
            // entry is kept. Example: hdd scsi0:0, cdrom, hdd scsi0:1 gives bios.bootOrder
            // "hdd,cdrom" and bios.hddOrder "scsi0:0,scsi0:1".
            if (spec.BootOrder.Count > 0)
            {
                var bootClasses = new List<string>();
                var hddDevices = new List<string>();
                foreach (RestoreSshBootDeviceSpec boot in spec.BootOrder)
                {
                    if (!bootClasses.Contains(boot.BootClass, StringComparer.OrdinalIgnoreCase))
                    {
                        bootClasses.Add(boot.BootClass);
                    }

                    if (string.Equals(boot.BootClass, "hdd", StringComparison.OrdinalIgnoreCase))
                    {
                        hddDevices.Add(boot.VmxDevice);
                    }
                }

                Set(output, indexes, "bios.bootOrder", QuoteVmx(string.Join(",", bootClasses.ToArray())));
                if (hddDevices.Count > 0)
                {
                    Set(output, indexes, "bios.hddOrder", QuoteVmx(string.Join(",", hddDevices.ToArray())));
                }
            }

            return output.ToArray();
        }

        /// <summary>
        /// Keys are matched ignoring case. When a key appears more than once, the last value wins.
        /// </summary>
        private static Dictionary<string, string> Parse(IEnumerable<string> lines)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in lines)
            {
                Setting setting = ParseSetting(line);
                if (setting != null)
                {
                    result[setting.Key] = setting.Value;
                }
            }

            return result;
        }

        /// <summary>
        /// Blank lines and lines starting with "#" return null. Otherwise the line is split at the
        /// first "=", so values may contain "=". The key and value are trimmed, and quotes stay in
        /// the value: memSize = "4096" gives the value "\"4096\"". "=x" and "key =" both throw.
        /// </summary>
        private static Setting ParseSetting(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                return null;
            }

            if (line.TrimStart(Array.Empty<char>()).StartsWith("#", StringComparison.Ordinal))
            {
                return null;
            }

            int equals = line.IndexOf('=');
            if (equals <= 0)
            {
                throw new InvalidOperationException("invalid VMX setting");
            }

            string key = line.Substring(0, equals).Trim();
            string value = line.Substring(equals + 1).Trim();
            if (key.Length == 0 || value.Length == 0)
            {
                throw new InvalidOperationException("invalid VMX setting");
            }

            return new Setting(key, value);
        }

        /// <summary>
        /// A missing key and a value that is empty after unquoting and trimming both throw. For
        /// example, .encoding = "" is reported as invalid.
        /// </summary>
        private static string RequireNonEmpty(Dictionary<string, string> settings, string key)
        {
            string value;
            if (!settings.TryGetValue(key, out value))
            {
                throw new InvalidOperationException(key + " is required");
            }

            value = Unquote(value).Trim();
            if (value.Length == 0)
            {
                throw new InvalidOperationException(key + " is invalid");
            }

            return value;
        }

        /// <summary>
        /// Returns the parsed number in invariant form, so a quoted "08" becomes "8". Zero,
        /// negative numbers and non-numeric text throw.
        /// </summary>
        private static string RequirePositiveVersion(Dictionary<string, string> settings, string key)
        {
            string raw = RequireNonEmpty(settings, key);
            int version;
            if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out version) || version <= 0)
            {
                throw new InvalidOperationException(key + " is invalid");
            }

            return version.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// An optional "vmx-" prefix is stripped in any letter case. "vmx-19" gives "19", while
        /// "vmx-0" and "19a" throw.
        /// </summary>
        private static string RequireValidHwVersion(string value)
        {
            string normalized = value.Trim();
            if (normalized.StartsWith("vmx-", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring(4);
            }

            int version;
            if (!int.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out version) || version <= 0)
            {
                throw new InvalidOperationException("virtualHW.version is invalid");
            }

            return version.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The first Set for a key appends a line and records its position. Later Sets replace that
        /// line in place, which keeps the original order. The index is case-insensitive, so
        /// "guestOS" and "guestos" share one line, written with the latest key spelling.
        /// </summary>
        private static void Set(
            IList<string> lines,
            IDictionary<string, int> indexes,
            string key,
            string value)
        {
            string line = key + " = " + value;
            int index;
            if (indexes.TryGetValue(key, out index))
            {
                lines[index] = line;
                return;
            }

            indexes.Add(key, lines.Count);
            lines.Add(line);
        }

        /// <summary>
        /// Returns the text after the last "/", or the whole path when it has no slash.
        /// </summary>
        private static string RemoteFileName(string path)
        {
            int slash = path.LastIndexOf('/');
            return slash < 0 ? path : path.Substring(slash + 1);
        }

        /// <summary>
        /// Strips one pair of outer double quotes after trimming. Escaped quotes inside the value
        /// are left as they are.
        /// </summary>
        private static string Unquote(string value)
        {
            string trimmed = (value ?? string.Empty).Trim();
            if (trimmed.Length >= 2 && trimmed[0] == '"' && trimmed[trimmed.Length - 1] == '"')
            {
                return trimmed.Substring(1, trimmed.Length - 2);
            }

            return trimmed;
        }

        /// <summary>
        /// Backslashes are escaped before quotes. Reversing the order would double the backslashes
        /// added for quotes. Example: a"b becomes "a\"b". A null value, such as a missing
        /// InventoryName, throws.
        /// </summary>
        private static string QuoteVmx(string value)
        {
            if (value == null)
            {
                throw new InvalidOperationException("VMX value is required");
            }

            return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Key and value of one parsed VMX line. The value keeps any surrounding quotes.
        /// </summary>
        private sealed class Setting
        {
            internal Setting(string key, string value)
            {
                Key = key;
                Value = value;
            }

            internal string Key { get; private set; }
            internal string Value { get; private set; }
        }
    }
}
