/*
 * Maps the authenticated report API under /api/v1/reports, where service-times, exceptions,
 * waiter-performance and table-turnover each have a JSON route and a CSV twin. Every handler first
 * turns the query's dates into a DateOnly range with TryParseRange and returns any 400 problem
 * result it gives back. It then calls the matching report service and converts the success value
 * with Match. The CSV twins make the same service call and pass a fixed header array plus a row
 * generator to CsvBuilder.File, so each header array and its row method must keep the same column
 * order. Only the service-times and exceptions handlers accept a cash session scope and pass on
 * the caller's management role.
 */
using Pellenex.Api.Auth;
using Pellenex.Api.Bootstrap;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Services.Reporting;
using Pellenex.Domain.Common;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Pellenex.Api.Endpoints;

/// <summary>Garson servis performansı raporu (view=service-times) uçları.</summary>
public static class ServiceReportEndpoints
{
    /// <summary>
    /// Every route below inherits the group's three requirements: an authorized user, a valid
    /// license and the "report.read" capability.
    /// </summary>
    public static IEndpointRouteBuilder MapServiceReportEndpoints(this IEndpointRouteBuilder app)
    {
        var report = app.MapGroup("/api/v1/reports")
            .RequireAuthorization()
            .RequireValidLicense()
            .RequireCapability("report.read");

        // from and to are nullable here because a cashSessionId makes the date range optional. The
        // null-forgiving operators below only silence warnings; TryParseRange still rejects a null
        // date when no session is given.
        report.MapGet("/service-times", async (
            string? from, string? to, string? tz, Guid? cashSessionId, Guid? stationId, Guid? branchId,
            ICurrentUser user, ServiceTimesReportService svc, CancellationToken ct) =>
        {
            if (TryParseRange(from!, to!, cashSessionId, out var f, out var t) is { } badRequest)
                return badRequest;
            // The management flag comes from the current user's role and is handed to the service,
            // which decides how it is used. cashSessionId is passed as the last argument.
            var r = await svc.ExecuteAsync(f, t, tz, stationId, branchId, IsManagement(user), ct, cashSessionId);
            return r.Match(v => Results.Ok(v));
        });

        report.MapGet("/service-times/csv", async (
            string? from, string? to, string? tz, Guid? cashSessionId, Guid? stationId, Guid? branchId,
            ICurrentUser user, ServiceTimesReportService svc, CancellationToken ct) =>
        {
            if (TryParseRange(from!, to!, cashSessionId, out var f, out var t) is { } badRequest)
                return badRequest;
            var r = await svc.ExecuteAsync(f, t, tz, stationId, branchId, IsManagement(user), ct, cashSessionId);
            // The file name key is "vardiya-" plus the first eight hex digits of the session GUID
            // when a session is given, e.g. "rapor-service-times-vardiya-3f2a9c1e.csv". Otherwise
            // it is the raw from value, or an empty key when from is null.
            return r.Match(v => CsvBuilder.File(
                $"rapor-service-times-{FileKey(from!, cashSessionId)}.csv", ServiceTimesCsvHeaders, ServiceTimesCsvRows(v)));
        });

        // Gün sonu / iptal / ikram istisna raporu — management.
        report.MapGet("/exceptions", async (
            string? from, string? to, string? tz, Guid? cashSessionId, int? prepThresholdMin, int? openThresholdMin, Guid? branchId,
            ICurrentUser user, ExceptionsReportService svc, CancellationToken ct) =>
        {
            if (TryParseRange(from!, to!, cashSessionId, out var f, out var t) is { } badRequest)
                return badRequest;
            var r = await svc.ExecuteAsync(f, t, tz, prepThresholdMin, openThresholdMin, branchId, IsManagement(user), ct, cashSessionId);
            return r.Match(v => Results.Ok(v));
        });

        // Same parsing and service call as the JSON exceptions route, with the two optional minute
        // thresholds passed through unchanged.
        report.MapGet("/exceptions/csv", async (
            string? from, string? to, string? tz, Guid? cashSessionId, int? prepThresholdMin, int? openThresholdMin, Guid? branchId,
            ICurrentUser user, ExceptionsReportService svc, CancellationToken ct) =>
        {
            if (TryParseRange(from!, to!, cashSessionId, out var f, out var t) is { } badRequest)
                return badRequest;
            var r = await svc.ExecuteAsync(f, t, tz, prepThresholdMin, openThresholdMin, branchId, IsManagement(user), ct, cashSessionId);
            return r.Match(v => CsvBuilder.File(
                $"rapor-exceptions-{FileKey(from!, cashSessionId)}.csv", ExceptionsCsvHeaders, ExceptionsCsvRows(v)));
        });

        // Garson performansı raporu.
        report.MapGet("/waiter-performance", async (
            string from, string to, string? tz, Guid? branchId,
            WaiterPerformanceReportService svc, CancellationToken ct) =>
        {
            // Non-nullable from and to make both dates required by the minimal API binder. Passing
            // null as the session forces a full date parse in TryParseRange.
            if (TryParseRange(from, to, null, out var f, out var t) is { } badRequest)
                return badRequest;
            var r = await svc.ExecuteAsync(f, t, tz, branchId, ct);
            return r.Match(v => Results.Ok(v));
        });

        report.MapGet("/waiter-performance/csv", async (
            string from, string to, string? tz, Guid? branchId,
            WaiterPerformanceReportService svc, CancellationToken ct) =>
        {
            if (TryParseRange(from, to, null, out var f, out var t) is { } badRequest)
                return badRequest;
            var r = await svc.ExecuteAsync(f, t, tz, branchId, ct);
            // The file name uses the raw from string as the caller sent it, not the parsed date.
            return r.Match(v => CsvBuilder.File($"rapor-garson-performansi-{from}.csv", WaiterCsvHeaders, WaiterCsvRows(v)));
        });

        // Masa devir raporu — yönetici karar aracı.
        report.MapGet("/table-turnover", async (
            string from, string to, string? tz, Guid? branchId,
            TableTurnoverReportService svc, CancellationToken ct) =>
        {
            if (TryParseRange(from, to, null, out var f, out var t) is { } badRequest)
                return badRequest;
            var r = await svc.ExecuteAsync(f, t, tz, branchId, ct);
            return r.Match(v => Results.Ok(v));
        });

        report.MapGet("/table-turnover/csv", async (
            string from, string to, string? tz, Guid? branchId,
            TableTurnoverReportService svc, CancellationToken ct) =>
        {
            if (TryParseRange(from, to, null, out var f, out var t) is { } badRequest)
                return badRequest;
            var r = await svc.ExecuteAsync(f, t, tz, branchId, ct);
            return r.Match(v => CsvBuilder.File($"rapor-masa-devri-{from}.csv", TurnoverCsvHeaders, TurnoverCsvRows(v)));
        });

        return app;
    }

    // Garson_Performansi.xlsx Raporlar sayfasının kolon düzeni (elde doldurma).
    private static readonly string[] WaiterCsvHeaders =
        ["Garson", "Adisyon", "Kişi", "Ciro", "Servis ücreti", "Kuver", "İade", "Net toplam", "Ort. adisyon", "Kişi başı",
         "İptal adet", "İptal tutar", "İkram adet", "İkram tutar", "Ort. masa süresi dk"];

    /// <summary>
    /// The total row is appended after the per-waiter rows, so it always ends the CSV. The 15
    /// values follow WaiterCsvHeaders one to one.
    /// </summary>
    private static IEnumerable<IReadOnlyList<object?>> WaiterCsvRows(WaiterPerformanceReportView r) =>
        r.Rows.Append(r.Total)
            .Select(w => (IReadOnlyList<object?>)new object?[]
            {
                w.WaiterName, w.SaleCount, w.GuestCount, w.Revenue, w.ServiceChargeAmount, w.CoverAmount, w.RefundAmount,
                w.NetTotal, w.AverageCheck, w.PerGuestAverage, w.VoidCount, w.VoidAmount, w.CompCount, w.CompAmount,
                w.AvgSeatedMinutes
            });

    // Masa devir raporunun CSV tablosuna eşlenmesi: bölüm satırları
    // (Masa alanında "(bölüm toplamı)") ardından masa satırları, en altta Toplam.
    private static readonly string[] TurnoverCsvHeaders = ["Bölüm", "Masa", "Ziyaret", "Kişi", "Ort. oturma dk"];

    /// <summary>
    /// Rows come in three passes. First comes one row per section with the section-total marker in
    /// the table column, then one row per table, then a single total row whose table cell is empty.
    /// </summary>
    private static IEnumerable<IReadOnlyList<object?>> TurnoverCsvRows(TableTurnoverReportView r)
    {
        foreach (var s in r.Sections)
            yield return [s.Section, "(bölüm toplamı)", s.VisitCount, s.GuestCount, s.AvgSeatedMinutes];
        // A table with no section is written under "Bölümsüz", so the section column is never
        // blank for table rows.
        foreach (var tb in r.Tables)
            yield return [tb.Section ?? "Bölümsüz", tb.TableName, tb.VisitCount, tb.GuestCount, tb.AvgSeatedMinutes];
        yield return ["Toplam", null, r.VisitCount, r.GuestCount, r.AvgSeatedMinutes];
    }

    // Gün sonu istisna raporu: iptaller + ikramlar + satış-bağlı fire + onay/yeniden basım/gecikme; kolon düzeni uniyondur.
    private static readonly string[] ExceptionsCsvHeaders =
        ["Tür", "Zaman (UTC)", "Belge", "Ürün / Masa", "Miktar", "Tutar", "Neden", "Ayrıntı", "Süre dk", "Kullanıcı", "Onaylayan"];

    /// <summary>
    /// Each exception category is flattened into the same 11-column union layout of
    /// ExceptionsCsvHeaders, filling only the columns it has and leaving the rest null. Categories
    /// appear in a fixed order, with voids first and drawer opens last.
    /// </summary>
    private static IEnumerable<IReadOnlyList<object?>> ExceptionsCsvRows(ExceptionsReportView r)
    {
        // A PrepPhase of exactly "AfterPrep" marks the void as after preparation. Any other value,
        // including null, gets the before-preparation label.
        foreach (var v in r.Voids)
            yield return [v.PrepPhase == "AfterPrep" ? "İptal (hazırlık sonrası)" : "İptal (hazırlık öncesi)", v.CreatedAtUtc, v.SaleNumber, v.ProductName, v.Quantity, v.Amount, v.ReasonLabel, v.ReasonText, null, v.ActorName, v.ApprovedByName];
        foreach (var c in r.Comps)
            yield return ["İkram", c.CreatedAtUtc, c.SaleNumber, c.ProductName, c.Quantity, c.Amount, c.ReasonLabel, c.ReasonText, null, c.ActorName, c.ApprovedByName];
        // Waste is aggregated by reason, so these rows have no time or document. The record count
        // goes into the detail column, e.g. "3 kayıt".
        foreach (var w in r.SaleWasteByReason)
            yield return ["Satış-bağlı fire", null, null, null, w.Quantity, null, w.ReasonLabel, $"{w.Count} kayıt", null, null, null];
        foreach (var a in r.Approvals)
            yield return ["Yönetici onayı", a.UsedAtUtc, a.SaleNumber, null, null, null, a.CapabilityLabel, null, null, a.RequestedByName, a.ApproverName];
        // Reprint rows reuse the union columns: the station code sits in the product/table column
        // and the copy number in the quantity column.
        foreach (var p in r.Reprints)
            yield return ["Yeniden basım", p.CreatedAtUtc, p.TicketNumber, p.StationCode, p.CopyNumber, null, p.Reason, null, null, p.UserName, null];
        foreach (var s in r.SlowPreparations)
            yield return ["Eşik aşan hazırlık", s.StartedAtUtc, s.TicketNumber, s.ProductName, null, null, null, s.StationName, s.PrepMinutes, null, null];
        // Delay rows are timestamped with the promised ready time. A ReadySource of "Fulfillment"
        // is labelled as the ready status, and any other source as the kitchen ready stamp.
        foreach (var l in r.LateOrders)
            yield return ["Geç paket siparişi", l.PromisedReadyAtUtc, l.OrderNo, l.ServiceTypeLabel, null, null, null, l.ReadySource == "Fulfillment" ? "Hazır durumu" : "Mutfak hazır damgası", l.DelayMinutes, null, null];
        foreach (var t in r.LongOpenTables)
            yield return ["Uzun açık masa", t.OpenedAtUtc, null, t.TableName, t.GuestCount, null, null, t.IsOpen ? "Açık" : "Kapandı", t.DurationMinutes, t.WaiterName, null];
        // The unit price fills the amount column. With a unit price of 15.00 and a list price of
        // 12.50, the detail reads "Liste fiyatı 12.50, fark 2.50". Formatting uses the invariant
        // culture, so the separator is a dot, and the difference is negative when the price was
        // lowered.
        foreach (var o in r.PriceOverrides)
            yield return ["Elle fiyat" + (o.IsEstimated ? " (tahmini)" : ""), o.CreatedAtUtc, o.SaleNumber, o.ProductName, o.Quantity, o.UnitPrice,
                null, o.ListPrice is { } lp ? $"Liste fiyatı {lp.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}, fark {(o.UnitPrice - lp).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}" : "Liste fiyatı yok", null, o.CashierName, null];
        // A null DrawerOpens is treated as empty. A Reason of "Test" is kept as is, and any other
        // reason is written as manual.
        foreach (var d in r.DrawerOpens ?? Array.Empty<DrawerOpenExceptionItem>())
            yield return ["Çekmece elle açma", d.OpenedAtUtc, null, d.TerminalName, null, null, d.Reason == "Test" ? "Test" : "Elle", d.Note, null, d.UserName, null];
    }

    // Servis performansı raporunun CSV tablosuna eşlenmesi — bölüm sütunu satırın ne olduğunu söyler.
    private static readonly string[] ServiceTimesCsvHeaders =
        ["Bölüm", "Ad", "Adet", "Ortalama dk", "Medyan dk", "P90 dk", "Hariç Tutulan", "Kuyruk ort. dk", "Hazırlık ort. dk", "Servis bekleme ort. dk", "Toplam ort. dk"];

    /// <summary>
    /// Rows are grouped by the first column in this order: stage rows, five breakdown sections,
    /// table seating, takeaway timing, delay buckets and per-user rows. Each row leaves the columns
    /// it lacks as null.
    /// </summary>
    private static IEnumerable<IReadOnlyList<object?>> ServiceTimesCsvRows(ServiceTimesReportView r)
    {
        // Only stage rows fill the P90 and excluded-count columns.
        foreach (var s in r.Stages)
            yield return ["Aşama", s.Label, s.Count, s.AvgMinutes, s.MedianMinutes, s.P90Minutes, s.ExcludedCount, null, null, null, null];

        // The tuple array fixes the order of the breakdown sections in the file. Each breakdown
        // row writes AvgTotalMinutes twice, under the average column and under the total average
        // column.
        foreach (var (section, rows) in new (string Label, IReadOnlyList<ServiceTimeBreakdownRow> Rows)[]
                 { ("İstasyon", r.ByStation), ("Ürün", r.ByProduct), ("Tur", r.ByCourse), ("Saat", r.ByHour), ("Servis tipi", r.ByServiceType) })
            foreach (var row in rows)
                yield return [section, row.Label, row.ItemCount, row.AvgTotalMinutes, row.MedianTotalMinutes, null, null,
                    row.AvgQueueMinutes, row.AvgPrepMinutes, row.AvgServiceWaitMinutes, row.AvgTotalMinutes];

        // One overall seating row carries the average and median. It is followed by one row per
        // guest-count group, carrying only the count and average.
        var v = r.TableVisits;
        yield return ["Masa oturma", "Tümü", v.VisitCount, v.AvgSeatedMinutes, v.MedianSeatedMinutes, null, null, null, null, null, null];
        foreach (var g in v.ByGuestCount)
            yield return ["Masa oturma", g.Label, g.VisitCount, g.AvgSeatedMinutes, null, null, null, null, null, null, null];

        // The on-time and late rows both repeat the same UnknownCount in the excluded column. Only
        // the late row carries delay average and median.
        var o = r.Orders;
        yield return ["Paket/gel al", "Zamanında", o.OnTimeCount, null, null, null, o.UnknownCount, null, null, null, null];
        yield return ["Paket/gel al", "Geç", o.LateCount, o.AvgDelayMinutes, o.MedianDelayMinutes, null, o.UnknownCount, null, null, null, null];
        foreach (var b in o.DelayBuckets)
            yield return ["Gecikme dağılımı", b.Label, b.Count, null, null, null, null, null, null, null, null];

        // Per-user rows put the delivered count in the count column and the average service wait
        // in the average column.
        foreach (var u in r.ByUser)
            yield return ["Kullanıcı", u.UserName, u.DeliveredCount, u.AvgServiceWaitMinutes, null, null, null, null, null, null, null];
    }

    /// <summary>Kullanıcı yönetim rolünde mi (yönetici veya müdür).</summary>
    private static bool IsManagement(ICurrentUser user) =>
        user.Role is UserRole.Admin or UserRole.Manager;

    /// <summary>Vardiya kapsamlıyken dönem opsiyoneldir (verilmezse bugün); aksi halde from-to zorunlu.</summary>
    private static IResult? TryParseRange(string from, string to, Guid? cashSessionId, out DateOnly f, out DateOnly t)
    {
        // t is set first because the second TryParse is skipped when the first one fails, and an
        // out parameter must be assigned on every path.
        t = default;
        // With a session scope the given dates are ignored and both ends become today's UTC date.
        // The service still receives the session id alongside them.
        if (cashSessionId is not null)
        {
            f = t = DateOnly.FromDateTime(DateTime.UtcNow);
            return null;
        }
        // DateOnly.TryParse uses the current culture's formats. A null, empty or unparsable from
        // or to returns a 400 problem result that quotes the raw values.
        if (!DateOnly.TryParse(from, out f) || !DateOnly.TryParse(to, out t))
            return Results.Problem($"Geçersiz tarih aralığı: {from}..{to}", statusCode: StatusCodes.Status400BadRequest,
                title: "Validation failed", type: "validation");
        // Null signals success. Callers use the is { } pattern to return any non-null result
        // straight away.
        return null;
    }

    /// <summary>Vardiya raporu için dosya adı anahtarı (from/to boşken).</summary>
    private static string FileKey(string from, Guid? cashSessionId) =>
        cashSessionId is { } s ? $"vardiya-{s.ToString("N")[..8]}" : from ?? "";
}
