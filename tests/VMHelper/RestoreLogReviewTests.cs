/*
 * Restore V3 log lines are built through V3StructuredLog's restore entries, parsed back one line
 * at a time, and handed to RestoreRunReader and then RestoreRegressionAnalyzer. Run produces one
 * task's four timestamped entries, and Read turns any sequence of such lines into runs plus
 * diagnostics. The tests cover parsing a single formatted entry, rebuilding a run's identity and
 * status, and the verdicts drawn when two runs are compared.
 */
using System.Collections.Generic;
using System.Linq;
using VMHelper.Logging;
using VMHelper.Restore;
using Xunit;
using R = VMHelper.Logging.V3StructuredLog.Restore;

namespace Tests.VMHelper
{
    /// <summary>Restore V3 run logs written through V3StructuredLog, read back by VMHelper's log review calls.</summary>
    public class RestoreLogReviewTests
    {
        static V3LogField F(string name, object value) => V3LogField.Value(name, value);

        /// <summary>One restore task as the restore flow logs it, with its identity from RestoreV3RunIdentity.</summary>
        static List<string> Run(string build, string components, string result, int hour, string environment = "E1", string extraTerminal = null)
        {
            // A fresh run id per call keeps the runs from two Run calls apart when their lines are
            // concatenated.
            var identity = new RestoreV3RunIdentity(2, RestoreV3IdentityHasher.NewRunId(), build, components);
            identity.IdentifyCase("K1", "S1");
            // The environment fingerprint is what the analyzer matches across builds, so passing a
            // different value makes two runs incomparable.
            identity.SetEnvironmentFingerprint(environment);
            var id = identity.Snapshot();
            // The entries open with run-created and end with task-terminal, which carries code 0
            // only when the result is success.
            var entries = new List<V3StructuredLogEntry>
            {
                R.Started("run-created", "task-initialize", null, new[] { F("schemaVersion", id.SchemaVersion), F("runId", id.RunId), F("buildId", id.BuildId), F("componentSetId", id.ComponentSetId) }),
                R.Completed("case-identified", "success", 0, "restore-execution", null, null, new[] { F("caseId", id.CaseId), F("sourceFingerprint", id.SourceFingerprint) }),
                R.Completed("capabilities-read", "success", 0, "target-discovery", null, null, new[] { F("environmentFingerprint", id.EnvironmentFingerprint) }),
                R.Completed("task-terminal", result, result == "success" ? 0 : 4223, "task-finalize", null, 30)
            };
            // A second task-terminal in the same run breaks the log contract that the reader
            // enforces.
            if (extraTerminal != null) entries.Add(R.Completed("task-terminal", extraTerminal, 0, "task-finalize", null, null, new[] { F("runId", id.RunId) }));
            // The hour sets the hours of each stamp and the entry index sets the seconds, so hour
            // 1, entry 2 gives 01:00:02, and runs with a higher hour come later.
            return entries.Select((e, i) => "[20261201T" + hour.ToString("00") + "00" + i.ToString("00") + "Z] " + e).ToList();
        }

        /// <summary>
        /// Line numbers start at 1, as they would in a restore.log file.
        /// </summary>
        static RestoreRunReadResult Read(IEnumerable<string> lines) =>
            RestoreRunReader.Read(lines.Select((line, i) => RestoreLogParser.Parse(line, "restore.log", i + 1)));

        [Fact]
        public void ParserReadsAStructuredEntry()
        {
            // The stage, event context, failure flag, diagnostic code and vmid field are rendered
            // into one structured line for the parser to map back.
            string line = "[20261201T010203Z] " + RestoreStageLog.FormatReturn("Provision", null, new RestoreV3EventContext(7, "vm-register"),
                false, "failed", "E_VMX", RestoreStageLog.Field("vmid", 42));
            var result = RestoreLogParser.Parse(line, "restore.log", 1);
            Assert.Equal(RestoreLogParseStatus.Parsed, result.Status);
            var record = result.Record;
            // The parsed record names its own step and operation, not the stage name or context
            // that were passed in.
            Assert.Equal(new[] { "vm-create-or-register", "IRestoreSshTransport.Execute", "failed" }, new[] { record.Step, record.Operation, record.Result });
            Assert.Equal(1, record.Code);
            // The diagnostic code and the extra fields come back joined into Message in the order
            // they were written.
            Assert.Equal("diagnostic-code=E_VMX, vmid=42", record.Message);
        }

        [Fact]
        public void ReaderRebuildsRun()
        {
            var read = Read(Run("B1", "C1", "success", 1));
            Assert.Empty(read.Diagnostics);
            var run = Assert.Single(read.Runs);
            Assert.Equal(RestoreRunStatus.Passed, run.Status);
            Assert.Equal(new[] { "K1", "S1", "E1", "B1", "C1" }, new[] { run.CaseId, run.SourceFingerprint, run.EnvironmentFingerprint, run.BuildId, run.ComponentSetId });
            // FirstTimestamp is taken from the bracketed stamp of the run's first line.
            Assert.Equal(1, run.FirstTimestamp.Value.Hour);
        }

        [Fact]
        public void AnalyzerFindsAFixBetweenBuilds()
        {
            // A failed B1 at hour 1 followed by a passing B2 at hour 2 with the same components
            // and environment gives Fixed.
            var result = RestoreRegressionAnalyzer.Analyze(Read(Run("B1", "C1", "failed", 1).Concat(Run("B2", "C1", "success", 2))).Runs);
            var comparison = Assert.Single(result.Comparisons);
            Assert.Equal(RestoreRegressionVerdict.Fixed, comparison.Verdict);
            // Previous and Current follow the time order of the runs.
            Assert.Equal(new[] { "B1", "B2" }, new[] { comparison.Previous.BuildId, comparison.Current.BuildId });
        }

        [Fact]
        public void RulesOfRunsAndBuilds()
        {
            // A second task-terminal breaks the run; a line before any run-created is reported.
            var read = Read(new[] { "[task-terminal] result=success, code=0x00000000" }.Concat(Run("B1", "C1", "success", 1, extraTerminal: "success")));
            Assert.Equal(RestoreRunStatus.InvalidLogContract, Assert.Single(read.Runs).Status);
            Assert.Contains(read.Diagnostics, d => d.EndsWith("record precedes run-created"));
            // Two component sets in one build, and a build of another environment.
            var mixed = RestoreRegressionAnalyzer.Analyze(Read(Run("B1", "C1", "success", 1).Concat(Run("B1", "C2", "success", 2))).Runs);
            // One build seen with two component sets is flagged as a mixed deployment, not
            // compared as pass against pass.
            Assert.Equal(RestoreRegressionVerdict.MixedDeployment, Assert.Single(mixed.Comparisons).Verdict);
            var other = RestoreRegressionAnalyzer.Analyze(Read(Run("B1", "C1", "success", 1).Concat(Run("B2", "C1", "failed", 2, "E2"))).Runs);
            // A failure on another environment yields NotComparable rather than a regression.
            Assert.Equal(RestoreRegressionVerdict.NotComparable, Assert.Single(other.Comparisons).Verdict);
        }
    }
}
