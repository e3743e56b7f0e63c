using System.Net.Http;
using Pellenex.Api.LanCert;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Pellenex.Api.RemoteAccess;

/// <summary>
/// Uzak tünel görevi.
///
/// Tünel token'ı child sürece env ile geçer; argüman satırına yazılırsa Görev
/// Yöneticisi, <c>ps</c> ve çöküş dökümü okuyan herkes tünel sahipliğini görür.
///
/// Döngü: al → bağla → "Registered tunnel connection" görülünce durum = connected →
/// çıkarsa geri çekil; cloudflared token'ı reddettiyse kaydı sil ve geri çekilerek yeniden al.
/// Uzak erişim kapalıysa önceki açılıştan kalan tünel Raltetra'te bırakılır.
/// </summary>
public sealed partial class RemoteAccessWorker : BackgroundService
{
    public const string TokenEnvironmentVariable = "TUNNEL_TOKEN";

    /// <summary>Token argümana yazılmaz; env ile geçer.</summary>
    public static readonly IReadOnlyList<string> CloudflaredArguments = ["tunnel", "--no-autoupdate", "run"];

    private readonly RemoteAccessOptions _o;
    private readonly RemoteAccessStatus _status;
    private readonly IRemoteAccessStore _store;
    private readonly IRemoteTunnelClient _client;
    private readonly ITunnelProcessLauncher _launcher;
    private readonly ILogger<RemoteAccessWorker> _logger;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Func<string, bool> _fileExists;
    private readonly TimeProvider _time;

    public RemoteAccessWorker(IOptions<RemoteAccessOptions> options, RemoteAccessStatus status, IRemoteAccessStore store, IRemoteTunnelClient client,
        ITunnelProcessLauncher launcher, ILogger<RemoteAccessWorker> logger, Func<TimeSpan, CancellationToken, Task>? delay = null, Func<string, bool>? fileExists = null, TimeProvider? time = null)
    {
        _o = options.Value;
        _status = status;
        _store = store;
        _client = client;
        _launcher = launcher;
        _logger = logger;
        _delay = delay ?? ((d, ct) => Task.Delay(d, ct));
        _fileExists = fileExists ?? File.Exists;
        _time = time ?? TimeProvider.System;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // When the feature is off, the loop never runs. The only work is releasing a leftover
        // tunnel.
        if (!_o.Enabled)
        {
            await ReleaseLeftoverAsync(stoppingToken).ConfigureAwait(false);
            return;
        }
        // This shows the stored hostname before the first connection is made.
        _status.SetHostname(SafeLoad()?.Hostname);

        TimeSpan backoff = TimeSpan.Zero;
        while (!stoppingToken.IsCancellationRequested)
        {
            Outcome outcome;
            try { outcome = await RunOnceAsync(stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex) // Arka plan ayakta kalır; her hata geri çekilmeli
            {
                _logger.LogWarning(ex, "Uzak erişim döngüsünde beklenmeyen hata.");
                _status.Set("error", "Beklenmeyen hata: " + ex.Message);
                outcome = Outcome.Failed;
            }

            // Healthy restarts the backoff from zero. FailedLong goes straight to the largest
            // wait, and Math.Max covers a Max set below the Min; for example, Min 5 and Max 300
            // give 300 seconds.
            backoff = outcome switch
            {
                Outcome.Healthy => RemoteAccessBackoff.Next(TimeSpan.Zero, _o),
                Outcome.FailedLong => TimeSpan.FromSeconds(Math.Max(_o.MinBackoffSeconds, _o.MaxBackoffSeconds)),
                _ => RemoteAccessBackoff.Next(backoff, _o)
            };
            // Every pass waits before retrying, including one that ended healthy.
            _status.Set("retrying");
            try { await _delay(backoff, stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>cloudflared çıktısındaki satır token'ın reddedildiğini gösteriyor mu?</summary>
    public static bool IsTokenRejected(string line) =>
        line.Contains("token is not valid", StringComparison.OrdinalIgnoreCase)
        || line.Contains("Invalid tunnel secret", StringComparison.OrdinalIgnoreCase)
        || line.Contains("Unauthorized: Tunnel not found", StringComparison.OrdinalIgnoreCase);

    /// <summary>Uzak erişim kapalıyken önceki açılıştan kalan tüneli bırakır ve kaydı siler.</summary>
    private async Task ReleaseLeftoverAsync(CancellationToken ct)
    {
        // With no stored grant, no release call is made.
        if (SafeLoad() is null) return;
        try
        {
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The release is capped at 30 seconds and also stops when the host shuts down.
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            await _client.ReleaseAsync(timeout.Token).ConfigureAwait(false);
            // The record is cleared only after the release succeeds; if the release fails, it
            // stays so the next start tries again.
            SafeClear();
            _logger.LogInformation("Uzak erişim kapatıldı; tünel Raltetra'te bırakıldı.");
        }
        catch (Exception ex) when (ex is LanCertApiException or HttpRequestException or OperationCanceledException)
        {
            _logger.LogWarning(ex, "Uzak erişim tüneli bırakılamadı; sonraki açılışta yeniden denenecek.");
        }
    }

    private RemoteTunnelGrant? SafeLoad()
    {
        try { return _store.Load(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            _logger.LogWarning(ex, "Uzak erişim kaydı okunamadı.");
            return null;
        }
    }

    private void SafeClear()
    {
        try { _store.Clear(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Uzak erişim kaydı silinemedi.");
        }
    }

    private enum Outcome
    {
        /// <summary>Bağlantı kurdu; geri çekilme sıfırlanır.</summary>
        Healthy,
        /// <summary>Ağ, cloudflared çıkışı veya yetki reddi. Geri çekilerek denenir.</summary>
        Failed,
        /// <summary>cloudflared dosyası yok; her döngüde hata basmamak için en uzun beklemeye çekilir.</summary>
        FailedLong
    }
}
