// Stand-in for the Raltetra LAN certificate service (LanCertHttpClient, 011 LanCert; LanCert:LicenseServerUrl):
// names a host per machine and signs its CSR with a test CA made at start.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using static Pellenex.Stubs.Stub;

namespace Pellenex.Stubs;

public static class LanCertStub
{
    private sealed record Order(string Hostname, string Status, string? ChainPem, DateTime? NotAfter, string OrderId, string? Error);

    private static readonly ConcurrentDictionary<string, (string Host, string Ip)> Machines = new();
    private static readonly ConcurrentDictionary<string, Order> Orders = new();
    private static readonly Lazy<X509Certificate2> Ca = new(() =>
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=Pellenex Stub Test CA", key, HashAlgorithmName.SHA256);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        return req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
    });

    public static string CaPem => Ca.Value.ExportCertificatePem();

    public static void MapLanCert(this WebApplication app)
    {
        var g = app.MapGroup("/api/lisans/sertifika").AddEndpointFilter(Bearer);
        g.MapPost("/ip", (JsonObject b) =>
        {
            var id = S(b["makinaId"]) ?? "";
            var ip = S(b["localIp"]) ?? "";
            var host = $"lan-{id[..Math.Min(10, id.Length)]}.pellenex.test";
            var changed = !Machines.TryGetValue(id, out var old) || old.Ip != ip;
            Machines[id] = (host, ip);
            return new { hostname = host, ttl = 300, changed };
        });
        g.MapPost("/talep", (JsonObject b) =>
        {
            if (!Machines.TryGetValue(S(b["makinaId"]) ?? "", out var m)) return Error(409, "ip_yok", "Önce LAN IP'sini bildirin.");
            var req = CertificateRequest.LoadSigningRequest(Convert.FromBase64String(S(b["csr"]) ?? ""), HashAlgorithmName.SHA256);
            var san = new SubjectAlternativeNameBuilder();
            san.AddDnsName(m.Host);
            req.CertificateExtensions.Add(san.Build());
            req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
            var serial = RandomNumberGenerator.GetBytes(12);
            serial[0] &= 0x7F;
            var notAfter = DateTimeOffset.UtcNow.AddDays(90);
            using var cert = req.Create(Ca.Value, DateTimeOffset.UtcNow.AddMinutes(-5), notAfter, serial);
            var order = new Order(m.Host, "ok", cert.ExportCertificatePem() + "\n" + Ca.Value.ExportCertificatePem() + "\n",
                notAfter.UtcDateTime, Guid.NewGuid().ToString("N"), null);
            Orders[order.OrderId] = order;
            return Results.Json(order);
        });
        g.MapPost("/durum", (JsonObject b) =>
            Orders.TryGetValue(S(b["siparisId"]) ?? "", out var o) ? Results.Json(o) : Error(404, "siparis_yok", "Sertifika siparişi bulunamadı."));
        g.MapPost("/birak", (JsonObject b) =>
        {
            Machines.TryRemove(S(b["makinaId"]) ?? "", out _);
            return new { };
        });
        app.MapGet("/test/lancert/ca.pem", () => CaPem);
    }
}
