namespace RPC.BACKUP
{

/// <summary>
/// The callers spell one meaning several ways; every spelling of one meaning carries one value.
/// </summary>
public enum emBackupMode
{
  Backup_Incr = 3,
  Backup_Diff = 2,
}

}
