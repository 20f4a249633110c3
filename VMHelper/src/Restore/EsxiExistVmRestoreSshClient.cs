/*
 * Edits VMX configuration text and uses those edits to restore into an existing VM over SSH. The
 * static editor treats each line as "key = value" after folding CRLF to LF, and keeps the input's
 * newline style in its output. It can remove settings under disk prefixes and rebuild
 * bios.hddOrder, or replace and add guest OS, hardware version, PCI bridge, CPU and memory
 * settings. The client downloads the remote VMX through the gateway into a temporary file, passes
 * the text to the editor, uploads the result over the same remote path and reloads the VM. Its
 * verification methods download the VMX again and test descriptors on the host, where exit status
 * 1 means the file is absent.
 */
namespace VMHelper.Restore
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Every method works on strings alone, with no SSH or file access, so the client calls these
    /// on downloaded text before uploading it.
    /// </summary>
    public static class ExistVmRestoreVmxEditor
    {
        /// <summary>
        /// Returns the text after the last '/' or '\', so "/vmfs/volumes/ds1/vm/disk.vmdk" gives
        /// "disk.vmdk", and a bare "disk.vmdk" comes back unchanged; null or empty input gives an
        /// empty string.
        /// </summary>
        public static string GetRelativeDiskFileName(string descriptorPath)
        {
            if (string.IsNullOrEmpty(descriptorPath))
            {
                return string.Empty;
            }

            // Taking the larger index picks whichever separator comes later, so mixed separators
            // work; the result is -1 when neither is present.
            var slash = Math.Max(
                descriptorPath.LastIndexOf('/'),
                descriptorPath.LastIndexOf('\\'));
            return slash >= 0
                ? descriptorPath.Substring(slash + 1)
                : descriptorPath;
        }

        /// <summary>
        /// Drops every line whose key starts with a selected disk prefix plus ".", drops any
        /// existing bios.hddOrder line, and appends a rebuilt one at the end. A disk is selected
        /// only if it is non-null and either has no descriptor path or the VMX holds exactly one
        /// fileName for its prefix naming the same file. A null disk list removes nothing, but the
        /// boot order line is still rewritten.
        /// </summary>
        public static string DetachDisks(
            string vmxContents,
            IList<ExistVmRestoreSshDisk> disks,
            IList<string> retainedBootDevices)
        {
            if (vmxContents == null)
            {
                throw new ArgumentNullException("vmxContents");
            }

            // Disks whose fileName points at a different file than their descriptor are filtered
            // out here, so that slot's settings stay in the output.
            var prefixes = new HashSet<string>(
                (disks ?? Array.Empty<ExistVmRestoreSshDisk>())
                    .Where(disk => disk != null
                        && (string.IsNullOrWhiteSpace(disk.DescriptorPath)
                            || ContainsDiskDescriptor(
                                vmxContents,
                                disk.VmxPrefix,
                                disk.DescriptorPath)))
                    .Select(x => x.VmxPrefix)
                    .Where(x => !string.IsNullOrWhiteSpace(x)),
                StringComparer.OrdinalIgnoreCase);
            // A single CRLF anywhere makes the whole output use CRLF.
            var newline = vmxContents.Contains("\r\n") ? "\r\n" : "\n";
            var lines = new List<string>();
            // The boot order is read before filtering, because the loop below removes the
            // bios.hddOrder line.
            var originalBootDevices = ReadBootDevices(vmxContents);
            var normalized = vmxContents.Replace("\r\n", "\n").Split(new[] { '\n' });
            foreach (var line in normalized)
            {
                var key = SettingKey(line);
                // Appending "." keeps prefix "scsi0:1" from matching keys such as
                // "scsi0:10.fileName".
                if (prefixes.Any(prefix => key.StartsWith(
                        prefix + ".",
                        StringComparison.OrdinalIgnoreCase)) ||
                    string.Equals(key, "bios.hddOrder", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                lines.Add(line);
            }

            // The ?? binds looser than the method chain, so a non-null retainedBootDevices is used
            // as given, unfiltered. Otherwise the original order loses the removed prefixes:
            // "scsi0:0,scsi0:1" with scsi0:1 detached becomes "scsi0:0". An empty list writes no
            // bios.hddOrder line at all.
            var remaining = retainedBootDevices ?? originalBootDevices
                .Where(x => !prefixes.Contains(x))
                .ToList();
            if (remaining.Count > 0)
            {
                lines.Add(
                    "bios.hddOrder = \""
                    + string.Join(",", remaining.ToArray())
                    + "\"");
            }

            // If the input ended with a newline, trailing CR and LF are trimmed and exactly one
            // newline is added back; otherwise the joined text is returned as is.
            var joined = string.Join(newline, lines);
            return vmxContents.EndsWith(newline, StringComparison.Ordinal)
                ? joined.TrimEnd('\r', '\n') + newline
                : joined;
        }

        /// <summary>
        /// Builds disks that carry only a prefix and no descriptor, so every disk slot found is
        /// removed unconditionally. Passing null boot devices makes DetachDisks rebuild the boot
        /// order from the file minus those slots.
        /// </summary>
        public static string DetachAllVirtualDisks(string vmxContents)
        {
            var prefixes = DiskPrefixes(vmxContents);
            return DetachDisks(
                vmxContents,
                prefixes.Select(x => new ExistVmRestoreSshDisk
                    {
                        VmxPrefix = x
                    }).ToList(),
                null);
        }

        /// <summary>
        /// True when at least one controller slot has a fileName ending in ".vmdk".
        /// </summary>
        public static bool ContainsVirtualDisk(string vmxContents)
        {
            return DiskPrefixes(vmxContents).Count > 0;
        }

        /// <summary>
        /// Sets only guest OS, hardware version and the PCI bridge settings; numvcpus and memsize
        /// lines are left untouched.
        /// </summary>
        public static string NormalizeConfiguration(
            string vmxContents,
            string vmxGuestOs,
            string hardwareVersion)
        {
            return NormalizeConfigWithCompute(
                vmxContents,
                vmxGuestOs,
                hardwareVersion,
                null,
                null);
        }

        /// <summary>
        /// Replaces the first line of each managed key in place, drops later lines with the same
        /// key, and appends keys the file lacks after all existing lines. All arguments are
        /// validated before any text is touched, so invalid input throws without partial output.
        /// </summary>
        public static string NormalizeConfigWithCompute(
            string vmxContents,
            string vmxGuestOs,
            string hardwareVersion,
            int? cpuCount,
            long? memoryMb)
        {
            if (vmxContents == null)
            {
                throw new ArgumentNullException("vmxContents");
            }

            if (string.IsNullOrWhiteSpace(vmxGuestOs))
            {
                throw new ArgumentException(
                    "VMX guestOS is required.",
                    "vmxGuestOs");
            }

            // Accepts both "19" and "vmx-19"; text that does not parse gives -1, and zero is
            // rejected along with negatives.
            var hardware = ParseHardwareVersion(hardwareVersion);
            if (hardware <= 0)
            {
                throw new ArgumentException(
                    "VMX hardware version is invalid.",
                    "hardwareVersion");
            }

            // The case-insensitive comparer lets a line written as "guestos" or "GuestOS" be
            // replaced rather than duplicated.
            var updates = new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase)
            {
                { "guestOS", Quote(vmxGuestOs) },
                { "virtualHW.version", Quote(hardware.ToString()) },
                { "pciBridge0.present", "\"TRUE\"" }
            };

            if (cpuCount.HasValue)
            {
                if (cpuCount.Value <= 0)
                {
                    throw new ArgumentOutOfRangeException("cpuCount");
                }
                // Invariant culture keeps the digits plain, such as "4", on any machine locale.
                updates["numvcpus"] = Quote(
                    cpuCount.Value.ToString(
                        System.Globalization.CultureInfo.InvariantCulture));
            }

            if (memoryMb.HasValue)
            {
                if (memoryMb.Value <= 0)
                {
                    throw new ArgumentOutOfRangeException("memoryMb");
                }
                updates["memsize"] = Quote(
                    memoryMb.Value.ToString(
                        System.Globalization.CultureInfo.InvariantCulture));
            }

            // Bridges 4 to 7 each get present, virtualDev and functions settings, which adds
            // twelve keys to the update set.
            foreach (var index in new[] { 4, 5, 6, 7 })
            {
                var prefix = "pciBridge" + index;
                updates[prefix + ".present"] = "\"TRUE\"";
                updates[prefix + ".virtualDev"] = "\"pcieRootPort\"";
                updates[prefix + ".functions"] = "\"8\"";
            }

            var newline = vmxContents.Contains("\r\n") ? "\r\n" : "\n";
            var endsWithNewline = vmxContents.EndsWith(
                newline,
                StringComparison.Ordinal);
            var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var output = new List<string>();
            foreach (var line in vmxContents
                .Replace("\r\n", "\n")
                .Split(new[] { '\n' }))
            {
                var key = SettingKey(line);
                string value;
                // Lines without a managed key, including blank lines and lines without '=', pass
                // through unchanged.
                if (!updates.TryGetValue(key, out value))
                {
                    output.Add(line);
                    continue;
                }

                // present.Add returns false for a key already written, which drops repeated lines.
                // The rewritten line keeps the key's spelling from the file but normalises the
                // spacing to "key = value".
                if (present.Add(key))
                {
                    output.Add(key + " = " + value);
                }
            }

            // Keys never seen in the file are appended here; the order follows dictionary
            // enumeration, not the order of the initializer.
            foreach (var update in updates)
            {
                if (present.Add(update.Key))
                {
                    output.Add(update.Key + " = " + update.Value);
                }
            }

            // Trailing newlines are always trimmed first and then exactly one is added back, only
            // when the input ended with one.
            var content = string.Join(newline, output).TrimEnd('\r', '\n');
            return endsWithNewline ? content + newline : content;
        }

        /// <summary>
        /// Reads only the first bios.hddOrder line: `bios.hddOrder = "scsi0:0, scsi0:1"` gives
        /// ["scsi0:0", "scsi0:1"]. Entries are trimmed and empty ones dropped. With no such line
        /// the result is an empty array.
        /// </summary>
        private static IList<string> ReadBootDevices(string vmxContents)
        {
            foreach (var line in (vmxContents ?? string.Empty)
                .Replace("\r\n", "\n")
                .Split(new[] { '\n' }))
            {
                if (!string.Equals(
                        SettingKey(line),
                        "bios.hddOrder",
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var equals = line.IndexOf('=');
                var raw = equals < 0
                    ? string.Empty
                    : line.Substring(equals + 1).Trim().Trim('"');
                return raw.Split(
                        new[] { ',' },
                        StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim())
                    .Where(x => x.Length > 0)
                    .ToList();
            }

            return Array.Empty<string>();
        }

        /// <summary>
        /// Collects slot prefixes from keys ending in ".fileName" whose value ends in ".vmdk". For
        /// example `scsi0:0.fileName = "disk.vmdk"` yields "scsi0:0", while a sata0:1 slot pointing
        /// at an .iso file is skipped. The set merges prefixes that differ only in case.
        /// </summary>
        private static IList<string> DiskPrefixes(string vmxContents)
        {
            var prefixes = new HashSet<string>(
                StringComparer.OrdinalIgnoreCase);
            foreach (var line in (vmxContents ?? string.Empty)
                .Replace("\r\n", "\n")
                .Split(new[] { '\n' }))
            {
                var key = SettingKey(line);
                if (!key.EndsWith(
                        ".fileName",
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var value = SettingValue(line);
                if (!value.EndsWith(".vmdk", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var prefix = key.Substring(
                    0,
                    key.Length - ".fileName".Length);
                if (IsVirtualDiskPrefix(prefix))
                {
                    prefixes.Add(prefix);
                }
            }

            return prefixes.ToList();
        }

        /// <summary>
        /// Requires the form "controllerN:M" with non-negative numbers, so "nvme0:3" passes, while
        /// "ethernet0" (no colon) and "scsi0:" (empty device) fail.
        /// </summary>
        private static bool IsVirtualDiskPrefix(string value)
        {
            var index = (value ?? string.Empty).LastIndexOf(':');
            // An index of 0 means the colon is first, so there is no controller part; a colon at
            // the end leaves no device number.
            if (index <= 0 || index == value.Length - 1)
            {
                return false;
            }

            int device;
            if (!int.TryParse(value.Substring(index + 1), out device) ||
                device < 0)
            {
                return false;
            }

            var controller = value.Substring(0, index);
            return HasNumberedPrefix(controller, "scsi") ||
                HasNumberedPrefix(controller, "sata") ||
                HasNumberedPrefix(controller, "ide") ||
                HasNumberedPrefix(controller, "nvme");
        }

        /// <summary>
        /// The text after the prefix must parse as a non-negative integer: "ide0" passes, while
        /// "scsi" alone fails because an empty string does not parse.
        /// </summary>
        private static bool HasNumberedPrefix(string value, string prefix)
        {
            if (!value.StartsWith(
                    prefix,
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            int index;
            return int.TryParse(value.Substring(prefix.Length), out index)
                && index >= 0;
        }

        /// <summary>
        /// Matches any setting under the prefix, not just fileName, so leftover lines such as
        /// "scsi0:1.present" count as the disk still being there.
        /// </summary>
        public static bool ContainsDisk(string vmxContents, string vmxPrefix)
        {
            return (vmxContents ?? string.Empty)
                .Replace("\r\n", "\n")
                .Split(new[] { '\n' })
                .Select(SettingKey)
                .Any(key => key.StartsWith(
                    (vmxPrefix ?? string.Empty) + ".",
                    StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// True only when exactly one fileName line exists for the prefix and its last path segment
        /// equals the descriptor's, ignoring case. Directories are ignored, so "/a/disk.vmdk"
        /// matches "disk.vmdk". Zero or duplicate fileName lines give false.
        /// </summary>
        public static bool ContainsDiskDescriptor(
            string vmxContents,
            string vmxPrefix,
            string descriptorPath)
        {
            var key = (vmxPrefix ?? string.Empty) + ".fileName";
            var values = (vmxContents ?? string.Empty)
                .Replace("\r\n", "\n")
                .Split(new[] { '\n' })
                .Where(line => string.Equals(
                    SettingKey(line),
                    key,
                    StringComparison.OrdinalIgnoreCase))
                .Select(SettingValue)
                .ToList();

            return values.Count == 1 && string.Equals(
                GetRelativeDiskFileName(values[0]),
                GetRelativeDiskFileName(descriptorPath),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Key is the trimmed text before the first '='; a line without '=' gives an empty key,
        /// which matches no managed setting or prefix.
        /// </summary>
        private static string SettingKey(string line)
        {
            var equals = (line ?? string.Empty).IndexOf('=');
            return equals >= 0
                ? line.Substring(0, equals).Trim()
                : string.Empty;
        }

        /// <summary>
        /// Outer quotes are stripped, but escape sequences inside the value are not decoded.
        /// </summary>
        private static string SettingValue(string line)
        {
            var equals = (line ?? string.Empty).IndexOf('=');
            return equals >= 0
                ? line.Substring(equals + 1).Trim().Trim('"')
                : string.Empty;
        }

        private static int ParseHardwareVersion(string value)
        {
            var text = (value ?? string.Empty).Trim();
            if (text.StartsWith(
                    "vmx-",
                    StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(4);
            }

            int parsed;
            return int.TryParse(text, out parsed) ? parsed : -1;
        }

        /// <summary>
        /// Backslashes are escaped before quotes, so the backslashes added for quotes are not
        /// doubled: a"b becomes "a\"b".
        /// </summary>
        private static string Quote(string value)
        {
            return "\""
                + (value ?? string.Empty)
                    .Replace("\\", "\\\\")
                    .Replace("\"", "\\\"")
                + "\"";
        }
    }

    /// <summary>
    /// Every operation starts from a fresh download of the remote VMX; no VMX text is kept between
    /// calls.
    /// </summary>
    public sealed class EsxiExistVmRestoreSshClient : IEsxiExistVmRestoreSshClient
    {
        private readonly RestoreSshCommandGateway _gateway;
        private readonly string _remoteVmxPath;
        /// <summary>
        /// Becomes true only after a successful Connect, so a failed connection is retried on the
        /// next call.
        /// </summary>
        private bool _connected;

        public EsxiExistVmRestoreSshClient(
            IRestoreSshTransport transport,
            string remoteVmxPath)
        {
            if (transport == null)
            {
                throw new ArgumentNullException("transport");
            }

            _remoteVmxPath = remoteVmxPath
                ?? throw new ArgumentNullException("remoteVmxPath");
            _gateway = new RestoreSshCommandGateway(
                transport,
                TimeSpan.FromSeconds(30),
                TimeSpan.FromMinutes(5),
                null);
        }

        /// <summary>
        /// Success here only shows that the remote VMX can be downloaded; the disks are handed to
        /// the result unchanged.
        /// </summary>
        public ExistVmRestoreSshPrecheckResult Precheck(
            int vmId,
            IList<ExistVmRestoreSshDisk> disks)
        {
            string ignored;
            var result = Download(out ignored);
            return result.Success
                ? ExistVmRestoreSshPrecheckResult.Succeeded(disks)
                : ExistVmRestoreSshPrecheckResult.Failed(result.Message);
        }

        /// <summary>
        /// Steps run in order: download, edit, write a temporary file, upload over the remote VMX,
        /// then reload. The first failing step's result is returned and later steps are skipped.
        /// The temporary file is deleted in every case, and delete errors are ignored.
        /// </summary>
        public RestoreSshResult DetachDisksAndReload(
            int vmId,
            IList<ExistVmRestoreSshDisk> disks,
            IList<string> retainedBootDevices)
        {
            string vmx;
            var download = Download(out vmx);
            if (!download.Success)
            {
                return download;
            }

            var temp = Path.GetTempFileName();
            try
            {
                File.WriteAllText(
                    temp,
                    ExistVmRestoreVmxEditor.DetachDisks(
                        vmx,
                        disks,
                        retainedBootDevices));
                var upload = _gateway.UploadVmxBySSH(
                    temp,
                    _remoteVmxPath,
                    System.Threading.CancellationToken.None);
                if (!upload.Success)
                {
                    return upload;
                }

                return _gateway.ReloadVMBySSH(
                    vmId,
                    System.Threading.CancellationToken.None);
            }
            finally
            {
                try { File.Delete(temp); }
                catch { }
            }
        }

        /// <summary>
        /// Connects first if needed; a connection failure is returned in place of the delete
        /// result.
        /// </summary>
        public RestoreSshResult DeleteVirtualDisk(string descriptorPath)
        {
            var connected = EnsureConnected();
            return connected.Success
                ? _gateway.DeleteVirtualDiskBySSH(
                    descriptorPath,
                    System.Threading.CancellationToken.None)
                : connected;
        }

        /// <summary>
        /// Fails on the first disk still found. A disk with a descriptor counts as present only
        /// when its slot holds exactly that file, so a slot now naming a different file passes. A
        /// disk without a descriptor counts as present if any setting under its prefix remains.
        /// </summary>
        public ExistVmRestoreSshVerifyResult VerifyDetached(
            int vmId,
            IList<ExistVmRestoreSshDisk> disks)
        {
            string vmx;
            var download = Download(out vmx);
            if (!download.Success)
            {
                return ExistVmRestoreSshVerifyResult.Failed(download.Message);
            }

            foreach (var disk in disks ?? Array.Empty<ExistVmRestoreSshDisk>())
            {
                var exact = string.IsNullOrWhiteSpace(disk.DescriptorPath)
                    ? ExistVmRestoreVmxEditor.ContainsDisk(
                        vmx,
                        disk.VmxPrefix)
                    : ExistVmRestoreVmxEditor.ContainsDiskDescriptor(
                        vmx,
                        disk.VmxPrefix,
                        disk.DescriptorPath);
                if (exact)
                {
                    return ExistVmRestoreSshVerifyResult.Failed(
                        "VMX still contains " + disk.LogicalId);
                }
            }

            return ExistVmRestoreSshVerifyResult.Succeeded();
        }

        /// <summary>
        /// Each disk must appear once in the VMX with a matching file name, and its descriptor must
        /// exist on the host. Exit status 1 from the existence test is reported as a missing
        /// descriptor; any other failure passes on the gateway message.
        /// </summary>
        public ExistVmRestoreSshVerifyResult VerifyRequired(
            int vmId,
            IList<ExistVmRestoreSshDisk> disks)
        {
            string vmx;
            var download = Download(out vmx);
            if (!download.Success)
            {
                return ExistVmRestoreSshVerifyResult.Failed(download.Message);
            }

            foreach (var disk in disks ?? Array.Empty<ExistVmRestoreSshDisk>())
            {
                if (!ExistVmRestoreVmxEditor.ContainsDiskDescriptor(
                        vmx,
                        disk.VmxPrefix,
                        disk.DescriptorPath))
                {
                    return ExistVmRestoreSshVerifyResult.Failed(
                        "Required VMX disk is missing or changed: "
                        + disk.LogicalId);
                }

                var query = _gateway.TestVirtualDiskExistsBySSH(
                    disk.DescriptorPath,
                    System.Threading.CancellationToken.None);
                if (!query.Success)
                {
                    return ExistVmRestoreSshVerifyResult.Failed(
                        query.ExitStatus == 1
                            ? "Required VMDK descriptor is missing: "
                                + disk.LogicalId
                            : query.Message);
                }
            }

            return ExistVmRestoreSshVerifyResult.Succeeded();
        }

        /// <summary>
        /// Runs VerifyDetached first, which downloads the VMX again, then requires each descriptor
        /// to be gone from the host.
        /// </summary>
        public ExistVmRestoreSshVerifyResult Verify(
            int vmId,
            IList<ExistVmRestoreSshDisk> disks)
        {
            var detached = VerifyDetached(vmId, disks);
            if (!detached.Success)
            {
                return detached;
            }

            foreach (var disk in disks ?? Array.Empty<ExistVmRestoreSshDisk>())
            {
                var query = _gateway.TestVirtualDiskExistsBySSH(
                    disk.DescriptorPath,
                    System.Threading.CancellationToken.None);
                // A successful existence test means the file is still there; only exit status 1
                // counts as the expected absent result, and every other status fails with the
                // gateway message.
                if (query.Success)
                {
                    return ExistVmRestoreSshVerifyResult.Failed(
                        "VMDK descriptor still exists: " + disk.LogicalId);
                }

                if (query.ExitStatus != 1)
                {
                    return ExistVmRestoreSshVerifyResult.Failed(query.Message);
                }
            }

            return ExistVmRestoreSshVerifyResult.Succeeded();
        }

        /// <summary>
        /// Queries snapshots, skips removal when there are none, removes them all, then queries
        /// again and requires an empty list. Output that cannot be parsed counts as failure both
        /// before and after removal.
        /// </summary>
        public ExistVmRestoreSshVerifyResult RemoveAllSnapshotsAndVerify(
            int vmId)
        {
            var connected = EnsureConnected();
            if (!connected.Success)
            {
                return ExistVmRestoreSshVerifyResult.Failed(
                    connected.Message);
            }

            var before = _gateway.QuerySnapshotsBySSH(
                vmId,
                System.Threading.CancellationToken.None);
            IList<VMHelper.Backup.EsxiSnapshotInfo> snapshots;
            if (!TryReadSnapshots(before, out snapshots))
            {
                return ExistVmRestoreSshVerifyResult.Failed(
                    SnapshotQueryFailure(before));
            }

            // With no snapshots, the method returns without issuing the remove command.
            if (snapshots.Count == 0)
            {
                return ExistVmRestoreSshVerifyResult.Succeeded();
            }

            var removed = _gateway.RemoveAllSnapshotsBySSH(
                vmId,
                System.Threading.CancellationToken.None);
            if (!removed.Success)
            {
                return ExistVmRestoreSshVerifyResult.Failed(removed.Message);
            }

            var after = _gateway.QuerySnapshotsBySSH(
                vmId,
                System.Threading.CancellationToken.None);
            if (!TryReadSnapshots(after, out snapshots))
            {
                return ExistVmRestoreSshVerifyResult.Failed(
                    SnapshotQueryFailure(after));
            }

            if (snapshots.Count != 0)
            {
                return ExistVmRestoreSshVerifyResult.Failed(
                    "Snapshots remain after SSH snapshot cleanup.");
            }

            return ExistVmRestoreSshVerifyResult.Succeeded();
        }

        /// <summary>
        /// snapshots starts as an empty list, so short-circuiting on a null or failed result still
        /// leaves a non-null list while returning false.
        /// </summary>
        private static bool TryReadSnapshots(
            RestoreSshCommandResult result,
            out IList<VMHelper.Backup.EsxiSnapshotInfo> snapshots)
        {
            snapshots = new List<VMHelper.Backup.EsxiSnapshotInfo>();
            return result != null
                && result.Success
                && VMHelper.Backup.EsxiSnapshotCommandParser
                    .TryParseSnapshotTree(
                        result.StandardOutput,
                        out snapshots);
        }

        /// <summary>
        /// Separates three cases: no result, a successful command whose output the parser rejected,
        /// and a failed command with its own message.
        /// </summary>
        private static string SnapshotQueryFailure(
            RestoreSshCommandResult result)
        {
            if (result == null)
            {
                return "Snapshot query returned no result.";
            }

            return result.Success
                ? "Snapshot query returned an unrecognized response."
                : result.Message;
        }

        /// <summary>
        /// vmx stays empty on any failure; the temporary file is read only after a successful
        /// download and is always deleted afterwards.
        /// </summary>
        private RestoreSshResult Download(out string vmx)
        {
            vmx = string.Empty;
            var connected = EnsureConnected();
            if (!connected.Success)
            {
                return connected;
            }

            var temp = Path.GetTempFileName();
            try
            {
                var result = _gateway.DownloadVmxBySSH(
                    _remoteVmxPath,
                    temp,
                    System.Threading.CancellationToken.None);
                if (result.Success)
                {
                    vmx = File.ReadAllText(temp);
                }

                return result;
            }
            finally
            {
                try { File.Delete(temp); }
                catch { }
            }
        }

        /// <summary>
        /// Once connected, returns a synthetic success for the Connection stage without contacting
        /// the host again.
        /// </summary>
        private RestoreSshResult EnsureConnected()
        {
            if (_connected)
            {
                return RestoreSshResult.Succeeded(RestoreSshStage.Connection);
            }

            var result = _gateway.Connect(System.Threading.CancellationToken.None);
            _connected = result.Success;
            return result;
        }
    }
}
