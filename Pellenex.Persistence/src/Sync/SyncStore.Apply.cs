/*
 * Applies one sync inbox row inside the caller's transaction. It first validates and rewrites the
 * payload, then reads the target table's shape and runs either a delete or an upsert. A
 * "sale_items" row first runs an extra statement before its upsert. Any exception is mapped to an
 * outcome category and returned instead of rethrown, except cancellation.
 */
using System.Data.Common;
using Pellenex.Application.Abstractions.Sync;
using Dapper;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Pellenex.Persistence.Sync;

internal sealed partial class SyncStore
{
    /// <summary>
    /// Applies one inbox row inside a savepoint, so a failing row leaves the run's transaction
    /// usable. A download upsert that the version guard skips is Stale.
    /// </summary>
    private async Task<(Outcome Outcome, string? Detail, string? SnakeJson)> TryApplyRowAsync(
        DbConnection conn, DbTransaction tx, InboxApplyRow row, SyncDirection direction, bool isDownload, CancellationToken ct)
    {
        // Every row uses the same savepoint name, so each path below has to release it or roll
        // back to it before the next row starts.
        await tx.SaveAsync("sync_row", ct).ConfigureAwait(false);
        try
        {
            var snakeJson = ValidateAndRewritePayload(row, direction);
            var shape = await GetShapeAsync(conn, tx, row.AggregateType, ct).ConfigureAwait(false);
            int affected;
            if (row.Operation.Equals("delete", StringComparison.OrdinalIgnoreCase))
            {
                affected = await conn.ExecuteAsync(new CommandDefinition(BuildDeleteSql(row.AggregateType, shape.Columns),
                    new { P = snakeJson }, tx, cancellationToken: ct)).ConfigureAwait(false);
            }
            else
            {
                // A row that lacks required columns is reported as Schema before any upsert runs.
                // The rollback is explicit here because this return leaves the try block normally.
                var missing = MissingRequiredColumns(snakeJson, shape);
                if (missing.Count > 0)
                {
                    await tx.RollbackAsync("sync_row", ct).ConfigureAwait(false);
                    return (Outcome.Schema, $"{row.AggregateType} zorunlu kolonları eksik: {string.Join(", ", missing)}", null);
                }

                if (row.AggregateType == "sale_items")
                    await conn.ExecuteAsync(new CommandDefinition(EnsureSystemProductFromSaleItemSql,
                        new { P = snakeJson }, tx, cancellationToken: ct)).ConfigureAwait(false);
                // isDownload is passed to the SQL builder, and a download upsert that is skipped
                // by the version guard affects zero rows.
                affected = await conn.ExecuteAsync(new CommandDefinition(BuildUpsertSql(row.AggregateType, shape.Columns, isDownload),
                    new { P = snakeJson }, tx, cancellationToken: ct)).ConfigureAwait(false);
            }

            await tx.ReleaseAsync("sync_row", ct).ConfigureAwait(false);
            // Zero affected rows counts as Stale only for downloads. An upload, or a download
            // delete that touches rows, is Applied and returns the rewritten payload.
            return affected == 0 && isDownload
                ? (Outcome.Stale, $"{row.AggregateType} ({row.AggregateId}) yerelde daha yeni.", null)
                : (Outcome.Applied, null, snakeJson);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await tx.RollbackAsync("sync_row", ct).ConfigureAwait(false);
            // Decision exceptions map by their Decision. Other decision exceptions and
            // InvalidOperationException become Rejected, and a foreign-key violation becomes
            // Blocked. A missing column or table, or a datatype mismatch, becomes Schema, and
            // anything else becomes Error.
            var outcome = ex switch
            {
                SyncApplyDecisionException { Decision: SyncApplyDecision.Stale } => Outcome.Stale,
                SyncApplyDecisionException { Decision: SyncApplyDecision.Blocked } => Outcome.Blocked,
                SyncApplyDecisionException or InvalidOperationException => Outcome.Rejected,
                PostgresException { SqlState: PostgresErrorCodes.ForeignKeyViolation } => Outcome.Blocked,
                PostgresException { SqlState: PostgresErrorCodes.UndefinedColumn or PostgresErrorCodes.UndefinedTable
                    or PostgresErrorCodes.DatatypeMismatch } => Outcome.Schema,
                _ => Outcome.Error,
            };
            _logger.LogWarning(ex, "Sync inbox {InboxId} ({Type}) uygulanamadı: {Outcome}", row.InboxId, row.AggregateType, outcome);
            // On failure the rewritten payload is not returned, and the exception message becomes
            // the detail.
            return (outcome, ex.Message, null);
        }
    }
}
