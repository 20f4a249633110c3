/*
 * Builds the VMX text for an existing-VM restore from a backup VMX file. Compile checks its inputs
 * and picks a VMX from the snapshot's recorded path plus the top-level .vmx files under the
 * restore root. It then reads the file and resolves the guest OS from the desired or source guest
 * id. Next it turns the effective hardware version into a "vmx-N" string and normalizes the
 * contents with the desired CPU count and memory. Read and normalize exceptions are caught and
 * become Failed results, which carry an error code and a single-line message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using VMHelper.Restore;

namespace VMM65
{
    /// <summary>
    /// Immutable outcome of a compile; it can only be created through Succeeded or Failed.
    /// </summary>
    internal sealed class FreeSshVmConfigCompileResult
    {
        private FreeSshVmConfigCompileResult() { }

        internal bool Success { get; private set; }
        internal string SourceVmxPath { get; private set; }
        internal string VmxGuestOs { get; private set; }
        internal string HardwareVersion { get; private set; }
        internal string SourceVmxContents { get; private set; }
        internal string NormalizedVmxContents { get; private set; }
        internal string ErrorCode { get; private set; }
        internal string ErrorMessage { get; private set; }

        internal static FreeSshVmConfigCompileResult Succeeded(string sourceVmxPath, string vmxGuestOs, string hardwareVersion, string normalizedVmxContents, string sourceVmxContents = null)
        {
            // All strings are made non-null. When no source contents are given, SourceVmxContents
            // falls back to the normalized text.
            return new FreeSshVmConfigCompileResult { Success = true, SourceVmxPath = sourceVmxPath ?? string.Empty, VmxGuestOs = vmxGuestOs ?? string.Empty, HardwareVersion = hardwareVersion ?? string.Empty, SourceVmxContents = sourceVmxContents ?? normalizedVmxContents ?? string.Empty, NormalizedVmxContents = normalizedVmxContents ?? string.Empty, ErrorCode = string.Empty, ErrorMessage = string.Empty };
        }

        internal static FreeSshVmConfigCompileResult Failed(string errorCode, string errorMessage, string vmxGuestOs = null)
        {
            string code = errorCode ?? string.Empty;
            // The message is prefixed with the code, e.g. code "x" and message "bad" give "x:
            // bad".
            return new FreeSshVmConfigCompileResult { Success = false, SourceVmxPath = string.Empty, VmxGuestOs = vmxGuestOs ?? string.Empty, HardwareVersion = string.Empty, SourceVmxContents = string.Empty, NormalizedVmxContents = string.Empty, ErrorCode = code, ErrorMessage = code + ": " + Safe(errorMessage) };
        }

        private static string Safe(string value)
        {
            // Line breaks become spaces so the message stays on one line, and it is capped at 1024
            // characters.
            string result = (value ?? string.Empty)
                .Replace("\r", " ")
                .Replace("\n", " ");
            return result.Length <= 1024 ? result : result.Substring(0, 1024);
        }
    }

    internal sealed class FreeSshVmConfigCompiler : IFreeSshVmConfigCompiler
    {
        /// <summary>
        /// 从备份 VMX 派生 source 配置并正规化。
        /// </summary>
        public FreeSshVmConfigCompileResult Compile(ExistVmRestoreContext context, ExistVmReconcilePlan reconcilePlan)
        {
            if (context == null || context.SourceSnapshot == null || context.SourceSnapshot.Files == null || reconcilePlan == null || reconcilePlan.Desired == null)
            {
                return FreeSshVmConfigCompileResult.Failed("vmx-compile-input-missing", "FreeSSH VMX compilation inputs are required.");
            }

            VmRestoreSourceFiles files = context.SourceSnapshot.Files;
            // The recorded VMX path is listed first, followed by the directory scan; the selector
            // also receives the preferred file name.
            BackupVmxSelectionResult selection = BackupVmxSelector.Select(Candidates(context, files), files.PreferredVmxFileName);
            if (!selection.Success)
            {
                return FreeSshVmConfigCompileResult.Failed(selection.ErrorCode, selection.ErrorMessage);
            }

            string vmxContents;
            try
            {
                vmxContents = File.ReadAllText(selection.Path);
            }
            catch (Exception ex)
            {
                return FreeSshVmConfigCompileResult.Failed("backup-vmx-read-failed", "Backup VMX read failed: " + ex.Message);
            }

            // The desired guest id wins; a blank one falls back to the source snapshot's identity.
            string guestAlias = string.IsNullOrWhiteSpace(reconcilePlan.Desired.GuestId)
                ? context.SourceSnapshot.Identity.GuestId
                : reconcilePlan.Desired.GuestId;

            VmxGuestOsResolution guestOsResolution = VmxGuestOsResolver.Resolve(selection.Path, guestAlias);
            if (!guestOsResolution.Success)
            {
                return FreeSshVmConfigCompileResult.Failed(guestOsResolution.ErrorCode, guestOsResolution.ErrorMessage);
            }

            // A negative parse result means the version is unrecognized. Otherwise, a parsed value
            // of 19 yields "vmx-19".
            int guestOsFamily = VmHardwareVersion.Parse(reconcilePlan.EffectiveHardwareVersion);
            if (guestOsFamily < 0)
            {
                return FreeSshVmConfigCompileResult.Failed("effective-hardware-version-unrecognized", "The effective VM hardware version is unrecognized.", guestOsResolution.VmxGuestOs);
            }

            string hardwareVersion = "vmx-" + guestOsFamily;

            try
            {
                string normalized = ExistVmRestoreVmxEditor.NormalizeConfigWithCompute(
                    vmxContents,
                    guestOsResolution.VmxGuestOs,
                    hardwareVersion,
                    reconcilePlan.Desired.CpuCount,
                    reconcilePlan.Desired.MemoryMegabytes);

                // Returns both the normalized text and the original backup contents.
                return FreeSshVmConfigCompileResult.Succeeded(selection.Path, guestOsResolution.VmxGuestOs, hardwareVersion, normalized, vmxContents);
            }
            catch (Exception ex)
            {
                return FreeSshVmConfigCompileResult.Failed("backup-vmx-normalize-failed", "Backup VMX normalization failed: " + ex.Message, guestOsResolution.VmxGuestOs);
            }
        }

        private static IEnumerable<string> Candidates(ExistVmRestoreContext context, VmRestoreSourceFiles files)
        {
            List<string> candidates = new List<string>();
            if (!string.IsNullOrWhiteSpace(files.VmxPath))
            {
                candidates.Add(files.VmxPath);
            }

            // A mounted restore root takes precedence over the recorded one. A missing directory
            // adds nothing, and only the top level is scanned, so the recorded path may appear
            // twice.
            string root = !string.IsNullOrWhiteSpace(context.MountedRestoreRoot) ? context.MountedRestoreRoot : files.RestoreRootPath;
            if (!string.IsNullOrWhiteSpace(root) && Directory.Exists(root))
            {
                candidates.AddRange(Directory.EnumerateFiles(root, "*.vmx", SearchOption.TopDirectoryOnly));
            }

            return candidates;
        }
    }
}
