using Pellenex.Api.LanCert;
using Pellenex.Application.Services.WebMenu;

namespace Pellenex.Api.WebMenu;

public sealed partial class RaltetraWebMenuClient
{
    /// <summary>Lisans token'ı; token hataları <see cref="WebMenuCloudException"/> olarak döner (ağ hatası: "ag").</summary>
    private async Task<string> TokenAsync(bool forceRefresh, CancellationToken ct)
    {
        try
        {
            return await _tokens.GetTokenAsync(forceRefresh, ct).ConfigureAwait(false);
        }
        catch (LanCertApiException ex)
        {
            throw new WebMenuCloudException(ex.Code, ex.Message, ex.Http);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            throw new WebMenuCloudException("ag", "Raltetra'e ulaşılamadı.", 0);
        }
    }
}
