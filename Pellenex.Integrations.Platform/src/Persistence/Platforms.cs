namespace Pellenex.Integrations.Platform.Persistence;

/// <summary>
/// Platform keys stored with each staged row.
/// </summary>
public static class Platforms
{
    /// <summary>
    /// Stored on rows and used in derived ids; keep values stable.
    /// </summary>
    public const string Yemeksepeti = "yemeksepeti";
    public const string Trendyol = "trendyol";
}
