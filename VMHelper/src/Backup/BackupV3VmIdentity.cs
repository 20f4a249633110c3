/*
 * Holds one VM's backup identity, which may be set but never changed. One lock guards all state.
 * IdentifyCase stores the first case identity and then accepts only identical repeats. Each
 * fingerprint setter takes one non-blank value and then accepts only the same value. Snapshot
 * copies the current state and fills in defaults for anything unset. TryMarkTerminal lets exactly
 * one caller claim the terminal write.
 */
namespace VMHelper.Backup
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public sealed class BackupV3VmIdentity
    {
        private readonly string _vmUuid;
        private readonly object _syncRoot = new object();
        private string _caseId;
        private string _identityStatus;
        /// <summary>
        /// Stays an empty read-only list until a case identity arrives.
        /// </summary>
        private IList<string> _missingFields = new List<string>().AsReadOnly();
        private string _sourceFingerprint;
        private string _environmentFingerprint;
        private string _planFingerprint;
        /// <summary>
        /// Set once by TryMarkTerminal and never cleared.
        /// </summary>
        private bool _terminalWritten;

        internal BackupV3VmIdentity(string vmUuid)
        {
            _vmUuid = vmUuid;
        }

        public string VmUuid
        {
            get { return _vmUuid; }
        }

        public void IdentifyCase(BackupV3CaseIdentity identity)
        {
            if (identity == null)
            {
                throw new ArgumentNullException("identity");
            }

            lock (_syncRoot)
            {
                // Checked before anything is stored, so a blank status throws and leaves the state
                // untouched.
                var newStatus = Required(identity.IdentityStatus, "IdentityStatus");
                // Copied into a new read-only list, so later changes to the caller's list cannot
                // alter stored state.
                var newMissing = (identity.MissingFields ?? new List<string>()).ToList().AsReadOnly();
                // A null status means no identity has been recorded yet.
                if (_identityStatus == null)
                {
                    _identityStatus = newStatus;
                    _caseId = identity.CaseId ?? string.Empty;
                    _missingFields = newMissing;
                    return;
                }

                // A repeat must match status, case id (null read as empty) and missing fields in
                // order. Any difference throws; an identical repeat does nothing.
                if (!string.Equals(_identityStatus, newStatus, StringComparison.Ordinal) ||
                    !string.Equals(_caseId, identity.CaseId ?? string.Empty, StringComparison.Ordinal) ||
                    !_missingFields.SequenceEqual(newMissing, StringComparer.Ordinal))
                {
                    throw new InvalidOperationException("Backup V3 case identity cannot change.");
                }
            }
        }

        public void SetSourceFingerprint(string value)
        {
            lock (_syncRoot)
            {
                SetOnce(ref _sourceFingerprint, value, "value");
            }
        }

        public void SetEnvironmentFingerprint(string value)
        {
            lock (_syncRoot)
            {
                SetOnce(ref _environmentFingerprint, value, "value");
            }
        }

        public void SetPlanFingerprint(string value)
        {
            lock (_syncRoot)
            {
                SetOnce(ref _planFingerprint, value, "value");
            }
        }

        public BackupV3VmIdentitySnapshot Snapshot()
        {
            lock (_syncRoot)
            {
                // Unset values come back as empty strings and status "incomplete"; the missing
                // list is copied.
                return new BackupV3VmIdentitySnapshot
                {
                    VmUuid = _vmUuid,
                    CaseId = _caseId ?? string.Empty,
                    IdentityStatus = _identityStatus ?? "incomplete",
                    MissingFields = _missingFields.ToList().AsReadOnly(),
                    SourceFingerprint = _sourceFingerprint ?? string.Empty,
                    EnvironmentFingerprint = _environmentFingerprint ?? string.Empty,
                    PlanFingerprint = _planFingerprint ?? string.Empty
                };
            }
        }

        /// <summary>
        /// Returns true only to the first caller; every later call gets false.
        /// </summary>
        public bool TryMarkTerminal()
        {
            lock (_syncRoot)
            {
                if (_terminalWritten)
                {
                    return false;
                }

                _terminalWritten = true;
                return true;
            }
        }

        /// <summary>
        /// A blank value always throws. The first value is stored, the same value again is a no-op,
        /// and a different value throws.
        /// </summary>
        private static void SetOnce(ref string target, string value, string fieldName)
        {
            var normalized = Required(value, fieldName);
            if (target == null)
            {
                target = normalized;
                return;
            }

            if (!string.Equals(target, normalized, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Backup V3 identity field cannot change: " + fieldName);
            }
        }

        private static string Required(string value, string parameterName)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException("Backup V3 identity value is required.", parameterName);
            }

            return value;
        }
    }
}
