using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Domain.Reservations;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>مخزن رزرو میز و پیوند آن با میزها</summary>
public interface IReservationRepository
{
    /// <summary>
    /// Table ids are inserted together with the reservation.
    /// </summary>
    Task InsertAsync(Reservation reservation, IReadOnlyList<Guid> tableIds, CancellationToken ct = default);
    /// <summary>
    /// Takes no table ids; use ReplaceTablesAsync to change the tables.
    /// </summary>
    Task UpdateAsync(Reservation reservation, CancellationToken ct = default);
    /// <summary>
    /// Takes the full table list, so pass every table that should stay linked.
    /// </summary>
    Task ReplaceTablesAsync(Guid reservationId, IReadOnlyList<Guid> tableIds, CancellationToken ct = default);

    /// <summary>خود رزرو را با قفل به‌روزرسانی برمی‌گیرد</summary>
    Task<Reservation?> LockForUpdateAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// Table ids of one reservation; the list may be empty.
    /// </summary>
    Task<IReadOnlyList<Guid>> ListTableIdsAsync(Guid reservationId, CancellationToken ct = default);

    /// <summary>
    /// ردیف‌های میزهای داده‌شده را برای به‌روزرسانی قفل می‌کند.
    /// </summary>
    Task LockTableSlotsAsync(IReadOnlyCollection<Guid> tableIds, CancellationToken ct = default);

    /// <summary>
    /// رزروهای فعال میزهای داده‌شده که با بازهٔ داده‌شده هم‌پوشانی دارند.
    /// </summary>
    Task<IReadOnlyList<ReservationTableSlot>> ListHoldingSlotsAsync(
        IReadOnlyCollection<Guid> tableIds, DateTime fromUtc, DateTime toUtc, Guid? excludeId,
        CancellationToken ct = default);

    /// <summary>
    /// Nullable result, for a single reservation row.
    /// </summary>
    Task<ReservationRow?> GetRowAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// One branch within a UTC range.
    /// </summary>
    Task<IReadOnlyList<ReservationRow>> ListRowsAsync(Guid branchId, DateTime fromUtc, DateTime toUtc, CancellationToken ct = default);

    /// <summary>رزروهای نشانده‌شده‌ای که بازدیدشان بسته شده را «کامل‌شده» می‌کند</summary>
    Task<int> CompleteSeatedWithClosedVisitsAsync(CancellationToken ct = default);

    /// <summary>
    /// رزروهای فعالی که آغازشان پیش از <paramref name="startedBeforeUtc"/> است و
    /// هنوز نشسته یا کامل‌شده نیستند.
    /// </summary>
    Task<IReadOnlyList<Guid>> ListNoShowDueAsync(DateTime startedBeforeUtc, int limit, CancellationToken ct = default);

    /// <summary>رزروهایی که مهلت نگه‌داری اطلاعات شخصی‌شان پیش از <paramref name="cutoffUtc"/> گذشته است.</summary>
    Task<IReadOnlyList<Guid>> ListPiiExpiredAsync(DateTime cutoffUtc, int limit, CancellationToken ct = default);

    /// <summary>اطلاعات شخصی یک رزرو را پاک می‌کند.</summary>
    Task<bool> ErasePiiAsync(Guid id, DateTime nowUtc, Guid? actorUserId, CancellationToken ct = default);
}
