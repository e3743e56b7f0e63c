/*
 * Card terminal contract: charge, refund and void each return a PosChargeResult, and the terminal
 * is disposed asynchronously.
 */
namespace Pellenex.Application.Abstractions.Hardware;

/// <summary>Card payment terminal.</summary>
public interface IPosTerminal : IAsyncDisposable
{
    bool IsConnected { get; }

    Task<PosChargeResult> ChargeAsync(decimal amount, string currency, CancellationToken ct = default);
    /// <summary>
    /// A refund refers back to its sale by the original authorization code string.
    /// </summary>
    Task<PosChargeResult> RefundAsync(decimal amount, string currency, string originalAuthCode, CancellationToken ct = default);
    Task<PosChargeResult> VoidAsync(string authCode, CancellationToken ct = default);
}
