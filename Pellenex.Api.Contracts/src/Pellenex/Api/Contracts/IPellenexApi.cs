/*
 * Declares a Refit client for the backend's version-1 HTTP API. Each method's verb attribute and
 * relative route tell Refit which request to build, and Refit generates the implementation from
 * these declarations. Route placeholders are filled from parameters with the same name, [Body]
 * arguments are serialized into the request body, and [Query] arguments become query-string pairs.
 * The interface holds no state, so its calls are independent, and each one takes a
 * CancellationToken that Refit passes to the HTTP send. Several methods deserialize responses
 * straight into domain types such as Sale, Product or Customer, which makes those types part of
 * the wire contract.
 */
using Refit;

using Pellenex.Api.Contracts.Dto;

using Pellenex.Application.Abstractions.Repositories;

using Pellenex.Application.Services.Documents;

using Pellenex.Application.Services.Sales;

using Pellenex.Domain.Catalog;

using Pellenex.Domain.Kitchen;

using Pellenex.Domain.Sales;



namespace Pellenex.Api.Contracts;



/// <summary>
/// Routes are relative, so the base address comes from whatever builds the client. For methods
/// returning Task or Task&lt;T&gt;, Refit signals a non-success status by throwing ApiException
/// instead of returning a value.
/// </summary>
public interface IPellenexApi

{

    // ---- Auth ----

    [Post("/api/v1/auth/pin-login")]

    Task<AuthResponse> PinLoginAsync([Body] PinLoginRequest req, CancellationToken ct = default);



    /// <summary>
    /// Sends the same PinLoginRequest body as the plain PIN login, but the check is aimed at the
    /// user whose id fills the {userId} placeholder.
    /// </summary>
    [Post("/api/v1/auth/users/{userId}/pin-verify")]

    Task<AuthResponse> PinVerifyAsync(Guid userId, [Body] PinLoginRequest req, CancellationToken ct = default);

    [Get("/api/v1/auth/users")]

    Task<IReadOnlyList<UserSummaryResponse>> AuthUsersAsync(CancellationToken ct = default);



    // ---- Branches ----

    [Get("/api/v1/branches")]

    Task<IReadOnlyList<BranchSummary>> GetBranchesAsync(CancellationToken ct = default);



    // ---- Sales ----

    [Post("/api/v1/sales/bakkal/checkout")]

    Task<CheckoutResponse> BakkalCheckoutAsync([Body] BakkalCheckoutRequest req, CancellationToken ct = default);



    /// <summary>
    /// Unlike the other restaurant calls, this route has no sale id, so any sale or table it
    /// targets has to travel inside RestoranAddItemsRequest.
    /// </summary>
    [Post("/api/v1/sales/restoran/add-items")]

    Task<AddItemsResponse> RestoranAddItemsAsync([Body] RestoranAddItemsRequest req, CancellationToken ct = default);



    /// <summary>
    /// Needs both the route's saleId and the SettlePaymentsRequest body. It returns
    /// ClosePaymentResultDto rather than the Sale, so a caller that needs the sale afterwards has
    /// to fetch it separately, for example with SalesByIdAsync.
    /// </summary>
    [Post("/api/v1/sales/restoran/{saleId}/close-payment")]

    Task<ClosePaymentResultDto> RestoranClosePaymentAsync(Guid saleId, [Body] SettlePaymentsRequest req, CancellationToken ct = default);



    /// <summary>
    /// Has no body and a plain Task result, so success shows only as the absence of an
    /// ApiException.
    /// </summary>
    [Post("/api/v1/sales/restoran/{saleId}/request-bill")]

    Task RestoranRequestBillAsync(Guid saleId, CancellationToken ct = default);



    /// <summary>
    /// The sale to move comes from the route, and the destination travels in MoveSaleRequest. Like
    /// merge, it returns nothing to inspect.
    /// </summary>
    [Post("/api/v1/sales/restoran/{saleId}/move")]

    Task RestoranMoveAsync(Guid saleId, [Body] MoveSaleRequest req, CancellationToken ct = default);



    /// <summary>
    /// The route's saleId is one side of the merge, and the other sales are named inside
    /// MergeSalesRequest.
    /// </summary>
    [Post("/api/v1/sales/restoran/{saleId}/merge")]

    Task RestoranMergeAsync(Guid saleId, [Body] MergeSalesRequest req, CancellationToken ct = default);



    /// <summary>
    /// Returns full Sale domain objects for the open tables, while SalesTableSummariesAsync returns
    /// OpenTableSummary rows from a separate route.
    /// </summary>
    [Get("/api/v1/sales/open-tables")]

    Task<IReadOnlyList<Sale>> SalesOpenTablesAsync(CancellationToken ct = default);



    /// <summary>
    /// Looks up a sale by table rather than by sale id. The tableId Guid fills the route
    /// placeholder.
    /// </summary>
    [Get("/api/v1/sales/table/{tableId}/open")]

    Task<Sale> SalesByTableOpenAsync(Guid tableId, CancellationToken ct = default);



    [Get("/api/v1/sales/table-summaries")]

    Task<IReadOnlyList<OpenTableSummary>> SalesTableSummariesAsync(CancellationToken ct = default);



    /// <summary>
    /// The sale number is a string path segment, so Refit escapes it; a '/' inside a number is sent
    /// as %2F instead of splitting the path.
    /// </summary>
    [Get("/api/v1/sales/by-number/{number}")]

    Task<Sale> SalesByNumberAsync(string number, CancellationToken ct = default);



    /// <summary>
    /// The Dto. prefix resolves against the enclosing Pellenex.Api.Contracts namespace, which
    /// selects Pellenex.Api.Contracts.Dto.RefundableSaleResponse explicitly.
    /// </summary>
    [Get("/api/v1/sales/by-number/{number}/refundable")]

    Task<Dto.RefundableSaleResponse> GetRefundableSaleAsync(string number, CancellationToken ct = default);



    /// <summary>
    /// Refunds are keyed by the sale's Guid, while the refundable lookup above is keyed by the sale
    /// number. A caller holding only the number therefore needs the Guid from a lookup first.
    /// </summary>
    [Post("/api/v1/sales/{saleId}/refunds")]

    Task<RefundResponse> CreateRefundAsync(Guid saleId, [Body] CreateRefundRequest req, CancellationToken ct = default);



    [Get("/api/v1/sales/{saleId}")]

    Task<Sale> SalesByIdAsync(Guid saleId, CancellationToken ct = default);



    [Get("/api/v1/sales/{saleId}/items")]

    Task<IReadOnlyList<SaleItem>> SalesItemsAsync(Guid saleId, CancellationToken ct = default);



    /// <summary>
    /// Returns the SaleReceipt type for a sale, which is a different shape from the Sale returned
    /// by SalesByIdAsync.
    /// </summary>
    [Get("/api/v1/sales/{saleId}/receipt")]

    Task<SaleReceipt> SalesReceiptAsync(Guid saleId, CancellationToken ct = default);



    /// <summary>
    /// A POST without a body: the sale id in the route is the only input, and the outcome comes
    /// back as SaleDocumentResult.
    /// </summary>
    [Post("/api/v1/sales/{saleId}/issue-documents")]

    Task<SaleDocumentResult> SalesIssueDocumentsAsync(Guid saleId, CancellationToken ct = default);



    /// <summary>
    /// Lists the kitchen tickets that belong to one sale, as opposed to the station-wide
    /// open-ticket snapshot in the kitchen section.
    /// </summary>
    [Get("/api/v1/sales/{saleId}/kitchen-tickets")]

    Task<IReadOnlyList<KitchenTicket>> SalesKitchenTicketsAsync(Guid saleId, CancellationToken ct = default);

    /// <summary>
    /// Queried by a requestId Guid instead of a sale id. The route sits under /commands, apart from
    /// the sales routes.
    /// </summary>
    [Get("/api/v1/commands/{requestId}")]
    Task<CommandStatusDto> CommandsByIdAsync(Guid requestId, CancellationToken ct = default);
    /// <summary>
    /// Returns SaleSnapshotDto for a restaurant sale, a different type from the Sale domain object
    /// returned by SalesByIdAsync.
    /// </summary>
    [Get("/api/v1/sales/restoran/{saleId}/snapshot")]
    Task<SaleSnapshotDto> RestoranSnapshotAsync(Guid saleId, CancellationToken ct = default);
    // ---- Kitchen ----

    [Post("/api/v1/kitchen/issue-ticket")]

    Task<IssueTicketResponse> KitchenIssueTicketAsync([Body] IssueTicketRequest req, CancellationToken ct = default);



    /// <summary>
    /// Uses PATCH and works on a single ticket item, while mark-served below works on a whole
    /// ticket.
    /// </summary>
    [Patch("/api/v1/kitchen/items/{itemId}/status")]

    Task KitchenUpdateItemStatusAsync(Guid itemId, [Body] UpdateItemStatusRequest req, CancellationToken ct = default);



    [Post("/api/v1/kitchen/tickets/{ticketId}/mark-served")]

    Task KitchenMarkTicketServedAsync(Guid ticketId, CancellationToken ct = default);



    /// <summary>
    /// When station is null, Refit leaves it off the query string, so the request carries no
    /// station filter.
    /// </summary>
    [Get("/api/v1/kitchen/open-tickets")]

    Task<KitchenSnapshotResponse> KitchenOpenTicketsAsync([Query] string? station = null, CancellationToken ct = default);



    [Get("/api/v1/kitchen/tickets/{ticketId}/items")]

    Task<IReadOnlyList<KitchenTicketItem>> KitchenTicketItemsAsync(Guid ticketId, CancellationToken ct = default);



    // ---- Catalog ----

    [Get("/api/v1/catalog/products")]

    Task<IReadOnlyList<ProductListItem>> CatalogProductsAsync(

        [Query] Guid? categoryId = null,

        [Query] Guid? panelId = null,

        CancellationToken ct = default);



    /// <summary>
    /// The SKU lookup returns ProductListItem, while the PLU lookup below returns the full Product
    /// domain type, so the two lookups give different shapes.
    /// </summary>
    [Get("/api/v1/catalog/products/by-sku/{sku}")]
    Task<ProductListItem> CatalogProductBySkuAsync(string sku, CancellationToken ct = default);

    /// <summary>
    /// The PLU is a string path segment and is escaped by Refit, the same as the SKU.
    /// </summary>
    [Get("/api/v1/catalog/products/by-plu/{plu}")]
    Task<Product> CatalogProductByPluAsync(string plu, CancellationToken ct = default);

    [Get("/api/v1/catalog/categories")]
    Task<IReadOnlyList<Category>> CatalogCategoriesAsync(CancellationToken ct = default);



    [Get("/api/v1/catalog/units")]
    Task<IReadOnlyList<Unit>> CatalogUnitsAsync(CancellationToken ct = default);



    [Get("/api/v1/catalog/taxes")]

    Task<IReadOnlyList<Tax>> CatalogTaxesAsync(CancellationToken ct = default);



    /// <summary>
    /// Returns domain Table objects from the catalog route. TablesManagementAsync returns
    /// TableManagementResponse rows from /tables/management instead.
    /// </summary>
    [Get("/api/v1/catalog/tables")]

    Task<IReadOnlyList<Table>> CatalogTablesAsync(CancellationToken ct = default);

    // ---- Payment methods (POS düzenlenebilir ödeme yöntemleri) ----

    [Get("/api/v1/payment-methods")]

    Task<IReadOnlyList<PaymentMethodDefinitionResponse>> PaymentMethodsListAsync(CancellationToken ct = default);



    [Post("/api/v1/payment-methods")]

    Task<PaymentMethodDefinitionResponse> PaymentMethodCreateAsync([Body] CreatePaymentMethodRequest req, CancellationToken ct = default);



    /// <summary>
    /// A POST without a body that returns a list of definitions, whereas create and update each
    /// return a single definition.
    /// </summary>
    [Post("/api/v1/payment-methods/meal-cards/ensure")]

    Task<IReadOnlyList<PaymentMethodDefinitionResponse>> PaymentMethodsEnsureMealCardsAsync(CancellationToken ct = default);



    [Put("/api/v1/payment-methods/{id}")]

    Task<PaymentMethodDefinitionResponse> PaymentMethodUpdateAsync(Guid id, [Body] UpdatePaymentMethodRequest req, CancellationToken ct = default);



    /// <summary>
    /// Returns no body; a failure shows only as an exception.
    /// </summary>
    [Delete("/api/v1/payment-methods/{id}")]

    Task PaymentMethodDeleteAsync(Guid id, CancellationToken ct = default);



    // ---- Stock ----

    [Post("/api/v1/stock-counts/")]

    Task<StockCountCreatedResponse> StartStockCountAsync([Body] StartStockCountRequest req, CancellationToken ct = default);

    /// <summary>
    /// Both this route and the start route end in a trailing slash, so the URL sent is exactly
    /// /api/v1/stock-counts/. The routes below build on /api/v1/stock-counts/{id} without one.
    /// </summary>
    [Get("/api/v1/stock-counts/")]

    Task<IReadOnlyList<StockCountListResponse>> ListStockCountsAsync(CancellationToken ct = default);

    [Get("/api/v1/stock-counts/{id}")]

    Task<StockCountDetailResponse> GetStockCountAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// PUT to the count's items route, with the item data in the body; nothing is returned.
    /// </summary>
    [Put("/api/v1/stock-counts/{id}/items")]

    Task UpsertStockCountItemAsync(Guid id, [Body] UpsertStockCountItemRequest req, CancellationToken ct = default);

    /// <summary>
    /// Returns StockCountResultResponse, while cancel below returns nothing.
    /// </summary>
    [Post("/api/v1/stock-counts/{id}/complete")]

    Task<StockCountResultResponse> CompleteStockCountAsync(Guid id, CancellationToken ct = default);

    [Post("/api/v1/stock-counts/{id}/cancel")]

    Task CancelStockCountAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// Declared in the stock section but sent to the reports route. A null branchId is omitted, so
    /// no branch filter is applied.
    /// </summary>
    [Get("/api/v1/reports/low-stock")]

    Task<IReadOnlyList<LowStockResponse>> ReportsLowStockAsync(

        [Query] Guid? branchId = null,

        CancellationToken ct = default);



    // ---- Parties ----

    [Get("/api/v1/customers")]

    Task<IReadOnlyList<Pellenex.Domain.Parties.Customer>> CustomersListAsync(CancellationToken ct = default);

    /// <summary>
    /// Customer types carry their full namespace because Pellenex.Domain.Parties is not among the
    /// using directives.
    /// </summary>
    [Get("/api/v1/customers/{id}")]
    Task<Pellenex.Domain.Parties.Customer> CustomerByIdAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// The phone is escaped as a path segment, so a leading '+' is sent as %2B.
    /// </summary>
    [Get("/api/v1/customers/by-phone/{phone}")]
    Task<Pellenex.Domain.Parties.Customer> CustomerByPhoneAsync(string phone, CancellationToken ct = default);

    [Post("/api/v1/customers")]

    Task<Pellenex.Domain.Parties.Customer> CustomersCreateAsync([Body] CreateCustomerRequest req, CancellationToken ct = default);



    [Put("/api/v1/customers/{id}")]

    Task CustomersUpdateAsync(Guid id, [Body] UpdateCustomerRequest req, CancellationToken ct = default);



    [Post("/api/v1/customers/{id}/payments")]

    Task<CustomerPaymentCreatedResponse> CustomerPaymentAsync(Guid id, [Body] CustomerPaymentRequest req, CancellationToken ct = default);



    /// <summary>
    /// from, to and tz are plain strings, so the client does not check their format, and each null
    /// one is left off the query string. Purchase invoice listing, by contrast, takes DateOnly?
    /// values.
    /// </summary>
    [Get("/api/v1/customers/{id}/statement")]

    Task<CustomerStatementResponse> CustomerStatementAsync(

        Guid id,

        [Query] string? from = null,

        [Query] string? to = null,

        [Query] string? tz = null,

        CancellationToken ct = default);



    [Get("/api/v1/suppliers")]

    Task<IReadOnlyList<Pellenex.Domain.Parties.Supplier>> SuppliersListAsync(CancellationToken ct = default);



    /// <summary>
    /// Mirrors customer creation and returns the created Supplier domain object.
    /// </summary>
    [Post("/api/v1/suppliers")]

    Task<Pellenex.Domain.Parties.Supplier> SupplierCreateAsync([Body] CreateSupplierRequest req, CancellationToken ct = default);



    [Put("/api/v1/suppliers/{id}")]

    Task SupplierUpdateAsync(Guid id, [Body] UpdateSupplierRequest req, CancellationToken ct = default);



    /// <summary>
    /// Mirrors customer payments, with a separate request and response type for suppliers.
    /// </summary>
    [Post("/api/v1/suppliers/{id}/payments")]

    Task<SupplierPaymentCreatedResponse> SupplierPayAsync(Guid id, [Body] SupplierPaymentRequest req, CancellationToken ct = default);



    // ---- Purchasing ----

    [Get("/api/v1/purchase-invoices")]

    Task<IReadOnlyList<PurchaseInvoiceListResponse>> PurchaseInvoicesListAsync(

        [Query] DateOnly? from = null,

        [Query] DateOnly? to = null,

        [Query] Guid? supplierId = null,

        CancellationToken ct = default);



    [Get("/api/v1/purchase-invoices/{id}")]

    Task<PurchaseInvoiceDetailResponse> PurchaseInvoiceByIdAsync(Guid id, CancellationToken ct = default);



    /// <summary>
    /// Returns PurchaseInvoiceCreatedResponse rather than the detail shape that the by-id lookup
    /// returns.
    /// </summary>
    [Post("/api/v1/purchase-invoices")]

    Task<PurchaseInvoiceCreatedResponse> PurchaseInvoiceCreateAsync([Body] CreatePurchaseInvoiceRequest req, CancellationToken ct = default);



    // ---- Finance (Gelir/Gider) ----

    [Get("/api/v1/finance/types")]

    Task<IReadOnlyList<IncomeExpenseTypeResponse>> IncomeExpenseTypesListAsync(CancellationToken ct = default);



    [Post("/api/v1/finance/types")]

    Task<IncomeExpenseTypeResponse> IncomeExpenseTypeCreateAsync([Body] CreateIncomeExpenseTypeRequest req, CancellationToken ct = default);



    [Put("/api/v1/finance/types/{id}")]

    Task IncomeExpenseTypeUpdateAsync(Guid id, [Body] UpdateIncomeExpenseTypeRequest req, CancellationToken ct = default);



    /// <summary>
    /// All four filters are nullable strings, including typeId, which is sent as text rather than
    /// as a Guid. Null filters are omitted.
    /// </summary>
    [Get("/api/v1/finance/entries")]

    Task<IncomeExpenseEntriesResponse> IncomeExpenseEntriesListAsync(

        [Query] string? from = null,

        [Query] string? to = null,

        [Query] string? kind = null,

        [Query] string? typeId = null,

        CancellationToken ct = default);



    [Post("/api/v1/finance/entries")]

    Task<IncomeExpenseEntryCreatedResponse> IncomeExpenseEntryCreateAsync([Body] CreateIncomeExpenseEntryRequest req, CancellationToken ct = default);



    [Delete("/api/v1/finance/entries/{id}")]

    Task IncomeExpenseEntryDeleteAsync(Guid id, CancellationToken ct = default);



    // ---- Shift ----

    [Post("/api/v1/cash-sessions/open")]

    Task<OpenShiftResponse> CashOpenShiftAsync([Body] OpenShiftRequest req, CancellationToken ct = default);



    /// <summary>
    /// Needs both the session id and a CloseShiftRequest body, and it returns the same
    /// ShiftSummaryResponse shape as the summary and current-shift calls.
    /// </summary>
    [Post("/api/v1/cash-sessions/{sessionId}/close")]

    Task<ShiftSummaryResponse> CashCloseShiftAsync(Guid sessionId, [Body] CloseShiftRequest req, CancellationToken ct = default);



    /// <summary>
    /// A GET on the same session id that returns ShiftCloseWarningsResponse instead of a summary.
    /// </summary>
    [Get("/api/v1/cash-sessions/{sessionId}/close-check")]

    Task<ShiftCloseWarningsResponse> CashShiftCloseCheckAsync(Guid sessionId, CancellationToken ct = default);



    [Get("/api/v1/cash-sessions/{sessionId}/summary")]

    Task<ShiftSummaryResponse> CashShiftSummaryAsync(Guid sessionId, CancellationToken ct = default);



    /// <summary>
    /// Takes no session id, so the server decides which shift counts as current.
    /// </summary>
    [Get("/api/v1/cash-sessions/current")]

    Task<ShiftSummaryResponse> CashCurrentShiftAsync(CancellationToken ct = default);



    // ---- Reports ----

    [Get("/api/v1/reports/dashboard")]

    Task<DashboardResponse> ReportsDashboardAsync([Query] string? tz = null, [Query] Guid? branchId = null, CancellationToken ct = default);



    /// <summary>
    /// date is a non-nullable string and is always sent, while tz is optional.
    /// </summary>
    [Get("/api/v1/reports/daily")]

    Task<DailyReportResponse> ReportsDailyAsync([Query] string date, [Query] string? tz = null, CancellationToken ct = default);



    /// <summary>
    /// from and to are required strings, as in the other range reports, and tz is optional.
    /// </summary>
    [Get("/api/v1/reports/sales")]

    Task<SalesReportResponse> ReportsSalesAsync([Query] string from, [Query] string to, [Query] string? tz = null, CancellationToken ct = default);



    [Get("/api/v1/reports/products")]

    Task<ProductReportResponse> ReportsProductsAsync([Query] string from, [Query] string to, [Query] string? tz = null, CancellationToken ct = default);



    [Get("/api/v1/reports/cashiers")]

    Task<CashierReportResponse> ReportsCashiersAsync([Query] string from, [Query] string to, [Query] string? tz = null, CancellationToken ct = default);



    [Get("/api/v1/reports/payments")]

    Task<PaymentReportResponse> ReportsPaymentsAsync([Query] string from, [Query] string to, [Query] string? tz = null, CancellationToken ct = default);

    [Get("/api/v1/reports/tax")]

    Task<TaxReportResponse> ReportsTaxAsync([Query] string from, [Query] string to, [Query] string? tz = null, CancellationToken ct = default);



    /// <summary>
    /// The widest report query: productId and branchId narrow the range further and are omitted
    /// when null.
    /// </summary>
    [Get("/api/v1/reports/stock-movements")]

    Task<StockMovementReportResponse> ReportsStockMovementsAsync([Query] string from, [Query] string to, [Query] string? tz = null, [Query] Guid? productId = null, [Query] Guid? branchId = null, CancellationToken ct = default);
    // ---- Users (masaüstü yönetimi: listele / ekle / güncelle / sil) ----

    [Get("/api/v1/users/management")]
    Task<IReadOnlyList<UserManagementResponse>> UsersManagementAsync(CancellationToken ct = default);

    [Post("/api/v1/users/management")]
    Task<UserUpsertedResponse> UserCreateAsync([Body] CreateUserRequest req, CancellationToken ct = default);

    /// <summary>
    /// Returns no body, unlike create, which returns UserUpsertedResponse.
    /// </summary>
    [Put("/api/v1/users/management/{id}")]
    Task UserUpdateAsync(Guid id, [Body] UpdateUserRequest req, CancellationToken ct = default);

    /// <summary>
    /// The PIN reset is a separate POST with its own body, not part of the user update request.
    /// </summary>
    [Post("/api/v1/users/management/{id}/reset-pin")]
    Task UserResetPinAsync(Guid id, [Body] ResetUserPinRequest req, CancellationToken ct = default);

    [Delete("/api/v1/users/management/{id}")]
    Task UserDeleteAsync(Guid id, CancellationToken ct = default);

    // ---- Tables (masa yönetimi: CRUD + düzen) ----

    [Get("/api/v1/tables/management")]
    Task<IReadOnlyList<TableManagementResponse>> TablesManagementAsync(CancellationToken ct = default);

    [Post("/api/v1/tables/management")]
    Task<TableUpsertedResponse> TableCreateAsync([Body] CreateTableRequest req, CancellationToken ct = default);

    [Put("/api/v1/tables/management/{id}")]
    Task TableUpdateAsync(Guid id, [Body] UpdateTableRequest req, CancellationToken ct = default);

    /// <summary>
    /// Deletes by the id in the route and returns nothing.
    /// </summary>
    [Delete("/api/v1/tables/management/{id}")]
    Task TableDeleteAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// The literal "layout" segment has the same shape as the {id} route used by TableUpdateAsync,
    /// and the whole layout goes in one UpdateTableLayoutRequest body.
    /// </summary>
    [Put("/api/v1/tables/management/layout")]
    Task TableUpdateLayoutAsync([Body] UpdateTableLayoutRequest req, CancellationToken ct = default);
}
