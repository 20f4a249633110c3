/*
 * Builds an ordered restore plan that pairs each target VM disk with a resolved source data file,
 * plus a map from target backing file name to disk UUID. VmRestoreDiskDataPlanBuilder.Build walks
 * the bindings in order. For each disk it reads the flat backing, looks up the controller's
 * adapter type, computes a 512-byte sector count and asks VmRestoreDiskDataSourceResolver for the
 * source path. The first disk that fails ends the build with a Failed result carrying that error
 * code. On success, read-only copies of the items and the map are wrapped in VmRestoreDiskDataPlan
 * and exposed through VmRestoreDiskDataPlanResult.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace VMM65
{
    /// <summary>
    /// One disk's restore entry as filled by Build: Filename is the resolved source data path,
    /// DestinationName is the target backing file name, and Index is the entry's position in the
    /// plan.
    /// </summary>
    internal sealed class VmRestoreDiskDataPlanItem
    {
        internal int Index { get; set; }
        internal string LogicalId { get; set; }
        internal string SourceUuid { get; set; }
        internal long TotalSectors { get; set; }
        internal int AdapterType { get; set; }
        internal string Uuid { get; set; }
        internal string Filename { get; set; }
        internal string DestinationName { get; set; }
    }

    internal sealed class VmRestoreDiskDataPlan
    {
        internal VmRestoreDiskDataPlan(
            IList<VmRestoreDiskDataPlanItem> disks,
            IDictionary<string, string> targetDiskUuids)
        {
            // The caller's list is copied into a new list, so later changes to it do not reach the
            // plan. A null list gives an empty plan.
            Disks = new List<VmRestoreDiskDataPlanItem>(
                disks ?? new List<VmRestoreDiskDataPlanItem>())
                .AsReadOnly();
            // The map is copied into a case-insensitive dictionary. Input keys that differ only by
            // case make this constructor throw, because the copy would hold duplicate keys.
            TargetDiskUuids = new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(
                new Dictionary<string, string>(
                    targetDiskUuids ?? new Dictionary<string, string>(),
                    StringComparer.OrdinalIgnoreCase));
        }

        internal IList<VmRestoreDiskDataPlanItem> Disks { get; private set; }
        internal IDictionary<string, string> TargetDiskUuids { get; private set; }
    }

    internal sealed class VmRestoreDiskDataPlanResult
    {
        private VmRestoreDiskDataPlanResult(
            VmRestoreDiskDataPlan plan,
            string errorCode,
            string errorMessage)
        {
            Plan = plan;
            ErrorCode = errorCode ?? string.Empty;
            ErrorMessage = errorMessage ?? string.Empty;
        }

        internal bool Success
        {
            // Success depends only on ErrorCode, so callers of Failed must pass a non-empty code
            // for the result to read as failed.
            get { return string.IsNullOrEmpty(ErrorCode); }
        }

        internal VmRestoreDiskDataPlan Plan { get; private set; }

        internal IList<VmRestoreDiskDataPlanItem> Disks
        {
            // A failed result has no plan, so this returns a fresh empty read-only list and
            // callers can enumerate without null checks.
            get { return Plan == null ? new List<VmRestoreDiskDataPlanItem>().AsReadOnly() : Plan.Disks; }
        }

        internal IDictionary<string, string> TargetDiskUuids
        {
            get
            {
                // Same as Disks: without a plan, this returns an empty read-only case-insensitive
                // map rather than null.
                return Plan == null
                    ? new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(
                        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase))
                    : Plan.TargetDiskUuids;
            }
        }

        internal string ErrorCode { get; private set; }
        internal string ErrorMessage { get; private set; }

        internal static VmRestoreDiskDataPlanResult Succeeded(
            IList<VmRestoreDiskDataPlanItem> disks,
            IDictionary<string, string> targetDiskUuids)
        {
            return Succeeded(new VmRestoreDiskDataPlan(disks, targetDiskUuids));
        }

        internal static VmRestoreDiskDataPlanResult Succeeded(
            VmRestoreDiskDataPlan plan)
        {
            return new VmRestoreDiskDataPlanResult(plan, string.Empty, string.Empty);
        }

        internal static VmRestoreDiskDataPlanResult Failed(string errorCode, string errorMessage)
        {
            return new VmRestoreDiskDataPlanResult(null, errorCode, errorMessage);
        }
    }

    internal sealed class VmRestoreDiskDataPlanBuilder
    {
        /// <summary>
        /// The file-existence check is injected so it can be replaced; it defaults to File.Exists
        /// and is passed to each resolver created in ResolveSource.
        /// </summary>
        private readonly Func<string, bool> _sourceExists;

        internal VmRestoreDiskDataPlanBuilder(Func<string, bool> sourceExists = null)
        {
            _sourceExists = sourceExists ?? File.Exists;
        }

        /// <summary>
        /// Validates the inputs, then builds one item per binding. Any failing binding aborts the
        /// whole plan, so no partial plan is ever returned.
        /// </summary>
        internal VmRestoreDiskDataPlanResult Build(
            IEnumerable<VmRestoreDiskBinding> bindings,
            IDictionary<int, int> adapterTypes,
            string mountPoint,
            VmRestoreDiskSourceCatalog sourceCatalog)
        {
            if (bindings == null)
                return VmRestoreDiskDataPlanResult.Failed(
                    "disk-bindings-missing",
                    "restore disk bindings are required");
            if (adapterTypes == null || sourceCatalog == null)
                return VmRestoreDiskDataPlanResult.Failed(
                    "disk-data-input-missing",
                    "restore disk data inputs are required");

            List<VmRestoreDiskDataPlanItem> items = new List<VmRestoreDiskDataPlanItem>();
            Dictionary<string, string> uuids =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int index = 0;
            foreach (VmRestoreDiskBinding binding in bindings)
            {
                // A null binding, a disk without a flat-ver2 backing, and a blank backing file
                // name all fail with the same code.
                Vim25Api.VirtualDisk disk = binding == null ? null : binding.TargetDisk;
                Vim25Api.VirtualDiskFlatVer2BackingInfo backing = disk == null
                    ? null
                    : disk.backing as Vim25Api.VirtualDiskFlatVer2BackingInfo;
                if (backing == null || string.IsNullOrWhiteSpace(backing.fileName))
                {
                    return VmRestoreDiskDataPlanResult.Failed(
                        "target-disk-backing-unsupported",
                        "target VM contains an unsupported disk backing");
                }

                int adapterType;
                // adapterTypes is keyed by the target disk's controller key; a controller absent
                // from the map stops the build.
                if (!adapterTypes.TryGetValue(disk.controllerKey, out adapterType))
                {
                    return VmRestoreDiskDataPlanResult.Failed(
                        "target-disk-controller-missing",
                        "target disk controller is missing");
                }

                // The sector count uses 512-byte sectors and prefers capacityInBytes. For example,
                // 1073741824 bytes gives 2097152 sectors. If capacityInBytes is zero or negative,
                // capacityInKB 1048576 times 2 gives the same 2097152. Integer division drops any
                // partial trailing sector.
                long sectors = disk.capacityInBytes > 0
                    ? disk.capacityInBytes / 512L
                    : disk.capacityInKB * 2L;
                VmRestoreDiskDataSourceResult source = ResolveSource(
                    mountPoint,
                    sourceCatalog,
                    binding);
                if (!source.Success)
                    return VmRestoreDiskDataPlanResult.Failed(
                        source.ErrorCode,
                        source.ErrorMessage);
                // Post-increment means Index counts only added items, so the first item gets 0 and
                // each Index equals the item's list position.
                items.Add(new VmRestoreDiskDataPlanItem
                {
                    Index = index++,
                    LogicalId = binding.LogicalId,
                    SourceUuid = binding.SourceUuid,
                    TotalSectors = sectors,
                    Uuid = backing.uuid,
                    AdapterType = adapterType,
                    Filename = source.SourceDataPath,
                    DestinationName = backing.fileName
                });
                // The map is keyed case-insensitively by backing file name. A later binding with
                // the same file name overwrites the UUID, while both items stay in the list.
                uuids[backing.fileName] = backing.uuid;
            }

            // An empty bindings sequence is reported as a failure rather than as an empty plan.
            if (items.Count == 0)
                return VmRestoreDiskDataPlanResult.Failed(
                    "target-disks-missing",
                    "no target virtual disks are available for restore");
            return VmRestoreDiskDataPlanResult.Succeeded(items.AsReadOnly(), uuids);
        }

        private VmRestoreDiskDataSourceResult ResolveSource(
            string mountPoint,
            VmRestoreDiskSourceCatalog sourceCatalog,
            VmRestoreDiskBinding binding)
        {
            // A fresh resolver is created for each binding, sharing only the injected existence
            // check. The identity carries the binding's logical ID, device key and UUID for the
            // catalog lookup.
            var resolver = new VmRestoreDiskDataSourceResolver(_sourceExists);
            var identity = new VmRestoreDiskSourceIdentity
            {
                LogicalId = binding.LogicalId,
                SourceDeviceKey = binding.SourceDeviceKey,
                SourceUuid = binding.SourceUuid
            };
            return resolver.Resolve(mountPoint, sourceCatalog, identity);
        }
    }
}
