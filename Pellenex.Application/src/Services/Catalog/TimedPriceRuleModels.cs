namespace Pellenex.Application.Services.Catalog;

/// <summary>
/// TimedPriceRule oluşturma isteği.
/// </summary>
public sealed record TimedPriceRuleInput(
    string Name,
    int DaysMask,
    int StartMinute,
    int EndMinute,
    Guid? ProductId,
    Guid? CategoryId,
    Guid? PriceListId,
    decimal? DiscountPercent,
    bool IsActive = true);

/// <summary>Read-side projection — admin listelerinde gösterim için.</summary>
public sealed record TimedPriceRuleDto(
    Guid Id,
    string Name,
    int DaysMask,
    int StartMinute,
    int EndMinute,
    Guid? ProductId,
    string? ProductName,
    Guid? CategoryId,
    string? CategoryName,
    Guid? PriceListId,
    string? PriceListName,
    decimal? DiscountPercent,
    bool IsActive);
