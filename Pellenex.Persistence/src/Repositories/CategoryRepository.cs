/*
 * Stores catalog categories through Dapper on the unit of work's connection and transaction, and
 * follows every insert and update with an outbox entry that holds the serialized entity under the
 * table name. Inserts first pass through FillAuditOnInsert, which supplies the id, tenant and
 * timestamps that the INSERT then binds by property name. The outbox call runs only after the SQL
 * command returns, so a command that throws enqueues nothing.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class CategoryRepository : DapperRepositoryBase<Category>, ICategoryRepository
{
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;

    public CategoryRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant)
    {
        _tenant = tenant;
        _clock = clock;
    }

    protected override string TableName => "categories";

    public override async Task InsertAsync(Category entity, CancellationToken ct = default)
    {
        FillAuditOnInsert(entity);
        await Uow.Connection.ExecuteAsync(
            new CommandDefinition(@"
INSERT INTO categories
  (id, tenant_id, name, parent_id, sort_order,
   created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
VALUES
  (@Id, @TenantId, @Name, @ParentId, @SortOrder,
   @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);",
                entity, transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    public override async Task UpdateAsync(Category entity, CancellationToken ct = default)
    {
        // The tenant is overwritten from the context, so the WHERE clause can only match a row of
        // the current tenant. The statement leaves created_at_utc and is_deleted as stored.
        entity.TenantId = _tenant.TenantId;
        entity.UpdatedAtUtc = _clock.UtcNow;
        await Uow.Connection.ExecuteAsync(
            new CommandDefinition(@"
UPDATE categories SET
  name = @Name,
  parent_id = @ParentId,
  sort_order = @SortOrder,
  updated_at_utc = @UpdatedAtUtc,
  updated_by = @UpdatedBy
WHERE id = @Id AND tenant_id = @TenantId;",
                entity, transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }
    public async Task<int> CountActiveProductsByCategoryAsync(Guid categoryId, CancellationToken ct = default)
    {
        // PostgreSQL's count returns bigint, hence the int cast for ExecuteScalarAsync<int>. Only
        // products that are not soft-deleted are counted.
        const string sql = "SELECT count(*)::int FROM products WHERE category_id = @CategoryId AND is_deleted = false;";
        return await Uow.Connection.ExecuteScalarAsync<int>(
            new CommandDefinition(sql, new { CategoryId = categoryId },
                transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// A caller-set Id and CreatedAtUtc are kept, while the tenant and UpdatedAtUtc are always
    /// replaced. For an empty Id and a default CreatedAtUtc at clock time T, the entity gets a new
    /// Guid and T for both timestamps. CreatedBy and UpdatedBy come from the entity as given.
    /// </summary>
    private void FillAuditOnInsert(Category entity)
    {
        if (entity.Id == Guid.Empty)
        {
            entity.Id = Guid.NewGuid();
        }
        entity.TenantId = _tenant.TenantId;
        var now = _clock.UtcNow;
        if (entity.CreatedAtUtc == default)
        {
            entity.CreatedAtUtc = now;
        }
        entity.UpdatedAtUtc = now;
    }
}
