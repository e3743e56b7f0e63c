/*
 * Runs the durable print queue as a hosted background loop that visits every tenant in the
 * registry on each pass, beginning a background tenant scope around that tenant's work. Each
 * tenant pass does three things in order: it probes printers that are due, recovers jobs left in
 * the sending state, and then claims queued jobs and dispatches them one by one through
 * PrintJobDispatcher. Database work is split into short, separate unit-of-work sessions created
 * from the scope factory, so no transaction stays open while a printer is contacted. Health
 * transitions from both probing and dispatching are published through PrinterHealthNotifier.
 */
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Printing;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Abstractions.Tenancy;
using Pellenex.Application.Services.Printing;
using Pellenex.Domain.Printing;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace Pellenex.Api.Printing;

/// <summary>
/// Kalıcı basım kuyruğunu tüm tenant'lar üzerinde çalıştırır: belirsiz kayıtları kurtarır, atomik olarak işleri alır ve yazıcıya gönderir.
/// Yazıcı yoklama ve yedeğe yönlendirme de bu arka plan döngüsündedir.
/// </summary>
public sealed class PrintJobWorker : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly ITenantRegistry _registry;
    private readonly IBackgroundTenantScope _backgroundTenant;
    private readonly IOptions<PrintingWorkerOptions> _options;
    private readonly PrintJobDispatcher _dispatcher;
    /// <summary>
    /// Injected into a hosted service and kept for the worker's lifetime, so printer health state
    /// carries over from one pass to the next.
    /// </summary>
    private readonly PrinterHealthRegistry _health;
    private readonly IPrinterProbe _probe;
    private readonly PrinterHealthNotifier _notifier;
    private readonly ILogger<PrintJobWorker> _logger;

    public PrintJobWorker(IServiceScopeFactory scopes, ITenantRegistry registry, IBackgroundTenantScope backgroundTenant, IOptions<PrintingWorkerOptions> options, PrintJobDispatcher dispatcher, PrinterHealthRegistry health, IPrinterProbe probe, PrinterHealthNotifier notifier, ILogger<PrintJobWorker> logger)
    {
        _scopes = scopes;
        _registry = registry;
        _backgroundTenant = backgroundTenant;
        _options = options;
        _dispatcher = dispatcher;
        _health = health;
        _probe = probe;
        _notifier = notifier;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var options = _options.Value;
        // When disabled, the method returns at once, so no recovery, probing or sending happens
        // for any tenant.
        if (!options.Enabled)
        {
            _logger.LogInformation("Kalıcı basım çalışanı yapılandırmayla kapalı.");
            return;
        }

        // Recovery runs per tenant at startup, before the first claim, and again on every pass.
        // Jobs stuck in sending are handled before new work is taken.
        await ForEachTenantAsync((_, ct) => RecoverAsync(ct), stoppingToken).ConfigureAwait(false);
        // The loop ends when stopping is requested, and a cancellation that fires during the delay
        // below also breaks out of it.
        while (!stoppingToken.IsCancellationRequested)
        {
            // Yoklama basım döngüsüyle aynı turda: sadece vadesi gelen yazıcılar yoklanır.
            await ForEachTenantAsync(async (tenant, ct) =>
            {
                // These three steps share one action, so an exception in probing skips recovery
                // and claiming for that tenant on this pass; ForEachTenantAsync logs it and moves
                // on to the next tenant.
                await ProbeDownPrintersAsync(tenant, ct).ConfigureAwait(false);
                await RecoverAsync(ct).ConfigureAwait(false);
                await ProcessTenantAsync(ct).ConfigureAwait(false);
            }, stoppingToken).ConfigureAwait(false);
            try
            {
                // The delay is clamped to at least one second, so a PollSeconds of 0 or a negative
                // value gives a 1-second wait instead of a busy loop.
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, options.PollSeconds)), stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task ForEachTenantAsync(Func<TenantRegistryEntry, CancellationToken, Task> action, CancellationToken ct)
    {
        // Tenants are visited one after another, so a slow tenant delays every tenant after it on
        // the same pass.
        foreach (var tenant in _registry.All)
        {
            if (ct.IsCancellationRequested)
            {
                break;
            }

            // The tenant context begun here is ended by the using block before the next tenant
            // starts.
            using (_backgroundTenant.Begin(tenant.Code))
            {
                try
                {
                    await action(tenant, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Tenant {TenantCode} basım döngüsü başarısız.", tenant.Code);
                }
            }
        }
    }

    private async Task RecoverAsync(CancellationToken ct)
    {
        await using var scope = _scopes.CreateAsyncScope();
        var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
        await uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var repo = scope.ServiceProvider.GetRequiredService<IPrintJobRepository>();
            // Recovery commits in its own short transaction. The current time and a 2-minute span
            // are passed together so the repository can decide which sending jobs count as stale.
            var recovered = await repo.RecoverStaleSendingAsync(DateTime.UtcNow, TimeSpan.FromMinutes(2), ct).ConfigureAwait(false);
            await uow.CommitAsync(ct).ConfigureAwait(false);
            if (recovered.Count > 0)
            {
                _logger.LogWarning("{Count} belirsiz basım işi kurtarıldı.", recovered.Count);
            }
        }
        catch
        {
            // Rollback uses CancellationToken.None so it still runs when ct has already fired; the
            // exception is then rethrown for ForEachTenantAsync to handle.
            await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Yoklama vadesi gelmiş olan yazıcıları yoklar ve sağlık geçişlerini bildirir.</summary>
    private async Task ProbeDownPrintersAsync(TenantRegistryEntry tenant, CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        // The probe interval is clamped to at least 5 seconds, so a ProbeSeconds of 2 becomes 5.
        // The value of now is captured once and reused by DueForProbe and Forget.
        var due = this._health.DueForProbe(tenant.TenantId, now, TimeSpan.FromSeconds(Math.Max(5, this._options.Value.ProbeSeconds)));
        if (due.Count == 0)
        {
            return;
        }

        var transitions = new List<PrinterHealthTransition>();
        foreach (var entry in due)
        {
            var printer = await this.LoadPrinterAsync(entry.PrinterId, ct).ConfigureAwait(false);
            if (printer is null || !printer.IsActive)
            {
                // Silinmiş/pasif: izlemede tutmanın anlamı yok.
                var removal = this._health.Forget(entry.PrinterId, now);
                if (removal is not null)
                {
                    transitions.Add(removal);
                }

                continue;
            }

            var reachable = await this._probe.ProbeAsync(printer.Transport, printer.Target, printer.Port, ct).ConfigureAwait(false);

            // RecordProbe gets a fresh timestamp instead of now, because the probe call can take
            // time.
            var transition = this._health.RecordProbe(printer, reachable, DateTime.UtcNow);
            if (transition is not null)
            {
                transitions.Add(transition);
            }
        }

        // Transitions are gathered and published in a single call after all due printers are
        // handled. If a load or probe throws, the transitions gathered so far are not published.
        await this._notifier.PublishAsync(transitions, ct).ConfigureAwait(false);
    }

    private async Task ProcessTenantAsync(CancellationToken ct)
    {
        await using var scope = this._scopes.CreateAsyncScope();
        var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
        await uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        List<PrintJob> jobs;
        try
        {
            var repo = scope.ServiceProvider.GetRequiredService<IPrintJobRepository>();
            // Claiming runs in its own committed transaction before any sending, with the current
            // time and 10 passed to the repository. The claimed jobs are copied into a list before
            // the commit.
            var claimed = await repo.ClaimQueuedAsync(DateTime.UtcNow, 10, ct).ConfigureAwait(false);
            jobs = [.. claimed];
            await uow.CommitAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }

        foreach (var job in jobs)
        {
            try
            {
                await this.SendOneAsync(job, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                this._logger.LogError(ex, "Basım işi {JobId} gönderilemedi.", job.Id);
            }
        }
    }

    private async Task SendOneAsync(PrintJob claimed, CancellationToken ct)
    {
        // Gönderim dış bir işlem (yazıcıya bağlantı) olduğundan uzun süren DB transaction'ı tutulmaz:
        // hedef yazıcılar ayrı, kısa bir oturumda okunur.
        Printer? assigned = null;
        Printer? fallback = null;
        // Without a PrinterId, both assigned and fallback stay null, and the dispatcher receives
        // neither printer.
        if (claimed.PrinterId is not null)
        {
            await using var readScope = this._scopes.CreateAsyncScope();
            var readUow = readScope.ServiceProvider.GetRequiredService<IUnitOfWork>();
            await readUow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
            try
            {
                var printers = readScope.ServiceProvider.GetRequiredService<IPrinterRepository>();
                assigned = await printers.GetByIdAsync(claimed.PrinterId.Value, ct).ConfigureAwait(false);
                // A fallback is looked up only for a job that has not already been redirected. If
                // FallbackFromPrinterId is set, fallbackId is null and no second fallback printer
                // is loaded.
                var fallbackId = claimed.FallbackFromPrinterId is null ? assigned?.FallbackPrinterId : null;
                if (fallbackId is not null)
                {
                    fallback = await printers.GetByIdAsync(fallbackId.Value, ct).ConfigureAwait(false);
                }
            }
            finally
            {
                // This session only reads, so it is always rolled back, including after an error.
                await readUow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            }
        }

        var options = this._options.Value;
        var result = await this._dispatcher.DispatchAsync(
            claimed,
            assigned,
            fallback,
            new PrintDispatchSettings(options.MaxAttempts, options.FailoverAfterConnectFailures),
            DateTime.UtcNow,
            ct).ConfigureAwait(false);
        // The state that dispatch left on claimed is written back by loading a fresh row in a new
        // session and copying these fields onto it.
        await SaveResultAsync(claimed.Id, job =>
        {
            job.Status = claimed.Status;
            job.PrinterId = claimed.PrinterId;
            job.FallbackFromPrinterId = claimed.FallbackFromPrinterId;
            job.Payload = claimed.Payload;
            job.AttemptCount = claimed.AttemptCount;
            job.NextAttemptAtUtc = claimed.NextAttemptAtUtc;
            job.SentAtUtc = claimed.SentAtUtc;
            job.LastError = claimed.LastError;
        }, ct).ConfigureAwait(false);
        // Redirection is logged only when the assigned printer was loaded, because the message
        // uses its name.
        if (result.Redirected && assigned is not null)
        {
            this._logger.LogInformation("Basım işi {JobId} asıl yazıcı {Primary} yerine yedeğe yönlendi.", claimed.Id, assigned.Name);
        }

        // Dispatch transitions are published only after the job state has been saved; if the save
        // throws, they are not published.
        await this._notifier.PublishAsync(result.Transitions, ct).ConfigureAwait(false);
    }

    /// <summary>Yoklanacak yazıcıyı kısa, salt okunur bir oturumda okur.</summary>
    private async Task<Printer?> LoadPrinterAsync(Guid id, CancellationToken ct)
    {
        await using var scope = this._scopes.CreateAsyncScope();
        var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
        await uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            return await scope.ServiceProvider.GetRequiredService<IPrinterRepository>().GetByIdAsync(id, ct).ConfigureAwait(false);
        }
        finally
        {
            // This session exists only to read the printer, so it is always rolled back.
            await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }

    private async Task SaveResultAsync(Guid id, Action<PrintJob> update, CancellationToken ct)
    {
        await using var scope = this._scopes.CreateAsyncScope();
        var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
        await uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var repo = scope.ServiceProvider.GetRequiredService<IPrintJobRepository>();
            var current = await repo.GetByIdAsync(id, ct).ConfigureAwait(false);
            // A job that no longer exists at save time is dropped without logging: the transaction
            // is rolled back and the method returns.
            if (current is null)
            {
                await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                return;
            }

            update(current);
            await repo.UpdateAsync(current, ct).ConfigureAwait(false);
            await uow.CommitAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }
}
