namespace Pellenex.Application.Abstractions.Hardware;

/// <summary>Horizontal alignment of a receipt line.</summary>
public enum ReceiptAlign
{
    /// <summary>
    /// Explicit numbers, so reordering the members does not change their values.
    /// </summary>
    Left = 0,
    Center = 1,
    Right = 2,
}
