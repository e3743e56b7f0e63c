using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Services.Sales;
using Pellenex.Integrations.Platform;
using Pellenex.Integrations.Platform.Orders;
using Pellenex.Integrations.Platform.Persistence;
using Pellenex.Integrations.Yemeksepeti.Settings;
using Microsoft.Extensions.Logging;

namespace Pellenex.Integrations.Yemeksepeti.Orders;

/// <summary>
/// YS cyclic order refresh: thin subclass of <see cref="PlatformSyncService"/>.
/// </summary>
public sealed class YemeksepetiSyncService : PlatformSyncService
{
    /// <summary>
    /// The channel is kept with its concrete type because PollEventsAsync needs its
    /// Yemeksepeti-specific method. The base class receives the same instance.
    /// </summary>
    private readonly YemeksepetiChannel _channel;

    /// <summary>Delta-event page size (doc maximum 50).</summary>
    public const int EventPageSize = 50;

    /// <summary>Maximum failures tolerated for the same event.</summary>
    public const int MaxEventFailures = 5;

    /// <summary>
    /// No behaviour is overridden. Apart from event polling, the sync runs entirely in the base
    /// class.
    /// </summary>
    public YemeksepetiSyncService(
        IUnitOfWork uow,
        PlatformStore store,
        IClock clock,
        SaleOrderService saleOrders,
        YemeksepetiChannel channel,
        ILogger<YemeksepetiSyncService> logger)
        : base(uow, store, clock, saleOrders, channel, logger)
    {
        _channel = channel;
    }

    /// <summary>Polls the channel's delta events.</summary>
    public Task PollEventsAsync(YemeksepetiSettings s, CancellationToken ct = default) => _channel.PollEventsAsync(s, ct);
}
