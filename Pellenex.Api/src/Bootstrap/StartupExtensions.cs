/*
 * Applies database migrations at startup and records the outcome in the MigrationStartupState
 * singleton rather than stopping the process. Migrations run when
 * Persistence:RunMigrationsOnStartup is missing or true. A failed result or a thrown exception
 * marks the state failed and is logged as critical. AddPellenexStartupMigrations must register the
 * state and migrator before RunMigrationsIfEnabledAsync resolves them.
 */
using Pellenex.Persistence.Migrations;

namespace Pellenex.Api.Bootstrap;

internal static class StartupExtensions
{
    public static async Task RunMigrationsIfEnabledAsync(this WebApplication app)
    {
        MigrationStartupState state = app.Services.GetRequiredService<MigrationStartupState>();
        bool enabled = app.Configuration.GetValue("Persistence:RunMigrationsOnStartup", true);
        if (!enabled)
        {
            // With migrations switched off, the state is still marked ready, so the service does
            // not remain in maintenance mode.
            state.MarkReady();
            return;
        }

        ILogger logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Migrations");
        try
        {
            // The migrator is resolved from a dedicated async scope, which is disposed when the
            // try block exits.
            await using AsyncServiceScope scope = app.Services.CreateAsyncScope();
            IStartupMigrator migrator = scope.ServiceProvider.GetRequiredService<IStartupMigrator>();
            MigrationRunResult result = await migrator.MigrateAsync(scope.ServiceProvider, CancellationToken.None)
                .ConfigureAwait(false);

            if (!result.Success)
            {
                string failureSummary = MigrationErrorSummary.From(result);
                state.MarkFailed(failureSummary);
                logger.LogCritical(
                    "Veritabanı güncellemesi başarısız; servis bakım modunda (/api ve hub 503). Özet: {Summary}",
                    failureSummary);
                return;
            }

            state.MarkReady();
        }
        catch (Exception ex)
        {
            // Exceptions are caught, so startup continues after recording the failure summary.
            string failureSummary = MigrationErrorSummary.From(ex);
            state.MarkFailed(failureSummary);
            logger.LogCritical(ex, "Veritabanı güncellemesi başarısız; servis bakım modunda (/api 503). Özet: {Summary}", failureSummary);
        }
    }

    public static IServiceCollection AddPellenexStartupMigrations(this IServiceCollection services)
    {
        services.AddSingleton<MigrationStartupState>();
        services.AddSingleton<IStartupMigrator, DbUpStartupMigrator>();
        return services;
    }
}
