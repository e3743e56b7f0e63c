using System.Reflection;
using DbUp;
using DbUp.Builder;
using DbUp.Engine;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Persistence.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Pellenex.Persistence.Migrations;

/// <summary>
/// Applies embedded SQL migrations from <c>Migrations/*.sql</c> using DbUp.
/// Each script runs in a single transaction; on failure the transaction is rolled back
/// and the error is captured, never silently swallowed.
/// </summary>
public sealed class MigrationRunner
{
    private readonly INpgsqlConnectionFactory _factory;
    private readonly ILogger<MigrationRunner> _logger;
    private readonly TimeSpan _executionTimeout;

    public MigrationRunner(
        INpgsqlConnectionFactory factory,
        IOptions<PersistenceOptions> options,
        ILogger<MigrationRunner> logger)
    {
        _factory = factory;
        _logger = logger;
        // Resolved once per instance, so later option changes are not picked up. For example, 300
        // gives five minutes, while 0 or -1 gives TimeSpan.Zero, which means no command timeout.
        _executionTimeout = ResolveExecutionTimeout(options.Value.MigrationCommandTimeoutSeconds);
    }

    /// <summary>
    /// Pozitif değer: komut zaman aşımı uygulanır. 0 veya negatif: sınırsız (tüm bekleme süresi).
    /// </summary>
    internal static TimeSpan ResolveExecutionTimeout(int seconds)
        => seconds > 0 ? TimeSpan.FromSeconds(seconds) : TimeSpan.Zero;

    internal TimeSpan ExecutionTimeout => _executionTimeout;

    public MigrationRunResult Run()
    {
        // Only the connection string of this connection is used. DbUp opens its own connections,
        // and this object is disposed when Run returns.
        using var conn = _factory.CreateLocal();
        return Run(conn.ConnectionString);
    }

    public MigrationRunResult Run(string connectionString)
    {
        // Only embedded resources under this namespace prefix are taken. The prefix match is
        // case-sensitive and the .sql extension match is not. DbUp orders scripts by resource
        // name, so file names decide the order in which they run.
        var engine = CreateBuilder(connectionString)
            .WithScriptsEmbeddedInAssembly(
                Assembly.GetExecutingAssembly(),
                name => name.StartsWith("Pellenex.Persistence.Migrations.", StringComparison.Ordinal)
                        && name.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
            .Build();

        _logger.LogInformation("Migration komut zaman aşımı: {Timeout}",
            _executionTimeout == TimeSpan.Zero ? "sınırsız" : $"{_executionTimeout.TotalSeconds:0} sn");
        // Scripts already recorded in DbUp's journal table are skipped, so repeated runs only
        // apply new scripts.
        var result = engine.PerformUpgrade();

        if (!result.Successful)
        {
            var message = result.Error?.Message ?? "Unknown migration error.";
            _logger.LogError("Migration failed: {Error}", message);
            // ScriptsApplied can be non-empty here. Scripts that finished before the failing one
            // stay committed because each runs in its own transaction.
            return new MigrationRunResult(
                Success: false,
                ScriptsApplied: result.Scripts.Select(SqlScriptName).ToArray(),
                Error: message,
                FailedScript: result.ErrorScript?.Name);
        }

        var applied = result.Scripts.Select(SqlScriptName).ToArray();
        _logger.LogInformation("Migration succeeded. {Count} script(s) applied.", applied.Length);
        return new MigrationRunResult(Success: true, ScriptsApplied: applied, Error: null);
    }

    /// <summary>
    /// Builds a PostgreSQL <see cref="UpgradeEngineBuilder"/> with one transaction per script,
    /// the configured execution timeout and console logging.
    /// </summary>
    internal UpgradeEngineBuilder CreateBuilder(string connectionString)
        => DeployChanges.To
            .PostgresqlDatabase(connectionString)
            .WithTransactionPerScript()
            .WithExecutionTimeout(_executionTimeout)
            .LogToConsole();

    private static string SqlScriptName(SqlScript s) => s.Name;
}
