/*
 * Registers routes at startup. MapPellenexApiEndpoints calls the feature groups' Map*Endpoints
 * extensions in alphabetical order and returns the same builder, so calls can be chained.
 * MapPellenexSignalRHubs mounts PellenexHub at the path from RealtimeServerOptions. The routes
 * themselves are defined in each group's own class; this file only decides which groups are
 * mapped.
 */
using Microsoft.Extensions.Options;
using Pellenex.Api.Endpoints;
using Pellenex.Api.Guest;
using Pellenex.Api.Operations;
using Pellenex.Api.Support;
using Pellenex.Api.WebMenu;
using Pellenex.Realtime.Hub;
using Pellenex.Realtime.Options;

namespace Pellenex.Api.Bootstrap;

/// <summary>
/// Maps every endpoint group of the API (LanCert, NetworkSettings and ServiceReport are mapped by
/// their parent groups) and the SignalR hub at RealtimeServerOptions.HubPath.
/// </summary>
public static class EndpointMapping
{
    /// <summary>
    /// A new group's routes exist only if its Map call is added here; the list is kept
    /// alphabetical.
    /// </summary>
    public static IEndpointRouteBuilder MapPellenexApiEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapAdminTenantEndpoints();
        app.MapAuthEndpoints();
        app.MapBillGroupEndpoints();
        app.MapBranchEndpoints();
        app.MapBusinessProfileEndpoints();
        app.MapCashDrawerEndpoints();
        app.MapCashSessionEndpoints();
        app.MapCatalogEndpoints();
        app.MapCourierEndpoints();
        app.MapCustomerEndpoints();
        app.MapDeviceEndpoints();
        app.MapFinanceEndpoints();
        app.MapFiscalEndpoints();
        app.MapGiftCardEndpoints();
        app.MapGuestMenuEndpoints();
        app.MapGuestOrderEndpoints();
        app.MapHqEndpoints();
        app.MapInventoryEndpoints();
        app.MapKioskEndpoints();
        app.MapKitchenEndpoints();
        app.MapLicenseEndpoints();
        app.MapLoyaltyEndpoints();
        app.MapMenuDesignEndpoints();
        app.MapMikroEndpoints();
        app.MapOrderEndpoints();
        app.MapPaymentMethodEndpoints();
        app.MapPosTerminalEndpoints();
        app.MapPriceListEndpoints();
        app.MapPrintingEndpoints();
        app.MapPurchasingEndpoints();
        app.MapQrMenuEndpoints();
        app.MapQrOrderEndpoints();
        app.MapReportSettingsEndpoints();
        app.MapReportingEndpoints();
        app.MapReservationEndpoints();
        app.MapRestoreEndpoints();
        app.MapSalesEndpoints();
        app.MapScreenContentEndpoints();
        app.MapSetupEndpoints();
        app.MapStockCostEndpoints();
        app.MapSupportEndpoints();
        app.MapSyncAdminEndpoints();
        app.MapSyncEndpoints();
        app.MapTableDraftEndpoints();
        app.MapTableEndpoints();
        app.MapTableVisitEndpoints();
        app.MapTipAndCurrencyEndpoints();
        app.MapTrendyolEndpoints();
        app.MapUpdateEndpoints();
        app.MapUserEndpoints();
        app.MapWaiterCandidateEndpoints();
        app.MapWebMenuEndpoints();
        app.MapYemeksepetiEndpoints();
        return app;
    }

    public static IEndpointRouteBuilder MapPellenexSignalRHubs(this IEndpointRouteBuilder app)
    {
        // The options are read once, when mapping runs, so the hub path in effect is the one
        // configured at startup.
        var realtime = app.ServiceProvider.GetRequiredService<IOptions<RealtimeServerOptions>>().Value;
        app.MapHub<PellenexHub>(realtime.HubPath);
        return app;
    }
}
