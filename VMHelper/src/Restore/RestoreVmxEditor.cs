/*
 * Rewrites a VMX file, held as a list of text lines, to match a restore spec, and returns the
 * result as a new array. Every setting goes through Set, which replaces the first line already
 * holding that key (case-insensitive) or appends a new line at the end. Settings are applied in a
 * fixed order: name, CPU and memory, then the extra config lines, then disk controllers, then
 * network lines. A later setting for the same key overwrites an earlier one. Values written by
 * this class are quoted and escaped by QuoteVmx, while values taken from config lines are copied
 * as written.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VMHelper.Restore
{
    public static class RestoreVmxEditor
    {
        public static string[] Apply(IEnumerable<string> source, RestoreSshVmSpec spec)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (spec == null) throw new ArgumentNullException("spec");
            // The edits go into a new list built from source, so the caller's sequence is not
            // edited in place.
            List<string> lines = source.ToList();
            Set(lines, "displayName", QuoteVmx(spec.InventoryName));
            Set(lines, "numvcpus", QuoteVmx(spec.CpuCount.ToString()));
            Set(lines, "memSize", QuoteVmx(spec.MemoryMegabytes.ToString()));

            foreach (string configLine in spec.ExtraConfigLines) SetFromLine(lines, configLine);

            foreach (RestoreSshDiskSpec disk in spec.Disks)
            {
                // The exception is thrown before anything is returned, so a spec with a SCSI disk
                // at unit 7 produces no output at all.
                if (IsScsi(disk.ControllerType) && disk.UnitNumber == 7) throw new InvalidOperationException("SCSI unit 7 is reserved");
                // Builds the controller key, for example "scsi" and bus 0 give "scsi0". Only the
                // controller's present and virtualDev lines are written here, not per-unit disk
                // lines.
                string prefix = disk.ControllerType + disk.BusNumber;
                Set(lines, prefix + ".present", "\"TRUE\"");
                if (!string.IsNullOrWhiteSpace(disk.VirtualDevice)) Set(lines, prefix + ".virtualDev", QuoteVmx(disk.VirtualDevice));
            }

            foreach (string configLine in spec.NetworkConfigLines)
            {
                string key = GetKey(configLine);
                // Lines whose key ends in generatedAddress or generatedAddressOffset are dropped.
                // Any addressType line is written as "generated" whatever value it carried.
                if (key.EndsWith(".generatedAddress", StringComparison.OrdinalIgnoreCase) ||
                    key.EndsWith(".generatedAddressOffset", StringComparison.OrdinalIgnoreCase)) continue;
                if (key.EndsWith(".addressType", StringComparison.OrdinalIgnoreCase))
                {
                    Set(lines, key, "\"generated\"");
                }
                else
                {
                    SetFromLine(lines, configLine);
                }
            }
            return lines.ToArray();
        }

        private static void SetFromLine(List<string> lines, string configLine)
        {
            if (string.IsNullOrWhiteSpace(configLine)) return;
            int separator = configLine.IndexOf('=');
            // A separator index of -1 means there is no '=', and 0 means the key is empty; both
            // are rejected.
            if (separator <= 0) throw new InvalidOperationException("invalid VMX setting: " + configLine);
            Set(lines, configLine.Substring(0, separator).Trim(), configLine.Substring(separator + 1).Trim());
        }

        /// <summary>
        /// The match needs the key followed by a space or '=', so key "scsi0" does not hit a
        /// "scsi0.present = ..." line. Only the first matching line is replaced, and any later
        /// duplicates stay as they are.
        /// </summary>
        private static void Set(List<string> lines, string key, string value)
        {
            string prefix = key + " ";
            int index = lines.FindIndex(line =>
            {
                string trimmed = (line ?? string.Empty).TrimStart();
                return trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
                    trimmed.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase);
            });
            string replacement = key + " = " + value;
            if (index >= 0) lines[index] = replacement;
            else lines.Add(replacement);
        }

        private static string GetKey(string configLine)
        {
            if (string.IsNullOrWhiteSpace(configLine)) return string.Empty;
            int separator = configLine.IndexOf('=');
            // A line with no '=' is treated as being all key.
            return separator < 0 ? configLine.Trim() : configLine.Substring(0, separator).Trim();
        }

        private static string QuoteVmx(string value)
        {
            if (value == null) throw new InvalidOperationException("VMX value is required");
            // Backslashes are escaped before quotes; doing it the other way round would double the
            // backslash added for each quote. For example, a"b becomes "a\"b".
            return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private static bool IsScsi(string controllerType)
        {
            return string.Equals(controllerType, "scsi", StringComparison.OrdinalIgnoreCase);
        }
    }
}
