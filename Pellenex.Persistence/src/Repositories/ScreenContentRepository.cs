/*
 * Stores and reads signage content, per-target playlist items, AI settings and AI usage records in
 * Postgres through Dapper. Every statement is filtered by the current tenant's id and goes through
 * Cmd, so it runs on the caller's unit-of-work connection and transaction. Content and playlist
 * reads skip soft-deleted rows, and deletes only set is_deleted. Deleting content also
 * soft-deletes the playlist items that point at it, so both updates land or roll back together
 * with the caller's transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Dapper;

namespace Pellenex.Persistence.Repositories
{
    /// <summary>
    /// Signage content (blobs + spec + playlist). Tenant-scoped, soft-delete, the caller's unit of work
    /// owns the connection/transaction. Hosted content is stored as a bytea blob in Postgres.
    /// </summary>
    internal sealed class ScreenContentRepository : IScreenContentRepository
    {
        /// <summary>
        /// Supplies the open connection and the current transaction; this class never opens,
        /// commits or disposes either.
        /// </summary>
        private readonly IUnitOfWork _uow;
        private readonly ITenantContext _tenant;

        /// <summary>
        /// The aliases match the ScreenContentRow property names so Dapper can map by name; spec is
        /// cast to text so the jsonb value arrives as the SpecJson string. The data blob is left
        /// out so listings never pull bytes, and GetContentDataAsync reads it on its own.
        /// </summary>
        private const string ContentColumns = """

id AS Id, kind AS Kind, name AS Name, status AS Status, spec::text AS SpecJson, prompt AS Prompt,
design_id AS DesignId, content_type AS ContentType, size_bytes AS SizeBytes,
created_at_utc AS CreatedAtUtc, updated_at_utc AS UpdatedAtUtc
""";

        /// <summary>
        /// Shared by ListPlaylistAsync and GetPlaylistItemAsync, so both map ScreenPlaylistRow the
        /// same way.
        /// </summary>
        private const string PlaylistColumns = """

id AS Id, content_id AS ContentId, target AS Target, sort_order AS SortOrder, duration_seconds AS DurationSeconds,
start_date AS StartDate, end_date AS EndDate, start_time AS StartTime, end_time AS EndTime, enabled AS Enabled,
created_at_utc AS CreatedAtUtc, updated_at_utc AS UpdatedAtUtc
""";

        public ScreenContentRepository(IUnitOfWork uow, ITenantContext tenant) { _uow = uow; _tenant = tenant; }

        /// <summary>
        /// Binds every command to the unit of work's transaction, so reads see uncommitted writes
        /// made earlier in the same unit. Buffered means all rows are read before the call returns.
        /// </summary>
        private CommandDefinition Cmd(string sql, object? args = null, CancellationToken ct = default) =>
            new(sql, args, _uow.Transaction, flags: CommandFlags.Buffered, cancellationToken: ct);

        public async Task<IReadOnlyList<ScreenContentRow>> ListContentsAsync(CancellationToken ct = default)
        {
            // Newest first; id breaks ties between rows with equal created_at_utc so the order is
            // stable between calls.
            const string sql = $"SELECT {ContentColumns} FROM screen_contents WHERE tenant_id = @T AND is_deleted = false ORDER BY created_at_utc DESC, id;";
            return (await _uow.Connection.QueryAsync<ScreenContentRow>(Cmd(sql, new { T = _tenant.TenantId }, ct)).ConfigureAwait(false)).ToList();
        }

        public Task<ScreenContentRow?> GetContentAsync(Guid id, CancellationToken ct = default)
        {
            const string sql = $"SELECT {ContentColumns} FROM screen_contents WHERE id = @Id AND tenant_id = @T AND is_deleted = false;";
            // Yields null when the id does not exist, is soft-deleted or belongs to another
            // tenant.
            return _uow.Connection.QuerySingleOrDefaultAsync<ScreenContentRow?>(Cmd(sql, new { Id = id, T = _tenant.TenantId }, ct));
        }

        public Task<int> CountContentsAsync(string kind, CancellationToken ct = default)
        {
            // Only live rows of the given kind are counted; soft-deleted content does not add to
            // the total.
            const string sql = "SELECT count(*) FROM screen_contents WHERE tenant_id = @T AND kind = @Kind AND is_deleted = false;";
            return _uow.Connection.ExecuteScalarAsync<int>(Cmd(sql, new { T = _tenant.TenantId, Kind = kind }, ct));
        }

        public async Task InsertContentAsync(ScreenContentRow row, byte[]? data, Guid? userId, CancellationToken ct = default)
        {
            // SpecJson is cast to jsonb on the way in, row_version starts at 0, and the user id
            // fills both created_by and updated_by. SizeBytes is taken from the row as given, not
            // measured from data.
            const string sql = """

INSERT INTO screen_contents
  (id, tenant_id, kind, name, status, spec, prompt, design_id, content_type, data, size_bytes,
   created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
VALUES
  (@Id, @T, @Kind, @Name, @Status, @SpecJson::jsonb, @Prompt, @DesignId, @ContentType, @Data, @SizeBytes,
   @CreatedAtUtc, @UserId, @UpdatedAtUtc, @UserId, 0, false);
""";
            await _uow.Connection.ExecuteAsync(Cmd(sql, new
            {
                row.Id, T = _tenant.TenantId, row.Kind, row.Name, row.Status, row.SpecJson, row.Prompt,
                row.DesignId, row.ContentType, Data = data, row.SizeBytes, row.CreatedAtUtc, row.UpdatedAtUtc, UserId = userId,
            }, ct)).ConfigureAwait(false);
        }

        /// <summary>
        /// Changes only name, status and the audit columns; spec, data and the rest stay as
        /// inserted.
        /// </summary>
        public async Task<bool> UpdateContentAsync(Guid id, string name, string status, Guid? userId, DateTime nowUtc, CancellationToken ct = default)
        {
            const string sql = """

UPDATE screen_contents SET name = @Name, status = @Status, updated_at_utc = @Now, updated_by = @UserId
WHERE id = @Id AND tenant_id = @T AND is_deleted = false;
""";
            var affected = await _uow.Connection.ExecuteAsync(Cmd(sql, new { Id = id, T = _tenant.TenantId, Name = name, Status = status, Now = nowUtc, UserId = userId }, ct)).ConfigureAwait(false);
            // False means no live row matched for this tenant, so callers can tell a missing item
            // from a successful update.
            return affected > 0;
        }

        public async Task<ScreenContentData?> GetContentDataAsync(Guid id, CancellationToken ct = default)
        {
            // The data IS NOT NULL filter means content stored without a blob, or tombstoned,
            // yields null instead of an empty array.
            const string sql = "SELECT data AS Data, content_type AS ContentType FROM screen_contents WHERE id = @Id AND tenant_id = @T AND is_deleted = false AND data IS NOT NULL;";
            var row = await _uow.Connection.QuerySingleOrDefaultAsync<DataRow?>(Cmd(sql, new { Id = id, T = _tenant.TenantId }, ct)).ConfigureAwait(false);
            // The private DataRow is mapped first, then copied into the public ScreenContentData.
            return row is null ? null : new ScreenContentData(row.Data, row.ContentType);
        }

        public async Task<bool> DeleteContentAsync(Guid id, Guid? userId, DateTime nowUtc, CancellationToken ct = default)
        {
            // One parameter object serves both statements, so the content row and its playlist
            // items get the same timestamp and user.
            var args = new { Id = id, T = _tenant.TenantId, Now = nowUtc, UserId = userId };
            // Setting data to NULL on delete drops the stored bytes along with hiding the row.
            const string tomb = """

UPDATE screen_contents SET is_deleted = true, data = NULL, updated_at_utc = @Now, updated_by = @UserId
WHERE id = @Id AND tenant_id = @T AND is_deleted = false;
""";
            var affected = await _uow.Connection.ExecuteAsync(Cmd(tomb, args, ct)).ConfigureAwait(false);
            // When nothing matched, the playlist items are left untouched and false is returned.
            if (affected == 0) return false;
            // Cascades the soft delete to every live playlist item that references this content;
            // how many rows it affects is not checked.
            const string items = """

UPDATE screen_playlist_items SET is_deleted = true, updated_at_utc = @Now, updated_by = @UserId
WHERE content_id = @Id AND tenant_id = @T AND is_deleted = false;
""";
            await _uow.Connection.ExecuteAsync(Cmd(items, args, ct)).ConfigureAwait(false);
            return true;
        }

        public async Task<IReadOnlyList<ScreenPlaylistRow>> ListPlaylistAsync(string? target, CancellationToken ct = default)
        {
            // The ::text cast gives Postgres a type for @Target when it is null. A null target
            // lists every target, and a value lists just that one. Rows come grouped by target,
            // then by sort_order, with created_at_utc and id as tie-breakers.
            const string sql = $"SELECT {PlaylistColumns} FROM screen_playlist_items WHERE tenant_id = @T AND is_deleted = false AND (@Target::text IS NULL OR target = @Target) ORDER BY target, sort_order, created_at_utc, id;";
            return (await _uow.Connection.QueryAsync<ScreenPlaylistRow>(Cmd(sql, new { T = _tenant.TenantId, Target = target }, ct)).ConfigureAwait(false)).ToList();
        }

        public Task<ScreenPlaylistRow?> GetPlaylistItemAsync(Guid id, CancellationToken ct = default)
        {
            // Null when the item does not exist, is soft-deleted or belongs to another tenant.
            const string sql = $"SELECT {PlaylistColumns} FROM screen_playlist_items WHERE id = @Id AND tenant_id = @T AND is_deleted = false;";
            return _uow.Connection.QuerySingleOrDefaultAsync<ScreenPlaylistRow?>(Cmd(sql, new { Id = id, T = _tenant.TenantId }, ct));
        }

        public Task<int> NextSortOrderAsync(string target, CancellationToken ct = default)
        {
            // Gives one past the highest live sort_order for the target, and 1 for an empty target
            // through COALESCE(NULL, 0) + 1. For example, live orders 1, 2 and 5 give 6.
            const string sql = "SELECT COALESCE(MAX(sort_order), 0) + 1 FROM screen_playlist_items WHERE tenant_id = @T AND target = @Target AND is_deleted = false;";
            return _uow.Connection.ExecuteScalarAsync<int>(Cmd(sql, new { T = _tenant.TenantId, Target = target }, ct));
        }

        public async Task InsertPlaylistItemAsync(ScreenPlaylistRow row, Guid? userId, CancellationToken ct = default)
        {
            // Like content, the new item starts at row_version 0 with the user recorded as both
            // creator and last updater.
            const string sql = """

INSERT INTO screen_playlist_items
  (id, tenant_id, content_id, target, sort_order, duration_seconds, start_date, end_date, start_time, end_time, enabled,
   created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
VALUES
  (@Id, @T, @ContentId, @Target, @SortOrder, @DurationSeconds, @StartDate, @EndDate, @StartTime, @EndTime, @Enabled,
   @CreatedAtUtc, @UserId, @UpdatedAtUtc, @UserId, 0, false);
""";
            await _uow.Connection.ExecuteAsync(Cmd(sql, new
            {
                row.Id, T = _tenant.TenantId, row.ContentId, row.Target, row.SortOrder, row.DurationSeconds,
                row.StartDate, row.EndDate, row.StartTime, row.EndTime, row.Enabled, row.CreatedAtUtc, row.UpdatedAtUtc,
                UserId = userId,
            }, ct)).ConfigureAwait(false);
        }

        public async Task<bool> UpdatePlaylistItemAsync(ScreenPlaylistRow row, Guid? userId, CancellationToken ct = default)
        {
            // Updates only the schedule fields and enabled; content_id, target and sort_order
            // cannot be changed here. The timestamp comes from row.UpdatedAtUtc, so the caller
            // must set it.
            const string sql = """

UPDATE screen_playlist_items SET
  duration_seconds = @DurationSeconds, start_date = @StartDate, end_date = @EndDate, start_time = @StartTime,
  end_time = @EndTime, enabled = @Enabled, updated_at_utc = @UpdatedAtUtc, updated_by = @UserId
WHERE id = @Id AND tenant_id = @T AND is_deleted = false;
""";
            var affected = await _uow.Connection.ExecuteAsync(Cmd(sql, new
            {
                row.Id, T = _tenant.TenantId, row.DurationSeconds, row.StartDate, row.EndDate, row.StartTime, row.EndTime,
                row.Enabled, row.UpdatedAtUtc, UserId = userId,
            }, ct)).ConfigureAwait(false);
            // False when no live row with this id exists for the tenant.
            return affected > 0;
        }

        public async Task<bool> DeletePlaylistItemAsync(Guid id, Guid? userId, DateTime nowUtc, CancellationToken ct = default)
        {
            // Deletes only the playlist item; the content it points at is not touched.
            const string sql = """

UPDATE screen_playlist_items SET is_deleted = true, updated_at_utc = @Now, updated_by = @UserId
WHERE id = @Id AND tenant_id = @T AND is_deleted = false;
""";
            var affected = await _uow.Connection.ExecuteAsync(Cmd(sql, new { Id = id, T = _tenant.TenantId, Now = nowUtc, UserId = userId }, ct)).ConfigureAwait(false);
            return affected > 0;
        }

        public async Task SetPlaylistOrderAsync(string target, IReadOnlyList<Guid> orderedIds, CancellationToken ct = default)
        {
            // An id that is not a live item of this tenant and target matches nothing and is
            // skipped without error.
            const string sql = """

UPDATE screen_playlist_items SET sort_order = @Order
WHERE id = @Id AND tenant_id = @T AND target = @Target AND is_deleted = false;
""";
            // Runs one UPDATE per id, turning list position into a 1-based order: [a, b, c] gives
            // a=1, b=2, c=3. Items missing from the list keep their old sort_order, and an empty
            // list runs no statements.
            for (var i = 0; i < orderedIds.Count; i++)
            {
                await _uow.Connection.ExecuteAsync(Cmd(sql, new { Id = orderedIds[i], T = _tenant.TenantId, Target = target, Order = i + 1 }, ct)).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Null when the tenant has no settings row yet.
        /// </summary>
        public Task<AiSettingsRow?> GetAiSettingsAsync(CancellationToken ct = default)
        {
            const string sql = "SELECT model AS Model, monthly_cap_usd AS MonthlyCapUsd FROM ai_settings WHERE tenant_id = @T;";
            return _uow.Connection.QuerySingleOrDefaultAsync<AiSettingsRow?>(Cmd(sql, new { T = _tenant.TenantId }, ct));
        }

        public async Task UpsertAiSettingsAsync(AiSettingsRow row, Guid? userId, DateTime nowUtc, CancellationToken ct = default)
        {
            // ON CONFLICT on tenant_id keeps a single settings row per tenant. provider is written
            // only when the row is first inserted; an update changes model, cap and audit fields
            // only.
            const string sql = """

INSERT INTO ai_settings (tenant_id, provider, model, monthly_cap_usd, updated_at_utc, updated_by)
VALUES (@T, 'anthropic', @Model, @Cap, @Now, @UserId)
ON CONFLICT (tenant_id) DO UPDATE SET model = @Model, monthly_cap_usd = @Cap, updated_at_utc = @Now, updated_by = @UserId;
""";
            await _uow.Connection.ExecuteAsync(Cmd(sql, new { T = _tenant.TenantId, Model = row.Model, Cap = row.MonthlyCapUsd, Now = nowUtc, UserId = userId }, ct)).ConfigureAwait(false);
        }

        public async Task InsertAiUsageAsync(AiUsageRow row, Guid? userId, CancellationToken ct = default)
        {
            // Every call adds a new row; nothing in this class updates or deletes usage rows.
            const string sql = """

INSERT INTO ai_usage (id, tenant_id, at_utc, model, purpose, input_tokens, output_tokens, cost_usd, ok, created_by)
VALUES (@Id, @T, @AtUtc, @Model, @Purpose, @InputTokens, @OutputTokens, @CostUsd, @Ok, @UserId);
""";
            await _uow.Connection.ExecuteAsync(Cmd(sql, new
            {
                row.Id, T = _tenant.TenantId, row.AtUtc, row.Model, row.Purpose, row.InputTokens, row.OutputTokens, row.CostUsd, row.Ok, UserId = userId,
            }, ct)).ConfigureAwait(false);
        }

        public async Task<(int requests, decimal costUsd, long inputTokens, long outputTokens)> SumAiUsageAsync(DateTime fromUtc, DateTime toUtc, CancellationToken ct = default)
        {
            // The window is half-open, at_utc >= from and < to, so back-to-back periods never
            // count a row twice. With no rows, count is 0 and the COALESCEs turn the null sums
            // into 0. The casts match the int and long types of SumRow.
            const string sql = """

SELECT count(*)::int AS Requests, COALESCE(sum(cost_usd), 0) AS CostUsd,
       COALESCE(sum(input_tokens), 0)::bigint AS InputTokens, COALESCE(sum(output_tokens), 0)::bigint AS OutputTokens
FROM ai_usage WHERE tenant_id = @T AND at_utc >= @From AND at_utc < @To;
""";
            // An aggregate without GROUP BY always returns exactly one row, so QuerySingleAsync
            // does not fail on an empty window.
            var row = await _uow.Connection.QuerySingleAsync<SumRow>(Cmd(sql, new { T = _tenant.TenantId, From = fromUtc, To = toUtc }, ct)).ConfigureAwait(false);
            return (row.Requests, row.CostUsd, row.InputTokens, row.OutputTokens);
        }

        /// <summary>
        /// Receives the blob and its content type before they are copied into ScreenContentData.
        /// </summary>
        private sealed class DataRow { public byte[] Data { get; set; } = Array.Empty<byte>(); public string ContentType { get; set; } = ""; }

        /// <summary>
        /// Holds the single aggregate row, which is then unpacked into the returned tuple.
        /// </summary>
        private sealed class SumRow { public int Requests { get; set; } public decimal CostUsd { get; set; } public long InputTokens { get; set; } public long OutputTokens { get; set; } }
    }
}
