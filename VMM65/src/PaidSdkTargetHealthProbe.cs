/*
 * Gathers read-only evidence about whether a vSphere restore target is absent, partly written or
 * an intact VM. Probe follows a fixed order: datastore accessibility, the root and VM directory
 * listings, inventory candidates on the host, then either the registered VM's config or the
 * unregistered VMX text and its disk descriptor chain. It stops at the first step that cannot
 * answer, so later facts keep their Unknown start values. Facts are three-valued, and when
 * combining, No outranks Unknown and Unknown outranks Yes. ProbeExternalBackingReferences
 * separately scans the host's VMs for disk backings inside a target directory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Vim25Api;

namespace VMM65 {
    /// <summary>
    /// Read-only health probe for one resolved vSphere restore target.
    /// </summary>
    internal static class PaidSdkTargetHealthProbe {
        /// <summary>
        /// Starts from all-Unknown evidence and fills in facts as each step succeeds; every early
        /// return hands back partial evidence with a diagnostic message. Cancellation is rethrown,
        /// while any other exception is recorded as FaultType and DiagnosticMessage, so callers get
        /// evidence rather than an exception unless cancelled.
        /// </summary>
        internal static PaidSdkRestoreHealthEvidence Probe(CvExsi esxi,
                                                           VmRestoreExecutionPlan execution,
                                                           string targetVmxPath,
                                                           CancellationToken cancellationToken) {
            var evidence = UnknownEvidence();
            try {
                cancellationToken.ThrowIfCancellationRequested();
                ValidateInputs(esxi, execution, targetVmxPath);
                var target = execution.Target;
                var placement = target.VspherePlacement;
                VsphereDsPlacementResolver.ValidateDatastore(placement, target.Datastore.m_datastoreMor);
                var service = esxi.GetService();
                var summary = service.GetDynamicProperty(placement.DatastoreMor, "summary") as DatastoreSummary;
                if (summary == null || !summary.accessible) {
                    // A summary that cannot be read leaves accessibility Unknown; only a summary
                    // that reports itself not accessible gives No.
                    evidence.EnvironmentAccessible = summary == null ? ProbeFact.Unknown : ProbeFact.No;
                    evidence.DiagnosticMessage = "resolved target datastore is not accessible";
                    return evidence;
                }
                evidence.EnvironmentAccessible = ProbeFact.Yes;

                var root = target.Datastore.ListDirectory();
                if (root == null) {
                    evidence.DiagnosticMessage = "target datastore root enumeration returned no result";
                    return evidence;
                }
                // The VM directory is only listed when the root listing contains it; otherwise the
                // file list is empty, which makes VmxExists come out No below.
                bool directoryExists = PaidSdkDatastoreCollisionGuard.HasExactDirectory(root, target.VmDirectoryName);
                evidence.DirectoryExists = directoryExists ? ProbeFact.Yes : ProbeFact.No;
                var directoryFiles = directoryExists
                    ? target.Datastore.ListSubDirectory(target.VmDirectoryName, false, true)
                    : new List<CvDatastoreFile>();
                // A null listing for a directory the root reported means its state cannot be
                // confirmed, so DirectoryExists goes back to Unknown.
                if (directoryExists && directoryFiles == null) {
                    evidence.DirectoryExists = ProbeFact.Unknown;
                    evidence.DiagnosticMessage = "target datastore directory enumeration returned no result";
                    return evidence;
                }
                var candidates = FindCandidates(service, esxi.GetHostMoref(), target.InventoryName, targetVmxPath);
                evidence.CandidateCount = candidates.Count;
                // Several matches are ambiguous, so the probe stops with CandidateCount set and
                // the VMX and disk facts left Unknown.
                if (candidates.Count > 1) {
                    evidence.DiagnosticMessage = "multiple target inventory candidates matched the exact host scope";
                    return evidence;
                }
                string wantedVmxName = FileName(targetVmxPath);
                bool vmxExists = directoryExists && PaidSdkDatastoreCollisionGuard.HasExactFile(directoryFiles, wantedVmxName);
                evidence.VmxExists = vmxExists ? ProbeFact.Yes : ProbeFact.No;

                // With exactly one candidate, the registered VM's config is inspected instead of
                // the VMX on disk; CandidateMatchesTargetPath is Unknown when that config reports
                // no path.
                if (candidates.Count == 1) {
                    evidence.CandidateVmMorValue = candidates[0].Mor.Value;
                    var candidatePath = candidates[0].Config == null || candidates[0].Config.files == null
                        ? string.Empty
                        : candidates[0].Config.files.vmPathName;
                    evidence.CandidateMatchesTargetPath = string.IsNullOrWhiteSpace(candidatePath)
                        ? ProbeFact.Unknown
                        : SameDatastorePath(candidatePath, targetVmxPath) ? ProbeFact.Yes : ProbeFact.No;
                    InspectRegisteredVm(esxi, placement, candidates[0].Config, evidence);
                    return evidence;
                }
                // With no candidate and no directory or no VMX file, none of the VM is present, so
                // config, disk and hardware facts are No rather than Unknown.
                if (!directoryExists) {
                    evidence.ConfigReadable = ProbeFact.No;
                    evidence.RequiredDiskFilesExist = ProbeFact.No;
                    evidence.DiskChainValid = ProbeFact.No;
                    evidence.HardwareReferencesValid = ProbeFact.No;
                    return evidence;
                }
                if (!vmxExists) {
                    evidence.ConfigReadable = ProbeFact.No;
                    evidence.RequiredDiskFilesExist = ProbeFact.No;
                    evidence.DiskChainValid = ProbeFact.No;
                    evidence.HardwareReferencesValid = ProbeFact.No;
                    return evidence;
                }
                // Only an existing VMX file with no registered candidate reaches the on-disk
                // inspection.
                InspectUnregisteredVmx(esxi, placement, targetVmxPath, evidence);
                return evidence;
            } catch (OperationCanceledException) {
                throw;
            } catch (Exception ex) {
                evidence.FaultType = ex.GetType().Name;
                evidence.DiagnosticMessage = ex.Message;
                return evidence;
            }
        }

        private static void ValidateInputs(CvExsi esxi,
                                           VmRestoreExecutionPlan execution,
                                           string targetVmxPath) {
            if (esxi == null) throw new ArgumentNullException("esxi");
            // Only a Ready plan passes; a wrong state, a missing datastore, placement or host
            // reference, or a blank VMX path each throw, and Probe turns that into fault evidence.
            if (execution == null || execution.State != VmRestoreExecutionPlanState.Ready || execution.Target == null) {
                throw new ArgumentException("ready restore execution plan is required", "execution");
            }
            if (execution.Target.Datastore == null || execution.Target.VspherePlacement == null || esxi.GetHostMoref() == null ||
                string.IsNullOrWhiteSpace(targetVmxPath)) {
                throw new InvalidOperationException("resolved host, datastore placement and VMX path are required");
            }
        }

        /// <summary>
        /// Reads the name and config of each VM on the host, one property call each. A VM is a
        /// candidate if its name equals inventoryName (ordinal, case-sensitive) or its vmPathName
        /// equals the target path after normalization; zero, one or several may match.
        /// </summary>
        private static IList<VmCandidate> FindCandidates(ServiceUtil service,
                                                        ManagedObjectReference hostMor,
                                                        string inventoryName,
                                                        string targetVmxPath) {
            var vms = service.GetDynamicProperty(hostMor, "vm") as ManagedObjectReference[];
            // A missing vm property throws, so the host is reported as a fault rather than treated
            // as having no VMs.
            if (vms == null) throw new InvalidOperationException("target host VM inventory is unavailable");
            var result = new List<VmCandidate>();
            foreach (var mor in vms) {
                var name = service.GetDynamicProperty(mor, "name") as string;
                var config = service.GetDynamicProperty(mor, "config") as VirtualMachineConfigInfo;
                var path = config != null && config.files != null ? config.files.vmPathName : string.Empty;
                // A matching VMX path counts as a candidate even when the inventory name differs.
                if (string.Equals(name, inventoryName, StringComparison.Ordinal) || SameDatastorePath(path, targetVmxPath)) {
                    result.Add(new VmCandidate(mor, config));
                }
            }
            return result;
        }

        /// <summary>
        /// Fills the config, hardware and disk facts for a registered VM by probing each backing
        /// file named in its configuration on the datastore.
        /// </summary>
        private static void InspectRegisteredVm(CvExsi esxi,
                                                VsphereDsPlacement placement,
                                                VirtualMachineConfigInfo config,
                                                PaidSdkRestoreHealthEvidence evidence) {
            if (config == null) {
                evidence.ConfigReadable = ProbeFact.Unknown;
                evidence.DiagnosticMessage = "registered VM configuration is unavailable";
                return;
            }
            evidence.ConfigReadable = ProbeFact.Yes;
            evidence.HardwareReferencesValid = ValidateHardwareReferences(config);
            IList<BackingReference> references;
            if (!TryReadBackingReferences(config, out references)) {
                evidence.RequiredDiskFilesExist = ProbeFact.Unknown;
                evidence.DiskChainValid = ProbeFact.Unknown;
                evidence.DiagnosticMessage = "registered VM contains an unsupported disk backing layout";
                return;
            }
            // Both facts start at Yes and can only be lowered by the references, so a VM with no
            // disks leaves both at Yes.
            var filesExist = ProbeFact.Yes;
            var chainValid = ProbeFact.Yes;
            foreach (var reference in references) {
                string error;
                var exists = esxi.ProbeRestoreDatastoreFile(reference.Path, placement, out error);
                filesExist = MergeExistence(filesExist, exists);
                // A missing parent breaks the chain; an unreadable file never counts as absent.
                if (reference.IsParent && exists == ProbeFact.No) chainValid = ProbeFact.No;
                else if (exists == ProbeFact.Unknown && chainValid != ProbeFact.No) chainValid = ProbeFact.Unknown;
                // Only the first probe error is kept, and only when no earlier step has set a
                // message.
                if (exists == ProbeFact.Unknown && string.IsNullOrWhiteSpace(evidence.DiagnosticMessage)) evidence.DiagnosticMessage = error;
            }
            evidence.RequiredDiskFilesExist = filesExist;
            evidence.DiskChainValid = chainValid;
        }

        /// <summary>
        /// If the VMX text cannot be read, only ConfigReadable becomes Unknown; the disk and
        /// hardware facts keep their Unknown start values.
        /// </summary>
        private static void InspectUnregisteredVmx(CvExsi esxi,
                                                  VsphereDsPlacement placement,
                                                  string targetVmxPath,
                                                  PaidSdkRestoreHealthEvidence evidence) {
            string text;
            string error;
            if (!esxi.TryReadRestoreDatastoreText(targetVmxPath, placement, out text, out error)) {
                evidence.ConfigReadable = ProbeFact.Unknown;
                evidence.DiagnosticMessage = error;
                return;
            }
            // When the inspector rejects the VMX, the disk facts are set to Yes, and
            // HardwareReferencesValid is No only if the diagnostic code contains "controller" or
            // "boot-device"; code and message are joined into DiagnosticMessage.
            var health = VMHelper.Restore.RestoreVmxHealthInspector.Inspect(text);
            if (!health.Success) {
                evidence.ConfigReadable = ProbeFact.No;
                evidence.RequiredDiskFilesExist = ProbeFact.Yes;
                evidence.DiskChainValid = ProbeFact.Yes;
                evidence.HardwareReferencesValid = health.DiagnosticCode.IndexOf("controller", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    health.DiagnosticCode.IndexOf("boot-device", StringComparison.OrdinalIgnoreCase) >= 0
                        ? ProbeFact.No : ProbeFact.Yes;
                evidence.DiagnosticMessage = health.DiagnosticCode + ": " + health.Message;
                return;
            }
            evidence.ConfigReadable = ProbeFact.Yes;
            evidence.HardwareReferencesValid = ProbeFact.Yes;
            var fileState = ProbeFact.Yes;
            var chainState = ProbeFact.Yes;
            var directory = DirectoryPath(targetVmxPath);
            // Each required descriptor is resolved against the VMX's directory and walked with its
            // own visited set, while fileState and chainState build up across all descriptors.
            // Example: VMX "[ds1] vm/vm.vmx" and descriptor "vm.vmdk" give "[ds1] vm/vm.vmdk".
            foreach (var descriptor in health.RequiredDiskDescriptors) {
                var descriptorPath = Combine(directory, descriptor);
                var chainResult = InspectDescriptorChain(esxi, placement, descriptorPath,
                    new HashSet<string>(StringComparer.OrdinalIgnoreCase), ref fileState, ref chainState, ref error);
                if (chainResult == ProbeFact.Unknown && string.IsNullOrWhiteSpace(evidence.DiagnosticMessage)) evidence.DiagnosticMessage = error;
            }
            evidence.RequiredDiskFilesExist = fileState;
            evidence.DiskChainValid = chainState;
        }

        /// <summary>
        /// Walks one descriptor chain: probes the descriptor, reads its text, probes each extent it
        /// lists, then recurses into its parentFileNameHint, folding results into requiredFiles and
        /// diskChain. Returns Yes on reaching a descriptor with no parent hint, even if an extent
        /// was missing, since extent results only show in the two ref facts. Returns the probe
        /// result for a missing or unprobeable descriptor, and Unknown for unreadable or headerless
        /// text.
        /// </summary>
        private static ProbeFact InspectDescriptorChain(CvExsi esxi,
                                                       VsphereDsPlacement placement,
                                                       string descriptorPath,
                                                       ISet<string> visited,
                                                       ref ProbeFact requiredFiles,
                                                       ref ProbeFact diskChain,
                                                       ref string error) {
            // A path seen twice in one chain means the parent hints loop, which marks the chain
            // invalid and ends the recursion.
            if (!visited.Add(NormalizePath(descriptorPath))) {
                diskChain = ProbeFact.No;
                return ProbeFact.No;
            }
            var descriptorExists = esxi.ProbeRestoreDatastoreFile(descriptorPath, placement, out error);
            requiredFiles = MergeExistence(requiredFiles, descriptorExists);
            if (descriptorExists != ProbeFact.Yes) {
                if (descriptorExists == ProbeFact.No) diskChain = ProbeFact.No;
                else if (diskChain != ProbeFact.No) diskChain = ProbeFact.Unknown;
                return descriptorExists;
            }
            string contents;
            // Text that cannot be read, or that lacks the "Disk DescriptorFile" header, is not
            // parsed, so the chain becomes Unknown unless it is already No.
            if (!esxi.TryReadRestoreDatastoreText(descriptorPath, placement, out contents, out error) ||
                contents.IndexOf("Disk DescriptorFile", StringComparison.OrdinalIgnoreCase) < 0) {
                if (diskChain != ProbeFact.No) diskChain = ProbeFact.Unknown;
                return ProbeFact.Unknown;
            }
            var directory = DirectoryPath(descriptorPath);
            foreach (var extentRelative in ReadExtentPaths(contents)) {
                var extent = Combine(directory, extentRelative);
                string extentError;
                var exists = esxi.ProbeRestoreDatastoreFile(extent, placement, out extentError);
                requiredFiles = MergeExistence(requiredFiles, exists);
                if (exists == ProbeFact.No) diskChain = ProbeFact.No;
                else if (exists == ProbeFact.Unknown && diskChain != ProbeFact.No) diskChain = ProbeFact.Unknown;
                // error holds the last unprobeable extent's message, which the caller shows if no
                // earlier message exists.
                if (exists == ProbeFact.Unknown) error = extentError;
            }
            // The parent is resolved against this descriptor's directory: hint "base.vmdk" under
            // "[ds1] vm" leads to "[ds1] vm/base.vmdk".
            var parentHint = ReadSetting(contents, "parentFileNameHint");
            return string.IsNullOrWhiteSpace(parentHint)
                ? ProbeFact.Yes
                : InspectDescriptorChain(esxi, placement, Combine(directory, parentHint),
                    visited, ref requiredFiles, ref diskChain, ref error);
        }

        /// <summary>
        /// Returns No at the first structural problem: no device list, a null or duplicate device
        /// key, a disk whose controller key matches no controller, a disk at SCSI unit 7, two disks
        /// at the same controller and unit, or a boot entry whose deviceKey names no device. Any
        /// exception gives Unknown.
        /// </summary>
        private static ProbeFact ValidateHardwareReferences(VirtualMachineConfigInfo config) {
            try {
                var devices = config.hardware == null ? null : config.hardware.device;
                if (devices == null) return ProbeFact.No;
                var keys = new HashSet<int>();
                var controllers = new Dictionary<int, VirtualController>();
                foreach (var device in devices) {
                    if (device == null || !keys.Add(device.key)) return ProbeFact.No;
                    var controller = device as VirtualController;
                    if (controller != null) controllers[controller.key] = controller;
                }
                var units = new HashSet<string>(StringComparer.Ordinal);
                foreach (var disk in devices.OfType<VirtualDisk>()) {
                    VirtualController controller;
                    if (!controllers.TryGetValue(disk.controllerKey, out controller)) return ProbeFact.No;
                    // Unit 7 on a SCSI bus is the controller's own slot, so a disk there is
                    // invalid.
                    if (controller is VirtualSCSIController && disk.unitNumber == 7) return ProbeFact.No;
                    if (!units.Add(disk.controllerKey + ":" + disk.unitNumber)) return ProbeFact.No;
                }
                var bootOrder = config.bootOptions == null ? null : config.bootOptions.bootOrder;
                foreach (var boot in bootOrder ?? new object[0]) {
                    // Boot entries are read through reflection, so entry types without a deviceKey
                    // property are skipped rather than rejected.
                    var device = boot == null ? null : boot.GetType().GetProperty("deviceKey");
                    if (device == null) continue;
                    int key = Convert.ToInt32(device.GetValue(boot, null));
                    if (!keys.Contains(key)) return ProbeFact.No;
                }
                return ProbeFact.Yes;
            } catch {
                return ProbeFact.Unknown;
            }
        }

        /// <summary>
        /// Flattens each disk's backing and its parent links into paths, marking each entry after
        /// the first as a parent. Returns false for a cycle in the parent links or a backing with
        /// no non-blank fileName property, which callers report as an unsupported layout.
        /// Reflection lets any backing type that has fileName and parent properties be handled.
        /// </summary>
        private static bool TryReadBackingReferences(VirtualMachineConfigInfo config,
                                                    out IList<BackingReference> references) {
            references = new List<BackingReference>();
            foreach (var disk in (config.hardware.device ?? new VirtualDevice[0]).OfType<VirtualDisk>()) {
                object backing = disk.backing;
                bool isParent = false;
                var seen = new HashSet<object>();
                while (backing != null) {
                    if (!seen.Add(backing)) return false;
                    var file = backing.GetType().GetProperty("fileName");
                    if (file == null) return false;
                    var path = file.GetValue(backing, null) as string;
                    if (string.IsNullOrWhiteSpace(path)) return false;
                    references.Add(new BackingReference(path, isParent));
                    var parent = backing.GetType().GetProperty("parent");
                    backing = parent == null ? null : parent.GetValue(backing, null);
                    isParent = true;
                }
            }
            return true;
        }

        /// <summary>
        /// Yields the quoted file name from each extent line, meaning a line starting with RW,
        /// RDONLY or NOACCESS and a space. Example: RW 2048 VMFS "vm-flat.vmdk" yields
        /// vm-flat.vmdk; a line without two quotes yields nothing.
        /// </summary>
        private static IEnumerable<string> ReadExtentPaths(string contents) {
            foreach (var sourceLine in (contents ?? string.Empty).Replace("\r\n", "\n").Split('\n')) {
                var line = sourceLine.Trim();
                if (!line.StartsWith("RW ", StringComparison.Ordinal) &&
                    !line.StartsWith("RDONLY ", StringComparison.Ordinal) &&
                    !line.StartsWith("NOACCESS ", StringComparison.Ordinal)) continue;
                var first = line.IndexOf('"');
                var last = line.LastIndexOf('"');
                if (first >= 0 && last > first) yield return line.Substring(first + 1, last - first - 1);
            }
        }

        /// <summary>
        /// Returns the trimmed, unquoted value of the first key = value line whose key matches
        /// case-insensitively, or an empty string. Example: parentFileNameHint="base.vmdk" yields
        /// base.vmdk.
        /// </summary>
        private static string ReadSetting(string contents, string key) {
            foreach (var raw in (contents ?? string.Empty).Replace("\r\n", "\n").Split('\n')) {
                var line = raw.Trim();
                var index = line.IndexOf('=');
                if (index <= 0 || !string.Equals(line.Substring(0, index).Trim(), key, StringComparison.OrdinalIgnoreCase)) continue;
                return line.Substring(index + 1).Trim().Trim('"');
            }
            return string.Empty;
        }

        /// <summary>
        /// No outranks Unknown and Unknown outranks Yes: Yes with Unknown gives Unknown, and
        /// Unknown with No gives No.
        /// </summary>
        private static ProbeFact MergeExistence(ProbeFact current, ProbeFact next) {
            if (current == ProbeFact.No || next == ProbeFact.No) return ProbeFact.No;
            if (current == ProbeFact.Unknown || next == ProbeFact.Unknown) return ProbeFact.Unknown;
            return ProbeFact.Yes;
        }

        /// <summary>
        /// CandidateCount of -1 marks that inventory was never counted; RestoreMarkerPresent is
        /// NotApplicable because Probe never sets it.
        /// </summary>
        private static PaidSdkRestoreHealthEvidence UnknownEvidence() {
            return new PaidSdkRestoreHealthEvidence {
                CandidateCount = -1,
                CandidateMatchesTargetPath = ProbeFact.Unknown,
                EnvironmentAccessible = ProbeFact.Unknown,
                DirectoryExists = ProbeFact.Unknown,
                ConfigReadable = ProbeFact.Unknown,
                VmxExists = ProbeFact.Unknown,
                RequiredDiskFilesExist = ProbeFact.Unknown,
                DiskChainValid = ProbeFact.Unknown,
                HardwareReferencesValid = ProbeFact.Unknown,
                RestoreMarkerPresent = ProbeFact.NotApplicable
            };
        }

        /// <summary>
        /// Returns Yes as soon as any VM on the host has a disk backing, its own or a parent, under
        /// the target directory, and No when none does. Returns Unknown when the inventory, a VM's
        /// config or a backing layout cannot be read, or when anything other than cancellation
        /// throws.
        /// </summary>
        internal static ProbeFact ProbeExternalBackingReferences(CvExsi esxi,
                                                                 VmRestoreExecutionPlan execution,
                                                                 string targetDirectoryName,
                                                                 CancellationToken cancellationToken,
                                                                 out string diagnostic) {
            diagnostic = string.Empty;
            try {
                // This VMX path only has to be non-blank to pass validation; nothing reads it.
                ValidateInputs(esxi, execution, "[" + execution.Target.DatastoreName + "] " + targetDirectoryName + "/probe.vmx");
                cancellationToken.ThrowIfCancellationRequested();
                var service = esxi.GetService();
                var hostMor = esxi.GetHostMoref();
                var vms = service.GetDynamicProperty(hostMor, "vm") as ManagedObjectReference[];
                if (vms == null) {
                    diagnostic = "target host VM inventory is unavailable";
                    return ProbeFact.Unknown;
                }
                // The trailing slash stops a sibling directory with the same prefix from matching:
                // "[ds1] vm" gives prefix "[ds1] vm/", which "[ds1] vm2/a.vmdk" does not start
                // with.
                var directoryPrefix = NormalizePath("[" + execution.Target.DatastoreName + "] " + targetDirectoryName).TrimEnd('/') + "/";
                foreach (var mor in vms) {
                    cancellationToken.ThrowIfCancellationRequested();
                    var config = service.GetDynamicProperty(mor, "config") as VirtualMachineConfigInfo;
                    // One unreadable VM config makes the whole answer Unknown, since that VM could
                    // still reference the directory.
                    if (config == null || config.hardware == null || config.hardware.device == null) {
                        diagnostic = "an inventory VM configuration is unavailable";
                        return ProbeFact.Unknown;
                    }
                    IList<BackingReference> backings;
                    if (!TryReadBackingReferences(config, out backings)) {
                        diagnostic = "an inventory VM contains an unsupported disk backing layout";
                        return ProbeFact.Unknown;
                    }
                    if (backings.Any(backing => NormalizePath(backing.Path).StartsWith(directoryPrefix, StringComparison.OrdinalIgnoreCase))) {
                        diagnostic = "another inventory VM references a disk in the target directory";
                        return ProbeFact.Yes;
                    }
                }
                return ProbeFact.No;
            } catch (OperationCanceledException) {
                throw;
            } catch (Exception ex) {
                diagnostic = ex.GetType().Name + ": " + ex.Message;
                return ProbeFact.Unknown;
            }
        }

        private static bool SameDatastorePath(string left, string right) {
            return string.Equals(NormalizePath(left), NormalizePath(right), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Trims whitespace, turns backslashes into slashes and drops trailing slashes; callers
        /// compare the results ignoring case. Example: " [ds1] vm\vm.vmx/ " becomes "[ds1]
        /// vm/vm.vmx".
        /// </summary>
        private static string NormalizePath(string value) {
            return (value ?? string.Empty).Trim().Replace('\\', '/').TrimEnd('/');
        }

        /// <summary>
        /// Example: "[ds1] vm/vm.vmx" gives "vm.vmx"; a path with no slash is returned whole.
        /// </summary>
        private static string FileName(string path) {
            var normalized = NormalizePath(path);
            var separator = normalized.LastIndexOf('/');
            return separator < 0 ? normalized : normalized.Substring(separator + 1);
        }

        /// <summary>
        /// Example: "[ds1] vm/vm.vmx" gives "[ds1] vm"; a path with no slash gives an empty string.
        /// </summary>
        private static string DirectoryPath(string path) {
            var normalized = NormalizePath(path);
            var separator = normalized.LastIndexOf('/');
            return separator < 0 ? string.Empty : normalized.Substring(0, separator);
        }

        /// <summary>
        /// Leading slashes on the relative part are dropped so the separator is not doubled: "[ds1]
        /// vm" and "/a.vmdk" give "[ds1] vm/a.vmdk".
        /// </summary>
        private static string Combine(string directory, string relative) {
            var safeRelative = NormalizePath(relative).TrimStart('/');
            return NormalizePath(directory) + "/" + safeRelative;
        }

        private sealed class VmCandidate {
            internal VmCandidate(ManagedObjectReference mor, VirtualMachineConfigInfo config) {
                Mor = mor;
                Config = config;
            }
            internal ManagedObjectReference Mor { get; private set; }
            internal VirtualMachineConfigInfo Config { get; private set; }
        }

        /// <summary>
        /// IsParent is false for a disk's own backing and true for each backing reached through
        /// parent links.
        /// </summary>
        private sealed class BackingReference {
            internal BackingReference(string path, bool isParent) {
                Path = path;
                IsParent = isParent;
            }
            internal string Path { get; private set; }
            internal bool IsParent { get; private set; }
        }
    }
}
