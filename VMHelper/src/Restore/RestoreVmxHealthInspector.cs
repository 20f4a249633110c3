/*
 * Parses complete VMX text strictly and checks that its disk and boot references are consistent.
 * Parse builds a case-insensitive key/value map with quotes removed, plus the keys in file order.
 * It rejects malformed lines, badly quoted values and duplicate keys. Inspect then requires a
 * valid virtualHW.version and walks each present device under a disk controller, checking in file
 * order. The device's controller must be present, and each non-CD-ROM device needs a safe relative
 * .vmdk fileName. Finally every bios.hddOrder entry must name one of those devices. The first
 * problem found is returned as a failed result; otherwise the collected descriptors, controllers,
 * devices and boot references are returned.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace VMHelper.Restore
{
    public sealed class RestoreVmxHealthResult
    {
        /// <summary>
        /// Each list is wrapped read-only, and a null list becomes an empty one, so no list
        /// property is ever null.
        /// </summary>
        private RestoreVmxHealthResult(
            bool success,
            string diagnosticCode,
            string message,
            IEnumerable<string> requiredDiskDescriptors,
            IEnumerable<string> controllerReferences,
            IEnumerable<string> deviceReferences,
            IEnumerable<string> bootReferences,
            IEnumerable<string> diagnostics)
        {
            Success = success;
            DiagnosticCode = diagnosticCode ?? string.Empty;
            Message = message ?? string.Empty;
            RequiredDiskDescriptors = ReadOnly(requiredDiskDescriptors);
            ControllerReferences = ReadOnly(controllerReferences);
            DeviceReferences = ReadOnly(deviceReferences);
            BootReferences = ReadOnly(bootReferences);
            Diagnostics = ReadOnly(diagnostics);
        }

        public bool Success { get; private set; }
        public string DiagnosticCode { get; private set; }
        public string Message { get; private set; }
        public IList<string> RequiredDiskDescriptors { get; private set; }
        public IList<string> ControllerReferences { get; private set; }
        public IList<string> DeviceReferences { get; private set; }
        public IList<string> BootReferences { get; private set; }
        public IList<string> Diagnostics { get; private set; }

        internal static RestoreVmxHealthResult Succeeded(
            IEnumerable<string> requiredDiskDescriptors,
            IEnumerable<string> controllerReferences,
            IEnumerable<string> deviceReferences,
            IEnumerable<string> bootReferences,
            IEnumerable<string> diagnostics)
        {
            return new RestoreVmxHealthResult(true, string.Empty, string.Empty, requiredDiskDescriptors, controllerReferences, deviceReferences, bootReferences, diagnostics);
        }

        internal static RestoreVmxHealthResult Failed(string diagnosticCode, string message)
        {
            // A failure carries empty reference lists, and Diagnostics holds just the failure
            // code.
            return new RestoreVmxHealthResult(false, diagnosticCode, message, null, null, null, null, new[] { diagnosticCode });
        }

        private static IList<string> ReadOnly(IEnumerable<string> values)
        {
            // ToList copies the input first, so later changes to the caller's collection do not
            // show through the wrapper.
            return new ReadOnlyCollection<string>((values ?? new string[0]).ToList());
        }
    }

    public static class RestoreVmxHealthInspector
    {
        public static RestoreVmxHealthResult Inspect(string vmxContents)
        {
            if (vmxContents == null) throw new ArgumentNullException("vmxContents");

            IDictionary<string, string> settings;
            IList<string> settingOrder;
            // A null return means parsing succeeded; any other value is the failure, returned
            // unchanged.
            RestoreVmxHealthResult parseFailure = Parse(vmxContents, out settings, out settingOrder);
            if (parseFailure != null) return parseFailure;

            string hardwareVersion;
            int hardwareVersionNumber;
            // Both "19" and "vmx-19" are accepted here.
            if (!settings.TryGetValue("virtualHW.version", out hardwareVersion) ||
                !TryHardwareVersion(hardwareVersion, out hardwareVersionNumber))
            {
                return Failed("vmx-hardware-version-invalid", "VMX virtualHW.version is missing or invalid.");
            }

            var descriptors = new List<string>();
            var controllers = new List<string>();
            var devices = new List<string>();
            // Walking settingOrder rather than the dictionary keeps descriptors and devices in the
            // order they appear in the file.
            foreach (string key in settingOrder)
            {
                // Parse has already stripped quotes, so a "TRUE" value compares directly. For
                // example, key "scsi0:1.present" gives prefix "scsi0:1" and controller "scsi0".
                if (!key.EndsWith(".present", StringComparison.OrdinalIgnoreCase) || !IsTrue(settings[key])) continue;
                string prefix = key.Substring(0, key.Length - ".present".Length);
                int separator = prefix.IndexOf(':');
                // Controller-level keys such as "scsi0.present" contain no colon and are skipped,
                // as is a prefix that starts with ':'.
                if (separator <= 0) continue;
                string controller = prefix.Substring(0, separator);
                if (!IsDiskController(controller)) continue;

                string controllerPresent;
                // The controller is checked before the CD-ROM test, so a CD-ROM on an absent
                // controller also fails.
                if (!settings.TryGetValue(controller + ".present", out controllerPresent) || !IsTrue(controllerPresent))
                {
                    return Failed("vmx-controller-reference-missing", "VMX device references a missing controller " + controller + ".");
                }
                // CD-ROM devices are still recorded as devices and controllers, so bios.hddOrder
                // may name them; only the descriptor check is skipped for them.
                devices.Add(prefix);
                AddDistinct(controllers, controller);

                string deviceType;
                if (settings.TryGetValue(prefix + ".deviceType", out deviceType) &&
                    deviceType.IndexOf("cdrom", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    continue;
                }

                string fileName;
                if (!settings.TryGetValue(prefix + ".fileName", out fileName) || string.IsNullOrWhiteSpace(fileName))
                {
                    return Failed("vmx-disk-reference-missing", "VMX disk is missing a descriptor reference " + prefix + ".");
                }
                if (!IsSafeRelativeDiskPath(fileName))
                {
                    return Failed("vmx-disk-path-unsafe", "VMX disk descriptor path is not a safe relative path.");
                }
                // Descriptors are stored with '/' separators whatever the file used.
                descriptors.Add(fileName.Replace('\\', '/'));
            }

            IList<string> bootReferences;
            RestoreVmxHealthResult bootFailure = ReadBootReferences(settings, descriptors, devices, out bootReferences);
            if (bootFailure != null) return bootFailure;

            return RestoreVmxHealthResult.Succeeded(descriptors, controllers, devices, bootReferences, new string[0]);
        }

        private static RestoreVmxHealthResult Parse(
            string vmxContents,
            out IDictionary<string, string> settings,
            out IList<string> settingOrder)
        {
            settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            settingOrder = new List<string>();
            string[] lines = vmxContents.Replace("\r\n", "\n").Split('\n');
            foreach (string rawLine in lines)
            {
                string trimmed = (rawLine ?? string.Empty).Trim();
                // Blank lines and lines starting with '#' are skipped.
                if (trimmed.Length == 0 || trimmed.StartsWith("#", StringComparison.Ordinal)) continue;
                int separator = trimmed.IndexOf('=');
                // A line with no '=' or with an empty key fails the whole parse.
                if (separator <= 0) return Failed("vmx-setting-malformed", "VMX contains a malformed setting.");

                string key = trimmed.Substring(0, separator).Trim();
                string value;
                if (!TryReadValue(trimmed.Substring(separator + 1).Trim(), out value)) return Failed("vmx-value-malformed", "VMX contains a malformed quoted value.");
                // Keys are compared case-insensitively, so "memSize" and "memsize" count as
                // duplicates.
                if (settings.ContainsKey(key)) return Failed("vmx-setting-duplicate", "VMX contains a duplicate setting " + key + ".");
                settings.Add(key, value);
                settingOrder.Add(key);
            }
            return null;
        }

        private static RestoreVmxHealthResult ReadBootReferences(
            IDictionary<string, string> settings,
            IList<string> descriptors,
            IList<string> devices,
            out IList<string> bootReferences)
        {
            bootReferences = new List<string>();
            string hddOrder;
            // A missing or blank bios.hddOrder is not an error; the boot reference list stays
            // empty.
            if (!settings.TryGetValue("bios.hddOrder", out hddOrder) || string.IsNullOrWhiteSpace(hddOrder)) return null;

            // For example, "scsi0:0, sata0:1" needs both devices to have been collected. An empty
            // item, as from a trailing comma, fails.
            foreach (string item in hddOrder.Split(','))
            {
                string device = item.Trim();
                if (device.Length == 0 || !devices.Contains(device, StringComparer.OrdinalIgnoreCase))
                {
                    return Failed("vmx-boot-device-reference-missing", "VMX boot order references a missing disk device.");
                }
                bootReferences.Add(device);
            }
            return null;
        }

        /// <summary>
        /// Accepts an empty value, or an unquoted value that contains no quote at all. A quoted
        /// value must start and end with a quote, and each inner quote must follow an odd run of
        /// backslashes. For example, "a\"b" passes and "a\\"b" fails. On success value is the text
        /// between the outer quotes with escapes left as written; on failure it holds the raw
        /// input.
        /// </summary>
        private static bool TryReadValue(string rawValue, out string value)
        {
            value = rawValue ?? string.Empty;
            if (value.Length == 0) return true;
            bool startsQuoted = value[0] == '"';
            bool endsQuoted = value[value.Length - 1] == '"';
            if (startsQuoted != endsQuoted) return false;
            if (!startsQuoted) return value.IndexOf('"') < 0;
            // A lone quote character both starts and ends quoted but has no inner text, so it is
            // rejected.
            if (value.Length < 2) return false;

            string inner = value.Substring(1, value.Length - 2);
            for (int index = 0; index < inner.Length; index++)
            {
                if (inner[index] != '"') continue;
                int slashCount = 0;
                for (int slashIndex = index - 1; slashIndex >= 0 && inner[slashIndex] == '\\'; slashIndex--)
                {
                    slashCount++;
                }
                if (slashCount % 2 == 0) return false;
            }
            value = inner;
            return true;
        }

        private static bool TryHardwareVersion(string value, out int version)
        {
            string candidate = (value ?? string.Empty).Trim();
            if (candidate.StartsWith("vmx-", StringComparison.OrdinalIgnoreCase)) candidate = candidate.Substring(4);
            // NumberStyles.None rejects signs, spaces and separators, so "+19" or "1,9" fail, and
            // zero is rejected by the > 0 test.
            return int.TryParse(candidate, NumberStyles.None, CultureInfo.InvariantCulture, out version) && version > 0;
        }

        private static bool IsSafeRelativeDiskPath(string path)
        {
            string candidate = (path ?? string.Empty).Trim().Replace('\\', '/');
            if (candidate.Length == 0 || candidate[0] == '/' || candidate[0] == '[' ||
                candidate.StartsWith("ds://", StringComparison.OrdinalIgnoreCase) ||
                candidate.Length > 1 && candidate[1] == ':' || !candidate.EndsWith(".vmdk", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return !candidate.Split('/').Any(part => part == ".." || part.Length == 0);
        }

        private static bool IsDiskController(string value)
        {
            // Matching is by prefix after lowering case, so "SCSI0", "sata1" and "nvme0" all
            // count.
            string candidate = (value ?? string.Empty).ToLowerInvariant();
            return candidate.StartsWith("scsi", StringComparison.Ordinal) ||
                candidate.StartsWith("sata", StringComparison.Ordinal) ||
                candidate.StartsWith("nvme", StringComparison.Ordinal) ||
                candidate.StartsWith("ide", StringComparison.Ordinal);
        }

        private static bool IsTrue(string value)
        {
            return string.Equals(value, "TRUE", StringComparison.OrdinalIgnoreCase);
        }

        private static void AddDistinct(ICollection<string> values, string value)
        {
            // Controllers are de-duplicated case-insensitively, keeping the first spelling seen.
            if (!values.Contains(value, StringComparer.OrdinalIgnoreCase)) values.Add(value);
        }

        private static RestoreVmxHealthResult Failed(string code, string message)
        {
            return RestoreVmxHealthResult.Failed(code, message);
        }
    }
}
