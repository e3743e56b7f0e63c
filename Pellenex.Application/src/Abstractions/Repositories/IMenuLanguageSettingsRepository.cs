namespace Pellenex.Application.Abstractions.Repositories;

// Menu-language configuration. Singleton read + whole-list overwrite
// (no ID, no soft delete).
public interface IMenuLanguageSettingsRepository
{
    Task<IReadOnlyList<string>> GetAsync(CancellationToken ct = default);
    /// <summary>
    /// Replaces the whole list. Pass every language to keep, because omitted ones are removed.
    /// </summary>
    Task SetAsync(IReadOnlyList<string> languages, Guid? userId, DateTime nowUtc,
        CancellationToken ct = default);
}
