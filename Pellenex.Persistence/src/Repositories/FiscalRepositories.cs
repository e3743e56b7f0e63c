/*
 * Stores per-terminal fiscal device records and fiscal catalog data for the current tenant, using
 * Dapper on the unit of work's connection and transaction. Every statement filters by
 * tenant.TenantId, and lookups by terminal or product skip soft-deleted rows. Device rows are
 * upserted by terminal. The agent key changes in two steps: a key is staged as pending, then
 * approved. Each step runs only if the approved key still equals the value the caller last saw.
 * Catalog writes to products or terminals return the updated row and enqueue it to the outbox only
 * after the update matched.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Dapper;
using Pellenex.Domain.Cash;
using Pellenex.Domain.Catalog;
using Pellenex.Domain.Fiscal;

namespace Pellenex.Persistence.Repositories;

/// <summary>Дар ключи агента — отдельная таблица: не стирается ресинком склада/справочников.</summary>
internal sealed class FiscalDeviceRepository(IUnitOfWork uow, ITenantContext tenant, IClock clock)
	: IFiscalDeviceRepository
{
	/// <summary>
	/// The aliases map snake_case columns onto entity properties. The jsonb sections column is cast
	/// to text so it can fill a string property.
	/// </summary>
	private const string Columns = """

		id AS Id, tenant_id AS TenantId, terminal_id AS TerminalId, vendor AS Vendor, model AS Model, serial_no AS SerialNo,
		firmware_version AS FirmwareVersion, sections::text AS Sections, synced_at_utc AS SyncedAtUtc, agent_public_key AS AgentPublicKey,
		agent_public_key_pending AS AgentPublicKeyPending, agent_key_approved_by AS AgentKeyApprovedBy, agent_key_approved_at_utc AS AgentKeyApprovedAtUtc,
		created_at_utc AS CreatedAtUtc, created_by AS CreatedBy, updated_at_utc AS UpdatedAtUtc, updated_by AS UpdatedBy,
		row_version AS RowVersion, is_deleted AS IsDeleted
		""";

	/// <summary>
	/// Returns null when the terminal has no live device row. Soft-deleted rows are never returned.
	/// </summary>
	public Task<FiscalDevice?> GetByTerminalAsync(Guid terminalId, CancellationToken ct = default) =>
		uow.Connection.QuerySingleOrDefaultAsync<FiscalDevice>(new CommandDefinition($"""
			SELECT {Columns} FROM fiscal_devices WHERE tenant_id = @TenantId AND terminal_id = @TerminalId AND is_deleted = false;
			""", new { TenantId = tenant.TenantId, TerminalId = terminalId }, transaction: uow.Transaction, cancellationToken: ct));

	/// <summary>
	/// Fills Id, TenantId and the timestamps on the passed object before writing. A caller-set
	/// CreatedAtUtc is kept; only a default value is replaced with now.
	/// </summary>
	public async Task UpsertAsync(FiscalDevice device, CancellationToken ct = default)
	{
		if (device.Id == Guid.Empty) device.Id = Guid.NewGuid();
		device.TenantId = tenant.TenantId;
		var now = clock.UtcNow;
		if (device.CreatedAtUtc == default) device.CreatedAtUtc = now;
		device.UpdatedAtUtc = now;
		var p = new DynamicParameters();
		p.Add("Id", device.Id); p.Add("TenantId", device.TenantId); p.Add("TerminalId", device.TerminalId);
		// The explicit DbType.String lets a null string be sent as a typed parameter. Sections
		// goes as text and is cast to jsonb in the SQL.
		p.Add("Vendor", device.Vendor, System.Data.DbType.String); p.Add("Model", device.Model, System.Data.DbType.String);
		p.Add("SerialNo", device.SerialNo, System.Data.DbType.String);
		p.Add("FirmwareVersion", device.FirmwareVersion, System.Data.DbType.String);
		p.Add("Sections", device.Sections, System.Data.DbType.String);
		p.Add("SyncedAtUtc", device.SyncedAtUtc);
		p.Add("CreatedAtUtc", device.CreatedAtUtc); p.Add("CreatedBy", device.CreatedBy);
		p.Add("UpdatedAtUtc", device.UpdatedAtUtc); p.Add("UpdatedBy", device.UpdatedBy);
		// The ON CONFLICT target with WHERE is_deleted = false needs a matching partial unique
		// index, so a soft-deleted row never conflicts and a new row is inserted beside it. On
		// conflict, only hardware fields, synced_at_utc and the updated stamps change. id,
		// created_*, row_version and all agent key columns keep their stored values.
		var (id, rowVersion) = await uow.Connection.QuerySingleAsync<(Guid Id, long RowVersion)>(new CommandDefinition($"""
			INSERT INTO fiscal_devices
			  (id, tenant_id, terminal_id, vendor, model, serial_no, firmware_version, sections, synced_at_utc,
			   created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
			VALUES
			  (@Id, @TenantId, @TerminalId, @Vendor, @Model, @SerialNo, @FirmwareVersion, @Sections::jsonb, @SyncedAtUtc,
			   @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, 0, false)
			ON CONFLICT (tenant_id, terminal_id) WHERE is_deleted = false DO UPDATE SET
			  vendor = EXCLUDED.vendor,
			  model = EXCLUDED.model,
			  serial_no = EXCLUDED.serial_no,
			  firmware_version = EXCLUDED.firmware_version,
			  sections = EXCLUDED.sections,
			  synced_at_utc = EXCLUDED.synced_at_utc,
			  updated_at_utc = EXCLUDED.updated_at_utc,
			  updated_by = EXCLUDED.updated_by
			RETURNING id, row_version;
			""", p, uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
		// On the update path the returned id is the existing row's, not the Guid generated above.
		// It is written back so the caller's object matches the stored row.
		device.Id = id;
		device.RowVersion = rowVersion;
	}

	/// <summary>
	/// Stages pendingKey only if the approved key still equals expectedApproved. IS NOT DISTINCT
	/// FROM makes null match null, meaning no approved key yet. A pending key equal to the approved
	/// one is stored as NULL, and a null pendingKey clears the staged key. Example: approved "A";
	/// with expected "A" and pending "B", pending becomes "B". With expected "X", no row matches
	/// and false is returned.
	/// </summary>
	public async Task<bool> SetPendingAgentKeyAsync(Guid terminalId, string? expectedApproved, string? pendingKey, CancellationToken ct = default)
	{
		var n = await uow.Connection.ExecuteAsync(new CommandDefinition("""
			UPDATE fiscal_devices SET
			  agent_public_key_pending = CASE WHEN @Pending::text IS NOT DISTINCT FROM agent_public_key THEN NULL ELSE @Pending::text END,
			  updated_at_utc = @Now
			WHERE tenant_id = @TenantId AND terminal_id = @TerminalId AND is_deleted = false
			  AND agent_public_key IS NOT DISTINCT FROM @Expected::text;
			""", new
		{
			TenantId = tenant.TenantId,
			TerminalId = terminalId,
			Expected = expectedApproved,
			Pending = pendingKey,
			Now = clock.UtcNow
		}, uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
		// False means either no live device for the terminal or a concurrent change to the
		// approved key.
		return n == 1;
	}

	/// <summary>
	/// Promotes the staged key only when the approved key still equals expectedApproved and the
	/// stored pending key equals pendingKey. Plain = never matches a NULL pending. It clears
	/// pending and records the approver in both the approval and updated_by columns. Example:
	/// approved null, pending "B"; a call with (null, "B") sets approved to "B". Repeating the same
	/// call returns false, because approved is now "B" and pending is NULL.
	/// </summary>
	public async Task<bool> ApproveAgentKeyAsync(Guid terminalId, string? expectedApproved, string pendingKey, Guid? approvedBy, CancellationToken ct = default)
	{
		// One timestamp feeds both agent_key_approved_at_utc and updated_at_utc, so the two are
		// equal.
		var now = clock.UtcNow;
		var n = await uow.Connection.ExecuteAsync(new CommandDefinition("""
			UPDATE fiscal_devices SET
			  agent_public_key = @Pending::text,
			  agent_public_key_pending = NULL,
			  agent_key_approved_by = @UserId,
			  agent_key_approved_at_utc = @Now,
			  updated_at_utc = @Now,
			  updated_by = @UserId
			WHERE tenant_id = @TenantId AND terminal_id = @TerminalId AND is_deleted = false
			  AND agent_public_key IS NOT DISTINCT FROM @Expected::text
			  AND agent_public_key_pending = @Pending::text;
			""", new
		{
			TenantId = tenant.TenantId,
			TerminalId = terminalId,
			Expected = expectedApproved,
			Pending = pendingKey,
			UserId = approvedBy,
			Now = now
		}, uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
		return n == 1;
	}
}

/// <summary>Каталог ФН: строки products для syncData (штрихкод — основной, куб²; раздел ФН — §2) и выбор товаров
/// для покрытия. Запись через UoW — outbox в одной транзакции со своим HW-сервисом.</summary>
internal sealed class FiscalCatalogRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
	: IFiscalCatalogRepository
{
	/// <summary>
	/// An empty id set returns without querying. Barcode takes a live primary code first, then the
	/// oldest by created_at_utc, or null if none exists. products.is_deleted is not filtered here.
	/// Ids not found are simply absent, and row order is not defined.
	/// </summary>
	public async Task<IReadOnlyList<FiscalProductInfo>> ListProductInfoAsync(IReadOnlyCollection<Guid> productIds, CancellationToken ct = default)
	{
		if (productIds.Count == 0) return [];
		var rows = await uow.Connection.QueryAsync<FiscalProductInfo>(new CommandDefinition("""
			SELECT p.id AS ProductId, p.is_fixed_price AS IsFixedPrice, p.fiscal_section_no AS FiscalSectionNo,
			       (SELECT b.code FROM barcodes b
			         WHERE b.product_id = p.id AND b.tenant_id = p.tenant_id AND b.is_deleted = false
			         ORDER BY b.is_primary DESC, b.created_at_utc LIMIT 1) AS Barcode, p.category_id AS CategoryId
			FROM products p
			WHERE p.tenant_id = @TenantId AND p.id = ANY(@Ids);
			""", new { TenantId = tenant.TenantId, Ids = productIds.ToArray() }, uow.Transaction, cancellationToken: ct))
			.ConfigureAwait(false);
		return rows.AsList();
	}

	/// <summary>
	/// The inner join with taxes drops any active product whose tax_id has no taxes row. Results
	/// are ordered by name for display.
	/// </summary>
	public async Task<IReadOnlyList<FiscalCoverageProduct>> ListActiveCoverageProductsAsync(CancellationToken ct = default)
	{
		var rows = await uow.Connection.QueryAsync<FiscalCoverageProduct>(new CommandDefinition("""
			SELECT p.id AS ProductId, p.name AS Name, t.rate AS TaxRate, p.is_fixed_price AS IsFixedPrice,
			       p.fiscal_section_no AS FiscalSectionNo, p.category_id AS CategoryId
			FROM products p
			JOIN taxes t ON t.id = p.tax_id
			WHERE p.tenant_id = @TenantId AND p.is_deleted = false AND p.is_active = true
			ORDER BY p.name;
			""", new { TenantId = tenant.TenantId }, uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
		return rows.AsList();
	}

	public async Task<IReadOnlyDictionary<Guid, string>> ListUnitCodesAsync(IReadOnlyCollection<Guid> unitIds, CancellationToken ct = default)
	{
		// An empty id set returns an empty map without querying. Ids not found for this tenant are
		// absent from the result.
		if (unitIds.Count == 0) return new Dictionary<Guid, string>();
		var rows = await uow.Connection.QueryAsync<(Guid Id, string Code)>(new CommandDefinition(
			"SELECT id, code FROM units WHERE tenant_id = @TenantId AND id = ANY(@Ids);",
			new { TenantId = tenant.TenantId, Ids = unitIds.ToArray() }, uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
		return rows.ToDictionary(r => r.Id, r => r.Code);
	}

	/// <summary>
	/// Returns false when the product is missing, belongs to another tenant or is deleted. A null
	/// sectionNo clears the section. The full row from RETURNING * is serialized as an "update"
	/// outbox event, which is enqueued only after the update matched.
	/// </summary>
	public async Task<bool> SetProductSectionAsync(Guid productId, int? sectionNo, Guid? userId, CancellationToken ct = default)
	{
		var updated = await uow.Connection.QuerySingleOrDefaultAsync<Product>(new CommandDefinition("""
			UPDATE products SET fiscal_section_no = @SectionNo, updated_at_utc = @Now, updated_by = @UserId
			WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false
			RETURNING *;
			""", new { Id = productId, TenantId = tenant.TenantId, SectionNo = sectionNo, Now = clock.UtcNow, UserId = userId }, uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
		if (updated is null) return false;
		await outbox.EnqueueAsync("products", updated.Id, "update",
			OutboxJson.Serialize(updated), ct).ConfigureAwait(false);
		return true;
	}

	/// <summary>
	/// Returns null both for a missing terminal and for one with no fiscal mode, so callers cannot
	/// tell these apart.
	/// </summary>
	public Task<string?> GetTerminalFiscalModeAsync(Guid terminalId, CancellationToken ct = default) =>
		uow.Connection.QuerySingleOrDefaultAsync<string?>(new CommandDefinition(
			"SELECT fiscal_mode FROM terminals WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false;",
			new { Id = terminalId, TenantId = tenant.TenantId }, uow.Transaction, cancellationToken: ct));

	/// <summary>
	/// Mode is added with DbType.String so a null clears fiscal_mode as a typed parameter. The
	/// outbox pattern matches SetProductSectionAsync, using the "terminals" stream.
	/// </summary>
	public async Task<bool> SetTerminalFiscalModeAsync(Guid terminalId, string? mode, Guid? userId, CancellationToken ct = default)
	{
		var p = new DynamicParameters();
		p.Add("Id", terminalId); p.Add("TenantId", tenant.TenantId);
		p.Add("Mode", mode, System.Data.DbType.String);
		p.Add("Now", clock.UtcNow); p.Add("UserId", userId);
		var updated = await uow.Connection.QuerySingleOrDefaultAsync<Terminal>(new CommandDefinition("""
			UPDATE terminals SET fiscal_mode = @Mode, updated_at_utc = @Now, updated_by = @UserId
			WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false
			RETURNING *;
			""", p, uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
		if (updated is null) return false;
		await outbox.EnqueueAsync("terminals", updated.Id, "update",
			OutboxJson.Serialize(updated), ct).ConfigureAwait(false);
		return true;
	}
}
