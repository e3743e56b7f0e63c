/*
 * Writes and reads sale discounts, a header row in sale_discounts plus per-item amounts in
 * sale_discount_lines, and builds a per-campaign usage report. Inserts and deletes run on the unit
 * of work's transaction and queue an outbox entry for the header row, so the change record commits
 * or rolls back with the data. Reading a sale's discounts takes two queries, headers first and
 * then the lines for all of them in one batch, joined up in memory. Statements filter on or stamp
 * the tenant id from the tenant context.
 */
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Loyalty;
using Pellenex.Persistence.Outbox;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>
/// Dapper persistence for sale discounts — the header row plus its distribution lines.
/// Tenant-scoped; soft deletes only.
/// </summary>
internal sealed class SaleDiscountRepository : ISaleDiscountRepository
{
    private readonly IUnitOfWork _uow;
    private readonly IOutboxEnqueuer _outbox;
    private readonly ITenantContext _tenant;
    /// <summary>
    /// Used only for the timestamp written by DeleteAsync.
    /// </summary>
    private readonly IClock _clock;

    public SaleDiscountRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
    {
        _uow = uow;
        _outbox = outbox;
        _tenant = tenant;
        _clock = clock;
    }

    /// <summary>
    /// The tenant id is overwritten from the context first, so any value the caller set is ignored;
    /// the stored row_version is read back through RETURNING into the entity.
    /// </summary>
    public async Task InsertAsync(SaleDiscount discount, CancellationToken ct = default)
    {
        discount.TenantId = _tenant.TenantId;
        const string headerSql = """
            INSERT INTO sale_discounts
              (id, tenant_id, branch_id, sale_id, kind, campaign_id, points, amount, request_id,
               reason, percent, sale_item_id, approved_by,
               created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
            VALUES
              (@Id, @TenantId, @BranchId, @SaleId, @Kind, @CampaignId, @Points, @Amount, @RequestId,
               @Reason, @Percent, @SaleItemId, @ApprovedBy,
               @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, 0, false)
            RETURNING row_version;
            """;
        discount.RowVersion = await _uow.Connection.QuerySingleAsync<long>(new CommandDefinition(headerSql,
            new
            {
                discount.Id, discount.TenantId, discount.BranchId, discount.SaleId, discount.Kind,
                discount.CampaignId, discount.Points, discount.Amount, discount.RequestId, discount.Reason,
                discount.Percent, discount.SaleItemId, discount.ApprovedBy, discount.CreatedAtUtc,
                discount.CreatedBy, discount.UpdatedAtUtc, discount.UpdatedBy,
            }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

        // One insert per line in the same transaction; an empty Lines collection writes only the
        // header.
        foreach (var line in discount.Lines)
        {
            const string lineSql = """
                INSERT INTO sale_discount_lines (sale_discount_id, sale_item_id, tenant_id, amount)
                VALUES (@DiscountId, @SaleItemId, @TenantId, @Amount);
                """;
            await _uow.Connection.ExecuteAsync(new CommandDefinition(lineSql, new
            {
                DiscountId = discount.Id, line.SaleItemId, TenantId = _tenant.TenantId, line.Amount,
            }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        }

        // Queued after the header and every line, so a failed insert throws before any outbox
        // entry is written.
        await OutboxRowEnqueue.EnqueueAsync(_uow, _outbox, "sale_discounts", discount.Id, "insert", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Discounts come back in creation order, row_version breaking ties.
    /// </summary>
    public async Task<IReadOnlyList<SaleDiscount>> ListBySaleAsync(Guid saleId, CancellationToken ct = default)
    {
        const string headerSql = """
            SELECT id, tenant_id, branch_id, sale_id, kind, campaign_id, points, amount, request_id,
                   reason, percent, sale_item_id, approved_by,
                   created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted
            FROM sale_discounts
            WHERE tenant_id = @TenantId AND sale_id = @SaleId AND is_deleted = false
            ORDER BY created_at_utc, row_version;
            """;
        var headers = (await _uow.Connection.QueryAsync<SaleDiscount>(new CommandDefinition(headerSql,
            new { TenantId = _tenant.TenantId, SaleId = saleId }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false)).AsList();
        // Skips the line query entirely when the sale has no live discounts.
        if (headers.Count == 0)
        {
            return headers;
        }

        // Lines are selected by header id alone; those ids come from the tenant-filtered headers
        // above.
        const string lineSql = """
            SELECT sale_discount_id, sale_item_id, amount FROM sale_discount_lines
            WHERE sale_discount_id = ANY(@Ids) ORDER BY sale_item_id;
            """;
        // The tuple is filled by column position, so the SELECT order must stay discount id, item
        // id, amount.
        var lines = (await _uow.Connection.QueryAsync<(Guid DiscountId, Guid SaleItemId, decimal Amount)>(new CommandDefinition(
            lineSql, new { Ids = headers.Select(h => h.Id).ToArray() }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false)).ToLookup(l => l.DiscountId);
        foreach (var header in headers)
        {
            // A lookup returns an empty sequence for a missing key, so a header with no lines gets
            // an empty list, never null.
            header.Lines = lines[header.Id].Select(l => new SaleDiscountLine(l.SaleItemId, l.Amount)).ToList();
        }

        return headers;
    }

    /// <summary>
    /// Soft delete that leaves the lines in place; the is_deleted = false condition means a repeat
    /// call, an unknown id or another tenant's id changes 0 rows and raises no error.
    /// </summary>
    public async Task DeleteAsync(Guid id, Guid? actorUserId, CancellationToken ct = default)
    {
        const string sql = """
            UPDATE sale_discounts SET is_deleted = true, updated_at_utc = @Now, updated_by = @Actor
            WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false;
            """;
        var rows = await _uow.Connection.ExecuteAsync(new CommandDefinition(sql,
            new { Id = id, TenantId = _tenant.TenantId, Now = _clock.UtcNow, Actor = actorUserId }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        if (rows > 0)
        {
            // Logged as "update" because the row still exists; nothing is queued when no row
            // changed.
            await OutboxRowEnqueue.EnqueueAsync(_uow, _outbox, "sale_discounts", id, "update", ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Totals live campaign discounts created in the half-open range [fromUtc, toUtc), leaving out
    /// discounts without a campaign and those on voided or deleted sales. Inner joins also drop
    /// discounts whose campaign or sale row is absent. Example: discounts of 5 and 7.50 on one
    /// campaign give UsageCount 2 and DiscountTotal 12.50. Rows sort by largest total first, then
    /// by campaign name.
    /// </summary>
    public async Task<IReadOnlyList<CampaignUsageRow>> SummarizeCampaignsAsync(DateTime fromUtc, DateTime toUtc, CancellationToken ct = default)
    {
        const string sql = """
            SELECT d.campaign_id AS CampaignId, c.name AS CampaignName, COUNT(*)::int AS UsageCount,
                   COALESCE(SUM(d.amount), 0)::numeric AS DiscountTotal
            FROM sale_discounts d
            JOIN campaigns c ON c.id = d.campaign_id
            JOIN sales s ON s.id = d.sale_id
            WHERE d.tenant_id = @TenantId AND d.is_deleted = false AND d.campaign_id IS NOT NULL
              AND s.status <> 'Voided' AND s.is_deleted = false
              AND d.created_at_utc >= @FromUtc AND d.created_at_utc < @ToUtc
            GROUP BY d.campaign_id, c.name
            ORDER BY SUM(d.amount) DESC, c.name;
            """;
        return (await _uow.Connection.QueryAsync<CampaignUsageRow>(new CommandDefinition(sql, new
        {
            TenantId = _tenant.TenantId,
            FromUtc = fromUtc,
            ToUtc = toUtc,
        }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false)).AsList();
    }
}
