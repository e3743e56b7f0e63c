using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Abstractions.Sync;
using Pellenex.Application.Services.Reporting;
using Pellenex.Domain.Cash;
using Pellenex.Domain.Common;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Cash;

/// <summary>
/// Auto-closes shifts the cashiers FORGOT to close: when enabled in the report settings, any
/// shift still open that was opened before the last business-day start (the Z boundary) is
/// closed through CloseShiftService.AutoCloseAsync, labelled with that boundary.
/// A hub node handles its default branch, a branch node its own branch, and a standalone
/// node every branch.
/// </summary>
public sealed class ShiftAutoCloseService
{
    private IUnitOfWork _uow;
    private IReportSettingsRepository _settings;
    private ICashSessionRepository _sessions;
    private IBranchRepository _branches;
    private ISyncNodeInfo _node;
    private CloseShiftService _close;
    private IClock _clock;
    private ILogger<ShiftAutoCloseService> _logger;

    public ShiftAutoCloseService(
        IUnitOfWork uow,
        IReportSettingsRepository settings,
        ICashSessionRepository sessions,
        IBranchRepository branches,
        ISyncNodeInfo node,
        CloseShiftService close,
        IClock clock,
        ILogger<ShiftAutoCloseService> logger)
    {
        _uow = uow;
        _settings = settings;
        _sessions = sessions;
        _branches = branches;
        _node = node;
        _close = close;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>Returns the number of shifts closed this run.</summary>
    public async Task<int> RunAsync(CancellationToken ct = default)
    {
        // 1) Read-only: effective settings + stale candidates.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        IReadOnlyList<CashSession> due;
        int minutes;
        try
        {
            var cfg = await _settings.GetEffectiveAsync(null, ct).ConfigureAwait(false);
            // When disabled or unconfigured, 0 is returned. The finally block still rolls back the
            // read transaction.
            if (cfg is null || !cfg.AutoCloseShifts)
                return 0;

            minutes = cfg.BusinessDayStartMinutes;
            var timeZone = PeriodResolver.FindTimeZone(null).Value;
            var now = _clock.UtcNow;
            // lastZ is the start of the business day that now falls in. Shifts opened before it
            // belong to an earlier day.
            var lastZ = PeriodResolver.BusinessDayStartUtc(
                PeriodResolver.BusinessDateOf(now, timeZone, minutes), timeZone, minutes);

            // Standalone maps to null, meaning every branch. A hub without a default branch
            // resolves to null too.
            Guid? branchId = _node.Role switch
            {
                SyncNodeRole.Hub => (await _branches.GetDefaultAsync(ct).ConfigureAwait(false))?.Id,
                SyncNodeRole.Branch => _node.LocalBranchId,
                _ => null
            };
            // This keeps a null branch from widening the query to all branches on hub or branch
            // nodes.
            if (_node.Role != SyncNodeRole.Single && branchId is null)
                return 0;

            due = await _sessions.ListOpenOpenedBeforeAsync(lastZ, branchId, ct).ConfigureAwait(false);
        }
        finally
        {
            // The read transaction ends before any close, because each close opens its own unit of
            // work.
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }

        // 2) Each shift closes in its own transaction (CloseShiftService manages its own UoW).
        int closed = 0;
        // For example, 390 minutes gives "Z 06:30", and 0 gives "Z 00:00".
        string label = $"Z {minutes / 60:00}:{minutes % 60:00}";
        foreach (var s in due)
        {
            // A failed close is logged and skipped, so the remaining shifts are still attempted.
            var result = await _close
                .AutoCloseAsync(s.Id, label, ct)
                .ConfigureAwait(false);
            if (result.IsSuccess)
                closed++;
            else
                _logger.LogWarning("Otomatik kapanış atlandı {SessionId}: {Error}",
                    s.Id, result.Error.Message);
        }
        // Only successful closes are counted.
        return closed;
    }
}
