using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation.Runspaces;

namespace AM.TransferCore
{
    /// <summary>
    /// File size and free-space checks on the local host.
    /// </summary>
    public static class TransferDiskHelper
    {
        /// <summary>
        /// Size by seeking to the end, for files whose FileInfo reports 0.
        /// </summary>
        public static long GetFileSize(string path)
        {
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    return fs.Seek(0, SeekOrigin.End);
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// 0 when the drive (letter, or the drive with most free space when none is given) has
        /// totalSize bytes free; else 4029 (disk free space not enough). Without a letter the chosen
        /// drive's root goes to folderName. Only the local host is checked (conn is null).
        /// </summary>
        public static int CheckDiskSpace(WSManConnectionInfo conn, long totalSize, List<string> logs, string driveLetter, ref string folderName)
        {
            var drives = DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed || d.Name == "/").ToList();
            DriveInfo drive;
            if (!string.IsNullOrEmpty(driveLetter))
            {
                drive = drives.FirstOrDefault(d => d.Name.StartsWith(driveLetter, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                drive = drives.OrderByDescending(d => d.AvailableFreeSpace).FirstOrDefault();
                if (drive != null)
                {
                    folderName = drive.RootDirectory.FullName.TrimEnd('\\');
                }
            }
            if (drive == null || drive.AvailableFreeSpace < totalSize)
            {
                logs.Add(string.Format("disk space not enough:{0},need:{1},free:{2}", driveLetter, totalSize, drive == null ? 0 : drive.AvailableFreeSpace));
                return 4029;
            }
            logs.Add(string.Format("disk {0} free:{1},need:{2}", drive.Name, drive.AvailableFreeSpace, totalSize));
            return 0;
        }
    }
}
