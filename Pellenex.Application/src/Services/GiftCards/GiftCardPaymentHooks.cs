using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Common;
using Pellenex.Domain.GiftCards;
using Pellenex.Domain.Sales;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using PaymentDto = Pellenex.Application.Services.Sales.PaymentDto;

namespace Pellenex.Application.Services.GiftCards;

/// <summary>
/// Gift card semantics wired into the payment engines. Deliberately NOT an IPaymentMethodHandler: the
/// handler interface carries no money-to-balance linkage, and a gift card without one is either a mint
/// or a burn. The sale/refund engines own this specific method.
/// </summary>
public sealed class GiftCardPaymentHooks
{
    private readonly IGiftCardRepository _cards;
    private readonly IClock _clock;
    private readonly IPosSession _session;
    public const string NotFoundMessage = "Hediye kartı bulunamadı.";
    public const string NotActivatedMessage = "Hediye kartı henüz tanımlanmamış.";
    public const string BlockedMessage = "Hediye kartı bloklu.";
    public const string CancelledMessage = "Hediye kartı iptal edilmiş.";
    public const string ExpiredMessage = "Hediye kartının süresi dolmuş.";
    public const string WrongBranchMessage = "Hediye kartı bu şubede geçerli değil.";
    public const string NumberMessage = "Geçerli bir hediye kartı numarası okutulmalı.";

    public GiftCardPaymentHooks(IGiftCardRepository cards, IClock clock, IPosSession session)
    {
        _cards = cards;
        _clock = clock;
        _session = session;
    }

    /// <summary>Number must parse as a gift card shape; whole-sale change is meaningless for it.</summary>
    public static Error? ValidateShape(PaymentDto p)
    {
        // Normalize returns null both for a missing number and for a malformed one.
        if (GiftCardNumbers.Normalize(p.GiftCardNumber) is null)
        {
            return Error.Validation(NumberMessage);
        }

        if (p.ChangeGiven != 0m)
        {
            return Error.Validation("Hediye kartıyla ödemede para üstü verilmez.");
        }

        // A gift-card payment carries only the number and amount; any method, customer or currency
        // field is rejected.
        return p.PaymentMethodId is not null || p.CustomerId is not null || p.ForeignCurrency is not null
            ? Error.Validation("Hediye kartı ödemesi başka alanlarla birlikte gönderilemez.")
            : null;
    }

    /// <summary>
    /// Status / expiry / branch verdict for a card already loaded (and locked) by the caller. Pure so the
    /// preflight and the sale-time spend agree on every rejection the operator sees.
    /// </summary>
    public static Error? CheckSpendable(GiftCard card, DateTime nowUtc, Guid branchId)
    {
        // Status strings match exactly. Any other value falls through to the expiry and branch
        // checks.
        switch (card.Status)
        {
            case "Printed":
                return Error.Validation(NotActivatedMessage);
            case "Blocked":
                return Error.Validation(BlockedMessage);
            case "Cancelled":
                return Error.Validation(CancelledMessage);
        }

        if (card.IsExpired(nowUtc))
        {
            return Error.Validation(ExpiredMessage);
        }

        // A card with no BranchId is accepted at every branch.
        return card.BranchId is { } limitedTo && limitedTo != branchId
            ? Error.Validation(WrongBranchMessage)
            : null;
    }

    /// <summary>
    /// Pre-gate on the handler path: locks every distinct gift card named by the payments, in number order,
    /// and checks that each exists and can be spent at <paramref name="branchId"/>. Catches wrong card /
    /// bad status / wrong branch before fiscal and inventory run. Balance sufficiency is enforced later by
    /// the spend itself.
    /// </summary>
    public async Task<Error?> PreLockAsync(IReadOnlyList<PaymentDto> payments, Guid branchId, CancellationToken ct)
    {
        // Malformed numbers drop out here (the ! only silences nullability) and are rejected later
        // by SpendAsync's shape check. Distinct locks each card once. The ordinal order makes
        // concurrent sales sharing cards take their row locks in the same order.
        var numbers = payments.Where(p => p.Method == PaymentMethod.GiftCard)
            .Select(p => GiftCardNumbers.Normalize(p.GiftCardNumber)!)
            .Where(n => n is not null).Distinct(StringComparer.Ordinal).OrderBy(n => n, StringComparer.Ordinal).ToList();
        foreach (var number in numbers)
        {
            // Lock-only read: final sufficiency is enforced by the same row lock inside the payment
            // transaction.
            var card = await _cards.GetByNumberForUpdateAsync(number, ct).ConfigureAwait(false);
            if (card is null)
            {
                return Error.Validation(NotFoundMessage);
            }

            var denial = CheckSpendable(card, _clock.UtcNow, branchId);
            if (denial is not null)
            {
                return denial;
            }
        }

        // Null means every named card exists and is spendable here; balances are not checked.
        return null;
    }

    /// <summary>
    /// Debits one gift-card payment under the caller's open transaction: locks the card row, enforces
    /// status / expiry / branch / sufficiency, persists the reduced balance, and appends the spend ledger
    /// line keyed by the sale payment id. Runs strictly inside the payment engine's own transaction, so a
    /// later payment's failure rolls every earlier debit back together with the Sale/Payment rows — no
    /// compensation path exists or is needed. Returns the card id for the Payment.GiftCardId link.
    /// </summary>
    public async Task<Result<Guid>> SpendAsync(
        PaymentDto p, Guid saleId, Guid paymentId, Guid cashSessionId, Guid saleBranchId, CancellationToken ct)
    {
        var shape = ValidateShape(p);
        if (shape is not null)
        {
            return Result.Failure<Guid>(shape);
        }

        // Cannot be null: ValidateShape already rejected a number that fails to normalize.
        var number = GiftCardNumbers.Normalize(p.GiftCardNumber)!;
        var card = await _cards.GetByNumberForUpdateAsync(number, ct).ConfigureAwait(false);
        if (card is null)
        {
            return Result.Failure<Guid>(Error.Validation(NotFoundMessage));
        }

        var now = _clock.UtcNow;
        var denial = CheckSpendable(card, now, saleBranchId);
        if (denial is not null)
        {
            return Result.Failure<Guid>(denial);
        }

        // Checked after the card verdict, so a bad card is reported first. A zero or negative
        // amount would otherwise leave the balance unchanged or raise it.
        if (p.Amount <= 0m)
        {
            return Result.Failure<Guid>(Error.Validation("Ödeme tutarı sıfırdan büyük olmalı."));
        }

        // Spending exactly the balance is allowed and leaves it at zero.
        if (p.Amount > card.Balance)
        {
            return Result.Failure<Guid>(Error.Validation($"Hediye kartı bakiyesi yetersiz (bakiye {card.Balance:0.00})."));
        }

        // Example: balance 100, payment 30. The card is saved with 70, and the ledger line records
        // −30 with BalanceAfter 70.
        card.Balance -= p.Amount;
        card.UpdatedBy = _session.UserId;
        await _cards.UpdateCardAsync(card, ct).ConfigureAwait(false);
        await _cards.InsertLedgerAsync(new GiftCardLedgerEntry
        {
            CardId = card.Id,
            EntryType = "Spend",
            Amount = -p.Amount,
            BalanceAfter = card.Balance,
            SaleId = saleId,
            PaymentId = paymentId,
            CashSessionId = cashSessionId,
            BranchId = saleBranchId,
            CreatedBy = _session.UserId,
            UpdatedBy = _session.UserId,
            CreatedAtUtc = now,
        }, ct).ConfigureAwait(false);

        return Result.Success(card.Id);
    }

    /// <summary>
    /// Restores the return's wanted amount across the sale's gift cards in card id order, capped per card
    /// by what that card originally contributed minus prior refund credits (so a repeated return never
    /// exceeds the original spend). Only cards still Active take a credit — a card blocked or cancelled
    /// between sale and return stays untouched; returning merchandise never unblocks a card.
    /// </summary>
    public async Task<decimal> RestoreAsync(
        Sale sale, Guid refundId, decimal wanted, Guid cashSessionId,
        IReadOnlyList<Payment> salePayments, CancellationToken ct)
    {
        // A zero or negative request restores nothing and touches no card.
        if (wanted <= 0m)
        {
            return 0m;
        }

        var giftPayments = salePayments.Where(p => p.Method == PaymentMethod.GiftCard).ToList();
        if (giftPayments.Count == 0)
        {
            return 0m;
        }

        // Refund lines from every earlier return of this sale count against the cap.
        var ledger = await _cards.ListLedgerBySaleAsync(sale.Id, ct).ConfigureAwait(false);
        var refundedByCard = ledger
            .Where(l => l.EntryType == "Refund")
            .GroupBy(l => l.CardId)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Amount));

        // Each gift-card payment must carry the card id that SpendAsync returned; a null link
        // throws here. Ordering by card id fixes both the order credits are applied and the order
        // rows are locked.
        var totals = giftPayments
            .GroupBy(p => p.GiftCardId!.Value)
            .OrderBy(g => g.Key)
            .Select(g => (CardId: g.Key, Contributed: g.Sum(p => p.Amount)))
            .ToList();

        var restored = 0m;
        var now = _clock.UtcNow;
        foreach (var (cardId, contributed) in totals)
        {
            if (restored >= wanted)
            {
                break;
            }

            // Example: a card contributed 80 and earlier returns credited 50, so at most 30 more
            // can go back to it.
            var room = contributed - refundedByCard.GetValueOrDefault(cardId);
            if (room <= 0m)
            {
                continue;
            }

            var card = await _cards.GetByIdForUpdateAsync(cardId, ct).ConfigureAwait(false);
            // A missing or non-Active card keeps its share unrestored, and the returned total then
            // falls short of wanted.
            if (card is null || card.Status != "Active")
            {
                continue;
            }

            // Example: wanted 100, with card A room 60 and card B room 70. A gets 60, B gets 40.
            var amount = Math.Min(room, wanted - restored);
            card.Balance += amount;
            card.UpdatedBy = _session.UserId;
            await _cards.UpdateCardAsync(card, ct).ConfigureAwait(false);
            await _cards.InsertLedgerAsync(new GiftCardLedgerEntry
            {
                CardId = card.Id,
                EntryType = "Refund",
                Amount = amount,
                BalanceAfter = card.Balance,
                SaleId = sale.Id,
                RefundId = refundId,
                CashSessionId = cashSessionId,
                BranchId = sale.BranchId,
                Reason = "İade",
                CreatedBy = _session.UserId,
                UpdatedBy = _session.UserId,
                CreatedAtUtc = now,
            }, ct).ConfigureAwait(false);
            restored += amount;
        }

        // Never more than wanted; it can be less when cards are capped or skipped.
        return restored;
    }
}
