/*
 * Wires the restore feature into the host. It registers the restore services and an Admin-role
 * policy, and maps an admin-only POST that hands the request to DatabaseRestoreService plus an
 * anonymous GET that reports status. It also provides a startup step that runs any pending
 * restore. The request path and the startup step both build a RestoreStateStore over the same
 * ResolveRestoreDir() directory, and that shared directory is how a pending record written during
 * a request reaches the next startup.
 */
using System.Security.Claims;
using Pellenex.Api.Bootstrap;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Sync;
using Pellenex.Application.Abstractions.Tenancy;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace Pellenex.Api.Operations;

/// <summary>
/// Yedekten geri yükleme. İstek sırasında yalnız yükleme, doğrulama ve güvenlik
/// yedeği yapılır; gerçek geri yükleme BİR SONRAKİ AÇILIŞTA (migration'lardan
/// önce) uygulanır.
/// </summary>
public static class RestoreEndpoints
{
    public const string AdminPolicy = "AdminOnly";

    public static IServiceCollection AddPellenexRestore(this IServiceCollection services)
    {
        services.AddSingleton<IPgRestoreTool, PgRestoreTool>();
        services.AddSingleton<IServiceRestarter, WindowsServiceRestarter>();
        services.AddSingleton<RestoreTokenEpoch>();
        // Scoped per request; overlapping requests are serialized by the service's static
        // semaphore, not by this lifetime.
        services.AddScoped<DatabaseRestoreService>();
        services.AddAuthorization(o => o.AddPolicy(AdminPolicy, p => p.RequireRole("Admin")));
        return services;
    }

    public static IEndpointRouteBuilder MapRestoreEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPost("/api/v1/admin/restore", async (HttpContext http, DatabaseRestoreService svc, CancellationToken ct) =>
        {
            var r = await svc.StartAsync(http.Request, http.User, ct).ConfigureAwait(false);
            // Success returns the accepted record as JSON with status 202, because the restore
            // itself only happens on a later startup.
            return r.IsSuccess ? Results.Json(r.Value, statusCode: StatusCodes.Status202Accepted) : r.Error.ToProblem();
        }).RequireAuthorization(AdminPolicy);

        // Durum, oturum açılmadan da sorulabilir: yetkisiz.
        app.MapGet("/api/v1/admin/restore/status", (IOptions<BackupOptions> options) =>
        {
            var store = new RestoreStateStore(options.Value.ResolveRestoreDir());
            return Results.Ok(store.Status());
        }).AllowAnonymous();

        return app;
    }

    /// <summary>
    /// Bekleyen bir geri yükleme varsa uygular. Host oluşturulduktan hemen sonra,
    /// migration'lardan ÖNCE çağrılır.
    /// </summary>
    public static async Task ApplyPendingRestoreAsync(this WebApplication app)
    {
        // The setting defaults to true when absent; when it is false, any pending record stays on
        // disk unapplied.
        if (!app.Configuration.GetValue("Persistence:RunMigrationsOnStartup", true))
        {
            // Migration'lar açılışta çalıştırılmıyorsa geri yükleme de uygulanmaz.
            return;
        }

        var logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Restore");
        try
        {
            BackupOptions options = app.Services.GetRequiredService<IOptions<BackupOptions>>().Value;
            var store = new RestoreStateStore(options.ResolveRestoreDir());
            if (!store.HasPending) return;

            // Bağlantı dizesi: tek işletmede tenant kaydındaki, değilse genel ayardaki.
            string? connectionString;
            {
                // The scope is disposed at the end of this block, before the restore runs, and
                // only the connection string leaves it.
                await using AsyncServiceScope scope = app.Services.CreateAsyncScope();
                ITenantRegistry registry = scope.ServiceProvider.GetRequiredService<ITenantRegistry>();
                // Exactly one tenant supplies its own connection string; zero or several tenants
                // fall back to the configured value, which may be null and is passed on as is.
                connectionString = registry.All.Count == 1
                    ? registry.All[0].LocalConnectionString
                    : app.Configuration["Persistence:LocalConnectionString"];
            }

            var runner = new PendingRestoreRunner(
                store,
                app.Services.GetRequiredService<IPgRestoreTool>(),
                app.Services.GetRequiredService<IClock>(),
                logger);
            // With CancellationToken.None, host shutdown signals do not cancel a restore once it
            // has started.
            await runner.RunAsync(connectionString, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Hata log'a düşer; servisin açılmasını engellemez.
            logger.LogError(ex, "Bekleyen geri yükleme kontrolü başarısız; açılış devam ediyor.");
        }
    }
}
