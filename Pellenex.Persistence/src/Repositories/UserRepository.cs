/*
 * Stores users in the users table through Dapper on the unit of work's connection and transaction,
 * and reads a user's branch ids from user_branches. Insert and update stamp times from IClock,
 * bind Role as text, run the SQL, then enqueue an outbox record with the serialized user.
 */
using System.Data;
using System.Data.Common;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Identity;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class UserRepository : DapperRepositoryBase<User>, IUserRepository
{
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;

    public UserRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant)
    {
        _tenant = tenant;
        _clock = clock;
    }

    protected override string TableName => "users";

    public async Task<User?> GetByUsernameAsync(string username, CancellationToken ct = default)
    {
        // lower() on both sides makes the match case-insensitive. This query has no tenant_id
        // condition, and LIMIT 1 returns a single row when several match.
        const string sql = "SELECT * FROM users WHERE lower(username) = lower(@Username) AND is_deleted = false LIMIT 1;";
        return await Uow.Connection.QuerySingleOrDefaultAsync<User>(
            new CommandDefinition(sql, new { Username = username }, Uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<Guid>> ListBranchIdsAsync(Guid userId, CancellationToken ct = default)
    {
        const string sql = "SELECT branch_id FROM user_branches WHERE user_id = @UserId AND tenant_id = @TenantId;";
        var rows = await Uow.Connection.QueryAsync<Guid>(
            new CommandDefinition(sql, new { UserId = userId, TenantId = _tenant.TenantId }, Uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);
        // When the user has no branch rows in this tenant, the result is an empty list rather than
        // null.
        return rows.AsList();
    }

    public override async Task InsertAsync(User entity, CancellationToken ct = default)
    {
        FillAuditOnInsert(entity);
        var p = new DynamicParameters(entity);
        // Role is bound as the enum member's name, so the role column stores text rather than the
        // underlying number.
        p.Add("Role", entity.Role.ToString(), DbType.String);
        const string sql = """
INSERT INTO users
  (id, tenant_id, full_name, username, pin_hash, password_hash, role, is_active, can_enter_stock, last_login_at_utc,
   created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
VALUES
  (@Id, @TenantId, @FullName, @Username, @PinHash, @PasswordHash, @Role, @IsActive, @CanEnterStock, @LastLoginAtUtc,
   @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);
""";
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, p, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // If the insert throws, this line is never reached, so no outbox record is written.
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    public override async Task UpdateAsync(User entity, CancellationToken ct = default)
    {
        entity.UpdatedAtUtc = _clock.UtcNow;
        var p = new DynamicParameters(entity);
        p.Add("Role", entity.Role.ToString(), DbType.String);
        // TenantId from the tenant context feeds the WHERE clause. tenant_id, the created columns
        // and is_deleted are absent from the SET list, so updates leave them as stored.
        p.Add("TenantId", _tenant.TenantId);
        const string sql = """
UPDATE users SET
  full_name = @FullName,
  username = @Username,
  pin_hash = @PinHash,
  password_hash = @PasswordHash,
  role = @Role,
  can_enter_stock = @CanEnterStock,
  is_active = @IsActive,
  last_login_at_utc = @LastLoginAtUtc,
  updated_at_utc = @UpdatedAtUtc,
  updated_by = @UpdatedBy
WHERE id = @Id AND tenant_id = @TenantId;
""";
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, p, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    private void FillAuditOnInsert(User entity)
    {
        // A caller-supplied Id and CreatedAtUtc are kept, and TenantId is always overwritten from
        // context. UpdatedAtUtc takes the same clock reading, so a new user gets equal created and
        // updated times.
        if (entity.Id == Guid.Empty) entity.Id = Guid.NewGuid();
        entity.TenantId = _tenant.TenantId;
        var now = _clock.UtcNow;
        if (entity.CreatedAtUtc == default) entity.CreatedAtUtc = now;
        entity.UpdatedAtUtc = now;
    }
}
