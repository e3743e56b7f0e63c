/*
 * Request body with an optional design id and an optional name, either of which may be null.
 */
namespace Pellenex.Api.Endpoints;

public sealed record LinkBoardRequest(Guid? DesignId, string? Name);
