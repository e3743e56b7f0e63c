/*
 * Registers sync: options bound from the "Sync" configuration section, a typed HttpClient for
 * ISyncClient that gets its base address and identity headers from those options, and four hosted
 * background processors.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Pellenex.Application.Abstractions.Sync;
using Pellenex.Sync.Clients;
using Pellenex.Sync.Options;
using Pellenex.Sync.Processors;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pellenex.Sync.DependencyInjection;

public static class SyncServiceCollectionExtensions
{
    public static IServiceCollection AddPellenexSync(this IServiceCollection services, IConfiguration configuration)
    {
        var section = configuration.GetSection("Sync");
        // The binding runs when the options are first resolved, not at registration.
        services.AddOptions<SyncOptions>().Configure(o => section.Bind(o));

        services.AddHttpClient<ISyncClient, HttpSyncClient>((sp, http) =>
        {
            // IOptions keeps the first bound value, so configuration changes made later don't
            // reach clients created afterwards.
            var opts = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<SyncOptions>>().Value;
            // With no URL, BaseAddress stays unset and relative sync requests can't resolve.
            // IsReachableAsync checks the same option and reports the server as unreachable.
            if (!string.IsNullOrWhiteSpace(opts.ServerBaseUrl))
                http.BaseAddress = new Uri(opts.ServerBaseUrl);
            if (!string.IsNullOrWhiteSpace(opts.ApiKey))
                http.DefaultRequestHeaders.Add("X-Api-Key", opts.ApiKey);
            // Guid.Empty means no branch, so the header is left out.
            if (opts.BranchId != Guid.Empty)
                http.DefaultRequestHeaders.Add("X-Branch-Id", opts.BranchId.ToString());
            if (!string.IsNullOrWhiteSpace(opts.BranchKey))
                http.DefaultRequestHeaders.Add("X-Branch-Key", opts.BranchKey);
        });

        // The host starts hosted services in the order they are registered.
        services.AddHostedService<OutboxProcessor>();
        services.AddHostedService<InboxProcessor>();
        services.AddHostedService<SyncSummaryPublisher>();
        services.AddHostedService<SyncStatusPublisher>();

        return services;
    }
}
