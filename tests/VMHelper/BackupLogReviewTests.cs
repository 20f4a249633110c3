/*
 * These tests build backup V3 run logs in memory through V3StructuredLog and feed them to
 * VMHelper's readers. Run renders one task with one VM as timestamped text lines, and Read sends
 * each line through BackupLogParser and then BackupRunReader. The tests then check the rebuilt
 * tasks and VM runs, the regression verdicts across builds, the feedback verdicts between two
 * runs, and the diagnostics raised for broken log contracts. Signature supplies failure signatures
 * that differ only by failure step.
 */
using System.Collections.Generic;
using System.Linq;
using VMHelper.Backup;
using VMHelper.Diagnostics;
using VMHelper.Logging;
using Xunit;
using B = VMHelper.Logging.V3StructuredLog.Backup;

namespace Tests.VMHelper
{
    /// <summary>Backup V3 run logs written through V3StructuredLog, read back by VMHelper's log review calls.</summary>
    public class BackupLogReviewTests
    {
        static V3LogField F(string name, object value) => V3LogField.Value(name, value);

        /// <summary>
        /// Every failure fact is fixed except the step, so two calls with the same step give the
        /// same signature, and a different step gives a different one.
        /// </summary>
        internal static string Signature(string step) => BackupV3FailureIdentityHasher.Create(new BackupV3FailureFacts
        { FailureStage = "vm-execution", FailureStep = step, Operation = "Vim.CreateSnapshot", ProductErrorCode = 4201, FaultDomain = "vsphere", FaultType = "task-error" }).Signature;

        /// <summary>One task with one VM, as the backup flow logs it; hour orders the runs.</summary>
        internal static List<string> Run(string runId, string build, string components, string result, string signature = null,
            int hour = 1, string host = "H1", string caseId = "K1", string vmExtra = null)
        {
            // Failure identity fields go on the vm-terminal entry only when a signature is passed.
            // The extra caseId lets a test give one VM two case ids.
            var vmEnd = new List<V3LogField>();
            if (signature != null) { vmEnd.Add(F("failureIdentityStatus", "complete")); vmEnd.Add(F("failureSignature", signature)); }
            if (vmExtra != null) vmEnd.Add(F("caseId", vmExtra));
            var entries = new[]
            {
                B.Started("run-created", "task-initialize", null, new[] { F("schemaVersion", 2), F("runId", runId), F("buildId", build), F("componentSetId", components) }),
                B.Completed("machine-identity", "success", 0, "task-initialize", null, null, new[] { F("machineIdentityVersion", 1), F("machineIdentityStatus", "complete"), F("clientMachineId", "M1") }),
                B.Started("vm-start", "vm-execution", null, new[] { F("vmUuid", "V1") }),
                B.Completed("host-discovery", "success", 0, "host-discovery", "CvCenter.ListEsxiHost", null, new[] { F("hostUuid", host) }),
                B.Completed("case-identified", "success", 0, "vm-execution", null, null, new[] { F("caseId", caseId), F("sourceFingerprint", "S1"), F("environmentFingerprint", "E1") }),
                B.Completed("vm-terminal", result, result == "success" ? 0 : 4201, "vm-finalize", null, 12, vmEnd),
                B.Completed("task-terminal", result, result == "success" ? 0 : 4201, "task-finalize", null, 15)
            };
            // Hour, then "00" minutes, then the entry index as seconds. For example, hour 2 and
            // entry 3 give 02:00:03, so runs made with a larger hour sort after earlier ones.
            return entries.Select((e, i) => "[20261201T" + hour.ToString("00") + "00" + i.ToString("00") + "Z] " + e).ToList();
        }

        /// <summary>
        /// Line numbers passed to the parser start at 1, not 0.
        /// </summary>
        internal static BackupRunReadResult Read(IEnumerable<string> lines) =>
            BackupRunReader.Read(lines.Select((line, i) => BackupLogParser.Parse(line, "backup.log", i + 1)));

        [Fact]
        public void ParserReadsAStructuredEntry()
        {
            // The message has quotes and a password value, which lets the test check how the
            // parser unquotes and masks it.
            string line = "[20261201T010203Z] " + B.Completed("vm-terminal", "failed", -1, "vm-finalize", "Vim.CreateSnapshot", 7,
                new[] { F("vmUuid", "V1") }, "disk \"a\" failed, password=secret");
            var result = BackupLogParser.Parse(line, "backup.log", 3);
            Assert.Equal(BackupLogParseStatus.Parsed, result.Status);
            var record = result.Record;
            Assert.Equal(new[] { "vm-terminal", "vm-finalize", "Vim.CreateSnapshot", "failed", "V1", "7" },
                new[] { record.Step, record.Stage, record.Operation, record.Result, record.Fields["vmUuid"], record.Fields["durationMs"] });
            Assert.Equal(-1, record.Code);
            // The escaped quotes come back as plain quotes, and the value after password= is
            // replaced with an asterisk.
            Assert.Equal("disk \"a\" failed, password=*", record.Message);
            // The hour comes from the T01 part of the bracketed timestamp.
            Assert.Equal(1, record.Timestamp.Value.Hour);
        }

        [Fact]
        public void ReaderRebuildsTaskAndVm()
        {
            var read = Read(Run("R1", "B1", "C1", "success"));
            Assert.Empty(read.Diagnostics);
            var task = Assert.Single(read.Tasks);
            Assert.Equal("success", task.Result);
            Assert.False(task.InvalidLogContract);
            var vm = Assert.Single(read.VmRuns);
            Assert.Equal(BackupVmRunStatus.Passed, vm.Status);
            // Each identity field comes from a different entry: runId, build and components from
            // run-created, M1 from machine-identity, H1 from host-discovery, and K1, S1 and E1
            // from case-identified.
            Assert.Equal(new[] { "R1", "V1", "K1", "S1", "E1", "B1", "C1", "H1", "M1", "complete" },
                new[] { vm.RunId, vm.VmUuid, vm.CaseId, vm.SourceFingerprint, vm.EnvironmentFingerprint, vm.BuildId, vm.ComponentSetId, vm.HostUuid, vm.ClientMachineId, vm.MachineIdentityStatus });
        }

        [Fact]
        public void AnalyzerFindsARegressionBetweenBuilds()
        {
            // R1 uses hour 1 and R2 uses hour 2, so B1 comes before B2 in the build list. A pass
            // followed by a failure is then reported as a regression.
            var read = Read(Run("R1", "B1", "C1", "success").Concat(Run("R2", "B2", "C2", "failed", Signature("snapshot-create"), hour: 2)));
            var result = BackupRegressionAnalyzer.Analyze(read.VmRuns);
            Assert.Equal(new[] { BackupBuildStatus.Passed, BackupBuildStatus.Failed }, result.Builds.Select(b => b.Status).ToArray());
            var comparison = Assert.Single(result.Comparisons);
            Assert.Equal(BackupRegressionVerdict.Regression, comparison.Verdict);
            Assert.Equal("B2", comparison.Current.BuildId);
        }

        [Fact]
        public void CorrelatorMatchesTheSameFailureAfterAnUpgrade()
        {
            var runs = Read(Run("R1", "B1", "C1", "failed", Signature("snapshot-create"))
                .Concat(Run("R2", "B2", "C2", "failed", Signature("snapshot-create"), hour: 2))).VmRuns;
            // The release evidence flag is set, so the second run counts as running the build that
            // was expected to change the outcome.
            var comparison = BackupFeedbackCorrelator.Compare(new BackupFeedbackComparisonRequest
            { Previous = runs[0], Current = runs[1], ReleaseEvidence = new BackupReleaseEvidence { FixExpectedInCurrentBuild = true } });
            Assert.Equal(BackupFeedbackVerdict.SameFailureAfterUpgrade, comparison.Verdict);
            // The match flags are nullable, so each one is compared with true instead of being
            // read as a plain bool.
            Assert.True(comparison.ClientMatch == true && comparison.HostMatch == true && comparison.VmMatch == true && comparison.FailureMatch == true);
        }

        [Fact]
        public void ReaderMarksBrokenLogContracts()
        {
            // A caseId that changes within one VM, a cancelled VM with a failure signature, a lower-case signature.
            Assert.Equal(BackupVmRunStatus.InvalidLogContract, Read(Run("R1", "B1", "C1", "success", vmExtra: "K2")).VmRuns[0].Status);
            // Here the signature is attached to a cancelled VM instead of a failed one.
            Assert.Equal(BackupVmRunStatus.InvalidLogContract, Read(Run("R1", "B1", "C1", "cancelled", Signature("x"))).VmRuns[0].Status);
            Assert.Equal(BackupVmRunStatus.InvalidLogContract, Read(Run("R1", "B1", "C1", "failed", Signature("x").ToLowerInvariant())).VmRuns[0].Status);
            // A second run-created with the same runId, and a line of an unknown schema.
            var lines = Run("R1", "B1", "C1", "success").Concat(Run("R1", "B1", "C1", "success")).ToList();
            // This line has no timestamp prefix and declares schemaVersion=3. The reader reports
            // it in diagnostics instead of reading it as a task.
            lines.Add("[task-terminal] schemaVersion=3, result=success, code=0x00000000");
            var read = Read(lines);
            // Both runs share the runId R1, so they end up as a single task, and that task is
            // flagged.
            Assert.True(Assert.Single(read.Tasks).InvalidLogContract);
            Assert.Contains(read.Diagnostics, d => d.EndsWith("duplicate run-created"));
            Assert.Contains(read.Diagnostics, d => d.EndsWith("unsupported schemaVersion=3"));
        }

        [Fact]
        public void VerdictsStopAtTheFirstIdentityThatDiffers()
        {
            // Previous and current runs are read together, so runs[0] is the earlier run and
            // runs[1] the later one.
            BackupFeedbackVerdict Verdict(IEnumerable<string> previous, IEnumerable<string> current, bool evidence = true)
            {
                var runs = Read(previous.Concat(current)).VmRuns;
                return BackupFeedbackCorrelator.Compare(new BackupFeedbackComparisonRequest
                { Previous = runs[0], Current = runs[1], ReleaseEvidence = new BackupReleaseEvidence { FixExpectedInCurrentBuild = evidence } }).Verdict;
            }
            var failed = Run("R1", "B1", "C1", "failed", Signature("snapshot-create"));
            Assert.Equal(BackupFeedbackVerdict.DifferentEsxiHost, Verdict(failed, Run("R2", "B2", "C2", "success", host: "H2", hour: 2)));
            // This case keeps the host and changes only the case id, K1 to K9.
            Assert.Equal(BackupFeedbackVerdict.NotComparable, Verdict(failed, Run("R2", "B2", "C2", "success", caseId: "K9", hour: 2)));
            // The build changes to B2 but the component set stays C1.
            Assert.Equal(BackupFeedbackVerdict.MixedDeployment, Verdict(failed, Run("R2", "B2", "C1", "success", hour: 2)));
            // Everything matches the baseline except that the release evidence flag is false.
            Assert.Equal(BackupFeedbackVerdict.UpgradeNotApplied, Verdict(failed, Run("R2", "B2", "C2", "success", hour: 2), false));
            Assert.Equal(BackupFeedbackVerdict.NotReproducedAfterUpgrade, Verdict(failed, Run("R2", "B2", "C2", "success", hour: 2)));
            // The second failure has a signature made from a different step, so both runs fail but
            // with different failures.
            Assert.Equal(BackupFeedbackVerdict.DifferentFailureAfterUpgrade, Verdict(failed, Run("R2", "B2", "C2", "failed", Signature("disk-transfer"), hour: 2)));
        }
    }
}
