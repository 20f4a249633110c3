/*
 * Defines the data that goes into and out of the VM backup coordinator. The request carries one
 * job: VM identity, source host credentials, storage target and disks. The options start from
 * constant defaults, then the constructor overrides the retry count and disk concurrency from
 * configuration and lowers the segment size when a debug environment switch is set. The result is
 * built through the Ok or Fail factories.
 */
using System;
using System.Collections.Generic;
using Vim25Api;

namespace VMM65
{
    public sealed class VmBackupCoordinatorV3Request
    {
        public int TaskId { get; set; }
        public string VmUuid { get; set; }
        public string VmInstanceUuid { get; set; }
        public string VmName { get; set; }
        public int BackupMode { get; set; }
        public string BackupFolder { get; set; }
        public string BackupTime { get; set; }
        public int StorageType { get; set; }
        public string StoragePath { get; set; }
        public string StorageUserName { get; set; }
        public string StoragePassword { get; set; }
        public string DestinationPath { get; set; }
        public string LastVersionPath { get; set; }
        public bool IsFreeESXi { get; set; }
        public string NfsBasePath { get; set; }
        public string VCenterIP { get; set; }
        public int VCenterPort { get; set; }
        public string SourceUserName { get; set; }
        public string SourcePassword { get; set; }
        public string VHostIP { get; set; }
        public string Thumbprint { get; set; }
        public IList<string> DiskUuids { get; set; }
        public string VMDiskCoreExePath { get; set; }
    }

    public sealed class VmBackupCoordinatorV3Options
    {
        private const string ExecDebugEnvironmentName = "VMBACKUP_UTILSERVICE_EXEC_DEBUG";
        /// <summary>
        /// 32 GiB per segment: 32 × 1024 × 1024 × 1024 = 34,359,738,368 bytes. The L suffix on
        /// every factor keeps the product from overflowing int.
        /// </summary>
        private const long DefaultSegmentMaxBytes = 32L * 1024L * 1024L * 1024L;
        /// <summary>
        /// 5 GiB, or 5,368,709,120 bytes, used only when the debug environment variable is "1".
        /// </summary>
        private const long DebugSegmentMaxBytes = 5L * 1024L * 1024L * 1024L;
        private const int DefaultBatchSectors = 16384;
        /// <summary>
        /// 256 MiB, or 268,435,456 bytes, between checkpoints.
        /// </summary>
        private const long DefaultCheckpointIntervalBytes = 256L * 1024L * 1024L;
        private const int DefaultMaxRangesPerSegment = 50000;
        private const int DefaultMaxRetryCount = 3;
        private const int DefaultDiskConcurrency = 2;

        public string VMDiskCoreExePath { get; set; }
        public long SegmentMaxBytes { get; set; } = DefaultSegmentMaxBytes;
        public int BatchSectors { get; set; } = DefaultBatchSectors;
        public long CheckpointIntervalBytes { get; set; } = DefaultCheckpointIntervalBytes;
        public int MaxRangesPerSegment { get; set; } = DefaultMaxRangesPerSegment;
        public int MaxRetryCount { get; set; } = DefaultMaxRetryCount;
        public int DiskConcurrency { get; set; } = DefaultDiskConcurrency;
        public string VerifyMode { get; set; } = "read_after_write_per_segment";

        /// <summary>
        /// The constructor body runs after the property initializers, so these reads replace the
        /// constant defaults. Each read passes its constant as the default plus a pair of bounds: 0
        /// and 100 for retries, 1 and 4 for disk concurrency.
        /// </summary>
        public VmBackupCoordinatorV3Options()
        {
            MaxRetryCount = UtilConfig.ReadInt("TransferMaxRetryCount", DefaultMaxRetryCount, 0, 100);
            DiskConcurrency = UtilConfig.ReadInt("DiskConcurrency", DefaultDiskConcurrency, 1, 4);
            // Any other value, or an unset variable, keeps the 32 GiB segment size.
            if (string.Equals(System.Environment.GetEnvironmentVariable(ExecDebugEnvironmentName), "1",
                StringComparison.OrdinalIgnoreCase))
            {
                SegmentMaxBytes = DebugSegmentMaxBytes;
            }
        }
    }

    /// <summary>
    /// The factories set Success and ErrorCode together: code 0 with success, and a code chosen by
    /// the caller on failure.
    /// </summary>
    public sealed class VmBackupCoordinatorV3Result
    {
        public bool Success { get; set; }
        public bool Retryable { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public string BackupRoot { get; set; }
        public long TotalBytes { get; set; }
        public int RequestedBackupMode { get; set; }
        public int ActualBackupMode { get; set; }

        /// <summary>
        /// Ok leaves Retryable false and both backup-mode fields at zero.
        /// </summary>
        public static VmBackupCoordinatorV3Result Ok(string backupRoot, long totalBytes)
        {
            return new VmBackupCoordinatorV3Result
            {
                Success = true,
                ErrorCode = 0,
                ErrorMessage = "",
                BackupRoot = backupRoot,
                TotalBytes = totalBytes
            };
        }

        /// <summary>
        /// Fail turns a null message or root into an empty string and always reports zero
        /// TotalBytes.
        /// </summary>
        public static VmBackupCoordinatorV3Result Fail(int errorCode, string message,
            string backupRoot = "", bool retryable = false)
        {
            return new VmBackupCoordinatorV3Result
            {
                Success = false,
                Retryable = retryable,
                ErrorCode = errorCode,
                ErrorMessage = message ?? "",
                BackupRoot = backupRoot ?? "",
                TotalBytes = 0
            };
        }
    }
}
