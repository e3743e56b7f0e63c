/*
 * Gets a machine token from the licence server and uses it to call the certificate API on the same
 * server. RaltetraLicenseTokenSource posts the licence key, taken from options or else from the
 * key store, together with a derived machine ID. It caches the returned token and reuses it until
 * ten minutes before its lease ends. LanCertHttpClient sends each certificate call as a
 * bearer-authenticated POST that carries that machine ID, and retries once with a fresh token
 * after a 401. Both classes turn failed responses into LanCertApiException through
 * ToExceptionAsync.
 */
using System.Linq;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Pellenex.Api.Tls;
using Pellenex.Application.Abstractions;
using Pellenex.Shared;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Pellenex.Api.LanCert;

/// <summary>Lisans sunucusundan makine token'ı alır ve süresi dolmadan önbellekte tutar.
/// Lisans anahtarı yapılandırmadan, yoksa anahtar deposundan okunur.</summary>
public sealed class RaltetraLicenseTokenSource : ILanLicenseTokenSource
{
    private readonly HttpClient _http;
    private readonly LanCertOptions _o;
    private readonly System.Func<DateTimeOffset> _now;
    /// <summary>
    /// One-slot gate serialises GetTokenAsync, so concurrent callers share one validation request
    /// and the token and its expiry always change together.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private string? _token;
    private DateTimeOffset _validUntil;
    private readonly ILicenseKeyStore? _keyStore;

    public RaltetraLicenseTokenSource(HttpClient http, IOptions<LanCertOptions> options,
        ILicenseService license, System.Func<DateTimeOffset>? now = null,
        ILicenseKeyStore? keyStore = null)
    {
        _keyStore = keyStore;
        _http = http;
        _o = options.Value;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        // Computed once at construction; every LanCertHttpClient request sends this same value.
        MachineId = DeriveMachineId(_o.MachineId, license.MachineCode);
    }

    public string MachineId { get; }

    /// <summary>Donanıma bağlı 32-hex kimlik: yapılandırılmış değer varsa o, yoksa makine kodundan (SHA-256'nın ilk 16 baytı, hex) türetilir.</summary>
    public static string DeriveMachineId(string? configured, string? machineCode)
    {
        // The configured ID is accepted only when it is exactly 32 hex characters in either case;
        // a 31-character value or one containing 'g' falls through to hashing.
        if (!string.IsNullOrWhiteSpace(configured) && configured.Length == 32 &&
            configured.All(Uri.IsHexDigit))
        {
            return configured.ToLowerInvariant();
        }

        var code = machineCode ?? Environment.MachineName;
        // Falls back to the host name when there is no machine code; 16 digest bytes give 32 hex
        // characters, the same shape as a valid configured ID.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("pellenex-machine|" + code));
        return Convert.ToHexString(hash, 0, 16).ToLowerInvariant();
    }

    public async Task<string> GetTokenAsync(bool forceRefresh, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // With a lease ending at 12:00, the cached token is returned at 11:49 but refetched
            // from 11:50 on; forceRefresh always skips the cache.
            if (!forceRefresh && _token is not null &&
                _now() < _validUntil - TimeSpan.FromMinutes(10))
            {
                return _token;
            }

            // The options key takes precedence, and the key store is read only when that key is
            // blank.
            var key = !string.IsNullOrWhiteSpace(_o.LicenseKey)
                ? _o.LicenseKey
                : _keyStore?.Load();
            if (string.IsNullOrWhiteSpace(key))
            {
                // HTTP status 0 marks a local configuration error rather than a server response.
                throw new LanCertApiException("yapilandirma", "LanCert:LicenseKey tanımlı değil.", 0);
            }

            using var resp = await _http.PostAsJsonAsync("/api/lisans/dogrula", new
            {
                lisansAnahtari = key,
                urun = _o.Product,
                makinaId = MachineId,
                versiyon = ""
            }, ct).ConfigureAwait(false);

            if (!resp.IsSuccessStatusCode)
            {
                throw await LanCertHttpClient.ToExceptionAsync(resp, ct).ConfigureAwait(false);
            }

            var dto = await resp.Content.ReadFromJsonAsync<TokenResponse>(ct).ConfigureAwait(false);
            // A missing body, a null token and an empty token are all rejected the same way.
            if (string.IsNullOrEmpty(dto?.Token))
            {
                throw new LanCertApiException("gecersiz_yanit", "Lisans sunucusu token döndürmedi.", 0);
            }

            _token = dto.Token;

            // Token içindeki kira bitiş zamanı okunamazsa bir saat geçerli sayılır.
            _validUntil = ParseLeaseUntil(dto.Token) ?? _now().AddHours(1);

            return _token;
        }
        finally
        {
            _gate.Release();
        }
    }

    private sealed record TokenResponse([property: System.Text.Json.Serialization.JsonPropertyName("token")] string? Token);

    public static DateTimeOffset? ParseLeaseUntil(string token)
    {
        try
        {
            // Only the first dot-separated segment is decoded, after mapping the base64url
            // characters to the standard base64 alphabet.
            var payload = token.Split('.')[0].Replace('-', '+').Replace('_', '/');
            // Restores stripped padding: a 10-character segment gets (4 - 2) % 4 = 2 '='
            // characters, while a 12-character one gets none.
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Convert.FromBase64String(payload));
            // A timestamp without an offset is read as UTC; a missing or non-string leaseUntil
            // returns null, as do the decode failures caught below.
            if (doc.RootElement.TryGetProperty("leaseUntil", out var lu) &&
                lu.ValueKind == JsonValueKind.String &&
                DateTimeOffset.TryParse(lu.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed))
            {
                return parsed;
            }
        }
        catch (Exception ex) when (ex is FormatException or JsonException or IndexOutOfRangeException)
        {
            // Çözümlenemeyen token: bitiş zamanı bilinmiyor.
        }

        return null;
    }
}

public sealed class LanCertHttpClient : ILanCertClient
{
    /// <summary>
    /// Web defaults write camelCase property names and read responses case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private HttpClient _http;
    private ILanLicenseTokenSource _tokens;
    public LanCertHttpClient(HttpClient http, ILanLicenseTokenSource tokens)
    {
        _http = http;
        _tokens = tokens;
    }

    public Task<LanIpResult> UpdateIpAsync(string lanIp, CancellationToken ct) =>
        Post<LanIpResult>("ip", new { localIp = lanIp, makinaId = _tokens.MachineId }, ct);

    public Task<LanCertOrder> RequestAsync(byte[] csrDer, string lanIp, CancellationToken ct) =>
        Post<LanCertOrder>("talep", new
        {
            csr = Convert.ToBase64String(csrDer),
            localIp = lanIp,
            makinaId = _tokens.MachineId
        }, ct);

    public Task<LanCertOrder> PollAsync(string orderId, CancellationToken ct) =>
        Post<LanCertOrder>("durum", new { siparisId = orderId, makinaId = _tokens.MachineId }, ct);

    /// <summary>
    /// The response is read as a JsonElement and discarded, so a JSON null body still raises the
    /// empty-response error.
    /// </summary>
    public Task ReleaseAsync(CancellationToken ct) =>
        Post<JsonElement>("birak", new { makinaId = _tokens.MachineId }, ct);

    /// <summary>
    /// Attempt 0 uses the cached token, and only a 401 on that attempt loops; attempt 1 forces a
    /// new token, so a second 401 is thrown like any other failure.
    /// </summary>
    private async Task<T> Post<T>(string path, object body, CancellationToken ct)
    {
        for (var attempt = 0; ; attempt++)
        {
            var token = await _tokens.GetTokenAsync(forceRefresh: attempt > 0, ct).ConfigureAwait(false);
            // The request is rebuilt on each attempt because an HttpRequestMessage cannot be sent
            // twice.
            using var req = new HttpRequestMessage(HttpMethod.Post, "/api/lisans/sertifika/" + path)
            {
                Content = JsonContent.Create(body, options: Json)
            };
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            if (resp.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
            {
                continue; // token geçersiz veya süresi dolmuş — yenilenip bir kez daha denenir.
            }
            if (!resp.IsSuccessStatusCode)
            {
                throw await ToExceptionAsync(resp, ct).ConfigureAwait(false);
            }
            var dto = await resp.Content.ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false);
            // A JSON null body throws here with the real status code.
            return dto ?? throw new LanCertApiException("gecersiz_yanit", "Boş yanıt.", (int)resp.StatusCode);
        }
    }

    public static async Task<LanCertApiException> ToExceptionAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        var code = "sunucu";
        var message = "Lisans sunucusu hatası.";
        TimeSpan? retry = null;
        try
        {
            var raw = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(raw);
            // The server's code and message replace the defaults only when they fit within 40 and
            // 300 characters.
            if (doc.RootElement.TryGetProperty("error", out var e) && e.GetString() is { } es && es.Length <= 40)
                code = es;
            if (doc.RootElement.TryGetProperty("message", out var m) && m.GetString() is { } ms && ms.Length <= 300)
                message = ms;
        }
        catch (JsonException)
        {
            // Gövde JSON değil — varsayılan kod ve mesaj kalır.
        }

        // A Retry-After delay is used as given, while an absolute date is turned into a span
        // measured from the current UTC time.
        retry = resp.Headers.RetryAfter?.Delta
                ?? (resp.Headers.RetryAfter?.Date is { } d ? d - DateTimeOffset.UtcNow : null);
        return new LanCertApiException(code, message, (int)resp.StatusCode, retry);
    }
}
