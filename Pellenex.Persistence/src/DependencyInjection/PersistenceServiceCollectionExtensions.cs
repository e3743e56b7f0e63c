/*
 * Registers the persistence layer with a host's dependency injection container in a single call.
 * It first runs DapperBootstrap.Configure and binds PersistenceOptions to the "Persistence"
 * configuration section. It then registers the infrastructure services: connections, unit of work,
 * outbox, idempotency, migrations, tenant provisioning, sync and install info. A long run of
 * repository interface-to-implementation pairs follows. Almost every service is scoped, so each
 * scope builds its own instance of each. The two TryAddSingleton defaults give way to any
 * registration the host makes for the same interface before this call.
 */
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Abstractions.Sync;
using Pellenex.Persistence.Connections;
using Pellenex.Persistence.Idempotency;
using Pellenex.Persistence.Installation;
using Pellenex.Persistence.Migrations;
using Pellenex.Persistence.Options;
using Pellenex.Persistence.Outbox;
using Pellenex.Persistence.Realtime;
using Pellenex.Persistence.Repositories;
using Pellenex.Persistence.Sync;
using Pellenex.Persistence.UnitOfWork;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace Pellenex.Persistence.DependencyInjection;

/// <summary>
/// Wires <c>Pellenex.Persistence</c> into a host's service container.
/// </summary>
public static class PersistenceServiceCollectionExtensions
{
    /// <summary>
    /// Registers persistence services bound to the configuration's
    /// <c>Persistence</c> section.
    /// </summary>
    public static IServiceCollection AddPellenexPersistence(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // This runs while services are being registered, not when one is resolved, so its effect
        // is in place before any service registered here is built. Calling AddPellenexPersistence
        // twice runs it twice.
        DapperBootstrap.Configure();

        // GetSection returns an empty section rather than null when "Persistence" is absent, so
        // binding then leaves every PersistenceOptions property at its default. The bind runs each
        // time the options system creates an instance, not here.
        var section = configuration.GetSection("Persistence");
        services.AddOptions<PersistenceOptions>()
            .Configure(opts => section.Bind(opts));

        // Scoped, so every service resolved within one scope that asks for a connection factory
        // gets the same factory instance.
        services.AddScoped<INpgsqlConnectionFactory, NpgsqlConnectionFactory>();
        // This is registered under its concrete type, so consumers must ask for
        // PendingRealtimeEnvelopes itself. Whatever it holds is shared by all services in the
        // scope and is dropped when the scope is disposed.
        services.AddScoped<PendingRealtimeEnvelopes>();
        // The type is qualified because inside Pellenex.Persistence the bare name UnitOfWork
        // resolves to the Pellenex.Persistence.UnitOfWork namespace rather than to the class.
        services.AddScoped<IUnitOfWork, UnitOfWork.UnitOfWork>();
        services.AddScoped<IOutboxEnqueuer, OutboxEnqueuer>();
        // AddScoped appends rather than replaces. Calling this method twice leaves duplicate
        // registrations, and a single-service resolve returns the last one added.
        services.AddScoped<IIdempotencyStore, DapperIdempotencyStore>();

        // TryAddSingleton adds the no-op broadcaster only when no IRealtimeBroadcaster is
        // registered yet. A host supplying a real one must register it before calling this method,
        // or replace it afterwards.
        services.TryAddSingleton<IRealtimeBroadcaster, NoOpRealtimeBroadcaster>();

        // MigrationRunner and TenantProvisioner are registered by concrete type and are scoped.
        // Startup code has to create a scope to resolve them, because resolving scoped services
        // from the root provider fails when scope validation is on.
        services.AddScoped<MigrationRunner>();
        services.AddScoped<TenantProvisioner>();

        // The sync stores and credential, reconciliation and baseline stores are scoped like the
        // repositories, so all of them resolved in one scope receive the same scoped dependencies.
        services.AddScoped<ISyncStore, SyncStore>();
        services.AddScoped<ISyncBranchCredentialStore, SyncBranchCredentialStore>();
        services.AddScoped<ISyncReconciliationStore, SyncReconciliationStore>();
        services.AddScoped<ISyncBaselineStore, SyncBaselineStore>();

        // The factory runs on first resolution, not here. It prefers the container's own
        // IConfiguration and falls back to the configuration passed to this method when none is
        // registered. Being a singleton, the node info built then is reused for the container's
        // whole lifetime.
        services.TryAddSingleton<ISyncNodeInfo>(sp =>
            ConfigurationSyncNodeInfo.From(sp.GetService<IConfiguration>() ?? configuration));

        // Branch-facing sync services: the HQ branch store, the status publisher and the
        // per-branch menu override repository.
        services.AddScoped<IHqBranchStore, HqBranchStore>();
        services.AddScoped<ISyncBranchStatusPublisher, SyncBranchStatusPublisher>();
        services.AddScoped<IBranchMenuOverrideRepository, BranchMenuOverrideRepository>();

        // Registered by concrete type, so callers must request InstallInfoWriter directly rather
        // than through an interface.
        services.AddScoped<InstallInfoWriter>();

        // From here on, each line maps one application repository interface to its implementation,
        // all scoped. Any repository that depends on INpgsqlConnectionFactory or IUnitOfWork
        // receives the scope's single instance. Order does not matter between distinct interfaces,
        // only among duplicates of the same one.
        services.AddScoped<IProductRepository, ProductRepository>();
        services.AddScoped<IBarcodeRepository, BarcodeRepository>();
        services.AddScoped<IReferenceProductRepository, ReferenceProductRepository>();
        services.AddScoped<ICategoryRepository, CategoryRepository>();
        services.AddScoped<IProductPanelRepository, ProductPanelRepository>();
        services.AddScoped<IModifierGroupRepository, ModifierGroupRepository>();
        services.AddScoped<IModifierOptionRepository, ModifierOptionRepository>();
        services.AddScoped<IProductModifierGroupRepository, ProductModifierGroupRepository>();
        services.AddScoped<ISaleItemModifierRepository, SaleItemModifierRepository>();
        services.AddScoped<IComboGroupRepository, ComboGroupRepository>();
        services.AddScoped<IComboOptionRepository, ComboOptionRepository>();
        services.AddScoped<ITimedPriceRuleRepository, TimedPriceRuleRepository>();
        services.AddScoped<ICatalogTranslationRepository, CatalogTranslationRepository>();
        services.AddScoped<IProductFoodInfoRepository, ProductFoodInfoRepository>();
        services.AddScoped<IMenuLanguageSettingsRepository, MenuLanguageSettingsRepository>();
        services.AddScoped<IPaymentMethodRepository, PaymentMethodRepository>();
        services.AddScoped<IUnitRepository, UnitRepository>();
        services.AddScoped<ITaxRepository, TaxRepository>();
        services.AddScoped<IPriceListRepository, PriceListRepository>();
        services.AddScoped<IPriceRepository, PriceRepository>();
        services.AddScoped<IProductAvailabilityRepository, ProductAvailabilityRepository>();
        services.AddScoped<IMenuPublicationRepository, MenuPublicationRepository>();
        services.AddScoped<IMenuCatalogRepository, MenuCatalogRepository>();
        services.AddScoped<IQrMenuTokenRepository, QrMenuTokenRepository>();
        services.AddScoped<IQrMenuThemeRepository, QrMenuThemeRepository>();
        services.AddScoped<IQrOrderRepository, QrOrderRepository>();
        services.AddScoped<ITableCallRepository, TableCallRepository>();
        services.AddScoped<IRestaurantReadinessRepository, RestaurantReadinessRepository>();
        services.AddScoped<IWarehouseRepository, WarehouseRepository>();
        services.AddScoped<IStockLevelRepository, StockLevelRepository>();
        services.AddScoped<IStockMovementRepository, StockMovementRepository>();
        services.AddScoped<IStockCountRepository, StockCountRepository>();
        services.AddScoped<IStockCountItemRepository, StockCountItemRepository>();
        // Sale, payment, refund and adjustment repositories. Being scoped, they share one scope's
        // unit of work with any other service that takes IUnitOfWork.
        services.AddScoped<ISaleRepository, SaleRepository>();
        services.AddScoped<ISaleOrderRepository, SaleOrderRepository>();
        services.AddScoped<ISaleHistoryRepository, SaleHistoryRepository>();
        services.AddScoped<ISaleItemRepository, SaleItemRepository>();
        services.AddScoped<IPaymentRepository, PaymentRepository>();
        services.AddScoped<IRefundRepository, RefundRepository>();
        services.AddScoped<IRefundItemRepository, RefundItemRepository>();
        services.AddScoped<IAdjustmentReasonRepository, AdjustmentReasonRepository>();
        services.AddScoped<ISaleItemAdjustmentRepository, SaleItemAdjustmentRepository>();
        services.AddScoped<IActionApprovalRepository, ActionApprovalRepository>();
        services.AddScoped<IReportingRepository, ReportingRepository>();
        services.AddScoped<ISalesHeatmapRepository, SalesHeatmapRepository>();
        services.AddScoped<IReportSettingsRepository, ReportSettingsRepository>();
        services.AddScoped<IWebMenuSettingsRepository, WebMenuSettingsRepository>();
        services.AddScoped<IMenuDesignRepository, MenuDesignRepository>();
        services.AddScoped<IMenuDesignAssetRepository, MenuDesignAssetRepository>();
        services.AddScoped<IKioskSettingsRepository, KioskSettingsRepository>();
        services.AddScoped<IScreenContentRepository, ScreenContentRepository>();
        services.AddScoped<IGiftCardRepository, GiftCardRepository>();
        services.AddScoped<IBusinessProfileRepository, BusinessProfileRepository>();
        services.AddScoped<IRememberTokenRepository, RememberTokenRepository>();
        // Fiscal repositories for transactions, TSM, devices, catalog and section maps.
        services.AddScoped<IFiscalTransactionRepository, FiscalTransactionRepository>();
        services.AddScoped<IFiscalTsmRepository, FiscalTsmRepository>();
        services.AddScoped<IFiscalDeviceRepository, FiscalDeviceRepository>();
        services.AddScoped<IFiscalCatalogRepository, FiscalCatalogRepository>();
        services.AddScoped<IFiscalSectionMapRepository, FiscalSectionMapRepository>();
        services.AddScoped<IShiftCloseCheckRepository, ShiftCloseCheckRepository>();
        // Cash session, split, movement, drawer event and tip repositories used around shift
        // handling.
        services.AddScoped<ICashSessionRepository, CashSessionRepository>();
        services.AddScoped<ICashSessionSplitRepository, CashSessionSplitRepository>();
        services.AddScoped<ICashMovementRepository, CashMovementRepository>();
        services.AddScoped<ICashDrawerEventRepository, CashDrawerEventRepository>();
        services.AddScoped<ISaleTipRepository, SaleTipRepository>();
        services.AddScoped<ICurrencyRateRepository, CurrencyRateRepository>();
        services.AddScoped<ITableDraftRepository, TableDraftRepository>();
        services.AddScoped<ITerminalRepository, TerminalRepository>();
        services.AddScoped<IUserRepository, UserRepository>();
        services.AddScoped<IDeviceRepository, DeviceRepository>();
        services.AddScoped<IDraftTakeoverRepository, DraftTakeoverRepository>();
        services.AddScoped<ITableVisitRepository, TableVisitRepository>();
        services.AddScoped<IReservationRepository, ReservationRepository>();
        services.AddScoped<IWaitlistRepository, WaitlistRepository>();
        services.AddScoped<ILoyaltyLedgerRepository, LoyaltyLedgerRepository>();
        services.AddScoped<ILoyaltyProgramRepository, LoyaltyProgramRepository>();
        services.AddScoped<ICustomerConsentRepository, CustomerConsentRepository>();
        services.AddScoped<ICampaignRepository, CampaignRepository>();
        services.AddScoped<ISaleDiscountRepository, SaleDiscountRepository>();
        services.AddScoped<ISaleItemTransferRepository, SaleItemTransferRepository>();
        services.AddScoped<IBillGroupRepository, BillGroupRepository>();
        // Recipe, consumption, waste, production run and portion cost repositories for inventory
        // costing.
        services.AddScoped<IRecipeRepository, RecipeRepository>();
        services.AddScoped<ISaleItemConsumptionRepository, SaleItemConsumptionRepository>();
        services.AddScoped<IStockWasteRepository, StockWasteRepository>();
        services.AddScoped<IProductionRunRepository, ProductionRunRepository>();
        services.AddScoped<IPortionCostReportRepository, PortionCostReportRepository>();
        services.AddScoped<IServiceReportRepository, ServiceReportRepository>();
        services.AddScoped<IWaiterReportRepository, WaiterReportRepository>();
        services.AddScoped<IDevicePairingCodeRepository, DevicePairingCodeRepository>();
        // Customer, supplier, purchase invoice and income or expense repositories.
        services.AddScoped<ICustomerRepository, CustomerRepository>();
        services.AddScoped<ICustomerPaymentRepository, CustomerPaymentRepository>();
        services.AddScoped<ICustomerBalanceAdjustmentRepository, CustomerBalanceAdjustmentRepository>();
        services.AddScoped<ISupplierRepository, SupplierRepository>();
        services.AddScoped<IPurchaseInvoiceRepository, PurchaseInvoiceRepository>();
        services.AddScoped<IPurchaseInvoiceItemRepository, PurchaseInvoiceItemRepository>();
        services.AddScoped<ISupplierPaymentRepository, SupplierPaymentRepository>();
        services.AddScoped<IIncomeExpenseTypeRepository, IncomeExpenseTypeRepository>();
        services.AddScoped<IIncomeExpenseEntryRepository, IncomeExpenseEntryRepository>();
        services.AddScoped<IBranchRepository, BranchRepository>();
        services.AddScoped<ITableRepository, TableRepository>();
        services.AddScoped<ICourierRepository, CourierRepository>();
        services.AddScoped<ICustomerAddressRepository, CustomerAddressRepository>();
        // Kitchen ticket, workflow, routing and station repositories, followed by printer, print
        // job and receipt template repositories.
        services.AddScoped<IKitchenTicketRepository, KitchenTicketRepository>();
        services.AddScoped<IKitchenTicketItemRepository, KitchenTicketItemRepository>();
        services.AddScoped<IKitchenWorkflowRepository, KitchenWorkflowRepository>();
        services.AddScoped<IKitchenRoutingRepository, KitchenRoutingRepository>();
        services.AddScoped<IKitchenStationRepository, KitchenStationRepository>();
        services.AddScoped<IPrinterRepository, PrinterRepository>();
        services.AddScoped<IPrintJobRepository, PrintJobRepository>();
        services.AddScoped<IReceiptTemplateRepository, ReceiptTemplateRepository>();

        // Returning the same collection lets hosts chain further registrations, including
        // replacements for the defaults registered above.
        return services;
    }
}
