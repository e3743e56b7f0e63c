/*
 * Immutable response records for the fiscal endpoints: prepare returns a transaction id with its
 * basket, while status and completion report a status, optional sale id and message.
 */
using Pellenex.Fiscal.Contracts;

namespace Pellenex.Api.Endpoints;

/// <summary>
/// When omitted, Channel defaults to "Agent" and both Tsm fields to null.
/// </summary>
public sealed record FiscalPrepareResponse(
    Guid TransactionId,
    FiscalBasket Basket,
    string Channel = "Agent",
    string? TsmOrderName = null,
    int? TsmOrderNo = null);

public sealed record FiscalTransactionStatusResponse(
    Guid TransactionId,
    string Status,
    Guid? SaleId,
    string? Message,
    string Channel,
    string? TsmStatus,
    string? TsmOrderName,
    int? TsmOrderNo);

public sealed record FiscalCompletionResponse(
    Guid TransactionId,
    string Status,
    Guid? SaleId,
    string? Message);

/// <summary>
/// Kind defaults to "Sale" with a null TargetSaleId, and the Channel and Tsm defaults match the
/// prepare response.
/// </summary>
public sealed record FiscalOpenTransactionResponse(
    Guid TransactionId,
    string Status,
    Guid BasketId,
    long TotalKurus,
    int Attempts,
    DateTime CreatedAtUtc,
    string? Error,
    Guid? SaleId,
    FiscalBasket Basket,
    string Kind = "Sale",
    Guid? TargetSaleId = null,
    string Channel = "Agent",
    string? TsmStatus = null,
    string? TsmOrderName = null,
    int? TsmOrderNo = null);
