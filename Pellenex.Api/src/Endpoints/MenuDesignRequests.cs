/*
 * Request bodies for saving a named menu design or theme, with optional JSON content.
 */
using System.Text.Json;

namespace Pellenex.Api.Endpoints;

public sealed record SaveMenuDesignRequest(string Name, string Kind, JsonElement? Document, long? RowVersion);

public sealed record SaveMenuThemeRequest(string Name, JsonElement? Theme);
