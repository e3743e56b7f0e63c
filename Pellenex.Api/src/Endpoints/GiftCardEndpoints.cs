/*
 * Registers the gift card HTTP routes on one route group that requires an authenticated caller and
 * a valid license, then adds a capability or the Management policy per route. Most handlers pass
 * request fields straight to GiftCardService and hand its result to ResultProblemMapper.Match,
 * which turns a success into Results.Ok and a failure into a problem response. The report handler
 * validates its date range before calling the service. The CSV export handler turns a batch's
 * cards into rows after the call. The builder is returned so registration calls can chain.
 */
using Pellenex.Api.Auth;
using Pellenex.Api.Bootstrap;
using Pellenex.Api.Contracts.Dto;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.GiftCards;

namespace Pellenex.Api.Endpoints;

/// <summary>
/// Hediye kartı yönetim uç noktaları. Sorgulama ve aktivasyon tahsilat
/// yetkisine, rapor rapor okuma yetkisine bağlıdır; yükleme, iptal, bloke,
/// hareket ve toplu işlemler ise Yönetim içindir.
/// </summary>
public static class GiftCardEndpoints
{
    /// <summary>Rapor aralığı üst sınırı (performans sağlaması; 366 gün).</summary>
    public const int MaxReportDays = 366;

    public static IEndpointRouteBuilder MapGiftCardEndpoints(this IEndpointRouteBuilder app)
    {
        // Requirements set on the group apply to every route below, and each route's own
        // RequireCapability or RequireAuthorization adds to them rather than replacing them.
        var group = app.MapGroup("/api/v1/gift-cards")
            .RequireAuthorization()
            .RequireValidLicense();

        group.MapGet("/lookup", async (string number, GiftCardService svc,
                CancellationToken ct) =>
            ResultProblemMapper.Match(await svc.LookupAsync(number, ct), Results.Ok))
            .RequireCapability("payment.collect");

        group.MapPost("/activate", async (ActivateGiftCardRequest req, GiftCardService svc,
                CancellationToken ct) =>
            ResultProblemMapper.Match(
                await svc.ActivateAsync(req.Number, req.Amount, req.LoadMethod, false,
                    req.RequestId, ct),
                Results.Ok))
            .RequireCapability("payment.collect");

        group.MapPost("/load", async (LoadGiftCardRequest req, GiftCardService svc,
                CancellationToken ct) =>
            ResultProblemMapper.Match(
                await svc.TopUpAsync(req.Number, req.Amount, req.LoadMethod, req.RequestId, ct),
                Results.Ok))
            .RequireAuthorization("Management");

        group.MapPost("/cancel", async (CancelGiftCardRequest req, GiftCardService svc,
                CancellationToken ct) =>
            ResultProblemMapper.Match(await svc.CancelAsync(req.Number, req.Reason, ct), Results.Ok))
            .RequireAuthorization("Management");

        group.MapPost("/block", async (BlockGiftCardRequest req, GiftCardService svc,
                CancellationToken ct) =>
            ResultProblemMapper.Match(
                await svc.SetBlockedAsync(req.Number, req.Block, req.Reason, ct), Results.Ok))
            .RequireAuthorization("Management");

        // When the query string omits limit, 200 is used; any other value, including zero or
        // negative, is passed to the service unchanged.
        group.MapGet("/ledger", async (string number, int? limit, GiftCardService svc,
                CancellationToken ct) =>
            ResultProblemMapper.Match(
                await svc.LedgerAsync(number, limit ?? 200, ct), Results.Ok))
            .RequireAuthorization("Management");

        group.MapGet("/report", async (DateTime? fromUtc, DateTime? toUtc,
                GiftCardService svc, CancellationToken ct) =>
        {
            // A missing bound returns a validation problem without reaching the service.
            if (fromUtc is null || toUtc is null)
                return ResultProblemMapper.ToProblem(
                    Shared.Errors.Error.Validation("fromUtc ve toUtc zorunludur."));
            // Both bounds are only relabelled as UTC (see AsUtc), so a value sent without an
            // offset keeps its clock time.
            var from = AsUtc(fromUtc.Value);
            var to = AsUtc(toUtc.Value);
            // This rejects empty or reversed ranges and spans over MaxReportDays: exactly 366 days
            // passes because TotalDays 366 is not greater than 366, while 366.5 days fails.
            if (to <= from || (to - from).TotalDays > MaxReportDays)
                return ResultProblemMapper.ToProblem(
                    Shared.Errors.Error.Validation(
                        $"Aralık 0 ile {MaxReportDays} gün arasında olmalıdır."));
            return ResultProblemMapper.Match(
                await svc.ReportAsync(from, to, ct), Results.Ok);
        }).RequireCapability("report.read");

        // The list result is wrapped in Ok directly, with no failure mapping.
        group.MapGet("/batches", async (GiftCardService svc, CancellationToken ct) =>
            Results.Ok(await svc.ListBatchesAsync(ct)))
            .RequireAuthorization("Management");

        group.MapPost("/batches", async (CreateGiftCardBatchRequest req, GiftCardService svc,
                CancellationToken ct) =>
            ResultProblemMapper.Match(
                await svc.CreateBatchAsync(new CreateGiftCardBatchInput(
                    req.Name, req.Count, req.FixedAmount, req.ExpiresAtUtc, req.DesignJson), ct),
                Results.Ok))
            .RequireAuthorization("Management");

        group.MapPost("/batches/{batchId:guid}/cancel", async (Guid batchId,
                CancelGiftCardBatchRequest req, GiftCardService svc, CancellationToken ct) =>
            ResultProblemMapper.Match(
                await svc.CancelBatchAsync(batchId, req.Reason, ct),
                count => Results.Ok(new { canceled = count })))
            .RequireAuthorization("Management");

        group.MapGet("/batches/{batchId:guid}/cards", async (Guid batchId, GiftCardService svc,
                CancellationToken ct) =>
            ResultProblemMapper.Match(await svc.GetBatchCardsAsync(batchId, ct), r =>
                Results.Ok(new
                {
                    batch = new
                    {
                        r.Batch.Id,
                        r.Batch.Name,
                        r.Batch.FixedAmount,
                        r.Batch.ExpiresAtUtc,
                        r.Batch.Design,
                        r.Batch.Status
                    },
                    cards = r.Cards.Select(c => new { c.Number, c.Status })
                })))
            .RequireAuthorization("Management");

        group.MapGet("/batches/{batchId:guid}/export.csv", async (Guid batchId,
                GiftCardService svc, CancellationToken ct) =>
        {
            // A failed lookup returns a problem before any CSV is built.
            var found = await svc.GetBatchCardsAsync(batchId, ct);
            if (found.IsFailure)
                return ResultProblemMapper.ToProblem(found.Error);
            var (batch, cards) = found.Value;
            // i + 1 gives a 1-based sequence. The card number fills both the numara and barkod
            // columns. The expiry is written as yyyy-MM-dd, or null when the batch has none. The
            // value order must match the header list passed to CsvBuilder.File.
            var rows = cards.Select((c, i) => (IReadOnlyList<object?>)new object?[]
            {
                i + 1, c.Number, c.Number, batch.FixedAmount,
                batch.ExpiresAtUtc?.ToString("yyyy-MM-dd"),
            });
            return CsvBuilder.File(
                $"hediye-karti-{batch.Id:N}.csv",
                ["sira", "numara", "barkod", "tutar", "son_kullanma"],
                rows);
        }).RequireAuthorization("Management");

        return app;
    }

    /// <summary>
    /// A value already of UTC kind is returned as is. Local or Unspecified kinds keep their ticks
    /// and are only marked UTC, so no time zone offset is applied.
    /// </summary>
    private static DateTime AsUtc(DateTime value) => value.Kind == DateTimeKind.Utc
        ? value
        : DateTime.SpecifyKind(value, DateTimeKind.Utc);
}
