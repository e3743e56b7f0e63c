namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Sale state of one product in a branch: its name, whether it is active, the tax bound to the
/// sale price, the sale price, whether the product is currently unavailable and its UTC
/// unavailable-until time, whether the price is fixed, whether the product is closed in the
/// branch, and whether a branch price applies.
/// </summary>
public sealed record ProductSaleState(
    Guid ProductId,
    string ProductName,
    bool IsActive,
    Guid? TaxId,
    decimal Price,
    bool IsUnavailable,
    DateTime? UnavailableUntilUtc,
    bool IsFixedPrice = false,
    bool IsClosedInBranch = false,
    bool HasBranchPrice = false);

/// <summary>
/// One product currently sale-unavailable in a branch: its name, the UTC time until which it
/// stays unavailable (<c>null</c> = until manually re-enabled), and the optional reason note.
/// </summary>
public sealed record UnavailableProductRow(
    Guid ProductId,
    string ProductName,
    DateTime? UnavailableUntilUtc,
    string? Reason);
