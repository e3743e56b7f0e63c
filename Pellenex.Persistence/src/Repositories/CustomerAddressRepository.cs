/*
 * Keeps a customer's delivery addresses, scoped to the current tenant, on the unit of work's
 * connection and transaction. Every write is followed by an outbox entry for each changed row.
 * That includes the bulk default-clearing, which reads the changed rows back so it can enqueue
 * them one by one. Setting IsDefault on insert or update does not by itself touch the customer's
 * other addresses; only ClearDefaultAsync does that.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Common;
using Pellenex.Domain.Sales;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>Delivery-address book for a Customer (<c>customer_addresses</c>). Ordinary Dapper repository; the "one
/// default" rule is supported by the <see cref="ClearDefaultAsync"/> helper, which clears the default flag on the
/// customer's other addresses.</summary>
internal sealed class CustomerAddressRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
    : DapperRepositoryBase<CustomerAddress>(uow, outbox, tenant), ICustomerAddressRepository
{
    private readonly IClock _clock = clock;

    protected override string TableName => "customer_addresses";

    /// <summary>
    /// DESC on the boolean puts the default address first, the rest follow oldest first, and id
    /// breaks ties so the order stays stable.
    /// </summary>
    public async Task<IReadOnlyList<CustomerAddress>> ListByCustomerAsync(Guid customerId, CancellationToken ct = default)
        => (await Uow.Connection.QueryAsync<CustomerAddress>(new CommandDefinition("""
            SELECT * FROM customer_addresses
            WHERE tenant_id = @TenantId AND customer_id = @CustomerId AND is_deleted = false
            ORDER BY is_default DESC, created_at_utc, id;
            """, new { Tenant.TenantId, CustomerId = customerId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false)).AsList();

    public async Task ClearDefaultAsync(Guid customerId, Guid? exceptId, CancellationToken ct = default)
    {
        // Only rows that are still default are touched, so addresses that are already non-default
        // are not re-stamped or re-enqueued. The ::uuid casts give a null ExceptId a type
        // PostgreSQL can compare. A null exceptId clears every default. For example, with A and B
        // default and C not, passing B clears only A and returns that one row.
        var cleared = await Uow.Connection.QueryAsync<CustomerAddress>(new CommandDefinition("""
            UPDATE customer_addresses SET is_default = false, updated_at_utc = @Now
            WHERE tenant_id = @TenantId AND customer_id = @CustomerId AND is_default = true AND is_deleted = false
              AND (@ExceptId::uuid IS NULL OR id <> @ExceptId::uuid)
            RETURNING *;
            """, new { Now = _clock.UtcNow, Tenant.TenantId, CustomerId = customerId, ExceptId = exceptId },
            Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // RETURNING * hands back each row as it is after the change, so each outbox entry carries
        // is_default = false and the new updated_at_utc.
        foreach (var row in cleared)
            await Outbox.EnqueueAsync(TableName, row.Id, "update", OutboxJson.Serialize(row), ct).ConfigureAwait(false);
    }

    public override async Task InsertAsync(CustomerAddress entity, CancellationToken ct = default)
    {
        // Same stamping as other inserts: the id is generated only if empty, the tenant is forced
        // from the context, a preset creation time is kept, and the update time is set to now.
        if (entity.Id == Guid.Empty) entity.Id = Guid.NewGuid();
        entity.TenantId = Tenant.TenantId;
        var now = _clock.UtcNow;
        if (entity.CreatedAtUtc == default) entity.CreatedAtUtc = now;
        entity.UpdatedAtUtc = now;
        await Uow.Connection.ExecuteAsync(new CommandDefinition("""
            INSERT INTO customer_addresses
              (id, tenant_id, customer_id, label, address, note, is_default,
               created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
            VALUES
              (@Id, @TenantId, @CustomerId, @Label, @Address, @Note, @IsDefault,
               @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);
            """, entity, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // Queued only after the insert succeeds.
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    public override async Task UpdateAsync(CustomerAddress entity, CancellationToken ct = default)
    {
        entity.UpdatedAtUtc = _clock.UtcNow;
        // customer_id is not in the SET list, so an update cannot move an address to another
        // customer.
        await Uow.Connection.ExecuteAsync(new CommandDefinition("""
            UPDATE customer_addresses SET
              label = @Label, address = @Address, note = @Note, is_default = @IsDefault,
              updated_at_utc = @UpdatedAtUtc, updated_by = @UpdatedBy
            WHERE id = @Id AND tenant_id = @TenantId;
            """, entity, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }
}
