using System.Text.Json.Nodes;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Ai;

/// <summary>
/// Errors come back through Result, and the API key is supplied on every call.
/// </summary>
public interface IAnthropicMessagesClient
{
    /// <summary>
    /// One completion against the Messages API whose output follows the given JSON schema.
    /// </summary>
    Task<Result<AnthropicCompletion>> CompleteJsonAsync(string apiKey, string model, string? system, string user, JsonNode schema, int maxTokens, CancellationToken ct = default);
}
