/*
 * Request bodies for updating content by name with an optional approval flag, and for reordering a
 * target's items by a list of ids.
 */
namespace Pellenex.Api.Endpoints;

public sealed record UpdateContentRequest(string Name, bool? Approved);
public sealed record ReorderRequest(string Target, List<Guid> Ids);
