/*
 * Groups per-VM backup run reviews into builds and reports how outcomes changed between
 * consecutive builds of the same case. Runs lacking any identifying field are dropped. The
 * remaining runs are grouped by case, source fingerprint, environment fingerprint and build id,
 * and Build and Status collapse each group into one build review. Builds of a case are then split
 * into lineages that share both fingerprints, and Compare judges each adjacent pair; a case
 * spanning several lineages also gets one NotComparable entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VMHelper.Logging
{
    public static class BackupRegressionAnalyzer
    {
        /// <summary>
        /// Null input acts as empty and gives two empty lists. Comparisons are appended case by
        /// case, in the order each case first appears in the sorted build list.
        /// </summary>
        public static BackupRegressionResult Analyze(IEnumerable<BackupVmRunReview> runs)
        {
            List<BackupVmRunReview> comparableRuns = (runs ?? Enumerable.Empty<BackupVmRunReview>()).Where(IsComparable).ToList();
            // The anonymous-type key compares its four strings with default ordinal equality, so
            // runs of one build id under different fingerprints become separate builds.
            List<BackupBuildReview> builds = comparableRuns
                .GroupBy(run => new { run.CaseId, run.SourceFingerprint, run.EnvironmentFingerprint, run.BuildId })
                .Select(group => Build(group.ToList()))
                .OrderBy(BuildOrderKind)
                .ThenBy(item => item.Timestamp)
                .ThenBy(item => item.InputOrder)
                .ToList();

            List<BackupRegressionComparison> comparisons = new List<BackupRegressionComparison>();
            foreach (System.Linq.IGrouping<string, BackupBuildReview> caseGroup in builds.GroupBy(item => item.CaseId, StringComparer.Ordinal))
            {
                // The newline separator keeps pairs such as "ab"+"c" and "a"+"bc" apart, as long
                // as no fingerprint contains a newline.
                List<IGrouping<string, BackupBuildReview>> lineages = caseGroup
                    .GroupBy(item => (item.SourceFingerprint ?? string.Empty) + "\n" + (item.EnvironmentFingerprint ?? string.Empty), StringComparer.Ordinal)
                    .ToList();

                foreach (IGrouping<string, BackupBuildReview> lineage in lineages)
                {
                    List<BackupBuildReview> ordered = lineage
                        .OrderBy(BuildOrderKind)
                        .ThenBy(item => item.Timestamp)
                        .ThenBy(item => item.InputOrder)
                        .ToList();
                    // A lone build has no neighbour, so it is reported only when its runs used
                    // several component sets, compared against itself; a lone unmixed build yields
                    // nothing.
                    if (ordered.Count == 1 && ordered[0].MixedDeployment)
                    {
                        comparisons.Add(Comparison(ordered[0], ordered[0], BackupRegressionVerdict.MixedDeployment));
                    }

                    // Each build is compared only with its predecessor: statuses Failed, Passed,
                    // Failed yield Fixed, then Regression.
                    for (int index = 1; index < ordered.Count; index++)
                    {
                        comparisons.Add(Comparison(ordered[index - 1], ordered[index], Compare(ordered[index - 1], ordered[index])));
                    }
                }

                if (lineages.Count > 1)
                {
                    // Takes the newest build of each lineage and orders these by input order, so
                    // the entry links the lineage seen first to the one seen last; with three
                    // lineages the middle one is in no such entry.
                    List<BackupBuildReview> markers = lineages
                        .Select(group => group
                            .OrderBy(BuildOrderKind)
                            .ThenBy(item => item.Timestamp)
                            .ThenBy(item => item.InputOrder)
                            .Last())
                        .OrderBy(item => item.InputOrder)
                        .ToList();
                    comparisons.Add(Comparison(markers[0], markers[markers.Count - 1], BackupRegressionVerdict.NotComparable));
                }
            }
            return new BackupRegressionResult(builds.AsReadOnly(), comparisons.AsReadOnly());
        }

        /// <summary>
        /// Every field used by the grouping and lineage keys must be non-blank; ComponentSetId is
        /// required as well because Build uses it to detect mixed deployments.
        /// </summary>
        private static bool IsComparable(BackupVmRunReview run)
        {
            return run != null
                && !string.IsNullOrWhiteSpace(run.CaseId)
                && !string.IsNullOrWhiteSpace(run.BuildId)
                && !string.IsNullOrWhiteSpace(run.ComponentSetId)
                && !string.IsNullOrWhiteSpace(run.SourceFingerprint)
                && !string.IsNullOrWhiteSpace(run.EnvironmentFingerprint);
        }

        /// <summary>
        /// GroupBy never yields an empty group, so runs[0] exists, and the grouping key makes its
        /// identity fields equal to those of every other run.
        /// </summary>
        private static BackupBuildReview Build(IList<BackupVmRunReview> runs)
        {
            BackupVmRunReview first = runs[0];
            // Example: runs on component sets B, A, B give ["A","B"], so ComponentSetId becomes
            // "mixed" and MixedDeployment is set.
            List<string> componentSets = runs.Select(item => item.ComponentSetId ?? string.Empty).Distinct(StringComparer.Ordinal).OrderBy(item => item, StringComparer.Ordinal).ToList();
            // This is the earliest FirstTimestamp among the runs. It is null only when no run has
            // one, and then OrderingEvidence records input-order.
            DateTimeOffset? timestamp = runs
                .Where(item => item.FirstTimestamp.HasValue)
                .Select(item => item.FirstTimestamp)
                .OrderBy(item => item)
                .FirstOrDefault();
            return new BackupBuildReview
            {
                CaseId = first.CaseId,
                SourceFingerprint = first.SourceFingerprint,
                EnvironmentFingerprint = first.EnvironmentFingerprint,
                BuildId = first.BuildId,
                ComponentSetId = componentSets.Count == 1 ? componentSets[0] : "mixed",
                Status = Status(runs),
                Runs = new List<BackupVmRunReview>(runs).AsReadOnly(),
                MixedDeployment = componentSets.Count > 1,
                Timestamp = timestamp,
                InputOrder = runs.Min(item => item.InputOrder),
                OrderingEvidence = timestamp.HasValue ? "timestamp" : "input-order"
            };
        }

        /// <summary>
        /// Precedence: any InvalidLogContract run decides the result, then a mix of Passed and
        /// Failed gives Unstable. For example, runs Passed, Failed, Cancelled give Unstable.
        /// </summary>
        private static BackupBuildStatus Status(IList<BackupVmRunReview> runs)
        {
            if (runs.Any(item => item.Status == BackupVmRunStatus.InvalidLogContract))
            {
                return BackupBuildStatus.InvalidLogContract;
            }
            bool passed = runs.Any(item => item.Status == BackupVmRunStatus.Passed);
            bool failed = runs.Any(item => item.Status == BackupVmRunStatus.Failed);
            if (passed && failed)
            {
                return BackupBuildStatus.Unstable;
            }
            if (passed)
            {
                return BackupBuildStatus.Passed;
            }
            if (failed)
            {
                return BackupBuildStatus.Failed;
            }
            // This is reached only when no run passed, failed or broke the log contract. Any
            // Cancelled run makes the build Cancelled; otherwise it is Interrupted.
            return runs.Any(item => item.Status == BackupVmRunStatus.Cancelled) ? BackupBuildStatus.Cancelled : BackupBuildStatus.Interrupted;
        }

        /// <summary>
        /// A mixed deployment on either side overrides status. Only four status pairs get a
        /// verdict; any other pair, such as Passed then Passed, Unstable then Failed, or any pair
        /// involving Cancelled, Interrupted or InvalidLogContract, yields InsufficientData.
        /// </summary>
        private static BackupRegressionVerdict Compare(BackupBuildReview previous, BackupBuildReview current)
        {
            if (previous.MixedDeployment || current.MixedDeployment)
            {
                return BackupRegressionVerdict.MixedDeployment;
            }
            if (previous.Status == BackupBuildStatus.Failed && current.Status == BackupBuildStatus.Passed)
            {
                return BackupRegressionVerdict.Fixed;
            }
            if (previous.Status == BackupBuildStatus.Failed && current.Status == BackupBuildStatus.Failed)
            {
                return BackupRegressionVerdict.StillFailing;
            }
            if (previous.Status == BackupBuildStatus.Passed && current.Status == BackupBuildStatus.Failed)
            {
                return BackupRegressionVerdict.Regression;
            }
            if (previous.Status == BackupBuildStatus.Unstable && current.Status == BackupBuildStatus.Passed)
            {
                return BackupRegressionVerdict.Stabilized;
            }
            return BackupRegressionVerdict.InsufficientData;
        }

        /// <summary>
        /// Used as the primary sort key, so undated builds follow all dated ones instead of mixing
        /// with them.
        /// </summary>
        private static int BuildOrderKind(BackupBuildReview review)
        {
            return review.Timestamp.HasValue ? 0 : 1;
        }

        private static BackupRegressionComparison Comparison(BackupBuildReview previous, BackupBuildReview current, BackupRegressionVerdict verdict)
        {
            return new BackupRegressionComparison
            {
                Previous = previous,
                Current = current,
                Verdict = verdict
            };
        }
    }
}
