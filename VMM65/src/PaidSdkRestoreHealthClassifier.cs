/*
 * Turns probe results about a restore target into one of three verdicts: unknown, invalid
 * residual, or valid conflict, each with a diagnostic code and message. Classify first runs the
 * UnknownEvidence gate, which returns unknown for an ambiguous candidate count, an unproven
 * candidate path, an inaccessible environment, uncertain or contradictory facts, or an absent
 * target. Only evidence that passes the gate reaches the definite checks. One definite No among
 * five static health facts gives an invalid residual, all six facts Yes give a valid conflict, and
 * anything else stays unknown.
 */
using System;

namespace VMM65
{
    /// <summary>
    /// The caller fills this in before calling Classify. A CandidateCount other than 0 or 1 always
    /// classifies as unknown.
    /// </summary>
    internal sealed class PaidSdkRestoreHealthEvidence
    {
        internal int CandidateCount { get; set; }
        internal ProbeFact CandidateMatchesTargetPath { get; set; }
        internal ProbeFact EnvironmentAccessible { get; set; }
        internal ProbeFact DirectoryExists { get; set; }
        internal ProbeFact ConfigReadable { get; set; }
        internal ProbeFact VmxExists { get; set; }
        internal ProbeFact RequiredDiskFilesExist { get; set; }
        internal ProbeFact DiskChainValid { get; set; }
        internal ProbeFact HardwareReferencesValid { get; set; }
        internal ProbeFact RestoreMarkerPresent { get; set; }
        internal ProbeFact PoweredOff { get; set; }
        internal ProbeFact CdromMediaAvailable { get; set; }
        internal ProbeFact NetworkConnected { get; set; }
        internal ProbeFact ToolsAvailable { get; set; }
        internal ProbeFact HasSnapshots { get; set; }
        internal string CandidateVmMorValue { get; set; }
        internal string FaultType { get; set; }
        internal string DiagnosticMessage { get; set; }
    }

    /// <summary>
    /// Both the constructor and the setters are private, so a result cannot change once Create has
    /// built it.
    /// </summary>
    internal sealed class PaidSdkRestoreHealthResult
    {
        private PaidSdkRestoreHealthResult(PaidSdkRestoreHealthState state, string diagnosticCode, string message)
        {
            State = state;
            DiagnosticCode = diagnosticCode;
            Message = message;
        }

        internal PaidSdkRestoreHealthState State { get; private set; }
        internal string DiagnosticCode { get; private set; }
        internal string Message { get; private set; }

        internal static PaidSdkRestoreHealthResult Create(PaidSdkRestoreHealthState state, string diagnosticCode, string message)
        {
            return new PaidSdkRestoreHealthResult(state, diagnosticCode, message);
        }
    }

    internal static class PaidSdkRestoreHealthClassifier
    {
        /// <summary>
        /// The gate runs before the No checks, so a definite No is acted on only when the
        /// environment is reachable and no required fact is uncertain. The No checks run in a fixed
        /// order, so when VmxExists and ConfigReadable are both No the code is target-vmx-missing.
        /// </summary>
        internal static PaidSdkRestoreHealthResult Classify(PaidSdkRestoreHealthEvidence evidence)
        {
            if (evidence == null) throw new ArgumentNullException("evidence");
            PaidSdkRestoreHealthResult unknown = UnknownEvidence(evidence);
            if (unknown != null) return unknown;
            if (evidence.VmxExists == ProbeFact.No)
                return Invalid("target-vmx-missing", "Target VMX is definitively missing.");
            if (evidence.ConfigReadable == ProbeFact.No)
                return Invalid("target-config-invalid", "Target VM configuration is definitively unreadable.");
            if (evidence.RequiredDiskFilesExist == ProbeFact.No)
                return Invalid("target-required-disk-missing", "A required virtual disk file is definitively missing.");
            if (evidence.DiskChainValid == ProbeFact.No)
                return Invalid("target-disk-chain-invalid", "A required virtual disk chain is definitively invalid.");
            if (evidence.HardwareReferencesValid == ProbeFact.No)
                return Invalid("target-hardware-reference-invalid", "A required controller or boot reference is invalid.");
            // DirectoryExists is required here but is not one of the No checks, so a missing
            // directory alone never counts as a valid conflict.
            if (evidence.DirectoryExists == ProbeFact.Yes && evidence.ConfigReadable == ProbeFact.Yes &&
                evidence.VmxExists == ProbeFact.Yes && evidence.RequiredDiskFilesExist == ProbeFact.Yes &&
                evidence.DiskChainValid == ProbeFact.Yes && evidence.HardwareReferencesValid == ProbeFact.Yes)
                return PaidSdkRestoreHealthResult.Create(PaidSdkRestoreHealthState.ValidConflict,
                    "target-valid-conflict", "Target contains a statically complete virtual machine.");
            return Unknown("target-health-unknown", "Target health evidence is incomplete.");
        }

        private static PaidSdkRestoreHealthResult UnknownEvidence(PaidSdkRestoreHealthEvidence evidence)
        {
            // Two or more inventory matches, or a negative count, leave it unclear which VM the
            // facts describe.
            if (evidence.CandidateCount < 0 || evidence.CandidateCount > 1)
                return Unknown("target-health-unknown", "Target inventory candidate count is not unique.");
            // With one candidate whose path match is Unknown or No, a definite failure might
            // belong to a different VM, so it is held as unknown instead of invalid. When no fact
            // is No, the path mismatch is tolerated. Example: count 1, path Unknown and VmxExists
            // No give target-candidate-path-unknown, while the same case with every fact Yes goes
            // on to target-valid-conflict.
            if (evidence.CandidateCount == 1 && evidence.CandidateMatchesTargetPath != ProbeFact.Yes && HasDefinitiveInvalidFact(evidence))
                return Unknown("target-candidate-path-unknown", "Invalid inventory candidate is not proven to use the exact target VMX path.");
            // Any value but Yes stops here, including a definite No.
            if (evidence.EnvironmentAccessible != ProbeFact.Yes)
                return Unknown("target-health-unknown", "Target environment accessibility is uncertain.");
            if (IsUnknown(evidence.DirectoryExists) || IsUnknown(evidence.ConfigReadable) ||
                IsUnknown(evidence.VmxExists) || IsUnknown(evidence.RequiredDiskFilesExist) ||
                IsUnknown(evidence.DiskChainValid) || IsUnknown(evidence.HardwareReferencesValid))
                return Unknown("target-health-unknown", "One or more required health facts are uncertain.");
            // A VMX cannot exist without its directory, so this pairing means at least one probe
            // is wrong.
            if (evidence.DirectoryExists == ProbeFact.No && evidence.VmxExists == ProbeFact.Yes)
                return Unknown("target-health-contradictory", "Target directory and VMX evidence contradict each other.");
            // With no inventory candidate and no directory, nothing conflicts with the restore, so
            // neither invalid nor valid applies.
            if (evidence.CandidateCount == 0 && evidence.DirectoryExists == ProbeFact.No)
                return Unknown("target-health-unknown", "No conflicting target exists to classify.");
            return null;
        }

        private static bool HasDefinitiveInvalidFact(PaidSdkRestoreHealthEvidence evidence)
        {
            return evidence.VmxExists == ProbeFact.No || evidence.ConfigReadable == ProbeFact.No ||
                evidence.RequiredDiskFilesExist == ProbeFact.No || evidence.DiskChainValid == ProbeFact.No ||
                evidence.HardwareReferencesValid == ProbeFact.No;
        }

        private static bool IsUnknown(ProbeFact fact)
        {
            // NotApplicable counts as uncertain, so a required fact reported as not applicable
            // keeps the result unknown.
            return fact == ProbeFact.Unknown || fact == ProbeFact.NotApplicable;
        }

        private static PaidSdkRestoreHealthResult Invalid(string diagnosticCode, string message)
        {
            return PaidSdkRestoreHealthResult.Create(PaidSdkRestoreHealthState.InvalidResidual, diagnosticCode, message);
        }

        private static PaidSdkRestoreHealthResult Unknown(string diagnosticCode, string message)
        {
            return PaidSdkRestoreHealthResult.Create(PaidSdkRestoreHealthState.Unknown, diagnosticCode, message);
        }
    }
}
