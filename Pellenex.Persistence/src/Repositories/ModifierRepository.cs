/*
 * Dapper-based PostgreSQL repositories for modifier groups, their options, product-to-group links
 * and the modifier lines attached to sale items. Each one inherits tenant, unit-of-work and outbox
 * access from a shared base that also stamps audit columns before inserts. Reads run on the unit
 * of work's connection and transaction, filter on the current tenant and on is_deleted = false,
 * and return materialized lists. Inserts and updates write the row first and then enqueue an
 * outbox message carrying the table name, the entity id, the operation name and the serialized
 * entity. Sale item modifiers can be inserted but not updated.
 */
using System.Text.Json;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Pellenex.Domain.Common;
using Pellenex.Domain.Sales;
using Dapper;

namespace Pellenex.Persistence.Repositories
{
    /// <summary>
    /// <see cref="ModifierGroup"/>, <see cref="ModifierOption"/>,
    /// <see cref="ProductModifierGroup"/> ve POS satırı için
    /// immutable <see cref="SaleItemModifier"/> repository'leri.
    ///
    /// Tenant scope: okuma sorguları <c>tenant_id = @TenantId</c> + <c>is_deleted = false</c> ile scope edilir.
    /// Insert'te <c>Id</c>, <c>TenantId</c>, <c>CreatedAtUtc</c>, <c>UpdatedAtUtc</c> ve <c>RowVersion</c>
    /// manuel doldurulur; update'te <c>UpdatedAtUtc</c> <c>Clock</c> ile set edilir.
    ///
    /// <see cref="SaleItemModifier"/> immutable invariant'ı: satır insert'te snapshot alınır;
    /// güncellenemez.
    /// </summary>
    internal abstract class ModifierRepositoryBase<T> : DapperRepositoryBase<T> where T : EntityBase
    {
        /// <summary>
        /// Time source shared by the insert audit stamp and by the UpdatedAtUtc value each subclass
        /// sets in UpdateAsync, so both paths take timestamps from the same injected clock.
        /// </summary>
        protected readonly IClock Clock;

        protected ModifierRepositoryBase(
            IUnitOfWork uow,
            IOutboxEnqueuer outbox,
            ITenantContext tenant,
            IClock clock)
            : base(uow, outbox, tenant)
        {
            Clock = clock;
        }

        /// <summary>Insert öncesi audit kolonlarını set eder.</summary>
        protected void FillAuditOnInsert(T entity)
        {
            // A caller-supplied Id is kept, so a caller can know the key before the insert; only
            // Guid.Empty gets a fresh one.
            if (entity.Id == Guid.Empty) entity.Id = Guid.NewGuid();
            // The tenant is always overwritten with the ambient tenant, whatever the caller put on
            // the entity, so an insert cannot land in another tenant.
            entity.TenantId = Tenant.TenantId;

            // One clock read feeds both timestamps, so a new row has CreatedAtUtc equal to
            // UpdatedAtUtc unless CreatedAtUtc was already set. For example, with a clock at 10:00
            // and CreatedAtUtc preset to 09:00, the row gets created 09:00 and updated 10:00.
            var now = Clock.UtcNow;
            if (entity.CreatedAtUtc == default) entity.CreatedAtUtc = now;
            entity.UpdatedAtUtc = now;
            // RowVersion is reset to 0 on every insert, even if the entity carried another value.
            entity.RowVersion = 0;
        }
    }

    /// <summary>Seçenek grupları (tenant-scope'lu, listeleme + insert + update).</summary>
    internal sealed class ModifierGroupRepository : ModifierRepositoryBase<ModifierGroup>, IModifierGroupRepository
    {
        public ModifierGroupRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
            : base(uow, outbox, tenant, clock)
        {
        }

        protected override string TableName => "modifier_groups";

        /// <summary>
        /// Groups come back ordered by sort_order and then by name, so equal sort orders still list
        /// in a stable alphabetical order.
        /// </summary>
        public override async Task<IReadOnlyList<ModifierGroup>> ListAsync(CancellationToken ct = default)
        {
            var rows = await Uow.Connection.QueryAsync<ModifierGroup>(
                new CommandDefinition(
                    @"SELECT * FROM modifier_groups WHERE tenant_id = @TenantId AND is_deleted = false ORDER BY sort_order, name;",
                    new { TenantId = Tenant.TenantId },
                    transaction: Uow.Transaction,
                    cancellationToken: ct)).ConfigureAwait(false);
            return rows.AsList();
        }

        public async Task<IReadOnlyList<ModifierGroup>> ListByIdsAsync(IReadOnlyCollection<Guid> ids, CancellationToken ct = default)
        {
            // An empty id set returns a shared empty array without a database round trip; the same
            // guard appears in each ListBy*Ids method.
            if (ids.Count == 0) return Array.Empty<ModifierGroup>();
            var rows = await Uow.Connection.QueryAsync<ModifierGroup>(
                new CommandDefinition(
                    @"SELECT * FROM modifier_groups WHERE id = ANY(@Ids) AND tenant_id = @TenantId AND is_deleted = false ORDER BY sort_order, name;",
                    new { Ids = ids.ToArray(), TenantId = Tenant.TenantId },
                    transaction: Uow.Transaction,
                    cancellationToken: ct)).ConfigureAwait(false);
            return rows.AsList();
        }

        public override async Task InsertAsync(ModifierGroup entity, CancellationToken ct = default)
        {
            // Audit columns must be filled before the SQL runs, because the INSERT binds Id,
            // TenantId, the timestamps and RowVersion straight from the entity.
            FillAuditOnInsert(entity);
            const string sql = @"
INSERT INTO modifier_groups
  (id, tenant_id, name, min_select, max_select, is_portion, price_is_percent, is_active, sort_order,
   created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
VALUES
  (@Id, @TenantId, @Name, @MinSelect, @MaxSelect, @IsPortion, @PriceIsPercent, @IsActive, @SortOrder,
   @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @RowVersion, @IsDeleted);";
            await Uow.Connection.ExecuteAsync(
                new CommandDefinition(sql, entity, transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
            // The outbox message is enqueued only after ExecuteAsync returns. If the insert
            // throws, no message is queued.
            await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
        }

        public override async Task UpdateAsync(ModifierGroup entity, CancellationToken ct = default)
        {
            // TenantId is reset to the ambient tenant, so the WHERE clause matches only a row
            // owned by the current tenant. An id from another tenant updates nothing.
            entity.UpdatedAtUtc = Clock.UtcNow;
            entity.TenantId = Tenant.TenantId;
            // Only the editable columns are set. tenant_id, created_*, row_version and is_deleted
            // are left as stored.
            const string sql = @"
UPDATE modifier_groups SET
  name = @Name, min_select = @MinSelect, max_select = @MaxSelect, is_portion = @IsPortion,
  price_is_percent = @PriceIsPercent, is_active = @IsActive, sort_order = @SortOrder,
  updated_at_utc = @UpdatedAtUtc, updated_by = @UpdatedBy
WHERE id = @Id AND tenant_id = @TenantId;";
            await Uow.Connection.ExecuteAsync(
                new CommandDefinition(sql, entity, transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
            await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
        }
    }

    /// <summary>Bir grubun seçenekleri (tenant-scope'lu, grup + seçenek listeleme).</summary>
    internal sealed class ModifierOptionRepository : ModifierRepositoryBase<ModifierOption>, IModifierOptionRepository
    {
        public ModifierOptionRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
            : base(uow, outbox, tenant, clock)
        {
        }

        protected override string TableName => "modifier_options";

        public override async Task<IReadOnlyList<ModifierOption>> ListAsync(CancellationToken ct = default)
        {
            // Ordering by group_id first keeps each group's options together, then sorted by
            // sort_order and name inside the group.
            var rows = await Uow.Connection.QueryAsync<ModifierOption>(
                new CommandDefinition(
                    @"SELECT * FROM modifier_options WHERE tenant_id = @TenantId AND is_deleted = false ORDER BY group_id, sort_order, name;",
                    new { TenantId = Tenant.TenantId },
                    transaction: Uow.Transaction,
                    cancellationToken: ct)).ConfigureAwait(false);
            return rows.AsList();
        }

        public async Task<IReadOnlyList<ModifierOption>> ListByGroupIdsAsync(IReadOnlyCollection<Guid> groupIds, CancellationToken ct = default)
        {
            if (groupIds.Count == 0) return Array.Empty<ModifierOption>();
            // Options are selected by group_id, not by option id, so one call loads every live
            // option for all of the given groups.
            var rows = await Uow.Connection.QueryAsync<ModifierOption>(
                new CommandDefinition(
                    @"SELECT * FROM modifier_options WHERE group_id = ANY(@Ids) AND tenant_id = @TenantId AND is_deleted = false ORDER BY group_id, sort_order, name;",
                    new { Ids = groupIds.ToArray(), TenantId = Tenant.TenantId },
                    transaction: Uow.Transaction,
                    cancellationToken: ct)).ConfigureAwait(false);
            return rows.AsList();
        }

        public override async Task InsertAsync(ModifierOption entity, CancellationToken ct = default)
        {
            FillAuditOnInsert(entity);
            const string sql = @"
INSERT INTO modifier_options
  (id, tenant_id, group_id, name, price_delta, is_default, is_active, sort_order,
   created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
VALUES
  (@Id, @TenantId, @GroupId, @Name, @PriceDelta, @IsDefault, @IsActive, @SortOrder,
   @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @RowVersion, @IsDeleted);";
            await Uow.Connection.ExecuteAsync(
                new CommandDefinition(sql, entity, transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
            await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
        }

        public override async Task UpdateAsync(ModifierOption entity, CancellationToken ct = default)
        {
            entity.UpdatedAtUtc = Clock.UtcNow;
            entity.TenantId = Tenant.TenantId;
            // group_id is not in the SET list, so an update cannot move an option to another
            // group.
            const string sql = @"
UPDATE modifier_options SET
  name = @Name, price_delta = @PriceDelta, is_default = @IsDefault, is_active = @IsActive,
  sort_order = @SortOrder, updated_at_utc = @UpdatedAtUtc, updated_by = @UpdatedBy
WHERE id = @Id AND tenant_id = @TenantId;";
            await Uow.Connection.ExecuteAsync(
                new CommandDefinition(sql, entity, transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
            await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
        }
    }

    /// <summary>Ürün bazlı grup atamaları (M:N). Tenant-scoped list/replace/delete.</summary>
    internal sealed class ProductModifierGroupRepository : ModifierRepositoryBase<ProductModifierGroup>, IProductModifierGroupRepository
    {
        public ProductModifierGroupRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
            : base(uow, outbox, tenant, clock)
        {
        }

        protected override string TableName => "product_modifier_groups";

        /// <summary>
        /// Rows are ordered by product_id and then sort_order, so each product's links come out in
        /// the order ReplaceForProductAsync assigned.
        /// </summary>
        public async Task<IReadOnlyList<ProductModifierGroup>> ListByProductIdsAsync(IReadOnlyCollection<Guid> productIds, CancellationToken ct = default)
        {
            if (productIds.Count == 0) return Array.Empty<ProductModifierGroup>();
            var rows = await Uow.Connection.QueryAsync<ProductModifierGroup>(
                new CommandDefinition(@"
SELECT * FROM product_modifier_groups
WHERE product_id = ANY(@Ids) AND tenant_id = @TenantId AND is_deleted = false
ORDER BY product_id, sort_order;",
                    new { Ids = productIds.ToArray(), TenantId = Tenant.TenantId },
                    transaction: Uow.Transaction,
                    cancellationToken: ct)).ConfigureAwait(false);
            return rows.AsList();
        }

        /// <summary>
        /// Replaces a product's group links in two phases. First, each current live link is passed
        /// to SoftDeleteAsync one at a time. Then one new row is inserted per entry in groupIds,
        /// with the list index as SortOrder. For example, [A, B, C] gives A=0, B=1, C=2. An empty
        /// list only removes links. Duplicate ids are not merged, so each one gets its own row.
        /// Every delete and insert goes through its own method and outbox path.
        /// </summary>
        public async Task ReplaceForProductAsync(Guid productId, IReadOnlyList<Guid> groupIds, CancellationToken ct = default)
        {
            // The current links are read through the tenant-scoped list query before anything is
            // inserted, so the new rows are not in the set handed to SoftDeleteAsync.
            var existing = await ListByProductIdsAsync(new[] { productId }, ct).ConfigureAwait(false);
            foreach (var row in existing) await SoftDeleteAsync(row.Id, ct).ConfigureAwait(false);

            for (var i = 0; i < groupIds.Count; i++)
            {
                // Id, TenantId and the timestamps are left unset here. InsertAsync fills them
                // through FillAuditOnInsert.
                await InsertAsync(new ProductModifierGroup
                {
                    ProductId = productId,
                    GroupId = groupIds[i],
                    SortOrder = i
                }, ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Finds the ids of all live links to one group in the current tenant and hands each one to
        /// SoftDeleteAsync, one at a time.
        /// </summary>
        public async Task DeleteByGroupAsync(Guid groupId, CancellationToken ct = default)
        {
            var ids = await Uow.Connection.QueryAsync<Guid>(
                new CommandDefinition(
                    @"SELECT id FROM product_modifier_groups WHERE group_id = @GroupId AND tenant_id = @TenantId AND is_deleted = false;",
                    new { GroupId = groupId, TenantId = Tenant.TenantId },
                    transaction: Uow.Transaction,
                    cancellationToken: ct)).ConfigureAwait(false);

            // AsList materializes the ids before the loop, so the result of the first query is
            // fully read before the SoftDeleteAsync calls run on the same connection.
            foreach (var id in ids.AsList()) await SoftDeleteAsync(id, ct).ConfigureAwait(false);
        }

        public override async Task InsertAsync(ProductModifierGroup entity, CancellationToken ct = default)
        {
            FillAuditOnInsert(entity);
            const string sql = @"
INSERT INTO product_modifier_groups
  (id, tenant_id, product_id, group_id, sort_order,
   created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
VALUES
  (@Id, @TenantId, @ProductId, @GroupId, @SortOrder,
   @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @RowVersion, @IsDeleted);";
            await Uow.Connection.ExecuteAsync(
                new CommandDefinition(sql, entity, transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
            await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
        }

        public override async Task UpdateAsync(ProductModifierGroup entity, CancellationToken ct = default)
        {
            entity.UpdatedAtUtc = Clock.UtcNow;
            entity.TenantId = Tenant.TenantId;
            // Only sort_order and the update audit columns can change. To point a product at
            // different groups, use ReplaceForProductAsync instead.
            const string sql = @"
UPDATE product_modifier_groups SET
  sort_order = @SortOrder, updated_at_utc = @UpdatedAtUtc, updated_by = @UpdatedBy
WHERE id = @Id AND tenant_id = @TenantId;";
            await Uow.Connection.ExecuteAsync(
                new CommandDefinition(sql, entity, transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
            await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// POS satırına immutable bağlanan seçenek satırı repository'si. Tenant-scope'lu, immutable.
    /// </summary>
    internal sealed class SaleItemModifierRepository : ModifierRepositoryBase<SaleItemModifier>, ISaleItemModifierRepository
    {
        public SaleItemModifierRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
            : base(uow, outbox, tenant, clock)
        {
        }

        protected override string TableName => "sale_item_modifiers";

        public async Task<IReadOnlyList<SaleItemModifier>> ListBySaleItemIdsAsync(IReadOnlyCollection<Guid> saleItemIds, CancellationToken ct = default)
        {
            if (saleItemIds.Count == 0) return Array.Empty<SaleItemModifier>();
            var rows = await Uow.Connection.QueryAsync<SaleItemModifier>(
                new CommandDefinition(@"
SELECT * FROM sale_item_modifiers
WHERE sale_item_id = ANY(@Ids) AND tenant_id = @TenantId AND is_deleted = false
ORDER BY sale_item_id, sort_order;",
                    new { Ids = saleItemIds.ToArray(), TenantId = Tenant.TenantId },
                    transaction: Uow.Transaction,
                    cancellationToken: ct)).ConfigureAwait(false);
            return rows.AsList();
        }

        /// <summary>
        /// Loads every modifier of one sale by joining through sale_items. The result follows the
        /// sale's line order (line_number) and then each line's modifier sort_order. The tenant and
        /// is_deleted filters apply to the modifier rows, not to the joined sale_items.
        /// </summary>
        public async Task<IReadOnlyList<SaleItemModifier>> ListBySaleAsync(Guid saleId, CancellationToken ct = default)
        {
            var rows = await Uow.Connection.QueryAsync<SaleItemModifier>(
                new CommandDefinition(@"
SELECT m.* FROM sale_item_modifiers m
JOIN sale_items si ON si.id = m.sale_item_id
WHERE si.sale_id = @SaleId AND m.tenant_id = @TenantId AND m.is_deleted = false
ORDER BY si.line_number, m.sort_order;",
                    new { SaleId = saleId, TenantId = Tenant.TenantId },
                    transaction: Uow.Transaction,
                    cancellationToken: ct)).ConfigureAwait(false);
            return rows.AsList();
        }

        public override async Task InsertAsync(SaleItemModifier entity, CancellationToken ct = default)
        {
            FillAuditOnInsert(entity);
            // The group and option names are stored as snapshot columns next to the ids, together
            // with price_delta and is_portion. The sale line therefore keeps the values that held
            // when it was written, even if the group or option is edited later.
            const string sql = @"
INSERT INTO sale_item_modifiers
  (id, tenant_id, sale_item_id, group_id, option_id, group_name_snapshot, option_name_snapshot,
   price_delta, is_portion, sort_order, consumption_snapshot,
   created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
VALUES
  (@Id, @TenantId, @SaleItemId, @GroupId, @OptionId, @GroupNameSnapshot, @OptionNameSnapshot,
   @PriceDelta, @IsPortion, @SortOrder, CAST(@ConsumptionSnapshot AS jsonb),
   @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @RowVersion, @IsDeleted);";
            await Uow.Connection.ExecuteAsync(
                new CommandDefinition(sql, entity, transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
            await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Snapshots are insert-only: any update attempt throws NotSupportedException before
        /// touching the database or the outbox.
        /// </summary>
        public override Task UpdateAsync(SaleItemModifier entity, CancellationToken ct = default)
            => throw new NotSupportedException("Seçenek snapshot'ı güncellenemez.");
    }
}
