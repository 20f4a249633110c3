/*
 * Holds the results of reading backup runs. A BackupRunReadResult carries task-level reviews, a
 * flat list of VM-level reviews and diagnostic strings, and each BackupTaskRunReview nests its
 * BackupVmRunReview entries under Vms. Setters are internal or private, so code outside this
 * assembly can only read these values.
 */
using System;
using System.Collections.Generic;

namespace VMHelper.Logging
{
  /// <summary>
  /// Per-VM summary; Code is a nullable int of the same shape as BackupLogRecord.Code.
  /// </summary>
  public sealed class BackupVmRunReview
  {
    public string RunId { get; internal set; }
    public string VmUuid { get; internal set; }
    public string SourceVmUuid { get; internal set; }
    public string CaseId { get; internal set; }
    public string BuildId { get; internal set; }
    public string ComponentSetId { get; internal set; }
    public string SourceFingerprint { get; internal set; }
    public string EnvironmentFingerprint { get; internal set; }
    public string PlanFingerprint { get; internal set; }
    public int? MachineIdentityVersion { get; internal set; }
    public string MachineIdentityStatus { get; internal set; }
    public string ClientMachineId { get; internal set; }
    public string OsInstallationId { get; internal set; }
    public string HardwareSystemId { get; internal set; }
    public IList<string> MachineIdentityMissingFields { get; internal set; }
    public string FailureIdentityStatus { get; internal set; }
    public string FailureSignature { get; internal set; }
    public string HostUuid { get; internal set; }
    public string HostIdentityStatus { get; internal set; }
    public BackupVmRunStatus Status { get; internal set; }
    public int? Code { get; internal set; }
    public DateTimeOffset? FirstTimestamp { get; internal set; }
    public DateTimeOffset? LastTimestamp { get; internal set; }
    public int InputOrder { get; internal set; }
  }

  /// <summary>
  /// Task-level summary that repeats the identity members of BackupVmRunReview and adds Result,
  /// InvalidLogContract and the nested Vms list.
  /// </summary>
  public sealed class BackupTaskRunReview
  {
    public string RunId { get; internal set; }
    public string BuildId { get; internal set; }
    public string ComponentSetId { get; internal set; }
    public int? MachineIdentityVersion { get; internal set; }
    public string MachineIdentityStatus { get; internal set; }
    public string ClientMachineId { get; internal set; }
    public string OsInstallationId { get; internal set; }
    public string HardwareSystemId { get; internal set; }
    public IList<string> MachineIdentityMissingFields { get; internal set; }
    public string FailureIdentityStatus { get; internal set; }
    public string FailureSignature { get; internal set; }
    public string Result { get; internal set; }
    public int? Code { get; internal set; }
    public bool InvalidLogContract { get; internal set; }
    public IList<BackupVmRunReview> Vms { get; internal set; }
  }

  public sealed class BackupRunReadResult
  {
    /// <summary>
    /// The three lists are stored as given, with no copy or null check.
    /// </summary>
    internal BackupRunReadResult(IList<BackupTaskRunReview> tasks, IList<BackupVmRunReview> vmRuns, IList<string> diagnostics)
    { Tasks = tasks; VmRuns = vmRuns; Diagnostics = diagnostics; }
    public IList<BackupTaskRunReview> Tasks { get; private set; }
    public IList<BackupVmRunReview> VmRuns { get; private set; }
    public IList<string> Diagnostics { get; private set; }
  }
}
