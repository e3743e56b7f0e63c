namespace Pellenex.Api.Guest;

/// <summary>Garson web yüzeyinin ayarları.</summary>
public sealed class GarsonWebOptions
{
    public const string SectionName = "GarsonWeb";

    public bool Enabled { get; set; } = true;

    /// <summary>Boşsa uygulama klasöründeki <c>garson-web</c>; doluysa tam yola çevrilir.</summary>
    public string? Path { get; set; }

    /// <summary>
    /// A relative Path resolves against the process's current directory, not the application
    /// folder.
    /// </summary>
    public string ResolveRoot()
        => string.IsNullOrWhiteSpace(Path)
           ? System.IO.Path.Combine(AppContext.BaseDirectory, "garson-web")
           : System.IO.Path.GetFullPath(Path);
}
