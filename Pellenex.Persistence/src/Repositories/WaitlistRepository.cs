/*
 * Persists waitlist entries for the current tenant with Dapper. Inserts and updates stamp the
 * tenant and clock times and write the row. They then take row_version from the RETURNING clause
 * and queue an outbox message holding the serialized entity. Reads cover locking a row FOR UPDATE,
 * fetching the lighter WaitlistRow projection, and listing waiting entries in arrival order. For
 * personal-data retention, ListPiiExpiredAsync finds closed entries past a cutoff in batches, and
 * ErasePiiAsync locks, scrubs and re-announces each one. Every query filters by tenant and skips
 * soft-deleted rows.
 */
using System.Data;
using System.Data.Common;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Reservations;
using Pellenex.Domain.Common;
using Pellenex.Domain.Reservations;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class WaitlistRepository : DapperRepositoryBase<WaitlistEntry>, IWaitlistRepository
{
	/// <summary>
	/// Columns shared by the WaitlistRow reads. Tenant and audit columns other than created_at_utc
	/// are left out.
	/// </summary>
	private const string RowColumns =
		"""
		id, branch_id, party_size, customer_name, customer_phone, note, quoted_wait_minutes, status, visit_id,
		closed_at_utc, pii_erased_at_utc, created_at_utc, row_version
		""";

	private readonly IClock clock;

	public WaitlistRepository(
		IUnitOfWork uow,
		IOutboxEnqueuer outbox,
		ITenantContext tenant,
		IClock clock)
		: base(uow, outbox, tenant)
	{
		this.clock = clock;
	}

	/// <summary>
	/// Also used as the entity name on outbox messages.
	/// </summary>
	protected override string TableName => "waitlist_entries";

	public override async Task InsertAsync(
		WaitlistEntry entity,
		CancellationToken ct = default)
	{
		// A caller-assigned id is kept. Only an empty one is replaced.
		if (entity.Id == Guid.Empty)
		{
			entity.Id = Guid.NewGuid();
		}

		// The tenant always comes from the context, overwriting whatever the caller set.
		entity.TenantId = this.Tenant.TenantId;
		var now = this.clock.UtcNow;
		// An existing CreatedAtUtc is preserved, while UpdatedAtUtc is always set to the same
		// clock reading.
		if (entity.CreatedAtUtc == default)
		{
			entity.CreatedAtUtc = now;
		}

		entity.UpdatedAtUtc = now;
		entity.IsDeleted = false;
		// The row is written with version 0, but the entity ends up holding whatever value
		// RETURNING gives back.
		entity.RowVersion = 0;
		var inserted = entity;
		var sql =
			"""
			INSERT INTO waitlist_entries
			  (id, tenant_id, branch_id, party_size, customer_name, customer_phone, note, quoted_wait_minutes, status,
			   visit_id, closed_at_utc, pii_erased_at_utc,
			   created_at_utc, created_by, updated_at_utc, updated_by, is_deleted, row_version)
			VALUES
			  (@Id, @TenantId, @BranchId, @PartySize, @CustomerName, @CustomerPhone, @Note, @QuotedWaitMinutes, @Status,
			   @VisitId, @ClosedAtUtc, @PiiErasedAtUtc,
			   @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted, @RowVersion)
			RETURNING row_version;
			""";

		// QuerySingleAsync throws if no row comes back, so the outbox step below is reached only
		// after a successful insert.
		inserted.RowVersion = await this.Uow.Connection.QuerySingleAsync<long>(
			new CommandDefinition(
				sql,
				Parameters(entity),
				transaction: this.Uow.Transaction,
				cancellationToken: ct)).ConfigureAwait(false);

		// The serialized entity already carries the returned row version.
		await this.Outbox.EnqueueAsync(
			this.TableName,
			entity.Id,
			"insert",
			OutboxJson.Serialize(entity),
			ct).ConfigureAwait(false);
	}

	/// <summary>
	/// Only the listed columns change. The id, branch, creation fields and row_version are not
	/// written by this statement.
	/// </summary>
	public override async Task UpdateAsync(
		WaitlistEntry entity,
		CancellationToken ct = default)
	{
		entity.TenantId = this.Tenant.TenantId;
		entity.UpdatedAtUtc = this.clock.UtcNow;
		var updated = entity;
		var sql =
			"""
			UPDATE waitlist_entries SET
			  party_size = @PartySize,
			  customer_name = @CustomerName,
			  customer_phone = @CustomerPhone,
			  note = @Note,
			  quoted_wait_minutes = @QuotedWaitMinutes,
			  status = @Status,
			  visit_id = @VisitId,
			  closed_at_utc = @ClosedAtUtc,
			  pii_erased_at_utc = @PiiErasedAtUtc,
			  updated_at_utc = @UpdatedAtUtc,
			  updated_by = @UpdatedBy
			WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false
			RETURNING row_version;
			""";

		// A missing, deleted or other-tenant row makes RETURNING yield nothing, so
		// QuerySingleAsync throws and no outbox message is queued.
		updated.RowVersion = await this.Uow.Connection.QuerySingleAsync<long>(
			new CommandDefinition(
				sql,
				Parameters(entity),
				transaction: this.Uow.Transaction,
				cancellationToken: ct)).ConfigureAwait(false);

		await this.Outbox.EnqueueAsync(
			this.TableName,
			entity.Id,
			"update",
			OutboxJson.Serialize(entity),
			ct).ConfigureAwait(false);
	}

	/// <summary>
	/// Returns the full entity, or null if not found. The row lock lasts until the unit of work's
	/// transaction ends, so this is only meaningful inside one.
	/// </summary>
	public Task<WaitlistEntry?> LockForUpdateAsync(
		Guid id,
		CancellationToken ct = default)
	{
		const string sql =
			"""
			SELECT * FROM waitlist_entries WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false FOR UPDATE;
			""";
		return this.Uow.Connection.QuerySingleOrDefaultAsync<WaitlistEntry>(
			new CommandDefinition(
				sql,
				new
				{
					Id = id,
					this.Tenant.TenantId,
				},
				this.Uow.Transaction,
				cancellationToken: ct));
	}

	/// <summary>
	/// Reads the projection without taking any lock. Returns null when the row is missing or
	/// deleted.
	/// </summary>
	public Task<WaitlistRow?> GetRowAsync(
		Guid id,
		CancellationToken ct = default)
	{
		var sql =
			$"""
			SELECT {RowColumns} FROM waitlist_entries WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false;
			""";
		return this.Uow.Connection.QuerySingleOrDefaultAsync<WaitlistRow>(
			new CommandDefinition(
				sql,
				new
				{
					Id = id,
					this.Tenant.TenantId,
				},
				this.Uow.Transaction,
				cancellationToken: ct));
	}

	// Bekliyordakiler gelme sırasıyla (created_at_utc) — sıra numarası liste konumundan türer.
	public async Task<IReadOnlyList<WaitlistRow>> ListWaitingAsync(
		Guid branchId,
		CancellationToken ct = default)
	{
		// Ordering by id breaks ties between equal created_at_utc values, so list positions stay
		// stable between calls.
		var sql =
			$"""
			SELECT {RowColumns} FROM waitlist_entries
			WHERE tenant_id = @TenantId AND branch_id = @BranchId AND is_deleted = false AND status = 'Waiting'
			ORDER BY created_at_utc, id;
			""";
		var rows = await this.Uow.Connection.QueryAsync<WaitlistRow>(
			new CommandDefinition(
				sql,
				new
				{
					this.Tenant.TenantId,
					BranchId = branchId,
				},
				this.Uow.Transaction,
				cancellationToken: ct)).ConfigureAwait(false);
		return rows.AsList();
	}

	/// <summary>
	/// Returns the oldest-closed entries first, capped at limit. Erased rows drop out through
	/// pii_erased_at_utc IS NULL, so repeated calls work through the backlog. Rows with no
	/// closed_at_utc are never returned.
	/// </summary>
	public async Task<IReadOnlyList<Guid>> ListPiiExpiredAsync(
		DateTime cutoffUtc,
		int limit,
		CancellationToken ct = default)
	{
		// Bekliyorda olan kayıt kapanmış değil — cutoff'a göre geçmez.
		const string sql =
			"""
			SELECT id FROM waitlist_entries
			WHERE tenant_id = @TenantId AND is_deleted = false AND pii_erased_at_utc IS NULL
			  AND status <> 'Waiting' AND closed_at_utc IS NOT NULL AND closed_at_utc <= @CutoffUtc
			ORDER BY closed_at_utc
			LIMIT @Limit;
			""";
		var ids = await this.Uow.Connection.QueryAsync<Guid>(
			new CommandDefinition(
				sql,
				new
				{
					this.Tenant.TenantId,
					CutoffUtc = cutoffUtc,
					Limit = limit,
				},
				this.Uow.Transaction,
				cancellationToken: ct)).ConfigureAwait(false);
		return ids.AsList();
	}

	/// <summary>
	/// Returns false when the row is missing, deleted or already erased, and true after scrubbing
	/// it.
	/// </summary>
	public async Task<bool> ErasePiiAsync(
		Guid id,
		DateTime nowUtc,
		Guid? actorUserId,
		CancellationToken ct = default)
	{
		// The lock serialises concurrent erasures of the same entry. A second caller waits, and
		// once the first commits it finds the row already erased.
		const string lockSql =
			"""
			SELECT id, customer_name FROM waitlist_entries
			WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false AND pii_erased_at_utc IS NULL
			FOR UPDATE;
			""";
		var previous = await this.Uow.Connection.QuerySingleOrDefaultAsync<(Guid Id, string? Name)>(
			new CommandDefinition(
				lockSql,
				new
				{
					Id = id,
					this.Tenant.TenantId,
				},
				this.Uow.Transaction,
				cancellationToken: ct)).ConfigureAwait(false);
		// A missing or already erased row reads as an empty id. A NULL customer_name is still erased.
		if (previous.Id == Guid.Empty)
		{
			return false;
		}

		// Phone and note are cleared. The name is replaced by a value derived from the old name.
		// updated_by is kept when no actor is given. RETURNING * supplies the full row for the
		// outbox message.
		const string sql =
			"""
			UPDATE waitlist_entries SET
			  customer_phone = NULL,
			  note = NULL,
			  customer_name = @Name,
			  pii_erased_at_utc = @Now,
			  updated_at_utc = @Now,
			  updated_by = COALESCE(@ActorUserId, updated_by)
			WHERE id = @Id AND tenant_id = @TenantId
			RETURNING *;
			""";
		var erased = await this.Uow.Connection.QuerySingleAsync<WaitlistEntry>(
			new CommandDefinition(
				sql,
				new
				{
					Id = id,
					this.Tenant.TenantId,
					Name = ReservationPii.ErasedName(previous.Name),
					Now = nowUtc,
					ActorUserId = actorUserId,
				},
				this.Uow.Transaction,
				cancellationToken: ct)).ConfigureAwait(false);

		// Queued as an "update", so consumers receive the scrubbed row rather than a distinct
		// erase event.
		await this.Outbox.EnqueueAsync(
			this.TableName,
			id,
			"update",
			OutboxJson.Serialize(erased),
			ct).ConfigureAwait(false);
		return true;
	}

	/// <summary>
	/// Builds parameters from the entity's properties, then overrides Status with its ToString
	/// text. The queries compare that text against literals such as 'Waiting'.
	/// </summary>
	private static DynamicParameters Parameters(WaitlistEntry entry)
	{
		DynamicParameters parameters = new(entry);
		parameters.Add("Status", entry.Status.ToString(), DbType.String);
		return parameters;
	}
}
