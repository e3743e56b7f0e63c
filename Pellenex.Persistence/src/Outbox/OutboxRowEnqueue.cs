/*
 * Captures a row after it has been written by serialising it with PostgreSQL to_jsonb, whose keys
 * are the column names. The snapshot is read on the caller's transaction and handed to
 * IOutboxEnqueuer, with the table name as the aggregate type. Because the keys are column names, a
 * branch_id column in the row is visible to the enqueuer's payload branch lookup.
 */
using System.Data.Common;
using System.Text.RegularExpressions;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Dapper;

namespace Pellenex.Persistence.Outbox;

/// <summary>
/// Shared capture-after-write helper: reads the just-written row as JSON
/// (to_jsonb) on the caller's connection and transaction and enqueues it in the
/// outbox under the table's name.
/// </summary>
internal static class OutboxRowEnqueue
{
    /// <summary>
    /// The table name is spliced into the SQL text, so only a bare or schema-qualified identifier
    /// made of letters, digits and underscores is accepted. For example, "public.orders" passes and
    /// "my-table" is rejected.
    /// </summary>
    private static readonly Regex TableName = new(@"^[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z_][A-Za-z0-9_]*)?$", RegexOptions.CultureInvariant);

    public static async Task EnqueueAsync(
        IUnitOfWork uow,
        IOutboxEnqueuer outbox,
        string table,
        Guid id,
        string operation,
        CancellationToken ct)
    {
        if (table is null || !TableName.IsMatch(table))
            throw new ArgumentException("Invalid table name.", nameof(table));

        var sql = $"SELECT to_jsonb(x)::text FROM {table} x WHERE id = @Id;";

        var payload = await uow.Connection.ExecuteScalarAsync<string?>(
            new CommandDefinition(sql, new { Id = id }, transaction: uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

        // When no row has that id, nothing is enqueued and no error is raised.
        if (payload is null)
            return;

        await outbox.EnqueueAsync(table, id, operation, payload, ct).ConfigureAwait(false);
    }

    public static async Task EnqueueManyAsync(
        IUnitOfWork uow,
        IOutboxEnqueuer outbox,
        string table,
        IEnumerable<Guid> ids,
        string operation,
        CancellationToken ct)
    {
        // Ids are handled one at a time, each with its own query and outbox entry. An empty
        // sequence does nothing.
        foreach (var id in ids)
        {
            await EnqueueAsync(uow, outbox, table, id, operation, ct).ConfigureAwait(false);
        }
    }
}
