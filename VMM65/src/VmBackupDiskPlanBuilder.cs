/*
 * Turns a snapshot's disk and controller inventory into a backup plan: a transfer descriptor,
 * target file name and sector range list for each eligible disk, plus a record of each ineligible
 * disk. Build first checks controller and disk identities, then walks the disks in inventory
 * order. For each disk it reserves a unique target name through TargetName and StableTargetName
 * and builds the VDDK transfer parameters. For eligible disks it also derives ranges with
 * TryRanges, from the whole capacity, from nothing in mode 1, or from the validated changed
 * extents. Every exit goes through VmBackupDiskPlanResult's factories, so failures still carry the
 * partial plan, the disk count and the joined skipped paths.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GARVEVAN.SshIns;

namespace VMM65
{
    /// <summary>
    /// Outcome of a plan build. Success and failure both carry the disks planned and skipped so
    /// far, the count of disks examined and the joined skipped paths.
    /// </summary>
    internal sealed class VmBackupDiskPlanResult
    {
        private VmBackupDiskPlanResult()
        {
            Disks = new List<VmBackupDiskPlanItem>();
            SkippedDisks = new List<VmBackupSkippedDiskPlanItem>();
            ErrorMessage = string.Empty;
            CannotBackupDiskText = string.Empty;
        }

        internal bool Success { get; private set; }
        internal int ErrorCode { get; private set; }
        internal string ErrorMessage { get; private set; }
        internal IList<VmBackupDiskPlanItem> Disks { get; private set; }
        internal IList<VmBackupSkippedDiskPlanItem> SkippedDisks { get; private set; }
        internal int TotalCount { get; private set; }
        internal int SkippedCount { get; private set; }
        internal string CannotBackupDiskText { get; private set; }

        internal static VmBackupDiskPlanResult Succeeded(IList<VmBackupDiskPlanItem> disks,
            IList<VmBackupSkippedDiskPlanItem> skippedDisks,
            int totalCount, string cannotBackupDiskText)
        {
            return Create(true, 0, string.Empty, disks, skippedDisks, totalCount, cannotBackupDiskText);
        }

        internal static VmBackupDiskPlanResult Failed(int errorCode, string errorMessage,
            IList<VmBackupDiskPlanItem> disks = null,
            IList<VmBackupSkippedDiskPlanItem> skippedDisks = null,
            int totalCount = 0,
            string cannotBackupDiskText = null)
        {
            return Create(false, errorCode, errorMessage, disks, skippedDisks, totalCount, cannotBackupDiskText);
        }

        /// <summary>
        /// Null lists become empty lists. SkippedCount is taken from the skipped list rather than
        /// passed in, so the two always agree.
        /// </summary>
        private static VmBackupDiskPlanResult Create(bool success, int errorCode, string errorMessage,
            IList<VmBackupDiskPlanItem> disks, IList<VmBackupSkippedDiskPlanItem> skippedDisks,
            int totalCount, string cannotBackupDiskText)
        {
            IList<VmBackupDiskPlanItem> safeDisks = disks ?? new List<VmBackupDiskPlanItem>();
            IList<VmBackupSkippedDiskPlanItem> safeSkipped = skippedDisks ?? new List<VmBackupSkippedDiskPlanItem>();
            return new VmBackupDiskPlanResult
            {
                Success = success,
                ErrorCode = errorCode,
                ErrorMessage = errorMessage ?? string.Empty,
                Disks = safeDisks,
                SkippedDisks = safeSkipped,
                TotalCount = totalCount,
                SkippedCount = safeSkipped.Count,
                CannotBackupDiskText = cannotBackupDiskText ?? string.Empty
            };
        }
    }

    internal sealed class VmBackupDiskPlanBuilder
    {
        internal VmBackupDiskPlanResult Build(VmBackupDiskPlanRequest request)
        {
            if (request == null || request.SnapshotConfig == null ||
                request.SnapshotConfig.Disks == null || request.SnapshotConfig.Controllers == null)
            {
                return Invalid("Snapshot configuration and disk inventory are required.");
            }

            // Controllers are grouped by ordinal LogicalId. A blank key, or a group with more than
            // one member, rejects the whole request before any disk is read.
            var controllerGroups = request.SnapshotConfig.Controllers.GroupBy(
                item => item.LogicalId, StringComparer.Ordinal).ToList();
            if (controllerGroups.Any(group =>
                    string.IsNullOrWhiteSpace(group.Key) || group.Count() != 1))
            {
                return Invalid("Snapshot controller identities must be unique.");
            }

            // After the check above, each group has exactly one member, so Single cannot throw
            // here.
            var controllers = controllerGroups.ToDictionary(group => group.Key,
                group => group.Single(), StringComparer.Ordinal);
            var identities = new HashSet<string>(StringComparer.Ordinal);
            var planned = new List<VmBackupDiskPlanItem>();
            var skipped = new List<VmBackupSkippedDiskPlanItem>();
            var skippedPaths = new List<string>();
            int total = 0;
            int eligibleIndex = 0;

            HashSet<string> usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (VmSnapshotDisk disk in request.SnapshotConfig.Disks)
            {
                // Counted before validation, so on failure TotalCount includes the disk that
                // failed.
                total++;
                if (disk == null || string.IsNullOrWhiteSpace(disk.ConfigDiskId) ||
                    !identities.Add(disk.ConfigDiskId))
                {
                    return Invalid("Snapshot disk identities must be present and unique.",
                        planned, skipped, total, skippedPaths);
                }
                VmSnapshotController controller;
                // A missing or unknown controller id leaves controller null. Blank ids never
                // match, because blank controller keys were rejected above.
                controllers.TryGetValue(disk.ControllerLogicalId ?? string.Empty, out controller);
                // Names are reserved for every disk, skipped ones included, so an ineligible disk
                // can push a later eligible disk with the same file name to the stable form.
                string newDiskName = TargetName(disk, request.VmMor, usedNames);
                // Eligible disks are numbered by their position among planned disks, and
                // ineligible ones by their position in the full inventory (total - 1).
                VDDKWrapper.BACKUP_DISK_PARAM transfer = Transfer(disk, controller,
                    request.BackupRoot, newDiskName, disk.BackupEligible ? eligibleIndex : total - 1);

                // Ineligible disks are recorded before the controller check, so they need no
                // controller; their transfer then has adapter type 0.
                if (!disk.BackupEligible)
                {
                    skipped.Add(new VmBackupSkippedDiskPlanItem
                    {
                        SnapshotDisk = disk,
                        Transfer = transfer
                    });
                    skippedPaths.Add(disk.SourcePath ?? string.Empty);
                    continue;
                }
                if (controller == null)
                {
                    return Invalid("Backup disk references a missing controller: " + disk.ConfigDiskId,
                        planned, skipped, total, skippedPaths);
                }
                IList<VmBackupChangedRange> ranges;
                string readError;
                // Range failures return error code 4262 with the message from TryRanges, while
                // identity and controller failures go through Invalid.
                if (!TryRanges(request, disk, out ranges, out readError))
                {
                    return VmBackupDiskPlanResult.Failed(4262, readError,
                        planned, skipped, total, JoinSkipped(skippedPaths));
                }

                // changearealength is only known once the ranges are built. For mode 1 without a
                // full-disk read it stays 0.
                transfer.changearealength = ranges.Count;
                // RangeSource is full_disk when a whole-disk read is required, allocated for mode
                // 1, and cbt_changed_areas otherwise. UsesChangedAreas is false in both mode 1
                // cases, since a full-disk read only passes TryRanges in mode 1.
                planned.Add(new VmBackupDiskPlanItem
                {
                    ConfigDiskId = disk.ConfigDiskId,
                    Transfer = transfer,
                    Ranges = ranges,
                    RangeSource = request.RequiresFullDiskRead ? "full_disk" :
                        request.BackupMode == 1 ?
                            "allocated" : "cbt_changed_areas",
                    UsesChangedAreas = request.BackupMode != 1,
                    NewDiskName = newDiskName,
                    OriginalDiskName = InstantHelper.GetOriDiskName(newDiskName)
                });
                // Advanced only after a disk is planned, so skipped disks leave no gaps in the
                // eligible numbering.
                eligibleIndex++;
            }
            // An empty inventory, or one where every disk is ineligible, fails with 4273.
            if (planned.Count == 0)
            {
                return VmBackupDiskPlanResult.Failed(4273,
                    "All snapshot disks are ineligible for backup.",
                    planned, skipped, total, JoinSkipped(skippedPaths));
            }
            return VmBackupDiskPlanResult.Succeeded(planned, skipped, total,
                JoinSkipped(skippedPaths));
        }

        /// <summary>
        /// Builds the ranges in 512-byte sectors and returns false with a message when the disk
        /// cannot be read as requested.
        /// </summary>
        private static bool TryRanges(VmBackupDiskPlanRequest request, VmSnapshotDisk disk,
            out IList<VmBackupChangedRange> ranges, out string error)
        {
            ranges = new List<VmBackupChangedRange>();
            error = string.Empty;
            // A full-disk read covers the whole capacity as one range: 1073741824 bytes give start
            // 0 and count 2097152. A capacity that is not a multiple of 512 is refused rather than
            // truncated.
            if (request.RequiresFullDiskRead)
            {
                if (request.BackupMode != 1 ||
                    disk.CapacityBytes <= 0 || disk.CapacityBytes % 512L != 0)
                {
                    error = "Full disk read requires FULL mode and positive sector-aligned capacity.";
                    return false;
                }
                ranges.Add(new VmBackupChangedRange {
                    StartSector = 0, SectorCount = disk.CapacityBytes / 512L });
                return true;
            }
            // Mode 1 without a full-disk read yields no ranges and succeeds.
            if (request.BackupMode == 1) return true;
            ArrayList extents;
            // Other modes need validated extents for this disk, looked up by its device key. A
            // missing dictionary, key or list is an error.
            if (request.ValidatedChangeExtents == null ||
                !request.ValidatedChangeExtents.TryGetValue(disk.SourceDeviceKey, out extents) ||
                extents == null)
            {
                error = "Validated changed extents are missing for " + disk.ConfigDiskId + ".";
                return false;
            }
            // Capacity in whole sectors, truncated; ranges are clipped to it.
            long sectors = disk.CapacityBytes / 512L;
            foreach (object rawExtent in extents)
            {
                Vim25Api.DiskChangeExtent extent = rawExtent as Vim25Api.DiskChangeExtent;
                // One bad extent fails the whole disk rather than being skipped.
                if (extent == null) { error = "Changed extent has an unsupported runtime type."; return false; }
                if (extent.start < 0 || extent.length < 0) { error = "Changed extent cannot contain negative values."; return false; }
                if (extent.length == 0) continue;
                // The start is rounded down and the end is rounded up to whole sectors. Start
                // 1000 and length 1000 give sector 1 with count 3, covering bytes 512 to 2047.
                long start = extent.start / 512L;
                long count = (extent.start + extent.length + 511L) / 512L - start;
                // Extents starting at or past the end of the disk are dropped, and one that runs
                // past the end is cut. With a capacity of 4096 bytes (8 sectors), start 3584 and
                // length 2048 give start 7 and count 4, clipped to 1.
                if (count <= 0 || start >= sectors) continue;
                long maxCount = sectors - start;
                if (count > maxCount) count = maxCount;
                if (count <= 0) continue;
                // Ranges keep the order of the extents and are neither sorted nor merged.
                ranges.Add(new VmBackupChangedRange { StartSector = start, SectorCount = count });
            }
            return true;
        }

        private static VDDKWrapper.BACKUP_DISK_PARAM Transfer(VmSnapshotDisk disk,
            VmSnapshotController controller, string backupRoot, string targetName, int index)
        {
            // total_sectors drops a partial final sector, and Build fills in changearealength
            // later. The destination joins the backup root with the name
            // InstantHelper.GetOriDiskName derives from the target name.
            return new VDDKWrapper.BACKUP_DISK_PARAM
            {
                index = index,
                total_sectors = disk.CapacityBytes / 512L,
                changearealength = 0,
                uuid = disk.Uuid ?? string.Empty,
                adapterType = controller != null ? controller.VddkAdapterType : 0,
                filename = disk.SourcePath ?? string.Empty,
                desname = Path.Combine(backupRoot ?? string.Empty,
                    InstantHelper.GetOriDiskName(targetName))
            };
        }

        /// <summary>
        /// Picks a target file name that is unique within this VM's plan. Slash normalization
        /// lets GetFileName split datastore paths on any platform.
        /// </summary>
        private static string TargetName(VmSnapshotDisk disk, string vmMor,
            ISet<string> usedNames)
        {
            string normalized = (disk.SourcePath ?? string.Empty).Replace('\\', '/');
            string fileName = Path.GetFileName(normalized);
            // An empty file name, as with a missing path or one ending in a slash, becomes
            // disk-<device key>.vmdk.
            if (string.IsNullOrWhiteSpace(fileName))
                fileName = "disk-" + disk.SourceDeviceKey + ".vmdk";
            // A plain ASCII name is kept unless it is already taken, compared ignoring case. A
            // name with any non-ASCII character, or a taken name, gets the VM-prefixed stable
            // form.
            string candidate = fileName.Any(character => character > 127) ||
                usedNames.Contains(fileName) ?
                StableTargetName(fileName, vmMor, disk.SourceDeviceKey) : fileName;
            // If the stable form is taken too, the current count of used names is appended. With
            // vmMor vm-42 and three disks named disk.vmdk, the names are disk.vmdk, then
            // vm-42_disk.vmdk, then vm-42_disk.vmdk_2.
            while (!usedNames.Add(candidate))
                candidate = StableTargetName(fileName, vmMor, disk.SourceDeviceKey) +
                    "_" + usedNames.Count;
            return candidate;
        }

        private static string StableTargetName(string fileName, string vmMor, int sourceDeviceKey)
        {
            // A blank VM reference becomes vm, and a vm- prefix is added when missing, so 42 gives
            // vm-42 and a blank reference gives vm-vm.
            string vmId = string.IsNullOrWhiteSpace(vmMor) ? "vm" : vmMor;
            if (!vmId.StartsWith("vm-", StringComparison.OrdinalIgnoreCase))
                vmId = "vm-" + vmId;
            // If no ASCII tail is left, the device-key name is used instead.
            string ascii = AsciiSuffix(fileName);
            if (string.IsNullOrWhiteSpace(ascii))
                ascii = "disk-" + sourceDeviceKey + ".vmdk";
            return vmId + "_" + ascii;
        }

        private static string AsciiSuffix(string fileName)
        {
            StringBuilder suffix = new StringBuilder();
            // Walks back from the end and stops at the first non-ASCII character, keeping the
            // ASCII tail. Ü_data.vmdk gives _data.vmdk, then data.vmdk after trimming; a name
            // ending in a non-ASCII character gives an empty string.
            for (int index = fileName.Length - 1; index >= 0; index--)
            {
                char character = fileName[index];
                if (character > 127)
                    break;
                suffix.Append(character);
            }
            return new string(suffix.ToString().Reverse().ToArray()).TrimStart('_');
        }

        private static VmBackupDiskPlanResult Invalid(string message,
            IList<VmBackupDiskPlanItem> disks = null,
            IList<VmBackupSkippedDiskPlanItem> skippedDisks = null,
            int totalCount = 0, IList<string> skippedPaths = null)
        {
            // Structural problems in the request all use error code 4243.
            return VmBackupDiskPlanResult.Failed(4243, message,
                disks, skippedDisks, totalCount, JoinSkipped(skippedPaths));
        }

        private static string JoinSkipped(IEnumerable<string> skippedPaths)
        {
            // Blank entries are left out of the joined text, including the empty paths recorded
            // for disks with no source path.
            return string.Join("; ", (skippedPaths ?? Enumerable.Empty<string>())
                .Where(item => !string.IsNullOrWhiteSpace(item)));
        }
    }
}
