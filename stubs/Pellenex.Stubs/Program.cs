using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Pellenex.Stubs;

// Stand-ins for the outside servers, on loopback only. https URLs get a self-signed certificate made at start,
// written as PEM to CertFile (default <temp>/pellenex-stubs.pem) with the LAN test CA, for the API to trust via SSL_CERT_FILE.
var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5190");
var certFile = builder.Configuration["CertFile"] ?? Path.Combine(Path.GetTempPath(), "pellenex-stubs.pem");
builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = SelfSigned(certFile)));
builder.Services.AddHostedService<PrinterSink>();

var app = builder.Build();
app.MapTrendyol();
app.MapYemeksepeti();
app.MapMikro();
app.MapTsm();
app.MapLicenseServer();
app.MapUpdateServer();
app.MapLanCert();
app.MapRemoteTunnel();
app.MapWebMenu();
app.MapSupport();
app.MapAi();
app.MapPrinter();
app.Run();

static X509Certificate2 SelfSigned(string file)
{
    using var key = RSA.Create(2048);
    var req = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var san = new SubjectAlternativeNameBuilder();
    san.AddIpAddress(IPAddress.Loopback);
    san.AddDnsName("localhost");
    req.CertificateExtensions.Add(san.Build());
    using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1));
    File.WriteAllText(file, cert.ExportCertificatePem() + "\n" + LanCertStub.CaPem);
    Console.WriteLine($"https certificate and LAN test CA written to {file} (trust it with SSL_CERT_FILE={file})");
    return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
}

namespace Pellenex.Stubs
{
    /// <summary>Shared pieces: credential checks and JSON text reads.</summary>
    public static class Stub
    {
        /// <summary>Any non-empty Bearer token passes; tests bring their own token source.</summary>
        public static ValueTask<object?> Bearer(EndpointFilterInvocationContext c, EndpointFilterDelegate next) =>
            Credential(c.HttpContext, "Bearer").Length > 0 ? next(c) : Unauthorized();

        /// <summary>Basic "user:secret" with both parts non-empty passes.</summary>
        public static ValueTask<object?> Basic(EndpointFilterInvocationContext c, EndpointFilterDelegate next)
        {
            string pair;
            try { pair = Encoding.UTF8.GetString(Convert.FromBase64String(Credential(c.HttpContext, "Basic"))); }
            catch (FormatException) { pair = ""; }
            var i = pair.IndexOf(':');
            return i > 0 && i < pair.Length - 1 ? next(c) : Unauthorized();
        }

        public static string? S(JsonNode? n) => n?.ToString();

        public static IResult Error(int status, string code, string message) =>
            Results.Json(new { error = code, message }, statusCode: status);

        private static string Credential(HttpContext h, string scheme)
        {
            var v = h.Request.Headers.Authorization.ToString();
            return v.StartsWith(scheme + " ", StringComparison.OrdinalIgnoreCase) ? v[(scheme.Length + 1)..].Trim() : "";
        }

        private static ValueTask<object?> Unauthorized() =>
            ValueTask.FromResult<object?>(Error(401, "yetkisiz", "Kimlik doğrulanamadı."));
    }
}
