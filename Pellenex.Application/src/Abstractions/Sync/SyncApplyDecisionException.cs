namespace Pellenex.Application.Abstractions.Sync;

/// Carries a deliberate, classified apply rejection out of the handler.
public sealed class SyncApplyDecisionException(
    SyncApplyDecision decision,
    string message)
    : Exception(message)
{
    /// <summary>
    /// The classification of the rejection, kept separately from the exception message.
    /// </summary>
    public SyncApplyDecision Decision { get; } = decision;
}
