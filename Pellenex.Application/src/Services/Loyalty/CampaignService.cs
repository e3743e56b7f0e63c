/*
 * Lists and saves campaigns and applies one to an open sale as a discount record. SaveAsync
 * validates input through CampaignRules before opening a unit of work, then creates or updates the
 * row and commits. ApplyAsync runs as a callback of LoyaltyService.ExecuteSaleCommandAsync, which
 * hands it the sale. The callback checks status, eligibility, bill-group blocking and duplicates,
 * then computes the amount from eligible lines. It spreads that amount over the lines with
 * SaleDiscountApplier and records a SaleDiscount tagged with the campaign id.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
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
/// Kampanya kuralları ve adisyona uygulanması. Kampanya satışın uygun kalemleri üzerinden
/// kendi <see cref="SaleDiscount"/> kaydını üretir (<c>CampaignId</c> dolu); iskonto kalemlere dağıtılır.
/// </summary>
public sealed class CampaignService
{
    /// <summary>
    /// This operation name goes to ExecuteSaleCommandAsync together with the request id and a
    /// payload of the sale and campaign ids.
    /// </summary>
    public const string ApplyOperation = "sale.campaign";

    /// <summary>
    /// {0:N2} is filled with the unpaid remainder, formatted in the tr-TR culture.
    /// </summary>
    public const string CampaignExceedsRemainingMessage =
        "Kampanya iskontosu adisyonun ödenmemiş kalanını ({0:N2} ₺) aşıyor; tahsil edilmiş tutarın altına indirilemez.";

    private readonly IUnitOfWork _uow;
    private readonly ICampaignRepository _campaigns;
    private readonly ISaleRepository _sales;
    private readonly ISaleItemRepository _items;
    private readonly IProductRepository _products;
    private readonly ISaleDiscountRepository _discounts;
    private readonly LoyaltyService _loyalty;
    private readonly IPosSession _session;
    private readonly IClock _clock;
    private readonly ILogger<CampaignService> _logger;

    public CampaignService(
        IUnitOfWork uow, ICampaignRepository campaigns, ISaleRepository sales, ISaleItemRepository items,
        IProductRepository products, ISaleDiscountRepository discounts, LoyaltyService loyalty,
        IPosSession session, IClock clock, ILogger<CampaignService> logger)
    {
        _uow = uow;
        _campaigns = campaigns;
        _sales = sales;
        _items = items;
        _products = products;
        _discounts = discounts;
        _loyalty = loyalty;
        _session = session;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>Kampanyalar — Ayarlar sekmesi için.</summary>
    public async Task<Result<IReadOnlyList<Campaign>>> ListAsync(CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var campaigns = await _campaigns.ListAsync(ct).ConfigureAwait(false);
            // OrderByDescending on a bool puts active campaigns first, each group sorted by name.
            return Result<IReadOnlyList<Campaign>>.Success(campaigns
                .OrderByDescending(c => c.IsActive)
                .ThenBy(c => c.Name)
                .ToList());
        }
        finally
        {
            // Salt okunur; bağlantıyı açık bırakmamak için hata değerlendirmesiz geri alınır.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>Kampanyayı oluşturur (<paramref name="id"/> boş) ya da günceller.</summary>
    public async Task<Result<Campaign>> SaveAsync(Guid? id, CampaignInput input, CancellationToken ct = default)
    {
        // Validation runs before BeginAsync, so invalid input never opens a transaction.
        var violation = CampaignRules.Validate(input);
        if (violation is not null) return Result<Campaign>.Failure(Error.Validation(violation));

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var now = _clock.UtcNow;
            // A null id builds a new campaign with creation stamps. A given id loads the stored
            // row, keeping its CreatedAtUtc and CreatedBy.
            var campaign = id is null
                ? new Campaign { Id = Guid.NewGuid(), CreatedAtUtc = now, CreatedBy = _session.UserId }
                : await _campaigns.GetByIdAsync(id.Value, ct).ConfigureAwait(false);
            // This is reachable only for an update whose id was not found.
            if (campaign is null)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result<Campaign>.Failure(Error.NotFound("Kampanya"));
            }

            // The ! is backed by Validate, which rejects Product scope without a ProductId.
            // Category ids are not looked up here.
            if (input.Scope == "Product" && await _products.GetByIdAsync(input.ProductId!.Value, ct).ConfigureAwait(false) is null)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result<Campaign>.Failure(Error.Validation("Kampanya ürünü bulunamadı."));
            }

            // Every field is overwritten from input, so an update with a null BranchId, date or
            // hour window clears the earlier restriction.
            campaign.Name = input.Name.Trim();
            campaign.Kind = input.Kind;
            campaign.Value = input.Value;
            campaign.Scope = input.Scope;
            campaign.ProductId = input.ProductId;
            campaign.CategoryId = input.CategoryId;
            campaign.ValidFromUtc = input.ValidFromUtc;
            campaign.ValidToUtc = input.ValidToUtc;
            campaign.DaysOfWeek = input.DaysOfWeek;
            campaign.StartMinute = input.StartMinute;
            campaign.EndMinute = input.EndMinute;
            campaign.IsActive = input.IsActive;
            campaign.BranchId = input.BranchId;
            campaign.UpdatedAtUtc = now;
            campaign.UpdatedBy = _session.UserId;

            if (id is null) await _campaigns.InsertAsync(campaign, ct).ConfigureAwait(false);
            else await _campaigns.UpdateAsync(campaign, ct).ConfigureAwait(false);

            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return Result<Campaign>.Success(campaign);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Kampanya kaydedilemedi.");
            // Rollback uses CancellationToken.None so that a cancelled ct does not also cancel the
            // rollback. The exception is logged and returned as an Unexpected error.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result<Campaign>.Failure(Error.Unexpected("Kampanya kaydedilemedi."));
        }
    }

    /// <summary>
    /// Adisyona kampanyayı uygular (idempotent; aynı kampanyayla tekrar 409 — biri kalır).
    /// </summary>
    public Task<Result<SaleLoyaltyView>> ApplyAsync(
        Guid saleId, Guid campaignId, Guid? requestId = null, CancellationToken ct = default)
        => _loyalty.ExecuteSaleCommandAsync(ApplyOperation, saleId, requestId, new { saleId, campaignId }, async sale =>
        {
            if (sale.Status != SaleStatus.Open)
                return Error.Conflict("Adisyon açık değil; kampanya uygulanamaz.");

            var campaign = await _campaigns.GetByIdAsync(campaignId, ct).ConfigureAwait(false);
            // A soft-deleted campaign is reported as not found rather than inactive.
            if (campaign is null || campaign.IsDeleted) return Error.NotFound("Kampanya");
            // Eligibility is judged with the service clock and the sale's own branch.
            if (CampaignRules.CheckEligibility(campaign, _clock.UtcNow, sale.BranchId) is { } ineligible)
                return Error.Unprocessable(ineligible);

            // A non-null error from BillGroupsBlockAsync is returned unchanged.
            var blocked = await _loyalty.BillGroupsBlockAsync(sale.Id, ct).ConfigureAwait(false);
            if (blocked is not null) return blocked;

            var existing = await _discounts.ListBySaleAsync(sale.Id, ct).ConfigureAwait(false);
            // Only the same campaign is rejected; discounts from other campaigns already on the
            // sale do not block this one.
            if (existing.Any(d => d.CampaignId == campaign.Id))
                return Error.Conflict("Bu kampanya adisyona zaten uygulandı.");

            var items = await _items.ListBySaleAsync(sale.Id, ct).ConfigureAwait(false);
            var categories = new Dictionary<Guid, Guid?>();
            // Category lookups happen only for Category scope, with one product fetch per distinct
            // product. A missing product maps to a null category, which makes its lines
            // ineligible.
            if (campaign.Scope == "Category")
            {
                foreach (var productId in items.Select(i => i.ProductId).Distinct())
                {
                    var product = await _products.GetByIdAsync(productId, ct).ConfigureAwait(false);
                    categories[productId] = product?.CategoryId;
                }
            }

            var eligible = CampaignRules.EligibleLines(campaign, items, categories);
            var amount = CampaignRules.ComputeDiscount(campaign, eligible);
            // An empty eligible set and a zero amount get the same message. For example, 0.4% of
            // 1.00 is 0.004, which floors to 0.00.
            if (eligible.Count == 0 || amount <= 0m)
                return Error.Unprocessable(CampaignRules.NoEligibleLineMessage);

            // İskonto, adisyonun ödenmemiş kalanını aşamaz.
            var remaining = sale.GrandTotal - sale.PaidTotal;
            // Half a kuruş of tolerance absorbs sub-kuruş drift in the totals. Example: GrandTotal
            // 120.00 minus PaidTotal 50.00 leaves 70.00, so an amount of 70.00 passes and 70.01
            // fails. A negative remainder is shown as 0.00.
            if (amount > remaining + 0.005m)
                return Error.Unprocessable(string.Format(
                    System.Globalization.CultureInfo.GetCultureInfo("tr-TR"),
                    CampaignExceedsRemainingMessage, Math.Max(0m, remaining)));

            // Lines are updated before the discount row is built, because NewDiscount takes the
            // per-line result returned here.
            var lines = await SaleDiscountApplier.ApplyAsync(sale, items, eligible, amount, _items, _session.UserId, ct)
                .ConfigureAwait(false);

            var discount = _loyalty.NewDiscount(sale, "Campaign", amount, lines, requestId);
            // Setting CampaignId marks this discount as belonging to a campaign, which is what the
            // duplicate check above looks for.
            discount.CampaignId = campaign.Id;
            await _discounts.InsertAsync(discount, ct).ConfigureAwait(false);

            sale.UpdatedBy = _session.UserId;
            // The sale, already passed to SaleDiscountApplier, is written back with the acting
            // user as last updater.
            await _sales.UpdateAsync(sale, ct).ConfigureAwait(false);
            _logger.LogInformation("Kampanya uygulandı: {CampaignId} → {SaleId}, iskonto {Amount}",
                campaign.Id, sale.Id, amount);
            // Null is the callback's success outcome; each failure above returns an Error instead.
            return null;
        }, ct);
}
