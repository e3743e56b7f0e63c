namespace Pellenex.Api.Contracts.Dto;

/// <summary>
/// Zayi kaydı isteği.
/// </summary>
public sealed record StockWasteRequest(
    Guid RequestId,
    Guid ProductId,
    decimal Quantity,
    string ReasonCode,
    string? Note = null,
    bool? AsRecipe = null);
