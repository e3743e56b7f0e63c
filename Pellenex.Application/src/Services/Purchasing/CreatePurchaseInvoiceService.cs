/*
 * Records a purchase invoice and all its side effects inside one unit-of-work transaction. Input
 * validation runs before the transaction opens. Then the supplier is loaded, an idempotency replay
 * is checked, and the invoice, items, stock movements and last purchase prices are written. Stock
 * levels are recomputed, and for on-account purchases the supplier balance grows by the grand
 * total. Every exit after BeginAsync rolls back, either through FailAsync or directly. Unique-key
 * violations split into an idempotency race, settled by ResolveRaceAsync in a fresh transaction,
 * and a duplicate invoice number.
 */
using System.Data;
using System.Data.Common;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Idempotency;
using Pellenex.Domain.Catalog;
using Pellenex.Domain.Common;
using Pellenex.Domain.Parties;
using Pellenex.Domain.Purchasing;
using Pellenex.Shared;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Purchasing;

/// <summary>
/// Alış faturasını, kalemlerini tek transaction'da kaydeder; ürün stoğunu yeniden hesaplar,
/// son alış fiyatını günceller, tedarikçi bakiyesini (vadeli ise) artırır.
/// </summary>
public sealed class CreatePurchaseInvoiceService
{
    /// <summary>
    /// Returned by the pre-insert duplicate check, by the generic unique-violation catch and by
    /// ResolveRaceAsync when no idempotency record is found, so all three report the same way.
    /// </summary>
    private const string DuplicateMessage = "Bu tedarikçi için bu fatura numarası zaten kayıtlı";

    private readonly IUnitOfWork _uow;
    private readonly IPurchaseInvoiceRepository _invoices;
    private readonly IPurchaseInvoiceItemRepository _items;
    private readonly ISupplierRepository _suppliers;
    private readonly IProductRepository _products;
    private readonly IStockMovementRepository _movements;
    private readonly IStockLevelRepository _stock;
    private readonly IPosSession _session;
    private readonly IClock _clock;
    private readonly ILogger<CreatePurchaseInvoiceService> _logger;
    /// <summary>
    /// Optional; when null, requestId only has to pass the non-empty check and gives no replay
    /// protection.
    /// </summary>
    private readonly IIdempotencyStore? _idempotency;

    public CreatePurchaseInvoiceService(
        IUnitOfWork uow,
        IPurchaseInvoiceRepository invoices,
        IPurchaseInvoiceItemRepository items,
        ISupplierRepository suppliers,
        IProductRepository products,
        IStockMovementRepository movements,
        IStockLevelRepository stock,
        IPosSession session,
        IClock clock,
        ILogger<CreatePurchaseInvoiceService> logger,
        IIdempotencyStore? idempotency = null)
    {
        _uow = uow;
        _invoices = invoices;
        _items = items;
        _suppliers = suppliers;
        _products = products;
        _movements = movements;
        _stock = stock;
        _session = session;
        _clock = clock;
        _logger = logger;
        _idempotency = idempotency;
    }

    public async Task<Result<Guid>> ExecuteAsync(
        Guid? supplierId,
        string invoiceNo,
        DateOnly invoiceDate,
        DateOnly? dueDate,
        bool isOnAccount,
        string note,
        IReadOnlyList<PurchaseInvoiceLineInput> lines,
        CancellationToken ct = default,
        bool taxInclusive = false,
        bool affectsCost = true,
        // İstemci tarafından üretilen idempotency anahtarı. Aynı id ile tekrar istek aynı faturayı döner,
        // stoklar bir kez işlenir.
        Guid? requestId = null)
    {
        // Comparing the nullable id to Guid.Empty rejects only an explicit empty id; null simply
        // means no idempotency.
        if (requestId == Guid.Empty)
            return Result.Failure<Guid>(Error.Validation("İşlem kimliği boş olamaz."));
        if (string.IsNullOrWhiteSpace(invoiceNo))
            return Result.Failure<Guid>(Error.Validation("Fatura numarası zorunlu"));
        if (lines is null || lines.Count == 0)
            return Result.Failure<Guid>(Error.Validation("En az bir fatura kalemi eklenmeli"));
        if (isOnAccount && supplierId is null)
            return Result.Failure<Guid>(Error.Validation("Vadeli alış için tedarikçi seçilmeli"));
        if (lines.Any(x => x.Quantity <= 0))
            return Result.Failure<Guid>(Error.Validation("Kalem miktarı sıfırdan büyük olmalı"));
        if (lines.Any(x => x.UnitCost < 0))
            return Result.Failure<Guid>(Error.Validation("Birim alış fiyatı negatif olamaz"));
        // Rates are fractions, so 0.20 passes and 20 fails.
        if (lines.Any(x => x.TaxRate < 0 || x.TaxRate > 1m))
            return Result.Failure<Guid>(Error.Validation("KDV oranı 0 ile 1 arasında olmalı (0,20 = %20)"));
        // İndirim negatif olamaz ve satır tutarını aşamaz
        if (lines.Any(x => x.Discount < 0m))
            return Result.Failure<Guid>(Error.Validation("Satır iskontosu negatif olamaz"));
        // Both sides are rounded to 2 places, midpoints away from zero, before comparing. For
        // example 3 × 1.005 = 3.015 rounds to 3.02, so a discount of 3.02 passes and 3.03 fails.
        if (lines.Any(x => Round(x.Discount) > Round(x.Quantity * x.UnitCost)))
            return Result.Failure<Guid>(Error.Validation("Satır iskontosu satır tutarını aşamaz"));

        // The trimmed number feeds the hash and the duplicate check and is stored on the invoice,
        // so " A1 " and "A1" count as the same number. payloadHash stays null unless both
        // requestId and the store are present; the replay and record paths need both, which is why
        // the later null-forgiving uses of payloadHash hold.
        var normalizedNo = invoiceNo.Trim();
        // İstek parmak izi: sonucu değiştiren tüm alanlar dâhil edilir; aynı requestId farklı içerikle
        // gönderilirse eski sonuç yeniden oynatılmaz, çakışma döner.
        var payloadHash = requestId is not null && _idempotency is not null
            ? IdempotencyHasher.Compute(new { supplierId, normalizedNo, invoiceDate, dueDate, isOnAccount, note, lines, taxInclusive, affectsCost })
            : null;

        // Everything up to CommitAsync shares one ReadCommitted transaction; every return before
        // the commit must roll it back first.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            Supplier? supplier = null;
            if (supplierId is { } sid)
            {
                // Loaded before the replay check; this same instance is updated later for
                // on-account invoices, where validation already guaranteed supplierId is set.
                supplier = await _suppliers.GetForUpdateAsync(sid, ct).ConfigureAwait(false);
                if (supplier is null) return await FailAsync<Guid>(Error.NotFound("Tedarikçi"), ct);
            }

            // İdempotency: aynı requestId ile kaydedilmiş bir sonuç varsa o döner.
            if (requestId is { } reqId && _idempotency is not null &&
                await _idempotency.TryGetAsync("purchase.invoice", reqId, ct).ConfigureAwait(false) is { } replayed)
            {
                // A replay writes nothing, so the transaction is rolled back. The stored id is
                // returned only if the stored hash equals this request's hash; the same id with
                // different content is a conflict.
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return replayed.PayloadHash == payloadHash
                    ? Result.Success<Guid>(replayed.ResultId)
                    : Result.Failure<Guid>(Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"));
            }

            // Aynı tedarikçi için aynı fatura numarası kontrolü
            if (supplierId is { } sidCheck && await _invoices.ExistsBySupplierAndInvoiceNoAsync(sidCheck, normalizedNo, ct).ConfigureAwait(false))
                return await FailAsync<Guid>(Error.Validation(DuplicateMessage), ct);

            // A single clock reading stamps every stock movement of this invoice.
            var now = _clock.UtcNow;
            // CreatedBy falls back to Guid.Empty when the session has no user; the money totals
            // are accumulated with += in the loop below.
            var invoice = new PurchaseInvoice
            {
                Id = Guid.NewGuid(),
                BranchId = _session.BranchId,
                SupplierId = supplierId,
                InvoiceNo = normalizedNo,
                InvoiceDate = invoiceDate,
                DueDate = dueDate,
                IsOnAccount = isOnAccount,
                Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
                TaxInclusive = taxInclusive,
                AffectsCost = affectsCost,
                CreatedBy = _session.UserId ?? Guid.Empty
            };

            // Both lists are appended in the same iteration, so index i in each refers to the same
            // input line; the insert loop below relies on this pairing.
            var invoiceItems = new List<PurchaseInvoiceItem>(lines.Count);
            // Paralel dizi: her kalemin efektif birim maliyeti
            var effectiveUnitCosts = new List<decimal>(lines.Count);
            foreach (var line in lines)
            {
                var product = await _products.GetByIdAsync(line.ProductId, ct).ConfigureAwait(false);
                if (product is null) return await FailAsync<Guid>(Error.NotFound("Ürün"), ct);
                // A product that exists but equals WellKnownIds.MiscProduct is still refused;
                // either failure rolls back and stops at the first bad line.
                if (product.Id == WellKnownIds.MiscProduct)
                    return await FailAsync<Guid>(Error.Validation("Muhtelif ürün alış faturasında kullanılamaz"), ct);

                // Satır tutarları: net, KDV, iskonto ve efektif birim maliyet
                var amt = PurchaseLineCalculator.Compute(line.Quantity, line.UnitCost, line.TaxRate, line.Discount, taxInclusive);
                // Per-line amounts are summed into the invoice totals. The effective unit cost is
                // kept aside for the stock movement and last purchase price rather than stored on
                // the item.
                invoice.SubTotal += amt.Net;
                invoice.TaxTotal += amt.Tax;
                invoice.DiscountTotal += amt.Discount;
                effectiveUnitCosts.Add(amt.EffectiveUnitCost);
                // LineNumber reads Count before the Add, so numbering starts at 1 and follows
                // input order.
                invoiceItems.Add(new PurchaseInvoiceItem
                {
                    Id = Guid.NewGuid(),
                    PurchaseInvoiceId = invoice.Id,
                    ProductId = product.Id,
                    ProductNameSnapshot = product.Name,
                    Quantity = line.Quantity,
                    UnitCost = line.UnitCost,
                    TaxRate = line.TaxRate,
                    Discount = amt.Discount,           // indirim bilgisini kaybetme (fatura rapor iskonto)
                    LineTotal = amt.Net,
                    LineNumber = invoiceItems.Count + 1,
                    CreatedBy = _session.UserId ?? Guid.Empty
                });
            }
            // GrandTotal is SubTotal plus TaxTotal, e.g. 100 net and 20 tax give 120;
            // DiscountTotal is not part of this sum.
            invoice.GrandTotal = invoice.SubTotal + invoice.TaxTotal;

            // The invoice row is inserted before its items and movements, which carry its Id.
            await _invoices.InsertAsync(invoice, ct).ConfigureAwait(false);

            var affectedStock = new List<(Guid Branch, Guid Product, Guid Warehouse)>();
            // Each item gets its own Purchase movement in the session's branch and warehouse,
            // priced at the effective unit cost in TRY.
            for (var i = 0; i < invoiceItems.Count; i++)
            {
                var item = invoiceItems[i];
                var effectiveUnitCost = effectiveUnitCosts[i];
                await _items.InsertAsync(item, ct).ConfigureAwait(false);

                await _movements.InsertAsync(new StockMovement
                {
                    BranchId = _session.BranchId,
                    ProductId = item.ProductId,
                    WarehouseId = _session.WarehouseId,  // oturumdaki depo
                    Type = StockMovementType.Purchase,
                    Quantity = item.Quantity,
                    UnitCost = effectiveUnitCost,  // efektif birim maliyet
                    Currency = "TRY",
                    RefDocumentType = RefDocumentType.PurchaseInvoice,
                    RefDocumentId = invoice.Id,
                    OccurredAtUtc = now,
                    Note = $"Alış faturası {invoice.InvoiceNo}"
                }, ct).ConfigureAwait(false);
                // One key is recorded per item, so a product on two lines is recomputed twice;
                // recomputation runs afterwards in branch, warehouse, product order.
                affectedStock.Add((_session.BranchId, item.ProductId, _session.WarehouseId));

                // Fatura maliyeti etkilemiyorsa son alış fiyatına yansıtma
                if (affectsCost)
                    await _products.SetLastPurchasePriceAsync(item.ProductId, effectiveUnitCost, ct).ConfigureAwait(false);
            }

            // Stok seviyeleri sabit sırayla yeniden hesaplanır
            foreach (var stockKey in affectedStock.OrderBy(x => x.Branch).ThenBy(x => x.Warehouse).ThenBy(x => x.Product))
                await _stock.RecomputeAsync(stockKey.Branch, stockKey.Product, stockKey.Warehouse, ct).ConfigureAwait(false);

            if (isOnAccount)
            {
                // Only on-account purchases raise the balance, by the full GrandTotal. supplier is
                // non-null here because on-account requires supplierId, and a missing supplier
                // already returned.
                supplier!.Balance += invoice.GrandTotal;    // tedarikçiye olan borç artar
                await _suppliers.UpdateAsync(supplier, ct).ConfigureAwait(false);
            }

            // Fatura + stok hareketleri + idempotency anahtarı aynı transaction'da kalıcılaştırılır.
            if (requestId is { } newReqId && _idempotency is not null)
                await _idempotency.RecordAsync("purchase.invoice", newReqId, payloadHash!, invoice.Id, ct).ConfigureAwait(false);

            // The idempotency record is written just before commit, so replay data, invoice and
            // stock changes are committed together or not at all.
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            _logger.LogInformation("Alış faturası kaydedildi: {InvoiceNo} ({Id})", invoice.InvoiceNo, invoice.Id);
            return Result.Success<Guid>(invoice.Id);
        }
        catch (DbException ex) when (ex.SqlState == "23505" && requestId is not null && _idempotency is not null && IdempotencyConstraint.IsViolation(ex))
        {
            // Aynı requestId ile eşzamanlı bir kayıt commit oldu; sonuç yeniden okunur
            return await ResolveRaceAsync(requestId.Value, payloadHash!, ct).ConfigureAwait(false);
        }
        catch (DbException ex) when (ex.SqlState == "23505")
        {
            // Unique violations (SQLSTATE 23505) recognised as the idempotency constraint go to
            // ResolveRaceAsync, which does its own rollback. Any other unique violation lands here
            // and is reported with the duplicate-number message.
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
            return Result.Failure<Guid>(Error.Validation(DuplicateMessage));
        }
        catch (Exception ex)
        {
            // Rollback uses CancellationToken.None so it still runs when ct is already cancelled;
            // callers get only a generic failure, with the raw invoiceNo logged.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            _logger.LogError(ex, "Alış faturası kaydedilirken hata: {InvoiceNo}", invoiceNo);
            return Result.Failure<Guid>(Error.UnexpectedGeneric());
        }
    }

    /// <summary>
    /// İdempotency çakışmasında kayıtlı sonucu yeni bir transaction içinde okur.
    /// Aynı içerikli kayıt varsa onun id'si döner; farklı içerikliyse Conflict, hiç yoksa mükerrer fatura hatası döner.
    /// </summary>
    private async Task<Result<Guid>> ResolveRaceAsync(Guid requestId, string payloadHash, CancellationToken ct)
    {
        // The failed transaction is rolled back first; a new one is then opened only to read the
        // record the concurrent request committed. Every call uses CancellationToken.None so the
        // resolution is not cut short.
        await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, CancellationToken.None).ConfigureAwait(false);
        try
        {
            var replay = await _idempotency!.TryGetAsync("purchase.invoice", requestId, CancellationToken.None).ConfigureAwait(false);
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);

            // Same hash returns the other request's invoice id, a different hash is a conflict,
            // and no record at all falls back to the duplicate-number message.
            return replay is not null && replay.PayloadHash == payloadHash
                ? Result.Success<Guid>(replay.ResultId)           // aynı istek — aynı fatura
                : replay is not null
                    ? Result.Failure<Guid>(Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"))
                    : Result.Failure<Guid>(Error.Validation(DuplicateMessage));
        }
        catch
        {
            // Because this runs from ExecuteAsync's catch clause, the rethrown exception is not
            // caught by its general handler and leaves ExecuteAsync.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }
    /// <summary>
    /// Used by the not-found and validation exits inside the transaction; it rolls back with the
    /// caller's token before wrapping the error.
    /// </summary>
    private async Task<Result<T>> FailAsync<T>(Error error, CancellationToken ct)
    {
        await _uow.RollbackAsync(ct).ConfigureAwait(false);
        return Result.Failure<T>(error);
    }

    // 2 basamağa yuvarlama (yarım değerler sıfırdan uzağa)
    private static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
