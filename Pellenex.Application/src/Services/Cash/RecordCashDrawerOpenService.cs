/*
 * Records one cash-drawer-open event for audit. The reason must be Manual or Test, with a blank
 * reason becoming Manual. The note is trimmed and capped, and a signed-in user is required. All of
 * these checks run before any transaction. Inside a read-committed unit of work it finds the
 * running shift through CurrentShift.FindAsync, inserts one CashDrawerEvent and commits. No
 * running shift is needed: the shift id and terminal may be stored as null. Any exception rolls
 * back and returns a generic failure.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Cash;
using Pellenex.Domain.Common;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Cash;

/// <summary>Result of <c>RecordCashDrawerOpenService.ExecuteAsync</c>: the new
/// <c>CashDrawerEvents</c> row.</summary>
public sealed record CashDrawerOpenResult(Guid Id, DateTime OpenedAtUtc);

/// <summary>Records a manual (Manual / Test) cash-drawer open for the shift's
/// audit trail. The row's terminal and shift are taken from the session and the
/// running shift.</summary>
public sealed class RecordCashDrawerOpenService
{
    /// <summary>Reason kodları.</summary>
    private static readonly HashSet<string> AllowedReasons = new(StringComparer.Ordinal)
    {
        "Manual",
        "Test",
    };

    /// <summary>
    /// Counted after trimming: 200 characters pass, 201 are rejected.
    /// </summary>
    public const int MaxNoteLength = 200;

    private readonly IUnitOfWork _uow;
    private readonly ICashSessionRepository _sessions;
    private readonly ITerminalRepository _terminals;
    private readonly ICashDrawerEventRepository _events;
    private readonly IPosSession _session;
    private readonly IClock _clock;
    private readonly ILogger<RecordCashDrawerOpenService> _logger;

    public RecordCashDrawerOpenService(
        IUnitOfWork uow,
        ICashSessionRepository sessions,
        ITerminalRepository terminals,
        ICashDrawerEventRepository events,
        IPosSession session,
        IClock clock,
        ILogger<RecordCashDrawerOpenService> logger)
    {
        _uow = uow;
        _sessions = sessions;
        _terminals = terminals;
        _events = events;
        _session = session;
        _clock = clock;
        _logger = logger;
    }

    public async Task<Result<CashDrawerOpenResult>> ExecuteAsync(
        string reason, string? note, CancellationToken ct = default)
    {
        // For example, null or "  " becomes "Manual" and " Test " becomes "Test". The set compares
        // ordinally, so "manual" is rejected.
        var normalizedReason = string.IsNullOrWhiteSpace(reason) ? "Manual" : reason.Trim();
        if (!AllowedReasons.Contains(normalizedReason))
            return Result.Failure<CashDrawerOpenResult>(
                Error.Validation("Neden Manual ya da Test olmalı."));

        // A whitespace-only note is stored as null, never as an empty string.
        var trimmedNote = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        if (trimmedNote is not null && trimmedNote.Length > MaxNoteLength)
            return Result.Failure<CashDrawerOpenResult>(
                Error.Validation($"Not en fazla {MaxNoteLength} karakter olabilir."));

        // Checked after the input checks but still before BeginAsync, so this return needs no
        // rollback.
        if (_session.UserId is not { } userId)
            return Result.Failure<CashDrawerOpenResult>(Error.Validation("Oturum açık değil."));

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // A null result is allowed; the event is then written without a shift.
            var shift = await CurrentShift.FindAsync(_sessions, _terminals, _session, false, ct)
                .ConfigureAwait(false);

            // The id is made here so the result can return it without reading the row back. The
            // terminal is the session's when set, else the shift's, else null.
            var entity = new CashDrawerEvent
            {
                Id = Guid.NewGuid(),
                BranchId = _session.BranchId,
                TerminalId = _session.TerminalId ?? shift?.TerminalId,
                CashSessionId = shift?.Id,
                UserId = userId,
                Reason = normalizedReason,
                Note = trimmedNote,
                OpenedAtUtc = _clock.UtcNow,
                CreatedBy = userId,
            };

            await _events.InsertAsync(entity, ct).ConfigureAwait(false);
            // The event is logged only after this commit succeeds.
            await _uow.CommitAsync(ct).ConfigureAwait(false);

            _logger.LogInformation("Çekmece elle açıldı: {Reason}, kullanıcı {UserId}",
                normalizedReason, userId);
            return Result.Success(new CashDrawerOpenResult(entity.Id, entity.OpenedAtUtc));
        }
        catch (Exception ex)
        {
            // CancellationToken.None keeps the rollback from being skipped when ct is already
            // cancelled; it runs before the error is logged.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            _logger.LogError(ex, "Çekmece açma kaydı yazılırken hata");
            return Result.Failure<CashDrawerOpenResult>(Error.UnexpectedGeneric());
        }
    }
}
