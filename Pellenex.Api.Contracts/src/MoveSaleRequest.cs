/*
 * Names the table a sale moves to, with an optional request identifier.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record MoveSaleRequest(Guid TargetTableId, Guid? RequestId = null);
