/*
 * Keeps the automatic service-charge and cover lines of a table sale in step with the branch's
 * settings each time EnsureAsync runs. EnsureAsync skips frozen sales and loads the sale's lines.
 * It then works out which system lines are wanted from the settings, the waiver flags, the total
 * of the regular lines and the open visit's guest count. ReconcileAsync then inserts, updates or
 * soft-deletes one line per kind, using ResolveTaxAsync and EnsureProductAsync to find the tax and
 * the backing system product when needed. When anything changed, the sale's totals are recomputed
 * and checked against the amount already paid, and bill-group shares are rebalanced, with business
 * errors returned as Error values.
 */
using System.Globalization;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Sales.BillGroups;
using Pellenex.Domain.Catalog;
using Pellenex.Domain.Common;
using Pellenex.Domain.Sales;
using Pellenex.Application.Fiscal;
using Pellenex.Shared;
using Pellenex.Shared.Errors;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Pellenex.Application.Services.Sales;

/// <summary>
/// Masa adisyonunun servis ücreti ve kuver satırlarını şubenin kuralıyla hizalar: istenen
/// satırlar yoksa eklenir, fazlası atılır ve değişince miktarı/fiyatı yazılır.
/// Kural, <c>ReportSettings</c> üzerinden her çağrıda yeniden okunur.
/// </summary>
public sealed class ServiceChargeSync
{
    /// <summary>
    /// Returned as a conflict when recomputed totals would leave the grand total below what has
    /// already been paid.
    /// </summary>
    public const string BelowPaidMessage = "Ödenen tutarın altına düşüren düzeltme yapılamaz; önce iade gerekir.";

    /// <summary>
    /// Second candidate tried by ResolveTaxAsync, after the configured tax and before the search by
    /// rate.
    /// </summary>
    public static readonly Guid DefaultTaxId = Guid.Parse("00000000-0000-0000-0000-000000000203");

    /// <summary>
    /// Turkish culture makes the percent label use a comma decimal separator, so 12.5 prints as
    /// "%12,5" and 10 prints as "%10".
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// Half a kuruş of slack for the below-paid check: with 100.00 paid, a grand total of 99.996
    /// passes, but 99.99 is rejected.
    /// </summary>
    private static readonly decimal Tolerance = 0.005m;

    private readonly ISaleItemRepository _items;
    private readonly IReportSettingsRepository _settings;
    private readonly ITaxRepository _taxes;
    private readonly IProductRepository _products;
    private readonly IUnitRepository _units;
    private readonly IClock _clock;
    private readonly IPosSession _session;
    private readonly ITableVisitRepository? _visits;
    private readonly IBillGroupRepository? _billGroups;
    private readonly IFiscalTransactionRepository? _fiscalTransactions;
    private readonly ILogger _logger;

    /// <summary>
    /// The optional repositories switch features off when null: without visits no guest count is
    /// found, so no cover line is built, and without bill groups no shares are rebalanced. A
    /// missing logger falls back to a no-op logger.
    /// </summary>
    public ServiceChargeSync(ISaleItemRepository items, IReportSettingsRepository settings, ITaxRepository taxes,
        IProductRepository products, IUnitRepository units, IClock clock, IPosSession session,
        ITableVisitRepository? visits = null, IBillGroupRepository? billGroups = null,
        IFiscalTransactionRepository? fiscalTransactions = null, ILogger<ServiceChargeSync>? logger = null)
    {
        _items = items;
        _settings = settings;
        _taxes = taxes;
        _products = products;
        _units = units;
        _clock = clock;
        _session = session;
        _visits = visits;
        _billGroups = billGroups;
        _fiscalTransactions = fiscalTransactions;
        _logger = logger ?? NullLogger<ServiceChargeSync>.Instance;
    }

    /// <summary>
    /// Kuralın uygulanıp uygulanmayacağı: yalnız masaya bağlı, servis türü boş ya da "DineIn" olan adisyonlar.
    /// </summary>
    public static bool Applies(Sale sale) =>
        sale.TableId is not null && sale.ServiceType is null or "DineIn";

    /// <summary>
    /// Servis tutarı: matrah × yüzde / 100, kuruşa sıfırdan uzağa yuvarlanır; matrah ya da yüzde
    /// sıfır veya altındaysa sıfır.
    /// </summary>
    public static decimal ServiceAmount(decimal basis, decimal percent) =>
        basis <= 0m || percent <= 0m ? 0m : decimal.Round(basis * percent / 100m, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Servis matrahı: silinmemiş, ikram olmayan ve sistem ürünü olmayan satırların toplamı.
    /// </summary>
    public static decimal Basis(IEnumerable<SaleItem> lines) =>
        lines.Where(static i => !i.IsDeleted && !i.IsComplimentary && !SystemProducts.IsSystem(i.ProductId)).Sum(static i => i.LineTotal);

    public static string ServiceLabel(decimal percent) => $"Servis ücreti (%{percent.ToString("0.##", Tr)})";

    public static string CoverLabel(int guests) => $"Kuver ({guests} kişi)";

    /// <summary>
    /// Adisyon artık güncellenmemeli mi: açık durumda değilse, mali fiş numarası varsa ya da
    /// satış için etkin bir mali işlem bulunuyorsa.
    /// </summary>
    public async Task<bool> IsFrozenAsync(Sale sale, CancellationToken ct)
        => sale.Status != SaleStatus.Open
            || !string.IsNullOrWhiteSpace(sale.FiscalReceiptNo)
            || await FiscalSaleGuard.EnsureNoActiveAsync(_fiscalTransactions, sale.Id, ct).ConfigureAwait(false) is not null;

    /// <summary>
    /// Servis ücreti ve kuver satırlarını hizalar; değişiklik olursa satışın tutarlarını yeniden
    /// hesaplar ve hesap bölme paylarını dengeler. Dönüş: kullanıcıya söylenebilecek bir hata
    /// (ödenmiş tutarın altına düşen düzeltme) — yoksa <c>null</c>.
    /// </summary>
    public async Task<Error?> EnsureAsync(Sale sale, CancellationToken ct = default)
    {
        // A frozen sale is left untouched, and this counts as success, not as an error.
        if (await IsFrozenAsync(sale, ct).ConfigureAwait(false)) return null;

        IReadOnlyList<SaleItem> all = await _items.ListBySaleAsync(sale.Id, ct).ConfigureAwait(false);
        // Regular lines still include complimentary ones, so they count toward the cover's "has
        // items" test even though Basis leaves them out of the service amount.
        var regular = all.Where(i => !i.IsDeleted && !SystemProducts.IsSystem(i.ProductId)).ToList();
        var system = all.Where(i => !i.IsDeleted && SystemProducts.IsSystem(i.ProductId)).ToList();

        // Settings are read only for sales that Applies accepts, so for any other sale the config
        // is built from null.
        ReportSettingsRow? settings = Applies(sale)
            ? await _settings.GetEffectiveAsync(sale.BranchId, ct).ConfigureAwait(false)
            : null;
        // The existing system lines are still passed on when nothing is enabled, so stale lines
        // can be removed.
        var config = ServiceChargeConfig.From(settings);

        // Hiç yok ve istenmiyor: dokunma.
        if (!config.AnyEnabled && system.Count == 0) return null;

        DesiredLine? service = null;
        if (config.ServiceChargeEnabled && !sale.ServiceChargeWaived && config.ServiceChargePercent > 0m)
        {
            // Example: a basis of 123.45 at 10% gives 12.345, which rounds away from zero to
            // 12.35, booked as quantity 1 at that unit price.
            var amount = ServiceAmount(Basis(regular), config.ServiceChargePercent);
            if (amount > 0m)
                service = new DesiredLine("ServiceCharge", ServiceLabel(config.ServiceChargePercent), amount, 1m);
        }

        DesiredLine? cover = null;
        if (config.CoverEnabled && !sale.CoverWaived && config.CoverAmountPerGuest > 0m && regular.Count > 0)
        {
            // The guest count is null when no visit repository was given or no open visit exists,
            // and in either case no cover line is built.
            var guests = await GuestCountAsync(sale, ct).ConfigureAwait(false);
            if (guests is > 0)
                cover = new DesiredLine("Cover", CoverLabel(guests.Value),
                    decimal.Round(config.CoverAmountPerGuest, 2, MidpointRounding.AwayFromZero), guests.Value);
        }

        // KDV: ayardaki vergi; bulunamazsa standart vergi ya da %10 oranlı ilk vergi.
        Tax? tax = null;
        if (service is not null || cover is not null)
        {
            tax = await ResolveTaxAsync(config.ServiceTaxId, ct).ConfigureAwait(false);
            // Without any usable tax, both desired lines are dropped, so ReconcileAsync
            // soft-deletes any existing service or cover lines instead of keeping them.
            if (tax is null)
            {
                _logger.LogWarning("Servis ücreti/kuver için KDV tanımı bulunamadı; {SaleId} adisyonuna satır eklenmedi.", sale.Id);
                service = null;
                cover = null;
            }
        }

        BillGroupLedger? ledger = null;
        if (_billGroups is not null)
        {
            ledger = await BillGroupLedger.LoadAsync(_billGroups, sale.Id, true, ct).ConfigureAwait(false);
            // A sale with no groups is handled as if bill groups were off. If every group is
            // already paid, the method returns before touching any line.
            if (ledger.Groups.Count == 0) ledger = null;
            else if (ledger.Groups.All(static g => g.IsPaid))
                return null;
        }

        // System lines are placed right after the highest regular line number: with a maximum of
        // 7, service goes to 8 and cover to 9, and on an empty sale to 1 and 2.
        int lastRegular = regular.Count == 0 ? 0 : regular.Max(i => i.LineNumber);
        var removed = new List<SaleItem>();
        bool changed = false;
        // Compound assignment always runs both reconciliations; a short-circuiting "||" would skip
        // the cover pass once the service pass had changed something.
        changed |= await ReconcileAsync(sale, system, "ServiceCharge", service, tax, lastRegular + 1, removed, ct).ConfigureAwait(false);
        changed |= await ReconcileAsync(sale, system, "Cover", cover, tax, lastRegular + 2, removed, ct).ConfigureAwait(false);

        // The lines are reloaded only after a change, so that totals see the inserted, updated and
        // soft-deleted rows; otherwise the first read is reused.
        IReadOnlyList<SaleItem> current = changed ? await _items.ListBySaleAsync(sale.Id, ct).ConfigureAwait(false) : all;
        if (changed)
        {
            SaleTotalsCalculator.ApplyTotals(sale, current);
            // This check runs after the line writes and the totals update, and it returns before
            // any bill-group rebalancing.
            if (sale.PaidTotal > 0m && sale.GrandTotal < sale.PaidTotal - Tolerance)
                return Error.Conflict(BelowPaidMessage);
        }

        if (ledger is not null)
        {
            var affected = new HashSet<Guid>();
            // Only removed lines that had shares in some group need those shares cleared. Groups
            // touched along the way are collected in the affected set.
            foreach (SaleItem removedLine in removed.Where(r => ledger.SharesOf(r.Id).Any()))
            {
                Error? replaceError = await ledger.ReplaceOpenSharesAsync(removedLine, [], _session.UserId, affected, ct).ConfigureAwait(false);
                if (replaceError is not null) return replaceError;
            }

            // Settling runs only when rebalancing returned no error, because of the "??". The
            // first error found is passed back to the caller.
            Error? systemLineError = await BillGroupSystemLines.RebalanceAsync(ledger, current, _session.UserId, affected, ct).ConfigureAwait(false)
                ?? await ledger.SettleAffectedAsync(affected, _session.UserId, _clock.UtcNow, ct).ConfigureAwait(false);
            if (systemLineError is not null) return systemLineError;
        }
        return null;
    }

    /// <summary>
    /// Sistem ürününü getirir, yoksa ekler; var olan kaydın KDV/aktiflik/tür alanlarını istenenle
    /// hizalar. Birim olarak "adet", o yoksa en eski birim kullanılır.
    /// </summary>
    public async Task<Product?> EnsureProductAsync(string kind, Tax tax, CancellationToken ct = default)
    {
        // Each kind maps to one fixed product id, so every sale reuses the same system product.
        var id = SystemProducts.IdOf(kind);
        Product? existing = await _products.GetByIdAsync(id, ct).ConfigureAwait(false);
        if (existing is not null) return await AlignAsync(existing, kind, tax, ct).ConfigureAwait(false);

        // The unit with code "adet" is preferred, and if it is missing the unit with the earliest
        // CreatedAtUtc is used.
        Unit? unit = await _units.GetByCodeAsync("adet", ct).ConfigureAwait(false)
                     ?? (await _units.ListAsync(ct).ConfigureAwait(false)).OrderBy(static u => u.CreatedAtUtc).FirstOrDefault();
        if (unit is null)
        {
            _logger.LogWarning("Sistem ürünü {Kind} için birim bulunamadı; ürün oluşturulmadı.", kind);
            // A null product makes ReconcileAsync skip writing the line.
            return null;
        }

        var product = new Product
        {
            Id = id,
            Sku = SystemProducts.SkuOf(kind),
            Name = SystemProducts.DefaultName(kind),
            UnitId = unit.Id,
            TaxId = tax.Id,
            IsActive = true,
            SystemKind = kind,
            CreatedBy = _session.UserId,
            UpdatedBy = _session.UserId,
        };
        // A false result means the id already exists, for example because another request inserted
        // it first, so the row is read back and aligned instead.
        if (await _products.InsertIfAbsentAsync(product, ct).ConfigureAwait(false))
        {
            _logger.LogInformation("Sistem ürünü oluşturuldu: {Kind} ({ProductId}).", kind, id);
            return product;
        }

        Product? raced = await _products.GetByIdAsync(id, ct).ConfigureAwait(false);
        if (raced is null)
        {
            _logger.LogWarning("Sistem ürünü {Kind} eklenemedi ve okunamadı (benzersiz anahtar çakışması?); satır eklenmedi.", kind);
            return null;
        }
        return await AlignAsync(raced, kind, tax, ct).ConfigureAwait(false);
    }

    private async Task<Product> AlignAsync(Product existing, string kind, Tax tax, CancellationToken ct)
    {
        // The product is written only when its tax, active flag or kind differ. This restores a
        // system product that was deactivated or retaxed elsewhere.
        if (existing.TaxId != tax.Id || !existing.IsActive || existing.SystemKind != kind)
        {
            existing.TaxId = tax.Id;
            existing.IsActive = true;
            existing.SystemKind = kind;
            existing.UpdatedBy = _session.UserId;
            await _products.UpdateAsync(existing, ct).ConfigureAwait(false);
        }
        return existing;
    }

    /// <summary>Ayardaki KDV tanımı; bulunamazsa standart vergi, o da yoksa %10 oranlı ilk vergi.</summary>
    public async Task<Tax?> ResolveTaxAsync(Guid? taxId, CancellationToken ct = default)
    {
        // Lookup order: the configured tax id if it resolves, then DefaultTaxId, then the first
        // tax in list order whose rate is exactly 0.10.
        if (taxId is { } id && await _taxes.GetByIdAsync(id, ct).ConfigureAwait(false) is { } saved) return saved;
        if (await _taxes.GetByIdAsync(DefaultTaxId, ct).ConfigureAwait(false) is { } standard) return standard;
        return (await _taxes.ListAsync(ct).ConfigureAwait(false))
            .FirstOrDefault(t => t.Rate == 0.10m);
    }

    private async Task<int?> GuestCountAsync(Sale sale, CancellationToken ct)
    {
        if (_visits is null) return null;
        var visit = await _visits.FindOpenBySaleForUpdateAsync(sale.Id, ct).ConfigureAwait(false);
        return visit?.GuestCount;
    }

    /// <summary>
    /// Makes the lines of one kind match the desired line. It returns whether anything was written,
    /// and adds each soft-deleted line to the removed list.
    /// </summary>
    private async Task<bool> ReconcileAsync(Sale sale, IReadOnlyList<SaleItem> system, string kind,
                                            DesiredLine? desired, Tax? tax, int lineNumber,
                                            List<SaleItem> removed, CancellationToken ct)
    {
        var productId = SystemProducts.IdOf(kind);
        // Ordering by line number makes the lowest-numbered existing line the one kept, and
        // duplicates beyond it are deleted.
        var existing = system.Where(i => i.ProductId == productId).OrderBy(i => i.LineNumber).ToList();
        bool changed = false;

        // With no desired line nothing is kept, so every existing line of this kind is
        // soft-deleted.
        SaleItem? keep = desired is null ? null : existing.FirstOrDefault();
        foreach (SaleItem extra in existing.Where(e => e != keep))
        {
            await _items.SoftDeleteAsync(extra.Id, ct).ConfigureAwait(false);
            removed.Add(extra);
            changed = true;
        }

        if (desired is null || tax is null) return changed;

        // Ürün yalnız yeni satırda ya da KDV değiştiğinde hazırlanır.
        Guid? unitId = keep?.UnitId;
        // The product is ensured only for a new line or a tax change. An existing line keeps its
        // own unit id.
        if (keep is null || keep.TaxId != tax.Id)
        {
            Product? product = await EnsureProductAsync(kind, tax, ct).ConfigureAwait(false);
            if (product is null) return changed;
            unitId = keep?.UnitId ?? product.UnitId;
        }

        // The candidate line is built even for an existing line, so that its computed totals and
        // tax amount can be compared with what is stored.
        var line = SaleTotalsCalculator.BuildLine(new CartLineDto(productId, unitId.Value, tax.Id, desired.Name,
                desired.UnitPrice, desired.Quantity, 0m, null, null, false, null, null, null, null, null),
            lineNumber, tax.Rate, true);
        // A new line is marked as already sent with no consumption policy, and it gets a fresh id
        // tied to this sale.
        if (keep is null)
        {
            line.Id = Guid.NewGuid();
            line.SaleId = sale.Id;
            line.ConsumptionPolicy = "None";
            line.PrepState = "Sent";
            line.CreatedBy = _session.UserId;
            line.UpdatedBy = _session.UserId;
            await _items.InsertAsync(line, ct).ConfigureAwait(false);
            return true;
        }

        // The write is skipped only when every field matches, including position, tax-inclusive
        // pricing, zero discount and not complimentary; any manual edit to these is overwritten
        // below.
        if (keep.UnitPrice == line.UnitPrice && keep.Quantity == line.Quantity &&
            keep.LineTotal == line.LineTotal && keep.TaxAmount == line.TaxAmount &&
            keep.TaxId == line.TaxId && keep.TaxRate == line.TaxRate && keep.TaxInclusive &&
            keep.LineDiscount == 0m && !keep.IsComplimentary &&
            keep.ProductNameSnapshot == line.ProductNameSnapshot && keep.LineNumber == lineNumber)
            return changed;

        keep.ProductNameSnapshot = line.ProductNameSnapshot;
        keep.TaxId = line.TaxId;
        keep.TaxRate = line.TaxRate;
        keep.TaxInclusive = true;
        keep.UnitPrice = line.UnitPrice;
        keep.Quantity = line.Quantity;
        keep.LineDiscount = 0m;
        keep.IsComplimentary = false;
        keep.LineTotal = line.LineTotal;
        keep.TaxAmount = line.TaxAmount;
        keep.LineNumber = lineNumber;
        keep.UpdatedBy = _session.UserId;
        await _items.UpdateAsync(keep, ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Target state for one system line, holding its label, unit price and quantity.
    /// </summary>
    private sealed record DesiredLine(string Kind, string Name, decimal UnitPrice, decimal Quantity);
}
