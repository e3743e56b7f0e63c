/*
 * Describes moving chosen sale lines, each with a quantity, to a target table or sale; every
 * target and request id may be omitted.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record MoveSaleItemsRequest(
    IReadOnlyList<MoveSaleItemLineRequest> Items,
    Guid? TargetTableId = null,
    Guid? TargetSaleId = null,
    Guid? RequestId = null);

public sealed record MoveSaleItemLineRequest(
    Guid SaleItemId,
    decimal Quantity);
