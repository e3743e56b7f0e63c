/*
 * Stores gift card batches, individual cards and their ledger entries in PostgreSQL through
 * Dapper, scoping every query and update to the tenant supplied by ITenantContext. Every command
 * goes through Cmd, which runs it on the unit of work's connection and enlists it in its current
 * transaction, so commit and rollback stay with the caller. The insert methods write the tenant, a
 * new Guid when Id is empty, and clock timestamps back onto the entity passed in, so the caller
 * sees those values after the call. The ForUpdate reads take row locks that last until that
 * transaction ends, so a later UpdateCardAsync or UpdateBatchAsync in the same transaction writes
 * over rows nobody else changed meanwhile.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.GiftCards;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class GiftCardRepository : IGiftCardRepository
{
    /// <summary>
    /// Aliases map snake_case columns to property names so Dapper binds them by name; every card
    /// SELECT below shares this list.
    /// </summary>
    private const string CardColumns = """
id AS Id, tenant_id AS TenantId, batch_id AS BatchId, number AS Number, status AS Status, balance AS Balance,
expires_at_utc AS ExpiresAtUtc, branch_id AS BranchId, activated_at_utc AS ActivatedAtUtc,
cancelled_at_utc AS CancelledAtUtc, cancel_reason AS CancelReason, created_at_utc AS CreatedAtUtc,
created_by AS CreatedBy, updated_at_utc AS UpdatedAtUtc, updated_by AS UpdatedBy, row_version AS RowVersion,
is_deleted AS IsDeleted
""";

    /// <summary>
    /// design is read as text so the jsonb column fills the Design property as a string;
    /// InsertBatchAsync casts it back with ::jsonb.
    /// </summary>
    private const string BatchColumns = """
id AS Id, tenant_id AS TenantId, name AS Name, card_count AS CardCount, fixed_amount AS FixedAmount,
expires_at_utc AS ExpiresAtUtc, design::text AS Design, status AS Status, created_at_utc AS CreatedAtUtc,
created_by AS CreatedBy, updated_at_utc AS UpdatedAtUtc, updated_by AS UpdatedBy, row_version AS RowVersion,
is_deleted AS IsDeleted
""";

    private const string LedgerColumns = """
id AS Id, tenant_id AS TenantId, card_id AS CardId, entry_type AS EntryType, amount AS Amount,
balance_after AS BalanceAfter, sale_id AS SaleId, payment_id AS PaymentId, refund_id AS RefundId,
cash_session_id AS CashSessionId, branch_id AS BranchId, load_method AS LoadMethod, reason AS Reason,
request_id AS RequestId, created_at_utc AS CreatedAtUtc, created_by AS CreatedBy, updated_at_utc AS UpdatedAtUtc,
updated_by AS UpdatedBy, row_version AS RowVersion, is_deleted AS IsDeleted
""";

    /// <summary>
    /// Supplies both the connection and the current transaction for every command; this repository
    /// never opens or commits either.
    /// </summary>
    private readonly IUnitOfWork _uow;
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;

    public GiftCardRepository(IUnitOfWork uow, ITenantContext tenant, IClock clock)
    {
        _uow = uow;
        _tenant = tenant;
        _clock = clock;
    }

    /// <summary>
    /// Passing _uow.Transaction makes each command part of the caller's transaction, which the FOR
    /// UPDATE locks depend on.
    /// </summary>
    private CommandDefinition Cmd(string sql, object p, CancellationToken ct) => new(sql, p, transaction: _uow.Transaction, cancellationToken: ct);

    /// <summary>
    /// TenantId is always overwritten from the tenant context, whatever the caller set; new rows
    /// start with row_version 0 and not deleted.
    /// </summary>
    public async Task InsertBatchAsync(GiftCardBatch b, CancellationToken ct = default)
    {
        b.TenantId = _tenant.TenantId;
        if (b.Id == Guid.Empty) b.Id = Guid.NewGuid();
        var now = _clock.UtcNow;
        b.CreatedAtUtc = now;
        b.UpdatedAtUtc = now;
        await _uow.Connection.ExecuteAsync(Cmd("""
INSERT INTO gift_card_batches
  (id, tenant_id, name, card_count, fixed_amount, expires_at_utc, design, status,
   created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
VALUES
  (@Id, @TenantId, @Name, @CardCount, @FixedAmount, @ExpiresAtUtc, @Design::jsonb, @Status,
   @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, 0, false);
""", b, ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Inserts one row per card and returns how many were actually written; a number already used
    /// in the tenant is skipped, e.g. 100 cards with 3 clashing numbers return 97. Skipped cards
    /// still receive an Id and timestamps in memory. Every card in one call gets the same
    /// timestamp, a zero balance and no branch.
    /// </summary>
    public async Task<int> InsertCardsIgnoreConflictAsync(IReadOnlyList<GiftCard> cards, CancellationToken ct = default)
    {
        var now = _clock.UtcNow;
        var n = 0;
        foreach (var c in cards)
        {
            c.TenantId = _tenant.TenantId;
            if (c.Id == Guid.Empty) c.Id = Guid.NewGuid();
            c.CreatedAtUtc = now;
            c.UpdatedAtUtc = now;
            n += await _uow.Connection.ExecuteAsync(Cmd("""
INSERT INTO gift_cards
  (id, tenant_id, batch_id, number, status, balance, expires_at_utc, branch_id,
   created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
VALUES
  (@Id, @TenantId, @BatchId, @Number, @Status, 0, @ExpiresAtUtc, NULL,
   @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, 0, false)
ON CONFLICT (tenant_id, number) DO NOTHING;
""", c, ct)).ConfigureAwait(false);
        }
        return n;
    }

    /// <summary>
    /// Returns null when the batch is missing, soft-deleted or belongs to another tenant.
    /// </summary>
    public Task<GiftCardBatch?> GetBatchAsync(Guid batchId, CancellationToken ct = default) =>
        _uow.Connection.QuerySingleOrDefaultAsync<GiftCardBatch>(Cmd($"SELECT {BatchColumns} FROM gift_card_batches WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false;", new { Id = batchId, _tenant.TenantId }, ct));

    /// <summary>
    /// FOR UPDATE holds a row lock until the unit of work's transaction ends, blocking concurrent
    /// lockers of the same batch.
    /// </summary>
    public Task<GiftCardBatch?> GetBatchForUpdateAsync(Guid batchId, CancellationToken ct = default) =>
        _uow.Connection.QuerySingleOrDefaultAsync<GiftCardBatch>(Cmd($"SELECT {BatchColumns} FROM gift_card_batches WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false FOR UPDATE;", new { Id = batchId, _tenant.TenantId }, ct));

    /// <summary>
    /// Only status, name and the update stamps are written; the WHERE matches on id and tenant
    /// alone.
    /// </summary>
    public async Task UpdateBatchAsync(GiftCardBatch b, CancellationToken ct = default)
    {
        b.UpdatedAtUtc = _clock.UtcNow;
        await _uow.Connection.ExecuteAsync(Cmd("""
UPDATE gift_card_batches SET status = @Status, name = @Name, updated_at_utc = @UpdatedAtUtc, updated_by = @UpdatedBy
WHERE id = @Id AND tenant_id = @TenantId;
""", b, ct)).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<GiftCardBatchRow>> ListBatchesAsync(CancellationToken ct = default)
    {
        // The LEFT JOIN keeps batches with no cards, which then report zero counts and, through
        // COALESCE, a zero Balance. SpentCount counts a card once however many Spend entries it
        // has. Balance sums only Active and Blocked cards, e.g. Active cards at 20, 30 and 50 plus
        // a Blocked card at 10 give 110, while Printed or Cancelled balances are ignored.
        const string sql = """
SELECT b.id AS Id, b.name AS Name, b.card_count AS CardCount, b.fixed_amount AS FixedAmount,
       b.expires_at_utc AS ExpiresAtUtc, b.status AS Status, b.created_at_utc AS CreatedAtUtc,
       COUNT(c.id) FILTER (WHERE c.status = 'Printed')::int   AS PrintedCount,
       COUNT(c.id) FILTER (WHERE c.status = 'Active')::int    AS ActiveCount,
       COUNT(c.id) FILTER (WHERE c.status = 'Blocked')::int   AS BlockedCount,
       COUNT(c.id) FILTER (WHERE c.status = 'Cancelled')::int AS CancelledCount,
       COUNT(DISTINCT c.id) FILTER (WHERE EXISTS (SELECT 1 FROM gift_card_ledger l
                                    WHERE l.card_id = c.id AND l.entry_type = 'Spend'))::int AS SpentCount,
       COALESCE(SUM(c.balance) FILTER (WHERE c.status IN ('Active','Blocked')), 0) AS Balance
FROM gift_card_batches b
LEFT JOIN gift_cards c ON c.batch_id = b.id AND c.is_deleted = false
WHERE b.tenant_id = @TenantId AND b.is_deleted = false
GROUP BY b.id
ORDER BY b.created_at_utc DESC, b.id;
""";
        // Newest batches come first; id breaks ties so the order stays stable.
        var rows = await _uow.Connection.QueryAsync<GiftCardBatchRow>(Cmd(sql, new { _tenant.TenantId }, ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    public async Task<IReadOnlyList<GiftCard>> ListCardsByBatchAsync(Guid batchId, CancellationToken ct = default)
    {
        // Cards from one InsertCardsIgnoreConflictAsync call share created_at_utc, so within them
        // the order follows id, not insertion order.
        var rows = await _uow.Connection.QueryAsync<GiftCard>(Cmd($"SELECT {CardColumns} FROM gift_cards WHERE batch_id = @BatchId AND tenant_id = @TenantId AND is_deleted = false ORDER BY created_at_utc, id;", new { BatchId = batchId, _tenant.TenantId }, ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    /// <summary>
    /// The ON CONFLICT target above requires a unique key on (tenant_id, number), so at most one
    /// row can match here.
    /// </summary>
    public Task<GiftCard?> GetByNumberAsync(string number, CancellationToken ct = default) =>
        _uow.Connection.QuerySingleOrDefaultAsync<GiftCard>(Cmd($"SELECT {CardColumns} FROM gift_cards WHERE number = @Number AND tenant_id = @TenantId AND is_deleted = false;", new { Number = number, _tenant.TenantId }, ct));

    public Task<GiftCard?> GetByNumberForUpdateAsync(string number, CancellationToken ct = default) =>
        _uow.Connection.QuerySingleOrDefaultAsync<GiftCard>(Cmd($"SELECT {CardColumns} FROM gift_cards WHERE number = @Number AND tenant_id = @TenantId AND is_deleted = false FOR UPDATE;", new { Number = number, _tenant.TenantId }, ct));

    public Task<GiftCard?> GetByIdAsync(Guid id, CancellationToken ct = default) =>
        _uow.Connection.QuerySingleOrDefaultAsync<GiftCard>(Cmd($"SELECT {CardColumns} FROM gift_cards WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false;", new { Id = id, _tenant.TenantId }, ct));

    public Task<GiftCard?> GetByIdForUpdateAsync(Guid id, CancellationToken ct = default) =>
        _uow.Connection.QuerySingleOrDefaultAsync<GiftCard>(Cmd($"SELECT {CardColumns} FROM gift_cards WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false FOR UPDATE;", new { Id = id, _tenant.TenantId }, ct));

    /// <summary>
    /// Every mutable column is written from the entity, so it must be fully loaded; a null property
    /// clears its column. Balance is stored as given and is not recomputed from the ledger.
    /// </summary>
    public async Task UpdateCardAsync(GiftCard c, CancellationToken ct = default)
    {
        c.UpdatedAtUtc = _clock.UtcNow;
        await _uow.Connection.ExecuteAsync(Cmd("""
UPDATE gift_cards SET status = @Status, balance = @Balance, expires_at_utc = @ExpiresAtUtc, branch_id = @BranchId,
  activated_at_utc = @ActivatedAtUtc, cancelled_at_utc = @CancelledAtUtc, cancel_reason = @CancelReason,
  updated_at_utc = @UpdatedAtUtc, updated_by = @UpdatedBy
WHERE id = @Id AND tenant_id = @TenantId;
""", c, ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Bulk-cancels only the batch's Printed cards, leaving Active, Blocked and already Cancelled
    /// cards untouched, and returns the number changed. The time comes from the caller rather than
    /// the clock.
    /// </summary>
    public Task<int> CancelPrintedInBatchAsync(Guid batchId, string reason, DateTime nowUtc, Guid? userId, CancellationToken ct = default) =>
        _uow.Connection.ExecuteAsync(Cmd("""
UPDATE gift_cards SET status = 'Cancelled', cancelled_at_utc = @Now, cancel_reason = @Reason,
  updated_at_utc = @Now, updated_by = @UserId
WHERE batch_id = @BatchId AND tenant_id = @TenantId AND status = 'Printed' AND is_deleted = false;
""", new { BatchId = batchId, _tenant.TenantId, Reason = reason, Now = nowUtc, UserId = userId }, ct));

    /// <summary>
    /// A caller-supplied CreatedAtUtc is kept, and UpdatedAtUtc copies it, so both stamps are
    /// always equal on a new entry.
    /// </summary>
    public async Task InsertLedgerAsync(GiftCardLedgerEntry e, CancellationToken ct = default)
    {
        e.TenantId = _tenant.TenantId;
        if (e.Id == Guid.Empty) e.Id = Guid.NewGuid();
        var now = _clock.UtcNow;
        if (e.CreatedAtUtc == default) e.CreatedAtUtc = now;
        e.UpdatedAtUtc = e.CreatedAtUtc;
        await _uow.Connection.ExecuteAsync(Cmd("""
INSERT INTO gift_card_ledger
  (id, tenant_id, card_id, entry_type, amount, balance_after, sale_id, payment_id, refund_id, cash_session_id, branch_id,
   load_method, reason, request_id, created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
VALUES
  (@Id, @TenantId, @CardId, @EntryType, @Amount, @BalanceAfter, @SaleId, @PaymentId, @RefundId, @CashSessionId, @BranchId,
   @LoadMethod, @Reason, @RequestId, @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, 0, false);
""", e, ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Finds the entry written for a request id, including soft-deleted ones; Dapper's
    /// QuerySingleOrDefault throws if more than one row matches.
    /// </summary>
    public Task<GiftCardLedgerEntry?> GetLedgerByRequestAsync(Guid requestId, CancellationToken ct = default) =>
        _uow.Connection.QuerySingleOrDefaultAsync<GiftCardLedgerEntry>(Cmd($"SELECT {LedgerColumns} FROM gift_card_ledger WHERE tenant_id = @TenantId AND request_id = @RequestId;", new { _tenant.TenantId, RequestId = requestId }, ct));

    public async Task<IReadOnlyList<GiftCardLedgerEntry>> ListLedgerAsync(Guid cardId, int limit, CancellationToken ct = default)
    {
        // Newest first, capped at limit rows; row_version breaks ties between entries with the
        // same timestamp.
        var rows = await _uow.Connection.QueryAsync<GiftCardLedgerEntry>(Cmd($"SELECT {LedgerColumns} FROM gift_card_ledger WHERE card_id = @CardId AND tenant_id = @TenantId AND is_deleted = false ORDER BY created_at_utc DESC, row_version DESC LIMIT @Limit;", new { CardId = cardId, _tenant.TenantId, Limit = limit }, ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    public async Task<IReadOnlyList<GiftCardLedgerEntry>> ListLedgerBySaleAsync(Guid saleId, CancellationToken ct = default)
    {
        var rows = await _uow.Connection.QueryAsync<GiftCardLedgerEntry>(Cmd($"SELECT {LedgerColumns} FROM gift_card_ledger WHERE sale_id = @SaleId AND tenant_id = @TenantId AND is_deleted = false ORDER BY created_at_utc, row_version;", new { SaleId = saleId, _tenant.TenantId }, ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    /// <summary>
    /// Adds signed amounts, returning 0 when the card has no entries; e.g. a Load of 50 and a Spend
    /// stored as -20 give 30.
    /// </summary>
    public Task<decimal> SumLedgerAsync(Guid cardId, CancellationToken ct = default) =>
        _uow.Connection.ExecuteScalarAsync<decimal>(Cmd("SELECT COALESCE(SUM(amount), 0) FROM gift_card_ledger WHERE card_id = @CardId AND tenant_id = @TenantId AND is_deleted = false;", new { CardId = cardId, _tenant.TenantId }, ct));

    /// <summary>
    /// Runs two queries: ledger flows inside the half-open range [fromUtc, toUtc) and a stock
    /// snapshot of card balances as of nowUtc that ignores the range. A null branchId covers all
    /// branches; the ::uuid casts give the null parameter a type PostgreSQL can compare. Spend and
    /// Cancel amounts are negated so they report as positive, e.g. Spend entries of -15 and -5
    /// yield Spent 20.
    /// </summary>
    public async Task<GiftCardReportRow> ReportAsync(DateTime fromUtc, DateTime toUtc, Guid? branchId, DateTime nowUtc, CancellationToken ct = default)
    {
        const string flowSql = """
SELECT
  COALESCE(SUM(l.amount) FILTER (WHERE l.entry_type = 'Load' AND l.load_method = 'Cash'), 0)  AS LoadedCash,
  COALESCE(SUM(l.amount) FILTER (WHERE l.entry_type = 'Load' AND l.load_method = 'Card'), 0)  AS LoadedCard,
  COALESCE(-SUM(l.amount) FILTER (WHERE l.entry_type = 'Spend'), 0)                           AS Spent,
  COALESCE(SUM(l.amount) FILTER (WHERE l.entry_type = 'Refund'), 0)                           AS Refunded,
  COALESCE(-SUM(l.amount) FILTER (WHERE l.entry_type = 'Cancel'), 0)                          AS Cancelled
FROM gift_card_ledger l
WHERE l.tenant_id = @TenantId AND l.is_deleted = false
  AND l.created_at_utc >= @From AND l.created_at_utc < @To
  AND (@BranchId::uuid IS NULL OR l.branch_id = @BranchId::uuid);
""";
        var row = await _uow.Connection.QuerySingleAsync<GiftCardReportRow>(Cmd(flowSql, new { _tenant.TenantId, From = fromUtc, To = toUtc, BranchId = branchId }, ct)).ConfigureAwait(false);

        // Expired counts only Active and Blocked balances past their expiry, so it is a part of
        // Outstanding rather than added to it.
        const string stockSql = """
SELECT COALESCE(SUM(balance) FILTER (WHERE status IN ('Active','Blocked')), 0)::numeric AS Outstanding,
       COALESCE(SUM(balance) FILTER (WHERE status IN ('Active','Blocked') AND expires_at_utc IS NOT NULL AND expires_at_utc <= @Now), 0)::numeric AS Expired,
       COUNT(*) FILTER (WHERE status = 'Active')::int AS ActiveCards
FROM gift_cards
WHERE tenant_id = @TenantId AND is_deleted = false AND (@BranchId::uuid IS NULL OR branch_id = @BranchId::uuid);
""";
        // Dapper fills value tuples by column position, so the SELECT order above must match
        // Outstanding, Expired, ActiveCards.
        var stock = await _uow.Connection.QuerySingleAsync<(decimal Outstanding, decimal Expired, int ActiveCards)>(Cmd(stockSql, new { _tenant.TenantId, Now = nowUtc, BranchId = branchId }, ct)).ConfigureAwait(false);

        row.OutstandingLiability = stock.Outstanding;
        row.ExpiredBalance = stock.Expired;
        row.ActiveCards = stock.ActiveCards;
        return row;
    }

    /// <summary>
    /// Sums Load entries paid by card within one cash session, returning 0 when there are none.
    /// </summary>
    public Task<decimal> SumCardLoadsBySessionAsync(Guid cashSessionId, CancellationToken ct = default) =>
        _uow.Connection.ExecuteScalarAsync<decimal>(Cmd("""
SELECT COALESCE(SUM(amount), 0) FROM gift_card_ledger
WHERE cash_session_id = @SessionId AND tenant_id = @TenantId AND entry_type = 'Load' AND load_method = 'Card' AND is_deleted = false;
""", new { SessionId = cashSessionId, _tenant.TenantId }, ct));
}
