/*
 * Immutable outcome record carrying the transaction and basket ids, a status, optional receipt and
 * device identifiers, and a list of payment results.
 */
using System;
using System.Collections.Generic;

namespace Pellenex.Fiscal.Contracts;

/// <summary>
/// Uncertain, RawJson, Signature and Simulated default to false or null, so callers may omit them.
/// </summary>
public sealed record FiscalResult(
    Guid TransactionId,
    Guid BasketId,
    FiscalResultStatus Status,
    string? Message,
    string? ReceiptNo,
    string? ZNo,
    string? EkuNo,
    string? DeviceSerialNo,
    string? DocumentUuid,
    DateTime? DeviceDateTimeUtc,
    long? TotalKurus,
    IReadOnlyList<FiscalPaymentResult> Payments,
    bool Uncertain = false,
    string? RawJson = null,
    string? Signature = null,
    bool Simulated = false);
