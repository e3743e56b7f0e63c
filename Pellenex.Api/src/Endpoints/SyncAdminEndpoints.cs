/*
 * Maps the sync administration endpoints under /api/v1/sync using two route groups that share the
 * prefix but differ in authorization. One group requires the Admin role and handles branch
 * credentials, recovery completion and the baseline ritual. The other requires the Management
 * policy and handles consolidated tables, reconciliation and summaries. Each handler delegates to
 * an injected store and turns a null, false or unsuccessful result into a 404 or 409 response.
 * Date-range handlers validate first through RangeError, and branch-local handlers read
 * Sync:BranchId through LocalBranch.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Sync;

namespace Pellenex.Api.Endpoints;

/// <summary>
/// Sync yönetim uçları (JWT): şube anahtarı al/iptal, merkez kurtarma kapanışı ve açılış ritüeli
/// Admin rolü gerektirir; tabela uçları (konsolide bakiye, reconcile, özet) Management politikası ister.
/// </summary>
public static class SyncAdminEndpoints
{
    /// <summary>Tarih aralığının gün cinsinden sınırı.</summary>
    private const int MaxRangeDays = 92;

    /// <param name="app">Yol grubunun bağlandığı uç yöneltici.</param>
    /// <returns><paramref name="app" /> — zincirleme için.</returns>
    public static IEndpointRouteBuilder MapSyncAdminEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/v1/sync").RequireAuthorization(p => p.RequireRole("Admin"));
        // Both groups map the same prefix; the group a route is added to decides whether the Admin
        // role or the Management policy applies.
        var managementGroup = app.MapGroup("/api/v1/sync").RequireAuthorization("Management");

        // Şube anahtarı al/yenile (tam anahtar yalnız bu yanıtta) / iptal
        group.MapPost("/branch-credentials/{branchId:guid}", async (Guid branchId, ISyncBranchCredentialStore creds, ICurrentUser user, CancellationToken ct) =>
        {
            // The calling user's id is passed along with the branch, so the store receives who
            // issued the key.
            var issued = await creds.IssueAsync(branchId, user.UserId, ct);
            // A null result from the store is the only path to 404; every non-null result returns
            // the full key.
            return issued is null
                ? Results.NotFound(new { error = "Şube bulunamadı." })
                : Results.Ok(new { issued.BranchId, issued.Key, issued.KeyPrefix, issued.CreatedAtUtc,
                    note = "Anahtar yalnız bu yanıtta gösterilir; şubenin Sync:BranchKey ayarına yazın." });
        });
        group.MapDelete("/branch-credentials/{branchId:guid}", async (Guid branchId, ISyncBranchCredentialStore creds, ICurrentUser user, CancellationToken ct) =>
        {
            // Revocation returns a boolean rather than an object, so the response carries no body
            // on success.
            var revoked = await creds.RevokeAsync(branchId, user.UserId, ct);
            return revoked ? Results.NoContent() : Results.NotFound(new { error = "Şubenin aktif sync anahtarı yok." });
        });
        // Anahtar listesi
        group.MapGet("/branch-credentials", async (ISyncBranchCredentialStore creds, CancellationToken ct) =>
        {
            var list = await creds.ListAsync(ct);
            return Results.Ok(list);
        });

        // Merkez kurtarma kapanışı: geri-yüklemeden sonra bekleyen kurtarma durumunu kapatır;
        // bekleyen durum yoksa 404 döner.
        group.MapPost("/recovery/complete", async (ISyncStore store, CancellationToken ct) =>
        {
            // Takes no input from the request; whether a pending recovery exists is decided
            // entirely by the store.
            var completed = await store.CompleteRecoveryAsync(ct);
            return completed ? Results.Ok(new { completed = true })
                : Results.NotFound(new { error = "Bekleyen merkez kurtarma durumu yok (geri yüklenmiş şube yalnız yeni tabanla kapanır)." });
        });

        // --- Konsolide tabela ---
        managementGroup.MapGet("/consolidated-balances", async (string? partyType, ISyncReconciliationStore store, CancellationToken ct) =>
        {
            // A missing or blank partyType defaults to Customer.
            var type = string.IsNullOrWhiteSpace(partyType) ? "Customer" : partyType;
            // The check ignores case, so "supplier" is accepted and passed on to the store with
            // its original casing.
            if (!type.Equals("Customer", StringComparison.OrdinalIgnoreCase) && !type.Equals("Supplier", StringComparison.OrdinalIgnoreCase))
                return Results.BadRequest(new { error = "partyType Customer veya Supplier olmalı." });
            var rows = await store.GetConsolidatedBalancesAsync(type, ct);
            // totalBalance is summed here from the returned rows, so an empty result yields a
            // total of 0.
            return Results.Ok(new { partyType = type, rows, totalBalance = rows.Sum(r => r.Total) });
        });

        managementGroup.MapGet("/consolidated-loyalty", async (ISyncReconciliationStore store, CancellationToken ct) =>
        {
            var rows = await store.GetConsolidatedLoyaltyAsync(ct);
            return Results.Ok(new { rows, totalPoints = rows.Sum(r => r.TotalPoints) });
        });

        // --- Sync kapanış tabelası ---
        managementGroup.MapGet("/reconcile", async (Guid branchId, DateOnly from, DateOnly to,
            ISyncReconciliationStore store, ICurrentUser user, CancellationToken ct) =>
        {
            // RangeError returns null for a valid range, so the property pattern binds a message
            // only when validation fails.
            if (RangeError(from, to) is { } error)
                return Results.BadRequest(new { error });
            var report = await store.ReconcileAsync(branchId, from, to, user.UserId, ct);
            return Results.Ok(report);
        });

        managementGroup.MapGet("/summary", async (DateOnly from, DateOnly to,
            ISyncReconciliationStore store, IConfiguration cfg, CancellationToken ct) =>
        {
            if (RangeError(from, to) is { } error)
                return Results.BadRequest(new { error });
            // Summaries are only built on a branch node, which is one whose configuration holds a
            // non-empty branch GUID.
            var branchId = LocalBranch(cfg);
            if (branchId is null)
                return Results.BadRequest(new { error = "Sync:BranchId ayarlı değil (şube node'u değil)." });

            return Results.Ok(await store.BuildSummaryAsync(branchId.Value, from, to, branchId, ct));
        });

        // Uses the same range and branch checks as /summary, but asks the store to publish the
        // summaries instead of returning them.
        managementGroup.MapPost("/summary/publish", async (DateOnly from, DateOnly to,
            ISyncReconciliationStore store, IConfiguration cfg, CancellationToken ct) =>
        {
            if (RangeError(from, to) is { } error)
                return Results.BadRequest(new { error });
            var branchId = LocalBranch(cfg);
            if (branchId is null)
                return Results.BadRequest(new { error = "Sync:BranchId ayarlı değil (şube node'u değil)." });

            var published = await store.PublishDailySummariesAsync(branchId.Value, from, to, ct);
            return Results.Ok(new { published });
        });

        // Açılış/geri-yükleme ritüeli: şubede, admin JWT ile; backupReference ritüelin izi olarak iletilir.
        group.MapPost("/baseline", async (SyncBaselineBody body, ISyncBaselineStore store,
            IConfiguration cfg, ICurrentUser user, CancellationToken ct) =>
        {
            var branchId = LocalBranch(cfg);
            if (branchId is null)
                return Results.BadRequest(new { error = "Sync:BranchId ayarlı değil; açılış şube node'unda yapılır." });

            // A body with a null BackupReference still runs, receiving an empty string as its
            // reference.
            var result = await store.RunAsync(
                new SyncBaselineRequest(branchId.Value, body.BackupReference ?? string.Empty, user.UserId), ct);
            // A failed run maps to 409 Conflict and exposes only the store's Error text.
            return result.Success ? Results.Ok(result) : Results.Conflict(new { error = result.Error });
        });

        return app;
    }

    /// <summary>Şube node kimliği (varsa); merkez/çok-şube modunda null.</summary>
    private static Guid? LocalBranch(IConfiguration cfg) =>
        Guid.TryParse(cfg["Sync:BranchId"], out var id) && id != Guid.Empty ? id : null;

    private static string? RangeError(DateOnly from, DateOnly to)
    {
        // A reversed range is rejected first, so the length check below never sees a negative
        // difference.
        if (from > to) return "Başlangıç tarihi bitiş tarihinden sonra olamaz.";
        // DayNumber differences exclude the start day: from equal to to gives 0, a difference of
        // 91 spans 92 calendar days and passes, and 92 is rejected.
        if (to.DayNumber - from.DayNumber >= MaxRangeDays)
            return $"Tarih aralığı en fazla {MaxRangeDays} gün olabilir.";
        return null;
    }

    /// <summary>Açılış ritüeli gövdesi.</summary>
    /// <param name="BackupReference">Doktor/yedek izi.</param>
    public sealed record SyncBaselineBody(string BackupReference);
}
