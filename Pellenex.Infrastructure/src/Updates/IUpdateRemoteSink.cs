/*
 * Takes version, when and request id strings; Report returns synchronously.
 */
namespace Pellenex.Infrastructure.Updates;

public interface IUpdateRemoteSink
{
    Task RequestRemoteAsync(string version, string when, string requestId, CancellationToken ct);
    UpdateReportState Report();
}
