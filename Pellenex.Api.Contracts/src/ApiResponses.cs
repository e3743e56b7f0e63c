/*
 * Positional records that carry API response data: one adjustment entry on a sale, the status of a
 * tracked request, and the result of closing payment on a sale.
 */
namespace Pellenex.Api.Contracts.Dto;

using System;
using System.Collections.Generic;

public sealed record SaleAdjustmentResponseItem(
    string Kind,
    string ProductName,
    decimal Quantity,
    decimal Amount,
    string? ReasonCode,
    string? ReasonName,
    string? ReasonText,
    string? KitchenStage,
    string? StockDisposition,
    string ActorName,
    string? ApprovedByName,
    DateTime CreatedAtUtc);

/// <summary>
/// ResultId, CompletedAtUtc and Hint may be null, so callers must check them.
/// </summary>
public sealed record CommandStatusDto(
    Guid RequestId,
    string Status,
    string Operation,
    Guid? ResultId,
    DateTime? CompletedAtUtc,
    string? Hint);

/// <summary>
/// Record equality compares PaymentIds by list reference, not by its contents.
/// </summary>
public sealed record ClosePaymentResultDto(
    Guid SaleId,
    string Status,
    decimal GrandTotal,
    decimal PaidTotal,
    decimal Remaining,
    decimal ChangeGiven,
    long Revision,
    IReadOnlyList<Guid> PaymentIds);
