/*
 * Reads and writes table service calls with Dapper on the unit of work's connection and
 * transaction. A call is inserted as Open and later moved to Acknowledged. FindOpenForUpdateAsync
 * and GetForUpdateAsync lock the call row, so a check followed by an insert or an acknowledge can
 * run inside one transaction without another transaction changing that row between the steps.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class TableCallRepository : ITableCallRepository
{
    /// <summary>
    /// This shared projection ends in a trailing space so a WHERE or JOIN clause can be appended
    /// directly. The LEFT JOIN keeps calls whose table row is missing, with TableCode and TableName
    /// null.
    /// </summary>
    private const string Select = @"
SELECT c.id AS Id, c.branch_id AS BranchId, c.table_id AS TableId, t.code AS TableCode, t.name AS TableName,
       c.visit_id AS VisitId, c.kind AS Kind, c.status AS Status, c.created_at_utc AS CreatedAtUtc,
       c.acknowledged_by AS AcknowledgedBy, c.acknowledged_by_name AS AcknowledgedByName,
       c.acknowledged_at_utc AS AcknowledgedAtUtc
FROM table_calls c LEFT JOIN tables t ON t.id = c.table_id ";

    private readonly IUnitOfWork _uow;
    private readonly ITenantContext _tenant;

    public TableCallRepository(IUnitOfWork uow, ITenantContext tenant)
    {
        _uow = uow;
        _tenant = tenant;
    }

    public async Task<TableCallRow?> FindOpenForUpdateAsync(Guid tableId, string kind, CancellationToken ct = default)
    {
        // FOR UPDATE OF c locks only the call row, since PostgreSQL does not allow locking the
        // nullable side of an outer join. More than one matching open call makes
        // QuerySingleOrDefaultAsync throw, so at most one open call per table and kind is
        // expected.
        const string sql = Select + "WHERE c.table_id = @tableId AND c.kind = @kind AND c.status = 'Open' AND c.is_deleted = false FOR UPDATE OF c;";
        return await _uow.Connection
            .QuerySingleOrDefaultAsync<TableCallRow>(new CommandDefinition(sql, new { tableId, kind }, _uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// MAX over no rows yields NULL, which is returned as null. Calls of every status count, so an
    /// acknowledged call still sets the latest time.
    /// </summary>
    public async Task<DateTime?> LastCreatedAtAsync(Guid tableId, string kind, CancellationToken ct = default)
    {
        const string sql = "SELECT MAX(created_at_utc) FROM table_calls WHERE table_id = @tableId AND kind = @kind AND is_deleted = false;";
        return await _uow.Connection
            .ExecuteScalarAsync<DateTime?>(new CommandDefinition(sql, new { tableId, kind }, _uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The id is generated here and returned for use in later statements; the tenant comes from the
    /// context, not from the arguments.
    /// </summary>
    public async Task<Guid> InsertAsync(Guid branchId, Guid tableId, Guid visitId, Guid? sessionId, string kind,
        DateTime nowUtc, CancellationToken ct = default)
    {
        var id = Guid.NewGuid();
        const string sql = @"
INSERT INTO table_calls
  (id, tenant_id, branch_id, table_id, visit_id, session_id, kind, status, created_at_utc, updated_at_utc, is_deleted)
VALUES (@Id, @TenantId, @BranchId, @TableId, @VisitId, @SessionId, @Kind, 'Open', @Now, @Now, false);";
        await _uow.Connection.ExecuteAsync(new CommandDefinition(sql,
            new { Id = id, TenantId = _tenant.TenantId, BranchId = branchId, TableId = tableId, VisitId = visitId, SessionId = sessionId, Kind = kind, Now = nowUtc },
            _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return id;
    }

    public async Task<IReadOnlyList<TableCallRow>> ListOpenAsync(Guid branchId, CancellationToken ct = default)
    {
        // The inner join to table_visits drops open calls whose visit is closed or deleted, even
        // though the call itself is still Open.
        const string sql = Select + @"JOIN table_visits v ON v.id = c.visit_id AND v.status = 'Open' AND v.is_deleted = false
WHERE c.branch_id = @branchId AND c.status = 'Open' AND c.is_deleted = false
ORDER BY c.created_at_utc;";
        var rows = await _uow.Connection
            .QueryAsync<TableCallRow>(new CommandDefinition(sql, new { branchId }, _uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);
        return rows.ToList();
    }

    public async Task<TableCallRow?> GetForUpdateAsync(Guid id, CancellationToken ct = default)
    {
        const string sql = Select + "WHERE c.id = @id AND c.is_deleted = false FOR UPDATE OF c;";
        return await _uow.Connection
            .QuerySingleOrDefaultAsync<TableCallRow>(new CommandDefinition(sql, new { id }, _uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The update matches on id alone and sets Acknowledged whatever the current status is;
    /// updated_by and acknowledged_by both take userId, so they are null together.
    /// </summary>
    public async Task AcknowledgeAsync(Guid id, Guid? userId, string? userName, DateTime nowUtc, CancellationToken ct = default)
    {
        const string sql = @"
UPDATE table_calls SET status = 'Acknowledged', acknowledged_by = @userId, acknowledged_by_name = @userName,
  acknowledged_at_utc = @nowUtc, updated_at_utc = @nowUtc, updated_by = @userId
WHERE id = @id;";
        await _uow.Connection.ExecuteAsync(new CommandDefinition(sql, new { id, userId, userName, nowUtc },
            _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }
}
