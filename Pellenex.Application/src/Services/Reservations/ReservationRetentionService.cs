/*
 * Runs one retention pass in a single database transaction. It completes seated reservations whose
 * visits have closed, then erases personal data from reservation and waitlist records older than a
 * cutoff computed from the clock and the retention-day count. Any exception rolls back all three
 * steps together and is rethrown. The caller receives the three counts.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Reservations;

/// <summary>Bir retention turunda silinen/tamamlanan sayıları.</summary>
public sealed record ReservationRetentionResult(
    int CompletedReservations,
    int ErasedReservations,
    int ErasedWaitlistEntries);

/// <summary>
/// Rezervasyon saklama turu: kapanmış ziyaretli oturan rezervasyonları
/// tamamlar, saklama süresi dolmuş rezervasyon ve bekleme kayıtlarının
/// kişisel verisini siler. Tüm adımlar tek transaction içinde çalışır.
/// </summary>
public sealed class ReservationRetentionService
{
    private readonly IUnitOfWork _uow;
    private readonly IReservationRepository _reservations;
    private readonly IWaitlistRepository _waitlist;
    private readonly IClock _clock;
    private readonly ILogger<ReservationRetentionService> _logger;

    /// <summary>Varsayılan saklama süresi (gün).</summary>
    public const int DefaultRetentionDays = 30;

    /// <summary>
    /// Passed to both expired-ID list calls, so one run handles at most this many IDs of each kind
    /// if the repositories apply it as a limit.
    /// </summary>
    public const int BatchSize = 200;

    public ReservationRetentionService(
        IUnitOfWork uow,
        IReservationRepository reservations,
        IWaitlistRepository waitlist,
        IClock clock,
        ILogger<ReservationRetentionService> logger)
    {
        _uow = uow;
        _reservations = reservations;
        _waitlist = waitlist;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>Retention turu: tamamlama denetimi + PII erozyonu (tek transaction).</summary>
    public async Task<ReservationRetentionResult> RunAsync(int retentionDays, CancellationToken ct = default)
    {
        // One timestamp is read once and used for both the cutoff and every erasure call, so a run
        // acts at a single instant.
        var now = _clock.UtcNow;
        var cutoff = ReservationPii.RetentionCutoff(now, retentionDays);

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // 1) Tamamlama denetimi — ziyareti kapanmış oturan rezervasyonlar tamamlanır.
            var completed = await _reservations.CompleteSeatedWithClosedVisitsAsync(ct).ConfigureAwait(false);

            // 2) Rezervasyon PII erozyonu.
            var erased = 0;
            // Reservations and waitlist entries share the same cutoff.
            var ids = await _reservations.ListPiiExpiredAsync(cutoff, BatchSize, ct).ConfigureAwait(false);
            foreach (var id in ids)
            {
                // The count rises only when ErasePiiAsync returns true, so an ID that was not
                // erased adds nothing to the result.
                if (await _reservations
                        .ErasePiiAsync(id, now, null, ct)
                        .ConfigureAwait(false))
                    erased++;
            }

            // 3) Bekleme kaydı PII erozyonu.
            var erasedWaitlist = 0;
            var waitlistIds = await _waitlist.ListPiiExpiredAsync(cutoff, BatchSize, ct).ConfigureAwait(false);
            foreach (var id in waitlistIds)
            {
                if (await _waitlist
                        .ErasePiiAsync(id, now, null, ct)
                        .ConfigureAwait(false))
                    erasedWaitlist++;
            }

            // Commit comes before logging, so the logged counts match work already made durable.
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            // A run that changes nothing writes no log line.
            if (completed + erased + erasedWaitlist > 0)
                _logger.LogInformation(
                    "Rezervasyon saklama turu: {Completed} tamamlandı, {Erased} rezervasyon ve {Waitlist} bekleme kaydının kişisel verisi silindi ({Days} gün).",
                    completed, erased, erasedWaitlist, retentionDays);

            return new ReservationRetentionResult(completed, erased, erasedWaitlist);
        }
        catch
        {
            // Rollback is called without the token so cancellation cannot skip it, and the bare
            // throw keeps the original stack trace.
            await _uow.RollbackAsync().ConfigureAwait(false);
            throw;
        }
    }
}
