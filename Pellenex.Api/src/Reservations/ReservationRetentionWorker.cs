/*
 * Runs two periodic reservation jobs, marking overdue reservations as no-shows and purging old
 * guest contact data, for each tenant in the registry, until the host stops. ExecuteAsync reads
 * the options once, picks a single loop tick, and on each pass decides separately whether each job
 * is due. For each tenant it opens that tenant's background scope, then runs each due job in its
 * own DI scope through RunStepAsync. RunStepAsync logs a failure for one tenant and step, and the
 * loop continues with the next step and tenant.
 */
namespace Pellenex.Api.Reservations;

using Pellenex.Application.Abstractions.Tenancy;
using Pellenex.Application.Services.Reservations;
using Microsoft.Extensions.Options;

/// <summary>
/// Rezervasyon arka plan çalışanı: süresi dolan rezervasyonları Gelmedi olarak işaretler ve eski
/// misafir iletişim bilgilerini temizler. Kayıttaki her kiracı için
/// <see cref="IBackgroundTenantScope.Begin"/> ile açılan ayrı kapsamda çalışır.
/// </summary>
public sealed class ReservationRetentionWorker : BackgroundService
{
    private readonly IServiceScopeFactory scopes;
    private readonly ITenantRegistry registry;
    private readonly IBackgroundTenantScope backgroundTenant;
    private readonly IOptions<ReservationRetentionOptions> options;
    private readonly ILogger<ReservationRetentionWorker> logger;

    public ReservationRetentionWorker(
        IServiceScopeFactory scopes,
        ITenantRegistry registry,
        IBackgroundTenantScope backgroundTenant,
        IOptions<ReservationRetentionOptions> options,
        ILogger<ReservationRetentionWorker> logger)
    {
        this.scopes = scopes;
        this.registry = registry;
        this.backgroundTenant = backgroundTenant;
        this.options = options;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Options are read once, so configuration changes take effect only after the worker
        // restarts.
        var opts = this.options.Value;
        var retention = opts.RetentionWorkerEnabled;
        var noShow = opts.AutoNoShowEnabled;
        if (!retention && !noShow)
        {
            this.logger.LogInformation(
                "Rezervasyon saklama / Gelmedi çalışanı yapılandırmayla kapalı.");
            return;
        }

        // Zero or negative intervals are clamped to one minute.
        var retentionInterval = TimeSpan.FromMinutes(Math.Max(1, opts.RetentionIntervalMinutes));
        var noShowInterval = TimeSpan.FromMinutes(Math.Max(1, opts.NoShowIntervalMinutes));
        // The loop wakes at the shorter interval of the enabled jobs. With the defaults (retention
        // 30, no-show 5), it ticks every 5 minutes.
        var tick = !retention ? noShowInterval
            : !noShow ? retentionInterval
            : (noShowInterval < retentionInterval ? noShowInterval : retentionInterval);

        DateTime? lastRetention = null;
        DateTime? lastNoShow = null;
        while (!stoppingToken.IsCancellationRequested)
        {
            var now = DateTime.UtcNow;
            // A job is due once its interval, minus one second of slack, has passed since it last
            // started. The slack covers a delay that wakes slightly early. An interval that is not
            // a multiple of the tick runs on the next tick after it elapses: 7 minutes with a
            // 5-minute tick gives a run every 10 minutes.
            var runRetention = retention && (lastRetention is null || now - lastRetention >= retentionInterval - TimeSpan.FromSeconds(1));
            var runNoShow = noShow && (lastNoShow is null || now - lastNoShow >= noShowInterval - TimeSpan.FromSeconds(1));
            if (runRetention)
            {
                // The timestamp is taken before any tenant runs. A failed run therefore still
                // waits a full interval before the next attempt.
                lastRetention = now;
            }

            if (runNoShow)
            {
                lastNoShow = now;
            }

            foreach (var tenant in this.registry.All)
            {
                if (stoppingToken.IsCancellationRequested)
                {
                    break;
                }

                // The tenant scope is disposed at the end of each iteration. Each step's DI scope
                // is created while it is open.
                using var _ = this.backgroundTenant.Begin(tenant.Code);
                if (runNoShow)
                {
                    await this.RunStepAsync(
                        tenant.Code,
                        "Gelmedi",
                        sp => sp.GetRequiredService<ReservationNoShowService>().RunAsync(opts.NoShowGraceMinutes, stoppingToken),
                        stoppingToken).ConfigureAwait(false);
                }

                if (runRetention)
                {
                    await this.RunStepAsync(
                        tenant.Code,
                        "saklama",
                        sp => sp.GetRequiredService<ReservationRetentionService>().RunAsync(opts.PiiRetentionDays, stoppingToken),
                        stoppingToken).ConfigureAwait(false);
                }
            }

            try
            {
                // The tick is counted from the end of the tenant pass, so time spent on the work
                // lengthens the cycle.
                await Task.Delay(tick, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Each call gets a fresh async DI scope, so scoped services are not shared between steps or
    /// tenants. Only cancellation caused by the stopping token is swallowed silently. Any other
    /// exception is logged with the tenant and step name and does not stop the worker.
    /// </summary>
    private async Task RunStepAsync(string tenantCode, string step, Func<IServiceProvider, Task> work, CancellationToken ct)
    {
        try
        {
            await using var scope = this.scopes.CreateAsyncScope();
            await work(scope.ServiceProvider).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Kapatma — hata değil.
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "Tenant {TenantCode} rezervasyon {Step} turu başarısız.", tenantCode, step);
        }
    }
}

public sealed class ReservationRetentionOptions
{
    public const string SectionName = "Reservations";

    /// <summary>Saklama temizliği çalışanını açar.</summary>
    public bool RetentionWorkerEnabled { get; set; } = true;

    /// <summary>
    /// Misafir iletişim bilgilerinin saklandığı gün sayısı; temizlik bu değerle çalıştırılır.
    /// </summary>
    public int PiiRetentionDays { get; set; } = 30;

    /// <summary>Çalışan bunun kadar dakikada bir <see cref="PiiRetentionDays"/> kuralını çalıştırır.</summary>
    public int RetentionIntervalMinutes { get; set; } = 30;

    /// <summary>
    /// If this and RetentionWorkerEnabled are both false, ExecuteAsync logs once and returns
    /// without looping.
    /// </summary>
    public bool AutoNoShowEnabled { get; set; } = true;

    /// <summary>Gelmedi işaretlemesi için beklenen süre (dakika).</summary>
    public int NoShowGraceMinutes { get; set; } = 30;

    /// <summary>
    /// Values below 1 are treated as one minute by the worker.
    /// </summary>
    public int NoShowIntervalMinutes { get; set; } = 5;
}
