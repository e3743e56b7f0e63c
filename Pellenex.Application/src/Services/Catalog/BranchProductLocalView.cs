/*
 * Carries one product's branch-local state: its closed flag, price overrides and an optional
 * HqMenuVersion.
 */
using Pellenex.Application.Abstractions.Repositories;

namespace Pellenex.Application.Services.Catalog;

public sealed record BranchProductLocalView(
    Guid ProductId, string ProductName, bool IsClosed,
    IReadOnlyList<BranchPriceOverrideRow> PriceOverrides, int? HqMenuVersion);
