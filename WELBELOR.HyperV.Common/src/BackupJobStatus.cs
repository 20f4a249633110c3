/*
 * Enums for backup job and task state and for where backups live; many location names are aliases
 * sharing one value.
 */
namespace WELBELOR.HyperV.Common
{
    /// <summary>
    /// Written to JSON as names, not numbers.
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum BackupJobStatus
    {
        Idle = 0,
        Exporting = 1,
        Archiving = 2,
        Rotating = 3,
        Completed = 4,
        Canceled = 5
    }

    public enum BackupTaskStatus
    {
        Idle = 0,
        Active = 1
    }

    /// <summary>
    /// Values are bit-style, 4 and 8; 3 is unused.
    /// </summary>
    public enum BackupLocationType
    {
        LocalSystem = 0,
        RemoteNetwork = 1,
        LocalHypervsior = 2,
        S3=4,
        ISCSI=8,
        /// <summary>
        /// Negative, so it never overlaps the bit-style values above.
        /// </summary>
        Unknown = -1,
        // 其他写法
        Local = LocalSystem, LOCAL = LocalSystem, LocalAddress = LocalSystem, LocalFolder = LocalSystem,
        /// <summary>
        /// Aliases share the base member's number, so parsing any of these spellings gives an equal
        /// value.
        /// </summary>
        SMB = RemoteNetwork, NetPath = RemoteNetwork, NAS = RemoteNetwork, BK_NETPATH = RemoteNetwork,
        SAN = ISCSI, iSCSI = ISCSI, Iscsi = ISCSI, Shadow = ISCSI
    }
}
