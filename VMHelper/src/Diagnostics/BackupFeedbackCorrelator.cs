/*
 * Compares two backup run reviews and classifies the pair with one BackupFeedbackVerdict and a
 * short diagnostic. Compare walks a fixed chain of gates: runs present, different run ids, valid
 * log contract, same client machine, ESXi host and source VM, same case and fingerprints,
 * consistent deployment, release evidence, then outcome and failure signatures. The first gate
 * that fails decides the result, and match flags for gates never reached stay null. Every exit
 * goes through Finish, and every identity test uses Equal, where a blank value never matches.
 */
using System;
using VMHelper.Logging;

namespace VMHelper.Diagnostics
{
    public static class BackupFeedbackCorrelator
    {
        public static BackupFeedbackComparison Compare(BackupFeedbackComparisonRequest request)
        {
            // A null request takes the same missing-run path as a null previous or current review.
            var previous = request?.Previous;
            var current = request?.Current;
            // A null match flag means its gate was not reached; each later gate sets its flag to
            // true or false.
            var result = new BackupFeedbackComparison
            {
                ClientMatch = null,
                HostMatch = null,
                VmMatch = null,
                FailureMatch = null
            };
            if (previous == null || current == null)
            {
                return Finish(result, BackupFeedbackVerdict.IdentityInsufficient, "missing run");
            }

            // Equal treats blanks as unequal, so two blank RunIds count as changed and the
            // comparison continues; the same holds for build and component set ids.
            result.RunChanged = !Equal(previous.RunId, current.RunId);
            result.BuildChanged = !Equal(previous.BuildId, current.BuildId);
            result.ComponentSetChanged = !Equal(previous.ComponentSetId, current.ComponentSetId);
            if (!result.RunChanged)
            {
                return Finish(result, BackupFeedbackVerdict.NotComparable, "same runId");
            }
            // This runs before the identity checks, so an invalid log contract yields
            // IdentityInsufficient even when the machine fields look complete.
            if (previous.Status == BackupVmRunStatus.InvalidLogContract ||
                current.Status == BackupVmRunStatus.InvalidLogContract)
            {
                return Finish(result, BackupFeedbackVerdict.IdentityInsufficient, "invalid log contract");
            }

            // MachineIdentityStatus must be exactly "complete" with case-sensitive matching, so
            // "Complete" fails this gate.
            if (!CompleteMachine(previous) || !CompleteMachine(current))
            {
                return Finish(result, BackupFeedbackVerdict.IdentityInsufficient, "machine identity unavailable");
            }
            result.ClientMatch = Equal(previous.ClientMachineId, current.ClientMachineId);
            if (result.ClientMatch != true)
            {
                return Finish(result, BackupFeedbackVerdict.DifferentClientMachine, "clientMachineId differs");
            }

            // Blank host ids are caught before comparing, so missing data gives
            // IdentityInsufficient rather than DifferentEsxiHost.
            if (string.IsNullOrWhiteSpace(previous.HostUuid) || string.IsNullOrWhiteSpace(current.HostUuid))
            {
                return Finish(result, BackupFeedbackVerdict.IdentityInsufficient, "hostUuid unavailable");
            }
            result.HostMatch = Equal(previous.HostUuid, current.HostUuid);
            if (result.HostMatch != true)
            {
                return Finish(result, BackupFeedbackVerdict.DifferentEsxiHost, "hostUuid differs");
            }

            // Each side independently prefers SourceVmUuid and falls back to VmUuid; for example,
            // previous source "a" against a current run with a blank source and VmUuid "a"
            // matches.
            var previousVm = string.IsNullOrWhiteSpace(previous.SourceVmUuid)
                ? previous.VmUuid
                : previous.SourceVmUuid;
            var currentVm = string.IsNullOrWhiteSpace(current.SourceVmUuid)
                ? current.VmUuid
                : current.SourceVmUuid;
            if (string.IsNullOrWhiteSpace(previousVm) || string.IsNullOrWhiteSpace(currentVm))
            {
                return Finish(result, BackupFeedbackVerdict.IdentityInsufficient, "source VM identity unavailable");
            }
            result.VmMatch = Equal(previousVm, currentVm);
            if (result.VmMatch != true)
            {
                return Finish(result, BackupFeedbackVerdict.DifferentVirtualMachine, "source VM identity differs");
            }

            // Blank values fail Equal here too, so a missing CaseId or fingerprint gives
            // NotComparable, not IdentityInsufficient.
            if (!Equal(previous.CaseId, current.CaseId) ||
                !Equal(previous.SourceFingerprint, current.SourceFingerprint) ||
                !Equal(previous.EnvironmentFingerprint, current.EnvironmentFingerprint))
            {
                return Finish(result, BackupFeedbackVerdict.NotComparable, "case or environment differs");
            }
            // Build and component set must change together: a changed build with the same
            // component set gives MixedDeployment, while neither changing passes here but stops at
            // the next gate.
            if (result.BuildChanged != result.ComponentSetChanged)
            {
                return Finish(result, BackupFeedbackVerdict.MixedDeployment, "build/component deployment differs");
            }
            // request is non-null here because previous came from it; a null ReleaseEvidence or a
            // null flag is not equal to true, so it counts as no proof.
            if (request.ReleaseEvidence?.FixExpectedInCurrentBuild != true || result.BuildChanged != true)
            {
                return Finish(result, BackupFeedbackVerdict.UpgradeNotApplied, "release evidence does not prove fix application");
            }
            // A passing current run ends here whatever the previous status was.
            if (current.Status == BackupVmRunStatus.Passed)
            {
                return Finish(result, BackupFeedbackVerdict.NotReproducedAfterUpgrade, "current run succeeded");
            }
            // Cancelled, Interrupted, LegacyUntracked or Passed on the previous side, or a failure
            // identity not marked "complete", ends as IdentityInsufficient.
            if (previous.Status != BackupVmRunStatus.Failed ||
                current.Status != BackupVmRunStatus.Failed ||
                string.IsNullOrWhiteSpace(previous.FailureSignature) ||
                string.IsNullOrWhiteSpace(current.FailureSignature) ||
                previous.FailureIdentityStatus != "complete" ||
                current.FailureIdentityStatus != "complete")
            {
                return Finish(result, BackupFeedbackVerdict.IdentityInsufficient, "failure identity unavailable");
            }

            result.FailureMatch = Equal(previous.FailureSignature, current.FailureSignature);
            return Finish(
                result,
                result.FailureMatch == true
                    ? BackupFeedbackVerdict.SameFailureAfterUpgrade
                    : BackupFeedbackVerdict.DifferentFailureAfterUpgrade,
                "failure signatures compared");
        }

        private static bool CompleteMachine(BackupVmRunReview review) =>
            review != null &&
            !string.IsNullOrWhiteSpace(review.ClientMachineId) &&
            review.MachineIdentityStatus == "complete";

        private static BackupFeedbackComparison Finish(
            BackupFeedbackComparison result,
            BackupFeedbackVerdict verdict,
            string diagnostic)
        {
            result.Verdict = verdict;
            result.Diagnostic = diagnostic;
            return result;
        }

        /// <summary>
        /// The comparison is ordinal and case-sensitive, so "A" and "a" differ, and two blank
        /// strings are unequal.
        /// </summary>
        private static bool Equal(string left, string right) =>
            !string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right) && left.Equals(right, StringComparison.Ordinal);
    }
}
