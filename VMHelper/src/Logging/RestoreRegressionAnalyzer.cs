/*
 * Rolls restore run reviews up into one review per build, then compares neighbouring builds of the
 * same case to produce verdicts such as Fixed or Regression. Analyze drops runs that lack a key,
 * groups the rest by case, source fingerprint, environment fingerprint and build, and collapses
 * each group with Build. Build derives the group's status through Status. Within each case and
 * source/environment pair, builds are put in time order and each adjacent pair is judged by
 * Compare. When one case spans several source/environment pairs, one extra NotComparable entry
 * links them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VMHelper.Logging
{
    /// <summary>
    /// One build of one case on one source/environment pair. ComponentSetId is "mixed" when its
    /// runs disagree on the component set.
    /// </summary>
    public sealed class RestoreBuildReview
    {
        public string CaseId { get; internal set; }
        public string SourceFingerprint { get; internal set; }
        public string EnvironmentFingerprint { get; internal set; }
        public string BuildId { get; internal set; }
        public string ComponentSetId { get; internal set; }
        public RestoreBuildStatus Status { get; internal set; }
        public IList<RestoreRunReview> Runs { get; internal set; }
        public bool MixedDeployment { get; internal set; }
        public int InputOrder { get; internal set; }
        public DateTimeOffset? Timestamp { get; internal set; }
    }

    public sealed class RestoreRegressionComparison
    {
        public RestoreBuildReview Previous { get; internal set; }
        public RestoreBuildReview Current { get; internal set; }
        public RestoreRegressionVerdict Verdict { get; internal set; }
    }

    public sealed class RestoreRegressionResult
    {
        internal RestoreRegressionResult(
            IList<RestoreBuildReview> builds,
            IList<RestoreRegressionComparison> comparisons)
        {
            Builds = builds;
            Comparisons = comparisons;
        }
        public IList<RestoreBuildReview> Builds { get; private set; }
        public IList<RestoreRegressionComparison> Comparisons { get; private set; }
    }

    public static class RestoreRegressionAnalyzer
    {
        public static RestoreRegressionResult Analyze(IEnumerable<RestoreRunReview> runs)
        {
            // A null input is treated as empty. Runs missing any of these five values are dropped
            // silently, and PlanFingerprint is not required.
            var valid = (runs ?? Enumerable.Empty<RestoreRunReview>())
                .Where(run => run != null
                    && !string.IsNullOrWhiteSpace(run.CaseId)
                    && !string.IsNullOrWhiteSpace(run.BuildId)
                    && !string.IsNullOrWhiteSpace(run.ComponentSetId)
                    && !string.IsNullOrWhiteSpace(run.SourceFingerprint)
                    && !string.IsNullOrWhiteSpace(run.EnvironmentFingerprint))
                .ToList();

            // ComponentSetId is not part of the key, so runs of the same build with different
            // component sets fall into one group, and Build then flags them as a mixed deployment.
            var builds = valid
                .GroupBy(run => new
                {
                    run.CaseId,
                    run.SourceFingerprint,
                    run.EnvironmentFingerprint,
                    run.BuildId
                })
                .Select(group => Build(group.ToList()))
                .OrderBy(item => item.Timestamp.HasValue ? 0 : 1)
                .ThenBy(item => item.Timestamp)
                .ThenBy(item => item.InputOrder)
                .ToList();

            var comparisons = new List<RestoreRegressionComparison>();
            foreach (var caseGroup in builds.GroupBy(item => item.CaseId, StringComparer.Ordinal))
            {
                // Joins the two fingerprints with a newline so that each source/environment pair
                // yields one ordinal key.
                var identities = caseGroup.GroupBy(item => (item.SourceFingerprint ?? string.Empty)
                        + "\n" + (item.EnvironmentFingerprint ?? string.Empty), StringComparer.Ordinal)
                    .ToList();
                foreach (var identity in identities)
                {
                    // Uses the same ordering as the overall build list, so comparisons run from
                    // oldest to newest within one identity.
                    var ordered = identity.OrderBy(
                            item => item.Timestamp.HasValue ? 0 : 1)
                        .ThenBy(item => item.Timestamp)
                        .ThenBy(item => item.InputOrder)
                        .ToList();
                    // A lone build has no neighbour. If it is mixed, it is paired with itself so
                    // the MixedDeployment verdict still appears. A lone unmixed build produces no
                    // comparison.
                    if (ordered.Count == 1 && ordered[0].MixedDeployment)
                        comparisons.Add(Comparison(ordered[0], ordered[0], RestoreRegressionVerdict.MixedDeployment));
                    // n builds yield n-1 adjacent comparisons. For example, three builds give the
                    // pairs (1,2) and (2,3).
                    for (int iteration = 1; iteration < ordered.Count; iteration++)
                        comparisons.Add(Comparison(ordered[iteration - 1], ordered[iteration], Compare(ordered[iteration - 1], ordered[iteration])));
                }
                if (identities.Count > 1)
                {
                    // Takes the build with the highest input order from each identity and sorts
                    // those builds by input order. Only the first and the last are linked, so with
                    // three identities the middle one gets no NotComparable entry.
                    var latest = identities.Select(group => group.OrderBy(item => item.InputOrder).Last())
                        .OrderBy(item => item.InputOrder).ToList();
                    comparisons.Add(Comparison(latest[0], latest[latest.Count - 1],
                        RestoreRegressionVerdict.NotComparable));
                }
            }
            // Both lists are returned as read-only wrappers.
            return new RestoreRegressionResult(builds.AsReadOnly(), comparisons.AsReadOnly());
        }

        /// <summary>
        /// GroupBy never yields an empty group, so runs[0] exists. All runs share the grouping key,
        /// so the identity fields are taken from the first run.
        /// </summary>
        private static RestoreBuildReview Build(IList<RestoreRunReview> runs)
        {
            var first = runs[0];
            // Counts the distinct component sets by ordinal comparison. One set gives its own
            // name, and two or more give "mixed" with MixedDeployment set.
            var components = runs.Select(item => item.ComponentSetId ?? string.Empty)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(item => item, StringComparer.Ordinal)
                .ToList();
            return new RestoreBuildReview
            {
                CaseId = first.CaseId,
                SourceFingerprint = first.SourceFingerprint,
                EnvironmentFingerprint = first.EnvironmentFingerprint,
                BuildId = first.BuildId,
                ComponentSetId = components.Count == 1 ? components[0] : "mixed",
                MixedDeployment = components.Count > 1,
                Runs = new List<RestoreRunReview>(runs).AsReadOnly(),
                Status = Status(runs),
                InputOrder = runs.Min(item => item.InputOrder),
                Timestamp = runs.Where(item => item.FirstTimestamp.HasValue)
                    .Select(item => item.FirstTimestamp)
                    .OrderBy(item => item)
                    .FirstOrDefault()
            };
        }

        /// <summary>
        /// Applies checks in order of precedence. Any invalid run makes the build invalid. Both a
        /// passed and a failed run make it Unstable. Otherwise passed, then failed, then cancelled
        /// decide. For example, [Passed, Cancelled] gives Passed. A build whose runs are all
        /// Interrupted or LegacyUntracked gives Interrupted.
        /// </summary>
        private static RestoreBuildStatus Status(IList<RestoreRunReview> runs)
        {
            if (runs.Any(item => item.Status == RestoreRunStatus.InvalidLogContract))
                return RestoreBuildStatus.InvalidLogContract;
            bool passed = runs.Any(item => item.Status == RestoreRunStatus.Passed);
            bool failed = runs.Any(item => item.Status == RestoreRunStatus.Failed);
            if (passed && failed) return RestoreBuildStatus.Unstable;
            if (passed) return RestoreBuildStatus.Passed;
            if (failed) return RestoreBuildStatus.Failed;
            if (runs.Any(item => item.Status == RestoreRunStatus.Cancelled)) return RestoreBuildStatus.Cancelled;
            return RestoreBuildStatus.Interrupted;
        }

        /// <summary>
        /// A mixed deployment on either side overrides the status check. Only four status pairs
        /// give a definite verdict. Every other pair, such as Passed→Passed or Failed→Unstable,
        /// yields InsufficientData.
        /// </summary>
        private static RestoreRegressionVerdict Compare(RestoreBuildReview previous, RestoreBuildReview current)
        {
            if (previous.MixedDeployment || current.MixedDeployment)
                return RestoreRegressionVerdict.MixedDeployment;
            if (previous.Status == RestoreBuildStatus.Failed && current.Status == RestoreBuildStatus.Passed)
                return RestoreRegressionVerdict.Fixed;
            if (previous.Status == RestoreBuildStatus.Failed && current.Status == RestoreBuildStatus.Failed)
                return RestoreRegressionVerdict.StillFailing;
            if (previous.Status == RestoreBuildStatus.Passed && current.Status == RestoreBuildStatus.Failed)
                return RestoreRegressionVerdict.Regression;
            if (previous.Status == RestoreBuildStatus.Unstable && current.Status == RestoreBuildStatus.Passed)
                return RestoreRegressionVerdict.Stabilized;
            return RestoreRegressionVerdict.InsufficientData;
        }

        private static RestoreRegressionComparison Comparison(
            RestoreBuildReview previous,
            RestoreBuildReview current,
            RestoreRegressionVerdict verdict)
        {
            return new RestoreRegressionComparison
            {
                Previous = previous,
                Current = current,
                Verdict = verdict
            };
        }
    }
}
