/*
 * Groups the repository contracts for stock counts, stock levels and movements, table visits with
 * their waiter assignments and table memberships, taxes, terminals, timed price rules, and units.
 * Most of them extend the generic IRepository and add lookups by code or by composite key. Table
 * visits instead define their own plain reads, locking reads and Try inserts.
 */
using Pellenex.Domain.Inventory;
using Pellenex.Domain.Catalog;
using Pellenex.Domain.Kitchen;
using Pellenex.Domain.Cash;

namespace Pellenex.Application.Abstractions.Repositories;

public interface IStockCountItemRepository : IRepository<StockCountItem>
{
    /// <summary>
    /// A count item is addressed by stock count plus product, and a null result means no line was
    /// found for that product in that count.
    /// </summary>
    Task<StockCountItem?> GetByCountAndProductAsync(Guid stockCountId, Guid productId, CancellationToken ct = default);
    Task<IReadOnlyList<StockCountItem>> ListByCountAsync(Guid stockCountId, CancellationToken ct = default);
}

public interface IStockCountRepository : IRepository<StockCount>
{
    Task<StockCount?> GetForUpdateAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// Nullable, so callers must handle a branch that has no open count.
    /// </summary>
    Task<StockCount?> GetOpenByBranchAsync(Guid branchId, CancellationToken ct = default);

    /// <summary>Geçmiş kaydı; en yeniden eskiye.</summary>
    Task<IReadOnlyList<StockCount>> ListRecentByBranchAsync(Guid branchId, int limit = 100, CancellationToken ct = default);
}

public interface IStockLevelRepository : IRepository<StockLevel>
{
    /// <summary>
    /// Stock levels are keyed by branch, product and warehouse together, and GetForUpdateAsync
    /// takes the same key for reads that come before a change.
    /// </summary>
    Task<StockLevel?> GetAsync(Guid branchId, Guid productId, Guid warehouseId, CancellationToken ct = default);

    Task<StockLevel?> GetForUpdateAsync(Guid branchId, Guid productId, Guid warehouseId, CancellationToken ct = default);

    /// <summary>
    /// Callers pass only the three-part key and no values, so the level is derived from stored
    /// data.
    /// </summary>
    Task RecomputeAsync(Guid branchId, Guid productId, Guid warehouseId, CancellationToken ct = default);

    /// <summary>
    /// The reorder level is written through an upsert, and updatedBy may be null.
    /// </summary>
    Task UpsertReorderLevelAsync(Guid branchId, Guid productId, Guid warehouseId,
        decimal reorderLevel, Guid? updatedBy, CancellationToken ct = default);
}

public interface IStockMovementRepository : IRepository<StockMovement>
{
    /// <summary>
    /// Movements are listed per product and warehouse, with no branch filter.
    /// </summary>
    Task<IReadOnlyList<StockMovement>> ListByProductAsync(Guid productId, Guid warehouseId, CancellationToken ct = default);
}

/// <summary>
/// Does not extend the generic repository, and exposes its own plain reads, locking reads, and Try
/// inserts whose bool results callers must check.
/// </summary>
public interface ITableVisitRepository
{
    Task<TableVisit?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<TableVisit?> LockForUpdateAsync(Guid id, CancellationToken ct = default);
    Task<TableVisit?> FindOpenByTableForUpdateAsync(Guid tableId, CancellationToken ct = default);
    Task<TableVisit?> FindOpenBySaleForUpdateAsync(Guid saleId, CancellationToken ct = default);
    /// <summary>
    /// Returns a bool instead of the visit, so callers must handle the case where no open visit was
    /// inserted.
    /// </summary>
    Task<bool> TryInsertOpenAsync(TableVisit visit, CancellationToken ct = default);
    Task UpdateAsync(TableVisit visit, CancellationToken ct = default);

    Task InsertWaiterAssignmentAsync(TableVisitWaiterAssignment assignment, CancellationToken ct = default);
    Task<IReadOnlyList<TableVisitWaiterAssignment>> ListWaiterAssignmentsAsync(Guid visitId, CancellationToken ct = default);
    Task<IReadOnlyList<TableVisitWaiterAssignmentRow>> ListWaiterAssignmentRowsAsync(Guid visitId, CancellationToken ct = default);

    /// <summary>
    /// Returns only the id, for callers that do not need the entity or a lock.
    /// </summary>
    Task<Guid?> FindOpenVisitIdByTableAsync(Guid tableId, CancellationToken ct = default);
    Task<TableVisitRow?> GetRowAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<TableVisitRow>> ListOpenAsync(Guid branchId, CancellationToken ct = default);

    Task<TableVisitMembership?> FindActiveMembershipAsync(Guid tableId, CancellationToken ct = default);
    Task<IReadOnlyList<TableVisitMembership>> ListActiveMembershipsAsync(Guid visitId, CancellationToken ct = default);
    /// <summary>
    /// Membership rows link a table to a visit; the insert is a Try call with a bool result, and
    /// leaving records the acting user.
    /// </summary>
    Task<bool> TryInsertMembershipAsync(TableVisitTable membership, CancellationToken ct = default);
    Task<bool> LeaveMembershipAsync(Guid visitId, Guid tableId, Guid? actorUserId, CancellationToken ct = default);
}

public interface ITaxRepository : IRepository<Tax>
{
    Task<Tax?> GetByCodeAsync(string code, CancellationToken ct = default);
}

public interface ITerminalRepository : IRepository<Terminal>
{
    Task<Terminal?> GetByMachineIdAsync(string machineId, CancellationToken ct = default);
    Task<Terminal?> GetByCodeAsync(string code, CancellationToken ct = default);
    Task<int> CountByBranchAsync(Guid branchId, CancellationToken ct = default);
    /// <summary>
    /// Takes a machine id and a name for the terminal, and the bool result tells the caller whether
    /// the claim succeeded.
    /// </summary>
    Task<bool> TryClaimLegacyAsync(Guid terminalId, string machineId, string name, CancellationToken ct = default);
    /// <summary>
    /// Lists the terminals in a branch that are offered to the given device id.
    /// </summary>
    Task<IReadOnlyList<ClaimableTerminalInfo>> ListClaimableAsync(Guid branchId, string deviceId, CancellationToken ct = default);
    Task<bool> HasCashSessionsAsync(Guid terminalId, CancellationToken ct = default);
}

public interface ITimedPriceRuleRepository : IRepository<TimedPriceRule>
{
    /// <summary>
    /// Maps the given category ids to their products as (category, product) pairs.
    /// </summary>
    Task<IReadOnlyList<(Guid CategoryId, Guid ProductId)>> ListProductsByCategoriesAsync(
        IReadOnlyCollection<Guid> categoryIds, CancellationToken ct = default);

    /// <summary>
    /// Returns list prices as of atUtc as (price list, product, amount) triples.
    /// </summary>
    Task<IReadOnlyList<(Guid PriceListId, Guid ProductId, decimal Amount)>> ListListPricesAsync(
        IReadOnlyCollection<Guid> priceListIds, DateTime atUtc, CancellationToken ct = default);
}

public interface IUnitRepository : IRepository<Unit>
{
    Task<Unit?> GetByCodeAsync(string code, CancellationToken ct = default);
}
