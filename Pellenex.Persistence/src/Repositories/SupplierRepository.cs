/*
 * Persists suppliers with Dapper on the unit of work's connection and transaction, limited to the
 * current tenant, and enqueues an outbox record after each write. Full inserts and updates bind
 * the Supplier entity itself as the parameter object. UpdateProfileAsync changes only name, phone,
 * tax number and active flag, and it enqueues a partial payload. GetForUpdateAsync locks the row
 * so that an update later in the same transaction cannot interleave with another writer.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Dapper;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Parties;

namespace Pellenex.Persistence.Repositories;

internal sealed class SupplierRepository : DapperRepositoryBase<Supplier>, ISupplierRepository
{
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;

    public SupplierRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant)
    {
        _tenant = tenant;
        _clock = clock;
    }

    protected override string TableName => "suppliers";

    /// <summary>
    /// FOR UPDATE holds a row lock until the surrounding transaction ends. Soft-deleted or
    /// other-tenant suppliers yield null.
    /// </summary>
    public async Task<Supplier?> GetForUpdateAsync(Guid id, CancellationToken ct = default)
    {
        const string sql = "SELECT * FROM suppliers WHERE id=@Id AND tenant_id=@TenantId AND is_deleted=false FOR UPDATE";
        return await Uow.Connection.QuerySingleOrDefaultAsync<Supplier>(
            new CommandDefinition(sql, new { Id = id, _tenant.TenantId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Binds the entity directly after FillAuditOnInsert has set Id, TenantId and timestamps, so
    /// those values reach the INSERT and the outbox payload.
    /// </summary>
    public override async Task InsertAsync(Supplier entity, CancellationToken ct = default)
    {
        FillAuditOnInsert(entity);
        const string sql = """
            INSERT INTO suppliers
              (id, tenant_id, name, phone, tax_no, email, address, balance, currency, is_active,
               created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
            VALUES
              (@Id, @TenantId, @Name, @Phone, @TaxNo, @Email, @Address, @Balance, @Currency, @IsActive,
               @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);
            """;
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, entity, Uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Overwrites every listed column, including balance and currency, from the entity. UpdatedBy
    /// is taken as given and the created fields are untouched. The outbox record is enqueued even
    /// when no row matched.
    /// </summary>
    public override async Task UpdateAsync(Supplier entity, CancellationToken ct = default)
    {
        entity.UpdatedAtUtc = _clock.UtcNow;
        const string sql = """
            UPDATE suppliers SET
              name = @Name,
              phone = @Phone,
              tax_no = @TaxNo,
              email = @Email,
              address = @Address,
              balance = @Balance,
              currency = @Currency,
              is_active = @IsActive,
              updated_at_utc = @UpdatedAtUtc,
              updated_by = @UpdatedBy
            WHERE id = @Id AND tenant_id = @TenantId;
            """;
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, entity, Uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Updates only the profile columns, so email, address, balance, currency and updated_by keep
    /// their stored values. The outbox payload holds just these fields plus Id, not a full
    /// Supplier.
    /// </summary>
    public async Task UpdateProfileAsync(Guid id, string name, string? phone, string? taxNo,
        bool isActive, CancellationToken ct = default)
    {
        // One timestamp is reused so that the row and the outbox payload carry the same
        // UpdatedAtUtc.
        var updatedAtUtc = _clock.UtcNow;
        const string sql = """
            UPDATE suppliers SET
              name = @Name,
              phone = @Phone,
              tax_no = @TaxNo,
              is_active = @IsActive,
              updated_at_utc = @UpdatedAtUtc
            WHERE id = @Id AND tenant_id = @TenantId;
            """;
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql,
            new { Id = id, _tenant.TenantId, Name = name, Phone = phone, TaxNo = taxNo, IsActive = isActive, UpdatedAtUtc = updatedAtUtc },
            Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, id, "update",
            OutboxJson.Serialize(new { Id = id, Name = name, Phone = phone, TaxNo = taxNo, IsActive = isActive, UpdatedAtUtc = updatedAtUtc }), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Same rules as for customer payments without PaidAtUtc. A supplied Id and CreatedAtUtc are
    /// kept, the tenant is always taken from the context, and UpdatedAtUtc is always set to now.
    /// </summary>
    private void FillAuditOnInsert(Supplier entity)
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
