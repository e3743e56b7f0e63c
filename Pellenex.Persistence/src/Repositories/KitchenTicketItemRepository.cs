/*
 * Stores kitchen ticket line items for the current tenant with Dapper, using the unit of work's
 * connection and transaction. The list methods return live items by ticket, by a batch of tickets,
 * or by sale through a join to kitchen_tickets. The two writes run their SQL and then enqueue an
 * outbox entry holding the serialized entity. Both writes bind Status as the enum member's name,
 * not its number.
 */
using System.Data;
using System.Data.Common;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Pellenex.Domain.Kitchen;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>kitchen_ticket_items. Mutation tự enqueue outbox. Subset Dapper.</summary>
internal sealed class KitchenTicketItemRepository(
    IUnitOfWork uow,
    IOutboxEnqueuer outbox,
    ITenantContext tenant,
    IClock clock)
    : DapperRepositoryBase<KitchenTicketItem>(uow, outbox, tenant), IKitchenTicketItemRepository
{
    protected override string TableName => "kitchen_ticket_items";

    /// <summary>
    /// All ticket ids go in as a single array for ANY. Rows come back ordered by ticket_id value,
    /// not by the order of the input ids, and in line order within each ticket. An empty list still
    /// runs the query and returns no rows.
    /// </summary>
    public async Task<IReadOnlyList<KitchenTicketItem>> ListByTicketsAsync(IReadOnlyList<Guid> ids, CancellationToken ct = default)
    {
        const string sql = "SELECT * FROM kitchen_ticket_items WHERE ticket_id = ANY(@Ids) AND tenant_id = @TenantId AND is_deleted = false ORDER BY ticket_id, line_number;";
        var rows = await Uow.Connection.QueryAsync<KitchenTicketItem>(
            new CommandDefinition(sql, new { Ids = ids.ToArray(), TenantId = Tenant.TenantId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    public async Task<IReadOnlyList<KitchenTicketItem>> ListByTicketAsync(Guid ticketId, CancellationToken ct = default)
    {
        const string sql = "SELECT * FROM kitchen_ticket_items WHERE ticket_id = @TicketId AND tenant_id = @TenantId AND is_deleted = false ORDER BY line_number;";
        var rows = await Uow.Connection.QueryAsync<KitchenTicketItem>(
            new CommandDefinition(sql, new { TicketId = ticketId, TenantId = Tenant.TenantId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    /// <summary>
    /// Returns sale_item_id for each live item on a live ticket of the sale. There is no DISTINCT,
    /// so a sale item split across several ticket items appears once per item. The tenant is
    /// checked on the item row only, and the ticket is reached through the join.
    /// </summary>
    public async Task<IReadOnlyList<Guid>> ListSaleItemIdsBySaleAsync(Guid saleId, CancellationToken ct = default)
    {
        const string sql = """
            SELECT kti.sale_item_id
            FROM kitchen_ticket_items kti
            JOIN kitchen_tickets kt ON kt.id = kti.ticket_id
            WHERE kt.sale_id = @SaleId
              AND kti.tenant_id = @TenantId
              AND kti.is_deleted = false
              AND kt.is_deleted = false;
            """;
        var rows = await Uow.Connection.QueryAsync<Guid>(
            new CommandDefinition(sql, new { SaleId = saleId, TenantId = Tenant.TenantId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    public override async Task InsertAsync(KitchenTicketItem entity, CancellationToken ct = default)
    {
        // Auditing runs first so the parameters built from the entity below carry the Id, tenant
        // and timestamps.
        FillAuditOnInsert(entity);
        var p = new DynamicParameters(entity);
        // This replaces the Status value taken from the entity, which Dapper would otherwise send
        // as the enum's integer. The member name is stored as text instead.
        p.Add("Status", entity.Status.ToString(), DbType.String);
        const string sql = """
            INSERT INTO kitchen_ticket_items
              (id, tenant_id, ticket_id, sale_item_id, product_id, product_name_snapshot, quantity, note, modifiers_text,
               status, prepared_at_utc, line_number, voided_quantity, void_reason, voided_at_utc, voided_by, seat_no,
               created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
            VALUES
              (@Id, @TenantId, @TicketId, @SaleItemId, @ProductId, @ProductNameSnapshot, @Quantity, @Note, @ModifiersText,
               @Status, @PreparedAtUtc, @LineNumber, @VoidedQuantity, @VoidReason, @VoidedAtUtc, @VoidedBy, @SeatNo,
               @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);
            """;
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, p, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // The payload is the whole entity as it stands after auditing.
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    public override async Task UpdateAsync(KitchenTicketItem entity, CancellationToken ct = default)
    {
        // Only UpdatedAtUtc is stamped here, and UpdatedBy is written as the caller left it.
        entity.UpdatedAtUtc = clock.UtcNow;
        var p = new DynamicParameters(entity);
        p.Add("Status", entity.Status.ToString(), DbType.String);
        // This replaces the entity's TenantId, so the WHERE clause matches only rows of the tenant
        // in the current context.
        p.Add("TenantId", Tenant.TenantId);
        // Columns set at insert, such as ticket_id, sale_item_id, product_id, modifiers_text,
        // seat_no and the created_* fields, are not rewritten. Unlike the reads, this filter does
        // not skip soft-deleted rows.
        const string sql = """
            UPDATE kitchen_ticket_items SET
              product_name_snapshot = @ProductNameSnapshot, quantity = @Quantity, note = @Note,
              status = @Status, prepared_at_utc = @PreparedAtUtc, line_number = @LineNumber,
              voided_quantity = @VoidedQuantity, void_reason = @VoidReason, voided_at_utc = @VoidedAtUtc, voided_by = @VoidedBy,
              updated_at_utc = @UpdatedAtUtc, updated_by = @UpdatedBy
            WHERE id = @Id AND tenant_id = @TenantId;
            """;
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, p, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// An existing Id or CreatedAtUtc is kept, TenantId always comes from the tenant context, and
    /// UpdatedAtUtc gets the current clock time.
    /// </summary>
    private void FillAuditOnInsert(KitchenTicketItem entity)
    {
        if (entity.Id == Guid.Empty) entity.Id = Guid.NewGuid();
        entity.TenantId = tenant.TenantId;
        var now = clock.UtcNow;
        if (entity.CreatedAtUtc == default) entity.CreatedAtUtc = now;
        entity.UpdatedAtUtc = now;
    }
}
