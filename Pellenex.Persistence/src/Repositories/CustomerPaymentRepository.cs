/*
 * Records and reads a customer's account movements with Dapper, on the unit of work's connection
 * and transaction, limited to the current tenant. Statement rows and the net movement draw on
 * three sources. On-account sale payments raise the balance, customer payments lower it, and
 * balance adjustments count with their own sign. Inserts and updates write a customer_payments row
 * and then enqueue an outbox record of the serialized entity. Before an insert, ids, tenant and
 * audit times are filled from the tenant context and the injected clock.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Dapper;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Parties;

namespace Pellenex.Persistence.Repositories;

internal sealed class CustomerPaymentRepository : DapperRepositoryBase<CustomerPayment>, ICustomerPaymentRepository
{
    /// <summary>
    /// Supplies the tenant id for query parameters and for FillAuditOnInsert, separately from what
    /// the base class receives.
    /// </summary>
    private readonly ITenantContext _tenant;
    /// <summary>
    /// Source of UtcNow for audit timestamps and for a missing PaidAtUtc.
    /// </summary>
    private readonly IClock _clock;

    public CustomerPaymentRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant)
    {
        _tenant = tenant;
        _clock = clock;
    }

    protected override string TableName => "customer_payments";

    /// <summary>
    /// Joins three queries with UNION ALL into one list, newest first. Each range is half-open:
    /// From is inclusive, To is exclusive, and a null bound removes that side. A movement stamped
    /// exactly at To is left out, and it appears in a following range that starts at that same
    /// instant. Sale rows are positive and carry SaleId. Customer payment amounts are negated.
    /// Adjustments keep their sign. RefNo for a customer payment falls back to the refund id text
    /// when the note is null or empty.
    /// </summary>
    public async Task<IReadOnlyList<CustomerStatementRow>> ListStatementRowsAsync(Guid customerId, DateTime? fromUtc, DateTime? toUtc,
        CancellationToken ct = default)
    {
        var sp = new DynamicParameters();
        sp.Add("TenantId", _tenant.TenantId);
        sp.Add("CustomerId", customerId, DbType.Guid);
        // SpecifyKind only relabels the value as UTC and does not convert it, so a Local or
        // Unspecified value is compared with its clock reading unchanged.
        sp.Add("From", fromUtc is null ? null : DateTime.SpecifyKind(fromUtc.Value, DateTimeKind.Utc), DbType.DateTime);
        sp.Add("To", toUtc is null ? null : DateTime.SpecifyKind(toUtc.Value, DateTimeKind.Utc), DbType.DateTime);

        // Açık-hesap borcu yalnız 'OnAccount' ödemelerdir.
        const string sql = """
            SELECT p.received_at_utc AS DateUtc, 'Sale' AS Kind, s.number AS RefNo,
                   s.note AS Note, p.amount AS Amount, s.id AS SaleId
            FROM payments p
            JOIN sales s ON s.id = p.sale_id AND s.tenant_id = p.tenant_id
            WHERE p.tenant_id = @TenantId AND p.is_deleted = false
              AND s.customer_id = @CustomerId AND s.is_deleted = false
              AND p.method = 'OnAccount'
              AND (@From IS NULL OR p.received_at_utc >= @From)
              AND (@To IS NULL OR p.received_at_utc < @To)
            UNION ALL
            SELECT cp.paid_at_utc AS DateUtc,
                   CASE WHEN cp.source = 'Refund' THEN 'Refund' ELSE 'Payment' END AS Kind,
                   COALESCE(NULLIF(cp.note, ''), cp.ref_refund_id::text) AS RefNo,
                   cp.note AS Note, -cp.amount AS Amount, NULL::uuid AS SaleId
            FROM customer_payments cp
            WHERE cp.tenant_id = @TenantId AND cp.customer_id = @CustomerId
              AND cp.is_deleted = false
              AND (@From IS NULL OR cp.paid_at_utc >= @From)
              AND (@To IS NULL OR cp.paid_at_utc < @To)
            UNION ALL
            SELECT a.created_at_utc AS DateUtc, 'Adjustment' AS Kind, 'Bakiye düzeltmesi' AS RefNo,
                   a.reason AS Note, a.amount AS Amount, NULL::uuid AS SaleId
            FROM customer_balance_adjustments a
            WHERE a.tenant_id = @TenantId AND a.customer_id = @CustomerId AND a.is_deleted = false
              AND (@From IS NULL OR a.created_at_utc >= @From)
              AND (@To IS NULL OR a.created_at_utc < @To)
            ORDER BY DateUtc DESC;
            """;
        // Runs inside the unit of work's transaction, so rows written earlier in that transaction
        // are included.
        return (await Uow.Connection.QueryAsync<CustomerStatementRow>(
            new CommandDefinition(sql, sp, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false)).AsList();
    }

    /// <summary>
    /// Sums the same three sources for everything strictly before Before, giving the balance
    /// brought forward at the start of a statement range. COALESCE turns an empty SUM into 0, so a
    /// customer with no rows gets 0. For example, on-account sales of 500, payments of 200 and an
    /// adjustment of -50 give 500 - 200 + (-50) = 250.
    /// </summary>
    public async Task<decimal> GetNetMovementAsync(Guid customerId, DateTime? beforeUtc, CancellationToken ct = default)
    {
        var sp = new DynamicParameters();
        sp.Add("TenantId", _tenant.TenantId);
        sp.Add("CustomerId", customerId, DbType.Guid);
        // A null Before removes the cutoff, so the result is the total over all time.
        sp.Add("Before",
            beforeUtc is null ? null : DateTime.SpecifyKind(beforeUtc.Value, DateTimeKind.Utc), DbType.DateTime);

        // +açık-hesap satış ödemeleri − müşteri ödemeleri + bakiye düzeltmeleri (signed).
        const string sql = """
            SELECT COALESCE((
                SELECT SUM(p.amount) FROM payments p
                JOIN sales s ON s.id = p.sale_id
                WHERE s.tenant_id = @TenantId AND s.customer_id = @CustomerId
                  AND p.method = 'OnAccount' AND p.is_deleted = false AND s.is_deleted = false
                  AND (@Before IS NULL OR p.received_at_utc < @Before)), 0)
             - COALESCE((
                SELECT SUM(cp.amount) FROM customer_payments cp
                WHERE cp.tenant_id = @TenantId AND cp.customer_id = @CustomerId
                  AND cp.is_deleted = false
                  AND (@Before IS NULL OR cp.paid_at_utc < @Before)), 0)
             + COALESCE((
                SELECT SUM(a.amount) FROM customer_balance_adjustments a
                WHERE a.tenant_id = @TenantId AND a.customer_id = @CustomerId AND a.is_deleted = false
                  AND (@Before IS NULL OR a.created_at_utc < @Before)), 0);
            """;
        // The outer SELECT always yields exactly one non-null value because every term is wrapped
        // in COALESCE.
        return await Uow.Connection.ExecuteScalarAsync<decimal>(
            new CommandDefinition(sql, sp, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Audit fields are filled first so that the generated Id and the tenant reach both the SQL
    /// parameters and the outbox payload.
    /// </summary>
    public override async Task InsertAsync(CustomerPayment entity, CancellationToken ct = default)
    {
        FillAuditOnInsert(entity);
        var sp = new DynamicParameters(entity);
        // Replaces the entity's Source with its name, because Dapper otherwise sends an enum as
        // its underlying integer.
        sp.Add("Source", entity.Source.ToString(), DbType.String);
        const string sql = """
            INSERT INTO customer_payments
             (id, tenant_id, customer_id, amount, source, ref_refund_id, note, paid_at_utc, method, cash_session_id,
              created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
            VALUES
             (@Id, @TenantId, @CustomerId, @Amount, @Source, @RefRefundId, @Note, @PaidAtUtc, @Method, @CashSessionId,
              @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);
            """;
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, sp, Uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);
        // Enqueued only after the insert returns. If the insert throws, no outbox record is
        // written.
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Only UpdatedAtUtc is refreshed here. UpdatedBy, TenantId and the other columns come from the
    /// entity as given. If no row matches the id and tenant, no error is raised and the outbox
    /// record is still enqueued.
    /// </summary>
    public override async Task UpdateAsync(CustomerPayment entity, CancellationToken ct = default)
    {
        entity.UpdatedAtUtc = _clock.UtcNow;
        var sp = new DynamicParameters(entity);
        sp.Add("Source", entity.Source.ToString(), DbType.String);
        const string sql = """
            UPDATE customer_payments SET
             customer_id = @CustomerId, amount = @Amount, source = @Source, ref_refund_id = @RefRefundId,
             note = @Note, paid_at_utc = @PaidAtUtc, method = @Method, cash_session_id = @CashSessionId, updated_at_utc = @UpdatedAtUtc, updated_by = @UpdatedBy
            WHERE id = @Id AND tenant_id = @TenantId;
            """;
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, sp, Uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Keeps a caller-supplied Id, CreatedAtUtc and PaidAtUtc, and fills each only when it is
    /// default. The tenant is always overwritten from the context. UpdatedAtUtc is always set to
    /// the same now that any defaulted field receives.
    /// </summary>
    private void FillAuditOnInsert(CustomerPayment entity)
    {
        if (entity.Id == Guid.Empty)
        {
            entity.Id = Guid.NewGuid();
        }

        entity.TenantId = _tenant.TenantId;
        var now = _clock.UtcNow;
        if (entity.CreatedAtUtc == default)
        {
            entity.CreatedAtUtc = now;
        }

        if (entity.PaidAtUtc == default)
        {
            entity.PaidAtUtc = now;
        }

        entity.UpdatedAtUtc = now;
    }
}
