/*
 * Creates the directory for one backup run at storageRoot/folder/time, adds checkpoints and logs
 * subfolders under it, and returns the root path. The folder and time parts each pass through
 * SanitizePathPart before they are combined.
 */
using System;
using System.IO;
using System.Text;

namespace VMM65
{
    internal sealed class BackupRootManagerV3
    {
        public string CreateBackupRoot(string storageRoot, string backupFolder, string backupTime, string vmName)
        {
            if (string.IsNullOrWhiteSpace(storageRoot))
            {
                throw new ArgumentException("backup storage path is empty", "storageRoot");
            }

            // The folder falls back to the VM name, and if both are blank, sanitizing turns the
            // empty value into "vm".
            var folder = SanitizePathPart(string.IsNullOrWhiteSpace(backupFolder) ? vmName : backupFolder);
            // With no time supplied, the local clock is formatted as yyyyMMddHHmmss, so two runs
            // in the same second share one directory.
            var time = SanitizePathPart(string.IsNullOrWhiteSpace(backupTime)
                ? DateTime.Now.ToString("yyyyMMddHHmmss")
                : backupTime);
            var root = Path.Combine(storageRoot, folder, time);
            // CreateDirectory does not fail on an existing directory, so repeated calls with the
            // same inputs reuse the same tree.
            Directory.CreateDirectory(root);
            Directory.CreateDirectory(Path.Combine(root, "checkpoints"));
            Directory.CreateDirectory(Path.Combine(root, "logs"));
            return root;
        }

        private static string SanitizePathPart(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "vm";
            }

            var invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(value.Length);
            foreach (var ch in value)
            {
                // Each character in the platform's invalid file-name set, which includes the
                // directory separator, is replaced by '_'.
                sb.Append(Array.IndexOf(invalid, ch) >= 0 ? '_' : ch);
            }

            // Trimming cannot leave an empty result here, because blank input already returned
            // "vm".
            return sb.ToString().Trim();
        }
    }
}
