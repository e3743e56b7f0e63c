using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Pellenex.Api.LanCert;
using Microsoft.AspNetCore.Http;

namespace Pellenex.Api.RemoteAccess;

/// <summary>
/// Lisans sunucusundan, bu makineye bagli Bearer token ile gecici Cloudflare Tunnel talep eder
/// ve birakir. Istek govdesinde yalnizca <c>{"makina":"..."}</c> gonderilir.
/// </summary>
public sealed class RaltetraRemoteTunnelClient : IRemoteTunnelClient
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive property matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly ILanLicenseTokenSource _tokens;

    public RaltetraRemoteTunnelClient(HttpClient http, ILanLicenseTokenSource tokens)
    {
        _http = http;
        _tokens = tokens;
    }

    public async Task<RemoteTunnelGrant> ClaimAsync(CancellationToken ct)
    {
        var grant = await PostAsync<RemoteTunnelGrant>("talep", ct).ConfigureAwait(false);
        // A JSON null body deserializes to null and is rejected like an invalid grant. The
        // exception carries 200 because the HTTP call itself succeeded.
        if (grant is null || !grant.IsValid)
        {
            throw new LanCertApiException(
                "gecersiz_yanit",
                "Lisans sunucusu geçerli bir tünel döndürmedi.",
                StatusCodes.Status200OK,
                null);
        }
        return grant;
    }

    public Task ReleaseAsync(CancellationToken ct) => PostAsync<JsonElement>("birak", ct);

    /// <summary>
    /// Tunel ucuna POST atar; ilk denemede 401 alinirsa token yenilenip bir kez daha denenir.
    /// </summary>
    private async Task<T> PostAsync<T>(string path, CancellationToken ct)
    {
        // At most two attempts, and the second forces a token refresh. A second 401 reaches the
        // error throw below.
        for (var attempt = 0; ; attempt++)
        {
            var token = await _tokens.GetTokenAsync(forceRefresh: attempt > 0, ct).ConfigureAwait(false);
            // The request and content are rebuilt on each pass because an HttpRequestMessage
            // cannot be sent twice.
            using var req = new HttpRequestMessage(HttpMethod.Post, "/api/lisans/tunel/" + path);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // Govdede yalnizca makina kimligi gonderilir.
            req.Content = JsonContent.Create(new { makina = _tokens.MachineId }, options: Json);

            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized && attempt == 0)
            {
                // Token suresi dolmus olabilir; yenileyip bir kez daha dene.
                continue;
            }
            if (!resp.IsSuccessStatusCode)
            {
                throw await LanCertHttpClient.ToExceptionAsync(resp, ct).ConfigureAwait(false);
            }
            // The null-forgiving operator hides a null result. ClaimAsync checks for it, while
            // ReleaseAsync ignores the value.
            return (await resp.Content.ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false))!;
        }
    }
}

/// <summary>
/// Lisans sunucusunun verdigi gecici tunel.
/// </summary>
/// <param name="Hostname">Tunelin yayinlandigi host adi.</param>
/// <param name="TunnelId">Cloudflare gecici tunel kimligi.</param>
/// <param name="TunnelToken">
/// Tuneli calistirmak icin kullanilan token:
/// <code>cloudflared tunnel --no-autoupdate run --token &lt;tunnelToken&gt;</code>
/// </param>
public sealed record RemoteTunnelGrant(
    [property: JsonPropertyName("hostname")] string Hostname,
    [property: JsonPropertyName("tunnelId")] string TunnelId,
    [property: JsonPropertyName("tunnelToken")] string TunnelToken)
{
    /// <summary>Host adi politikasi ile kimlik ve token uzunluk/karakter sinirlarini denetler.</summary>
    public bool IsValid =>
        RemoteHostnamePolicy.IsValid(Hostname)
        && !string.IsNullOrWhiteSpace(TunnelId)
        && TunnelId.Length <= 64
        && !string.IsNullOrWhiteSpace(TunnelToken)
        && TunnelToken.Length <= 4096
        // Token yalnizca gorunur ASCII karakterlerden olusmali.
        && TunnelToken.All(c => c > ' ' && c < 0x7F);

    /// <summary>
    /// The token is left out of this text, unlike the record's default ToString.
    /// </summary>
    public override string ToString() =>
        $"RemoteTunnelGrant {{ Hostname = {Hostname}, TunnelId = {TunnelId} }}";
}
