namespace Pellenex.Application.Services.Reporting;

/// <summary>
/// Product-level sales data for a period.
/// </summary>
public sealed record ProductReportDto(
    DateOnly FromDate,
    DateOnly ToDate,
    string TimezoneId,
    IReadOnlyList<ProductSalesDto> Products,
    IReadOnlyList<CategorySalesDto> Categories);
