/*
 * Immutable record returning a sale's id together with its SaleStatus.
 */
using Pellenex.Domain.Common;

namespace Pellenex.Api.Contracts.Dto;

public sealed record SaleAdjustmentResponse(
    Guid SaleId,
    SaleStatus SaleStatus);
