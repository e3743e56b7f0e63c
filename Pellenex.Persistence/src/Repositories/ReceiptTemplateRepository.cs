/*
 * Reads and writes receipt template rows in a PostgreSQL table through Dapper, using the unit of
 * work's connection and transaction. Every query is limited to the current tenant from the tenant
 * context. Inserts and updates first stamp audit fields from the injected clock, then write the
 * row, then enqueue an outbox record with the serialized entity. Template types are stored as
 * their enum names.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Printing;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class ReceiptTemplateRepository
    : DapperRepositoryBase<ReceiptTemplateDefinition>, IReceiptTemplateRepository
{
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;

    public ReceiptTemplateRepository(
        IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant)
    {
        _tenant = tenant;
        _clock = clock;
    }

    protected override string TableName => "receipt_templates";

    public async Task<ReceiptTemplateDefinition?> FindDefaultAsync(
        Guid branchId, ReceiptTemplateType type, CancellationToken ct = default)
    {
        var p = new DynamicParameters();
        p.Add("BranchId", branchId);
        p.Add("TenantId", _tenant.TenantId);
        // Bound as the enum's name so that it matches the strings written by InsertAsync and
        // UpdateAsync.
        p.Add("Type", type.ToString(), DbType.String);

        // Both branch-specific and tenant-wide rows (branch_id NULL) can match. Sorting on
        // (branch_id IS NULL) puts false before true, so the branch row wins. For example, if
        // branch B and the tenant both have a default Sale template, B's row is returned. With
        // neither present, the result is null.
        const string sql = """
            SELECT * FROM receipt_templates
            WHERE type = @Type AND is_default = true AND is_deleted = false
              AND tenant_id = @TenantId
              AND (branch_id = @BranchId OR branch_id IS NULL)
            ORDER BY (branch_id IS NULL)
            LIMIT 1;
            """;

        return await Uow.Connection.QuerySingleOrDefaultAsync<ReceiptTemplateDefinition>(
            new CommandDefinition(sql, p, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    public override async Task InsertAsync(ReceiptTemplateDefinition entity, CancellationToken ct = default)
    {
        // This must run before the parameters are built, so the generated Id, tenant and
        // timestamps are what get inserted and serialized.
        FillAuditOnInsert(entity);

        var p = new DynamicParameters(entity);
        // This overrides the enum-typed Type value that DynamicParameters(entity) picks up.
        p.Add("Type", entity.Type.ToString(), DbType.String);   // enum → string sütunu

        const string sql = """
            INSERT INTO receipt_templates
              (id, tenant_id, branch_id, name, type, width_chars, blocks_json, is_default,
               created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
            VALUES
              (@Id, @TenantId, @BranchId, @Name, @Type, @WidthChars, @BlocksJson::jsonb, @IsDefault,
               @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);
            """;
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, p, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // The outbox call runs only after ExecuteAsync returns, and it sends the entity with its
        // audit fields already filled.
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    public override async Task UpdateAsync(ReceiptTemplateDefinition entity, CancellationToken ct = default)
    {
        entity.UpdatedAtUtc = _clock.UtcNow;

        var p = new DynamicParameters(entity);
        p.Add("Type", entity.Type.ToString(), DbType.String);
        // The context tenant overrides the entity's own TenantId, so the WHERE clause never
        // matches another tenant's row.
        p.Add("TenantId", _tenant.TenantId);

        // The created fields, tenant_id and is_deleted are not in the SET list, so updates leave
        // them unchanged.
        const string sql = """
            UPDATE receipt_templates SET
              name = @Name,
              type = @Type,
              width_chars = @WidthChars,
              blocks_json = @BlocksJson::jsonb,
              is_default = @IsDefault,
              branch_id = @BranchId,
              updated_at_utc = @UpdatedAtUtc,
              updated_by = @UpdatedBy
            WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false;
            """;
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, p, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    private void FillAuditOnInsert(ReceiptTemplateDefinition entity)
    {
        // A caller-supplied Id is kept. A new one is generated only when Id is empty.
        if (entity.Id == Guid.Empty) entity.Id = Guid.NewGuid();
        entity.TenantId = _tenant.TenantId;
        var now = _clock.UtcNow;
        // An existing creation time is preserved, while UpdatedAtUtc is always reset to the same
        // now value.
        if (entity.CreatedAtUtc == default) entity.CreatedAtUtc = now;
        entity.UpdatedAtUtc = now;
    }
}
