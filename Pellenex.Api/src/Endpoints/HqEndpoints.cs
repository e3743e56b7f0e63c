/*
 * Maps a different set of routes depending on the sync node role, which is read once from the
 * service provider while routes are being mapped. A Single node maps nothing. Hub and Branch nodes
 * both expose the node-info endpoint. A Hub also exposes management-only branch overview reads. A
 * Branch instead exposes management-only editing of local product price and availability. Because
 * the role is fixed at mapping time, a role change only takes effect once the routes are mapped
 * again.
 */
using Pellenex.Api.Bootstrap;
using Pellenex.Application.Abstractions.Sync;
using Pellenex.Application.Services.Catalog;
using Pellenex.Application.Services.Sync;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;

namespace Pellenex.Api.Endpoints;

/// <summary>
/// Merkez operasyon yüzeyi — uygulamaya hangi modda açıldığına göre yüzeyini seçer.
/// </summary>
public static class HqEndpoints
{
    public static IEndpointRouteBuilder MapHqEndpoints(this IEndpointRouteBuilder app)
    {
        // The role comes from the root provider, not from a request scope, so every request sees
        // the same value that was resolved at startup.
        var role = app.ServiceProvider.GetRequiredService<ISyncNodeInfo>().Role;
        // In Single mode, not even the node-info endpoint is registered. Returning the builder
        // unchanged keeps the call chain intact.
        if (role == SyncNodeRole.Single) return app;

        // Her modda: admin paneli bu uçtan rolü okuyup yüzeyi ona göre seçer.
        app.MapGet("/api/v1/sync/node", async (GetSyncNodeService svc, CancellationToken ct) =>
                Results.Ok(await svc.ExecuteAsync(ct).ConfigureAwait(false)))
           .RequireAuthorization();

        if (role == SyncNodeRole.Hub)
        {
            // Every route in this group requires the Management policy in addition to
            // authentication.
            var hq = app.MapGroup("/api/v1/hq").RequireAuthorization(PolicyNames.Management);

            // The reply combines three sources: the branch list, the newest HQ menu version from
            // the store and the configured thresholds. The thresholds are cast to int, which
            // truncates, so a 90-second DelayedAfter is reported as 1.
            hq.MapGet("/branches", async (
                    HqBranchOverviewService svc,
                    IHqBranchStore store,
                    IOptions<HqOperationsOptions> options,
                    CancellationToken ct) =>
                Results.Ok(new { branches = await svc.ListAsync(ct).ConfigureAwait(false),
                                 latestHqMenuVersion = await store.GetLatestHqMenuVersionAsync(ct)
                                                                  .ConfigureAwait(false),
                                 thresholds = new
                                 {
                                     delayedAfterMinutes = (int)options.Value.DelayedAfter.TotalMinutes,
                                     offlineAfterMinutes = (int)options.Value.OfflineAfter.TotalMinutes,
                                 } }));

            hq.MapGet("/branches/{branchId:guid}", async (
                    Guid branchId,
                    HqBranchOverviewService svc,
                    CancellationToken ct) =>
            {
                // A null overview covers both an unknown branch and a branch that has never sent
                // data, and both give 404.
                var overview = await svc.GetAsync(branchId, ct).ConfigureAwait(false);
                return overview is null
                    ? Results.NotFound(new { message = "Şube bulunamadı ya da merkeze hiç veri göndermedi." })
                    : Results.Ok(overview);
            });
        }
        else if (role == SyncNodeRole.Branch)
        {
            // Şube yerel oturumu — sadece yerelden-kaynak şubeye ait ürünleri düzenleyebilir.
            var branchMenu = app.MapGroup("/api/v1/branch-menu/products").RequireAuthorization(PolicyNames.Management);

            // The service result goes through ResultProblemMapper.Match, with Results.Ok used for
            // the success value.
            branchMenu.MapGet("/{productId:guid}", async (
                    Guid productId,
                    BranchProductLocalService svc,
                    CancellationToken ct) =>
                ResultProblemMapper.Match(await svc.GetAsync(productId, ct).ConfigureAwait(false),
                                          Results.Ok));

            branchMenu.MapPut("/{productId:guid}/price", async (
                    Guid productId,
                    BranchPriceInput body,
                    BranchProductLocalService svc,
                    CancellationToken ct) =>
            {
                // Success carries no payload and returns 204. A failure's Error is turned into a
                // problem response.
                var r = await svc.SetPriceAsync(productId, body, ct).ConfigureAwait(false);
                return r.IsSuccess ? Results.NoContent() : ResultProblemMapper.ToProblem(r.Error);
            });

            // optionId is not in the route template, so it binds from the query string and is
            // passed on as null when absent.
            branchMenu.MapDelete("/{productId:guid}/price", async (
                    Guid productId,
                    Guid? optionId,
                    BranchProductLocalService svc,
                    CancellationToken ct) =>
            {
                var r = await svc.ClearPriceAsync(productId, optionId, ct).ConfigureAwait(false);
                return r.IsSuccess ? Results.NoContent() : ResultProblemMapper.ToProblem(r.Error);
            });

            branchMenu.MapPut("/{productId:guid}/availability", async (
                    Guid productId,
                    BranchAvailabilityBody body,
                    BranchProductLocalService svc,
                    CancellationToken ct) =>
            {
                // Only the Closed flag from the body reaches the service.
                var r = await svc.SetClosedAsync(productId, body.Closed, ct).ConfigureAwait(false);
                return r.IsSuccess ? Results.NoContent() : ResultProblemMapper.ToProblem(r.Error);
            });
        }

        return app;
    }

    /// <summary>
    /// Body of the availability PUT; Closed is forwarded to SetClosedAsync.
    /// </summary>
    public sealed record BranchAvailabilityBody(bool Closed);
}
