/*
 * Calls a remote AI credit service over an injected HttpClient. Each of the three public methods
 * hands SendAsync a method, a relative path and an optional JSON body. SendAsync fetches a bearer
 * token from the license token source and sends the request. On a first 401 it loops once more and
 * asks the source for a refreshed token. Non-success responses, LanCertApiException and transport
 * failures the caller did not cancel are turned into RaltetraAiException, carrying a code, a
 * message and an HTTP status.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using Pellenex.Api.LanCert;
using Pellenex.Application.Services.Ai;

namespace Pellenex.Api.Ai;

/// <summary>
/// Raltetra AI kredi vekili: lisans token'ı ile Bearer kimlik; 401'de token yenilenip bir kez yeniden denenir.
/// Hatalar <see cref="RaltetraAiException"/> (kod: ag, yapilandirma ya da sunucunun <c>error</c> alanı).
/// </summary>
public sealed class RaltetraAiClient(HttpClient? http, ILanLicenseTokenSource tokens, Func<bool> hasCredential) : IRaltetraAiClient
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading; the same options
    /// serialize request bodies and parse responses.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public bool HasCredential
    {
        get
        {
            // The credential probe comes from outside; any exception it throws is reported as no
            // credential instead of reaching the caller.
            try { return hasCredential(); }
            catch (Exception) { return false; }
        }
    }

    public Task<RaltetraCompletion> CompleteAsync(string kind, JsonNode input, CancellationToken ct) =>
        SendAsync<RaltetraCompletion>(HttpMethod.Post, "/api/ai/tamamla", new { kind, input }, ct);

    public Task<AiCreditStatus> GetCreditAsync(CancellationToken ct) =>
        SendAsync<AiCreditStatus>(HttpMethod.Get, "/api/ai/kredi", null, ct);

    public Task<AiCreditRequest> RequestCreditAsync(string package, string? note, CancellationToken ct) =>
        SendAsync<AiCreditRequest>(HttpMethod.Post, "/api/ai/kredi/talep", new { package, note }, ct);

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        // Without an HttpClient, every call fails at once with a 503 configuration error, before
        // any token is requested.
        if (http is null)
            throw new RaltetraAiException("yapilandirma", "Ai:BaseUrl geçerli bir adres değil.", 503);

        // The loop has no exit condition of its own. Attempt 0 runs normally, and attempt 1
        // happens only after a 401; every other path returns or throws.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // The flag is true only on the retry, so the second attempt can ask for a renewed
                // token instead of reusing the cached one.
                var token = await tokens.GetTokenAsync(attempt > 0, ct).ConfigureAwait(false);
                using var req = new HttpRequestMessage(method, path);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                if (body is not null) req.Content = JsonContent.Create(body, options: Json);
                using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
                // A 401 on the second attempt is not retried; it falls through to the error path
                // below.
                if (resp.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
                    continue;
                if (!resp.IsSuccessStatusCode)
                {
                    var error = await LanCertHttpClient.ToExceptionAsync(resp, ct).ConfigureAwait(false);
                    throw new RaltetraAiException(error.Code, error.Message, error.Http);
                }
                // A JSON null body deserializes to null here and becomes a 502 invalid-response
                // error.
                return await resp.Content.ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false)
                    ?? throw new RaltetraAiException("gecersiz_yanit", "Raltetra boş yanıt döndürdü.", 502);
            }
            catch (LanCertApiException ex)
            {
                // A LanCertApiException raised anywhere inside the try keeps its code, message and
                // status, and is only rewrapped.
                throw new RaltetraAiException(ex.Code, ex.Message, ex.Http);
            }
            catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
            {
                // Only transport errors and timeouts the caller did not cancel become a 503 "ag"
                // error. A TaskCanceledException caused by the caller's own token propagates
                // unchanged.
                throw new RaltetraAiException("ag", "Raltetra'e ulaşılamadı.", 503);
            }
        }
    }
}
