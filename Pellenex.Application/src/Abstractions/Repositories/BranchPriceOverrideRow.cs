namespace Pellenex.Application.Abstractions.Repositories;

// One branch price override row. ModifierOptionId null = product-level row; ValidToUtc null = open-ended.
public sealed record BranchPriceOverrideRow(
    Guid Id,
    Guid ProductId,
    Guid? ModifierOptionId,
    decimal Price,
    DateTime ValidFromUtc,
    DateTime? ValidToUtc,
    DateTime UpdatedAtUtc);
