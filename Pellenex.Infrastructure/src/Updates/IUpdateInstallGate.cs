/*
 * A single async query that returns a block reason as a nullable string.
 */
namespace Pellenex.Infrastructure.Updates;

public interface IUpdateInstallGate
{
    Task<string?> BlockReasonAsync(CancellationToken ct);
}
