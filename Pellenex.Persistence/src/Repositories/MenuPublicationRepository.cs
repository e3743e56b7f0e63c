/*
 * Keeps versioned menu publications in menu_publications, where each row carries a version number
 * per branch and is never changed through this repository. A publisher first calls
 * GetNextVersionAsync inside a transaction. That call takes an advisory lock for the tenant and
 * branch that lasts until the transaction ends, so concurrent publishers for the same branch run
 * one after another; the publisher then inserts with that version. Each insert also enqueues an
 * outbox entry. Reads are tenant-scoped and, except on a hub node, hide rows flagged is_hq;
 * GetLatestHqVersionAsync reads only those flagged rows.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Abstractions.Sync;
using Pellenex.Domain.Catalog;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>Sürümlü, değiştirilemez menü yayını kaydı.</summary>
internal sealed class MenuPublicationRepository : DapperRepositoryBase<MenuPublication>, IMenuPublicationRepository
{
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;
    /// <summary>
    /// SQL fragment appended to the version and read queries. It is empty on a hub node and filters
    /// out is_hq rows everywhere else.
    /// </summary>
    private readonly string _scope;

    public MenuPublicationRepository(
        IUnitOfWork uow,
        IOutboxEnqueuer outbox,
        ITenantContext tenant,
        IClock clock,
        ISyncNodeInfo? node = null)
        : base(uow, outbox, tenant)
    {
        _tenant = tenant;
        _clock = clock;
        // Ara Düğüm, HQ menü satırlarını (is_hq = true) da okur; diğer düğümler
        // yalnızca is_hq = false olan yerel yayınları görür.
        _scope = node != null && node.Role == SyncNodeRole.Hub
            ? string.Empty
            : " AND is_hq = false";
    }

    protected override string TableName => "menu_publications";

    /// <summary>
    /// Şube için sıradaki sürüm numarasını verir (pg_advisory_xact_lock + MAX+1);
    /// kilit transaction sonuna kadar sürer.
    /// </summary>
    public async Task<int> GetNextVersionAsync(Guid branchId, CancellationToken ct = default)
    {
        // hashtextextended turns the text key into the 64-bit number the advisory lock needs. The
        // key holds the tenant and branch ids in N format (32 hex digits, no dashes), so different
        // branches do not block each other. The lock is released at commit or rollback.
        const string lockSql = "SELECT pg_advisory_xact_lock(hashtextextended(@Key, 0));";
        await Uow.Connection.ExecuteAsync(new CommandDefinition(
            lockSql,
            new { Key = $"menu-publication:{_tenant.TenantId:N}:{branchId:N}" },
            Uow.Transaction,
            cancellationToken: ct)).ConfigureAwait(false);

        // COALESCE yields 1 for a branch with no publications; if the highest live version is 4,
        // the result is 5. On non-hub nodes _scope keeps HQ rows out of the count.
        var sql = "SELECT COALESCE(MAX(version), 0) + 1 FROM menu_publications WHERE tenant_id = @TenantId AND branch_id = @BranchId AND is_deleted = false" + _scope + ";";
        return await Uow.Connection.ExecuteScalarAsync<int>(new CommandDefinition(
            sql,
            new { TenantId = _tenant.TenantId, BranchId = branchId },
            Uow.Transaction,
            cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// The tail is appended after the WHERE clause, so the highest version for the branch comes
    /// first.
    /// </summary>
    public Task<MenuPublication?> GetLatestAsync(Guid branchId, CancellationToken ct = default)
        => GetOneAsync("ORDER BY version DESC LIMIT 1", new { BranchId = branchId }, ct);

    public Task<MenuPublication?> GetByVersionAsync(Guid branchId, int version, CancellationToken ct = default)
        => GetOneAsync("AND version = @Version LIMIT 1", new { BranchId = branchId, Version = version }, ct);

    /// <summary>Ara Düğüm'ün HQ menü aynasının en güncel sürümü (null = henüz gelmedi).</summary>
    public Task<int?> GetLatestHqVersionAsync(CancellationToken ct = default)
    {
        // MAX returns NULL when there are no HQ rows, which maps to a null int?. This query does
        // not apply _scope, so it always reads HQ rows.
        const string sql = "SELECT MAX(version) FROM menu_publications WHERE tenant_id = @TenantId AND is_hq = true AND is_deleted = false;";
        return Uow.Connection.ExecuteScalarAsync<int?>(new CommandDefinition(
            sql, new { TenantId = _tenant.TenantId }, Uow.Transaction, cancellationToken: ct));
    }

    private Task<MenuPublication?> GetOneAsync(string tail, object args, CancellationToken ct)
    {
        // İçerik jsonb olduğundan metne çevrilerek okunur; _scope gerekirse HQ satırlarını dışlar.
        const string cols = """
            SELECT id, tenant_id, branch_id, version, published_at_utc, published_by, note, content_hash,
                   content::text AS content_json, created_at_utc, created_by, updated_at_utc, updated_by,
                   row_version, is_deleted, is_hq
            FROM menu_publications
            WHERE tenant_id = @TenantId AND branch_id = @BranchId AND is_deleted = false
            """;
        // DynamicParameters copies the properties of args, and TenantId is added here so callers
        // pass only the branch and optional version.
        var parameters = new DynamicParameters(args);
        parameters.Add("TenantId", _tenant.TenantId);
        // The tail starts with ORDER BY or AND, so it has to follow the WHERE clause and _scope.
        // The space keeps it apart from the preceding text.
        return Uow.Connection.QuerySingleOrDefaultAsync<MenuPublication>(new CommandDefinition(
            cols + _scope + " " + tail,
            parameters,
            Uow.Transaction,
            cancellationToken: ct));
    }

    public override async Task InsertAsync(MenuPublication entity, CancellationToken ct = default)
    {
        // A caller-supplied id is kept; only an empty one is replaced.
        if (entity.Id == Guid.Empty)
        {
            entity.Id = Guid.NewGuid();
        }

        // The tenant always comes from the context, overriding whatever the entity held.
        entity.TenantId = _tenant.TenantId;
        var now = _clock.UtcNow;
        // A creation time set by the caller is kept, whereas UpdatedAtUtc is always set to now.
        if (entity.CreatedAtUtc == default)
        {
            entity.CreatedAtUtc = now;
        }

        entity.UpdatedAtUtc = now;

        const string sql = """
            INSERT INTO menu_publications
             (id, tenant_id, branch_id, version, published_at_utc, published_by, note, content_hash, content,
              created_at_utc, created_by, updated_at_utc, updated_by, is_deleted, is_hq)
            VALUES
             (@Id, @TenantId, @BranchId, @Version, @PublishedAtUtc, @PublishedBy, @Note, @ContentHash, @ContentJson::jsonb,
              @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted, @IsHq);
            """;

        // The entity itself is the parameter object, so its property names must match the
        // placeholders, including ContentJson, which is cast to jsonb.
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, entity, Uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);
        // Enqueued only after the insert statement completes, with the operation "insert" and the
        // serialized entity.
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Publications are immutable snapshots, so any update attempt throws NotSupportedException.
    /// </summary>
    public override Task UpdateAsync(MenuPublication entity, CancellationToken ct = default)
        => throw new NotSupportedException("Yayın anlık görüntüsü değiştirilemez.");
}
