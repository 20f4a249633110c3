/*
 * Decides whether a restored VM's NVRAM is kept, regenerated, or blocks the restore. It compares
 * the source firmware, hardware version and secure boot setting with the resolved hardware plan,
 * and for EFI it also checks the target host's boot capabilities.
 */
using System;

namespace VMM65
{
    internal sealed class VmRestoreNvramSourceInfo
    {
        internal VmRestoreFirmware Firmware { get; set; }
        internal string HardwareVersion { get; set; }
        internal bool SecureBootEnabled { get; set; }
    }

    internal sealed class VmRestoreNvramCompatibilityResult
    {
        internal VmRestoreNvramCompatibilityResult(VmRestoreNvramAction action, string code, string message)
        {
            Action = action;
            // Null code or message become empty strings, so callers never read null from the
            // result.
            Code = code ?? string.Empty;
            Message = message ?? string.Empty;
        }

        internal VmRestoreNvramAction Action { get; private set; }
        internal string Code { get; private set; }
        internal string Message { get; private set; }
    }

    internal sealed class VmRestoreNvramCompatibilityAnalyzer
    {
        internal VmRestoreNvramCompatibilityResult Analyze(
            VmRestoreNvramSourceInfo source,
            ResolvedVmRestoreHardwarePlan resolved,
            TargetEsxiCapabilities target)
        {
            if (source == null || resolved == null || target == null)
                return new VmRestoreNvramCompatibilityResult(VmRestoreNvramAction.Fail, "nvram-input-missing", "NVRAM compatibility input is missing.");

            // Hardware versions are compared as parsed values rather than raw strings, and all
            // three fields must agree for the NVRAM to be preserved.
            bool exactMatch = source.Firmware == resolved.Firmware
                && VmHardwareVersion.Parse(source.HardwareVersion) == VmHardwareVersion.Parse(resolved.HardwareVersion)
                && source.SecureBootEnabled == resolved.SecureBootEnabled;
            if (exactMatch)
                return new VmRestoreNvramCompatibilityResult(VmRestoreNvramAction.Preserve, string.Empty, string.Empty);

            // Any mismatch with BIOS as the resolved firmware regenerates, whatever the target
            // supports.
            if (resolved.Firmware == VmRestoreFirmware.Bios)
                return new VmRestoreNvramCompatibilityResult(VmRestoreNvramAction.Regenerate, "nvram-regenerate-bios", "BIOS NVRAM will be regenerated for the resolved hardware.");

            // For EFI either capability is enough, e.g. an EFI secure boot source moved to a newer
            // hardware version regenerates if the target has the standard fallback loader, and
            // fails if it has neither.
            bool canRegenerateEfi = target.HasStandardEfiFallbackLoader || target.CanReconstructEfiBootEntry;
            if (!canRegenerateEfi)
            {
                // Only the message depends on the source secure boot state; the code is the same
                // in both cases.
                string message = source.SecureBootEnabled
                    ? "EFI secure boot NVRAM cannot be preserved or reconstructed on the target."
                    : "EFI NVRAM cannot be regenerated because no recoverable EFI boot path is available.";
                return new VmRestoreNvramCompatibilityResult(VmRestoreNvramAction.Fail, "efi-nvram-unrecoverable", message);
            }

            return new VmRestoreNvramCompatibilityResult(
                VmRestoreNvramAction.Regenerate,
                "nvram-regenerate-efi",
                "EFI NVRAM will be regenerated using a recoverable EFI boot path.");
        }
    }
}
