/*
 * Defines the capability strings that gate actions and maps each user role to the set of
 * capabilities it holds. OrderedNames is the master list. It fixes the order returned by All and
 * OrderedFor and seeds both the full set and the cashier set. For picks a set by role, and Has
 * checks one capability against that set.
 */
using Pellenex.Domain.Common;

namespace Pellenex.Application.Security;

public static class Capabilities
{
    public const string TableRead = "table.read";
    public const string SaleAppend = "sale.append";
    public const string SaleRequestBill = "sale.request_bill";
    public const string SaleMove = "sale.move";
    public const string SaleMerge = "sale.merge";
    public const string SaleVoid = "sale.void";
    public const string SaleVoidItem = "sale.void_item";
    public const string SaleComp = "sale.comp";
    public const string SaleDiscount = "sale.discount";
    public const string SaleCheckout = "sale.checkout";
    public const string KioskOrder = "kiosk.order";
    public const string PaymentCollect = "payment.collect";
    public const string RefundCreate = "refund.create";
    public const string CashSession = "cash.session";
    public const string KitchenRead = "kitchen.read";
    public const string KitchenPrepare = "kitchen.prepare";
    public const string ServiceDeliver = "service.deliver";
    public const string PrinterReprint = "printer.reprint";
    public const string PrinterManage = "printer.manage";
    public const string MenuPublish = "menu.publish";
    public const string MenuAvailability = "menu.availability";
    public const string StockAdjust = "stock.adjust";
    public const string ReportRead = "report.read";
    public const string DiscountUnlimited = "discount.unlimited";
    public const string SaleServiceChargeWaive = "sale.service_charge_waive";
    public const string CashDrawerOpen = "cash.drawer_open";
    public const string SaleManualEntry = "sale.manual_entry";
    public const string CashSessionSplit = "cash.session_split";
    /// <summary>
    /// Static initializers run in textual order, so this array must stay above the sets built from
    /// it; if it were moved below them, they would see it as null during type initialization.
    /// </summary>
    private static readonly string[] OrderedNames =
    [
        TableRead, SaleAppend, SaleRequestBill, SaleMove, SaleMerge, SaleVoid, SaleVoidItem, SaleComp, SaleDiscount,
        SaleCheckout, PaymentCollect, RefundCreate, CashSession, KitchenRead,
        KitchenPrepare, ServiceDeliver, PrinterReprint, PrinterManage, MenuPublish, MenuAvailability,
        StockAdjust, ReportRead, DiscountUnlimited, SaleServiceChargeWaive, CashDrawerOpen,
        KioskOrder, SaleManualEntry, CashSessionSplit
    ];
    /// <summary>
    /// Comparisons are ordinal, so capability checks are case-sensitive: "Sale.Append" does not
    /// match "sale.append".
    /// </summary>
    private static readonly IReadOnlySet<string> AllCapabilities = new HashSet<string>(OrderedNames, StringComparer.Ordinal);

    public static IReadOnlyList<string> All => OrderedNames;

    /// <summary>
    /// Keeps the OrderedNames order and filters it by the role's set. For Waiter this yields
    /// TableRead, SaleAppend, SaleRequestBill, SaleMove, KitchenRead, ServiceDeliver,
    /// PrinterReprint.
    /// </summary>
    public static IReadOnlyList<string> OrderedFor(UserRole role) =>
        OrderedNames.Where(For(role).Contains).ToList();

    /// <summary>
    /// Manager and Admin share the same full set. Any role not listed falls to an empty set, so Has
    /// returns false for every capability.
    /// </summary>
    public static IReadOnlySet<string> For(UserRole role) => role switch
    {
        UserRole.Manager or UserRole.Admin => AllCapabilities,
        UserRole.Cashier => CashierCapabilities,
        UserRole.Waiter => WaiterCapabilities,
        UserRole.Kitchen => KitchenCapabilities,
        UserRole.Kiosk => KioskCapabilities,
        _ => EmptyCapabilities
    };

    /// <summary>
    /// Cashiers get every name in OrderedNames except the nine listed here, 19 in all. A capability
    /// later added to OrderedNames is therefore granted to cashiers unless it is also excluded
    /// here.
    /// </summary>
    private static readonly IReadOnlySet<string> CashierCapabilities = new HashSet<string>(
        OrderedNames.Where(x =>
            x is not (PrinterManage or MenuPublish or StockAdjust or ReportRead
                or DiscountUnlimited or SaleServiceChargeWaive or KioskOrder or SaleManualEntry or CashSessionSplit)),
        StringComparer.Ordinal);
    /// <summary>
    /// The waiter, kiosk and kitchen sets are explicit lists, so capabilities added to OrderedNames
    /// never reach them automatically.
    /// </summary>
    private static readonly IReadOnlySet<string> WaiterCapabilities = new HashSet<string>(
        [TableRead, SaleAppend, SaleRequestBill, SaleMove, KitchenRead, ServiceDeliver, PrinterReprint],
        StringComparer.Ordinal);
    private static readonly IReadOnlySet<string> KioskCapabilities = new HashSet<string>([KioskOrder], StringComparer.Ordinal);
    private static readonly IReadOnlySet<string> KitchenCapabilities = new HashSet<string>([KitchenRead, KitchenPrepare, MenuAvailability], StringComparer.Ordinal);
    private static readonly IReadOnlySet<string> EmptyCapabilities = new HashSet<string>(StringComparer.Ordinal);
    public static bool Has(UserRole role, string capability) => For(role).Contains(capability);
}
