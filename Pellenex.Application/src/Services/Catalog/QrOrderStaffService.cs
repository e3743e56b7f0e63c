/*
 * Handles guest QR order requests from the staff side: listing them, accepting one into its
 * table's open sale, and rejecting one. Each public command opens a ReadCommitted unit of work and
 * locks the request row. It then checks branch ownership and the idempotency store, and branches
 * on the request status, so a repeated accept or reject returns the earlier outcome instead of an
 * error. Accept re-validates the stored lines against the current catalog and passes them to the
 * sale appender. It writes the status and the sale link in the same unit of work. A request left
 * "Accepted" without a sale id is either linked to an already recorded sale or finished in a
 * second unit of work. QrOrderExpiry turns option minutes and the clock into pending and session
 * cutoffs.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Sales;
using Pellenex.Application.Services.Idempotency;
using Pellenex.Domain.Catalog;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Options;

namespace Pellenex.Application.Services.Catalog;

/// <summary>
/// Personel QR sipariş onayı/reddi. Onay = doğrudan adisyona satır eklenmesi;
/// lines_json okuyucusu <see cref="QrStoredLine"/>; ekleme ve istek güncellemesi
/// aynı unit-of-work'te.
/// </summary>
public sealed class QrOrderStaffService
{
    /// <summary>
    /// Operation names key the idempotency store together with the caller's command id, so accept
    /// and reject keys never collide even with the same id.
    /// </summary>
    public const string AcceptOperation = "qr_order.accept";
    public const string RejectOperation = "qr_order.reject";
    /// <summary>
    /// Applies to the trimmed reason, not the raw input.
    /// </summary>
    public const int MaxRejectReasonLength = 200;
    public const string CommandKeyReusedMessage =
        "Aynı istek kimliği farklı içerikle kullanıldı";

    private readonly IUnitOfWork _uow;
    private readonly IQrOrderRepository _orders;
    private readonly ITableVisitRepository _visits;
    private readonly IMenuCatalogRepository _catalog;
    private readonly IProductRepository _products;
    private readonly IQrOrderSaleAppender _appender;
    private readonly IPosSession _session;
    private readonly GuestOrderingOptions _options;
    private readonly IClock _clock;
    /// <summary>
    /// When absent, RecordAsync always reports success and the pre-checks are skipped, so repeats
    /// are detected only through the request status.
    /// </summary>
    private readonly IIdempotencyStore? _idempotency;

    public QrOrderStaffService(
        IUnitOfWork uow, IQrOrderRepository orders, ITableVisitRepository visits,
        IMenuCatalogRepository catalog, IProductRepository products,
        IQrOrderSaleAppender appender, IPosSession session,
        Microsoft.Extensions.Options.IOptions<GuestOrderingOptions> options,
        IClock clock, IIdempotencyStore? idempotency = null)
    {
        _uow = uow;
        _orders = orders;
        _visits = visits;
        _catalog = catalog;
        _products = products;
        _appender = appender;
        _session = session;
        _options = options.Value;
        _clock = clock;
        _idempotency = idempotency;
    }

    public async Task<IReadOnlyList<QrOrderRequestView>> ListAsync(
        string? status, CancellationToken ct = default)
    {
        // Blank or "Pending" gives a null filter; anything else goes through Normalize, e.g. "
        // rejected " becomes "Rejected" and "foo" becomes an empty string.
        var filter = string.IsNullOrWhiteSpace(status) || status.Equals("Pending", StringComparison.OrdinalIgnoreCase)
            ? null : Normalize(status);
        // Listing also writes, because expiry runs first, so it needs a unit of work and a commit
        // even when it returns nothing.
        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // Süresi dolan bekleyenler görünür kalmasın — listeleme de süre dolumunu tetikler.
            await QrOrderExpiry.ExpirePendingAsync(_orders, _options, _clock.UtcNow, ct).ConfigureAwait(false);
            // An empty filter means an unknown status: no rows are queried, but the expiry done
            // above is still committed.
            var rows = filter == string.Empty
                ? (IReadOnlyList<QrOrderRequestRow>)Array.Empty<QrOrderRequestRow>()
                : await _orders.ListByBranchAsync(_session.BranchId, filter, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return rows.Select(ToView).ToList();
        }
        catch { await _uow.RollbackAsync().ConfigureAwait(false); throw; }
    }

    public async Task<Result<QrOrderAcceptResult>> AcceptAsync(
        Guid id, Guid? commandRequestId, bool hold, CancellationToken ct = default)
    {
        // Without a command id, neither the idempotency key nor the retry path can tell a repeat
        // from a new command.
        if (commandRequestId is null || commandRequestId == Guid.Empty)
            return Result.Failure<QrOrderAcceptResult>(Error.Validation("İşlem kimliği (requestId) zorunludur."));
        var userId = _session.UserId;
        if (!userId.HasValue)
            return Result.Failure<QrOrderAcceptResult>(Error.Unauthorized("Aktif kullanıcı bulunamadı."));
        // The hash covers the id and the hold flag, so reusing a command id with a different hold
        // value is reported as a reused key.
        var payloadHash = IdempotencyHasher.Compute(new { id, hold });

        // At most two attempts. Each attempt runs in its own unit of work, because AcceptOnceAsync
        // rolls back before rethrowing. A second failure of either kind is not retried.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return await AcceptOnceAsync(id, commandRequestId.Value, hold, payloadHash, ct).ConfigureAwait(false);
            }
            catch (OpenTableConflictException) when (attempt == 1)
            {
                // Masa aynı anda açıldı — yeni bir unit-of-work ile bir kez yeniden denenir.
                continue;
            }
            catch (OpenTableConflictException ex)
            {
                // Second concurrent table opening in a row: returned as a conflict instead of an
                // exception.
                return Result.Failure<QrOrderAcceptResult>(Error.Conflict(ex.Message));
            }
            catch (System.Data.Common.DbException ex)
                when (attempt == 1 && ex.SqlState == "23505" && IdempotencyConstraint.IsViolation(ex))
            {
                // 23505 is the PostgreSQL unique-violation state. If a parallel command recorded
                // the same key, the retry sees the committed request status or the stored hash and
                // answers from those.
                continue;
            }
        }
    }

    private async Task<Result<QrOrderAcceptResult>> AcceptOnceAsync(
        Guid id, Guid commandId, bool hold, string payloadHash, CancellationToken ct)
    {
        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // The row lock serializes concurrent accept and reject commands on one request until
            // this unit of work commits or rolls back.
            var request = await _orders.LockRequestAsync(id, ct).ConfigureAwait(false);
            // A request from another branch is reported exactly like a missing one.
            if (request is null || request.BranchId != _session.BranchId)
                return await Rollback<QrOrderAcceptResult>(new Error("not_found", "QR sipariş isteği bulunamadı.")).ConfigureAwait(false);
            if (_idempotency is not null)
            {
                // Early check before any write, so a reused key with a different payload fails
                // without side effects.
                var existing = await _idempotency.TryGetAsync(AcceptOperation, commandId, ct).ConfigureAwait(false);
                if (existing is not null && existing.PayloadHash != payloadHash)
                    return await Rollback<QrOrderAcceptResult>(Error.Conflict(CommandKeyReusedMessage)).ConfigureAwait(false);
            }
            // Durum-güdümlü tekrar: zaten onaylanıp fişe bağlanmış istek aynı sonucu döner.
            switch (request.Status)
            {
                // Already completed: the key is recorded if new, and the stored sale id and hold
                // are returned. The ticket count is 0 because no new kitchen tickets were
                // produced.
                case "Accepted" when request.SaleId is { } doneSaleId:
                    if (!await RecordAsync(AcceptOperation, commandId, payloadHash, request.Id, ct).ConfigureAwait(false))
                        return await Rollback<QrOrderAcceptResult>(Error.Conflict(CommandKeyReusedMessage)).ConfigureAwait(false);
                    await _uow.CommitAsync(ct).ConfigureAwait(false);
                    return Result.Success(new QrOrderAcceptResult(ToView(request), doneSaleId, request.AcceptHold, 0));
                case "Rejected":
                    return await Rollback<QrOrderAcceptResult>(Error.Conflict("Reddedilmiş istek onaylanamaz.")).ConfigureAwait(false);
                case "Expired":
                    return await Rollback<QrOrderAcceptResult>(Error.Conflict("İsteğin süresi doldu; onaylanamaz.")).ConfigureAwait(false);
            }
            var now = _clock.UtcNow;
            // Yarım onay kurtarması: istek "Accepted" ama SaleId boşsa fişin
            // yazılıp yazılmadığına bak; yazıldıysa isteğe bağla.
            var legacyHalfAccepted = request.Status == "Accepted";
            // Only undecided requests are checked for expiry; a half-accepted one already carries
            // a decision.
            if (!legacyHalfAccepted)
            {
                // Süresi dolan istek onaylanamaz.
                if (QrOrderExpiry.IsPendingExpired(
                        _options, request.CreatedAtUtc, now))
                {
                    // The expiry is committed even though the call fails, and the command key is
                    // not recorded, so a retry with the same key hits the "Expired" case.
                    request.Status = "Expired";
                    request.DecidedAtUtc = now;
                    request.UpdatedBy = _session.UserId;
                    await _orders.UpdateRequestAsync(request, ct).ConfigureAwait(false);
                    await _uow.CommitAsync(ct).ConfigureAwait(false);
                    return Result.Failure<QrOrderAcceptResult>(
                        Error.Conflict("İsteğin süresi doldu; onaylanamaz."));
                }
            }
            else
            {
                // Recovery looks up the sale with the hold value stored at the first accept, not
                // the caller's current flag.
                var recorded = await _appender.TryGetRecordedAsync(request.Id, request.AcceptHold, ct).ConfigureAwait(false);
                if (recorded is not null)
                {
                    request.SaleId = recorded.SaleId;
                    request.UpdatedBy = _session.UserId;
                    await _orders.UpdateRequestAsync(request, ct).ConfigureAwait(false);
                    if (!await RecordAsync(AcceptOperation, commandId, payloadHash, request.Id, ct).ConfigureAwait(false))
                        return await Rollback<QrOrderAcceptResult>(Error.Conflict(CommandKeyReusedMessage)).ConfigureAwait(false);
                    await _uow.CommitAsync(ct).ConfigureAwait(false);
                    return Result.Success(new QrOrderAcceptResult(
                        ToView(request), recorded.SaleId, recorded.Held, recorded.KitchenTickets?.Count ?? 0));
                }
            }
            // The visit must exist, be open, and still be the table's active membership. For
            // example, if the table was closed and reopened under a new visit, the request is
            // stale.
            var visit = await _visits.GetByIdAsync(request.VisitId, ct).ConfigureAwait(false);
            var active = await _visits.FindActiveMembershipAsync(request.TableId, ct).ConfigureAwait(false);
            if (visit is null || !visit.IsOpen || active?.VisitId != request.VisitId)
                return await StaleVisitAsync(request, legacyHalfAccepted, ct).ConfigureAwait(false);
            // The key is recorded inside this unit of work, so any later rollback discards it
            // together with the appended lines.
            if (!await RecordAsync(AcceptOperation, commandId, payloadHash, request.Id, ct).ConfigureAwait(false))
                return await Rollback<QrOrderAcceptResult>(Error.Conflict(CommandKeyReusedMessage)).ConfigureAwait(false);
            // Stored lines are checked again against the branch catalog at this moment; prices may
            // differ from what the guest saw.
            var lines = await BuildCartLinesAsync(request, now, ct).ConfigureAwait(false);
            if (lines.IsFailure)
                return await FailPendingAsync<QrOrderAcceptResult>(request, legacyHalfAccepted, lines.Error, ct).ConfigureAwait(false);
            // A half-accepted request keeps its original hold choice so the recovered sale matches
            // the first attempt.
            var appendHold = legacyHalfAccepted ? request.AcceptHold : hold;
            var appended = await _appender.AppendAsync(
                request.TableId, request.VisitId, lines.Value, request.Id, appendHold, ct).ConfigureAwait(false);
            if (appended.IsFailure)
            {
                // The match is on exact message text; if the appender's wording changes, this case
                // falls through to FailPendingAsync instead.
                if (legacyHalfAccepted && appended.Error.Message == "Masanın ziyareti kapanmış veya masa değişmiş; bu istek onaylanamaz.")
                    return await StaleVisitAsync(request, true, ct).ConfigureAwait(false);
                return await FailPendingAsync<QrOrderAcceptResult>(request, legacyHalfAccepted, appended.Error, ct).ConfigureAwait(false);
            }
            // A half-accepted request already has its decision fields, so only the sale link and
            // updater are written.
            if (!legacyHalfAccepted)
            {
                request.Status = "Accepted";
                request.AcceptHold = hold;
                request.DecidedBy = _session.UserId;
                request.DecidedAtUtc = now;
            }
            request.SaleId = appended.Value.SaleId;
            request.UpdatedBy = _session.UserId;
            await _orders.UpdateRequestAsync(request, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            // SaleId was set just above, so the null-forgiving access cannot fail here.
            return Result.Success(new QrOrderAcceptResult(
                ToView(request), request.SaleId!.Value, appended.Value.Held, appended.Value.KitchenTickets?.Count ?? 0));
        }
        catch { await _uow.RollbackAsync().ConfigureAwait(false); throw; }
    }

    /// <summary>
    /// Undecided request: plain rollback, and the request stays Pending. Half-accepted request: it
    /// is rejected in a separate unit of work so it is never attached to a newer visit.
    /// </summary>
    private async Task<Result<QrOrderAcceptResult>> StaleVisitAsync(
       QrOrderRequest request, bool legacyHalfAccepted, CancellationToken ct)
    {
        if (!legacyHalfAccepted)
            return await Rollback<QrOrderAcceptResult>(Error.Conflict(
                "Masanın ziyareti kapanmış veya masa değişmiş; bu istek onaylanamaz.")).ConfigureAwait(false);
        // The current unit of work must end first because FinishLegacyAsync begins its own.
        await _uow.RollbackAsync().ConfigureAwait(false);
        await FinishLegacyAsync(request.Id, reject: true).ConfigureAwait(false);
        return Result.Failure<QrOrderAcceptResult>(Error.Conflict(
            "Bu onay yarım kalmıştı ve masanın ziyareti değişti; istek reddedildi (yeni ziyarete bağlanmaz)."));
    }

    /// <summary>
    /// Rolls back the whole attempt, including any recorded key. Only a half-accepted request is
    /// then moved back to Pending, so staff can accept it again.
    /// </summary>
    private async Task<Result<T>> FailPendingAsync<T>(
        QrOrderRequest request, bool legacyHalfAccepted, Error error, CancellationToken ct)
    {
        await _uow.RollbackAsync().ConfigureAwait(false);
        if (legacyHalfAccepted) await FinishLegacyAsync(request.Id, reject: false).ConfigureAwait(false);
        return Result.Failure<T>(error);
    }

    /// <summary>
    /// Ekleme reddedildi/doğrulama başarısız: yarım onay satırı Pending'e geri
    /// alınır (tekrar "Onayla" denebilsin). Masa ziyareti değiştiyse istek
    /// reddedilir.
    /// </summary>
    private async Task FinishLegacyAsync(Guid id, bool reject)
    {
        // Uses CancellationToken.None so a cancelled caller cannot leave the cleanup half done.
        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, CancellationToken.None).ConfigureAwait(false);
        try
        {
            var request = await _orders.LockRequestAsync(id, CancellationToken.None).ConfigureAwait(false);
            // Re-checked under a fresh lock, because another command may have linked or decided
            // the request between the two units of work; otherwise it commits without changes.
            if (request?.Status == "Accepted" && !request.SaleId.HasValue)
            {
                if (reject)
                {
                    request.Status = "Rejected";
                    request.RejectReason = "Masanın ziyareti değişti; bu istek adisyona eklenemedi.";
                    request.DecidedBy = _session.UserId;
                    request.DecidedAtUtc = _clock.UtcNow;
                }
                else
                {
                    request.Status = "Pending";
                    // Clearing the hold lets the next accept use the caller's own hold flag rather
                    // than the old one.
                    request.AcceptHold = false;
                    request.DecidedBy = null;
                    request.DecidedAtUtc = null;
                }
                request.UpdatedBy = _session.UserId;
                await _orders.UpdateRequestAsync(request, CancellationToken.None).ConfigureAwait(false);
            }
            await _uow.CommitAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch { await _uow.RollbackAsync().ConfigureAwait(false); throw; }
    }

    public async Task<Result<QrOrderRequestView>> RejectAsync(
        Guid id, Guid? commandRequestId, string? reason, CancellationToken ct = default)
    {
        if (commandRequestId is null || commandRequestId == Guid.Empty)
            return Result.Failure<QrOrderRequestView>(Error.Validation("İşlem kimliği (requestId) zorunludur."));
        // A whitespace-only reason becomes null; a length of 200 passes and 201 fails.
        var normalized = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
        if (normalized?.Length > MaxRejectReasonLength)
            return Result.Failure<QrOrderRequestView>(Error.Validation(
                $"Ret nedeni en fazla {MaxRejectReasonLength} karakter olabilir."));
        // The hash uses the normalized reason, so " late " and "late" count as the same payload.
        var payloadHash = IdempotencyHasher.Compute(new { id, reason = normalized });

        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var request = await _orders.LockRequestAsync(id, ct).ConfigureAwait(false);
            if (request is null || request.BranchId != _session.BranchId)
                return await Rollback<QrOrderRequestView>(new Error("not_found", "QR sipariş isteği bulunamadı.")).ConfigureAwait(false);
            if (_idempotency is not null)
            {
                var existing = await _idempotency.TryGetAsync(RejectOperation, commandRequestId.Value, ct).ConfigureAwait(false);
                if (existing is not null && existing.PayloadHash != payloadHash)
                    return await Rollback<QrOrderRequestView>(Error.Conflict(CommandKeyReusedMessage)).ConfigureAwait(false);
            }
            switch (request.Status)
            {
                // Reason is not required here, so repeating a reject for an already rejected
                // request succeeds even without one.
                case "Rejected":
                    // Tekrarlanan istek hata değil, mevcut sonucu döner.
                    if (!await RecordAsync(RejectOperation, commandRequestId.Value, payloadHash, request.Id, ct).ConfigureAwait(false))
                        return await Rollback<QrOrderRequestView>(Error.Conflict(CommandKeyReusedMessage)).ConfigureAwait(false);
                    break;

                // Accepted lines already live on the sale, so they must be cancelled there
                // instead.
                case "Accepted":
                    return await Rollback<QrOrderRequestView>(Error.Conflict(
                        "Onaylanmış istek reddedilemez; adisyondan iptal edin.")).ConfigureAwait(false);

                case "Expired":
                    return await Rollback<QrOrderRequestView>(Error.Conflict("İsteğin süresi zaten doldu.")).ConfigureAwait(false);
                default:
                    // A reason is required only when this call actually performs the rejection.
                    if (normalized is null)
                        return await Rollback<QrOrderRequestView>(Error.Validation("Ret nedeni zorunludur (misafire gösterilir).")).ConfigureAwait(false);
                    var now = _clock.UtcNow;
                    request.Status = "Rejected";
                    request.RejectReason = normalized;
                    request.DecidedBy = _session.UserId;
                    request.DecidedAtUtc = now;
                    request.UpdatedBy = _session.UserId;
                    await _orders.UpdateRequestAsync(request, ct).ConfigureAwait(false);
                    if (!await RecordAsync(RejectOperation, commandRequestId.Value, payloadHash, request.Id, ct).ConfigureAwait(false))
                        return await Rollback<QrOrderRequestView>(Error.Conflict(CommandKeyReusedMessage)).ConfigureAwait(false);
                    break;
            }
            // Reached by both the repeat and the new-rejection paths; the view reflects the stored
            // reason in either case.
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success(ToView(request));
        }
        catch { await _uow.RollbackAsync().ConfigureAwait(false); throw; }
    }

    /// <summary>
    /// lines_json'dan doğrulanmış satır listesi: ürün şubede satışta olmalı;
    /// ad, fiyat ve vergi güncel katalogdan alınır.
    /// </summary>
    private async Task<Result<List<CartLineDto>>> BuildCartLinesAsync(
        QrOrderRequest request, DateTime now, CancellationToken ct)
    {
        // Stored lines are parsed from the request's JSON; an empty list fails before any catalog
        // lookups.
        var stored = QrStoredLine.Parse(request.LinesJson);
        if (stored.Count == 0)
            return Result.Failure<List<CartLineDto>>(Error.Validation("İstekte satır yok."));

        var lines = new List<CartLineDto>(stored.Count);
        foreach (var line in stored)
        {
            // Sale state is resolved for the session's branch at the same now used for the
            // decision time.
            var state = await _catalog.GetProductSaleStateAsync(
                    line.ProductId, _session.BranchId, now, ct: ct)
                .ConfigureAwait(false);
            var product = await _products.GetByIdAsync(line.ProductId, ct).ConfigureAwait(false);
            // Any single product that is inactive, closed in the branch, missing, or without a tax
            // id fails the whole request; no partial accept is possible.
            if (state is null || !state.IsActive || state.IsClosedInBranch || product is null || state.TaxId is null)
            {
                // Satışta olmayan tek ürün isteğin tamamını durdurur.
                return Result.Failure<List<CartLineDto>>(Error.Conflict(
                    $"{line.ProductName} artık satışta değil; isteği reddedin."));
            }

            // Name, price and tax come from the current catalog state, while quantity, note and
            // options come from the stored line. An empty option list is passed as null.
            lines.Add(new CartLineDto(
                line.ProductId, product.UnitId, state.TaxId.Value, state.ProductName, state.Price,
                (decimal)line.Quantity, 0m, line.Note,
                line.OptionIds is { Count: > 0 } ? line.OptionIds.ToList() : null));
        }
        return Result.Success(lines);
    }

    /// <summary>
    /// Returns true when there is no store, when the key is new (it is then recorded with the
    /// session user), or when the stored hash matches ordinally. It returns false only for a reused
    /// key with a different payload.
    /// </summary>
    private async Task<bool> RecordAsync(string operation, Guid requestId, string payloadHash,
        Guid resultId, CancellationToken ct)
    {
        if (_idempotency is null) return true;
        var existing = await _idempotency.TryGetAsync(operation, requestId, ct).ConfigureAwait(false);
        if (existing is null)
        {
            await _idempotency.RecordAsync(operation, requestId, payloadHash, resultId, ct, _session.UserId)
                .ConfigureAwait(false);
            return true;
        }
        return string.Equals(existing.PayloadHash, payloadHash, System.StringComparison.Ordinal);
    }

    /// <summary>
    /// Shared early exit: ends the unit of work and wraps the error as a failed result.
    /// </summary>
    private async Task<Result<T>> Rollback<T>(Error error)
    {
        await _uow.RollbackAsync().ConfigureAwait(false);
        return Result.Failure<T>(error);
    }

    /// <summary>
    /// Case-insensitive match against the three decided statuses, returning the canonical spelling
    /// or an empty string for anything else.
    /// </summary>
    private static string Normalize(string status) =>
        new[] { "Accepted", "Rejected", "Expired" }
            .FirstOrDefault(s => s.Equals(status.Trim(), StringComparison.OrdinalIgnoreCase))
        ?? string.Empty;

    /// <summary>
    /// Built from the entity, which carries no table code or name, so those two fields are null.
    /// </summary>
    internal static QrOrderRequestView ToView(QrOrderRequest r) => new(
        r.Id, r.TableId, null, null, r.VisitId, r.Status, r.AcceptHold, r.DecidedBy, r.DecidedAtUtc,
        r.RejectReason, r.SaleId, r.CreatedAtUtc,
        QrStoredLine.Parse(r.LinesJson).Select(l => l.ToView()).ToList());

    /// <summary>
    /// Row variant used by listing; it includes the table code and name from the row.
    /// </summary>
    private static QrOrderRequestView ToView(QrOrderRequestRow r) => new(
        r.Id, r.TableId, r.TableCode, r.TableName, r.VisitId, r.Status, r.AcceptHold,
        r.DecidedBy, r.DecidedAtUtc, r.RejectReason, r.SaleId, r.CreatedAtUtc,
        QrStoredLine.Parse(r.LinesJson).Select(l => l.ToView()).ToList());
}

/// <summary>
/// QR sipariş bekleme süresi ve masa oturumu zaman aşımı hesapları; süresi dolan
/// bekleyen istekleri kapatır.
/// </summary>
public static class QrOrderExpiry
{
    /// <summary>
    /// For example, with 15 minutes and now 12:30, the cutoff is 12:15.
    /// </summary>
    public static DateTime PendingCutoff(GuestOrderingOptions options, DateTime nowUtc) =>
        nowUtc.AddMinutes(-options.PendingExpiryMinutes);

    /// <summary>
    /// Inclusive: a request created exactly at the cutoff, e.g. 12:15 in the example above, already
    /// counts as expired.
    /// </summary>
    public static bool IsPendingExpired(GuestOrderingOptions options, DateTime createdAtUtc, DateTime nowUtc) =>
        createdAtUtc <= PendingCutoff(options, nowUtc);

    /// <summary>
    /// Idle cutoff is derived the same way from SessionIdleMinutes.
    /// </summary>
    public static DateTime SessionIdleCutoff(GuestOrderingOptions options, DateTime nowUtc) =>
        nowUtc.AddMinutes(-options.SessionIdleMinutes);

    /// <summary>
    /// Timed out either at the absolute expiry or after idling. For example, with 20 idle minutes,
    /// a session last seen at 12:10 is timed out at 12:30.
    /// </summary>
    public static bool IsSessionTimedOut(GuestOrderingOptions options, QrTableSession session, DateTime nowUtc) =>
        nowUtc >= session.ExpiresAtUtc
        || session.LastSeenAtUtc <= SessionIdleCutoff(options, nowUtc);

    /// <summary>Kesim ve karar zamanı aynı <c>nowUtc</c> değerinden hesaplanır.</summary>
    public static Task<int> ExpirePendingAsync(
        IQrOrderRepository orders, GuestOrderingOptions options, DateTime nowUtc, CancellationToken ct) =>
        orders.ExpirePendingAsync(PendingCutoff(options, nowUtc), nowUtc, ct);
}
