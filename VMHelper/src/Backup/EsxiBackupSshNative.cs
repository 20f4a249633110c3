/*
 * Wraps an SSH/SFTP connection to a host for backup work and edits VMX configuration text to turn
 * change block tracking on or off. The transport opens a fresh client for every call from the same
 * stored credentials and turns each exception into a result object, so callers never see a thrown
 * exception from it. The VMX editor is pure string-in/string-out: it finds the disks that carry a
 * .vmdk file name, derives the set of ctkEnabled keys those disks need, and then either classifies
 * their values or rewrites them. The snapshot parser reads text listings of a snapshot tree to
 * find the ID of a newly created snapshot by comparing listings taken before and after.
 */
namespace VMHelper.Backup
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using Renci.SshNet;
    using Renci.SshNet.Common;

    /// <summary>
    /// Holds only connection settings and no open client; each public method connects, does one
    /// operation and disposes, so instances can be reused across calls.
    /// </summary>
    public sealed class EsxiBackupSshTransport : IEsxiBackupSshTransport
    {
        private readonly string _host;
        private readonly int _port;
        private readonly string _username;
        private readonly string _password;

        public EsxiBackupSshTransport(string host, int port, string username, string password)
        {
            _host = host;
            _port = port;
            _username = username;
            _password = password;
        }

        /// <summary>
        /// Offers password authentication first and keyboard-interactive second, both built from
        /// the same stored password, so hosts that accept only one of them still authenticate.
        /// </summary>
        internal ConnectionInfo CreateConnectionInfo()
        {
            PasswordAuthenticationMethod password = new PasswordAuthenticationMethod(_username, _password);
            KeyboardInteractiveAuthenticationMethod keyboard = new KeyboardInteractiveAuthenticationMethod(_username);
            keyboard.AuthenticationPrompt += this.HandleAuthenticationPrompt;
            return new ConnectionInfo(_host, _port, _username, password, keyboard);
        }

        /// <summary>
        /// Connects and disconnects without running anything; an authentication failure is reported
        /// under stage "authentication", and any other error under "connection".
        /// </summary>
        public EsxiBackupSshResult TestConnection()
        {
            try
            {
                using (SshClient client = new SshClient(this.CreateConnectionInfo()))
                {
                    client.Connect();
                    client.Disconnect();
                }
                return EsxiBackupSshResult.Succeeded("connection");
            }
            catch (SshAuthenticationException ex)
            {
                return this.Failure("authentication", ex);
            }
            catch (Exception ex)
            {
                return this.Failure("connection", ex);
            }
        }

        /// <summary>
        /// A command that runs but exits non-zero is not an exception: it is reported as
        /// "CommandFailed" with its sanitized stderr and real exit status, while thrown errors
        /// carry exit status -1.
        /// </summary>
        public EsxiBackupSshCommandResult Execute(string command)
        {
            try
            {
                using (SshClient client = new SshClient(this.CreateConnectionInfo()))
                {
                    client.Connect();
                    using (SshCommand sshCommand = client.CreateCommand(command))
                    {
                        string output = sshCommand.Execute();
                        if (sshCommand.ExitStatus != 0)
                        {
                            return EsxiBackupSshCommandResult.Failed(
                                "command",
                                "CommandFailed",
                                this.Sanitize(sshCommand.Error),
                                sshCommand.ExitStatus);
                        }
                        return EsxiBackupSshCommandResult.Succeeded(output);
                    }
                }
            }
            catch (SshAuthenticationException ex)
            {
                return this.CommandFailure("authentication", ex);
            }
            catch (Exception ex)
            {
                return this.CommandFailure("command", ex);
            }
        }

        /// <summary>
        /// The local file is created or truncated before the SFTP connection opens, and the remote
        /// bytes are streamed straight into it.
        /// </summary>
        public EsxiBackupSshResult DownloadFile(string remotePath, string localPath)
        {
            try
            {
                using (SftpClient client = new SftpClient(this.CreateConnectionInfo()))
                using (FileStream file = File.Create(localPath))
                {
                    client.Connect();
                    client.DownloadFile(remotePath, file);
                    client.Disconnect();
                }
                return EsxiBackupSshResult.Succeeded("download");
            }
            catch (SshAuthenticationException ex)
            {
                return this.Failure("authentication", ex);
            }
            catch (Exception ex)
            {
                return this.Failure("download", ex);
            }
        }

        /// <summary>
        /// The true argument lets the upload overwrite an existing remote file at remotePath.
        /// </summary>
        public EsxiBackupSshResult UploadFile(string localPath, string remotePath)
        {
            try
            {
                using (SftpClient client = new SftpClient(this.CreateConnectionInfo()))
                using (FileStream file = File.OpenRead(localPath))
                {
                    client.Connect();
                    client.UploadFile(file, remotePath, true);
                    client.Disconnect();
                }
                return EsxiBackupSshResult.Succeeded("upload");
            }
            catch (SshAuthenticationException ex)
            {
                return this.Failure("authentication", ex);
            }
            catch (Exception ex)
            {
                return this.Failure("upload", ex);
            }
        }

        /// <summary>
        /// Answers only the keyboard-interactive prompts whose text contains "password" in any
        /// case; any other prompt is left without a response.
        /// </summary>
        private void HandleAuthenticationPrompt(object sender, AuthenticationPromptEventArgs args)
        {
            foreach (var prompt in args.Prompts)
            {
                if (prompt.Request.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    prompt.Response = _password;
                }
            }
        }

        /// <summary>
        /// Stage names the step that failed, errorType is the exception's short type name, and the
        /// message passes through Sanitize.
        /// </summary>
        private EsxiBackupSshResult Failure(string stage, Exception ex)
        {
            return EsxiBackupSshResult.Failed(stage, ex.GetType().Name, this.Sanitize(ex.Message));
        }

        private EsxiBackupSshCommandResult CommandFailure(string stage, Exception ex)
        {
            return EsxiBackupSshCommandResult.Failed(stage, ex.GetType().Name, this.Sanitize(ex.Message), -1);
        }

        /// <summary>
        /// Masks every occurrence of the stored password with "***", flattens CR and LF to spaces
        /// so the message stays on one line, and cuts it to 512 characters. A null message becomes
        /// empty.
        /// </summary>
        private string Sanitize(string message)
        {
            string sanitized = message ?? string.Empty;
            if (!string.IsNullOrEmpty(_password))
            {
                sanitized = sanitized.Replace(_password, "***");
            }

            sanitized = sanitized.Replace("\r", " ").Replace("\n", " ");
            return sanitized.Length <= 512 ? sanitized : sanitized.Substring(0, 512);
        }
    }

    /// <summary>
    /// Both patterns accept the bus types scsi, sata, ide and nvme with a bus:unit pair such as
    /// scsi0:1, and both ignore case.
    /// </summary>
    public static class EsxiBackupVmxEditor
    {
        // Only explicit disk files define required per-disk CBT keys. Other disk-like
        // keys, such as deltaDiskType, must not participate in this classification.
        private static readonly Regex DiskFilePattern = new Regex(
            @"^\s*(?<device>(?:scsi|sata|ide|nvme)\d+:\d+)\.fileName\s*=\s*""[^""]+\.vmdk""",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches a whole line holding either the global ctkEnabled key or a per-device key, with
        /// a quoted TRUE or FALSE value only; any other value or any trailing text after the
        /// closing quote makes the line unmatched.
        /// </summary>
        private static readonly Regex CbtPattern = new Regex(
            @"^\s*(?<key>(?:(?:scsi|sata|ide|nvme)\d+:\d+\.)?ctkEnabled)\s*=\s*""(?<value>TRUE|FALSE)""\s*$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// A missing or FALSE global key gives Disabled unless some disk key is TRUE, which makes
        /// it Inconsistent; a TRUE global key gives Enabled only when every disk key is TRUE. For
        /// example, global TRUE, scsi0:0 TRUE and scsi0:1 absent gives Inconsistent.
        /// </summary>
        public static EsxiBackupSshCbtState ReadCbtState(string vmxContents)
        {
            if (vmxContents == null)
            {
                throw new ArgumentNullException("vmxContents");
            }

            // The required list always starts with "ctkEnabled", so the dictionary lookup below
            // cannot miss; the disk values are taken from the remaining keys.
            IList<string> requiredKeys = RequiredKeys(vmxContents);
            Dictionary<string, bool?> values = ReadValues(vmxContents, requiredKeys);
            bool? global = values["ctkEnabled"];
            IList<bool?> disks = requiredKeys
                .Where(key => !key.Equals("ctkEnabled", StringComparison.OrdinalIgnoreCase))
                .Select(key => values[key])
                .ToList();

            if (!global.HasValue)
            {
                return disks.Any(value => value.HasValue && value.Value)
                    ? EsxiBackupSshCbtState.Inconsistent
                    : EsxiBackupSshCbtState.Disabled;
            }
            if (!global.Value)
            {
                return disks.Any(value => value.HasValue && value.Value)
                    ? EsxiBackupSshCbtState.Inconsistent
                    : EsxiBackupSshCbtState.Disabled;
            }

            return disks.All(value => value.HasValue && value.Value)
                ? EsxiBackupSshCbtState.Enabled
                : EsxiBackupSshCbtState.Inconsistent;
        }

        /// <summary>
        /// Rewrites the first line of each required key in place as key = "TRUE" or "FALSE" with
        /// the required key's casing, drops its later duplicates, and appends any required key that
        /// no line held. CBT lines for devices without a .vmdk file name are left untouched.
        /// </summary>
        public static string SetCbtEnabled(string vmxContents, bool enabled)
        {
            if (vmxContents == null)
            {
                throw new ArgumentNullException("vmxContents");
            }

            // If CRLF appears anywhere, every output line is joined with CRLF; otherwise LF is
            // used.
            string newline = vmxContents.Contains("\r\n") ? "\r\n" : "\n";
            bool trailingNewline = vmxContents.EndsWith("\n", StringComparison.Ordinal)
                || vmxContents.EndsWith("\r", StringComparison.Ordinal);
            // Dropping the final empty element stops the join from doubling the trailing newline,
            // which is re-added once at the end.
            List<string> lines = NormalizedLines(vmxContents, trailingNewline);
            IList<string> requiredKeys = RequiredKeys(vmxContents);
            HashSet<string> required = new HashSet<string>(requiredKeys, StringComparer.OrdinalIgnoreCase);
            HashSet<string> existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> output = new List<string>(lines.Count + requiredKeys.Count);
            string value = enabled ? "TRUE" : "FALSE";

            foreach (string line in lines)
            {
                Match match = CbtPattern.Match(line);
                // A line whose value is not a quoted TRUE or FALSE does not match, so it stays as
                // it is and its key is appended again below with the new value.
                if (!match.Success || !required.Contains(match.Groups["key"].Value))
                {
                    output.Add(line);
                    continue;
                }

                // CanonicalKey cannot fail here because the key was just found, ignoring case, in
                // the required set built from the same list.
                string key = CanonicalKey(requiredKeys, match.Groups["key"].Value);
                // existing records keys already written, so a second line for the same key adds
                // nothing to the output and is thereby removed.
                if (existing.Add(key))
                {
                    output.Add(key + " = \"" + value + "\"");
                }
            }

            // Missing keys are appended in required order: the global key first, then devices in
            // the order their disk files appear.
            foreach (string key in requiredKeys)
            {
                if (existing.Add(key))
                {
                    output.Add(key + " = \"" + value + "\"");
                }
            }

            string changed = string.Join(newline, output);
            return trailingNewline ? changed + newline : changed;
        }

        /// <summary>
        /// Returns the caller's own string instance when enabling changes nothing, so a caller can
        /// tell by comparison that no write is needed.
        /// </summary>
        public static string EnsureCbtEnabled(string vmxContents)
        {
            string enabled = SetCbtEnabled(vmxContents, true);
            return enabled.Equals(vmxContents, StringComparison.Ordinal) ? vmxContents : enabled;
        }

        /// <summary>
        /// Builds "ctkEnabled" plus one lowercase device key per distinct disk with a .vmdk file
        /// name; for example, SCSI0:1.fileName = "a.vmdk" yields "scsi0:1.ctkEnabled", and a repeat
        /// of that device adds nothing.
        /// </summary>
        private static IList<string> RequiredKeys(string vmxContents)
        {
            List<string> keys = new List<string> { "ctkEnabled" };
            foreach (string line in NormalizedLines(vmxContents, removeTrailingEmpty: false))
            {
                Match match = DiskFilePattern.Match(line);
                if (!match.Success)
                {
                    continue;
                }

                string key = match.Groups["device"].Value.ToLowerInvariant() + ".ctkEnabled";
                if (!keys.Contains(key, StringComparer.OrdinalIgnoreCase))
                {
                    keys.Add(key);
                }
            }

            return keys;
        }

        /// <summary>
        /// Every required key starts as null, meaning unset. Repeated lines with the same value
        /// keep that value, but a key seen with both TRUE and FALSE ends as null so it counts as
        /// unset; keys outside the required set are ignored.
        /// </summary>
        private static Dictionary<string, bool?> ReadValues(string vmxContents, IEnumerable<string> requiredKeys)
        {
            Dictionary<string, bool?> values = requiredKeys.ToDictionary(
                key => key,
                _ => (bool?)null,
                StringComparer.OrdinalIgnoreCase);
            HashSet<string> ambiguousKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in NormalizedLines(vmxContents, removeTrailingEmpty: false))
            {
                Match match = CbtPattern.Match(line);
                if (!match.Success)
                {
                    continue;
                }

                string key = match.Groups["key"].Value;
                if (!values.ContainsKey(key))
                {
                    continue;
                }

                bool value = match.Groups["value"].Value.Equals("TRUE", StringComparison.OrdinalIgnoreCase);
                bool? existing = values[key];
                if (existing.HasValue && existing.Value != value)
                {
                    ambiguousKeys.Add(key);
                    continue;
                }

                // Once a key has conflicted, later lines for it must not restore a value before
                // the final reset below.
                if (!ambiguousKeys.Contains(key))
                {
                    values[key] = value;
                }
            }

            foreach (string key in ambiguousKeys)
            {
                values[key] = null;
            }

            return values;
        }

        /// <summary>
        /// CRLF and lone CR are both turned into LF before splitting, so text with mixed line
        /// endings yields the same lines.
        /// </summary>
        private static List<string> NormalizedLines(string vmxContents, bool removeTrailingEmpty)
        {
            List<string> lines = vmxContents.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').ToList();
            if (removeTrailingEmpty && lines.Count > 0 && lines[lines.Count - 1].Length == 0)
            {
                lines.RemoveAt(lines.Count - 1);
            }
            return lines;
        }

        /// <summary>
        /// Returns the required list's spelling of a key that matched ignoring case, for example
        /// "scsi0:0.ctkEnabled" for "SCSI0:0.CTKENABLED".
        /// </summary>
        private static string CanonicalKey(IEnumerable<string> requiredKeys, string key)
        {
            return requiredKeys.First(candidate => candidate.Equals(key, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Name is never null; a null argument is stored as an empty string.
    /// </summary>
    public sealed class EsxiSnapshotInfo
    {
        public EsxiSnapshotInfo(int id, string name)
        {
            this.Id = id;
            this.Name = name ?? string.Empty;
        }

        public int Id { get; private set; }
        public string Name { get; private set; }
    }

    public static class EsxiSnapshotCommandParser
    {
        /// <summary>
        /// Returns true with an empty list when the trimmed output is exactly "No snapshots";
        /// otherwise the result is true only if a "Get Snapshot:" line is present, even though the
        /// list is filled either way. Each "Snapshot Id" must follow a "Snapshot Name".
        /// </summary>
        public static bool TryParseSnapshotTree(string output, out IList<EsxiSnapshotInfo> snapshots)
        {
            snapshots = new List<EsxiSnapshotInfo>();
            if (string.IsNullOrWhiteSpace(output))
            {
                return false;
            }

            string normalized = output.Trim();
            if (normalized.Equals("No snapshots", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string[] lines = output.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            bool header = lines.Any(line => line.Trim().Equals("Get Snapshot:", StringComparison.OrdinalIgnoreCase));
            string pendingName = null;
            foreach (string raw in lines)
            {
                // Trims the tree-drawing dashes and bars from the start so that nested entries
                // such as "--|-Snapshot Id: 3" still parse as key and value.
                string line = raw.Trim().TrimStart('-', '|');
                int separator = line.IndexOf(':');
                if (separator < 0)
                {
                    continue;
                }

                string key = line.Substring(0, separator).Trim();
                string value = line.Substring(separator + 1).Trim();
                if (key.Equals("Snapshot Name", StringComparison.OrdinalIgnoreCase))
                {
                    pendingName = value;
                }
                else if (key.Equals("Snapshot Id", StringComparison.OrdinalIgnoreCase))
                {
                    int id;
                    // An ID with no pending name, or one that is not an integer, rejects the whole
                    // listing and clears any snapshots already collected.
                    if (pendingName == null || !int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                    {
                        snapshots = new List<EsxiSnapshotInfo>();
                        return false;
                    }
                    snapshots.Add(new EsxiSnapshotInfo(id, pendingName));
                    pendingName = null;
                }
            }

            // A name left without its ID also makes the listing unusable.
            if (pendingName != null)
            {
                snapshots = new List<EsxiSnapshotInfo>();
                return false;
            }
            return header;
        }

        /// <summary>
        /// A snapshot counts as created only if its ID is absent from the before listing and its
        /// name matches exactly, ordinal and case-sensitive. For example, before IDs {1, 2} and
        /// after {1, 2, 3 "nightly", 4 "nightly"} give two matches and therefore false.
        /// </summary>
        public static bool TryFindCreated(string beforeOutput, string afterOutput, string snapshotName, out int snapshotId)
        {
            snapshotId = -1;
            IList<EsxiSnapshotInfo> before;
            IList<EsxiSnapshotInfo> after;
            if (!TryParseSnapshotTree(beforeOutput, out before) || !TryParseSnapshotTree(afterOutput, out after))
            {
                return false;
            }

            var beforeIds = new HashSet<int>(before.Select(snapshot => snapshot.Id));
            var matches = after.Where(snapshot => !beforeIds.Contains(snapshot.Id)
                && snapshot.Name.Equals(snapshotName, StringComparison.Ordinal)).ToArray();
            if (matches.Length != 1)
            {
                return false;
            }
            snapshotId = matches[0].Id;
            return true;
        }

        /// <summary>
        /// Is false when the listing does not parse, not only when the ID is absent.
        /// </summary>
        public static bool ContainsSnapshotId(string output, int snapshotId)
        {
            IList<EsxiSnapshotInfo> snapshots;
            return TryParseSnapshotTree(output, out snapshots)
                && snapshots.Any(snapshot => snapshot.Id == snapshotId);
        }
    }

    /// <summary>
    /// Adds the ID of the created snapshot and whether quiescing was used to the base
    /// success/failure result.
    /// </summary>
    public sealed class EsxiBackupSshSnapshotResult : EsxiBackupSshResult
    {
        private EsxiBackupSshSnapshotResult(bool success, string stage, string errorType,
            string errorMessage, int snapshotId, bool quiesce)
            : base(success, stage, errorType, errorMessage)
        {
            this.SnapshotId = snapshotId;
            this.Quiesce = quiesce;
        }

        public int SnapshotId { get; private set; }
        public bool Quiesce { get; private set; }

        public static EsxiBackupSshSnapshotResult Succeeded(int snapshotId)
        {
            return new EsxiBackupSshSnapshotResult(true, "snapshot-create", string.Empty, string.Empty, snapshotId, false);
        }

        public static EsxiBackupSshSnapshotResult Succeeded(int snapshotId, bool quiesce)
        {
            return new EsxiBackupSshSnapshotResult(true, "snapshot-create", string.Empty, string.Empty, snapshotId, quiesce);
        }

        /// <summary>
        /// A failed result always carries SnapshotId -1 and Quiesce false.
        /// </summary>
        public static EsxiBackupSshSnapshotResult Failed(string stage, string errorType, string errorMessage)
        {
            return new EsxiBackupSshSnapshotResult(false, stage, errorType, errorMessage, -1, false);
        }
    }
}
