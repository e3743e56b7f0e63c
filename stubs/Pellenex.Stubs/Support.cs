// Stand-in for the Raltetra remote-support gateway (Support:BaseUrl; the support client that SupportEndpoints calls):
// keeps the tickets filed and the devices registered.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using static Pellenex.Stubs.Stub;

namespace Pellenex.Stubs;

public static class SupportStub
{
    private sealed record Ticket(long Id, string Subject, string Description, string RemoteId, string DeviceName, string Status, string CreatedAt, string UpdatedAt);
    private sealed record Device(string RemoteId, bool Unattended, string UpdatedAt);

    private static readonly ConcurrentDictionary<long, Ticket> Tickets = new();
    private static readonly ConcurrentDictionary<string, Device> Devices = new();
    private static long _id;

    public static void MapSupport(this WebApplication app)
    {
        var g = app.MapGroup("/api/destek").AddEndpointFilter(Bearer);
        g.MapGet("/ozet", () => new { tickets = Tickets.Values.OrderBy(t => t.Id), devices = Devices.Values });
        g.MapPost("/talep", (JsonObject b) =>
        {
            var now = DateTime.UtcNow.ToString("O");
            var t = new Ticket(Interlocked.Increment(ref _id), S(b["subject"]) ?? "", S(b["description"]) ?? "",
                S(b["remoteId"]) ?? "", S(b["deviceName"]) ?? "", "acik", now, now);
            Tickets[t.Id] = t;
            return new { id = t.Id, status = t.Status, createdAt = t.CreatedAt };
        });
        g.MapPost("/cihaz", (JsonObject b) =>
        {
            var d = new Device(S(b["remoteId"]) ?? "", (bool?)b["unattended"] ?? false, DateTime.UtcNow.ToString("O"));
            Devices[d.RemoteId] = d;
            return new { remoteId = d.RemoteId, unattended = d.Unattended };
        });
    }
}
