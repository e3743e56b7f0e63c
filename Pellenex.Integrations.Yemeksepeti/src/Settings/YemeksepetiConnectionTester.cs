/*
 * Runs the relay health probe for the current branch's saved settings and turns the outcome into a
 * result for the settings screen. TestAsync first reads the settings in a short transaction that
 * it always rolls back, so nothing is written. Only after that does it call the relay. A missing
 * URL or key is returned as a Failure. Any answer from the relay, good or bad, is returned as a
 * Success whose Ok flag and message describe the probe.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Integrations.Mikro.Settings;
using Pellenex.Integrations.Yemeksepeti.Persistence;
using Pellenex.Integrations.Yemeksepeti.Relay;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
namespace Pellenex.Integrations.Yemeksepeti.Settings;
/// <summary>"Bağlantıyı test et" — relay /health probunu çalıştırır, sonucu
/// ayarlar ekranında gösterir. Hata mesajı relay'den geldiği için kullanıcı
/// relay günlüğüne hiç bakmadan ne yapacağını görebilir.</summary>
public sealed class YemeksepetiConnectionTester
{
    private readonly IUnitOfWork _uow;
    private readonly YemeksepetiStore _store;
    private readonly ISecretProtector _protector;
    private readonly IPosSession _session;
    private readonly IYemeksepetiRelayClient _relay;

    public YemeksepetiConnectionTester(IUnitOfWork uow, YemeksepetiStore store,
        ISecretProtector protector, IPosSession session, IYemeksepetiRelayClient relay)
    { _uow = uow; _store = store; _protector = protector; _session = session;
      _relay = relay; }

    public async Task<Result<YemeksepetiConnectionResult>> TestAsync(
        CancellationToken ct = default)
    {
        // The read runs in its own transaction, which is rolled back in finally on every path. The
        // rollback gets CancellationToken.None so that a cancelled ct cannot skip the cleanup.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        YemeksepetiSettings? s;
        try
        {
            s = await _store.GetSettingsAsync(_session.BranchId, _protector, ct)
                    .ConfigureAwait(false);
        }
        finally { await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false); }

        // No stored row, or an empty URL or key, stops here before any network call.
        if (s is null || !s.HasConnection)
        {
            return Result.Failure<YemeksepetiConnectionResult>(
                Error.Unprocessable("Önce relay adresi ve mağaza anahtarını kaydedin."));
        }

        // The transaction is already closed here, so no database transaction is held open while
        // waiting on the network.
        var r = await _relay.HealthAsync(s.ToConnection(), ct).ConfigureAwait(false);
        if (r.Ok)
        {
            // An empty or null body becomes a null RemoteId rather than an empty string.
            return Result.Success(new YemeksepetiConnectionResult(true,
                "Bağlantı başarılı.",
                string.IsNullOrEmpty(r.Value) ? null : r.Value));
        }

        // Anlamlı Türkçe mesaj — relay'in gövdesi zaten Türkçe; değilse sade özet
        var message = r.StatusCode switch
        {
            401 or 403 => "Mağaza anahtarı geçersiz.",
            0          => r.Error ?? "Relay'e ulaşılamadı.",
            _          => $"Relay hata verdi ({r.StatusCode}).",
        };
        // A failed probe is still a Success, carrying Ok=false and the message. For example, a 503
        // becomes "Relay hata verdi (503).", and a network error with StatusCode 0 uses r.Error
        // when one is present.
        return Result.Success(new YemeksepetiConnectionResult(false, message, null));
    }
}
