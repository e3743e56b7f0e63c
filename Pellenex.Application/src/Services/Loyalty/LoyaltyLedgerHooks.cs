using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Common;
using Pellenex.Domain.Loyalty;
using Pellenex.Domain.Sales;

namespace Pellenex.Application.Services.Loyalty;

/// <summary>
/// Shared loyalty ledger core: the COMPLETE-sale earn hook, the refund reversal
/// hook, and the redeem-request helpers (ReverseRedeem / Redeem). Transaction-agnostic on purpose —
/// the caller supplies the transaction (the core <see cref="ILoyaltyLedgerRepository"/> writes are
/// transaction-enlisted automatically; the redeem-row insert passes the loyalty transaction
/// explicitly) and this component only writes ledger / discount rows. Call sites: the inline front
/// sale (<see cref="OnSalePaidAsync"/> from <c>SalesService.CreateCompletedAsync</c>;
/// the mobile sale-by-request was removed 2026-11-28), and the try
/// refund / void / full-refund flows + the room-charge redeem-request in <c>SalesService</c>.
/// </summary>
public sealed class LoyaltyLedgerHooks
{
    private readonly ILoyaltyLedgerRepository _ledger;
    private readonly ILoyaltyProgramRepository _programs;
    private readonly ICustomerConsentRepository _consents;
    private readonly IClock _clock;
    private readonly IPosSession? _session;
    // Optional — loyalty earn-base policy (tip-exclusive +
    // cash/credit-card). Optional so existing constructions without a payment repository compile
    // unchanged ("8 loyalty 4 site" plugs the call site without changing this hooks ctor).
    private readonly IPaymentRepository? _payments;

    public LoyaltyLedgerHooks(
        ILoyaltyLedgerRepository ledger,
        ILoyaltyProgramRepository programs,
        ICustomerConsentRepository consents,
        IClock clock,
        IPosSession? session = null,
        IPaymentRepository? payments = null)
    {
        _ledger = ledger;
        _programs = programs;
        _consents = consents;
        _clock = clock;
        _session = session;
        _payments = payments;
    }

    /// <summary>
    /// COMPLETE-sale earn hook: customer-bound sale + program active +
    /// consent(Loyalty, scope NULL) granted + ≥1 Card payment (cash-only sales
    /// therefore print no loyalty line and earn no points) → one positive 'Earn' ledger row, points
    /// = <c>FLOOR(EarnBase(items, payments))</c> — gross line totals minus row-level discounts (the
    /// sale-level cart discount is deliberately excluded), floored at 0 per line; payments supply
    /// the tip exclusion and the card cap. Idempotent: one sale → one earn. Returns the row, or
    /// null when nothing is earned.
    /// </summary>
    public async Task<LoyaltyLedgerEntry?> OnSalePaidAsync(Sale sale, IReadOnlyList<SaleItem>? items, CancellationToken ct = default)
    {
        // These cheap checks come before any repository call.
        if (sale.Status != SaleStatus.Paid || sale.CustomerId is not { } customerId)
        {
            return null; // anonymous sale → no loyalty row
        }

        var program = await _programs.GetActiveAsync(sale.BranchId, ct).ConfigureAwait(false);
        if (program is null || program.EarnPointsPerTry <= 0m)
        {
            return null; // no active program / non-positive rate → nothing to earn
        }

        var consent = await _consents.GetCurrentAsync(customerId, "Loyalty", ct).ConfigureAwait(false);
        if (consent is null || !consent.Granted)
        {
            return null; // "opt-in" gate: no granted Loyalty consent → no points (and no QR at the bill layer)
        }

        // Idempotent earn: at most ONE 'Earn' row per sale.
        var existing = await _ledger.ListBySaleAsync(sale.Id, ct).ConfigureAwait(false);
        // At most one 'Earn' row per sale. A retried completion returns null rather than the
        // existing row.
        if (existing.Any(e => e.EntryType == "Earn"))
        {
            return null;
        }

        // Card-only cap + tip-exclusive. No payments repo →
        // base = gross only (capped at 0 for a net-gross sale).
        var gross = items is not null
            ? LoyaltyMath.EarnBase(items)
            : LoyaltyMath.FloorKurus(Math.Max(0m, sale.GrandTotal));
        // The card-only and tip rules apply only when a payment repository was supplied. Otherwise
        // the gross base is used as is.
        var earnBase = _payments is null
            ? gross
            : LoyaltyEarnPolicy.EarnBase(gross, await _payments.ListBySaleAsync(sale.Id, ct).ConfigureAwait(false));
        // A base too small for one whole point yields 0 and no row.
        var points = LoyaltyMath.EarnPoints(earnBase, program.EarnPointsPerTry);
        if (points <= 0)
        {
            return null;
        }

        var entry = NewEntry(sale, customerId, "Earn", points, earnBase);
        await _ledger.InsertAsync(entry, ct).ConfigureAwait(false);
        return entry;
    }

    /// <summary>
    /// Refund reversal hook: reverses the 'Earn' row PROPORTIONALLY
    /// to the cumulative refunded amount — <c>ReverseTarget = min(earnPoints × cumRef / denom,
    /// earnPoints)</c> where denom = the sale's gross; on a full refund it retracts the whole earn in
    /// one step (the grand-total approximation — documented fallback; the per-branch
    /// <c>loyalty_reverse_use_net</c> NET switch is rejected). Writes a 'ReverseEarn' row
    /// of the DIFFERENCE (target − already-reversed), so a chronological partial-then-full walk nets
    /// exactly to −earnPoints. No earn row (consent denied / program off at sale time) → no-op. Also
    /// RESTORES the points + rebate of a redeem when THIS refund (in the same write) brings the
    /// cumulative refunded amount to the redeem point — the security cashier re-adds the points and
    /// rebate line in the refund transaction (C2, Q13). Idempotent on retry (a resent refund finds the
    /// balances already zeroed/satisfied by its PRIOR write).
    /// </summary>
    public async Task<LoyaltyLedgerEntry?> OnRefundAsync(Sale sale, Guid refundId, decimal refundAmount, decimal cumulativeRefunded, bool fullyRefunded, CancellationToken ct = default)
    {
        var entries = await _ledger.ListBySaleAsync(sale.Id, ct).ConfigureAwait(false);
        // Redeem restores run before the earn lookup so that a sale with a redeem but no 'Earn'
        // row still gets its points back. The two row types never overlap, so the single snapshot
        // stays valid for the earn maths below.
        await RestoreRedeemOnRefundAsync(sale, entries, refundId, cumulativeRefunded, fullyRefunded, ct).ConfigureAwait(false);
        var earn = entries.FirstOrDefault(e => e.EntryType == "Earn");
        if (earn is null)
        {
            return null; // nothing earned → nothing to reverse
        }

        // 'ReverseEarn' points are stored negative, so the negated sum is the positive count
        // already taken back.
        var alreadyReversed = -entries.Where(e => e.EntryType == "ReverseEarn").Sum(e => e.Points);
        // DESIGN: denominator = the sale GROSS, Q13 — NOT PaysheetScope.GatewayMovementPolicy.
        var denominator = sale.GrandTotal > 0m ? sale.GrandTotal : earn.Amount ?? 0m;
        var target = LoyaltyMath.ReverseEarnTarget(earn.Points, denominator, cumulativeRefunded, fullyRefunded);
        // This writes only the gap between the clamped target and what earlier refunds reversed.
        // For example, with 100 earned, a target of 25 and 10 already reversed, this refund writes
        // −15. A retried refund sees a gap of 0.
        var toReverse = Math.Min(target, earn.Points) - alreadyReversed;
        if (toReverse <= 0)
        {
            return null; // cumulative unchanged or already fully reversed (idempotent on retry)
        }

        // The row's amount is this refund's amount, not the earn base. The RefundId also marks the
        // row as refund-driven for the void check.
        var entry = NewEntry(sale, earn.CustomerId, "ReverseEarn", -toReverse, refundAmount);
        entry.RefundId = refundId;
        await _ledger.InsertAsync(entry, ct).ConfigureAwait(false);
        return entry;
    }

    /// <summary>
    /// Pro-rata restore of a 'Redeem' row's points + rebate when a refund (<c>refundId</c>) brings the
    /// sale's CUMULATIVE refunded amount to (or through) the redeem point — target =
    /// <c>redeem.Points × CumulativeRefunded / denom</c> (clamped to the full points); only the
    /// still-missing difference is written as a 'RefundRedeem' row (ΣRestores ≤ |redeem.Points| — an
    /// authored invariant). Idempotent per (Redeem, refund): never restores more than the remaining
    /// gap, so a resent refund (or a refund beyond the redeem point) restores nothing more. Mirrors the
    /// earn reversal — the same cumulative-refunded ratio + gross denominator (DESIGN, Q13), NOT
    /// <c>PaysheetScope.GatewayMovementPolicy</c> (PFM loyalty audit R-3). A <c>RefundRedeem</c> row
    /// carries the refund's id, so per-refund prorata views pick the pairing up automatically;
    /// prior <c>RefundRedeem</c> rows WITHOUT an id (written before the prorata fix) are
    /// grandfathered — counted in the gap but never pair-reversed away.
    /// </summary>
    private async Task RestoreRedeemOnRefundAsync(Sale sale, IReadOnlyList<LoyaltyLedgerEntry> entries, Guid refundId, decimal cumulativeRefunded, bool fullyRefunded, CancellationToken ct)
    {
        var denominator = sale.GrandTotal;
        // The list is a snapshot taken before this refund's writes, so rows inserted in this loop
        // are not re-read.
        foreach (var redeem in entries.Where(e => e.EntryType == "Redeem").ToList())
        {
            // Pair-reversed with an ANNUL (same redeem) → nothing to restore (re-redeem sonrası gap
            // re-appears otherwise).
            if (entries.Any(e => e.EntryType == "ReverseRedeem"
                                 && e.SaleDiscountId == redeem.SaleDiscountId))
            {
                continue;
            }

            var points = -redeem.Points;
            // The rebate is taken as an absolute value, so the stored sign of the redeem amount
            // does not matter.
            var amount = Math.Abs(redeem.Amount ?? 0m);
            var pairRestores = entries.Where(e => e.EntryType == "RefundRedeem"
                                                  && e.SaleDiscountId == redeem.SaleDiscountId).ToList();
            var restoredPoints = pairRestores.Sum(e => e.Points);
            var restoredAmount = pairRestores.Sum(e => e.Amount ?? 0m);

            var target = LoyaltyMath.ProportionalPoints(points, denominator, cumulativeRefunded, fullyRefunded);
            var targetAmount = LoyaltyMath.ProportionalAmount(amount, denominator, cumulativeRefunded, fullyRefunded);
            var pointsToRestore = Math.Min(target, points) - restoredPoints;
            // The amount gap is floored at 0, but a row is written only when the points gap is
            // positive. An amount gap left with no points gap is never written on its own.
            var amountToRestore = Math.Max(0m, Math.Min(targetAmount, amount) - restoredAmount);
            if (pointsToRestore > 0)
            {
                // points + the Redeem-COUPLED rebate (prorata by the same cumulative ratio).
                var entry = NewEntry(sale, redeem.CustomerId, "RefundRedeem", pointsToRestore, amountToRestore);
                entry.SaleDiscountId = redeem.SaleDiscountId;
                entry.RefundId = refundId;
                entry.Reason = "İade";
                await _ledger.InsertAsync(entry, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// FULL-VOID reversal: reverses the whole 'Earn' (pt ← 0) and
    /// restores a 'Redeem' in full — the customer never received anything, so the redeem comes back
    /// regardless of refunds. Idempotent (the reversal rows, once written, stop further matches).
    /// </summary>
    public async Task OnSaleVoidedAsync(Sale sale, CancellationToken ct = default)
    {
        var entries = await _ledger.ListBySaleAsync(sale.Id, ct).ConfigureAwait(false);
        // A void writes its 'ReverseEarn' row with no RefundId, while refund reversals always
        // carry one. So a 'ReverseEarn' without a RefundId can only come from an earlier void, and
        // it alone blocks a second void reversal.
        var nonRefundEntries = entries.Where(e => e.RefundId is null).ToList();
        // FOUNDATION banner (a/b): "the customer never received anything" — reverse the EARN and
        // restore the redeem, BUT an earn already RETRACTED by partial refunds (Σ ReverseEarn) must
        // not be reversed a second time and a redeem already restored via refund (Σ RefundRedeem)
        // must not be added on top (void-after-refund SKD framing, designer 2026-08-31).
        var earn = entries.FirstOrDefault(e => e.EntryType == "Earn");
        if (earn is not null && !nonRefundEntries.Any(e => e.EntryType == "ReverseEarn"))
        {
            // Refund-driven reversals are counted, so a void writes only the remainder. For
            // example, earn 100 with 30 already reversed by refunds writes −70.
            var alreadyReversed = -entries.Where(e => e.EntryType == "ReverseEarn").Sum(e => e.Points);
            var toReverse = earn.Points - alreadyReversed;
            if (toReverse > 0)
            {
                var entry = NewEntry(sale, earn.CustomerId, "ReverseEarn", -toReverse, earn.Amount);
                entry.Reason = "Satış iptali";
                await _ledger.InsertAsync(entry, ct).ConfigureAwait(false);
            }
        }

        foreach (var redeem in entries.Where(e => e.EntryType == "Redeem").ToList())
        {
            // Pair-reversed with an ANNUL (same redeem) → fully retracted; restore nothing.
            if (entries.Any(e => e.EntryType == "ReverseRedeem"
                                 && e.SaleDiscountId == redeem.SaleDiscountId))
            {
                continue;
            }

            var restores = entries.Where(e => e.EntryType == "RefundRedeem"
                                              && e.SaleDiscountId == redeem.SaleDiscountId).ToList();
            var restoredPoints = restores.Sum(e => e.Points);
            // 'Redeem' points are negative and 'RefundRedeem' points positive. For example, a
            // redeem of −200 with 50 restored leaves 150 to give back.
            var toRestore = -redeem.Points - restoredPoints;
            if (toRestore <= 0)
            {
                continue; // already full defter by refunds — full-dönüş zaten iade geçmişinde
            }

            // A redeem with no amount keeps a null amount on its reversal rather than 0. Otherwise
            // the rebate still unreturned is floored at 0.
            decimal? remainingAmount = redeem.Amount is { } redeemAmount
                ? Math.Max(0m, Math.Abs(redeemAmount) - restores.Sum(e => e.Amount ?? 0m))
                : null;
            var entry = NewEntry(sale, redeem.CustomerId, "ReverseRedeem", toRestore, remainingAmount);
            entry.SaleDiscountId = redeem.SaleDiscountId;
            entry.Reason = "Satış iptali";
            await _ledger.InsertAsync(entry, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Voids ONE 'Redeem' (by <paramref name="saleDiscountId"/>) with a point-for-point compensating
    /// 'ReverseRedeem' row (<c>-redeem.Points</c>, same amount) — either so a re-decide never stacks a
    /// second redeem on top of an unvoided one, or out of the <c>FinalizeSale</c> reconciliation when
    /// a non-free 'Redeem' survived the re-decide (the rebate was voided and never converged back to a
    /// free claim). Internal building block of the loyalty redeem machine.
    /// </summary>
    internal async Task ReverseRedeemAsync(Sale sale, Guid saleDiscountId, string reason, CancellationToken ct)
    {
        var entries = await _ledger.ListBySaleAsync(sale.Id, ct).ConfigureAwait(false);
        var redeem = entries.FirstOrDefault(e =>
            e.EntryType == "Redeem" && e.SaleDiscountId == saleDiscountId);
        // Already reversed (idempotent against a retried decide) → nothing to do.
        if (redeem is null || entries.Any(e =>
                e.EntryType == "ReverseRedeem" && e.SaleDiscountId == saleDiscountId))
        {
            return;
        }

        // 'Redeem' points are stored negative, so the compensating row is positive. The amount is
        // copied unchanged.
        var entry = NewEntry(sale, redeem.CustomerId, "ReverseRedeem", -redeem.Points, redeem.Amount);
        entry.SaleDiscountId = saleDiscountId;
        entry.Reason = reason;
        await _ledger.InsertAsync(entry, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes a 'Redeem' row: <paramref name="points"/> NEGATIVE, <paramref name="amount"/>
    /// POSITIVE, coupled to its sale rebate row by <paramref name="saleDiscountId"/>(→the
    /// SaleAmountDiscount id). <paramref name="requestId"/> is the TABLET's UUIDv7 correlation id
    /// and must be PERSISTED on the row so retried
    /// cashier-decide calls converge idempotently. Called within the loyalty redeem order's
    /// own ambient transaction (decide/revoke owns it); the core writes are
    /// transaction-enlisted automatically. Internal in v2.9.3d — the client-backdated endpoint was
    /// removed (sunset loyalty qr r2).
    /// </summary>
    internal async Task<LoyaltyLedgerEntry> RedeemAsync(Sale sale, Guid customerId, int points, decimal amount, Guid saleDiscountId, Guid? requestId, CancellationToken ct)
    {
        // Callers pass a positive count, and it is stored negated.
        var entry = NewEntry(sale, customerId, "Redeem", -points, amount);
        entry.SaleDiscountId = saleDiscountId;
        entry.RequestId = requestId;
        await _ledger.InsertAsync(entry, ct).ConfigureAwait(false);
        return entry;
    }

    /// <summary>
    /// CreatedBy and UpdatedBy stay null when no session was supplied.
    /// </summary>
    private LoyaltyLedgerEntry NewEntry(Sale sale, Guid customerId, string type, int points, decimal? amount) => new()
    {
        Id = Guid.NewGuid(),
        BranchId = sale.BranchId,
        CustomerId = customerId,
        EntryType = type,
        Points = points,
        Amount = amount,
        SaleId = sale.Id,
        CreatedAtUtc = _clock.UtcNow,
        UpdatedAtUtc = _clock.UtcNow,
        CreatedBy = _session?.UserId,
        UpdatedBy = _session?.UserId,
    };
}
