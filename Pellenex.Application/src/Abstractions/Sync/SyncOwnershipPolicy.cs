/*
 * Read-only ownership lookups keyed by table name, all compared ordinally and case-sensitively. A
 * table belongs to a branch either directly through BranchScoped or by walking ParentOf up to a
 * branch-scoped parent. FinancialReferences lists, for each table, which columns point at which
 * target and whether that target must be branch-owned history or a tenant master such as
 * customers. Customers and suppliers are download tables in SyncDirectionPolicy, yet they carry a
 * branch-local balance column, so UsesHqRevision is true for exactly those two tables. Every
 * BranchScoped table is also an upload table.
 */
namespace Pellenex.Application.Abstractions.Sync;

/// Shared ownership facts the export, apply and validation code must agree on.
public static class SyncOwnershipPolicy
{
    /// Domain row-version column name.
    public const string HqRowVersionColumn = "hq_row_version";

    /// Branch-owned aggregates.
    public static readonly IReadOnlySet<string> BranchScoped = new HashSet<string>(StringComparer.Ordinal)
    {
        "sales", "cash_sessions", "cash_movements", "stock_movements", "stock_counts",
        "kitchen_tickets", "terminals", "warehouses", "purchase_invoices",
        "income_expense_entries", "sync_branch_summaries", "sync_baselines",
        "party_balance_baselines", "branch_price_overrides",
        "branch_product_availability", "sync_branch_status", "loyalty_ledger",
        "sale_discounts", "sale_tips",
    };

    /// Owned child tables mapped to their parent table and foreign key.
    public static readonly IReadOnlyDictionary<string, (string ParentTable, string ForeignKey)> ParentOf =
        new Dictionary<string, (string, string)>(StringComparer.Ordinal)
        {
            // Each key maps to a single parent, so finding an owner can take more than one step.
            // For example, refund_items goes to refunds through refund_id, and refunds then goes
            // to sales through original_sale_id. None of these child tables is in BranchScoped,
            // but every chain ends at a table that is, after at most two steps. The foreign key is
            // a column on the child row. Entries use indexer assignment, so a repeated key
            // silently replaces the earlier pair instead of failing.
            ["sale_items"] = ("sales", "sale_id"),
            ["payments"] = ("sales", "sale_id"),
            // A refund is owned by its original sale.
            ["refunds"] = ("sales", "original_sale_id"),
            ["refund_items"] = ("refunds", "refund_id"),
            ["kitchen_ticket_items"] = ("kitchen_tickets", "ticket_id"),
            ["stock_count_items"] = ("stock_counts", "stock_count_id"),
            ["purchase_invoice_items"] = ("purchase_invoices", "purchase_invoice_id"),
        };

    /// References out of financial records, with the kind of target each one
    /// is allowed to point at.
    public static readonly IReadOnlyDictionary<string, IReadOnlyList<SyncReference>> FinancialReferences =
        new Dictionary<string, IReadOnlyList<SyncReference>>(StringComparer.Ordinal)
        {
            ["sales"] = [new SyncReference("cash_session_id", "cash_sessions", SyncReferenceKind.BranchOwned)],
            ["payments"] = [new SyncReference("cash_session_id", "cash_sessions", SyncReferenceKind.BranchOwned)],
            ["cash_movements"] = [new SyncReference("cash_session_id", "cash_sessions", SyncReferenceKind.BranchOwned)],
            ["refunds"] = [new SyncReference("cash_session_id", "cash_sessions", SyncReferenceKind.BranchOwned)],
            ["refund_items"] = [new SyncReference("original_sale_item_id", "sale_items", SyncReferenceKind.BranchOwned)],
            ["sale_discounts"] = [new SyncReference("sale_id", "sales", SyncReferenceKind.BranchOwned)],
            ["sale_tips"] =
            [
                new SyncReference("sale_id", "sales", SyncReferenceKind.BranchOwned),
                new SyncReference("cash_session_id", "cash_sessions", SyncReferenceKind.BranchOwned),
            ],
            ["loyalty_ledger"] =
            [
                new SyncReference("sale_id", "sales", SyncReferenceKind.BranchOwned),
                new SyncReference("refund_id", "refunds", SyncReferenceKind.BranchOwned),
                new SyncReference("sale_discount_id", "sale_discounts", SyncReferenceKind.BranchOwned),
                new SyncReference("customer_id", "customers", SyncReferenceKind.TenantMaster),
            ],
            ["customer_payments"] =
            [
                new SyncReference("customer_id", "customers", SyncReferenceKind.TenantMaster),
                new SyncReference("ref_refund_id", "refunds", SyncReferenceKind.BranchOwned),
            ],
            ["customer_balance_adjustments"] =
            [
                new SyncReference("customer_id", "customers", SyncReferenceKind.TenantMaster),
            ],
            ["customer_consents"] =
            [
                new SyncReference("customer_id", "customers", SyncReferenceKind.TenantMaster),
            ],
        };

    /// Customer columns holding personal data.
    public static readonly IReadOnlyList<string> CustomerPersonalColumns =
        ["phone", "email", "address", "tax_no"];

    /// Domain columns that are branch-local ledger values rather than
    /// tenant-master data.
    public static readonly IReadOnlyDictionary<string, string[]> BranchLocalLedgerColumns =
        new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["customers"] = ["balance"],
            ["suppliers"] = ["balance"],
        };

    /// True for tables that carry branch-local ledger columns.
    public static bool UsesHqRevision(string table)
        => BranchLocalLedgerColumns.ContainsKey(table);

    /// Erasure timestamp column name.
    public const string ErasedAtColumn = "erased_at_utc";
}
