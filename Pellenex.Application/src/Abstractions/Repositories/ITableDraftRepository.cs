/*
 * Declares storage for per-table drafts that are addressed by branch and table: a usability check
 * for a table, listing, single reads with optional locking, upsert and delete.
 */
namespace Pellenex.Application.Abstractions.Repositories;

public interface ITableDraftRepository
{
    Task<bool> TableIsUsableAsync(Guid tableId, CancellationToken ct = default);

    Task<IReadOnlyList<TableDraftRow>> ListAsync(Guid branchId, CancellationToken ct = default);

    /// <summary>Tek draft (kilitsiz ya da FOR UPDATE).</summary>
    Task<TableDraftRow?> GetAsync(Guid branchId, Guid tableId, bool forUpdate, CancellationToken ct = default);

    Task UpsertAsync(Guid branchId, TableDraftRow row, Guid? userId, CancellationToken ct = default);

    /// <summary>
    /// Delete takes both the branch id and the table id, the same pair that GetAsync uses.
    /// </summary>
    Task DeleteAsync(Guid branchId, Guid tableId, CancellationToken ct = default);
}
