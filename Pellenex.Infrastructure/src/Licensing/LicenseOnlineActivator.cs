/*
 * Activates or previews a license key against the configured license server. The key is trimmed
 * and format-checked, then posted with the machine fingerprint, and a string licenseToken from a
 * 2xx reply goes to the license service. ActivateAsync installs the token and then saves the key,
 * while PreviewAsync only asks the license service to preview it. Both run through FetchTokenAsync
 * under a one-slot semaphore, so only one request runs at a time. MapErrorAsync sorts error
 * replies into machine-limit, unreachable or rejected results, and LicenseOnlineOptions decides
 * whether plain http is accepted.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Pellenex.Application.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Pellenex.Infrastructure.Licensing;

/// <summary>
/// <para>Lisans sunucusu yapılandırması (<c>appsettings "Licensing"</c>). Test ortamına
/// geçildiğinde appsettings değişir, kod dokunmaz.</para>
/// </summary>
public sealed class LicenseOnlineOptions
{
    public const string SectionName = "Licensing";

    /// <summary>
    /// FetchTokenAsync only accepts an absolute URI with https, or http when AllowInsecureServer is
    /// true; any other value gives ServerUnreachable before any request is sent.
    /// </summary>
    public string ServerUrl { get; set; } = "https://raltetra.example";

    /// <summary>Geliştirme/LAN testi için <c>ServerUrl</c>'ı <c>http</c> kabul eder (varsayılan false,
    /// yalnız https).</summary>
    public bool AllowInsecureServer { get; set; }
}

/// <summary>
/// <para>Lisans anahtarı çevrimiçi doğrulaması (B3). Yalnız anahtar girişi uçlarında tetiklenir
/// — başlangıç, sayaç ya da periyodik döngüde asla (IL §5 etkinleştirme
/// istisnası). Eşzamanlı çağrılar tek tek işlenir.</para>
///
/// <para>Zaman aşımı • bağlantı hatası • 3xx/5xx/429/408 • boş/geçersiz
/// <c>licenseToken</c> → <see cref="OnlineActivationStatus.ServerUnreachable"/>;
/// 409 ya da «koltuk»/«dolu» içeren hata kodu → <c>MachineLimitReached</c>; diğer sunucu
/// reddi → <c>Rejected</c>. Bu yollar mevcut lisansa ve satışlara dokunmaz.</para>
/// </summary>
public sealed class LicenseOnlineActivator : ILicenseOnlineActivator
{
    /// <summary>
    /// Shared text for every ServerUnreachable outcome: a bad server URL, a transport failure, a
    /// local timeout, or a 3xx/5xx/429/408 reply.
    /// </summary>
    private const string Unreachable =
        "Lisans sunucusuna ulaşılamadı. Mevcut lisansınız ve satışlarınız etkilenmedi; " +
        "internet bağlantısını kontrol edip tekrar deneyin.";

    /// <summary>
    /// This path starts with a slash, so combining it with new Uri(baseUri, ...) replaces any path
    /// already in ServerUrl instead of appending to it.
    /// </summary>
    private const string ActivationEndpoint = "/api/lisans/pellenex/etkinlestir";

    private readonly HttpClient _http;
    private readonly IOptions<LicenseOnlineOptions> _options;
    private readonly ILicenseService _license;
    private readonly ILicenseKeyStore? _keyStore;
    private readonly ILogger<LicenseOnlineActivator> _logger;
    /// <summary>
    /// One slot, taken by both ActivateAsync and PreviewAsync, so a preview and an activation never
    /// overlap.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// keyStore may be null; activation then still succeeds, it just does not save the key.
    /// </summary>
    public LicenseOnlineActivator(
        HttpClient http,
        IOptions<LicenseOnlineOptions> options,
        ILicenseService license,
        ILicenseKeyStore? keyStore,
        ILogger<LicenseOnlineActivator> logger)
    {
        _http = http;
        _options = options;
        _license = license;
        _keyStore = keyStore;
        _logger = logger;
    }

    /// <summary>Anahtar biçimi: boş değil, en çok 64 karakter; yalnız ASCII harf, rakam ve tire.</summary>
    public static bool IsValidKeyFormat(string? key) =>
        !string.IsNullOrEmpty(key)
        && key.Length <= 64
        && key.All(c => char.IsAsciiLetterOrDigit(c) || c == '-');

    /// <summary>Yönlendirme izlemeyen, süresi ve yanıt boyutu sınırlı istemci.</summary>
    public static HttpClient CreateHttpClient()
    {
        // Redirects are not followed, so a 3xx reply reaches MapErrorAsync and counts as
        // unreachable; the 20-second per-request limit in FetchTokenAsync fires before this
        // 25-second client timeout.
        var handler = new SocketsHttpHandler { AllowAutoRedirect = false };
        return new HttpClient(handler, disposeHandler: true)
        {
            Timeout = TimeSpan.FromSeconds(25),
            MaxResponseContentBufferSize = 64 * 1024,
        };
    }

    public async Task<OnlineActivationResult> ActivateAsync(string key, CancellationToken ct)
    {
        // The wait sits outside the try, so a cancelled wait never calls Release on a slot it did
        // not take.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Awaited inside the try, so the slot is held until the whole activation, including
            // the key save, has finished.
            return await ActivateCoreAsync(key, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async Task<OnlinePreviewResult> PreviewAsync(string key, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Okuma: çalışan geçerli lisans saklanmaz / kaydedilmez / üzerine yazılmaz
            // (saklama YALNIZ <see cref="ActivateAsync"/> yolunda).
            var (token, failure) = await FetchTokenAsync((key ?? string.Empty).Trim(), ct)
                .ConfigureAwait(false);
            // On failure only the status and message carry over into the preview result.
            if (failure is not null)
            {
                return new OnlinePreviewResult(failure.Status, failure.Message);
            }

            // FetchTokenAsync returns either a token or a failure, so the token is non-null here.
            var preview = _license.Preview(token!);
            return preview.Success
                ? new OnlinePreviewResult(OnlineActivationStatus.Success, null, preview.Modules)
                : new OnlinePreviewResult(
                    OnlineActivationStatus.Rejected,
                    "Sunucudan gelen lisans doğrulanamadı: " + preview.Reason);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<OnlineActivationResult> ActivateCoreAsync(string key, CancellationToken ct)
    {
        // A null key becomes empty and is then rejected by the format check instead of throwing; "
        // AB-12 " is sent and saved as "AB-12".
        key = (key ?? string.Empty).Trim();

        var (token, failure) = await FetchTokenAsync(key, ct).ConfigureAwait(false);
        if (failure is not null)
        {
            return failure;
        }

        // The license is installed before the key is saved, so a rejected token leaves the key
        // store untouched.
        var install = _license.Activate(token!);
        if (install.Success is false)
        {
            return new OnlineActivationResult(
                OnlineActivationStatus.Rejected,
                "Sunucudan gelen lisans doğrulanamadı: " + install.Reason);
        }

        // Lisans kurulduktan sonra anahtar saklanır; başarısızlık etkin lisansı bozmaz.
        try
        {
            _keyStore?.Save(key);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Lisans anahtarı yerel olarak saklanamadı (lisans yine de etkin): {Type}", ex.GetType().Name);
            // Still Success: the license is already active, and the third argument tells the user
            // that the key was not kept.
            return new OnlineActivationResult(OnlineActivationStatus.Success, null,
                "Lisans etkin; çevrimiçi özellikler için anahtar kaydedilemedi.");
        }

        return new OnlineActivationResult(OnlineActivationStatus.Success, null);
    }

    /// <summary>Anahtarı sunucuya gönderip lisans belirtecini alır; etkinleştirme ve önizleme
    /// için ortak yol.</summary>
    private async Task<(string? Token, OnlineActivationResult? Failure)> FetchTokenAsync(string key, CancellationToken ct)
    {
        // Format and fingerprint are checked before any network call, and both of these failures
        // return Rejected rather than unreachable.
        if (IsValidKeyFormat(key) is false)
        {
            return (null, new OnlineActivationResult(OnlineActivationStatus.Rejected,
                "Lisans anahtarı biçimi geçersiz (en çok 64 karakter; harf, rakam ve tire)."));
        }

        if (string.IsNullOrWhiteSpace(_license.MachineCode))
        {
            return (null, new OnlineActivationResult(OnlineActivationStatus.Rejected, "Makine parmak izi belirlenemedi."));
        }

        var opts = _options.Value;
        if (Uri.TryCreate(opts.ServerUrl, UriKind.Absolute, out var baseUri) is false
            || (baseUri.Scheme != Uri.UriSchemeHttps
                && (opts.AllowInsecureServer is false || baseUri.Scheme != Uri.UriSchemeHttp)))
        {
            _logger.LogWarning("Licensing:ServerUrl geçerli bir https adresi değil.");
            return (null, new OnlineActivationResult(OnlineActivationStatus.ServerUnreachable, Unreachable));
        }

        // Gizlilik: gövde ASLA loglanmaz.
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // This local limit is linked to ct; if it fires, the OperationCanceledException is
            // caught below and becomes ServerUnreachable, because ct itself was not cancelled.
            cts.CancelAfter(TimeSpan.FromSeconds(20));
            using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUri, ActivationEndpoint))
            {
                Content = JsonContent.Create(new
                {
                    key,
                    machine = _license.MachineCode,
                    host = Environment.MachineName,
                    version = _license.AppVersion,
                    v = _license.AppMajorVersion,
                }),
            };
            using var resp = await _http.SendAsync(req, cts.Token).ConfigureAwait(false);

            if (resp.IsSuccessStatusCode is false)
            {
                return (null, await MapErrorAsync(resp, cts.Token).ConfigureAwait(false));
            }

            string? token = null;
            try
            {
                // Only a string licenseToken is taken; a missing property, a number or malformed
                // JSON leaves token null.
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false));
                if (doc.RootElement.TryGetProperty("licenseToken", out var tk) && tk.ValueKind == JsonValueKind.String)
                {
                    token = tk.GetString();
                }
            }
            catch (JsonException)
            {
                // bozuk yanıt -> aşağıda beklenmeyen yanıt
            }

            // A 2xx reply without a usable token counts as unreachable, not rejected, so the user
            // is told to retry.
            if (string.IsNullOrWhiteSpace(token))
            {
                return (null, new OnlineActivationResult(OnlineActivationStatus.ServerUnreachable,
                    "Lisans sunucusu beklenmeyen bir yanıt verdi. Mevcut lisansınız etkilenmedi."));
            }

            return (token, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            // This tells the caller's cancellation apart from the 20-second local timeout, which
            // also arrives as OperationCanceledException.
            if (ct.IsCancellationRequested)
            {
                throw; // çağıranın iptali yutulmaz
            }

            _logger.LogWarning("Lisans sunucusuna ulaşılamadı ({Type}).", ex.GetType().Name);
            return (null, new OnlineActivationResult(OnlineActivationStatus.ServerUnreachable, Unreachable));
        }
    }

    /// <summary>
    /// Lisans sunucusunun hata yanıtını sınıflar. Hata kodu (<c>hata</c>/<c>error</c>, en çok 60
    /// karakter) yalnız sınıflamada kullanılır; mesaj (<c>mesaj</c>/<c>message</c>, en çok 300
    /// karakter) varsa kullanıcıya gösterilir, yoksa yerel metin kullanılır.
    /// </summary>
    private static async Task<OnlineActivationResult> MapErrorAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        // Empty defaults keep the Contains checks and Pick working when the body is not JSON.
        var code = "";
        var message = "";
        try
        {
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            foreach (var prop in new[] { "hata", "error" })
            {
                // "hata" is tried before "error"; a value longer than 60 characters is skipped and
                // the next name is tried.
                if (doc.RootElement.TryGetProperty(prop, out var v) &&
                    (v.GetString() is { Length: <= 60 } c))
                {
                    code = c;
                    break;
                }
            }

            // Same order rule for the message: "mesaj" before "message", and nothing over 300
            // characters is used.
            foreach (var prop in new[] { "mesaj", "message" })
            {
                if (doc.RootElement.TryGetProperty(prop, out var m) && m.GetString() is { Length: <= 300 } msg)
                {
                    message = msg;
                    break;
                }
            }
        }
        catch (JsonException)
        {
        }

        var status = (int)resp.StatusCode;
        // Case-insensitive substring match, so codes such as "KOLTUK_YOK" or "lisans_dolu" both
        // count as a machine limit.
        var machineLimit = code.Contains("koltuk", StringComparison.OrdinalIgnoreCase)
                   || code.Contains("dolu", StringComparison.OrdinalIgnoreCase);
        // Checked before the transient range, so a 503 whose code contains "dolu" still yields
        // MachineLimitReached.
        if (machineLimit || status is 409)
        {
            return new OnlineActivationResult(OnlineActivationStatus.MachineLimitReached,
                Pick(message, "Bu anahtarın makine hakkı dolmuş. Başka bir makineden kaldırın ya da Raltetra ile görüşün."));
        }

        // "and" binds tighter than "or": this matches 300–399, 500 and above, 429 or 408. So 429
        // counts as unreachable, while 404 falls through to Rejected.
        if (status is >= 300 and < 400 or >= 500 or 429 or 408)
        {
            // 3xx/5xx/429/408 geçici kabul edilir: sunucuya ulaşılamadı sayılır, yerel değer değişmez.
            return new OnlineActivationResult(OnlineActivationStatus.ServerUnreachable, Unreachable);
        }

        // Every other status, for example 400, 401, 403 or 404, is a rejection and uses the
        // server's message when one was read.
        return new OnlineActivationResult(OnlineActivationStatus.Rejected,
            Pick(message, "Lisans anahtarı geçersiz ya da kullanılamıyor."));
    }

    /// <summary>
    /// A blank or whitespace-only server message falls back to the local text.
    /// </summary>
    private static string Pick(string? message, string fallback) =>
        string.IsNullOrWhiteSpace(message) ? fallback : message;
}
