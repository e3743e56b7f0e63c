using System.Data;

using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Pellenex.Application.Services.Catalog;

/// <summary>Bir QR-sipariş süre-dolumu turunun sonucu.</summary>
public sealed record QrOrderExpiryResult(int ExpiredRequests, int ClosedSessions);

/// <summary>
/// Süresi dolan QR-sipariş istekleri ve atıl masa oturumları için süpürücü turu: bekleyen
/// istekleri Expired'a çeker, atıl oturumları kapatır. Tur tek bir UoW transaction'ı
/// (ReadCommitted) içinde çalışır; hata olursa geri alınır.
/// </summary>
public sealed class QrOrderExpiryService
{
    private readonly IUnitOfWork _uow;
    private readonly IQrOrderRepository _orders;
    private readonly IOptions<GuestOrderingOptions> _options;
    private readonly IClock _clock;
    private readonly ILogger<QrOrderExpiryService> _logger;

    public QrOrderExpiryService(
        IUnitOfWork uow,
        IQrOrderRepository orders,
        IOptions<GuestOrderingOptions> options,
        IClock clock,
        ILogger<QrOrderExpiryService> logger)
    {
        _uow = uow;
        _orders = orders;
        _options = options;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>Bir süre-dolumu turunu tek transaction içinde çalıştırır; hata olursa geri alır.</summary>
    public async Task<QrOrderExpiryResult> RunAsync(CancellationToken ct = default)
    {
        var o = _options.Value;
        // Time is read once so request expiry and the session idle cutoff share the same instant.
        var now = _clock.UtcNow;

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var expired = await QrOrderExpiry.ExpirePendingAsync(_orders, o, now, ct)
                .ConfigureAwait(false);
            // Runs in the same transaction as the expiry step, so both changes commit or roll back
            // together.
            var closed = await _orders.CloseStaleSessionsAsync(
                    now, QrOrderExpiry.SessionIdleCutoff(o, now), ct)
                .ConfigureAwait(false);

            // Commit comes before logging, so only persisted counts are logged.
            await _uow.CommitAsync(ct).ConfigureAwait(false);

            // Empty sweeps log nothing, which keeps periodic runs quiet.
            if (expired + closed > 0)
            {
                _logger.LogInformation(
                    "QR süre dolumu turu: {Expired} istek Expired, {Closed} oturum kapatıldı.",
                    expired, closed);
            }

            return new QrOrderExpiryResult(expired, closed);
        }
        catch
        {
            // Rollback uses CancellationToken.None so a cancelled run still undoes its partial
            // work; the exception is then rethrown.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }
}
