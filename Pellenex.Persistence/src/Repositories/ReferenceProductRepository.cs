using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>
/// Reference-barcode catalog with BARCODE-PRIMARY UPSERT: writes are idempotent on the barcode
/// (last-write-wins) so repeated observations of the same code merge instead of duplicating.
/// The generic Insert/Update remain for contract conformance but the supported write path is
/// <see cref="UpsertByBarcodeAsync"/>.
/// <para>BOOTSTRAP META is the single designated <c>id = 1</c> reference_catalog_meta row.</para>
/// </summary>
internal sealed class ReferenceProductRepository : DapperRepositoryBase<ReferenceProduct>, IReferenceProductRepository
{
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;

    public ReferenceProductRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant)
    {
        _tenant = tenant;
        _clock = clock;
    }

    /// <summary>
    /// Also used as the entity name on outbox ops, so renaming it changes what the queued ops refer
    /// to.
    /// </summary>
    protected override string TableName => "reference_products";

    /// <summary>Live lookup by barcode (used by the upsert).</summary>
    public async Task<ReferenceProduct?> GetByBarcodeAsync(string barcode, CancellationToken ct = default)
        => await Uow.Connection.QuerySingleOrDefaultAsync<ReferenceProduct>(
            new CommandDefinition(
                "SELECT * FROM reference_products WHERE barcode = @Barcode AND tenant_id = @TenantId AND is_deleted = false LIMIT 1;",
                new { Barcode = barcode, TenantId = _tenant.TenantId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

    // Generic insert/update remain for IRepository<ReferenceProduct> contract conformance, but the
    // supported write path is UpsertByBarcodeAsync (idempotent).
    public override async Task InsertAsync(ReferenceProduct entity, CancellationToken ct = default)
    {
        // Ensures a non-empty id before it is written and used as the outbox key.
        if (entity.Id == Guid.Empty) entity.Id = Guid.NewGuid();
        // Tenant always comes from the context, overwriting any value the caller set.
        entity.TenantId = _tenant.TenantId;
        var now = _clock.UtcNow;
        // A caller-supplied creation time is kept. Only the default value is replaced with the
        // clock time.
        if (entity.CreatedAtUtc == default) entity.CreatedAtUtc = now;
        entity.UpdatedAtUtc = now;

        const string sql = """
            INSERT INTO reference_products
              (id, tenant_id, barcode, name, brand, category_hint, quantity, has_image, source, popularity,
               created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
            VALUES
              (@Id, @TenantId, @Barcode, @Name, @Brand, @CategoryHint, @Quantity, @HasImage, @Source, @Popularity,
               @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);
            """;
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, entity, Uow.Transaction, cancellationToken: ct))
                 .ConfigureAwait(false);

        // Enqueued only after the INSERT returns, so a failed statement queues nothing. The
        // payload carries the id and timestamps stamped above.
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct)
                    .ConfigureAwait(false);
    }

    public override async Task UpdateAsync(ReferenceProduct entity, CancellationToken ct = default)
    {
        // Only UpdatedAtUtc is stamped here. The SQL leaves tenant_id, barcode, created_* and
        // is_deleted as stored, so an upsert never rewrites them.
        entity.UpdatedAtUtc = _clock.UtcNow;

        const string sql = """
            UPDATE reference_products SET
              name = @Name,
              brand = @Brand,
              category_hint = @CategoryHint,
              quantity = @Quantity,
              has_image = @HasImage,
              source = @Source,
              popularity = @Popularity,
              updated_at_utc = @UpdatedAtUtc,
              updated_by = @UpdatedBy
            WHERE id = @Id;
            """;
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, entity, Uow.Transaction, cancellationToken: ct))
                 .ConfigureAwait(false);

        // The payload is the full incoming entity, including fields the UPDATE did not write.
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct)
                    .ConfigureAwait(false);
    }

    /// <summary>
    /// BARCODE-PRIMARY UPSERT. If a live row with this barcode already exists, re-stamp it in place
    /// (the existing id is preserved; scalar fields are overwritten with the incoming values, which is
    /// the last-write-wins semantic). Otherwise INSERT with the incoming id. Always enqueues exactly one
    /// outbox op (insert for a fresh row, update for a re-stamp).
    /// </summary>
    public async Task UpsertByBarcodeAsync(ReferenceProduct entity, CancellationToken ct = default)
    {
        // Only non-deleted rows are considered, so a barcode whose row is soft-deleted takes the
        // insert path.
        var existing = await GetByBarcodeAsync(entity.Barcode, ct).ConfigureAwait(false);
        if (existing is null)
        {
            // The insert keeps the incoming id, or generates one if it is Guid.Empty.
            await InsertAsync(entity, ct).ConfigureAwait(false);
            return;
        }

        // Adopt the live row's id so the UPDATE's WHERE id matches it and the outbox op refers to
        // that row rather than the incoming id. This mutates the caller's entity.
        entity.Id = existing.Id;
        await UpdateAsync(entity, ct).ConfigureAwait(false);
    }

    // --- BOOTSTRAP META (single designated id = 1 row) ---

    /// <summary>The currently-applied bootstrap bundle version, or <c>null</c> if none has been applied.</summary>
    public async Task<string?> GetMetaVersionAsync(CancellationToken ct = default)
        => await Uow.Connection.QuerySingleOrDefaultAsync<string?>(
            new CommandDefinition(
                "SELECT version FROM reference_catalog_meta WHERE id = 1 LIMIT 1;",
                cancellationToken: ct, transaction: Uow.Transaction)).ConfigureAwait(false);

    /// <summary>Records the applied bundle version + entry count (idempotent upsert on the designated id = 1 row).</summary>
    public async Task SetMetaAsync(string version, int itemCount, CancellationToken ct = default)
        => await Uow.Connection.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO reference_catalog_meta (id, version, item_count, applied_at_utc)
            VALUES (1, @Version, @ItemCount, @Now)
            ON CONFLICT (id) DO UPDATE SET
              version = EXCLUDED.version,
              item_count = EXCLUDED.item_count,
              applied_at_utc = EXCLUDED.applied_at_utc;
            """,
            new { Version = version, ItemCount = itemCount, Now = _clock.UtcNow },
            Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
}
