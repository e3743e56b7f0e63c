/*
 * Assembles a read-only receipt view of one sale and hands it to ReceiptBuilder.Build. The sale,
 * its items, its payments and the cashier are always loaded, while modifiers, discounts, campaign
 * names, unit codes and SKUs are loaded only when their optional repository was injected, and
 * otherwise reach the builder as null. All reads share one read-committed unit of work. That unit
 * of work is rolled back at the end, because the code only reads.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Loyalty;
using Pellenex.Domain.Sales;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Sales;

/// <summary>
/// Çekim/e-Arşiv bilgisi için bir satışın birleşik görünümü.
/// </summary>
public sealed class GetSaleReceiptService
{
    private readonly IUnitOfWork _uow;
    private readonly ISaleRepository _sales;
    private readonly ISaleItemRepository _items;
    private readonly IPaymentRepository _payments;
    private readonly IUserRepository _users;
    private readonly IPaymentMethodRepository _paymentMethods;
    /// <summary>
    /// These dependencies are optional. When one is null, its section of ExecuteAsync is skipped
    /// and the matching argument to ReceiptBuilder.Build stays null.
    /// </summary>
    private readonly ISaleItemModifierRepository? _itemModifiers;
    private readonly ISaleDiscountRepository? _saleDiscounts;
    private readonly ICampaignRepository? _campaigns;
    private readonly IUnitRepository? _units;
    private readonly IProductRepository? _products;
    private readonly ILicenseService? _license;

    public GetSaleReceiptService(
        IUnitOfWork uow,
        ISaleRepository sales,
        ISaleItemRepository items,
        IPaymentRepository payments,
        IUserRepository users,
        IPaymentMethodRepository paymentMethods,
        ISaleItemModifierRepository? itemModifiers = null,
        ISaleDiscountRepository? saleDiscounts = null,
        ICampaignRepository? campaigns = null,
        IUnitRepository? units = null,
        IProductRepository? products = null,
        ILicenseService? license = null)
    {
        _uow = uow;
        _sales = sales;
        _items = items;
        _payments = payments;
        _users = users;
        _paymentMethods = paymentMethods;
        _itemModifiers = itemModifiers;
        _saleDiscounts = saleDiscounts;
        _campaigns = campaigns;
        _units = units;
        _products = products;
        _license = license;
    }

    /// <summary>
    /// Returns a NotFound failure when no sale has the given id. A missing cashier, payment method,
    /// campaign, unit or product never fails the call; it only leaves a name or code out.
    /// </summary>
    public async Task<Result<SaleReceipt>> ExecuteAsync(Guid saleId, CancellationToken ct = default)
    {
        // The unit of work starts before any read, so every query runs in the same transaction.
        // The finally block ends it on every path, including the early NotFound return and
        // exceptions.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var sale = await _sales.GetByIdAsync(saleId, ct).ConfigureAwait(false);
            if (sale is null) return Result.Failure<SaleReceipt>(Error.NotFound("Satış"));

            var items = await _items.ListBySaleAsync(saleId, ct).ConfigureAwait(false);
            var payments = await _payments.ListBySaleAsync(saleId, ct).ConfigureAwait(false);
            // Payments without a method id are skipped. Only methods actually used by this sale go
            // into the name map, so a payment whose method is absent from the list gets no name.
            var paymentIds = payments.Where(p => p.PaymentMethodId is not null)
                .Select(p => p.PaymentMethodId!.Value).ToHashSet();
            var methods = await _paymentMethods.ListAsync(ct).ConfigureAwait(false);
            var paymentMethodNames = methods.Where(m => paymentIds.Contains(m.Id))
                .ToDictionary(m => m.Id, m => m.Name);

            string? cashierName = null;
            // An unknown cashier id leaves cashierName null instead of failing the receipt.
            var cashier = await _users.GetByIdAsync(sale.CashierId, ct).ConfigureAwait(false);
            if (cashier is not null) cashierName = cashier.FullName;

            IReadOnlyDictionary<Guid, IReadOnlyList<SaleLineModifier>>? modifiers = null;
            // The modifier query is skipped when no item has a ModifierSignature, because there is
            // nothing to group.
            if (_itemModifiers is not null && items.Any(i => i.ModifierSignature is not null))
            {
                var lineModifiers = await _itemModifiers.ListBySaleAsync(saleId, ct)
                    .ConfigureAwait(false);
                modifiers = SaleLineModifier.BySaleItem(lineModifiers);
            }

            IReadOnlyList<SaleDiscount>? discounts = null;
            if (_saleDiscounts is not null)
            {
                discounts = await _saleDiscounts.ListBySaleAsync(saleId, ct).ConfigureAwait(false);
            }

            Dictionary<Guid, string>? campaignNames = null;
            if (_campaigns is not null && discounts is not null
                && discounts.Any(d => d.CampaignId is not null))
            {
                // A campaign that GetByIdAsync cannot find is left out of the map. For example,
                // three discounts pointing at two campaigns make two lookups, and if one campaign
                // is missing, the map holds one entry.
                campaignNames = new Dictionary<Guid, string>();
                // Aynı kampanyanın tüm indirimleri için tek sorgu — her indirim satırı için
                // değil. Bir satışın birden çok kampanyası olabilir, o yüzden seyrek listeyi
                // ayrıştır.
                foreach (var campaignId in discounts.Where(d => d.CampaignId is not null)
                                                    .Select(d => d.CampaignId!.Value).Distinct())
                {
                    var campaign = await _campaigns.GetByIdAsync(campaignId, ct)
                                                   .ConfigureAwait(false);
                    if (campaign is not null)
                        campaignNames[campaignId] = campaign.Name;
                }
            }

            Dictionary<Guid, string>? unitCodes = null;
            if (_units is not null)
            {
                // All units are listed once and filtered in memory to those the items reference,
                // instead of querying one unit per item.
                var unitIds = items.Select(i => i.UnitId).ToHashSet();
                var units = await _units.ListAsync(ct).ConfigureAwait(false);
                unitCodes = units.Where(u => unitIds.Contains(u.Id))
                    .ToDictionary(u => u.Id, u => u.Code);
            }

            Dictionary<Guid, string>? skus = null;
            // SKUs are loaded only when both the product repository and a license reporting the
            // Hirdavat module are present; a null license counts as no module. There is one lookup
            // per distinct product, and products not found get no SKU.
            if (_products is not null && (_license?.HasModule(LicenseModule.Hirdavat) ?? false))
            {
                skus = new Dictionary<Guid, string>();
                foreach (var productId in items.Select(i => i.ProductId).Distinct())
                {
                    var product = await _products.GetByIdAsync(productId, ct)
                        .ConfigureAwait(false);
                    if (product is not null)
                        skus[productId] = product.Sku;
                }
            }

            return Result.Success(ReceiptBuilder.Build(
                sale, items, payments, cashierName, paymentMethodNames, modifiers, discounts,
                campaignNames, unitCodes, skus));
        }
        finally
        {
            // Rolling back instead of committing ends the read-only transaction without persisting
            // anything.
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }
}
