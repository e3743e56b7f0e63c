// Stand-in for the Raltetra remote tunnel grant service (RaltetraRemoteTunnelClient, 011 RemoteAccess; LanCert:LicenseServerUrl):
// one temporary tunnel per machine until released. The grant is only handed to the cloudflared stand-in (stubs/cloudflared).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using static Pellenex.Stubs.Stub;

namespace Pellenex.Stubs;

public static class RemoteTunnelStub
{
    private sealed record Grant(string Hostname, string TunnelId, string TunnelToken);

    private static readonly ConcurrentDictionary<string, Grant> Grants = new();

    public static void MapRemoteTunnel(this WebApplication app)
    {
        var g = app.MapGroup("/api/lisans/tunel").AddEndpointFilter(Bearer);
        g.MapPost("/talep", (JsonObject b) => Grants.GetOrAdd(S(b["makina"]) ?? "", _ => new Grant(
            "garson-" + new string(RandomNumberGenerator.GetItems<char>("abcdefghijklmnopqrstuvwxyz234567", 10)) + ".raltetra.com.tr",
            Guid.NewGuid().ToString(), Convert.ToBase64String(RandomNumberGenerator.GetBytes(48)))));
        g.MapPost("/birak", (JsonObject b) =>
        {
            Grants.TryRemove(S(b["makina"]) ?? "", out _);
            return new { };
        });
    }
}
