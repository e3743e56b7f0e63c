namespace Pellenex.Application.Services.Catalog;

/// <summary>
/// What a CSV product import produced: how many rows were read, how many were new products, how many matched
/// an existing SKU and were updated, and the rows that could not be applied — each with the validation
/// message the operator can act on.
/// </summary>
public sealed record ProductCsvImportResult(
    int Total,
    int Created,
    int Updated,
    int Failed,
    IReadOnlyList<ProductCsvImportError> Errors);

/// <summary>A row that was read but not imported — the data row, the SKU cell, and why.</summary>
public sealed record ProductCsvImportError(int Row, string Sku, string Message);
