/*
 * Opens a cash shift for the signed-in cashier. It first checks that a cashier is signed in and
 * that the opening amount is not negative. Inside one read-committed unit of work it resolves the
 * till, refuses when an open shift already exists there, then inserts the session and an Opening
 * cash movement and commits both together. Every failure after BeginAsync rolls back and returns a
 * failed Result; exceptions are turned into results rather than rethrown.
 */
using System.Data;
using System.Data.Common;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Cash;
using Pellenex.Domain.Common;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Cash;

/// <summary>Opens a shift for the signed-in cashier.</summary>
public sealed class OpenShiftService
{
    /// <summary>
    /// Used to look up the till only when the caller's code is null, empty or whitespace and the
    /// session has no terminal id.
    /// </summary>
    private const string DefaultTerminalCode = "DEV-POS-01";

    private readonly IUnitOfWork _uow;
    private readonly ICashSessionRepository _sessions;
    private readonly ICashMovementRepository _movements;
    private readonly ITerminalRepository _terminals;
    /// <summary>
    /// Supplies the cashier id, the branch and the preferred terminal id for the new shift.
    /// </summary>
    private readonly IPosSession _session;
    private readonly IClock _clock;
    private readonly ILogger<OpenShiftService> _logger;

    public OpenShiftService(
        IUnitOfWork uow, ICashSessionRepository sessions, ICashMovementRepository movements,
        ITerminalRepository terminals, IPosSession session, IClock clock, ILogger<OpenShiftService> logger)
    {
        _uow = uow;
        _sessions = sessions;
        _movements = movements;
        _terminals = terminals;
        _session = session;
        _clock = clock;
        _logger = logger;
    }

    public async Task<Result<OpenShiftResultDto>> ExecuteAsync(
        string terminalCode, decimal openingCash, string? note, CancellationToken ct = default)
    {
        // Both checks run before BeginAsync, so these early returns need no rollback.
        if (_session.UserId is null)
            return Result.Failure<OpenShiftResultDto>(Error.Validation("Aktif kasiyer yok"));
        if (openingCash < 0m)
            return Result.Failure<OpenShiftResultDto>(Error.Validation("Açılış bakiyesi negatif olamaz"));

        var cashierId = _session.UserId.Value;
        // For example, "  " becomes the default code. The resolved code also goes into the
        // not-found message and the log even when the till is found by id, so it can differ from
        // terminal.Code in the result.
        var code = string.IsNullOrWhiteSpace(terminalCode) ? DefaultTerminalCode : terminalCode;

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // The till the signed-in app is set to wins over the default code.
            var terminal = _session.TerminalId is { } preferred
                ? await _terminals.GetByIdAsync(preferred, ct).ConfigureAwait(false)
                : await _terminals.GetByCodeAsync(code, ct).ConfigureAwait(false);
            if (terminal is null)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<OpenShiftResultDto>(Error.NotFound($"Terminal {code}"));
            }

            // A hit for this cashier, branch and terminal returns Conflict before anything is
            // written.
            var openForCashier = await _sessions.GetOpenForPosAsync(
                    cashierId, _session.BranchId, terminal.Id, false, ct).ConfigureAwait(false);
            if (openForCashier is not null)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<OpenShiftResultDto>(Error.Conflict("Bu kasada zaten açık vardiya var"));
            }

            // One clock reading is shared, so the session's OpenedAtUtc equals the movement's
            // OccurredAtUtc.
            var now = _clock.UtcNow;
            var session = new CashSession
            {
                CashierId = cashierId,
                TerminalId = terminal.Id,
                BranchId = _session.BranchId,
                OpenedAtUtc = now,
                Currency = "TRY",
                OpeningCash = openingCash,
                Note = note,
            };
            // The movement below takes session.Id, so the session is inserted first.
            await _sessions.InsertAsync(session, ct).ConfigureAwait(false);

            // An Opening row is left out of ListCashMovementsService's listing, which keeps only
            // In and Out rows.
            var movement = new CashMovement
            {
                CashSessionId = session.Id,
                BranchId = _session.BranchId,
                Type = CashMovementType.Opening,
                Amount = openingCash,
                Currency = "TRY",
                OccurredAtUtc = now,
                Reason = "Vardiya açılış bakiyesi",
            };
            await _movements.InsertAsync(movement, ct).ConfigureAwait(false);

            // Nothing is kept unless this commit succeeds, so the two inserts are stored together
            // or not at all.
            await _uow.CommitAsync(ct).ConfigureAwait(false);

            _logger.LogInformation("Vardiya açıldı: {SessionId}, terminal {Code}, açılış {Cash}",
                session.Id, code, openingCash);
            return Result.Success(new OpenShiftResultDto(session.Id, session.OpenedAtUtc, terminal.Code));
        }
        catch (DbException ex) when (ex.SqlState == "23505")
        {
            // SQLSTATE 23505 is a unique-constraint violation. It is reported with the same
            // Conflict as the pre-check rather than as an unexpected error.
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
            return Result.Failure<OpenShiftResultDto>(Error.Conflict("Bu kasada zaten açık vardiya var"));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Vardiya açılırken hata.");
            // CancellationToken.None lets the rollback run even when a cancelled ct caused the
            // failure.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<OpenShiftResultDto>(Error.UnexpectedGeneric());
        }
    }
}
