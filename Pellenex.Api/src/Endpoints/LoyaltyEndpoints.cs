/*
 * Registers the HTTP routes for the loyalty program, customer loyalty records, per-sale loyalty
 * actions and campaigns. Every group requires an authenticated user and a valid license. Each
 * route then adds either a capability or the management policy, and some writes are also locked
 * per branch. Handlers bind route, query and body values, call LoyaltyService or CampaignService,
 * and turn each result into an OK response or a problem response through ResultProblemMapper.
 * Campaign routes convert request dates to UTC on the way in, and on the way out they add an
 * eligibility verdict computed from the clock and the session branch.
 */
using Pellenex.Api.Auth;
using Pellenex.Api.Bootstrap;
using Pellenex.Api.Contracts.Dto;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Services.Loyalty;
using Pellenex.Domain.Loyalty;
using Campaign = Pellenex.Domain.Loyalty.Campaign;
using Pellenex.Shared.Errors;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Pellenex.Api.Endpoints;

/// <summary>
/// Sadakat programı + kampanya/promosyon. Hepsi lisans korumalı ve yetkili.
/// </summary>
public static class LoyaltyEndpoints
{
    /// <summary>Rapor aralığı için üst sınır (gün) — aşırı geniş aralık API'yi yormasın.</summary>
    public const int MaxReportDays = 366;

    public static IEndpointRouteBuilder MapLoyaltyEndpoints(this IEndpointRouteBuilder app)
    {
        // Every loyalty route sits under this group, so it inherits both the authorization and the
        // license requirement on top of its own policy or capability.
        var loyalty = app.MapGroup("/api/v1/loyalty").RequireAuthorization().RequireValidLicense();

        loyalty.MapGet("/program", async (Guid? branchId, LoyaltyService svc, CancellationToken ct) =>
            ResultProblemMapper.Match(await svc.GetProgramAsync(branchId, ct), Results.Ok))
            .RequireCapability("table.read");
        // The request fields are passed positionally to LoyaltyProgramInput, so their order must
        // match that constructor's parameter order.
        loyalty.MapPut("/program", async (SaveLoyaltyProgramRequest req, LoyaltyService svc, CancellationToken ct) =>
            ResultProblemMapper.Match(await svc.SaveProgramAsync(new LoyaltyProgramInput(req.BranchId,
                    req.EarnPointsPerTry, req.RedeemTryPerPoint, req.MinRedeemPoints, req.MaxRedeemRatio,
                    req.ExpireMonths, req.IsActive), ct), Results.Ok))
            .RequireAuthorization(AuthorizationSetup.ManagementPolicyName)
            .LockedOnBranch("loyalty_programs");

        // Both bounds are required query values, and they are checked here before the service is
        // called.
        loyalty.MapGet("/report", async (DateTime? fromUtc, DateTime? toUtc, LoyaltyService svc, CancellationToken ct) =>
        {
            // If either bound is missing, the handler returns a validation problem and never calls
            // ReportAsync.
            if (fromUtc is null || toUtc is null)
                return ResultProblemMapper.ToProblem(Error.Validation("fromUtc ve toUtc zorunludur."));
            var from = AsUtc(fromUtc.Value);
            var to = AsUtc(toUtc.Value);
            // The check runs after UTC normalization, so mixed DateTime kinds cannot distort it.
            // Equal bounds are rejected, a 366-day span passes, and a span of 366.5 days fails.
            if (to <= from || (to - from).TotalDays > MaxReportDays)
                return ResultProblemMapper.ToProblem(Error.Validation(
                    $"Aralık 0 ile {MaxReportDays} gün arasında olmalıdır."));
            return ResultProblemMapper.Match(await svc.ReportAsync(from, to, ct), Results.Ok);
        }).RequireCapability("report.read");

        // Takes no input. The count returned by ExpireAsync is wrapped as an object with an
        // expired property.
        loyalty.MapPost("/expire", async (LoyaltyService svc, CancellationToken ct) =>
        {
            var result = await svc.ExpireAsync(ct);
            return ResultProblemMapper.Match(result, count => Results.Ok(new { expired = count }));
        }).RequireAuthorization(AuthorizationSetup.ManagementPolicyName);

        // When the limit query value is omitted it defaults to 200. No upper bound is enforced
        // here.
        loyalty.MapGet("/customers/{customerId:guid}", async (Guid customerId, int? limit, LoyaltyService svc, CancellationToken ct) =>
            ResultProblemMapper.Match(await svc.GetCustomerAsync(customerId, limit ?? 200, ct), Results.Ok))
            .RequireCapability("table.read");

        loyalty.MapPost("/customers/{customerId:guid}/consents", async (Guid customerId, RecordConsentRequest req, LoyaltyService svc, CancellationToken ct) =>
            ResultProblemMapper.Match(await svc.RecordConsentAsync(customerId,
                    new ConsentInput(req.Purpose, req.Granted, req.TextVersion, req.Source), req.RequestId, ct),
                Results.Ok))
            .RequireCapability("sale.append");

        // On success the response carries only the resulting balance, wrapped as an object with a
        // balance property.
        loyalty.MapPost("/customers/{customerId:guid}/adjustments", async (Guid customerId, LoyaltyAdjustmentRequest req, LoyaltyService svc, CancellationToken ct) =>
        {
            var result = await svc.AdjustAsync(customerId, req.Points, req.Reason, req.RequestId, ct);
            return ResultProblemMapper.Match(result, balance => Results.Ok(new { balance }));
        }).RequireAuthorization(AuthorizationSetup.ManagementPolicyName);

        // KVKK silme — yönetici müşterinin kişisel verisini anonimleştirir.
        app.MapGroup("/api/v1/customers").RequireAuthorization().RequireValidLicense()
            .MapPost("/{customerId:guid}/erase-personal-data", async (Guid customerId,
                    ErasePersonalDataRequest? req, LoyaltyService svc, CancellationToken ct) =>
            {
                // The body is optional. When it is absent, a null RequestId is forwarded to the
                // service.
                var result = await svc.ErasePersonalDataAsync(customerId, req?.RequestId, ct);
                return ResultProblemMapper.Match(result, Results.Ok);
            }).RequireAuthorization(AuthorizationSetup.ManagementPolicyName);

        // Routes under this group take the sale id from the route, and each one also carries the
        // auth and license requirements.
        var sale = app.MapGroup("/api/v1/sales/{saleId:guid}/loyalty").RequireAuthorization().RequireValidLicense();

        sale.MapGet("", async (Guid saleId, LoyaltyService svc, CancellationToken ct) =>
            ResultProblemMapper.Match(await svc.GetSaleAsync(saleId, ct), Results.Ok))
            .RequireCapability("table.read");

        sale.MapPut("/customer", async (Guid saleId, AttachSaleCustomerRequest req, LoyaltyService svc, CancellationToken ct) =>
            ResultProblemMapper.Match(await svc.AttachCustomerAsync(saleId, req.CustomerId, req.RequestId, ct),
                Results.Ok))
            .RequireCapability("payment.collect");

        sale.MapPost("/redeem", async (Guid saleId, RedeemPointsRequest req, LoyaltyService svc, CancellationToken ct) =>
            ResultProblemMapper.Match(await svc.RedeemAsync(saleId, req.Points, req.RequestId, ct), Results.Ok))
            .RequireCapability("payment.collect");

        // Unlike its neighbours in this group, this route resolves CampaignService rather than
        // LoyaltyService.
        sale.MapPost("/campaigns", async (Guid saleId, ApplyCampaignRequest req, CampaignService svc, CancellationToken ct) =>
            ResultProblemMapper.Match(await svc.ApplyAsync(saleId, req.CampaignId, req.RequestId, ct), Results.Ok))
            .RequireCapability("payment.collect");

        // The body is optional here too, so RequestId becomes null when none is sent.
        sale.MapPost("/remove-discounts", async (Guid saleId, LoyaltyCommandRequest? req, LoyaltyService svc, CancellationToken ct) =>
            ResultProblemMapper.Match(await svc.RemoveDiscountsAsync(saleId, req?.RequestId, ct), Results.Ok))
            .RequireCapability("payment.collect");

        var campaigns = app.MapGroup("/api/v1/campaigns").RequireAuthorization().RequireValidLicense();

        // clock.UtcNow is read inside the Select, once per campaign. Eligibility is therefore
        // evaluated per row, not against a single shared instant.
        campaigns.MapGet("", async (IPosSession session, IClock clock, CampaignService svc, CancellationToken ct) =>
            ResultProblemMapper.Match(await svc.ListAsync(ct), rows => Results.Ok(
                rows.Select(c => ToDto(c, clock.UtcNow, session.BranchId)).ToList())))
            .RequireCapability("table.read");

        // SaveAsync receives a null id here, whereas the PUT route passes the route id. Both
        // routes return the saved campaign through ToDto.
        campaigns.MapPost("", async (SaveCampaignRequest req, IPosSession session, IClock clock,
                CampaignService svc, CancellationToken ct) =>
            ResultProblemMapper.Match(await svc.SaveAsync(null, ToInput(req), ct),
                c => Results.Ok(ToDto(c, clock.UtcNow, session.BranchId))))
            .RequireAuthorization(AuthorizationSetup.ManagementPolicyName)
            .LockedOnBranch("campaigns");

        campaigns.MapPut("/{id:guid}", async (Guid id, SaveCampaignRequest req, IPosSession session, IClock clock,
                CampaignService svc, CancellationToken ct) =>
            ResultProblemMapper.Match(await svc.SaveAsync(id, ToInput(req), ct),
                c => Results.Ok(ToDto(c, clock.UtcNow, session.BranchId))))
            .RequireAuthorization(AuthorizationSetup.ManagementPolicyName)
            .LockedOnBranch("campaigns");

        return app;
    }

    /// <summary>
    /// Only the two validity dates are transformed, via AsUtcOrNull; every other request field is
    /// copied as is.
    /// </summary>
    private static CampaignInput ToInput(SaveCampaignRequest r)
        => new(r.Name, r.Kind, r.Value, r.Scope, r.ProductId, r.CategoryId,
            AsUtcOrNull(r.ValidFromUtc), AsUtcOrNull(r.ValidToUtc), r.DaysOfWeek, r.StartMinute, r.EndMinute,
            r.IsActive, r.BranchId);

    /// <summary>
    /// CheckEligibility returns null when the campaign applies at nowUtc for the given branch. That
    /// null becomes the boolean flag, and any non-null reason is sent alongside it.
    /// </summary>
    private static CampaignDto ToDto(Campaign c, DateTime nowUtc, Guid branchId)
    {
        var reason = CampaignRules.CheckEligibility(c, nowUtc, branchId);
        return new CampaignDto(c.Id, c.Name, c.Kind, c.Value, c.Scope, c.ProductId, c.CategoryId,
            c.ValidFromUtc, c.ValidToUtc, c.DaysOfWeek, c.StartMinute, c.EndMinute, c.IsActive, c.BranchId,
            reason is null, reason);
    }

    /// <summary>
    /// A Local value is shifted to UTC. An Unspecified value keeps its clock reading and is only
    /// relabelled as UTC, so 14:00 Unspecified stays 14:00.
    /// </summary>
    private static DateTime AsUtc(DateTime value)
        => value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
        };

    /// <summary>
    /// Null is passed through unchanged. Any other value goes through AsUtc.
    /// </summary>
    private static DateTime? AsUtcOrNull(DateTime? value)
        => value is { } v ? AsUtc(v) : null;
}
