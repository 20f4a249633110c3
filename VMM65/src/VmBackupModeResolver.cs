/*
 * Decides whether a VM backup may proceed and whether it must run in full mode (1) instead of the
 * requested mode. It works from the initial CBT state, the result of preparing CBT, and per-disk
 * baseline checks. Resolve applies its rules in a fixed order, and the decision it returns carries
 * RequiresFullDiskRead and an AcceptsResume check. VmBackupChangedAreaReader pages through CBT
 * change queries for one disk and verifies that the pages cover the disk exactly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VMM65
{
    internal sealed class VmBackupModeDecision
    {
        private VmBackupModeDecision(bool canProceed, int requestedMode, int actualMode, bool mustEnableCbt, VmBackupModeReason reason, string diskId)
        {
            CanProceed = canProceed;
            RequestedMode = requestedMode;
            ActualMode = actualMode;
            MustEnableCbt = mustEnableCbt;
            Reason = reason;
            DiskId = BoundDiskId(diskId);
        }

        internal bool RequiresFullDiskRead { get; set; }

        internal bool CanProceed { get; private set; }
        internal int RequestedMode { get; private set; }
        internal int ActualMode { get; private set; }
        internal bool MustEnableCbt { get; private set; }
        internal VmBackupModeReason Reason { get; private set; }
        internal string DiskId { get; private set; }

        /// <summary>
        /// Accepted only for the same requested and actual modes. It is never accepted when the
        /// actual mode is full and hasParent is set, and when full reads are required, only if
        /// allFullDisk is true.
        /// </summary>
        internal bool AcceptsResume(int requestedMode, int actualMode, bool allFullDisk, bool hasParent)
        {
            return CanProceed &&
                RequestedMode == requestedMode &&
                ActualMode == actualMode &&
                !(ActualMode == 1 && hasParent) &&
                (!RequiresFullDiskRead || allFullDisk);
        }

        internal static VmBackupModeDecision Create(bool canProceed, int requestedMode, int actualMode, bool mustEnableCbt, VmBackupModeReason reason, string diskId)
        {
            // RequiresFullDiskRead is true when the run proceeds in full mode for any reason other
            // than RequestedFull, so it is false for a plain full request and for any blocked
            // decision.
            return new VmBackupModeDecision(canProceed, requestedMode, actualMode, mustEnableCbt, reason, diskId)
            {
                RequiresFullDiskRead = canProceed && actualMode == 1 && reason != VmBackupModeReason.RequestedFull
            };
        }

        private static string BoundDiskId(string diskId)
        {
            string value = diskId ?? string.Empty;
            // Null becomes empty and longer ids are cut to their first 128 characters.
            return value.Length <= 128 ? value : value.Substring(0, 128);
        }
    }

    internal sealed class VmBackupDiskBaselineCheck
    {
        internal string DiskId { get; set; }
        internal int CurrentDeviceKey { get; set; }
        internal bool IdentityMatched { get; set; }
        internal bool IdentityUnique { get; set; }
        internal bool CapacityMatched { get; set; }
        internal bool HasPreviousChangeId { get; set; }
        internal bool QuerySucceeded { get; set; }
        internal System.Collections.ArrayList ChangeExtents { get; set; }
    }

    internal sealed class VmBackupModePreparationResult
    {
        internal VmBackupModePreparationResult(EsxiCbtStateResult initialCbt, EsxiCbtOperationResult cbtPreparation)
        {
            InitialCbt = initialCbt;
            CbtPreparation = cbtPreparation;
        }

        internal EsxiCbtStateResult InitialCbt { get; private set; }
        internal EsxiCbtOperationResult CbtPreparation { get; private set; }
    }

    internal sealed class VmBackupModeResolver
    {
        private const int FullMode = 1;

        internal VmBackupModeDecision Resolve(
            int requestedMode,
            EsxiCbtStateResult initialCbt,
            EsxiCbtOperationResult cbtPreparation,
            IList<VmBackupDiskBaselineCheck> diskChecks)
        {
            EsxiCbtState initial = initialCbt != null && initialCbt.Success ? initialCbt.State : EsxiCbtState.Unknown;
            // CBT must be enabled whenever it was not seen as Enabled, including when the initial
            // read failed and the state is treated as Unknown.
            bool mustEnable = initial != EsxiCbtState.Enabled;
            // The continue-without-CBT path is checked first and wins over every later rule,
            // proceeding in full mode whatever mode was requested.
            if (cbtPreparation != null && cbtPreparation.CanContinueWithoutCbt)
            {
                VmBackupModeDecision fallback = VmBackupModeDecision.Create(
                    true, requestedMode, FullMode, mustEnable,
                    VmBackupModeReason.CbtPreparationFailed, string.Empty);
                fallback.RequiresFullDiskRead = true;
                return fallback;
            }
            // A failed or incomplete preparation blocks the run. The reason is
            // CbtPreparationFailed if CBT was already enabled, and otherwise comes from the
            // initial state, e.g. Disabled gives CbtDisabled.
            if (cbtPreparation == null || !cbtPreparation.Success || cbtPreparation.FinalState != EsxiCbtState.Enabled)
                return VmBackupModeDecision.Create(false, requestedMode, FullMode, mustEnable, initial == EsxiCbtState.Enabled ? VmBackupModeReason.CbtPreparationFailed : CbtReason(initial), string.Empty);
            if (requestedMode == FullMode)
                return VmBackupModeDecision.Create(true, requestedMode, FullMode, mustEnable, VmBackupModeReason.RequestedFull, string.Empty);
            // If CBT was enabled during preparation rather than before it, a non-full request
            // still falls back to full, with the reason taken from the initial state.
            if (initial != EsxiCbtState.Enabled)
                return VmBackupModeDecision.Create(true, requestedMode, FullMode, mustEnable, CbtReason(initial), string.Empty);

            // The first unsafe disk decides the reason and the reported disk id; a disk is unsafe
            // if its entry is null or any of its identity, uniqueness, capacity, change-id or
            // query checks failed.
            VmBackupDiskBaselineCheck unsafeCheck = (diskChecks ?? new VmBackupDiskBaselineCheck[0])
                .FirstOrDefault(IsUnsafe);
            if (unsafeCheck != null || (diskChecks != null && diskChecks.Any(IsUnsafe)))
                return VmBackupModeDecision.Create(true, requestedMode, FullMode, false, UnsafeReason(unsafeCheck), unsafeCheck != null ? unsafeCheck.DiskId : string.Empty);
            // A null or empty check list also forces full mode, with reason MissingChangeId.
            if (diskChecks == null || diskChecks.Count == 0)
                return VmBackupModeDecision.Create(true, requestedMode, FullMode, false, VmBackupModeReason.MissingChangeId, string.Empty);
            return VmBackupModeDecision.Create(true, requestedMode, requestedMode, false, VmBackupModeReason.IncrementalBaselineValid, string.Empty);
        }

        private static bool IsUnsafe(VmBackupDiskBaselineCheck check)
        {
            return check == null ||
                !check.IdentityMatched || !check.IdentityUnique || !check.CapacityMatched ||
                !check.HasPreviousChangeId || !check.QuerySucceeded;
        }

        private static VmBackupModeReason UnsafeReason(VmBackupDiskBaselineCheck check)
        {
            // Reasons are checked in priority order, so a disk failing both identity and capacity
            // reports DiskIdentityMismatch; ChangeIdRejected remains when only the query failed.
            if (check == null || !check.IdentityMatched) return VmBackupModeReason.DiskIdentityMismatch;
            if (!check.IdentityUnique) return VmBackupModeReason.DuplicateDiskIdentity;
            if (!check.CapacityMatched) return VmBackupModeReason.DiskCapacityChanged;
            if (!check.HasPreviousChangeId) return VmBackupModeReason.MissingChangeId;
            return VmBackupModeReason.ChangeIdRejected;
        }

        private static VmBackupModeReason CbtReason(EsxiCbtState state)
        {
            switch (state)
            {
                case EsxiCbtState.Disabled: return VmBackupModeReason.CbtDisabled;
                case EsxiCbtState.Inconsistent: return VmBackupModeReason.CbtInconsistent;
                case EsxiCbtState.Unknown: return VmBackupModeReason.CbtUnknown;
                case EsxiCbtState.Enabled: return VmBackupModeReason.CbtPreparationFailed;
                default: return VmBackupModeReason.CbtUnknown;
            }
        }
    }

    internal static class VmBackupChangedAreaReader
    {
        internal static System.Collections.ArrayList Read(long capacity, string changeId,
            Func<long, Vim25Api.DiskChangeInfo> query, Func<bool> cancelled)
        {
            // An unusable change id returns null rather than an empty list, before any capacity
            // check or query.
            if (!VmBackupCbtBaselineStore.IsUsableChangeId(changeId)) return null;
            // Capacity must be positive and a multiple of 512, the same alignment that every page
            // and extent below is checked against.
            if (capacity <= 0 || capacity % 512 != 0) throw new InvalidDataException("Invalid CBT disk capacity.");
            var result = new System.Collections.ArrayList();
            long offset = 0;
            while (offset < capacity)
            {
                // Cancellation is checked both before and after each query, so a cancel that
                // arrives during a query stops the read before its result is used.
                if (cancelled()) throw new OperationCanceledException("CBT query cancelled.");
                Vim25Api.DiskChangeInfo info = query(offset);
                if (cancelled()) throw new OperationCanceledException("CBT query cancelled.");
                // Each page must start exactly where the last one ended and have a positive,
                // 512-aligned length within the remaining capacity. For example, capacity 1048576
                // answered by two pages of 524288 ends the loop at offset 1048576.
                if (info == null || info.startOffset != offset || info.length <= 0 ||
                    info.length > capacity - offset || info.length % 512 != 0)
                    throw new InvalidDataException("Incomplete CBT query coverage.");
                foreach (Vim25Api.DiskChangeExtent extent in info.changedArea ?? new Vim25Api.DiskChangeExtent[0])
                {
                    // Each extent must be 512-aligned and lie wholly inside its page. In a page at
                    // 0 of length 65536, start 4096 with length 8192 is kept, but start 61440 with
                    // length 8192 overruns the page and throws.
                    if (extent == null || extent.start < offset || extent.length <= 0 ||
                        extent.start > offset + info.length || extent.length > offset + info.length - extent.start ||
                        extent.start % 512 != 0 || extent.length % 512 != 0)
                        throw new InvalidDataException("CBT extent lies outside its query page.");
                    result.Add(extent);
                }
                offset += info.length;
            }
            return result;
        }
    }
}
