/*
 * Drives ESXi backup work through an SSH transport by running vim-cmd commands and checking their
 * output. ProbeCapabilities checks the connection, that the VM exists, and that the snapshot list
 * parses. CBT reads and changes go through WithDownloadedVmx, which finds the VMX path, downloads
 * it to a temp file, runs an action and deletes the file. SetCbtEnabled also uploads the edit,
 * reloads the VM and reads the state back. Snapshot create and remove send the command, then poll
 * snapshot.get until the change shows. Failures return as stage-tagged results; apart from
 * argument checks, nothing is thrown.
 */
namespace VMHelper.Backup
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;

    public sealed class EsxiBackupSshClient : IEsxiBackupSshClient
    {
        private readonly IEsxiBackupSshTransport _transport;
        /// <summary>
        /// Number of snapshot.get polls after a create or remove. The defaults, 60 attempts with a
        /// 1000 ms delay, allow about a minute.
        /// </summary>
        private readonly int _pollAttempts;
        private readonly int _pollDelayMilliseconds;

        public EsxiBackupSshClient(IEsxiBackupSshTransport transport)
            : this(transport, 60, 1000)
        {
        }

        /// <summary>
        /// At least one attempt is required; a zero delay is allowed.
        /// </summary>
        public EsxiBackupSshClient(IEsxiBackupSshTransport transport, int pollAttempts, int pollDelayMilliseconds)
        {
            if (transport == null)
            {
                throw new ArgumentNullException("transport");
            }

            _transport = transport;
            if (pollAttempts <= 0)
            {
                throw new ArgumentOutOfRangeException("pollAttempts");
            }

            if (pollDelayMilliseconds < 0)
            {
                throw new ArgumentOutOfRangeException("pollDelayMilliseconds");
            }

            _pollAttempts = pollAttempts;
            _pollDelayMilliseconds = pollDelayMilliseconds;
        }

        /// <summary>
        /// Stops at the first failing step and returns connection or VM-list failures as they are,
        /// keeping the transport's own stage. The parsed snapshot list is discarded; only a
        /// successful parse counts.
        /// </summary>
        public EsxiBackupSshResult ProbeCapabilities(int vmId)
        {
            var connect = _transport.TestConnection();
            if (!connect.Success)
            {
                return connect;
            }

            var vms = _transport.Execute("vim-cmd vmsvc/getallvms");
            if (!vms.Success)
            {
                return vms;
            }
            if (!ContainsVmId(vms.Output, vmId))
            {
                return EsxiBackupSshResult.Failed("vm-lookup", "VmNotFound", "The requested VM id was not returned by vim-cmd.");
            }

            var snapshots = _transport.Execute("vim-cmd vmsvc/snapshot.get " + vmId);
            if (!snapshots.Success)
            {
                return EsxiBackupSshResult.Failed("snapshot-query", snapshots.ErrorType, snapshots.ErrorMessage);
            }

            IList<EsxiSnapshotInfo> ignored;
            if (!EsxiSnapshotCommandParser.TryParseSnapshotTree(snapshots.Output, out ignored))
            {
                return EsxiBackupSshResult.Failed("snapshot-query", "UnexpectedOutput", "Snapshot query returned an unrecognized response.");
            }

            return EsxiBackupSshResult.Succeeded("snapshot-query");
        }

        public EsxiBackupSshResult EnsureCbtEnabled(int vmId)
        {
            return SetCbtEnabled(vmId, true);
        }

        /// <summary>
        /// If a step fails or the callback throws, WithDownloadedVmx returns a plain base result.
        /// The cast then yields null, and a failed state result with Unknown state is built from
        /// it.
        /// </summary>
        public EsxiBackupSshCbtStateResult ReadCbtState(int vmId)
        {
            var result = WithDownloadedVmx(vmId, (remotePath, localPath) =>
            {
                var vmx = File.ReadAllText(localPath, Encoding.UTF8);
                return EsxiBackupSshCbtStateResult.Succeeded(EsxiBackupVmxEditor.ReadCbtState(vmx));
            });
            var stateResult = result as EsxiBackupSshCbtStateResult;
            return stateResult ?? EsxiBackupSshCbtStateResult.Failed(result.Stage, result.ErrorType, result.ErrorMessage);
        }

        public EsxiBackupSshResult SetCbtEnabled(int vmId, bool enabled)
        {
            var editResult = WithDownloadedVmx(vmId, (remotePath, localPath) =>
            {
                var original = File.ReadAllText(localPath, Encoding.UTF8);
                var edited = EsxiBackupVmxEditor.SetCbtEnabled(original, enabled);
                // Unchanged text means the VMX already has the requested setting, so upload and
                // reload are skipped. The read-back below still runs.
                if (edited.Equals(original, StringComparison.Ordinal))
                {
                    return EsxiBackupSshResult.Succeeded("cbt");
                }

                // Written without a byte order mark.
                File.WriteAllText(localPath, edited, new UTF8Encoding(false));
                var upload = _transport.UploadFile(localPath, remotePath);
                if (!upload.Success)
                {
                    return CbtFailure(upload.ErrorType, upload.ErrorMessage);
                }

                // Reloads the VM after the upload so the host rereads the edited VMX.
                var reload = ReloadVmBySSH(vmId);
                if (!reload.Success)
                {
                    return CbtFailure(reload.ErrorType, reload.ErrorMessage);
                }

                return EsxiBackupSshResult.Succeeded("cbt");
            });
            if (!editResult.Success)
            {
                return editResult;
            }

            // Verification downloads the VMX a second time; any other state gives
            // VerificationMismatch.
            var state = ReadCbtState(vmId);
            if (!state.Success)
            {
                return state;
            }

            if (state.State != (enabled ? EsxiBackupSshCbtState.Enabled : EsxiBackupSshCbtState.Disabled))
            {
                return CbtFailure("VerificationMismatch", "CBT state does not match the requested value.");
            }

            return EsxiBackupSshResult.Succeeded("cbt");
        }

        public EsxiBackupSshSnapshotResult CreateSnapshot(int vmId, string snapshotName, bool quiesce)
        {
            IList<EsxiSnapshotInfo> before;
            EsxiBackupSshResult queryFailure;
            string beforeOutput;
            // The existing snapshot tree is captured first so a new snapshot can be told from
            // older ones.
            if (!TryQuerySnapshots(vmId, "snapshot-create", out before, out beforeOutput, out queryFailure))
            {
                return SnapshotFailure(queryFailure);
            }

            // The quoted name is passed as both snapshot name and description.
            var quotedName = QuoteShellArgument(snapshotName);
            var create = ExecuteSnapshotCreate(vmId, quotedName, quiesce);
            if (!create.Success)
            {
                return EsxiBackupSshSnapshotResult.Failed("snapshot-create", create.ErrorType, create.ErrorMessage);
            }

            // Each attempt queries again and compares raw before and after output. No sleep
            // follows the last attempt, so the wait is at most (attempts − 1) × delay: 59 s with
            // the defaults. Query failures in the loop are reported with stage "snapshot-create".
            for (var attempt = 0; attempt < _pollAttempts; attempt++)
            {
                IList<EsxiSnapshotInfo> after;
                EsxiBackupSshResult afterFailure;
                string afterOutput;
                if (!TryQuerySnapshots(vmId, "snapshot-create", out after, out afterOutput, out afterFailure))
                {
                    return SnapshotFailure(afterFailure);
                }

                int snapshotId;
                if (EsxiSnapshotCommandParser.TryFindCreated(beforeOutput, afterOutput, snapshotName, out snapshotId))
                {
                    return EsxiBackupSshSnapshotResult.Succeeded(snapshotId, quiesce);
                }

                if (attempt + 1 < _pollAttempts)
                {
                    Thread.Sleep(_pollDelayMilliseconds);
                }
            }

            return EsxiBackupSshSnapshotResult.Failed(
                "snapshot-create",
                "SnapshotNotObserved",
                "The newly created snapshot was not uniquely observed.");
        }

        public EsxiBackupSshResult RemoveSnapshot(int vmId, int snapshotId)
        {
            IList<EsxiSnapshotInfo> initial;
            EsxiBackupSshResult initialFailure;
            string ignoredOutput;
            if (!TryQuerySnapshots(vmId, "snapshot-remove", out initial, out ignoredOutput, out initialFailure))
            {
                return initialFailure;
            }
            // An id that is already gone counts as success, so removal can be repeated safely.
            if (!initial.Any(snapshot => snapshot.Id == snapshotId))
            {
                return EsxiBackupSshResult.Succeeded("snapshot-remove");
            }

            var remove = _transport.Execute("vim-cmd vmsvc/snapshot.remove " + vmId + " " + snapshotId);
            if (!remove.Success)
            {
                return EsxiBackupSshResult.Failed("snapshot-remove", remove.ErrorType, remove.ErrorMessage);
            }

            // Polls until the id disappears, with the same attempt and delay rules as creation.
            for (var attempt = 0; attempt < _pollAttempts; attempt++)
            {
                IList<EsxiSnapshotInfo> current;
                EsxiBackupSshResult queryFailure;
                string queryOutput;
                if (!TryQuerySnapshots(vmId, "snapshot-remove", out current, out queryOutput, out queryFailure))
                {
                    return queryFailure;
                }
                if (!current.Any(snapshot => snapshot.Id == snapshotId))
                {
                    return EsxiBackupSshResult.Succeeded("snapshot-remove");
                }

                if (attempt + 1 < _pollAttempts)
                {
                    Thread.Sleep(_pollDelayMilliseconds);
                }
            }

            return EsxiBackupSshResult.Failed(
                "snapshot-remove",
                "SnapshotStillPresent",
                "The requested snapshot id is still present after removal.");
        }

        private static bool ContainsVmId(string output, int vmId)
        {
            if (string.IsNullOrEmpty(output))
            {
                return false;
            }

            // The id must start a line and be followed by whitespace. For id 5, "5   web" matches,
            // but "15 web" and "50 web" do not.
            var pattern = @"(?m)^\s*" + Regex.Escape(vmId.ToString()) + @"\s+";
            return Regex.IsMatch(output, pattern, RegexOptions.CultureInvariant);
        }

        private EsxiBackupSshResult WithDownloadedVmx(int vmId, Func<string, string, EsxiBackupSshResult> action)
        {
            var vms = GetAllVmsBySSH();
            if (!vms.Success)
            {
                return CbtFailure(vms.ErrorType, vms.ErrorMessage);
            }

            string remotePath;
            if (!TryFindVmxRemotePath(vms.Output, vmId, out remotePath))
            {
                return CbtFailure("VmNotFound", "The requested VMX path was not returned by vim-cmd.");
            }

            // A new file name on each call keeps concurrent calls from sharing a temp file.
            var localPath = Path.Combine(Path.GetTempPath(), "acb-esxi-backup-" + Guid.NewGuid().ToString("N") + ".vmx");
            try
            {
                var download = _transport.DownloadFile(remotePath, localPath);
                if (!download.Success)
                {
                    return CbtFailure(download.ErrorType, download.ErrorMessage);
                }

                return action(remotePath, localPath);
            }
            catch (Exception exception)
            {
                // Exceptions, such as file errors inside the action, become "cbt" failures with
                // the exception type name and a one-line, trimmed message.
                return CbtFailure(exception.GetType().Name, SanitizeLocalMessage(exception.Message));
            }
            finally
            {
                // Delete errors are ignored so that cleanup cannot replace the result already
                // returned.
                try
                {
                    if (File.Exists(localPath))
                    {
                        File.Delete(localPath);
                    }
                }
                catch
                {
                }
            }
        }

        private EsxiBackupSshCommandResult GetAllVmsBySSH()
        {
            return _transport.Execute("vim-cmd vmsvc/getallvms");
        }

        private EsxiBackupSshCommandResult ReloadVmBySSH(int vmId)
        {
            return _transport.Execute("vim-cmd vmsvc/reload " + vmId);
        }

        private static bool TryFindVmxRemotePath(string output, int vmId, out string remotePath)
        {
            remotePath = string.Empty;
            if (string.IsNullOrEmpty(output))
            {
                return false;
            }

            // The lazy ".*?" stops at the first bracket on the VM's line, and the path ends at the
            // first ".vmx" followed by whitespace or line end. "12  web  [ds1] web/web.vmx  …"
            // gives "/vmfs/volumes/ds1/web/web.vmx".
            var pattern = @"(?m)^\s*" + Regex.Escape(vmId.ToString()) +
                          @"\s+.*?\[(?<datastore>[^\]]+)\]\s+(?<path>.+?\.vmx)(?:\s|$)";
            var match = Regex.Match(output, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!match.Success)
            {
                return false;
            }

            // Outer slashes are trimmed so the joined path has no doubled separators.
            var datastore = match.Groups["datastore"].Value.Trim().Trim('/');
            var path = match.Groups["path"].Value.Trim().TrimStart('/');
            if (datastore.Length == 0 || path.Length == 0)
            {
                return false;
            }

            remotePath = "/vmfs/volumes/" + datastore + "/" + path;
            return true;
        }

        /// <summary>
        /// Also returns the raw output, because TryFindCreated compares text, not the parsed list.
        /// On failure the stage is whatever the caller passes.
        /// </summary>
        private bool TryQuerySnapshots(
            int vmId,
            string failureStage,
            out IList<EsxiSnapshotInfo> snapshots,
            out string output,
            out EsxiBackupSshResult failure)
        {
            snapshots = new List<EsxiSnapshotInfo>();
            output = string.Empty;
            failure = null;
            var query = _transport.Execute("vim-cmd vmsvc/snapshot.get " + vmId);
            if (!query.Success)
            {
                failure = EsxiBackupSshResult.Failed(failureStage, query.ErrorType, query.ErrorMessage);
                return false;
            }

            output = query.Output;
            if (!EsxiSnapshotCommandParser.TryParseSnapshotTree(output, out snapshots))
            {
                failure = EsxiBackupSshResult.Failed(failureStage, "UnexpectedOutput", "Snapshot query returned an unrecognized response.");
                return false;
            }

            return true;
        }

        private static EsxiBackupSshResult CbtFailure(string errorType, string errorMessage)
        {
            return EsxiBackupSshResult.Failed("cbt", errorType, errorMessage);
        }

        private static EsxiBackupSshSnapshotResult SnapshotFailure(EsxiBackupSshResult failure)
        {
            // A null failure is reported as "Unknown"; the stage is always "snapshot-create".
            return EsxiBackupSshSnapshotResult.Failed(
                "snapshot-create",
                failure == null ? "Unknown" : failure.ErrorType,
                failure == null ? "Snapshot operation failed." : failure.ErrorMessage);
        }

        private static string QuoteShellArgument(string value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            // POSIX single quoting: each ' becomes '\'' so the shell sees one argument; it's
            // becomes 'it'\''s'.
            return "'" + value.Replace("'", "'\\''") + "'";
        }

        private EsxiBackupSshCommandResult ExecuteSnapshotCreate(int vmId, string quotedName, bool quiesce)
        {
            // Arguments are VM id, name, description, memory flag fixed at 0, and quiesce flag.
            return _transport.Execute(
                "vim-cmd vmsvc/snapshot.create " + vmId + " " + quotedName + " " + quotedName +
                " 0 " + (quiesce ? "1" : "0"));
        }

        private static string SanitizeLocalMessage(string message)
        {
            // Line breaks become spaces and the text is cut to 512 characters.
            var text = (message ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
            return text.Length <= 512 ? text : text.Substring(0, 512);
        }
    }
}
