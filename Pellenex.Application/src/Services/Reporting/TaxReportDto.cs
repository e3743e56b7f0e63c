/*
 * Holds a tax report: its date range, time zone, taxable base and tax for each rate, plus overall
 * totals.
 */
namespace Pellenex.Application.Services.Reporting;

public sealed record TaxReportDto(
    DateOnly FromDate, DateOnly ToDate, string TimezoneId,
    IReadOnlyList<TaxRateDto> Rates, decimal TotalBase, decimal TotalTax);

public sealed record TaxRateDto(decimal Rate, decimal Base, decimal Tax);
