// Stand-in for the Raltetra licence server (Licensing:ServerUrl, LanCert:LicenseServerUrl, Support:BaseUrl): refuses every
// licence (online activation, licence request, lease token) and keeps installation reports (InstallationReporter).
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Pellenex.Stubs;

public static class LicenseServerStub
{
    private const string Refused = "Bu lisans sunucusu hiçbir lisansı onaylamaz.";
    private static readonly ConcurrentQueue<JsonNode> Reports = new();

    public static void MapLicenseServer(this WebApplication app)
    {
        app.MapPost("/api/lisans/pellenex/{**rest}", () => Results.Json(new { hata = "lisans_reddedildi", mesaj = Refused }, statusCode: 403));
        app.MapPost("/api/lisans/dogrula", () => Stub.Error(403, "lisans_gecersiz", Refused));
        app.MapPost("/api/lisans/kurulum", (JsonNode report) =>
        {
            Reports.Enqueue(report);
            return Results.Json(new { update = (object?)null });
        });
        app.MapGet("/test/license/reports", () => new JsonArray([.. Reports.Select(r => r.DeepClone())]));
    }
}
