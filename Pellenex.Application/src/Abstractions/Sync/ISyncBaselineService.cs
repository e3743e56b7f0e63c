/*
 * Request and result records for building a branch's sync baseline from a backup reference, with
 * per-table row counts and summary totals.
 */
using System;
using System.Collections.Generic;

namespace Pellenex.Application.Abstractions.Sync
{
    public sealed record SyncBaselineRequest(Guid BranchId, string BackupReference, Guid? RequestedBy);

    public sealed record SyncBaselineResult(
        bool Success, string? Error,
        Guid? BaselineId, long AsOfSeq,
        int SupersededCount, int BaselineRows,
        IReadOnlyDictionary<string, int> RowsByTable,
        int PartyBaselines, int StockOpeningAdjustments)
    {
        /// <summary>
        /// A failed result carries no baseline id, zero counts and an empty table map.
        /// </summary>
        public static SyncBaselineResult Fail(string error) =>
            new(false, error, null, 0, 0, 0, new Dictionary<string, int>(), 0, 0);
    }
}
