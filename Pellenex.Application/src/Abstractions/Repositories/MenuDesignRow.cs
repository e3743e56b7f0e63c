/*
 * Holds one menu designer document as a mutable row, with the design content kept as a JSON string
 * in DocumentJson.
 */
namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Menü tasarımcısı belgesi.
/// </summary>
public sealed class MenuDesignRow
{
    public Guid Id { get; set; }

    public Guid? BranchId { get; set; }

    public bool HasLogo { get; set; }

    public string? LogoContentType { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public Guid? CreatedBy { get; set; }

    public DateTime UpdatedAtUtc { get; set; }

    public Guid? UpdatedBy { get; set; }

    public long RowVersion { get; set; }

    public string Name { get; set; } = "";

    public string Kind { get; set; } = "print";

    /// <summary>
    /// Defaults to an empty JSON object rather than null.
    /// </summary>
    public string DocumentJson { get; set; } = "{}";
}
