namespace Pellenex.Application.Services.Catalog;

/// <summary>
/// CSV belgesinin bellek temsili — kolonlar + satırlar. Parser'dan döner,
/// ColumnMap'ten okunur.
/// </summary>
public sealed record CsvDocument(IReadOnlyList<string> Headers, IReadOnlyList<IReadOnlyList<string>> Rows);
