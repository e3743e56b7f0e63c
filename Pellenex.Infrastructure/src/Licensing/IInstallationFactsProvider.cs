/*
 * Contract returning InstallationFacts asynchronously, taking a cancellation token.
 */
namespace Pellenex.Infrastructure.Licensing;

public interface IInstallationFactsProvider
{
    Task<InstallationFacts> GetAsync(CancellationToken ct);
}
