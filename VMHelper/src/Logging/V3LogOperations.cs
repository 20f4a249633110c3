/*
 * Holds string constants grouped by area in nested static classes: backup steps, datastore HTTP
 * transfer, management calls, SSH transport execution, task callbacks, VDDK, VHD, disk core
 * startup and vSphere SDK calls. Every value is a dotted string joining a type-style name to a
 * member name, and some values have a middle segment such as BackupExecV3. Because the members are
 * const, the compiler copies each value into the code that references it, so a changed value
 * reaches other assemblies only after they are rebuilt. The strings are independent of the members
 * they spell, so renaming those members elsewhere leaves these values unchanged.
 */
namespace VMHelper.Logging
{
    public static class V3LogOperations
    {
        /// <summary>
        /// Backup step names; many share a VhdOperater or VmESXiHandler prefix, and only the part
        /// after the last dot separates, for example, CreateAndMountDisk from MountExistingDisk.
        /// </summary>
        public static class Backup
        {
            public const string ValidateRequest = "VmESXiHandler.BackupExecV3.ValidateRequest";
            public const string CheckCancellation = "VmESXiHandler.IsCancel";
            public const string ProbeSourceEndpoint = "VmESXiHandler.IsTcpEndpointReachable";
            public const string IdentifyCase = "BackupFingerprint.IdentifyCase";
            public const string BuildLastVersionPath = "VmESXiHandler.BuildLastVersionPathForV3";
            public const string BuildBackupRequest = "VmESXiHandler.BackupExecV3.BuildRequest";
            public const string ResolveTaskResult = "VmESXiHandler.BackupExecV3.ResolveTaskResult";
            public const string BackupVirtualMachineV3 = "VhdOperater.BackupVirtualMachineV3";
            public const string PrepareBackupMode = "VhdOperater.PrepareBackupMode";
            /// <summary>
            /// The value is split over two lines only for length; it is still a single compile-time
            /// string.
            /// </summary>
            public const string ResolveSourceVmDatastore =
                "VsphereDsPlacementResolver.ResolveVirtualMachineDatastore";
            public const string DownloadVmConfig = "CvmExtention.DownloadConfig";
            public const string ApplyResolvedBackupMode = "VhdOperater.ApplyResolvedBackupMode";
            public const string BackupVirtualMachineNvram = "VhdOperater.BackupVirtualMachineNvram";
            public const string BuildSourceDiskPlan = "VmBackupDiskPlanBuilder.Build";
            public const string RemoveBackupSnapshot = "EsxiBackupControlSession.RemoveBackupSnapshot";
            public const string RemoveDestinationDisk = "VhdOperater.RemoveDisk";
            public const string CreateVMSnapshot = "VhdOperater.CreateVMSnapshot";
            public const string ReadSnapshotConfig = "VhdOperater.ReadSnapshotConfig";
            public const string DisconnectRemotePath = "VhdOperater.DisConnectRemotePath";
            public const string CreateAndMountDisk = "VhdOperater.CreateAndMountDisk";
            public const string MountExistingDisk = "VhdOperater.MountExistingDisk";
            public const string TryAssignTemporaryDriveLetter = "VhdOperater.TryAssignTemporaryDriveLetter";
            public const string ReleaseTemporaryDriveLetter = "VhdOperater.ReleaseTemporaryDriveLetter";

            /// <summary>
            /// The manifest save and commit names sit after a blank line, apart from the disk and
            /// drive-letter steps above them.
            /// </summary>
            public const string SaveBackupManifestV3 = "VhdOperater.SaveBackupManifestV3";
            public const string CommitBackupManifestV3 = "VhdOperater.CommitBackupManifestV3";
        }

        /// <summary>
        /// The datastore transfer names differ only in their member segment.
        /// </summary>
        public static class Http
        {
            public const string DatastoreUpload = "CvEsxiExtention.UploadFile";
            public const string DatastoreDownload = "CvEsxiExtention.DownloadFile";
        }

        /// <summary>
        /// The management names span the CvCenter, CvExsi, CVirtualMachine, EsxiLicenseDetector and
        /// ServiceUtil prefixes, and the thumbprint read has separate center and host entries.
        /// </summary>
        public static class Management
        {
            public const string Connect = "CvCenter.connect";
            public const string Disconnect = "CvCenter.disconnect";
            public const string ListEsxiHost = "CvCenter.ListEsxiHost";
            public const string GetEsxi = "CvCenter.GetExsi";
            public const string GetSpecificVirtualMachine = "CvExsi.GetSpecificVirtualMachine";
            public const string GetSnapshotInfo = "CVirtualMachine.getSnapshotInfo";
            public const string DetectEsxiLicense = "EsxiLicenseDetector.Detect";
            public const string CenterGetThumbprint = "CvCenter.GetThumbprint";
            public const string HostGetThumbprint = "CvExsi.GetThumbprint";
            public const string WaitForTask = "ServiceUtil.WaitForTask";
        }

        /// <summary>
        /// Each value spells out the transport interface and Execute method declared in the backup
        /// and restore SSH contracts, so renaming either interface or its Execute method requires
        /// editing these strings by hand.
        /// </summary>
        public static class Ssh
        {
            public const string BackupTransportExecute = "IEsxiBackupSshTransport.Execute";
            public const string RestoreTransportExecute = "IRestoreSshTransport.Execute";
        }

        /// <summary>
        /// There are three task callback names, each a Set-prefixed member of TaskCallBack.
        /// </summary>
        public static class TaskCallback
        {
            public const string SetTaskStat = "TaskCallBack.SetTaskStat";
            public const string SetTaskItemResult = "TaskCallBack.SetTaskItemResult";
            public const string SetTaskResult = "TaskCallBack.SetTaskResult";
        }

        public static class Vddk
        {
            public const string Execute = "CVDDkOperater.Execute";
        }

        /// <summary>
        /// The constant Mount holds the value VHDHelper.Mount2, so the constant name and the member
        /// segment differ.
        /// </summary>
        public static class Vhd
        {
            public const string Create = "VHDHelper.Create";
            public const string Mount = "VHDHelper.Mount2";
        }

        public static class VmdDiskCore
        {
            public const string Startup = "VMDiskCore.Startup";
        }

        /// <summary>
        /// All of these names carry the VimPortType prefix; those ending in _Task follow the
        /// vSphere API convention for methods that start a server task, while WaitForUpdatesEx and
        /// MakeDirectory do not.
        /// </summary>
        public static class VsphereSdk
        {
            public const string WaitForUpdatesEx = "VimPortType.WaitForUpdatesEx";
            public const string CreateSnapshotTask = "VimPortType.CreateSnapshot_Task";
            public const string RemoveSnapshotTask = "VimPortType.RemoveSnapshot_Task";
            public const string ReconfigVmTask = "VimPortType.ReconfigVM_Task";
            public const string UpgradeVmTask = "VimPortType.UpgradeVM_Task";
            public const string CreateVmTask = "VimPortType.CreateVM_Task";
            public const string RegisterVmTask = "VimPortType.RegisterVM_Task";
            public const string DestroyTask = "VimPortType.Destroy_Task";
            public const string DeleteVirtualDiskTask = "VimPortType.DeleteVirtualDisk_Task";
            public const string MakeDirectory = "VimPortType.MakeDirectory";
            public const string PowerOffVmTask = "VimPortType.PowerOffVM_Task";
            public const string RemoveAllSnapshotsTask = "VimPortType.RemoveAllSnapshots_Task";
            public const string SearchDatastoreTask = "VimPortType.SearchDatastore_Task";
            public const string SearchDatastoreSubFoldersTask = "VimPortType.SearchDatastoreSubFolders_Task";
            public const string DeleteDatastoreFileTask = "VimPortType.DeleteDatastoreFile_Task";
            public const string RenameTask = "VimPortType.Rename_Task";
        }
    }
}
