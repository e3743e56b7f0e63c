/*
 * Plugs the Yemeksepeti channel into the shared platform order flow by passing every dependency
 * straight to the base service, which does the order handling. It adds a Turkish message for a
 * failed accept command, and a helper that derives cancellation IDs from a purpose and an order
 * token under the fixed "yemeksepeti" key, so the same pair always yields the same ID.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Sales;
using Pellenex.Integrations.Mikro.Settings;
using Pellenex.Integrations.Platform;
using Pellenex.Integrations.Platform.Orders;
using Pellenex.Integrations.Platform.Persistence;
using Microsoft.Extensions.Logging;

namespace Pellenex.Integrations.Yemeksepeti.Orders;

/// <summary>
/// YS order service: <see cref="PlatformOrderService"/> default behaviour over the YS channel.
/// </summary>
public sealed class YemeksepetiOrderService : PlatformOrderService
{
    /// <summary>
    /// The Turkish text says the accept did not reach Yemeksepeti, that the order and sale are left
    /// standing, and to check the order in the Yemeksepeti panel.
    /// </summary>
    public const string AcceptCommandFailedMessage = "Kabul Yemeksepeti'ne iletilemedi; sipariş ve satış duruyor. Siparişi Yemeksepeti panelinden kontrol edin.";

    /// <summary>
    /// Requiring a YemeksepetiChannel rather than a general channel ties this service to
    /// Yemeksepeti.
    /// </summary>
    public YemeksepetiOrderService(
        YemeksepetiChannel channel,
        IUnitOfWork uow,
        PlatformStore store,
        ISecretProtector protector,
        IClock clock,
        IPosSession session,
        IProductRepository products,
        ISaleRepository sales,
        OpenOrAppendSaleService appender,
        CloseSaleWithPaymentService closer,
        ILogger<YemeksepetiOrderService> logger)
        : base(channel, uow, store, protector, clock, session, products, sales, appender, closer, logger)
    {
    }

    /// <summary>Stable UUID for a cancellation (see <see cref="PlatformIds.Deterministic"/>).</summary>
    public static Guid DeterministicId(string purpose, string token) => PlatformIds.Deterministic("yemeksepeti", purpose, token);
}
