/*
 * Reads and writes payment method definitions through Dapper on the unit of work's connection and
 * transaction, limited to the context tenant, with soft-deleted rows excluded from reads. Inserts
 * and updates refresh audit fields, write the row, then enqueue the table name, id, operation and
 * a JSON snapshot in the outbox. It also counts live payments that reference a given method.
 */
using System;
using System.Collections.Generic;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Cash;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class PaymentMethodRepository : DapperRepositoryBase<PaymentMethodDef>, IPaymentMethodRepository
{
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;

    public PaymentMethodRepository(IUnitOfWork uow, Pellenex.Application.Abstractions.Persistence.IOutboxEnqueuer outbox,
        ITenantContext tenant, IClock clock) : base(uow, outbox, tenant)
    {
        _tenant = tenant;
        _clock = clock;
    }

    protected override string TableName => "payment_methods";

    /// <summary>
    /// Inactive methods are returned too, since only tenant and is_deleted are filtered; methods
    /// with equal sort_order are ordered by name.
    /// </summary>
    public override async Task<IReadOnlyList<PaymentMethodDef>> ListAsync(CancellationToken ct = default)
    {
        var rows = await Uow.Connection.QueryAsync<PaymentMethodDef>(new CommandDefinition(
            "SELECT * FROM payment_methods WHERE tenant_id = @TenantId AND is_deleted = false ORDER BY sort_order, name;",
            new { _tenant.TenantId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    public override async Task InsertAsync(PaymentMethodDef entity, CancellationToken ct = default)
    {
        // This runs first so the new Id, tenant and timestamps reach both the INSERT parameters
        // and the outbox payload.
        FillAuditOnInsert(entity);

        const string sql = """
            INSERT INTO payment_methods
              (id, tenant_id, name, code, sort_order, is_active, kind, operator_code,
               created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
            VALUES
              (@Id, @TenantId, @Name, @Code, @SortOrder, @IsActive, @Kind, @OperatorCode,
               @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);
            """;
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, entity, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    public override async Task UpdateAsync(PaymentMethodDef entity, CancellationToken ct = default)
    {
        entity.UpdatedAtUtc = _clock.UtcNow;
        // Overwriting TenantId with the context's value makes the WHERE filter match only rows of
        // the current tenant, and puts that tenant in the outbox snapshot.
        entity.TenantId = _tenant.TenantId;

        const string sql = """
            UPDATE payment_methods SET
              name = @Name, code = @Code, sort_order = @SortOrder, is_active = @IsActive,
              kind = @Kind, operator_code = @OperatorCode,
              updated_at_utc = @UpdatedAtUtc, updated_by = @UpdatedBy
            WHERE id = @Id AND tenant_id = @TenantId;
            """;
        // @TenantId binds to the current tenant, set on the entity above. created_at_utc,
        // created_by and is_deleted are never changed here.
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, entity, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The ::int cast turns PostgreSQL's bigint count into an int for
    /// ExecuteScalarAsync&lt;int&gt;. The result is 0 when no live payment of this tenant uses the
    /// method.
    /// </summary>
    public Task<int> CountPaymentsByMethodAsync(Guid methodId, CancellationToken ct = default)
        => Uow.Connection.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT count(*)::int FROM payments WHERE tenant_id = @TenantId AND payment_method_id = @MethodId AND is_deleted = false;",
            new { _tenant.TenantId, MethodId = methodId }, Uow.Transaction, cancellationToken: ct));

    private void FillAuditOnInsert(PaymentMethodDef entity)
    {
        // A caller-assigned Id and a non-default CreatedAtUtc are kept. TenantId and UpdatedAtUtc
        // are always set, from a single clock reading, so the creation and update times match on a
        // new row.
        if (entity.Id == Guid.Empty) entity.Id = Guid.NewGuid();
        entity.TenantId = _tenant.TenantId;
        var now = _clock.UtcNow;
        if (entity.CreatedAtUtc == default) entity.CreatedAtUtc = now;
        entity.UpdatedAtUtc = now;
    }
}
