/*
 * Registers HTTP endpoints that read and save reporting settings and read a discount limit, each
 * delegating to ReportSettingsService and passing Results.Ok to Match on the returned result. The
 * settings GET and PUT share a route group that requires authentication and a valid license.
 */
using Pellenex.Api.Auth;
using Pellenex.Api.Bootstrap;
using Pellenex.Application.Services.Reporting;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Pellenex.Shared.Results;
using System.Threading;

namespace Pellenex.Api.Endpoints;

public static class ReportSettingsEndpoints
{
    public static IEndpointRouteBuilder MapReportSettingsEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/v1/settings/reporting")
            .RequireAuthorization()
            .RequireValidLicense();

        group.MapGet("", async (ReportSettingsService svc, CancellationToken ct) =>
        {
            var result = await svc.GetAsync(ct);
            return result.Match(Results.Ok);
        }).RequireCapability("report.read");

        // Beyond the group's requirements, saving also needs the "report.read" capability and the
        // "Management" authorization policy.
        group.MapPut("", async (SaveReportSettingsRequest req, ReportSettingsService svc, CancellationToken ct) =>
        {
            // Arguments are positional, so the cancellation token sits third, ahead of the later
            // settings, and the service-charge, cover, tax and kitchen fields travel together as
            // one ServiceChargeSettingsInput.
            var result = await svc.SaveAsync(
                req.BusinessDayStart,
                req.AutoCloseShifts,
                ct,
                req.BlindClose,
                req.MaxCashierDiscountPercent,
                req.AllowRememberMe,
                new ServiceChargeSettingsInput(
                    req.ServiceChargeEnabled,
                    req.ServiceChargePercent,
                    req.CoverEnabled,
                    req.CoverAmountPerGuest,
                    req.ServiceTaxId,
                    req.SkipBeforePrepVoidRecords,
                    req.KitchenDisabled));
            return result.Match(Results.Ok);
        }).RequireCapability("report.read").RequireAuthorization("Management");

        // Mapped on app rather than on the group, so this route repeats authentication and license
        // checks itself and asks for no capability.
        app.MapGet("/api/v1/settings/discount-limit", async (ReportSettingsService svc, CancellationToken ct) =>
        {
            var result = await svc.GetDiscountLimitAsync(ct);
            return result.Match(Results.Ok);
        }).RequireAuthorization().RequireValidLicense();

        return app;
    }
}
