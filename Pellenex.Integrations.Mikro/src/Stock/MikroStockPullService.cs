/*
 * Pulls stock cards, barcodes, sales prices and optionally warehouse quantities from Mikro into
 * Pellenex for one branch, reading Mikro only through SQL queries. RunAsync reads settings, takes
 * a named advisory lock, records a running MikroSyncRun, calls PullAsync, and in a finally block
 * closes the run record and releases the lock. PullAsync loads target taxes, units, price list and
 * default warehouse once, then pages through STOKLAR by a sto_kod keyset, fetching barcode, price
 * and quantity rows limited to the same key range. UpsertOneAsync writes each product in its own
 * transaction, and per-product failures are counted and collected as issues so one bad row does
 * not stop the run.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Pellenex.Domain.Common;
using Pellenex.Integrations.Mikro.Api;
using Pellenex.Integrations.Mikro.Persistence;
using Pellenex.Integrations.Mikro.Settings;
using Pellenex.Shared;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;
using Unit = Pellenex.Domain.Catalog.Unit;

namespace Pellenex.Integrations.Mikro.Stock;

/// <summary>
/// Mikro'dan (sadece-okuma) Pellenex'ya stok/barkod/fiyat/miktar çekme motoru.
/// Akış: advisory lock → çalışma kaydı → sto_kod üzerinden keyset'le sayfalanan
/// STOKLAR okuması; her sayfanın aralığı için BARKOD_TANIMLARI, fiyat ve
/// (isteğe bağlı) miktar sorguları çalışır, ürünler tek tek upsert edilir.
/// </summary>
public sealed class MikroStockPullService
{
    // Çift çalıştırmaya karşı advisory lock adı.
    private const string LockName = "mikro-stok-cek";
    /// <summary>
    /// Caps the issue list stored in ErrorsJson; issues beyond 200 are dropped silently while the
    /// run counters keep increasing.
    /// </summary>
    private const int MaxIssues = 200;
    private static readonly JsonSerializerOptions Readable = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Result of one product upsert; Added takes priority over Updated when a new product also gets
    /// a price, barcodes or a stock adjustment.
    /// </summary>
    private enum PullOutcome { Added, Updated, Unchanged, Skipped }

    private readonly IUnitOfWork _uow;
    private readonly MikroStore _store;
    private readonly ISecretProtector _protector;
    private readonly IMikroApiClient _api;
    private readonly IProductRepository _products;
    private readonly IBarcodeRepository _barcodes;
    private readonly IPriceRepository _prices;
    private readonly IPriceListRepository _priceLists;
    private readonly ITaxRepository _taxes;
    private readonly IUnitRepository _units;
    private readonly IStockLevelRepository _levels;
    private readonly IStockMovementRepository _movements;
    private readonly IWarehouseRepository _warehouses;
    private readonly IClock _clock;
    private readonly IPosSession _session;
    private readonly ILogger<MikroStockPullService> _logger;

    public MikroStockPullService(
        IUnitOfWork uow,
        MikroStore store,
        ISecretProtector protector,
        IMikroApiClient api,
        IProductRepository products,
        IBarcodeRepository barcodes,
        IPriceRepository prices,
        IPriceListRepository priceLists,
        ITaxRepository taxes,
        IUnitRepository units,
        IStockLevelRepository levels,
        IStockMovementRepository movements,
        IWarehouseRepository warehouses,
        IClock clock,
        IPosSession session,
        ILogger<MikroStockPullService> logger)
    {
        _uow = uow;
        _store = store;
        _protector = protector;
        _api = api;
        _products = products;
        _barcodes = barcodes;
        _prices = prices;
        _priceLists = priceLists;
        _taxes = taxes;
        _units = units;
        _levels = levels;
        _movements = movements;
        _warehouses = warehouses;
        _clock = clock;
        _session = session;
        _logger = logger;
    }

    /// <summary>
    /// Bir şube için stok çekme çalışmasını başlatır ve sonuçlanan çalışma kaydını döndürür.
    /// </summary>
    public async Task<Result<MikroSyncRun>> RunAsync(Guid branchId, string trigger, CancellationToken ct = default)
    {
        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        // Settings are read in a rollback-only transaction, and Enabled is checked here as well,
        // so a call for a disabled branch fails with a validation error instead of pulling.
        MikroSettings? settings;
        try
        {
            settings = await _store.GetSettingsAsync(branchId, _protector, ct).ConfigureAwait(false);
        }
        finally
        {
            await _uow.RollbackAsync().ConfigureAwait(false); // yalnız okuma transaction'ı
        }

        if (settings is null || !settings.Enabled)
            return Result.Failure<MikroSyncRun>(Error.Validation("Mikro entegrasyonu etkin değil."));
        if (!settings.HasConnection)
            return Result.Failure<MikroSyncRun>(Error.Validation("Mikro bağlantı ayarları eksik."));

        // Çift başlatmayı önle: advisory lock alınmadan çalışma kaydı
        // açılmaz ve senkronizasyon başlamaz.
        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        bool locked;
        try
        {
            locked = await _store.TryLockAsync(LockName, ct).ConfigureAwait(false);
        }
        finally
        {
            await _uow.RollbackAsync().ConfigureAwait(false); // oturum kilidi tutuluyor
        }
        // A false result means another pull holds the lock. The call then returns Conflict before
        // any run row is written and before the try whose finally unlocks, so a lock this call
        // does not own is never released.
        if (!locked)
            return Result.Failure<MikroSyncRun>(Error.Conflict("Başka bir Mikro stok çekme işlemi sürüyor."));

        // Counters and Status on this object are changed by PullAsync and the catch blocks below,
        // then persisted once by FinishAsync.
        var run = new MikroSyncRun
        {
            Id = Guid.NewGuid(),
            BranchId = branchId,
            Kind = "stok_cek",
            TriggerKind = trigger,
            Status = "running",
            StartedAtUtc = Now()
        };
        var issues = new List<MikroPullIssue>();

        // Her yol önce run satırını kapatır, sonra lock'u bırakır.
        try
        {
            // Marking stale runs as failed and inserting the new run commit together. An exception
            // here bypasses the inner catches and reaches the outer finally, which still closes
            // the run and unlocks.
            await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
            try
            {
                // Sahipsiz kalmış "running" satırlar failed'a çekilir.
                await _store.FailStaleRunsAsync(Now(), Now(), ct).ConfigureAwait(false);
                await _store.InsertRunAsync(run, Now(), _session.UserId, ct).ConfigureAwait(false);
                await _uow.CommitAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                await _uow.RollbackAsync().ConfigureAwait(false); // commit edilmediyse geri al
            }

            try
            {
                await PullAsync(settings, run, issues, ct).ConfigureAwait(false);
                run.Status = "completed"; // uyarılı da completed; hata sayıları sinyali verir
            }
            catch (OperationCanceledException)
            {
                // Cancellation is recorded on the run and then rethrown, so the caller sees the
                // exception while the outer finally still closes the run and releases the lock.
                run.Status = "failed";
                Add(issues, "", "error", "İşlem iptal edildi.");
                run.ErrorCount++;
                throw;
            }
            catch (MikroTransportException tex)
            {
                // Transport and fatal errors end the run as failed but are returned as a
                // successful Result carrying that run, so callers read run.Status and ErrorCount.
                run.Status = "failed";
                run.ErrorCount++;
                Add(issues, "", "error", tex.Message);
            }
            catch (MikroPullFatalException fex)
            {
                run.Status = "failed";
                run.ErrorCount++;
                Add(issues, "", "error", fex.Message);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Mikro stok çekme beklenmeyen hata");
                run.Status = "failed";
                run.ErrorCount++;
                Add(issues, "", "error", "Beklenmeyen hata: " + ex.Message);
            }

            return Result.Success(run);
        }
        finally
        {
            // FinishAsync runs before UnlockAsync, and both catch and log their own database
            // errors, so the lock release is attempted even when closing the run fails.
            await FinishAsync(run, issues).ConfigureAwait(false);
            await UnlockAsync().ConfigureAwait(false);
        }
    }

    /// <summary>Çalışma kaydını kapatır; DB sorunu olursa yalnızca loglanır.</summary>
    private async Task FinishAsync(MikroSyncRun run, List<MikroPullIssue> issues)
    {
        // A run still marked running here means an exception escaped before any status was set,
        // for example while inserting the run row, so the run is closed as failed.
        if (run.Status == "running") run.Status = "failed";
        // Only StoKod, Level and Message are serialized, as an array of objects; an empty issue
        // list becomes [].
        run.ErrorsJson = JsonSerializer.Serialize(issues.Select(i => new { i.StoKod, i.Level, i.Message }), Readable);
        try
        {
            // CancellationToken.None is used throughout so the run is closed even after the pull
            // was cancelled.
            await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, CancellationToken.None).ConfigureAwait(false);
            try
            {
                await _store.FinishRunAsync(run, Now(), CancellationToken.None).ConfigureAwait(false);
                await _uow.CommitAsync(CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                await _uow.RollbackAsync().ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Mikro çalıştırma kaydı kapatılamadı {RunId}", run.Id);
        }
    }

    /// <summary>Oturum advisory lock'u bırakılır.</summary>
    private async Task UnlockAsync()
    {
        try
        {
            // Unlocking gets its own rollback-only transaction; a failure is logged as a warning
            // and never rethrown, so RunAsync's result is unaffected.
            await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, CancellationToken.None).ConfigureAwait(false);
            try
            {
                await _store.UnlockAsync(LockName, CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                await _uow.RollbackAsync().ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Mikro advisory lock bırakılamadı");
        }
    }

    /// <summary>
    /// STOKLAR ürünlerini sayfa sayfa çeker. Her sayfa, sunucunun döndürdüğü son
    /// sto_kod'dan sonrasını keyset'le okur; yan sorgular aynı aralıkla çalışır:
    ///   {son} &lt; kod ve kod &lt;= {son2}.
    /// </summary>
    private async Task PullAsync(MikroSettings s, MikroSyncRun run, List<MikroPullIssue> issues, CancellationToken ct)
    {
        var conn = s.ToConnection();

        // Hedef Pellenex verisi bir kez yüklenir.
        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        IReadOnlyList<Tax> allTaxes;
        IReadOnlyList<Unit> allUnits;
        Guid priceListId;
        string listCurrency;
        Guid? warehouseId;
        try
        {
            allTaxes = await _taxes.ListAsync(ct).ConfigureAwait(false);
            allUnits = await _units.ListAsync(ct).ConfigureAwait(false);
            // A configured PellenexPriceListId takes precedence over the default list. A missing
            // or deleted list aborts the whole run through MikroPullFatalException, which RunAsync
            // records as failed.
            var priceList = s.PellenexPriceListId is { } plId
                ? await _priceLists.GetByIdAsync(plId, ct).ConfigureAwait(false)
                : await _priceLists.GetDefaultAsync(ct).ConfigureAwait(false);
            if (priceList is null || priceList.IsDeleted)
                throw new MikroPullFatalException("Hedef Pellenex fiyat listesi bulunamadı.");
            priceListId = priceList.Id;
            listCurrency = priceList.Currency;
            // Without a default warehouse, warehouseId stays null, which turns quantity sync off
            // in UpsertOneAsync even when MiktarEsitle is set.
            warehouseId = (await _warehouses.GetDefaultAsync(ct).ConfigureAwait(false))?.Id;
        }
        finally
        {
            await _uow.RollbackAsync().ConfigureAwait(false);
        }

        // A custom StokSql replaces the default query, which reads up to 1000 active,
        // non-cancelled codes per page; rows lacking sto_kod are filtered out below and rows
        // lacking sto_isim are skipped.
        var stockSql = string.IsNullOrWhiteSpace(s.StokSql)
            ? "SELECT TOP 1000 sto_kod, sto_isim, sto_birim1_ad, sto_birim2_katsayi, sto_perakende_vergi "
              + "FROM STOKLAR WHERE sto_kod > {son} AND ISNULL(sto_iptal,0)=0 AND ISNULL(sto_pasif_fl,0)=0 "
              + "ORDER BY sto_kod"
            : s.StokSql;
        // A template without the {son} placeholder cannot move its window, so its single result
        // set is processed once and the loop stops after the first page.
        bool paged = stockSql.Contains("{son}", StringComparison.Ordinal);

        // Bilinçli olarak KEYSET (sto_kod > son) — OFFSET değil.
        string last = "";
        while (true)
        {
            ct.ThrowIfCancellationRequested();

            // The stock query gets null for the upper bound because only the side queries use
            // {son2}.
            MikroResponse first = await _api.SqlReadAsync(
                conn,
                MikroSql.Fill(stockSql, last, null, s.DepoNo, s.FiyatListeNo),
                ct).ConfigureAwait(false);
            if (first.IsError)
                throw new MikroPullFatalException("Stok sorgusu başarısız: " + (first.ErrorMessage ?? first.RawExcerpt));

            // Rows without a sto_kod are dropped, and when none remain the loop ends.
            var rows = first.Rows
                .Where(r => !string.IsNullOrWhiteSpace(MikroRow.Str(r, "sto_kod")))
                .ToList();
            if (rows.Count == 0) break; // aralık boş: tüm kodlar aktarıldı

            // Sorting is ordinal and done in memory, so processing order does not depend on the
            // server's collation.
            rows = rows.OrderBy(r => MikroRow.Str(r, "sto_kod"), StringComparer.Ordinal).ToList();
            // Sonraki aralığın alt sınırı, sunucunun yanıtta döndürdüğü son kod.
            string serverLast = MikroRow.Str(first.Rows.Last(r => !string.IsNullOrWhiteSpace(MikroRow.Str(r, "sto_kod"))), "sto_kod")!;
            // Yan sorguların üst sınırı da sunucunun döndürdüğü son kod.
            string rangeEnd = serverLast;

            // Yan veriler STOKLAR aralığıyla sınırlanır; her biri ayrı sorgudur.
            var barcodeRows = await ReadRangeAsync(conn,
                "SELECT bar_kodu, bar_stokkodu, bar_birimpntr, bar_master "
                + "FROM BARKOD_TANIMLARI WHERE bar_stokkodu > {son} AND bar_stokkodu <= {son2} "
                + "AND ISNULL(bar_iptal,0)=0",
                last, rangeEnd, s, ct).ConfigureAwait(false);
            var priceRows = await ReadRangeAsync(conn,
                // Genel (depo 0) ve seçili depo fiyatları; yalnız baz birim (sfiyat_birim_pntr=1).
                "SELECT sfiyat_stokkod, sfiyat_fiyati, sfiyat_deposirano FROM STOK_SATIS_FIYAT_LISTELERI "
                + "WHERE sfiyat_stokkod > {son} AND sfiyat_stokkod <= {son2} AND sfiyat_listesirano = {liste} "
                + "AND sfiyat_deposirano IN (0, {depo}) AND ISNULL(sfiyat_birim_pntr,1)=1 "
                + "AND ISNULL(sfiyat_iptal,0)=0",
                last, rangeEnd, s, ct).ConfigureAwait(false);
            // quantities stays null when MiktarEsitle is off, which UpsertOneAsync treats as no
            // quantity sync for the page.
            Dictionary<string, decimal>? quantities = null;
            if (s.MiktarEsitle)
            {
                string mvSql = string.IsNullOrWhiteSpace(s.MiktarSql)
                    ? "SELECT sth_stok_kod AS sto_kod, SUM(CASE WHEN sth_giris_depo_no = {depo} THEN sth_miktar ELSE 0 END) "
                      + "- SUM(CASE WHEN sth_cikis_depo_no = {depo} THEN sth_miktar ELSE 0 END) AS miktar "
                      + "FROM STOK_HAREKETLERI WHERE sth_stok_kod > {son} AND sth_stok_kod <= {son2} "
                      + "AND (sth_giris_depo_no = {depo} OR sth_cikis_depo_no = {depo}) "
                      + "AND ISNULL(sth_iptal,0)=0 GROUP BY sth_stok_kod"
                    : s.MiktarSql;
                var mvRows = await ReadRangeAsync(conn, mvSql, last, rangeEnd, s, ct).ConfigureAwait(false);
                quantities = new Dictionary<string, decimal>(StringComparer.Ordinal);
                foreach (var mr in mvRows)
                {
                    var k = MikroRow.Str(mr, "sto_kod");
                    var q = MikroRow.Num(mr, "miktar");
                    // Rows missing the key or a numeric miktar are ignored, and a duplicate key
                    // keeps the last value; a code missing from the dictionary gets no adjustment.
                    if (k is not null && q is not null) quantities[k] = q.Value;
                }
            }

            // Barcode rows are grouped by their exact bar_stokkodu and looked up later with the
            // trimmed sto_kod.
            var barcodesByKod = barcodeRows
                .GroupBy(r => MikroRow.Str(r, "bar_stokkodu") ?? "", StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);

            // Aynı stokta birden çok fiyat olabilir: depoya özel fiyat varsa onu,
            // yoksa genel fiyatı al; kod başına tek fiyat upsert edilir.
            var priceByKod = new Dictionary<string, decimal>(StringComparer.Ordinal);
            foreach (var g in priceRows.GroupBy(r => MikroRow.Str(r, "sfiyat_stokkod") ?? "", StringComparer.Ordinal))
            {
                // The ordering puts a row whose sfiyat_deposirano equals a non-zero DepoNo first.
                // With DepoNo 0 all rows rank equally and the first row returned wins. Example:
                // depot 0 at 10.00 and depot 3 at 12.00 with DepoNo 3 give 12.00.
                var val = MikroRow.Num(g.OrderByDescending(r =>
                        MikroRow.Num(r, "sfiyat_deposirano") == s.DepoNo && s.DepoNo != 0 ? 1 : 0).First(),
                    "sfiyat_fiyati");
                // A null price leaves the code out of priceByKod, so that product's price is not
                // touched.
                if (val is not null) priceByKod[g.Key] = val.Value;
            }

            foreach (var row in rows)
            {
                ct.ThrowIfCancellationRequested();
                var kod = MikroRow.Str(row, "sto_kod")!.Trim();
                try
                {
                    PullOutcome outcome = await UpsertOneAsync(s, row, kod,
                        barcodesByKod.GetValueOrDefault(kod),
                        priceByKod.TryGetValue(kod, out var p) ? p : null,
                        quantities is not null && quantities.TryGetValue(kod, out var q) ? q : null,
                        quantities is not null,
                        allTaxes, allUnits, priceListId, listCurrency, warehouseId, issues, ct).ConfigureAwait(false);
                    // Unchanged and Skipped outcomes both increase SkippedCount.
                    switch (outcome)
                    {
                        case PullOutcome.Added: run.AddedCount++; break;
                        case PullOutcome.Updated: run.UpdatedCount++; break;
                        default: run.SkippedCount++; break;
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // Ürün başına hata: uyar, devam et
                    run.ErrorCount++;
                    // ErrorCount rises for every failed product even after the issue list is full
                    // at MaxIssues; cancellation is rethrown above and so reaches RunAsync.
                    Add(issues, kod, "error", ex.Message);
                    _logger.LogWarning(ex, "Mikro ürün işlenemedi {StoKod}", kod);
                }
            }

            if (!paged) break; // şablon aralık değiştirmiyor → ilerleme yok, sonsuz döngü olmasın
            if (string.Equals(serverLast, last, StringComparison.Ordinal)) break; // ilerleme yok, sonsuz döngü olmasın
            last = serverLast;
            // Only the stock key moves the window; the side-query bounds are recomputed on each
            // page from last and serverLast.
            quantities = null;
        }
    }

    /// <summary>
    /// Bir yan veri sorgusunu (barkod/fiyat/miktar) sto_kod aralığı ({son}&lt;kod
    /// ve kod&lt;={son2}) parametreleriyle çalıştırır.
    /// </summary>
    private async Task<IReadOnlyList<IReadOnlyDictionary<string, JsonElement>>> ReadRangeAsync(
        MikroConnection conn, string template, string son, string son2, MikroSettings s, CancellationToken ct)
    {
        // A failed side query throws MikroPullFatalException, which stops the whole pull and not
        // just the current page.
        MikroResponse r = await _api.SqlReadAsync(
            conn,
            MikroSql.Fill(template, son, son2, s.DepoNo, s.FiyatListeNo),
            ct).ConfigureAwait(false);
        if (r.IsError)
            throw new MikroPullFatalException("Mikro sorgusu başarısız: " + (r.ErrorMessage ?? r.RawExcerpt));
        return r.Rows;
    }

    /// <summary>
    /// Bir stoğu Pellenex'ya upsert eder: sto_kod→ürün eşlemesi, fiyat,
    /// barkodlar, isteğe bağlı miktar eşitleme. Ürün-başı transaction.
    /// </summary>
    private async Task<PullOutcome> UpsertOneAsync(
        MikroSettings s,
        IReadOnlyDictionary<string, JsonElement> row,
        string kod,
        List<IReadOnlyDictionary<string, JsonElement>>? barcodeRows,
        decimal? mikroPrice,
        decimal? targetQty,
        bool syncQty,
        IReadOnlyList<Tax> allTaxes,
        IReadOnlyList<Unit> allUnits,
        Guid priceListId,
        string listCurrency,
        Guid? warehouseId,
        List<MikroPullIssue> issues,
        CancellationToken ct)
    {
        // Name, tax and unit are checked before any transaction opens, so a skipped row changes
        // nothing in the database.
        var name = (MikroRow.Str(row, "sto_isim") ?? "").Trim();
        if (name.Length == 0)
        {
            Add(issues, kod, "skip", "Stok adı boş.");
            return PullOutcome.Skipped;
        }

        // ResolveTax also receives FiyatKdvDahil; a null tax skips the row with the mapper's
        // message or a default one.
        var (tax, taxErr) = MikroMapper.ResolveTax(
            MikroRow.Str(row, "sto_perakende_vergi"), s.VergiEslesme, allTaxes, s.FiyatKdvDahil);
        if (tax is null)
        {
            Add(issues, kod, "skip", taxErr ?? "Vergi eşleşmedi.");
            return PullOutcome.Skipped;
        }

        // fellBack true means the Mikro unit name did not match and another unit was chosen; the
        // product is still imported, with a warning.
        var (unit, fellBack) = MikroMapper.ResolveUnit(MikroRow.Str(row, "sto_birim1_ad"), allUnits);
        if (unit is null)
        {
            Add(issues, kod, "skip", "Pellenex'da birim tanımı yok.");
            return PullOutcome.Skipped;
        }
        if (fellBack)
            Add(issues, kod, "warn", $"Birim '{MikroRow.Str(row, "sto_birim1_ad")}' bulunamadı, '{unit.Name}' kullanıldı.");

        var now = Now();
        bool changed = false;
        bool created = false;

        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // 1) Stok eşlemesi (yoksa Sku = sto_kod ile aranır)
            var map = await _store.GetMapAsync(new[] { kod }, ct).ConfigureAwait(false);
            // A mapping whose product id no longer resolves also leaves product null, so the SKU
            // lookup acts as the fallback.
            Product? product = null;
            if (map.TryGetValue(kod, out var prodId))
                product = await _products.GetByIdAsync(prodId, ct).ConfigureAwait(false);
            product ??= await _products.GetBySkuAsync(kod, ct).ConfigureAwait(false);

            if (product is null)
            {
                // Only new products take the resolved unit; existing products keep theirs.
                product = new Product
                {
                    Sku = kod,
                    Name = name,
                    UnitId = unit.Id,
                    TaxId = tax.Id,
                    IsActive = true
                };
                await _products.InsertAsync(product, ct).ConfigureAwait(false);
                changed = created = true;
            }
            else
            {
                // The well-known misc product is never overwritten from Mikro even when its SKU or
                // mapping matches this code; the explicit rollback closes the transaction before
                // the early return.
                if (product.Id == WellKnownIds.MiscProduct)
                {
                    await _uow.RollbackAsync(ct).ConfigureAwait(false);
                    Add(issues, kod, "skip", "Muhtelif ürünü Mikro'dan güncellenmez.");
                    return PullOutcome.Skipped;
                }
                if (product.Name != name || product.TaxId != tax.Id || !product.IsActive)
                {
                    // Birim mevcut üründe güncellenmez; yalnız ad, vergi ve aktiflik.
                    product.Name = name;
                    product.TaxId = tax.Id;
                    // A product that is inactive in Pellenex is reactivated whenever its name, tax
                    // or active flag differs.
                    product.IsActive = true;
                    await _products.UpdateAsync(product, ct).ConfigureAwait(false);
                    changed = true;
                }
            }

            // A mapping is inserted when none existed, including when the product was found by SKU
            // or newly created; otherwise its timestamp is refreshed.
            if (!map.ContainsKey(kod))
                await _store.InsertMapAsync(product.Id, kod, now, _session.UserId, ct).ConfigureAwait(false);
            else
                await _store.TouchMapAsync(kod, now, ct).ConfigureAwait(false);

            // 2) Fiyat (satış listesi) — değişmemişse aynı satır bırakılır
            if (mikroPrice is { } raw)
            {
                // The raw Mikro price is converted using FiyatKdvDahil and the resolved tax before
                // comparing, so a change of tax or of that flag can update the stored price even
                // when Mikro's value is unchanged.
                decimal amount = MikroMapper.ConvertPrice(raw, s.FiyatKdvDahil, tax);
                // Only the price active at now is compared; a differing amount is written onto
                // that existing row through UpdateAsync.
                var current = await _prices.GetActiveAsync(product.Id, priceListId, now, ct).ConfigureAwait(false);
                if (current is null)
                {
                    await _prices.InsertAsync(new Price
                    {
                        ProductId = product.Id,
                        PriceListId = priceListId,
                        Amount = amount,
                        Currency = listCurrency,
                        ValidFromUtc = now
                    }, ct).ConfigureAwait(false);
                    changed = true;
                }
                else if (current.Amount != amount)
                {
                    current.Amount = amount;
                    await _prices.UpdateAsync(current, ct).ConfigureAwait(false);
                    changed = true;
                }
            }

            // 3) Barkodlar (yalnız ekleme — mevcutlar ve Mikro'da silinenler
            //    Pellenex'da korunur). bar_birimpntr için katsayı uygulanamıyorsa
            //    barkod atlanır.
            if (barcodeRows is { Count: > 0 })
            {
                var existing = await _barcodes.ListByProductAsync(product.Id, ct).ConfigureAwait(false);
                bool hasPrimary = existing.Any(b => b.IsPrimary);
                // sto_birim2_katsayi becomes the pack quantity for barcodes with bar_birimpntr 2.
                // Example: katsayi 12 gives PackQuantity 12, while bar_birimpntr 3 or a missing or
                // zero katsayi skips the barcode with a warning.
                var katsayi = MikroRow.Num(row, "sto_birim2_katsayi");
                foreach (var br in barcodeRows)
                {
                    var code = (MikroRow.Str(br, "bar_kodu") ?? "").Trim();
                    // Empty codes and codes already on this product are skipped before the global
                    // ownership lookup.
                    if (code.Length == 0 || existing.Any(b => b.Code == code)) continue;

                    decimal unitPntr = MikroRow.Num(br, "bar_birimpntr") ?? 1;
                    decimal packQty = 1;
                    if (unitPntr != 1)
                    {
                        if (katsayi is { } k && k > 0 && unitPntr == 2)
                            packQty = k;
                        else
                        {
                            Add(issues, kod, "warn",
                                $"Barkod {code}: birim {unitPntr} için çevrim katsayısı yok, atlandı.");
                            continue;
                        }
                    }

                    // A code owned by another product is skipped with a warning, and one already
                    // owned by this product is skipped silently.
                    var owner = await _barcodes.GetByCodeAsync(code, ct).ConfigureAwait(false);
                    if (owner is not null && owner.ProductId != product.Id)
                    {
                        Add(issues, kod, "warn", $"Barkod {code} başka bir ürüne ait, atlandı.");
                        continue;
                    }
                    if (owner is not null) continue;

                    // A barcode becomes primary only when Mikro marks it master, its pack quantity
                    // is 1 and the product has no primary yet; hasPrimary is then set, so at most
                    // one new primary is added per call.
                    bool master = (MikroRow.Num(br, "bar_master") ?? 0) != 0;
                    await _barcodes.InsertAsync(new Barcode
                    {
                        ProductId = product.Id,
                        Code = code,
                        PackQuantity = packQty,
                        IsPrimary = master && !hasPrimary && packQty == 1
                    }, ct).ConfigureAwait(false);
                    if (master && !hasPrimary && packQty == 1) hasPrimary = true;
                    changed = true;
                }
            }

            // 4) Miktar eşitleme — hedef - mevcut farkı Adjustment hareketi olarak
            if (syncQty && targetQty is { } target && warehouseId is { } wh)
            {
                // Quantities are adjusted for the settings' branch and the default warehouse, and
                // a missing level row counts as 0.
                var branchId = s.BranchId;
                var level = await _levels.GetForUpdateAsync(branchId, product.Id, wh, ct).ConfigureAwait(false);
                decimal current = level?.Quantity ?? 0;
                // The delta is rounded to 4 decimals. Example: target 10 and current 7.5 post an
                // Adjustment of +2.5, target 3 and current 5 post -2, and a zero delta writes
                // nothing.
                decimal delta = decimal.Round(target - current, 4);
                if (delta != 0)
                {
                    await _movements.InsertAsync(new StockMovement
                    {
                        BranchId = branchId,
                        ProductId = product.Id,
                        WarehouseId = wh,
                        Type = StockMovementType.Adjustment,
                        Quantity = delta,
                        RefDocumentType = RefDocumentType.None,
                        Note = "Mikro stok eşitleme",
                        OccurredAtUtc = now,
                        CreatedBy = _session.UserId,
                        UpdatedBy = _session.UserId
                    }, ct).ConfigureAwait(false);
                    // RecomputeAsync is called after the movement insert and within the same
                    // transaction.
                    await _levels.RecomputeAsync(branchId, product.Id, wh, ct).ConfigureAwait(false);
                    changed = true;
                }
            }

            // All writes for this product commit together; any exception skips the commit, the
            // finally rolls everything back, and PullAsync counts the product as an error.
            await _uow.CommitAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            await _uow.RollbackAsync().ConfigureAwait(false);
        }

        // Example: a new product counts as Added whatever else changed, an existing product that
        // only gained a barcode counts as Updated, and one with no differences counts as
        // Unchanged.
        return created ? PullOutcome.Added : changed ? PullOutcome.Updated : PullOutcome.Unchanged;
    }

    /// <summary>
    /// SpecifyKind only relabels the clock value as UTC; it does not convert it.
    /// </summary>
    private DateTime Now() => DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc);

    private static void Add(List<MikroPullIssue> issues, string kod, string level, string message)
    {
        if (issues.Count < MaxIssues)
            issues.Add(new MikroPullIssue(kod, level, message));
    }
}
