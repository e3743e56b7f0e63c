/*
 * Moves a sale line, or a kitchen ticket item, onto another sale or ticket. It can also split part
 * of a kitchen item's quantity onto a new line. Every statement runs on the caller's unit-of-work
 * connection and transaction and is scoped to the current tenant. After each row write, the row
 * returned by the database is serialized into the outbox. Committing or rolling back is left to
 * the caller, which keeps the data change and its outbox entry together.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Kitchen;
using Pellenex.Domain.Sales;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>
/// Moves a sale line (and its kitchen ticket item) between open sales.
/// Each side is persisted + outbox-enqueued inside the caller's unit of work.
/// </summary>
internal sealed class SaleItemTransferRepository(
    IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock) : ISaleItemTransferRepository
{
    /// <summary>
    /// Reassigns the sale line to the target sale with the given line number and stamps the actor
    /// and clock time. Line numbers are taken as given, with no renumbering of the lines that
    /// remain on the source sale.
    /// </summary>
    public async Task MoveSaleItemAsync(Guid saleItemId, Guid targetSaleId, int lineNumber,
        Guid? actorUserId, CancellationToken ct = default)
    {
        const string Sql = """
UPDATE sale_items SET
  sale_id = @TargetSaleId, line_number = @LineNumber, updated_at_utc = @Now, updated_by = @Actor
WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false
RETURNING *;
""";
        // QuerySingleAsync expects exactly one row back, so a missing, soft-deleted or
        // other-tenant item throws here, and no outbox entry is written for it.
        var item = await uow.Connection.QuerySingleAsync<SaleItem>(new CommandDefinition(Sql,
            new { Id = saleItemId, TargetSaleId = targetSaleId, LineNumber = lineNumber,
                  Now = clock.UtcNow, Actor = actorUserId, tenant.TenantId },
            uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

        // The payload is the row as returned by RETURNING, so it reflects the database state after
        // the update.
        await outbox.EnqueueAsync("sale_items", item.Id, "update",
            OutboxJson.Serialize(item), ct).ConfigureAwait(false);
    }

    public async Task MoveKitchenItemAsync(Guid kitchenItemId, Guid targetTicketId, int lineNumber,
        Guid? actorUserId, Guid? newSaleItemId = null, CancellationToken ct = default)
    {
        // COALESCE keeps the current sale_item_id when newSaleItemId is null, so a plain ticket
        // move leaves the sale link unchanged.
        const string Sql = """
UPDATE kitchen_ticket_items SET
  ticket_id = @TicketId, line_number = @LineNumber,
  sale_item_id = COALESCE(@SaleItemId, sale_item_id),
  updated_at_utc = @Now, updated_by = @Actor
WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false
RETURNING *;
""";
        var item = await uow.Connection.QuerySingleAsync<KitchenTicketItem>(new CommandDefinition(Sql,
            new { Id = kitchenItemId, TicketId = targetTicketId, LineNumber = lineNumber,
                  Now = clock.UtcNow, Actor = actorUserId, SaleItemId = newSaleItemId, tenant.TenantId },
            uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

        await outbox.EnqueueAsync("kitchen_ticket_items", item.Id, "update",
            OutboxJson.Serialize(item), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Splits a kitchen item in two steps. First it inserts a copy carrying the moved quantity on
    /// the target ticket and sale item, then it reduces the source by the same amount. For example,
    /// a source of 3 with quantity 1 ends as a new line of 1 and a source of 2.
    /// </summary>
    public async Task<Guid> SplitKitchenItemAsync(Guid kitchenItemId, decimal quantity,
        Guid targetTicketId, Guid targetSaleItemId, int lineNumber, Guid? actorUserId,
        CancellationToken ct = default)
    {
        var now = clock.UtcNow;
        // The id is generated here so the same value goes into the INSERT and back to the caller.
        var newId = Guid.NewGuid();

        // New line: a copy carrying the moved quantity, pointed at the target ticket/sale item.
        const string Insert = """
INSERT INTO kitchen_ticket_items
  (id, tenant_id, ticket_id, sale_item_id, product_id, product_name_snapshot, quantity, note, modifiers_text,
   status, prepared_at_utc, line_number, voided_quantity, void_reason, voided_at_utc, voided_by, seat_no,
   started_at_utc, ready_at_utc, picked_up_at_utc, picked_up_by, delivered_at_utc, delivered_by,
   created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
SELECT @NewId, tenant_id, @TicketId, @SaleItemId, product_id, product_name_snapshot, @Quantity, note, modifiers_text,
       status, prepared_at_utc, @LineNumber, 0, NULL, NULL, NULL, seat_no,
       started_at_utc, ready_at_utc, picked_up_at_utc, picked_up_by, delivered_at_utc, delivered_by,
       @Now, @Actor, @Now, @Actor, false
FROM kitchen_ticket_items
WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false
RETURNING *;
""";
        // The copy keeps the source's status, prep timestamps and seat, but resets its void fields
        // to 0 or null. The INSERT reads the source before the shrink runs.
        var created = await uow.Connection.QuerySingleAsync<KitchenTicketItem>(new CommandDefinition(Insert,
            new { NewId = newId, Id = kitchenItemId, TicketId = targetTicketId, SaleItemId = targetSaleItemId,
                  Quantity = quantity, LineNumber = lineNumber, Now = now, Actor = actorUserId, tenant.TenantId },
            uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await outbox.EnqueueAsync("kitchen_ticket_items", created.Id, "insert",
            OutboxJson.Serialize(created), ct).ConfigureAwait(false);

        // Source shrinks by the moved quantity (it keeps its line number on the source ticket).
        const string Shrink = """
UPDATE kitchen_ticket_items SET
  quantity = quantity - @Quantity, updated_at_utc = @Now, updated_by = @Actor
WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false
RETURNING *;
""";
        // Shares the same `now` as the insert, so both rows carry identical update times.
        var shrunk = await uow.Connection.QuerySingleAsync<KitchenTicketItem>(new CommandDefinition(Shrink,
            new { Id = kitchenItemId, Quantity = quantity, Now = now, Actor = actorUserId, tenant.TenantId },
            uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await outbox.EnqueueAsync("kitchen_ticket_items", shrunk.Id, "update",
            OutboxJson.Serialize(shrunk), ct).ConfigureAwait(false);

        return newId;
    }
}
