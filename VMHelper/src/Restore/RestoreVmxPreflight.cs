/*
 * Checks VMX lines against what a restore expects and stops at the first mismatch, returning its
 * error code and message. One Validate overload takes a full spec and checks guestOS and hardware
 * version. It checks PCI topology when the spec needs it, presence of each spec controller, disk
 * and CD-ROM, and each disk's file name. It then checks the BIOS boot order. The public overload
 * takes only the guest OS and hardware version, always requires the PCI topology, and checks that
 * each present disk device has its controller and a non-blank fileName. Parse here is lenient and
 * keeps values as written. Every comparison therefore goes through Unquote.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VMHelper.Restore
{
    public sealed class RestoreVmxPreflightResult
    {
        public bool Success { get; private set; }
        public string ErrorCode { get; private set; }
        public string ErrorMessage { get; private set; }

        /// <summary>
        /// Success results carry empty strings for both error fields, so they are never null.
        /// </summary>
        internal static RestoreVmxPreflightResult Succeeded()
        {
            return new RestoreVmxPreflightResult { Success = true, ErrorCode = string.Empty, ErrorMessage = string.Empty };
        }

        internal static RestoreVmxPreflightResult Failed(string code, string message)
        {
            return new RestoreVmxPreflightResult { Success = false, ErrorCode = code, ErrorMessage = message };
        }
    }

    public static class RestoreVmxPreflight
    {
        internal static RestoreVmxPreflightResult Validate(IEnumerable<string> lines, RestoreSshVmSpec spec)
        {
            if (spec == null) throw new ArgumentNullException("spec");
            // Null lines give an empty map, so validation then fails at the guestOS check.
            Dictionary<string, string> settings = Parse(lines);

            string value;
            if (!settings.TryGetValue("guestOS", out value) ||
                !string.Equals(Unquote(value), spec.VmxGuestOs, StringComparison.OrdinalIgnoreCase))
            {
                return RestoreVmxPreflightResult.Failed("vmx-guest-os-mismatch", "Generated VMX guestOS does not match the resolved VMX guest identity.");
            }
            // Only the expected side has "vmx-" removed. A spec version "vmx-19" matches
            // virtualHW.version = "19".
            string expectedHardware = NormalizeHardwareVersion(spec.HardwareVersion);
            if (!settings.TryGetValue("virtualHW.version", out value) ||
                !string.Equals(Unquote(value), expectedHardware, StringComparison.OrdinalIgnoreCase))
            {
                return RestoreVmxPreflightResult.Failed("vmx-hardware-version-mismatch", "Generated VMX hardware version does not match the resolved source version.");
            }
            // The PCI topology is demanded only when RequiresPciTopology says so; an all-IDE spec
            // with no networks skips it.
            if (RequiresPciTopology(spec) && !HasPciTopology(settings))
            {
                return RestoreVmxPreflightResult.Failed("vmx-pci-topology-incomplete", "Generated VMX does not contain the required PCI bridge and root-port topology.");
            }

            foreach (var controller in spec.Controllers)
            {
                // For example, type "SCSI" and bus 0 give prefix "scsi0"; key lookups are
                // case-insensitive anyway.
                string prefix = (controller.ControllerType ?? string.Empty).ToLowerInvariant() + controller.BusNumber;
                if (!IsTrue(settings, prefix + ".present"))
                {
                    return RestoreVmxPreflightResult.Failed("vmx-controller-reference-missing", "Generated VMX is missing controller " + prefix + ".");
                }
            }

            foreach (var disk in spec.Disks)
            {
                string prefix = (disk.ControllerType ?? string.Empty).ToLowerInvariant() + disk.BusNumber;
                if (!IsTrue(settings, prefix + ".present"))
                {
                    return RestoreVmxPreflightResult.Failed("vmx-controller-reference-missing", "Generated VMX is missing controller " + prefix + ".");
                }
                // The device prefix is, for example, "scsi0:2". Only the final file names are
                // compared, case-insensitively, so a VMX fileName of "a.vmdk" matches a RemotePath
                // ending in "/a.vmdk".
                string devicePrefix = prefix + ":" + disk.UnitNumber;
                if (!IsTrue(settings, devicePrefix + ".present") ||
                    !settings.TryGetValue(devicePrefix + ".fileName", out value) ||
                    !string.Equals(FileName(Unquote(value)), FileName(disk.RemotePath), StringComparison.OrdinalIgnoreCase))
                {
                    return RestoreVmxPreflightResult.Failed("vmx-disk-reference-missing", "Generated VMX is missing disk reference " + devicePrefix + ".");
                }
            }

            // For CD-ROMs only the controller and device present flags are checked; no file name
            // is compared.
            foreach (var cdrom in spec.Cdroms)
            {
                string prefix = (cdrom.ControllerType ?? string.Empty).ToLowerInvariant() + cdrom.BusNumber;
                string devicePrefix = prefix + ":" + cdrom.UnitNumber;
                if (!IsTrue(settings, prefix + ".present"))
                {
                    return RestoreVmxPreflightResult.Failed("vmx-controller-reference-missing", "Generated VMX is missing controller " + prefix + ".");
                }
                if (!IsTrue(settings, devicePrefix + ".present"))
                {
                    return RestoreVmxPreflightResult.Failed("vmx-cdrom-reference-missing", "Generated VMX is missing CD-ROM reference " + devicePrefix + ".");
                }
            }

            // The boot order is checked last, so a device mismatch found earlier is reported
            // first.
            RestoreVmxPreflightResult bootResult = ValidateBootOrder(settings, spec.BootOrder);
            if (!bootResult.Success) return bootResult;
            return RestoreVmxPreflightResult.Succeeded();
        }

        public static RestoreVmxPreflightResult Validate(IEnumerable<string> lines, string vmxGuestOs, string hardwareVersion)
        {
            Dictionary<string, string> settings = Parse(lines);

            string value;
            if (!settings.TryGetValue("guestOS", out value) ||
                !string.Equals(Unquote(value), vmxGuestOs, StringComparison.OrdinalIgnoreCase))
            {
                return RestoreVmxPreflightResult.Failed("vmx-guest-os-mismatch", "Restored VMX guestOS does not match the resolved VMX guest identity.");
            }

            // A null hardwareVersion normalizes to an empty string, which a non-empty
            // virtualHW.version cannot match.
            if (!settings.TryGetValue("virtualHW.version", out value) ||
                !string.Equals(Unquote(value), NormalizeHardwareVersion(hardwareVersion), StringComparison.OrdinalIgnoreCase))
            {
                return RestoreVmxPreflightResult.Failed("vmx-hardware-version-mismatch", "Restored VMX hardware version does not match the resolved source version.");
            }

            if (!HasPciTopology(settings))
            {
                return RestoreVmxPreflightResult.Failed("vmx-pci-topology-incomplete", "Restored VMX does not contain the required PCI bridge and root-port topology.");
            }

            // Walks the parsed map, so when several devices are faulty the one reported depends on
            // dictionary enumeration order.
            foreach (var setting in settings)
            {
                if (!setting.Key.EndsWith(".present", StringComparison.OrdinalIgnoreCase) || !IsTrue(settings, setting.Key)) continue;
                string prefix = setting.Key.Substring(0, setting.Key.Length - ".present".Length);
                int separator = prefix.IndexOf(':');
                if (separator <= 0) continue;
                string controller = prefix.Substring(0, separator);
                if (!IsDiskController(controller)) continue;

                string deviceType;
                if (settings.TryGetValue(prefix + ".deviceType", out deviceType) &&
                    deviceType.IndexOf("cdrom", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // CD-ROMs are skipped before the controller check, so a CD-ROM on an absent
                    // controller passes here.
                    continue;
                }
                if (!IsTrue(settings, controller + ".present"))
                {
                    return RestoreVmxPreflightResult.Failed("vmx-controller-reference-missing", "Restored VMX disk references missing controller " + controller + ".");
                }
                // The fileName only has to be non-blank after unquoting; no path-shape check is
                // made here.
                if (!settings.TryGetValue(prefix + ".fileName", out value) || string.IsNullOrWhiteSpace(Unquote(value)))
                {
                    return RestoreVmxPreflightResult.Failed("vmx-disk-reference-missing", "Restored VMX is missing disk reference " + prefix + ".");
                }
            }

            return RestoreVmxPreflightResult.Succeeded();
        }

        /// <summary>
        /// Returns true when any controller or disk type is anything other than "ide", including
        /// null, or when the spec has any network. For example, IDE controllers and disks only,
        /// with no networks, gives false.
        /// </summary>
        private static bool RequiresPciTopology(RestoreSshVmSpec spec)
        {
            foreach (RestoreSshControllerSpec controller in spec.Controllers)
            {
                if (!string.Equals(controller.ControllerType, "ide", StringComparison.OrdinalIgnoreCase)) return true;
            }
            foreach (RestoreSshDiskSpec disk in spec.Disks)
            {
                if (!string.Equals(disk.ControllerType, "ide", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return spec.Networks.Count > 0;
        }

        private static RestoreVmxPreflightResult ValidateBootOrder(IDictionary<string, string> settings, IEnumerable<RestoreSshBootDeviceSpec> bootOrder)
        {
            // A null or empty boot plan passes without reading any bios keys.
            var devices = (bootOrder ?? new RestoreSshBootDeviceSpec[0]).ToList();
            if (devices.Count == 0) return RestoreVmxPreflightResult.Succeeded();
            var classes = new List<string>();
            var disks = new List<string>();
            foreach (RestoreSshBootDeviceSpec device in devices)
            {
                // Every entry needs a boot class and a VMX device, and that device's present flag
                // must be TRUE, for example "sata0:1.present".
                if (device == null || string.IsNullOrWhiteSpace(device.BootClass) || string.IsNullOrWhiteSpace(device.VmxDevice) || !IsTrue(settings, device.VmxDevice + ".present"))
                {
                    return RestoreVmxPreflightResult.Failed("vmx-boot-device-reference-missing", "Generated VMX boot order references a missing device.");
                }
                // Classes are de-duplicated keeping first occurrence, while hdd devices are kept
                // in plan order. Entries (hdd, scsi0:0), (cdrom, sata0:1), (hdd, scsi0:1) expect
                // bootOrder "hdd,cdrom" and hddOrder "scsi0:0,scsi0:1".
                if (!classes.Contains(device.BootClass, StringComparer.OrdinalIgnoreCase)) classes.Add(device.BootClass);
                if (string.Equals(device.BootClass, "hdd", StringComparison.OrdinalIgnoreCase)) disks.Add(device.VmxDevice);
            }
            string actualBoot;
            // The expected string is joined with ',' and no spaces, so an actual "hdd, cdrom" does
            // not match; the comparison ignores case only.
            if (!settings.TryGetValue("bios.bootOrder", out actualBoot) || !string.Equals(Unquote(actualBoot), string.Join(",", classes.ToArray()), StringComparison.OrdinalIgnoreCase))
            {
                return RestoreVmxPreflightResult.Failed("vmx-boot-order-mismatch", "Generated VMX boot order does not match the restore plan.");
            }
            // bios.hddOrder is checked only when the plan has at least one hdd entry.
            if (disks.Count > 0)
            {
                string actualHdd;
                if (!settings.TryGetValue("bios.hddOrder", out actualHdd) || !string.Equals(Unquote(actualHdd), string.Join(",", disks.ToArray()), StringComparison.OrdinalIgnoreCase))
                {
                    return RestoreVmxPreflightResult.Failed("vmx-hard-disk-order-mismatch", "Generated VMX hard disk order does not match the restore plan.");
                }
            }
            return RestoreVmxPreflightResult.Succeeded();
        }

        private static bool HasPciTopology(IDictionary<string, string> settings)
        {
            // Requires pciBridge0 to be present, and bridges 4 to 7 each to be present with
            // virtualDev "pcieRootPort" and functions exactly "8".
            if (!IsTrue(settings, "pciBridge0.present")) return false;
            int[] bridgeNumbers = new[] { 4, 5, 6, 7 };
            foreach (int bridgeNumber in bridgeNumbers)
            {
                string prefix = "pciBridge" + bridgeNumber;
                string value;
                if (!IsTrue(settings, prefix + ".present") ||
                    !settings.TryGetValue(prefix + ".virtualDev", out value) ||
                    !string.Equals(Unquote(value), "pcieRootPort", StringComparison.OrdinalIgnoreCase) ||
                    !settings.TryGetValue(prefix + ".functions", out value) ||
                    !string.Equals(Unquote(value), "8", StringComparison.Ordinal))
                {
                    return false;
                }
            }
            return true;
        }

        private static bool IsTrue(IDictionary<string, string> settings, string key)
        {
            string value;
            return settings.TryGetValue(key, out value) && string.Equals(Unquote(value), "TRUE", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsDiskController(string value)
        {
            string candidate = (value ?? string.Empty).ToLowerInvariant();
            return candidate.StartsWith("scsi", StringComparison.Ordinal) ||
                candidate.StartsWith("sata", StringComparison.Ordinal) ||
                candidate.StartsWith("nvme", StringComparison.Ordinal) ||
                candidate.StartsWith("ide", StringComparison.Ordinal);
        }

        /// <summary>
        /// Blank lines, '#' lines and lines with no '=' or an empty key are ignored. A repeated key
        /// keeps its last value, and values keep their quotes.
        /// </summary>
        private static Dictionary<string, string> Parse(IEnumerable<string> lines)
        {
            var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in lines ?? new string[0])
            {
                string trimmed = (line ?? string.Empty).Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith("#", StringComparison.Ordinal)) continue;
                int separator = trimmed.IndexOf('=');
                if (separator <= 0) continue;
                settings[trimmed.Substring(0, separator).Trim()] = trimmed.Substring(separator + 1).Trim();
            }
            return settings;
        }

        private static string NormalizeHardwareVersion(string value)
        {
            string result = (value ?? string.Empty).Trim();
            // For example, "vmx-19" becomes "19" and "19" is returned as is; the prefix test
            // ignores case.
            if (!result.StartsWith("vmx-", StringComparison.OrdinalIgnoreCase)) return result;
            return result.Substring(4);
        }

        private static string Unquote(string value)
        {
            string result = (value ?? string.Empty).Trim();
            // Quotes are stripped only when both ends carry one, and inner escapes stay as
            // written, so "a\"b" becomes a\"b.
            if (result.Length < 2 || result[0] != '"' || result[result.Length - 1] != '"') return result;
            return result.Substring(1, result.Length - 2);
        }

        private static string FileName(string value)
        {
            // Changes '\' to '/' so that Path.GetFileName splits host-style and Windows paths alike on
            // every platform.
            return System.IO.Path.GetFileName((value ?? string.Empty).Replace('\\', '/'));
        }
    }
}
