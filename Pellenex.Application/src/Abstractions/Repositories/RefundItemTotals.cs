namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>Aggregate of refund-derived movements for a comparison window.</summary>
public sealed record RefundItemTotals(decimal Quantity, decimal LineTotal, decimal TaxAmount);
