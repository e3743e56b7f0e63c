/*
 * Maps the printing HTTP API: network printer discovery, per-branch printer definitions and
 * fallback links, test prints, receipt template storage and preview, a printer health alert list,
 * and print-job listing, resolution and reprint. Handlers that touch stored printers or print jobs
 * filter or check them against the session's branch and answer 404 for rows of another branch.
 * Where a handler uses IUnitOfWork directly it begins the transaction itself and commits or rolls
 * back on every path, including early returns. Failover descriptions and checks go through
 * PrinterFailoverPolicy, and health changes from PrinterHealthRegistry are pushed out through
 * PrinterHealthNotifier. Each printer-changing route is wrapped with LockedOnBranch("printers").
 */
using System.Data;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;
using Pellenex.Api.Auth;
using Pellenex.Api.Bootstrap;
using Pellenex.Application.Abstractions;
using Pellenex.Api.Printing;
using Pellenex.Application.Abstractions.Printing;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Printing;
using Pellenex.Application.Services.Sales;
using Pellenex.Application.Services.Setup;
using Pellenex.Domain.Kitchen;
using Pellenex.Domain.Printing;

namespace Pellenex.Api.Endpoints;

/// <summary>
/// Static holder for one extension method; the private helpers at the bottom serve only the preview
/// route.
/// </summary>
public static class PrintingEndpoints
{
    /// <summary>
    /// Registers the main printing group, a separate alerts route on the root builder and a jobs
    /// group, then returns the same builder so registration calls can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapPrintingEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route in this group needs an authenticated user, a valid license and the
        // printer.manage capability.
        var group = app.MapGroup("/api/v1/printing")
            .RequireAuthorization()
            .RequireValidLicense()
            .RequireCapability("printer.manage");

        // No unit of work here; each scan result is projected into a DTO whose transport is always
        // labelled Tcp.
        group.MapGet("/discover/network", async (NetworkPrinterScanner scanner, CancellationToken ct) =>
        {
            var found = await scanner.ScanAsync(ct);
            return Results.Ok(found.Select(p =>
                new DiscoveredPrinterDto(p.Address, p.Port, p.HostName, "Tcp")).ToList());
        });

        group.MapGet("/printers", async (
            IUnitOfWork uow,
            IPrinterRepository repo,
            IPosSession session,
            PrinterHealthRegistry health,
            CancellationToken ct) =>
        {
            // The transaction is opened only to read, and the finally block always rolls it back,
            // so nothing is ever committed from this route.
            await uow.BeginAsync(IsolationLevel.ReadCommitted, ct);
            try
            {
                var list = await repo.ListByBranchAsync(session.BranchId, ct);
                // Describe gets the whole branch list and the health registry, so each printer's
                // failover status is worked out against the same loaded snapshot.
                return Results.Ok(list.Select(p => PrinterDto.From(p, PrinterFailoverPolicy.Describe(p, list, health))).ToList());
            }
            finally { await uow.RollbackAsync(ct); }
        });

        // Yazıcı tanımı HQ'dan akış — kasadan yazıcı eklenmez/değiştirilmez/silinmez.
        group.MapPost("/printers", async (
            PrinterRequest req,
            IUnitOfWork uow,
            IPrinterRepository repo,
            IPosSession session,
            CancellationToken ct) =>
        {
            // Validation runs before a transaction is opened, so a rejected request never touches
            // the database.
            var hata = req.Dogrula();
            if (hata != null) return Results.BadRequest(new { error = hata });
            // Name and Target are trimmed, and the width is passed through
            // ReceiptTemplate.Normalize, the same step the template and preview routes use.
            var yazici = new Printer
            {
                BranchId = session.BranchId,
                StationId = req.StationId,
                Name = req.Name.Trim(),
                Role = req.ParseRole(),
                Transport = req.ParseTransport(),
                Target = req.Target.Trim(),
                Port = req.Port,
                WidthChars = ReceiptTemplate.Normalize(req.WidthChars),
                IsActive = req.IsActive
            };
            await uow.BeginAsync(IsolationLevel.ReadCommitted, ct);
            // Any exception rolls the insert back and is rethrown unchanged, so the caller sees
            // the original error.
            try { await repo.InsertAsync(yazici, ct); await uow.CommitAsync(ct); }
            catch { await uow.RollbackAsync(ct); throw; }
            return Results.Ok(PrinterDto.From(yazici));
        }).LockedOnBranch("printers");

        group.MapPut("/printers/{id:guid}", async (
            Guid id,
            PrinterRequest req,
            IUnitOfWork uow,
            IPrinterRepository repo,
            IPosSession session,
            CancellationToken ct) =>
        {
            var hata = req.Dogrula();
            if (hata != null) return Results.BadRequest(new { error = hata });
            await uow.BeginAsync(IsolationLevel.ReadCommitted, ct);
            try
            {
                var mevcut = await repo.GetByIdAsync(id, ct);
                // A printer of another branch gets the same 404 as a missing id, so ids outside
                // the branch cannot be told apart.
                if (mevcut is null || mevcut.BranchId != session.BranchId)
                {
                    // Returning early would leave the transaction open, so it is rolled back
                    // first.
                    await uow.RollbackAsync(ct);
                    return Results.NotFound(new { error = "Yazıcı bulunamadı." });
                }
                // All editable fields are overwritten from the request; FallbackPrinterId is not
                // touched here and changes only through the /fallback route or when the printer it
                // points to is deleted.
                mevcut.Name = req.Name.Trim();
                mevcut.StationId = req.StationId;
                mevcut.Role = req.ParseRole();
                mevcut.Transport = req.ParseTransport();
                mevcut.Target = req.Target.Trim();
                mevcut.Port = req.Port;
                mevcut.WidthChars = ReceiptTemplate.Normalize(req.WidthChars);
                mevcut.IsActive = req.IsActive;
                await repo.UpdateAsync(mevcut, ct);
                await uow.CommitAsync(ct);
                return Results.Ok(PrinterDto.From(mevcut));
            }
            catch { await uow.RollbackAsync(ct); throw; }
        }).LockedOnBranch("printers");

        group.MapDelete("/printers/{id:guid}", async (
            Guid id,
            IUnitOfWork uow,
            IPrinterRepository repo,
            IPosSession session,
            PrinterHealthRegistry health,
            PrinterHealthNotifier notifier,
            CancellationToken ct) =>
        {
            await uow.BeginAsync(IsolationLevel.ReadCommitted, ct);
            try
            {
                var silinecek = await repo.GetByIdAsync(id, ct);
                // A printer found under another branch is answered with 404 and nothing is
                // changed.
                if (silinecek is not null && silinecek.BranchId != session.BranchId)
                {
                    await uow.RollbackAsync(ct);
                    return Results.NotFound(new { error = "Yazıcı bulunamadı." });
                }
                // Bağlı zincirler birlikte bakılmalı: silme zincirde boşluk bırakmamalı.
                var subedekiler = await repo.ListByBranchAsync(session.BranchId, ct);
                // Every other printer of the branch that names this id as its fallback gets the
                // link cleared; these updates and the soft delete commit together, so a failure in
                // any of them rolls all of them back.
                foreach (var baglantili in subedekiler.Where(p => p.Id != id && p.FallbackPrinterId == id))
                {
                    baglantili.FallbackPrinterId = null;
                    await repo.UpdateAsync(baglantili, ct);
                }
                await repo.SoftDeleteAsync(id, ct);
                await uow.CommitAsync(ct);
                // Health state is dropped only after the commit, so a rolled-back delete keeps its
                // health entry; a returned change is published as a single-item batch.
                var geri = health.Forget(id, DateTime.UtcNow);
                if (geri != null) await notifier.PublishAsync([geri], ct);
                return Results.Ok(new { deleted = id });
            }
            catch { await uow.RollbackAsync(ct); throw; }
        }).LockedOnBranch("printers");

        // Yedek yazıcı ayarı: asıl tanımdan ayrı kısa akış.
        group.MapPut("/printers/{id:guid}/fallback", async (
            Guid id,
            PrinterFallbackRequest req,
            IUnitOfWork uow,
            IPrinterRepository repo,
            IPosSession session,
            PrinterHealthRegistry health,
            CancellationToken ct) =>
        {
            await uow.BeginAsync(IsolationLevel.ReadCommitted, ct);
            try
            {
                var yazici = await repo.GetByIdAsync(id, ct);
                if (yazici is null || yazici.BranchId != session.BranchId)
                {
                    await uow.RollbackAsync(ct);
                    return Results.NotFound(new { error = "Yazıcı bulunamadı." });
                }
                var subedekiler = await repo.ListByBranchAsync(yazici.BranchId, ct);
                // A candidate is loaded only when the requested id differs from this printer's own
                // id; a self-reference or a null request reaches ValidateFallback with a null
                // candidate and is left to the policy to judge.
                var aday = req.FallbackPrinterId is { } id0 && id0 != id
                    ? await repo.GetByIdAsync(id0, ct)
                    : null;
                var hata = PrinterFailoverPolicy.ValidateFallback(yazici, req.FallbackPrinterId, aday, subedekiler);
                if (hata != null)
                {
                    // Erken çıkış açık transaction'ı kendiliğinden kapatmaz.
                    await uow.RollbackAsync(ct);
                    return Results.BadRequest(new { error = hata });
                }
                // When validation accepts a null FallbackPrinterId, this line clears the link.
                yazici.FallbackPrinterId = req.FallbackPrinterId;
                await repo.UpdateAsync(yazici, ct);
                await uow.CommitAsync(ct);
                // The list was loaded before the update, so the entry with this id is swapped for
                // the updated instance; otherwise the returned description would still show the
                // old fallback.
                var altZincir = subedekiler.Select(p => p.Id == yazici.Id ? yazici : p).ToList();
                return Results.Ok(PrinterDto.From(yazici,
                    PrinterFailoverPolicy.Describe(yazici, altZincir, health)));
            }
            catch { await uow.RollbackAsync(CancellationToken.None); throw; }
        }).LockedOnBranch("printers");

        // Three phases: a read-only transaction that finds the printer and the station label, a
        // send with no transaction open, and a separate transaction that only logs the attempt.
        // The locals are declared up front because they are set in one phase and read in the next.
        group.MapPost("/printers/{id:guid}/test", async (
            Guid id,
            bool? fallback,
            IUnitOfWork uow,
            IPrinterRepository repo,
            IPosSession session,
            IKitchenStationRepository stations,
            IPrintJobRepository printJobs,
            IClock clock,
            ILoggerFactory loggers,
            IReceiptTransportFactory transports,
            PrinterHealthRegistry health,
            PrinterHealthNotifier notifier,
            CancellationToken ct) =>
        {
            Printer? yazici;
            Printer? yedekten = null;
            string kind;
            DateTime anYerelUtc;
            byte[] payload;
            bool ok;
            string mesaj;
            await uow.BeginAsync(IsolationLevel.ReadCommitted, ct);
            try
            {
                // İstasyon adı fişe basılsın ki fiziksel yazıcının kimin olduğu anlaşılsın.
                yazici = await repo.GetByIdAsync(id, ct);
                // A printer of another branch is treated as not found.
                if (yazici != null && yazici.BranchId != session.BranchId)
                    yazici = null;
                // Yedek isteği: test fişi birincil yazıcının zincirindeki yedeğe gönderilir;
                // birincil yazıcı fişteki yedek notu için saklanır.
                if (fallback == true && yazici != null)
                {
                    // With fallback=true the primary is kept in yedekten for the notice and yazici
                    // becomes its fallback, or null when none is set.
                    yedekten = yazici;
                    yazici = yedekten.FallbackPrinterId is { } yedekId
                        ? await repo.GetByIdAsync(yedekId, ct)
                        : null;
                }
                // The label is the station's name when StationId is set (Bilinmeyen istasyon if it
                // can't be found); without a station a Kitchen printer shows Tüm istasyonlar and
                // any other role shows Kasa.
                if (yazici?.StationId is { } k)
                    kind = (await stations.GetForBranchAsync(k, yazici.BranchId, ct))?.Name ?? "Bilinmeyen istasyon";
                else
                    kind = yazici?.Role == PrinterRole.Kitchen ? "Tüm istasyonlar" : "Kasa";
            }
            finally
            {
                await uow.RollbackAsync(ct);
            }
            // The message tells the two cases apart: no usable primary at all, or a primary found
            // but no fallback defined for it.
            if (yazici is null)
                return Results.NotFound(new { error = yedekten is null ? "Yazıcı bulunamadı." : "Yedek yazıcı tanımlı değil." });
            // One clock reading stamps the slip and every time field of the job record.
            anYerelUtc = clock.UtcNow;
            // The printed time is UTC shifted by a fixed three hours and formatted with the
            // invariant culture, so 14:05 UTC prints as 17:05.
            var anYerel = anYerelUtc.AddHours(3);
            var saat = anYerel.ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            var satirlar = new List<PrintLine>
            {
                new("TEST FİŞİ", PrintAlign.Center, Bold: true, DoubleHeight: true),
                new($"{kind} - {saat}", PrintAlign.Center),
                new($"{yazici.Name} ({yazici.Role})", PrintAlign.Center),
                new(new string('-', yazici.WidthChars))
            };
            // The encoder is called with code page 13, three feed lines and a cut.
            payload = EscPosEncoder.Encode(satirlar, new EscPosOptions(CodePage: 13, FeedLines: 3, Cut: true));
            // Yedeğe basarken hangi yazıcıdan yedek geçildiği fişte de yazıyor.
            if (yedekten is not null)
                payload = PrinterFailoverPolicy.WithFallbackNotice(payload, yedekten.Name, yazici.WidthChars);

            try
            {
                // A transport is created for each call from the printer's Transport, Target and
                // Port.
                var transport = transports.Create(yazici.Transport, yazici.Target, yazici.Port);
                await transport.SendAsync(payload, ct);
                // Only PrinterTransportException is caught below; any other exception leaves the
                // endpoint before the job record is written.
                ok = true;
                mesaj = yedekten is null ? "Test fişi gönderildi." : $"Test fişi yedek yazıcıya ({yazici.Name}) gönderildi.";
                // Başarılı basım yazıcının sağlık durumunu günceller.
                var degisimTest = health.RecordSuccess(yazici, anYerelUtc);
                if (degisimTest != null) await notifier.PublishAsync([degisimTest], ct);
            }
            catch (PrinterTransportException ex)
            {
                ok = false;
                mesaj = ex.Message;
            }

            // Kayıt ayrı bir transaksiyonla atılır ve hata fırlatmaz — kayıt yalnız
            // denetim izi; yazıcı tepkisi zaten ok/mesaj'la dönüyor.
            try
            {
                // BeginAsync sits inside the try, so even a failure to open the transaction is
                // logged instead of failing the request.
                await uow.BeginAsync(IsolationLevel.ReadCommitted, ct);
                // The record is stored as already attempted once: Status is Sent or Failed,
                // SentAtUtc is set only on success, LastError only on failure, and Payload keeps
                // the exact bytes sent, fallback notice included.
                await printJobs.InsertAsync(new PrintJob
                {
                    BranchId = yazici.BranchId,
                    Kind = "KitchenTicket",
                    SourceId = yazici.Id,
                    StationCode = "TEST",
                    PrinterId = yazici.Id,
                    Status = ok ? "Sent" : "Failed",
                    Payload = payload,
                    AttemptCount = 1,
                    NextAttemptAtUtc = anYerelUtc,
                    SendingStartedAtUtc = anYerelUtc,
                    SentAtUtc = ok ? anYerelUtc : null,
                    LastError = ok ? null : mesaj
                }, ct);
                await uow.CommitAsync(ct);
            }
            catch (Exception ex)
            {
                // The rollback uses CancellationToken.None so it still runs when the request token
                // is already cancelled.
                await uow.RollbackAsync(CancellationToken.None);
                loggers.CreateLogger("Pellenex.Printing").LogWarning(ex, "Test fişi kaydı yazılamadı: {PrinterId}", yazici.Id);
            }

            // The response is 200 even when the send failed; the outcome is carried by ok and
            // message.
            return Results.Ok(new { ok, message = mesaj });
        });

        // --- Fiş şablonu (çıktı tasarımı) ---
        group.MapGet("/templates/{type}", async (ReceiptTemplateType type, ReceiptTemplateStore store, CancellationToken ct) =>
        {
            // The store is called with the path type and the fixed value 42; the reply carries the
            // width and the blocks mapped to DTOs.
            var t = await store.GetAsync(type, 42, ct);
            return Results.Ok(new ReceiptTemplateResponse(
                t.WidthChars, t.Blocks.Select(ReceiptBlockDto.From).ToList()));
        });

        group.MapPut("/templates/{type}", async (
            ReceiptTemplateType type, ReceiptTemplateRequest req,
            ReceiptTemplateStore store, CancellationToken ct) =>
        {
            // Missing or empty block lists are rejected before the store is called; the width is
            // normalized and a missing name becomes Varsayılan.
            if (req.Blocks is null || req.Blocks.Count == 0)
                return Results.BadRequest(new { error = "Şablonda en az bir blok olmalı." });
            var template = new ReceiptTemplate(
                ReceiptTemplate.Normalize(req.WidthChars),
                req.Blocks.Select(b => b.ToDomain()).ToList());
            var id = await store.SaveAsync(type, template, req.Name ?? "Varsayılan", ct);
            // Returns the id that SaveAsync reports for the stored template.
            return Results.Ok(new { id });
        }).LockedOnBranch("receipt_templates");

        // Şablon + örnek fiş tutarlarıyla ekranın ÜRETECEĞİ çıktı; kasaya hiçbir şey
        // gitmez.
        group.MapPost("/preview", async (
            ReceiptTemplateRequest req, ReceiptTemplateType? type,
            Microsoft.Extensions.Options.IOptions<ReceiptPrintOptions> printOptions,
            BusinessProfileService profile, CancellationToken ct) =>
        {
            // A missing type falls back to the enum's default value, and a missing or empty block
            // list falls back to DefaultFor that type and width, so the preview always has blocks
            // to render.
            var tip = type.GetValueOrDefault();
            var genislik = ReceiptTemplate.Normalize(req.WidthChars);
            var blocks = req.Blocks is { Count: > 0 }
                ? req.Blocks.Select(b => b.ToDomain()).ToList()
                : (IReadOnlyList<ReceiptBlock>)ReceiptTemplate.DefaultFor(tip, genislik).Blocks;

            // Mutfak fişi ayrı bir belge — onun blokları satış tutarı beklemiyor.
            if (tip == ReceiptTemplateType.Kitchen)
                return MutfakOnizleme(blocks, genislik);

            // The sale receipt is fixed sample data; only the header comes from the business
            // profile.
            var ornek = SampleReceipt();
            var profil = await profile.GetReceiptHeaderAsync(ct);
            // The business name comes from the profile when there is one, else from
            // ReceiptPrintOptions; address and phone are used only when the profile has a name,
            // otherwise null; the footer always comes from the options.
            var secenek = new ReceiptLayoutOptions(
                genislik,
                profil?.Name ?? printOptions.Value.BusinessName,
                printOptions.Value.Footer,
                profil?.Name != null ? profil.Address : null,
                profil?.Name != null ? profil.Phone : null);
            var bloklar = new List<PreviewBlockDto>();
            var satirlar = new List<PreviewLineDto>();
            for (var i = 0; i < blocks.Count; i++)
            {
                var b = blocks[i];
                // Her blok tek bloklu bir şablon olarak dilimlenir ki satırları bloğuna bağlansın.
                var çıktı = ReceiptLayoutEngine.BuildBlocks(ornek, new ReceiptTemplate(genislik, [b]), secenek);
                // Each line goes through TurkishCharMap.ToPrinterText and is then padded by
                // Hizala, so the preview shows the converted text with its alignment.
                var gerçek = çıktı.Select(l => new PreviewLineDto(
                    Hizala(TurkishCharMap.ToPrinterText(l.Text), l.Align, genislik),
                    l.Align.ToString(), l.Bold, l.DoubleHeight)).ToList();
                bloklar.Add(new PreviewBlockDto(i, b.Type.ToString(), b.Visible, b.Align.ToString(),
                    b.Bold, b.DoubleHeight, b.Indent, b.Value, gerçek));
                // Hidden blocks are still rendered and listed with their lines, but they are left
                // out of the combined receipt.
                if (b.Visible) satirlar.AddRange(gerçek);
            }
            // Mali uyarı şablon bloklarından sonra her zaman eklenir.
            var uyarı = ReceiptLayoutEngine.MaliUyariSatirlari(genislik).Select(l => new PreviewLineDto(
                Hizala(TurkishCharMap.ToPrinterText(l.Text), l.Align, genislik),
                l.Align.ToString(), l.Bold, l.DoubleHeight)).ToList();
            // The notice gets index blocks.Count, one past the last template block: with three
            // blocks they are 0, 1, 2 and the notice is 3.
            bloklar.Add(new PreviewBlockDto(blocks.Count, "MandatoryNotice", true,
                "Center", true, false, 0, null, uyarı));
            satirlar.AddRange(uyarı);
            return Results.Ok(new ReceiptPreviewResponse(genislik, satirlar, bloklar));
        });

        // --- Yazıcı sağlık panosu: aktif olup Online olmayan yazıcılar ---
        app.MapGet("/api/v1/printing/alerts", async (
            IUnitOfWork uow,
            IPrinterRepository repo,
            IPosSession session,
            PrinterHealthRegistry health,
            CancellationToken ct) =>
        {
            // Only active printers are reported, but Describe still gets the full list, inactive
            // printers included, to resolve chains; every printer whose status is not Online
            // becomes an alert. Being mapped on the root builder, this route needs auth and
            // license but not printer.manage.
            return await ReadScope.ReadAsync(uow, async token =>
            {
                var tumu = await repo.ListByBranchAsync(session.BranchId, token);
                return tumu
                    .Where(p => p.IsActive)
                    .Select(p => PrinterFailoverPolicy.Describe(p, tumu, health))
                    .Where(v => v.Status != "Online")
                    .Select(PrinterAlertDto.From)
                    .ToList();
            }, ct);
        })
        .RequireAuthorization()
        .RequireValidLicense();

        // --- Basım işleri: liste, özet, çözüm ve yeniden basım ---
        var jobs = app.MapGroup("/api/v1/printing/jobs")
            .RequireAuthorization()
            .RequireValidLicense()
            .RequireCapability("printer.reprint");

        jobs.MapGet("", async (
            string? status,
            DateTime? from,
            DateTime? to,
            int? offset,
            IUnitOfWork uow,
            IPrintJobRepository repo,
            IPosSession session,
            CancellationToken ct) =>
        {
            return await ReadScope.ReadAsync(uow, async token =>
            {
                // The page size is fixed at 50 and offset defaults to 0; status, from and to go to
                // the repository unchanged.
                var sayfa = await repo.ListPageAsync(session.BranchId, status, from, to, offset ?? 0, 50, token);
                return sayfa.Select(PrintJobResponse.From).ToList();
            }, ct);
        });

        jobs.MapGet("/summary", async (
            IUnitOfWork uow,
            IPrintJobRepository repo,
            IPosSession session,
            CancellationToken ct) =>
        {
            return await ReadScope.ReadAsync(uow, async token =>
            {
                var durumlar = await repo.SummaryAsync(session.BranchId, token);
                // The alert count is taken against the current UTC time.
                var uyarilar = await repo.CountAlertsAsync(session.BranchId, DateTime.UtcNow, token);
                return new PrintJobSummaryResponse(durumlar, uyarilar);
            }, ct);
        });

        jobs.MapPost("/resolve-all", async (
            ResolveAllPrintJobsRequest? req,
            IUnitOfWork uow,
            IPrintJobRepository repo,
            IPosSession session,
            ICurrentUser user,
            CancellationToken ct) =>
        {
            IReadOnlyList<string> statuses;
            // An empty or whitespace status resolves all statuses in PrintJobAlerts.Statuses.
            // Otherwise the trimmed value is matched case-insensitively and the list's own
            // spelling is passed on, so " failed " becomes Failed if the list holds Failed.
            if (string.IsNullOrWhiteSpace(req?.Status))
            {
                statuses = PrintJobAlerts.Statuses;
            }
            else
            {
                var secilen = PrintJobAlerts.Statuses.FirstOrDefault(s =>
                    string.Equals(s, req.Status.Trim(), StringComparison.OrdinalIgnoreCase));
                if (secilen is null)
                    return Results.BadRequest(new { error = "Toplu çözüm yalnız Uncertain, Failed ya da NoPrinter için yapılabilir." });
                statuses = [secilen];
            }
            await uow.BeginAsync(IsolationLevel.ReadCommitted, ct);
            try
            {
                // The reply carries the number of jobs the repository reports as resolved.
                var count = await repo.ResolveAllAsync(session.BranchId, statuses, user.UserId,
                    "Operatör toplu olarak çözüldü saydı", DateTime.UtcNow, ct);
                await uow.CommitAsync(ct);
                return Results.Ok(new ResolveAllPrintJobsResponse(count));
            }
            catch { await uow.RollbackAsync(CancellationToken.None); throw; }
        }).RequireCapability("printer.manage");

        jobs.MapPost("/{id:guid}/reprint", async (
            Guid id,
            ReprintRequest req,
            IUnitOfWork uow,
            IPrintJobRepository jobsRepo,
            IKitchenTicketRepository tickets,
            IKitchenTicketItemRepository ticketItems,
            IPrinterRepository printers,
            ITableRepository tables,
            PrintKitchenTicketService printer,
            IPosSession session,
            ICurrentUser user,
            CancellationToken ct) =>
        {
            var reason = req.Reason?.Trim();
            // The length limit is checked after trimming: a 205-character reason with ten trailing
            // spaces is 195 characters and passes.
            if (string.IsNullOrWhiteSpace(reason) || reason.Length > 200)
                return Results.BadRequest(new { error = "Yeniden basım nedeni zorunludur ve en fazla 200 karakter olabilir." });
            await uow.BeginAsync(IsolationLevel.ReadCommitted, ct);
            try
            {
                var original = await jobsRepo.GetByIdAsync(id, ct);
                if (original is null || original.BranchId != session.BranchId)
                {
                    await uow.RollbackAsync(ct);
                    return Results.NotFound(new { error = "Basım işi bulunamadı." });
                }
                // A ticket is required for every kind, KitchenVoid included, because the copy
                // number and the rebuilt payload are keyed on it.
                var ticket = await tickets.GetByIdAsync(original.SourceId, ct);
                if (ticket is null)
                {
                    await uow.RollbackAsync(ct);
                    return Results.NotFound(new { error = "Mutfak fişi bulunamadı." });
                }
                var items = await ticketItems.ListByTicketAsync(ticket.Id, ct);
                string? tableName = null;
                if (ticket.TableId is { } tableId)
                    tableName = (await tables.GetByIdAsync(tableId, ct))?.Name;

                var kopyalar = await jobsRepo.ListBySourceForUpdateAsync(ticket.Id, ct);
                // The next copy number is one above the highest existing one, or 1 when none
                // exist; with copies 1 and 3 on record the new one is 4, and gaps are not filled.
                var copyNumber = kopyalar.Count == 0 ? 1 : kopyalar.Max(x => x.CopyNumber) + 1;

                // Yedeğe düşmüş bir iş yeniden basılırken asıl yazıcı hedeflenir.
                var hedefId = original.FallbackFromPrinterId ?? original.PrinterId;
                var targetPrinter = hedefId is { } hedef
                    ? await printers.GetByIdAsync(hedef, ct)
                    : null;
                Printer? primaryForNotice = null;
                if (req.UseFallback == true)
                {
                    var yedek = targetPrinter?.FallbackPrinterId is { } yedekId
                        ? await printers.GetByIdAsync(yedekId, ct)
                        : null;
                    // The fallback route is taken only when the target exists and IsUsableFallback
                    // accepts its fallback; otherwise 400 with nothing written.
                    if (targetPrinter is null || !PrinterFailoverPolicy.IsUsableFallback(targetPrinter, yedek))
                    {
                        await uow.RollbackAsync(ct);
                        return Results.BadRequest(new { error = "Bu yazıcı için kullanılabilir yedek yazıcı tanımlı değil." });
                    }
                    primaryForNotice = targetPrinter;
                    targetPrinter = yedek;
                }

                // targetPrinter may be null here. The job is then stored as NoPrinter rather than
                // Queued.
                // A void slip is reprinted from its own bytes under the copy lines: rebuilt from the
                // ticket it would print the order again.
                byte[] payload = original.Kind == "KitchenVoid"
                    ? [.. EscPosEncoder.Encode([new PrintLine($"KOPYA #{copyNumber}", PrintAlign.Center, Bold: true, DoubleHeight: true), new PrintLine("Neden: " + reason, PrintAlign.Left)], new EscPosOptions(FeedLines: 0, Cut: false)), .. original.Payload]
                    : await printer.BuildPayloadAsync(targetPrinter, ticket, items, tableName, copyNumber, reason, true, ct);
                if (primaryForNotice is not null)
                    payload = PrinterFailoverPolicy.WithFallbackNotice(payload, primaryForNotice.Name, targetPrinter!.WidthChars);

                // The new job copies kind, source, correlation and station from the original,
                // points back to it with ReprintOf, and records the reason and the user;
                // FallbackFromPrinterId is set only for fallback reprints.
                var reprint = new PrintJob
                {
                    BranchId = original.BranchId,
                    Kind = original.Kind,
                    SourceId = original.SourceId,
                    CorrelationId = original.CorrelationId,
                    StationCode = original.StationCode,
                    PrinterId = targetPrinter?.Id,
                    FallbackFromPrinterId = primaryForNotice?.Id,
                    Status = targetPrinter is null ? "NoPrinter" : "Queued",
                    CopyNumber = copyNumber,
                    ReprintOf = original.Id,
                    ReprintReason = reason,
                    CreatedBy = user.UserId,
                    Payload = payload,
                    NextAttemptAtUtc = DateTime.UtcNow
                };
                await jobsRepo.InsertAsync(reprint, ct);

                // Only Uncertain or Failed originals are marked resolved; the insert and this
                // update commit together.
                if (original.Status is "Uncertain" or "Failed")
                {
                    original.Status = "Resolved";
                    original.ResolvedBy = user.UserId;
                    original.ResolvedAtUtc = DateTime.UtcNow;
                    original.Resolution = "Yeniden basıldı";
                    await jobsRepo.UpdateAsync(original, ct);
                }
                await uow.CommitAsync(ct);
                return Results.Ok(PrintJobResponse.From(reprint));
            }
            catch { await uow.RollbackAsync(CancellationToken.None); throw; }
        });

        jobs.MapPost("/{id:guid}/resolve", async (
            Guid id,
            ResolvePrintJobRequest req,
            IUnitOfWork uow,
            IPrintJobRepository repo,
            IPosSession session,
            ICurrentUser user,
            CancellationToken ct) =>
        {
            // Only the outcome Printed is accepted, in any letter case.
            if (!string.Equals(req.Outcome, "Printed", StringComparison.OrdinalIgnoreCase))
                return Results.BadRequest(new { error = "Çözüm sonucu Printed olmalıdır." });
            await uow.BeginAsync(IsolationLevel.ReadCommitted, ct);
            try
            {
                var job = await repo.GetByIdAsync(id, ct);
                if (job is null || job.BranchId != session.BranchId)
                {
                    await uow.RollbackAsync(ct);
                    return Results.NotFound(new { error = "Basım işi bulunamadı." });
                }
                // The stored status is replaced with Resolved whatever it was before, and the user
                // and time are recorded.
                job.Status = "Resolved";
                job.ResolvedBy = user.UserId;
                job.ResolvedAtUtc = DateTime.UtcNow;
                job.Resolution = "Operatör çıktıyı teyit etti";
                await repo.UpdateAsync(job, ct);
                await uow.CommitAsync(ct);
                return Results.Ok(PrintJobResponse.From(job));
            }
            catch { await uow.RollbackAsync(CancellationToken.None); throw; }
        });
        return app;
    }

    /// <summary>Metin alanı içinde hizalama — yalnız önizleme görünümü; baskı motoru
    /// ayrı hesaplıyor, bu fonksiyonun çıktısı oraya gitmiyor.</summary>
    private static string Hizala(string text, PrintAlign align, int width)
    {
        // Left-aligned text and text already at least as wide as the line come back unchanged.
        if (align == PrintAlign.Left || text.Length >= width) return text;
        var bosluk = width - text.Length;
        // Right pads the whole gap and Center pads half of it rounded down, with no trailing
        // spaces: a 7-character text at width 32 gets 25 spaces on the right, 12 when centered.
        return align == PrintAlign.Right
            ? new string(' ', bosluk) + text
            : new string(' ', bosluk / 2) + text; // Center
    }

    /// <summary>Mutfak fişi önizlemesi — gerçek ticket olmadan örnek bir ticket ile.</summary>
    private static IResult MutfakOnizleme(IReadOnlyList<ReceiptBlock> blocks, int width)
    {
        var ticket = OrnekTicket();
        var items = OrnekTicketItems();
        var bloklar = new List<PreviewBlockDto>();
        var satirlar = new List<PreviewLineDto>();
        // Build her fişin sonuna mali uyarıyı ekler; bloksuz şablonun çıktısı yalnız uyarıdır.
        var uyarı = KitchenTicketLayout.Build(ticket, items, "Masa 5", new ReceiptTemplate(width, []), 0, null);
        PreviewLineDto Satir(PrintLine l) => new(
            Hizala(TurkishCharMap.ToPrinterText(l.Text), l.Align, width), l.Align.ToString(), l.Bold, l.DoubleHeight);
        for (var i = 0; i < blocks.Count; i++)
        {
            var b = blocks[i];
            // Each single-block build ends with the notice, so SkipLast drops it: a 5-line build
            // with a 2-line notice leaves 3 block lines. The sample table is Masa 5 with copy
            // number 0 and no reason.
            var çıktı = KitchenTicketLayout.Build(ticket, items, "Masa 5", new ReceiptTemplate(width, [b]), 0, null).SkipLast(uyarı.Count);
            var gerçek = çıktı.Select(Satir).ToList();
            bloklar.Add(new PreviewBlockDto(i, b.Type.ToString(), b.Visible, b.Align.ToString(),
                b.Bold, b.DoubleHeight, b.Indent, b.Value, gerçek));
            if (b.Visible) satirlar.AddRange(gerçek);
        }
        // Mali uyarı, satış önizlemesindeki gibi, bloklardan sonra bir kez eklenir.
        var uyarıSatırları = uyarı.Select(Satir).ToList();
        // Same index rule as the sale preview, one past the last block, but here the notice entry
        // is not bold.
        bloklar.Add(new PreviewBlockDto(blocks.Count, "MandatoryNotice", true, "Center", false, false, 0, null, uyarıSatırları));
        satirlar.AddRange(uyarıSatırları);
        return Results.Ok(new ReceiptPreviewResponse(width, satirlar, bloklar));
    }

    /// <summary>
    /// The open time is the current UTC time, so it changes on every preview.
    /// </summary>
    private static KitchenTicket OrnekTicket() => new()
    {
        Id = Guid.Empty,
        Number = "K-ORNEK-0001",
        Station = "main",
        OpenedAtUtc = DateTime.UtcNow,
        Note = "Az acılı olsun"
    };

    /// <summary>
    /// Three fixed lines with quantities 3, 2 and 1 and line numbers 1 to 3.
    /// </summary>
    private static List<KitchenTicketItem> OrnekTicketItems() => new()
    {
        new KitchenTicketItem { ProductNameSnapshot = "Lahmacun", Quantity = 3m, LineNumber = 1 },
        new KitchenTicketItem { ProductNameSnapshot = "Ayran", Quantity = 2m, LineNumber = 2 },
        new KitchenTicketItem { ProductNameSnapshot = "Şalgam", Quantity = 1m, LineNumber = 3 }
    };

    /// <summary>Satış fişi önizlemesi için örnek; tutarlar el ile tutuluyor, toplam,
    /// KDV kırılımı ve ödeme birbirinden türetilmiyor.</summary>
    private static SaleReceipt SampleReceipt() => new(
        "ORNEK-0001", DateTime.UtcNow, "Örnek Kasiyer", "TRY",
        [
            new ReceiptItemLine("Ekmek", 2m, 2.50m, 5m, 0.01m),
            new ReceiptItemLine("Böğürtlen Reçeli", 1m, 24m, 24m, 0.10m)
        ],
        [new ReceiptTaxLine(0.01m, 4.95m, 0.05m), new ReceiptTaxLine(0.10m, 21.82m, 2.18m)],
        26.77m, 2.23m, 29m, [new ReceiptPaymentLine("Cash", 29m)], 0m);
}
