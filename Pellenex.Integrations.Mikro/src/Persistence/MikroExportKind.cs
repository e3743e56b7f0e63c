namespace Pellenex.Integrations.Mikro.Persistence;

/// <summary>MikroExports.ExportType değerleri; DB kolonunda metin olarak tutulur.</summary>
public static class MikroExportKind
{
    /// <summary>
    /// Stored as text in ExportType. Renaming a value orphans existing rows.
    /// </summary>
    public const string Sale = "sale";
    public const string Refund = "refund";
    public const string Payment = "payment";
}
