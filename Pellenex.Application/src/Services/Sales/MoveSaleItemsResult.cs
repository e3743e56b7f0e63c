/*
 * Immutable record with value equality, reporting source and target sale ids, an optional table
 * id, and two flags.
 */
namespace Pellenex.Application.Services.Sales;

public sealed record MoveSaleItemsResult(
    Guid SourceSaleId,
    Guid TargetSaleId,
    Guid? TargetTableId,
    bool SourceClosed,
    bool TargetCreated);
