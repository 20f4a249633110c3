/*
 * Declares enums for reviewing backup runs: regression verdicts, build and per-VM run statuses,
 * and log parse outcomes. Only run status has LegacyUntracked and only build status has Unstable;
 * both have InvalidLogContract, which Compare treats as insufficient identity.
 */
namespace VMHelper.Logging
{
    public enum BackupRegressionVerdict
    {
        Fixed,
        StillFailing,
        Regression,
        Stabilized,
        NotComparable,
        MixedDeployment,
        InsufficientData,
    }

    public enum BackupBuildStatus
    {
        Passed,
        Failed,
        Unstable,
        Cancelled,
        Interrupted,
        InvalidLogContract,
    }

    public enum BackupVmRunStatus
    {
        Passed,
        Failed,
        Cancelled,
        Interrupted,
        LegacyUntracked,
        InvalidLogContract,
    }

    public enum BackupLogParseStatus
    {
        Parsed,
        NotBackupRecord,
        UnsupportedSchema,
        Malformed,
    }
}
