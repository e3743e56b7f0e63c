/*
 * Immutable records passed in and out of the gift card service: display details for one card,
 * batch-creation input and its result, and one ledger line. IsExpired and Spendable are computed
 * by the service when it builds the record.
 */
using System;
namespace Pellenex.Application.Services.GiftCards;

public sealed record GiftCardInfo(
    Guid Id, string Number, string Status, decimal Balance, DateTime? ExpiresAtUtc,
    bool IsExpired, Guid BatchId, string BatchName, decimal? BatchFixedAmount,
    DateTime? ActivatedAtUtc, string? CancelReason, bool Spendable);

public sealed record CreateGiftCardBatchInput(
    string Name, int Count, decimal? FixedAmount, DateTime? ExpiresAtUtc, string DesignJson);

public sealed record GiftCardBatchCreated(Guid BatchId, int Count);

public sealed record GiftCardLedgerView(
    DateTime AtUtc, string EntryType, decimal Amount, decimal BalanceAfter,
    Guid? SaleId, string? LoadMethod, string? Reason);
