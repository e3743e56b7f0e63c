/*
 * Checks whether the current branch's saved Trendyol credentials work. It reads the settings
 * inside a short transaction that is always rolled back, then makes a small package request
 * through ITrendyolClient. The outcome is turned into a user-facing message. A Failure result is
 * returned only when no usable settings exist. Any completed request, successful or not, comes
 * back as Success with a flag and text.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Integrations.Mikro.Settings;
using Pellenex.Integrations.Trendyol.Client;
using Pellenex.Integrations.Trendyol.Persistence;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Integrations.Trendyol.Settings;

/// <summary>
/// "Bağlantıyı Test Et": kayıtlı kimlik bilgileriyle basit bir paket isteği atılır — istek
/// başarılıysa bağlantı tamam, 401/403 ise API anahtarı/şifre yanlış ya da IP yetkisi yok.
/// </summary>
public sealed class TrendyolConnectionTester
{
    private readonly IUnitOfWork _uow;
    private readonly TrendyolStore _store;
    private readonly ISecretProtector _protector;
    private readonly IPosSession _session;
    private readonly ITrendyolClient _client;
    private readonly TrendyolOptions _options;
    private readonly IClock _clock;

    public TrendyolConnectionTester(
        IUnitOfWork uow,
        TrendyolStore store,
        ISecretProtector protector,
        IPosSession session,
        ITrendyolClient client,
        TrendyolOptions options,
        IClock clock)
    {
        _uow = uow;
        _store = store;
        _protector = protector;
        _session = session;
        _client = client;
        _options = options;
        _clock = clock;
    }

    /// <summary>
    /// The returned Result is a failure only for missing settings. Remote errors come back as
    /// Success with the flag set to false.
    /// </summary>
    public async Task<Result<TrendyolConnectionResult>> TestAsync(CancellationToken ct = default)
    {
        TrendyolSettings? settings;
        // The transaction is opened only for the read. The finally block rolls it back even if the
        // read throws, so nothing is committed and the HTTP call below runs outside it.
        // CancellationToken.None makes sure the rollback is not skipped when ct is cancelled.
        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try { settings = await _store.GetSettingsAsync(_session.BranchId, _protector, ct).ConfigureAwait(false); }
        finally { await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false); }

        // Returns Unprocessable when there is no settings row or HasConnection is false, without
        // calling Trendyol.
        if (settings is null || !settings.HasConnection)
            return Result.Failure<TrendyolConnectionResult>(
                Error.Unprocessable("Önce satıcı numarası, API anahtarı ve API şifresini kaydedin."));

        // Basit bir paket isteği: son 5 dakikanın paketleri.
        long now = new DateTimeOffset(DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc)).AddMinutes(-5).ToUnixTimeMilliseconds();
        // The timestamp is the clock's UtcNow, forced to UTC kind, minus 5 minutes, in Unix ms;
        // for example, 12:05 UTC yields the millisecond value for 12:00. It asks for "Created"
        // packages with 0 and 1 as the final arguments.
        TrendyolResult<TrendyolPackagePage> r = await _client
            .GetPackagesAsync(settings.ToConnection(_options), ["Created"], now, 0, 1, ct)
            .ConfigureAwait(false);

        if (r.Ok)
            return Result.Success(new TrendyolConnectionResult(true, "Bağlantı başarılı."));

        // 401 or 403 means credentials or IP permission were rejected. 0 uses the client's Error
        // text, or a fallback when that is null. Any other code is echoed; for example, 500 gives
        // "Trendyol hata verdi (500)."
        string message = r.StatusCode switch
        {
            401 or 403 => "API anahtarı, şifre ya da IP yetkisi geçersiz.",
            0          => r.Error ?? "Trendyol'a ulaşılamadı.",
            _          => $"Trendyol hata verdi ({r.StatusCode}).",
        };
        // A rejected or unreachable connection is still Success(false, message), so the caller can
        // show the message instead of treating it as an error.
        return Result.Success(new TrendyolConnectionResult(false, message));
    }
}
