/*
 * Holds one named menu designer theme, with its settings stored as a JSON string.
 */
namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Menü tasarımcısı teması.
/// </summary>
public sealed class MenuDesignThemeRow
{
    public Guid Id { get; set; }

    public DateTime UpdatedAtUtc { get; set; }

    public string Name { get; set; } = "";

    public string ThemeJson { get; set; } = "{}";
}
