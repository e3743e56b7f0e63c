// Stand-in for the TSM fiscal cloud (TÜGEM/inPOS portal; ITsmClient, 004 Fiscal/Tsm). Fiscal:Tsm:BaseUrl = http://127.0.0.1:5190/tsm
using System.Text.Json.Nodes;
using static Pellenex.Stubs.Stub;

namespace Pellenex.Stubs;

/// <summary>Matches a test places, orders added, read, found, deleted and marked processed. Basic e-mail:password.</summary>
public static class TsmStub
{
    private static readonly List<JsonObject> Matches = new();
    private static readonly Dictionary<string, JsonObject> Orders = new();
    private static readonly object Gate = new();

    public static void MapTsm(this WebApplication app)
    {
        var g = app.MapGroup("/tsm").AddEndpointFilter(Basic);
        g.MapGet("/customer/get/query", () => { lock (Gate) return new JsonArray([.. Matches.Select(m => m.DeepClone())]); });
        g.MapPost("/order/add", (JsonObject o) =>
        {
            lock (Gate)
            {
                var csn = Csn(o);
                var match = Matches.FirstOrDefault(m => S(m["id"]) == S(o["matchId"]) || csn.Count > 0 && csn.All(Csn(m).Contains));
                if (match is null) return Error(400, "eslesme_yok", "Eşleşme ya da cihaz bulunamadı.");
                var order = (JsonObject)o.DeepClone();
                order["id"] = Guid.NewGuid().ToString("N");
                order["matchId"] = S(match["id"]);
                order["status"] = "OPEN";
                order["processed"] = false;
                order["createdAtUtc"] = DateTime.UtcNow;
                Orders[S(order["id"])!] = order;
                return Results.Json(order.DeepClone());
            }
        });
        g.MapGet("/order/get/query", (string? csn, string? matchId, int? no, string? status) =>
        {
            lock (Gate)
                return new JsonArray([.. Orders.Values.Where(o => (csn is null || Csn(o).Contains(csn))
                    && (matchId is null || S(o["matchId"]) == matchId) && (no is null || (int?)o["no"] == no)
                    && (status is null || S(o["status"]) == status)).Select(o => o.DeepClone())]);
        });
        g.MapGet("/order/get/{id}", (string id, string? csn) =>
        {
            lock (Gate) return Get(id, csn) is { } o ? Results.Json(o.DeepClone()) : NotFound();
        });
        g.MapDelete("/order/{id}", (string id) =>
        {
            lock (Gate)
            {
                if (Get(id, null) is not { } o) return NotFound();
                if (S(o["status"]) != "OPEN") return Error(409, "silinemez", "Yalnız açık sipariş silinebilir.");
                Orders.Remove(id);
                return Results.Ok(new { });
            }
        });
        g.MapPost("/order/{id}/processed", (string id, string? csn) =>
        {
            lock (Gate)
            {
                if (Get(id, csn) is not { } o) return NotFound();
                if (S(o["status"]) != "CLOSED") return Error(409, "kapanmadi", "Sipariş henüz kapanmadı.");
                o["processed"] = true;
                return Results.Ok(new { });
            }
        });

        // Test only: add a match {id, name, taxPayerTitle, taxPayerNo, csn[]}; set what the device did to an order
        // (e.g. {status:"CLOSED", receiptNo:"12", zNo:"3"}); read the orders.
        app.MapPost("/test/tsm/matches", (JsonObject m) => { lock (Gate) Matches.Add(m); return Results.Ok(); });
        app.MapPost("/test/tsm/orders/{id}", (string id, JsonObject change) =>
        {
            lock (Gate)
            {
                if (!Orders.TryGetValue(id, out var o)) return NotFound();
                foreach (var (k, v) in change.ToList()) o[k] = v?.DeepClone();
                return Results.Json(o.DeepClone());
            }
        });
        app.MapGet("/test/tsm/orders", () => { lock (Gate) return new JsonArray([.. Orders.Values.Select(o => o.DeepClone())]); });
    }

    private static List<string> Csn(JsonObject o) => (o["csn"] as JsonArray)?.Select(c => S(c)!).ToList() ?? [];

    /// <summary>An order sent to given devices is hidden from another device's csn.</summary>
    private static JsonObject? Get(string id, string? csn) =>
        Orders.TryGetValue(id, out var o) && (csn is null || Csn(o) is not { Count: > 0 } l || l.Contains(csn)) ? o : null;

    private static IResult NotFound() => Error(404, "bulunamadi", "Sipariş bulunamadı.");
}
