using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Pellenex.Infrastructure.Updates;

/// <summary>
/// Checks the update feed periodically and lets the update service drive the
/// download/verify/apply flow.
/// </summary>
public sealed class UpdateWorker : BackgroundService
{
    private readonly UpdateService _updates;
    private readonly IOptions<UpdateOptions> _options;
    private readonly ILogger<UpdateWorker> _logger;

    public UpdateWorker(UpdateService service, IOptions<UpdateOptions> options,
        ILogger<UpdateWorker> logger)
    {
        _updates = service;
        _options = options;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // With updates disabled the worker returns at once and never calls Initialize.
        if (!_options.Value.Enabled) return;

        try
        {
            // Initialize runs inside the try, so a failure here is swallowed like any loop
            // failure.
            _updates.Initialize();

            // The host has not finished booting when the worker first runs;
            // downloading a package over a slow line at that moment only
            // competes with startup I/O.
            await Task.Delay(TimeSpan.FromMinutes(Math.Max(0, _options.Value.InitialDelayMinutes)),
                stoppingToken).ConfigureAwait(false);

            // Intervals below one hour are raised to one, so a configured 0 still checks hourly.
            var interval = TimeSpan.FromHours(Math.Max(1, _options.Value.CheckIntervalHours));
            // MinValue makes the first pass check as soon as the initial delay ends.
            var nextCheck = DateTime.MinValue;

            while (!stoppingToken.IsCancellationRequested)
            {
                if (DateTime.UtcNow >= nextCheck)
                {
                    await _updates.CheckAsync(manual: false, stoppingToken).ConfigureAwait(false);
                    nextCheck = DateTime.UtcNow + interval;
                }

                // Processing runs on every pass, not only after a check, so queued work keeps
                // moving between hourly checks.
                await _updates.ProcessAsync(stoppingToken).ConfigureAwait(false);
                await _updates.WaitForWorkAsync(TimeSpan.FromSeconds(30), stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Deliberately swallowed: a crash here must never take the POS
            // shell down with it. The next launch retries.
            _logger.LogDebug("Güncelleme döngüsü durdu ({Type}).", ex.GetType().Name);
        }
    }
}
