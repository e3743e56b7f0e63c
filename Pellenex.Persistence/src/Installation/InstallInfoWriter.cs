/*
 * Keeps a single install_info row that records the installed app version, on its own short-lived
 * local connection.
 */
using Pellenex.Application.Abstractions.Persistence;
using Dapper;

namespace Pellenex.Persistence.Installation;

public sealed class InstallInfoWriter
{
    private readonly INpgsqlConnectionFactory _factory;

    public InstallInfoWriter(INpgsqlConnectionFactory factory)
    {
        _factory = factory;
    }

    public async Task WriteAsync(string appVersion, CancellationToken ct = default)
    {
        await using var conn = _factory.CreateLocal();
        // The key is always true, so there is one row. The first write sets both timestamps, and
        // later writes keep first_installed_utc and update only the version and last_upgraded_utc.
        const string sql = """
            INSERT INTO install_info (id, app_version, first_installed_utc, last_upgraded_utc)
            VALUES (true, @Version, now() AT TIME ZONE 'UTC', now() AT TIME ZONE 'UTC')
            ON CONFLICT (id) DO UPDATE
               SET app_version = EXCLUDED.app_version,
                   last_upgraded_utc = now() AT TIME ZONE 'UTC';
            """;
        await conn.ExecuteAsync(new CommandDefinition(sql, new { Version = appVersion }, cancellationToken: ct))
            .ConfigureAwait(false);
    }

    public async Task<string?> ReadVersionAsync(CancellationToken ct = default)
    {
        await using var conn = _factory.CreateLocal();
        const string sql = "SELECT app_version FROM install_info WHERE id = true LIMIT 1;";
        // Returns null when no row exists yet, before any WriteAsync.
        return await conn.ExecuteScalarAsync<string?>(new CommandDefinition(sql, cancellationToken: ct))
            .ConfigureAwait(false);
    }
}
