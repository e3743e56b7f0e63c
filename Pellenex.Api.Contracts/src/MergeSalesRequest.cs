/*
 * Carries the sale to merge from, plus an optional request identifier.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record MergeSalesRequest(Guid SourceSaleId, Guid? RequestId = null);
