// Only referenced by a using (004 ReportingService.LongOpenTables.cs); holds no types.
namespace Pellenex.Domain.Entities.Sales;
