/*
 * Turns a stream of parsed backup log records into task-run and per-VM-run review objects, plus
 * text diagnostics. Records are grouped by source file path, and each file gets its own small
 * state machine holding at most one open task and, within it, at most one open VM. Step names such
 * as run-created, vm-start, vm-terminal and task-terminal open and close these. Identity fields
 * from later records are merged into whatever is open, and conflicts or broken nesting flag the
 * affected run as an invalid log contract. After the input is used up, the accumulated builders
 * are built in input order. Files that show only legacy markers add untracked entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VMHelper.Logging
{
    /// <summary>
    /// Stateless: every call to Read works only on its own local collections, so no call sees
    /// results from an earlier one.
    /// </summary>
    public static class BackupRunReader
    {
        /// <summary>
        /// Results depend on record order within each file, because context (open task, open VM)
        /// comes only from earlier records. Input order numbers are 1-based positions in the whole
        /// sequence; for example, the third item gets order 3 whether or not it is valid.
        /// </summary>
        public static BackupRunReadResult Read(IEnumerable<BackupLogParseResult> parseResults)
        {
            var diagnostics = new List<string>();
            // Scopes are keyed case-insensitively, so two paths that differ only in letter case
            // share one open task and one open VM.
            var scopes = new Dictionary<string, FileScope>(StringComparer.OrdinalIgnoreCase);
            // Run ids are global across all files and compared ordinally. A runId seen in a second
            // file counts as a duplicate, not as a new run.
            var tasks = new Dictionary<string, TaskBuilder>(StringComparer.Ordinal);
            // Files that held at least one run-created record with a non-blank runId. A file
            // listed here never produces a legacy entry.
            var validRunFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Maps a legacy file path to the input order of its first legacy line.
            var legacyFiles = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var fileInputOrder = 0;
            foreach (var item in parseResults ?? Enumerable.Empty<BackupLogParseResult>())
            {
                // The counter advances before the null check, so null items still use up a
                // position and later orders are not shifted.
                fileInputOrder++;
                if (item == null) continue;
                var record = item.Record;
                // Rejected items only add a diagnostic. Their record may be null, and then
                // Location reports "<unknown>".
                if (item.Status == BackupLogParseStatus.Malformed ||
                    item.Status == BackupLogParseStatus.UnsupportedSchema)
                {
                    diagnostics.Add(Location(record) + " " + item.Error);
                    continue;
                }
                if (item.Status == BackupLogParseStatus.NotBackupRecord)
                {
                    // Non-backup lines never join a task; they are checked only for legacy
                    // markers.
                    if (IsLegacyBackup(record))
                    {
                        var filePath = record == null ? string.Empty : record.FilePath ?? string.Empty;
                        // Only the first legacy line of a file is kept, so that file's legacy
                        // entry sorts by its earliest appearance.
                        if (!legacyFiles.ContainsKey(filePath)) legacyFiles.Add(filePath, fileInputOrder);
                    }
                    continue;
                }
                if (record == null) continue;

                // A null path and an empty path fall into the same scope.
                var filePathKey = record.FilePath ?? string.Empty;
                FileScope scope;
                if (!scopes.TryGetValue(filePathKey, out scope))
                {
                    scope = new FileScope();
                    scopes.Add(filePathKey, scope);
                }

                // run-created is dispatched before the open-task check, so it can start a task
                // even while another one is open in the same file; StartTask handles that nesting.
                if (record.Step == "run-created")
                {
                    StartTask(record, fileInputOrder, scope, tasks, validRunFiles, diagnostics);
                    continue;
                }

                var task = scope.ActiveTask;
                if (task == null)
                {
                    // A task-terminal that arrives after the file's task has closed flags the
                    // previous task. Any other record with no open task only adds a diagnostic,
                    // and no run is marked invalid.
                    if (record.Step == "task-terminal" && scope.LastClosedTask != null)
                    {
                        scope.LastClosedTask.Invalid = true;
                        diagnostics.Add(Location(record) + " duplicate task-terminal");
                    }
                    else diagnostics.Add(Location(record) + " task context missing");
                    continue;
                }

                // The identity check runs for every step after run-created, including vm-start and
                // task-terminal, so a conflicting runId on a terminal still flags the task.
                task.ValidateTaskIdentity(record, diagnostics);
                if (record.Step == "vm-start")
                {
                    // A vm-start without vmUuid flags the task but opens no VM. VM-scoped records
                    // that follow then fall to the "vm context missing" branch.
                    var vmUuid = Field(record, "vmUuid");
                    if (string.IsNullOrWhiteSpace(vmUuid))
                    {
                        task.Invalid = true;
                        diagnostics.Add(Location(record) + " vm-start missing vmUuid");
                    }
                    else task.StartVm(vmUuid, record, fileInputOrder, diagnostics);
                    continue;
                }
                // The task closes even when AcceptTaskTerminal rejects the record, so later
                // records in this file have no task context.
                if (record.Step == "task-terminal")
                {
                    task.AcceptTaskTerminal(record, diagnostics);
                    scope.LastClosedTask = task;
                    scope.ActiveTask = null;
                    continue;
                }
                // While a VM is open, every non-terminal record goes to the VM, including records
                // with task-level fields. Their machine-identity or failure fields therefore do
                // not reach the task.
                if (task.ActiveVm != null)
                {
                    if (record.Step == "vm-terminal") task.AcceptVmTerminal(record, diagnostics);
                    else task.MergeVmRecord(record, diagnostics);
                    continue;
                }
                // A vm-terminal with no open VM still goes to AcceptVmTerminal, which tells a
                // duplicate terminal apart from a missing context.
                if (record.Step == "vm-terminal")
                {
                    task.AcceptVmTerminal(record, diagnostics);
                    continue;
                }
                // VM-only steps outside a VM invalidate the task instead of being merged into it.
                if (IsVmScopedStep(record.Step))
                {
                    task.Invalid = true;
                    diagnostics.Add(Location(record) + " vm context missing");
                    continue;
                }
                task.MergeTask(record, diagnostics);
            }

            // Tasks still open at the end only get diagnostics. Their result stays the default
            // "interrupted", and neither the task nor its open VM is flagged invalid here.
            foreach (var scope in scopes.Values)
            {
                if (scope.ActiveTask == null) continue;
                if (scope.ActiveTask.ActiveVm != null)
                {
                    diagnostics.Add("<eof> missing vm-terminal for " + scope.ActiveTask.ActiveVm.VmUuid);
                    scope.ActiveTask.InterruptActiveVm();
                }
                diagnostics.Add("<eof> missing task-terminal for " + scope.ActiveTask.RunId);
            }

            // Sorting by input order of the run-created record makes output order independent of
            // dictionary enumeration.
            var orderedTasks = tasks.Values.OrderBy(item => item.InputOrder).ToList();
            var runs = orderedTasks.Select(item => item.Build()).ToList();
            // VM runs are listed in task order, and within a task in vm-start order.
            var vmRuns = runs.SelectMany(item => item.Vms).ToList();
            // Legacy entries come after all tracked VM runs and are sorted by first legacy line. A
            // file is skipped if it also had a valid run-created; the path match ignores case.
            foreach (var legacy in legacyFiles.Where(item => !validRunFiles.Contains(item.Key)).OrderBy(item => item.Value))
                vmRuns.Add(new BackupVmRunReview { RunId = string.Empty, VmUuid = string.Empty, Status = BackupVmRunStatus.LegacyUntracked, InputOrder = legacy.Value });
            return new BackupRunReadResult(runs.AsReadOnly(), vmRuns.AsReadOnly(), diagnostics.AsReadOnly());
        }

        /// <summary>
        /// Opens a task for a run-created record, closing any nested task in the same file first.
        /// </summary>
        private static void StartTask(BackupLogRecord record, int inputOrder, FileScope scope,
            IDictionary<string, TaskBuilder> tasks, ISet<string> validRunFiles, IList<string> diagnostics)
        {
            var runId = Field(record, "runId");
            // Without a runId the record is dropped entirely. Any open task stays open, and the
            // file does not count as tracked.
            if (string.IsNullOrWhiteSpace(runId))
            {
                diagnostics.Add(Location(record) + " run-created missing runId");
                return;
            }
            // The file counts as tracked even when this runId turns out to be a duplicate below.
            validRunFiles.Add(record.FilePath ?? string.Empty);
            // A run-created inside an open task closes that task as invalid, interrupts its open
            // VM, and records it as last closed so that a later stray task-terminal is attributed
            // to it.
            if (scope.ActiveTask != null)
            {
                scope.ActiveTask.Invalid = true;
                if (scope.ActiveTask.ActiveVm != null) scope.ActiveTask.InterruptActiveVm();
                diagnostics.Add(Location(record) + " nested run-created");
                scope.LastClosedTask = scope.ActiveTask;
                scope.ActiveTask = null;
            }
            TaskBuilder existing;
            // For a duplicate runId only the earlier task is flagged. No new task opens, so
            // records after it in this file report missing task context.
            if (tasks.TryGetValue(runId, out existing))
            {
                existing.Invalid = true;
                diagnostics.Add(Location(record) + " duplicate run-created");
                return;
            }
            var task = new TaskBuilder(runId, inputOrder);
            tasks.Add(runId, task);
            scope.ActiveTask = task;
            // The run-created record's own fields, such as buildId, seed the new task.
            task.MergeTask(record, diagnostics);
        }

        /// <summary>
        /// Passes when either side is blank or both match exactly. For example, expected "b1"
        /// against "" or "b1" passes, and against "B1" it fails and adds conflictMessage.
        /// </summary>
        private static bool MatchesOrMissing(BackupLogRecord record, string field, string expected,
            IList<string> diagnostics, string conflictMessage)
        {
            var value = Field(record, field);
            if (string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(expected) ||
                string.Equals(value, expected, StringComparison.Ordinal)) return true;
            diagnostics.Add(Location(record) + " " + conflictMessage);
            return false;
        }

        /// <summary>
        /// A blank incoming value is ignored, and a blank target is filled through assign, since
        /// target is only a copy of the current value. Otherwise the value must match exactly; for
        /// example, target "x" with value "y" returns false and assigns nothing.
        /// </summary>
        private static bool Merge(string target, string value, Action<string> assign)
        {
            if (string.IsNullOrWhiteSpace(value)) return true;
            if (string.IsNullOrWhiteSpace(target))
            {
                assign(value);
                return true;
            }
            return string.Equals(target, value, StringComparison.Ordinal);
        }

        /// <summary>
        /// Steps that make sense only inside an open VM.
        /// </summary>
        private static bool IsVmScopedStep(string step)
        {
            return step == "host-discovery" || step == "case-identified" ||
                   step == "worker-complete" || step == "vm-terminal";
        }

        /// <summary>
        /// Results a task-terminal may carry. VmBuilder.AcceptTerminal accepts a smaller set that
        /// leaves out "warning".
        /// </summary>
        private static bool IsTerminalResult(string result)
        {
            return result == "success" || result == "failed" || result == "warning" ||
                   result == "cancelled" || result == "interrupted";
        }

        /// <summary>
        /// Missing records, a missing field map and absent keys all read as an empty string, so
        /// callers test only for blank.
        /// </summary>
        private static string Field(BackupLogRecord record, string name)
        {
            string value;
            return record == null || record.Fields == null || !record.Fields.TryGetValue(name, out value)
                ? string.Empty
                : value;
        }

        /// <summary>
        /// Formats "path:line" as the prefix of every diagnostic.
        /// </summary>
        private static string Location(BackupLogRecord record)
        {
            return record == null ? "<unknown>" : (record.FilePath ?? string.Empty) + ":" + record.LineNumber;
        }

        /// <summary>
        /// A case-insensitive substring search on the raw line for either of two marker names.
        /// </summary>
        private static bool IsLegacyBackup(BackupLogRecord record)
        {
            var message = (record == null ? string.Empty : record.RawLine) ?? string.Empty;
            return message.IndexOf("BackupExecV3", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("BackupVirtualMachineV3", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Both values blank is valid. Otherwise the status must be exactly "complete" and the id
        /// non-blank; for example, status blank with id "m1" fails, and "complete" with a blank id
        /// fails.
        /// </summary>
        private static bool ValidMachineIdentity(string clientMachineId, string status)
        {
            if (string.IsNullOrWhiteSpace(status) && string.IsNullOrWhiteSpace(clientMachineId)) return true;
            return string.Equals(status, "complete", StringComparison.Ordinal) &&
                !string.IsNullOrWhiteSpace(clientMachineId);
        }

        /// <summary>
        /// A blank status passes whatever the signature. "complete" needs a well-formed signature,
        /// "incomplete" and "cancelled" need a blank one, and any other status fails.
        /// </summary>
        private static bool ValidFailureIdentity(string status, string signature)
        {
            if (string.IsNullOrWhiteSpace(status)) return true;
            if (string.Equals(status, "complete", StringComparison.Ordinal)) return IsUpperHexSignature(signature);
            return (string.Equals(status, "incomplete", StringComparison.Ordinal) ||
                    string.Equals(status, "cancelled", StringComparison.Ordinal)) &&
                string.IsNullOrWhiteSpace(signature);
        }

        /// <summary>
        /// Exactly 64 characters, each 0-9 or uppercase A-F. A lowercase "a" anywhere makes it
        /// fail.
        /// </summary>
        private static bool IsUpperHexSignature(string signature)
        {
            if (string.IsNullOrWhiteSpace(signature) || signature.Length != 64) return false;
            return signature.All(value => (value >= '0' && value <= '9') ||
                (value >= 'A' && value <= 'F'));
        }

        /// <summary>
        /// Per-file state. ActiveTask receives records, and LastClosedTask is the target that
        /// duplicate task-terminals are charged to.
        /// </summary>
        private sealed class FileScope
        {
            internal TaskBuilder ActiveTask { get; set; }
            internal TaskBuilder LastClosedTask { get; set; }
        }

        /// <summary>
        /// Collects one task review and its VMs. _vms detects repeated vmUuids, and _orderedVms
        /// keeps vm-start order for output.
        /// </summary>
        private sealed class TaskBuilder
        {
            private readonly BackupTaskRunReview _task;
            private readonly Dictionary<string, VmBuilder> _vms = new Dictionary<string, VmBuilder>(StringComparer.Ordinal);
            private readonly List<VmBuilder> _orderedVms = new List<VmBuilder>();

            internal TaskBuilder(string runId, int inputOrder)
            {
                // Result starts as "interrupted", so a task that never gets a valid task-terminal
                // reports that result.
                _task = new BackupTaskRunReview
                {
                    RunId = runId,
                    BuildId = string.Empty,
                    ComponentSetId = string.Empty,
                    MachineIdentityMissingFields = new List<string>(),
                    Result = "interrupted"
                };
                InputOrder = inputOrder;
            }

            internal string RunId { get { return _task.RunId; } }
            internal int InputOrder { get; private set; }
            internal bool Invalid { get; set; }
            internal VmBuilder ActiveVm { get; private set; }
            internal VmBuilder LastClosedVm { get; private set; }
            internal bool TerminalWritten { get; private set; }

            /// <summary>
            /// The runId and the other two ids are checked separately, so a runId conflict and a
            /// buildId conflict both get diagnostics. Because of ||, a buildId conflict skips the
            /// componentSetId check. Blank stored ids accept anything, and nothing is filled in
            /// here.
            /// </summary>
            internal void ValidateTaskIdentity(BackupLogRecord record, IList<string> diagnostics)
            {
                if (!MatchesOrMissing(record, "runId", _task.RunId, diagnostics, "explicit runId conflicts with active task"))
                {
                    Invalid = true;
                    if (ActiveVm != null) ActiveVm.Invalid = true;
                }
                if (!MatchesOrMissing(record, "buildId", _task.BuildId, diagnostics, "explicit buildId conflicts with active task") ||
                    !MatchesOrMissing(record, "componentSetId", _task.ComponentSetId, diagnostics, "explicit componentSetId conflicts with active task"))
                {
                    Invalid = true;
                    if (ActiveVm != null) ActiveVm.Invalid = true;
                }
            }

            /// <summary>
            /// Because of ||, componentSetId is not merged when buildId conflicts, and only one
            /// "conflicting task identity" diagnostic is added.
            /// </summary>
            internal void MergeTask(BackupLogRecord record, IList<string> diagnostics)
            {
                if (!Merge(_task.BuildId, Field(record, "buildId"), value => _task.BuildId = value) ||
                    !Merge(_task.ComponentSetId, Field(record, "componentSetId"), value => _task.ComponentSetId = value))
                {
                    Invalid = true;
                    diagnostics.Add(Location(record) + " conflicting task identity");
                }
                MergeMachineIdentity(record, diagnostics);
                MergeTaskString(record, "failureIdentityStatus", value => _task.FailureIdentityStatus = value, diagnostics);
                MergeTaskString(record, "failureSignature", value => _task.FailureSignature = value, diagnostics);
            }

            /// <summary>
            /// A nested vm-start closes the previous VM without flagging that VM; only the task is
            /// flagged. A repeated vmUuid flags both the earlier VM and the task and opens nothing,
            /// so no VM is open afterwards.
            /// </summary>
            internal void StartVm(string vmUuid, BackupLogRecord record, int inputOrder, IList<string> diagnostics)
            {
                if (ActiveVm != null)
                {
                    InterruptActiveVm();
                    Invalid = true;
                    diagnostics.Add(Location(record) + " nested vm-start");
                }
                VmBuilder existing;
                if (_vms.TryGetValue(vmUuid, out existing))
                {
                    existing.Invalid = true;
                    Invalid = true;
                    diagnostics.Add(Location(record) + " duplicate vm-start");
                    return;
                }
                // The VM copies the task's ids and machine identity as they stand at vm-start.
                // Later changes to the task do not reach VMs that are already open or closed.
                var vm = new VmBuilder(_task.RunId, vmUuid, _task.BuildId, _task.ComponentSetId, inputOrder);
                vm.CopyTaskIdentity(_task);
                // The vm-start record's own fields, including its timestamp, go to the new VM.
                vm.Merge(record, diagnostics);
                _vms.Add(vmUuid, vm);
                _orderedVms.Add(vm);
                ActiveVm = vm;
            }

            internal void MergeVmRecord(BackupLogRecord record, IList<string> diagnostics)
            {
                if (ActiveVm == null)
                {
                    Invalid = true;
                    diagnostics.Add(Location(record) + " vm context missing");
                    return;
                }
                // On a vmUuid conflict both the task and the VM are flagged, but the record's
                // fields are still merged into the VM.
                if (!MatchesOrMissing(record, "vmUuid", ActiveVm.VmUuid, diagnostics, "explicit vmUuid conflicts with active VM"))
                {
                    Invalid = true;
                    ActiveVm.Invalid = true;
                }
                ActiveVm.Merge(record, diagnostics);
            }

            /// <summary>
            /// The terminal record is merged first, so its fields and timestamp count before the
            /// status is set. Without an open VM, the task is flagged in either case, but only a
            /// previously closed VM is flagged as a duplicate.
            /// </summary>
            internal void AcceptVmTerminal(BackupLogRecord record, IList<string> diagnostics)
            {
                if (ActiveVm == null)
                {
                    Invalid = true;
                    if (LastClosedVm != null)
                    {
                        LastClosedVm.Invalid = true;
                        diagnostics.Add(Location(record) + " duplicate vm-terminal");
                    }
                    else diagnostics.Add(Location(record) + " vm context missing");
                    return;
                }
                MergeVmRecord(record, diagnostics);
                ActiveVm.AcceptTerminal(record, diagnostics);
                LastClosedVm = ActiveVm;
                ActiveVm = null;
            }

            /// <summary>
            /// Closes the VM without changing its status, so it keeps whatever it has, usually the
            /// constructor's Interrupted.
            /// </summary>
            internal void InterruptActiveVm()
            {
                if (ActiveVm == null) return;
                LastClosedVm = ActiveVm;
                ActiveVm = null;
            }

            internal void AcceptTaskTerminal(BackupLogRecord record, IList<string> diagnostics)
            {
                if (ActiveVm != null)
                {
                    InterruptActiveVm();
                    Invalid = true;
                    diagnostics.Add(Location(record) + " active VM interrupted by task-terminal");
                }
                // Read clears the open task after its terminal, so this guard matters only if a
                // task reaches here again with TerminalWritten set.
                if (TerminalWritten)
                {
                    Invalid = true;
                    diagnostics.Add(Location(record) + " duplicate task-terminal");
                    return;
                }
                // Fields are merged and TerminalWritten is set before the result check, so an
                // invalid result still counts as the terminal.
                MergeTask(record, diagnostics);
                TerminalWritten = true;
                // An unknown result leaves Result at "interrupted" and Code unset.
                if (!IsTerminalResult(record.Result))
                {
                    Invalid = true;
                    diagnostics.Add(Location(record) + " invalid task result");
                    return;
                }
                _task.Result = record.Result;
                _task.Code = record.Code;
                // A cancelled task with a failure signature is flagged, but its result and code
                // are still recorded.
                if (record.Result == "cancelled" && !string.IsNullOrWhiteSpace(_task.FailureSignature))
                {
                    Invalid = true;
                    diagnostics.Add(Location(record) + " cancelled task cannot carry failureSignature");
                }
            }

            /// <summary>
            /// Identity rules are checked here, on the final merged values, not as each record
            /// arrives. The same review instance is updated and returned.
            /// </summary>
            internal BackupTaskRunReview Build()
            {
                if (!ValidMachineIdentity(_task.ClientMachineId, _task.MachineIdentityStatus)) Invalid = true;
                if (!ValidFailureIdentity(_task.FailureIdentityStatus, _task.FailureSignature)) Invalid = true;
                _task.InvalidLogContract = Invalid;
                _task.Vms = _orderedVms.Select(item => item.Build()).ToList().AsReadOnly();
                return _task;
            }

            /// <summary>
            /// Merges the machine identity fields into the task, flagging conflicts.
            /// </summary>
            private void MergeMachineIdentity(BackupLogRecord record, IList<string> diagnostics)
            {
                var versionText = Field(record, "machineIdentityVersion");
                var version = 0;
                if (!string.IsNullOrWhiteSpace(versionText))
                {
                    // An unparsable version conflicts even when none is stored. For example,
                    // stored 2 with incoming "2" keeps 2, and incoming "3" or "v2" flags the task.
                    if (!int.TryParse(versionText, out version) ||
                        (_task.MachineIdentityVersion.HasValue && _task.MachineIdentityVersion.Value != version))
                    {
                        Invalid = true;
                        diagnostics.Add(Location(record) + " conflicting machineIdentityVersion");
                    }
                    else _task.MachineIdentityVersion = version;
                }
                MergeTaskString(record, "machineIdentityStatus", value => _task.MachineIdentityStatus = value, diagnostics);
                MergeTaskString(record, "clientMachineId", value => _task.ClientMachineId = value, diagnostics);
                MergeTaskString(record, "osInstallationId", value => _task.OsInstallationId = value, diagnostics);
                MergeTaskString(record, "hardwareSystemId", value => _task.HardwareSystemId = value, diagnostics);
                var missing = Field(record, "missingFields");
                if (!string.IsNullOrWhiteSpace(missing))
                {
                    // The list is split on ';' with empty pieces dropped and compared as a
                    // rejoined string, so "a;;b" matches a stored "a;b" while "b;a" conflicts.
                    var parsed = missing.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    var existing = string.Join(";", _task.MachineIdentityMissingFields);
                    var incoming = string.Join(";", parsed);
                    // An empty stored list accepts any incoming list.
                    if (!string.IsNullOrWhiteSpace(existing) && existing != incoming)
                    {
                        Invalid = true;
                        diagnostics.Add(Location(record) + " conflicting missingFields");
                    }
                    else _task.MachineIdentityMissingFields = parsed;
                }
            }

            /// <summary>
            /// Looks up the current value by field name. A name not in the chain gives an empty
            /// target, so any value would be assigned.
            /// </summary>
            private void MergeTaskString(BackupLogRecord record, string field, Action<string> assign, IList<string> diagnostics)
            {
                var value = Field(record, field);
                var target = field == "failureIdentityStatus" ? _task.FailureIdentityStatus :
                    field == "failureSignature" ? _task.FailureSignature :
                    field == "machineIdentityStatus" ? _task.MachineIdentityStatus :
                    field == "clientMachineId" ? _task.ClientMachineId :
                    field == "osInstallationId" ? _task.OsInstallationId :
                    field == "hardwareSystemId" ? _task.HardwareSystemId : string.Empty;
                if (Merge(target, value, assign)) return;
                Invalid = true;
                diagnostics.Add(Location(record) + " conflicting " + field);
            }
        }

        /// <summary>
        /// Collects one VM review. Invalid turns into the InvalidLogContract status at build time.
        /// </summary>
        private sealed class VmBuilder
        {
            private readonly BackupVmRunReview _vm;
            /// <summary>
            /// Guards against a second vm-terminal reaching the same VM.
            /// </summary>
            private bool _terminalWritten;

            internal VmBuilder(string runId, string vmUuid, string buildId, string componentSetId, int inputOrder)
            {
                // Strings start empty so that Merge's blank-target rule fills each one from the
                // first record that carries it. Status starts as Interrupted for VMs that never
                // get a terminal.
                _vm = new BackupVmRunReview
                {
                    RunId = runId,
                    VmUuid = vmUuid,
                    SourceVmUuid = string.Empty,
                    CaseId = string.Empty,
                    BuildId = buildId,
                    ComponentSetId = componentSetId,
                    SourceFingerprint = string.Empty,
                    EnvironmentFingerprint = string.Empty,
                    PlanFingerprint = string.Empty,
                    HostUuid = string.Empty,
                    HostIdentityStatus = string.Empty,
                    FailureIdentityStatus = string.Empty,
                    FailureSignature = string.Empty,
                    MachineIdentityMissingFields = new List<string>(),
                    Status = BackupVmRunStatus.Interrupted,
                    InputOrder = inputOrder
                };
            }

            internal string VmUuid { get { return _vm.VmUuid; } }
            internal bool Invalid { get; set; }

            /// <summary>
            /// Copies the missing-fields list into a new list, so later changes to either list
            /// object do not show up in the other.
            /// </summary>
            internal void CopyTaskIdentity(BackupTaskRunReview task)
            {
                _vm.MachineIdentityVersion = task.MachineIdentityVersion;
                _vm.MachineIdentityStatus = task.MachineIdentityStatus;
                _vm.ClientMachineId = task.ClientMachineId;
                _vm.OsInstallationId = task.OsInstallationId;
                _vm.HardwareSystemId = task.HardwareSystemId;
                _vm.MachineIdentityMissingFields = task.MachineIdentityMissingFields == null
                    ? new List<string>()
                    : new List<string>(task.MachineIdentityMissingFields);
            }

            internal void Merge(BackupLogRecord record, IList<string> diagnostics)
            {
                MergeIdentity(record, "sourceVmUuid", _vm.SourceVmUuid, value => _vm.SourceVmUuid = value, diagnostics);
                MergeIdentity(record, "caseId", _vm.CaseId, value => _vm.CaseId = value, diagnostics);
                MergeIdentity(record, "buildId", _vm.BuildId, value => _vm.BuildId = value, diagnostics);
                MergeIdentity(record, "componentSetId", _vm.ComponentSetId, value => _vm.ComponentSetId = value, diagnostics);
                MergeIdentity(record, "sourceFingerprint", _vm.SourceFingerprint, value => _vm.SourceFingerprint = value, diagnostics);
                MergeIdentity(record, "environmentFingerprint", _vm.EnvironmentFingerprint, value => _vm.EnvironmentFingerprint = value, diagnostics);
                MergeIdentity(record, "planFingerprint", _vm.PlanFingerprint, value => _vm.PlanFingerprint = value, diagnostics);
                // Host fields are taken only from successful host-discovery records; the same keys
                // on any other record are ignored.
                if (record.Step == "host-discovery" && record.Result == "success")
                {
                    MergeIdentity(record, "hostUuid", _vm.HostUuid, value => _vm.HostUuid = value, diagnostics);
                    MergeIdentity(record, "hostIdentityStatus", _vm.HostIdentityStatus, value => _vm.HostIdentityStatus = value, diagnostics);
                }
                MergeIdentity(record, "failureIdentityStatus", _vm.FailureIdentityStatus, value => _vm.FailureIdentityStatus = value, diagnostics);
                MergeIdentity(record, "failureSignature", _vm.FailureSignature, value => _vm.FailureSignature = value, diagnostics);
                // First and last timestamps are the minimum and maximum seen, not the earliest and
                // latest records to arrive, so out-of-order lines still give the right span.
                if (record.Timestamp.HasValue)
                {
                    if (!_vm.FirstTimestamp.HasValue || record.Timestamp.Value < _vm.FirstTimestamp.Value)
                        _vm.FirstTimestamp = record.Timestamp;
                    if (!_vm.LastTimestamp.HasValue || record.Timestamp.Value > _vm.LastTimestamp.Value)
                        _vm.LastTimestamp = record.Timestamp;
                }
            }

            /// <summary>
            /// Sets the VM status from the terminal's result. Code is stored even when the result
            /// is rejected. "warning" is not among the accepted results, so it flags the VM.
            /// </summary>
            internal void AcceptTerminal(BackupLogRecord record, IList<string> diagnostics)
            {
                if (_terminalWritten)
                {
                    Invalid = true;
                    diagnostics.Add(Location(record) + " duplicate vm-terminal");
                    return;
                }
                _terminalWritten = true;
                _vm.Code = record.Code;
                if (record.Result == "cancelled" && !string.IsNullOrWhiteSpace(_vm.FailureSignature))
                {
                    Invalid = true;
                    diagnostics.Add(Location(record) + " cancelled VM cannot carry failureSignature");
                }
                switch (record.Result)
                {
                    case "success": _vm.Status = BackupVmRunStatus.Passed; break;
                    case "failed": _vm.Status = BackupVmRunStatus.Failed; break;
                    case "cancelled": _vm.Status = BackupVmRunStatus.Cancelled; break;
                    case "interrupted": _vm.Status = BackupVmRunStatus.Interrupted; break;
                    default:
                        Invalid = true;
                        diagnostics.Add(Location(record) + " invalid VM result");
                        break;
                }
            }

            /// <summary>
            /// Any invalid flag, whether set earlier or from the identity checks here, overrides
            /// the terminal status with InvalidLogContract. The same instance is returned.
            /// </summary>
            internal BackupVmRunReview Build()
            {
                if (!ValidMachineIdentity(_vm.ClientMachineId, _vm.MachineIdentityStatus)) Invalid = true;
                if (!ValidFailureIdentity(_vm.FailureIdentityStatus, _vm.FailureSignature)) Invalid = true;
                if (Invalid) _vm.Status = BackupVmRunStatus.InvalidLogContract;
                return _vm;
            }

            /// <summary>
            /// Uses the shared Merge rule and charges conflicts to this VM only, not to its task.
            /// </summary>
            private void MergeIdentity(BackupLogRecord record, string field, string target, Action<string> assign,
                IList<string> diagnostics)
            {
                if (BackupRunReader.Merge(target, Field(record, field), assign)) return;
                Invalid = true;
                diagnostics.Add(Location(record) + " conflicting " + field);
            }
        }
    }

    /// <summary>
    /// Per-build summary data with setters limited to this assembly.
    /// </summary>
    public sealed class BackupBuildReview
    {
        public string CaseId { get; internal set; }
        public string SourceFingerprint { get; internal set; }
        public string EnvironmentFingerprint { get; internal set; }
        public string BuildId { get; internal set; }
        public string ComponentSetId { get; internal set; }
        public BackupBuildStatus Status { get; internal set; }
        public IList<BackupVmRunReview> Runs { get; internal set; }
        public bool MixedDeployment { get; internal set; }
        public DateTimeOffset? Timestamp { get; internal set; }
        public int InputOrder { get; internal set; }
        public string OrderingEvidence { get; internal set; }
    }

    /// <summary>
    /// Pairs two build reviews with a verdict.
    /// </summary>
    public sealed class BackupRegressionComparison
    {
        public BackupBuildReview Previous { get; internal set; }
        public BackupBuildReview Current { get; internal set; }
        public BackupRegressionVerdict Verdict { get; internal set; }
    }

    /// <summary>
    /// Holds build reviews and their comparisons; only code in this assembly can construct it.
    /// </summary>
    public sealed class BackupRegressionResult
    {
        internal BackupRegressionResult(IList<BackupBuildReview> builds, IList<BackupRegressionComparison> comparisons)
        {
            Builds = builds;
            Comparisons = comparisons;
        }

        public IList<BackupBuildReview> Builds { get; private set; }
        public IList<BackupRegressionComparison> Comparisons { get; private set; }
    }
}
