/*
 * Binds the shared platform order and sync services to the Trendyol channel. Both constructors
 * forward every dependency unchanged to their base classes and add no behavior, so all order
 * handling and syncing logic lives in PlatformOrderService and PlatformSyncService. The
 * Trendyol-specific part is the TrendyolChannel instance each one passes on, together with a
 * PlatformStore.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Sales;
using Pellenex.Integrations.Mikro.Settings;
using Pellenex.Integrations.Platform.Orders;
using Pellenex.Integrations.Platform.Persistence;
using Microsoft.Extensions.Logging;

namespace Pellenex.Integrations.Trendyol.Orders;

/// <summary>
/// Trendyol kanalı için platform sipariş servisi.
/// </summary>
public sealed class TrendyolOrderService : PlatformOrderService
{
    public TrendyolOrderService(
        TrendyolChannel channel, IUnitOfWork uow, PlatformStore store, ISecretProtector protector,
        IClock clock, IPosSession session, IProductRepository products, ISaleRepository sales,
        OpenOrAppendSaleService appender, CloseSaleWithPaymentService closer, ILogger<TrendyolOrderService> logger)
        : base(channel, uow, store, protector, clock, session, products, sales, appender, closer, logger)
    {
    }
}

/// <summary>
/// Sync counterpart of TrendyolOrderService; it needs a SaleOrderService rather than the sale open,
/// append and close services.
/// </summary>
public sealed class TrendyolSyncService : PlatformSyncService
{
    public TrendyolSyncService(
        IUnitOfWork uow, PlatformStore store, IClock clock, SaleOrderService saleOrders,
        TrendyolChannel channel, ILogger<TrendyolSyncService> logger)
        : base(uow, store, clock, saleOrders, channel, logger)
    {
    }
}
