/*
 * Turns CSV text produced by ESXCLI commands into host capability values: a logical CPU count,
 * physical memory in megabytes, mounted datastores and standard port groups. Each public parser
 * goes through ParseCsv. ParseCsv uses ParseRecords to split the text into quote-aware records,
 * treats the first record as the header and maps every later record into a case-insensitive
 * dictionary keyed by normalized header names. Lookups go through Value, which normalizes
 * candidate names the same way, so "CPU Threads" and "cpu_threads" hit the same key. A missing
 * header or missing required data raises FormatException, while optional numbers fall back to
 * zero.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace VMM65
{
    internal static class EsxcliCapabilityParser
    {
        /// <summary>
        /// Only the first data row is read. The first listed alias that exists as a column supplies
        /// the value even when it is empty, so an empty "CPU Threads" column throws rather than
        /// falling through to "Logical CPUs".
        /// </summary>
        internal static int ParseLogicalCpuCount(string csv)
        {
            var row = RequireSingleRow(csv, "CPU");
            int count;
            // A missing, non-integer, zero or negative thread count all fail here.
            if (!int.TryParse(Value(row, "CPU Threads", "Threads", "Logical CPUs"),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out count) || count <= 0)
            {
                throw new FormatException("ESXCLI CPU output does not contain a valid CPU thread count.");
            }

            return count;
        }

        internal static long ParsePhysicalMemoryMegabytes(string csv)
        {
            var row = RequireSingleRow(csv, "memory");
            long bytes;
            if (!long.TryParse(Value(row, "Physical Memory", "Physical Memory Bytes"),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out bytes) || bytes <= 0)
            {
                throw new FormatException("ESXCLI memory output does not contain valid physical memory.");
            }

            // Integer division truncates, so 1,610,612,736 bytes gives 1536, and a positive value
            // under 1,048,576 bytes gives 0.
            return bytes / (1024 * 1024);
        }

        /// <summary>
        /// Text with no header throws from ParseCsv, but a header with no data rows yields an empty
        /// list.
        /// </summary>
        internal static IList<TargetDatastoreCapability> ParseDatastores(string csv)
        {
            var datastores = new List<TargetDatastoreCapability>();
            foreach (var row in ParseCsv(csv))
            {
                var fileSystemType = Value(row, "Type", "File System Type");
                var name = Value(row, "Volume Name", "Name");
                bool mounted;
                // A row whose mounted flag cannot be read is skipped rather than treated as an
                // error, as are unmounted, unnamed or non-VM filesystem rows.
                if (!TryBoolean(Value(row, "Mounted", "Is Mounted"), out mounted)
                    || !mounted || string.IsNullOrWhiteSpace(name)
                    || !IsVirtualMachineDatastore(fileSystemType))
                {
                    continue;
                }

                // Missing or non-numeric sizes become 0 instead of excluding the datastore.
                long capacity = ParseInt64(Value(row, "Size", "Capacity"));
                long free = ParseInt64(Value(row, "Free", "Free Space"));
                var datastore = new TargetDatastoreCapability
                {
                    Name = name,
                    Accessible = true,
                    FileSystemType = fileSystemType,
                    MountPath = Value(row, "Mount Point", "Mount Path"),
                    CapacityBytes = capacity,
                    FreeBytes = free,
                    Evidence = TargetCapabilityEvidence.ObservedBySsh
                };

                // NFS, NFS41 and VSAN types get only thin. VMFS and VVOL types get all four
                // formats.
                foreach (var format in ProvisioningFormats(fileSystemType))
                {
                    datastore.ProvisioningFormats.Add(format);
                }

                datastores.Add(datastore);
            }

            return datastores.AsReadOnly();
        }

        internal static IList<TargetNetworkCapability> ParseStandardNetworks(string csv)
        {
            var networks = new List<TargetNetworkCapability>();
            foreach (var row in ParseCsv(csv))
            {
                // Rows with blank names are dropped. Duplicate names are not merged, so each
                // produces its own entry, with a StableId such as "standard:VM Network".
                var name = Value(row, "Name", "Portgroup Name", "Port Group Name");
                if (string.IsNullOrWhiteSpace(name)) continue;
                networks.Add(new TargetNetworkCapability
                {
                    StableId = "standard:" + name,
                    Name = name,
                    BackingKind = "standard",
                    Accessible = true,
                    Evidence = TargetCapabilityEvidence.ObservedBySsh
                });
            }

            return networks.AsReadOnly();
        }

        internal static IList<IDictionary<string, string>> ParseCsv(string csv)
        {
            var records = ParseRecords(csv);
            // Empty or whitespace-only input reaches this check because ParseRecords drops blank
            // records.
            if (records.Count == 0) throw new FormatException("ESXCLI CSV output does not contain a header.");
            var header = records[0];
            if (header.Count == 0 || header.All(string.IsNullOrWhiteSpace))
                throw new FormatException("ESXCLI CSV output header is empty.");

            var rows = new List<IDictionary<string, string>>();
            for (int recordIndex = 1; recordIndex < records.Count; recordIndex++)
            {
                var record = records[recordIndex];
                if (record.All(string.IsNullOrWhiteSpace)) continue;
                var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int columnIndex = 0; columnIndex < header.Count; columnIndex++)
                {
                    // A header with no letters or digits normalizes to empty, and its column is
                    // dropped. Two headers that normalize alike share one key, so the later column
                    // overwrites the earlier one.
                    var name = NormalizeHeader(header[columnIndex]);
                    if (string.IsNullOrEmpty(name)) continue;
                    // Short records are padded with empty strings. Fields beyond the header's
                    // width are ignored.
                    row[name] = columnIndex < record.Count ? record[columnIndex].Trim() : string.Empty;
                }

                rows.Add(row);
            }

            return rows.AsReadOnly();
        }

        /// <summary>
        /// Character-by-character state machine: commas and line breaks end fields only outside
        /// quotes, and a doubled quote inside quotes yields one literal quote. Quotes may open
        /// mid-field, so ab"c,d"e reads as the single field abc,de.
        /// </summary>
        private static IList<IList<string>> ParseRecords(string csv)
        {
            var records = new List<IList<string>>();
            var fields = new List<string>();
            var field = new StringBuilder();
            bool inQuotes = false;
            var text = csv ?? string.Empty;
            for (int index = 0; index < text.Length; index++)
            {
                var character = text[index];
                if (inQuotes)
                {
                    if (character == '"' && index + 1 < text.Length && text[index + 1] == '"')
                    {
                        field.Append('"');
                        index++;
                    }
                    else if (character == '"') inQuotes = false;
                    else field.Append(character);
                    continue;
                }

                if (character == '"') inQuotes = true;
                else if (character == ',') { fields.Add(field.ToString()); field.Clear(); }
                else if (character == '\r' || character == '\n')
                {
                    // Treats CRLF as one break, so Windows line endings do not create an extra
                    // empty record.
                    if (character == '\r' && index + 1 < text.Length && text[index + 1] == '\n') index++;
                    fields.Add(field.ToString());
                    field.Clear();
                    // Lines whose fields are all blank are not kept as records.
                    if (fields.Any(value => !string.IsNullOrWhiteSpace(value))) records.Add(fields);
                    fields = new List<string>();
                }
                else field.Append(character);
            }

            // Fails only on an open quote at end of input, before a partial last record is added.
            if (inQuotes) throw new FormatException("ESXCLI CSV output contains an unterminated quoted field.");
            // Adds a final record that has no trailing newline.
            if (field.Length != 0 || fields.Count != 0)
            {
                fields.Add(field.ToString());
                if (fields.Any(value => !string.IsNullOrWhiteSpace(value))) records.Add(fields);
            }

            return records.AsReadOnly();
        }

        /// <summary>
        /// Returns the first data row. Further rows are ignored, and only the absence of any row is
        /// an error.
        /// </summary>
        private static IDictionary<string, string> RequireSingleRow(string csv, string capabilityName)
        {
            var rows = ParseCsv(csv);
            if (rows.Count == 0)
                throw new FormatException("ESXCLI " + capabilityName + " output contains no data.");
            return rows[0];
        }

        /// <summary>
        /// Tries names in order and stops at the first present key, even if its value is empty. It
        /// returns empty when no alias exists.
        /// </summary>
        private static string Value(IDictionary<string, string> row, params string[] names)
        {
            foreach (var name in names)
            {
                string value;
                if (row.TryGetValue(NormalizeHeader(name), out value))
                    return value ?? string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Keeps only letters and digits, lower-cased invariantly, so "Mount Point" and
        /// "mount-point" both become "mountpoint".
        /// </summary>
        private static string NormalizeHeader(string value)
        {
            var normalized = new StringBuilder();
            var text = value ?? string.Empty;
            for (int index = 0; index < text.Length; index++)
            {
                var character = text[index];
                if (char.IsLetterOrDigit(character)) normalized.Append(char.ToLowerInvariant(character));
            }

            return normalized.ToString();
        }

        private static long ParseInt64(string value)
        {
            long result;
            // Any failure, including overflow or an empty string, becomes 0.
            return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result)
                ? result : 0;
        }

        private static bool TryBoolean(string value, out bool result)
        {
            // bool.TryParse accepts "true" or "false" in any case. The extra branches add yes/no
            // (any case) and 1/0, and anything else reports failure.
            if (bool.TryParse(value, out result)) return true;
            if (string.Equals(value, "yes", System.StringComparison.OrdinalIgnoreCase) || value == "1")
            {
                result = true;
                return true;
            }
            if (string.Equals(value, "no", System.StringComparison.OrdinalIgnoreCase) || value == "0")
            {
                result = false;
                return true;
            }
            return false;
        }

        private static bool IsVirtualMachineDatastore(string fileSystemType)
        {
            // Hyphens are removed before comparing, so "VMFS-6" becomes "VMFS6" and matches the
            // VMFS prefix.
            var normalized = (fileSystemType ?? string.Empty).Replace("-", string.Empty).Trim();
            return normalized.StartsWith("VMFS", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "NFS", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "NFS41", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "VSAN", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "VVOL", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses the same hyphen-stripping normalization as IsVirtualMachineDatastore, so both agree
        /// on which type a row has.
        /// </summary>
        private static IEnumerable<string> ProvisioningFormats(string fileSystemType)
        {
            var normalized = (fileSystemType ?? string.Empty).Replace("-", string.Empty).Trim();
            if (string.Equals(normalized, "NFS", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "NFS41", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "VSAN", System.StringComparison.OrdinalIgnoreCase))
            {
                return new[] { "thin" };
            }

            return new[] { "thin", "thick", "zeroedthick", "eagerzeroedthick" };
        }
    }
}
