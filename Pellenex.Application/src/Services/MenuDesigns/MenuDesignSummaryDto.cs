/*
 * Carries a menu design's summary fields, including its row version.
 */
namespace Pellenex.Application.Services.MenuDesigns;

public sealed record MenuDesignSummaryDto(Guid Id, string Name, string Kind, bool HasLogo, long RowVersion, DateTime UpdatedAtUtc);
