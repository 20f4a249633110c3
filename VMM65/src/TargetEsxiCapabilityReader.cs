/*
 * Reads what a target ESXi host can offer a restored virtual machine, and separately derives a
 * fixed compatibility table from an ESXi version string. The SDK reader walks the host's
 * configuration option descriptors and queries each creatable one for its guest OS limits. It then
 * queries networks, datastores and host capability, turning each SDK object into plain capability
 * records. Failures of individual option, target and host queries become diagnostics instead of
 * ending the read, and the outcome is reported through the result type's factory methods. The
 * catalog class parses a version text, picks a maximum vmx hardware version from major, minor and
 * update number, and builds one entry per known hardware version up to that maximum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace VMM65
{
    /// <summary>
    /// One datastore as seen on the target; the list is created empty so callers can add formats
    /// without a null check.
    /// </summary>
    internal sealed class TargetDatastoreCapability
    {
        internal TargetDatastoreCapability()
        {
            ProvisioningFormats = new List<string>();
        }

        internal string Name { get; set; }
        internal bool Accessible { get; set; }
        internal string FileSystemType { get; set; }
        internal string MountPath { get; set; }
        internal long CapacityBytes { get; set; }
        internal long FreeBytes { get; set; }
        internal long MaximumVirtualDiskBytes { get; set; }
        /// <summary>
        /// Formats the datastore accepts for new disks, in preference order; the SDK reader puts
        /// "thin" first when it is offered.
        /// </summary>
        internal IList<string> ProvisioningFormats { get; set; }
        internal TargetCapabilityEvidence Evidence { get; set; }
    }

    internal sealed class TargetHostCapability
    {
        internal int MaximumSupportedVirtualMachines { get; set; }
        internal int MaximumSupportedVcpus { get; set; }
        internal int PhysicalLogicalCpuCount { get; set; }
        internal long PhysicalMemoryMegabytes { get; set; }
        internal bool NestedVirtualizationSupported { get; set; }
        internal bool TpmSupported { get; set; }
        internal TargetCapabilityEvidence Evidence { get; set; }
    }

    /// <summary>
    /// Immutable outcome of a capability read, built only through the static factories so status,
    /// failure kind and error fields stay consistent with each other.
    /// </summary>
    internal sealed class TargetEsxiCapabilityResult
    {
        /// <summary>
        /// Null error strings become empty and null diagnostics become an empty read-only list, so
        /// consumers never have to null-check those members.
        /// </summary>
        private TargetEsxiCapabilityResult(TargetEsxiCapabilities capabilities, string errorCode, string errorMessage, bool canceled, TargetEsxiCapabilityFailureKind failureKind, TargetEsxiCapabilityReadStatus status, IList<VmRestoreHardwarePlanDiagnostic> diagnostics)
        {
            Capabilities = capabilities;
            ErrorCode = errorCode ?? string.Empty;
            ErrorMessage = errorMessage ?? string.Empty;
            Canceled = canceled;
            FailureKind = failureKind;
            Status = status;
            Diagnostics = diagnostics ?? new List<VmRestoreHardwarePlanDiagnostic>().AsReadOnly();
        }

        /// <summary>
        /// A partial read still counts as success: capabilities are usable, and the gaps are
        /// described in Diagnostics.
        /// </summary>
        internal bool Success { get { return Capabilities != null && (Status == TargetEsxiCapabilityReadStatus.Complete || Status == TargetEsxiCapabilityReadStatus.Partial); } }
        internal TargetEsxiCapabilities Capabilities { get; private set; }
        internal string ErrorCode { get; private set; }
        internal string ErrorMessage { get; private set; }
        internal bool Canceled { get; private set; }
        internal TargetEsxiCapabilityFailureKind FailureKind { get; private set; }
        internal TargetEsxiCapabilityReadStatus Status { get; private set; }
        internal IList<VmRestoreHardwarePlanDiagnostic> Diagnostics { get; private set; }

        internal static TargetEsxiCapabilityResult Succeeded(TargetEsxiCapabilities capabilities) { return new TargetEsxiCapabilityResult(capabilities, null, null, false, TargetEsxiCapabilityFailureKind.None, TargetEsxiCapabilityReadStatus.Complete, null); }
        internal static TargetEsxiCapabilityResult PartiallySucceeded(TargetEsxiCapabilities capabilities, IList<VmRestoreHardwarePlanDiagnostic> diagnostics) { return new TargetEsxiCapabilityResult(capabilities, null, null, false, TargetEsxiCapabilityFailureKind.None, TargetEsxiCapabilityReadStatus.Partial, diagnostics); }
        /// <summary>
        /// A failure reported without an explicit kind is classed as a configuration failure.
        /// </summary>
        internal static TargetEsxiCapabilityResult Failed(string code, string message) { return Failed(code, message, TargetEsxiCapabilityFailureKind.Configuration); }
        internal static TargetEsxiCapabilityResult Failed(string code, string message, TargetEsxiCapabilityFailureKind failureKind) { return new TargetEsxiCapabilityResult(null, code, message, false, failureKind, TargetEsxiCapabilityReadStatus.Failed, null); }
        /// <summary>
        /// Cancellation carries fixed error text and sets both the Canceled flag and the Cancelled
        /// status and kind.
        /// </summary>
        internal static TargetEsxiCapabilityResult Cancelled() { return new TargetEsxiCapabilityResult(null, "canceled", "capability read canceled", true, TargetEsxiCapabilityFailureKind.Cancelled, TargetEsxiCapabilityReadStatus.Cancelled, null); }
    }

    /// <summary>
    /// Thin adapter that forwards each capability query to the CvExsi instance, so the reader can
    /// be exercised against other implementations of the operations interface.
    /// </summary>
    internal sealed class PaidSdkTargetCapabilityOperations : IPaidSdkTargetCapabilityOperations
    {
        private readonly CvExsi _esxi;

        internal PaidSdkTargetCapabilityOperations(CvExsi esxi)
        {
            if (esxi == null) throw new ArgumentNullException("esxi");
            _esxi = esxi;
        }

        public Vim25Api.VirtualMachineConfigOptionDescriptor[] QueryOptionDescriptors() { return _esxi.QueryRestoreConfigOptionDescriptors(); }
        public Vim25Api.VirtualMachineConfigOption QueryOption(string version) { return _esxi.QueryRestoreConfigOption(version); }
        public string TargetIdentity { get { return _esxi.GetRestoreTargetIdentity(); } }
        public Vim25Api.ConfigTarget QueryTargets() { return _esxi.QueryRestoreConfigTarget(); }
        public Vim25Api.HostCapability QueryHostCapability() { return _esxi.QueryRestoreHostCapability(); }
    }

    /// <summary>
    /// Builds a TargetEsxiCapabilities snapshot from SDK queries, keeping whatever could be read
    /// and recording what could not.
    /// </summary>
    internal sealed class PaidSdkTargetEsxiCapabilityReader : ITargetEsxiCapabilityReader
    {
        private readonly IPaidSdkTargetCapabilityOperations _operations;
        /// <summary>
        /// Optional; when null, skipped options are only written to CLog.
        /// </summary>
        private readonly IRestoreLogObserver _observer;

        internal PaidSdkTargetEsxiCapabilityReader(IPaidSdkTargetCapabilityOperations operations) : this(operations, null) { }

        internal PaidSdkTargetEsxiCapabilityReader(IPaidSdkTargetCapabilityOperations operations, IRestoreLogObserver observer)
        {
            if (operations == null) throw new ArgumentNullException("operations");
            _operations = operations;
            _observer = observer;
        }

        public VmRestoreProviderKind ProviderKind { get { return VmRestoreProviderKind.PaidSdk; } }

        /// <summary>
        /// Hardware versions and guest capabilities come from the config options; at least one
        /// option must load or the read fails outright. Networks, datastores and host data are each
        /// read in their own try block, so a failure in one leaves the others filled. A token
        /// cancelled during the option loop or between the later stages surfaces as
        /// OperationCanceledException and becomes a Cancelled result.
        /// </summary>
        public TargetEsxiCapabilityResult Read(VMHelper.Restore.RestoreV3EventContext eventContext, CancellationToken cancellationToken)
        {
            // Checked before any SDK call so an already-cancelled read does no remote work.
            if (cancellationToken.IsCancellationRequested) return TargetEsxiCapabilityResult.Cancelled();
            try
            {
                // A null descriptor array is treated as empty, which then falls through to the
                // config-option-unavailable failure.
                var descriptors = _operations.QueryOptionDescriptors() ?? new Vim25Api.VirtualMachineConfigOptionDescriptor[0];
                var capabilities = new TargetEsxiCapabilities();
                var diagnostics = new List<VmRestoreHardwarePlanDiagnostic>();
                int configOptionCount = 0;
                foreach (var descriptor in descriptors)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Skips descriptors that are null, have no key, or explicitly report
                    // createSupported as false; a descriptor that leaves createSupported
                    // unspecified is still queried.
                    if (descriptor == null || string.IsNullOrWhiteSpace(descriptor.key) || descriptor.createSupportedSpecified && !descriptor.createSupported) continue;
                    Vim25Api.VirtualMachineConfigOption option;
                    // Cancellation is rethrown so the outer handler turns it into a Cancelled
                    // result; any other error only skips this one version.
                    try { option = _operations.QueryOption(descriptor.key); }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) {
                        LogSkippedOption(eventContext, descriptor.key, string.Empty, ex);
                        diagnostics.Add(new VmRestoreHardwarePlanDiagnostic("config-option-query-failed", "Target configuration option could not be read: " + descriptor.key));
                        continue;
                    }
                    // An empty option is logged and noted as a diagnostic but does not count
                    // towards configOptionCount.
                    if (option == null) { LogSkippedOption(eventContext, descriptor.key, string.Empty, null); diagnostics.Add(new VmRestoreHardwarePlanDiagnostic("config-option-query-empty", "Target configuration option was empty: " + descriptor.key)); continue; }
                    configOptionCount++;
                    // The descriptor key is used as the hardware version identifier and as the key
                    // for each guest capability below.
                    capabilities.HardwareVersions.Add(descriptor.key);
                    foreach (var guest in option.guestOSDescriptor ?? new Vim25Api.GuestOsDescriptor[0])
                        if (guest != null && !string.IsNullOrWhiteSpace(guest.id)) capabilities.AddGuestCapability(descriptor.key, NormalizeGuest(guest, TargetCapabilityEvidence.ObservedBySdk));
                }
                // Reached when every descriptor was skipped or failed, for example an empty
                // descriptor list or three descriptors that all threw; diagnostics gathered so far
                // are not returned.
                if (configOptionCount == 0) return TargetEsxiCapabilityResult.Failed("config-option-unavailable", "Target configuration options are unavailable.");

                cancellationToken.ThrowIfCancellationRequested();
                // A null ConfigTarget is replaced by an empty one, giving empty network and
                // datastore lists rather than an error.
                try
                {
                    var target = _operations.QueryTargets() ?? new Vim25Api.ConfigTarget();
                    capabilities.Networks = NormalizeNetworks(target);
                    capabilities.Datastores = NormalizeDatastores(target);
                    // Union of every datastore's formats, de-duplicated ignoring case and kept in
                    // first-seen order; with two datastores offering [thin, zeroedthick,
                    // eagerzeroedthick] and [zeroedthick, eagerzeroedthick], the result is thin,
                    // zeroedthick, eagerzeroedthick.
                    capabilities.SupportedProvisioningFormats = capabilities.Datastores.SelectMany(datastore => datastore.ProvisioningFormats).Distinct(StringComparer.OrdinalIgnoreCase).ToList().AsReadOnly();
                }
                catch (Exception ex) { diagnostics.Add(new VmRestoreHardwarePlanDiagnostic("config-target-query-failed", "Target network and datastore capabilities could not be read: " + Safe(ex.Message))); }

                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // A null HostCapability is replaced by an empty one, so every host limit
                    // normalizes to 0 or false.
                    var host = _operations.QueryHostCapability() ?? new Vim25Api.HostCapability();
                    capabilities.Host = NormalizeHost(host);
                }
                catch (Exception ex) { diagnostics.Add(new VmRestoreHardwarePlanDiagnostic("host-capability-query-failed", "Target host capabilities could not be read: " + Safe(ex.Message))); }
                // Any diagnostic, including one skipped option among several good ones, downgrades
                // the result to partial.
                return diagnostics.Count == 0 ? TargetEsxiCapabilityResult.Succeeded(capabilities) : TargetEsxiCapabilityResult.PartiallySucceeded(capabilities, diagnostics.AsReadOnly());
            }
            catch (OperationCanceledException) { return TargetEsxiCapabilityResult.Cancelled(); }
            catch (Exception ex) { return TargetEsxiCapabilityResult.Failed("capability-read-failed", "target capability read failed: " + Safe(ex.Message)); }
        }

        /// <summary>
        /// Writes one structured line about a config option that was skipped; caller attributes
        /// supply the function, file and line recorded in the log.
        /// </summary>
        private void LogSkippedOption(VMHelper.Restore.RestoreV3EventContext eventContext, string version, string guestId, Exception exception, [CallerMemberName] string functionName = "", [CallerFilePath] string sourceFile = "", [CallerLineNumber] int sourceLine = 0)
        {
            string detail = VMHelper.Restore.RestoreStageLog.FormatDiagnostic(functionName, null, eventContext, "config-option-query", VMHelper.Restore.RestoreStageLog.Field("version", version), VMHelper.Restore.RestoreStageLog.Field("guestId", guestId), VMHelper.Restore.RestoreStageLog.Field("target", _operations.TargetIdentity), VMHelper.Restore.RestoreStageLog.Field("exception", exception == null ? null : exception.GetType().Name), VMHelper.Restore.RestoreStageLog.Field("message", exception == null ? null : exception.Message));
            // Logging and observer failures are swallowed so a broken sink cannot abort the
            // capability read.
            try { CLog.WriteLine(detail, sourceFile, sourceLine); } catch { }
            if (_observer != null) { try { _observer.Observe(detail, sourceFile, sourceLine); } catch { } }
        }

        /// <summary>
        /// Copies one SDK guest descriptor into a capability record, turning null string arrays
        /// into empty lists and null strings into empty strings.
        /// </summary>
        private static TargetGuestOsCapabilities NormalizeGuest(Vim25Api.GuestOsDescriptor source, TargetCapabilityEvidence evidence)
        {
            return new TargetGuestOsCapabilities
            {
                GuestId = source.id ?? string.Empty,
                MaximumCpuCount = source.supportedMaxCPUs,
                MinimumMemoryMegabytes = source.supportedMinMemMB,
                MaximumMemoryMegabytes = source.supportedMaxMemMB,
                MaximumDiskCount = source.supportedNumDisks,
                SupportedDiskControllers = (source.supportedDiskControllerList ?? new string[0]).ToList(),
                RecommendedScsiController = source.recommendedSCSIController ?? string.Empty,
                SupportedEthernetCards = (source.supportedEthernetCard ?? new string[0]).ToList(),
                SupportedFirmware = (source.supportedFirmware ?? new string[0]).ToList(),
                SupportsSecureBoot = source.supportsSecureBootSpecified && source.supportsSecureBoot,
                Evidence = evidence
            };
        }

        /// <summary>
        /// Standard networks are kept only when accessible and named, and get a StableId of
        /// "standard:" plus the name. Distributed portgroups need both a switch UUID and a
        /// portgroup key, for example "dvs:" + uuid + ":" + key, and are recorded as accessible
        /// with a possibly empty name.
        /// </summary>
        private static IList<TargetNetworkCapability> NormalizeNetworks(Vim25Api.ConfigTarget target)
        {
            var result = new List<TargetNetworkCapability>();
            foreach (var networkInfo in target.network ?? new Vim25Api.VirtualMachineNetworkInfo[0])
            {
                var network = networkInfo == null ? null : networkInfo.network;
                if (network == null || !network.accessible || string.IsNullOrWhiteSpace(network.name)) continue;
                result.Add(new TargetNetworkCapability { StableId = "standard:" + network.name, Name = network.name, BackingKind = "standard", Accessible = true, Evidence = TargetCapabilityEvidence.ObservedBySdk });
            }
            foreach (var dvs in target.distributedVirtualPortgroup ?? new Vim25Api.DistributedVirtualPortgroupInfo[0])
            {
                if (dvs == null || string.IsNullOrWhiteSpace(dvs.switchUuid) || string.IsNullOrWhiteSpace(dvs.portgroupKey)) continue;
                result.Add(new TargetNetworkCapability { StableId = "dvs:" + dvs.switchUuid + ":" + dvs.portgroupKey, Name = dvs.portgroupName ?? string.Empty, BackingKind = "distributed", Accessible = true, SwitchUuid = dvs.switchUuid, PortgroupKey = dvs.portgroupKey, Evidence = TargetCapabilityEvidence.ObservedBySdk });
            }
            return result.AsReadOnly();
        }

        /// <summary>
        /// The name comes from the datastore summary when one is present, otherwise from the info
        /// object; unnamed entries are dropped.
        /// </summary>
        private static IList<TargetDatastoreCapability> NormalizeDatastores(Vim25Api.ConfigTarget target)
        {
            var result = new List<TargetDatastoreCapability>();
            foreach (var store in target.datastore ?? new Vim25Api.VirtualMachineDatastoreInfo[0])
            {
                if (store == null) continue;
                var summary = store.datastore;
                string name = summary == null ? store.name : summary.name;
                if (string.IsNullOrWhiteSpace(name)) continue;
                // Every datastore gets the two thick formats; thin is added in front only when
                // per-file thin provisioning is reported.
                var formats = new List<string> { "zeroedthick", "eagerzeroedthick" };
                if (store.capability != null && store.capability.perFileThinProvisioningSupported) formats.Insert(0, "thin");
                // Accessible needs a summary that says accessible, so an entry named only from the
                // info object is recorded as inaccessible; an unspecified maximum disk size
                // becomes 0.
                result.Add(new TargetDatastoreCapability { Name = name, Accessible = store.datastore != null && store.datastore.accessible, MaximumVirtualDiskBytes = store.maxVirtualDiskCapacitySpecified ? store.maxVirtualDiskCapacity : 0, ProvisioningFormats = formats.AsReadOnly(), Evidence = TargetCapabilityEvidence.ObservedBySdk });
            }
            return result.AsReadOnly();
        }

        /// <summary>
        /// Limits left unspecified by the SDK become 0, and flags become true only when both
        /// specified and set.
        /// </summary>
        private static TargetHostCapability NormalizeHost(Vim25Api.HostCapability source)
        {
            return new TargetHostCapability {
                MaximumSupportedVirtualMachines = source.maxSupportedVMsSpecified ? source.maxSupportedVMs : 0,
                MaximumSupportedVcpus = source.maxSupportedVcpusSpecified ? source.maxSupportedVcpus : 0,
                NestedVirtualizationSupported = source.nestedHVSupportedSpecified && source.nestedHVSupported,
                TpmSupported = source.tpmSupportedSpecified && source.tpmSupported,
                Evidence = TargetCapabilityEvidence.ObservedBySdk
            };
        }

        /// <summary>
        /// Prepares exception text for diagnostics: line breaks become spaces so the text stays on
        /// one line, credential-like fragments are masked, and the result is capped at 256
        /// characters.
        /// </summary>
        internal static string Safe(string value)
        {
            string safe = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
            // Masks each keyword plus any following separator and non-space token, ignoring case;
            // "token=abc123 failed" becomes "[redacted] failed".
            safe = System.Text.RegularExpressions.Regex.Replace(safe, @"(?i)(password|secret|token)(\s*[:=]?\s*\S*)?", "[redacted]");
            return safe.Length <= 256 ? safe : safe.Substring(0, 256);
        }
    }

    /// <summary>
    /// Output of the static catalog; on failure the lists are empty and the strings empty rather
    /// than null.
    /// </summary>
    internal sealed class EsxiVmxCompatibilityResult
    {
        internal bool Success { get; set; }
        internal string ProductVersion { get; set; }
        internal string MaximumHardwareVersion { get; set; }
        internal IList<string> HardwareVersions { get; set; }
        internal IList<EsxiVmxCatalogEntry> Entries { get; set; }
        internal string ErrorCode { get; set; }
        internal string ErrorMessage { get; set; }
    }

    internal sealed class EsxiVmxCatalogEntry
    {
        internal EsxiVmxCatalogEntry() { DiskControllers = new List<string>(); EthernetCards = new List<string>(); Firmware = new List<string>(); }
        internal string HardwareVersion { get; set; }
        internal int MaximumCpuCount { get; set; }
        internal long MaximumMemoryMegabytes { get; set; }
        internal int MaximumDiskCount { get; set; }
        internal IList<string> DiskControllers { get; set; }
        internal IList<string> EthernetCards { get; set; }
        internal IList<string> Firmware { get; set; }
        internal bool SupportsSecureBoot { get; set; }
    }

    /// <summary>
    /// Derives hardware capabilities from the ESXi version text alone, without querying the host.
    /// </summary>
    internal static class EsxiVmxCompatibilityCatalog
    {
        /// <summary>
        /// Only these versions can appear in a result, in ascending order, so HardwareVersions and
        /// Entries are ascending as well.
        /// </summary>
        private static readonly int[] KnownHardwareVersions = new[] { 4, 7, 8, 9, 10, 11, 13, 14, 15, 17, 18, 19, 20, 21 };

        /// <summary>
        /// Parses major, minor and patch, finds the update level, maps the release to a maximum vmx
        /// version and returns entries for all known versions up to it. For "VMware ESXi 7.0.3"
        /// there is no "Update" text, so the patch 3 is the update number, giving maximum 19 and
        /// twelve entries from vmx-4 to vmx-19.
        /// </summary>
        internal static EsxiVmxCompatibilityResult Resolve(string versionText)
        {
            // Takes the first "digits.digits" with an optional third part; the optional prefix
            // does not change which numbers are captured.
            var match = System.Text.RegularExpressions.Regex.Match(versionText ?? string.Empty, @"(?:(?:VMware\s+ESXi\s+|Version\s*:\s*))?(?<major>\d+)\.(?<minor>\d+)(?:\.(?<patch>\d+))?", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!match.Success) return Failed("target-version-unrecognized", "Target ESXi version is unrecognized.");
            int major, minor;
            if (!int.TryParse(match.Groups["major"].Value, out major) || !int.TryParse(match.Groups["minor"].Value, out minor)) return Failed("target-version-unrecognized", "Target ESXi version is unrecognized.");
            // A missing patch group leaves patch at 0.
            int patch; int.TryParse(match.Groups["patch"].Value, out patch);
            var update = System.Text.RegularExpressions.Regex.Match(versionText ?? string.Empty, "Update\\s*(?::\\s*)?(?<update>\\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // An explicit "Update N" wins; otherwise the patch number serves as the update level.
            int updateNumber; if (!int.TryParse(update.Groups["update"].Value, out updateNumber)) updateNumber = patch;
            // Only when neither source gives a non-zero update is the build number consulted;
            // releases other than 6.7, 7.0 and 8.0 still get 0 there.
            if (updateNumber == 0) updateNumber = UpdateFromBuild(major, minor, versionText);
            int maximum;
            // 6.5 maps to 13 whatever the update; any release not listed here fails with a catalog
            // error.
            if (major == 6 && minor == 5) maximum = 13;
            else if (major == 6 && minor == 7) maximum = updateNumber >= 2 ? 15 : 14;
            else if (major == 7 && minor == 0) maximum = updateNumber >= 2 ? 19 : updateNumber == 1 ? 18 : 17;
            else if (major == 8 && minor == 0) maximum = updateNumber >= 2 ? 21 : 20;
            else return Failed("target-version-unrecognized", "Target ESXi version is not in the compatibility catalog.");
            var entries = KnownHardwareVersions.Where(value => value <= maximum).Select(CreateEntry).ToList().AsReadOnly();
            return new EsxiVmxCompatibilityResult { Success = true, ProductVersion = major + "." + minor + "." + patch, MaximumHardwareVersion = "vmx-" + maximum, HardwareVersions = entries.Select(entry => entry.HardwareVersion).ToList().AsReadOnly(), Entries = entries, ErrorCode = string.Empty, ErrorMessage = string.Empty };
        }

        /// <summary>
        /// Maps a build number to an update level by fixed per-release thresholds, for example an
        /// 8.0 build of 22000000 lies between the two 8.0 thresholds and yields 1, so Resolve picks
        /// maximum 20.
        /// </summary>
        private static int UpdateFromBuild(int major, int minor, string versionText)
        {
            var match = System.Text.RegularExpressions.Regex.Match(versionText ?? string.Empty, "build(?:-|:|\\s)+(?<build>\\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            long build;
            // Without a "build" followed by digits, 0 is returned and the base maximum for the
            // release applies.
            if (!long.TryParse(match.Groups["build"].Value, out build)) return 0;
            if (major == 6 && minor == 7) { if (build >= 13006603) return 2; if (build >= 10302608) return 1; }
            if (major == 7 && minor == 0) { if (build >= 17630552) return 2; if (build >= 16850804) return 1; }
            if (major == 8 && minor == 0) { if (build >= 22380479) return 2; if (build >= 21493926) return 1; }
            return 0;
        }

        /// <summary>
        /// Each entry starts with the baseline controllers, NICs and BIOS; version 7 and later add
        /// further controllers, NICs and EFI, and version 13 and later add nvme and secure boot.
        /// vmx-4 therefore lists only buslogic, lsilogic, ide, vlance, e1000 and bios.
        /// </summary>
        private static EsxiVmxCatalogEntry CreateEntry(int hardwareVersion)
        {
            var controllers = new List<string> { "buslogic", "lsilogic", "ide" };
            var ethernet = new List<string> { "vlance", "e1000" };
            var firmware = new List<string> { "bios" };
            if (hardwareVersion >= 7) { controllers.AddRange(new[] { "lsilogicsas", "pvscsi", "sata" }); ethernet.AddRange(new[] { "e1000e", "vmxnet3" }); firmware.Add("efi"); }
            if (hardwareVersion >= 13) controllers.Add("nvme");
            return new EsxiVmxCatalogEntry { HardwareVersion = "vmx-" + hardwareVersion, MaximumCpuCount = MaximumCpuCount(hardwareVersion), MaximumMemoryMegabytes = MaximumMemoryMegabytes(hardwareVersion), MaximumDiskCount = 60, DiskControllers = controllers.AsReadOnly(), EthernetCards = ethernet.AsReadOnly(), Firmware = firmware.AsReadOnly(), SupportsSecureBoot = hardwareVersion >= 13 };
        }
        /// <summary>
        /// Stepwise CPU ceiling by hardware version: vmx-13 gives 128, vmx-15 gives 256, vmx-17 and
        /// above give 768.
        /// </summary>
        private static int MaximumCpuCount(int hardwareVersion) { return hardwareVersion <= 4 ? 4 : hardwareVersion <= 7 ? 8 : hardwareVersion <= 8 ? 32 : hardwareVersion <= 10 ? 64 : hardwareVersion <= 14 ? 128 : hardwareVersion <= 15 ? 256 : 768; }
        /// <summary>
        /// Stepwise memory ceiling in megabytes: vmx-11 gives 4194304, vmx-13 through vmx-15 give
        /// 6291456, later versions give 25165824.
        /// </summary>
        private static long MaximumMemoryMegabytes(int hardwareVersion) { return hardwareVersion <= 4 ? 65536L : hardwareVersion <= 7 ? 261120L : hardwareVersion <= 10 ? 1048576L : hardwareVersion <= 11 ? 4194304L : hardwareVersion <= 15 ? 6291456L : 25165824L; }
        /// <summary>
        /// Shared failure shape so callers can read every member without null checks.
        /// </summary>
        private static EsxiVmxCompatibilityResult Failed(string code, string message) { return new EsxiVmxCompatibilityResult { Success = false, ProductVersion = string.Empty, MaximumHardwareVersion = string.Empty, HardwareVersions = new List<string>(), Entries = new List<EsxiVmxCatalogEntry>(), ErrorCode = code, ErrorMessage = message }; }
    }
}
