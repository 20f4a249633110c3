/*
 * Builds, saves and queries the JSON backup manifest kept as backup_manifest.json under a backup
 * root. A draft holds the source identity, the VM settings, the vmx/nvram file states, the target,
 * the copy policy, the planner settings and one entry per disk. The disk entries come either from
 * the VM's own disk list or, in the overload that takes a plan, from plan items that replace the
 * VM-derived disks, disk sets and summary. Save stamps updatedAtUtc and swaps in a fully written
 * temp file, while Load reads the file back. MarkCommitted reloads from disk, so any in-memory
 * changes must be saved before it is called.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using VMHelper;

namespace VMM65
{
    internal sealed class BackupManifestStoreV3
    {
        /// <summary>
        /// Process-wide counter bumped atomically in Save; together with the process id it gives
        /// every temp file a distinct name, so concurrent saves from threads or processes never
        /// meet the CreateNew failure on an existing file.
        /// </summary>
        private static long s_tempFileSequence;
        /// <summary>
        /// Fixed logical sector size used to turn capacity bytes into sectors and back, and written
        /// into each disk's logicalSectorSize.
        /// </summary>
        private const int SectorSize = 512;

        public string ManifestPath(string backupRoot)
        {
            return Path.Combine(backupRoot, "backup_manifest.json");
        }

        /// <summary>
        /// Builds disks from the VM's disk list filtered by request.DiskUuids, then assembles the
        /// draft around them. backupId is a fresh hyphen-less GUID, so each call yields a distinct
        /// id. When vmFiles is null, both vmx and nvram are marked pending. lastError starts at
        /// code 0 with empty strings.
        /// </summary>
        public JObject CreateDraftManifest(int taskId, VmBackupCoordinatorV3Request request, CVirtualMachine vm, string backupRoot, JArray vmFiles, VmBackupCoordinatorV3Options options)
        {
            var nowUtc = DateTime.UtcNow;
            var disks = BuildDisks(request, vm);
            // The direct long cast works because every entry from this BuildDisks overload always
            // sets capacityBytes.
            var totalBytes = disks.Sum(d => (long)d["capacityBytes"]);

            return new JObject
            {
                ["schemaVersion"] = "vmbackup.manifest.v1",
                ["manifestVersion"] = 1,
                ["manifestFile"] = "backup_manifest.json",
                ["backupId"] = Guid.NewGuid().ToString("N"),
                ["taskId"] = taskId,
                ["status"] = "draft",
                ["createdAtUtc"] = nowUtc.ToString("o"),
                ["updatedAtUtc"] = nowUtc.ToString("o"),
                ["backupRoot"] = backupRoot,
                ["sourceIdentity"] = BuildSourceIdentity(request, vm),
                ["vmConfig"] = BuildVmConfig(request, vm),
                ["vmFiles"] = vmFiles ?? BuildVmFiles("pending_collected_by_utilservice", "pending_collected_by_utilservice"),
                ["target"] = BuildTarget(request, backupRoot),
                ["policy"] = BuildPolicy(options),
                ["planner"] = new JObject
                {
                    ["provider"] = "VMDiskCore-VDDK",
                    ["mode"] = "worker_inline_planner",
                    ["api"] = "VixDiskLib_QueryAllocatedBlocks",
                    ["status"] = "need_allocated_blocks",
                    ["rangeSource"] = "allocated",
                    ["generatedBy"] = "UtilService.BackupExecV3"
                },
                ["diskSets"] = BuildDiskSets(disks),
                ["disks"] = disks,
                ["summary"] = new JObject
                {
                    ["diskCount"] = disks.Count,
                    ["totalBytes"] = totalBytes
                },
                ["lastError"] = new JObject
                {
                    ["code"] = 0,
                    ["category"] = "",
                    ["message"] = ""
                }
            };
        }

        /// <summary>
        /// Still runs the VM-based draft first, so vm must be usable. It then overwrites disks with
        /// the plan-based entries and rebuilds diskSets and summary from them, keeping both
        /// consistent with the replacement disk list.
        /// </summary>
        public JObject CreateDraftManifest(int taskId, VmBackupCoordinatorV3Request request, CVirtualMachine vm, string backupRoot, JArray vmFiles, VmBackupCoordinatorV3Options options, IList<VmBackupDiskPlanItem> diskPlan)
        {
            var manifest = CreateDraftManifest(taskId, request, vm, backupRoot, vmFiles, options);
            var disks = BuildDisks(diskPlan);
            manifest["disks"] = disks;
            manifest["diskSets"] = BuildDiskSets(disks);
            manifest["summary"] = BuildSummary(disks);
            return manifest;
        }

        public JObject Load(string backupRoot)
        {
            // Throws if the manifest file is missing or is not valid JSON; no default manifest is
            // produced.
            return JObject.Parse(File.ReadAllText(ManifestPath(backupRoot), Encoding.UTF8));
        }

        public void Save(string backupRoot, JObject manifest)
        {
            // Mutates the caller's object, so the timestamp stays visible in memory after saving.
            manifest["updatedAtUtc"] = DateTime.UtcNow.ToString("o");
            var json = manifest.ToString(Formatting.Indented);
            string path = ManifestPath(backupRoot);
            // Gives names such as backup_manifest.json.4120.0000000000000003.tmp, with the process
            // id in decimal and the sequence as 16 hex digits.
            string tempPath = string.Format("{0}.{1}.{2:x16}.tmp", path, System.Diagnostics.Process.GetCurrentProcess().Id, Interlocked.Increment(ref s_tempFileSequence));
            try
            {
                // UTF-8 without a byte order mark.
                byte[] data = new UTF8Encoding(false).GetBytes(json);
                // WriteThrough plus Flush(true) push the bytes to disk before the swap, so the
                // manifest path only ever points at a completely written file.
                using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    stream.Write(data, 0, data.Length);
                    stream.Flush(true);
                }

                // File.Replace needs an existing destination, so the first save of a root uses
                // Move instead.
                if (File.Exists(path))
                    File.Replace(tempPath, path, null);
                else
                    File.Move(tempPath, path);
            }
            finally
            {
                // After a successful Replace or Move the temp file is gone; this only removes a
                // leftover when writing or swapping failed.
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
        }

        /// <summary>
        /// Promotes a manifest to committed only if its stored status is already
        /// disk_data_committed or committed; otherwise it throws InvalidOperationException. Calling
        /// it on an already committed manifest rewrites committedAtUtc and businessRecord with the
        /// new time.
        /// </summary>
        public void MarkCommitted(string backupRoot)
        {
            var manifest = Load(backupRoot);
            if (!IsDiskDataCommitted(manifest))
                throw new InvalidOperationException("manifest disk data is not committed");
            manifest["status"] = "committed";
            manifest["committedAtUtc"] = DateTime.UtcNow.ToString("o");
            // businessRecord copies the same committedAtUtc value, so both timestamps match
            // exactly.
            manifest["businessRecord"] = new JObject
            {
                ["status"] = "committed",
                ["committedBy"] = "UtilService/VMM6.5",
                ["committedAtUtc"] = manifest["committedAtUtc"]
            };
            Save(backupRoot, manifest);
        }

        public bool IsDiskDataCommitted(JObject manifest)
        {
            // A missing status becomes an empty string, so the result is false.
            var status = (string)manifest["status"] ?? "";
            return status == "disk_data_committed" || status == "committed";
        }

        /// <summary>
        /// Transfer completion is defined by the same two statuses as disk-data commit.
        /// </summary>
        public bool IsTransferCompleted(JObject manifest)
        {
            return IsDiskDataCommitted(manifest);
        }

        public bool IsRetryablePaused(JObject manifest)
        {
            var status = (string)manifest["status"] ?? "";
            return status == "paused_retry_scheduled";
        }

        public long GetTotalBytes(JObject manifest)
        {
            // Returns 0 when summary or totalBytes is absent.
            var summary = manifest["summary"]?["totalBytes"];
            return summary == null ? 0 : (long)summary;
        }

        /// <summary>
        /// The instance UUID comes from the VM's m_strRealUuid first, then request.VmInstanceUuid,
        /// then request.VmUuid, else an empty string. The snapshot fields start empty.
        /// </summary>
        private static JObject BuildSourceIdentity(VmBackupCoordinatorV3Request request, CVirtualMachine vm)
        {
            return new JObject
            {
                ["vmxSpec"] = "moref=" + vm.GetVmMorValue(),
                ["snapshotMor"] = "",
                ["snapshotName"] = "",
                ["vddkSnapSpec"] = "",
                ["vmInstanceUuid"] = vm.m_strRealUuid ?? request.VmInstanceUuid ?? request.VmUuid ?? "",
                ["vmMor"] = vm.GetVmMorValue(),
                ["connection"] = BuildSourceConnection(request)
            };
        }

        /// <summary>
        /// No password is written; passwordRef only names an environment variable. A port of zero
        /// or less becomes 443, and transport is always nbdssl.
        /// </summary>
        private static JObject BuildSourceConnection(VmBackupCoordinatorV3Request request)
        {
            return new JObject
            {
                ["serverName"] = request.VCenterIP ?? "",
                ["port"] = request.VCenterPort <= 0 ? 443 : request.VCenterPort,
                ["username"] = request.SourceUserName ?? "",
                ["passwordPersisted"] = false,
                ["passwordRef"] = "env:VMDISKCORE_SOURCE_PASSWORD",
                ["thumbPrint"] = request.Thumbprint ?? "",
                ["transportMode"] = "nbdssl"
            };
        }

        /// <summary>
        /// cpuCount is read through ReflectionValue.GetIntField by the field name m_iCpu, while the
        /// other VM values are read directly.
        /// </summary>
        private static JObject BuildVmConfig(VmBackupCoordinatorV3Request request, CVirtualMachine vm)
        {
            return new JObject
            {
                ["vmUuid"] = request.VmUuid ?? "",
                ["vmInstanceUuid"] = vm.m_strRealUuid ?? "",
                ["vmName"] = vm.m_strName ?? "",
                ["vmMor"] = vm.GetVmMorValue(),
                ["cpuCount"] = ReflectionValue.GetIntField(vm, "m_iCpu"),
                ["cpuCore"] = vm.m_iCpuCore,
                ["memoryBytes"] = vm.m_iMemorySize,
                ["guestFullName"] = vm.m_strNameOS ?? "",
                ["vmxEncoding"] = "pending_collected_by_utilservice"
            };
        }

        /// <summary>
        /// Public and static so the config file collector can build the same shape. A null, empty
        /// or whitespace status falls back to pending_collected_by_utilservice. The entries list
        /// vmx first, then nvram.
        /// </summary>
        public static JArray BuildVmFiles(string vmxStatus, string nvramStatus)
        {
            return new JArray
            {
                new JObject
                {
                    ["type"] = "vmx",
                    ["relativePath"] = "vm.vmx",
                    ["status"] = string.IsNullOrWhiteSpace(vmxStatus) ? "pending_collected_by_utilservice" : vmxStatus,
                    ["encodingPolicy"] = "convert_to_utf8_when_dot_encoding_is_not_utf8"
                },
                new JObject
                {
                    ["type"] = "nvram",
                    ["relativePath"] = "vm.nvram",
                    ["status"] = string.IsNullOrWhiteSpace(nvramStatus) ? "pending_collected_by_utilservice" : nvramStatus,
                    ["encodingPolicy"] = "copy_bytes_exactly"
                }
            };
        }

        /// <summary>
        /// Tolerates a null request, giving storageType 0 and an empty storagePath.
        /// </summary>
        private static JObject BuildTarget(VmBackupCoordinatorV3Request request, string backupRoot)
        {
            return new JObject
            {
                ["type"] = "local_hosted_vmdk",
                ["rootPath"] = backupRoot,
                ["storageType"] = request == null ? 0 : request.StorageType,
                ["storagePath"] = request?.StoragePath ?? ""
            };
        }

        /// <summary>
        /// Copies the option values verbatim into the manifest; nothing is validated or clamped
        /// here.
        /// </summary>
        private static JObject BuildPolicy(VmBackupCoordinatorV3Options options)
        {
            return new JObject
            {
                ["segmentMaxBytes"] = options.SegmentMaxBytes,
                ["batchSectors"] = options.BatchSectors,
                ["checkpointIntervalBytes"] = options.CheckpointIntervalBytes,
                ["maxRangesPerSegment"] = options.MaxRangesPerSegment,
                ["maxRetryCount"] = options.MaxRetryCount,
                ["diskConcurrency"] = options.DiskConcurrency,
                ["verifyMode"] = options.VerifyMode
            };
        }

        /// <summary>
        /// Produces exactly one set, diskset-000, covering every disk, with diskIds in the same
        /// order as the disks array.
        /// </summary>
        private static JArray BuildDiskSets(JArray disks)
        {
            var diskIds = new JArray();
            foreach (JObject disk in disks)
                diskIds.Add((string)disk["diskId"]);

            return new JArray
            {
                new JObject
                {
                    ["diskSetId"] = "diskset-000",
                    ["scope"] = "all_disks",
                    ["status"] = "planned",
                    ["diskIds"] = diskIds
                }
            };
        }

        /// <summary>
        /// A null DiskUuids list, or one holding only blank entries, leaves the selection empty,
        /// and then every disk is included. Otherwise matches are case-insensitive on m_strUuid.
        /// Items that are not CvDisk are skipped. The index advances only for included disks, so
        /// ids stay contiguous: with three disks and the second unselected, the result is disk-000
        /// and disk-001.
        /// </summary>
        private static JArray BuildDisks(VmBackupCoordinatorV3Request request, CVirtualMachine vm)
        {
            var result = new JArray();
            var selected = request.DiskUuids == null
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(request.DiskUuids.Where(x => !string.IsNullOrWhiteSpace(x)), StringComparer.OrdinalIgnoreCase);

            int index = 0;
            foreach (var item in vm.m_listDisks ?? new ArrayList())
            {
                var disk = item as CvDisk;
                if (disk == null)
                    continue;
                if (selected.Count > 0 && !selected.Contains(disk.m_strUuid))
                    continue;

                string diskId = "disk-" + index.ToString("000");
                // Prefers m_llSizeReal when positive, else m_llSizeAlloc. Sectors round down:
                // 1,073,741,824 bytes gives 2,097,152 sectors, and a negative capacity gives 0
                // sectors.
                long capacity = disk.m_llSizeReal > 0 ? disk.m_llSizeReal : disk.m_llSizeAlloc;
                long sectors = Math.Max(0, capacity / SectorSize);
                string diskUuid = disk.m_strUuid ?? "";
                string sourcePath = disk.m_strStoragePath ?? disk.m_strName ?? "";

                result.Add(new JObject
                {
                    ["diskId"] = diskId,
                    ["diskIndex"] = index,
                    ["diskUuid"] = diskUuid,
                    ["diskUuidSource"] = "CvDisk.m_strUuid",
                    ["diskIdentity"] = new JObject
                    {
                        ["sourceDiskUuid"] = diskUuid,
                        ["uuidSource"] = "CvDisk.m_strUuid",
                        ["sourcePath"] = sourcePath,
                        ["diskIndex"] = index
                    },
                    ["sourcePath"] = sourcePath,
                    ["targetPath"] = BuildTargetDiskName(index, disk),
                    ["adapterType"] = disk.m_iChannel.ToString(),
                    ["logicalSectorSize"] = SectorSize,
                    ["capacityBytes"] = capacity,
                    ["capacitySectors"] = sectors,
                    ["changeId"] = disk.m_strChangeId ?? "",
                    ["rangeSource"] = "allocated",
                    ["status"] = "planned",
                    ["segmentCount"] = 0,
                    ["segments"] = new JArray()
                });
                index++;
            }

            return result;
        }

        /// <summary>
        /// Skips null items and items without Transfer. diskId uses this loop's own counter, while
        /// diskIndex comes from Transfer.index, so the two can differ when items are skipped or out
        /// of order.
        /// </summary>
        private static JArray BuildDisks(IList<VmBackupDiskPlanItem> plan)
        {
            var result = new JArray();
            int index = 0;
            foreach (var item in plan ?? new List<VmBackupDiskPlanItem>())
            {
                if (item == null || item.Transfer == null)
                    continue;

                var ranges = item.Ranges ?? new List<VmBackupChangedRange>();
                // An explicit RangeSource wins. Otherwise the value is cbt_changed_areas when
                // UsesChangedAreas is set or any ranges exist, else allocated. For example, a null
                // RangeSource, UsesChangedAreas false and two ranges give cbt_changed_areas.
                var rangeSource = item.RangeSource ?? (item.UsesChangedAreas || ranges.Count > 0 ? "cbt_changed_areas" : "allocated");
                // Null ranges are dropped from the serialized list, but changeAreaLength below
                // uses ranges.Count, which includes them.
                var rangeItems = new JArray(ranges
                    .Where(range => range != null)
                    .Select(range => new JObject
                    {
                        ["startSector"] = range.StartSector,
                        ["sectorCount"] = range.SectorCount,
                        ["rangeType"] = "data",
                        ["rangeSource"] = rangeSource
                    }));

                var sourcePath = item.Transfer.filename ?? string.Empty;
                // Keeps only the file name of the destination. When that is blank, it falls back
                // to OriginalDiskName, then NewDiskName.
                var targetPath = Path.GetFileName(item.Transfer.desname ?? string.Empty);
                if (string.IsNullOrWhiteSpace(targetPath))
                    targetPath = item.OriginalDiskName ?? item.NewDiskName ?? string.Empty;
                // A negative total_sectors is treated as 0.
                var capacitySectors = Math.Max(0L, item.Transfer.total_sectors);
                // Guards the multiplication against overflow by clamping to long.MaxValue.
                // Normally 2,097,152 sectors times 512 gives 1,073,741,824 bytes.
                var capacity = capacitySectors > (long.MaxValue / SectorSize) ? long.MaxValue : capacitySectors * SectorSize;
                var diskId = "disk-" + index.ToString("000");

                result.Add(new JObject
                {
                    ["diskId"] = diskId,
                    ["diskIndex"] = item.Transfer.index,
                    ["configDiskId"] = item.ConfigDiskId ?? string.Empty,
                    ["diskUuid"] = item.Transfer.uuid ?? string.Empty,
                    ["diskUuidSource"] = "config.aci",
                    ["diskIdentity"] = new JObject
                    {
                        ["sourceDiskUuid"] = item.Transfer.uuid ?? string.Empty,
                        ["uuidSource"] = "config.aci",
                        ["sourcePath"] = sourcePath,
                        ["diskIndex"] = item.Transfer.index
                    },
                    ["sourcePath"] = sourcePath,
                    ["targetPath"] = targetPath,
                    ["adapterType"] = item.Transfer.adapterType.ToString(),
                    ["logicalSectorSize"] = SectorSize,
                    ["capacityBytes"] = capacity,
                    ["capacitySectors"] = capacitySectors,
                    ["changeId"] = string.Empty,
                    ["rangeSource"] = rangeSource,
                    ["changeAreaLength"] = ranges.Count,
                    ["ranges"] = rangeItems,
                    ["status"] = "planned",
                    ["segmentCount"] = 0,
                    ["segments"] = new JArray()
                });
                index++;
            }

            return result;
        }

        /// <summary>
        /// Null-tolerant. Entries without capacityBytes add 0, and non-object entries are left out
        /// of the sum but still counted in diskCount.
        /// </summary>
        private static JObject BuildSummary(JArray disks)
        {
            var total = (disks ?? new JArray()).OfType<JObject>().Sum(item => (long?)item["capacityBytes"] ?? 0L);
            return new JObject
            {
                ["diskCount"] = disks == null ? 0 : disks.Count,
                ["totalBytes"] = total
            };
        }

        /// <summary>
        /// Takes the file-name part of m_strName; a null or blank result becomes disk_NNN.vmdk from
        /// the index. The .vmdk suffix is appended unless present in any case, so disk1 becomes
        /// disk1.vmdk. Characters invalid in file names on the current platform become underscores.
        /// </summary>
        private static string BuildTargetDiskName(int index, CvDisk disk)
        {
            string name = Path.GetFileName(disk.m_strName);
            if (string.IsNullOrWhiteSpace(name))
                name = "disk_" + index.ToString("000") + ".vmdk";
            if (!name.EndsWith(".vmdk", StringComparison.OrdinalIgnoreCase))
                name += ".vmdk";
            var invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(name.Length);
            foreach (char ch in name)
                sb.Append(invalid.Contains(ch) ? '_' : ch);
            return sb.ToString();
        }
    }
}
