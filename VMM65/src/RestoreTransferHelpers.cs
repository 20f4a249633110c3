using System.IO;
using VMHelper.Logging;

namespace VMM65
{
    /// <summary>
    /// The backup image a restore mounts: ImagePath on success, else an error code and message.
    /// </summary>
    internal sealed class VmRestoreImageSelectionResult
    {
        internal bool Success { get; private set; }
        internal string ErrorCode { get; private set; }
        internal string ErrorMessage { get; private set; }
        internal string ImagePath { get; private set; }

        internal static VmRestoreImageSelectionResult Selected(string imagePath)
        {
            return new VmRestoreImageSelectionResult { Success = true, ImagePath = imagePath, ErrorCode = string.Empty, ErrorMessage = string.Empty };
        }

        internal static VmRestoreImageSelectionResult Failed(string errorCode, string message)
        {
            return new VmRestoreImageSelectionResult { Success = false, ErrorCode = errorCode, ErrorMessage = message };
        }
    }

    /// <summary>
    /// Chooses the image of a backup point: the exact file given, or (legacy entry point) the file
    /// named by the backup path with or without its .vhdx/.vhd extension.
    /// </summary>
    internal static class VmRestoreImageSelector
    {
        internal static VmRestoreImageSelectionResult SelectExact(string imagePath)
        {
            if (string.IsNullOrEmpty(imagePath))
                return VmRestoreImageSelectionResult.Failed("restore-image-missing", "No restore image path was given.");
            return File.Exists(imagePath)
                ? VmRestoreImageSelectionResult.Selected(imagePath)
                : VmRestoreImageSelectionResult.Failed("restore-image-missing", "Restore image not found: " + imagePath);
        }

        internal static VmRestoreImageSelectionResult SelectLegacyPrefix(string backupPath)
        {
            if (string.IsNullOrEmpty(backupPath))
                return VmRestoreImageSelectionResult.Failed("restore-image-missing", "No backup path was given.");
            foreach (string candidate in new[] { backupPath, backupPath + ".vhdx", backupPath + ".vhd" })
            {
                if (File.Exists(candidate))
                    return VmRestoreImageSelectionResult.Selected(candidate);
            }
            return VmRestoreImageSelectionResult.Failed("restore-image-missing", "No restore image for backup path: " + backupPath);
        }
    }

    /// <summary>
    /// The V3 entry of one datastore HTTP transfer of a restore. A failed transfer whose impact is
    /// "warning-only" is logged as a warning.
    /// </summary>
    internal static class RestoreHttpTransferLog
    {
        internal static V3StructuredLogEntry Completed(string step, string operation, string remotePath, string purpose,
            string driverMessage, long elapsedMs, string impact)
        {
            bool ok = string.IsNullOrEmpty(driverMessage);
            return V3StructuredLog.Restore.Completed(
                step,
                ok ? "success" : impact == "warning-only" ? "warning" : "failed",
                ok ? 0 : 4218,
                null,
                operation,
                elapsedMs,
                new[] { V3LogField.Value("remotePath", remotePath), V3LogField.Value("purpose", purpose) },
                ok ? null : driverMessage);
        }
    }

    /// <summary>
    /// Uploads a backed-up NVRAM file to the VM's datastore path ("[ds] vm/vm.nvram").
    /// </summary>
    internal sealed class VmRestoreNvramUploader
    {
        internal string Upload(CvExsi esxi, string localNvram, string serverNvramPath)
        {
            if (!File.Exists(localNvram))
                return "local nvram not found: " + localNvram;
            return esxi.UploadFile(localNvram, serverNvramPath);
        }
    }
}
