/*
 * Lists the ten verdicts Compare can return, each given an explicit value from 0 to 9.
 */
namespace VMHelper.Diagnostics
{
    public enum BackupFeedbackVerdict
    {
        SameFailureAfterUpgrade = 0,
        DifferentFailureAfterUpgrade = 1,
        NotReproducedAfterUpgrade = 2,
        UpgradeNotApplied = 3,
        MixedDeployment = 4,
        DifferentClientMachine = 5,
        DifferentEsxiHost = 6,
        DifferentVirtualMachine = 7,
        IdentityInsufficient = 8,
        NotComparable = 9,
    }
}
