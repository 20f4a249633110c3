/*
 * Shared fixed values: Hyper-V folder names, default Windows locations for disks and
 * configuration, a local data cache folder, a restore folder name, and the names and a wait value
 * for an iSCSI portal.
 */
namespace WELBELOR.HyperV.Common
{
    public static class Constants
    {
        /// <summary>
        /// These are relative folder names, not full paths; they only have meaning once joined
        /// under a VM or host base directory.
        /// </summary>
        public const string FN_Snapshot = "Snapshots";
        public const string FN_HardDisk = "Virtual Hard Disks";
        public const string FN_Machines = "Virtual Machines";
        public const string FN_DefualtHardDiskPath = @"C:\Users\Public\Documents\Hyper-V";
        public const string FN_DefualtConfigPath = @"C:\ProgramData\Microsoft\Windows\Hyper-V";
        public const string FN_Restore = "DortavikRestore";

        public const double FN_DiffDiskSize = 2.22298112E8;

        public const string DataCacheDirectory = @"C:\ProgramData\DORTAVIK Cyber Backup\Data";


        /// <summary>
        /// Session0 iscsi dirver server 
        /// </summary>
        public const string GlobalISCSIPortal = @"Global\DortaVikISCSIPortal";
        /// <summary>
        /// Session0 iscsi driver db
        /// </summary>
        public const string GlobalISCSIPortalDb = @"Global\DortaVikISCSIPortalDb";

        /// <summary>
        /// download TimeOut  Wait time 
        /// </summary>
        public const int GlobalISCSIPortalWait = 60;



    }


}
