/*
 * Reads and writes terminal rows in PostgreSQL through Dapper, using the unit of work's connection
 * and transaction, so every statement joins whatever transaction the caller has open. Lookups are
 * scoped to the current tenant and skip soft-deleted rows. The claim and listing queries pair
 * terminals with devices by machine id. Each write first changes the row and then enqueues a
 * serialized copy in the outbox under the "terminals" table name, so both happen in the same
 * transaction. Timestamps come from the injected clock rather than from the database.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Cash;
using Dapper;

namespace Pellenex.Persistence.Repositories;

// PostgreSQL için ITerminalRepository: terminal sorguları, cihaz eşleştirme ve
// outbox'a yazılan insert/update işlemleri.
internal sealed class TerminalRepository : DapperRepositoryBase<Terminal>, ITerminalRepository
{
    /// <summary>
    /// Supplies the tenant id that filters most queries and is stamped onto new rows.
    /// </summary>
    private readonly ITenantContext _tenant;
    /// <summary>
    /// Source of the UTC time for created and updated stamps, including the claim's updated_at_utc.
    /// </summary>
    private readonly IClock _clock;

    public TerminalRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant,
                              IClock clock) : base(uow, outbox, tenant)
    {
        _tenant = tenant;
        _clock = clock;
    }

    /// <summary>
    /// Also used as the table name for outbox entries, so they are recorded under "terminals".
    /// </summary>
    protected override string TableName => "terminals";

    /// <summary>
    /// Returns null when no live row matches. LIMIT 1 keeps QuerySingleOrDefault from throwing if
    /// more than one row shares the machine id.
    /// </summary>
    public async Task<Terminal?> GetByMachineIdAsync(string machineId, CancellationToken ct = default) =>
        await Uow.Connection.QuerySingleOrDefaultAsync<Terminal>(new CommandDefinition(
            "SELECT * FROM terminals WHERE tenant_id = @TenantId AND machine_id = @MachineId AND is_deleted = false LIMIT 1;",
            new { TenantId = _tenant.TenantId, MachineId = machineId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

    public async Task<Terminal?> GetByCodeAsync(string code, CancellationToken ct = default) =>
        await Uow.Connection.QuerySingleOrDefaultAsync<Terminal>(new CommandDefinition(
            "SELECT * FROM terminals WHERE tenant_id = @TenantId AND code = @Code AND is_deleted = false LIMIT 1;",
            new { TenantId = _tenant.TenantId, Code = code }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

    /// <summary>
    /// The ::int cast turns PostgreSQL's bigint COUNT into int, so it maps directly to the int
    /// scalar.
    /// </summary>
    public async Task<int> CountByBranchAsync(Guid branchId, CancellationToken ct = default) =>
        await Uow.Connection.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT COUNT(*)::int FROM terminals WHERE tenant_id = @TenantId AND branch_id = @BranchId AND is_deleted = false;",
            new { TenantId = _tenant.TenantId, BranchId = branchId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

    // Terminal claim'i: makine kimliği yalnız boşken (veya geliştirme kimliğindeyken)
    // tek koşullu UPDATE ile yazılır; güncellenen satır yoksa false döner, varsa outbox'a
    // update kuyruklanır.
    public async Task<bool> TryClaimLegacyAsync(Guid terminalId, string machineId,
                                                 string name, CancellationToken ct = default)
    {
        // Checking and writing in one UPDATE means a second claim for the same terminal re-checks
        // the machine id condition against the already-claimed row. RETURNING * hands back the
        // updated row for the outbox without a second read.
        var hydrated = await Uow.Connection.QuerySingleOrDefaultAsync<Terminal>(new CommandDefinition(
            """
            UPDATE terminals SET machine_id = @MachineId, name = @Name, updated_at_utc = @Now
            WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false
              AND (machine_id IS NULL OR machine_id = 'DEV-MACHINE-01')
            RETURNING *;
            """,
            new { Id = terminalId, TenantId = _tenant.TenantId, MachineId = machineId, Name = name, Now = _clock.UtcNow },
            Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // Null covers a missing, deleted, other-tenant or already-claimed terminal alike, and
        // callers cannot tell which.
        if (hydrated is null) return false;

        // The outbox gets the full row as stored after the update, not just the changed fields.
        await Outbox.EnqueueAsync(TableName, hydrated.Id, "update",
            OutboxJson.Serialize(hydrated), ct).ConfigureAwait(false);
        return true;
    }

    // Şubedeki aktif terminaller; makine kimliği boş ya da bu cihazdan farklı olanlar.
    // Açık oturum varsa kasiyer ve açılış zamanıyla birlikte gösterilir.
    public async Task<IReadOnlyList<ClaimableTerminalInfo>> ListClaimableAsync(
        Guid branchId, string deviceId, CancellationToken ct = default)
    {
        // GREATEST ignores NULLs in PostgreSQL, so LastActivityAtUtc is the later of the newest
        // session opening and the newest sale. If only one of them exists it is that one, and it
        // is null for a terminal with neither. The o join keeps only sessions with no closing
        // time, so OpenedAtUtc and CashierName are null when the terminal has no open session.
        var rows = await Uow.Connection.QueryAsync<ClaimableRow>(new CommandDefinition(
            """
            SELECT t.id AS Id, t.name AS Name, t.code AS Code,
                   o.opened_at_utc AS OpenedAtUtc, u.full_name AS CashierName,
                   GREATEST(
                     (SELECT MAX(cs.opened_at_utc) FROM cash_sessions cs WHERE cs.terminal_id = t.id AND cs.is_deleted = false),
                     (SELECT MAX(s.created_at_utc) FROM sales s JOIN cash_sessions cs2 ON cs2.id = s.cash_session_id
                       WHERE cs2.terminal_id = t.id AND s.is_deleted = false)) AS LastActivityAtUtc
            FROM terminals t
            LEFT JOIN cash_sessions o ON o.terminal_id = t.id AND o.closed_at_utc IS NULL AND o.is_deleted = false
            LEFT JOIN users u ON u.id = o.cashier_id
            WHERE t.tenant_id = @TenantId AND t.branch_id = @BranchId
              AND t.is_deleted = false AND t.is_active = true
              AND (t.machine_id IS NULL OR t.machine_id <> @DeviceId)
            ORDER BY t.name, t.code;
            """,
            new { TenantId = _tenant.TenantId, BranchId = branchId, DeviceId = deviceId },
            Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

        // A terminal gets an open-session entry only when OpenedAtUtc is set. A missing cashier
        // name becomes an empty string there.
        return rows.Select(r => new ClaimableTerminalInfo(
            r.Id, r.Name, r.Code,
            r.OpenedAtUtc is null ? null
                : new ClaimableOpenSession(r.CashierName ?? "", r.OpenedAtUtc.Value),
            r.LastActivityAtUtc)).ToList();
    }

    /// <summary>
    /// True as soon as any cash_sessions row references the terminal, because EXISTS stops at the
    /// first match.
    /// </summary>
    public async Task<bool> HasCashSessionsAsync(Guid terminalId, CancellationToken ct = default) =>
        await Uow.Connection.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM cash_sessions WHERE terminal_id = @Id);",
            new { Id = terminalId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

    /// <summary>
    /// Flat shape onto which Dapper maps the listing query's aliased columns by name, before each
    /// row is turned into ClaimableTerminalInfo.
    /// </summary>
    private sealed class ClaimableRow
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public string Code { get; set; } = "";
        public DateTime? OpenedAtUtc { get; set; }
        public string? CashierName { get; set; }
        public DateTime? LastActivityAtUtc { get; set; }
    }

    // Önce satır yazılır, sonra outbox'a insert kuyruklanır.
    public override async Task InsertAsync(Terminal entity, CancellationToken ct = default)
    {
        // Must run before the INSERT, because the statement binds Id, TenantId and the timestamps
        // straight from the entity.
        FillAuditOnInsert(entity);
        await Uow.Connection.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO terminals
              (id, tenant_id, branch_id, code, name, machine_id, is_active,
               created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
            VALUES
              (@Id, @TenantId, @BranchId, @Code, @Name, @MachineId, @IsActive,
               @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);
            """,
            entity, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // Serialized after the audit fill, so the outbox copy carries the generated id and stamps.
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert",
            OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    public override async Task UpdateAsync(Terminal entity, CancellationToken ct = default)
    {
        // Stamped before binding, so the UPDATE and the outbox payload carry the same time.
        entity.UpdatedAtUtc = _clock.UtcNow;
        // The tenant is added under a separate name so the WHERE clause uses the context's tenant,
        // not the entity's TenantId property. As a result, a row belonging to another tenant is
        // left untouched.
        var parameters = new DynamicParameters(entity);
        parameters.Add("CurrentTenantId", _tenant.TenantId);
        await Uow.Connection.ExecuteAsync(new CommandDefinition(
            """
            UPDATE terminals SET
              code = @Code,
              name = @Name,
              machine_id = @MachineId,
              is_active = @IsActive,
              updated_at_utc = @UpdatedAtUtc,
              updated_by = @UpdatedBy
            WHERE id = @Id AND tenant_id = @CurrentTenantId;
            """,
            parameters, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "update",
            OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    // Insert öncesi id, tenant ve zaman damgaları doldurulur.
    private void FillAuditOnInsert(Terminal entity)
    {
        // An id set by the caller is kept, and only an empty Guid gets a new one.
        if (entity.Id == Guid.Empty) entity.Id = Guid.NewGuid();
        entity.TenantId = _tenant.TenantId;
        var now = _clock.UtcNow;
        // A creation time that is already set is kept, while UpdatedAtUtc is always reset. A fresh
        // row therefore has equal created and updated stamps.
        if (entity.CreatedAtUtc == default) entity.CreatedAtUtc = now;
        entity.UpdatedAtUtc = now;
    }
}
