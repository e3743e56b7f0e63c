/*
 * Loads a branch's setup checklist in one database round trip: counts of tables, stations, devices
 * and staff, plus lists of gaps such as kitchen stations with no kitchen printer and product
 * categories with no routing rule. Seven SELECT statements go out as one command through
 * QueryMultipleAsync, and their result sets are read back in the same order into a
 * RestaurantReadinessSnapshot. Every query is scoped to the current tenant. All but the category
 * and user queries are also scoped to the given branch. The query runs on the unit of work's
 * connection and transaction.
 */
using System.Data.Common;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class RestaurantReadinessRepository : IRestaurantReadinessRepository
{
	private readonly IUnitOfWork _uow;
	private readonly ITenantContext _tenant;

	public RestaurantReadinessRepository(
		IUnitOfWork uow,
		ITenantContext tenant)
	{
		_uow = uow;
		_tenant = tenant;
	}

	/// <summary>
	/// sinceUtc only bounds which print jobs count toward each printer's totals. The other figures
	/// ignore it.
	/// </summary>
	public async Task<RestaurantReadinessSnapshot> LoadAsync(
		Guid branchId,
		DateTime sinceUtc,
		CancellationToken ct = default)
	{
		// COUNT returns bigint in PostgreSQL, so each count is cast to int to match the int
		// properties it is read into. Aggregate SELECTs without GROUP BY always return exactly one
		// row, even for a branch with no data, so the single-row reads below get zeros rather than
		// nothing.
		const string sql =
			"""
			SELECT COUNT(*)::int AS ActiveTables,
			       COUNT(*) FILTER (WHERE section IS NULL OR btrim(section) = '')::int AS TablesWithoutSection
			FROM tables
			WHERE tenant_id = @TenantId AND branch_id = @BranchId AND is_deleted = false AND is_active = true;

			SELECT COUNT(*)::int FROM kitchen_stations
			WHERE tenant_id = @TenantId AND branch_id = @BranchId AND is_deleted = false AND is_active = true;

			-- İstasyona özel ya da şube geneli (station_id NULL) aktif mutfak yazıcısı olmayan istasyonlar.
			SELECT s.name FROM kitchen_stations s
			WHERE s.tenant_id = @TenantId AND s.branch_id = @BranchId AND s.is_deleted = false AND s.is_active = true
			  AND NOT EXISTS (
			    SELECT 1 FROM printers p
			    WHERE p.tenant_id = s.tenant_id AND p.branch_id = s.branch_id AND p.role = 'Kitchen'
			      AND p.is_active = true AND p.is_deleted = false
			      AND (p.station_id = s.id OR p.station_id IS NULL))
			ORDER BY s.sort_order, s.name;

			-- Aktif ürünü olan ama şubede kategori yönlendirme kuralı bulunmayan kategoriler.
			SELECT c.name FROM categories c
			WHERE c.tenant_id = @TenantId AND c.is_deleted = false
			  AND EXISTS (
			    SELECT 1 FROM products pr
			    WHERE pr.tenant_id = c.tenant_id AND pr.category_id = c.id AND pr.is_deleted = false AND pr.is_active = true)
			  AND NOT EXISTS (
			    SELECT 1 FROM routing_rules r
			    WHERE r.tenant_id = c.tenant_id AND r.branch_id = @BranchId AND r.category_id = c.id AND r.is_deleted = false)
			ORDER BY c.sort_order, c.name;

			SELECT p.id AS PrinterId, p.name AS Name, p.role AS Role,
			       COUNT(j.id)::int AS TotalJobs,
			       COUNT(j.id) FILTER (WHERE j.status IN ('Failed', 'Uncertain'))::int AS FailedOrUncertainJobs
			FROM printers p
			LEFT JOIN print_jobs j ON j.tenant_id = p.tenant_id AND j.printer_id = p.id
			  AND j.is_deleted = false AND j.created_at_utc >= @SinceUtc
			WHERE p.tenant_id = @TenantId AND p.branch_id = @BranchId AND p.is_deleted = false AND p.is_active = true
			GROUP BY p.id, p.name, p.role, p.created_at_utc
			ORDER BY p.created_at_utc, p.name;

			SELECT COUNT(*)::int FROM devices
			WHERE tenant_id = @TenantId AND branch_id = @BranchId AND is_deleted = false AND revoked_at_utc IS NULL;

			SELECT COUNT(*) FILTER (WHERE role IN ('Waiter', 'Cashier'))::int AS ServiceStaff,
			       COUNT(*) FILTER (WHERE role IN ('Manager', 'Admin'))::int AS Managers
			FROM users
			WHERE tenant_id = @TenantId AND is_deleted = false AND is_active = true;
			""";

		using SqlMapper.GridReader grid = await this._uow.Connection.QueryMultipleAsync(
			new CommandDefinition(
				sql,
				new
				{
					TenantId = this._tenant.TenantId,
					BranchId = branchId,
					SinceUtc = sinceUtc,
				},
				this._uow.Transaction,
				cancellationToken: ct)).ConfigureAwait(false);

		// Each read consumes the next result set, so these reads must stay in the same order as
		// the SELECTs. Reordering either side would map counts onto the wrong fields or fail on
		// shape.
		TableCounts tables = await grid.ReadSingleAsync<TableCounts>().ConfigureAwait(false);
		int activeStations = await grid.ReadSingleAsync<int>().ConfigureAwait(false);
		// A station is covered by an active kitchen printer tied to it or by one with a NULL
		// station_id. One branch-wide kitchen printer therefore empties this list.
		var stationsWithoutPrinter = (await grid.ReadAsync<string>().ConfigureAwait(false)).AsList();
		// Categories are tenant-wide. One appears here only if it has at least one active product
		// and no live routing rule for this branch.
		var categoriesWithoutRouting = (await grid.ReadAsync<string>().ConfigureAwait(false)).AsList();
		// The printer query LEFT JOINs jobs and filters them in the ON clause, so a printer with
		// no recent jobs still appears with TotalJobs 0. It is not dropped.
		var printers = (await grid.ReadAsync<PrinterRow>().ConfigureAwait(false))
			.Select(p => new PrinterJobStats(p.PrinterId, p.Name, p.Role, p.TotalJobs, p.FailedOrUncertainJobs))
			.ToList();
		// Counts devices whose revoked_at_utc is NULL. Active or deleted flags on the device are
		// not checked beyond is_deleted.
		int devices = await grid.ReadSingleAsync<int>().ConfigureAwait(false);
		// Staff counts cover the whole tenant, not just this branch. Roles other than the four
		// listed fall into neither count.
		UserCounts users = await grid.ReadSingleAsync<UserCounts>().ConfigureAwait(false);

		return new RestaurantReadinessSnapshot(
			tables.ActiveTables,
			tables.TablesWithoutSection,
			activeStations,
			stationsWithoutPrinter,
			categoriesWithoutRouting,
			printers,
			devices,
			users.ServiceStaff,
			users.Managers);
	}

	/// <summary>
	/// Property names match the SQL column aliases so Dapper can map the first result set by name.
	/// </summary>
	private sealed class TableCounts
	{
		public int ActiveTables { get; set; }

		public int TablesWithoutSection { get; set; }
	}

	/// <summary>
	/// Intermediate row for the printer result set, converted into PrinterJobStats before
	/// returning.
	/// </summary>
	private sealed class PrinterRow
	{
		public Guid PrinterId { get; set; }

		public string Name { get; set; } = string.Empty;

		public string Role { get; set; } = string.Empty;

		public int TotalJobs { get; set; }

		public int FailedOrUncertainJobs { get; set; }
	}

	private sealed class UserCounts
	{
		public int ServiceStaff { get; set; }

		public int Managers { get; set; }
	}
}
