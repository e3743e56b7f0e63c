/*
 * Lists report definitions or finds one by its report code.
 */
namespace Pellenex.Application.Services.Reporting;

public interface IReportDefinitionCatalog
{
    IReadOnlyList<ReportDefinition> ListAll();
    ReportDefinition? FindByCode(string reportCode);
}
