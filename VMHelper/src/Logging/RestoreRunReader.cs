/*
 * Turns a sequence of parsed restore log records into one RestoreRunReview per run id, in the
 * order each run was created. Read walks the records and starts a RunBuilder at each "run-created"
 * step. Later records attach to a run either through an explicit runId field or through the run
 * most recently created in the same file. A "task-terminal" step closes that file's active run.
 * Each builder merges identity fields and marks itself Invalid on conflicting values, and Build
 * then checks machine and failure identity and turns invalid runs into InvalidLogContract.
 * Problems are collected as error strings rather than thrown, and records in the older line format
 * only set a legacy flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VMHelper.Logging
{
    public static class RestoreRunReader
    {
        public static RestoreRunReadResult Read(IEnumerable<RestoreLogParseResult> parseResults)
        {
            var errors = new List<string>();
            // Runs keyed by run id using ordinal comparison. activeByFile maps each file path,
            // compared case-insensitively, to the run last created there that has not yet reached
            // its terminal step.
            var builders = new Dictionary<string, RunBuilder>(StringComparer.Ordinal);
            var activeByFile = new Dictionary<string, RunBuilder>(StringComparer.OrdinalIgnoreCase);
            bool legacy = false;
            // Counts every input element, including nulls and error results, starting at 1. A
            // run's InputOrder therefore reflects its position in the original sequence.
            int order = 0;
            foreach (var result in parseResults ?? Enumerable.Empty<RestoreLogParseResult>())
            {
                order++;
                if (result == null) continue;
                // Only these two statuses contribute an error. Other non-Parsed statuses and
                // results without a record are skipped silently.
                if (result.Status == RestoreLogParseStatus.Malformed ||
                    result.Status == RestoreLogParseStatus.UnsupportedSchema)
                {
                    errors.Add(result.Error);
                    continue;
                }
                if (result.Status != RestoreLogParseStatus.Parsed || result.Record == null) continue;

                var record = result.Record;
                string schema = Field(record, "schemaVersion");
                // A record with no schemaVersion whose raw line contains "] step=" is not attached
                // to any run. It only sets the legacy flag.
                if (string.IsNullOrWhiteSpace(schema) && IsSchema1(record))
                {
                    legacy = true;
                    continue;
                }

                // A null FilePath maps to the empty key, so all such records share one active run.
                string file = record.FilePath ?? string.Empty;
                RunBuilder builder;
                if (record.Step == "run-created")
                {
                    string runId = Field(record, "runId");
                    if (string.IsNullOrWhiteSpace(runId))
                    {
                        errors.Add(Location(record) + " missing runId");
                        continue;
                    }
                    // A repeated run-created marks the existing run invalid. The repeated record
                    // itself is not merged, and the file's active run is left as it was.
                    if (builders.ContainsKey(runId))
                    {
                        builders[runId].Invalid = true;
                        continue;
                    }
                    builder = new RunBuilder(runId, order);
                    builders.Add(runId, builder);
                    // A new run-created in the same file replaces the previous active run. The
                    // earlier run stays reachable only through an explicit runId.
                    activeByFile[file] = builder;
                }
                else if (!TryResolveBuilder(record, file, builders, activeByFile, out builder))
                {
                    errors.Add(Location(record) + " record precedes run-created");
                    continue;
                }

                // The run-created record is merged too, so its fields seed the new run.
                builder.Merge(record);
                if (record.Step == "task-terminal")
                {
                    builder.AcceptTerminal(record);
                    RunBuilder active;
                    // The mapping is removed only if it still points to this run, so a terminal
                    // reached by runId for an older run leaves the newer active run in place.
                    // After removal, records in that file without a runId are reported as
                    // preceding run-created.
                    if (activeByFile.TryGetValue(file, out active) && ReferenceEquals(active, builder))
                        activeByFile.Remove(file);
                }
            }

            // Build is called exactly once per run here, and it finalises the run's status.
            var runs = builders.Values
                .OrderBy(item => item.InputOrder)
                .Select(item => item.Build())
                .ToList();
            if (legacy)
                runs.Add(new RestoreRunReview { RunId = string.Empty, Status = RestoreRunStatus.LegacyUntracked, InputOrder = order + 1 });
            return new RestoreRunReadResult(runs.AsReadOnly(), errors.AsReadOnly());
        }

        /// <summary>
        /// An explicit runId takes precedence. An unknown runId fails even when the file has an
        /// active run.
        /// </summary>
        private static bool TryResolveBuilder(
            RestoreLogRecord record,
            string file,
            IDictionary<string, RunBuilder> builders,
            IDictionary<string, RunBuilder> activeByFile,
            out RunBuilder builder)
        {
            string runId = Field(record, "runId");
            if (!string.IsNullOrWhiteSpace(runId)) return builders.TryGetValue(runId, out builder);
            return activeByFile.TryGetValue(file, out builder);
        }

        private static bool IsSchema1(RestoreLogRecord record)
        {
            return record != null && (record.RawLine ?? string.Empty).IndexOf("] step=", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// A missing key or a null Fields map yields the empty string, which callers treat as
        /// absent.
        /// </summary>
        private static string Field(RestoreLogRecord record, string name)
        {
            string value;
            return record.Fields != null && record.Fields.TryGetValue(name, out value) ? value : string.Empty;
        }

        private static string Location(RestoreLogRecord record)
        {
            return (record.FilePath ?? string.Empty) + ":" + record.LineNumber;
        }

        /// <summary>
        /// Both values blank is valid. Otherwise the status must be exactly "complete" and the
        /// client id must be non-blank. For example, a client id with no status, or the status
        /// "partial", fails.
        /// </summary>
        private static bool ValidMachineIdentity(string clientMachineId, string status)
        {
            if (string.IsNullOrWhiteSpace(status) && string.IsNullOrWhiteSpace(clientMachineId)) return true;
            return string.Equals(status, "complete", StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(clientMachineId);
        }

        /// <summary>
        /// A blank status is valid whatever the signature. "complete" needs exactly 64 characters
        /// from 0-9 and uppercase A-F, so lowercase hex fails. "incomplete" and "cancelled" need no
        /// signature, and any other status fails.
        /// </summary>
        private static bool ValidFailureIdentity(string status, string signature)
        {
            if (string.IsNullOrWhiteSpace(status)) return true;
            if (string.Equals(status, "complete", StringComparison.Ordinal))
            {
                return !string.IsNullOrWhiteSpace(signature)
                    && signature.Length == 64
                    && signature.All(value => (value >= '0' && value <= '9')
                        || (value >= 'A' && value <= 'F'));
            }
            return (string.Equals(status, "incomplete", StringComparison.Ordinal)
                    || string.Equals(status, "cancelled", StringComparison.Ordinal))
                && string.IsNullOrWhiteSpace(signature);
        }

        /// <summary>
        /// Accumulates one run across its records. Invalid is never cleared once set.
        /// </summary>
        private sealed class RunBuilder
        {
            private readonly RestoreRunReview _run;
            private int _terminalCount;

            internal RunBuilder(string runId, int inputOrder)
            {
                // Starts as Interrupted, so a run that never reaches a terminal step reports
                // Interrupted.
                _run = new RestoreRunReview
                {
                    RunId = runId,
                    MachineIdentityMissingFields = new List<string>(),
                    InputOrder = inputOrder,
                    Status = RestoreRunStatus.Interrupted
                };
            }
            internal int InputOrder { get { return _run.InputOrder; } }
            internal bool Invalid { get; set; }

            internal void Merge(RestoreLogRecord record)
            {
                // The || chain short-circuits. After the first conflicting field, the remaining
                // fields of that record are not merged; for example, a caseId conflict means that
                // record's buildId is never applied.
                if (!Merge(_run.CaseId, Field(record, "caseId"), value => _run.CaseId = value)
                    || !Merge(_run.BuildId, Field(record, "buildId"), value => _run.BuildId = value)
                    || !Merge(_run.ComponentSetId, Field(record, "componentSetId"), value => _run.ComponentSetId = value)
                    || !Merge(_run.SourceFingerprint, Field(record, "sourceFingerprint"), value => _run.SourceFingerprint = value)
                    || !Merge(_run.EnvironmentFingerprint, Field(record, "environmentFingerprint"), value => _run.EnvironmentFingerprint = value)
                    || !Merge(_run.PlanFingerprint, Field(record, "planFingerprint"), value => _run.PlanFingerprint = value)
                    || !Merge(_run.FailureSignature, Field(record, "failureSignature"), value => _run.FailureSignature = value)
                    || !Merge(_run.MachineIdentityStatus, Field(record, "machineIdentityStatus"), value => _run.MachineIdentityStatus = value)
                    || !Merge(_run.ClientMachineId, Field(record, "clientMachineId"), value => _run.ClientMachineId = value)
                    || !Merge(_run.OsInstallationId, Field(record, "osInstallationId"), value => _run.OsInstallationId = value)
                    || !Merge(_run.HardwareSystemId, Field(record, "hardwareSystemId"), value => _run.HardwareSystemId = value)
                    || !Merge(_run.HostUuid, Field(record, "hostUuid"), value => _run.HostUuid = value)
                    || !Merge(_run.HostIdentityStatus, Field(record, "hostIdentityStatus"), value => _run.HostIdentityStatus = value)
                    || !Merge(_run.SourceVmUuid, Field(record, "sourceVmUuid"), value => _run.SourceVmUuid = value)
                    || !Merge(_run.FailureIdentityStatus, Field(record, "failureIdentityStatus"), value => _run.FailureIdentityStatus = value))
                {
                    Invalid = true;
                }
                string machineVersion = Field(record, "machineIdentityVersion");
                int parsedVersion;
                if (!string.IsNullOrWhiteSpace(machineVersion))
                {
                    // A non-integer value, or one that differs from an earlier version, marks the
                    // run invalid. An equal value is simply assigned again.
                    if (!int.TryParse(machineVersion, out parsedVersion)
                        || (_run.MachineIdentityVersion.HasValue && _run.MachineIdentityVersion.Value != parsedVersion))
                    {
                        Invalid = true;
                    }
                    else _run.MachineIdentityVersion = parsedVersion;
                }
                string missingFields = Field(record, "missingFields");
                if (!string.IsNullOrWhiteSpace(missingFields))
                {
                    // Empty entries are dropped, so "a;;b" matches an earlier "a;b". The first
                    // non-empty list is accepted because the starting list joins to an empty
                    // string. Later lists must match in the same order.
                    var parsedFields = missingFields.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    string join = string.Join(";", _run.MachineIdentityMissingFields ?? new List<string>());
                    if (!string.IsNullOrWhiteSpace(join) && !string.Equals(join, string.Join(";", parsedFields), StringComparison.Ordinal))
                        Invalid = true;
                    else _run.MachineIdentityMissingFields = parsedFields;
                }
                // Keeps the earliest and latest timestamps across all merged records, regardless
                // of the order they arrive in.
                if (record.Timestamp.HasValue)
                {
                    if (!_run.FirstTimestamp.HasValue || record.Timestamp.Value < _run.FirstTimestamp.Value)
                        _run.FirstTimestamp = record.Timestamp;
                    if (!_run.LastTimestamp.HasValue || record.Timestamp.Value > _run.LastTimestamp.Value)
                        _run.LastTimestamp = record.Timestamp;
                }
            }

            internal void AcceptTerminal(RestoreLogRecord record)
            {
                // A second terminal marks the run invalid and its result is ignored. Build will
                // then report InvalidLogContract.
                _terminalCount++;
                if (_terminalCount != 1)
                {
                    Invalid = true;
                        return;
                    }
                _run.Code = record.Code;
                switch (record.Result)
                {
                    case "success": _run.Status = RestoreRunStatus.Passed; break;
                    case "failed": _run.Status = RestoreRunStatus.Failed; break;
                    case "cancelled": _run.Status = RestoreRunStatus.Cancelled; break;
                    case "interrupted": _run.Status = RestoreRunStatus.Interrupted; break;
                    // An unrecognised result is invalid, but its Code has already been stored.
                    default: Invalid = true; break;
                }
                // Merge runs before this in Read, so a signature carried on the terminal record
                // itself also counts here.
                if (record.Result == "cancelled" && !string.IsNullOrWhiteSpace(_run.FailureSignature))
                    Invalid = true;
            }

            internal RestoreRunReview Build()
            {
                // Runs the final identity checks and returns the builder's own review object, not
                // a copy.
                if (!RestoreRunReader.ValidMachineIdentity(
                        _run.ClientMachineId,
                        _run.MachineIdentityStatus)
                    || !RestoreRunReader.ValidFailureIdentity(
                        _run.FailureIdentityStatus,
                        _run.FailureSignature))
                    Invalid = true;
                if (Invalid) _run.Status = RestoreRunStatus.InvalidLogContract;
                return _run;
            }

            /// <summary>
            /// A blank incoming value is ignored. The first non-blank value is assigned, and any
            /// later value must match it ordinally. A conflict returns false and leaves the stored
            /// value unchanged.
            /// </summary>
            private static bool Merge(string target, string value, Action<string> assign)
            {
                if (string.IsNullOrWhiteSpace(value)) return true;
                if (string.IsNullOrWhiteSpace(target)) { assign(value); return true; }
                return string.Equals(target, value, StringComparison.Ordinal);
            }
        }
    }
}
