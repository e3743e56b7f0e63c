/*
 * Reads and writes the current tenant's business profile, one live row per tenant as GetAsync
 * returns it. Every statement filters by, or writes, the tenant id taken from ITenantContext
 * rather than from the row. Insert and update both copy the database's row_version back onto the
 * passed row, so a caller holding the object sees the stored version after either call.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class BusinessProfileRepository : IBusinessProfileRepository
{
    private readonly IUnitOfWork _uow;
    private readonly ITenantContext _tenant;

    /// <summary>
    /// The aliases map snake_case columns onto BusinessProfileRow property names for Dapper.
    /// </summary>
    private const string Columns = @"
id AS Id, name AS Name, address AS Address, phone AS Phone, tax_office AS TaxOffice, tax_number AS TaxNumber,
setup_completed_at_utc AS SetupCompletedAtUtc,
created_at_utc AS CreatedAtUtc, created_by AS CreatedBy, updated_at_utc AS UpdatedAtUtc,
updated_by AS UpdatedBy, row_version AS RowVersion";

    public BusinessProfileRepository(IUnitOfWork uow, ITenantContext tenant)
    {
        _uow = uow;
        _tenant = tenant;
    }

    /// <summary>
    /// Returns null when the tenant has no live profile. LIMIT 1 picks an arbitrary row if several
    /// exist, since there is no ORDER BY.
    /// </summary>
    public Task<BusinessProfileRow?> GetAsync(CancellationToken ct = default) =>
        _uow.Connection.QuerySingleOrDefaultAsync<BusinessProfileRow>(new CommandDefinition($@"SELECT {Columns} FROM business_profile
WHERE tenant_id = @TenantId AND is_deleted = false
LIMIT 1;", new { TenantId = _tenant.TenantId }, transaction: _uow.Transaction, cancellationToken: ct));

    /// <summary>
    /// row_version starts at 0 and is_deleted at false regardless of the row's values. The tenant
    /// comes from the context, not from the row.
    /// </summary>
    public async Task InsertAsync(BusinessProfileRow row, CancellationToken ct = default)
    {
        row.RowVersion =
            await _uow.Connection.QuerySingleAsync<long>(new CommandDefinition(@"
INSERT INTO business_profile
  (id, tenant_id, name, address, phone, tax_office, tax_number, setup_completed_at_utc,
   created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
VALUES
  (@Id, @TenantId, @Name, @Address, @Phone, @TaxOffice, @TaxNumber, @SetupCompletedAtUtc,
   @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, 0, false)
RETURNING row_version;", new
            {
                row.Id,
                TenantId = _tenant.TenantId,
                row.Name,
                row.Address,
                row.Phone,
                row.TaxOffice,
                row.TaxNumber,
                row.SetupCompletedAtUtc,
                row.CreatedAtUtc,
                row.CreatedBy,
                row.UpdatedAtUtc,
                row.UpdatedBy
            }, transaction: _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Creation fields are not touched. QuerySingleAsync throws when no live row with this id
    /// exists for the tenant, so updating a missing or deleted profile fails instead of silently
    /// doing nothing.
    /// </summary>
    public async Task UpdateAsync(BusinessProfileRow row, CancellationToken ct = default)
    {
        row.RowVersion =
            await _uow.Connection.QuerySingleAsync<long>(new CommandDefinition(@"
UPDATE business_profile SET
  name = @Name, address = @Address, phone = @Phone, tax_office = @TaxOffice, tax_number = @TaxNumber,
  setup_completed_at_utc = @SetupCompletedAtUtc,
  updated_at_utc = @UpdatedAtUtc, updated_by = @UpdatedBy
WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false
RETURNING row_version;", new
            {
                row.Id,
                TenantId = _tenant.TenantId,
                row.Name,
                row.Address,
                row.Phone,
                row.TaxOffice,
                row.TaxNumber,
                row.SetupCompletedAtUtc,
                row.UpdatedAtUtc,
                row.UpdatedBy
            }, transaction: _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }
}
