/*
 * Records for issuing branch sync keys and for listing branch credentials.
 */
using System;

namespace Pellenex.Application.Abstractions.Sync
{
    /// <summary>
    /// Branch kurulum transfer modelleri.
    /// </summary>
    public sealed record SyncBranchKeyIssued(Guid BranchId, string Key, string KeyPrefix, DateTime CreatedAtUtc);

    /// <summary>
    /// Holds only the KeyPrefix, never the full Key that SyncBranchKeyIssued carries.
    /// </summary>
    public sealed record SyncBranchCredentialInfo(
        Guid BranchId,
        string BranchCode,
        string BranchName,
        string KeyPrefix,
        DateTime CreatedAtUtc,
        DateTime? RevokedAtUtc);
}
