/*
 * Describes a card payment terminal whose charges and refunds return a PosChargeResult with either
 * authorization data or an error, plus a read of its end-of-day receipts.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Pellenex.Application.Abstractions.Hardware;

public interface IPosDevice
{
    Task<PosChargeResult> ChargeAsync(decimal amount, CancellationToken cancellationToken = default);

    /// <summary>
    /// The origAuthCode parameter links the refund to the AuthCode of an earlier charge.
    /// </summary>
    Task<PosChargeResult> RefundAsync(decimal amount, string origAuthCode, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PosReceipt>> GetDailyEodSummaryAsync(CancellationToken cancellationToken = default);
}

public sealed record PosChargeResult(
    bool Success,
    string AuthCode,
    string CardMasked,
    string TerminalRef,
    string ErrorCode,
    string ErrorMessage);

/// <summary>One receipt of the terminal's end-of-day summary.</summary>
public sealed record PosReceipt;
