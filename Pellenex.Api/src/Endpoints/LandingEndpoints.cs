/*
 * Request bodies for the AI settings, API key, translation, credit request and generation calls.
 * Nullable members may be left out of the JSON.
 */
using System.Text.Json;

namespace Pellenex.Api.Endpoints;

public sealed record AiSettingsRequest(string? Model, decimal? MonthlyCapUsd);
public sealed record AiKeyRequest(string Key);
public sealed record AiTranslateMissingRequest(int? Limit);
public sealed record AiCreditRequestBody(string? Package, string? Note);
/// <summary>
/// BaseSpec stays a JsonElement, so it can hold any JSON structure without a fixed type.
/// </summary>
public sealed record AiGenerateRequest(
    string Prompt,
    int? Count,
    JsonElement? BaseSpec,
    string? Instruction);
