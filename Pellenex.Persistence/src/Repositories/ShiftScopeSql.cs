/*
 * Builds SQL predicate text that ties sales, payments and refunds to one cash session. The results
 * are spliced into larger queries. The sessionIdExpr argument, and any column names passed in, are
 * pasted into the SQL verbatim, so they must be SQL expressions such as a parameter name or a
 * column. The fragments rely on the fixed aliases s, p and r and on an @TenantId parameter in the
 * outer query. A row is attributed to a session first by its own session stamp, then by its sale's
 * stamp, and then by the cashier and time-window fallback. For a session that is still open, the
 * window ends at the current UTC time, so results shift as time passes.
 */
namespace Pellenex.Persistence.Repositories;

/// <summary>
/// SQL fragments for narrowing a money table by a cash shift.
/// </summary>
internal static class ShiftScopeSql
{
    /// <summary>True when a dated row falls inside the session's window for the session's own cashier, and
    /// no later-opened session of the same cashier (ties broken by id) also contains that timestamp, so
    /// overlapping sessions never both claim a row. @TenantId must be in scope.</summary>
    public static string Fallback(string sessionIdExpr, string cashierCol, string timeCol) => $"""
        EXISTS (
            SELECT 1 FROM cash_sessions cs0
            WHERE cs0.id = {sessionIdExpr} AND cs0.tenant_id = @TenantId AND cs0.is_deleted = false
              AND cs0.cashier_id = {cashierCol}
              AND {timeCol} >= cs0.opened_at_utc
              AND {timeCol} < COALESCE(cs0.closed_at_utc, (now() AT TIME ZONE 'utc'))
              AND NOT EXISTS (
                  SELECT 1 FROM cash_sessions o
                  WHERE o.tenant_id = @TenantId AND o.is_deleted = false
                    AND o.cashier_id = cs0.cashier_id AND o.id <> cs0.id
                    AND {timeCol} >= o.opened_at_utc
                    AND {timeCol} < COALESCE(o.closed_at_utc, (now() AT TIME ZONE 'utc'))
                    AND (o.opened_at_utc > cs0.opened_at_utc
                         OR (o.opened_at_utc = cs0.opened_at_utc AND o.id > cs0.id))))
        """;

    /// <summary>A sale belongs to a session by its session stamp, else by its cashier + time window
    /// (the shift report's attribution).</summary>
    public static string Sale(string sessionIdExpr) => $"""
        (s.cash_session_id = {sessionIdExpr}
         OR (s.cash_session_id IS NULL AND {Fallback(sessionIdExpr, "s.cashier_id", "s.created_at_utc")}))
        """;

    /// <summary>Payment ids that belong to a session by either anchor.</summary>
    public static string BoundPaymentIds(string sessionIdExpr) => $"""
        (
        SELECT bp.id FROM payments bp
        WHERE bp.cash_session_id = {sessionIdExpr} AND bp.tenant_id = @TenantId
        UNION ALL
        SELECT bp.id FROM sales bs JOIN payments bp ON bp.sale_id = bs.id
        WHERE bs.cash_session_id = {sessionIdExpr} AND bp.cash_session_id IS NULL
          AND bs.tenant_id = @TenantId AND bp.tenant_id = @TenantId)
        """;

    /// <summary>
    /// Tests whether payment p belongs to the session. Its three arms never overlap: payments
    /// stamped with the session; unstamped payments on sales stamped with it; and unstamped
    /// payments on unstamped sales by the session's cashier, received inside its window. The third
    /// arm uses the sale's cashier but the payment's received time. A later-opened session of that
    /// cashier that also covers the time takes the payment instead. Example: session A runs
    /// 08:00–16:00 and session B opens at 14:00 and stays open. An unstamped payment at 15:00 goes
    /// to B, not A.
    /// </summary>
    public static string Payment(string sessionIdExpr) => $"""
        p.id IN (
        SELECT bp.id FROM payments bp
        WHERE bp.cash_session_id = {sessionIdExpr} AND bp.tenant_id = @TenantId
        UNION ALL
        SELECT bp.id FROM sales bs JOIN payments bp ON bp.sale_id = bs.id
        WHERE bs.cash_session_id = {sessionIdExpr} AND bp.cash_session_id IS NULL
          AND bs.tenant_id = @TenantId AND bp.tenant_id = @TenantId
        UNION ALL
        SELECT bp.id FROM cash_sessions cs0
        JOIN payments bp ON bp.cash_session_id IS NULL AND bp.tenant_id = @TenantId
          AND bp.received_at_utc >= cs0.opened_at_utc
          AND bp.received_at_utc < COALESCE(cs0.closed_at_utc, (now() AT TIME ZONE 'utc'))
        JOIN sales bs ON bs.id = bp.sale_id AND bs.cash_session_id IS NULL AND bs.cashier_id = cs0.cashier_id
          AND bs.tenant_id = @TenantId
        WHERE cs0.id = {sessionIdExpr} AND cs0.tenant_id = @TenantId AND cs0.is_deleted = false
          AND NOT EXISTS (
              SELECT 1 FROM cash_sessions o
              WHERE o.tenant_id = @TenantId AND o.is_deleted = false
                AND o.cashier_id = cs0.cashier_id AND o.id <> cs0.id
                AND bp.received_at_utc >= o.opened_at_utc
                AND bp.received_at_utc < COALESCE(o.closed_at_utc, (now() AT TIME ZONE 'utc'))
                AND (o.opened_at_utc > cs0.opened_at_utc
                     OR (o.opened_at_utc = cs0.opened_at_utc AND o.id > cs0.id))))
        """;

    /// <summary>Same both-arms shape, keyed on the refund's own cashier + time window.</summary>
    public static string Refund(string sessionIdExpr) => $"""
        r.id IN (
        SELECT br.id FROM refunds br
        WHERE br.cash_session_id = {sessionIdExpr} AND br.tenant_id = @TenantId
        UNION ALL
        SELECT br.id FROM sales bos JOIN refunds br ON br.original_sale_id = bos.id
        WHERE bos.cash_session_id = {sessionIdExpr} AND br.cash_session_id IS NULL
          AND bos.tenant_id = @TenantId AND br.tenant_id = @TenantId
        UNION ALL
        SELECT br.id FROM cash_sessions cs0
        JOIN refunds br ON br.cash_session_id IS NULL AND br.tenant_id = @TenantId
          AND br.cashier_id = cs0.cashier_id
          AND br.issued_at_utc >= cs0.opened_at_utc
          AND br.issued_at_utc < COALESCE(cs0.closed_at_utc, (now() AT TIME ZONE 'utc'))
        JOIN sales bos ON bos.id = br.original_sale_id AND bos.cash_session_id IS NULL AND bos.tenant_id = @TenantId
        WHERE cs0.id = {sessionIdExpr} AND cs0.tenant_id = @TenantId AND cs0.is_deleted = false
          AND NOT EXISTS (
              SELECT 1 FROM cash_sessions o
              WHERE o.tenant_id = @TenantId AND o.is_deleted = false
                AND o.cashier_id = cs0.cashier_id AND o.id <> cs0.id
                AND br.issued_at_utc >= o.opened_at_utc
                AND br.issued_at_utc < COALESCE(o.closed_at_utc, (now() AT TIME ZONE 'utc'))
                AND (o.opened_at_utc > cs0.opened_at_utc
                     OR (o.opened_at_utc = cs0.opened_at_utc AND o.id > cs0.id))))
        """;
}
