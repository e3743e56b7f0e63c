/*
 * Declares storage for QR menu tokens: insert, listing per branch, lookup by id or by hash, and
 * revocation.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Domain.Catalog;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>مخزن توکن‌های QR منو.</summary>
public interface IQrMenuTokenRepository
{
    Task InsertAsync(QrMenuToken token, CancellationToken ct = default);
    Task<IReadOnlyList<QrMenuToken>> ListByBranchAsync(Guid branchId, CancellationToken ct = default);
    Task<QrMenuToken?> GetByIdAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// The lookup takes a hash string, so the raw token is never passed here.
    /// </summary>
    Task<QrMenuToken?> FindActiveByHashAsync(string tokenHash, CancellationToken ct = default);
    /// <summary>
    /// Revocation needs both the token id and the branch id, with the time supplied by the caller.
    /// </summary>
    Task<bool> RevokeAsync(Guid id, Guid branchId, Guid? revokedBy, DateTime nowUtc, CancellationToken ct = default);
}
