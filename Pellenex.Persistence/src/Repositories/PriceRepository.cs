/*
 * Stores and reads product prices per price list with Dapper, with each query scoped to the
 * context tenant and to rows that are not soft-deleted. A price is active at an instant when
 * valid_from_utc is at or before it and valid_to_utc is null or after it. This is checked either
 * for one product at a caller-given time or for a whole list at the clock's current time. Inserts
 * and updates run on the unit of work's connection and transaction, then enqueue an outbox message
 * with the serialized entity.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>Repository için fiyat satırı — tarih-aralıklı aktif fiyat sorgularıyla.</summary>
internal sealed class PriceRepository : DapperRepositoryBase<Price>, IPriceRepository
{
    /// <summary>
    /// Gives every statement its TenantId from the context rather than from caller input.
    /// </summary>
    private readonly ITenantContext _tenant;
    /// <summary>
    /// Supplies the audit stamps, the default ValidFromUtc and the cutoff time for list queries.
    /// </summary>
    private readonly IClock _clock;

    public PriceRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant)
    {
        _tenant = tenant;
        _clock = clock;
    }

    protected override string TableName => "prices";

    public async Task<Price?> GetActiveAsync(Guid productId, Guid priceListId, DateTime atUtc,
        CancellationToken ct = default)
    {
        // Verilen tarihteki TEK aktif fiyat. Aynı anda birden fazla aktif tarih-aralığı
        // satırı olmasın diye en güncel valid_from_utc alınır (deterministik).
        const string sql = """
            SELECT * FROM prices
            WHERE product_id = @ProductId
              AND price_list_id = @PriceListId
              AND tenant_id = @TenantId
              AND valid_from_utc <= @AtUtc
              AND (valid_to_utc IS NULL OR valid_to_utc > @AtUtc)
              AND is_deleted = false
            ORDER BY valid_from_utc DESC
            LIMIT 1;
            """;
        // LIMIT 1 lets at most one row reach Dapper, so overlapping active rows do not make
        // QuerySingleOrDefault throw. Example: open-ended rows starting on day 1 and day 10,
        // queried on day 15, both match, and the DESC order picks the day 10 row.
        return await Uow.Connection.QuerySingleOrDefaultAsync<Price>(
            new CommandDefinition(sql, new { ProductId = productId, PriceListId = priceListId, AtUtc = atUtc, _tenant.TenantId }, transaction: Uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<PriceListPrice>> ListActiveByPriceListAsync(
        Guid priceListId, CancellationToken ct = default)
    {
        // Verilen fiyat listesinde "şimdi" geçerli fiyatlar + ürün adı; tenant + soft-delete + tarih filtresiyle.
        const string sql = """
            SELECT pr.product_id AS ProductId, p.name AS ProductName, pr.amount AS Amount
            FROM prices pr
            LEFT JOIN products p ON p.id = pr.product_id AND p.tenant_id = @TenantId
            WHERE pr.price_list_id = @PriceListId
              AND pr.tenant_id = @TenantId
              AND pr.valid_from_utc <= @NowUtc
              AND (pr.valid_to_utc IS NULL OR pr.valid_to_utc > @NowUtc)
              AND pr.is_deleted = false
            ORDER BY p.name, pr.product_id;
            """;
        // Overlapping active rows are not collapsed here, so a product can appear more than once.
        // The LEFT JOIN keeps prices whose product has no row for this tenant, with ProductName
        // left null.
        IEnumerable<PriceListPrice> rows = await Uow.Connection.QueryAsync<PriceListPrice>(
            new CommandDefinition(sql, new { PriceListId = priceListId, _tenant.TenantId, NowUtc = _clock.UtcNow },
                transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    public async Task SoftDeleteByPriceListAsync(Guid priceListId, CancellationToken ct = default)
    {
        // updated_at_utc = NOW() AT TIME ZONE 'UTC' — tarih sütunları timestamp without time zone.
        const string sql = """
            UPDATE prices SET is_deleted = true, updated_at_utc = NOW() AT TIME ZONE 'UTC'
            WHERE price_list_id = @PriceListId AND tenant_id = @TenantId AND is_deleted = false;
            """;
        // Already-deleted rows are skipped, so their updated_at_utc stays as it was; no outbox
        // entry is enqueued here.
        await Uow.Connection.ExecuteAsync(
            new CommandDefinition(sql, new { PriceListId = priceListId, _tenant.TenantId }, transaction: Uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);
    }

    public override async Task InsertAsync(Price entity, CancellationToken ct = default)
    {
        // Must run before the INSERT, which binds the Id and TenantId that this call sets.
        FillAuditOnInsert(entity);
        const string sql = """
            INSERT INTO prices
              (id, tenant_id, product_id, price_list_id, amount, currency, valid_from_utc, valid_to_utc,
               created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
            VALUES
              (@Id, @TenantId, @ProductId, @PriceListId, @Amount, @Currency, @ValidFromUtc, @ValidToUtc,
               @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);
            """;
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, entity, transaction: Uow.Transaction,
            cancellationToken: ct)).ConfigureAwait(false);
        // Runs after ExecuteAsync, so a failed insert throws before any message is queued.
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    public override async Task UpdateAsync(Price entity, CancellationToken ct = default)
    {
        entity.UpdatedAtUtc = _clock.UtcNow;
        const string sql = """
            UPDATE prices SET
              product_id = @ProductId,
              price_list_id = @PriceListId,
              amount = @Amount,
              currency = @Currency,
              valid_from_utc = @ValidFromUtc,
              valid_to_utc = @ValidToUtc,
              updated_at_utc = @UpdatedAtUtc,
              updated_by = @UpdatedBy
            WHERE id = @Id AND tenant_id = @CurrentTenantId;
            """;
        // CurrentTenantId is added separately from the entity's own TenantId, so the WHERE clause
        // uses the context tenant; tenant_id is not in SET, and the created fields stay as stored.
        var parameters = new DynamicParameters(entity);
        parameters.Add("CurrentTenantId", _tenant.TenantId);
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, parameters, transaction: Uow.Transaction,
            cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    private void FillAuditOnInsert(Price entity)
    {
        if (entity.Id == Guid.Empty) entity.Id = Guid.NewGuid();
        // A caller-set Id is kept, but TenantId is always overwritten from the context.
        entity.TenantId = _tenant.TenantId;
        DateTime now = _clock.UtcNow;
        if (entity.CreatedAtUtc == default) entity.CreatedAtUtc = now;
        // An unset ValidFromUtc makes the price active from the moment of insertion.
        if (entity.ValidFromUtc == default) entity.ValidFromUtc = now;
        entity.UpdatedAtUtc = now;
    }
}
