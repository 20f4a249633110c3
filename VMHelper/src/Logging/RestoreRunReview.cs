/*
 * Declares the restore counterparts of the backup review enums with matching members, except that
 * the parse status uses NotRestoreRecord. As on the backup side, only run status has
 * LegacyUntracked and only build status has Unstable.
 */
namespace VMHelper.Logging
{
    public enum RestoreRegressionVerdict
    {
        Fixed,
        StillFailing,
        Regression,
        Stabilized,
        NotComparable,
        MixedDeployment,
        InsufficientData
    }

    public enum RestoreBuildStatus
    {
        Passed,
        Failed,
        Unstable,
        Cancelled,
        Interrupted,
        InvalidLogContract
    }

    public enum RestoreRunStatus
    {
        Passed,
        Failed,
        Cancelled,
        Interrupted,
        LegacyUntracked,
        InvalidLogContract
    }

    public enum RestoreLogParseStatus
    {
        Parsed,
        NotRestoreRecord,
        UnsupportedSchema,
        Malformed
    }
}
