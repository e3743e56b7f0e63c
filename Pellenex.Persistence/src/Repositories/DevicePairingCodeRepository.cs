/*
 * Stores one-time device pairing codes for the current tenant and enforces single use and an
 * attempt limit in SQL. Every statement runs on the unit of work's connection and transaction, so
 * row locks and conditional updates belong to the caller's transaction. The Try methods check and
 * change a row in one UPDATE and report success by the affected-row count, so two concurrent
 * callers cannot both succeed on one code.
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

/// <summary>Device pair-код хранилище (см. <see cref="IDevicePairingCodeRepository"/>).</summary>
internal sealed class DevicePairingCodeRepository : DapperRepositoryBase<DevicePairingCode>, IDevicePairingCodeRepository
{
    private readonly IUnitOfWork _uow;
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;

    public DevicePairingCodeRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant) { _uow = uow; _tenant = tenant; _clock = clock; }

    protected override string TableName => "device_pairing_codes";

    /// <inheritdoc />
    public async Task<IReadOnlyList<DevicePairingCode>> ListActiveForUpdateAsync(DateTime nowUtc,
        CancellationToken ct = default)
    {
        // Active means not deleted, not used and expiring strictly after nowUtc, so a code whose
        // expiry equals nowUtc is excluded. FOR UPDATE holds the row locks until the surrounding
        // transaction ends, and the created_at_utc order makes concurrent callers lock rows oldest
        // first.
        const string sql = "SELECT * FROM device_pairing_codes " +
            "WHERE tenant_id=@TenantId AND is_deleted=false AND used_at_utc IS NULL " +
            "AND expires_at_utc > @Now ORDER BY created_at_utc FOR UPDATE";
        return (await _uow.Connection.QueryAsync<DevicePairingCode>(new CommandDefinition(sql,
            new { TenantId = _tenant.TenantId, Now = nowUtc },
            transaction: _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false)).AsList();
    }

    /// <inheritdoc />
    public async Task<bool> TryConsumeAsync(Guid id, DateTime nowUtc, CancellationToken ct = default)
    {
        // A missing, foreign-tenant, deleted, used or expired row matches nothing, so 0 rows
        // change and the method returns false.
        const string sql = "UPDATE device_pairing_codes SET used_at_utc=@Now, updated_at_utc=@Now " +
            "WHERE id=@Id AND tenant_id=@TenantId AND is_deleted=false AND used_at_utc IS NULL " +
            "AND expires_at_utc > @Now";
        var n = await _uow.Connection.ExecuteAsync(new CommandDefinition(sql,
            new { Id = id, TenantId = _tenant.TenantId, Now = nowUtc },
            transaction: _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return n == 1;
    }

    /// <inheritdoc />
    public async Task<bool> TryRegisterFailureAsync(Guid id, DateTime nowUtc, CancellationToken ct = default)
    {
        // Брут-форс-cap 5 (= CapError в AuthenticateDevice; см. IDevicePairingCodeRepository).
        const string sql = "UPDATE device_pairing_codes SET failed_attempts=failed_attempts+1, " +
            "used_at_utc=CASE WHEN failed_attempts+1 >= 5 THEN @Now ELSE used_at_utc END, " +
            "updated_at_utc=@Now " +
            "WHERE id=@Id AND tenant_id=@TenantId AND is_deleted=false AND used_at_utc IS NULL " +
            "AND expires_at_utc > @Now AND failed_attempts < 5";
        // In PostgreSQL each SET expression reads the old row, so the CASE tests the new count.
        // With failed_attempts 4, the row gets 5, used_at_utc becomes nowUtc and the code is
        // burned, and the method returns true. Any later call changes no row and returns false.
        var n = await _uow.Connection.ExecuteAsync(new CommandDefinition(sql,
            new { Id = id, TenantId = _tenant.TenantId, Now = nowUtc },
            transaction: _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return n == 1;
    }

    public override async Task InsertAsync(DevicePairingCode entity, CancellationToken ct = default)
    {
        // An empty Id, a default CreatedAtUtc and a default UpdatedAtUtc are filled in, with
        // UpdatedAtUtc copying CreatedAtUtc. TenantId is always overwritten with the current
        // tenant. No outbox entry is queued here.
        if (entity.Id == Guid.Empty) entity.Id = Guid.NewGuid();
        entity.TenantId = _tenant.TenantId;
        if (entity.CreatedAtUtc == default) entity.CreatedAtUtc = _clock.UtcNow;
        if (entity.UpdatedAtUtc == default) entity.UpdatedAtUtc = entity.CreatedAtUtc;

        const string sql = @"INSERT INTO device_pairing_codes (id,tenant_id,branch_id,kind,device_name,code_hash,expires_at_utc,used_at_utc,failed_attempts,created_by,created_at_utc,updated_at_utc,updated_by,is_deleted,row_version)
VALUES (@Id,@TenantId,@BranchId,@Kind,@DeviceName,@CodeHash,@ExpiresAtUtc,@UsedAtUtc,@FailedAttempts,@CreatedBy,@CreatedAtUtc,@UpdatedAtUtc,@UpdatedBy,@IsDeleted,@RowVersion);";
        await _uow.Connection.ExecuteAsync(new CommandDefinition(sql, entity, transaction: _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    public override async Task UpdateAsync(DevicePairingCode entity, CancellationToken ct = default)
    {
        // UpdatedAtUtc is always replaced from the clock. Only five columns are written, so
        // code_hash, expires_at_utc, kind and row_version keep their inserted values. The WHERE
        // uses the entity's own TenantId.
        entity.UpdatedAtUtc = _clock.UtcNow;
        const string sql = "UPDATE device_pairing_codes SET device_name=@DeviceName, used_at_utc=@UsedAtUtc, failed_attempts=@FailedAttempts, updated_at_utc=@UpdatedAtUtc, updated_by=@UpdatedBy WHERE id=@Id AND tenant_id=@TenantId";
        await _uow.Connection.ExecuteAsync(new CommandDefinition(sql, entity, transaction: _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }
}
