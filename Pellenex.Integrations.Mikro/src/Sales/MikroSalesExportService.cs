/*
 * Runs one background export round per branch that pushes queued sales, refunds and customer
 * payments to Mikro and then runs the e-document queue. RunOnceAsync reads the settings, takes a
 * named application lock, tops up the queue and lists the due rows in one committed transaction,
 * then handles each row outside any transaction. For each row it optionally ensures the customer's
 * cari, builds the request with the kind-specific builder, claims the row as "sending", calls
 * Mikro and writes the outcome. Every status write passes the expected previous status, so a row
 * whose status changed in the meantime updates zero rows. The manual retry and mark-sent
 * operations reuse the same guarded status write.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Reporting;
using Pellenex.Domain.Catalog;
using Pellenex.Domain.Common;
using Pellenex.Domain.Parties;
using Pellenex.Domain.Sales;
using Pellenex.Integrations.Mikro.Api;
using Pellenex.Integrations.Mikro.Customers;
using Pellenex.Integrations.Mikro.EBelge;
using Pellenex.Integrations.Mikro.Persistence;
using Pellenex.Integrations.Mikro.Settings;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

using Microsoft.Extensions.Logging;

namespace Pellenex.Integrations.Mikro.Sales;

/// <summary>
/// Arkaplan gönderim turunu yürütür: kuyruk güvenceleme (ödenmiş-ama-yolda-olmayan satışları tarayıp
/// eksilerini kuyruğa alma), bekleyen hareketleri — varsa cari kaydı önce — Mikro'ya gönderme, "sending" takılı
/// kayıtları toparlama. Olay-güdümlü ek yok (SaleOperations'a dokunulmaz): periyodik döngü yeterli ve
/// Mikro kesintilerine karşı on-line ödemeyi asla bloke etmez.
/// </summary>
public sealed class MikroSalesExportService
{
    /// <summary>Deneme üst sınırı: aşılınca "basarisiz" kalır.</summary>
    public const int MaxAttempts = 5;

    /// <summary>Deneme gecikmeleri dakika (1/5/15/60/240).</summary>
    private static readonly int[] BackoffMinutes = [1, 5, 15, 60, 240];

    /// <summary>
    /// TryLockAsync and UnlockAsync must use this same name, or the lock taken at the start of a
    /// round would not be the one released at its end.
    /// </summary>
    private const string LockName = "mikro-satis-gonder";

    /// <summary>
    /// Shared unit of work: each method below opens it with BeginAsync and ends it with
    /// RollbackAsync in a finally block, after CommitAsync where a write must persist, so no
    /// transaction outlives the method even when it throws.
    /// </summary>
    private readonly IUnitOfWork _uow;
    private readonly MikroStore _store;
    private readonly ISecretProtector _protector;
    private readonly IMikroApiClient _api;
    private readonly IMikroCariResolver _cari;
    private readonly MikroCariService _cariService;
    private readonly MikroEdocService _edoc;
    private readonly ISaleRepository _sales;
    private readonly ISaleItemRepository _saleItems;
    private readonly IProductRepository _products;
    private readonly IRefundRepository _refunds;
    private readonly IRefundItemRepository _refundItems;
    private readonly ICustomerPaymentRepository _payments;
    private readonly ICustomerRepository _customers;
    private readonly IClock _clock;
    private readonly IPosSession _session;
    private readonly ILogger<MikroSalesExportService> _logger;

    public MikroSalesExportService(IUnitOfWork uow, MikroStore store, ISecretProtector protector, IMikroApiClient api,
        IMikroCariResolver cari, MikroCariService cariService, MikroEdocService edoc, ISaleRepository sales, ISaleItemRepository saleItems,
        IProductRepository products, IRefundRepository refunds, IRefundItemRepository refundItems, ICustomerPaymentRepository payments,
        ICustomerRepository customers, IClock clock, IPosSession session, ILogger<MikroSalesExportService> logger)
    {
        _uow = uow;
        _store = store;
        _protector = protector;
        _api = api;
        _cari = cari;
        _cariService = cariService;
        _edoc = edoc;
        _sales = sales;
        _saleItems = saleItems;
        _products = products;
        _refunds = refunds;
        _refundItems = refundItems;
        _payments = payments;
        _customers = customers;
        _clock = clock;
        _session = session;
        _logger = logger;
    }

    /// <summary>Üstel geri çekilme takvimi: 1., 2., … denemeden sonra ne kadar beklenecek. Tabloda saklanmaz, türetilir.</summary>
    public static DateTime NextAttempt(DateTime nowUtc, int attemptsSoFar) =>
        nowUtc.AddMinutes(BackoffMinutes[Math.Clamp(attemptsSoFar - 1, 0, BackoffMinutes.Length - 1)]);

    /// <summary>
    /// Bir tur: ayar okunur (okuma transaction'ı açık kalmaz); kapalıysa ya da gönderilecek bir koli yoksa
    /// HİÇ Mikro bağlantısı açılmadan çıkar. Güvence+teslim tek transaction'da ve uygulama kilidi altında; ağ
    /// çağrıları transaction DIŞINDA, kayıt başına okuma→gönder→yaz döngüsüyle.
    /// </summary>
    public async Task<int> RunOnceAsync(Guid branchId, int batch, CancellationToken ct = default)
    {
        // The settings read gets its own transaction, and that transaction is always rolled back,
        // so the early exits below leave nothing open.
        await _uow.BeginAsync(ct: ct).ConfigureAwait(false);
        MikroSettings? s;
        try { s = await _store.GetSettingsAsync(branchId, _protector, ct).ConfigureAwait(false); }
        finally { await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false); } // transaction'ı kesinlikle sonlandır

        // Disabled or unconfigured branches return 0 before any lock, queue work or network call.
        if (s is null || !s.Enabled || !s.HasConnection)
            return 0;

        // Gönderilecek hareket kolileri (iade özelliği satış gönderimine bağlı).
        var sendSales = s.SatisGonder;
        // Refunds only go out when sales do too, so a refund never reaches Mikro through this
        // round while its sale cannot.
        var sendRefunds = s.IadeGonder && s.SatisGonder;
        var sendPayments = s.TahsilatGonder;
        if (!sendSales && !sendRefunds && !sendPayments)
            return 0;

        // Perakende cari kodu satış/iade için zorunlu; ayar boşsa hiçbir şey kuyruğa alınmaz.
        if ((sendSales || sendRefunds) && string.IsNullOrWhiteSpace(s.PerakendeCariKodu))
            return 0;

        // The lock is taken only after the cheap checks; if another process holds it, the round
        // returns 0 without touching the queue.
        if (!await TryLockAsync(ct).ConfigureAwait(false))
            return 0; // başka süreç gönderiyor

        // The try/finally releases the lock even when a send throws or the token is cancelled.
        try
        {
            await _uow.BeginAsync(ct: ct).ConfigureAwait(false);
            IReadOnlyList<MikroSalesExport> due;
            try
            {
                // A single timestamp is used for recovery, enqueueing and the due query, so they
                // all agree on "now".
                var now = Now();
                // When no start time is configured, since equals now.
                var since = s.SatisBaslangicUtc ?? now;
                // The cutoff for rows stuck in "sending" is twice the timeout plus 60 seconds, so
                // TimeoutSn 30 gives a cutoff 120 seconds before now.
                await _store.MarkStaleSendingUnknownAsync(now.AddSeconds(-(s.TimeoutSn * 2 + 60)), now, ct).ConfigureAwait(false);
                if (sendSales)
                    await _store.EnqueueNewSalesAsync(branchId, since, now, batch, ct).ConfigureAwait(false);
                if (sendRefunds)
                {
                    await _store.EnqueueNewRefundsAsync(branchId, since, now, batch, ct).ConfigureAwait(false);
                    await _store.AnnotateHeldRefundsAsync(branchId, now, ct).ConfigureAwait(false);
                }
                if (sendPayments)
                    await _store.EnqueueNewPaymentsAsync(branchId, since, now, batch, ct).ConfigureAwait(false);

                // The due list is capped at batch rows and passed MaxAttempts; it is read in the
                // same transaction as the enqueue calls above, so it can see the rows they just
                // added.
                due = await _store.ListDueExportsAsync(branchId, now, MaxAttempts, batch, ct).ConfigureAwait(false);
                // The commit keeps the recovery and enqueue writes; the finally rollback then only
                // closes the transaction.
                await _uow.CommitAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            }

            var processed = 0;
            // Rows are sent one by one with no transaction open, and each send commits its own
            // status writes.
            foreach (var export in due)
            {
                ct.ThrowIfCancellationRequested();
                // Rows whose kind is switched off are skipped without a write and are not counted
                // in processed.
                if (export.Kind == "sale" && !sendSales) continue;
                if (export.Kind == "refund" && !sendRefunds) continue;
                if (export.Kind == "payment" && !sendPayments) continue;
                // Failures that SendOneAsync does not catch propagate out of the loop and end the
                // round; the outer finally still releases the lock.
                await SendOneAsync(s, export, ct).ConfigureAwait(false);
                processed++;
            }

            // E-belge kuyruğu da aynı turda işlenir.
            processed += await _edoc.RunOnceAsync(s, batch, ct).ConfigureAwait(false);
            // The count covers the rows handed to SendOneAsync plus whatever the e-document run
            // reports.
            return processed;
        }
        finally
        {
            await UnlockAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Per-row pipeline: cari check, build, claim as "sending", network call, outcome write. Each
    /// step that fails writes its status and returns, so the next step only runs after the previous
    /// one succeeded.
    /// </summary>
    private async Task SendOneAsync(MikroSettings s, MikroSalesExport e, CancellationToken ct)
    {
        // Cari önce (kısmi başarı güvenli: yeniden denemede cari zaten var sayılır) — başarısızlık faturayı da düşürür.
        if (s.CariGonder && e.Kind != "refund") // iadede cari her koşulda orijinal faturanınki
        {
            // Refund rows never reach this lookup because of the condition above; a row with no
            // linked customer skips the cari step entirely.
            var customerId = await CustomerIdOfAsync(e, ct).ConfigureAwait(false);
            if (customerId is not null)
            {
                // EnsureCariAsync talks to Mikro before the document does, so a failed cari keeps
                // the document from going out against a missing account.
                var cari = await _cariService.EnsureCariAsync(s, customerId!.Value, ct).ConfigureAwait(false);
                if (cari.IsFailure)
                {
                    // The row stays in its listed status, with one more attempt and a backoff
                    // time.
                    await FailAsync(e, cari.Error.Message, ct).ConfigureAwait(false);
                    return; // faturayı da bu tur atla; sonrakinde dener
                }
            }
        }

        Outgoing outgoing;
        try
        {
            // A build failure comes from data that will not change by retrying, so it is handled
            // as permanent rather than with backoff.
            outgoing = await BuildAsync(s, e, ct).ConfigureAwait(false);
        }
        catch (MikroExportBuildException ex)
        {
            // This counts the attempt and sets the next try 100 years ahead, so only RetryAsync or
            // MarkSentAsync moves the row again.
            await TransitionAsync(e.Id, "failed", e.Status, 1, ex.Message, Now().AddYears(100), ct: ct).ConfigureAwait(false);
            return;
        }

        // The claim moves the row from its listed status to "sending", adds the attempt and stores
        // the request JSON. A result of 0 means the status changed after the due list was read, so
        // nothing is sent.
        if (await TransitionAsync(e.Id, "sending", e.Status, 1, null, null, requestJson: outgoing.RequestJson, ct: ct).ConfigureAwait(false) == 0)
            return; // başkası aldı

        MikroResponse resp;
        try
        {
            // Send is the delegate captured by the builder, so the request sent is exactly the one
            // whose JSON was stored in the claim.
            resp = await outgoing.Send(ct).ConfigureAwait(false); // çağrı hiçbir zaman transaction içinde değil
        }
        catch (MikroTransportException ex)
        {
            // A transport failure leaves it unclear whether Mikro saved the document, so the row
            // becomes "unknown" with no next time instead of being retried automatically.
            _logger.LogWarning("Mikro {Kind} gönderimi belirsiz {RefId}: {Message}", e.Kind, e.RefId, ex.Message);
            // CancellationToken.None: durum yazımı iptalle kesilmesin — aksi halde satır 'sending' kalırdı.
            await TransitionAsync(e.Id, "unknown", "sending", 0,
                ex.Message + " Mikro'da kontrol edin.", null, ct: CancellationToken.None).ConfigureAwait(false);
            return;
        }

        // An error answer from Mikro is treated as a definite rejection and goes into the retry
        // schedule.
        if (resp.IsError)
        {
            // e.Attempts is the value read before the claim's increment. Attempts 0 gives 1, which
            // waits 1 minute; attempts 3 gives 4, which waits 60 minutes; attempts 4 gives 5,
            // which is not below MaxAttempts, so next is null and the row stays failed.
            var nextAttempts = e.Attempts + 1;
            var next = nextAttempts < MaxAttempts ? NextAttempt(Now(), nextAttempts) : (DateTime?)null; // null = "basarisiz" kalır
            await TransitionAsync(e.Id, "failed", "sending", 0, resp.ErrorMessage ?? resp.RawExcerpt, next, ct: CancellationToken.None).ConfigureAwait(false);
            return;
        }

        // Completion takes no token: once Mikro has accepted the document, its result must be
        // recorded.
        await CompleteSendAsync(e, resp, outgoing).ConfigureAwait(false);
    }

    /// <summary>
    /// Records the document number, GUID and series on the row, then settles the e-document state
    /// of sales that carry a plan.
    /// </summary>
    private async Task CompleteSendAsync(MikroSalesExport e, MikroResponse resp, Outgoing outgoing)
    {
        // Mikro belgeyi kaydetti → gönderildi
        await TransitionAsync(e.Id, "sent", "sending", 0, null, null, resp.DocumentNo, resp.DocumentGuid, evrakSeri: outgoing.EvrakSeri, ct: CancellationToken.None).ConfigureAwait(false);
        // Only sales carry an e-document plan. Outgoing.Edoc is null when EbelgeMikro is off.
        if (e.Kind == "sale" && outgoing.Edoc is not null)
        {
            // This second transaction starts only after "sent" is committed, so a failure here
            // leaves the row sent with its e-document state unchanged.
            await _uow.BeginAsync(ct: CancellationToken.None).ConfigureAwait(false);
            try
            {
                // A required e-document is queued for the e-document run; otherwise the row is
                // closed with "gerekmiyor".
                if (outgoing.Edoc.Required)
                    await _store.RequestEdocAsync(e.Id, outgoing.Edoc.Kind, Now(), CancellationToken.None).ConfigureAwait(false);
                else // e-belge gerekmiyor → kayıt kapanır
                    await _store.SetEdocAsync(e.Id, "gerekmiyor", null, null, null, null, null, 0, null, Now(), CancellationToken.None).ConfigureAwait(false);
                // Commit is required; without it the finally rollback would discard the e-document
                // write.
                await _uow.CommitAsync(CancellationToken.None).ConfigureAwait(false);
            }
            finally { await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false); }
        }
    }

    /// <summary>
    /// Used before any claim, so this write both changes the status and adds the attempt, guarded
    /// on the row's listed status; backoff works as in the error path of SendOneAsync.
    /// </summary>
    private async Task FailAsync(MikroSalesExport e, string message, CancellationToken ct)
    {
        var nextAttempts = e.Attempts + 1;
        var next = nextAttempts < MaxAttempts ? NextAttempt(Now(), nextAttempts) : (DateTime?)null;
        await TransitionAsync(e.Id, "failed", e.Status, 1, message, next, ct: ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Payments take the customer from the payment record and sales from the linked sale; any
    /// missing record or link yields null, which skips the cari step.
    /// </summary>
    private async Task<Guid?> CustomerIdOfAsync(MikroSalesExport e, CancellationToken ct)
    {
        await _uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try
        {
            // The read-only transaction is always rolled back.
            return e.Kind == "payment"
                ? (await _payments.GetByIdAsync(e.RefId, ct).ConfigureAwait(false))?.CustomerId
                : e.SaleId is { } saleId ? (await _sales.GetByIdAsync(saleId, ct).ConfigureAwait(false))?.CustomerId : null;
        }
        finally { await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false); }
    }

    /// <summary>Hareket türüne göre Mikro isteğini kurar.</summary>
    private async Task<Outgoing> BuildAsync(MikroSettings s, MikroSalesExport e, CancellationToken ct) =>
        e.Kind switch
        {
            "refund" => await BuildRefundAsync(s, e, ct).ConfigureAwait(false),
            "payment" => await BuildPaymentAsync(s, e, ct).ConfigureAwait(false),
            _ => await BuildSaleAsync(s, e, ct).ConfigureAwait(false),
        };

    /// <summary>
    /// Satışı Mikro faturasına çevirir (veri toplama transaction'da; ağ çağrısı dışarıda).
    /// Ödenmemiş/iptal satış ve faturalanacak kalemi olmayan satış → kalıcı hata.
    /// </summary>
    private async Task<Outgoing> BuildSaleAsync(MikroSettings s, MikroSalesExport e, CancellationToken ct)
    {
        // Everything the invoice needs is gathered inside a read-only transaction that is always
        // rolled back. The e-document planning and the Mikro call come afterwards, outside it.
        await _uow.BeginAsync(ct: ct).ConfigureAwait(false);
        Sale sale;
        Customer? customer;
        IReadOnlyList<MikroInvoiceLine> lines;
        string cariKodu;
        DateOnly date;
        Pellenex.Integrations.Mikro.EBelge.EdocPlan edoc;
        try
        {
            sale = await _sales.GetByIdAsync(e.RefId, ct).ConfigureAwait(false) ?? throw new MikroExportBuildException("Satış bulunamadı.");
            // Only Paid and Refunded sales, the ones EnqueueNewSalesAsync queues, are invoiced (a
            // refund goes after its sale). Every other status fails permanently.
            if (sale.Status is not (SaleStatus.Paid or SaleStatus.Refunded))
                throw new MikroExportBuildException($"Satış ödenmiş durumda değil ({sale.Status}); iptal/açık satışlar gönderilmez.");

            // Every item needs its product; one missing product fails the whole sale, while a
            // product with a null Sku is passed on as it is.
            var items = await _saleItems.ListBySaleAsync(sale.Id, ct).ConfigureAwait(false);
            var withSku = new List<(SaleItem Item, string? Sku)>();
            foreach (var item in items)
            {
                var product = await _products.GetByIdAsync(item.ProductId, ct).ConfigureAwait(false);
                if (product is null) throw new MikroExportBuildException("Ürün bulunamadı: " + item.ProductNameSnapshot);
                withSku.Add((item, product.Sku));
            }
            // BuildLines receives the sale's grand total with the lines; an empty result fails
            // permanently.
            lines = MikroInvoiceBuilder.BuildLines(withSku, sale.GrandTotal);
            if (lines.Count == 0) throw new MikroExportBuildException("Faturalanacak kalem yok (tümü ikram/sıfır tutarlı).");

            // The sale resolver is used here, whereas payments resolve by customer id.
            cariKodu = await _cari.ResolveAsync(sale, s, ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(cariKodu))
                throw new MikroExportBuildException("Cari kodu çözülemedi.");

            // customer stays null when the sale has no linked customer.
            customer = sale.CustomerId is { } cid ? await _customers.GetByIdAsync(cid, ct).ConfigureAwait(false) : null;
            // The document date uses the close time, and falls back to the open time for a sale
            // that was never closed.
            date = LocalDate(sale.ClosedAtUtc ?? sale.OpenedAtUtc);
        }
        finally
        {
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }

        // Planning runs after the rollback, with no transaction of this method open.
        edoc = await _edoc.PlanAsync(s, e, sale, customer!, ct).ConfigureAwait(false);
        var doc = MikroInvoiceBuilder.BuildDocument(sale, lines, s, cariKodu, date, edoc.Header);
        var json = System.Text.Json.JsonSerializer.Serialize(doc);
        // The plan is attached only when EbelgeMikro is on, which is the null check
        // CompleteSendAsync relies on.
        return new Outgoing(json, ct2 => _api.SaveInvoiceAsync(s.ToConnection(), [doc], ct2), s.EvrakSeri, s.EbelgeMikro ? edoc : null);
    }

    /// <summary>
    /// İadeyi kendi Mikro iade faturasına çevirir; cari orijinal satışınkidir.
    /// </summary>
    private async Task<Outgoing> BuildRefundAsync(MikroSettings s, MikroSalesExport e, CancellationToken ct)
    {
        // Unlike the sale builder, the refund is built and serialized entirely inside the
        // read-only transaction, and there is no e-document plan.
        await _uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try
        {
            var refund = await _refunds.GetByIdAsync(e.RefId, ct).ConfigureAwait(false) ?? throw new MikroExportBuildException("İade bulunamadı.");
            // The original sale is needed because the refund is booked on that sale's cari.
            var original = await _sales.GetByIdAsync(refund.OriginalSaleId, ct).ConfigureAwait(false) ?? throw new MikroExportBuildException("İadenin orijinal satışı bulunamadı.");
            var items = await _refundItems.ListByRefundAsync(refund.Id, ct).ConfigureAwait(false);
            var withSku = new List<(RefundItem Item, string? Sku)>();
            foreach (var item in items)
            {
                var product = await _products.GetByIdAsync(item.ProductId, ct).ConfigureAwait(false);
                if (product is null) throw new MikroExportBuildException("Ürün bulunamadı: " + item.ProductNameSnapshot);
                withSku.Add((item, product.Sku));
            }
            // Lines are balanced against the refund's own grand total, not the original sale's.
            var lines = MikroInvoiceBuilder.BuildLines(withSku, refund.GrandTotal);
            if (lines.Count == 0) throw new MikroExportBuildException("İade edilecek kalem yok.");
            var cariKodu = await _cari.ResolveAsync(original, s, ct).ConfigureAwait(false); // iade de orijinal faturanın carisine düşer
            if (string.IsNullOrWhiteSpace(cariKodu)) throw new MikroExportBuildException("Cari kodu çözülemedi.");

            // The document date comes from the refund's issue time, converted to the local date.
            var doc = MikroInvoiceBuilder.BuildRefundDocument(refund, lines, s, cariKodu, LocalDate(refund.IssuedAtUtc));
            var json = System.Text.Json.JsonSerializer.Serialize(doc);
            return new Outgoing(json, ct2 => _api.SaveInvoiceAsync(s.ToConnection(), [doc], ct2), s.EvrakSeri, null);
        }
        finally { await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false); }
    }

    /// <summary>Tahsilatı Mikro'daki tahsilat makbuzuna çevirir.</summary>
    private async Task<Outgoing> BuildPaymentAsync(MikroSettings s, MikroSalesExport e, CancellationToken ct)
    {
        await _uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try
        {
            // Payments need a customer cari of their own; the retail cari code is not used as a
            // fallback.
            var payment = await _payments.GetByIdAsync(e.RefId, ct).ConfigureAwait(false) ?? throw new MikroExportBuildException("Tahsilat bulunamadı.");
            var cariKodu = await _cari.ResolveCustomerAsync(payment.CustomerId, ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(cariKodu))
                throw new MikroExportBuildException("Müşterinin Mikro cari kodu yok (cari çekin ya da 'yeni cari gönder' ayarını açın).");

            // A blank method is read as "Cash", so the setup needs a KasaKodlari entry keyed
            // "Cash" for such payments.
            var method = string.IsNullOrWhiteSpace(payment.Method) ? "Cash" : payment.Method;
            if (!s.KasaKodlari.TryGetValue(method, out var kasaKodu) || string.IsNullOrWhiteSpace(kasaKodu))
                throw new MikroExportBuildException("'" + method + "' ödeme yöntemi için Mikro kasa kodu ayarlı değil.");

            // The receipt date is the local date of the payment time.
            var line = MikroInvoiceBuilder.BuildTahsilatLine(payment.Amount, cariKodu, kasaKodu, s, LocalDate(payment.PaidAtUtc));
            // The prefix "Pellenex tahsilat - " is 20 characters, so at most 30 characters of the
            // note reach Mikro.
            var note = Truncate("Pellenex tahsilat" + (string.IsNullOrWhiteSpace(payment.Note) ? "" : " - " + payment.Note), 50);
            // The stored request JSON holds only the receipt line; the note is sent separately.
            var json = System.Text.Json.JsonSerializer.Serialize(line);
            return new Outgoing(json, ct2 => _api.SaveTahsilatAsync(s.ToConnection(), line, note, ct2), s.EvrakSeri, null);
        }
        finally { await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false); }
    }

    /// <summary>UTC damgayı yerel belge tarihine çevirir.</summary>
    private static DateOnly LocalDate(DateTime utc)
    {
        // The time zone comes from the reporting resolver, so invoice dates match report periods.
        // A late-evening UTC stamp can therefore land on the next local day.
        var tz = Pellenex.Application.Services.Reporting.PeriodResolver.FindTimeZone(null).Value;
        // SpecifyKind marks the stamp as UTC, because ConvertTimeFromUtc rejects values whose Kind
        // is Local.
        return DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), tz));
    }

    /// <summary>
    /// Cuts to the first max characters, so "abc" with max 2 gives "ab"; shorter strings are
    /// returned unchanged.
    /// </summary>
    private static string Truncate(string v, int max) => v.Length <= max ? v : v[..max];

    /// <summary>Durum geçişini kendi transaction'ında yazar; etkilenen satır sayısını döner.</summary>
    private async Task<int> TransitionAsync(Guid id, string status, string from, int attemptsDelta, string? error, DateTime? next, string? evrakNo = null, string? guid = null, string? requestJson = null, CancellationToken ct = default, string? evrakSeri = null)
    {
        // Each status change commits in its own short transaction, so a later failure in the same
        // send cannot undo it.
        await _uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try
        {
            // The write is stamped with the current UTC time and the session's user id. The
            // returned count is 0 when the row is no longer in the from status.
            var n = await _store.SetExportStatusAsync(id, status, from, attemptsDelta, error, next, evrakNo, guid, requestJson, Now(), _session.UserId, ct, evrakSeri).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return n;
        }
        finally { await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false); }
    }

    /// <summary>Başarısız/belirsiz kaydı yeniden gönderim kuyruğuna alır.</summary>
    public async Task<Result<MikroSalesExport>> RetryAsync(Guid id, CancellationToken ct = default) =>
        await ManualAsync(id, ["failed", "unknown"], "pending", "Elle yeniden gönderime alındı.", ct).ConfigureAwait(false);

    /// <summary>Satışın gönderim kaydını yeniden gönderim kuyruğuna alır.</summary>
    public async Task<Result<MikroSalesExport>> RetrySaleAsync(Guid saleId, CancellationToken ct = default)
    {
        // Looks up the export row of the sale; the actual requeue goes through RetryAsync.
        await _uow.BeginAsync(ct: ct).ConfigureAwait(false);
        MikroSalesExport? row;
        try { row = await _store.GetSaleExportAsync(saleId, ct).ConfigureAwait(false); }
        finally { await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false); }
        // A sale with no export row fails with NotFound instead of creating one.
        return row is null ? Result.Failure<MikroSalesExport>(Error.NotFound("Satışın Mikro gönderim kaydı")) : await RetryAsync(row.Id, ct).ConfigureAwait(false);
    }

    /// <summary>Kayıt Mikro'da doğrulandıysa yeniden göndermeden gönderildi olarak işaretler.</summary>
    public async Task<Result<MikroSalesExport>> MarkSentAsync(Guid id, CancellationToken ct = default) =>
        await ManualAsync(id, ["failed", "unknown", "pending"], "sent", "Elle gönderildi olarak işaretlendi.", ct).ConfigureAwait(false);

    /// <summary>
    /// Read, check, write and reread share one flow. The write is guarded on the status just read,
    /// so a background send that moved the row in between makes it return a conflict instead of
    /// overwriting.
    /// </summary>
    private async Task<Result<MikroSalesExport>> ManualAsync(Guid id, string[] allowedFrom, string to, string note, CancellationToken ct)
    {
        await _uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try
        {
            var row = await _store.GetExportAsync(id, ct).ConfigureAwait(false);
            if (row is null) return Result.Failure<MikroSalesExport>(Error.NotFound("Gönderim kaydı"));
            // Only the listed source statuses are allowed; anything else is rejected without a
            // write.
            if (!allowedFrom.Contains(row.Status)) return Result.Failure<MikroSalesExport>(Error.Conflict($"'{row.Status}' durumundaki kayıt bu işleme uygun değil."));
            // A manual change does not count as an attempt and clears the next-attempt time.
            var n = await _store.SetExportStatusAsync(id, to, row.Status, 0, note, null, null, null, null, Now(), _session.UserId, ct, null).ConfigureAwait(false);
            if (n == 0) return Result.Failure<MikroSalesExport>(Error.Conflict("Kayıt aynı anda değişti, yenileyip tekrar deneyin."));
            // The reset runs before the commit, so the status change and the reset persist
            // together.
            if (to == "pending") await _store.ResetAttemptsAsync(id, ct).ConfigureAwait(false); // elle açılan kayıt sonsuz geri çekilmesin
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            // A new transaction rereads the committed row so the caller gets its current state;
            // the finally rollback closes it.
            await _uow.BeginAsync(ct: ct).ConfigureAwait(false);
            var fresh = await _store.GetExportAsync(id, ct).ConfigureAwait(false);
            // fresh is expected to exist because the row was just updated.
            return Result.Success(fresh!);
        }
        finally { await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false); }
    }

    /// <summary>
    /// Returns the store's answer; false makes RunOnceAsync return 0 without sending.
    /// </summary>
    private async Task<bool> TryLockAsync(CancellationToken ct)
    {
        await _uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try { return await _store.TryLockAsync(LockName, ct).ConfigureAwait(false); }
        finally { await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false); }
    }

    /// <summary>
    /// Never throws: a failed unlock is only logged, so it cannot replace the round's result or its
    /// original exception.
    /// </summary>
    private async Task UnlockAsync()
    {
        try
        {
            await _uow.BeginAsync(ct: CancellationToken.None).ConfigureAwait(false);
            try { await _store.UnlockAsync(LockName, CancellationToken.None).ConfigureAwait(false); }
            finally { await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false); }
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Mikro satış kilidi bırakılamadı"); }
    }

    /// <summary>
    /// Forces the clock value to UTC kind, so the time zone conversion and stored stamps treat it
    /// as UTC.
    /// </summary>
    private DateTime Now() => DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc);

    /// <summary>
    /// Carries the serialized request stored at claim time, the delegate that performs the call,
    /// the document series written on success and the optional e-document plan, which only sales
    /// carry.
    /// </summary>
    private sealed record Outgoing(string RequestJson, Func<CancellationToken, Task<MikroResponse>> Send, string EvrakSeri, EdocPlan? Edoc);
}
