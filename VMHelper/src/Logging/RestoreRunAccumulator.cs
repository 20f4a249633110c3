/*
 * Declares the data shapes for reviewed restore runs. RestoreRunReview summarises one run: its
 * case, build and fingerprint identities, machine, host and failure identity details, status,
 * code, first and last timestamps, and input position. RestoreRunReadResult pairs a list of such
 * runs with text diagnostics. Setters are internal or private, so only this assembly fills these
 * values.
 */
using System;
using System.Collections.Generic;

namespace VMHelper.Logging
{
    public sealed class RestoreRunReview
    {
        public string RunId { get; internal set; }
        public string CaseId { get; internal set; }
        public string BuildId { get; internal set; }
        public string ComponentSetId { get; internal set; }
        public string SourceFingerprint { get; internal set; }
        public string EnvironmentFingerprint { get; internal set; }
        public string PlanFingerprint { get; internal set; }
        public string FailureSignature { get; internal set; }
        public int? MachineIdentityVersion { get; internal set; }
        public string MachineIdentityStatus { get; internal set; }
        public string ClientMachineId { get; internal set; }
        public string OsInstallationId { get; internal set; }
        public string HardwareSystemId { get; internal set; }
        public IList<string> MachineIdentityMissingFields { get; internal set; }
        public string HostUuid { get; internal set; }
        public string HostIdentityStatus { get; internal set; }
        public string SourceVmUuid { get; internal set; }
        public string FailureIdentityStatus { get; internal set; }
        public RestoreRunStatus Status { get; internal set; }
        public int? Code { get; internal set; }
        public DateTimeOffset? FirstTimestamp { get; internal set; }
        public DateTimeOffset? LastTimestamp { get; internal set; }
        public int InputOrder { get; internal set; }
    }

    public sealed class RestoreRunReadResult
    {
        internal RestoreRunReadResult(
            IList<RestoreRunReview> runs,
            IList<string> diagnostics)
        {
            // Stores the lists it receives without copying, so later changes to them show through
            // Runs and Diagnostics.
            Runs = runs;
            Diagnostics = diagnostics;
        }

        public IList<RestoreRunReview> Runs { get; private set; }
        public IList<string> Diagnostics { get; private set; }
    }
}
