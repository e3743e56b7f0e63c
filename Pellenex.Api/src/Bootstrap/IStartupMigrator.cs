using Pellenex.Persistence.Migrations;

namespace Pellenex.Api.Bootstrap;

/// <summary>Açılışta şemayı güncel sürüme getirir; sonuç <see cref="MigrationStartupState"/>'e yazılır.</summary>
public interface IStartupMigrator
{
    Task<MigrationRunResult> MigrateAsync(IServiceProvider scopedServices, CancellationToken ct);
}
