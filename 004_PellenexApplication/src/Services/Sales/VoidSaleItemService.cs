using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Security;
using Pellenex.Domain.Common;
using Pellenex.Domain.Kitchen;
using Pellenex.Domain.Sales;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Sales;

public sealed class VoidSaleItemService
{
    private readonly IUnitOfWork _uow;
    private readonly ISaleRepository _sales;
    private readonly ISaleItemRepository _items;
    private readonly IKitchenTicketRepository _tickets;
    private readonly IKitchenTicketItemRepository _kitchenItems;
    private readonly IStockMovementRepository _movements;
    private readonly IStockLevelRepository _levels;
    private readonly IPosSession _session;
    private readonly IClock _clock;
    private readonly ILogger<VoidSaleItemService> _logger;

    /// <summary>
    /// Every dependency from here on is optional and may be null, because the constructor defaults
    /// them all to null.
    /// </summary>
    private readonly IIdempotencyStore? _idempotency;

    private readonly IAdjustmentReasonRepository? _reasons;
    private readonly ISaleItemAdjustmentRepository? _adjustments;
    private readonly IActionApprovalRepository? _approvals;
    private readonly IUserRepository? _users;
    private readonly ICurrentUser? _currentUser;
    private readonly IPrinterRepository? _printers;
    private readonly ITableRepository? _tables;
    private readonly IPrintJobRepository? _printJobs;
    private readonly Pellenex.Application.Services.Printing.PrintKitchenTicketService? _kitchenPrint;
    private readonly ITableVisitRepository? _visits;
    private readonly IBillGroupRepository? _billGroups;
    private readonly ISaleItemConsumptionRepository? _consumptions;
    private readonly ISaleDiscountRepository? _saleDiscounts;
    private readonly IFiscalTransactionRepository? _fiscalTransactions;
    private readonly ServiceChargeSync? _serviceCharges;
    private readonly IReportSettingsRepository? _reportSettings;
    public VoidSaleItemService(
        IUnitOfWork uow,
        ISaleRepository sales,
        ISaleItemRepository items,
        IKitchenTicketRepository tickets,
        IKitchenTicketItemRepository kitchenItems,
        IStockMovementRepository movements,
        IStockLevelRepository levels,
        IPosSession session,
        IClock clock,
        ILogger<VoidSaleItemService> logger,
        IIdempotencyStore? idempotency = null,
        IAdjustmentReasonRepository? reasons = null,
        ISaleItemAdjustmentRepository? adjustments = null,
        IActionApprovalRepository? approvals = null,
        IUserRepository? users = null,
        ICurrentUser? currentUser = null, IPrinterRepository? printers = null,
        ITableRepository? tables = null, IPrintJobRepository? printJobs = null, Pellenex.Application.Services.Printing.PrintKitchenTicketService? kitchenPrint = null, ITableVisitRepository? visits = null, IBillGroupRepository? billGroups = null, ISaleItemConsumptionRepository? consumptions = null, ISaleDiscountRepository? saleDiscounts = null, IFiscalTransactionRepository? fiscalTransactions = null, ServiceChargeSync? serviceCharges = null, IReportSettingsRepository? reportSettings = null)
    {
        _uow = uow; _sales = sales; _items = items; _tickets = tickets; _kitchenItems = kitchenItems; _movements = movements; _levels = levels; _session = session; _clock = clock; _logger = logger; _idempotency = idempotency; _reasons = reasons; _adjustments = adjustments; _approvals = approvals; _users = users; _currentUser = currentUser; _printers = printers; _tables = tables; _printJobs = printJobs; _kitchenPrint = kitchenPrint; _visits = visits; _billGroups = billGroups; _consumptions = consumptions; _saleDiscounts = saleDiscounts; _fiscalTransactions = fiscalTransactions; _serviceCharges = serviceCharges; _reportSettings = reportSettings;
    }

    /// <summary>
    /// Swaps the given error for Forbidden only when a role is known, that role lacks
    /// sale.void_item, and no approval token was passed. With no current user, the original error
    /// is kept.
    /// </summary>
    private Error DeniedOr(Error error, string? approvalToken) =>
        _currentUser?.Role is not { } role
        || Capabilities.Has(role, "sale.void_item")
        || !string.IsNullOrWhiteSpace(approvalToken)
            ? error
            : Error.Forbidden("Bu işlem için yönetici onayı gerekir.");

    /// <summary>
    /// A non-blank request wins; it is trimmed but not checked against known values. Otherwise the
    /// line is restocked when there is no kitchen line, the line is Ready, or the compatibility
    /// flag is set. Any other kitchen status gives "None".
    /// </summary>
    private static string ResolveDisposition(string? requested, KitchenTicketItem? kitchenLine, bool compatibilityDefaultRestock) =>
        !string.IsNullOrWhiteSpace(requested)
            ? requested.Trim()
            : kitchenLine is null || kitchenLine.Status == KitchenItemStatus.Ready || compatibilityDefaultRestock
                ? "Restock"
                : "None";

    /// <summary>
    /// Either the acting user or the approver holding stock.adjust is enough. Because &amp;&amp;
    /// binds before ||, a null role only fails its own half.
    /// </summary>
    private static bool HasStockAdjustment(UserRole? actor, UserRole? approver)
    {
        return actor is { } role && Capabilities.Has(role, "stock.adjust")
               || approver is { } candidate && Capabilities.Has(candidate, "stock.adjust");
    }

    /// <summary>
    /// Rolls back before reporting, so no partial writes from the void survive. If the rollback
    /// throws, that exception replaces the failure result.
    /// </summary>
    private async Task<Result<SaleAdjustmentResult>> FailAsync(Error error, CancellationToken ct)
    {
        await _uow.RollbackAsync(ct).ConfigureAwait(false);
        return Result.Failure<SaleAdjustmentResult>(error);
    }
}
