// Stand-in for the Yemeksepeti relay (YemeksepetiRelayClient, 008). Per-branch relay URL (RelayUrl) = http://127.0.0.1:5190/yemeksepeti
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using static Pellenex.Stubs.Stub;

namespace Pellenex.Stubs;

/// <summary>Event queue with sequence numbers and ack, order commands with their state, availability.</summary>
public static class YemeksepetiStub
{
    private sealed record RelayEvent(long Seq, string Type, string? OrderToken, string? RemoteOrderId, DateTime OccurredAtUtc, JsonNode? Payload);
    private sealed record Command(string CommandId, string Status, string? Error, string? CurrentState);

    private static readonly List<RelayEvent> Events = new();
    private static readonly ConcurrentDictionary<string, string> Orders = new();
    private static readonly ConcurrentDictionary<Guid, Command> Commands = new();
    private static readonly ConcurrentDictionary<string, bool> Availability = new();
    private static long _seq;

    /// <summary>Order state each command needs, and the state it leaves.</summary>
    private static readonly Dictionary<string, (string[] From, string To)> Moves = new()
    {
        ["accept"] = (["new"], "accepted"),
        ["reject"] = (["new"], "rejected"),
        ["cancel"] = (["new", "accepted"], "cancelled"),
    };

    public static void MapYemeksepeti(this WebApplication app)
    {
        var g = app.MapGroup("/yemeksepeti/v1").AddEndpointFilter(Bearer);
        g.MapGet("/health", (IConfiguration cfg) => new { remoteId = cfg["Yemeksepeti:RemoteId"] ?? "stub-vendor" });
        g.MapGet("/events", (long after, int? limit) =>
        {
            lock (Events)
            {
                var page = Events.Where(e => e.Seq > after).Take(Math.Clamp(limit ?? 50, 1, 50)).ToList();
                return new { lastSeq = page.Count > 0 ? page[^1].Seq : after, events = page };
            }
        });
        g.MapPost("/events/ack", (JsonObject b) =>
        {
            var upTo = (long?)b["upToSeq"] ?? 0;
            lock (Events) Events.RemoveAll(e => e.Seq <= upTo);
            return Results.Ok(new { });
        });
        g.MapPost("/orders/{token}/{kind}", (string token, string kind, JsonObject? b) =>
        {
            if (!Moves.TryGetValue(kind, out var move)) return Error(404, "bilinmeyen_komut", "Bilinmeyen komut.");
            if (!Orders.TryGetValue(token, out var state)) return Error(404, "siparis_yok", "Sipariş bulunamadı.");
            var id = Guid.TryParse(S(b?["commandId"]), out var cid) ? cid : Guid.NewGuid();
            Command cmd;
            if (state == move.To || (move.From.Contains(state) && Orders.TryUpdate(token, move.To, state)))
                cmd = new(id.ToString(), "Sent", null, move.To);
            else
                cmd = new(id.ToString(), "Failed", $"Sipariş {state} durumunda; {kind} uygulanamaz.", state);
            Commands[id] = cmd;
            return Results.Json(cmd, statusCode: 202);
        });
        g.MapPut("/remoteId/{id}/availability", (string id, JsonObject b) =>
        {
            Availability[id] = (bool?)b["available"] ?? false;
            return Results.Ok(new { });
        });
        g.MapGet("/commands/{id:guid}", (Guid id) =>
            Commands.TryGetValue(id, out var c) ? Results.Json(c) : Error(404, "komut_yok", "Komut bulunamadı."));

        // Test only: place an event (a new order token starts as "new"), read order states and availability.
        app.MapPost("/test/yemeksepeti/events", (JsonObject b) =>
        {
            var payload = b["payload"]?.DeepClone();
            var token = S(b["orderToken"]) ?? S(payload?["token"]);
            if (token is not null) Orders.TryAdd(token, "new");
            lock (Events)
            {
                var e = new RelayEvent(++_seq, S(b["type"]) ?? "order", token, S(b["remoteOrderId"]) ?? S(payload?["code"]), DateTime.UtcNow, payload);
                Events.Add(e);
                return new { seq = e.Seq };
            }
        });
        app.MapGet("/test/yemeksepeti", () => new { orders = Orders, availability = Availability });
    }
}
