/*
 * Returns the summary of one cash session for reading, after checking that the caller may see it.
 * The method loads the session, applies the ShiftAccess filter, then reads the shift aggregate,
 * the cashier and the terminal. It hands these to CloseShiftService.BuildSummary, so the result
 * has the shape that method produces. ShiftAccess grants access when the caller may read others,
 * is the shift's cashier, or is bound to the shift's terminal.
 */
using System.Data;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Cash;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Reporting;

// Kapatılmış (ya da açık) bir vardiyanın özeti — yalnız okuma.
public sealed class GetShiftSummaryService
{
    private readonly IUnitOfWork _uow;
    private readonly ICashSessionRepository _sessions;
    private readonly IReportingRepository _reporting;
    private readonly IUserRepository _users;
    private readonly ITerminalRepository _terminals;

    public GetShiftSummaryService(
        IUnitOfWork uow,
        ICashSessionRepository sessions,
        IReportingRepository reporting,
        IUserRepository users,
        ITerminalRepository terminals)
    {
        _uow = uow;
        _sessions = sessions;
        _reporting = reporting;
        _users = users;
        _terminals = terminals;
    }

    /// <summary>
    /// Uses ShiftAccess.All, so this overload applies no per-user restriction.
    /// </summary>
    public Task<Result<ShiftSummaryDto>> ExecuteAsync(Guid sessionId, CancellationToken ct = default)
        => ExecuteAsync(sessionId, ShiftAccess.All, ct);

    public async Task<Result<ShiftSummaryDto>> ExecuteAsync(Guid sessionId, ShiftAccess access, CancellationToken ct = default)
    {
        // There is no catch here, so repository exceptions reach the caller. The finally block
        // still rolls back the unit of work.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var session = await _sessions.GetByIdAsync(sessionId, ct).ConfigureAwait(false);
            // Existence is checked before access, so an unknown id yields NotFound rather than
            // Forbidden.
            if (session is null) return Result.Failure<ShiftSummaryDto>(Error.NotFound($"Vardiya {sessionId}"));
            if (!access.CanRead(session.CashierId, session.TerminalId))
                return Result.Failure<ShiftSummaryDto>(Error.Forbidden(ShiftAccess.ForbiddenMessage));

            var agg = await _reporting.GetShiftAggregateAsync(sessionId, ct).ConfigureAwait(false);
            var cashier = await _users.GetByIdAsync(session.CashierId, ct).ConfigureAwait(false);
            var terminal = await _terminals.GetByIdAsync(session.TerminalId, ct).ConfigureAwait(false);
            // A missing cashier or terminal record does not fail the summary. Empty strings are
            // used for the name and the code.
            var summary = CloseShiftService.BuildSummary(session, agg, cashier?.FullName ?? "", terminal?.Code ?? "");
            return Result.Success(summary);
        }
        finally
        {
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }
}

/// <summary>
/// Bir vardiya özetinin görünürlük filtresini taşıyan record.
/// </summary>
public sealed record ShiftAccess(Guid? UserId, bool CanReadOthers, Guid? TerminalId = null)
{
    public static ShiftAccess All { get; } = new(UserId: null, CanReadOthers: true);

    public const string ForbiddenMessage =
        "Yalnız kendi vardiyanızın ya da kasanızın vardiyasının özetini görebilirsiniz.";

    /// <summary>
    /// Examples: a UserId equal to the cashier passes. A null UserId with a TerminalId equal to the
    /// session's terminal also passes. If the session has no terminal, only CanReadOthers or a
    /// cashier match can grant access.
    /// </summary>
    public bool CanRead(Guid cashierId, Guid? sessionTerminalId = null)
        => CanReadOthers || (UserId.HasValue && UserId.Value == cashierId)
                         || (TerminalId.HasValue && sessionTerminalId.HasValue
                             && TerminalId.Value == sessionTerminalId.Value);
}
