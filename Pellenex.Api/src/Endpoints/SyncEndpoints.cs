using Pellenex.Application.Abstractions.Sync;
using Pellenex.Application.Services.Sync;

namespace Pellenex.Api.Endpoints;

/// <summary>Sync işletim yüzeyi: push/pull hizmet uçları.</summary>
/// <remarks>
/// <c>Sync:AllowUnsafeMultiBranch</c> kapalıyken (varsayılan) uçlar 503 döner. Kimlik doğrulama
/// anahtar-başlık yolunda: şubeye özel anahtar (<c>X-Branch-Id</c> + <c>X-Branch-Key</c>) ya da
/// <c>Sync:AllowSharedApiKey</c> açıkken <c>X-Api-Key</c> eşleşmesi. Yönetim uçları JWT ile
/// <c>SyncAdminEndpoints</c> içindedir.
/// </remarks>
public static class SyncEndpoints
{
    /// <param name="app">Yol grubunun bağlandığı uç yöneltici.</param>
    /// <returns><paramref name="app" /> — zincirleme için.</returns>
    public static IEndpointRouteBuilder MapSyncEndpoints(this IEndpointRouteBuilder app)
    {
        // Nothing is enforced at the group level. Every handler here must run the flag check and
        // AuthenticateAsync itself.
        var group = app.MapGroup("/api/v1/sync").AllowAnonymous(); // yetki uçta: şubeye özel anahtar veya paylaşımlı API anahtarı

        group.MapPost("/push", async (List<SyncEnvelope>? envelopes, HttpContext http, ISyncStore store, ISyncBranchCredentialStore creds, IConfiguration cfg, CancellationToken ct) =>
        {
            // The flag is checked before authentication, so a disabled node returns 503 whatever
            // credentials are sent.
            if (!SyncEnabled(cfg))
                return Results.StatusCode(503);
            if (await SyncBranchAuth.AuthenticateAsync(http, cfg, creds, ct) is not { } caller)
                return Results.Unauthorized();
            // Stamping happens after authentication because it needs the caller. Any branch id in
            // the body is replaced; a shared-key caller sets it to null.
            envelopes = caller.Stamp(envelopes!); // gövde kimliği değil, anahtarın sahibi yazılır

            var response = await SyncPushHandler.HandleAsync(store, envelopes, ApplyPolicy(cfg), ct);
            return Results.Ok(new { response.Received, response.Written, response.Applied, response.FailedIds, response.RejectedIds, response.RetryIds });
        });

        group.MapGet("/pull", async (
            long? since, int? batch, long? window, int? feed, long? afterXact, Guid? afterId,
            HttpContext http, ISyncStore store, ISyncBranchCredentialStore creds, IConfiguration cfg, CancellationToken ct) =>
        {
            if (!SyncEnabled(cfg))
                return Results.StatusCode(503);
            // Only success matters here; branch and shared-key callers read the same data.
            if (await SyncBranchAuth.AuthenticateAsync(http, cfg, creds, ct) is null)
                return Results.Unauthorized();
            // The default is 200, limited to 1..1000. For example, batch=5000 gives 1000 and
            // batch=0 gives 1.
            var boundedBatch = Math.Clamp(batch ?? 200, 1, 1000);

            if (feed == 1) // global master akışı
            {
                // The cursor needs both afterXact and afterId; if only one is sent, no cursor is
                // passed.
                var cursor = afterXact is not null && afterId is not null
                    ? new SyncFeedCursor(afterXact.Value, afterId.Value)
                    : null;
                var page = await store.ReadMasterFeedAsync(cursor, boundedBatch, ct);

                // The client (HttpSyncClient) sends nextXactId/nextId back as afterXact/afterId to
                // read the next page.
                return Results.Ok(new
                {
                    page.Envelopes,
                    nextXactId = page.Next?.XactId,
                    nextId = page.Next?.Id,
                    page.FeedEpoch,
                    page.HasMore
                });
            }

            // since is required only for the delta path; the master feed ignores it.
            if (since is null)
                return Results.BadRequest(new { error = "since parametresi zorunludur." });

            // window defaults to 1000 and, unlike batch, has no upper limit.
            var envelopes = await store.ReadMasterDeltaAsync(since.Value, boundedBatch, window ?? 1000, ct);

            return Results.Ok(envelopes);
        });

        return app;
    }

    /// <summary>Sync etkin mi (feature flag; varsayılan kapalı).</summary>
    /// <param name="cfg">Ayarlar.</param>
    /// <returns>Etkin mi.</returns>
    private static bool SyncEnabled(IConfiguration cfg) => cfg.GetValue("Sync:AllowUnsafeMultiBranch", false);

    /// <summary>Canlı uygulama politikası (<c>Sync:MaxApplyAttempts</c> ile ayarlanabilir; varsayılan 5).</summary>
    /// <param name="cfg">Ayarlar.</param>
    /// <returns>Politika (deneme sınırı en az 1).</returns>
    private static SyncApplyPolicy ApplyPolicy(IConfiguration cfg) =>
        SyncApplyPolicy.Default with
        {
            MaxAttempts = Math.Max(1, cfg.GetValue("Sync:MaxApplyAttempts", 5))
        };

    /// <summary>Paylaşımlı anahtar başlığı <c>X-Api-Key</c> ile Sync:IncomingApiKey eşleşiyor mu.</summary>
    /// <param name="http">HTTP bağlamı.</param>
    /// <param name="cfg">Ayarlar.</param>
    /// <returns>Yetkili mi.</returns>
    internal static bool ValidApiKey(HttpContext http, IConfiguration cfg)
    {
        var expected = cfg["Sync:IncomingApiKey"];
        // A blank configured key rejects every request, so an empty header can never match an
        // empty setting.
        if (string.IsNullOrWhiteSpace(expected))
            return false;
        var provided = http.Request.Headers["X-Api-Key"].ToString();

        // FixedTimeEquals compares the bytes in time that does not depend on where they differ.
        // Inputs of different lengths return false.
        return !string.IsNullOrEmpty(provided)
            && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.UTF8.GetBytes(provided),
                System.Text.Encoding.UTF8.GetBytes(expected));
    }
}
