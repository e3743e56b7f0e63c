/*
 * Registers the application layer's services in a Microsoft dependency-injection container through
 * one extension method, which returns the same collection for chaining. Most services are scoped,
 * so each DI scope builds its own instance and drops it when the scope is disposed. Five are
 * singletons that every scope shares for the provider's lifetime. Registering only records
 * descriptors: a constructor runs when its type is first resolved and its dependencies are looked
 * up then, so the order of these lines does not set construction order. Two options types become
 * resolvable, one interface is mapped to an implementation, and every other service is registered
 * under its own concrete class.
 */
using Pellenex.Application.Fiscal;
using Pellenex.Application.Services.MenuDesigns;
using Pellenex.Application.Services.Ai;
using Pellenex.Application.Services.Screens;
using Pellenex.Application.Services.Cash;
using Pellenex.Application.Services.Catalog;
using Pellenex.Application.Services.Identity;
using Pellenex.Application.Services.Inventory;
using Pellenex.Application.Services.Devices;
using Pellenex.Application.Services.Documents;
using Pellenex.Application.Services.Finance;
using Pellenex.Application.Services.GiftCards;
using Pellenex.Application.Services.Idempotency;
using Pellenex.Application.Services.Kiosk;
using Pellenex.Application.Services.Kitchen;
using Pellenex.Application.Services.Loyalty;
using Pellenex.Application.Services.Parties;
using Pellenex.Application.Services.Printing;
using Pellenex.Application.Services.Purchasing;
using Pellenex.Application.Services.Reporting;
using Pellenex.Application.Services.Reservations;
using Pellenex.Application.Services.Sales;
using Pellenex.Application.Services.Sales.BillGroups;
using Pellenex.Application.Services.Setup;
using Pellenex.Application.Services.Tables;
using Microsoft.Extensions.DependencyInjection;

namespace Pellenex.Application.DependencyInjection;

/// <summary>
/// Extension methods must live in a static, non-generic class. This one holds no state, so calling
/// the method touches only the collection passed in.
/// </summary>
public static class ApplicationServiceCollectionExtensions
{
    /// <summary>
    /// Each AddScoped, AddSingleton or AddOptions call appends to the collection without checking
    /// what is already there. Calling this method twice registers every service twice. Resolving a
    /// single instance then uses the last descriptor, while resolving IEnumerable&lt;T&gt; yields
    /// both. Calling it on a null collection throws an ArgumentNullException from the first Add
    /// call.
    /// </summary>
    public static IServiceCollection AddPellenexApplication(this IServiceCollection services)
    {
        // A singleton is built once, from the root provider, and is then used by every scope at
        // once, so whatever it stores is seen by all callers. If its constructor took a scoped
        // service, that instance would outlive its scope. With scope validation enabled, the
        // container throws instead of allowing this.
        services.AddSingleton<MenuInfoCache>();
        // Construction is handed to ActivatorUtilities, which picks a constructor and fills its
        // parameters from the scope's provider. Because the lambda is registered with AddScoped,
        // it runs at most once per scope. The service type is inferred from the lambda's return
        // type, so consumers must ask for IssueKitchenTicketService itself. A missing constructor
        // dependency shows up only when the service is first resolved, not when the container
        // validates registrations at build time.
        services.AddScoped(sp => ActivatorUtilities.CreateInstance<IssueKitchenTicketService>(sp));
        // Plain AddScoped<T> lets the container choose T's constructor and resolve its parameters
        // directly. An unresolvable parameter throws at resolution, or at build time if validation
        // on build is enabled.
        services.AddScoped<KitchenTicketIssuer>();
        services.AddScoped<KitchenRouter>();
        services.AddScoped<UpdateKitchenItemStatusService>();
        services.AddScoped<AdvanceKitchenTicketService>();
        services.AddScoped<KitchenServiceHandoffService>();
        services.AddScoped<ReleaseKitchenItemService>();
        services.AddScoped<UndoKitchenReadyService>();
        services.AddScoped<AuthenticatePinService>();
        services.AddScoped<RememberLoginService>();
        services.AddScoped<CreatePairingCodeService>();
        services.AddScoped<PairDeviceService>();
        services.AddScoped<IssueDeviceTokenService>();
        services.AddScoped<DeviceLoginService>();
        services.AddScoped<RevokeDeviceService>();
        services.AddScoped<ListDeviceUsersService>();
        services.AddScoped<RecordDraftTakeoverService>();
        services.AddScoped<ListDraftTakeoversService>();
        // Services resolved within one scope share instances. If two services in one scope both
        // take a third scoped service, they receive the same object. A second scope gets a
        // different one, so state kept in a scoped service never crosses scopes.
        services.AddScoped<CheckoutSaleService>();
        services.AddScoped<ManualSaleEntryService>();
        services.AddScoped<PrepareFiscalCheckoutService>();
        services.AddScoped<PrepareFiscalSaleCloseService>();
        services.AddScoped<PrepareFiscalSalePartialService>();
        services.AddScoped<CloseRemainingFiscalService>();
        services.AddScoped<CompleteFiscalTransactionService>();
        services.AddScoped<CancelFiscalTransactionService>();
        services.AddScoped<ResolveFiscalTransactionService>();
        services.AddScoped<ListOpenFiscalTransactionsService>();
        services.AddScoped<GetFiscalTransactionService>();
        services.AddScoped<SyncFiscalDeviceService>();
        services.AddScoped<ApproveFiscalAgentKeyService>();
        services.AddScoped<FiscalSettingsService>();
        services.AddScoped<FiscalSectionCoverageService>();
        services.AddScoped<FiscalSectionMapService>();
        services.AddScoped<ServiceChargeSync>();
        services.AddScoped<ServiceChargeWaiverService>();
        services.AddScoped<OpenOrAppendSaleService>();
        services.AddScoped<SaleOrderService>();
        services.AddScoped<KioskService>();
        services.AddScoped<CourierService>();
        services.AddScoped<CustomerAddressService>();
        services.AddScoped<CourierAccountService>();
        services.AddScoped<FireSaleItemsService>();
        services.AddScoped<CloseSaleWithPaymentService>();
        services.AddScoped<RecordSaleTipsService>();
        services.AddScoped<CurrencyRateService>();
        services.AddScoped<GetCommandStatusService>();
        services.AddScoped<GetSaleSnapshotService>();
        services.AddScoped<RequestBillService>();
        services.AddScoped<MoveSaleToTableService>();
        services.AddScoped<MergeSalesService>();
        services.AddScoped<MoveSaleItemsService>();
        services.AddScoped<TableVisitService>();
        services.AddScoped<ReservationService>();
        services.AddScoped<ReservationRetentionService>();
        services.AddScoped<ReservationNoShowService>();
        services.AddScoped<LoyaltyLedgerHooks>();
        services.AddScoped<GiftCardPaymentHooks>();
        services.AddScoped<GiftCardService>();
        services.AddScoped<LoyaltyService>();
        services.AddScoped<CampaignService>();
        services.AddScoped<ManualSaleDiscountService>();
        services.AddScoped<BillGroupService>();
        services.AddScoped<VoidSaleItemService>();
        services.AddScoped<CompSaleItemService>();
        services.AddScoped<VoidSaleService>();
        services.AddScoped<CreateActionApprovalService>();
        services.AddScoped<CreateRefundService>();
        services.AddScoped<GetRefundableSaleService>();
        services.AddScoped<GetSaleReceiptService>();
        services.AddScoped<BuildSaleReceiptBytesService>();
        services.AddScoped<PrintKitchenTicketService>();
        services.AddScoped<ReceiptTemplateStore>();
        // Printer scanning, printer health and print-job dispatch are shared
        // across requests.
        services.AddSingleton<NetworkPrinterScanner>();
        services.AddSingleton<PrinterHealthRegistry>();
        services.AddSingleton<PrintJobDispatcher>();
        // From here the registrations are scoped again. A scoped service may take any of the
        // singletons above in its constructor. The reverse needs the singleton to create its own
        // scope, for the reason noted on the first singleton.
        services.AddScoped<IssueSaleDocumentsService>();
        services.AddScoped<OpenShiftService>();
        services.AddScoped<ResolvePosTerminalService>();
        services.AddScoped<ClaimTerminalService>();
        services.AddScoped<ShiftAutoCloseService>();
        services.AddScoped<CloseShiftService>();
        services.AddScoped<SplitShiftService>();
        services.AddScoped<GetShiftSummaryService>();
        services.AddScoped<RecordCashMovementService>();
        services.AddScoped<RecordCashDrawerOpenService>();
        services.AddScoped<TableDraftService>();
        services.AddScoped<MenuDesignService>();
        services.AddScoped<MenuDesignAssetService>();
        services.AddScoped<ScreenContentService>();
        services.AddScoped<AiService>();
        services.AddScoped<ListCashMovementsService>();
        services.AddScoped<GetDailyReportService>();
        services.AddScoped<GetDashboardService>();
        services.AddScoped<GetSalesReportService>();
        services.AddScoped<GetHourlyHeatmapService>();
        services.AddScoped<GetProductReportService>();
        services.AddScoped<GetProductCorrelationReportService>();
        services.AddScoped<GetStockMovementReportService>();
        services.AddScoped<GetCashierReportService>();
        services.AddScoped<GetPaymentReportService>();
        services.AddScoped<GetEndOfDayReportService>();
        services.AddScoped<GetTaxReportService>();
        // Services that are only resolved as dependencies of other services are still registered.
        // The container cannot build a constructor parameter whose type has no descriptor.
        services.AddScoped<ReportPeriodResolver>();
        services.AddScoped<ReportSettingsService>();
        services.AddScoped<BusinessProfileService>();
        services.AddScoped<RenameTerminalService>();
        services.AddScoped<ListShiftsReportService>();
        services.AddScoped<CreateCustomerService>();
        services.AddScoped<ImportCustomersCsvService>();
        services.AddScoped<UpdateCustomerService>();
        services.AddScoped<ReceiveCustomerPaymentService>();
        services.AddScoped<AdjustCustomerBalanceService>();
        services.AddScoped<GetCustomerStatementService>();
        services.AddScoped<CreateSupplierService>();
        services.AddScoped<UpdateSupplierService>();
        services.AddScoped<CreatePurchaseInvoiceService>();
        services.AddScoped<PaySupplierService>();
        services.AddScoped<ListPurchaseInvoicesService>();
        services.AddScoped<GetPurchaseInvoiceService>();
        services.AddScoped<CreateIncomeExpenseTypeService>();
        services.AddScoped<UpdateIncomeExpenseTypeService>();
        services.AddScoped<CreateIncomeExpenseEntryService>();
        services.AddScoped<DeleteIncomeExpenseEntryService>();
        services.AddScoped<ListIncomeExpenseEntriesService>();
        services.AddScoped<CreateCategoryService>();
        services.AddScoped<UpdateCategoryService>();
        services.AddScoped<DeleteCategoryService>();
        services.AddScoped<CreateProductPanelService>();
        services.AddScoped<ModifierResolver>();
        services.AddScoped<ComboExpander>();
        services.AddScoped<TimedPriceEngine>();
        services.AddScoped<ListCombosService>();
        services.AddScoped<SetComboService>();
        services.AddScoped<DeleteComboService>();
        services.AddScoped<TimedPriceRuleService>();
        services.AddScoped<ListModifierGroupsService>();
        services.AddScoped<UpsertModifierGroupService>();
        services.AddScoped<DeleteModifierGroupService>();
        services.AddScoped<SetProductModifierGroupsService>();
        services.AddScoped<ConsumptionPolicyService>();
        services.AddScoped<RecipeService>();
        services.AddScoped<ModifierOptionRecipeLinesService>();
        services.AddScoped<GetSaleConsumptionService>();
        services.AddScoped<ConsumptionReconciliationService>();
        services.AddScoped<StockWasteService>();
        services.AddScoped<ProductionService>();
        services.AddScoped<PortionCostReportService>();
        services.AddScoped<ServiceTimesReportService>();
        services.AddScoped<ExceptionsReportService>();
        services.AddScoped<WaiterPerformanceReportService>();
        services.AddScoped<TableTurnoverReportService>();
        services.AddScoped<UpdateProductPanelService>();
        services.AddScoped<SetProductPanelProductsService>();
        services.AddScoped<DeleteProductPanelService>();
        services.AddScoped<CreatePaymentMethodService>();
        services.AddScoped<EnsureMealCardPaymentMethodsService>();
        services.AddScoped<UpdatePaymentMethodService>();
        services.AddScoped<DeletePaymentMethodService>();
        services.AddScoped<CreatePriceListService>();
        services.AddScoped<UpdatePriceListService>();
        services.AddScoped<DeletePriceListService>();
        services.AddScoped<SetPriceService>();
        services.AddScoped<UpsertProductService>();
        services.AddScoped<UpdateProductInlineService>();
        services.AddScoped<CatalogI18nService>();
        services.AddScoped<ImportProductsCsvService>();
        services.AddScoped<DeleteProductService>();
        services.AddScoped<GetProductDetailService>();
        services.AddScoped<SetProductImageService>();
        services.AddScoped<MaterializeReferenceProductService>();
        services.AddScoped<SetProductAvailabilityService>();
        services.AddScoped<MenuInfoService>();
        services.AddScoped<MenuValidationService>();
        services.AddScoped<PublishMenuService>();
        services.AddScoped<BranchProductLocalService>();
        services.AddScoped<GetSyncNodeService>();
        // AddOptions makes IOptions<HqOperationsOptions> and its related interfaces resolvable but
        // binds no configuration by itself. The values are the type's defaults plus whatever
        // Configure calls are made on this collection. The name Services.Sync resolves against the
        // enclosing Pellenex.Application namespace, since no using directive imports it.
        services.AddOptions<Services.Sync.HqOperationsOptions>();
        // This type is also named relative to the enclosing namespace. Adding a using for
        // Services.Sync would let both lines drop the prefix with no change in meaning.
        services.AddScoped<Services.Sync.HqBranchOverviewService>();
        services.AddScoped<CreateQrMenuTokenService>();
        services.AddScoped<ListQrMenuTokensService>();
        services.AddScoped<RevokeQrMenuTokenService>();
        services.AddScoped<GetGuestMenuService>();
        services.AddScoped<GuestMenuThemeResolver>();
        services.AddScoped<GuestMenuLookService>();
        services.AddScoped<GetGuestThemeService>();
        // This is the fifth singleton, so one cache instance serves every scope until the provider
        // is disposed. The Services.WebMenu prefix on this and the next two lines resolves under
        // Pellenex.Application for the same reason as the sync types.
        services.AddSingleton<Services.WebMenu.WebMenuImageCache>();
        services.AddScoped<Services.WebMenu.WebMenuSyncService>();
        services.AddScoped<Services.WebMenu.WebMenuRelayService>();
        // As with the other options type, nothing is bound here. Consumers of
        // IOptions<GuestOrderingOptions> receive default values unless the collection is
        // configured for it.
        services.AddOptions<GuestOrderingOptions>();
        // This is the only registration keyed by an interface. Constructors that ask for
        // IQrOrderSaleAppender receive an OpenOrAppendQrOrderSaleAppender, one per scope. Asking
        // for the concrete class directly fails, because no descriptor uses it as the service
        // type. Swapping the implementation only needs this line changed.
        services.AddScoped<IQrOrderSaleAppender, OpenOrAppendQrOrderSaleAppender>();
        services.AddScoped<QrGuestOrderService>();
        services.AddScoped<QrOrderStaffService>();
        services.AddScoped<QrOrderExpiryService>();
        services.AddScoped<TableCallGuestService>();
        services.AddScoped<TableCallStaffService>();
        services.AddScoped<RestaurantReadinessService>();
        services.AddScoped<GetMenuPriceListService>();
        services.AddScoped<ApplyRestaurantTemplateService>();
        services.AddScoped<StartStockCountService>();
        services.AddScoped<UpsertStockCountItemService>();
        services.AddScoped<CompleteStockCountService>();
        services.AddScoped<EnterStockService>();
        services.AddScoped<CancelStockCountService>();
        services.AddScoped<GetStockCountService>();
        services.AddScoped<ListStockCountsService>();
        services.AddScoped<ListLowStockService>();
        services.AddScoped<CreateUserService>();
        services.AddScoped<UpdateUserService>();
        services.AddScoped<ResetUserPinService>();
        services.AddScoped<ChangeOwnPinService>();
        services.AddScoped<DeleteUserService>();
        services.AddScoped<CreateTableService>();
        services.AddScoped<UpdateTableService>();
        services.AddScoped<DeleteTableService>();
        services.AddScoped<UpdateTableLayoutService>();
        // The same collection instance is returned, so calls can be chained after this one.
        // Nothing has been constructed yet; that happens once a provider is built and services are
        // resolved.
        return services;
    }
}
