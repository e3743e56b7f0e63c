/*
 * Carries new cart lines with an optional sale or table id; Station defaults to "main" and Hold to
 * false.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record RestoranAddItemsRequest(
    Guid? ExistingSaleId,
    Guid? TableId,
    IReadOnlyList<CartLineRequest> NewLines,
    string Station = "main",
    string? Note = null,
    Guid? RequestId = null,
    string? MenuHash = null,
    bool Hold = false);
