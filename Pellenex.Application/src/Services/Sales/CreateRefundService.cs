/*
 * Records a refund against a paid sale inside one unit-of-work transaction and returns the new
 * refund id. ExecuteAsync checks the request and cashier state, then checks the idempotency store,
 * the sale and the requested lines, including combo and system-product rules. It prorates each
 * line's amounts and splits the refund into on-account, gift card and cash or card shares. It then
 * writes the refund, its items, stock returns, the customer balance change and the cash outflow,
 * updates the sale status, calls the loyalty hook and records the idempotency entry before
 * committing. Each validation exit rolls back through FailAsync, and a unique-key clash on the
 * idempotency record is resolved by ResolveRaceAsync.
 */
using System.Data.Common;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Cash;
using Pellenex.Application.Services.Loyalty;
using Pellenex.Application.Services.Idempotency;
using Pellenex.Domain.Catalog;
using Pellenex.Domain.Cash;
using Pellenex.Domain.Common;
using Pellenex.Domain.Parties;
using Pellenex.Domain.Sales;
using Pellenex.Shared;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;
using Pellenex.Application.Services.GiftCards;

namespace Pellenex.Application.Services.Sales;

public sealed class CreateRefundService
{
    private readonly IUnitOfWork _uow;
    private readonly ISaleRepository _sales;
    private readonly ISaleItemRepository _saleItems;
    private readonly IRefundRepository _refunds;
    private readonly IRefundItemRepository _refundItems;
    private readonly IPaymentRepository _payments;
    private readonly ICashSessionRepository _cashSessions;
    private readonly ITerminalRepository _terminals;
    private readonly ICashMovementRepository _cashMovements;
    private readonly IStockMovementRepository _stockMovements;
    private readonly IStockLevelRepository _stockLevels;
    private readonly ICustomerRepository _customers;
    private readonly ICustomerPaymentRepository _customerPayments;
    private readonly IPosSession _currentUser;
    private readonly ISaleNumberGenerator _numbers;
    private readonly IClock _clock;
    private readonly ILogger<CreateRefundService> _logger;
    /// <summary>
    /// The last four fields are optional, and null turns off their feature: no replay or recording,
    /// no gift card restore, and no gift card ledger share in the card cap.
    /// </summary>
    private readonly IIdempotencyStore? _idempotency;
    private readonly LoyaltyLedgerHooks? _loyalty;
    private readonly GiftCardPaymentHooks? _giftCards;
    private readonly IGiftCardRepository? _giftCardLedger;

    public CreateRefundService(
        IUnitOfWork uow,
        ISaleRepository sales,
        ISaleItemRepository saleItems,
        IRefundRepository refunds,
        IRefundItemRepository refundItems,
        IPaymentRepository payments,
        ICashSessionRepository cashSessions,
        ICashMovementRepository cashMovements,
        IStockMovementRepository stockMovements,
        IStockLevelRepository stockLevels,
        ICustomerRepository customers,
        ICustomerPaymentRepository customerPayments,
        IPosSession currentUser,
        ISaleNumberGenerator numbers,
        IClock clock,
        ILogger<CreateRefundService> logger,
        IIdempotencyStore? idempotency = null,
        LoyaltyLedgerHooks? loyalty = null,
        ITerminalRepository? terminals = null,
        GiftCardPaymentHooks? giftCards = null,
        IGiftCardRepository? giftCardLedger = null)
    {
        _giftCards = giftCards;
        _giftCardLedger = giftCardLedger;
        _terminals = terminals;
        _uow = uow;
        _sales = sales;
        _saleItems = saleItems;
        _refunds = refunds;
        _refundItems = refundItems;
        _payments = payments;
        _cashSessions = cashSessions;
        _cashMovements = cashMovements;
        _stockMovements = stockMovements;
        _stockLevels = stockLevels;
        _customers = customers;
        _customerPayments = customerPayments;
        _currentUser = currentUser;
        _numbers = numbers;
        _clock = clock;
        _logger = logger;
        _idempotency = idempotency;
        _loyalty = loyalty;
    }

    /// <summary>
    /// requestId is optional; without it, or without an idempotency store, no replay check or
    /// record takes place. refundMethod may be null, "Cash" or "Card", and null is treated as cash
    /// wherever money leaves the till.
    /// </summary>
    public async Task<Result<Guid>> ExecuteAsync(
        Guid originalSaleId, IReadOnlyList<RefundLineDto> lines, string reason,
        CancellationToken ct = default, Guid? requestId = null, string? refundMethod = null)
    {
        // A null requestId is allowed, but an explicit empty Guid is rejected before any
        // transaction opens.
        if (requestId == Guid.Empty)
        {
            return Result.Failure<Guid>(Error.Validation("İşlem kimliği boş olamaz."));
        }

        // The match is case-sensitive, so "cash" or "card" fails here; null skips the check.
        if (refundMethod is not null and (not "Cash" and not "Card"))
        {
            return Result.Failure<Guid>(Error.Validation("İade yöntemi Nakit (Cash) ya da Kart (Card) olmalı."));
        }

        // The hash includes refundMethod only when one is given, so replaying the same id with a
        // different method yields a conflict. It stays null unless both requestId and the store
        // exist, and later code only dereferences it under that same condition.
        var payloadHash = requestId is not null && _idempotency is not null
            ? refundMethod is null
                ? IdempotencyHasher.Compute(new
                {
                    originalSaleId,
                    lines,
                    reason
                })
                : IdempotencyHasher.Compute(new
                {
                    originalSaleId,
                    lines,
                    reason,
                    refundMethod
                })
            : null;
        // From here on, each early return goes through FailAsync or an explicit rollback, so
        // nothing written in this transaction survives a failure.
        await _uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try
        {
            if (_currentUser.UserId is null)
            {
                return await FailAsync<Guid>(Error.Validation("Aktif kasiyer yok"), ct);
            }

            var openShift = await CurrentShift.FindAsync(_cashSessions, _terminals, _currentUser, true, ct).ConfigureAwait(false);
            if (openShift is null)
            {
                return await FailAsync<Guid>(Error.ShiftRequired(), ct);
            }

            // This call runs before the sale, the replay record and the earlier-refund sums are
            // read in this transaction.
            await _saleItems.LockBySaleAsync(originalSaleId, ct).ConfigureAwait(false);
            var sale = await _sales.GetByIdAsync(originalSaleId, ct).ConfigureAwait(false);
            if (requestId is not null && _idempotency is not null)
            {
                // A stored result for this id ends the call early, even before the sale is checked
                // for existence. The same payload returns the earlier refund id, and a different
                // payload is a conflict.
                var replay = await _idempotency.TryGetAsync("sale.refund", requestId.Value, ct).ConfigureAwait(false);
                if (replay is not null)
                {
                    await _uow.RollbackAsync(ct).ConfigureAwait(false);
                    return replay.PayloadHash == payloadHash
                        ? Result.Success(replay.ResultId)
                        : Result.Failure<Guid>(Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"));
                }
            }

            if (sale is null)
            {
                return await FailAsync<Guid>(Error.NotFound("Satış"), ct);
            }

            if (SaleBranchGuard.Check(sale, _currentUser.BranchId) is { } branchError)
            {
                return await FailAsync<Guid>(branchError, ct);
            }

            if (sale.Status == SaleStatus.Refunded)
            {
                return await FailAsync<Guid>(Error.Validation("Bu satış zaten tümüyle iade edilmiş."), ct);
            }

            if (sale.Status != SaleStatus.Paid)
            {
                return await FailAsync<Guid>(Error.Validation("Yalnız ödemesi tamamlanmış satıştan iade yapılabilir"), ct);
            }

            // Null and empty lists are rejected only here, after the shift and replay checks.
            if (lines is null || lines.Count == 0)
            {
                return await FailAsync<Guid>(Error.Validation("İade kalemi seçilmeli"), ct);
            }

            var originalItems = await _saleItems.ListBySaleAsync(originalSaleId, ct).ConfigureAwait(false);
            var itemById = originalItems.ToDictionary(x => x.Id);
            // Lines for the same item are not rejected here; they are summed when grouped below.
            foreach (var line in lines)
            {
                if (!itemById.ContainsKey(line.OriginalSaleItemId))
                {
                    return await FailAsync<Guid>(Error.Validation("İade kalemi satışa ait değil"), ct);
                }

                if (line.Quantity <= 0)
                {
                    return await FailAsync<Guid>(Error.Validation("İade miktarı sıfırdan büyük olmalı"), ct);
                }

                if (!QuantityRules.HasValidScale(line.Quantity))
                {
                    return await FailAsync<Guid>(Error.Validation("İade miktarı en fazla 4 ondalık basamak olabilir"), ct);
                }
            }

            // Two views of earlier refunds per original item: summed quantities for the limits,
            // and summed quantity, tax and line total for the cumulative proration below.
            var refundedByItem = await _refundItems.SumRefundedQuantityBySaleAsync(originalSaleId, ct).ConfigureAwait(false);
            var refundedTotalsByItem = await _refundItems.SumRefundedTotalsBySaleAsync(originalSaleId, ct).ConfigureAwait(false);
            // Duplicate lines merge, for example 1 and 2 of the same item become 3.
            var requestedByItem = lines
                .GroupBy(x => x.OriginalSaleItemId)
                .ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity));

            // A combo component may be requested only if its header is requested too. The key list
            // is copied, as in the next loop, which adds keys to the dictionary.
            foreach (var key in requestedByItem.Keys.Where(k => itemById[k].ComboParentId is not null).ToList())
            {
                if (itemById[key].ComboParentId is not { } parentId || !requestedByItem.ContainsKey(parentId))
                {
                    return await FailAsync<Guid>(
                        Error.Validation("Kombo bileşeni tek başına iade edilemez; kombonun tamamını iade edin."), ct);
                }
            }

            // A combo header must be refunded at its full sold quantity in one go, and never after
            // any earlier refund of it or its components.
            foreach (var headerId in requestedByItem.Keys.Where(k => itemById[k].IsComboHeader).ToList())
            {
                var header = itemById[headerId];
                if (requestedByItem[headerId] != header.Quantity ||
                    refundedByItem.GetValueOrDefault(headerId) > 0)
                {
                    return await FailAsync<Guid>(
                        Error.Validation("Kombo kısmen iade edilemez; tamamı iade edilir."), ct);
                }

                foreach (var child in originalItems.Where(i => i.ComboParentId == headerId))
                {
                    if (refundedByItem.GetValueOrDefault(child.Id) > 0)
                    {
                        return await FailAsync<Guid>(
                            Error.Validation("Kombo kısmen iade edilemez; tamamı iade edilir."), ct);
                    }

                    // Each component is forced to its full sold quantity, replacing any requested
                    // amount; a component sold as 2 but requested as 1 becomes 2.
                    requestedByItem[child.Id] = child.Quantity;
                }
            }

            foreach (var pair in requestedByItem)
            {
                // The 0.00001 tolerance absorbs decimal drift. With 3 sold and 2 refunded, a
                // request of 1 passes and 1.1 fails.
                if (refundedByItem.GetValueOrDefault(pair.Key) + pair.Value > itemById[pair.Key].Quantity + 0.00001m)
                {
                    return await FailAsync<Guid>(Error.Validation("İade miktarı satılan miktarı aşamaz"), ct);
                }
            }

            // When this refund completes every non-system line, the remaining quantity of each
            // system-product line is added automatically. A sale with only system lines gets
            // nothing added here.
            var businessLines = originalItems.Where(item => !SystemProducts.IsSystem(item.ProductId)).ToList();
            if (businessLines.Count > 0 && businessLines.All(item =>
                refundedByItem.GetValueOrDefault(item.Id) + requestedByItem.GetValueOrDefault(item.Id) >=
                item.Quantity - 0.00001m))
            {
                foreach (var manual in originalItems.Where(item => SystemProducts.IsSystem(item.ProductId)))
                {
                    var remaining = manual.Quantity - refundedByItem.GetValueOrDefault(manual.Id) - requestedByItem.GetValueOrDefault(manual.Id);
                    if (remaining > 0.00001m)
                    {
                        requestedByItem[manual.Id] = requestedByItem.GetValueOrDefault(manual.Id) + remaining;
                    }
                }
            }

            // Amounts are prorated on the cumulative quantity and the earlier refunded totals are
            // subtracted, so rounding never drifts. For a line total of 10.00 over 3 units,
            // refunding one unit at a time gives 3.33, then 6.67 minus 3.33 = 3.34, then 10.00
            // minus 6.67 = 3.33, which sums to exactly 10.00. A zero sold quantity yields zero
            // amounts.
            var refundItems = requestedByItem.Select((pair, index) =>
            {
                var item = itemById[pair.Key];
                var refundedTotals = refundedTotalsByItem.GetValueOrDefault(pair.Key) ?? new RefundItemTotals(0, 0, 0);
                var cumulativeQty = refundedTotals.Quantity + pair.Value;
                var cumulativeLineTotal = item.Quantity == decimal.Zero ? 0m : Round(item.LineTotal * cumulativeQty / item.Quantity);
                var cumulativeTax = item.Quantity == decimal.Zero ? 0m : Round(item.TaxAmount * cumulativeQty / item.Quantity);
                return new RefundItem
                {
                    OriginalSaleItemId = item.Id,
                    ProductId = item.ProductId,
                    ProductNameSnapshot = item.ProductNameSnapshot,
                    UnitId = item.UnitId,
                    TaxId = item.TaxId,
                    Quantity = pair.Value,
                    UnitPrice = item.UnitPrice,
                    TaxRate = item.TaxRate,
                    TaxAmount = cumulativeTax - refundedTotals.TaxAmount,
                    LineTotal = cumulativeLineTotal - refundedTotals.LineTotal,
                    LineNumber = index + 1
                };
            }).ToList();

            // Item1 is the net amount (line total minus tax), Item2 the tax and Item3 the gross,
            // which drives every tender split below.
            var totals = (
                refundItems.Sum(i => i.LineTotal - i.TaxAmount),
                refundItems.Sum(i => i.TaxAmount),
                refundItems.Sum(i => i.LineTotal));

            // All refunds are listed and then filtered in memory to get the gross already refunded
            // on this sale.
            var previousRefundTotal = (await _refunds.ListAsync(ct).ConfigureAwait(false))
                .Where(r => r.OriginalSaleId == sale.Id)
                .Sum(r => r.GrandTotal);
            var originalPayments = await _payments.ListBySaleAsync(sale.Id, ct).ConfigureAwait(false);
            // Cumulative refunds fill the on-account share first, then the gift card share, and
            // the rest goes to cash or card. With 40 on account, 30 on gift card, 30 already
            // refunded and 50 now: the on-account share is min(80,40) − min(30,40) = 10. The gift
            // card share is min(40,30) − min(0,30) = 30, and 10 is left for cash.
            var accountCapacity = originalPayments
                .Where(p => p.Method == PaymentMethod.OnAccount)
                .Sum(p => p.Amount);
            var accountRefund = Math.Min(previousRefundTotal + totals.Item3, accountCapacity) -
                Math.Min(previousRefundTotal, accountCapacity);
            var refundTender = originalPayments
                .Where(p => p.Method == PaymentMethod.GiftCard)
                .Sum(p => p.Amount);
            var cumulativeRefund = Math.Min(Math.Max(0m, previousRefundTotal + totals.Item3 - accountCapacity), refundTender);
            var previousInTenderRange = Math.Min(Math.Max(0m, previousRefundTotal - accountCapacity), refundTender);
            // Without gift card hooks the share is zero, and that amount stays in
            // remainingForCash.
            var giftCardRefund = refundTender > 0 && _giftCards is not null
                ? cumulativeRefund - previousInTenderRange
                : 0m;
            var remainingForCash = totals.Item3 - accountRefund;
            var refundId = Guid.NewGuid();
            // The amount RestoreAsync returns, not the computed share, is taken off the cash
            // remainder.
            var restoredGiftCard = giftCardRefund > 0
                ? await _giftCards!.RestoreAsync(sale, refundId, giftCardRefund,
                    openShift.Id, originalPayments, ct).ConfigureAwait(false)
                : 0m;
            remainingForCash -= restoredGiftCard;
            // For example, with 100 paid by card and an earlier card refund of 70 gross, of which
            // 20 went on account, 50 has gone back to the card, so at most 50 may go to the card
            // now.
            if (remainingForCash > 0 && refundMethod == "Card")
            {
                var cardPaid = originalPayments
                    .Where(p => p.Method == PaymentMethod.Card)
                    .Sum(p => p.Amount);
                var cardRefunds = (await _refunds.ListAsync(ct).ConfigureAwait(false))
                    .Where(r => r.OriginalSaleId == sale.Id && r.RefundMethod == "Card")
                    .ToList();
                var cardRefundIds = cardRefunds.Select(r => r.Id).ToHashSet();
                // Customer payments are listed in full and filtered in memory to those created by
                // earlier card-method refunds.
                var alreadyReturned = cardRefundIds.Count == 0
                    ? 0m
                    : (await _customerPayments.ListAsync(ct).ConfigureAwait(false))
                        .Where(p => p.Source == CustomerPaymentSource.Refund && p.RefRefundId is { } id && cardRefundIds.Contains(id))
                        .Sum(p => p.Amount) +
                      (_giftCardLedger is null ? 0m : (await _giftCardLedger.ListLedgerBySaleAsync(sale.Id, ct).ConfigureAwait(false))
                        .Where(l => l.EntryType == "Refund" && l.RefundId is { } id && cardRefundIds.Contains(id))
                        .Sum(l => l.Amount));
                var refundableCard = cardRefunds.Sum(r => r.GrandTotal) - alreadyReturned;

                // Earlier Card-method refunds count at their grand total minus their on-account
                // and gift card shares. A card refund may not exceed what is left of the card-paid amount.
                if (remainingForCash > cardPaid - refundableCard)
                {
                    return await FailAsync<Guid>(
                        Error.Validation("Karta iade, satışın kartla ödenen tutarını aşamaz."), ct);
                }
            }

            var now = _clock.UtcNow;
            // RefundMethod is set only when money remains for cash or card, defaulting to "Cash".
            // A refund fully absorbed by on-account and gift card shares stores null.
            var refund = new Refund
            {
                Id = refundId,
                OriginalSaleId = sale.Id,
                Number = _numbers.NextRefund(),
                IssuedAtUtc = now,
                CashierId = _currentUser.UserId!.Value,
                CashSessionId = openShift.Id,
                Currency = sale.Currency,
                SubTotal = totals.Item1,
                TaxTotal = totals.Item2,
                GrandTotal = totals.Item3,
                Reason = reason,
                RefundMethod = remainingForCash > 0 ? (refundMethod ?? "Cash") : null
            };
            await _refunds.InsertAsync(refund, ct).ConfigureAwait(false);

            // Each item is linked to the refund and saved. Stock-tracked products get a Return
            // movement unless the original item's ConsumptionPolicy is "Recipe" or "None".
            var affectedStock = new List<(Guid BranchId, Guid ProductId, Guid WarehouseId)>();
            foreach (var item in refundItems)
            {
                item.RefundId = refund.Id;
                await _refundItems.InsertAsync(item, ct).ConfigureAwait(false);

                if (StockPolicy.IsStockTracked(item.ProductId))
                {
                    var sourceItem = item.OriginalSaleItemId is { } originalId &&
                                     itemById.TryGetValue(originalId, out var originalSaleItem)
                        ? originalSaleItem.ConsumptionPolicy
                        : null;
                    if (sourceItem is "Recipe" or "None")
                    {
                        continue;
                    }

                    await _stockMovements.InsertAsync(new StockMovement
                    {
                        BranchId = sale.BranchId,
                        ProductId = item.ProductId,
                        WarehouseId = sale.WarehouseId,
                        Type = StockMovementType.Return,
                        Quantity = item.Quantity,
                        RefDocumentType = RefDocumentType.Refund,
                        RefDocumentId = refund.Id,
                        OccurredAtUtc = now,
                        Note = "İade " + refund.Number
                    }, ct).ConfigureAwait(false);
                    affectedStock.Add((sale.BranchId, item.ProductId, sale.WarehouseId));
                }
            }

            // Recompute calls run in a fixed branch, warehouse, product order. A product on
            // several lines is recomputed once per line.
            foreach (var stockKey in affectedStock.OrderBy(x => x.BranchId).ThenBy(x => x.WarehouseId).ThenBy(x => x.ProductId))
            {
                await _stockLevels.RecomputeAsync(stockKey.BranchId, stockKey.ProductId, stockKey.WarehouseId, ct).ConfigureAwait(false);
            }

            // A missing customer fails at this point, after the refund and stock rows were
            // written; FailAsync's rollback discards them.
            if (accountRefund > 0)
            {
                if (sale.CustomerId is null)
                {
                    return await FailAsync<Guid>(Error.Validation("Veresiye iadesi için müşteri bulunamadı"), ct);
                }

                var customer = await _customers.GetForUpdateAsync(sale.CustomerId.Value, ct).ConfigureAwait(false);
                if (customer is null)
                {
                    return await FailAsync<Guid>(Error.NotFound("Müşteri"), ct);
                }

                // A Refund-source payment linked to this refund lowers the customer's balance by
                // the on-account share. These rows are what the card cap counts for later card
                // refunds.
                await _customerPayments.InsertAsync(new CustomerPayment
                {
                    Id = Guid.NewGuid(),
                    CustomerId = customer.Id,
                    Amount = accountRefund,
                    Source = CustomerPaymentSource.Refund,
                    RefRefundId = refund.Id,
                    Note = "İade " + refund.Number,
                    PaidAtUtc = now,
                    CreatedBy = _currentUser.UserId ?? Guid.Empty
                }, ct).ConfigureAwait(false);
                customer.Balance -= accountRefund;
                await _customers.UpdateAsync(customer, ct).ConfigureAwait(false);
            }

            // Karta iadede para kasadan çıkmaz; kasada "Kart" kategorisiyle iz
            // bırakmak bakiyeyi şişirip yanlış fark uyarısı üretirdi.
            if (remainingForCash > 0 && refundMethod != "Card")
            {
                await _cashMovements.InsertAsync(new CashMovement
                {
                    CashSessionId = openShift.Id,
                    BranchId = sale.BranchId,
                    Type = CashMovementType.Out,
                    Amount = remainingForCash,
                    Currency = sale.Currency,
                    OccurredAtUtc = now,
                    Reason = "İade " + refund.Number,
                    Category = "Refund",
                    CreatedBy = _currentUser.UserId
                }, ct).ConfigureAwait(false);
            }

            // The sale becomes Refunded only when every original line, system lines included, is
            // covered within the tolerance. The automatic system-line top-up above lets a full
            // refund reach this state.
            var cumulative = originalItems.ToDictionary(
                item => item.Id,
                item => refundedByItem.GetValueOrDefault(item.Id) +
                    requestedByItem.GetValueOrDefault(item.Id));
            if (originalItems.All(item =>
                cumulative[item.Id] >= item.Quantity - 0.00001m))
            {
                sale.Status = SaleStatus.Refunded;
                await _sales.UpdateAsync(sale, ct).ConfigureAwait(false);
            }

            if (_loyalty is not null)
            {
                // The hook receives this refund's gross, the cumulative gross including it, and
                // whether the sale is now fully refunded.
                await _loyalty.OnRefundAsync(sale, refund.Id, refund.GrandTotal, previousRefundTotal + refund.GrandTotal,
                    sale.Status == SaleStatus.Refunded, ct).ConfigureAwait(false);
            }

            if (requestId is not null && _idempotency is not null)
            {
                // The record is written inside the same transaction, so it commits or rolls back
                // together with the refund.
                await _idempotency.RecordAsync("sale.refund", requestId.Value, payloadHash!, refund.Id, ct).ConfigureAwait(false);
            }

            await _uow.CommitAsync(ct).ConfigureAwait(false);
            _logger.LogInformation("Satış iadesi kaydedildi: {Number}, satış {SaleId}, tutar {Amount}",
                refund.Number, sale.Number, refund.GrandTotal);
            return Result.Success(refund.Id);
        }
        catch (DbException ex) when (ex.SqlState == "23505" &&
                                     requestId is not null &&
                                     _idempotency is not null &&
                                     IdempotencyConstraint.IsViolation(ex))
        {
            // SQLSTATE 23505 is PostgreSQL's unique_violation. Another request with the same id
            // committed its record first, so the stored outcome is read instead of reporting an
            // error.
            return await ResolveRaceAsync(requestId.Value, payloadHash!, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // This also catches cancellations. The rollback uses CancellationToken.None so it
            // still runs when ct is already cancelled.
            _logger.LogError(ex, "Satış iadesi kaydedilirken hata: {SaleId}", originalSaleId);
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<Guid>(Error.UnexpectedGeneric());
        }
    }

    /// <summary>
    /// Rolls back the failed transaction, then opens a fresh one only to read the winning record,
    /// and rolls that back too. No record is an unexpected error, a matching hash returns the
    /// stored id, and a different hash is a conflict. Because this runs inside a catch clause of
    /// ExecuteAsync, an exception rethrown here reaches the caller.
    /// </summary>
    private async Task<Result<Guid>> ResolveRaceAsync(Guid requestId, string payloadHash, CancellationToken ct)
    {
        await _uow.RollbackAsync().ConfigureAwait(false);
        await _uow.BeginAsync().ConfigureAwait(false);
        try
        {
            var replay = await _idempotency!.TryGetAsync("sale.refund", requestId).ConfigureAwait(false);
            await _uow.RollbackAsync().ConfigureAwait(false);
            return replay is null
                ? Result.Failure<Guid>(Error.Unexpected("İşlem tekrarı doğrulanamadı."))
                : replay.PayloadHash == payloadHash
                    ? Result.Success(replay.ResultId)
                    : Result.Failure<Guid>(Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"));
        }
        catch
        {
            await _uow.RollbackAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Each validation exit in ExecuteAsync uses this, rolling back the transaction it began before
    /// wrapping the error.
    /// </summary>
    private async Task<Result<T>> FailAsync<T>(Error error, CancellationToken ct)
    {
        await _uow.RollbackAsync(ct).ConfigureAwait(false);
        return Result.Failure<T>(error);
    }

    /// <summary>
    /// Two decimals with midpoints away from zero: 3.335 becomes 3.34 and −3.335 becomes −3.34.
    /// </summary>
    private static decimal Round(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);
}
