// Stand-in for the AI services (004 Services/Ai): the Anthropic Messages API (IAnthropicMessagesClient) at /anthropic/v1/messages
// and the Raltetra AI credit proxy (IRaltetraAiClient) at /api/ai. Answers are built from the request.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using static Pellenex.Stubs.Stub;

namespace Pellenex.Stubs;

public static class AiStub
{
    private static readonly Dictionary<string, int> Costs = new(StringComparer.OrdinalIgnoreCase) { ["tasarim"] = 5, ["duzeltme"] = 2, ["ceviri"] = 1 };
    private static readonly ConcurrentQueue<object> CreditRequests = new();
    private static readonly object Gate = new();
    private static int _balance = -1;

    public static void MapAi(this WebApplication app)
    {
        _balance = app.Configuration.GetValue("Ai:Credits", 100);
        app.MapPost("/anthropic/v1/messages", (HttpRequest r, JsonObject b) =>
        {
            if (string.IsNullOrEmpty(r.Headers["x-api-key"]))
                return Results.Json(new { type = "error", error = new { type = "authentication_error", message = "invalid x-api-key" } }, statusCode: 401);
            var user = string.Join("\n", (b["messages"] as JsonArray ?? []).Select(m => m?["content"] is JsonArray parts
                ? string.Join(" ", parts.Select(p => S(p?["text"]))) : S(m?["content"])));
            var tool = (b["tools"] as JsonArray)?.FirstOrDefault();
            var schema = tool?["input_schema"] ?? b["output_format"]?["schema"];
            var answer = Fill(schema, user);
            var block = tool is not null
                ? new JsonObject { ["type"] = "tool_use", ["id"] = "toolu_" + Guid.NewGuid().ToString("N"), ["name"] = S(tool["name"]), ["input"] = answer }
                : new JsonObject { ["type"] = "text", ["text"] = schema is null ? user : answer!.ToJsonString() };
            return Results.Json(new JsonObject
            {
                ["id"] = "msg_" + Guid.NewGuid().ToString("N"), ["type"] = "message", ["role"] = "assistant", ["model"] = S(b["model"]),
                ["content"] = new JsonArray(block), ["stop_reason"] = tool is not null ? "tool_use" : "end_turn",
                ["usage"] = new JsonObject { ["input_tokens"] = user.Length / 4 + 1, ["output_tokens"] = block.ToJsonString().Length / 4 + 1 },
            });
        });

        var g = app.MapGroup("/api/ai").AddEndpointFilter(Bearer);
        g.MapPost("/tamamla", (JsonObject b) =>
        {
            var cost = Costs.GetValueOrDefault(S(b["kind"]) ?? "", 1);
            lock (Gate)
            {
                if (_balance < cost) return Error(402, "kredi_yetersiz", "AI krediniz yetersiz.");
                _balance -= cost;
                return Results.Json(new { output = b["input"]?.DeepClone(), cost, balance = _balance });
            }
        });
        g.MapGet("/kredi", () => new
        {
            balance = _balance, serviceEnabled = true, packages = Array.Empty<object>(), requests = CreditRequests.ToArray(),
            costs = new { tasarim = Costs["tasarim"], duzeltme = Costs["duzeltme"], ceviri = Costs["ceviri"] },
        });
        g.MapPost("/kredi/talep", (JsonObject b) =>
        {
            var req = new { id = CreditRequests.Count + 1, package = S(b["package"]) ?? "", credits = 0, priceTl = 0,
                note = S(b["note"]) ?? "", status = "bekliyor", createdAt = DateTime.UtcNow.ToString("O") };
            CreditRequests.Enqueue(req);
            return req;
        });
    }

    /// <summary>A value that fits the JSON schema: first enum value, objects by property, one array item, the user text for strings.</summary>
    private static JsonNode? Fill(JsonNode? s, string text)
    {
        if ((s?["enum"] as JsonArray)?.FirstOrDefault() is { } first) return first.DeepClone();
        return S(s?["type"]) switch
        {
            "object" => new JsonObject((s!["properties"] as JsonObject ?? []).Select(p => KeyValuePair.Create(p.Key, Fill(p.Value, text)))),
            "array" => new JsonArray([.. Enumerable.Range(0, Math.Max(1, (int?)s!["minItems"] ?? 1)).Select(_ => Fill(s["items"], text))]),
            "integer" or "number" => JsonValue.Create((double?)s!["minimum"] ?? 0),
            "boolean" => JsonValue.Create(false),
            _ => JsonValue.Create(text.Length > 80 ? text[..80] : text),
        };
    }
}
