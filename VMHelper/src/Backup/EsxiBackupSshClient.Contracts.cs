/*
 * Declares the contracts for ESXi backup over SSH. A transport interface runs commands and moves
 * files between local and remote paths, and a client interface exposes per-VM CBT and snapshot
 * operations keyed by an integer VM id. A four-way CBT state and a set of lowercase stage labels
 * complete the contracts.
 */
namespace VMHelper.Backup
{
    public enum EsxiBackupSshCbtState
    {
        Enabled,
        Disabled,
        Inconsistent,
        Unknown
    }

    /// <summary>
    /// The members are const, so the compiler copies each label into the code that references it,
    /// and a changed value reaches other assemblies only after they are rebuilt.
    /// </summary>
    public static class EsxiBackupSshStages
    {
        public const string Connection = "connection";
        public const string Authentication = "authentication";
        public const string Command = "command";
        public const string VmLookup = "vm-lookup";
        public const string SnapshotQuery = "snapshot-query";
        public const string Download = "download";
        public const string Upload = "upload";
        public const string Cbt = "cbt";
        public const string SnapshotCreate = "snapshot-create";
        public const string SnapshotRemove = "snapshot-remove";
    }

    public interface IEsxiBackupSshTransport
    {
        EsxiBackupSshResult TestConnection();
        EsxiBackupSshCommandResult Execute(string command);
        EsxiBackupSshResult DownloadFile(string remotePath, string localPath);
        EsxiBackupSshResult UploadFile(string localPath, string remotePath);
    }

    /// <summary>
    /// Every operation takes the integer vmId; RemoveSnapshot identifies the snapshot by an integer
    /// id, while CreateSnapshot takes a name and a quiesce flag.
    /// </summary>
    public interface IEsxiBackupSshClient
    {
        EsxiBackupSshResult ProbeCapabilities(int vmId);
        EsxiBackupSshCbtStateResult ReadCbtState(int vmId);
        EsxiBackupSshResult SetCbtEnabled(int vmId, bool enabled);
        EsxiBackupSshResult EnsureCbtEnabled(int vmId);
        EsxiBackupSshSnapshotResult CreateSnapshot(int vmId, string snapshotName, bool quiesce);
        EsxiBackupSshResult RemoveSnapshot(int vmId, int snapshotId);
    }
}
