/*
 * Keeps an in-memory snapshot of the active rows of a PostgreSQL tenants table and answers lookups
 * by id or code from it without touching the database. InitializeAsync creates the table if absent
 * and loads the first snapshot, so until it runs every lookup returns null and All is empty.
 * TryCreateAsync and UpsertAsync write to the table and then reload. Reloads are serialized and
 * replace the snapshot reference whole, so a reader sees either the old set or the new one.
 * ExistsAsync is the one lookup that queries the table directly.
 */
using Pellenex.Application.Abstractions.Tenancy;
using Dapper;
using Npgsql;

namespace Pellenex.Persistence.Tenancy;

/// <summary>
/// DB-backed <see cref="ITenantRegistry"/> + writer: tenants live in a control-plane table (so the
/// registry resolves real tenant names instead of bare GUIDs), and self-registration inserts new ones.
/// In-memory is the source of truth for the per-request hot path; it's loaded once at startup and
/// reloaded after each register. Registration refreshes the instance that registers.
/// </summary>
public sealed class DbTenantRegistry : ITenantRegistry, ITenantRegistryWriter
{
    /// <summary>
    /// Every method opens and disposes its own connection with this string, so no connection is
    /// shared between calls.
    /// </summary>
    private readonly string _controlConnectionString;

    private const string EnsureSchemaSql = """
        CREATE TABLE IF NOT EXISTS tenants (
            id                       uuid PRIMARY KEY,
            code                     text NOT NULL UNIQUE,
            name                     text NOT NULL,
            connection_string        text NOT NULL,
            remote_connection_string text NULL,
            is_active                boolean NOT NULL DEFAULT true,
            created_at_utc           timestamp NOT NULL DEFAULT (now() AT TIME ZONE 'utc')
        );
        """;

    /// <summary>
    /// Volatile, so a thread reading it after a reload sees the new reference. Each lookup reads it
    /// once and works on that one immutable set. It starts empty, so lookups before the first load
    /// return null.
    /// </summary>
    private volatile Snapshot _snapshot = new([]);
    /// <summary>
    /// One slot, so two reloads cannot overlap; without it a slower, older query could overwrite a
    /// newer snapshot.
    /// </summary>
    private readonly SemaphoreSlim _reloadGate = new(1, 1);

    public DbTenantRegistry(string controlConnectionString)
    {
        _controlConnectionString = controlConnectionString;
    }

    public IReadOnlyList<TenantRegistryEntry> All => _snapshot.Entries;

    public TenantRegistryEntry? Resolve(Guid tenantId) =>
        _snapshot.ById.TryGetValue(tenantId, out TenantRegistryEntry? entry) ? entry : null;

    /// <summary>
    /// A null or blank code returns null before the lookup. Otherwise the match ignores case, so
    /// "ACME" finds "acme".
    /// </summary>
    public TenantRegistryEntry? ResolveByCode(string code) =>
        !string.IsNullOrWhiteSpace(code) && _snapshot.ByCode.TryGetValue(code, out TenantRegistryEntry? entry)
            ? entry
            : null;

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await using var conn = new NpgsqlConnection(_controlConnectionString);
        await conn.OpenAsync(ct).ConfigureAwait(false);
        await conn.ExecuteAsync(new CommandDefinition(EnsureSchemaSql, cancellationToken: ct)).ConfigureAwait(false);
        // The schema step must run first, or the SELECT in the reload fails on a missing table.
        await ReloadAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Swaps the in-memory snapshot for the current <c>tenants</c> table rows.</summary>
    public async Task ReloadAsync(CancellationToken ct = default)
    {
        await _reloadGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await ReloadCoreAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _reloadGate.Release();
        }
    }

    private async Task ReloadCoreAsync(CancellationToken ct)
    {
        await using var conn = new NpgsqlConnection(_controlConnectionString);
        // Only active rows are loaded. The column aliases map onto TenantRegistryEntry properties
        // by name.
        var rows = await conn.QueryAsync<TenantRegistryEntry>(new CommandDefinition("""
            SELECT id AS TenantId, code AS Code, name AS Name,
                   connection_string AS LocalConnectionString, remote_connection_string AS RemoteConnectionString
            FROM tenants WHERE is_active = true;
            """, cancellationToken: ct)).ConfigureAwait(false);
        // ToList reads every row before the connection is disposed. The single assignment then
        // publishes the new set to readers.
        _snapshot = new Snapshot(rows.ToList());
    }

    public async Task<bool> TryReloadAsync(Action<Exception>? onError = null, CancellationToken ct = default)
    {
        try
        {
            await ReloadAsync(ct).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception)
        {
            onError?.Invoke(exception);
            return false;
        }
    }

    public async Task<bool> ExistsAsync(Guid tenantId, string code, CancellationToken ct = default)
    {
        await using var conn = new NpgsqlConnection(_controlConnectionString);
        // Matches on either the id or the code, ignoring case. For example, an existing "Acme"
        // makes a request for a new id with code "acme" report true.
        return await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM tenants WHERE id = @TenantId OR lower(code) = lower(@Code));",
                new { TenantId = tenantId, Code = code }, cancellationToken: ct)).ConfigureAwait(false);
    }

    public async Task<bool> TryCreateAsync(TenantRegistryEntry entry, CancellationToken ct = default)
    {
        await using var conn = new NpgsqlConnection(_controlConnectionString);
        // ON CONFLICT without a target absorbs a clash on either the id key or the code key,
        // giving 0 rows. The method then returns false and skips the reload.
        var inserted = await conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO tenants (id, code, name, connection_string, remote_connection_string, is_active)
            VALUES (@TenantId, @Code, @Name, @LocalConnectionString, @RemoteConnectionString, true)
            ON CONFLICT DO NOTHING;
            """, entry, cancellationToken: ct)).ConfigureAwait(false);
        if (inserted > 0)
        {
            await ReloadAsync(ct).ConfigureAwait(false);
        }

        return inserted > 0;
    }

    public async Task UpsertAsync(TenantRegistryEntry entry, CancellationToken ct = default)
    {
        await using var conn = new NpgsqlConnection(_controlConnectionString);
        // Only an id clash is turned into an update, which also sets is_active back to true. A
        // code already held by a different id is not covered by this clause, so the statement
        // fails with a unique-violation error.
        await conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO tenants (id, code, name, connection_string, remote_connection_string, is_active)
            VALUES (@TenantId, @Code, @Name, @LocalConnectionString, @RemoteConnectionString, true)
            ON CONFLICT (id) DO UPDATE SET
              code = EXCLUDED.code,
              name = EXCLUDED.name,
              connection_string = EXCLUDED.connection_string,
              remote_connection_string = EXCLUDED.remote_connection_string,
              is_active = true;
            """, entry, cancellationToken: ct)).ConfigureAwait(false);
        await ReloadAsync(ct).ConfigureAwait(false);
    }

    private sealed class Snapshot
    {
        public Snapshot(IReadOnlyList<TenantRegistryEntry> entries)
        {
            Entries = entries;
            ById = entries.ToDictionary(e => e.TenantId);
            // ToDictionary throws on a duplicate key. Two active codes that differ only in case
            // would therefore make the reload throw, and the previous snapshot would stay.
            ByCode = entries.ToDictionary(e => e.Code, StringComparer.OrdinalIgnoreCase);
        }

        public IReadOnlyList<TenantRegistryEntry> Entries { get; }
        public Dictionary<Guid, TenantRegistryEntry> ById { get; }
        public Dictionary<string, TenantRegistryEntry> ByCode { get; }
    }
}
