using Pellenex.Api.Bootstrap;
using Pellenex.Application.Services.Setup;

namespace Pellenex.Api.Endpoints;

/// <summary>PUT body for saving the tenancy's legal business identity.</summary>
public sealed record SaveBusinessProfileRequest(
    string? Name, string? Address, string? Phone, string? TaxOffice, string? TaxNumber);

public static class BusinessProfileEndpoints
{
    /// <summary>Legal business identity (name / address / tax). GET is any authenticated user;
    /// PUT additionally requires the Management policy.</summary>
    public static IEndpointRouteBuilder MapBusinessProfileEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route in this group needs an authenticated user and a valid license. Endpoints
        // added here get both checks.
        var g = app.MapGroup("/api/v1/settings/business")
                   .RequireAuthorization()
                   .RequireValidLicense();

        g.MapGet("", async (BusinessProfileService svc, CancellationToken ct) =>
            (await svc.GetAsync(ct)).Match(Results.Ok));

        // Management is added on top of the group's checks and does not replace them. Null fields
        // pass to SaveAsync unchanged.
        g.MapPut("", async (SaveBusinessProfileRequest req, BusinessProfileService svc, CancellationToken ct) =>
            (await svc.SaveAsync(req.Name, req.Address, req.Phone, req.TaxOffice, req.TaxNumber, ct)).Match(Results.Ok))
            .RequireAuthorization("Management");

        return app;
    }
}
