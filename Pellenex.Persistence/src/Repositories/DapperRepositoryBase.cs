/*
 * Provides shared Dapper data access for tenant-scoped entities that are soft-deleted. Each query
 * runs on the unit of work's connection and transaction and is limited to the current tenant's
 * rows. Subclasses supply the table name and the insert and update SQL, and may override the id
 * column and the selected columns. Deletion marks the row and, when a row matched, queues the
 * returned row into the outbox.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Dapper;
using Pellenex.Domain.Common;

namespace Pellenex.Persistence.Repositories;

internal abstract class DapperRepositoryBase<T> : IRepository<T> where T : EntityBase
{
    protected readonly IUnitOfWork Uow;
    protected readonly IOutboxEnqueuer Outbox;
    protected readonly ITenantContext Tenant;
    protected DapperRepositoryBase(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant) { Uow = uow; Outbox = outbox; Tenant = tenant; }
    protected abstract string TableName { get; }
    protected virtual string IdColumn => "id";
    protected virtual string SelectColumns => "*";
    /// <summary>
    /// Returns null when no live row of the current tenant has this id.
    /// </summary>
    public virtual async Task<T?> GetByIdAsync(Guid id, CancellationToken ct = default)
        => await Uow.Connection.QuerySingleOrDefaultAsync<T>(new CommandDefinition($"SELECT {SelectColumns} FROM {TableName} WHERE {IdColumn} = @Id AND tenant_id = @TenantId AND is_deleted = false LIMIT 1;", new { Id = id, TenantId = Tenant.TenantId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    public virtual async Task<IReadOnlyList<T>> ListAsync(CancellationToken ct = default)
        => (await Uow.Connection.QueryAsync<T>(new CommandDefinition($"SELECT {SelectColumns} FROM {TableName} WHERE tenant_id = @TenantId AND is_deleted = false ORDER BY created_at_utc DESC;", new { TenantId = Tenant.TenantId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false)).AsList();
    public abstract Task InsertAsync(T entity, CancellationToken ct = default);
    public abstract Task UpdateAsync(T entity, CancellationToken ct = default);
    public virtual async Task SoftDeleteAsync(Guid id, CancellationToken ct = default)
    {
        // RETURNING hands back the updated row, so one round trip both marks it deleted and yields
        // the snapshot that is serialized for the outbox; this WHERE does not test is_deleted.
        var entity = await Uow.Connection.QuerySingleOrDefaultAsync<T>(new CommandDefinition($"\nUPDATE {TableName}\nSET is_deleted = true, updated_at_utc = NOW() AT TIME ZONE 'UTC'\nWHERE {IdColumn} = @Id AND tenant_id = @TenantId\nRETURNING {SelectColumns};", new { Id = id, TenantId = Tenant.TenantId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        if (entity is not null) await Outbox.EnqueueAsync(TableName, id, "delete", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }
}
