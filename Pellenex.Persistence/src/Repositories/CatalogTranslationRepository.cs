/*
 * Stores per-language name and description texts for catalog entities of the current tenant, using
 * Dapper on the unit of work's connection and transaction. It can list every live translation, or
 * only those in a given set of languages, both sorted so that the rows of one entity sit together.
 * Insert and update run their SQL and then queue an outbox entry with the entity serialized to
 * JSON.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class CatalogTranslationRepository : ModifierRepositoryBase<CatalogTranslation>, ICatalogTranslationRepository
{
    public CatalogTranslationRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant, clock) { }

    protected override string TableName => "catalog_translations";

    /// <summary>
    /// Returns every non-deleted translation of the tenant, sorted by entity type, entity id and
    /// language.
    /// </summary>
    public override async Task<IReadOnlyList<CatalogTranslation>> ListAsync(CancellationToken ct = default)
    {
        const string sql = "SELECT * FROM catalog_translations WHERE tenant_id = @TenantId AND is_deleted = false ORDER BY entity_type, entity_id, language;";
        var rows = await Uow.Connection.QueryAsync<CatalogTranslation>(
            new CommandDefinition(sql, new { Tenant.TenantId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    /// <summary>Storefront dili (+ fallback) için TEK sorguda çevirilmiş katalog satırlarını çeker.</summary>
    public async Task<IReadOnlyList<CatalogTranslation>> ListByLanguagesAsync(IReadOnlyCollection<string> languages, CancellationToken ct = default)
    {
        // An empty language set returns an empty array at once, without querying.
        if (languages.Count == 0) return Array.Empty<CatalogTranslation>();
        // ANY(@Langs) matches language against the array in one query. For example, ["de","en"]
        // returns both languages' rows, with each entity's de row just before its en row.
        const string sql = "SELECT * FROM catalog_translations WHERE tenant_id = @TenantId AND is_deleted = false AND language = ANY(@Langs) ORDER BY entity_type, entity_id, language;";
        var rows = await Uow.Connection.QueryAsync<CatalogTranslation>(
            new CommandDefinition(sql, new { Tenant.TenantId, Langs = languages.ToArray() }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    public override async Task InsertAsync(CatalogTranslation entity, CancellationToken ct = default)
    {
        // The base class's FillAuditOnInsert runs before the INSERT reads the entity, and
        // RowVersion is written as the entity carries it.
        FillAuditOnInsert(entity);
        const string sql = """
            INSERT INTO catalog_translations
              (id, tenant_id, entity_type, entity_id, language, name, description,
               created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
            VALUES
              (@Id, @TenantId, @EntityType, @EntityId, @Language, @Name, @Description,
               @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @RowVersion, @IsDeleted);
            """;
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, entity, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Only name and description can change, and entity type, entity id and language keep their
    /// stored values. TenantId is overwritten from context before the WHERE uses it, so only a row
    /// of the current tenant can match.
    /// </summary>
    public override async Task UpdateAsync(CatalogTranslation entity, CancellationToken ct = default)
    {
        entity.UpdatedAtUtc = Clock.UtcNow;
        entity.TenantId = Tenant.TenantId;
        const string sql = """
            UPDATE catalog_translations SET
              name = @Name, description = @Description, updated_at_utc = @UpdatedAtUtc, updated_by = @UpdatedBy
            WHERE id = @Id AND tenant_id = @TenantId;
            """;
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, entity, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }
}
