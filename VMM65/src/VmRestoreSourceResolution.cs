/*
 * Holds the disk sources recorded for a restore and looks them up by stable logical ID, checking
 * that the caller's source device key and UUID agree with what is recorded. The catalog normalizes
 * its entries once, when it is built, then serves two lookups: Resolve throws InvalidDataException
 * with a coded message on any mismatch or ambiguity, and TryGetUnique just returns false.
 * Duplicates are kept in the indexes rather than rejected up front, so ambiguity is found per
 * lookup. VmRestoreDiskSourceCatalogResult carries either a catalog or an error code and message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace VMM65
{
    internal sealed class VmRestoreDiskSourceEntry
    {
        internal string LogicalId { get; set; }
        internal string ConfigDiskId { get; set; }
        internal int SourceDeviceKey { get; set; }
        internal string SourceUuid { get; set; }
        internal string ControllerLogicalId { get; set; }
        internal int UnitNumber { get; set; }
        internal string SourcePath { get; set; }
        internal string BaseDiskPath { get; set; }
        internal string TargetPath { get; set; }
        internal Nullable<long> AllocatedBytes { get; set; }
    }

    internal sealed class VmRestoreDiskSourceIdentity
    {
        internal string LogicalId { get; set; }
        internal int SourceDeviceKey { get; set; }
        internal string SourceUuid { get; set; }
    }

    internal sealed class VmRestoreDiskSourceCatalog
    {
        /// <summary>
        /// Each index maps a key to every entry that shares it; a list longer than one marks that
        /// key as ambiguous rather than failing the build.
        /// </summary>
        private readonly IDictionary<string, IList<VmRestoreDiskSourceEntry>> _entriesByLogicalId;
        private readonly IDictionary<string, IList<VmRestoreDiskSourceEntry>> _entriesBySourceUuid;

        private VmRestoreDiskSourceCatalog(IEnumerable<VmRestoreDiskSourceEntry> entries)
        {
            // Null entries are dropped. The loop below writes into the caller's own entry objects:
            // it fills a blank LogicalId from a positive source device key, else from
            // ConfigDiskId, else with empty, and then fills a blank ConfigDiskId from the
            // resulting LogicalId.
            VmRestoreDiskSourceEntry[] sourceEntries = (entries ?? Enumerable.Empty<VmRestoreDiskSourceEntry>()).Where(delegate(VmRestoreDiskSourceEntry entry) { return entry != null; }).ToArray();
            foreach (VmRestoreDiskSourceEntry entry in sourceEntries)
            {
                if (string.IsNullOrWhiteSpace(entry.LogicalId)) entry.LogicalId = entry.SourceDeviceKey > 0 ? VmRestoreLogicalId.DiskFromSourceKey(entry.SourceDeviceKey) : entry.ConfigDiskId ?? string.Empty;
                if (string.IsNullOrWhiteSpace(entry.ConfigDiskId)) entry.ConfigDiskId = entry.LogicalId;
            }
            _entriesByLogicalId = sourceEntries.GroupBy(delegate(VmRestoreDiskSourceEntry entry) { return entry.LogicalId ?? string.Empty; }, StringComparer.Ordinal).ToDictionary(delegate(System.Linq.IGrouping<string, VmRestoreDiskSourceEntry> group) { return group.Key; }, delegate(System.Linq.IGrouping<string, VmRestoreDiskSourceEntry> group) { return group.ToList() as IList<VmRestoreDiskSourceEntry>; }, StringComparer.Ordinal);
            // Null UUIDs are grouped under the empty key and matched ignoring case, while logical
            // IDs must match exactly.
            _entriesBySourceUuid = sourceEntries.GroupBy(delegate(VmRestoreDiskSourceEntry entry) { return entry.SourceUuid ?? string.Empty; }, StringComparer.OrdinalIgnoreCase).ToDictionary(delegate(System.Linq.IGrouping<string, VmRestoreDiskSourceEntry> group) { return group.Key; }, delegate(System.Linq.IGrouping<string, VmRestoreDiskSourceEntry> group) { return group.ToList() as IList<VmRestoreDiskSourceEntry>; }, StringComparer.OrdinalIgnoreCase);
        }

        internal static VmRestoreDiskSourceCatalog Create(IEnumerable<VmRestoreDiskSourceEntry> entries)
        {
            return new VmRestoreDiskSourceCatalog(entries);
        }

        internal VmRestoreDiskSourceEntry Resolve(VmRestoreDiskSourceIdentity identity)
        {
            // The ID derived from the source device key is used in two cases: when the identity's
            // ID is blank, and when a non-blank ID is not in the catalog.
            string logicalId = identity == null ? string.Empty : identity.LogicalId;
            if (string.IsNullOrWhiteSpace(logicalId) && identity != null && identity.SourceDeviceKey > 0) logicalId = VmRestoreLogicalId.DiskFromSourceKey(identity.SourceDeviceKey);
            IList<VmRestoreDiskSourceEntry> byId;
            if (!_entriesByLogicalId.TryGetValue(logicalId ?? string.Empty, out byId) && identity != null && identity.SourceDeviceKey > 0) { logicalId = VmRestoreLogicalId.DiskFromSourceKey(identity.SourceDeviceKey); _entriesByLogicalId.TryGetValue(logicalId, out byId); }
            if (byId == null) throw Invalid("restore-disk-source-logical-id-missing", "Restore disk stable logical ID is missing.");
            if (byId.Count != 1) throw Invalid("restore-disk-source-logical-id-duplicate", "Restore disk stable logical ID is duplicated.");
            VmRestoreDiskSourceEntry entry = byId[0];
            // Finding the entry by logical ID is not enough; the identity must also carry a
            // positive key equal to the entry's key, and a null identity that reaches this check
            // fails here.
            if (identity == null || identity.SourceDeviceKey <= 0 || identity.SourceDeviceKey != entry.SourceDeviceKey) throw Invalid("restore-disk-source-key-mismatch", "Restore disk source key does not match.");
            IList<VmRestoreDiskSourceEntry> byUuid;
            // The UUID must be non-blank, occur exactly once across the catalog, and equal the
            // entry's UUID ignoring case; every one of these failures uses the same code.
            if (string.IsNullOrWhiteSpace(identity.SourceUuid) || !_entriesBySourceUuid.TryGetValue(identity.SourceUuid, out byUuid) || byUuid.Count != 1 || !StringComparer.OrdinalIgnoreCase.Equals(identity.SourceUuid, entry.SourceUuid)) throw Invalid("restore-disk-source-uuid-mismatch", "Restore disk source UUID does not match uniquely.");
            return entry;
        }

        internal bool TryGetUnique(string logicalId, out VmRestoreDiskSourceEntry entry)
        {
            entry = null;
            IList<VmRestoreDiskSourceEntry> entries;
            // Returns false, leaving entry null, for a blank ID, an unknown ID, or an ID shared by
            // several entries.
            if (string.IsNullOrWhiteSpace(logicalId) || !_entriesByLogicalId.TryGetValue(logicalId, out entries) || entries == null || entries.Count != 1) return false;
            entry = entries[0];
            return true;
        }
        /// <summary>
        /// The message is the code, a colon and the text, the same layout the binder result uses
        /// for its Message.
        /// </summary>
        private static System.IO.InvalidDataException Invalid(string code, string message) { return new System.IO.InvalidDataException(code + ": " + message); }
    }

    internal sealed class VmRestoreDiskSourceCatalogResult
    {
        /// <summary>
        /// Error fields are never null: Succeeded sets them to empty and Failed replaces null
        /// arguments with empty strings; Catalog is null on failure.
        /// </summary>
        private VmRestoreDiskSourceCatalogResult() { }
        internal bool Success { get; private set; }
        internal VmRestoreDiskSourceCatalog Catalog { get; private set; }
        internal string ErrorCode { get; private set; }
        internal string ErrorMessage { get; private set; }

        internal static VmRestoreDiskSourceCatalogResult Succeeded(VmRestoreDiskSourceCatalog catalog)
        {
            return new VmRestoreDiskSourceCatalogResult { Success = true, Catalog = catalog, ErrorCode = string.Empty, ErrorMessage = string.Empty };
        }

        internal static VmRestoreDiskSourceCatalogResult Failed(string errorCode, string errorMessage)
        {
            return new VmRestoreDiskSourceCatalogResult { Success = false, Catalog = null, ErrorCode = errorCode ?? string.Empty, ErrorMessage = errorMessage ?? string.Empty };
        }
    }
}
