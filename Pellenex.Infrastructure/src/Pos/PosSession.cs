/*
 * Keeps one till's current operator, warehouse, branch and mode behind a single lock, so any
 * thread can read or change them. The user id and display name are set or cleared as a pair, while
 * warehouse, branch and mode outlive a sign-out.
 */
using Pellenex.Application.Abstractions;

namespace Pellenex.Infrastructure.Pos;

/// <summary>
/// Thread-safe "current operator" holder for a single till.
/// </summary>
public sealed class PosSession : IPosSession
{
    /// <summary>
    /// Guards every field, but each getter takes the lock on its own, so reading two properties in
    /// a row does not give one consistent snapshot.
    /// </summary>
    private readonly object _lock = new();
    private Guid? _userId;
    private string? _displayName;
    // Fixed well-known ids until a warehouse and branch are set.
    private Guid _warehouseId = Guid.Parse("00000000-0000-0000-0000-000000000301");
    private Guid _branchId = Guid.Parse("00000000-0000-0000-0000-000000000401");
    private string _mode = "Bakkal";

    public Guid? UserId { get { lock (_lock) return _userId; } }
    public string? DisplayName { get { lock (_lock) return _displayName; } }
    public Guid WarehouseId { get { lock (_lock) return _warehouseId; } }
    public Guid BranchId { get { lock (_lock) return _branchId; } }
    public string Mode { get { lock (_lock) return _mode; } set { lock (_lock) _mode = value; } }

    public void SetUser(Guid userId, string displayName)
    {
        lock (_lock)
        {
            _userId = userId;
            _displayName = displayName;
        }
    }

    public void SetWarehouse(Guid warehouseId)
    {
        lock (_lock) _warehouseId = warehouseId;
    }

    public void SetBranch(Guid branchId)
    {
        lock (_lock) _branchId = branchId;
    }

    /// <summary>
    /// Resets only the operator, so warehouse, branch and mode keep their last values.
    /// </summary>
    public void Clear()
    {
        lock (_lock)
        {
            _userId = null;
            _displayName = null;
        }
    }
}
