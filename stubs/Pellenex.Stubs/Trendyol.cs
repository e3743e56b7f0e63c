// Stand-in for the Trendyol Go / Getir integrator API (TrendyolClient, 003). Trendyol:BaseUrlOverride = http://127.0.0.1:5190/trendyol/
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using static Pellenex.Stubs.Stub;

namespace Pellenex.Stubs;

/// <summary>Holds the packages a test places and moves them through the statuses the client asks for.</summary>
public static class TrendyolStub
{
    private static readonly Dictionary<(string Sid, string Id), JsonObject> Packages = new();
    private static readonly ConcurrentDictionary<(string Sid, string RemoteId), string> Products = new();
    private static readonly object Gate = new();
    private static long _nextId = 100000;

    public static void MapTrendyol(this WebApplication app)
    {
        var g = app.MapGroup("/trendyol/order/meal/suppliers/{sid}").AddEndpointFilter(Basic);
        g.MapGet("/packages", (string sid, string? packageStatuses, long? packageModificationStartDate, int? page, int? size) =>
        {
            var statuses = (packageStatuses ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
            int p = Math.Max(0, page ?? 0), s = Math.Max(1, size ?? 50);
            lock (Gate)
            {
                var all = Packages.Where(kv => kv.Key.Sid == sid).Select(kv => kv.Value)
                    .Where(x => statuses.Length == 0 || statuses.Contains(S(x["packageStatus"])))
                    .Where(x => (long)x["packageModificationDate"]! >= (packageModificationStartDate ?? 0))
                    .OrderBy(x => (long)x["packageModificationDate"]!).ToList();
                return Results.Json(new
                {
                    page = p, size = s, totalElements = all.Count, totalPages = (all.Count + s - 1) / s,
                    content = all.Skip(p * s).Take(s).Select(x => x.DeepClone()).ToList(),
                });
            }
        });
        g.MapGet("/packages/{id}", (string sid, string id) =>
        {
            lock (Gate) return Packages.TryGetValue((sid, id), out var p) ? Results.Json(p.DeepClone()) : NotFound();
        });
        g.MapPut("/packages/picked", (string sid, JsonObject b) => Move(sid, S(b["packageId"]), "Picking", ["Created"]));
        g.MapPut("/packages/invoiced", (string sid, JsonObject b) => Move(sid, S(b["packageId"]), "Invoiced", ["Picking"]));
        g.MapPut("/packages/{id}/manual-shipped", (string sid, string id) => Move(sid, id, "Shipped", ["Invoiced"]));
        g.MapPut("/packages/{id}/manual-delivered", (string sid, string id) => Move(sid, id, "Delivered", ["Shipped"]));
        g.MapPut("/packages/unsupplied", (string sid, JsonObject b) =>
        {
            var items = b["itemIdList"]?.AsArray().Select(S).ToHashSet() ?? [];
            return Move(sid, S(b["packageId"]), "UnSupplied", ["Created", "Picking"], p =>
            {
                foreach (var item in p["lines"]?.AsArray().SelectMany(l => l?["items"]?.AsArray() ?? []) ?? [])
                    if (item is JsonObject o && items.Contains(S(o["packageItemId"]))) o["isCancelled"] = true;
            });
        });
        g.MapPut("/products/{remoteId}/status", (string sid, string remoteId, JsonObject b) =>
        {
            Products[(sid, remoteId)] = S(b["status"]) ?? "";
            return Results.Ok();
        });

        // Test only: place (or replace) a package, read the product statuses.
        app.MapPost("/test/trendyol/suppliers/{sid}/packages", (string sid, JsonObject p) =>
        {
            lock (Gate)
            {
                p["id"] ??= Interlocked.Increment(ref _nextId);
                p["packageStatus"] ??= "Created";
                p["packageModificationDate"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                Packages[(sid, S(p["id"])!)] = p;
                return Results.Json(new { id = S(p["id"]) });
            }
        });
        app.MapGet("/test/trendyol/suppliers/{sid}/products", (string sid) =>
            Products.Where(kv => kv.Key.Sid == sid).ToDictionary(kv => kv.Key.RemoteId, kv => kv.Value));
    }

    /// <summary>Moves a package to <paramref name="to"/> when it stands in one of <paramref name="from"/>; otherwise 409.</summary>
    private static IResult Move(string sid, string? id, string to, string[] from, Action<JsonObject>? change = null)
    {
        lock (Gate)
        {
            if (id is null || !Packages.TryGetValue((sid, id), out var p)) return NotFound();
            var now = S(p["packageStatus"]);
            if (!from.Contains(now))
                return Results.Json(new { errors = new[] { new { message = $"Paket {now} durumunda; {to} yapılamaz." } } }, statusCode: 409);
            change?.Invoke(p);
            p["packageStatus"] = to;
            p["packageModificationDate"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            return Results.Ok();
        }
    }

    private static IResult NotFound() =>
        Results.Json(new { errors = new[] { new { message = "Paket bulunamadı." } } }, statusCode: 404);
}
