using Pellenex.Application.Operations;
using Dapper;
using Npgsql;
using System.Reflection;

namespace Pellenex.Api.Operations;

/// <summary>
/// Desktop'ın "Agent güncel mi?" şeridini besleyen iki sayı:
/// gömülü şemanın seviyesi ile veritabanındaki uygulanmış seviye.
/// </summary>
public static class MigrationLevelProbe
{
    /// <summary>
    /// MigrationRunner'ın gömülü betik kaynaklarıyla aynı ad öneki.
    /// </summary>
    private const string MigrationPrefix = "Pellenex.Persistence.Migrations.";

    /// <summary>Gömülü şemanın seviyesi; adlardan okunur — dosyayı açmaya gerek yok.</summary>
    public static int EmbeddedLevel() =>
        SchemaCompatibility.MaxLevel(
            typeof(Pellenex.Persistence.Migrations.MigrationRunner).Assembly.GetManifestResourceNames()
                .Where(n => n.StartsWith(MigrationPrefix, StringComparison.Ordinal)));

    /// <summary>
    /// schemaversions'taki uygulanmış betiklerin en yüksek seviyesi. Tablo yoksa 0;
    /// bağlantı dizesi tanımsız ya da veritabanına ulaşılamıyorsa null (şeritte "?").
    /// </summary>
    public static async Task<int?> DatabaseLevelAsync(string connectionString, CancellationToken ct)
    {
        // A blank or whitespace-only string returns null, shown as "?", before any connection is
        // attempted.
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return null;
        }

        // Only the four exception types in the filter become null; any other exception, including
        // OperationCanceledException, reaches the caller.
        try
        {
            // Timeout is 5 seconds to connect and CommandTimeout is 10 seconds per command, so an
            // unreachable database turns into null quickly.
            var builder = new NpgsqlConnectionStringBuilder(connectionString)
            {
                Timeout = 5,
                CommandTimeout = 10,
            };
            await using var connection = new NpgsqlConnection(builder.ConnectionString);
            await connection.OpenAsync(ct).ConfigureAwait(false);

            // to_regclass yields NULL for a missing table instead of raising an error, so "never
            // migrated" (0) stays distinct from "unreachable" (null).
            const string existsSql =
                "SELECT to_regclass('public.schemaversions') IS NOT NULL";
            var exists = await connection
                .ExecuteScalarAsync<bool>(new CommandDefinition(existsSql, cancellationToken: ct))
                .ConfigureAwait(false);
            if (!exists)
            {
                // Tablo hiç yoksa Runner hiç çalışmamıştır; seviye 0.
                return 0;
            }

            const string levelSql = "SELECT scriptname FROM schemaversions";
            var names = await connection
                .QueryAsync<string>(new CommandDefinition(levelSql, cancellationToken: ct))
                .ConfigureAwait(false);

            // Both levels go through MaxLevel on script names, so the two numbers are directly
            // comparable.
            return SchemaCompatibility.MaxLevel(names);
        }
        catch (Exception ex) when (
            ex is NpgsqlException or InvalidOperationException or ArgumentException or TimeoutException)
        {
            // Ulaşılamayan veritabanı ya da geçersiz bağlantı dizesi: null = şeritte "?".
            return null;
        }
    }

    /// <summary>Kullanıcıya gösterilen sürüm: InformationalVersion, yoksa derleme sürümü.</summary>
    public static string ServerVersion()
    {
        var assembly = typeof(MigrationLevelProbe).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

        // "+<commitsha>" son ekini at — kullanıcıya sürüm numarası okutulur, build çapasına değil.
        if (!string.IsNullOrWhiteSpace(informational))
        {
            var plus = informational.IndexOf('+');
            // Requiring plus > 0 keeps a string that starts with '+'; "1.4.2+abc123" becomes
            // "1.4.2".
            return plus > 0 ? informational[..plus] : informational;
        }

        return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
