/*
 * Reads and writes device rows and their pairing codes for the current tenant, on the connection
 * and transaction of the shared unit of work. The base class supplies lookup by id, listing and
 * soft delete on the devices table. This class adds inserts and updates that stamp audit fields
 * from the clock, a management list joined to the pairing user's name, and pairing-code steps.
 * Consuming a code and recording a failed attempt are single conditional UPDATEs whose affected
 * row count tells the caller whether the step took effect.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Identity;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class DeviceRepository : DapperRepositoryBase<Device>, IDeviceRepository
{
    private readonly IUnitOfWork _uow;
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;

    public DeviceRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant)
    {
        _uow = uow;
        _tenant = tenant;
        _clock = clock;
    }

    protected override string TableName => "devices";

    public async Task<IReadOnlyList<DeviceManagementRow>> ListManagementAsync(
        CancellationToken ct = default)
    {
        // The LEFT JOIN keeps devices with no paired_by, or whose user is in another tenant, and
        // gives them a null name. PairedByName must stay the last column because Dapper splits
        // there, mapping the columns before it to Device and that one to the string.
        const string sql = """
SELECT d.*, u.full_name AS PairedByName
FROM devices d
LEFT JOIN users u ON u.id = d.paired_by AND u.tenant_id = d.tenant_id
WHERE d.tenant_id = @TenantId AND d.is_deleted = false
ORDER BY d.name;
""";
        var rows = await _uow.Connection.QueryAsync<Device, string?, DeviceManagementRow>(
            new CommandDefinition(
                sql,
                new { TenantId = _tenant.TenantId },
                _uow.Transaction,
                cancellationToken: ct),
            (device, name) => new DeviceManagementRow(device, name),
            splitOn: "PairedByName").ConfigureAwait(false);
        return rows.AsList();
    }

    public Task<int> CountActivePairingCodesAsync(DateTime nowUtc, CancellationToken ct = default)
    {
        const string sql =
            "SELECT COUNT(*) FROM device_pairing_codes " +
            "WHERE tenant_id=@TenantId AND is_deleted=false AND used_at_utc IS NULL " +
            "AND expires_at_utc > @Now";
        return _uow.Connection.ExecuteScalarAsync<int>(new CommandDefinition(
            sql,
            new { TenantId = _tenant.TenantId, Now = nowUtc },
            _uow.Transaction,
            cancellationToken: ct));
    }

    public async Task<IReadOnlyList<DevicePairingCode>> ListActivePairingCodesForUpdateAsync(
        DateTime nowUtc,
        CancellationToken ct = default)
    {
        // FOR UPDATE locks the returned rows until the current transaction ends, so another
        // transaction trying to lock the same codes waits; results come oldest first.
        const string sql =
            "SELECT * FROM device_pairing_codes " +
            "WHERE tenant_id=@TenantId AND is_deleted=false AND used_at_utc IS NULL " +
            "AND expires_at_utc > @Now ORDER BY created_at_utc FOR UPDATE";
        var rows = await _uow.Connection.QueryAsync<DevicePairingCode>(new CommandDefinition(
            sql,
            new { TenantId = _tenant.TenantId, Now = nowUtc },
            _uow.Transaction,
            cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    public Task<bool> TryConsumePairingCodeAsync(Guid id, DateTime nowUtc, CancellationToken ct = default)
        => TryConsumeAsync("device_pairing_codes", id, nowUtc, ct);

    public Task<bool> TryRegisterPairingFailureAsync(Guid id, DateTime nowUtc, CancellationToken ct = default)
        => TryRegisterFailureAsync("device_pairing_codes", id, nowUtc, ct);

    /// <summary>
    /// Updates nothing, without reporting it, for a deleted device or one of another tenant.
    /// </summary>
    public async Task UpdateLastSeenAsync(Guid id, DateTime nowUtc, CancellationToken ct = default)
    {
        const string sql = "UPDATE devices SET last_seen_at_utc=@Now, updated_at_utc=@Now WHERE id=@Id AND tenant_id=@TenantId AND is_deleted=false";
        await _uow.Connection.ExecuteAsync(new CommandDefinition(sql, new { Id = id, TenantId = _tenant.TenantId, Now = nowUtc }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }
    /// <summary>
    /// There is no revoked_at_utc filter here, so revoked devices are still returned.
    /// </summary>
    public Task<Device?> GetForAuthenticationAsync(Guid id, CancellationToken ct = default)
        => _uow.Connection.QuerySingleOrDefaultAsync<Device>(new CommandDefinition("SELECT * FROM devices WHERE id=@Id AND tenant_id=@TenantId AND is_deleted=false LIMIT 1", new { Id = id, TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct));
    public async Task RevokeAsync(Guid id, DateTime nowUtc, Guid? revokedBy, string reason, CancellationToken ct = default)
    {
        // COALESCE keeps the time of the first revocation on repeat calls, while revoked_by,
        // revoke_reason and the update audit fields are overwritten each time.
        const string sql = "UPDATE devices SET revoked_at_utc=COALESCE(revoked_at_utc,@Now), revoked_by=@RevokedBy, revoke_reason=@Reason, updated_at_utc=@Now, updated_by=@RevokedBy WHERE id=@Id AND tenant_id=@TenantId AND is_deleted=false";
        await _uow.Connection.ExecuteAsync(new CommandDefinition(sql, new { Id = id, TenantId = _tenant.TenantId, Now = nowUtc, RevokedBy = revokedBy, Reason = reason }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }
    public override async Task InsertAsync(Device entity, CancellationToken ct = default)
    {
        FillAudit(entity);
        const string sql = """
INSERT INTO devices (id,tenant_id,branch_id,name,kind,platform,app_version,secret_hash,paired_at_utc,paired_by,last_seen_at_utc,revoked_at_utc,revoked_by,revoke_reason,created_at_utc,created_by,updated_at_utc,updated_by,is_deleted,row_version)
VALUES (@Id,@TenantId,@BranchId,@Name,@Kind,@Platform,@AppVersion,@SecretHash,@PairedAtUtc,@PairedBy,@LastSeenAtUtc,@RevokedAtUtc,@RevokedBy,@RevokeReason,@CreatedAtUtc,@CreatedBy,@UpdatedAtUtc,@UpdatedBy,@IsDeleted,@RowVersion);
""";
        await _uow.Connection.ExecuteAsync(new CommandDefinition(sql, entity, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }
    public override async Task UpdateAsync(Device entity, CancellationToken ct = default)
    {
        entity.UpdatedAtUtc = _clock.UtcNow;
        // Leaves the created_* columns, is_deleted and row_version untouched, and matches on id
        // and tenant but not on is_deleted.
        const string sql = """
UPDATE devices SET branch_id=@BranchId,name=@Name,kind=@Kind,platform=@Platform,app_version=@AppVersion,secret_hash=@SecretHash,paired_at_utc=@PairedAtUtc,paired_by=@PairedBy,last_seen_at_utc=@LastSeenAtUtc,revoked_at_utc=@RevokedAtUtc,revoked_by=@RevokedBy,revoke_reason=@RevokeReason,updated_at_utc=@UpdatedAtUtc,updated_by=@UpdatedBy
WHERE id=@Id AND tenant_id=@TenantId;
""";
        await _uow.Connection.ExecuteAsync(new CommandDefinition(sql, entity, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }
    /// <summary>
    /// Gives a new Guid when Id is empty and always overwrites TenantId with the current tenant, so
    /// the row is stored under that tenant. CreatedAtUtc defaults to the clock and UpdatedAtUtc to
    /// CreatedAtUtc.
    /// </summary>
    private void FillAudit(Device entity) { if (entity.Id == Guid.Empty) entity.Id = Guid.NewGuid(); entity.TenantId = _tenant.TenantId; if (entity.CreatedAtUtc == default) entity.CreatedAtUtc = _clock.UtcNow; if (entity.UpdatedAtUtc == default) entity.UpdatedAtUtc = entity.CreatedAtUtc; }
    private async Task<bool> TryConsumeAsync(string table, Guid id, DateTime nowUtc, CancellationToken ct)
    {
        // Marks the code used only while it is unused, unexpired and not deleted. If two requests
        // race, the second finds used_at_utc already set, updates zero rows and gets false.
        var sql = $"UPDATE {table} SET used_at_utc=@Now, updated_at_utc=@Now WHERE id=@Id AND tenant_id=@TenantId AND is_deleted=false AND used_at_utc IS NULL AND expires_at_utc > @Now";
        return (await _uow.Connection.ExecuteAsync(new CommandDefinition(sql, new { Id = id, TenantId = _tenant.TenantId, Now = nowUtc }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false)) == 1;
    }
    private async Task<bool> TryRegisterFailureAsync(string table, Guid id, DateTime nowUtc, CancellationToken ct)
    {
        // failed_attempts in the SET expressions is the value before the update. For example, at 4
        // failures a call raises it to 5 and stamps used_at_utc, so the code is spent and the call
        // returns true. Any later call matches no row and returns false, as does a call for a used
        // or expired code.
        var sql = $"UPDATE {table} SET failed_attempts=failed_attempts+1, used_at_utc=CASE WHEN failed_attempts+1 >= 5 THEN @Now ELSE used_at_utc END, updated_at_utc=@Now WHERE id=@Id AND tenant_id=@TenantId AND is_deleted=false AND used_at_utc IS NULL AND expires_at_utc > @Now AND failed_attempts < 5";
        return (await _uow.Connection.ExecuteAsync(new CommandDefinition(sql, new { Id = id, TenantId = _tenant.TenantId, Now = nowUtc }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false)) == 1;
    }
}
