using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Pellenex.Api.LanCert;

namespace Pellenex.Api.Support;

/// <summary>Raltetra Destek ağ geçidi.</summary>
public interface ISupportCloudClient
{
    /// <summary>Çevrimiçi lisans anahtarı var mı.</summary>
    bool HasCredential { get; }

    Task<SupportOverviewDto> ListAsync(CancellationToken ct);
    Task<SupportTicketCreatedDto> CreateTicketAsync(string subject, string description, string remoteId, string deviceName, CancellationToken ct);
    Task<SupportDeviceResultDto> UpdateDeviceAsync(string remoteId, bool unattended, string? password, string deviceName, CancellationToken ct);
}

/// <summary>
/// Destek ağ geçidi istemcisi: makineye bağlı lisans token'ı ile Bearer kimlik; 401'de token yenilenip bir kez
/// yeniden denenir. Hatalar <see cref="SupportCloudException"/> (kod: ag, yapilandirma ya da sunucunun <c>error</c> alanı).
/// </summary>
public sealed class RaltetraSupportClient(HttpClient? http, ILanLicenseTokenSource tokens, Func<bool> hasCredential) : ISupportCloudClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public bool HasCredential
    {
        get
        {
            try { return hasCredential(); }
            catch (Exception) { return false; }
        }
    }

    public Task<SupportOverviewDto> ListAsync(CancellationToken ct) =>
        SendAsync<SupportOverviewDto>(HttpMethod.Get, "/api/destek/ozet", null, ct);

    public Task<SupportTicketCreatedDto> CreateTicketAsync(string subject, string description, string remoteId, string deviceName, CancellationToken ct) =>
        SendAsync<SupportTicketCreatedDto>(HttpMethod.Post, "/api/destek/talep", new { subject, description, remoteId, deviceName }, ct);

    public Task<SupportDeviceResultDto> UpdateDeviceAsync(string remoteId, bool unattended, string? password, string deviceName, CancellationToken ct) =>
        SendAsync<SupportDeviceResultDto>(HttpMethod.Post, "/api/destek/cihaz", new { remoteId, unattended, password, deviceName }, ct);

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        if (http is null)
            throw new SupportCloudException("yapilandirma", "Support:BaseUrl geçerli bir https adresi değil.", 0);

        for (var attempt = 0; ; attempt++)
        {
            try
            {
                var token = await tokens.GetTokenAsync(attempt > 0, ct).ConfigureAwait(false);
                using var req = new HttpRequestMessage(method, path);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                if (body is not null) req.Content = JsonContent.Create(body, options: Json);
                using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
                if (resp.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
                    continue;
                if (!resp.IsSuccessStatusCode)
                {
                    var error = await LanCertHttpClient.ToExceptionAsync(resp, ct).ConfigureAwait(false);
                    throw new SupportCloudException((int)resp.StatusCode == 429 ? "cok_istek" : error.Code, error.Message, error.Http);
                }
                return await resp.Content.ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false)
                    ?? throw new SupportCloudException("gecersiz_yanit", "Raltetra boş yanıt döndürdü.", (int)resp.StatusCode);
            }
            catch (LanCertApiException ex)
            {
                throw new SupportCloudException(ex.Code, ex.Message, ex.Http);
            }
            catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
            {
                throw new SupportCloudException("ag", "Raltetra'e ulaşılamadı.", 0);
            }
        }
    }
}
