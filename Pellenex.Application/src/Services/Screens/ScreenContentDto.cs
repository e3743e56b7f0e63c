using System.Text.Json;
namespace Pellenex.Application.Services.Screens;

// Projeção de leitura de um Content.
public sealed record ScreenContentDto(
    Guid Id,
    string Kind,
    string Name,
    string Status,
    JsonElement? Spec,
    string? Prompt,
    Guid? DesignId,
    string ContentType,
    int SizeBytes,
    DateTime CreatedAtUtc);
