/*
 * Immutable result record that pairs a sale id with its resulting status.
 */
namespace Pellenex.Application.Services.Sales;

public sealed record SaleAdjustmentResult(Guid SaleId, Pellenex.Domain.Common.SaleStatus SaleStatus);
