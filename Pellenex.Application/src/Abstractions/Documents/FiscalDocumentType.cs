namespace Pellenex.Application.Abstractions.Documents;

/// <summary>Type of fiscal document produced for a sale.</summary>
public enum FiscalDocumentType
{
    /// <summary>
    /// Receipt is zero, so an unset value defaults to Receipt.
    /// </summary>
    Receipt = 0,
    Invoice = 1,
}
