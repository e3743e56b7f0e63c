/*
 * Stores customers in the customers table through Dapper, scoping queries to the tenant from
 * ITenantContext and running on the unit of work's connection and transaction. Writes stamp times
 * from IClock, run the SQL, then enqueue an outbox record with the table, row id and operation.
 * Reads skip soft-deleted rows, except the lookup that reports which ids are deleted.
 */
using System.Data.Common;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Parties;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class CustomerRepository : DapperRepositoryBase<Customer>, ICustomerRepository
{
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;

    public CustomerRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant)
    {
        _tenant = tenant;
        _clock = clock;
    }

    protected override string TableName => "customers";

    /// <summary>
    /// FOR UPDATE holds the row lock only while the transaction in Uow.Transaction is open, so call
    /// this inside the unit of work that saves the change. A missing, deleted or other-tenant row
    /// gives null.
    /// </summary>
    public async Task<Customer?> GetForUpdateAsync(Guid id, CancellationToken ct = default)
    {
        const string sql = "SELECT * FROM customers WHERE id=@Id AND tenant_id=@TenantId AND is_deleted=false FOR UPDATE";
        return await Uow.Connection.QuerySingleOrDefaultAsync<Customer>(
            new CommandDefinition(sql, new { Id = id, _tenant.TenantId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<Guid>> ListDeletedIdsAsync(IReadOnlyCollection<Guid> ids, CancellationToken ct = default)
    {
        // An empty input returns at once with no query. Otherwise the result holds only the given
        // ids whose rows in this tenant are soft-deleted; active or absent ids are left out.
        if (ids.Count == 0) return Array.Empty<Guid>();
        const string sql = "SELECT id FROM customers WHERE tenant_id=@TenantId AND is_deleted=true AND id = ANY(@Ids)";
        var rows = await Uow.Connection.QueryAsync<Guid>(
            new CommandDefinition(sql, new { _tenant.TenantId, Ids = ids.ToArray() }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    /// <summary>
    /// LIMIT 1 keeps QuerySingleOrDefaultAsync from throwing when several active customers share a
    /// phone. With no ORDER BY, which one comes back is not fixed.
    /// </summary>
    public Task<Customer?> GetByPhoneAsync(string phone, CancellationToken ct = default) =>
        Uow.Connection.QuerySingleOrDefaultAsync<Customer>(
            new CommandDefinition(
                "SELECT * FROM customers WHERE phone = @Phone AND tenant_id = @TenantId AND is_deleted = false LIMIT 1;",
                new { Phone = phone, _tenant.TenantId }, Uow.Transaction, cancellationToken: ct));

    public override async Task InsertAsync(Customer entity, CancellationToken ct = default)
    {
        // Runs before the SQL so the Id, context TenantId and timestamps are bound and also
        // carried in the outbox payload.
        FillAuditOnInsert(entity);
        const string sql = """
INSERT INTO customers
  (id, tenant_id, name, phone, tax_no, email, address, balance, credit_limit, currency, is_active,
   price_list_id, external_code, on_account_allowed,
   created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
VALUES
  (@Id, @TenantId, @Name, @Phone, @TaxNo, @Email, @Address, @Balance, @CreditLimit, @Currency, @IsActive,
   @PriceListId, @ExternalCode, @OnAccountAllowed,
   @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);
""";
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, entity, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // If the insert throws, this step is never reached, so no outbox record is written.
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    public override async Task UpdateAsync(Customer entity, CancellationToken ct = default)
    {
        entity.UpdatedAtUtc = _clock.UtcNow;
        const string sql = """
UPDATE customers SET
  name = @Name,
  phone = @Phone,
  tax_no = @TaxNo,
  email = @Email,
  address = @Address,
  balance = @Balance,
  credit_limit = @CreditLimit,
  currency = @Currency,
  is_active = @IsActive,
  price_list_id = @PriceListId,
  external_code = @ExternalCode,
  on_account_allowed = @OnAccountAllowed,
  erased_at_utc = COALESCE(erased_at_utc, @ErasedAtUtc),
  updated_at_utc = @UpdatedAtUtc,
  updated_by = @UpdatedBy
WHERE id = @Id AND tenant_id = @CtxTenantId;
""";
        var parameters = new DynamicParameters(entity);
        // The entity's own TenantId is already bound under that name, so the context tenant goes
        // in under a separate name and alone decides the WHERE match. tenant_id and the created
        // columns are not in the SET list.
        parameters.Add("CtxTenantId", _tenant.TenantId);
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, parameters, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    public async Task UpdateProfileAsync(Guid id, string name, string phone, decimal creditLimit, CancellationToken ct = default)
    {
        // One clock reading goes into both the row and the outbox payload. That payload holds only
        // the changed fields plus Id, not a whole customer.
        var updatedAtUtc = _clock.UtcNow;
        const string sql = """
UPDATE customers SET
  name = @Name,
  phone = @Phone,
  credit_limit = @CreditLimit,
  updated_at_utc = @UpdatedAtUtc
WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false;
""";
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql,
            new { Id = id, Name = name, Phone = phone, CreditLimit = creditLimit, UpdatedAtUtc = updatedAtUtc, _tenant.TenantId },
            Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, id, "update",
            OutboxJson.Serialize(new { Id = id, Name = name, Phone = phone, CreditLimit = creditLimit, UpdatedAtUtc = updatedAtUtc }), ct).ConfigureAwait(false);
    }

    private void FillAuditOnInsert(Customer entity)
    {
        // A caller-supplied Id and CreatedAtUtc are kept, while TenantId is always overwritten
        // from context. UpdatedAtUtc is always set, so a new row gets equal created and updated
        // times.
        if (entity.Id == Guid.Empty) entity.Id = Guid.NewGuid();
        entity.TenantId = _tenant.TenantId;
        var now = _clock.UtcNow;
        if (entity.CreatedAtUtc == default) entity.CreatedAtUtc = now;
        entity.UpdatedAtUtc = now;
    }
}
