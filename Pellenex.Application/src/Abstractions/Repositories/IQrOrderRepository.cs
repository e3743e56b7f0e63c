/*
 * Declares persistence for guest QR ordering: table sessions found by a secret hash, and the order
 * requests made within them. Sessions are inserted, touched to record activity, and closed one at
 * a time or in bulk when idle. They can also be counted per table visit. Requests are inserted,
 * updated, locked, counted per session or visit, and listed, and pending ones can be expired in
 * bulk. Every time value is passed in by the caller as UTC.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Domain.Catalog;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>مخزن نشست و سفارش QR مهمان.</summary>
public interface IQrOrderRepository
{
    Task InsertSessionAsync(QrTableSession session, CancellationToken ct = default);
    /// <summary>
    /// There are three lookups by the same hash. The ForUpdate variant is meant for changes. The
    /// variant below reads without it. The Any variant is not limited to open sessions.
    /// </summary>
    Task<QrTableSession?> FindOpenSessionByHashForUpdateAsync(string secretHash, CancellationToken ct = default);
    Task<QrTableSession?> FindOpenSessionByHashAsync(string secretHash, CancellationToken ct = default);
    Task<QrTableSession?> FindSessionByHashAnyAsync(string secretHash, CancellationToken ct = default);
    Task TouchSessionAsync(Guid sessionId, DateTime nowUtc, CancellationToken ct = default);
    Task CloseSessionAsync(Guid sessionId, DateTime nowUtc, CancellationToken ct = default);
    /// <summary>
    /// Takes the current time and a separate idle cutoff, and returns an int count.
    /// </summary>
    Task<int> CloseStaleSessionsAsync(DateTime nowUtc, DateTime idleCutoffUtc, CancellationToken ct = default);

    /// <summary>
    /// شمار نشست‌های فعال و غیربیکار یک بازدید میز.
    /// </summary>
    Task<int> CountActiveSessionsByVisitAsync(Guid visitId, DateTime nowUtc, DateTime idleCutoffUtc, CancellationToken ct = default);

    Task InsertRequestAsync(QrOrderRequest request, CancellationToken ct = default);
    Task UpdateRequestAsync(QrOrderRequest request, CancellationToken ct = default);
    /// <summary>
    /// Keyed by session plus request id, so a request id is looked up within one session.
    /// </summary>
    Task<QrOrderRequest?> FindBySessionRequestIdAsync(Guid sessionId, Guid requestId, CancellationToken ct = default);
    Task<QrOrderRequest?> GetRequestAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Returns a nullable request, so a missing id must be handled before changing it.
    /// </summary>
    Task<QrOrderRequest?> LockRequestAsync(Guid id, CancellationToken ct = default);
    Task<int> CountPendingBySessionAsync(Guid sessionId, CancellationToken ct = default);

    /// <summary>
    /// شمار درخواست‌های در انتظار همهٔ نشست‌های یک بازدید میز.
    /// </summary>
    Task<int> CountPendingByVisitAsync(Guid visitId, CancellationToken ct = default);

    /// <summary>
    /// شمار سفارش‌های ثبت‌شدهٔ یک نشست از <paramref name="sinceUtc"/>.
    /// </summary>
    Task<int> CountBySessionSinceAsync(Guid sessionId, DateTime sinceUtc, CancellationToken ct = default);
    Task<IReadOnlyList<QrOrderRequest>> ListBySessionAsync(Guid sessionId, CancellationToken ct = default);
    Task<IReadOnlyList<QrOrderRequestRow>> ListByBranchAsync(Guid branchId, string status, CancellationToken ct = default);
    /// <summary>
    /// The expiry cutoff and the current time are separate parameters, and the call returns an int
    /// count.
    /// </summary>
    Task<int> ExpirePendingAsync(DateTime cutoffUtc, DateTime nowUtc, CancellationToken ct = default);
}
