namespace Pellenex.Application.Services.Screens;

// Dados para criar ou substituir um PlaylistItem.
public sealed record PlaylistItemInput(
    Guid? ContentId,
    string? Target,
    int? DurationSeconds,
    string? StartDate,
    string? EndDate,
    string? StartTime,
    string? EndTime,
    bool? Enabled);
