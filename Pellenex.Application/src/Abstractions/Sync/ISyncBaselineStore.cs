/*
 * Declares a single baseline sync run that turns a request into a result.
 */
namespace Pellenex.Application.Abstractions.Sync;

public interface ISyncBaselineStore
{
    Task<SyncBaselineResult> RunAsync(SyncBaselineRequest request, CancellationToken ct = default);
}
