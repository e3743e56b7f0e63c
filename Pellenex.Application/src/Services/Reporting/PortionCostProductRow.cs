/*
 * Immutable record carrying one product's sold quantity, revenue, consumption and estimated costs,
 * profit, margin, cost status and comp figures for a portion cost report.
 */
namespace Pellenex.Application.Services.Reporting;

public sealed record PortionCostProductRow(
    Guid ProductId,
    string ProductName,
    decimal SoldQuantity,
    decimal NetRevenue,
    decimal ConsumptionCost,
    decimal? EstimatedCost,
    bool Estimated,
    decimal? GrossProfit,
    decimal? MarginPercent,
    decimal? EstimatedGrossProfit,
    string CostStatus,
    decimal CompQuantity,
    decimal CompCost,
    decimal? CompEstimatedCost);
