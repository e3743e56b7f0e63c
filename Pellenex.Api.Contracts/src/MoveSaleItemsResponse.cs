/*
 * Reports the source and target sale ids, the target table, and whether the source closed or a
 * target was created.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record MoveSaleItemsResponse(
    Guid SourceSaleId,
    Guid TargetSaleId,
    Guid? TargetTableId,
    bool SourceClosed,
    bool TargetCreated);
