/*
 * Builds the final VMX text for restoring onto an existing VM, starting from a base VMX and a
 * reconcile plan. Build parses the base into an ordered, case-insensitive key table and strips
 * every key this builder manages: core settings, boot keys, pciBridge keys, numbered
 * scsi/sata/ide/nvme/ethernet/serial entries, and usb. It then writes, in order, the core
 * settings, PCI bridges, controllers, disks, NICs, CD-ROMs, USB controllers and boot options.
 * Controllers come first because the disk, CD-ROM and boot steps look them up by LogicalId in the
 * map AddControllers returns. The rendered text must pass RestoreVmxPreflight.Validate, and any
 * exception becomes a failed result instead of escaping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using VMHelper.Restore;

namespace VMM65
{
    /// <summary>
    /// Holds no fields; Build and all helpers work only on their arguments, so one instance can
    /// serve any number of calls.
    /// </summary>
    internal sealed class FreeSshExistVmVmxBuilder
    {
        /// <summary>
        /// Fails with vmx-build-input-missing when the base text is blank, the compile result is
        /// missing or unsuccessful, or the plan or its Desired hardware is missing. currentConfig
        /// may be null and only affects displayName. On success, FinalVmxContents is the rendered
        /// VMX, DetachedVmxContents is that text after
        /// ExistVmRestoreVmxEditor.DetachAllVirtualDisks, and HardwareVersion is the effective
        /// version or empty.
        /// </summary>
        internal FreeSshExistVmVmxBuildResult Build(
            string baseVmxContents,
            FreeSshVmConfigCompileResult sourceConfiguration,
            ExistVmReconcilePlan reconcilePlan,
            Vim25Api.VirtualMachineConfigInfo currentConfig)
        {
            if (string.IsNullOrWhiteSpace(baseVmxContents) ||
                sourceConfiguration == null ||
                !sourceConfiguration.Success ||
                reconcilePlan == null ||
                reconcilePlan.Desired == null)
            {
                return Failed("vmx-build-input-missing", "Original VMX build inputs are required.");
            }

            try
            {
                var desired = reconcilePlan.Desired;
                var settings = Parse(baseVmxContents);
                // Removing first means managed keys are appended at the end in this builder's
                // order rather than keeping their base-file positions; unmanaged base keys stay in
                // front in their original order.
                RemoveManagedSettings(settings);
                SetCoreSettings(settings, sourceConfiguration, reconcilePlan, currentConfig);
                AddPciTopology(settings);
                // Must run before AddDisks, AddCdroms and AddBootOptions, which resolve
                // TargetControllerLogicalId through this map.
                var controllers = AddControllers(settings, desired.Controllers);
                AddDisks(settings, desired.Disks, reconcilePlan.Actions, controllers);
                AddNetworks(settings, desired.Networks);
                AddCdroms(settings, desired.Cdroms, controllers);
                AddOptionalDevices(settings, desired.OptionalDevices);
                AddBootOptions(settings, desired, controllers);
                string vmx = Render(settings);
                // Validation runs on the exact rendered text that is returned.
                var vmxPreflight = RestoreVmxPreflight.Validate(
                    Lines(vmx),
                    sourceConfiguration.VmxGuestOs,
                    reconcilePlan.EffectiveHardwareVersion);
                if (!vmxPreflight.Success)
                    return Failed(vmxPreflight.ErrorCode, vmxPreflight.ErrorMessage);
                return new FreeSshExistVmVmxBuildResult
                {
                    Success = true,
                    FinalVmxContents = vmx,
                    DetachedVmxContents = ExistVmRestoreVmxEditor.DetachAllVirtualDisks(vmx),
                    HardwareVersion = reconcilePlan.EffectiveHardwareVersion ?? string.Empty,
                    ErrorCode = string.Empty,
                    ErrorMessage = string.Empty
                };
            }
            catch (Exception ex)
            {
                // A missing controller, a duplicate controller id, an invalid hardware version or
                // an unresolved boot device all throw inside the helpers and end here as
                // vmx-build-failed.
                return Failed("vmx-build-failed", ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Drops blank lines, lines starting with #, lines with no '=' or a leading '=', and
        /// entries whose trimmed key or value is empty. A line splits at its first '=', so 'a =
        /// b=c' gives key a and value b=c. A repeated key keeps its first position but takes the
        /// last value, and values keep their quotes as written.
        /// </summary>
        private static OrderedSettings Parse(string contents)
        {
            var settings = new OrderedSettings();
            foreach (string line in Lines(contents))
            {
                string trimmed = (line ?? string.Empty).Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith("#", StringComparison.Ordinal))
                    continue;
                // The index is taken on the untrimmed line, so leading spaces make it positive
                // while leaving an empty trimmed key; the length check below discards that case.
                int index = line.IndexOf('=');
                if (index <= 0)
                    continue;
                string key = line.Substring(0, index).Trim();
                string value = line.Substring(index + 1).Trim();
                if (key.Length != 0 && value.Length != 0)
                    settings.Set(key, value);
            }
            return settings;
        }

        private static void RemoveManagedSettings(OrderedSettings settings)
        {
            // ToArray takes a snapshot because Remove changes the key list during the loop.
            foreach (string key in settings.Keys.ToArray())
            {
                if (IsManagedCore(key) || IsManagedDevice(key))
                    settings.Remove(key);
            }
        }

        /// <summary>
        /// Every value goes through Quote. HardwareNumber throws on an unusable version, which
        /// Build reports as vmx-build-failed. Secure boot is written as FALSE when Boot is null.
        /// </summary>
        private static void SetCoreSettings(
            OrderedSettings settings,
            FreeSshVmConfigCompileResult sourceConfiguration,
            ExistVmReconcilePlan reconcilePlan,
            Vim25Api.VirtualMachineConfigInfo currentConfig)
        {
            var desired = reconcilePlan.Desired;
            settings.Set(".encoding", "\"UTF-8\"");
            settings.Set("config.version", "\"8\"");
            settings.Set("virtualHW.version", Quote(HardwareNumber(reconcilePlan.EffectiveHardwareVersion)));
            settings.Set("displayName", Quote(currentConfig == null ? string.Empty : currentConfig.name));
            settings.Set("numvcpus", Quote(desired.CpuCount.ToString(CultureInfo.InvariantCulture)));
            // cpuid.coresPerSocket was stripped with the other managed keys, so a zero or negative
            // count leaves it out of the VMX.
            if (desired.CoresPerSocket > 0)
            {
                settings.Set(
                    "cpuid.coresPerSocket",
                    Quote(desired.CoresPerSocket.ToString(CultureInfo.InvariantCulture)));
            }
            settings.Set("memSize", Quote(desired.MemoryMegabytes.ToString(CultureInfo.InvariantCulture)));
            settings.Set("guestOS", Quote(sourceConfiguration.VmxGuestOs));
            settings.Set("firmware", Quote(desired.Firmware == VmRestoreFirmware.Efi ? "efi" : "bios"));
            settings.Set("uefi.secureBoot.enabled", Quote(desired.Boot != null && desired.Boot.SecureBoot ? "TRUE" : "FALSE"));
            // A blank expected UUID leaves uuid.bios or vc.uuid absent, since both were stripped
            // from the base.
            if (!string.IsNullOrWhiteSpace(reconcilePlan.ExpectedBiosUuid))
            {
                settings.Set("uuid.bios", Quote(reconcilePlan.ExpectedBiosUuid));
            }
            if (!string.IsNullOrWhiteSpace(reconcilePlan.ExpectedInstanceUuid))
            {
                settings.Set("vc.uuid", Quote(reconcilePlan.ExpectedInstanceUuid));
            }
        }

        /// <summary>
        /// Rewrites the pciBridge keys that were stripped: bridge 0 is only marked present, while
        /// bridges 4 to 7 each get pcieRootPort with 8 functions.
        /// </summary>
        private static void AddPciTopology(OrderedSettings settings)
        {
            settings.Set("pciBridge0.present", "\"TRUE\"");
            foreach (int index in new[] { 4, 5, 6, 7 })
            {
                string pciPrefix = "pciBridge" + index;
                settings.Set(pciPrefix + ".present", "\"TRUE\"");
                settings.Set(pciPrefix + ".virtualDev", "\"pcieRootPort\"");
                settings.Set(pciPrefix + ".functions", "\"8\"");
            }
        }

        /// <summary>
        /// Controllers are written in ordinal LogicalId order, and a duplicate LogicalId makes
        /// Dictionary.Add throw. The prefix comes from family and bus; for example, Sata on bus 1
        /// gives sata1.present. virtualDev is written only when VmRestoreControllerTypeMap returns
        /// a non-blank name.
        /// </summary>
        private static IDictionary<string, VmRestoreControllerPlan> AddControllers(
            OrderedSettings settings,
            IEnumerable<VmRestoreControllerPlan> source)
        {
            var controllers = new Dictionary<string, VmRestoreControllerPlan>(StringComparer.Ordinal);
            foreach (VmRestoreControllerPlan controller in (source ?? Enumerable.Empty<VmRestoreControllerPlan>())
                .OrderBy(x => x.LogicalId, StringComparer.Ordinal))
            {
                controllers.Add(controller.LogicalId, controller);
                string prefix = ControllerPrefix(controller);
                settings.Set(prefix + ".present", "\"TRUE\"");
                string virtualDev = VmRestoreControllerTypeMap.ToVmxVirtualDevice(controller.TargetFamily);
                if (!string.IsNullOrWhiteSpace(virtualDev))
                {
                    settings.Set(prefix + ".virtualDev", Quote(virtualDev));
                }
            }
            return controllers;
        }

        /// <summary>
        /// Each disk goes to &lt;controller prefix&gt;:&lt;unit&gt;; for example, an Nvme
        /// controller on bus 0 with unit 2 gives nvme0:2.fileName and deviceType nvme-hardDisk. A
        /// disk whose controller is not in the map throws. The file name prefers the
        /// TargetDescriptorPath of the first Disk action with the same LogicalId, falls back to
        /// SourcePath, and is passed through GetRelativeDiskFileName.
        /// </summary>
        private static void AddDisks(
            OrderedSettings settings,
            IEnumerable<VmRestoreDiskPlan> disks,
            IEnumerable<ExistVmDeviceAction> actions,
            IDictionary<string, VmRestoreControllerPlan> controllers)
        {
            // Materialised once so the per-disk search does not re-enumerate the caller's
            // sequence.
            var actionList = (actions ?? Enumerable.Empty<ExistVmDeviceAction>()).ToList();
            foreach (VmRestoreDiskPlan disk in (disks ?? Enumerable.Empty<VmRestoreDiskPlan>())
                .OrderBy(x => x.LogicalId, StringComparer.Ordinal))
            {
                VmRestoreControllerPlan controller;
                if (!controllers.TryGetValue(disk.TargetControllerLogicalId, out controller))
                    throw new InvalidOperationException("Missing target controller: " + disk.TargetControllerLogicalId);
                ExistVmDeviceAction action = actionList.FirstOrDefault(x =>
                    x.DeviceKind == ExistVmDeviceKind.Disk && string.Equals(x.LogicalId, disk.LogicalId, StringComparison.Ordinal));
                string relative = action != null && !string.IsNullOrWhiteSpace(action.TargetDescriptorPath)
                    ? action.TargetDescriptorPath
                    : disk.SourcePath;
                string prefix = ControllerPrefix(controller) + ":" + disk.TargetUnitNumber.ToString(CultureInfo.InvariantCulture);
                settings.Set(prefix + ".present", "\"TRUE\"");
                settings.Set(prefix + ".fileName", Quote(ExistVmRestoreVmxEditor.GetRelativeDiskFileName(relative)));
                settings.Set(prefix + ".deviceType", Quote(ControllerType(controller.TargetFamily) + "-hardDisk"));
            }
        }

        /// <summary>
        /// Adapters are numbered ethernet0, ethernet1 and so on in ordinal LogicalId order;
        /// AddBootOptions repeats this ordering to find the same number. networkName is written
        /// only when set, and addressType is always generated, so no MAC comes from the plan.
        /// </summary>
        private static void AddNetworks(OrderedSettings settings, IEnumerable<VmRestoreNetworkPlan> networks)
        {
            int index = 0;
            foreach (VmRestoreNetworkPlan network in (networks ?? Enumerable.Empty<VmRestoreNetworkPlan>())
                .OrderBy(x => x.LogicalId, StringComparer.Ordinal))
            {
                string prefix = "ethernet" + (index++).ToString(CultureInfo.InvariantCulture);
                settings.Set(prefix + ".present", "\"TRUE\"");
                settings.Set(prefix + ".virtualDev", Quote(VmRestoreNetworkAdapterTypeMap.ToVmxVirtualDevice(network.AdapterType)));
                settings.Set(prefix + ".startConnected", Quote(network.StartConnected ? "TRUE" : "FALSE"));
                if (!string.IsNullOrWhiteSpace(network.TargetNetworkName))
                {
                    settings.Set(prefix + ".networkName", Quote(network.TargetNetworkName));
                }
                settings.Set(prefix + ".addressType", Quote("generated"));
            }
        }

        /// <summary>
        /// Each CD-ROM is placed at &lt;controller prefix&gt;:&lt;unit&gt; like a disk and throws
        /// if its controller is missing. Every drive is written as a cdrom-raw client device that
        /// starts disconnected.
        /// </summary>
        private static void AddCdroms(
            OrderedSettings settings,
            IEnumerable<VmRestoreCdromPlan> cdroms,
            IDictionary<string, VmRestoreControllerPlan> controllers)
        {
            foreach (VmRestoreCdromPlan cdrom in (cdroms ?? Enumerable.Empty<VmRestoreCdromPlan>())
                .OrderBy(x => x.LogicalId, StringComparer.Ordinal))
            {
                VmRestoreControllerPlan controller;
                if (!controllers.TryGetValue(cdrom.TargetControllerLogicalId, out controller))
                    throw new InvalidOperationException("Missing CD-ROM target controller: " + cdrom.TargetControllerLogicalId);
                string prefix = ControllerPrefix(controller) + ":" + cdrom.TargetUnitNumber.ToString(CultureInfo.InvariantCulture);
                settings.Set(prefix + ".present", "\"TRUE\"");
                settings.Set(prefix + ".deviceType", Quote("cdrom-raw"));
                settings.Set(prefix + ".clientDevice", Quote("TRUE"));
                settings.Set(prefix + ".startConnected", Quote("FALSE"));
            }
        }

        /// <summary>
        /// Only UsbController and UsbXhciController produce output; other kinds are skipped, and a
        /// repeated kind just sets the same key again.
        /// </summary>
        private static void AddOptionalDevices(OrderedSettings settings, IEnumerable<VmRestoreOptionalDevicePlan> devices)
        {
            foreach (VmRestoreOptionalDevicePlan device in devices ?? Enumerable.Empty<VmRestoreOptionalDevicePlan>())
            {
                if (device.Kind == VmRestoreOptionalDeviceKind.UsbController)
                {
                    settings.Set("usb.present", Quote("TRUE"));
                }
                else if (device.Kind == VmRestoreOptionalDeviceKind.UsbXhciController)
                {
                    settings.Set("usb_xhci.present", Quote("TRUE"));
                }
            }
        }

        /// <summary>
        /// Writes nothing when Boot is null, and writes each nullable BIOS option only when it has
        /// a value. bios.bootOrder lists each type once, in first-seen order. Example: disk A
        /// (scsi0 unit 0), network N, disk B (scsi0 unit 1) gives bootOrder hdd,ethernet and
        /// hddOrder scsi0:0,scsi0:1.
        /// </summary>
        private static void AddBootOptions(
            OrderedSettings settings,
            VmRestoreHardwarePlan desired,
            IDictionary<string, VmRestoreControllerPlan> controllers)
        {
            VmRestoreBootOptionsPlan boot = desired.Boot;
            if (boot == null)
                return;
            if (boot.BootDelay.HasValue)
            {
                settings.Set("bios.bootDelay", Quote(boot.BootDelay.Value.ToString(CultureInfo.InvariantCulture)));
            }
            if (boot.BootRetryEnabled.HasValue)
            {
                settings.Set("bios.bootRetry.enabled", Quote(boot.BootRetryEnabled.Value ? "TRUE" : "FALSE"));
            }
            if (boot.BootRetryDelay.HasValue)
            {
                settings.Set("bios.bootRetry.delay", Quote(boot.BootRetryDelay.Value.ToString(CultureInfo.InvariantCulture)));
            }
            if (boot.EnterBiosSetup.HasValue)
            {
                settings.Set("bios.forceSetupOnce", Quote(boot.EnterBiosSetup.Value ? "TRUE" : "FALSE"));
            }
            var bootOrder = new List<string>();
            var hddOrder = new List<string>();
            foreach (VmRestoreBootDevicePlan item in boot.Order ?? new List<VmRestoreBootDevicePlan>())
            {
                string type;
                string device;
                if (item.Kind == VmRestoreBootDeviceKind.Disk)
                {
                    // Single throws when zero or several disks have the item's LogicalId, and the
                    // indexer throws when the disk's controller is absent; Build reports both as
                    // vmx-build-failed.
                    VmRestoreDiskPlan disk = desired.Disks.Single(x => string.Equals(x.LogicalId, item.DeviceLogicalId, StringComparison.Ordinal));
                    VmRestoreControllerPlan controller = controllers[disk.TargetControllerLogicalId];
                    type = "hdd";
                    device = ControllerPrefix(controller) + ":" + disk.TargetUnitNumber;
                    hddOrder.Add(device);
                }
                else if (item.Kind == VmRestoreBootDeviceKind.Network)
                {
                    // Uses the same ordinal LogicalId ordering as AddNetworks, so this position
                    // matches the ethernetN that adapter received.
                    int index = desired.Networks
                        .OrderBy(x => x.LogicalId, StringComparer.Ordinal)
                        .Select((x, i) => new { x.LogicalId, Index = i })
                        .Single(x => x.LogicalId == item.DeviceLogicalId).Index;
                    type = "ethernet";
                    device = "ethernet" + index;
                }
                else
                {
                    // Any kind other than Disk or Network counts as cdrom.
                    type = "cdrom";
                    device = string.Empty;
                }
                // The comparison ignores case, so a type already listed is not added again.
                if (!bootOrder.Contains(type, StringComparer.OrdinalIgnoreCase))
                {
                    bootOrder.Add(type);
                }
            }
            if (bootOrder.Count != 0)
                settings.Set("bios.bootOrder", Quote(string.Join(",", bootOrder)));
            if (hddOrder.Count != 0)
                settings.Set("bios.hddOrder", Quote(string.Join(",", hddOrder)));
        }

        /// <summary>
        /// True, ignoring case, for the fixed core keys SetCoreSettings writes, for keys starting
        /// with bios.boot or pciBridge, and for bios.hddOrder, bios.forceSetupOnce and the three
        /// uuid keys. uuid.location is stripped here but is not written back by this builder.
        /// </summary>
        private static bool IsManagedCore(string key)
        {
            return !(!string.Equals(key, ".encoding", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(key, "config.version", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(key, "virtualHW.version", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(key, "displayName", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(key, "numvcpus", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(key, "cpuid.coresPerSocket", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(key, "memSize", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(key, "guestOS", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(key, "firmware", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(key, "uefi.secureBoot.enabled", StringComparison.OrdinalIgnoreCase) &&
                !key.StartsWith("bios.boot", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(key, "bios.hddOrder", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(key, "bios.forceSetupOnce", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(key, "uuid.bios", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(key, "vc.uuid", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(key, "uuid.location", StringComparison.OrdinalIgnoreCase)) || key.StartsWith("pciBridge", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks only the text before the first dot; for example, scsi0:1.fileName gives scsi0:1.
        /// </summary>
        private static bool IsManagedDevice(string key)
        {
            string prefix = key.Split('.')[0];
            return Numbered(prefix, "scsi") || Numbered(prefix, "sata") || Numbered(prefix, "ide") ||
                Numbered(prefix, "nvme") || Numbered(prefix, "ethernet") || Numbered(prefix, "serial") || prefix.Equals("usb", StringComparison.OrdinalIgnoreCase) || prefix.Equals("usb_xhci", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The part after the family name must parse as a non-negative integer, ignoring anything
        /// from a colon on. So scsi0:1 matches as 0, while a bare sata or scsiX does not.
        /// </summary>
        private static bool Numbered(string value, string prefix)
        {
            if (!value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
            string suffix = value.Substring(prefix.Length);
            int separator = suffix.IndexOf(':');
            if (separator >= 0) suffix = suffix.Substring(0, separator);
            int number;
            return int.TryParse(suffix, out number) && number >= 0;
        }

        /// <summary>
        /// For example, Scsi on bus 2 gives scsi2.
        /// </summary>
        private static string ControllerPrefix(VmRestoreControllerPlan controller)
        {
            return ControllerType(controller.TargetFamily) + controller.TargetBusNumber.ToString(CultureInfo.InvariantCulture);
        }

        private static string ControllerType(VmRestoreControllerFamily family)
        {
            if (family == VmRestoreControllerFamily.Nvme) return "nvme";
            if (family == VmRestoreControllerFamily.Sata) return "sata";
            if (family == VmRestoreControllerFamily.Ide) return "ide";
            // Any family other than Nvme, Sata or Ide maps to scsi.
            return "scsi";
        }

        /// <summary>
        /// Accepts a bare number or a vmx- prefix in any case, so vmx-19 and 19 both give 19.
        /// Blank, non-numeric, zero or negative values throw.
        /// </summary>
        private static string HardwareNumber(string value)
        {
            string text = (value ?? string.Empty).Trim();
            if (text.StartsWith("vmx-", StringComparison.OrdinalIgnoreCase))
                text = text.Substring(4);
            int number;
            if (!int.TryParse(text, out number) || number <= 0)
                throw new InvalidOperationException("Effective hardware version is invalid.");
            return number.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslash added for a quote is
        /// not doubled again. For example, C:\dir becomes "C:\\dir", and null becomes an empty
        /// quoted string.
        /// </summary>
        private static string Quote(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// A trailing newline yields a final empty element, which Parse skips.
        /// </summary>
        private static string[] Lines(string value)
        {
            return (value ?? string.Empty).Replace("\r\n", "\n").Split('\n');
        }

        /// <summary>
        /// Writes key = value in insertion order, using each key's first casing, and ends with a
        /// newline.
        /// </summary>
        private static string Render(OrderedSettings settings)
        {
            return string.Join(Environment.NewLine, settings.Keys.Select(x => x + " = " + settings.Value(x))) + Environment.NewLine;
        }

        /// <summary>
        /// Null code or message becomes empty, and all content fields are empty.
        /// </summary>
        private static FreeSshExistVmVmxBuildResult Failed(string errorCode, string errorMessage)
        {
            return new FreeSshExistVmVmxBuildResult
            {
                Success = false,
                FinalVmxContents = string.Empty,
                DetachedVmxContents = string.Empty,
                HardwareVersion = string.Empty,
                ErrorCode = errorCode ?? string.Empty,
                ErrorMessage = errorMessage ?? string.Empty
            };
        }

        /// <summary>
        /// _keys keeps insertion order while _values ignores case, so scsi0.present and
        /// SCSI0.PRESENT are one setting.
        /// </summary>
        private sealed class OrderedSettings
        {
            private readonly IList<string> _keys = new List<string>();
            private readonly IDictionary<string, string> _values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            internal IEnumerable<string> Keys { get { return _keys; } }

            /// <summary>
            /// Replacing an existing key keeps its position and the casing of its first appearance.
            /// </summary>
            internal void Set(string key, string value)
            {
                if (!_values.ContainsKey(key)) _keys.Add(key);
                _values[key] = value;
            }

            /// <summary>
            /// Does nothing for an unknown key; otherwise it removes the listed key even when its
            /// casing differs from the argument.
            /// </summary>
            internal void Remove(string key)
            {
                if (!_values.Remove(key)) return;
                string found = _keys.FirstOrDefault(x => string.Equals(x, key, StringComparison.OrdinalIgnoreCase));
                if (found != null) _keys.Remove(found);
            }

            /// <summary>
            /// Throws KeyNotFoundException for an unknown key; Render asks only for listed keys.
            /// </summary>
            internal string Value(string key) { return _values[key]; }
        }
    }
}
