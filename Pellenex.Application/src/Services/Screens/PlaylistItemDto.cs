using System.Text.Json;

namespace Pellenex.Application.Services.Screens;

// Projeção de leitura de um PlaylistItem com os campos do conteúdo associado (Name/Kind/Status/Spec) e o
// indicador ActiveNow.
public sealed record PlaylistItemDto(
    Guid Id,
    Guid ContentId,
    string Target,
    int SortOrder,
    int DurationSeconds,
    string? StartDate,
    string? EndDate,
    string? StartTime,
    string? EndTime,
    bool Enabled,
    bool ActiveNow,
    string ContentName,
    string ContentKind,
    string ContentStatus,
    string ContentType,
    JsonElement? Spec,
    Guid? DesignId);
