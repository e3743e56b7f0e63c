/*
 * Request body carrying a content name, a prompt and an optional raw JSON spec, which is null when
 * omitted.
 */
using System.Text.Json;

namespace Pellenex.Api.Endpoints;

public sealed record CreateAiContentRequest(string Name, string Prompt, JsonElement? Spec);
