/*
 * Sends one prompt to the Anthropic Messages API and returns the model's structured answer with
 * its token usage, wrapped in a Result. The schema is offered as the input schema of a single tool
 * named "output", and tool_choice forces that tool, so the answer comes back as that tool call's
 * input instead of free text.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Ai;

/// <summary>Anthropic Messages API istemcisi: çıktı, şemayı girdi olarak alan tek bir araç çağrısıyla zorlanır.</summary>
public sealed class AnthropicMessagesClient(HttpClient http) : IAnthropicMessagesClient
{
    public async Task<Result<AnthropicCompletion>> CompleteJsonAsync(string apiKey, string model, string? system, string user, JsonNode schema, int maxTokens, CancellationToken ct = default)
    {
        // The schema is deep-cloned because a JsonNode can belong to only one parent, and
        // attaching the caller's node could fail or detach it from the caller's tree.
        var body = new JsonObject
        {
            ["model"] = model, ["max_tokens"] = maxTokens, ["system"] = system,
            ["messages"] = new JsonArray(new JsonObject { ["role"] = "user", ["content"] = user }),
            ["tools"] = new JsonArray(new JsonObject { ["name"] = "output", ["input_schema"] = schema.DeepClone() }),
            ["tool_choice"] = new JsonObject { ["type"] = "tool", ["name"] = "output" },
        };
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, "v1/messages") { Content = JsonContent.Create(body) };
            req.Headers.Add("x-api-key", apiKey);
            req.Headers.Add("anthropic-version", "2023-06-01");
            using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
            // The body is parsed before the status check so an error message can be read from it;
            // a body that is not JSON throws a JsonException, which the catch below handles.
            var json = await resp.Content.ReadFromJsonAsync<JsonObject>(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                var message = (string?)json?["error"]?["message"] ?? resp.ReasonPhrase;
                // A 401 or 403 becomes a validation error about the key; any other failing status
                // becomes Unavailable with the status code in the text.
                return Result.Failure<AnthropicCompletion>((int)resp.StatusCode is 401 or 403
                    ? Error.Validation($"API anahtarı reddedildi: {message}")
                    : Error.Unavailable($"Anthropic hatası ({(int)resp.StatusCode}): {message}"));
            }
            // Takes the input of the first tool_use block, cloned so it is detached from the
            // parsed response; if there is no such block, the result is still a success with null
            // output.
            var output = (json?["content"] as JsonArray)?.FirstOrDefault(b => (string?)b?["type"] == "tool_use")?["input"]?.DeepClone();
            return Result.Success(new AnthropicCompletion(output, (int?)json?["usage"]?["input_tokens"] ?? 0, (int?)json?["usage"]?["output_tokens"] ?? 0));
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException) && !ct.IsCancellationRequested)
        {
            // Network, timeout and parse failures become Unavailable; when the caller's token is
            // cancelled, the filter is false and the exception propagates.
            return Result.Failure<AnthropicCompletion>(Error.Unavailable("Anthropic'e ulaşılamadı."));
        }
    }
}
