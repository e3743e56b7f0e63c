/*
 * Stores couriers for the current tenant with Dapper, running every command on the unit of work's
 * connection and transaction. Reads see only the tenant's non-deleted rows. Insert and update
 * stamp times from the injected clock, write the row, and then enqueue the same entity to the
 * outbox under the table name with an "insert" or "update" action. The outbox call is awaited only
 * after the SQL write returns, so a write that throws enqueues nothing.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Common;
using Pellenex.Domain.Sales;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>Couriers — the person delivering the order. Ordinary Dapper repository plus
/// <see cref="AnyActiveAsync"/>, which tells whether the tenant has at least one active courier.</summary>
internal sealed class CourierRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
    : DapperRepositoryBase<Courier>(uow, outbox, tenant), ICourierRepository
{
    /// <summary>
    /// Insert and update take their timestamps from this clock; the SQL itself never calls a
    /// database time function.
    /// </summary>
    private readonly IClock _clock = clock;

    /// <summary>
    /// Also used as the outbox key for both inserts and updates.
    /// </summary>
    protected override string TableName => "couriers";

    /// <summary>
    /// Sorting on lower(name) makes the order case-insensitive, so "anna" and "Anna" sit together;
    /// created_at_utc then puts the older of equal names first.
    /// </summary>
    public override async Task<IReadOnlyList<Courier>> ListAsync(CancellationToken ct = default)
        => (await Uow.Connection.QueryAsync<Courier>(new CommandDefinition(
            "SELECT * FROM couriers WHERE tenant_id = @TenantId AND is_deleted = false ORDER BY lower(name), created_at_utc;",
            new { Tenant.TenantId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false)).AsList();

    /// <summary>
    /// EXISTS gives one boolean and can stop at the first match; it is false when the tenant has no
    /// couriers or when every courier is inactive or deleted.
    /// </summary>
    public async Task<bool> AnyActiveAsync(CancellationToken ct = default)
        => await Uow.Connection.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS(SELECT 1 FROM couriers WHERE tenant_id = @TenantId AND is_active = true AND is_deleted = false);",
            new { Tenant.TenantId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

    public override async Task InsertAsync(Courier entity, CancellationToken ct = default)
    {
        // A caller-supplied id is kept; a new one is generated only when it is empty.
        if (entity.Id == Guid.Empty) entity.Id = Guid.NewGuid();
        // Whatever tenant the caller set is replaced by the current context's tenant.
        entity.TenantId = Tenant.TenantId;
        var now = _clock.UtcNow;
        // A preset creation time is kept, while UpdatedAtUtc always becomes now, so a fresh
        // courier has equal creation and update times.
        if (entity.CreatedAtUtc == default) entity.CreatedAtUtc = now;
        entity.UpdatedAtUtc = now;
        await Uow.Connection.ExecuteAsync(new CommandDefinition("""
            INSERT INTO couriers
              (id, tenant_id, name, phone, is_active, note,
               created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
            VALUES
              (@Id, @TenantId, @Name, @Phone, @IsActive, @Note,
               @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);
            """, entity, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // The serialized payload includes the generated id and the stamped times.
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    public override async Task UpdateAsync(Courier entity, CancellationToken ct = default)
    {
        entity.UpdatedAtUtc = _clock.UtcNow;
        // The SET list leaves tenant, creation fields and is_deleted unchanged.
        await Uow.Connection.ExecuteAsync(new CommandDefinition("""
            UPDATE couriers SET
              name = @Name, phone = @Phone, is_active = @IsActive, note = @Note,
              updated_at_utc = @UpdatedAtUtc, updated_by = @UpdatedBy
            WHERE id = @Id AND tenant_id = @TenantId;
            """, entity, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }
}
