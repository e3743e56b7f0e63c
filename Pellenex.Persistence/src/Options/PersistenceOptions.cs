/*
 * Persistence settings: a local connection string (empty by default), an optional remote one,
 * whether migrations run at startup, and a migration command timeout that defaults to 1800
 * seconds.
 */
namespace Pellenex.Persistence.Options;

public sealed class PersistenceOptions
{
    public const string SectionName = "Persistence";

    public string LocalConnectionString { get; set; } = string.Empty;
    public string? RemoteConnectionString { get; set; }
    public bool RunMigrationsOnStartup { get; set; } = true;
    public const int DefaultMigrationCommandTimeoutSeconds = 1800;
    public int MigrationCommandTimeoutSeconds { get; set; } = DefaultMigrationCommandTimeoutSeconds;
}
