/*
 * Records one or more cash or card tips against a sale inside a single read-committed transaction,
 * guarded by an idempotency record keyed by the caller's request id. ExecuteAsync first validates
 * and normalizes the input without touching the database. Inside the transaction it either replays
 * an earlier result for a known request id, or checks the shift, sale, branch, status and fiscal
 * rules, inserts the tips and records the idempotency entry before committing. A unique-key clash
 * on the idempotency record from a concurrent duplicate is turned into a replay in a fresh
 * transaction. Every path that does not commit rolls the transaction back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Fiscal;
using Pellenex.Application.Services.Cash;
using Pellenex.Application.Services.Idempotency;
using Pellenex.Domain.Common;
using Pellenex.Domain.Sales;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Sales;

/// <summary>Bahşiş girişi.</summary>
public sealed class RecordSaleTipsService
{
    private readonly IUnitOfWork _uow;
    private readonly ISaleRepository _sales;
    private readonly ISaleTipRepository _tips;
    private readonly ICashSessionRepository _sessions;
    private readonly IPosSession _session;
    private readonly IClock _clock;
    private readonly IIdempotencyStore _idempotency;
    private readonly ILogger<RecordSaleTipsService> _logger;
    /// <summary>
    /// Optional and may be null; it is passed as is to the shift lookup and to the fiscal check.
    /// </summary>
    private readonly ITerminalRepository? _terminals;
    private readonly IFiscalCatalogRepository? _fiscalCatalog;

    public RecordSaleTipsService(
        IUnitOfWork uow,
        ISaleRepository sales,
        ISaleTipRepository tips,
        ICashSessionRepository sessions,
        IPosSession session,
        IClock clock,
        IIdempotencyStore idempotency,
        ILogger<RecordSaleTipsService> logger,
        ITerminalRepository? terminals = null,
        IFiscalCatalogRepository? fiscalCatalog = null)
    {
        _uow = uow;
        _sales = sales;
        _tips = tips;
        _sessions = sessions;
        _session = session;
        _clock = clock;
        _idempotency = idempotency;
        _logger = logger;
        _terminals = terminals;
        _fiscalCatalog = fiscalCatalog;
    }

    /// <summary>
    /// Operation name under which this service stores and looks up its idempotency records.
    /// </summary>
    public const string Operation = "sale.tip";
    public const int MaxTipsPerRequest = 10;
    public const string CardTipFiscalMessage = "ÖKC açık kasada kart bahşişi alınmaz: kartı yazar kasa çeker ve yalnız fiş tutarını çeker. Bahşişi nakit alın.";
    /// <summary>
    /// Inclusive upper bound for a single tip amount, so exactly 100000 passes and 100000.01 fails.
    /// </summary>
    public const decimal MaxTipAmount = 100_000m;

    public async Task<Result<RecordTipsResult>> ExecuteAsync(
        Guid saleId, IReadOnlyList<TipInput> items, Guid? requestId, CancellationToken ct = default)
    {
        // A non-empty request id is mandatory because it is the idempotency key, so null or
        // Guid.Empty fails before any database work.
        if (requestId is not { } id || id == Guid.Empty)
            return Fail(Error.Validation("İşlem kimliği gerekli."));
        if (items is null || items.Count == 0)
            return Fail(Error.Validation("Bahşiş yok."));
        if (items.Count > MaxTipsPerRequest)
            return Fail(Error.Validation($"Tek seferde en fazla {MaxTipsPerRequest} bahşiş kaydedilir."));

        // The normalized copies are what get hashed and inserted, so "cash" and " Cash " give the
        // same stored method and the same payload hash.
        var normalized = new List<TipInput>(items.Count);
        foreach (var t in items)
        {
            // Only these spellings are accepted after trimming; "CASH", for example, maps to null
            // and fails the whole request.
            var method = t.Method?.Trim() switch
            {
                "Cash" or "cash" => "Cash",
                "Card" or "card" => "Card",
                _ => (string?)null
            };
            if (method is null)
                return Fail(Error.Validation("Bahşiş yöntemi Nakit ya da Kart olmalı."));
            // Each amount must be positive, have at most two decimals and not exceed MaxTipAmount:
            // 12.50 passes, 0 fails, and 12.505 fails because it differs from its two-place
            // rounding.
            if (t.Amount <= 0m || t.Amount != Math.Round(t.Amount, 2) || t.Amount > MaxTipAmount)
                return Fail(Error.Validation("Bahşiş tutarı sıfırdan büyük, kuruş hassasiyetinde ve makul olmalı."));
            normalized.Add(new TipInput(method, t.Amount));
        }

        if (_session.UserId is not { } userId)
            return Fail(Error.Validation("Aktif kasiyer yok"));
        // The hash covers the sale id and the normalized tips in order, so reusing a request id
        // with different tips is detected as a conflict.
        var hash = IdempotencyHasher.Compute(new { saleId, items = normalized });

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // The replay check comes before the shift and sale checks, so a repeated request
            // returns the stored outcome even if the shift has since closed or the sale's status
            // changed.
            var replay = await _idempotency.TryGetAsync(Operation, id, ct).ConfigureAwait(false);
            if (replay is not null)
            {
                if (replay.PayloadHash != hash)
                    return await RollbackFailAsync(Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"), ct).ConfigureAwait(false);
                // The replay answer lists the sale's current tips, which may include tips added by
                // later requests; nothing is inserted.
                var existing = await _tips.ListBySaleAsync(replay.ResultId, ct).ConfigureAwait(false);
                // The replay path only reads, so it rolls back rather than commits.
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Success(new RecordTipsResult(
                    replay.ResultId,
                    existing.Select(ToDto).ToList()));
            }

            // A current shift is required, and every inserted tip is tied to its Id.
            var shift = await CurrentShift.FindAsync(_sessions, _terminals, _session, true, ct).ConfigureAwait(false);
            if (shift is null)
                return await RollbackFailAsync(Error.ShiftRequired(), ct).ConfigureAwait(false);

            var sale = await _sales.LockForUpdateAsync(saleId, ct).ConfigureAwait(false);
            if (sale is null)
                return await RollbackFailAsync(Error.NotFound($"Sale {saleId}"), ct).ConfigureAwait(false);
            if (SaleBranchGuard.Check(sale, _session.BranchId) is { } branchError)
                return await RollbackFailAsync(branchError, ct).ConfigureAwait(false);
            // Only Open or Paid sales accept tips; any other status is a conflict.
            if (sale.Status is not (SaleStatus.Open or SaleStatus.Paid))
                return await RollbackFailAsync(Error.Conflict("İptal ya da iade edilmiş adisyona bahşiş yazılamaz."), ct).ConfigureAwait(false);

            // ÖKC'de kart bahşişi alınmaz: kartı zaten yazar kasa çekiyor.
            if (normalized.Any(t => t.Method == "Card")
                && await FiscalHelpers.CheckNoAgentModeAsync(_fiscalCatalog, _session, _sessions, _terminals, ct).ConfigureAwait(false) is not null)
                return await RollbackFailAsync(
                    Error.Validation(CardTipFiscalMessage),
                    ct).ConfigureAwait(false);

            // Tips go to the waiter found for the sale when there is one, otherwise to the current
            // user, who is always recorded as the collector.
            var recipient = await _tips.FindWaiterForSaleAsync(sale.Id, ct).ConfigureAwait(false) ?? userId;
            // All tips of this request share one timestamp.
            var now = _clock.UtcNow;
            foreach (var t in normalized)
            {
                await _tips.InsertAsync(new SaleTip
                {
                    Id = Guid.NewGuid(),
                    BranchId = sale.BranchId,
                    SaleId = sale.Id,
                    CashSessionId = shift.Id,
                    Method = t.Method,
                    Amount = t.Amount,
                    RecipientUserId = recipient,
                    CollectedByUserId = userId,
                    ReceivedAtUtc = now,
                    CreatedBy = userId,
                    UpdatedBy = userId,
                }, ct).ConfigureAwait(false);
            }

            // Writing the idempotency entry in the same transaction as the inserts means both
            // persist or neither does; a concurrent duplicate surfaces as the unique violation
            // handled below.
            await _idempotency.RecordAsync(Operation, id, hash, sale.Id, ct, userId).ConfigureAwait(false);
            // The tips are listed inside the transaction before commit, so the result holds every
            // tip of the sale, including those just inserted.
            var all = await _tips.ListBySaleAsync(sale.Id, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            _logger.LogInformation("Bahşiş kaydedildi: Sale {SaleId}, {Count} kayıt, toplam {Total}",
                sale.Id, normalized.Count, normalized.Sum(t => t.Amount));
            return Result.Success(new RecordTipsResult(sale.Id, all.Select(ToDto).ToList()));
        }
        catch (DbException ex) when (ex.SqlState == "23505"
                                     && IdempotencyConstraint.IsViolation(ex))
        {
            // The failed transaction is discarded, and a new one is opened only to read the
            // winning request's record. CancellationToken.None keeps this cleanup from being
            // skipped when the caller has cancelled.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            await _uow.BeginAsync(IsolationLevel.ReadCommitted, CancellationToken.None).ConfigureAwait(false);
            try
            {
                var replay = await _idempotency.TryGetAsync(Operation, id, CancellationToken.None).ConfigureAwait(false);
                // No record after the clash means the replay cannot be confirmed, so an unexpected
                // error is returned.
                if (replay is null) return Fail(Error.Unexpected("İşlem tekrarı doğrulanamadı."));
                if (replay.PayloadHash != hash) return Fail(Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"));
                var existing = await _tips.ListBySaleAsync(replay.ResultId, CancellationToken.None).ConfigureAwait(false);
                return Result.Success(new RecordTipsResult(replay.ResultId, existing.Select(ToDto).ToList()));
            }
            finally
            {
                // This runs after each return above, so the read-only transaction is always rolled
                // back.
                await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // Any other exception is logged, the transaction is rolled back, and a generic error
            // is returned instead of the exception.
            _logger.LogError(ex, "Bahşiş kaydedilirken hata: {SaleId}", saleId);
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Fail(Error.UnexpectedGeneric());
        }
    }

    /// <summary>
    /// SpecifyKind only labels the stored value as UTC without shifting it, so it is serialized as
    /// UTC.
    /// </summary>
    private static SaleTipDto ToDto(SaleTip t) => new(
        t.Id, t.Method, t.Amount, t.RecipientUserId, DateTime.SpecifyKind(t.ReceivedAtUtc, DateTimeKind.Utc));

    private static Result<RecordTipsResult> Fail(Error error) => Result.Failure<RecordTipsResult>(error);

    /// <summary>
    /// Shared exit for failures found inside the transaction: it rolls back first, then returns the
    /// error.
    /// </summary>
    private async Task<Result<RecordTipsResult>> RollbackFailAsync(Error error, CancellationToken ct)
    {
        await _uow.RollbackAsync(ct).ConfigureAwait(false);
        return Fail(error);
    }
}
