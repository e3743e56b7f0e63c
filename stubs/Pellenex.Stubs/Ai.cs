// Stand-in for the AI services (004 Services/Ai): the Anthropic Messages API (IAnthropicMessagesClient) at /anthropic/v1/messages
// and the Raltetra AI credit proxy (IRaltetraAiClient) at /api/ai. No model here: both answer AiService's input in the shape it
// reads (Answer): a translation gives each item's own texts back per language asked, a design request `count` valid designs
// headed by its prompt, a revision its base design.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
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
            // Only the presence of x-api-key is checked; the Anthropic API also rejects keys it
            // does not know and requests without an anthropic-version header, which is never read
            // here.
            if (string.IsNullOrEmpty(r.Headers["x-api-key"]))
                return Results.Json(new { type = "error", error = new { type = "authentication_error", message = "invalid x-api-key" } }, statusCode: 401);
            var user = string.Join("\n", (b["messages"] as JsonArray ?? []).Select(m => m?["content"] is JsonArray parts
                ? string.Join(" ", parts.Select(p => S(p?["text"]))) : S(m?["content"])));
            JsonObject answer;
            // No model runs: the contents of all messages, whatever their role, are joined and
            // parsed as AiService's JSON input, and text that does not parse is refused with 400,
            // where the Anthropic API would answer it.
            try { answer = Answer(JsonNode.Parse(user)); }
            catch (JsonException) { return Results.Json(new { type = "error", error = new { type = "invalid_request_error", message = "user message is not AiService input" } }, statusCode: 400); }
            // A tool_use block comes back even when the request sets no tool_choice, unlike the
            // Anthropic API.
            var block = new JsonObject { ["type"] = "tool_use", ["id"] = "toolu_" + Guid.NewGuid().ToString("N"), ["name"] = S(b["tool_choice"]?["name"]) ?? "output", ["input"] = answer };
            return Results.Json(new JsonObject
            {
                ["id"] = "msg_" + Guid.NewGuid().ToString("N"), ["type"] = "message", ["role"] = "assistant", ["model"] = S(b["model"]),
                ["content"] = new JsonArray(block), ["stop_reason"] = "tool_use",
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
                return Results.Json(new { output = Answer(b["input"]), cost, balance = _balance });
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

    // The design spec's lists (AiScreenSpec) and its headline limit.
    private static readonly string[] Layouts = ["campaign", "products", "split", "poster", "showcase", "halves", "hero"],
        Orientations = ["landscape", "portrait"], Backgrounds = ["solid", "gradient", "photo"],
        Fonts = ["barlowCondensed", "barlow", "bebasNeue", "anton", "spaceMono", "dmMono", "dmSerifDisplay", "crimsonText"];
    private const int HeadlineMax = 60;

    /// <summary>AiService's answer for its input, the same on own key and on credit: {translations} for {items}
    /// (untranslated), {options} with the base design for a revision, else `count` designs from the prompt.</summary>
    private static JsonObject Answer(JsonNode? input)
    {
        if (input?["items"] is JsonArray items)
            return new() { ["translations"] = new JsonArray([.. items.SelectMany(i => (i?["languages"] as JsonArray ?? []).Select(l => (JsonNode)new JsonObject
            {
                ["entityType"] = S(i!["entityType"]), ["entityId"] = S(i["entityId"]), ["language"] = S(l), ["name"] = S(i["name"]), ["description"] = S(i["description"]),
            }))]) };
        if (input?["baseSpec"] is JsonObject baseSpec) return new() { ["options"] = new JsonArray(baseSpec.DeepClone()) };
        var prompt = string.Join(' ', (S(input?["prompt"]) ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        var headline = (prompt.Length > HeadlineMax ? prompt[..HeadlineMax] : prompt).TrimEnd();
        return new() { ["options"] = new JsonArray([.. Enumerable.Range(0, (int?)input?["count"] ?? 1).Select(n =>
        {
            var (bg, text) = n % 2 == 0 ? ("#14181f", "#ffffff") : ("#f7f3ea", "#1d1d1b");
            return (JsonNode)new JsonObject
            {
                ["headline"] = headline, ["subheadline"] = "", ["campaignText"] = "", ["priceText"] = "", ["footnote"] = "",
                ["layout"] = Layouts[n % Layouts.Length], ["orientation"] = Orientations[n % Orientations.Length],
                ["background"] = Backgrounds[n % Backgrounds.Length], ["discountPercent"] = 0, ["bg"] = bg, ["text"] = text,
                ["accent"] = "#" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(prompt + n)), 0, 3), ["accentText"] = bg,
                ["headingFont"] = Fonts[n % Fonts.Length], ["bodyFont"] = Fonts[(n + 1) % Fonts.Length], ["productIds"] = new JsonArray(),
            };
        })]) };
    }
}
