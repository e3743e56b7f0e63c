/*
 * Records draft takeovers, in which a device's local draft moves from one user to another, at most
 * once per tenant, device, receiving user and local draft id. TryInsertAsync relies on the unique
 * key behind its ON CONFLICT clause to make recording idempotent. FindAsync looks a record up by
 * the same four values. ListAsync returns recent records with user, device and table names joined
 * in for display. All statements share the unit of work's connection and transaction and are
 * scoped to the current tenant.
 */
using System.Transactions;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Identity;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>Draft-takeover repo. Аудит-лог ресумпшнов (unique — идемпотентный аудит).</summary>
internal sealed class DraftTakeoverRepository : IDraftTakeoverRepository
{
    private readonly IUnitOfWork _uow;
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;

    public DraftTakeoverRepository(IUnitOfWork uow, ITenantContext tenant, IClock clock)
    {
        _uow = uow; _tenant = tenant; _clock = clock;
    }

    /// <inheritdoc />
    public Task<DraftTakeover?> FindAsync(Guid deviceId, Guid toUserId, string localDraftId,
        CancellationToken ct = default)
    {
        // Deleted rows are not filtered out here, unlike ListAsync. The method returns null when
        // no row matches.
        const string sql = "SELECT * FROM draft_takeovers\r\n" +
            "WHERE tenant_id=@TenantId AND device_id=@DeviceId AND to_user_id=@ToUserId AND local_draft_id=@LocalDraftId\r\n" +
            "LIMIT 1";
        return _uow.Connection.QuerySingleOrDefaultAsync<DraftTakeover>(new CommandDefinition(sql,
            new { TenantId = _tenant.TenantId, DeviceId = deviceId, ToUserId = toUserId, LocalDraftId = localDraftId },
            transaction: _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>INSERT без RETURNING → проверяем affected rows (1 новый, 0 conflict);
    /// id с клиента не приходит — выставляем здесь, как в IncomeExpenseType.InsertAsync.</summary>
    public async Task<bool> TryInsertAsync(DraftTakeover entity, CancellationToken ct = default)
    {
        // Id and timestamps are filled only when missing, TenantId always comes from the current
        // tenant, and RowVersion is reset to 0. On a key conflict DO NOTHING leaves the stored row
        // unchanged and affects 0 rows, so the method returns false and the Id set here belongs to
        // no row.
        if (entity.Id == Guid.Empty) entity.Id = Guid.NewGuid();
        entity.TenantId = _tenant.TenantId;
        if (entity.CreatedAtUtc == default) entity.CreatedAtUtc = _clock.UtcNow;
        if (entity.UpdatedAtUtc == default) entity.UpdatedAtUtc = entity.CreatedAtUtc;
        entity.RowVersion = 0;

        const string sql = "INSERT INTO draft_takeovers (id,tenant_id,branch_id,device_id,table_id,from_user_id,to_user_id,local_draft_id,item_count,reason,approved_by,created_at_utc,created_by,updated_at_utc,updated_by,is_deleted,row_version)\r\n" +
            "VALUES (@Id,@TenantId,@BranchId,@DeviceId,@TableId,@FromUserId,@ToUserId,@LocalDraftId,@ItemCount,@Reason,@ApprovedBy,@CreatedAtUtc,@CreatedBy,@UpdatedAtUtc,@UpdatedBy,@IsDeleted,@RowVersion)\r\n" +
            "ON CONFLICT (tenant_id, device_id, to_user_id, local_draft_id) DO NOTHING;";
        return await _uow.Connection.ExecuteAsync(new CommandDefinition(sql,
            entity, transaction: _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false) == 1;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DraftTakeoverRow>> ListAsync(DraftTakeoverFilter filter,
        CancellationToken ct = default)
    {
        // Each LEFT JOIN also matches tenant_id, so a missing or foreign user, device or table
        // yields a null name instead of dropping the takeover. A null filter value disables its
        // condition, and the ::uuid and ::timestamp casts give PostgreSQL a type for a null
        // parameter. The id tie-break keeps the order stable when timestamps are equal.
        const string sql = @"SELECT dt.*,
       fu.full_name AS FromUserName, tu.full_name AS ToUserName,
       d.name AS DeviceName, t.name AS TableName
FROM draft_takeovers dt
LEFT JOIN users fu ON fu.id = dt.from_user_id AND fu.tenant_id = dt.tenant_id
LEFT JOIN users tu ON tu.id = dt.to_user_id AND tu.tenant_id = dt.tenant_id
LEFT JOIN devices d ON d.id = dt.device_id AND d.tenant_id = dt.tenant_id
LEFT JOIN tables t ON t.id = dt.table_id AND t.tenant_id = dt.tenant_id
WHERE dt.tenant_id = @TenantId AND dt.is_deleted = false
  AND (@FromUserId::uuid IS NULL OR dt.from_user_id = @FromUserId)
  AND (@ToUserId::uuid IS NULL OR dt.to_user_id = @ToUserId)
  AND (@SinceUtc::timestamp IS NULL OR dt.created_at_utc >= @SinceUtc)
ORDER BY dt.created_at_utc DESC, dt.id
LIMIT @Limit;";
        // Dapper maps the columns before FromUserName to DraftTakeover and those from it onward to
        // NameColumns. For that reason dt.* must stay first and FromUserName must stay the first
        // alias.
        var rows = await _uow.Connection.QueryAsync<DraftTakeover, NameColumns, DraftTakeoverRow>(new CommandDefinition(sql,
            new { TenantId = _tenant.TenantId, FromUserId = filter.FromUserId, ToUserId = filter.ToUserId,
                  SinceUtc = filter.SinceUtc, Limit = filter.Limit },
            transaction: _uow.Transaction, cancellationToken: ct),
            (takeover, names) => new DraftTakeoverRow(takeover, names?.FromUserName, names?.ToUserName, names?.DeviceName, names?.TableName),
            splitOn: "FromUserName").ConfigureAwait(false);
        return rows.AsList();
    }

    /// <summary>Presentation-имена из SQL-join.</summary>
    private sealed class NameColumns
    {
        public string FromUserName { get; set; } = default!;
        public string ToUserName { get; set; } = default!;
        public string DeviceName { get; set; } = default!;
        public string TableName { get; set; } = default!;
    }
}
