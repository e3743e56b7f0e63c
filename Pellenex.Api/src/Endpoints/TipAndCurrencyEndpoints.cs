/*
 * Registers the HTTP routes for recording tips on a restaurant sale and for listing and saving
 * currency rates. Each handler turns the request DTO into service input, awaits the service and
 * hands the result to ResultProblemMapper.Match, which supplies the success response. The tip
 * route needs authorization, the Restoran module and the payment.collect capability. The currency
 * routes share one group that needs authorization and a valid license, and both shape their output
 * through ToResponse.
 */
using Pellenex.Api.Auth;
using Pellenex.Api.Bootstrap;
using Pellenex.Api.Contracts.Dto;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Services.Sales;

namespace Pellenex.Api.Endpoints;

public static class TipAndCurrencyEndpoints
{
    public static IEndpointRouteBuilder MapTipAndCurrencyEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPost("/api/v1/sales/restoran/{saleId:guid}/tips", async (
                Guid saleId,
                RecordTipsRequest req,
                RecordSaleTipsService svc,
                CancellationToken ct) =>
        {
            // A request without Tips leaves tips null, and the null-forgiving operator passes that
            // null to the service unchanged.
            var tips = req.Tips?.Select(t => new TipInput(t.Method, t.Amount)).ToList();
            var result = await svc.ExecuteAsync(saleId, tips!, req.RequestId, ct);
            return ResultProblemMapper.Match(result, r => Results.Ok(new RecordTipsResponse(
                r.SaleId,
                r.Tips.Select(t => new SaleTipResponse(t.Id, t.Method, t.Amount, t.RecipientUserId, t.ReceivedAtUtc)).ToList())));
        })
        .RequireAuthorization()
        .RequireModule(LicenseModule.Restoran)
        .RequireCapability("payment.collect");

        var grp = app.MapGroup("/api/v1/currency-rates")
            .RequireAuthorization()
            .RequireValidLicense();

        grp.MapGet("", async (bool? activeOnly, CurrencyRateService svc, CancellationToken ct) =>
        {
            // When the activeOnly query value is absent it counts as false.
            var result = await svc.ListAsync(activeOnly ?? false, ct);
            return ResultProblemMapper.Match(result,
                list => Results.Ok(list.Select(ToResponse).ToList()));
        });

        grp.MapPut("", async (SaveCurrencyRatesRequest req, CurrencyRateService svc, CancellationToken ct) =>
        {
            var rates = req.Rates?.Select(r => new CurrencyRateInput(r.Code, r.RateToTry, r.IsActive)).ToList();
            var result = await svc.SaveAsync(rates!, ct);
            return ResultProblemMapper.Match(result,
                list => Results.Ok(list.Select(ToResponse).ToList()));
        })
        .RequireAuthorization("Management");

        return app;
    }

    /// <summary>
    /// Copies the four DTO fields one to one, so the list and save routes return the same shape.
    /// </summary>
    private static CurrencyRateResponse ToResponse(CurrencyRateDto d) =>
        new(d.Code, d.RateToTry, d.IsActive, d.UpdatedAtUtc);
}
