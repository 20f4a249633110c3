/*
 * Restore job settings: where the backup files are, what kind of location holds them and how to
 * log in, where the VM is restored to, its new name or id, sizing, and the last error. RestorePath
 * groups the destination folders and the files to restore, and derives a snapshot parent folder.
 * RestoreVhdInfo and the file lists describe what is being restored.
 */
using System;
using System.Collections.Generic;

namespace WELBELOR.HyperV.Common
{
    public class RestoreContext : BaseContext
    {
        public string BackupFileFullFolder { get; set; }

        /// <summary>
        /// LOCAL,NETWORK,SYSTEM
        /// </summary>
        public BackupLocationType LocationType { set; get; }


        public string TargetFolderPath { get; set; }

        public string ShareFolderPath { get; set; }
        public List<RestoreVhdInfo> VhdFiles { get; set; }

        public string VhdSourcePath { get; set; }

        public string VhdDestinationPath { get; set; }

        public bool GenerateNewId { get; set; }

        public string NewVMName { get; set; }

        public string NewVMID { get; set; }

        public bool IsImport { get; set; }

        public string ConfigFilePath { get; set; }

        public List<RestoreFileInfo> BackupFileList { get; set; }

        public string UserName { set; get; }
        public string Password { set; get; }
        public RestorePath RestoreTo { set; get; }

        public int LastErrorCode { set; get; }
        public string LastError { set; get; }

        public long MemorySize { set; get; }

        public int Cpus { set; get; }

        public int CpuCores { set; get; }

        public DateTime StartUp { get; set; }
    }

    

    public class RestoreVhdInfo
    {
        public string VhdFile { get; set; }

        public DateTime BackupDate { get; set; }

        public bool IsBaseVhdFile { set; get; }

        public bool CanMerge { set; get; }
    }

    public class RestorePath
    {
        /// <summary>
        /// RestoreFiles starts empty, but RestoreContext itself creates none of its lists, so
        /// VhdFiles and BackupFileList are null until assigned.
        /// </summary>
        public RestorePath() { RestoreFiles = new List<PSFileInfo>(); }
        public string ConfigFileExtensionName { get; set; }

        public string ConfigDestPath { get; set; }

        public string SnapshotDestPath { get; set; }

        public string HardDiskDestPath { get; set; }

        public string BackupConfigPath { get; set; }

        public string ShareName { get; set; }

        public List<PSFileInfo> RestoreFiles { get; set; }

        public string MountDir { get; set; }

        /// <summary>
        /// Returns the parent folder of SnapshotDestPath, e.g. D:\VM\Snapshots\ gives D:\VM. Trims
        /// a trailing separator and stores the trimmed value back. Throws if no separator remains,
        /// and returns empty when the path is empty.
        /// </summary>
        public string GetSnapshotPath()
        {

            if (string.IsNullOrEmpty(SnapshotDestPath))
                return "";

            // Without this trim, "D:\VM\Snapshots\" would be cut at its final separator and return
            // "D:\VM\Snapshots" instead of the parent. Only one trailing separator is removed.
            if (SnapshotDestPath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                SnapshotDestPath = SnapshotDestPath.Substring(0, SnapshotDestPath.Length - 1);
            // At a drive root no separator is left in the result; for example, "D:\Snapshots"
            // gives "D:".
            return SnapshotDestPath.Substring(0, SnapshotDestPath.LastIndexOf(System.IO.Path.DirectorySeparatorChar));
        }
    }
}
