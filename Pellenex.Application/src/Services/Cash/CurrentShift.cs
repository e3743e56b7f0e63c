/*
 * Finds the logged-in user's open cash session in the session's branch, and returns null when no
 * user is logged in. When the session has a terminal, only that terminal is searched. Otherwise a
 * terminal-less lookup runs first. If it finds nothing and a terminal repository was given, the
 * lookup is repeated for the terminal coded DEV-POS-01.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Cash;

namespace Pellenex.Application.Services.Cash;

/// <summary>Giriş yapmış kasiyerin o anki açık vardiyası (oturumda terminal varsa o
/// terminaldeki). Yoksa — geriye dönük uyumluluk için — geliştirme ortamı terminaline düşer.</summary>
public static class CurrentShift
{
    public static async Task<CashSession?> FindAsync(ICashSessionRepository sessions, ITerminalRepository? terminals,
        IPosSession session, bool forUpdate, CancellationToken ct)
    {
        if (session.UserId is not { } userId) return null;

        if (session.TerminalId is { } terminalId)
            return await sessions.GetOpenForPosAsync(userId, session.BranchId, terminalId, forUpdate, ct).ConfigureAwait(false);

        var current = await sessions.GetOpenForPosAsync(userId, session.BranchId, null, forUpdate, ct).ConfigureAwait(false);
        // Passing null for terminals turns off the development-terminal fallback.
        if (current is not null || terminals is null) return current;

        const string DevCode = "DEV-POS-01";
        var dev = await terminals.GetByCodeAsync(DevCode, ct).ConfigureAwait(false);
        // If the dev terminal code is unknown, the result is null rather than an error.
        return dev is null ? null : await sessions.GetOpenForPosAsync(userId, session.BranchId, dev.Id, forUpdate, ct).ConfigureAwait(false);
    }
}
