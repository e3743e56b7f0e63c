/*
 * Runs the license request for an installation that has no key. SubmitAsync posts the form to the
 * license server and stores the request code it gets back, and GetStatusAsync later polls with
 * that stored identity and activates the key once the request is approved. Both methods go through
 * PostAsync, which validates the configured server URL and applies a 20-second timeout. It reports
 * network errors, timeouts, redirects, 5xx, 408 and 429 as ServerUnreachable and any other
 * rejection as Invalid with the server's message. The secret, machine id, code and last state are
 * kept in ILicenseRequestStore between calls, and GetStatusAsync refuses to run until SubmitAsync
 * has stored a code.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Pellenex.Application.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Pellenex.Infrastructure.Licensing;

/// <summary>
/// Anahtarsız kurulumun lisans talebi: formu Raltetra lisans sunucusuna gönderir, bekleyen talebin
/// durumunu sorar; onaylanan talebin anahtarı <see cref="ILicenseOnlineActivator"/> ile etkinleştirilir.
/// </summary>
public sealed class LicenseRequestService : ILicenseRequestService
{
    /// <summary>
    /// One message shared by every transport-style failure, so the user sees the same text whatever
    /// the underlying cause.
    /// </summary>
    private const string Unreachable = "Lisans sunucusuna ulaşılamadı. Daha sonra tekrar deneyin.";

    private readonly HttpClient _http;
    private readonly IOptions<LicenseOnlineOptions> _options;
    private readonly ILicenseService _license;
    private readonly ILicenseRequestStore _store;
    private readonly ILicenseOnlineActivator _activator;
    private readonly ILogger<LicenseRequestService> _logger;

    public LicenseRequestService(HttpClient http, IOptions<LicenseOnlineOptions> options, ILicenseService license,
        ILicenseRequestStore store, ILicenseOnlineActivator activator, ILogger<LicenseRequestService> logger)
    {
        _http = http;
        _options = options;
        _license = license;
        _store = store;
        _activator = activator;
        _logger = logger;
    }

    /// <summary>64 hex karakterlik rastgele talep sırrı.</summary>
    public static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    /// <summary>Parmak izi ve sırdan türeyen 32 hex karakterlik kurulum kimliği; ham parmak izi gönderilmez.</summary>
    public static string MachineId(string fingerprint, string secret) => Convert.ToHexString(
        HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(fingerprint)), 0, 16).ToLowerInvariant();

    public async Task<LicenseRequestResult> SubmitAsync(LicenseRequestInput input, CancellationToken ct)
    {
        // Without a fingerprint, no machine id can be derived, so the request is rejected before
        // anything is sent.
        if (string.IsNullOrWhiteSpace(_license.MachineCode))
            return new(LicenseRequestOutcome.Invalid, LicenseRequestState.None, null, "Makine parmak izi belirlenemedi.");
        var stored = _store.Load();
        // A stored secret and machine id are reused, so a resubmission keeps the same identity; a
        // new secret is made only on the first submit, and a stored id is kept even if MachineCode
        // later changes.
        var secret = stored?.Secret ?? NewSecret();
        var machineId = stored?.MachineId ?? MachineId(_license.MachineCode, secret);
        // The server receives the derived machine id and the secret, never the raw fingerprint.
        var (doc, failure) = await PostAsync("talep", new
        {
            machineId, secret, input.Title, input.TaxNo, input.TaxOffice, input.Phone, input.Email,
            input.City, input.Address, input.Note, input.Modules, version = _license.AppVersion,
        }, ct).ConfigureAwait(false);
        // On failure, nothing is saved, so any earlier stored request remains as it was.
        if (failure is not null) return failure;
        // If the reply lacks a string "code", null is saved here, and GetStatusAsync then reports
        // that there is no pending request.
        var code = Str(doc, "code");
        _store.Save(new StoredLicenseRequest(secret, machineId, code, LicenseRequestState.Pending));
        return new(LicenseRequestOutcome.Success, LicenseRequestState.Pending, code, "Talebiniz alındı; onay bekleniyor.");
    }

    public async Task<LicenseRequestResult> GetStatusAsync(CancellationToken ct, bool confirmReplace = false)
    {
        var stored = _store.Load();
        if (stored?.Code is null)
            return new(LicenseRequestOutcome.Invalid, LicenseRequestState.None, null, "Bekleyen bir lisans talebi yok.");
        var (doc, failure) = await PostAsync("talep/durum", new { stored.MachineId, stored.Secret, stored.Code }, ct)
            .ConfigureAwait(false);
        // PostAsync failures carry state None and a null code; the with-expression restores the
        // stored values so the caller still sees the request.
        if (failure is not null) return failure with { State = stored.State, Code = stored.Code };
        // The parse ignores case, so "approved" gives Approved; IsDefined rejects numeric text
        // such as "7", which TryParse would accept, and in that case the stored state is kept.
        var state = Enum.TryParse<LicenseRequestState>(Str(doc, "state"), true, out var s) && Enum.IsDefined(s) ? s : stored.State;
        // Approved without a string licenseKey skips activation and is saved as Approved, so it is
        // checked again on the next poll.
        if (state == LicenseRequestState.Approved && Str(doc, "licenseKey") is { } key)
        {
            var activation = await _activator.ActivateAsync(key, ct).ConfigureAwait(false);
            // Returns before Save, so the store keeps its earlier state and the next call polls
            // and tries activation again.
            if (!activation.Success)
                return new(activation.Status == OnlineActivationStatus.ServerUnreachable
                    ? LicenseRequestOutcome.ServerUnreachable : LicenseRequestOutcome.Invalid, state, stored.Code, activation.Message);
            state = LicenseRequestState.Activated;
        }
        // Only defined enum values reach this point, so the store never receives an undefined
        // state.
        _store.Save(stored with { State = state });
        // The discard arm covers None and any other member not listed.
        return new(LicenseRequestOutcome.Success, state, stored.Code, state switch
        {
            LicenseRequestState.Pending => "Talebiniz onay bekliyor.",
            LicenseRequestState.Rejected => "Talebiniz reddedildi; bilgileri düzeltip yeniden gönderin.",
            LicenseRequestState.Approved => "Talebiniz onaylandı.",
            LicenseRequestState.Activated => "Lisansınız etkinleştirildi.",
            _ => "Talep durumu bilinmiyor.",
        });
    }

    /// <summary>Sunucuya JSON gönderir; ulaşılamazsa ya da reddederse sonucu hata olarak döndürür.</summary>
    private async Task<(JsonElement Doc, LicenseRequestResult? Failure)> PostAsync(string path, object body, CancellationToken ct)
    {
        var opts = _options.Value;
        // Only absolute URLs are allowed, and HTTPS is always accepted; plain HTTP passes only
        // when AllowInsecureServer is set, and anything else fails without a request being made.
        if (!Uri.TryCreate(opts.ServerUrl, UriKind.Absolute, out var baseUri)
            || (baseUri.Scheme != Uri.UriSchemeHttps && (!opts.AllowInsecureServer || baseUri.Scheme != Uri.UriSchemeHttp)))
            return (default, Fail(LicenseRequestOutcome.ServerUnreachable, Unreachable));
        try
        {
            // The linked source cancels after 20 seconds or when the caller cancels, whichever
            // comes first.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(20));
            // Because the relative path begins with a slash, any path in ServerUrl is replaced and
            // only its scheme, host and port are used.
            using var resp = await _http.PostAsJsonAsync(new Uri(baseUri, "/api/lisans/pellenex/" + path), body, cts.Token)
                .ConfigureAwait(false);
            // The body is read before the status check so error replies can supply a message;
            // invalid or empty JSON leaves doc undefined, and Str then returns null.
            var text = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            JsonElement doc = default;
            try { doc = JsonSerializer.Deserialize<JsonElement>(text); } catch (JsonException) { }
            var status = (int)resp.StatusCode;
            if (resp.IsSuccessStatusCode) return (doc, null);
            // For example, 302, 503, 429 and 408 are treated as unreachable, while 400, 403 or 404
            // fall through to Invalid.
            if (status is >= 300 and < 400 or >= 500 or 429 or 408)
                return (doc, Fail(LicenseRequestOutcome.ServerUnreachable, Unreachable));
            // The rejection message is taken from "mesaj" if present, then from "message", then
            // from the fixed fallback text.
            return (doc, Fail(LicenseRequestOutcome.Invalid,
                Str(doc, "mesaj") ?? Str(doc, "message") ?? "Lisans talebi sunucu tarafından reddedildi."));
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException && !ct.IsCancellationRequested)
        {
            // The filter catches only when the caller has not cancelled, so the 20-second timeout
            // counts as unreachable while the caller's own cancellation propagates; only the
            // exception type name is logged.
            _logger.LogWarning("Lisans sunucusuna ulaşılamadı ({Type}).", ex.GetType().Name);
            return (default, Fail(LicenseRequestOutcome.ServerUnreachable, Unreachable));
        }
    }

    /// <summary>
    /// Uses state None and a null code; GetStatusAsync replaces both with the stored values.
    /// </summary>
    private static LicenseRequestResult Fail(LicenseRequestOutcome outcome, string message)
        => new(outcome, LicenseRequestState.None, null, message);

    /// <summary>
    /// Returns null when the document is not an object, when the property is missing, or when its
    /// value is not a string; for example, "code": 123 gives null.
    /// </summary>
    private static string? Str(JsonElement o, string name)
        => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;
}
