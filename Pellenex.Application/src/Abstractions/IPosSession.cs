/*
 * Describes a point-of-sale session: the optional user, warehouse, branch and a settable mode,
 * with setters for each and Clear. Terminal identity defaults to null.
 */
namespace Pellenex.Application.Abstractions;

public interface IPosSession
{
    Guid? UserId { get; }
    string? DisplayName { get; }
    Guid WarehouseId { get; }
    Guid BranchId { get; }
    string Mode { get; set; }

    // Terminal identity. Null unless an implementation provides one.
    Guid? TerminalId => null;

    void SetUser(Guid userId, string displayName);
    void SetWarehouse(Guid warehouseId);
    void SetBranch(Guid branchId);
    void Clear();
}
