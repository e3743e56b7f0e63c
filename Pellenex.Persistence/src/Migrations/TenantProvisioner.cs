using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Pellenex.Persistence.Migrations;

/// <summary>
/// Yeni tenant için DB oluşturur ve migration uygular. DB adı kullanıcı girdisinden gelir —
/// katı regex doğrulaması zorunludur (SQL injection koruması). `CREATE DATABASE` parametre
/// alamadığı için admin bağlantısı üzerinden string birleştirme kaçınılmaz, ancak yalnız
/// regex-doğrulamalı harf/rakam/alt-çizgi adlara izin verilir.
/// </summary>
public sealed class TenantProvisioner
{
    /// <summary>
    /// The first character must be a letter or underscore, and there are at most 63 characters,
    /// PostgreSQL's default identifier length. Quotes and spaces can never pass, so the quoted
    /// identifier built below cannot be broken out of.
    /// </summary>
    private static readonly Regex SafeDbName = new(@"^[a-zA-Z_][a-zA-Z0-9_]{0,62}$", RegexOptions.Compiled);

    private readonly MigrationRunner _migrationRunner;
    private readonly ILogger<TenantProvisioner> _logger;

    public TenantProvisioner(MigrationRunner migrationRunner, ILogger<TenantProvisioner> logger)
    {
        _migrationRunner = migrationRunner;
        _logger = logger;
    }

    public async Task<MigrationRunResult> EnsureTenantDatabaseAsync(
        string connectionString,
        CancellationToken ct = default)
    {
        var target = new NpgsqlConnectionStringBuilder(connectionString);
        var dbName = target.Database ?? throw new InvalidOperationException("Bağlantı dizesinde Database belirtilmemiş.");
        if (!SafeDbName.IsMatch(dbName))
            throw new InvalidOperationException($"Güvensiz database adı: '{dbName}'. (yalnız harf/rakam/alt çizgi)");

        // The database must exist before migrating, because DbUp connects to it directly.
        await EnsureDatabaseExistsAsync(target, dbName, ct).ConfigureAwait(false);

        // Runs against the tenant's own connection string. For an existing tenant this only
        // applies scripts not yet journaled.
        var result = _migrationRunner.Run(connectionString);
        if (!result.Success)
        {
            _logger.LogError("Tenant '{Db}' migration başarısız: {Error}", dbName, result.Error);
            return result;
        }
        _logger.LogInformation("Tenant '{Db}' hazır. {Count} migration uygulandı.", dbName, result.ScriptsApplied.Count);
        return result;
    }

    private async Task EnsureDatabaseExistsAsync(NpgsqlConnectionStringBuilder target, string dbName, CancellationToken ct)
    {
        // Admin connection: target dizisini 'postgres' DB'si ile değiştir
        var adminBuilder = new NpgsqlConnectionStringBuilder(target.ConnectionString) { Database = "postgres" };
        // Uses the target's credentials but connects to the postgres database, because the target
        // database may not exist yet.
        await using var conn = new NpgsqlConnection(adminBuilder.ConnectionString);
        await conn.OpenAsync(ct).ConfigureAwait(false);

        await using (var existsCmd = new NpgsqlCommand(
            "SELECT 1 FROM pg_database WHERE datname = @db;", conn))
        {
            existsCmd.Parameters.AddWithValue("db", dbName);
            if (await existsCmd.ExecuteScalarAsync(ct).ConfigureAwait(false) is not null)
            {
                _logger.LogInformation("Tenant DB '{Db}' zaten mevcut, oluşturma atlandı.", dbName);
                return;
            }
        }

        // dbName regex ile güvenli doğrulandı → string birleştirme kabul edilebilir
        await using var createCmd = new NpgsqlCommand($"CREATE DATABASE \"{dbName}\";", conn);
        await createCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        _logger.LogInformation("Tenant DB '{Db}' oluşturuldu.", dbName);
    }
}
