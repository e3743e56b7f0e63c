using Pellenex.Api.LanCert;

namespace Pellenex.Api.RemoteAccess;

public sealed partial class RemoteAccessWorker
{
    /// <summary>
    /// Bir tur: kayıtlı tünel yoksa alınır ve kaydedilir, cloudflared çalıştırılır ve çıkması beklenir.
    /// Token reddedildiyse kayıt silinir; <see cref="RemoteAccessOptions.HealthyRunSeconds"/> kadar çalışmışsa tur sağlıklı sayılır.
    /// </summary>
    private async Task<Outcome> RunOnceAsync(CancellationToken ct)
    {
        var path = _o.ResolveCloudflaredPath();
        if (!_fileExists(path))
        {
            _status.Set("error", "cloudflared bulunamadı: " + path);
            return Outcome.FailedLong;
        }

        var grant = SafeLoad();
        if (grant is null)
        {
            _status.Set("claiming");
            try
            {
                grant = await _client.ClaimAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is LanCertApiException or HttpRequestException)
            {
                _status.Set("error", "Tünel alınamadı: " + ex.Message);
                return Outcome.Failed;
            }
            try { _store.Save(grant); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
            {
                _logger.LogWarning(ex, "Uzak erişim kaydı yazılamadı.");
            }
        }
        _status.SetHostname(grant.Hostname);
        _status.Set("connecting");

        var rejected = false;
        var started = _time.GetUtcNow();
        var exitCode = await _launcher.RunAsync(path, CloudflaredArguments, grant.TunnelToken, line =>
        {
            if (line.Contains("Registered tunnel connection", StringComparison.OrdinalIgnoreCase))
                _status.SetConnected(true);
            else if (IsTokenRejected(line))
                rejected = true;
        }, ct).ConfigureAwait(false);
        _status.SetConnected(false);

        if (rejected)
        {
            SafeClear();
            _status.Set("error", "Tünel yetkisi reddedildi; yeni tünel alınacak.");
            return Outcome.Failed;
        }
        _status.Set("error", $"cloudflared sonlandı (çıkış kodu {exitCode}).");
        return _time.GetUtcNow() - started >= TimeSpan.FromSeconds(_o.HealthyRunSeconds) ? Outcome.Healthy : Outcome.Failed;
    }
}
