using System.Data;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Reporting;
using Pellenex.Domain.Cash;
using Pellenex.Domain.Common;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Cash;

/// <summary>Lists a session's cash in by hand (sale and refund moves are left out).</summary>
public sealed class ListCashMovementsService
{
    private readonly IUnitOfWork _uow;
    private readonly ICashSessionRepository _sessions;
    private readonly ICashMovementRepository _movements;
    private readonly IUserRepository _users;

    public ListCashMovementsService(IUnitOfWork uow, ICashSessionRepository sessions,
        ICashMovementRepository movements, IUserRepository users)
    {
        _uow = uow;
        _sessions = sessions;
        _movements = movements;
        _users = users;
    }

    public async Task<Result<IReadOnlyList<CashMovementDto>>> ExecuteAsync(
        Guid sessionId, ShiftAccess access, CancellationToken ct = default)
    {
        // The transaction is only for reading. The finally block always rolls it back, even on the
        // early returns, because nothing here writes.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var session = await _sessions.GetByIdAsync(sessionId, ct).ConfigureAwait(false);
            if (session is null)
                return Result.Failure<IReadOnlyList<CashMovementDto>>(Error.NotFound($"Vardiya {sessionId}"));

            // The cash rows are guarded by the same rule as the cash summary.
            if (!access.CanRead(session.CashierId, session.TerminalId))
                return Result.Failure<IReadOnlyList<CashMovementDto>>(
                    Error.Forbidden("Yalnız kendi vardiyanızın ya da kasanızın vardiyasının özetini görebilirsiniz."));

            var all = await _movements.ListBySessionAsync(sessionId, ct).ConfigureAwait(false);
            // Only In/Out rows are listed. Opening and every other type are dropped. The
            // rest are sorted by occurrence time, oldest first.
            var rows = all
                .Where(m => m.Type is CashMovementType.In or CashMovementType.Out)
                .OrderBy(m => m.OccurredAtUtc)
                .ToList();

            // The movement says when and whose, the user's name the rest.
            var names = new Dictionary<Guid, string?>();
            // Each distinct creator is looked up once, however many rows they entered. Rows whose
            // CreatedBy is null or Guid.Empty get no lookup and show no name.
            foreach (var who in rows.Where(r => r.CreatedBy is { } id && id != Guid.Empty)
                        .Select(r => r.CreatedBy!.Value)
                        .Distinct())
            {
                var u = await _users.GetByIdAsync(who, ct).ConfigureAwait(false);
                // A user that is not found is stored as null. The row is still listed, just
                // without a name.
                names[who] = u?.FullName;
            }

            // SpecifyKind only tags the stored time as UTC and does not shift it, so serializers
            // won't read it as local time.
            var result = rows.Select(m => new CashMovementDto(
                m.Id,
                m.Type == CashMovementType.In ? "In" : "Out",
                ResolveCategory(m),
                m.Amount,
                m.Reason,
                DateTime.SpecifyKind(m.OccurredAtUtc, DateTimeKind.Utc),
                m.CreatedBy is { } who && names.TryGetValue(who, out var n) ? n : null))
                .ToList();

            return Result.Success<IReadOnlyList<CashMovementDto>>(result);
        }
        finally
        {
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>The stored category, else a guess from the reason: an outgoing
    /// row whose reason starts with "İade " is counted as a refund.</summary>
    internal static string ResolveCategory(CashMovement m)
    {
        // An empty category counts as missing, the same as null.
        if (!string.IsNullOrEmpty(m.Category))
            return m.Category!;
        // The match is ordinal: "İade 12" gives Refund, but lowercase or dotless-I spellings give
        // Other. An In row is never a refund.
        return m.Type == CashMovementType.Out &&
               (m.Reason ?? "").StartsWith("İade ", StringComparison.Ordinal)
            ? "Refund"
            : "Other";
    }
}
