/*
 * Searches a branch's paid sales in a half-open time window [fromUtc, toUtc), newest first, one
 * page at a time. The search can be narrowed by an exact grand total and a free-text term. A
 * sale's time is its closing time, or its opening time if it has none. The term is trimmed, and
 * blank input disables text filtering. Otherwise the term is turned into an escaped
 * contains-pattern for ILIKE matches on sale number, customer name and item names. The raw trimmed
 * text is matched exactly against product barcodes.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class SaleHistoryRepository : ISaleHistoryRepository
{
	private readonly IUnitOfWork uow;
	private readonly ITenantContext tenant;

	public SaleHistoryRepository(IUnitOfWork uow, ITenantContext tenant)
	{
		this.uow = uow;
		this.tenant = tenant;
	}

	public async Task<IReadOnlyList<SaleHistoryRow>> SearchAsync(
		Guid branchId,
		DateTime fromUtc,
		DateTime toUtc,
		string? search,
		decimal? amount,
		int offset,
		int limit,
		CancellationToken ct = default)
	{
		// Whitespace-only search becomes null, which makes the whole @Search condition in the SQL
		// true.
		var trimmed = string.IsNullOrWhiteSpace(search) ? null : search.Trim();

		// Eşleme: fiş numarası, müşteri adı ve satır ürün adı ILIKE ile; barkod kodu tam eşleşmeyle.
		const string sql =
			"""
			SELECT s.id, s.number, COALESCE(s.closed_at_utc, s.opened_at_utc) AS issued_at_utc,
			       s.grand_total, c.name AS customer_name,
			       (SELECT string_agg(i.product_name_snapshot, ', ' ORDER BY i.line_number)
			        FROM sale_items i WHERE i.sale_id = s.id AND i.tenant_id = @TenantId
			          AND i.is_deleted = false) AS product_names
			FROM sales s
			LEFT JOIN customers c ON c.id = s.customer_id AND c.tenant_id = @TenantId AND c.is_deleted = false
			WHERE s.tenant_id = @TenantId AND s.branch_id = @BranchId AND s.is_deleted = false
			  AND s.status = 'Paid'
			  AND COALESCE(s.closed_at_utc, s.opened_at_utc) >= @FromUtc
			  AND COALESCE(s.closed_at_utc, s.opened_at_utc) < @ToUtc
			  AND (@Amount IS NULL OR s.grand_total = @Amount)
			  AND (@Search IS NULL OR s.number ILIKE @Search OR c.name ILIKE @Search OR EXISTS (
			      SELECT 1 FROM sale_items i
			      WHERE i.sale_id = s.id AND i.tenant_id = @TenantId AND i.is_deleted = false
			        AND (i.product_name_snapshot ILIKE @Search OR EXISTS (
			            SELECT 1 FROM barcodes b WHERE b.product_id = i.product_id
			              AND b.tenant_id = @TenantId AND b.is_deleted = false AND b.code = @Barcode))))
			ORDER BY COALESCE(s.closed_at_utc, s.opened_at_utc) DESC, s.id DESC
			LIMIT @Limit OFFSET @Offset;
			""";

		// ILIKE deseni: kullanıcının % _ \ karakterleri literal olsun diye kaçış.
		const string escape = "\\";
		// Backslashes are doubled first so the escapes added next are not themselves doubled. For
		// example, " 12_A " trims to "12_A" and becomes "%12\_A%", so the underscore matches only
		// itself. Backslash is PostgreSQL's default LIKE escape character.
		string? pattern = trimmed is null
			? null
			: "%" + trimmed
				.Replace(escape, escape + escape)
				.Replace("%", escape + "%")
				.Replace("_", escape + "_") + "%";
		// Barcode gets the unescaped text because it is compared with "=" rather than ILIKE.
		// Offset and limit are passed through unchanged.
		var rows = await this.uow.Connection.QueryAsync<SaleHistoryRow>(
			new CommandDefinition(
				sql,
				new
				{
					TenantId = this.tenant.TenantId,
					BranchId = branchId,
					FromUtc = fromUtc,
					ToUtc = toUtc,
					Search = pattern,
					Barcode = trimmed,
					Amount = amount,
					Offset = offset,
					Limit = limit,
				},
				this.uow.Transaction,
				cancellationToken: ct)).ConfigureAwait(false);
		return rows.AsList();
	}
}
