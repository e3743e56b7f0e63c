namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Menü tasarımcısı varlığının liste satırı.
/// </summary>
public sealed class MenuDesignAssetRow
{
    public Guid Id { get; set; }

    public Guid? DesignId { get; set; }

    /// <summary>
    /// Held as int, so a size above int.MaxValue bytes cannot be represented.
    /// </summary>
    public int SizeBytes { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    /// <summary>
    /// Rows whose kind is never set read as "image".
    /// </summary>
    public string Kind { get; set; } = "image";

    public string Name { get; set; } = "";

    public string ContentType { get; set; } = "";
}

/// <summary>
/// Menü tasarımcısı varlığının içeriği.
/// </summary>
public sealed record MenuDesignAssetData(byte[] Data, string ContentType);
