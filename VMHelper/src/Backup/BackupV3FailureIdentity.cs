/*
 * Turns a reported backup failure into a stable signature. Create returns "cancelled" for a
 * cancelled run and "incomplete", with the names of the absent fields, when classifying facts are
 * missing. Otherwise it hashes a normalized, length-prefixed join of those fields with SHA-256 and
 * returns uppercase hex. Message, DiskPath, RetryCount and RunId never enter the hash, so the same
 * fault seen in other runs, on other disks or after retries gets the same signature.
 */
namespace VMHelper.Backup
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Security.Cryptography;
    using System.Text;

    public sealed class BackupV3FailureFacts
    {
        public string FailureStage { get; set; }
        public string FailureStep { get; set; }
        public string Operation { get; set; }
        /// <summary>
        /// Must be positive to count as present; zero or a negative value is reported as missing.
        /// </summary>
        public int ProductErrorCode { get; set; }
        public string FaultDomain { get; set; }
        public string NativeErrorCode { get; set; }
        public string FaultType { get; set; }
        public bool Cancelled { get; set; }
        public string Message { get; set; }
        public string DiskPath { get; set; }
        public int RetryCount { get; set; }
        public string RunId { get; set; }
    }

    public sealed class BackupV3FailureIdentityResult
    {
        /// <summary>
        /// One of "complete", "incomplete" or "cancelled"; Signature is empty unless the status is
        /// "complete".
        /// </summary>
        public string Status { get; internal set; }
        public string Signature { get; internal set; }
        public IList<string> MissingFields { get; internal set; }
    }

    public static class BackupV3FailureIdentityHasher
    {
        /// <summary>
        /// Hashed as the first part, so changing this string changes every signature.
        /// </summary>
        private const string Domain = "backup-failure-v1";

        public static BackupV3FailureIdentityResult Create(BackupV3FailureFacts facts)
        {
            if (facts == null)
            {
                return Incomplete("failureFacts");
            }

            // Cancellation is checked before any validation, so a cancelled failure with missing
            // fields still yields "cancelled" and an empty missing list.
            if (facts.Cancelled)
            {
                return new BackupV3FailureIdentityResult
                {
                    Status = "cancelled",
                    Signature = string.Empty,
                    MissingFields = new List<string>()
                };
            }

            // Every required field is checked before returning, so the caller gets all missing
            // names at once, in this fixed order.
            var missing = new List<string>();
            Require(facts.FailureStage, "failureStage", missing);
            Require(facts.FailureStep, "failureStep", missing);
            Require(facts.Operation, "operation", missing);
            if (facts.ProductErrorCode <= 0)
            {
                missing.Add("productErrorCode");
            }

            Require(facts.FaultDomain, "faultDomain", missing);
            Require(facts.FaultType, "faultType", missing);
            if (missing.Count > 0)
            {
                return Incomplete(missing.ToArray());
            }

            var nativeCode = string.IsNullOrWhiteSpace(facts.NativeErrorCode)
                ? "<none>"
                : Normalize(facts.NativeErrorCode);
            // Each part becomes byte count, colon, value, pipe, so text cannot slide between
            // fields: "ab","c" gives "2:ab|1:c|" and "a","bc" gives "1:a|2:bc|". An error code of
            // 5 becomes "10:0x00000005|".
            var input = string.Join(
                "",
                DomainValue(Domain),
                DomainValue(Normalize(facts.FailureStage)),
                DomainValue(Normalize(facts.FailureStep)),
                DomainValue(Normalize(facts.Operation)),
                DomainValue("0x" + facts.ProductErrorCode.ToString("X8", CultureInfo.InvariantCulture)),
                DomainValue(Normalize(facts.FaultDomain)),
                DomainValue(nativeCode),
                DomainValue(Normalize(facts.FaultType)));
            using (var sha256 = SHA256.Create())
            {
                // The 32-byte digest is shown as 64 uppercase hex characters once BitConverter's
                // dashes are removed.
                return new BackupV3FailureIdentityResult
                {
                    Status = "complete",
                    Signature = BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(input))).Replace("-", string.Empty),
                    MissingFields = new List<string>()
                };
            }
        }

        private static BackupV3FailureIdentityResult Incomplete(params string[] missing)
        {
            return new BackupV3FailureIdentityResult
            {
                Status = "incomplete",
                Signature = string.Empty,
                MissingFields = new List<string>(missing ?? new string[0])
            };
        }

        private static void Require(string value, string name, ICollection<string> missing)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                missing.Add(name);
            }
        }

        /// <summary>
        /// Trims and lowercases invariantly, so " Snapshot " and "snapshot" hash the same.
        /// </summary>
        private static string Normalize(string value)
        {
            return (value ?? string.Empty).Trim().ToLowerInvariant();
        }

        private static string DomainValue(string value)
        {
            // The prefix counts UTF-8 bytes, not characters; "é" gives "2:é|".
            var normalized = value ?? string.Empty;
            return Encoding.UTF8.GetByteCount(normalized) + ":" + normalized + "|";
        }
    }
}
