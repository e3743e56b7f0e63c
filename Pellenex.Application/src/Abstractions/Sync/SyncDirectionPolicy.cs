/*
 * Maps table names to a sync direction using three case-sensitive ordinal name sets. For checks
 * the no-sync set first, then download, then upload, so a name listed in several sets takes the
 * earliest match. Unknown and no-sync names both yield None, and only IsKnown tells them apart.
 * IsDownload and IsUpload go through For, so they share its precedence.
 */
namespace Pellenex.Application.Abstractions.Sync;

/// Server-side table direction matrix. Unknown tables resolve to no direction.
public static class SyncDirectionPolicy
{
    /// <summary>
    /// Names must match exactly, so "Products" misses this set and falls through to None.
    /// </summary>
    public static readonly IReadOnlySet<string> DownloadAggregates = new HashSet<string>(StringComparer.Ordinal)
    {
        "product_panels",
        "payment_methods",
        "products",
        "prices",
        "price_lists",
        "categories",
        "taxes",
        "units",
        "customers",
        "suppliers",
        "users",
        "branches",
        "tables",
        "couriers",
        "customer_addresses",
        "printers",
        "receipt_templates",
        "modifier_groups",
        "modifier_options",
        "product_modifier_groups",
        "menu_publications",
        "combo_groups",
        "combo_options",
        "timed_price_rules",
        "catalog_translations",
        "product_food_info",
        "recipes",
        "recipe_lines",
        "modifier_option_recipe_lines",
        "campaigns",
        "loyalty_programs",
    };

    /// <summary>
    /// Every table in SyncOwnershipPolicy.BranchScoped also appears here, and so does every child
    /// table listed in SyncOwnershipPolicy.ParentOf.
    /// </summary>
    public static readonly IReadOnlySet<string> UploadAggregates = new HashSet<string>(StringComparer.Ordinal)
    {
        "sales",
        "sale_items",
        "payments",
        "refunds",
        "refund_items",
        "cash_sessions",
        "cash_movements",
        "stock_movements",
        "stock_counts",
        "stock_count_items",
        "kitchen_tickets",
        "kitchen_ticket_items",
        "terminals",
        "warehouses",
        "purchase_invoices",
        "purchase_invoice_items",
        "supplier_payments",
        "customer_payments",
        "customer_balance_adjustments",
        "income_expense_types",
        "income_expense_entries",
        "sync_branch_summaries",
        "sync_baselines",
        "party_balance_baselines",
        "branch_price_overrides",
        "branch_product_availability",
        "sync_branch_status",
        "loyalty_ledger",
        "customer_consents",
        "sale_discounts",
        "sale_tips",
    };

    /// Derived tables that are known but never synchronized in either direction.
    public static readonly IReadOnlySet<string> NoSyncAggregates = new HashSet<string>(StringComparer.Ordinal)
    {
        "stock_levels",
    };

    /// <summary>
    /// Example: "stock_levels" returns None at the first check, "sales" misses the download set and
    /// reaches UploadOnly, and a name in no set falls to the final None.
    /// </summary>
    public static SyncDirection For(string aggregateType)
        => NoSyncAggregates.Contains(aggregateType)
            ? SyncDirection.None
            : DownloadAggregates.Contains(aggregateType)
                ? SyncDirection.DownloadOnly
                : UploadAggregates.Contains(aggregateType)
                    ? SyncDirection.UploadOnly
                    : SyncDirection.None;

    /// <summary>
    /// True for no-sync tables as well, so "stock_levels" is known even though For returns None for
    /// it.
    /// </summary>
    public static bool IsKnown(string aggregateType)
        => DownloadAggregates.Contains(aggregateType)
           || UploadAggregates.Contains(aggregateType)
           || NoSyncAggregates.Contains(aggregateType);
    /// <summary>
    /// False for unknown and no-sync names alike.
    /// </summary>
    public static bool IsDownload(string aggregateType) => For(aggregateType) == SyncDirection.DownloadOnly;
    public static bool IsUpload(string aggregateType) => For(aggregateType) == SyncDirection.UploadOnly;
}
