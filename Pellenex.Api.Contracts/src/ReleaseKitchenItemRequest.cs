/*
 * Request body carrying a nullable reason for releasing a kitchen item.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record ReleaseKitchenItemRequest(string? Reason);
