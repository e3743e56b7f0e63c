// Stand-in for the Raltetra web menu service (RaltetraWebMenuClient, 011 WebMenu; WebMenu:BaseUrl, https only):
// keeps images and the published menu, queues guest orders and waiter calls a test places, keeps the statuses written back.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using static Pellenex.Stubs.Stub;

namespace Pellenex.Stubs;

public static class WebMenuStub
{
    private sealed class GuestRequest
    {
        public required Guid Ref { get; init; }
        public required JsonObject Body { get; init; }
        public string? Status { get; set; }
        public string? Message { get; set; }
    }

    private static readonly ConcurrentDictionary<string, int> Images = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<Guid, GuestRequest> Requests = new();
    private static string? _snapshot;

    public static void MapWebMenu(this WebApplication app)
    {
        var g = app.MapGroup("/api/menu").AddEndpointFilter(Bearer);
        g.MapPost("/gorsel/eksik", (JsonObject b) =>
            new { missing = (b["missing"] as JsonArray)?.Select(S).Where(h => h is not null && !Images.ContainsKey(h)).ToList() ?? [] });
        g.MapPost("/gorsel", async (HttpRequest r) =>
        {
            using var ms = new MemoryStream();
            await r.Body.CopyToAsync(ms);
            var sha = Convert.ToHexStringLower(SHA256.HashData(ms.ToArray()));
            if (!string.Equals(sha, r.Headers["X-Image-Sha256"], StringComparison.OrdinalIgnoreCase))
                return Error(400, "ozet_uyusmuyor", "Görselin SHA-256 özeti tutmuyor.");
            Images[sha] = (int)ms.Length;
            return Results.Ok(new { });
        });
        g.MapPost("/yayinla", async (HttpRequest r) =>
        {
            _snapshot = await new StreamReader(r.Body).ReadToEndAsync();
            return Results.Ok(new { });
        });
        app.MapDelete("/api/menu", () =>
        {
            _snapshot = null;
            return Results.Ok(new { });
        }).AddEndpointFilter(Bearer);
        g.MapGet("/aktarim/bekleyen", () => new
        {
            enabled = _snapshot is not null,
            queued = Requests.Values.Where(q => q.Status is null).Select(q => q.Body).ToList(),
            open = Requests.Values.Where(q => q.Status is "pending" or "accepted")
                .Select(q => new { @ref = q.Ref, requestId = S(q.Body["requestId"]), sessionKey = S(q.Body["sessionKey"]), status = q.Status }).ToList(),
        });
        g.MapPost("/aktarim/durum", (JsonObject b) =>
        {
            foreach (var item in (b["items"] as JsonArray)?.OfType<JsonObject>() ?? [])
                if (Guid.TryParse(S(item["ref"]), out var id) && Requests.TryGetValue(id, out var q))
                    (q.Status, q.Message) = (S(item["status"]), S(item["message"]));
            return Results.Ok(new { });
        });

        // Test only: queue a guest order/call {kind, requestId, sessionKey, digest, callKind, lines[]}; read what was published and written back.
        app.MapPost("/test/webmenu/requests", (JsonObject b) =>
        {
            var q = new GuestRequest { Ref = Guid.NewGuid(), Body = b };
            b["ref"] = q.Ref;
            Requests[q.Ref] = q;
            return new { @ref = q.Ref };
        });
        app.MapGet("/test/webmenu", () => new
        {
            snapshot = _snapshot is null ? null : JsonNode.Parse(_snapshot),
            images = Images,
            requests = Requests.Values.Select(q => new { @ref = q.Ref, status = q.Status, message = q.Message }),
        });
    }
}
