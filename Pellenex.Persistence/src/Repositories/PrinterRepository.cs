/*
 * Stores and looks up printer rows with Dapper on the unit of work's connection and transaction,
 * and ties every read and write to the tenant from ITenantContext. The reads return one active
 * printer for a role, the kitchen printer for a station, or all of a branch's non-deleted
 * printers. The writes store Role and Transport as their enum names and set timestamps from
 * IClock. After each insert, and after each update that changes a row, an outbox message is queued
 * with the serialized entity.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Printing;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>
/// Printer persistence + lookups the print router uses to resolve which printer handles a job.
/// </summary>
internal sealed class PrinterRepository : DapperRepositoryBase<Printer>, IPrinterRepository
{
    private readonly IClock _clock;
    private readonly ITenantContext _tenant;

    public PrinterRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant)
    {
        _tenant = tenant;
        _clock = clock;
    }

    /// <summary>
    /// Also used as the table name on outbox messages.
    /// </summary>
    protected override string TableName => "printers";

    /// <summary>The branch's active printer of a role.</summary>
    public async Task<Printer?> FindActiveByRoleAsync(Guid branchId, PrinterRole role, CancellationToken ct = default)
    {
        // If several active printers share a role, the oldest one wins; the result is null when
        // none match.
        const string sql = """
SELECT * FROM printers
WHERE tenant_id = @TenantId AND branch_id = @BranchId AND role = @Role AND is_active = true AND is_deleted = false
ORDER BY created_at_utc
LIMIT 1;
""";
        var p = new DynamicParameters();
        p.Add("TenantId", _tenant.TenantId, DbType.Guid);
        p.Add("BranchId", branchId, DbType.Guid);
        // Role is sent as its enum name so it matches the strings the insert and update store.
        p.Add("Role", role.ToString(), DbType.String);
        return await Uow.Connection.QuerySingleOrDefaultAsync<Printer>(
            new CommandDefinition(sql, p, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>The Kitchen printer for a route: station-pinned first, else the branch's generic kitchen printer.</summary>
    public async Task<Printer?> FindActiveKitchenPrinterForStationAsync(
        Guid branchId, Guid? stationId, CancellationToken ct = default)
    {
        // A row pinned to the station sorts as 0 and a shared row (null station) sorts as 1, with
        // ties going to the oldest. For example, with generic printer A and printer B pinned to
        // station S, a request for S returns B and a request for any other station returns A. When
        // stationId is null, the equality is never true in SQL, so only shared printers match.
        const string sql = """
SELECT * FROM printers
WHERE tenant_id = @TenantId AND branch_id = @BranchId AND role = 'Kitchen'
  AND is_active = true AND is_deleted = false
  AND (station_id = @StationId OR station_id IS NULL)
ORDER BY CASE WHEN station_id = @StationId THEN 0 ELSE 1 END, created_at_utc
LIMIT 1;
""";
        var p = new DynamicParameters();
        p.Add("TenantId", _tenant.TenantId, DbType.Guid);
        p.Add("BranchId", branchId, DbType.Guid);
        p.Add("StationId", stationId, DbType.Guid);
        return await Uow.Connection.QuerySingleOrDefaultAsync<Printer>(
            new CommandDefinition(sql, p, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<Printer>> ListByBranchAsync(Guid branchId, CancellationToken ct = default)
    {
        const string sql = """
SELECT * FROM printers
WHERE tenant_id = @TenantId AND branch_id = @BranchId AND is_deleted = false
ORDER BY role, name;
""";
        // Inactive printers are included here; only soft-deleted ones are left out.
        return (await Uow.Connection.QueryAsync<Printer>(
            new CommandDefinition(sql, new { TenantId = _tenant.TenantId, BranchId = branchId },
                Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false)).AsList();
    }

    // ---- writes: string enums ----------------------------------------

    public override async Task InsertAsync(Printer entity, CancellationToken ct = default)
    {
        // This runs first so the inserted row and the outbox payload carry the generated id, the
        // tenant and the timestamps.
        FillAuditOnInsert(entity);
        var p = new DynamicParameters(entity);
        // Replaces the entity's enum values, which Dapper would otherwise send as numbers.
        p.Add("Role", entity.Role.ToString(), DbType.String);
        p.Add("Transport", entity.Transport.ToString(), DbType.String);

        const string sql = """
INSERT INTO printers
  (id, tenant_id, branch_id, station_id, name, role, transport, target, port, width_chars, is_active, fallback_printer_id,
   created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
VALUES
  (@Id, @TenantId, @BranchId, @StationId, @Name, @Role, @Transport, @Target, @Port, @WidthChars, @IsActive, @FallbackPrinterId,
   @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);
""";
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, p, Uow.Transaction, cancellationToken: ct))
                 .ConfigureAwait(false);
        // Queued only after the insert returns; if the insert throws, nothing is queued.
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    public override async Task UpdateAsync(Printer entity, CancellationToken ct = default)
    {
        // Only the update time is refreshed. The created fields and the tenant are not in the SET
        // list, so they never change here.
        entity.UpdatedAtUtc = _clock.UtcNow;
        var p = new DynamicParameters(entity);
        p.Add("Role", entity.Role.ToString(), DbType.String);
        p.Add("Transport", entity.Transport.ToString(), DbType.String);
        // The tenant comes from the context, not the entity, so a row owned by another tenant
        // cannot match.
        p.Add("TenantId", _tenant.TenantId, DbType.Guid);

        const string sql = """
UPDATE printers SET
  station_id = @StationId,
  name = @Name,
  role = @Role,
  transport = @Transport,
  target = @Target,
  port = @Port,
  width_chars = @WidthChars,
  is_active = @IsActive,
  fallback_printer_id = @FallbackPrinterId,
  updated_at_utc = @UpdatedAtUtc,
  updated_by = @UpdatedBy
WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false;
""";
        var rows = await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, p, Uow.Transaction, cancellationToken: ct))
                 .ConfigureAwait(false);
        // No row matched: the id is unknown, belongs to another tenant or is soft-deleted, so no
        // outbox message is sent.
        if (rows == 0) return;
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    private void FillAuditOnInsert(Printer entity)
    {
        // An id or creation time set by the caller is kept. The tenant and the update time are
        // always overwritten.
        if (entity.Id == Guid.Empty) entity.Id = Guid.NewGuid();
        entity.TenantId = _tenant.TenantId;
        var now = _clock.UtcNow;
        if (entity.CreatedAtUtc == default) entity.CreatedAtUtc = now;
        entity.UpdatedAtUtc = now;
    }
}
