/*
 * Reads and writes cash session rows in a PostgreSQL table through Dapper, and scopes every
 * statement to the tenant from ITenantContext. All commands run on the unit of work's connection
 * and transaction, so the FOR UPDATE reads hold their row locks only until that transaction ends.
 * After each write that touches a row, the session is serialized and enqueued to the outbox under
 * the table name. Writes that match no row skip the outbox. Timestamps come from the injected
 * clock, not the system time.
 */
using System.Data.Common;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Cash;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>
/// The tenant is passed both to the base class and kept here, because the SQL in this class binds
/// TenantId itself.
/// </summary>
internal sealed class CashSessionRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
    : DapperRepositoryBase<CashSession>(uow, outbox, tenant), ICashSessionRepository
{
    private readonly ITenantContext _tenant = tenant;
    private readonly IClock _clock = clock;
    /// <summary>
    /// Also used as the entity name in every outbox entry this class enqueues.
    /// </summary>
    protected override string TableName => "cash_sessions";

    /// <summary>
    /// Matches on both cashier and terminal. LIMIT 1 keeps QuerySingleOrDefaultAsync from throwing
    /// when more than one open session exists, but which row comes back is then unspecified because
    /// there is no ORDER BY.
    /// </summary>
    public async Task<CashSession?> GetOpenAsync(Guid cashierId, Guid terminalId, CancellationToken ct = default)
    {
        const string sql = """
            SELECT * FROM cash_sessions
            WHERE tenant_id = @TenantId
              AND cashier_id = @CashierId
              AND terminal_id = @TerminalId
              AND closed_at_utc IS NULL
              AND is_deleted = false
            LIMIT 1;
            """;
        return await Uow.Connection.QuerySingleOrDefaultAsync<CashSession>(new CommandDefinition(sql, new { TenantId = _tenant.TenantId, CashierId = cashierId, TerminalId = terminalId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Ignores the terminal. If several sessions for the cashier are open in the branch, ORDER BY
    /// opened_at_utc DESC returns the most recently opened one, or null if there are none.
    /// </summary>
    public async Task<CashSession?> GetOpenByCashierAsync(Guid cashierId, Guid branchId, CancellationToken ct = default)
    {
        const string sql = """
            SELECT * FROM cash_sessions
            WHERE tenant_id = @TenantId
              AND cashier_id = @CashierId
              AND branch_id = @BranchId
              AND closed_at_utc IS NULL
              AND is_deleted = false
            ORDER BY opened_at_utc DESC
            LIMIT 1;
            """;
        return await Uow.Connection.QuerySingleOrDefaultAsync<CashSession>(new CommandDefinition(sql,
            new { TenantId = _tenant.TenantId, CashierId = cashierId, BranchId = branchId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Same filter and ordering as GetOpenByCashierAsync, but FOR UPDATE locks the returned row.
    /// That makes sense only inside Uow.Transaction, since the lock is released when that
    /// transaction ends.
    /// </summary>
    public async Task<CashSession?> GetOpenByCashierForUpdateAsync(Guid cashierId, Guid branchId, CancellationToken ct = default)
    {
        const string sql = """
            SELECT * FROM cash_sessions
            WHERE tenant_id = @TenantId
              AND cashier_id = @CashierId
              AND branch_id = @BranchId
              AND closed_at_utc IS NULL
              AND is_deleted = false
            ORDER BY opened_at_utc DESC
            LIMIT 1
            FOR UPDATE;
            """;
        return await Uow.Connection.QuerySingleOrDefaultAsync<CashSession>(new CommandDefinition(sql,
            new { TenantId = _tenant.TenantId, CashierId = cashierId, BranchId = branchId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// With no terminal, this delegates to the cashier-based lookups. With a terminal, it matches
    /// on branch and terminal only, so the open session on that terminal is returned whichever
    /// cashier opened it. The cashierId argument is not used on that path.
    /// </summary>
    public async Task<CashSession?> GetOpenForPosAsync(Guid cashierId, Guid branchId, Guid? terminalId, bool forUpdate, CancellationToken ct = default)
    {
        if (terminalId is null)
        {
            return forUpdate
                ? await GetOpenByCashierForUpdateAsync(cashierId, branchId, ct).ConfigureAwait(false)
                : await GetOpenByCashierAsync(cashierId, branchId, ct).ConfigureAwait(false);
        }
        // Only these two fixed fragments are interpolated into the SQL, so the values themselves
        // still go in as bound parameters.
        var lockClause = forUpdate ? " FOR UPDATE;" : ";";
        var bySql = $"""
            SELECT * FROM cash_sessions
            WHERE tenant_id = @TenantId
              AND branch_id = @BranchId
              AND terminal_id = @TerminalId
              AND closed_at_utc IS NULL
              AND is_deleted = false
            LIMIT 1{lockClause}
            """;
        return await Uow.Connection.QuerySingleOrDefaultAsync<CashSession>(new CommandDefinition(bySql,
            new { TenantId = _tenant.TenantId, BranchId = branchId, TerminalId = terminalId.Value }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Matches by id alone and does not test closed_at_utc, so an already closed session is
    /// returned and locked too. Callers must check its state themselves.
    /// </summary>
    public async Task<CashSession?> LockOpenForUpdateAsync(Guid sessionId, CancellationToken ct = default)
    {
        const string sql = """
            SELECT * FROM cash_sessions
            WHERE id = @SessionId
              AND tenant_id = @TenantId
              AND is_deleted = false
            FOR UPDATE;
            """;
        return await Uow.Connection.QuerySingleOrDefaultAsync<CashSession>(new CommandDefinition(sql,
            new { SessionId = sessionId, TenantId = _tenant.TenantId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Audit fields and TenantId must be filled before the statement runs, because the entity
    /// object itself is the parameter source.
    /// </summary>
    public override async Task InsertAsync(CashSession entity, CancellationToken ct = default)
    {
        FillAuditOnInsert(entity);
        const string sql = """
            INSERT INTO cash_sessions
              (id, tenant_id, branch_id, cashier_id, terminal_id, opened_at_utc, closed_at_utc, currency,
               opening_cash, closing_cash_counted, expected_cash, variance, note, count_assumed,
               created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
            VALUES
              (@Id, @TenantId, @BranchId, @CashierId, @TerminalId, @OpenedAtUtc, @ClosedAtUtc, @Currency,
               @OpeningCash, @ClosingCashCounted, @ExpectedCash, @Variance, @Note, @CountAssumed,
               @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);
            """;
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, entity, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // The outbox payload is the in-memory entity, including any Id and timestamps that
        // FillAuditOnInsert assigned.
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// is_deleted is not in the WHERE clause, so soft-deleted rows are still updated.
    /// </summary>
    public override async Task UpdateAsync(CashSession entity, CancellationToken ct = default)
    {
        entity.UpdatedAtUtc = _clock.UtcNow;
        const string sql = """
            UPDATE cash_sessions SET
              cashier_id = @CashierId,
              terminal_id = @TerminalId,
              opened_at_utc = @OpenedAtUtc,
              closed_at_utc = @ClosedAtUtc,
              currency = @Currency,
              opening_cash = @OpeningCash,
              closing_cash_counted = @ClosingCashCounted,
              expected_cash = @ExpectedCash,
              variance = @Variance,
              note = @Note,
              count_assumed = @CountAssumed,
              updated_at_utc = @UpdatedAtUtc,
              updated_by = @UpdatedBy
            WHERE id = @Id
              AND tenant_id = @TenantId;
            """;
        // DynamicParameters starts from the entity's properties, and TenantId is added from the
        // context. That way the WHERE clause uses the current tenant, not whatever value the
        // entity carries.
        var p = new DynamicParameters(entity);
        p.Add("TenantId", _tenant.TenantId);
        var rows = await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, p, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // Zero rows means no such id for this tenant. The method returns silently and writes
        // nothing to the outbox.
        if (rows == 0) return;
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The closed_at_utc IS NULL guard makes closing first-wins. If two callers close the same
    /// session, only one UPDATE matches and gets true. The other gets false, as does an unknown id
    /// or another tenant's id.
    /// </summary>
    public async Task<bool> TryCloseAsync(CashSession entity, CancellationToken ct = default)
    {
        entity.UpdatedAtUtc = _clock.UtcNow;
        const string sql = """
            UPDATE cash_sessions SET
              closed_at_utc = @ClosedAtUtc,
              closing_cash_counted = @ClosingCashCounted,
              expected_cash = @ExpectedCash,
              variance = @Variance,
              note = @Note,
              auto_closed = @AutoClosed,
              updated_at_utc = @UpdatedAtUtc,
              updated_by = @UpdatedBy
            WHERE id = @Id
              AND tenant_id = @TenantId
              AND closed_at_utc IS NULL;
            """;
        var p = new DynamicParameters(entity);
        p.Add("TenantId", _tenant.TenantId);
        var rows = await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, p, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        if (rows == 0) return false;
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Returns open sessions opened strictly before the cutoff, oldest first, in an empty list when
    /// none match. A null branchId includes all branches of the tenant.
    /// </summary>
    public async Task<IReadOnlyList<CashSession>> ListOpenOpenedBeforeAsync(DateTime beforeUtc, Guid? branchId, CancellationToken ct = default)
    {
        const string sql = """
            SELECT * FROM cash_sessions
            WHERE tenant_id = @TenantId
              AND closed_at_utc IS NULL
              AND is_deleted = false
              AND opened_at_utc < @Before
              AND (@BranchId::uuid IS NULL OR branch_id = @BranchId)
            ORDER BY opened_at_utc;
            """;
        var rows = await Uow.Connection.QueryAsync<CashSession>(new CommandDefinition(sql,
            new { TenantId = _tenant.TenantId, Before = DateTime.SpecifyKind(beforeUtc, DateTimeKind.Unspecified), BranchId = branchId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    /// <summary>
    /// Records a cash count after an automatic close. The WHERE clause limits this to sessions that
    /// were auto-closed, are closed, and have no counted amount yet, so a second call for the same
    /// session matches nothing and returns false.
    /// </summary>
    public async Task<bool> TryRecordLateCountAsync(Guid sessionId, decimal counted, decimal expected, decimal variance,
        DateTime countedAtUtc, CancellationToken ct = default, bool countAssumed = false, string? note = null)
    {
        const string sql = """
            UPDATE cash_sessions SET
              closing_cash_counted = @Counted, expected_cash = @Expected, variance = @Variance,
              counted_later_at_utc = @At, updated_at_utc = @At, count_assumed = @Assumed,
              note = COALESCE(@Note, note)
            WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false
              AND auto_closed = true AND closed_at_utc IS NOT NULL AND closing_cash_counted IS NULL
            RETURNING *;
            """;
        // RETURNING * yields the row as stored, including counted_later_at_utc, which is set only
        // in SQL. That row rather than an in-memory entity becomes the outbox payload.
        var updated = await Uow.Connection.QuerySingleOrDefaultAsync<CashSession>(new CommandDefinition(sql,
            new { Id = sessionId, TenantId = _tenant.TenantId, Counted = counted, Expected = expected, Variance = variance, At = countedAtUtc, Assumed = countAssumed, Note = note },
            Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        if (updated is null) return false; // not an auto-closed, still-uncounted session — nothing written
        await Outbox.EnqueueAsync(TableName, updated.Id, "update", OutboxJson.Serialize(updated), ct).ConfigureAwait(false);
        return true;
    }

    /// Fills audit columns on insert and defaults OpenedAtUtc to now if not set.
    private void FillAuditOnInsert(CashSession entity)
    {
        if (entity.Id == Guid.Empty) entity.Id = Guid.NewGuid();
        // The tenant is always overwritten from the context, so a caller cannot insert a row under
        // another tenant.
        entity.TenantId = _tenant.TenantId;
        var now = _clock.UtcNow;
        // Only unset values are replaced. For a new session with neither field set, CreatedAtUtc,
        // OpenedAtUtc and UpdatedAtUtc all receive the same clock reading.
        if (entity.CreatedAtUtc == default) entity.CreatedAtUtc = now;
        if (entity.OpenedAtUtc == default) entity.OpenedAtUtc = now;
        entity.UpdatedAtUtc = now;
    }
}
