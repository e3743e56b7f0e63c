/*
 * Declares publishing of one branch's sync status.
 */
namespace Pellenex.Application.Abstractions.Sync;

public interface ISyncBranchStatusPublisher
{
    Task PublishAsync(Guid branchId, CancellationToken ct = default);
}
