/*
 * Builds Npgsql connections for the local and remote databases. It prefers the current tenant's
 * connection string and falls back to the configured PersistenceOptions, throwing when both are
 * blank. Connections are returned unopened, and the caller opens and disposes them.
 */
using System.Data.Common;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Persistence.Options;
using Microsoft.Extensions.Options;
using Npgsql;

namespace Pellenex.Persistence.Connections;

/// <summary>
/// Opens nothing itself: returns new, closed connections to the current tenant's databases. A blank
/// tenant string falls back to the <c>Persistence</c> section.
/// </summary>
internal sealed class NpgsqlConnectionFactory : INpgsqlConnectionFactory
{
    private readonly ITenantContext _tenant;
    private readonly PersistenceOptions _options;

    public NpgsqlConnectionFactory(ITenantContext tenant, IOptions<PersistenceOptions> options)
    {
        _tenant = tenant;
        // The options value is read once here, when the factory is constructed.
        _options = options.Value;
    }

    public DbConnection CreateLocal() => Create(_tenant.LocalConnectionString, _options.LocalConnectionString);

    public DbConnection CreateRemote() => Create(_tenant.RemoteConnectionString, _options.RemoteConnectionString);

    private static NpgsqlConnection Create(string? tenantValue, string? fallback)
    {
        // A tenant value that is only whitespace counts as blank. For example, a tenant value of "
        // " uses the configured fallback.
        var cs = string.IsNullOrWhiteSpace(tenantValue) ? fallback : tenantValue;
        // When both strings are blank, the error is raised at creation time rather than when the
        // connection is opened.
        return string.IsNullOrWhiteSpace(cs)
            ? throw new InvalidOperationException("Veritabanı bağlantı dizesi yapılandırılmamış.")
            : new NpgsqlConnection(cs);
    }
}
