/*
 * Stores and reads fiscal transaction rows in PostgreSQL through Dapper, and every statement is
 * limited to the current tenant. Each method runs on the unit of work's shared connection and
 * transaction, so that must be open before a call and is committed by the caller. Insert and
 * update stamp the tenant and UTC times from the injected clock, bind values through one shared
 * parameter builder, and read back the row_version the database returns. Reads share one column
 * list, and a receipt check looks across sales and partial-sale transactions.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Fiscal;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class FiscalTransactionRepository(IUnitOfWork uow, ITenantContext tenant, IClock clock)
    : IFiscalTransactionRepository
{
    /// <summary>
    /// Aliases match the entity's property names so Dapper can map rows, and the request, basket
    /// and result jsonb columns are cast to text so they land in string properties.
    /// </summary>
    internal const string Columns = """
        id AS Id, tenant_id AS TenantId, terminal_id AS TerminalId, branch_id AS BranchId, cashier_id AS CashierId,
        kind AS Kind, status AS Status, basket_id AS BasketId, device_serial_no AS DeviceSerialNo, total_kurus AS TotalKurus,
        request::text AS Request, basket::text AS Basket, result::text AS Result, sale_id AS SaleId, error AS Error,
        attempts AS Attempts, completed_at_utc AS CompletedAtUtc, target_sale_id AS TargetSaleId, manual_result_by AS ManualResultBy,
        channel AS Channel, result_source AS ResultSource, tsm_order_id AS TsmOrderId, tsm_order_no AS TsmOrderNo, tsm_order_name AS TsmOrderName,
        tsm_status AS TsmStatus, tsm_attempts AS TsmAttempts, tsm_lease_until_utc AS TsmLeaseUntilUtc, tsm_next_poll_at_utc AS TsmNextPollAtUtc,
        tsm_poll_errors AS TsmPollErrors, tsm_processed_at_utc AS TsmProcessedAtUtc,
        created_at_utc AS CreatedAtUtc, created_by AS CreatedBy, updated_at_utc AS UpdatedAtUtc, updated_by AS UpdatedBy,
        row_version AS RowVersion, is_deleted AS IsDeleted
        """;

    public async Task InsertAsync(FiscalTransaction transaction, CancellationToken ct = default)
    {
        // An id is assigned here when the caller left it empty, so the caller can read
        // transaction.Id after the insert.
        if (transaction.Id == Guid.Empty) transaction.Id = Guid.NewGuid();
        // The tenant always comes from the context, and any TenantId the caller set is
        // overwritten.
        transaction.TenantId = tenant.TenantId;
        var now = clock.UtcNow;
        // A creation time the caller already set is kept, while UpdatedAtUtc is always reset to
        // the clock's current time.
        if (transaction.CreatedAtUtc == default) transaction.CreatedAtUtc = now;
        transaction.UpdatedAtUtc = now;

        // row_version starts at 0 and is_deleted at false, and the tsm status, lease and poll
        // columns are not written here, so they take whatever the table gives them.
        const string sql = """
            INSERT INTO fiscal_transactions
              (id, tenant_id, terminal_id, branch_id, cashier_id, kind, status, basket_id, device_serial_no, total_kurus, target_sale_id,
               request, basket, result, sale_id, error, attempts, completed_at_utc, channel, tsm_order_no, tsm_order_name,
               created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
            VALUES
              (@Id, @TenantId, @TerminalId, @BranchId, @CashierId, @Kind, @Status, @BasketId, @DeviceSerialNo, @TotalKurus, @TargetSaleId,
               @Request::jsonb, @Basket::jsonb, @Result::jsonb, @SaleId, @Error, @Attempts, @CompletedAtUtc, @Channel, @TsmOrderNo, @TsmOrderName,
               @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, 0, false)
            RETURNING row_version;
            """;
        // QuerySingleAsync throws unless exactly one row_version comes back, so a failed insert
        // surfaces as an exception.
        transaction.RowVersion = await uow.Connection.QuerySingleAsync<long>(new CommandDefinition(sql, Parameters(transaction), transaction: uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    public async Task UpdateAsync(FiscalTransaction transaction, CancellationToken ct = default)
    {
        // Only UpdatedAtUtc is refreshed on update, and the tenant is re-stamped so the WHERE
        // clause matches the current tenant.
        transaction.UpdatedAtUtc = clock.UtcNow;
        transaction.TenantId = tenant.TenantId;

        // Kind, terminal, request, target sale and creation fields are never changed here, and a
        // null ResultSource keeps the stored value because of the COALESCE. If no row matches the
        // id and tenant, RETURNING yields nothing and QuerySingleAsync throws.
        const string sql = """
            UPDATE fiscal_transactions SET
              status = @Status,
              basket_id = @BasketId,
              device_serial_no = @DeviceSerialNo,
              total_kurus = @TotalKurus,
              basket = @Basket::jsonb,
              result = @Result::jsonb,
              sale_id = @SaleId,
              error = @Error,
              attempts = @Attempts,
              completed_at_utc = @CompletedAtUtc,
              manual_result_by = @ManualResultBy,
              result_source = COALESCE(@ResultSource, result_source),
              updated_at_utc = @UpdatedAtUtc,
              updated_by = @UpdatedBy
            WHERE id = @Id AND tenant_id = @TenantId
            RETURNING row_version;
            """;
        transaction.RowVersion = await uow.Connection.QuerySingleAsync<long>(new CommandDefinition(sql, Parameters(transaction), transaction: uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when the row is missing, soft-deleted or belongs to another tenant.
    /// </summary>
    public Task<FiscalTransaction?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        const string sql = $"SELECT {Columns} FROM fiscal_transactions WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false;";
        return uow.Connection.QuerySingleOrDefaultAsync<FiscalTransaction>(new CommandDefinition(sql, new { Id = id, tenant.TenantId }, transaction: uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// FOR UPDATE holds a row lock until the unit of work's transaction ends, so other lockers of
    /// the same row wait until then. Outside a transaction, the lock ends with the statement.
    /// </summary>
    public Task<FiscalTransaction?> LockForUpdateAsync(Guid id, CancellationToken ct = default)
    {
        const string sql = $"SELECT {Columns} FROM fiscal_transactions WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false FOR UPDATE;";
        return uow.Connection.QuerySingleOrDefaultAsync<FiscalTransaction>(new CommandDefinition(sql, new { Id = id, tenant.TenantId }, transaction: uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Open means status Pending or NeedsAttention, the enum names that Parameters stores, and rows
    /// come back oldest first by creation time.
    /// </summary>
    public async Task<IReadOnlyList<FiscalTransaction>> ListOpenByTerminalAsync(Guid terminalId, CancellationToken ct = default)
    {
        const string sql = $"""
            SELECT {Columns} FROM fiscal_transactions
            WHERE tenant_id = @TenantId AND terminal_id = @TerminalId AND is_deleted = false
              AND status IN ('Pending', 'NeedsAttention')
            ORDER BY created_at_utc;
            """;
        return (await uow.Connection.QueryAsync<FiscalTransaction>(new CommandDefinition(sql, new { tenant.TenantId, TerminalId = terminalId }, transaction: uow.Transaction, cancellationToken: ct)).ConfigureAwait(false)).AsList();
    }

    /// <summary>
    /// With no ORDER BY, QueryFirstOrDefaultAsync returns any one of several open rows for the
    /// sale, or null if there are none.
    /// </summary>
    public Task<FiscalTransaction?> FindActiveByTargetSaleAsync(Guid saleId, CancellationToken ct = default)
    {
        const string sql = $"""
            SELECT {Columns} FROM fiscal_transactions
            WHERE tenant_id = @TenantId AND target_sale_id = @SaleId AND is_deleted = false
              AND status IN ('Pending', 'NeedsAttention');
            """;
        return uow.Connection.QueryFirstOrDefaultAsync<FiscalTransaction>(new CommandDefinition(sql, new { tenant.TenantId, SaleId = saleId }, transaction: uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Includes every non-deleted status, not only open ones, so callers see the full history for
    /// the sale in creation order.
    /// </summary>
    public async Task<IReadOnlyList<FiscalTransaction>> ListByTargetSaleAsync(Guid saleId, CancellationToken ct = default)
    {
        const string sql = $"""
            SELECT {Columns} FROM fiscal_transactions
            WHERE tenant_id = @TenantId AND target_sale_id = @SaleId AND is_deleted = false
            ORDER BY created_at_utc;
            """;
        return (await uow.Connection.QueryAsync<FiscalTransaction>(new CommandDefinition(sql, new { tenant.TenantId, SaleId = saleId }, transaction: uow.Transaction, cancellationToken: ct)).ConfigureAwait(false)).AsList();
    }

    /// <summary>
    /// Returns true when the receipt number already appears on the same device. It checks sales and
    /// completed SalePartial transactions, leaving out the transaction being checked. With zNo
    /// given, only the same Z number counts; otherwise only records since sinceUtc count. For
    /// example, receiptNo "0042" with zNo null matches a sale on the same device whose
    /// fiscal_receipt_no is "42" and which was created after sinceUtc.
    /// </summary>
    public async Task<bool> ReceiptNoUsedAsync(string? deviceSerialNo, string receiptNo, string? zNo, DateTime sinceUtc, Guid excludeTransactionId, CancellationToken ct = default)
    {
        // A blank device serial skips the query and reports the number as unused.
        if (!string.IsNullOrWhiteSpace(deviceSerialNo))
        {
            const string sql = """
                SELECT EXISTS (
                  SELECT 1 FROM sales
                  WHERE tenant_id = @TenantId AND is_deleted = false
                    AND ltrim(fiscal_receipt_no, '0') = ltrim(@ReceiptNo, '0')   -- baştaki sıfırlar anlamsız (0042 = 42)
                    AND fiscal_device_serial = @DeviceSerialNo::text
                    AND fiscal_transaction_id IS DISTINCT FROM @ExcludeId
                    AND ((@ZNo::text IS NOT NULL AND ltrim(fiscal_z_no, '0') = ltrim(@ZNo::text, '0'))
                      OR (@ZNo::text IS NULL AND created_at_utc >= @SinceUtc)))
                OR EXISTS (
                  SELECT 1 FROM fiscal_transactions
                  WHERE tenant_id = @TenantId AND is_deleted = false AND kind = 'SalePartial' AND sale_id IS NOT NULL AND id <> @ExcludeId
                    AND ltrim(result->>'receiptNo', '0') = ltrim(@ReceiptNo, '0')
                    AND COALESCE(result->>'deviceSerialNo', device_serial_no) = @DeviceSerialNo::text
                    AND ((@ZNo::text IS NOT NULL AND ltrim(result->>'zNo', '0') = ltrim(@ZNo::text, '0'))
                      OR (@ZNo::text IS NULL AND completed_at_utc >= @SinceUtc)));
                """;
            // IS DISTINCT FROM treats sales with a null fiscal_transaction_id as different from
            // the excluded id. In the transaction branch, receipt, Z number and device come from
            // the result JSON, falling back to the row's device_serial_no.
            return await uow.Connection.ExecuteScalarAsync<bool>(new CommandDefinition(sql, new { tenant.TenantId, ReceiptNo = receiptNo, DeviceSerialNo = deviceSerialNo, ZNo = zNo, SinceUtc = sinceUtc, ExcludeId = excludeTransactionId }, transaction: uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        }
        return false;
    }

    /// <summary>
    /// One builder serves both insert and update. Status is bound as its enum name, the string the
    /// list queries compare against, and the JSON strings are bound as text and cast to jsonb
    /// inside the SQL.
    /// </summary>
    private static DynamicParameters Parameters(FiscalTransaction t)
    {
        var p = new DynamicParameters();
        p.Add("Id", t.Id);
        p.Add("TenantId", t.TenantId);
        p.Add("TerminalId", t.TerminalId);
        p.Add("BranchId", t.BranchId);
        p.Add("CashierId", t.CashierId);
        p.Add("Kind", t.Kind, System.Data.DbType.String);
        p.Add("Status", t.Status.ToString(), System.Data.DbType.String);
        p.Add("BasketId", t.BasketId);
        p.Add("DeviceSerialNo", t.DeviceSerialNo, System.Data.DbType.String);
        p.Add("TotalKurus", t.TotalKurus);
        p.Add("TargetSaleId", t.TargetSaleId);
        p.Add("Request", t.Request, System.Data.DbType.String);
        p.Add("Basket", t.Basket, System.Data.DbType.String);
        p.Add("Result", t.Result, System.Data.DbType.String);
        p.Add("SaleId", t.SaleId);
        p.Add("Error", t.Error, System.Data.DbType.String);
        p.Add("Attempts", t.Attempts);
        p.Add("CompletedAtUtc", t.CompletedAtUtc);
        p.Add("ManualResultBy", t.ManualResultBy);
        p.Add("Channel", t.Channel, System.Data.DbType.String);
        p.Add("ResultSource", t.ResultSource, System.Data.DbType.String);
        // The order number is bound explicitly as a 32-bit integer.
        p.Add("TsmOrderNo", t.TsmOrderNo, System.Data.DbType.Int32);
        p.Add("TsmOrderName", t.TsmOrderName, System.Data.DbType.String);
        p.Add("CreatedAtUtc", t.CreatedAtUtc);
        p.Add("CreatedBy", t.CreatedBy);
        p.Add("UpdatedAtUtc", t.UpdatedAtUtc);
        p.Add("UpdatedBy", t.UpdatedBy);
        return p;
    }
}
