/*
 * Runs table-visit commands for the session's branch: seating, guest count, waiter, manual close,
 * and adding or removing grouped tables. Each command body goes through RunAsync, which checks the
 * common inputs and opens one ReadCommitted transaction. It then runs the body, writes the
 * idempotency record and reads back the visit row before committing. Every body returns only a
 * visit id, which RunAsync turns into a TableVisitRow, or it replays a stored result for a
 * repeated request id. Without an idempotency store any call carrying a request id fails, and
 * without a ServiceChargeSync the service-charge steps are skipped.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Idempotency;
using Pellenex.Application.Services.Sales;
using Pellenex.Domain.Common;
using Pellenex.Domain.Kitchen;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Tables;

/// <summary>
/// Masa ziyaretlerini (oturtma, kişi, garson, kapatma, gruplama) yöneten servis.
///
/// <b>Tek-transaction deseni:</b> her komut kendi transaction'ını açar; iş başarısız olursa
/// geri alınır, başarılıysa idempotency kaydı da aynı transaction'da yazılır.
///
/// <b>İdempotency:</b> istek kimliği verilirse aynı kimlikle gelen tekrar, kaydedilmiş sonucun
/// satırını döndürür; aynı kimlik farklı içerikle kullanılırsa çakışma hatası döner.
/// </summary>
public sealed class TableVisitService(
    IUnitOfWork uow,
    ITableVisitRepository visits,
    ITableRepository tables,
    IUserRepository users,
    ISaleRepository sales,
    IPosSession session,
    IClock clock,
    ILogger<TableVisitService> logger,
    IIdempotencyStore idempotency = null,
    ServiceChargeSync serviceCharges = null)
{
    /// <summary>
    /// Operation names are passed with the request id to every idempotency lookup and record, so
    /// each command's replays are looked up under its own name.
    /// </summary>
    public const string SeatOperation = "visit.seat";
    public const string GuestsOperation = "visit.guests";
    public const string WaiterOperation = "visit.waiter";
    public const string CloseOperation = "visit.close";
    public const string AddTableOperation = "visit.table_add";
    public const string RemoveTableOperation = "visit.table_remove";

    /// <summary>
    /// Every occupancy rejection in AddTableAsync returns this message, including a lost insert
    /// race, so callers see one message whichever check fired.
    /// </summary>
    public const string OccupiedGroupMessage =
        "Dolu masa gruba eklenemez; adisyonları birleştirmek için Birleştir'i kullanın.";

    public const string PrimaryTableRemoveMessage =
        "Grubun birincil masası gruptan çıkarılamaz; adisyon bu masadadır. Masayı değiştirmek için Taşı'yı kullanın.";

    /// <summary>
    /// Returned by CloseAsync only when the visit's linked sale is found and still has status Open.
    /// </summary>
    public const string OpenSaleCloseMessage =
        "Bu ziyarete bağlı ödenmemiş bir adisyon var; ziyaret adisyon ödenince veya iptal edilince kendiliğinden kapanır.";

    /// <summary>
    /// A repeated seat on a table that already has an open visit, or that is a non-primary group
    /// member, returns that visit rather than an error. Of this command's arguments, RunAsync
    /// range-checks only guestCount.
    /// </summary>
    public Task<Result<TableVisitRow>> SeatAsync(
        Guid tableId, int? guestCount, Guid? waiterUserId,
        Guid? requestId = null, Guid? deviceId = null, CancellationToken ct = default)
        => RunAsync(SeatOperation, requestId, new { TableId = tableId, guestCount, WaiterUserId = waiterUserId }, guestCount, async () =>
        {
            var table = await tables.GetByIdAsync(tableId, ct).ConfigureAwait(false);
            if (table is null)
                return Result.Failure<Guid>(new Error("not_found", "Masa bulunamadı."));
            if (!table.IsActive)
                return Result.Failure<Guid>(Error.Conflict("Bu masa pasif; oturtma yapılamaz."));
            // Compared with the session branch; AddTableAsync instead compares a table with the
            // visit's branch.
            if (table.BranchId != session.BranchId)
                return Result.Failure<Guid>(Error.Validation("Masa bu şubeye ait değil."));

            // Masa zaten (birincil olmayan) canlı bir ziyaretin üyesiyse, idempotent
            // olarak aynı ziyaret döndürülür. Birincil masa ise aşağıdaki
            // FindOpenByTableForUpdate yine de mevcut ziyareti bulur.
            var activeMembership = await visits.FindActiveMembershipAsync(tableId, ct).ConfigureAwait(false);
            // A primary membership falls through, and the open-visit lookup below returns that
            // same visit.
            if (activeMembership is not null && !activeMembership.IsPrimary)
                return Result.Success(activeMembership.VisitId);

            // Masa adisyonu ziyaretsiz açılmışsa oturtma o adisyonu sahiplenir: satış
            // `open` iken ve aynı masadaysa yeni ziyaret o satışa bağlanır.
            Guid? openSaleId = null;
            Domain.Sales.Sale orphanSale = null;
            var heldSale = await sales.FindOpenByTableAsync(tableId, ct).ConfigureAwait(false);
            if (heldSale is not null)
            {
                // The sale was found without LockForUpdateAsync, so it is re-read through it, and
                // its status and table are checked again before it is adopted. If either changed,
                // openSaleId stays null and a plain visit is created.
                var locked = await sales.LockForUpdateAsync(heldSale.Id, ct).ConfigureAwait(false);
                if (locked is not null && locked.Status == SaleStatus.Open && locked.TableId == tableId)
                {
                    openSaleId = locked.Id;
                    orphanSale = locked;
                }
                // else: yarış penceresi — bulunduktan SONRA ödendi/iptal edildi; normal
                // taze-ziyaret yoluna düşer.
            }

            // Runs after the sale lookup, so an existing open visit wins: the adopted sale is
            // ignored and no service charge is set up for it.
            var existing = await visits.FindOpenByTableForUpdateAsync(tableId, ct).ConfigureAwait(false);
            if (existing is not null) return Result.Success(existing.Id);

            // The waiter is validated only when a new visit is about to be inserted; the early
            // returns above skip it.
            var waiterValidation = await ValidateWaiterAsync(waiterUserId, ct).ConfigureAwait(false);
            if (waiterValidation.IsFailure) return Result.Failure<Guid>(waiterValidation.Error);

            var now = clock.UtcNow;
            var visit = TableVisitLifecycle.NewOpenVisit(
                table.BranchId, tableId, openSaleId, guestCount, waiterUserId, session.UserId, now);

            // Eşzamanlı oturtma yarışında ekleme başarısızsa: kazanan ziyareti döndür.
            if (!await visits.TryInsertOpenAsync(visit, ct).ConfigureAwait(false))
            {
                // A null winner means the insert was refused but no open visit is visible, so the
                // caller is told to retry. A found winner makes the losing request succeed with
                // the winner's id.
                var winner = await visits.FindOpenByTableForUpdateAsync(tableId, ct).ConfigureAwait(false);
                return winner is null
                    ? Result.Failure<Guid>(Error.Conflict("Masa ziyareti eşzamanlı değişti; yeniden deneyin."))
                    : Result.Success(winner.Id);
            }

            // An assignment history entry is written only when a waiter is given, with null as the
            // previous waiter.
            if (waiterUserId.HasValue)
                await WriteAssignmentAsync(visit.Id, null, waiterUserId, deviceId, now, ct).ConfigureAwait(false);

            // Sahiplenilen satışta servis bedeli aynı transaction'da kurulur;
            // hata tüm oturtmayı geri alır.
            if (serviceCharges is not null && orphanSale is not null)
            {
                // EnsureAsync returns an error or null. A non-null error aborts, and RunAsync then
                // rolls back the new visit and its assignment entry together.
                var sync = await serviceCharges.EnsureAsync(orphanSale, ct).ConfigureAwait(false);
                if (sync is not null) return Result.Failure<Guid>(sync);
                orphanSale.UpdatedBy = session.UserId;
                await sales.UpdateAsync(orphanSale, ct).ConfigureAwait(false);
            }

            return Result.Success(visit.Id);
        }, ct);

    /// <summary>
    /// A null guestCount clears the count. Passing the current value writes nothing and still
    /// succeeds, and with a request id it is still recorded.
    /// </summary>
    public Task<Result<TableVisitRow>> UpdateGuestCountAsync(
        Guid visitId, int? guestCount, Guid? requestId = null, CancellationToken ct = default)
        => RunAsync(GuestsOperation, requestId, new { VisitId = visitId, guestCount }, guestCount, async () =>
        {
            Domain.Sales.Sale lockedSale = null;
            if (serviceCharges is not null)
            {
                // The visit is read here without LockForUpdateAsync, only to learn its sale, so
                // that the sale is taken before the visit, the same order SeatAsync uses.
                var satisId = (await visits.GetByIdAsync(visitId, ct).ConfigureAwait(false))?.SaleId;
                if (satisId.HasValue)
                    lockedSale = await sales.LockForUpdateAsync(satisId.Value, ct).ConfigureAwait(false);
            }

            var lockedVisit = await LockOpenVisitAsync(visitId, ct).ConfigureAwait(false);
            if (lockedVisit.IsFailure) return Result.Failure<Guid>(lockedVisit.Error);
            var visit = lockedVisit.Value;

            // Only a real change updates the visit, and only then is the service charge
            // recalculated.
            if (visit.GuestCount != guestCount)
            {
                visit.GuestCount = guestCount;
                visit.UpdatedBy = session.UserId;
                await visits.UpdateAsync(visit, ct).ConfigureAwait(false);

                // Under the visit lock this checks again that the sale locked earlier is still the
                // visit's sale. If the link changed in between, the service charge is left
                // untouched.
                if (serviceCharges is not null && lockedSale is not null && visit.SaleId == lockedSale.Id)
                {
                    var sync = await serviceCharges.EnsureAsync(lockedSale, ct).ConfigureAwait(false);
                    if (sync is not null) return Result.Failure<Guid>(sync);
                    lockedSale.UpdatedBy = session.UserId;
                    await sales.UpdateAsync(lockedSale, ct).ConfigureAwait(false);
                }
            }
            return Result.Success(visit.Id);
        }, ct);

    /// <summary>
    /// Sets or replaces the open visit's waiter, writes an assignment history entry with the
    /// previous and new waiter, and logs who made the change.
    /// </summary>
    public Task<Result<TableVisitRow>> AssignWaiterAsync(
        Guid visitId, Guid? waiterUserId,
        Guid? requestId = null, Guid? deviceId = null, CancellationToken ct = default)
        => RunAsync(WaiterOperation, requestId, new { VisitId = visitId, waiterUserId }, null, async () =>
        {
            var lockedVisit = await LockOpenVisitAsync(visitId, ct).ConfigureAwait(false);
            if (lockedVisit.IsFailure) return Result.Failure<Guid>(lockedVisit.Error);
            var visit = lockedVisit.Value;

            // Giving the same waiter, or null when there is none, returns at once, so no
            // validation, update or history entry happens.
            if (visit.WaiterUserId == waiterUserId)
                return Result.Success(visit.Id);

            var waiterValidation = await ValidateWaiterAsync(waiterUserId, ct).ConfigureAwait(false);
            if (waiterValidation.IsFailure) return Result.Failure<Guid>(waiterValidation.Error);

            var previous = visit.WaiterUserId;
            visit.WaiterUserId = waiterUserId;
            visit.UpdatedBy = session.UserId;
            await visits.UpdateAsync(visit, ct).ConfigureAwait(false);
            await WriteAssignmentAsync(visit.Id, previous, waiterUserId, deviceId, clock.UtcNow, ct).ConfigureAwait(false);
            logger.LogInformation("{UserId} kullanıcısı {VisitId} ziyaretinin garsonunu {Previous} → {Next} yaptı.",
                session.UserId, visit.Id, previous, waiterUserId);
            return Result.Success(visit.Id);
        }, ct);

    /// <summary>
    /// Uses visits.LockForUpdateAsync directly instead of LockOpenVisitAsync, so that an already
    /// closed visit succeeds rather than failing with a conflict.
    /// </summary>
    public Task<Result<TableVisitRow>> CloseAsync(Guid visitId, Guid? requestId = null, CancellationToken ct = default)
        => RunAsync(CloseOperation, requestId, new { VisitId = visitId }, null, async () =>
        {
            var visit = await visits.LockForUpdateAsync(visitId, ct).ConfigureAwait(false);
            if (visit is null) return Result.Failure<Guid>(new Error("not_found", "Masa ziyareti bulunamadı."));
            if (visit.BranchId != session.BranchId)
                return Result.Failure<Guid>(Error.Validation("Ziyaret bu şubeye ait değil."));
            // Closing an already closed visit is a no-op success, which makes repeated close
            // requests harmless even without a request id.
            if (!visit.IsOpen) return Result.Success(visit.Id);

            // Ödenmemiş adisyonu olan ziyaret manuel kapatılamaz; adisyon ödenince veya
            // iptal edilince ziyaret kendiliğinden kapanır.
            if (visit.SaleId is { } openSaleId)
            {
                // A sale that is not found, or whose status is anything other than Open, does not
                // block a manual close.
                var openSale = await sales.GetByIdAsync(openSaleId, ct).ConfigureAwait(false);
                if (openSale is not null && openSale.Status == SaleStatus.Open)
                    return Result.Failure<Guid>(Error.Conflict(OpenSaleCloseMessage));
            }

            await TableVisitLifecycle.CloseAsync(visits, visit, "manual", session.UserId, clock.UtcNow, ct)
                .ConfigureAwait(false);
            return Result.Success(visit.Id);
        }, ct);

    // ---------------------------------------------------------------- Gruplama

    public Task<Result<TableVisitRow>> AddTableAsync(
        Guid visitId, Guid tableId, Guid? requestId = null, CancellationToken ct = default)
        => RunAsync(AddTableOperation, requestId, new { VisitId = visitId, TableId = tableId }, null, async () =>
        {
            // Joins a free table to the open visit's group as a non-primary member; tables already
            // in use are rejected.
            var lockedVisit = await LockOpenVisitAsync(visitId, ct).ConfigureAwait(false);
            if (lockedVisit.IsFailure) return Result.Failure<Guid>(lockedVisit.Error);
            var visit = lockedVisit.Value;

            // Adding the visit's own primary table is a no-op success.
            if (visit.TableId == tableId)
                return Result.Success(visit.Id);

            var table = await tables.GetByIdAsync(tableId, ct).ConfigureAwait(false);
            if (table is null) return Result.Failure<Guid>(new Error("not_found", "Masa bulunamadı."));
            if (!table.IsActive) return Result.Failure<Guid>(Error.Conflict("Bu masa pasif; gruba eklenemez."));
            // Compared with the visit's branch, which LockOpenVisitAsync has already matched to
            // the session branch.
            if (table.BranchId != visit.BranchId)
                return Result.Failure<Guid>(Error.Conflict("Masa bu ziyaretin şubesine ait değil; şube dışı masa gruplanamaz."));

            // Masa zaten bir ziyaretin üyesiyse, açık bir adisyonu ya da açık bir ziyareti
            // varsa gruba eklenemez (dolu masa: adisyonları birleştir).
            var occupant = await visits.FindActiveMembershipAsync(tableId, ct).ConfigureAwait(false);
            if (occupant is not null)
                return occupant.VisitId == visit.Id
                    ? Result.Success(visit.Id)
                    : Result.Failure<Guid>(Error.Conflict(OccupiedGroupMessage));
            // A table with an open sale or its own open visit counts as occupied even without a
            // membership row. The visit lookup runs only if no open sale was found.
            var occupied = await sales.FindOpenByTableAsync(tableId, ct).ConfigureAwait(false) is not null;
            if (!occupied)
                occupied = await visits.FindOpenByTableForUpdateAsync(tableId, ct).ConfigureAwait(false) is not null;
            if (occupied)
                return Result.Failure<Guid>(Error.Conflict(OccupiedGroupMessage));

            var inserted = await visits.TryInsertMembershipAsync(new TableVisitTable
            {
                VisitId = visit.Id, TableId = tableId, IsPrimary = false,
                JoinedAtUtc = clock.UtcNow, JoinedBy = session.UserId
            }, ct).ConfigureAwait(false);

            // Eşzamanlı ekleme yarışında TryInsert false döndürürse aynı doluluk hatası döner.
            if (!inserted) return Result.Failure<Guid>(Error.Conflict(OccupiedGroupMessage));

            // Only UpdatedBy changes on the visit, but saving it records who last changed the
            // group.
            visit.UpdatedBy = session.UserId;
            await visits.UpdateAsync(visit, ct).ConfigureAwait(false);
            logger.LogInformation("{UserId} kullanıcısı {TableId} masasını {VisitId} ziyaretinin grubuna ekledi.",
                session.UserId, tableId, visit.Id);
            return Result.Success(visit.Id);
        }, ct);

    /// <summary>
    /// Takes a non-primary table out of the open visit's group. A table that is not a member gives
    /// not_found.
    /// </summary>
    public Task<Result<TableVisitRow>> RemoveTableAsync(
        Guid visitId, Guid tableId, Guid? requestId = null, CancellationToken ct = default)
        => RunAsync(RemoveTableOperation, requestId, new { VisitId = visitId, TableId = tableId }, null, async () =>
        {
            var lockedVisit = await LockOpenVisitAsync(visitId, ct).ConfigureAwait(false);
            if (lockedVisit.IsFailure) return Result.Failure<Guid>(lockedVisit.Error);
            var visit = lockedVisit.Value;

            // The primary table is checked before any membership work, so it is never passed to
            // LeaveMembershipAsync.
            if (visit.TableId == tableId)
                return Result.Failure<Guid>(Error.Conflict(PrimaryTableRemoveMessage));

            // Masa bu grupta değilse LeaveMembershipAsync false döner.
            var left = await visits.LeaveMembershipAsync(visit.Id, tableId, session.UserId, ct).ConfigureAwait(false);
            if (!left)
                return Result.Failure<Guid>(new Error("not_found", "Masa bu grupta değil."));

            visit.UpdatedBy = session.UserId;
            await visits.UpdateAsync(visit, ct).ConfigureAwait(false);
            logger.LogInformation("{UserId} kullanıcısı {TableId} masasını {VisitId} ziyaretinin grubundan çıkardı.",
                session.UserId, tableId, visit.Id);
            return Result.Success(visit.Id);
        }, ct);

    // ---------------------------------------------------------------------- Helpers

    private async Task<Result<TableVisitRow>> RunAsync(
        string operation, Guid? requestId, object payload, int? guestCount,
        Func<Task<Result<Guid>>> work, CancellationToken ct)
    {
        // These checks run before any transaction opens. Guid.Empty is rejected, but a null
        // request id skips idempotency entirely.
        if (requestId == Guid.Empty)
            return Result.Failure<TableVisitRow>(Error.Validation("İşlem kimliği boş olamaz."));
        if (requestId.HasValue && idempotency is null)
            return Result.Failure<TableVisitRow>(Error.Unexpected("İdempotency deposu hazır değil."));
        // A null guestCount passes; for example 0 or 201 fails, while 1 and 200 pass. Commands
        // that pass null here are never rejected by this check.
        if (guestCount is < 1 or > 200)
            return Result.Failure<TableVisitRow>(Error.Validation("Kişi sayısı 1 ile 200 arasında olmalıdır."));
        if (session.UserId is null)
            return Result.Failure<TableVisitRow>(Error.Validation("Aktif kullanıcı yok."));

        // The hash is built from the command's anonymous payload, and only when a request id
        // exists, so replays can tell a changed payload from a true repeat.
        var payloadHash = requestId.HasValue ? IdempotencyHasher.Compute(payload) : null;
        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);

        try
        {
            if (requestId is Guid opId)
            {
                // Looked up inside the transaction. A hit skips the work entirely and ends by
                // rolling back.
                var replay = await idempotency.TryGetAsync(operation, opId, ct).ConfigureAwait(false);
                if (replay is not null)
                    return await ReplayAndRollbackAsync(replay, payloadHash, ct).ConfigureAwait(false);
            }

            var outcome = await work().ConfigureAwait(false);
            if (outcome.IsFailure)
            {
                // Every failure from a command body rolls back here, which undoes any partial
                // writes it made before returning its error.
                await uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<TableVisitRow>(outcome.Error);
            }
            // Written in the same transaction as the work, so a rollback removes the record
            // together with the changes.
            if (requestId is Guid recordId)
                await idempotency.RecordAsync(operation, recordId, payloadHash, outcome.Value, ct, session.UserId).ConfigureAwait(false);

            // The row is read inside the transaction before commit. If it comes back null, the
            // work is still committed and an Unexpected failure is returned.
            var row = await visits.GetRowAsync(outcome.Value, ct).ConfigureAwait(false);
            await uow.CommitAsync(ct).ConfigureAwait(false);
            return row is null
                ? Result.Failure<TableVisitRow>(Error.Unexpected("Masa ziyareti okunamadı."))
                : Result.Success(row);
        }
        catch (System.Data.Common.DbException ex) when (
            ex.SqlState == "23505" && requestId.HasValue && IdempotencyConstraint.IsViolation(ex))
        {
            // SqlState 23505 is PostgreSQL's unique-violation code; together with
            // IdempotencyConstraint.IsViolation it marks a concurrent request with the same id
            // that recorded first. The failed transaction is dropped and a fresh one reads that
            // record, using CancellationToken.None so cancellation cannot interrupt the rollback
            // and replay.
            await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            await uow.BeginAsync(IsolationLevel.ReadCommitted, CancellationToken.None).ConfigureAwait(false);
            var replay = await idempotency.TryGetAsync(operation, requestId.Value, CancellationToken.None).ConfigureAwait(false);
            if (replay is null)
            {
                await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                return Result.Failure<TableVisitRow>(Error.Unexpected("İşlem tekrarı doğrulanamadı."));
            }
            return await ReplayAndRollbackAsync(replay, payloadHash, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any other exception is logged with the operation name and rolled back, and the
            // caller gets a generic retry message.
            logger.LogError(ex, "Masa ziyareti komutu başarısız: {Operation}", operation);
            await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<TableVisitRow>(Error.Unexpected("Masa ziyareti işlemi tamamlanamadı. Lütfen yeniden deneyin."));
        }
    }

    private async Task<Result<TableVisitRow>> ReplayAndRollbackAsync(
        IdempotencyRecord replay, string payloadHash, CancellationToken ct)
    {
        try
        {
            // The same request id with a different payload hash is a conflict. A request without
            // an id never reaches this point, so payloadHash is never null here.
            if (replay.PayloadHash != payloadHash)
                return Result.Failure<TableVisitRow>(Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"));
            // The stored result id is read back as a row before the finally rollback, so a replay
            // returns current data and changes no state.
            var row = await visits.GetRowAsync(replay.ResultId, ct).ConfigureAwait(false);
            return row is null
                ? Result.Failure<TableVisitRow>(new Error("not_found", "Masa ziyareti bulunamadı."))
                : Result.Success(row);
        }
        finally
        {
            // Runs on every path, including the conflict and not_found returns, so the transaction
            // opened by RunAsync is always ended.
            await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Guard shared by commands that need an open visit. It checks that the visit exists, then the
    /// branch, then that it is open, and returns the first failure.
    /// </summary>
    private async Task<Result<TableVisit>> LockOpenVisitAsync(Guid visitId, CancellationToken ct)
    {
        var visit = await visits.LockForUpdateAsync(visitId, ct).ConfigureAwait(false);
        if (visit is null) return Result.Failure<TableVisit>(new Error("not_found", "Masa ziyareti bulunamadı."));
        if (visit.BranchId != session.BranchId)
            return Result.Failure<TableVisit>(Error.Validation("Ziyaret bu şubeye ait değil."));
        if (!visit.IsOpen) return Result.Failure<TableVisit>(Error.Conflict("Masa ziyareti kapanmış."));
        return Result.Success(visit);
    }

    /// <summary>
    /// Delegates to TableVisitLifecycle so seating and reassignment apply the same waiter checks.
    /// </summary>
    private Task<Result<bool>> ValidateWaiterAsync(Guid? waiterUserId, CancellationToken ct)
        => TableVisitLifecycle.ValidateWaiterAsync(users, waiterUserId, ct);

    /// <summary>
    /// The actor is always the session user; the device id is passed through from the caller and
    /// may be null.
    /// </summary>
    private Task WriteAssignmentAsync(Guid visitId, Guid? previous, Guid? next, Guid? deviceId, DateTime nowUtc, CancellationToken ct)
        => TableVisitLifecycle.WriteWaiterAssignmentAsync(visits, visitId, previous, next, session.UserId, deviceId, nowUtc, ct);
}
