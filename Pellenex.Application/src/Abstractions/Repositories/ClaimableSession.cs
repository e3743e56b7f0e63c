namespace Pellenex.Application.Abstractions.Repositories;

// What a claim shows about a terminal's cash session, before anyone may
// join it - the cashier, when it opened, and who actually holds it (operator decision:
// "Session: <cashier>, since 08:12, by ≤username≥"). Nothing from the session's tallies is claimable:
// `ExpectedCash` derived to an open session AS the default count and a close through the
// door is a guarded act with its own projection - a claim only finds the session.
public sealed record ClaimableOpenSession(string CashierName, DateTime OpenedAtUtc);

// What the claim lobby needs per terminal: enough to choose between two registers and to find
// who holds the open session on it. LastActivityAtUtc is the session's newest voucher stamp -
// the derived liveness value, never a stored heartbeat.
public sealed record ClaimableTerminalInfo(
    Guid Id,
    string Name,
    string Code,
    ClaimableOpenSession? OpenCashSession,
    DateTime? LastActivityAtUtc);
