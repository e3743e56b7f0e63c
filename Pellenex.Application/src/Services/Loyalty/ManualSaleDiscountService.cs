/*
 * Applies and removes a manual discount on an open sale, either spread over all discountable items
 * or on a single item. Both public operations run inside LoyaltyService.ExecuteSaleCommandAsync,
 * whose callback returns null on success or an Error to abort. ApplyAsync validates the input,
 * checks the sale and its existing discounts, and derives the discount amount. It then authorizes
 * against a possible percent limit, spreads the amount over items with SaleDiscountApplier, and
 * records a SaleDiscount whose per-item lines RemoveAsync later uses to undo exactly those shares.
 */
using System.Globalization;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Sales;
using Pellenex.Domain.Common;
using Pellenex.Domain.Loyalty;
using Pellenex.Domain.Sales;
using Pellenex.Shared;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Loyalty;

/// <summary>
/// Mode is compared case-sensitively against "Percent" and "Amount". Value is a percentage or a
/// currency amount depending on Mode. A null SaleItemId targets the whole sale.
/// </summary>
public sealed record ManualDiscountInput(
    string Mode, // Percent | Amount
    decimal Value,
    Guid? SaleItemId,
    string? Reason);

public sealed class ManualSaleDiscountService
{
    private const string ApplyOperation = "sale.discount.manual";
    private const string RemoveOperation = "sale.discount.manual.remove";
    public const string ReasonRequiredMessage = "İndirim nedeni zorunludur (en az 3, en fazla 200 karakter).";

    private readonly LoyaltyService _loyalty;
    private readonly ISaleRepository _sales;
    private readonly ISaleItemRepository _items;
    private readonly ISaleDiscountRepository _discounts;
    private readonly IPosSession _session;
    private readonly ILogger<ManualSaleDiscountService> _logger;
    /// <summary>
    /// The optional dependencies may be null; with no current user or no report settings,
    /// AuthorizeAsync skips the percent-limit escalation.
    /// </summary>
    private readonly ICurrentUser? _currentUser;
    private readonly IReportSettingsRepository? _reportSettings;
    private readonly IActionApprovalRepository? _approvals;
    private readonly IUserRepository? _users;
    private readonly IClock? _clock;

    public ManualSaleDiscountService(
        LoyaltyService loyalty,
        ISaleRepository sales,
        ISaleItemRepository items,
        ISaleDiscountRepository discounts,
        IPosSession session,
        ILogger<ManualSaleDiscountService> logger,
        ICurrentUser? currentUser = null,
        IReportSettingsRepository? reportSettings = null,
        IActionApprovalRepository? approvals = null,
        IUserRepository? users = null,
        IClock? clock = null)
    {
        _loyalty = loyalty;
        _sales = sales;
        _items = items;
        _discounts = discounts;
        _session = session;
        _logger = logger;
        _currentUser = currentUser;
        _reportSettings = reportSettings;
        _approvals = approvals;
        _users = users;
        _clock = clock;
    }

    public async Task<Result<SaleLoyaltyView>> ApplyAsync(Guid saleId, ManualDiscountInput input,
        Guid? requestId = null, string? approvalToken = null, CancellationToken ct = default)
    {
        // A null reason becomes empty and fails the length check; "  ab  " trims to two characters
        // and is rejected.
        var reason = input.Reason?.Trim() ?? string.Empty;
        if (reason.Length is < 3 or > 200)
        {
            return Result.Failure<SaleLoyaltyView>(Error.Validation(ReasonRequiredMessage));
        }

        var isPercent = input.Mode == "Percent";
        // The value is rounded to four decimals even in Amount mode, but the rounded form is only
        // used for percentages.
        var pct = decimal.Round(input.Value, 4, MidpointRounding.AwayFromZero);
        if (!isPercent && input.Mode != "Amount")
        {
            return Result.Failure<SaleLoyaltyView>(Error.Validation("İndirim türü Percent veya Amount olmalıdır."));
        }

        if (input.Value <= 0m)
        {
            return Result.Failure<SaleLoyaltyView>(Error.Validation("İndirim değeri sıfırdan büyük olmalıdır."));
        }

        // A positive value such as 0.00004 passes the check above but rounds to 0.0000 here, so it
        // is rejected separately.
        if (isPercent && pct <= 0m)
        {
            // Yuvarlanınca 0'a düşen oranı reddet.
            return Result.Failure<SaleLoyaltyView>(Error.Unprocessable("İndirim oranı çok küçük."));
        }

        // This compares the raw value, not the rounded one, so 100.00004 is rejected.
        if (isPercent && input.Value > 100m)
        {
            return Result.Failure<SaleLoyaltyView>(Error.Validation("İndirim yüzdesi 0 ile 100 arasında olmalıdır."));
        }

        // The anonymous object carries every input, including the approval token, into the command
        // together with the request id.
        return await _loyalty.ExecuteSaleCommandAsync(ApplyOperation, saleId, requestId,
            new { saleId, input.Mode, input.Value, input.SaleItemId, reason, approvalToken },
            async sale =>
            {
                if (sale.Status != SaleStatus.Open)
                {
                    return Error.Conflict("Adisyon açık değil; indirim uygulanamaz.");
                }

                // A non-null result is an Error that is returned unchanged, stopping the command.
                var blocked = await _loyalty.BillGroupsBlockAsync(sale.Id, ct).ConfigureAwait(false);
                if (blocked is not null)
                {
                    return blocked;
                }

                // The item list still contains deleted items; later filters exclude them.
                var all = await _items.ListBySaleAsync(sale.Id, ct).ConfigureAwait(false);
                var existingDiscounts = await _discounts.ListBySaleAsync(sale.Id, ct).ConfigureAwait(false);

                IReadOnlyList<SaleItem> eligible;
                // An item target must be present and not deleted, not complimentary, not a system
                // product, and free of another manual discount. A zero line total is filtered out
                // by Discountable, which then reaches the "no eligible items" error.
                if (input.SaleItemId is Guid itemId)
                {
                    var target = all.FirstOrDefault(i => i.Id == itemId && !i.IsDeleted);
                    if (target is null)
                    {
                        return Error.NotFound("Adisyon kalemi");
                    }

                    if (target.IsComplimentary)
                    {
                        return Error.Conflict("İkram kaleme indirim uygulanamaz.");
                    }

                    if (SystemProducts.IsSystem(target.ProductId))
                    {
                        return Error.Conflict(
                            "Servis ücreti ve kuvere indirim uygulanamaz; kaldırmak için feragat kullanın.");
                    }

                    if (existingDiscounts.Any(d => d.Kind == "Manual" && d.SaleItemId == itemId))
                    {
                        return Error.Conflict("Bu kaleme zaten indirim uygulandı; önce kaldırın.");
                    }

                    eligible = SaleDiscountApplier.Discountable(new[] { target });
                }
                else
                {
                    // Only one sale-level manual discount is allowed; item-level manual discounts
                    // do not block it, and discounts of other kinds are not checked here.
                    if (existingDiscounts.Any(d => d.Kind == "Manual" && d.SaleItemId == null))
                    {
                        return Error.Conflict("Adisyonda zaten indirim var; yenisi için önce kaldırın.");
                    }

                    eligible = SaleDiscountApplier.Discountable(all);
                }

                // Line totals already include earlier discounts, so this is the amount still
                // discountable.
                var eligibleTotal = eligible.Sum(i => i.LineTotal);
                if (eligible.Count == 0 || eligibleTotal <= 0m)
                {
                    return Error.Unprocessable("İndirim uygulanabilecek kalem yok.");
                }

                // Percent example: eligible total 250.00 at 12.5 gives 31.25. Amount mode only
                // rounds, so 10.005 becomes 10.01.
                var amount = isPercent
                    ? decimal.Round(eligibleTotal * pct / 100m, 2, MidpointRounding.AwayFromZero)
                    : decimal.Round(input.Value, 2, MidpointRounding.AwayFromZero);
                // Tiny values can round to zero here, for example 0.004 in Amount mode or 0.001
                // percent of 100.
                if (amount <= 0m)
                {
                    return Error.Validation("İndirim tutarı sıfırdan büyük olmalıdır.");
                }

                if (amount > eligibleTotal)
                {
                    return Error.Unprocessable(string.Format(CultureInfo.GetCultureInfo("tr-TR"),
                        "İndirim indirilebilir tutarı ({0:N2}) aşamaz.", eligibleTotal));
                }

                // This allows a half-cent tolerance: with a grand total of 100 and 80 paid, 20.00
                // passes and 20.01 is rejected.
                var remaining = sale.GrandTotal - sale.PaidTotal;
                if (amount > remaining + 0.005m)
                {
                    return Error.Unprocessable(string.Format(CultureInfo.GetCultureInfo("tr-TR"),
                        "İndirim kalan tutarı ({0:N2}) aşamaz.", Math.Max(0m, remaining)));
                }

                // Prior manual amounts are added back to the base because line totals are already
                // reduced by them. For example, with lines now at 90 after a prior 10 and a new
                // amount of 9, the base is 100 and the effective percent is 19. An empty base
                // counts as 100 percent.
                var priorManual = existingDiscounts.Where(d => d.Kind == "Manual").Sum(d => d.Amount);
                var manualBase = all.Where(i => !i.IsComplimentary && !i.IsDeleted && !SystemProducts.IsSystem(i.ProductId))
                    .Sum(i => i.LineTotal) + priorManual;
                var effectivePercent = manualBase > 0m ? (priorManual + amount) / manualBase * 100m : 100m;
                var authorized = await AuthorizeAsync("sale.discount", approvalToken, sale, reason,
                    effectivePercent, ct).ConfigureAwait(false);
                if (authorized.IsFailure)
                {
                    return authorized.Error!;
                }

                // Items are repriced before the discount row is inserted; the returned lines
                // record each item's share for later removal.
                var lines = await SaleDiscountApplier.ApplyAsync(sale, all, eligible, amount,
                    _items, _session.UserId, ct).ConfigureAwait(false);

                var discount = _loyalty.NewDiscount(sale, "Manual", amount, lines, requestId);
                discount.Reason = reason;
                // The percent is stored only in Percent mode; ApprovedBy comes from the
                // authorization decision.
                discount.Percent = isPercent ? pct : null;
                discount.SaleItemId = input.SaleItemId;
                discount.ApprovedBy = authorized.Value.ApprovedBy;
                await _discounts.InsertAsync(discount, ct).ConfigureAwait(false);

                // ApplyTotals changed the sale's totals in memory, so the sale must be saved here.
                sale.UpdatedBy = _session.UserId;
                await _sales.UpdateAsync(sale, ct).ConfigureAwait(false);

                _logger.LogInformation(
                    "{UserId} kullanıcısı {SaleId} adisyonuna elle indirim uyguladı: {Amount} TL ({Mode} {Value}), kalem {SaleItemId}, onaylayan {ApprovedBy}, neden: {Reason}",
                    _session.UserId, sale.Id, amount, input.Mode, input.Value, input.SaleItemId, authorized.Value.ApprovedBy, reason);

                // Null tells ExecuteSaleCommandAsync the command succeeded.
                return null;
            }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// With a discount id, any manual discount on the sale can be removed, item-level or
    /// sale-level. Without one, the first sale-level manual discount is removed. Discounts of other
    /// kinds are never found here.
    /// </summary>
    public Task<Result<SaleLoyaltyView>> RemoveAsync(Guid saleId, Guid? discountId,
        Guid? requestId = null, string? approvalToken = null, CancellationToken ct = default)
        => _loyalty.ExecuteSaleCommandAsync(RemoveOperation, saleId, requestId,
            new { saleId, discountId, approvalToken },
            async sale =>
        {
            if (sale.Status != SaleStatus.Open)
            {
                return Error.Conflict("Adisyon açık değil; indirim kaldırılamaz.");
            }

            var blocked = await _loyalty.BillGroupsBlockAsync(sale.Id, ct).ConfigureAwait(false);
            if (blocked is not null)
            {
                return blocked;
            }

            var manuals = (await _discounts.ListBySaleAsync(sale.Id, ct).ConfigureAwait(false))
                .Where(d => d.Kind == "Manual").ToList();
            var target = discountId is Guid id
                ? manuals.FirstOrDefault(d => d.Id == id)
                : manuals.FirstOrDefault(d => d.SaleItemId is null);
            if (target is null)
            {
                return Error.NotFound("İndirim");
            }

            // No percent is passed, so removal is never escalated to the unlimited-discount
            // capability. The stored reason, or a fixed text, is sent instead.
            var authorized = await AuthorizeAsync("sale.discount", approvalToken, sale,
                target.Reason ?? "İndirim kaldırma", null, ct).ConfigureAwait(false);
            if (authorized.IsFailure)
            {
                return authorized.Error!;
            }

            var remainingAll = await _items.ListBySaleAsync(sale.Id, ct).ConfigureAwait(false);
            await SaleDiscountApplier.RemoveAsync(sale, remainingAll, target, _items,
                _session.UserId, ct).ConfigureAwait(false);

            // The discount row is deleted only after its shares have been taken back out of the
            // items.
            await _discounts.DeleteAsync(target.Id, _session.UserId, ct).ConfigureAwait(false);

            sale.UpdatedBy = _session.UserId;
            await _sales.UpdateAsync(sale, ct).ConfigureAwait(false);

            _logger.LogInformation(
                "{UserId} kullanıcısı {SaleId} adisyonundaki {Amount} TL elle indirimi kaldırdı.",
                _session.UserId, sale.Id, target.Amount);

            return null;
        }, ct);

    /// <summary>
    /// The capability becomes "discount.unlimited" only when all of these hold: a percent is given,
    /// settings and role are known, the role lacks that capability, and the branch has a limit. The
    /// percent, rounded to two places, must also exceed the limit by more than half a hundredth.
    /// With a limit of 10, 10.004 passes and 10.01 escalates. SaleAdjustmentGuard then makes the
    /// decision.
    /// </summary>
    private async Task<Result<AdjustmentApprovalDecision>> AuthorizeAsync(
        string capability,
        string? approvalToken,
        Domain.Sales.Sale sale,
        string reason,
        decimal? effectivePercent,
        CancellationToken ct)
    {
        var role = _currentUser?.Role;
        if (effectivePercent is decimal percent && _reportSettings is not null && role is not null
            && !Security.Capabilities.Has(role.Value, "discount.unlimited")
            && await _reportSettings.GetEffectiveAsync(_session.BranchId, ct)
                .ConfigureAwait(false) is { MaxCashierDiscountPercent: decimal limit }
            && decimal.Round(percent, 2) > limit + 0.005m)
        {
            capability = "discount.unlimited";
        }

        // The current time is null when no clock was supplied.
        return await SaleAdjustmentGuard.AuthorizeAsync(capability, approvalToken,
            _session.UserId, role,
            new AdjustmentReasonDecision(null, "ManualDiscount", "İndirim", reason, false),
            sale.Id, _approvals, _users, ct, _clock?.UtcNow).ConfigureAwait(false);
    }
}

/// <summary>Adisyon iskontosunu (elle indirim) kalemlere dağıtır ve geri alır.</summary>
internal static class SaleDiscountApplier
{
    /// <summary>
    /// A zero line total is excluded, so fully discounted or free lines receive no share.
    /// </summary>
    public static IReadOnlyList<SaleItem> Discountable(IReadOnlyList<SaleItem> items) =>
        // Sistem kalemleri (servis ücreti/kuvere) de iskontodan muaf.
        items.Where(i => !i.IsComplimentary && !i.IsDeleted && i.LineTotal > 0m
            && !SystemProducts.IsSystem(i.ProductId)).ToList();

    public static async Task<List<SaleDiscountLine>> ApplyAsync(Domain.Sales.Sale sale,
        IReadOnlyList<SaleItem> all, IReadOnlyList<SaleItem> eligible, decimal amount,
        ISaleItemRepository items, Guid? actor, CancellationToken ct)
    {
        // shares[i] belongs to eligible[i]. Eligible items are the same objects as in all, so
        // repricing them is seen by ApplyTotals below.
        var shares = LoyaltyMath.Distribute(eligible.Select(a => a.LineTotal).ToList(), amount);
        var result = new List<SaleDiscountLine>();
        for (var i = 0; i < eligible.Count; i++)
        {
            // Zero shares are skipped and produce no discount line, so removal never touches those
            // items.
            if (shares[i] <= 0m)
            {
                continue;
            }

            var item = eligible[i];
            // The share is added to the item's existing discount, stacking with earlier discounts.
            Reprice(item, item.LineDiscount + shares[i]);
            item.UpdatedBy = actor;
            await items.UpdateAsync(item, ct).ConfigureAwait(false);
            result.Add(new SaleDiscountLine(item.Id, shares[i]));
        }

        SaleTotalsCalculator.ApplyTotals(sale, all);
        return result;
    }

    public static async Task RemoveAsync(Domain.Sales.Sale sale, IReadOnlyList<SaleItem> all,
        SaleDiscount discount, ISaleItemRepository items, Guid? actor, CancellationToken ct)
    {
        // Items not found in the list are skipped, and their share is not restored.
        foreach (var line in discount.Lines)
        {
            var item = all.FirstOrDefault(i => i.Id == line.SaleItemId);
            if (item is null)
            {
                continue;
            }

            // The discount is clamped at zero so a line never ends up with a negative discount.
            Reprice(item, Math.Max(0m, item.LineDiscount - line.Amount));
            item.UpdatedBy = actor;
            await items.UpdateAsync(item, ct).ConfigureAwait(false);
        }

        SaleTotalsCalculator.ApplyTotals(sale, all);
    }

    /// <summary>
    /// The line is rebuilt through BuildLine with the new discount rounded to two places. Only the
    /// discount, line total and tax are copied back, and the stored discount is the value BuildLine
    /// returns.
    /// </summary>
    private static void Reprice(SaleItem item, decimal newDiscount)
    {
        var rebuilt = SaleTotalsCalculator.BuildLine(new Services.Sales.CartLineDto(
            item.ProductId, item.UnitId, item.TaxId, item.ProductNameSnapshot, item.UnitPrice,
            item.Quantity, decimal.Round(newDiscount, 2), item.Note), item.LineNumber,
            item.TaxRate, item.TaxInclusive);
        item.LineDiscount = rebuilt.LineDiscount;
        item.LineTotal = rebuilt.LineTotal;
        item.TaxAmount = rebuilt.TaxAmount;
    }
}
