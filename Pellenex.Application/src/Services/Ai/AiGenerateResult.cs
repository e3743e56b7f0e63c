using System.Text.Json;

namespace Pellenex.Application.Services.Ai;

/// <summary>Result of an AI generation, including the metered-usage estimate.</summary>
public sealed record AiGenerateResult(
    IReadOnlyList<JsonElement> Options,
    decimal EstimatedCostUsd,
    int InputTokens,
    int OutputTokens,
    int? CreditBalance = null);
