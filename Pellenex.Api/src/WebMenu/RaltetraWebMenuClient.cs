/*
 * Talks to the Raltetra web menu endpoints over HTTP: it asks which image hashes the server lacks,
 * uploads images, publishes or withdraws a menu snapshot, pulls queued and open relay requests and
 * writes their statuses back. Every public call passes a request factory to SendAsync, which adds
 * a bearer token, retries once after a 401 and turns any other failure into a
 * WebMenuCloudException. Large inputs are split into batches, so one request carries at most 600
 * hashes or 50 status records.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Pellenex.Api.LanCert;
using Pellenex.Application.Services.WebMenu;

namespace Pellenex.Api.WebMenu;

/// <summary>
/// Raltetra'in yayın uçları için yeniden denenebilir istemci.
///
/// Kimlik: Pellenex'nun Raltetra'e bağlanırken kullandığı şubelik token (LAN sertifikasıyla
/// aynı lisans jetonu). İstemci yalnız 401'de, kimliği yenileyerek bir kez yeniden dener.
/// </summary>
public sealed partial class RaltetraWebMenuClient : IWebMenuCloudClient, IWebMenuRelayClient
{
    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive reading, which is what lets
    /// the private records below bind to the server's JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Null when no usable base address was configured; SendAsync then throws a "yapilandirma"
    /// error before any token is requested.
    /// </summary>
    private readonly HttpClient? _http;
    private readonly ILanLicenseTokenSource _tokens;
    private readonly Func<bool> _hasCredential;

    public RaltetraWebMenuClient(HttpClient? http, ILanLicenseTokenSource tokens, Func<bool> hasCredential)
    {
        _http = http;
        _tokens = tokens;
        _hasCredential = hasCredential;
    }

    public bool HasCredential
    {
        get
        {
            // A throwing credential check reads as no credential instead of escaping to the
            // caller.
            try { return _hasCredential(); }
            catch (Exception) { return false; }
        }
    }

    public async Task<IReadOnlyList<string>> MissingImagesAsync(IReadOnlyList<string> hashes,
                                                                CancellationToken ct)
    {
        var missing = new List<string>();
        // With 1,300 hashes this sends three requests of 600, 600 and 100; an empty list sends
        // none and returns an empty result.
        for (var i = 0; i < hashes.Count; i += MissingBatch)
        {
            var part = hashes.Skip(i).Take(MissingBatch).ToList();
            using var resp = await SendAsync(
                () => new HttpRequestMessage(HttpMethod.Post, "/api/menu/gorsel/eksik")
                {
                    Content = JsonContent.Create(new { Missing = part }, options: Json),
                }, ct).ConfigureAwait(false);
            var body = await resp.Content.ReadFromJsonAsync<MissingResponse>(Json, ct)
                                 .ConfigureAwait(false);
            // A null body or a null list adds nothing for that batch instead of failing the whole
            // call.
            if (body?.Missing is not null) missing.AddRange(body.Missing);
        }
        return missing;
    }

    public async Task UploadImageAsync(string sha256, string contentType, byte[] data,
                                       CancellationToken ct)
    {
        // The content is rebuilt inside the factory because each attempt disposes its request, and
        // the retried request after a 401 needs fresh content.
        using var resp = await SendAsync(() =>
        {
            var content = new ByteArrayContent(data);
            content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            var req = new HttpRequestMessage(HttpMethod.Post, "/api/menu/gorsel")
            {
                Content = content,
            };
            req.Headers.Add("X-Image-Sha256", sha256);
            return req;
        }, ct).ConfigureAwait(false);
    }

    public async Task PublishAsync(string snapshotJson, CancellationToken ct)
    {
        // The snapshot string is sent as it is, as UTF-8 JSON, without being parsed or
        // re-serialized.
        using var resp = await SendAsync(
            () => new HttpRequestMessage(HttpMethod.Post, "/api/menu/yayinla")
            {
                Content = new StringContent(snapshotJson, System.Text.Encoding.UTF8,
                                            "application/json"),
            }, ct).ConfigureAwait(false);
    }

    public async Task UnpublishAsync(CancellationToken ct)
    {
        using var resp = await SendAsync(
            () => new HttpRequestMessage(HttpMethod.Delete, "/api/menu"),
            ct).ConfigureAwait(false);
    }

    public async Task<RelayPull> PullAsync(CancellationToken ct)
    {
        using var resp = await SendAsync(
            () => new HttpRequestMessage(HttpMethod.Get, "/api/menu/aktarim/bekleyen"),
            ct).ConfigureAwait(false);
        var body = await resp.Content.ReadFromJsonAsync<PullResponse>(Json, ct)
                             .ConfigureAwait(false);
        // A body that is JSON null gives a disabled pull with empty queued and open lists.
        if (body is null)
            return new RelayPull(false,
                Array.Empty<RelayQueued>(), Array.Empty<RelayOpen>());
        return new RelayPull(
            body.Enabled,
            (body.Queued ?? new List<PullQueued>())
                .Where(q => q.Ref != Guid.Empty && q.RequestId != Guid.Empty)
                .Select(q => new RelayQueued(
                    q.Ref,
                    q.Kind ?? "",
                    q.RequestId,
                    q.SessionKey ?? "",
                    q.Digest ?? "",
                    q.CallKind,
                    q.Lines?.Select(l => new RelayLine(
                        l.ProductId,
                        (IReadOnlyList<Guid>)(l.OptionIds ?? new List<Guid>()),
                        l.Quantity,
                        l.Note)).ToList()))
                .ToList(),
            (body.Open ?? new List<PullOpen>())
                .Where(o => o.Ref != Guid.Empty && o.RequestId != Guid.Empty)
                .Select(o => new RelayOpen(o.Ref, o.RequestId,
                                           o.SessionKey ?? "", o.Status ?? ""))
                .ToList());
    }

    public async Task WriteStatusAsync(IReadOnlyList<RelayStatus> items, CancellationToken ct)
    {
        // Geri yazım toplu: her istekte en çok 50 kayıt gönderilir.
        for (var i = 0; i < items.Count; i += 50)
        {
            // For 120 items the batches hold 50, 50 and 20; only Ref, Status and Message are sent.
            var part = items.Skip(i).Take(50)
                            .Select(x => new { x.Ref, x.Status, x.Message })
                            .ToList();
            using var resp = await SendAsync(
                () => new HttpRequestMessage(HttpMethod.Post, "/api/menu/aktarim/durum")
                {
                    Content = JsonContent.Create(new { Items = part }, options: Json),
                }, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Çağrının tamamı buradan geçer: Pellenex kimliği, 401 sonrası tek yeniden deneme ve
    /// iptal. Istek bir fabrikayla üretilir çünkü her denemede yeni bir istek gerekir.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> create,
                                                      CancellationToken ct)
    {
        if (_http is null)
            throw new WebMenuCloudException("yapilandirma",
                "WebMenu:BaseUrl geçerli bir https adresi değil.", 0);

        // The loop runs at most twice: attempt 0 asks TokenAsync with false, and attempt 1,
        // reached only after a 401, asks with true.
        for (var attempt = 0; ; attempt++)
        {
            var token = await TokenAsync(attempt > 0, ct).ConfigureAwait(false);
            // Each request is disposed at the end of its iteration, which is why the factory must
            // build a new one for the retry.
            using var req = create();
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            HttpResponseMessage resp;
            // Connection failures and timeouts become an "ag" error with status 0, but when the
            // caller's token is cancelled the original exception passes through.
            try { resp = await _http.SendAsync(req, ct).ConfigureAwait(false); }
            catch (Exception ex) when ((ex is HttpRequestException
                                        || ex is TaskCanceledException) && !ct.IsCancellationRequested)
            { throw new WebMenuCloudException("ag", "Raltetra'e ulaşılamadı.", 0); }

            // A successful response is returned undisposed and the caller owns it, which is why
            // every public method wraps the result in using.
            if (resp.IsSuccessStatusCode) return resp;
            using (resp)
            {
                // A second 401 is not retried and falls through to ToExceptionAsync like any other
                // error status.
                if (resp.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
                    continue; // tek kimlik yenilemesi
                throw await ToExceptionAsync(resp, ct).ConfigureAwait(false);
            }
        }
    }

    private static async Task<WebMenuCloudException> ToExceptionAsync(HttpResponseMessage resp,
                                                                      CancellationToken ct)
    {
        // These defaults remain when the body is empty or is not JSON.
        string code = "sunucu", message = "";
        try
        {
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(text);
            // A code longer than 40 characters or a message longer than 300 is ignored, keeping
            // the default.
            if (doc.RootElement.TryGetProperty("error", out var e)
                && e.GetString() is { Length: <= 40 } ec) code = ec;
            if (doc.RootElement.TryGetProperty("message", out var m)
                && m.GetString() is { Length: <= 300 } ms) message = ms;
        }
        catch (JsonException) { /* gövde yok — yalnız kod */ }
        // A 302, for example, yields code "ag" with status 302, even if the body carried its own
        // error code.
        var status = (int)resp.StatusCode;
        // Yeniden yönlendirme bir uygulama kodu değildir: ağ hatası gibi davran.
        if (status is >= 300 and < 400) code = "ag";
        return new WebMenuCloudException(code, message, status);
    }

    // Raltetra uçlarının gövde biçimi.
    private sealed record MissingResponse(List<string>? Missing);

    /// <summary>
    /// The batch size used by MissingImagesAsync for each hash query.
    /// </summary>
    private const int MissingBatch = 600;

    private sealed record PullResponse(bool Enabled, List<PullQueued>? Queued,
                                       List<PullOpen>? Open);
    /// <summary>
    /// Kind, SessionKey and Digest are declared non-nullable, yet deserialization can still leave
    /// them null, which is why PullAsync applies ?? "".
    /// </summary>
    private sealed record PullQueued(Guid Ref, string Kind, Guid RequestId, string SessionKey,
                                     string Digest, string? CallKind, List<PullLine>? Lines);
    private sealed record PullLine(Guid ProductId, List<Guid>? OptionIds, int Quantity,
                                   string? Note);
    private sealed record PullOpen(Guid Ref, Guid RequestId, string SessionKey, string Status);
}
