/*
 * Exposes one GET route that lists the users who can take over a table as waiter. It reads all
 * users inside ReadScope, filters them with WaiterCandidateRules.Filter and passes the optional
 * includeUserId through. The route needs authorization, the Restoran module and the sale.append
 * capability.
 */
using Pellenex.Api.Auth;
using Pellenex.Api.Bootstrap;
using Pellenex.Api.Contracts.Dto;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Tables;

namespace Pellenex.Api.Endpoints;

/// <summary>Masa devri için garson adayı listesi.</summary>
public static class WaiterCandidateEndpoints
{
    /// <summary>
    /// The route is a public constant, so other code can refer to the same path.
    /// </summary>
    public const string Path = "/api/v1/visits/waiter-candidates";

    public static IEndpointRouteBuilder MapWaiterCandidateEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet(Path, async (
                Guid? includeUserId,
                IUnitOfWork uow,
                IUserRepository users,
                CancellationToken ct) =>
            await ReadScope.ReadAsync(uow, async c =>
            {
                var all = await users.ListAsync(c);
                // includeUserId is handed to the filter as given, and a missing query value
                // arrives as null.
                var filtered = WaiterCandidateRules.Filter(all, includeUserId);
                // Each summary is built with false and an empty array in its last two fields,
                // whatever the user's own data holds.
                return filtered.Select(u => new UserSummaryResponse(
                    u.Id, u.FullName, u.Role, false, Array.Empty<string>())).ToList();
            }, ct))
            .RequireAuthorization()
            .RequireModule(LicenseModule.Restoran)
            .RequireCapability("sale.append");

        return app;
    }
}
