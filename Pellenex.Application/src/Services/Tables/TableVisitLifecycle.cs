/*
 * Keeps table visit records in step with sales. It opens or reuses a visit when a sale is attached
 * to a table, closes it when the sale closes, moves it with the sale, and folds one sale's visit
 * into another's. Lookups use the ForUpdate repository calls, so the rows stay locked inside the
 * caller's transaction until it ends. Every close goes through CloseAsync with a reason of
 * "sale_closed" or "merged", and guest counts from combined visits pass through CombineGuests. The
 * waiter helpers dereference their repositories directly instead of skipping when they are null.
 */
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Kitchen;
using Pellenex.Domain.Sales;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Tables;

/// <summary>
/// Masa oturumu (ziyaret) kayıtlarının yaşam döngüsü. Kayıtlar <b>FOR UPDATE</b> ile okunur;
/// bu sınıf yalnız read-modify-write mantığını tutar ve çağıranın transaction'ı içinde çalışır.
/// Depo verilmemişse oturum işlemleri atlanır.
/// </summary>
public static class TableVisitLifecycle
{
    /// <summary>Birleştirilen konuk sayısının üst sınırı.</summary>
    public const int MaxGuestCount = 200;

    /// <summary>Masaya satış bağlandığında (yoksa açar, varsa devam ettirir — idempotent).</summary>
    public static async Task AttachSaleAsync(
        ITableVisitRepository? visits,
        Sale sale,
        Guid? actorUserId,
        DateTime nowUtc,
        CancellationToken ct)
    {
        // A sale with no table has no visit to attach.
        if (visits is null || sale.TableId is not { } tableId)
        {
            return;
        }

        var open = await visits.FindOpenByTableForUpdateAsync(tableId, ct).ConfigureAwait(false);
        // A visit with no sale is kept and adopted below. Only a visit bound to a different sale
        // is closed and replaced.
        if (open is not null && open.SaleId is { } otherSale && otherSale != sale.Id)
        {
            // Önceki oturum farklı bir satışa aitse (eski kayıt) kapatılıp yenisi açılır.
            await CloseAsync(visits, open, "sale_closed", actorUserId, nowUtc, ct).ConfigureAwait(false);
            open = null;
        }

        if (open is null)
        {
            var fresh = NewOpenVisit(sale.BranchId, tableId, sale.Id, null, null, actorUserId, nowUtc);
            // A false result means another writer inserted the table's open visit first. That
            // visit is then re-read under lock, and the method returns quietly if it is still not
            // found.
            if (await visits.TryInsertOpenAsync(fresh, ct).ConfigureAwait(false))
            {
                return;
            }

            // Eş zamanlı ikinci girişim oturumu açtı; satışı ona bağla.
            open = await visits.FindOpenByTableForUpdateAsync(tableId, ct).ConfigureAwait(false);
            if (open is null)
            {
                return;
            }
        }

        // When the visit is already bound to this sale nothing is written, so repeated calls are
        // harmless.
        if (open.SaleId == sale.Id)
        {
            return;
        }

        // Binds the sale to the visit adopted above, whether it was found first or opened by a
        // concurrent writer.
        open.SaleId = sale.Id;
        open.UpdatedBy = actorUserId;
        await visits.UpdateAsync(open, ct).ConfigureAwait(false);
    }

    /// <summary>Satış kapanınca bağlı açık masa kaydını kapatır.</summary>
    public static Task CloseForSaleAsync(
        ITableVisitRepository? visits,
        Guid saleId,
        Guid? actorUserId,
        DateTime nowUtc,
        CancellationToken ct)
        => CloseForSaleAsync(visits, saleId, "sale_closed", actorUserId, nowUtc, ct);

    public static async Task CloseForSaleAsync(
        ITableVisitRepository? visits,
        Guid saleId,
        string reason,
        Guid? actorUserId,
        DateTime nowUtc,
        CancellationToken ct)
    {
        if (visits is null)
        {
            return;
        }

        // Closes at most the one open visit the repository returns for the sale; no visit means no
        // write.
        var open = await visits.FindOpenBySaleForUpdateAsync(saleId, ct).ConfigureAwait(false);
        if (open is not null)
        {
            await CloseAsync(visits, open, reason, actorUserId, nowUtc, ct).ConfigureAwait(false);
        }
    }

    /// <summary>Masa birleştirilmiş bir grubun üyesiyse grubun asıl masasını, değilse kendisini döndürür.</summary>
    public static async Task<Guid> ResolvePrimaryTableAsync(
        ITableVisitRepository? visits,
        Guid tableId,
        CancellationToken ct)
    {
        if (visits is null)
        {
            return tableId;
        }

        var membership = await visits.FindActiveMembershipAsync(tableId, ct).ConfigureAwait(false);
        // Example: table B belongs to a group whose primary is A, and B is not primary, so A is
        // returned. A primary member or an ungrouped table returns its own id.
        return membership is { IsPrimary: false } ? membership.PrimaryTableId : tableId;
    }

    /// <summary>
    /// Satışla birlikte masa oturumunu taşır (masa değiştirme). Hedefte başka bir açık oturum varsa
    /// o kapatılır; satışı yoksa konukları taşınan oturuma eklenir. Taşınan oturum hedef masaya geçer;
    /// satışın oturumu yoksa satış masaya bağlanır.
    /// </summary>
    public static async Task MoveWithSaleAsync(
        ITableVisitRepository? visits,
        Sale sale,
        Guid targetTableId,
        Guid? actorUserId,
        DateTime nowUtc,
        CancellationToken ct)
    {
        if (visits is null)
        {
            return;
        }

        // Both visits are locked before anything changes.
        var moving = await visits.FindOpenBySaleForUpdateAsync(sale.Id, ct).ConfigureAwait(false);
        var targetVisit = await visits.FindOpenByTableForUpdateAsync(targetTableId, ct).ConfigureAwait(false);

        if (moving is null)
        {
            // With no visit of its own, the sale is attached through its own TableId, not through
            // targetTableId.
            await AttachSaleAsync(visits, sale, actorUserId, nowUtc, ct).ConfigureAwait(false);
            return;
        }

        // Example: the moving visit has 4 guests and the target holds an unbound visit with 3. The
        // result is 7 and the target visit closes as "merged". A target visit with its own sale
        // closes as "sale_closed" and its guests are not added.
        if (targetVisit is not null && targetVisit.Id != moving.Id)
        {
            if (targetVisit.SaleId is null)
            {
                moving.GuestCount = CombineGuests(moving.GuestCount, targetVisit.GuestCount);
            }

            await CloseAsync(
                visits,
                targetVisit,
                targetVisit.SaleId is null ? "merged" : "sale_closed",
                actorUserId,
                nowUtc,
                ct).ConfigureAwait(false);
        }

        // The moving visit keeps its id, sale and opening time; only the table and updater change.
        moving.TableId = targetTableId;
        moving.UpdatedBy = actorUserId;
        await visits.UpdateAsync(moving, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Aktarılan hesabın (kaynak satış) bağlı olduğu masa oturumunu aktarma hedefine birleştirir:
    /// hedef oturum yoksa önce oluşur. Kaynak oturum <c>merged</c> ile kapanır.
    /// </summary>
    public static async Task MergeAsync(
        ITableVisitRepository? visits,
        Sale targetSale,
        Guid sourceSaleId,
        Guid? actorUserId,
        DateTime nowUtc,
        CancellationToken ct)
    {
        if (visits is null)
        {
            return;
        }

        var source = await visits.FindOpenBySaleForUpdateAsync(sourceSaleId, ct).ConfigureAwait(false);
        var target = await visits.FindOpenBySaleForUpdateAsync(targetSale.Id, ct).ConfigureAwait(false);

        if (source is not null)
        {
            // The source closes even if no target visit can be found later.
            await CloseAsync(visits, source, "merged", actorUserId, nowUtc, ct).ConfigureAwait(false);
        }

        if (target is null)
        {
            // AttachSaleAsync returns nothing, so the target is re-read. It stays null when the
            // target sale has no table.
            await AttachSaleAsync(visits, targetSale, actorUserId, nowUtc, ct).ConfigureAwait(false);
            target = await visits.FindOpenBySaleForUpdateAsync(targetSale.Id, ct).ConfigureAwait(false);
        }

        // Nothing is added when the source had no open visit or an unknown guest count.
        if (target is null || source?.GuestCount is null)
        {
            return;
        }

        // Examples: 150 and 80 are capped at 200; 5 and null give 5; null and 3 give 3; two nulls
        // stay null.
        target.GuestCount = CombineGuests(target.GuestCount, source.GuestCount);
        target.UpdatedBy = actorUserId;
        await visits.UpdateAsync(target, ct).ConfigureAwait(false);
    }

    /// <summary>İki masanın birleştirilmiş konuk sayısı (ikisi de bilinmiyorsa bilinmiyor).</summary>
    public static int? CombineGuests(int? a, int? b) => (a, b) switch
    {
        ({ } x, { } y) => Math.Min(x + y, MaxGuestCount),
        (not null, null) => a,
        _ => b,
    };

    /// <summary>Garson bilinen, aktif bir kullanıcı olmalıdır.</summary>
    public static async Task<Result<bool>> ValidateWaiterAsync(
        IUserRepository? users,
        Guid? waiterUserId,
        CancellationToken ct)
    {
        if (waiterUserId is null)
        {
            // No waiter given means nothing to check, and the users repository is not touched.
            return Result.Success(true);
        }

        // A missing user and an inactive user produce the same validation error; on success the
        // value is always true.
        var user = await users!.GetByIdAsync(waiterUserId.Value, ct).ConfigureAwait(false);
        return user is null || !user.IsActive
            ? Result.Failure<bool>(Error.Validation("Garson bulunamadı veya pasif."))
            : Result.Success(true);
    }

    /// <summary>Garson atamasını kaydeder (önceki → yeni, atayan, zaman).</summary>
    public static Task WriteWaiterAssignmentAsync(
        ITableVisitRepository? visits,
        Guid visitId,
        Guid? previous,
        Guid? next,
        Guid? assignedBy,
        Guid? deviceId,
        DateTime nowUtc,
        CancellationToken ct)
        => visits!.InsertWaiterAssignmentAsync(
            new TableVisitWaiterAssignment
            {
                Id = Guid.NewGuid(),
                VisitId = visitId,
                PreviousWaiterUserId = previous,
                NewWaiterUserId = next,
                AssignedBy = assignedBy,
                AssignedAtUtc = nowUtc,
                DeviceId = deviceId,
            },
            ct);

    /// <summary>
    /// Builds a visit with status "Open" and the same actor as opener, creator and updater. Close
    /// fields keep their defaults until CloseAsync sets them.
    /// </summary>
    public static TableVisit NewOpenVisit(
        Guid branchId,
        Guid tableId,
        Guid? saleId,
        int? guestCount,
        Guid? waiterUserId,
        Guid? actorUserId,
        DateTime nowUtc) => new()
        {
            Id = Guid.NewGuid(),
            BranchId = branchId,
            TableId = tableId,
            SaleId = saleId,
            GuestCount = guestCount,
            WaiterUserId = waiterUserId,
            Status = "Open",
            OpenedAtUtc = nowUtc,
            OpenedBy = actorUserId,
            CreatedBy = actorUserId,
            UpdatedBy = actorUserId,
        };

    /// <summary>
    /// Requires a non-null repository and does not check the current status, so closing an already
    /// closed visit overwrites its close time, closer and reason. The passed instance is changed in
    /// place before it is saved.
    /// </summary>
    public static async Task CloseAsync(
        ITableVisitRepository visits,
        TableVisit visit,
        string reason,
        Guid? actorUserId,
        DateTime nowUtc,
        CancellationToken ct)
    {
        visit.Status = "Closed";
        visit.ClosedAtUtc = nowUtc;
        visit.ClosedBy = actorUserId;
        visit.CloseReason = reason;
        visit.UpdatedBy = actorUserId;
        await visits.UpdateAsync(visit, ct).ConfigureAwait(false);
    }
}
