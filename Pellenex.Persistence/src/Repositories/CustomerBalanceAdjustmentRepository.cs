/*
 * Writes and reads customer balance adjustments for the current tenant, using the constructor
 * parameters directly rather than a shared base class. An insert forces the tenant, stamps both
 * times from the clock, writes the row and then enqueues it to the outbox.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Common;
using Pellenex.Domain.Parties;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>Append-only log of manual customer-balance corrections (<c>customer_balance_adjustments</c>): rows are only inserted
/// and read back by id. Each insert is also queued to the outbox for replication.</summary>
internal sealed class CustomerBalanceAdjustmentRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
    : ICustomerBalanceAdjustmentRepository
{
    /// <summary>
    /// Returns null when no row matches, including when the id belongs to another tenant or the row
    /// is deleted.
    /// </summary>
    public async Task<CustomerBalanceAdjustment?> GetByIdAsync(Guid id, CancellationToken ct = default) =>
        await uow.Connection.QuerySingleOrDefaultAsync<CustomerBalanceAdjustment>(new CommandDefinition(
            "SELECT * FROM customer_balance_adjustments WHERE id=@Id AND tenant_id=@TenantId AND is_deleted=false",
            new { Id = id, TenantId = tenant.TenantId }, uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

    public async Task InsertAsync(CustomerBalanceAdjustment entity, CancellationToken ct = default)
    {
        entity.TenantId = tenant.TenantId;
        // Unlike an insert that keeps a preset creation time, this always overwrites it, and the
        // update time is copied from it so both are equal.
        entity.CreatedAtUtc = clock.UtcNow;
        entity.UpdatedAtUtc = entity.CreatedAtUtc;
        // The Id is written exactly as supplied; none is generated here.
        await uow.Connection.ExecuteAsync(new CommandDefinition("""
            INSERT INTO customer_balance_adjustments
            (id, tenant_id, customer_id, previous_balance, new_balance, amount, reason,
             created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
            VALUES (@Id, @TenantId, @CustomerId, @PreviousBalance, @NewBalance, @Amount, @Reason,
             @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);
            """, entity, uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // The table name is written out literally because this class has no TableName property.
        await outbox.EnqueueAsync("customer_balance_adjustments", entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }
}
