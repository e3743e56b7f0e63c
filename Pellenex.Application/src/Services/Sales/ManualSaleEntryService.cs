/*
 * Records a sale that happened in the past and is entered by hand. It first checks the date
 * window, the cart, the active cashier, system products, the receipt number and the note. It then
 * runs the checkout service's plan, catalog check and write steps inside one ReadCommitted unit of
 * work. When both a request id and an idempotency store exist, a hash of the normalized payload is
 * checked before writing and recorded in the same transaction. A repeat with matching content
 * returns the first sale id, and one with different content returns a conflict. Any other
 * exception is logged, rolled back and turned into a generic failure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Services.Idempotency;
using Pellenex.Domain.Sales;
using Pellenex.Shared;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Sales;

/// <summary>
/// Gerçek satış <b>geçmiş</b> bir tarihle elle girilir; sepet motoru
/// (<see cref="CheckoutSaleService"/>) zinciri olduğu gibi kullanılır — KDV snapshot', ödeme
/// kuralları, fiş numarası ve (açıklamalı) kayıt aynı.
/// </summary>
public sealed class ManualSaleEntryService
{
    /// <summary>
    /// Key that separates this operation's idempotency records from those of other operations in
    /// the same store.
    /// </summary>
    private const string Operation = "sale.manual_entry";

    private readonly CheckoutSaleService _checkout;
    private readonly IUnitOfWork _uow;
    private readonly IClock _clock;
    private readonly IPosSession _session;
    private readonly ILogger<ManualSaleEntryService> _logger;
    // İdempotans: aynı zarfın çift gönderimi tek satışa indirgenir (çift stok indirimi yok).
    private readonly IIdempotencyStore? _idempotency;

    public ManualSaleEntryService(
        CheckoutSaleService checkout, IUnitOfWork uow, IClock clock, IPosSession session,
        ILogger<ManualSaleEntryService> logger, IIdempotencyStore? idempotency = null)
    {
        _checkout = checkout; _uow = uow; _clock = clock; _session = session; _logger = logger;
        _idempotency = idempotency;
    }

    public async Task<Result<Guid>> ExecuteAsync(
        DateTime occurredAtUtc,
        IReadOnlyList<CartLineDto> lines,
        IReadOnlyList<PaymentDto> payments,
        decimal cartDiscount,
        string? fiscalReceiptNo,
        string? note,
        Guid? requestId,
        CancellationToken ct = default)
    {
        // A null request id skips idempotency checks entirely; only an explicitly empty Guid is
        // rejected.
        if (requestId == Guid.Empty)
        {
            return Result.Failure<Guid>(Error.Validation("İşlem kimliği boş olamaz."));
        }

        var now = _clock.UtcNow;
        // Accepted window runs from fourteen days back to five minutes ahead of the clock; with
        // now at 12:00, an entry at 12:04 passes and one at 12:06 fails.
        if (occurredAtUtc > now.AddMinutes(5)) // küçük saat farkı toleransı
        {
            return Result.Failure<Guid>(Error.Validation("Satış tarihi gelecekte olamaz."));
        }
        if (occurredAtUtc < now.AddDays(-14)) // faz 1 politikası: 14 gün
        {
            return Result.Failure<Guid>(
                Error.Validation("Manuel satış girişi en fazla 14 gün geriye yapılabilir."));
        }

        if (lines.Count == 0)
        {
            return Result.Failure<Guid>(Error.Validation("Sepet boş"));
        }

        if (_session.UserId is null)
        {
            return Result.Failure<Guid>(Error.Validation("Aktif kasiyer yok"));
        }

        // Lines for system products are refused outright rather than filtered out, so the caller
        // learns that these charges are computed elsewhere.
        if (lines.Any(l => SystemProducts.IsSystem(l.ProductId)))
        {
            return Result.Failure<Guid>(Error.Validation(
                "Servis ücreti ve kuver adisyona elle eklenemez; ayarlara göre otomatik hesaplanır."));
        }

        // A whitespace-only receipt number counts as absent, and the 64-character limit applies to
        // the trimmed value.
        var receiptNo = string.IsNullOrWhiteSpace(fiscalReceiptNo) ? null : fiscalReceiptNo.Trim();
        if (receiptNo?.Length > 64)
        {
            return Result.Failure<Guid>(Error.Validation("Fiş numarası en fazla 64 karakter olabilir."));
        }

        var fullNote = CheckoutSaleService.NormalizeNote(note);
        // At least one of a receipt number or a non-blank note must be present to justify the
        // manual entry.
        if (receiptNo is null && string.IsNullOrWhiteSpace(fullNote))
        {
            return Result.Failure<Guid>(
                Error.Validation("Fiş numarası yoksa açıklama yazın (ör. fiş kayboldu)."));
        }

        // The hash covers the trimmed receipt number and the normalized note, so a resend that
        // differs only in surrounding whitespace still matches; it stays null whenever either the
        // request id or the store is missing.
        var payloadHash = requestId is not null && _idempotency is not null
            ? IdempotencyHasher.Compute(new
            {
                at = occurredAtUtc,
                lines,
                payments,
                cartDiscount,
                fiscalReceiptNo = receiptNo,
                note = fullNote
            })
            : null;

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // Planning happens inside the transaction and before the replay lookup; a planning
            // failure rolls back before anything is written.
            var planned = await _checkout.PlanAsync(lines, payments, cartDiscount, fullNote, ct).ConfigureAwait(false);
            if (planned.IsFailure)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<Guid>(planned.Error);
            }

            var (plan, openShift) = planned.Value;

            // On a replay, nothing has been written yet, so the transaction is rolled back and the
            // stored hash decides between the earlier sale id and a conflict.
            if (requestId is { } requestGuid)
            {
                var replay = _idempotency is not null
                    ? await _idempotency.TryGetAsync(Operation, requestGuid, ct).ConfigureAwait(false)
                    : null;
                if (replay is not null)
                {
                    await _uow.RollbackAsync(ct).ConfigureAwait(false);
                    return replay.PayloadHash == payloadHash
                        ? Result.Success(replay.ResultId)
                        : Result.Failure<Guid>(Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"));
                }
            }

            var catalog = await _checkout.CheckCatalogAsync(plan, null, ct).ConfigureAwait(false);
            if (catalog.IsFailure)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<Guid>(catalog.Error);
            }

            // The hand-entered event time, the manual-entry flag and the trimmed receipt number go
            // through to the checkout write, so the sale is stored with these values.
            var written = await _checkout.WriteAsync(
                plan, openShift, null, true, ct, occurredAtUtc,
                manualEntry: true, manualFiscalReceiptNo: receiptNo).ConfigureAwait(false);
            if (written.IsFailure)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<Guid>(written.Error);
            }

            var sale = written.Value;

            // The idempotency record is written in the same transaction as the sale, so both
            // commit together; payloadHash is non-null here because both conditions that produce
            // it hold.
            if (requestId is { } requestGuid2 && _idempotency is not null)
            {
                await _idempotency.RecordAsync(Operation, requestGuid2, payloadHash!, sale.Id, ct).ConfigureAwait(false);
            }

            await _uow.CommitAsync(ct).ConfigureAwait(false);

            // Logged only after a successful commit, with the actor, event time, sale number,
            // total and receipt number of each manual entry.
            _logger.LogWarning(
                "Manuel satış girişi: Aktör={UserId}, OlayAnıUtc={OccurredAtUtc:o}, Satış={Number}, Tutar={Grand}, FişNo={ReceiptNo}",
                _session.UserId, occurredAtUtc, sale.Number, sale.GrandTotal, receiptNo);

            return Result.Success(sale.Id);
        }
        catch (System.Data.Common.DbException dbEx) when (
            dbEx.SqlState == "23505"
            && requestId is not null
            && _idempotency is not null
            && IdempotencyConstraint.IsViolation(dbEx))
        {
            // A PostgreSQL unique violation on the idempotency constraint means another request
            // with this id already inserted its record; the failed transaction is discarded and a
            // fresh one opened just to read that record, using default tokens so cleanup is not
            // cancelled.
            await _uow.RollbackAsync(default).ConfigureAwait(false);
            await _uow.BeginAsync(IsolationLevel.ReadCommitted, default).ConfigureAwait(false);
            try
            {
                var existing = await _idempotency.TryGetAsync(Operation, requestId.Value, default).ConfigureAwait(false);
                if (existing is not null && existing.PayloadHash == payloadHash)
                {
                    return Result.Success(existing.ResultId);
                }

                if (existing is not null)
                {
                    return Result.Failure<Guid>(Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"));
                }

                // A violation with no readable record leaves the repeat unconfirmed, so neither
                // success nor conflict is reported.
                return Result.Failure<Guid>(Error.Unexpected("İşlem tekrarı doğrulanamadı."));
            }
            finally
            {
                // The read-only transaction is rolled back whichever branch returns.
                await _uow.RollbackAsync(default).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Manuel satış girişi kaydedilirken hata.");
            // CancellationToken.None lets the rollback run even when the caller's token caused the
            // exception.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<Guid>(Error.UnexpectedGeneric());
        }
    }
}
