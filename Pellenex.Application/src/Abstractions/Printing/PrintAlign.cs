namespace Pellenex.Application.Abstractions.Printing;

/// <summary>Horizontal alignment of a printed line.</summary>
public enum PrintAlign
{
    /// <summary>
    /// Values match ReceiptAlign member for member: 0, 1, 2.
    /// </summary>
    Left = 0,
    Center = 1,
    Right = 2,
}
