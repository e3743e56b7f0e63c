namespace Pellenex.Application.Abstractions.Printing;

/// <summary>Barcode symbology printed on a receipt.</summary>
public enum BarcodeKind
{
    /// <summary>
    /// Code128 is zero, so an unset kind defaults to Code128.
    /// </summary>
    Code128 = 0,
    Qr = 1,
}
