/*
 * Holds the data passed back from two restore checks run over SSH: a per-disk record and two
 * result types. The disk record is a plain bag of four settable strings. Each result type has a
 * private constructor and is built only through its Succeeded and Failed factories. The
 * constructors turn a null message into an empty string, so callers never get null from Message. A
 * null disk list becomes an empty list, so callers never get null from Disks.
 */
using System.Collections.Generic;

namespace VMHelper.Restore
{
    public sealed class ExistVmRestoreSshDisk
    {
        public string LogicalId { get; set; }
        public string VmxPrefix { get; set; }
        public string Uuid { get; set; }
        public string DescriptorPath { get; set; }
    }

    public sealed class ExistVmRestoreSshPrecheckResult
    {
        /// <summary>
        /// Both factories route through here, so the null-to-empty rules apply to every instance.
        /// </summary>
        private ExistVmRestoreSshPrecheckResult(bool success, IList<ExistVmRestoreSshDisk> disks, string message)
        {
            Success = success;
            Disks = disks ?? new List<ExistVmRestoreSshDisk>();
            Message = message ?? string.Empty;
        }

        public bool Success { get; private set; }
        public IList<ExistVmRestoreSshDisk> Disks { get; private set; }
        public string Message { get; private set; }

        public static ExistVmRestoreSshPrecheckResult Succeeded(IList<ExistVmRestoreSshDisk> disks)
        {
            return new ExistVmRestoreSshPrecheckResult(true, disks, string.Empty);
        }

        /// <summary>
        /// A failed precheck always carries an empty disk list, so Disks is only meaningful when
        /// Success is true.
        /// </summary>
        public static ExistVmRestoreSshPrecheckResult Failed(string message)
        {
            return new ExistVmRestoreSshPrecheckResult(false, null, message);
        }
    }

    public sealed class ExistVmRestoreSshVerifyResult
    {
        private ExistVmRestoreSshVerifyResult(bool success, string message)
        {
            Success = success;
            Message = message ?? string.Empty;
        }

        public bool Success { get; private set; }
        public string Message { get; private set; }

        public static ExistVmRestoreSshVerifyResult Succeeded()
        {
            return new ExistVmRestoreSshVerifyResult(true, string.Empty);
        }

        /// <summary>
        /// The message may be null; it is stored as an empty string.
        /// </summary>
        public static ExistVmRestoreSshVerifyResult Failed(string message)
        {
            return new ExistVmRestoreSshVerifyResult(false, message);
        }
    }
}
