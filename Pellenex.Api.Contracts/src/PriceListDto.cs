/*
 * Payload shapes for price lists, their create and update requests, and per-product price amounts.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record PriceListDto(Guid Id, string Name, string Currency, bool IsDefault, bool IsActive);

/// <summary>
/// Omitted fields fall back to TRY, non-default and active, while updates must give every field.
/// </summary>
public sealed record CreatePriceListRequest(string Name, string Currency = "TRY", bool IsDefault = false, bool IsActive = true);

public sealed record UpdatePriceListRequest(string Name, string Currency, bool IsDefault, bool IsActive);

public sealed record SetPriceRequest(decimal Amount);

public sealed record PriceListPriceDto(Guid ProductId, string ProductName, decimal Amount);
