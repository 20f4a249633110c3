/*
 * Data holders for comparing two backup run reviews: the request pairs the previous and current
 * reviews with release evidence, and the comparison records nullable match flags, change flags, a
 * verdict and a diagnostic. None of the comparison logic is here.
 */
namespace VMHelper.Diagnostics
{
    using Logging;

    public sealed class BackupReleaseEvidence
    {
        public bool FixExpectedInCurrentBuild { get; set; }
        public string EvidenceId { get; set; }
    }

    public sealed class BackupFeedbackComparisonRequest
    {
        public BackupVmRunReview Previous { get; set; }
        public BackupVmRunReview Current { get; set; }
        public BackupReleaseEvidence ReleaseEvidence { get; set; }
    }

    public sealed class BackupFeedbackComparison
    {
        public BackupFeedbackVerdict Verdict { get; internal set; }
        public bool? ClientMatch { get; internal set; }
        public bool? HostMatch { get; internal set; }
        public bool? VmMatch { get; internal set; }
        public bool RunChanged { get; internal set; }
        public bool BuildChanged { get; internal set; }
        public bool ComponentSetChanged { get; internal set; }
        public bool? FailureMatch { get; internal set; }
        public string Diagnostic { get; internal set; }
    }
}
