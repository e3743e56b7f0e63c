using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Reservations;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Reservations;

/// <summary>
/// Tolerans süresi dolmuş rezervasyonları bir kez tarar ve 'Gelmedi' yapar.
/// Toplu UPDATE değil kayıt-başına kilit + Update: koşul kilit altında
/// yeniden denetlenir ve değişiklik Update yolundan yazılır.
/// </summary>
public sealed class ReservationNoShowService
{
    private readonly IUnitOfWork _uow;
    private readonly IReservationRepository _reservations;
    private readonly IClock _clock;
    private readonly ILogger<ReservationNoShowService> _logger;

    public const int BatchSize = 200;

    public ReservationNoShowService(
        IUnitOfWork uow,
        IReservationRepository reservations,
        IClock clock,
        ILogger<ReservationNoShowService> logger)
    {
        _uow = uow;
        _reservations = reservations;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>Tolerans dolmuş kayıtları 'Gelmedi' yapar; yapılanların sayısı döner.</summary>
    public async Task<int> RunAsync(int graceMinutes, CancellationToken ct = default)
    {
        var now = _clock.UtcNow;
        // One clock reading is used for both the cutoff and the recheck under the lock, so the
        // query and the recheck agree.
        var cutoff = ReservationNoShowRules.AutoCutoff(now, graceMinutes);

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var marked = 0;
            // A run handles at most BatchSize candidates; any left over are picked up by a later
            // run.
            var ids = await _reservations.ListNoShowDueAsync(cutoff, BatchSize, ct).ConfigureAwait(false);
            foreach (var id in ids)
            {
                var reservation = await _reservations.LockForUpdateAsync(id, ct).ConfigureAwait(false);
                // A record that is gone by the time it is locked is skipped.
                if (reservation is null) continue;
                // Kilit öncesi aday okuması bayat olabilir (operatör bu aralıkta
                // durumu değiştirdi): kesin koşul kilidin İÇİNDE tekrar denenir.
                if (!ReservationNoShowRules.IsAutoNoShowDue(
                        reservation.Status, reservation.StartsAtUtc, now, graceMinutes))
                    continue;

                ReservationNoShowRules.Close(
                    reservation, ReservationStatus.NoShow, null, now);
                await _reservations.UpdateAsync(reservation, ct).ConfigureAwait(false);
                marked++;
            }

            // All marks of this run commit together. An exception before this point undoes every
            // one of them.
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            if (marked > 0)
                _logger.LogInformation(
                    "Rezervasyon 'Gelmedi' turu: {Count} kayıt sistem tarafından Gelmedi yapıldı (tolerans {Grace} dk).",
                    marked, graceMinutes);
            return marked;
        }
        catch
        {
            // The rollback gets no cancellation token, so a cancelled run still rolls back.
            await _uow.RollbackAsync().ConfigureAwait(false);
            throw;
        }
    }
}
