/*
 * Every minute, for each registered tenant, decides which enabled branches are due for a stock
 * pull and, when CariCek is set, a cari pull, then runs them. Due-ness is worked out in one read
 * transaction that is rolled back before any pull starts, comparing the start time of each
 * branch's latest run of that kind with CekmeAraligiDk minutes. Pulls then run branch by branch
 * through the scoped pull services and their results are logged; a failed Result is logged as a
 * warning and the remaining branches continue. The tenant loop, license gate and shutdown handling
 * work as in the sales export worker.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Integrations.Mikro.Customers;
using Pellenex.Integrations.Mikro.Persistence;
using Pellenex.Integrations.Mikro.Settings;
using Pellenex.Integrations.Mikro.Stock;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Pellenex.Application.Abstractions.Tenancy;

namespace Pellenex.Integrations.Mikro;

/// <summary>In the background, triggers a stock pull on its own schedule per branch. Scoped services are consumed via a scope created every minute; UoW is RELEASED before the (potentially long) pull.</summary>
public sealed class MikroStockPullWorker : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly ITenantRegistry _registry;
    private readonly IBackgroundTenantScope _backgroundTenant;
    private readonly ILogger<MikroStockPullWorker> _logger;

    public MikroStockPullWorker(
        IServiceScopeFactory scopes,
        ITenantRegistry registry,
        IBackgroundTenantScope backgroundTenant,
        ILogger<MikroStockPullWorker> logger)
    {
        _scopes = scopes;
        _registry = registry;
        _backgroundTenant = backgroundTenant;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            foreach (var tenant in _registry.All)
            {
                if (stoppingToken.IsCancellationRequested) return;
                using (_backgroundTenant.Begin(tenant.Code))
                {
                    try
                    {
                        // Only host shutdown ends the worker; any other exception for a tenant is
                        // logged and the next tenant proceeds.
                        await TickAsync(tenant.Code, stoppingToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Tenant {TenantCode} Mikro stok çekme turu başarısız.", tenant.Code);
                    }
                } // tenant scope disposed here
            }
            // The one-minute delay is only the polling cadence; the pull frequency per branch
            // comes from CekmeAraligiDk, so an interval of 5 yields a pull about every fifth
            // minute after the last start.
            try { await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task TickAsync(string tenantCode, CancellationToken ct)
    {
        await using var scope = _scopes.CreateAsyncScope();
        var sp = scope.ServiceProvider;
        var license = sp.GetRequiredService<ILicenseService>();
        if (!license.IsValid || !license.HasModule(LicenseModule.Integrations)) return;

        var uow = sp.GetRequiredService<IUnitOfWork>();
        var store = sp.GetRequiredService<MikroStore>();
        var protector = sp.GetRequiredService<ISecretProtector>();
        var clock = sp.GetRequiredService<IClock>();
        var pull = sp.GetRequiredService<MikroStockPullService>();

        // Due branch ids are collected first so that the potentially long pulls run only after the
        // read transaction has been rolled back.
        var due = new List<Guid>();
        var cariDue = new List<Guid>();
        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            foreach (var branchId in await store.ListEnabledBranchesAsync(ct).ConfigureAwait(false))
            {
                var s = await store.GetSettingsAsync(branchId, protector, ct).ConfigureAwait(false);
                // An interval of zero or less, missing settings or a missing connection skip the
                // branch entirely, which also skips its cari check below.
                if (s is null || s.CekmeAraligiDk <= 0 || !s.HasConnection) continue;
                // Only the most recent stok_cek run is fetched, and a branch with no previous run
                // is due at once. Example: interval 15 and last start 10:00 give not due at 10:14
                // and due at 10:15.
                var lastStok = (await store.ListRunsAsync(branchId, 1, ct, "stok_cek").ConfigureAwait(false)).FirstOrDefault();
                // The pull interval setting is in minutes.
                if (lastStok is null || clock.UtcNow - lastStok.StartedAtUtc >= TimeSpan.FromMinutes(s.CekmeAraligiDk)) due.Add(branchId);

                // Cari pulls reuse the same interval but are timed from their own latest cari_cek
                // run.
                if (s.CariCek)
                {
                    var lastCari = (await store.ListRunsAsync(branchId, 1, ct, "cari_cek").ConfigureAwait(false)).FirstOrDefault();
                    if (lastCari is null || clock.UtcNow - lastCari.StartedAtUtc >= TimeSpan.FromMinutes(s.CekmeAraligiDk))
                        cariDue.Add(branchId);
                }
            }
        }
        finally { await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false); }

        foreach (var branchId in due)
        {
            // A failed Result from the stock pull, such as disabled settings or a held lock, is
            // logged as skipped rather than thrown.
            var r = await pull.RunAsync(branchId, "scheduled", ct).ConfigureAwait(false);
            if (r.IsSuccess)
                _logger.LogInformation("Tenant {TenantCode} Mikro stok çekme: +{Added} ~{Updated} ={Skipped} hata {Errors}", tenantCode, r.Value.AddedCount, r.Value.UpdatedCount, r.Value.SkippedCount, r.Value.ErrorCount);
            else
                _logger.LogWarning("Tenant {TenantCode} Mikro stok çekme atlandı: {Error}", tenantCode, r.Error.Message);
        }

        // The cari pull service is resolved from the same scope, and its pulls start only after
        // all stock pulls of this tenant have finished.
        var cariPull = sp.GetRequiredService<MikroCariPullService>();
        foreach (var branchId in cariDue)
        {
            var r = await cariPull.RunAsync(branchId, "scheduled", ct).ConfigureAwait(false);
            if (r.IsSuccess)
                _logger.LogInformation("Tenant {TenantCode} Mikro cari çekme: +{Added} ~{Updated} ={Skipped} hata {Errors}", tenantCode, r.Value.AddedCount, r.Value.UpdatedCount, r.Value.SkippedCount, r.Value.ErrorCount);
            else
                _logger.LogWarning("Tenant {TenantCode} Mikro cari çekme atlandı: {Error}", tenantCode, r.Error.Message);
        }
    }
}
