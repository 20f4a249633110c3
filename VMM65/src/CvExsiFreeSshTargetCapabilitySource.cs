/*
 * Reads an ESXi target's restore capabilities through an SSH transport. Read connects first, then
 * takes the product version from the constructor or from a command, and resolves it through the
 * version catalog into hardware versions and guest limits for each version. It then runs the CPU,
 * memory, datastore and portgroup queries in that order on the same transport. Each query helper
 * appends to one shared diagnostics list and signals cancellation through an out flag that Read
 * checks before going on. Connection, version and catalog failures end the read with a failed
 * result, while query failures only leave defaults in place.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using VMHelper.Restore;

namespace VMM65
{
    /// <summary>
    /// Reads target capabilities over SSH. A version catalog failure is fatal. CPU, memory,
    /// datastore and network problems only add diagnostics and turn the result into a partial
    /// success.
    /// </summary>
    internal sealed class CvExsiFreeSshTargetCapabilitySource : IFreeSshTargetCapabilitySource
    {
        /// <summary>
        /// Connect gets its own 30-second budget and each command gets a separate one. Without a
        /// cached version, the worst case is therefore one connect plus five commands, each up to
        /// its own timeout.
        /// </summary>
        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(30);
        private readonly IRestoreSshTransport _transport;
        /// <summary>
        /// An empty or whitespace-only value counts as no cached version, because Read tests it
        /// with IsNullOrWhiteSpace.
        /// </summary>
        private readonly string _cachedProductVersion;

        /// <summary>
        /// Chains with an empty version, so every Read made through this constructor runs the
        /// version command.
        /// </summary>
        internal CvExsiFreeSshTargetCapabilitySource(IRestoreSshTransport transport,
            IRestoreLogObserver observer = null)
            : this(string.Empty, transport, observer)
        {
        }

        internal CvExsiFreeSshTargetCapabilitySource(string cachedProductVersion,
            IRestoreSshTransport transport, IRestoreLogObserver observer = null)
        {
            // A null version is turned into an empty string so the whitespace test in Read and the
            // catalog lookup always receive a string.
            _cachedProductVersion = cachedProductVersion ?? string.Empty;
            // The transport is required, so a missing one throws here at construction instead of
            // later inside Read.
            _transport = transport ?? throw new ArgumentNullException("transport");
        }

        public TargetEsxiCapabilityResult Read(CancellationToken cancellationToken)
        {
            // Checking before Connect avoids opening an SSH session for a token that is already
            // cancelled.
            if (cancellationToken.IsCancellationRequested) return TargetEsxiCapabilityResult.Cancelled();
            var connected = _transport.Connect(ConnectTimeout, cancellationToken);
            // ConnectionFailure decides between cancellation, an authentication failure and a
            // connection failure.
            if (!connected.Success) return ConnectionFailure(connected);

            // When a product version was supplied up front, the "vmware -v" query is skipped.
            var version = _cachedProductVersion;
            if (string.IsNullOrWhiteSpace(version))
            {
                var versionResult = GetEsxiVersionBySsh(cancellationToken);
                if (!versionResult.Success) return CommandFailure(versionResult);
                // The raw standard output of the command is handed to the catalog without
                // trimming.
                version = versionResult.StandardOutput;
            }

            // The hardware version set comes from the version catalog. Without a resolved version
            // no capabilities are returned at all.
            var compatibility = EsxiVmxCompatibilityCatalog.Resolve(version);
            if (!compatibility.Success)
            {
                // The catalog's error code and message are forwarded unchanged and are not passed
                // through Safe.
                return TargetEsxiCapabilityResult.Failed(compatibility.ErrorCode, compatibility.ErrorMessage);
            }

            // Capabilities are built from the catalog before any hardware query runs, so even a
            // partial success carries every catalog guest limit.
            var capabilities = BuildCapabilities(compatibility.Entries);
            var diagnostics = new List<VmRestoreHardwarePlanDiagnostic>();
            bool canceled;
            // Host is assigned even when it is null, which happens when neither CPU nor memory
            // produced a value.
            capabilities.Host = ReadHostCapabilities(diagnostics, cancellationToken, out canceled);
            // Cancellation is checked after every query, so no partial result is returned once
            // cancellation has been requested.
            if (canceled || cancellationToken.IsCancellationRequested) return TargetEsxiCapabilityResult.Cancelled();

            // Null here means the query or its parsing failed, and a diagnostic has already been
            // recorded for it.
            var datastores = ReadDatastores(diagnostics, cancellationToken, out canceled);
            if (canceled || cancellationToken.IsCancellationRequested) return TargetEsxiCapabilityResult.Cancelled();
            // A failed query leaves the default DeferredToProvisioning mode in place. Only a
            // non-empty observed datastore list switches to strict capacity checks.
            if (datastores != null)
            {
                capabilities.Datastores = datastores;
                // For example, two parsed datastores give Prevalidated, while zero datastores keep
                // DeferredToProvisioning and have already added the empty-datastore diagnostic.
                capabilities.EnvironmentValidationMode = datastores.Count == 0
                    ? TargetEnvironmentValidationMode.DeferredToProvisioning
                    : TargetEnvironmentValidationMode.Prevalidated;
            }
            // Null means failure, which leaves Networks at whatever BuildCapabilities set. An
            // empty list is still assigned.
            var networks = ReadStandardNetworks(diagnostics, cancellationToken, out canceled);
            if (canceled || cancellationToken.IsCancellationRequested) return TargetEsxiCapabilityResult.Cancelled();
            // A vSwitch portgroup is not the only supported destination backing. Keep
            // the observed list only when non-destructive ESXCLI succeeds without
            // turning ordinary evidence incompleteness into a hard provider refusal.
            if (networks != null) capabilities.Networks = networks;

            // Any diagnostic, even one about an empty datastore list, makes the result a partial
            // success.
            return diagnostics.Count == 0
                ? TargetEsxiCapabilityResult.Succeeded(capabilities)
                : TargetEsxiCapabilityResult.PartiallySucceeded(capabilities, diagnostics.AsReadOnly());
        }

        /// <summary>
        /// Returns null only when neither CPU nor memory produced a valid value. A single valid
        /// reading is kept and the other field is left at its default.
        /// </summary>
        private TargetHostCapability ReadHostCapabilities(
            IList<VmRestoreHardwarePlanDiagnostic> diagnostics,
            CancellationToken cancellationToken, out bool canceled)
        {
            canceled = false;
            // The SSH evidence tag is set in advance, so a returned host carries it even if only
            // one of its two values was read.
            var host = new TargetHostCapability { Evidence = TargetCapabilityEvidence.ObservedBySsh };
            bool anyValid = false;

            var cpu = GetHostCpuBySsh(cancellationToken);
            // A cancelled CPU query returns before the memory command is sent.
            if (cpu.Canceled) { canceled = true; return null; }
            if (!cpu.Success)
            {
                AddCommandDiagnostic(diagnostics, "target-cpu-query-failed",
                    "Free SSH target CPU query failed", cpu);
            }
            else
            {
                try
                {
                    // Any exception from the parser is caught below and turned into a diagnostic,
                    // and the memory query still runs afterwards.
                    host.PhysicalLogicalCpuCount =
                        EsxcliCapabilityParser.ParseLogicalCpuCount(cpu.StandardOutput);
                    anyValid = true;
                }
                catch (Exception ex)
                {
                    AddParseDiagnostic(diagnostics, "target-cpu-output-invalid",
                        "Free SSH target CPU output is invalid", ex);
                }
            }

            var memory = GetHostMemoryBySsh(cancellationToken);
            // Cancellation discards a CPU value that was already parsed, because the method
            // returns null instead of the partial host.
            if (memory.Canceled) { canceled = true; return null; }
            if (!memory.Success)
            {
                AddCommandDiagnostic(diagnostics, "target-memory-query-failed",
                    "Free SSH target memory query failed", memory);
            }
            else
            {
                try
                {
                    host.PhysicalMemoryMegabytes =
                        EsxcliCapabilityParser.ParsePhysicalMemoryMegabytes(memory.StandardOutput);
                    anyValid = true;
                }
                catch (Exception ex)
                {
                    AddParseDiagnostic(diagnostics, "target-memory-output-invalid",
                        "Free SSH target memory output is invalid", ex);
                }
            }

            // For example, if the CPU output is invalid but memory parses, the host is returned
            // with only memory set and one CPU diagnostic is added.
            return anyValid ? host : null;
        }

        private IList<TargetDatastoreCapability> ReadDatastores(
            IList<VmRestoreHardwarePlanDiagnostic> diagnostics,
            CancellationToken cancellationToken, out bool canceled)
        {
            canceled = false;
            var result = GetDatastoresBySsh(cancellationToken);
            if (result.Canceled) { canceled = true; return null; }
            if (!result.Success)
            {
                AddCommandDiagnostic(diagnostics, "target-datastore-query-failed",
                    "Free SSH target datastore query failed", result);
                // Null, unlike an empty list, tells Read that no datastore evidence exists, so the
                // datastore list and validation mode are left untouched.
                return null;
            }
            try
            {
                var datastores =
                    EsxcliCapabilityParser.ParseDatastores(result.StandardOutput);
                // An empty list is still returned rather than null, which is why the caller keeps
                // the deferred validation mode.
                if (datastores.Count == 0)
                {
                    diagnostics.Add(new VmRestoreHardwarePlanDiagnostic(
                        "target-datastore-empty",
                        "Free SSH target datastore query returned no mounted VM datastore."));
                }
                return datastores;
            }
            catch (Exception ex)
            {
                AddParseDiagnostic(diagnostics, "target-datastore-output-invalid",
                    "Free SSH target datastore output is invalid", ex);
                return null;
            }
        }

        private IList<TargetNetworkCapability> ReadStandardNetworks(
            IList<VmRestoreHardwarePlanDiagnostic> diagnostics,
            CancellationToken cancellationToken, out bool canceled)
        {
            canceled = false;
            var result = GetStandardNetworksBySsh(cancellationToken);
            if (result.Canceled) { canceled = true; return null; }
            if (!result.Success)
            {
                AddCommandDiagnostic(diagnostics, "target-network-query-failed",
                    "Free SSH target standard network query failed", result);
                return null;
            }
            try
            {
                // An empty portgroup list is returned without any diagnostic, unlike an empty
                // datastore list.
                return EsxcliCapabilityParser.ParseStandardNetworks(result.StandardOutput);
            }
            catch (Exception ex)
            {
                AddParseDiagnostic(diagnostics, "target-network-output-invalid",
                    "Free SSH target standard network output is invalid", ex);
                return null;
            }
        }

        // Keep every raw target command isolated inside this source.
        private RestoreSshCommandResult GetEsxiVersionBySsh(CancellationToken cancellationToken)
        {
            // Unlike the other queries, this command has no CSV formatter, and its output is used
            // as the version text as it stands.
            return _transport.Execute("vmware -v", RestoreSshStage.Command,
                CommandTimeout, cancellationToken);
        }

        private RestoreSshCommandResult GetHostCpuBySsh(CancellationToken cancellationToken)
        {
            // The CSV formatter is requested for each esxcli query, and the matching
            // EsxcliCapabilityParser method parses that output.
            return _transport.Execute("esxcli --formatter=csv hardware cpu global get",
                RestoreSshStage.Command, CommandTimeout, cancellationToken);
        }

        private RestoreSshCommandResult GetHostMemoryBySsh(CancellationToken cancellationToken)
        {
            return _transport.Execute("esxcli --formatter=csv hardware memory get",
                RestoreSshStage.Command, CommandTimeout, cancellationToken);
        }

        private RestoreSshCommandResult GetDatastoresBySsh(CancellationToken cancellationToken)
        {
            return _transport.Execute("esxcli --formatter=csv storage filesystem list",
                RestoreSshStage.Command, CommandTimeout, cancellationToken);
        }

        private RestoreSshCommandResult GetStandardNetworksBySsh(CancellationToken cancellationToken)
        {
            return _transport.Execute(
                "esxcli --formatter=csv network vswitch standard portgroup list",
                RestoreSshStage.Command, CommandTimeout, cancellationToken);
        }

        /// <summary>
        /// A failure during the Authenticating stage is reported as an authorization failure. Every
        /// other stage is reported as a connectivity failure. The user-facing messages are in
        /// Chinese.
        /// </summary>
        private static TargetEsxiCapabilityResult ConnectionFailure(RestoreSshResult connected)
        {
            if (connected.Canceled) return TargetEsxiCapabilityResult.Cancelled();
            // Only the Authentication stage selects the authentication code, message and failure
            // kind. Every other stage is treated as a connection failure.
            bool auth = connected.Stage == RestoreSshStage.Authentication;
            return TargetEsxiCapabilityResult.Failed(
                auth ? "target-ssh-authentication-failed" : "target-ssh-connect-failed",
                auth ? "目标 ESXi SSH 身份验证失败。请确认 SSH 用户名、密码及远程登录权限，然后重试。底层错误："
                        + Safe(connected.Message)
                     : "无法连接目标 ESXi 的 SSH 服务。请在目标 ESXi 的“管理 > 服务”中启动 TSM-SSH，确认 SSH 端口可访问，然后重试。底层错误："
                        + Safe(connected.Message),
                auth ? TargetEsxiCapabilityFailureKind.SshAuthentication
                     : TargetEsxiCapabilityFailureKind.SshConnection);
        }

        private static void AddCommandDiagnostic(
            IList<VmRestoreHardwarePlanDiagnostic> diagnostics, string code, string message,
            RestoreSshCommandResult result)
        {
            // A null result still adds a diagnostic, whose message ends with the colon and space
            // and nothing after them.
            diagnostics.Add(new VmRestoreHardwarePlanDiagnostic(code,
                message + ": " + Safe(result == null ? string.Empty : result.Message)));
        }

        private static void AddParseDiagnostic(
            IList<VmRestoreHardwarePlanDiagnostic> diagnostics, string code, string message,
            Exception exception)
        {
            diagnostics.Add(new VmRestoreHardwarePlanDiagnostic(code,
                message + ": " + Safe(exception == null ? string.Empty : exception.Message)));
        }

        private static TargetEsxiCapabilityResult CommandFailure(RestoreSshCommandResult result)
        {
            // Cancellation during the version query is reported as Cancelled rather than as a
            // version failure.
            if (result.Canceled) return TargetEsxiCapabilityResult.Cancelled();
            return TargetEsxiCapabilityResult.Failed("target-version-query-failed",
                "Free SSH target version query failed: " + Safe(result.Message));
        }

        /// <summary>
        /// Builds the guest limits from the catalog for every guest ("*"). These values carry
        /// catalog evidence, not evidence observed over SSH.
        /// </summary>
        private static TargetEsxiCapabilities BuildCapabilities(IList<EsxiVmxCatalogEntry> entries)
        {
            // Hardware versions keep the catalog's entry order, and duplicates in the catalog are
            // kept as well.
            var capabilities = new TargetEsxiCapabilities
            {
                HardwareVersions = System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.Select(entries, entry => entry.HardwareVersion)).AsReadOnly(),
                HasStandardEfiFallbackLoader = true,
                CanReconstructEfiBootEntry = true,
                EnvironmentValidationMode = TargetEnvironmentValidationMode.DeferredToProvisioning,
                SupportedProvisioningFormats = new[] { "thin", "thick", "zeroedthick", "eagerzeroedthick" }
            };
            // Each entry adds one wildcard guest capability under its hardware version.
            foreach (var entry in entries)
            {
                capabilities.AddGuestCapability(entry.HardwareVersion, new TargetGuestOsCapabilities
                {
                    GuestId = "*",
                    MaximumCpuCount = entry.MaximumCpuCount,
                    MinimumMemoryMegabytes = 1,
                    MaximumMemoryMegabytes = entry.MaximumMemoryMegabytes > int.MaxValue
                        ? int.MaxValue : (int)entry.MaximumMemoryMegabytes,
                    MaximumDiskCount = entry.MaximumDiskCount,
                    RecommendedScsiController = "lsilogicsas",
                    SupportsSecureBoot = entry.SupportsSecureBoot,
                    SupportedDiskControllers = System.Linq.Enumerable.ToList(entry.DiskControllers),
                    SupportedEthernetCards = System.Linq.Enumerable.ToList(entry.EthernetCards),
                    SupportedFirmware = System.Linq.Enumerable.ToList(entry.Firmware),
                    Evidence = TargetCapabilityEvidence.DerivedFromOfficialCatalog
                });
            }
            return capabilities;
        }

        private static string Safe(string value)
        {
            // Carriage returns and line feeds become spaces so each diagnostic or error stays on
            // one line. For example, "a\r\nb" becomes "a  b" with two spaces.
            var text = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
            // Text is capped at 1024 characters, so a 1,500-character message keeps only its first
            // 1024.
            return text.Length <= 1024 ? text : text.Substring(0, 1024);
        }
    }

}
