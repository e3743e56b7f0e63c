/*
 * Immutable record holding customer id, name, withdrawn-consent count and erasure time.
 */
namespace Pellenex.Application.Services.Loyalty;

public sealed record CustomerErasureView(
    Guid CustomerId,
    string Name,
    int ConsentsWithdrawn,
    DateTime ErasedAtUtc);
