/*
 * Keeps at most one draft per branch and table, storing its order lines as a jsonb document along
 * with a line count, an estimated total and a version. Reads return the lines as text in
 * LinesJson, and UpsertAsync casts that text back to jsonb on write. GetAsync with forUpdate set
 * locks the draft, so a read, a change and an upsert can run in one transaction.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class TableDraftRepository : ITableDraftRepository
{
    /// <summary>
    /// The aliases match the TableDraftRow property names so Dapper can map them, and lines is cast
    /// to text because the row carries the document as a string.
    /// </summary>
    private const string Columns = "table_id AS TableId, lines::text AS LinesJson, line_count AS LineCount, estimated_total AS EstimatedTotal, version AS Version, updated_at_utc AS UpdatedAtUtc, updated_by_name AS UpdatedByName";

    private readonly IUnitOfWork _uow;
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;

    public TableDraftRepository(IUnitOfWork uow, ITenantContext tenant, IClock clock)
    {
        _uow = uow;
        _tenant = tenant;
        _clock = clock;
    }

    /// <summary>
    /// EXISTS always yields one boolean row, so a missing, deleted or inactive table gives false
    /// rather than null.
    /// </summary>
    public async Task<bool> TableIsUsableAsync(Guid tableId, CancellationToken ct = default)
    {
        const string sql = "SELECT EXISTS (SELECT 1 FROM tables WHERE id = @tableId AND is_deleted = false AND is_active = true);";
        return await _uow.Connection
            .ExecuteScalarAsync<bool>(new CommandDefinition(sql, new { tableId }, _uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The inner join hides drafts whose table is deleted, and the most recently updated drafts
    /// come first.
    /// </summary>
    public async Task<IReadOnlyList<TableDraftRow>> ListAsync(Guid branchId, CancellationToken ct = default)
    {
        const string sql = @"
SELECT d.table_id AS TableId, d.lines::text AS LinesJson, d.line_count AS LineCount, d.estimated_total AS EstimatedTotal,
       d.version AS Version, d.updated_at_utc AS UpdatedAtUtc, d.updated_by_name AS UpdatedByName
FROM table_drafts d JOIN tables t ON t.id = d.table_id AND t.is_deleted = false
WHERE d.branch_id = @branchId AND d.is_deleted = false
ORDER BY d.updated_at_utc DESC;";
        var rows = await _uow.Connection
            .QueryAsync<TableDraftRow>(new CommandDefinition(sql, new { branchId }, _uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);
        return rows.ToList();
    }

    public async Task<TableDraftRow?> GetAsync(Guid branchId, Guid tableId, bool forUpdate, CancellationToken ct = default)
    {
        // Only constant text is concatenated and both ids stay bound parameters; forUpdate adds a
        // row lock that is held until the transaction ends.
        var sql = "SELECT " + Columns + " FROM table_drafts WHERE branch_id = @branchId AND table_id = @tableId AND is_deleted = false" + (forUpdate ? " FOR UPDATE;" : ";");
        return await _uow.Connection
            .QuerySingleOrDefaultAsync<TableDraftRow>(new CommandDefinition(sql, new { branchId, tableId }, _uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);
    }

    public async Task UpsertAsync(Guid branchId, TableDraftRow row, Guid? userId, CancellationToken ct = default)
    {
        // On a conflict on branch and table, id, tenant_id, created_at_utc, created_by and
        // is_deleted keep their stored values, so a row marked deleted stays marked. The Guid
        // generated below is used only when a new row is inserted. Version is written as supplied,
        // with no comparison against the stored value.
        const string sql = @"
INSERT INTO table_drafts
  (id, tenant_id, branch_id, table_id, lines, line_count, estimated_total, version, updated_by_user_id, updated_by_name,
   created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
VALUES
  (@Id, @TenantId, @BranchId, @TableId, @Lines::jsonb, @LineCount, @EstimatedTotal, @Version, @UserId, @UserName,
   @Now, @UserId, @Now, @UserId, false)
ON CONFLICT (branch_id, table_id) DO UPDATE SET
  lines = EXCLUDED.lines, line_count = EXCLUDED.line_count, estimated_total = EXCLUDED.estimated_total,
  version = EXCLUDED.version, updated_by_user_id = EXCLUDED.updated_by_user_id, updated_by_name = EXCLUDED.updated_by_name,
  updated_at_utc = EXCLUDED.updated_at_utc, updated_by = EXCLUDED.updated_by;";
        await _uow.Connection.ExecuteAsync(new CommandDefinition(sql, new
        {
            Id = Guid.NewGuid(),
            TenantId = _tenant.TenantId,
            BranchId = branchId,
            TableId = row.TableId,
            Lines = row.LinesJson,
            LineCount = row.LineCount,
            EstimatedTotal = row.EstimatedTotal,
            Version = row.Version,
            UserId = userId,
            UserName = row.UpdatedByName,
            Now = _clock.UtcNow,
        }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    public async Task DeleteAsync(Guid branchId, Guid tableId, CancellationToken ct = default)
    {
        // The row is removed outright rather than flagged through is_deleted, so the next
        // UpsertAsync for the same table inserts a fresh row.
        const string sql = "DELETE FROM table_drafts WHERE branch_id = @branchId AND table_id = @tableId;";
        await _uow.Connection.ExecuteAsync(new CommandDefinition(sql, new { branchId, tableId }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }
}
