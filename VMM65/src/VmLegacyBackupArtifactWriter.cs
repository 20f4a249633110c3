/*
 * Writes backup side files through the native VDDKWrapper.CFileHelper.WriteFile call. WriteConfig
 * serializes the snapshot VM configuration with BinaryFormatter and reports how many virtual disks
 * carry a change ID. WriteChangeAreas packs every planned disk's sector ranges into one change.aci
 * file under the backup root, or writes nothing when no disk has ranges. Both hand their bytes to
 * WriteBytes, which copies them to unmanaged memory, throws IOException on a nonzero native result
 * and frees the buffer in every case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;

namespace VMM65
{
    internal sealed class VmLegacyBackupArtifactWriter
    {
        internal int WriteConfig(string path, Vim25Api.VirtualMachineConfigInfo snapshotConfig)
        {
            // A null config throws before anything is written.
            if (snapshotConfig == null) throw new ArgumentNullException("snapshotConfig");
            byte[] bytes;
            using (var stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, snapshotConfig);
                bytes = stream.ToArray();
            }
            WriteBytes(path, bytes);
            // The count is taken only after the file is written, so a write failure surfaces as an
            // IOException rather than a count.
            return CountChangeIds(snapshotConfig);
        }

        internal string WriteChangeAreas(string backupRoot, IEnumerable<VmBackupDiskPlanItem> disks)
        {
            var planned = (disks ?? Enumerable.Empty<VmBackupDiskPlanItem>()).ToList();
            // When no planned disk has any range, as in a mode 1 plan, no file is created and an
            // empty path is returned.
            bool hasChangedAreas = planned.Any(disk => disk != null &&
                disk.Ranges != null && disk.Ranges.Count != 0);
            if (!hasChangedAreas)
                return string.Empty;

            byte[] bytes;
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                // Ranges are written back to back in plan order, start then count, and nothing in
                // the file marks where one disk's ranges end. Null disks, null range lists and
                // null ranges are skipped.
                foreach (var disk in planned)
                {
                    if (disk == null || disk.Ranges == null) continue;
                    foreach (var range in disk.Ranges)
                    {
                        if (range == null) continue;
                        writer.Write(range.StartSector);
                        writer.Write(range.SectorCount);
                    }
                }
                // Flushed before ToArray so every buffered value reaches the stream.
                writer.Flush();
                bytes = stream.ToArray();
            }
            string path = Path.Combine(backupRoot ?? string.Empty, "change.aci");
            WriteBytes(path, bytes);
            return path;
        }

        /// <summary>
        /// Counts only disks whose backing is flat version 2 or raw mapping version 1 and has a
        /// non-empty change ID; other devices and backings add nothing.
        /// </summary>
        private static int CountChangeIds(Vim25Api.VirtualMachineConfigInfo snapshotConfig)
        {
            if (snapshotConfig.hardware == null || snapshotConfig.hardware.device == null)
            {
                return 0;
            }
            int count = 0;
            foreach (Vim25Api.VirtualDisk virtualDisk in snapshotConfig.hardware.device.OfType<Vim25Api.VirtualDisk>())
            {
                var flatBacking = virtualDisk.backing as Vim25Api.VirtualDiskFlatVer2BackingInfo;
                if (flatBacking != null && !string.IsNullOrEmpty(flatBacking.changeId))
                {
                    count++;
                    continue;
                }
                var rawBacking = virtualDisk.backing as Vim25Api.VirtualDiskRawDiskMappingVer1BackingInfo;
                if (rawBacking != null && !string.IsNullOrEmpty(rawBacking.changeId))
                {
                    count++;
                }
            }
            return count;
        }

        private static void WriteBytes(string path, byte[] bytes)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Artifact path is required.", "path");
            byte[] safeBytes = bytes ?? new byte[0];
            IntPtr buffer = IntPtr.Zero;
            try
            {
                // The bytes are copied into unmanaged memory because the native writer takes a
                // pointer and a length.
                buffer = Marshal.AllocHGlobal(safeBytes.Length);
                if (safeBytes.Length != 0)
                {
                    Marshal.Copy(safeBytes, 0, buffer, safeBytes.Length);
                }
                int result = VDDKWrapper.CFileHelper.WriteFile(path, buffer, (uint)safeBytes.Length, true);
                // Any nonzero native result throws with the file name and the code, and the
                // finally block still frees the buffer.
                if (result != 0)
                {
                    throw new IOException("Cannot write backup artifact '" + Path.GetFileName(path) +
                        "'. Native error: " + result + ".");
                }
            }
            finally
            {
                if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
