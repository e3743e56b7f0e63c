/*
 * Immutable request records for creating a batch of gift cards and for activating, loading or
 * cancelling one card identified by its number.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record CreateGiftCardBatchRequest(
    string Name,
    int Count,
    decimal? FixedAmount = null,
    DateTime? ExpiresAtUtc = null,
    string? DesignJson = null);

/// <summary>
/// Amount is nullable here, unlike in LoadGiftCardRequest.
/// </summary>
public sealed record ActivateGiftCardRequest(
    string Number,
    decimal? Amount,
    string LoadMethod,
    Guid? RequestId = null);

public sealed record LoadGiftCardRequest(
    string Number,
    decimal Amount,
    string LoadMethod,
    Guid? RequestId = null);

public sealed record CancelGiftCardRequest(string Number, string Reason);
