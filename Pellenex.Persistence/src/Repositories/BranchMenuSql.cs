namespace Pellenex.Persistence.Repositories;

/// <summary>
/// Shared SQL fragments for the branch-scoped menu. <c>JoinsAt</c> folds a branch's DB-backed price
/// overrides and closures into a product-list query; <c>OptionDeltaExpr</c> resolves a modifier
/// option's effective price delta the same way.
/// </summary>
internal static class BranchMenuSql
{
    /// <summary>True when the product has a branch product-level price override that applies to the active default price list (never on a named list).</summary>
    public const string HasBranchPriceExpr = "(bo.price IS NOT NULL AND (pr.price_list_id IS NULL OR pr.price_list_id = dl.id))";

    /// <summary>The product's base-price expression: the branch product-level override when it applies, else the price-list amount or 0. Declares no column alias. Requires the joins of <see cref="JoinsAt"/>.</summary>
    public const string PriceExpr = "CASE WHEN (bo.price IS NOT NULL AND (pr.price_list_id IS NULL OR pr.price_list_id = dl.id)) THEN bo.price ELSE COALESCE(pr.amount, 0) END";

    /// <summary>WHERE condition excluding branch-closed products. Requires the closure join of <see cref="JoinsAt"/>.</summary>
    public const string NotClosedFilter = "NOT COALESCE(bpa.is_closed, false)";

    /// <summary>Joins the branch price-override lateral + closures, using <paramref name="at"/> ('@AtUtc' or a per-row UTC time) as the temporal filter.</summary>
    public static string JoinsAt(string at) =>
        $@"
LEFT JOIN LATERAL (
  SELECT bo.price FROM branch_price_overrides bo
  WHERE bo.tenant_id = @TenantId AND bo.branch_id = @BranchId AND bo.product_id = p.id AND bo.modifier_option_id IS NULL
    AND bo.is_deleted = false AND bo.valid_from_utc <= {at} AND (bo.valid_to_utc IS NULL OR bo.valid_to_utc > {at})
  ORDER BY bo.valid_from_utc DESC LIMIT 1
) bo ON true
LEFT JOIN branch_product_availability bpa ON bpa.tenant_id = p.tenant_id AND bpa.branch_id = @BranchId
  AND bpa.product_id = p.id AND bpa.is_deleted = false";

    /// <summary>An option's effective price-delta expression at <paramref name="at"/>: the branch option-delta override if valid at that moment, else the option's own <c>price_delta</c>. Requires params <c>@TenantId</c> and <c>@BranchId</c>; references the enclosing <c>p.id</c> and the option alias <c>mo</c>.</summary>
    public static string OptionDeltaExpr(string at) =>
        $@"COALESCE((
  SELECT bo2.price FROM branch_price_overrides bo2
  WHERE bo2.tenant_id = @TenantId AND bo2.branch_id = @BranchId AND bo2.modifier_option_id = mo.id AND bo2.product_id = p.id
    AND bo2.is_deleted = false AND bo2.valid_from_utc <= {at} AND (bo2.valid_to_utc IS NULL OR bo2.valid_to_utc > {at})
  ORDER BY bo2.valid_from_utc DESC LIMIT 1), mo.price_delta)";

    /// <summary>Joins the branch price-override lateral + closures evaluating at '@AtUtc'.</summary>
    public static readonly string Joins = JoinsAt("@AtUtc");
}
